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
        // The jobs' tests (sign-in, leaderboard, friend profile, matchmaking, admission) join when PitchFireBackendService builds.
        static T Await<T>(Task<T> task, float seconds = 100)
        {
            Engine.RunUntil(() => task.IsCompleted, seconds);
            return task.GetAwaiter().GetResult();
        }

        [Fact]
        public void LatencyRegionRules()
        {
            var tooMany = PlayFabLatency.MeasureAsync(new PlayFabMultiplayerInstanceAPI(null, null),
                new[] { "A", "B", "C", "D", "E" }, CancellationToken.None);
            Assert.Equal("No server regions configured", Assert.Throws<InvalidOperationException>(() => Await(tooMany)).Message);
            Assert.Throws<InvalidOperationException>(() => PlayFabLatency.RequirePlayableRegion(new Dictionary<string, int> { ["FranceCentral"] = 101 }));
            PlayFabLatency.RequirePlayableRegion(new Dictionary<string, int> { ["FranceCentral"] = 101, ["NorthEurope"] = 100 });
            var ordered = PlayFabLatency.TicketAttributes(new Dictionary<string, int> { ["FranceCentral"] = 40, ["NorthEurope"] = 12 });
            Assert.Equal("NorthEurope", ordered[0]["region"]);
        }

        static string Credential(string matchId, string entityId, string key, long expires) => JsonUtility.ToJson(new AdmissionCredential
        { MatchId = matchId, EntityId = entityId, Key = key, ExpiresUtc = expires });

        [Fact]
        public void AdmissionCredentialHoldsOnlyForItsMatchEntityAndLifetime()
        {
            string key = Convert.ToBase64String(new byte[32]);
            var credential = JsonUtility.FromJson<AdmissionCredential>(Credential("m", "e", key, 1000));

            Assert.True(credential.ValidFor("m", "e", 999));
            Assert.False(credential.ValidFor("m", "e", 1000));
            Assert.False(credential.ValidFor("other", "e", 999));
            Assert.False(credential.ValidFor("m", "other", 999));
            credential.Key = Convert.ToBase64String(new byte[33]);
            Assert.False(credential.ValidFor("m", "e", 999));
        }
    }
}
