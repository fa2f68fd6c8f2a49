// Stand-in for UnityEngine.UI.Graphic, Image and RawImage: colour, sprite/texture and fill settings held as values.
namespace UnityEngine.UI
{
    [RectTransformOwner]
    public abstract class Graphic : MonoBehaviour
    {
        Color m_Color = Color.white;

        public virtual Color color
        {
            get => m_Color;
            // The colour is only stored; Unity's setter also marks the vertices dirty when the
            // colour changes.
            set => m_Color = value;
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                if (renderer == null) renderer = gameObject.AddComponent<CanvasRenderer>();
                return renderer;
            }
        }

        /// <summary>
        /// Empty here, so nothing is queued for rebuild; in Unity this marks the layout, vertices
        /// and material dirty.
        /// </summary>
        public virtual void SetAllDirty()
        {
        }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4,
        }

        public enum OriginHorizontal
        {
            Left = 0,
            Right = 1,
        }

        float m_FillAmount = 1f;

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public bool fillCenter { get; set; } = true;

        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public int fillOrigin { get; set; }

        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
