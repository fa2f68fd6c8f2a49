// Stand-in for the game's admin API (`api/admin?action=...` at PitchFireBackendConfig.AdministrationOrigin) and its
// website (`api/site?action=news`): one small HTTPS server answering from memory, with a self-signed certificate made
// at start. It records the Bearer session ticket and trusts it: the account is the PlayFabId the ticket starts with.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PitchFire.AdminApi
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            AdminApiServer server = await AdminApiServer.StartAsync(args, null, null);
            Console.WriteLine("[AdminApi] Listening on " + server.Origin + " (Ctrl+C stops)");
            await server.WaitForShutdownAsync();
        }
    }

    // Its settings: command line or environment `--AdminApi:StaffPlayFabIds:0=ID`, `--AdminApi:Messages:0:Text=...`.
    public sealed class AdminApiSettings
    {
        public string[] StaffPlayFabIds { get; set; } = Array.Empty<string>();
        public string StaffRole { get; set; } = "admin";
        public string[] BannedSteamIds { get; set; } = Array.Empty<string>();
        public int ReportsPerHour { get; set; } = 10;
        public int BugReportsPerHour { get; set; } = 5;
        public int PairCodeSeconds { get; set; } = 90;
        public int MatchStaleSeconds { get; set; } = 60;
        public Message[] Messages { get; set; }
        public NewsPost[] News { get; set; }

        public sealed class Message
        {
            public string To { get; set; } = "*"; // a PlayFabId, or * for every account
            public string From { get; set; }
            public string Text { get; set; }
        }

        public sealed class NewsPost
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Tag { get; set; }
            public string Image { get; set; }
            public bool Pinned { get; set; }
            public double At { get; set; }
        }

        internal static readonly NewsPost[] DefaultNews =
        {
            new NewsPost { Id = "welcome", Title = "Welcome to PitchFire", Tag = "News", Pinned = true, At = 1767225600000 },
            new NewsPost { Id = "season-1", Title = "Season 1 is live", Tag = "Update", At = 1769904000000 },
        };
    }

    // What the server holds. Tests and the console may read and change it (lock on the state).
    public sealed class AdminApiState
    {
        public readonly List<string> Tickets = new List<string>();
        public readonly HashSet<string> StaffPlayFabIds = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> BannedSteamIds = new HashSet<string>(StringComparer.Ordinal);
        public readonly List<JsonObject> Reports = new List<JsonObject>();
        public readonly List<JsonObject> Bugs = new List<JsonObject>();
        public readonly List<JsonObject> ReplayChunks = new List<JsonObject>();
        public readonly Dictionary<string, (string Host, DateTime Seen, bool Ended)> Matches = new Dictionary<string, (string, DateTime, bool)>();
        public readonly List<string> PairCodes = new List<string>();
        internal readonly List<(string Id, string To, string From, string Text, long At)> Messages = new List<(string, string, string, string, long)>();
        public readonly HashSet<string> Acknowledged = new HashSet<string>(StringComparer.Ordinal);
        internal readonly HashSet<(string Session, string SteamId)> Reservations = new HashSet<(string, string)>();
        internal readonly Dictionary<string, (string Session, string SteamId, DateTime Expires)> Grants = new Dictionary<string, (string, string, DateTime)>();
        internal readonly Dictionary<string, List<DateTime>> Sent = new Dictionary<string, List<DateTime>>();
        int m_Next;

        public string QueueMessage(string toPlayFabId, string from, string text)
        {
            lock (this)
            {
                string id = "msg-" + ++m_Next;
                Messages.Add((id, string.IsNullOrEmpty(toPlayFabId) ? "*" : toPlayFabId, from, text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                return id;
            }
        }

        internal int NextId() => ++m_Next;
    }

    public sealed class AdminApiServer : IDisposable
    {
        readonly WebApplication m_App;
        readonly AdminApiSettings m_Settings;
        public AdminApiState State { get; } = new AdminApiState();
        public string Origin { get; private set; }

        AdminApiServer(WebApplication app, AdminApiSettings settings)
        {
            m_App = app;
            m_Settings = settings;
            foreach (string id in settings.StaffPlayFabIds ?? Array.Empty<string>()) State.StaffPlayFabIds.Add(id);
            foreach (string id in settings.BannedSteamIds ?? Array.Empty<string>()) State.BannedSteamIds.Add(id);
            foreach (AdminApiSettings.Message message in settings.Messages ?? Array.Empty<AdminApiSettings.Message>())
                State.QueueMessage(message.To, message.From, message.Text);
            settings.News ??= AdminApiSettings.DefaultNews;
            app.MapPost("/api/admin", (Func<HttpContext, Task<IResult>>)Admin);
            app.MapGet("/api/site", (HttpContext context) => context.Request.Query["action"] == "news"
                ? Results.Json(new { posts = settings.News.Take(int.TryParse(context.Request.Query["limit"], out int limit) ? Math.Max(0, limit) : 10) })
                : Results.Json(new { error = "Unknown action" }, statusCode: 404));
        }

        /// <summary>Starts a server on a free loopback port (tests), off the caller's synchronization context.</summary>
        public static AdminApiServer Start(AdminApiSettings settings = null) =>
            Task.Run(() => StartAsync(Array.Empty<string>(), settings, "https://127.0.0.1:0")).GetAwaiter().GetResult();

        public static async Task<AdminApiServer> StartAsync(string[] args, AdminApiSettings settings, string url)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            X509Certificate2 certificate = CreateCertificate();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
            if (url != null || string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls(url ?? "https://localhost:5443");
            settings ??= builder.Configuration.GetSection("AdminApi").Get<AdminApiSettings>() ?? new AdminApiSettings();
            var server = new AdminApiServer(builder.Build(), settings);
            await server.m_App.StartAsync();
            server.Origin = server.m_App.Urls.First().TrimEnd('/') + "/";
            return server;
        }

        public Task WaitForShutdownAsync() => m_App.WaitForShutdownAsync();

        public void Dispose() => Task.Run(async () =>
        {
            await m_App.StopAsync();
            await m_App.DisposeAsync();
        }).GetAwaiter().GetResult();

        static X509Certificate2 CreateCertificate()
        {
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            names.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        }

        async Task<IResult> Admin(HttpContext context)
        {
            string action = context.Request.Query["action"];
            string authorization = context.Request.Headers.Authorization;
            string ticket = authorization != null && authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7).Trim() : "";
            JsonObject body = null;
            try { body = await context.Request.ReadFromJsonAsync<JsonNode>() as JsonObject; }
            catch (Exception) { }
            if (ticket.Length == 0) return Reply(401, new { ok = false, error = "Sign in through the game" });
            if (body == null) return Reply(400, new { ok = false, error = "Invalid request" });
            string account = ticket.Split('-')[0];
            lock (State)
            {
                State.Tickets.Add(ticket);
                return Answer(action, account, body);
            }
        }

        IResult Answer(string action, string account, JsonObject body)
        {
            AdminApiState state = State;
            DateTime now = DateTime.UtcNow;
            string session = Text(body, "sessionId"), steamId = Text(body, "steamId");
            switch (action)
            {
                case "inbox":
                    return Reply(200, new
                    {
                        messages = state.Messages.Where(m => (m.To == "*" || m.To == account) && !state.Acknowledged.Contains(account + "|" + m.Id))
                            .Select(m => new { id = m.Id, text = m.Text, from = m.From, at = m.At }).ToArray()
                    });
                case "inbox-ack":
                    foreach (JsonNode id in body["ids"] as JsonArray ?? new JsonArray())
                        state.Acknowledged.Add(account + "|" + id?.ToString());
                    return Reply(200, new { ok = true });
                case "report":
                    if (!ulong.TryParse(steamId, out _) || string.IsNullOrEmpty(Text(body, "reason")))
                        return Reply(400, new { ok = false, error = "Choose a player and a reason." });
                    if (state.Reports.Any(r => Text(r, "reporter") == account && Text(r, "steamId") == steamId && Text(r, "matchId") == Text(body, "matchId")))
                        return Reply(200, new { ok = true, duplicate = true });
                    if (!Allow(account + "|report", m_Settings.ReportsPerHour, now))
                        return Reply(429, new { ok = false, error = "Too many reports" });
                    body["reporter"] = account;
                    state.Reports.Add(body);
                    return Reply(200, new { ok = true, duplicate = false });
                case "bug":
                    if (!Allow(account + "|bug", m_Settings.BugReportsPerHour, now))
                        return Reply(429, new { ok = false, error = "Too many reports this hour" });
                    string bugId = "BUG-" + state.NextId().ToString("D5");
                    body["id"] = bugId;
                    body["reporter"] = account;
                    state.Bugs.Add(body);
                    return Reply(200, new { ok = true, id = bugId });
                case "heartbeat":
                    if (string.IsNullOrEmpty(session)) return Reply(400, new { error = "Session required" });
                    state.Matches[session] = (account, now, body["ended"]?.GetValue<bool>() == true);
                    return Reply(200, new { ok = true, bannedSteamIds = state.BannedSteamIds.ToArray() });
                case "replay-chunk":
                    state.ReplayChunks.Add(body);
                    return Reply(200, new { ok = true });
                case "pair":
                    string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
                    state.PairCodes.Add(code);
                    return Reply(200, new { code, expiresSeconds = m_Settings.PairCodeSeconds });
                case "access":
                    if (state.StaffPlayFabIds.Contains(account)) return Reply(200, new { role = m_Settings.StaffRole });
                    Console.WriteLine("[AdminApi] " + account + " asked for staff access: not named in AdminApi:StaffPlayFabIds.");
                    return Reply(403, new { error = "Staff only" });
                case "observer-reserve":
                    if (state.BannedSteamIds.Contains(steamId)) return Reply(403, new { error = "Account banned" });
                    if (!Live(session, now)) return Reply(404, new { error = "Friend is no longer in an available match" });
                    state.Reservations.Add((session, steamId));
                    return Reply(200, new { sessionId = session, observer = true });
                case "observer-arrival":
                    return Reply(200, new { sessionId = session, observer = state.Reservations.Remove((session, steamId)) });
                case "spectator-grant":
                    if (!state.StaffPlayFabIds.Contains(account)) return Reply(403, new { error = "Staff only" });
                    if (!Live(session, now)) return Reply(404, new { error = "Match not registered" });
                    string grant = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                    state.Grants[grant] = (session, steamId, now.AddSeconds(60));
                    return Reply(200, new { code = grant, sessionId = session, allowed = true });
                case "spectator-admit":
                    string admitCode = Text(body, "code") ?? "";
                    bool allowed = state.Grants.Remove(admitCode, out var granted) && granted.Session == session &&
                        granted.SteamId == steamId && granted.Expires > now && !state.BannedSteamIds.Contains(steamId);
                    return Reply(200, new { allowed, sessionId = session });
                default:
                    return Reply(404, new { error = "Unknown action" });
            }
        }

        bool Live(string session, DateTime now) =>
            session != null && State.Matches.TryGetValue(session, out var match) && !match.Ended &&
            (now - match.Seen).TotalSeconds < m_Settings.MatchStaleSeconds;

        bool Allow(string key, int perHour, DateTime now)
        {
            if (!State.Sent.TryGetValue(key, out List<DateTime> times)) State.Sent[key] = times = new List<DateTime>();
            times.RemoveAll(time => (now - time).TotalHours >= 1);
            if (times.Count >= perHour) return false;
            times.Add(now);
            return true;
        }

        static string Text(JsonObject body, string key) =>
            body[key] is JsonValue value && value.TryGetValue(out string text) ? text : body[key]?.ToString();

        static IResult Reply(int status, object value) => Results.Json(value, statusCode: status);
    }
}
