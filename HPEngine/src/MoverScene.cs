using System;
using System.Collections.Generic;
using System.Linq;

namespace HPEngine;

/// <summary>
/// Core's mover meshes (<c>UEMoverGeometry</c>) fused into one batch set, drawn with each mover's
/// current position, lerped between ticks (<see cref="PoseHistory"/>). The vertices come out
/// transformed into the world.
/// </summary>
public sealed class MoverScene
{
    readonly List<ActorDraw> _draws = new();
    readonly List<ActorDraw> _out = new();     // the last emitted views
    readonly List<ActorDraw> _pool = new();    // the views' draws, rewritten per frame
    readonly ZALMERA.UEScript.UELevelRuntime _rt;
    public readonly ZALMERA.UEScript.UEMoverGeometry Geo;
    public readonly LightmapAtlas Atlas;
    public readonly WorldMesh Mesh;
    readonly Dictionary<ValueTuple<int, int>, int> _mirrorOf = new();
    readonly Dictionary<long, int> _reflagOf = new();  // run key -> the flags the mesh drew it with (NOT the owner's current ones)
    readonly bool[] _isReflag;
    readonly PoseHistory _hist = new();
    readonly PoseHistory _moverAt = new();  // per mover, each tick's origin — whether it lerps
    readonly Dictionary<int, ZALMERA.UEScript.BrushCoords> _toWorld = new();
    int _toWorldTick = int.MinValue;
    int _tickCutOf = int.MinValue;  // the tick _tickCut was read for
    Dictionary<ValueTuple<int, int>, List<ZALMERA.UEScript.UEVector[]>> _tickCut;  // the coplanar cut TakeTick read ahead of Build

    /// <summary>Movers with no actor in the tick's snapshot.</summary>
    public int MissingMovers;

    /// <summary>Parts in the same order as <see cref="Mesh"/>'s batches.</summary>
    public IReadOnlyList<ActorDraw> Batches
    {
        get
        {
            return _draws;
        }
    }

    /// <summary>
    /// The draws of the frame's views from the last <see cref="Build"/>: per view and part, the
    /// triangles of the mover polygons that view draws.
    /// </summary>
    public IReadOnlyList<ActorDraw> Draws
    {
        get
        {
            return _out;
        }
    }

    /// <summary>
    /// The mirror plane of a mover polygon, in the mesh's plane index space
    /// (<see cref="WorldMesh.MirrorPlaneOfSurf"/>), or -1 when it has none.
    /// </summary>
    public int MirrorPlaneOf(int moverId, int poly)
    {
        return _mirrorOf.TryGetValue(new ValueTuple<int, int>(moverId, poly), out int plane)
            ? plane
            : -1;
    }

