/*
 * Moves a party between the menu and the arena from the host. StartGame and StartCustomGame go
 * through BeginStartMatch, which runs one start coroutine at a time. That coroutine sets a lobby
 * flag, shows the splash and broadcasts gate status while it waits, up to a timeout, for the
 * expected connections and for Ready when required, keeping the splash up for a minimum time.
 * LoadArenaForParty then despawns player objects and loads MainScene for every collected
 * connection. Clients learn of the gate through the broadcast handler or by polling the lobby flag
 * in Update. ReturnToMenu, also run on PartySession.MatchEndedRequested, tears down the arena
 * objects and loads MainMenu the same way.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Transporting;
using Steamworks.Data;
using System.Collections;
using System.Collections.Generic;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Server despawns the lobby player instances, then loads the arena for every party connection.
    /// Match-start gate keeps the Steam splash until everyone has connected and pressed Ready.
    /// </summary>
    public class PartyGameManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points here; the static start
        /// methods reach the coroutine through it.
        /// </summary>
        public static PartyGameManager Instance { get; private set; }

        /// <summary>Steam lobby data key host sets while loading (clients poll it as backup).</summary>
        public const string MatchGateLobbyKey = "MatchGate";

        /// <summary>
        /// Least time the splash stays up, measured in unscaled time from when the gate loop
        /// begins.
        /// </summary>
        private const float MinMatchGateSeconds = 2.75f;
        /// <summary>
        /// Upper bound on the wait; once it passes, the loop ends and the arena loads even if
        /// players are missing or not ready.
        /// </summary>
        private const float ConnectWaitTimeoutSeconds = 25f;

        /// <summary>
        /// Non-null while a start routine runs; BeginStartMatch ignores further calls until the
        /// routine clears it just after loading the arena.
        /// </summary>
        private Coroutine m_StartRoutine;
        /// <summary>
        /// Keeps registration and unregistration to one each, since TryRegisterBroadcasts is
        /// retried every frame.
        /// </summary>
        private bool m_BroadcastsRegistered;

        private void Awake()
        {
            Instance = this;
            PartySession.MatchEndedRequested += OnMatchEndedRequested;
            // This can fail when no NetworkManager exists yet; Update retries each frame until it
            // succeeds.
            TryRegisterBroadcasts();
        }

        private void Update()
        {
            TryRegisterBroadcasts();
            // The host raises its own splash in StartMatchWhenReadyRoutine, so only clients poll
            // the lobby.
            if (InstanceFinder.IsServerStarted)
                return;
            // Once the splash is showing, polling stops, so it is not raised again every frame.
            if (PartySplashScreen.IsMatchTransition)
                return;

            if (!SteamLobby.CurrentLobby.Id.IsValid)
                return;

            string gate = SteamLobby.CurrentLobby.GetData(MatchGateLobbyKey);
            string match = SteamLobby.CurrentLobby.GetData(PartyMatchmaking.MatchmakingMatchKey);
            // Either flag set to "1" shows the splash; the matchmaking flag decides the label when
            // both are set.
            if (gate == "1" || match == "1")
                PartySplashScreen.ShowMatchTransition(match == "1" ? "MATCH FOUND" : "LOADING");
        }

        private void OnDestroy()
        {
            PartySession.MatchEndedRequested -= OnMatchEndedRequested;
            UnregisterBroadcasts();
            if (Instance == this)
                Instance = null;
        }

        private void OnMatchEndedRequested()
        {
            ReturnToMenu();
        }

        private void TryRegisterBroadcasts()
        {
            if (m_BroadcastsRegistered || InstanceFinder.NetworkManager == null)
                return;
            InstanceFinder.ClientManager.RegisterBroadcast<MatchStartGateBroadcast>(OnMatchStartGateBroadcast);
            m_BroadcastsRegistered = true;
        }

        private void UnregisterBroadcasts()
        {
            if (!m_BroadcastsRegistered || InstanceFinder.NetworkManager == null)
                return;
            InstanceFinder.ClientManager.UnregisterBroadcast<MatchStartGateBroadcast>(OnMatchStartGateBroadcast);
            m_BroadcastsRegistered = false;
        }

        private void OnMatchStartGateBroadcast(MatchStartGateBroadcast msg, Channel channel)
        {
            // The host ignores its own broadcasts; an empty status falls back to LOADING and a
            // non-empty one also becomes the status text.
            if (InstanceFinder.IsServerStarted)
                return;
            PartySplashScreen.ShowMatchTransition(string.IsNullOrEmpty(msg.Status) ? "LOADING" : msg.Status);
            if (!string.IsNullOrEmpty(msg.Status))
                PartySplashScreen.SetMatchStatus(msg.Status);
        }

        /// <summary>Manual party start — requires Ready in the lobby.</summary>
        public static void StartGame()
        {
            // This check gives immediate feedback; the gate loop checks Ready again because
            // requireAllReady is true.
            if (!IsAllPlayersReady())
            {
                PopupManager.Popup_Show(new PopupContent("CAN NOT START", "ALL PLAYERS MUST BE READY TO START.",
                    dismissPopupButtonEnabled: true, null, null));
                return;
            }

            BeginStartMatch(matchFoundLabel: false, requireAllReady: true);
        }

        /// <summary>Matchmaking pop — no ready gate; waits for matchmade connection count.</summary>
        public static void StartCustomGame()
        {
            // The label reads MATCH FOUND only when the session came from matchmaking; no Ready
            // check applies here.
            BeginStartMatch(matchFoundLabel: PartySession.StartedFromMatchmaking, requireAllReady: false);
        }

        private static void BeginStartMatch(bool matchFoundLabel, bool requireAllReady)
        {
            // Both start paths are host-only because only the server can count connections,
            // broadcast and load scenes.
            if (!InstanceFinder.IsServerStarted)
            {
                PopupManager.Popup_Show(new PopupContent("HOST ONLY", "Only the host can start the match.",
                    dismissPopupButtonEnabled: true, null, null));
                return;
            }

            if (Instance == null)
            {
                Debug.LogError("[Party] PartyGameManager missing — cannot start match.");
                return;
            }

            // A second start while one is in progress is ignored rather than running a parallel
            // routine.
            if (Instance.m_StartRoutine != null)
                return;

            Instance.m_StartRoutine = Instance.StartCoroutine(
                Instance.StartMatchWhenReadyRoutine(matchFoundLabel, requireAllReady));
        }

        private IEnumerator StartMatchWhenReadyRoutine(bool matchFoundLabel, bool requireAllReady)
        {
            if (PartyMatchmaking.IsSearching)
                PartyMatchmaking.Instance?.StopSearch();

            CustomMatchSettings.EnsureLoaded();
            if (PartySession.StartedFromMatchmaking)
            {
                // Team size is clamped to 1..3; a stored size of 5 becomes 3, and 0 becomes 1.
                int teamSize = Mathf.Clamp(PartySession.MatchmakingTeamSize, 1, 3);
                CustomMatchSettings.SetMatchDurationSeconds(PartyMatchmaking.MatchDurationSeconds);
                CustomMatchSettings.SetFillBots(false);
                CustomMatchSettings.SetTeamSize(teamSize);
                PartyMatchmaking.ApplyPlaylistRules(teamSize);
                if (ArenaBotManager.Instance != null)
                    ArenaBotManager.Instance.SetFillEnabled(false);
            }

            // The expected count is computed once here, so players joining later do not raise it.
            int expected = ResolveExpectedPlayers(matchFoundLabel);
            string splashStatus = matchFoundLabel ? "MATCH FOUND" : "LOADING";

            SetMatchGateLobby(true);
            PartySplashScreen.ShowMatchTransition(splashStatus);
            BroadcastMatchGate(0, splashStatus, CountActiveConnections(), expected);

            // Waits two frames, so gateStartedAt and the connect deadline are taken after them.
            yield return null;
            yield return null;

            float gateStartedAt = Time.unscaledTime;
            float connectDeadline = gateStartedAt + ConnectWaitTimeoutSeconds;
            // Each 0.15 s pass either reports progress or breaks. With 4 expected and 3 connected
            // it sends "CONNECTING 3/4". It breaks only when everyone is connected, Ready (if
            // required) and the minimum time has passed.
            while (Time.unscaledTime < connectDeadline)
            {
                int connected = CountActiveConnections();
                bool allConnected = connected >= expected;
                bool allReady = !requireAllReady || IsAllPlayersReady();

                if (allConnected && allReady)
                {
                    if (Time.unscaledTime - gateStartedAt >= MinMatchGateSeconds)
                        break;
                    PartySplashScreen.SetMatchStatus(matchFoundLabel ? "MATCH FOUND" : "LOADING");
                    BroadcastMatchGate(1, matchFoundLabel ? "MATCH FOUND" : "LOADING", connected, expected);
                }
                else
                {
                    string status = $"CONNECTING {connected}/{expected}";
                    PartySplashScreen.SetMatchStatus(status);
                    BroadcastMatchGate(1, status, connected, expected);
                }

                yield return new WaitForSecondsRealtime(0.15f);
            }

            float remainingMin = MinMatchGateSeconds - (Time.unscaledTime - gateStartedAt);
            if (remainingMin > 0f)
            {
                PartySplashScreen.SetMatchStatus(matchFoundLabel ? "MATCH FOUND" : "LOADING");
                BroadcastMatchGate(1, matchFoundLabel ? "MATCH FOUND" : "LOADING", CountActiveConnections(), expected);
                yield return new WaitForSecondsRealtime(remainingMin);
            }

            // A final LOADING status reaches clients, then a 0.35 s real-time pause precedes the
            // scene load.
            PartySplashScreen.SetMatchStatus("LOADING");
            BroadcastMatchGate(1, "LOADING", CountActiveConnections(), expected);
            yield return new WaitForSecondsRealtime(0.35f);

            LoadArenaForParty();
            // Cleared only after loading, so another start can run once this one finishes.
            m_StartRoutine = null;
        }

        private void LoadArenaForParty()
        {
            // The match is marked started before the connection check, so this also happens on the
            // abort path below.
            PartySession.MarkMatchStarted();

            // Connections are gathered before despawning because CollectPartyConnections reads the
            // owners of spawned players only.
            List<NetworkConnection> connections = CollectPartyConnections();
            // Without connections it hides the splash, clears the lobby flag and loads nothing.
            if (connections.Count == 0)
            {
                Debug.LogError("[Party] Start match — no active party connections.");
                PartySplashScreen.ReleaseMatchTransition();
                SetMatchGateLobby(false);
                return;
            }

            if (PartySession.StartedFromMatchmaking)
            {
                // Matchmaking expects two teams: a team size of 2 expects 4 connections. A
                // shortfall is only logged.
                int expected = Mathf.Clamp(PartySession.MatchmakingTeamSize, 1, 3) * 2;
                if (connections.Count < expected)
                    Debug.LogWarning($"[Party] Matchmaking expected {expected} connections but have {connections.Count} — starting anyway.");
            }

            NetworkObject[] toDespawn = CollectPartyPlayers();

            foreach (NetworkObject nob in toDespawn)
            {
                if (nob == null || !nob.IsSpawned)
                    continue;

                NetworkPlayer player = nob.GetComponent<NetworkPlayer>();
                // Display names are stored by client id before the player object is despawned.
                if (player != null && player.Owner != null && player.Owner.IsValid)
                    PartySession.RememberDisplayName(player.Owner.ClientId, player.DisplayName);

                NetworkDespawnUtil.SafeDespawn(nob);
            }

            PartyArenaTransition.Begin(connections);
            SetMatchGateLobby(false);
            Debug.Log($"[Party] Loading MainScene for {connections.Count} connections");

            SceneLoadData sceneLoadData = new SceneLoadData("MainScene");
            // None keeps current scenes loaded, the empty array carries no objects into the new
            // scene, and the preferred scene makes MainScene the active one.
            sceneLoadData.ReplaceScenes = ReplaceOption.None;
            sceneLoadData.MovedNetworkObjects = System.Array.Empty<NetworkObject>();
            sceneLoadData.PreferredActiveScene = new PreferredScene(new SceneLookupData("MainScene"));
            InstanceFinder.SceneManager.LoadGlobalScenes(sceneLoadData);
        }

        private static int ResolveExpectedPlayers(bool matchmaking)
        {
            // Matchmaking expects two full teams: a team size of 3 gives 6.
            if (matchmaking || PartySession.StartedFromMatchmaking)
                return Mathf.Max(1, Mathf.Clamp(PartySession.MatchmakingTeamSize, 1, 3) * 2);

            // Otherwise it takes the larger of the lobby member count and the active connections,
            // at least 1; lobby 3 with 2 connections gives 3.
            int lobbyCount = SteamLobby.CurrentLobby.Id.IsValid ? SteamLobby.CurrentLobby.MemberCount : 0;
            int connCount = CountActiveConnections();
            return Mathf.Max(1, Mathf.Max(lobbyCount, connCount));
        }

        private static int CountActiveConnections()
        {
            // Off the server, it reports 1 for a running client and 0 otherwise.
            if (!InstanceFinder.IsServerStarted || InstanceFinder.ServerManager == null)
            {
                return InstanceFinder.IsClientStarted ? 1 : 0;
            }

            int n = 0;
            foreach (NetworkConnection conn in InstanceFinder.ServerManager.Clients.Values)
            {
                if (conn != null && conn.IsActive)
                    n++;
            }

            // Floors at 1 even when no connection is active.
            return Mathf.Max(n, 1);
        }

        private static void SetMatchGateLobby(bool active)
        {
            Lobby lobby = SteamLobby.CurrentLobby;
            if (!lobby.Id.IsValid)
                return;
            // Writes "1" or "0"; clients' Update treats "1" as the signal to show the splash.
            lobby.SetData(MatchGateLobbyKey, active ? "1" : "0");
        }

        private void BroadcastMatchGate(byte phase, string status, int connected, int expected)
        {
            // Does nothing unless the server is running.
            if (!InstanceFinder.IsServerStarted || InstanceFinder.ServerManager == null)
                return;

            MatchStartGateBroadcast msg = new MatchStartGateBroadcast
            {
                Phase = phase,
                Status = status,
                Connected = connected,
                Expected = expected
            };
            InstanceFinder.ServerManager.Broadcast(msg);
        }

        /// <summary>Finishes the party match on the host and returns every connection to the menu.</summary>
        public static void ReturnToMenu()
        {
            // Runs before the host check, so clients also abandon the ranked match.
            PlayerProgressStore.AbandonRankedMatch();
            if (!InstanceFinder.IsServerStarted)
                return;

            PartySession.ReturningToMenu = true;
            PartySession.EndMatch();
            SetMatchGateLobby(false);

            if (ArenaBotManager.Instance != null)
                ArenaBotManager.Instance.SetFillEnabled(false);

            // Balls are despawned both through FootballGameManager and by scanning every
            // NetworkedFootball, including inactive ones.
            DespawnArenaNetworkObjects();

            // Connections are collected before the players are despawned, since collection only
            // reads spawned players' owners.
            List<NetworkConnection> connections = CollectPartyConnections();
            NetworkObject[] toDespawn = CollectPartyPlayers();

            foreach (NetworkObject nob in toDespawn)
            {
                if (nob == null || !nob.IsSpawned)
                    continue;

                NetworkPlayer player = nob.GetComponent<NetworkPlayer>();
                if (player != null && player.Owner != null && player.Owner.IsValid)
                    PartySession.RememberDisplayName(player.Owner.ClientId, player.DisplayName);

                NetworkDespawnUtil.SafeDespawn(nob);
            }

            PartyArenaTransition.Begin(connections);
            Debug.Log($"[Party] ReturnToMenu — loading MainMenu for {connections.Count} connections");

            SceneLoadData sceneLoadData = new SceneLoadData("MainMenu");
            sceneLoadData.ReplaceScenes = ReplaceOption.None;
            sceneLoadData.MovedNetworkObjects = System.Array.Empty<NetworkObject>();
            sceneLoadData.PreferredActiveScene = new PreferredScene(new SceneLookupData("MainMenu"));
            InstanceFinder.SceneManager.LoadGlobalScenes(sceneLoadData);
        }

        private static void DespawnArenaNetworkObjects()
        {
            FootballGameManager fgm = FootballGameManager.Instance;
            if (fgm != null && fgm.Ball != null)
                NetworkDespawnUtil.SafeDespawn(fgm.Ball.GetComponent<NetworkObject>());

            NetworkedFootball[] balls = FindObjectsByType<NetworkedFootball>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (NetworkedFootball ball in balls)
            {
                if (ball != null)
                    NetworkDespawnUtil.SafeDespawn(ball.NetworkObject);
            }
        }

        /// <summary>Every live connection receives the arena load (including local host).</summary>
        private static List<NetworkConnection> CollectPartyConnections()
        {
            // Connections are deduplicated by ClientId: the host's own client comes first, then
            // the owners of spawned players from ActivePlayers and AllClients.
            List<NetworkConnection> connections = new List<NetworkConnection>();
            HashSet<int> seen = new HashSet<int>();

            void TryAdd(NetworkConnection conn)
            {
                if (conn == null || !conn.IsActive)
                    return;
                if (!seen.Add(conn.ClientId))
                    return;
                connections.Add(conn);
            }

            if (InstanceFinder.IsServerStarted && InstanceFinder.IsClientStarted)
                TryAdd(InstanceFinder.ClientManager.Connection);

            for (int i = 0; i < NetworkPlayer.ActivePlayers.Count; i++)
            {
                NetworkPlayer np = NetworkPlayer.ActivePlayers[i];
                if (np != null && np.IsSpawned)
                    TryAdd(np.Owner);
            }

            if (PlayerConnectionManager.Instance != null)
            {
                for (int i = 0; i < PlayerConnectionManager.Instance.AllClients.Count; i++)
                {
                    NetworkPlayer np = PlayerConnectionManager.Instance.AllClients[i];
                    if (np != null && np.IsSpawned)
                        TryAdd(np.Owner);
                }
            }

            return connections;
        }

        /// <summary>All spawned player objects (lobby characters + arena respawns).</summary>
        private static NetworkObject[] CollectPartyPlayers()
        {
            // Player objects are deduplicated by ObjectId, since the same player can appear in
            // both AllClients and ActivePlayers.
            List<NetworkObject> nobs = new List<NetworkObject>();
            HashSet<int> seen = new HashSet<int>();

            void TryAdd(NetworkPlayer player)
            {
                if (player == null)
                    return;
                NetworkObject nob = player.NetworkObject;
                if (nob == null || !nob.IsSpawned)
                    return;
                if (!seen.Add(nob.ObjectId))
                    return;
                nobs.Add(nob);
            }

            if (PlayerConnectionManager.Instance != null)
            {
                for (int i = 0; i < PlayerConnectionManager.Instance.AllClients.Count; i++)
                    TryAdd(PlayerConnectionManager.Instance.AllClients[i]);
            }

            for (int i = 0; i < NetworkPlayer.ActivePlayers.Count; i++)
                TryAdd(NetworkPlayer.ActivePlayers[i]);

            return nobs.ToArray();
        }

        public static bool IsAllPlayersReady()
        {
            // If AllClients has any non-null entry, only that list decides, and bots are not
            // skipped there. Otherwise non-bot ActivePlayers decide. It returns false when neither
            // list yields a player.
            int count = 0;
            if (PlayerConnectionManager.Instance != null)
            {
                for (int i = 0; i < PlayerConnectionManager.Instance.AllClients.Count; i++)
                {
                    NetworkPlayer player = PlayerConnectionManager.Instance.AllClients[i];
                    if (player == null)
                        continue;
                    count++;
                    if (!player.IsReady)
                        return false;
                }
            }

            if (count > 0)
                return true;

            for (int i = 0; i < NetworkPlayer.ActivePlayers.Count; i++)
            {
                NetworkPlayer player = NetworkPlayer.ActivePlayers[i];
                if (player == null || player.IsBot)
                    continue;
                count++;
                if (!player.IsReady)
                    return false;
            }

            return count > 0;
        }
    }
}
