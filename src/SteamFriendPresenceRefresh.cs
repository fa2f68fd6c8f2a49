/*
 * Asks Steam to refresh a friend's rich presence, at most once per friend every 10 seconds of
 * unscaled time. The native request method is found by reflection on the first call and cached as
 * a delegate. If that lookup or any call throws, the feature is switched off for the rest of the
 * session. Reset clears all static state when a subsystem registers, so each play session starts
 * fresh.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Unity.FPS.Party
{
    public static class SteamFriendPresenceRefresh
    {
        /// <summary>
        /// Friend id mapped to the unscaled time before which repeat requests are ignored.
        /// </summary>
        private static readonly Dictionary<ulong, float> requested = new Dictionary<ulong, float>();
        private static Action<SteamId> request;
        private static bool unavailable;

        public static void Request(Friend friend)
        {
            if (!SteamClient.IsValid || !friend.Id.IsValid || unavailable)
                return;
            float now = Time.unscaledTime;
            if (requested.TryGetValue(friend.Id.Value, out float expires) && now < expires)
                return;
            // The expiry is recorded before the call, so a request that throws still counts toward
            // the 10-second throttle.
            requested[friend.Id.Value] = now + 10f;
            try
            {
                if (request == null)
                {
                    // Reads the non-public static Internal property of SteamFriends and looks up
                    // RequestFriendRichPresence on whatever object it returns.
                    object native = typeof(SteamFriends)
                        .GetProperty("Internal",
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Static)?.GetValue(null);
                    System.Reflection.MethodInfo method = native?.GetType().GetMethod(
                        "RequestFriendRichPresence",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                    if (method == null)
                        throw new MissingMethodException();
                    // Bound to that instance once; later calls reuse the delegate without
                    // reflection.
                    request = (Action<SteamId>)Delegate.CreateDelegate(
                        typeof(Action<SteamId>), native, method);
                }
                request(friend.Id);
            }
            catch (Exception)
            {
                // An incompatible native build must not spend every frame retrying.
                unavailable = true;
                Debug.LogWarning("Steam friend presence refresh is unavailable in this SDK.");
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Needed because static fields keep their values between play sessions when the domain
            // is not reloaded.
            requested.Clear();
            request = null;
            unavailable = false;
        }
    }
}
