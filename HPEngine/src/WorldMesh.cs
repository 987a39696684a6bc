/*
 * Turns the level's BSP nodes into shared vertex lists and draw batches, then picks per view which
 * index ranges to draw. Build walks every node, drops unusable or invisible ones, and sends
 * invisible portals touching a warp zone to their own per-portal batches. Every other node is
 * fanned into batches keyed by material, blend, flags, pan, mirror and pass, with texture UVs,
 * lightmap atlas UV2s and fog UV3s in lightmap texels that FogScene later rewrites. Each run of
 * indices is tagged with a slot in a 4 × NodeCount space. Select turns a DrawnWorld into a bool
 * mask over those slots, copies the marked runs, and clears the entries it set.
 */
using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine
{
    /// <summary>
    /// The playable level's BSP as GPU geometry, grouped for bind-once batches.
    /// Each node is a fan of its surface's polygon (or of its coplanar pieces).
    /// </summary>
    public sealed class WorldMesh
    {
        /// <summary>
        /// Bit values tested against a surface's PolyFlags, or against those ORed with the
        /// texture's flags.
        /// </summary>
        public const int PF_Invisible = 1;
        public const int PF_Masked = 2;
        public const int PF_Translucent = 4;
        public const int PF_Modulated = 64;
        public const int PF_FakeBackdrop = 128;
        public const int PF_TwoSided = 256;
        public const int PF_NoSmooth = 2048;
        public const int PF_Unlit = 4194304;
        public const int PF_Portal = 67108864;
        public const int PF_Mirrored = 134217728;

        /// <summary>
        /// Vertices, PointOfVertex and NodeOfVertex grow together, one entry per vertex, in both
        /// Build and AddWarpPortal, so an index into one is valid in the others.
        /// </summary>
        public readonly List<Vertex> Vertices = new();
        public readonly List<Batch> Batches = new();
        /// <summary>node -> BackSlot[n], the same node fanned from the back side;
        /// -1 for one-sided geometry.</summary>
        public int[] BackSlot = Array.Empty<int>();
        /// <summary>node -> whether its two sides lie in different zones.</summary>
        public bool[] SidesDiffer = Array.Empty<bool>();
        /// <summary>node -> flags of its reflagged second display; valid only where the
        /// fallback ran.</summary>
        public int[] ReflagFlags = Array.Empty<int>();

        /// <summary>per world vertex: the map's shared Points row, or -1 where none applies.</summary>
        public readonly List<int> PointOfVertex = new();
        /// <summary>per world vertex: the BSP node it came from; lets a
        /// view render only the surfaces it can see.</summary>
        public readonly List<int> NodeOfVertex = new();
        /// <summary>fogged surfaces, one per fog record, with their vertex ranges.</summary>
        public readonly List<FogSurf> FogSurfaces = new();
        /// <summary>
        /// Equal to g.Nodes.Length and used as the slot stride. Slots n are the front display,
        /// NodeCount+n the back, 2·NodeCount+n and 3·NodeCount+n the same two for the reflagged
        /// second display.
        /// </summary>
        public int NodeCount;
        /// <summary>per mirrored surface: a point on its plane and its normal.</summary>
        public readonly List<(UEVector Point, UEVector Normal)> MirrorPlanes = new();
        /// <summary>
        /// Surface index to MirrorPlanes index, so nodes that share a mirrored surface share one
        /// plane entry.
        /// </summary>
        public readonly Dictionary<int, int> MirrorPlaneOfSurf = new();
        /// <summary>one entry per skipped warp portal surface; each portal's runs
        /// live on the Batch whose WarpPortal is its index.</summary>
        public readonly List<WarpPortal> WarpPortals = new();
        /// <summary>surface index -> draw group of the surface.</summary>
        public int[] SurfGroup = Array.Empty<int>();
        /// <summary>
        /// Fog record to its FogSurf, so every piece under one record lands on one FogSurf and so
        /// on one atlas tile.
        /// </summary>
        private readonly Dictionary<int, FogSurf> _fogByRecord = new();
        /// <summary>
        /// Counters that Build only increments.
        /// </summary>
        public int SkippedSpecial, SkippedMirror, PortalsAsSurface, SkippedNoMetrics;
        public int Nodes, WarpVisiblePortals;
        /// <summary>
        /// Incremented by Select on every call, so these add up over all views.
        /// </summary>
        public int UnportedBackZone, UnknownReflag;

        /// <summary>
        /// A false result or a width or height of zero or less makes Build skip the node and count
        /// it in SkippedNoMetrics.
        /// </summary>
        public delegate bool TextureInfo(string material, out float width, out float height,
                                         out int texPolyFlags);
        /// <summary>
        /// Gives a lightmap's tile origin, in atlas texels, for a zone. On false the surface is
        /// batched as unlit instead.
        /// </summary>
        public delegate bool Placement(int lightMap, int zone, out int tileX, out int tileY);
        public delegate bool ZonePan(int zone, out float u, out float v);

        /// <summary>
        /// Requires every node's Surf, the surface's vector and point indices and, where a node's
        /// polygon is fanned as is, its VertPool rows to index g's arrays. Throws if an
        /// auto-panning surface's zone speed cannot be resolved.
        /// </summary>
        public static WorldMesh Build(StaticGeometry g, TextureInfo tex, Placement place,
            int atlasW, int atlasH, IReadOnlyDictionary<int, List<UEVector[]>>? coplanarPieces = null,
            ZonePan? zonePan = null, Func<int, int, int, int>? fogOf = null, string? defaultTexture = null,
            HashSet<int>? warpZones = null,
            string carrier = "bsp", bool backZones = false,
            IReadOnlyDictionary<int, List<UEVector[]>>? coplanarBackPieces = null,
            IReadOnlyDictionary<int, List<UEVector[]>>? coplanarNearBackPieces = null)
        {
            var mesh = new WorldMesh { SurfGroup = new int[g.Surfaces.Length],
                NodeCount = g.Nodes.Length,
                BackSlot = new int[g.Nodes.Length], ReflagFlags = new int[g.Nodes.Length] };
            // -1 marks a node whose one display serves both sides until a diverging back display
            // gives it a back slot.
            Array.Fill(mesh.BackSlot, -1);
            mesh.SidesDiffer = new bool[g.Nodes.Length];
            for (int n = 0; n < g.Nodes.Length; n++)
                mesh.SidesDiffer[n] = g.Nodes[n].Zone0 != g.Nodes[n].Zone1;
            // Any field that differs starts a new batch. The last fields sit in a nested tuple, so
            // later code reads noSmooth as key.Item4 and alphaTest as key.Item8.Item5.
            var byKey = new Dictionary<(string material, Blend blend, bool unlit, bool noSmooth,
                bool portalOrTwoSided, bool backdrop, int panFlags, (float su, float sv, int mirror,
                bool special, bool alphaTest, int pass)),
                Batch>();
            var coplanar = coplanarPieces ?? new Dictionary<int, List<UEVector[]>>();
            var coplanarBack = coplanarBackPieces ?? new Dictionary<int, List<UEVector[]>>();
            var coplanarNearBack = coplanarNearBackPieces ?? new Dictionary<int, List<UEVector[]>>();
            for (int n = 0; n < g.Nodes.Length; n++)
            {
                var node = g.Nodes[n];
                // A node with a bad surface index or fewer than three vertices can't form a
                // triangle and is dropped without being counted.
                if (node.Surf < 0 || node.Surf >= g.Surfaces.Length || node.NumVertices < 3) continue;
                var s = g.Surfaces[node.Surf];
                // An invisible surface never reaches a regular batch. Only a portal bordering a
                // warp zone is kept, as warp-portal geometry.
                if ((s.PolyFlags & PF_Invisible) != 0)
                {
                    if ((s.PolyFlags & PF_Portal) != 0
                        && warpZones is not null
                        && (warpZones.Contains(node.Zone0) || warpZones.Contains(node.Zone1)))
                        mesh.AddWarpPortal(g, n, node, s, MaterialOf(s, defaultTexture));
                    continue;
                }
                var fake = (s.PolyFlags & PF_FakeBackdrop) != 0;
                var mirror = -1;
                // The plane is still recorded and the surface still drawn, so SkippedMirror counts
                // mirrored surfaces rather than dropped ones.
                if (!fake && (s.PolyFlags & PF_Mirrored) != 0)
                {
                    mirror = mesh.MirrorPlaneIndex(node.Surf,
                        g.Points[s.PBase], g.Vectors[s.VNormal]);
                    mesh.SkippedMirror++;
                }
                if (!fake && (s.PolyFlags & PF_Portal) != 0) mesh.PortalsAsSurface++;
                if ((s.PolyFlags & PF_Portal) != 0 && warpZones is not null
                    && (warpZones.Contains(node.Zone0) || warpZones.Contains(node.Zone1)))
                    mesh.WarpVisiblePortals++;
                // the back zone's own shell puts its geometry where the zone's
                // fog lives; the node's raw surface is the local-zone shell
                bool nearBack = backZones && LevelSurfLightmap.BackDrawable(s.PolyFlags);
                // The near-back case reads coplanarBack and every other case reads
                // coplanarNearBack.
                var mapBackCoplanar = nearBack ? coplanarBack : coplanarNearBack;
                // A portal back display exists only with backZones set, and only when the node's
                // zones differ or it has back pieces.
                bool portal = backZones && !nearBack
                    && (node.Zone0 != node.Zone1 || mapBackCoplanar.ContainsKey(n));
                // Coplanar pieces replace the node's whole polygon when an entry exists.
                var facets = coplanar.TryGetValue(n, out var cp) ? cp.ToArray()
                    : new[] { CoplanarOcclusion.Polygon(g, n) };
                // Back facets are built only for near-back or portal nodes, from back pieces when
                // present and the raw polygon otherwise.
                var backFacets = !nearBack && !portal
                    ? Array.Empty<UEVector[]>()
                    : mapBackCoplanar.TryGetValue(n, out var bcp) ? bcp.ToArray()
                    : new[] { CoplanarOcclusion.Polygon(g, n) };
                // Nothing to draw on either side, so the node is not counted in Nodes.
                if (facets.Length == 0 && backFacets.Length == 0) continue;

                var material = MaterialOf(s, defaultTexture);
                if (!tex(material, out float tw, out float th, out int texFlags)
                    || tw <= 0 || th <= 0) { mesh.SkippedNoMetrics++; continue; }
                // The batch flags are the surface and texture flags combined.
                var flags = s.PolyFlags | texFlags;
                RenderUnhandled.Surface(carrier, flags,
                    $"surf {node.Surf} {material}");
                bool unlit = (flags & PF_Unlit) != 0;
                // When the mirror falls back, the node gets a second display drawn with
                // ReflagFlags, which Select matches against the flags a view reports.
                bool pass2 = !fake && UEOcclusion.MirrorFallsBack(flags);
                if (pass2) mesh.ReflagFlags[n] = UEOcclusion.MirrorWithoutShine(flags);
                mesh.SurfGroup[node.Surf] = RenderRules.SurfaceGroup(flags,
                    !fake && (s.PolyFlags & PF_Mirrored) != 0);
                // The back display is kept separate only when it has facets and differs from the
                // front, through different zones or through pieces on either side.
                bool diverge = (nearBack || portal) && backFacets.Length != 0
                    && (node.Zone0 != node.Zone1
                        || coplanar.ContainsKey(n) || mapBackCoplanar.ContainsKey(n));
                // back and second display reference the same nodes: the node
                // mask picks the slot, so a node never draws twice
                if (diverge) mesh.BackSlot[n] = mesh.NodeCount + n;
                // Up to four displays per node: two passes times front and back.
                for (int pass = 0; pass < (pass2 ? 2 : 1); pass++)
                for (int back = 0; back < (diverge ? 2 : 1); back++)
                {
                    // The front display lights with Zone1 and the back with Zone0, which also
                    // picks the lightmap placement and pan speed.
                    int zone = back == 0 ? node.Zone1 : node.Zone0;
                    // With NodeCount 100 and n 7, pass 0 gives slot 7 for the front and 107 for
                    // the back. Pass 1 gives 207 and 307.
                    int bslot = (back == 0 ? n : mesh.NodeCount + n) + pass * 2 * mesh.NodeCount;
                    var passFlags = pass == 0 ? flags : mesh.ReflagFlags[n];
                    var passMirror = pass == 0 ? mirror : -1;
                    // Second-display batches always get group 0 and no mirror plane.
                    var group = pass == 0 ? RenderRules.SurfaceGroup(
                        flags, mirror >= 0) : 0;
                    var displayFacets = back == 0 ? facets : backFacets;
                    if (displayFacets.Length == 0) continue;
                    // Translucent wins over Modulated, which wins over Masked. Flags 6 (Masked and
                    // Translucent) give Translucent.
                    var b = (passFlags & PF_Translucent) != 0 ? Blend.Translucent
                        : (passFlags & PF_Modulated) != 0 ? Blend.Modulated
                        : (passFlags & PF_Masked) != 0 ? Blend.Masked
                        : Blend.Opaque;
                    // Only a raw node polygon lines up vertex k with VertPool row k, so pieces
                    // from a coplanar map get -1 in PointOfVertex.
                    bool eyesOnly = !(back == 0 ? coplanar : mapBackCoplanar).ContainsKey(n);
                    // A zero-sized lightmap or a failed placement also drops the surface to unlit,
                    // which puts it in an unlit batch.
                    bool atlased = !unlit && s.LightMap >= 0 && s.LightMap < g.LightMaps.Length;
                    var lm = atlased ? g.LightMaps[s.LightMap] : default;
                    int whiteX = 0, whiteY = 0;
                    if (atlased && (lm.UClamp <= 0 || lm.VClamp <= 0 || !place(s.LightMap, zone, out whiteX, out whiteY)))
                        atlased = false;
                    // Only the pan bits take part in the key, so surfaces that differ in other
                    // flags can still share a batch.
                    int panFlags = s.PolyFlags & (SurfacePan.PF_AutoUPan | SurfacePan.PF_AutoVPan | SurfacePan.PF_SmallWavy);
                    float speedU = 0, speedV = 0;
                    // A surface whose pan bits include PF_AutoUPan or PF_AutoVPan must have its zone's
                    // speed resolved. Otherwise the build fails instead of drawing it static.
                    if ((panFlags & (SurfacePan.PF_AutoUPan | SurfacePan.PF_AutoVPan)) != 0)
                        if (zonePan is null || !zonePan(zone, out speedU, out speedV))
                            throw new InvalidOperationException(
                                $"surface {node.Surf} pans with the clock, but the speed of zone {zone} is not resolved");
                    var key = (material, b, unlit || !atlased, (passFlags & PF_NoSmooth) != 0,
                        (s.PolyFlags & (PF_Portal | PF_TwoSided)) != 0, fake,
                        panFlags, (speedU, speedV, passMirror, (s.PolyFlags & SurfacePan.PF_SpecialLit) != 0,
                        RenderRules.AlphaTest(passFlags), pass));
                    if (!byKey.TryGetValue(key, out var batch))
                    {
                        batch = new Batch { Material = material, Blend = b,
                            Unlit = unlit || !atlased, NoSmooth = key.Item4, Backdrop = fake,
                            PanFlags = panFlags, PanSpeedU = speedU, PanSpeedV = speedV,
                            TexW = tw, TexH = th, MirrorPlane = passMirror,
                            SpecialLit = (s.PolyFlags & SurfacePan.PF_SpecialLit) != 0, Group = group,
                            AlphaTest = key.Item8.Item5, PolyFlags = passFlags };
                        byKey[key] = batch; mesh.Batches.Add(batch);
                    }
                    // The batch's At is the first vertex of the first facet of its first display.
                    if (batch.Surfs.Count == 0 && displayFacets.Length != 0
                        && displayFacets[0].Length != 0) batch.At = displayFacets[0][0];
                    // A surface drawn by several nodes, sides or passes appears here once per
                    // display.
                    batch.Surfs.Add(node.Surf);
                    // texture coordinates relative to the surface base, minus its pan
                    var tu = g.Vectors[s.VTextureU];
                    var tv = g.Vectors[s.VTextureV];
                    var basePt = g.Points[s.PBase];
                    float iw = 1f / tw, ih = 1f / th;
                    // U = (dot(tu,p) − ubase)/tw. With tw 64, dot(tu,base) 10, PanU 6 and
                    // dot(tu,p) 80, ubase is 4 and U is 76/64 = 1.1875.
                    float ubase = Dot(tu, basePt) - s.PanU;
                    float vbase = Dot(tv, basePt) - s.PanV;
                    // lightmap coordinates: base plus the lightmap's pan, shifted half a texel
                    float luBase = 0, lvBase = 0;
                    if (atlased)
                    {
                        // Shifting the base back half a texel centres the samples. With UScale 16
                        // and Pan.x 0, a point 24 units past the base gives lu = (24 + 8)/16 = 2.
                        luBase = Dot(tu, basePt) + lm.Pan.x - 0.5f * lm.UScale;
                        lvBase = Dot(tv, basePt) + lm.Pan.y - 0.5f * lm.VScale;
                    }
                    // Fog is queried only for atlased surfaces, since the fog UVs come from
                    // lightmap texels.
                    int fogRecord = atlased && fogOf is not null
                        ? fogOf(n, zone, passFlags) : -1;
                    bool fogged = fogRecord >= 0;
                    // A modulated batch with any fogged display is marked for the fog pass.
                    if (fogged && b == Blend.Modulated) batch.FogPass = true;
                    // The run added after the facet loop spans the indices of every facet of this
                    // display.
                    int first = batch.Indices.Count;
                    foreach (var piece in displayFacets)
                    {
                        uint start = (uint)mesh.Vertices.Count;
                        if (fogged)
                        {
                            // one fog surface per record, collecting its vertex ranges
                            if (!mesh._fogByRecord.TryGetValue(fogRecord, out var fs))
                            {
                                fs = new FogSurf { Record = fogRecord, LightMap = s.LightMap,
                                    UClamp = lm.UClamp, VClamp = lm.VClamp };
                                mesh._fogByRecord[fogRecord] = fs; mesh.FogSurfaces.Add(fs);
                            }
                            // Stores the vertex range for FogScene to rewrite later. It is taken
                            // before the vertices are appended, so start is the index of the
                            // piece's first vertex.
                            fs.Pieces.Add(((int)start, piece.Length));
                        }
                        for (int k = 0; k < piece.Length; k++)
                        {
                            var p = piece[k];
                            mesh.PointOfVertex.Add(eyesOnly ? g.VertPoolPoints[node.VertPool + k] : -1);
                            mesh.NodeOfVertex.Add(n);
                            float wu = Dot(tu, p), wv = Dot(tv, p);
                            var wv_ = new Vertex
                            {
                                X = p.x, Y = p.y, Z = p.z,
                                U = (wu - ubase) * iw, V = (wv - vbase) * ih,
                                A = 1,
                            };
                            if (atlased)
                            {
                                float lu = (wu - luBase) / lm.UScale;
                                float lv = (wv - lvBase) / lm.VScale;
                                // UV2 is the lightmap texel plus the tile origin, divided by the
                                // whole atlas size into the 0..1 range.
                                wv_.U2 = (whiteX + lu) / atlasW;
                                wv_.V2 = (whiteY + lv) / atlasH;
                                // U3/V3 stay in lightmap texels here, and FogScene later adds the
                                // surface's tile offset and divides by the fog atlas size.
                                // Vertices that are not fogged keep the default U3/V3.
                                if (fogged)
                                {
                                    // fog coordinates in lightmap texel units
                                    wv_.U3 = lu; wv_.V3 = lv;
                                }
                            }
                            mesh.Vertices.Add(wv_);
                        }
                        // Fan triangulation uses (0, k, k+1), so a pentagon gives 3 triangles and
                        // 9 indices. Indices are absolute vertex numbers.
                        for (int k = 1; k + 1 < piece.Length; k++)
                        {
                            batch.Indices.Add(start);
                            batch.Indices.Add(start + (uint)k);
                            batch.Indices.Add(start + (uint)k + 1);
                        }
                    }
                    // Select keys this run on bslot and copies its indices from the batch's own
                    // offset.
                    batch.Runs.Add((bslot, node.Surf, first, batch.Indices.Count - first));
                }
                // Counts nodes that produced at least one display list, even if every display was
                // skipped.
                mesh.Nodes++;
            }
            return mesh;
        }

        /// <summary>Appends the index ranges of the slots drawn this view to dst,
        /// one range per batch, collects the surfaces each batch drew, and returns
        /// how many drawn nodes fell outside the mesh.</summary>
        public static int Select(IReadOnlyList<Batch> batches, uint[] idx, DrawnWorld drawn,
            bool[] mask, List<uint> dst, (uint First, uint Count)[] range, int at,
            List<int>[]? surfs = null, WorldMesh? mesh = null)
        {
            int culled = 0;
            // Without a mesh, drawn node numbers are bounded only by the mask.
            int nodeRange = mesh?.NodeCount ?? mask.Length;
            foreach (int n in drawn.Nodes)
                if ((uint)n < (uint)nodeRange) mask[n] = true; else culled++;
            if (mesh is not null)
            {
                // the back display's shell where one exists; the first display's otherwise
                foreach (int n in drawn.BackNodes)
                    if ((uint)n < (uint)mesh.NodeCount)
                    {
                        // A back display takes the node's slot, so the front and back of one node
                        // never both draw. With no back slot the front is left on, and a node with
                        // differing zones is counted in UnportedBackZone.
                        if (mesh.BackSlot[n] >= 0)
                        {
                            mask[n] = false; mask[mesh.BackSlot[n]] = true;
                        }
                        else if (mesh.SidesDiffer[n]) mesh.UnportedBackZone++;
                    }
            }
            // A reflag whose flags are zero or differ from those built into ReflagFlags is only
            // counted in UnknownReflag.
            if (mesh is not null)
                foreach (var (n, _, flags) in drawn.Reflagged)
                    if ((uint)n < (uint)mesh.NodeCount)
                    {
                        // the second display applies only where its flags match the built ones
                        if (mesh.ReflagFlags[n] != flags || flags == 0)
                            mesh.UnknownReflag++;
                        else
                        {
                            // Moves whichever display is on, front or back, to its second-display
                            // slot: n goes to 2N+n and N+n goes to 3N+n.
                            int on = mask[n] ? n : mesh.BackSlot[n];
                            if (on >= 0 && mask[on])
                            { mask[on] = false; mask[2 * mesh.NodeCount + on] = true; }
                        }
                    }
            // Sky windows are checked against the mask length, not the node range.
            foreach (int n in drawn.SkyWindows)
                if ((uint)n < (uint)mask.Length) mask[n] = true; else culled++;
            for (int i = 0; i < batches.Count; i++)
            {
                var b = batches[i];
                int start = dst.Count;
                List<int>? set = null;
                if (surfs is not null)
                {
                    // Per-batch surface lists are reused across calls and cleared first.
                    set = surfs[at + i] ?? (surfs[at + i] = new());
                    set.Clear();
                }
                // Runs keep their Build order, and only runs whose slot is marked are copied.
                foreach (var (n, surf, sfirst, count) in b.Runs)
                    if ((uint)n < (uint)mask.Length && mask[n])
                    {
                        // idx must hold each batch's Indices starting at that batch's First.
                        for (int k = 0; k < count; k++) dst.Add(idx[(int)b.First + sfirst + k]);
                        // Only consecutive repeats of a surface are dropped.
                        if (set is not null && (set.Count == 0 || set[^1] != surf)) set.Add(surf);
                    }
                // A batch with no marked runs still gets a range, with a count of zero.
                range[at + i] = ((uint)start, (uint)(dst.Count - start));
            }
            // Clears every entry this call set, so the mask is all false again for the next view;
            // it must have SlotCount entries.
            foreach (int n in drawn.Nodes) if ((uint)n < (uint)nodeRange) mask[n] = false;
            foreach (int n in drawn.SkyWindows) if ((uint)n < (uint)mask.Length) mask[n] = false;
            if (mesh is not null)
                foreach (int n in drawn.BackNodes)
                    if ((uint)n < (uint)mesh.NodeCount && mesh.BackSlot[n] >= 0)
                        mask[mesh.BackSlot[n]] = false;
            if (mesh is not null)
                foreach (var (n, _, _) in drawn.Reflagged)
                    if ((uint)n < (uint)mesh.NodeCount)
                    { mask[2 * mesh.NodeCount + n] = false; mask[3 * mesh.NodeCount + n] = false; }
            return culled;
        }

        /// <summary>
        /// Keeps one WarpPortal and one unlit opaque batch per surface, found by linear search.
        /// Later nodes on the same surface only add vertices and a run.
        /// </summary>
        private void AddWarpPortal(StaticGeometry g, int n, StaticNode node, StaticSurface s,
            string mat)
        {
            int pi = WarpPortals.FindIndex(p => p.Surf == node.Surf);
            if (pi < 0)
            {
                pi = WarpPortals.Count;
                WarpPortals.Add(new WarpPortal { Surf = node.Surf, Zone0 = node.Zone0,
                    Zone1 = node.Zone1, PolyFlags = s.PolyFlags, Normal = node.PlaneNormal, Dist = node.PlaneDist });
                // one batch per portal
                Batches.Add(new Batch { Material = mat, Blend = Blend.Opaque, Unlit = true,
                    WarpPortal = pi, PolyFlags = s.PolyFlags,
                    Group = 0 });
            }
            // The batch is matched by its portal index, and one always exists because it is added
            // together with the portal.
            var b = Batches.Find(x => x.WarpPortal == pi)!;
            var poly = ZALMERA.UEScript.CoplanarOcclusion.Polygon(g, n);
            uint first = (uint)Vertices.Count;
            int before = b.Indices.Count;
            foreach (var p in poly)
            {
                PointOfVertex.Add(-1);  // no shared vertex-pool row
                NodeOfVertex.Add(n);
                // Warp-portal vertices carry position and alpha only, with no texture or lightmap
                // coordinates.
                Vertices.Add(new Vertex { X = p.x, Y = p.y, Z = p.z, A = 1 });
            }
            for (int k = 1; k + 1 < poly.Length; k++)
            {
                b.Indices.Add(first); b.Indices.Add(first + (uint)k); b.Indices.Add(first + (uint)k + 1);
            }
            // The run uses the node's front slot n.
            b.Runs.Add((n, node.Surf, before, b.Indices.Count - before));
        }

        private static float Dot(UEVector a, UEVector b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>
        /// The literal path "None" is replaced only when a default texture was given.
        /// </summary>
        private static string MaterialOf(StaticSurface s, string? defaultTexture) =>
            s.MaterialPath == "None" && defaultTexture is not null
                ? defaultTexture : s.MaterialPath;

        /// <summary>
        /// The first call for a surface fixes its plane, and later points and normals for it are
        /// ignored.
        /// </summary>
        private int MirrorPlaneIndex(int surf, UEVector point, UEVector normal)
        {
            if (MirrorPlaneOfSurf.TryGetValue(surf, out int i)) return i;
            MirrorPlanes.Add((point, normal));
            return MirrorPlaneOfSurf[surf] = MirrorPlanes.Count - 1;
        }

        /// <summary>
        /// Four slots per node, front and back times two displays, which is the mask size Select
        /// needs.
        /// </summary>
        public int SlotCount => NodeCount * 4;
    }
}
