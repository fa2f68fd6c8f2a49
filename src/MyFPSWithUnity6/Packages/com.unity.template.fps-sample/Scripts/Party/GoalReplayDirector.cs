using System;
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
    }

    /// <summary>Plays the cinematic goal replay; SPACE votes to skip it.</summary>
    public class GoalReplayDirector : MonoBehaviour
    {
        [SerializeField] private ReplayVisualProfile _profile;
        [SerializeField] private Camera _replayCamera;
        [SerializeField] private bool _cinematic = true;
        [SerializeField] private float _clipDuration = 6f;
        [SerializeField] private float _presentationRate = 0.5f;

        public event Action<AudioClip> ReplayShot;
        public event Action<ReplayMoment> ReplayMomentPlayed;

        public ReplayVisualProfile VisualProfile => _profile;
        public bool IsPlaying { get; private set; }
        public bool CinematicEnabled => _cinematic;
        public float PresentationRate => _presentationRate;
        public bool ScorerPov => false;
        public Camera ReplayCamera => _replayCamera;
        public string ScorerName { get; private set; } = "";
        public string ScorerWeapon { get; private set; } = "";
        public float CurrentClipTime { get; private set; }
        public float ClipDuration => _clipDuration;
        public float RemainingPlaybackSeconds => Mathf.Max(0f, (_clipDuration - CurrentClipTime) / Mathf.Max(.01f, _presentationRate));

        internal void Play(string scorer, string weapon)
        {
            ScorerName = scorer; ScorerWeapon = weapon; CurrentClipTime = 0f; IsPlaying = true;
            MatchUiState.PlayerHudHidden = true;
            ReplayMomentPlayed?.Invoke(new ReplayMoment { Kind = ReplayEventKind.GoalSwell });
        }

        public void EndPlayback()
        {
            IsPlaying = false;
            MatchUiState.PlayerHudHidden = false;
        }

        void Update()
        {
            if (!IsPlaying) return;
            if (Keyboard.current != null && Keyboard.current[Key.Space].wasPressedThisFrame && !MatchUiState.GameplayInputBlocked)
                FootballGameManager.Instance?.VoteSkipReplay();
            CurrentClipTime = Mathf.Min(_clipDuration, CurrentClipTime + Time.unscaledDeltaTime * _presentationRate);
        }
    }
}
