/*
 * Renders small synthetic scenes into an offscreen frame through Renderer, writes each frame as a
 * PNG, and checks every pixel against a colour computed on the CPU from the same inputs. Run calls
 * the scenes in turn. Each scene fills a Scene with world quads (each with its batch and mip
 * chain), actor draws and paletted textures. It then calls Load, sets views or drawn lists where
 * needed, renders with download, and passes the RGBA buffer to Compare together with a per-region
 * expectation and an edge filter. Results combine through Worst: 2 means no GPU, 3 means the scene
 * could not prove its point, 1 means a mismatch and 0 a pass.
 */
using ZALMERA.UEScript;

namespace HPEngine;

static class GpuSelfTest
{
    /// <summary>
    /// Pixel size of one square panel. The rendered frame is Panels*N wide and N tall, and Compare
    /// maps each panel to -1..1 on both axes.
    /// </summary>
    const int N = 128;
    /// <summary>
    /// Largest allowed per-channel difference, in 0..255 steps, between the frame and the
    /// expectation. Only red, green and blue are compared.
    /// </summary>
    const int Tol = 1;
    /// <summary>
    /// Pixels around each rectangle edge that NearRect excludes. In normalized units that is
    /// 3*2/128 = 0.046875.
    /// </summary>
    const int MarginPx = 3;
    /// <summary>
    /// Size of both the lightmap atlas and the fog atlas that Atlas builds. Quads pick one atlas
    /// colour through a constant (u2,v2) or (u3,v3): u 0.25 lands in the top-left 4x4 block and u
    /// 0.75 in the top-right one, with v 0.25 in both cases.
    /// </summary>
    const int AtlasW = 8, AtlasH = 8;
    /// <summary>
    /// Texture repeat count for the mip quads. RD is 0.8 units wide, which is 51.2 pixels on a
    /// 128-pixel panel, so level 0 packs 21.5*4 = 86 texels into it, about 1.68 per pixel, and
    /// level 1 about 0.84 per pixel.
    /// </summary>
    const float MipRepeat = 21.5f;

    /// <summary>
    /// Three-byte lightmap colours: LA fills the atlas's top-left block, LB its top-right block and
    /// LRest the rest. Rgba pads them to opaque RGBA.
    /// </summary>
    static readonly byte[] LA = { 63, 32, 160 };
    static readonly byte[] LB = { 128, 64, 32 };
    static readonly byte[] LRest = { 1, 2, 3 };

    /// <summary>
    /// Each T array is a 2x2 texture in row-major order, so entry k is the texel for which Quarter
    /// returns k: 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right.
    /// </summary>
    static readonly byte[][] T1 =
    {
        new byte[] { 200, 100, 50, 255 }, new byte[] { 40, 80, 120, 255 },
        new byte[] { 254, 2, 128, 255 }, new byte[] { 255, 20, 30, 255 }
    };
    /// <summary>
    /// T2's alphas of 255, 129, 127 and 0 straddle the masking threshold that ExpectWorld applies.
    /// </summary>
    static readonly byte[][] T2 =
    {
        new byte[] { 60, 90, 200, 255 }, new byte[] { 100, 50, 250, 129 },
        new byte[] { 30, 40, 50, 127 }, new byte[] { 70, 80, 90, 0 }
    };
    static readonly byte[][] T3 =
    {
        new byte[] { 11, 22, 33, 255 }, new byte[] { 44, 55, 66, 255 },
        new byte[] { 77, 88, 99, 255 }, new byte[] { 255, 128, 1, 255 }
    };
    /// <summary>
    /// Plain colour of scene 1's background quad, and of the mirror and portal quads elsewhere.
    /// </summary>
    static readonly byte[] G = { 17, 34, 51, 255 };
    /// <summary>
    /// Mip levels 0 and 1 of the mip quad, one green and one blue, so the level that was sampled
    /// shows in the channel.
    /// </summary>
    static readonly byte[] M0 = { 0, 200, 0, 255 }, M1 = { 0, 0, 200, 255 };
    /// <summary>
    /// Fog colour with alpha 128. The expectations scale the lit colour by 1 - 128/255 and then add
    /// the fog's RGB.
    /// </summary>
    static readonly byte[] Fog = { 40, 20, 10, 128 };

    // normalized rectangles [x0,x1,y0,y1]
    static readonly float[] RA = { -0.9f, -0.1f, 0.1f, 0.9f };
    static readonly float[] RB = { 0.1f, 0.9f, 0.1f, 0.9f };
    static readonly float[] RC = { -0.9f, -0.1f, -0.9f, -0.1f };
    static readonly float[] RD = { 0.1f, 0.9f, -0.9f, -0.1f };
    /// <summary>
    /// RG sits at depth 200, behind the other panel-0 quads, and encloses RB and RD, so B's holes
    /// show G.
    /// </summary>
    static readonly float[] RG = { 0.05f, 0.95f, -0.95f, 0.95f };

    /// <summary>
    /// One actor of scene 1's middle panel: an unlit flag, a single texel colour and a per-channel
    /// light factor that ExpectActor multiplies in.
    /// </summary>
    sealed record ActorQuad(string Name, float[] Rect, bool Unlit, byte[] Tex, float[] Light);
    static readonly ActorQuad[] Actors =
    {
        new("E1", RA, false, new byte[] { 200, 100, 50, 255 }, new float[] { 1.5f, 0.5f, 2 }),
        new("E2", RB, false, new byte[] { 40, 90, 128, 255 }, new float[] { 0.25f, 2, 1 }),
        new("F1", RC, true, new byte[] { 200, 100, 50, 255 }, new float[] { 1, 1, 1 }),
        new("F2", RD, true, new byte[] { 128, 64, 32, 255 }, new float[] { 0.5f, 1.25f, 2 }),
    };

    /// <summary>
    /// Panel 2 of scene 1 reuses RA and RB for its two quads.
    /// </summary>
    static readonly float[] RH = RA;
    static readonly float[] RU = RB;
    /// <summary>
    /// RMirror is the mirror or portal quad in the mirror, warp and sky-child scenes; RQ is the
    /// smaller quad whose content is seen through it.
    /// </summary>
    static readonly float[] RMirror = { -0.6f, 0.6f, -0.6f, 0.6f };
    static readonly float[] RQ = { -0.3f, 0.3f, -0.3f, 0.3f };
    /// <summary>
    /// ZC and WN are placed where the expectations never show them, so any of their colour reaching
    /// RQ counts as a mismatch.
    /// </summary>
    static readonly byte[] ZC = { 250, 0, 250, 255 };
    static readonly byte[] WN = { 0, 220, 220, 255 };
    /// <summary>
    /// For the sky scenes, RSky covers the whole panel and RWall is a strip along the bottom.
    /// </summary>
    static readonly float[] RSky = { -1f, 1f, -1f, 1f };
    static readonly float[] RWall = { -0.9f, 0.9f, -0.9f, -0.5f };
    static readonly byte[] SK = { 170, 200, 230, 255 };
    static readonly byte[] WL = { 60, 40, 20, 255 };

    /// <summary>
    /// Colours of SceneOrder's layers, which ExpectOrder recombines with Tr and Mo.
    /// </summary>
    static readonly byte[] OrdA0 = { 30, 160, 90, 255 };
    static readonly byte[] OrdW = { 90, 60, 150, 255 };
    static readonly byte[] OrdBg = { 100, 120, 140, 255 };
    static readonly byte[] OrdDc = { 100, 80, 60, 255 };
    static readonly byte[] OrdS = { 60, 40, 20, 255 };
    static readonly byte[] OrdM = { 160, 128, 96, 255 };
    static readonly byte[] OrdT = { 40, 80, 60, 255 };
    static readonly byte[] OrdWm = { 100, 200, 60, 255 };
    static readonly byte[] OrdMm = { 180, 90, 200, 255 };
    static readonly byte[] OrdMk = { 200, 60, 40, 255 };
    static readonly byte[] OrdMt = { 40, 90, 120, 255 };

    /// <summary>
    /// Background rectangle of the order, cull, uploads and actorfx scenes, inset from the panel
    /// border so that its edges can be skipped.
    /// </summary>
    static readonly float[] RFull = { -0.95f, 0.95f, -0.95f, 0.95f };
    /// <summary>
    /// Background colours of panels 2 and 4 in SceneActorFx. Bg2 also backs the cull and uploads
    /// scenes.
    /// </summary>
    static readonly byte[] Bg2 = { 100, 120, 140, 255 }, Bg4 = { 70, 50, 110, 255 };

    /// <summary>
    /// Returns true for a pixel that Compare must skip.
    /// </summary>
    delegate bool EdgeFn(int panel, float sx, float sy);
    /// <summary>
    /// Returns the expected RGB and names the pixel's region, or returns null to skip the pixel.
    /// </summary>
    delegate int[] ExpectFn(int panel, float sx, float sy, out string region);

    sealed class Scene
    {
        public readonly int Panels;
        public readonly List<Vertex> V = new();
        public readonly List<uint> I = new();
        public readonly List<(Batch b, (int w, int h, byte[] p)[] levels)> Draws = new();
        public readonly Dictionary<string, (int w, int h, byte[] p)> ActorTex = new();
        public readonly List<ActorDraw> Actors = new();
        public readonly Dictionary<string, UETextureSource.TextureData> P8 = new();
        /// <summary>
        /// Handed to the renderer by Load; SceneSampler sets it to 0 for its first renderer.
        /// </summary>
        public int Anisotropy = 16;
        public Scene(int panels) => Panels = panels;

        /// <summary>
        /// Maps a point in a panel's -1..1 square to a vertex. X carries the depth d, and Y and Z
        /// are scaled by proj, so when proj equals d the ratios Y/X and Z/X do not depend on depth.
        /// Z is divided by Panels just as the horizontal span is, so both axes cover 2/Panels per
        /// panel.
        /// </summary>
        public Vertex P(int panel, float px, float py, float d, float proj, float u, float v)
        {
            // Places the panel inside the full width. With 3 panels, panel 0 runs from
            // (-1+0+1-3)/3 = -1 to -1/3, and panel 1 runs from -1/3 to 1/3.
            float include = (px + 2 * panel + 1 - Panels) / Panels;
            return new Vertex { X = d, Y = include * proj, Z = py * proj / Panels, U = u, V = v };
        }

