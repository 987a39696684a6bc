namespace ZALMERA.UEScript;

/// <summary>
/// The surface lightmaps of one geometry, lit at run time by the rules of
/// <see cref="LevelSurfLightmap"/> and <see cref="SurfLightmap"/>: one tile per (lightmap, zone)
/// holding the static pack (zone ambient plus the steady static lights through their shadow
/// masks) or, while animated or dynamic lights touch it, the frame pack built on top of it.
/// Each <see cref="Update"/> leaves in <see cref="Tiles"/> only the tiles whose pixels changed.
/// </summary>
public sealed class LevelSurfLightmapRuntime
{
    /// <summary>One lightmap's texels for one zone, 3 bytes (R, G, B) per texel, each 0..127;
    /// Frame marks a frame pack.</summary>
    public sealed class Tile
    {
        public int LightMap, Zone, Width, Height;
        public byte[] Rgb;
        public bool Frame;
    }

    /// <summary>Tiles changed by the last <see cref="Update"/>.</summary>
    public readonly List<Tile> Tiles = new();

    /// <summary>What the lightmaps could not do, each reason once.</summary>
    public readonly List<string> Refusals = new();

    /// <summary>Lightmaps that took at least one dynamic light in the last update.</summary>
    public int DynamicLightmaps { get; private set; }

    sealed class ZoneState
    {
        public int Zone;
        public UEVector[] StaticAcc, FrameAcc;
        public bool Built, LastFrame;
        public int StaticKey;
    }

    sealed class LightMapState
    {
        public int LightMap;
        public SurfLightmap.Surface Surface;
        public SurfLightmap.Map Map;
        public SurfLightmap.Basis Basis;
        public StaticLightMap Index;
        public int[] Surfs;
        public int[] Exports;
        public float[][] Shadows;
        public ZoneState[] Zones;
    }

    readonly byte[] _lightBits;
    readonly List<LightMapState> _maps = new();
    readonly List<MoverMode3.LightIn?> _list = new();
    readonly List<LevelSurfLightmap.Entry> _accepted = new();
    readonly Dictionary<int, int> _byExport = new();
    readonly Dictionary<int, int> _byId = new();
    readonly HashSet<int> _dynSeen = new();
    int _missing;

    public LevelSurfLightmapRuntime(StaticGeometry g, byte[] lightBits)
    {
        _lightBits = lightBits ?? Array.Empty<byte>();
        int[][] zones = LevelSurfLightmap.ZonesOfLightMaps(g, nearBack: true);
        var surfsOf = new List<int>[g.LightMaps.Length];
        for (int s = 0; s < g.Surfaces.Length; s++)
        {
            int lm = g.Surfaces[s].LightMap;
            if (lm >= 0 && lm < g.LightMaps.Length) (surfsOf[lm] ??= new List<int>()).Add(s);
        }
        for (int lm = 0; lm < g.LightMaps.Length; lm++)
        {
            StaticLightMap index = g.LightMaps[lm];
            // An empty map is never sampled, and a map no surface uses has no plane to light.
            if (index.UClamp <= 0 || index.VClamp <= 0 || surfsOf[lm] == null) continue;
            // The first surface of the map gives its plane; every surface of one map shares it.
            StaticSurface first = g.Surfaces[surfsOf[lm][0]];
            var st = new LightMapState
            {
                LightMap = lm,
                Surface = LevelSurfLightmap.SurfaceOf(g, in first),
                Map = LevelSurfLightmap.MapOf(in index),
                Index = index,
                Surfs = surfsOf[lm].ToArray(),
                Exports = ExportsOf(g, index.LightActors),
            };
            st.Basis = SurfLightmap.ComputeBasis(in st.Surface, in st.Map);
            st.Shadows = new float[st.Exports.Length][];
            // A map in no zone is one tile under zone -1, as the atlas places it.
            int[] z = zones[lm].Length > 0 ? zones[lm] : [-1];
            st.Zones = new ZoneState[z.Length];
            for (int i = 0; i < z.Length; i++) st.Zones[i] = new ZoneState { Zone = z[i] };
            _maps.Add(st);
        }
    }

