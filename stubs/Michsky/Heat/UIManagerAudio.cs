// Stand-in for Michsky UI Heat: UIManagerAudio (the shared UI sound source).
using UnityEngine;

namespace Michsky.UI.Heat
{
    /// <summary>The UI sound player; the last one awake is the instance.</summary>
    public class UIManagerAudio : MonoBehaviour
    {
        public static UIManagerAudio instance;

        public AudioSource audioSource;

        private void Awake()
        {
            instance = this;
            if (audioSource == null)
                audioSource = GetComponent<AudioSource>();
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }
    }
}
