/*
 * Plays whole football matches in host mode and checks the match HUD, the rules and what is saved
 * afterwards. StartMatch sets the static match settings, runs the game's bootstrap methods by
 * reflection, starts a host, loads MainScene, joins a simulated remote client and plays through
 * the opening kickoff. Named finds or spawns each connection's arena body and gives it a fixed
 * Steam identity, both after start and after a reconnect. Tests move time with Engine ticks and
 * feed keys through Tap or by holding keys. Dispose clears the static session, roster, settings
 * and UI flags, which outlive each test instance.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Michsky.UI.Heat;
using Unity.FPS.Game;
using Unity.FPS.Party.Backend;
using UnityEngine.UI;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using TMPro;
using Unity.FPS.Gameplay;
using Unity.FPS.Party;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Xunit;

namespace PitchFire.Tests
{
    public class MatchTests : TestGame
    {
        /// <summary>
        /// Kept for Named and for reconnecting; StartMatch marks it DontDestroyOnLoad so loading
        /// MainScene does not destroy it.
        /// </summary>
        NetworkManager m_Manager;

        // Host mode in "MainScene": the host "Sam" (red) and a remote "Alex" (blue), empty seats filled by bots when fill is on, kick-off done.
        (NetworkPlayer host, NetworkPlayer remote, NetworkConnection remoteConnection) StartMatch(int durationSeconds = 180, bool ranked = false, int teamSize = 1)
        {
            // The static settings are written before the scene loads so the match picks them up
            // when it starts.
            CustomMatchSettings.SetMatchDurationSeconds(durationSeconds);
            CustomMatchSettings.SetTeamSize(teamSize);
            PartySession.StartedFromMatchmaking = ranked;
            PartySession.MatchmakingTeamSize = teamSize;
            PartySession.MarkMatchStarted();
            // Stores are reloaded so rewards and career stats start from the saved values, not
            // from an earlier test.
            PlayerProgressStore.ReloadLocal();
            PlayerCareerStatsStore.ReloadFromCloudPreferringCloud();
            Boot(typeof(SteamProfilePersistence));
            // The appearance bootstrap is invoked through its "HookPlayerStarts" method rather
            // than the default "Boot" name.
            Boot(typeof(PartyCharacterAppearance), "HookPlayerStarts");
            m_Manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Object.DontDestroyOnLoad(m_Manager.gameObject);
            Assert.True(m_Manager.ServerManager.StartConnection());
            Assert.True(m_Manager.ClientManager.StartConnection());
            SceneManager.LoadScene("MainScene");
            // The remote client joins right after the scene load is requested; the following
            // second lets the scene load and the players spawn.
            NetworkConnection remoteConnection = m_Manager.ServerManager.ConnectSimulatedRemoteClient("76561198000000002");
            Engine.RunFor(1f);
            // Identities are set explicitly so the names and Steam ids on the HUD and roster are
            // the known values asserted later.
            NetworkPlayer host = Named(m_Manager.ClientManager.Connection, "Sam", 76561198000000001);
            NetworkPlayer remote = Named(remoteConnection, "Alex", 76561198000000002);
            // Teams are balanced before kickoff; 3.2 seconds must carry the opening kickoff into
            // Playing, which is asserted next.
            NetworkPlayer.ServerBalanceAllTeams();
            FootballGameManager.Instance.ServerBeginOpeningKickoff();
            Engine.RunFor(3.2f);
            Assert.Equal(FootballGameManager.MatchPhase.Playing, FootballGameManager.Instance.Phase);
            return (host, remote, remoteConnection);
        }

        // The arena body of this connection (PlayerSpawnManager's, else one spawned as it does), with its Steam identity.
        NetworkPlayer Named(NetworkConnection owner, string name, ulong steamId)
        {
            // The arena body: a party-lobby player owned by the same connection is skipped.
            NetworkPlayer player = NetworkPlayer.ActivePlayers.FirstOrDefault(p => p.Owner == owner && !p.IsPartyLobbyMode);
            if (player == null)
            {
                // Cleared so the fallback spawn becomes an arena body rather than a lobby player.
                NetworkPlayer.NextSpawnIsPartyLobby = false;
                NetworkObject nob = m_Manager.GetPooledInstantiated(Resources.Load<GameObject>("Player"), Vector3.zero, Quaternion.identity, true);
                m_Manager.ServerManager.Spawn(nob, owner);
                player = nob.GetComponent<NetworkPlayer>();
            }
            // The identity is restored on whichever body was found, so a reconnected connection
            // gets the same name and id as before.
            player.ServerRestoreIdentity(name, steamId);
            return player;
        }

        // The game's [RuntimeInitializeOnLoadMethod] bootstrap, as the player runs it.
        static void Boot(System.Type type, string method = "Boot") => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

        public override void Dispose()
        {
            // These values are static and outlive the test instance; the two Steam ids forgotten
            // are the ones StartMatch assigns, so the roster's rejoin records do not carry into
            // the next test.
            PartySession.EndMatch();
            PartySession.StartedFromMatchmaking = PartySession.ReturningToMenu = false;
            MatchRosterState.Forget(76561198000000001);
            MatchRosterState.Forget(76561198000000002);
            CustomMatchSettings.ResetStatics();
            MatchUiState.PauseMenuOpen = MatchUiState.ChatOpen = MatchUiState.QuickChatOpen = MatchUiState.ResultsOpen = MatchUiState.ScoreboardOpen = false;
            base.Dispose();
        }

        // A key held for one frame, as the player's "key" command does.
        static void Tap(Key key)
        {
            Keyboard.current.Press(key);
            Engine.Tick();
            Keyboard.current.Release(key);
        }

        /// <summary>
        /// Reads a TMP label by hierarchy path; a missing or inactive object ends in a
        /// NullReferenceException.
        /// </summary>
        static string Text(string path) => GameObject.Find(path).GetComponent<TMP_Text>().text;

        [Fact]
        public void BannerShowsThePauseForADroppedPlayerThenResumesWhenTheyReturn()
        {
            var (host, remote, remoteConnection) = StartMatch();
            ArenaTeam seat = remote.Team;
            // The remote connection drops; after 1.5 seconds play is frozen and the banner waits
            // for the player to return.
            remoteConnection.Disconnect(true);
            Engine.RunFor(1.5f);

            Assert.True(FootballGameManager.Instance.IsPlayFrozen);
            Assert.Equal("MATCH PAUSED", Text("MatchCanvas/ConnectionBanner/Pause/Title"));
            Assert.Equal("Alex disconnected. Waiting 59s for them to return, then they forfeit the match.", Text("MatchCanvas/ConnectionBanner/Pause/Detail"));

            // Reconnects with the same Steam id on a new connection, which is how the roster
            // recognises the returning player.
            NetworkConnection back = m_Manager.ServerManager.ConnectSimulatedRemoteClient("76561198000000002");
            Engine.RunFor(0.2f);
            // Named gives the new connection an arena body and the same identity; the next tick
            // updates the banner.
            NetworkPlayer returned = Named(back, "Alex", 76561198000000002);
            Engine.Tick();
            // On return the banner switches to a three-second resume countdown; 3.1 seconds later
            // the Pause panel is inactive.
            Assert.Equal("RESUMING", Text("MatchCanvas/ConnectionBanner/Pause/Title"));
            Assert.Equal("Play resumes in 3", Text("MatchCanvas/ConnectionBanner/Pause/Detail"));
            Engine.RunFor(3.1f);
            // transform.Find is used because GameObject.Find cannot reach the inactive Pause
            // panel.
            Assert.False(GameObject.Find("MatchCanvas/ConnectionBanner").transform.Find("Pause").gameObject.activeSelf);

            // He is back on his own team, in a connected row; dropping again past the window forfeits his team.
            Assert.Equal((seat, true, true), (returned.Team, returned.HasAssignedTeam, MatchSocialSession.Instance.State.Players.Single(p => p.SteamId == 76561198000000002).Connected));
            // The second drop lasts past the rejoin window plus 4 seconds, so the dropped player's
            // team forfeits and the host's team is named winner.
            back.Disconnect(true);
            Engine.RunFor(MatchRosterState.RejoinWindowSeconds + 4f, 0.25f);
            Assert.Equal(host.Team.ToString().ToUpperInvariant() + " TEAM WINS", Text("MatchCanvas/Scoreboard/Panel/Title"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void In1v1ADroppedPlayerWhoDoesNotReturnInTimeForfeitsTheMatch()
        {
            var (host, _, remoteConnection) = StartMatch();
            remoteConnection.Disconnect(true);
            // The rejoin window plus a 4-second margin passes with no return, ending the 1v1
            // match.
            Engine.RunFor(MatchRosterState.RejoinWindowSeconds + 4f, 0.25f);
            Assert.True(FootballGameManager.Instance.MatchEnded);
            Assert.Equal(host.Team.ToString().ToUpperInvariant() + " TEAM WINS", Text("MatchCanvas/Scoreboard/Panel/Title"));
        }

        [Fact]
        public void In2v2ABotTakesTheSeatOfADroppedPlayerWhoDoesNotReturnInTime()
        {
            // With fill bots off no bot plays at the start, so the single bot found after the
            // window is the replacement.
            CustomMatchSettings.SetFillBots(false);
            var (_, remote, remoteConnection) = StartMatch(teamSize: 2);
            ArenaTeam seat = remote.Team;
            remoteConnection.Disconnect(true);
            Engine.RunFor(MatchRosterState.RejoinWindowSeconds + 1f, 0.25f);
            // The bot takes the dropped player's team, and play is no longer frozen.
            Assert.Equal(seat, NetworkPlayer.ActivePlayers.Single(p => p.IsBot).Team);
            Assert.False(FootballGameManager.Instance.IsPlayFrozen);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void GoalReplayShowsScorerAndWeaponAndEndsWhenEveryoneVotesToSkip()
        {
            var (host, _, remoteConnection) = StartMatch();
            FootballGameManager game = FootballGameManager.Instance;
            GoalReplayDirector replay = Object.FindFirstObjectByType<GoalReplayDirector>();
            // Output printed while the goal is scored and two frames run is kept for the audio cue
            // check below.
            string printed = Printed(() =>
            {
                game.ServerScoreGoal(ArenaTeam.Red, host, "Wrench");
                Engine.Tick();
                Engine.Tick();
            });

            // Slow-motion audio, the transition cue and the replay volume's overrides.
            ReplayPresentationView view = Object.FindFirstObjectByType<ReplayPresentationView>();
            // The replay audio plays slowed to pitch 0.85.
            Assert.Equal(0.85f, view.ReplayAudio.pitch, 0.01f);
            Assert.Contains("[Audio] ReplayView plays TransitionCue (volume 0.40", printed);
            // The replay volume's profile carries a Vignette override at intensity 0.3.
            Assert.True(view.ReplayVolume.profile.TryGet(out Vignette vignette) && vignette.intensity.value == 0.3f);

            // The scorer's rig: his recorded look, presented holding his weapon.
            Assert.True(replay.ScorerPov);
            Transform rig = GameObject.Find("ReplayDirector/ScorerRig").transform;
            // The rig wears the scorer's recorded setup and holds exactly one weapon, a Blaster
            // clone.
            Assert.Equal(host.CharacterSetupJson, rig.GetComponentInChildren<AdvancedPeopleSystem.CharacterCustomization>(true).GetSetupStringData());
            Assert.Equal("Blaster(Clone)", rig.GetComponentsInChildren<WeaponController>().Single().name);

            Assert.Equal("REPLAY  /  Sam", Text("MatchCanvas/ReplayView/Information/Title"));
            Assert.Equal("GOAL   •   WRENCH", Text("MatchCanvas/ReplayView/Information/Detail"));
            // Two human players can vote, so the counter starts at 0/2.
            Assert.Equal("C  CAMERA     SPACE  VOTE TO SKIP   0/2", Text("MatchCanvas/ReplayView/Information/Votes"));

            // The host's Space press counts 1/2; the remote's ReplaySkipVote makes the vote
            // unanimous and the next tick ends the replay and returns to Kickoff.
            Tap(Key.Space);
            Assert.EndsWith("1/2", Text("MatchCanvas/ReplayView/Information/Votes"));
            remoteConnection.SimulateBroadcast(new FootballGameManager.ReplaySkipVote());
            Engine.Tick();

            Assert.Equal(FootballGameManager.MatchPhase.Kickoff, game.Phase);
            Assert.False(replay.IsPlaying);
            Assert.False(replay.ScorerPov);
            // The goal stays on the score after the skipped replay.
            Assert.Equal(1, game.RedScore);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void FinishedMatchNamesTheWinnerAndAllRematchVotesStartTheCountdownToRoundTwo()
        {
            // A 60-second match with one blue goal and no scorer; 75 seconds of simulated time
            // runs past full time.
            var (host, _, remoteConnection) = StartMatch(60);
            FootballGameManager.Instance.ServerScoreGoal(ArenaTeam.Blue, null, "");
            Engine.RunFor(75f, 0.25f);
            MatchSocialSession session = MatchSocialSession.Instance;
            Assert.True(session.State.Ended);
            // Winner 1 goes with blue here, and golden goal below gives 0 for red.
            Assert.Equal((1, 0, 1), (session.State.Winner, session.State.Red, session.State.Blue));

            Assert.Equal("BLUE TEAM WINS", Text("MatchCanvas/Scoreboard/Panel/Title"));
            Assert.Equal("RED   0  :  1   BLUE", Text("MatchCanvas/Scoreboard/Panel/FinalScore"));
            // A custom match, not one from matchmaking, grants no XP, so the total stays 0.
            Assert.Equal("CUSTOM MATCH • NO XP OR STATS", Text("MatchCanvas/Scoreboard/Panel/Progression"));
            Assert.Equal("Sam", Text($"MatchCanvas/Scoreboard/Panel/{host.Team}/Row1/Name"));
            Assert.Equal(0, PlayerProgressStore.TotalXp);

            // The host's rematch vote makes 1 of 2 ready, and the countdown stays 0 until every
            // player is ready.
            GameObject.Find("MatchCanvas/Scoreboard/Panel/Actions/Rematch").GetComponent<Button>().onClick.Invoke();
            Engine.RunFor(0.5f);
            Assert.Equal((1, 2, 0f), (session.State.Ready, session.State.Total, session.State.Countdown));
            Assert.Equal("1/2 Players Ready", Text("MatchCanvas/Scoreboard/Panel/VoteStatus"));
            // The remote's MatchRequest completes the vote; 0.5 seconds into a five-second
            // countdown it lies between 4 and 5, and the label shows 5.
            remoteConnection.SimulateBroadcast(new MatchSocialSession.MatchRequest());
            Engine.RunFor(0.5f);
            Assert.InRange(session.State.Countdown, 4f, 5f);
            Assert.Equal("REMATCH IN 5", Text("MatchCanvas/Scoreboard/Panel/VoteStatus"));

            Engine.RunFor(5f);
            // After the countdown round 2 begins with both scores reset to 0.
            Assert.Equal((2, false, 0, 0), (session.State.Round, session.State.Ended, session.State.Red, session.State.Blue));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TiedMatchWithGoldenGoalPlaysOnUntilTheNextGoal()
        {
            CustomMatchSettings.SetGoldenGoal(true);
            StartMatch(60);
            // One second past full time at 0:0 with golden goal on, the match goes on instead of
            // ending.
            Engine.RunFor(61f, 0.25f);
            FootballGameManager game = FootballGameManager.Instance;
            Assert.True(game.GoldenGoalActive);
            Assert.False(game.MatchEnded);

            // The next goal, red here, ends the match, and Winner is 0 for red.
            game.ServerScoreGoal(ArenaTeam.Red, null, "");
            Engine.RunFor(0.5f);
            Assert.True(game.MatchEnded);
            Assert.Equal(0, MatchSocialSession.Instance.State.Winner);
        }
    
        [Fact]
        public void RankedWinGrantsGoalAndFinishRewardsTheMmrDeltaAndACareerRecord()
        {
            var (host, _, _) = StartMatch(60, ranked: true);
            // Ranked match in which the host scores for his own team and wins 1:0.
            FootballGameManager.Instance.ServerScoreGoal(host.Team, host, "Wrench");
            Engine.RunFor(75f, 0.25f);

            // Against the loss below (50 XP, 10 coins), one goal plus the win adds 100 XP and 25
            // coins; the rating moves 50 either way, 650 after a win and 550 after a loss, from
            // 600.
            Assert.Equal((150, 35), (PlayerProgressStore.TotalXp, PlayerProgressStore.Coins));
            Assert.Equal((650, 50), (PlayerProgressStore.GetRank(1).Rating, PlayerProgressStore.GetRank(1).LastDelta));
            Assert.Equal((1, 1, 1), (PlayerCareerStatsStore.MatchesPlayed, PlayerCareerStatsStore.Wins, PlayerCareerStatsStore.Goals));
            Assert.Equal(host.Team.ToString().ToUpperInvariant() + " TEAM WINS", Text("MatchCanvas/Scoreboard/Panel/Title"));
            Assert.StartsWith("MATCH XP +150 • ", Text("MatchCanvas/Scoreboard/Panel/Progression"));
            Assert.EndsWith("650 MMR (+50)", Text("MatchCanvas/Scoreboard/Panel/Progression"));

            // Two more seconds after the end grant no second reward.
            Engine.RunFor(2f);
            Assert.Equal(150, PlayerProgressStore.TotalXp);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void RankedLossCostsMmrAndGivesOnlyTheFinishReward()
        {
            var (_, remote, _) = StartMatch(60, ranked: true);
            // The remote scores the only goal, so the host loses.
            FootballGameManager.Instance.ServerScoreGoal(remote.Team, remote, "");
            Engine.RunFor(75f, 0.25f);

            Assert.Equal((50, 10), (PlayerProgressStore.TotalXp, PlayerProgressStore.Coins));
            Assert.Equal((550, -50), (PlayerProgressStore.GetRank(1).Rating, PlayerProgressStore.GetRank(1).LastDelta));
        }

        [Fact]
        public void ChatSendsToAllOrOnlyTheTeamAndQuickChatSendsTheCannedLine()
        {
            var (_, _, remoteConnection) = StartMatch();
            Engine.RunFor(0.5f);
            // Enter opens the composer, the text is typed in, and Enter sends it.
            Tap(Key.Enter);
            GameObject.Find("MatchCanvas/Chat/Composer/Input").GetComponent<TMP_InputField>().text = "<b>hello</b>";
            Tap(Key.Enter);
            // The angle brackets are removed, so "<b>hello</b>" arrives as "bhello/b" and renders
            // no bold.
            Assert.EndsWith("[ALL] Sam</color>  bhello/b", Text("MatchCanvas/Chat/Messages"));
            // The all-chat line reaches the remote as one MatchChatMessage.
            Assert.Single(remoteConnection.SimulatedBroadcasts.OfType<MatchChatMessage>());

            // V opens quick chat, T switches its channel to TEAM, and 2 sends the second canned
            // line.
            Tap(Key.V);
            Tap(Key.T);
            Assert.Equal("TEAM  /  T: CHANNEL   V: CLOSE", Text("MatchCanvas/Chat/Quick/Channel"));
            Tap(Key.Digit2);
            Assert.EndsWith("[TEAM] Sam</color>  Nice shot!", Text("MatchCanvas/Chat/Messages"));
            // Still one message at the remote: the team line is not broadcast to the remote, who
            // is on the other team in a 1v1.
            Assert.Single(remoteConnection.SimulatedBroadcasts.OfType<MatchChatMessage>());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ADamagedCloudCareerFallsBackToTheLocalCopyInsteadOfBeingOverwritten()
        {
            // The environment variable is set just for the Init call; finally clears it even if
            // Init throws.
            System.Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "Sam:76561198000000001");
            try { Steamworks.SteamClient.Init(480); }
            finally { System.Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", null); }
            // The local career JSON is valid (5 goals, 3 matches), while the cloud file is cut off
            // mid-key and cannot be parsed.
            PlayerPrefs.SetString("PitchFire.CareerStatsJson", "{\"Goals\":5,\"MatchesPlayed\":3}");
            Steamworks.SteamRemoteStorage.FileWrite(PlayerCareerStatsStore.CloudFileName, System.Text.Encoding.UTF8.GetBytes("{\"Goals\":5,\"Matc"));
            PlayerCareerStatsStore.ReloadFromCloudPreferringCloud();
            // The reload falls back to the local copy, so one more goal gives 6 goals and 3
            // matches.
            PlayerCareerStatsStore.AddIncremental(1, 0, 0);
            Assert.Equal((6, 3), (PlayerCareerStatsStore.Goals, PlayerCareerStatsStore.MatchesPlayed));
            // The cloud file is rewritten from the merged stats, not left damaged or reset.
            Assert.Contains("\"Goals\": 6", System.Text.Encoding.UTF8.GetString(Steamworks.SteamRemoteStorage.FileRead(PlayerCareerStatsStore.CloudFileName)));
        }

        [Fact]
        public void HoldingTabListsBothTeamsWithoutMuteOrReportOnTheOwnRow()
        {
            System.Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "Sam:76561198000000001");
            try { Steamworks.SteamClient.Init(480); }
            finally { System.Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", null); }
            // 2v2, so each team's second row is filled by a bot; Tab is held, never released, for
            // 0.3 seconds.
            var (host, remote, _) = StartMatch(teamSize: 2);
            Keyboard.current.Press(Key.Tab);
            Engine.RunFor(0.3f);

            string own = $"MatchCanvas/Scoreboard/Panel/{host.Team}/Row1", other = $"MatchCanvas/Scoreboard/Panel/{remote.Team}/Row1";
            Assert.Equal(("Sam", "Alex"), (Text(own + "/Name"), Text(other + "/Name")));
            Assert.Equal(("BOT", "BOT"), (Text("MatchCanvas/Scoreboard/Panel/Red/Row2/Status"), Text("MatchCanvas/Scoreboard/Panel/Blue/Row2/Status")));
            // The host's own row has no Mute or Report objects, while the other team's row has
            // both.
            Assert.Null(GameObject.Find(own + "/Mute"));
            Assert.Null(GameObject.Find(own + "/Report"));
            Assert.Equal(("MUTE", "REPORT"), (Text(other + "/Mute/Label"), Text(other + "/Report/Label")));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ADroppedPlayersRowStaysAsDisconnected()
        {
            var (_, remote, remoteConnection) = StartMatch();
            // Tab is held after the drop; during the rejoin window the row keeps its name and
            // shows DISCONNECTED.
            remoteConnection.Disconnect(true);
            Keyboard.current.Press(Key.Tab);
            Engine.RunFor(0.6f);
            Assert.Equal(("Alex", "DISCONNECTED"), (Text($"MatchCanvas/Scoreboard/Panel/{remote.Team}/Row1/Name"), Text($"MatchCanvas/Scoreboard/Panel/{remote.Team}/Row1/Status")));
        }

        [Fact]
        public void MutedPlayersChatIsHidden()
        {
            var (_, remote, remoteConnection) = StartMatch();
            // Mute is keyed by Steam id and object id; the second call below unmutes.
            MatchSocialSession.Instance.ToggleMute(remote.SteamIdValue, remote.ObjectId);
            remoteConnection.SimulateBroadcast(new MatchChatMessage { Text = "spam" });
            Engine.Tick();
            // ?? "" keeps DoesNotContain working when the messages label has no text yet.
            Assert.DoesNotContain("spam", Text("MatchCanvas/Chat/Messages") ?? "");
            MatchSocialSession.Instance.ToggleMute(remote.SteamIdValue, remote.ObjectId);
            remoteConnection.SimulateBroadcast(new MatchChatMessage { Text = "hello" });
            Engine.Tick();
            // Messages from after the unmute show, and the line received while muted is still
            // absent.
            Assert.EndsWith("hello", Text("MatchCanvas/Chat/Messages"));
            Assert.DoesNotContain("spam", Text("MatchCanvas/Chat/Messages"));
        }

        [Fact]
        public void EscapeOpensThePauseMenuWhoseRowsWriteTheStoreAndTheBodyAndLeaveReturnsToTheMenu()
        {
            NetworkPlayer host = StartMatch().host;
            // A row on a hidden panel is still read from the store; a dropdown of another setting keeps its choice.
            Transform settings = GameObject.Find("PauseMenu").transform.Find("Canvas - Pause Menu/Settings");
            // The sensitivity row is hidden and the store set to 3 before the menu opens.
            settings.Find("Camerasensitivity").gameObject.SetActive(false);
            GameSettingsStore.SetLookSensitivity(3f);
            // A copy of the quality row is retitled "Resolution" through its private title field.
            GameObject resolution = Object.Instantiate(settings.Find("Graphicsquality").gameObject, settings);
            typeof(SettingsDescription).GetField("title", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(resolution.GetComponent<SettingsDescription>(), "Resolution");
            var resolutionChoice = resolution.GetComponentInChildren<Michsky.UI.Heat.Dropdown>(true);
            // The chosen index differs from the current quality level, so the menu reloading
            // quality into this dropdown would show up as a change.
            int chosen = resolutionChoice.selectedItemIndex = GameSettingsStore.QualityLevel == 0 ? 1 : 0;
            Tap(Key.Escape);
            Assert.True(MatchUiState.PauseMenuOpen);
            // The hidden row is still filled from the store.
            Assert.Equal(3f, settings.Find("Camerasensitivity/Slider/Slider").GetComponent<Slider>().value, 3);
            Assert.Equal(chosen, resolutionChoice.selectedItemIndex);
            // Shown again so GameObject.Find can reach it below.
            settings.Find("Camerasensitivity").gameObject.SetActive(true);
            Assert.True(GameObject.Find("PauseMenu/Canvas - Pause Menu") != null);

            // Sliders and switches write to the store and, live, to the host's PlayerInputHandler.
            GameObject.Find("PauseMenu/Canvas - Pause Menu/Settings/Mastervolume/Slider/Slider").GetComponent<Slider>().value = 0.4f;
            Assert.Equal(0.4f, GameSettingsStore.MasterVolume, 3);
            GameObject.Find("PauseMenu/Canvas - Pause Menu/Settings/Camerasensitivity/Slider/Slider").GetComponent<Slider>().value = 2.5f;
            GameObject.Find("PauseMenu/Canvas - Pause Menu/Settings/Reverselook/Switch").GetComponent<SwitchManager>().SetOn();
            var input = host.GetComponent<PlayerInputHandler>();
            Assert.Equal((2.5f, true), (input.LookSensitivity, input.InvertYAxis));

            // A second Escape closes the menu.
            Tap(Key.Escape);
            Assert.False(MatchUiState.PauseMenuOpen);

            // Reopens the menu, presses Leave and confirms; the main menu must be active within 5
            // seconds.
            Tap(Key.Escape);
            GameObject.Find("PauseMenu/Canvas - Pause Menu/Leave").GetComponent<ButtonManager>().onClick.Invoke();
            GameObject.Find("PauseMenu/Canvas - Pause Menu/LeaveModal/Confirm").GetComponent<ButtonManager>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 5));
        }

        [Fact]
        public void DebugMenuStaysLockedWithoutAnAdminOrigin()
        {
            // F12 is held with no online sign-in, so the menu stays closed and shows the sign-in
            // notice.
            Boot(typeof(PitchFireDebugMenu));
            Keyboard.current.Press(Key.F12);
            Engine.RunFor(0.5f);
            var menu = Object.FindFirstObjectByType<PitchFireDebugMenu>();
            Assert.False((bool)typeof(PitchFireDebugMenu).GetField("m_Open", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu));
            Assert.Equal("Debug menu: sign in online first (staff only).", typeof(PitchFireDebugMenu).GetField("m_Notice", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu));
        }

        [Fact]
        public void NetworkOverlayShowsTheMatchAndF9SavesTheCombatReport()
        {
            StartMatch();
            Boot(typeof(NetworkDiagnosticsOverlay));
            // F10 opens the overlay; F9 is held for 0.6 seconds to save the combat report.
            Tap(Key.F10);
            Keyboard.current.Press(Key.F9);
            Engine.RunFor(0.6f);
            var overlay = Object.FindFirstObjectByType<NetworkDiagnosticsOverlay>();
            string display = (string)typeof(NetworkDiagnosticsOverlay).GetField("display", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(overlay);
            // The overlay text starts with its header and the current match id.
            Assert.StartsWith("PITCHFIRE / NETWORK   [F10]\n\nMatch ID: " + MatchIdentity.Current, display);
            Assert.Contains("Artificial network delay: OFF", display);
            // Exactly one combat report file is written under the data path.
            string report = Directory.GetFiles(DataPath, "combat-report-*.txt").Single();
            // The report counts the two players of the match.
            Assert.Contains("Combat: 2 players", File.ReadAllText(report));
            Assert.Contains("Saved " + report, display);
        }
    }
}
