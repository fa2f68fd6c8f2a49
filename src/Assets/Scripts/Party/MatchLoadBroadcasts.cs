using FishNet.Broadcast;

namespace Unity.FPS.Party.Backend
{
    /// <summary>Server → client: every allocated player has loaded this match.</summary>
    public struct MatchRosterLoaded : IBroadcast
    {
        public string MatchId { get; init; }
    }

    /// <summary>Client → server: this client has loaded the match.</summary>
    public struct MatchClientLoaded : IBroadcast
    {
        public string MatchId { get; init; }
    }
}
