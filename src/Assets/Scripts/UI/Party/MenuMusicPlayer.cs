/*
 * Plays a playlist of menu tracks on one AudioSource and drives a now-playing card with cover,
 * title, progress, transport and volume controls. Awake claims a static single-instance slot,
 * restores shuffle, repeat, mute and track from PlayerPrefs, builds the play order and shows the
 * first track without starting it. Update holds playback until the boot splash clears, fades the
 * volume toward silence during match transitions, and advances when a clip ends. Transport methods
 * change state, persist it and refresh the icons through UpdateTransport. The source volume
 * combines mute, music volume, master volume and a fade factor, and is re-applied whenever the
 * settings store reports a change.
 */
using System.Collections.Generic;
using TMPro;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Menu soundtrack with a playlist, shuffle, repeat, cover art and a volume slider.
    /// The first track is held until the boot splash has cleared.
    /// </summary>
    public class MenuMusicPlayer : MonoBehaviour
    {
        /// <summary>
        /// Off stops at the end of the order on an automatic advance, All wraps to the start, and
        /// One replays the current track when it ends by itself; manual next and previous ignore
        /// One.
        /// </summary>
        public enum RepeatMode { Off, All, One }

        /// <summary>
        /// PlayerPrefs keys for the current track index, shuffle, repeat mode and mute; the repeat
        /// mode is stored as its enum integer and clamped on load.
        /// </summary>
        const string PrefTrack = "PitchFire.MusicTrack";
        const string PrefShuffle = "PitchFire.MusicShuffle";
        const string PrefRepeat = "PitchFire.MusicRepeat";
        const string PrefMuted = "PitchFire.MusicMuted";
        /// <summary>
        /// Seconds after Awake that SplashCleared stops waiting and lets playback start even if the
        /// splash is still showing.
        /// </summary>
        const float SplashTimeout = 20f;

        static readonly Color AccentColor = new Color(0.184f, 0.608f, 0.961f, 1f);
        static readonly Color IconColor = new Color(0.78f, 0.83f, 0.90f, 1f);
        static readonly Color MutedColor = new Color(0.60f, 0.66f, 0.76f, 1f);
        static readonly Color SurfaceColor = new Color(0.078f, 0.098f, 0.137f, 1f);
        /// <summary>
        /// The one active player; Awake disables any later duplicate, and the static KeepPlaying
        /// methods and Instance go through this field.
        /// </summary>
        static MenuMusicPlayer s_Instance;

        /// <summary>
        /// Optional; when its style is Shift, ShowCard also requires the native menu to be fully
        /// visible and on its first panel.
        /// </summary>
        public PitchFireMenuPresentation Presentation;

        [Header("Playback")]
        [Tooltip("Generated from Assets/Songs by Window > PitchFire > Rebuild Menu Music.")]
        [SerializeField] MenuMusicPlaylist _playlist;
        [SerializeField] AudioSource _source;
        /// <summary>
        /// Seconds m_AudioFade takes to go from 0 to 1; Update floors it at 0.05 so a zero value
        /// cannot divide by zero.
        /// </summary>
        [SerializeField] float _fadeSeconds = 0.7f;
        [Tooltip("Hold the first track until the boot splash has faded off screen.")]
        [SerializeField] bool _waitForSplash = true;

        [Header("Card")]
        [SerializeField] CanvasGroup _card;
        [SerializeField] Image _cover;
        [SerializeField] Image _coverPlaceholder;
        [SerializeField] TMP_Text _title;
        [SerializeField] TMP_Text _artist;
        [SerializeField] TMP_Text _time;
        [SerializeField] Slider _progress;

        [Header("Transport")]
        [SerializeField] Image _playIcon;
        [SerializeField] Image _shuffleIcon;
        [SerializeField] Image _repeatIcon;
        [SerializeField] TMP_Text _repeatOneBadge;

        [Header("In-match music")]
        [SerializeField] TMP_Text _matchMusicLabel;
        /// <summary>
        /// Read from PlayerPrefs on every access, defaulting to off.
        /// </summary>
        public static bool MusicInMatches => PlayerPrefs.GetInt("PitchFire.MusicInMatches", 0) != 0;

        public void ToggleMatchMusic()
        {
            // This is the only place in this class that calls PlayerPrefs.Save; the other
            // preferences are only set.
            PlayerPrefs.SetInt("PitchFire.MusicInMatches", MusicInMatches ? 0 : 1);
            PlayerPrefs.Save();
            RefreshMatchMusicLabel();
        }

        void RefreshMatchMusicLabel()
        {
            if (_matchMusicLabel != null)
                _matchMusicLabel.text = "MATCH MUSIC: " + (MusicInMatches ? "ON" : "OFF");
        }

        /// <summary>
        /// Makes the player outlive the scene load only when match music is switched on.
        /// </summary>
        public static void KeepPlayingInMatch()
        {
            if (MusicInMatches)
                KeepPlayingInPractice();
        }

        [Header("Volume")]
        [SerializeField] Image _volumeIcon;
        [SerializeField] Slider _volumeSlider;
        [SerializeField] TMP_Text _volumeLabel;

        [Header("Swapped sprites")]
        [SerializeField] Sprite _playSprite;
        [SerializeField] Sprite _pauseSprite;
        [SerializeField] Sprite _volumeSprite;
        [SerializeField] Sprite _volumeMutedSprite;
        [Tooltip("Shown in the cover frame while a track has no artwork.")]
        [SerializeField] Sprite _coverFallbackSprite;

        /// <summary>
        /// Play order as track indices; m_Index holds a track index, not a position, so Advance
        /// looks up its position with IndexOf.
        /// </summary>
        readonly List<int> m_Order = new List<int>();
        int m_Index;
        RepeatMode m_Repeat = RepeatMode.All;
        bool m_Shuffle;
        bool m_Muted;
        bool m_Paused;
        /// <summary>
        /// True while the pointer is held on the progress slider, so UpdateProgress does not
        /// overwrite the value being dragged.
        /// </summary>
        bool m_Seeking;
        /// <summary>
        /// False until the splash clears; TogglePlay and Advance do nothing before then.
        /// </summary>
        bool m_Started;
        /// <summary>
        /// Set by KeepPlayingInPractice; it skips the splash wait, stops the match-transition
        /// fade-out, and lets a new scene's player replace this one outside practice.
        /// </summary>
        bool m_PracticePersistent;
        /// <summary>
        /// A 0 to 1 multiplier on the source volume; it starts at 0 so the first track fades in.
        /// </summary>
        float m_AudioFade;
        /// <summary>
        /// Unscaled time of the last play, resume or seek; Update allows one second after it before
        /// treating a stopped source as a finished track.
        /// </summary>
        float m_StartedAt;
        float m_WaitingSince;

        bool HasTracks => _playlist != null && _playlist.Tracks != null && _playlist.Tracks.Length > 0;

        void Awake()
        {
            // A player kept across loads for practice is destroyed once a new scene's player wakes
            // outside practice, so the new player takes over the slot.
            if (s_Instance != null && s_Instance != this && s_Instance.m_PracticePersistent && !PracticeSession.IsActive)
            {
                Destroy(s_Instance.gameObject);
                s_Instance = null;
            }

            // Any other existing instance wins, and this one disables itself.
            if (s_Instance != null && s_Instance != this)
            {
                Debug.LogWarning("[MenuMusic] A second MenuMusicPlayer is in the scene; disabling this one.", this);
                enabled = false;
                return;
            }

            s_Instance = this;
            // Settings must be loaded before ApplyVolume reads the music and master volumes.
            GameSettingsStore.EnsureLoaded();
            ResolveReferences();
            RefreshMatchMusicLabel();
            // A playlist assigned in the inspector takes precedence over the one loaded from
            // Resources.
            if (_playlist == null)
                _playlist = MenuMusicPlaylist.Load();

            if (!HasTracks)
            {
                Debug.LogWarning("[MenuMusic] No playlist tracks — hiding the now playing card. Run Window > PitchFire > Rebuild Menu Music.", this);
                if (_card != null)
                    _card.gameObject.SetActive(false);
                enabled = false;
                return;
            }

            m_Shuffle = PlayerPrefs.GetInt(PrefShuffle, 0) != 0;
            m_Muted = PlayerPrefs.GetInt(PrefMuted, 0) != 0;
            int repeat = PlayerPrefs.GetInt(PrefRepeat, (int)RepeatMode.All);
            m_Repeat = (RepeatMode)Mathf.Clamp(repeat, 0, (int)RepeatMode.One);
            // The saved index is clamped to the playlist; for example, a saved 7 with five tracks
            // becomes 4.
            m_Index = Mathf.Clamp(PlayerPrefs.GetInt(PrefTrack, 0), 0, _playlist.Tracks.Length - 1);
            BuildOrder(m_Index);

            // The card and track info are shown now, but playback only starts in Update, and with
            // a zero fade the volume stays silent until then.
            m_WaitingSince = Time.unscaledTime;
            m_AudioFade = 0f;
            ShowCard();
            ApplyVolume();
            ShowTrack(_playlist.Tracks[m_Index]);
            UpdateTransport();
            UpdateProgress();
        }

        public static void KeepPlayingInPractice()
        {
            if (s_Instance == null)
                return;

            s_Instance.m_PracticePersistent = true;
            // Detached from its parent because DontDestroyOnLoad applies to root objects.
            s_Instance.transform.SetParent(null, false);
            DontDestroyOnLoad(s_Instance.gameObject);
        }

        void OnEnable()
        {
            GameSettingsStore.SettingsChanged += OnSettingsChanged;
        }

        void OnDisable()
        {
            GameSettingsStore.SettingsChanged -= OnSettingsChanged;
        }

        void OnDestroy()
        {
            if (s_Instance == this)
                s_Instance = null;
        }

        void Update()
        {
            // Card visibility is recomputed every frame because the character editor and the menu
            // panels can change at any time.
            ShowCard();
            if (!m_Started)
            {
                if (!SplashCleared())
                    return;

                m_Started = true;
                Play(m_Index);
            }

            // For example, with 0.7 fade seconds at 60 frames per second the rate is about 0.024
            // per frame, so a full fade takes roughly 42 frames.
            float targetAudioFade = PartySplashScreen.IsMatchTransition && !m_PracticePersistent ? 0f : 1f;
            float fadeRate = Time.unscaledDeltaTime / Mathf.Max(0.05f, _fadeSeconds);
            if (!Mathf.Approximately(m_AudioFade, targetAudioFade))
            {
                m_AudioFade = Mathf.MoveTowards(m_AudioFade, targetAudioFade, fadeRate);
                ApplyVolume();
            }

            // While clip data is still loading the source can report not playing, so the
            // end-of-track check is skipped until it is loaded.
            AudioClip clip = _source.clip;
            if (clip != null && clip.loadState != AudioDataLoadState.Loaded)
                return;

            // A track counts as finished when it is not paused, not playing and was started more
            // than a second ago; the automatic advance applies the repeat rules.
            if (!m_Paused && !_source.isPlaying && Time.unscaledTime - m_StartedAt > 1f)
                Advance(1, automatic: true);
            else
                UpdateProgress();
        }

        /// <summary>
        /// Returns true at once when the player is persistent, waiting is off, the splash has
        /// finished, there is no splash, a match transition is running, or the splash object is
        /// inactive; otherwise it waits for the timeout.
        /// </summary>
        bool SplashCleared()
        {
            if (m_PracticePersistent || !_waitForSplash || PartySplashScreen.BootSplashFinished)
                return true;

            if (PartySplashScreen.Instance == null || PartySplashScreen.IsMatchTransition)
                return true;

            if (!PartySplashScreen.Instance.gameObject.activeInHierarchy)
                return true;

            return Time.unscaledTime - m_WaitingSince > SplashTimeout;
        }

        public static MenuMusicPlayer Instance => s_Instance;
        public bool IsPaused => m_Paused;

        // ---- transport -----------------------------------------------------------

        public void TogglePlay()
        {
            if (!m_Started)
                return;

            // With no clip on the source, the current track is started again through Play.
            if (_source.clip == null)
            {
                Play(m_Index);
                return;
            }

            if (_source.isPlaying)
            {
                _source.Pause();
                m_Paused = true;
            }
            else
            {
                m_Paused = false;
                // The start time is reset so Update does not see the resumed source as already
                // finished; if UnPause does not resume a stopped source, Play starts it.
                m_StartedAt = Time.unscaledTime;
                _source.UnPause();
                if (!_source.isPlaying)
                    _source.Play();
            }
            UpdateTransport();
        }

        /// <summary>
        /// Manual skips wrap past the end even with Repeat Off and do not replay under Repeat One.
        /// </summary>
        public void PlayNext() => Advance(1, automatic: false);
        public void PlayPrevious() => Advance(-1, automatic: false);

        public void ToggleShuffle()
        {
            m_Shuffle = !m_Shuffle;
            PlayerPrefs.SetInt(PrefShuffle, m_Shuffle ? 1 : 0);
            // The current track stays first in the new order; turning shuffle off restores the
            // natural order.
            BuildOrder(m_Index);
            UpdateTransport();
        }

        public void CycleRepeat()
        {
            // Cycles Off to All to One and back to Off.
            m_Repeat = m_Repeat switch
            {
                RepeatMode.Off => RepeatMode.All,
                RepeatMode.All => RepeatMode.One,
                _ => RepeatMode.Off
            };
            PlayerPrefs.SetInt(PrefRepeat, (int)m_Repeat);
            UpdateTransport();
        }

        public void ToggleMute()
        {
            m_Muted = !m_Muted;
            PlayerPrefs.SetInt(PrefMuted, m_Muted ? 1 : 0);
            ApplyVolume();
            UpdateTransport();
        }

        public void SetVolume(float value)
        {
            // Dragging the slider up un-mutes.
            if (m_Muted && value > 0.001f)
            {
                // The persisted mute flag is cleared along with the field.
                m_Muted = false;
                PlayerPrefs.SetInt(PrefMuted, 0);
            }

            // ApplyVolume is not called here directly; the source volume changes when
            // OnSettingsChanged runs.
            GameSettingsStore.SetMusicVolume(value);
        }

        // ---- internals -----------------------------------------------------------

        void Play(int trackIndex)
        {
            m_Index = Mathf.Clamp(trackIndex, 0, _playlist.Tracks.Length - 1);
            MenuMusicPlaylist.Track track = _playlist.Tracks[m_Index];

            // The source is stopped before the clip is swapped.
            _source.Stop();
            _source.clip = track.Clip;
            m_Paused = false;
            m_StartedAt = Time.unscaledTime;
            ApplyVolume();

            if (track.Clip != null)
            {
                // A clip whose audio data is unloaded is loaded here, and Update's load-state
                // check holds off end detection until it is ready.
                if (track.Clip.loadState == AudioDataLoadState.Unloaded)
                    track.Clip.LoadAudioData();
                _source.Play();
            }

            // The saved index lets the next Awake resume on this track.
            PlayerPrefs.SetInt(PrefTrack, m_Index);
            ShowTrack(track);
            UpdateTransport();
        }

        void Advance(int direction, bool automatic)
        {
            if (!m_Started || _playlist.Tracks.Length == 0)
                return;

            // Repeat One applies only to automatic advances.
            if (automatic && m_Repeat == RepeatMode.One)
            {
                Play(m_Index);
                return;
            }

            // A track missing from the order starts from position 0 before the step is added.
            int position = m_Order.IndexOf(m_Index);
            if (position < 0)
                position = 0;

            position += direction;
            // For example, with order [2, 0, 1] and track 1 playing at position 2, next gives 3,
            // which is past the end: an automatic advance under Repeat Off stops, otherwise
            // playback wraps to position 0.
            if (position >= m_Order.Count)
            {
                if (automatic && m_Repeat == RepeatMode.Off)
                {
                    _source.Stop();
                    // Marking the player paused stops Update from advancing again each frame and
                    // shows the play icon.
                    m_Paused = true;
                    UpdateTransport();
                    return;
                }

                // Repeat all (or a manual next past the end): reshuffle so the wrap isn't predictable.
                if (m_Shuffle)
                    BuildOrder(-1);
                // When shuffled, the new order has no pinned first track, so the track just played
                // can come first again.
                position = 0;
            }
            else if (position < 0)
            {
                // Previous from the first position wraps to the last one.
                position = m_Order.Count - 1;
            }

            Play(m_Order[position]);
        }

        /// Shuffled order keeps the current track first so enabling shuffle mid-song doesn't restart it.
        void BuildOrder(int first)
        {
            // Starts from the natural order 0 to n-1.
            m_Order.Clear();
            for (int i = 0; i < _playlist.Tracks.Length; i++)
                m_Order.Add(i);

            if (!m_Shuffle)
                return;

            // A Fisher–Yates shuffle; Random.Range with integers excludes its upper bound, so i +
            // 1 lets the element stay in place.
            for (int i = m_Order.Count - 1; i > 0; i--)
            {
                int swap = Random.Range(0, i + 1);
                (m_Order[i], m_Order[swap]) = (m_Order[swap], m_Order[i]);
            }

            // Moves the given track, found by value, to the front; -1 leaves the shuffled order as
            // it is.
            if (first >= 0)
            {
                m_Order.Remove(first);
                m_Order.Insert(0, first);
            }
        }

        void ShowCard()
        {
            if (_card == null)
                return;

            // The card is hidden while the character editor is open.
            bool shown = PartyCharacterEditor.Instance == null || !PartyCharacterEditor.Instance.IsOpen;
            if (Presentation && Presentation.Style == PitchFireMenuPresentation.MenuStyle.Shift)
            {
                var native = Presentation.NativeShiftCanvas.GetComponent<NativeShiftMenu>();
                shown &= Presentation.NativeVisibility && Presentation.NativeVisibility.alpha > 0.99f &&
                         native.Panels.currentPanelIndex == 0;
            }

            // Hides through alpha and raycasts instead of deactivating, since deactivating the
            // object that holds this component would stop its Update.
            _card.alpha = shown ? 1f : 0f;
            _card.blocksRaycasts = shown;
            _card.interactable = shown;
            if (!_card.gameObject.activeSelf)
                _card.gameObject.SetActive(true);
        }

        void ApplyVolume()
        {
            float volume = m_Muted ? 0f : GameSettingsStore.MusicVolume;
            // For example, music 0.8, master 0.5 and fade 0.5 give 0.8 × 0.5 × 0.5 = 0.2; mute
            // gives 0.
            _source.volume = Mathf.Clamp01(volume * GameSettingsStore.MasterVolume) * Mathf.Clamp01(m_AudioFade);
        }

        void OnSettingsChanged()
        {
            ApplyVolume();
            UpdateTransport();
        }

        void Seek(float normalized)
        {
            AudioClip clip = _source.clip;
            // Clips of 0.05 seconds or less are ignored, and the clamp keeps the target 0.05
            // seconds before the end so a seek never lands at or past it.
            if (clip == null || clip.length <= 0.05f)
                return;

            _source.time = Mathf.Clamp(normalized * clip.length, 0f, clip.length - 0.05f);
            m_StartedAt = Time.unscaledTime;
        }

        void ShowTrack(MenuMusicPlaylist.Track track)
        {
            if (_title != null)
                _title.text = string.IsNullOrEmpty(track.Title) ? "Unknown track" : track.Title;
            if (_artist != null)
                _artist.text = track.Artist ?? string.Empty;

            if (_cover == null)
                return;

            bool hasCover = track.Cover != null;
            // Without artwork, the fallback sprite is drawn sliced and tinted with the surface
            // colour, and the placeholder is shown.
            _cover.sprite = hasCover ? track.Cover : _coverFallbackSprite;
            _cover.type = hasCover ? Image.Type.Simple : Image.Type.Sliced;
            _cover.color = hasCover ? Color.white : SurfaceColor;
            if (_coverPlaceholder != null)
                _coverPlaceholder.enabled = !hasCover;
        }

        void UpdateTransport()
        {
            if (_playIcon != null)
                _playIcon.sprite = m_Paused || !m_Started ? _playSprite : _pauseSprite;

            if (_shuffleIcon != null)
                _shuffleIcon.color = m_Shuffle ? AccentColor : IconColor;

            if (_repeatIcon != null)
                _repeatIcon.color = m_Repeat == RepeatMode.Off ? IconColor : AccentColor;
            if (_repeatOneBadge != null)
                _repeatOneBadge.enabled = m_Repeat == RepeatMode.One;

            float volume = GameSettingsStore.MusicVolume;
            // Shown as muted when the flag is set or the volume is near zero.
            bool muted = m_Muted || volume <= 0.001f;
            if (_volumeIcon != null)
            {
                _volumeIcon.sprite = muted ? _volumeMutedSprite : _volumeSprite;
                _volumeIcon.color = muted ? MutedColor : IconColor;
            }
            if (_volumeLabel != null)
                _volumeLabel.text = Mathf.RoundToInt(volume * 100f).ToString();
            if (_volumeSlider != null)
                _volumeSlider.SetValueWithoutNotify(volume);
        }

        void UpdateProgress()
        {
            AudioClip clip = _source.clip;
            float length = clip != null ? clip.length : 0f;
            // The position is capped at the clip length so the ratio stays within 0 to 1.
            float position = clip != null ? Mathf.Min(_source.time, length) : 0f;

            if (_time != null)
                _time.text = FormatTime(position) + "  /  " + FormatTime(length);

            if (_progress != null && !m_Seeking)
                _progress.SetValueWithoutNotify(length > 0.05f ? position / length : 0f);
        }

        static string FormatTime(float seconds)
        {
            // NaN and negative values display as 0:00.
            if (float.IsNaN(seconds) || seconds < 0f)
                seconds = 0f;

            int whole = Mathf.FloorToInt(seconds);
            // For example, 125.7 seconds floors to 125 and reads 2:05; minutes are not padded.
            return (whole / 60) + ":" + (whole % 60).ToString("00");
        }

        void ResolveReferences()
        {
            // Falls back to a component on this object, adding one if none exists.
            if (_card == null)
                _card = GetComponent<CanvasGroup>();
            if (_card == null)
                _card = gameObject.AddComponent<CanvasGroup>();

            if (_source == null)
                _source = GetComponent<AudioSource>();
            if (_source == null)
                _source = gameObject.AddComponent<AudioSource>();
            // No looping, so Update can detect a finished clip; 2D sound; and it keeps playing
            // while the AudioListener is paused.
            _source.playOnAwake = false;
            _source.loop = false;
            _source.spatialBlend = 0f;
            _source.ignoreListenerPause = true;

            // Missing sprites fall back to the ones MenuMusicIcons provides.
            _playSprite = _playSprite != null ? _playSprite : MenuMusicIcons.Play();
            _pauseSprite = _pauseSprite != null ? _pauseSprite : MenuMusicIcons.Pause();
            _volumeSprite = _volumeSprite != null ? _volumeSprite : MenuMusicIcons.Volume();
            _volumeMutedSprite = _volumeMutedSprite != null ? _volumeMutedSprite : MenuMusicIcons.VolumeMuted();
            _coverFallbackSprite = _coverFallbackSprite != null ? _coverFallbackSprite : MenuMusicIcons.Panel();

            HookScrubbing();
        }

        void HookScrubbing()
        {
            if (_progress == null)
                return;

            // A slider that already has an EventTrigger is left as it is, so hooking twice adds no
            // duplicate handlers.
            if (_progress.GetComponent<EventTrigger>() != null)
                return;

            var trigger = _progress.gameObject.AddComponent<EventTrigger>();
            // Pressing the slider freezes progress updates; releasing it seeks to the slider's
            // normalized value.
            AddTrigger(trigger, EventTriggerType.PointerDown, () => m_Seeking = true);
            AddTrigger(trigger, EventTriggerType.PointerUp, () =>
            {
                m_Seeking = false;
                Seek(_progress.value);
            });
        }

        static void AddTrigger(EventTrigger trigger, EventTriggerType type, System.Action action)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            // The event data argument is discarded and the parameterless action is run.
            entry.callback.AddListener(_ => action());
            trigger.triggers.Add(entry);
        }
    }
}
