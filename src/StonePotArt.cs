using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.AlriRio;

// A hand-authored, watertight pot model. Its offsets add broad rounded facets to every
// horizontal cross-section; stone feet and side lugs complete it.
internal static class StonePotArt {
    internal static void Build(ObjectDB db, Transform parent) {
        // The profile lists (radius, height) pairs. The outer outline runs from the base up over
        // the rim, and the inner wall runs down to the bottom.
        Transform art = WagonModel.Child(parent, "Carved stone vessel", Vector3.zero);
        var stone = ItemModel.NativeSurface(db, "blackmarble");
        // One stone surface sampled every 20 degrees around the axis.
        // Outer outline, then the inner wall continuing down to a smaller bottom.
        (float radius, float height)[] profile = {
            (0.243f, 0.626f), (0.285f, 0.672f), (0.355f, 0.752f), (0.411f, 0.894f),
            (0.422f, 0.946f), (0.407f, 0.984f), (0.34f, 0.975f), (0.323f, 0.938f),
            (0.292f, 0.809f), (0.237f, 0.757f), (0.072f, 0.749f)
        };
        // 18 facets make 20 degree steps. side % facets maps side 18 back to 0, so the last strip
        // closes on the first.
        const int facets = 18;
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> faces = new List<int>();
        void AddPoint(int side, int band, int edge = 0) {
            (float radius, float height) point = profile[band];
            // The sine arguments use the angle in degrees, and both AddPoint and Direction use
            // them the same way. The seam factor stays within 0.968 to 1.032.
            float angle = side % facets * 360f / facets;
            Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            // A bounded radial shoulder keeps the authored segments rolling rather than square.
            float seam = 1f + 0.032f * Mathf.Sin(angle * 0.09f);
            // Only bands 3 to 7 get the vertical wobble, at most ±0.019.
            float shoulder = band >= 3 && band <= 7 ? 0.019f * Mathf.Sin(angle * 0.16f + band * 0.24f) : 0f;
            vertices.Add(direction * (point.radius * seam) + Vector3.up * (point.height + shoulder));
            // u repeats every 6 sides, a quad's far edge (edge 1) ending its strip at 1 rather than
            // wrapping to 0, and v spans all bands, both mapped into the stone atlas region.
            uv.Add(stone.region.min + Vector2.Scale(new Vector2(((side - edge) % 6 + edge) / 6f, (float)band / (profile.Length - 1)), stone.region.size));
        }
        void Close(int side, float radius, float height, bool inner) {
            int first = vertices.Count;
            Vector3 center = Vector3.up * height;
            vertices.Add(center);
            vertices.Add(center + Direction(side) * radius);
            vertices.Add(center + Direction(side + 1) * radius);
            uv.Add(stone.region.center);
            uv.Add(stone.region.min);
            uv.Add(stone.region.max);
            // The two discs use opposite winding so they face opposite ways.
            faces.AddRange(inner ? new[] { first, first + 1, first + 2 } : new[] { first, first + 2, first + 1 });
            Vector3 Direction(int turn) {
                float angle = turn % facets * 360f / facets;
                // Uses the same seam factor as AddPoint so the disc rims meet the wall.
                return Quaternion.Euler(0f, angle, 0f) * Vector3.forward * (1f + 0.032f * Mathf.Sin(angle * 0.09f));
            }
        }
        for (int side = 0; side < facets; side++) {
            for (int band = 0; band < profile.Length - 1; band++) {
                // Each quad has its own four vertices, so normals are not shared across quads and
                // facets stay visible.
                int first = vertices.Count;
                AddPoint(side, band);
                AddPoint(side + 1, band, 1);
                AddPoint(side, band + 1);
                AddPoint(side + 1, band + 1, 1);
                faces.AddRange(new[] { first, first + 1, first + 2, first + 2, first + 1, first + 3 });
            }
            // End discs close the outer base and the inner bottom.
            Close(side, 0.243f, 0.626f, false);
            Close(side, 0.072f, 0.749f, true);
        }
        Mesh mesh = new Mesh { name = "Hollow carved stone pot" };
        mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(faces, 0);
        mesh.RecalculateNormals(); mesh.RecalculateTangents();
        art.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        art.gameObject.AddComponent<MeshRenderer>().sharedMaterial = stone.material;
        // Three raised feet under the base, then two lugs on each side below the rim.
        var model = new WagonModel(db, art);
        for (int foot = 0; foot < 3; foot++) {
            // Feet sit 120 degrees apart starting at 20 degrees, and each is slightly wider than
            // the last.
            Vector3 direction = Quaternion.Euler(0f, 20f + foot * 120f, 0f) * Vector3.forward;
            model.Beam("blackmarble", direction * 0.51f + Vector3.up * 0.078f, direction * 0.33f + Vector3.up * 0.773f, 0.223f + foot * 0.017f, 0.26f);
            Vector3 seat = direction * 0.36f + Vector3.up * 0.74f;
            model.Box("blackmarble", seat.x, seat.y, seat.z, 0.22f, 0.13f, 0.25f, new Vector3(0f, 20f + foot * 120f, 0f));
        }
        // The lugs are mirrored across x by the side sign.
        foreach (int side in new[] { -1, 1 }) {
            model.Box("blackmarble", side * 0.43f, 0.853f, 0.016f, 0.22f, 0.13f, 0.22f, new Vector3(0f, side * 7f, side * 5f));
            model.Box("blackmarble", side * 0.50f, 0.851f, 0.025f, 0.17f, 0.099f, 0.15f, new Vector3(0f, side * 12f, side * 8f));
        }
        model.Commit();
    }
}
