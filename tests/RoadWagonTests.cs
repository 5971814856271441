/*
 * Drives hitched wagons over the test ground frame by frame and checks their work: the stone rake
 * gathering stone and flint and grading, the grader painting a dirt road and clearing saplings and
 * small rocks, and the paver spending one stone per stroke. Other tests send the wagons' RPCs
 * straight to check refusals on ownership and the stones handed back, and wards and locations
 * stopping the work. Hitch sets the player 2.6 m ahead of a wagon facing +x. Press toggles the
 * implement with one frame of Secondary Attack, and Tow walks the player along +x in 0.02 s
 * frames. Paint and Rows read the terrain paint mask. Done unhitches and removes what a test left.
 */
using System.Linq;
using Solrenia.AlriRio;
using UnityEngine;
using Xunit;

namespace AlriRio.Tests;

/// <summary>Stone rake and road wagons D5–D7, worked in z -8..14: the player walks +x, towing the wagon 2.6 m behind.</summary>
public class RoadWagonTests
{
    static Player P => World.Player;

    /// <summary>
    /// World.Game is touched so the shared world loads before any helper uses the player or the
    /// ground.
    /// </summary>
    public RoadWagonTests() => _ = World.Game;

    static GameObject Place(string name, float x, float z) => World.Place(name, World.Ground(x, z));