        /// <summary>
        /// Appends the four corners of rectangle r, given as (x0,x1,y0,y1), and two triangles. UV
        /// runs from (0,0) at the top-left corner to (span,span) at the bottom-right, so span
        /// repeats the texture. (u2,v2) and (u3,v3) are equal on all corners and so pick one atlas
        /// texel; light, when given, sets the vertex colour. first and count address the six new
        /// indices.
        /// </summary>
        public void Quad(List<Vertex> v, List<uint> idx, int panel, float[] r, float d, float span,
            float u2, float v2, float u3, float v3, float[] light,
            out uint first, out uint count, float proj = 0)
        {
            // A zero proj makes the quad project at its own depth. SceneMirror passes a different
            // proj for a quad that sits behind the camera.
            if (proj == 0) proj = d;
            uint b = (uint)v.Count;
            var q = new[] { P(panel, r[0], r[3], d, proj, 0, 0), P(panel, r[1], r[3], d, proj, span, 0), P(panel, r[0], r[2], d, proj, 0, span), P(panel, r[1], r[2], d, proj, span, span) };
            for (int i = 0; i < 4; i++)
            {
                q[i].U2 = u2; q[i].V2 = v2; q[i].U3 = u3; q[i].V3 = v3;
                if (light != null) { q[i].R = light[0]; q[i].G = light[1]; q[i].B = light[2]; }
                v.Add(q[i]);
            }
            // The new indices start where the index list ends.
            first = (uint)idx.Count; count = 6;
            // Corners are ordered top-left, top-right, bottom-left, bottom-right, so the triangles
            // are (0,1,3) and (0,3,2). SceneCull reverses this winding on one panel.
            idx.AddRange(new uint[] { b, b + 1, b + 3, b, b + 3, b + 2 });
        }

        /// <summary>
        /// Adds a world quad to the shared buffers and stores its index range in the batch. Returns
        /// the draw's position in Draws, which SetUvOffset and SetDrawn use to address it.
        /// </summary>
        public int World(Batch b, int panel, float[] rect, float d, float span,
            float u2, float v2, float u3, float v3, (int w, int h, byte[] p)[] levels, float proj = 0)
        {
            Quad(V, I, panel, rect, d, span, u2, v2, u3, v3, null, out b.First, out b.Count, proj);
            Draws.Add((b, levels));
            return Draws.Count - 1;
        }

        /// <summary>
        /// Registers a single-texel texture under "selftest/" plus the name, and an opaque actor
        /// quad at depth 100 with span 1. The quad is built in its own lists, so its indices start
        /// at 0.
        /// </summary>
        public void Actor(string name, int panel, float[] rect, bool unlit, byte[] tex, float[] light)
        {
            ActorTex["selftest/" + name] = (1, 1, Fill(1, 1, tex));
            var a = new ActorDraw { Texture = "selftest/" + name, Blend = ActorBlend.Opaque, Unlit = unlit };
            var v = new List<Vertex>(); var idx = new List<uint>();
            Quad(v, idx, panel, rect, 100f, 1f, 0, 0, 0, 0, light, out var _, out var _);
            a.Vertices.AddRange(v);
            a.Indices.AddRange(idx);
            Actors.Add(a);
        }

        // Draw exactly as the viewer sends one: the route's own batch and its own
        // actor blend. The depth is also the quad's distance.
        public void ActorFx(string tex, int panel, float[] rect, float depth, ActorBlend blend,
            bool unlit, bool opacityMasked, float[] light, byte[] fog, float alpha)
        {
            // Masked blends get the alpha test. Translucent and alpha-blended draws get the group
            // RenderRules.ActorGroup returns for true, the others the one it returns for false.
            // SceneOrder overwrites Group afterwards for its own actors.
            var a = new ActorDraw
            {
                Texture = tex, Blend = blend, Unlit = unlit, OpacityMasked = opacityMasked,
                AlphaTest = blend == ActorBlend.Masked,
                Group = RenderRules.ActorGroup(blend == ActorBlend.Translucent || blend == ActorBlend.AlphaBlend)
            };
            var v = new List<Vertex>(); var idx = new List<uint>();
            Quad(v, idx, panel, rect, depth, 1f, 0, 0, 0, 0, light, out _, out _);
            // Fog arrives as bytes and is stored per vertex as 0..1. Alpha is the per-vertex value
            // that FxSource multiplies into the texel alpha for AlphaBlend.
            for (int i = 0; i < v.Count; i++)
            {
                var q = v[i];
                q.FogR = fog[0] / 255f; q.FogG = fog[1] / 255f; q.FogB = fog[2] / 255f;
                q.A = alpha;
                v[i] = q;
            }
            a.Vertices.AddRange(v);
            a.Indices.AddRange(idx);
            Actors.Add(a);
        }

        /// <summary>
        /// Creates a renderer of Panels*N by N pixels and uploads the collected scene: the lightmap
        /// and fog atlases, the draws, the actor textures, the mirrors (an empty list when null)
        /// and the portals, then the paletted textures and the actors. Returns null when Create
        /// fails; each caller then prints the SDL error and returns 2.
        /// </summary>
        public Renderer Load(byte[] atlas, byte[] fog,
            List<(UEVector p, UEVector n)>? mirrors, List<WarpPortal>? portals = null)
        {
            var r = new Renderer { Anisotropy = Anisotropy };
            if (!r.Create(false, Panels * N, N, false)) return null;
            r.LoadSynthetic(V.ToArray(), I.ToArray(),
                (AtlasW, AtlasH, atlas), (AtlasW, AtlasH, fog), Draws, ActorTex,
                mirrors ?? new(), portals);
            foreach (var (name, td) in P8) r.LoadSyntheticP8(name, td);
            r.SetActors(Actors);
            return r;
        }
    }

    /// <summary>
    /// Builds a w by h RGBA image in which every pixel holds the first four bytes of c, so c needs
    /// at least four bytes.
    /// </summary>
    static byte[] Fill(int w, int h, byte[] c)
    {
        var a = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
            c.AsSpan(0, 4).CopyTo(a.AsSpan(i * 4));
        return a;
    }

    /// <summary>
    /// Packs four RGBA texels into a 2x2 image in row-major order.
    /// </summary>
    static byte[] Tex2x2(byte[][] t)
    {
        var a = new byte[16];
        for (int i = 0; i < 4; i++) t[i].CopyTo(a, i * 4);
        return a;
    }

    /// <summary>
    /// Passes four-byte colours through unchanged and pads three-byte ones with alpha 255.
    /// </summary>
    static byte[] Rgba(byte[] c) => c.Length != 4 ? new byte[] { c[0], c[1], c[2], 255 } : c;

    /// <summary>
    /// Builds an 8x8 atlas whose top four rows hold left in columns 0-3 and right in columns 4-7,
    /// with rest in the rows below.
    /// </summary>
    static byte[] Atlas(byte[] left, byte[] right, byte[] rest)
    {
        var a = new byte[AtlasW * AtlasH * 4];
        for (int y = 0; y < AtlasH; y++)
            for (int x = 0; x < AtlasW; x++)
                Rgba(y < 4 ? (x < 4 ? left : right) : rest).CopyTo(a, (y * AtlasW + x) * 4);
        return a;
    }

    /// <summary>
    /// Walks every pixel of the downloaded frame, skips those near an edge or without an
    /// expectation, and compares red, green and blue with ExpectFn. Each listed region starts at
    /// zero so that a region the scene never reached is caught. If such a region stays empty and
    /// mayBeEmpty does not excuse it, the result is 3. Otherwise the result is 0 when every checked
    /// pixel is within Tol, else 1. Only the first eight mismatches are printed.
    /// </summary>
    static int Compare(string name, Renderer r, int panels, byte[] rgba, ExpectFn expect, EdgeFn nearEdge,
        string[] regions, Func<string, bool> mayBeEmpty, string png, string dbg = null)
    {
        int w = panels * N;
        var counts = new SortedDictionary<string, int>();
        foreach (var k in regions) counts[k] = 0;
        int bad = 0, worst = 0, skipped = 0;
        for (int y = 0; y < N; y++)
            for (int x = 0; x < w; x++)
            {
                int panel = x / N;
                // Pixel centres map to -1..1 within their panel, with sy pointing up. On a
                // 128-pixel panel, column 0 gives sx = -0.992 and row 0 gives sy = 0.992.
                float sx = (x - panel * N + 0.5f) * 2 / N - 1, sy = 1 - (y + 0.5f) * 2 / N;
                if (nearEdge(panel, sx, sy)) { skipped++; continue; }
                var want = expect(panel, sx, sy, out string region);
                if (want == null) { skipped++; continue; }
                // A region the expectation names that is not in the list is counted too, but only
                // listed regions can trigger the refusal.
                counts[region] = counts.GetValueOrDefault(region) + 1;
                int i = (y * w + x) * 4;
                int dev = 0;
                // The deviation is the largest of the three channel differences; alpha is not
                // compared.
                for (int c = 0; c < 3; c++) dev = Math.Max(dev, Math.Abs(rgba[i + c] - want[c]));
                worst = Math.Max(worst, dev);
                if (dev > Tol)
                {
                    if (bad < 8)
                        Console.WriteLine($"  MISMATCH {name}/{region} px ({x},{y}): frame ({rgba[i]},{rgba[i + 1]},{rgba[i + 2]}) expected ({want[0]},{want[1]},{want[2]})");
                    bad++;
                }
            }
        Console.WriteLine($"selftest-gpu {name} {r.Driver} ZALMERA_DBG={dbg ?? "-"}: pixels checked per region " +
            string.Join(", ", counts.Select(kv => $"{kv.Key}={kv.Value}")) +
            $", skipped {skipped}; mismatches {bad}, max deviation {worst} (tolerance {Tol}) -> {png}");
        string missing = string.Join(",", counts.Where(kv => kv.Value == 0 && !mayBeEmpty(kv.Key)).Select(kv => kv.Key));
        if (missing.Length > 0)
        {
            Console.WriteLine("selftest-gpu REFUSED: " + name + ": regions not checked " + missing);
            return 3;
        }
        return bad == 0 ? 0 : 1;
    }

    /// <summary>
    /// Reports whether (nx,ny) lies within the margin of a rectangle edge, over that edge's length
    /// plus the margin. With mid set, the two centre lines count too, which is where 2x2 textures
    /// switch texel. NaN stands for "no centre line": the distance to NaN is NaN, and comparing it
    /// with m is false.
    /// </summary>
    static bool NearRect(float[] rc, bool mid, float nx, float ny)
    {
        float m = MarginPx * 2f / N;
        foreach (float x in new[] { rc[0], rc[1], mid ? (rc[0] + rc[1]) / 2 : float.NaN })
            if (Math.Abs(nx - x) < m && ny > rc[2] - m && ny < rc[3] + m) return true;
        foreach (float y in new[] { rc[2], rc[3], mid ? (rc[2] + rc[3]) / 2 : float.NaN })
            if (Math.Abs(ny - y) < m && nx > rc[0] - m && nx < rc[1] + m) return true;
        return false;
    }

