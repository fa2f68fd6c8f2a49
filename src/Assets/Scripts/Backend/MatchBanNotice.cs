using FishNet.Broadcast;

namespace Unity.FPS.Party.Backend
{
    /// <summary>Server → client: you are banned from this match.</summary>
    public struct MatchBanNotice : IBroadcast
    {
    }
}
