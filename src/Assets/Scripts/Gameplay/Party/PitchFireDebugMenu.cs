/*
 * Adds a persistent IMGUI debug window, toggled with F12, that shows live diagnostics across nine
 * tabs and offers a few tools that only work where this machine runs the server. A static boot
 * hook creates one host object after the first scene loads, except in batch mode, and its
 * component records Unity log messages from any thread into a shared queue of at most 400 lines.
 * Update keeps a smoothed frame rate and a worst-frame figure. On F12 it closes the window, or
 * opens it in the editor, in a development build or once a staff role is known, or otherwise
 * starts a coroutine that asks the backend's access endpoint for a role. OnGUI draws a short-lived
 * notice and, when open, the window, whose tab methods read the game, network, backend and
 * settings singletons every frame. Snapshot turns tabs into plain text for the clipboard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Timing;
using PlayFab.MultiplayerModels;
using Steamworks;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.Party.Backend;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace Unity.FPS.Party
{
    /// <summary>
    /// In-game debug menu (F12). It opens directly in the editor and in development builds.
    /// Elsewhere it opens only after the backend `access` check returns a staff role.
    /// </summary>
    public sealed class PitchFireDebugMenu : MonoBehaviour
    {
        /// <summary>
        /// Set by Boot so a second boot pass finds the existing menu and creates nothing.
        /// </summary>
        private static PitchFireDebugMenu s_Instance;

        /// <summary>
        /// True while the window is drawn; only Update, a successful staff check and the Close
        /// button change it.
        /// </summary>
        private bool m_Open;
        /// <summary>
        /// Guards against starting a second access request while one is still pending.
        /// </summary>
        private bool m_Checking;
        /// <summary>
        /// Role text returned by the backend, or null; any non-empty value unlocks the menu in
        /// release builds.
        /// </summary>
        private string m_StaffRole;
        private string m_Notice;
        /// <summary>
        /// Unscaled time after which OnGUI stops drawing m_Notice, so pausing or slowing the game
        /// does not keep a notice on screen.
        /// </summary>
        private float m_NoticeUntil;
        /// <summary>
        /// Index into Tabs, chosen by the selection grid; DrawWindow and Snapshot use the same
        /// numbering.
        /// </summary>
        private int m_Tab;
        private Vector2 m_Scroll;
        /// <summary>
        /// Starting position and size; GUILayout.Window returns the dragged or resized rect each
        /// frame and it is stored back here.
        /// </summary>
        private Rect m_Window = new Rect(40f, 40f, 620f, 640f);
        /// <summary>
        /// Starts at 60 so the first readings do not ramp up from zero.
        /// </summary>
        private float m_FpsSmoothed = 60f;
        private float m_WorstFrameMs;
        /// <summary>
        /// Unscaled time at which the worst-frame figure is cleared and a new 5 second window
        /// begins.
        /// </summary>
        private float m_WorstResetAt;
        /// <summary>
        /// Text of the last region ping run, shown on the Backend tab and included in its snapshot.
        /// </summary>
        private string m_LatencyResult = "";
        /// <summary>
        /// True while MeasureRegions is awaiting results; disables the measure button so runs do
        /// not overlap.
        /// </summary>
        private bool m_Measuring;
        private string m_LogFilter = "";
        private bool m_LogErrorsOnly;
        /// <summary>
        /// On by default, so log lines containing the hide marker are dropped from the Log tab
        /// view.
        /// </summary>
        private bool m_HideSentry = true;
        /// <summary>
        /// Created lazily in OnGUI, because GUI.skin can only be read during a GUI call.
        /// </summary>
        private GUIStyle m_Mono;
        private GUIStyle m_Header;

        /// <summary>
        /// Order matters: DrawWindow and Snapshot switch on these indices, so inserting a name
        /// shifts every later tab.
        /// </summary>
        private static readonly string[] Tabs = { "Overview", "Network", "Match", "Ball", "Player", "Backend", "Stats", "Settings", "Log" };
        /// <summary>
        /// Region names sent to the latency probe; the measured results are listed in this order.
        /// </summary>
        private static readonly string[] ProbeRegions = { "FranceCentral", "AustriaEast", "PolandCentral", "NorthEurope", "WestEurope" };

        // Recent Unity log lines, captured from boot so the Log tab works after the fact.
        private static readonly Queue<string> s_Log = new Queue<string>();
        /// <summary>
        /// OnLog can run on worker threads, so every read or change of s_Log takes this lock.
        /// </summary>
        private static readonly object s_LogLock = new object();

        /// <summary>
        /// Runs once the first scene has loaded; the created object survives later scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Batch mode has no screen or keyboard to drive the menu, and a non-null instance
            // means it already exists.
            if (s_Instance != null || Application.isBatchMode)
            {
                return;
            }

            GameObject host = new GameObject("PitchFire Debug Menu (F12)");
            // Keeps the menu, its log capture and its staff role across scene changes.
            DontDestroyOnLoad(host);
            // AddComponent triggers OnEnable at once, so log capture begins here.
            s_Instance = host.AddComponent<PitchFireDebugMenu>();
        }

        private void OnEnable()
        {
            // The threaded event also reports messages logged off the main thread, unlike
            // logMessageReceived.
            Application.logMessageReceivedThreaded += OnLog;
        }

        private void OnDisable()
        {
            Application.logMessageReceivedThreaded -= OnLog;
        }

        /// <summary>
        /// Builds "HH:mm:ss TYPE message"; plain Log messages carry no type word. An error thus
        /// reads like "12:00:01 ERROR text", which is the spaced token DrawLog's errors-only filter
        /// searches for. The stack trace is dropped.
        /// </summary>
        private static void OnLog(string message, string stack, LogType type)
        {
            string line = $"{DateTime.Now:HH:mm:ss} {(type == LogType.Log ? "" : type.ToString().ToUpperInvariant() + " ")}{message}";
            lock (s_LogLock)
            {
                // Appends, then drops the oldest lines until 400 remain, so memory stays bounded
                // however much is logged.
                s_Log.Enqueue(line);
                while (s_Log.Count > 400) s_Log.Dequeue();
            }
        }

        /// <summary>
        /// Editor and development builds skip the backend check entirely.
        /// </summary>
        private static bool AlwaysAllowed => Application.isEditor || Debug.isDebugBuild;

        private bool Allowed => AlwaysAllowed || !string.IsNullOrEmpty(m_StaffRole);

        /// <summary>
        /// A batch-mode process never counts, so host tools appear only in a player window that
        /// also runs the server.
        /// </summary>
        private static bool IsLocalServer =>
            InstanceFinder.NetworkManager != null && InstanceFinder.IsServerStarted && !Application.isBatchMode;

        private void Update()
        {
            // Unscaled so slow motion or a paused timeScale does not distort the readings.
            float dt = Time.unscaledDeltaTime;
            // Moves 5% of the way toward this frame's rate; from 60 with a 20 ms frame (50 fps)
            // the value becomes 60 + (50 − 60) × 0.05 = 59.5. The dt check avoids dividing by
            // zero.
            if (dt > 0f) m_FpsSmoothed = Mathf.Lerp(m_FpsSmoothed, 1f / dt, 0.05f);
            // Clears the peak every 5 seconds; the clear runs before the max so the current frame
            // still counts in the new window.
            if (Time.unscaledTime > m_WorstResetAt)
            {
                m_WorstFrameMs = 0f;
                m_WorstResetAt = Time.unscaledTime + 5f;
            }
            m_WorstFrameMs = Mathf.Max(m_WorstFrameMs, dt * 1000f);

            // Without a keyboard device nothing else in Update runs, but the frame stats above are
            // already updated.
            if (Keyboard.current == null || !Keyboard.current.f12Key.wasPressedThisFrame) return;

            // Closing never needs a check, so F12 always shuts an open window.
            if (m_Open)
            {
                m_Open = false;
                return;
            }

            if (Allowed)
            {
                m_Open = true;
                return;
            }

            // When a check is already running, extra presses are ignored until it finishes.
            if (!m_Checking) StartCoroutine(CheckStaff());
        }

        /// <summary>
        /// Asks the backend whether the signed-in account has a staff role. On success it stores
        /// the role and opens the window; otherwise it leaves m_StaffRole null and shows a refusal.
        /// m_Checking is cleared on every exit path.
        /// </summary>
        private IEnumerator CheckStaff()
        {
            m_Checking = true;
            // Shown for up to 10 s, about the request timeout; a later Notice call replaces it.
            Notice("Checking staff access…", 10f);

            PitchFireBackendService backend = PitchFireBackendService.Instance;
            string ticket = backend != null ? backend.AdministrationSessionTicket : null;
            string origin = backend?.Configuration?.AdministrationOrigin;
            // Without a session ticket or origin there is nothing to send, so the check ends
            // before any request.
            if (string.IsNullOrEmpty(ticket) || string.IsNullOrEmpty(origin))
            {
                Notice("Debug menu: sign in online first (staff only).", 4f);
                m_Checking = false;
                yield break;
            }

            // The relative path is resolved against the origin with standard Uri rules, so an
            // origin path without a trailing slash has its last segment replaced. The using block
            // disposes the request after the reply is handled.
            using (UnityWebRequest request = new UnityWebRequest(new Uri(new Uri(origin), "api/admin?action=access"), "POST"))
            {
                // An empty JSON object is sent as the body; the ticket travels only in the
                // Authorization header.
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes("{}"));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", "Bearer " + ticket);
                // Timeout is in seconds; a timeout yields a non-success result and therefore a
                // refusal.
                request.timeout = 10;
                yield return request.SendWebRequest();

                string role = null;
                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        // A reply without a role field leaves role null, which is treated as no
                        // access.
                        AccessReply reply = JsonUtility.FromJson<AccessReply>(request.downloadHandler.text);
                        role = reply?.role;
                    }
                    catch (ArgumentException)
                    {
                    }
                }

                // Overwrites any earlier role, so a failed recheck clears access that was granted
                // before.
                m_StaffRole = string.IsNullOrEmpty(role) ? null : role;
                if (Allowed)
                {
                    m_Open = true;
                    // An empty text with zero duration removes the "checking" notice at once.
                    Notice("", 0f);
                }
                else
                {
                    Notice("The debug menu is for PitchFire staff.", 3f);
                }
            }

            m_Checking = false;
        }

        /// <summary>
        /// Shape of the access reply for JsonUtility, which needs a serializable class with a
        /// public field named exactly role.
        /// </summary>
        [Serializable]
        private sealed class AccessReply
        {
            public string role;
        }

        /// <summary>
        /// Replaces any notice still on screen; seconds counts from now in unscaled time.
        /// </summary>
        private void Notice(string text, float seconds)
        {
            m_Notice = text;
            m_NoticeUntil = Time.unscaledTime + seconds;
        }

        // ---------------------------------------------------------------- drawing

        private void OnGUI()
        {
            // The notice is drawn even while the window is closed, since denials and check
            // progress appear before it opens.
            if (!string.IsNullOrEmpty(m_Notice) && Time.unscaledTime < m_NoticeUntil)
            {
                // Centred horizontally: the 360 px box starts 180 px left of the screen's
                // midpoint.
                GUI.Box(new Rect(Screen.width / 2f - 180f, 20f, 360f, 26f), m_Notice);
            }

            if (!m_Open) return;

            if (m_Mono == null)
            {
                m_Mono = new GUIStyle(GUI.skin.label)
                {
                    font = Font.CreateDynamicFontFromOSFont("Consolas", 12),
                    fontSize = 12,
                    wordWrap = false,
                    richText = true,
                };
            }
            if (m_Header == null)
            {
                m_Header = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 13 };
            }

            // Title shows the granted staff role, or "dev" when access came from the editor or a
            // development build.
            m_Window = GUILayout.Window(331538, m_Window, DrawWindow, "PitchFire debug (F12)" + (m_StaffRole != null ? "  ·  " + m_StaffRole : AlwaysAllowed ? "  ·  dev" : ""));
        }

        /// <summary>
        /// Window callback: tab picker, scrolling tab body, then a copy/close button row and a drag
        /// strip.
        /// </summary>
        private void DrawWindow(int id)
        {
            // Five columns puts the nine tabs on two rows.
            m_Tab = GUILayout.SelectionGrid(m_Tab, Tabs, 5);
            // Scroll area height leaves about 110 px of the window for the tab rows and button
            // row.
            m_Scroll = GUILayout.BeginScrollView(m_Scroll, GUILayout.Height(m_Window.height - 110f));

            // A tab that throws shows its error text in place of its content, and the scroll view
            // is still closed below.
            try
            {
                switch (m_Tab)
                {
                    case 0: DrawOverview(); break;
                    case 1: DrawNetwork(); break;
                    case 2: DrawMatch(); break;
                    case 3: DrawBall(); break;
                    case 4: DrawPlayer(); break;
                    case 5: DrawBackend(); break;
                    case 6: DrawStats(); break;
                    case 7: DrawSettings(); break;
                    case 8: DrawLog(); break;
                }
            }
            catch (Exception ex)
            {
                GUILayout.Label("Section error: " + ex.Message);
            }

            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Copy this tab"))
            {
                GUIUtility.systemCopyBuffer = Snapshot(m_Tab);
            }
            if (GUILayout.Button("Copy everything"))
            {
                // Runs Snapshot for every tab index 0 to 8, separating tabs with a blank line.
                GUIUtility.systemCopyBuffer = string.Join("\n\n", Enumerable.Range(0, Tabs.Length).Select(Snapshot));
            }
            if (GUILayout.Button("Close", GUILayout.Width(80f)))
            {
                m_Open = false;
            }
            GUILayout.EndHorizontal();

            // The 10000 px width makes the whole title strip a drag handle whatever the window's
            // width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        /// <summary>
        /// One labelled line: fixed 190 px label column, value in monospace; a null value shows as
        /// a dash.
        /// </summary>
        private void Row(string label, object value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(190f));
            GUILayout.Label(value?.ToString() ?? "—", m_Mono);
            GUILayout.EndHorizontal();
        }

        private void Head(string text)
        {
            GUILayout.Space(6f);
            GUILayout.Label(text, m_Header);
        }

        /// <summary>
        /// Returns whether host tools may be drawn; when not, it prints the reason, and callers
        /// return so no buttons appear.
        /// </summary>
        private static bool ServerOnly(string what)
        {
            if (IsLocalServer) return true;
            GUILayout.Label("<i>" + what + ": only where this PC is the server (practice / your custom match).</i>");
            return false;
        }

        /// <summary>
        /// A running server and client together is a host, or practice while a practice session is
        /// active; server alone reads as dedicated.
        /// </summary>
        private static string Role()
        {
            NetworkManager nm = InstanceFinder.NetworkManager;
            if (nm == null) return "Offline";
            if (nm.IsServerStarted && nm.IsClientStarted) return PracticeSession.IsActive ? "Practice (local host)" : "Host";
            if (nm.IsServerStarted) return "Dedicated server";
            if (nm.IsClientStarted) return "Client";
            return "Offline";
        }

        private void DrawOverview()
        {
            Head("Build");
            Row("Version", Application.version);
            // Editor is checked first because debug-build checks are also true inside the editor.
            Row("Build type", Application.isEditor ? "Editor" : (Debug.isDebugBuild ? "Development" : "Release"));
            Row("Development phase", "yes (one build; hosted test via launcher)");
            Row("Hosted test mode", PitchFireBackendService.Instance != null && PitchFireBackendService.Instance.DevelopmentHostedTest);
            Row("Scene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

            Head("Performance");
            Row("FPS (smoothed)", m_FpsSmoothed.ToString("0"));
            Row("Worst frame (5 s)", m_WorstFrameMs.ToString("0.0") + " ms");
            // Looks up the current quality level's display name by index.
            Row("Quality", QualitySettings.names[QualitySettings.GetQualityLevel()]);
            Row("Resolution", $"{Screen.width}x{Screen.height} {Screen.fullScreenMode} @ {Screen.currentResolution.refreshRateRatio.value:0} Hz");
            Row("VSync / target FPS", $"{QualitySettings.vSyncCount} / {Application.targetFrameRate}");
            Row("GPU", SystemInfo.graphicsDeviceName);
            // GetTotalMemory(false) reads managed heap use without forcing a collection; dividing
            // by 1048576 gives MiB.
            Row("Memory (managed)", (GC.GetTotalMemory(false) / 1048576f).ToString("0") + " MB");

            Head("Session");
            Row("Network role", Role());
            Row("Players spawned", NetworkPlayer.ActivePlayers.Count);
            // Steam fields are read only when the Steam client is valid; otherwise the row reads
            // "not running".
            Row("Steam", SteamClient.IsValid ? SteamClient.Name + " (" + SteamClient.SteamId.ToString() + ")" : "not running");
        }

        private void DrawNetwork()
        {
            NetworkManager nm = InstanceFinder.NetworkManager;

            Head("Connection");
            Row("Role", Role());
            if (nm != null && nm.TimeManager != null)
            {
                Row("Tick rate", nm.TimeManager.TickRate + " Hz");
                // Round trip is only meaningful with a running client; a dedicated server shows a
                // dash.
                Row("Round trip (FishNet)", nm.IsClientStarted ? nm.TimeManager.RoundTripTime + " ms" : "—");
                Row("Server ticks", nm.TimeManager.Tick);
            }
            if (nm != null && nm.IsServerStarted)
            {
                Head("Connected clients (server view)");
                // Listed only on a running server, whose ServerManager holds one connection per
                // client.
                foreach (NetworkConnection conn in nm.ServerManager.Clients.Values)
                {
                    // Ping comes from the diagnostics singleton when present, otherwise the value
                    // is empty; the local client gets a "(you)" mark.
                    Row("Client " + conn.ClientId, (MatchNetworkDiagnostics.Instance != null ? MatchNetworkDiagnostics.Instance.PingFor(conn) + " ms" : "") + (conn.IsLocalClient ? " (you)" : ""));
                }
            }

            Head("Ball smoothing (this PC only)");
            GUILayout.Label("Buffer before the ball is shown. Lower = more responsive, higher = smoother. Default 3 ticks.");
            GUILayout.BeginHorizontal();
            // Converts ticks to milliseconds: at 50 Hz one tick is 1000/50 = 20 ms, so 3 ticks
            // shows 60 ms. Without a TimeManager 20 ms per tick is assumed.
            GUILayout.Label("Ticks: " + NetworkedFootball.ClientInterpolationTicks + " (" + NetworkedFootball.ClientInterpolationTicks * (nm != null && nm.TimeManager != null ? 1000f / nm.TimeManager.TickRate : 20f) + " ms)", GUILayout.Width(220f));
            for (int ticks = 1; ticks <= 4; ticks++)
            {
                if (GUILayout.Button(ticks.ToString(), GUILayout.Width(40f)))
                {
                    // The static value affects balls created later; Current, when present, gets
                    // the new buffer applied at once.
                    NetworkedFootball.ClientInterpolationTicks = ticks;
                    NetworkedFootball.Current?.ApplyClientInterpolation(ticks);
                }
            }
            GUILayout.EndHorizontal();
        }

        private void DrawMatch()
        {
            FootballGameManager game = FootballGameManager.Instance;
            if (game == null)
            {
                GUILayout.Label("Not in a match.");
                return;
            }

            Head("State");
            Row("Phase", game.Phase + (game.IsDisconnectPaused ? " (disconnect pause)" : ""));
            Row("Score", $"Red {game.RedScore} – {game.BlueScore} Blue");
            // Remaining time is clamped at zero and shown as minutes:seconds, so 75.4 s reads
            // 1:15.
            Row("Time left", game.UnlimitedTime ? "unlimited" : TimeSpan.FromSeconds(Mathf.Max(0f, game.MatchTimeRemaining)).ToString(@"m\:ss"));
            Row("Phase time left", game.PhaseTimeLeft.ToString("0.0") + " s");
            Row("Golden goal / ended", game.GoldenGoalActive + " / " + game.MatchEnded);

            Head("Players");
            // Null entries in the player list are skipped before reading names.
            foreach (NetworkPlayer p in NetworkPlayer.ActivePlayers.Where(p => p != null))
            {
                Row(p.DisplayName, $"{(p.HasAssignedTeam ? p.Team.ToString() : "no team")}{(p.IsBot ? " · bot" : "")}{(p.IsOwner ? " · you" : "")} · steam {p.SteamIdValue}");
            }

            Head("Host tools");
            if (!ServerOnly("Match tools")) return;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Reset ball")) game.ResetBallImmediate();
            if (GUILayout.Button("Kickoff")) game.ServerBeginOpeningKickoff();
            if (GUILayout.Button("Rematch")) game.ServerStartRematch();
            GUILayout.EndHorizontal();
            // Bot controls appear only when a practice arena exists and reports ready.
            if (PracticeArena.Instance != null && PracticeArena.Instance.Ready)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Add bot")) PracticeArena.Instance.AddBot();
                if (GUILayout.Button("Remove bot")) PracticeArena.Instance.RemoveBot();
                GUILayout.EndHorizontal();
            }
        }

        private void DrawBall()
        {
            FootballGameManager game = FootballGameManager.Instance;
            // Without a game manager the scene is searched for any ball, so a ball outside a match
            // still shows.
            FootballBall ball = game != null ? game.Ball : FindFirstObjectByType<FootballBall>();
            if (ball == null)
            {
                GUILayout.Label("No ball in this scene.");
                return;
            }
            Rigidbody body = ball.GetComponent<Rigidbody>();

            Head("Live");
            Row("Position", ball.transform.position.ToString("F2"));
            if (body != null)
            {
                // A kinematic body is driven by smoothing on clients, so its velocity is not read
                // and shows as a note instead.
                Vector3 velocity = body.isKinematic ? Vector3.zero : body.linearVelocity;
                Row("Speed", body.isKinematic ? "(client view: smoothed, no physics)" : velocity.magnitude.ToString("0.0") + " m/s");
                Row("Kinematic", body.isKinematic);
            }

            Head("Tuning (read-only here; edit in PitchFire > Game Tools)");
            Row("Shot speed / per damage", ball.ShotSpeed + " / " + ball.ShotSpeedPerDamage);
            Row("Body kick ×/speed/up", ball.BodyKickMultiplier + " / " + ball.BodyKickSpeed + " / " + ball.BodyKickUpSpeed);
            Row("Mass / drag / bounce", ball.Mass + " / " + ball.LinearDamping + " / " + ball.Bounciness);
            Row("Max speed", ball.MaxSpeed);

            Head("Host tools");
            if (!ServerOnly("Ball tools")) return;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Reset to centre") && game != null) game.ResetBallImmediate();
            // Sets the velocity to exactly 8 m/s straight up, replacing any horizontal motion;
            // kinematic bodies are left alone.
            if (GUILayout.Button("Pop up") && body != null && !body.isKinematic) body.linearVelocity = Vector3.up * 8f;
            // Zeroes both linear and angular velocity so the ball neither drifts nor keeps
            // spinning.
            if (GUILayout.Button("Stop") && body != null && !body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            GUILayout.EndHorizontal();
        }

        private void DrawPlayer()
        {
            // Only the local human player is shown; bots are not picked here.
            NetworkPlayer local = NetworkPlayer.FindLocalHumanPlayer();
            if (local == null)
            {
                GUILayout.Label("No local player spawned.");
                return;
            }
            // Each component may be missing, so every row that depends on one is guarded
            // separately.
            PlayerCharacterController controller = local.GetComponent<PlayerCharacterController>();
            Health health = local.GetComponent<Health>();
            Jetpack jetpack = local.GetComponent<Jetpack>();

            Head("You");
            Row("Name / team", local.DisplayName + " / " + (local.HasAssignedTeam ? local.Team.ToString() : "none"));
            Row("Position", local.transform.position.ToString("F2"));
            if (controller != null)
            {
                Row("Velocity", controller.CharacterVelocity.ToString("F1") + " (" + controller.CharacterVelocity.magnitude.ToString("0.0") + " m/s)");
                Row("Grounded", controller.IsGrounded);
                if (controller.PlayerCamera != null) Row("Camera FOV", controller.PlayerCamera.fieldOfView.ToString("0"));
            }
            if (health != null) Row("Health", $"{health.CurrentHealth:0}/{health.MaxHealth:0}");
            // Fill ratio 0 to 1 is shown as a percentage, so 0.25 reads 25% fuel.
            if (jetpack != null) Row("Jetpack", jetpack.IsJetpackUnlocked ? (jetpack.CurrentFillRatio * 100f).ToString("0") + "% fuel" : "locked");
            Row("Look sensitivity / invert", GameSettingsStore.LookSensitivity + " / " + GameSettingsStore.InvertY);

            Head("Host tools");
            if (!ServerOnly("Player tools")) return;
            GUILayout.BeginHorizontal();
            // Heals by the full maximum; the button does nothing without a Health component.
            if (GUILayout.Button("Heal") && health != null) local.ServerHealPickup(health.MaxHealth);
            if (GUILayout.Button("Jetpack 30 s")) local.ServerGrantJetpackPickup(30f);
            GUILayout.EndHorizontal();
        }

        private void DrawBackend()
        {
            PitchFireBackendService backend = PitchFireBackendService.Instance;
            if (backend == null)
            {
                GUILayout.Label("Backend not running.");
                return;
            }

            Head("PlayFab");
            Row("Status", backend.Status + " — " + backend.StatusMessage);
            Row("PlayFab ID", backend.PlayFabId);
            Row("Entity ID", backend.EntityId);
            Row("Steam ID (backend)", backend.SteamId);
            Row("Hosted test mode", backend.DevelopmentHostedTest);
            Row("Development login", backend.UsesDevelopmentLogin);
            Row("Server-authoritative stats", PitchFireBackendService.UsesAuthoritativeProgression);
            PitchFireBackendConfig config = backend.Configuration;
            if (config != null)
            {
                Row("Title / website", config.TitleId + " / " + config.AdministrationOrigin);
                Row("PlayFab matchmaking", config.UsePlayFabMatchmaking);
                // A null region list is shown as an empty string rather than failing the join.
                Row("Server regions", string.Join(", ", config.ServerRegions ?? Array.Empty<string>()));
            }

            Head("Server ping by region");
            // GUI.enabled greys out the next controls; it is set back to true below so later
            // controls stay active.
            GUI.enabled = backend.IsAuthenticated && !m_Measuring;
            if (GUILayout.Button(m_Measuring ? "Measuring…" : "Measure " + string.Join(", ", ProbeRegions)))
            {
                // Starts the async probe without waiting; the result appears in m_LatencyResult on
                // a later frame.
                MeasureRegions(backend);
            }
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(m_LatencyResult)) GUILayout.Label(m_LatencyResult, m_Mono);

            Head("Actions");
            GUILayout.BeginHorizontal();
            GUI.enabled = backend.IsAuthenticated;
            // The returned task is not awaited, so the button only starts publishing.
            if (GUILayout.Button("Publish my profile now")) backend.PublishPublicProfileAsync();
            GUI.enabled = true;
            if (GUILayout.Button("Copy PlayFab ID") && backend.PlayFabId != null) GUIUtility.systemCopyBuffer = backend.PlayFabId;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Probes the first four regions, then the rest, merges both replies into one dictionary,
        /// and formats one line per region in ProbeRegions order. Any exception, including
        /// cancellation, replaces the result with a failure message.
        /// </summary>
        private async void MeasureRegions(PitchFireBackendService backend)
        {
            m_Measuring = true;
            m_LatencyResult = "";
            try
            {
                // One 20 second budget is shared by both probe calls.
                using (System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    Dictionary<string, int> results = await PlayFabLatency.MeasureAsync(backend.MultiplayerApi, ProbeRegions.Take(4).ToArray(), cancel.Token);
                    // Later replies overwrite earlier entries with the same region key.
                    foreach (KeyValuePair<string, int> rest in await PlayFabLatency.MeasureAsync(backend.MultiplayerApi, ProbeRegions.Skip(4).ToArray(), cancel.Token))
                        results[rest.Key] = rest.Value;
                    m_LatencyResult = string.Join("\n", ProbeRegions.Select(r =>
                    {
                        int ms;
                        // Region names are padded to 15 characters so the values line up in the
                        // monospace label; regions absent from the results read "no reply".
                        return results.TryGetValue(r, out ms) ? string.Format("{0,-15} {1} ms", r, ms) : string.Format("{0,-15} no reply", r);
                    }));
                }
            }
            catch (Exception ex)
            {
                m_LatencyResult = "Failed: " + ex.Message;
            }
            finally
            {
                // Always re-enables the measure button, whether the probe succeeded or failed.
                m_Measuring = false;
            }
        }

        private void DrawStats()
        {
            Head("Progress (this PC)");
            Row("Level", PlayerProgressStore.Level + $" ({PlayerProgressStore.XpIntoLevel}/{PlayerProgressStore.XpForNextLevel} XP)");
            Row("Total XP / coins", PlayerProgressStore.TotalXp + " / " + PlayerProgressStore.Coins);
            // Formats 1 to 3 give the 1v1, 2v2 and 3v3 rank rows.
            for (int format = 1; format <= 3; format++)
            {
                PlayerProgressStore.RankProgress rank = PlayerProgressStore.GetRank(format);
                Row($"{format}v{format} rank", $"{PlayerProgressStore.RankTitle(format)} · {rank.Rating} MMR · {rank.Games} games");
            }

            PlayerCareerStatsStore.Data career = PlayerCareerStatsStore.ExportBackendData();
            // When no career data is returned the whole Career section is skipped.
            if (career != null)
            {
                Head("Career");
                Row("Matches / W / L / D", $"{career.MatchesPlayed} / {career.Wins} / {career.Losses} / {career.Draws}");
                Row("Goals / assists / saves", $"{career.Goals} / {career.Assists} / {career.Saves}");
                Row("Kills / deaths / MVPs", $"{career.Kills} / {career.Deaths} / {career.Mvps}");
                // For a whole-number count of seconds, 3725 gives 3725/3600 = 1 hours joined to
                // ":02:05", shown as 1:02:05.
                Row("Playtime", career.TotalPlaytimeSeconds / 3600 + TimeSpan.FromSeconds(career.TotalPlaytimeSeconds).ToString(@"\:mm\:ss"));
            }

            Row("Leaver penalties active", PlayerProgressStore.LeaverPenaltiesEnabled);
        }

        private void DrawSettings()
        {
            // Every value of the section enum gets a heading, even one with no entries.
            foreach (SettingSection section in (SettingSection[])Enum.GetValues(typeof(SettingSection)))
            {
                Head(section.ToString());
                foreach (SettingsCatalog.Entry entry in SettingsCatalog.In(section))
                {
                    // A choice index outside the list yields null, which Row shows as a dash;
                    // sliders use "0.##", so 0.5 shows 0.5 and 1 shows 1.
                    string text = entry.Kind == SettingKind.Choice
                        ? SettingsCatalog.Choices(entry.Id).ElementAtOrDefault(SettingsCatalog.GetChoice(entry.Id))
                        : entry.Kind == SettingKind.Toggle ? (SettingsCatalog.GetToggle(entry.Id) ? "On" : "Off") : SettingsCatalog.GetSlider(entry.Id).ToString("0.##");
                    Row(entry.Label, text);
                }
            }
        }

        private void DrawLog()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Filter", GUILayout.Width(40f));
            m_LogFilter = GUILayout.TextField(m_LogFilter, GUILayout.Width(220f));
            m_LogErrorsOnly = GUILayout.Toggle(m_LogErrorsOnly, "Warnings/errors only");
            m_HideSentry = GUILayout.Toggle(m_HideSentry, "Hide Sentry");
            if (GUILayout.Button("Clear", GUILayout.Width(60f)))
            {
                // Clearing empties the shared queue, so Snapshot of the Log tab loses those lines
                // too.
                lock (s_LogLock) s_Log.Clear();
            }
            GUILayout.EndHorizontal();

            string[] lines;
            // Copies under the lock so drawing does not hold it while other threads log.
            lock (s_LogLock) lines = s_Log.ToArray();
            // Newest first, and only the newest 200 of up to 400 lines are considered, so the
            // filters below can show fewer than 200 lines even when older matches exist.
            foreach (string line in lines.Reverse().Take(200))
            {
                if (m_HideSentry && line.Contains(" Sentry: ")) continue;
                // Matches the spaced type words written by OnLog; plain Log lines carry none and
                // are dropped.
                if (m_LogErrorsOnly && !line.Contains(" ERROR ") && !line.Contains(" WARNING ") && !line.Contains(" EXCEPTION ") && !line.Contains(" ASSERT ")) continue;
                // Case-insensitive substring match; an empty filter keeps everything.
                if (!string.IsNullOrEmpty(m_LogFilter) && line.IndexOf(m_LogFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Long lines are cut to 220 characters with an ellipsis so the window stays
                // readable.
                GUILayout.Label(line.Length > 220 ? line.Substring(0, 220) + "…" : line, m_Mono);
            }
        }

        /// <summary>Plain-text dump of one tab for pasting into a bug report.</summary>
        private string Snapshot(int tab)
        {
            // Each snapshot starts with a "== name ==" heading taken from Tabs.
            System.Text.StringBuilder b = new System.Text.StringBuilder("== " + Tabs[tab] + " ==\n");
            switch (tab)
            {
                case 0:
                    b.AppendLine($"version {Application.version} · {(Application.isEditor ? "editor" : (Debug.isDebugBuild ? "dev" : "release"))} · {Role()} · fps {m_FpsSmoothed:0} · worst {m_WorstFrameMs:0.0} ms · {QualitySettings.names[QualitySettings.GetQualityLevel()]} · {Screen.width}x{Screen.height}");
                    break;
                case 1:
                    var nm = InstanceFinder.NetworkManager;
                    // Null-conditional check covers both a missing network manager and a missing
                    // TimeManager.
                    if (nm?.TimeManager != null)
                    {
                        b.AppendLine($"tick {nm.TimeManager.TickRate} Hz · rtt {nm.TimeManager.RoundTripTime} ms · ball buffer {NetworkedFootball.ClientInterpolationTicks} ticks");
                    }
                    break;
                case 2:
                    FootballGameManager game = FootballGameManager.Instance;
                    if (game != null) b.AppendLine($"{game.Phase} · {game.RedScore}-{game.BlueScore} · {game.MatchTimeRemaining:0}s");
                    foreach (NetworkPlayer p in NetworkPlayer.ActivePlayers.Where(p => p != null)) b.AppendLine($"{p.DisplayName} {p.Team} bot={p.IsBot} steam={p.SteamIdValue}");
                    break;
                case 5:
                    PitchFireBackendService backend = PitchFireBackendService.Instance;
                    // Includes the last region ping text, which is empty until a measurement has
                    // run.
                    if (backend != null) b.AppendLine($"{backend.Status} {backend.StatusMessage} · playfab {backend.PlayFabId} · hosted {backend.DevelopmentHostedTest}\n{m_LatencyResult}");
                    break;
                case 6:
                    b.AppendLine($"level {PlayerProgressStore.Level} xp {PlayerProgressStore.TotalXp} coins {PlayerProgressStore.Coins}");
                    for (int format = 1; format <= 3; format++)
                    {
                        PlayerProgressStore.RankProgress rank = PlayerProgressStore.GetRank(format);
                        b.AppendLine($"{format}v{format} {rank.Rating} MMR {rank.Games} games");
                    }
                    break;
                case 8:
                    // Copies the whole log queue, unfiltered and oldest first, unlike the filtered
                    // view on the Log tab.
                    lock (s_LogLock) foreach (string line in s_Log) b.AppendLine(line);
                    break;
                default:
                    // Ball, Player and Settings tabs have no text form and write only this note.
                    b.AppendLine("(see screen)");
                    break;
            }
            return b.ToString();
        }
    }
}
