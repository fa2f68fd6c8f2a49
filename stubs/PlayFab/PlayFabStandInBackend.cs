// Stand-in for the PlayFab service (the game's title on PlayFab's servers): a small backend held in this process that
// answers the SDK stand-in's instance APIs. This file: shared state, the host/test side (Reset, settings, what the
// title's own server or admin would do), accounts, sessions and player data.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PlayFab.ClientModels;

namespace PlayFab
{
    /// <summary>
    /// The in-process PlayFab title. Everything is in memory and process-wide; <see cref="Reset"/> empties it.
    /// The public members are the host side: what a test, the player program or the title's own server would do.
    /// </summary>
    public static partial class PlayFabStandInBackend
    {
        public const string TitlePlayerAccount = "title_player_account";

        static readonly object gate = new object();
        static readonly List<Action> pendingEvents = new List<Action>();

        /// <summary>False: every call fails with ServiceUnavailable, as when PlayFab cannot be reached.</summary>
        public static bool Available = true;

        /// <summary>The service's clock (matchmaking give-up times). Tests may replace it.</summary>
        public static Func<DateTime> Clock = () => DateTime.UtcNow;

        sealed class Record
        {
            public string Value;
            public UserDataPermission Permission;
        }

        sealed class Account
        {
            public string TitleId, Identity, PlayFabId, EntityId, SteamId;
            public readonly Dictionary<string, Record> UserData = new Dictionary<string, Record>(StringComparer.Ordinal);
            public readonly Dictionary<string, Record> ReadOnlyData = new Dictionary<string, Record>(StringComparer.Ordinal);
        }

        static readonly Dictionary<string, Account> accountsByIdentity = new Dictionary<string, Account>(StringComparer.Ordinal);
        static readonly Dictionary<string, Account> accountsByPlayFabId = new Dictionary<string, Account>(StringComparer.Ordinal);
        static readonly Dictionary<string, Account> accountsByEntityId = new Dictionary<string, Account>(StringComparer.Ordinal);
        static readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> steamTicketOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Empties the title (accounts, sessions, data, leaderboards, entity objects and files, tickets,
        /// matches), clears the event handlers, restores the settings and the SDK's static PlayFabSettings.</summary>
        public static void Reset()
        {
            lock (gate)
            {
                accountsByIdentity.Clear(); accountsByPlayFabId.Clear(); accountsByEntityId.Clear();
                sessions.Clear(); steamTicketOwners.Clear();
                ResetProgressionAndData();
                ResetMultiplayer();
                pendingEvents.Clear();
                Available = true;
                Clock = () => DateTime.UtcNow;
            }
            PlayFabSettings.TitleId = null;
            PlayFabSettings.DisableDeviceInfo = false;
            PlayFabSettings.DisableFocusTimeCollection = false;
        }

        /// <summary>Steam's side of ticket validation: records whose auth session ticket these bytes are, so that
        /// LoginWithSteam with the ticket (as hex) signs that Steam user in. Unregistered tickets sign in an account
        /// keyed by the ticket itself, with no Steam id.</summary>
        public static void RegisterSteamTicket(byte[] ticket, ulong steamId)
        {
            if (ticket == null || ticket.Length == 0) throw new ArgumentException("Empty Steam ticket", nameof(ticket));
            lock (gate) steamTicketOwners[Convert.ToHexString(ticket)] = steamId.ToString();
        }

        /// <summary>Creates (or finds) the account of a Steam user in a title, as if that user had signed in once.
        /// Returns its PlayFabId.</summary>
        public static string EnsureSteamAccount(string titleId, ulong steamId)
        {
            if (string.IsNullOrWhiteSpace(titleId)) throw new ArgumentException("Title id required", nameof(titleId));
            lock (gate) return FindOrCreate(titleId, "steam:" + steamId, steamId.ToString()).PlayFabId;
        }

        /// <summary>The title server's write of a player's read-only data (null value removes the key).
        /// As on PlayFab, the default permission is Private: other players only see Public keys.</summary>
        public static void SetReadOnlyData(string playFabId, string key, string value,
            UserDataPermission permission = UserDataPermission.Private)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key required", nameof(key));
            lock (gate) Write(AccountFor(playFabId).ReadOnlyData, key, value, permission);
        }

        /// <summary>The title server's read of a player's user data (what the player wrote), or null.</summary>
        public static string ReadUserData(string playFabId, string key)
        {
            lock (gate) return AccountFor(playFabId).UserData.TryGetValue(key, out Record r) ? r.Value : null;
        }

