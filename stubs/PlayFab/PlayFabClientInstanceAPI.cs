// Stand-in for the PlayFab Unity SDK's Client API (PlayFabClientInstanceAPI), callback style, answered by the
// in-process backend (PlayFabStandInBackend). Each call fires exactly one of its callbacks later, on the caller's
// SynchronizationContext (the engine's main thread).
using System;
using System.Collections.Generic;
using PlayFab.ClientModels;

namespace PlayFab
{
    public class PlayFabClientInstanceAPI
    {
        public readonly PlayFabApiSettings apiSettings;
        public readonly PlayFabAuthenticationContext authenticationContext;

        public PlayFabClientInstanceAPI(PlayFabApiSettings settings, PlayFabAuthenticationContext context)
        {
            apiSettings = settings;
            // A null context is replaced with a new empty one here, whereas the SDK's instance API
            // throws when given no authentication context.
            authenticationContext = context ?? new PlayFabAuthenticationContext();
        }

        /// <summary>
        /// Every call here ignores customData and extraHeaders. The SDK sends extraHeaders with the
        /// request and hands customData back on the result or error object.
        /// </summary>
        public void LoginWithCustomID(LoginWithCustomIDRequest request, Action<LoginResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.LoginWithCustomId(this, request), resultCallback, errorCallback);

        public void LoginWithSteam(LoginWithSteamRequest request, Action<LoginResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.LoginWithSteam(this, request), resultCallback, errorCallback);

        public void GetUserData(GetUserDataRequest request, Action<GetUserDataResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.GetUserData(authenticationContext, request, false), resultCallback, errorCallback);

        public void GetUserReadOnlyData(GetUserDataRequest request, Action<GetUserDataResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.GetUserData(authenticationContext, request, true), resultCallback, errorCallback);

        public void UpdateUserData(UpdateUserDataRequest request, Action<UpdateUserDataResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.UpdateUserData(authenticationContext, request), resultCallback, errorCallback);

        public void GetPlayFabIDsFromSteamIDs(GetPlayFabIDsFromSteamIDsRequest request, Action<GetPlayFabIDsFromSteamIDsResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null)
            => PlayFabStandInBackend.Answer(() => PlayFabStandInBackend.GetPlayFabIdsFromSteamIds(authenticationContext, request), resultCallback, errorCallback);
    }
}
