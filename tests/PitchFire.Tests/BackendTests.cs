using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.MultiplayerModels;
using Steamworks;
using TMPro;
using Unity.FPS.Party;
using Unity.FPS.Party.Backend;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PitchFire.Tests
{
    // The PlayFab backend: sign-in and profile, leaderboards, friends' profiles, matchmaking and match admission.
    public class BackendTests : TestGame
    {
        const ulong SteamUser = 76561190000000001;
        const string Title = "PITCHFIRE";
        PitchFireBackendService backend;

        /// <summary>
        /// Each test starts from an empty backend and no signed-in Steam user. The environment
        /// variable is process-wide, so a value left set would sign in the next test.
        /// </summary>
        public BackendTests()
        {
            PlayFabStandInBackend.Reset();
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", null);
        }

        public override void Dispose()
        {
            // The Steam user is cleared before the game shuts down. The backend is reset only
            // after base.Dispose, so anything written during teardown is wiped as well.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", null);
            base.Dispose();
            PlayFabStandInBackend.Reset();
        }

        /// <summary>
        /// Fails the test instead of carrying on when the condition is still false once the engine
        /// has run for the given seconds.
        /// </summary>
        static void Wait(Func<bool> condition, float seconds = 100) => Assert.True(Engine.RunUntil(condition, seconds));

        /// <summary>
        /// GetResult rethrows the task's own exception rather than an AggregateException, which
        /// lets Assert.Throws match InvalidOperationException directly.
        /// </summary>
        static T Await<T>(Task<T> task, float seconds = 100)
        {
            Engine.RunUntil(() => task.IsCompleted, seconds);
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// The Steam id, PlayFab id and revision are what the load checks. The XP, rating and goals
        /// give assertions something to compare.
        /// </summary>
        static string Profile(string steamId, string playFabId, long revision) => JsonUtility.ToJson(new BackendProfile
        {
            SteamId = steamId, PlayFabId = playFabId, Revision = revision, TotalXp = 1200,
            Ranks = new[] { new PlayerProgressStore.RankProgress { Rating = 640 }, new PlayerProgressStore.RankProgress(), new PlayerProgressStore.RankProgress() },
            Career = new PlayerCareerStatsStore.Data { Goals = 7 }
        });

        // Boots the game with a signed-in Steam user whose server profile the title server has written.
        string BootSignedIn(long revision = 3)
        {
            // Set before SteamClient.Init, which picks up the signed-in user from it. Without it
            // the boot takes the offline path shown in WithoutSteamLocalPlayRemains.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "Alice:" + SteamUser);
            SteamClient.Init(480);
            string playFabId = PlayFabStandInBackend.EnsureSteamAccount(Title, SteamUser);
            // The profile has to exist before Engine.Boot, because booting signs in and loads it
            // straight away.
            PlayFabStandInBackend.SetReadOnlyData(playFabId, PitchFireBackendService.ProfileKey, Profile(SteamUser.ToString(), playFabId, revision));
            Engine.Boot(new string[0]);
            backend = PitchFireBackendService.Instance;
            Wait(() => backend.Status == BackendStatus.Ready);
            return playFabId;
        }

        [Fact]
        public void SteamUserSignsInLoadsAndPublishesTheProfile()
        {
            string playFabId = BootSignedIn();

            Assert.Equal("Connected — server profile loaded", backend.StatusMessage);
            Assert.Equal(playFabId, backend.PlayFabId);
            Assert.Equal(3, backend.Profile.Revision);
            // The public profile is published after sign-in rather than within it, so it is waited
            // for.
            Wait(() => PlayFabStandInBackend.ReadUserData(playFabId, PitchFireBackendService.PublicProfileKey) != null);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WithoutSteamLocalPlayRemains()
        {
            Engine.Boot(new string[0]);
            Engine.RunFor(2);

            Assert.Equal("Steam offline — local play remains available", PitchFireBackendService.Instance.StatusMessage);
            Assert.False(PitchFireBackendService.Instance.IsAuthenticated);
        }

        [Fact]
        public void ProfileOfAnotherIdentityOrAnOlderRevisionIsRefused()
        {
            string playFabId = BootSignedIn(revision: 5);

            // The loaded revision is 5. Rewriting it as 4 must be refused and must leave the
            // loaded profile at 5.
            PlayFabStandInBackend.SetReadOnlyData(playFabId, PitchFireBackendService.ProfileKey, Profile(SteamUser.ToString(), playFabId, 4));
            Assert.Throws<InvalidOperationException>(() => Await(backend.LoadProfileAsync()));
            Assert.Equal(5, backend.Profile.Revision);

            // A newer revision (6) still fails when it belongs to another Steam id, and this
            // refusal puts the backend into Error.
            PlayFabStandInBackend.SetReadOnlyData(playFabId, PitchFireBackendService.ProfileKey, Profile("76561190000000999", playFabId, 6));
            Assert.Throws<InvalidOperationException>(() => Await(backend.LoadProfileAsync()));
            Assert.Equal(BackendStatus.Error, backend.Status);
        }

        [Fact]
        public void EntityProfileIsReadFromTheFileItsPointerNames()
        {
            BootSignedIn();
            PlayFabMultiplayerInstanceAPI signedIn = backend.MultiplayerApi;
            byte[] json = System.Text.Encoding.UTF8.GetBytes("{\"Goals\":7}");
            string hash = EntityProfileStore.Hash(json);
            // The file name embeds the content hash, and the pointer written next names both that
            // file and the hash.
            PlayFabStandInBackend.SetEntityFile(backend.EntityId, "pf-profile-" + hash + ".json", json); // the title server's writes
            PlayFabStandInBackend.SetEntityObject(backend.EntityId, EntityProfileStore.PointerName,
                JsonUtility.ToJson(new EntityProfileStore.Pointer { File = "pf-profile-" + hash + ".json", Hash = hash, Revision = 1 }));

            var store = new EntityProfileStore(new PlayFab.PlayFabDataInstanceAPI(signedIn.apiSettings, signedIn.authenticationContext), backend.EntityId, CancellationToken.None);
            Assert.Equal("{\"Goals\":7}", Await(store.ReadAsync()).Json);
        }

        [Fact]
        public void LeaderboardPanelShowsRowsPagesAndTheEmptyState()
        {
            // 25 entries scored 100 to 124 land on MMR_1v1 only. The 2v2 board stays empty to
            // reach the empty state.
            for (int i = 0; i < 25; i++)
                PlayFabStandInBackend.SubmitLeaderboardScore("MMR_1v1", "E" + i, 100 + i,
                    "{\"Name\":\"Player " + i + "\",\"RankedGames\":3}");
            BootSignedIn();
            var panel = UnityEngine.Object.FindFirstObjectByType<BackendLeaderboardPanel>(FindObjectsInactive.Include);
            panel.Open();

            Wait(() => panel.Status.text == "Server leaderboard • Page 1");
            Assert.Equal("LEADERBOARDS / MMR 1v1", panel.Heading.text);
            // Highest score first, so the entry scored 124 heads page 1.
            Assert.Equal("Player 24", panel.Rows[0].Name.text);
            Assert.Equal("724", panel.Rows[0].Value.text);
            Assert.True(panel.NextPage.interactable);

            panel.NextPage.onClick.Invoke();
            Wait(() => panel.Status.text == "Server leaderboard • Page 2");
            // With 20 rows per page, page 2 starts at position 21. It holds the last 5 of 25
            // entries, so the sixth row slot is hidden.
            Assert.Equal("21", panel.Rows[0].Position.text);
            Assert.False(panel.Rows[5].Root.activeSelf);

            panel.NextStatistic.onClick.Invoke();
            Wait(() => panel.Status.text == "No server-verified scores yet.");
            Assert.Equal("LEADERBOARDS / MMR 2v2", panel.Heading.text);
        }

        [Fact]
        public void FriendProfileComesFromTheBackendOrIsAbsent()
        {
            const ulong friend = 76561190000000002;
            string friendId = PlayFabStandInBackend.EnsureSteamAccount(Title, friend);
            // Written with Public permission so another signed-in player can read it.
            PlayFabStandInBackend.SetReadOnlyData(friendId, PitchFireBackendService.ProfileKey,
                Profile(friend.ToString(), friendId, 1), UserDataPermission.Public);
            BootSignedIn();

            Assert.Equal(7, Await(backend.LoadFriendProfileAsync(friend)).Career.Goals);
            // An id with no account gives null rather than an exception.
            Assert.Null(Await(backend.LoadFriendProfileAsync(76561190000000003)));
        }

        // Another player of the title, signed in with a custom id, queues in the same queue.
        static string OpponentQueues(string queue)
        {
            var api = new PlayFabClientInstanceAPI(new PlayFabApiSettings { TitleId = Title }, null);
            var login = new TaskCompletionSource<LoginResult>();
            api.LoginWithCustomID(new LoginWithCustomIDRequest { CustomId = "opponent", CreateAccount = true }, r => login.SetResult(r), e => login.SetException(new Exception(e.ToString())));
            string entity = Await(login.Task).EntityToken.Entity.Id;
            var multiplayer = new PlayFabMultiplayerInstanceAPI(api.apiSettings, api.authenticationContext);
            var ticket = new TaskCompletionSource<CreateMatchmakingTicketResult>();
            multiplayer.CreateMatchmakingTicket(new CreateMatchmakingTicketRequest
            {
                Creator = new MatchmakingPlayer { Entity = new PlayFab.MultiplayerModels.EntityKey { Id = entity, Type = "title_player_account" } },
                QueueName = queue, GiveUpAfterSeconds = 120
            }, r => ticket.SetResult(r), e => ticket.SetException(new Exception(e.ToString())));
            return Await(ticket.Task).TicketId;
        }

        /// <summary>
        /// One player in a one-a-side queue, listing only this player's entity.
        /// </summary>
        MatchmakingRequest Solo() => new MatchmakingRequest { TeamSize = 1, PartySize = 1, PartyEntityIds = new[] { backend.EntityId } };

        /// <summary>
        /// Accepted 0 of Total 2 is what the prompt shows as "0/2 PLAYERS ACCEPTED". The deadline
        /// is 15 seconds out.
        /// </summary>
        void Offer(string matchId, string phase, bool requeue = false) =>
            PlayFabStandInBackend.SetReadOnlyData(backend.PlayFabId, "PitchFire.MatchOffer.v1", JsonUtility.ToJson(new MatchOffer
            { MatchId = matchId, Phase = phase, Accepted = 0, Total = 2, Requeue = requeue, DeadlineUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 15 }));

        static Transform Popup(string path) => PopupManager.Instance.transform.Find("Popup/" + path);

        string FindMatch()
        {
            BootSignedIn();
            backend.Configuration.UsePlayFabMatchmaking = true;
            OpponentQueues(PlayFabMatchmakingProvider.QueueFor(1));
            var provider = new PlayFabMatchmakingProvider();
            string matchId = Await(provider.StartAsync(Solo()));
            ServerEndpoint endpoint = PlayFabHostingProvider.ResolveEndpoint(provider.Match.ServerDetails, matchId);
            Assert.Equal("127.0.0.1:7770", endpoint.Address + ":" + endpoint.Port);
            return matchId;
        }

        [Fact]
        public void PlayFabMatchmakingFindsAMatchAndTheAcceptedReadyCheckConnects()
        {
            string matchId = FindMatch();
            Offer(matchId, "Accepting");
            Task<MatchAcceptanceResult> check = MatchAcceptancePrompt.Run(matchId, CancellationToken.None);

            Wait(() => PopupManager.IsOpen && Popup("Message").GetComponent<TextMeshProUGUI>().text.StartsWith("0/2 PLAYERS ACCEPTED"));
            Assert.Equal("MATCH FOUND", Popup("Title").GetComponent<TextMeshProUGUI>().text);
            Popup("YesButton").GetComponent<Button>().onClick.Invoke();
            // The decision is read back from user data, so the wait confirms the button wrote an
            // Accept before the offer moves on.
            Wait(() => PlayFabStandInBackend.ReadUserData(backend.PlayFabId, "PitchFire.MatchDecision.v1")?.Contains("Accept") == true);
            Offer(matchId, "Accepted");

            Assert.Equal(MatchAcceptanceResult.Connect, Await(check));
            Assert.False(PopupManager.IsOpen);
        }

        [Theory]
        [InlineData(true, false, MatchAcceptanceResult.Declined)]
        [InlineData(false, true, MatchAcceptanceResult.Requeued)] // no answer: the title server cancels at the deadline
        public void DeclinedOrTimedOutReadyCheckEndsTheMatch(bool decline, bool requeue, MatchAcceptanceResult expected)
        {
            string matchId = FindMatch();
            Offer(matchId, "Accepting");
            Task<MatchAcceptanceResult> check = MatchAcceptancePrompt.Run(matchId, CancellationToken.None);
            Wait(() => PopupManager.IsOpen);
            if (decline)
            {
                Popup("NoButton").GetComponent<Button>().onClick.Invoke();
                Wait(() => PlayFabStandInBackend.ReadUserData(backend.PlayFabId, "PitchFire.MatchDecision.v1")?.Contains("Decline") == true);
            }
            // The Requeue flag of the canceled offer picks between Requeued and Declined.
            Offer(matchId, "Canceled", requeue);

            Assert.Equal(expected, Await(check));
        }

        [Fact]
        public void CanceledSearchGivesUpItsTicket()
        {
            BootSignedIn();
            backend.Configuration.UsePlayFabMatchmaking = true;
            var provider = new PlayFabMatchmakingProvider();
            string created = null;
            // Cancelling is meaningful only once a ticket exists, so the test waits for the ticket
            // before cancelling.
            provider.TicketCreated += (ticket, queue) => created = ticket;
            Task<string> search = provider.StartAsync(Solo());
            Wait(() => created != null);

            // ContinueWith yields a task that completes with 0 whatever CancelAsync ends in, so
            // only the search task's outcome is asserted.
            Await(provider.CancelAsync().ContinueWith(_ => 0));
            Assert.ThrowsAny<OperationCanceledException>(() => Await(search));
            bool matched = false;
            // Hooked after the cancel. An opponent queueing now must not be matched with the
            // withdrawn ticket.
            PlayFabStandInBackend.MatchCreated += (match, queue, members) => matched = true;
            OpponentQueues(PlayFabMatchmakingProvider.QueueFor(1));
            Assert.False(matched);
        }

        [Fact]
        public void LatencyRegionRules()
        {
            var tooMany = PlayFabLatency.MeasureAsync(new PlayFabMultiplayerInstanceAPI(null, null),
                new[] { "A", "B", "C", "D", "E" }, CancellationToken.None);
            Assert.Equal("No server regions configured", Assert.Throws<InvalidOperationException>(() => Await(tooMany)).Message);
            // A single region at 101 ms is refused. Adding one at 100 ms makes the set playable.
            Assert.Throws<InvalidOperationException>(() => PlayFabLatency.RequirePlayableRegion(new Dictionary<string, int> { ["FranceCentral"] = 101 }));
            PlayFabLatency.RequirePlayableRegion(new Dictionary<string, int> { ["FranceCentral"] = 101, ["NorthEurope"] = 100 });
            // Attributes are ordered fastest first: 12 ms comes before 40 ms.
            var ordered = PlayFabLatency.TicketAttributes(new Dictionary<string, int> { ["FranceCentral"] = 40, ["NorthEurope"] = 12 });
            Assert.Equal("NorthEurope", ordered[0]["region"]);
        }

        string Credential(string matchId, string entityId, string key, long expires) => JsonUtility.ToJson(new AdmissionCredential
        { MatchId = matchId, EntityId = entityId, Key = key, ExpiresUtc = expires });

        [Fact]
        public void AdmissionCredentialAnswersTheServerChallenge()
        {
            BootSignedIn();
            var admission = new MatchAdmission("match-1", DateTime.UtcNow.AddMinutes(5));
            string key = admission.AddMember(backend.EntityId, 1);
            // A second admission for the same match and entity issues a different key, so a key
            // proves only against the admission that issued it.
            string wrongKey = new MatchAdmission("match-1", DateTime.UtcNow.AddMinutes(5)).AddMember(backend.EntityId, 1);
            PlayFabStandInBackend.SetReadOnlyData(backend.PlayFabId, AdmissionCredential.DataKey,
                Credential("match-1", backend.EntityId, key, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300));

            AdmissionCredential grant = Await(backend.LoadAdmissionAsync("match-1", CancellationToken.None));
            // Each Begin issues a fresh nonce for one connection (7, then 8), and the proof is
            // bound to that nonce, match and entity.
            string nonce = admission.Begin(7, DateTime.UtcNow);
            Assert.True(admission.Verify(7, grant.EntityId, MatchAdmission.Prove(grant.Key, grant.MatchId, grant.EntityId, nonce), DateTime.UtcNow, out int team));
            Assert.Equal(1, team);

            nonce = admission.Begin(8, DateTime.UtcNow);
            Assert.False(admission.Verify(8, grant.EntityId, MatchAdmission.Prove(wrongKey, grant.MatchId, grant.EntityId, nonce), DateTime.UtcNow, out _));
        }

        [Fact]
        public void AdmissionCredentialHoldsOnlyForItsMatchEntityAndLifetime()
        {
            string key = Convert.ToBase64String(new byte[32]);
            var credential = JsonUtility.FromJson<AdmissionCredential>(Credential("m", "e", key, 1000));

            // Expiry is exclusive: with 1000 as the expiry, 999 holds and 1000 does not.
            Assert.True(credential.ValidFor("m", "e", 999));
            Assert.False(credential.ValidFor("m", "e", 1000));
            Assert.False(credential.ValidFor("other", "e", 999));
            Assert.False(credential.ValidFor("m", "other", 999));
            // Only the key's length changes here. 32 decoded bytes pass and 33 fail, with match,
            // entity and time all valid.
            credential.Key = Convert.ToBase64String(new byte[33]);
            Assert.False(credential.ValidFor("m", "e", 999));
        }
    }
}
