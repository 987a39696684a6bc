/*
 * Rebuilds lightmap tiles for movers flagged bDynamicLightMover so that their lighting follows
 * them as they move. The constructor walks each such mover's nodes once. For every face with a
 * usable lightmap it caches the local-space base, axes and normal, the first zone and the tracker
 * surface. Each Update call maps the frame's live actors, then gathers for each mover the static
 * lights of its leaf and the dynamic lights linked to its tracker surfaces. It hashes pose and
 * lights into a key and only rebuilds when that key changed: it transforms the cached faces to
 * world space, fills them and encodes RGB tiles.
 */
using UELib.Core;

namespace ZALMERA.UEScript;

public sealed class MoverMode3Lightmaps
{
    private readonly UELevelRuntime _rt;
    private readonly List<Entry> _movers = new List<Entry>();
    /// <summary>
    /// Reused by every Update; the returned enumerable is this list, so a caller must consume it
    /// before the next Update clears it.
    /// </summary>
    private readonly List<LevelSurfLightmapRuntime.Tile> _out = new List<LevelSurfLightmapRuntime.Tile>();
    /// <summary>
    /// Rebuilt on each Update: export index to position in the frame's actor list, for live actors
    /// with a positive export index only; a later duplicate overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<int, int> _byExport = new Dictionary<int, int>();
    private readonly Dictionary<int, int> _indexOfId = new Dictionary<int, int>();
    private readonly List<MoverMode3.LightIn> _leaf = new List<MoverMode3.LightIn>();
    /// <summary>
    /// Doubles as a seen-set keyed by ObjectId: leaf lights are added with a default value and
    /// dynamic lights with their converted light, so each light enters a mover's list at most once.
    /// </summary>
    private readonly Dictionary<int, MoverMode3.LightIn> _byId = new Dictionary<int, MoverMode3.LightIn>();
    /// <summary>
    /// ObjectIds in insertion order; the first _leaf.Count entries are the leaf lights.
    /// </summary>
    private readonly List<int> _order = new List<int>();
    /// <summary>
    /// Combined light list for the current mover; KeyOf reads it, so it must be filled before the
    /// key is computed.
    /// </summary>
    private readonly List<MoverMode3.LightIn> _all = new List<MoverMode3.LightIn>();

    public int Movers => _movers.Count;

    /// <summary>
    /// Cumulative over all Update calls, one per emitted tile; never reset.
    /// </summary>
    public int TilesBuilt { get; private set; }

    /// <summary>
    /// Cumulative; counts dynamic lights only for movers that were actually rebuilt.
    /// </summary>
    public int DynamicApplied { get; private set; }

    public MoverMode3Lightmaps(UELevelRuntime rt, UEMoverGeometry geo, Func<UEObject, int, int> trackerSurfOf)
    {
        _rt = rt;
        StaticGeometry g = geo.Geometry;
        int[][] plan = LevelSurfLightmap.ZonesOfLightMaps(g, false);
        foreach (UEMoverGeometry.Mover mv in geo.Movers)
        {
            // Movers without bDynamicLightMover are never tracked and never produce tiles.
            if (!UEInterpreter.ToBool(mv.Actor.GetProp("bDynamicLightMover")))
            {
                continue;
            }

            Entry entry = new Entry { Actor = mv.Actor };
            // Walks the mover's contiguous node range and adds one face per node, so nodes sharing
            // a surface each add a face.
            for (int n = mv.FirstNode; n < mv.FirstNode + mv.NodeCount; n++)
            {
                StaticSurface sf = g.Surfaces[g.Nodes[n].Surf];
                // An out-of-range lightmap index or a zero clamp leaves nothing to relight, so the
                // face is dropped.
                if (sf.LightMap < 0 || sf.LightMap >= g.LightMaps.Length)
                {
                    continue;
                }

                StaticLightMap l = g.LightMaps[sf.LightMap];
                if (l.UClamp <= 0 || l.VClamp <= 0)
                {
                    continue;
                }

                // The zone is the first one the plan lists for this lightmap, or -1 when the plan
                // lists none.
                entry.Faces.Add(new Face
                {
                    LightMap = sf.LightMap,
                    Zone = plan[sf.LightMap].Length > 0 ? plan[sf.LightMap][0] : -1,
                    B = geo.LocalOfPoint[sf.PBase], U = geo.LocalOfVector[sf.VTextureU],
                    V = geo.LocalOfVector[sf.VTextureV], N = geo.LocalOfVector[sf.VNormal],
                    Map = LevelSurfLightmap.MapOf(l),
                    TrackerSurf = trackerSurfOf.Invoke(mv.Actor, geo.PolyOfSurf[g.Nodes[n].Surf]),
                });
            }

            // A mover left with no usable face is not stored, so Update never visits it.
            if (entry.Faces.Count > 0)
            {
                _movers.Add(entry);
            }
        }
    }

