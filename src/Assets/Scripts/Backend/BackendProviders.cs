namespace Unity.FPS.Party.Backend
{
    /// <summary>Backend seams that PitchFireBackendService fills (player profile data, statistics, leaderboards).</summary>
    public interface IPlayerDataProvider { }
    public interface IStatsProvider { }
    public interface ILeaderboardProvider { }
}
