/*
 * Renders a radar or line chart into a 256×256 texture shown by the sibling RawImage. SetRadar and
 * SetLine copy the caller's values, switch mode and call Redraw. Redraw fills a fresh pixel buffer
 * with the background, rasterises the active mode and uploads the result. All shapes reduce to
 * DrawLine, which stamps FillCircle at one-pixel steps, so every stroke is a chain of filled
 * discs. Pixels are overwritten rather than blended, so whatever is drawn later wins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Draws a simple stats-card radar or line chart to a runtime Texture2D.
    /// Values are normalised 0..1 along each axis.
    /// </summary>
    [RequireComponent(typeof(RawImage))]
    public class StatsChartGraphic : MonoBehaviour
    {
        public enum ChartMode
        {
            Radar,
            Line
        }

        /// <summary>
        /// Only picks which draw routine runs; SetRadar and SetLine overwrite it.
        /// </summary>
        [SerializeField] private ChartMode _mode = ChartMode.Radar;
        [SerializeField] private Color _backgroundColor = new Color(0.04f, 0.07f, 0.12f, 0.9f);
        [SerializeField] private Color _gridColor = new Color(1f, 1f, 1f, 0.08f);
        [SerializeField] private Color _playerColor = new Color(0.95f, 0.2f, 0.2f, 0.85f);
        [SerializeField] private Color _averageColor = new Color(0.2f, 0.55f, 0.95f, 0.75f);
        [SerializeField] private Color _lineColor = new Color(0.95f, 0.2f, 0.2f, 1f);

        private RawImage m_Image;
        /// <summary>
        /// Created lazily on the first Redraw and reused afterwards; only its pixels change.
        /// </summary>
        private Texture2D m_Texture;
        /// <summary>
        /// Owned copies of the caller's lists, cleared on each Set call, so later edits to the
        /// caller's list don't affect the chart.
        /// </summary>
        private readonly List<float> m_PlayerRadar = new List<float>(8);
        private readonly List<float> m_AverageRadar = new List<float>(8);
        private readonly List<float> m_LineValues = new List<float>(16);

        private void Awake()
        {
            m_Image = GetComponent<RawImage>();
        }

        /// <summary>
        /// Textures made with new are not freed along with the GameObject, so this releases the
        /// runtime texture.
        /// </summary>
        private void OnDestroy()
        {
            if (m_Texture != null)
                Destroy(m_Texture);
        }

        /// <summary>
        /// A null list counts as empty. Each list is drawn with its own length, and any value is
        /// clamped to 0..1 when drawn.
        /// </summary>
        public void SetRadar(IReadOnlyList<float> player, IReadOnlyList<float> average)
        {
            _mode = ChartMode.Radar;
            m_PlayerRadar.Clear();
            m_AverageRadar.Clear();
            if (player != null) m_PlayerRadar.AddRange(player);
            if (average != null) m_AverageRadar.AddRange(average);
            Redraw();
        }

        /// <summary>
        /// A null list counts as empty. Fewer than two values leaves only the background.
        /// </summary>
        public void SetLine(IReadOnlyList<float> values)
        {
            _mode = ChartMode.Line;
            m_LineValues.Clear();
            if (values != null) m_LineValues.AddRange(values);
            Redraw();
        }

        /// <summary>
        /// Uses m_Image, which is fetched in Awake, so the Set methods must not run before the
        /// component has awoken.
        /// </summary>
        private void Redraw()
        {
            const int size = 256;
            if (m_Texture == null)
            {
                m_Texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                m_Texture.filterMode = FilterMode.Bilinear;
            }

            // Laid out row by row in y*size+x order, the layout SetPixels32 expects.
            var pixels = new Color32[size * size];
            var bg = (Color32)_backgroundColor;
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = bg;

            if (_mode == ChartMode.Radar)
                DrawRadar(pixels, size);
            else
                DrawLine(pixels, size);

            m_Texture.SetPixels32(pixels);
            // Apply uploads the CPU-side pixels to the GPU; without it the RawImage keeps showing
            // the previous contents.
            m_Texture.Apply();
            m_Image.texture = m_Texture;
            // Resets the tint to white so the texture's own colours and alpha show unchanged.
            m_Image.color = Color.white;
        }

        private void DrawRadar(Color32[] pixels, int size)
        {
            // Grid rings use the longer list's count. For example, player has 5 values and average
            // has 0: five-sided rings are drawn and only the player shape appears.
            int axes = Mathf.Max(m_PlayerRadar.Count, m_AverageRadar.Count);
            if (axes < 3)
                return;

            Vector2 center = new Vector2(size * 0.5f, size * 0.5f);
            // 0.36 × 256 = 92.16 px, which leaves a margin around the outermost ring.
            float radius = size * 0.36f;

            // Grid rings
            for (int ring = 1; ring <= 4; ring++)
            {
                // Rings at 25, 50, 75 and 100 percent of the radius, i.e. about 23, 46, 69 and 92
                // px.
                float r = radius * ring / 4f;
                DrawPolygon(pixels, size, center, r, axes, _gridColor);
            }

            // The average is drawn first so the player outline overwrites it where they cross.
            DrawRadarSeries(pixels, size, center, radius, m_AverageRadar, _averageColor);
            DrawRadarSeries(pixels, size, center, radius, m_PlayerRadar, _playerColor);
        }

        private void DrawRadarSeries(Color32[] pixels, int size, Vector2 center, float radius, IReadOnlyList<float> values, Color color)
        {
            if (values == null || values.Count < 3)
                return;

            int axes = values.Count;
            Vector2[] vertices = new Vector2[axes];
            for (int i = 0; i < axes; i++)
            {
                // Axis i sits at i/axes of a full turn, offset by −π/2. With 4 axes the angles are
                // −90°, 0°, 90° and 180°.
                float angle = (float)i / axes * Mathf.PI * 2f - Mathf.PI * 0.5f;
                // Out-of-range values are pinned to the centre or the outer ring, e.g. 1.4 plots
                // at full radius.
                float normalized = Mathf.Clamp01(values[i]);
                vertices[i] = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius * normalized);
            }

            var col = (Color32)color;
            for (int i = 0; i < axes; i++)
            {
                // Wraps the last vertex back to the first to close the shape.
                int next = (i + 1) % axes;
                DrawLine(pixels, size, vertices[i], vertices[next], col, 2f);
            }
        }

        private void DrawLine(Color32[] pixels, int size)
        {
            if (m_LineValues.Count < 2)
                return;

            // Scales to the largest value. The 0.01 floor keeps the divisor positive when all
            // values are zero or negative.
            float max = 0.01f;
            for (int i = 0; i < m_LineValues.Count; i++)
                max = Mathf.Max(max, m_LineValues[i]);

            // Plot area is 8–92 percent of the width and 12–88 percent of the height: x from 20.48
            // to 235.52, y from 30.72 to 225.28.
            float left = size * 0.08f;
            float right = size * 0.92f;
            float bottom = size * 0.12f;
            float top = size * 0.88f;
            float xSpan = right - left;
            float ySpan = top - bottom;

            // Horizontal gridlines
            for (int i = 0; i <= 4; i++)
            {
                float y = bottom + ySpan * i / 4f;
                DrawLine(pixels, size, new Vector2(left, y), new Vector2(right, y), (Color32)_gridColor, 1f);
            }

            // Data line
            Vector2[] points = new Vector2[m_LineValues.Count];
            for (int i = 0; i < m_LineValues.Count; i++)
            {
                // Points are spaced evenly across the width. With 5 values, i=2 gives 20.48 +
                // 215.04 × 0.5 = 128.
                float x = left + xSpan * (m_LineValues.Count == 1 ? 0.5f : (float)i / (m_LineValues.Count - 1));
                // With values {2, 4}, max is 4, so the first point sits at 30.72 + 194.56 × 0.5 =
                // 128 and the second at the top line.
                float y = bottom + ySpan * (m_LineValues[i] / max);
                points[i] = new Vector2(x, y);
            }

            var col = (Color32)_lineColor;
            for (int i = 1; i < points.Length; i++)
                DrawLine(pixels, size, points[i - 1], points[i], col, 2.5f);

            // Draw point markers
            for (int i = 0; i < points.Length; i++)
                FillCircle(pixels, size, points[i], 4f, col);
        }

        /// <summary>
        /// Same angle convention as DrawRadarSeries, so ring corners line up with the series axes.
        /// </summary>
        private static void DrawPolygon(Color32[] pixels, int size, Vector2 center, float radius, int sides, Color color)
        {
            var col = (Color32)color;
            for (int i = 0; i < sides; i++)
            {
                float a0 = (float)i / sides * Mathf.PI * 2f - Mathf.PI * 0.5f;
                float a1 = (float)(i + 1) / sides * Mathf.PI * 2f - Mathf.PI * 0.5f;
                Vector2 p0 = center + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * radius;
                Vector2 p1 = center + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * radius;
                DrawLine(pixels, size, p0, p1, col, 1f);
            }
        }

        private static void DrawLine(Color32[] pixels, int size, Vector2 a, Vector2 b, Color32 color, float thickness)
        {
            // One stamp per pixel of length. A zero-length segment still stamps once at a, because
            // steps==0 maps to t=0.
            int steps = Mathf.CeilToInt(Vector2.Distance(a, b));
            for (int s = 0; s <= steps; s++)
            {
                Vector2 p = Vector2.Lerp(a, b, steps == 0 ? 0f : (float)s / steps);
                FillCircle(pixels, size, p, thickness, color);
            }
        }

        private static void FillCircle(Color32[] pixels, int size, Vector2 center, float radius, Color32 color)
        {
            // The bounding box is clamped to the texture, so strokes near or past an edge are
            // clipped instead of indexing out of range.
            int minX = Mathf.Max(0, Mathf.FloorToInt(center.x - radius));
            int maxX = Mathf.Min(size - 1, Mathf.CeilToInt(center.x + radius));
            int minY = Mathf.Max(0, Mathf.FloorToInt(center.y - radius));
            int maxY = Mathf.Min(size - 1, Mathf.CeilToInt(center.y + radius));
            float rSq = radius * radius;

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float dx = x - center.x;
                    float dy = y - center.y;
                    // A pixel counts as inside when its corner coordinate lies within the radius;
                    // comparing squared distances avoids a square root.
                    if (dx * dx + dy * dy <= rSq)
                        pixels[y * size + x] = color;
                }
            }
        }
    }
}