        static Account AccountFor(string playFabId)
        {
            if (playFabId == null || !accountsByPlayFabId.TryGetValue(playFabId, out Account account))
                throw new ArgumentException("No account " + playFabId, nameof(playFabId));
            return account;
        }

        static void Write(Dictionary<string, Record> data, string key, string value, UserDataPermission permission)
        {
            if (value == null) data.Remove(key);
            else data[key] = new Record { Value = value, Permission = permission };
        }

        // ---- the service side of the calls ----

        internal sealed class Failure : Exception
        {
            public readonly PlayFabErrorCode Code;
            public Failure(PlayFabErrorCode code, string message) : base(message) { Code = code; }
        }

        internal static Failure Fail(PlayFabErrorCode code, string message) => new Failure(code, message);

        /// <summary>Does the work now and hands exactly one callback to the caller's SynchronizationContext
        /// (the engine's main thread, run on a later frame), or to the thread pool when there is none.</summary>
        internal static void Answer<T>(Func<T> work, Action<T> resultCallback, Action<PlayFabError> errorCallback)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            T result = default;
            PlayFabError error = null;
            try
            {
                if (!Available) throw Fail(PlayFabErrorCode.ServiceUnavailable, "PlayFab cannot be reached");
                result = work();
            }
            catch (Failure failure) { error = new PlayFabError { Error = failure.Code, ErrorMessage = failure.Message }; }
            catch (Exception exception)
            {
                error = new PlayFabError { Error = PlayFabErrorCode.InternalServerError, ErrorMessage = exception.Message };
            }
            RaisePendingEvents();
            void Deliver()
            {
                if (error != null) errorCallback?.Invoke(error);
                else resultCallback?.Invoke(result);
            }
            if (context != null) context.Post(_ => Deliver(), null);
            else ThreadPool.QueueUserWorkItem(_ => Deliver());
        }

        // Called under the gate; the handlers run after it is released.
        static void Later(Action raise) => pendingEvents.Add(raise);

        static void RaisePendingEvents()
        {
            Action[] raise;
            lock (gate) { raise = pendingEvents.ToArray(); pendingEvents.Clear(); }
            foreach (Action action in raise) action();
        }

        static string ResolveTitle(string requestTitle, PlayFabApiSettings settings)
        {
            string title = !string.IsNullOrWhiteSpace(requestTitle) ? requestTitle
                : !string.IsNullOrWhiteSpace(settings?.TitleId) ? settings.TitleId : PlayFabSettings.TitleId;
            if (string.IsNullOrWhiteSpace(title)) throw Fail(PlayFabErrorCode.InvalidTitleId, "A title id is required");
            return title;
        }

