using System;
using System.Collections.Generic;
using System.Linq;
using Unity.FPS.Gameplay;

namespace Unity.FPS.Party
{
    /// <summary>Durable match roster by SteamID: keeps the seats of disconnected players for a rejoin window.</summary>
    public static class MatchRosterState
    {
        public class Entry
        {
            public ulong SteamId;
            public long LeftAt;
            public ArenaTeam Team;
        }

        public const int RejoinWindowSeconds = 60;
        static readonly Dictionary<ulong, Entry> s_Seats = new Dictionary<ulong, Entry>();
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static IEnumerable<Entry> Disconnected => s_Seats.Values.Where(e => e.LeftAt > 0).ToArray();

        public static void RememberAllActivePlayers()
        {
            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
                if (player != null && !player.IsBot && player.SteamIdValue != 0)
                    s_Seats[player.SteamIdValue] = new Entry { SteamId = player.SteamIdValue, Team = player.Team };
        }

        public static void PruneExpired()
        {
            foreach (Entry entry in s_Seats.Values.Where(e => e.LeftAt > 0 && Now - e.LeftAt > RejoinWindowSeconds).ToArray())
                s_Seats.Remove(entry.SteamId);
        }

        public static bool TryGetPersistent(ulong steamId, out Entry entry) => s_Seats.TryGetValue(steamId, out entry);

        public static void MarkLeaving(ulong steamId) => s_Seats.Remove(steamId);

        public static void Forget(ulong steamId) => s_Seats.Remove(steamId);

        /// <summary>Server: a dropped player is back; his seat is connected again and gives him its team.</summary>
        internal static bool Rejoin(ulong steamId, out ArenaTeam team)
        {
            bool back = s_Seats.TryGetValue(steamId, out Entry entry) && entry.LeftAt > 0;
            if (back) entry.LeftAt = 0;
            team = back ? entry.Team : default;
            return back;
        }

        /// <summary>Server: a seated player dropped; their seat is kept for the rejoin window.</summary>
        internal static bool MarkDisconnected(ulong steamId)
        {
            if (!s_Seats.TryGetValue(steamId, out Entry entry)) return false;
            entry.LeftAt = Now;
            return true;
        }
    }
}
