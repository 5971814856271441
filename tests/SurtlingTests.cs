/*
 * Tests the surtling chainsaw, drill, engine pack and hauler by stepping the shared player frame
 * by frame through FrameDriver. Each test starts from Stand, which clears equipment, inventory,
 * open screens and messages. Objects come in through Place, so Dispose can destroy them
 * afterwards. Dispose also removes loose drops in the work area. Attack holds the attack input and
 * logs each change of the pack's Coal/charge state with its time, and the tests compare that log
 * against exact pulse sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solrenia.AlriRio;
using UnityEngine;
using Xunit;
using Item = ItemDrop.ItemData;

namespace AlriRio.Tests;

/// <summary>Surtling tools, engine pack and hauler (E1–E3), worked in x 35..90, z -96..-60.</summary>
public class SurtlingTests : IDisposable
{
    static Player P => World.Player;
    static Inventory Bag => P.GetInventory();
    /// <summary>
    /// This list is per test instance, so Dispose only destroys what the current test placed.
    /// </summary>
    readonly List<GameObject> placed = new();

    public SurtlingTests() => Stand(50f, -80f);

    public void Dispose()
    {
        // Stand empties the bag and unequips everything, so the next test begins with nothing
        // carried.
        Stand(40f, -92f);
        // Unity's bool check skips objects that are already gone, such as a tree the test felled.
        foreach (GameObject go in placed) if (go) go.GetComponent<ZNetView>().Destroy();
        // The loop walks a copy, so destroying drops cannot disturb the collection it iterates.
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
            if (drop && drop.transform.position.x >= 35f && drop.transform.position.z <= -60f) drop.m_nview.Destroy();
    }


    /// <summary>Empty-handed at (x, z) facing +x, with an empty inventory and no screen open.</summary>
    static void Stand(float x, float z)
    {
        // All four slots are cleared, so a pack or tool left over from an earlier test cannot feed
        // or drive this one.
        foreach (Item item in new[] { P.m_rightItem, P.m_leftItem, P.m_shoulderItem, P.m_utilityItem }) P.UnequipItem(item);
        Bag.m_inventory.Clear();
        InventoryGui.instance.Hide();
        P.m_messages.Clear();
        P.transform.position = World.Ground(x, z);
        // Facing +x puts targets placed at a slightly larger x, such as 51.5 or 52, straight in
        // front of the player.
        P.transform.rotation = Quaternion.LookRotation(Vector3.right);
        // One frame passes so the new position and the cleared state take effect before the test
        // acts.
        FrameDriver.Step();
    }

    GameObject Place(string name, float x, float z, GameObject prefab = null)
    {
        // A passed prefab overrides the name lookup. Either way the object is recorded in placed
        // for cleanup.
        GameObject go = UnityEngine.Object.Instantiate(prefab ?? World.Prefab(name), World.Ground(x, z), Quaternion.identity);
        placed.Add(go);
        return go;
    }

    static Item Give(string name, int amount = 1) => Bag.AddItem(World.Prefab(name), amount);

    static Item Equip(string name)
    {
        Item item = Give(name);
        Assert.True(P.EquipItem(item));
        return item;
    }

    /// <summary>Wears the engine pack and puts items into it through the container screen it opens.</summary>
    static Item Wear(params (string name, int amount)[] load)
    {
        // Equipping the pack opens its container screen, and the loop below fills that screen's
        // inventory.
        Item pack = Equip(SurtlingBackpack.Id);
        foreach ((string name, int amount) in load)
            InventoryGui.instance.m_currentContainer.GetInventory().AddItem(World.Prefab(name), amount);
        // The screen is closed because an open screen stops tool work (see the second E1 test).
        InventoryGui.instance.Hide();
        return pack;
    }

    static Inventory Cargo(Item pack) => SurtlingBackpack.Contents(pack);
    /// <summary>
    /// Gives, for example, "2/7" for 2 Coal and 7 charge. With no pack it gives "", which never
    /// changes, so Attack then reports no pulses.
    /// </summary>
    static string State(Item pack) => pack == null ? "" : Cargo(pack).CountItems("Coal") + "/" + SurtlingBackpack.Fuel(pack);

    /// <summary>Holds attack for a time, frame by frame; returns each change of the pack's Coal/charge and its time.</summary>
    static List<(float time, string state)> Attack(float seconds, Item pack = null, float dt = 0.01f)
    {
        var pulses = new List<(float, string)>();
        string last = State(pack);
        // With the defaults, 0.3 s at 0.01 s per frame is 30 frames.
        for (int i = 0; i < Mathf.RoundToInt(seconds / dt); i++)
        {
            // The third flag is attack held. It is set again every frame so the hold never lapses.
            P.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false);
            FrameDriver.Step(dt);
            // last is updated inside the call, so each entry records a change from the state
            // before it.
            if (State(pack) != last) pulses.Add((Time.time, last = State(pack)));
        }
        return pulses;
    }

    /// <summary>
    /// Holds the stable hash of the working tool's prefab name, and 0 when no motor runs.
    /// </summary>
    static int Motor(Character who) => who.m_nview.GetZDO().GetInt(SurtlingTools.MotorKey);
    /// <summary>
    /// First throws if the right-hand visual has no child named with "-rotor", which fails the
    /// test.
    /// </summary>
    static Transform Rotor(Humanoid who) => who.m_rightVisual.GetComponentsInChildren<Transform>().First(t => t.name.EndsWith("-rotor"));
    static string Tooltip(Item item) => Item.GetTooltip(item, 1, false, 0f, -1, false);

    [Fact]
    public void E1_ChainsawCutsATreeAndItsLogOnPackCoalIntoThePack()
    {
        // From "3/0", the first pulse burns a Coal and leaves charge 7. "2/7" down to "2/0" is
        // eight pulses per Coal, and the ninth pulse burns the second Coal, giving "1/7".
        Item pack = Wear(("Coal", 3));
        Item saw = Equip(SurtlingTools.Chainsaw);
        int attacks = P.m_attacksStarted;
        Place("Beech1", 51.5f, -80f);
        Quaternion rest = Rotor(P).localRotation;

        var pulses = Attack(0.3f, pack);
        Assert.Equal(saw.m_dropPrefab.name.GetStableHashCode(), Motor(P));
        Assert.NotEqual(rest, Rotor(P).localRotation);
        Assert.True(P.m_rightVisual.GetComponentInChildren<AudioSource>().isPlaying);
        pulses.AddRange(Attack(2.7f, pack));

        // 5 strikes fell the tree (80 health), 4 more break the log it leaves (60): 9 pulses, 2 Coal.
        Assert.Equal(9, pulses.Count);
        // Consecutive pulses must land between 0.185 and 0.205 seconds apart.
        for (int i = 1; i < pulses.Count; i++) Assert.InRange(pulses[i].time - pulses[i - 1].time, 0.185f, 0.205f);
        Assert.Equal(new[] { "2/7", "2/6", "2/5", "2/4", "2/3", "2/2", "2/1", "2/0", "1/7" }, pulses.Select(p => p.state));
        // Only bounds are checked for the wood count. All of it must go to the pack and none to
        // the inventory.
        Assert.InRange(Cargo(pack).CountItems("Wood"), 5, 8);
        Assert.Equal(0, Bag.CountItems("Wood"));
        // Work pulses never start ordinary attacks.
        Assert.Equal(attacks, P.m_attacksStarted);
        Assert.Contains("Engine charge <color=orange>7 work pulses</color>", Tooltip(saw));
        // With the tree and log gone, the motor reads 0 even though attack was held to the end.
        Assert.Equal(0, Motor(P));
        Assert.Empty(P.m_messages);
    }

    [Fact]
    public void E1_ToolsSayWhatIsMissingAndIgnoreWhatIsNotTheirs()
    {
        Item saw = Equip(SurtlingTools.Chainsaw);
        GameObject tree = Place("Beech1", 51.5f, -80f);
        Attack(0.5f);
        Assert.Equal(new[] { "Wear a Surtling Engine Pack." }, P.m_messages);
        Assert.DoesNotContain("Engine charge", Tooltip(saw));

        Item pack = Wear();
        Attack(1.5f, pack);
        Assert.Equal("Add Coal to the Surtling Engine Pack.", World.LastMessage);
        // Two messages in total shows that the missing-Coal warning is not repeated every frame.
        Assert.Equal(2, P.m_messages.Count);

        // With Coal, an open screen stops the work; the drill does not bite a tree; nothing is spent.
        Cargo(pack).AddItem(World.Prefab("Coal"), 1);
        InventoryGui.instance.Show(null);
        Assert.Empty(Attack(0.5f, pack));
        InventoryGui.instance.Hide();
        P.UnequipItem(saw);
        Equip(SurtlingTools.Drill);
        Assert.Empty(Attack(0.5f, pack));
        Assert.Equal(2, P.m_messages.Count);
        // A health of 80 (the unset default) shows that the drill dealt the tree no damage.
        Assert.Equal(80f, tree.GetComponent<ZNetView>().GetZDO().GetFloat("health", 80f));
    }

    [Fact]
    public void E1_ChargeIsDrawnFromThePackThenTheToolThenACoal()
    {
        Item pack = Wear(("Coal", 1));
        Item saw = Equip(SurtlingTools.Chainsaw);
        SurtlingBackpack.SetFuel(pack, 1);
        saw.m_customData["solrenia.alririo.harvest.charge"] = "12";
        Place("Beech1", 51.5f, -80f);
        var pulses = Attack(3f, pack);
        // The tool's 12 is read as 7 and moves into the pack, which pays the pulse from it.
        Assert.Equal(new[] { "1/0", "1/6", "1/5", "1/4", "1/3", "1/2", "1/1", "1/0", "0/7" }, pulses.Select(p => p.state));
        Assert.False(saw.m_customData.ContainsKey("solrenia.alririo.harvest.charge"));
    }

    [Fact]
    public void E1_DrillHarvestFillsThePackThenTheInventoryAndLeavesOthersDrops()
    {
        // The pack holds 48 Stone, so two more top that stack up to 50 and further Stone goes to
        // the inventory.
        Item pack = Wear(("Coal", 2), ("Stone", 48), ("Wood", 300));
        Equip(SurtlingTools.Drill);
        Place("Rock_4", 52f, -80f);
        ItemDrop other = ItemDrop.DropItem(World.Prefab("Resin").GetComponent<ItemDrop>().m_itemData, 3, P.transform.position, Quaternion.identity);
        Assert.Equal(3, Attack(1f, pack).Count);
        Assert.Equal(50, Cargo(pack).CountItems("Stone"));
        Assert.InRange(Bag.CountItems("Stone"), 1, 3);
        // A nearby drop that the tool did not make stays in the world and is not collected.
        Assert.True(other && other.m_nview.IsValid());
        Assert.Equal(0, Bag.CountItems("Resin"));
    }

    [Fact]
    public void E1_MotorSpinsForTheToolInHandThatTheZdoNames()
    {
        Player other = Place("Player", 45f, -70f).GetComponent<Player>();
        Item drill = other.GetInventory().AddItem(World.Prefab(SurtlingTools.Drill), 1);
        Assert.True(other.EquipItem(drill));
        Transform rotor = Rotor(other);
        Quaternion rest = rotor.localRotation;
        ZDO zdo = other.m_nview.GetZDO();
        FrameDriver.Run(0.2f);
        // With no motor value set, the rotor stays still.
        Assert.Equal(rest, rotor.localRotation);
        zdo.Set(SurtlingTools.MotorKey, SurtlingTools.Chainsaw.GetStableHashCode());
        FrameDriver.Run(0.2f);
        // A motor value naming a tool other than the drill in hand also leaves the rotor still.
        Assert.Equal(rest, rotor.localRotation);
        zdo.Set(SurtlingTools.MotorKey, SurtlingTools.Drill.GetStableHashCode());
        FrameDriver.Run(0.2f);
        Assert.NotEqual(rest, rotor.localRotation);
    }

    [Fact]
    public void E2_EnginePackKeepsContentsAndChargeOffAndOnAndThroughSaveAndLoad()
    {
        Item pack = Wear(("Coal", 5));
        Equip(SurtlingTools.Drill);
        Place("Rock_4", 52f, -80f);
        Attack(1f, pack);
        int stone = Cargo(pack).CountItems("Stone");
        Assert.InRange(stone, 3, 5);
        // One second of drilling gives three pulses: "5/0" goes to "4/7", then "4/6", then "4/5".
        Assert.Equal("4/5", State(pack));

        P.UnequipItem(pack);
        Assert.True(P.EquipItem(pack));
        Inventory screen = InventoryGui.instance.m_currentContainer.GetInventory();
        // Re-equipping reopens the screen with the same Coal and Stone.
        Assert.Equal((4, stone), (screen.CountItems("Coal"), screen.CountItems("Stone")));
        InventoryGui.instance.Hide();
        P.UnequipItem(pack);

        var saved = new ZPackage();
        Bag.Save(saved);
        Bag.Load(new ZPackage(saved.GetArray()));
        Item loaded = Bag.GetItem(SurtlingBackpack.Id, -1, true);
        // Loading builds a new item object, yet the contents and charge survive.
        Assert.NotSame(pack, loaded);
        Assert.Equal("4/5", State(loaded));

        Bag.RemoveItem(loaded);
        ItemDrop dropped = ItemDrop.DropItem(loaded, 1, World.Ground(51f, -78f), Quaternion.identity);
        // Dropping the pack and picking it up again must keep its contents and its charge of 5.
        Assert.True(dropped.Interact(P, false, false));
        Item picked = Bag.GetItem(SurtlingBackpack.Id, -1, true);
        Assert.True(P.EquipItem(picked));
        screen = InventoryGui.instance.m_currentContainer.GetInventory();
        Assert.Equal((4, stone), (screen.CountItems("Coal"), screen.CountItems("Stone")));
        Assert.Equal(5, SurtlingBackpack.Fuel(picked));
    }

    [Fact]
    public void E3_SurtlingHaulerCargoIs8By4AndWeighsAFactorOfItsLoad()
    {
        Vagon hauler = Place(SurtlingTools.Hauler, 60f, -70f).GetComponent<Vagon>();
        Assert.True(hauler.m_container.Interact(P, false, false));
        Inventory cargo = InventoryGui.instance.m_currentContainer.GetInventory();
        Assert.Equal((8, 4), (cargo.GetWidth(), cargo.GetHeight()));
        // 32 slots of 50 Stone fill the cargo completely, so even one Wood cannot be added.
        Assert.NotNull(cargo.AddItem(World.Prefab("Stone"), 32 * 50));
        Assert.False(cargo.CanAddItem(World.Prefab("Wood").GetComponent<ItemDrop>().m_itemData, 1));
        InventoryGui.instance.Hide();
        // One frame is stepped before the hauler's mass is read.
        FrameDriver.Step();
        // The expected mass is the base mass plus 0.08 times 3200, which is 256 above base.
        Assert.Equal(hauler.m_baseMass + 3200f * 0.08f, hauler.m_body.mass, 3);
    }
}