        static string Hex(string seed, int bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(seed)), 0, bytes);
        }

        static Account FindOrCreate(string titleId, string identity, string steamId)
        {
            string key = titleId + "\n" + identity;
            if (accountsByIdentity.TryGetValue(key, out Account account)) return account;
            // Ids derive from the title and the identity, so the same sign-in gets the same ids in every run.
            account = new Account
            {
                TitleId = titleId, Identity = identity, SteamId = steamId,
                PlayFabId = Hex("master\n" + key, 8), EntityId = Hex("title_player\n" + key, 8)
            };
            accountsByIdentity.Add(key, account);
            accountsByPlayFabId[account.PlayFabId] = account;
            accountsByEntityId[account.EntityId] = account;
            return account;
        }

        static LoginResult SignIn(PlayFabAuthenticationContext context, string titleId, string identity, string steamId, bool create)
        {
            lock (gate)
            {
                if (!accountsByIdentity.ContainsKey(titleId + "\n" + identity) && !create)
                    throw Fail(PlayFabErrorCode.AccountNotFound, "User not found");
                Account account = FindOrCreate(titleId, identity, steamId);
                string ticket = account.PlayFabId + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                sessions[ticket] = account;
                if (context != null) context.ClientSessionTicket = ticket;
                return new LoginResult
                {
                    PlayFabId = account.PlayFabId,
                    EntityToken = new EntityTokenResponse { Entity = new EntityKey { Id = account.EntityId, Type = TitlePlayerAccount } }
                };
            }
        }

        internal static LoginResult LoginWithCustomId(PlayFabClientInstanceAPI api, LoginWithCustomIDRequest request)
        {
            if (request == null) throw Fail(PlayFabErrorCode.InvalidParams, "A request is required");
            string title = ResolveTitle(request.TitleId, api.apiSettings);
            if (string.IsNullOrWhiteSpace(request.CustomId)) throw Fail(PlayFabErrorCode.InvalidParams, "CustomId is required");
            return SignIn(api.authenticationContext, title, "custom:" + request.CustomId, null, request.CreateAccount == true);
        }

        internal static LoginResult LoginWithSteam(PlayFabClientInstanceAPI api, LoginWithSteamRequest request)
        {
            if (request == null) throw Fail(PlayFabErrorCode.InvalidParams, "A request is required");
            string title = ResolveTitle(request.TitleId, api.apiSettings);
            if (string.IsNullOrWhiteSpace(request.SteamTicket)) throw Fail(PlayFabErrorCode.InvalidParams, "SteamTicket is required");
            string steamId;
            lock (gate) steamTicketOwners.TryGetValue(request.SteamTicket, out steamId);
            string identity = steamId != null ? "steam:" + steamId : "steam-ticket:" + request.SteamTicket.ToUpperInvariant();
            return SignIn(api.authenticationContext, title, identity, steamId, request.CreateAccount == true);
        }

        /// <summary>The account of a signed-in context; call under the gate.</summary>
        static Account Caller(PlayFabAuthenticationContext context)
        {
            if (string.IsNullOrEmpty(context?.ClientSessionTicket))
                throw Fail(PlayFabErrorCode.NotAuthenticated, "Must be logged in to call this method");
            if (!sessions.TryGetValue(context.ClientSessionTicket, out Account account))
                throw Fail(PlayFabErrorCode.InvalidSessionTicket, "The session ticket is not valid");
            return account;
        }

        internal static GetUserDataResult GetUserData(PlayFabAuthenticationContext context, GetUserDataRequest request, bool readOnly)
        {
            lock (gate)
            {
                Account caller = Caller(context);
                Account owner = caller;
                if (!string.IsNullOrEmpty(request?.PlayFabId) && request.PlayFabId != caller.PlayFabId)
                {
                    if (!accountsByPlayFabId.TryGetValue(request.PlayFabId, out owner) || owner.TitleId != caller.TitleId)
                        throw Fail(PlayFabErrorCode.AccountNotFound, "User not found");
                }
                bool own = owner == caller;
                Dictionary<string, Record> source = readOnly ? owner.ReadOnlyData : owner.UserData;
                var data = new Dictionary<string, UserDataRecord>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, Record> entry in source)
                {
                    if (request?.Keys != null && !request.Keys.Contains(entry.Key)) continue;
                    if (!own && entry.Value.Permission != UserDataPermission.Public) continue;
                    data[entry.Key] = new UserDataRecord { Value = entry.Value.Value };
                }
                return new GetUserDataResult { Data = data };
            }
        }

        internal static UpdateUserDataResult UpdateUserData(PlayFabAuthenticationContext context, UpdateUserDataRequest request)
        {
            lock (gate)
            {
                Account caller = Caller(context);
                if (request?.Data == null) throw Fail(PlayFabErrorCode.InvalidParams, "Data is required");
                UserDataPermission permission = request.Permission ?? UserDataPermission.Private;
                foreach (KeyValuePair<string, string> entry in request.Data)
                {
                    if (string.IsNullOrEmpty(entry.Key)) throw Fail(PlayFabErrorCode.InvalidParams, "Empty data key");
                }
                foreach (KeyValuePair<string, string> entry in request.Data)
                    Write(caller.UserData, entry.Key, entry.Value, permission);
                return new UpdateUserDataResult();
            }
        }

        internal static GetPlayFabIDsFromSteamIDsResult GetPlayFabIdsFromSteamIds(PlayFabAuthenticationContext context,
            GetPlayFabIDsFromSteamIDsRequest request)
        {
            lock (gate)
            {
                Account caller = Caller(context);
                var pairs = new List<SteamPlayFabIdPair>();
                foreach (string steamId in request?.SteamStringIDs ?? new List<string>())
                {
                    if (steamId != null && accountsByIdentity.TryGetValue(caller.TitleId + "\nsteam:" + steamId, out Account account))
                        pairs.Add(new SteamPlayFabIdPair { SteamStringId = steamId, PlayFabId = account.PlayFabId });
                }
                return new GetPlayFabIDsFromSteamIDsResult { Data = pairs };
            }
        }
    }
}
