// Stand-in for Facepunch.Steamworks (the Steam client): Steamworks.Data.LobbyQuery, a search of public lobbies.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Steamworks.Data
{
    public struct LobbyQuery
    {
        // Each With... call returns a query with its own copy of the filters.
        KeyValuePair<string, string>[] filters;

        /// <summary>Only lobbies whose data key equals the value.</summary>
        public LobbyQuery WithKeyValue(string key, string value)
        {
            var list = new List<KeyValuePair<string, string>>(filters ?? new KeyValuePair<string, string>[0]);
            list.Add(new KeyValuePair<string, string>(key ?? "", value ?? ""));
            return new LobbyQuery { filters = list.ToArray() };
        }

        /// <summary>Public, joinable lobbies with a free slot matching every filter, oldest first; null when none.</summary>
        public Task<Lobby[]> RequestAsync()
        {
            if (!SteamSession.SignedIn)
                return Task.FromResult<Lobby[]>(null);
            var found = new List<Lobby>();
            foreach (LobbyRecord record in LobbyRegistry.All())
            {
                lock (LobbyRegistry.Gate)
                {
                    if (record.Visibility != LobbyVisibility.Public || !record.Joinable
                        || record.Members.Count == 0 || record.Members.Count >= record.MaxMembers)
                        continue;
                    bool matches = true;
                    foreach (KeyValuePair<string, string> filter in filters ?? new KeyValuePair<string, string>[0])
                    {
                        record.Data.TryGetValue(filter.Key, out string value);
                        if ((value ?? "") != filter.Value)
                        {
                            matches = false;
                            break;
                        }
                    }
                    if (!matches)
                        continue;
                }
                found.Add(new Lobby(record.Id));
            }
            return Task.FromResult(found.Count > 0 ? found.ToArray() : null);
        }
    }
}
