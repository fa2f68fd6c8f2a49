/*
 * Keeps one party Steam lobby for the lifetime of the app and ties it to FishNet through
 * PartyNetworkBootstrap. Lobbies are entered by creating one, accepting an invite or join request,
 * joining a queue lobby, or restoring after a dedicated match, and each successful path ends in
 * ConnectToLobbyHost. That method reads the host's SteamID from lobby data and starts either the
 * Steam host or a Steam client. The static CurrentLobby is the shared state: creation or a
 * successful join sets it, and LeaveLobby clears it. Switching lobbies first stops any running
 * client and server, and sets PartySession.SuppressLobbyAutoRebuild while the switch is under way.
 */
using System.Collections;
using System.Threading.Tasks;
using FishNet;
using Steamworks;
using Steamworks.Data;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Owns the party's Steam lobby: creates it with a Fishy (Steam relay) host, joins a friend's or a queue
    /// lobby as a Fishy client, keeps a searchable lobby and restores the party connection after a dedicated match.
    /// </summary>
    public class SteamLobby : MonoBehaviour
    {
        public const uint SteamAppId = 480;
        /// <summary>
        /// Passed as the lobby's member limit when the lobby is created.
        /// </summary>
        const int MaxPartyMembers = 6;
        /// <summary>
        /// Lobby data key holding the host's SteamID as a decimal string; CreateLobbyAsync writes
        /// it and ConnectToLobbyHost reads it.
        /// </summary>
        const string HostAddressKey = "HostAddress";

        public static SteamLobby Singleton { get; private set; }
        public static Lobby CurrentLobby { get; private set; }

        /// <summary>
        /// Runs before scene load, so CurrentLobby starts empty on each play session even when the
        /// Editor keeps static state between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            CurrentLobby = default;
        }

        void Awake()
        {
            // A second copy, for example from reloading the scene that holds this object, destroys
            // itself, so the Steam callbacks are subscribed only once.
            if (Singleton != null && Singleton != this)
            {
                Destroy(gameObject);
                return;
            }

            Singleton = this;
            DontDestroyOnLoad(gameObject);
            SteamMatchmaking.OnLobbyInvite += OnLobbyInvite;
            SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;
        }

        void OnDestroy()
        {
            // Only the registered instance subscribed to the Steam events, so a destroyed
            // duplicate has nothing to remove.
            if (Singleton != this)
                return;
            Singleton = null;
            SteamMatchmaking.OnLobbyInvite -= OnLobbyInvite;
            SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;
        }

        void OnLobbyInvite(Friend from, Lobby lobby)
        {
            // An incoming invite only shows or queues a banner; joining waits until the user
            // accepts it.
            PartyInviteBanner.QueueOrShow(from.Name, lobby);
        }

        void OnGameLobbyJoinRequested(Lobby lobby, SteamId friend)
        {
            // A join request from the Steam overlay switches lobbies at once, with no banner.
            AcceptLobbyInvite(lobby);
        }

        /// <summary>Creates a searchable party lobby; starts the Fishy host when asked and nothing runs yet.</summary>
        public async Task CreateLobbyAsync(bool createLocalPartyWhenReady, bool showStartupOptions)
        {
            Lobby? created = await SteamMatchmaking.CreateLobbyAsync(MaxPartyMembers);
            // The Steam call yields null when creation fails; CurrentLobby is then left unchanged.
            if (!created.HasValue)
            {
                Debug.LogWarning("[Party] Steam lobby creation failed.");
                return;
            }

            Lobby lobby = created.Value;
            lobby.SetData(HostAddressKey, SteamClient.SteamId.ToString());
            MakeSearchable(lobby);
            CurrentLobby = lobby;
            Debug.Log($"[Party] Steam lobby {lobby.Id} created.");

            // The party connection starts only when neither a server nor a client is running, so
            // an existing connection is not replaced.
            if (createLocalPartyWhenReady && !InstanceFinder.IsServerStarted && !InstanceFinder.IsClientStarted)
                ConnectToLobbyHost();
        }

        static void MakeSearchable(Lobby lobby)
        {
            lobby.SetData("Filter", "true");
            lobby.SetJoinable(true);
            lobby.SetPublic();
        }

        /// <summary>Makes sure this client has a lobby friends can find: its own lobby stays public, else a new one is made.</summary>
        public IEnumerator EnsureSearchableLobbyRoutine()
        {
            if (!SteamClient.IsValid)
                yield break;

            // When already in a lobby, it is made public again only if this user owns it; a
            // member's lobby is left as it is.
            if (CurrentLobby.Id.IsValid)
            {
                if (CurrentLobby.Owner.Id == SteamClient.SteamId)
                    MakeSearchable(CurrentLobby);
                yield break;
            }

            // The coroutine polls the task once per frame until lobby creation finishes.
            Task creating = CreateLobbyAsync(createLocalPartyWhenReady: true, showStartupOptions: false);
            while (!creating.IsCompleted)
                yield return null;
        }

        /// <summary>Moves this party host into another party's matchmaking lobby.</summary>
        public IEnumerator JoinQueueLobbyRoutine(Lobby lobby, int teamSize)
        {
            Debug.Log($"[Party] Joining queue lobby {lobby.Id} for {teamSize}v{teamSize}.");
            PartySession.MatchmakingTeamSize = teamSize;
            yield return SwitchToLobbyRoutine(lobby, 15f);
        }

        public void AcceptLobbyInvite(Lobby lobby)
        {
            // An invalid lobby, or the one already joined, is ignored, so accepting the same
            // invite twice does not tear down the connection.
            if (!lobby.Id.IsValid || CurrentLobby.Id == lobby.Id)
                return;
            Debug.Log($"[Party] Accepting invite to lobby {lobby.Id}.");
            StartCoroutine(SwitchToLobbyRoutine(lobby, 15f));
        }

        IEnumerator SwitchToLobbyRoutine(Lobby lobby, float timeoutSeconds)
        {
            // Stops the running client and server, leaves the old lobby and waits one frame before
            // joining. The flag is cleared after JoinLobbyRoutine returns, whether the join
            // succeeded or failed.
            PartySession.SuppressLobbyAutoRebuild = true;
            if (InstanceFinder.IsClientStarted)
                InstanceFinder.ClientManager.StopConnection();
            if (InstanceFinder.IsServerStarted)
                InstanceFinder.ServerManager.StopConnection(true);
            LeaveLobby();
            yield return null;
            yield return JoinLobbyRoutine(lobby, timeoutSeconds);
            PartySession.SuppressLobbyAutoRebuild = false;
        }

        /// <summary>Enters a lobby and connects to its host (or hosts it when this user owns it).</summary>
        public IEnumerator JoinLobbyRoutine(Lobby lobby, float timeoutSeconds)
        {
            Task<RoomEnter> joining = lobby.Join();
            // Uses unscaled time so the timeout still runs when Time.timeScale is 0. With 15
            // seconds, the wait ends 15 real seconds after Join is called; the join task itself is
            // not cancelled.
            float deadline = Time.unscaledTime + timeoutSeconds;
            while (!joining.IsCompleted && Time.unscaledTime < deadline)
                yield return null;

            // On timeout or a non-success result, CurrentLobby is not set and no connection
            // starts.
            if (!joining.IsCompleted || joining.Result != RoomEnter.Success)
            {
                Debug.LogWarning($"[Party] Could not join lobby {lobby.Id}: {(joining.IsCompleted ? joining.Result.ToString() : "timeout")}.");
                yield break;
            }

            CurrentLobby = lobby;
            ConnectToLobbyHost();
        }

        public static void LeaveLobby()
        {
            // The default Lobby has an invalid id, so this does nothing when no lobby is held.
            if (!CurrentLobby.Id.IsValid)
                return;
            Debug.Log($"[Party] Leaving Steam lobby {CurrentLobby.Id}.");
            CurrentLobby.Leave();
            CurrentLobby = default;
        }

        /// <summary>Reconnects to the lobby kept through a dedicated match: host it again, or join its host.</summary>
        public static void RestoreRetainedPartyConnection()
        {
            // Does nothing if Steam is not initialised, no lobby was kept, or a client is already
            // running.
            if (!SteamClient.IsValid || !CurrentLobby.Id.IsValid || InstanceFinder.IsClientStarted)
                return;
            ConnectToLobbyHost();
        }

        static void ConnectToLobbyHost()
        {
            PartyNetworkBootstrap bootstrap = FindFirstObjectByType<PartyNetworkBootstrap>();
            // Without a bootstrap in the scene, nothing starts and PartySession is not marked
            // active.
            if (bootstrap == null)
            {
                Debug.LogWarning("[Party] No PartyNetworkBootstrap — cannot connect the Steam party.");
                return;
            }

            PartySession.MarkActive();
            // Falls back to the lobby owner when the key is missing, cannot be parsed or parses to
            // 0; for example, an empty value fails TryParse, so the owner's id is used.
            if (!ulong.TryParse(CurrentLobby.GetData(HostAddressKey), out ulong host) || host == 0)
                host = CurrentLobby.Owner.Id.Value;
            // Hosts when the resolved id is this user's own; otherwise it connects as a client,
            // with the host's SteamID string as the address.
            if (host == SteamClient.SteamId.Value)
                bootstrap.StartSteamHost();
            else
                bootstrap.StartSteamClient(host.ToString());
        }
    }
}
