// Stand-in for the engine's rendering types. Nothing is drawn: meshes keep their data and bounds,
// materials their settings, textures their pixels; a camera's Render leaves its target empty.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Shader.Find returns a shader for any name and isSupported is always true, unlike Unity,
    /// where a name it cannot find gives null.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        public Vector3[] vertices { get => _vertices; set { _vertices = value ?? new Vector3[0]; RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// Every normal is set to up, one per vertex, whereas Unity computes normals from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { normals = _vertices.Select(_ => Vector3.up).ToArray(); }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// This cube has eight corner vertices and no triangles, so it has bounds but no faces,
        /// unlike Unity's built-in cube.
        /// </summary>
        internal static Mesh Cube()
        {
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            return new Mesh { name = "Cube", vertices = v.ToArray() };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material _instance;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>The first read makes a copy of the shared material that only this renderer uses.</summary>
        public Material material
        {
            get { if (_instance == null || _instance != sharedMaterial) sharedMaterial = _instance = sharedMaterial ? new Material(sharedMaterial) : null; return _instance; }
            set => sharedMaterial = _instance = value;
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = mf.sharedMesh.bounds, wb = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    wb.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1))));
                return wb;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        public bool isSupported => true;
        /// <summary>Every shader name is known here, as the engine's built-in ones are.</summary>
        public static Shader Find(string n) => Known.TryGetValue(n, out var s) ? s : Known[n] = new Shader { name = n };
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material m)
        {
            shader = m.shader; color = m.color; mainTexture = m.mainTexture; renderQueue = m.renderQueue; name = m.name;
            foreach (var kv in m._floats) _floats[kv.Key] = kv.Value;
            _keywords.UnionWith(m._keywords);
        }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public void SetFloat(string n, float v) => _floats[n] = v;
        public void SetInt(string n, int v) => _floats[n] = v;
        public void EnableKeyword(string k) => _keywords.Add(k);
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _px;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        public Texture2D(int w, int h, TextureFormat format, bool mipChain) { Resize(w, h); }
        internal void Resize(int w, int h) { width = w; height = h; _px = new Color32[w * h]; }
        static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white) return _white;
                _white = new Texture2D(4, 4);
                _white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return _white;
            }
        }
        public void SetPixels32(Color32[] px) => Array.Copy(px, _px, Math.Min(px.Length, _px.Length));
        public Color32[] GetPixels32() => (Color32[])_px.Clone();
        public void SetPixel(int x, int y, Color c) => _px[y * width + x] = c;
        public Color GetPixel(int x, int y) => _px[y * width + x];
        public void Apply() { }
        public void Apply(bool mips) { }
        /// <summary>Copies the active render target; nothing is rendered here, so it reads back empty.</summary>
        public void ReadPixels(Rect r, int x, int y) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f) => new RenderTexture { width = w, height = h };
        /// <summary>
        /// Nothing is pooled: GetTemporary makes a new texture on each call, and ReleaseTemporary
        /// ignores it.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG headers are accepted, whereas Unity's LoadImage also reads JPG.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            tex.Resize(w, h);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot argument is dropped, while Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D tex, Rect r, Vector2 pivot) => new Sprite { texture = tex, rect = r };
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public void Render() { }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }

    public class Font : Object { }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }
}
