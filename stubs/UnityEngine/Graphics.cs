// Stand-in for Unity's rendering objects in the core namespace: Camera, Renderer and its kinds, Mesh, MeshFilter, Material, Shader,
// Texture/Texture2D, Sprite, Font, RenderSettings, TrailRenderer, ParticleSystem. Nothing is drawn; values are kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        VR = 8,
        Reflection = 16,
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowMSAA { get; set; } = true;
        public bool orthographic { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c.enabled && c.gameObject.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                List<Camera> list = new List<Camera>();
                foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c.enabled) list.Add(c);
                }
                return list.ToArray();
            }
        }

        // A plain perspective projection onto a Screen.width x Screen.height viewport.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            // Unlike Unity, which uses the camera's projection matrix, this stub projects with
            // perspective even when orthographic is set, and ignores the clip planes. Depth is
            // clamped to 1e-6 so a point in the camera plane gives no division by zero.
            Vector3 local = transform.InverseTransformPoint(position);
            float depth = local.z;
            if (Math.Abs(depth) < 1e-6f) depth = 1e-6f;
            float halfHeight = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
            float nx = local.x / (depth * halfHeight * aspect);
            float ny = local.y / (depth * halfHeight);
            return new Vector3((nx * 0.5f + 0.5f) * Screen.width, (ny * 0.5f + 0.5f) * Screen.height, local.z);
        }

        /// <summary>
        /// This stub also ignores orthographic and the clip planes. It treats position.z as the
        /// depth along the camera's forward axis. With Screen.width 0, x maps to the view centre.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfHeight = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
            float nx = Screen.width > 0 ? position.x / Screen.width * 2f - 1f : 0f;
            float ny = Screen.height > 0 ? position.y / Screen.height * 2f - 1f : 0f;
            Vector3 local = new Vector3(nx * position.z * halfHeight * aspect, ny * position.z * halfHeight, position.z);
            return transform.TransformPoint(local);
        }
    }

    public class Renderer : Component
    {
        readonly Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Bounds localBounds { get; set; }

        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Vector3 s = transform.lossyScale;
                // Unity's world bounds enclose the rotated box. This stub moves the centre and
                // scales the size by the absolute lossyScale but ignores rotation, so a cube
                // turned 45 degrees keeps its unrotated size.
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) return;
            properties.Clear();
            if (m_Blocks.TryGetValue(materialIndex, out MaterialPropertyBlock stored)) properties.CopyFrom(stored);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                m_Blocks.Remove(materialIndex);
                return;
            }
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_Blocks[materialIndex] = copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
    }

    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;

        /// <summary>
        /// Empty in this stub, which keeps no trail points to remove.
        /// </summary>
        public void Clear()
        {
        }
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name ?? "", out int id))
                {
                    // Ids start at 1 and rise in order of first request. A null name shares the id
                    // of the empty string.
                    id = s_Ids.Count + 1;
                    s_Ids[name ?? ""] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, Color> m_Colors = new Dictionary<int, Color>();

        Material()
        {
        }

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            foreach (KeyValuePair<int, float> p in source.m_Floats) m_Floats[p.Key] = p.Value;
            foreach (KeyValuePair<int, Color> p in source.m_Colors) m_Colors[p.Key] = p.Value;
        }

        // Properties exist once set (the stand-in has no shader to describe them).
        public bool HasProperty(int nameID) => m_Floats.ContainsKey(nameID) || m_Colors.ContainsKey(nameID);

        public float GetFloat(int nameID) => m_Floats.TryGetValue(nameID, out float v) ? v : 0f;

        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;

        public Color GetColor(int nameID) => m_Colors.TryGetValue(nameID, out Color c) ? c : Color.clear;

        public void SetColor(int nameID, Color value) => m_Colors[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> m_Colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => m_Colors[nameID] = value;

        public Color GetColor(int nameID) => m_Colors.TryGetValue(nameID, out Color c) ? c : Color.clear;

        public void Clear() => m_Colors.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<int, Color> p in other.m_Colors) m_Colors[p.Key] = p.Value;
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_Pixels;

        Texture2D() : this(2, 2)
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// This stub ignores mipChain; only width*height pixels are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_Pixels = new Color32[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) return;
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        /// <summary>
        /// Unlike Unity, which uploads the pixels to the GPU, these Apply overloads do nothing in
        /// this stub, and their arguments are ignored.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }

    public sealed class Sprite : Object
    {
        Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };

        /// <summary>
        /// This stub ignores extrude and meshType; only border is stored beyond the shorter
        /// overload.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public sealed class Font : Object
    {
        Font()
        {
        }

        public Font(string name) => this.name = name;

        public int fontSize { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }
}