    public MoverScene(ZALMERA.UEScript.UELevelRuntime rt, ZALMERA.UEScript.WorldFrame frame, WorldMesh.TextureInfo tex, WorldMesh.ZonePan zonePan, string defaultTexture)
    {
        _rt = rt;
        var nameById = new Dictionary<int, string>();
        foreach (ZALMERA.UEScript.ActorSnapshot c in frame.Actors)
            nameById[c.ObjectId] = c.Name;
        Geo = (rt.MoverLightmaps
            ?? throw new InvalidOperationException("MoverScene: Core has no mover lightmaps for this world")).Geo;
        Atlas = new LightmapAtlas(Geo.Geometry, nearBack: false);  // Core's V is unflipped too
        Mesh = WorldMesh.Build(Geo.Geometry, tex, new WorldMesh.Placement(Atlas.Place),
            LightmapAtlas.Width, Atlas.Height, coplanarPieces: null, zonePan, fogOf: null, defaultTexture,
            warpZones: null, "mover", false, null, null);
        foreach (Batch b in Mesh.Batches)
        {
            // LogOwner lists the distinct names of the movers whose vertices the batch holds. A
            // mover absent from the snapshot gives a null name, which string.Join writes as empty.
            _draws.Add(new ActorDraw
            {
                Texture = b.Material,
                Blend = ActorBlend.Opaque,
                Unlit = b.Unlit,
                WorldMode = (int)b.Blend,
                Lightmapped = !b.Unlit,
                MoverAtlas = true,
                MirrorPlane = b.MirrorPlane,
                PolyFlags = b.PolyFlags,
                Group = b.Group,
                AlphaTest = b.AlphaTest,
                LogKind = "MOVER",
                LogOwner = string.Join(",", b.Indices.Select(vi => Geo.MoverOfNode[Mesh.NodeOfVertex[(int)vi]]).Distinct().Select(mi => nameById.GetValueOrDefault(Geo.Movers[mi].Actor.ObjectId))),
            });
        }
        for (int n = 0; n < Geo.Geometry.Nodes.Length; n++)
        {
            int surf = Geo.Geometry.Nodes[n].Surf;
            // Mirror planes are keyed by (actor id, poly). Nodes of one polygon share a key, and
            // the last node wins.
            if (Mesh.MirrorPlaneOfSurf.TryGetValue(surf, out int plane))
                _mirrorOf[new ValueTuple<int, int>(Geo.Movers[Geo.MoverOfNode[n]].Actor.ObjectId, Geo.PolyOfSurf[surf])] = plane;
            // Only nonzero flags are recorded, so a view reflag with flags 0 never finds a run.
            if (Mesh.ReflagFlags[n] != 0)
                _reflagOf[KeyOfNode(n)] = Mesh.ReflagFlags[n];
        }
        // A part counts as drawn with reflag runs when its first run starts at or past 2 *
        // NodeCount. Only that first run is looked at.
        _isReflag = Mesh.Batches.Select(b => b.Runs.Count > 0 && b.Runs[0].Item1 >= 2 * Mesh.NodeCount).ToArray();
    }

    readonly List<HashSet<long>> _viewSets = new();
    readonly List<HashSet<long>> _viewReflag = new();

    long KeyOfNode(int n)
    {
        return Key(Geo.Movers[Geo.MoverOfNode[n]].Actor.ObjectId, Geo.PolyOfSurf[Geo.Geometry.Nodes[n].Surf]);
    }

    static long Key(int moverId, int poly)
    {
        // The poly is cast to uint so a negative value can't sign-extend into the mover's upper 32
        // bits. For example, mover 3 and poly 5 give 0x0000000300000005.
        return ((long)moverId << 32) | (uint)poly;
    }

    /// <summary>A view reflag with flags no mesh run was drawn with (should stay 0).</summary>
    public int UnknownReflag;

    /// <summary>
    /// Reads the tick's coplanar cut ahead of <see cref="Build"/> at that tick.
    /// </summary>
    public void TakeTick(int tick)
    {
        _tickCut = _rt.MoverCoplanarOfTick
            ?? throw new InvalidOperationException("movers: no coplanar cut of the tick (UELevelRuntime.MoverCoplanarOfTick)");
        _tickCutOf = tick;
    }

