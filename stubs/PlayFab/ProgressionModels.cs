// Stand-in for the PlayFab Unity SDK: the Progression (leaderboard) models (PlayFab.ProgressionModels) that the game uses.
using System.Collections.Generic;

namespace PlayFab.ProgressionModels
{
    public class EntityKey
    {
        public string Id;
        public string Type;
    }

    public class GetEntityLeaderboardRequest
    {
        public string LeaderboardName;
        public uint? StartingPosition;
        public uint PageSize;
    }

    public class EntityLeaderboardEntry
    {
        public int Rank;
        public EntityKey Entity;
        public List<string> Scores;
        public string Metadata;
        public string DisplayName;
    }

    public class GetEntityLeaderboardResponse
    {
        public List<EntityLeaderboardEntry> Rankings;
    }
}
