using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.AlriRio;

/// <summary>
/// Gathers boxes, beams and cylinders, each in a named surface, and bakes them into one mesh under
/// parent with one submesh per surface. Positions and sizes are in the parent's local space.
/// </summary>
internal sealed class WagonModel
{
    private const int Sides = 12;
    private readonly ObjectDB db;
    private readonly Transform parent;
    private readonly List<Vector3> vertices = new();
    private readonly List<Vector2> uvs = new();
    private readonly List<string> surfaces = new();
    private readonly List<Rect> regions = new();
    private readonly List<List<int>> triangles = new();

    internal WagonModel(ObjectDB db, Transform parent)
    {
        this.db = db;
        this.parent = parent;
    }

    internal static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    /// <summary>A box centred at (x, y, z), width along x, height along y and depth along z
    /// before it turns by euler about its centre.</summary>
    internal void Box(string surface, float x, float y, float z, float width, float height, float depth,
        Vector3 euler = default)
    {
        AddBox(surface, new Vector3(x, y, z), Quaternion.Euler(euler), new Vector3(width, height, depth) * 0.5f);
    }

    /// <summary>A box running from one point to the other, width across and height upward.</summary>
    internal void Beam(string surface, Vector3 from, Vector3 to, float width, float height)
    {
        Vector3 along = to - from;
        if (along.sqrMagnitude < 1e-8f) return;
        // A vertical beam has no horizontal across, so it takes forward as its up and keeps its
        // width along x.
        Vector3 up = Mathf.Abs(along.normalized.y) > 0.99f ? Vector3.forward : Vector3.up;
        AddBox(surface, (from + to) * 0.5f, Quaternion.LookRotation(along, up),
            new Vector3(width, height, along.magnitude) * 0.5f);
    }

    /// <summary>A closed cylinder centred at (x, y, z) whose axis runs along y before it turns by
    /// euler: Euler(0, 0, 90) lays it along x, Euler(90, 0, 0) along z.</summary>
    internal void Cylinder(string surface, float x, float y, float z, float radius, float length,
        Vector3 euler = default)
    {
        Quaternion turn = Quaternion.Euler(euler);
        Vector3 center = new(x, y, z), axis = turn * Vector3.up * (length * 0.5f);
        Vector3 Rim(int side) => center + turn * (Quaternion.Euler(0f, side * 360f / Sides, 0f) * Vector3.forward * radius);
        for (int side = 0; side < Sides; side++)
        {
            Vector3 a = Rim(side), b = Rim(side + 1);
            float u0 = (float)side / Sides, u1 = (float)(side + 1) / Sides;
            Vector3 outward = (a + b) * 0.5f - center;
            Quad(surface, a - axis, b - axis, b + axis, a + axis, outward,
                new Vector2(u0, 0f), new Vector2(u1, 0f), new Vector2(u1, 1f), new Vector2(u0, 1f));
            Triangle(surface, center + axis, a + axis, b + axis, axis, new Vector2(.5f, .5f), Cap(side), Cap(side + 1));
            Triangle(surface, center - axis, a - axis, b - axis, -axis, new Vector2(.5f, .5f), Cap(side), Cap(side + 1));
        }
    }

    /// <summary>A wheel, drum or axle centred at (x, y, z) that turns about x; width runs along x.</summary>
    internal void Bearing(float x, float y, float z, float radius, float width, string surface)
    {
        Cylinder(surface, x, y, z, radius, width, new Vector3(0f, 0f, 90f));
    }

    /// <summary>Builds the gathered parts as one child of parent; nothing is built when no part
    /// was added.</summary>
    internal void Commit()
    {
        if (vertices.Count == 0) return;
        GameObject model = Child(parent, parent.name + " mesh", Vector3.zero).gameObject;
        model.layer = parent.gameObject.layer;
        Mesh mesh = new() { name = model.name, subMeshCount = surfaces.Count };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        for (int i = 0; i < surfaces.Count; i++) mesh.SetTriangles(triangles[i], i);
        mesh.RecalculateNormals();
        Material[] materials = new Material[surfaces.Count];
        for (int i = 0; i < materials.Length; i++) materials[i] = ItemModel.NativeSurface(db, surfaces[i]).material;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterials = materials;
    }

    private static Vector2 Cap(int side)
    {
        float angle = side * 2f * Mathf.PI / Sides;
        return new Vector2(.5f + .5f * Mathf.Sin(angle), .5f + .5f * Mathf.Cos(angle));
    }

    private void AddBox(string surface, Vector3 center, Quaternion turn, Vector3 half)
    {
        Vector3[] axes = { turn * Vector3.right * half.x, turn * Vector3.up * half.y, turn * Vector3.forward * half.z };
        for (int i = 0; i < 3; i++)
        {
            Vector3 n = axes[i], u = axes[(i + 1) % 3], v = axes[(i + 2) % 3];
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 c = center + n * sign;
                Quad(surface, c - u - v, c + u - v, c + u + v, c - u + v, n * sign,
                    Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            }
        }
    }

    private void Quad(string surface, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward,
        Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
    {
        Triangle(surface, a, b, c, outward, ua, ub, uc);
        Triangle(surface, a, c, d, outward, ua, uc, ud);
    }

    /// <summary>Adds one triangle facing outward (Unity's front faces wind clockwise), its UVs
    /// mapped into the surface's texture region.</summary>
    private void Triangle(string surface, Vector3 a, Vector3 b, Vector3 c, Vector3 outward,
        Vector2 ua, Vector2 ub, Vector2 uc)
    {
        if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f)
        {
            (b, c) = (c, b);
            (ub, uc) = (uc, ub);
        }
        int slot = surfaces.IndexOf(surface);
        if (slot < 0)
        {
            slot = surfaces.Count;
            surfaces.Add(surface);
            regions.Add(ItemModel.NativeSurface(db, surface).region);
            triangles.Add(new List<int>());
        }
        Rect region = regions[slot];
        foreach ((Vector3 point, Vector2 uv) in new[] { (a, ua), (b, ub), (c, uc) })
        {
            triangles[slot].Add(vertices.Count);
            vertices.Add(point);
            uvs.Add(region.min + Vector2.Scale(uv, region.size));
        }
    }
}
