// Stand-in for the PlayFab Unity SDK's Progression API (PlayFabProgressionInstanceAPI: leaderboards), callback style,
// answered by the in-process backend (PlayFabStandInBackend). Each call fires exactly one of its callbacks later, on
// the caller's SynchronizationContext (the engine's main thread).
using System;
using System.Collections.Generic;
using PlayFab.ProgressionModels;

namespace PlayFab
{
    public class PlayFabProgressionInstanceAPI
    {
        public readonly PlayFabApiSettings apiSettings;
        public readonly PlayFabAuthenticationContext authenticationContext;

        public PlayFabProgressionInstanceAPI(PlayFabApiSettings settings, PlayFabAuthenticationContext context)
        {
            apiSettings = settings;
            authenticationContext = context ?? new PlayFabAuthenticationContext();
        }

        public void GetLeaderboard(GetEntityLeaderboardRequest request, Action<GetEntityLeaderboardResponse> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.GetLeaderboard(authenticationContext, request), resultCallback, errorCallback);
    }
}
