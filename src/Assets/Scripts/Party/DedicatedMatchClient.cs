/*
 * Drives one client from a party lobby onto a dedicated match server and back again. Begin creates
 * a persistent singleton, sets party session flags, subscribes to connection, roster and match-end
 * events, then starts Connect. Connect fetches an admission grant, stops party networking,
 * configures the authenticator, loads the arena and makes up to three gameplay connection attempts
 * before waiting for the roster broadcast. Failures, ban disconnects and match-end requests all
 * lead to ReturnToParty, which cancels the shared lifetime token, tears down transports, reloads
 * the menu, polls the original lobby and finally destroys the object. The connecting and returning
 * flags keep these flows from overlapping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using NetworkPlayer = Unity.FPS.Gameplay.NetworkPlayer;
using PartySession = Unity.FPS.Gameplay.PartySession;
using MatchUiState = Unity.FPS.Gameplay.MatchUiState;
using UnityEngine.SceneManagement;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    /// Owns one server connection from party state to arena arrival. Any
    /// transport/authentication/load failure returns to the party safely.
    public sealed class DedicatedMatchClient : MonoBehaviour
    {
        /// <summary>
        /// Only one client exists at a time: Begin sets this, and OnDestroy clears it only if it
        /// still points at the object being destroyed.
        /// </summary>
        private static DedicatedMatchClient instance;
        private NetworkManager manager;
        private PartyNetworkBootstrap bootstrap;
        private PlayFabMatchAuthenticator authenticator;
        /// <summary>
        /// Cancelled when ReturnToParty starts and in OnDestroy, which aborts any wait that Connect
        /// has pending.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private ServerEndpoint endpoint;
        /// <summary>
        /// connecting blocks re-entry into Connect. returning is set once and never reset, so no
        /// connect or reconnect runs after a return begins. rosterLoaded is cleared at the start of
        /// each Connect.
        /// </summary>
        private bool connecting, returning, rosterLoaded;
        private AsyncOperation sceneLoad;
        private ulong partyId;

        public static bool IsActive => instance != null;
        /// <summary>
        /// True from creation until a matching roster broadcast arrives, and false as soon as a
        /// return begins.
        /// </summary>
        public static bool WaitingForRoster => instance != null && !instance.returning && !instance.rosterLoaded;

        public static void Begin(ServerEndpoint destination, int teamSize)
        {
            if (IsActive) throw new InvalidOperationException("Already connecting to a dedicated match.");
            NetworkManager network = InstanceFinder.NetworkManager;
            PartyNetworkBootstrap bootstrap = FindFirstObjectByType<PartyNetworkBootstrap>();
            if (network == null || bootstrap == null || destination == null) throw new InvalidOperationException("Party networking is unavailable.");
            instance = new GameObject("Dedicated match connection").AddComponent<DedicatedMatchClient>();
            DontDestroyOnLoad(instance.gameObject);
            instance.manager = network; instance.bootstrap = bootstrap; instance.endpoint = destination;
            // Recorded so that ReturnToParty can tell whether the current lobby is still this same
            // party.
            instance.partyId = SteamLobby.CurrentLobby.Id.Value;
            PartySession.SuppressLobbyAutoRebuild = true;
            PartySession.MarkActive();
            PartySession.MarkMatchStarted();
            PartySession.StartedFromMatchmaking = true;
            PartySession.MatchmakingTeamSize = teamSize;
            network.ClientManager.OnClientConnectionState += instance.OnConnectionState;
            network.ClientManager.RegisterBroadcast<MatchRosterLoaded>(instance.OnRosterLoaded);
            PartySession.MatchEndedRequested += instance.OnReturnRequested;
            // Connect catches its own failures and turns them into a return to the party, so its
            // task is not awaited here.
            instance.Connect(false);
        }

        private async Task Connect(bool reconnect)
        {
            // A Stopped event raised during an attempt therefore cannot start a second, parallel
            // Connect.
            if (connecting || returning) return;
            connecting = true; rosterLoaded = false;
            // Updated at each phase so the warning logged on failure names the step that failed.
            string stage = "server admission";
            try
            {
                CancellationToken token = lifetime.Token;
                MatchUiState.ConnectionStatus = reconnect ? "Reconnecting to match…" : "Connecting to match…";
                if (!reconnect) PartySplashScreen.ShowMatchTransition("CONNECTING TO MATCH");
                var grant = await PitchFireBackendService.Instance.LoadAdmissionAsync(endpoint.MatchId, token);
                token.ThrowIfCancellationRequested();
                stage = "party disconnect";
                // Party networking must be fully stopped before the authenticator is configured
                // and the dedicated connection starts. StopNetwork waits up to 10 seconds.
                await StopNetwork(token);
                #pragma warning disable CA1062
                // Added to the manager's object only once and reused on reconnects. ReturnToParty
                // and OnDestroy destroy it.
                if (authenticator == null) { authenticator = manager.gameObject.AddComponent<PlayFabMatchAuthenticator>(); authenticator.InitializeOnce(manager); }
                #pragma warning restore CA1062
                authenticator.ConfigureClient(grant.MatchId, grant.EntityId, grant.Key);
                // On a reconnect the arena is usually already active, so this is skipped.
                // sceneLoad is kept in a field so that ReturnToParty can wait for an unfinished
                // load.
                if (SceneManager.GetActiveScene().name != "MainScene")
                {
                    stage = "arena loading";
                    sceneLoad = SceneManager.LoadSceneAsync("MainScene");
                    await Until(() => sceneLoad.isDone, 60, token);
                }
                stage = "gameplay connection";
                // In the worst case each attempt can spend 20 s on admission, 90 s on the roster,
                // up to 10 s stopping and 2 s of delay before the next one.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    if (bootstrap.StartDedicatedClient(endpoint))
                    {
                        try
                        {
                            // Ready means an authenticated connection plus a local human player
                            // who has a team, is out of party-lobby mode and has a loaded profile.
                            await Until(() =>
                            {
                                if (manager.ClientManager.Connection == null || !manager.ClientManager.Connection.IsAuthenticated) return false;
                                var player = NetworkPlayer.FindLocalHumanPlayer();
                                return player != null && player.HasAssignedTeam && !player.IsPartyLobbyMode &&
                                    PartyCharacterAppearance.IsProfileReady(player);
                            }, 20, token);
                            stage = "waiting for other players";
                            MatchUiState.ConnectionStatus = "Waiting for all players to load…";
                            float readyDeadline = Time.realtimeSinceStartup + 90f;
                            // A timeout here is caught by the inner handler, just like an
                            // admission timeout, so it also leads to a retry rather than an
                            // immediate return.
                            while (!rosterLoaded)
                            {
                                token.ThrowIfCancellationRequested();
                                if (Time.realtimeSinceStartup >= readyDeadline) throw new TimeoutException();
                                // Re-sent every 500 ms until the server answers with
                                // MatchRosterLoaded, which is roughly 180 sends over the 90 s
                                // deadline.
                                manager.ClientManager.Broadcast(new MatchClientLoaded { MatchId = endpoint.MatchId });
                                await Task.Delay(500, token);
                            }
                            MatchUiState.ConnectionStatus = "";
                            PartySplashScreen.ReleaseMatchTransition();
                            return;
                        }
                        catch (TimeoutException) { }
                    }
                    // Reached when StartDedicatedClient returns false or a timeout is caught. Any
                    // other exception skips the retry and goes to the outer handler.
                    await StopNetwork(token);
                    await Task.Delay(2000, token);
                }
                throw new TimeoutException("The dedicated server did not admit the player.");
            }
            #pragma warning disable CA1031
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested || returning) { }
            catch (Exception)
            {
                // Cancellations caused by the lifetime token or by an ongoing return are swallowed
                // silently by the filter above. Everything else is logged here.
                Debug.LogWarning("Dedicated match connection failed at " + stage + "; returning to the party.");
                // If a return is already underway, a second return and popup are avoided.
                if (!returning)
                {
                    await ReturnToParty();
                    PopupManager.Popup_Show(new PopupContent("MATCH CONNECTION", "The match server could not complete the connection. Please try searching again.", true));
                }
            }
            #pragma warning restore CA1031
            finally { connecting = false; }
        }

        private void OnConnectionState(ClientConnectionStateArgs state)
        {
            // A ban disconnect always leads back to the party, never to a reconnect attempt.
            if (MatchBanEnforcement.DisconnectedForBan) { if (!returning) ReturnToParty(); return; }
            // An unexpected drop outside Connect and ReturnToParty reconnects with reconnect=true,
            // which skips the splash transition.
            if (state.ConnectionState == LocalConnectionState.Stopped && !connecting && !returning) Connect(true);
        }

        private void OnRosterLoaded(MatchRosterLoaded message, Channel channel)
        {
            // Roster messages for other match ids are ignored.
            if (message.MatchId == endpoint.MatchId) rosterLoaded = true;
        }

        public static bool TryReturnToParty()
        {
            if (!IsActive) return false;
            // The return runs without being awaited, so the caller gets true before teardown
            // finishes.
            instance.ReturnToParty();
            return true;
        }

        private void OnReturnRequested() { ReturnToParty(); }

        private async Task ReturnToParty()
        {
            if (returning) return;
            // Setting this flag before cancelling makes the Connect catch filter treat the
            // resulting cancellation as silent, so it does not start a second return.
            returning = true;
            lifetime.Cancel();
            try
            {
                // CancellationToken.None is used because lifetime has just been cancelled and
                // would abort every wait.
                await StopNetwork(CancellationToken.None);
                if (sceneLoad != null) await Until(() => sceneLoad.isDone, 60, CancellationToken.None);
                #pragma warning disable CA1031
                if (authenticator != null) Destroy(authenticator);
                #pragma warning restore CA1031
                authenticator = null;
                PartySession.EndMatch();
                // Set again after EndMatch; the finally block clears both flags and destroys the
                // object on every path.
                PartySession.SuppressLobbyAutoRebuild = true;
                PartySession.ReturningToMenu = true;
                AsyncOperation loading = SceneManager.LoadSceneAsync("MainMenu");
                await Until(() => loading.isDone, 60, CancellationToken.None);
                PartySplashScreen.ReleaseMatchTransition();
                MatchUiState.ConnectionStatus = "Waiting for party host…";
                // Poll the same original lobby until the host returns or that
                // party is closed.
                Steamworks.Data.Lobby original = SteamLobby.CurrentLobby;
                // The return fails if Steam is not running or the current lobby is no longer the
                // one recorded in Begin.
                if (!Steamworks.SteamClient.IsValid || original.Id.Value != partyId || !original.Id.IsValid) throw new InvalidOperationException("The original party is no longer available.");
                // Only the lobby owner can write lobby data. It blanks the three matchmaking keys
                // and advertises its own SteamId as HostAddress.
                if (original.Owner.Id == Steamworks.SteamClient.SteamId)
                {
                    original.SetData("PFTicket", "");
                    original.SetData("PFMatched", "");
                    original.SetData("PFQueue", "");
                    original.SetData("HostAddress", Steamworks.SteamClient.SteamId.ToString());
                }
                bool ready = false;
                // Up to six tries of 10 s each. The loop stops early if the current lobby changes,
                // and then the not-ready check throws.
                for (int attempt = 0; attempt < 6 && !ready; attempt++)
                {
                    original = SteamLobby.CurrentLobby;
                    if (original.Id.Value != partyId) break;
                    SteamLobby.RestoreRetainedPartyConnection();
                    try { await Until(() => NetworkPlayer.LocalPartyPlayer != null, 10, CancellationToken.None); ready = true; }
                    catch (TimeoutException) { await StopNetwork(CancellationToken.None); }
                }
                if (!ready) throw new TimeoutException("Party host has not returned yet.");
            }
            #pragma warning disable CA1031
            catch (Exception)
            {
                // A failure while stopping here is ignored so that the splash is still released
                // and the popup still shows.
                try { await StopNetwork(CancellationToken.None); } catch (Exception) { }
                PartySplashScreen.ReleaseMatchTransition();
                PopupManager.Popup_Show(new PopupContent("PARTY CONNECTION", "Could not reconnect to your party. You can rejoin through Friends when the host returns.", true));
            }
            #pragma warning restore CA1031
            finally { MatchUiState.ConnectionStatus = ""; PartySession.ReturningToMenu = false; PartySession.SuppressLobbyAutoRebuild = false; Destroy(gameObject); }
        }

        private async Task StopNetwork(CancellationToken token)
        {
            manager.ClientManager.StopConnection();
            manager.ServerManager.StopConnection(true);
            // Each Multipass sub-transport is stopped on both its client side (false) and its
            // server side (true).
            if (manager.TransportManager.Transport is Multipass multipass) foreach (Transport transport in multipass.Transports) { transport.StopConnection(false); transport.StopConnection(true); }
            await Until(() => TransportsStopped(manager), 10, token);
        }

        private static bool TransportsStopped(NetworkManager network)
        {
            // With Multipass, every sub-transport must report Stopped on both sides. Otherwise the
            // manager's client and server started flags decide.
            if (network.TransportManager.Transport is Multipass multipass)
            {
                foreach (Transport transport in multipass.Transports) if (transport.GetConnectionState(false) != LocalConnectionState.Stopped || transport.GetConnectionState(true) != LocalConnectionState.Stopped) return false;
                return true;
            }
            return !network.IsClientStarted && !network.IsServerStarted;
        }

        /// <summary>
        /// Polls every 50 ms on real time. It throws TimeoutException after the given seconds, for
        /// example about 400 polls for 20, and OperationCanceledException on cancel. A condition
        /// that is already true returns without any delay.
        /// </summary>
        private static async Task Until(Func<bool> condition, int seconds, CancellationToken token)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (!condition())
            {
                token.ThrowIfCancellationRequested();
                if (Time.realtimeSinceStartup >= end) throw new TimeoutException();
                await Task.Delay(50, token);
            }
            // Even if the condition became true, a cancellation that arrived meanwhile still stops
            // the caller.
            token.ThrowIfCancellationRequested();
        }

        private void OnDestroy()
        {
            // The token is cancelled before it is disposed, so pending waits end with
            // cancellation. The handlers are unsubscribed so a destroyed client receives no
            // further events.
            lifetime.Cancel(); lifetime.Dispose();
            if (manager != null) manager.ClientManager.OnClientConnectionState -= OnConnectionState;
            if (manager != null) manager.ClientManager.UnregisterBroadcast<MatchRosterLoaded>(OnRosterLoaded);
            PartySession.MatchEndedRequested -= OnReturnRequested;
            #pragma warning disable CA1031
            if (authenticator != null) Destroy(authenticator);
            #pragma warning restore CA1031
            // Left untouched if another instance has already replaced this one.
            if (instance == this) instance = null;
        }
    }
}
