// Stand-in for UnityEngine.Canvas, CanvasGroup and CanvasRenderer (UnityEngine.UIModule): settings held as values, no drawing.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [RectTransformOwner]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }

        public bool pixelPerfect { get; set; }

        public Camera worldCamera { get; set; }

        // The outermost Canvas among this one and the Canvases above it.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas above = t.GetComponent<Canvas>();
                    if (above != null) root = above;
                }
                return root;
            }
        }

        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        /// <summary>Nothing is drawn here, so the alpha goes nowhere.</summary>
        public void SetAlpha(float alpha)
        {
        }
    }
}
