/*
 * Holds the data types and components of the goal replay. On the server, MatchReplayRecorder runs
 * each match frame: it writes ball and player positions as text lines and hands them out through
 * ChunkReady in numbered chunks. GoalReplayDirector plays one goal clip. Play sets the scorer and
 * hides the player HUD, Update advances the clip clock and drives an optional
 * ReplayScorerPresentation found among its children, and EndPlayback restores the HUD.
 * ReplayVisualProfile, ReplayMoment and ReplayAppearance carry tuning and event data to listeners.
 */
using System;
using System.Text;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.FPS.Party
{
    public enum ReplayEventKind { GoalSwell, BallHitWorld, BallHitCharacter, PostHit, WrenchBallHit }

    /// <summary>One recorded replay event.</summary>
    public struct ReplayMoment
    {
        public ReplayEventKind Kind;
    }

    /// <summary>Recorded look of the scorer.</summary>
    public struct ReplayAppearance
    {
        public string CharacterJson;
        public string WeaponSkins;
    }

    /// <summary>Look and sound tuning of replays.</summary>
    [CreateAssetMenu(menuName = "PitchFire/Replay Visual Profile")]
    public class ReplayVisualProfile : ScriptableObject
    {
        public bool ReplayAudio = true, Letterbox = true, PostProcessing = true, DepthOfField = true;
        public float ShotVolume = 0.8f, ImpactVolume = 0.6f, SlowPitch = 0.8f, FadeSeconds = 0.35f, LetterboxHeight = 0.1f;
        public float Exposure, Contrast = 10f, Saturation = 10f, Vignette = 0.3f, Bloom = 0.5f, ReplayAudioCutoff = 1400f;
        public AudioClip GoalSwell, BallImpact, TransitionCue;
    }

    /// <summary>Pluggable scorer-POV replay visual.</summary>
    public abstract class ReplayScorerPresentation : MonoBehaviour
    {
        /// <summary>
        /// Ready decides ScorerPov. GoalReplayDirector calls Prepare from Play, Present every frame
        /// while Ready, and Clear from EndPlayback.
        /// </summary>
        public abstract bool Ready { get; }
        public abstract void Prepare(ReplayAppearance appearance, NetworkPlayer source, Camera camera);
        public abstract void Present(bool visible, int weapon, float speed, bool grounded, float time);
        public abstract void Fire(int weapon);
        public abstract void Clear();
    }

    /// <summary>Records the match replay as serialised chunks for upload.</summary>
    public static class MatchReplayRecorder
    {
        public class Chunk
        {
            public string MatchId, Data;
            public int Seq, DurationMs;
            public bool Final;
        }

        public static event Action<Chunk> ChunkReady;

        const float SampleSeconds = 0.1f, ChunkSeconds = 5f;
        static readonly StringBuilder s_Data = new StringBuilder();
        static string s_MatchId;
        static int s_Seq;
        static bool s_Final;
        /// <summary>
        /// Times are in unscaled seconds, so sampling keeps pace with real time whatever the time
        /// scale.
        /// </summary>
        static float s_ChunkStart, s_NextSample;

        /// <summary>Server, each frame of a match: samples the ball's and the players' positions ("ms ball:x,y,z id:x,y,z" a line);
        /// hands a chunk every few seconds and a final one when the match ends.</summary>
        internal static void Record(FootballGameManager game)
        {
            string matchId = MatchIdentity.Current;
            float now = Time.unscaledTime;
            // Without a match identity nothing is recorded and no state changes.
            if (matchId == "none") return;
            // A new match id starts over: sequence 0, an empty buffer, and both the chunk and
            // sample clocks set to now.
            if (matchId != s_MatchId) { s_MatchId = matchId; s_Seq = 0; s_Final = false; s_Data.Clear(); s_ChunkStart = s_NextSample = now; }
            // After the final chunk, recording stops until the match id changes. Samples are taken
            // at most once per 0.1 s.
            if (s_Final || now < s_NextSample) return;
            s_NextSample = now + SampleSeconds;
            // Each line starts with the milliseconds since the chunk began: a sample at 12.35 s in
            // a chunk started at 12.0 s writes 350.
            s_Data.Append(Mathf.RoundToInt((now - s_ChunkStart) * 1000f));
            if (game.Ball != null) Append("ball", game.Ball.transform.position);
            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
                if (player != null && player.HasAssignedTeam) Append(player.ObjectId.ToString(), player.transform.position);
            s_Data.Append('\n');
            s_Final = game.MatchEnded;
            // A chunk is handed over once 5 s have passed since its start, or at once when the
            // match has ended. A new chunk then begins at now.
            if (!s_Final && now - s_ChunkStart < ChunkSeconds) return;
            ChunkReady?.Invoke(new Chunk { MatchId = matchId, Seq = s_Seq++, Data = s_Data.ToString(), DurationMs = Mathf.RoundToInt((now - s_ChunkStart) * 1000f), Final = s_Final });
            s_Data.Clear(); s_ChunkStart = now;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark whatever the locale, so each coordinate
        /// is written like 1.50.
        /// </summary>
        static void Append(string key, Vector3 position) => s_Data.Append(FormattableString.Invariant($" {key}:{position.x:F2},{position.y:F2},{position.z:F2}"));
    }

    /// <summary>Plays the cinematic goal replay; SPACE votes to skip it.</summary>
    public class GoalReplayDirector : MonoBehaviour
    {
        [SerializeField] private ReplayVisualProfile _profile;
        [SerializeField] private Camera _replayCamera;
        [SerializeField] private bool _cinematic = true;
        [SerializeField] private float _clipDuration = 6f;
        [SerializeField] private float _presentationRate = 0.5f;

        ReplayScorerPresentation m_ScorerPresentation;
        int m_ScorerWeaponIndex;

        public event Action<AudioClip> ReplayShot;
        public event Action<ReplayMoment> ReplayMomentPlayed;

        public ReplayVisualProfile VisualProfile => _profile;
        public bool IsPlaying { get; private set; }
        public bool CinematicEnabled => _cinematic;
        public float PresentationRate => _presentationRate;
        public bool ScorerPov => m_ScorerPresentation != null && m_ScorerPresentation.Ready;
        public Camera ReplayCamera => _replayCamera;
        public string ScorerName { get; private set; } = "";
        public string ScorerWeapon { get; private set; } = "";
        public float CurrentClipTime { get; private set; }
        public float ClipDuration => _clipDuration;
        /// <summary>
        /// Clip time advances by _presentationRate per real second. A 6 s clip at rate 0.5 with 2 s
        /// of clip time played leaves 8 real seconds. The 0.01 floor keeps a zero rate from
        /// dividing by zero.
        /// </summary>
        public float RemainingPlaybackSeconds => Mathf.Max(0f, (_clipDuration - CurrentClipTime) / Mathf.Max(.01f, _presentationRate));

        /// <summary>
        /// Searches inactive children too. If none is found, ScorerPov stays false and the scorer
        /// view is skipped.
        /// </summary>
        void Awake() => m_ScorerPresentation = GetComponentInChildren<ReplayScorerPresentation>(true);

        internal void Play(NetworkPlayer scorer, string weapon)
        {
            ScorerName = scorer != null ? scorer.DisplayName : ""; ScorerWeapon = weapon; CurrentClipTime = 0f; IsPlaying = true;
            MatchUiState.PlayerHudHidden = true;
            if (m_ScorerPresentation != null && scorer != null)
            {
                PlayerWeaponsManager weapons = scorer.GetComponent<PlayerWeaponsManager>();
                // The weapon index is read once in Play and reused for every Present call.
                m_ScorerWeaponIndex = weapons != null ? weapons.ActiveWeaponIndex : 0;
                m_ScorerPresentation.Prepare(new ReplayAppearance { CharacterJson = scorer.CharacterSetupJson, WeaponSkins = scorer.WeaponSkinLoadout }, scorer, _replayCamera);
            }
            ReplayMomentPlayed?.Invoke(new ReplayMoment { Kind = ReplayEventKind.GoalSwell });
        }

        public void EndPlayback()
        {
            IsPlaying = false;
            MatchUiState.PlayerHudHidden = false;
            if (m_ScorerPresentation != null) m_ScorerPresentation.Clear();
        }

        void Update()
        {
            // Playback ends only through EndPlayback. Reaching the clip end just holds
            // CurrentClipTime at _clipDuration.
            if (!IsPlaying) return;
            // Space counts as a skip vote only when no menu or chat holds input, which includes
            // the frame in which Escape closed the chat.
            if (Keyboard.current != null && Keyboard.current[Key.Space].wasPressedThisFrame && !MatchUiState.GameplayInputBlocked)
                FootballGameManager.Instance?.VoteSkipReplay();
            CurrentClipTime = Mathf.Min(_clipDuration, CurrentClipTime + Time.unscaledDeltaTime * _presentationRate);
            if (ScorerPov) m_ScorerPresentation.Present(true, m_ScorerWeaponIndex, 0f, true, CurrentClipTime);
        }
    }
}
