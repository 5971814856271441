/*
 * Paints and reshapes the ground under a working road wagon by editing a terrain compiler's paint,
 * snow and smoothing arrays in place, then saving and refreshing it. RoadWork.Work runs for the
 * driver: it builds a Section and asks FindCompilers for heightmaps with at least one vertex still
 * to paint. It then takes one Stone when paving, records a Stroke under a new sequence number and
 * sends the packet to each of those compilers. On each compiler's owner, RoadTerrain.Receive
 * rechecks the wagon, driver and ground, paints, smooths and commits, then replies with the
 * sequence and an accept flag. RoadWork.Receive gathers the replies to play feedback or refund the
 * stone, and Apply must run before compilers wake so the save delegate, layer mask and RPC hook
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

// Road paving, farm grading and cultivation write straight into the native terrain compiler's
// paint and height arrays, then save and refresh it like a stock terrain operation.

internal static class RoadTerrain {
    /// <summary>
    /// A rectangle of work on the ground: HalfWidth to each side of Center along Across, and
    /// HalfLength (0.96) ahead and behind along Heading. Distances come out in world units only
    /// when Heading has unit length.
    /// </summary>
    internal readonly struct Section {
        internal readonly Vector3 Center;
        internal readonly Vector3 Heading;
        internal readonly Vector3 Across;
        internal readonly bool Paving;
        // Farm work may pass its own width instead of the road's.
        internal readonly float HalfWidth;

        public Section(Vector3 center, Vector3 heading, bool paving, float workWidth = 0f) {
            Center = center;
            Heading = heading;
            // Perpendicular to Heading in the ground plane; a heading of (0,0,1) gives (1,0,0).
            Across = Vector3.Cross(Vector3.up, heading);
            Paving = paving;
            // A paving section without a work width gets 5 × 0.5 = 2.5 to each side and a dirt one
            // 1.5; a work width of 4 gives 2.
            HalfWidth = (workWidth > 0f ? workWidth : Width(paving)) * 0.5f;
        }

        /// <summary>
        /// A circumscribing bound used for heightmap searches and vertex windows: a paving section
        /// gives 2.5 + 0.96 = 3.46.
        /// </summary>
        internal float Radius => HalfWidth + HalfLength;

        /// <summary>
        /// Ignores height and returns the sideways distance for the smoothing falloff. With Center
        /// at the origin and Heading (0,0,1), the point (2,0,0.5) is inside a paving section but
        /// outside a dirt one, since 2 &gt; 1.5.
        /// </summary>
        internal bool Contains(Vector3 point, out float lateral) {
            Vector3 offset = point - Center;
            lateral = Mathf.Abs(Vector3.Dot(Across, offset));
            return lateral <= HalfWidth && Mathf.Abs(Vector3.Dot(Heading, offset)) <= HalfLength;
        }

        /// <summary>
        /// Paving wants a vertex whose blue is below 0.96; dirt wants red below 0.96 and blue under
        /// 0.5, so vertices with blue of 0.5 or more are not given dirt.
        /// </summary>
        internal bool NeedsPaint(Color color) => Paving ? color.b < 0.96f : color.r < 0.96f && color.b < 0.5f;
    }

    /// <summary>
    /// RoadWork sends this RPC, and RegisterCompiler registers it on each compiler's view.
    /// </summary>
    internal const string WorkRpc = "FA_RoadWork";
    internal const float Step = 1.25f;
    private const float HalfLength = 0.96f;
    private static readonly AccessTools.FieldRef<TerrainComp, Color[]> PaintMask = AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> Painted = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
    /// <summary>
    /// The snow field is looked up on its own, so its accessor stays null when the field is absent
    /// and the painting code then skips snow.
    /// </summary>
    private static readonly FieldInfo SnowField = typeof(TerrainComp).GetField("m_snowSettled", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> Snow = SnowField == null ? null : AccessTools.FieldRefAccess<TerrainComp, bool[]>(SnowField);
    private static readonly AccessTools.FieldRef<TerrainComp, float[]> Smooth = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> Graded = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
    private static readonly AccessTools.FieldRef<TerrainComp, int> Revisions = AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
    private static readonly AccessTools.FieldRef<TerrainComp, Vector3> LastPoint = AccessTools.FieldRefAccess<TerrainComp, Vector3>("m_lastOpPoint");
    private static readonly AccessTools.FieldRef<TerrainComp, float> LastRadius = AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");
    /// <summary>
    /// SmoothSection scales these by the vertex spacing to sample each vertex's four direct
    /// neighbours.
    /// </summary>
    private static readonly Vector3[] Neighbors = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
    /// <summary>
    /// A shared overlap buffer for SurfaceAt, so at most 16 colliders are examined per probe.
    /// </summary>
    private static readonly Collider[] NearbyPieces = new Collider[16];
    private static int buildingLayers;
    /// <summary>
    /// Slot 0 holds the dirt effect and slot 1 the paving one, matching PlayFeedback; both stay
    /// null until ReadStockEffects fills them.
    /// </summary>
    private static readonly EffectList[] Effects = new EffectList[2];
    /// <summary>
    /// Bound in Apply; Commit calls it, so Apply must have run first.
    /// </summary>
    private static Action<TerrainComp, bool> save;

    internal static float Width(bool paving) => paving ? 5f : 3f;

    internal static void Apply(Harmony harmony) {
        buildingLayers = LayerMask.GetMask("piece", "piece_nonsolid");
        save = AccessTools.MethodDelegate<Action<TerrainComp, bool>>(AccessTools.Method(typeof(TerrainComp), "Save"));
        // A postfix on Awake, so each compiler created after this registers the road-work RPC on
        // its own view.
        harmony.Patch(AccessTools.Method(typeof(TerrainComp), "Awake"), postfix: new HarmonyMethod(typeof(RoadTerrain), nameof(RegisterCompiler)));
    }

    internal static void ReadStockEffects(ObjectDB db) {
        // Borrow the placement effects of the stock dirt and paving operations for road feedback.
        foreach (TerrainOp operation in db.m_terrainOps) {
            // Only operations that clear paint without leveling or raising qualify, and the first
            // match per paint type wins because later matches find the slot filled.
            if (operation.m_settings.m_paintCleared && !operation.m_settings.m_level && !operation.m_settings.m_raise) {
                if (operation.m_settings.m_paintType == TerrainModifier.PaintType.Dirt && Effects[0] == null)
                    Effects[0] = operation.m_onPlacedEffect;
                if (operation.m_settings.m_paintType == TerrainModifier.PaintType.Paved && Effects[1] == null)
                    Effects[1] = operation.m_onPlacedEffect;
            }
        }
    }

    /// <summary>
    /// Does nothing until ReadStockEffects has filled the slot.
    /// </summary>
    internal static void PlayFeedback(Vector3 point, bool paving) => Effects[paving ? 1 : 0]?.Create(point, Quaternion.identity);

    /// <summary>
    /// Runs on the driver's side as a dry run: CheckOrPaint without a compiler only reads the
    /// heightmap's paint mask. Only heightmaps where some vertex would change get a compiler,
    /// created if needed; an empty list means nothing is sent.
    /// </summary>
    internal static List<ZNetView> FindCompilers(Section section, long player) {
        List<ZNetView> result = new List<ZNetView>();
        if (!FarmSoil.AllowsTerrainWork(section.Center, player, section.HalfWidth)) return result;
        List<Heightmap> maps = new List<Heightmap>();
        Heightmap.FindHeightmap(section.Center, section.Radius, maps);
        foreach (Heightmap map in maps) {
            if (!CheckOrPaint(map, null, section, player)) continue;
            ZNetView view = map.GetAndCreateTerrainCompiler()?.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) result.Add(view);
        }
        return result;
    }

    /// <summary>
    /// Harmony fills the triple-underscore parameters from the compiler's private fields; a
    /// compiler without a valid view or a heightmap never receives road work.
    /// </summary>
    private static void RegisterCompiler(TerrainComp __instance, ZNetView ___m_nview, Heightmap ___m_hmap) {
        if (___m_nview != null && ___m_nview.IsValid() && ___m_hmap != null)
            ___m_nview.Register<ZPackage>(WorkRpc, (sender, packet) => Receive(__instance, ___m_nview, ___m_hmap, sender, packet));
    }

    /// <summary>
    /// Reads fields in the order RoadWork.Work writes them: wagon id, driver id, sequence, point,
    /// heading. Non-owners return at once; an unknown wagon returns with no reply, leaving the
    /// stroke to expire on the sender.
    /// </summary>
    private static void Receive(TerrainComp compiler, ZNetView compilerView, Heightmap map, long sender, ZPackage packet) {
        if (!compiler.IsOwner()) return;
        ZDOID wagonId = packet.ReadZDOID();
        ZDO driverRecord = ZDOMan.instance.GetZDO(packet.ReadZDOID());
        int sequence = packet.ReadInt();
        Vector3 point = packet.ReadVector3();
        Vector3 heading = packet.ReadVector3();
        bool accepted = false;
        ZNetView wagon = ZNetScene.instance.FindInstance(wagonId)?.GetComponent<ZNetView>();
        if (wagon == null || !wagon.IsValid()) return;
        ZDO data = wagon.GetZDO();
        // The squared length of this flattened heading must lie between 0.96 and 1.04, so a
        // steeply tilted heading or one far from unit length is refused.
        Vector3 forward = Vector3.ProjectOnPlane(heading, Vector3.up);
        // A stone road implement means paving; failing that, a dirt road implement still allows a
        // dirt surface.
        bool paving = FarmWagons.VerifyWorkingWagon(sender, wagonId, FarmImplement.StoneRoad, point);
        bool surface = paving || FarmWagons.VerifyWorkingWagon(sender, wagonId, FarmImplement.DirtRoad, point);
        // All of these must hold: the wagon is deployed, and the driver record is owned by the
        // sender and is a player within 14 m (checked against 196 squared). The ground must also
        // be found within 0.6 of the sent point, with work allowed over half a road width there.
        if (surface && data.GetBool(FarmWagons.DeployedKey) && driverRecord != null && driverRecord.GetOwner() == sender &&
            driverRecord.GetPrefab() == "Player".GetStableHashCode() &&
            (driverRecord.GetPosition() - point).sqrMagnitude <= 14f * 14f &&
            forward.sqrMagnitude > 0.96f &&
            forward.sqrMagnitude < 1.04f && FarmSoil.TryGround(point, out Vector3 center, out _) &&
            Mathf.Abs(point.y - center.y) <= 0.6f &&
            FarmSoil.AllowsTerrainWork(center, driverRecord.GetLong(ZDOVars.s_playerID, 0L), Width(paving) * 0.5f)) {
            // The section is rebuilt at the receiver's ground point rather than at the point that
            // was sent.
            Section road = new Section(center, forward.normalized, paving);
            long driverId = driverRecord.GetLong(ZDOVars.s_playerID, 0L);
            // Smoothing and saving happen only when painting changed at least one vertex, so a
            // stroke over finished road is answered as refused.
            accepted = CheckOrPaint(map, compiler, road, driverId);
            if (accepted) {
                SmoothSection(map, compiler, road, driverId);
                Commit(compiler, map, road);
            }
        }
        // Goes back through the wagon's view to the sender alone, accepted or not, carrying this
        // compiler's id so RoadWork can tick it off.
        wagon.InvokeRPC(sender, RoadWork.ResultRpc, sequence, compilerView.GetZDO().m_uid, accepted);
    }

    /// <summary>
    /// Levels toward a fixed height instead of the neighbour mean and paints nothing; returns false
    /// and saves nothing when no vertex moved.
    /// </summary>
    internal static bool GradeFarm(TerrainComp compiler, Heightmap map, Vector3 center, Vector3 heading, float width, float gradeHeight, long player) {
        Section section = new Section(center, heading, false, width);
        if (!SmoothSection(map, compiler, section, player, gradeHeight)) return false;
        Commit(compiler, map, section);
        return true;
    }

    /// <summary>
    /// With a null compiler this only checks whether cultivation would change anything; with one,
    /// it paints and saves.
    /// </summary>
    internal static bool CultivateFarm(Heightmap map, TerrainComp compiler, Section section, long player) {
        if (!CheckOrPaint(map, compiler, section, player, true)) return false;
        if (compiler != null) Commit(compiler, map, section);
        return true;
    }

    /// <summary>
    /// Records the operation point and radius in the compiler, saves it, refreshes the heightmap
    /// and resets grass one unit beyond the section radius.
    /// </summary>
    private static void Commit(TerrainComp compiler, Heightmap map, Section section) {
        Revisions(compiler)++;
        LastPoint(compiler) = section.Center;
        LastRadius(compiler) = section.Radius;
        save(compiler, false);
        map.Poke(1, false);
        ClutterSystem.instance?.ResetGrass(section.Center, section.Radius + 1f);
    }

    /// <summary>
    /// One scan serves two modes. Without a compiler it returns true at the first vertex inside the
    /// section, on usable ground, that needs paint. With one it rewrites every such vertex, keeping
    /// its alpha, marking it modified and clearing settled snow, and returns whether any changed.
    /// </summary>
    private static bool CheckOrPaint(Heightmap map, TerrainComp compiler, Section section, long player, bool cultivate = false) {
        Color[] colors = compiler == null ? null : PaintMask(compiler);
        if (compiler != null && colors == null) return false;
        bool[] changed = compiler == null ? null : Painted(compiler);
        bool[] snow = compiler == null || Snow == null ? null : Snow(compiler);
        Color target = cultivate ? Heightmap.m_paintMaskCultivated : section.Paving ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskDirt;
        // The first output is the column, so vx ranges around column and vy around row.
        map.WorldToVertexMask(section.Center, out int column, out int row);
        // A radius of 3.46 at a scale of 1 gives ceil(3.46) + 1 = 5, so up to 11 × 11 vertices are
        // scanned, clipped to 0..m_width.
        int radius = Mathf.CeilToInt(section.Radius / map.m_scale) + 1;
        // Each row holds m_width + 1 vertices, so vertex (vx, vy) sits at vy × size + vx in the
        // compiler arrays.
        int size = map.m_width + 1;
        int half = size / 2;
        bool any = false;
        for (int vy = Mathf.Max(0, row - radius); vy <= Mathf.Min(map.m_width, row + radius); vy++) {
            for (int vx = Mathf.Max(0, column - radius); vx <= Mathf.Min(map.m_width, column + radius); vx++) {
                int index = vy * size + vx;
                Color current = colors == null ? map.GetPaintMask(vx, vy) : colors[index];
                // Cultivation skips vertices whose green is already 0.96 or more; other work asks
                // the section.
                if (cultivate ? current.g >= 0.96f : !section.NeedsPaint(current)) continue;
                Vector3 point = cultivate
                    ? map.transform.position + new Vector3(vx - half, 0f, vy - half) * map.m_scale
                    : map.VertexMaskToWorld(vx, vy);
                // SurfaceAt also lifts point to the ground height before the later checks.
                if (!section.Contains(point, out _) || !SurfaceAt(map, ref point, player)) continue;
                if (colors == null) return true;
                colors[index] = new Color(target.r, target.g, target.b, current.a);
                changed[index] = true;
                if (snow != null) snow[index] = false;
                any = true;
            }
        }
        return any;
    }

    /// <summary>
    /// Nudges the compiler's smoothing offsets toward a target: the mean of four neighbours, or
    /// gradeHeight when grading. Offsets build up across calls and stay within -1..1, so repeated
    /// strokes move the ground in small steps.
    /// </summary>
    private static bool SmoothSection(Heightmap map, TerrainComp compiler, Section section, long player, float? gradeHeight = null) {
        float[] state = Smooth(compiler);
        bool[] changed = Graded(compiler);
        if (state == null || changed == null) return false;
        bool any = false, grading = gradeHeight.HasValue;
        map.WorldToVertex(section.Center, out int column, out int row);
        int radius = Mathf.CeilToInt(section.Radius / map.m_scale) + 1;
        int size = map.m_width + 1;
        for (int y = Mathf.Max(0, row - radius); y <= Mathf.Min(map.m_width, row + radius); y++) {
            for (int x = Mathf.Max(0, column - radius); x <= Mathf.Min(map.m_width, column + radius); x++) {
                // Places the vertex relative to the map centre; integer division of m_width puts
                // the middle vertex at the transform.
                Vector3 point = map.transform.position + new Vector3(x - map.m_width / 2, 0f, y - map.m_width / 2) * map.m_scale;
                if (!section.Contains(point, out float lateral) || !SurfaceAt(map, ref point, player)) continue;
                if (grading && !FarmSoil.IsFarmBiome(map.GetBiome(point))) continue;
                float sum = 0f, lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
                int count = 0;
                foreach (Vector3 offset in Neighbors) {
                    // A neighbour without a height zeroes the count, which rejects this vertex
                    // below.
                    if (!Heightmap.GetHeight(point + offset * map.m_scale, out float height)) { count = 0; break; }
                    sum += height; count++;
                    lowest = Mathf.Min(lowest, height); highest = Mathf.Max(highest, height);
                }
                // Skips spots near water (lowest neighbour under water level + 0.15) and steep
                // spots whose neighbours spread more than 1.65, or 1.9 when grading.
                if (count != Neighbors.Length || lowest < ZoneSystem.instance.m_waterLevel + 0.15f || highest - lowest > (grading ? 1.9f : 1.65f)) continue;
                float target = gradeHeight ?? sum * 0.25f;
                float difference = target - point.y;
                // A difference under 0.025 counts as done; above 0.9 (2.2 when grading) the spot
                // is left alone.
                if (Mathf.Abs(difference) > (grading ? 2.2f : 0.9f) || Mathf.Abs(difference) < 0.025f) continue;
                // Full strength inside the section, fading to zero over the outer 0.68: with
                // HalfWidth 2.5 and lateral 2.16, curve = 0.34 / 0.68 = 0.5.
                float curve = Mathf.Clamp01((section.HalfWidth - lateral) / 0.68f);
                int index = y * size + x;
                float limit = grading ? 0.2f : 0.18f;
                // For example, a difference of 0.5 gives 0.36, capped at 0.18, which times a curve
                // of 0.5 adds 0.09 to the stored offset.
                float delta = Mathf.Clamp(state[index] + Mathf.Clamp(difference * 0.72f, -limit, limit) * curve, -1f, 1f);
                // An offset that doesn't move, such as one already at ±1, leaves the vertex
                // unmarked.
                if (Mathf.Approximately(delta, state[index])) continue;
                state[index] = delta;
                changed[index] = true;
                any = true;
            }
        }
        return any;
    }

    /// <summary>
    /// Usable ground needs a height at least 0.2 above water, no lava within 0.6 and work allowed
    /// in a 0.5 radius. It also needs no building piece within 0.48 of a point 0.2 above the
    /// ground; on success point.y is set to the ground height.
    /// </summary>
    private static bool SurfaceAt(Heightmap map, ref Vector3 point, long player) {
        if (!map.GetWorldHeight(point, out float height) || height < ZoneSystem.instance.m_waterLevel + 0.2f) return false;
        point.y = height;
        if (map.IsLava(point, 0.6f) || !FarmSoil.AllowsTerrainWork(point, player, 0.5f)) return false;
        int count = Physics.OverlapSphereNonAlloc(point + Vector3.up * 0.2f, 0.48f, NearbyPieces, buildingLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++) {
            Piece piece = NearbyPieces[i].GetComponentInParent<Piece>();
            // Wagons and planted crops are exempt; real pieces still make this spot unavailable.
            if (piece != null && piece.GetComponent<Vagon>() == null && piece.GetComponent<Plant>() == null) return false;
        }
        return true;
    }
}

// Sends each road stroke of a working wagon to the terrain compilers it touches and settles
// their answers: feedback on success, the stone back into the hopper on refusal.
public sealed class RoadWork : MonoBehaviour {
    /// <summary>
    /// Registered on the wagon's view in Awake and answered by each compiler's owner.
    /// </summary>
    internal const string ResultRpc = "FA_RoadResult";
    /// <summary>
    /// Seconds of unscaled time a stroke waits for all of its replies.
    /// </summary>
    private const float ReceiptLifetime = 8f;
    /// <summary>
    /// Strokes awaiting replies, keyed by sequence; Work stops sending while 16 are pending.
    /// </summary>
    private readonly Dictionary<int, Stroke> pending = new Dictionary<int, Stroke>();
    /// <summary>
    /// Scratch list, so Update can remove expired keys without changing the dictionary while
    /// iterating it.
    /// </summary>
    private readonly List<int> expired = new List<int>();
    [SerializeField] private bool paving;
    private ZNetView view;
    private Container hopper;
    /// <summary>
    /// The last sequence used, incremented with unchecked wrap.
    /// </summary>
    private int serial;
    /// <summary>
    /// Time before which another missing-stone message is held back, giving 4 s spacing.
    /// </summary>
    private float noticeAfter;
    /// <summary>
    /// Time before which success feedback is held back, giving 0.4 s spacing.
    /// </summary>
    private float feedbackAfter;

    // Stone roads draw one Stone from the hopper per stroke; dirt roads cost nothing.
    internal void Configure(bool stone) {
        paving = stone;
    }

    /// <summary>
    /// Needs a Vagon on the same object; its container serves as the hopper.
    /// </summary>
    private void Awake() {
        view = GetComponent<ZNetView>();
        hopper = GetComponent<Vagon>().m_container;
        if (view.IsValid()) view.Register<int, ZDOID, bool>(ResultRpc, Receive);
    }

    /// <summary>
    /// The centre is moved onto the ground first; nothing happens when no ground is found or 16
    /// strokes are already pending.
    /// </summary>
    internal void Work(Player driver, Vector3 center, Vector3 heading) {
        if (!FarmSoil.TryGround(center, out center, out _) || pending.Count >= 16) return;
        RoadTerrain.Section section = new RoadTerrain.Section(center, heading, paving);
        List<ZNetView> compilers = RoadTerrain.FindCompilers(section, driver.GetPlayerID());
        if (compilers.Count > 0) {
            // A stone road takes its stone before sending, so a refused stroke can hand it back.
            Inventory hopperItems = hopper == null ? null : hopper.GetInventory();
            ItemDrop.ItemData possibleStone = paving ? hopperItems?.GetItem("Stone", -1, true) : null;
            if (paving && possibleStone == null) {
                if (Time.time >= noticeAfter) {
                    noticeAfter = Time.time + 4f;
                    driver.Message(MessageHud.MessageType.Center, "Add Stone to the road paver's hopper.");
                }
                return;
            }
            // The stroke holds a one-item copy for refunds; if the hopper refuses the removal,
            // nothing is sent.
            ItemDrop.ItemData receipt = possibleStone?.Clone();
            if (receipt != null) {
                receipt.m_stack = 1;
                if (!hopperItems.RemoveItem(possibleStone, 1)) return;
            }
            // Each stroke gets a fresh sequence, which the replies echo back.
            int sequence = serial = unchecked(serial + 1);
            Stroke stroke = new Stroke(section.Center, receipt);
            // Every targeted compiler must answer before the stroke resolves.
            foreach (ZNetView compiler in compilers) stroke.Compilers.Add(compiler.GetZDO().m_uid);
            pending.Add(sequence, stroke);
            ZPackage packet = new ZPackage();
            packet.Write(view.GetZDO().m_uid);
            packet.Write(driver.GetZDOID());
            packet.Write(sequence);
            packet.Write(section.Center);
            packet.Write(section.Heading);
            foreach (ZNetView compiler in compilers) compiler.InvokeRPC(RoadTerrain.WorkRpc, packet);
        }
        // Obstacles 3.4 ahead are cleared unless a stone paver has no stone left and no compiler
        // was found.
        if (!paving || hopper.GetInventory().GetItem("Stone", -1, true) != null || compilers.Count > 0) {
            RoadObstacles.Clear(center + heading * 3.4f, heading, RoadTerrain.Width(paving), driver);
        }
    }

    private void Receive(long sender, int sequence, ZDOID compiler, bool accepted) {
        // Only the current owner of each compiler may answer, and each compiler only once.
        if (!pending.TryGetValue(sequence, out Stroke stroke) ||
            ZDOMan.instance.GetZDO(compiler)?.GetOwner() != sender || !stroke.Compilers.Remove(compiler)) return;
        // The stroke counts as accepted if any compiler accepted.
        stroke.Accepted |= accepted;
        if (stroke.Compilers.Count != 0) return;
        // Resolved once the last compiler has answered.
        pending.Remove(sequence);
        if (stroke.Accepted) {
            // Feedback that falls inside the throttle window is skipped, not delayed.
            if (Time.time < feedbackAfter) return;
            feedbackAfter = Time.time + 0.4f;
            RoadTerrain.PlayFeedback(stroke.Point, paving);
        } else if (stroke.Stone != null && !hopper.GetInventory().AddItem(stroke.Stone)) {
            ItemDrop.DropItem(stroke.Stone, 1, hopper.transform.position + Vector3.up * 0.35f, Quaternion.identity);
        }
    }

    /// <summary>
    /// Strokes still missing replies after the lifetime are discarded; a late reply then finds no
    /// entry and is ignored.
    /// </summary>
    private void Update() {
        if (pending.Count == 0) return;
        foreach (KeyValuePair<int, Stroke> entry in pending)
            if (Time.unscaledTime >= entry.Value.Expires) expired.Add(entry.Key);
        foreach (int sequence in expired) pending.Remove(sequence);
        expired.Clear();
    }

    /// <summary>
    /// Bookkeeping for one sent stroke: where to play feedback, the stone to refund, when it
    /// expires and which compilers still owe a reply.
    /// </summary>
    private sealed class Stroke {
        internal readonly Vector3 Point;
        internal readonly ItemDrop.ItemData Stone;
        internal readonly float Expires;
        internal readonly HashSet<ZDOID> Compilers;
        internal bool Accepted;

        public Stroke(Vector3 point, ItemDrop.ItemData stone) {
            Point = point;
            Stone = stone;
            Expires = Time.unscaledTime + ReceiptLifetime;
            Compilers = new HashSet<ZDOID>();
        }
    }
}
