/*
 * Groups fog-zone polygons into fog records when constructed, then on each Update builds fog tiles
 * for every frame of a scene tree. The constructor filters nodes by zone and by combined surface
 * and texture flags, and shares one Surf (lightmap size and basis) per lightmap index. It gives
 * each record its position in Records as its Key. Update groups each frame's drawn polygons by
 * record and picks the frame's volumetric lights through FrameStaticVolumetric. It then fills one
 * byte array per record. Tiles and RecordPolys hold one entry per frame in walk order, and
 * FogRecord gives callers the record Key for a node and zone.
 */
namespace ZALMERA.UEScript;

/// Per-surface fog maps. A record is kept per (surface, zone), or per
/// (node, zone) for a surface whose flags forbid merging; a tile is built for
/// each record drawn in a frame.
public sealed partial class LevelFogMaps
{
    /// <summary>
    /// The PF_ masks are tested against surface and texture flags OR'd together; any PF_NoMergeMask
    /// bit makes a surface's records keyed by node rather than by surface.
    /// </summary>
    const int PF_Invisible = 1, PF_Translucent = 4, PF_Unlit = 4194304,
        PF_NoMergeMask = 67174471;
    readonly StaticGeometry _g;
    readonly HashSet<int> _fogZones;

    /// <summary>
    /// Sum, over the latest Update's frames that had fog records, of the lights gathered for that
    /// frame; reset at the start of each Update.
    /// </summary>
    public int LastLights;
    /// <summary>
    /// Built once over _lightsBy; because the lambda holds that dictionary itself, later refills of
    /// _lightsBy are seen without rebuilding the lookup.
    /// </summary>
    Func<int, (bool, UEVector, int)>? _lightOf;

    /// <summary>
    /// _noMerge holds surface indices, while _translucentMirror and _byNode hold node indices; a
    /// node is in _byNode only if it got a lightmap Surf, which is also when it got records.
    /// </summary>
    readonly HashSet<int> _noMerge = [];
    readonly HashSet<int> _translucentMirror = [];
    readonly Dictionary<int, Surf> _byNode = [];
    /// <summary>
    /// One Surf per lightmap index, shared by every node whose surface uses it; its basis comes
    /// from the first such node in node order.
    /// </summary>
    public readonly Dictionary<int, Surf> ByLightMap = [];
    public readonly List<Record> Records = [];
    /// <summary>
    /// Key is (surface is in _noMerge, node index if so else surface index, zone). Example: two
    /// nodes of mergeable surface 7 in zone 2 share (false, 7, 2), while a no-merge surface gets
    /// one record per node.
    /// </summary>
    readonly Dictionary<(bool, int, int), Record> _recordOf = [];
    readonly List<FogMap.Light> _lights = [];
    /// <summary>
    /// Tiles maps record Key to tile bytes per frame; RecordPolys maps record Key to the frame's
    /// drawn polygon count for that record.
    /// </summary>
    public readonly List<Dictionary<int, byte[]>> Tiles = [];
    public readonly List<Dictionary<int, int>> RecordPolys = [];
    /// <summary>
    /// Reused between Updates: Update refills these in place instead of allocating new maps.
    /// </summary>
    readonly Dictionary<int, (UEVector, int)> _lightsBy = [];
    readonly Dictionary<int, int> _objectsBy = [];

    /// <summary>
    /// Lightmap size and texel basis for records; tiles are UClamp by VClamp texels.
    /// </summary>
    public sealed class Surf
    {
        public int LightMap;
        public int UClamp, VClamp;
        public SurfLightmap.Basis Basis;
    }
    /// <summary>
    /// Key equals the record's index in Records and keys its entries in Tiles and RecordPolys.
    /// </summary>
    public sealed class Record
    {
        public int Key;
        public Surf Of;
    }

