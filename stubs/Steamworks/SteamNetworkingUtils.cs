// Stand-in for Facepunch.Steamworks (the Steam client): SteamNetworkingUtils, the state of Steam's relay network.
namespace Steamworks
{
    /// <summary>
    /// Status here follows sign-in only, not Steam's relay checks.
    /// </summary>
    public static class SteamNetworkingUtils
    {
        /// <summary>The relay network is reachable while a user is signed in; it cannot be tried otherwise.</summary>
        public static SteamNetworkingAvailability Status =>
            SteamSession.SignedIn ? SteamNetworkingAvailability.Current : SteamNetworkingAvailability.CannotTry;
    }

    public enum SteamNetworkingAvailability
    {
        CannotTry = -102,
        Failed = -101,
        Previously = -100,
        Retrying = -10,
        NeverTried = 1,
        Waiting = 2,
        Attempting = 3,
        Current = 100,
        Unknown = 0,
    }
}
