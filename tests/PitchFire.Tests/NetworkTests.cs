using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using Unity.FPS.Gameplay;
using Unity.FPS.Party;
using UnityEngine;
using UnityEngine.SceneManagement;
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

        static void StartLocalParty()
        {
            SceneManager.LoadScene("MainMenu");
            Engine.Tick();
            PartySession.MarkActive();
            Assert.True(UnityEngine.Object.FindFirstObjectByType<PartyNetworkBootstrap>().StartLocalHost());
            Assert.True(Engine.RunUntil(() => NetworkPlayer.LocalPartyPlayer != null, 5));
        }

        [Fact] // jobs 2/3/5/24: offline local host, body spawns, member row + count
        public void LocalPartyHostSpawnsItsBodyAndListsOneMember()
        {
            StartLocalParty();
            Assert.True(Engine.RunUntil(() => GameObject.Find("PartyMemberList/Header/Count")
                .GetComponent<TMPro.TMP_Text>().text == "1 / 6", 5));
            Assert.NotNull(GameObject.Find("PartyMemberList/PartyMembers").transform.GetChild(0));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact] // job 27: the ladder 5/15/30/60 over the last 24 h
        public void LeaverLadderCountsOnlyTheLastDay()
        {
            long now = 1_000_000;
            int Minutes(params long[] ago) => PlayerProgressStore.LeaverPenaltyMinutesFor(ago.Select(a => now - a).ToList(), now);
            Assert.Equal(new[] { 5, 15, 30, 60, 60 }, new[] { Minutes(), Minutes(1), Minutes(1, 2), Minutes(1, 2, 3), Minutes(1, 2, 3, 4) });
            Assert.Equal(5, Minutes(PlayerProgressStore.AbandonMemorySeconds + 1));
        }

        [Fact] // job 28: the resume record steamId|lobbyId|expiry
        public void ResumeRecordNeedsSameAccountAndUnexpiredTime()
        {
            Assert.True(PartyNetworkResilience.TryParseResume("7|42|1010", 7, 1000, out ulong lobby));
            Assert.Equal(42UL, lobby);
            Assert.False(PartyNetworkResilience.TryParseResume("7|42|1000", 7, 1000, out _));
            Assert.False(PartyNetworkResilience.TryParseResume("7|42|1010", 8, 1000, out _));
        }

        [Fact] // job 23: the host's start gate takes the party into MainScene; ReturnToMenu brings it back to the lobby
        public void StartGateLoadsTheArenaAndReturnToMenuRebuildsTheLobby()
        {
            StartLocalParty();
            PartyGameManager.StartCustomGame();
            Assert.True(PartySplashScreen.IsMatchTransition);
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainScene", 10));
            Assert.True(Engine.RunUntil(() => NetworkPlayer.ActivePlayers.Any(p => p.IsOwner && !p.IsPartyLobbyMode), 5));
            Assert.True(PartySession.MatchStarted);

            PartyGameManager.ReturnToMenu();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu" && NetworkPlayer.LocalPartyPlayer != null, 10));
            Assert.False(PartySession.MatchStarted);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact] // jobs 5/24/34: a remote connection gets a lobby body; the host kicks it; a banned Steam id is removed and turned away when it returns
        public void KickedMemberLeavesAndABannedIdIsTurnedAway()
        {
            StartLocalParty();
            NetworkConnection bob = InstanceFinder.ServerManager.ConnectSimulatedRemoteClient("76561198000000002");
            Assert.True(Engine.RunUntil(() => bob.FirstObject != null, 5));
            Assert.Equal(2, NetworkPlayer.ActivePlayers.Count(p => p.IsPartyLobbyMode));
            PartyPartyActions.KickMember(bob.FirstObject.GetComponent<NetworkPlayer>());
            Assert.False(bob.IsActive);

            NetworkConnection carol = InstanceFinder.ServerManager.ConnectSimulatedRemoteClient("76561198000000003");
            Assert.True(Engine.RunUntil(() => carol.FirstObject != null, 5));
            Unity.FPS.Party.Backend.MatchBanEnforcement.Apply(new[] { "76561198000000003" });
            Assert.False(carol.IsActive);
            NetworkConnection again = InstanceFinder.ServerManager.ConnectSimulatedRemoteClient("76561198000000003");
            Engine.RunFor(0.5f);
            Assert.False(again.IsActive);
            Assert.Single(NetworkPlayer.ActivePlayers);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
