/*
 * Lets a wagon driver cultivate or grade terrain, and checks that work on whichever peer owns the
 * terrain. Cultivate and Grade run on the driver's side. They find the heightmaps near the strip
 * and send one packet per heightmap to its terrain compiler. The handlers that RegisterCompiler
 * attaches run only on the compiler's owner. They check again that the driver object belongs to
 * the sender, is close by and is working a checked wagon, and only then change the terrain. Apply
 * must run first, because AllowsTerrainWork and TryGround use the ward list, ward delegates and
 * layer mask it sets.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class FarmSoil
{
    private const string CultivateRpc = "FA_CultivateStrip";
    private const string GradeRpc = "FA_RakeGradeStrip";
    /// <summary>
    /// Shared scratch list, cleared before each search, so Cultivate and Grade must not overlap.
    /// </summary>
    private static readonly List<Heightmap> AffectedMaps = new();
    private static List<PrivateArea> wards;
    private static Func<PrivateArea, bool> wardEnabled;
    private static Func<PrivateArea, long, bool> wardPermits;
    private static int terrainMask;
    /// <summary>
    /// Stays null if ReadCultivator finds no matching op, which is why every use is
    /// null-conditional.
    /// </summary>
    private static EffectList effects;

    internal static void Apply(Harmony harmony)
    {
        terrainMask = LayerMask.GetMask("terrain");
        // The game's own static ward list is read live, so wards added later are still checked.
        wards = (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null);
        wardEnabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(
            AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
        wardPermits = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(
            AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
        harmony.Patch(AccessTools.Method(typeof(TerrainComp), "Awake"),
            postfix: new HarmonyMethod(typeof(FarmSoil), nameof(RegisterCompiler)));
    }

    internal static void ReadCultivator(ObjectDB db)
    {
        // Takes the first cultivate op that does not also level the ground, and keeps its
        // placement effect.
        foreach (TerrainOp op in db.m_terrainOps)
            if (op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate && !op.m_settings.m_level)
            {
                effects = op.m_onPlacedEffect;
                return;
            }
    }

    internal static bool IsFarmBiome(Heightmap.Biome biome)
        => biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest;

    /// <summary>
    /// Casts down from 2.4 above the target over 4.6, so ground from 2.4 above to 2.2 below the
    /// target is found. Slopes whose normal has y below 0.68 are rejected, as is ground less than
    /// 0.15 above water and ground on lava within 0.6.
    /// </summary>
    internal static bool TryGround(Vector3 target, out Vector3 ground, out Heightmap map)
    {
        ground = default;
        map = null;
        if (!Physics.Raycast(target + Vector3.up * 2.4f, Vector3.down, out RaycastHit hit, 4.6f,
            terrainMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.68f
            || hit.point.y < ZoneSystem.instance.m_waterLevel + 0.15f) return false;
        ground = hit.point;
        // Uses the collider's own heightmap and falls back to a position lookup.
        map = hit.collider.GetComponent<Heightmap>() ?? Heightmap.FindHeightmap(ground);
        return map != null && !map.IsLava(ground, 0.6f);
    }

    /// <summary>
    /// The cultivation runs first with no compiler, and only heightmaps where that returns true get
    /// the packet. Width is not sent, so the receiver works it out again.
    /// </summary>
    internal static void Cultivate(ZDOID wagon, Vector3 center, Vector3 heading, Player driver,
        float width)
    {
        var section = new RoadTerrain.Section(center, heading, false, width);
        // One packet is sent to every affected map. The field order must match the reads in
        // ApplyCultivation.
        var packet = new ZPackage();
        packet.Write(wagon);
        packet.Write(driver.GetZDOID());
        packet.Write(center);
        packet.Write(heading);
        AffectedMaps.Clear();
        Heightmap.FindHeightmap(center, section.Radius, AffectedMaps);
        foreach (Heightmap map in AffectedMaps)
            if (RoadTerrain.CultivateFarm(map, null, section, driver.GetPlayerID()))
                map.GetAndCreateTerrainCompiler()?.GetComponent<ZNetView>()?.InvokeRPC(CultivateRpc, packet);
    }

    internal static void Grade(ZDOID wagon, Vector3 center, Vector3 heading, float height,
        Player driver, bool compact)
    {
        var packet = new ZPackage();
        packet.Write(wagon);
        packet.Write(driver.GetZDOID());
        packet.Write(center);
        packet.Write(heading);
        packet.Write(height);
        AffectedMaps.Clear();
        // The search radius is half the rake width plus 1, so maps just past the strip edge are
        // reached too.
        Heightmap.FindHeightmap(center, FarmStoneRake.Width(compact) * 0.5f + 1f, AffectedMaps);
        foreach (Heightmap map in AffectedMaps)
            map.GetAndCreateTerrainCompiler()?.GetComponent<ZNetView>()?.InvokeRPC(GradeRpc, packet);
    }

    private static void RegisterCompiler(TerrainComp __instance, ZNetView ___m_nview, Heightmap ___m_hmap)
    {
        // Handlers are only registered on compilers with a valid view and a heightmap, because
        // both are needed when the packet arrives.
        if (___m_nview == null || !___m_nview.IsValid() || ___m_hmap == null) return;
        ___m_nview.Register<ZPackage>(CultivateRpc, (sender, packet) => ApplyCultivation(__instance, ___m_hmap, sender, packet));
        ___m_nview.Register<ZPackage>(GradeRpc, (sender, packet) => ApplyGrade(__instance, ___m_hmap, sender, packet));
    }

    private static void ApplyCultivation(TerrainComp compiler, Heightmap map, long sender, ZPackage packet)
    {
        // Only the compiler's owner applies changes, so each edit is made once.
        if (!compiler.IsOwner()) return;
        ZDOID wagon = packet.ReadZDOID();
        ZDO driver = ZDOMan.instance.GetZDO(packet.ReadZDOID());
        Vector3 center = packet.ReadVector3();
        // The heading is flattened before its length is checked. For example, (0.6, 0.8, 0)
        // becomes (0.6, 0, 0) with a squared length of 0.36 and is rejected. Only near-horizontal
        // unit vectors pass.
        Vector3 heading = Vector3.ProjectOnPlane(packet.ReadVector3(), Vector3.up);
        if (driver == null || driver.GetOwner() != sender
            || driver.GetPrefab() != "Player".GetStableHashCode()
            || (driver.GetPosition() - center).sqrMagnitude > 12f * 12f) return;
        if (heading.sqrMagnitude is <= 0.96f or >= 1.04f
            || !FarmWagons.VerifyWorkingWagon(sender, wagon, FarmImplement.Plow, center, out bool narrow)
            || !ZDOMan.instance.GetZDO(wagon).GetBool(FarmWagons.DeployedKey)) return;
        // Width is server-derived from the verified wagon, never taken off the wire.
        var section = new RoadTerrain.Section(center, heading.normalized, false,
            (narrow ? FarmWagons.FlintRows : FarmWagons.Rows) * FarmWagons.RowSpacing);
        // The player ID comes from the driver object, not from the packet.
        if (RoadTerrain.CultivateFarm(map, compiler, section, driver.GetLong(ZDOVars.s_playerID)))
            effects?.Create(center, Quaternion.identity);
    }

    private static void ApplyGrade(TerrainComp compiler, Heightmap map, long sender, ZPackage packet)
    {
        if (!compiler.IsOwner()) return;
        ZDOID wagon = packet.ReadZDOID();
        ZDO driver = ZDOMan.instance.GetZDO(packet.ReadZDOID());
        Vector3 center = packet.ReadVector3();
        Vector3 heading = Vector3.ProjectOnPlane(packet.ReadVector3(), Vector3.up);
        float height = packet.ReadSingle();
        // Besides the driver checks, grading needs real ground under the center in a farm biome.
        // The center must be within 0.85 of that ground, and the target height within 2.2 of it.
        if (driver == null || driver.GetOwner() != sender
            || driver.GetPrefab() != "Player".GetStableHashCode()
            || (driver.GetPosition() - center).sqrMagnitude > 12f * 12f
            || heading.sqrMagnitude is <= 0.96f or >= 1.04f
            || !FarmWagons.VerifyGrader(sender, wagon, center, out bool compact)
            || !TryGround(center, out Vector3 ground, out Heightmap liveMap)
            || !IsFarmBiome(liveMap.GetBiome(ground))
            || Mathf.Abs(center.y - ground.y) >= 0.85f
            || Mathf.Abs(height - ground.y) > 2.2f) return;
        if (RoadTerrain.GradeFarm(compiler, map, ground, heading.normalized, FarmStoneRake.Width(compact),
            height, driver.GetLong(ZDOVars.s_playerID)))
            effects?.Create(ground, Quaternion.identity);
    }

    /// <summary>
    /// Any enabled ward closer than its radius plus the extra radius blocks the work, unless the
    /// player created it or is permitted. For example, a ward with radius 32 checked with an extra
    /// radius of 0.6 still covers a point 32.5 m away.
    /// </summary>
    internal static bool AllowsTerrainWork(Vector3 point, long player, float radius = 0f)
    {
        // No-build locations refuse the work whatever wards exist.
        if (Location.IsInsideNoBuildLocation(point)) return false;
        foreach (PrivateArea area in wards)
        {
            if (area == null) continue;
            if (Utils.DistanceXZ(area.transform.position, point) >= area.m_radius + radius
                || !wardEnabled(area)) continue;
            if (area.GetComponent<Piece>()?.GetCreator() == player || wardPermits(area, player)) continue;
            return false;
        }
        return true;
    }
}
