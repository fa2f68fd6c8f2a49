using UnityEngine;
using UnityEngine.Audio;

namespace Unity.FPS.Game
{
    public static class AudioUtility
    {
        /// <summary>Mixer groups a sound can be routed to.</summary>
        public enum AudioGroups
        {
            HUDVictory,
        }

        /// <summary>
        /// The mixer group for a kind of sound. This build ships no AudioMixer, so there is no
        /// group: sources play straight to the listener (null output).
        /// </summary>
        public static AudioMixerGroup GetAudioGroup(AudioGroups group)
        {
            return null;
        }

        /// <summary>Overall volume of everything heard, 0..1.</summary>
        public static void SetMasterVolume(float value)
        {
            AudioListener.volume = Mathf.Clamp01(value);
        }
    }
}