    /// <summary>
    /// Relights the faces of every bDynamicLightMover at its current pose: the lights permeating
    /// the mover's leaf and the dynamic lights the frame linked to its tracker surfaces, on top of
    /// its zone's ambient, with no shadow masks. A mover whose pose and lights are unchanged since
    /// its last tiles (same key) emits nothing.
    /// </summary>
    public IEnumerable<LevelSurfLightmapRuntime.Tile> Update(WorldFrame frame, SurfLightmap.FrameFx fx,
        IReadOnlyDictionary<int, int[]> surfDyn)
    {
        _out.Clear();
        var actors = frame?.Actors;
        if (actors == null || _movers.Count == 0) return _out;
        _byExport.Clear();
        _indexOfId.Clear();
        for (int i = 0; i < actors.Count; i++)
        {
            if (actors[i].Destroyed) continue;
            if (actors[i].ExportIndex > 0) _byExport[actors[i].ExportIndex] = i;
            _indexOfId[actors[i].ObjectId] = i;
        }
        // Null before any static world exists; the leaf lights are then skipped and only linked
        // dynamic lights are gathered.
        StaticGeometry level = _rt.LatestWorldStatic?.Geometry;
        bool noDynamicLights = fx?.NoDynamicLights ?? false;
        // Created once per Update and handed to Classify for each mover in turn, together with
        // missing.
        var accepted = new List<LevelSurfLightmap.Entry>();
        var listed = new List<MoverMode3.LightIn?>();
        int missing = 0;
        foreach (Entry e in _movers)
        {
            // A mover whose actor is absent or destroyed this frame is skipped and keeps its
            // previous key.
            if (!_indexOfId.TryGetValue(e.Actor.ObjectId, out int mi)) continue;
            ActorSnapshot me = actors[mi];
            // The leaf's static lights first, in chain order, then the linked dynamic lights.
            _leaf.Clear();
            _byId.Clear();
            _order.Clear();
            // The chain starts at the leaf's LeafPermeating entry and runs through LightExports
            // until a zero entry or the array end; each export is resolved to a live actor.
            if (level?.LeafPermeating != null && level.LightExports != null
                && me.Leaf >= 0 && me.Leaf < level.LeafPermeating.Length && level.LeafPermeating[me.Leaf] >= 0)
                for (int k = level.LeafPermeating[me.Leaf]; k < level.LightExports.Length && level.LightExports[k] != 0; k++)
                    if (_byExport.TryGetValue(level.LightExports[k], out int li) && _byId.TryAdd(actors[li].ObjectId, default))
                    {
                        _leaf.Add(MoverMode3.FromSnapshot(actors[li]));
                        _order.Add(actors[li].ObjectId);
                    }
            int dynamicCount = 0;
            // A light linked to several faces of the same mover is added and counted only once.
            if (surfDyn != null)
                foreach (Face f in e.Faces)
                    if (f.TrackerSurf >= 0 && surfDyn.TryGetValue(f.TrackerSurf, out int[] ids) && ids != null)
                        foreach (int id in ids)
                            if (_indexOfId.TryGetValue(id, out int li) && _byId.TryAdd(id, default))
                            {
                                _byId[id] = MoverMode3.FromSnapshot(actors[li]);
                                _order.Add(id);
                                dynamicCount++;
                            }
            _all.Clear();
            _all.AddRange(_leaf);
            // Dynamic lights follow the leaf lights in the order they were first met.
            for (int k = _leaf.Count; k < _order.Count; k++) _all.Add(_byId[_order[k]]);
            ulong key = KeyOf(in me, fx, frame.Tick);
            // An equal key means the same pose and lights, so nothing is emitted; a stored key of
            // 0 never matches, which forces the first build.
            if (key == e.Key && e.Key != 0) continue;
            e.Key = key;
            listed.Clear();
            foreach (MoverMode3.LightIn l in _all) listed.Add(l);
            // Frame filling is used only when Classify reports it and a FrameFx was supplied.
            bool framed = LevelSurfLightmap.Classify(listed, accepted, ref missing, noDynamicLights) && fx != null;
            (int h, int s, int b) = _rt.ZoneAmbientHSB(me.ZoneNumber);
            UEVector seed = SurfLightmap.AmbientSeed(h, s, b);
            BrushCoords toWorld = UELevelRuntime.BrushToWorld(e.Actor);
            foreach (Face f in e.Faces)
            {
                var surface = new SurfLightmap.Surface
                {
                    B = toWorld.TransformPoint(f.B), U = toWorld.TransformVector(f.U),
                    V = toWorld.TransformVector(f.V), N = toWorld.TransformVector(f.N),
                };
                SurfLightmap.Basis basis = SurfLightmap.ComputeBasis(in surface, in f.Map);
                int px = f.Map.Width * f.Map.Height;
                var acc = new UEVector[px];
                LevelSurfLightmap.FillStatic(acc, in surface, in f.Map, in basis, seed, listed, accepted, _ => null, fx);
                if (framed)
                {
                    // FillFrame reads the static result and writes a fresh buffer, which then
                    // replaces acc.
                    var frameAcc = new UEVector[px];
                    LevelSurfLightmap.FillFrame(frameAcc, acc, in surface, in f.Map, in basis, listed, accepted, _ => null, fx);
                    acc = frameAcc;
                }
                // Three bytes per texel in x, y, z order; a 4x2 map gives 8 texels and 24 bytes.
                var rgb = new byte[px * 3];
                for (int i = 0; i < px; i++)
                {
                    rgb[i * 3] = SurfLightmap.EncodeChan(acc[i].x);
                    rgb[i * 3 + 1] = SurfLightmap.EncodeChan(acc[i].y);
                    rgb[i * 3 + 2] = SurfLightmap.EncodeChan(acc[i].z);
                }
                _out.Add(new LevelSurfLightmapRuntime.Tile
                {
                    LightMap = f.LightMap, Zone = f.Zone, Width = f.Map.Width, Height = f.Map.Height,
                    Rgb = rgb, Frame = framed,
                });
                TilesBuilt++;
            }
            DynamicApplied += dynamicCount;
        }
        return _out;
    }

