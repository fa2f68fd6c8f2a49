// Stand-in for Facepunch.Steamworks (the Steam client): SteamMatchmaking, creating, joining and finding lobbies,
// and the lobby invite callback (raised for the signed-in user; kept for another user until he signs in).
using System;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        const int MemberLimit = 250;

        public static event Action<Friend, Lobby> OnLobbyInvite;

        static SteamMatchmaking()
        {
            SteamSession.EnsureHooked();
        }

        /// <summary>A new search of public lobbies.</summary>
        public static LobbyQuery LobbyList => new LobbyQuery();

        /// <summary>Creates a lobby owned by the signed-in user (its only member; joinable, not listed until SetPublic).
        /// Null when nobody is signed in or the limit is out of range.</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            // This completes at once, while Facepunch waits for Steam's lobby-created result.
            if (!SteamSession.SignedIn || maxMembers < 1 || maxMembers > MemberLimit)
                return Task.FromResult<Lobby?>(null);
            LobbyRecord record = LobbyRegistry.Create(SteamSession.UserId, maxMembers);
            return Task.FromResult<Lobby?>(new Lobby(record.Id));
        }

        internal static void ClearHandlers()
        {
            OnLobbyInvite = null;
        }

        internal static void RaiseLobbyInvite(Friend from, Lobby lobby) => OnLobbyInvite?.Invoke(from, lobby);
    }
}
