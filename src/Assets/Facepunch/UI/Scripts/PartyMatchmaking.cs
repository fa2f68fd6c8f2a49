/*
 * Runs matchmaking for a party host in one of two ways: a lobby search or a PlayFab ticket search.
 * The lobby search marks the Steam lobby with queue and mode data and polls member and FishNet
 * connection counts once a second. It also merges the party into another searching lobby on the
 * same playlist. The PlayFab search sends a request through a provider, then either connects to an
 * allocated server or meets the matched parties in one Steam lobby. Static search state and the
 * two events feed the UI, while PartySession carries the queued party ids through lobby moves. A
 * generation counter lets a cancel make pending async PlayFab steps stop.
 */
using FishNet.Object.Synchronizing;
using FishNet.Object;
using FishNet.Serializing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using UnityEngine;
using Steamworks;
using Unity.FPS.Gameplay;
using Unity.FPS.Party;
using Unity.FPS.Party.Backend;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Scene component reached through the static Instance; the matchmaking methods run on the
    /// host's copy, and Update also lets a non-host member follow a ticket the host publishes.
    /// </summary>
    public class PartyMatchmaking : MonoBehaviour
    {
        /// <summary>
        /// Lobby member cap while not searching and again once a match starts; a search lowers it
        /// to TargetPlayers.
        /// </summary>
        public const int MaxPartyPlayers = 6;
        /// <summary>
        /// Passed to CustomMatchSettings by ApplyPlaylistRules, so each matchmaking match lasts
        /// this long no matter what custom settings held before.
        /// </summary>
        public const int MatchDurationSeconds = 300;

        public static PartyMatchmaking Instance { get; private set; }
        public static bool IsSearching { get; private set; }
        /// <summary>
        /// Only ApplyPlaylistRules sets this, and it clamps to 1..3 first, so after the default of
        /// 3 it always stays in that range.
        /// </summary>
        public static int QueuedTeamSize { get; private set; } = 3;
        /// <summary>
        /// Two teams of the queued size, so 2v2 gives 4 and 3v3 gives 6; the clamp keeps the result
        /// between 2 and 6.
        /// </summary>
        public static int TargetPlayers => Mathf.Clamp(QueuedTeamSize, 1, 3) * 2;
        public static event Action<bool> OnSearchingChanged;
        /// <summary>
        /// Raised with (members, target); the PlayFab path passes -1 as the member count because no
        /// count exists before a match is found.
        /// </summary>
        public static event Action<int, int> OnQueueCountChanged;
        /// <summary>
        /// QueueKey set to QueueValue is the lobby data that FindQueueLobbiesAsync filters on; it
        /// is "0" whenever the lobby is not searching.
        /// </summary>
        public const string QueueKey = "Queue";
        public const string QueueValue = "matchmaking";
        /// <summary>
        /// Holds the team size as a string; two lobbies only merge when their values are equal.
        /// </summary>
        public const string ModeKey = "Mode";

        // MmMatch marks a lobby that has filled and is starting its match.
        public const string MatchmakingMatchKey = "MmMatch";

        /// <summary>
        /// Handle of the running SearchLoop or party migration coroutine, null when idle;
        /// StopSearch stops it through this handle.
        /// </summary>
        private Coroutine m_Loop;
        /// <summary>
        /// True while the loop has entered the match start phase, so StartSearch refuses to begin
        /// another search during that time.
        /// </summary>
        private bool m_StartingMatch;

        /// <summary>
        /// EntityKey is per-member lobby data holding each member's backend entity id; TicketKey
        /// and QueueKeyPf are lobby data the host writes so members can join the same ticket.
        /// </summary>
        const string EntityKey = "PFEntity", TicketKey = "PFTicket", QueueKeyPf = "PFQueue";
        PlayFabMatchmakingProvider m_PlayFab;
        /// <summary>
        /// m_PlayFabBusy is set when a ticket request begins and cleared on connect, when no server
        /// is allocated, or on cancel. m_PlayFabMatched marks a roster matched without a server,
        /// which turns on the SearchLoop deadline and stops lobby merging.
        /// </summary>
        bool m_PlayFabBusy, m_PlayFabMatched;
        float m_PlayFabMatchDeadline;
        /// <summary>
        /// m_PlayFabRoster is the Roster snapshot taken when the search starts; m_JoinedTicket
        /// keeps Update from joining the same published ticket twice.
        /// </summary>
        string m_PlayFabRoster, m_JoinedTicket;
        /// <summary>
        /// Update runs its backend work only once this time has passed; setting it to 0 forces a
        /// tick on the next frame.
        /// </summary>
        float m_NextBackendTick;
        /// <summary>
        /// m_PlayFabGeneration goes up on every RunPlayFab and every cancel; each async step
        /// compares its own copy to drop work from a search that was replaced or cancelled.
        /// </summary>
        ulong m_BackendLobby; int m_PlayFabGeneration; System.Threading.CancellationTokenSource m_Acceptance;

        private void Awake()
        {
            // The last component to wake becomes the instance.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clear only if this component is still registered, so a newer instance is not
            // removed.
            if (Instance == this)
                Instance = null;

            // Also cancels any PlayFab ticket and resets the lobby queue data before the component
            // goes away.
            StopSearch();
        }

        public void ToggleSearch()
        {
            if (IsSearching)
                StopSearch();
            else
                StartSearch(QueuedTeamSize);
        }

        /// <summary>
        /// Checks run in order, and each failing check either shows a popup or starts a coroutine
        /// that calls this method again once it has fixed the cause. So a deferred call goes
        /// through every check once more.
        /// </summary>
        public void StartSearch(int teamSize)
        {
            // Guards against a second search while one runs or while a match is being started.
            if (IsSearching || m_StartingMatch)
                return;

            // Out-of-range input is clamped, so 0 becomes 1 and 5 becomes 3.
            teamSize = Mathf.Clamp(teamSize, 1, 3);

            if (!SteamClient.IsValid)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "SEARCH UNAVAILABLE",
                    "Steam is required to search for a match.",
                    true));
                return;
            }

            // With no lobby, a lobby is rebuilt first if the SteamLobby singleton exists; without
            // it the search cannot go ahead.
            if (!SteamLobby.CurrentLobby.Id.IsValid)
            {
                if (SteamLobby.Singleton != null)
                {
                    StartCoroutine(EnsureLobbyThenSearch(teamSize));
                    return;
                }

                PopupManager.Popup_Show(new PopupContent(
                    "SEARCH UNAVAILABLE",
                    "Steam party lobby is required to search for a match.",
                    true));
                return;
            }

            // Only the FishNet server, which is the party host, drives a search.
            if (!InstanceFinder.IsServerStarted)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "HOST ONLY",
                    "Only the party host can search for a match.",
                    true));
                return;
            }

            int lobbyCount = SteamLobby.CurrentLobby.MemberCount;
            int localParty = CountLocalPartyHumans();
            // Extra lobby members who are not party humans are left over from an earlier match.
            // For example, teamSize 2 with 5 lobby members and a local party of 2 dissolves first.
            if (lobbyCount > teamSize && lobbyCount > localParty)
            {
                StartCoroutine(DissolveStrangersThenSearch(teamSize));
                return;
            }

            // A leaver lock goes on to BeginSearch, which shows it.
            if (PitchFireBackendService.Instance?.Configuration?.UsePlayFabMatchmaking == true && PlayerProgressStore.LeaverPenaltySecondsLeft <= 0L)
            {
                // This path skips BeginSearch's party size checks; RunPlayFab checks the lobby
                // member count against teamSize itself.
                StartPlayFabSearch(teamSize);
                return;
            }

            BeginSearch(teamSize);
        }

        /// <summary>
        /// Rebuilds a searchable lobby behind a popup, then reruns StartSearch; if no lobby or
        /// server results, it stops with a popup instead of looping.
        /// </summary>
        private IEnumerator EnsureLobbyThenSearch(int teamSize)
        {
            PopupManager.Popup_Show(new PopupContent("REBUILDING PARTY", "", false));
            yield return SteamLobby.Singleton.EnsureSearchableLobbyRoutine();
            PopupManager.Popup_Close();

            if (!SteamLobby.CurrentLobby.Id.IsValid || !InstanceFinder.IsServerStarted)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "SEARCH UNAVAILABLE",
                    "Steam party lobby is required to search for a match.",
                    true));
                yield break;
            }

            StartSearch(teamSize);
        }

        // Back-compat: use last queued playlist or current custom roster size.
        public void StartSearch()
        {
            // QueuedTeamSize is kept at 1..3 by ApplyPlaylistRules, so the roster size fallback
            // only applies if that value were zero.
            StartSearch(QueuedTeamSize > 0 ? QueuedTeamSize : CustomMatchSettings.TeamSize);
        }

        /// <summary>
        /// The lobby search start: a leaver lock and party size check, then the playlist rules,
        /// search state, lobby flags and party stamp are set before the loop starts.
        /// </summary>
        private void BeginSearch(int teamSize)
        {
            long penalty = PlayerProgressStore.LeaverPenaltySecondsLeft;
            if (penalty > 0L)
            {
                // Splits the remaining seconds for display; 125 shows as 2:05.
                long minutes = penalty / 60L;
                long seconds = penalty % 60L;
                PopupManager.Popup_Show(new PopupContent(
                    "MATCHMAKING LOCKED",
                    $"You left a matchmaking match before it finished.\n\n" +
                    $"You can queue again in {minutes}:{seconds:00}. " +
                    "Custom games and practice are still available.",
                    true));
                return;
            }

            int targetPlayers = teamSize * 2;
            int localParty = CountLocalPartyHumans();
            // A party must fit on one team; a party of 3 cannot queue for 2v2.
            if (localParty > teamSize)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "PARTY TOO LARGE",
                    $"A party of {localParty} cannot queue for {teamSize}v{teamSize}.\n\n" +
                    $"Max party size for this playlist is {teamSize}.",
                    true));
                return;
            }
            if (localParty > targetPlayers)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "PARTY TOO LARGE",
                    $"Need {targetPlayers} players for {teamSize}v{teamSize}, but party has {localParty}.",
                    true));
                return;
            }

            // Runs before ApplyQueueLobbyFlags so the Mode data and MaxMembers use the new team
            // size.
            ApplyPlaylistRules(teamSize);

            IsSearching = true;
            m_StartingMatch = false;
            PartySession.MatchmakingSearchActive = true;
            OnSearchingChanged?.Invoke(true);
            ApplyQueueLobbyFlags(true);
            // Stamps the current humans as one match party before anyone from another lobby joins,
            // so later joiners can be told apart.
            StampCurrentPartyMatchGroup();
            NotifyQueueCount(CountReadyHumans());

            // Replaces any earlier loop so only one SearchLoop polls at a time.
            if (m_Loop != null)
                StopCoroutine(m_Loop);
            m_Loop = StartCoroutine(SearchLoop());
        }

        /// <summary>
        /// Public so other code can apply the same playlist: team size, no bot fill and a fixed
        /// match length, also copied to PartySession.
        /// </summary>
        public static void ApplyPlaylistRules(int teamSize)
        {
            teamSize = Mathf.Clamp(teamSize, 1, 3);
            QueuedTeamSize = teamSize;
            CustomMatchSettings.SetTeamSize(teamSize);
            CustomMatchSettings.SetFillBots(false);
            CustomMatchSettings.SetMatchDurationSeconds(MatchDurationSeconds);
            PartySession.MatchmakingTeamSize = teamSize;
        }

        /// <summary>
        /// Clears out leftover players and lobby, then retries; a failed rebuild ends with a popup
        /// rather than a search.
        /// </summary>
        private IEnumerator DissolveStrangersThenSearch(int teamSize)
        {
            Debug.Log($"[Party] Dissolving leftover matchmaking lobby before new search.");
            yield return DissolveToSoloPartyRoutine();

            if (!InstanceFinder.IsServerStarted || !SteamLobby.CurrentLobby.Id.IsValid)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "PARTY RESET FAILED",
                    "Could not rebuild a solo party. Try Create Party again.",
                    true));
                yield break;
            }

            // Update puts this player's backend entity on the rebuilt lobby first; the backend search reads it.
            m_NextBackendTick = 0f;
            yield return null;
            // Reruns every StartSearch check on the rebuilt lobby, which should now hold only the
            // queued party.
            StartSearch(teamSize);
        }

        /// <summary>
        /// Disconnects remote players outside the queued party, leaves the current
        /// Steam lobby and rebuilds a searchable one, pulling queued party friends back in.
        /// </summary>
        public static IEnumerator DissolveToSoloPartyRoutine()
        {
            // Stops the search first so the old lobby's queue flags are cleared before it is left.
            Instance?.StopSearch();

            // Read now, because ClearQueuedParty at the end wipes these values.
            ulong keepPartyId = PartySession.QueuedMatchPartyId;
            bool keepFriends = PartySession.HasQueuedPartyFriends;

            bool wasServer = InstanceFinder.IsServerStarted;

            if (wasServer)
            {
                // Targets are collected first so the Clients collection is not walked while
                // connections are being dropped; the local host connection and queued party
                // friends stay.
                var toKick = new List<NetworkConnection>();
                foreach (NetworkConnection conn in InstanceFinder.ServerManager.Clients.Values)
                {
                    if (conn != null && conn.IsActive && !conn.IsLocalClient)
                    {
                        if (keepFriends && IsConnectionInQueuedParty(conn, keepPartyId))
                            continue;
                        toKick.Add(conn);
                    }
                }

                for (int i = 0; i < toKick.Count; i++)
                {
                    try
                    {
                        // Each failure is logged and the loop goes on, so one bad connection does
                        // not stop the others from being dropped.
                        toKick[i].Disconnect(true);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[Party] Failed to disconnect remote after matchmaking: {e.Message}");
                    }
                }
            }
            else if (InstanceFinder.IsClientStarted)
            {
                // A party client with queued friends stays connected to its host and leaves
                // everything unchanged.
                if (keepFriends)
                {
                    Debug.Log("[Party] Matchmaking dissolve skipped on party client — staying with host.");
                    yield break;
                }

                try
                {
                    InstanceFinder.ClientManager.StopConnection();
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Party] Stop client during dissolve: {e.Message}");
                }
            }

            // Two frames pass after leaving the lobby before the server state is checked again.
            SteamLobby.LeaveLobby();
            yield return null;
            yield return null;

            // Without a running server there is no one to pull back in, so only a new lobby is
            // made and the queued party is cleared.
            if (!InstanceFinder.IsServerStarted)
            {
                if (SteamLobby.Singleton != null)
                    yield return SteamLobby.Singleton.EnsureSearchableLobbyRoutine();
                PartySession.ClearQueuedParty();
                yield break;
            }

            if (SteamLobby.Singleton != null)
                yield return SteamLobby.Singleton.EnsureSearchableLobbyRoutine();

            if (keepFriends)
            {
                // A lobby id of 0 stands for a failed rebuild, and then no friend is recalled.
                ulong homeId = SteamLobby.CurrentLobby.Id.IsValid
                    ? SteamLobby.CurrentLobby.Id.Value
                    : 0UL;

                if (homeId != 0UL)
                {
                    foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
                    {
                        if (player == null || !player.IsSpawned || player.IsBot)
                            continue;
                        if (player.Owner == null || !player.Owner.IsValid || player.Owner.IsLocalClient)
                            continue;
                        if (!IsPlayerInQueuedParty(player, keepPartyId))
                            continue;

                        // Each queued friend gets the new lobby id through a targeted message and,
                        // when a Steam id is known, a Steam invite as well; a failed invite only
                        // logs.
                        player.ServerSendJoinMatchmakingLobby(player.Owner, homeId, 0UL);

                        try
                        {
                            if (player.SteamIdValue != 0UL)
                                SteamLobby.CurrentLobby.InviteFriend(new SteamId { Value = player.SteamIdValue });
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning($"[Party] InviteFriend after dissolve: {e.Message}");
                        }
                    }

                    // Gives the recalled friends a moment before ClearQueuedParty runs.
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }

            PartySession.ClearQueuedParty();
        }

        /// <summary>
        /// A connection counts if its client id was remembered; otherwise the first spawned player
        /// owned by it decides, and with no such player the answer is false.
        /// </summary>
        private static bool IsConnectionInQueuedParty(NetworkConnection conn, ulong keepPartyId)
        {
            if (conn != null && PartySession.IsQueuedPartyClientId(conn.ClientId))
                return true;

            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned)
                    continue;
                if (player.Owner != conn)
                    continue;
                return IsPlayerInQueuedParty(player, keepPartyId);
            }

            return false;
        }

        /// <summary>
        /// A remembered Steam id is enough; the match party stamp is only compared when keepPartyId
        /// is nonzero.
        /// </summary>
        private static bool IsPlayerInQueuedParty(NetworkPlayer player, ulong keepPartyId)
        {
            if (player == null)
                return false;

            if (PartySession.IsQueuedPartySteamId(player.SteamIdValue))
                return true;

            if (keepPartyId != 0UL && player.MatchPartyId == keepPartyId)
                return true;

            return false;
        }

        /// <summary>
        /// Counts spawned humans in party lobby mode. A host always counts as at least 1 even
        /// before its player spawns, while a non-host with none counts 0.
        /// </summary>
        private static int CountLocalPartyHumans()
        {
            int count = 0;
            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned || player.IsBot)
                    continue;

                if (!player.IsPartyLobbyMode)
                    continue;

                count++;
            }

            return Mathf.Max(count, InstanceFinder.IsServerStarted ? 1 : 0);
        }

        /// <summary>
        /// Party humans for the current queue; unlike CountLocalPartyHumans it ignores party lobby
        /// mode and uses the stamped party id or remembered client ids.
        /// </summary>
        private static int CountQueuedPartyHumans()
        {
            ulong partyId = PartySession.QueuedMatchPartyId;
            int count = 0;

            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned || player.IsBot)
                    continue;

                // Count humans stamped with the queued match party, or whose
                // connection was remembered as part of it.
                if (partyId != 0UL && player.MatchPartyId == partyId)
                {
                    count++;
                    continue;
                }

                NetworkConnection owner = player.Owner;
                if (owner != null && owner.IsValid && PartySession.IsQueuedPartyClientId(owner.ClientId))
                    count++;
            }

            if (count > 0)
                return count;

            // Host with no remote members yet — still counts as one searching player.
            return InstanceFinder.IsServerStarted ? 1 : 0;
        }

        /// <summary>
        /// Counts every active FishNet connection, not just spawned humans, and falls back to the
        /// local party count when no ServerManager exists.
        /// </summary>
        private static int CountReadyHumans()
        {
            if (InstanceFinder.ServerManager == null)
                return CountLocalPartyHumans();

            int count = 0;
            foreach (NetworkConnection conn in InstanceFinder.ServerManager.Clients.Values)
            {
                if (conn != null && conn.IsActive)
                    count++;
            }

            return count;
        }

        private static int CountSteamMembers()
        {
            if (!SteamLobby.CurrentLobby.Id.IsValid)
                return 0;

            return SteamLobby.CurrentLobby.MemberCount;
        }

        /// <summary>
        /// The host's Steam id becomes the match party id, or 1 without Steam or when it reads as
        /// 0. Every spawned human is stamped with it and their Steam and client ids are remembered.
        /// </summary>
        private static void StampCurrentPartyMatchGroup()
        {
            if (!InstanceFinder.IsServerStarted)
                return;

            // Clearing first drops members remembered from an earlier queue.
            PartySession.ClearQueuedParty();

            ulong matchPartyId = SteamClient.IsValid ? SteamClient.SteamId.Value : 1UL;
            if (matchPartyId == 0UL)
                matchPartyId = 1UL;

            PartySession.SetQueuedMatchPartyId(matchPartyId);
            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned || player.IsBot)
                    continue;

                player.ServerSetMatchPartyId(matchPartyId);

                if (player.SteamIdValue != 0UL)
                    PartySession.RememberQueuedPartySteamId(player.SteamIdValue);

                if (player.Owner != null && player.Owner.IsValid)
                    PartySession.RememberQueuedPartyClientId(player.Owner.ClientId);
            }

            // The host's Steam id is remembered even if its player has not spawned.
            if (SteamClient.IsValid)
            {
                PartySession.RememberQueuedPartySteamId(SteamClient.SteamId.Value);
            }
        }

        /// <summary>
        /// Gives a player who joins during a search and has no party id one of their own, so
        /// CountQueuedPartyHumans does not count them as part of the host's party.
        /// </summary>
        public static void ServerStampJoinerAsSoloParty(NetworkPlayer player)
        {
            if (player == null || !InstanceFinder.IsServerStarted || !IsSearching)
                return;

            // An id that is already set, for example one carried in by a migrating party, is kept.
            if (player.MatchPartyId != 0UL)
                return;

            ulong matchPartyId = player.SteamIdValue;
            if (matchPartyId == 0UL)
            {
                NetworkConnection conn = player.Owner;
                // Without a Steam id the client id plus 1000 is used, so client 3 gets 1003, or a
                // random value when there is no owner.
                matchPartyId = (ulong)(conn != null ? conn.ClientId + 1000 : UnityEngine.Random.Range(2, int.MaxValue));
            }

            player.ServerSetMatchPartyId(matchPartyId);
        }

        private static void NotifyQueueCount(int members)
        {
            OnQueueCountChanged?.Invoke(members, TargetPlayers);
        }

        /// <summary>
        /// Always cancels PlayFab work first, even when no lobby search runs; the rest is skipped
        /// when nothing is searching.
        /// </summary>
        public void StopSearch()
        {
            CancelPlayFabSearch();
            if (!IsSearching && m_Loop == null)
                return;

            IsSearching = false;
            m_StartingMatch = false;
            PartySession.MatchmakingSearchActive = false;
            OnSearchingChanged?.Invoke(false);

            if (m_Loop != null)
            {
                StopCoroutine(m_Loop);
                m_Loop = null;
            }

            ApplyQueueLobbyFlags(false);

            // Only when no matchmaking match has started is the match gate reset and the
            // transition splash released; a started match keeps both.
            if (PartySession.StartedFromMatchmaking == false && PartySession.MatchStarted == false)
            {
                if (SteamLobby.CurrentLobby.Id.IsValid)
                    SteamLobby.CurrentLobby.SetData(PartyGameManager.MatchGateLobbyKey, "0");
                if (PartySplashScreen.IsMatchTransition)
                    PartySplashScreen.ReleaseMatchTransition();
            }
        }

        /// <summary>
        /// Writes the queue state to the lobby: Queue and Mode while searching, "0" otherwise. It
        /// caps members at TargetPlayers while searching, so 2v2 allows 4, and at MaxPartyPlayers
        /// when idle.
        /// </summary>
        private static void ApplyQueueLobbyFlags(bool searching)
        {
            Steamworks.Data.Lobby lobby = SteamLobby.CurrentLobby;
            if (!lobby.Id.IsValid)
                return;

            lobby.SetData(QueueKey, searching ? QueueValue : "0");
            lobby.SetData(ModeKey, searching ? QueuedTeamSize.ToString() : "0");

            // Leaving the queue clears the match marker.
            if (!searching)
                lobby.SetData(MatchmakingMatchKey, "0");

            lobby.SetData("Filter", "true");
            lobby.SetJoinable(true);
            lobby.SetPublic();
            lobby.MaxMembers = searching ? TargetPlayers : MaxPartyPlayers;
        }

        /// <summary>
        /// Each second, it checks the PlayFab deadline, publishes counts, tries to start when full
        /// and otherwise tries to merge into another lobby. It ends when IsSearching turns false.
        /// </summary>
        private IEnumerator SearchLoop()
        {
            while (IsSearching)
            {
                // After a PlayFab roster match, all players get 60 seconds to connect before the
                // search ends with a popup.
                if (m_PlayFabMatched && Time.unscaledTime > m_PlayFabMatchDeadline)
                {
                    StopSearch();
                    PopupManager.Popup_Show(new PopupContent("CONNECTION TIMED OUT",
                        "Not all matched players connected. Please search again.", true));
                    yield break;
                }

                int steamMembers = CountSteamMembers();
                int readyMembers = CountReadyHumans();
                int targetPlayers = TargetPlayers;
                NotifyQueueCount(Mathf.Max(steamMembers, readyMembers));

                // Readiness gate: do not start until the full squad is connected to FishNet.
                if (steamMembers >= targetPlayers || readyMembers >= targetPlayers)
                {
                    // Entering the start phase: the lobby leaves the queue so no other party
                    // merges in, is marked as a match with the gate set, and its cap goes back to
                    // MaxPartyPlayers.
                    m_StartingMatch = true;
                    PartySession.StartedFromMatchmaking = true;
                    ApplyPlaylistRules(QueuedTeamSize);

                    if (SteamLobby.CurrentLobby.Id.IsValid)
                    {
                        Steamworks.Data.Lobby lobby = SteamLobby.CurrentLobby;
                        lobby.SetData(QueueKey, "0");
                        lobby.SetData(MatchmakingMatchKey, "1");
                        lobby.SetData(PartyGameManager.MatchGateLobbyKey, "1");
                        lobby.SetData(ModeKey, QueuedTeamSize.ToString());
                        lobby.MaxMembers = MaxPartyPlayers;
                    }

                    // One continuous interstitial: do not drop to lobby UI between
                    // "searching" and the match load splash.
                    PartySplashScreen.ShowMatchTransition("MATCH FOUND");
                    yield return null;
                    yield return null;

                    // Returns when enough FishNet clients are connected, when the search stops or
                    // at the timeout; the lines below check which one happened.
                    yield return WaitForFishNetFill(targetPlayers);

                    // A search stopped while waiting undoes the start markers and ends the loop.
                    if (!IsSearching)
                    {
                        m_StartingMatch = false;
                        PartySession.StartedFromMatchmaking = false;
                        if (SteamLobby.CurrentLobby.Id.IsValid)
                            SteamLobby.CurrentLobby.SetData(PartyGameManager.MatchGateLobbyKey, "0");
                        yield break;
                    }

                    readyMembers = CountReadyHumans();
                    // A full Steam lobby alone is not enough; the match needs every player
                    // connected to FishNet. Until then the lobby goes back to the queue, except
                    // after a PlayFab match, where the deadline applies instead.
                    if (readyMembers < targetPlayers)
                    {
                        Debug.LogWarning($"[Party] Steam lobby filled ({steamMembers}) but only " +
                            $"{readyMembers}/{targetPlayers} FishNet clients — keep waiting.");
                        m_StartingMatch = false;
                        // Not started: unmarked and ungated (a lobby search back in the queue) until the lobby fills again.
                        PartySession.StartedFromMatchmaking = false;
                        if (!m_PlayFabMatched)
                            ApplyQueueLobbyFlags(true);
                        if (SteamLobby.CurrentLobby.Id.IsValid)
                        {
                            SteamLobby.CurrentLobby.SetData(MatchmakingMatchKey, "0");
                            SteamLobby.CurrentLobby.SetData(PartyGameManager.MatchGateLobbyKey, "0");
                        }
                        PartySplashScreen.SetMatchStatus($"CONNECTING {readyMembers}/{targetPlayers}");
                        yield return new WaitForSecondsRealtime(1f);
                        continue;
                    }

                    Debug.Log($"[Party] Matchmaking filled ({readyMembers}/{targetPlayers}) for {QueuedTeamSize}v{QueuedTeamSize} — starting.");
                    // Search state ends before StartCustomGame; fill bots are also turned off so
                    // the match has only the matched humans.
                    IsSearching = false;
                    PartySession.MatchmakingSearchActive = false;
                    OnSearchingChanged?.Invoke(false);

                    if (ArenaBotManager.Instance != null)
                        ArenaBotManager.Instance.SetFillEnabled(false);

                    PartyGameManager.StartCustomGame();
                    m_Loop = null;
                    m_StartingMatch = false;
                    yield break;
                }

                int partyHumans = CountQueuedPartyHumans();
                // Merging is tried only for a lobby search whose party fits on one team and whose
                // lobby is not yet full.
                if (!m_PlayFabMatched && partyHumans >= 1 && partyHumans <= QueuedTeamSize &&
                    readyMembers < targetPlayers)
                {
                    yield return TryJoinCompatibleQueue(partyHumans);
                }

                yield return new WaitForSecondsRealtime(1f);
            }

            m_Loop = null;
            m_StartingMatch = false;
        }

        private IEnumerator WaitForFishNetFill(int target)
        {
            // Timeout grows with the player count and is clamped to 12..40 seconds; 4 players give
            // 8+16 = 24 and 6 give 32.
            float timeout = Mathf.Clamp(8f + target * 4f, 12f, 40f);
            float elapsed = 0f;

            while (elapsed < timeout && IsSearching)
            {
                int ready = CountReadyHumans();
                NotifyQueueCount(Mathf.Max(CountSteamMembers(), ready));
                PartySplashScreen.SetMatchStatus(ready >= target
                    ? "MATCH FOUND"
                    : $"CONNECTING {ready}/{target}");
                if (ready >= target)
                    yield break;

                // Time is added in fixed 0.25 second steps of real time, not measured.
                elapsed += 0.25f;
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        // Looks up another searching lobby on the same playlist with room for this
        // party and migrates the party into it.
        private IEnumerator TryJoinCompatibleQueue(int ourSize)
        {
            // A party never counts as fewer than one player.
            ourSize = Mathf.Max(1, ourSize);
            string ourMode = QueuedTeamSize.ToString();

            // The async lobby query is polled each frame so this coroutine can wait on it.
            var query = new TaskAwaiter(FindQueueLobbiesAsync(ourMode));
            while (!query.IsDone)
                yield return null;

            List<Steamworks.Data.Lobby> lobbies = query.Result;
            if (lobbies == null)
                yield break;

            Steamworks.Data.Lobby best = default;
            int bestMembers = -1;
            // Only lobbies with room for the whole party on this playlist qualify.
            int targetPlayers = TargetPlayers;
            foreach (Steamworks.Data.Lobby l in lobbies)
            {
                // Skips our own lobby and checks the queue and mode data again on each result.
                if ((ulong)l.Id == (ulong)SteamLobby.CurrentLobby.Id)
                    continue;
                if (l.GetData(QueueKey) != QueueValue)
                    continue;
                if (l.GetData(ModeKey) != ourMode)
                    continue;

                int members = l.MemberCount;
                if (members <= 0)
                    continue;
                // The whole party must fit; with a target of 6 and a party of 2, a lobby with 4
                // members qualifies and one with 5 does not.
                if (members + ourSize > targetPlayers)
                    continue;

                // Prefers the fullest lobby and breaks ties by lowest id, so the same list always
                // gives the same choice.
                if (members > bestMembers || (members == bestMembers && (!best.Id.IsValid || l.Id.Value < best.Id.Value)))
                {
                    bestMembers = members;
                    best = l;
                }
            }

            // With no match the loop tries again on its next tick.
            if (!best.Id.IsValid)
                yield break;

            Debug.Log($"[Party] Joining {QueuedTeamSize}v{QueuedTeamSize} queue lobby {best.Id} " +
                $"({bestMembers}+{ourSize}/{targetPlayers}).");
            int teamSize = QueuedTeamSize;
            // Our own search ends and our lobby leaves the queue before moving, so no other party
            // merges into a lobby being abandoned. SearchLoop then exits on its next check.
            IsSearching = false;
            PartySession.MatchmakingSearchActive = false;
            OnSearchingChanged?.Invoke(false);
            ApplyQueueLobbyFlags(false);
            yield return MigratePartyIntoQueueLobby(best, teamSize, ourSize);
            // Only the lobby check inside decides; a new searchable lobby is made when the
            // migration left none.
            if (!SteamLobby.CurrentLobby.Id.IsValid || InstanceFinder.IsServerStarted)
            {
                // Rebuild a lobby if the migration left us without one.
                if (SteamLobby.Singleton != null)
                {
                    if (!SteamLobby.CurrentLobby.Id.IsValid)
                        yield return SteamLobby.Singleton.EnsureSearchableLobbyRoutine();
                }
            }
            m_Loop = null;
        }

        /// <summary>
        /// Tells each remote party member to join the target lobby with the queued party id, waits
        /// 1.25 seconds, then moves the host. A lobby id of 0 does nothing.
        /// </summary>
        private IEnumerator MigratePartyIntoQueueLobby(Steamworks.Data.Lobby lobby, int teamSize, int ourSize)
        {
            ulong lobbyId = lobby.Id.Value;
            if (lobbyId == 0UL)
                yield break;

            if (ourSize > 1 && InstanceFinder.IsServerStarted)
            {
                foreach (NetworkPlayer member in NetworkPlayer.ActivePlayers)
                {
                    if (member == null || !member.IsSpawned || member.IsBot)
                        continue;
                    if (member.Owner == null || !member.Owner.IsValid || member.Owner.IsLocalClient)
                        continue;

                    member.ServerSendJoinMatchmakingLobby(member.Owner, lobbyId, PartySession.QueuedMatchPartyId);
                }

                yield return new WaitForSecondsRealtime(1.25f);
            }

            // Carries the party id into the new lobby so the party stays grouped there.
            if (PartySession.QueuedMatchPartyId != 0UL)
                PartySession.IncomingMatchPartyId = PartySession.QueuedMatchPartyId;

            if (SteamLobby.Singleton != null)
                yield return SteamLobby.Singleton.JoinQueueLobbyRoutine(lobby, teamSize);
        }

        /// <summary>
        /// Lets a coroutine wait on the lobby query task; on failure it logs and gives an empty
        /// list, so callers see no lobbies instead of an exception.
        /// </summary>
        sealed class TaskAwaiter
        {
            public bool IsDone { get; private set; }
            public List<Steamworks.Data.Lobby> Result { get; private set; }

            public TaskAwaiter(System.Threading.Tasks.Task<List<Steamworks.Data.Lobby>> task)
            {
                _ = Run(task);
            }

            async System.Threading.Tasks.Task Run(System.Threading.Tasks.Task<List<Steamworks.Data.Lobby>> task)
            {
                try
                {
                    Result = await task;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning($"[Party] Queue lobby query failed: {e.Message}");
                    Result = new List<Steamworks.Data.Lobby>();
                }
                IsDone = true;
            }
        }

        /// <summary>
        /// Steam filters on both queue and mode data; a null result becomes an empty list.
        /// </summary>
        static async System.Threading.Tasks.Task<List<Steamworks.Data.Lobby>> FindQueueLobbiesAsync(string mode)
        {
            Steamworks.Data.Lobby[] lobbies = await Steamworks.SteamMatchmaking.LobbyList
                .WithKeyValue(QueueKey, QueueValue)
                .WithKeyValue(ModeKey, mode)
                .RequestAsync();

            var list = new List<Steamworks.Data.Lobby>();
            if (lobbies == null)
                return list;

            for (int i = 0; i < lobbies.Length; i++)
                list.Add(lobbies[i]);

            return list;
        }

        /// <summary>
        /// True while a PlayFab search is pending and no server connect has begun.
        /// </summary>
        public bool AwaitingAllocatedMatch => m_PlayFabBusy;

        /// <summary>
        /// Runs once a second outside a dedicated match. It publishes this member's entity id and
        /// stops a PlayFab search if Steam, the lobby or backend login is lost, or the lobby or
        /// roster changes. On non-host members it joins the ticket the host published.
        /// </summary>
        void Update()
        {
            if (DedicatedMatchClient.IsActive || Time.unscaledTime < m_NextBackendTick) return;
            m_NextBackendTick = Time.unscaledTime + 1f;
            var backend = PitchFireBackendService.Instance; var lobby = SteamLobby.CurrentLobby;
            if (!Steamworks.SteamClient.IsValid || !lobby.Id.IsValid || backend?.IsAuthenticated != true)
            { if (m_PlayFabBusy) StopSearch(); return; }
            // An empty value stands for no entity id, which makes RunPlayFab reject the party.
            lobby.SetMemberData(EntityKey, backend.EntityId ?? "");
            if (m_PlayFabBusy && (lobby.Id.Value != m_BackendLobby || Roster(lobby) != m_PlayFabRoster)) { StopSearch(); return; }
            if (backend.Configuration.UsePlayFabMatchmaking && !InstanceFinder.IsServerStarted)
            {
                string ticket = lobby.GetData(TicketKey);
                // The host clearing its ticket without a match means the search was cancelled, so
                // a member stops too.
                if (m_PlayFabBusy && string.IsNullOrEmpty(ticket) && lobby.GetData("PFMatched") != "1") { StopSearch(); return; }
                // A new ticket is joined once, and never after the lobby is marked matched.
                if (!m_PlayFabBusy && !string.IsNullOrEmpty(ticket) && ticket != m_JoinedTicket && lobby.GetData("PFMatched") != "1")
                {
                    m_JoinedTicket = ticket; string queue = lobby.GetData(QueueKeyPf);
                    // Finds the team size whose queue name matches the published queue; 0 means no
                    // match and nothing is joined.
                    int size = Enumerable.Range(1, 3).FirstOrDefault(i => queue == PlayFabMatchmakingProvider.QueueFor(i, backend.UsesDevelopmentLogin));
                    if (size > 0) _ = RunPlayFab(size, ticket, queue);
                }
            }
        }
        /// <summary>
        /// Sorted and comma-joined member ids, so the same members give the same string in any
        /// order.
        /// </summary>
        static string Roster(Steamworks.Data.Lobby lobby) => string.Join(",", lobby.Members.Select(m => m.Id.Value).OrderBy(id => id));
        void StartPlayFabSearch(int teamSize) { if (!m_PlayFabBusy && !DedicatedMatchClient.IsActive) _ = RunPlayFab(teamSize, null, null); }
        /// <summary>
        /// Host calls start a ticket and members join the host's ticket. On any exception from the
        /// current generation, the search stops, a retained party connection is restored when no
        /// network is running, and any error other than a cancel shows as a popup.
        /// </summary>
        async System.Threading.Tasks.Task RunPlayFab(int teamSize, string joinTicket, string joinQueue)
        {
            // Captures the generation and lobby; every later await compares against these so stale
            // runs return quietly.
            int generation = ++m_PlayFabGeneration; var lobby = SteamLobby.CurrentLobby; var backend = PitchFireBackendService.Instance;
            try
            {
                if (backend?.IsAuthenticated != true) throw new InvalidOperationException("Connect to PlayFab before searching");
                string[] ids = lobby.Members.Select(member => lobby.GetMemberData(member, EntityKey)).ToArray();
                // Every member needs a published entity id and the party must fit one team, so 3
                // members cannot search for 2v2.
                if (ids.Length > teamSize || ids.Any(string.IsNullOrEmpty)) throw new InvalidOperationException("All party members must be connected to PlayFab and fit on one team");
                m_PlayFab = new PlayFabMatchmakingProvider();
                m_PlayFabBusy = true;
                m_BackendLobby = lobby.Id.Value;
                m_PlayFabRoster = Roster(lobby);
                m_PlayFabMatched = false;
                var provider = m_PlayFab;
                ApplyPlaylistRules(teamSize);
                StampCurrentPartyMatchGroup();
                IsSearching = true;
                PartySession.MatchmakingSearchActive = true;
                OnSearchingChanged?.Invoke(true);
                NotifyQueueCount(-1);
                var request = new MatchmakingRequest
                {
                    TeamSize = teamSize,
                    PartySize = ids.Length,
                    PartyId = lobby.Id.Value.ToString(),
                    PartyEntityIds = ids,
                    Mmr = PlayerProgressStore.GetRank(teamSize).Rating,
                    Ranked = true
                };
                // The host's new ticket and queue are written to the lobby for members to join;
                // PFMatched is cleared so members' Update will follow it.
                provider.TicketCreated += (id, queue) =>
                {
                    if (generation == m_PlayFabGeneration && SteamLobby.CurrentLobby.Id == lobby.Id)
                    {
                        lobby.SetData("PFMatched", ""); lobby.SetData(QueueKeyPf, queue); lobby.SetData(TicketKey, id);
                    }
                };
                if (joinTicket == null) await provider.StartAsync(request);
                else await provider.JoinAsync(joinTicket, joinQueue, request);
                // A cancel, a newer run or a lobby change while waiting ends this run without
                // touching state.
                if (generation != m_PlayFabGeneration || !m_PlayFabBusy || SteamLobby.CurrentLobby.Id != lobby.Id) return;
                // A server was allocated: each player must accept in a prompt, which a cancel can
                // stop through m_Acceptance.
                if (provider.Match.ServerDetails != null)
                {
                    NotifyQueueCount(provider.Match.Members.Count);
                    if (joinTicket == null) lobby.SetData("PFMatched", "1");
                    m_Acceptance = new System.Threading.CancellationTokenSource();
                    MatchAcceptanceResult acceptance;
                    try { acceptance = await MatchAcceptancePrompt.Run(provider.Match.MatchId, m_Acceptance.Token); }
                    finally { m_Acceptance?.Dispose(); m_Acceptance = null; }
                    if (generation != m_PlayFabGeneration) return;
                    if (acceptance != MatchAcceptanceResult.Connect)
                    {
                        StopSearch();
                        // Only the host starts a new search on requeue; members will follow the
                        // new ticket through Update.
                        if (acceptance == MatchAcceptanceResult.Requeued && joinTicket == null) StartPlayFabSearch(teamSize);
                        return;
                    }
                    // Accepted: the search ends and the client connects to the resolved game
                    // endpoint of the allocated server.
                    m_PlayFabBusy = false;
                    var endpoint = PlayFabHostingProvider.ResolveEndpoint(provider.Match.ServerDetails, provider.Match.MatchId, "game");
                    if (joinTicket == null) lobby.SetData("PFMatched", "1");
                    DedicatedMatchClient.Begin(endpoint, teamSize);
                    IsSearching = false; PartySession.MatchmakingSearchActive = false;
                    OnSearchingChanged?.Invoke(false);
                    return;
                }
                // No server was allocated, so the matched parties meet in a Steam lobby instead;
                // members return here and wait for the host to move them.
                m_PlayFabBusy = false;
                if (PitchFireBackendService.Instance.DevelopmentHostedTest) throw new InvalidOperationException("Development server capacity is not enabled for this test. No server was allocated.");
                if (joinTicket != null) return;
                lobby.SetData("PFMatched", "1");
                // Each matched player must carry a party id, and no party may be split across
                // teams.
                var partyIds = provider.Match.Members.Select(m => ReadPartyId(m.Attributes)).ToArray();
                if (partyIds.Any(id => id == 0)) throw new InvalidOperationException("Matched party rendezvous data missing");
                if (provider.Match.Members.GroupBy(m => ReadPartyId(m.Attributes)).Any(p => p.Select(m => m.TeamId).Distinct().Count() > 1))
                    throw new InvalidOperationException("Matched roster splits a party between teams");
                // The lowest party id, which is that party's lobby id, becomes the meeting lobby.
                ulong partyId = partyIds.Min();
                m_PlayFabMatched = true;
                m_PlayFabMatchDeadline = Time.unscaledTime + 60f;
                // If our lobby is the meeting point it opens to TargetPlayers and runs SearchLoop
                // until all players connect or the deadline passes; otherwise the party moves into
                // that lobby.
                if (partyId == lobby.Id.Value)
                {
                    lobby.MaxMembers = TargetPlayers; lobby.SetJoinable(true); lobby.SetData(ModeKey, teamSize.ToString());
                    m_Loop = StartCoroutine(SearchLoop());
                }
                else
                {
                    IsSearching = false; PartySession.MatchmakingSearchActive = false; OnSearchingChanged?.Invoke(false);
                    m_Loop = StartCoroutine(MigratePartyIntoQueueLobby(new Steamworks.Data.Lobby(partyId), teamSize, ids.Length));
                }
            }
            catch (Exception e) { if (generation == m_PlayFabGeneration) { StopSearch(); if (!DedicatedMatchClient.IsActive && !InstanceFinder.IsClientStarted && !InstanceFinder.IsServerStarted) SteamLobby.RestoreRetainedPartyConnection(); if (!(e is OperationCanceledException)) PopupManager.Popup_Show(new PopupContent("MATCHMAKING", e.Message, true)); } }
        }
        /// <summary>
        /// Reads "PartyId" from the escaped data, or from the serialized data object when that is
        /// empty; missing data or a parse failure gives 0.
        /// </summary>
        static ulong ReadPartyId(PlayFab.MultiplayerModels.MatchmakingPlayerAttributes attributes)
        {
            string json = attributes?.EscapedDataObject; if (string.IsNullOrEmpty(json) && attributes?.DataObject != null) json = PlayFab.Json.PlayFabSimpleJson.SerializeObject(attributes.DataObject);
            if (string.IsNullOrEmpty(json)) return 0; object raw; ulong id;
            return PlayFab.Json.PlayFabSimpleJson.DeserializeObject<Dictionary<string, object>>(json).TryGetValue("PartyId", out raw) && ulong.TryParse(raw.ToString(), out id) ? id : 0;
        }
        /// <summary>
        /// Skipped during a dedicated match. Otherwise it bumps the generation so pending steps
        /// drop out, cancels the prompt and the provider's ticket, and on the host clears the
        /// ticket data, which makes members stop as well.
        /// </summary>
        void CancelPlayFabSearch()
        {
            if (DedicatedMatchClient.IsActive) return;
            m_PlayFabGeneration++; m_Acceptance?.Cancel(); m_PlayFabMatched = false;
            if (m_PlayFabBusy) { m_PlayFabBusy = false; m_PlayFab?.CancelAsync(); }
            var lobby = SteamLobby.CurrentLobby;
            if (Steamworks.SteamClient.IsValid && lobby.Id.IsValid && InstanceFinder.IsServerStarted)
            { lobby.SetData(TicketKey, ""); lobby.SetData("PFMatched", ""); }
        }
    }
}
