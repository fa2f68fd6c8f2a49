// Stand-in for FishyFacepunch (the FishNet transport over Steam's relay network, via Facepunch.Steamworks).
// One process: the server needs a signed-in Steam user; a client reaches the server of this process, and the
// address of the host's own client is the signed-in user's SteamID (decimal string).
using FishNet.Transporting;
using Steamworks;

namespace FishyFacepunch
{
    public class FishyFacepunch : Transport
    {
        /// <summary>Asks Steam to initialise relay network access (nothing to wait for in this stand-in).</summary>
        public static void EnsureRelayNetworkAccess()
        {
        }

        /// <summary>True when the relay can be used: a Steam user is signed in.</summary>
        public static bool IsRelayNetworkReady() => SteamClient.IsValid;

        protected override bool CanStartServer() => SteamClient.IsValid;

        protected override string LocalClientAddress()
            => SteamClient.IsValid ? SteamClient.SteamId.ToString() : string.Empty;
    }
}
