/*
 * Lets farm wagons plant and harvest Cultivator crops. RefreshCatalog maps each accepted seed item
 * to the plant it grows and its seed cost, and records the grown prefabs as harvestable; it
 * rebuilds only when the Cultivator's piece count changes. SowRow plants at most one seed per lane
 * from a hopper inventory. Harvest scans a strip beside the wagon and asks each ripe crop's owner,
 * through an RPC registered in every Pickable's Awake, to spawn its yield tagged with the wagon's
 * ZDOID. Collect then pulls drops carrying that tag into the cargo. Apply must run before Collect,
 * because it captures the drop list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

// Every seed the Cultivator can plant is a vanilla mound and its seed is one
// Requirement; any other shape is refused rather than guessed.
internal static class FarmCrops
{
    /// <summary>
    /// RPC name registered on every Pickable and invoked by Harvest. CargoKey is the ZDO field that
    /// holds the claiming wagon's ZDOID.
    /// </summary>
    const string PickRpc = "FA_CombineCrop";
    const string CargoKey = "solrenia.alririo.farm.cargo";
    const float CollectRange = 24f;
    /// <summary>
    /// plantingMask finds anything that blocks a sprout and is also used to find crops in the
    /// harvest strip. roofMask is what counts as overhead cover when sowing.
    /// </summary>
    static int plantingMask, roofMask;
    /// <summary>
    /// Time of the next purge of expired Pending entries.
    /// </summary>
    static float nextSweep;
    /// <summary>
    /// The game's own ItemDrop instance list, read by reflection in Apply so Collect can scan live
    /// drops directly.
    /// </summary>
    static List<ItemDrop> drops;
    static PieceTable cultivator;

    /// <summary>
    /// Maps a seed item's prefab name to the plant it grows and the seed count one planting costs.
    /// TryAdd keeps the first plant seen for each seed.
    /// </summary>
    static readonly Dictionary<string, (Plant grown, int amount)> PlantBySeed = new();
    /// <summary>
    /// Holds the stable hash of each grown prefab name. CanHarvest compares a crop's ZDO prefab
    /// hash against this set.
    /// </summary>
    static readonly HashSet<int> FieldCrops = new();
    internal enum SowingResult { Planted, EmptyHopper, NeedsCultivatedSoil, WrongBiome, Obstructed }

    internal static void Apply(Harmony harmony)
    {
        plantingMask = LayerMask.GetMask("Default", "static_solid",
            "Default_small", "piece", "piece_nonsolid");
        roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        drops = (List<ItemDrop>)AccessTools.Field(typeof(ItemDrop), "s_instances").GetValue(null);
        harmony.Patch(AccessTools.Method(typeof(Pickable), nameof(Pickable.Awake)),
            postfix: new HarmonyMethod(typeof(FarmCrops), nameof(RegisterHarvest)));
    }

    /// <summary>
    /// Setting catalogSize to -1 forces a rebuild even when the new table has the same piece count
    /// as the old one.
    /// </summary>
    internal static void ReadCultivator(ObjectDB db)
    {
        cultivator = db.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        catalogSize = -1;
        RefreshCatalog();
    }

    static int catalogSize;

    /// <summary>
    /// Rebuilds only when the cached count differs, so swapping one piece for another at the same
    /// count does not trigger a rebuild. A null cultivator counts as zero and leaves both
    /// collections empty.
    /// </summary>
    static void RefreshCatalog()
    {
        int count = cultivator ? cultivator.m_pieces.Count : 0;
        if (catalogSize == count) return;
        catalogSize = count;
        PlantBySeed.Clear();
        FieldCrops.Clear();
        if (!cultivator) return;
        foreach (var seed in cultivator.m_pieces)
        {
            // Skips pieces that are not plants, have no grown prefabs, have an attach distance
            // above zero, or have anything other than exactly one requirement.
            if (!seed || !seed.TryGetComponent(out Piece piece) || !seed.TryGetComponent(out Plant plant)
                || plant.m_grownPrefabs == null || plant.m_attachDistance > 0f || piece.m_resources == null
                || piece.m_resources.Length != 1) continue;
            var need = piece.m_resources[0];
            if (!need.m_resItem || need.m_amount < 1) continue;
            // Excluded names are checked on the seed item and the seed piece here, then on each
            // grown prefab and its pickable item.
            if (ExcludedCrop(need.m_resItem.gameObject.name) || ExcludedCrop(seed.name)) continue;
            foreach (var grown in plant.m_grownPrefabs)
            {
                if (!grown || ExcludedCrop(grown.name) || !grown.TryGetComponent(out Pickable pickable)
                    || !pickable.m_itemPrefab || ExcludedCrop(pickable.m_itemPrefab.name)) continue;
                // A seed is mapped only if at least one of its grown prefabs passes and yields a
                // pickable item.
                PlantBySeed.TryAdd(need.m_resItem.gameObject.name, (plant, need.m_amount));
                FieldCrops.Add(grown.name.GetStableHashCode());
            }
        }
    }

    /// <summary>
    /// Case-insensitive substring test, so "Blueberries" is excluded through "berr".
    /// </summary>
    static bool ExcludedCrop(string id) => id.IndexOf("berr", StringComparison.OrdinalIgnoreCase) >= 0
        || id.IndexOf("mushroom", StringComparison.OrdinalIgnoreCase) >= 0
        || id.IndexOf("magecap", StringComparison.OrdinalIgnoreCase) >= 0
        || id.IndexOf("jotunpuff", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Entries are hopper stacks that can pay for at least one planting, ordered row-major by grid
    /// slot so the top-left seed is tried first. With width 8, slot (3,1) sorts as 11, ahead of
    /// slot (0,2) at 16.
    /// </summary>
    internal static SowingResult SowRow(Inventory hopper, Player driver, Vector3 center, Vector3 heading, int lanes)
    {
        RefreshCatalog();
        var entries = new List<(ItemDrop.ItemData item, Plant plant, int amount)>();
        foreach (var item in hopper.GetAllItems())
            if (item.m_dropPrefab && PlantBySeed.TryGetValue(item.m_dropPrefab.name, out var entry)
                && item.m_stack >= entry.amount) entries.Add((item, entry.grown, entry.amount));
        // Checked before any ground work, so an empty hopper takes priority over every other
        // result.
        if (entries.Count == 0) return SowingResult.EmptyHopper;
        int width = hopper.GetWidth();
        entries.Sort((a, b) => (a.item.m_gridPos.y * width + a.item.m_gridPos.x)
                               .CompareTo(b.item.m_gridPos.y * width + b.item.m_gridPos.x));
        var lateral = Vector3.Cross(Vector3.up, heading);
        // Result precedence: Planted is never downgraded, Obstructed replaces anything else, and
        // WrongBiome only replaces the starting NeedsCultivatedSoil. One planted lane therefore
        // makes the whole row Planted.
        var result = SowingResult.NeedsCultivatedSoil;
        for (int lane = 0; lane < lanes; lane++)
        {
            // Lanes are spaced evenly around the centre. Three lanes sit at -1, 0 and +1 times
            // RowSpacing; two lanes sit at -0.5 and +0.5. Lanes whose ground can't be found or
            // isn't cultivated are skipped.
            if (!FarmSoil.TryGround(center + lateral * ((lane - (lanes - 1) * 0.5f) * FarmWagons.RowSpacing),
                out var ground, out var map) || !map.IsCultivated(ground)) continue;
            var biome = map.GetBiome(ground, 0.02f);
            foreach (var (item, grown, amount) in entries)
            {
                // Checked again because an earlier lane may already have used up this stack.
                if (item.m_stack < amount || !hopper.ContainsItem(item)) continue;
                if (!MatchesClimate(grown, biome, ground))
                {
                    if (result == SowingResult.NeedsCultivatedSoil) result = SowingResult.WrongBiome;
                    continue;
                }
                // The spot is blocked if FarmWagons.Access refuses it, if anything covers it
                // within 100 m overhead, or if any collider, triggers included, lies within the
                // grow radius plus 0.1 m.
                if (!FarmWagons.Access(ground, grown.m_growRadius)
                    || Physics.Raycast(ground + Vector3.up * 0.02f, Vector3.up, 100f, roofMask,
                        QueryTriggerInteraction.Ignore)
                    || Physics.CheckSphere(ground, grown.m_growRadius + 0.1f, plantingMask,
                        QueryTriggerInteraction.Collide)) { if (result != SowingResult.Planted) result = SowingResult.Obstructed; continue; }
                PlantCrop(driver, grown, ground);
                hopper.RemoveItem(item, amount);
                result = SowingResult.Planted;
                // Stops after one planting, so each lane uses a single seed.
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// The biome must share a bit with the plant's biome mask. Ashlands needs heat tolerance unless
    /// the spot is inside a shield generator, and Mountain or DeepNorth needs cold tolerance.
    /// </summary>
    static bool MatchesClimate(Plant plant, Heightmap.Biome biome, Vector3 ground)
    {
        if ((biome & plant.m_biome) == 0) return false;
        if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(ground)) return false;
        return plant.m_tolerateCold || (biome != Heightmap.Biome.Mountain && biome != Heightmap.Biome.DeepNorth);
    }

    static void PlantCrop(Player driver, Plant plant, Vector3 ground)
    {
        // Spawns the sprout with a random yaw, records the driver as its creator, and plays its
        // placement effect at the ground point.
        var sprout = UnityEngine.Object.Instantiate(plant.gameObject, ground,
            Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<Piece>();
        sprout.SetCreator(driver.GetPlayerID(),
            Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        sprout.m_placeEffect.Create(ground, Quaternion.identity);
    }

    /// <summary>
    /// Overlap buffer shared across calls. It is passed by ref so FindStripContacts can replace it.
    /// </summary>
    static Collider[] hits = new Collider[128];
    static readonly HashSet<Pickable> Seen = new();
    /// <summary>
    /// Per-crop ZDOID, mapped to the time until which Harvest won't send the pick RPC again.
    /// </summary>
    static readonly Dictionary<ZDOID, float> Pending = new();
    /// <summary>
    /// Optional season hooks. They are null when the external type isn't loaded, and then crops are
    /// always harvestable with a multiplier of 1.
    /// </summary>
    static readonly Func<Pickable, bool> SeasonCanHarvest = SeasonHook<bool>("CanHarvest");
    static readonly Func<Pickable, int> SeasonYield = SeasonHook<int>("HarvestMultiplier");

    internal static void Harvest(ZDOID wagon, Vector3 center, Vector3 heading, Inventory cargo, float halfWidth)
    {
        RefreshCatalog();
        var lateral = Vector3.Cross(Vector3.up, heading);
        int count = FarmWagons.FindStripContacts(ref hits, center + Vector3.up * 0.12f,
            new Vector3(halfWidth, 2.15f, 0.95f), heading, plantingMask);
        // Seen stops a crop with several colliders from being handled twice in one pass.
        Seen.Clear();
        // Expired cooldowns are purged at most once every 3 s rather than on every call.
        if (Time.time >= nextSweep)
        {
            nextSweep = Time.time + 3f;
            foreach (var expired in Pending.Where(entry => entry.Value <= Time.time)
                         .Select(entry => entry.Key).ToArray())
                Pending.Remove(expired);
        }
        for (int i = 0; i < count; i++)
        {
            var crop = hits[i].GetComponentInParent<Pickable>();
            // The lateral test keeps crops whose offset across the heading is within halfWidth;
            // with halfWidth 1.5, a crop 1.2 m off-centre passes.
            if (crop == null || !Seen.Add(crop)
                || Mathf.Abs(Vector3.Dot(crop.transform.position - center, lateral)) > halfWidth
                || !FarmWagons.Access(crop.transform.position, 0f)) continue;
            var view = crop.GetComponent<ZNetView>();
            if (!CanHarvest(crop, view)) continue;
            var yield = crop.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            yield.m_worldLevel = (byte)Game.m_worldLevel;
            // The space check uses the full yield, so a crop whose yield won't fit in the cargo is
            // left standing.
            if (!cargo.CanAddItem(yield, PrimaryYield(crop))) continue;
            var id = view.GetZDO().m_uid;
            // A crop asked within the last 1.4 s is skipped, so repeated passes don't resend the
            // RPC.
            if (Pending.TryGetValue(id, out var until) && until > Time.time) continue;
            Pending[id] = Time.time + 1.4f;
            view.InvokeRPC(PickRpc, wagon);
            // Collect runs after each request and gathers any drops near the wagon that already
            // carry its tag.
            Collect(wagon, center, cargo);
        }
    }

    static Func<Pickable, T> SeasonHook<T>(string name)
    {
        // Looks up the type without throwing. A missing type or method returns a null delegate.
        var method = Type.GetType("Solrenia.AlriRio.CropSeasons, QuabeBex.DLCTweaks", false)
            ?.GetMethod(name, new[] { typeof(Pickable) });
        return method == null ? null : AccessTools.MethodDelegate<Func<Pickable, T>>(method);
    }

    /// <summary>
    /// A crop qualifies only if its view is valid, its prefab hash is a catalogued field crop, it
    /// isn't picked and can be picked, GetEnabled is 1, it has an ItemDrop item, and the season
    /// hook, when present, allows it.
    /// </summary>
    static bool CanHarvest(Pickable crop, ZNetView view)
        => view != null && view.IsValid() && FieldCrops.Contains(view.GetZDO().GetPrefab())
        && !crop.GetPicked() && crop.CanBePicked() && crop.GetEnabled == 1 && crop.m_itemPrefab != null
        && crop.m_itemPrefab.GetComponent<ItemDrop>() != null
        && (SeasonCanHarvest?.Invoke(crop) ?? true);

    /// <summary>
    /// Unscaled crops give m_amount. Others give the world-scaled amount but never less than
    /// m_minAmountScaled. The result is then multiplied: a scaled amount of 3 with a multiplier of
    /// 2 gives 6.
    /// </summary>
    static int PrimaryYield(Pickable crop)
        => (crop.m_dontScale ? crop.m_amount : Mathf.Max(crop.m_minAmountScaled,
            Game.instance.ScaleDrops(crop.m_itemPrefab, crop.m_amount))) * HarvestMultiplier(crop);

    static int HarvestMultiplier(Pickable crop) => SeasonYield?.Invoke(crop) ?? 1;

    /// <summary>
    /// Registered on every Pickable as it wakes. The handler acts only on the crop's owner, and
    /// only when the sender checks out as a working combine wagon for this crop's position.
    /// </summary>
    static void RegisterHarvest(Pickable __instance, ZNetView ___m_nview)
    {
        if (___m_nview == null || !___m_nview.IsValid()) return;
        ___m_nview.Register(PickRpc, (long sender, ZDOID wagon) =>
        {
            RefreshCatalog();
            if (!___m_nview.IsOwner() || !CanHarvest(__instance, ___m_nview)
                || !FarmWagons.VerifyWorkingWagon(sender, wagon, FarmImplement.Combine,
                    __instance.transform.position)) return;
            var crop = __instance;
            Vector3 basePos = crop.transform.position;
            // Drops spawn at the crop's spawn offset, along its own up axis when
            // m_spawnOffsetLocalTransform is set. The pick effect uses that point only when
            // m_pickEffectAtSpawnPoint is set.
            Vector3 offset = (crop.m_spawnOffsetLocalTransform ? crop.transform.up : Vector3.up)
                           * crop.m_spawnOffset;
            crop.m_pickEffector.Create(crop.m_pickEffectAtSpawnPoint ? basePos + offset : basePos,
                Quaternion.identity);
            // Primary and extra drops are tagged with the wagon so Collect can claim them. Extra
            // stacks get the season multiplier but no world scaling.
            SpawnTagged(crop.m_itemPrefab, PrimaryYield(crop), basePos + offset, wagon);
            if (!crop.m_extraDrops.IsEmpty())
                foreach (var extra in crop.m_extraDrops.GetDropListItems())
                    SpawnTagged(extra.m_dropPrefab, extra.m_stack * HarvestMultiplier(crop), basePos + offset, wagon);
            // Broadcast so every peer marks the crop as picked.
            ___m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        });
    }

    // Keeps Valheim's own stack limit.
    internal static void SpawnTagged(GameObject item, int amount, Vector3 position, ZDOID wagon)
    {
        var prefab = item ? item.GetComponent<ItemDrop>() : null;
        if (prefab == null) return;
        // Taking at least 1 keeps the loop from stalling when the max stack size is zero. An
        // amount of 7 with a stack of 3 spawns stacks of 3, 3 and 1.
        int stack = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
        for (; amount > 0; amount -= stack)
        {
            var drop = UnityEngine.Object.Instantiate(item, position, Quaternion.identity).GetComponent<ItemDrop>();
            drop.SetStack(Mathf.Min(amount, stack));
            ItemDrop.OnCreateNew(drop, false);
            TagCargo(drop.GetComponent<ZNetView>(), wagon);
        }
    }

    internal static void TagCargo(ZNetView view, ZDOID wagon)
    {
        // Writes the tag only when this peer owns the view.
        if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(CargoKey, wagon);
    }

    internal static void CollectDrop(ItemDrop drop, ZNetView view, Inventory cargo, bool tagged)
    {
        // A peer that is not the owner only requests ownership and returns, and a later call
        // completes the pickup.
        if (!view.IsOwner()) { drop.RequestOwn(); return; }
        drop.Load();
        var item = drop.m_itemData;
        // If Store takes the whole stack, the drop is destroyed. If it takes part, the stack
        // shrinks, and a tagged drop has its claim cleared so the leftover no longer matches the
        // wagon.
        int taken = SurtlingHarvest.Store(cargo, item, item.m_stack);
        if (taken == item.m_stack) { view.Destroy(); return; }
        if (tagged) view.GetZDO().Set(CargoKey, ZDOID.None);
        if (taken > 0) drop.SetStack(item.m_stack - taken);
    }

    /// <summary>
    /// True when a drop carries any wagon's claim.
    /// </summary>
    internal static bool HasCargoClaim(ZNetView view) => !view.GetZDO().GetZDOID(CargoKey).IsNone();

    internal static void Collect(ZDOID wagon, Vector3 position, Inventory cargo)
    {
        // Walks the drop list backwards and considers only drops within 24 m (compared squared
        // against 576) whose claim equals this wagon.
        for (int d = drops.Count - 1; d >= 0; d--)
        {
            var drop = drops[d];
            if (drop == null || (drop.transform.position - position).sqrMagnitude
                > CollectRange * CollectRange) continue;
            var view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().GetZDOID(CargoKey) != wagon) continue;
            CollectDrop(drop, view, cargo, true);
        }
    }

}
