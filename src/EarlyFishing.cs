/*
 * Adds five buildable fishing pieces to the Hammer and keeps the canoe from going above slow
 * forward speed. Apply stores the host and hooks both ObjectDB.Awake and ZNetScene.Awake, and each
 * hook ends in Register, so registration completes once both databases exist along with the
 * vanilla Hammer, Karve, workbench and wood pole. Register clones those vanilla prefabs into a
 * hidden holder and reshapes them into a stake, a canoe and three rods. It then adds each one to
 * the Hammer's piece list and to the scene. A Ship.RPC_Forward postfix limits forward speed on
 * canoes only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class EarlyFishing
{
    /// <summary>
    /// These prefab names are given to the clones. LimitPaddleSpeed compares ships against CanoeId,
    /// and the scene check at the end of Register looks pieces up by these names.
    /// </summary>
    internal const string CanoeId        = "solrenia_fishing_canoe";
    internal const string StakeId        = "solrenia_fishing_trotline_stake";
    internal const string BankRodId      = "solrenia_fishing_bank_rod";
    internal const string CoastlineRodId = "solrenia_fishing_coastline_rod";
    internal const string BronzeRodId    = "solrenia_fishing_bronze_bank_rod";
    /// <summary>
    /// Set in Apply and read by Register for icons and scene registration, so Apply must run before
    /// either Awake postfix fires.
    /// </summary>
    static IModHost host;

    /// <summary>
    /// Persistent parent for every clone. Because it is inactive, the clones placed under it stay
    /// inactive in the hierarchy and act as templates rather than live objects.
    /// </summary>
    static Transform prefabs;
    /// <summary>
    /// Cached clones. Each is built only while its field is null, so later Register calls from
    /// either Awake hook reuse it instead of cloning again.
    /// </summary>
    static GameObject canoe, stake, bankRod, coastlineRod, bronzeRod;

    internal static void Apply(Harmony harmony, IModHost modHost)
    {
        host = modHost;
        CanoeWater.Apply(harmony);
        harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)),
            postfix: new HarmonyMethod(typeof(EarlyFishing), nameof(Register)));
        // Hooking both Awake methods covers either load order: whichever runs second finds the
        // other instance ready.
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)),
            postfix: new HarmonyMethod(typeof(EarlyFishing), nameof(RegisterScene)));
        harmony.Patch(AccessTools.Method(typeof(Ship), "RPC_Forward"),
            postfix: new HarmonyMethod(typeof(EarlyFishing), nameof(LimitPaddleSpeed)));
    }

    /// <summary>
    /// Runs after ZNetScene.Awake and retries registration against an ObjectDB that may already
    /// have woken.
    /// </summary>
    static void RegisterScene()
    {
        if (ObjectDB.instance != null)
            Register(ObjectDB.instance);
    }

    static void Register(ObjectDB __instance)
    {
        var pieces = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?
            .m_itemData.m_shared.m_buildPieces;
        var scene = ZNetScene.instance;
        var karve = scene?.GetPrefab("Karve");
        var workbench = scene?.GetPrefab("piece_workbench");
        var post = scene?.GetPrefab("wood_pole");
        // Any missing dependency aborts without error, and the other Awake hook retries later.
        if (pieces == null || karve == null || workbench == null || post == null) return;
        if (prefabs == null)
        {
            prefabs = new GameObject("Gunnr fishing prefabs").transform;
            prefabs.gameObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefabs.gameObject);
        }

        // Sets the shared piece settings: the Crafting category, the workbench as crafting
        // station, and an icon from Files.PrefabIcon with the current icon passed in. Each
        // material becomes a recoverable requirement, resolved from ObjectDB by its item name.
        void Prepare(GameObject prefab, string name,
            string description, IEnumerable<(string item, int amount)> materials)
        {
            var piece = prefab.GetComponent<Piece>();
            piece.m_name = name;
            piece.m_description = description;
            piece.m_category = Piece.PieceCategory.Crafting;
            piece.m_craftingStation = workbench.GetComponent<CraftingStation>();
            piece.m_icon = Files.PrefabIcon(host, prefab.name, piece.m_icon);
            piece.m_resources = materials.Select(cost => new Piece.Requirement
            {
                m_resItem = __instance.GetItemPrefab(cost.item).GetComponent<ItemDrop>(),
                m_amount = cost.amount,
                m_recover = true
            }).ToArray();
        }

        if (stake == null)
        {
            // The clone is made with worldPositionStays false under the inactive holder, so it
            // stays inactive and keeps the pole's local transform.
            stake = UnityEngine.Object.Instantiate(post, prefabs, false);
            stake.name = StakeId;
            Prepare(stake, "Trotline Stake",
                "Build one on each bank. Use both stakes to stretch a line across water. Return to the first " +
                "stake to haul it.",
                new[] { ("Wood", 5), ("Flint", 2), ("LeatherScraps", 1) });
            var piece = stake.GetComponent<Piece>();
            // Must be placed on ground and may not be placed in water.
            piece.m_groundOnly = true;
            piece.m_noInWater = true;
            FishingArt.Stake(__instance, stake);
            stake.AddComponent<FishingGear>();
        }

        if (canoe == null)
        {
            canoe = UnityEngine.Object.Instantiate(karve, prefabs, false);
            canoe.name = CanoeId;
            Prepare(canoe, "Fishing Canoe",
                "A mastless Karve with a hauling net. Row at double the Karve's paddle speed. Slow near a school " +
                "and use the net at the port bow.",
                new[] { ("Wood", 22), ("Flint", 4), ("LeatherScraps", 8), ("Resin", 4) });
            // The Karve's own Piece is reused, so it is marked as a water piece here.
            canoe.GetComponent<Piece>().m_waterPiece = true;
            canoe.AddComponent<CanoeWater>();
            var ship = canoe.GetComponent<Ship>();
            // Removes sail force and hides the mast, the skinned sail meshes and the rope
            // renderers, which leaves a paddle-only hull.
            ship.m_hasSail = false;
            ship.m_sailForceFactor = 0f;
            ship.m_mastObject.SetActive(false);
            ship.m_shipControlls.transform.parent.Find("mast")?.gameObject.SetActive(false);
            foreach (var renderer in canoe.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                renderer.enabled = false;
            foreach (var rope in canoe.GetComponentsInChildren<LineRenderer>(true))
                rope.enabled = false;
            // Doubles backward force and halves forward damping on the cloned ship.
            ship.m_backwardForce *= 2f;
            ship.m_dampingForward *= 0.5f;
            ship.m_shipControlls.m_hoverText = "Paddle";
            // Adds a trigger box on the piece layer at the port bow offset so the net can be aimed
            // at, then attaches net art and a FishingGear component to it.
            var net = WagonModel.Child(canoe.transform, "Fishing net controls",
                new Vector3(-1.22f, 0.46f, 2f)).gameObject;
            net.layer = LayerMask.NameToLayer("piece");
            var box = net.AddComponent<BoxCollider>(); box.isTrigger = true;
            box.size = new Vector3(0.72f, 0.65f, 0.9f);
            FishingArt.Net(__instance, net.transform);
            net.AddComponent<FishingGear>();
        }

        // Clones the pole into a rod and writes its reach, soak time and catch radius onto
        // FishingGear. The description is built from the same numbers: reach 10 and soak 75 give
        // "Cast up to 10 m … after 75 seconds". Bronze rods get a 4.2 m catch radius and the
        // others 3.2 m.
        GameObject Rod(string prefabName, string name, float reach, int soak,
            (string item, int amount)[] materials, bool bronze)
        {
            var rod = UnityEngine.Object.Instantiate(post, prefabs, false);
            rod.name = prefabName;
            Prepare(rod, name,
                $"Place on a bank with the tip facing water. Cast up to {reach:0} m and come back after " +
                $"{soak} seconds to check for a fish.", materials);
            var piece = rod.GetComponent<Piece>();
            piece.m_groundOnly = true;
            piece.m_noInWater = true;
            FishingArt.BankRod(__instance, rod, bronze);
            var gear = rod.AddComponent<FishingGear>();
            gear.RodName = name;
            gear.RodReach = reach;
            gear.RodSoak = soak;
            gear.RodCatchRadius = bronze ? 4.2f : 3.2f;
            return rod;
        }

        if (bankRod == null)
            bankRod = Rod(BankRodId, "Bank Rod", 10f, 75,
                new[] { ("Wood", 6), ("Flint", 1), ("LeatherScraps", 2), ("Feathers", 1) }, false);

        if (coastlineRod == null)
        {
            // Cloned from the finished bank rod, so it inherits that rod's materials, icon, 75 s
            // soak and 3.2 m catch radius. Only the name, description and reach change, which is
            // why bankRod must be built first.
            coastlineRod = UnityEngine.Object.Instantiate(bankRod, prefabs, false);
            coastlineRod.name = CoastlineRodId;
            var piece = coastlineRod.GetComponent<Piece>();
            piece.m_name = "Coastline Rod";
            piece.m_description =
                "Place on a bank with the tip facing open water. Cast up to 25 m and come back after 75 " +
                "seconds to check for a fish.";
            var gear = coastlineRod.GetComponent<FishingGear>();
            gear.RodName = piece.m_name;
            gear.RodReach = 25f;
        }

        if (bronzeRod == null)
            bronzeRod = Rod(BronzeRodId, "Bronze Bank Rod", 16f, 45,
                new[] { ("RoundLog", 8), ("Bronze", 2), ("DeerHide", 2), ("Feathers", 1) }, true);

        // Each clone is added to the Hammer only once. It is registered with the scene unless the
        // scene already returns this exact object for its name, so repeated calls don't duplicate
        // entries.
        foreach (var build in new[] { stake, canoe, bankRod, coastlineRod, bronzeRod })
        {
            if (!pieces.m_pieces.Contains(build))
                pieces.m_pieces.Add(build);
            if (scene.GetPrefab(build.name) != build)
                host.AddPrefabs(scene, build);
        }
    }

    /// <summary>
    /// Postfix that edits the private speed field by reference. Only for canoe prefabs, Half or
    /// Full is turned into Slow; Stop, Back and Slow pass through unchanged.
    /// </summary>
    static void LimitPaddleSpeed(Ship __instance, ref Ship.Speed ___m_speed)
    {
        if (Utils.GetPrefabName(__instance.gameObject) != CanoeId)
            return;
        if (___m_speed == Ship.Speed.Half || ___m_speed == Ship.Speed.Full) ___m_speed = Ship.Speed.Slow;
    }
}
