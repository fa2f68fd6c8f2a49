/*
 * Spawns networked player bodies on the server, either as party-lobby avatars or as arena match
 * players, in response to client connections and scene-load completions. OnConnect sends each new
 * connection down one of three paths: the lobby route (SpawnWhenReady to SpawnForConnection), the
 * arena route (SpawnArenaWhenReady to SpawnArenaForConnection), or no spawn at all while
 * PartyArenaTransition is pending. OnSceneLoaded reacts to "MainScene" through
 * EnterMatchAfterArenaLoad, which spawns the deferred connections, rebuilds observers, balances
 * teams and starts kickoff. It reacts to "MainMenu" through EnterMenuAfterLoad, which respawns
 * lobby bodies and repairs the Steam lobby. Both spawn routes share the lazily resolved
 * _playerPrefab, and ordering between steps depends on frame yields inside coroutines.
 */
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Managing.Scened;
using FishNet.Object;
using Steamworks;
using Unity.FPS.Gameplay;
using Unity.FPS.Party.Backend;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Both lobby and arena bodies come from the same prefab; NetworkPlayer.NextSpawnIsPartyLobby
    /// is set just before each instantiation to tell the two kinds apart.
    /// </summary>
    public class PlayerSpawnManager : PartyBehaviour
    {
        /// <summary>
        /// Prefab used for every body this class spawns. When it is left unassigned,
        /// ResolvePlayerPrefab fills it on first use and keeps that value for later calls.
        /// </summary>
        [SerializeField]
        private GameObject _playerPrefab;
        /// <summary>
        /// Second-choice lobby positions. They are read only when SpawnCache offers no usable
        /// point, and they are indexed modulo their length.
        /// </summary>
        [SerializeField]
        private Transform[] LobbySpawnPoints;

        /// <summary>
        /// If no SceneManager exists yet, SubscribeSceneEvents skips the scene hook without error,
        /// which is why Start attempts the subscription again.
        /// </summary>
        protected override void RegisterEvents()
        {
            PlayerConnectionManager.S_OnConnect += OnConnect;
            SubscribeSceneEvents();
        }

        protected override void UnregisterEvents()
        {
            PlayerConnectionManager.S_OnConnect -= OnConnect;
            // The SceneManager can be gone during teardown, so the handler is removed only when it
            // still exists.
            if (InstanceFinder.SceneManager != null)
            {
                InstanceFinder.SceneManager.OnLoadEnd -= OnSceneLoaded;
            }
        }

        /// <summary>
        /// Start resolves the prefab early so the first spawn does not pay for the lookup, and it
        /// retries the scene subscription in case RegisterEvents ran before a SceneManager existed.
        /// </summary>
        private void Start()
        {
            ResolvePlayerPrefab();
            SubscribeSceneEvents();
        }

        private void SubscribeSceneEvents()
        {
            if (InstanceFinder.SceneManager == null)
            {
                return;
            }

            // The handler is removed before it is added so that calls from both RegisterEvents and
            // Start leave exactly one subscription; otherwise OnSceneLoaded would run twice per
            // load.
            InstanceFinder.SceneManager.OnLoadEnd -= OnSceneLoaded;
            InstanceFinder.SceneManager.OnLoadEnd += OnSceneLoaded;
        }

        /// <summary>
        /// Lookup order is the serialized field, then the Resources asset "Player", then the first
        /// spawnable prefab carrying a NetworkPlayer. Once any of these succeeds, later calls
        /// return at the first check. If all fail, the field stays null, so every caller checks it
        /// again afterwards.
        /// </summary>
        private void ResolvePlayerPrefab()
        {
            if (_playerPrefab != null)
            {
                return;
            }

            _playerPrefab = Resources.Load<GameObject>("Player");
            if (_playerPrefab != null)
            {
                return;
            }

            // Pick the NetworkPlayer entry — not index 0 (bots are also spawnable).
            DefaultPrefabObjects prefabs = InstanceFinder.NetworkManager != null
                ? InstanceFinder.NetworkManager.SpawnablePrefabs as DefaultPrefabObjects
                : null;
            // If SpawnablePrefabs is a different collection type, the 'as' cast yields null and
            // the prefab-list search is skipped.
            if (prefabs == null || prefabs.Prefabs == null)
            {
                return;
            }

            // The list is scanned in order and the first entry with a NetworkPlayer component
            // wins.
            for (int i = 0; i < prefabs.Prefabs.Count; i++)
            {
                NetworkObject prefab = prefabs.Prefabs[i];
                if (prefab != null && prefab.GetComponent<NetworkPlayer>() != null)
                {
                    _playerPrefab = prefab.gameObject;
                    break;
                }
            }

            if (_playerPrefab == null)
            {
                Debug.LogError("[Party] PlayerSpawnManager has no Player prefab assigned.");
                return;
            }

            Debug.Log($"[Party] Resolved player prefab fallback: {_playerPrefab.name}");
        }

        /// <summary>
        /// Only the server spawns bodies. A pending arena transition defers the connection, a
        /// started match uses the arena route, and otherwise a remote client gets a lobby body.
        /// </summary>
        private void OnConnect(NetworkConnection conn)
        {
            if (!InstanceFinder.IsServerStarted)
            {
                return;
            }

            // Connections deferred here are later taken from PartyArenaTransition by TryConsume in
            // EnterMatchAfterArenaLoad or in EnterMenuAfterLoad.
            if (PartyArenaTransition.IsPending)
            {
                return; // deferred until MainScene load
            }

            ResolvePlayerPrefab();
            if (_playerPrefab == null)
            {
                return;
            }

            // When a match is already running, the host connection goes through
            // TrySpawnHostArenaIfNeeded, which also rebalances teams. A remote late joiner waits
            // for its start scenes to load.
            if (PartySession.MatchStarted)
            {
                if (conn.IsLocalClient)
                {
                    TrySpawnHostArenaIfNeeded();
                }
                else
                {
                    StartCoroutine(SpawnArenaWhenReady(conn));
                }
                return;
            }

            // The host's own lobby body is created by TrySpawnHostIfNeeded, which
            // EnterMenuAfterLoad calls, and not on this path.
            if (conn.IsLocalClient)
            {
                return;
            }

            StartCoroutine(SpawnWhenReady(conn));
        }

        /// <summary>
        /// Polls once per frame for up to 120 frames (about two seconds at 60 fps) until the client
        /// reports its start scenes as loaded. It stops early if the connection drops or already
        /// owns an object.
        /// </summary>
        private IEnumerator SpawnArenaWhenReady(NetworkConnection conn)
        {
            for (int i = 0; i < 120; i++)
            {
                if (conn == null || !conn.IsActive)
                {
                    yield break;
                }

                // An existing first object means another path has already spawned this connection,
                // so stopping here prevents a second body.
                if (conn.FirstObject != null)
                {
                    yield break;
                }

                if (conn.LoadedStartScenes())
                {
                    SpawnArenaForConnection(conn);
                    yield break;
                }

                yield return null;
            }

            // After the 120 polls, the spawn goes ahead anyway if the client is still connected
            // and has no body.
            if (conn != null && conn.IsActive && conn.FirstObject == null)
            {
                SpawnArenaForConnection(conn);
            }
        }

        /// <summary>
        /// Host often stays in lobby scene (server-only) while MainScene spawns with
        /// IsServerStarted false — host never receives OnConnect. Call when arena loads.
        /// </summary>
        public void TrySpawnHostArenaIfNeeded()
        {
            // All three flags together limit this to a process that is both server and client,
            // meaning the host, while a match is running.
            if (!InstanceFinder.IsServerStarted || !InstanceFinder.IsClientStarted || !PartySession.MatchStarted)
            {
                return;
            }

            NetworkConnection hostConn = InstanceFinder.ClientManager.Connection;
            // The arena spawn starts only when the host has no body, but team finalization below
            // runs in both cases.
            if (hostConn != null && hostConn.IsActive && hostConn.FirstObject == null)
            {
                StartCoroutine(SpawnArenaWhenReady(hostConn));
            }

            StartCoroutine(FinalizeArenaTeamsAfterSpawn());
        }

        /// <summary>
        /// Waits two frames so that spawns started in the same frame are registered, then balances
        /// teams. The second pass, 0.35 seconds later, takes in players who finished spawning
        /// during the delay.
        /// </summary>
        private IEnumerator FinalizeArenaTeamsAfterSpawn()
        {
            yield return null;
            yield return null;
            if (!InstanceFinder.IsServerStarted || !PartySession.MatchStarted)
            {
                yield break;
            }

            NetworkPlayer.ServerBalanceAllTeams();
            yield return new WaitForSeconds(0.35f);
            NetworkPlayer.ServerBalanceAllTeams();
        }

        /// <summary>
        /// Same polling scheme as SpawnArenaWhenReady, 120 frames and then a forced attempt, but it
        /// creates a lobby body instead.
        /// </summary>
        private IEnumerator SpawnWhenReady(NetworkConnection conn)
        {
            for (int i = 0; i < 120; i++)
            {
                if (conn == null || !conn.IsActive)
                {
                    yield break;
                }

                if (conn.FirstObject != null)
                {
                    yield break;
                }

                if (conn.LoadedStartScenes())
                {
                    SpawnForConnection(conn);
                    yield break;
                }

                yield return null;
            }

            // Fallback if scene-load bookkeeping is delayed (common on clients).
            if (conn != null && conn.IsActive && conn.FirstObject == null)
            {
                SpawnForConnection(conn);
            }
        }

        /// <summary>
        /// Checks run in this order: spectator, ban, connection state, then prefab. A connection
        /// that fails any check gets no body, and a banned one is also removed.
        /// </summary>
        private void SpawnForConnection(NetworkConnection conn)
        {
            // Custom-match spectators stay without a body.
            if (conn != null && CustomMatchSpectator.IsObserver(conn.ClientId))
            {
                return;
            }

            if (MatchBanEnforcement.IsBanned(MatchBanEnforcement.Identity(conn)))
            {
                MatchBanEnforcement.Remove(conn);
                return;
            }

            // A connection that already owns an object never receives a second lobby body.
            if (conn == null || !conn.IsActive || conn.FirstObject != null)
            {
                return;
            }

            ResolvePlayerPrefab();
            if (_playerPrefab == null)
            {
                Debug.LogError("[Party] Cannot spawn — player prefab is null.");
                return;
            }

            // The slot is the client id, with negative ids mapped to 0, and is raised to at least
            // the current client count. For example, ClientId 1 with 3 entries in AllClients gives
            // slot 3, which GetLobbySpawn wraps by its point count.
            int slot = conn.ClientId >= 0 ? conn.ClientId : 0;
            if (PlayerConnectionManager.Instance != null)
            {
                slot = Mathf.Max(slot, PlayerConnectionManager.Instance.AllClients.Count);
            }

            Vector3 spawnPos;
            Quaternion spawnRot;
            GetLobbySpawn(slot, out spawnPos, out spawnRot);

            // This static flag is set immediately before instantiation; the arena route sets it
            // false in the same way, so each spawn carries the right mode.
            NetworkPlayer.NextSpawnIsPartyLobby = true;
            NetworkObject nob = InstanceFinder.NetworkManager.GetPooledInstantiated(_playerPrefab, spawnPos, spawnRot, true);
            // Global objects are not tied to a single scene, which lets the body persist across
            // the party's scene changes.
            nob.SetIsGlobal(true);
            InstanceFinder.ServerManager.Spawn(nob, conn);

            if (InstanceFinder.SceneManager != null)
            {
                InstanceFinder.SceneManager.AddOwnerToDefaultScene(nob);
            }

            NetworkPlayer player = nob.GetComponent<NetworkPlayer>();
            // If the prefab lacks a NetworkPlayer, lobby mode and pose publishing are skipped, but
            // the lobby sync below still runs.
            if (player != null)
            {
                player.EnterPartyLobbyMode();
                player.PublishLobbyPose(spawnPos, spawnRot);
                // Host or someone who already started matchmaking: new joiners are solo by default.
                if (PartyMatchmaking.IsSearching)
                {
                    // Only while matchmaking is searching does a newly joined player get stamped
                    // as its own solo party.
                    PartyMatchmaking.ServerStampJoinerAsSoloParty(player);
                }
            }

            // Ownership TRPC can arrive on a later frame — republish poses so remotes place this body.
            RepublishAllLobbyPoses(player);

            // Sends the lobby state of every spawned player to the new connection.
            SyncLobbyToConnection(conn);

            StartCoroutine(RepublishLobbyPosesDelayed(conn, player));

            Debug.Log($"[Party] Spawned lobby player for connection {conn.ClientId} at {spawnPos}");
        }

        /// <summary>
        /// Each spawned player other than 'except' republishes its current transform as its lobby
        /// pose. Passing null includes everyone.
        /// </summary>
        private static void RepublishAllLobbyPoses(NetworkPlayer except)
        {
            for (int i = 0; i < NetworkPlayer.ActivePlayers.Count; i++)
            {
                NetworkPlayer other = NetworkPlayer.ActivePlayers[i];
                if (other == null || other == except || !other.IsSpawned)
                {
                    continue;
                }

                other.PublishLobbyPose(other.transform.position, other.transform.rotation);
            }
        }

        /// <summary>
        /// Runs one targeted lobby sync from each spawned player to a single connection, and does
        /// nothing when the connection is missing or inactive.
        /// </summary>
        private static void SyncLobbyToConnection(NetworkConnection conn)
        {
            if (conn == null || !conn.IsActive)
            {
                return;
            }

            for (int i = 0; i < NetworkPlayer.ActivePlayers.Count; i++)
            {
                NetworkPlayer other = NetworkPlayer.ActivePlayers[i];
                if (other == null || !other.IsSpawned)
                {
                    continue;
                }

                other.TargetSyncLobbyTo(conn);
            }
        }

        /// <summary>
        /// For up to 10 frames it yields first, then resyncs the connection and republishes all
        /// poses. It stops as soon as the connection goes away. The new player republishes its own
        /// pose once more after the loop.
        /// </summary>
        private IEnumerator RepublishLobbyPosesDelayed(NetworkConnection conn, NetworkPlayer newPlayer)
        {
            const int maxFrames = 10;
            for (int frame = 0; frame < maxFrames; frame++)
            {
                yield return null;
                if (conn == null || !conn.IsActive)
                {
                    yield break;
                }

                SyncLobbyToConnection(conn);
                RepublishAllLobbyPoses(null);
            }

            if (newPlayer != null && newPlayer.IsSpawned)
            {
                newPlayer.PublishLobbyPose(newPlayer.transform.position, newPlayer.transform.rotation);
            }
        }

        /// <summary>
        /// The default is a grid position (index*2, 1, 0) with identity rotation, so index 3 gives
        /// (6, 1, 0). SpawnCache points take priority, then LobbySpawnPoints, both chosen by index
        /// modulo their length; with 4 points, index 5 picks point 1.
        /// </summary>
        private void GetLobbySpawn(int index, out Vector3 pos, out Quaternion rot)
        {
            pos = new Vector3(index * 2f, 1f, 0f);
            rot = Quaternion.identity;

            if (SpawnCache.Instance != null
                && SpawnCache.Instance.SpawnPoints != null
                && SpawnCache.Instance.SpawnPoints.Length > 0)
            {
                GameObject candidate = SpawnCache.Instance.SpawnPoints[index % SpawnCache.Instance.SpawnPoints.Length];
                // A null SpawnCache entry falls through to LobbySpawnPoints instead of using the
                // default.
                if (candidate != null)
                {
                    pos = candidate.transform.position;
                    rot = FaceLobbyCamera(pos, candidate.transform.rotation);
                    return;
                }
            }

            if (LobbySpawnPoints != null && LobbySpawnPoints.Length > 0)
            {
                Transform candidate = LobbySpawnPoints[index % LobbySpawnPoints.Length];
                // A null entry here leaves the grid position and identity rotation unchanged.
                if (candidate != null)
                {
                    pos = candidate.position;
                    rot = FaceLobbyCamera(pos, candidate.rotation);
                }
            }
            else
            {
                // With no configured points at all, the grid position is still turned to face the
                // camera.
                rot = FaceLobbyCamera(pos, rot);
            }
        }

        /// <summary>
        /// Uses Camera.main, or else the first enabled camera found. The result is a yaw-only
        /// rotation toward that camera, or 'fallback' when there is no camera or it sits directly
        /// above the spawn.
        /// </summary>
        private static Quaternion FaceLobbyCamera(Vector3 spawnPos, Quaternion fallback)
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                Camera[] cams = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
                for (int i = 0; i < cams.Length; i++)
                {
                    if (cams[i] != null && cams[i].enabled)
                    {
                        cam = cams[i];
                        break;
                    }
                }
            }

            if (cam == null)
            {
                return fallback;
            }

            Vector3 toCamera = cam.transform.position - spawnPos;
            // Zeroing y keeps the body upright. With a camera at (0, 5, 10) and a spawn at (0, 1,
            // 0), the direction becomes (0, 0, 10) and the body faces +Z.
            toCamera.y = 0f;
            // A horizontal distance under about 0.03 units would give LookRotation a near-zero
            // direction, so the fallback rotation is used.
            if (toCamera.sqrMagnitude < 0.001f)
            {
                return fallback;
            }

            return Quaternion.LookRotation(toCamera.normalized, Vector3.up);
        }

        /// <summary>
        /// Only the first loaded scene's name is checked; any other scene name is ignored.
        /// </summary>
        private void OnSceneLoaded(SceneLoadEndEventArgs args)
        {
            if (args.LoadedScenes == null || args.LoadedScenes.Length == 0)
            {
                return;
            }

            string loadedScene = args.LoadedScenes[0].name;
            if (loadedScene == "MainScene")
            {
                OnArenaLoaded();
            }
            else if (loadedScene == "MainMenu")
            {
                // The match flag is cleared before the menu coroutine starts, so the lobby spawn
                // and host checks in it see a lobby state.
                PartySession.EndMatch();
                CleanupClientMatchPresentation();
                StartCoroutine(EnterMenuAfterLoad());
            }
        }

        /// <summary>
        /// Returning dedicated clients unload MainScene before this handler — clear HUD,
        /// replay overlay, and remote frozen flags so Main Menu is visible.
        /// </summary>
        private static void CleanupClientMatchPresentation()
        {
            // Static and independent of server state, so plain clients returning to the menu run
            // this as well.
            MatchUiState.PlayerHudHidden = false;

            // Including inactive objects finds the replay director even when its GameObject is
            // disabled.
            GoalReplayDirector replay = Object.FindFirstObjectByType<GoalReplayDirector>(FindObjectsInactive.Include);
            replay?.EndPlayback();

            for (int i = 0; i < NetworkPlayer.ActivePlayers.Count; i++)
            {
                NetworkPlayer player = NetworkPlayer.ActivePlayers[i];
                if (player == null)
                {
                    continue;
                }

                // Unfreezes and leaves replay mode on every tracked player, remote bodies
                // included.
                player.SetMatchFrozen(false);
                player.SetReplayPresentation(false);
            }

            ArenaCameraUtil.EnforceSingleListener();
        }

        private void OnArenaLoaded()
        {
            if (PartySession.IsActive)
            {
                PartySession.MarkMatchStarted();
            }

            // Lobby metadata "MmMatch" set to "1" marks this arena as one reached through
            // matchmaking.
            if (SteamLobby.CurrentLobby.Id.IsValid && SteamLobby.CurrentLobby.GetData("MmMatch") == "1")
            {
                PartySession.StartedFromMatchmaking = true;
            }

            StartCoroutine(EnterMatchAfterArenaLoad());
        }

        /// <summary>
        /// Sequence: settle two frames, decide whether to dissolve matchmaking, wait for returning
        /// clients, spawn lobby bodies, dissolve to a solo party, then repair the Steam lobby
        /// according to the server and client role.
        /// </summary>
        private IEnumerator EnterMenuAfterLoad()
        {
            // Let dissolve / splash screen handoff run first.
            yield return null;
            yield return null;

            bool dissolveMatchmaking = PartySession.ConsumeMatchmakingReturn();
            if (!dissolveMatchmaking)
            {
                // Returning from a dedicated arena restarts Party bootstrap (see
                // PartySession.ReloadPartyBootstrap) — the session flags are wiped, so fall
                // back to the persisted MmMatch lobby metadata to catch a reconnect home.
                if (SteamLobby.CurrentLobby.Id.IsValid && SteamLobby.CurrentLobby.GetData("MmMatch") == "1")
                {
                    dissolveMatchmaking = true;
                    PartySession.StartedFromMatchmaking = false;
                    // Resetting the metadata to "0" stops a later menu load from dissolving the
                    // same match again.
                    SteamLobby.CurrentLobby.SetData("MmMatch", "0");
                }
            }

            // Wait for clients to load MainMenu before spawning (and before dissolve migration).
            if (InstanceFinder.IsServerStarted && PartyArenaTransition.TryPeek(out List<NetworkConnection> awaiting))
            {
                // Waits at most 10 seconds, counted by its own 0.1-second steps.
                yield return WaitForConnectionsInMenu(awaiting, 10f);
            }

            if (InstanceFinder.IsServerStarted)
            {
                // Pending connections are passed in as they are, since SpawnForConnection skips
                // any that already own a body. Without a pending list, every active client without
                // a body is spawned.
                if (PartyArenaTransition.TryConsume(out List<NetworkConnection> connections))
                {
                    for (int i = 0; i < connections.Count; i++)
                    {
                        SpawnForConnection(connections[i]);
                    }
                }
                else
                {
                    foreach (NetworkConnection conn in InstanceFinder.ServerManager.Clients.Values)
                    {
                        if (conn != null && conn.IsActive && conn.FirstObject == null)
                        {
                            SpawnForConnection(conn);
                        }
                    }
                }

                // The host's own connection is skipped by OnConnect, so its lobby body is created
                // here.
                TrySpawnHostIfNeeded();
                // Let remote lobby bodies spawn before pulling everyone into solo visuals.
                yield return null;
                yield return null;
            }

            if (dissolveMatchmaking)
            {
                yield return PartyMatchmaking.DissolveToSoloPartyRoutine();
            }

            // Matchmaking / non-host / dedicated clients often arrive here without a
            // Steam lobby handle (dedicated return strips ownership before clients
            // finish loading MainMenu). Always refresh so Invite + Find match work.
            if (SteamLobby.Singleton != null && SteamClient.IsValid
                && (!SteamLobby.CurrentLobby.Id.IsValid || !InstanceFinder.IsServerStarted)
                && !InstanceFinder.IsClientStarted)
            {
                yield return SteamLobby.Singleton.EnsureSearchableLobbyRoutine();
            }

            // A pure client stops here; the lobby repair below applies only to processes that are
            // not plain clients.
            if (InstanceFinder.IsClientStarted && !InstanceFinder.IsServerStarted)
            {
                PartySession.ReturningToMenu = false;
                yield break;
            }

            // This branch covers a process that is neither server nor client, which is the offline
            // solo-party case.
            if (!InstanceFinder.IsServerStarted)
            {
                // Still sitting in a solo party (left the Play queue) — refresh the lobby for invites.
                if ((dissolveMatchmaking || !SteamLobby.CurrentLobby.Id.IsValid)
                    && SteamLobby.Singleton != null)
                {
                    yield return SteamLobby.Singleton.EnsureSearchableLobbyRoutine();
                }

                PartySession.ReturningToMenu = false;
                yield break;
            }

            // Dissolve already rebuilt solo lobby; otherwise recover if match ended without it.
            if (!SteamLobby.CurrentLobby.Id.IsValid && SteamLobby.Singleton != null)
            {
                yield return SteamLobby.Singleton.EnsureSearchableLobbyRoutine();
            }

            ArenaCameraUtil.EnforceSingleListener();
            // Each way out of this routine that reaches a menu state clears ReturningToMenu.
            PartySession.ReturningToMenu = false;
        }

        /// <summary>
        /// Polls every 0.1 seconds of real time until each active remote connection lists the
        /// MainMenu scene, or until the timeout passes. Null, inactive and local connections are
        /// skipped. If the server has no valid MainMenu scene, no connection counts as ready and
        /// the full timeout is spent. Elapsed time is counted by steps, so 10 seconds means 100
        /// polls.
        /// </summary>
        private static IEnumerator WaitForConnectionsInMenu(List<NetworkConnection> connections, float timeoutSeconds)
        {
            if (connections == null || connections.Count == 0)
            {
                yield break;
            }

            Scene menu = UnityEngine.SceneManagement.SceneManager.GetSceneByName("MainMenu");

            float elapsed = 0f;
            while (elapsed < timeoutSeconds)
            {
                bool allReady = true;
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkConnection conn = connections[i];
                    if (conn == null || !conn.IsActive || conn.IsLocalClient)
                    {
                        continue;
                    }

                    if (!menu.IsValid() || !conn.Scenes.Contains(menu))
                    {
                        allReady = false;
                        break;
                    }
                }

                if (allReady)
                {
                    yield break;
                }

                elapsed += 0.1f;
                yield return new WaitForSecondsRealtime(0.1f);
            }

            Debug.LogWarning("[Party] Timed out waiting for clients in MainMenu — continuing return.");
        }

        /// <summary>
        /// Sequence: wait two frames, mark the match started, spawn the pending connections once
        /// they reach the arena, force party presentation, balance teams, rebuild observers, begin
        /// kickoff, then release the splash transition.
        /// </summary>
        private IEnumerator EnterMatchAfterArenaLoad()
        {
            // In dedicated or verified-player mode the routine exits at once, so it neither sets
            // the splash status, nor begins kickoff, nor releases the transition.
            if (DedicatedMatchClient.IsActive || VerifiedServerPlayers.Required)
            {
                yield break; // server spawn paused until MainScene — avoids player on menu
            }

            // Wait for host arena NetworkPlayer prefab to finish spawning on the server.
            yield return null;
            yield return null;

            // A scene change may have cleared the match-started flag — set it again while the party is active.
            if (PartySession.IsActive)
            {
                PartySession.MarkMatchStarted();
            }

            PartySplashScreen.SetMatchStatus("LOADING");

            // Arena spawns happen here only on the server and only when a pending transition list
            // exists.
            if (InstanceFinder.IsServerStarted && PartyArenaTransition.TryConsume(out List<NetworkConnection> connections))
            {
                // Waits up to 8 seconds for the listed clients to load MainScene; after that it
                // spawns them regardless.
                yield return WaitForConnectionsInArena(connections, 8f);
                for (int i = 0; i < connections.Count; i++)
                {
                    SpawnArenaForConnection(connections[i]);
                }

                // New MainScene NetworkPlayers must get lobby poses immediately so
                // players already in the arena see lobby bodies instead of field duplicates.
                yield return null;
                // Observers are rebuilt on two consecutive frames so that players whose spawn
                // completes one frame later are still picked up.
                RebuildPlayerObservers();
                yield return null;
                RebuildPlayerObservers();
            }

            // New MainScene spawns defaulted to field visuals before IsArenaOwner was
            // applied — restore lobby frozen for everyone until the host starts the match.
            for (int i = 0; i < NetworkPlayer.ActivePlayers.Count; i++)
            {
                NetworkPlayer player = NetworkPlayer.ActivePlayers[i];
                if (player != null && player.IsSpawned)
                {
                    player.ForceMatchPresentationFromParty();
                }
            }

            if (InstanceFinder.IsServerStarted)
            {
                // Teams are balanced first; two frames later, observers are rebuilt so visibility
                // matches the final team layout.
                NetworkPlayer.ServerBalanceAllTeams();
                yield return null;
                yield return null;
                RebuildPlayerObservers();
            }

            ArenaCameraUtil.EnforceSingleListener();

            // Begin the opening kickoff only after arena spawns and team balancing.
            if (InstanceFinder.IsServerStarted && FootballGameManager.Instance != null)
            {
                FootballGameManager.Instance.ServerBeginOpeningKickoff();
                yield return null;
                yield return new WaitForSecondsRealtime(0.2f);
            }

            PartySplashScreen.ReleaseMatchTransition();
        }

        /// <summary>
        /// Same polling as WaitForConnectionsInMenu but against MainScene. An 8-second timeout
        /// gives 80 polls, after which a warning is logged and the caller goes ahead.
        /// </summary>
        private static IEnumerator WaitForConnectionsInArena(List<NetworkConnection> connections, float timeoutSeconds)
        {
            if (connections == null || connections.Count == 0)
            {
                yield break;
            }

            Scene arena = UnityEngine.SceneManagement.SceneManager.GetSceneByName("MainScene");

            float elapsed = 0f;
            while (elapsed < timeoutSeconds)
            {
                bool allReady = true;
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkConnection conn = connections[i];
                    if (conn == null || !conn.IsActive || conn.IsLocalClient)
                    {
                        continue;
                    }

                    if (!arena.IsValid() || !conn.Scenes.Contains(arena))
                    {
                        allReady = false;
                        break;
                    }
                }

                if (allReady)
                {
                    yield break;
                }

                elapsed += 0.1f;
                yield return new WaitForSecondsRealtime(0.1f);
            }

            Debug.LogWarning("[Party] Timed out waiting for all clients in arena — spawning anyway.");
        }

        /// <summary>
        /// Scene load often leaves clients with networkObserverInitiated=false on arena
        /// NetworkPlayers — RebuildObservers forces the host to add the right clients.
        /// </summary>
        private static void RebuildPlayerObservers()
        {
            // Observer sets are rebuilt on the server only; without a ServerManager there is
            // nothing to rebuild.
            if (!InstanceFinder.IsServerStarted || InstanceFinder.ServerManager == null)
            {
                return;
            }

            for (int i = 0; i < NetworkPlayer.ActivePlayers.Count; i++)
            {
                NetworkPlayer player = NetworkPlayer.ActivePlayers[i];
                if (player == null || !player.IsSpawned || player.NetworkObject == null)
                {
                    continue;
                }

                InstanceFinder.ServerManager.Objects.RebuildObservers(player.NetworkObject, false);
            }
        }

        /// <summary>
        /// Gates run in order: spectator, ban, connection state, an existing NetworkPlayer, prefab,
        /// identity, duplicate Steam ID, then seat limit. A failure at identity, duplicate or seat
        /// limit disconnects the client instead of returning quietly.
        /// </summary>
        private void SpawnArenaForConnection(NetworkConnection conn)
        {
            if (conn != null && CustomMatchSpectator.IsObserver(conn.ClientId))
            {
                return;
            }

            if (MatchBanEnforcement.IsBanned(MatchBanEnforcement.Identity(conn)))
            {
                MatchBanEnforcement.Remove(conn);
                return;
            }

            if (conn == null || !conn.IsActive)
            {
                return;
            }

            // Server already has a spawned NetworkPlayer for this connection.
            if (conn.FirstObject != null && conn.FirstObject.IsSpawned
                && conn.FirstObject.GetComponent<NetworkPlayer>() != null)
            {
                return;
            }

            ResolvePlayerPrefab();
            if (_playerPrefab == null)
            {
                Debug.LogError("[Party] Cannot spawn arena player — prefab is null.");
                return;
            }

            ulong steamId = 0;
            string verifiedName = null;
            // In verified mode, a connection with no verified record is disconnected, and the
            // Steam ID and name come from that record.
            if (VerifiedServerPlayers.Required)
            {
                if (!VerifiedServerPlayers.TryGet(conn.ClientId, out VerifiedServerPlayer verified))
                {
                    conn.Disconnect(true);
                    return;
                }

                steamId = verified.SteamId;
                verifiedName = verified.DisplayName;
            }
            else
            {
                // Otherwise the transport's connection address is parsed as the Steam ID. A failed
                // parse sets steamId to 0, which disables the duplicate and seat-restore checks
                // below.
                ulong.TryParse(InstanceFinder.NetworkManager.TransportManager.Transport.GetConnectionAddress(conn.ClientId), out steamId);
            }

            // Reject a second connection for a player already spawned (duplicate admit).
            foreach (NetworkPlayer existing in NetworkPlayer.ActivePlayers)
            {
                if (steamId != 0 && existing != null && existing.IsSpawned && !existing.IsBot
                    && existing.SteamIdValue == steamId)
                {
                    conn.Disconnect(true);
                    return;
                }
            }

            // A returning player keeps their durable roster seat. A NEW steam ID is
            // turned away once teamSize*2 seats are taken (spawned or disconnected).
            bool hasSeat = steamId != 0 && MatchRosterState.TryGetPersistent(steamId, out MatchRosterState.Entry _);
            int seatsTaken = 0;
            foreach (NetworkPlayer existing in NetworkPlayer.ActivePlayers)
            {
                if (existing != null && existing.IsSpawned && !existing.IsBot)
                {
                    seatsTaken++;
                }
            }

            foreach (MatchRosterState.Entry _ in MatchRosterState.Disconnected)
            {
                seatsTaken++;
            }

            if (!hasSeat && seatsTaken >= Mathf.Max(1, CustomMatchSettings.TeamSize) * 2)
            {
                conn.Disconnect(true);
                return;
            }

            // These defaults are passed by reference to GetTeamSpawnPoint for Blue slot 0 and stay
            // in place if that call leaves them unchanged.
            Vector3 spawnPos = new Vector3(0f, 1f, 0f);
            Quaternion spawnRot = Quaternion.identity;
            NetworkPlayer.GetTeamSpawnPoint(ArenaTeam.Blue, 0, ref spawnPos, ref spawnRot);

            NetworkPlayer.NextSpawnIsPartyLobby = false;
            NetworkObject nob = InstanceFinder.NetworkManager.GetPooledInstantiated(_playerPrefab, spawnPos, spawnRot, true);
            nob.SetIsGlobal(true);
            InstanceFinder.ServerManager.Spawn(nob, conn);

            NetworkPlayer spawned = nob.GetComponent<NetworkPlayer>();
            if (steamId != 0 && spawned != null)
            {
                // The name comes from the verified record in verified mode, and from the Steam
                // friend lookup by ID otherwise.
                spawned.ServerRestoreIdentity(
                    VerifiedServerPlayers.Required
                        ? verifiedName
                        : new Steamworks.Friend(new Steamworks.SteamId { Value = steamId }).Name,
                    steamId);
            }

            // Teams are rebalanced after every arena spawn, so a late joiner can shift existing
            // team assignments.
            NetworkPlayer.ServerBalanceAllTeams();

            // Late joiners inherit the current frozen state only in verified mode and only when a
            // game manager exists.
            if (VerifiedServerPlayers.Required && spawned != null && FootballGameManager.Instance != null)
            {
                // Late joiners must not power kick-off or fill while the match is frozen.
                spawned.SetMatchFrozen(FootballGameManager.Instance.IsPlayFrozen);
            }

            if (InstanceFinder.SceneManager != null)
            {
                InstanceFinder.SceneManager.AddOwnerToDefaultScene(nob);
            }

            Debug.Log($"[Party] Spawned arena player for connection {conn.ClientId} at {spawnPos}");
        }

        /// <summary>
        /// Creates the host's lobby body, but only on a host process that is not in a match and has
        /// no pending arena transition.
        /// </summary>
        public void TrySpawnHostIfNeeded()
        {
            if (!InstanceFinder.IsServerStarted || !InstanceFinder.IsClientStarted)
            {
                return;
            }

            if (PartySession.MatchStarted || PartyArenaTransition.IsPending)
            {
                return;
            }

            NetworkConnection hostConn = InstanceFinder.ClientManager.Connection;
            if (hostConn != null && hostConn.IsActive)
            {
                SpawnForConnection(hostConn);
            }
        }
    }
}
