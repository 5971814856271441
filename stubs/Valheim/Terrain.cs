// Stand-in for the game's world: zones, heightmaps, terrain edits and protected places, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates the game's terrain world for tests. Heightmaps register themselves in a static list and
/// answer height, biome and paint queries from StockGame's ground plus the per-vertex deltas of
/// their TerrainComp. On Awake, a TerrainOp applies itself to every heightmap its radius overlaps,
/// creating each compiler on first use. The compiler edits its arrays and saves them to its ZDO as
/// a base64 package, and heights are then read live from those arrays. Locations, wards and shields
/// keep static lists that the placement checks scan.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public float m_min, m_max = 10f;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius, m_minAltitude = -1000f, m_maxTilt = 90f, m_scaleMin = 1f, m_scaleMax = 1f;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new();
    /// <summary>Woken once per heightmap tile when the zones come up (it carries the spawn system).</summary>
    public GameObject m_zoneCtrlPrefab;

    public void Awake() => instance = this;
    public void Start()
    {
        if (m_zoneCtrlPrefab == null) return;
        foreach (Heightmap map in Heightmap.s_heightmaps.ToArray())
            Instantiate(m_zoneCtrlPrefab, map.transform.position, Quaternion.identity, transform);
    }
    public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);
}

/// <summary>A square terrain tile of m_width x m_width cells of m_scale metres centred on its
/// object; vertex (x, y) lies at position + ((x - m_width/2), 0, (y - m_width/2)) * m_scale and its
/// index in the compiler's arrays is y * (m_width + 1) + x. Ground comes from
/// StockGame.GroundHeight plus the compiler's deltas.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { Meadows = 1, Mountain = 4, BlackForest = 8, AshLands = 32, DeepNorth = 64 }

    public static readonly List<Heightmap> s_heightmaps = new();
    public static Color m_paintMaskDirt = new(1f, 0f, 0f, 1f);
    public static Color m_paintMaskCultivated = new(0f, 1f, 0f, 1f);
    public static Color m_paintMaskPaved = new(0f, 0f, 1f, 1f);
    public static Color m_paintMaskNothing = new(0f, 0f, 0f, 1f);
    public int m_width = 64;
    public float m_scale = 1f;
    [NonSerialized] public TerrainComp m_terrainCompiler;

    public void Awake()
    {
        s_heightmaps.Add(this);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        TerrainCollider collider = gameObject.AddComponent<TerrainCollider>();
        float size = m_width * m_scale;
        collider.area = new Bounds(transform.position, new Vector3(size, 2000f, size));
        collider.heightAt = (x, z) => GetWorldHeight(new Vector3(x, 0f, z), out float height) ? height : float.NaN;
    }
    public void OnDestroy() => s_heightmaps.Remove(this);

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 center = transform.position;
        return Mathf.Abs(point.x - center.x) <= half && Mathf.Abs(point.z - center.z) <= half;
    }
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(map => map.IsPointInside(point));
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map.IsPointInside(point, radius)) heightmaps.Add(map);
    }
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        Heightmap map = FindHeightmap(worldPos);
        return map != null && map.GetWorldHeight(worldPos, out height);
    }

    /// <summary>Ground plus the compiler's height deltas, bilinear between vertices; false off the tile.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = StockGame.GroundHeight(worldPos.x, worldPos.z);
        float fx = (worldPos.x - transform.position.x) / m_scale + m_width * 0.5f;
        float fy = (worldPos.z - transform.position.z) / m_scale + m_width * 0.5f;
        if (fx < 0f || fy < 0f || fx > m_width || fy > m_width) return false;
        if (m_terrainCompiler == null) return true;
        int x = Mathf.Min((int)fx, m_width - 1), y = Mathf.Min((int)fy, m_width - 1);
        float tx = fx - x, ty = fy - y;
        height += Mathf.Lerp(Mathf.Lerp(Delta(x, y), Delta(x + 1, y), tx), Mathf.Lerp(Delta(x, y + 1), Delta(x + 1, y + 1), tx), ty);
        return true;
    }
    float Delta(int x, int y) => m_terrainCompiler.GetDelta(y * (m_width + 1) + x);

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f) => StockGame.BiomeAt(point.x, point.z);

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        x = Mathf.Clamp(Mathf.RoundToInt((worldPos.x - transform.position.x) / m_scale) + m_width / 2, 0, m_width);
        y = Mathf.Clamp(Mathf.RoundToInt((worldPos.z - transform.position.z) / m_scale) + m_width / 2, 0, m_width);
    }
    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y) => WorldToVertex(worldPos, out x, out y);
    public Vector3 VertexMaskToWorld(int x, int y) => transform.position + new Vector3(x - m_width / 2, 0f, y - m_width / 2) * m_scale;

    public Color GetPaintMask(int x, int y) =>
        m_terrainCompiler != null ? m_terrainCompiler.m_paintMask[y * (m_width + 1) + x] : m_paintMaskNothing;
    public bool IsCultivated(Vector3 worldPos)
    {
        WorldToVertexMask(worldPos, out int x, out int y);
        return GetPaintMask(x, y).g > 0.5f;
    }
    /// <summary>Ashlands ground whose paint alpha is under lavaValue is lava (this world has no Ashlands).</summary>
    public bool IsLava(Vector3 worldPos, float lavaValue = 0.6f)
    {
        WorldToVertexMask(worldPos, out int x, out int y);
        return GetBiome(worldPos) == Biome.AshLands && GetPaintMask(x, y).a < lavaValue;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler != null) return m_terrainCompiler;
        GameObject compiler = new("_TerrainCompiler");
        compiler.transform.position = transform.position;
        compiler.AddComponent<ZNetView>();
        compiler.AddComponent<TerrainComp>();
        return m_terrainCompiler;
    }
    /// <summary>Heights and paint are read live from the compiler, so there is nothing to rebuild.</summary>
    public void Poke(int frames, bool delayed) { }
}

