// Stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public static class SystemInfo
    {
        /// <summary>There is no graphics device here.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public sealed class Mesh : Object
    {
        List<Vector3> m_vertices = new(), m_normals = new();
        List<Vector2> m_uv = new();
        List<List<int>> m_triangles = new() { new() };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => m_vertices.Count;
        public Vector3[] vertices { get => m_vertices.ToArray(); set => SetVertices(value); }
        public Vector3[] normals { get => m_normals.ToArray(); set => SetNormals(value); }
        public Vector2[] uv { get => m_uv.ToArray(); set => SetUVs(0, value); }
        public int[] triangles
        {
            get => m_triangles.SelectMany(t => t).ToArray();
            set { m_triangles = new() { new(value ?? Array.Empty<int>()) }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => m_triangles.Count;
            set
            {
                while (m_triangles.Count < value) m_triangles.Add(new());
                if (value >= 1 && m_triangles.Count > value) m_triangles.RemoveRange(value, m_triangles.Count - value);
            }
        }

        public void SetVertices(IEnumerable<Vector3> inVertices) { m_vertices = new(inVertices ?? Array.Empty<Vector3>()); RecalculateBounds(); }
        public void SetNormals(IEnumerable<Vector3> inNormals) => m_normals = new(inNormals ?? Array.Empty<Vector3>());
        /// <summary>Only channel 0 is held.</summary>
        public void SetUVs(int channel, IEnumerable<Vector2> uvs) { if (channel == 0) m_uv = new(uvs ?? Array.Empty<Vector2>()); }
        public void SetTriangles(IEnumerable<int> triangles, int submesh)
        {
            if (submesh >= m_triangles.Count) subMeshCount = submesh + 1;
            m_triangles[submesh] = new(triangles ?? Array.Empty<int>());
            RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => submesh < m_triangles.Count ? m_triangles[submesh].ToArray() : Array.Empty<int>();

        public void RecalculateBounds()
        {
            if (m_vertices.Count == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_vertices.Count];
            foreach (var list in m_triangles)
                for (int i = 0; i + 2 < list.Count; i += 3)
                {
                    int a = list[i], b = list[i + 1], c = list[i + 2];
                    if (a >= sums.Length || b >= sums.Length || c >= sums.Length) continue;
                    Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    sums[a] += n; sums[b] += n; sums[c] += n;
                }
            m_normals = sums.Select(n => n.normalized).ToList();
        }
        public void RecalculateTangents() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] m_materials = Array.Empty<Material>();
        [NonSerialized] bool ownMaterial;
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value?.ToArray() ?? Array.Empty<Material>(); }
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; ownMaterial = false; }
        }
        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!ownMaterial && sharedMaterial != null)
                {
                    m_materials[0] = new Material(m_materials[0]) { name = m_materials[0].name + " (Instance)" };
                    ownMaterial = true;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_positions = Array.Empty<Vector3>();
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i];
        }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new();
        [NonSerialized] internal readonly HashSet<string> properties = new() { "_Color", "_MainTex" };
        /// <summary>Any name gives one shared shader that declares _Color and _MainTex.</summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();
        public Shader shader;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader;
            values = new(source.values);
            keywords = new(source.keywords);
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            name = source.name;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader != null && shader.properties.Contains(name));
        T Get<T>(string name) => values.TryGetValue(name, out var v) && v is T t ? t : default;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int width { get; set; }
        public int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format;
        public bool mipChain, isReadable = true;
        /// <summary>The encoded image that LoadImage was given, kept undecoded.</summary>
        public byte[] encodedImage;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat; this.mipChain = mipChain;
            Reinitialize(width, height);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public bool Reinitialize(int width, int height)
        {
            this.width = Math.Max(0, width); this.height = Math.Max(0, height);
            pixels = new Color32[this.width * this.height];
            return true;
        }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixels(Color[] colors) { for (int i = 0; i < colors.Length && i < pixels.Length; i++) pixels[i] = colors[i]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y)
        {
            if (pixels.Length == 0) return default;
            x = wrapMode == TextureWrapMode.Repeat ? (x % width + width) % width : Math.Clamp(x, 0, width - 1);
            y = wrapMode == TextureWrapMode.Repeat ? (y % height + height) % height : Math.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static class ImageConversion
    {
        /// <summary>Holds the bytes without decoding; a PNG's header gives the size. False for data that is no PNG or JPEG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            bool png = data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            if (!png && !(data[0] == 0xFF && data[1] == 0xD8)) return false;
            if (png) tex.Reinitialize(BigEndian(data, 16), BigEndian(data, 20));
            tex.encodedImage = data;
            tex.isReadable = !markNonReadable;
            return true;
        }
        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels, as Unity gives it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
    }
}
