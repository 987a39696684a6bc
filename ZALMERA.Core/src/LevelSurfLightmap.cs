/*
 * Prepares surface lightmaps from static geometry and categorized light lists. ZonesOfLightMaps
 * lists, per lightmap, the zones its polygons face. Classify turns a light list into accepted
 * entries. FillStatic seeds a static buffer and adds category-0 lights, and FillFrame copies that
 * buffer and adds category 1 and 2 lights on top, so FillStatic must run first for the same
 * surface. ShadowOffset locates a light's 1-bit mask, which ExpandShadowMask filters, and
 * SurfaceOf and MapOf build the geometry inputs.
 */
namespace ZALMERA.UEScript;

/// Static/dynamic lightmaps.
public static class LevelSurfLightmap
{
    /// <summary>
    /// Upper bound on accepted lights per Classify call; one more throws.
    /// </summary>
    public const int MaxEntries = 256;

    /// <summary>
    /// ListIndex is the light's position in the full input list, counting null and rejected
    /// entries, and indexes its shadow mask.
    /// </summary>
    public struct Entry
    {
        public int ListIndex;
        public int Cat;
    }

    /// <summary>
    /// Each zone list keeps first-seen order without duplicates. Example: a back-drawable node with
    /// Zone1 3 and Zone0 5 gives [3, 5]. Lightmaps used by no node get an empty array.
    /// </summary>
    public static int[][] ZonesOfLightMaps(StaticGeometry g, bool nearBack = false)
    {
        int n = g.LightMaps.Length;
        var sets = new List<int>[n];
        // Front zones first.
        for (int i = 0; i < g.Nodes.Length; i++)
        {
            StaticNode nd = g.Nodes[i];
            if (nd.NumVertices < 3) continue;
            if (nd.Surf < 0 || nd.Surf >= g.Surfaces.Length) continue;
            StaticSurface s = g.Surfaces[nd.Surf];
            if ((s.PolyFlags & 1) != 0) continue; // PF_Invisible
            if (s.LightMap < 0 || s.LightMap >= n) continue;
            List<int> l = sets[s.LightMap] ??= [];
            if (!l.Contains(nd.Zone1)) l.Add(nd.Zone1);
        }
        // Back zones of back-drawable surfaces.
        for (int i = 0; i < g.Nodes.Length; i++)
        {
            StaticNode nd = g.Nodes[i];
            if (nd.NumVertices < 3) continue;
            if (nd.Surf < 0 || nd.Surf >= g.Surfaces.Length) continue;
            StaticSurface s = g.Surfaces[nd.Surf];
            if ((s.PolyFlags & 1) != 0) continue;
            if (s.LightMap < 0 || s.LightMap >= n) continue;
            if (!BackDrawable(s.PolyFlags)) continue;
            // Never null: the first pass applies the same filters and created a list for every
            // lightmap reaching here.
            List<int> l = sets[s.LightMap];
            if (!l.Contains(nd.Zone0)) l.Add(nd.Zone0);
        }
        // With nearBack, the back zone of every node lying between two different zones is added,
        // whatever its flags.
        for (int i = 0; nearBack && i < g.Nodes.Length; i++)
        {
            StaticNode nd = g.Nodes[i];
            if (nd.NumVertices < 3 || nd.Surf < 0 || nd.Surf >= g.Surfaces.Length || nd.Zone0 == nd.Zone1)
                continue;
            StaticSurface s = g.Surfaces[nd.Surf];
            if ((s.PolyFlags & 1) != 0 || s.LightMap < 0 || s.LightMap >= n) continue;
            List<int> l = sets[s.LightMap];
            if (!l.Contains(nd.Zone0)) l.Add(nd.Zone0);
        }
        var z = new int[n][];
        for (int i = 0; i < n; i++) z[i] = sets[i]?.ToArray() ?? [];
        return z;
    }

    public static bool BackDrawable(int surfPolyFlags) => (surfPolyFlags & 67109120) != 0;

    /// Returns whether any accepted light is of a non-zero category.
    public static bool Classify(IReadOnlyList<MoverMode3.LightIn?> list, List<Entry> accepted,
        ref int missing, bool noDynamicLights)
    {
        // accepted is cleared first, so it only ever holds this call's entries.
        accepted.Clear();
        bool any = false;
        for (int k = 0; k < list.Count; k++)
        {
            MoverMode3.LightIn? cand = list[k];
            // Null entries only raise missing and are not accepted.
            if (cand is not { } c) { missing++; continue; }
            int cat = MoverMode3.Categorize(c, noDynamicLights);
            // Negative categories and category 3 are rejected.
            if (cat < 0 || cat == 3) continue;
            if (accepted.Count >= MaxEntries)
                throw new InvalidOperationException(
                    $"lightmap: more than {MaxEntries} accepted lights — " +
                    "shipped would refuse via the categorizer (PTR_DAT_10b3810c, R:7832); the data has no such case");
            accepted.Add(new Entry { ListIndex = k, Cat = cat });
            if (cat != 0) any = true;
        }
        return any;
    }

    /// <summary>
    /// Each light's mask takes VClamp rows of (UClamp + 7) / 8 bytes. Example: UClamp 20 and VClamp
    /// 10 give 3 bytes per row and 30 per light, so listIndex 2 starts at DataOffset + 60.
    /// </summary>
    public static int ShadowOffset(in StaticLightMap m, int listIndex)
        => m.DataOffset + listIndex * (m.VClamp * ((m.UClamp + 7) >> 3));

