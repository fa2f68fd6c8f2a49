/*
 * Holds static flags and the queued party roster that outlive scene loads, shared by party,
 * matchmaking and match code. The roster is kept twice, by network client id and by SteamId, and a
 * zero SteamId is never stored or matched. ResetStatics puts the flags and the roster back to
 * their defaults when play starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Process-wide party/match flags that survive scene loads: match started/ended, matchmaking state,
    /// the queued party roster and return-to-menu requests.
    /// </summary>
    public static class PartySession
    {
        /// <summary>
        /// Either set holding two or more entries makes HasQueuedPartyFriends true.
        /// </summary>
        private static readonly HashSet<int> s_QueuedClientIds = new HashSet<int>();
        private static readonly HashSet<ulong> s_QueuedSteamIds = new HashSet<ulong>();

        public static event Action MatchEndedRequested;
        public static event Action<GameObject> ClothingHideMaskRefreshRequested;

        public static bool MatchStarted { get; private set; }
        public static bool IsActive { get; private set; }
        public static bool ReturningToMenu { get; set; }
        public static bool SuppressLobbyAutoRebuild { get; set; }
        public static bool StartedFromMatchmaking { get; set; }
        public static bool MatchmakingSearchActive { get; set; }
        /// <summary>
        /// Starts at 1 and returns to 1 on reset.
        /// </summary>
        public static int MatchmakingTeamSize { get; set; } = 1;
        public static ulong IncomingMatchPartyId { get; set; }
        public static ulong QueuedMatchPartyId { get; private set; }

        /// <summary>True when the queued party holds someone besides the host.</summary>
        public static bool HasQueuedPartyFriends => s_QueuedClientIds.Count > 1 || s_QueuedSteamIds.Count > 1;

        /// <summary>
        /// Statics outlive a play session in the editor when domain reload is off; running at
        /// SubsystemRegistration resets them before any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            MatchStarted = IsActive = ReturningToMenu = SuppressLobbyAutoRebuild = StartedFromMatchmaking = MatchmakingSearchActive = false;
            MatchmakingTeamSize = 1;
            IncomingMatchPartyId = 0UL;
            ClearQueuedParty();
        }

        public static void MarkActive() => IsActive = true;

        public static void MarkMatchStarted() => MatchStarted = true;

        /// <summary>
        /// Only clears MatchStarted; IsActive and the matchmaking flags stay set.
        /// </summary>
        public static void EndMatch() => MatchStarted = false;

        /// <summary>
        /// Only raises the event: listeners carry out the return, and with no listener nothing
        /// happens.
        /// </summary>
        public static void RequestReturnToMenu() => MatchEndedRequested?.Invoke();

        /// <summary>True once after a matchmade match returned to the menu.</summary>
        public static bool ConsumeMatchmakingReturn()
        {
            // Reads and clears in one step, so only the first call after a matchmade match returns
            // true.
            bool wasMatchmade = StartedFromMatchmaking;
            StartedFromMatchmaking = false;
            return wasMatchmade;
        }

        public static void SetQueuedMatchPartyId(ulong matchPartyId) => QueuedMatchPartyId = matchPartyId;

        public static void ClearQueuedParty()
        {
            // 0 stands for no queued party.
            QueuedMatchPartyId = 0UL;
            s_QueuedClientIds.Clear();
            s_QueuedSteamIds.Clear();
        }

        public static bool IsQueuedPartyClientId(int clientId) => s_QueuedClientIds.Contains(clientId);

        public static void RememberQueuedPartyClientId(int clientId) => s_QueuedClientIds.Add(clientId);

        public static bool IsQueuedPartySteamId(ulong steamId) => steamId != 0UL && s_QueuedSteamIds.Contains(steamId);

        public static void RememberQueuedPartySteamId(ulong steamId)
        {
            if (steamId != 0UL)
                s_QueuedSteamIds.Add(steamId);
        }

        // Bodies carry their own DisplayName; nothing reads the names by client id.
        public static void RememberDisplayName(int clientId, string name) { }
    }
}
