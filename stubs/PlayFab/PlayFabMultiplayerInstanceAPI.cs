// Stand-in for the PlayFab Unity SDK's Multiplayer API (PlayFabMultiplayerInstanceAPI: matchmaking, matches, QoS),
// callback style, answered by the in-process backend (PlayFabStandInBackend). Each call fires exactly one of its
// callbacks later, on the caller's SynchronizationContext (the engine's main thread).
using System;
using System.Collections.Generic;
using PlayFab.MultiplayerModels;

namespace PlayFab
{
    public class PlayFabMultiplayerInstanceAPI
    {
        public readonly PlayFabApiSettings apiSettings;
        public readonly PlayFabAuthenticationContext authenticationContext;

        public PlayFabMultiplayerInstanceAPI(PlayFabApiSettings settings, PlayFabAuthenticationContext context)
        {
            apiSettings = settings;
            // A null context becomes a fresh signed-out one here, where the SDK's constructor
            // throws instead.
            authenticationContext = context ?? new PlayFabAuthenticationContext();
        }

        /// <summary>
        /// Every call here ignores customData and extraHeaders, which the SDK hands back on the
        /// result; a signed-out caller gets a NotAuthenticated error callback rather than the SDK's
        /// thrown exception.
        /// </summary>
        public void CreateMatchmakingTicket(CreateMatchmakingTicketRequest request, Action<CreateMatchmakingTicketResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.CreateMatchmakingTicket(authenticationContext, request), resultCallback, errorCallback);

        public void JoinMatchmakingTicket(JoinMatchmakingTicketRequest request, Action<JoinMatchmakingTicketResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.JoinMatchmakingTicket(authenticationContext, request), resultCallback, errorCallback);

        public void GetMatchmakingTicket(GetMatchmakingTicketRequest request, Action<GetMatchmakingTicketResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.GetMatchmakingTicket(authenticationContext, request), resultCallback, errorCallback);

        public void CancelMatchmakingTicket(CancelMatchmakingTicketRequest request, Action<CancelMatchmakingTicketResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.CancelMatchmakingTicket(authenticationContext, request), resultCallback, errorCallback);

        public void GetMatch(GetMatchRequest request, Action<GetMatchResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.GetMatch(authenticationContext, request), resultCallback, errorCallback);

        public void ListQosServersForTitle(ListQosServersForTitleRequest request, Action<ListQosServersForTitleResponse> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.ListQosServersForTitle(authenticationContext, request), resultCallback, errorCallback);
    }
}
