// Stand-in for the Unity engine: physics, cameras, meshes, renderers, materials, shaders, textures and lights.
// There is no renderer: a screen capture is a black screen-sized texture.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>Slab test in the box's own frame; a ray starting inside hits nothing.</summary>
        internal bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var inv = transform.localToWorldMatrix.inverse;
            var o = inv.MultiplyPoint3x4(ray.origin);
            var d = inv.MultiplyVector(ray.direction);
            var min = center - size / 2f;
            var max = center + size / 2f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], lo = min[i], hi = max[i];
                if (MathF.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) return false; continue; }
                float t0 = (lo - oi) / di, t1 = (hi - oi) / di;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter) { enter = t0; axis = i; }
                exit = MathF.Min(exit, t1);
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            var n = new Vector3(axis == 0 ? -MathF.Sign(d.x) : 0f, axis == 1 ? -MathF.Sign(d.y) : 0f, axis == 2 ? -MathF.Sign(d.z) : 0f);
            hit = new RaycastHit { point = ray.GetPoint(enter), normal = (transform.rotation * n).normalized, distance = enter, collider = this };
            return true;
        }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            // Only enabled BoxCollider objects on active game objects can be hit, and the query
            // argument is ignored. Unity tests every collider type and applies the trigger
            // setting.
            var hits = new List<RaycastHit>();
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
                if (box.enabled && (layerMask & (1 << box.gameObject.layer)) != 0
                    && box.Raycast(ray, maxDistance, out var hit))
                    hits.Add(hit);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            var all = RaycastAll(new Ray(origin, direction), maxDistance, layerMask);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect => (float)Screen.width / Screen.height;

        public static float VerticalToHorizontalFieldOfView(float vertical, float aspect) =>
            2f * MathF.Atan(MathF.Tan(vertical * Mathf.Deg2Rad / 2f) * aspect) * Mathf.Rad2Deg;

        float TanHalf => MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        public Ray ViewportPointToRay(Vector3 v)
        {
            var local = new Vector3((2f * v.x - 1f) * TanHalf * aspect, (2f * v.y - 1f) * TanHalf, 1f);
            // The ray starts at the camera's position, while Unity's starts on the near clip
            // plane.
            return new Ray(transform.position, transform.rotation * local);
        }

        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / Screen.width, p.y / Screen.height, 0f));

        public Vector3 WorldToViewportPoint(Vector3 w)
        {
            var local = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            return new Vector3(local.x / (local.z * TanHalf * aspect) * 0.5f + 0.5f, local.y / (local.z * TanHalf) * 0.5f + 0.5f, local.z);
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => vertices.Length;

        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; normals = new Vector3[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The channel argument is ignored, so every channel writes the one uv array. Unity keeps a
        /// separate set for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the whole triangle list is replaced. Unity keeps one
        /// list per submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// The body is empty, so no tangents are ever computed here, unlike Unity.
        /// </summary>
        public void RecalculateTangents() { }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var f = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This returns the shared mesh itself. Unity's mesh getter makes and returns a copy the
        /// first time it is read.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// This returns the shared material itself. Unity's material getter instantiates a copy the
        /// first time it is read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }

        /// <summary>The mesh's bounds carried into the world (the box around its eight corners).</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var b = mesh.bounds;
                var m = transform.localToWorldMatrix;
                Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var corner = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    min = Vector3.Min(min, corner);
                    max = Vector3.Max(max, corner);
                }
                return new Bounds((min + max) / 2f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>A shader is a name and the properties it declares.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public readonly HashSet<string> Properties = new HashSet<string>();
        /// <summary>
        /// An unknown name creates and caches a new shader with no declared properties. Unity's
        /// Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) =>
            known.TryGetValue(name, out var s) ? s : known[name] = new Shader { name = name };
    }

    /// <summary>A material is a bag of properties and keywords on a shader.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string p) => values.ContainsKey(p) || shader != null && shader.Properties.Contains(p);
        public void SetColor(string p, Color c) => values[p] = c;
        public Color GetColor(string p) => values.TryGetValue(p, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(string p, float f) => values[p] = f;
        public float GetFloat(string p) => values.TryGetValue(p, out var v) && v is float f ? f : 0f;
        public void SetTexture(string p, Texture t) => values[p] = t;
        public Texture GetTexture(string p) => values.TryGetValue(p, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set { keywords.Clear(); keywords.UnionWith(value); }
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height) { Resize(width, height); }
        /// <summary>
        /// The format, mip chain and linear arguments are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height) { }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4);
                white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                return white;
            }
        }

        // Rows run bottom-up, as in the engine.
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }

        /// <summary>Top row first, 8 bits a channel.</summary>
        internal byte[] Bytes()
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    data[i] = Byte(c.r); data[i + 1] = Byte(c.g); data[i + 2] = Byte(c.b); data[i + 3] = Byte(c.a);
                }
            return data;
        }
        static byte Byte(float v) => (byte)Mathf.Clamp(MathF.Round(v * 255f), 0f, 255f);

        public byte[] EncodeToPNG()
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(Bytes(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public byte[] EncodeToJPG(int quality)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(Bytes(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG (or any image the decoder knows) into the texture, which takes its size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // The markNonReadable argument is ignored and the method never returns false. Unity
            // returns false when the data cannot be loaded.
            var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = (y * img.Width + x) * 4;
                    var d = img.Data;
                    tex.SetPixel(x, img.Height - 1 - y, new Color(d[i] / 255f, d[i + 1] / 255f, d[i + 2] / 255f, d[i + 3] / 255f));
                }
            return true;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>No renderer here: a black screen-sized texture.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height);
            Array.Fill(t.pixels, Color.black);
            return t;
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}