    /// Expands a 1-bit, LSB-first shadow mask into a 3x3-kernel-filtered map;
    /// samples outside the map are clamped to its edge.
    public static float[] ExpandShadowMask(byte[] lightBits, int offset, int width, int height)
    {
        // Rows are padded to whole bytes, matching ShadowOffset.
        int step = (width + 7) / 8;
        int need = step * height;
        if (offset < 0 || offset + need > lightBits.Length)
            throw new InvalidOperationException(
                $"shadow mask outside LightBits (offset {offset}, {need} bytes of {lightBits.Length})");
        var a = new float[width * height];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int sum = 0;
            for (int ky = -1; ky <= 1; ky++)
            {
                int cx = 0;
                for (int kx = -1; kx <= 1; kx++)
                {
                    int sx = Math.Min(Math.Max(x + kx, 0), width - 1);
                    int sy = Math.Min(Math.Max(y + ky, 0), height - 1);
                    // Tests bit (sx & 7) of byte (sx >> 3) in row sy, so bit 0 is the leftmost
                    // texel of each byte.
                    if ((lightBits[offset + sy * step + (sx >> 3)] & (1 << (sx & 7))) != 0)
                        cx += KernelWeights[(ky + 1) * 3 + kx + 1];
                }
                // Each kernel row is scaled with integer division before summing, so a fully lit
                // neighbourhood gives 70 + 114 + 70 = 254.
                sum += cx * 255 / KernelSum;
            }
            a[y * width + x] = sum;
        }
        return a;
    }

    static readonly int[] KernelWeights = [24, 40, 24, 40, 64, 40, 24, 40, 24];
    const int KernelSum = 320;

    /// Seeds every texel, then adds the accepted category-0 lights
    /// in exporter order. Returns how many of them lit the surface.
    public static int FillStatic(UEVector[] acc, in SurfLightmap.Surface s, in SurfLightmap.Map m,
        in SurfLightmap.Basis basis, UEVector seed, IReadOnlyList<MoverMode3.LightIn?> list,
        List<Entry> accepted, Func<int, float[]?> shadowOf,
        SurfLightmap.FrameFx? fx = null)
    {
        // Texels are seeded even for a degenerate basis, so callers always get a seeded buffer.
        for (int i = 0; i < m.Width * m.Height; i++) acc[i] = seed;
        if (basis.Degenerate) return 0;
        int emitted = 0;
        for (int a = 0; a < accepted.Count; a++)
            if (accepted[a].Cat == 0)
            {
                // Entries come from Classify, which accepts only non-null lights, so .Value holds
                // a value.
                SurfLightmap.Light l = LightOf(list[accepted[a].ListIndex]!.Value);
                if (SurfLightmap.FillLight(acc, s, m, basis, l, shadowOf(accepted[a].ListIndex), fx))
                    emitted++;
            }

        return emitted;
    }

    /// The frame pack walk over the accepted category-1 (animated-only) and
    /// category-2 (dynamic static + animated) lights; only category 1 takes its
    /// shadow mask.
    public static int FillFrame(UEVector[] acc, UEVector[] staticAcc, in SurfLightmap.Surface s,
        in SurfLightmap.Map m, in SurfLightmap.Basis basis,
        IReadOnlyList<MoverMode3.LightIn?> list, List<Entry> accepted, Func<int, float[]?> shadowOf,
        SurfLightmap.FrameFx fx)
    {
        if (fx == null) throw new InvalidOperationException("frame lightmap: FrameFx not passed");
        int px = m.Width * m.Height;
        // The frame starts with the static pack; contributed lights are added, not averaged.
        Array.Copy(staticAcc, acc, px);
        if (basis.Degenerate) return 0;
        int extra = 0;
        for (int a = 0; a < accepted.Count; a++)
        {
            int cat = accepted[a].Cat;
            if (cat == 1 || cat == 2)
            {
                SurfLightmap.Light l = LightOf(list[accepted[a].ListIndex]!.Value);
                float[]? shadow = cat == 1 ? shadowOf(accepted[a].ListIndex) : null;
                if (SurfLightmap.FillLight(acc, s, m, basis, l, shadow, fx)) extra++;
            }
        }
        return extra;
    }

    static SurfLightmap.Light LightOf(in MoverMode3.LightIn l)
    {
        SurfLightmap.Light light = l.L;
        // The returned light takes its BrightnessScale from the list entry's Scale.
        light.BrightnessScale = l.Scale;
        return light;
    }

    /// The surface's plane geometry from the static geometry's own
    /// point/vector tables.
    public static SurfLightmap.Surface SurfaceOf(StaticGeometry g, in StaticSurface s) =>
        new()
        {
            B = g.Points[s.PBase], U = g.Vectors[s.VTextureU],
            V = g.Vectors[s.VTextureV], N = g.Vectors[s.VNormal]
        };

    /// <summary>
    /// Width and Height come from the clamps, the texel count FillStatic and FillFrame walk over.
    /// </summary>
    public static SurfLightmap.Map MapOf(in StaticLightMap lm) =>
        new()
        {
            PanX = lm.Pan.x, PanY = lm.Pan.y, UScale = lm.UScale,
            VScale = lm.VScale, Width = lm.UClamp, Height = lm.VClamp
        };
}