    /// <summary>
    /// Strict inside test, so points exactly on an edge count as outside. Those points fall inside
    /// the margin that NearRect skips.
    /// </summary>
    static bool In(float[] rc, float nx, float ny) => nx > rc[0] && nx < rc[1] && ny > rc[2] && ny < rc[3];

    /// <summary>
    /// Returns the quarter of the rectangle that holds the point: +1 for the right half and +2 for
    /// the lower half, matching Tex2x2's texel order.
    /// </summary>
    static int Quarter(float[] rc, float nx, float ny) =>
        (nx > (rc[0] + rc[1]) / 2 ? 1 : 0) + (ny < (rc[2] + rc[3]) / 2 ? 2 : 0);

    static int[] Rgb(byte[] c) => new int[] { c[0], c[1], c[2] };

    /// <summary>
    /// Converts 0..1 to a byte with clamping and Math.Round's default ties-to-even. For example,
    /// 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    static int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);

    /// <summary>
    /// Expected lightmapped colour: texel times light divided by 63.75, clamped to 255. For T1[3] =
    /// (255,20,30) under LA = (63,32,160) this gives 252, 10 and 75.
    /// </summary>
    static int[] Lit(byte[] t, byte[] l)
    {
        var c = new int[3];
        for (int i = 0; i < 3; i++) c[i] = (int)Math.Round(Math.Min(255.0, t[i] * l[i] / 63.75));
        return c;
    }

    /// <summary>
    /// Expected colour under the "lm" debug mode: the lightmap doubled and clamped, so LA becomes
    /// (126,64,255).
    /// </summary>
    static int[] Lm2(byte[] l) =>
        new[] { Math.Min(255, l[0] * 2), Math.Min(255, l[1] * 2), Math.Min(255, l[2] * 2) };

    /// <summary>
    /// Runs scene 1 and, without ZALMERA_DBG, every further scene, each writing a PNG named from
    /// png with its own suffix, then prints the verdict. Returns 0 for pass, 1 for fail, 2 for no
    /// GPU and 3 for refused.
    /// </summary>
    public static int Run(string png)
    {
        string dbg = Environment.GetEnvironmentVariable("ZALMERA_DBG");
        // An empty ZALMERA_DBG counts as unset.
        if (dbg == "") dbg = null;
        int st = Scene1(png, dbg);
        // Scene 1 returns 2 when no renderer could be created, and the other scenes are then not
        // tried.
        if (st == 2) return st;
        // With ZALMERA_DBG set, only scene 1's comparison runs.
        if (dbg == null)
        {
            // The extra files share the name with a trailing .png removed, so "out.png" gives
            // "out.mirror.png".
            string stem = png.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? png[..^4] : png;
            st = Worst(st, SceneMirror(stem + ".mirror.png", false));
            st = Worst(st, SceneMirror(stem + ".mirror-mover.png", true));
            st = Worst(st, SceneWarp(stem + ".warp.png"));
            st = Worst(st, SceneSky(stem + ".sky.png"));
            st = Worst(st, SceneSkyChild(stem + ".sky-child.png"));
            st = Worst(st, SceneActorFx(stem + ".actorfx.png"));
            st = Worst(st, SceneOrder(stem + ".order.png"));
            st = Worst(st, SceneSampler(stem));
            st = Worst(st, SceneCull(stem + ".cull.png"));
            st = Worst(st, SceneUploads(stem + ".uploads.png"));
        }
        // Status 2 or 3 is named before pass or fail, matching the precedence of Worst.
        string verdict = st == 2 ? "NO GPU" : st == 3 ? "REFUSED" : st == 0 ? "PASS" : "FAIL";
        Console.WriteLine("selftest-gpu " + verdict);
        return st;
    }

    /// <summary>
    /// Combines two results: 2 outranks everything, then 3, then the larger of 0 and 1.
    /// </summary>
    static int Worst(int a, int b) => a == 2 || b == 2 ? 2 :
        a == 3 || b == 3 ? 3 : Math.Max(a, b);

