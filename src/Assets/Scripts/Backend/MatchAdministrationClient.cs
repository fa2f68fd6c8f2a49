/*
 * Runs the host's link to a remote administration service and the match-side rules behind it. A
 * persistent MonoBehaviour queues replay chunks from the recorder and uploads them with retries.
 * It also posts periodic heartbeats describing the hosted round and passes the ban list each
 * heartbeat returns to MatchBanEnforcement. MatchBanEnforcement kicks matching clients and tells
 * them why through a broadcast that MatchBanNoticeReceiver picks up. The F8 panel requests a
 * short-lived pairing code for the web admin page. MatchAdmission issues per-member keys and
 * checks HMAC challenge proofs, and MatchReadyCheck drives a two-stage ready/accept vote whose
 * public state MatchOffer's fields mirror.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using FishNet;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using Steamworks;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;

namespace Unity.FPS.Party.Backend
{
    /// <summary>
    /// Host-side reporter; every request goes to the configured administration origin and carries
    /// the administration session ticket as a bearer token.
    /// </summary>
    public sealed class MatchAdministrationClient : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene loads, so the reporter exists without being placed in
        /// any scene; DontDestroyOnLoad keeps it, its event subscription and its coroutines alive
        /// across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            GameObject reporter = new GameObject("Match administration reporter");
            UnityEngine.Object.DontDestroyOnLoad(reporter);
            reporter.AddComponent<MatchAdministrationClient>();
        }

        /// <summary>
        /// Pending replay chunks in arrival order, capped at 20 by QueueReplay; the head stays
        /// queued until UploadReplays has finished with it.
        /// </summary>
        private readonly Queue<MatchReplayRecorder.Chunk> replayQueue = new Queue<MatchReplayRecorder.Chunk>();
        /// <summary>
        /// True while the single UploadReplays coroutine runs, so new chunks join the queue instead
        /// of starting a second uploader.
        /// </summary>
        private bool uploadingReplay;
        /// <summary>
        /// busy is shared by heartbeats and pairing: while a Post is in flight, Update sends no
        /// heartbeat and the panel buttons are disabled. visible tracks the F8 panel.
        /// </summary>
        private bool busy, visible;
        /// <summary>
        /// Unscaled time before which an unchanged report is not resent; 15 s after each heartbeat
        /// is started, or 30 s after a failed Post.
        /// </summary>
        private float nextReport;
        /// <summary>
        /// code holds the current pairing code, empty when none; status is the last message shown
        /// in the panel.
        /// </summary>
        private string status = "", code = "";
        /// <summary>
        /// Match identity plus ended flag from the last heartbeat; a different value forces an
        /// immediate report.
        /// </summary>
        private string lastReportState = "";
        /// <summary>
        /// Unscaled time at which Update clears code.
        /// </summary>
        private float codeExpiry;
        private const string DefaultAdministrationOrigin = "https://match-admin.example/";
        /// <summary>
        /// Null when the backend service or its configuration is missing; every caller treats null
        /// or empty as not configured.
        /// </summary>
        private string Origin => PitchFireBackendService.Instance?.Configuration?.AdministrationOrigin;

        private void OnEnable() { MatchReplayRecorder.ChunkReady += QueueReplay; }
        private void OnDisable() { MatchReplayRecorder.ChunkReady -= QueueReplay; }

        /// <summary>
        /// Chunks are dropped rather than queued while no origin is configured. Once 20 are waiting
        /// the oldest go first: with 20 queued, a new chunk dequeues one and becomes the 20th.
        /// </summary>
        private void QueueReplay(MatchReplayRecorder.Chunk chunk)
        {
            if (string.IsNullOrEmpty(Origin)) return;
            while (replayQueue.Count >= 20) replayQueue.Dequeue();
            replayQueue.Enqueue(chunk);
            if (!uploadingReplay) StartCoroutine(UploadReplays());
        }

        /// <summary>
        /// Uploads queued chunks one at a time, in order. Each chunk gets up to three attempts; a
        /// success or any 4xx response counts as done, so client errors are not retried, and after
        /// three failed attempts the chunk is dropped anyway so one chunk cannot stall the queue.
        /// </summary>
        private IEnumerator UploadReplays()
        {
            uploadingReplay = true;
            while (replayQueue.Count > 0)
            {
                // Peek leaves the chunk at the head of the queue until its attempts end.
                MatchReplayRecorder.Chunk chunk = replayQueue.Peek();
                ReplayUpload upload = new ReplayUpload { matchId = chunk.MatchId, seq = chunk.Seq, data = chunk.Data, durationMs = chunk.DurationMs, final = chunk.Final };
                string body = JsonUtility.ToJson(upload);
                bool sent = false;
                for (int attempt = 0; attempt < 3 && !sent; attempt++)
                {
                    using (UnityWebRequest request = CreateRequest("replay-chunk", body))
                    {
                        // A null request means no valid origin or no session ticket; the whole
                        // queue is discarded because later chunks would fail the same way.
                        if (request == null) { replayQueue.Clear(); break; }
                        yield return request.SendWebRequest();
                        sent = request.result == UnityWebRequest.Result.Success ||
                            (request.responseCode >= 400 && request.responseCode < 500);
                    }
                    // Backoff grows linearly: 3 s after the first failure, 6 s after the second, 9
                    // s after the third. The realtime wait ignores Time.timeScale.
                    if (!sent) yield return new WaitForSecondsRealtime(3f * (attempt + 1));
                }
                // Guarded because a null request above may already have cleared the queue.
                if (replayQueue.Count > 0) replayQueue.Dequeue();
            }
            uploadingReplay = false;
        }

        /// <summary>
        /// Builds an authenticated POST to api/admin with the action in the query string. The
        /// origin must be an absolute https URI at the root path with no user info or query, so the
        /// relative path always resolves under that host. Returns null when that check fails or no
        /// session ticket exists; the caller owns and disposes the returned request.
        /// </summary>
        private UnityWebRequest CreateRequest(string action, string body)
        {
            if (!Uri.TryCreate(Origin, UriKind.Absolute, out var origin) || origin.Scheme != "https" || origin.AbsolutePath != "/" || !string.IsNullOrEmpty(origin.UserInfo) || !string.IsNullOrEmpty(origin.Query)) return null;
            var request = new UnityWebRequest(new Uri(origin, "api/admin?action=" + action), "POST");
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 20;
            request.SetRequestHeader("Content-Type", "application/json");
            string sessionTicket = PitchFireBackendService.Instance?.AdministrationSessionTicket;
            // The request already built is disposed here because the caller's using block never
            // receives it.
            if (string.IsNullOrEmpty(sessionTicket)) { request.Dispose(); return null; }
            request.SetRequestHeader("Authorization", "Bearer " + sessionTicket);
            return request;
        }

        private void Update()
        {
            // F8 toggles the panel; opening it frees the cursor for the GUI, and closing it
            // re-locks the cursor only when a match is running and nothing else is blocking
            // gameplay input.
            if (Keyboard.current != null && Keyboard.current.f8Key.wasPressedThisFrame)
            {
                visible = !visible;
                MatchUiState.AdministrationOpen = visible;
                if (visible) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
                else if (PartySession.MatchStarted && !MatchUiState.GameplayInputBlocked) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
            }
            // Expired pairing codes are cleared here so the panel stops showing the countdown.
            if (code.Length > 0 && Time.unscaledTime >= codeExpiry) code = "";
            // Heartbeats are only sent by the hosting server during a started, non-practice match,
            // and never while another Post is outstanding.
            if (busy || !PartySession.MatchStarted || !FishNet.InstanceFinder.IsServerStarted || PracticeSession.IsActive) return;
            // A missing social session gives the default broadcast, whose empty SessionId the next
            // check rejects.
            MatchFlowBroadcast flow = MatchSocialSession.Instance?.State ?? default;
            if (string.IsNullOrEmpty(flow.SessionId) || flow.Round < 1 || string.IsNullOrEmpty(Origin)) return;
            // Joining match identity and the ended flag means the same round switching to ended
            // changes the key.
            string reportState = MatchIdentity.Format(flow) + ":" + flow.Ended;
            // Skips only when the interval has not passed and nothing changed; either an elapsed
            // interval or a changed state is enough to report.
            if (Time.unscaledTime < nextReport && reportState == lastReportState) return;
            lastReportState = reportState;
            // A just-ended round must reach Administration promptly, independent
            // of the normal periodic ping cadence.
            nextReport = Time.unscaledTime + 15f;
            // Moderation ids merge the current ban list with spectating observers, with duplicates
            // removed; a null player list is sent as empty, and Steam ids go out as decimal
            // strings.
            var heartbeat = new Heartbeat
            {
                sessionId = flow.SessionId, round = flow.Round, red = flow.Red, blue = flow.Blue, ended = flow.Ended,
                moderationSteamIds = MatchBanEnforcement.TrackedIds.Concat(CustomMatchSpectator.ObserverIdentities).Distinct().ToArray(),
                players = (flow.Players ?? Array.Empty<MatchResultPlayer>()).Select(p => new Player { name = p.Name, steamId = p.SteamId.ToString(), team = p.Team, ping = p.PingMilliseconds, bot = p.Bot, connected = p.Connected }).ToArray()
            };
            // Post parses the response of this call as a ban list.
            StartCoroutine(Post("heartbeat", body: JsonUtility.ToJson(heartbeat), pairing: false));
        }

        /// <summary>
        /// Runs one administration call and reports the outcome through status. It checks the
        /// origin itself, so a bad configuration only sets a message. busy is set after that check
        /// and cleared on every later exit, including a missing session ticket.
        /// </summary>
        private IEnumerator Post(string action, string body, bool pairing)
        {
            if (!Uri.TryCreate(Origin, UriKind.Absolute, out var origin) || origin.Scheme != "https" || origin.AbsolutePath != "/" || !string.IsNullOrEmpty(origin.UserInfo) || !string.IsNullOrEmpty(origin.Query)) { status = "Administration endpoint is not configured."; yield break; }
            busy = true;
            using (UnityWebRequest request = new UnityWebRequest(new Uri(origin, "api/admin?action=" + action), "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.downloadHandler = new DownloadHandlerBuffer(); request.timeout = 10;
                request.SetRequestHeader("Content-Type", "application/json");
                string sessionTicket = PitchFireBackendService.Instance?.AdministrationSessionTicket;
                if (string.IsNullOrEmpty(sessionTicket)) { status = "Sign in to PlayFab first."; busy = false; yield break; }
                request.SetRequestHeader("Authorization", "Bearer " + sessionTicket);
                yield return request.SendWebRequest();
                // Any non-success result, HTTP errors included, also holds back the next heartbeat
                // for 30 s unless the report state changes.
                if (request.result != UnityWebRequest.Result.Success) { status = "Administration unavailable or access denied (" + request.responseCode + ")."; nextReport = Time.unscaledTime + 30f; }
                else if (pairing)
                {
                    var pair = JsonUtility.FromJson<Pair>(request.downloadHandler.text);
                    code = pair.code ?? "";
                    // The server's lifetime is clamped to 1–90 s: 0 or a negative value gives 1 s,
                    // 300 gives 90 s.
                    codeExpiry = Time.unscaledTime + Mathf.Clamp(pair.expiresSeconds, 1, 90);
                    GUIUtility.systemCopyBuffer = code;
                    status = "Temporary code copied. Paste it into the admin page within 90 seconds.";
                    // admin.html resolves against the validated origin root.
                    Application.OpenURL(new Uri(origin, "admin.html").AbsoluteUri);
                }
                else
                {
                    var result = JsonUtility.FromJson<ReportResult>(request.downloadHandler.text);
                    // The server's list is passed straight on: null keeps the current bans, any
                    // array replaces them.
                    MatchBanEnforcement.Apply(result.bannedSteamIds);
                    // A pending pairing message is not overwritten by routine heartbeat results.
                    if (code.Length == 0) status = "Match directory updated.";
                }
            }
            busy = false;
        }

        /// <summary>
        /// Immediate-mode panel, drawn on every GUI pass while visible.
        /// </summary>
        private void OnGUI()
        {
            if (!visible) return;
            GUILayout.BeginArea(new Rect(40, 90, 540, 310), GUI.skin.box); GUILayout.Label("ZALDAVO ADMINISTRATION [F8]");
            GUILayout.Label("Match ID: " + MatchIdentity.Current);
            if (GUILayout.Button("Copy match ID")) GUIUtility.systemCopyBuffer = MatchIdentity.Current;
            GUILayout.Label("Only the server-verified owner/admin account can sign in.");
            // Disables the pairing and spectate buttons while a Post runs; re-enabled before the
            // status labels so they never appear greyed out.
            GUI.enabled = !busy;
            if (GUILayout.Button("Open admin panel")) StartCoroutine(Post("pair", body: "{}", pairing: true));
            if (!MatchUiState.Spectating && GUILayout.Button("Spectate this custom match (owner/admin)"))
                CustomMatchSpectator.RequestMode();
            GUILayout.Label(CustomMatchSpectator.Status);
            GUI.enabled = true;
            GUILayout.Label(status);
            // Rounds up, so 0.2 s left shows as 1 second.
            if (code.Length > 0) GUILayout.Label("Sign-in code expires in " + Mathf.CeilToInt(codeExpiry - Time.unscaledTime) + " seconds.");
            GUILayout.EndArea();
        }

        /// <summary>
        /// Clears the shared flag so other UI does not stay in administration mode after this
        /// object is destroyed.
        /// </summary>
        private void OnDestroy() => MatchUiState.AdministrationOpen = false;

        /// <summary>
        /// Serializable payloads: JsonUtility maps public field names directly to JSON keys, so
        /// renaming a field changes the wire format.
        /// </summary>
        [Serializable] private class Player { public string name, steamId; public int team, ping; public bool bot, connected; }

        [Serializable]
        private class Heartbeat
        {
            public string sessionId; public int round, red, blue; public bool ended;
            public Player[] players; public string[] moderationSteamIds;
        }
        [Serializable] private class Pair { public string code; public int expiresSeconds; }
        [Serializable] private class ReportResult { public string[] bannedSteamIds; }
        [Serializable] private class ReplayUpload { public string matchId, data; public int seq, durationMs; public bool final; }
    }

    // Small copyable credential plus an opaque nonce/MAC. The credential itself
    // is never sent after allocation.
    public sealed class MatchAdmission : IDisposable
    {
        /// <summary>
        /// Key is the 32-byte credential. Connection is set when a connection proves the key and
        /// cleared on Disconnect, so each member is bound to one connection at a time.
        /// </summary>
        private sealed class Member { public byte[] Key; public int Team; public int? Connection; }
        /// <summary>
        /// Nonce issued to one connection, valid for 15 s.
        /// </summary>
        private sealed class Challenge { public string Nonce; public DateTime Expires; }

        private readonly string matchId;
        private readonly DateTime expires;
        /// <summary>
        /// Keyed by entity id with ordinal comparison, so ids that differ only in case are distinct
        /// members.
        /// </summary>
        private readonly Dictionary<string, Member> members = new Dictionary<string, Member>(StringComparer.Ordinal);
        /// <summary>
        /// At most one outstanding challenge per connection and 32 in total.
        /// </summary>
        private readonly Dictionary<int, Challenge> challenges = new Dictionary<int, Challenge>();
        private bool disposed;

        /// <summary>
        /// The expiry must be a UTC DateTime so comparisons against nowUtc share one time base; the
        /// match id is limited to 128 characters.
        /// </summary>
        public MatchAdmission(string matchId, DateTime expiresUtc)
        {
            if (string.IsNullOrWhiteSpace(matchId) || matchId.Length > 128 || expiresUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("Invalid allocation identity or expiry.");
            this.matchId = matchId;
            expires = expiresUtc;
        }

        /// <summary>
        /// Registers up to six members, on team 0 or 1, each once. Returns the fresh random key as
        /// Base64; 32 bytes always encode to 44 characters, which Prove checks. The key is only
        /// returned here, so the caller must hand it to the member.
        /// </summary>
        public string AddMember(string entityId, int team)
        {
            if (disposed || string.IsNullOrWhiteSpace(entityId) || entityId.Length > 128 ||
                team < 0 || team > 1 || members.Count >= 6 || members.ContainsKey(entityId)) throw new InvalidOperationException("Invalid or duplicate allocated member.");
            byte[] key = RandomBytes(32); members.Add(entityId, new Member { Key = key, Team = team });
            return Convert.ToBase64String(key);
        }

        /// <summary>
        /// Issues a fresh 32-byte nonce (44 Base64 characters) for a connection. Throws when the
        /// admission has expired, 32 challenges are pending, or this connection already has one;
        /// Verify or Disconnect must remove it before Begin can be called again.
        /// </summary>
        public string Begin(int connection, DateTime nowUtc)
        {
            if (disposed || nowUtc >= expires || challenges.Count >= 32 || challenges.ContainsKey(connection)) throw new InvalidOperationException("Admission unavailable.");
            string nonce = Convert.ToBase64String(RandomBytes(32));
            challenges.Add(connection, new Challenge { Nonce = nonce, Expires = nowUtc.AddSeconds(15) });
            return nonce;
        }

        /// <summary>
        /// Checks a client's proof against the nonce issued to this connection. On success it binds
        /// the member to the connection and outputs its team; every failure returns false with team
        /// -1.
        /// </summary>
        public bool Verify(int connection, string entityId, string proof, DateTime nowUtc, out int team)
        {
            team = -1;
            Challenge challenge; if (disposed || !challenges.TryGetValue(connection, out challenge)) return false;
            challenges.Remove(connection); // single-use before blocking crypto work
            Member member;
            // The proof must be 44 characters, the Base64 length of a 32-byte HMAC-SHA256; a
            // member already bound to a connection is refused.
            if (nowUtc >= expires || nowUtc >= challenge.Expires || entityId == null || proof == null ||
                proof.Length != 44 || !members.TryGetValue(entityId, out member) || member.Connection.HasValue) return false;
            // Malformed Base64 counts as a failed proof rather than an exception.
            byte[] supplied; try { supplied = Convert.FromBase64String(proof); } catch (FormatException) { return false; }
            byte[] expected = Compute(member.Key, matchId, entityId, challenge.Nonce);
            if (supplied.Length != expected.Length) return false;
            // Every byte is compared and the differences are OR-ed with no early exit, so timing
            // does not depend on how many leading bytes match.
            int diff = 0;
            for (int i = 0; i < expected.Length; i++) diff |= supplied[i] ^ expected[i];
            if (diff != 0) return false;
            member.Connection = connection; team = member.Team; return true;
        }

        /// <summary>
        /// Drops the connection's pending challenge and unbinds any member bound to it, so that
        /// member can be verified again from a new connection.
        /// </summary>
        public void Disconnect(int connection)
        {
            challenges.Remove(connection);
            foreach (Member member in members.Values) if (member.Connection == connection) member.Connection = null;
        }

        /// <summary>
        /// Client-side counterpart of Verify: turns the credential from AddMember and a nonce from
        /// Begin into the proof string. Both must decode to exactly 32 bytes, and the decoded key
        /// is zeroed in finally whether or not the proof succeeds.
        /// </summary>
        public static string Prove(string credential, string matchId, string entityId, string nonce)
        {
            if (credential == null || credential.Length != 44 || string.IsNullOrWhiteSpace(matchId) || matchId.Length > 128 ||
                string.IsNullOrWhiteSpace(entityId) || entityId.Length > 128 || nonce == null || nonce.Length != 44) throw new ArgumentException("Malformed admission challenge.");
            byte[] key = Convert.FromBase64String(credential);
            try { if (key.Length != 32 || Convert.FromBase64String(nonce).Length != 32) throw new ArgumentException("Malformed admission key or nonce."); return Convert.ToBase64String(Compute(key, matchId, entityId, nonce)); }
            finally { Array.Clear(key, 0, key.Length); }
        }

        /// <summary>
        /// HMAC-SHA256 over a versioned tag and length-prefixed ids, so field boundaries are
        /// unambiguous: match "ab" with entity "c" gives "2:ab1:c", while "a" with "bc" gives
        /// "1:a2:bc". The nonce needs no prefix because Begin and Prove both fix its length.
        /// </summary>
        private static byte[] Compute(byte[] key, string match, string entity, string nonce)
        {
            string message = "ZaldaVoAdmission.v1|" + match.Length + ":" + match + entity.Length + ":" + entity + nonce;
            using (HMACSHA256 hmac = new HMACSHA256(key)) return hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
        }

        /// <summary>
        /// Fills the buffer from the cryptographic random number generator.
        /// </summary>
        private static byte[] RandomBytes(int size)
        {
            byte[] bytes = new byte[size];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Zeroes every key before dropping the members; afterwards AddMember, Begin and Verify all
        /// refuse work.
        /// </summary>
        public void Dispose()
        {
            foreach (Member member in members.Values) Array.Clear(member.Key, 0, member.Key.Length);
            members.Clear(); challenges.Clear(); disposed = true;
        }
    }

    /// <summary>
    /// Static ban list shared by the heartbeat response handling and server connection handling.
    /// </summary>
    public static class MatchBanEnforcement
    {
        /// <summary>
        /// Set while a banned client is being returned to the menu, so repeated notices are
        /// ignored.
        /// </summary>
        public static bool DisconnectedForBan { get; internal set; }

        /// <summary>
        /// Ensures one persistent receiver exists after the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Listen()
        {
            if (UnityEngine.Object.FindFirstObjectByType<MatchBanNoticeReceiver>() == null)
                UnityEngine.Object.DontDestroyOnLoad(new GameObject("Ban notice receiver").AddComponent<MatchBanNoticeReceiver>().gameObject);
        }

        private static readonly HashSet<ulong> banned = new HashSet<ulong>();
        /// <summary>
        /// Decimal strings, the same form as the heartbeat's moderation ids.
        /// </summary>
        public static string[] TrackedIds => banned.Select(id => id.ToString()).ToArray();
        /// <summary>
        /// 0 is the unknown-identity value from Identity, so it is never treated as banned.
        /// </summary>
        public static bool IsBanned(ulong steamId) => steamId != 0 && banned.Contains(steamId);

        /// <summary>
        /// Resolves a connection's Steam id. A verified room record wins, and when verification is
        /// required without one the result is 0. Otherwise the host's own client uses the local
        /// Steam id, and any other connection falls back to its transport address parsed as a
        /// number.
        /// </summary>
        public static ulong Identity(NetworkConnection connection)
        {
            if (connection == null) return 0;
            VerifiedServerPlayer player;
            if (VerifiedServerPlayers.TryGet(connection.ClientId, out player)) return player.SteamId;
            // Friend/live room admission must fail closed. Only offline/loopback
            // play may use a local identity when there are no room verifications.
            if (VerifiedServerPlayers.Required) return 0;
            if (connection.IsLocalClient && SteamClient.IsValid) return SteamClient.SteamId.Value;
            // TryParse leaves parsed at 0 when the address is not numeric, so such connections map
            // to the unknown identity.
            ulong parsed; ulong.TryParse(InstanceFinder.NetworkManager.TransportManager.Transport.GetConnectionAddress(connection.ClientId), out parsed);
            return parsed;
        }

        /// <summary>
        /// An array replaces the whole set, so an empty array lifts every ban, and entries that are
        /// not valid unsigned integers are skipped. On a running server, connected clients that now
        /// match the list are removed.
        /// </summary>
        public static void Apply(string[] steamIds)
        {
            if (steamIds == null) return; // absent compatibility field never unbans/kicks
            banned.Clear();
            foreach (string text in steamIds ?? Array.Empty<string>())
            {
                ulong id; if (ulong.TryParse(text, out id)) banned.Add(id);
            }
            if (!InstanceFinder.IsServerStarted) return;
            // ToArray takes a snapshot because Remove disconnects clients during the loop.
            foreach (NetworkConnection connection in InstanceFinder.ServerManager.Clients.Values.ToArray())
                if (IsBanned(Identity(connection))) Remove(connection);
        }

        /// <summary>
        /// Marks the player as leaving, then broadcasts the ban notice before disconnecting so the
        /// client can show why it was removed; null or inactive connections are ignored.
        /// </summary>
        public static void Remove(NetworkConnection connection)
        {
            if (connection == null || !connection.IsActive) return;
            MatchRosterState.MarkLeaving(Identity(connection));
            InstanceFinder.ServerManager.Broadcast(connection, default(MatchBanNotice), true);
            connection.Disconnect(false);
        }

        /// <summary>
        /// Clears static state at subsystem registration, so each play session starts with no bans
        /// even if static fields survived from a previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { banned.Clear(); DisconnectedForBan = false; }
    }

    public sealed class MatchBanNoticeReceiver : MonoBehaviour
    {
        private FishNet.Managing.NetworkManager network;
        /// <summary>
        /// Polls until a NetworkManager exists, then registers the notice handler once; the stored
        /// reference stops further registration and is reused to unregister.
        /// </summary>
        private void Update()
        {
            if (network != null || InstanceFinder.NetworkManager == null) return;
            network = InstanceFinder.NetworkManager;
            network.ClientManager.RegisterBroadcast<MatchBanNotice>(OnNotice);
        }

        /// <summary>
        /// Later notices are ignored until the current return-to-menu sequence finishes.
        /// </summary>
        private void OnNotice(MatchBanNotice notice, Channel channel)
        {
            if (MatchBanEnforcement.DisconnectedForBan) return;
            MatchBanEnforcement.DisconnectedForBan = true;
            StartCoroutine(Return());
        }

        /// <summary>
        /// Leaves the match and waits up to 45 unscaled seconds for the MainMenu scene, then one
        /// more frame. It then shows the ban popup and clears the flag; the popup still appears if
        /// the deadline passes first.
        /// </summary>
        private IEnumerator Return()
        {
            PartyNetworkResilience.ReturnToMainMenu();
            float deadline = Time.unscaledTime + 45f;
            while (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainMenu" && Time.unscaledTime < deadline)
                yield return null;
            yield return null; // lobby/list UI has entered the destination first
            PopupManager.Popup_Show(new PopupContent("ACCOUNT BANNED", "Your account is banned from online matches. Contact the game administrator to appeal.", true, null, null));
            MatchBanEnforcement.DisconnectedForBan = false;
        }

        private void OnDestroy()
        {
            if (network != null) network.ClientManager.UnregisterBroadcast<MatchBanNotice>(OnNotice);
        }
    }

    /// <summary>
    /// Serializable payload stored under DataKey, whose v1 suffix versions the format; Phase,
    /// DeadlineUtc, Accepted and Total mirror MatchReadyCheck's public state.
    /// </summary>
    [Serializable] public sealed class MatchOffer
    {
        public const string DataKey = "PitchFire.MatchOffer.v1";
        public string MatchId;
        public string Phase;
        public long DeadlineUtc;
        public int Accepted;
        public int Total;
        public bool Requeue;
    }

    /// <summary>
    /// One member's vote for one match, stored under its own versioned key.
    /// </summary>
    [Serializable] public sealed class MatchDecision
    {
        public const string DataKey = "PitchFire.MatchDecision.v1";
        public string MatchId;
        public string Decision; // Ready / Accept / Decline
    }

    /// <summary>
    /// Two-stage vote. When every member is Ready in Waiting, the phase moves to Accepting with a
    /// new deadline 15 past now. All Accept there gives Accepted, while any Decline or a passed
    /// deadline gives Canceled; Accepted and Canceled are final.
    /// </summary>
    public sealed class MatchReadyCheck
    {
        /// <summary>
        /// Member id to latest vote; an empty string means no vote yet.
        /// </summary>
        private readonly Dictionary<string, string> decisions;
        public string Phase { get; private set; } = "Waiting";
        public long DeadlineUtc { get; private set; }
        public int Accepted => decisions.Values.Count(value => value == "Accept");
        public int Total => decisions.Count;

        /// <summary>
        /// Duplicate member ids make ToDictionary throw, and the roster must hold 2 to 6 members.
        /// The first deadline is 60 past now.
        /// </summary>
        public MatchReadyCheck(IEnumerable<string> members, long now)
        {
            decisions = members.ToDictionary(id => id, _ => "", StringComparer.Ordinal);
            if (decisions.Count < 2 || decisions.Count > 6) throw new ArgumentException("Invalid ready-check roster");
            DeadlineUtc = now + 60;
        }

        public bool DidAccept(string id) => decisions.TryGetValue(id, out string value) && value == "Accept";

        // Applies a batch of responses with accepts first, then readies, then the rest.
        public void SubmitBatch(IEnumerable<KeyValuePair<string, string>> responses, long now)
        {
            // OrderBy is stable, so responses of the same kind keep their order. An Accept is only
            // stored if the phase is already Accepting when it is applied: with A already Ready
            // and the batch {A: Accept, B: Ready}, A's Accept is ignored in Waiting, then B's
            // Ready moves the phase to Accepting.
            foreach (KeyValuePair<string, string> response in responses.OrderBy(pair => pair.Value == "Accept" ? 0 : pair.Value == "Ready" ? 1 : 2))
                Submit(response.Key, response.Value, now);
        }

        /// <summary>
        /// Advances first so a passed deadline cancels before the vote is counted. Accept and
        /// Decline cannot be changed, but Ready can become Accept. Decline is taken in any open
        /// phase, Ready only in Waiting and Accept only in Accepting; other votes and unknown ids
        /// are ignored.
        /// </summary>
        public void Submit(string id, string decision, long now)
        {
            Advance(now);
            if (Phase == "Accepted" || Phase == "Canceled" || !decisions.ContainsKey(id)) return;
            if (decisions[id] == "Accept" || decisions[id] == "Decline") return; // final vote
            if (decision == "Decline" || (decision == "Ready" && Phase == "Waiting") || (decision == "Accept" && Phase == "Accepting"))
                decisions[id] = decision;
            // Advancing again lets the new vote finish or cancel the check at once.
            Advance(now);
        }

        public void Advance(long now)
        {
            if (Phase == "Accepted" || Phase == "Canceled") return;
            // Cancellation is checked before any progress, so a Decline wins even if everyone else
            // has accepted.
            if (now >= DeadlineUtc || decisions.Values.Any(value => value == "Decline")) {
                Phase = "Canceled";
                return;
            }
            if (Phase == "Waiting" && decisions.Values.All(value => value == "Ready")) {
                Phase = "Accepting";
                DeadlineUtc = now + 15;
                return;
            }
            // Accept votes are only stored in Accepting, so this completes only from that phase;
            // Total is at least 2, so it never fires on an empty roster.
            if (Accepted == Total) Phase = "Accepted";
        }
    }
}
