namespace ZALMERA.UEScript;

/// <summary>Lightmap tiles of a level's mover brushes, assembled into one headless BSP's ownership.</summary>
public sealed class UEMoverLightmaps
{
    private readonly UELevelRuntime _rt;
    public readonly UEMoverGeometry Geo;
    private readonly LevelSurfLightmapRuntime _level;
    public readonly MoverMode3Lightmaps Mode3;
    private readonly int[] _trackerSurf;
    private readonly bool[] _mode3Surf;
    public readonly List<LevelSurfLightmapRuntime.Tile> Tiles = new();
    private readonly Dictionary<int, Dictionary<int, LevelSurfLightmapRuntime.Tile>> _zoneTiles = new();
    private Dictionary<int,int>? _geoOfTracker;
    private readonly Dictionary<int,HashSet<int>> _zonesOf = new();
    private readonly Stack<HashSet<int>> _zoneSetPool = new();
    private readonly HashSet<(int a, int b, int c)> _seeds = new();
    private int[]? _shownZone, _slotZone; // zone shown per lightmap; the zone of its slot at first pick
    public LevelSurfLightmapRuntime Level => _level;
    public int ZoneSwitches, SpanningLightmaps;
    /// <summary>
    /// Builds the movers' geometry with each mover in the zone the frame shows it in, the level
    /// runtime over it, the mode-3 table, and per geometry surface its tracker surface and whether
    /// a bDynamicLightMover owns it.
    /// </summary>
    public UEMoverLightmaps(UELevelRuntime rt, WorldFrame frame)
    {
        _rt = rt;
        var zoneOfId = new Dictionary<int, int>();
        if (frame?.Actors != null)
            foreach (var a in frame.Actors) zoneOfId[a.ObjectId] = a.ZoneNumber;
        // A mover missing from the frame falls back to its own Region.
        Geo = rt.BuildMoverGeometry(m => zoneOfId.TryGetValue(m.ObjectId, out int z) ? z
            : UEInterpreter.ToInt((m.GetProp(PK.Region) as UEObject)?.GetProp(PK.ZoneNumber)));
        _level = new LevelSurfLightmapRuntime(Geo.Geometry!, Geo.LightBits);
        Mode3 = new MoverMode3Lightmaps(rt, Geo, TrackerSurfOf);
        // The geometry has one node per surface, so a surface's mover is its node's.
        int surfaces = Geo.Geometry!.Surfaces.Length;
        _trackerSurf = new int[surfaces];
        _mode3Surf = new bool[surfaces];
        for (int s = 0; s < surfaces; s++)
        {
            var mover = Geo.Movers[Geo.MoverOfNode![s]].Actor;
            _trackerSurf[s] = TrackerSurfOf(mover, Geo.PolyOfSurf[s]);
            _mode3Surf[s] = UEInterpreter.ToBool(mover.GetProp("bDynamicLightMover"));
        }
    }
    /// <summary>Advance the level and mover tiles, re-pick shown zones.</summary>
    public void Update(WorldFrame frame, SurfLightmap.FrameFx fx, Func<int,(int R,int G,int B)> zoneAmbient, IReadOnlyDictionary<int,int[]>? surfDyn)
    {
        // Tiles is rebuilt each call: base level tiles, then zone-layer tiles, then mode-3 tiles.
        Tiles.Clear();
        Dictionary<int, int[]>? assigned = null;
        // Dynamic data reaches the level runtime only for tracked, non-mode-3 surfaces, keyed by
        // geometry surface index; with none, it gets null.
        if (surfDyn is not null && surfDyn.Count > 0)
            for (int i = 0; i < _trackerSurf.Length; i++)
                if (!_mode3Surf[i] && _trackerSurf[i] >= 0 && surfDyn.TryGetValue(_trackerSurf[i], out var d)) (assigned ??= new()) [i] = d;
        _level.Update(frame, fx, zoneAmbient, assigned);
        Tiles.AddRange(_level.Tiles);
        Tiles.AddRange(ZoneLayerTiles(frame, fx, zoneAmbient));
        Tiles.AddRange(Mode3.Update(frame, fx, surfDyn));
    }
    private int TrackerSurfOf(UEObject mover, int poly)
    {
        var tb = _rt.Bsp?.Tracker is null ? null : _rt.TrackedBrushModelOf(mover);
        return tb is not null && poly >= 0 && poly < tb.Link.Length ? tb.Link[poly] : -1;
    }
    /// <summary>Zone whose tile a lightmap currently shows, -1 before the first pass.</summary>
    public int ShownZone(int lightMap) => _shownZone is not null ? _shownZone[lightMap] : -1;
    private List<LevelSurfLightmapRuntime.Tile> ZoneLayerTiles(WorldFrame frame, SurfLightmap.FrameFx fx, Func<int,(int,int,int)> zoneAmbient)
    {
        var outTiles = new List<LevelSurfLightmapRuntime.Tile>();
        var geo = Geo.Geometry!;
        if (_shownZone is null)
        {
            _shownZone = new int[geo.LightMaps.Length];
            // Seeded from each lit node's first zone; when several nodes share a lightmap, the
            // last one visited wins.
            foreach (var n in geo.Nodes) if (n.Surf >= 0 && geo.Surfaces[n.Surf].LightMap >= 0) _shownZone[geo.Surfaces[n.Surf].LightMap] = n.Zone1;
            // Frozen copy: an emitted tile keeps its slot's original zone while its pixels come
            // from the newly shown zone.
            _slotZone = (int[])_shownZone.Clone();
        }
        HeadlessBspModel? bsp = _rt.Bsp;
        if (bsp?.Tracker is null) return outTiles;
        if (_geoOfTracker is null)
        {
            _geoOfTracker = new Dictionary<int, int>();
            for (int i = 0; i < _trackerSurf.Length; i++)
                if (_trackerSurf[i] >= 0 && !_mode3Surf[i]) _geoOfTracker[_trackerSurf[i]] = i;
        }
        var geoOfTracker = _geoOfTracker; var zonesOf = _zonesOf;
        // Zone sets are recycled through the pool so the per-frame rebuild does not allocate new
        // ones.
        foreach (var s in zonesOf.Values) { s.Clear(); _zoneSetPool.Push(s); }
        zonesOf.Clear();
        // Only live nodes past the loaded count are examined.
        for (int loaded = bsp.LoadedNodeCount, n = loaded; n < bsp.LiveNodeCount; n++)
        {
            if (bsp.Tracker.NodeOwner(n) is null) continue; // map geometry: its tiles ride the base pass
            bsp.LiveNode(n, out _, out _, out _, out _, out _, out _, out _, out var sec, out _, out var zone, out _, out _, out _, out _, out _, out _, out _);
            if (!geoOfTracker.TryGetValue(sec, out var gs)) continue;
            int lm = geo.Surfaces[gs].LightMap;
            if (lm < 0) continue;
            if (!zonesOf.TryGetValue(lm, out var set)) zonesOf[lm] = set = _zoneSetPool.Count > 0 ? _zoneSetPool.Pop() : new HashSet<int>();
            set.Add(zone);
        }
        SpanningLightmaps = 0;
        var seeds = _seeds;
        foreach (var (lm, zones) in zonesOf)
        {
            // Zones with equal ambient collapse to one seed; differing ambients count as spanning
            // and leave the shown zone unchanged.
            seeds.Clear(); foreach (var z in zones) seeds.Add(zoneAmbient(z));
            if (seeds.Count > 1) { SpanningLightmaps++; continue; } // a blend, not a layer switch: keep the base tile
            // When several zones share one ambient, HashSet enumeration order picks the owner.
            int owner = -1; foreach (var z in zones) { owner = z; break; }
            // A tile is emitted only on the frame the shown zone changes; the shown zone updates
            // even when that zone's build lacks this lightmap.
            if (owner == _shownZone[lm]) continue;
            _shownZone[lm] = owner; ZoneSwitches++;
            if (TilesForZone(owner, frame, fx, zoneAmbient).TryGetValue(lm, out var global))
                outTiles.Add(new() { LightMap = global.LightMap, Zone = _slotZone![lm], Width = global.Width, Height = global.Height, Rgb = global.Rgb, Frame = global.Frame });
        }
        return outTiles;
    }
    private Dictionary<int, LevelSurfLightmapRuntime.Tile> TilesForZone(int zone, WorldFrame frame, SurfLightmap.FrameFx fx, Func<int, (int, int, int)> zoneAmbient)
    {
        // Built once per zone: the frame and fx of the first request fix the cached tiles.
        if (_zoneTiles.TryGetValue(zone, out var cached)) return cached;
        // The callback returns this zone for every argument.
        var m = _rt.BuildMoverGeometry(_ => zone);
        var rt = new LevelSurfLightmapRuntime(m.Geometry!, m.LightBits);
        rt.Update(frame, fx, zoneAmbient, null);
        var tiles = new Dictionary<int, LevelSurfLightmapRuntime.Tile>();
        foreach (var t in rt.Tiles) tiles[t.LightMap] = t;
        _zoneTiles[zone] = tiles;
        return tiles;
    }
}