    /// <summary>
    /// Hashes everything that changes a mover's lighting with 64-bit FNV-1a over 32-bit words:
    /// pose, leaf, zone, SpecialLit, level brightness and each light in _all order. Floats hash by
    /// bit pattern, so -0 and +0 give different keys, and reordering the lights changes the key.
    /// The tick is mixed in only when some light's effect needs a frame, so animated lights rebuild
    /// on every tick while others rebuild only on a real change.
    /// </summary>
    private ulong KeyOf(in ActorSnapshot me, SurfLightmap.FrameFx? fx, int tick)
    {
        ulong h = 14695981039346656037UL;
        void Mix(uint v)
        {
            h = (h ^ v) * 1099511628211UL;
        }

        void F(float f)
        {
            Mix((uint)BitConverter.SingleToInt32Bits(f));
        }

        F(me.Location.x);
        F(me.Location.y);
        F(me.Location.z);
        Mix((uint)me.Rotation.Pitch);
        Mix((uint)me.Rotation.Yaw);
        Mix((uint)me.Rotation.Roll);
        Mix((uint)me.Leaf);
        Mix((uint)me.ZoneNumber);
        Mix(me.Light.SpecialLit ? 1u : 0u);
        if (fx != null)
        {
            F(fx.LevelBrightness);
        }

        bool live = false;
        foreach (MoverMode3.LightIn li in _all)
        {
            SurfLightmap.Light lt = li.L;
            Mix((uint)li.Export);
            F(lt.Pos.x);
            F(lt.Pos.y);
            F(lt.Pos.z);
            F(lt.DrawScale);
            F(li.Scale);
            Mix((uint)lt.Pitch);
            Mix((uint)lt.Yaw);
            Mix((uint)lt.Roll);
            // Several small light fields are shifted to 8-bit offsets and combined into one word
            // before mixing.
            Mix(lt.Type | ((uint)lt.Effect << 8) | ((uint)lt.Brightness << 16) | ((uint)lt.Hue << 24));
            Mix(lt.Saturation | ((uint)lt.Radius << 8) | ((uint)lt.RadiusInner << 16) | ((uint)lt.Cone << 24));
            Mix((uint)((lt.DarkLight ? 1u : 0u) | ((uint)lt.Source << 1)) | ((uint)lt.Period << 8) | ((uint)lt.Phase << 16));
            Mix((uint)((li.Static ? 1u : 0u) | (li.NoDelete ? 2u : 0u) | (li.DynamicLight ? 4u : 0u) | (li.SpecialLit ? 8u : 0u)));
            if (SurfLightmap.NeedsFrame(lt.Effect))
            {
                live = true;
            }
        }

        if (live)
        {
            Mix((uint)tick);
        }

        return h;
    }

    private sealed class Face
    {
        public int LightMap;
        public int Zone;
        public int TrackerSurf;
        public UEVector B, U, V, N;
        public SurfLightmap.Map Map;
    }

    /// <summary>
    /// Key stays 0 until the first build, so every mover is rebuilt on its first visible Update.
    /// </summary>
    private sealed class Entry
    {
        public UEObject Actor;
        public ulong Key;
        public List<Face> Faces = new List<Face>();
    }
}
