using UnityEngine;

namespace Solrenia.AlriRio;

/// <summary>
/// The Surtling Hauler's look: an old furnace drum with a chimney, banded in bronze, riding on the
/// stock cart between raised fine-wood side boards.
/// </summary>
internal static class HaulerArt
{
    internal static void Build(ObjectDB db, Vagon cart)
    {
        Transform art = WagonModel.Child(cart.transform, "Furnace cargo", Vector3.zero);
        // As in FarmWagonArt, local +z points away from the attach point, toward the rear.
        Vector3 toward = cart.m_attachPoint != null
            ? Vector3.ProjectOnPlane(cart.m_attachPoint.localPosition, Vector3.up) : Vector3.zero;
        art.localRotation = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-toward) : Quaternion.identity;
        WagonModel model = new(db, art);
        for (int side = -1; side <= 1; side += 2)
        {
            // Side boards along the bed, capped with a bronze rail and held by two iron stakes.
            model.Box("finewood", side * 0.74f, 1.12f, 0.2f, 0.06f, 0.34f, 1.7f);
            model.Box("bronze", side * 0.74f, 1.31f, 0.2f, 0.08f, 0.04f, 1.74f);
            model.Box("iron", side * 0.78f, 1.08f, -0.45f, 0.04f, 0.5f, 0.07f);
            model.Box("iron", side * 0.78f, 1.08f, 0.85f, 0.04f, 0.5f, 0.07f);
        }
        // Front and rear boards close the bed.
        model.Box("finewood", 0f, 1.1f, -0.66f, 1.42f, 0.3f, 0.06f);
        model.Box("finewood", 0f, 1.1f, 1.06f, 1.42f, 0.3f, 0.06f);
        // The furnace drum stands on a stone plinth at the front of the bed, banded twice.
        model.Box("blackmarble", 0f, 1.0f, -0.25f, 0.86f, 0.12f, 0.7f);
        model.Cylinder("iron", 0f, 1.42f, -0.25f, 0.36f, 0.72f);
        foreach (float y in new[] { 1.18f, 1.66f })
            model.Cylinder("bronze", 0f, y, -0.25f, 0.375f, 0.06f);
        model.Cylinder("dark", 0f, 1.8f, -0.25f, 0.33f, 0.04f);
        // The fire door faces the rear, over the cargo.
        model.Box("dark", 0f, 1.3f, 0.1f, 0.3f, 0.26f, 0.04f);
        model.Box("bronze", 0f, 1.46f, 0.12f, 0.34f, 0.04f, 0.05f);
        // A chimney leaning slightly back, with a bronze cap.
        model.Cylinder("iron", 0.14f, 2.1f, -0.32f, 0.075f, 0.6f, new Vector3(8f, 0f, 0f));
        model.Cylinder("bronze", 0.14f, 2.4f, -0.28f, 0.1f, 0.07f, new Vector3(8f, 0f, 0f));
        model.Commit();
    }
}
