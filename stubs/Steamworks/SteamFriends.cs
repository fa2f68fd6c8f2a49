// Stand-in for Facepunch.Steamworks (the Steam client): SteamFriends, the friends list, rich presence and avatars.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamFriends
    {
        const uint LargeAvatarSize = 184;
        const uint MediumAvatarSize = 64;

        static readonly FriendsInterface native = new FriendsInterface();

        /// <summary>Raised when the user accepts a lobby invite in the Steam overlay (there is no overlay here).</summary>
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        static SteamFriends()
        {
            SteamSession.EnsureHooked();
        }

        internal static void ClearHandlers()
        {
            OnGameLobbyJoinRequested = null;
        }

        // The native interface; the game binds RequestFriendRichPresence by reflection.
        static FriendsInterface Internal => native;

        /// <summary>The friends of the signed-in user (from STEAM_STANDIN_FRIENDS); none when not signed in.</summary>
        public static IEnumerable<Friend> GetFriends()
        {
            if (!SteamSession.SignedIn)
                yield break;
            foreach (SteamSession.FriendEntry entry in SteamSession.Friends())
                yield return new Friend(entry.Id);
        }

        /// <summary>Sets (or with a null/empty value clears) a rich presence key of the signed-in user.</summary>
        public static bool SetRichPresence(string key, string value)
        {
            if (!SteamSession.SignedIn || string.IsNullOrEmpty(key))
                return false;
            SteamSession.SetOwnPresence(key, value);
            return true;
        }

        /// <summary>Opens the overlay's invite dialog for a lobby; there is no overlay, so it is printed.</summary>
        public static void OpenGameInviteOverlay(SteamId lobby) => Console.WriteLine("[Steam] Invite overlay opened for lobby " + lobby.Value);

        /// <summary>A blank 184x184 avatar for a user the client knows; null otherwise.</summary>
        public static Task<Image?> GetLargeAvatarAsync(SteamId steamid)
        {
            return Task.FromResult(Avatar(steamid, LargeAvatarSize));
        }

        /// <summary>A blank 64x64 avatar for a user the client knows; null otherwise.</summary>
        public static Task<Image?> GetMediumAvatarAsync(SteamId steamid)
        {
            return Task.FromResult(Avatar(steamid, MediumAvatarSize));
        }

        static Image? Avatar(SteamId steamid, uint size)
        {
            if (!SteamSession.SignedIn || !SteamSession.IsKnown(steamid.Value))
                return null;
            return new Image(size, size);
        }

        sealed class FriendsInterface
        {
            // Presence is read live from the friends list, so a refresh request has nothing to fetch.
            internal void RequestFriendRichPresence(SteamId steamIDFriend)
            {
            }
        }
    }
}
