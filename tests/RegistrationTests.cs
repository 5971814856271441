/*
 * Checks what registration leaves behind: the build pieces on the Hammer and Cultivator tables,
 * item stats and icons, the cauldron recipes, and placed wagons. It also checks that waking a new
 * ObjectDB or ZNetScene adds nothing twice, and that the stock prefabs the clones come from keep
 * their own values. Every test reads the one shared world through World.Game. The small helpers
 * turn pieces, costs and food into plain strings, so each expectation is a single readable line.
 * Tests that wake their own ObjectDB or ZNetScene must call Restore, or later tests would read the
 * wrong global instances.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AlriRio.Tests;

/// <summary>A2–A7: what registration leaves on the build tables, in ObjectDB and in the scene.</summary>
public class RegistrationTests
{
    /// <summary>
    /// Every test shares this loaded game, so anything a test places or replaces has to be removed
    /// or put back before the test ends.
    /// </summary>
    static StockGame Game => World.Game;
    /// <summary>
    /// The tool's item prefab carries the build PieceTable in its shared item data, so the Hammer
    /// and the Cultivator each have their own table.
    /// </summary>
    static PieceTable Table(string tool) => Game.objectDB.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
    static ItemDrop.ItemData.SharedData Shared(string item) => Game.objectDB.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;
    /// <summary>
    /// Requirements are joined in array order, so the expected strings also fix the order of the
    /// costs, e.g. "5 Wood, 2 Flint, 1 LeatherScraps".
    /// </summary>
    static string Costs(Piece.Requirement[] cost) => string.Join(", ", cost.Select(c => $"{c.m_amount} {c.m_resItem.name}"));
    /// <summary>
    /// The fields are joined as health/stamina/eitr/burn time, e.g. "6/19/0/600". Floats print as
    /// they are, so a value of 37.5 shows as "37.5".
    /// </summary>
    static string Food(string item) { var s = Shared(item); return $"{s.m_food}/{s.m_foodStamina}/{s.m_foodEitr}/{s.m_foodBurnTime}"; }
    /// <summary>
    /// Assert.Single fails on no match and on two matches, so a recipe registered twice fails here.
    /// </summary>
    static Recipe RecipeOf(string item) => Assert.Single(Game.objectDB.m_recipes, r => r.m_item.name == item);

    /// <summary>The piece on the table under its name, the one the scene finds; "name at station: costs".</summary>
    static Piece OnTable(string tool, string id)
    {
        // Single fails if the piece is missing or sits on the table twice. Same then requires the
        // scene's prefab under that name to be the very object on the table.
        GameObject prefab = Assert.Single(Table(tool).m_pieces, p => p.name == id);
        Assert.Same(prefab, World.Prefab(id));
        return prefab.GetComponent<Piece>();
    }
    /// <summary>
    /// Unity's bool conversion on the station gives "-" when a piece has none, as for the
    /// seedlings: "Oats (Misc) at -: 1 solrenia_crop_oats_seed".
    /// </summary>
    static string Listing(Piece piece) =>
        $"{piece.m_name} ({piece.m_category}) at {(piece.m_craftingStation ? piece.m_craftingStation.name : "-")}: {Costs(piece.m_resources)}";

    /// <summary>
    /// The component is added while its GameObject is inactive, so Unity defers Awake until
    /// SetActive(true). That way Awake sees the lists that fill assigned.
    /// </summary>
    static T Wake<T>(Action<T> fill) where T : Component
    {
        GameObject go = new(typeof(T).Name);
        go.SetActive(false);
        T made = go.AddComponent<T>();
        fill(made);
        go.SetActive(true);
        return made;
    }
    /// <summary>
    /// Stock prefabs are children of Game.prefabs, and registered clones hang elsewhere, so this
    /// filter gives the lists a game starts with.
    /// </summary>
    static bool IsStock(GameObject prefab) => prefab.transform.parent == Game.prefabs;
    /// <summary>
    /// Only stock items go in, so whatever the new ObjectDB holds beyond them was added by
    /// registration during its Awake.
    /// </summary>
    static ObjectDB FreshDB() => Wake<ObjectDB>(db => { db.m_items = Game.objectDB.m_items.Where(IsStock).ToList(); db.m_terrainOps = Game.objectDB.m_terrainOps.ToList(); });
    static ZNetScene FreshScene() => Wake<ZNetScene>(s => s.m_prefabs = Game.scene.m_prefabs.Where(IsStock).ToList());
    /// <summary>
    /// The global instances are pointed back at the shared game's ObjectDB and scene first, then
    /// the made objects are destroyed. Called with no arguments, it only resets the instances.
    /// </summary>
    static void Restore(params Component[] made)
    {
        ObjectDB.instance = Game.objectDB;
        ZNetScene.instance = Game.scene;
        foreach (Component c in made) UnityEngine.Object.Destroy(c.gameObject);
    }

    [Fact]
    public void A2_FishingPiecesOnTheHammerAtTheWorkbench()
    {
        // Each tuple is the id suffix, the display name and the expected costs. All five are
        // expected in Crafting at the workbench.
        foreach (var (id, name, costs) in new[]
        {
            ("trotline_stake", "Trotline Stake", "5 Wood, 2 Flint, 1 LeatherScraps"), ("canoe", "Fishing Canoe", "22 Wood, 4 Flint, 8 LeatherScraps, 4 Resin"),
            ("bank_rod", "Bank Rod", "6 Wood, 1 Flint, 2 LeatherScraps, 1 Feathers"), ("coastline_rod", "Coastline Rod", "6 Wood, 1 Flint, 2 LeatherScraps, 1 Feathers"),
            ("bronze_bank_rod", "Bronze Bank Rod", "8 RoundLog, 2 Bronze, 2 DeerHide, 1 Feathers"),
        })
            Assert.Equal($"{name} (Crafting) at piece_workbench: {costs}", Listing(OnTable("Hammer", "solrenia_fishing_" + id)));
    }

    [Fact]
    public void A3_TenFarmWagonsOnTheHammer()
    {
        // Flint at the workbench (Wood, Flint, LeatherScraps), bronze and iron at the forge (Wood, metal, nails).
        var designs = new (string id, string name, int wood, int metal, int nails, int rows)[]
        {
            ("flint_plow", "Flint Plow", 20, 8, 4, 0), ("flint_sower", "Flint Seed Wagon", 24, 6, 4, 1),
            ("flint_combine", "Flint Combine Wagon", 26, 10, 6, 2), ("flint_stone_rake", "Flint Stone Rake", 22, 10, 4, 1),
            ("bronze_plow", "Bronze Plow", 28, 8, 12, 0), ("bronze_sower", "Bronze Seed Wagon", 32, 10, 16, 3),
            ("bronze_combine", "Bronze Combine Wagon", 38, 14, 20, 6), ("bronze_stone_rake", "Bronze Stone Rake", 32, 10, 16, 2),
            ("bronze_road_grader", "Bronze Road Grader", 30, 12, 16, 0), ("iron_road_paver", "Iron Road Paver", 34, 18, 20, 2),
        };
        // The index i spaces the placed wagons 4 m apart along x from -18, so no two of them
        // overlap.
        for (int i = 0; i < designs.Length; i++)
        {
            var (id, name, wood, metal, nails, rows) = designs[i];
            // The kind is the text before the first underscore, e.g. "bronze_road_grader" gives
            // "bronze".
            string kind = id.Split('_')[0];
            // Anything that is neither flint nor iron counts as bronze. For example,
            // iron_road_paver expects "Iron Road Paver (Crafting) at forge: 34 Wood, 18 Iron, 20
            // IronNails".
            var (station, tool, fastener) = kind == "flint" ? ("piece_workbench", "Flint", "LeatherScraps") : kind == "iron" ? ("forge", "Iron", "IronNails") : ("forge", "Bronze", "BronzeNails");
            string listing = $"{name} (Crafting) at {station}: {wood} Wood, {metal} {tool}, {nails} {fastener}";
            Piece piece = OnTable("Hammer", "solrenia_" + id);
            Assert.Equal(listing, Listing(piece));
            // Placed as a built piece: the cargo or hopper it wakes with, its own art and parts.
            GameObject wagon = World.Place("solrenia_" + id, new Vector3(-18f + 4f * i, 33.5f, -93f));
            try
            {
                // The Vagon on the placed wagon must carry the same name as the piece on the
                // table.
                Assert.Equal(piece.m_name, wagon.GetComponent<Vagon>().m_name);
                Inventory cargo = wagon.GetComponent<Container>()?.GetInventory();
                // Zero rows means the wagon has no Container. Otherwise the cargo is 8 wide and
                // rows tall, e.g. bronze_combine expects "8x6".
                Assert.Equal(rows == 0 ? "none" : $"8x{rows}", cargo == null ? "none" : $"{cargo.GetWidth()}x{cargo.GetHeight()}");
                // At least one enabled renderer under "Farming equipment" must have a mesh with
                // vertices, so the wagon shows its own art.
                Assert.Contains(wagon.transform.Find("Farming equipment").GetComponentsInChildren<MeshRenderer>(),
                    r => r.enabled && r.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
                Assert.NotNull(wagon.GetComponent<Solrenia.AlriRio.FarmWagon>());
                // Only ids containing "road" (the road grader and the road paver) may carry
                // RoadWork; the stone rakes must not.
                Assert.Equal(id.Contains("road"), wagon.GetComponent<Solrenia.AlriRio.RoadWork>() != null);
            }
            finally { wagon.GetComponent<ZNetView>().Destroy(); }
        }
    }

    [Fact]
    public void A4_EarlyCropsSeedsProduceSeedlingsAndPlants()
    {
        // Each food string is health/stamina/eitr/burn time, as Food formats it.
        foreach (var (crop, name, seedName, food) in new[]
        {
            ("oats", "Oats", "Oat Seeds", "6/19/0/600"), ("radish", "Radish", "Radish Seeds", "9/14/0/600"),
            ("cabbage", "Cabbage", "Cabbage Seeds", "13/11/0/600"), ("peas", "Peas", "Pea Seeds", "9/25/0/780"),
            ("leek", "Leek", "Leek Seeds", "16/14/0/780"),
        })
        {
            string id = "solrenia_crop_" + crop;
            // Both names are compared as one tuple, so a mismatch shows both values together.
            Assert.Equal((name, seedName), (Shared(id).m_name, Shared(id + "_seed").m_name));
            Assert.Equal(food, Food(id));
            // Every seed must weigh 0.05 and stack to 100.
            Assert.Equal((0.05f, 100), (Shared(id + "_seed").m_weight, Shared(id + "_seed").m_maxStackSize));
            foreach (string item in new[] { id, id + "_seed" })
                Assert.NotSame(Game.m_icon, Assert.Single(Shared(item).m_icons));
            // The seedling is built with the Cultivator and costs one of its own seeds.
            Piece seedling = OnTable("Cultivator", id + "_plant");
            Assert.Equal($"{name} (Misc) at -: 1 {id}_seed", Listing(seedling));
            // A grown seedling must turn into exactly one prefab, the harvest.
            Assert.Same(World.Prefab(id + "_harvest"), seedling.GetComponent<Plant>().m_grownPrefabs.Single());
            Pickable harvest = World.Prefab(id + "_harvest").GetComponent<Pickable>(), plant = World.Prefab(id + "_wild").GetComponent<Pickable>();
            // The field harvest gives 2 of the crop. The wild plant gives 2 seeds and respawns
            // after 90 minutes.
            Assert.Equal((id, 2, id + "_seed", 2, 90f), (harvest.m_itemPrefab.name, harvest.m_amount, plant.m_itemPrefab.name, plant.m_amount, plant.m_respawnTimeMinutes));
        }
        // Picked as a player picks them: the field harvest gives 2 Oats + 2 Oat Seeds and is gone;
        // the wild plant 2 Oat Seeds, and grows back after 90 minutes.
        string Pick(string prefab, Vector3 at)
        {
            // The plant is placed, then interacted with as the player. Drops within 2 m are
            // gathered, destroyed and summed by name in alphabetical order, which is why "Oat
            // Seeds" comes before "Oats".
            Pickable plant = World.Place(prefab, at).GetComponent<Pickable>();
            Assert.True(plant.Interact(World.Player, false, false));
            // The field and the wild spot are 8 m apart, so the 2 m radius never mixes their
            // drops.
            var drops = ItemDrop.s_instances.Where(d => d && Vector3.Distance(d.transform.position, at) < 2f).ToList();
            foreach (ItemDrop drop in drops) drop.m_nview.Destroy();
            return string.Join(", ", drops.GroupBy(d => d.m_itemData.m_shared.m_name).OrderBy(g => g.Key).Select(g => $"{g.Sum(d => d.m_itemData.m_stack)} {g.Key}"));
        }
        Vector3 field = new(-14f, 33f, -93f), wild = new(-6f, 33f, -93f);
        Assert.Equal("2 Oat Seeds, 2 Oats", Pick("solrenia_crop_oats_harvest", field));
        // No Pickable may remain at the field spot after picking, so the harvest removed itself.
        Assert.DoesNotContain(Pickable.FindObjectsByType<Pickable>(FindObjectsSortMode.None), p => p.transform.position == field);
        Assert.Equal("2 Oat Seeds", Pick("solrenia_crop_oats_wild", wild));
        Pickable regrowing = Pickable.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Single(p => p.transform.position == wild);
        // 89 minutes in 30 s frames is still under the 90 minute respawn. Two more minutes reach
        // 91, past it.
        FrameDriver.Run(89f * 60f, 30f);
        Assert.False(regrowing.CanBePicked());
        FrameDriver.Run(120f, 30f);
        Assert.True(regrowing.CanBePicked());
        // The regrown plant is destroyed so later tests don't find it.
        regrowing.GetComponent<ZNetView>().Destroy();
    }

    [Fact]
    public void A5_StonePotAndTwentyCauldronDishes()
    {
        Piece pot = OnTable("Hammer", "solrenia_stone_pot");
        Assert.Equal("Stone Pot (Crafting) at piece_workbench: 12 Stone, 4 Wood", Listing(pot));
        CraftingStation station = pot.GetComponent<CraftingStation>();
        // The pot needs a fire but no roof.
        Assert.Equal((true, false), (station.m_craftRequireFire, station.m_craftRequireRoof));
        // Each wall quad's far edge (a side's 10 quads, then 6 disc vertices) lies further along u: no strip mirrors back.
        Mesh art = pot.GetComponentsInChildren<MeshFilter>(true).Single(f => f.sharedMesh?.name == "Hollow carved stone pot").sharedMesh;
        // The mesh's UVs are read straight from its non-public m_uv list.
        var uv = (System.Collections.Generic.List<Vector2>)typeof(Mesh).GetField("m_uv", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(art);
        // Each side holds 46 vertices: 10 quads of 4, then 6 disc vertices. Quad q starts at
        // q/10*46 + q%10*4, e.g. quad 23 starts at 2*46 + 12 = 104, so u at 105 must exceed u at
        // 104. The 180 quads cover 18 sides.
        Assert.All(Enumerable.Range(0, 180).Select(quad => quad / 10 * 46 + quad % 10 * 4), first => Assert.True(uv[first + 1].x > uv[first].x));

        var dishes = Game.objectDB.m_recipes.Where(r => r.m_craftingStation.name == "piece_cauldron").ToList();
        // 20 recipes for 20 distinct items means no dish has two recipes.
        Assert.Equal((20, 20), (dishes.Count, dishes.Select(r => r.m_item).Distinct().Count()));
        // Each dish's result must be one object in both ObjectDB and the scene.
        Assert.All(dishes, r => Assert.True(r.m_item.gameObject == Game.objectDB.GetItemPrefab(r.m_item.name) && r.m_item.gameObject == World.Prefab(r.m_item.name)));
        // The recipes are grouped by minimum cauldron level. 17 need level 1 and one each needs 2,
        // 4 and 5.
        Assert.Equal("17 at 1, 1 at 2, 1 at 4, 1 at 5", string.Join(", ", dishes.GroupBy(r => r.m_minStationLevel).OrderBy(g => g.Key).Select(g => $"{g.Count()} at {g.Key}")));
        Assert.Equal("Honey Oat Porridge 36/36/0/1050", Shared("solrenia_crop_oats_meal").m_name + " " + Food("solrenia_crop_oats_meal"));
        Assert.Equal("2 solrenia_crop_oats, 1 Honey", Costs(RecipeOf("solrenia_crop_oats_meal").m_resources));
        // The level 4 and level 5 dishes are the lox barley pie and the hare cabbage.
        Assert.Equal((4, 5), (RecipeOf("solrenia_meal_lox_barley_pie").m_minStationLevel, RecipeOf("solrenia_meal_hare_cabbage").m_minStationLevel));
    }

    [Fact]
    public void A6_StockMealsGainAQuarterOnce()
    {
        // Stock figures 30/10, 45/15, 55/18, 25/8; Carrot and Honey are not cooked meals.
        string Meals() => string.Join(" ", new[] { "CookedMeat", "DeerStew", "Sausages", "NeckTailGrilled", "Carrot", "Honey" }.Select(Food));
        // Each meal is its stock figure times 1.25: 30/10 gives 37.5/12.5, and 25/8 gives
        // 31.25/10. Carrot and Honey keep their own values. Applying the boost twice would give
        // 46.875 for CookedMeat.
        const string boosted = "37.5/12.5/0/1200 56.25/18.75/0/1500 68.75/22.5/0/1600 31.25/10/0/1200 10/32/0/900 8/35/0/900";
        Assert.Equal(boosted, Meals());
        // A world load wakes a new ObjectDB, which copies the other: registration runs twice more.
        ObjectDB db = FreshDB();
        db.CopyOtherDB(Game.objectDB);
        // The shared instances are restored before the check so the next tests read the game's own
        // ObjectDB.
        Restore(db);
        Assert.Equal(boosted, Meals());
    }

    [Fact]
    public void A7_SurtlingToolsHaulerAndEnginePack()
    {
        Assert.Equal("Surtling Chainsaw at forge 1: 18 Bronze, 8 RoundLog, 5 SurtlingCore", Made("solrenia_surtling_chainsaw"));
        Assert.Equal("Surtling Drill at forge 1: 20 Bronze, 6 RoundLog, 6 SurtlingCore", Made("solrenia_surtling_drill"));
        Assert.Equal("Surtling Engine Pack at forge 1: 6 Bronze, 8 LeatherScraps, 2 SurtlingCore, 10 Coal", Made("solrenia_surtling_engine_pack"));
        var (pack, drill) = (Shared("solrenia_surtling_engine_pack"), Shared("solrenia_surtling_drill"));
        // The engine pack is a Shoulder item that doesn't stack. The drill has no ammo type and no
        // pierce damage.
        Assert.Equal((ItemDrop.ItemData.ItemType.Shoulder, 1, "", 0f), (pack.m_itemType, pack.m_maxStackSize, drill.m_ammoType, drill.m_damages.m_pierce));
        Piece hauler = OnTable("Hammer", "solrenia_surtling_hauler");
        Assert.Equal("Surtling Hauler (Crafting) at piece_workbench: 24 FineWood, 20 BronzeNails, 12 Resin, 2 SurtlingCore", Listing(hauler));
        Container cargo = hauler.GetComponent<Container>();
        // The hauler's cargo is named on its own and is 8 by 4.
        Assert.Equal(("Surtling Hauler Cargo", 8, 4), (cargo.m_name, cargo.m_width, cargo.m_height));

        // The recipe's item must be the scene's prefab. The result has the form "name at station
        // level: costs".
        static string Made(string id)
        {
            Recipe recipe = RecipeOf(id);
            Assert.Same(recipe.m_item.gameObject, World.Prefab(id));
            return $"{Shared(id).m_name} at {recipe.m_craftingStation.name} {recipe.m_minStationLevel}: {Costs(recipe.m_resources)}";
        }
    }

    [Fact]
    public void WorldLoadInEitherOrderDoublesNothing()
    {
        // These are the prefabs registration added, meaning every scene prefab that is not stock.
        var added = Game.scene.m_prefabs.Where(p => !IsStock(p)).ToList();
        // The tables are read from the game's ObjectDB, while the item, recipe and prefab counts
        // come from whichever instances are current, so the new instances get counted too.
        int[] Counts() => new[] { Table("Hammer").m_pieces.Count, Table("Cultivator").m_pieces.Count, ObjectDB.instance.m_items.Count,
            ObjectDB.instance.m_recipes.Count, ZNetScene.instance.m_prefabs.Count, ZNetScene.instance.m_namedPrefabs.Count };
        int[] before = Counts();
        // Item names must be unique, and the prefab list must match the named lookup one for one,
        // so no name is registered twice.
        Assert.Equal(Game.objectDB.m_items.Count, Game.objectDB.m_items.Select(i => i.name).Distinct().Count());
        Assert.Equal(Game.scene.m_prefabs.Count, Game.scene.m_namedPrefabs.Count);
        try
        {
            // The scene first, then ObjectDB, as at a start with neither awake: the new lists get
            // everything once; then ObjectDB copies the other one.
            ObjectDB.instance = null;
            ZNetScene.instance = null;
            ZNetScene sceneA = FreshScene();
            ObjectDB dbA = FreshDB();
            // Built from stock-only lists, the new scene and ObjectDB must end with the same
            // counts as the game, so everything was added exactly once and the tables gained no
            // duplicates.
            Assert.Equal(before, Counts());
            // Each added prefab must resolve by name to the same object, so the clones are reused
            // rather than made again.
            Assert.All(added, p => Assert.Same(p, sceneA.GetPrefab(p.name)));
            Assert.All(Game.objectDB.m_items, i => Assert.Same(i, dbA.GetItemPrefab(i.name)));
            // Copying the game's ObjectDB into one that is already filled must not double any
            // count.
            dbA.CopyOtherDB(Game.objectDB);
            Assert.Equal(before, Counts());
            // ObjectDB first, copying the other, then the scene.
            ObjectDB dbB = FreshDB();
            // Here the second ObjectDB copies the first one before any new scene exists.
            dbB.CopyOtherDB(dbA);
            ZNetScene sceneB = FreshScene();
            Assert.Equal(before, Counts());
            Assert.All(added, p => Assert.Same(p, sceneB.GetPrefab(p.name)));
            // The four made objects are destroyed here. The finally resets the instances again,
            // even when an assert has failed.
            Restore(sceneA, dbA, dbB, sceneB);
        }
        finally { Restore(); }
        // Once the shared instances are back, the counts must equal the starting ones.
        Assert.Equal(before, Counts());
    }

    [Fact]
    public void ClonesLeaveTheStockPrefabsUnchanged()
    {
        // A stock prefab must keep its name and its place under Game.prefabs.
        GameObject Stock(string name) { GameObject go = World.Prefab(name); Assert.Equal(name, go.name); Assert.True(IsStock(go)); return go; }
        Piece cart = Stock("Cart").GetComponent<Piece>(), karve = Stock("Karve").GetComponent<Piece>();
        // The Cart keeps its stock costs, its own name, a 6 by 3 box and three children, so the
        // wagon clones changed none of them.
        Assert.Equal("Cart (Crafting) at piece_workbench: 20 Wood, 10 BronzeNails", Listing(cart));
        Container box = cart.GetComponent<Container>();
        Assert.Equal(("Cart", "Cart", 6, 3, 3), (cart.GetComponent<Vagon>().m_name, box.m_name, box.m_width, box.m_height, cart.transform.childCount));
        Assert.Equal("Karve (Crafting) at piece_workbench: 30 FineWood, 10 DeerHide, 20 Resin, 80 BronzeNails", Listing(karve));
        Ship ship = karve.GetComponent<Ship>();
        // The Karve's sail, forces, hover text, active mast and two children are checked against
        // its stock values.
        Assert.Equal((true, 0.5f, 0.5f, 0.05f, "Sail", true, 2), (ship.m_hasSail, ship.m_sailForceFactor, ship.m_backwardForce,
            ship.m_dampingForward, ship.m_shipControlls.m_hoverText, ship.m_mastObject.activeSelf, karve.transform.childCount));
        Piece pole = Stock("wood_pole").GetComponent<Piece>(), cauldron = Stock("piece_cauldron").GetComponent<Piece>();
        Assert.Equal("Wood pole (BuildingWorkbench) at piece_workbench: 1 Wood", Listing(pole));
        Assert.Equal((false, 1), (pole.m_groundOnly, pole.transform.childCount));
        Assert.Equal("Cauldron (Crafting) at piece_workbench: 10 Iron", Listing(cauldron));
        Assert.Equal((true, 1), (cauldron.GetComponent<CraftingStation>().m_craftRequireRoof, cauldron.transform.childCount));
        Assert.Equal("Carrot (Misc) at -: 1 CarrotSeeds", Listing(Stock("sapling_carrot").GetComponent<Piece>()));
        foreach (var (item, look) in new[] { ("CarrotSeeds", "Carrot seeds 0.1 100 0/0/0/0"), ("Carrot", "Carrot 0.1 50 10/32/0/900"), ("CrossbowArbalest", "Arbalest 4 1 0/0/0/0") })
        {
            var shared = Shared(item);
            Assert.Equal(look, $"{shared.m_name} {shared.m_weight} {shared.m_maxStackSize} {Food(item)}");
            // Each stock item keeps its single shared icon, which is the icon the crop items must
            // not use.
            Assert.Same(Game.m_icon, Assert.Single(shared.m_icons));
            // Each drop prefab still points back at the stock prefab itself.
            Assert.Same(Stock(item), Stock(item).GetComponent<ItemDrop>().m_itemData.m_dropPrefab);
        }
        var bow = Shared("CrossbowArbalest");
        Assert.Equal(("bolt", 110f, true), (bow.m_ammoType, bow.m_damages.m_pierce, bow.m_useDurability));
        Transform attach = Stock("CrossbowArbalest").transform.Find("attach");
        // The arbalest's attach keeps an enabled WeaponLoadState and its single child, which stays
        // active.
        Assert.True(attach.GetComponent<WeaponLoadState>().enabled && attach.childCount == 1 && attach.GetChild(0).gameObject.activeSelf);
        // No renderer of theirs was hidden for a clone's art.
        foreach (string name in new[] { "Cart", "Karve", "piece_cauldron", "sapling_carrot", "Pickable_Carrot", "CarrotSeeds", "Carrot", "CrossbowArbalest" })
            Assert.All(Stock(name).GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled, r.name));
    }
}
