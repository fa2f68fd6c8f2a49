using System.Collections;
using Steamworks;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Makes sure Steam's relay network access is initialized before
    /// anything asks for a relay socket.
    /// </summary>
    public static class SteamRelayBootstrap
    {
        /// <summary>Give up and let the caller proceed after this long.</summary>
        const float ReadyTimeoutSeconds = 12f;

        /// <summary>Kick off relay initialization.</summary>
        public static void KickOff()
        {
            if (!SteamClient.IsValid)
                return;
            FishyFacepunch.FishyFacepunch.EnsureRelayNetworkAccess();
        }

        /// <summary>Wait until relay is usable, known to be unavailable, or
        /// the timeout elapses.</summary>
        public static IEnumerator WaitUntilReady()
        {
            KickOff();
            float deadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (FishyFacepunch.FishyFacepunch.IsRelayNetworkReady())
                {
                    Debug.Log("[Party] Steam relay ready (status="
                        + SteamNetworkingUtils.Status + ").");
                    yield break;
                }
                // Stop waiting once Steam reports the relay cannot be reached.
                SteamNetworkingAvailability status = SteamNetworkingUtils.Status;
                if (status == SteamNetworkingAvailability.Failed ||
                    status == SteamNetworkingAvailability.CannotTry)
                {
                    Debug.LogWarning("[Party] Steam relay unavailable (status=" + status + ").");
                    yield break;
                }
                yield return null;
            }
            // Not fatal: the caller proceeds anyway.
            Debug.LogWarning("[Party] Timed out waiting for Steam relay (status="
                + SteamNetworkingUtils.Status + "). Trying CreateRelaySocket anyway.");
        }
    }
}
