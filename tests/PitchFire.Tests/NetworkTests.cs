using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using Unity.FPS.Gameplay;
using UnityEngine;
using Xunit;

namespace PitchFire.Tests
{
    public class NetworkTests : TestGame
    {
        static NetworkManager StartHost()
        {
            NetworkManager manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Assert.True(manager.ServerManager.StartConnection());
            Assert.True(manager.ClientManager.StartConnection());
            Engine.Tick();
            Assert.True(manager.IsHostStarted);
            return manager;
        }

        static NetworkPlayer SpawnPlayer(NetworkManager manager, NetworkConnection owner, bool partyLobby)
        {
            NetworkPlayer.NextSpawnIsPartyLobby = partyLobby;
            NetworkObject nob = manager.GetPooledInstantiated(Resources.Load<GameObject>("Player"), Vector3.zero, Quaternion.identity, true);
            manager.ServerManager.Spawn(nob, owner);
            return nob.GetComponent<NetworkPlayer>();
        }

        [Fact]
        public void LobbyBodyOfTheHostBecomesTheLocalPartyPlayerUntilDespawned()
        {
            NetworkManager manager = StartHost();
            NetworkPlayer started = null;
            NetworkPlayer.OnLocalPartyClientChanged += p => started = p;

            NetworkPlayer host = SpawnPlayer(manager, manager.ClientManager.Connection, partyLobby: true);
            NetworkPlayer remote = SpawnPlayer(manager, manager.ServerManager.ConnectSimulatedRemoteClient("76561198000000002"), partyLobby: true);

            Assert.Same(host, NetworkPlayer.LocalPartyPlayer);
            Assert.Same(host, started);
            Assert.Same(host, NetworkPlayer.FindLocalHumanPlayer());
            Assert.True(remote.IsPartyLobbyMode);
            Assert.Equal(new[] { host, remote }, NetworkPlayer.ActivePlayers.ToArray());

            host.Despawn();
            Assert.Null(NetworkPlayer.LocalPartyPlayer);
            Assert.Equal(new[] { remote }, NetworkPlayer.ActivePlayers.ToArray());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TeamBalanceFillsTheSmallerTeamAndKeepsAssignedTeams()
        {
            NetworkManager manager = StartHost();
            NetworkPlayer lobby = SpawnPlayer(manager, manager.ClientManager.Connection, partyLobby: true);
            NetworkPlayer a = SpawnPlayer(manager, manager.ServerManager.ConnectSimulatedRemoteClient("2"), partyLobby: false);
            NetworkPlayer b = SpawnPlayer(manager, manager.ServerManager.ConnectSimulatedRemoteClient("3"), partyLobby: false);
            NetworkPlayer.ServerBalanceAllTeams();
            NetworkPlayer c = SpawnPlayer(manager, manager.ServerManager.ConnectSimulatedRemoteClient("4"), partyLobby: false);
            NetworkPlayer.ServerBalanceAllTeams();

            Assert.False(lobby.HasAssignedTeam);
            Assert.Equal((ArenaTeam.Red, 0), (a.Team, a.SpawnSlot));
            Assert.Equal((ArenaTeam.Blue, 0), (b.Team, b.SpawnSlot));
            Assert.Equal((ArenaTeam.Red, 1), (c.Team, c.SpawnSlot));
        }
    }
}
