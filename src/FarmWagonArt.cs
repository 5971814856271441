/*
 * Assembles the 3D look of a wagon fitted as a farm implement by stacking boxes, beams, bearings
 * and cylinders through WagonModel builders. Build first makes a "Farming equipment" child turned
 * to face away from the wagon's attach point, with a "Lowering frame" child inside it. It then
 * takes either the compact path or the full path. Either path builds an axle assembly under the
 * art node and a tool assembly under the fixture, choosing road, stone-rake or row-unit parts by
 * kind. Each builder gets all its parts before its Commit call. The road roller or harvest reel
 * drum comes back through the reel out parameter, and reel stays null for other kinds.
 */
using UnityEngine;

namespace Solrenia.AlriRio
{
    internal static class FarmWagonArt
    {
        /// <summary>
        /// Z offset of the full-size toolbar on the fixture, where row units and end caps line up;
        /// AddHopper also uses it as the x offset of its side walls.
        /// </summary>
        private const float BeamDepth = 0.66f;
        /// <summary>
        /// Half the length of the full toolbar: the end beams reach x = ±4.5, the bronze end caps
        /// sit at ±4.68, and the first row unit starts at -4.5.
        /// </summary>
        private static float HalfSpan => 4.5f;

        internal static void Build(ObjectDB db, Vagon wagon, FarmImplement kind, bool compact,
            out Transform fixture, out Transform reel)
        {
            // Every part built here hangs under this node, placed at the wagon's origin.
            Transform art = WagonModel.Child(wagon.transform, "Farming equipment", Vector3.zero);
            // The attach point is flattened onto the horizontal plane so only its horizontal
            // direction sets the yaw. For example, an attach point at (0, 0.5, 2) gives (0, 0, 2),
            // and the art then looks along -Z, away from the hitch.
            Vector3 toward = Vector3.ProjectOnPlane(wagon.m_attachPoint.localPosition, Vector3.up);
            // A squared length of 0.01 means 0.1 units horizontally; closer than that, the
            // direction is too short to aim with, so the identity rotation is used.
            art.localRotation = toward.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(-toward) : Quaternion.identity;
            // All tool parts below are placed relative to this frame, not to the art node.
            fixture = WagonModel.Child(art, "Lowering frame", new Vector3(0f, 0.69f, 0.89f));
            // Stays null unless the kind produces a drum: road roller, harvest reel, or the
            // compact combine's reel.
            reel = null;
            if (compact)
            {
                reel = BuildCompact(db, art, fixture, kind);
                return;
            }
            WagonModel axleParts = new WagonModel(db, art);
            // The full axle assembly is shared by every full-size kind and is committed before any
            // tool parts are added.
            axleParts.Box("rawwood", 0f, 0.88f, 0.36f, 1.71f, 0.16f, 0.21f);
            axleParts.Box("wood", 0f, 0.81f, 0.81f, 1.91f, 0.17f, 0.15f);
            // side takes only -1 and +1, which mirrors each part across x = 0; the same loop
            // pattern is used throughout.
            for (int side = -1; side <= 1; side += 2)
            {
                axleParts.Beam("wood", new Vector3(side * 0.50f, 0.83f, -0.29f),
                    new Vector3(side * 0.88f, 0.83f, 0.91f), 0.15f, 0.15f);
                axleParts.Box("bronze", side * 0.73f, 0.9f, 0.68f, 0.15f, 0.035f, 0.33f);
                axleParts.Bearing(side * 0.79f, 0.72f, 0.88f, 0.116f, 0.12f, "iron");
                axleParts.Bearing(side * 0.854f, 0.72f, 0.88f, 0.048f, 0.022f, "bronze");
            }
            axleParts.Commit();
            WagonModel tool = new WagonModel(db, fixture);
            // Road kinds return here with the roller drum as reel and never reach the row units
            // below.
            if (kind == FarmImplement.DirtRoad || kind == FarmImplement.StoneRoad)
            {
                bool paving = kind == FarmImplement.StoneRoad;
                reel = AddRoadEquipment(db, art, fixture, tool, paving);
                tool.Commit();
                return;
            }
            // The stone rake builds its own bar, so it also skips the row-unit toolbar.
            if (kind == FarmImplement.StoneRake)
            {
                AddStoneRake(tool, false);
                tool.Commit();
                return;
            }

            // Toolbar length is 2 × 4.5 + 0.47 = 9.47, so it runs a little past both end caps.
            tool.Box("rawwood", 0, -0.03f, BeamDepth, 2 * HalfSpan + 0.47f, 0.154f, 0.19f);
            tool.Box("wood", 0, 0.14f, 0.28f, 2.07f, 0.17f, 0.15f);
            for (int side = -1; side <= 1; side += 2)
            {
                tool.Beam("iron", new Vector3(side * 0.79f, 0.03f, -0.012f),
                    new Vector3(side * 0.76f, 0.14f, 0.30f), 0.105f, 0.11f);
                tool.Beam("wood", new Vector3(side * 0.61f, 0.16f, 0.25f),
                    new Vector3(side * HalfSpan, -0.028f, BeamDepth), 0.120f, 0.143f);
                tool.Beam("leather", new Vector3(side * 0.79f, 0.32f, 0.25f),
                    new Vector3(side * HalfSpan, 0.032f, BeamDepth), 0.038f, 0.034f);
                tool.Box("bronze", side * (HalfSpan + 0.18f), -0.03f, BeamDepth, 0.14f, 0.165f, 0.21f);
            }
            for (int unit = 0; unit < FarmWagons.Rows; unit++)
            {
                // Units start at x = -4.5 and step by FarmWagons.RowSpacing for FarmWagons.Rows
                // units.
                float x = unit * FarmWagons.RowSpacing - HalfSpan;
                tool.Box("iron", x, -0.03f, BeamDepth, 0.21f, 0.172f, 0.23f);
                tool.Cylinder("bronze", x, 0.062f, BeamDepth, 0.036f, 0.025f);
                // The switch has no default, so any other kind that reaches this point gets only
                // the iron block and bronze cap at each row.
                switch (kind)
                {
                    case FarmImplement.Plow:
                        AddPlowshare(tool, x);
                        break;
                    case FarmImplement.Sower:
                        AddSeedOutlet(tool, x);
                        break;
                    case FarmImplement.Combine:
                        AddCutter(tool, x);
                        break;
                }
            }
            tool.Commit();
            // The hopper and reel use their own builders, so they are added after the tool builder
            // is committed.
            if (kind == FarmImplement.Sower)
                AddHopper(db, art);
            if (kind == FarmImplement.Combine)
                reel = AddReel(db, fixture);
        }

