/*
 * Turns the stock cart into a family of farm and road wagons and runs their implements. Harmony
 * patches on ObjectDB and ZNetScene call Register, which builds each wagon prefab once and then
 * keeps it listed in the hammer and the scene. Vagon and Player patches track which farm wagon the
 * local player has hitched in attachedFarm, which OnAttach sets and OnDetach clears. ToggleWork
 * and QueueAlternate read attachedFarm to raise or lower the implement. Each FarmWagon keeps its
 * lowered and grading flags in its ZDO, so every client sees the same state. On the owner, each
 * physics step turns the wagon's travel into evenly spaced work points and passes them to the
 * soil, crop, rake or road helpers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio
{
    internal static class FarmWagons
    {
        /// <summary>
        /// Fixed data for one buildable wagon. Prefab starts null, is filled by the first Register
        /// call that reaches it, and is reused by every later call.
        /// </summary>
        private sealed class Design
        {
            internal readonly string Id;
            internal readonly string Name;
            internal readonly string Description;
            /// <summary>
            /// Compared with zdo.GetPrefab() in VerifyWorkingWagon. This works because Build names
            /// each clone after Id.
            /// </summary>
            internal readonly int Hash;
            internal readonly FarmImplement Implement;
            internal readonly bool Compact;
            internal readonly int Wood;
            internal readonly int ToolMaterial;
            internal readonly int Fasteners;
            /// <summary>
            /// Number of cargo slots. Build makes the container 8 wide and Capacity / 8 tall, so 48
            /// gives 8 x 6, and 0 removes the container entirely.
            /// </summary>
            internal readonly int Capacity;
            internal GameObject Prefab;

            public Design(FarmImplement implement, bool compact, string id,
                string name, string description, int wood, int toolMaterial,
                int fasteners, int capacity)
            {
                Id = id;
                Name = name;
                Description = description;
                Hash = id.GetStableHashCode();
                Implement = implement;
                Compact = compact;
                Wood = wood;
                ToolMaterial = toolMaterial;
                Fasteners = fasteners;
                Capacity = capacity;
            }
        }

        /// <summary>
        /// Compact designs are built at the workbench from Flint and LeatherScraps. The stone road
        /// design uses Iron and IronNails, and every other design uses Bronze and BronzeNails. The
        /// three numbers before capacity are the amounts of wood, metal or flint, and fasteners.
        /// </summary>
        private static readonly Design[] Designs =
        {
            new Design(FarmImplement.Plow, true, "solrenia_flint_plow",
                "Flint Plow", "Cultivates a continuous strip three rows wide.",
                20, 8, 4, 0),
            new Design(FarmImplement.Sower, true, "solrenia_flint_sower",
                "Flint Seed Wagon", "Sows three rows from the seed hopper.",
                24, 6, 4, 8),
            new Design(FarmImplement.Combine, true, "solrenia_flint_combine",
                "Flint Combine Wagon", "Harvests three rows of ripe crops into its basket.",
                26, 10, 6, 16),
            new Design(FarmImplement.StoneRake, true, "solrenia_flint_stone_rake",
                "Flint Stone Rake", "Collects stone and flint into its cargo. Grades a three-row strip.",
                22, 10, 4, 8),
            new Design(FarmImplement.Plow, false, "solrenia_bronze_plow",
                "Bronze Plow", "Cultivates a continuous strip six rows wide.",
                28, 8, 12, 0),
            new Design(FarmImplement.Sower, false, "solrenia_bronze_sower",
                "Bronze Seed Wagon", "Plants six rows from the first seed stack in its hopper.",
                32, 10, 16, 24),
            new Design(FarmImplement.Combine, false, "solrenia_bronze_combine",
                "Bronze Combine Wagon", "Harvests mature field crops directly into its cargo.",
                38, 14, 20, 48),
            new Design(FarmImplement.StoneRake, false, "solrenia_bronze_stone_rake",
                "Bronze Stone Rake", "Collects stone and flint into its cargo. Grades a wider strip.",
                32, 10, 16, 16),
            new Design(FarmImplement.DirtRoad, false, "solrenia_bronze_road_grader",
                "Bronze Road Grader",
                "Clears saplings and small rocks and rolls a three-meter dirt road.",
                30, 12, 16, 0),
            new Design(FarmImplement.StoneRoad, false, "solrenia_iron_road_paver",
                "Iron Road Paver",
                "Clears saplings and small rocks and lays five-meter stone roads using Stone from its hopper.",
                34, 18, 20, 16)
        };

        /// <summary>
        /// Lanes for full-size implements. With RowSpacing this gives a 6 x 1.8 = 10.8 m strip, and
        /// compact designs get 3 x 1.8 = 5.4 m.
        /// </summary>
        internal const int Rows = 6;
        internal const int FlintRows = 3;
        /// <summary>
        /// Gap between lanes in metres. The seed wagon also uses it as its forward step, which
        /// spaces sown rows the same way in both directions.
        /// </summary>
        internal const float RowSpacing = 1.8f;
        /// <summary>
        /// ZDO bool keys, so the lowered and grading states travel with the wagon over the network.
        /// </summary>
        internal const string DeployedKey = "solrenia.alririo.farm.deployed";
        internal const string GradeKey = "solrenia.alririo.farm.grade";

        private static Transform prefabs;
        private static IModHost host;
        /// <summary>
        /// The farm wagon the local player is hitched to, or null when none is hitched. The input
        /// and prompt patches only act on this wagon.
        /// </summary>
        private static FarmWagon attachedFarm;
        /// <summary>
        /// Bound once in Apply to Vagon's SetMass, so SetEmptyPlowMass can call it on any wagon.
        /// </summary>
        private static Action<Vagon, float> setCartMass;
        private static ConfigEntry<KeyboardShortcut> alternateImplement;
        /// <summary>
        /// alternateHeld remembers last frame's key state so a press is caught only on its rising
        /// edge. alternateQueued carries that press from the Player.Update postfix to the next
        /// SetControls prefix.
        /// </summary>
        private static bool alternateHeld;
        private static bool alternateQueued;

        /// <summary>
        /// With no config, alternateImplement stays null, the Player.Update postfix is never added,
        /// and only secondary attack toggles the implement. Register needs both the item database
        /// and the scene, so it is hooked on three events and returns early until both exist.
        /// </summary>
        internal static void Apply(string id, IModHost modHost,
            ConfigFile config = null)
        {
            host = modHost;
            alternateImplement = config?.Bind("Wagon Controls",
                "AlternateImplement", new KeyboardShortcut(KeyCode.P),
                "Additional keyboard shortcut to raise or lower the hitched implement. " +
                "Set to None to disable the shortcut.");
            Harmony harmony = new Harmony(id);
            Postfix(typeof(ObjectDB), "CopyOtherDB", nameof(Register));
            Postfix(typeof(ObjectDB), "Awake", nameof(Register));
            Postfix(typeof(ZNetScene), "Awake", nameof(RegisterScene));
            setCartMass = AccessTools.MethodDelegate<Action<Vagon, float>>(
                AccessTools.Method(typeof(Vagon), "SetMass"));
            Postfix(typeof(Vagon), "Awake", nameof(SetEmptyPlowMass));
            Postfix(typeof(Vagon), "GetHoverText", nameof(HitchPrompt));
            Postfix(typeof(Vagon), "AttachTo", nameof(OnAttach));
            Postfix(typeof(Vagon), "Detach", nameof(OnDetach));
            if (alternateImplement != null) Postfix(typeof(Player), "Update", nameof(QueueAlternate));
            // ToggleWork is a prefix at first priority, so later prefixes and SetControls itself
            // see secondary attack already cleared while the player is hitched.
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
                prefix: new HarmonyMethod(typeof(FarmWagons), nameof(ToggleWork))
                { priority = Priority.First });
            // The prefix returns a bool, and false stops Vagon.Interact from running.
            harmony.Patch(AccessTools.Method(typeof(Vagon), nameof(Vagon.Interact)),
                prefix: new HarmonyMethod(typeof(FarmWagons), nameof(CheckTowAccess)));
            FarmCrops.Apply(harmony);
            EarlyCrops.Apply(harmony);
            FarmSoil.Apply(harmony);
            FarmStoneRake.Apply(harmony);
            RoadTerrain.Apply(harmony);

            // Every postfix is registered at last priority. This lets HitchPrompt, for example,
            // overwrite hover text after other postfixes have written to it.
            void Postfix(Type type, string target, string method) =>
                harmony.Patch(AccessTools.Method(type, target),
                    postfix: new HarmonyMethod(typeof(FarmWagons), method)
                    { priority = Priority.Last });
        }

        private static void RegisterScene()
        {
            if (ObjectDB.instance != null) Register(ObjectDB.instance);
        }

        /// <summary>
        /// Safe to run many times. Prefabs are built only once, the hammer list is checked with
        /// Contains before adding, and a prefab is handed to the scene again only when the scene
        /// returns a different object for its id.
        /// </summary>
        private static void Register(ObjectDB __instance)
        {
            ZNetScene scene = ZNetScene.instance;
            List<GameObject> hammer = __instance
                .GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()
                .m_itemData.m_shared.m_buildPieces?.m_pieces;
            GameObject stock = scene == null ? null : scene.GetPrefab("Cart");
            if (stock == null || hammer == null) return;
            CraftingStation forge = hammer.Find(piece =>
                piece.name == "forge")?.GetComponent<CraftingStation>();
            CraftingStation workbench = hammer.Find(piece =>
                piece.name == "piece_workbench")?.GetComponent<CraftingStation>();
            if (forge == null || workbench == null) return;
            EarlyCrops.Register(__instance, scene, host);
            FarmCrops.ReadCultivator(__instance);
            FarmSoil.ReadCultivator(__instance);
            RoadTerrain.ReadStockEffects(__instance);
            // The holder is inactive, so clones parented under it stay inactive in the hierarchy
            // and their components do not wake as live wagons. DontDestroyOnLoad keeps the holder
            // across scene loads.
            if (prefabs == null)
            {
                GameObject holder = new GameObject("Farming wagon prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                prefabs = holder.transform;
            }
            foreach (Design design in Designs)
            {
                if (design.Prefab == null)
                    design.Prefab = Build(__instance, stock,
                        design.Compact ? workbench : forge, design);
                if (!hammer.Contains(design.Prefab)) hammer.Add(design.Prefab);
                if (scene.GetPrefab(design.Id) != design.Prefab)
                    host.AddPrefabs(scene, design.Prefab);
            }
        }

        private static GameObject Build(ObjectDB db, GameObject stock,
            CraftingStation station, Design design)
        {
            // m_recover makes each cost refundable when the piece is deconstructed.
            Piece.Requirement Cost(string item, int count) =>
                new Piece.Requirement
                {
                    m_resItem = db.GetItemPrefab(item).GetComponent<ItemDrop>(),
                    m_amount = count,
                    m_recover = true
                };
            GameObject prefab =
                UnityEngine.Object.Instantiate(stock, prefabs, false);
            // The name must equal the design id, because the prefab hash that VerifyWorkingWagon
            // compares is taken from it.
            prefab.name = design.Id;
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = design.Name;
            piece.m_description = design.Description +
                "\nWhile hitched, use Secondary Attack to raise or lower the implement.";
            piece.m_icon = Files.PrefabIcon(host, design.Id, piece.m_icon);
            piece.m_category = Piece.PieceCategory.Crafting;
            piece.m_craftingStation = station;
            bool stoneRoad = design.Implement == FarmImplement.StoneRoad;
            piece.m_resources = new[]
            {
                Cost("Wood", design.Wood),
                Cost(design.Compact ? "Flint" : stoneRoad ? "Iron" : "Bronze", design.ToolMaterial),
                Cost(design.Compact ? "LeatherScraps" : stoneRoad ? "IronNails" : "BronzeNails", design.Fasteners)
            };
            Vagon wagon = prefab.GetComponent<Vagon>();
            wagon.m_name = design.Name;
            TowBalance.BalanceStockChassis(wagon);
            // Hides the stock cart's load visuals, including inactive children, so the wagon art
            // below is all that shows.
            foreach (Vagon.LoadData load in wagon.m_loadVis)
                if (load.m_gameobject != null)
                    foreach (Renderer renderer in load.m_gameobject
                                 .GetComponentsInChildren<Renderer>(true))
                        renderer.enabled = false;
            // Destroy is deferred until the frame ends, so the field is also nulled at once.
            // SetEmptyPlowMass and FarmWagon then treat the wagon as having no cargo.
            if (design.Capacity == 0)
            {
                UnityEngine.Object.Destroy(wagon.m_container);
                wagon.m_container = null;
            }
            else
            {
                wagon.m_container.m_width = 8;
                // For example, Capacity 24 gives an 8 x 3 grid.
                wagon.m_container.m_height = design.Capacity / 8;
                wagon.m_container.m_name = design.Implement == FarmImplement.Sower ? "Seed Hopper"
                    : design.Implement == FarmImplement.StoneRoad ? "Stone Hopper"
                    : design.Implement == FarmImplement.StoneRake ? "Rake Cargo" : "Harvest Cargo";
            }
            // FarmWagon later tilts fixture and spins reel.
            FarmWagonArt.Build(db, wagon, design.Implement, design.Compact,
                out Transform fixture, out Transform reel);
            // FarmWagon.Awake looks for RoadWork. When it is present, work is routed to RoadWork
            // with forward-only, 1.25 m spacing.
            if (design.Implement == FarmImplement.DirtRoad || stoneRoad)
                prefab.AddComponent<RoadWork>().Configure(stoneRoad);
            prefab.AddComponent<FarmWagon>().Configure(design.Implement,
                design.Compact, fixture, reel);
            return prefab;
        }

        internal static bool VerifyWorkingWagon(long sender, ZDOID id,
            FarmImplement implement, Vector3 target)
        {
            return VerifyWorkingWagon(sender, id, implement, target, out _);
        }

        /// <summary>
        /// Checks a work request sent by another peer. The sender must own the wagon's ZDO, the
        /// target must be within 20 m of the wagon (400 is 20 squared), and the wagon's prefab must
        /// match a design with the requested implement. compact reports which design matched.
        /// </summary>
        internal static bool VerifyWorkingWagon(long sender, ZDOID id,
            FarmImplement implement, Vector3 target, out bool compact)
        {
            compact = false;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || zdo.GetOwner() != sender ||
                (zdo.GetPosition() - target).sqrMagnitude > 400f)
                return false;
            int hash = zdo.GetPrefab();
            foreach (Design design in Designs)
            {
                if (design.Hash != hash || design.Implement != implement) continue;
                compact = design.Compact;
                return true;
            }
            return false;
        }

        internal static bool VerifyGrader(long sender, ZDOID id, Vector3 target,
            out bool compact)
        {
            // The repeated GetZDO calls cannot return null here, because the first check has
            // already found the ZDO before they run.
            return VerifyWorkingWagon(sender, id, FarmImplement.StoneRake,
                       target, out compact) &&
                   ZDOMan.instance.GetZDO(id).GetBool(DeployedKey) &&
                   ZDOMan.instance.GetZDO(id).GetBool(GradeKey);
        }

        /// <summary>
        /// Returns true only outside no-build locations and where the player's ward access allows
        /// it.
        /// </summary>
        internal static bool Access(Vector3 position, float radius = 0f)
        {
            return !Location.IsInsideNoBuildLocation(position) &&
                   PrivateArea.CheckAccess(position, radius, false);
        }

        /// <summary>
        /// Grows the buffer until one query leaves it with room to spare. A full buffer may mean
        /// hits were cut off, so a buffer of 16 that fills is doubled to 32 and the query repeats.
        /// The grown array is returned through the ref argument for reuse.
        /// </summary>
        internal static int FindStripContacts(ref Collider[] contacts,
            Vector3 center, Vector3 extents, Vector3 heading, int layers)
        {
            Quaternion orientation = Quaternion.LookRotation(heading);
            while (true)
            {
                int found = Physics.OverlapBoxNonAlloc(center, extents,
                    contacts, orientation, layers, QueryTriggerInteraction.Collide);
                if (found < contacts.Length) return found;
                Array.Resize(ref contacts, contacts.Length * 2);
            }
        }

        private static void SetEmptyPlowMass(Vagon __instance)
        {
            // Only enabled farm wagons without a container are reset to their base mass.
            if (__instance.enabled && __instance.m_container == null &&
                __instance.GetComponent<FarmWagon>() != null)
                setCartMass(__instance, __instance.m_baseMass);
        }

        /// <summary>
        /// Returning true lets Interact run. The access check applies only when the local player
        /// starts a plain interaction on a farm wagon it is not already attached to.
        /// </summary>
        private static bool CheckTowAccess(Vagon __instance, Humanoid character, bool hold)
        {
            // A driver keeps control even as their overlapping property leaves access.
            return hold || __instance.GetComponent<FarmWagon>() == null ||
                   character != Player.m_localPlayer ||
                   __instance.IsAttached(character) ||
                   Access(__instance.transform.position);
        }

        /// <summary>
        /// Replaces the whole hover text for farm wagons. Because it compares against the local
        /// attachedFarm, a wagon towed by someone else still offers Tow wagon, and only the local
        /// driver sees the raise-or-lower and grading key hints.
        /// </summary>
        private static void HitchPrompt(Vagon __instance, ref string __result)
        {
            FarmWagon farm = __instance.GetComponent<FarmWagon>();
            if (farm == null) return;
            bool attached = farm == attachedFarm;
            __result = Localization.instance.Localize(
                $"{__instance.m_name}\n[<color=yellow><b>$KEY_Use</b></color>] " +
                $"{(attached ? "Unhitch" : "Tow wagon")}\n" +
                $"{(farm.Deployed ? "Implement lowered" : "Implement raised")}" +
                (attached
                    ? $"\n[<color=yellow><b>{ImplementKeys()}</b></color>] Raise or lower"
                    : "") +
                (farm.IsStoneRake ? $"\nGrading {(farm.Grading ? "on" : "off")}" : "") +
                (attached && farm.IsStoneRake
                    ? "\n[<color=yellow><b>$KEY_Block + $KEY_SecondaryAttack</b></color>] Toggle grading"
                    : ""));
        }

        /// <summary>
        /// The queued key press is read and cleared before the blocked-input check, so a press made
        /// while input is blocked is dropped, not saved for later. Holding block with secondary
        /// attack toggles grading on a stone rake. The alternate key always toggles the implement.
        /// </summary>
        private static void ToggleWork(Player __instance, ref bool secondaryAttack,
            ref bool secondaryAttackHold, bool block, bool blockHold)
        {
            if (__instance != Player.m_localPlayer) return;
            FarmWagon farm = attachedFarm;
            if (farm == null) return;
            bool queued = alternateQueued;
            alternateQueued = false;
            if (VehicleUse.InputBlocked()) return;
            if (secondaryAttack || queued)
            {
                if (secondaryAttack && farm.IsStoneRake && (block || blockHold))
                    farm.ToggleGrade(__instance);
                else farm.Toggle(__instance);
            }
            // Secondary attack belongs to work, never weapon drawing while hitched.
            secondaryAttack = secondaryAttackHold = false;
        }

        /// <summary>
        /// Without a bound shortcut, MainKey is None and only the secondary attack token is shown.
        /// Otherwise the shortcut's string form is appended after a slash.
        /// </summary>
        private static string ImplementKeys()
        {
            KeyboardShortcut shortcut = alternateImplement?.Value ?? default;
            return shortcut.MainKey == KeyCode.None ? "$KEY_SecondaryAttack" :
                "$KEY_SecondaryAttack / " + shortcut;
        }

        /// <summary>
        /// Queues one toggle per press. alternateHeld is updated even while input is blocked, so a
        /// key held through a blocked period does not fire when input returns.
        /// </summary>
        private static void QueueAlternate(Player __instance)
        {
            if (__instance != Player.m_localPlayer || attachedFarm == null) return;
            bool held = IsAlternateHeld();
            if (held && !alternateHeld && !VehicleUse.InputBlocked())
                alternateQueued = true;
            alternateHeld = held;
        }

        /// <summary>
        /// Every listed modifier must be down along with the main key. Other keys pressed at the
        /// same time are not checked.
        /// </summary>
        private static bool IsAlternateHeld()
        {
            KeyboardShortcut shortcut = alternateImplement?.Value ?? default;
            if (shortcut.MainKey == KeyCode.None ||
                !ZInput.GetKey(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!ZInput.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>
        /// __0 is the object the wagon attaches to, and only the local player's own hitching
        /// matters here. Hitching a plain cart sets attachedFarm to null. Seeding alternateHeld
        /// stops a key already held at hitch time from toggling at once.
        /// </summary>
        private static void OnAttach(Vagon __instance, GameObject __0)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.gameObject != __0) return;
            attachedFarm = __instance.GetComponent<FarmWagon>();
            alternateQueued = false;
            alternateHeld = attachedFarm != null && IsAlternateHeld();
            if (attachedFarm != null)
            {
                VehicleUse.HitchCue(__instance, true);
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize(attachedFarm.IsStoneRake
                        ? "Towing stone rake. " + ImplementKeys() + " raises or lowers it. Hold $KEY_Block and press $KEY_SecondaryAttack for grading."
                        : "Towing wagon. " + ImplementKeys() + " raises or lowers the implement."));
            }
        }

        private static void OnDetach(Vagon __instance)
        {
            // Clears state only when the detaching wagon is the one being tracked, so detaching
            // some other wagon leaves the local hitch alone.
            if (attachedFarm != null &&
                attachedFarm.gameObject == __instance.gameObject)
            {
                VehicleUse.HitchCue(__instance, false);
                attachedFarm = null;
                alternateQueued = false;
                alternateHeld = false;
            }
        }
    }

    /// <summary>
    /// Runs on each farm wagon. Its four serialized fields are set on the prefab by Configure and
    /// copied into every spawned instance, while the remaining fields are runtime state per
    /// instance.
    /// </summary>
    public sealed class FarmWagon : MonoBehaviour
    {
        [SerializeField] private FarmImplement implement;
        [SerializeField] private bool compact;
        [SerializeField] private Transform fixture;
        [SerializeField] private Transform reel;
        private Vagon wagon;
        private ZNetView view;
        private RoadWork road;
        private Quaternion reelRest;
        /// <summary>
        /// Metres between work points for the plow, combine and stone rake.
        /// </summary>
        private const float WorkSpacing = 0.6f;
        private Vector3 lastPosition;
        private Vector3 lastHeading;
        /// <summary>
        /// Distance already covered past the last work point, carried into the next step so points
        /// stay evenly spaced across frames.
        /// </summary>
        private float advance;
        private float spin;
        private float nextCollect;
        private float nextNotice;
        private float nextStoneClear;
        /// <summary>
        /// Until this time, a freshly lowered rake clears stones ahead even when the wagon is not
        /// moving forward.
        /// </summary>
        private float stoneClearUntil;
        /// <summary>
        /// False means the next physics step takes a new baseline position instead of measuring
        /// travel from stale data.
        /// </summary>
        private bool tracking;
        private bool visibleLowered;
        /// <summary>
        /// Ground height at the first graded point of a run. Later points are leveled to it until
        /// tracking or a jump resets it.
        /// </summary>
        private float? gradeHeight;

        internal bool Deployed => view != null && view.IsValid() &&
                                  view.GetZDO()
                                      .GetBool(FarmWagons.DeployedKey);

        internal bool IsStoneRake => implement == FarmImplement.StoneRake;

        internal bool Grading => view != null && view.IsValid() &&
                                 view.GetZDO().GetBool(FarmWagons.GradeKey);

        internal void Configure(FarmImplement kind, bool small,
            Transform part, Transform rotating)
        {
            implement = kind;
            compact = small;
            fixture = part;
            reel = rotating;
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            wagon = GetComponent<Vagon>();
            road = GetComponent<RoadWork>();
            // The reel's rest pose is captured so spin is applied relative to it and does not
            // build up on itself.
            if (reel != null) reelRest = reel.localRotation;
            // Starts shown as raised. Update corrects this to the ZDO state once the view is
            // valid.
            MoveFixture(false);
        }

        private void Update()
        {
            if (fixture == null || view == null || !view.IsValid()) return;
            if (visibleLowered != Deployed) MoveFixture(Deployed);
            if (reel != null && visibleLowered)
            {
                float speed = GetComponent<Rigidbody>().linearVelocity.magnitude;
                // Spin is 130 degrees per second for each metre per second of speed, so at 2 m/s
                // the reel turns 260 degrees a second. Repeat keeps the angle within 0 to 360.
                spin = Mathf.Repeat(spin + speed * 130f * Time.deltaTime, 360f);
                reel.localRotation = reelRest * Quaternion.Euler(spin, 0f, 0f);
            }
        }

        private void MoveFixture(bool down)
        {
            visibleLowered = down;
            // A raised implement is tilted 23 degrees back around the local x axis.
            fixture.localRotation = Quaternion.Euler(down ? 0f : -23f, 0f, 0f);
        }

        internal void Toggle(Player driver)
        {
            // Only the ZDO owner who is also hitched to this wagon can change the flag.
            if (!view.IsValid() || !view.IsOwner() || !wagon.IsAttached(driver)) return;
            bool deployed = !Deployed;
            view.GetZDO().Set(FarmWagons.DeployedKey, deployed);
            // Resetting tracking and the clear timer makes the next step start a new run at the
            // current spot. Lowering a rake opens a 1.2 s window of clearing.
            tracking = false;
            nextStoneClear = 0f;
            if (IsStoneRake && deployed)
                stoneClearUntil = Time.fixedTime + 1.2f;
            NativeAudio.Cue("sfx_grapplinghook_reload", fixture.position,
                deployed ? 0.35f : 0.23f);
            driver.Message(MessageHud.MessageType.Center,
                deployed ? "Implement lowered" : "Implement raised");
        }

        internal void ToggleGrade(Player driver)
        {
            if (!IsStoneRake || !view.IsValid() || !view.IsOwner() ||
                !wagon.IsAttached(driver)) return;
            bool grading = !Grading;
            ZDO zdo = view.GetZDO();
            zdo.Set(FarmWagons.GradeKey, grading);
            // Turning grading on also lowers the implement, because FixedUpdate works only while
            // it is deployed. Turning grading off leaves the implement where it is.
            if (grading && !Deployed)
            {
                zdo.Set(FarmWagons.DeployedKey, true);
                nextStoneClear = 0f;
                stoneClearUntil = Time.fixedTime + 1.2f;
            }
            tracking = false;
            NativeAudio.Cue("sfx_build_hammer_wood", fixture.position, 0.22f);
            driver.Message(MessageHud.MessageType.Center,
                grading ? "Grading on. Tow forward to level the strip." : "Grading off");
        }

        private void FixedUpdate()
        {
            if (!view.IsValid() || !view.IsOwner()) { tracking = false; return; }
            Inventory container = wagon.m_container == null
                ? null : wagon.m_container.GetInventory();
            // Combines and rakes pick up loose items every 0.16 s whether raised, lowered or
            // unhitched. This pauses while someone has the cargo open.
            if ((implement == FarmImplement.Combine || IsStoneRake) &&
                container != null && Time.time >= nextCollect &&
                !wagon.m_container.IsInUse())
            {
                nextCollect = Time.time + 0.16f;
                FarmCrops.Collect(view.GetZDO().m_uid, transform.position,
                    container);
            }
            Player driver = Player.m_localPlayer;
            // Work needs the implement lowered, the local player hitched, and the cargo closed.
            if (!Deployed || driver == null || !wagon.IsAttached(driver) ||
                (wagon.m_container != null && wagon.m_container.IsInUse()))
            {
                tracking = false;
                return;
            }
            // Heading points from the wagon toward its hitch and is flattened onto the ground
            // plane. A zero result has no usable direction, so that step is skipped.
            Vector3 heading = Vector3.ProjectOnPlane(
                wagon.m_attachPoint.position - transform.position,
                Vector3.up).normalized;
            if (heading == Vector3.zero) { tracking = false; return; }
            // Stones are cleared 1.5 m ahead at most every 0.15 s, but only at the start of a run,
            // inside the post-lowering window, or while the driver moves or steers forward.
            if (IsStoneRake && Time.fixedTime >= nextStoneClear &&
                (!tracking || Time.fixedTime < stoneClearUntil ||
                 Vector3.Dot(driver.GetMoveDir(), heading) > 0.1f ||
                 Vector3.Dot(driver.GetVelocity(), heading) > 0.16f))
            {
                nextStoneClear = Time.fixedTime + 0.15f;
                FarmStoneRake.Clear(view.GetZDO().m_uid,
                    transform.position + heading * 1.5f, heading, driver, compact,
                    container);
            }
            // Work happens 1.9 m behind the wagon's origin.
            Vector3 center = transform.position - heading * 1.9f;
            int lanes = compact
                ? FarmWagons.FlintRows : FarmWagons.Rows;
            float width = IsStoneRake ? FarmStoneRake.Width(compact)
                : lanes * FarmWagons.RowSpacing;
            if (!tracking)
            {
                tracking = true;
                lastPosition = center;
                lastHeading = heading;
                advance = 0f;
                gradeHeight = null;
                // The first step of a run works once on the spot, except for road wagons and
                // sowers, which only act on forward travel.
                if (road == null && implement != FarmImplement.Sower)
                    Work(driver, container, center, heading, lanes, width);
                return;
            }
            Vector3 start = lastPosition;
            Vector3 startHeading = lastHeading;
            lastPosition = center;
            lastHeading = heading;
            Vector3 travel = Vector3.ProjectOnPlane(
                center - start, Vector3.up);
            float turn = Vector3.Angle(startHeading, heading);
            // A turn over 60 degrees (48 for roads) or a move over 2 m (4 is 2 squared) is treated
            // as a jump. The baseline moves on, and nothing is filled in across the gap.
            if (turn > (road == null ? 60f : 48f) ||
                travel.sqrMagnitude > 4f)
            {
                advance = 0f;
                gradeHeight = null;
                return;
            }
            float distance = travel.magnitude;
            float workSpacing = WorkSpacing;
            if (road != null)
            {
                // Roads count only forward travel. At least 75% of the movement and the driver's
                // velocity must point ahead. Because the baseline has already moved, backward or
                // sideways motion is thrown away rather than saved up.
                float forward = Vector3.Dot(travel, heading);
                if (forward < 0.002f || forward < distance * 0.75f ||
                    Vector3.Dot(driver.GetVelocity(), heading) < 0.16f) return;
                distance = forward;
                workSpacing = 1.25f;
            }
            else if (implement == FarmImplement.Sower)
            {
                // Sowers ignore mostly sideways or reverse movement and step one row spacing at a
                // time.
                if (Vector3.Dot(travel, heading) < distance * 0.75f) return;
                workSpacing = FarmWagons.RowSpacing;
            }
            else distance += turn * Mathf.Deg2Rad * width * 0.5f;
            if (distance < 0.003f) return;
            // Work points are placed at fixed spacing along this step. With spacing 0.6, advance
            // 0.2 and distance 1.0, points fall at 0.4 and 1.0, and advance becomes 0. With
            // distance 0.5, only 0.4 is worked and advance becomes 0.1.
            float location = workSpacing - advance;
            while (location <= distance)
            {
                float progress = location / distance;
                // Position and heading are interpolated, so points inside a single step follow the
                // curve of a turn.
                Work(driver, container, Vector3.Lerp(start, center, progress),
                    Vector3.Slerp(startHeading, heading, progress).normalized,
                    lanes, width);
                location += workSpacing;
            }
            advance = workSpacing - (location - distance);
        }

        private void Work(Player driver, Inventory inventory, Vector3 center,
            Vector3 heading, int lanes, float width)
        {
            if (road != null) { road.Work(driver, center, heading); return; }
            // The rake clears stones at every point. It grades only when grading is on and the
            // ground there is a farm biome, and the first such point sets the height the rest of
            // the run is leveled to.
            if (IsStoneRake)
            {
                FarmStoneRake.Clear(view.GetZDO().m_uid, center, heading,
                    driver, compact, inventory);
                if (Grading && FarmSoil.TryGround(center, out Vector3 ground,
                        out Heightmap map) &&
                    FarmSoil.IsFarmBiome(map.GetBiome(ground, 0.02f)))
                {
                    gradeHeight ??= ground.y;
                    FarmSoil.Grade(view.GetZDO().m_uid, ground, heading,
                        gradeHeight.Value, driver, compact);
                }
                return;
            }
            switch (implement)
            {
                case FarmImplement.Plow:
                    FarmSoil.Cultivate(view.GetZDO().m_uid, center,
                        heading, driver, width);
                    break;
                case FarmImplement.Sower:
                    FarmCrops.SowingResult sowed = FarmCrops.SowRow(
                        inventory, driver, center, heading, lanes);
                    // Each failed sowing result has its own hint, and any result not matched
                    // earlier falls through to the blocked-rows message.
                    if (sowed != FarmCrops.SowingResult.Planted)
                        Notice(driver,
                            sowed == FarmCrops.SowingResult.EmptyHopper
                                ? "Add field seeds or replantable crops to the hopper."
                                : sowed == FarmCrops.SowingResult.NeedsCultivatedSoil
                                    ? "Tow the Seed Wagon over cultivated soil."
                                    : sowed == FarmCrops.SowingResult.WrongBiome
                                        ? "The crops in the hopper cannot grow in this biome."
                                        : "The seed rows are blocked. Use open soil with room between plants.");
                    break;
                case FarmImplement.Combine:
                    // The harvest reach is half the strip width on each side of the center.
                    FarmCrops.Harvest(view.GetZDO().m_uid, center, heading,
                        inventory, width * 0.5f);
                    if (inventory.GetEmptySlots() == 0)
                        Notice(driver, "Harvest cargo has no free slots.");
                    break;
            }
        }

        private void Notice(Player driver, string message)
        {
            // All messages share one cooldown, so at most one notice appears every 4 s, whichever
            // message it is.
            if (Time.time < nextNotice) return;
            nextNotice = Time.time + 4f;
            driver.Message(MessageHud.MessageType.Center, message);
        }
    }
}
