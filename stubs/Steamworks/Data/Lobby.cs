// Stand-in for Facepunch.Steamworks (the Steam client): Steamworks.Data.Lobby, a handle on a Steam lobby.
// All state lives in the in-memory lobby registry under the lobby id, so every copy of the struct shares it.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Steamworks.Data
{
    public struct Lobby
    {
        const int MemberLimit = 250;

        public SteamId Id { get; internal set; }

        public Lobby(SteamId id)
        {
            Id = id;
        }

        LobbyRecord Record => Id.IsValid ? LobbyRegistry.Find(Id.Value) : null;

        static ulong Me => SteamSession.SignedIn ? SteamSession.UserId : 0;

        // The record when the signed-in user owns the lobby, else null (only the owner changes lobby settings).
        LobbyRecord OwnedRecord
        {
            get
            {
                LobbyRecord record = Record;
                return record != null && Me != 0 && record.Owner == Me ? record : null;
            }
        }

        /// <summary>The member who owns the lobby (Id 0 when the lobby does not exist).</summary>
        public Friend Owner
        {
            get
            {
                LobbyRecord record = Record;
                return new Friend(record != null ? record.Owner : 0UL);
            }
        }

        public int MemberCount
        {
            get
            {
                LobbyRecord record = Record;
                if (record == null)
                    return 0;
                lock (LobbyRegistry.Gate)
                    return record.Members.Count;
            }
        }

        /// <summary>The members in the order they entered.</summary>
        public IEnumerable<Friend> Members
        {
            get
            {
                var list = new List<Friend>();
                LobbyRecord record = Record;
                if (record != null)
                    lock (LobbyRegistry.Gate)
                        foreach (ulong member in record.Members)
                            list.Add(new Friend(member));
                return list;
            }
        }

        /// <summary>The member limit; only the owner can change it.</summary>
        public int MaxMembers
        {
            get
            {
                LobbyRecord record = Record;
                return record != null ? record.MaxMembers : 0;
            }
            set
            {
                LobbyRecord record = OwnedRecord;
                if (record != null && value > 0 && value <= MemberLimit)
                    lock (LobbyRegistry.Gate)
                        record.MaxMembers = value;
            }
        }

        /// <summary>Sets a lobby data key (owner only).</summary>
        public bool SetData(string key, string value)
        {
            LobbyRecord record = OwnedRecord;
            if (record == null || string.IsNullOrEmpty(key))
                return false;
            value = value ?? "";
            lock (LobbyRegistry.Gate)
            {
                record.Data.TryGetValue(key, out string old);
                if ((old ?? "") == value)
                    return true;
                if (value.Length == 0)
                    record.Data.Remove(key);
                else
                    record.Data[key] = value;
            }
            return true;
        }

        /// <summary>The value SetData stored for this lobby; "" when unset.</summary>
        public string GetData(string key)
        {
            LobbyRecord record = Record;
            if (record == null || key == null)
                return "";
            lock (LobbyRegistry.Gate)
                return record.Data.TryGetValue(key, out string value) ? value : "";
        }

        /// <summary>Sets a data key of the signed-in member.</summary>
        public void SetMemberData(string key, string value)
        {
            LobbyRecord record = Record;
            ulong me = Me;
            if (record == null || me == 0 || string.IsNullOrEmpty(key))
                return;
            value = value ?? "";
            lock (LobbyRegistry.Gate)
            {
                if (!record.Members.Contains(me))
                    return;
                if (!record.MemberData.TryGetValue(me, out Dictionary<string, string> data))
                    record.MemberData[me] = data = new Dictionary<string, string>(System.StringComparer.Ordinal);
                data.TryGetValue(key, out string old);
                if ((old ?? "") == value)
                    return;
                if (value.Length == 0)
                    data.Remove(key);
                else
                    data[key] = value;
            }
        }

        /// <summary>The value the member stored with SetMemberData; "" when unset.</summary>
        public string GetMemberData(Friend member, string key)
        {
            LobbyRecord record = Record;
            if (record == null || key == null)
                return "";
            lock (LobbyRegistry.Gate)
                return record.MemberData.TryGetValue(member.Id.Value, out Dictionary<string, string> data)
                    && data.TryGetValue(key, out string value) ? value : "";
        }

        /// <summary>Whether others may join (owner only).</summary>
        public bool SetJoinable(bool joinable)
        {
            LobbyRecord record = OwnedRecord;
            if (record == null)
                return false;
            lock (LobbyRegistry.Gate)
                record.Joinable = joinable;
            return true;
        }

        /// <summary>Lists the lobby in lobby searches (owner only).</summary>
        public bool SetPublic() => SetVisibility(LobbyVisibility.Public);

        bool SetVisibility(LobbyVisibility visibility)
        {
            LobbyRecord record = OwnedRecord;
            if (record == null)
                return false;
            lock (LobbyRegistry.Gate)
                record.Visibility = visibility;
            return true;
        }

        /// <summary>Invites a user (the signed-in user must be a member); the invitee's client raises OnLobbyInvite.</summary>
        public bool InviteFriend(SteamId steamid)
        {
            LobbyRecord record = Record;
            ulong me = Me;
            if (record == null || me == 0 || !steamid.IsValid)
                return false;
            lock (LobbyRegistry.Gate)
                if (!record.Members.Contains(me))
                    return false;
            Lobby lobby = this;
            Friend from = new Friend(me);
            ulong lobbyId = record.Id;
            SteamSession.DeliverTo(steamid.Value, () => SteamMatchmaking.RaiseLobbyInvite(from, lobby),
                () => LobbyRegistry.Find(lobbyId) != null);
            return true;
        }

        /// <summary>Enters the lobby as the signed-in user.</summary>
        public Task<RoomEnter> Join()
        {
            return Task.FromResult(JoinNow());
        }

        internal RoomEnter JoinNow()
        {
            ulong me = Me;
            if (me == 0)
                return RoomEnter.Error;
            LobbyRecord record = Record;
            if (record == null)
                return RoomEnter.DoesntExist;
            lock (LobbyRegistry.Gate)
            {
                if (record.Members.Contains(me))
                    return RoomEnter.Success;
                if (!record.Joinable)
                    return RoomEnter.NotAllowed;
                if (record.Members.Count >= record.MaxMembers)
                    return RoomEnter.Full;
                record.Members.Add(me);
            }
            return RoomEnter.Success;
        }

        /// <summary>Leaves the lobby; ownership passes to the longest-staying member, an empty lobby is gone.</summary>
        public void Leave()
        {
            ulong me = Me;
            LobbyRecord record = Record;
            if (record == null || me == 0)
                return;
            bool empty;
            lock (LobbyRegistry.Gate)
            {
                if (!record.Members.Remove(me))
                    return;
                record.MemberData.Remove(me);
                empty = record.Members.Count == 0;
                if (!empty && record.Owner == me)
                    record.Owner = record.Members[0];
            }
            if (empty)
                LobbyRegistry.Remove(record.Id);
        }

        public override string ToString() => Id.ToString();
    }
}