/// <summary>The terrain edits of one heightmap, one entry per vertex.</summary>
public class TerrainComp : MonoBehaviour
{
    public ZNetView m_nview;
    public Heightmap m_hmap;
    public int m_width;
    public int m_operations;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;
    public bool[] m_modifiedHeight;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;
    public bool[] m_modifiedPaint;
    public Color[] m_paintMask;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        m_hmap.m_terrainCompiler = this;
        m_width = m_hmap.m_width;
        int count = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[count];
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedPaint = new bool[count];
        m_paintMask = new Color[count];
        Array.Fill(m_paintMask, Heightmap.m_paintMaskNothing);
    }
    public bool IsOwner() => m_nview.Owned();
    public float GetDelta(int index) => m_modifiedHeight[index] ? m_levelDelta[index] + m_smoothDelta[index] : 0f;

    /// <summary>Levels, raises and paints the vertices within the operation's radii.</summary>
    public void ApplyOperation(TerrainOp modifier)
    {
        TerrainOp.Settings settings = modifier.m_settings;
        Vector3 center = modifier.transform.position;
        for (int i = 0; i < m_paintMask.Length; i++)
        {
            Vector3 vertex = m_hmap.VertexMaskToWorld(i % (m_width + 1), i / (m_width + 1));
            float distance = Utils.DistanceXZ(center, vertex);
            if (settings.m_level && distance <= settings.m_levelRadius && m_hmap.GetWorldHeight(vertex, out float height))
            {
                m_levelDelta[i] += center.y - height;
                m_modifiedHeight[i] = true;
            }
            if (settings.m_raise && distance <= settings.m_raiseRadius)
            {
                m_levelDelta[i] += settings.m_raiseDelta;
                m_modifiedHeight[i] = true;
            }
            if (settings.m_paintCleared && distance <= settings.m_paintRadius)
            {
                m_paintMask[i] = settings.m_paintType switch
                {
                    TerrainModifier.PaintType.Dirt => Heightmap.m_paintMaskDirt,
                    TerrainModifier.PaintType.Cultivate => Heightmap.m_paintMaskCultivated,
                    _ => Heightmap.m_paintMaskPaved,
                };
                m_modifiedPaint[i] = true;
            }
        }
        m_operations++;
        m_lastOpPoint = center;
        m_lastOpRadius = settings.Radius;
        Save(false);
        m_hmap.Poke(1, false);
    }

    /// <summary>Writes the edited vertices into the record as a package.</summary>
    public void Save(bool delayed)
    {
        if (!IsOwner()) return;
        ZPackage package = new();
        package.Write(m_operations);
        package.Write(m_lastOpPoint);
        package.Write(m_lastOpRadius);
        for (int i = 0; i < m_paintMask.Length; i++)
        {
            package.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { package.Write(m_levelDelta[i]); package.Write(m_smoothDelta[i]); }
            package.Write(m_modifiedPaint[i]);
            if (!m_modifiedPaint[i]) continue;
            Color paint = m_paintMask[i];
            package.Write(paint.r); package.Write(paint.g); package.Write(paint.b); package.Write(paint.a);
        }
        m_nview.GetZDO().Set("TCData", package.GetBase64());
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved }
}

