using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrenia.AlriRio;

/// <summary>
/// Borrows stock item materials for the mod's art and loads the plug-in's own item meshes.
/// </summary>
internal static class ItemModel
{
    private static readonly Rect Whole = new(0f, 0f, 1f, 1f);
    private static readonly Dictionary<string, (Material material, Rect region)> Surfaces = new();
    private static Material fallback;

    /// <summary>The renderer material of the stock item that stands for a surface, and the part
    /// of its texture that UVs map into. Only materials found on a stock item are cached, so a
    /// call made before ObjectDB is filled tries again later.</summary>
    internal static (Material material, Rect region) NativeSurface(ObjectDB db, string surface)
    {
        if (Surfaces.TryGetValue(surface, out var known) && known.material != null) return known;
        string[] items = surface switch
        {
            "wood" => new[] { "Wood" },
            "rawwood" => new[] { "RoundLog", "Wood" },
            "finewood" => new[] { "FineWood", "Wood" },
            "iron" => new[] { "Iron" },
            "bronze" => new[] { "Bronze" },
            "flint" => new[] { "Flint" },
            "leather" => new[] { "LeatherScraps" },
            "blackmarble" => new[] { "Stone" },
            "dark" => new[] { "Coal" },
            _ => new[] { "Wood" }
        };
        foreach (string item in items)
        {
            GameObject prefab = db != null ? db.GetItemPrefab(item) : null;
            Renderer renderer = prefab != null ? prefab.GetComponentInChildren<Renderer>(true) : null;
            if (renderer == null || renderer.sharedMaterial == null) continue;
            return Surfaces[surface] = (renderer.sharedMaterial, Whole);
        }
        if (fallback == null)
        {
            Shader shader = Shader.Find("Standard");
            if (shader != null) fallback = new Material(shader) { name = "AlriRio fallback" };
        }
        return (fallback, Whole);
    }

    /// <summary>A child named after the model, its mesh read from the plug-in's models folder
    /// (Wavefront OBJ: v, vt and f lines); a missing file leaves the mesh empty.</summary>
    internal static GameObject BuildModel(ObjectDB db, IModHost host, Transform parent, string name)
    {
        GameObject model = WagonModel.Child(parent, name, Vector3.zero).gameObject;
        model.layer = parent.gameObject.layer;
        string folder = host?.Folder;
        string path = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "models", name + ".obj");
        Mesh mesh = new();
        try
        {
            if (path != null && File.Exists(path)) mesh = ReadObj(path);
        }
        catch (System.Exception e) when (e is System.FormatException or System.OverflowException
            or System.ArgumentOutOfRangeException or IOException)
        {
            Debug.LogWarning($"AlriRio: model {path} is unreadable ({e.Message}); it stays blank.");
        }
        mesh.name = name;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial =
            NativeSurface(db, name.EndsWith("-rotor") ? "iron" : "bronze").material;
        return model;
    }

    /// <summary>Reads positions and UVs; polygons become triangle fans. Like Unity's importer it
    /// mirrors x and reverses the winding, turning the file's right-handed space left-handed.</summary>
    private static Mesh ReadObj(string path)
    {
        List<Vector3> positions = new(), vertices = new();
        List<Vector2> coords = new(), uvs = new();
        List<int> triangles = new();
        static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        // OBJ indices start at 1; negative ones count back from the latest entry.
        static int Index(string text, int count) => int.Parse(text, CultureInfo.InvariantCulture) is var i && i < 0 ? count + i : i - 1;
        foreach (string line in File.ReadLines(path))
        {
            string[] parts = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "v" && parts.Length >= 4)
                positions.Add(new Vector3(-Number(parts[1]), Number(parts[2]), Number(parts[3])));
            else if (parts[0] == "vt" && parts.Length >= 3)
                coords.Add(new Vector2(Number(parts[1]), Number(parts[2])));
            else if (parts[0] == "f" && parts.Length >= 4)
            {
                int first = vertices.Count;
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] refs = parts[i].Split('/');
                    vertices.Add(positions[Index(refs[0], positions.Count)]);
                    uvs.Add(refs.Length > 1 && refs[1].Length > 0 ? coords[Index(refs[1], coords.Count)] : Vector2.zero);
                }
                for (int i = first + 1; i < vertices.Count - 1; i++)
                    triangles.AddRange(new[] { first, i + 1, i });
            }
        }
        // Past 65535 vertices the mesh needs 32-bit indices.
        Mesh mesh = new() { indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        return mesh;
    }
}
