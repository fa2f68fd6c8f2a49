using System.Collections.Generic;

namespace Unity.FPS.Party.Backend
{
    /// <summary>The dedicated server's PlayFab-verified players by FishNet client id. Required: only verified
    /// players may spawn (the dedicated server half that admits them is not in this build).</summary>
    public static class VerifiedServerPlayers
    {
        static readonly Dictionary<int, VerifiedServerPlayer> players = new Dictionary<int, VerifiedServerPlayer>();
        public static bool Required { get; private set; }
        public static bool TryGet(int clientId, out VerifiedServerPlayer player) => players.TryGetValue(clientId, out player);
    }

    public readonly struct VerifiedServerPlayer
    {
        public ulong SteamId { get; }
        public string DisplayName { get; }
    }
}
