/*
 * Tests the canoe, the canoe net, trotline stakes, bank rods and spawned fish schools along one
 * channel. Each test places the gear, moves the shared player onto it and calls Interact as a use
 * would. Ready, ClearFish and Gone reset the player, the nearby fish and the placed objects, so
 * fish and perch counts come only from what each test adds. Soak timers are passed by running
 * FrameDriver for the soak time plus 0.1 s. Results are read back from ZDO keys, hover text and
 * the player's last message.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Solrenia.AlriRio;
using static Solrenia.AlriRio.EarlyFishing;
using UnityEngine;
using Xunit;

namespace AlriRio.Tests;

/// <summary>B1–B5, in x -90..-25: bank z 16..26, shallow strip z 26..30, channel z 30..50.</summary>
public class FishingTests
{
    static Player P => World.Player;
    /// <summary>
    /// Counts Perch in the player's inventory; Fish1 items added directly count here too, as the 19
    /// + 1 = 20 check in the net test shows.
    /// </summary>
    static int Perch => P.GetInventory().CountItems("Perch");

    /// <summary>
    /// Starts each test from the same player: inventory hidden, messages cleared, no input held,
    /// every item unequipped and removed, then moved onto the given object.
    /// </summary>
    static void Ready(GameObject at)
    {
        InventoryGui.instance.Hide();
        P.m_messages.Clear();
        P.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
        // ToArray copies the item list first because items are removed from the inventory inside
        // the loop.
        foreach (var item in P.GetInventory().GetAllItems().ToArray()) { P.UnequipItem(item); P.GetInventory().RemoveItem(item); }
        Go(at);
    }

    /// <summary>
    /// Destroys every fish within radius of spot in the horizontal plane, so a haul can only catch
    /// fish the test placed.
    /// </summary>
    static void ClearFish(Vector3 spot, float radius = 12f)
    {
        foreach (var fish in Fish.Instances.OfType<Fish>().ToArray())
            if (fish && Utils.DistanceXZ(fish.transform.position, spot) < radius) fish.m_nview.Destroy();
    }

    /// <summary>
    /// Reading World.Game in the static constructor runs its getter before the first test of this
    /// class.
    /// </summary>
    static FishingTests() => _ = World.Game;

    /// <summary>
    /// With y left as NaN the object stands at the ground height of (x, z); yaw turns it about the
    /// vertical axis, so 90 faces it along +x.
    /// </summary>
    static GameObject Put(string prefab, float x, float z, float yaw = 0f, float y = float.NaN) =>
        World.Place(prefab, new Vector3(x, float.IsNaN(y) ? StockGame.GroundHeight(x, z) : y, z), Quaternion.Euler(0f, yaw, 0f));

    /// <summary>
    /// Fish are placed at y 28.5 whatever height is passed, so callers pass only a horizontal spot.
    /// </summary>
    static Fish AddFish(Vector3 at) => World.Place("Fish1", new Vector3(at.x, 28.5f, at.z)).GetComponent<Fish>();
    static void Gone(params GameObject[] all) { foreach (var go in all) if (go) ZNetScene.instance.Destroy(go); }
    /// <summary>
    /// alt is the Shift + Use variant, which the hover texts offer for untying and stowing.
    /// </summary>
    static bool Use(Component gear, bool alt = false) => ((Interactable)gear).Interact(P, false, alt);
    static FishingGear Gear(GameObject go) => go.GetComponentInChildren<FishingGear>();
    static ZDO Data(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Prefix of the ZDO keys a school member carries, read in B5 as position and id.
    /// </summary>
    const string School = "gunnr.fishing.school.";
    static void Shows(FishingGear gear, string text) => Assert.Contains(text, ((Hoverable)gear).GetHoverText());
    static void Said(string message) => Assert.Equal(message, World.LastMessage);
    static void Go(GameObject to) => P.transform.position = to.transform.position;
    /// <summary>
    /// The net point lies 2.25 m against the parent's right vector. At yaw 90 that vector is -z, so
    /// a canoe at z 36 nets at z 38.25, over the channel. At yaw -90 the point falls toward the
    /// bank instead.
    /// </summary>
    static Vector3 NetPoint(FishingGear net) => net.transform.position - net.transform.parent.right * 2.25f;
    /// <summary>
    /// Only fx_WaterImpact_Big cues west of x -25, the edge of this test area, count as paddle
    /// strokes.
    /// </summary>
    static ZSFX[] Strokes() => Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None)
        .Where(cue => cue.name.StartsWith("fx_WaterImpact_Big") && cue.transform.position.x < -25f).ToArray();

    [Fact]
    public void B1_CanoeIsHeldAtSlowFloatsOnTheShallowsAndPaddles()
    {
        // Each canoe has a stock Karve beside it as a control: one pair on the channel at z 38 and
        // one pair on the shallow strip at z 28, all at y 30 facing +x.
        GameObject canoe = Put(CanoeId, -60f, 38f, 90f, 30f), karve = Put("Karve", -35f, 38f, 90f, 30f),
            shallow = Put(CanoeId, -60f, 28f, 90f, 30f), stranded = Put("Karve", -35f, 28f, 90f, 30f);
        try
        {
            Ready(canoe);
            // Stroke cues left over from earlier tests are destroyed so the count starts at zero.
            Gone(Strokes().Select(cue => cue.gameObject).ToArray());
            Ship ship = canoe.GetComponent<Ship>(), stock = karve.GetComponent<Ship>();
            Assert.True(ship.m_shipControlls.Interact(P, false, false));
            // Three Forward presses leave the canoe at Slow while the Karve reaches Full, so the
            // canoe's speed is capped.
            for (var i = 0; i < 3; i++) { ship.Forward(); stock.Forward(); }
            Assert.Equal(Ship.Speed.Slow, ship.GetSpeedSetting());
            Assert.Equal(Ship.Speed.Full, stock.GetSpeedSetting());
            // In 3 s at Slow the canoe makes four strokes and moves at most 10 m along +x; on the
            // shallows it stays at y 30 while the Karve settles onto the ground.
            FrameDriver.Run(3f);
            Assert.Equal(4, Strokes().Length);
            Assert.InRange(canoe.transform.position.x, -59f, -50f);
            Assert.InRange(shallow.transform.position.y, 29.95f, 30.05f);
            Assert.Equal(StockGame.GroundHeight(-35f, 28f), stranded.transform.position.y, 3);
            // From Slow, one Backward stops the canoe, and 2 s more add no stroke.
            ship.Backward();
            Assert.Equal(Ship.Speed.Stop, ship.GetSpeedSetting());
            FrameDriver.Run(2f);
            Assert.Equal(4, Strokes().Length);
        }
        finally { Gone(Strokes().Select(cue => cue.gameObject).Concat(new[] { canoe, karve, shallow, stranded }).ToArray()); }
    }

    [Fact]
    public void CanoeDampsDriftWithAUserAboardLiftsASunkHullAndNeedsSomeWater()
    {
        // held carries the player and loose does not; sunk starts at y 27 beside a Karve at the
        // same height; dry sits at z 26.5, at the bank edge of the shallow strip.
        GameObject held = Put(CanoeId, -85f, 40f, 90f, 30f), loose = Put(CanoeId, -70f, 40f, 90f, 30f),
            sunk = Put(CanoeId, -50f, 40f, 90f, 27f), stock = Put("Karve", -35f, 40f, 90f, 27f),
            dry = Put(CanoeId, -60f, 26.5f, 90f, 30f);
        try
        {
            Ready(held);
            held.GetComponent<Ship>().m_shipControlls.Interact(P, false, false);
            // Both canoes get the same 1 m/s along x, so the speed left after 0.5 s shows the
            // damping: about half remains for held, almost all for loose.
            held.GetComponent<Rigidbody>().linearVelocity = loose.GetComponent<Rigidbody>().linearVelocity = Vector3.right;
            FrameDriver.Step();
            // After one step the sunk canoe is lifted to 30.08 with no vertical speed, while the
            // Karve stays low.
            Assert.Equal(30.08f, sunk.transform.position.y, 3);
            Assert.Equal(0f, sunk.GetComponent<Rigidbody>().linearVelocity.y);
            Assert.True(stock.transform.position.y < 27.5f);
            FrameDriver.Run(0.5f);
            Assert.InRange(held.GetComponent<Rigidbody>().linearVelocity.x, 0.4f, 0.6f);
            Assert.InRange(loose.GetComponent<Rigidbody>().linearVelocity.x, 0.95f, 1f);
            // Under 0.12 m of water the shallow fallback gives way: the canoe rests on the ground.
            Assert.Equal(StockGame.GroundHeight(-60f, 26.5f), dry.transform.position.y, 3);
        }
        finally { Gone(held, loose, sunk, stock, dry); }
    }

    [Fact]
    public void B2_NetHaulsFishIntoTheInventory()
    {
        GameObject canoe = Put(CanoeId, -60f, 36f, 90f, 30f);
        try
        {
            var net = Gear(canoe);
            Ready(canoe);
            // The flow is lower, check early, wait out the 12 s soak, then haul; the early check
            // reports all 12 seconds still left.
            Shows(net, "Lower net");
            Use(net);
            Said("Net lowered. Haul it after it soaks.");
            Use(net);
            Said("Check again in 12 seconds.");
            Shows(net, "Soaking · 12s");
            FrameDriver.Run(12.1f);
            var point = NetPoint(net);
            ClearFish(point);
            // Four fish sit at diagonal offsets of ±0.5 and ±1 m from the net point; the haul
            // takes three and leaves one.
            var fish = new[] { -1f, -0.5f, 0.5f, 1f }.Select(d => AddFish(point + new Vector3(d, 0f, d))).ToArray();
            Use(net);
            Assert.Equal(3, Perch);
            Assert.Single(fish, f => f);
            Use(net);
            // After one more plain use, Shift + Use stows the net and its hover text returns to
            // Lower net.
            Use(net, alt: true);
            Said("Net stowed.");
            Shows(net, "Lower net");
        }
        finally { Gone(canoe); }
    }

    [Fact]
    public void NetRefusesTooShallowTooFastOrChangedAndHaulsOnlyFreeFishInReachThatFit()
    {
        // At yaw -90 the net side faces the bank, so lowering is refused; turning to yaw 90 brings
        // it over the channel.
        GameObject canoe = Put(CanoeId, -75f, 33f, -90f, 30f);
        try
        {
            var net = Gear(canoe);
            var body = canoe.GetComponent<Rigidbody>();
            Ready(canoe);
            Use(net);
            Said("Move the net side of the canoe over deeper water.");
            canoe.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            // 1.6 m/s is refused and 1.4 m/s accepted, so the speed limit lies between the two.
            body.linearVelocity = new Vector3(1.6f, 0f, 0f);
            Use(net);
            Said("Slow the canoe before using the net.");
            body.linearVelocity = new Vector3(1.4f, 0f, 0f);
            Use(net);
            Said("Net lowered. Haul it after it soaks.");
            // A use read before the net went down reaches the owner after it.
            canoe.GetComponent<ZNetView>().InvokeRPC("GunnrFishingGear", P.GetZDOID(), ZDOID.None, 0L);
            Said("The gear just changed. Check it again.");
            body.linearVelocity = Vector3.zero;
            FrameDriver.Run(12.1f);
            var point = NetPoint(net);
            ClearFish(point);
            // 31 stacks of 50 Wood and 19 Fish1 leave room for only one more perch.
            for (var i = 0; i < 31; i++) P.GetInventory().AddItem(World.Prefab("Wood"), 50);
            P.GetInventory().AddItem(World.Prefab("Fish1"), 19);
            // near and next are each 0.5 m from the net point and both in reach, so one stays
            // behind for lack of space. hooked has a fishing float, far is 2.8 m out and above is
            // 2 m higher, and all three stay.
            Fish near = AddFish(point + Vector3.right * 0.5f), next = AddFish(point - Vector3.right * 0.5f),
                hooked = AddFish(point + Vector3.forward * 0.5f), far = AddFish(point + Vector3.right * 2.8f),
                above = World.Place("Fish1", new Vector3(point.x, 30.5f, point.z - 0.5f)).GetComponent<Fish>();
            hooked.m_fishingFloat = hooked.gameObject.AddComponent<FishingFloat>();
            Use(net);
            Assert.Equal(20, Perch);
            Assert.Single(new[] { near, next }, f => f);
            Assert.True(hooked && far && above);
        }
        finally { Gone(canoe); }
    }

    [Fact]
    public void B3_TrotlineLinksAcrossTheChannelAndHaulsFourFish()
    {
        // The stakes stand on the bank at z 25 and across the channel at z 51, 26 m apart.
        GameObject a = Put(StakeId, -60f, 25f), b = Put(StakeId, -60f, 51f);
        try
        {
            FishingGear first = Gear(a), second = Gear(b);
            Ready(a);
            Shows(first, "Select first stake");
            Use(first);
            Said("First stake selected. Use the stake across the water.");
            Shows(first, "Deselect stake");
            Shows(second, "Link across water");
            Go(b);
            Use(second);
            Said("Trotline set. Return to the first stake after it soaks.");
            Go(a);
            // Back at the first stake the line shows as soaking and can be untied with Shift +
            // Use; using it early reports the time left.
            Shows(first, "Soaking · 55s");
            Shows(first, "[Shift + Use] Untie line");
            Use(first);
            Said("Check again in 55 seconds.");
            FrameDriver.Run(55.1f, 0.1f);
            Assert.DoesNotContain("Soaking", first.GetHoverText());
            ClearFish(new Vector3(-60f, 0f, 38f), 18f);
            // Five fish lie along the line from z 33 to 45 in 3 m steps, alternating x -61 and
            // -59; the haul takes four and leaves one.
            var fish = new[] { 33f, 36f, 39f, 42f, 45f }.Select((z, i) => AddFish(new Vector3(-61f + i % 2 * 2f, 0f, z))).ToArray();
            Use(first);
            Assert.Equal(4, Perch);
            Assert.Single(fish, f => f);
            // After the haul the soak starts again at 55 s.
            Shows(first, "Soaking · 55s");
            Use(first, alt: true);
            Said("Trotline untied.");
            Shows(first, "Select first stake");
        }
        finally { Gone(a, b); }
    }

    [Fact]
    public void GearRefusesABadSpanLandAheadAFarUserAndALostStake()
    {
        GameObject a = Put(StakeId, -85f, 25f), along = Put(StakeId, -75f, 25f), wide = Put(StakeId, -85f, 58f),
            b = Put(StakeId, -85f, 51f), rod = Put(BankRodId, -55f, 25f, 180f);
        try
        {
            // At yaw 180 the rod points toward -z, back over the bank, so casting is refused.
            Ready(rod);
            Use(Gear(rod));
            Said("Place the rod with its tip facing deeper water.");
            // Each pass selects a and then uses the other stake from where that stake stands; only
            // b, 26 m across the water, gets linked.
            foreach (var to in new[] { along, wide, b })
            {
                Go(a);
                Use(Gear(a));
                Go(to);
                Use(Gear(to));
            }
            // along: no water between; wide: 33 m apart.
            Assert.Equal(2, P.m_messages.Count(m => m == "Place the stakes 4–32 meters apart across fishable water."));
            Said("Trotline set. Return to the first stake after it soaks.");
            P.m_messages.Clear();
            // The player is still at b, 26 m from a, and this use of a is ignored; the rod now
            // faces +z, but used from a, 30 m away, it is ignored too, and neither gives a
            // message.
            Use(Gear(a));
            rod.transform.rotation = Quaternion.identity;
            Go(a);
            Use(Gear(rod));
            Assert.Empty(P.m_messages);
            // With b destroyed, using a reports the other stake missing, and Shift + Use still
            // unties the line.
            Gone(b);
            Use(Gear(a));
            Said("The other stake is unavailable. If it was removed, untie the line and set it again.");
            Use(Gear(a), alt: true);
            Said("Trotline untied.");
        }
        finally { Gone(a, along, wide, b, rod); }
    }

    /// <summary>
    /// Reads the rod's stored cast point from its ZDO, or zero if no cast has been stored.
    /// </summary>
    static Vector3 Cast(GameObject rod) => Data(rod.transform).GetVec3("gunnr.fishing.rod.cast", Vector3.zero);

    [Fact]
    public void B4_BankRodsCastToTheFarthestDeepWaterAndCatchOneFish()
    {
        GameObject bank = Put(BankRodId, -85f, 25f), coast = Put(CoastlineRodId, -65f, 25f),
            bronze = Put(BronzeRodId, -45f, 25f);
        try
        {
            Ready(bank);
            // All three rods stand at z 25 facing +z. Bank and coastline rods soak 75 s and bronze
            // 45 s. Each lands at the z given; the coastline rod reaches 47.75, near the channel's
            // far side at 50.
            foreach (var (rod, soak, z) in new[] { (bank, 75, 35f), (coast, 75, 47.75f), (bronze, 45, 41f) })
            {
                Go(rod);
                Use(Gear(rod));
                Said($"Line cast. Come back in {soak} seconds.");
                Assert.Equal(z, Cast(rod).z, 3);
            }
            // Using the bank rod straight away shows the time left in both the message and the
            // hover text.
            Go(bank);
            Use(Gear(bank));
            Said("Check again in 75 seconds.");
            Shows(Gear(bank), "Check line (75s)");
            FrameDriver.Run(75.1f, 0.1f);
            ClearFish(Cast(bank));
            // near is about 1.4 m from the cast point and is caught; outside, 4 m along x, stays.
            Fish near = AddFish(Cast(bank) + new Vector3(1f, 0f, 1f)), outside = AddFish(Cast(bank) + Vector3.right * 4f);
            Use(Gear(bank));
            Assert.Equal(1, Perch);
            Assert.True(!near && outside);
            Go(coast);
            ClearFish(Cast(coast));
            // With no fish near its cast point the coastline rod gets no bite and goes back to
            // Cast line.
            Use(Gear(coast));
            Said("No bite. Try casting near a school.");
            Shows(Gear(coast), "Cast line");
            Go(bronze);
            // A fish sits right at the bronze rod's cast point, but reeling in with Shift + Use
            // catches nothing, so the count stays at 1.
            AddFish(Cast(bronze));
            Use(Gear(bronze), alt: true);
            Said("Line reeled in.");
            Assert.Equal(1, Perch);
        }
        finally { Gone(bank, coast, bronze); }
    }

    [Fact]
    public void B5_SpawnedFishBringASchoolThatFollowsAndTheConfigTurnsItOff()
    {
        // The private static enabled field is reached through AccessTools, saved in was and
        // restored in finally, because it affects every later spawn.
        var config = AccessTools.StaticFieldRefAccess<ConfigEntry<bool>>(typeof(FishingSchools), "enabled");
        var was = config.Value;
        var point = new Vector3(-60f, 28f, 40f);
        var fish = World.Prefab("Fish1");
        // Every entry allows groups of up to two, so any change the school logic makes to
        // m_groupSizeMax shows up.
        SpawnSystem.SpawnData Entry(GameObject prefab, int cap) => new() { m_prefab = prefab, m_maxSpawned = cap, m_groupSizeMax = 2 };
        var zones = new List<GameObject>();
        SpawnSystem Zone(params SpawnSystem.SpawnData[] entries)
        {
            var go = new GameObject("B5 zone");
            zones.Add(go);
            // The object is inactive while SpawnSystem and its list are added and filled, so Unity
            // runs the component's startup only on SetActive(true), with the entries already in
            // place.
            go.SetActive(false);
            go.AddComponent<SpawnSystem>().m_spawnLists.Add(go.AddComponent<SpawnSystemList>());
            go.GetComponent<SpawnSystemList>().m_spawners.AddRange(entries);
            go.SetActive(true);
            return go.GetComponent<SpawnSystem>();
        }
        Fish[] Near() => Fish.Instances.OfType<Fish>().Where(f => f && Utils.DistanceXZ(f.transform.position, point) < 4f).ToArray();
        try
        {
            ClearFish(point);
            config.Value = true;
            var entries = new[] { Entry(fish, 3), Entry(fish, 1), Entry(fish, 20), Entry(World.Prefab("Rock_4"), 3) };
            var zone = Zone(entries);
            UnityEngine.Random.InitState(2); // a draw with mixed sizes
            // By the time Zone returns, the fish entries' caps read 6, 5 and 24 and their group
            // size 1, while the rock entry keeps 3 and 2.
            Assert.Equal(new[] { 6, 5, 24, 3 }, entries.Select(e => e.m_maxSpawned));
            Assert.Equal(new[] { 1, 1, 1, 2 }, entries.Select(e => e.m_groupSizeMax));
            // Spawning the first fish entry brings five fish within 4 m: a lead at position -1 and
            // followers 1 to 4, all sharing one non-empty school id.
            zone.Spawn(entries[0], point, false);
            int Place(Fish f) => Data(f).GetInt(School + "position");
            var school = Near().OrderBy(Place).ToArray();
            Assert.Equal(new[] { -1, 1, 2, 3, 4 }, school.Select(Place));
            Assert.Single(school.Select(f => Data(f).GetString(School + "id")).Distinct(), id => id.Length > 0);
            // Under the seed above, follower sizes fall between 1 and 4 and are not all the same.
            var sizes = school.Skip(1).Select(f => Data(f).GetInt("quality")).ToArray();
            Assert.True(sizes.Distinct().Count() > 1 && sizes.All(size => size is >= 1 and <= 4));
            Transform lead = school[0].transform;
            // Odd positions get waypoints to the lead's right and even ones to its left, 0.9 to
            // 1.8 m away, with a swim timer of 0.65 to 1.3 s.
            for (var i = 1; i < 5; i++)
            {
                Assert.True(school[i].RandomizeWaypoint());
                var offset = school[i].m_waypoint - lead.position;
                Assert.Equal(i % 2 == 1, Vector3.Dot(offset, lead.right) > 0f);
                Assert.InRange(Utils.DistanceXZ(school[i].m_waypoint, lead.position), 0.9f, 1.8f);
                Assert.InRange(school[i].m_swimTimer, 0.65f, 1.3f);
            }

            // With schools turned off, a follower's swim timer falls between 2 and 5 s. A fresh
            // entry keeps its cap of 3 and group size 2, and spawns one or two fish with no school
            // id.
            config.Value = false;
            Assert.True(school[1].RandomizeWaypoint());
            Assert.InRange(school[1].m_swimTimer, 2f, 5f);
            foreach (var f in school) f.m_nview.Destroy();
            var plain = Entry(fish, 3);
            Zone(plain).Spawn(plain, point, false);
            Assert.Equal((3, 2), (plain.m_maxSpawned, plain.m_groupSizeMax));
            Assert.InRange(Near().Length, 1, 2);
            Assert.All(Near(), f => Assert.Equal("", Data(f).GetString(School + "id")));
        }
        finally
        {
            // The config, the zone objects and the nearby fish are reset even when an assertion
            // fails.
            config.Value = was;
            foreach (var go in zones) Object.Destroy(go);
            ClearFish(point);
        }
    }
}
