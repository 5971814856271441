// Stand-in for the game's generated world: a small fixed map to stand, farm and fish on.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The world (water level 30, all heights absolute):
/// - Nine 64 m heightmap tiles (m_width 64, m_scale 1) centred on x, z in {-64, 0, 64}: x and z from -96 to 96.
/// - Biome by x only: Meadows for x &lt; 0, Black Forest for x &gt;= 0.
/// - Across z a channel runs along x. Ground: 33 (dry land, with a gentle ripple of up to 0.3 m
///   for z &lt; 20) up to z 16; the bank slopes to 30 at z 26; the shallow strip z 26..30 sinks to
///   29.6 (0 to 0.4 m deep); it drops to 26 (4 m deep) at z 36, stays there to z 42, rises to 30
///   at z 50 and to the far bank's 33 at z 58 and beyond.
/// - Water volumes: the channel's (z 30..50) reaches from 20 to 1.5 m above the surface; the shore
///   strip's (z 26..30) stops 0.4 m under the surface, so a float point at or above the water
///   finds no water there while a probe 0.45 m under the surface does.
/// - Zones come up with ZoneSystem.Start: one spawn system per tile, spawning each stock fish
///   prefab (cap 3, groups of 1..2) where the water is at least 1 m deep.
/// </summary>
public sealed partial class StockGame
{
    const float WaterLevel = 30f;
    static readonly float[] ProfileZ = { 16f, 26f, 30f, 36f, 42f, 50f, 58f };
    static readonly float[] ProfileY = { 33f, 30f, 29.6f, 26f, 26f, 30f, 33f };
    Transform world;

    public static float GroundHeight(float x, float z)
    {
        float ripple = 0.3f * Mathf.Sin(x * 0.3f) * Mathf.Sin(z * 0.3f) * Mathf.Clamp01((20f - z) / 6f);
        for (int i = 0; i < ProfileZ.Length; i++)
            if (z <= ProfileZ[i])
                return ripple + (i == 0 ? ProfileY[0] : Mathf.Lerp(ProfileY[i - 1], ProfileY[i], (z - ProfileZ[i - 1]) / (ProfileZ[i] - ProfileZ[i - 1])));
        return ProfileY[^1];
    }

    public static Heightmap.Biome BiomeAt(float x, float z) => x < 0f ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;

    void BuildWorld()
    {
        world = new GameObject("World").transform;
        for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
            {
                GameObject tile = new($"Heightmap {i},{j}");
                tile.transform.SetParent(world, false);
                tile.transform.position = new Vector3(i * 64f, 0f, j * 64f);
                tile.AddComponent<Heightmap>();
            }
        AddWater("Channel water", 40f, 20f, WaterLevel + 1.5f, 20f);
        AddWater("Shore water", 28f, 20f, WaterLevel - 0.4f, 4f);

        zoneSystem.m_waterLevel = WaterLevel;
        GameObject templates = new("World templates");
        templates.transform.SetParent(world, false);
        templates.SetActive(false);
        SpawnSystemList fishList = new GameObject("_FishSpawns").AddComponent<SpawnSystemList>();
        fishList.transform.SetParent(templates.transform, false);
        foreach (GameObject prefab in scene.m_prefabs)
            if (prefab != null && prefab.GetComponent<Fish>() != null)
                fishList.m_spawners.Add(new SpawnSystem.SpawnData
                {
                    m_prefab = prefab, m_maxSpawned = 3, m_groupSizeMin = 1, m_groupSizeMax = 2, m_maxAltitude = -1f,
                });
        GameObject zoneCtrl = new("_ZoneCtrl");
        zoneCtrl.transform.SetParent(templates.transform, false);
        zoneCtrl.AddComponent<SpawnSystem>().m_spawnLists = new List<SpawnSystemList> { fishList };
        zoneSystem.m_zoneCtrlPrefab = zoneCtrl;
        net.gameObject.AddComponent<Game>();
    }

    void AddWater(string name, float centerZ, float bottom, float top, float width)
    {
        GameObject water = new(name) { layer = LayerMask.NameToLayer("WaterVolume") };
        water.transform.SetParent(world, false);
        water.transform.position = new Vector3(0f, WaterLevel, centerZ);
        BoxCollider box = water.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, (bottom + top) * 0.5f - WaterLevel, 0f);
        box.size = new Vector3(192f, top - bottom, width);
        water.AddComponent<WaterVolume>();
    }
}
