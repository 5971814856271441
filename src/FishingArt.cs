/*
 * Builds replacement visuals for a bank rod, a trotline stake and a canoe net from simple boxes,
 * beams and cylinders. Each builder first hides the stock mesh, skinned and line renderers. The
 * rod and stake builders also turn off the stock solid box colliders and add one box sized to the
 * new shape. The rod float and the deployed net are built as separately named children and left
 * inactive, because FishingGear finds them by name and moves and shows them at runtime. The two
 * public points are shared with FishingGear, so changing either one shifts both the model and the
 * line drawing.
 */
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class FishingArt
{
    /// <summary>
    /// Last point of the rod path and the rest position of the float; FishingGear draws the line
    /// from this local point, so moving it moves the rod tip, the float and the line start
    /// together.
    /// </summary>
    internal static readonly Vector3 BankRodTip = new(0f, 1.23f, 1.2f);
    /// <summary>
    /// Matches the top of the deployed net; FishingGear offsets the net so this point lands on the
    /// line's end in the water.
    /// </summary>
    internal static readonly Vector3 NetUpper = new(-2.25f, -0.32f, 0f);

    /// <summary>
    /// The bronze flag picks the mount material (bronze or flint) and the shaft wood (finewood or
    /// rawwood).
    /// </summary>
    internal static void BankRod(ObjectDB db, GameObject root, bool bronze)
    {
        HideStock(root);
        var model = new WagonModel(db, WagonModel.Child(root.transform, "Bank rod model",
            Vector3.zero));
        var mount = bronze ? "bronze" : "flint";
        var shaft = bronze ? "finewood" : "rawwood";
        model.Box("wood", 0f, 0.09f, 0f, 0.34f, 0.19f, 0.28f);
        model.Beam("rawwood", new Vector3(-0.16f, 0.03f, -0.22f), new Vector3(0f, 0.6f, -0.13f),
            0.085f, 0.085f);
        model.Beam("rawwood", new Vector3(0.16f, 0.03f, 0.18f), new Vector3(0f, 0.6f, -0.13f),
            0.085f, 0.085f);
        var path = new[]
        {
            new Vector3(0f, 0.43f, -0.49f), new Vector3(0f, 0.72f, 0.14f),
            new Vector3(0f, 1.02f, 0.61f), new Vector3(0f, 1.18f, 0.96f), BankRodTip
        };
        // Segments taper toward the tip: i=1 gives 0.069 and i=4 gives 0.027; each segment gets a
        // binding ring 0.028 below its end point.
        for (var i = 1; i < path.Length; i++)
        {
            var diameter = 0.083f - i * 0.014f;
            model.Beam(shaft, path[i - 1], path[i], diameter, diameter);
            var tie = path[i] - Vector3.up * 0.028f;
            model.Cylinder(mount, tie.x, tie.y, tie.z, 0.031f - i * 0.003f, 0.033f,
                new Vector3(0f, 0f, 90f));
        }
        model.Beam("leather", path[0], new Vector3(0f, 0.59f, -0.15f), 0.092f, 0.089f);
        model.Cylinder("wood", 0.032f, 0.56f, -0.27f, 0.092f, 0.11f, new Vector3(0f, 0f, 90f));
        model.Cylinder(mount, 0.099f, 0.56f, -0.27f, 0.064f, 0.018f,
            new Vector3(0f, 0f, 90f));
        model.Commit();

        // The float sits under its own child at the tip so FishingGear can reposition it without
        // moving the rod.
        var floatRoot = WagonModel.Child(root.transform, "Bank rod float", BankRodTip);
        var floatModel = new WagonModel(db, floatRoot);
        floatModel.Cylinder("wood", 0f, 0.015f, 0f, 0.09f, 0.15f);
        floatModel.Cylinder("finewood", 0f, 0.09f, 0f, 0.069f, 0.034f);
        floatModel.Cylinder(mount, 0f, -0.04f, 0f, 0.064f, 0.033f);
        floatModel.Commit();
        floatRoot.gameObject.SetActive(false);

        // Solid stock box colliders are disabled while trigger colliders stay on; the single added
        // box roughly covers the new rod.
        foreach (var collider in root.GetComponentsInChildren<BoxCollider>(true))
            if (!collider.isTrigger) collider.enabled = false;
        var box = root.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.41f, -0.14f);
        box.size = new Vector3(0.43f, 0.85f, 0.72f);
    }

    internal static void Stake(ObjectDB db, GameObject root)
    {
        HideStock(root);
        var model = new WagonModel(db, WagonModel.Child(root.transform, "Trotline post",
            Vector3.zero));
        model.Box("rawwood", 0f, 0.44f, 0f, 0.145f, 0.95f, 0.16f, new Vector3(0f, 9f, -5f));
        model.Beam("wood", new Vector3(0.26f, 0.03f, -0.11f), new Vector3(0.035f, 0.53f, -0.045f),
            0.089f, 0.09f);
        model.Beam("wood", new Vector3(-0.21f, 0.03f, -0.13f),
            new Vector3(-0.03f, 0.43f, -0.02f), 0.087f, 0.086f);
        model.Box("wood", 0.025f, 0.76f, -0.088f, 0.35f, 0.085f, 0.09f);
        // Five leather wraps stacked 0.027 apart, from 0.645 up to 0.753.
        for (var i = 0; i < 5; i++)
            model.Cylinder("leather", -0.022f, 0.645f + i * 0.027f, 0.001f, 0.112f, 0.030f);
        model.Box("flint", 0.16f, 0.758f, -0.147f, 0.077f, 0.068f, 0.038f);
        model.Commit();
        foreach (var collider in root.GetComponentsInChildren<BoxCollider>(true))
            if (!collider.isTrigger) collider.enabled = false;
        var box = root.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.46f, 0f);
        box.size = new Vector3(0.36f, 0.94f, 0.27f);
    }

    /// <summary>
    /// The children named "Stowed net" and "Deployed net" are looked up by exact name in
    /// FishingGear.Awake, so renaming either breaks the toggling.
    /// </summary>
    internal static void Net(ObjectDB db, Transform controls)
    {
        var stowed = WagonModel.Child(controls, "Stowed net", Vector3.zero);
        var pack = new WagonModel(db, stowed);
        pack.Cylinder("leather", 0.17f, -0.08f, 0f, 0.10f, 0.39f, new Vector3(90f, 0f, 0f));
        foreach (var z in new[] { -0.12f, 0.12f })
            pack.Cylinder("finewood", 0.17f, -0.08f, z, 0.107f, 0.035f,
                new Vector3(90f, 0f, 0f));
        pack.Commit();

        var deployed = WagonModel.Child(controls, "Deployed net", Vector3.zero);
        var model = new WagonModel(db, deployed);
        var top = NetUpper;
        var bottom = new Vector3(-2.05f, -0.96f, 0f);
        // Seven lengthwise strands spaced 0.24 apart; their bottom ends are pulled in by 0.88, so
        // the net narrows toward the bottom.
        for (var i = -3; i <= 3; i++)
        {
            var x = i * 0.24f;
            model.Beam("leather", top + Vector3.forward * x, bottom + Vector3.forward * (x * .88f),
                0.016f, 0.016f);
        }
        // Five cross rows from top to bottom; the half-width shrinks from 0.72 to 0.634 (about
        // 0.72 × 0.88), which follows the strand taper.
        for (var row = 0; row <= 4; row++)
        {
            var point = Vector3.Lerp(top, bottom, row / 4f);
            var half = Mathf.Lerp(.72f, .634f, row / 4f);
            model.Beam("leather", point - Vector3.forward * half,
                point + Vector3.forward * half, 0.017f, 0.017f);
        }
        // Two wooden floats near the top corners, at ±0.69 along the net's width.
        foreach (var side in new[] { -1, 1 })
        {
            var at = top + Vector3.forward * (side * .69f);
            model.Box("wood", at.x, at.y + .035f, at.z, .16f, .09f, .13f);
        }
        model.Commit();
        deployed.gameObject.SetActive(false);
    }

    /// <summary>
    /// Only mesh, skinned and line renderers are turned off, inactive children included, so other
    /// renderer types keep drawing.
    /// </summary>
    private static void HideStock(GameObject root)
    {
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            if (renderer is MeshRenderer or SkinnedMeshRenderer or LineRenderer)
                renderer.enabled = false;
    }
}