    /// <summary>
    /// Renders three panels in one 384 by 128 frame: world quads in panel 0, the Actors table in
    /// panel 1, and in panel 2 a fogged quad plus a quad whose texture offset changes after Load.
    /// ExpectWorld, ExpectActor and ExpectPanel2 give each pixel's expectation and also follow the
    /// ZALMERA_DBG mode passed as dbg.
    /// </summary>
    static int Scene1(string png, string dbg)
    {
        var s = new Scene(3);
        // A is lightmapped with LA through (0.25,0.25). Below it, C is unlit, B is masked and lit
        // by LB through (0.75,0.25), D is the mip quad repeated MipRepeat times, and G is the
        // background at depth 200.
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true }, 0, RA, 100f, 1f,
            0.25f, 0.25f, 0f, 0f, new[] { (2, 2, Tex2x2(T1)) });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 0, RC, 100f, 1f,
            0f, 0f, 0f, 0f, new[] { (2, 2, Tex2x2(T3)) });
        s.World(new Batch { Blend = Blend.Masked, NoSmooth = true, AlphaTest = RenderRules.AlphaTest(2) }, 0, RB, 100f,
            1f, 0.75f, 0.25f, 0f, 0f, new[] { (2, 2, Tex2x2(T2)) });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 0, RD, 100f, MipRepeat, 0f, 0f, 0f,
            0f, new[] { (4, 4, Fill(4, 4, M0)), (2, 2, Fill(2, 2, M1)) });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 0, RG, 200f, 1f,
            0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, G)) });
        // H uses the same lightmap coordinate as A and also points (u3,v3) at the fog block.
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true }, 2, RH, 100f, 1f,
            0.25f, 0.25f, 0.75f, 0.25f, new[] { (2, 2, Tex2x2(T1)) });
        // U is kept by index. After Load, SetUvOffset shifts its u by 0.5, which is half of the
        // 2x2 texture, so ExpectPanel2 expects the horizontally neighbouring texel.
        int away = s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 2, RU, 100f, 1f,
            0f, 0f, 0f, 0f, new[] { (2, 2, Tex2x2(T3)) });
        foreach (var e in Actors) s.Actor(e.Name, 1, e.Rect, e.Unlit, e.Tex, e.Light);
        // Only the fog atlas's top-right block holds a colour, Fog, and H's (u3,v3) = (0.75,0.25)
        // is the coordinate that reaches it.
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(new byte[4], Fog, new byte[4]), null);
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        r.SetUvOffset(away, 0.5f, 0);
        // HudReady is only reported here; the HUD result is applied at the end.
        bool hud = r.HudReady();
        Console.WriteLine("selftest-gpu hud: pipeline from blob " + (hud ? "created" : "NOT created"));

        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        Png.Write(png, r.Width, r.Height, rgba);

        // "B-cut" may be empty only under ZALMERA_DBG, where no texel is cut.
        var st = Compare("scene1", r, 3, rgba, (int panel, float sx, float sy, out string region) =>
        {
            switch (panel)
            {
                case 1: return ExpectActor(sx, sy, dbg, out region);
                case 0: return ExpectWorld(sx, sy, dbg, out region);
                default: return ExpectPanel2(sx, sy, dbg, out region);
            }
        }, (panel, sx, sy) => panel switch
        {
            0 => NearRect(RA, true, sx, sy) || NearRect(RB, true, sx, sy) || NearRect(RC, true, sx, sy) ||
                 NearRect(RD, false, sx, sy) || NearRect(RG, false, sx, sy),
            1 => Actors.Any(a => NearRect(a.Rect, false, sx, sy)),
            _ => NearRect(RH, true, sx, sy) || NearRect(RU, true, sx, sy),
        }, new[] { "A", "B-keep", "B-cut", "C", "D", "G", "E1", "E2", "F1", "F2", "H", "U", "clear" },
        k => k == "B-cut" && dbg != null, png, dbg);

        // These three checks run only without ZALMERA_DBG.
        if (dbg == null) st = Worst(st, SceneGamma(r, rgba, png));
        if (dbg == null) st = Worst(st, SceneHudSampling(r, png));
        if (dbg == null) st = Worst(st, StrictLm(rgba));
        // A missing HUD pipeline lowers a pass to 1, while 2 and 3 still take precedence through
        // Worst.
        return hud ? st : Worst(st, 1);
    }

    /// <summary>
    /// Checks one pixel with no tolerance: the red channel at the centre of A's bottom-right texel,
    /// in panel 0 of the three-panel frame. That centre is x = -0.3, y = 0.3, which is pixel
    /// (44,44), where T1[3] under LA gives red 252.
    /// </summary>
    static int StrictLm(byte[] rgba)
    {
        // Centre of panel A's lower-right texel.
        float midUR = ((RA[0] + RA[1]) / 2 + RA[1]) / 2;
        float midV = (RA[2] + (RA[2] + RA[3]) / 2) / 2;
        int px = (int)((midUR + 1) * N / 2), py = (int)((1 - midV) * N / 2);
        int expect = Lit(T1[3], LA)[0];
        // Rows are 3*N pixels wide because scene 1 has three panels; panel 0 needs no column
        // offset.
        int got = rgba[(py * 3 * N + px) * 4];
        Console.WriteLine($"selftest-gpu lm-strict: px ({px},{py}) R frame {got} expected {expect} (t·l/63.75, tolerance 0)");
        return got == expect ? 0 : 1;
    }

    /// <summary>
    /// Renders scene 1 again with the gamma exponent the HUD screen effects give for 0.7, then
    /// restores exponent 1. Checks every colour channel of the new frame against a CPU model of the
    /// ramp applied to the plain frame. If no channel moves by more than Tol under the ramp, the
    /// frame cannot tell the ramp from none, so the result is 3.
    /// </summary>
    static int SceneGamma(Renderer r, byte[] plain, string png)
    {
        float ramp = HPEngine.Hud.ScreenEffects.GammaExponent(0.7f);
        r.GammaExponent = ramp;
        r.RenderOffscreen(new Camera { Fov = 90f }, out var gamma, download: true);
        r.GammaExponent = 1f;
        string stem = png.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? png[..^4] : png;
        Png.Write(stem + ".gamma.png", r.Width, r.Height, gamma);
        // Fixed exponent of the expectation; ramp itself is only handed to the renderer.
        double exponent = 0.5714285714285714;
        int worst = 0, bad = 0, differ = 0;
        for (int i = 0; i < plain.Length; i += 4)
            for (int c = 0; c < 3; c++)
            {
                double linear = Math.Pow(plain[i + c] * (double)(1f / 255f), exponent);
                // Models a 16-bit intermediate: the curve value is scaled to 65535 and rounded
                // ties-to-even in single precision, then brought back to 0..255. For a plain value
                // of 128: 128/255 = 0.50196, raised to 0.5714 is 0.6745, and the result is 172.
                int one = (int)Math.Round((int)MathF.Round((float)(linear * 65535.0), MidpointRounding.ToEven) / 65535.0 * 255.0);
                int dev = Math.Abs(gamma[i + c] - one);
                if (Math.Abs(one - plain[i + c]) > Tol) differ++;
                worst = Math.Max(worst, dev);
                if (dev > Tol) { if (bad++ < 8) Console.WriteLine($"  MISMATCH gamma px {i / 4}: frame {gamma[i + c]} expected {one} (without gamma {plain[i + c]})"); }
            }
        Console.WriteLine($"selftest-gpu gamma B={0.7f}: channels {plain.Length / 4 * 3}, distinguishable by gamma {differ}, mismatches {bad}, max deviation {worst} (tolerance {Tol})");
        if (differ == 0) { Console.WriteLine("selftest-gpu REFUSED: gamma: the scene does not distinguish the ramp"); return 3; }
        return bad == 0 ? 0 : 1;
    }

    /// <summary>
    /// Loads a 2x1 texture, black then white, and draws it as two HUD quads 32 pixels wide and 16
    /// tall. The first, at x 0..32, is checked for bilinear filtering and the second, at x 64..96,
    /// for nearest, both on row 8 over columns 8..23. The HUD is cleared again after rendering.
    /// Returns 3 if no column separates the two filters, otherwise 0 or 1 by mismatches.
    /// </summary>
    static int SceneHudSampling(Renderer r, string png)
    {
        // A black-and-white 2x1, so bilinear and nearest differ by construction.
        r.LoadSyntheticHud("selftest.hud2x1", 2, 1, new byte[] { 0, 0, 0, 255, 255, 255, 255, 255 });
        r.SetHud(new[]
        {
            new HPEngine.Hud.HudQuad(0, 0, 32, 16, 0, 0, 1, 1, 1, 1, 1, 1,
                HPEngine.Hud.HudBlend.Opaque, false, "selftest.hud2x1", HPEngine.Hud.HudQuadSource.Tile, -1, true),
            new HPEngine.Hud.HudQuad(64, 0, 96, 16, 0, 0, 1, 1, 1, 1, 1, 1,
                HPEngine.Hud.HudBlend.Opaque, false, "selftest.hud2x1", HPEngine.Hud.HudQuadSource.Tile, -1, false),
        });
        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        r.SetHud(Array.Empty<HPEngine.Hud.HudQuad>());
        string stem = png.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? png[..^4] : png;
        Png.Write(stem + ".hud.png", r.Width, r.Height, rgba);
        const int row = 8;
        int bad = 0, differ = 0;
        for (int col = 8; col < 24; col++)
        {
            double u = (col + 0.5) / 32.0;                       // the verts' UCoord
            // Bilinear filtering across two texels centred at u = 0.25 and 0.75 gives clamp(2u -
            // 0.5). Column 15 has u = 0.484, which gives 0.469 and so 120, while nearest gives 0.
            int expect = (int)Math.Round(255 * Math.Clamp(2 * u - 0.5, 0, 1));
            int near = u < 0.5 ? 0 : 255;
            int got = rgba[(row * r.Width + col) * 4];
            int nearest = rgba[(row * r.Width + 64 + col) * 4];
            // Counts the columns where bilinear falls between black and white and so differs from
            // nearest.
            if (expect is not (0 or 255) && expect != near) differ++;
            if (Math.Abs(got - expect) > Tol)
                { if (bad++ < 8) Console.WriteLine($"  MISMATCH hud smooth col {col}: frame {got} expected {expect}"); }
            if (nearest != near)
                { if (bad++ < 8) Console.WriteLine($"  MISMATCH hud nearest col {col}: frame {nearest} expected {near}"); }
        }
        Console.WriteLine($"selftest-gpu hud sampling: columns 16, bilinear distinguishable from nearest {differ}, mismatches {bad} (tolerance {Tol})");
        if (differ == 0) { Console.WriteLine("selftest-gpu REFUSED: hud sampling: the scene does not distinguish bilinear from nearest"); return 3; }
        return bad == 0 ? 0 : 1;
    }

    /// <summary>Panel 0: the world quads.</summary>
    static int[] ExpectWorld(float sx, float sy, string? dbg, out string? region)
    {
        // gouraud marks the unlit quads, whose expected colour is the raw texel; the lit quads
        // carry their lightmap in lm.
        byte[] t = null; byte[] lm = null; bool gouraud = false;
        region = "clear";
        // A, C and D do not overlap, so at most one of them applies; B and G are tested after
        // them.
        if (In(RA, sx, sy)) { region = "A"; t = T1[Quarter(RA, sx, sy)]; lm = LA; }
        else if (In(RC, sx, sy)) { region = "C"; t = T3[Quarter(RC, sx, sy)]; gouraud = true; }
        else if (In(RD, sx, sy)) { region = "D"; t = M0; gouraud = true; }
        if (In(RB, sx, sy))
        {
            var c = T2[Quarter(RB, sx, sy)];
            // Alpha below 128 is cut. Of T2's alphas 255, 129, 127 and 0, the last two quarters
            // become holes. Under ZALMERA_DBG nothing is cut, which is why "B-cut" may stay empty
            // then.
            bool hole = dbg == null && c[3] < N;
            region = hole ? "B-cut" : "B-keep";
            if (!hole) { t = c; lm = LB; }
        }
        // G shows only where no quad above supplied a texel, which includes B's holes. There the
        // region keeps the name B-cut while the colour is G.
        if (t == null && In(RG, sx, sy)) { if (region == "clear") region = "G"; t = G; gouraud = true; }
        // Outside every quad the panel stays at the clear colour, black.
        if (t == null) return new[] { 0, 0, 0 };

        // Under "red" the expectation is flat red, under "tex" the raw texel, and under "lm" the
        // doubled lightmap, with LA standing in for unlit quads. Any other value, or none, expects
        // the normal result.
        return dbg switch
        {
            "red" => new[] { 255, 0, 0 },
            "tex" => Rgb(t),
            "lm" => Lm2(gouraud ? LA : lm),
            _ => gouraud ? Rgb(t) : Lit(t, lm),
        };
    }

    /// <summary>Every actor in the scene.</summary>
    static int[] ExpectActor(float sx, float sy, string? dbg, out string? region)
    {
        // Actor rectangles do not overlap, so the first match is the only one.
        region = "clear";
        foreach (var e in Actors)
            if (In(e.Rect, sx, sy))
            {
                region = e.Name;
                if (dbg == "red") return new[] { 255, 0, 0 };
                var c = new int[3];
                // Texel times light, clamped. E1 gives 200/255*1.5, clamped to 255, then 100*0.5 =
                // 50 and 50*2 = 100. Unlit actors also get their light factors here, so F2 expects
                // (64,80,64).
                for (int i = 0; i < 3; i++) { double texc = e.Tex[i] / 255.0; c[i] = Byte(texc * e.Light[i]); }
                return c;
            }
        return new[] { 0, 0, 0 };
    }

    /// <summary>Panel 2's two quads.</summary>
    static int[] ExpectPanel2(float sx, float sy, string? dbg, out string? region)
    {
        region = "clear";
        if (In(RH, sx, sy))
        {
            region = "H";
            var t = T1[Quarter(RH, sx, sy)];
            if (dbg == "red") return new[] { 255, 0, 0 };
            if (dbg == "tex") return Rgb(t);
            if (dbg == "lm") return Lm2(LA);
            var c = new int[3];
            for (int i = 0; i < 3; i++)
                c[i] = Byte((Math.Min(1.0, t[i] / 255.0 * LA[i] / 63.75) * (1 - Fog[3] / 255.0)) + Fog[i] / 255.0);
            return c;
        }
        if (In(RU, sx, sy))
        {
            region = "U";
            int q = Quarter(RU, sx, sy);
            // q ^ 1 swaps left and right within a row, because the 0.5 u offset moves each texel
            // by one column of the 2x2 texture.
            return dbg switch { "red" => new[] { 255, 0, 0 }, "tex" => Rgb(T3[q]),
                "lm" => Lm2(LA), _ => Rgb(T3[q ^ 1]) };
        }
        return new[] { 0, 0, 0 };
    }

    /// <summary>
    /// Places a mirror at depth 300 and a T3 quad at depth -100, behind the camera, so that only
    /// its reflection can appear in the mirror. With mover set, the mirror is an actor instead of a
    /// world draw, and the renderer gets no mirrors list. The frame must show T3 in RQ and black on
    /// the rest of the mirror and outside it. The renderer must also report exactly one mirror
    /// pass, otherwise the result is 3.
    /// </summary>
    static int SceneMirror(string png, bool mover)
    {
        var s = new Scene(1);
        if (!mover)
        {
            // the floor: an ordinary polygon whose plane is the mirror plane
            s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true, MirrorPlane = 0 }, 0, RMirror,
                300f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, G)) });
        }
        else
        {
            // the same mirror, drawn as a mover
            s.ActorTex["selftest/mirror"] = (1, 1, Fill(1, 1, G));
            var a = new ActorDraw { Texture = "selftest/mirror", WorldMode = 0, Unlit = true, MoverAtlas = true,
                NoSmooth = true, FrameView = -1,
                Group = RenderRules.SurfaceGroup(0x08000000, true),
                MirrorPlane = 0, PolyFlags = 0x08000000 };
            var v = new List<Vertex>(); var idx = new List<uint>();
            s.Quad(v, idx, 0, RMirror, 300f, 1f, 0, 0, 0, 0, null, out _, out _);
            a.Vertices.AddRange(v); a.Indices.AddRange(idx);
            s.Actors.Add(a);
        }
        // Reflecting depth -100 across the plane at 300 gives 700. With proj 700 the reflected
        // vertices project onto RQ.
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 0, RQ, -100f, 1f,
            0f, 0f, 0f, 0f, new[] { (2, 2, Tex2x2(T3)) }, 700f);
        // ZC sits behind the mirror at the same spot, and RQ still expects T3 there, so ZC must
        // not show through.
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 0, RQ, 500f, 1f,
            0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, ZC)) });
        var mirrors = new List<(UEVector p, UEVector n)> { (new UEVector(300, 0, 0), new UEVector(-1, 0, 0)) };
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(new byte[4], new byte[4], new byte[4]),
            mover ? null : mirrors);
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        var reflect = Affine.Reflect(new UEVector(-1, 0, 0), 300f);
        var brush = default(BrushCoords);
        r.SetViews(new[] { new ViewFrame(-1, 2, 1, ref reflect,
            new UEVector(-1, 0, 0), 300f, true,
            new[] { new ViewSource(mover ? -1 : 0, mover ? 1 : 0, 0) }, ref brush, 0) }, _ => 0);
        // Draw indices depend on the mode. As a world draw the mirror is draw 0 and RQ and ZC are
        // draws 1 and 2; as a mover, RQ and ZC are draws 0 and 1.
        int[] drawn = mover ? new[] { 0, 1 } : new[] { 1, 2 };
        int[] cut = mover ? new[] { 0, 1 } : new[] { 0, 1, 2 };
        r.SetDrawn(new[] { new DrawnWorld(cut, Array.Empty<ViewSource>(), Array.Empty<int>(), null, null),
            new DrawnWorld(drawn, Array.Empty<ViewSource>(), Array.Empty<int>(), null, null) }, null);
        string tag = mover ? "mirror-mover" : "mirror";
        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        Png.Write(png, r.Width, r.Height, rgba);
        int st = Compare(tag, r, 1, rgba, (int panel, float sx, float sy, out string region) =>
        {
            if (In(RQ, sx, sy)) { region = "mirror-Q"; return Rgb(T3[Quarter(RQ, sx, sy)]); }
            region = In(RMirror, sx, sy) ? "mirror-empty" : "clear";
            return new[] { 0, 0, 0 };
        }, (panel, sx, sy) => NearRect(RMirror, false, sx, sy) || NearRect(RQ, true, sx, sy),
        new[] { "mirror-Q", "mirror-empty", "clear" }, _ => false, png);
        // Checked after the pixel comparison, so a refusal here overrides the pixel result.
        if (r.MirrorPasses != 1)
        {
            Console.WriteLine($"selftest-gpu REFUSED: {tag}: mirror passes {r.MirrorPasses}, expected 1");
            return 3;
        }
        return st;
    }

    /// <summary>
    /// The warp chain: a warp portal next to its destination zone.
    /// </summary>
    static int SceneWarp(string png)
    {
        // Builds a warp portal at depth 300 whose destination content sits 5000 units to the side:
        // T3 at depth 500 and WN at depth 200. The view's affine moves it back by -5000. The frame
        // must show T3 in RQ and nothing of ZC or WN, and the renderer must count one portal pass.
        var s = new Scene(1);
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true, WarpPortal = 0,
            Group = 0 }, 0, RMirror, 300f, 1f, 0f, 0f, 0f, 0f,
            new[] { (1, 1, Fill(1, 1, G)) });
        var portal = new WarpPortal { Surf = 1, Zone0 = 1, Zone1 = 2,
            PolyFlags = 0x04000129,
            Normal = new UEVector(-1, 0, 0), Dist = -300f };
        // Adds a world quad, then moves its four new vertices 5000 along Y, out of the direct
        // view.
        void Shifted(Batch b, float k, byte[][] tex)
        {
            s.World(b, 0, RQ, k, 1f, 0f, 0f, 0f, 0f, new[] { (2, 2, Tex2x2(tex)) });
            for (int i = s.V.Count - 4; i < s.V.Count; i++)
            {
                var q = s.V[i]; q.Y += 5000f; s.V[i] = q;
            }
        }
        Shifted(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 500f, T3);
        // WN lies nearer than the portal plane at 300, and RQ still expects T3, so WN must not
        // show.
        Shifted(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 200f, new[] { WN, WN, WN, WN });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true },
            0, RQ, 500f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, ZC)) });
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(new byte[4], new byte[4], new byte[4]), null, new List<WarpPortal> { portal });
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        // A translation of -5000 along Y, which undoes the shift applied by Shifted.
        var shift = new Affine { M00 = 1, M11 = 1, M22 = 1, M13 = -5000f };
        var brush = default(BrushCoords);
        r.SetViews(new[] { new ViewFrame(-1, 3, 1, ref shift,
            new UEVector(1, 0, 0), -300f, false, new[] { new ViewSource(1, 0, 0) }, ref brush, 0) }, _ => -1);
        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        Png.Write(png, r.Width, r.Height, rgba);
        int st = Compare("warp", r, 1, rgba, (int panel, float sx, float sy, out string region) =>
        {
            if (In(RQ, sx, sy)) { region = "warp-W"; return Rgb(T3[Quarter(RQ, sx, sy)]); }
            region = In(RMirror, sx, sy) ? "warp-empty" : "clear";
            return new[] { 0, 0, 0 };
        }, (panel, sx, sy) => NearRect(RMirror, false, sx, sy) || NearRect(RQ, true, sx, sy),
        new[] { "warp-W", "warp-empty", "clear" }, _ => false, png);
        if (r.WarpPasses != 1)
        {
            Console.WriteLine($"selftest-gpu REFUSED: warp: portal passes {r.WarpPasses}, expected 1");
            return 3;
        }
        return st;
    }

    /// <summary>
    /// The sky precedence: a backdrop polygon shows the sky colour, and an
    /// ordinary wall stays in front of the sky.
    /// </summary>
    static int SceneSky(string png)
    {
        // Draw 0 is a sky quad covering the panel at depth 400, draw 1 a backdrop quad in RQ, and
        // draw 2 a wall along the bottom. The drawn lists put the backdrop alongside the wall and
        // the sky quad in a separate entry. The frame must show the sky colour only through the
        // backdrop, the wall as itself and black elsewhere, and SkyDrawn must be set.
        var s = new Scene(1);
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 0, RSky,
            400f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, SK)) });
        // The backdrop's own colour G never appears in the expectation, where RQ shows SK instead.
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true, Backdrop = true },
            0, RQ, 100f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, G)) });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 0, RWall,
            100f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, WL)) });
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(new byte[4], new byte[4], new byte[4]), null);
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        var identity = Affine.Identity;
        var brush = default(BrushCoords);
        r.SetViews(new[] { new ViewFrame(-1, 1, 1, ref identity, default, 0, false,
            new[] { new ViewSource(0, 0, 0) }, ref brush, 0) }, _ => -1);
        r.SetDrawn(new[] { new DrawnWorld(new[] { 2 }, Array.Empty<ViewSource>(), new[] { 1 }, null, null),
            new DrawnWorld(new[] { 0 }, Array.Empty<ViewSource>(), Array.Empty<int>(), null, null) }, null);
        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        Png.Write(png, r.Width, r.Height, rgba);
        int st = Compare("sky", r, 1, rgba, (int panel, float sx, float sy, out string region) =>
        {
            if (In(RQ, sx, sy)) { region = "sky-window"; return Rgb(SK); }
            if (In(RWall, sx, sy)) { region = "wall"; return Rgb(WL); }
            region = "clear";
            return new[] { 0, 0, 0 };
        }, (panel, sx, sy) => NearRect(RQ, false, sx, sy) || NearRect(RWall, false, sx, sy),
        new[] { "sky-window", "wall", "clear" }, _ => false, png);
        if (!r.SkyDrawn)
        {
            Console.WriteLine("selftest-gpu REFUSED: sky: the sky pass did not execute");
            return 3;
        }
        return st;
    }

    /// <summary>
    /// The sky seen through a portal's view: the sky is drawn once, inside
    /// the portal view.
    /// </summary>
    static int SceneSkyChild(string png)
    {
        // A portal view whose destination holds a backdrop quad shifted 5000 along Y, plus a child
        // view with the identity transform that holds the sky quad. The backdrop must show the
        // sky. One portal pass and one sky pass are both required: a wrong portal count returns 3,
        // and a wrong sky count returns 1.
        var s = new Scene(1);
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true, WarpPortal = 0,
            Group = 0 }, 0, RMirror, 300f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, G)) });
        var parent = new WarpPortal { Surf = 1, Zone0 = 1, Zone1 = 2,
            PolyFlags = 0x04000129,
            Normal = new UEVector(-1, 0, 0), Dist = -300f };
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true },
            0, RSky, 400f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, SK)) });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true, Backdrop = true },
            0, RQ, 500f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, G)) });
        // Shifts only the backdrop's four vertices, which were added last; the sky quad stays in
        // place.
        for (int i = s.V.Count - 4; i < s.V.Count; i++)
        {
            var q = s.V[i]; q.Y += 5000f; s.V[i] = q;
        }
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(new byte[4], new byte[4], new byte[4]), null, new List<WarpPortal> { parent });
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        var shift = new Affine { M00 = 1, M11 = 1, M22 = 1, M13 = -5000f };
        var identity = Affine.Identity;
        var brush = default(BrushCoords);
        var brush2 = default(BrushCoords);
        r.SetViews(new[]
        {
            new ViewFrame(-1, 3, 1, ref shift, new UEVector(1, 0, 0), -300f, false,
                new[] { new ViewSource(1, 0, 0) }, ref brush, 0),
            new ViewFrame(0, 1, 2, ref identity, default, 0, false, new[] { new ViewSource(0, 0, 0) }, ref brush2, 0),
        }, _ => -1);
        r.SetDrawn(new[] { new DrawnWorld(new[] { 0 }, Array.Empty<ViewSource>(), Array.Empty<int>(), null, null),
            new DrawnWorld(Array.Empty<int>(), Array.Empty<ViewSource>(), new[] { 2 }, null, null),
            new DrawnWorld(new[] { 1 }, Array.Empty<ViewSource>(), Array.Empty<int>(), null, null) }, null);
        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        Png.Write(png, r.Width, r.Height, rgba);
        int st = Compare("sky-child", r, 1, rgba, (int panel, float sx, float sy, out string region) =>
        {
            if (In(RQ, sx, sy)) { region = "sky-window"; return Rgb(SK); }
            region = In(RMirror, sx, sy) ? "warp-empty" : "clear";
            return new[] { 0, 0, 0 };
        }, (panel, sx, sy) => NearRect(RMirror, false, sx, sy) || NearRect(RQ, false, sx, sy),
        new[] { "sky-window", "warp-empty", "clear" }, _ => false, png);
        if (r.WarpPasses != 1)
        {
            Console.WriteLine($"selftest-gpu REFUSED: sky-child: portal passes {r.WarpPasses}, expected 1");
            return 3;
        }
        if (r.SkyPasses != 1)
        {
            Console.WriteLine($"FAIL sky-child: sky passes {r.SkyPasses}, expected 1 (in the portal view)");
            return 1;
        }
        return st;
    }

    /// <summary>
    /// The translucent order: walls, modulated surfaces and actors of several
    /// blends, one family per panel, each checked against its expected blend.
    /// </summary>
    static int SceneOrder(string png)
    {
        // Four panels with one blend family each, checked by ExpectOrder. Panel 0 has a
        // translucent wall over an opaque actor, and panel 1 a translucent wall and two mover
        // actors over the background. Panel 2 has modulated and translucent layers with lightmap
        // and fog, and panel 3 a chain of actor and world layers at different depths.
        var s = new Scene(4);
        int blendedGroup = RenderRules.WorldGroup(4);
        var wx = new Batch { Blend = Blend.Translucent, NoSmooth = true, Unlit = true, Group = blendedGroup };
        s.World(wx, 0, RA, 100f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, OrdW)) });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 1, RFull, 200f, 1f,
            0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, OrdBg)) });
        s.World(new Batch { Blend = Blend.Translucent, NoSmooth = true, Unlit = true, Group = blendedGroup }, 1, RA, 100f, 1f,
            0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, OrdW)) });
        // A quad in front at depth 50 with its x edges swapped. It is left out of the drawn list
        // below, and the expectation shows background there.
        int away = s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 1,
            new[] { RD[1], RD[0], RD[2], RD[3] }, 50f, 1f, 0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, OrdA0)) });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 2, RFull, 200f, 1f, 0f, 0f, 0f, 0f,
            new[] { (1, 1, Fill(1, 1, OrdBg)) });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 3, RFull, 250f, 1f,
            0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, OrdBg)) });
        s.World(new Batch { Blend = Blend.Translucent, NoSmooth = true, Unlit = true, Group = blendedGroup }, 3, RA, 150f, 1f,
            0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, OrdW)) });
        // A zero texel under an alpha test on panel 3's RD. The expectation shows only background
        // in RD, so this quad must leave no trace.
        s.World(new Batch { Blend = Blend.Modulated, NoSmooth = true, Unlit = true, Group = blendedGroup,
            AlphaTest = RenderRules.AlphaTest(66) }, 3, RD, 150f, 1f,
            0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, new byte[4])) });
        // Lit by LA through (0.25,0.25). ExpectOrder's WM blends the lit colour, modulated, over
        // the background.
        s.World(new Batch { Blend = Blend.Modulated, NoSmooth = true, Group = blendedGroup }, 2, RD, 150f, 1f,
            0.25f, 0.25f, 0f, 0f, new[] { (1, 1, Fill(1, 1, OrdWm)) });
        // The same as WM but with the fog pass and (u3,v3) on the Fog block; the expectation fogs
        // the modulated result.
        s.World(new Batch { Blend = Blend.Modulated, NoSmooth = true, Group = blendedGroup,
            FogPass = true }, 2, RB, 150f, 1f,
            0.25f, 0.25f, 0.75f, 0.25f, new[] { (1, 1, Fill(1, 1, OrdWm)) });
        s.ActorTex["order/MM"] = (1, 1, Fill(1, 1, OrdMm));
        var am = new ActorDraw
        {
            Texture = "order/MM", WorldMode = 3, Lightmapped = true, MoverAtlas = true,
            NoSmooth = true, Group = blendedGroup
        };
        var vm = new List<Vertex>(); var im = new List<uint>();
        s.Quad(vm, im, 3, RB, 150f, 1f, 0.75f, 0.25f, 0f, 0f, null, out _, out _);
        am.Vertices.AddRange(vm); am.Indices.AddRange(im);
        s.Actors.Add(am);
        // Two mover actors overlap in RB on panel 1: MT at 120 in front, and MK at 180 behind and
        // masked, with its texture stored under the masked key. ExpectOrder blends MT
        // translucently over MK.
        foreach (var (name, mode, depth, masked) in new[] { ("order/MT", 2, 120f, false), ("order/MK", 1, 180f, true) })
        {
            s.ActorTex[masked ? Renderer.TexKey(name, Renderer.TexDraw.Masked) : name] =
                (1, 1, Fill(1, 1, masked ? OrdMk : OrdMt));
            var a = new ActorDraw { Texture = name, WorldMode = mode, Unlit = true,
                MoverAtlas = true, NoSmooth = true, AlphaTest = masked, Group = blendedGroup };
            var v = new List<Vertex>(); var idx = new List<uint>();
            s.Quad(v, idx, 1, RB, depth, 1f, 0f, 0f, 0f, 0f, null, out _, out _);
            a.Vertices.AddRange(v); a.Indices.AddRange(idx);
            s.Actors.Add(a);
        }
        // Adds an actor through ActorFx, then overrides its group with the one given.
        void Fx(string name, int panel, float[] rect, float depth, ActorBlend blend, byte[] tex, int group,
            float[] light = null)
        {
            s.ActorTex["order/" + name] = (1, 1, Fill(1, 1, tex));
            s.ActorFx("order/" + name, panel, rect, depth, blend, false, false, light ?? One3, new byte[3], 1f);
            s.Actors[^1].Group = group;
        }
        // T3 at depth 100 and M3 at depth 200 lie either side of the world wall at 150 on panel 3.
        // The expectation applies M3 first, then the wall, then T3.
        Fx("T3", 3, RA, 100f, ActorBlend.Translucent, OrdT, RenderRules.ActorGroup(true));
        Fx("S2", 2, RA, 100f, ActorBlend.Translucent, OrdS, RenderRules.ActorGroup(true));
        // DC is an actor placed in a world group. On panel 2 it lies behind S2 and modulates the
        // background first.
        Fx("DC", 2, RA, 150f, ActorBlend.Modulated, OrdDc, RenderRules.WorldGroup(0));
        Fx("M3", 3, RA, 200f, ActorBlend.Modulated, OrdM, RenderRules.ActorGroup(false), new[] { 0.5f, 0.5f, 0.5f });
        Fx("A0", 0, RFull, 150f, ActorBlend.Opaque, OrdA0, RenderRules.ActorGroup(false));
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(new byte[4], Fog, new byte[4]), null);
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        // Every draw except the one with the swapped edges.
        var away2 = Enumerable.Range(0, s.Draws.Count).Where(i => i != away).ToArray();
        r.SetDrawn(new[] { new DrawnWorld(away2, Array.Empty<ViewSource>(), Array.Empty<int>(), null, null) }, null);
        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        Png.Write(png, r.Width, r.Height, rgba);
        return Compare("order", r, 4, rgba, ExpectOrder,
            (panel, sx, sy) => NearRect(RA, false, sx, sy) || NearRect(RFull, false, sx, sy) ||
                (panel == 2 && (NearRect(RD, false, sx, sy) || NearRect(RB, false, sx, sy)) ||
                 ((panel == 1 || panel == 3) && NearRect(RB, false, sx, sy))),
            new[] { "W0", "A0", "W1", "bg", "S2", "M3T3", "WM", "WF", "MM", "MV" }, _ => false, png);
    }

    /// <summary>
    /// Translucent blend: source plus destination times one minus source, rounded to a byte step.
    /// OrdW over OrdA0 gives red 0.353 + 0.118*0.647 = 0.429, which is 109.
    /// </summary>
    static double[] Tr(byte[] c, double[] dst) =>
        Q(D(c).Select((x, k) => x + dst[k] * (1 - x)).ToArray());

    static double[] Mo(byte[] c, double[] dst) => Mo(D(c), dst);

    /// <summary>
    /// Modulated blend: twice source times destination, rounded to a byte step. OrdDc over OrdBg
    /// gives red 2*0.392*0.392 = 0.308, which is 78.
    /// </summary>
    static double[] Mo(double[] c, double[] dst) =>
        Q(c.Select((x, k) => 2 * x * dst[k]).ToArray());

    /// <summary>
    /// The lit colour as Lit computes it, but in 0..1 and unrounded.
    /// </summary>
    static double[] LitF(byte[] t, byte[] l) =>
        D(t).Select((x, k) => Math.Min(1, x * l[k] / 63.75)).ToArray();

    static int[] ExpectOrder(int panel, float sx, float sy, out string region)
    {
        // Rounds to bytes without a clamp; every value reaching it has passed through Q or D and
        // so lies within 0..1.
        static int[] B(double[] v) => v.Select(x => (int)Math.Round(x * 255)).ToArray();
        // Outside RFull every panel is clear black.
        if (!In(RFull, sx, sy)) { region = "clear"; return new[] { 0, 0, 0 }; }
        bool w0 = In(RA, sx, sy);
        switch (panel)
        {
            case 0:
                region = w0 ? "W0" : "A0";
                return B(w0 ? Tr(OrdW, D(OrdA0)) : D(OrdA0));
            case 1:
                // MV is MT blended translucently over MK.
                if (In(RB, sx, sy)) { region = "MV"; return B(Tr(OrdMt, D(OrdMk))); }
                region = w0 ? "W1" : "bg"; return B(w0 ? Tr(OrdW, D(OrdBg)) : D(OrdBg));
            case 2:
                if (In(RD, sx, sy)) { region = "WM"; return B(Mo(LitF(OrdWm, LA), D(OrdBg))); }
                // WF is the modulated result, fogged like H in scene 1.
                if (In(RB, sx, sy)) { region = "WF"; return B(Q(Mo(LitF(OrdWm, LA), D(OrdBg)).Select((x, k) => x * (1 - Fog[3] / 255.0) + Fog[k] / 255.0).ToArray())); }
                region = w0 ? "S2" : "bg";
                // DC modulates the background, and S2 then blends translucently over that.
                return B(w0 ? Tr(OrdS, Mo(OrdDc, D(OrdBg))) : D(OrdBg));
            default:
                // MM is lit by LB, picked by its (0.75,0.25) lightmap coordinate.
                if (In(RB, sx, sy)) { region = "MM"; return B(Mo(LitF(OrdMm, LB), D(OrdBg))); }
                region = w0 ? "M3T3" : "bg";
                return B(w0 ? Tr(OrdT, Tr(OrdW, Mo(OrdM, D(OrdBg)))) : D(OrdBg));
        }
    }

    /// <summary>The palette entry a paletted texture's single texel resolves to.</summary>
    static double[] P8Texel(string path, bool slotMasked)
    {
        // First throws when the path names no entry of P8s.
        var t = P8s.First(x => x.Path == path);
        // Index picks one of the two palette entries that SceneActorFx writes.
        var e = t.Index == 0 ? t.Entry0 : t.Entry1;
        // Entry 0 under a masked slot or a masked texture resolves to zero colour and zero alpha,
        // so an alpha-blended quad leaves its background unchanged.
        if (t.Index == 0 && (slotMasked || t.BMasked)) return new double[4];
        return new[] { e[0] / 255.0, e[1] / 255.0, e[2] / 255.0, e[3] / 255.0 };
    }

    /// <summary>
    /// Draws the same one-sided actor quad on two panels, with the winding reversed on panel 1, and
    /// computes on the CPU which of the two the facing rule keeps. If both come out the same, the
    /// scene cannot show culling and returns 3. Otherwise the kept quad must show G and the culled
    /// one the background.
    /// </summary>
    static int SceneCull(string png)
    {
        var s = new Scene(2);
        static (float, float, float) Eye(Vertex u) => (u.Y, -u.Z, u.X); // screen to eye
        var keep = new bool[2];
        foreach (int panel in new[] { 0, 1 })
        {
            s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, panel, RFull, 200f, 1f,
                0f, 0f, 0f, 0f, new[] { (1, 1, Fill(1, 1, Bg2)) });
            string tex = "selftest/cull" + panel;
            s.ActorTex[tex] = (1, 1, Fill(1, 1, G));
            var a = new ActorDraw { Texture = tex, Blend = ActorBlend.Opaque, Unlit = true, TwoSided = false };
            var v = new List<Vertex>(); var idx = new List<uint>();
            s.Quad(v, idx, panel, RA, 100f, 1f, 0f, 0f, 0f, 0f, new[] { 1f, 1, 1 }, out _, out _);
            if (panel == 1)   // reverse the winding on panel 1: same region, same colours
                for (int i = 0; i < idx.Count; i += 3) (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);
            a.Vertices.AddRange(v); a.Indices.AddRange(idx);
            s.Actors.Add(a);
            // the facing of the first triangle in eye space
            var (x0, y0, z0) = Eye(v[(int)idx[0]]);
            var (x1, y1, z1) = Eye(v[(int)idx[1]]);
            var (x2, y2, z2) = Eye(v[(int)idx[2]]);
            // Components of the cross product of edges v0-v1 and v2-v0 in eye space.
            float crossZ = (x0 - x1) * (y2 - y0) - (y0 - y1) * (x2 - x0);
            float crossY = (z0 - z1) * (x2 - x0) - (x0 - x1) * (z2 - z0);
            float crossX = (y0 - y1) * (z2 - z0) - (z0 - z1) * (y2 - y0);
            // The triangle is kept when the dot product of that normal with its first vertex is
            // negative.
            keep[panel] = (crossX * x0 + crossZ * z0 + crossY * y0) * 1f < 0.0f;
        }
        Console.WriteLine($"selftest-gpu cull: shipped rule keeps panel 0 {keep[0]}, panel 1 {keep[1]}");
        if (keep[0] == keep[1])
        {
            Console.WriteLine("selftest-gpu REFUSED: cull: the scene does not distinguish the facing");
            return 3;
        }
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(new byte[4], new byte[4], new byte[4]), null);
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        Png.Write(png, r.Width, r.Height, rgba);
        return Compare("cull", r, 2, rgba, (int panel, float sx, float sy, out string region) =>
        {
            if (In(RA, sx, sy)) { region = keep[panel] ? "cull-kept" : "cull-culled"; return Rgb(keep[panel] ? G : Bg2); }
            region = In(RFull, sx, sy) ? "bg" : "clear";
            return In(RFull, sx, sy) ? Rgb(Bg2) : new[] { 0, 0, 0 };
        }, (panel, sx, sy) => NearRect(RA, false, sx, sy) || NearRect(RFull, false, sx, sy),
        new[] { "cull-kept", "cull-culled", "bg", "clear" }, reg => reg == "clear", png);
    }

    /// <summary>
    /// Paletted texture uploads: one opaque and one masked actor, both drawn
    /// from a single palette entry.
    /// </summary>
    static int SceneUploads(string png)
    {
        // A background plus two actors whose textures are 1x1 paletted images of index 0, with
        // palette entry 0 set to UpC. The masked actor UN is expected to show the background, and
        // the opaque actor UP the palette colour.
        var s = new Scene(1);
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 0, RFull, 200f, 1f, 0f, 0f, 0f, 0f,
            new[] { (1, 1, Fill(1, 1, Bg2)) });
        foreach (var (name, rect, masked) in UpQuads)
        {
            string tex = "up/" + name;
            // A palette of 256 four-byte entries, of which only entry 0 is filled.
            var one = new byte[1024];
            UpC.CopyTo(one, 0);
            s.P8[tex] = new UETextureSource.TextureData
            {
                Path = tex, State = "EXPORTED", Width = 1, Height = 1, Masked = false, MipCount = 1,
                Palette = one, Levels = new[] { (1, 1, new byte[] { 0 }) }
            };
            var a = new ActorDraw { Texture = tex, WorldMode = masked ? 1 : 0, NoSmooth = true,
                AlphaTest = masked, Group = RenderRules.WorldGroup(0) };
            var v = new List<Vertex>(); var idx = new List<uint>();
            s.Quad(v, idx, 0, rect, 100f, 1f, 0, 0, 0, 0, null, out _, out _);
            a.Vertices.AddRange(v); a.Indices.AddRange(idx);
            s.Actors.Add(a);
        }
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(new byte[4], new byte[4], new byte[4]), null);
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        Png.Write(png, r.Width, r.Height, rgba);
        return Compare("uploads", r, 1, rgba, (int panel, float sx, float sy, out string region) =>
        {
            foreach (var (name, rect, masked) in UpQuads)
                if (In(rect, sx, sy)) { region = name; return Rgb(masked ? Bg2 : UpC); }
            if (In(RFull, sx, sy)) { region = "bg"; return Rgb(Bg2); }
            region = "clear";
            return new[] { 0, 0, 0 };
        }, (panel, sx, sy) => UpQuads.Any(q => NearRect(q.rect, false, sx, sy)) ||
                              NearRect(RFull, false, sx, sy),
        new[] { "UN", "UP", "bg", "clear" }, reg => reg == "clear", png);
    }

    /// <summary>
    /// Five panels of actors drawn through ActorFx, each with its own blend, light, fog and alpha;
    /// some textures are plain RGBA and others are paletted from P8s. Panels 2 and 4 have
    /// backgrounds, and panel 3 has an opaque actor OB behind its quads. ExpectFx recomputes every
    /// pixel with FxBlend.
    /// </summary>
    static int SceneActorFx(string png)
    {
        var s = new Scene(5);
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 2, RFull, 200f, 1f, 0f, 0f, 0f, 0f,
            new[] { (1, 1, Fill(1, 1, Bg2)) });
        s.World(new Batch { Blend = Blend.Opaque, NoSmooth = true, Unlit = true }, 4, RFull, 200f, 1f, 0f, 0f, 0f, 0f,
            new[] { (1, 1, Fill(1, 1, Bg4)) });
        foreach (var t in P8s)
        {
            var palette = new byte[1024];
            t.Entry0.CopyTo(palette, 0);
            t.Entry1.CopyTo(palette, 4);
            s.P8[t.Path] = new UETextureSource.TextureData
            {
                Path = t.Path, State = "EXPORTED", Width = 1, Height = 1, Masked = t.BMasked, MipCount = 1,
                Palette = palette, Levels = new[] { (1, 1, new byte[] { (byte)t.Index }) }
            };
        }
        foreach (var q in FxQuads)
        {
            string tex = q.P8 ?? "fx/" + q.Name;
            // Plain textures go under the key for the draw's masked or normal slot; paletted ones
            // are uploaded through s.P8.
            if (q.Tex != null)
                s.ActorTex[Renderer.TexKey(tex, q.Blend == ActorBlend.Masked ? Renderer.TexDraw.Masked : Renderer.TexDraw.Normal)] =
                    (1, 1, Fill(1, 1, q.Tex));
            s.ActorFx(tex, q.Panel, q.Rect, q.Depth, q.Blend, q.Unlit, q.OpacityMasked, q.Light, q.Fog, q.Alpha);
        }
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(new byte[4], new byte[4], new byte[4]), null);
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
        Png.Write(png, r.Width, r.Height, rgba);
        // ZT overlaps ZA and names no region of its own.
        var regions = FxQuads.Where(q => q.Name != "ZT").Select(q => q.Name)
            .Append("bg2").Append("bg4").Append("clear").ToArray();
        return Compare("actorfx", r, 5, rgba, ExpectFx,
            (panel, sx, sy) => FxQuads.Any(q => q.Panel == panel && NearRect(q.Rect, false, sx, sy)) ||
                ((panel == 2 || panel == 4) && NearRect(RFull, false, sx, sy)),
            regions, _ => false, png);
    }

    /// <summary>
    /// OB's texel, the same colour as OrdA0.
    /// </summary>
    static readonly byte[] OBc = { 30, 160, 90, 255 };
    static readonly float[] One3 = { 1, 1, 1 };

    /// <summary>
    /// A 1x1 paletted texture: Index selects Entry0 or Entry1, and BMasked sets the texture's
    /// masked flag.
    /// </summary>
    sealed record P8Tex(string Path, int Index, bool BMasked, byte[] Entry0, byte[] Entry1);
    static readonly P8Tex[] P8s =
    {
        new("p8/a", 1, false, new byte[] { 9, 9, 9, 255 }, new byte[] { 200, 40, 100, 255 }),
        new("p8/h", 1, false, new byte[] { 9, 9, 9, 255 }, new byte[] { 60, 200, 120, 128 }),
        new("p8/z", 0, false, new byte[] { 250, 220, 30, 255 }, new byte[] { 9, 9, 9, 255 }),
        new("p8/m", 0, true, new byte[] { 250, 220, 30, 255 }, new byte[] { 9, 9, 9, 255 }),
    };

    sealed record FxQuad(string Name, int Panel, float[] Rect, float Depth, ActorBlend Blend,
        bool Unlit, bool OpacityMasked, byte[] Tex, string P8, float[] Light, byte[] Fog, float Alpha);
    /// <summary>
    /// Each entry gives the panel, rectangle, depth, blend, unlit and opacity-mask flags, an RGBA
    /// texel or a P8s path, light, fog bytes and per-vertex alpha. K1 expects red 200 + 26 = 226
    /// and green 100*0.5 + 51 = 101 after light and fog.
    /// </summary>
    static readonly FxQuad[] FxQuads =
    {
        new("K1", 0, RA, 100, ActorBlend.Opaque, false, false, new byte[] { 200, 100, 50, 255 }, null,
            new float[] { 1, 0.5f, 0.25f },
            new byte[] { 26, 51, 77 }, 1),
        new("K2", 0, RB, 100, ActorBlend.Masked, false, false, new byte[] { 200, 90, 128, 255 }, null,
            new float[] { 1, 1, 0.5f },
            new byte[] { 102, 13, 153 }, 1),
        new("U1", 1, RA, 100, ActorBlend.Opaque, true, false, new byte[] { 200, 100, 50, 255 }, null,
            new float[] { 0.5f, 1.25f, 2 },
            new byte[] { 30, 60, 90 }, 1),
        new("U2", 1, RB, 100, ActorBlend.Opaque, true, false, new byte[] { 128, 64, 32, 255 }, null, One3,
            new byte[] { 20, 0, 240 }, 1),
        new("NT", 2, RA, 100, ActorBlend.Translucent, false, false, new byte[] { 60, 40, 20, 255 }, null, One3,
            new byte[] { 80, 80, 80 }, 1),
        new("NM", 2, RB, 100, ActorBlend.Modulated, false, false, new byte[] { 128, 100, 200, 255 }, null, One3,
            new byte[] { 50, 50, 50 }, 1),
        new("NA", 2, RC, 100, ActorBlend.AlphaBlend, false, false, null, "p8/a", One3, new byte[] { 90, 90, 90 }, 0.5f),
        new("O1", 3, RA, 100, ActorBlend.AlphaBlend, false, false, null, "p8/a", One3, new byte[3], 0.5f),
        new("O2", 3, RB, 100, ActorBlend.AlphaBlend, false, false, null, "p8/h", One3, new byte[3], 0.5f),
        new("O3", 3, RC, 100, ActorBlend.AlphaBlend, false, true, null, "p8/z", One3, new byte[3], 0.5f),
        new("O4", 3, RD, 100, ActorBlend.AlphaBlend, false, false, null, "p8/z", One3, new byte[3], 0.5f),
        new("O5", 4, RA, 100, ActorBlend.AlphaBlend, false, false, null, "p8/m", One3, new byte[3], 0.5f),
        new("ZA", 4, RB, 100, ActorBlend.AlphaBlend, false, false, null, "p8/a", One3, new byte[3], 0.5f),
        new("ZT", 4, RB, 150, ActorBlend.Translucent, false, false, new byte[] { 40, 80, 60, 255 }, null, One3,
            new byte[3], 1),
        new("OB", 3, RFull, 150, ActorBlend.Opaque, false, false, OBc, null, One3, new byte[3], 1),
    };

    /// <summary>
    /// Colour of palette entry 0 in SceneUploads.
    /// </summary>
    static readonly byte[] UpC = { 210, 60, 30, 255 };
    static readonly (string name, float[] rect, bool masked)[] UpQuads = { ("UN", RC, true), ("UP", RD, false) };

    /// <summary>A quad's source colour and its alpha.</summary>
    static (double[] s, double alpha) FxSource(FxQuad q)
    {
        // Paletted quads resolve through P8Texel and plain ones through their RGBA texel, all in
        // 0..1.
        var c = q.P8 != null ? P8Texel(q.P8, q.OpacityMasked)
            : new[] { q.Tex[0] / 255.0, q.Tex[1] / 255.0, q.Tex[2] / 255.0, q.Tex[3] / 255.0 };
        // Only opaque and masked draws add their fog colour; the blended ones ignore it.
        bool fogCapable = q.Blend == ActorBlend.Opaque || q.Blend == ActorBlend.Masked;
        var s = new double[3];
        for (int k = 0; k < 3; k++)
            {
                double fog = fogCapable ? q.Fog[k] / 255.0 : 0;
                s[k] = Math.Clamp(c[k] * q.Light[k] + fog, 0, 1);
            }
        // Only AlphaBlend uses alpha: the texel alpha times the vertex alpha, so p8/h's 128 at 0.5
        // gives about 0.25.
        double alpha = q.Blend == ActorBlend.AlphaBlend ? c[3] * q.Alpha : 1;
        return (s, alpha);
    }

    /// <summary>
    /// Blends one quad's source over dst with the formula of its blend, without rounding; callers
    /// round the result with Q.
    /// </summary>
    static double[] FxBlend(FxQuad q, double[] dst)
    {
        var (s, alpha) = FxSource(q);
        var o = new double[3];
        for (int k = 0; k < 3; k++)
            o[k] = q.Blend switch
            {
                ActorBlend.Translucent => s[k] + (dst[k] * (1 - s[k])),
                ActorBlend.Modulated => (s[k] * dst[k]) + (dst[k] * s[k]),
                ActorBlend.AlphaBlend => (s[k] * alpha) + (dst[k] * (1 - alpha)),
                _ => s[k],                                             // Masked == Opaque here
            };
        return o;
    }

    static double[] D(byte[] b) => new[] { b[0] / 255.0, b[1] / 255.0, b[2] / 255.0 };
    static double[] Q(double[] v) => v.Select(x => Byte(x) / 255.0).ToArray();

    static int[] ExpectFx(int panel, float sx, float sy, out string region)
    {
        // Starting colour per panel: Bg2 or Bg4 where a background is drawn, black on panels 0 and
        // 1, and on panel 3 OB's colour, computed below.
        double[] dst = panel switch { 2 => D(Bg2), 3 => null, 4 => D(Bg4), _ => new double[3] };
        region = panel == 2 ? "bg2" : panel == 4 ? "bg4" : "clear";
        if (panel == 3)   // OB alone
        {
            var o = FxQuads.First(q => q.Name == "OB");
            if (!In(o.Rect, sx, sy)) { region = "clear"; return new[] { 0, 0, 0 }; }
            dst = Q(FxBlend(o, new double[3])); region = "OB";
        }
        if (panel == 2 || panel == 4)
        {
            if (!In(RFull, sx, sy)) { region = "clear"; return new[] { 0, 0, 0 }; }
        }
        // Opaque and masked quads are applied before the others. OrderBy keeps the FxQuads order
        // within each group, so on panel 4 ZA is applied before ZT.
        var scene = FxQuads.Where(q => q.Panel == panel && q.Name != "OB" && In(q.Rect, sx, sy))
            .OrderBy(q => q.Blend == ActorBlend.Opaque || q.Blend == ActorBlend.Masked ? 0 : 1);
        foreach (var q in scene)
        {
            dst = Q(FxBlend(q, dst));
            if (q.Name != "ZT") region = q.Name;
        }
        // Converts the last rounded result to bytes.
        return dst.Select(x => (int)Math.Round(x * 255)).ToArray();
    }

    /// <summary>
    /// The mip selection of a repeated quad with the original and the enhanced
    /// sampler, and the two samplers' settings.
    /// </summary>
    static int SceneSampler(string stem)
    {
        // Renders the mip quad at anisotropy 0 with both samplers. Under the original sampler
        // every pixel must be M0's pure green within Tol; under the enhanced sampler both green
        // and blue must fall within 20..180. A second renderer with the default anisotropy of 16
        // then reports both samplers' settings. These must be linear mip with anisotropy 16 for
        // the enhanced sampler, and nearest mip without anisotropy for the original.
        var s = new Scene(1) { Anisotropy = 0 };
        s.World(new Batch { Blend = Blend.Opaque, Unlit = true }, 0, RD, 100f, MipRepeat, 0f, 0f, 0f, 0f,
            new[] { (4, 4, Fill(4, 4, M0)), (2, 2, Fill(2, 2, M1)) });
        var z = new byte[4];
        var r = s.Load(Atlas(LA, LB, LRest), Atlas(z, z, z), null);
        if (r == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        int st = 0;
        // The same renderer draws both modes; only EnhancedVisuals changes between them.
        foreach (bool en in new[] { false, true })
        {
            r.EnhancedVisuals = en;
            r.RenderOffscreen(new Camera { Fov = 90f }, out var rgba, download: true);
            string p = stem + (en ? ".sampler-enhanced.png" : ".sampler-original.png");
            Png.Write(p, r.Width, r.Height, rgba);
            int n = 0, bad = 0, rmin = 255, rmax = 0;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float sx = (x + 0.5f) * 2 / N - 1, sy = 1 - (y + 0.5f) * 2 / N;
                    if (!In(RD, sx, sy) || NearRect(RD, false, sx, sy)) continue;
                    int i = (y * N + x) * 4;
                    int b = rgba[i + 2];
                    n++;
                    rmin = Math.Min(rmin, b); rmax = Math.Max(rmax, b);
                    // The 20..180 band rejects either pure level, since M0 has blue 0 and M1 has
                    // green 0, and accepts a mix of the two.
                    bool ok = en ? b >= 20 && b <= 180 && rgba[i + 1] >= 20 && rgba[i + 1] <= 180
                        : Math.Abs(rgba[i + 1] - M0[1]) <= Tol && b <= Tol && rgba[i] <= Tol;
                    if (!ok)
                        if (bad++ < 4)
                            Console.WriteLine($"  MISMATCH sampler-{(en ? "enhanced" : "original")} px ({x},{y}): ({rgba[i]},{rgba[i + 1]},{rgba[i + 2]})");
                }
            Console.WriteLine($"selftest-gpu sampler-{(en ? "enhanced" : "original")} {r.Driver}: pixels {n}, B range {rmin}..{rmax}, mismatches {bad} -> {p}");
            // An empty count means the quad covered no checked pixel; the scene returns 3 at once
            // and skips the settings check.
            if (n == 0) { Console.WriteLine("selftest-gpu REFUSED: sampler: no pixels of the mip quad"); return 3; }
            if (bad > 0) st = 1;
        }
        // A fresh scene keeps the default Anisotropy of 16, which the settings check below
        // expects.
        var sd = new Scene(1);
        sd.World(new Batch { Blend = Blend.Opaque, Unlit = true }, 0, RD, 100f, MipRepeat, 0f, 0f, 0f, 0f,
            new[] { (4, 4, Fill(4, 4, M0)), (2, 2, Fill(2, 2, M1)) });
        var anisotropy = sd.Load(Atlas(LA, LB, LRest), Atlas(z, z, z), null);
        if (anisotropy == null) { Console.Error.WriteLine("GPU: " + SDL.SDL3.SDL_GetError()); return 2; }
        var sa = anisotropy.EnhancedSamplerInfo;
        var so = anisotropy.OriginalSamplerInfo;
        // Reads the sampler descriptions the renderer built, not pixels.
        bool aok = sa.mipmap_mode == SDL.SDL_GPUSamplerMipmapMode.SDL_GPU_SAMPLERMIPMAPMODE_LINEAR && (bool)sa.enable_anisotropy && sa.max_anisotropy == 16;
        bool oident = so.mipmap_mode == SDL.SDL_GPUSamplerMipmapMode.SDL_GPU_SAMPLERMIPMAPMODE_NEAREST && !(bool)so.enable_anisotropy;
        Console.WriteLine($"selftest-gpu sampler-anisotropy {anisotropy.Driver}: enhanced mip {sa.mipmap_mode} aniso {(bool)sa.enable_anisotropy}/{sa.max_anisotropy}, " +
            $"original mip {so.mipmap_mode} aniso {(bool)so.enable_anisotropy}/{so.max_anisotropy}; {(aok && oident ? "ok" : "MISMATCH")}");
        if (!aok || !oident) st = 1;
        return st;
    }
}
