// Stand-in for Facepunch.Steamworks (the Steam client): the state of the local client (signed-in user, known users,
// rich presence, friends read from STEAM_STANDIN_FRIENDS, callbacks waiting for users who are not signed in).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Steamworks
{
    internal static class SteamSession
    {
        internal const string FriendsVariable = "STEAM_STANDIN_FRIENDS";

        internal sealed class FriendEntry
        {
            internal string Name;
            internal ulong Id;
            internal Dictionary<string, string> Presence = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        internal static readonly object Gate = new object();

        internal static bool SignedIn;
        internal static uint AppId;
        internal static string UserName;
        internal static ulong UserId;

        // Rich presence the signed-in user set (cleared on sign-out, as Steam does when the client exits).
        static readonly Dictionary<string, string> ownPresence = new Dictionary<string, string>(StringComparer.Ordinal);
        // Names of every user who signed in in this process (fellow lobby members know each other's names).
        static readonly Dictionary<ulong, string> knownUsers = new Dictionary<ulong, string>();
        // Callbacks for users who were not signed in when they happened; delivered at their next sign-in.
        static readonly Dictionary<ulong, List<PendingCallback>> pending = new Dictionary<ulong, List<PendingCallback>>();

        static string parsedFriendsText;
        static List<FriendEntry> parsedFriends = new List<FriendEntry>();

        static SteamSession()
        {
            // Engine.Reset starts the game afresh, as a new process: the client signs out, its callbacks and
            // subscribers are gone, and the lobbies of the in-process Steam backend go with it.
            UnityEngine.Engine.ResetDone += ResetProcess;
        }

        /// <summary>Touching this makes sure the reset hook is installed.</summary>
        internal static void EnsureHooked()
        {
        }

        static void ResetProcess()
        {
            SignOut();
            lock (Gate)
            {
                knownUsers.Clear();
                pending.Clear();
            }
            Steamworks.Data.LobbyRegistry.Clear();
            SteamMatchmaking.ClearHandlers();
            SteamFriends.ClearHandlers();
        }

        internal sealed class PendingCallback
        {
            internal Func<bool> StillRelevant;
            internal Action Raise;
        }

        internal static bool TryParseUser(string text, out string name, out ulong id)
        {
            name = null;
            id = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            int colon = text.LastIndexOf(':');
            if (colon <= 0)
                return false;
            name = text.Substring(0, colon).Trim();
            return name.Length > 0
                && ulong.TryParse(text.Substring(colon + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out id)
                && id != 0;
        }

        internal static void SignIn(uint appId, string name, ulong id)
        {
            List<PendingCallback> waiting;
            lock (Gate)
            {
                SignedIn = true;
                AppId = appId;
                UserName = name;
                UserId = id;
                ownPresence.Clear();
                knownUsers[id] = name;
                pending.TryGetValue(id, out waiting);
                pending.Remove(id);
            }
            if (waiting == null)
                return;
            // Steam hands queued callbacks over after the client starts: on the next main-thread pump when there is one.
            SynchronizationContext context = SynchronizationContext.Current;
            foreach (PendingCallback callback in waiting)
            {
                PendingCallback current = callback;
                Action deliver = () =>
                {
                    if (SignedIn && UserId == id && current.StillRelevant())
                        current.Raise();
                };
                if (context != null)
                    context.Post(_ => deliver(), null);
                else
                    deliver();
            }
        }

        internal static void SignOut()
        {
            lock (Gate)
            {
                SignedIn = false;
                UserName = null;
                UserId = 0;
                ownPresence.Clear();
            }
        }

        /// <summary>Raises the callback now when <paramref name="user"/> is the signed-in user, else keeps it for his next sign-in.</summary>
        internal static void DeliverTo(ulong user, Action raise, Func<bool> stillRelevant)
        {
            if (SignedIn && UserId == user)
            {
                raise();
                return;
            }
            lock (Gate)
            {
                if (!pending.TryGetValue(user, out List<PendingCallback> list))
                    pending[user] = list = new List<PendingCallback>();
                list.Add(new PendingCallback { Raise = raise, StillRelevant = stillRelevant });
            }
        }

        internal static void SetOwnPresence(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return;
            lock (Gate)
            {
                if (string.IsNullOrEmpty(value))
                    ownPresence.Remove(key);
                else
                    ownPresence[key] = value;
            }
        }

        internal static string GetOwnPresence(string key)
        {
            lock (Gate)
                return key != null && ownPresence.TryGetValue(key, out string value) ? value : null;
        }

        /// <summary>The friends of the signed-in user, read from STEAM_STANDIN_FRIENDS
        /// ("name:steamid64[:key=value...],..."); re-read when the variable changes, so presence is live.</summary>
        internal static List<FriendEntry> Friends()
        {
            string text = Environment.GetEnvironmentVariable(FriendsVariable) ?? "";
            lock (Gate)
            {
                if (text == parsedFriendsText)
                    return parsedFriends;
                var list = new List<FriendEntry>();
                foreach (string item in text.Split(','))
                {
                    string[] parts = item.Split(':');
                    if (parts.Length < 2)
                        continue;
                    string name = parts[0].Trim();
                    if (name.Length == 0 || !ulong.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) || id == 0)
                        continue;
                    var entry = new FriendEntry { Name = name, Id = id };
                    for (int i = 2; i < parts.Length; i++)
                    {
                        int equals = parts[i].IndexOf('=');
                        if (equals <= 0)
                            continue;
                        string key = parts[i].Substring(0, equals).Trim();
                        string value = parts[i].Substring(equals + 1).Trim();
                        if (key.Length > 0 && value.Length > 0)
                            entry.Presence[key] = value;
                    }
                    list.Add(entry);
                }
                parsedFriendsText = text;
                parsedFriends = list;
                return list;
            }
        }

        internal static FriendEntry FindFriend(ulong id)
        {
            foreach (FriendEntry entry in Friends())
                if (entry.Id == id)
                    return entry;
            return null;
        }

        internal static string KnownUserName(ulong id)
        {
            lock (Gate)
                return knownUsers.TryGetValue(id, out string name) ? name : null;
        }

        /// <summary>True for the signed-in user, his friends and users who signed in in this process.</summary>
        internal static bool IsKnown(ulong id)
        {
            if (id == 0)
                return false;
            if (SignedIn && id == UserId)
                return true;
            return FindFriend(id) != null || KnownUserName(id) != null;
        }
    }
}
