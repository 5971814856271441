// Stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table in the stub, whereas Unity reads them from the
        /// project's settings; an unknown name gives -1 in both.
        /// </summary>
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, "character", "piece",
            "terrain", "item", "piece_nonsolid", "vehicle", "static_solid", "Default_small", "character_net", null, null,
            "viewblock", null, "WaterVolume"
        };
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int layer = NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;

        /// <summary>World AABB of the collider's local box, through position, rotation and lossy scale.</summary>
        public virtual Bounds bounds
        {
            get
            {
                var (center, size) = LocalBox();
                Transform t = transform;
                Quaternion r = t.rotation;
                Vector3 s = t.lossyScale, half = Vector3.Scale(size * .5f, s), extents = default;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 axis = r * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward) * half[i];
                    extents += new Vector3(MathF.Abs(axis.x), MathF.Abs(axis.y), MathF.Abs(axis.z));
                }
                return new Bounds(t.position + r * Vector3.Scale(center, s), extents * 2f);
            }
        }
        internal virtual (Vector3 center, Vector3 size) LocalBox() => (Vector3.zero, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override (Vector3, Vector3) LocalBox() => (center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Mathf.Max(MathF.Abs(s.x), Mathf.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2f;
        internal override (Vector3, Vector3) LocalBox() => (center, new(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override void Attached() => sharedMesh ??= GetComponent<MeshFilter>()?.sharedMesh;
        internal override (Vector3, Vector3) LocalBox() => sharedMesh ? (sharedMesh.bounds.center, sharedMesh.bounds.size) : (Vector3.zero, Vector3.zero);
    }

    /// <summary>Ground: heightAt(x, z) gives the height, or NaN outside; area bounds it.</summary>
    public class TerrainCollider : Collider
    {
        public Func<float, float, float> heightAt;
        public Bounds area;
        public override Bounds bounds => area;

        internal float Height(float x, float z)
        {
            Vector3 lo = area.min, hi = area.max;
            if (heightAt == null || x < lo.x || x > hi.x || z < lo.z || z > hi.z) return float.NaN;
            return heightAt(x, z);
        }
        internal Vector3 Normal(float x, float z)
        {
            const float e = .1f;
            float h = Height(x, z);
            float H(float px, float pz) { float v = Height(px, pz); return float.IsNaN(v) ? h : v; }
            return new Vector3(H(x - e, z) - H(x + e, z), 2f * e, H(x, z - e) - H(x, z + e)).normalized;
        }
        /// <summary>Distance along a unit ray to where it first passes from above the ground to below.</summary>
        internal bool Ray(Vector3 o, Vector3 d, float max, out float distance)
        {
            distance = 0f;
            float t0 = 0f, t1 = max;
            Vector3 lo = area.min, hi = area.max;
            for (int i = 0; i < 3; i += 2)
            {
                if (MathF.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                t0 = MathF.Max(t0, MathF.Min(a, b)); t1 = MathF.Min(t1, MathF.Max(a, b));
            }
            if (t0 > t1) return false;
            float Above(float t) { Vector3 p = o + d * t; return p.y - Height(p.x, p.z); }
            if (float.IsInfinity(t1))
            {
                // A vertical ray meets the ground at one point.
                float h = Height(o.x, o.z);
                if (float.IsNaN(h) || o.y < h || d.y >= 0f) return false;
                distance = (o.y - h) / -d.y;
                return true;
            }
            float prev = Above(t0), step = .25f;
            for (float t = t0; t < t1;)
            {
                float next = MathF.Min(t + step, t1), now = Above(next);
                if (prev >= 0f && now < 0f)
                {
                    float a = t, b = next;
                    for (int i = 0; i < 24; i++) { float m = (a + b) * .5f; if (Above(m) >= 0f) a = m; else b = m; }
                    distance = (a + b) * .5f;
                    return true;
                }
                prev = now; t = next;
            }
            return false;
        }
        internal bool Under(Vector3 point) { float h = Height(point.x, point.z); return !float.IsNaN(h) && point.y <= h; }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        [NonSerialized] public Vector3 linearVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    /// <summary>Queries over enabled colliders' world bounds on active objects, and over terrain heights.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        internal static readonly List<Collider> colliders = new();

        /// <summary>
        /// UseGlobal is treated like Ignore here, so triggers are skipped unless Collide is passed,
        /// whereas Unity's UseGlobal follows Physics.queriesHitTriggers, which is true by default.
        /// </summary>
        static bool Accept(Collider c, int mask, QueryTriggerInteraction q) =>
            c.enabled && (mask & (1 << c.gameObject.layer)) != 0 &&
            (!c.isTrigger || q == QueryTriggerInteraction.Collide) && c.gameObject.activeInHierarchy;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            foreach (var c in colliders)
            {
                if (!Accept(c, layerMask, queryTriggerInteraction)) continue;
                float at;
                Vector3 normal = default;
                if (c is TerrainCollider ground)
                {
                    if (!ground.Ray(origin, d, maxDistance, out at)) continue;
                    Vector3 p = origin + d * at;
                    normal = ground.Normal(p.x, p.z);
                }
                else
                {
                    // Every collider but the ground is tested as its world-aligned bounding box,
                    // so a rotated box, a sphere or a capsule can report hits, points and normals
                    // that Unity, which tests the exact shape, would not.
                    Bounds b = c.bounds;
                    Vector3 lo = b.min, hi = b.max;
                    float far = float.PositiveInfinity;
                    at = float.NegativeInfinity;
                    bool miss = false;
                    for (int i = 0; i < 3 && !miss; i++)
                    {
                        if (MathF.Abs(d[i]) < 1e-8f) { miss = origin[i] < lo[i] || origin[i] > hi[i]; continue; }
                        float a = (lo[i] - origin[i]) / d[i], e = (hi[i] - origin[i]) / d[i];
                        if (MathF.Min(a, e) > at) { at = MathF.Min(a, e); normal = default; normal[i] = -MathF.Sign(d[i]); }
                        far = MathF.Min(far, MathF.Max(a, e));
                    }
                    // A ray that starts inside a collider does not hit it.
                    if (miss || at > far || at < 0f || at > maxDistance) continue;
                }
                if (!found || at < hitInfo.distance) { hitInfo = new RaycastHit { point = origin + d * at, normal = normal, distance = at, collider = c }; found = true; }
            }
            return found;
        }

        static IEnumerable<Collider> Touching(Func<Collider, bool> touches, int mask, QueryTriggerInteraction q)
        {
            foreach (var c in colliders.ToArray()) if (Accept(c, mask, q) && touches(c)) yield return c;
        }
        static int Fill(IEnumerable<Collider> found, Collider[] results)
        {
            int n = 0;
            foreach (var c in found.Take(results.Length)) results[n++] = c;
            return n;
        }
        /// <summary>
        /// Overlap tests likewise use each collider's bounding box, and a few sampled points
        /// against the ground, rather than Unity's exact shapes, so they can report colliders Unity
        /// would not.
        /// </summary>
        static Func<Collider, bool> Sphere(Vector3 position, float radius) => c =>
        {
            if (c is not TerrainCollider ground) return c.bounds.SqrDistance(position) <= radius * radius;
            // The ground is met where the sphere's lowest point reaches it, sampled at the centre and four sides.
            if (ground.Under(position - Vector3.up * radius)) return true;
            float side = radius * .7f;
            Vector3 low = position - Vector3.up * side;
            return ground.Under(low + Vector3.right * side) || ground.Under(low - Vector3.right * side) ||
                   ground.Under(low + Vector3.forward * side) || ground.Under(low - Vector3.forward * side);
        };
        static Func<Collider, bool> Box(Vector3 center, Vector3 halfExtents, Quaternion orientation) => c =>
        {
            Vector3 ax = orientation * Vector3.right, ay = orientation * Vector3.up, az = orientation * Vector3.forward;
            if (c is TerrainCollider ground)
            {
                if (ground.Under(center)) return true;
                for (int i = 0; i < 8; i++)
                    if (ground.Under(center + ax * ((i & 1) == 0 ? -halfExtents.x : halfExtents.x) +
                        ay * ((i & 2) == 0 ? -halfExtents.y : halfExtents.y) + az * ((i & 4) == 0 ? -halfExtents.z : halfExtents.z)))
                        return true;
                return false;
            }
            // Separating-axis test of the oriented box against the collider's world AABB.
            Bounds b = c.bounds;
            Vector3 e = b.extents, offset = b.center - center;
            Vector3[] boxAxes = { ax, ay, az }, worldAxes = { Vector3.right, Vector3.up, Vector3.forward };
            bool Separated(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1e-10f) return false;
                float ra = MathF.Abs(Vector3.Dot(ax, axis)) * halfExtents.x + MathF.Abs(Vector3.Dot(ay, axis)) * halfExtents.y +
                           MathF.Abs(Vector3.Dot(az, axis)) * halfExtents.z;
                float rb = MathF.Abs(axis.x) * e.x + MathF.Abs(axis.y) * e.y + MathF.Abs(axis.z) * e.z;
                return MathF.Abs(Vector3.Dot(offset, axis)) > ra + rb;
            }
            foreach (var a in boxAxes) if (Separated(a)) return false;
            foreach (var w in worldAxes)
            {
                if (Separated(w)) return false;
                foreach (var a in boxAxes) if (Separated(Vector3.Cross(a, w))) return false;
            }
            return true;
        };

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Touching(Sphere(position, radius), layerMask, queryTriggerInteraction).Any();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Touching(Sphere(position, radius), layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Touching(Box(center, halfExtents, orientation.normalized), mask, queryTriggerInteraction), results);
    }
}
