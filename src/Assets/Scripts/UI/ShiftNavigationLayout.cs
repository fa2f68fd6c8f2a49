using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Scales the side rail down uniformly to fit the width its parent leaves, so its
    /// text and controls keep their authored proportions.
    /// </summary>
    [ExecuteAlways]
    public sealed class ShiftNavigationLayout : MonoBehaviour
    {
        public float DesignWidth = 1060f;

        RectTransform m_Rect;

        void OnEnable()
        {
            m_Rect = (RectTransform)transform;
            Refresh();
        }

        void LateUpdate()
        {
            Refresh();
        }

        void Refresh()
        {
            if (!m_Rect || !(m_Rect.parent is RectTransform parent))
            {
                return;
            }

            float available = parent.rect.width - 390f;
            float scale = Mathf.Min(1f, Mathf.Max(240f, available) / DesignWidth);
            Vector3 target = Vector3.one * scale;
            if ((m_Rect.localScale - target).sqrMagnitude > 0.00001f)
            {
                m_Rect.localScale = target;
            }
        }
    }
}
