/*
 * Sends one player report from a coroutine and reports the outcome through the done callback. It
 * requires an absolute https administration origin and a session ticket. It posts the report as
 * JSON with a bearer token and a 10-second timeout, then turns the reply into a success flag and a
 * message to show the user.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Steamworks;

namespace Unity.FPS.Party.Backend
{
    /// <summary>
    /// Submits one player report to the PitchFire administration API.
    /// </summary>
    public static class PlayerReportClient
    {
        /// <summary>
        /// Pairs of a code and a display label. Submit does not check its reason argument against
        /// this list.
        /// </summary>
        public static readonly (string Code, string Label)[] Reasons =
        {
            ("cheating", "Hacking / cheating"),
            ("griefing", "Griefing / own goals"),
            ("toxic", "Toxic behaviour"),
            ("name", "Offensive name"),
            ("afk", "AFK / not playing"),
            ("other", "Other")
        };

        /// <summary>
        /// JsonUtility writes these public fields under their own names, so renaming a field
        /// changes the JSON key the server receives.
        /// </summary>
        [Serializable]
        private class Body
        {
            public string steamId;
            public string reason;
            public string details;
            public string name;
            public string reporterName;
            public string matchId;
        }

        /// <summary>
        /// Fields missing from the response body keep their defaults, false or null.
        /// </summary>
        [Serializable]
        private class Reply
        {
            public bool ok;
            public bool duplicate;
            public string error;
        }

        public static IEnumerator Submit(ulong steamId, string playerName, string reason, string details, string matchId,
            Action<bool, string> done)
        {
            var service = PitchFireBackendService.Instance;
            // A missing service or configuration gives a null origin, which TryCreate rejects.
            // Non-https origins are also refused before any request is made.
            if (!Uri.TryCreate(service?.Configuration?.AdministrationOrigin, UriKind.Absolute, out var origin) ||
                origin.Scheme != "https")
            {
                done?.Invoke(false, "Reporting is not configured.");
                yield break;
            }

            string sessionTicket = service.AdministrationSessionTicket;
            if (string.IsNullOrEmpty(sessionTicket))
            {
                done?.Invoke(false, "Sign in to PitchFire online to send reports.");
                yield break;
            }

            // A null details value is sent as an empty string. The reporter name is empty when the
            // Steam client is not valid.
            var body = new Body
            {
                steamId = steamId.ToString(),
                reason = reason,
                details = details ?? string.Empty,
                name = playerName,
                reporterName = SteamClient.IsValid ? SteamClient.Name : string.Empty,
                matchId = matchId
            };
            // The relative path is resolved against the origin. If the origin's path lacks a
            // trailing slash, its last segment is replaced rather than kept.
            using var request = new UnityWebRequest(new Uri(origin, "api/admin?action=report"), "POST");
            request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 10;
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + sessionTicket);
            yield return request.SendWebRequest();

            Reply reply = null;
            // Any parse exception leaves reply null, so a non-JSON body falls through to the
            // failure branch.
            try { reply = JsonUtility.FromJson<Reply>(request.downloadHandler.text); }
            catch { /* handled below */ }
            // Success needs a successful transfer, a parsed reply and ok set to true. A duplicate
            // report still counts as success.
            if (request.result == UnityWebRequest.Result.Success && reply != null && reply.ok)
            {
                done?.Invoke(true, reply.duplicate ? "You already reported this player for this match."
                                                 : "Report sent. Thank you.");
            }
            else
            {
                // HTTP 429 takes priority, then the server's error text, then a generic message.
                done?.Invoke(false, request.responseCode == 429
                    ? "Too many reports. Try again later."
                    : !string.IsNullOrEmpty(reply?.error) ? reply.error : "Could not send the report.");
            }
        }
    }
}
