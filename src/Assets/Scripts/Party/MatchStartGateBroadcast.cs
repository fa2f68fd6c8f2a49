using FishNet.Broadcast;

namespace Unity.FPS.Party
{
    /// <summary>Server → clients: status of the "all players loaded" gate before kickoff.</summary>
    public struct MatchStartGateBroadcast : IBroadcast
    {
        public byte Phase { get; init; }
        public string Status { get; init; }
        public int Connected { get; init; }
        public int Expected { get; init; }
    }
}