/// <summary>A placed terrain tool stroke: applies itself to the terrain around it, plays its
/// effect and is gone.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f, m_raiseDelta;
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float Radius => Mathf.Max(m_level ? m_levelRadius : 0f, m_raise ? m_raiseRadius : 0f, m_paintCleared ? m_paintRadius : 0f);
    }

    public Settings m_settings = new();
    public EffectList m_onPlacedEffect = new();

    public void Awake()
    {
        List<Heightmap> maps = new();
        Heightmap.FindHeightmap(transform.position, m_settings.Radius, maps);
        foreach (Heightmap map in maps) map.GetAndCreateTerrainCompiler()?.ApplyOperation(this);
        m_onPlacedEffect.Create(transform.position, Quaternion.identity);
        Destroy(gameObject);
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public void Awake() => instance = this;
    /// <summary>No grass is drawn here, so there is none to clear.</summary>
    public void ResetGrass(Vector3 center, float radius) { }
}

public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new();
    public float m_exteriorRadius = 20f;

    public void Awake() => s_allLocations.Add(this);
    public void OnDestroy() => s_allLocations.Remove(this);
    /// <summary>
    /// Every location counts as no-build in this stub, unlike the game, which only counts locations
    /// marked as no-build.
    /// </summary>
    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_allLocations.Exists(location => Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius);
}

/// <summary>A ward: while enabled, only its creator and the players it permits may work inside its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new();
    public float m_radius = 10f;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }
    public void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_nview.Valid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    public void AddPermitted(long playerID)
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_permitted);
        zdo.Set("pu_id" + count, playerID);
        zdo.Set(ZDOVars.s_permitted, count + 1);
    }
    public bool IsPermitted(long playerID)
    {
        ZDO zdo = m_nview.GetZDO();
        for (int i = zdo.GetInt(ZDOVars.s_permitted) - 1; i >= 0; i--)
            if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }
    /// <summary>
    /// flash is ignored in this stub, whereas the game flashes the shield of a ward that refuses
    /// access.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true)
    {
        long player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
            if (area != null && area.IsEnabled() && Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius &&
                area.GetComponent<Piece>()?.GetCreator() != player && !area.IsPermitted(player)) return false;
        return true;
    }
}

public class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> m_instances = new();
    public float m_radius = 10f;

    public void Awake() => m_instances.Add(this);
    public void OnDestroy() => m_instances.Remove(this);
    public static bool IsInsideShield(Vector3 point) =>
        m_instances.Exists(shield => shield.isActiveAndEnabled && Vector3.Distance(shield.transform.position, point) < shield.m_radius);
}