    public void Build(ZALMERA.UEScript.WorldFrame frame, float levelTime, int tick = 0, float alpha = 1f)
    {
        // This tick's mover origins, read once per tick.
        if (_toWorldTick != tick)
        {
            // Origins are refreshed only when the tick changes. Destroyed movers and movers with
            // no keys get no entry, count as missing and store no pose, so they never lerp.
            _toWorldTick = tick;
            _toWorld.Clear();
            foreach (ZALMERA.UEScript.ActorSnapshot a in frame.Actors)
            if (!a.Destroyed && a.Mover.NumKeys > 0)
                _toWorld[a.ObjectId] = a.Mover.ToWorld;
            MissingMovers = 0;
            for (int b = 0; b < Geo.Movers.Count; b++)
            {
                if (!_toWorld.TryGetValue(Geo.Movers[b].Actor.ObjectId, out ZALMERA.UEScript.BrushCoords brush))
                    MissingMovers++;
                else
                    _moverAt.Store(b, tick, Array.Empty<ZALMERA.UEScript.UEVector>(), brush.Origin);
            }
        }
        if (_parts == null)
        {
            _parts = new List<ValueTuple<int[], uint[]>>();
            _nodeTris = new List<ValueTuple<int, uint[]>>[Mesh.Batches.Count];
            _triKey = new long[Mesh.Batches.Count][];
            foreach (Batch b in Mesh.Batches)
            {
                var tk = new long[b.Indices.Count / 3];
                for (int t = 0; t < tk.Length; t++)
                    tk[t] = KeyOfNode(Mesh.NodeOfVertex[(int)b.Indices[t * 3]]);
                _triKey[_parts.Count] = tk;
                // Each batch keeps only the mesh vertices it uses, in first-seen order. Indices 7,
                // 9, 7 give verts [7, 9] and idx [0, 1, 0].
                Dictionary<uint, uint> remap = new Dictionary<uint, uint>();
                List<int> verts = new List<int>();
                uint[] idx = new uint[b.Indices.Count];
                for (int i = 0; i < idx.Length; i++)
                {
                    uint v = b.Indices[i];
                    if (!remap.TryGetValue(v, out uint l))
                    {
                        remap[v] = l = (uint)verts.Count;
                        verts.Add((int)v);
                    }
                    idx[i] = l;
                }
                var tris = new List<ValueTuple<int, uint[]>>();
                for (int i = 0; i + 2 < b.Indices.Count; i += 3)
                {
                    // A triangle's node is taken from its first vertex. Consecutive triangles of
                    // one node merge into one entry, and a node whose triangles aren't contiguous
                    // gets several entries.
                    int n = Mesh.NodeOfVertex[(int)b.Indices[i]];
                    var tri = new uint[] { b.Indices[i], b.Indices[i + 1], b.Indices[i + 2] };
                    if (tris.Count > 0 && tris[tris.Count - 1].Item1 == n)
                        tris[tris.Count - 1] = new ValueTuple<int, uint[]>(
                            n, tris[tris.Count - 1].Item2.Concat(tri).ToArray());
                    else
                        tris.Add(new ValueTuple<int, uint[]>(n, tri));
                }
                _nodeTris[_parts.Count] = tris;
                // Parts are built once, in batch order, so part i is batch i and _draws[i].
                _parts.Add(new ValueTuple<int[], uint[]>(verts.ToArray(), idx));
            }
            _cut = new CutLayout[_parts.Count];
        }

        // The tick's coplanar cut — the one TakeTick read ahead of this tick, else read now; once per tick.
        // A part whose layout changes with it drops its pose history.
        Dictionary<ValueTuple<int, int>, List<ZALMERA.UEScript.UEVector[]>> cutNow;
        // The cut TakeTick read for this tick is preferred; otherwise it is read now. Later calls
        // within the same tick reuse the last cut.
        if (_cutTick != tick)
            cutNow = _tickCutOf != tick
                ? _rt.MoverCoplanarOfTick ?? throw new InvalidOperationException("movers: no coplanar cut of the tick (UELevelRuntime.MoverCoplanarOfTick)")
                : _tickCut;
        else
            cutNow = _cutFrom;
        _cutTick = tick;
        // The layout is rebuilt only when the runtime hands out a different dictionary. The same
        // reference counts as the same cut, even if its contents changed.
        if (!ReferenceEquals(cutNow, _cutFrom))
        {
            _cutFrom = cutNow;
            for (int b = 0; b < _parts.Count; b++)
            {
                // An empty cut leaves every part uncut.
                CutLayout l = cutNow.Count == 0 ? null : Layout(b, cutNow);
                // A part whose layout changed drops its pose history, so no frame lerps between
                // vertex arrays of different shape.
                if (!SameLayout(l, _cut[b]))
                    _hist.Forget(b);
                _cut[b] = l;
            }
        }

        ZALMERA.UEScript.BrushCoords[] mb = null;
        var lerps = new bool[Geo.Movers.Count];
        float sx = default;
        float sy = default;
        for (int b = 0; b < lerps.Length; b++)
            lerps[b] = _moverAt.Has(b, tick) && _moverAt.Lerps(b, alpha);
        for (int i = 0; i < _parts.Count; i++)
        {
            ActorDraw d = _draws[i];
            CutLayout cut = _cut[i];
            d.Vertices.Clear();
            d.Indices.Clear();
            // The indices are local to the part, or to its cut layout, and match the vertices
            // added below.
            d.Indices.AddRange(cut?.Idx ?? _parts[i].Item2);
            Batch b = Mesh.Batches[i];
            d.UvOffU = d.UvOffV = 0f;
            if (b.PanFlags != 0)
            {
                ZALMERA.UEScript.SurfacePan.Pan(b.PanFlags, 0, 0, levelTime, b.PanSpeedU, b.PanSpeedV, out sx, out sy);
                // The pan offset is in texels and becomes UV units when divided by the texture
                // size. For example, 32 texels on a 256-wide texture gives 0.125.
                d.UvOffU = sx / b.TexW;
                d.UvOffV = sy / b.TexH;
            }
            int[] verts = _parts[i].Item1;
            int n = cut?.Tmpl.Length ?? verts.Length;
            // Positions are transformed once per part per tick. Later frames of the same tick only
            // interpolate the stored history with the new alpha.
            if (!_hist.Has(i, tick))
            {
                if (mb == null)
                {
                    mb = new ZALMERA.UEScript.BrushCoords[Geo.Movers.Count];
                    for (int m = 0; m < mb.Length; m++)
                        mb[m] = _toWorld.TryGetValue(Geo.Movers[m].Actor.ObjectId, out ZALMERA.UEScript.BrushCoords s) ? s : default;
                }
                var xf = new ZALMERA.UEScript.UEVector[n];
                for (int k = 0; k < n; k++)
                    xf[k] = cut != null
                        ? mb[cut.Mover[k]].TransformPoint(cut.Local[k])
                        : mb[Geo.MoverOfNode[Mesh.NodeOfVertex[verts[k]]]].TransformPoint(Geo.LocalOfPoint[Mesh.PointOfVertex[verts[k]]]);
                _hist.Store(i, tick, xf, default);
            }
            // Each vertex lerps by its own mover, so some pieces of one part can hold still while
            // others move.
            ZALMERA.UEScript.UEVector[] v = _hist.Get(i, alpha, k => lerps[cut != null ? cut.Mover[k] : Geo.MoverOfNode[Mesh.NodeOfVertex[verts[k]]]]);
            for (int k = 0; k < n; k++)
            {
                Vertex vk = cut != null ? cut.Tmpl[k] : Mesh.Vertices[verts[k]];
                vk.X = v[k].x;
                vk.Y = v[k].y;
                vk.Z = v[k].z;
                d.Vertices.Add(vk);
            }
        }
        EmitViews(frame);
    }

