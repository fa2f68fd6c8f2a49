/*
 * Polls replicated match state, the session and the network diagnostics singleton to toggle two UI
 * roots. The pause banner refreshes every frame from FootballGameManager.PauseState, showing
 * either a resume countdown or the wait-and-fallback text with a draining bar. The quality note
 * refreshes every half second of unscaled time and picks one message by priority: stale server
 * sample, recent missed probes, then high ping.
 */
using FishNet;
using TMPro;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    // Two banners, both driven purely from replicated state (no extra messages):
    //  - a disconnect banner that stays up with a countdown while the server holds the
    //    match for a dropped member to come back, and vanishes when they return or the
    //    window runs out;
    //  - a small connection-quality note that appears only on unstable links: a stale
    //    server sample or unanswered probes mean the link actually hiccuped, with high
    //    ping shown as a gentler variant.
    // Side effects are deliberately absent: this never pauses anything client-side.
    public class MatchConnectionBanner : MonoBehaviour
    {
        [Header("Pause banner")]
        public GameObject PauseRoot;
        public TMP_Text PauseTitle;
        public TMP_Text PauseDetail;
        [Tooltip("Filled image showing the time left to reconnect")]
        public Image PauseBar;
        /// <summary>
        /// Denominator for the bar fill, at least 1 s.
        /// </summary>
        public float ReconnectWindowSeconds = 60f;

        [Header("Connection warning")]
        public GameObject QualityRoot;
        public TMP_Text QualityText;
        public Image QualityDot;
        /// <summary>
        /// Pings at or above this show a warning; at twice this value the dot turns Bad.
        /// </summary>
        public int HighPingMs = 150;
        public float StaleServerSeconds = 4.5f;
        public Color Warning = new Color(1f, 0.75f, 0.2f, 1f);
        public Color Bad = new Color(1f, 0.32f, 0.28f, 1f);

        /// <summary>
        /// Previous unanswered-probe count. A rise opens a 6 s packet-loss window ending at
        /// m_LossUntil.
        /// </summary>
        int m_LastMissed;
        float m_LossUntil;
        float m_NextQuality;

        void Update()
        {
            UpdatePause();
            if (Time.unscaledTime >= m_NextQuality)
            {
                m_NextQuality = Time.unscaledTime + 0.5f;
                UpdateQuality();
            }
        }

        void UpdatePause()
        {
            FootballGameManager fgm = FootballGameManager.Instance;
            // The banner is hidden once the match has ended, even if the pause flag is still set.
            bool show = fgm != null && fgm.IsDisconnectPaused && !fgm.MatchEnded;
            if (PauseRoot != null && PauseRoot.activeSelf != show)
            {
                PauseRoot.SetActive(show);
            }
            if (!show) return;

            MatchPauseBroadcast pause = fgm.PauseState;
            // Rounds up, so 2.1 s left reads as 3.
            int seconds = Mathf.CeilToInt(pause.SecondsLeft);
            if (pause.Resuming != 0)
            {
                Set(PauseTitle, "RESUMING");
                // Shows at least 1 during the resume countdown, with the bar held full.
                Set(PauseDetail, "Play resumes in " + Mathf.Max(1, seconds));
                if (PauseBar != null) PauseBar.fillAmount = 1f;
                return;
            }

            // A team size of 1 means the dropped player's side forfeits; larger teams get a bot.
            int teamSize = Mathf.Clamp(PartySession.MatchmakingTeamSize, 1, 3);
            string fallback = teamSize == 1 ? "they forfeit the match" : "a bot takes their place";
            string who = string.IsNullOrEmpty(pause.PlayerName) ? "A player" : pause.PlayerName;
            Set(PauseTitle, "MATCH PAUSED");
            Set(PauseDetail, who + " disconnected. Waiting " + seconds + "s for them to return, then " + fallback + ".");
            if (PauseBar != null)
            {
                // For example, 45 s left of a 60 s window fills the bar to 0.75.
                PauseBar.fillAmount = Mathf.Clamp01(pause.SecondsLeft / Mathf.Max(1f, ReconnectWindowSeconds));
            }
        }

        void UpdateQuality()
        {
            string message = null;
            Color tint = Warning;
            MatchNetworkDiagnostics diag = MatchNetworkDiagnostics.Instance;
            // Applies only to a client that is not also the server, after the match starts, with
            // diagnostics present and no other connection status message showing.
            bool poor = InstanceFinder.IsClientStarted
                && !InstanceFinder.IsServerStarted
                && PartySession.MatchStarted
                && diag != null
                && string.IsNullOrEmpty(MatchUiState.ConnectionStatus);

            if (poor)
            {
                int missed = diag.LocalUnansweredProbes;
                // Only an increase opens the window. A lower count is just recorded, so a reset
                // counter does not trigger it.
                if (missed > m_LastMissed) m_LossUntil = Time.unscaledTime + 6f;
                m_LastMissed = missed;

                double age = diag.SecondsSinceServerSample;
                int rtt = diag.LocalRtt;
                // Checks are ordered, so a stale sample overrides packet loss, and packet loss
                // overrides high ping.
                if (age > StaleServerSeconds)
                {
                    message = "CONNECTION UNSTABLE";
                    tint = Bad;
                }
                else if (Time.unscaledTime < m_LossUntil)
                {
                    message = rtt > 0 ? "PACKET LOSS  " + rtt + " ms" : "PACKET LOSS";
                }
                else if (rtt >= HighPingMs)
                {
                    message = "HIGH PING  " + rtt + " ms";
                    // With HighPingMs 150, an rtt of 200 shows Warning and an rtt of 300 shows
                    // Bad.
                    tint = rtt >= HighPingMs * 2 ? Bad : Warning;
                }
            }

            bool show = message != null;
            if (QualityRoot != null && QualityRoot.activeSelf != show)
            {
                QualityRoot.SetActive(show);
            }
            if (!show) return;
            Set(QualityText, message);
            if (QualityDot != null) QualityDot.color = tint;
        }

        static void Set(TMP_Text label, string value)
        {
            // Skips null labels and writes only when the text differs, so unchanged polls assign
            // nothing.
            if (label != null && label.text != value) label.text = value;
        }
    }
}
