// Stand-in for the game's stock content: the prefabs the mod looks up by name, written from the mod's calls.
using System;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// The stock prefabs, all under one inactive holder (prefabs) so none wakes:
/// - Items in ObjectDB.m_items (weight, stack size; foods with health / stamina / burn seconds),
///   e.g. Carrot 10/32/900, CookedMeat 30/10/1200, DeerStew 45/15/1500; Hammer and Cultivator
///   carry the piece tables, CrossbowArbalest an "attach" child with a WeaponLoadState, Fish1 a
///   Fish (quality up to 4), CapeDeerHide is worn on the shoulder.
/// - Pieces on the Hammer: piece_workbench, forge, piece_cauldron (stations), wood_pole, Cart (Vagon
///   with a 6x3 Container, attach point 2.2 m ahead), Karve (Ship); the Cultivator holds
///   sapling_carrot (one CarrotSeeds, grows into Pickable_Carrot in 3000..5000 s on cultivated
///   Meadows or Black Forest ground).
/// - Pickables: Pickable_Carrot, Pickable_Dandelion, Pickable_Mushroom, RaspberryBush,
///   BlueberryBush, Pickable_Thistle (regrow in 4 or 5 h), Pickable_Stone, Pickable_Flint.
/// - Rocks Rock_4 (small, 40 health, 3..5 Stone), Rock_7 (big), Rock_destructible (leaves
///   MineRock_Stone, a MineRock5); saplings Beech_small1 (Destructible) and FirTree_small (TreeBase);
///   the tree Beech1 (TreeBase) falling into Beech_log (TreeLog).
/// - Sounds (ZSFX, AudioSource, one clip), the "Player" prefab, and the terrain ops cultivate, path
///   and paved_road in ObjectDB.m_terrainOps.
/// Everything with a ZNetView, and the sounds, are in ZNetScene.m_prefabs.
/// </summary>
public sealed partial class StockGame
{
    public ObjectDB objectDB;
    public ZNetScene scene;
    public ZoneSystem zoneSystem;
    public ZNet net;
    public Transform prefabs;
    Mesh m_cube;
    Texture2D m_texture;
    public Sprite m_icon;

    public static StockGame Build()
    {
        StockGame game = new()
        {
            net = Sleeping<ZNet>("_ZNet"),
            zoneSystem = Sleeping<ZoneSystem>("_ZoneSystem"),
            objectDB = Sleeping<ObjectDB>("_ObjectDB"),
            scene = Sleeping<ZNetScene>("_ZNetScene"),
        };
        GameObject holder = new("Stock prefabs");
        holder.SetActive(false);
        game.prefabs = holder.transform;
        game.BuildPrefabs();
        game.BuildWorld();
        return game;
    }

