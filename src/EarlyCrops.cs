/*
 * Adds five extra crops by cloning the game's carrot seed, carrot item, carrot seedling piece and
 * carrot pickable, then giving each clone new names, stats and art. Apply installs two Harmony
 * patches: a prefix on ZoneSystem.Start that adds each built wild pickable to world vegetation,
 * and a postfix on Pickable.Awake that may plant one wild seed patch next to matching forage. Both
 * patches read the prefabs that Build stores on the shared Designs entries, so they only take
 * effect once Register has built them. Later Register calls reuse those prefabs and only re-add
 * any that are missing from the database, menus and scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class EarlyCrops
{
    private const Heightmap.Biome Meadows = Heightmap.Biome.Meadows;
    private const Heightmap.Biome Forest = Heightmap.Biome.BlackForest;
    /// <summary>
    /// Flag stored on a forage pickable's ZDO once a seed patch has been spawned beside it, so each
    /// forage object spawns at most one patch.
    /// </summary>
    private static readonly int SeedPatchPlaced = "gunnr_wild_crop_patch".GetStableHashCode();

    /// <summary>
    /// Each entry gives the crop kind, id suffix, display names, home biome, the forage item that
    /// triggers a seed patch, health, stamina, and minimum and maximum grow times, for example oats
    /// growing in 1050 to 1500.
    /// </summary>
    private static readonly Design[] Designs =
    {
        new(EarlyCrop.Oats, "oats", "Oats", "Oat Seeds", Meadows, "Dandelion", 6f, 19f, 1050f, 1500f),
        new(EarlyCrop.Radish, "radish", "Radish", "Radish Seeds", Meadows, "Raspberry", 9f, 14f, 900f, 1350f),
        new(EarlyCrop.Cabbage, "cabbage", "Cabbage", "Cabbage Seeds", Meadows, "Mushroom", 13f, 11f, 1220f, 1750f),
        new(EarlyCrop.Peas, "peas", "Peas", "Pea Seeds", Forest, "Blueberries", 9f, 25f, 1350f, 1900f),
        new(EarlyCrop.Leek, "leek", "Leek", "Leek Seeds", Forest, "Thistle", 16f, 14f, 1500f, 2050f)
    };

    /// <summary>
    /// Keyed by forage item name and matched against a pickable's item prefab name. ToDictionary
    /// throws on a duplicate key, so each design needs its own forage.
    /// </summary>
    private static readonly Dictionary<string, Design> Forage =
        Designs.ToDictionary(design => design.Forage);

    /// <summary>
    /// Inactive parent for every cloned prefab. Clones made under it are inactive in the hierarchy,
    /// so their components do not wake up as live objects.
    /// </summary>
    private static Transform prefabs;

    internal static void Apply(Harmony harmony)
    {
        // Prefix, so the extra vegetation entries are in the list before the original Start runs.
        harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "Start"),
            prefix: new HarmonyMethod(typeof(EarlyCrops), nameof(AddWildPatches)));
        harmony.Patch(AccessTools.Method(typeof(Pickable), "Awake"),
            postfix: new HarmonyMethod(typeof(EarlyCrops), nameof(RegisterLocalSeedPatch)));
        PrimitiveCooking.Apply(harmony);
    }

    /// <summary>
    /// Uses the carrot items, seedling and pickable as templates and returns quietly if any of them
    /// cannot be found.
    /// </summary>
    internal static void Register(ObjectDB db, ZNetScene scene, IModHost host)
    {
        PieceTable buildMenu = db.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()?
            .m_itemData.m_shared.m_buildPieces;
        GameObject nativeSeed = db.GetItemPrefab("CarrotSeeds");
        GameObject nativeFood = db.GetItemPrefab("Carrot");
        GameObject nativeCrop = scene.GetPrefab("Pickable_Carrot");
        // Finds the cultivator piece that has a Plant and costs CarrotSeeds. It is null when the
        // cultivator menu is missing, so the check below also guarantees that buildMenu is not
        // null afterwards.
        GameObject nativeYoung = buildMenu?.m_pieces.Find(piece =>
            piece != null && piece.GetComponent<Plant>() != null &&
            piece.GetComponent<Piece>()?.m_resources?.Any(resource =>
                resource.m_resItem?.gameObject.name == "CarrotSeeds") == true);
        if (nativeYoung == null || nativeCrop == null || nativeSeed == null || nativeFood == null)
            return;

        // Takes the first non-null material on the carrot's meshes, inactive children included.
        Material cropMaterial = nativeFood.GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(renderer => renderer.sharedMaterials)
            .FirstOrDefault(material => material != null);
        if (cropMaterial == null)
            return;

        // Takes the first material from whichever of these items exist that uses a different
        // shader and has both _Color and _MainTex. It stays null if none match and is passed on as
        // it is.
        Material foodMaterial = new[]
        {
            db.GetItemPrefab("DeerStew"), db.GetItemPrefab("CookedMeat"), db.GetItemPrefab("Iron")
        }
            .Where(item => item != null)
            .SelectMany(item => item.GetComponentsInChildren<MeshRenderer>(true))
            .SelectMany(renderer => renderer.sharedMaterials)
            .FirstOrDefault(material => material != null && material.shader != cropMaterial.shader &&
                material.HasProperty("_Color") && material.HasProperty("_MainTex"));
        EarlyCropArt.UseCropMaterials(cropMaterial, foodMaterial);

        // Created once and reused by later Register calls.
        if (prefabs == null)
        {
            GameObject parent = new("Gunnr crop prefabs");
            parent.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(parent);
            prefabs = parent.transform;
        }

        bool itemsAdded = false;
        foreach (Design design in Designs)
        {
            // Prefabs are built only on the first call. Later calls skip to re-adding them, and
            // the Contains checks stop duplicates.
            if (design.Seed == null)
                Build(design, nativeSeed, nativeFood, nativeYoung, nativeCrop);
            foreach (GameObject item in new[] { design.Seed, design.Food })
                if (!db.m_items.Contains(item))
                {
                    db.m_items.Add(item);
                    itemsAdded = true;
                }
            if (!buildMenu.m_pieces.Contains(design.Young))
                buildMenu.m_pieces.Add(design.Young);
            // When the scene's prefab under the wild name is not this exact object, all five
            // prefabs are handed to the host together.
            if (scene.GetPrefab(design.Wild.name) != design.Wild)
                host.AddPrefabs(scene, design.Seed, design.Food, design.Young, design.Grown, design.Wild);
        }
        // Refresh runs only when the item list actually changed.
        if (itemsAdded)
            ItemRegistration.Refresh(db);
        // Cooking registration needs the hammer's piece table and is skipped when it is missing.
        PieceTable hammerMenu = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?
            .m_itemData.m_shared.m_buildPieces;
        if (hammerMenu != null)
        {
            PrimitiveCooking.Register(db, scene, hammerMenu.m_pieces, host);
            PrimitiveCooking.RegisterMeals(db, scene, hammerMenu.m_pieces, nativeFood, host);
        }
    }

    private static void Build(Design design, GameObject nativeSeed, GameObject nativeFood,
        GameObject nativeYoung, GameObject nativeCrop)
    {
        design.Seed = ItemRegistration.CloneItem(nativeSeed, design.Id + "_seed", out ItemDrop.ItemData.SharedData seed);
        seed.m_name = design.SeedName;
        // The text matches the growing biomes set on the plant below.
        seed.m_description = design.Home == Heightmap.Biome.Meadows
            ? "Found around Meadows forage. Sow in cultivated soil in the Meadows or Black Forest."
            : "Found around Black Forest forage. Sow in cultivated soil in the Black Forest.";
        seed.m_icons = new[] { EarlyCropArt.Icon(design.Kind, EarlyCropArt.Stage.Seed) };
        seed.m_weight = 0.05f;
        seed.m_maxStackSize = 100;
        ReplaceItemVisual(design.Seed, design, EarlyCropArt.Stage.Seed);

        design.Food = ItemRegistration.CloneItem(nativeFood, design.Id, out ItemDrop.ItemData.SharedData food);
        food.m_name = design.Name;
        food.m_description = "Fresh " + design.Name.ToLowerInvariant() + " grown in a cultivated field.";
        food.m_food = design.Health;
        food.m_foodStamina = design.Stamina;
        food.m_foodEitr = 0;
        // Black Forest crops last 780 instead of 600.
        food.m_foodBurnTime = design.Home == Heightmap.Biome.Meadows ? 600 : 780;
        food.m_foodRegen = 1;
        food.m_maxStackSize = 50;
        food.m_weight = 0.15f;
        food.m_icons = new[] { EarlyCropArt.Icon(design.Kind, EarlyCropArt.Stage.Produce) };
        ReplaceItemVisual(design.Food, design, EarlyCropArt.Stage.Produce);

        design.Grown = BuildPickable(nativeCrop, design, false);
        design.Wild = BuildPickable(nativeCrop, design, true);

        // Cloned under the inactive parent, and its stock carrot renderers are disabled before the
        // custom art is added.
        design.Young = UnityEngine.Object.Instantiate(nativeYoung, prefabs, false);
        design.Young.name = design.Id + "_plant";
        HideStockVisuals(design.Young);
        Piece piece = design.Young.GetComponent<Piece>();
        piece.m_name = design.Name;
        // TrimEnd turns "Oat Seeds" into "Oat Seed". The two produce and two seeds in this text
        // come from the pickable built by BuildPickable.
        piece.m_description = "Sow one " + design.SeedName.TrimEnd('s') +
            " in cultivated soil. The mature plant yields two produce and two seeds.";
        piece.m_icon = EarlyCropArt.Icon(design.Kind, EarlyCropArt.Stage.Young);
        piece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = design.Seed.GetComponent<ItemDrop>(), m_amount = 1 }
        };

        Plant plant = design.Young.GetComponent<Plant>();
        plant.m_name = design.Name;
        plant.m_grownPrefabs = new[] { design.Grown };
        // Meadows crops grow in both the Meadows and the Black Forest, while Black Forest crops
        // grow only in the Black Forest.
        plant.m_biome = design.Home == Heightmap.Biome.Meadows
            ? Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest
            : Heightmap.Biome.BlackForest;
        plant.m_growTime = design.GrowMin;
        plant.m_growTimeMax = design.GrowMax;
        plant.m_minScale = 0.94f;
        plant.m_maxScale = 1.06f;
        plant.m_growRadius = 0.48f;
        plant.m_needCultivatedGround = true;
        plant.m_destroyIfCantGrow = false;

        // Builds two seedling models and starts with the wilted one hidden.
        GameObject healthy = EarlyCropArt.Build(design.Young.transform, design.Kind,
            EarlyCropArt.Stage.Young, "Healthy seedling");
        GameObject wilted = EarlyCropArt.Build(design.Young.transform, design.Kind,
            EarlyCropArt.Stage.Young, "Wilted seedling", wilted: true);
        wilted.SetActive(false);
        // These Plant fields are written through reflection, and both grown variants are cleared.
        AccessTools.Field(typeof(Plant), "m_healthy").SetValue(plant, healthy);
        AccessTools.Field(typeof(Plant), "m_unhealthy").SetValue(plant, wilted);
        AccessTools.Field(typeof(Plant), "m_healthyGrown").SetValue(plant, null);
        AccessTools.Field(typeof(Plant), "m_unhealthyGrown").SetValue(plant, null);
    }

    /// <summary>
    /// A wild pickable drops two seeds, respawns after 90 minutes and hides its foliage when
    /// picked. A harvest pickable drops two produce, has a respawn time of 0, and adds two seeds as
    /// an extra drop.
    /// </summary>
    private static GameObject BuildPickable(GameObject native, Design design, bool wild)
    {
        GameObject pickable = UnityEngine.Object.Instantiate(native, prefabs, false);
        pickable.name = design.Id + (wild ? "_wild" : "_harvest");
        HideStockVisuals(pickable);
        GameObject foliage = EarlyCropArt.Build(pickable.transform, design.Kind,
            EarlyCropArt.Stage.Mature, "Crop foliage");

        Pickable harvest = pickable.GetComponent<Pickable>();
        harvest.m_amount = 2;
        harvest.m_dontScale = true;
        harvest.m_itemPrefab = wild ? design.Seed : design.Food;
        harvest.m_overrideName = wild ? "Wild " + design.Name : design.Name;
        harvest.m_spawnOffset = 0.25f;
        harvest.m_respawnTimeMinutes = wild ? 90f : 0f;
        harvest.m_hideWhenPicked = wild ? foliage : null;
        // Wild patches get a trigger sphere on the foliage, and every other collider on the clone
        // is disabled, so the sphere is the only collider left enabled.
        if (wild)
        {
            SphereCollider interaction = foliage.AddComponent<SphereCollider>();
            interaction.center = Vector3.up * 0.26f;
            interaction.radius = 0.32f;
            interaction.isTrigger = true;
            foreach (Collider collider in pickable.GetComponentsInChildren<Collider>(true))
                if (collider != interaction)
                    collider.enabled = false;
        }

        // Replaces the carrot's extra-drop table so that no inherited extra drops remain.
        harvest.m_extraDrops = new DropTable();
        if (!wild)
            harvest.m_extraDrops.m_drops.Add(new DropTable.DropData
            {
                m_item = design.Seed, m_stackMin = 2, m_stackMax = 2, m_weight = 1, m_dontScale = true
            });
        return pickable;
    }

    private static void ReplaceItemVisual(GameObject item, Design design, EarlyCropArt.Stage stage)
    {
        HideStockVisuals(item);
        GameObject art = EarlyCropArt.Build(item.transform, design.Kind, stage, "Crop item");
        EarlyCropArt.AttachItemArt(item.transform, art.transform);
    }

    /// <summary>
    /// Renderers are disabled rather than destroyed, so the template's hierarchy and components
    /// stay intact.
    /// </summary>
    private static void HideStockVisuals(GameObject root)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
    }

    /// <summary>
    /// Skips designs that are not built yet, and any wild prefab already in the list, so repeated
    /// Start calls add nothing twice. Each added entry uses a minimum of 1 and a maximum of 2 with
    /// groups of 1 to 2, in the crop's home biome.
    /// </summary>
    private static void AddWildPatches(ZoneSystem __instance)
    {
        foreach (Design design in Designs)
        {
            if (design.Wild == null ||
                __instance.m_vegetation.Any(entry => entry.m_prefab == design.Wild))
                continue;
            __instance.m_vegetation.Add(new ZoneSystem.ZoneVegetation
            {
                m_name = design.Wild.name,
                m_prefab = design.Wild,
                m_biome = design.Home,
                m_min = 1f, m_max = 2f,
                m_groupSizeMin = 1, m_groupSizeMax = 2,
                m_groupRadius = 1.7f,
                m_minAltitude = 1.6f,
                m_maxTilt = 27f,
                m_scaleMin = 0.88f, m_scaleMax = 1.1f
            });
        }
    }

    /// <summary>
    /// Runs after every Pickable wakes and acts only on forage whose item name is a key in Forage.
    /// ___m_nview is the pickable's private field, injected by Harmony.
    /// </summary>
    private static void RegisterLocalSeedPatch(Pickable __instance, ZNetView ___m_nview)
    {
        if (___m_nview == null || !___m_nview.IsValid() || __instance.m_itemPrefab == null ||
            !Forage.TryGetValue(__instance.m_itemPrefab.name, out Design design) ||
            design.Wild == null)
            return;

        ZDO zdo = ___m_nview.GetZDO();
        Vector3 origin = __instance.transform.position;
        // The pattern depends only on position, so it comes out the same for a given forage
        // position on every run. Peas pass when bit 0 is clear (about half of positions), and the
        // others need bits 0 and 1 clear (about a quarter); for example, pattern 4 passes because
        // 4 & 3 is 0, and pattern 5 fails.
        int pattern = Mathf.RoundToInt(origin.x * 7.13f) ^ Mathf.RoundToInt(origin.z * 21.39f);
        int density = design.Kind == EarlyCrop.Peas ? 1 : 3;
        if (zdo.GetBool(SeedPatchPlaced) || (pattern & density) != 0)
            return;

        __instance.StartCoroutine(PlaceLocalSeedPatch(___m_nview, design, pattern));
    }

    /// <summary>
    /// Waits half a second, then proceeds only on the owner and only if no patch has been recorded
    /// yet.
    /// </summary>
    private static IEnumerator PlaceLocalSeedPatch(ZNetView anchor, Design design, int pattern)
    {
        yield return new WaitForSeconds(0.5f);
        if (anchor == null || !anchor.IsValid() || !anchor.IsOwner() ||
            anchor.GetZDO().GetBool(SeedPatchPlaced))
            yield break;

        Vector3 center = anchor.transform.position;
        if (Heightmap.FindHeightmap(center)?.GetBiome(center) != design.Home)
            yield break;
        int blockers = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "Default_small");
        // Tries up to eight directions, starting at (pattern & 255) degrees and stepping 45
        // degrees. The distance alternates between 2.3 and 3.3.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            Vector3 direction =
                Quaternion.Euler(0, (pattern & 255) + 45f * attempt, 0) * Vector3.forward;
            // A spot is rejected if ground cannot be found, it lies outside the home biome, it is
            // already cultivated, FarmWagons.Access returns false, or a blocker (triggers
            // included) overlaps a 0.6 sphere centred 0.48 above the point.
            if (!FarmSoil.TryGround(center + direction * (2.3f + attempt % 2), out Vector3 point,
                    out Heightmap heightmap) ||
                heightmap.GetBiome(point) != design.Home || heightmap.IsCultivated(point) ||
                !FarmWagons.Access(point, 0f) ||
                Physics.CheckSphere(point + Vector3.up * 0.48f, 0.6f, blockers,
                    QueryTriggerInteraction.Collide))
                continue;

            UnityEngine.Object.Instantiate(design.Wild, point,
                Quaternion.LookRotation(direction));
            // The flag is set only when a patch is placed. If all eight tries fail, a later Awake
            // of the same forage can try again.
            anchor.GetZDO().Set(SeedPatchPlaced, true);
            yield break;
        }
    }

    /// <summary>
    /// Holds fixed settings plus the prefab slots that Build fills and the patches read.
    /// </summary>
    private sealed class Design
    {
        internal readonly EarlyCrop Kind;
        internal readonly string Id, Name, SeedName, Forage;
        internal readonly Heightmap.Biome Home;
        internal readonly float Health, Stamina, GrowMin, GrowMax;
        internal GameObject Seed, Food, Young, Grown, Wild;

        public Design(EarlyCrop kind, string id, string name, string seedName, Heightmap.Biome home,
            string forage, float health, float stamina, float growMin, float growMax)
        {
            // Id gets a fixed prefix; for example, "oats" becomes "solrenia_crop_oats".
            Kind = kind; Id = "solrenia_crop_" + id; Name = name; SeedName = seedName;
            Forage = forage; Home = home; Health = health; Stamina = stamina;
            GrowMin = growMin; GrowMax = growMax;
        }
    }
}
