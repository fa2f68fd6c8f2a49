// Stand-in for Facepunch.Steamworks (the Steam client): the Steam backend's lobbies, kept in memory in this process
// and looked up by lobby id, so every copy of a Lobby struct sees the same members and data.
using System;
using System.Collections.Generic;

namespace Steamworks.Data
{
    internal enum LobbyVisibility
    {
        Invisible,
        Public,
    }

    internal sealed class LobbyRecord
    {
        internal ulong Id;
        internal ulong Owner;
        internal int MaxMembers;
        internal bool Joinable = true;
        internal LobbyVisibility Visibility = LobbyVisibility.Invisible;
        internal readonly List<ulong> Members = new List<ulong>();
        internal readonly Dictionary<string, string> Data = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
    }

    internal static class LobbyRegistry
    {
        // Lobby ids look like Steam's: the chat-room account type in the high bits, a running number below.
        const ulong FirstLobbyId = 0x0186000000000000UL;

        static readonly Dictionary<ulong, LobbyRecord> lobbies = new Dictionary<ulong, LobbyRecord>();
        static ulong lastId = FirstLobbyId;

        internal static object Gate => SteamSession.Gate;

        internal static LobbyRecord Create(ulong owner, int maxMembers)
        {
            lock (Gate)
            {
                var record = new LobbyRecord { Id = ++lastId, Owner = owner, MaxMembers = maxMembers };
                record.Members.Add(owner);
                lobbies[record.Id] = record;
                return record;
            }
        }

        internal static LobbyRecord Find(ulong id)
        {
            lock (Gate)
                return lobbies.TryGetValue(id, out LobbyRecord record) ? record : null;
        }

        internal static void Remove(ulong id)
        {
            lock (Gate)
                lobbies.Remove(id);
        }

        internal static void Clear()
        {
            lock (Gate)
                lobbies.Clear();
        }

        internal static List<LobbyRecord> All()
        {
            lock (Gate)
            {
                var list = new List<LobbyRecord>(lobbies.Values);
                list.Sort((a, b) => a.Id.CompareTo(b.Id));
                return list;
            }
        }
    }
}
