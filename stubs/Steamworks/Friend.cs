// Stand-in for Facepunch.Steamworks (the Steam client): Friend, a Steam user as the local client sees him
// (name and rich presence from STEAM_STANDIN_FRIENDS, or the signed-in user himself).
using System.Threading.Tasks;

namespace Steamworks
{
    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid)
        {
            Id = steamid;
        }

        bool IsSignedInUser => SteamSession.SignedIn && Id.Value == SteamSession.UserId && Id.IsValid;

        /// <summary>The persona name; "[unknown]" for a user the client knows nothing about.</summary>
        public string Name
        {
            get
            {
                if (IsSignedInUser)
                    return SteamSession.UserName;
                SteamSession.FriendEntry friend = SteamSession.FindFriend(Id.Value);
                if (friend != null)
                    return friend.Name;
                return SteamSession.KnownUserName(Id.Value) ?? "[unknown]";
            }
        }

        /// <summary>The signed-in user is online; a friend is online when he has any rich presence.</summary>
        public bool IsOnline
        {
            get
            {
                if (IsSignedInUser)
                    return true;
                SteamSession.FriendEntry friend = SteamSession.FindFriend(Id.Value);
                return friend != null && friend.Presence.Count > 0;
            }
        }

        /// <summary>A friend with rich presence is playing this game (presence is per game on Steam).</summary>
        public bool IsPlayingThisGame => IsOnline;

        /// <summary>The value of a rich presence key, null when unset.</summary>
        public string GetRichPresence(string key)
        {
            if (key == null)
                return null;
            if (IsSignedInUser)
                return SteamSession.GetOwnPresence(key);
            SteamSession.FriendEntry friend = SteamSession.FindFriend(Id.Value);
            return friend != null && friend.Presence.TryGetValue(key, out string value) ? value : null;
        }

        /// <summary>Everything the client knows is already at hand.</summary>
        public Task<bool> RequestInfoAsync()
        {
            return Task.FromResult(SteamSession.SignedIn);
        }

        public override string ToString() => $"{Name} ({Id})";
    }
}
