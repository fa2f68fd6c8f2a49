/*
 * Bakes white, alpha-only sprites for menu chrome and keeps them in one shared cache keyed by
 * name. Fill and Outline compute a signed distance to a single rounded rectangle at every pixel of
 * a 256x256 texture, turn it into antialiased alpha, and are nine-sliced with a 22 px border. Fade
 * and Sheen build 8x128 vertical gradients instead. Every texture and sprite is hidden and not
 * saved, and a cached sprite is rebaked only when Unity reports it destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Party
{
    // Antialiased rounded fills, outlines and vertical fades, baked once and cached.
    public static class MenuChrome
    {
        const int Size = 256;
        const float Radius = 16f, Pad = 6f;
        /// <summary>
        /// 22 equals Pad plus Radius, so each rounded corner sits wholly inside the nine-slice
        /// border and stretching only lengthens the straight edges.
        /// </summary>
        const int Border = 22;
        const float Stroke = 2.2f;
        static readonly Vector2 Center = new Vector2(Size * 0.5f, Size * 0.5f);
        /// <summary>
        /// A half extent of 122 leaves a 6 px clear margin, so the one-pixel antialiased edge is
        /// not clipped by the texture bounds.
        /// </summary>
        static readonly Vector2 Half = Vector2.one * (Size * 0.5f - Pad);
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Fill()
        {
            return Get("fill", p => RoundedBox(p, Center, Half, Radius), Border);
        }

        public static Sprite Outline()
        {
            // Taking the absolute distance and subtracting half of Stroke turns the filled box
            // into a band 2.2 px wide, centred on the box edge.
            return Get("outline", p => Mathf.Abs(RoundedBox(p, Center, Half, Radius)) - (Stroke * 0.5f), Border);
        }

        public static Sprite Fade()
        {
            return VerticalFade("fade", true);
        }

        public static Sprite Sheen()
        {
            return VerticalFade("sheen", false);
        }

        static Sprite VerticalFade(string key, bool bottomOpaque)
        {
            Sprite cached;
            // Unity's overloaded null check also catches a destroyed sprite, which is rebaked and
            // then overwrites the cache entry.
            if (Cache.TryGetValue(key, out cached) && cached != null) return cached;
            Texture2D texture = Texture("MenuChrome_" + key, 8, 128);
            Color32[] pixels = new Color32[8 * 128];
            for (int y = 0; y < 128; y++)
            {
                float t = y / 127f;
                // Row 0 is the bottom of the texture, so bottomOpaque makes alpha fall from full
                // at the bottom to zero at the top, and Sheen is the reverse.
                float intensity = bottomOpaque ? Mathf.SmoothStep(0f, 1f, 1f - t)
                    : Mathf.SmoothStep(0f, 1f, t);
                // The 1.15 gain saturates the opaque end. At t = 0.5, smoothstep gives 0.5, times
                // 1.15 is 0.575, and alpha becomes 147.
                byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(intensity * 1.15f) * 255f);
                for (int x = 0; x < 8; x++) pixels[y * 8 + x] = new Color32(255, 255, 255, a);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 8, 128), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            Cache[key] = sprite;
            return sprite;
        }

        static Sprite Get(string key, System.Func<Vector2, float> shape, int border)
        {
            Sprite cached;
            if (Cache.TryGetValue(key, out cached) && cached != null) return cached;
            Texture2D texture = Texture("MenuChrome_" + key, Size, Size);
            Color32[] pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                float distance = shape(new Vector2(x + 0.5f, y + 0.5f));
                // Alpha ramps over one pixel across the edge. A distance of -0.5 or less is
                // opaque, 0.5 or more is clear, and -0.25 gives 191.
                byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f - distance) * 255f);
                pixels[y * Size + x] = new Color32(255, 255, 255, alpha);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            Vector4 slicing = new Vector4(border, border, border, border);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, slicing);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            Cache[key] = sprite;
            return sprite;
        }

        static Texture2D Texture(string name, int width, int height)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        static float RoundedBox(Vector2 p, Vector2 center, Vector2 halfSize, float radius)
        {
            float qx = Mathf.Abs(p.x - center.x) - halfSize.x + radius;
            float qy = Mathf.Abs(p.y - center.y) - halfSize.y + radius;
            float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
            // The result is negative inside and positive outside. At the centre of Fill, q is -106
            // on both axes, giving -106 - 16 = -122, which is the distance to the edge.
            return Mathf.Min(Mathf.Max(qx, qy), 0f) + outside - radius;
        }
    }
}
