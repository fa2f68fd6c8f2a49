/*
 * Draws music player icons as signed distance functions on a 96x96 grid and bakes each one into a
 * white sprite whose alpha is antialiased from the distance. Each public method passes a key and a
 * shape lambda to Get. Get returns the cached sprite, or calls Bake and stores the result. Shapes
 * are built from circle, capsule, polyline, arc, rounded box and triangle distances: Mathf.Min
 * joins shapes, and subtracting a constant grows a shape by that many pixels. Only Panel is
 * nine-sliced. The repeat arrowhead is computed once, in the static constructor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Party
{
    // Antialiased music player icons baked from distance functions and cached.
    public static class MenuMusicIcons
    {
        private const int Resolution = 96;
        private static readonly Dictionary<string, Sprite> s_Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Each list runs left to right and becomes a three-segment line. The two lines cross in
        /// the middle, and their right ends meet the arrowheads at y = 66 and y = 30.
        /// </summary>
        private static readonly Vector2[] s_ShuffleTop = { V(12f, 30f), V(30f, 30f), V(58f, 66f), V(76f, 66f) };
        private static readonly Vector2[] s_ShuffleBottom = { V(12f, 66f), V(30f, 66f), V(58f, 30f), V(76f, 30f) };
        private static readonly Vector2 s_RepeatTip;
        private static readonly Vector2 s_RepeatBaseLeft;
        private static readonly Vector2 s_RepeatBaseRight;
        private const float RepeatRadius = 28f;
        private const float RepeatStart = 45f;
        private const float RepeatEnd = 345f;

        static MenuMusicIcons()
        {
            // The arrowhead sits where the 45 to 345 degree arc ends. Its base is 2 px behind the
            // end, it is 22 px wide across the ring, and the tip points 17 px ahead along the
            // direction of increasing angle.
            const float tipAngle = Mathf.PI * RepeatEnd / 180f;
            Vector2 radial = new Vector2(Mathf.Cos(tipAngle), Mathf.Sin(tipAngle));
            Vector2 tangent = new Vector2(-radial.y, radial.x);
            Vector2 center = V(48f, 48f);
            Vector2 anchor = center + radial * RepeatRadius;
            s_RepeatTip = anchor + tangent * 17f;
            s_RepeatBaseLeft = anchor - tangent * 2f + radial * 11f;
            s_RepeatBaseRight = anchor - tangent * 2f - radial * 11f;
        }

        /// <summary>
        /// Panel is the only icon with a border. Its 3 px margin plus its 26 px corner radius fit
        /// inside the 30 px slice.
        /// </summary>
        public static Sprite Panel() => Get("panel", p => RoundedBox(p, V(48, 48), V(45f, 45f), 26), 30);
        /// <summary>
        /// The absolute distance to the radius-40 circle, minus 4.5, gives a ring 9 px wide.
        /// </summary>
        public static Sprite Ring() => Get("ring", p => Mathf.Abs(Circle(p, V(48, 48), 40)) - 4.5f);
        public static Sprite Disc() => Get("disc", p => Circle(p, V(48, 48), 44));
        /// <summary>
        /// Subtracting 2 rounds the triangle's corners and grows it by 2 px on every side.
        /// </summary>
        public static Sprite Play() => Get("play", p => Triangle(p, V(34, 20), V(34, 76), V(76, 48)) - 2f);
        public static Sprite Pause() => Get("pause", p => Mathf.Min(Segment(p, V(36, 24), V(36, 72), 7), Segment(p, V(60, 24), V(60, 72), 7)));
        public static Sprite Next() => Get("next", p => Mathf.Min(Triangle(p, V(24, 22), V(24, 74), V(62, 48)) - 1.5f, Segment(p, V(70, 25), V(70, 71), 5)));
        public static Sprite Previous() => Get("previous", p => Mathf.Min(Triangle(p, V(72, 22), V(72, 74), V(34, 48)) - 1.5f, Segment(p, V(26, 25), V(26, 71), 5)));
        public static Sprite Shuffle() => Get("shuffle", p => Mathf.Min(
            Mathf.Min(PolyLine(p, s_ShuffleTop, 5f), PolyLine(p, s_ShuffleBottom, 5f)),
            Mathf.Min(Triangle(p, V(70, 54), V(70, 78), V(88, 66)) - 1f, Triangle(p, V(70, 18), V(70, 42), V(88, 30)) - 1f)));
        public static Sprite Repeat() => Get("repeat", p => Mathf.Min(
            Arc(p, V(48, 48), RepeatRadius, RepeatStart, RepeatEnd, 6f),
            Triangle(p, s_RepeatTip, s_RepeatBaseLeft, s_RepeatBaseRight) - 1f));
        /// <summary>
        /// The two sound waves are 96 degree arcs of radius 10 and 17 around the same centre, drawn
        /// with a 4.2 px stroke.
        /// </summary>
        public static Sprite Volume() => Get("volume", p => Mathf.Min(Speaker(p),
            Mathf.Min(Arc(p, V(54, 48), 10, -48, 48, 4.2f), Arc(p, V(54, 48), 17, -48, 48, 4.2f))));
        public static Sprite VolumeMuted() => Get("volumeMuted", p => {
            float line = Segment(p, V(18, 72), V(78, 22), 5.0f);
            float gap = Segment(p, V(18, 72), V(78, 22), 9.5f);
            // Max with -gap cuts a 9.5 px capsule out of the speaker. The 5 px slash is then added
            // back, which leaves 4.5 px of clear space on each side of it.
            return Mathf.Min(Mathf.Max(Speaker(p), -gap), line);
        });
        public static Sprite Equalizer() => Get("equalizer", p => Mathf.Min(Segment(p, V(24, 30), V(24, 56), 6),
            Mathf.Min(Segment(p, V(48, 30), V(48, 72), 6), Segment(p, V(72, 30), V(72, 46), 6))));

        private static float Speaker(Vector2 p)
        {
            float body = RoundedBox(p, V(28, 48), V(9, 10), 2.5f);
            // The two triangles share the edge from (34,60) to (54,24) and together form the quad
            // of the cone. Subtracting 1.5 softens its corners.
            float cone = Mathf.Min(Triangle(p, V(34, 36), V(34, 60), V(54, 24)),
                Triangle(p, V(34, 60), V(54, 72), V(54, 24)));
            return Mathf.Min(body, cone - 1.5f);
        }

        private static Sprite Get(string key, System.Func<Vector2, float> shape, int border = 0)
        {
            Sprite cached;
            // A sprite that Unity has destroyed compares equal to null, so it is baked again.
            if (s_Cache.TryGetValue(key, out cached) && cached != null) return cached;
            Sprite sprite = Bake(key, shape, border);
            s_Cache[key] = sprite;
            return sprite;
        }

        private static Sprite Bake(string key, System.Func<Vector2, float> shape, int border)
        {
            Texture2D texture = new Texture2D(Resolution, Resolution, TextureFormat.RGBA32, false);
            texture.name = "MenuMusicIcon_" + key;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            Color32[] pixels = new Color32[Resolution * Resolution];
            for (int y = 0; y < Resolution; y++) for (int x = 0; x < Resolution; x++)
            {
                float distance = shape(new Vector2(x + 0.5f, y + 0.5f));
                // Pixel centres are sampled at +0.5. Alpha is full at distance -0.5 or less and
                // zero at 0.5 or more, so edges fade over one pixel.
                byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f - distance) * 255f);
                pixels[y * Resolution + x] = new Color32(255, 255, 255, alpha);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            // A zero border gives a plain, unsliced sprite.
            Vector4 slicing = border > 0 ? new Vector4(border, border, border, border) : Vector4.zero;
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Resolution, Resolution),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, slicing);
            sprite.name = texture.name; sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        private static Vector2 V(float x, float y) { return new Vector2(x, y); }
        private static float Circle(Vector2 p, Vector2 center, float radius) { return (p - center).magnitude - radius; }
        private static float Segment(Vector2 p, Vector2 a, Vector2 b, float radius)
        {
            Vector2 ab = b - a; Vector2 ap = p - a;
            // Projecting onto ab and clamping to [0,1] finds the nearest point on the segment.
            // Subtracting radius gives a capsule.
            float t = Mathf.Clamp01(Vector2.Dot(ap, ab) / Vector2.Dot(ab, ab));
            return (ap - ab * t).magnitude - radius;
        }
        private static float PolyLine(Vector2 p, Vector2[] points, float radius)
        {
            // With fewer than two points, the loop does not run and the result stays at MaxValue,
            // so the baked pixels are fully clear.
            float best = float.MaxValue;
            for (int i = 0; i < points.Length - 1; i++) best = Mathf.Min(best, Segment(p, points[i], points[i + 1], radius));
            return best;
        }
        private static float Arc(Vector2 p, Vector2 center, float radius, float startDegrees, float endDegrees, float thickness)
        {
            float halfStroke = thickness * 0.5f;
            float best = float.MaxValue;
            Vector2 previous = OnCircle(center, radius, startDegrees);
            // The arc is built from 36 straight chords, each a capsule of half the thickness, so
            // the stroke width equals thickness. The repeat arc's 300 degrees gives about 8.3
            // degrees per chord.
            const int segments = 36;
            for (int i = 1; i <= segments; i++)
            {
                Vector2 next = OnCircle(center, radius, Mathf.Lerp(startDegrees, endDegrees, i / (float)segments));
                best = Mathf.Min(best, Segment(p, previous, next, halfStroke));
                previous = next;
            }
            return best;
        }
        private static Vector2 OnCircle(Vector2 center, float radius, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            return new Vector2(center.x + Mathf.Cos(radians) * radius,
                center.y + Mathf.Sin(radians) * radius);
        }
        private static float RoundedBox(Vector2 p, Vector2 center, Vector2 halfSize, float radius)
        {
            float qx = Mathf.Abs(p.x - center.x) - halfSize.x + radius;
            float qy = Mathf.Abs(p.y - center.y) - halfSize.y + radius;
            float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
            return Mathf.Min(Mathf.Max(qx, qy), 0f) + outside - radius;
        }
        private static float Triangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            Vector2 ab = b - a, bc = c - b, ca = a - c;
            Vector2 ap = p - a, bp = p - b, cp = p - c;
            // pa, pb and pc are the offsets from p to the nearest point on each edge. Their
            // smallest squared length is the unsigned distance.
            Vector2 pa = ap - ab * Mathf.Clamp01(Vector2.Dot(ap, ab) / Vector2.Dot(ab, ab));
            Vector2 pb = bp - bc * Mathf.Clamp01(Vector2.Dot(bp, bc) / Vector2.Dot(bc, bc));
            Vector2 pc = cp - ca * Mathf.Clamp01(Vector2.Dot(cp, ca) / Vector2.Dot(ca, ca));
            // Multiplying by the winding sign makes every edge test positive on the inner side,
            // whichever order a, b and c are given in.
            float sign = Mathf.Sign(ab.x * ca.y - ab.y * ca.x);
            float d = Mathf.Min(Mathf.Min(Vector2.Dot(pa, pa), Vector2.Dot(pb, pb)), Vector2.Dot(pc, pc));
            float s = Mathf.Min(Mathf.Min(sign * (ap.x * ab.y - ap.y * ab.x), sign * (bp.x * bc.y - bp.y * bc.x)),
                sign * (cp.x * ca.y - cp.y * ca.x));
            // s is positive only when p is inside all three edges, so the result is negated there
            // and stays positive outside.
            return -Mathf.Sqrt(d) * Mathf.Sign(s);
        }
    }
}