    /// <summary>Places a wagon facing +x with the player ahead of it and hitches it as the player does.</summary>
    static Vagon Hitch(string prefab, float x, float z)
    {
        InventoryGui.instance.Hide();
        // Any wagon still hitched to the player is detached first, so the new one is the only one
        // towed.
        foreach (Vagon old in Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None)) if (old.IsAttached(P)) old.Detach();
        // The player stands 2.6 m ahead on +x, e.g. a wagon at x -85 puts the player at x -82.4.
        // The last position is set too.
        P.transform.position = P.m_lastPosition = World.Ground(x + 2.6f, z);
        Vagon wagon = World.Place(prefab, World.Ground(x, z), Quaternion.LookRotation(Vector3.right)).GetComponent<Vagon>();
        // Interacting hitches the wagon, and the assert confirms it.
        wagon.Interact(P, false, false);
        Assert.True(wagon.IsAttached(P));
        return wagon;
    }

    /// <summary>
    /// The block flag goes to both block arguments.
    /// </summary>
    static void Controls(Vector3 move, bool secondary = false, bool block = false) =>
        P.SetControls(move, false, false, secondary, false, block, block, false, false, false, false);

    /// <summary>Secondary Attack (with Block) for one frame.</summary>
    static void Press(bool block = false)
    {
        // The input is held for a single frame and then released, so the implement toggles once
        // per Press.
        Controls(Vector3.zero, true, block);
        FrameDriver.Step();
        Controls(Vector3.zero);
    }

    static void Tow(float seconds)
    {
        // Each loop step is one 0.02 s frame, so Tow(4f) takes 200 frames. A last idle frame stops
        // the player.
        for (float t = 0f; t < seconds; t += 0.02f)
        {
            Controls(Vector3.right);
            FrameDriver.Step();
        }
        Controls(Vector3.zero);
        FrameDriver.Step();
    }

    /// <summary>Unhitches and destroys what the test placed, with the drops left in this region.</summary>
    static void Done(params Object[] placed)
    {
        foreach (Object thing in placed)
        {
            // Both GameObjects and Components are accepted, and null entries, such as things
            // already destroyed, are skipped.
            GameObject go = thing as GameObject ?? (thing as Component)?.gameObject;
            if (go == null) continue;
            // A wagon still hitched is unhitched by interacting before it is destroyed.
            if (go.GetComponent<Vagon>() is Vagon wagon && wagon.IsAttached(P)) wagon.Interact(P, false, false);
            ZNetScene.instance.Destroy(go);
        }
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
            if (drop.transform.position.z is > -9f and < 15f) ZNetScene.instance.Destroy(drop.gameObject);
        Controls(Vector3.zero);
        FrameDriver.Step();
    }

    static Color Paint(float x, float z)
    {
        Heightmap map = Heightmap.FindHeightmap(new Vector3(x, 0f, z));
        // The world point is converted to the heightmap's vertex mask indices before reading the
        // paint.
        map.WorldToVertexMask(new Vector3(x, 0f, z), out int vx, out int vy);
        return map.GetPaintMask(vx, vy);
    }

    /// <summary>The rows within 4 m of z, in the vertex column at x, whose paint passes the test.</summary>
    static int[] Rows(float x, int z, System.Func<Color, bool> test) =>
        Enumerable.Range(z - 4, 9).Where(row => test(Paint(x, row))).ToArray();

    static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);

    [Fact]
    public void D5_StoneRakeGathersStoneAndFlintBreaksSmallRocksAndGrades()
    {
        // The small rock sits 1.5 m ahead of the rake.
        GameObject small = Place("Rock_4", -83.5f, 5f);
        Vagon rake = Hitch("solrenia_flint_stone_rake", -85f, 5f);
        Inventory cargo = rake.m_container.GetInventory();
        // The first press lowers the rake, and the small rock breaks at once.
        Press();
        Assert.Equal("Implement lowered", World.LastMessage);
        Assert.True(small == null);
        // Raised at once: the rock's 3..5 Stone still follow into the cargo.
        Press();
        FrameDriver.Run(0.4f);
        int stones = cargo.CountItems("Stone");
        Assert.InRange(stones, 3, 5);
        // The third press lowers the rake again for the tow.
        Press();
        GameObject[] gathered = { Place("Stone", -80f, 5f), Place("Flint", -79f, 6.5f), Place("Pickable_Stone", -77f, 3.5f),
            Place("Pickable_Flint", -76f, 5f) };
        GameObject big = Place("Rock_7", -73f, 5f), mine = Place("Rock_destructible", -70f, 4f);
        // Ground heights at x -82 to -59 are saved, because towing without grading must leave the
        // terrain unchanged.
        float[] before = Enumerable.Range(-82, 24).Select(x => World.Ground(x, 5f).y).ToArray();
        Tow(4f);
        Assert.All(gathered, thing => Assert.True(thing == null));
        // The large rock and Rock_destructible must survive the rake.
        Assert.True(big && mine);
        Assert.Equal(2, cargo.CountItems("Flint"));
        // The loose and pickable pieces add 2 Flint and 2 Stone to the cargo.
        Assert.Equal(stones + 2, cargo.CountItems("Stone"));
        Assert.Equal(before, Enumerable.Range(-82, 24).Select(x => World.Ground(x, 5f).y));

        // Pressing with Block turns grading on instead of toggling the implement.
        Press(block: true);
        Assert.Equal("Grading on. Tow forward to level the strip.", World.LastMessage);
        // The run holds the ground height at its first stamp, 1.9 m behind the wagon.
        float held = World.Ground(rake.transform.position.x - 1.9f, 5f).y, off = 0f, left = 0f;
        Tow(3f);
        for (int x = -68; x <= -59; x++)
        {
            // Index x+82 maps x -68..-59 onto the saved heights. After grading, the total distance
            // from the held height must drop below 30% of what it was.
            off += Mathf.Abs(before[x + 82] - held);
            left += Mathf.Abs(World.Ground(x, 5f).y - held);
        }
        Assert.True(left < off * 0.3f, $"{off} -> {left}");
        Done(rake, big, mine);
    }

    [Fact]
    public void D6_RoadGraderRollsASmoothDirtRoadAndClearsSaplingsAndSmallRocks()
    {
        Vagon grader = Hitch("solrenia_bronze_road_grader", -50f, -3f);
        // A lump raised on the way, as the hoe raises ground.
        GameObject raise = new("raise");
        raise.SetActive(false);
        raise.transform.position = World.Ground(-40f, -3f);
        raise.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_raise = true, m_raiseRadius = 0.5f, m_raiseDelta = 0.4f, m_paintCleared = false };
        raise.SetActive(true);
        float lump = World.Ground(-40f, -3f).y;
        GameObject[] cleared = { Place("Beech_small1", -37f, -3f), Place("FirTree_small", -35f, -2f), Place("Rock_4", -33f, -4f) };
        GameObject big = Place("Rock_7", -31f, -3f);
        Press();
        Tow(5f);
        // From x -49 to -31, exactly rows -4, -3 and -2 are painted, a 3 m strip along the wagon's
        // z.
        for (int x = -49; x <= -31; x++)
            Assert.Equal(new[] { -4, -3, -2 }, Rows(x, -3, paint => paint.r > 0.96f));
        // Nothing is painted at x -28, beyond where the grader reached.
        Assert.Empty(Rows(-28f, -3, paint => paint.r > 0.96f));
        // The raised lump must end more than 0.15 m lower.
        Assert.True(World.Ground(-40f, -3f).y < lump - 0.15f);
        Assert.All(cleared, thing => Assert.True(thing == null));
        Assert.True(big);
        Done(grader, big);
    }

    [Fact]
    public void D7_RoadPaverLaysAStoneRoadOneStoneAStrokeAndAsksForStone()
    {
        Vagon paver = Hitch("solrenia_iron_road_paver", 5f, -3f);
        Inventory hopper = paver.m_container.GetInventory();
        hopper.AddItem(Item("Stone"), 4);
        // The operation count of the terrain compiler at the origin is saved, so the strokes can
        // be counted.
        TerrainComp compiler = Heightmap.FindHeightmap(Vector3.zero).GetAndCreateTerrainCompiler();
        int operations = compiler.m_operations;
        Press();
        Tow(4f);
        Assert.Equal(0, hopper.CountItems("Stone"));
        // Four stones give exactly four terrain operations, one stroke per stone.
        Assert.Equal(4, compiler.m_operations - operations);
        for (int x = 4; x <= 9; x++)
            Assert.Equal(new[] { -5, -4, -3, -2, -1 }, Rows(x, -3, paint => paint.b > 0.96f));
        Assert.Empty(Rows(11f, -3, paint => paint.b > 0.96f));
        // Once the hopper is empty, the paver asks for stone and paves no further.
        Assert.Equal("Add Stone to the road paver's hopper.", World.LastMessage);
        Done(paver);
    }

    [Fact]
    public void OwnersRefuseWorkFromARaisedWagonAnotherDesignOrAnotherPeersWagon()
    {
        GameObject loose = Place("Pickable_Stone", 66f, 10f);
        Vagon rake = Hitch("solrenia_flint_stone_rake", 60f, 10f);
        // The stone's owner lifts it for a lowered rake of this peer; the terrain's owner paves for such a paver.
        bool Lift(Vagon wagon)
        {
            // The RPC carries the wagon's uid and the player's id. The lift counts as done only if
            // the stone is destroyed.
            loose.GetComponent<ZNetView>().InvokeRPC("FA_RakeLiftStone", wagon.m_nview.GetZDO().m_uid, P.GetZDOID());
            return loose == null;
        }
        bool Pave(Vagon wagon)
        {
            ZPackage stroke = new();
            // The stroke package holds the wagon uid, the player id, the value 1, a ground point
            // and +x, and goes to the terrain compiler's view. It succeeds if the point ends up
            // painted blue.
            stroke.Write(wagon.m_nview.GetZDO().m_uid);
            stroke.Write(P.GetZDOID());
            stroke.Write(1);
            stroke.Write(World.Ground(66f, 10f));
            stroke.Write(Vector3.right);
            Heightmap.FindHeightmap(World.Ground(66f, 10f)).GetAndCreateTerrainCompiler().m_nview.InvokeRPC(RoadTerrain.WorkRpc, stroke);
            return Paint(66f, 10f).b > 0.96f;
        }
        // A raised rake is refused.
        Assert.False(Lift(rake));
        Press();
        // Interacting unhitches the lowered rake before the paver is hitched, still raised.
        rake.Interact(P, false, false);
        Vagon paver = Hitch("solrenia_iron_road_paver", 70f, 10f);
        Assert.False(Pave(paver));
        Press();
        // Once lowered, each design is refused the other's work.
        Assert.False(Lift(paver));
        Assert.False(Pave(rake));
        // With another peer owning the wagons, both requests are refused. After ownership returns
        // to this session, both are carried out.
        foreach (Vagon wagon in new[] { rake, paver }) wagon.m_nview.GetZDO().SetOwner(2L);
        Assert.False(Lift(rake));
        Assert.False(Pave(paver));
        foreach (Vagon wagon in new[] { rake, paver }) wagon.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
        Assert.True(Lift(rake));
        Assert.True(Pave(paver));
        // The lifted stone reaches the cargo after 0.4 s.
        FrameDriver.Run(0.4f);
        Assert.Equal(1, rake.m_container.GetInventory().CountItems("Stone"));
        Done(paver, rake);
    }

    [Fact]
    public void RefusedStrokeHandsItsStoneBackOrDropsItBesideAFullHopper()
    {
        Vagon paver = Hitch("solrenia_iron_road_paver", 40f, -3f);
        Inventory hopper = paver.m_container.GetInventory();
        hopper.AddItem(Item("Stone"), 2);
        // Another peer owns this terrain: the strokes go to it and wait for its answers.
        ZDO terrain = Heightmap.FindHeightmap(World.Ground(45f, -3f)).GetAndCreateTerrainCompiler().m_nview.GetZDO();
        // Another peer owns the terrain, so both strokes from the one second tow spend their
        // stones and wait for an answer.
        terrain.SetOwner(2L);
        Press();
        Tow(1f);
        Assert.Equal(0, hopper.CountItems("Stone"));
        void Answer(int stroke) => paver.m_nview.InvokeRPC(RoadWork.ResultRpc, stroke, terrain.m_uid, false);
        // A refusal while another peer still owns the terrain returns nothing.
        Answer(1);
        Assert.Equal(0, hopper.CountItems("Stone"));
        // The terrain passes to this peer, whose refusals count; each stroke settles once.
        terrain.SetOwner(ZDOMan.GetSessionID());
        // Once this session owns the terrain, the first refusal of stroke 1 returns its stone and
        // the repeat returns nothing.
        Answer(1);
        Answer(1);
        Assert.Equal(1, hopper.CountItems("Stone"));
        hopper.AddItem(Item("Stone"), 49);
        while (hopper.GetEmptySlots() > 0) hopper.AddItem(Item("Wood"), 50);
        Answer(2);
        Assert.Equal(50, hopper.CountItems("Stone"));
        // The stone that didn't fit is dropped as a single item within 0.5 m of the paver.
        Assert.Contains(ItemDrop.s_instances, drop => drop.m_itemData.m_shared.m_name == "Stone" && drop.m_itemData.m_stack == 1 &&
            Vector3.Distance(drop.transform.position, paver.transform.position) < 0.5f);
        Done(paver);
    }

    [Fact]
    public void RoadAndRakeStopAtAnothersWardAndANoBuildPlace()
    {
        GameObject ward = new("guard_stone");
        ward.transform.position = World.Ground(-5f, 10f);
        ward.AddComponent<ZNetView>();
        // The ward belongs to creator 777, not the player, and is switched on.
        ward.AddComponent<Piece>().SetCreator(777L, "Other");
        ward.AddComponent<PrivateArea>().SetEnabled(true);
        GameObject outside = Place("Beech_small1", -21f, 10f), inside = Place("Beech_small1", -13f, 10f);
        Vagon grader = Hitch("solrenia_bronze_road_grader", -30f, 10f);
        Press();
        Tow(4f);
        // Paint reaches x -20 but stops before x -15, and the sapling at -21 is cleared while the
        // one at -13 stays.
        Assert.True(Paint(-20f, 10f).r > 0.96f);
        Assert.True(Paint(-15f, 10f).r < 0.5f);
        Assert.True(outside == null);
        Assert.True(inside);
        Done(grader, inside, ward);

        // The location has a 5 m exterior radius at x 62, so the stone at 61 lies inside it and
        // the one at 55 outside.
        Location place = new GameObject("Runestone").AddComponent<Location>();
        place.m_exteriorRadius = 5f;
        place.transform.position = World.Ground(62f, 10f);
        GameObject kept = Place("Stone", 61f, 10f), taken = Place("Stone", 55f, 10f);
        Vagon rake = Hitch("solrenia_flint_stone_rake", 50f, 10f);
        Press();
        Tow(4f);
        Assert.True(taken == null);
        Assert.True(kept);
        // Only the stone outside the location reaches the cargo.
        Assert.Equal(1, rake.m_container.GetInventory().CountItems("Stone"));
        Done(rake, place);
    }
}
