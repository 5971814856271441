/*
 * Builds low-poly crop and meal meshes in code, and software-rendered sprite icons of the same
 * geometry. Crop calls go through Build, which picks a cached six-material set, has Shape assemble
 * triangle faces from the Ellipsoid, Leaf and Stem primitives, and hands them to BuildMesh. Each
 * face becomes its own three vertices in the submesh named by its colour index. BuildMeal does the
 * same for a bowl from Plate plus per-dish garnish, attaches it to the item, and returns an icon
 * that RasterIcon draws from the same faces. The material and texture caches are static and
 * shared, and UseCropMaterials must run first because every material is cloned from the two source
 * materials it stores.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.AlriRio;

/// <summary>Procedural low-poly mesh art and icons for the early farm crops and the meals cooked
/// from them.  Game materials supply lighting; painted textures supply foliage/wood/glaze detail.</summary>
internal static class EarlyCropArt
{
    /// <summary>
    /// Three leaf shades that Tint returns for colour slots 0 to 2 of every crop.
    /// </summary>
    private static readonly Color[] Foliage = { new(0.29f, 0.43f, 0.19f), new(0.34f, 0.47f, 0.22f), new(0.42f, 0.52f, 0.25f) };
    /// <summary>
    /// Tint indexes this by the EarlyCrop value cast to int, so entry order must follow the enum's
    /// underlying values and any crop whose value is 5 or more would index past the end.
    /// </summary>
    private static readonly Color[] Harvest = { new(0.76f, 0.57f, 0.28f), new(0.72f, 0.16f, 0.28f), new(0.38f, 0.54f, 0.23f), new(0.35f, 0.53f, 0.17f), new(0.73f, 0.73f, 0.47f) };
    /// <summary>
    /// Build treats Seed and Produce as "solid": they clone the food material with weather effects
    /// turned off, while Young and Mature clone the crop material.
    /// </summary>
    internal enum Stage { Seed, Young, Mature, Produce }
    /// <summary>
    /// Material sets keyed by crop, wilted flag and solid flag, so every Build call with the same
    /// key shares one array; entries are added and never removed.
    /// </summary>
    private static readonly Dictionary<(EarlyCrop, bool, bool), Material[]> Materials = new();
    /// <summary>
    /// One painted texture per Surface, shared by crop and meal materials alike, so each surface is
    /// painted only once.
    /// </summary>
    private static readonly Dictionary<Surface, Texture2D> Surfaces = new();
    /// <summary>
    /// Source for crop materials; MakeMaterials clones it, so it must be set through
    /// UseCropMaterials before Build is called.
    /// </summary>
    private static Material nativeCropMaterial;
    /// <summary>
    /// Source for Seed, Produce and meal materials; never null once UseCropMaterials has run with a
    /// non-null crop material.
    /// </summary>
    private static Material nativeFoodMaterial;
    /// <summary>
    /// Slot indices into the eleven-entry colour and texture arrays built in BuildMeal, in the same
    /// order; Plate and FlatRing also use them as face colours. Crop meshes do not use these and
    /// have their own six slots from Tint.
    /// </summary>
    private const int Vessel = 0, Rim = 1, Base = 2, Accent = 3, LeafGreen = 4, Cream = 5, Roast = 6,
                      Carrot = 7, RadishRed = 8, PeaGreen = 9, Cap = 10;

    /// <summary>Sets the shared materials the crop and food meshes are cloned from; food falls back
    /// to the crop material.</summary>
    internal static void UseCropMaterials(Material crop, Material food)
    {
        nativeCropMaterial = crop;
        // A missing food material makes solid crops and meals clone the crop material instead.
        nativeFoodMaterial = food ?? crop;
    }

    /// <summary>
    /// Creates a new crop mesh object under parent for the given crop and stage, reusing a cached
    /// material set when one exists.
    /// </summary>
    internal static GameObject Build(Transform parent, EarlyCrop kind, Stage stage, string name, bool wilted = false)
    {
        // Seeds and harvested produce use the food material.
        bool solid = stage == Stage.Seed || stage == Stage.Produce;
        if (!Materials.TryGetValue((kind, wilted, solid), out var materials))
        {
            // Six slots: three leaf shades, the harvest colour, a brown and a muted grey; Shape's
            // faces may use only indices 0 to 5.
            Color[] source = new Color[6];
            for (int i = 0; i < source.Length; i++)
            {
                var tint = Tint(kind, i);
                // Wilting pulls each tint 65% of the way toward brown. Example: leaf shade (.29,
                // .43, .19) becomes about (.44, .40, .20).
                source[i] = wilted ? Color.Lerp(tint, new Color(.52f, .39f, .2f), .65f) : tint;
            }
            // The assignment inside the call stores the new array in both the cache and the local
            // used below.
            Materials.Add((kind, wilted, solid), materials = MakeMaterials(source, kind + " crop", solid, CropSurfaces(kind)));
        }
        // Geometry is rebuilt on every call even when the materials are cached, so each plant gets
        // its own Mesh.
        return BuildMesh(parent, name, Shape(kind, stage), materials);
    }

    /// <summary>Parents the visual under the item's attach/attachobj transform while keeping its
    /// world pose.</summary>
    internal static void AttachItemArt(Transform item, Transform visual)
    {
        // Without an "attach" child the visual is left where it is.
        Transform outer = item.Find("attach");
        if (outer == null) return;
        Transform inner = outer.Find("attachobj");
        // If "attachobj" is present it wins over "attach"; the true argument keeps the visual's
        // world position, rotation and scale.
        visual.SetParent(inner ? inner : outer, true);
    }

    /// <summary>
    /// One triangle as BuildMesh and RasterIcon consume it: three corners, per-corner UVs and
    /// normals, and a colour slot.
    /// </summary>
    private readonly struct Face
    {
        internal readonly Vector3 A, B, C;
        /// <summary>Vertex normals stored in the mesh normal stream; any left unset fall back to the
        /// flat face normal.</summary>
        internal readonly Vector3 Na, Nb, Nc;
        /// <summary>
        /// Per-corner texture coordinates; the short constructor derives them from position with
        /// SurfaceUv.
        /// </summary>
        internal readonly Vector2 Ua, Ub, Uc;
        /// <summary>
        /// Index of the submesh and material in BuildMesh, and of the tint and surface in
        /// RasterIcon; it must be below the material count.
        /// </summary>
        internal readonly int Color;
        internal Face(Vector3 a, Vector3 b, Vector3 c, int color)
            : this(a, b, c, color, SurfaceUv(a), SurfaceUv(b), SurfaceUv(c)) { }
        internal Face(Vector3 a, Vector3 b, Vector3 c, int color, Vector2 ua, Vector2 ub, Vector2 uc,
            Vector3 na = default, Vector3 nb = default, Vector3 nc = default)
        {
            A = a; B = b; C = c; Color = color; Ua = ua; Ub = ub; Uc = uc;
            // The flat normal follows the winding a, b, c, so swapping two corners flips the side
            // the face shows. A degenerate triangle yields a zero normal.
            var normal = Vector3.Cross(b - a, c - a).normalized;
            // A zero vector means "not given", so a caller cannot supply an explicit zero normal.
            Na = na == default ? normal : na;
            Nb = nb == default ? normal : nb;
            Nc = nc == default ? normal : nc;
        }
    }

    /// <summary>
    /// Converts faces into one Mesh on a new child object. Vertices are never shared, so shading is
    /// flat except where faces carry their own normals, such as Ellipsoid's.
    /// </summary>
    private static GameObject BuildMesh(Transform parent, string name, List<Face> faces, Material[] materials)
    {
        // WagonModel.Child supplies the transform the mesh components are added to.
        var go = WagonModel.Child(parent, name, Vector3.zero).gameObject;
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        // One index list per material, so the mesh ends up with one submesh per material slot even
        // when a slot has no faces.
        var triangles = new List<int>[materials.Length];
        for (int i = 0; i < triangles.Length; i++) triangles[i] = new List<int>();
        foreach (var face in faces)
        {
            // A Color outside the materials range throws here.
            var target = triangles[face.Color];
            // Indices are taken before the vertices are appended, so they point at the three
            // vertices added just below.
            for (int i = 0; i < 3; i++) target.Add(vertices.Count + i);
            vertices.Add(face.A); vertices.Add(face.B); vertices.Add(face.C);
            uvs.Add(face.Ua); uvs.Add(face.Ub); uvs.Add(face.Uc);
            normals.Add(face.Na); normals.Add(face.Nb); normals.Add(face.Nc);
        }
        // The mesh keeps Unity's default 16-bit index format, so a face list must stay under 21845
        // triangles (65535 vertices).
        var mesh = new Mesh { name = name, subMeshCount = triangles.Length };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        // Triangles go in after the vertices because Unity checks indices against the vertex count
        // already set.
        for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
        mesh.SetNormals(normals);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        // The cached material array is assigned as shared, so editing one crop's materials changes
        // every crop with the same cache key.
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return go;
    }

    /// <summary>
    /// Creates one material per colour, cloned from the food or crop source material; surfaces must
    /// be at least as long as colors.
    /// </summary>
    private static Material[] MakeMaterials(Color[] colors, string name, bool solid, Surface[] surfaces)
    {
        var materials = new Material[colors.Length];
        for (int i = 0; i < materials.Length; i++)
        {
            // Material names end in the slot number, e.g. "Radish crop 3".
            var material = new Material(solid ? nativeFoodMaterial : nativeCropMaterial) { name = name + " " + i };
            if (solid)
            {
                // Solid items turn off snow, rain, sway and ripple, both as keywords and as float
                // properties where the shader has them.
                material.DisableKeyword("_ADDSNOW_ON");
                material.DisableKeyword("_ADDRAIN_ON");
                foreach (var property in new[] { "_AddSnow", "_AddRain", "_SwayDistance", "_RippleDistance" })
                    if (material.HasProperty(property)) material.SetFloat(property, 0f);
            }
            // Each property is set only if the cloned shader declares it, so these steps work with
            // shaders that lack some of them.
            if (material.HasProperty("_Color")) material.color = colors[i];
            if (material.HasProperty("_MainTex"))
            {
                // Paints the texture for this surface on first use and reuses it afterwards.
                if (!Surfaces.TryGetValue(surfaces[i], out var cached))
                    Surfaces.Add(surfaces[i], cached = PaintSurface(surfaces[i]));
                material.mainTexture = cached;
                // Scale and offset are reset so the face UVs alone decide how the texture tiles.
                material.mainTextureScale = Vector2.one;
                material.mainTextureOffset = Vector2.zero;
            }
            // Avoid a second painted texture channel; imported terrain normal maps were visibly noisy.
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            // The normal-map keyword is turned off even when the shader has no _BumpMap.
            material.DisableKeyword("_NORMALMAP");
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            // Few highlights keep the food matte; only broth catches a glaze.
            bool glazed = surfaces[i] == Surface.Broth;
            // Broth gets .18 smoothness; everything else gets .03.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", glazed ? .18f : .03f);
            if (material.HasProperty("_GlossMapScale")) material.SetFloat("_GlossMapScale", glazed ? .18f : .03f);
            // Keep specular terms only for glazed broth; the materials are per object so they do not
            // affect unrelated world crops.
            if (!glazed)
            {
                if (material.HasProperty("_SpecularHighlights")) material.SetFloat("_SpecularHighlights", 0f);
                if (material.HasProperty("_GlossyReflections")) material.SetFloat("_GlossyReflections", 0f);
                material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            }
            // Tone down the shader's value noise.
            if (material.HasProperty("_ValueNoise")) material.SetFloat("_ValueNoise", .13f);
            // The slot order of the result matches colors and surfaces index for index.
            materials[i] = material;
        }
        return materials;
    }

    /// <summary>
    /// Planar mapping that mixes depth into both axes so vertical and horizontal faces both get
    /// varying UVs. Example: point (.1, .2, 0) gives (.74, 1.02), and the Repeat wrap mode tiles
    /// the value past 1.
    /// </summary>
    private static Vector2 SurfaceUv(Vector3 point) => new(point.x * 2.4f + point.z * 1.2f + .5f, point.y * 2.6f - point.z * 1.5f + .5f);

    /// <summary>
    /// Keys for the painted texture cache and for SurfaceColor's patterns; Flesh, Radish and Leek
    /// use the default pattern, and Radish and Leek then add a colour gradient.
    /// </summary>
    private enum Surface { Flesh, Leaf, Wood, Stoneware, Broth, Grain, Roast, Root, Radish, Leek, Berry, Mushroom }

    /// <summary>
    /// Paints a 96×96 texture by sampling SurfaceColor at each pixel centre.
    /// </summary>
    private static Texture2D PaintSurface(Surface surface)
    {
        var texture = new Texture2D(96, 96, TextureFormat.RGBA32, true) { name = "Frmr " + surface, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        var pixels = new Color32[96 * 96];
        for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
        {
            // Sampling at pixel centres: x = 0 gives u = .5/96 ≈ .0052, and x = 95 gives ≈ .9948.
            float u = (x + .5f) / 96f, v = (y + .5f) / 96f;
            pixels[y * 96 + x] = SurfaceColor(surface, u, v);
        }
        texture.SetPixels32(pixels);
        // Builds the mip chain and then drops the CPU-side copy, so the texture's pixels cannot be
        // read back later.
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// Returns the surface colour at a UV by combining several Perlin noise layers into a
    /// brightness, then warming it. Both PaintSurface and RasterIcon call it, so icons match the
    /// textures.
    /// </summary>
    private static Color SurfaceColor(Surface surface, float u, float v)
    {
        // Wrapping to [0, 1) lets RasterIcon pass interpolated UVs outside that range.
        u = Mathf.Repeat(u, 1f); v = Mathf.Repeat(v, 1f);
        // broad is a large blotch layer and grain a fine speckle. warp is stretched along v, which
        // gives streaks, and stipple turns grain into sharper dots.
        float broad = Mathf.PerlinNoise(u * 5f + 11f, v * 5f + 7f);
        float grain = Mathf.PerlinNoise(u * 37f + 5f, v * 39f + 17f);
        float warp = Mathf.PerlinNoise(u * 4f + 9f, v * 42f + broad * 2f);
        float stipple = Mathf.SmoothStep(.3f, .83f, grain);
        float value = surface switch
        {
            Surface.Leaf => LeafShade(u, v, broad, grain),
            Surface.Wood => .69f + .2f * warp + .15f * broad - .07f * Mathf.Pow(Mathf.Sin((v + broad * .05f) * 48f), 8f),
            Surface.Stoneware => .74f + .2f * broad + .09f * grain - .12f * Mathf.Pow(warp, 4f),
            Surface.Broth => .74f + .25f * broad + .16f * Mathf.Pow(grain, 4f),
            Surface.Grain => .65f + .18f * broad + .23f * stipple,
            Surface.Roast => .48f + .44f * broad + .24f * grain - .22f * Mathf.Pow(warp, 5f),
            Surface.Root => .63f + .24f * broad + .15f * warp,
            Surface.Berry => .68f + .17f * broad + .18f * stipple,
            Surface.Mushroom => .65f + .27f * broad + .12f * grain,
            _ => .74f + broad * .18f + grain * .1f
        };
        // Green and blue are scaled slightly under red, so greys lean warm. Example: value .8 with
        // grain and broad at .5 gives about (.80, .80, .78).
        var color = new Color(value, value * (.97f + grain * .055f), value * (.91f + broad * .125f));
        if (surface == Surface.Radish)
        {
            // The radish blend runs from tan at the bottom of the texture to red. Ignoring the
            // noise term, it is fully tan at v ≤ .1 and fully red from v ≈ .42.
            float split = Mathf.SmoothStep(0, 1, (v + broad * .15f - .1f) * 3.1f);
            return color * Color.Lerp(new Color(.72f, .61f, .42f), new Color(.72f, .2f, .3f), split);
        }
        if (surface == Surface.Leek)
        {
            // The leek blend runs from a pale base to green. Ignoring the noise term, it starts at
            // v = .28 and is fully green at v ≈ .95.
            float rootToLeaf = Mathf.SmoothStep(0, 1, (v + broad * .12f - .28f) * 1.5f);
            return color * Color.Lerp(new Color(.79f, .77f, .55f), new Color(.37f, .52f, .23f), rootToLeaf);
        }
        return color;
    }

    /// <summary>
    /// Leaf brightness from a centre rib, veins and darker edges, using u as the position across
    /// the blade and v as the position along it.
    /// </summary>
    private static float LeafShade(float u, float v, float broad, float grain)
    {
        // midrib is 0 on the centre line (u = .5) and 1 at either edge.
        float midrib = Mathf.Abs(u - .5f) * 2f;
        // The bright central stripe is only about 1/19 of the half-width, roughly u = .474 to
        // .526.
        float broadLeaf = 1f - Mathf.SmoothStep(0, 1, midrib * 19f);
        // Raising the cosine to the 14th power leaves narrow bright vein lines. Adding midrib to
        // the phase slants them away from the rib.
        float veins = Mathf.Pow(.5f + .5f * Mathf.Cos((v - midrib * .24f + broad * .013f) * 47f), 14f);
        // At the centre line midrib is 0, so the stripe adds the full .22 and the edge darkening
        // adds nothing; at an edge the stripe is 0 and .17 is taken off.
        return .69f + .18f * broad + .11f * grain + .22f * broadLeaf + .14f * veins - .17f * Mathf.Pow(midrib, 4f);
    }

    /// <summary>
    /// Colour for crop slot index, read with CropSurfaces' surface in the same slot. Any index of 5
    /// or more returns the last colour.
    /// </summary>
    private static Color Tint(EarlyCrop kind, int index)
    {
        // Leek leaves are pulled 55% toward blue-green. Example: (.29, .43, .19) becomes about
        // (.26, .49, .33).
        if (index < 3) return kind == EarlyCrop.Leek ? Color.Lerp(Foliage[index], new Color(.24f, .53f, .44f), .55f) : Foliage[index];
        // Radish and leek get white in the harvest slot so the coloured gradients painted into
        // their Radish and Leek textures show unaltered.
        if (index == 3) return kind == EarlyCrop.Radish ? Color.white : kind == EarlyCrop.Leek ? Color.white : Harvest[(int)kind];
        if (index == 4) return new(.48f, .33f, .2f);
        return new(.66f, .6f, .63f);
    }

    /// <summary>
    /// Returns the faces for one crop and stage in local space with y up, using slots 0 to 5 of
    /// Tint and CropSurfaces.
    /// </summary>
    private static List<Face> Shape(EarlyCrop kind, Stage stage)
    {
        var faces = new List<Face>();
        if (stage == Stage.Seed)
        {
            (int count, Vector3 scale, int shade) = kind switch
            {
                EarlyCrop.Oats => (5, new Vector3(.02f, .022f, .06f), 3),
                EarlyCrop.Radish => (6, new Vector3(.024f, .016f, .031f), 4),
                EarlyCrop.Cabbage => (8, new Vector3(.019f, .019f, .019f), 4),
                EarlyCrop.Peas => (4, new Vector3(.037f, .035f, .036f), 2),
                _ => (7, new Vector3(.016f, .021f, .032f), 4)
            };
            for (int i = 0; i < count; i++)
            {
                // Seeds spiral outward by the golden angle, from .02 further out each step.
                // Example: seed 3 sits .047 out at 52.5° (412.5° wrapped). The lift of 70% of the
                // y radius leaves part of each seed below ground level.
                var center = Radial(i * 137.5f) * (.02f + .009f * i) + Vector3.up * scale.y * .7f;
                // Each seed is yawed 44° more than the one before so identical ellipsoids don't
                // line up.
                Ellipsoid(faces, center, scale, shade, i * 44f);
            }
            // Seeds return early, so the stage switches below see only Young, Mature and Produce.
            return faces;
        }

        // Mature is the case where both flags are false.
        bool young = stage == Stage.Young, produce = stage == Stage.Produce;
        switch (kind)
        {
            case EarlyCrop.Oats:
                // Five or seven tillers spread on a golden-angle spiral.
                for (int stem = 0; stem < (young ? 5 : 7); stem++)
                {
                    var forward = Radial(stem * 137.5f);
                    // Harvested oats gather closer to the centre and float .025 up so the kernels
                    // sit on the ground instead of in it.
                    var baseSocket = forward * (produce ? .038f : .08f) + (produce ? Vector3.up * .025f : Vector3.zero);
                    if (produce)
                    {
                        // Produce stage: two small modelled kernels per tiller.
                        Ellipsoid(faces, baseSocket, new(.014f, .013f, .041f), 3, stem * 43f);
                        Ellipsoid(faces, baseSocket + forward * .038f + Vector3.up * .004f,
                            new(.010f, .009f, .032f), 3, stem * 67f);
                        continue;
                    }
                    // A tapered stem with two arched leaves; mature tillers add a drooping panicle.
                    float height = (young ? .27f : .72f) + (stem % 3) * (young ? .023f : .044f);
                    // The tip leans .085 outward along the tiller's direction.
                    var top = baseSocket + Vector3.up * height + forward * .085f;
                    // Young stems use leaf shade 1; older stems use the brown slot 4.
                    Stem(faces, baseSocket, top, .011f, young ? 1 : 4);
                    // Leaves sit at 30% and 49% of the stem height. The second is turned 66°
                    // further, and the negative curl bends each tip down.
                    Leaf(faces, baseSocket + Vector3.up * height * .30f, forward, .18f, .14f, .033f, stem % 3, -1, -.035f);
                    Leaf(faces, baseSocket + Vector3.up * height * .49f, Radial(stem * 137.5f + 66f),
                        .14f, .1f, .027f, (stem + 1) % 3, -1, -.034f);
                    if (!young)
                    {
                        // Seven kernels hang down from the top, each .029 lower and further out
                        // than the last, so the head reads as drooping.
                        for (int kernel = 0; kernel < 7; kernel++)
                        {
                            var panicleBase = top - Vector3.up * (.029f * kernel);
                            var spread = Radial(stem * 47f + 137f * kernel);
                            var kernelTip = panicleBase + spread * (.031f + .009f * kernel) - Vector3.up * (.012f + .004f * kernel);
                            // Each kernel gets a thin stalk up to the stem, a small grain
                            // ellipsoid, and a hair-thin bristle pointing down.
                            Stem(faces, panicleBase - Vector3.up * .026f, kernelTip, .0028f, 4);
                            Ellipsoid(faces, kernelTip, new(.011f, .026f, .012f), 3, stem * 32f);
                            Stem(faces, kernelTip, kernelTip - Vector3.up * .042f + spread * .010f, .0013f, 4);
                        }
                    }
                }
                break;
            case EarlyCrop.Radish:
                // A harvested radish is lifted so the whole root shows above ground.
                var crown = new Vector3(0, produce ? .085f : .018f, 0);
                if (!young)
                {
                    // Positive taper widens the upper half of the root and narrows the lower,
                    // giving a bulb shape; slot 3 uses the Radish gradient texture.
                    Ellipsoid(faces, crown, new(produce ? .095f : .085f, .076f, .082f), 3, 0, .24f);
                    // Harvested radishes also get a thin tap root hanging below the bulb.
                    if (produce) Stem(faces, crown - Vector3.up * .047f, crown - Vector3.up * .107f + Vector3.right * .012f, .009f, 5);
                }
                // Leaves are spaced 61° apart, four when young and six otherwise. Harvested
                // radishes get short tops (reach .12) set on the raised bulb.
                for (int leaf = 0; leaf < (young ? 4 : 6); leaf++)
                    Leaf(faces, Vector3.up * (young ? .02f : produce ? .11f : .07f), Radial(leaf * 61f),
                        produce ? .12f : .205f, young ? .12f : .26f, .11f, leaf % 3, -1, -.035f, .16f);
                break;
            case EarlyCrop.Cabbage:
                // Dense outer rosette first, followed by inner leaves curling toward the heart.
                float scale = young ? .48f : produce ? .8f : 1f;
                for (int outer = 0; outer < 9; outer++)
                {
                    float angle = 137.5f * outer;
                    // Leaf size cycles over four steps. Example: leaf 5 at full scale gets .82 +
                    // .05 × 1 = .87.
                    float lobe = (.82f + .05f * (outer % 4)) * scale;
                    Leaf(faces, Radial(angle) * .029f * scale + Vector3.up * .025f, Radial(angle), .29f * lobe,
                        (.105f + .025f * (outer % 3)) * lobe, .205f * lobe, outer % 3, -1, .045f * lobe, .14f);
                }
                if (!young)
                {
                    // The core is an enclosed head rather than a flat rosette end cap.
                    Ellipsoid(faces, Vector3.up * .132f * scale, new Vector3(.153f, .116f, .14f) * scale, 3, 0, -.12f);
                    // The first eight inner leaves sit low around the head and the other nine
                    // higher up. Each faces inward (-angle) and is turned -11°, 0° or +11° so they
                    // overlap unevenly.
                    for (int inner = 0; inner < 17; inner++)
                    {
                        var innerLeaf = inner >= 8;
                        var angle = Radial(inner * 137.5f + 22f);
                        Leaf(faces, (angle * (innerLeaf ? .161f : .145f) + Vector3.up * (innerLeaf ? .139f : .079f)) * scale,
                            Quaternion.Euler(0, 11 * (inner % 3 - 1), 0) * -angle, (innerLeaf ? .147f : .123f) * scale,
                            (innerLeaf ? .139f : .19f) * scale, (innerLeaf ? .123f : .148f) * scale, inner % 3, -1, -.026f * scale, .12f);
                    }
                }
                break;
            case EarlyCrop.Peas:
                if (produce)
                {
                    // Harvested peas are two pods in different slots (3 and 1) plus four loose
                    // peas in slot 2.
                    Ellipsoid(faces, new Vector3(-.052f, .028f, .01f), new Vector3(.029f, .025f, .128f), 3, 22f, .17f);
                    Ellipsoid(faces, new Vector3(.06f, .024f, -.018f), new Vector3(.026f, .024f, .115f), 1, -31f, .2f);
                    // Four loose peas beside the pods.
                    for (int i = 0; i < 4; i++)
                        Ellipsoid(faces, new Vector3(-.063f + i * .013f, .043f, -.072f + i * .042f), Vector3.one * .022f, 2);
                }
                else for (int trellis = 0; trellis < 4; trellis++)
                {
                    // Four vines spaced 92° apart, each rooted .07 out from the centre.
                    Vector3 forward = Radial(trellis * 92f), root = forward * .07f;
                    // Young vines are all .25 tall; mature vines are .64 plus .031 per vine index.
                    float height = young ? .25f : .64f + .031f * trellis;
                    Stem(faces, root, root + Vector3.up * height + forward * .09f, .014f, 1);
                    for (int leaflet = 1; leaflet <= 4; leaflet++)
                    {
                        // Leaflet pairs sit at 1/5 to 4/5 of the way up the slanted stem. The
                        // second leaf of each pair is turned a further 102°.
                        var node = root + (Vector3.up * height + forward * .09f) * (leaflet / 5f);
                        Leaf(faces, node, Radial(trellis * 92f + leaflet * 62f), .17f, .075f, .095f, (leaflet + trellis) % 3, -1, -.018f);
                        Leaf(faces, node, Radial(trellis * 92f + leaflet * 62f + 102f), .13f, .065f, .073f, (leaflet + trellis + 1) % 3, -1, -.015f);
                    }
                    if (!young)
                    {
                        // The pod hangs from a stalk that starts at 83% of the vine height and
                        // reaches just above the pod's centre.
                        var podTop = root + Vector3.up * (height * .64f) + forward * .105f;
                        Stem(faces, root + Vector3.up * (height * .83f) + forward * .07f, podTop + Vector3.up * .09f, .007f, 1);
                        Ellipsoid(faces, podTop, new Vector3(.032f, .100f, .025f), 3, 22f);
                        var podNode = root + Vector3.up * height + forward * .093f;
                        // Four small bulges in the grey slot 5 mark the top of each pod.
                        for (int peaPocket = 0; peaPocket < 4; peaPocket++)
                        {
                            var bulge = Radial(trellis * 92f + peaPocket * 89f);
                            Ellipsoid(faces, podNode + bulge * .019f, new Vector3(.017f, .012f, .020f), 5,
                                trellis * 92f + peaPocket * 89f);
                        }
                    }
                }
                break;
            case EarlyCrop.Leek:
                // The leek is built at 50% size when young, 63% when harvested and full size when
                // mature.
                float leekScale = young ? .50f : produce ? .63f : 1f;
                // Young leeks have no shaft; negative taper narrows its top.
                if (!young) Ellipsoid(faces, Vector3.up * .137f * leekScale, new Vector3(.043f, .154f, .041f) * leekScale, 3, 0, -.18f);
                for (int i = 0; i < 7; i++)
                {
                    // Even-numbered leaves fan out from 72° and odd-numbered ones from 253°, about
                    // opposite, so the leaves form a flat fan. Each leaf turns 9° further.
                    var direction = Radial(i % 2 == 0 ? 72f + i * 9f : 253f + i * 9f);
                    // Later leaves reach further but rise less. Example: leaf 6 at full size has
                    // reach .29 and rise .406.
                    Leaf(faces, Vector3.up * .12f * leekScale, direction, (.11f + .03f * i) * leekScale,
                        (.61f - .034f * i) * leekScale, .061f * leekScale, (i + 1) % 3, -1, -.15f * leekScale);
                }
                break;
        }
        // A crop kind not handled by the switch gets an empty list, which BuildMesh turns into an
        // empty mesh.
        return faces;
    }

    /// <summary>
    /// Unit vector in the ground plane, with the angle in degrees turning around +Y from +Z.
    /// Example: 0 gives (0, 0, 1) and 90 gives (1, 0, 0).
    /// </summary>
    private static Vector3 Radial(float angle) => Quaternion.Euler(0, angle, 0) * Vector3.forward;

    private static void TwoSided(List<Face> mesh, Vector3 a, Vector3 b, Vector3 c, int shade)
    {
        // Thin surfaces get a back face, slightly inset along the normal.
        var offset = Vector3.Cross(b - a, c - a).normalized * .0006f;
        // The back copy has reversed winding so it faces the other way; its UVs come from its own
        // slightly shifted position.
        mesh.Add(new Face(a, b, c, shade));
        mesh.Add(new Face(a - offset, c - offset, b - offset, shade));
    }

    /// <summary>Bladed leaf built from two facets per side along eight bands, with a centre crease,
    /// optional lobed edge and curl.  Every facet is drawn twice, the back face slightly inset.</summary>
    private static void Leaf(List<Face> mesh, Vector3 root, Vector3 forward, float reach, float rise, float width,
        int shade, int alternateShade = -1, float curl = 0f, float lobes = 0f)
    {
        // forward must not be vertical, otherwise this cross product is zero and the blade has no
        // width.
        var right = Vector3.Cross(Vector3.up, forward).normalized;
        // Maps a position on the blade, with side 0 to 1 across and along 0 to 1 from root to tip,
        // to a point in space.
        Vector3 Point(float side, float along)
        {
            float cross = 2f * side - 1f;
            // Blade width is zero at root and tip and widest before the middle. Example: at along
            // = .5 the width factor is (1.08 - .12) = .96.
            float beam = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * along)), .78f) * (1.08f - .24f * along);
            float lobeScale = (1f + lobes * Mathf.Sin(along * 28f + cross * .6f)) * beam;
            // The curl term is zero at the root and at the midpoint and equals curl at the tip, so
            // a negative curl drops the tip below the straight rise.
            float lift = rise * along + curl * along * (2f * along - 1f);
            // The vertical term raises the centre line above the edges, making a shallow crease;
            // the small cross × .045 part tilts it to one side.
            return root + forward * (reach * along) + right * (cross * width * .5f * lobeScale) +
                Vector3.up * (lift + width * beam * (.11f - .16f * Mathf.Abs(cross) + cross * .045f));
        }
        // Adds one blade triangle plus an inset copy with reversed winding; it swaps the UVs with
        // the corners so the texture lines up on both sides.
        void Blade(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc, int color)
        {
            var normal = Vector3.Cross(b - a, c - a);
            var offset = normal.normalized * .00055f;
            mesh.Add(new Face(a, b, c, color, ua, ub, uc));
            mesh.Add(new Face(a - offset, c - offset, b - offset, color, ua, uc, ub));
        }
        const int lengthBands = 8;
        for (int band = 0; band < lengthBands; band++)
        {
            float v0 = band / (float)lengthBands, v1 = (band + 1f) / lengthBands;
            for (int facet = 0; facet < 2; facet++)
            {
                // Facet 0 spans side 0 to .5 and facet 1 spans .5 to 1, so they meet at the
                // midrib.
                float side = facet * .5f, interior = side + .5f;
                // alternateShade colours only the second half of the blade, and only when it is 0
                // or more.
                int color = facet == 0 || alternateShade < 0 ? shade : alternateShade;
                var base0 = Point(side, v0); var base1 = Point(interior, v0);
                var point0 = Point(side, v1); var point1 = Point(interior, v1);
                // At along = 0 every side collapses to the root point, so the first band skips the
                // triangle with two corners there.
                if (band > 0)
                    Blade(base0, point0, base1, new(side, v0), new(side, v1), new(interior, v0), color);
                // At along = 1 the width is zero, so the last band skips the triangle whose top
                // edge would collapse to the tip.
                if (band < lengthBands - 1)
                    Blade(point0, point1, base1, new(side, v1), new(interior, v1), new(interior, v0), color);
            }
        }
    }

    /// <summary>
    /// A five-sided tube from start to top, narrowing to 37% of the radius, without end caps. Its
    /// faces are single-sided with flat normals.
    /// </summary>
    private static void Stem(List<Face> mesh, Vector3 start, Vector3 top, float radius, int shade)
    {
        // Five sides tapering toward the top are a silhouette-efficient compromise for plant stems.
        var along = (top - start).normalized;
        // When the stem runs close to the z axis, a cross product with forward would be near zero,
        // so the helper axis switches to right.
        var right = Vector3.Cross(along, Mathf.Abs(along.z) > .85f ? Vector3.right : Vector3.forward).normalized;
        var front = Vector3.Cross(right, along);
        // Five evenly spaced sides around the stem axis.
        Vector3 Ring(int side)
        {
            // 72° per side; Ring(5) returns to Ring(0), which closes the tube.
            float angle = side * (2f * Mathf.PI / 5f);
            return right * Mathf.Cos(angle) + front * Mathf.Sin(angle);
        }
        for (int i = 0; i < 5; i++)
        {
            Vector3 a = Ring(i), b = Ring(i + 1);
            var low0 = start + a * radius; var low1 = start + b * radius;
            var high0 = top + a * radius * .37f; var high1 = top + b * radius * .37f;
            // The two triangles of each side are wound to face outward from the axis.
            mesh.Add(new Face(low0, high0, low1, shade)); mesh.Add(new Face(low1, high0, high1, shade));
        }
    }

    /// <summary>Rounded fruit/vegetable ellipsoid with UVs and smooth normals for the painted food
    /// textures.  Taper widens or narrows the horizontal radii along local Y.</summary>
    private static void Ellipsoid(List<Face> mesh, Vector3 center, Vector3 axes, int shade, float yaw = 0f, float taper = 0f)
    {
        // Large ellipsoids get 12 sides and 8 rows, small ones 8 and 5. Example: the cabbage head
        // (.153, .116, .14) has sqrMagnitude ≈ .057 and takes 12, while an oat seed (.02, .022,
        // .06) has ≈ .0045 and takes 8.
        int sides = axes.sqrMagnitude > .009f ? 12 : 8;
        int levels = sides == 12 ? 8 : 5;
        var turn = Quaternion.Euler(0, yaw, 0);
        (Vector3, Vector3, Vector2) Vertex(int row, int side)
        {
            float u = side / (float)sides, v = row / (float)levels;
            // Rows run from the south pole (latitude -π/2) to the north pole.
            float latitude = Mathf.PI * (v - .5f), longitude = 2f * Mathf.PI * u;
            var direction = new Vector3(Mathf.Cos(longitude) * Mathf.Cos(latitude), Mathf.Sin(latitude), Mathf.Sin(longitude) * Mathf.Cos(latitude));
            // The horizontal radii scale with height. Example: with taper .24, the ring at
            // direction.y = .5 is 12% wider and the ring at -.5 is 12% narrower.
            var scale = 1f + taper * direction.y;
            var point = new Vector3(direction.x * axes.x * scale, direction.y * axes.y, direction.z * axes.z * scale);
            // The normal is the gradient of the untapered ellipsoid, so on tapered shapes it only
            // approximates the true surface.
            var normal = new Vector3(direction.x / axes.x, direction.y / axes.y, direction.z / axes.z).normalized;
            // Yaw turns both the position and the normal; UVs wrap once around and once from pole
            // to pole.
            return (center + turn * point, turn * normal, new Vector2(u, v));
        }
        void Triangle((Vector3, Vector3, Vector2) first, (Vector3, Vector3, Vector2) second, (Vector3, Vector3, Vector2) third)
        {
            mesh.Add(new Face(first.Item1, second.Item1, third.Item1, shade, first.Item3, second.Item3, third.Item3,
                first.Item2, second.Item2, third.Item2));
        }
        for (int row = 0; row < levels; row++) for (int side = 0; side < sides; side++)
        {
            var a = Vertex(row, side); var b = Vertex(row, side + 1); var c = Vertex(row + 1, side); var d = Vertex(row + 1, side + 1);
            // In row 0 the corners a and b both lie on the south pole, so that triangle is
            // skipped. In the last row c and d meet at the north pole, so the other one is
            // skipped.
            if (row > 0) Triangle(a, c, b);
            if (row < levels - 1) Triangle(b, c, d);
        }
    }

    /// <summary>
    /// Renders a crop thumbnail from freshly built faces, tinted and painted the way Build's
    /// materials would be; every call creates a new texture and sprite.
    /// </summary>
    internal static Sprite Icon(EarlyCrop kind, Stage stage)
    {
        var textures = CropSurfaces(kind);
        return RasterIcon(Shape(kind, stage), index => Tint(kind, index), kind + " " + stage + " icon", index => textures[index]);
    }

    /// <summary>
    /// Six surfaces, one per Tint slot: leaf for 0 to 2, a harvest surface for 3, then grain and
    /// flesh.
    /// </summary>
    private static Surface[] CropSurfaces(EarlyCrop kind) => new[]
    {
        Surface.Leaf, Surface.Leaf, Surface.Leaf,
        kind switch { EarlyCrop.Radish => Surface.Radish, EarlyCrop.Leek => Surface.Leek, EarlyCrop.Oats => Surface.Grain, _ => Surface.Flesh },
        Surface.Grain, Surface.Flesh
    };

    /// <summary>Software-rasterised thumbnail of the same faces used in the world, shaded with the
    /// painted surface colours.</summary>
    private static Sprite RasterIcon(List<Face> faces, Func<int, Color> tint, string name, Func<int, Surface> surface)
    {
        // Oblique view from above gives a pseudo-3D thumbnail.
        var rotation = Quaternion.Inverse(Quaternion.LookRotation(new Vector3(-.95f, -.95f, 1.22f)));
        // Screen-space bounds of the projected faces, used to centre and fit the drawing.
        var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        void Check(Vector3 vertex)
        {
            var projected = (Vector2)(rotation * vertex);
            min = Vector2.Min(min, projected); max = Vector2.Max(max, projected);
        }
        // Signed 2D edge function, twice the area of triangle a, b, p in screen x and y; its sign
        // shows which side of line a–b the point is on.
        float Edge(Vector3 a, Vector3 b, Vector3 p) => (p.x - a.x) * (b.y - a.y) - (p.y - a.y) * (b.x - a.x);
        foreach (var face in faces) { Check(face.A); Check(face.B); Check(face.C); }
        const int size = 64;
        // Fits the larger projected extent into 51 of the 64 pixels, leaving about 6.5 pixels of
        // margin on each side.
        float scale = 51f / Mathf.Max(max.x - min.x, max.y - min.y);
        Vector2 center = (max + min) * .5f;
        Vector3 Project(Vector3 vertex)
        {
            var projected = rotation * vertex;
            // Screen x and y are centred on the icon, and the rotated z is kept for depth.
            return new Vector3((projected.x - center.x) * scale + size * .5f, (projected.y - center.y) * scale + size * .5f, projected.z);
        }
        // Pixels no face covers stay (0, 0, 0, 0), fully transparent; an empty face list gives a
        // blank icon.
        var pixels = new Color32[size * size];
        var depth = new float[pixels.Length];
        // Depth starts at infinity so the first face to reach a pixel always wins it.
        Array.Fill(depth, float.PositiveInfinity);
        var light = new Vector3(-.35f, .85f, -.4f).normalized;
        foreach (var raw in faces)
        {
            var a = Project(raw.A); var b = Project(raw.B); var c = Project(raw.C);
            // The signed area works for both windings, because dividing by it makes the weights
            // inside the triangle positive either way. Front and back faces are both drawn, and
            // the depth test picks between them.
            float area = Edge(a, b, c);
            // Triangles that project to almost nothing are skipped to avoid dividing by a
            // near-zero area.
            if (Mathf.Abs(area) < .001f) continue;
            var color = tint(raw.Color);
            var tone = surface(raw.Color);
            // The pixel bounding box is clamped to the image, so faces partly off-screen are
            // clipped.
            int left = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0, size - 1);
            int right = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, size - 1);
            int bottom = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0, size - 1);
            int top = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, size - 1);
            for (int y = bottom; y <= top; y++) for (int x = left; x <= right; x++)
            {
                var point = new Vector3(x + .5f, y + .5f, 0);
                // Barycentric weights: wa belongs to corner a, and so on. A pixel centre counts as
                // covered only when all three weights are 0 or more.
                float wa = Edge(b, c, point) / area, wb = Edge(c, a, point) / area, wc = 1 - wa - wb;
                if (wa < 0 || wb < 0 || wc < 0) continue;
                float depth0 = a.z * wa + b.z * wb + c.z * wc;
                int index = y * size + x;
                // Smaller z counts as nearer, so a pixel is overwritten only by a closer surface.
                if (depth0 >= depth[index]) continue;
                depth[index] = depth0;
                var normal = raw.Na * wa + raw.Nb * wb + raw.Nc * wc;
                var orientation = normal.normalized;
                var uv = raw.Ua * wa + raw.Ub * wb + raw.Uc * wc;
                // Lambert lighting with a floor of .68, so faces turned away from the light stay
                // visible.
                float shade = .68f + .32f * Mathf.Max(0, Vector3.Dot(orientation, light));
                var paint = SurfaceColor(tone, uv.x, uv.y);
                // The final colour is the slot tint times the painted surface colour times the
                // light. Color's alpha defaults to 1, so covered pixels are opaque.
                pixels[index] = new Color(color.r * paint.r * shade, color.g * paint.g * shade, color.b * paint.b * shade);
            }
        }
        // The icon has no mipmaps, unlike the painted surface textures.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Bilinear };
        texture.SetPixels32(pixels);
        texture.Apply();
        // The sprite pivot is its centre.
        return Sprite.Create(texture, new Rect(0, 0, size, size), Vector2.one * .5f);
    }

    /// <summary>
    /// Builds a plated meal under parent, attaches it to the item's attach point and returns its
    /// icon. An id that the tables below do not list gets a plain bowl in default colours with no
    /// garnish.
    /// </summary>
    internal static Sprite BuildMeal(Transform parent, string id, Color broth, Color garnish)
    {
        // Per-dish palette and bowl proportions; unknown dishes take the caller's broth and garnish colours.
        (int vesselColor, int rimColor, int baseColor, int accentColor, float aspect, float height, int sides) = id switch
        {
            "solrenia_crop_oats_meal" => (0x6B3C21, 0xA76836, 0xD2A158, 0xE68518, 1f, .1f, 16),
            "solrenia_crop_radish_meal" => (0x422A20, 0x83502E, 0x955831, 0xD74858, 1.28f, .032f, 6),
            "solrenia_crop_cabbage_meal" => (0x813B26, 0xAF5832, 0xE3B256, 0xC44D2E, 1f, .104f, 16),
            "solrenia_crop_peas_meal" => (0x384034, 0x697057, 0x598130, 0x9AC84C, .97f, .107f, 10),
            "solrenia_crop_leek_meal" => (0x37514A, 0x659083, 0xC67B2E, 0xE4BF64, .86f, .151f, 14),
            "solrenia_meal_berry_oats" => (0x9C6142, 0xD79462, 0xE4C1A0, 0xB92258, 1.13f, .071f, 16),
            "solrenia_meal_radish_hash" => (0x3C3335, 0x6A5352, 0x754035, 0xBD5037, 1.34f, .04f, 8),
            "solrenia_meal_neck_cabbage" => (0x67451D, 0x996B36, 0x828B38, 0x6C2F20, 1.29f, .036f, 14),
            "solrenia_meal_boar_cabbage" => (0x724026, 0xA97340, 0xBA6328, 0x802F1D, 1.06f, .13f, 12),
            "solrenia_meal_hunters_gruel" => (0x514035, 0x795838, 0xC48434, 0x9A3D25, 1.09f, .093f, 10),
            "solrenia_meal_pea_leek" => (0x747147, 0xA89D5C, 0x91A33D, 0xE67722, 1f, .08f, 14),
            "solrenia_meal_blueberry_oats" => (0x76544F, 0xB98373, 0xB0A0B7, 0x4B4292, 1.14f, .083f, 16),
            "solrenia_meal_forest_pottage" => (0x423E31, 0x676247, 0x77773B, 0xA74D2C, 1.03f, .116f, 8),
            "solrenia_meal_venison_peas" => (0x513549, 0x825B66, 0x964322, 0x6B2A22, 1.31f, .066f, 12),
            "solrenia_meal_leek_roots" => (0x81512C, 0xCB8A45, 0xC7832B, 0xE67A2D, 1.06f, .089f, 14),
            "solrenia_meal_sausage_leek" => (0x543A30, 0x89654B, 0x98683C, 0x935231, 1.04f, .112f, 14),
            "solrenia_meal_lox_barley_pie" => (0x6C442D, 0xB7874A, 0xBA8752, 0xD2A36B, 1.03f, .044f, 16),
            "solrenia_meal_hare_cabbage" => (0x59382B, 0x986B43, 0x876245, 0x9A562F, 1.36f, .036f, 14),
            "solrenia_meal_neck_sausage" => (0x594532, 0x967550, 0x82724C, 0xB87B45, 1.17f, .034f, 14),
            "solrenia_meal_deer_sausage" => (0x4F392E, 0x845D40, 0x775646, 0x975236, 1.31f, .036f, 14),
            _ => (0x673922, 0x94633E, 0, 0, 1f, .11f, 14)
        };
        // Eleven colours in the slot order of the constants Vessel to Cap. A zero base or accent,
        // which only the default case has, means the caller's broth or garnish colour is used.
        var colors = new[]
        {
            Rgb(vesselColor), Rgb(rimColor), baseColor == 0 ? broth : Rgb(baseColor), accentColor == 0 ? garnish : Rgb(accentColor),
            Rgb(0x548E32), Rgb(0xF0D39A), Rgb(0x753723), Rgb(0xE37928), Rgb(0xC63755), Rgb(0x8DB447), Rgb(0xAB4831)
        };
        var mesh = new List<Face>();
        // Shallow servings are platters. Example: radish meal height .032 is one, oats meal height
        // .1 is not.
        var platter = height < .07f;
        var roundBowl = id is "solrenia_crop_oats_meal" or "solrenia_meal_berry_oats" or "solrenia_meal_blueberry_oats";
        var pieServing = id == "solrenia_meal_lox_barley_pie";
        // The bowl goes in first; every topping below sits at foodY, just above the bowl floor
        // that Plate places at height.
        Plate(mesh, aspect, height, sides, platter);
        float foodY = height + .008f;

        // Golden-angle scatter of small ellipsoids (grains, peas, roots).
        void Scatter(int count, Vector2 center, float radius, Vector3 axes, int shade, float lift = 0f)
        {
            // Scatters count ellipsoids over a disc around center, with size cycling through 87%,
            // 99% and 111%.
            for (int i = 0; i < count; i++)
            {
                // The distance grows with the square root of the index, which spreads pieces
                // evenly over the area. Example: piece 0 of 24 at radius .128 sits about .0155
                // out. Adding 17° per shade index keeps different toppings from stacking on the
                // same spiral.
                var offset = Radial(i * 137.5f + shade * 17f) * (radius * Mathf.Sqrt((i + .35f) / count));
                Ellipsoid(mesh, offset + new Vector3(center.x, foodY + lift, center.y), axes * (.87f + .12f * (i % 3)), shade, i * 47f);
            }
        }
        // Pale stalk under a coloured cap.
        void Mushrooms(int count, Vector2 center, float radius, int capTint)
        {
            // Each mushroom is a cream stalk with a flat cap .016 above it. Caps sit between 56%
            // and 82% of the given radius out.
            for (int i = 0; i < count; i++)
            {
                var spot = Radial(i * 137.5f + 36f) * (radius * (.56f + .13f * (i % 3)));
                spot += new Vector3(center.x, foodY + .012f, center.y);
                Ellipsoid(mesh, spot, new Vector3(.011f, .024f, .011f), Cream);
                Ellipsoid(mesh, spot + Vector3.up * .016f, new Vector3(.034f, .017f, .030f), capTint, i * 33f);
            }
        }
        // Loose greens lying on the food.
        void Ribbon(int count, Vector2 center, float radius, float length)
        {
            for (int i = 0; i < count; i++)
            {
                // Leaves start between 34% and 82% of the radius out; left and right halves use
                // LeafGreen and PeaGreen.
                var root = Radial(i * 137.5f) * (radius * (.34f + .16f * (i % 4))) + new Vector3(center.x, foodY, center.y);
                Leaf(mesh, root, Radial(i * 107f + 51f), length, .028f + .006f * (i % 3), length * .65f, LeafGreen, PeaGreen);
            }
        }
        // A round leek slice: green ring around a pale core.
        void Slice(float x, float z, float radius) => FlatRing(mesh, new Vector3(x, foodY + .013f, z), radius * .67f, radius, LeafGreen, Cream);
        // A wavy flat strip (toast, bacon, leek shaft) between two points.
        void Strip(float x, float z, float endX, float endZ, float width, int shade, float lift = .009f)
        {
            // Builds a wavy two-sided strip from start to end in seven segments, at a fixed lift
            // above the food.
            var start = new Vector3(x, foodY + lift, z);
            var end = new Vector3(endX, foodY + lift, endZ);
            var side = Vector3.Cross(Vector3.up, end - start).normalized;
            var previous = start;
            for (int n = 1; n <= 7; n++)
            {
                float u = n / 7f;
                // The centre line swings sideways by one full sine period and returns exactly to
                // end at u = 1.
                var point = Vector3.Lerp(start, end, u) + side * (Mathf.Sin(u * 2f * Mathf.PI) * width);
                // The half-width is .22 × width at the ends and .81 × width in the middle.
                float profile = width * (.22f + .59f * Mathf.Sin(u * Mathf.PI));
                TwoSided(mesh, previous - side * profile, previous + side * profile, point - side * profile, shade);
                TwoSided(mesh, point - side * profile, previous + side * profile, point + side * profile, shade);
                previous = point;
            }
        }
        // A lumpy roast cut: browned flank rising to a coloured top.
        void MeatCut(float x, float z, float width, float length, float turn, int shade, float lift)
        {
            // A ten-sided lump with three rings: a narrow base below, a full-width middle and a
            // narrowed top. A fan closes the top at .028 above center.
            var center = new Vector3(x, foodY + lift, z);
            var rotation = Quaternion.Euler(0, turn, 0);
            Vector3 MeatPoint(int side, float ring, float rise)
            {
                float angle = 2f * Mathf.PI * (side % 10) / 10f;
                // The bulge depends on the cut's x and z, so cuts placed in different spots get
                // different outlines.
                float lobe = 1f + Mathf.Cos(angle * 3f + x * 20f) * .16f + Mathf.Sin(angle * 5f + z * 30f) * .1f;
                var offset = new Vector3(Mathf.Sin(angle) * width * ring * lobe, rise + .007f * Mathf.Sin(angle * 3f),
                    Mathf.Cos(angle) * length * ring * lobe);
                return center + rotation * offset;
            }
            for (int side = 0; side < 10; side++)
            {
                var low0 = MeatPoint(side, .79f, -.026f); var low1 = MeatPoint(side + 1, .79f, -.026f);
                var mid0 = MeatPoint(side, 1f, -.004f); var mid1 = MeatPoint(side + 1, 1f, -.004f);
                var top0 = MeatPoint(side, .75f, .023f); var top1 = MeatPoint(side + 1, .75f, .023f);
                // The lower band always uses Roast, which reads as a browned side; the upper bands
                // and top fan use the given shade.
                mesh.Add(new Face(low0, low1, mid0, Roast));
                mesh.Add(new Face(mid0, low1, mid1, Roast));
                mesh.Add(new Face(mid0, mid1, top0, shade));
                mesh.Add(new Face(top0, mid1, top1, shade));
                mesh.Add(new Face(center + Vector3.up * .028f, top0, top1, shade));
            }
        }
        // A gently bent sausage with browned ends.
        void Sausage(float x, float z, float turn, float length, float width, int shade)
        {
            // Raised by 85% of its width so the sausage rests on the food rather than sinking in.
            var center = new Vector3(x, foodY + width * .85f, z);
            var rotation = Quaternion.Euler(0, turn, 0);
            Vector3 RingPoint(int segment, int side)
            {
                float along = segment / 10f;
                float angle = 2f * Mathf.PI * (side % 8) / 8f;
                // The radius drops to zero at both ends, which closes the tips without caps. The
                // .36 power keeps most of the length near full width.
                float across = width * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(along * Mathf.PI)), .36f);
                // The bend is a parabola that moves both ends sideways by .35 × length. Example: a
                // length .11 sausage bows by .0385.
                float bend = (.5f - along) * (.5f - along) * length * 1.4f;
                var offset = new Vector3(bend + Mathf.Cos(angle) * across, Mathf.Sin(angle) * across, (along - .5f) * length * 2f);
                return center + rotation * offset;
            }
            for (int segment = 0; segment < 10; segment++) for (int side = 0; side < 8; side++)
            {
                var a = RingPoint(segment, side); var b = RingPoint(segment, side + 1);
                var c = RingPoint(segment + 1, side); var d = RingPoint(segment + 1, side + 1);
                // The first and last of the ten segments use Roast, giving browned ends.
                int tone = segment == 0 || segment == 9 ? Roast : shade;
                mesh.Add(new Face(a, b, c, tone));
                mesh.Add(new Face(c, b, d, tone));
            }
        }

        // Per-dish toppings; any id not listed here keeps only the empty bowl.
        switch (id)
        {
            case "solrenia_crop_oats_meal":
                Strip(-.066f, -.1f, .12f, .089f, .019f, Accent, .009f);
                Strip(-.097f, -.044f, .073f, .116f, .015f, Accent, .009f);
                Scatter(24, Vector2.zero, .128f, new Vector3(.008f, .005f, .014f), Cream);
                break;
            case "solrenia_crop_radish_meal":
                Scatter(7, Vector2.zero, .105f, new Vector3(.035f, .025f, .042f), RadishRed);
                Scatter(5, new Vector2(.004f, .016f), .103f, new Vector3(.026f, .012f, .032f), Cream, .022f);
                Ribbon(3, new Vector2(-.09f, -.044f), .04f, .071f);
                break;
            case "solrenia_crop_cabbage_meal":
                Ribbon(7, Vector2.zero, .103f, .087f);
                Mushrooms(5, new Vector2(.035f, -.019f), .1f, Cap);
                break;
            case "solrenia_crop_peas_meal":
                Scatter(19, Vector2.zero, .119f, new Vector3(.013f, .011f, .014f), PeaGreen);
                Mushrooms(2, new Vector2(-.055f, .04f), .037f, Roast);
                break;
            case "solrenia_crop_leek_meal":
                Slice(-.037f, -.037f, .034f);
                Slice(.043f, -.013f, .027f);
                Slice(-.003f, .047f, .023f);
                Ribbon(5, new Vector2(-.029f, .036f), .068f, .052f);
                break;
            case "solrenia_meal_berry_oats":
                Strip(-.1f, .051f, .112f, -.063f, .023f, Accent, .009f);
                Scatter(8, new Vector2(-.044f, .016f), .066f, new Vector3(.022f, .021f, .021f), Accent, .006f);
                Scatter(15, new Vector2(.044f, -.026f), .067f, new Vector3(.009f, .006f, .016f), Cream);
                break;
            case "solrenia_meal_radish_hash":
                Scatter(12, Vector2.zero, .113f, new Vector3(.022f, .021f, .032f), Accent);
                Scatter(8, Vector2.zero, .103f, new Vector3(.018f, .022f, .026f), RadishRed, .021f);
                Mushrooms(4, new Vector2(-.055f, -.027f), .075f, Roast);
                break;
            case "solrenia_meal_neck_cabbage":
                Ribbon(8, Vector2.zero, .094f, .084f);
                // Three overlapping cuts along a diagonal, at x = -.046, 0 and .046.
                for (int cut = -1; cut <= 1; cut++)
                    MeatCut(cut * .046f, -.012f + cut * .018f, .043f, .077f, 49f, Accent, .028f);
                Scatter(3, new Vector2(.03f, -.064f), .055f, new Vector3(.021f, .016f, .029f), RadishRed);
                break;
            case "solrenia_meal_boar_cabbage":
                Ribbon(4, new Vector2(.028f, -.035f), .086f, .077f);
                Scatter(9, new Vector2(-.023f, .017f), .104f, new Vector3(.029f, .026f, .035f), Roast);
                Ribbon(3, new Vector2(.01f, .051f), .05f, .068f);
                break;
            case "solrenia_meal_hunters_gruel":
                Scatter(15, Vector2.zero, .101f, new Vector3(.013f, .009f, .022f), Cream);
                MeatCut(-.048f, .027f, .033f, .081f, 51f, Accent, .019f);
                MeatCut(.036f, -.024f, .034f, .067f, 48f, Roast, .02f);
                Scatter(4, new Vector2(.05f, .048f), .044f, new Vector3(.02f, .014f, .025f), RadishRed);
                break;
            case "solrenia_meal_pea_leek":
                Scatter(13, Vector2.zero, .1f, new Vector3(.012f, .01f, .014f), PeaGreen);
                Scatter(6, new Vector2(.029f, .006f), .086f, new Vector3(.022f, .02f, .032f), Carrot);
                Slice(-.058f, -.025f, .035f);
                Slice(-.04f, .053f, .027f);
                break;
            case "solrenia_meal_blueberry_oats":
                Strip(-.124f, -.047f, .116f, .035f, .027f, Accent, .009f);
                Strip(-.086f, .072f, .084f, -.069f, .016f, Cream, .009f);
                Scatter(11, new Vector2(.018f, -.02f), .075f, new Vector3(.021f, .019f, .022f), Accent, .007f);
                break;
            case "solrenia_meal_forest_pottage":
                Ribbon(8, Vector2.zero, .109f, .079f);
                Mushrooms(6, new Vector2(-.018f, .013f), .094f, Accent);
                Slice(.065f, -.039f, .024f);
                break;
            case "solrenia_meal_venison_peas":
                MeatCut(-.019f, .021f, .067f, .116f, 61f, Accent, .035f);
                MeatCut(-.055f, -.043f, .051f, .08f, 70f, Roast, .022f);
                // Three thin Roast strips raised .06 above the food so they lie across the meat
                // cuts.
                for (int strip = 0; strip < 3; strip++)
                    Strip(-.066f + .033f * strip, -.012f - strip * .012f, -.039f + .033f * strip, .06f - strip * .012f, .0038f, Roast, .06f);
                Scatter(16, new Vector2(.078f, -.05f), .058f, new Vector3(.012f, .012f, .014f), PeaGreen);
                Scatter(7, new Vector2(-.106f, -.053f), .061f, new Vector3(.017f, .016f, .025f), RadishRed);
                break;
            case "solrenia_meal_leek_roots":
                Scatter(9, Vector2.zero, .112f, new Vector3(.022f, .022f, .039f), Carrot);
                Scatter(6, new Vector2(-.023f, .025f), .084f, new Vector3(.022f, .015f, .027f), RadishRed);
                Slice(-.071f, -.031f, .035f);
                Slice(.068f, .043f, .031f);
                break;
            case "solrenia_meal_sausage_leek":
                Scatter(13, Vector2.zero, .134f, new Vector3(.023f, .018f, .025f), Cream);
                Slice(-.074f, -.017f, .034f);
                Slice(.055f, .045f, .027f);
                Slice(.042f, -.079f, .023f);
                for (int piece = 0; piece < 5; piece++)
                {
                    var spot = Radial(42f + piece * 42f) * .078f;
                    Ellipsoid(mesh, spot + Vector3.up * (foodY + .016f), new Vector3(.029f, .021f, .03f), Roast, piece * 44f);
                    Ellipsoid(mesh, spot + Vector3.up * (foodY + .03f), new Vector3(.024f, .009f, .025f), Accent, piece * 44f);
                }
                break;
            case "solrenia_meal_lox_barley_pie":
                Ellipsoid(mesh, Vector3.up * (foodY + .024f), new Vector3(.146f, .068f, .134f), Accent, 0, -.12f);
                // Twenty-two crust pieces, one every 360/22 ≈ 16.36°, ring the pie edge in the
                // Base slot; the height cycles by .003.
                for (int strip = 0; strip < 22; strip++)
                {
                    float angle = strip * 16.363636f;
                    var placement = Radial(angle) * .127f + Vector3.up * (foodY + .034f + .003f * (strip % 3));
                    Ellipsoid(mesh, placement, new Vector3(.017f, .014f, .027f), Base, angle + 37f);
                }
                // Three lattice bars run across the top; the middle one sits .004 higher than the
                // outer two.
                for (int band = -1; band <= 1; band++)
                    Strip(band * .044f - .016f, -.044f, band * .044f + .016f, .034f, .007f, Roast, .095f - (band == 0 ? 0f : .004f));
                break;
            case "solrenia_meal_hare_cabbage":
                Ribbon(7, new Vector2(-.038f, .015f), .076f, .087f);
                MeatCut(.02f, .005f, .069f, .109f, 57f, Accent, .047f);
                MeatCut(.092f, .042f, .04f, .079f, 72f, Roast, .029f);
                MeatCut(-.074f, .011f, .039f, .075f, 38f, Accent, .024f);
                Mushrooms(5, new Vector2(.085f, -.062f), .065f, Carrot);
                for (int strip = 0; strip < 3; strip++)
                    Strip(-.027f + strip * .031f, -.043f - strip * .009f, .006f + strip * .031f, .034f - strip * .01f, .005f, Roast, .07f);
                break;
            case "solrenia_meal_neck_sausage":
                Sausage(-.043f, .016f, 61f, .11f, .017f, Accent);
                Sausage(.04f, -.023f, 77f, .108f, .017f, Accent);
                Scatter(8, new Vector2(.068f, .064f), .054f, new Vector3(.008f, .006f, .015f), Cream);
                Ribbon(3, new Vector2(-.086f, -.038f), .055f, .063f);
                break;
            case "solrenia_meal_deer_sausage":
                Sausage(-.048f, .026f, 26f, .111f, .025f, Accent);
                Sausage(.019f, .033f, 48f, .11f, .024f, Roast);
                Sausage(.066f, -.022f, 64f, .099f, .024f, Accent);
                Scatter(13, new Vector2(-.065f, -.058f), .054f, new Vector3(.01f, .01f, .012f), PeaGreen);
                break;
        }

        // These four dishes get a stoneware vessel; all others get wood.
        Surface vesselSurface = id is "solrenia_crop_peas_meal" or "solrenia_crop_leek_meal" or "solrenia_meal_forest_pottage" or "solrenia_meal_sausage_leek"
            ? Surface.Stoneware : Surface.Wood;
        // Surfaces in the same slot order as colors. The base is grain for pie and round bowls,
        // the vessel's own surface for platters, and glazed broth otherwise. The accent is grain
        // for pie, berry for round bowls, and roast otherwise.
        var textures = new[]
        {
            vesselSurface, vesselSurface,
            pieServing || roundBowl ? Surface.Grain : platter ? vesselSurface : Surface.Broth,
            pieServing ? Surface.Grain : roundBowl ? Surface.Berry : Surface.Roast,
            Surface.Leaf, Surface.Grain, Surface.Roast, Surface.Root, Surface.Root, Surface.Flesh, Surface.Mushroom
        };
        // Meal materials always use the food source and are not cached, so every call creates new
        // materials.
        var meal = BuildMesh(parent, id + " serving", mesh, MakeMaterials(colors, id, true, textures));
        // Scales the serving up 20% relative to the scale its object had when created.
        meal.transform.localScale *= 1.2f;
        // The serving is moved under the item's attach point, keeping its world pose; without an
        // "attach" child it stays under parent.
        AttachItemArt(parent, meal.transform);
        // The icon is drawn from the same faces, with the meal palette as tints.
        return RasterIcon(mesh, index => colors[index], id, index => textures[index]);
    }

    /// <summary>Plated-bowl profile: straight, gently splayed walls can contain food without lid art.
    /// Walls are UV-mapped around and up the profile; the interior is mapped radially.</summary>
    private static void Plate(List<Face> mesh, float aspect, float height, int sides, bool platter)
    {
        // Rim direction for a side, offset by half a step and stretched along x by aspect. The
        // .05236 and .08727 factors give three and five ripples over 360°.
        Vector3 Edge(int side)
        {
            float degrees = (side + .5f) * 360f / sides;
            // Gentle three- and five-lobed wobble so the rim reads as hand-made.
            float lobe = 1f + .022f * Mathf.Sin(degrees * .05236f) + .013f * Mathf.Cos(degrees * .08727f);
            return Vector3.Scale(Radial(degrees), new(aspect, 1, 1)) * lobe;
        }
        (float radius, float heightOffset, int shade)[] profile =
        {
            (.104f, .003f, Vessel), (.131f, .009f, Vessel), (.140f, .022f, Vessel),
            (.169f, height * .64f, Vessel), (.185f, height * .94f, Rim), (.188f, height + .009f, Rim),
            (.178f, height + .014f, Rim), (.162f, height + .007f, Vessel), (.153f, height, Base)
        };
        for (int side = 0; side < sides; side++)
        {
            var direction = Edge(side); var next = Edge(side + 1);
            for (int band = 1; band < profile.Length; band++)
            {
                var (lowerRadius, lowerLift, shade) = profile[band - 1];
                var (upperRadius, upperLift, _) = profile[band];
                var lower0 = direction * lowerRadius + Vector3.up * lowerLift;
                var lower1 = next * lowerRadius + Vector3.up * lowerLift;
                var upper0 = direction * upperRadius + Vector3.up * upperLift;
                var upper1 = next * upperRadius + Vector3.up * upperLift;
                float u0 = side / (float)sides, u1 = (side + 1f) / sides;
                // V runs 0 to 1 up the profile across its eight bands; U runs 0 to 1 around the
                // bowl.
                float v0 = (band - 1f) / (profile.Length - 1), v1 = band / (float)(profile.Length - 1);
                mesh.Add(new Face(lower0, lower1, upper0, shade, new(u0, v0), new(u1, v0), new(u0, v1)));
                mesh.Add(new Face(upper0, lower1, upper1, shade, new(u0, v1), new(u1, v0), new(u1, v1)));
            }
            // Low shallow foot ring and high visible interior.
            mesh.Add(new Face(Vector3.up * .003f, next * .104f + Vector3.up * .003f, direction * .104f + Vector3.up * .003f, Vessel));
            // Bowls get a centre .0038 above the floor edge, a slight dome; platters stay flat.
            var center = Vector3.up * (height + (platter ? 0 : .0038f));
            // The floor disc is mapped from UV (.5, .5) outward to .48 at the rim.
            mesh.Add(new Face(center, direction * .153f + Vector3.up * height, next * .153f + Vector3.up * height,
                Base, new(.5f, .5f), new(.5f + direction.x * .48f, .5f + direction.z * .48f), new(.5f + next.x * .48f, .5f + next.z * .48f)));
        }
    }

    /// <summary>
    /// A flat ten-sided ring in the shade slot around a centre disc in the inside slot. The disc
    /// reaches only 87% of the inner radius, leaving a thin gap.
    /// </summary>
    private static void FlatRing(List<Face> mesh, Vector3 center, float inner, float outer, int shade, int inside)
    {
        // Ten sides of 36° each.
        int sides = 10; for (int side = 0; side < sides; side++)
        {
            var a = Radial(side * 36f); var b = Radial((side + 1) * 36f);
            var innerA = center + a * inner; var innerB = center + b * inner;
            var outerA = center + a * outer; var outerB = center + b * outer;
            mesh.Add(new Face(innerA, outerA, outerB, shade)); mesh.Add(new Face(innerA, outerB, innerB, shade));
            mesh.Add(new Face(center, center + a * (inner * .87f), center + b * (inner * .87f), inside));
        }
    }

    /// <summary>
    /// Splits 0xRRGGBB into bytes. Example: 0x102030 becomes (16, 32, 48, 255); bits above the low
    /// 24 are dropped.
    /// </summary>
    private static Color Rgb(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
}
