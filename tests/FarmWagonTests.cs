/*
 * Drives the shared player through hitching, lowering and towing farm wagons one frame at a time,
 * then checks what each design did to the soil, the crops and its own cargo. Hitch, Frames and Tow
 * set the player's controls and step FrameDriver one frame at a time. Done unhitches and destroys
 * what a test placed and resets input, so the next test starts from the same player. Cultivated
 * and Row read the terrain back and Cargo reads a wagon's container. Cultivate skips towing and
 * sends the strip request straight to the terrain compiler.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AlriRio.Tests;

/// <summary>Farm wagons D1–D4, worked in z -50..-12: the player walks +z, towing the wagon behind.</summary>
public class FarmWagonTests
{
    /// <summary>
    /// P is the one World player that every test moves and controls, so any state a test leaves on
    /// it carries into the next test.
    /// </summary>
    static Player P => World.Player;

    /// <summary>
    /// Reading World.Game runs its getter before any test body touches the world.
    /// </summary>
    public FarmWagonTests() => _ = World.Game;

    /// <summary>Places a wagon with the player 2.6 m ahead of it and hitches it as the player does.</summary>
    static Vagon Hitch(string prefab, float x, float z)
    {
        // The inventory is hidden first because an open container stops Secondary Attack from
        // toggling the implement, as the rake check in D1 shows.
        InventoryGui.instance.Hide();
        // Old messages are cleared so the checks after a hitch, including the empty-message check
        // in the no-build case, see only what this hitch produced.
        P.m_messages.Clear();
        // Both the position and m_lastPosition are set to the spot 2.6 m up +z; for example,
        // Hitch(prefab, -80, -16) stands the player at z -13.4 with the wagon at z -16.
        P.transform.position = P.m_lastPosition = World.Ground(x, z + 2.6f);
        Vagon wagon = World.Place(prefab, World.Ground(x, z)).GetComponent<Vagon>();
        // One Interact hitches the wagon as a player use would; a refused hitch still returns the
        // wagon, unattached, which the ward test relies on.
        wagon.Interact(P, false, false);
        return wagon;
    }

    /// <summary>
    /// Only the move vector, Secondary Attack and Block are passed through; every other SetControls
    /// flag stays false.
    /// </summary>
    static void Controls(Vector3 move, bool secondary = false, bool block = false) =>
        P.SetControls(move, false, false, secondary, false, block, false, false, false, false, false);

    /// <summary>Frames with the controls set each frame; Secondary Attack (with Block) pressed in the first.</summary>
    static void Frames(int count, bool secondary = false, bool block = false)
    {
        for (int i = 0; i < count; i++)
        {
            // Secondary is true only when i is 0, so a press lasts one frame and the next frame
            // releases it, while Block is held on every frame; Frames(2, true) is one press
            // followed by one release.
            Controls(Vector3.zero, secondary && i == 0, block);
            FrameDriver.Step();
        }
    }

    /// <summary>Walks the player metres along +z, one SetControls a frame.</summary>
    static void Tow(float metres)
    {
        // Each frame counts as m_walkSpeed * 0.02 m walked, so the loop runs ceil(metres /
        // (m_walkSpeed * 0.02)) frames; the distance comes from a frame count, not from a measured
        // position.
        for (float done = 0f; done < metres; done += P.m_walkSpeed * 0.02f)
        {
            Controls(Vector3.forward);
            FrameDriver.Step();
        }
        // One last frame with no movement brings the player to rest before the next step.
        Controls(Vector3.zero);
        FrameDriver.Step();
    }

    /// <summary>
    /// Takes components rather than GameObjects, so wagons, plants and bare transforms can all be
    /// passed.
    /// </summary>
    static void Done(params Component[] placed)
    {
        foreach (Component thing in placed)
        {
            // Null covers objects a test has already seen destroyed, such as harvested crops,
            // because Unity makes a destroyed component compare equal to null.
            if (thing == null) continue;
            // A wagon still hitched to the player is unhitched before it is destroyed.
            if (thing.GetComponent<Vagon>() is Vagon wagon && wagon.IsAttached(P)) wagon.Interact(P, false, false);
            ZNetScene.instance.Destroy(thing.gameObject);
        }
        // The P key held in D1, the controls and the inventory view are shared across tests, so
        // they are reset here.
        ZInput.SetKey(KeyCode.P, false);
        Controls(Vector3.zero);
        InventoryGui.instance.Hide();
    }

    static bool Cultivated(float x, float z) => Heightmap.FindHeightmap(new Vector3(x, 0f, z)).IsCultivated(new Vector3(x, 0f, z));

    /// <summary>Cultivated vertices across the row at z, x from x0 to x1.</summary>
    static int Row(float z, int x0, int x1) => Enumerable.Range(x0, x1 - x0 + 1).Count(x => Cultivated(x, z));

    /// <summary>
    /// The wagon's container inventory, from which the sower draws seed and into which the combine
    /// puts its harvest.
    /// </summary>
    static Inventory Cargo(Vagon wagon) => wagon.m_container.GetInventory();
    static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);

    /// <summary>
    /// Checks an unhitched plow first, then shows that Secondary Attack fires the crossbow with no
    /// wagon hitched, so an unchanged attack count later proves the hitched wagon took that input.
    /// </summary>
    [Fact]
    public void D1_HitchingShowsKeysTogglesTheImplementAndBlocksWeapons()
    {
        // Unhitched, the plow's rigidbody carries only its base mass, and its hover text offers to
        // tow it with the implement raised.
        Vagon plow = World.Place("solrenia_flint_plow", World.Ground(-80f, -16f)).GetComponent<Vagon>();
        Assert.Equal(plow.m_baseMass, plow.GetComponent<Rigidbody>().mass);
        Assert.Contains("Tow wagon\nImplement raised", plow.GetHoverText());
        Done(plow);

        ItemDrop.ItemData bow = P.GetInventory().AddItem(Item("CrossbowArbalest"), 1);
        P.EquipItem(bow);
        int attacks = P.m_attacksStarted;
        Frames(1, true);
        Assert.Equal(++attacks, P.m_attacksStarted);

        // Cues are counted before hitching so that Skip(cues) below searches only past that count
        // for the hammer sound within 0.1 m of the plow.
        int cues = Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None).Length;
        plow = Hitch("solrenia_flint_plow", -80f, -16f);
        Assert.True(plow.IsAttached(P));
        Assert.Equal("Towing wagon. Mouse 3 / P raises or lowers the implement.", World.LastMessage);
        Assert.Contains(Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None).Skip(cues), sfx =>
            sfx.name.StartsWith("sfx_build_hammer_wood") && Vector3.Distance(sfx.transform.position, plow.transform.position) < 0.1f);
        Assert.Contains("Unhitch\nImplement raised\n[<color=yellow><b>Mouse 3 / P</b></color>] Raise or lower", plow.GetHoverText());

        // One press of Secondary Attack lowers the implement.
        Frames(2, true);
        Assert.Equal("Implement lowered", World.LastMessage);
        Assert.Contains("Implement lowered", plow.GetHoverText());
        // Holding P over three frames ends with the implement raised.
        ZInput.SetKey(KeyCode.P, true);
        Frames(3);
        Assert.Equal("Implement raised", World.LastMessage);
        // The attack count still matches the unhitched press, so neither Secondary Attack nor P
        // started a crossbow attack while towing.
        Assert.Equal(attacks, P.m_attacksStarted);
        P.UnequipItem(bow);
        P.GetInventory().RemoveItem(bow);
        Done(plow);

        Vagon rake = Hitch("solrenia_flint_stone_rake", -70f, -16f);
        Assert.StartsWith("Towing stone rake.", World.LastMessage);
        // With the rake's container open, Secondary Attack with Block changes nothing and the
        // hitch message stays; once the container is hidden, the same input lowers the rake and
        // turns grading on.
        InventoryGui.instance.Show(rake.m_container);
        Frames(2, true, true);
        Assert.StartsWith("Towing stone rake.", World.LastMessage);
        InventoryGui.instance.Hide();
        Frames(2, true, true);
        Assert.Equal("Grading on. Tow forward to level the strip.", World.LastMessage);
        Assert.Contains("Implement lowered\n", rake.GetHoverText());
        Assert.Contains("Grading on", rake.GetHoverText());
        Done(rake);
    }

    [Fact]
    public void D1_TowingIsRefusedInAnothersWardAndInANoBuildPlace()
    {
        // An enabled guard stone whose Piece creator is 777 stands on the wagon's spot, and the
        // player is not permitted in it.
        var ward = new GameObject("guard_stone");
        ward.transform.position = World.Ground(-60f, -16f);
        ward.AddComponent<ZNetView>();
        ward.AddComponent<Piece>().SetCreator(777L, "Other");
        PrivateArea area = ward.AddComponent<PrivateArea>();
        area.SetEnabled(true);
        Vagon wagon = Hitch("solrenia_bronze_plow", -60f, -16f);
        Assert.False(wagon.IsAttached(P));
        // Disabling the ward lets the hitch through, and the second Interact unhitches so the next
        // Interact tests hitching again.
        area.SetEnabled(false);
        wagon.Interact(P, false, false);
        Assert.True(wagon.IsAttached(P));
        wagon.Interact(P, false, false);
        area.SetEnabled(true);
        // With the ward enabled again but the player added as permitted, hitching succeeds.
        area.AddPermitted(P.GetPlayerID());
        wagon.Interact(P, false, false);
        Assert.True(wagon.IsAttached(P));
        Done(wagon, ward.transform);

        // A Location named Runestone on the spot also refuses the hitch, and P.m_messages stays
        // empty, so this refusal shows no message.
        var place = new GameObject("Runestone").AddComponent<Location>();
        place.transform.position = World.Ground(-60f, -16f);
        wagon = Hitch("solrenia_bronze_plow", -60f, -16f);
        Assert.False(wagon.IsAttached(P));
        Assert.Empty(P.m_messages);
        Done(wagon, place);
    }

    [Fact]
    public void D2_PlowCultivatesAStripThreeOrSixRowsWide()
    {
        // The flint plow cuts 3 rows and the bronze plow 6, at x -75 and -55 so the two strips
        // stay apart.
        foreach ((string design, float x, int rows) in new[] { ("solrenia_flint_plow", -75f, 3), ("solrenia_bronze_plow", -55f, 6) })
        {
            // The wagon starts at z -44 with the player at -41.4; the first 4 m are towed raised,
            // then one press lowers the implement for 16 m more.
            Vagon plow = Hitch(design, x, -44f);
            Tow(4f);
            Frames(2, true);
            Tow(16f);
            Done(plow);
            // Row -44, which the wagon crossed while raised, has no cultivated vertex; at z -34
            // the flint strip spans 2 * (int)2.7 + 1 = 5 vertices and the bronze strip 2 *
            // (int)5.4 + 1 = 11, out of the 15 counted.
            Assert.Equal(0, Row(-44f, (int)x - 7, (int)x + 7));
            // Vertices 1 m apart within half the strip, rows * 0.9 m, either side.
            Assert.Equal(2 * (int)(rows * 0.9f) + 1, Row(-34f, (int)x - 7, (int)x + 7));
        }
    }

    /// <summary>
    /// Prepares soil for the seed tests: a bronze plow lowered at its start and towed the given
    /// metres from (x, z).
    /// </summary>
    static void Plow(float x, float z, float metres)
    {
        Vagon plow = Hitch("solrenia_bronze_plow", x, z);
        Frames(2, true);
        Tow(metres);
        Done(plow);
    }

    /// <summary>
    /// Finds every plant strictly between x0 and x1 and south of z -12, so each sow test counts
    /// only plants in its own strip.
    /// </summary>
    static Plant[] Sown(float x0, float x1) => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
        .Where(plant => plant.transform.position.x > x0 && plant.transform.position.x < x1 && plant.transform.position.z < -12f).ToArray();

    [Fact]
    public void D3_SeedWagonSowsOneCropPerLaneFromTheHopper()
    {
        // A 20 m bronze strip from z -46 gives the sower plowed soil along its whole 12 m run.
        Plow(-35f, -46f, 20f);
        Vagon sower = Hitch("solrenia_flint_sower", -35f, -46f);
        // 30 seeds go in, and 12 left afterwards means 18 were planted, one per plant.
        Cargo(sower).AddItem(Item("solrenia_crop_oats_seed"), 30);
        Frames(2, true);
        Tow(12f);
        Plant[] sown = Sown(-38f, -32f);
        Done(sower);
        // Six rows, 1.8 m apart, in three lanes 1.8 m apart, on the plowed soil.
        Assert.Equal(18, sown.Length);
        Assert.Equal(12, Cargo(sower).CountItems("Oat Seeds"));
        // Positions are rounded to 0.1 m before comparing; the three lanes sit at the strip
        // centre, -35, and 1.8 m to either side.
        Assert.Equal(new[] { -36.8f, -35f, -33.2f }, sown.Select(plant => Mathf.Round(plant.transform.position.x * 10f) / 10f).Distinct().OrderBy(x => x));
        Assert.All(sown, plant => Assert.True(Cultivated(plant.transform.position.x, plant.transform.position.z)));
        // The plants are destroyed so later plant searches don't find them.
        Done(sown);
    }

    /// <summary>Tows a flint seed wagon 3 m lowered from z -46 with the seeds given; returns the player's last message.</summary>
    static string Sow(float x, string seed)
    {
        Vagon sower = Hitch("solrenia_flint_sower", x, -46f);
        // A null seed leaves the hopper empty, which gives the first refusal message.
        if (seed != null) Cargo(sower).AddItem(Item(seed), 10);
        Frames(2, true);
        Tow(3f);
        Done(sower);
        return World.LastMessage;
    }

    [Fact]
    public void D3_SeedWagonSaysWhyItCannotSow()
    {
        // The bronze strip at x -15 is 6 rows, about 5.4 m either side, so x -12.3 lies on
        // cultivated soil and x -5 does not.
        Plow(-15f, -46f, 20f);
        Assert.Equal("Add field seeds or replantable crops to the hopper.", Sow(-12.3f, null));
        // Pea seeds get the biome message, so being a field seed is not enough.
        Assert.Equal("The crops in the hopper cannot grow in this biome.", Sow(-12.3f, "solrenia_crop_peas_seed"));
        Assert.Equal("Tow the Seed Wagon over cultivated soil.", Sow(-5f, "solrenia_crop_oats_seed"));
        // The rock sits 1 m ahead of the sower's start, on the plowed strip.
        GameObject rock = World.Place("Rock_7", World.Ground(-12.3f, -45f));
        Assert.Equal("The seed rows are blocked. Use open soil with room between plants.", Sow(-12.3f, "solrenia_crop_oats_seed"));
        Done(rock.transform);
        // None of these runs planted anything between x -21 and 0.
        Assert.Empty(Sown(-21f, 0f));
    }

    [Fact]
    public void D4_CombineHarvestsRipeFieldCropsInItsStripIntoItsCargo()
    {
        // Four ripe oat plants lie across row z -36 at x 18.2, 20, 21.8 and 23.5, plus a wild oat
        // at (20, -38); the combine is towed up x 20 from z -46.
        Pickable[] crops = new[] { 18.2f, 20f, 21.8f, 23.5f }.Select(x => World.Place("solrenia_crop_oats_harvest", World.Ground(x, -36f)))
            .Append(World.Place("solrenia_crop_oats_wild", World.Ground(20f, -38f))).Select(crop => crop.GetComponent<Pickable>()).ToArray();
        Vagon combine = Hitch("solrenia_flint_combine", 20f, -46f);
        Frames(2, true);
        Tow(16f);
        Done(combine);
        // The three plants inside the strip yield six Oats and six Oat Seeds in total, all in the
        // cargo.
        Assert.Equal(6, Cargo(combine).CountItems("Oats"));
        Assert.Equal(6, Cargo(combine).CountItems("Oat Seeds"));
        // Harvested plants are destroyed and compare equal to null; the plant at x 23.5, 3.5 m off
        // centre, and the wild oat stay unpicked.
        Assert.All(crops.Take(3), crop => Assert.True(crop == null));
        Assert.All(crops.Skip(3), crop => Assert.False(crop.GetPicked()));
        // No item lies within 10 m of the row, so nothing was dropped on the ground.
        Assert.DoesNotContain(ItemDrop.s_instances, drop => Vector3.Distance(drop.transform.position, World.Ground(20f, -36f)) < 10f);
        Done(crops);
    }

    [Fact]
    public void D4_CombineWarnsWhenItsCargoIsFullAndLeavesTheCrop()
    {
        // The crop sits 1.5 m behind the wagon's spot, and the combine is only lowered here, never
        // towed.
        Pickable crop = World.Place("solrenia_crop_oats_harvest", World.Ground(50f, -47.5f)).GetComponent<Pickable>();
        Vagon combine = Hitch("solrenia_flint_combine", 50f, -46f);
        // 16 * 50 Stone is added so that no slot is left free, which the message then confirms.
        Cargo(combine).AddItem(Item("Stone"), 16 * 50);
        Frames(2, true);
        Assert.Equal("Harvest cargo has no free slots.", World.LastMessage);
        Assert.False(crop.GetPicked());
        Done(combine, crop);
    }

    /// <summary>
    /// Builds the strip request by hand, writing the wagon uid, the driver ZDOID, the centre at
    /// (70, z) and the heading in that order. Sends FA_CultivateStrip to the net view of the
    /// terrain compiler under the centre. Returns true if the centre point became cultivated.
    /// </summary>
    static bool Cultivate(Vagon wagon, float z, Vector3 heading)
    {
        Vector3 center = World.Ground(70f, z);
        var packet = new ZPackage();
        packet.Write(wagon.GetComponent<ZNetView>().GetZDO().m_uid);
        packet.Write(P.GetZDOID());
        packet.Write(center);
        packet.Write(heading);
        Heightmap.FindHeightmap(center).GetAndCreateTerrainCompiler().GetComponent<ZNetView>().InvokeRPC("FA_CultivateStrip", packet);
        return Cultivated(70f, z);
    }

    [Fact]
    public void D2_CompilerOwnerRefusesAWrongSenderAFarDriverARaisedPlowAndAnotherDesign()
    {
        // The sower is marked deployed by writing its ZDO flag directly, so it counts as lowered
        // but is a different design.
        Vagon sower = World.Place("solrenia_flint_sower", World.Ground(58f, -44f)).GetComponent<Vagon>();
        sower.GetComponent<ZNetView>().GetZDO().Set("solrenia.alririo.farm.deployed", true);
        Vagon plow = Hitch("solrenia_bronze_plow", 70f, -44f);
        // The request is refused while the plow is still raised.
        Assert.False(Cultivate(plow, -40f, Vector3.forward));
        Frames(2, true);
        ZDO record = plow.GetComponent<ZNetView>().GetZDO();
        // With the ZDO owner set to 2 the request is refused; ownership then goes back to this
        // session.
        record.SetOwner(2L);
        Assert.False(Cultivate(plow, -38f, Vector3.forward));
        record.SetOwner(ZDOMan.GetSessionID());
        // A heading tilted upward is refused.
        Assert.False(Cultivate(plow, -36f, new Vector3(0f, 1f, 1f).normalized));
        Assert.False(Cultivate(sower, -34f, Vector3.forward));
        // The player stands at z -41.4, so a centre at z -28.5, 12.9 m away, is refused while z
        // -32, 9.4 m away, is accepted; each check reads its own z.
        Assert.False(Cultivate(plow, -28.5f, Vector3.forward));
        Assert.True(Cultivate(plow, -32f, Vector3.forward));

        Pickable crop = World.Place("solrenia_crop_oats_harvest", World.Ground(70f, -40f)).GetComponent<Pickable>();
        // A combine request that names the plow's uid leaves the ripe crop unpicked.
        crop.GetComponent<ZNetView>().InvokeRPC("FA_CombineCrop", record.m_uid);
        Assert.False(crop.GetPicked());
        Done(plow, sower, crop);
    }
}
