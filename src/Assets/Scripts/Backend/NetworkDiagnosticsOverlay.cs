/*
 * Shows a toggleable on-screen panel of network and backend status during a match. A persistent
 * instance is created before the first scene loads. F10 flips visibility and copies it into
 * MatchNetworkDiagnostics.OverlayVisible, and while the panel is shown F9 asks
 * MatchNetworkDiagnostics to save a combat report. Update rebuilds the text into a cached string
 * at most twice a second, and OnGUI only draws that string inside a scrollable box, so the values
 * shown can be up to half a second old.
 */
using FishNet;
using FishNet.Transporting;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.FPS.Party.Backend
{
    public sealed class NetworkDiagnosticsOverlay : MonoBehaviour
    {
        string display = "";
        string reportStatus = "";
        bool visible;
        float nextDisplay;
        GUIStyle style;
        Vector2 scroll;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            var handle = new GameObject("F10 network overlay");
            // DontDestroyOnLoad keeps the overlay object alive across scene changes, so its toggle
            // state and cached text survive match transitions.
            DontDestroyOnLoad(handle); handle.AddComponent<NetworkDiagnosticsOverlay>();
        }

        void Update()
        {
            if (Keyboard.current != null && Keyboard.current.f10Key.wasPressedThisFrame)
            {
                visible = !visible; MatchNetworkDiagnostics.OverlayVisible = visible;
            }
            if (visible && Keyboard.current != null && Keyboard.current.f9Key.wasPressedThisFrame)
            {
                // The null-conditional and ?? give a fallback message when no diagnostics instance
                // exists, and any exception becomes a status line shown in the panel instead of
                // escaping Update.
                try { reportStatus = MatchNetworkDiagnostics.Instance?.SaveCombatReport() ?? "No diagnostics available"; }
                catch (System.Exception error) { reportStatus = "Report failed: " + error.Message; }
            }
            if (!visible || Time.unscaledTime < nextDisplay) return;
            // Unscaled time keeps the half-second refresh running even when Time.timeScale is zero
            // or slowed.
            nextDisplay = Time.unscaledTime + 0.5f;
            var manager = InstanceFinder.NetworkManager; var backend = PitchFireBackendService.Instance;
            display = "PITCHFIRE / NETWORK   [F10]\n\n"
                + "Match ID: " + MatchIdentity.Current + "\n"
                + $"Client frame: {Time.unscaledDeltaTime * 1000f:0.0} ms\n"
                + "Local RTT: " + (manager != null && manager.IsClientStarted ? manager.TimeManager.RoundTripTime + " ms" : "disconnected") + "\n"
                + "Connection: " + (DedicatedMatchClient.IsActive ? "PlayFab dedicated" : "Steam / local") + "\n"
                + "PlayFab: " + (backend != null ? backend.Status.ToString() : "not initialized") + "\n"
                + (string.IsNullOrEmpty(MatchUiState.ConnectionStatus) ? "" : MatchUiState.ConnectionStatus + "\n") + "\n"
                + (MatchNetworkDiagnostics.Instance?.ServerSummary ?? "Server telemetry unavailable") + "\n\n"
                + MatchNetworkDiagnostics.Instance?.CombatSummary + "\n\n"
                + NetworkTestConditions.Status + "\n"
                + "Echo variation is not packet loss. Snapshot gaps can include a stationary ball; target gap is not correction error.\n"
                + "[F9] Save report (no account credentials)\n" + reportStatus;
        }

        /// <summary>
        /// Clears the shared visibility flag, because F10 can no longer turn it off once this
        /// component stops updating.
        /// </summary>
        void OnDisable() { MatchNetworkDiagnostics.OverlayVisible = false; }

        void OnGUI()
        {
            if (!visible) return;
            // Built lazily here because GUI.skin may only be used inside OnGUI; ??= creates it
            // once and then reuses it.
            style ??= new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, normal = { textColor = new Color(.55f, .87f, 1f) } };
            // The sizes are clamped to leave a 12-pixel margin on each side, so on an 800x600
            // screen the box is 440 by 576.
            var width = Mathf.Min(440, Screen.width - 24); var height = Mathf.Min(720, Screen.height - 24);
            GUI.Box(new Rect(12, 12, width, height), "");
            // The text is measured at the same width as the label so word wrapping matches, and
            // the extra 16 pixels give bottom padding so the last line can be scrolled into view.
            var contentHeight = style.CalcHeight(new GUIContent(display), width - 44) + 16f;
            scroll = GUI.BeginScrollView(new Rect(20, 20, width - 16, height - 16), scroll, new Rect(0, 0, width - 44, contentHeight));
            GUI.Label(new Rect(0, 0, width - 44, contentHeight), display, style);
            GUI.EndScrollView();
        }
    }
}
