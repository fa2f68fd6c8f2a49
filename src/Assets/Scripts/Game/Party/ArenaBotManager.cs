using System.Linq;
using FishNet;
using FishNet.Object;
using Unity.FPS.Party;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>Fills empty arena slots with bots; switched off for matchmade and queued matches.</summary>
    public class ArenaBotManager : MonoBehaviour
    {
        public static ArenaBotManager Instance { get; private set; }

        [SerializeField]
        private bool _fillEnabled = true;
        [SerializeField]
        private GameObject _playerPrefab;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        public void SetFillEnabled(bool enabled)
        {
            _fillEnabled = enabled;
            Debug.Log($"[Party] Bot fill {(enabled ? "enabled" : "disabled")}.");
        }

        /// <summary>Server: the arena starts; with fill on, bots take the empty seats of both teams, up to the team size.</summary>
        public void ServerFillArena()
        {
            if (!_fillEnabled || !CustomMatchSettings.FillBots)
                return;
            NetworkPlayer.ServerBalanceAllTeams();
            foreach (ArenaTeam team in new[] { ArenaTeam.Red, ArenaTeam.Blue })
                for (int seated = NetworkPlayer.ActivePlayers.Count(p => p != null && p.HasAssignedTeam && p.Team == team); seated < CustomMatchSettings.TeamSize; seated++)
                    ServerSpawnBot(team);
        }

        /// <summary>Server: a bot player from the player prefab takes a seat of the team.</summary>
        public void ServerSpawnBot(ArenaTeam team)
        {
            NetworkPlayer.NextSpawnIsPartyLobby = false;
            NetworkObject nob = InstanceFinder.NetworkManager.GetPooledInstantiated(_playerPrefab, Vector3.up, Quaternion.identity, true);
            NetworkPlayer bot = nob.GetComponent<NetworkPlayer>();
            bot.ServerMarkBot(team);
            InstanceFinder.ServerManager.Spawn(nob);
            bot.ServerRestoreIdentity("Bot " + NetworkPlayer.ActivePlayers.Count(p => p != null && p.IsBot), 0UL);
            NetworkPlayer.ServerBalanceAllTeams();
            Debug.Log($"[Party] {bot.DisplayName} takes a {team} seat.");
        }
    }
}
