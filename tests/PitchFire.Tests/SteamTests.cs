/*
 * Tests the Steam features against a SteamClient whose signed-in user and friend list come from
 * environment variables. SignIn sets the user and then calls Init, and the constructor and Dispose
 * clear those variables. Progress JSON is built by hand so tests can set which copy, local or
 * cloud, is newer by SavedAtUtcTicks. The tests cover cloud merge and write-back, rich presence
 * through menu, party, match and quit, the nameplate and player card, sign-out behaviour, and an
 * invite passed between two users in one process.
 */
using System;
using System.IO;
using System.Linq;
using Steamworks;
using TMPro;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.Party;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PitchFire.Tests
{
    // Steam-facing jobs: cloud saves, rich presence, the player card, the friends sidebar and the invite banner.
    public class SteamTests : TestGame
    {
        /// <summary>
        /// The two user ids, used in sign-in strings, the cloud folder path and the lobby member
        /// checks.
        /// </summary>
        const ulong AliceId = 76561198000000001, BobId = 76561198000000002;

        public SteamTests()
        {
            // Tests start signed out unless they call SignIn.
            SetSteamUser(null);
            Engine.ScenesFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Scenes"); // EngineTests leaves its own folder set
            // Resets a private static by its name as a string, so renaming that field makes
            // GetField return null and this line throw.
            typeof(SteamProfilePersistence).GetField("s_HydratedAfterSteam", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, false); // hydration runs once per program run; each test is a fresh run
        }

        public override void Dispose()
        {
            // Environment variables belong to the whole process and tests run one at a time, so
            // clearing them keeps the next test signed out and without friends.
            SetSteamUser(null);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_FRIENDS", null);
            base.Dispose();
        }

        /// <summary>
        /// Callers pass "Name:Id". Null removes the variable.
        /// </summary>
        static void SetSteamUser(string user) => Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", user);

        static void SignIn(string user)
        {
            SetSteamUser(user);
            // The user is set before Init, the order every test here follows.
            SteamClient.Init(SteamLobby.SteamAppId);
        }

        /// <summary>
        /// savedAt is compared between local and cloud copies to decide which progress wins.
        /// </summary>
        static string Progress(long savedAt, int xp, params string[] cosmetics) => JsonUtility.ToJson(
            new PlayerProgressStore.Data { SavedAtUtcTicks = savedAt, TotalXp = xp, Cosmetics = cosmetics.ToList() });

        static string Text(string path) => GameObject.Find(path).GetComponent<TMP_Text>().text;

        static void Click(string path) => GameObject.Find(path).GetComponent<Button>().onClick.Invoke();

        /// <summary>
        /// Returns null when no popup is open, so a check can tell "no popup" apart from a wrong
        /// title.
        /// </summary>
        static string PopupTitle() => PopupManager.IsOpen
            ? PopupManager.Instance.transform.Find("Popup/Title").GetComponent<TMP_Text>().text : null;

        /// <summary>
        /// Reads the signed-in user's own rich presence value for a key.
        /// </summary>
        static string OwnPresence(string key) => new Friend(SteamClient.SteamId).GetRichPresence(key);

        [Fact]
        public void Job30_SteamHydrationRestoresNewerCloudProgressMergesCosmeticsAndWritesChangesToTheCloud()
        {
            SignIn("Alice:" + AliceId);
            // The local copy is older (100) and the cloud copy newer (200), and each owns a
            // different cosmetic.
            PlayerPrefs.SetString("PitchFire.ProgressJson", Progress(100, 50, "hat"));
            SteamRemoteStorage.FileWrite("pitchfire_progress.json", System.Text.Encoding.UTF8.GetBytes(Progress(200, 900, "boots")));
            SteamRemoteStorage.FileWrite("pitchfire_settings.json", System.Text.Encoding.UTF8.GetBytes("{\"MasterVolume\":0.25}"));

            SteamProfilePersistence.HydrateAfterSteamReady();

            // The newer cloud XP wins, both cosmetics are kept, and the cloud settings file sets
            // MasterVolume.
            Assert.Equal(900, PlayerProgressStore.TotalXp);
            Assert.True(PlayerProgressStore.OwnsCosmetic("hat") && PlayerProgressStore.OwnsCosmetic("boots"));
            Assert.Equal(0.25f, GameSettingsStore.MasterVolume);
            // A later change is written to the cloud file under steam_remote and the user's id in
            // the data folder.
            PlayerProgressStore.AddCoins(25);
            string cloud = File.ReadAllText(Path.Combine(DataPath, "steam_remote", AliceId.ToString(), "pitchfire_progress.json"));
            Assert.Equal(25, JsonUtility.FromJson<PlayerProgressStore.Data>(cloud).Coins);
        }

        [Fact]
        public void LocalProgressNewerThanTheCloudCopyIsKept()
        {
            SignIn("Alice:" + AliceId);
            // The local copy is saved at 300 and the cloud copy at 200, so the local 70 XP
            // survives even though the call prefers cloud.
            PlayerPrefs.SetString("PitchFire.ProgressJson", Progress(300, 70));
            SteamRemoteStorage.FileWrite("pitchfire_progress.json", System.Text.Encoding.UTF8.GetBytes(Progress(200, 900)));

            PlayerProgressStore.ReloadFromCloudPreferringCloud();

            Assert.Equal(70, PlayerProgressStore.TotalXp);
        }

        [Fact]
        public void Job37_PresenceFollowsMenuPartyAndMatchAndIsClearedOnQuit()
        {
            SignIn("Alice:" + AliceId);
            Engine.Boot(new string[0], null);
            // A short run is enough for the main-menu presence after boot.
            Engine.RunFor(0.1f);
            Assert.Equal(("1", "In Main Menu"), (OwnPresence("pitchfire_game"), OwnPresence("pitchfire_activity")));

            new GameObject("SteamLobby").AddComponent<SteamLobby>().CreateLobbyAsync(false, false).Wait();
            // Waits a little over two seconds of engine time before checking the party text with
            // one of six members.
            Engine.RunFor(2.1f);
            Assert.Equal("In Party 1/6", OwnPresence("pitchfire_activity"));

            PartySession.MarkMatchStarted();
            Engine.RunFor(2.1f);
            // No time passes after EndMatch, so the check sees the activity written while the
            // match ran.
            PartySession.EndMatch();
            Assert.Equal("Playing Casual", OwnPresence("pitchfire_activity"));

            // Quitting clears both presence keys while the client is still valid.
            Engine.Shutdown();
            Assert.True(SteamClient.IsValid);
            Assert.Null(OwnPresence("pitchfire_game"));
            Assert.Null(OwnPresence("pitchfire_activity"));
        }

        [Fact]
        public void Job7_SteamPartyHostGetsANameplateWithItsSteamNameOverItsLobbyBody()
        {
            SignIn("Alice:" + AliceId);
            Engine.Boot(new string[0]);
            // createLocalPartyWhenReady spawns the local party player once the lobby exists.
            SteamLobby.Singleton.CreateLobbyAsync(createLocalPartyWhenReady: true, showStartupOptions: false).Wait();
            // RunUntil returns false if the condition is still unmet after 2 seconds.
            Assert.True(Engine.RunUntil(() => NetworkPlayer.LocalPartyPlayer != null, 2f));
            Engine.RunFor(1.5f);

            Transform plate = NetworkPlayer.LocalPartyPlayer.transform.Find("LobbyProfile/Canvas/Profile/ProfileName");
            Assert.Equal("Alice", plate.GetComponent<TMP_Text>().text);
            // The lobby's HostAddress holds the host's id as a decimal string.
            Assert.Equal(AliceId.ToString(), SteamLobby.CurrentLobby.GetData("HostAddress"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Job4_PlayerCardShowsSteamNameLevelXpAndCoins()
        {
            SignIn("Alice:" + AliceId);
            PlayerPrefs.SetString("PitchFire.ProgressJson",
                JsonUtility.ToJson(new PlayerProgressStore.Data { SavedAtUtcTicks = 1, TotalXp = 1234, Coins = 77 }));
            Engine.Boot(new string[0]);
            Engine.RunFor(0.5f);

            // Uses the store's own level maths, so the expected text follows the level curve
            // rather than fixed numbers.
            PlayerProgressStore.GetLevelProgress(1234, out int level, out int xp, out int required);
            Assert.Equal("Alice", Text("PlayerProfile/PlayerName"));
            Assert.Equal($"Level {level}", Text("PlayerProfile/CurrentLevel"));
            Assert.Equal($"{xp} / {required} XP", Text("PlayerProfile/CurrentXP"));
            Assert.Equal("77", Text("PlayerProfile/CurrentCoins"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WithoutSteamTheCardSaysPlayerAndInviteExplainsSteamIsMissing()
        {
            // No SignIn, so Steam stays invalid and there is no lobby.
            Engine.Boot(new string[0]);
            Engine.RunFor(0.5f);

            Assert.False(SteamClient.IsValid);
            Assert.Equal("Player", Text("PlayerProfile/PlayerName"));
            Assert.False(SteamLobby.CurrentLobby.Id.IsValid);
            // Inviting without Steam opens a popup titled STEAM.
            Click("FriendsSidebar/YourPartySection/InviteFriendButton");
            Assert.Equal("STEAM", PopupTitle());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void Job6_InviteNeedsAPartyAndAFriendRowInviteReachesTheFriendsBanner()
        {
            // The friend entry is "Name:Id" followed by presence key=value pairs.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_FRIENDS", $"Bob:{BobId}:pitchfire_game=1:pitchfire_activity=In Party 2/6");
            SignIn("Alice:" + AliceId);
            Engine.Boot(new string[0]);
            // Inviting before a lobby exists shows NO PARTY.
            Click("FriendsSidebar/YourPartySection/InviteFriendButton");
            Assert.Equal("NO PARTY", PopupTitle());
            PopupManager.Popup_Close();

            SteamLobby.Singleton.CreateLobbyAsync(false, false).Wait();
            // Reloading the list picks up the friend's presence as the row status.
            GameObject.Find("FriendsSidebar/Friends").GetComponent<FriendListManager>().ReloadFriendsListAsync().Wait();
            Assert.Equal("In Party 2/6", Text("FriendsSidebar/Friends/Bob/Status"));
            Click("FriendsSidebar/YourPartySection/InviteFriendButton");
            // With a party, the sidebar invite button opens no popup.
            Assert.False(PopupManager.IsOpen);
            Click("FriendsSidebar/Friends/Bob/Invite");
            var aliceLobby = SteamLobby.CurrentLobby;

            // The same process becomes Bob's client: the invite waits for his sign-in.
            SteamClient.Shutdown();
            SteamLobby.LeaveLobby();
            SignIn("Bob:" + BobId);
            // One short run delivers the invite to the banner.
            Engine.RunFor(0.1f);
            Assert.Equal("Alice invited you to their party", Text("InviteBanner/Panel/Message"));
            Click("InviteBanner/Panel/Accept");
            Engine.RunFor(0.2f);
            // Accepting joins the same lobby, and the friend's id shows up among its members.
            Assert.Equal(aliceLobby.Id, SteamLobby.CurrentLobby.Id);
            Assert.Contains(aliceLobby.Members, member => member.Id == BobId);
        }
    }
}
