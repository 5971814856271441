/*
 * Adds two harvesting tools cloned from the arbalest crossbow and a hauler cloned from the Cart,
 * and registers them in ObjectDB, in the hammer's build pieces and in the scene through Harmony
 * hooks installed by Apply. On the local player, a SetControls prefix records the held primary
 * trigger in a per-player Controls record and cancels the vanilla attacks. The Update postfix
 * reads that record, paces work pulses, spends charge from the worn engine pack and has
 * SurtlingHarvest strike and collect. The running tool's hash and the pack's lit state go into the
 * player's ZDO, where SurtlingMotor reads them to spin the rotor and play its sound.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solrenia.AlriRio;

// Two Coal-powered harvesting tools and a cargo hauler. The tools draw their
// charge from a worn Surtling Engine Pack and send harvests into it.
internal static class SurtlingTools
{
    /// <summary>
    /// Fixed description of one tool. Hash is the stable hash of Id: it keys ToolsByHash, matches
    /// an equipped item by its drop prefab name, and is the value written under MotorKey. Prefab is
    /// filled by the first Register call and reused by later ones.
    /// </summary>
    private sealed class Tool
    {
        public readonly string Id;
        public readonly string Mesh;
        public readonly string Name;
        public readonly string Target;
        public readonly int Hash;
        public readonly (string Prefab, int Amount)[] Cost;
        public GameObject Prefab;

        public Tool(string id, string mesh, string name, string target,
            (string Prefab, int Amount)[] cost)
        {
            Id = id;
            Mesh = mesh;
            Name = name;
            Target = target;
            Hash = id.GetStableHashCode();
            Cost = cost;
        }
    }

    internal const string Chainsaw = "solrenia_surtling_chainsaw";
    internal const string Drill = "solrenia_surtling_drill";

    // The Surtling Hauler is a cloned Cart registered as its own scene prefab.
    internal const string Hauler = "solrenia_surtling_hauler";

    /// <summary>
    /// Read by SurtlingMotor; holds the hash of the tool whose motor is running, or 0 when none is.
    /// </summary>
    internal const string MotorKey = "solrenia.alririo.harvest.motor";
    private const string FuelKey = "solrenia.alririo.harvest.charge";
    internal const string PackFuelKey = "solrenia.alririo.surtling.pack.lit";
    /// <summary>
    /// One Coal gives 8 pulses; at one pulse per 0.19 s that is about 1.5 s of held work.
    /// </summary>
    private const int PulsesPerCoal = 8;
    private static readonly Tool[] Tools =
    [
        new Tool(Chainsaw, "surtling-chainsaw", "Surtling Chainsaw", "trees and logs",
        [("Bronze", 18), ("RoundLog", 8), ("SurtlingCore", 5)]),
        new Tool(Drill, "surtling-drill", "Surtling Drill", "rock and ore",
        [("Bronze", 20), ("RoundLog", 6), ("SurtlingCore", 6)])
    ];
    private static readonly (string Prefab, int Amount)[] HaulerCost =
    [
        ("FineWood", 24), ("BronzeNails", 20), ("Resin", 12), ("SurtlingCore", 2)
    ];
    /// <summary>
    /// Built once from Tools at type initialisation; ToDictionary throws on two tools with the same
    /// id.
    /// </summary>
    private static readonly Dictionary<int, Tool> ToolsByHash = Tools.ToDictionary(tool => tool.Hash);
    /// <summary>
    /// Keyed by Player object, so each player's Controls record is created on first use and
    /// released with that Player, with no cleanup code.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, Controls> Inputs = new();
    private static Transform holder;
    private static GameObject hauler;

    // Other patches may already wrap ObjectDB.Awake, CopyOtherDB, Player.Update
    // and Player.SetControls. Priority 0 fixes where these hooks run among them.
    private static IModHost host;

    /// <summary>
    /// Every hook is installed with Priority.Last, except FuelTooltip, which keeps the default
    /// priority.
    /// </summary>
    internal static void Apply(string pluginId, IModHost modHost)
    {
        host = modHost;
        var harmony = new Harmony(pluginId);
        void After(Type type, string target, string method)
        {
            harmony.Patch(AccessTools.Method(type, target),
                postfix: new HarmonyMethod(typeof(SurtlingTools), method) { priority = Priority.Last });
        }

        After(typeof(ObjectDB), nameof(ObjectDB.Awake), nameof(Register));
        After(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), nameof(Register));
        After(typeof(ZNetScene), nameof(ZNetScene.Awake), nameof(RegisterScene));
        After(typeof(Player), nameof(Player.Update), nameof(UpdateTools));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
            prefix: new HarmonyMethod(typeof(SurtlingTools), nameof(ReadTrigger))
            { priority = Priority.Last });
        // The GetTooltip overload is picked by its exact parameter list.
        harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)]),
            postfix: new HarmonyMethod(typeof(SurtlingTools), nameof(FuelTooltip)));
        // SurtlingHarvest installs its own patches on the same Harmony instance.
        SurtlingHarvest.Apply(harmony);
    }

    /// <summary>
    /// Register skips the hauler and scene prefabs while ZNetScene.instance is null, so this second
    /// pass adds them once the scene exists.
    /// </summary>
    private static void RegisterScene(ZNetScene __instance)
    {
        if (ObjectDB.instance != null) Register(ObjectDB.instance);
    }

    /// <summary>
    /// Runs after ObjectDB.Awake, after CopyOtherDB and after the scene's Awake. Each tool prefab
    /// is built once, and each addition to the item list or build pieces is checked first. Returns
    /// early without the arbalest or the hammer.
    /// </summary>
    private static void Register(ObjectDB __instance)
    {
        GameObject bow = __instance.GetItemPrefab("CrossbowArbalest");
        GameObject hammer = __instance.GetItemPrefab("Hammer");
        if (bow == null || hammer == null) return;
        List<GameObject> pieces = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        foreach (Tool spec in Tools)
        {
            if (spec.Prefab == null) spec.Prefab = BuildTool(__instance, bow, spec);
            if (!__instance.m_items.Contains(spec.Prefab)) __instance.m_items.Add(spec.Prefab);
            ItemRegistration.RegisterRecipe(__instance, spec.Prefab, "forge", spec.Cost, pieces: pieces);
        }
        ItemRegistration.Refresh(__instance);
        // The hauler and the scene prefabs need the scene database.
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return;
        // Look up the Cart in the scene first, then among the hammer's build pieces.
        GameObject cart = scene.GetPrefab("Cart")
            ?? pieces.Find(piece => piece.name == "Cart");
        // Built only when every cost item exists, because BuildHauler reads each cost's prefab
        // without a null check.
        if (hauler == null && cart != null
            && HaulerCost.All(cost => __instance.GetItemPrefab(cost.Prefab) != null))
            hauler = BuildHauler(__instance, cart, pieces);
        if (hauler != null && !pieces.Contains(hauler)) pieces.Add(hauler);
        GameObject backpack = SurtlingBackpack.Register(__instance, scene, host);
        ItemRegistration.Refresh(__instance);
        // Null entries are dropped, and an asset is passed on unless the scene already maps its
        // name to that very object, so repeated calls add nothing twice.
        GameObject[] physicalAssets = [.. Tools.Select(tool => tool.Prefab), hauler, backpack];
        host.AddPrefabs(scene, [.. physicalAssets.Where(asset => asset != null
            && scene.GetPrefab(asset.name) != asset)]);
    }

    private static GameObject BuildTool(ObjectDB db, GameObject stock, Tool tool)
    {
        GameObject clone = ItemRegistration.CloneItem(stock, tool.Id, out ItemDrop.ItemData.SharedData shared);
        shared.m_name = tool.Name;
        shared.m_description = $"Wear a Surtling Engine Pack filled with Coal, then hold primary attack to harvest {tool.Target}. " +
            $"One Coal powers {PulsesPerCoal} work pulses. Harvests go into your engine pack first.";
        shared.m_icons = [Files.PrefabIcon(host, tool.Id, Files.Icon(host, tool.Mesh))];
        shared.m_weight = tool.Id == Chainsaw ? 3f : 3.5f;
        shared.m_useDurability = false;
        shared.m_maxQuality = 1;
        // Default values zero every damage type.
        shared.m_damages = default;
        shared.m_damagesPerLevel = default;
        // The tools deal no damage of their own and fire no projectile.
        shared.m_ammoType = "";
        shared.m_attack = new Attack();
        shared.m_secondaryAttack = new Attack();
        shared.m_skillType = tool.Id == Chainsaw ? Skills.SkillType.WoodCutting : Skills.SkillType.Pickaxes;
        // The crossbow's loading state does not apply to the tools.
        Transform pose = clone.transform.Find("attach");
        pose.GetComponent<WeaponLoadState>().enabled = false;
        // Hide the crossbow model and build the tool's frame and rotor in its place.
        foreach (Transform child in pose) child.gameObject.SetActive(false);
        GameObject frame = ItemModel.BuildModel(db, host, pose, tool.Mesh + "-frame");
        GameObject rotor = ItemModel.BuildModel(db, host, frame.transform, tool.Mesh + "-rotor");
        bool chain = tool.Id == Chainsaw;
        // Rotor offsets are local to the frame; the chainsaw's rotor spins about its right axis
        // and the drill's about its forward axis.
        rotor.transform.localPosition = chain
            ? new Vector3(0.094f, 0.034f, 0.176f)
            : new Vector3(0f, 0.044f, 0.217f);
        // The tool hash lets the motor match the value the holder writes under MotorKey.
        frame.AddComponent<SurtlingMotor>()
            .Configure(rotor.transform, chain ? Vector3.right : Vector3.forward, tool.Hash);
        return clone;
    }

    // A Cart clone with its own name, icon, cost and cargo size.
    private static GameObject BuildHauler(ObjectDB db, GameObject stock, List<GameObject> pieces)
    {
        // The inactive holder keeps the cloned Cart inactive, so it does not act as a live cart in
        // the world. DontDestroyOnLoad keeps it across scene loads.
        if (holder == null)
        {
            holder = new GameObject("Surtling hauler prefab").transform;
            holder.gameObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder.gameObject);
        }
        GameObject clone = UnityEngine.Object.Instantiate(stock, holder, false);
        clone.name = Hauler;
        Piece piece = clone.GetComponent<Piece>();
        piece.m_name = "Surtling Hauler";
        piece.m_description = "An old furnace-topped cargo cart. Harvesting tools now send materials to the Surtling Engine Pack.";
        piece.m_icon = Files.PrefabIcon(host, Hauler, piece.m_icon);
        piece.m_category = Piece.PieceCategory.Crafting;
        // Left null when the hammer has no piece_workbench.
        piece.m_craftingStation = pieces.Find(prefab => prefab.name == "piece_workbench")
            ?.GetComponent<CraftingStation>();
        piece.m_resources = [.. HaulerCost.Select(cost => new Piece.Requirement
        {
            m_resItem = db.GetItemPrefab(cost.Prefab).GetComponent<ItemDrop>(),
            m_amount = cost.Amount,
            m_recover = true
        })];

        Vagon vehicle = clone.GetComponent<Vagon>();
        vehicle.m_name = piece.m_name;
        TowBalance.BalanceStockChassis(vehicle);
        vehicle.m_itemWeightMassFactor = 0.08f;
        vehicle.m_container.m_name = "Surtling Hauler Cargo";
        // 8 by 4 gives 32 cargo slots.
        vehicle.m_container.m_width = 8;
        vehicle.m_container.m_height = 4;
        HaulerArt.Build(db, vehicle);
        return clone;
    }

    /// <summary>
    /// Identifies a tool by hashing its drop prefab's name; a null item or missing drop prefab
    /// yields null.
    /// </summary>
    private static Tool EquippedTool(ItemDrop.ItemData item)
    {
        string prefab = item?.m_dropPrefab?.name;
        return prefab != null && ToolsByHash.TryGetValue(prefab.GetStableHashCode(), out Tool tool) ? tool : null;
    }

    /// <summary>
    /// Every field is a Time.time deadline in seconds.
    /// </summary>
    private sealed class Controls
    {
        public float InputUntil;
        public float MotorUntil;
        public float NextWork;
        public float NextFuelHint;
        public float NextCollect;
    }

    /// <summary>
    /// Acts only for the local player holding a tool. A press at t = 10 sets InputUntil to 10.22;
    /// with no press it becomes 0, so a release stops work on the next update. All four attack
    /// flags are cleared even when only secondary attack was pressed.
    /// </summary>
    private static void ReadTrigger(Player __instance, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold)
    {
        if (__instance != Player.m_localPlayer || EquippedTool(__instance.GetCurrentWeapon()) == null) return;
        // Remember the held trigger for 220 ms and suppress the vanilla attacks
        // while a tool is equipped.
        Inputs.GetOrCreateValue(__instance).InputUntil = attackHold || attack
            ? Time.time + 0.22f : 0f;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
    }

    /// <summary>
    /// Runs only for the local player when that player owns its network view.
    /// </summary>
    private static void UpdateTools(Player __instance, ZNetView ___m_nview)
    {
        if (__instance != Player.m_localPlayer || ___m_nview == null
            || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;

        Controls c = Inputs.GetOrCreateValue(__instance);
        ItemDrop.ItemData pack = SurtlingBackpack.Equipped(__instance);
        Inventory cargo = pack == null ? null : SurtlingBackpack.Contents(pack);
        ItemDrop.ItemData item = __instance.GetCurrentWeapon();
        Tool equipped = EquippedTool(item);
        // Work needs a tool, a trigger seen within 220 ms, and a player free to act: not attached,
        // dead, dodging, blocking, teleporting or in a minor action.
        bool held = equipped != null && c.InputUntil >= Time.time
            && __instance.CanMove() && !__instance.IsAttached() && !__instance.IsDead() && !__instance.InIntro()
            && !__instance.IsTeleporting() && !__instance.InDodge() && !__instance.IsBlocking()
            && !__instance.InMinorAction() && !VehicleUse.InputBlocked();
        // NextWork advances whether or not the pulse succeeds, so failed pulses and the hint check
        // are paced at 0.19 s as well.
        if (held && Time.time >= c.NextWork)
        {
            c.NextWork = Time.time + 0.19f;
            // Fuel is spent only after FindTarget finds something and a pack is worn, so pulses at
            // empty air cost nothing.
            if (SurtlingHarvest.FindTarget(__instance, equipped.Id == Chainsaw, out IDestructible target, out RaycastHit hit)
                && pack is not null && SpendFuel(item, pack, cargo))
            {
                c.MotorUntil = Time.time + .28f;
                SurtlingHarvest.Strike(__instance, equipped.Id == Chainsaw, target, hit);
            }
            else if (target is not null && Time.time >= c.NextFuelHint)
            {
                c.NextFuelHint = Time.time + 1.4f;
                __instance.Message(MessageHud.MessageType.Center,
                    pack is null ? "Wear a Surtling Engine Pack." : "Add Coal to the Surtling Engine Pack.");
            }
        }
        // A strike at 5.00 sets MotorUntil to 5.28; the next pulse at 5.19 extends it to 5.47, so
        // steady work keeps the hash set and it drops to 0 about 0.28 s after the last strike.
        int motorHash = held && Time.time < c.MotorUntil ? equipped.Hash : 0;
        ZDO work = ___m_nview.GetZDO();
        // Written only on change, avoiding a ZDO write every frame.
        if (work.GetInt(MotorKey, 0) != motorHash) work.Set(MotorKey, motorHash);
        // The pack counts as lit when it holds charge or any Coal.
        bool warmPack = pack is not null && cargo is not null && !__instance.IsDead()
            && (SurtlingBackpack.Fuel(pack) > 0 || cargo.GetItem("Coal", -1, true) != null);
        if (work.GetBool(PackFuelKey) != warmPack) work.Set(PackFuelKey, warmPack);

        // Periodically collect nearby harvested drops into the engine pack.
        if (!__instance.IsDead() && !__instance.IsTeleporting() && Time.time >= c.NextCollect)
        {
            c.NextCollect = Time.time + .16f;
            // Runs every 0.16 s, with or without a tool; cargo is null when no pack is worn.
            SurtlingHarvest.Collect(__instance, cargo);
        }
    }

    /// <summary>
    /// A missing or unparsable value reads as 0, and any value is clamped to 0 through 7.
    /// </summary>
    private static int ReadFuel(ItemDrop.ItemData item)
    {
        return item.m_customData.TryGetValue(FuelKey, out string text)
            && int.TryParse(text, out int remaining)
            ? Mathf.Clamp(remaining, 0, PulsesPerCoal - 1) : 0;
    }

    /// <summary>
    /// Charge comes first from the pack, then from leftover charge stored on the tool, then from
    /// one Coal. With the pack at 0 and the tool holding "3", the tool's key is removed and the
    /// pack is set to 2. With neither, one Coal becomes 8 pulses and the pack is set to 7. Returns
    /// false, changing nothing, when no Coal can be removed.
    /// </summary>
    private static bool SpendFuel(ItemDrop.ItemData tool, ItemDrop.ItemData pack, Inventory cargo)
    {
        int loaded = SurtlingBackpack.Fuel(pack);
        if (loaded == 0)
        {
            loaded = ReadFuel(tool);
            if (loaded > 0) tool.m_customData.Remove(FuelKey);
            else
            {
                // Otherwise burn one Coal from the pack's contents.
                ItemDrop.ItemData coal = cargo.GetItem("Coal", -1, true);
                if (coal == null || !cargo.RemoveItem(coal, 1)) return false;
                loaded = PulsesPerCoal;
            }
        }
        SurtlingBackpack.SetFuel(pack, loaded - 1);
        return true;
    }

    /// <summary>
    /// Only for tool items outside crafting and appended views. The figure is the pack's current
    /// charge and does not count Coal still in the cargo.
    /// </summary>
    private static void FuelTooltip(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
    {
        if (crafting || appending || EquippedTool(item) == null) return;
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData backpack = player is null ? null : SurtlingBackpack.Equipped(player);
        if (backpack != null)
            __result += $"\nEngine charge <color=orange>{SurtlingBackpack.Fuel(backpack)} work pulses</color>";
    }
}

// Spins the visible rotor while the carrying character's ZDO reports this tool's
// motor running and the tool held.
public sealed class SurtlingMotor : MonoBehaviour
{
    /// <summary>
    /// Serialized fields set by Configure on the prefab are copied by Unity into each instantiated
    /// tool.
    /// </summary>
    [SerializeField] private Transform rotor;
    [SerializeField] private Vector3 axis;
    [SerializeField] private int toolHash;
    private ZNetView player;
    private Quaternion rest;
    private float angle;
    private float rpm;
    private bool running;
    private AudioSource sound;

    internal void Configure(Transform part, Vector3 rotationAxis, int hash)
    {
        rotor = part;
        axis = rotationAxis;
        toolHash = hash;
    }

    /// <summary>
    /// Disables itself when no Player is found among its parents, as for a dropped tool.
    /// </summary>
    private void Start()
    {
        player = GetComponentInParent<Player>()?.GetComponent<ZNetView>();
        if (player == null || rotor == null) { enabled = false; return; }
        rest = rotor.localRotation;
        AudioClip clip = ZNetScene.instance?.GetPrefab("sfx_build_hammer_metal")?
            .GetComponentInChildren<ZSFX>(true)?.m_audioClips?.FirstOrDefault();
        if (clip != null)
        {
            // The metal hammer sound doubles as the motor sound.
            sound = gameObject.AddComponent<AudioSource>();
            sound.clip = clip;
            sound.playOnAwake = false;
            sound.outputAudioMixerGroup = ZNetScene.instance.GetPrefab("sfx_build_hammer_metal")
                ?.GetComponentInChildren<ZSFX>(true)?.GetComponent<AudioSource>()?.outputAudioMixerGroup;
            sound.spatialBlend = 1f;
            sound.minDistance = 1.3f;
            sound.maxDistance = 12f;
            sound.volume = .31f;
            sound.pitch = 1.23f;
        }
    }

    /// <summary>
    /// The motor spins only when MotorKey holds this tool's hash and the character holds an item
    /// with that hash in the right or left hand.
    /// </summary>
    private void Update()
    {
        ZDO work = player.IsValid() ? player.GetZDO() : null;
        bool spinning = work != null && work.GetInt(SurtlingTools.MotorKey) == toolHash
            && (work.GetInt(ZDOVars.s_rightItem) == toolHash || work.GetInt(ZDOVars.s_leftItem) == toolHash);
        // The sound starts only on the change from stopped to spinning.
        if (spinning && !running && sound != null) sound.Play();
        running = spinning;

        // Ease the rotor speed up and down instead of snapping it.
        rpm = Mathf.MoveTowards(rpm, spinning ? 460f : 0f, Time.deltaTime * 1600f);
        if (rpm <= 0f) return;
        // Multiplying rpm by 6 gives degrees per second, since 360 / 60 = 6; at 460 rpm that is
        // 2760 degrees per second.
        angle = Mathf.Repeat(angle + rpm * Time.deltaTime * 6f, 360f);
        // The spin is applied on top of the rotor's starting local rotation saved in Start.
        rotor.localRotation = rest * Quaternion.AngleAxis(angle, axis);
    }
}
