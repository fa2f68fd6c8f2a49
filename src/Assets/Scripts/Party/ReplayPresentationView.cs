/*
 * Drives the on-screen overlay, camera changes and replay audio while a goal replay plays with
 * cinematic mode on. Each frame LateUpdate compares the director's state with the cached flag, so
 * Begin runs once when the replay starts and End once when it stops. Begin saves the camera's near
 * plane, volume mask and post-processing flag, and End puts them back. The director's shot and
 * moment events feed Play, which only sounds clips while the replay is showing. Fade, letterbox
 * and texts are refreshed every frame from the director's visual profile.
 */
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    // Broadcast overlay for the cinematic goal replay. Fades run on unscaled time, so they
    // stay smooth when the time scale changes during the replay.
    [DefaultExecutionOrder(32600)]
    public sealed class ReplayPresentationView : MonoBehaviour
    {
        public GoalReplayDirector Replay;
        public CanvasGroup Information;
        // Letterbox bars are authored UI, not camera clipping.
        public RectTransform TopBar;
        public RectTransform BottomBar;
        public Image Fade;
        public Image Progress;
        public TMP_Text Title;
        public TMP_Text Detail;
        public TMP_Text Votes;
        public TMP_Text LegacyReplayLabel;
        public Volume ReplayVolume;
        public AudioSource ReplayAudio;
        public bool DisablePostProcessing;

        bool playing;
        bool hadLegacy;
        /// <summary>
        /// ended and lastImpact start at -100, so the exit fade and the impact throttle count as
        /// long finished before any replay has run.
        /// </summary>
        float began, ended = -100, oldNear, lastImpact = -100;
        LayerMask oldMask;
        bool oldPost;
        UniversalAdditionalCameraData cameraData;
        DepthOfField replayDepth;

        void OnEnable()
        {
            // These subscriptions are removed again in OnDisable.
            if (Replay != null) { Replay.ReplayShot += Shot; Replay.ReplayMomentPlayed += Moment; }
        }
        void Shot(AudioClip clip) { Play(clip, Replay.VisualProfile.ShotVolume); }
        void Moment(ReplayMoment moment)
        {
            var p = Replay.VisualProfile;
            // Impact sounds are throttled: an impact within 0.15 s of the last played one is
            // dropped, so a burst of bounces gives one sound.
            if (moment.Kind == ReplayEventKind.GoalSwell) Play(p.GoalSwell, 0.5f);
            else if ((moment.Kind == ReplayEventKind.BallHitWorld || moment.Kind == ReplayEventKind.BallHitCharacter || moment.Kind == ReplayEventKind.PostHit || moment.Kind == ReplayEventKind.WrenchBallHit) && Time.unscaledTime - lastImpact > 0.15f)
            {
                lastImpact = Time.unscaledTime;
                Play(p.BallImpact, p.ImpactVolume);
            }
        }
        void Play(AudioClip clip, float volume)
        {
            // If any piece is missing or the replay is not showing, the clip is silently dropped.
            if (ReplayAudio == null || clip == null || Replay == null || !Replay.IsPlaying || !Replay.CinematicEnabled || !Replay.VisualProfile.ReplayAudio) return;
            // InverseLerp clamps its result. PresentationRate 1 gives pitch 1, a rate of 0.35 or
            // lower gives SlowPitch, and a rate of 0.675 lands halfway between them.
            ReplayAudio.pitch = Mathf.Lerp(1f, Replay.VisualProfile.SlowPitch,
                Mathf.InverseLerp(1f, 0.35f, Replay.PresentationRate));
            ReplayAudio.PlayOneShot(clip, volume);
        }

        void LateUpdate()
        {
            bool show = Replay != null && Replay.IsPlaying && Replay.CinematicEnabled;
            // This is edge detection, so Begin and End run only on a change and never on every
            // frame.
            if (show != playing)
            {
                if (show) Begin(); else End();
                playing = show;
            }
            var p = Replay != null ? Replay.VisualProfile : null;
            if (p == null) return;
            // The floor of 0.01 keeps the fade divisions below from dividing by zero.
            float fade = Mathf.Max(.01f, p.FadeSeconds);
            if (Fade != null)
            {
                // A fade in is independent of the configured exit fade.
                float fadeIn = show ? Mathf.Clamp01(1f - (Time.unscaledTime - began) / fade) : 0f;
                // While showing, the screen darkens as the remaining playback drops below the fade
                // length. With fade 0.5 and 0.25 s left, alpha is 0.5. After the end it clears
                // over the same length, and the larger of the two alphas wins.
                float fadeOut = show
                    ? Mathf.Clamp01(1f - Replay.RemainingPlaybackSeconds / fade)
                    : Mathf.Clamp01(1f - (Time.unscaledTime - ended) / fade);
                Fade.color = new Color(0, 0, 0, Mathf.Max(fadeIn, fadeOut));
            }
            if (Information != null) Information.alpha = show ? 1f : 0f;
            // With LetterboxHeight 0.1 the top bar's lower anchor sits at 0.9 and the bottom bar's
            // upper anchor at 0.1.
            if (TopBar != null) { TopBar.gameObject.SetActive(show && p.Letterbox); TopBar.anchorMin = new Vector2(0, 1f - p.LetterboxHeight); }
            if (BottomBar != null) { BottomBar.gameObject.SetActive(show && p.Letterbox); BottomBar.anchorMax = new Vector2(1, p.LetterboxHeight); }
            if (!show) return;
            // The label is re-hidden every frame the replay shows, so it stays off even if it gets
            // enabled elsewhere in the meantime.
            if (LegacyReplayLabel != null) LegacyReplayLabel.enabled = false;
            if (ReplayVolume != null) ReplayVolume.enabled = p.PostProcessing && !DisablePostProcessing;
            // Depth of field is switched off in the scorer point of view. replayDepth is set only
            // when the volume profile had a DepthOfField override in Begin.
            if (replayDepth != null) replayDepth.active = p.DepthOfField && !Replay.ScorerPov;
            // The scorer point of view uses a very close near plane. Other shots get the value
            // saved in Begin.
            Replay.ReplayCamera.nearClipPlane = Replay.ScorerPov ? 0.025f : oldNear;
            if (Title != null) Title.text = "REPLAY  /  " + Replay.ScorerName;
            if (Detail != null) Detail.text = "GOAL   •   " + Replay.ScorerWeapon.ToUpperInvariant();
            var manager = FootballGameManager.Instance;
            if (Votes != null) Votes.text = "C  CAMERA     SPACE  VOTE TO SKIP" + (manager != null ? $"   {manager.ReplayVotesAgreed}/{manager.ReplayVotesTotal}" : "");
            // The progress bar is the fraction of the clip played. The .001 floor guards against a
            // zero duration.
            if (Progress != null) Progress.fillAmount = Replay.CurrentClipTime / Mathf.Max(.001f, Replay.ClipDuration);
        }

        void Begin()
        {
            // This start time drives the fade-in in LateUpdate.
            began = Time.unscaledTime;
            var p = Replay.VisualProfile;
            if (ReplayAudio != null) ReplayAudio.outputAudioMixerGroup = AudioUtility.GetAudioGroup(AudioUtility.AudioGroups.HUDVictory);
            // These values are saved before anything changes, so End can restore them.
            oldNear = Replay.ReplayCamera.nearClipPlane;
            cameraData = Replay.ReplayCamera.GetUniversalAdditionalCameraData();
            oldMask = cameraData.volumeLayerMask;
            oldPost = cameraData.renderPostProcessing;
            if (ReplayVolume != null)
            {
                // The volume's layer is added to the camera's volume mask so the replay volume
                // affects this camera. The mask is restored in End.
                cameraData.volumeLayerMask |= 1 << ReplayVolume.gameObject.layer;
                cameraData.renderPostProcessing = true;
                var profile = ReplayVolume.profile;
                if (profile.TryGet(out ColorAdjustments color)) { color.postExposure.Override(p.Exposure); color.contrast.Override(p.Contrast); color.saturation.Override(p.Saturation); }
                if (profile.TryGet(out Vignette vignette)) vignette.intensity.Override(p.Vignette);
                if (profile.TryGet(out Bloom bloom)) bloom.intensity.Override(p.Bloom);
                // The component is kept so LateUpdate can toggle it. It uses a Gaussian blur from
                // 18 to 45 units.
                if (profile.TryGet(out DepthOfField depth)) { replayDepth = depth; depth.active = p.DepthOfField && !Replay.ScorerPov; depth.mode.Override(DepthOfFieldMode.Gaussian); depth.gaussianStart.Override(18f); depth.gaussianEnd.Override(45f); }
            }
            // The label's prior state is remembered for End.
            if (LegacyReplayLabel != null) { hadLegacy = LegacyReplayLabel.enabled; LegacyReplayLabel.enabled = false; }
            if (ReplayAudio != null && p.ReplayAudio && p.TransitionCue != null) ReplayAudio.PlayOneShot(p.TransitionCue, .4f);
            if (ReplayAudio != null && ReplayAudio.TryGetComponent(out AudioLowPassFilter filter)) filter.cutoffFrequency = p.ReplayAudioCutoff;
        }
        void End()
        {
            ended = Time.unscaledTime;
            // cameraData is non-null only after Begin, so the restore happens at most once per
            // replay.
            if (cameraData != null) { cameraData.volumeLayerMask = oldMask; cameraData.renderPostProcessing = oldPost; cameraData = null; }
            // oldNear is 0 until Begin saves it, so an unset value is never applied.
            if (Replay != null && Replay.ReplayCamera != null && oldNear > 0f) Replay.ReplayCamera.nearClipPlane = oldNear;
            if (ReplayVolume != null) ReplayVolume.enabled = false;
            if (LegacyReplayLabel != null) LegacyReplayLabel.enabled = hadLegacy;
            if (ReplayAudio != null) ReplayAudio.Stop();
            replayDepth = null;
        }
        void OnDisable()
        {
            if (Replay != null) { Replay.ReplayShot -= Shot; Replay.ReplayMomentPlayed -= Moment; }
            // Teardown runs only if a replay was active. The overlay is then forced invisible.
            if (playing) End();
            playing = false;
            if (Information != null) Information.alpha = 0;
            if (Fade != null) Fade.color = Color.clear;
        }
    }
}