    static T Sleeping<T>(string name) where T : Component
    {
        GameObject go = new(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    /// <summary>The "Player" prefab, awake and made the local player; the container screen comes
    /// with it.</summary>
    public Player SpawnPlayer(Vector3 position)
    {
        if (InventoryGui.instance == null) new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Player player = UnityEngine.Object.Instantiate(prefabs.Find("Player").gameObject, position, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    void BuildPrefabs()
    {
        m_texture = new Texture2D(4, 4) { name = "Stock texture" };
        m_icon = Sprite.Create(m_texture, new Rect(0f, 0f, 4f, 4f), Vector2.one * 0.5f);
        m_cube = new Mesh { name = "Cube" };
        m_cube.SetVertices(new[]
        {
            new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, .5f, -.5f), new Vector3(-.5f, .5f, -.5f),
            new Vector3(-.5f, -.5f, .5f), new Vector3(.5f, -.5f, .5f), new Vector3(.5f, .5f, .5f), new Vector3(-.5f, .5f, .5f),
        });
        m_cube.SetTriangles(new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 }, 0);
        m_cube.RecalculateNormals();
        foreach (string sound in new[] { "fx_WaterImpact_Big", "sfx_fishingrod_swing", "sfx_grapplinghook_reload", "sfx_build_hammer_wood", "sfx_build_hammer_metal" })
        {
            GameObject cue = Prefab(sound, "Default", typeof(AudioSource), typeof(ZSFX));
            cue.GetComponent<AudioSource>().playOnAwake = false;
            cue.GetComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(sound, 22050, 1, 44100, false) };
            scene.m_prefabs.Add(cue);
        }
        BuildItems();
        objectDB.UpdateRegisters();
        BuildPieces();
        BuildNature();
        foreach ((string name, TerrainModifier.PaintType paint) in new[] {
            ("cultivate", TerrainModifier.PaintType.Cultivate), ("path", TerrainModifier.PaintType.Dirt), ("paved_road", TerrainModifier.PaintType.Paved) })
        {
            TerrainOp op = Prefab(name, "Default", typeof(TerrainOp)).GetComponent<TerrainOp>();
            op.m_settings.m_paintType = paint;
            op.m_settings.m_paintCleared = true;
            op.m_onPlacedEffect = Effect(paint == TerrainModifier.PaintType.Paved ? "sfx_build_hammer_metal" : "sfx_build_hammer_wood");
            objectDB.m_terrainOps.Add(op);
        }
        GameObject player = Prefab("Player", "character", typeof(ZNetView), typeof(Rigidbody), typeof(Player));
        CapsuleCollider capsule = player.AddComponent<CapsuleCollider>();
        capsule.center = Vector3.up * 0.9f;
        capsule.radius = 0.35f;
        capsule.height = 1.8f;
    }

    void BuildItems()
    {
        Color wood = new(0.55f, 0.38f, 0.2f), grey = new(0.5f, 0.5f, 0.52f), hide = new(0.6f, 0.45f, 0.3f),
            metal = new(0.7f, 0.45f, 0.2f), iron = new(0.35f, 0.35f, 0.38f), meat = new(0.7f, 0.25f, 0.22f),
            cooked = new(0.5f, 0.3f, 0.15f), green = new(0.4f, 0.6f, 0.25f), pale = new(0.9f, 0.85f, 0.7f);
        foreach ((string name, string label, float weight, int stack, Color color) in new[] {
            ("Wood", "Wood", 2f, 50, wood), ("RoundLog", "Core wood", 2f, 50, wood * 0.8f), ("FineWood", "Fine wood", 2f, 50, wood * 1.3f),
            ("Flint", "Flint", 1f, 50, grey * 0.8f), ("Stone", "Stone", 2f, 50, grey), ("LeatherScraps", "Leather scraps", 0.5f, 50, hide),
            ("DeerHide", "Deer hide", 1f, 50, hide * 1.2f), ("Resin", "Resin", 0.3f, 50, new Color(0.8f, 0.5f, 0.1f)),
            ("Feathers", "Feathers", 0.1f, 50, pale), ("Bronze", "Bronze", 6f, 50, metal), ("Iron", "Iron", 6f, 50, iron),
            ("IronNails", "Iron nails", 0.5f, 100, iron), ("BronzeNails", "Bronze nails", 0.5f, 100, metal),
            ("SurtlingCore", "Surtling core", 1f, 50, new Color(1f, 0.4f, 0.1f)), ("Coal", "Coal", 2f, 50, new Color(0.1f, 0.1f, 0.1f)),
            ("RawMeat", "Boar meat", 1f, 20, meat), ("DeerMeat", "Deer meat", 1f, 20, meat), ("NeckTail", "Neck tail", 0.5f, 20, meat),
            ("LoxMeat", "Lox meat", 2f, 20, meat), ("HareMeat", "Hare meat", 1f, 20, meat), ("BarleyFlour", "Barley flour", 0.5f, 20, pale) })
            Item(name, label, ItemType.Material, weight, stack, color);
        foreach ((string name, string label, float weight, Color color) in new[] {
            ("CarrotSeeds", "Carrot seeds", 0.1f, wood), ("Thistle", "Thistle", 0.1f, new Color(0.5f, 0.4f, 0.8f)), ("Turnip", "Turnip", 0.1f, pale) })
            Item(name, label, ItemType.Material, weight, 100, color, shader: "Custom/Vegetation");
        foreach ((string name, string label, float health, float stamina, float burn, bool crop, Color color) in new[] {
            ("Honey", "Honey", 8f, 35f, 900f, false, new Color(0.9f, 0.7f, 0.1f)), ("Dandelion", "Dandelion", 10f, 10f, 600f, true, green),
            ("Raspberry", "Raspberries", 7f, 20f, 600f, true, meat), ("Blueberries", "Blueberries", 8f, 25f, 600f, true, new Color(0.2f, 0.2f, 0.6f)),
            ("Mushroom", "Mushroom", 15f, 15f, 900f, true, meat), ("MushroomJotunPuffs", "Jotun puffs", 25f, 25f, 900f, true, pale),
            ("Carrot", "Carrot", 10f, 32f, 900f, true, new Color(0.95f, 0.5f, 0.1f)), ("NeckTailGrilled", "Grilled neck tail", 25f, 8f, 1200f, false, cooked),
            ("CookedMeat", "Cooked boar meat", 30f, 10f, 1200f, false, cooked), ("Sausages", "Sausages", 55f, 18f, 1600f, false, cooked),
            ("DeerStew", "Deer stew", 45f, 15f, 1500f, false, cooked) })
            Item(name, label, ItemType.Consumable, crop ? 0.1f : 0.5f, crop ? 50 : 20, color, health, stamina, burn, crop ? "Custom/Vegetation" : "Standard");

        Shared(Item("Hammer", "Hammer", ItemType.Tool, 2f, 1, wood)).m_buildPieces = Table("_HammerPieceTable");
        Shared(Item("Cultivator", "Cultivator", ItemType.Tool, 2f, 1, grey)).m_buildPieces = Table("_CultivatorPieceTable");
        Item("CapeDeerHide", "Deer hide cape", ItemType.Shoulder, 1f, 1, hide);
        GameObject bow = Item("CrossbowArbalest", "Arbalest", ItemType.TwoHandedWeapon, 4f, 1, iron);
        ItemDrop.ItemData.SharedData arbalest = Shared(bow);
        // The game's bolts use the ammo type $ammo_bolts, so no bolt from the game would count as
        // ammo for this arbalest.
        arbalest.m_ammoType = "bolt";
        arbalest.m_damages.m_pierce = 110f;
        arbalest.m_useDurability = true;
        Transform attach = Child(bow.transform, "attach", Vector3.zero);
        attach.gameObject.AddComponent<WeaponLoadState>();
        bow.transform.Find("model").SetParent(attach, false);
        GameObject fish = Item("Fish1", "Perch", ItemType.Fish, 0.5f, 20, new Color(0.4f, 0.5f, 0.3f));
        Shared(fish).m_maxQuality = 4;
        fish.AddComponent<Fish>();
    }

    void BuildPieces()
    {
        Color wood = new(0.55f, 0.38f, 0.2f), stone = new(0.45f, 0.45f, 0.47f);
        GameObject workbench = BuildPiece("piece_workbench", "Workbench", "piece", new Vector3(2f, 1f, 1f), wood, null, ("Wood", 10)).AddComponent<CraftingStation>().gameObject;
        CraftingStation bench = workbench.GetComponent<CraftingStation>();
        // The game's forge also costs 6 Copper, and no copper item is built in this stub.
        GameObject forge = BuildPiece("forge", "Forge", "piece", new Vector3(1.5f, 1.5f, 1.5f), stone, bench, ("Stone", 4), ("Coal", 4), ("Wood", 10)).AddComponent<CraftingStation>().gameObject;
        // The game's cauldron costs 10 Tin rather than Iron, and no tin item is built in this
        // stub.
        GameObject cauldron = BuildPiece("piece_cauldron", "Cauldron", "piece", new Vector3(1f, 0.8f, 1f), stone * 0.5f, bench, ("Iron", 10)).AddComponent<CraftingStation>().gameObject;
        cauldron.GetComponent<CraftingStation>().m_craftRequireFire = true;
        GameObject pole = BuildPiece("wood_pole", "Wood pole", "piece", new Vector3(0.2f, 2f, 0.2f), wood, bench, ("Wood", 1));
        pole.GetComponent<Piece>().m_category = Piece.PieceCategory.BuildingWorkbench;

        GameObject cart = BuildPiece("Cart", "Cart", "vehicle", new Vector3(1.6f, 1f, 2.4f), wood, bench, ("Wood", 20), ("BronzeNails", 10));
        cart.AddComponent<Rigidbody>();
        Container box = cart.AddComponent<Container>();
        box.m_name = "Cart";
        box.m_width = 6;
        box.m_height = 3;
        Vagon vagon = cart.AddComponent<Vagon>();
        vagon.m_name = "Cart";
        vagon.m_container = box;
        vagon.m_attachPoint = Child(cart.transform, "AttachPoint", new Vector3(0f, 0.8f, 2.2f));
        Transform load = Child(cart.transform, "Load", Vector3.zero);
        for (int i = 0; i < 3; i++)
        {
            GameObject heap = Model(load, "load" + i, new Vector3(1.2f, 0.25f, 0.6f), Paint("cart load", wood), new Vector3(0f, 1f + 0.25f * i, 0.6f * i - 0.6f));
            heap.SetActive(false);
            vagon.m_loadVis.Add(new Vagon.LoadData { m_gameobject = heap, m_minPercentage = 25f * (i + 1) });
        }

        GameObject karve = BuildPiece("Karve", "Karve", "vehicle", new Vector3(2.4f, 1.2f, 8f), wood, bench,
            ("FineWood", 30), ("DeerHide", 10), ("Resin", 20), ("BronzeNails", 80));
        karve.GetComponent<Piece>().m_waterPiece = true;
        karve.AddComponent<Rigidbody>().mass = 30f;
        Ship ship = karve.AddComponent<Ship>();
        ship.m_floatCollider = karve.GetComponent<BoxCollider>();
        Transform hull = Child(karve.transform, "ship", Vector3.zero);
        Transform controls = Child(hull, "controls", new Vector3(0f, 1f, -3f));
        BoxCollider helm = controls.gameObject.AddComponent<BoxCollider>();
        helm.isTrigger = true;
        ship.m_shipControlls = controls.gameObject.AddComponent<ShipControlls>();
        ship.m_shipControlls.m_hoverText = "Sail";
        Transform mast = Child(hull, "mast", Vector3.up);
        ship.m_mastObject = mast.gameObject;
        Model(mast, "pole", new Vector3(0.2f, 6f, 0.2f), Paint("mast", wood));
        Child(mast, "sail", new Vector3(0f, 4f, 0.2f)).gameObject.AddComponent<SkinnedMeshRenderer>().sharedMaterial = Paint("sail", new Color(0.85f, 0.8f, 0.7f));
        Child(hull, "rope", Vector3.zero).gameObject.AddComponent<LineRenderer>();
        ship.m_rudderObject = Model(hull, "rudder", new Vector3(0.1f, 1f, 0.6f), Paint("rudder", wood), new Vector3(0f, 0.3f, -4f));

        GameObject seedling = Prefab("sapling_carrot", "piece_nonsolid", typeof(ZNetView), typeof(Piece), typeof(Plant));
        Box(seedling, new Vector3(0.3f, 0.4f, 0.3f), true);
        Piece young = seedling.GetComponent<Piece>();
        young.m_name = "Carrot";
        young.m_description = "Plant carrot seeds in cultivated soil.";
        young.m_icon = m_icon;
        young.m_resources = new[] { Need("CarrotSeeds", 1) };
        young.m_placeEffect = Effect("sfx_build_hammer_wood");
        Plant plant = seedling.GetComponent<Plant>();
        plant.m_name = "Carrot";
        plant.m_grownPrefabs = new[] { Forage("Pickable_Carrot", "Carrot", 0f, false) };
        plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest;
        plant.m_growTime = 3000f;
        plant.m_growTimeMax = 5000f;
        plant.m_minScale = 0.9f;
        plant.m_maxScale = 1.1f;
        plant.m_growRadius = 0.5f;
        plant.m_needCultivatedGround = true;
        plant.m_healthy = Model(seedling.transform, "healthy", new Vector3(0.2f, 0.3f, 0.2f), Paint("seedling", new Color(0.3f, 0.7f, 0.2f)));
        plant.m_unhealthy = Model(seedling.transform, "unhealthy", new Vector3(0.2f, 0.2f, 0.2f), Paint("wilted seedling", new Color(0.5f, 0.45f, 0.2f)));
        plant.m_unhealthy.SetActive(false);

        Table("_HammerPieceTable").m_pieces.AddRange(new[] { workbench, forge, pole, cauldron, cart, karve });
        Table("_CultivatorPieceTable").m_pieces.Add(seedling);
    }

    void BuildNature()
    {
        foreach ((string name, string item, float respawn) in new[] {
            ("Pickable_Dandelion", "Dandelion", 240f), ("Pickable_Mushroom", "Mushroom", 240f), ("RaspberryBush", "Raspberry", 300f),
            ("BlueberryBush", "Blueberries", 300f), ("Pickable_Thistle", "Thistle", 240f) })
            Forage(name, item, respawn, true);
        Forage("Pickable_Stone", "Stone", 0f, false);
        Forage("Pickable_Flint", "Flint", 0f, false);

        Color rock = new(0.45f, 0.45f, 0.47f), bark = new(0.4f, 0.3f, 0.2f);
        GameObject vein = Prefab("MineRock_Stone", "static_solid", typeof(ZNetView), typeof(MineRock5));
        Box(vein, new Vector3(2f, 1.5f, 2f));
        Model(vein.transform, "model", new Vector3(2f, 1.5f, 2f), Paint("rock", rock));
        MineRock5 stoneVein = vein.GetComponent<MineRock5>();
        stoneVein.m_health = 80f;
        stoneVein.m_dropItems = Drops("Stone", 4, 6);
        Breakable("Rock_4", "static_solid", new Vector3(1.6f, 1.4f, 1.6f), rock, 40f, Drops("Stone", 3, 5));
        Breakable("Rock_7", "static_solid", new Vector3(4.5f, 3f, 4.5f), rock, 150f, Drops("Stone", 6, 10));
        Breakable("Rock_destructible", "static_solid", new Vector3(2f, 1.8f, 2f), rock, 50f, null).GetComponent<Destructible>().m_spawnWhenDestroyed = vein;
        Breakable("Beech_small1", "Default", new Vector3(0.5f, 3f, 0.5f), bark, 20f, Drops("Wood", 1, 2))
            .GetComponent<Destructible>().m_destructibleType = DestructibleType.Tree;

        GameObject log = Tree<TreeLog>("Beech_log", new Vector3(0.8f, 0.8f, 8f), bark, 60f, Drops("Wood", 5, 8)).gameObject;
        Tree<TreeBase>("Beech1", new Vector3(1f, 12f, 1f), bark, 80f, Drops("Resin", 0, 1)).m_logPrefab = log;
        Tree<TreeBase>("FirTree_small", new Vector3(0.6f, 3f, 0.6f), bark, 20f, Drops("Wood", 1, 2));
    }

    GameObject Prefab(string name, string layer, params Type[] components)
    {
        GameObject go = new(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(prefabs, false);
        foreach (Type type in components) go.AddComponent(type);
        if (go.GetComponent<ZNetView>() != null) scene.m_prefabs.Add(go);
        return go;
    }

    Transform Child(Transform parent, string name, Vector3 position)
    {
        GameObject child = new(name) { layer = parent.gameObject.layer };
        child.transform.SetParent(parent, false);
        child.transform.localPosition = position;
        return child.transform;
    }

    GameObject Model(Transform parent, string name, Vector3 size, Material material, Vector3 position = default)
    {
        Transform model = Child(parent, name, position + Vector3.up * (size.y * 0.5f));
        model.localScale = size;
        model.gameObject.AddComponent<MeshFilter>().sharedMesh = m_cube;
        model.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        return model.gameObject;
    }

    static BoxCollider Box(GameObject go, Vector3 size, bool trigger = false)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = Vector3.up * (size.y * 0.5f);
        box.isTrigger = trigger;
        return box;
    }

    Material Paint(string name, Color color, string shader = "Standard")
    {
        Material material = new(Shader.Find(shader)) { name = name };
        material.SetColor("_Color", color);
        material.SetTexture("_MainTex", m_texture);
        return material;
    }

    EffectList Effect(string prefab) =>
        new() { m_effectPrabs = new[] { new EffectList.EffectData { m_prefab = prefabs.Find(prefab).gameObject } } };

    static ItemDrop.ItemData.SharedData Shared(GameObject item) => item.GetComponent<ItemDrop>().m_itemData.m_shared;

    PieceTable Table(string name) =>
        prefabs.Find(name)?.GetComponent<PieceTable>() ?? Prefab(name, "Default", typeof(PieceTable)).GetComponent<PieceTable>();

    Piece.Requirement Need(string item, int amount) =>
        new() { m_resItem = objectDB.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount };

    DropTable Drops(string item, int min, int max) =>
        new() { m_drops = { new DropTable.DropData { m_item = objectDB.GetItemPrefab(item), m_stackMin = min, m_stackMax = max, m_weight = 1f } } };

    GameObject Item(string name, string label, ItemType type, float weight, int stack, Color color,
        float health = 0f, float stamina = 0f, float burnTime = 0f, string shader = "Standard")
    {
        GameObject go = Prefab(name, "item", typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
        Box(go, Vector3.one * 0.3f);
        Model(go.transform, "model", Vector3.one * 0.25f, Paint(name, color, shader));
        ItemDrop.ItemData data = go.GetComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData shared = data.m_shared;
        // A plain label here, where the game's shared names are localization tokens such as
        // $item_wood. Code that matches an item's m_name against a game token will not find these
        // items.
        shared.m_name = label;
        shared.m_description = label + ".";
        shared.m_icons = new[] { m_icon };
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_maxStackSize = stack;
        shared.m_food = health;
        shared.m_foodStamina = stamina;
        shared.m_foodBurnTime = burnTime;
        shared.m_foodRegen = health > 0f ? 2f : 0f;
        objectDB.m_items.Add(go);
        return go;
    }

    GameObject BuildPiece(string name, string label, string layer, Vector3 size, Color color, CraftingStation station,
        params (string item, int amount)[] cost)
    {
        GameObject go = Prefab(name, layer, typeof(ZNetView), typeof(Piece));
        Box(go, size);
        Model(go.transform, "model", size, Paint(name, color));
        Piece piece = go.GetComponent<Piece>();
        // Also a plain label, where the game's pieces carry tokens such as $piece_workbench.
        piece.m_name = label;
        piece.m_description = label + ".";
        piece.m_icon = m_icon;
        piece.m_category = Piece.PieceCategory.Crafting;
        piece.m_craftingStation = station;
        piece.m_placeEffect = Effect("sfx_build_hammer_wood");
        piece.m_resources = Array.ConvertAll(cost, need => Need(need.item, need.amount));
        return go;
    }

    GameObject Forage(string name, string item, float respawnMinutes, bool hideWhenPicked)
    {
        GameObject go = Prefab(name, "piece_nonsolid", typeof(ZNetView), typeof(Pickable));
        Box(go, new Vector3(0.5f, 0.5f, 0.5f), true);
        Pickable pickable = go.GetComponent<Pickable>();
        pickable.m_itemPrefab = objectDB.GetItemPrefab(item);
        pickable.m_respawnTimeMinutes = respawnMinutes;
        pickable.m_pickEffector = Effect("sfx_build_hammer_wood");
        GameObject look = Model(go.transform, "visual", new Vector3(0.4f, 0.4f, 0.4f), Paint(name, new Color(0.3f, 0.65f, 0.2f), "Custom/Vegetation"));
        pickable.m_hideWhenPicked = hideWhenPicked ? look : null;
        return go;
    }

    GameObject Breakable(string name, string layer, Vector3 size, Color color, float health, DropTable drops)
    {
        GameObject go = Prefab(name, layer, typeof(ZNetView), typeof(Destructible));
        Box(go, size);
        Model(go.transform, "model", size, Paint(name, color));
        go.GetComponent<Destructible>().m_health = health;
        if (drops != null) go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = drops;
        return go;
    }

    T Tree<T>(string name, Vector3 size, Color color, float health, DropTable drops) where T : TreeBase
    {
        GameObject go = Prefab(name, size.y > 4f ? "static_solid" : "Default", typeof(ZNetView), typeof(T));
        Box(go, size);
        Model(go.transform, "model", size, Paint(name, color));
        T tree = go.GetComponent<T>();
        tree.m_health = health;
        tree.m_dropWhenDestroyed = drops;
        return tree;
    }
}