        /// <summary>
        /// Builds the road frame on the given tool builder but leaves its Commit to the caller. It
        /// commits its own roller builder and returns the roller drum transform.
        /// </summary>
        private static Transform AddRoadEquipment(ObjectDB db, Transform cart, Transform fixture,
            WagonModel frame, bool paving)
        {
            // The width depends only on whether this is the paving variant. If it returned 3, the
            // arms would sit at x = ±1.38.
            float width = RoadTerrain.Width(paving);
            float wheelbase = width * 0.5f - 0.12f;
            // Paving uses iron fittings and plain road uses bronze; the drum body and studs switch
            // material on the same flag further down.
            string steel = paving ? "iron" : "bronze";
            frame.Box("rawwood", 0f, 0.025f, 0.48f, width, 0.19f, 0.22f);
            // These two bars are tilted -15° about X.
            frame.Box(steel, 0f, -0.20f, 0.52f, width * 0.92f, 0.105f, 0.130f,
                new Vector3(-15f, 0f, 0f));
            frame.Box("wood", 0f, -0.06f, 0.56f, width * 0.94f, 0.22f, 0.16f,
                new Vector3(-15f, 0f, 0f));
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * wheelbase;
                frame.Beam("wood", new Vector3(side * 0.65f, 0.14f, 0.060f),
                    new Vector3(x, 0.025f, 0.53f), 0.13f, 0.145f);
                // Each arm ends at (x, -0.34, 0.97), the same point where the "Road roller" drum
                // is placed below, so the roller axle lines up with the arm tips.
                frame.Beam(steel, new Vector3(x, 0.04f, 0.47f),
                    new Vector3(x, -0.34f, 0.97f), 0.105f, 0.144f);
                frame.Bearing(x, -0.34f, 0.97f, 0.112f, 0.190f, steel);
                frame.Cylinder(steel, x, 0.133f, 0.47f, 0.037f, 0.027f);
            }
            if (paving)
            {
                AddHopper(db, cart);
                // Only the paving variant adds the cart hopper and these two parts tilted 18°.
                frame.Box("rawwood", 0f, 0.23f, 0.24f, 1.13f, 0.140f, 0.71f, new Vector3(18f, 0f, 0f));
                frame.Box("iron", 0f, 0.184f, 0.54f, 0.87f, 0.060f, 0.23f, new Vector3(18f, 0f, 0f));
            }
            Transform drum = WagonModel.Child(fixture, "Road roller", new Vector3(0f, -0.34f, 0.97f));
            WagonModel roller = new WagonModel(db, drum);
            // The axle spans the full width less 0.06.
            roller.Bearing(0f, 0f, 0f, 0.110f, width - 0.06f, steel);
            // Paving splits the roller into three drums and plain road uses one.
            int segments = paving ? 3 : 1;
            for (int s = 0; s < segments; s++)
            {
                float drumWidth = (width - 0.37f) / segments;
                // The drums are centred on x = 0. With width 3.37 and three segments, drumWidth is
                // 1 and the centres are -1, 0 and 1; with one segment the single drum sits at 0
                // and is width - 0.37 wide.
                float center = (s - (segments - 1) * 0.5f) * drumWidth;
                roller.Bearing(center, 0f, 0f, 0.305f, drumWidth - 0.035f, paving ? "iron" : "rawwood");
                // Each drum gets a rim ring 0.033 in from each of its ends.
                roller.Bearing(center - drumWidth * 0.5f + 0.033f, 0f, 0f, 0.316f, 0.054f, steel);
                roller.Bearing(center + drumWidth * 0.5f - 0.033f, 0f, 0f, 0.316f, 0.054f, steel);
                for (int stud = 0; stud < 8; stud++)
                {
                    // Eight studs, one every 45° around the X axis, at radius 0.304. Stud 2, for
                    // example, rotates up by 90° to (0, 0, 0.304). Each box is also turned by the
                    // same angle so it lies flat on the drum surface.
                    Vector3 point = Quaternion.Euler(stud * 45f, 0f, 0f) * Vector3.up * 0.304f;
                    roller.Box(paving ? "dark" : "wood", center, point.y, point.z,
                        drumWidth - 0.135f, 0.023f, 0.062f, new Vector3(stud * 45f, 0f, 0f));
                }
            }
            roller.Commit();
            return drum;
        }

