/*
 * Runs a moderator spectator mode for custom matches on both ends of a FishNet connection, from
 * one persistent object created at startup. An in-match client gets a code from the admin backend
 * and broadcasts it to the host. The host checks the code with the backend, marks the client as an
 * observer, despawns its players and broadcasts a decision back. A client can also watch a Steam
 * friend: it reserves a slot, tears down its own networking and connects to the friend's host.
 * That host then routes the arriving connection through a backend check before letting it play or
 * observe. A client that receives an allowed decision gets its own camera, which Update moves
 * between players every half second.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using Steamworks;
using Unity.FPS.Gameplay;

namespace Unity.FPS.Party.Backend
{
    /// <summary>Moderator custom-match spectator mode.</summary>
    public sealed class CustomMatchSpectator : MonoBehaviour
    {
        /// <summary>
        /// Set once by Boot and cleared by OnDestroy; every static entry point does nothing while
        /// it is null.
        /// </summary>
        static CustomMatchSpectator instance;
        /// <summary>
        /// Text for the UI, rewritten by RequestGrant, JoinFriend, OnDecision and Update as the
        /// mode progresses.
        /// </summary>
        public static string Status { get; private set; } = "";

        /// <summary>
        /// Body for every backend call, serialized with JsonUtility; each action fills only the
        /// fields it needs.
        /// </summary>
        [System.Serializable] class Request { public string sessionId; public string steamId; public string code; public string targetSteamId; }
        [System.Serializable] class Failure { public string error; }
        /// <summary>
        /// Parsed from backend replies: spectator-grant supplies code, observer-reserve sessionId,
        /// spectator-admit allowed and observer-arrival observer.
        /// </summary>
        [System.Serializable] class Grant { public string code; public string sessionId; public bool allowed; public bool observer; }

        /// <summary>
        /// Server-side client ids: observers are admitted spectators, capped at two by
        /// CheckArrival, OnRequest and Admit. Pending ids are still awaiting a backend answer,
        /// which blocks duplicate requests. OnRemote removes ids from both sets when a connection
        /// stops.
        /// </summary>
        readonly HashSet<int> observers = new(), pending = new();
        /// <summary>
        /// Reset by every Post call and meant to be read right after a Post that completed with
        /// null.
        /// </summary>
        static string serviceFailure = "";

        NetworkManager network;
        GameObject cameraRoot;
        Camera previousCamera;
        AudioListener previousListener;
        MatchSpectatorCamera follow;
        /// <summary>
        /// Can go negative from the arrow keys; Update wraps it into range before use.
        /// </summary>
        int targetIndex;
        /// <summary>
        /// Unscaled time of the next retarget; setting it to zero forces a retarget on the next
        /// Update.
        /// </summary>
        float nextTarget;

        /// <summary>
        /// Only meaningful on a running server; returns an empty array otherwise. Ids still pending
        /// are not included.
        /// </summary>
        public static string[] ObserverIdentities => instance == null || !InstanceFinder.IsServerStarted ? System.Array.Empty<string>() : InstanceFinder.ServerManager.Clients.Values.Where(c => instance.observers.Contains(c.ClientId)).Select(c => MatchBanEnforcement.Identity(c).ToString()).ToArray();
        /// <summary>
        /// Pending ids count too, so a connection under verification is treated as an observer
        /// before the backend answers.
        /// </summary>
        public static bool IsObserver(int id) => instance != null && (instance.observers.Contains(id) || instance.pending.Contains(id));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Runs after the first scene load; the guard keeps a single persistent instance.
            if (instance != null) return;
            instance = new GameObject("Custom match spectator").AddComponent<CustomMatchSpectator>();
            DontDestroyOnLoad(instance.gameObject);
        }

        /// <summary>
        /// Ignored while a grant or friend join is already in flight.
        /// </summary>
        public static void RequestMode() { if (instance != null && !instance.requesting) instance.StartCoroutine(instance.RequestGrant()); }

        /// <summary>
        /// Returns false, tracking nothing, unless a custom match is running and the connection is
        /// remote. Returning true defers playerReady: CheckArrival calls it only when the backend
        /// says the arrival is not an observer.
        /// </summary>
        public static bool RouteArrival(NetworkConnection connection, System.Action playerReady)
        {
            if (instance == null || !PartySession.MatchStarted || PartySession.StartedFromMatchmaking || PracticeSession.IsActive || connection.IsLocalClient) return false;
            instance.pending.Add(connection.ClientId);
            instance.StartCoroutine(instance.CheckArrival(connection, playerReady));
            return true;
        }

        System.Collections.IEnumerator CheckArrival(NetworkConnection connection, System.Action playerReady)
        {
            // Captured before the request so a match change during the await can be detected
            // afterwards.
            var session = MatchSocialSession.Instance?.State.SessionId;
            string result = null;
            yield return Post("observer-arrival", new Request { sessionId = session, steamId = MatchBanEnforcement.Identity(connection).ToString() }, r => result = r);
            // The connection left during the request; OnRemote has already cleared or will clear
            // its pending id.
            if (!connection.IsActive) yield break;
            if (result == null || session != MatchSocialSession.Instance?.State.SessionId)
            {
                Debug.LogWarning("[Spectator] Arrival rejected: " + (result == null ? serviceFailure : "Match changed during verification"));
                connection.Disconnect(true);
                yield break;
            }
            // A regular player: release the pending id and hand control back through the callback.
            if (!JsonUtility.FromJson<Grant>(result).observer)
            {
                pending.Remove(connection.ClientId);
                playerReady();
                yield break;
            }
            // A third observer is refused; its pending id is removed by OnRemote once the
            // disconnect completes.
            if (observers.Count >= 2) { connection.Disconnect(true); yield break; }
            observers.Add(connection.ClientId);
            pending.Remove(connection.ClientId);
            // Waits up to 30 seconds of unscaled time for the client to finish its start scenes,
            // then disconnects it if they still are not loaded.
            float deadline = Time.unscaledTime + 30f;
            while (connection.IsActive && !connection.LoadedStartScenes() && Time.unscaledTime < deadline) yield return null;
            if (!connection.IsActive) yield break;
            if (!connection.LoadedStartScenes()) { connection.Disconnect(true); yield break; }
            // The decision goes out only after the scenes are loaded, because the client's
            // OnDecision ignores decisions outside MainScene.
            network.ServerManager.Broadcast(connection, new SpectatorDecision { Allowed = true, Session = session });
        }

        /// <summary>
        /// Requires the friend's rich presence to mark this game, name a watch session and give a
        /// host id that parses to a nonzero number.
        /// </summary>
        public static bool CanWatch(Steamworks.Friend friend) =>
            friend.IsOnline && friend.IsPlayingThisGame && friend.GetRichPresence("pitchfire_game") == "1" &&
            !string.IsNullOrEmpty(friend.GetRichPresence("pitchfire_watch_session")) &&
            ulong.TryParse(friend.GetRichPresence("pitchfire_watch_host"), out var host) && host != 0;

        public static void Watch(Steamworks.Friend friend)
        {
            if (instance != null && !instance.requesting && CanWatch(friend)) instance.StartCoroutine(instance.JoinFriend(friend));
        }

        /// <summary>
        /// Client side. The requesting flag blocks new requests and lets OnDecision accept a
        /// decision before this client has a match started.
        /// </summary>
        System.Collections.IEnumerator JoinFriend(Steamworks.Friend friend)
        {
            if (PartySession.MatchStarted || !SteamClient.IsValid) yield break;
            requesting = true;
            var session = friend.GetRichPresence("pitchfire_watch_session");
            var host = friend.GetRichPresence("pitchfire_watch_host");
            string result = null;
            yield return Post("observer-reserve", new Request
            {
                sessionId = session,
                steamId = SteamClient.SteamId.ToString(),
                targetSteamId = friend.Id.ToString()
            }, r => result = r);
            if (result == null)
            {
                requesting = false;
                PopupManager.Popup_Show(new PopupContent("SPECTATE UNAVAILABLE", serviceFailure, true));
                yield break;
            }
            // A non-empty session id from the backend replaces the one read from rich presence.
            if (!string.IsNullOrEmpty(JsonUtility.FromJson<Grant>(result).sessionId)) session = JsonUtility.FromJson<Grant>(result).sessionId;

            // Teardown order: stop matchmaking, suppress the lobby rebuild so leaving the lobby
            // does not rebuild a party, stop networking, then leave the lobby and end the match.
            PartyMatchmaking.Instance?.StopSearch();
            PartySession.SuppressLobbyAutoRebuild = true;
            PartySplashScreen.ShowMatchTransition("CONNECTING AS SPECTATOR");
            yield return StopNetwork();
            SteamLobby.LeaveLobby();
            PartySession.EndMatch();
            PartySession.StartedFromMatchmaking = false;
            // OnDecision compares against this instead of the social session, which ending the
            // match may have changed.
            expectedSession = session;
            connectionFailed = false;
            // A local Stopped state marks failure; a denial in OnDecision sets the same flag.
            network.ClientManager.OnClientConnectionState += OnJoinConnection;
            var bootstrap = FindFirstObjectByType<PartyNetworkBootstrap>();
            // If transports did not stop or no bootstrap exists, the wait is skipped and the
            // failure path runs, reported as a timeout because connectionFailed is still false.
            bool started = TransportsStopped() && bootstrap != null && bootstrap.StartSteamClient(host);
            float deadline = Time.unscaledTime + 45f;
            while (started && !connectionFailed && !MatchUiState.Spectating && Time.unscaledTime < deadline) yield return null;
            network.ClientManager.OnClientConnectionState -= OnJoinConnection;
            expectedSession = null;
            // Failure path: clear networking and view, reload the main menu, rebuild a solo party,
            // then explain the failure.
            if (!MatchUiState.Spectating)
            {
                Status = connectionFailed ? "The host closed the spectator connection." : "Spectator connection timed out.";
                Debug.LogWarning("[Spectator] " + Status);
                yield return StopNetwork();
                StopView();
                PartySession.EndMatch();
                PartySession.StartedFromMatchmaking = false;
                PartySession.ReturningToMenu = false;
                SteamLobby.LeaveLobby();
                var load = SceneManager.LoadSceneAsync("MainMenu");
                while (!load.isDone) yield return null;
                PartySession.SuppressLobbyAutoRebuild = false;
                yield return PartyPartyActions.RebuildSoloPartyAfterLobbyDropRoutine();
                PopupManager.Popup_Show(new PopupContent("SPECTATE UNAVAILABLE", Status + " Make sure both players use the same build, then retry.", true));
            }
            // Runs on both paths; on success the spectator view stays in place.
            PartySession.SuppressLobbyAutoRebuild = false;
            PartySplashScreen.ReleaseMatchTransition();
            requesting = false;
        }

        bool connectionFailed;
        void OnJoinConnection(ClientConnectionStateArgs args) { if (args.ConnectionState == LocalConnectionState.Stopped) connectionFailed = true; }
        string expectedSession;

        /// <summary>
        /// Lazily resolves the manager. It stops client and server, and both sides of each
        /// Multipass sub-transport. It then waits up to 10 seconds for everything to report
        /// stopped, plus one more frame.
        /// </summary>
        System.Collections.IEnumerator StopNetwork()
        {
            if (network == null) network = InstanceFinder.NetworkManager;
            if (network == null) yield break;
            network.ClientManager.StopConnection();
            network.ServerManager.StopConnection(true);
            var multipass = network.TransportManager.Transport as Multipass;
            if (multipass != null) foreach (var transport in multipass.Transports) { transport.StopConnection(false); transport.StopConnection(true); }
            float deadline = Time.unscaledTime + 10f;
            while (!TransportsStopped() && Time.unscaledTime < deadline) yield return null;
            yield return null;
        }

        /// <summary>
        /// True when there is no manager. With Multipass, every sub-transport must be stopped on
        /// both sides; otherwise the manager's own flags are checked.
        /// </summary>
        bool TransportsStopped()
        {
            if (network == null) return true;
            var multipass = network.TransportManager.Transport as Multipass;
            return multipass != null
                ? multipass.Transports.All(t => t.GetConnectionState(false) == LocalConnectionState.Stopped && t.GetConnectionState(true) == LocalConnectionState.Stopped)
                : !network.IsClientStarted && !network.IsServerStarted;
        }

        /// <summary>
        /// Calls complete once, with the response text on success or null on failure. It sets
        /// serviceFailure first so every null result carries a message. A request is sent only with
        /// a session ticket and an absolute https administration origin.
        /// </summary>
        static System.Collections.IEnumerator Post(string action, Request body, System.Action<string> complete)
        {
            serviceFailure = "The spectator service could not be reached. Please retry.";
            var service = PitchFireBackendService.Instance;
            if (service == null || string.IsNullOrEmpty(service.AdministrationSessionTicket) || !System.Uri.TryCreate(service.Configuration.AdministrationOrigin, System.UriKind.Absolute, out var origin) || origin.Scheme != "https")
            {
                serviceFailure = "Sign in to PlayFab before spectating. Check the connection status in F10.";
                complete(null);
                yield break;
            }
            // The relative path is resolved against the origin by standard URI rules, so a base
            // path without a trailing slash loses its last segment.
            using var request = new UnityWebRequest(new System.Uri(origin, "api/admin?action=" + action), "POST");
            request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
            request.downloadHandler = new DownloadHandlerBuffer();
            // In seconds.
            request.timeout = 10;
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + service.AdministrationSessionTicket);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                string serviceError = null;
                // Non-JSON error bodies make JsonUtility throw ArgumentException; they fall
                // through to the generic HTTP message.
                try { serviceError = JsonUtility.FromJson<Failure>(request.downloadHandler.text)?.error; } catch (System.ArgumentException) { }
                // Known backend error strings map to explanations; anything else reports the
                // response code, which is 0 when no response arrived.
                serviceFailure = serviceError switch
                {
                    "Verified account identity required" => "Your Steam account is not linked to a verified PlayFab account. Development testers need a current enrollment.",
                    "Friend is no longer in an available match" => "Your friend's match is not currently registered. The host must use d5 or later and be connected to PlayFab. Wait a few seconds and retry.",
                    "Account banned" => "Your account is banned from online matches.",
                    "Session unavailable" => "Your PlayFab session is unavailable. Sign in again before spectating.",
                    "Sign in through the game" => "PlayFab sign-in is required before spectating.",
                    _ => "Spectator service unavailable (HTTP " + request.responseCode + "). Please retry."
                };
                Debug.LogWarning("Spectator request " + action + " failed: HTTP " + request.responseCode + ". " + serviceFailure);
            }
            complete(request.result == UnityWebRequest.Result.Success ? request.downloadHandler.text : null);
        }

        bool requesting;

        /// <summary>
        /// Client side, inside a running custom match. The grant code is relayed to the host, and
        /// Status stays on waiting until OnDecision answers.
        /// </summary>
        System.Collections.IEnumerator RequestGrant()
        {
            if (!PartySession.MatchStarted || PartySession.StartedFromMatchmaking || PracticeSession.IsActive || MatchUiState.Spectating || !SteamClient.IsValid)
            {
                Status = "Spectating is available inside custom matches.";
                yield break;
            }
            requesting = true;
            Status = "Verifying administrator access...";
            var body = new Request { sessionId = MatchSocialSession.Instance?.State.SessionId, steamId = SteamClient.SteamId.ToString() };
            string result = null;
            yield return Post("spectator-grant", body, value => result = value);
            if (result != null)
            {
                var grant = JsonUtility.FromJson<Grant>(result);
                // The session sent is the one used for the grant, which the host compares with its
                // own current session.
                network.ClientManager.Broadcast(new SpectatorRequest { Code = grant.code, Session = body.sessionId });
                Status = "Waiting for host verification...";
            }
            else Status = "Spectator access denied or service unavailable.";
            requesting = false;
        }

        /// <summary>
        /// Server side. Unauthenticated or already pending connections get no answer. Other invalid
        /// requests get a default decision: not allowed, with no session. Valid requests, with a
        /// 48-character code and the host's current session, are sent to Admit.
        /// </summary>
        void OnRequest(NetworkConnection connection, SpectatorRequest request, Channel channel)
        {
            if (!connection.IsAuthenticated || pending.Contains(connection.ClientId)) return;
            if (!PartySession.MatchStarted || PartySession.StartedFromMatchmaking || PracticeSession.IsActive || observers.Count >= 2 || request.Code == null || request.Code.Length != 48 || request.Session != MatchSocialSession.Instance?.State.SessionId)
            {
                network.ServerManager.Broadcast(connection, new SpectatorDecision());
                return;
            }
            pending.Add(connection.ClientId);
            StartCoroutine(Admit(connection, request));
        }

        /// <summary>
        /// Every condition is checked again after the backend call, since bans, observer count or
        /// the match may have changed during the await.
        /// </summary>
        System.Collections.IEnumerator Admit(NetworkConnection connection, SpectatorRequest request)
        {
            var id = MatchBanEnforcement.Identity(connection);
            string result = null;
            yield return Post("spectator-admit", new Request { sessionId = request.Session, steamId = id.ToString(), code = request.Code }, value => result = value);
            // Cleared before the activity check so a dropped connection leaves no pending id.
            pending.Remove(connection.ClientId);
            if (!connection.IsActive) yield break;
            bool allowed = result != null && JsonUtility.FromJson<Grant>(result).allowed && !MatchBanEnforcement.IsBanned(id) && observers.Count < 2 && PartySession.MatchStarted && !PartySession.StartedFromMatchmaking && request.Session == MatchSocialSession.Instance?.State.SessionId;
            if (allowed)
            {
                observers.Add(connection.ClientId);
                MatchRosterState.Forget(id);
                // Removes every spawned player the observer owns so it stays out of play; ToArray
                // copies the list before despawning.
                foreach (var player in NetworkPlayer.ActivePlayers.Where(p => p != null && p.IsSpawned && p.Owner == connection).ToArray()) network.ServerManager.Despawn(player.NetworkObject);
            }
            network.ServerManager.Broadcast(connection, new SpectatorDecision { Allowed = allowed, Session = request.Session });
        }

        /// <summary>
        /// Client side. A decision counts only while a client is running in MainScene. Its session
        /// must match the expected one: the friend-join session, or else the current match session.
        /// </summary>
        void OnDecision(SpectatorDecision decision, Channel channel)
        {
            string expected = expectedSession ?? MatchSocialSession.Instance?.State.SessionId;
            if (!InstanceFinder.IsClientStarted || SceneManager.GetActiveScene().name != "MainScene" || string.IsNullOrEmpty(expected) || decision.Session != expected) return;
            if (!requesting && !PartySession.MatchStarted) return;
            if (!decision.Allowed)
            {
                // Ends the JoinFriend wait early.
                connectionFailed = true;
                Status = "Spectator request denied by host.";
                return;
            }
            // A camera already exists, so repeat decisions are ignored.
            if (cameraRoot != null) return;
            PartySession.MarkActive();
            PartySession.MarkMatchStarted();
            previousCamera = Camera.main;
            // The main camera and the first enabled listener are switched off and remembered,
            // leaving the spectator listener as the enabled one; StopView turns them back on.
            if (previousCamera != null) previousCamera.enabled = false;
            previousListener = FindObjectsByType<AudioListener>(FindObjectsSortMode.None).FirstOrDefault(l => l.enabled);
            if (previousListener != null) previousListener.enabled = false;
            cameraRoot = new GameObject("Spectator camera");
            var camera = cameraRoot.AddComponent<Camera>();
            cameraRoot.AddComponent<AudioListener>();
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 2000f;
            // Starts at the previous camera's position, or at (0, 10, -10) when there was none.
            cameraRoot.transform.position = previousCamera != null ? previousCamera.transform.position : new Vector3(0, 10, -10);
            follow = cameraRoot.AddComponent<MatchSpectatorCamera>();
            follow.SetView(camera, null);
            MatchUiState.Spectating = true;
            nextTarget = 0f;
        }

        /// <summary>
        /// Server side cleanup when a client disconnects.
        /// </summary>
        void OnRemote(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            if (args.ConnectionState == RemoteConnectionState.Stopped) { observers.Remove(connection.ClientId); pending.Remove(connection.ClientId); }
        }

        /// <summary>
        /// Registers handlers the first time a NetworkManager exists. Outside an active client
        /// match in MainScene it tears the view down every frame. Otherwise it follows a target,
        /// reselected twice a second or at once on an arrow key.
        /// </summary>
        void Update()
        {
            if (network == null && InstanceFinder.NetworkManager != null)
            {
                network = InstanceFinder.NetworkManager;
                network.ServerManager.RegisterBroadcast<SpectatorRequest>(OnRequest);
                network.ClientManager.RegisterBroadcast<SpectatorDecision>(OnDecision);
                network.ServerManager.OnRemoteConnectionState += OnRemote;
            }
            var scene = SceneManager.GetActiveScene();
            if (scene.name != "MainScene" || !PartySession.MatchStarted || !InstanceFinder.IsClientStarted)
            {
                StopView();
                // Observers are kept only while this instance is serving a started match; pending
                // ids are left for OnRemote.
                if (!PartySession.MatchStarted || !InstanceFinder.IsServerStarted) observers.Clear();
                return;
            }
            if (!MatchUiState.Spectating) return;
            var keyboard = Keyboard.current;
            if (keyboard != null && !MatchUiState.AdministrationOpen)
            {
                if (keyboard.rightArrowKey.wasPressedThisFrame) { targetIndex++; nextTarget = 0f; }
                if (keyboard.leftArrowKey.wasPressedThisFrame) { targetIndex--; nextTarget = 0f; }
            }
            if (Time.unscaledTime < nextTarget) return;
            nextTarget = Time.unscaledTime + .5f;
            // Players still in party lobby mode are skipped.
            var players = NetworkPlayer.ActivePlayers.Where(p => p != null && p.IsSpawned && !p.IsPartyLobbyMode).ToArray();
            if (players.Length > 0)
            {
                // Wraps in both directions, for example index -1 with 3 players gives ((-1 % 3) +
                // 3) % 3 = 2, the last player.
                targetIndex = ((targetIndex % players.Length) + players.Length) % players.Length;
                follow.Follow(players[targetIndex].transform);
                Status = "SPECTATING " + players[targetIndex].DisplayName + " | Left / Right: change player";
            }
            else
            {
                // With no eligible players the camera follows the ball if one exists.
                var ball = FindFirstObjectByType<FootballBall>();
                if (ball != null) follow.Follow(ball.transform);
                Status = "SPECTATING BALL | Waiting for players";
            }
        }

        /// <summary>
        /// Safe to call repeatedly; each restore checks for null first.
        /// </summary>
        void StopView()
        {
            MatchUiState.Spectating = false;
            if (cameraRoot != null) Destroy(cameraRoot);
            if (previousCamera != null) previousCamera.enabled = true;
            if (previousListener != null) previousListener.enabled = true;
            previousCamera = null;
            previousListener = null;
        }

        /// <summary>
        /// Unregisters only when registration happened, and clears the singleton only if it is
        /// still this object.
        /// </summary>
        void OnDestroy()
        {
            StopView();
            if (network != null)
            {
                network.ServerManager.UnregisterBroadcast<SpectatorRequest>(OnRequest);
                network.ClientManager.UnregisterBroadcast<SpectatorDecision>(OnDecision);
                network.ServerManager.OnRemoteConnectionState -= OnRemote;
            }
            if (instance == this) instance = null;
        }
    }
}
