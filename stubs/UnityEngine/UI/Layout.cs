// Stand-in for UnityEngine.UI layout and effect components (ScrollRect, Mask, Outline, LayoutElement, CanvasScaler,
// GraphicRaycaster) and the LayoutRebuilder/LayoutUtility helpers: settings held as values, no layout pass.
namespace UnityEngine.UI
{
    [RectTransformOwner]
    public class ScrollRect : MonoBehaviour
    {
        float m_VerticalNormalizedPosition = 1f;

        public float verticalNormalizedPosition
        {
            get => m_VerticalNormalizedPosition;
            set => m_VerticalNormalizedPosition = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Empty here; Unity's version zeroes the scroll velocity.
        /// </summary>
        public virtual void StopMovement()
        {
        }
    }

    [RectTransformOwner]
    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RectTransformOwner]
    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    [RectTransformOwner]
    public class LayoutElement : MonoBehaviour
    {
        public virtual float minHeight { get; set; } = -1f;

        public virtual float preferredHeight { get; set; } = -1f;

        public virtual float flexibleWidth { get; set; } = -1f;
    }

    [RectTransformOwner]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2,
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public float matchWidthOrHeight { get; set; }
    }

    [RectTransformOwner]
    public class GraphicRaycaster : MonoBehaviour
    {
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing in this stub; in Unity it runs the layout pass for this root at once, so
        /// sizes read right after reflect it.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }

    public static class LayoutUtility
    {
        // No layout is computed: the preferred width is the rectangle's current width.
        public static float GetPreferredWidth(RectTransform rect)
        {
            if (rect == null) return 0f;
            return Mathf.Max(0f, rect.rect.width);
        }
    }
}
