/*
 * Serializable player profile snapshot and leaderboard row. ValidFor accepts a profile only for
 * schema 1 and the given Steam and PlayFab ids, with exactly three rank records and non-negative
 * counters throughout.
 */
using System;
using PlayFab.ProfilesModels;

namespace Unity.FPS.Party.Backend
{
    [Serializable] public sealed class BackendProfile
    {
        public int SchemaVersion=1;
        public string SteamId,PlayFabId;public long Revision;public int TotalXp;
        public PlayerProgressStore.RankProgress[] Ranks;public PlayerCareerStatsStore.Data Career;
        public bool ValidFor(string steamId,string playFabId)=>SchemaVersion==1&&SteamId==steamId&&PlayFabId==playFabId&&Revision>=0&&TotalXp>=0&&Ranks!=null&&Ranks.Length==3&&Array.TrueForAll(Ranks,r=>r!=null&&r.Rating>=0&&r.Games>=0)&&Career!=null&&Career.Goals>=0&&Career.Kills>=0&&Career.Deaths>=0&&Career.MatchesPlayed>=0&&Career.Wins>=0&&Career.Losses>=0&&Career.Assists>=0&&Career.Saves>=0;
    }
    public sealed class BackendLeaderboardEntry
    {
        /// <summary>
        /// Rating and RankedGames are nullable, so an entry can lack ranked data.
        /// </summary>
        public string PlayFabId,EntityId,SteamId,Name;public int Position,Value;public int? Rating,RankedGames;
    }
}
