using FishNet.Broadcast;

namespace Unity.FPS.Party.Backend
{
    /// <summary>Server → client: the match admission challenge.</summary>
    public struct AdmissionChallenge : IBroadcast
    {
        public string MatchId { get; init; }
        public string Nonce { get; init; }
    }

    /// <summary>Client → server: the PlayFab entity and its HMAC proof of the match credential.</summary>
    public struct AdmissionResponse : IBroadcast
    {
        public string EntityId { get; init; }
        public string Proof { get; init; }
    }
}
