// Stand-in for Facepunch.Steamworks (the Steam client): SteamUser, auth session tickets of the signed-in user.
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Steamworks
{
    public static class SteamUser
    {
        const int TicketLength = 240;
        static uint nextHandle;

        /// <summary>A ticket of random bytes for the signed-in user; null when nobody is signed in.</summary>
        public static Task<AuthTicket> GetAuthSessionTicketAsync(double timeoutSeconds = 10.0)
        {
            if (!SteamSession.SignedIn)
                return Task.FromResult<AuthTicket>(null);
            uint handle;
            lock (SteamSession.Gate)
                handle = ++nextHandle;
            byte[] data = RandomNumberGenerator.GetBytes(TicketLength);
            PlayFab.PlayFabStandInBackend.RegisterSteamTicket(data, SteamSession.UserId);
            return Task.FromResult(new AuthTicket(data, handle));
        }
    }
}
