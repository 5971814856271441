/*
 * Runs a canoe net, a bank rod or a trotline stake. The mode is picked from a parent Ship or a
 * positive rod reach; otherwise the object is a stake. A local Interact sends an action RPC to the
 * ZDO owner. The owner checks the sender, rejects requests whose soak timestamp is stale, updates
 * the timestamp, link key or cast point in the ZDO, and looks for live fish near the gear. It then
 * answers one peer with a haul RPC carrying a message and fish IDs, and that client picks the fish
 * up. Stakes are linked through a random key stored in each stake's ZDO and resolved through a
 * static set of loaded stakes. Update reads the ZDO four times a second to show the net or float
 * and draw a sagging line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrenia.AlriRio;

/// <summary>One boat net or one submerged stake of a soaking trotline.</summary>
public sealed class FishingGear : MonoBehaviour, Hoverable, Interactable
{
    private const string ActionRpc = "GunnrFishingGear";
    private const string HaulRpc = "GunnrFishingHaul";
    /// <summary>
    /// Ready time in milliseconds of network time; 0 means idle (net stowed, line not cast). A
    /// linked stake stores its next haul time here.
    /// </summary>
    private const string Soaked = "gunnr.fishing.ready";
    /// <summary>
    /// The partner stake's key, empty when untied. Only the first stake of a pair stores it.
    /// </summary>
    private const string OtherBank = "gunnr.fishing.endpoint";
    private const string StakeKey = "gunnr.fishing.stake";
    private const string RodCast = "gunnr.fishing.rod.cast";
    /// <summary>
    /// Holds only stakes whose view was valid in Awake; FindStake can resolve a partner only while
    /// that partner is loaded here.
    /// </summary>
    private static readonly HashSet<FishingGear> Stakes = new();
    /// <summary>
    /// Client-local, static selection for linking; it is not synced and is shared by all stakes.
    /// </summary>
    private static ZDOID selected;
    /// <summary>
    /// Reflection accessor for the Fish field named m_itemDrop, used in ReceiveHaul to read the
    /// fish's item.
    /// </summary>
    private static readonly AccessTools.FieldRef<Fish, ItemDrop> FishItem =
        AccessTools.FieldRefAccess<Fish, ItemDrop>("m_itemDrop");
    /// <summary>
    /// Shared by every instance and created on first use in Update.
    /// </summary>
    private static Material ropeMaterial;
    private ZNetView view;
    private Ship ship;
    private Rigidbody hull;
    [SerializeField] internal string RodName;
    [SerializeField] internal float RodReach;
    [SerializeField] internal int RodSoak;
    [SerializeField] internal float RodCatchRadius;
    /// <summary>
    /// A Ship parent makes the gear a boat net; rod is checked first wherever both flags are
    /// tested.
    /// </summary>
    private bool boat => ship != null;
    private bool rod => RodReach > 0f;
    private Transform bobber;
    private Transform net;
    private Transform stowedNet;
    private LineRenderer rope;
    /// <summary>
    /// Fixed point count for the line renderer; Update sets positionCount from this length.
    /// </summary>
    private readonly Vector3[] points = new Vector3[19];
    private float nextVisual;

    /// <summary>
    /// Net children are looked up only on boats and the float only on rods. Stakes join Stakes, and
    /// the owner assigns a 32-hex-digit key if none exists. RPCs are registered only when the view
    /// is valid.
    /// </summary>
    private void Awake()
    {
        view = GetComponentInParent<ZNetView>();
        ship = GetComponentInParent<Ship>();
        if (ship != null)
        {
            hull = ship.GetComponent<Rigidbody>();
            net = transform.Find("Deployed net");
            stowedNet = transform.Find("Stowed net");
        }
        if (rod) bobber = transform.Find("Bank rod float");
        if (view == null || !view.IsValid()) return;
        if (!boat && !rod)
        {
            Stakes.Add(this);
            var data = view.GetZDO();
            if (view.IsOwner() && string.IsNullOrEmpty(data.GetString(StakeKey)))
                data.Set(StakeKey, Guid.NewGuid().ToString("N"));
        }
        view.Register<ZDOID, ZDOID, long>(ActionRpc, OnAction);
        view.Register<ZPackage>(HaulRpc, ReceiveHaul);
    }
    private void OnDestroy() => Stakes.Remove(this);
    public string GetHoverName() => rod ? RodName : boat ? "Fishing Net" : "Trotline Stake";
    public float GetHoverOffset() => 0.25f;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText()
    {
        if (view == null || !view.IsValid()) return GetHoverName();
        var data = view.GetZDO();
        // Seconds left until ready; this is negative once the soak has passed and far negative
        // when idle.
        var wait = ReadyAt(data) - ZNet.instance.GetTimeSeconds();
        if (rod)
        {
            var casting = ReadyAt(data) > 0d;
            var rodAction = !casting ? "Cast line" :
                wait > 0d ? $"Check line ({Math.Ceiling(wait)}s)" : "Reel in";
            var retract = casting ? "\n[Shift + Use] Reel in without catching" : "";
            return Localization.instance.Localize(
                $"{GetHoverName()}\n[<color=yellow><b>$KEY_Use</b></color>] {rodAction}{retract}");
        }
        // A boat is active while soaking; a stake is active once it has a partner key.
        var active = boat ? ReadyAt(data) > 0d : !string.IsNullOrEmpty(data.GetString(OtherBank));
        var action = active ? "Haul" : boat ? "Lower net" :
            selected == data.m_uid ? "Deselect stake" :
            selected != ZDOID.None ? "Link across water" : "Select first stake";
        var soak = active && wait > 0d ? $"\nSoaking · {Math.Ceiling(wait)}s" : "";
        var alt = !active ? "" : boat ? "\n[Shift + Use] Stow net" : "\n[Shift + Use] Untie line";
        return Localization.instance.Localize(
            $"{GetHoverName()}{soak}\n[<color=yellow><b>$KEY_Use</b></color>] {action}{alt}");
    }

    /// <summary>
    /// Only the local player can act, and holding the key does nothing. Alt sets the target to this
    /// gear's own ID, which the owner reads as stow, reel in or untie. The current Soaked value
    /// goes along so the owner can spot stale requests.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user is not Player player || player != Player.m_localPlayer ||
            view == null || !view.IsValid()) return false;
        var data = view.GetZDO();
        if (!PrivateArea.CheckAccess(transform.position)) return false;
        if (rod || boat || !string.IsNullOrEmpty(data.GetString(OtherBank)))
        {
            view.InvokeRPC(ActionRpc,
                player.GetZDOID(), alt ? data.m_uid : ZDOID.None, data.GetLong(Soaked));
            return true;
        }
        // For an unlinked stake, a second use deselects it. If the remembered first stake is no
        // longer loaded, this stake becomes the new selection.
        if (selected == data.m_uid) { selected = ZDOID.None; return true; }
        var first = ZNetScene.instance.FindInstance(selected)?.GetComponent<FishingGear>();
        if (first != null)
        {
            // The link RPC goes to the first stake with this stake as target, so the first stake
            // stores the link.
            first.view.InvokeRPC(ActionRpc,
                player.GetZDOID(), data.m_uid, first.view.GetZDO().GetLong(Soaked));
            selected = ZDOID.None;
            return true;
        }
        selected = data.m_uid;
        player.Message(MessageHud.MessageType.Center,
            "First stake selected. Use the stake across the water.");
        return true;
    }

    /// <summary>
    /// Runs on the owner only. The actor must be a Player ZDO owned by the sending peer.
    /// </summary>
    private void OnAction(long sender, ZDOID actor, ZDOID target, long expectedSoak)
    {
        if (!view.IsOwner() || ZDOMan.instance.GetZDO(actor) is not { } playerZdo ||
            playerZdo.GetOwner() != sender ||
            playerZdo.GetPrefab() != "Player".GetStableHashCode()) return;
        var data = view.GetZDO();
        // A mismatch means another request changed the state first, for example two players
        // hauling the same net.
        if (expectedSoak != data.GetLong(Soaked))
        {
            Send(sender, "The gear just changed. Check it again.");
            return;
        }
        var point = transform.position;
        var now = ZNet.instance.GetTimeSeconds();
        if (rod)
        {
            // Rods allow exactly 5 m (25 = 5²); the untie check below needs strictly less.
            if ((point - playerZdo.GetPosition()).sqrMagnitude <= 25f)
                UseRod(sender, data, now, target == data.m_uid);
            return;
        }
        var endpoint = data.GetString(OtherBank);
        if (target != ZDOID.None && !boat)
        {
            if (target == data.m_uid)
            {
                if ((point - playerZdo.GetPosition()).sqrMagnitude < 25f)
                {
                    data.Set(OtherBank, "");
                    SetReady(data, 0d);
                    Send(sender, "Trotline untied.");
                }
                return;
            }
            var other = ZDOMan.instance.GetZDO(target);
            // Linking fails silently if this stake is already linked, the target is missing or not
            // a stake prefab, or the player is more than 5 m from the second stake.
            if (!string.IsNullOrEmpty(endpoint) || other == null ||
                other.GetPrefab() != EarlyFishing.StakeId.GetStableHashCode() ||
                (other.GetPosition() - playerZdo.GetPosition()).sqrMagnitude > 25f) return;
            var key = other.GetString(StakeKey);
            if (string.IsNullOrEmpty(key))
            {
                Send(sender, "Wait for both stakes to load, then try again.");
                return;
            }
            if (!CanSpan(point, other.GetPosition()))
            {
                Send(sender, "Place the stakes 4–32 meters apart across fishable water.");
                return;
            }
            data.Set(OtherBank, key);
            // Linking starts a 55 s soak.
            SetReady(data, now + 55d);
            Send(sender, "Trotline set. Return to the first stake after it soaks.");
            return;
        }
        if ((point - playerZdo.GetPosition()).sqrMagnitude > 25f) return;
        var linked = FindStake(endpoint);
        if (!boat && linked == null)
        {
            Send(sender,
                "The other stake is unavailable. If it was removed, untie the line and set it again.");
            return;
        }
        if (boat)
        {
            UseNet(sender, data, now, target == data.m_uid);
            return;
        }
        var next = ReadyAt(data);
        if (next > now)
        {
            Send(sender, $"Check again in {Math.Ceiling(next - now)} seconds.");
            return;
        }
        // Catches along the whole line between the stakes, within 3.7 m, at most 4 fish. The timer
        // restarts at 55 s rather than 0, so the line keeps soaking.
        var haul = FindCatch(point, linked.GetPosition(), 3.7f, 4);
        SetReady(data, now + 55d);
        // The message is empty when fish were caught, so the client shows nothing and only picks
        // them up.
        Send(sender, haul.Count == 0 ? "The line came up empty." : "", haul);
    }

    /// <summary>
    /// 2.25 m along the ship's negative right axis, flattened to horizontal; this matches the x of
    /// FishingArt.NetUpper.
    /// </summary>
    private Vector3 NetPoint =>
        transform.position -
        Vector3.ProjectOnPlane(ship.transform.right, Vector3.up).normalized * 2.25f;

    private void UseNet(long sender, ZDO data, double now, bool stow)
    {
        var next = ReadyAt(data);
        if (stow)
        {
            if (next > 0d) { SetReady(data, 0d); Send(sender, "Net stowed."); }
            return;
        }
        // Horizontal speed squared above 2.25 means faster than 1.5 m/s.
        if (Vector3.ProjectOnPlane(hull.linearVelocity, Vector3.up).sqrMagnitude > 2.25f)
        {
            Send(sender, "Slow the canoe before using the net.");
            return;
        }
        var net = NetPoint;
        if (next <= 0d)
        {
            // Lowering needs at least 0.6 m of water under the net point, with the gear no more
            // than 1.8 m above the surface; the soak is 12 s.
            if (!CanoeWater.Depth(net, out var surface, out var depth) || depth < 0.6f ||
                transform.position.y > surface + 1.8f)
            {
                Send(sender, "Move the net side of the canoe over deeper water.");
                return;
            }
            SetReady(data, now + 12d);
            PlayNetCue(new Vector3(net.x, surface, net.z));
            Send(sender, "Net lowered. Haul it after it soaks.");
            return;
        }
        if (next > now)
        {
            Send(sender, $"Check again in {Math.Ceiling(next - now)} seconds.");
            return;
        }
        // With both ends equal the segment is a point, so the catch area is a 2.6 m circle. The
        // net then resets to idle and must be lowered again.
        var haul = FindCatch(net, net, 2.6f, 3);
        SetReady(data, 0d);
        PlayNetCue(net);
        Send(sender, haul.Count == 0 ? "The net came up empty. Look for a school." : "", haul);
    }

    private static void PlayNetCue(Vector3 point)
    {
        var cue = ZNetScene.instance.GetPrefab("sfx_fishingrod_swing");
        if (cue != null) Instantiate(cue, point, Quaternion.identity);
    }

    private void UseRod(long sender, ZDO data, double now, bool retract)
    {
        var next = ReadyAt(data);
        if (retract)
        {
            if (next > 0d) { SetReady(data, 0d); Send(sender, "Line reeled in."); }
            return;
        }
        if (next <= 0d)
        {
            if (!FindCast(out var landing))
            {
                Send(sender, "Place the rod with its tip facing deeper water.");
                return;
            }
            data.Set(RodCast, landing);
            SetReady(data, now + RodSoak);
            Send(sender, $"Line cast. Come back in {RodSoak} seconds.");
            return;
        }
        if (next > now) { Send(sender, $"Check again in {Math.Ceiling(next - now)} seconds."); return; }
        // Falls back to the rod's own position if no cast point is stored.
        var cast = data.GetVec3(RodCast, transform.position);
        var haul = FindCatch(cast, cast, RodCatchRadius, 1);
        SetReady(data, 0d);
        Send(sender, haul.Count == 0 ? "No bite. Try casting near a school." : "", haul);
    }

    /// <summary>
    /// Steps outward from 2.5 m to RodReach in 0.75 m steps and keeps the farthest sample of the
    /// first stretch at least 0.8 m deep. With reach 5, the samples are at 2.5, 3.25, 4.0 and 4.75;
    /// if 3.25 and 4.0 are deep and 4.75 is shallow, the landing is at 4.0.
    /// </summary>
    private bool FindCast(out Vector3 landing)
    {
        landing = default;
        var direction = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        var found = false;
        for (var distance = 2.5f; distance <= RodReach; distance += 0.75f)
        {
            var point = transform.position + direction * distance;
            point.y = ZoneSystem.instance.m_waterLevel - 0.25f;
            if (!FishingSchools.WaterDepth(point, out var surface, out var bottom) ||
                surface - bottom < 0.8f) { if (found) break; continue; }
            found = true;
            landing = new Vector3(point.x, surface, point.z);
        }
        return found;
    }

    /// <summary>
    /// Stored as whole milliseconds: SetReady(123.4567) writes 123456 and ReadyAt reads back
    /// 123.456.
    /// </summary>
    private static double ReadyAt(ZDO data) => data.GetLong(Soaked) * 0.001;
    private static void SetReady(ZDO data, double seconds) => data.Set(Soaked, (long)(seconds * 1000d));

    /// <summary>
    /// Linear scan; returns null for an empty key or when the partner is not loaded.
    /// </summary>
    private static ZDO FindStake(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        foreach (var stake in Stakes)
        {
            if (stake.view == null || !stake.view.IsValid()) continue;
            var zdo = stake.view.GetZDO();
            if (zdo != null && zdo.GetString(StakeKey) == key) return zdo;
        }
        return null;
    }

    /// <summary>
    /// The span must be 4–32 m. Seven interior points at eighths are sampled, and at least four
    /// need 0.75 m depth; a 20 m span samples every 2.5 m.
    /// </summary>
    private static bool CanSpan(Vector3 a, Vector3 b)
    {
        var span = Vector3.Distance(a, b);
        if (span is < 4f or > 32f) return false;
        var samples = 0;
        for (var i = 1; i < 8; i++)
        {
            if (FishingSchools.WaterDepth(Vector3.Lerp(a, b, i / 8f), out var surface, out var bottom) &&
                surface - bottom >= 0.75f) samples++;
        }
        return samples >= 4;
    }

    /// <summary>
    /// Works in XZ only. Each fish is projected onto segment a–b, clamped to its ends, and kept if
    /// within the radius. The 0.01 floor avoids dividing by zero when a equals b. Hooked or beached
    /// fish are skipped, and the order of Fish.Instances decides which fish fill the limit.
    /// </summary>
    private static List<ZDOID> FindCatch(Vector3 a, Vector3 b, float radius, int limit)
    {
        var catches = new List<ZDOID>(limit);
        a.y = b.y = 0f;
        var span = b - a;
        foreach (var updater in Fish.Instances)
        {
            if (updater is not Fish fish || fish == null || fish.IsHooked() ||
                fish.IsOutOfWater()) continue;
            var p = fish.transform.position; p.y = 0f;
            var fraction = Mathf.Clamp01(Vector3.Dot(p - a, span) / Mathf.Max(.01f, span.sqrMagnitude));
            if ((p - (a + fraction * span)).sqrMagnitude > radius * radius) continue;
            var zdoid = fish.GetZDOID();
            if (zdoid != ZDOID.None) catches.Add(zdoid);
            if (catches.Count == limit) break;
        }
        return catches;
    }

    /// <summary>
    /// Package layout is message, count, then each ZDOID; ReceiveHaul must read in this same order.
    /// </summary>
    private void Send(long peer, string message, List<ZDOID> fish = null)
    {
        var package = new ZPackage();
        package.Write(message);
        package.Write(fish?.Count ?? 0);
        if (fish != null) foreach (var zdoid in fish) package.Write(zdoid);
        view.InvokeRPC(peer, HaulRpc, package);
    }

    /// <summary>
    /// Accepted only from the gear's current owner. The count is clamped to 0–4, which matches the
    /// largest limit used. Fish are picked up only within 6 m and only if the inventory can take
    /// the whole stack.
    /// </summary>
    private void ReceiveHaul(long sender, ZPackage packet)
    {
        var player = Player.m_localPlayer;
        if (player == null || sender != view.GetZDO().GetOwner()) return;
        var message = packet.ReadString();
        var count = Mathf.Clamp(packet.ReadInt(), 0, 4);
        if (!string.IsNullOrEmpty(message))
            player.Message(MessageHud.MessageType.Center, message);
        if ((player.transform.position - transform.position).sqrMagnitude > 36f) return;
        for (var i = 0; i < count; i++)
        {
            var fish = ZNetScene.instance.FindInstance(packet.ReadZDOID())?.GetComponent<Fish>();
            if (fish == null || fish.IsHooked() || fish.IsOutOfWater()) continue;
            var drop = FishItem(fish);
            // Uses the fish's own item drop and stack if present, otherwise the pickup prefab's
            // item with the configured stack size.
            var item = drop != null ? drop.m_itemData :
                fish.m_pickupItem?.GetComponent<ItemDrop>()?.m_itemData;
            var stack = drop != null ? item.m_stack : fish.m_pickupItemStackSize;
            if (item != null && player.GetInventory().CanAddItem(item, stack)) fish.Pickup(player);
        }
    }

    private void Update()
    {
        if (view == null || !view.IsValid() || Time.time < nextVisual) return;
        nextVisual = Time.time + .25f;
        var data = view.GetZDO();
        var stake = !rod && !boat ? FindStake(data.GetString(OtherBank)) : null;
        // Boats and rods show while a timer is set; a stake shows only while its partner is
        // loaded.
        var deployed = boat || rod ? ReadyAt(data) > 0d : stake != null;
        if (net != null) net.gameObject.SetActive(deployed);
        if (stowedNet != null) stowedNet.gameObject.SetActive(!deployed);
        if (bobber != null) bobber.gameObject.SetActive(deployed);
        // No line is drawn without a graphics device, for example on a headless server.
        if (!deployed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            if (rope != null) rope.enabled = false;
            return;
        }
        if (rope == null)
        {
            if (ropeMaterial == null)
                ropeMaterial = ItemModel.NativeSurface(ObjectDB.instance, "leather").Item1;
            var ropeRoot = WagonModel.Child(transform, "Fishing line", Vector3.zero);
            rope = ropeRoot.gameObject.AddComponent<LineRenderer>();
            rope.sharedMaterial = ropeMaterial;
            rope.positionCount = points.Length; rope.widthMultiplier = rod ? .016f : .038f;
            rope.useWorldSpace = true;
        }
        var a = rod ? transform.TransformPoint(FishingArt.BankRodTip) :
            transform.position + Vector3.up * (boat ? .05f : .78f);
        // The end point is the cast point (defaulting to the tip), the net point, or the partner
        // stake 0.78 m up. For boats and rods it is snapped to the water surface when one is
        // found.
        var b = rod ? data.GetVec3(RodCast, a) : boat ? NetPoint : stake.GetPosition() + Vector3.up * .78f;
        if (boat || rod)
        {
            var level = boat ? CanoeWater.Surface(b) : Floating.GetLiquidLevel(b, 1f);
            if (level > CanoeWater.MissingWater) b.y = level;
        }
        if (net != null)
        {
            var upper = transform.TransformPoint(FishingArt.NetUpper);
            // Moves the net so its NetUpper point lands on the line's end, with the vertical shift
            // held between -1.7 and 0.9.
            var relative = b - upper; relative.y = Mathf.Clamp(relative.y, -1.7f, .9f);
            net.position = transform.position + relative;
        }
        if (bobber != null)
        {
            // The float bobs 0.035 above the surface, ±0.016, at 3 rad/s.
            b.y += .035f + .016f * Mathf.Sin(Time.time * 3f); bobber.position = b;
        }
        for (var i = 0; i < points.Length; i++)
        {
            var t = i / (float)(points.Length - 1);
            // Straight interpolation minus a sine sag that peaks at the middle point (t = 0.5):
            // 0.16 m for nets and 0.5 m otherwise.
            points[i] = Vector3.Lerp(a, b, t) -
                Vector3.up * (Mathf.Sin(t * Mathf.PI) * (boat ? .16f : .5f));
        }
        rope.enabled = true;
        rope.SetPositions(points);
    }
}
