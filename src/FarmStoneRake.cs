/*
 * Clears stone, flint and small rocks from the lane in front of a deployed stone-rake wagon. Clear
 * runs on the driver's side and looks up the colliders in a box along the lane. Dropped items that
 * qualify go straight into the wagon's cargo. Loose stone pickables and small rocks are sent a
 * packet instead, and the owner of each object checks it again through CanOperate before picking
 * or breaking it. Items spawned while a rock is being damaged are tagged with the wagon through
 * the shared dropWagon value, which TagRockDrop reads. Apply must run first to set the damage
 * delegate and the three patches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class FarmStoneRake
{
    private const string LiftStoneRpc = "FA_RakeLiftStone";
    private const string BreakRockRpc = "FA_RakeBreakRock";

    /// <summary>
    /// The lane is 5 wide for a compact rake and 5.3 otherwise, so half-widths of 2.5 and 2.65.
    /// </summary>
    internal static float Width(bool compact) => compact ? 5f : 5.3f;

    /// <summary>
    /// Stops one object with several colliders from being handled more than once in a single Clear.
    /// It is reset at the start of each call.
    /// </summary>
    private static readonly HashSet<Component> Seen = new();
    private static readonly int RockLayers = LayerMask.GetMask("Default", "Default_small",
        "static_solid", "piece", "piece_nonsolid", "item");
    private static Collider[] contacts = new Collider[96];
    private static Action<Destructible, long, HitData> damage;
    /// <summary>
    /// Holds a wagon only while a rock's damage call is running. Otherwise it is none, and
    /// TagRockDrop does nothing.
    /// </summary>
    private static ZDOID dropWagon;
    private static readonly AccessTools.FieldRef<Destructible, ZNetView> RockView =
        AccessTools.FieldRefAccess<Destructible, ZNetView>("m_nview");

    internal static void Apply(Harmony harmony)
    {
        damage = AccessTools.MethodDelegate<Action<Destructible, long, HitData>>(
            AccessTools.Method(typeof(Destructible), "RPC_Damage"));
        harmony.Patch(AccessTools.Method(typeof(Pickable), "Awake"),
            postfix: new HarmonyMethod(typeof(FarmStoneRake), nameof(RegisterLooseStone)));
        harmony.Patch(AccessTools.Method(typeof(Destructible), "Awake"),
            postfix: new HarmonyMethod(typeof(FarmStoneRake), nameof(RegisterRock)));
        harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"),
            postfix: new HarmonyMethod(typeof(FarmStoneRake), nameof(TagRockDrop)));
    }

    internal static void Clear(ZDOID wagon, Vector3 center, Vector3 direction, Player driver,
        bool compact, Inventory cargo)
    {
        float halfWidth = Width(compact) * 0.5f;
        Vector3 across = Vector3.Cross(Vector3.up, direction);
        // Contacts are looked up 0.4 above the center, and the returned count limits the loop
        // below.
        int numContacts = FarmWagons.FindStripContacts(ref contacts, center + Vector3.up * 0.4f,
            new Vector3(halfWidth, 1.55f, 1.35f), direction, RockLayers);
        Seen.Clear();
        for (int i = 0; i < numContacts; i++)
        {
            Collider collider = contacts[i];
            ItemDrop item = collider.GetComponentInParent<ItemDrop>();
            // Seen.Add comes before the lane test, so each object is judged only by the first of
            // its colliders that reaches this point. Quest items and drops already claimed by
            // cargo are skipped.
            if (item && IsRakeMaterial(Utils.GetPrefabName(item.gameObject)) && Seen.Add(item)
                && InLane(item.transform.position, center, across, halfWidth)
                && !item.m_itemData.m_shared.m_questItem
                && CanClear(item.transform.position, driver.GetPlayerID(), true)
                && item.TryGetComponent(out ZNetView itemView) && itemView.IsValid()
                && !FarmCrops.HasCargoClaim(itemView))
                FarmCrops.CollectDrop(item, itemView, cargo, false);
            Pickable stone = collider.GetComponentInParent<Pickable>();
            // Only pickables that are unpicked, pickable and enabled are sent the lift packet. The
            // owner checks all of these again when it arrives.
            if (IsLooseStone(stone) && !stone.GetPicked() && stone.CanBePicked()
                && stone.GetEnabled == 1 && Seen.Add(stone)
                && InLane(stone.transform.position, center, across, halfWidth)
                && CanClear(stone.transform.position, driver.GetPlayerID(), true)
                && stone.TryGetComponent(out ZNetView stoneView) && stoneView.IsValid())
                stoneView.InvokeRPC(LiftStoneRpc, wagon, driver.GetZDOID());
            // Trigger colliders still count for items and pickables above, but never for rocks.
            if (collider.isTrigger) continue;
            Destructible rock = collider.GetComponentInParent<Destructible>();
            if (!rock || !IsSmallRock(rock, collider) || !Seen.Add(rock)) continue;
            // Rocks are judged at the center of the collider that was hit, not at their root
            // position.
            Vector3 rockPoint = collider.bounds.center;
            if (!InLane(rockPoint, center, across, halfWidth)
                || !CanClear(rockPoint, driver.GetPlayerID())) continue;
            ZNetView rockView = RockView(rock);
            if (rockView != null && rockView.IsValid())
                rockView.InvokeRPC(BreakRockRpc, wagon, driver.GetZDOID(), direction);
        }
    }

    /// <summary>
    /// Measures distance sideways from the center line only. For example, with half-width 2.65 a
    /// point 2.7 to the side is out, however far ahead it lies.
    /// </summary>
    private static bool InLane(Vector3 point, Vector3 center, Vector3 across, float halfWidth)
        => Mathf.Abs(Vector3.Dot(point - center, across)) <= halfWidth;

    /// <summary>
    /// Checks against the ground height at the point. Loose items may lie down to 0.75 below water
    /// level, while rocks need ground 0.15 above it. The biome and ward checks then use that ground
    /// point, with 0.6 of extra ward radius.
    /// </summary>
    private static bool CanClear(Vector3 position, long player, bool loose = false)
    {
        Heightmap map = Heightmap.FindHeightmap(position);
        if (map == null || !Heightmap.GetHeight(position, out float height)
            || height < ZoneSystem.instance.m_waterLevel + (loose ? -0.75f : 0.15f)) return false;
        position.y = height;
        return FarmSoil.IsFarmBiome(map.GetBiome(position))
            && FarmSoil.AllowsTerrainWork(position, player, 0.6f);
    }

    private static bool IsRakeMaterial(string name) => name is "Stone" or "Flint";

    private static bool IsLooseStone(Pickable stone)
        => stone != null && IsRakeMaterial(stone.m_itemPrefab?.name)
            && Utils.GetPrefabName(stone.gameObject) is "Pickable_Stone" or "Pickable_Flint";

    /// <summary>
    /// Checks on the owner's side that the sender really drives the object, that it lies within 10
    /// m, and that a deployed stone-rake wagon is working there.
    /// </summary>
    private static bool CanOperate(long sender, ZDOID wagon, ZDO driver, Vector3 position,
        bool loose)
    {
        if (driver == null || driver.GetOwner() != sender
            || driver.GetPrefab() != "Player".GetStableHashCode()
            || (driver.GetPosition() - position).sqrMagnitude > 10f * 10f
            || !FarmWagons.VerifyWorkingWagon(sender, wagon, FarmImplement.StoneRake, position)
            || !ZDOMan.instance.GetZDO(wagon).GetBool(FarmWagons.DeployedKey)) return false;
        return CanClear(position, driver.GetLong(ZDOVars.s_playerID), loose);
    }

    private static void RegisterLooseStone(Pickable __instance, ZNetView ___m_nview)
    {
        if (!IsLooseStone(__instance) || ___m_nview == null || !___m_nview.IsValid()) return;
        // The packet carries the wagon and the driver's character id. The sender id comes from the
        // network layer.
        ___m_nview.Register<ZDOID, ZDOID>(LiftStoneRpc, (sender, wagon, character) =>
        {
            Vector3 point = __instance.transform.position;
            ZDO driver = ZDOMan.instance.GetZDO(character);
            if (!___m_nview.IsOwner() || __instance.GetPicked() || !__instance.CanBePicked()
                || __instance.GetEnabled != 1
                || !CanOperate(sender, wagon, driver, point, true)) return;
            Vector3 offset = (__instance.m_spawnOffsetLocalTransform ? __instance.transform.up : Vector3.up)
                * __instance.m_spawnOffset;
            // Unless scaling is turned off, the amount is the scaled drop count but never less
            // than m_minAmountScaled.
            int amount = __instance.m_dontScale ? __instance.m_amount
                : Mathf.Max(__instance.m_minAmountScaled,
                    Game.instance.ScaleDrops(__instance.m_itemPrefab, __instance.m_amount));
            __instance.m_pickEffector.Create(__instance.m_pickEffectAtSpawnPoint ? point + offset : point);
            ___m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
            // The main item and any extra drops are all tagged with the wagon.
            FarmCrops.SpawnTagged(__instance.m_itemPrefab, amount, point + offset, wagon);
            if (!__instance.m_extraDrops.IsEmpty())
                foreach (ItemDrop.ItemData extra in __instance.m_extraDrops.GetDropListItems())
                    FarmCrops.SpawnTagged(extra.m_dropPrefab, extra.m_stack, point + offset, wagon);
        });
    }

    internal static bool IsSmallRock(Destructible stone, Collider collider)
    {
        // Rocks that turn into larger mineable rocks when destroyed are never counted as small.
        if (!IsRockPrefab(stone) || stone.m_spawnWhenDestroyed?.GetComponent<MineRock5>() != null
            || stone.m_spawnWhenDestroyed?.GetComponent<MineRock>() != null) return false;
        Vector3 size = collider.bounds.size;
        // Collider.bounds is a world-aligned box that grows when the rock is rotated. For mesh
        // colliders the local mesh size times the absolute scale is used instead, so a turned rock
        // is not oversized.
        if (collider is MeshCollider mesh && mesh.sharedMesh != null)
        {
            Vector3 scale = mesh.transform.lossyScale;
            size = Vector3.Scale(mesh.sharedMesh.bounds.size,
                new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        }
        // Small means at most 2.35 tall and at most 3.8 across on each horizontal axis.
        return size.y <= 2.35f && Mathf.Max(size.x, size.z) <= 3.8f;
    }

    private static bool IsRockPrefab(Destructible stone)
    {
        string name = Utils.GetPrefabName(stone.gameObject);
        return name is "Rock_destructible" or "Rock_4" or "Rock_7" or "Rock_7_meadows";
    }

    private static void RegisterRock(Destructible __instance, ZNetView ___m_nview)
    {
        if (___m_nview == null || !___m_nview.IsValid() || !IsRockPrefab(__instance)) return;
        ___m_nview.Register<ZDOID, ZDOID, Vector3>(BreakRockRpc,
            (sender, wagon, character, direction) =>
        {
            // The direction must be close to a unit vector, between 0.95 and 1.05 squared length,
            // because it becomes the hit direction.
            if (!___m_nview.IsOwner() || direction.sqrMagnitude is < 0.95f or > 1.05f) return;
            ZDO driver = ZDOMan.instance.GetZDO(character);
            foreach (Collider collider in __instance.GetComponentsInChildren<Collider>())
            {
                Vector3 point = collider.bounds.center;
                if (!collider.enabled || collider.isTrigger || !IsSmallRock(__instance, collider)
                    || !CanOperate(sender, wagon, driver, point, false)) continue;
                // One pickaxe hit of 240 at tool tier 2 lands on the first eligible collider, and
                // the return below ends the handler, so at most one hit is made per packet.
                var hit = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_pickaxe = 240f },
                    m_point = collider.bounds.ClosestPoint(driver.GetPosition()), m_dir = direction,
                    m_hitCollider = collider, m_toolTier = 2, m_hitType = HitData.HitType.EnemyHit,
                    m_skill = Skills.SkillType.Pickaxes, m_attacker = character,
                };
                // The previous value is restored in finally, so an exception or a nested hit
                // cannot leave drops tagged to the wrong wagon.
                ZDOID previousWagon = dropWagon;
                dropWagon = wagon;
                try { damage(__instance, sender, hit); }
                finally { dropWagon = previousWagon; }
                return;
            }
        });
    }

    /// <summary>
    /// Runs for every ItemDrop that wakes, but only tags while a rake hit is in progress.
    /// </summary>
    private static void TagRockDrop(ZNetView ___m_nview)
    {
        if (!dropWagon.IsNone())
            FarmCrops.TagCargo(___m_nview, dropWagon);
    }
}
