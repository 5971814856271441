/*
 * Exercises the mod's crops, forage seeding, cooking station and food effects against the running
 * test world. Forage seeding is predicted with a copy of the mod's position hash: Spot walks a
 * line until the hash gives the wanted outcome, and Attempt reproduces the ring of spots the mod
 * tries around a forage object. Tests place prefabs through World, advance time with FrameDriver
 * and read results back from ZNetScene's instances, item drops, heightmap paint and ZDO flags.
 * Placed objects and shared state, such as the player's foods or the zone system's prefab, are
 * removed or restored in finally blocks so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AlriRio.Tests;

/// <summary>Crops, cooking and food (C1–C5), in the region z -96..-55, x -90..25.</summary>
public class CropTests
{
    const string Crop = "solrenia_crop_";
    /// <summary>
    /// Hash of the ZDO bool that marks a forage object whose wild patch has been seeded; Flagged
    /// reads it.
    /// </summary>
    static readonly int PatchFlag = "gunnr_wild_crop_patch".GetStableHashCode();

    // The forage pattern of EarlyCrops.RegisterLocalSeedPatch.
    static int Pattern(Vector3 p) => Mathf.RoundToInt(p.x * 7.13f) ^ Mathf.RoundToInt(p.z * 21.39f);

    /// <summary>
    /// Walks from (x, z) in steps of (dx, dz), one metre east by default, and returns the first
    /// ground point whose pattern passes ok; the loop has no other exit, so some point along the
    /// line must pass.
    /// </summary>
    static Vector3 Spot(float x, float z, Func<int, bool> ok, float dx = 1f, float dz = 0f)
    {
        for (; ; x += dx, z += dz)
            if (ok(Pattern(World.Ground(x, z)))) return World.Ground(x, z);
    }

    /// <summary>
    /// Reproduces the spot the mod tries on a given attempt: (Pattern &amp; 255) + 45·attempt
    /// degrees around the centre, 2.3 m out on even attempts and 3.3 m on odd ones. For pattern 10,
    /// attempt 1 lies 3.3 m out at 55°, an x offset of 3.3·sin 55° ≈ 2.7.
    /// </summary>
    static Vector3 Attempt(Vector3 center, int attempt) =>
        center + Quaternion.Euler(0f, (Pattern(center) & 255) + 45f * attempt, 0f) * Vector3.forward * (2.3f + attempt % 2);

    /// <summary>
    /// Live objects of the given prefab whose horizontal distance from the point is under radius,
    /// so height differences are ignored.
    /// </summary>
    static List<GameObject> Near(string prefab, Vector3 at, float radius) =>
        ZNetScene.m_instances.Values.Where(view => view && Utils.GetPrefabName(view.gameObject) == prefab &&
            Utils.DistanceXZ(view.transform.position, at) < radius).Select(view => view.gameObject).ToList();

    static void Cultivate(Vector3 at) => UnityEngine.Object.Instantiate(
        ObjectDB.instance.m_terrainOps.Find(op => op.name == "cultivate").gameObject, at, Quaternion.identity);

    /// <summary>
    /// Destroys every networked object except players within radius of the point, which removes a
    /// test's placements and the crops they seeded.
    /// </summary>
    static void Clear(Vector3 at, float radius = 5f)
    {
        foreach (ZNetView view in ZNetScene.m_instances.Values.ToArray())
            if (view && view.GetComponent<Player>() == null && Utils.DistanceXZ(view.transform.position, at) < radius)
                ZNetScene.instance.Destroy(view.gameObject);
    }

    /// <summary>
    /// Sums the stack sizes of the item's drops lying within 2 m horizontally, so several drops of
    /// one item add up.
    /// </summary>
    static int Dropped(string item, Vector3 at) => ItemDrop.s_instances
        .Where(drop => drop && Utils.GetPrefabName(drop.gameObject) == item && Utils.DistanceXZ(drop.transform.position, at) < 2f)
        .Sum(drop => drop.m_itemData.m_stack);

    static bool Flagged(GameObject forage) => forage.GetComponent<ZNetView>().GetZDO().GetBool(PatchFlag);

    [Fact]
    public void C1_ZoneSystemFindsTheWildPatchesOnce()
    {
        ZoneSystem zones = World.Game.zoneSystem;
        GameObject zoneCtrl = zones.m_zoneCtrlPrefab;
        zones.m_zoneCtrlPrefab = null; // a second start brings up no second set of zones
        try
        {
            // Start runs twice, so the assertions below show each wild crop is added once, not
            // once per start.
            AccessTools.Method(typeof(ZoneSystem), "Start").Invoke(zones, null);
            AccessTools.Method(typeof(ZoneSystem), "Start").Invoke(zones, null);
        }
        finally { zones.m_zoneCtrlPrefab = zoneCtrl; }
        // Each wild crop must appear exactly once in the vegetation list with its own biome: three
        // in Meadows, two in the Black Forest.
        foreach ((string crop, Heightmap.Biome biome) in new[] { ("oats", Heightmap.Biome.Meadows), ("radish", Heightmap.Biome.Meadows),
            ("cabbage", Heightmap.Biome.Meadows), ("peas", Heightmap.Biome.BlackForest), ("leek", Heightmap.Biome.BlackForest) })
        {
            GameObject wild = World.Prefab(Crop + crop + "_wild");
            Assert.NotNull(wild);
            Assert.Equal(biome, Assert.Single(zones.m_vegetation, entry => entry.m_prefab == wild).m_biome);
        }
    }

    [Fact]
    public void C2_ForageSeedsOneWildCropNearby()
    {
        // pass has pattern & 3 == 0 and its dandelion seeds oats, while fail's nonzero low bits
        // leave its raspberry bush barren.
        Vector3 pass = Spot(-85f, -80f, pattern => (pattern & 3) == 0), fail = Spot(-85f, -65f, pattern => (pattern & 3) != 0);
        Cultivate(Attempt(pass, 0)); // the first spot of the ring is tilled: the crop goes to the next free one
        try
        {
            GameObject forage = World.Place("Pickable_Dandelion", pass), barren = World.Place("RaspberryBush", fail);
            // Nothing has seeded 0.4 s after placement, and another 0.1 s brings exactly one wild
            // oat plant.
            FrameDriver.Run(0.4f);
            Assert.Empty(Near(Crop + "oats_wild", pass, 4f));
            FrameDriver.Run(0.1f);
            Vector3 at = Assert.Single(Near(Crop + "oats_wild", pass, 4f)).transform.position;
            float distance = Utils.DistanceXZ(pass, at);
            // The plant lies on the attempt ring, 2.3 or 3.3 m from the forage, and not on the
            // tilled first spot, as the asserts below check.
            Assert.True(Mathf.Abs(distance - 2.3f) < 0.01f || Mathf.Abs(distance - 3.3f) < 0.01f, distance.ToString());
            Heightmap map = Heightmap.FindHeightmap(at);
            Assert.Equal(Heightmap.Biome.Meadows, map.GetBiome(at));
            Assert.False(map.IsCultivated(at));
            Assert.True(map.IsCultivated(Attempt(pass, 0)));
            Assert.True(Flagged(forage));

            forage.GetComponent<Pickable>().Awake(); // it wakes again on the same record
            // The second wake on the same flagged record adds no second patch, even after a full
            // second.
            FrameDriver.Run(1f);
            Assert.Single(Near(Crop + "oats_wild", pass, 4f));
            Assert.Empty(Near(Crop + "radish_wild", fail, 4f));
            Assert.False(Flagged(barren));
        }
        finally { Clear(pass); Clear(fail); }
    }

    [Fact]
    public void C2_PeasSeedAtHalfTheSpotsAndEachCropOnlyInItsBiome()
    {
        // Pattern & 3 == 2 passes the Peas mask (1) and fails the others' (3).
        Vector3 peas = Spot(6f, -90f, pattern => (pattern & 3) == 2), leek = Spot(14f, -90f, pattern => (pattern & 3) == 2);
        // This dandelion stands on the Black Forest side, like the peas spot, so its Meadows oats
        // must not seed there.
        Vector3 misplaced = Spot(6f, -80f, pattern => (pattern & 3) == 0);
        // A Meadows forage beside the border whose first spot lies in the Black Forest.
        Vector3 border = Spot(-1f, -84f, pattern => (pattern & 3) == 0 && Mathf.Sin((pattern & 255) * Mathf.Deg2Rad) > 0.5f, 0f, 1f);
        try
        {
            World.Place("BlueberryBush", peas);
            World.Place("Pickable_Thistle", leek);
            World.Place("Pickable_Dandelion", misplaced);
            World.Place("Pickable_Dandelion", border);
            FrameDriver.Run(0.5f);
            Assert.Single(Near(Crop + "peas_wild", peas, 4f));
            // A pattern ending in 2 fails the leek mask of 3, so the thistle grows no leek.
            Assert.Empty(Near(Crop + "leek_wild", leek, 4f));
            Assert.Empty(Near(Crop + "oats_wild", misplaced, 4f));
            // With x fixed at -1, sin > 0.5 puts attempt 0 more than 2.3 × 0.5 = 1.15 m east, at x
            // > 0.15 in the Black Forest; the oats must land on a later spot at x < 0.
            Assert.True(Attempt(border, 0).x >= 0f);
            Assert.True(Assert.Single(Near(Crop + "oats_wild", border, 4f)).transform.position.x < 0f);
        }
        finally { Clear(peas); Clear(leek); Clear(misplaced); Clear(border); }
    }

    [Fact]
    public void C2_OnlyItsOwnerSeedsAndOneSpotNeverSeedsTwice()
    {
        // lent is given to another owner before it can seed, and twice is a single forage woken
        // twice.
        Vector3 lent = Spot(-60f, -88f, pattern => (pattern & 3) == 0), twice = Spot(-60f, -75f, pattern => (pattern & 3) == 0);
        try
        {
            GameObject forage = World.Place("Pickable_Mushroom", lent);
            ZDO zdo = forage.GetComponent<ZNetView>().GetZDO();
            zdo.SetOwner(2L); // another peer took it over while it waited
            GameObject doubled = World.Place("Pickable_Mushroom", twice);
            doubled.GetComponent<Pickable>().Awake(); // woken twice before the first patch is down
            FrameDriver.Run(0.5f);
            // A forage whose record belongs to another peer seeds nothing and stays unflagged,
            // while the doubly woken one still yields a single patch.
            Assert.Empty(Near(Crop + "cabbage_wild", lent, 4f));
            Assert.False(Flagged(forage));
            Assert.Single(Near(Crop + "cabbage_wild", twice, 4f));

            zdo.SetOwner(ZDOMan.GetSessionID());
            forage.GetComponent<Pickable>().Awake(); // unflagged, so its next wake on the owner tries again
            FrameDriver.Run(0.5f);
            Assert.Single(Near(Crop + "cabbage_wild", lent, 4f));
        }
        finally { Clear(lent); Clear(twice); }
    }

    [Fact]
    public void C3_SownSeedlingGrowsIntoTheFieldHarvest()
    {
        Vector3 field = World.Ground(-40f, -70f), wildAt = World.Ground(-30f, -70f);
        Cultivate(field);
        try
        {
            World.Place(Crop + "oats_plant", field);
            // Runs long enough for the sown seedling to be replaced by its harvest object on the
            // same spot.
            FrameDriver.Run(1505f, 0.5f);
            Assert.Empty(Near(Crop + "oats_plant", field, 0.5f));
            GameObject harvest = Assert.Single(Near(Crop + "oats_harvest", field, 0.5f));
            Assert.True(harvest.GetComponent<Pickable>().Interact(World.Player, false, false));
            // The field harvest drops 2 oats and 2 seeds, while the wild plant below drops 2 seeds
            // and no oats.
            Assert.Equal(2, Dropped(Crop + "oats", field));
            Assert.Equal(2, Dropped(Crop + "oats_seed", field));

            Assert.True(World.Place(Crop + "oats_wild", wildAt).GetComponent<Pickable>().Interact(World.Player, false, false));
            Assert.Equal(2, Dropped(Crop + "oats_seed", wildAt));
            Assert.Equal(0, Dropped(Crop + "oats", wildAt));
        }
        finally { Clear(field); Clear(wildAt); }
    }

    [Fact]
    public void C3_SeedlingsGrowOnlyInTheirBiomesOnCultivatedGround()
    {
        Vector3 forest = World.Ground(10f, -62f), meadow = World.Ground(-20f, -62f), wild = World.Ground(-25f, -62f);
        Cultivate(forest);
        Cultivate(meadow);
        try
        {
            World.Place(Crop + "oats_plant", forest); // Meadows crops also grow in the Black Forest
            Plant peas = World.Place(Crop + "peas_plant", meadow).GetComponent<Plant>(); // Black Forest crops do not leave it
            Plant radish = World.Place(Crop + "radish_plant", wild).GetComponent<Plant>(); // untilled ground
            // Only the oats in the forest become a harvest; the peas and radish still exist and
            // report why they stall.
            FrameDriver.Run(1905f, 0.5f);
            Assert.Single(Near(Crop + "oats_harvest", forest, 0.5f));
            Assert.True(peas && radish);
            Assert.Equal(Plant.Status.WrongBiome, peas.m_status);
            Assert.Equal(Plant.Status.NotCultivated, radish.m_status);
            Assert.Empty(Near(Crop + "peas_harvest", meadow, 1f).Concat(Near(Crop + "radish_harvest", wild, 1f)));
        }
        finally { Clear(forest); Clear(meadow); Clear(wild); }
    }

    [Fact]
    public void C4_StonePotCountsNoExtensions()
    {
        Vector3 potAt = World.Ground(-70f, -58f), cauldronAt = World.Ground(-64f, -58f);
        try
        {
            CraftingStation pot = World.Place("solrenia_stone_pot", potAt).GetComponent<CraftingStation>();
            CraftingStation cauldron = World.Place("piece_cauldron", cauldronAt).GetComponent<CraftingStation>();
            // Each station gets one extension: the stone pot ignores it and stays at level 1,
            // while the cauldron counts it and reaches level 2.
            pot.m_attachedExtensions.Add(new GameObject("extension"));
            cauldron.m_attachedExtensions.Add(new GameObject("extension"));
            Assert.Equal(0, pot.GetExtentionCount());
            Assert.Equal(1, pot.GetLevel());
            Assert.Equal(1, cauldron.GetExtentionCount());
            Assert.Equal(2, cauldron.GetLevel());
        }
        finally { Clear(potAt, 2f); Clear(cauldronAt, 2f); }
    }

    /// <summary>
    /// Adds one meal, requires that it is eaten, and takes the added item back out so only its food
    /// effect remains.
    /// </summary>
    static void Eat(Player player, string meal)
    {
        ItemDrop.ItemData item = player.GetInventory().AddItem(World.Prefab(meal), 1);
        Assert.True(player.EatFood(item));
        player.GetInventory().RemoveItem(item, 1);
    }

    /// <summary>
    /// Runs a base cost of 10 through the status effect modifiers for swimming and running stamina;
    /// with no food both stay at 10.
    /// </summary>
    static (float swim, float run) Costs(Character character)
    {
        float swim = 10f, run = 10f;
        character.m_seman.ModifySwimStaminaUsage(10f, ref swim);
        character.m_seman.ModifyRunStaminaDrain(10f, ref run);
        return (swim, run);
    }

    [Fact]
    public void C5_SausagesCutSwimmingAndSprintingStamina()
    {
        Player player = World.Player;
        // Starts from no foods so meals from earlier tests do not change the figures.
        player.m_foods.Clear();
        try
        {
            // The neck sausage cuts swimming stamina to 8.5 (15 % off) and leaves running alone;
            // the deer sausage then cuts running to 9 (10 % off) and leaves swimming at 8.5.
            Eat(player, "solrenia_meal_neck_sausage");
            Assert.Equal((8.5f, 10f), Costs(player));
            Eat(player, "solrenia_meal_deer_sausage");
            Assert.Equal((8.5f, 9f), Costs(player));
        }
        finally { player.m_foods.Clear(); }
    }

    [Fact]
    public void C5_OnlyTheLocalPlayersFoodsWithTimeLeftCount()
    {
        Player player = World.Player;
        Player other = UnityEngine.Object.Instantiate(World.Prefab("Player"), World.Ground(-80f, -90f), Quaternion.identity).GetComponent<Player>();
        player.m_foods.Clear();
        try
        {
            Assert.Equal((10f, 10f), Costs(player));
            // Meals eaten by the other player leave its own costs at 10.
            Eat(other, "solrenia_meal_neck_sausage");
            Eat(other, "solrenia_meal_deer_sausage");
            Assert.Equal((10f, 10f), Costs(other));
            Eat(player, "solrenia_meal_neck_sausage");
            Eat(player, "solrenia_meal_deer_sausage");
            // Zeroing every food's time removes their effect, even for the local player.
            player.m_foods.ForEach(food => food.m_time = 0f);
            Assert.Equal((10f, 10f), Costs(player));
        }
        finally
        {
            player.m_foods.Clear();
            ZNetScene.instance.Destroy(other.gameObject);
        }
    }
}
