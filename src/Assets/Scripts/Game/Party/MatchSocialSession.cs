/*
 * Keeps one match session's shared state between server and clients. On the server, Update samples
 * the football game and the active players at most four times a second. It builds a
 * MatchFlowBroadcast of scores, winner, player rows, rematch votes and timers, sends it to all
 * clients and starts the rematch when its countdown ends. Clients store each snapshot in State and
 * raise the static StateUpdated. Chat lines and match requests travel from client to server as
 * broadcasts; the server fills in the sender from the connection's player and relays chat to
 * active humans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>Server→client match-flow snapshot.</summary>
    public struct MatchFlowBroadcast : IBroadcast
    {
        public string SessionId;
        /// <summary>
        /// Winner is -1 while playing or on a draw, and otherwise a team index (0 red, 1 blue).
        /// Ready counts rematch votes among connected humans, and Total is how many such humans
        /// there are.
        /// </summary>
        public int Round, Winner, Red, Blue, RankedMode, Ready, Total;
        public bool Ended, Ranked;
        public float ResultsDelay, Countdown;
        public MatchResultPlayer[] Players;
    }

    /// <summary>One player row of the match state.</summary>
    public struct MatchResultPlayer
    {
        public ulong SteamId;
        /// <summary>
        /// MvpScore is goals times three. PingMilliseconds is -1 for bots, for dropped rows and for
        /// connections without a known ping.
        /// </summary>
        public int ObjectId, Team, Goals, Assists, Saves, Kills, Deaths, MvpScore, PingMilliseconds;
        public string Name;
        public bool Bot, Connected, Ready;
    }

    /// <summary>One chat line (system or player, team-only flag).</summary>
    public struct MatchChatMessage : IBroadcast
    {
        public bool System, TeamOnly;
        /// <summary>
        /// The server overwrites these sender fields from the sending player, so what a client puts
        /// in them never reaches others.
        /// </summary>
        public int Team, ObjectId;
        public ulong SteamId;
        public string Name, Text;
    }

    public static class MatchIdentity
    {
        public static string Current => Format(MatchSocialSession.Instance?.State ?? default);

        /// <summary>
        /// Outside a session the default state has no SessionId, which gives "none". Otherwise the
        /// result is the id and the round, e.g. session "a1b2c3d4e5f6" in round 2 gives
        /// "a1b2c3d4e5f6-2".
        /// </summary>
        public static string Format(MatchFlowBroadcast state) =>
            string.IsNullOrEmpty(state.SessionId) ? "none" : state.SessionId + "-" + state.Round;
    }

    public static class MatchProtocol
    {
        public static string Warning { get; set; } = "";
    }

    /// <summary>Per-match social hub: replicated match-flow state, text/quick chat, mutes, rematch vote, leave request.</summary>
    public class MatchSocialSession : NetworkBehaviour
    {
        internal struct MatchRequest : IBroadcast { public bool Leave; }

        public static MatchSocialSession Instance { get; private set; }
        /// <summary>
        /// Static, so subscribers need no session instance; it is raised on a client for every
        /// snapshot that client receives.
        /// </summary>
        public static event Action<MatchFlowBroadcast> StateUpdated;
        public event Action<MatchChatMessage> ChatReceived;
        public MatchFlowBroadcast State { get; private set; }

        [SerializeField] private float _resultsDelaySeconds = 3f;
        [SerializeField] private float _rematchCountdownSeconds = 5f;

        readonly HashSet<string> m_Muted = new HashSet<string>();
        /// <summary>
        /// ObjectIds of players who voted rematch after the match ended; cleared by ServerNewRound.
        /// </summary>
        readonly HashSet<int> m_Ready = new HashSet<int>();
        readonly Dictionary<int, int> m_Goals = new Dictionary<int, int>();
        string m_SessionId;
        int m_Round = 1;
        /// <summary>
        /// A value of -1 means the match hasn't ended and no rematch countdown is running.
        /// m_NextSend is the earliest time of the next state send.
        /// </summary>
        float m_EndedAt = -1, m_RematchAt = -1, m_NextSend;

        void Awake() => Instance = this;

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public static string Clean(string text)
        {
            text = (text ?? "").Replace("<", "").Replace(">", "").Trim();
            // The cap counts characters after trimming: a 200-character line keeps its first 120.
            return text.Length > 120 ? text.Substring(0, 120) : text;
        }

        public override void OnStartServer()
        {
            // The N format gives 32 hex digits; the first 12 form the session id, which stays the
            // same over every round of this server run.
            m_SessionId = Guid.NewGuid().ToString("N").Substring(0, 12);
            ServerManager.RegisterBroadcast<MatchChatMessage>(OnServerChat);
            ServerManager.RegisterBroadcast<MatchRequest>(OnServerRequest);
        }

        public override void OnStopServer()
        {
            ServerManager.UnregisterBroadcast<MatchChatMessage>(OnServerChat);
            ServerManager.UnregisterBroadcast<MatchRequest>(OnServerRequest);
        }

        public override void OnStartClient()
        {
            ClientManager.RegisterBroadcast<MatchFlowBroadcast>(OnState);
            ClientManager.RegisterBroadcast<MatchChatMessage>(OnChat);
        }

        public override void OnStopClient()
        {
            ClientManager.UnregisterBroadcast<MatchFlowBroadcast>(OnState);
            ClientManager.UnregisterBroadcast<MatchChatMessage>(OnChat);
        }

        public void SendChat(string text, bool teamOnly)
        {
            text = Clean(text);
            // Text that is empty after cleaning sends nothing, and so does a call with no running
            // client. The server fills in who sent the line.
            if (text.Length > 0 && IsClientStarted) ClientManager.Broadcast(new MatchChatMessage { Text = text, TeamOnly = teamOnly });
        }

        public void ToggleMute(ulong steamId, int objectId)
        {
            // Remove fails only for an absent key, so successive calls alternate between muting
            // and unmuting.
            if (!m_Muted.Remove(MuteKey(steamId, objectId))) m_Muted.Add(MuteKey(steamId, objectId));
        }

        public bool IsMuted(ulong steamId, int objectId) => m_Muted.Contains(MuteKey(steamId, objectId));

        public void VoteRematch()
        {
            if (IsClientStarted) ClientManager.Broadcast(new MatchRequest());
        }

        public void RequestLeave()
        {
            if (IsClientStarted) ClientManager.Broadcast(new MatchRequest { Leave = true });
        }

        /// <summary>
        /// Players with a SteamId are keyed by it and others by ObjectId; the prefixes keep the two
        /// kinds apart.
        /// </summary>
        static string MuteKey(ulong steamId, int objectId) => steamId != 0 ? "s" + steamId : "o" + objectId;

        void OnState(MatchFlowBroadcast state, Channel channel)
        {
            State = state;
            StateUpdated?.Invoke(state);
        }

        void OnChat(MatchChatMessage message, Channel channel)
        {
            // System lines always pass. Player lines from a muted key are dropped before listeners
            // see them.
            if (!message.System && IsMuted(message.SteamId, message.ObjectId)) return;
            ChatReceived?.Invoke(message);
        }

        static NetworkPlayer PlayerOf(NetworkConnection connection) =>
            NetworkPlayer.ActivePlayers.FirstOrDefault(p => p != null && !p.IsBot && p.Owner == connection);

        void OnServerChat(NetworkConnection connection, MatchChatMessage message, Channel channel)
        {
            NetworkPlayer sender = PlayerOf(connection);
            message.Text = Clean(message.Text);
            if (sender == null || message.Text.Length == 0) return;
            message.System = false; message.Name = sender.DisplayName; message.Team = (int)sender.Team;
            message.SteamId = sender.SteamIdValue; message.ObjectId = sender.ObjectId;
            // The list is copied before sending. Only humans with an active connection receive the
            // line, and team-only lines go only to the sender's team.
            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers.ToArray())
                if (player != null && !player.IsBot && player.Owner.IsActive && (!message.TeamOnly || player.Team == sender.Team))
                    ServerManager.Broadcast(player.Owner, message);
        }

        void OnServerRequest(NetworkConnection connection, MatchRequest request, Channel channel)
        {
            NetworkPlayer player = PlayerOf(connection);
            if (player == null) return;
            if (!request.Leave)
            {
                // Votes count only after the match has ended. Earlier votes are dropped, and
                // repeated votes collapse in the set.
                if (State.Ended) m_Ready.Add(player.ObjectId);
                return;
            }
            // With the roster seat removed, Rejoin won't give this player the seat back. Every
            // client then gets a system line about the leave.
            MatchRosterState.MarkLeaving(player.SteamIdValue);
            ServerManager.Broadcast(new MatchChatMessage { System = true, Name = player.DisplayName, Text = "left the match" });
        }

        /// <summary>Server: a goal credited to the scorer's row.</summary>
        internal void ServerCreditGoal(NetworkPlayer scorer)
        {
            if (scorer != null) m_Goals[scorer.ObjectId] = m_Goals.TryGetValue(scorer.ObjectId, out int goals) ? goals + 1 : 1;
        }

        /// <summary>Server: a rematch starts the next round of the same session.</summary>
        internal void ServerNewRound()
        {
            // The session id stays; goals, votes and both timers reset so the next round's state
            // starts fresh.
            m_Round++; m_Goals.Clear(); m_Ready.Clear(); m_EndedAt = m_RematchAt = -1;
        }

        void Update()
        {
            if (!IsServerStarted || Time.unscaledTime < m_NextSend) return;
            m_NextSend = Time.unscaledTime + .25f;
            FootballGameManager game = FootballGameManager.Instance;
            bool ended = game != null && game.MatchEnded;
            // Set once, at the first sample that sees the match ended.
            if (ended && m_EndedAt < 0) m_EndedAt = Time.unscaledTime;
            // One row per active player with a team. Bots count as connected, and humans count as
            // connected when their owner connection is active.
            MatchResultPlayer[] players = NetworkPlayer.ActivePlayers.Where(p => p != null && p.HasAssignedTeam).Select(p =>
            {
                m_Goals.TryGetValue(p.ObjectId, out int goals);
                return new MatchResultPlayer
                {
                    SteamId = p.SteamIdValue, ObjectId = p.ObjectId, Name = p.DisplayName, Team = (int)p.Team, Goals = goals, MvpScore = goals * 3,
                    Bot = p.IsBot, Connected = p.IsBot || p.Owner.IsActive, Ready = m_Ready.Contains(p.ObjectId),
                    PingMilliseconds = p.IsBot ? -1 : MatchNetworkDiagnostics.Instance?.PingFor(p.Owner) ?? -1
                };
            }).ToArray();
            // Roster members who dropped keep their last row, disconnected.
            players = players.Concat((State.Players ?? Array.Empty<MatchResultPlayer>()).Where(r => !players.Any(p => p.SteamId == r.SteamId)
                && MatchRosterState.Disconnected.Any(e => e.SteamId == r.SteamId)).Select(r => { r.Connected = false; r.PingMilliseconds = -1; return r; })).ToArray();
            // Only connected humans vote, so bots and dropped rows never hold up the rematch.
            MatchResultPlayer[] humans = players.Where(p => !p.Bot && p.Connected).ToArray();
            int ready = humans.Count(p => p.Ready);
            // The countdown starts once every connected human is ready, with at least one human.
            // It is set only once, so votes dropping later don't stop it.
            if (ended && ready > 0 && ready == humans.Length && m_RematchAt < 0) m_RematchAt = Time.unscaledTime + _rematchCountdownSeconds;
            int red = game != null ? game.RedScore : 0, blue = game != null ? game.BlueScore : 0;
            State = new MatchFlowBroadcast
            {
                SessionId = m_SessionId, Round = m_Round, Ended = ended, Winner = !ended ? -1 : game.ForfeitWinner >= 0 ? game.ForfeitWinner : red == blue ? -1 : red > blue ? 0 : 1,
                Red = red, Blue = blue, Players = players, Ready = ready, Total = humans.Length,
                Ranked = PartySession.StartedFromMatchmaking && !PracticeSession.IsActive, RankedMode = PartySession.MatchmakingTeamSize,
                ResultsDelay = ended ? Mathf.Max(0, m_EndedAt + _resultsDelaySeconds - Time.unscaledTime) : 0,
                Countdown = m_RematchAt < 0 ? 0 : Mathf.Max(0, m_RematchAt - Time.unscaledTime)
            };
            ServerManager.Broadcast(State);
            // Called on every sample once the countdown has run out; in this class only
            // ServerNewRound resets m_RematchAt.
            if (m_RematchAt >= 0 && Time.unscaledTime >= m_RematchAt) game?.ServerStartRematch();
        }
    }
}
