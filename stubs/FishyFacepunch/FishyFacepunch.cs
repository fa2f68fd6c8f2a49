// Stand-in for FishyFacepunch (the FishNet transport over Steam's relay network, via Facepunch.Steamworks).
// One process: the server needs a signed-in Steam user; a client reaches the server of this process, and the
// address of the host's own client is the signed-in user's SteamID (decimal string).
using FishNet.Transporting;
using Steamworks;

namespace FishyFacepunch
{
    public class FishyFacepunch : Transport
    {
        static bool s_RelayAccessRequested;

        /// <summary>Asks Steam to initialise relay network access (nothing to wait for in this stand-in).</summary>
        public static void EnsureRelayNetworkAccess()
        {
            s_RelayAccessRequested = true;
        }

        /// <summary>True when the relay can be used: a Steam user is signed in.</summary>
        public static bool IsRelayNetworkReady() => SteamClient.IsValid;

        /// <summary>Whether EnsureRelayNetworkAccess was called in this process.</summary>
        public static bool RelayAccessRequested => s_RelayAccessRequested;

        protected override bool CanStartServer() => SteamClient.IsValid;

        protected override string LocalClientAddress()
            => SteamClient.IsValid ? SteamClient.SteamId.ToString() : string.Empty;
    }
}
