/*
 * Spins a UI element clockwise about Z at a serialized rate, using unscaled time so it keeps
 * turning while timeScale is zero.
 */
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Clockwise Z spin.
    /// </summary>
    public class PartyUiSpinner : MonoBehaviour
    {
        [SerializeField] private float _degreesPerSecond = 270f;

        private RectTransform m_Rect;

        private void Awake()
        {
            // Null on a non-UI Transform, which turns Update into a no-op.
            m_Rect = transform as RectTransform;
        }

        private void Update()
        {
            if (m_Rect == null || !isActiveAndEnabled)
                return;

            // Clockwise in UI space (negative Z).
            m_Rect.Rotate(0f, 0f, -_degreesPerSecond * Time.unscaledDeltaTime);
        }
    }
}