    /// <summary>
    /// texFlags is called with a surface index. fogZones is stored, not copied, so later changes to
    /// the set affect Update and FogRecord.
    /// </summary>
    public LevelFogMaps(StaticGeometry g, Func<int, int> texFlags, HashSet<int> fogZones)
    {
        _fogZones = fogZones;
        _g = g;
        for (int i = 0; i < g.Nodes.Length; i++)
        {
            StaticNode n = g.Nodes[i];
            // Nodes without a valid surface or with fewer than three vertices are skipped.
            if (n.Surf < 0 || n.Surf >= g.Surfaces.Length || n.NumVertices < 3) continue;
            StaticSurface s = g.Surfaces[n.Surf];
            // A node is kept only if at least one of its two zones is a fog zone.
            if (!fogZones.Contains(n.Zone1) && !fogZones.Contains(n.Zone0)) continue;
            // Step 25i6: the merge-eligibility flags must be the recorded emitter's
            // PolyFlags, which are the SURFACE's drawing flags OR'd with the TEXTURE's.
            int recFlags = s.PolyFlags | texFlags(n.Surf);
            // Every node of a surface computes the same flags, so all its nodes agree on the key
            // shape used below and in RecordOf.
            if ((recFlags & PF_NoMergeMask) != 0) _noMerge.Add(n.Surf);
            bool mirrorFallback = UEOcclusion.MirrorFallsBack(recFlags);
            if ((s.PolyFlags & PF_Invisible) != 0) continue;
            // Unlit surfaces have no lightmap block.
            if ((recFlags & PF_Unlit) != 0 ||
                // Translucent surfaces are blended, not lightmap-modulated;
                // mirror fallbacks are kept.
                (recFlags & PF_Translucent) != 0 && !mirrorFallback) continue;
            // Mirror-fallback nodes are tracked per node; Update lets them through only in frames
            // that reflag them.
            if (mirrorFallback) _translucentMirror.Add(i);
            // Only lightmaps with positive clamps give tiles; a node failing this never enters
            // _byNode and gets no record.
            if (s.LightMap >= 0 && s.LightMap < _g.LightMaps.Length &&
                _g.LightMaps[s.LightMap] is { UClamp: > 0, VClamp: > 0 } lmap)
            {
                if (!ByLightMap.TryGetValue(s.LightMap, out Surf of))
                {
                    var surface = new SurfLightmap.Surface
                    {
                        B = g.Points[s.PBase], U = g.Vectors[s.VTextureU],
                        V = g.Vectors[s.VTextureV], N = g.Vectors[s.VNormal]
                    };
                    var map = new SurfLightmap.Map
                    {
                        PanX = lmap.Pan.x, PanY = lmap.Pan.y,
                        UScale = lmap.UScale, VScale = lmap.VScale
                    };
                    // Computed once per lightmap index; later nodes on the same lightmap reuse it.
                    SurfLightmap.Basis basis = SurfLightmap.ComputeBasis(in surface, in map);
                    ByLightMap[s.LightMap] = of = new Surf
                    {
                        LightMap = s.LightMap, UClamp = lmap.UClamp, VClamp = lmap.VClamp,
                        Basis = basis
                    };
                }
                _byNode[i] = of;
                // mergeRec is true for _noMerge surfaces, and then the key carries the node index
                // instead of the surface index.
                bool mergeRec = _noMerge.Contains(n.Surf);
                // Zone1 is visited before Zone0, so when both records are new the front zone gets
                // the lower Key.
                foreach (int z in new[] { n.Zone1, n.Zone0 })
                {
                    if (!fogZones.Contains(z)) continue;
                    var k = (mergeRec, mergeRec ? i : n.Surf, z);
                    if (!_recordOf.ContainsKey(k))
                    {
                        // Key is read before the Add, so it equals the record's index in Records.
                        Records.Add(_recordOf[k] = new Record { Key = Records.Count, Of = of });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the constructor's key; returns null for node and zone pairs never recorded, such as
    /// a non-fog zone.
    /// </summary>
    Record? RecordOf(int node, int zone)
    {
        int n = _g.Nodes[node].Surf;
        bool merge = _noMerge.Contains(n);
        return _recordOf.TryGetValue((merge, merge ? node : n, zone), out Record? r) ? r : null;
    }

    public static Dictionary<int, int> ObjectsByExport(IReadOnlyList<ActorSnapshot> actors) =>
        FillObjectsByExport(actors, new Dictionary<int, int>());

    public static Func<int, (bool, UEVector, int)> LightsByExport(IReadOnlyList<ActorSnapshot> actors)
    {
        var by = new Dictionary<int, (UEVector, int)>(actors.Count);
        FillLightsByExport(actors, by);
        return LightLookup(by);
    }

    /// <summary>
    /// Unknown exports give (false, default, 0); FrameStaticVolumetric treats false as an error.
    /// </summary>
    public static Func<int, (bool, UEVector, int)> LightLookup(
        Dictionary<int, (UEVector Pos, int Radius)> by) =>
        ex => by.TryGetValue(ex, out var v) ? (true, v.Pos, v.Radius) : (false, default, 0);

    /// <summary>
    /// Walks the frame's volumetric leaves in order, up to leafCount when it is not negative. Each
    /// leaf's lights are a zero-terminated run of LightExports starting at LeafVolumetric[leaf],
    /// and a negative start means none. The result holds the joined static exports and is empty
    /// when either table is absent.
    /// </summary>
    public static HashSet<int> FrameStaticVolumetric(StaticGeometry g, UESceneNode fr,
        Func<int, (bool, UEVector, int)> lightOf, int leafCount = -1, HashSet<int>? dynamic = null,
        IReadOnlyDictionary<int, int>? objectOf = null, Action<bool, int, int>? joined = null)
    {
        var joinLights = new HashSet<int>();
        if (g.LeafVolumetric == null || g.LightExports == null) return joinLights;
        var seen = new HashSet<int>(); // ULevel::Model->Lights holds each desired light once
        var countedObjects = new HashSet<int>(); // PrivateStaticVolumetricLightCount is one per object
        int dyn = 0;
        UEVector cam = fr.Coords.Origin;
        // Example: with 12 listed leaves, leafCount -1 visits 12, leafCount 5 visits 5, and
        // leafCount 20 still visits 12.
        int vis = leafCount < 0 ? fr.VolumetricLeaves.Count : Math.Min(leafCount, fr.VolumetricLeaves.Count);
        for (int li = 0; li < vis; li++)
        {
            int leaf = fr.VolumetricLeaves[li];
            // Every reachable leaf must be mapped.
            if (leaf is < 0 || leaf >= g.LeafVolumetric.Length)
                throw new InvalidOperationException(
                    $"LeafVolumetricLighting: leaf {leaf} outside Model->Leaves " +
                    $"({g.LeafVolumetric.Length})");
            for (int k = g.LeafVolumetric[leaf]; k >= 0 && g.LightExports[k] != 0; k++)
            {
                int ex = g.LightExports[k];
                // An export is marked seen before the object test, so one dropped as a duplicate
                // object is not reconsidered from a later leaf.
                if (!seen.Add(ex))
                    continue;
                // Exports mapping to an already counted object are dropped; exports absent from
                // objectOf are never merged this way.
                if (objectOf != null && objectOf.TryGetValue(ex, out int countedObject) &&
                    !countedObjects.Add(countedObject)) continue;
                (bool, UEVector pos, int radius) l = lightOf(ex);
                if (!l.Item1)
                    throw new InvalidOperationException(
                        $"LeafVolumetricLighting: Model->Lights export {ex} is not a level actor");
                // A light whose sphere contains the camera joins without plane tests. Example:
                // with R 100, a camera 80 away joins at once, and one 150 away goes to the plane
                // test.
                float R = FogMap.WorldVolumetricRadius(l.radius);
                float dx = l.pos.x - cam.x, dy = l.pos.y - cam.y, dz = l.pos.z - cam.z;
                if (R * R < dz * dz + dy * dy + dx * dx)
                {
                    bool culled = false;
                    // Only the first four view planes are used; the light is culled when its
                    // centre lies more than R behind any of them, e.g. d = -120 with R = 100.
                    for (int p = 0; p < 4 && !culled; p++)
                    {
                        (UEVector Normal, float D) plane = fr.ViewPlanes[p];
                        float d = plane.Normal.z * l.pos.z + plane.Normal.x * l.pos.x +
                            l.pos.y * plane.Normal.y - plane.D;
                        culled = d < -R;
                    }
                    if (culled) continue; // not selected: neither downsampled nor counted
                }
                joinLights.Add(ex);
                // Static joins are reported as (false, export, leaf position).
                if (joined != null) joined(false, ex, li);
            }
            // A leaf-key-sorted actor joins when the leaf index reaches its key,
            // whether or not that leaf's light list is recorded.
            for (; dyn < fr.VolumetricDynamic.Count && fr.VolumetricDynamic[dyn].Item1 <= li; dyn++)
                if (countedObjects.Add(fr.VolumetricDynamic[dyn].Item2))
                {
                    // The loop needs VolumetricDynamic ordered by Item1; keys past the last
                    // visited position never join, and objects already counted through a static
                    // light are skipped.
                    @dynamic?.Add(fr.VolumetricDynamic[dyn].Item2);
                    if (joined != null) joined(true, fr.VolumetricDynamic[dyn].Item2, li);
                }
        }
        return joinLights;
    }

    /// <summary>
    /// Returns -1 for translucent polygons, for nodes without a lightmap Surf and for zones without
    /// a record; otherwise the record Key used in Tiles.
    /// </summary>
    public int FogRecord(int node, int zone, int polyFlags)
    {
        if ((polyFlags & PF_Translucent) != 0 || !_byNode.ContainsKey(node)) return -1;
        return RecordOf(node, zone)?.Key ?? -1;
    }

    /// Emits one <see cref="FogMap"/> tile per fog record drawn in each frame,
    /// consuming the frame's retained polygons.
    public void Update(UESceneNode master, IReadOnlyList<ActorSnapshot> actors, float levelBrightness)
    {
        Tiles.Clear();
        RecordPolys.Clear();
        // A null master leaves Tiles and RecordPolys empty.
        if (master == null) return;
        // Walk the FULL sectored tree, not the master alone.
        var frames = new List<UESceneNode>();
        // Pre-order walk: a frame comes before its children, and this order fixes each frame's
        // index in Tiles and RecordPolys.
        void Walk(UESceneNode f)
        {
            frames.Add(f);
            foreach (UESceneNode c in f.Children) Walk(c);
        }
        Walk(master);
        LastLights = 0;
        // Refilled each Update; the cached lookup below reads the new contents.
        FillLightsByExport(actors, _lightsBy);
        Func<int, (bool, UEVector, int)> lightOf = _lightOf ??= LightLookup(_lightsBy);
        // Built on the first frame that has fog records, then reused for later frames.
        Dictionary<int, int>? objectOf = null;
        foreach (UESceneNode fr in frames)
        {
            var perTile = new Dictionary<int, byte[]>();
            // Added before any skip, so Tiles and RecordPolys stay aligned with frames.
            Tiles.Add(perTile);
            var skylights = new List<Record>();
            var dests = new Dictionary<int, List<int>>();
            var drawnCounts = new Dictionary<int, int>();
            RecordPolys.Add(drawnCounts);
            HashSet<int>? owner = null;
            foreach ((int, int, int) rf in fr.Reflagged)
                (owner ??= []).Add(rf.Item2);
            for (int d = 0; d < fr.DrawnPolys.Count; d++)
            {
                var (lead, node, pts, back) = fr.DrawnPolys[d];
                if (!_byNode.ContainsKey(node)) continue;
                if (_translucentMirror.Contains(node))
                {
                    if (owner?.Contains(node) != true) continue;
                }
                // Back-facing polygons use Zone0 and front-facing ones Zone1, the two zones the
                // constructor recorded.
                int z = back ? _g.Nodes[node].Zone0 : _g.Nodes[node].Zone1;
                if (!_fogZones.Contains(z)) continue;
                // Non-null: the node is in _byNode and z is a fog zone, and the constructor made a
                // record for each fog zone of such a node.
                LevelFogMaps.Record r = RecordOf(node, z)!;
                if (!perTile.ContainsKey(r.Key))
                {
                    // Null marks the record as seen in this frame; skylights keeps first-drawn
                    // order, and the bytes are filled later.
                    perTile[r.Key] = null;
                    skylights.Add(r);
                    dests[r.Key] = [];
                }
                // Each polygon is tested against its own record.
                dests[r.Key].Add(d);
                // Always the number of this record's polygons drawn in the frame so far.
                drawnCounts[r.Key] = dests[r.Key].Count;
            }
            // Frames with no fog records skip light selection but keep their empty entries.
            if (skylights.Count == 0) continue;
            // Lights and the basis are projected onto X, the negated Y axis and Z of the frame.
            UEVector o = fr.Coords.Origin, X = fr.Coords.X, Y = -fr.Coords.Y, Z = fr.Coords.Z;
            var dynamicLights = new HashSet<int>();
            var joinStatic = new Dictionary<int, int>();
            var joinDynamic = new Dictionary<int, int>();
            HashSet<int> staticVolumetricLights = FrameStaticVolumetric(_g, fr, lightOf, -1, dynamicLights,
                objectOf ??= FillObjectsByExport(actors, _objectsBy),
                (dynamic, key, leaf) => (dynamic ? joinDynamic : joinStatic)[key] = leaf);
            _lights.Clear();
            var tls = new List<int>();      // per emitted light: join leaf index
            var tpos = new List<UEVector>();// per emitted light: zone-frame position
            var tr = new List<int>();       // per emitted light: radius
            foreach (ActorSnapshot a in actors)
            {
                if (a.Destroyed || a.Light.Type == 0 || a.Light.Brightness <= 0) continue;
                bool dyn = dynamicLights.Contains(a.ObjectId);
                // Only lights joined this frame pass, so joinDynamic or joinStatic below always
                // holds their key.
                if (!dyn && !(a.ExportIndex > 0 && staticVolumetricLights.Contains(a.ExportIndex))) continue;
                UEVector w = a.Location;
                var rel = new UEVector(w.x - o.x, w.y - o.y, w.z - o.z);
                float lx = Dot(rel, X), ly = Dot(rel, Y), lz = Dot(rel, Z);
                _lights.Add(FogMap.FromSnapshot(in a, lx, ly, lz, levelBrightness));
                float dx = w.x - o.x, dy = w.y - o.y, dz = w.z - o.z;
                // tpos uses the un-negated Y axis; both branches compute the same dot products,
                // with the terms summed in a different order.
                tpos.Add(dyn
                    ? new UEVector(dx * fr.Coords.X.x + dy * fr.Coords.X.y + dz * fr.Coords.X.z,
                        dx * fr.Coords.Y.x + dy * fr.Coords.Y.y + dz * fr.Coords.Y.z,
                        dx * fr.Coords.Z.x + dy * fr.Coords.Z.y + dz * fr.Coords.Z.z)
                    : new UEVector(dz * fr.Coords.X.z + dy * fr.Coords.X.y + dx * fr.Coords.X.x,
                        dz * fr.Coords.Y.z + dy * fr.Coords.Y.y + dx * fr.Coords.Y.x,
                        dz * fr.Coords.Z.z + dy * fr.Coords.Z.y + dx * fr.Coords.Z.x));
                tls.Add(dyn ? joinDynamic[a.ObjectId] : joinStatic[a.ExportIndex]);
                tr.Add(a.Light.VolumeRadius);
            }
            LastLights += _lights.Count;
            // Passed by ref to every Build of this frame and reset to zero for each frame.
            int used = 0;
            foreach (Record r in skylights)
            {
                var sl = new List<FogMap.Light>();
                // A light reaches the record if, for at least one of its polygons, it joined at a
                // leaf position below the polygon's dl and passes that polygon's edge test; the
                // break adds it at most once.
                for (int i = 0; i < _lights.Count; i++)
                    foreach (int d in dests[r.Key])
                    {
                        var (dl, edges) = fr.DrawnPolyVolumetrics[d];
                        if (!(tls[i] < dl && UEOcclusion.PassesEdges(edges, tpos[i], tr[i]))) continue;
                        sl.Add(_lights[i]);
                        break;
                    }
                // A record no light reached loses its RecordPolys entry but still gets a tile.
                if (sl.Count == 0)
                {
                    drawnCounts.Remove(r.Key);
                }
                FogMap.SortFarFirst(sl);
                // Four bytes per texel; a 16 by 8 lightmap gives 512 bytes.
                var data = new byte[r.Of.UClamp * r.Of.VClamp * 4];
                SurfLightmap.Basis b = r.Of.Basis;
                // The basis start is taken relative to the frame origin before projection, while
                // the U and V steps are projected unchanged.
                var o2 = new UEVector(b.StartX - o.x, b.StartY - o.y, b.StartZ - o.z);
                var us = new UEVector(b.UsX, b.UsY, b.UsZ);
                var vs = new UEVector(b.VsX, b.VsY, b.VsZ);
                FogMap.Build(sl, r.Of.UClamp, r.Of.VClamp,
                    Dot(o2, X), Dot(o2, Y), Dot(o2, Z),
                    Dot(us, X), Dot(us, Y), Dot(us, Z),
                    Dot(vs, X), Dot(vs, Y), Dot(vs, Z),
                    data, ref used);
                perTile[r.Key] = data;
            }
        }
    }

    static float Dot(UEVector a, UEVector b) => a.x * b.x + a.y * b.y + a.z * b.z;
}
