/*
 * Exercises the multiplayer and party code: FishNet hosting, spawning player bodies, team balance,
 * the local and Steam party lobbies, matchmaking search, kicks and bans, leaver penalties and
 * match resume. Some tests build a bare NetworkManager host and spawn Player bodies by hand;
 * others boot the menu, let it host the party, and join simulated remote clients by id. The
 * process's Steam user is switched by setting STEAM_STANDIN_USER and restarting SteamClient, and
 * Dispose clears the variable after every test. Pure helpers such as LeaverPenaltyMinutesFor and
 * TryParseResume are checked directly with fixed numbers.
 */
using System;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using Steamworks;
using TMPro;
using Unity.FPS.Gameplay;
using Unity.FPS.Party;
using Unity.FPS.Party.Backend;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PitchFire.Tests
{
    public class NetworkTests : TestGame
    {
        /// <summary>
        /// Starting both server and client on one manager makes it a host; one Tick lets the client
        /// connection finish before IsHostStarted is checked.
        /// </summary>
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
            // This static flag is set before Spawn so the body being spawned takes up the lobby
            // mode.
            NetworkPlayer.NextSpawnIsPartyLobby = partyLobby;
            NetworkObject nob = manager.GetPooledInstantiated(Resources.Load<GameObject>("Player"), Vector3.zero, Quaternion.identity, true);
            // Passing the connection makes it the owner, which decides whether this body counts as
            // the local player.
            manager.ServerManager.Spawn(nob, owner);
            return nob.GetComponent<NetworkPlayer>();
        }

        [Fact]
        public void LobbyBodyOfTheHostBecomesTheLocalPartyPlayerUntilDespawned()
        {
            NetworkManager manager = StartHost();
            NetworkPlayer started = null;
            // Subscribed before any spawn so the event raised for the host's body is captured.
            NetworkPlayer.OnLocalPartyClientChanged += p => started = p;

            NetworkPlayer host = SpawnPlayer(manager, manager.ClientManager.Connection, partyLobby: true);
            NetworkPlayer remote = SpawnPlayer(manager, manager.ServerManager.ConnectSimulatedRemoteClient("76561198000000002"), partyLobby: true);

            Assert.Same(host, NetworkPlayer.LocalPartyPlayer);
            Assert.Same(host, started);
            Assert.Same(host, NetworkPlayer.FindLocalHumanPlayer());
            Assert.True(remote.IsPartyLobbyMode);
            // ActivePlayers lists bodies in spawn order.
            Assert.Equal(new[] { host, remote }, NetworkPlayer.ActivePlayers.ToArray());

            // Despawning the host body clears LocalPartyPlayer and removes it from ActivePlayers,
            // leaving the remote body.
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
            // a and b are balanced to Red and Blue, both in slot 0; c spawns afterwards and is
            // balanced in a second pass.
            NetworkPlayer.ServerBalanceAllTeams();
            NetworkPlayer c = SpawnPlayer(manager, manager.ServerManager.ConnectSimulatedRemoteClient("4"), partyLobby: false);
            NetworkPlayer.ServerBalanceAllTeams();

            // The lobby-mode body is left out of balancing and gets no team.
            Assert.False(lobby.HasAssignedTeam);
            Assert.Equal((ArenaTeam.Red, 0), (a.Team, a.SpawnSlot));
            Assert.Equal((ArenaTeam.Blue, 0), (b.Team, b.SpawnSlot));
            // With Red and Blue at one each, c lands on Red in slot 1, and the second pass leaves
            // a and b where they were.
            Assert.Equal((ArenaTeam.Red, 1), (c.Team, c.SpawnSlot));
        }

        static void StartLocalParty()
        {
            SceneManager.LoadScene("MainMenu");
            // One frame so the scene load completes before its bootstrap is looked up.
            Engine.Tick();
            // The session is marked active before the bootstrap starts hosting.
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
            // Each argument is how long ago a leave happened; it is turned into a timestamp
            // counted back from now.
            int Minutes(params long[] ago) => PlayerProgressStore.LeaverPenaltyMinutesFor(ago.Select(a => now - a).ToList(), now);
            // No recent leaves gives 5 minutes, one gives 15, two 30, three 60, and a fourth stays
            // at 60.
            Assert.Equal(new[] { 5, 15, 30, 60, 60 }, new[] { Minutes(), Minutes(1), Minutes(1, 2), Minutes(1, 2, 3), Minutes(1, 2, 3, 4) });
            // A leave just older than AbandonMemorySeconds is ignored, giving the same 5 as no
            // leaves.
            Assert.Equal(5, Minutes(PlayerProgressStore.AbandonMemorySeconds + 1));
        }

        [Fact] // job 28: the resume record steamId|lobbyId|expiry
        public void ResumeRecordNeedsSameAccountAndUnexpiredTime()
        {
            // Account 7 matches, and expiry 1010 is after now (1000), so lobby 42 is returned.
            Assert.True(PartyNetworkResilience.TryParseResume("7|42|1010", 7, 1000, out ulong lobby));
            Assert.Equal(42UL, lobby);
            // Expiry equal to now is rejected; it must be strictly later.
            Assert.False(PartyNetworkResilience.TryParseResume("7|42|1000", 7, 1000, out _));
            // The same record is refused for account 8.
            Assert.False(PartyNetworkResilience.TryParseResume("7|42|1010", 8, 1000, out _));
        }

        [Fact] // job 23: the host's start gate takes the party into MainScene; ReturnToMenu brings it back to the lobby
        public void StartGateLoadsTheArenaAndReturnToMenuRebuildsTheLobby()
        {
            StartLocalParty();
            PartyGameManager.StartCustomGame();
            Assert.True(PartySplashScreen.IsMatchTransition);
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainScene", 10));
            // In the arena the owner's body is no longer in party-lobby mode.
            Assert.True(Engine.RunUntil(() => NetworkPlayer.ActivePlayers.Any(p => p.IsOwner && !p.IsPartyLobbyMode), 5));
            Assert.True(PartySession.MatchStarted);

            PartyGameManager.ReturnToMenu();
            // Back in the menu a new local party body must appear before the lobby counts as
            // rebuilt.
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
            // Two lobby bodies: the host's and Bob's.
            Assert.Equal(2, NetworkPlayer.ActivePlayers.Count(p => p.IsPartyLobbyMode));
            NetworkPlayer bobBody = bob.FirstObject.GetComponent<NetworkPlayer>();
            bobBody.Cmd_SetSteamIdentity("Bob", 76561198000000009); // the server keeps the id it knows the connection by
            Assert.Equal(("Bob", 76561198000000002UL), (bobBody.DisplayName, bobBody.SteamIdValue));
            PartyPartyActions.KickMember(bobBody);
            // Kicking closes Bob's connection.
            Assert.False(bob.IsActive);

            NetworkConnection carol = InstanceFinder.ServerManager.ConnectSimulatedRemoteClient("76561198000000003");
            Assert.True(Engine.RunUntil(() => carol.FirstObject != null, 5));
            // Applying a ban list containing Carol's id disconnects her at once.
            Unity.FPS.Party.Backend.MatchBanEnforcement.Apply(new[] { "76561198000000003" });
            Assert.False(carol.IsActive);
            NetworkConnection again = InstanceFinder.ServerManager.ConnectSimulatedRemoteClient("76561198000000003");
            // The reconnect with the same id is given half a second to be refused, leaving only
            // the host's body.
            Engine.RunFor(0.5f);
            Assert.False(again.IsActive);
            Assert.Single(NetworkPlayer.ActivePlayers);
            Assert.Empty(Engine.Exceptions);
        }

        public override void Dispose()
        {
            // Cleared so the next test does not boot already signed in as this test's user.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", null);
            base.Dispose();
        }

        static void SignIn(string user)
        {
            // The variable is set before Init so SteamClient starts as this user.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", user);
            SteamClient.Init(SteamLobby.SteamAppId);
        }

        // The program's start with Alice signed in to Steam: the menu builds a Steam lobby with a Fishy host.
        static PartyMainMenu BootSteamParty()
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "Alice:76561198000000001");
            typeof(SteamProfilePersistence).GetField("s_HydratedAfterSteam", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, false); // hydration (progress load) runs once per program run; each test is a fresh run
            Engine.Boot(new string[0]);
            // Waits for both the local party body and a valid Steam lobby.
            Assert.True(Engine.RunUntil(() => NetworkPlayer.LocalPartyPlayer != null && SteamLobby.CurrentLobby.Id.IsValid, 5));
            return UnityEngine.Object.FindFirstObjectByType<PartyMainMenu>();
        }

        static NetworkConnection JoinRemote(string steamId)
        {
            NetworkConnection connection = InstanceFinder.ServerManager.ConnectSimulatedRemoteClient(steamId);
            // The connection's first object is its spawned body, so a non-null value means the
            // join is done.
            Assert.True(Engine.RunUntil(() => connection.FirstObject != null, 5));
            return connection;
        }

        /// <summary>
        /// Null when no popup is open, so assertions can compare titles directly.
        /// </summary>
        static string PopupTitle() => PopupManager.IsOpen ? PopupText("Title") : null;

        static string PopupText(string path) => PopupManager.Instance.transform.Find("Popup/" + path).GetComponent<TMP_Text>().text;

        /// <summary>
        /// Same as Press in the menu tests: invokes onClick with no null guard on the path.
        /// </summary>
        static void Click(string path) => GameObject.Find(path).GetComponent<Button>().onClick.Invoke();

        static void Search(PartyMainMenu menu, string mode)
        {
            // Opens the playlist picker, chooses the mode button by its name, then confirms the
            // search.
            menu.SearchForGame();
            Click("Menu Canvas/PlaylistPicker/Content/SELECT MODE/" + mode);
            Click("Menu Canvas/PlaylistPicker/Actions/SEARCH FOR GAME");
        }

        [Fact] // job 20: the picker's 2V2 search advertises the queue on the Steam lobby; cancel takes it down; a fill that fails searches on; strangers are dissolved
        public void SearchFor2v2AdvertisesTheQueueOnTheLobbyAndCancelClearsIt()
        {
            PartyMainMenu menu = BootSteamParty();
            Search(menu, "2V2");
            Assert.Equal("SEARCHING 2V2", GameObject.Find("Menu Canvas/PartyMenu/SearchingStatus/Label").GetComponent<TMP_Text>().text);
            // Searching writes Queue "matchmaking" and Mode "2" into the lobby's data.
            Assert.Equal(("matchmaking", "2"), (SteamLobby.CurrentLobby.GetData("Queue"), SteamLobby.CurrentLobby.GetData("Mode")));
            Engine.RunFor(2f);
            Assert.True(PartyMatchmaking.IsSearching); // a lone host keeps searching

            menu.CancelSearch();
            Assert.False(PartyMatchmaking.IsSearching);
            // Cancel removes the status from the active hierarchy and resets both keys to "0".
            Assert.Null(GameObject.Find("Menu Canvas/PartyMenu/SearchingStatus"));
            Assert.Equal(("0", "0"), (SteamLobby.CurrentLobby.GetData("Queue"), SteamLobby.CurrentLobby.GetData("Mode")));

            // The 1V1 lobby fills, but Bob never connects and leaves: it searches again, and cancel lifts the splash.
            Search(menu, "1V1");
            // Kept as a copy because CurrentLobby changes later in the test.
            Steamworks.Data.Lobby lobby = SteamLobby.CurrentLobby;
            AsSteamUser("Bob:76561198000000002", () => lobby.Join());
            // Bob's join fills the 1V1 lobby and starts the match transition.
            Assert.True(Engine.RunUntil(() => PartySplashScreen.IsMatchTransition, 3));
            AsSteamUser("Bob:76561198000000002", () => lobby.Leave());
            Engine.RunFor(20f);
            // After Bob leaves, the lobby goes back to searching: Queue stays "matchmaking" while
            // MmMatch and MatchGate are reset to "0".
            Assert.Equal(("matchmaking", "0", "0"), (lobby.GetData("Queue"), lobby.GetData("MmMatch"), lobby.GetData("MatchGate")));
            menu.CancelSearch();
            Assert.True(Engine.RunUntil(() => !PartySplashScreen.IsMatchTransition, 5));

            // Leftover strangers in the lobby: after the dissolve the configured backend search runs.
            AsSteamUser("Bob:76561198000000002", () => lobby.Join());
            AsSteamUser("Carol:76561198000000003", () => lobby.Join());
            PitchFireBackendService.Instance.Configuration.UsePlayFabMatchmaking = true;
            Search(menu, "1V1");
            // With backend matchmaking on, the search moves Alice to a new lobby and waits for an
            // allocated match.
            Assert.True(Engine.RunUntil(() => SteamLobby.CurrentLobby.Id != lobby.Id && PartyMatchmaking.Instance.AwaitingAllocatedMatch, 10));
            // The new lobby is not advertised in the Steam queue.
            Assert.NotEqual("matchmaking", SteamLobby.CurrentLobby.GetData("Queue"));
            menu.CancelSearch();
            PitchFireBackendService.Instance.Configuration.UsePlayFabMatchmaking = false;
            Assert.Empty(Engine.Exceptions);
        }

        // Another Steam user of this process does one thing, then Alice is signed in again.
        static void AsSteamUser(string user, Action action)
        {
            // Each sign-in follows a shutdown because SteamClient runs one user at a time; Alice
            // is restored even when the action changes lobby state.
            SteamClient.Shutdown();
            SignIn(user);
            action();
            SteamClient.Shutdown();
            SignIn("Alice:76561198000000001");
        }

        [Fact] // job 20: a party larger than the playlist, a leaver lock and a party client are refused
        public void SearchIsRefusedForALargePartyALeaverLockAndANonHost()
        {
            PartyMainMenu menu = BootSteamParty();
            // One remote joins, making a party of two, larger than 1V1 allows.
            JoinRemote("76561198000000002");
            Search(menu, "1V1");
            Assert.Equal("PARTY TOO LARGE", PopupTitle());

            // A first penalty gives the bottom step of the ladder, 5 minutes.
            Assert.Equal(5, PlayerProgressStore.ApplyLeaverPenalty());
            Search(menu, "2V2");
            Assert.Equal("MATCHMAKING LOCKED", PopupTitle());
            // Closed so the next PopupTitle reads the popup from the next search, not this one.
            PopupManager.Popup_Close();
            PitchFireBackendService.Instance.Configuration.UsePlayFabMatchmaking = true; // the backend search is locked too
            Search(menu, "2V2");
            Assert.Equal("MATCHMAKING LOCKED", PopupTitle());
            Assert.False(PartyMatchmaking.IsSearching);
            PitchFireBackendService.Instance.Configuration.UsePlayFabMatchmaking = false;

            // The same process becomes Bob, who enters Alice's lobby as a party client.
            Steamworks.Data.Lobby lobby = SteamLobby.CurrentLobby;
            SteamClient.Shutdown();
            SteamLobby.LeaveLobby();
            SignIn("Bob:76561198000000002");
            SteamLobby.Singleton.AcceptLobbyInvite(lobby);
            // Waits until Bob's current lobby is Alice's.
            Assert.True(Engine.RunUntil(() => SteamLobby.CurrentLobby.Id == lobby.Id, 2));
            Search(menu, "2V2");
            Assert.Equal("HOST ONLY", PopupTitle());
            Assert.False(PartyMatchmaking.IsSearching);
        }

        [Fact] // job 5: a lobby member who is not its host cannot kick
        public void KickByANonHostMemberShowsHostOnlyAndKeepsTheMember()
        {
            BootSteamParty();
            NetworkConnection carol = JoinRemote("76561198000000003");
            SteamClient.Shutdown(); // the same process becomes Bob, a member of Alice's lobby
            SignIn("Bob:76561198000000002");
            // Bob joins Alice's lobby as a plain member, not its host.
            Assert.Equal(RoomEnter.Success, SteamLobby.CurrentLobby.Join().Result);
            PartyPartyActions.KickMember(carol.FirstObject.GetComponent<NetworkPlayer>());
            Assert.Equal("HOST ONLY", PopupTitle());
            // The refused kick leaves Carol's connection open.
            Assert.True(carol.IsActive);
        }

        [Fact] // job 28: a match with another human keeps the resume record; losing the host shows DISCONNECTED, then RECONNECT FAILED
        public void HostLossInAMatchShowsDisconnectedAfterTheResumeRecordWasKept()
        {
            BootSteamParty();
            // A second human makes the match one whose resume record is kept.
            JoinRemote("76561198000000002");
            PartyGameManager.StartCustomGame();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainScene"
                && NetworkPlayer.ActivePlayers.Count(p => !p.IsPartyLobbyMode) == 2, 10));
            Engine.RunFor(16f); // the record is refreshed every 15 s
            Assert.True(PartyNetworkResilience.TryParseResume(PlayerPrefs.GetString("PitchFire.PendingMatch"),
                SteamClient.SteamId.Value, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out ulong lobby));
            Assert.Equal(SteamLobby.CurrentLobby.Id.Value, lobby);

            // Stopping the server drops the connection, which shows DISCONNECTED at once.
            InstanceFinder.ServerManager.StopConnection(true);
            Assert.Equal("DISCONNECTED", PopupTitle());
            // Once the reconnect timeout has passed with no host, the popup becomes RECONNECT
            // FAILED.
            Engine.RunFor(PartyNetworkResilience.ReconnectTimeoutSeconds + 1f);
            Assert.Equal("RECONNECT FAILED", PopupTitle());
            Click("PopupManager/Popup/NoButton"); // MAIN MENU
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu" && NetworkPlayer.LocalPartyPlayer != null, 5));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact] // job 28: on restart a live record offers the match; its lobby is gone, so RECONNECT ends in MATCH UNAVAILABLE
        public void ResumeRecordOffersTheMatchAndAGoneLobbyEndsUnavailable()
        {
            // The record uses the account that BootSteamParty signs in, which TryParseResume
            // requires, and an expiry 100 s ahead so it is still live at boot.
            PlayerPrefs.SetString("PitchFire.PendingMatch", $"76561198000000001|109775240917155999|{DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 100}");
            BootSteamParty();
            Assert.True(Engine.RunUntil(() => PopupTitle() == "MATCH STILL IN PROGRESS", 5));
            Assert.Equal(("RECONNECT", "ABANDON MATCH"), (PopupText("YesButton/Label"), PopupText("NoButton/Label")));
            // YES is RECONNECT.
            Click("PopupManager/Popup/YesButton");
            Assert.Equal("DISCONNECTED", PopupTitle());
            Engine.RunFor(PartyNetworkResilience.ReconnectTimeoutSeconds + 1f);
            Assert.Equal("MATCH UNAVAILABLE", PopupTitle());

            Click("PopupManager/Popup/NoButton"); // ABANDON MATCH
            // Abandoning deletes the stored record, so the next start offers nothing.
            Assert.False(PlayerPrefs.HasKey("PitchFire.PendingMatch"));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
