// Stand-in for the PlayFab Unity SDK's entity Data API (PlayFabDataInstanceAPI: objects and files), callback style,
// answered by the in-process backend (PlayFabStandInBackend). Each call fires exactly one of its callbacks later, on
// the caller's SynchronizationContext (the engine's main thread).
using System;
using System.Collections.Generic;
using PlayFab.DataModels;

namespace PlayFab
{
    public class PlayFabDataInstanceAPI
    {
        public readonly PlayFabApiSettings apiSettings;
        public readonly PlayFabAuthenticationContext authenticationContext;

        public PlayFabDataInstanceAPI(PlayFabApiSettings settings, PlayFabAuthenticationContext context)
        {
            apiSettings = settings;
            authenticationContext = context ?? new PlayFabAuthenticationContext();
        }

        public void GetObjects(GetObjectsRequest request, Action<GetObjectsResponse> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.GetObjects(authenticationContext, request), resultCallback, errorCallback);

        public void GetFiles(GetFilesRequest request, Action<GetFilesResponse> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.GetFiles(authenticationContext, request), resultCallback, errorCallback);
    }
}
