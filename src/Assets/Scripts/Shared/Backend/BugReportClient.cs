/*
 * Gathers bug-report material and posts it to the administration endpoint. A handler hooked at
 * startup copies every non-plain log message from any thread into a bounded queue, guarded by a
 * lock, and SampleFrame keeps a smoothed frame rate in a static field. Diagnostics snapshots
 * build, hardware, display, scene, network and backend state as text rows. The Submit coroutine
 * joins the report fields, the queued log and those rows into one hand-built JSON body, POSTs it
 * with the backend's session ticket as a bearer token, and gives the outcome and a user-facing
 * message to its callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FishNet;
using FishNet.Managing;
using Steamworks;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Unity.FPS.Party.Backend
{
    /// <summary>
    /// Player bug reports: a description, a rolling excerpt of the game log and a table of general
    /// client diagnostics (build, hardware, settings, scene, network and backend state), sent to the
    /// rate-limited administration endpoint. Nothing about the sender's
    /// Steam account or friends is collected beyond their display name and SteamID64.
    /// </summary>
    public static class BugReportClient
    {
        /// <summary>
        /// Id and display label pairs; Submit does not check its category argument against this
        /// list.
        /// </summary>
        public static readonly (string Id, string Label)[] Categories =
        {
            ("bug", "Bug"),
            ("crash", "Crash / freeze"),
            ("performance", "Performance"),
            ("network", "Connection"),
            ("account", "Stats / account"),
            ("ui", "Menus / UI"),
            ("other", "Other"),
        };

        /// <summary>
        /// Once the queue holds more than this many lines, the oldest are dropped.
        /// </summary>
        const int k_MaxLogLines = 60;
        static readonly Queue<string> s_Log = new Queue<string>();
        /// <summary>
        /// The log handler may run on any thread while RecentLog reads on another, so every queue
        /// access takes this lock.
        /// </summary>
        static readonly object s_LogLock = new object();
        /// <summary>
        /// Zero means no frame has been sampled yet.
        /// </summary>
        static float s_FpsSmoothed;

        /// <summary>
        /// Field names must match the reply's JSON keys exactly, because JsonUtility maps them by
        /// name.
        /// </summary>
        [Serializable]
        class Reply
        {
            public bool ok;
            public string id;
            public string error;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Init()
        {
            // Runs before scene load so a new play session starts with an empty log and exactly
            // one handler, since the removal comes before the addition.
            lock (s_LogLock)
            {
                s_Log.Clear();
            }
            Application.logMessageReceivedThreaded -= OnLog;
            Application.logMessageReceivedThreaded += OnLog;
        }

        static void OnLog(string message, string stackTrace, LogType type)
        {
            // Plain Log messages are skipped; warnings, errors, asserts and exceptions are kept.
            if (type == LogType.Log)
                return;
            var line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " [" + type + "] " + message;
            // Only the first stack-trace line is kept, to keep each entry short.
            if ((type == LogType.Exception || type == LogType.Error) && !string.IsNullOrEmpty(stackTrace))
                line += "\n    " + stackTrace.Split('\n')[0];
            // The 400-character cap counts the appended stack line too.
            if (line.Length > 400)
                line = line.Substring(0, 400);
            lock (s_LogLock)
            {
                s_Log.Enqueue(line);
                while (s_Log.Count > k_MaxLogLines)
                    s_Log.Dequeue();
            }
        }

        /// <summary>Cheap smoothed frame-rate sample for the diagnostics table; call once per frame.</summary>
        public static void SampleFrame()
        {
            // A 0.02 s frame gives 50 fps; a zero delta gives 0 rather than dividing by zero.
            var fps = Time.unscaledDeltaTime > 0f ? 1f / Time.unscaledDeltaTime : 0f;
            // The first sample seeds the value, then each moves it 10% of the way: smoothed 60 and
            // sample 30 give 57.
            s_FpsSmoothed = s_FpsSmoothed <= 0f ? fps : Mathf.Lerp(s_FpsSmoothed, fps, 0.1f);
        }

        public static string RecentLog()
        {
            lock (s_LogLock)
                return string.Join("\n", s_Log);
        }

        public static List<KeyValuePair<string, string>> Diagnostics()
        {
            var rows = new List<KeyValuePair<string, string>>();
            // Invariant culture keeps numbers the same on every locale; booleans come out as
            // "True" or "False".
            void add(string key, object value) => rows.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture)));

            add("version", Application.version);
            add("build", (Application.isEditor ? "editor " : Debug.isDebugBuild ? "debug " : "") + "dev-phase");
            add("os", SystemInfo.operatingSystem);
            add("cpu", SystemInfo.processorType + " x" + SystemInfo.processorCount);
            add("ram", SystemInfo.systemMemorySize + " MB");
            add("gpu", SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsMemorySize + " MB, " + SystemInfo.graphicsDeviceType + ")");
            var quality = QualitySettings.GetQualityLevel();
            // An index outside the names array is reported as the raw number.
            add("quality", quality >= 0 && quality < QualitySettings.names.Length ? QualitySettings.names[quality] : quality.ToString());
            add("resolution", Screen.width + "x" + Screen.height + " " + Screen.fullScreenMode);
            add("vsync / target fps", QualitySettings.vSyncCount + " / " + Application.targetFrameRate);
            // If SampleFrame was never called this falls back to Unity's smoothed delta, clamped
            // so it never divides by zero.
            add("fps", Mathf.RoundToInt(s_FpsSmoothed > 0f ? s_FpsSmoothed : 1f / Mathf.Max(0.0001f, Time.smoothDeltaTime)));
            add("scene", SceneManager.GetActiveScene().name);
            var manager = InstanceFinder.NetworkManager;
            // Server and client together means host, or practice when a practice session is
            // active; no manager or neither started means offline.
            var role = manager == null ? "offline" : manager.IsServerStarted && manager.IsClientStarted ? (PracticeSession.IsActive ? "practice" : "host") : manager.IsServerStarted ? "server" : manager.IsClientStarted ? "client" : "offline";
            add("network", role);
            if (manager != null && manager.IsClientStarted && manager.TimeManager != null)
                add("rtt", manager.TimeManager.RoundTripTime + " ms");
            add("match started", PartySession.MatchStarted);
            var backend = PitchFireBackendService.Instance;
            if (backend != null)
            {
                add("playfab", backend.PlayFabId);
                add("hosted test", backend.DevelopmentHostedTest);
                // Regions are listed only when both the configuration and its list exist.
                if (backend.Configuration?.ServerRegions != null)
                    add("regions", string.Join(",", backend.Configuration.ServerRegions));
            }
            add("steam", SteamClient.IsValid ? "online" : "offline");
            add("uptime", Mathf.RoundToInt(Time.realtimeSinceStartup) + " s");
            return rows;
        }

        public static IEnumerator Submit(string category, string title, string description, Action<bool, string> done)
        {
            var backend = PitchFireBackendService.Instance;
            // Without an absolute https origin the report fails at once and no request is made; a
            // missing backend also lands here, so backend is not null below.
            if (!Uri.TryCreate(backend?.Configuration?.AdministrationOrigin, UriKind.Absolute, out var administration) ||
                administration.Scheme != Uri.UriSchemeHttps)
            {
                done?.Invoke(false, "Bug reports are not configured. Use the website: Report a bug.");
                yield break;
            }
            var token = backend.AdministrationSessionTicket;
            if (string.IsNullOrEmpty(token))
            {
                done?.Invoke(false, "Not signed in to PitchFire online. Use the website: Report a bug.");
                yield break;
            }
            // Every addField ends with a comma, so the diagnostics object can follow directly and
            // the final "}}" closes both objects without a trailing comma.
            var json = new StringBuilder("{");
            addField("category", category);
            addField("title", title);
            addField("description", description);
            addField("version", Application.version);
            addField("name", SteamClient.IsValid ? SteamClient.Name : string.Empty);
            addField("steamId", SteamClient.IsValid ? SteamClient.SteamId.Value.ToString() : string.Empty);
            if (PartySession.MatchStarted)
                addField("matchId", MatchIdentity.Format(MatchSocialSession.Instance?.State ?? default));
            addField("log", RecentLog());
            json.Append("\"diagnostics\":{");
            var entries = Diagnostics();
            for (var i = 0; i < entries.Count; i++)
                json.Append(i > 0 ? "," : "").Append(Quote(entries[i].Key)).Append(':').Append(Quote(entries[i].Value));
            json.Append("}}");
            // A local function may be declared after its calls in C#.
            void addField(string key, string value) => json.Append('"').Append(key).Append("\":").Append(Quote(value)).Append(',');
            // The path is resolved relative to the origin, so any last path segment not ending in
            // a slash is replaced.
            using var request = new UnityWebRequest(new Uri(administration, "api/admin?action=bug"), UnityWebRequest.kHttpVerbPOST);
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json.ToString()));
            request.downloadHandler = new DownloadHandlerBuffer();
            // The timeout is in seconds.
            request.timeout = 15;
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + token);
            yield return request.SendWebRequest();
            Reply reply = null;
            // A non-JSON body, such as a proxy error page, makes parsing throw; reply then stays
            // null and the generic failure message is used.
            try
            {
                reply = JsonUtility.FromJson<Reply>(request.downloadHandler.text);
            }
            catch
            {
            }
            // Success needs both a successful transfer and ok set by the server. Otherwise HTTP
            // 429 wins, then the server's own error text, then a connection hint.
            if (request.result == UnityWebRequest.Result.Success && reply != null && reply.ok)
                done?.Invoke(true, "Bug report sent. Thank you!");
            else
                done?.Invoke(false, request.responseCode == 429 ? "Too many reports this hour. Try again later." : !string.IsNullOrEmpty(reply?.error) ? reply.error : "Could not send the report. Check your connection.");
        }

        /// <summary>
        /// Builds a JSON string literal: null becomes "", carriage returns are dropped, and quote,
        /// backslash, newline and tab get their short escapes.
        /// </summary>
        static string Quote(string value)
        {
            var builder = new StringBuilder("\"");
            var text = value ?? string.Empty;
            for (var i = 0; i < text.Length; i++)
            {
                var character = text[i];
                switch (character)
                {
                    case '\r': continue;
                    case '"': builder.Append("\\\""); continue;
                    case '\\': builder.Append("\\\\"); continue;
                    case '\n': builder.Append("\\n"); continue;
                    case '\t': builder.Append("\\t"); continue;
                }
                if (character < ' ')
                    builder.Append("\\u").Append(((int)character).ToString("x4"));
                else
                    builder.Append(character);
            }
            return builder.Append('"').ToString();
        }
    }
}
