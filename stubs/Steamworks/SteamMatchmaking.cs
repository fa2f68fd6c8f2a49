// Stand-in for Facepunch.Steamworks (the Steam client): SteamMatchmaking, creating, joining and finding lobbies,
// and the lobby callbacks (raised on the calling thread for the signed-in user; kept for other users until they sign in).
using System;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        const int MemberLimit = 250;

        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby> OnLobbyDataChanged;
        public static event Action<Lobby, Friend> OnLobbyMemberDataChanged;
        public static event Action<Friend, Lobby> OnLobbyInvite;

        static SteamMatchmaking()
        {
            SteamSession.EnsureHooked();
        }

        /// <summary>A new search of public lobbies.</summary>
        public static LobbyQuery LobbyList => new LobbyQuery();

        /// <summary>Creates a lobby owned by the signed-in user (its only member; joinable, not listed until SetPublic);
        /// raises OnLobbyCreated and OnLobbyEntered. Null when nobody is signed in or the limit is out of range.</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            if (!SteamSession.SignedIn || maxMembers < 1 || maxMembers > MemberLimit)
                return Task.FromResult<Lobby?>(null);
            LobbyRecord record = LobbyRegistry.Create(SteamSession.UserId, maxMembers);
            var lobby = new Lobby(record.Id);
            OnLobbyCreated?.Invoke(Result.OK, lobby);
            OnLobbyEntered?.Invoke(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        /// <summary>Joins a lobby by id; the lobby on success, null otherwise.</summary>
        public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            var lobby = new Lobby(lobbyId);
            return Task.FromResult<Lobby?>(lobby.JoinNow() == RoomEnter.Success ? lobby : null);
        }

        internal static void ClearHandlers()
        {
            OnLobbyCreated = null;
            OnLobbyEntered = null;
            OnLobbyMemberJoined = null;
            OnLobbyMemberLeave = null;
            OnLobbyDataChanged = null;
            OnLobbyMemberDataChanged = null;
            OnLobbyInvite = null;
        }

        internal static void RaiseLobbyEntered(Lobby lobby) => OnLobbyEntered?.Invoke(lobby);

        internal static void RaiseLobbyMemberJoined(Lobby lobby, Friend member) => OnLobbyMemberJoined?.Invoke(lobby, member);

        internal static void RaiseLobbyMemberLeave(Lobby lobby, Friend member) => OnLobbyMemberLeave?.Invoke(lobby, member);

        internal static void RaiseLobbyDataChanged(Lobby lobby) => OnLobbyDataChanged?.Invoke(lobby);

        internal static void RaiseLobbyMemberDataChanged(Lobby lobby, Friend member) => OnLobbyMemberDataChanged?.Invoke(lobby, member);

        internal static void RaiseLobbyInvite(Friend from, Lobby lobby) => OnLobbyInvite?.Invoke(from, lobby);
    }
}
