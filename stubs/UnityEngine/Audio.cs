// Stand-in for Unity's audio components in the core namespace: AudioSource plays a clip for the clip's length in
// unscaled time (isPlaying turns false at the end unless looping) and prints a one-shot ("[Audio] ..."), AudioClip,
// AudioListener, AudioLowPassFilter.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3,
    }

    public sealed class AudioClip : Object
    {
        AudioClip()
        {
        }

        public float length { get; internal set; }

        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;

        /// <summary>
        /// Marks the clip loaded at once and loads no data, unlike Unity, which reads the audio
        /// data.
        /// </summary>
        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        double m_StartedAt;
        float m_PausedAt = -1f;
        bool m_Playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Length => clip != null ? clip.length : 0f;

        /// <summary>
        /// Timing ignores pitch, so a clip plays for exactly its length at any pitch, unlike Unity,
        /// where pitch changes playback speed.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_PausedAt >= 0f) return false;
                if (!loop && Time.unscaledTimeAsDouble - m_StartedAt >= Length)
                {
                    m_Playing = false;
                    return false;
                }
                return isActiveAndEnabled;
            }
        }

        public float time
        {
            get
            {
                if (!m_Playing) return 0f;
                float t = m_PausedAt >= 0f ? m_PausedAt : (float)(Time.unscaledTimeAsDouble - m_StartedAt);
                return loop && Length > 0f ? t % Length : System.Math.Min(t, Length);
            }
            set => m_StartedAt = Time.unscaledTimeAsDouble - value;
        }

        public void Play()
        {
            if (clip == null) return;
            m_Playing = true;
            m_PausedAt = -1f;
            m_StartedAt = Time.unscaledTimeAsDouble;
        }

        public void Pause()
        {
            if (m_Playing && m_PausedAt < 0f) m_PausedAt = (float)(Time.unscaledTimeAsDouble - m_StartedAt);
        }

        public void UnPause()
        {
            if (m_PausedAt < 0f) return;
            m_StartedAt = Time.unscaledTimeAsDouble - m_PausedAt;
            m_PausedAt = -1f;
        }

        public void Stop()
        {
            m_Playing = false;
            m_PausedAt = -1f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
            => System.Console.WriteLine(System.FormattableString.Invariant($"[Audio] {name} plays {clip.name} (volume {volumeScale:F2}, pitch {pitch:F2})"));
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