        /// <summary>
        /// Lighter variant with its own smaller axle and tool, using rawwood, leather and flint
        /// parts. It returns the compact reel for the combine and null for other kinds.
        /// </summary>
        private static Transform BuildCompact(ObjectDB db, Transform art, Transform fixture, FarmImplement kind)
        {
            WagonModel axle = new WagonModel(db, art);
            axle.Box("rawwood", 0f, 0.82f, 0.76f, 1.51f, 0.14f, 0.18f);
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * 0.62f;
                axle.Beam("rawwood", new Vector3(x, 0.81f, 0.21f), new Vector3(x, 0.78f, 0.87f), 0.13f, 0.14f);
                axle.Bearing(x, 0.68f, 0.88f, 0.115f, 0.15f, "rawwood");
                axle.Box("leather", x, 0.901f, 0.77f, 0.075f, 0.025f, 0.28f);
            }
            axle.Commit();
            WagonModel tool = new WagonModel(db, fixture);
            if (kind == FarmImplement.StoneRake)
            {
                AddStoneRake(tool, true);
                tool.Commit();
                // The compact stone rake has no drum, so null is returned before the column layout
                // runs.
                return null;
            }

            // The half-span here equals one row spacing, so the columns are placed at -RowSpacing,
            // 0, +RowSpacing and on upward; the layout is symmetric only when FlintRows is 3.
            float half = FarmWagons.RowSpacing;
            tool.Box("rawwood", 0f, 0f, 0.58f, 2 * half + 0.40f, 0.137f, 0.177f);
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * 0.59f;
                float end = side * half;
                tool.Beam("wood", new Vector3(x, 0.02f, -0.04f), new Vector3(end, -0.025f, 0.58f), 0.119f, 0.12f);
                tool.Beam("leather", new Vector3(x, 0.12f, 0.025f), new Vector3(end, 0.073f, 0.58f), 0.038f, 0.028f);
                tool.Box("leather", x, 0.075f, 0.57f, 0.062f, 0.03f, 0.24f);
            }
            for (int col = 0; col < FarmWagons.FlintRows; col++)
            {
                float x = col * FarmWagons.RowSpacing - half;
                switch (kind)
                {
                    case FarmImplement.Plow:
                        tool.Beam("rawwood", new Vector3(x, 0.015f, 0.58f), new Vector3(x, -0.470f, 0.96f), 0.18f, 0.18f);
                        // The compact plow is a single rawwood beam with a leather sleeve and a
                        // flint blade tilted -25° about X and 20° about Y.
                        tool.Box("leather", x, -0.35f, 0.865f, 0.200f, 0.101f, 0.176f, new Vector3(-20f, 0f, 0f));
                        tool.Box("flint", x, -0.493f, 0.993f, 0.240f, 0.098f, 0.29f, new Vector3(-25f, 20f, 0f));
                        break;
                    case FarmImplement.Sower:
                        Vector3 top = new Vector3(x, 0.035f, 0.57f);
                        // The feed beam starts at x × 0.22, near the centre line, so the feeds fan
                        // out toward each column.
                        tool.Beam("rawwood", new Vector3(x * 0.22f, 0.29f, 0.04f), top, 0.110f, 0.1f);
                        tool.Beam("wood", top, new Vector3(x, -0.44f, 0.92f), 0.145f, 0.137f);
                        tool.Box("leather", x, -0.369f, 0.86f, 0.17f, 0.096f, 0.172f);
                        tool.Box("wood", x, -0.445f, 0.93f, 0.153f, 0.12f, 0.19f);
                        break;
                    case FarmImplement.Combine:
                        AddCutter(tool, x, "flint");
                        break;
                }
            }
            // Unlike the full path, here the hopper is built before the tool is committed; the two
            // use separate builders.
            if (kind == FarmImplement.Sower)
                AddHopper(db, art, true);
            tool.Commit();
            return kind == FarmImplement.Combine ? AddReel(db, fixture, true) : null;
        }

        /// <summary>
        /// Adds stone-rake parts to the given builder without committing it; the compact flag
        /// switches to lighter materials and a narrower bar from FarmStoneRake.Width.
        /// </summary>
        private static void AddStoneRake(WagonModel tool, bool compact)
        {
            float half = FarmStoneRake.Width(compact) * 0.5f;
            string fitting = compact ? "leather" : "bronze";
            tool.Box("rawwood", 0f, 0.02f, 0.60f, half * 2f, 0.19f, 0.24f);
            tool.Box("wood", 0f, 0.09f, 0.25f, compact ? 1.53f : 1.94f, 0.16f, 0.17f);
            for (int side = -1; side <= 1; side += 2)
            {
                tool.Beam("wood", new Vector3(side * 0.70f, 0.10f, 0.21f),
                    new Vector3(side * (half - 0.18f), 0.02f, 0.58f), 0.134f, 0.14f);
                tool.Box(fitting, side * (half - 0.14f), 0.02f, 0.60f, 0.15f, 0.2f, 0.26f);
                tool.Beam("leather", new Vector3(side * 0.650f, 0.28f, 0.10f),
                    new Vector3(side * (half - 0.40f), 0.13f, 0.62f), 0.037f, 0.037f);
            }
            // Thirteen tines run from t = -6 to 6, with the outermost at ±(half - 0.21). With half
            // = 2, space is about 0.298.
            float space = (half - 0.21f) / 6f;
            for (int t = -6; t <= 6; t++)
            {
                float x = t * space;
                tool.Beam(compact ? "wood" : "iron", new Vector3(x, -0.02f, 0.60f),
                    new Vector3(x, -0.45f, 0.86f), 0.078f, 0.107f);
                tool.Beam(compact ? "flint" : "bronze", new Vector3(x, -0.45f, 0.86f),
                    new Vector3(x, -0.53f, 1.06f), 0.096f, 0.085f);
                tool.Cylinder(compact ? "rawwood" : "iron", x, 0.119f, 0.62f, 0.029f, 0.025f);
            }
            // Three boards sit at -segment, 0 and +segment, each 0.08 narrower than its step to
            // leave gaps. With half = 2, segment is about 1.267 and each board is about 1.187
            // wide.
            float segment = (half * 2f - 0.20f) / 3f;
            for (int s = -1; s <= 1; s++)
            {
                float x = s * segment;
                tool.Box("wood", x, -0.315f, 1.11f, segment - 0.080f, 0.19f, 0.15f,
                    new Vector3(25f, 0f, 0f));
                // The 25° tilt about X matches the wood board above, so the strip follows the
                // board's slant.
                tool.Box(compact ? "rawwood" : "bronze", x, -0.416f, 1.148f, segment - 0.080f,
                    0.076f, 0.092f, new Vector3(25f, 0f, 0f));
                tool.Beam(compact ? "wood" : "iron", new Vector3(x, -0.09f, 0.60f),
                    new Vector3(x, -0.30f, 1.12f), 0.078f, 0.081f);
            }
        }

        /// <summary>
        /// One plow unit at column x: a slanted rawwood standard down to an iron block, then bronze
        /// and iron pieces at several compound angles forming the share. The caller commits the
        /// builder.
        /// </summary>
        private static void AddPlowshare(WagonModel tool, float x)
        {
            tool.Beam("rawwood", new Vector3(x, -0.065f, 0.61f), new Vector3(x, -0.49f, 0.93f), 0.135f, 0.15f);
            tool.Box("iron", x, -0.48f, 0.90f, 0.16f, 0.25f, 0.21f, new Vector3(-23f, 0f, 0f));
            tool.Box("bronze", x - 0.067f, -0.558f, 0.98f, 0.26f, 0.08f, 0.43f, new Vector3(-15f, 0f, 14f));
            tool.Box("bronze", x + 0.118f, -0.479f, 1.015f, 0.078f, 0.215f, 0.36f, new Vector3(-22f, 19f, 11f));
            tool.Box("iron", x - 0.036f, -0.579f, 1.153f, 0.11f, 0.066f, 0.180f, new Vector3(-26f, 16f, 0f));
        }

        private static void AddSeedOutlet(WagonModel tool, float x)
        {
            // Seed tubes start at x × 0.13, near the wagon's centre line, and fan out to each
            // outlet. For x = -4.5 the top is at -0.585.
            float centerline = x * 0.13f;
            Vector3 top = new Vector3(centerline, 0.29f, 0.05f);
            Vector3 spout = new Vector3(x, 0.085f, 0.62f);
            tool.Beam("finewood", top, spout, 0.105f, 0.106f);
            tool.Beam("wood", spout, new Vector3(x, -0.437f, 0.91f), 0.125f, 0.120f);
            tool.Box("bronze", x, -0.24f, 0.775f, 0.164f, 0.067f, 0.172f, new Vector3(23f, 0f, 0f));
            tool.Box("bronze", x, -0.48f, 0.91f, 0.160f, 0.150f, 0.180f, new Vector3(22f, 0f, 0f));
            // An iron bearing with a narrower bronze one offset 0.046 sideways at the same centre.
            tool.Bearing(x, -0.505f, 1.03f, 0.111f, 0.080f, "iron");
            tool.Bearing(x + 0.046f, -0.505f, 1.03f, 0.047f, 0.021f, "bronze");
        }

        /// <summary>
        /// The cutter bar is 1.80 wide. It carries seven teeth 0.25 apart, from x - 0.75 to x +
        /// 0.75.
        /// </summary>
        private static void AddCutter(WagonModel tool, float x, string blade = "bronze")
        {
            tool.Beam("rawwood", new Vector3(x, -0.035f, 0.56f), new Vector3(x, -0.43f, 1.03f), 0.14f, 0.135f);
            tool.Box("wood", x, -0.459f, 1.04f, 1.80f, 0.12f, 0.31f);
            for (int i = -3; i <= 3; i++)
            {
                float tooth = x + i * 0.25f;
                // A flint blade gets wood holders and any other blade gets iron ones; the compact
                // path passes "flint" and the full path uses the bronze default.
                tool.Box(blade == "flint" ? "wood" : "iron", tooth, -0.49f, 1.24f,
                    0.091f, 0.067f, 0.28f, new Vector3(-13f, 0f, 0f));
                tool.Box(blade, tooth, -0.513f, 1.385f, 0.058f, 0.048f, 0.12f,
                    new Vector3(-15f, 0f, 0f));
            }
        }

        /// <summary>
        /// Builds and commits its own builder on the art node, so the caller's tool builder is
        /// untouched. compact swaps bronze fittings for leather and iron pins for rawwood.
        /// </summary>
        private static void AddHopper(ObjectDB db, Transform art, bool compact = false)
        {
            string wood = "wood";
            string fitting = compact ? "leather" : "bronze";
            WagonModel model = new WagonModel(db, art);
            model.Box("rawwood", 0f, 1.002f, 0.47f, 1.16f, 0.17f, 0.57f);
            for (int side = -1; side <= 1; side += 2)
            {
                // The side walls sit at x = ±0.66 and lean ±16° about Z; the front and back walls
                // sit at z = 0.47 ± 0.389 and lean ±14° about X.
                model.Box("finewood", side * BeamDepth, 1.20f, 0.47f, 0.115f, 0.43f, 0.85f, new Vector3(0f, 0f, -side * 16f));
                model.Box(wood, 0f, 1.21f, 0.47f + side * 0.389f, 1.37f, 0.44f, 0.108f, new Vector3(side * 14f, 0f, 0f));
                model.Box(wood, side * 0.74f, 1.424f, 0.47f, 0.10f, 0.092f, 0.96f);
            }
            for (int slat = -3; slat <= 3; slat++)
                model.Box(slat % 2 == 0 ? wood : "rawwood", slat * 0.198f, 1.47f, 0.47f, 0.196f, 0.07f, 0.94f);
            for (int side = -1; side <= 1; side += 2)
            {
                model.Box(fitting, side * 0.48f, 1.513f, 0.47f, 0.078f, 0.028f, 0.94f);
                model.Box(fitting, side * 0.48f, 1.34f, 0.89f, 0.078f, 0.29f, 0.025f);
                model.Cylinder(compact ? "rawwood" : "iron", side * 0.48f, 1.533f, 0.77f, 0.028f, 0.019f);
            }
            model.Box(fitting, 0f, 1.54f, 0.75f, 0.205f, 0.05f, 0.087f);
            model.Commit();
        }

        /// <summary>
        /// Adds a "Harvest reel" node on the fixture, builds it with its own builder and returns
        /// it. Its width follows the row count of the chosen variant.
        /// </summary>
        private static Transform AddReel(ObjectDB db, Transform fixture, bool compact = false)
        {
            Transform drum = WagonModel.Child(fixture, "Harvest reel", new Vector3(0f, -0.087f, 0.96f));
            WagonModel model = new WagonModel(db, drum);
            int blocks = compact ? FarmWagons.FlintRows : FarmWagons.Rows;
            // The reel spans from the first row to the last plus 1.57. With 3 blocks and a spacing
            // of 2, reelWidth is 5.57.
            float reelWidth = (blocks - 1) * FarmWagons.RowSpacing + 1.57f;
            model.Bearing(0f, 0f, 0f, 0.073f, reelWidth + 0.11f, compact ? "rawwood" : "iron");
            for (int rim = 0; rim <= blocks; rim++)
            {
                // blocks + 1 rims are spread evenly over reelWidth - 0.11. In that example the
                // step is 1.82, giving rims at -2.73, -0.91, 0.91 and 2.73.
                float x = (rim - blocks * 0.5f) * (reelWidth - 0.11f) / blocks;
                model.Bearing(x, 0f, 0f, 0.133f, 0.127f, compact ? "leather" : "bronze");
                for (int spoke = 0; spoke < 4; spoke++)
                {
                    // Four spokes at 90° steps around the X axis, each 0.27 long.
                    Vector3 arm = Quaternion.Euler(spoke * 90f, 0f, 0f) * Vector3.up;
                    model.Beam("wood", new Vector3(x, 0f, 0f), new Vector3(x, 0f, 0f) + arm * 0.27f, 0.093f, 0.116f);
                }
            }
            for (int bar = 0; bar < 4; bar++)
            {
                // The four bars sit at radius 0.269, just inside the spoke tips. Each is rotated
                // by its angle and alternates rawwood and wood.
                Vector3 offset = Quaternion.Euler(bar * 90f, 0f, 0f) * Vector3.up * 0.269f;
                model.Box(bar % 2 == 0 ? "rawwood" : "wood", 0f, offset.y, offset.z, reelWidth, 0.069f, 0.092f,
                    new Vector3(bar * 90f, 0f, 0f));
            }
            model.Commit();
            return drum;
        }
    }
}
