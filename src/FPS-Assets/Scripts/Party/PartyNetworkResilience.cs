/*
 * Watches FishNet client and server connection events and, when a party match connection drops,
 * runs one of several recovery coroutines while a shared MatchUiState flag keeps the UI in
 * recovery mode. A mid-match drop first retries the previous host within a shared 30-second
 * deadline. It then waits for the Steam lobby owner to change and either hosts locally, if this
 * account is the new owner, or joins that owner as a client. During a match, Update periodically
 * writes a PlayerPrefs record of account, lobby and expiry; later, outside a match, the player is
 * offered one rejoin through ResumeSavedMatch. Drops while returning to the menu or outside a
 * match rebuild a solo party instead, and ReturnToMainMenu ends any recovery in progress before
 * leaving. One instance, kept in s_Instance and preserved across scene loads, serves the static
 * entry points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.FPS.Gameplay;
using Unity.FPS.Party.Backend;
using UnityEngine.Events;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Reconnects a client after FishNet drops (e.g. host left) using Steam elections, or restarts
    /// the host when <see cref="PartySession.MatchStarted"/> is still true after a host disconnect.
    /// </summary>
    public class PartyNetworkResilience : MonoBehaviour
    {
        /// <summary>
        /// Pause after a mid-match drop before roster snapshots and host retries begin in
        /// RecoverAfterConnectionLoss.
        /// </summary>
        const float RecoveryDelaySeconds = 1.25f;
        /// <summary>
        /// Single budget shared by every recovery path: each sets m_RecoveryDeadline to now plus
        /// this value, and the failure popup text repeats the same 30 seconds.
        /// </summary>
        public const float ReconnectTimeoutSeconds = 30f;
        /// <summary>
        /// PlayerPrefs key for the resume record "account|lobby|expiryUnixSeconds", written by
        /// Update and read through TryParseResume.
        /// </summary>
        const string ResumeKey = "PitchFire.PendingMatch";
        /// <summary>
        /// Backed by a shared static flag in MatchUiState rather than a field, so the state
        /// outlives this instance and OnDestroy has to clear it.
        /// </summary>
        bool m_Recovering
        {
            get => MatchUiState.ConnectionRecoveryActive;
            set => MatchUiState.ConnectionRecoveryActive = value;
        }
        /// <summary>
        /// Switches the popup and status from the countdown state to the retry or main-menu choice.
        /// </summary>
        bool m_RecoveryFailed;
        /// <summary>
        /// Starts true so a drop before Update's first sample still attempts recovery; it is
        /// resampled every 15 seconds while a Steam-lobby match runs.
        /// </summary>
        bool m_HadOtherHumans = true;
        PopupManager m_RecoveryPopup;
        /// <summary>
        /// Measured in unscaled time, so pausing or changing the time scale does not stretch the
        /// countdown.
        /// </summary>
        float m_RecoveryDeadline;
        /// <summary>
        /// Host account recorded when a connection starts; zero means unknown and triggers a lobby
        /// lookup when recovery begins.
        /// </summary>
        ulong m_LastHostSteamId;
        /// <summary>
        /// Throttles writes of the resume record to at most one every 15 seconds.
        /// </summary>
        float m_NextRemember;
        /// <summary>
        /// Set before the record is parsed, so the resume prompt is considered at most once per
        /// component lifetime, even when no record is found.
        /// </summary>
        bool m_ResumeOffered;

        static PartyNetworkResilience s_Instance;

        /// <summary>
        /// Static view for code without an instance reference; false when no instance exists.
        /// </summary>
        public static bool RecoveryActive => s_Instance != null && s_Instance.m_Recovering;

        void LateUpdate()
        {
            // Runs only during recovery and unlocks the cursor every frame, since other code may
            // lock it again.
            if (!m_Recovering) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (!m_RecoveryFailed)
            {
                // Remaining whole seconds, rounded up: with the deadline at 30.0 and the time at
                // 12.3, 17.7 remains and shows as 18. It is clamped at 0 once the deadline passes.
                int seconds = Mathf.CeilToInt(Mathf.Max(0f, m_RecoveryDeadline - Time.unscaledTime));
                MatchUiState.ConnectionStatus = "DISCONNECTED — TRYING TO RECONNECT (" + seconds + "s)";
            }
            // Reopens the popup if the PopupManager instance changed, for example after a scene
            // load, or if another path closed it, so the recovery message stays visible.
            if (PopupManager.Instance != null && (m_RecoveryPopup != PopupManager.Instance || !PopupManager.IsOpen))
                ShowRecoveryPopup();
        }

        void ShowRecoveryPopup()
        {
            // Remembers which PopupManager showed the popup so LateUpdate can detect when it is
            // replaced.
            m_RecoveryPopup = PopupManager.Instance;
            // After a failure the popup offers a retry, which restarts the full connection-loss
            // recovery with a fresh deadline, or a return to the main menu.
            if (m_RecoveryFailed)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "RECONNECT FAILED",
                    "Could not reconnect within 30 seconds. Check your internet connection and make sure Steam is online. The host may have left or the match may have ended.",
                    false,
                    onYes: () =>
                    {
                        m_RecoveryFailed = false;
                        StartCoroutine(RecoverAfterConnectionLoss());
                    },
                    onNo: ReturnToMainMenu)
                {
                    YesLabel = "RETRY",
                    NoLabel = "MAIN MENU"
                });
                return;
            }

            PopupManager.Popup_Show(new PopupContent(
                "DISCONNECTED",
                "Connection lost. Trying to reconnect for up to 30 seconds...",
                false,
                onYes: null,
                onNo: null));
        }

        void RecoveryFailed()
        {
            // Stops any half-open client connection. m_Recovering stays true, so LateUpdate keeps
            // the cursor free and the failure popup open until the player chooses.
            if (InstanceFinder.IsClientStarted)
                InstanceFinder.ClientManager.StopConnection();

            m_RecoveryFailed = true;
            MatchUiState.ConnectionStatus = "DISCONNECTED — CHECK INTERNET / STEAM";
            ShowRecoveryPopup();
        }

        void RecoverySucceeded()
        {
            // Clears both flags and the status, then rereads the host from the lobby so a later
            // drop retries the right host. The cursor is locked again only when a match is running
            // and nothing else blocks input.
            MatchUiState.ConnectionStatus = "";
            m_Recovering = m_RecoveryFailed = false;
            if (Steamworks.SteamClient.IsValid)
                m_LastHostSteamId = ResolveHostSteamIdFromLobby();
            m_RecoveryPopup = null;
            PopupManager.Popup_Close();
            if (PartySession.MatchStarted && !MatchUiState.GameplayInputBlocked)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// Authenticated means FishNet finished its handshake, not that gameplay is ready.
        /// </summary>
        static bool ClientAuthenticated =>
            InstanceFinder.IsClientStarted && InstanceFinder.ClientManager.Connection.IsAuthenticated;

        /// <summary>
        /// Requires the local human player to exist with a team, outside lobby mode, and with its
        /// appearance profile ready. Every recovery path waits for this before it declares success.
        /// </summary>
        static bool ClientReady
        {
            get
            {
                if (!ClientAuthenticated) return false;
                var player = NetworkPlayer.FindLocalHumanPlayer();
                return player != null && player.HasAssignedTeam && !player.IsPartyLobbyMode
                    && PartyCharacterAppearance.IsProfileReady(player);
            }
        }

        /// <summary>
        /// Runs after the first scene load and attaches this component to the
        /// PartyNetworkBootstrap's object, reusing one already there; without a bootstrap no
        /// instance is created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void EnsureExists()
        {
            if (s_Instance != null) return;
            var bootstrap = FindFirstObjectByType<PartyNetworkBootstrap>();
            if (bootstrap == null) return;
            s_Instance = bootstrap.GetComponent<PartyNetworkResilience>();
            if (s_Instance == null)
                s_Instance = bootstrap.gameObject.AddComponent<PartyNetworkResilience>();
        }

        void Awake()
        {
            // The newest instance takes over s_Instance, and its object persists across scene
            // loads so running recovery coroutines survive the MainMenu load.
            s_Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void Update()
        {
            // Dedicated match clients and sessions without Steam skip the resume bookkeeping
            // entirely.
            if (DedicatedMatchClient.IsActive) return;
            if (!Steamworks.SteamClient.IsValid) return;

            // A finished match needs no rejoin, so any stored record is removed.
            if (PartySession.MatchStarted && FootballGameManager.Instance != null && FootballGameManager.Instance.MatchEnded)
            {
                if (PlayerPrefs.HasKey(ResumeKey)) ClearResume();
                return;
            }

            // While a Steam-lobby match is running, the resume record is kept fresh.
            if (!m_Recovering && PartySession.MatchStarted && InstanceFinder.IsClientStarted)
            {
                var lobbyId = SteamLobby.CurrentLobby.Id;
                if (lobbyId.IsValid)
                {
                    if (Time.unscaledTime < m_NextRemember) return;
                    m_NextRemember = Time.unscaledTime + 15f;
                    // A match with only bots or lobby-mode players is not worth rejoining. The
                    // same flag later decides whether a drop is recovered or treated as the match
                    // ending.
                    m_HadOtherHumans = OtherHumansInMatch() > 0;
                    if (!m_HadOtherHumans)
                    {
                        if (PlayerPrefs.HasKey(ResumeKey)) ClearResume();
                        return;
                    }
                    // Expiry is the current Unix time plus the roster rejoin window plus 15
                    // seconds, which covers the gap between writes.
                    long expiry = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + MatchRosterState.RejoinWindowSeconds + 15;
                    PlayerPrefs.SetString(ResumeKey, Steamworks.SteamClient.SteamId.Value + "|" + SteamLobby.CurrentLobby.Id.Value + "|" + expiry);
                    PlayerPrefs.Save();
                    return;
                }
            }

            // The resume offer only happens outside a match, once a popup manager exists and the
            // boot splash has finished.
            if (m_ResumeOffered || m_Recovering || PartySession.MatchStarted)
                return;
            if (PopupManager.Instance == null || !PartySplashScreen.BootSplashFinished)
                return;
            m_ResumeOffered = true;

            // Does nothing when the record is missing, belongs to another Steam account, or has
            // expired.
            if (!TryParseResume(PlayerPrefs.GetString(ResumeKey, ""), Steamworks.SteamClient.SteamId.Value,
                    System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out ulong lobby))
                return;

            PopupManager.Popup_Show(new PopupContent(
                "MATCH STILL IN PROGRESS",
                "Your previous match may still be running. Reconnect to reclaim your reserved team slot.",
                false,
                onYes: () => StartCoroutine(ResumeSavedMatch(lobby)),
                onNo: () =>
                {
                    // Declining counts as abandoning the ranked match and deletes the record, so
                    // the prompt does not return.
                    PlayerProgressStore.AbandonRankedMatch();
                    ClearResume();
                    PopupManager.Popup_Close();
                })
            { YesLabel = "RECONNECT", NoLabel = "ABANDON MATCH" });
        }

        public static bool TryParseResume(string saved, ulong account, long now, out ulong lobby)
        {
            // Needs exactly three parts, a nonzero account equal to the stored one, a nonzero
            // lobby and an expiry strictly later than now. For example, "5|9|1000" with account 5
            // and now 900 gives true and lobby 9, but now 1000 gives false.
            lobby = 0;
            // Null is treated as empty, which splits into one part and fails the check.
            var parts = (saved ?? "").Split('|');
            return parts.Length == 3 && account != 0
                && ulong.TryParse(parts[0], out ulong storedAccount) && storedAccount == account
                && ulong.TryParse(parts[1], out lobby) && lobby != 0
                && long.TryParse(parts[2], out long expires) && expires > now;
        }

        static void ClearResume()
        {
            PlayerPrefs.DeleteKey(ResumeKey);
            PlayerPrefs.Save();
        }

        /// <summary>Human players in the spawned roster other than the local one.</summary>
        public static int OtherHumansInMatch()
        {
            // Counts spawned, non-bot players outside lobby mode, leaving out the local player; if
            // no local player is found, every qualifying player is counted.
            var local = NetworkPlayer.FindLocalHumanPlayer();
            int n = 0;
            foreach (var p in NetworkPlayer.ActivePlayers)
                if (p != null && p.IsSpawned && !p.IsBot && p != local && !p.IsPartyLobbyMode)
                    n++;
            return n;
        }

        IEnumerator ResumeSavedMatch(ulong lobby)
        {
            // Rejoins from the saved record: drops any current connection and lobby, joins the
            // saved lobby within the remaining deadline, then waits for ClientReady.
            m_Recovering = true;
            m_RecoveryFailed = false;
            m_RecoveryDeadline = Time.unscaledTime + ReconnectTimeoutSeconds;
            // Suppression keeps the disconnect and lobby leave below from triggering the
            // connection handler's recovery or a solo rebuild.
            PartySession.SuppressLobbyAutoRebuild = true;
            ShowRecoveryPopup();

            if (InstanceFinder.IsClientStarted) InstanceFinder.ClientManager.StopConnection();
            if (InstanceFinder.IsServerStarted) InstanceFinder.ServerManager.StopConnection(true);
            SteamLobby.LeaveLobby();
            // A short real-time wait lets the leave settle before the join.
            yield return new WaitForSecondsRealtime(0.5f);

            if (SteamLobby.Singleton != null)
                yield return SteamLobby.Singleton.JoinLobbyRoutine(new Steamworks.Data.Lobby(lobby),
                    Mathf.Max(0f, m_RecoveryDeadline - Time.unscaledTime));
            while (!ClientReady && Time.unscaledTime < m_RecoveryDeadline)
                yield return null;

            // Cleared before either outcome, so later drops are handled normally again.
            PartySession.SuppressLobbyAutoRebuild = false;
            if (ClientReady)
            {
                RecoverySucceeded();
                yield break;
            }

            // On timeout the failure state is set, then its popup is replaced by one whose retry
            // reruns this coroutine with the same lobby. Abandoning clears the record, ends the
            // recovery state and leaves to the menu.
            RecoveryFailed();
            PopupManager.Popup_Show(new PopupContent(
                "MATCH UNAVAILABLE",
                "Unable to restore your match. Check your internet connection and Steam, or abandon this session if the host has left.",
                false,
                onYes: () => StartCoroutine(ResumeSavedMatch(lobby)),
                onNo: () =>
                {
                    PlayerProgressStore.AbandonRankedMatch();
                    ClearResume();
                    RecoverySucceeded();
                    StartCoroutine(LeaveToMenu());
                })
            { YesLabel = "RECONNECT", NoLabel = "ABANDON MATCH" });
        }

        void OnDestroy()
        {
            // Only the registered instance clears the shared recovery flag, so destroying a
            // duplicate leaves the live instance's state alone.
            if (s_Instance != this) return;
            m_Recovering = false;
            s_Instance = null;
        }

        void OnEnable()
        {
            // Subscribes only if the FishNet managers already exist when the component is enabled;
            // OnDisable removes the same handlers.
            if (InstanceFinder.ClientManager != null)
                InstanceFinder.ClientManager.OnClientConnectionState += OnClientConnectionState;
            if (InstanceFinder.ServerManager != null)
                InstanceFinder.ServerManager.OnServerConnectionState += OnServerConnectionState;
        }

        void OnDisable()
        {
            if (InstanceFinder.ClientManager != null)
                InstanceFinder.ClientManager.OnClientConnectionState -= OnClientConnectionState;
            if (InstanceFinder.ServerManager != null)
                InstanceFinder.ServerManager.OnServerConnectionState -= OnServerConnectionState;
        }

        void OnServerConnectionState(FishNet.Transporting.ServerConnectionStateArgs args)
        {
            // Records this account as host whenever the local server starts, so a later
            // client-side retry can target it.
            if (args.ConnectionState != FishNet.Transporting.LocalConnectionState.Started)
                return;
            if (Steamworks.SteamClient.IsValid)
                m_LastHostSteamId = Steamworks.SteamClient.SteamId;
        }

        void OnClientConnectionState(FishNet.Transporting.ClientConnectionStateArgs args)
        {
            // Expected disconnects are ignored: dedicated clients, matchmaking handoffs, sessions
            // outside a party, and drops during a recovery already running.
            if (DedicatedMatchClient.IsActive) return;
            if (PartyMatchmaking.Instance?.AwaitingAllocatedMatch == true) return;
            if (!PartySession.IsActive || m_Recovering) return;

            // A started connection only records the host; only a Stopped state goes on to
            // recovery.
            if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Started)
            {
                if (Steamworks.SteamClient.IsValid)
                    m_LastHostSteamId = ResolveHostSteamIdFromLobby();
                return;
            }

            if (args.ConnectionState != FishNet.Transporting.LocalConnectionState.Stopped)
                return;

            // Intentional teardowns set the suppression flag, and a ban disconnect must not
            // reconnect.
            if (PartySession.SuppressLobbyAutoRebuild) return;
            if (MatchBanEnforcement.DisconnectedForBan) return;

            // Spectators simply leave for the menu.
            if (MatchUiState.Spectating)
            {
                ReturnToMainMenu();
                return;
            }

            // A pure client that dropped while returning to the menu, or before a match started,
            // just rebuilds a solo party, unless an arena transition is pending.
            if (!InstanceFinder.IsServerStarted && (PartySession.ReturningToMenu || !PartySession.MatchStarted)
                && !PartyArenaTransition.IsPending)
            {
                StartCoroutine(RecoverClientAfterMenuDisconnect());
                return;
            }

            // The remaining path covers only a pure client that dropped mid-match; hosts and
            // pending arena transitions are left alone.
            if (!PartySession.MatchStarted || PartyArenaTransition.IsPending) return;
            if (InstanceFinder.IsServerStarted) return;
            if (m_Recovering) return;

            // When Update last found no other humans, the match is treated as over instead of
            // being reconnected.
            if (!m_HadOtherHumans)
            {
                ClearResume();
                MatchUiState.ConnectionStatus = string.Empty;
                PopupManager.Popup_Show(new PopupContent(
                    "MATCH ENDED",
                    "The connection was lost and no other players were in the match.",
                    true,
                    null,
                    null));
                ReturnToMainMenu();
                return;
            }

            StartCoroutine(RecoverAfterConnectionLoss());
        }

        /// <summary>Public entry point for the in-game "Return to Menu" button.</summary>
        public static void ReturnToMainMenu()
        {
            // Marks the leave as intentional first; a dedicated-match client then returns to its
            // party and stops there.
            LeaverPenaltyTracker.NotifyIntentionalLeave();

            if (Backend.DedicatedMatchClient.TryReturnToParty())
            {
                ClearResume();
                return;
            }

            // Other leaves abandon the ranked match and clear the resume record before any scene
            // change.
            PlayerProgressStore.AbandonRankedMatch();
            ClearResume();
            // Stopping all coroutines first ends any reconnect loop, so it cannot restart a
            // connection after the leave has begun.
            if (s_Instance != null && s_Instance.m_Recovering)
            {
                // Player gave up while it was still reconnecting to the host.
                s_Instance.StopAllCoroutines();
                s_Instance.RecoverySucceeded();
                if (InstanceFinder.IsServerStarted)
                    InstanceFinder.ServerManager.StopConnection(true);
                s_Instance.StartCoroutine(s_Instance.LeaveToMenu());
                return;
            }

            MatchUiState.ConnectionStatus = "";
            // A host goes through PartyGameManager.ReturnToMenu; a client leaves through
            // LeaveToMenu, which needs an instance to run on.
            if (InstanceFinder.IsServerStarted)
            {
                PartyGameManager.ReturnToMenu();
                return;
            }
            if (s_Instance != null)
                s_Instance.StartCoroutine(s_Instance.LeaveToMenu());
        }

        IEnumerator LeaveToMenu()
        {
            MatchUiState.ConnectionStatus = "";
            // Suppression during teardown stops the connection handler from reacting to the
            // disconnect this causes.
            PartySession.SuppressLobbyAutoRebuild = true;
            if (InstanceFinder.IsClientStarted)
            {
                // Gives the social session 0.2 seconds to send its leave request while still
                // connected.
                MatchSocialSession.Instance?.RequestLeave();
                yield return new WaitForSecondsRealtime(0.2f);
            }
            if (InstanceFinder.IsClientStarted) InstanceFinder.ClientManager.StopConnection();
            SteamLobby.LeaveLobby();
            PartySession.EndMatch();
            SceneManager.LoadScene("MainMenu");

            // Waits one frame after the load. Suppression must be lifted before the rebuild,
            // because RebuildSoloPartyAfterLobbyDropRoutine exits at once while it is set.
            yield return null;
            PartySession.SuppressLobbyAutoRebuild = false;
            yield return PartyPartyActions.RebuildSoloPartyAfterLobbyDropRoutine();
            PartySession.SuppressLobbyAutoRebuild = false;
            MatchUiState.ConnectionStatus = "";
            // Recovery ends only after the solo party rebuild has finished.
            m_Recovering = false;
        }

        IEnumerator RecoverClientAfterMenuDisconnect()
        {
            // Guards against re-entry, loads MainMenu if the drop left the client in another
            // scene, then rebuilds a solo party.
            if (m_Recovering) yield break;
            m_Recovering = true;
            m_RecoveryDeadline = Time.unscaledTime + ReconnectTimeoutSeconds;
            // Cleared so later drops are not routed here again.
            PartySession.ReturningToMenu = false;

            if (SceneManager.GetActiveScene().name != "MainMenu")
            {
                Debug.LogWarning("[Party] Client dropped during menu return — forcing MainMenu load.");
                SceneManager.LoadScene("MainMenu");
                // Two frames let the scene load complete before the rebuild checks session state.
                yield return null;
                yield return null;
            }

            yield return PartyPartyActions.RebuildSoloPartyAfterLobbyDropRoutine();
            RecoverySucceeded();
        }

        IEnumerator RecoverAfterConnectionLoss()
        {
            // Mid-match recovery in three stages sharing one deadline: retry the departed host,
            // wait for a new lobby owner, then host or join that owner.
            m_Recovering = true;
            m_RecoveryFailed = false;
            m_RecoveryDeadline = Time.unscaledTime + ReconnectTimeoutSeconds;
            ShowRecoveryPopup();

            yield return new WaitForSecondsRealtime(RecoveryDelaySeconds);

            // Captures roster and match state after the delay, before any reconnect attempt
            // changes the session.
            MatchRosterState.RememberAllActivePlayers();
            MatchRosterState.PruneExpired();
            FootballGameManager.Instance?.CaptureSessionSnapshot();

            // Falls back to the lobby's HostAddress or owner when no host was recorded.
            ulong departedHost = m_LastHostSteamId;
            if (departedHost == 0)
                departedHost = ResolveHostSteamIdFromLobby();

            // Retry the old host until the deadline; only elect a replacement after the lobby owner changes.
            while (!SteamClient.IsValid && Time.unscaledTime < m_RecoveryDeadline)
                yield return new WaitForSecondsRealtime(0.25f);

            var retryBootstrap = FindFirstObjectByType<PartyNetworkBootstrap>();
            // Host retries need a bootstrap, Steam and a known host; without them recovery goes
            // straight to the election.
            if (retryBootstrap != null && SteamClient.IsValid && departedHost != 0)
            {
                int attempt = 0;
                while (Time.unscaledTime < m_RecoveryDeadline)
                {
                    // Retries stop once a logged-on client sees a different, nonzero lobby owner,
                    // because that owner is the one the election will pick.
                    var lobbyOwner = SteamLobby.CurrentLobby.Id.IsValid
                        ? SteamLobby.CurrentLobby.Owner.Id.Value : 0UL;
                    if (SteamClient.IsLoggedOn && lobbyOwner != 0 && lobbyOwner != departedHost)
                        break;

                    retryBootstrap.StartSteamClient(departedHost.ToString());
                    // Each attempt waits up to 10 seconds, and keeps waiting past that while
                    // authenticated, never beyond the overall deadline. For example, with 25
                    // seconds left, an attempt gives up after 10 seconds unless the handshake has
                    // completed.
                    float deadline = Mathf.Min(m_RecoveryDeadline, Time.unscaledTime + 10f);
                    while (!ClientReady && Time.unscaledTime < m_RecoveryDeadline &&
                           (Time.unscaledTime < deadline || ClientAuthenticated))
                        yield return null;

                    if (ClientReady)
                    {
                        RecoverySucceeded();
                        yield break;
                    }

                    // A failed attempt is torn down and followed by a pause of up to 1 second,
                    // shorter if the deadline is closer.
                    InstanceFinder.ClientManager.StopConnection();
                    if (Time.unscaledTime < m_RecoveryDeadline)
                        yield return new WaitForSecondsRealtime(
                            Mathf.Min(1f, m_RecoveryDeadline - Time.unscaledTime));
                    attempt++;
                }
            }

            MatchUiState.ConnectionStatus = "HOST DISCONNECTED - RESTORING MATCH...";
            // Polls every 0.5 seconds until the lobby reports a new owner or the deadline passes.
            ulong newHostSteamId = ElectNewHostSteamId(departedHost);
            float electionDeadline = m_RecoveryDeadline;
            while (newHostSteamId == 0 && Time.unscaledTime < electionDeadline)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                newHostSteamId = ElectNewHostSteamId(departedHost);
            }
            // Also fails when a new owner appears only at or after the deadline.
            if (newHostSteamId == 0 || Time.unscaledTime >= m_RecoveryDeadline)
            {
                RecoveryFailed();
                yield break;
            }

            var bootstrap = FindFirstObjectByType<PartyNetworkBootstrap>();
            if (bootstrap == null)
            {
                RecoveryFailed();
                yield break;
            }

            // Both sides are stopped and given 0.35 seconds before restarting in the new role.
            if (InstanceFinder.IsClientStarted) InstanceFinder.ClientManager.StopConnection();
            if (InstanceFinder.IsServerStarted) InstanceFinder.ServerManager.StopConnection(true);
            yield return new WaitForSecondsRealtime(0.35f);

            bool ok;
            // If this account is the new owner it becomes host: it waits for the server to start
            // and the local client to authenticate, then publishes its address, promotes game
            // authority and spawns the host's arena player.
            if (SteamClient.IsValid && newHostSteamId == SteamClient.SteamId)
            {
                ok = SteamClient.IsValid ? bootstrap.StartSteamHost() : bootstrap.StartLocalHost();
                if (ok)
                {
                    float deadline = m_RecoveryDeadline;
                    while ((!InstanceFinder.IsServerStarted || !ClientAuthenticated) && Time.unscaledTime < deadline)
                        yield return null;
                    if (InstanceFinder.IsServerStarted && ClientAuthenticated)
                    {
                        UpdateLobbyHostAddress();
                        FootballGameManager.Instance?.ServerPromoteToAuthority();
                        SpawnLocalArenaPlayerWhenReady();
                    }
                    else
                    {
                        ok = false;
                    }
                }
            }
            else
            {
                // Otherwise connects as a client to the elected owner's Steam id.
                ok = SteamClient.IsValid ? bootstrap.StartSteamClient(newHostSteamId.ToString()) : bootstrap.StartLocalClient();
            }

            // Success in either role still needs ClientReady before the deadline.
            float connectDeadline = m_RecoveryDeadline;
            while (ok && !ClientReady && Time.unscaledTime < connectDeadline)
                yield return null;

            ok = ok && ClientReady;
            if (!ok)
            {
                RecoveryFailed();
                yield break;
            }

            RecoverySucceeded();
        }

        // ───────────────────────────── helpers ─────────────────────────────

        /// <summary>
        /// Returns the steam id of the new lobby owner, or 0 if the owner is unchanged/unknown.
        /// </summary>
        public static ulong ElectNewHostSteamId(ulong departedHostSteamId)
        {
            // Returns zero when Steam is not valid or logged on, or there is no lobby; callers
            // treat zero as a reason to keep waiting.
            if (!SteamClient.IsValid || !SteamClient.IsLoggedOn || !SteamLobby.CurrentLobby.Id.IsValid)
                return 0;

            ulong ownerId = (ulong)SteamLobby.CurrentLobby.Owner.Id;
            if (ownerId == 0 || ownerId == departedHostSteamId) return 0;
            return ownerId;
        }

        static ulong ResolveHostSteamIdFromLobby()
        {
            // Prefers the lobby's "HostAddress" value when it parses to a nonzero id, otherwise
            // uses the lobby owner; returns zero without Steam or a lobby.
            if (!SteamClient.IsValid || !SteamLobby.CurrentLobby.Id.IsValid)
                return 0;
            string hostAddr = SteamLobby.CurrentLobby.GetData("HostAddress");
            if (!string.IsNullOrEmpty(hostAddr) && ulong.TryParse(hostAddr, out ulong parsed) && parsed != 0)
                return parsed;
            return (ulong)SteamLobby.CurrentLobby.Owner.Id;
        }

        static void UpdateLobbyHostAddress()
        {
            // Publishes this account as the lobby's host address for clients resolving the host; a
            // failed write is only logged.
            if (!SteamClient.IsValid || !SteamLobby.CurrentLobby.Id.IsValid)
                return;
            try
            {
                SteamLobby.CurrentLobby.SetData("HostAddress", SteamClient.SteamId.ToString());
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Party] Failed to update lobby host address: " + ex.Message);
            }
        }

        static void SpawnLocalArenaPlayerWhenReady()
        {
            // Does nothing when the scene has no PlayerSpawnManager.
            var spawnManager = FindFirstObjectByType<PlayerSpawnManager>();
            if (spawnManager == null)
                return;

            spawnManager.TrySpawnHostArenaIfNeeded();
        }
    }
}
