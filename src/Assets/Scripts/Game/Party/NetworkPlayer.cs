using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using Unity.FPS.Game;
using Unity.FPS.Party;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Networked player pawn (human or bot) in the party lobby and the arena: Steam identity, team and
    /// spawn slot, match-party id, character setup and weapon skins, plus the static player registry.
    /// </summary>
    public class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// The registry is cleared at SubsystemRegistration so stale entries do not carry into a
        /// new play session when statics are not reloaded.
        /// </summary>
        private static readonly List<NetworkPlayer> s_ActivePlayers = new List<NetworkPlayer>();
        /// <summary>
        /// Read only on the server in OnStartNetwork. It stays set until assigned again.
        /// </summary>
        private static bool s_NextSpawnIsPartyLobby;

        public static IReadOnlyList<NetworkPlayer> ActivePlayers => s_ActivePlayers;
        public static NetworkPlayer LocalPartyPlayer { get; private set; }
        /// <summary>Server: the next spawned player starts in party lobby mode.</summary>
        public static bool NextSpawnIsPartyLobby { set => s_NextSpawnIsPartyLobby = value; }

        public static event Action<NetworkPlayer> OnNetworkPlayerStarted;
        public static event Action<NetworkPlayer> OnNetworkPlayerStopped;
        public static event Action<NetworkPlayer> OnLocalPartyClientChanged;
        public static event Action<NetworkPlayer> OnPartyIdentityChanged;
        public static event Action<NetworkPlayer> OnWeaponSkinsChanged;
        public static event Action<NetworkPlayer, string> OnCharacterSetupChanged;

        [SerializeField]
        private bool _isBot;

        private bool m_PartyLobbyMode;
        private bool m_PartyProfileReady;
        private bool m_HasLobbyPose;
        private Vector3 m_LobbyPosition;
        private Quaternion m_LobbyRotation = Quaternion.identity;

        public ulong SteamIdValue { get; private set; }
        public string DisplayName { get; private set; } = string.Empty;
        public bool IsBot => _isBot;
        public bool IsReady { get; private set; }
        public bool IsPartyLobbyMode => m_PartyLobbyMode;
        public bool HasAssignedTeam { get; private set; }
        public ArenaTeam Team { get; private set; }
        public int SpawnSlot { get; private set; }
        public ulong MatchPartyId { get; private set; }
        public string CharacterSetupJson { get; private set; } = string.Empty;
        public string WeaponSkinLoadout { get; private set; } = string.Empty;
        public bool PartyProfileReady { set => m_PartyProfileReady = value; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            s_ActivePlayers.Clear();
            s_NextSpawnIsPartyLobby = false;
            LocalPartyPlayer = null;
        }

        public static NetworkPlayer FindLocalHumanPlayer()
        {
            for (int i = 0; i < s_ActivePlayers.Count; i++)
            {
                NetworkPlayer player = s_ActivePlayers[i];
                if (player != null && player.IsOwner && !player.IsBot)
                    return player;
            }

            return null;
        }

        /// <summary>Server: gives every arena player without a team his dropped seat's team, else the smaller team, then numbers the slots per team.</summary>
        public static void ServerBalanceAllTeams()
        {
            int red = 0;
            int blue = 0;
            List<NetworkPlayer> arena = new List<NetworkPlayer>();
            for (int i = 0; i < s_ActivePlayers.Count; i++)
            {
                NetworkPlayer player = s_ActivePlayers[i];
                // Unspawned and lobby players are left out of balancing and slots.
                if (player == null || !player.IsSpawned || player.IsPartyLobbyMode)
                    continue;
                arena.Add(player);
                if (player.HasAssignedTeam && player.Team == ArenaTeam.Red)
                    red++;
                else if (player.HasAssignedTeam)
                    blue++;
            }

            // Sorting by ObjectId makes team picks and slot numbers the same on every call.
            arena.Sort((a, b) => a.ObjectId.CompareTo(b.ObjectId));
            for (int i = 0; i < arena.Count; i++)
            {
                if (arena[i].HasAssignedTeam)
                    continue;
                // A returning player gets their remembered seat. Otherwise the smaller team, with
                // ties going red: from 2 vs 2, two new players go red, then blue.
                arena[i].Team = MatchRosterState.Rejoin(arena[i].SteamIdValue, out ArenaTeam seat) ? seat : red <= blue ? ArenaTeam.Red : ArenaTeam.Blue;
                arena[i].HasAssignedTeam = true;
                if (arena[i].Team == ArenaTeam.Red)
                    red++;
                else
                    blue++;
            }

            // Slots restart at 0 per team in ObjectId order, for example red 0, 1, 2 and blue 0,
            // 1.
            int redSlot = 0;
            int blueSlot = 0;
            for (int i = 0; i < arena.Count; i++)
                arena[i].SpawnSlot = arena[i].Team == ArenaTeam.Red ? redSlot++ : blueSlot++;
        }

        /// <summary>Team spawn point from the scene's SpawnCache (first half red, second half blue); else leaves pos/rot.</summary>
        public static void GetTeamSpawnPoint(ArenaTeam team, int index, ref Vector3 pos, ref Quaternion rot)
        {
            if (SpawnCache.Instance == null || SpawnCache.Instance.SpawnPoints == null || SpawnCache.Instance.SpawnPoints.Length == 0)
                return;

            GameObject[] points = SpawnCache.Instance.SpawnPoints;
            // With 6 points, red uses 0-2 and blue 3-5. With 5 points, red uses 0-1 and blue 2-4.
            // With 1 point, both use point 0. The index wraps by modulo.
            int half = Mathf.Max(1, points.Length / 2);
            int start = team == ArenaTeam.Red ? 0 : Mathf.Min(half, points.Length - 1);
            int count = team == ArenaTeam.Red ? half : points.Length - start;
            GameObject point = points[start + Mathf.Abs(index) % Mathf.Max(1, count)];
            if (point == null)
                return;
            pos = point.transform.position;
            rot = point.transform.rotation;
        }

        public override void OnStartNetwork()
        {
            // Only the server reads the pending flag. Clients stay false until
            // EnterPartyLobbyMode.
            if (IsServerStarted)
                m_PartyLobbyMode = s_NextSpawnIsPartyLobby;
            // The Contains check keeps a body listed once.
            if (!s_ActivePlayers.Contains(this))
                s_ActivePlayers.Add(this);
        }

        public override void OnStartClient()
        {
            OnNetworkPlayerStarted?.Invoke(this);
            // Only the body this machine plays reads its input (and is the one the local settings reach).
            PlayerInputHandler input = GetComponent<PlayerInputHandler>();
            if (input != null)
                input.enabled = IsOwner && !IsBot;
            UpdateLocalPartyPlayer();
        }

        public override void OnStopClient()
        {
            OnNetworkPlayerStopped?.Invoke(this);
        }

        public override void OnStopNetwork()
        {
            s_ActivePlayers.Remove(this);
            if (LocalPartyPlayer == this)
            {
                LocalPartyPlayer = null;
                OnLocalPartyClientChanged?.Invoke(null);
            }
        }

        private void UpdateLocalPartyPlayer()
        {
            // The event fires once per local lobby body, and only for an owned human in lobby
            // mode.
            if (!IsOwner || IsBot || !m_PartyLobbyMode || LocalPartyPlayer == this)
                return;
            LocalPartyPlayer = this;
            Debug.Log("[Party] Local party player ready.");
            OnLocalPartyClientChanged?.Invoke(this);
        }

        public void EnterPartyLobbyMode()
        {
            m_PartyLobbyMode = true;
            // Dropping the team lets ServerBalanceAllTeams assign one again later.
            HasAssignedTeam = false;
            UpdateLocalPartyPlayer();
            RefreshBodyVisibility();
        }

        /// <summary>Lobby body hidden until its party profile (character) is ready; arena bodies always shown.</summary>
        public void RefreshBodyVisibility()
        {
            // Bots are always visible. Arena bodies are always visible.
            bool visible = !m_PartyLobbyMode || m_PartyProfileReady || IsBot;
            // Inactive children are included, so their renderers already match when they are
            // enabled.
            foreach (Renderer body in GetComponentsInChildren<Renderer>(true))
                body.enabled = visible;
        }

        public void PublishLobbyPose(Vector3 position, Quaternion rotation)
        {
            m_HasLobbyPose = true;
            m_LobbyPosition = position;
            m_LobbyRotation = rotation;
            transform.position = position;
            transform.rotation = rotation;
        }

        [TargetRpc]
        public void TargetSyncLobbyTo(NetworkConnection conn)
        {
            // Applies the pose only on this machine's own client, and only once a pose was
            // published.
            if (m_HasLobbyPose && conn != null && conn.IsLocalClient)
            {
                transform.position = m_LobbyPosition;
                transform.rotation = m_LobbyRotation;
            }
        }

        // Nothing here moves or draws the body, so neither state has a reader.
        public void SetMatchFrozen(bool frozen) { }

        public void SetReplayPresentation(bool active) { }

        /// <summary>Arena body spawned from the party: leave lobby presentation for the match one.</summary>
        public void ForceMatchPresentationFromParty()
        {
            m_PartyLobbyMode = false;
            RefreshBodyVisibility();
        }

        // The replay reads the held weapon from PlayerWeaponsManager itself.
        public void NotifyWeaponIndex(int index) { }

        // The server keeps the SteamID it knows this connection by, not the one the client sends.
        [ServerRpc]
        public void Cmd_SetSteamIdentity(string name, ulong steamId) => ServerRestoreIdentity(name, Unity.FPS.Party.Backend.MatchBanEnforcement.Identity(Owner));

        [ServerRpc]
        public void Cmd_ClaimMatchPartyId(ulong matchPartyId) => ServerSetMatchPartyId(matchPartyId);

        [ServerRpc]
        public void Cmd_SetCharacterSetup(string json) => ServerSetCharacterSetup(json);

        [ServerRpc]
        public void Cmd_SetWeaponSkins(string loadout)
        {
            // Null is stored as empty.
            WeaponSkinLoadout = loadout ?? string.Empty;
            OnWeaponSkinsChanged?.Invoke(this);
        }

        public void ServerRestoreIdentity(string name, ulong steamId)
        {
            DisplayName = name ?? string.Empty;
            SteamIdValue = steamId;
            OnPartyIdentityChanged?.Invoke(this);
        }

        public void ServerSetMatchPartyId(ulong matchPartyId) => MatchPartyId = matchPartyId;

        /// <summary>Server: this body, not yet spawned, is a bot seated on the team.</summary>
        internal void ServerMarkBot(ArenaTeam team)
        {
            _isBot = true;
            Team = team;
            // Marked as assigned so team balancing keeps the bot on the given team.
            HasAssignedTeam = true;
        }

        public void ServerSetCharacterSetup(string json)
        {
            CharacterSetupJson = json ?? string.Empty;
            OnCharacterSetupChanged?.Invoke(this, CharacterSetupJson);
        }

        /// <summary>Server: a health pickup heals this player by amount, up to full health.</summary>
        public void ServerHealPickup(float amount)
        {
            Health health = GetComponent<Health>();
            if (health != null)
                health.CurrentHealth = Mathf.Min(health.MaxHealth, health.CurrentHealth + amount);
        }

        /// <summary>Server: a jetpack pickup unlocks this player's jetpack, full, for the given seconds.</summary>
        public void ServerGrantJetpackPickup(float seconds)
        {
            Jetpack jetpack = GetComponent<Jetpack>();
            if (jetpack != null)
                jetpack.Grant(seconds);
        }

        /// <summary>Server → owner: join the given Steam lobby (matchmaking queue or the home party).</summary>
        [TargetRpc]
        public void ServerSendJoinMatchmakingLobby(NetworkConnection conn, ulong lobbyId, ulong matchPartyId)
        {
            // Runs only on the owner's machine. A lobby id of 0 is ignored.
            if (!Owner.IsLocalClient || lobbyId == 0UL)
                return;
            // Stored before joining so the party id is already set when the join completes.
            PartySession.IncomingMatchPartyId = matchPartyId;
            if (SteamLobby.Singleton != null)
                SteamLobby.Singleton.AcceptLobbyInvite(new Steamworks.Data.Lobby(lobbyId));
        }
    }
}
