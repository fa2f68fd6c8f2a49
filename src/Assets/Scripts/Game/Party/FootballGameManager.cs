/*
 * Runs football match rules on the server: FootballGameManager advances a phase machine in Update
 * only while the server is started, counting down kickoff, replay, the match clock and any
 * disconnect pause by frame time. A goal starts a replay that clients play through an observers
 * RPC and can end early with skip-vote broadcasts. A tracked player dropping out freezes play for
 * a rejoin window. A static snapshot of score and clock lets a newly promoted authority resume the
 * match. The file also holds the pause state broadcast, the ball's tuning values, a networked ball
 * handle and an audio listener helper.
 */
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>Disconnect-pause countdown state.</summary>
    public struct MatchPauseBroadcast : IBroadcast
    {
        public float SecondsLeft;
        /// <summary>
        /// This is 0 while the rejoin window counts down and 1 once the player is back and the
        /// resume countdown runs.
        /// </summary>
        public byte Resuming;
        public string PlayerName;
    }

    /// <summary>Football match rules: phases, clock, score, golden goal, kickoff, rematch, disconnect pause, replay votes.</summary>
    public class FootballGameManager : NetworkBehaviour
    {
        public enum MatchPhase { Waiting, Kickoff, Playing, Replay, Ended }
        internal struct ReplaySkipVote : IBroadcast { }

        public static FootballGameManager Instance { get; private set; }
        /// <summary>
        /// The array holds red score, blue score and whole seconds left; it is static so it
        /// outlives this instance, and ServerPromoteToAuthority uses it once.
        /// </summary>
        static int[] s_Snapshot;

        [SerializeField] private FootballBall _ball;
        [SerializeField] private float _kickoffSeconds = 3f;
        [SerializeField] private float _replaySeconds = 6f;
        [SerializeField] private float _resumeSeconds = 3f;

        public MatchPhase Phase { get; private set; }
        public float PhaseTimeLeft { get; private set; }
        public float MatchTimeRemaining { get; private set; }
        public bool UnlimitedTime => CustomMatchSettings.UnlimitedTime;
        public int RedScore { get; private set; }
        public int BlueScore { get; private set; }
        public bool GoldenGoalActive { get; private set; }
        public bool MatchEnded => Phase == MatchPhase.Ended;
        public bool IsDisconnectPaused { get; private set; }
        public bool IsPlayFrozen => Phase != MatchPhase.Playing || IsDisconnectPaused;
        public MatchPauseBroadcast PauseState { get; private set; }
        public FootballBall Ball => _ball;
        public int ReplayVotesAgreed => m_SkipVotes.Count;
        public int ReplayVotesTotal { get; private set; }
        /// <summary>The team that won by the other's forfeit (0 = red, 1 = blue), else -1.</summary>
        public int ForfeitWinner { get; private set; } = -1;

        /// <summary>
        /// Client ids are kept in a set, so repeat votes from one connection count only once.
        /// </summary>
        readonly System.Collections.Generic.HashSet<int> m_SkipVotes = new System.Collections.Generic.HashSet<int>();
        ulong m_PausedFor;
        ArenaTeam m_PausedTeam;

        void Awake() => Instance = this;

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            NetworkPlayer.OnNetworkPlayerStopped -= OnPlayerStopped;
        }

        public override void OnStartServer()
        {
            ServerManager.RegisterBroadcast<ReplaySkipVote>(OnSkipVote);
            NetworkPlayer.OnNetworkPlayerStopped += OnPlayerStopped;
        }

        public override void OnStopServer()
        {
            ServerManager.UnregisterBroadcast<ReplaySkipVote>(OnSkipVote);
            NetworkPlayer.OnNetworkPlayerStopped -= OnPlayerStopped;
        }

        public void ResetBallImmediate()
        {
            if (_ball == null) return;
            _ball.transform.position = new Vector3(0f, 1f, 0f);
            Rigidbody body = _ball.GetComponent<Rigidbody>();
            if (body != null) body.linearVelocity = body.angularVelocity = Vector3.zero;
        }

        public void ServerBeginOpeningKickoff()
        {
            // The clock is set first, then bots are seated, so the roster is remembered after any
            // bots join.
            MatchTimeRemaining = CustomMatchSettings.MatchDurationSeconds;
            ArenaBotManager.Instance?.ServerFillArena();
            MatchRosterState.RememberAllActivePlayers();
            BeginKickoff();
        }

        public void ServerStartRematch()
        {
            // Only the score, golden goal and forfeit are cleared here; the clock is reset by
            // ServerBeginOpeningKickoff.
            RedScore = BlueScore = 0; GoldenGoalActive = false; ForfeitWinner = -1;
            MatchSocialSession.Instance?.ServerNewRound();
            ServerBeginOpeningKickoff();
        }

        /// <summary>
        /// The clock is rounded up, so 42.3 seconds is stored as 43.
        /// </summary>
        public void CaptureSessionSnapshot() => s_Snapshot = new[] { RedScore, BlueScore, Mathf.CeilToInt(MatchTimeRemaining) };

        public void ServerPromoteToAuthority()
        {
            // A null snapshot means none was taken or it was already used, and the state is left
            // as it is.
            if (s_Snapshot == null) return;
            RedScore = s_Snapshot[0]; BlueScore = s_Snapshot[1]; MatchTimeRemaining = s_Snapshot[2];
            s_Snapshot = null;
            BeginKickoff();
        }

        /// <summary>Server: the ball crossed a goal line; the team scores and everyone watches the replay.</summary>
        internal void ServerScoreGoal(ArenaTeam team, NetworkPlayer scorer, string weapon)
        {
            // Goals during kickoff, a replay, a pause-free end or after the match are ignored.
            if (Phase != MatchPhase.Playing) return;
            if (team == ArenaTeam.Red) RedScore++; else BlueScore++;
            MatchSocialSession.Instance?.ServerCreditGoal(scorer);
            // In golden goal the first goal ends the match at once, with no replay.
            if (GoldenGoalActive) { Phase = MatchPhase.Ended; return; }
            Phase = MatchPhase.Replay; PhaseTimeLeft = _replaySeconds; m_SkipVotes.Clear();
            // Only human players with a team can vote; bots never vote.
            ReplayVotesTotal = NetworkPlayer.ActivePlayers.Count(p => p != null && !p.IsBot && p.HasAssignedTeam);
            ObserversPlayReplay(scorer, weapon ?? "");
        }

        [ObserversRpc]
        void ObserversPlayReplay(NetworkPlayer scorer, string weapon) =>
            FindFirstObjectByType<GoalReplayDirector>()?.Play(scorer, weapon);

        [ObserversRpc]
        void ObserversEndReplay() => FindFirstObjectByType<GoalReplayDirector>()?.EndPlayback();

        /// <summary>Client: SPACE during a replay votes to skip it.</summary>
        internal void VoteSkipReplay()
        {
            if (IsClientStarted) ClientManager.Broadcast(new ReplaySkipVote());
        }

        void OnSkipVote(NetworkConnection connection, ReplaySkipVote vote, Channel channel)
        {
            if (Phase != MatchPhase.Replay) return;
            m_SkipVotes.Add(connection.ClientId);
            // With 3 voters, the third distinct vote zeroes the timer, and the next Update ends
            // the replay and starts a kickoff.
            if (ReplayVotesAgreed >= ReplayVotesTotal) PhaseTimeLeft = 0f;
        }

        void BeginKickoff()
        {
            Phase = MatchPhase.Kickoff; PhaseTimeLeft = _kickoffSeconds;
            ResetBallImmediate();
        }

        void OnPlayerStopped(NetworkPlayer player)
        {
            // Bots, finished matches, a pause already running and players that MarkDisconnected
            // refuses never start a pause, so only one dropped player is tracked at a time.
            if (player == null || player.IsBot || MatchEnded || IsDisconnectPaused || !MatchRosterState.MarkDisconnected(player.SteamIdValue)) return;
            m_PausedFor = player.SteamIdValue; m_PausedTeam = player.Team; IsDisconnectPaused = true;
            PauseState = new MatchPauseBroadcast { SecondsLeft = MatchRosterState.RejoinWindowSeconds, PlayerName = player.DisplayName };
        }

        /// <summary>Server: the dropped player did not return; as the banner says, in 1v1 their team forfeits, else a bot takes the seat.</summary>
        void ServerEndRejoinWindow()
        {
            // The team size is clamped to 1..3, and 1 is treated as 1v1: if Red (0) dropped,
            // ForfeitWinner becomes 1.
            if (Mathf.Clamp(PartySession.MatchmakingTeamSize, 1, 3) == 1) { ForfeitWinner = 1 - (int)m_PausedTeam; Phase = MatchPhase.Ended; return; }
            MatchRosterState.Forget(m_PausedFor);
            ArenaBotManager.Instance?.ServerSpawnBot(m_PausedTeam);
        }

        void Update()
        {
            if (!IsServerStarted) return;
            // Recording happens every frame once the match has left Waiting, including during
            // pauses.
            if (Phase != MatchPhase.Waiting) MatchReplayRecorder.Record(this);
            float dt = Time.deltaTime;
            if (IsDisconnectPaused)
            {
                MatchPauseBroadcast pause = PauseState;
                pause.SecondsLeft -= dt;
                // The dropped player is matched by Steam id; their return replaces the rejoin
                // countdown with the shorter resume countdown.
                if (pause.Resuming == 0 && NetworkPlayer.ActivePlayers.Any(p => p != null && p.SteamIdValue == m_PausedFor))
                    pause = new MatchPauseBroadcast { Resuming = 1, SecondsLeft = _resumeSeconds, PlayerName = pause.PlayerName };
                PauseState = pause;
                if (pause.SecondsLeft <= 0f) IsDisconnectPaused = false;
                // A countdown that runs out while Resuming is still 0 means the player never came
                // back.
                if (pause.SecondsLeft <= 0f && pause.Resuming == 0) ServerEndRejoinWindow();
                // Returning here keeps the phase timers and the match clock frozen during the
                // pause.
                return;
            }
            if (Phase == MatchPhase.Kickoff || Phase == MatchPhase.Replay)
            {
                PhaseTimeLeft -= dt;
                if (PhaseTimeLeft > 0f) return;
                // A replay leads to a fresh kickoff and returns at the next check, whereas a
                // finished kickoff falls through and starts the clock in the same frame.
                if (Phase == MatchPhase.Replay) { ObserversEndReplay(); BeginKickoff(); }
                else Phase = MatchPhase.Playing;
            }
            // The clock stands still with unlimited time and during golden goal, so only a goal
            // can end the match then.
            if (Phase != MatchPhase.Playing || UnlimitedTime || GoldenGoalActive) return;
            MatchTimeRemaining = Mathf.Max(0f, MatchTimeRemaining - dt);
            if (MatchTimeRemaining > 0f) return;
            // At zero, a tie such as 1-1 with golden goal enabled keeps play going; any other
            // result ends the match.
            if (RedScore == BlueScore && CustomMatchSettings.GoldenGoalEnabled) GoldenGoalActive = true;
            else Phase = MatchPhase.Ended;
        }
    }

    /// <summary>The match ball and its tuning values.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public class FootballBall : MonoBehaviour
    {
        public float ShotSpeed = 28f, ShotSpeedPerDamage = 0.4f, BodyKickMultiplier = 1.2f, BodyKickSpeed = 9f, BodyKickUpSpeed = 3f;
        public float Mass = 0.45f, LinearDamping = 0.2f, Bounciness = 0.6f, MaxSpeed = 40f;
    }

    /// <summary>Networked ball sync with client interpolation.</summary>
    public class NetworkedFootball : NetworkBehaviour
    {
        public static int ClientInterpolationTicks { get; set; } = 3;
        public static NetworkedFootball Current { get; private set; }

        public override void OnStartNetwork() => Current = this;

        public override void OnStopNetwork()
        {
            if (Current == this) Current = null;
        }

        /// <summary>
        /// This only logs the tick count; it stores nothing and changes no interpolation.
        /// </summary>
        public void ApplyClientInterpolation(int ticks) => Debug.Log("[Party] Ball interpolation: " + ticks + " ticks.");
    }

    public static class ArenaCameraUtil
    {
        /// <summary>Keeps exactly one enabled AudioListener: the main camera's, else the first enabled one, else the first.</summary>
        public static void EnforceSingleListener()
        {
            AudioListener[] listeners = Object.FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            Camera main = Camera.main;
            // The main camera's listener is preferred, then the first enabled listener, then any
            // listener; inactive objects are excluded from the search.
            AudioListener keep = listeners.FirstOrDefault(l => main != null && l.gameObject == main.gameObject) ?? listeners.FirstOrDefault(l => l.enabled) ?? listeners.FirstOrDefault();
            foreach (AudioListener listener in listeners) listener.enabled = listener == keep;
        }
    }
}
