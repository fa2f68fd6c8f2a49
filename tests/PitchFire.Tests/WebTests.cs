/*
 * Integration tests that boot the game against a locally started AdminApiServer and check its
 * player-facing web features end to end: staff messages, player and bug reports, news rows, the
 * debug menu's staff gate, spectating, admin pairing codes, heartbeat bans and replay upload. Most
 * tests first call BootSignedIn, which sets a Steam user through an environment variable, creates
 * that user's PlayFab account, boots the engine and waits for authentication with the
 * administration origin aimed at the server. The server starts lazily on first access to Server,
 * so any edit to m_Settings must come before that. Coroutine clients are driven through Run,
 * private fields are read by reflection, and Dispose clears the static and environment state the
 * tests change.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using PitchFire.AdminApi;
using PlayFab;
using Steamworks;
using TMPro;
using Unity.FPS.Gameplay;
using Unity.FPS.Party;
using Unity.FPS.Party.Backend;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace PitchFire.Tests
{
    // The game's web servers (the stand-in admin API and website): staff messages, reports, bug reports,
    // match administration, spectating, news and the debug menu's staff gate.
    public class WebTests : TestGame
    {
        /// <summary>
        /// Steam id of the signed-in user. BootSignedIn registers it, and the ban test adds its
        /// string form to the banned list so the host is kicked as well.
        /// </summary>
        const ulong SteamUser = 76561190000000001;
        /// <summary>
        /// Tests such as the bug-report and pairing ones change this before the first access to
        /// Server, because that access passes it to AdminApiServer.Start.
        /// </summary>
        readonly AdminApiSettings m_Settings = new AdminApiSettings();
        AdminApiServer m_Server;
        PitchFireBackendService m_Backend;
        /// <summary>
        /// PlayFab id created for SteamUser. Staff messages, the acknowledgement key and the staff
        /// list are all keyed by it.
        /// </summary>
        string m_PlayFabId;

        public WebTests()
        {
            // Reset here and again at the end of Dispose, so accounts made by another test are not
            // visible.
            PlayFabStandInBackend.Reset();
        }

        public override void Dispose()
        {
            // Null when a test never touched Server, which the null-conditional call allows for.
            m_Server?.Dispose();
            PartySession.EndMatch();
            PartySession.StartedFromMatchmaking = PartySession.ReturningToMenu = false;
            // Clears the feed's private static cache, so the next feed does not reuse rows cached
            // by an earlier test.
            typeof(MenuNewsFeed).GetField("s_Cached", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", null);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_FRIENDS", null);
            base.Dispose();
            PlayFabStandInBackend.Reset();
        }

        /// <summary>
        /// Starts the server on first use and reuses it for the rest of the test.
        /// </summary>
        AdminApiServer Server => m_Server ??= AdminApiServer.Start(m_Settings);

        // The game booted with a signed-in Steam user and its PlayFab session, the admin origin pointed at the server.
        void BootSignedIn(string origin = null)
        {
            // Set before SteamClient.Init and Engine.Boot, in the form name:id, so the boot sees
            // this user.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "Alice:" + SteamUser);
            SteamClient.Init(480);
            // The account is created before the boot so the game's login can find it.
            m_PlayFabId = PlayFabStandInBackend.EnsureSteamAccount("PITCHFIRE", SteamUser);
            Engine.Boot(new string[0]);
            m_Backend = PitchFireBackendService.Instance;
            // Set after Boot, because the service instance is only read once Boot has run; a
            // caller can pass another origin, as the pairing test does with an http one.
            m_Backend.Configuration.AdministrationOrigin = origin ?? Server.Origin;
            Assert.True(Engine.RunUntil(() => m_Backend.IsAuthenticated, 100));
        }

        // Runs one of the game's coroutines to its end and returns what it reported.
        static (bool Ok, string Message) Run(Func<Action<bool, string>, IEnumerator> routine)
        {
            (bool, string)? result = null;
            // StartCoroutine needs a MonoBehaviour, so an Image on a new GameObject hosts the
            // routine. The callback stores its pair, and a non-null result ends the wait.
            new GameObject("Runner").AddComponent<Image>().StartCoroutine(routine((ok, message) => result = (ok, message)));
            // Fails the test if the routine never calls back within the limit.
            Assert.True(Engine.RunUntil(() => result != null, 30));
            return result.Value;
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// GetValue call throw.
        /// </summary>
        static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// GameObject.Find takes the full hierarchy path, so a renamed parent breaks these lookups.
        /// </summary>
        static string Text(string path) => GameObject.Find(path).GetComponent<TMP_Text>().text;

        [Fact]
        public void StaffMessageIsShownAndOnceAcknowledgedDoesNotComeBack()
        {
            BootSignedIn();
            string id = Server.State.QueueMessage(m_PlayFabId, "Moderator Kim", "Please keep the chat friendly.");

            Assert.True(Engine.RunUntil(() => GameObject.Find("StaffMessages/Window") != null, 20));
            // The sender name is shown upper-cased in the title, for example "Moderator Kim"
            // becomes "MESSAGE FROM MODERATOR KIM".
            Assert.Equal("MESSAGE FROM MODERATOR KIM", Text("StaffMessages/Window/Title"));
            Assert.Equal("Please keep the chat friendly.", Text("StaffMessages/Window/Body"));
            GameObject.Find("StaffMessages/Window/OK").GetComponent<Button>().onClick.Invoke();
            // The server records an acknowledgement as playFabId|messageId. State is locked while
            // it is read.
            Assert.True(Engine.RunUntil(() => { lock (Server.State) return Server.State.Acknowledged.Contains(m_PlayFabId + "|" + id); }, 20));
            // Runs 61 more seconds of game time, then checks that the acknowledged message's
            // window has not come back.
            Engine.RunFor(61f);

            Assert.Null(GameObject.Find("StaffMessages/Window"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ReportIsSentOnceThenRefusedForTheSameMatch()
        {
            BootSignedIn();
            // Both submissions use the same player, reason and match "S1#1".
            IEnumerator Report(Action<bool, string> done) => PlayerReportClient.Submit(76561198000000002, "Alex", "toxic", "insults", "S1#1", done);

            Assert.Equal((true, "Report sent. Thank you."), Run(Report));
            // The repeat still reports success, but with a different message, and the server keeps
            // only one report.
            Assert.Equal((true, "You already reported this player for this match."), Run(Report));
            Assert.Single(Server.State.Reports);
            Assert.Equal("toxic", Server.State.Reports[0]["reason"].ToString());
        }

        [Fact]
        public void ReportNeedsAnHttpsOriginAndASession()
        {
            // Booted without BootSignedIn, so there is no online session.
            Engine.Boot(new string[0]);
            // An empty origin, and then an http origin, both give the not-configured message
            // before any session check.
            PitchFireBackendService.Instance.Configuration.AdministrationOrigin = "";
            IEnumerator Report(Action<bool, string> done) => PlayerReportClient.Submit(76561198000000002, "Alex", "afk", "", "S1#1", done);
            Assert.Equal((false, "Reporting is not configured."), Run(Report));
            PitchFireBackendService.Instance.Configuration.AdministrationOrigin = Server.Origin.Replace("https:", "http:");
            Assert.Equal((false, "Reporting is not configured."), Run(Report));
            PitchFireBackendService.Instance.Configuration.AdministrationOrigin = Server.Origin;
            // With an https origin the remaining refusal is the missing sign-in, and nothing
            // reaches the server.
            Assert.Equal((false, "Sign in to PitchFire online to send reports."), Run(Report));
            Assert.Empty(Server.State.Reports);
        }

        [Fact]
        public void BugReportReturnsTheServerIdThenTheRateLimitMessage()
        {
            // One bug report per hour, so the second submission is refused.
            m_Settings.BugReportsPerHour = 1;
            BootSignedIn();
            // This warning is expected to appear in the report's "log" field.
            Debug.LogWarning("[Party] Ball desynced");
            IEnumerator Bug(Action<bool, string> done) => BugReportClient.Submit("network", "Lag", "The ball jumps.", done);

            Assert.Equal((true, "Bug report sent. Thank you!"), Run(Bug));
            Assert.Equal("network", Server.State.Bugs[0]["category"].ToString());
            Assert.Contains("Ball desynced", Server.State.Bugs[0]["log"].ToString());
            Assert.StartsWith("BUG-", Server.State.Bugs[0]["id"].ToString());
            Assert.Equal((false, "Too many reports this hour. Try again later."), Run(Bug));
        }

        [Fact]
        public void NewsRowsComeFromTheSiteAndOpenTheirPage()
        {
            Engine.Boot(new string[0]);
            var feed = UnityEngine.Object.FindFirstObjectByType<MenuNewsFeed>();
            // The object is turned off while the private _site field is changed and then turned
            // back on, so the feed starts again with the server's origin.
            feed.gameObject.SetActive(false);
            typeof(MenuNewsFeed).GetField("_site", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(feed, Server.Origin);
            feed.gameObject.SetActive(true);

            // Each row is named "News " plus the item id.
            Assert.True(Engine.RunUntil(() => GameObject.Find("Menu Canvas/NewsFeed/Rows/News season-1") != null, 20));
            Assert.Equal("Welcome to PitchFire", Text("Menu Canvas/NewsFeed/Rows/News welcome/Title"));
            Assert.StartsWith("PINNED  ·  ", Text("Menu Canvas/NewsFeed/Rows/News welcome/Meta"));
            // Set before the clicks so the leaderboard link is built from the server's origin.
            PitchFireBackendService.Instance.Configuration.AdministrationOrigin = Server.Origin;
            string printed = Printed(() =>
            {
                GameObject.Find("Menu Canvas/NewsFeed/Rows/News season-1").GetComponent<Button>().onClick.Invoke();
                GameObject.Find("Menu Canvas/NewsFeed/Leaderboard").GetComponent<Button>().onClick.Invoke();
            });
            // Server.Origin ends with a slash (see the admin.html check below), so it is trimmed
            // before building the expected links.
            Assert.Contains("[OpenURL] " + Server.Origin.TrimEnd('/') + "/news?id=season-1", printed);
            Assert.Contains("[OpenURL] " + Server.Origin.TrimEnd('/') + "/leaderboard", printed);
        }

        [Fact]
        public void DebugMenuOpensOnlyForTheStaffRoleTheServerNames()
        {
            BootSignedIn();
            var menu = UnityEngine.Object.FindFirstObjectByType<PitchFireDebugMenu>();
            // The first press, before the id is on the staff list, only sets the notice and leaves
            // the menu closed.
            Keyboard.current.Press(Key.F12);
            Assert.True(Engine.RunUntil(() => (string)Field(menu, "m_Notice") == "The debug menu is for PitchFire staff.", 20));
            Assert.False((bool)Field(menu, "m_Open"));
            // Released and ticked so that the next press counts as a new press.
            Keyboard.current.Release(Key.F12);
            Engine.Tick();

            // Once the id is on the server's staff list, the server names the role "admin" and the
            // menu opens.
            Server.State.StaffPlayFabIds.Add(m_PlayFabId);
            Keyboard.current.Press(Key.F12);
            Assert.True(Engine.RunUntil(() => (bool)Field(menu, "m_Open"), 20));
            Assert.Equal("admin", Field(menu, "m_StaffRole"));
        }

        [Fact]
        public void SpectatingAFriendWhoseMatchIsNotRegisteredShowsSpectateUnavailable()
        {
            // Bob's entry carries the game and watch keys, so CanWatch passes, but the server has
            // no match registered for session S9.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_FRIENDS",
                "Bob:76561198000000009:pitchfire_game=1:pitchfire_watch_session=S9:pitchfire_watch_host=76561198000000009");
            BootSignedIn();
            Friend bob = SteamFriends.GetFriends().Single();
            Assert.True(CustomMatchSpectator.CanWatch(bob));

            CustomMatchSpectator.Watch(bob);
            Assert.True(Engine.RunUntil(() => PopupManager.IsOpen, 20));
            Transform popup = PopupManager.Instance.transform.Find("Popup");
            Assert.Equal("SPECTATE UNAVAILABLE", popup.Find("Title").GetComponent<TMP_Text>().text);
            Assert.StartsWith("Your friend's match is not currently registered.", popup.Find("Message").GetComponent<TMP_Text>().text);
        }
        [Fact]
        public void AdminPanelPairingCodeNeedsAnHttpsOriginAndExpires()
        {
            // Pairing codes expire after 2 seconds.
            m_Settings.PairCodeSeconds = 2;
            BootSignedIn(Server.Origin.Replace("https:", "http:"));
            var administration = UnityEngine.Object.FindFirstObjectByType<MatchAdministrationClient>();
            // Calls the client's private Post with the "pair" action and an empty JSON body.
            IEnumerator Pair() => (IEnumerator)typeof(MatchAdministrationClient).GetMethod("Post", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(administration, new object[] { "pair", "{}", true });
            administration.StartCoroutine(Pair());
            // One tick is enough for the http origin to be refused, without any request to the
            // server.
            Engine.Tick();
            Assert.Equal("Administration endpoint is not configured.", Field(administration, "status"));

            m_Backend.Configuration.AdministrationOrigin = Server.Origin;
            string printed = Printed(() =>
            {
                administration.StartCoroutine(Pair());
                Assert.True(Engine.RunUntil(() => ((string)Field(administration, "code")).Length > 0, 20));
            });
            // The code is copied to the clipboard, it is the only code the server issued, and
            // admin.html is opened on the origin.
            Assert.Equal(Server.State.PairCodes.Single(), GUIUtility.systemCopyBuffer);
            Assert.Contains("[OpenURL] " + Server.Origin + "admin.html", printed);
            // Just past the 2-second expiry, the client clears its code.
            Engine.RunFor(2.1f);
            Assert.Equal("", Field(administration, "code"));
        }

        [Fact]
        public void HeartbeatBansKickTheBannedAndTheKickedSeeAccountBanned()
        {
            PartySession.StartedFromMatchmaking = PartySession.ReturningToMenu = false;
            BootSignedIn();
            // Both the remote player and the host are banned.
            Server.State.BannedSteamIds.Add("76561198000000002");
            Server.State.BannedSteamIds.Add(SteamUser.ToString());
            PartySession.MarkMatchStarted();
            var manager = FishNet.InstanceFinder.NetworkManager;
            Assert.True(manager.ServerManager.StartConnection());
            Assert.True(manager.ClientManager.StartConnection());
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainScene");
            // A simulated remote client with the banned id joins the host.
            var remote = manager.ServerManager.ConnectSimulatedRemoteClient("76561198000000002");
            Engine.RunFor(1f);
            FootballGameManager.Instance?.ServerBeginOpeningKickoff(); // absent when the first heartbeat has already kicked the host

            Assert.True(Engine.RunUntil(() => PopupManager.IsOpen, 60));
            // The match was registered once; then the remote is disconnected, the host returns to
            // MainMenu and sees the ban popup.
            Assert.Single(Server.State.Matches);
            Assert.False(remote.IsActive);
            Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Equal("ACCOUNT BANNED", PopupManager.Instance.transform.Find("Popup/Title").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void TheHostUploadsReplayChunksDuringTheMatchAndAFinalOneWhenItEnds()
        {
            BootSignedIn();
            // An 8-second match with golden goal off, so it ends on time and triggers the final
            // chunk.
            CustomMatchSettings.SetMatchDurationSeconds(8);
            CustomMatchSettings.SetGoldenGoal(false);
            var manager = FishNet.InstanceFinder.NetworkManager;
            Assert.True(manager.ServerManager.StartConnection());
            Assert.True(manager.ClientManager.StartConnection());
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainScene");
            Engine.RunFor(1f);
            FootballGameManager.Instance.ServerBeginOpeningKickoff();

            // Waits for a chunk flagged final, reading under a lock on State.
            Assert.True(Engine.RunUntil(() => { lock (Server.State) return Server.State.ReplayChunks.Any(c => c["final"].GetValue<bool>()); }, 30));
            // Three chunks, numbered 0 to 2, with the last one flagged final.
            Assert.Equal(new[] { 0, 1, 2 }, Server.State.ReplayChunks.Select(c => c["seq"].GetValue<int>()));
            // Every chunk carries the current match identity.
            Assert.All(Server.State.ReplayChunks, c => Assert.Equal(MatchIdentity.Current, c["matchId"].GetValue<string>()));
            Assert.StartsWith("0 ball:0.00,1.00,0.00", Server.State.ReplayChunks[0]["data"].GetValue<string>());
        }
    }
}
