/*
 * Counts frames and unscaled seconds every frame; once the polling time has passed, it shows their
 * rounded ratio as the frame rate and restarts both counts.
 */
using TMPro;
using UnityEngine;

namespace Unity.FPS.UI
{
    /// <summary>Shows the frame rate, averaged over a short period.</summary>
    public class FramerateCounter : MonoBehaviour
    {
        [Tooltip("Seconds between updates of the shown value")]
        [SerializeField] private float _pollingTime = 0.5f;

        [Tooltip("The text showing the frame rate (hidden when Show FPS is off)")]
        public TextMeshProUGUI UIText;

        float m_Elapsed;
        int m_Frames;

        void Update()
        {
            m_Elapsed += Time.unscaledDeltaTime;
            m_Frames++;
            if (m_Elapsed < _pollingTime)
                return;
            if (UIText != null)
                UIText.text = Mathf.RoundToInt(m_Frames / m_Elapsed) + " FPS";
            m_Elapsed = 0f;
            m_Frames = 0;
        }
    }
}