    /// <summary>
    /// Splits the built parts per frame view: each view gets, per part, the triangles of the mover
    /// polygons it draws — a polygon the view reflags only in the parts drawn with reflag runs, the
    /// others only in the rest. The first view is the base view (frame view -1).
    /// </summary>
    void EmitViews(ZALMERA.UEScript.WorldFrame frame)
    {
        _out.Clear();
        int views = frame.Drawn?.Count ?? 0;
        int used = 0;
        while (_viewSets.Count < views)
        {
            _viewSets.Add(new HashSet<long>());
            _viewReflag.Add(new HashSet<long>());
        }
        for (int s = 0; s < views; s++)
        {
            HashSet<long> drawn = _viewSets[s];
            HashSet<long> reflag = _viewReflag[s];
            drawn.Clear();
            reflag.Clear();
            foreach (ZALMERA.UEScript.ViewSource src in frame.Drawn[s].Movers)
                drawn.Add(Key(src.MoverId, src.MoverPoly));
            foreach (ValueTuple<int, ZALMERA.UEScript.ViewSource, int> r in frame.Drawn[s].Reflagged)
            {
                // Only entries with a negative first item are taken here.
                if (r.Item1 >= 0)
                    continue;
                long key = Key(r.Item2.MoverId, r.Item2.MoverPoly);
                // The flags must equal the ones the mesh drew the run with, or the polygon stays
                // in its normal part. UnknownReflag counts every miss, but only the first one is
                // logged.
                if (_reflagOf.TryGetValue(key, out int flags) && flags == r.Item3)
                    reflag.Add(key);
                else if (UnknownReflag++ == 0)
                    Console.Error.WriteLine("[Movers] STOP: Core reflagged a mover polygon with flags the mesh has no run for — drawn with its surface flags");
            }
        }
        for (int p = 0; p < _draws.Count; p++)
        {
            ActorDraw d = _draws[p];
            long[] keys = _cut[p]?.TriKey ?? _triKey[p];
            for (int s = 0; s < views; s++)
            {
                HashSet<long> drawn = _viewSets[s];
                HashSet<long> reflag = _viewReflag[s];
                // A view that draws no mover polygon yields no draws.
                if (drawn.Count == 0)
                    continue;
                ActorDraw view = null;
                // keys[t] belongs to triangle t of d.Indices. This holds because TriKey is built
                // in the same order as Idx, and _triKey in the batch's own index order.
                for (int t = 0; t < keys.Length; t++)
                {
                    // A polygon the view reflags goes only to reflag parts, and an unreflagged one
                    // only to the rest, so no triangle is emitted twice for one view.
                    if (!drawn.Contains(keys[t]) || reflag.Contains(keys[t]) != _isReflag[p])
                        continue;
                    if (view == null)
                    {
                        if (_pool.Count <= used)
                            _pool.Add(new ActorDraw());
                        // Pool entries are reused across frames. Entries past "used" keep stale
                        // contents and are not emitted.
                        view = _pool[used++];
                        view.Texture = d.Texture;
                        view.Blend = d.Blend;
                        view.Unlit = d.Unlit;
                        view.WorldMode = d.WorldMode;
                        view.Lightmapped = d.Lightmapped;
                        view.MoverAtlas = d.MoverAtlas;
                        view.MirrorPlane = d.MirrorPlane;
                        view.PolyFlags = d.PolyFlags;
                        view.Group = d.Group;
                        view.AlphaTest = d.AlphaTest;
                        view.LogKind = d.LogKind;
                        view.LogOwner = d.LogOwner;
                        view.UvOffU = d.UvOffU;
                        view.UvOffV = d.UvOffV;
                        // View 0 is the base view, so it gets -1.
                        view.FrameView = s - 1;
                        view.Vertices.Clear();
                        // Each view copies the part's whole vertex list because the part's indices
                        // point into it. Only the view's own triangles go into its indices.
                        view.Vertices.AddRange(d.Vertices);
                        view.Indices.Clear();
                        _out.Add(view);
                    }
                    view.Indices.Add(d.Indices[t * 3]);
                    view.Indices.Add(d.Indices[t * 3 + 1]);
                    view.Indices.Add(d.Indices[t * 3 + 2]);
                }
            }
        }
    }

