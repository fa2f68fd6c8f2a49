/*
 * Gathers network and combat figures for display and for a saved report. From Awake to OnDestroy
 * it listens to MatchSocialSession.StateUpdated only to note when the last match-flow snapshot
 * arrived. Round-trip time comes from the TimeManager, and the combat totals come from the player
 * rows of the session's current state. SaveCombatReport writes the match id and both summaries
 * into a timestamped text file under the persistent data path and returns a message naming it.
 */
using System;
using System.IO;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>Per-match network/combat telemetry; writes the combat report file.</summary>
    public class MatchNetworkDiagnostics : NetworkBehaviour
    {
        public static MatchNetworkDiagnostics Instance { get; private set; }
        public static bool OverlayVisible { get; set; }

        /// <summary>
        /// Holds -1 until a snapshot arrives, and SecondsSinceServerSample reports 0 until then.
        /// </summary>
        double m_LastSample = -1;

        public int LocalUnansweredProbes { get; private set; }
        public int LocalRtt => TimeManager != null ? (int)TimeManager.RoundTripTime : 0;
        public double SecondsSinceServerSample => m_LastSample < 0 ? 0 : Time.unscaledTimeAsDouble - m_LastSample;

        public string ServerSummary => IsServerStarted
            ? $"Server: host · tick {TimeManager.TickRate} Hz · {ServerManager.Clients.Count} client(s)"
            : $"Server: remote · last sample {SecondsSinceServerSample:0.0} s ago";

        public string CombatSummary
        {
            get
            {
                // With no session the rows are empty, so every total reads 0.
                MatchResultPlayer[] players = MatchSocialSession.Instance?.State.Players ?? Array.Empty<MatchResultPlayer>();
                return $"Combat: {players.Length} players · goals {players.Sum(p => p.Goals)} · kills {players.Sum(p => p.Kills)} · deaths {players.Sum(p => p.Deaths)}";
            }
        }

        void Awake()
        {
            Instance = this;
            MatchSocialSession.StateUpdated += OnSample;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            MatchSocialSession.StateUpdated -= OnSample;
        }

        void OnSample(MatchFlowBroadcast state) => m_LastSample = Time.unscaledTimeAsDouble;

        /// <summary>
        /// Only the local client's connection gets a round-trip time; any other connection, or
        /// null, gives -1.
        /// </summary>
        public int PingFor(NetworkConnection connection) => connection != null && connection.IsLocalClient ? LocalRtt : -1;

        public string SaveCombatReport()
        {
            string path = Path.Combine(Application.persistentDataPath, $"combat-report-{MatchIdentity.Current}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path, "PITCHFIRE COMBAT REPORT\nMatch ID: " + MatchIdentity.Current + "\n" + ServerSummary + "\n" + CombatSummary + "\n");
            Debug.Log("[Party] Combat report saved: " + path);
            return "Saved " + path;
        }
    }
}
