// Stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat }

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
        public Bounds bounds { get; private set; }
        public int vertexCount => m_vertices.Count;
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

        void RecalculateBounds()
        {
            Vector3 lo = m_vertices.Count > 0 ? m_vertices[0] : default, hi = lo;
            foreach (var v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds(lo + (hi - lo) * .5f, hi - lo);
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
        /// <summary>
        /// Empty in this stub, where Unity computes tangents from the mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        Material[] m_materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value?.ToArray() ?? Array.Empty<Material>(); }
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_positions = Array.Empty<Vector3>();
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public int positionCount { set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new();
        [NonSerialized] internal readonly HashSet<string> properties = new() { "_Color", "_MainTex" };
        /// <summary>Any name gives one shared shader that declares _Color and _MainTex.</summary>
        public static Shader Find(string name)
        {
            // An unknown name still gives a shader here, whereas Unity's Shader.Find returns null
            // when it can't find the shader.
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

        public Color color { set => values["_Color"] = value; }
        public Texture mainTexture { set => values["_MainTex"] = value; }
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader != null && shader.properties.Contains(name));
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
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
        public byte[] encodedImage;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        internal void Resize(int width, int height)
        {
            this.width = Math.Max(0, width); this.height = Math.Max(0, height);
            pixels = new Color32[this.width * this.height];
        }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Does nothing here, whereas Unity uploads the pixel data to the graphics device.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        /// <summary>Holds the bytes without decoding; a PNG's header gives the size. False for data that is no PNG or JPEG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            bool png = data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            if (!png && !(data[0] == 0xFF && data[1] == 0xD8)) return false;
            // A JPEG leaves the texture's size as it was here, whereas Unity resizes the texture
            // to the decoded image.
            if (png) tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            tex.encodedImage = data;
            return true;
        }
        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }
}