    /// <summary>The lightmap's static light list: export indices from LightActors up to the
    /// terminating 0; none for a negative start.</summary>
    static int[] ExportsOf(StaticGeometry g, int start)
    {
        var l = new List<int>();
        if (start >= 0 && g.LightExports != null)
            for (int k = start; k < g.LightExports.Length && g.LightExports[k] != 0; k++) l.Add(g.LightExports[k]);
        return l.ToArray();
    }

    /// <summary>Drops the tiles of the last update (nothing changed this frame).</summary>
    public void ClearTiles() => Tiles.Clear();

    /// <summary>
    /// Lights every lightmap for the frame. The list of a lightmap is its static lights (matched
    /// to the frame's live actors by export index; a missing one keeps its slot as null) followed
    /// by the dynamic lights the frame linked to its surfaces (<paramref name="dyn"/>: surface →
    /// light object ids). A zone's static pack is rebuilt when its ambient, the level brightness
    /// or its steady lights change; a frame pack is built every update while an animated or
    /// dynamic light is accepted, and the static pack is emitted again once none is.
    /// </summary>
    public void Update(WorldFrame frame, SurfLightmap.FrameFx fx, Func<int, (int, int, int)> zoneAmbient,
        IReadOnlyDictionary<int, int[]> dyn)
    {
        Tiles.Clear();
        DynamicLightmaps = 0;
        _byExport.Clear();
        _byId.Clear();
        var actors = frame?.Actors ?? Array.Empty<ActorSnapshot>();
        for (int i = 0; i < actors.Count; i++)
        {
            ActorSnapshot a = actors[i];
            if (a.Destroyed) continue;
            if (a.ExportIndex > 0) _byExport[a.ExportIndex] = i;
            _byId[a.ObjectId] = i;
        }
        bool noDynamicLights = fx?.NoDynamicLights ?? false;
        foreach (LightMapState st in _maps)
        {
            _list.Clear();
            _dynSeen.Clear();
            foreach (int ex in st.Exports)
            {
                _dynSeen.Add(ex);
                _list.Add(_byExport.TryGetValue(ex, out int ai) ? MoverMode3.FromSnapshot(actors[ai]) : null);
            }
            bool dynamic = false;
            if (dyn != null)
                foreach (int s in st.Surfs)
                {
                    if (!dyn.TryGetValue(s, out int[] ids) || ids == null) continue;
                    foreach (int id in ids)
                    {
                        // A linked light that is not in the frame keeps a null slot.
                        if (!_byId.TryGetValue(id, out int ai))
                        {
                            _list.Add(null);
                            continue;
                        }
                        ActorSnapshot la = actors[ai];
                        // A light already in the static list, or linked through another surface
                        // of the same map, is taken once.
                        if (la.ExportIndex > 0 ? !_dynSeen.Add(la.ExportIndex) : !_dynSeen.Add(-1 - la.ObjectId)) continue;
                        _list.Add(MoverMode3.FromSnapshot(in la));
                    }
                }
            bool framed = LevelSurfLightmap.Classify(_list, _accepted, ref _missing, noDynamicLights);
            foreach (LevelSurfLightmap.Entry e in _accepted)
                if (e.Cat == 2) { dynamic = true; break; }
            if (dynamic) DynamicLightmaps++;
            if (framed && fx == null)
            {
                // The frame pack reads the frame's randoms and clock; without them only the
                // static pack is shown.
                const string refusal = "surface lightmaps: animated or dynamic lights without the frame's effects (FrameFx) — static pack only";
                if (!Refusals.Contains(refusal)) Refusals.Add(refusal);
                framed = false;
            }
            int staticKey = StaticKeyOf(fx);
            int px = st.Map.Width * st.Map.Height;
            foreach (ZoneState z in st.Zones)
            {
                (int h, int s, int b) = zoneAmbient(z.Zone);
                UEVector seed = SurfLightmap.AmbientSeed(h, s, b);
                int key = HashCode.Combine(staticKey, seed.x, seed.y, seed.z);
                bool rebuilt = false;
                if (!z.Built || z.StaticKey != key)
                {
                    z.StaticAcc ??= new UEVector[px];
                    LevelSurfLightmap.FillStatic(z.StaticAcc, in st.Surface, in st.Map, in st.Basis, seed,
                        _list, _accepted, i => ShadowOf(st, i), fx);
                    z.Built = true;
                    z.StaticKey = key;
                    rebuilt = true;
                }
                if (framed)
                {
                    z.FrameAcc ??= new UEVector[px];
                    LevelSurfLightmap.FillFrame(z.FrameAcc, z.StaticAcc, in st.Surface, in st.Map, in st.Basis,
                        _list, _accepted, i => ShadowOf(st, i), fx);
                    Tiles.Add(TileOf(st, z.Zone, z.FrameAcc, true));
                }
                else if (rebuilt || z.LastFrame)
                {
                    Tiles.Add(TileOf(st, z.Zone, z.StaticAcc, false));
                }
                z.LastFrame = framed;
            }
        }

        // The steady lights, level brightness and accepted list make up the static pack's key.
        int StaticKeyOf(SurfLightmap.FrameFx f)
        {
            var hc = new HashCode();
            hc.Add(f?.LevelBrightness ?? 1f);
            foreach (LevelSurfLightmap.Entry e in _accepted)
            {
                if (e.Cat != 0) continue;
                MoverMode3.LightIn l = _list[e.ListIndex].Value;
                hc.Add(e.ListIndex);
                hc.Add(l.L.Pos.x); hc.Add(l.L.Pos.y); hc.Add(l.L.Pos.z);
                hc.Add(l.L.DrawScale); hc.Add(l.Scale);
                hc.Add(l.L.Pitch); hc.Add(l.L.Yaw); hc.Add(l.L.Roll);
                hc.Add(l.L.Type | (l.L.Effect << 8) | (l.L.Brightness << 16) | (l.L.Hue << 24));
                hc.Add(l.L.Saturation | (l.L.Radius << 8) | (l.L.RadiusInner << 16) | (l.L.Cone << 24));
                hc.Add(l.L.DarkLight); hc.Add(l.L.Source);
            }
            return hc.ToHashCode();
        }
    }

    /// <summary>The expanded shadow mask of a static list entry; null (full light) for entries
    /// past the static list or maps without shadow data.</summary>
    float[] ShadowOf(LightMapState st, int listIndex)
    {
        if (listIndex >= st.Exports.Length || st.Index.DataOffset < 0) return null;
        return st.Shadows[listIndex] ??= LevelSurfLightmap.ExpandShadowMask(_lightBits,
            LevelSurfLightmap.ShadowOffset(in st.Index, listIndex), st.Map.Width, st.Map.Height);
    }

    static Tile TileOf(LightMapState st, int zone, UEVector[] acc, bool frame)
    {
        int px = st.Map.Width * st.Map.Height;
        var rgb = new byte[px * 3];
        for (int i = 0; i < px; i++)
        {
            rgb[i * 3] = SurfLightmap.EncodeChan(acc[i].x);
            rgb[i * 3 + 1] = SurfLightmap.EncodeChan(acc[i].y);
            rgb[i * 3 + 2] = SurfLightmap.EncodeChan(acc[i].z);
        }
        return new Tile
        {
            LightMap = st.LightMap, Zone = zone, Width = st.Map.Width, Height = st.Map.Height,
            Rgb = rgb, Frame = frame,
        };
    }
}