    int _cutTick = int.MinValue;          // the tick _cut was built for
    CutLayout[] _cut;          // per part; null = no run of it is cut by a mover this tick (the bulk)
    Dictionary<ValueTuple<int, int>, List<ZALMERA.UEScript.UEVector[]>> _cutFrom;  // the tick cut _cut was built from
    List<ValueTuple<int, uint[]>>[] _nodeTris;          // per part, each node's triangles (Item1 = mesh node)
    List<ValueTuple<int[], uint[]>> _parts;             // built once: per batch, its vertices and remapped indices
    long[][] _triKey;                                   // per part, each triangle's (mover, poly) run key

    sealed class CutLayout
    {
        /// <summary>Fused position per cut vertex, its mover's transform NOT applied.</summary>
        public ZALMERA.UEScript.UEVector[] Local;
        public Vertex[] Tmpl;          // fused attribute template
        public long[] TriKey;          // per-triangle (mover, poly) run key (idx order)
        public uint[] Idx;             // the cut's triangles, grouped by node like the unsplit part
        /// <summary>The mover of the piece the vertex lies on.</summary>
        public int[] Mover;
    }

    /// <summary>
    /// The part's layout under the tick's cut: uncut nodes keep their triangles, cut nodes draw their
    /// pieces' rings as fans. Null when no node of the part is cut.
    /// </summary>
    CutLayout Layout(int b, Dictionary<ValueTuple<int, int>, List<ZALMERA.UEScript.UEVector[]>> pieces)
    {
        var tmpl = new List<Vertex>();
        var local = new List<ZALMERA.UEScript.UEVector>();
        var mover = new List<int>();
        var idx = new List<uint>();
        var keyed = new List<long>();
        bool any = false;
        foreach (ValueTuple<int, uint[]> nt in _nodeTris[b])
        {
            int n = nt.Item1;
            uint[] tri = nt.Item2;
            int o = Geo.MoverOfNode[n];
            long key = KeyOfNode(n);
            if (!pieces.TryGetValue(new ValueTuple<int, int>(Geo.Movers[o].Actor.ObjectId, Geo.PolyOfSurf[Geo.Geometry.Nodes[n].Surf]), out List<ZALMERA.UEScript.UEVector[]> pc))
            {
                // Uncut nodes copy their triangles with vertices deduplicated per node only, so a
                // vertex shared with another node is copied once for each node.
                var rm = new Dictionary<uint, uint>();
                foreach (uint v in tri)
                {
                    if (!rm.TryGetValue(v, out uint l))
                    {
                        rm[v] = l = (uint)tmpl.Count;
                        tmpl.Add(Mesh.Vertices[(int)v]);
                        local.Add(LocalOf(v));
                        mover.Add(o);
                    }
                    idx.Add(l);
                }
                for (int i = 0; i < tri.Length / 3; i++)
                    keyed.Add(key);
                continue;
            }
            any = true;
            // The node's largest triangle: the reference the cut's vertices take their attributes from.
            int pick = 0;
            double best = -1;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                // Item4 is the cross product's length, which is twice the triangle's area. The
                // factor doesn't change which triangle is picked.
                double a = Cross(LocalOf(tri[i]), LocalOf(tri[i + 1]), LocalOf(tri[i + 2])).Item4;
                if (a > best)
                {
                    best = a;
                    pick = i;
                }
            }
            uint e0 = tri[pick];
            uint e1 = tri[pick + 1];
            uint e2 = tri[pick + 2];
            ZALMERA.UEScript.UEVector a0 = LocalOf(e0);
            ZALMERA.UEScript.UEVector a1 = LocalOf(e1);
            ZALMERA.UEScript.UEVector a2 = LocalOf(e2);
            // Each ring of the cut is fanned, its vertices' attributes interpolated (barycentric) over that triangle.
            foreach (ZALMERA.UEScript.UEVector[] ring in pc)
            {
                uint at = (uint)tmpl.Count;
                foreach (ZALMERA.UEScript.UEVector p in ring)
                {
                    // Ring points outside the reference triangle get weights outside 0..1, so
                    // attributes extend linearly across its plane.
                    Bary(a0, a1, a2, p, out double x0, out double x1, out double x2);
                    tmpl.Add(Mix(Mesh.Vertices[(int)e0], Mesh.Vertices[(int)e1], Mesh.Vertices[(int)e2], x0, x1, x2));
                    local.Add(p);
                    // Every piece vertex is bound to the node's own mover o.
                    mover.Add(o);
                }
                // A ring of k vertices gives k - 2 triangles fanned from its first vertex; for 5
                // these are (0,1,2), (0,2,3) and (0,3,4). Rings of fewer than three vertices add
                // vertices but no triangles.
                for (int i = 1; i + 1 < ring.Length; i++)
                {
                    idx.Add(at);
                    idx.Add(at + (uint)i);
                    idx.Add(at + (uint)i + 1);
                    // One key per triangle keeps TriKey aligned with Idx.
                    keyed.Add(key);
                }
            }
        }
        return !any
            ? null
            : new CutLayout
            {
                Tmpl = tmpl.ToArray(),
                Local = local.ToArray(),
                Mover = mover.ToArray(),
                Idx = idx.ToArray(),
                TriKey = keyed.ToArray(),
            };
    }

    ZALMERA.UEScript.UEVector LocalOf(uint v)
    {
        return Geo.LocalOfPoint[Mesh.PointOfVertex[(int)v]];
    }

    /// <summary>Both layouts have the same indices and vertex positions — the part's pose history stays valid across the switch.</summary>
    static bool SameLayout(CutLayout a, CutLayout b)
    {
        // Only indices and local positions are compared. The history stores positions only, so
        // template attributes or mover bindings may differ and the history still holds.
        return a == null
            ? b == null
            : b != null && a.Idx.AsSpan().SequenceEqual(b.Idx) && a.Local.AsSpan().SequenceEqual(b.Local);
    }

    static ValueTuple<double, double, double, double> Cross(ZALMERA.UEScript.UEVector a, ZALMERA.UEScript.UEVector b, ZALMERA.UEScript.UEVector c)
    {
        double ux = b.x - a.x;
        double uy = b.y - a.y;
        double uz = b.z - a.z;
        double vx = c.x - a.x;
        double vy = c.y - a.y;
        double vz = c.z - a.z;
        double x = uy * vz - uz * vy;
        double y = uz * vx - ux * vz;
        double z = ux * vy - uy * vx;
        return new ValueTuple<double, double, double, double>(x, y, z, Math.Sqrt(x * x + y * y + z * z));
    }

    /// <summary>
    /// These are the barycentric weights of p over (a, b, c), projected onto the triangle's plane,
    /// and u + v + w is always 1. For p at b, the weights are u 0, v 1, w 0.
    /// </summary>
    static void Bary(ZALMERA.UEScript.UEVector a, ZALMERA.UEScript.UEVector b, ZALMERA.UEScript.UEVector c, ZALMERA.UEScript.UEVector p, out double u, out double v, out double w)
    {
        double ux = b.x - a.x;
        double uy = b.y - a.y;
        double uz = b.z - a.z;
        double vx = c.x - a.x;
        double vy = c.y - a.y;
        double vz = c.z - a.z;
        double wx = p.x - a.x;
        double wy = p.y - a.y;
        double wz = p.z - a.z;
        double d00 = ux * ux + uy * uy + uz * uz;
        double d01 = ux * vx + uy * vy + uz * vz;
        double d11 = vx * vx + vy * vy + vz * vz;
        double d20 = wx * ux + wy * uy + wz * uz;
        double d21 = wx * vx + wy * vy + wz * vz;
        double den = d00 * d11 - d01 * d01;
        v = (d11 * d20 - d01 * d21) / den;
        w = (d00 * d21 - d01 * d20) / den;
        u = 1.0 - v - w;
    }

    static Vertex Mix(Vertex a, Vertex b, Vertex c, double u, double v, double w)
    {
        return new Vertex
        {
            U = (float)(u * a.U + v * b.U + w * c.U),
            V = (float)(u * a.V + v * b.V + w * c.V),
            U2 = (float)(u * a.U2 + v * b.U2 + w * c.U2),
            V2 = (float)(u * a.V2 + v * b.V2 + w * c.V2),
            R = (float)(u * a.R + v * b.R + w * c.R),
            G = (float)(u * a.G + v * b.G + w * c.G),
            B = (float)(u * a.B + v * b.B + w * c.B),
            U3 = (float)(u * a.U3 + v * b.U3 + w * c.U3),
            V3 = (float)(u * a.V3 + v * b.V3 + w * c.V3),
            FogR = (float)(u * a.FogR + v * b.FogR + w * c.FogR),
            FogG = (float)(u * a.FogG + v * b.FogG + w * c.FogG),
            FogB = (float)(u * a.FogB + v * b.FogB + w * c.FogB),
            A = (float)(u * a.A + v * b.A + w * c.A),
        };
    }
}
