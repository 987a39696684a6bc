using System;
using System.Collections.Generic;
using System.IO;
using UELib;

namespace ZALMERA.UEScript;

/// <summary>
/// Static BSP decoded from a decompressed <c>ULevel.Model</c> serial. Preserves the full
/// node graph: the traversal needs each node's Front/Back links, not the polygon children.
/// </summary>
public sealed partial class HeadlessBspModel
{
    /// <summary>
    /// Lazily built copy of the per-node zone masks: null until ZoneMasks first runs, then kept at
    /// least as long as _nodes. FinishConstruction and DeleteTracker resize it only when it already
    /// exists.
    /// </summary>
    private ulong[] _zoneMask;
    private Plane[] _planes;
    /// <summary>
    /// Live node array, index-parallel with _planes: node i always uses plane i. Entries below
    /// LoadedNodeCount come from the file and the tracker appends its nodes after them.
    /// </summary>
    private Node[] _nodes;
    /// <summary>
    /// Flat Int32 stream of collision hulls. A node's Collision value is the offset of its hull:
    /// plane entries follow, ended by -1, and then six float bit patterns give the leaf's box as
    /// min x, y, z and max x, y, z.
    /// </summary>
    private readonly int[] _leafHulls;
    /// <summary>
    /// PolyFlags per surface with bit 0x10000000 cleared at load; kept parallel to _surfRec and
    /// _surfMaterial, and the tracker resizes all three together.
    /// </summary>
    private int[] _surfFlags;
    private SurfMaterialRef[] _surfMaterial;
    /// <summary>
    /// One actor reference per zone, read from the zone table; FindRegion reports it for the zone
    /// it lands in.
    /// </summary>
    private readonly int[] _zoneActors;
    /// <summary>
    /// May hold spare capacity after AddPoint doubles it, so only the first _pointNum entries are
    /// live points.
    /// </summary>
    private UEVector[] _points;
    /// <summary>
    /// Vertex pool: each entry is an index into _points, and a node owns the slots VertPool through
    /// VertPool + NumVertices - 1.
    /// </summary>
    private int[] _vertices;

    private const int NfNotVisBlocking = 0x00000004;
    private const int PfNotSolid = 0x00000008;

    /// <summary>Object flag marking an export that serializes a state frame first.</summary>
    private const ulong RfHasStack = 0x02000000;

    // Mutable counterparts of the live Model tables.
    private int _pointNum;
    /// <summary>
    /// Starts as the very array ParseTables.Surfs holds; Array.Resize allocates a new array, so
    /// once the tracker appends surfaces ParseTables.Surfs still has the loaded length.
    /// </summary>
    private BspSurfRecord[] _surfRec;
    /// <summary>
    /// Starts as ParseTables.Vectors; AddVector reallocates it one slot at a time.
    /// </summary>
    private UEVector[] _vectors;
    /// <summary>Snapshot made the first time the live Model is written.</summary>
    private HeadlessBspModel.Node[] _loadedNodes;
    private HeadlessBspModel.Plane[] _loadedPlanes;
    /// <summary>
    /// Copies only the first _pointNum entries, leaving out any spare capacity AddPoint created.
    /// </summary>
    private UEVector[] _loadedPoints;
    private int[] _loadedVertices;

    /// <summary>
    /// Returns the zone-mask table sized to the tracker-grown node array.
    /// </summary>
    private ulong[] ZoneMasks()
    {
        // On the first call the table is sized to the current node count and filled from the
        // parsed masks; nodes at or past LoadedNodeCount start at zero. Later calls only ever grow
        // it, never shrink it.
        if (_zoneMask == null)
        {
            _zoneMask = new ulong[_nodes.Length];
            var src = ParseTables?.NodeZoneMask
                ?? throw new InvalidOperationException("OccludeBsp: the model has no node ZoneMask");
            // Copies the smaller of the parsed length and LoadedNodeCount. Example: after the
            // tracker grows _nodes to 1112 with 300 loaded nodes, entries 0 to 299 are copied and
            // 300 to 1111 stay zero.
            System.Array.Copy(src, _zoneMask, System.Math.Min(src.Length, LoadedNodeCount));
        }
        else if (_zoneMask.Length < _nodes.Length)
        {
            // Array.Resize keeps the existing masks and zero-fills the new tail, so tracker nodes
            // added later begin with no zone bits.
            System.Array.Resize(ref _zoneMask, _nodes.Length);
        }
        return _zoneMask;
    }

    /// <summary>
    /// The node index is not range-checked here; an index past the live node count throws from the
    /// array access.
    /// </summary>
    internal void OrZoneMask(int node, ulong bits) => ZoneMasks()[node] |= bits;

    internal void SetZoneMask(int node, ulong bits) => ZoneMasks()[node] = bits;

    internal ulong ZoneMaskOf(int node) => ZoneMasks()[node];

    /// <summary><c>((QWORD)1) &lt;&lt; n</c>; zero for every n &gt;= 64.</summary>
    internal static ulong Shl64(int n) => n >= 64 ? 0UL : 1UL << n;

    /// <summary>
    /// Zones outside 0 to 63 are ignored silently, matching the 64-entry ZoneLastRenderTime array.
    /// </summary>
    internal void SetZoneLastRenderTime(int zone, float t)
    {
        if (zone >= 0 && zone < 64)
            ZoneLastRenderTime[zone] = t;
    }

    /// <summary>
    /// Packs one node's render data: plane components narrowed to float, the zone mask from
    /// ZoneMasks, and the vertex count and flags masked to their low byte.
    /// </summary>
    internal void RenderNode(int i,
        out float nx, out float ny, out float nz, out float w, out ulong zoneMask,
        out int surf, out int back, out int front, out int iPlane, out int renderBound,
        out int zone0, out int zone1, out int numVerts, out int vertPool)
    {
        var p = _planes[i];
        var n = _nodes[i];
        nx = (float)p.X; ny = (float)p.Y; nz = (float)p.Z; w = (float)p.W;
        zoneMask = ZoneMasks()[i];
        surf = n.Surf; back = n.Back; front = n.Front; iPlane = n.Plane;
        // Loaded nodes take their render bound from the parsed NodeRenderBound table, while
        // tracker nodes reuse their Link field instead. Example: with 300 loaded nodes, node 299
        // reads NodeRenderBound[299] and node 300 reads its own Link.
        renderBound = i < LoadedNodeCount ? ParseTables.NodeRenderBound[i] : n.Link;
        zone0 = n.Zone0; zone1 = n.Zone1;
        numVerts = n.NumVertices & 255;
        vertPool = n.VertPool;
    }

    /// <summary>
    /// Flags are masked to the low byte on both read and write, so bits above 0xFF never reach or
    /// leave a node through these two members.
    /// </summary>
    internal void RenderNodeFlags(int i, out int flags) => flags = _nodes[i].NodeFlags & 255;

    internal void RenderNodeLeaves(int i, out int leaf0, out int leaf1)
    { leaf0 = _nodes[i].Leaf0; leaf1 = _nodes[i].Leaf1; }

    internal void SetRenderNodeFlags(int i, int flags) => _nodes[i].NodeFlags = flags & 255;

    /// <summary>
    /// No range check: vertPool + k must fall inside the live vertex pool.
    /// </summary>
    internal int RenderVertexPoint(int vertPool, int k) => _vertices[vertPool + k];

    /// <summary>Surface PolyFlags, 0 when out of range.</summary>
    internal int SurfPolyFlagsOf(int surf)
        => surf < 0 || surf >= _surfFlags.Length ? 0 : _surfFlags[surf];

    /// <summary>
    /// True only when surf is not -1, the surface's LightMap is not -1 and the model has at least
    /// one light map; any other surf value is used as an index unchecked.
    /// </summary>
    internal bool SurfHasLightMapIndex(int surf)
        => surf != -1 && _surfRec[surf].LightMap != -1 && ParseTables.LightMaps.Length != 0;

    /// <summary>
    /// Indexes the parsed Bounds table directly by node index, with no range check against its
    /// length.
    /// </summary>
    internal BspBox RenderBox(int i) => ParseTables.Bounds[i];

    /// <summary>
    /// Surfaces at or past Surfs0 are the ones SetupActorBrush appended for tracked brushes.
    /// </summary>
    internal bool SurfIsDynamic(int surf) => Tracker != null && surf >= Tracker.Surfs0;

    /// <summary>
    /// Indexed by zone number 0 to 63; SetZoneLastRenderTime is the guarded writer.
    /// </summary>
    public readonly float[] ZoneLastRenderTime = new float[64];

    /// <summary>
    /// Only ParseModelExport builds instances; every array passed in becomes live state owned by
    /// this model.
    /// </summary>
    private HeadlessBspModel(Plane[] planes, Node[] nodes, int[] leafHulls, int[] surfFlags,
        SurfMaterialRef[] surfMaterial, int[] zoneActors,
        UEVector[] points, int[] vertices,
        int rootOutside, BspParseTables parseTables)
    {
        _planes = planes;
        _nodes = nodes;
        _leafHulls = leafHulls;
        _surfFlags = surfFlags;
        _surfMaterial = surfMaterial;
        _zoneActors = zoneActors;
        _points = points;
        _vertices = vertices;
        RootOutside = rootOutside;
        ParseTables = parseTables;
        // Must come last: it reads _points, _nodes and ParseTables, which the lines above have
        // just set.
        InitRuntimeTables();
    }

    /// <summary>
    /// Returns null for a node out of range, for a surface index out of range, and for a surface
    /// whose texture reference resolved to None.
    /// </summary>
    public SurfMaterialRef SurfaceMaterial(int node)
    {
        if (node < 0 || node >= _nodes.Length)
            return null;
        int surf = _nodes[node].Surf;
        return surf < 0 || surf >= _surfMaterial.Length ? null : _surfMaterial[surf];
    }

    public SurfMaterialRef MaterialOfSurf(int surf)
        => surf < 0 || surf >= _surfMaterial.Length ? null : _surfMaterial[surf];

    /// <summary>
    /// Tables exactly as parsed; the tracker resizes the live arrays but leaves these in place.
    /// </summary>
    public BspParseTables ParseTables { get; }

    /// <summary>
    /// Snapshot of the unmodified, loaded model. The live Model is mutated by the tracker;
    /// this is not.
    /// </summary>
    public StaticGeometry BuildStaticGeometry()
    {
        // The surface count comes from the parsed table, and the material at the same index still
        // matches it because the tracker only appends surfaces past the loaded count.
        var surfs = new StaticSurface[ParseTables.Surfs.Length];
        for (int i = 0; i < surfs.Length; i++)
        {
            var r = ParseTables.Surfs[i];
            // A null material, which means a None reference or an import the class registry could
            // not resolve, is written as the path "None".
            var m = _surfMaterial[i];
            surfs[i] = new StaticSurface(m == null ? "None" : m.Path,
                r.PolyFlags, r.PBase, r.VNormal, r.VTextureU, r.VTextureV,
                r.LightMap, r.BrushPoly, r.PanU, r.PanV, r.BrushActor);
        }
        // Nodes and planes come from the snapshot when one exists, and the loop stops at
        // LoadedNodeCount, so tracker nodes never appear in the result.
        var nodes = StaticNodes;
        var planes = StaticPlanes;
        var staticNodes = new StaticNode[LoadedNodeCount];
        for (int i = 0; i < staticNodes.Length; i++)
        {
            var n = nodes[i]; var p = planes[i];
            staticNodes[i] = new StaticNode(n.Surf, n.VertPool, n.NumVertices, n.NodeFlags,
                new UEVector((float)p.X, (float)p.Y, (float)p.Z), (float)p.W,
                n.Zone0, n.Zone1, n.Plane);
        }
        var lms = new StaticLightMap[ParseTables.LightMaps.Length];
        for (int i = 0; i < lms.Length; i++)
        {
            var l = ParseTables.LightMaps[i];
            lms[i] = new StaticLightMap(l.DataOffset, l.Pan, l.UClamp, l.VClamp, l.UScale, l.VScale, l.LightActors);
        }
        var leafPerm = new int[ParseTables.Leaves.Length];
        var leafVol = new int[ParseTables.Leaves.Length];
        for (int i = 0; i < leafPerm.Length; i++)
        {
            leafPerm[i] = ParseTables.Leaves[i].Permeating;
            leafVol[i] = ParseTables.Leaves[i].Volumetric;
        }
        // Zone actors are cloned so a caller changing the result cannot alter this model's table.
        return new StaticGeometry(surfs, staticNodes, StaticPoints, ParseTables.Vectors,
            StaticVertices, ParseTables.VertSides, lms, leafPerm, ParseTables.Lights,
            (int[])_zoneActors.Clone(), leafVol);
    }

    /// <summary>
    /// Read from the Model's trailing Int32. The line checks use bit 0 as the starting outside
    /// state, and empty trees use zero versus nonzero to decide between hit and clear.
    /// </summary>
    public int RootOutside { get; }
    /// <summary>
    /// Counts loaded nodes only; tracker nodes are not included.
    /// </summary>
    public int NodeCount => LoadedNodeCount;

    /// <summary>
    /// Reads the snapshot, so nodes and planes as loaded are reported even while the tracker is
    /// rewriting the live tables.
    /// </summary>
    public void RawNode(int i, out float px, out float py, out float pz, out float pw,
        out int front, out int back, out int collision, out int surf, out int zone0, out int zone1,
        out int leaf0, out int leaf1, out int iPlane, out int vertPool,
        out int numVertices, out int nodeFlags)
    {
        var p = StaticPlanes[i]; var n = StaticNodes[i];
        px = (float)p.X; py = (float)p.Y; pz = (float)p.Z; pw = (float)p.W;
        front = n.Front; back = n.Back; collision = n.Collision; surf = n.Surf;
        zone0 = n.Zone0; zone1 = n.Zone1; leaf0 = n.Leaf0; leaf1 = n.Leaf1;
        iPlane = n.Plane; vertPool = n.VertPool; numVertices = n.NumVertices;
        nodeFlags = n.NodeFlags;
    }
    public UEVector[] RawPoints => StaticPoints;
    public int[] RawVertPool => StaticVertices;
    public int[] RawLeafHulls => _leafHulls;
    public int[] RawZoneActors => _zoneActors;
    public int LeafHullValueCount => _leafHulls.Length;

    /// <summary>
    /// Requires exactly one export whose class is Level, slices its serial bytes, then steps over
    /// the leading fields to the Model reference. That reference is a 1-based export index whose
    /// class must be Model.
    /// </summary>
    private static UELib.UExportTableItem ResolveLevelModel(UELib.UnrealPackage package, byte[] packageBytes)
    {
        UELib.UExportTableItem level = null;
        foreach (var export in package.Exports)
            if (string.Equals(export.Class?.ObjectName?.ToString(), "Level", StringComparison.OrdinalIgnoreCase))
            {
                if (level != null)
                    throw new InvalidDataException("multiple Level exports");
                level = export;
            }
        if (level == null)
            throw new InvalidDataException("Level export missing");
        // Written as offset > length - size so the check cannot overflow. Example: with 1000 bytes
        // and size 200, offset 800 passes and offset 801 throws.
        if (level.SerialOffset < 0 || level.SerialSize <= 0
            || level.SerialOffset > packageBytes.Length - level.SerialSize)
            throw new InvalidDataException("Level export range");
        var r = new Reader(packageBytes.AsSpan(level.SerialOffset, level.SerialSize).ToArray());
        if ((level.ObjectFlags & RfHasStack) != 0)
        {
            // State-frame header: two compact indices, 12 raw bytes, and a third index only when
            // the first is nonzero; all the values are discarded.
            int read = r.Index(), write = r.Index(); r.Skip(12); if (read != 0) r.Index();
        }
        // The tagged property list must be empty, meaning its first name is None; any property
        // here would shift every offset read after it.
        string terminator = PackageName(package, r.Index());
        if (!terminator.Equals("None", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Level property terminator: " + terminator);
        // Actor count, then an Int32 that is discarded, then one compact index per actor; a
        // negative count leaves the loop with nothing to skip.
        int actorCountBeforePadding = r.Int32();
        _ = r.Int32();
        for (int i = 0; i < actorCountBeforePadding; i++) _ = r.Index();
        // UString reads a compact length and skips that many bytes, so these strings are passed
        // over without being decoded.
        for (int i = 0; i < 4; i++) r.UString(); // URL: Protocol, Host, Map, Portal
        {   // URL.Op[]
            int options = CheckedCount(r.Index(), "URL options");
            for (int i = 0; i < options; i++) r.UString();
        }
        // Fixed eight bytes between the URL options and the Model reference, skipped unread.
        r.Skip(8);
        int modelReference = r.Index();
        // Zero and negative values (import references) are rejected; a positive value n selects
        // Exports[n - 1].
        if (modelReference <= 0 || modelReference - 1 >= package.Exports.Count)
            throw new InvalidDataException("ULevel.Model reference " + modelReference);
        var model = package.Exports[modelReference - 1];
        if (!string.Equals(model.Class?.ObjectName?.ToString(), "Model", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("ULevel.Model is not a Model: " + model.ObjectName);
        return model;
    }

    /// <summary>
    /// The cache key is the registry's physical path, compared case-insensitively. On a miss UELib
    /// loads and links the package, and the whole file is read again separately because export
    /// serials are sliced from raw bytes.
    /// </summary>
    private static (UnrealPackage Package, byte[] Bytes) PackageOf(string mapPath)
    {
        string key = ZALMERA.Core.UEClassRegistry.PhysicalPath(mapPath);
        if (_packageCache.TryGetValue(key, out var hit))
            return hit;
        var package = UnrealLoader.LoadPackage(mapPath, System.IO.FileAccess.Read);
        package.InitializePackage(UnrealPackage.InitFlags.Construct | UnrealPackage.InitFlags.Deserialize
            | UnrealPackage.InitFlags.Link | UnrealPackage.InitFlags.RegisterClasses);
        // The same file is read a second time as raw bytes; every parser in this class slices
        // serial data from this array, never from UELib's stream.
        var bytes = System.IO.File.ReadAllBytes(mapPath);
        return _packageCache[key] = (package, bytes);
    }

    /// <summary>Every Model export's bounds, keyed by 1-based export index.</summary>
    public static Dictionary<int, BrushBounds> LoadModelBounds(string mapPath)
    {
        // Reads only the bounds prefix of every Model export: a box of six floats, one skipped
        // byte, then a sphere origin and radius.
        var (package, packageBytes) = PackageOf(mapPath);
        var models = new Dictionary<int, BrushBounds>();
        for (int index = 0; index < package.Exports.Count; index++)
        {
            var export = package.Exports[index];
            if (!string.Equals(export.Class?.ObjectName?.ToString(), "Model", StringComparison.OrdinalIgnoreCase))
                continue;
            // 42 bytes is the smallest serial that holds this prefix: one byte for a None name
            // index, plus 24 + 1 + 16 = 41 bytes of bounds.
            if (export.SerialOffset < 0 || export.SerialSize < 42
                || export.SerialOffset > packageBytes.Length - export.SerialSize)
                throw new InvalidDataException("Model export range " + export.ObjectName);
            var r = new Reader(packageBytes.AsSpan(export.SerialOffset, export.SerialSize).ToArray());
            if ((export.ObjectFlags & RfHasStack) != 0)
            {
                int read = r.Index(), write = r.Index(); r.Skip(12); if (read != 0) r.Index();
            }
            string terminator = PackageName(package, r.Index());
            if (!terminator.Equals("None", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Model {export.ObjectName} property terminator: {terminator}");
            var pMin = new UEVector(r.Single(), r.Single(), r.Single());
            var pMax = new UEVector(r.Single(), r.Single(), r.Single());
            r.Skip(1);
            var origin = new UEVector(r.Single(), r.Single(), r.Single());
            float radius = r.Single();
            // Keyed by index + 1 so callers can look up the same 1-based numbers that export
            // references use.
            models[index + 1] = new BrushBounds(pMin, pMax, origin, radius);
        }
        return models;
    }

    /// <summary>
    /// Level export, then its Model reference, then the full Model parse, all read from one cached
    /// package.
    /// </summary>
    public static HeadlessBspModel Load(string mapPath)
    {
        var (package, packageBytes) = PackageOf(mapPath);
        var model = ResolveLevelModel(package, packageBytes);
        return ParseModelExport(package, packageBytes, model);
    }

    /// <summary>ULevel.ReachSpecs layout: Size, Start, End, CollisionRadius, CollisionHeight, reachFlags, one byte.</summary>
    public static IReadOnlyList<LevelReachSpecRef> LoadReachSpecs(string mapPath)
    {
        // Repeats the Level walk of ResolveLevelModel with stricter actor checks, then reads the
        // reach-spec array after the Model reference and requires the export to end exactly after
        // the travel info.
        var (package, packageBytes) = PackageOf(mapPath);
        UELib.UExportTableItem level = null;
        foreach (var export in package.Exports)
            if (string.Equals(export.Class?.ObjectName?.ToString(), "Level", StringComparison.OrdinalIgnoreCase))
            {
                if (level != null)
                    throw new InvalidDataException("multiple Level exports");
                level = export;
            }
        if (level == null)
            throw new InvalidDataException("Level export missing");
        if (level.SerialOffset < 0 || level.SerialSize <= 0
            || level.SerialOffset > packageBytes.Length - level.SerialSize)
            throw new InvalidDataException("Level export range");
        var r = new Reader(packageBytes.AsSpan(level.SerialOffset, level.SerialSize).ToArray());
        if ((level.ObjectFlags & RfHasStack) != 0)
        {
            int read = r.Index(), write = r.Index(); r.Skip(12); if (read != 0) r.Index();
        }
        string terminator = PackageName(package, r.Index());
        if (!terminator.Equals("None", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Level property terminator: " + terminator);
        // Here the actor count goes through CheckedCount, and the second Int32 is a capacity that
        // must not be below it.
        int actorCount = CheckedCount(r.Int32(), "level actors");
        int actorMax = r.Int32();
        if (actorMax < actorCount)
            throw new InvalidDataException($"level actor max {actorMax} < count {actorCount}");
        for (int i = 0; i < actorCount; i++) _ = r.Index();
        for (int i = 0; i < 4; i++) r.UString();
        {
            int options = CheckedCount(r.Index(), "URL options");
            for (int i = 0; i < options; i++) r.UString();
        }
        r.Skip(8);
        // Only validated here; the model itself is not parsed on this path.
        int modelIndex = r.Index();
        if (modelIndex <= 0 || modelIndex - 1 >= package.Exports.Count
            || !string.Equals(package.Exports[modelIndex - 1].Class?.ObjectName?.ToString(),
                "Model", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("ULevel.Model reference " + modelIndex);
        // Each record is an Int32 distance, two compact export references, three Int32 values and
        // one byte, read in exactly that order.
        int reachSpecCount = CheckedCount(r.Index(), "reach specs");
        var reachSpecs = new LevelReachSpecRef[reachSpecCount];
        for (int i = 0; i < reachSpecCount; i++)
        {
            int distance = r.Int32();
            int start = r.Index();
            int end = r.Index();
            int collisionRadius = r.Int32();
            int collisionHeight = r.Int32();
            int reachFlags = r.Int32();
            byte upstreamFlags = r.Byte();
            // Endpoints may be 0 or any valid 1-based export. Example: with 50 exports, 0 and 50
            // pass, while 51 and -3 throw.
            if (start < 0 || start - 1 >= package.Exports.Count
                || end < 0 || end - 1 >= package.Exports.Count)
                throw new InvalidDataException(
                    $"{System.IO.Path.GetFileName(mapPath)}: reach spec {i} endpoints {start}/{end}");
            reachSpecs[i] = new LevelReachSpecRef(distance, start, end, collisionRadius,
                collisionHeight, reachFlags, upstreamFlags);
        }
        // A float, an index and 16 more indices are skipped before the travel-info count; each
        // travel entry is a pair of strings.
        r.Single();
        r.Index();
        for (int i = 0; i < 16; i++) r.Index();
        int travelInfoCount = CheckedCount(r.Index(), "travel info");
        for (int i = 0; i < travelInfoCount; i++)
        {
            r.UString();
            r.UString();
        }
        // Any leftover byte means the assumed layout is off, so the error includes the leftover
        // bytes as hex.
        if (r.Remaining != 0)
            throw new InvalidDataException(
                $"Level export has {r.Remaining} unread bytes after ReachSpecs: {r.RemainingHex()}");
        return reachSpecs;
    }

    /// <summary>
    /// Export indices are 1-based, as in package references.
    /// </summary>
    public static bool ExportHasStack(string mapPath, int exportIndex)
    {
        var package = PackageOf(mapPath).Package;
        if (exportIndex <= 0 || exportIndex - 1 >= package.Exports.Count)
            throw new InvalidDataException("export " + exportIndex);
        return (package.Exports[exportIndex - 1].ObjectFlags & RfHasStack) != 0;
    }

    /// <summary>
    /// Returns a copy of the serial bytes; unlike the Level check, a zero-size export is accepted
    /// and gives an empty array.
    /// </summary>
    public static byte[] ExportBytes(string mapPath, int exportIndex)
    {
        var (package, packageBytes) = PackageOf(mapPath);
        if (exportIndex <= 0 || exportIndex - 1 >= package.Exports.Count)
            throw new InvalidDataException("export " + exportIndex);
        var export = package.Exports[exportIndex - 1];
        // Same overflow-free range test as the Level and Model readers.
        if (export.SerialOffset < 0 || export.SerialSize < 0
            || export.SerialOffset > packageBytes.Length - export.SerialSize)
            throw new InvalidDataException("export range " + exportIndex);
        return packageBytes.AsSpan(export.SerialOffset, export.SerialSize).ToArray();
    }

    /// <summary>One serialized poly of a <c>UPolys</c> export.</summary>
    public sealed class PolyRecord
    {
        /// <summary>
        /// Base, Normal and texture axes are read as three floats each; Vertices holds between 0
        /// and 16 points.
        /// </summary>
        public UEVector Base, Normal, TextureU, TextureV;
        public UEVector[] Vertices;
        public int PolyFlags, Actor, iLink, iBrushPoly;
        /// <summary>ResolveMaterialRef of the texture reference: null = None, else the import chain.</summary>
        public SurfMaterialRef Texture;
        /// <summary>
        /// The poly's item name, resolved through the package name table.
        /// </summary>
        public string ItemName;
        public short PanU, PanV;
    }

    /// <summary>
    /// Parses a UPolys export: an optional state-frame header, one ignored index, an Int32 count
    /// and an ignored Int32, then one record per poly. The export must be consumed exactly.
    /// </summary>
    public static List<PolyRecord> ReadPolys(string mapPath, int polysExport)
    {
        var (package, _) = PackageOf(mapPath);
        var data = ExportBytes(mapPath, polysExport);
        var r = new Reader(data);
        // C# evaluates arguments left to right, so the three Single reads land in x, y, z order.
        UEVector V() => new(r.Single(), r.Single(), r.Single());
        if (ExportHasStack(mapPath, polysExport))
        {
            int read = r.Index(), write = r.Index(); r.Skip(12); if (read != 0) r.Index();
        }
        // The leading index is read and discarded; per the Level and Model readers, this position
        // holds the property terminator.
        r.Index();
        // Not passed through CheckedCount; a negative count makes the List constructor throw
        // ArgumentOutOfRangeException.
        int polyCount = r.Int32();
        r.Int32();
        var polys = new List<PolyRecord>(polyCount);
        for (int i = 0; i < polyCount; i++)
        {
            int verts = r.Index();
            // More than 16 vertices or a negative count is rejected before the vertex array is
            // allocated.
            if (verts < 0 || verts > 16)
                throw new InvalidDataException($"UPolys {polysExport}: NumVertices {verts}");
            var p = new PolyRecord { Base = V(), Normal = V(), TextureU = V(), TextureV = V(),
                Vertices = new UEVector[verts] };
            for (int v = 0; v < verts; v++) p.Vertices[v] = V();
            // Bit 0x10000000 is cleared exactly as in surface flags, so poly and surface flags
            // compare equal on that bit.
            p.PolyFlags = r.Int32() & ~0x10000000;
            p.Actor = r.Index();
            p.Texture = ResolveMaterialRef(package, r.Index());
            int nameIndex = r.Index();
            // An out-of-range name index throws from inside the conditional expression.
            p.ItemName = nameIndex < 0 || nameIndex >= package.Names.Count
                ? throw new InvalidDataException($"UPolys {polysExport}: name {nameIndex}")
                : package.Names[nameIndex].Name.ToString();
            p.iLink = r.Index();
            p.iBrushPoly = r.Index();
            p.PanU = r.Int16(); p.PanV = r.Int16();
            polys.Add(p);
        }
        if (r.Remaining != 0)
            throw new InvalidDataException($"UPolys {polysExport}: {r.Remaining} bytes not read");
        return polys;
    }

    /// <summary>A brush Model export as its own BSP tree.</summary>
    public static HeadlessBspModel LoadModelExport(string mapPath, int exportIndex)
    {
        // The export must exist and be of class Model; a brush model parses with the same layout
        // as the level model.
        var (package, packageBytes) = PackageOf(mapPath);
        if (exportIndex <= 0 || exportIndex - 1 >= package.Exports.Count)
            throw new InvalidDataException("brush model export " + exportIndex);
        var model = package.Exports[exportIndex - 1];
        if (!string.Equals(model.Class?.ObjectName?.ToString(), "Model", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"export {exportIndex} is not a Model: {model.ObjectName}");
        return ParseModelExport(package, packageBytes, model);
    }

    /// <summary>
    /// Reads the Model serial in stream order: vectors, points, nodes with their zone masks and
    /// render bounds, surfaces, verts, zones, polys reference, light maps, light bits, bounds, leaf
    /// hulls, leaves, lights and two trailing Int32 values. It then builds the parse tables and the
    /// model.
    /// </summary>
    private static HeadlessBspModel ParseModelExport(UnrealPackage package, byte[] packageBytes, UExportTableItem model)
    {
        if (model.SerialOffset < 0 || model.SerialSize < 0
            || model.SerialOffset > packageBytes.Length - model.SerialSize)
            throw new InvalidDataException("Model export range");
        var r = new Reader(packageBytes.AsSpan(model.SerialOffset, model.SerialSize).ToArray());
        // Same state-frame header as the Level reader; the second index is read and discarded.
        if ((model.ObjectFlags & RfHasStack) != 0)
        {
            int read = r.Index(); r.Index(); r.Skip(12); if (read != 0) r.Index();
        }
        string terminator = PackageName(package, r.Index());
        if (!terminator.Equals("None", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Model property terminator: " + terminator);
        // 41 bytes: a six-float box (24), one byte (1) and a four-float sphere (16), the same
        // prefix LoadModelBounds reads.
        r.Skip(41); // bounding box and bounding sphere
        int vectorCount = CheckedCount(r.Index(), "vectors");
        var vectors = new UEVector[vectorCount];
        for (int i = 0; i < vectorCount; i++)
            vectors[i] = new UEVector(r.Single(), r.Single(), r.Single());
        int pointCount = CheckedCount(r.Index(), "points");
        var points = new UEVector[pointCount];
        for (int i = 0; i < pointCount; i++)
            points[i] = new UEVector(r.Single(), r.Single(), r.Single());
        // Node, plane, zone-mask and render-bound arrays share one count and one index, which the
        // queries rely on.
        int nodeCount = CheckedCount(r.Index(), "nodes");
        var planes = new Plane[nodeCount];
        var nodes = new Node[nodeCount];
        var nodeZoneMask = new ulong[nodeCount];
        var nodeRenderBound = new int[nodeCount];
        // Per node: plane xyzw, a 64-bit zone mask, a flags byte, seven compact indices, three
        // bytes and two Int32 leaves. Back is read before Front.
        for (int i = 0; i < nodeCount; i++)
        {
            planes[i] = new Plane(r.Single(), r.Single(), r.Single(), r.Single());
            nodeZoneMask[i] = r.UInt64();
            // Only the low five flag bits are kept on load.
            int nodeFlags = r.Byte() & 31;
            int vertPool = r.Index();
            int surf = r.Index();
            int back = r.Index();
            int front = r.Index();
            int planeLink = r.Index();
            int collision = r.Index();
            // The render bound is kept only in NodeRenderBound; the Node built below leaves its
            // Link at 0.
            nodeRenderBound[i] = r.Index();
            int zone0 = r.Byte();
            int zone1 = r.Byte();
            int numVertices = r.Byte();
            int leaf0 = r.Int32();
            int leaf1 = r.Int32();
            // The constructor takes front first, unlike the read order above, so the arguments are
            // matched by name and not by position in the stream.
            nodes[i] = new Node(front, back, collision, surf, zone0, zone1, leaf0, leaf1,
                planeLink, vertPool, numVertices, nodeFlags);
        }
        // Per surface: a texture reference, Int32 flags, six compact indices, two Int16 pans and a
        // brush-actor index.
        int surfCount = CheckedCount(r.Index(), "surfaces");
        var surfFlags = new int[surfCount];
        var surfMaterial = new SurfMaterialRef[surfCount];
        var surfs = new BspSurfRecord[surfCount];
        for (int i = 0; i < surfCount; i++)
        {
            int texture = r.Index();
            surfMaterial[i] = ResolveMaterialRef(package, texture);
            // The stored flags clear bit 0x10000000; the record built below keeps the same cleared
            // value.
            surfFlags[i] = r.Int32() & ~0x10000000;
            int pBase = r.Index();
            int vNormal = r.Index();
            int vTextureU = r.Index();
            int vTextureV = r.Index();
            int lightMap = r.Index();
            int brushPoly = r.Index();
            short panU = r.Int16();
            short panV = r.Int16();
            int brushActor = r.Index();
            surfs[i] = new BspSurfRecord(texture, surfFlags[i], pBase, vNormal, vTextureU, vTextureV,
                lightMap, brushPoly, panU, panV, brushActor);
        }
        // Each vert pairs a point index with a side value; the point indices become _vertices and
        // the sides go to ParseTables.VertSides.
        int vertCount = CheckedCount(r.Index(), "verts");
        var vertPoints = new int[vertCount];
        var vertSides = new int[vertCount];
        for (int i = 0; i < vertCount; i++)
        {
            vertPoints[i] = r.Index();
            vertSides[i] = r.Index();
        }
        // Both of these are raw Int32 values, not compact indices as most counts in this serial
        // are.
        int sharedSides = r.Int32();
        int zoneCount = CheckedCount(r.Int32(), "zones");
        var zoneActors = new int[zoneCount];
        var zoneConnectivity = new ulong[zoneCount];
        var zoneVisibility = new ulong[zoneCount];
        for (int i = 0; i < zoneCount; i++)
        {
            zoneActors[i] = r.Index();
            zoneConnectivity[i] = r.UInt64();
            zoneVisibility[i] = r.UInt64();
        }
        // Kept as PolysRef so the poly list can be fetched later through ReadPolys.
        int polysRef = r.Index();
        int lightMapCount = CheckedCount(r.Index(), "light maps");
        var lightMaps = new BspLightMapIndex[lightMapCount];
        for (int i = 0; i < lightMapCount; i++)
        {
            int dataOffset = r.Int32();
            var pan = new UEVector(r.Single(), r.Single(), r.Single());
            int uClamp = r.Index();
            int vClamp = r.Index();
            float uScale = r.Single();
            float vScale = r.Single();
            int lightActors = r.Int32();
            lightMaps[i] = new BspLightMapIndex(dataOffset, pan, uClamp, vClamp, uScale, vScale, lightActors);
        }
        int lightBitCount = CheckedCount(r.Index(), "light bits");
        var lightBits = new byte[lightBitCount];
        for (int i = 0; i < lightBitCount; i++)
            lightBits[i] = r.Byte();
        // Each bound is two vectors and one byte; RenderBox indexes this table directly by node
        // index.
        int boundCount = CheckedCount(r.Index(), "bounds");
        var bounds = new BspBox[boundCount];
        for (int i = 0; i < boundCount; i++)
            bounds[i] = new BspBox(new UEVector(r.Single(), r.Single(), r.Single()),
                new UEVector(r.Single(), r.Single(), r.Single()), r.Byte());
        // Raw Int32 values, and not compact indices, because hull entries carry flag bits and
        // float bit patterns.
        int leafHullCount = CheckedCount(r.Index(), "leaf hulls");
        var leafHulls = new int[leafHullCount];
        for (int i = 0; i < leafHullCount; i++)
            leafHulls[i] = r.Int32();
        // Arguments evaluate left to right, so the three indices and the 64-bit value are read in
        // stream order.
        int leafCount = CheckedCount(r.Index(), "leaves");
        var leaves = new BspLeaf[leafCount];
        for (int i = 0; i < leafCount; i++)
            leaves[i] = new BspLeaf(r.Index(), r.Index(), r.Index(), r.UInt64());
        int lightCount = CheckedCount(r.Index(), "lights");
        var lights = new int[lightCount];
        for (int i = 0; i < lightCount; i++)
            lights[i] = r.Index();
        // The root's outside state, followed by one Int32 that is discarded.
        int rootOutside = r.Int32();
        r.Int32();
        // Exact consumption is required; a single leftover byte means a field was misread
        // somewhere above.
        if (r.Remaining != 0)
            throw new InvalidDataException(
                $"Model parse did not consume the full export: {r.Remaining} bytes left of {model.SerialSize}");
        // Only the zone masks, render bounds and bounds travel through ParseTables; the arrays the
        // queries use go straight to the model.
        var tables = new BspParseTables(vectorCount, sharedSides, zoneConnectivity, zoneVisibility, leaves,
            vectors, surfs, vertSides, lightMaps, lightBits, lights)
        {
            PolysRef = polysRef,
            NodeZoneMask = nodeZoneMask,
            NodeRenderBound = nodeRenderBound,
            Bounds = bounds,
        };
        return new HeadlessBspModel(planes, nodes, leafHulls, surfFlags, surfMaterial, zoneActors,
            points, vertPoints, rootOutside, tables);
    }

    /// <summary>
    /// 0 gives null, meaning None. A positive n names export n - 1 and keeps n as the index. A
    /// negative n names import -n - 1 and collects its chain of outer imports.
    /// </summary>
    public static SurfMaterialRef ResolveMaterialRef(UnrealPackage package, int index)
    {
        if (index == 0)
            return null;
        if (index > 0)
        {
            if (index - 1 >= package.Exports.Count)
                throw new InvalidDataException("surface material export " + index);
            return new SurfMaterialRef(package.Exports[index - 1].ObjectName.ToString(), null, null, index);
        }
        // Import -1 is Imports[0]; the same negation maps each outer reference along the chain.
        if (-index - 1 >= package.Imports.Count)
            throw new InvalidDataException("surface material import " + index);
        var import = package.Imports[-index - 1];
        string name = import.ObjectName.ToString();
        var outers = new List<string>();
        // The loop climbs outer links while they refer to imports, appending names innermost
        // first. Example: texture T inside group G inside package P gives outers [G, P].
        int outer = (int)import.OuterIndex;
        while (outer < 0)
        {
            if (-outer - 1 >= package.Imports.Count)
                throw new InvalidDataException("surface material outer " + outer);
            var outerImport = package.Imports[-outer - 1];
            outers.Add(outerImport.ObjectName.ToString());
            outer = (int)outerImport.OuterIndex;
        }
        // An import with no import outer has no package to name, so it is rejected.
        if (outers.Count == 0)
            throw new InvalidDataException("surface material import without a package: " + name);
        // With a shared class registry loaded, an import whose object path cannot be resolved is
        // treated as None.
        if (ZALMERA.Core.UEClassRegistry.Shared != null && UEActorGraphLoader.ResolveImportObjectPath(package, index) == null)
            return null;
        // The outermost name is the package. The group is the innermost outer, and only when there
        // are at least two. Example: [A, B, P] gives package P and group A.
        string packageName = outers[outers.Count - 1];
        string group = outers.Count > 1 ? outers[0] : null;
        return new SurfMaterialRef(name, group, packageName, 0, outers.ToArray(), import.ClassName.ToString());
    }

    /// <summary>
    /// Reinterprets the bits; the leaf-hull box values are stored as float bit patterns inside the
    /// Int32 stream.
    /// </summary>
    private static float FloatBits(int bits) => BitConverter.Int32BitsToSingle(bits);

    /// <summary>
    /// Accepts 0 through 10,000,000 inclusive, so a corrupt count fails early instead of driving a
    /// huge allocation.
    /// </summary>
    private static int CheckedCount(int count, string label)
    {
        if (count < 0 || count > 10000000)
            throw new InvalidDataException($"invalid {label}: {count}");
        return count;
    }

    /// <summary>
    /// Name indices are zero-based positions in the package name table.
    /// </summary>
    private static string PackageName(UnrealPackage package, int index)
    {
        if (index < 0 || index >= package.Names.Count)
            throw new InvalidDataException("invalid package name index " + index);
        return package.Names[index].Name.ToString();
    }

    /// <summary>Descends to the leaf containing <paramref name="point"/> and reports its zone, leaf and zone actor.</summary>
    public BspRegion FindRegion(UEVector point)
    {
        // An empty tree has no region. Otherwise the walk starts at node 0 and stops at the first
        // negative child link.
        if (_nodes.Length == 0) return BspRegion.None;
        int index = 0;
        Node node;
        Plane plane;
        float bsp;
        while (true)
        {
            node = _nodes[index];
            plane = _planes[index];
            bool front = PointRegionFront(point, (float)plane.X, (float)plane.Y,
                (float)plane.Z, (float)plane.W);
            // Records only the side last taken: 0 for front, -1 for back; it selects the leaf
            // fields below.
            bsp = front ? 0f : -1f;
            int next = front ? node.Front : node.Back;
            if (next < 0) break;
            index = next;
        }

        // Front exits use Zone1 and Leaf1, back exits use Zone0 and Leaf0, taken from the last
        // node visited.
        int zone = bsp >= 0 ? node.Zone1 : node.Zone0;
        int leaf = bsp >= 0 ? node.Leaf1 : node.Leaf0;
        // Zones with no entry in the actor table report actor 0.
        int actor = zone >= 0 && zone < _zoneActors.Length ? _zoneActors[zone] : 0;
        return new BspRegion(zone, leaf, actor);
    }

    /// <summary>
    /// Products are summed z, y, x and a point exactly on the plane (result 0) counts as front.
    /// </summary>
    private static bool PointRegionFront(UEVector p, float px, float py, float pz, float pw)
        => Pc64ChainSide((double)p.z * pz, (double)p.y * py, (double)p.x * px, pw) >= 0;

    /// <summary>
    /// When Pc24 is true, queries use plain float arithmetic or X87Ext.Round24; otherwise they take
    /// the 64-bit-mantissa paths built on R64.
    /// </summary>
    private static bool Pc24 => UEWorldFrameProducer.FastMathWindow;
    private static ZALMERA.Core.X87Ext X87(double v) => ZALMERA.Core.X87Ext.From(v);
    private static ZALMERA.Core.X87Ext R64(ZALMERA.Core.X87Ext v) => ZALMERA.Core.X87Ext.Round64(v);

    /// <summary>
    /// Used to send non-finite inputs away from the plain float shortcut and onto the X87Ext path.
    /// </summary>
    private static bool Finite3(UEVector v)
        => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    /// <summary>
    /// One 64-bit chained dot: per-product rounding, then the sum in order. The double shortcut is
    /// taken unless the result is too close to zero for 53 bits to settle its sign.
    /// </summary>
    private static double Pc64ChainSide(double p0, double p1, double p2, double w)
    {
        // Returns the double sum when its magnitude exceeds 1e-12 times the sum of absolute terms,
        // or when it is not finite. Only near-zero results reach the extended chain, and that path
        // returns just the sign, so callers may test only the sign.
        double fast = p0 + p1 + p2 - w;
        if (!double.IsFinite(fast) || Math.Abs(fast)
            > (Math.Abs(p0) + Math.Abs(p1) + Math.Abs(p2) + Math.Abs(w)) * 1e-12)
            return fast;
        // Rounds to a 64-bit mantissa after each add, in the order p0, p1, p2, then subtracts w.
        // Example: 100 + 200 + 300 - 600 is 0 in double, inside the 1.2e-9 band, so the sign comes
        // from here.
        return R64(R64(R64(X87(p0) + X87(p1)) + X87(p2)) - X87(w)).Sign;
    }

    /// <summary>
    /// Float variant of Pc64ChainSide that returns the distance itself rather than its sign.
    /// </summary>
    private static float Pc64ChainF(double p0, double p1, double p2, double w)
    {
        double fast = p0 + p1 + p2 - w;
        if (!double.IsFinite(fast)) return (float)fast;
        // If both ends of the band fall on the same nonzero float, the double result already
        // rounds correctly; otherwise the extended chain decides.
        double band = (Math.Abs(p0) + Math.Abs(p1) + Math.Abs(p2) + Math.Abs(w)) * 1e-15;
        float fLo = (float)(fast - band), fHi = (float)(fast + band);
        if (fLo == fHi && fLo != 0) return fLo;
        return R64(R64(R64(X87(p0) + X87(p1)) + X87(p2)) - X87(w)).ToFloat();
    }

    /// <summary>Signed plane distance of a point, rounded as the selected FPU precision would.</summary>
    private static float PlaneDistF(float a, float pa, float b, float pb, float c, float pc, float pw, bool pc24)
    {
        // R rounds to 24 bits under pc24 and to a 64-bit mantissa otherwise. Callers pass the z
        // term first, and the parameter order fixes the summation order.
        ZALMERA.Core.X87Ext R(ZALMERA.Core.X87Ext v) => pc24 ? ZALMERA.Core.X87Ext.Round24(v) : R64(v);
        ZALMERA.Core.X87Ext F(float v) => ZALMERA.Core.X87Ext.From(v);
        // Non-finite coordinates go through X87Ext with rounding after every product and sum, so
        // infinities and NaNs propagate the way that arithmetic produces them.
        if (!float.IsFinite(a) || !float.IsFinite(b) || !float.IsFinite(c))
            return R(R(R(R(F(a) * F(pa)) + R(F(b) * F(pb))) + R(F(c) * F(pc))) - F(pw)).ToFloat();
        // Finite inputs use float arithmetic under pc24, or exact double products fed to
        // Pc64ChainF otherwise.
        return pc24
            ? a * pa + b * pb + c * pc - pw
            : Pc64ChainF(a * (double)pa, b * (double)pb, c * (double)pc, pw);
    }

    /// <summary>
    /// Plain float arithmetic when both operands are finite; otherwise the X87Ext sum narrowed to
    /// float.
    /// </summary>
    private static float AddF(float a, float b)
        => float.IsFinite(a) && float.IsFinite(b) ? a + b : (ZALMERA.Core.X87Ext.From(a) + ZALMERA.Core.X87Ext.From(b)).ToFloat();

    private static float SubF(float a, float b)
        => float.IsFinite(a) && float.IsFinite(b) ? a - b : (ZALMERA.Core.X87Ext.From(a) - ZALMERA.Core.X87Ext.From(b)).ToFloat();

    /// <summary>
    /// Computes u * num / (d1 - d2) without subtracting or adding a second value.
    /// </summary>
    private static float Pc64ScaleF(float u, float num, float d1, float d2)
        => Pc64LerpF(u, 0f, false, num, d1, d2);

    /// <summary>
    /// Extended-precision <c>(u - v) * num / (d1 - d2) + v</c>; <c>lerp=false</c> drops the
    /// subtraction and the addition of <paramref name="v"/>.
    /// </summary>
    private static float X87LerpF(float u, float v, bool lerp,
        float num, float d1, float d2, bool pc24)
    {
        ZALMERA.Core.X87Ext R(ZALMERA.Core.X87Ext x) => pc24 ? ZALMERA.Core.X87Ext.Round24(x) : R64(x);
        ZALMERA.Core.X87Ext F(float x) => ZALMERA.Core.X87Ext.From(x);
        // Order matters for rounding: the denominator is rounded, then the quotient, then the
        // product, and finally the sum.
        var div = R(ZALMERA.Core.X87Ext.Div64(F(num), R(F(d1) - F(d2))));
        var mul = R((lerp ? R(F(u) - F(v)) : F(u)) * div);
        return (lerp ? R(mul + F(v)) : mul).ToFloat();
    }

    private static float Pc64LerpF(float u, float v, bool lerp, float num, float d1, float d2)
    {
        // First attempt in double; the X87Ext steps below run only when the band check cannot
        // settle the float result.
        double lo = num / ((double)d1 - (double)d2);
        double p1 = (lerp ? (double)u - (double)v : u) * lo;
        double t = lerp ? p1 + v : p1;
        // A non-finite double result goes to X87LerpF with 64-bit rounding.
        if (!double.IsFinite(t)) return X87LerpF(u, v, lerp, num, d1, d2, false);
        {
            // The band scales with the terms added: 1e-15 times the size of the product, plus that
            // of v when lerping.
            double b = (Math.Abs(p1) + (lerp ? Math.Abs((double)v) : 0d)) * 1e-15;
            float fLo = (float)(t - b), fHi = (float)(t + b);
            if (fLo == fHi && fLo != 0) return fLo;
        }
        // A zero product makes t exactly v, or exactly 0 without lerp, so no extended rounding is
        // needed. This happens, for example, when num is 0 or u equals v.
        if (p1 == 0d) return (float)t;
        var q = ZALMERA.Core.X87Ext.Div64(X87(num), R64(X87(d1) - X87(d2)));
        var mul = R64((lerp ? R64(X87(u) - X87(v)) : X87(u)) * q);
        return (lerp ? R64(mul + X87(v)) : mul).ToFloat();
    }

    /// <summary>
    /// Returns true when the segment is clear. An empty tree is clear only when RootOutside is
    /// nonzero; otherwise the walk starts at node 0 with bit 0 of RootOutside as the outside state.
    /// </summary>
    public bool FastLineCheckClear(UEVector from, UEVector to)
    {
        if (_nodes.Length == 0)
            return RootOutside != 0;
        return FastLineNode(0, from, to, RootOutside & 1);
    }

    public bool WorldLineCheckRaw(UEVector from, UEVector to, out UEVector hitLoc, out int hitItem)
        => WorldLineCheckRaw(from, to, null, 0, out hitLoc, out hitItem);

    public bool WorldLineCheckRaw(UEVector from, UEVector to, BrushCoords? coords, out UEVector hitLoc, out int hitItem)
        => WorldLineCheckRaw(from, to, coords, 0, out hitLoc, out hitItem);

    public bool WorldLineCheckRaw(UEVector from, UEVector to, BrushCoords? coords, int extraNodeFlags,
        out UEVector hitLoc, out int hitItem)
    {
        // ExtraNodeFlags containing bit 0x10 are rejected outright, before any output is set.
        if ((extraNodeFlags & 0x10) != 0)
            throw new NotSupportedException(
                $"UModel::LineCheck: ExtraNodeFlags=0x{extraNodeFlags:x} contains bit 0x10, "
                + "whose branch relies on the global DAT_105f7b54 and is not ported");
        // Defaults for a clear segment; WorldLineNode overwrites both when it finds a hit.
        hitLoc = to;
        hitItem = -1;
        if (_nodes.Length == 0)
            return false;
        // The walk treats the end point as far and the start as near. WorldLineNode returns 0 on a
        // hit, so this method returns true when something was hit.
        return WorldLineNode(0, 0, to, from, RootOutside & 1, coords,
            DescentCsgMask(extraNodeFlags), StraddleCsgMask(extraNodeFlags), out hitLoc, out hitItem) == 0;
    }

    public BspHit TraceWorldLine(UEVector from, UEVector to)
        => TraceWorldLine(from, to, null, 0);

    public BspHit TraceWorldLine(UEVector from, UEVector to, BrushCoords? coords)
        => TraceWorldLine(from, to, coords, 0);

    /// <summary>
    /// Turns a raw hit into a BspHit. The normal is the hit node's plane, mapped to world space
    /// when coords is given, and the time is the hit's projection on the segment pulled back by
    /// half a unit and clamped to 0 to 1.
    /// </summary>
    public BspHit TraceWorldLine(UEVector from, UEVector to, BrushCoords? coords, int extraNodeFlags)
    {
        if (!WorldLineCheckRaw(from, to, coords, extraNodeFlags, out var hitLoc, out var hitItem) || hitItem < 0)
            return BspHit.None;
        var plane = _planes[hitItem];
        var normal = new UEVector((float)plane.X, (float)plane.Y, (float)plane.Z);
        if (coords.HasValue)
            normal = coords.Value.NormalToWorld(normal);
        var dir = to - from;
        float time;
        UEVector location;
        // A zero-length trace reports time 0 at the start point with the plane normal negated.
        if (dir.x == 0f && dir.y == 0f && dir.z == 0f)
        {
            time = 0f;
            location = from + dir * 0f;
            return new BspHit(true, time, -normal, hitItem, location);
        }
        UEVector unitDir;
        // Example: from (0,0,0) to (100,0,0) with a hit at (40,0,0): 4000 / 10000 is 0.4, minus
        // 0.5 / 100 gives 0.395, so the location is (39.5,0,0).
        if (Pc24)
        {
            float sizeSquared = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
            time = ((hitLoc.x - from.x) * dir.x + (hitLoc.y - from.y) * dir.y + (hitLoc.z - from.z) * dir.z) / sizeSquared;
            float size = (float)Math.Sqrt(sizeSquared);
            time -= 0.5f / size;
            // The negated comparisons also send NaN to 0.
            if (!(time >= 0f))
                time = 0f;
            else if (!(time < 1f))
                time = 1f;
            location = from + dir * time;
            float invSize = (float)(1d / size);
            unitDir = new UEVector(invSize * dir.x, invSize * dir.y, invSize * dir.z);
        }
        else
        {
            // The 64-bit path recomputes the direction with SubF and rounds each product and sum
            // to a 64-bit mantissa, so its time matches the extended-precision chain rather than
            // float arithmetic.
            dir = new UEVector(SubF(to.x, from.x), SubF(to.y, from.y), SubF(to.z, from.z));
            var sizeSquared = UEVector.SizeSquared64(dir.x, dir.y, dir.z);
            var dz = R64(X87(hitLoc.z) - X87(from.z));
            float rawTime = ZALMERA.Core.X87Ext.Div64(
                R64(R64(R64(X87(SubF(hitLoc.x, from.x)) * X87(dir.x)) + R64(X87(SubF(hitLoc.y, from.y)) * X87(dir.y)))
                    + R64(dz * X87(dir.z))),
                sizeSquared).ToFloat();
            double sizeSquaredD = sizeSquared.ToDouble();
            // Subtracts 0.5 / sqrt(size squared) in extended precision, the same half-unit
            // pull-back as in the float branch.
            var t = R64(X87(rawTime) - ZALMERA.Core.X87Ext.Div64(X87(0.5), ZALMERA.Core.X87Ext.Sqrt64(X87(sizeSquaredD))));
            if ((ZALMERA.Core.X87Ext.Fcom(t, X87(0d)) & 1) != 0)
                t = X87(0d);
            else if ((ZALMERA.Core.X87Ext.Fcom(t, X87(1d)) & 1) == 0)
                t = X87(1d);
            time = t.ToFloat();
            location = new UEVector(
                AddF(from.x, R64(t * X87(dir.x)).ToFloat()),
                AddF(from.y, R64(t * X87(dir.y)).ToFloat()),
                AddF(from.z, R64(t * X87(dir.z)).ToFloat()));
            var invSize = ZALMERA.Core.X87Ext.Div64(X87(1d), X87(ZALMERA.Core.X87Ext.Sqrt64(X87(sizeSquaredD)).ToDouble()));
            unitDir = new UEVector(R64(invSize * X87(dir.x)).ToFloat(), R64(invSize * X87(dir.y)).ToFloat(),
                R64(invSize * X87(dir.z)).ToFloat());
        }
        // The dot of the reversed unit direction with the normal; the 64-bit path settles
        // near-zero signs through Pc64ChainSide.
        double facing = Pc24
            ? -unitDir.z * normal.z + -unitDir.y * normal.y + -unitDir.x * normal.x
            : Pc64ChainSide((double)(-unitDir.z) * normal.z, (double)(-unitDir.y) * normal.y,
                (double)(-unitDir.x) * normal.x, 0d);
        // A negative or NaN dot flips the normal to face the tracer. Example: tracing along +x
        // against normal (1,0,0) gives -1, so the normal becomes (-1,0,0).
        if (!(facing >= 0d))
            normal = -normal;
        return new BspHit(true, time, normal, hitItem, location);
    }

    public BspHit TraceWorldBox(UEVector from, UEVector to, UEVector extent)
        => TraceWorldBox(from, to, extent, null);

    /// <summary>
    /// Sweeps an axis-aligned box of the given half extent from from to to and reports the earliest
    /// entry into a solid leaf hull.
    /// </summary>
    public BspHit TraceWorldBox(UEVector from, UEVector to, UEVector extent, BrushCoords? coords)
    {
        // With no nodes, a nonzero RootOutside means empty space. Otherwise the sweep starts solid
        // and reports a hit at time 0 with an up normal and item -1.
        if (_nodes.Length == 0)
        {
            if (RootOutside != 0)
                return BspHit.None;
            return new BspHit(true, 0f, new UEVector(0f, 0f, 1f), -1, from);
        }
        // Buffers are per thread and returned in the finally block, so an exception inside Visit
        // does not lose them.
        var buffers = SweepBuffers.Acquire();
        var sweep = new BoxSweep(this, from, to, extent, coords, buffers);
        try
        {
            sweep.Visit(0, 0, RootOutside);
        }
        finally
        {
            SweepBuffers.Release(buffers);
        }
        if (!sweep.DidHit)
            return BspHit.None;
        // Applies the same half-unit pull-back and clamp as the line trace.
        float time = LineCheckTailTime(from, to, sweep.ResultTime, Pc24);
        // A hit clamped to time 1 never blocked the move and is reported as no hit.
        if (time == 1f)
            return BspHit.None;
        return new BspHit(true, time, new UEVector(sweep.NormalX, sweep.NormalY, sweep.NormalZ),
            sweep.Item, from + (to - from) * time);
    }

    /// <summary>Pulls the hit time back by half a unit of distance and clamps it to [0, 1].</summary>
    internal static float LineCheckTailTime(UEVector from, UEVector to, float resultTime, bool pc24)
    {
        // Example: resultTime 0.5 over a 200-unit move gives 0.5 - 0.5 / 200 = 0.4975. Values
        // below 0 clamp to 0 and values at or above 1 return exactly 1.
        float dx = to.x - from.x;
        float dy = to.y - from.y;
        float dz = to.z - from.z;
        // Under pc24 both the quotient and the difference round to 24 bits; the other path rounds
        // only the difference, to a 64-bit mantissa.
        var t = pc24
            ? ZALMERA.Core.X87Ext.Round24(X87(resultTime)
                - ZALMERA.Core.X87Ext.Round24(ZALMERA.Core.X87Ext.Div64(X87(0.5), X87(UEVector.Size24(dx, dy, dz)))))
            : R64(X87(resultTime) - ZALMERA.Core.X87Ext.Div64(X87(0.5), X87(UEVector.Size64(dx, dy, dz))));
        if ((ZALMERA.Core.X87Ext.Fcom(t, X87(0d)) & 1) != 0)
            return 0f;
        if ((ZALMERA.Core.X87Ext.Fcom(t, X87(1d)) & 1) == 0)
            return 1f;
        return t.ToFloat();
    }

    /// <summary>
    /// A zero extent walks one path down the tree; a nonzero extent runs the PointBox overlap and
    /// push-out search.
    /// </summary>
    public BspPointHit PointCheck(UEVector point, UEVector extent, BrushCoords? coords)
    {
        if (_nodes.Length == 0)
            return new BspPointHit(RootOutside == 0, point, UEVector.zero, -1);
        // The path walk reports the deepest node as its item, encoded as node * 2 + side. Example:
        // ending on the front of node 7 gives 15.
        if (extent.x == 0f && extent.y == 0f && extent.z == 0f)
        {
            int index = 0;
            int side = 0;
            int last = 0;
            int outside = RootOutside & 1;
            while (index != -1)
            {
                var node = _nodes[index];
                var plane = _planes[index];
                float px = (float)plane.X;
                float py = (float)plane.Y;
                float pz = (float)plane.Z;
                float pw = (float)plane.W;
                if (coords.HasValue)
                    (px, py, pz, pw) = coords.Value.TransformNodePlanePoint(px, py, pz, pw);
                // Summed z, y, x; the 64-bit path settles near-zero results exactly.
                double dist = Pc24
                    ? point.z * pz + point.y * py + point.x * px - pw
                    : Pc64ChainSide((double)point.z * pz, (double)point.y * py, (double)point.x * px, pw);
                // A node counts as solid when it has vertices and neither flag bit in 33 (0x21) is
                // set.
                bool csg = node.NumVertices != 0 && (node.NodeFlags & 33) == 0;
                last = index;
                // Zero or negative distance goes to Back. Crossing a solid node to its back makes
                // the state inside (0) and to its front makes it outside (1); a non-solid node
                // keeps the current state.
                if (!(dist > 0d))
                {
                    side = 0;
                    outside = outside == 0 || csg ? 0 : 1;
                    index = node.Back;
                }
                else
                {
                    side = 1;
                    outside = outside == 0 && !csg ? 0 : 1;
                    index = node.Front;
                }
            }
            // Hit means the final state is inside; Location and Normal carry no information on
            // this path.
            return new BspPointHit(outside == 0, point, UEVector.zero, last * 2 + side);
        }
        // PointBox.Visit returns 0 when the box overlaps some solid leaf hull.
        var box = new PointBox(this, point, extent, coords);
        return new BspPointHit(box.Visit(0, 0, RootOutside & 1) == 0, box.ResultLocation, box.ResultNormal, box.ResultItem);
    }

    /// <summary>
    /// The mask always includes 0x21 from the callers below, so flagged or vertex-less nodes never
    /// count as solid.
    /// </summary>
    private static bool IsCsgSolid(Node node, int mask)
        => node.NumVertices != 0 && (node.NodeFlags & mask) == 0;

    /// <summary>
    /// Clears bit 0x10 and the bits above 0xFF, then adds 0x21. For any input without bit 0x10 the
    /// result equals StraddleCsgMask. Example: 0x02 gives 0x23 in both.
    /// </summary>
    private static int DescentCsgMask(int extraNodeFlags) => (extraNodeFlags & 0xEF) | 0x21;

    private static int StraddleCsgMask(int extraNodeFlags) => (extraNodeFlags | 0x21) & 0xFF;

    /// <summary>
    /// Walks the segment from near to far. Runs of nodes in front are followed iteratively and a
    /// straddled plane splits the segment. The near part is searched recursively first, then the
    /// loop continues on the far part. Returns 0 on a hit and a nonzero outside state when the
    /// whole segment stays in empty space.
    /// </summary>
    private int WorldLineNode(int iNode, int iHitNode, UEVector far, UEVector near, int outside,
        BrushCoords? coords, int descentMask, int straddleMask, out UEVector hitLoc, out int hitItem)
    {
        bool pc24 = Pc24;
        hitLoc = near;
        hitItem = iHitNode;
        while (true)
        {
            Node node = default;
            int current = 0;
            float dNear = 0f;
            float dFar = 0f;
            while (true)
            {
                // Reaching a leaf while inside is a hit, located at the current near point on the
                // node where this sub-segment started.
                if (iNode < 0)
                {
                    if (outside != 0)
                        return outside;
                    hitLoc = near;
                    hitItem = iHitNode;
                    return 0;
                }
                current = iNode;
                node = _nodes[iNode];
                var plane = _planes[iNode];
                float px = (float)plane.X;
                float py = (float)plane.Y;
                float pz = (float)plane.Z;
                float pw = (float)plane.W;
                if (coords.HasValue)
                {
                    (px, py, pz, pw) = coords.Value.TransformNodePlaneLine(px, py, pz, pw);
                    // The two branches add the products in different orders (z, y, x here and z,
                    // x, y below); because each step rounds, the order can change the last bit of
                    // a distance.
                    dNear = PlaneDistF(near.z, pz, near.y, py, near.x, px, pw, pc24);
                    dFar = PlaneDistF(far.z, pz, far.y, py, far.x, px, pw, pc24);
                }
                else
                {
                    dNear = PlaneDistF(near.z, pz, near.x, px, near.y, py, pw, pc24);
                    dFar = PlaneDistF(far.z, pz, far.x, px, far.y, py, pw, pc24);
                }
                // Both ends in front, with a margin of 0.001, keeps the descent on Front without
                // splitting. Crossing a solid node this way can only set outside.
                if (!(dNear > -0.001f) || !(dFar > -0.001f))
                    break;
                outside |= IsCsgSolid(node, descentMask) ? 1 : 0;
                iNode = node.Front;
            }
            // One end at least 0.001 in front while the other is at or below -0.001 means the
            // plane is straddled. Otherwise both lie behind or inside the band, and the walk goes
            // Back.
            if (0.001f <= dNear || 0.001f <= dFar)
            {
                // Crossing point: near + (near - far) * dNear / (dFar - dNear). Example: dNear 10
                // at x 0 and dFar -30 at x 40 give t -0.25 and middle x 10.
                var delta = new UEVector(SubF(near.x, far.x), SubF(near.y, far.y), SubF(near.z, far.z));
                UEVector middle;
                // Under pc24, finite inputs take float arithmetic and non-finite ones take
                // X87LerpF; otherwise Pc64ScaleF rounds to a 64-bit mantissa.
                if (pc24 && Finite3(delta) && Finite3(near) && float.IsFinite(dNear) && float.IsFinite(dFar))
                {
                    float t = dNear / (dFar - dNear);
                    middle = new UEVector(delta.x * t + near.x, delta.y * t + near.y, delta.z * t + near.z);
                }
                else if (pc24)
                {
                    middle = new UEVector(
                        AddF(X87LerpF(delta.x, 0f, false, dNear, dFar, dNear, true), near.x),
                        AddF(X87LerpF(delta.y, 0f, false, dNear, dFar, dNear, true), near.y),
                        AddF(X87LerpF(delta.z, 0f, false, dNear, dFar, dNear, true), near.z));
                }
                else
                {
                    middle = new UEVector(
                        AddF(Pc64ScaleF(delta.x, dNear, dFar, dNear), near.x),
                        AddF(Pc64ScaleF(delta.y, dNear, dFar, dNear), near.y),
                        AddF(Pc64ScaleF(delta.z, dNear, dFar, dNear), near.z));
                }
                // The straddle case tests solidity with the second mask.
                bool solid = IsCsgSolid(node, straddleMask);
                int side;
                int childOutside;
                // The near side is the child the near point lies in; dNear exactly 0 counts as
                // back here, unlike the 0.001 front band above.
                if (!(dNear > 0f))
                {
                    side = 0;
                    childOutside = outside == 0 || solid ? 0 : 1;
                }
                else
                {
                    side = 1;
                    childOutside = outside == 0 && !solid ? 0 : 1;
                }
                int child = side == 1 ? node.Front : node.Back;
                // The near half is searched first so the first hit along the segment wins.
                if (WorldLineNode(child, iHitNode, middle, near, childOutside, coords, descentMask, straddleMask,
                        out hitLoc, out hitItem) == 0)
                    return 0;
                // After a miss on the near half, the state is updated for crossing into the far
                // side; the rule is the mirror of the near child's rule.
                if (side != 1)
                    outside = outside == 0 && !solid ? 0 : 1;
                else
                    outside = outside == 0 || solid ? 0 : 1;
                // The far half then starts at the crossing point, and a later hit there reports
                // the crossed node.
                iNode = side == 1 ? node.Back : node.Front;
                near = middle;
                iHitNode = current;
            }
            else
            {
                // Going Back through a solid node clears outside; other nodes keep it.
                outside &= !IsCsgSolid(node, descentMask) ? 1 : 0;
                iNode = node.Back;
            }
        }
    }

    /// <summary>
    /// Returns true when the segment stays outside. Sides come from the sign bits of the two
    /// distances, and any recursive false means blocked.
    /// </summary>
    private bool FastLineNode(int nodeIndex, UEVector near, UEVector far, int outside)
    {
        bool pc24 = Pc24;
        while (nodeIndex >= 0)
        {
            var node = _nodes[nodeIndex];
            var plane = _planes[nodeIndex];
            // Only flag bit 1 matters on this path: set, the node keeps the current outside state;
            // clear, the state becomes the side taken.
            int csg = node.NodeFlags & 1;
            float px = (float)plane.X;
            float py = (float)plane.Y;
            float pz = (float)plane.Z;
            float pw = (float)plane.W;
            float dFar = PlaneDistF(far.z, pz, far.y, py, far.x, px, pw, pc24);
            float dNear = PlaneDistF(near.z, pz, near.y, py, near.x, px, pw, pc24);
            // Using the sign bit puts -0.0 on the back side and +0.0 on the front.
            int nearFront = BitConverter.SingleToInt32Bits(dNear) >= 0 ? 1 : 0;
            int farFront = BitConverter.SingleToInt32Bits(dFar) >= 0 ? 1 : 0;
            // Ends on different sides split the segment at the plane; the near part is checked
            // first.
            if (farFront != nearFront)
            {
                UEVector middle;
                // Non-finite values under pc24 go through X87LerpF so NaNs and infinities come out
                // as that arithmetic produces them.
                if (pc24 && (!Finite3(near) || !Finite3(far) || !float.IsFinite(dFar) || !float.IsFinite(dNear)))
                {
                    middle = new UEVector(
                        X87LerpF(near.x, far.x, true, dFar, dFar, dNear, true),
                        X87LerpF(near.y, far.y, true, dFar, dFar, dNear, true),
                        X87LerpF(near.z, far.z, true, dFar, dFar, dNear, true));
                }
                else if (pc24)
                {
                    // Crossing point from the far end: t = dFar / (dFar - dNear). Example: dNear
                    // 10 at x 0 and dFar -30 at x 40 give t 0.75 and middle x 10.
                    float t = dFar / (dFar - dNear);
                    middle = new UEVector((near.x - far.x) * t + far.x, (near.y - far.y) * t + far.y,
                        (near.z - far.z) * t + far.z);
                }
                else
                {
                    middle = new UEVector(
                        Pc64LerpF(near.x, far.x, true, dFar, dFar, dNear),
                        Pc64LerpF(near.y, far.y, true, dFar, dFar, dNear),
                        Pc64LerpF(near.z, far.z, true, dFar, dFar, dNear));
                }
                int child = nearFront != 0 ? node.Front : node.Back;
                // The recursion gets the part between the crossing and the near point, with the
                // state its child would receive; a blocked result ends the whole check.
                if (!FastLineNode(child, middle, near, ((nearFront ^ outside) & csg) ^ nearFront))
                    return false;
                near = middle;
            }
            // Worked values: with flag bit 1 clear, outside becomes farFront; with it set, ((f ^
            // o) & 1) ^ f reduces to o.
            outside = ((farFront ^ outside) & csg) ^ farFront;
            nodeIndex = farFront != 0 ? node.Front : node.Back;
        }
        // Reaching a leaf returns the final state: true is outside and therefore clear.
        return outside != 0;
    }

    /// <summary>
    /// Averages the node's polygon vertices in double for the centroid and returns the node's plane
    /// normal. It fails for a bad node, a node without vertices, or a vertex slot outside the pool.
    /// </summary>
    public bool TryNodePolygon(int node, out UEVector centroid, out UEVector normal)
    {
        centroid = default;
        normal = default;
        if (node < 0 || node >= _nodes.Length)
            return false;
        var n = _nodes[node];
        if (n.NumVertices <= 0)
            return false;
        double sx = 0d, sy = 0d, sz = 0d;
        for (int k = 0; k < n.NumVertices; k++)
        {
            int slot = n.VertPool + k;
            // Point indices read from the pool are not range-checked; only the pool slot is.
            if (slot < 0 || slot >= _vertices.Length)
                return false;
            var p = _points[_vertices[slot]];
            sx += p.x;
            sy += p.y;
            sz += p.z;
        }
        centroid = new UEVector((float)(sx / n.NumVertices), (float)(sy / n.NumVertices), (float)(sz / n.NumVertices));
        var plane = _planes[node];
        normal = new UEVector((float)plane.X, (float)plane.Y, (float)plane.Z);
        return true;
    }

    /// <summary>
    /// Returns 0 for an out-of-range node or surface, which cannot be told apart from real zero
    /// flags.
    /// </summary>
    public int SurfFlags(int node)
    {
        if (node < 0 || node >= _nodes.Length)
            return 0;
        int surf = _nodes[node].Surf;
        return surf < 0 || surf >= _surfFlags.Length ? 0 : _surfFlags[surf];
    }

    /// <summary>
    /// These accessors do no range checks; bad indices throw from the array access.
    /// </summary>
    public int NodeSurf(int node) => _nodes[node].Surf;

    public UEVector Point(int index) => _points[index];

    public int NodeVertexCount(int node) => _nodes[node].NumVertices & 255;

    public int NodePlaneChain(int node) => _nodes[node].Plane;

    /// <summary>
    /// Indexes through the node's vertex pool slot into the point table, with no range check on
    /// either step.
    /// </summary>
    public UEVector NodeVertex(int node, int k) => _points[_vertices[_nodes[node].VertPool + k]];

    public int NodeFlags(int node) => _nodes[node].NodeFlags & 255;

    /// <summary>Walks the coplanar chain from <paramref name="iNode"/> for the polygon containing <paramref name="point"/>.</summary>
    public int FindCoplanarSurface(int iNode, UEVector point)
    {
        // Follows Plane links until -1 and returns the first polygon node whose outline contains
        // the point, using the surface's stored normal. Nodes without vertices are stepped over.
        while (iNode != -1)
        {
            var node = _nodes[iNode];
            int numVerts = node.NumVertices & 255;
            // Starting with the last vertex as prev makes the first edge the closing one, so every
            // edge of the polygon is tested once.
            if (numVerts != 0)
            {
                var surf = _surfRec[node.Surf];
                var normal = _vectors[surf.VNormal];
                var prev = _points[_vertices[node.VertPool + numVerts - 1]];
                float prevSide = 0f;
                bool inside = true;
                for (int k = 0; k < numVerts; k++)
                {
                    var cur = _points[_vertices[node.VertPool + k]];
                    float ex = cur.x - prev.x;
                    float ey = cur.y - prev.y;
                    float ez = cur.z - prev.z;
                    // c is the surface normal crossed with the edge, which is perpendicular to the
                    // edge within the polygon's plane.
                    float cz = ey * normal.x - ex * normal.y;
                    float cy = ex * normal.z - ez * normal.x;
                    float cx = ez * normal.y - ey * normal.z;
                    // side is the point's signed distance from the edge plane through cur, scaled
                    // by c's length.
                    float edgeW = cx * cur.x + (cur.y * cy + cur.z * cz);
                    float side = cx * point.x + (point.y * cy + point.z * cz) - edgeW;
                    // Only a sign change between consecutive nonzero sides rejects the point. This
                    // accepts either winding, and a zero side never rejects. prevSide starts at 0,
                    // so the first edge cannot fail.
                    if (side < 0f && prevSide > 0f || side > 0f && prevSide < 0f)
                    {
                        inside = false;
                        break;
                    }
                    prev = cur;
                    prevSide = side;
                }
                if (inside)
                    return node.Surf;
            }
            // The coplanar chain continues through Plane, not through Front or Back.
            iNode = node.Plane;
        }
        return -1;
    }

    /// <summary>
    /// Null when BspNode finds no node, otherwise that node's surface flags.
    /// </summary>
    public int? HitSurfaceFlags(int item, UEVector hitLocation, UEVector hitNormal, float tolerance, BrushCoords? toLocal)
    {
        int node = BspNode(item, hitLocation, hitNormal, tolerance, toLocal);
        if (node < 0)
            return null;
        return SurfFlags(node);
    }

    /// <summary>
    /// Walks the coplanar chain from item and returns the first polygon node whose plane faces the
    /// hit normal and whose outline contains the hit within tolerance. toLocal first moves the hit
    /// into the model's space.
    /// </summary>
    public int BspNode(int item, UEVector hitLocation, UEVector hitNormal, float tolerance, BrushCoords? toLocal)
    {
        if (item < 0 || item >= _nodes.Length)
            return -1;
        if (toLocal.HasValue)
        {
            hitLocation = toLocal.Value.TransformPoint(hitLocation);
            hitNormal = toLocal.Value.TransformVector(hitNormal);
        }
        int fallback = -1;
        int index = item;
        // Only a node that links to itself is caught as a cycle; any other index must be in range
        // or the walk throws.
        while (index != -1)
        {
            if (index < 0 || index >= _nodes.Length)
                throw new InvalidDataException($"BspNode iPlane out of range: {index}");
            var node = _nodes[index];
            var plane = _planes[index];
            float nx = (float)plane.X;
            float ny = (float)plane.Y;
            float nz = (float)plane.Z;
            // The dot is computed in double and narrowed to float before the threshold test.
            float facing = (float)((double)hitNormal.x * nx + (double)hitNormal.y * ny + (double)hitNormal.z * nz);
            // Example: hit normal (0,0,1) against plane normal (0,0.1,0.995) gives 0.995, which
            // passes 0.99.
            if (node.NumVertices != 0 && facing >= 0.99f)
            {
                fallback = index;
                if (ContainsHit(node, nx, ny, nz, hitLocation, tolerance))
                    return index;
            }
            // A node whose Plane link points to itself would loop forever, so it throws instead.
            if (node.Plane == index)
                throw new InvalidDataException($"BspNode iPlane self-cycle: {index}");
            index = node.Plane;
        }
        // With a nonzero tolerance a miss is final. With zero tolerance the last facing candidate
        // in chain order is returned even though the containment test failed for it.
        if (tolerance != 0f)
            return -1;
        return fallback;
    }

    /// <summary>
    /// Tests the hit against each edge plane, whose normal is the plane normal crossed with the
    /// edge and then normalized. Every pool slot and point index is checked and throws when out of
    /// range.
    /// </summary>
    private bool ContainsHit(Node node, float nx, float ny, float nz, UEVector hit, float tolerance)
    {
        int numVerts = node.NumVertices;
        int vertPool = node.VertPool;
        if (vertPool < 0 || numVerts < 0 || vertPool > _vertices.Length - numVerts)
            throw new InvalidDataException($"BspNode vertex pool range: {vertPool}+{numVerts}");
        // The closing edge comes first, as in FindCoplanarSurface; a node with zero vertices would
        // index one slot before its pool here.
        int prevIndex = _vertices[vertPool + numVerts - 1];
        if (prevIndex < 0 || prevIndex >= _points.Length)
            throw new InvalidDataException($"BspNode point out of range: {prevIndex}");
        var prev = _points[prevIndex];
        // sign flips the expected side: failing on the very first edge is taken as reversed
        // winding, and the remaining edges are checked against the other side.
        float sign = 1f;
        for (int k = 0; k < numVerts; k++)
        {
            int pointIndex = _vertices[vertPool + k];
            if (pointIndex < 0 || pointIndex >= _points.Length)
                throw new InvalidDataException($"BspNode point out of range: {pointIndex}");
            var cur = _points[pointIndex];
            float ex = cur.x - prev.x;
            float ey = cur.y - prev.y;
            float ez = cur.z - prev.z;
            float sx = (float)((double)ny * ez - (double)nz * ey);
            float sy = (float)((double)nz * ex - (double)nx * ez);
            float sz = (float)((double)nx * ey - (double)ny * ex);
            // Edges whose cross product is shorter than sqrt(1e-8) are left unnormalized, so their
            // distance is measured with a tiny vector and almost never fails.
            float lenSq = (float)((double)sx * sx + (double)sy * sy + (double)sz * sz);
            if (lenSq >= 1e-08f)
            {
                double inv = 1d / Math.Sqrt(lenSq);
                sx = (float)(sx * inv);
                sy = (float)(sy * inv);
                sz = (float)(sz * inv);
            }
            float dist = (float)(((double)hit.x - cur.x) * sx + ((double)hit.y - cur.y) * sy + ((double)hit.z - cur.z) * sz);
            // The hit may lie up to tolerance outside an edge. Example: with tolerance 2, a
            // distance of -1.5 passes and -2.5 fails.
            if (dist * (double)sign < -(double)tolerance)
            {
                if (k != 0)
                    return false;
                sign = -1f;
            }
            prev = cur;
        }
        return true;
    }

    /// <summary>
    /// Set once in InitRuntimeTables to the parsed node count; DeleteTracker truncates the live
    /// nodes back to it.
    /// </summary>
    public int LoadedNodeCount { get; private set; }
    public int LiveNodeCount => _nodes.Length;
    public int LivePointCount => _pointNum;
    /// <summary>
    /// Set by CreateTracker and cleared by DeleteTracker; at most one exists at a time.
    /// </summary>
    public MovingBrushTracker Tracker { get; private set; }
    public BspSurfRecord Surf(int i) => _surfRec[i];
    public int SurfCount => _surfRec.Length;
    public UEVector Vector(int i) => _vectors[i];

    public void LiveNode(int i, out float px, out float py, out float pz, out float pw,
        out int front, out int back, out int collision, out int surf, out int zone0, out int zone1,
        out int leaf0, out int leaf1, out int iPlane, out int vertPool,
        out int numVertices, out int nodeFlags, out int link)
    {
        var p = _planes[i]; var n = _nodes[i];
        px = (float)p.X; py = (float)p.Y; pz = (float)p.Z; pw = (float)p.W;
        front = n.Front; back = n.Back; collision = n.Collision; surf = n.Surf;
        zone0 = n.Zone0; zone1 = n.Zone1; leaf0 = n.Leaf0; leaf1 = n.Leaf1;
        iPlane = n.Plane; vertPool = n.VertPool; numVertices = n.NumVertices;
        nodeFlags = n.NodeFlags; link = n.Link;
    }

    public UEVector LivePoint(int i) => _points[i];
    public int LiveVertex(int i) => _vertices[i];
    public int LiveVertexCount => _vertices.Length;
    public int VectorCount => _vectors.Length;

    /// <summary>
    /// Scans only nodes past the loaded count that the tracker has assigned to a brush; without a
    /// tracker the list is empty.
    /// </summary>
    public IReadOnlyList<int> TrackerNodesOfSurf(int surf)
    {
        var result = new List<int>();
        if (Tracker == null)
            return result;
        for (int i = LoadedNodeCount; i < _nodes.Length; i++)
            if (Tracker.NodeOwner(i) != null && _nodes[i].Surf == surf)
                result.Add(i);
        return result;
    }

    /// <summary>
    /// Points the live surface and vector tables at the parsed arrays and records the loaded sizes
    /// the tracker and Static* accessors depend on.
    /// </summary>
    private void InitRuntimeTables()
    {
        _pointNum = _points.Length;
        _surfRec = ParseTables.Surfs;
        _vectors = ParseTables.Vectors;
        LoadedNodeCount = _nodes.Length;
    }

    /// <summary>
    /// Runs once: later calls return immediately, so the snapshot always holds the tables as they
    /// were before the first tracker.
    /// </summary>
    private void SnapshotLoaded()
    {
        if (_loadedNodes != null)
            return;
        _loadedNodes = (Node[])_nodes.Clone();
        _loadedPlanes = (Plane[])_planes.Clone();
        // Only the _pointNum live points are copied; the capacity AddPoint may have added is left
        // out.
        _loadedPoints = new UEVector[_pointNum];
        System.Array.Copy(_points, _loadedPoints, _pointNum);
        _loadedVertices = (int[])_vertices.Clone();
    }

    /// <summary>
    /// Before a tracker exists the live arrays are still the loaded ones, so the fallback returns
    /// the same data.
    /// </summary>
    private Node[] StaticNodes => _loadedNodes ?? _nodes;
    private Plane[] StaticPlanes => _loadedPlanes ?? _planes;
    private UEVector[] StaticPoints => _loadedPoints ?? _points;
    private int[] StaticVertices => _loadedVertices ?? _vertices;

    /// <summary>
    /// Doubles capacity, with a minimum of 16, when full. Example: 100 points in a 100-slot array
    /// grow it to 200 and return index 100.
    /// </summary>
    private int AddPoint(UEVector v)
    {
        if (_pointNum == _points.Length)
            System.Array.Resize(ref _points, System.Math.Max(16, _points.Length * 2));
        _points[_pointNum] = v;
        return _pointNum++;
    }

    /// <summary>
    /// Grows by exactly one slot per call, returning the new index.
    /// </summary>
    private int AddVector(UEVector v)
    {
        System.Array.Resize(ref _vectors, _vectors.Length + 1);
        _vectors[_vectors.Length - 1] = v;
        return _vectors.Length - 1;
    }

    /// <summary>
    /// Snapshot first, then construct, so the tracker records loaded sizes and the static views
    /// never see tracker data.
    /// </summary>
    public MovingBrushTracker CreateTracker()
    {
        if (Tracker != null)
            throw new InvalidOperationException("GNewBrushTracker: model tracker already exists");
        // Runs before the tracker constructor copies any table size.
        SnapshotLoaded();
        return Tracker = new MovingBrushTracker(this);
    }

    /// <summary>
    /// Truncates each table back to the size the tracker recorded, which drops every tracked brush
    /// surface, vector, node, plane and vertex, then cuts links into the removed range.
    /// </summary>
    public void DeleteTracker()
    {
        var tracker = Tracker;
        if (tracker == null)
            return;
        Tracker = null;
        System.Array.Resize(ref _surfRec, tracker.Surfs0);
        System.Array.Resize(ref _surfFlags, tracker.Surfs0);
        System.Array.Resize(ref _surfMaterial, tracker.Surfs0);
        // Only the live count is reset; the point array keeps its capacity for later AddPoint
        // calls.
        _pointNum = tracker.Points0;
        System.Array.Resize(ref _vectors, tracker.Vectors0);
        System.Array.Resize(ref _nodes, tracker.Nodes0);
        System.Array.Resize(ref _planes, tracker.Nodes0);
        if (_zoneMask != null)
            System.Array.Resize(ref _zoneMask, tracker.Nodes0);
        System.Array.Resize(ref _vertices, tracker.Verts0);
        // Front, Back and Plane links that point past the new node count are set to -1; Link
        // fields are left as they are.
        int count = _nodes.Length;
        for (int i = 0; i < count; i++)
        {
            ref var n = ref _nodes[i];
            if (n.Front >= count) n.Front = -1;
            if (n.Back >= count) n.Back = -1;
            if (n.Plane >= count) n.Plane = -1;
        }
    }

    /// <summary>Sphere filter over the tree, run for every brush the tracker rebuilds.</summary>
    private void PrecomputeSphereFilter<F>(float sx, float sy, float sz, float r)
        where F : struct, IFpuMode<F>
    {
        // An empty tree skips the walk; otherwise SphereWalk starts at node 0 with the sphere's
        // centre and radius.
        if (_nodes.Length == 0) return;
        this.SphereWalk<F>(0,
            sx, sy, sz, r,
            true);
    }

    /// <summary>
    /// Keys are physical paths compared case-insensitively; each entry pairs the parsed package
    /// with its raw file bytes.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (UELib.UnrealPackage Package, byte[] Bytes)> _packageCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Box sweep through the tree against the leaf hulls and their bevels.</summary>
    private sealed class BoxSweep
    {
        /// <summary>
        /// ExtentScale enlarges the box only when choosing which children to visit. BoxPad offsets
        /// the six planes taken from a leaf's stored box.
        /// </summary>
        private const float ExtentScale = 1.1f, BoxPad = 0.1f;
        /// <summary>
        /// Denominators within this of zero are treated as moving parallel to the plane.
        /// </summary>
        private const float ParallelEps = 0.00001f;
        /// <summary>
        /// Bevel pairs whose normals' cross product has a squared length below this are too close
        /// to parallel and throw.
        /// </summary>
        private const float IntersectEps = 0.000001f;

        private readonly HeadlessBspModel _m;
        private readonly float _extX, _extY, _extZ;
        private readonly float _sx, _sy, _sz;
        private readonly float _ex, _ey, _ez;
        /// <summary>
        /// Shared plane buffers from SweepBuffers, each of 64 entries, matching the 64-plane cap on
        /// a hull.
        /// </summary>
        private readonly float[] _px, _py, _pz, _pw;
        private readonly int[] _flags;
        private readonly int[] _hullItem;
        private int _numPlanes;
        private float _bnX, _bnY, _bnZ;
        /// <summary>
        /// Entry and exit times for the current leaf; a hit needs the entry to rise above -1 and
        /// stay below the exit.
        /// </summary>
        private float _t0, _t1;
        private int _leafItem;
        public float NormalX, NormalY, NormalZ;
        public bool DidHit;
        private readonly bool _hasCoords;
        private readonly BrushCoords _coords;
        /// <summary>
        /// Starts above any valid time, and every accepted hit lowers it, so later leaves can only
        /// replace it with an earlier hit.
        /// </summary>
        public float ResultTime = 2f;
        public int Item = -1;

        /// <summary>
        /// Keeps references to the shared buffers; the caller must not release them until the sweep
        /// is finished.
        /// </summary>
        public BoxSweep(HeadlessBspModel m, UEVector from, UEVector to, UEVector extent,
            BrushCoords? coords, SweepBuffers buffers)
        {
            _m = m;
            _px = buffers.X;
            _py = buffers.Y;
            _pz = buffers.Z;
            _pw = buffers.W;
            _flags = buffers.Flags;
            _hullItem = buffers.HullItem;
            _extX = extent.x; _extY = extent.y; _extZ = extent.z;
            _sx = from.x; _sy = from.y; _sz = from.z;
            _ex = to.x; _ey = to.y; _ez = to.z;
            _hasCoords = coords.HasValue;
            _coords = coords.GetValueOrDefault();
        }

        /// <summary>
        /// Same solidity rule as PointCheck: vertices present and neither bit of 0x21 set.
        /// </summary>
        private static bool IsCsg0(Node n) => n.NumVertices != 0 && (n.NodeFlags & 33) == 0;

        /// <summary>
        /// Visits each side the swept box can reach. The side the start lies further toward is
        /// searched recursively first, then the loop continues on the other. At a -1 child the
        /// parent's leaf hull is clipped.
        /// </summary>
        public void Visit(int iParent, int iNode, int outside)
        {
            while (true)
            {
                if (iNode == -1)
                {
                    Leaf(iParent, outside);
                    return;
                }
                var node = _m._nodes[iNode];
                var plane = _m._planes[iNode];
                // Planes stay in double here; the coords path rounds its inputs to float before
                // transforming.
                double px = plane.X, py = plane.Y, pz = plane.Z, pw = plane.W;
                if (_hasCoords)
                {
                    var (tx, ty, tz, tw) = _coords.TransformNodePlaneSweep((float)px, (float)py, (float)pz, (float)pw);
                    px = tx; py = ty; pz = tz; pw = tw;
                }
                // Signed distances of the sweep's start and end from the plane.
                double dStart = px * _sx + py * _sy + pz * _sz - pw;
                double dEnd = px * _ex + py * _ey + pz * _ez - pw;
                // X stays in double while Y and Z are rounded to float before use.
                double extX = _extX * (double)ExtentScale;
                float extY = (float)(_extY * (double)ExtentScale);
                float extZ = (float)(_extZ * (double)ExtentScale);
                // Example: extent (10,10,10) scales to 11 each; for plane normal (0,0,1), pushOut
                // is 11.
                double pushOut = Math.Abs(extX * px) + (Math.Abs(extZ * pz) + Math.Abs(extY * py));
                // Example: pushOut 11, dStart 30, dEnd 5: 5 is not beyond 11, so the back side is
                // reached, and since dStart >= -11 the front side is too.
                bool reachesBack = !(dStart > pushOut) || !(dEnd > pushOut);
                bool reachesFront = dStart >= -pushOut || dEnd >= -pushOut;
                // Start at least as far in front as the end: front first, otherwise back first.
                int side = dStart >= dEnd ? 1 : 0;
                // The near child receives the outside state its side implies, computed as in
                // PointCheck.
                if (side == 1 ? reachesFront : reachesBack)
                {
                    int childOutside = side != 1
                        ? (outside == 0 || IsCsg0(node) ? 0 : 1)
                        : (outside == 0 && !IsCsg0(node) ? 0 : 1);
                    Visit(iNode, side == 1 ? node.Front : node.Back, childOutside);
                }
                // If the box never reaches the other side, that branch is skipped.
                if (!(side == 1 ? reachesBack : reachesFront))
                    return;
                // The state for continuing on the other side, again by the PointCheck rule.
                outside = side != 1
                    ? (outside == 0 && !IsCsg0(node) ? 0 : 1)
                    : (outside == 0 || IsCsg0(node) ? 0 : 1);
                iParent = iNode;
                iNode = side == 1 ? node.Back : node.Front;
            }
        }

        /// <summary>
        /// Clips the swept box against the parent's hull planes, then against the leaf's box planes
        /// when there is no coordinate transform, then against every bevel the plane pairs need. A
        /// hit that survives replaces the result only if it is earlier.
        /// </summary>
        private void Leaf(int iParent, int outside)
        {
            if (outside != 0)
                return;
            // Leaves with no hull (-1) cannot block.
            int hull = _m._nodes[iParent].Collision;
            if (hull == -1)
                return;
            int[] hulls = _m._leafHulls;
            _numPlanes = 0;
            // Reads plane entries until the -1 terminator or until 64 have been loaded, and throws
            // if the stream ends first.
            while (true)
            {
                if (hull + _numPlanes >= hulls.Length)
                    throw new InvalidDataException("leaf hull overrun at " + hull);
                int entry = hulls[hull + _numPlanes];
                if (entry == -1 || _numPlanes >= 64)
                    break;
                // The low 30 bits select the node whose plane is used; bit 0x40000000 flips the
                // plane, and the stored item keeps every other bit.
                int nodeIndex = entry & 0x3FFFFFFF;
                if (nodeIndex >= _m._planes.Length)
                    throw new InvalidDataException("leaf hull node " + nodeIndex);
                var plane = _m._planes[nodeIndex];
                float px = (float)plane.X;
                float py = (float)plane.Y;
                float pz = (float)plane.Z;
                float pw = (float)plane.W;
                if (_hasCoords)
                    (px, py, pz, pw) = _coords.TransformPlane(px, py, pz, pw);
                if ((entry & 0x40000000) != 0)
                {
                    px = -px; py = -py; pz = -pz; pw = -pw;
                }
                int k = _numPlanes;
                _px[k] = px;
                _py[k] = py;
                _pz[k] = pz;
                _pw[k] = pw;
                _hullItem[k] = entry & ~0x40000000;
                // One pair of bits per axis: 1 and 2 for a negative or positive x, 4 and 8 for y,
                // 16 and 32 for z. A zero component sets neither.
                _flags[k] = (px < 0f ? 1 : px > 0f ? 2 : 0) | (py < 0f ? 4 : py > 0f ? 8 : 0) | (pz < 0f ? 16 : pz > 0f ? 32 : 0);
                _numPlanes++;
            }
            // Entry starts at -1 and exit at the best time so far, so only earlier hits survive
            // the clips.
            _t0 = -1f;
            _t1 = ResultTime;
            _bnX = 0f; _bnY = 0f; _bnZ = 0f;
            _leafItem = iParent;
            for (int k = 0; k < _numPlanes; k++)
                if (!Clip(_px[k], _py[k], _pz[k], _pw[k], _hullItem[k]))
                    return;
            // The stored box is in model space, so it is used only when no coordinate transform
            // applies.
            if (!_hasCoords)
            {
                // The box follows the terminator. Example: a hull at 100 with three planes uses
                // 100 to 102, has its -1 at 103 and its box at 104 to 109.
                int box = hull + _numPlanes + 1;
                if (box + 6 > hulls.Length)
                    throw new InvalidDataException("truncated leaf hull bbox");
                float minX = FloatBits(hulls[box]);
                float minY = FloatBits(hulls[box + 1]);
                float minZ = FloatBits(hulls[box + 2]);
                float maxX = FloatBits(hulls[box + 3]);
                float maxY = FloatBits(hulls[box + 4]);
                float maxZ = FloatBits(hulls[box + 5]);
                if (!Clip(0f, 0f, -1f, (float)((double)BoxPad - minZ), -1)) return;
                if (!Clip(0f, 0f, 1f, (float)(maxZ + (double)BoxPad), -1)) return;
                if (!Clip(-1f, 0f, 0f, (float)((double)BoxPad - minX), -1)) return;
                if (!Clip(1f, 0f, 0f, (float)(maxX - (double)BoxPad), -1)) return;
                if (!Clip(0f, -1f, 0f, (float)((double)BoxPad - minY), -1)) return;
                if (!Clip(0f, 1f, 0f, (float)(maxY - (double)BoxPad), -1)) return;
            }
            // Each unordered pair is tested once.
            for (int i = 0; i < _numPlanes; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    // A pair needs a bevel on an axis when one normal is negative and the other
                    // positive on it; both bits of that axis are then set.
                    int flags = _flags[i] | _flags[j];
                    if ((flags & 3) == 3 && !BevelClip(i, j, 1f, 0f, 0f)) return;
                    if ((flags & 12) == 12 && !BevelClip(i, j, 0f, 1f, 0f)) return;
                    if ((flags & 48) == 48 && !BevelClip(i, j, 0f, 0f, 1f)) return;
                }
            }
            // Accepted only when an entry time was found, lies before the exit, and the exit is
            // after the start.
            if (_t0 > -1f && _t0 < _t1 && _t1 > 0f)
            {
                ResultTime = _t0;
                NormalX = _bnX;
                NormalY = _bnY;
                NormalZ = _bnZ;
                Item = _leafItem;
                DidHit = true;
            }
        }

        /// <summary>
        /// Slab test with the unscaled extent. A plane the box moves into raises the entry time,
        /// one it moves away from lowers the exit time, and a parallel plane rejects the leaf if
        /// the box stays wholly in front. Returns whether entry is still before exit.
        /// </summary>
        private bool Clip(float px, float py, float pz, float pw, int item)
        {
            float pushOut = (float)(Math.Abs((double)_extZ * pz) + Math.Abs((double)_extY * py) + Math.Abs((double)_extX * px));
            float dStart = (float)((double)pz * _sz + (double)py * _sy + (double)px * _sx - pw);
            float dEnd = (float)((double)pz * _ez + (double)py * _ey + (double)px * _ex - pw);
            // A start touching the plane while moving inward is clamped to time 0 instead of a
            // small negative time.
            double dist = (double)dStart - pushOut;
            if (dEnd < dStart && dist >= -(double)pushOut && dist < 0d)
                dist = 0d;
            // Example: pushOut 5, dStart 25 and dEnd -15 give dist 20 and denom 40, so the box
            // enters at time 0.5.
            float denom = dStart - dEnd;
            double time = dist / denom;
            // A negative denominator means moving out of the plane's front, which bounds the exit
            // time.
            if (denom < -ParallelEps)
            {
                if (time < _t1)
                    _t1 = (float)time;
            }
            else if (denom <= ParallelEps)
            {
                // Parallel motion misses only when both ends lie fully in front; otherwise the
                // plane does not constrain time.
                if (dStart > pushOut && dEnd > pushOut)
                    return false;
            }
            else if (time > _t0)
            {
                // A later entry makes this plane the hit normal; box and bevel planes pass -1 and
                // keep the previous item.
                _t0 = (float)time;
                _bnX = px;
                _bnY = py;
                _bnZ = pz;
                if (item >= 0)
                    _leafItem = item;
            }
            // Entry at or after exit means the box misses this leaf.
            return _t0 < _t1;
        }

        /// <summary>
        /// Builds the bevel plane for a pair of hull planes on one axis. It passes through their
        /// intersection line and is perpendicular to the axis cross that line, so the swept box
        /// cannot slip past the ridge. Pairs whose axis crosses disagree are skipped.
        /// </summary>
        private bool BevelClip(int i, int j, float ax, float ay, float az)
        {
            float n1x = _px[i], n1y = _py[i], n1z = _pz[i], n1w = _pw[i];
            float n2x = _px[j], n2y = _py[j], n2z = _pz[j], n2w = _pw[j];
            float c1x = (float)((double)ay * n1z - (double)n1y * az);
            float c1y = (float)((double)az * n1x - (double)ax * n1z);
            float c1z = (float)((double)n1y * ax - (double)ay * n1x);
            float c2x = (float)((double)ay * n2z - (double)n2y * az);
            float c2y = (float)((double)az * n2x - (double)ax * n2z);
            float c2z = (float)((double)n2y * ax - (double)ay * n2x);
            // c1 and c2 are the axis crossed with each normal; a dot at or below 0.001 means no
            // bevel is needed and the leaf stays.
            if (!((double)c1z * c2z + (double)c1y * c2y + (double)c1x * c2x > 0.001f))
                return true;
            // dir is n1 cross n2, the direction of the line where the two planes meet.
            float dirX = (float)((double)n1y * n2z - (double)n1z * n2y);
            float dirY = (float)((double)n1z * n2x - (double)n2z * n1x);
            float dirZ = (float)((double)n1x * n2y - (double)n1y * n2x);
            double lenSq = (double)dirX * dirX + (double)dirY * dirY + (double)dirZ * dirZ;
            // Nearly parallel pairs throw, since the intersection line cannot be found.
            if (lenSq < IntersectEps)
                throw new InvalidDataException($"degenerate bevel pair (|N1xN2|^2={lenSq:G9}) — shipped NaN path reached");
            // These terms build a point on the intersection line as (n2w (dir x n1) + n1w (n2 x
            // dir)) / |dir|^2, with mixed float and double rounding per component.
            double sz1 = (double)n1y * dirX - (double)n1x * dirY;
            float sy1 = (float)((double)n1x * dirZ - (double)dirX * n1z);
            float sx1 = (float)((double)n1z * dirY - (double)n1y * dirZ);
            double wz1 = sz1 * n2w;
            float wy1 = (float)((double)sy1 * n2w);
            float wx1 = (float)((double)sx1 * n2w);
            double sz2 = (double)n2x * dirY - (double)dirX * n2y;
            float sy2 = (float)((double)dirX * n2z - (double)n2x * dirZ);
            float sx2 = (float)((double)dirZ * n2y - (double)n2z * dirY);
            double wz2 = sz2 * n1w;
            float wy2 = (float)((double)sy2 * n1w);
            float wx2 = (float)((double)sx2 * n1w);
            double sumZ = wz1 + wz2;
            float sumY = (float)((double)wy2 + wy1);
            float sumX = (float)((double)wx2 + wx1);
            // The reciprocal is rounded to float before it scales the three sums.
            float inv = (float)(1d / lenSq);
            float pointZ = (float)(sumZ * inv);
            float pointY = (float)((double)sumY * inv);
            float pointX = (float)((double)sumX * inv);
            double dirInv = 1d / Math.Sqrt(lenSq);
            dirX = (float)(dirInv * dirX);
            dirY = (float)(dirInv * dirY);
            dirZ = (float)(dirInv * dirZ);
            // The bevel normal is the axis cross the unit line direction, normalized, then turned
            // to agree with n1.
            float bnx = (float)((double)ay * dirZ - (double)dirY * az);
            float bny = (float)((double)az * dirX - (double)ax * dirZ);
            float bnz = (float)((double)dirY * ax - (double)ay * dirX);
            double bLenSq = (double)bnx * bnx + (double)bny * bny + (double)bnz * bnz;
            double bInv = 1d / Math.Sqrt(bLenSq);
            bnx = (float)(bInv * bnx);
            bny = (float)(bInv * bny);
            bnz = (float)(bInv * bnz);
            // Example: n1 (0.6,0,0.8), n2 (-0.6,0,0.8) on the x axis give dir (0,-0.96,0) and
            // bevel (0,0,-1), flipped to (0,0,1): a flat plane across the ridge.
            if ((double)n1z * bnz + (double)n1y * bny + (double)n1x * bnx < 0d)
            {
                bnx = -bnx; bny = -bny; bnz = -bnz;
            }
            // The offset puts the bevel through the point on the intersection line.
            float bw = (float)((double)bny * pointY + (double)bnz * pointZ + (double)bnx * pointX);
            return Clip(bnx, bny, bnz, bw, -1);
        }
    }

    /// <summary>Box-at-a-point overlap test that also reports the push-out location.</summary>
    private sealed class PointBox
    {
        /// <summary>
        /// As in BoxSweep, the scaled extent chooses children and BoxPad offsets the box planes.
        /// </summary>
        private const float ExtentScale = 1.1f, BoxPad = 0.1f;
        /// <summary>
        /// The push-out distance is enlarged by this factor, so the resulting location clears the
        /// surface.
        /// </summary>
        private const float PushScale = 1.02f;

        private readonly HeadlessBspModel _m;
        private readonly float _px, _py, _pz;
        private readonly float _ex, _ey, _ez;
        private readonly bool _hasCoords;
        private readonly BrushCoords _coords;
        private int _numPlanes;
        public UEVector ResultLocation;
        public UEVector ResultNormal;
        private readonly float[] _hx = new float[64];
        private readonly float[] _hy = new float[64];
        private readonly float[] _hz = new float[64];
        private readonly float[] _hw = new float[64];
        private readonly int[] _flags = new int[64];
        private readonly int[] _hullItem = new int[64];
        /// <summary>
        /// The smallest positive plane distance seen so far; a plane replaces the push-out only
        /// when its distance is smaller.
        /// </summary>
        private float _bestDist = 100000f;
        public int ResultItem = -1;

        public PointBox(HeadlessBspModel m, UEVector point, UEVector extent, BrushCoords? coords)
        {
            _m = m;
            _px = point.x; _py = point.y; _pz = point.z;
            _ex = extent.x; _ey = extent.y; _ez = extent.z;
            _hasCoords = coords.HasValue;
            _coords = coords.GetValueOrDefault();
            ResultLocation = point;
        }

        /// <summary>
        /// Returns 0 as soon as any solid leaf the box reaches overlaps it, otherwise 1. The front
        /// is searched recursively and the back by the loop. The search also keeps the shallowest
        /// push-out found across all leaves.
        /// </summary>
        public int Visit(int iParent, int iNode, int outside)
        {
            int result = 1;
            while (iNode != -1)
            {
                var node = _m._nodes[iNode];
                var plane = _m._planes[iNode];
                float px = (float)plane.X;
                float py = (float)plane.Y;
                float pz = (float)plane.Z;
                float pw = (float)plane.W;
                if (_hasCoords)
                    (px, py, pz, pw) = _coords.TransformNodePlaneSweep(px, py, pz, pw);
                // X and Y are rounded to float after scaling; Z is rounded inside the sum below.
                float extX = (float)(_ex * (double)ExtentScale);
                float extY = (float)(_ey * (double)ExtentScale);
                double pushOut = Math.Abs((double)(float)(_ez * (double)ExtentScale) * pz)
                    + Math.Abs((double)extY * py) + Math.Abs((double)extX * px);
                float dist = (float)((double)px * _px + (double)pz * _pz + (double)py * _py - pw);
                // Same solidity rule as PointCheck and BoxSweep.
                bool csg = node.NumVertices != 0 && (node.NodeFlags & 33) == 0;
                // The box reaches the front unless it lies wholly behind the plane.
                if (-pushOut < dist)
                {
                    int childOutside = outside != 0 || csg ? 1 : 0;
                    if (Visit(iNode, node.Front, childOutside) == 0)
                        result = 0;
                }
                // Back-side state as in PointCheck; the back is always entered next unless the box
                // lies wholly in front.
                outside = outside == 0 || csg ? 0 : 1;
                iParent = iNode;
                iNode = node.Back;
                // Wholly in front: the back side is never reached, so the front result stands.
                if (pushOut < dist)
                    return result;
            }
            // The walk ended at a -1 child: an outside state or a missing hull means no overlap
            // from this leaf.
            if (outside != 0)
                return result;
            int hull = _m._nodes[iParent].Collision;
            if (hull == -1)
                return result;
            int[] hulls = _m._leafHulls;
            _numPlanes = 0;
            while (true)
            {
                if (hull + _numPlanes >= hulls.Length)
                    throw new InvalidDataException("point leaf hull overrun at " + hull);
                int entry = hulls[hull + _numPlanes];
                if (entry == -1 || _numPlanes >= 64)
                    break;
                int nodeIndex = entry & 0x3FFFFFFF;
                if (nodeIndex >= _m._planes.Length)
                    throw new InvalidDataException("point leaf hull node " + nodeIndex);
                var plane = _m._planes[nodeIndex];
                float px = (float)plane.X;
                float py = (float)plane.Y;
                float pz = (float)plane.Z;
                float pw = (float)plane.W;
                if (_hasCoords)
                    (px, py, pz, pw) = _coords.TransformPlane(px, py, pz, pw);
                if ((entry & 0x40000000) != 0)
                {
                    px = -px; py = -py; pz = -pz; pw = -pw;
                }
                int k = _numPlanes;
                _hx[k] = px;
                _hy[k] = py;
                _hz[k] = pz;
                _hw[k] = pw;
                _hullItem[k] = entry & ~0x40000000;
                _flags[k] = (px < 0f ? 1 : px > 0f ? 2 : 0) | (py < 0f ? 4 : py > 0f ? 8 : 0) | (pz < 0f ? 16 : pz > 0f ? 32 : 0);
                _numPlanes++;
            }
            for (int k = 0; k < _numPlanes; k++)
                if (!Clip(_hx[k], _hy[k], _hz[k], _hw[k], _hullItem[k]))
                    return result;
            if (!_hasCoords)
            {
                int box = hull + _numPlanes + 1;
                if (box + 6 > hulls.Length)
                    throw new InvalidDataException("truncated point leaf bbox");
                float minX = FloatBits(hulls[box]);
                float minY = FloatBits(hulls[box + 1]);
                float minZ = FloatBits(hulls[box + 2]);
                float maxX = FloatBits(hulls[box + 3]);
                float maxY = FloatBits(hulls[box + 4]);
                float maxZ = FloatBits(hulls[box + 5]);
                if (!Clip(0f, 0f, -1f, (float)((double)BoxPad - minZ), -1)) return result;
                if (!Clip(0f, 0f, 1f, (float)(maxZ + (double)BoxPad), -1)) return result;
                if (!Clip(-1f, 0f, 0f, (float)((double)BoxPad - minX), -1)) return result;
                if (!Clip(1f, 0f, 0f, (float)(maxX - (double)BoxPad), -1)) return result;
                if (!Clip(0f, -1f, 0f, (float)((double)BoxPad - minY), -1)) return result;
                if (!Clip(0f, 1f, 0f, (float)(maxY - (double)BoxPad), -1)) return result;
            }
            for (int i = 0; i < _numPlanes; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    int flags = _flags[i] | _flags[j];
                    if ((flags & 3) == 3 && !BevelClip(i, j, 1f, 0f, 0f)) return result;
                    if ((flags & 12) == 12 && !BevelClip(i, j, 0f, 1f, 0f)) return result;
                    if ((flags & 48) == 48 && !BevelClip(i, j, 0f, 0f, 1f)) return result;
                }
            }
            // Every plane, box plane and bevel overlaps the box, so the box intersects this leaf.
            return 0;
        }

        /// <summary>
        /// Uses the unscaled extent. Returns false when the box lies wholly in front of the plane.
        /// For a plane nearer than any seen before, it records a push-out along that plane's
        /// normal.
        /// </summary>
        private bool Clip(float px, float py, float pz, float pw, int item)
        {
            double pushOut = Math.Abs((double)_ez * pz) + Math.Abs((double)_ey * py) + Math.Abs((double)_ex * px);
            double dist = (double)px * _px + (double)py * _py + (double)pz * _pz - pw;
            // Only positive distances below the best so far update the result; planes the point
            // lies behind never move it.
            if (0d < dist && dist < _bestDist)
            {
                // Fully in front: the box is separated by this plane and the leaf is rejected.
                if (pushOut <= dist)
                    return false;
                _bestDist = (float)dist;
                // Example: normal (0,0,1), pushOut 10 and dist 4 give depth 6, moved by 6 * 1.02 =
                // 6.12 along z.
                float depth = (float)(pushOut - dist);
                float dx = (float)((float)(px * depth) * PushScale);
                float dy = (float)((float)(py * depth) * PushScale);
                float dz = (float)((float)(pz * depth) * PushScale);
                ResultLocation = new UEVector(_px + dx, _py + dy, _pz + dz);
                ResultNormal = new UEVector(px, py, pz);
                ResultItem = item;
            }
            // True means the box still overlaps this plane's half-space.
            return !(pushOut <= dist);
        }

        /// <summary>
        /// Same bevel construction as BoxSweep.BevelClip, except dir is not normalized before the
        /// bevel normal is formed. The bevel normal is normalized afterward, so its direction
        /// matches up to rounding.
        /// </summary>
        private bool BevelClip(int i, int j, float ax, float ay, float az)
        {
            float n1x = _hx[i], n1y = _hy[i], n1z = _hz[i], n1w = _hw[i];
            float n2x = _hx[j], n2y = _hy[j], n2z = _hz[j], n2w = _hw[j];
            float c1x = (float)((double)ay * n1z - (double)n1y * az);
            float c1y = (float)((double)az * n1x - (double)ax * n1z);
            float c1z = (float)((double)n1y * ax - (double)ay * n1x);
            float c2x = (float)((double)ay * n2z - (double)n2y * az);
            float c2y = (float)((double)az * n2x - (double)ax * n2z);
            float c2z = (float)((double)n2y * ax - (double)ay * n2x);
            if (!((double)c1z * c2z + (double)c1y * c2y + (double)c1x * c2x > 0.001f))
                return true;
            // dir is n1 cross n2, the intersection line of the two hull planes.
            float dirX = (float)((double)n1y * n2z - (double)n1z * n2y);
            float dirY = (float)((double)n1z * n2x - (double)n2z * n1x);
            float dirZ = (float)((double)n1x * n2y - (double)n1y * n2x);
            double lenSq = (double)dirX * dirX + (double)dirY * dirY + (double)dirZ * dirZ;
            if (lenSq < 1e-6f)
                throw new InvalidDataException($"degenerate point bevel pair (|N1xN2|^2={lenSq:G9}) — shipped NaN path reached");
            double sz1 = (double)n1y * dirX - (double)n1x * dirY;
            float sy1 = (float)((double)n1x * dirZ - (double)dirX * n1z);
            float sx1 = (float)((double)n1z * dirY - (double)n1y * dirZ);
            double wz1 = sz1 * n2w;
            float wy1 = (float)((double)sy1 * n2w);
            float wx1 = (float)((double)sx1 * n2w);
            double sz2 = (double)n2x * dirY - (double)dirX * n2y;
            float sy2 = (float)((double)dirX * n2z - (double)n2x * dirZ);
            float sx2 = (float)((double)dirZ * n2y - (double)n2z * dirY);
            double wz2 = sz2 * n1w;
            float wy2 = (float)((double)sy2 * n1w);
            float wx2 = (float)((double)sx2 * n1w);
            double sumZ = wz1 + wz2;
            float sumY = (float)((double)wy2 + wy1);
            float sumX = (float)((double)wx2 + wx1);
            float inv = (float)(1d / lenSq);
            float pointZ = (float)(sumZ * inv);
            float pointY = (float)((double)sumY * inv);
            float pointX = (float)((double)sumX * inv);
            // Axis cross the unnormalized line direction; the normalization below removes its
            // scale.
            float bnx = (float)((double)ay * dirZ - (double)dirY * az);
            float bny = (float)((double)az * dirX - (double)ax * dirZ);
            float bnz = (float)((double)dirY * ax - (double)ay * dirX);
            double bLenSq = (double)bnx * bnx + (double)bny * bny + (double)bnz * bnz;
            double bInv = 1d / Math.Sqrt(bLenSq);
            bnx = (float)(bInv * bnx);
            bny = (float)(bInv * bny);
            bnz = (float)(bInv * bnz);
            if ((double)n1z * bnz + (double)n1y * bny + (double)n1x * bnx < 0d)
            {
                bnx = -bnx; bny = -bny; bnz = -bnz;
            }
            float bw = (float)((double)bny * pointY + (double)bnz * pointZ + (double)bnx * pointX);
            return Clip(bnx, bny, bnz, bw, -1);
        }
    }

    /// <summary>
    /// Node planes kept in double; most queries narrow each component to float before use.
    /// </summary>
    private readonly struct Plane
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double W { get; }

        public Plane(double X, double Y, double Z, double W)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
            this.W = W;
        }
    }

    /// <summary>
    /// Mutable so the tracker can rewrite links and flags in place through ref access.
    /// </summary>
    private struct Node
    {
        public int Front { readonly get; set; }
        public int Back { readonly get; set; }
        public int Collision { readonly get; set; }
        public int Surf { readonly get; set; }
        public int Zone0 { readonly get; set; }
        public int Zone1 { readonly get; set; }
        public int Leaf0 { readonly get; set; }
        public int Leaf1 { readonly get; set; }
        /// <summary>Next node of the coplanar chain; -1 is INDEX_NONE.</summary>
        public int Plane { readonly get; set; }
        public int VertPool { readonly get; set; }
        public int NumVertices { readonly get; set; }
        public int NodeFlags { readonly get; set; }
        /// <summary>Next node of a tracked brush's chain.</summary>
        public int Link { readonly get; set; }
        public Node(int Front, int Back, int Collision, int Surf, int Zone0, int Zone1,
            int Leaf0, int Leaf1, int Plane, int VertPool, int NumVertices, int NodeFlags)
        {
            // Link starts at 0 for every parsed node; only tracker chains give it meaning.
            Link = 0;
            this.Front = Front;
            this.Back = Back;
            this.Collision = Collision;
            this.Surf = Surf;
            this.Zone0 = Zone0;
            this.Zone1 = Zone1;
            this.Leaf0 = Leaf0;
            this.Leaf1 = Leaf1;
            this.Plane = Plane;
            this.VertPool = VertPool;
            this.NumVertices = NumVertices;
            this.NodeFlags = NodeFlags;
        }
    }

    /// <summary>
    /// Little-endian cursor over one export's bytes; each read checks the remaining length first
    /// and throws EndOfStreamException when short.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] _data;
        private int _position;

        /// <summary>
        /// Null data throws at construction, so every later read can assume an array.
        /// </summary>
        public Reader(byte[] data) => _data = data ?? throw new ArgumentNullException(nameof(data));

        public void Skip(int count)
        {
            // Written as position > length - count so a large count cannot overflow.
            if (count < 0 || _position > _data.Length - count)
                throw new EndOfStreamException();
            _position += count;
        }

        public int Int32()
        {
            Need(4);
            int value = BitConverter.ToInt32(_data, _position);
            _position += 4;
            return value;
        }

        public short Int16()
        {
            Need(2);
            short value = BitConverter.ToInt16(_data, _position);
            _position += 2;
            return value;
        }

        public float Single()
        {
            Need(4);
            float value = BitConverter.ToSingle(_data, _position);
            _position += 4;
            return value;
        }

        public ulong UInt64()
        {
            Need(8);
            ulong value = BitConverter.ToUInt64(_data, _position);
            _position += 8;
            return value;
        }

        /// <summary>
        /// Compact index. The first byte holds the sign in 0x80, a continue flag in 0x40 and 6
        /// value bits; up to four more bytes add 7 bits each while their 0x80 bit is set. Example:
        /// 0x45 0x02 gives 5 | (2 &lt;&lt; 6) = 133, and 0xC5 0x02 gives -133.
        /// </summary>
        public int Index()
        {
            byte first = Byte();
            bool negative = (first & 0x80) != 0;
            int value = first & 0x3F;
            if ((first & 0x40) != 0)
            {
                int shift = 6;
                // Bounded to four extra bytes, so the value occupies at most 6 + 28 bits before
                // the sign is applied.
                for (int extent = 0; extent < 4; extent++)
                {
                    int next = Byte();
                    value |= (next & 0x7F) << shift;
                    if ((next & 0x80) == 0)
                        break;
                    shift += 7;
                }
            }
            return negative ? -value : value;
        }

        public byte Byte()
        {
            Need(1);
            return _data[_position++];
        }

        /// <summary>
        /// Skips a string whose length is a compact index counting bytes; a negative length is
        /// rejected rather than read.
        /// </summary>
        public void UString()
        {
            int byteCount = Index();
            if (byteCount < 0)
                throw new InvalidDataException("negative string length");
            Skip(byteCount);
        }

        public int Remaining => _data.Length - _position;

        public string RemainingHex()
        {
            var sb = new System.Text.StringBuilder((_data.Length - _position) * 2);
            for (int i = _position; i < _data.Length; i++)
                sb.Append(_data[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Same overflow-free comparison as Skip.
        /// </summary>
        private void Need(int count)
        {
            if (_position > _data.Length - count)
                throw new EndOfStreamException();
        }
    }

    /// <summary>Per-thread reusable plane buffers for box sweeps.</summary>
    internal sealed class SweepBuffers
    {
        /// <summary>
        /// One cached instance per thread, so concurrent sweeps on different threads never share
        /// buffers.
        /// </summary>
        [ThreadStatic]
        private static SweepBuffers t_free;

        /// <summary>
        /// Takes the thread's cached buffers or allocates new ones. A second sweep on the same
        /// thread gets a fresh set while the first holds the cache.
        /// </summary>
        public static SweepBuffers Acquire()
        {
            var buffers = t_free;
            if (buffers == null)
                return new SweepBuffers();
            t_free = null;
            return buffers;
        }

        /// <summary>
        /// Stores the buffers as the thread's cached set, replacing any set already cached.
        /// </summary>
        public static void Release(SweepBuffers buffers) => t_free = buffers;

        /// <summary>
        /// 64 entries each, matching the hull plane cap in BoxSweep.Leaf.
        /// </summary>
        public readonly float[] X = new float[64];
        public readonly float[] Y = new float[64];
        public readonly float[] Z = new float[64];
        public readonly float[] W = new float[64];
        public readonly int[] Flags = new int[64];
        public readonly int[] HullItem = new int[64];
    }

    /// <summary>One point check and its result.</summary>
    public readonly struct BspPointHit
    {
        /// <summary>
        /// Hit is true when the point or box overlaps solid space. For the zero-extent walk, Item
        /// encodes node * 2 + side.
        /// </summary>
        public bool Hit { get; }
        public UEVector Location { get; }
        public UEVector Normal { get; }
        public int Item { get; }
        public BspPointHit(bool Hit, UEVector Location, UEVector Normal, int Item)
        { this.Hit = Hit; this.Location = Location; this.Normal = Normal; this.Item = Item; }
    }

    /// <summary>A moving brush's polys and the scratch surfaces the tracker assigned them.</summary>
    public sealed class TrackedBrushModel
    {
        public readonly PolyRecord[] Polys;
        public readonly int[] Link;          // per poly: its scratch surface
        public int FirstNode = -1;           // this brush's current chain, on the tracker
        /// <summary>
        /// Copies the poly references into a fixed array and sizes Link to match, one scratch
        /// surface per poly.
        /// </summary>
        public TrackedBrushModel(IReadOnlyList<PolyRecord> polys)
        {
            Polys = new PolyRecord[polys.Count];
            for (int i = 0; i < Polys.Length; i++)
                Polys[i] = polys[i];
            Link = new int[Polys.Length];
        }
    }

    /// <summary>The Actor fields the brush coordinate system is built from.</summary>
    public readonly struct BrushPlacement
    {
        /// <summary>
        /// Sheer axes are passed to SheerAxes, which takes a ready table for -0 sheer on axes 0 to
        /// 6 and builds any other case.
        /// </summary>
        public readonly UEVector Location, PrePivot, MainScale, PostScale;
        public readonly float MainSheer, PostSheer;
        public readonly int MainSheerAxis, PostSheerAxis, Pitch, Yaw, Roll;
        public BrushPlacement(UEVector location, int pitch, int yaw, int roll,
            UEVector prePivot, UEVector mainScale, float mainSheer, int mainSheerAxis,
            UEVector postScale, float postSheer, int postSheerAxis)
        {
            Location = location; Pitch = pitch; Yaw = yaw; Roll = roll;
            PrePivot = prePivot; MainScale = mainScale; MainSheer = mainSheer;
            MainSheerAxis = mainSheerAxis; PostScale = postScale; PostSheer = postSheer;
            PostSheerAxis = postSheerAxis;
        }
    }

    /// <summary>Poly with X/Y/Z vertex arrays transformed in place.</summary>
    public sealed class WorkPoly
    {
        /// <summary>
        /// Base, normal and texture U and V axes as separate components, transformed in place.
        /// </summary>
        public float Bx, By, Bz, Nx, Ny, Nz, Ux, Uy, Uz, Vx, Vy, Vz;
        /// <summary>
        /// Twenty slots per axis give room for the vertex count the polys carry, up to 16.
        /// </summary>
        public readonly float[] X = new float[20];
        public readonly float[] Y = new float[20];
        public readonly float[] Z = new float[20];
        public int N, PolyFlags;
        public void CopyFrom(WorkPoly o)
        {
            Bx = o.Bx; By = o.By; Bz = o.Bz; Nx = o.Nx; Ny = o.Ny; Nz = o.Nz;
            Ux = o.Ux; Uy = o.Uy; Uz = o.Uz; Vx = o.Vx; Vy = o.Vy; Vz = o.Vz;
            System.Array.Copy(o.X, X, 20); System.Array.Copy(o.Y, Y, 20); System.Array.Copy(o.Z, Z, 20);
            N = o.N; PolyFlags = o.PolyFlags;
        }
    }

    /// <summary>
    /// Supplies per-actor state to the tracker. Update sets Assimilated when it queues a brush and
    /// AddBrush clears it once the brush is rebuilt.
    /// </summary>
    public interface ITrackerHost
    {
        /// <summary>
        /// Update rebuilds only actors this returns true for when it scans the level.
        /// </summary>
        bool IsTrackedBrush(object actor);
        /// <summary>
        /// True while a brush sits in the current rebuild list; used to avoid queuing it twice.
        /// </summary>
        bool GetAssimilated(object actor);
        void SetAssimilated(object actor, bool value);
        void SaveCurrent(object actor);
        /// <summary>Whether the brush has moved since its last saved state.</summary>
        bool Moved(object actor);
        TrackedBrushModel ModelOf(object actor);
        BrushPlacement PlacementOf(object actor);
    }

    /// <summary>Splices moving brushes into the live tree and removes them again when they move.</summary>
    public sealed partial class MovingBrushTracker
    {
        /// <summary>
        /// Set on nodes during a group flush and cleared on each rebuilt chain. Because solidity
        /// tests mask 0x21, nodes carrying it never count as solid.
        /// </summary>
        private const int NfFlushed = 0x20;

        /// <summary>
        /// The model whose tables this tracker grows and rewrites.
        /// </summary>
        private readonly HeadlessBspModel M;
        /// <summary>Table sizes at construction; the tracker grows the tables past them.</summary>
        internal readonly int Surfs0, Vectors0, Points0, Nodes0, Verts0;
        /// <summary>
        /// First point index NewThang can hand out; _pointNext is indexed relative to it.
        /// </summary>
        private int _firstMaster;
        /// <summary>
        /// Next free node slot; starts at the loaded node count.
        /// </summary>
        private int _nodeCursor;
        /// <summary>
        /// Next free vertex slot; starts at the vertex pool length before growth.
        /// </summary>
        private int _vertCursor;
        /// <summary>
        /// Owner brush of each node past Nodes0, indexed by node - Nodes0; null when unused.
        /// </summary>
        private object[] _nodeMapBrush;
        private int[] _nodeMapParent;
        /// <summary>
        /// Owner brush of each vertex slot past Verts0, indexed by slot - Verts0; cleared when the
        /// brush is flushed.
        /// </summary>
        private object[] _vertUsed;
        /// <summary>
        /// Brush being rebuilt by AddBrush; MarkRun stamps it into _vertUsed.
        /// </summary>
        private object _curBrush;
        private float _curNx, _curNy, _curNz;
        /// <summary>
        /// Model whose chain SetTail extends while one brush is filtered.
        /// </summary>
        private TrackedBrushModel _tailModel;
        private bool _ready;
        private HeadlessBspModel.MovingBrushTracker.Link _list;
        public int Updates { get; private set; }

        /// <summary>Which brush built this chain node, if any.</summary>
        public object NodeOwner(int node)
        {
            // Loaded nodes map to a negative index and return null, as do indices past the map.
            int index = node - Nodes0;
            return index >= 0 && index < _nodeMapBrush.Length ? _nodeMapBrush[index] : null;
        }

        /// <summary>
        /// Head of the free point list, or -1 when empty; flushed points are pushed here.
        /// </summary>
        private int _freePoint = -1;
        private readonly List<int> _pointNext = new(); // indexed by (point - _firstMaster)
        /// <summary>
        /// Last node appended to the current brush's chain, or -1 before the first.
        /// </summary>
        private int _tailNode = -1;

        /// <summary>
        /// Records the table sizes at construction; DeleteTracker truncates back to them, which
        /// removes everything this tracker appended.
        /// </summary>
        internal MovingBrushTracker(HeadlessBspModel m)
        {
            M = m;
            Surfs0 = m._surfRec.Length;
            Vectors0 = m._vectors.Length;
            Points0 = m._pointNum;
            Nodes0 = m._nodes.Length;
            Verts0 = m._vertices.Length;
        }

        /// <summary>
        /// Appends one surface per poly of the brush, with three vector slots and one point each.
        /// </summary>
        public void SetupActorBrush(TrackedBrushModel bm, bool specialLit)
        {
            // Must run before FinishConstruction, so every brush surface, vector and point lands
            // before _firstMaster and the node and vertex growth.
            if (_ready) throw new InvalidOperationException("SetupActorBrush after the constructor");
            bm.FirstNode = -1;
            int n = bm.Polys.Length;
            int s0 = M._surfRec.Length;
            System.Array.Resize(ref M._surfRec, s0 + n);
            System.Array.Resize(ref M._surfFlags, s0 + n);
            System.Array.Resize(ref M._surfMaterial, s0 + n);
            for (int j = 0; j < n; j++)
            {
                var p = bm.Polys[j];
                int s = s0 + j;
                int vNormal = M.AddVector(UEVector.zero);
                int vU = M.AddVector(UEVector.zero);
                int vV = M.AddVector(UEVector.zero);
                int point = M.AddPoint(UEVector.zero);
                // Masks the poly flags with 0x3CFFFFFF and sets 0x00100000 when specialLit; the
                // surface and flag tables get the same value.
                int pf = (p.PolyFlags & 0x3CFFFFFF) | (specialLit ? 0x00100000 : 0);
                // The base point and three vectors start at zero; AddBrush writes the transformed
                // values into these slots on every rebuild.
                M._surfRec[s] = new BspSurfRecord(0, pf, point, vNormal, vU, vV, p.iBrushPoly, j, p.PanU, p.PanV, 0);
                M._surfFlags[s] = pf;
                M._surfMaterial[s] = p.Texture;
                // Link maps the poly to its surface so AddBrush finds the slots to rewrite.
                bm.Link[j] = s;
            }
        }

        /// <summary>Grows the node and vertex tables and makes the tracker ready.</summary>
        public void FinishConstruction()
        {
            // Runs once; a second call throws, and Update refuses to run before it.
            if (_ready) throw new InvalidOperationException("tracker constructor called twice");
            // Every point added after this comes through NewThang, which keeps the free-list
            // indices aligned with point numbers.
            _firstMaster = M._pointNum;
            int nodeSize = M._nodes.Length;
            // Capacity 512 + 2n, capped at 65536. Example: 300 nodes grow to 1112; 40000 would
            // give 80512 and is capped.
            int nodeMax = System.Math.Min(512 + nodeSize * 2, 65536);
            _nodeCursor = nodeSize;
            if (nodeMax > nodeSize)
            {
                System.Array.Resize(ref M._nodes, nodeMax);
                System.Array.Resize(ref M._planes, nodeMax);
                if (M._zoneMask != null)
                    System.Array.Resize(ref M._zoneMask, nodeMax);
            }
            int vertSize = M._vertices.Length;
            // Computed in long, so doubling a large pool cannot overflow before the int.MaxValue
            // cap.
            long vertMax = System.Math.Min(512L + vertSize * 2L, int.MaxValue);
            _vertCursor = vertSize;
            if (vertMax > vertSize)
                System.Array.Resize(ref M._vertices, (int)vertMax);

            // The maps cover exactly the new slots past the recorded sizes; when no growth
            // happened they are empty.
            _nodeMapBrush = new object[M._nodes.Length - Nodes0];
            _nodeMapParent = new int[M._nodes.Length - Nodes0];
            _vertUsed = new object[M._vertices.Length - Verts0];
            _ready = true;
        }

        /// <summary>
        /// Marks, queues and saves the brush state in one step, so a brush is pushed at most once
        /// per update while its flag stays set.
        /// </summary>
        private void Push(ITrackerHost host, object b)
        {
            host.SetAssimilated(b, true);
            _list = new MovingBrushTracker.Link { B = b, Next = _list };
            host.SaveCurrent(b);
        }

        /// <summary>
        /// Collects the brushes to rebuild, flushes their nodes and those of every brush
        /// sharing their subtrees, then builds each brush back into the tree.
        /// </summary>
        public void Update<F>(object only,
            System.Collections.Generic.IReadOnlyList<object> levelActors, ITrackerHost host)
            where F : struct, IFpuMode<F>
        {
            // Rebuilds one brush or every unassimilated tracked brush. Each queued brush's chain
            // is flushed along with every node group sharing its subtree, then all queued brushes
            // are added back in list order.
            if (!_ready)
                throw new InvalidOperationException("Update before the tracker constructor");
            Updates++;
            _list = null;
            // Null means scan the whole level. Otherwise only the given brush is queued, and only
            // if it has moved and is not already queued.
            if (only == null)
            {
                for (int i = 0; i < levelActors.Count; i++)
                {
                    object a = levelActors[i];
                    if (a == null || !host.IsTrackedBrush(a)) continue;
                    if (host.GetAssimilated(a)) continue;
                    Push(host, a);
                }
            }
            else if (host.Moved(only) && !host.GetAssimilated(only))
            {
                Push(host, only);
            }
            // Brushes pushed during this loop are prepended ahead of its start, so it does not
            // walk their chains; the flush and add loops below restart from the head and include
            // them.
            for (var b = _list; b != null; b = b.Next)
            {
                int i = host.ModelOf(b.B).FirstNode;
                while (i != -1)
                {
                    ForceGroupFlush(host, i);
                    i = M._nodes[i].Link;
                }
            }
            // All flushing finishes before any brush is rebuilt, so rebuilt nodes never attach
            // under a chain that is about to be cleared.
            for (var b = _list; b != null; b = b.Next)
                FlushActorBrush(host.ModelOf(b.B));
            // Rebuild order follows the list, newest pushes first.
            for (var b = _list; b != null; b = b.Next)
                AddBrush<F>(host, b.B);
            _list = null;
        }

        /// <summary>
        /// Singly linked rebuild list; Push adds at the head.
        /// </summary>
        private sealed class Link
        {
            public object B;
            public MovingBrushTracker.Link Next;
        }

        /// <summary>
        /// Marks this node and everything reachable through Front, Back and Plane as flushed, once
        /// each. The owner of every marked node is queued, so brushes sharing the subtree rebuild
        /// too.
        /// </summary>
        private void ForceGroupFlush(ITrackerHost host, int i)
        {
            ref var n = ref M._nodes[i];
            // The flush bit stops revisits, so shared or cyclic links cannot recurse forever.
            if ((n.NodeFlags & NfFlushed) != 0) return;
            n.NodeFlags |= NfFlushed;
            int f = n.Front, b = n.Back, c = n.Plane;
            if (f != -1) ForceGroupFlush(host, f);
            if (b != -1) ForceGroupFlush(host, b);
            if (c != -1) ForceGroupFlush(host, c);
            // Indexing by i - Nodes0 assumes i is a tracker node.
            object owner = _nodeMapBrush[i - Nodes0];
            if (owner != null && !host.GetAssimilated(owner)) Push(host, owner);
        }

        /// <summary>
        /// Unhooks each node in the brush's chain from its parent, returns its points to the free
        /// list and clears its vertex and node ownership.
        /// </summary>
        private void FlushActorBrush(TrackedBrushModel bm)
        {
            int i = bm.FirstNode;
            while (i != -1)
            {
                ref var n = ref M._nodes[i];
                // The recorded parent loses whichever one link points to this node.
                ref var par = ref M._nodes[_nodeMapParent[i - Nodes0]];
                if (par.Front == i) par.Front = -1;
                else if (par.Back == i) par.Back = -1;
                else if (par.Plane == i) par.Plane = -1;
                int numVerts = n.NumVertices & 255;
                // Each vertex's point is pushed on the free list for NewThang to reuse.
                for (int k = 0; k < numVerts; k++)
                {
                    int point = M._vertices[n.VertPool + k];
                    _pointNext[point - _firstMaster] = _freePoint;
                    _freePoint = point;
                }
                // The vertex slot index is VertPool + k - Verts0.
                for (int k = 0; k < numVerts; k++)
                    _vertUsed[k - Verts0 + n.VertPool] = null;
                _nodeMapBrush[i - Nodes0] = null;
                _nodeMapParent[i - Nodes0] = 0;
                // Link still holds the next chain node, since the flush does not clear it.
                i = n.Link;
            }
            bm.FirstNode = -1;
        }

        /// <summary>
        /// Rebuilds one brush: builds its transforms, transforms its polys into world space, bounds
        /// them with a sphere for the sphere filter, writes each surface's base and vectors, then
        /// filters each poly into the tree, linking new nodes into the brush's chain.
        /// </summary>
        private void AddBrush<F>(ITrackerHost host, object brush)
            where F : struct, IFpuMode<F>
        {
            // Cleared first, so a later Update sees the brush as rebuilt and not queued.
            host.SetAssimilated(brush, false);
            _curBrush = brush;
            var bm = host.ModelOf(brush);
            var pl = host.PlacementOf(brush);
            // point transforms positions; vector applies the inverse transform used for normals
            // and texture axes.
            BuildCoords<F>(pl, out var point, out var vector, out float orientation);
            var work = new WorkPoly[bm.Polys.Length];
            int total = 0;
            for (int j = 0; j < work.Length; j++)
                total += bm.Polys[j].Vertices.Length;
            float[] sx = new float[total];
            float[] sy = new float[total];
            float[] sz = new float[total];
            // Gathers every transformed vertex of the brush into one flat list for the bounding
            // sphere.
            int shell = 0;
            for (int j = 0; j < work.Length; j++)
            {
                var wp = work[j] = FromRecord(bm.Polys[j]);
                Transform<F>(wp, point, vector, pl.PrePivot, pl.Location, orientation);
                for (int v = 0; v < wp.N; v++)
                {
                    sx[shell] = wp.X[v]; sy[shell] = wp.Y[v]; sz[shell] = wp.Z[v];
                    shell++;
                }
            }
            // The sphere filter runs once per brush, over the whole brush, before any poly is
            // filtered.
            Sphere<F>(sx, sy, sz, shell, out float cx, out float cy, out float cz, out float radius);
            M.PrecomputeSphereFilter<F>(cx, cy, cz, radius);
            _tailModel = bm;
            // Resets the chain tail so the first new node becomes the brush's FirstNode.
            _tailNode = -1;
            for (int j = 0; j < work.Length; j++)
            {
                var wp = work[j];
                int surface = bm.Link[j];
                var rec = M._surfRec[surface];
                _curNx = wp.Nx; _curNy = wp.Ny; _curNz = wp.Nz;
                // Overwrites the scratch slots SetupActorBrush reserved for this surface.
                M._points[rec.PBase] = new UEVector(wp.Bx, wp.By, wp.Bz);
                M._vectors[rec.VNormal] = new UEVector(wp.Nx, wp.Ny, wp.Nz);
                M._vectors[rec.VTextureU] = new UEVector(wp.Ux, wp.Uy, wp.Uz);
                M._vectors[rec.VTextureV] = new UEVector(wp.Vx, wp.Vy, wp.Vz);
                // An empty tree has nowhere to filter into; the surface data is still updated.
                if (M._nodes.Length != 0)
                    this.FilterPoly<F>(surface, 0, -1, wp, 1);
            }
            // Terminates the chain: an empty chain leaves FirstNode at -1, otherwise the last
            // node's Link becomes -1.
            SetTail(-1);
            // Every chain node must be owned by this brush; each has its flush bit cleared so it
            // counts again in solidity tests.
            for (int i = bm.FirstNode; i != -1; i = M._nodes[i].Link)
            {
                if (_nodeMapBrush[i - Nodes0] != brush)
                    throw new InvalidOperationException("UnDynBsp.cpp:0x157 NodeMaps(iNode).iOriginalTopNode != Actor");
                M._nodes[i].NodeFlags &= 0xDF;
            }
        }

        /// <summary>
        /// With no tail yet, the value becomes the brush's FirstNode; otherwise it becomes the tail
        /// node's Link.
        /// </summary>
        private void SetTail(int value)
        {
            if (_tailNode == -1) _tailModel.FirstNode = value;
            else M._nodes[_tailNode].Link = value;
        }

        /// <summary>
        /// Copies one poly into a fresh WorkPoly so the transform never changes the stored poly.
        /// </summary>
        private static WorkPoly FromRecord(PolyRecord p)
        {
            var wp = new WorkPoly
            {
                Bx = p.Base.x, By = p.Base.y, Bz = p.Base.z,
                Nx = p.Normal.x, Ny = p.Normal.y, Nz = p.Normal.z,
                Ux = p.TextureU.x, Uy = p.TextureU.y, Uz = p.TextureU.z,
                Vx = p.TextureV.x, Vy = p.TextureV.y, Vz = p.TextureV.z,
                N = p.Vertices.Length, PolyFlags = p.PolyFlags,
            };
            for (int j = 0; j < wp.N; j++)
            {
                wp.X[j] = p.Vertices[j].x; wp.Y[j] = p.Vertices[j].y; wp.Z[j] = p.Vertices[j].z;
            }
            return wp;
        }

        /// <summary>
        /// Same solidity rule as the queries: vertices present and neither bit of 0x21 set.
        /// </summary>
        private bool IsCsg(int i)
        {
            return (M._nodes[i].NumVertices & 255) != 0 && (M._nodes[i].NodeFlags & 33) == 0;
        }

        /// <summary>Stamps vertex slots idx down to idx-run+1 with the current brush.</summary>
        private void MarkRun(int idx, int run)
        {
            // Example: idx 10 with run 3 stamps slots 10, 9 and 8.
            for (; run > 0; run--) _vertUsed[idx--] = _curBrush;
        }

        /// <summary>
        /// Row-major 3x3 identity; callers clone it before multiplying in place.
        /// </summary>
        private static readonly float[] IdentityAxes = {1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f};
        /// <summary>
        /// Tables for a -0 sheer on axes 0 to 6, built once; SheerAxes returns them so this case
        /// needs no rebuild.
        /// </summary>
        private static readonly float[][] NegZeroSheerAxes =
        {
            BuildSheerAxes(-0f, 0), BuildSheerAxes(-0f, 1), BuildSheerAxes(-0f, 2),
            BuildSheerAxes(-0f, 3), BuildSheerAxes(-0f, 4), BuildSheerAxes(-0f, 5),
            BuildSheerAxes(-0f, 6),
        };

        /// <summary>
        /// Replaces each row of a with its dots against the three rows of b, so a becomes a times
        /// the transpose of b.
        /// </summary>
        private static void MulCoords<F>(float[] a, float[] b) where F : struct, IFpuMode<F>
        {
            for (int r = 0; r < 9; r += 3)
            {
                float x = a[r], y = a[r + 1], z = a[r + 2];
                a[r + 0] = Dot3<F>(x, y, z, b[0], b[1], b[2]);
                a[r + 1] = Dot3<F>(x, y, z, b[3], b[4], b[5]);
                a[r + 2] = Dot3<F>(x, y, z, b[6], b[7], b[8]);
            }
        }

        /// <summary>
        /// Applies the sheer, then scales the x, y and z column of each row.
        /// </summary>
        private static void MulScale<F>(float[] a, UEVector s, float sheer, int axis) where F : struct, IFpuMode<F>
        {
            MulCoords<F>(a, SheerAxes(BrushCoords.SnapSheer(sheer), axis));
            for (int r = 0; r < 9; r += 3)
            { a[r] *= s.x; a[r + 1] *= s.y; a[r + 2] *= s.z; }
        }

        /// <summary>
        /// Inverse of MulScale in reverse order: divide the columns, then apply the negated sheer.
        /// </summary>
        private static void DivScale<F>(float[] a, UEVector s, float sheer, int axis) where F : struct, IFpuMode<F>
        {
            for (int r = 0; r < 9; r += 3)
            { a[r] /= s.x; a[r + 1] /= s.y; a[r + 2] /= s.z; }
            MulCoords<F>(a, SheerAxes(-BrushCoords.SnapSheer(sheer), axis));
        }

        /// <summary>
        /// Compares bit patterns so +0 and -0 differ. +0 returns the identity, -0 on axes 0 to 6
        /// returns the prepared table, and any other value is built on each call.
        /// </summary>
        private static float[] SheerAxes(float sheer, int axis)
        {
            int bits = BitConverter.SingleToInt32Bits(sheer);
            if (bits == 0) return IdentityAxes;
            if (bits == unchecked((int)0x80000000) && (uint)axis < (uint)NegZeroSheerAxes.Length)
                return NegZeroSheerAxes[axis];
            return BuildSheerAxes(sheer, axis);
        }

        private static float[] BuildSheerAxes(float sheer, int axis)
        {
            var c = BrushCoords.SheerCoords(sheer, axis);
            return new[] { c.X.x, c.X.y, c.X.z, c.Y.x, c.Y.y, c.Y.z, c.Z.x, c.Z.y, c.Z.z };
        }

        /// <summary>
        /// Applies yaw, then pitch, then roll, each as its own rotation.
        /// </summary>
        private static void MulRotator<F>(float[] a, int pitch, int yaw, int roll) where F : struct, IFpuMode<F>
        {
            float sy = BrushCoords.SinAngle(yaw), cy = BrushCoords.CosAngle(yaw);
            MulCoords<F>(a, new[] { cy, sy, 0f, -sy, cy, 0f, 0f, 0f, 1f });
            float sp = BrushCoords.SinAngle(pitch), cp = BrushCoords.CosAngle(pitch);
            MulCoords<F>(a, new[] { cp, 0f, sp, 0f, 1f, 0f, -sp, 0f, cp });
            float sr = BrushCoords.SinAngle(roll), cr = BrushCoords.CosAngle(roll);
            MulCoords<F>(a, new[] { 1f, 0f, 0f, 0f, cr, -sr, 0f, sr, cr });
        }

        /// <summary>
        /// Undoes MulRotator: roll, pitch and yaw in reverse order, each matrix transposed.
        /// </summary>
        private static void DivRotator<F>(float[] a, int pitch, int yaw, int roll) where F : struct, IFpuMode<F>
        {
            float sr = BrushCoords.SinAngle(roll), cr = BrushCoords.CosAngle(roll);
            MulCoords<F>(a, new[] { 1f, 0f, 0f, 0f, cr, sr, 0f, -sr, cr });
            float sp = BrushCoords.SinAngle(pitch), cp = BrushCoords.CosAngle(pitch);
            MulCoords<F>(a, new[] { cp, 0f, -sp, 0f, 1f, 0f, sp, 0f, cp });
            float sy = BrushCoords.SinAngle(yaw), cy = BrushCoords.CosAngle(yaw);
            MulCoords<F>(a, new[] { cy, -sy, 0f, sy, cy, 0f, 0f, 0f, 1f });
        }

        /// <summary>Point and vector transforms of a brush placement, and its orientation sign.</summary>
        internal static void BuildCoords<F>(BrushPlacement pl, out float[] point, out float[] vector, out float orientation)
            where F : struct, IFpuMode<F>
        {
            // Position transform: post scale, rotation, then main scale, applied to a cloned
            // identity.
            point = (float[])IdentityAxes.Clone();
            MulScale<F>(point, pl.PostScale, pl.PostSheer, pl.PostSheerAxis);
            MulRotator<F>(point, pl.Pitch, pl.Yaw, pl.Roll);
            MulScale<F>(point, pl.MainScale, pl.MainSheer, pl.MainSheerAxis);

            float[] v = (float[])IdentityAxes.Clone();
            DivScale<F>(v, pl.MainScale, pl.MainSheer, pl.MainSheerAxis);
            DivRotator<F>(v, pl.Pitch, pl.Yaw, pl.Roll);
            DivScale<F>(v, pl.PostScale, pl.PostSheer, pl.PostSheerAxis);
            // The inverse is built in reverse order, then transposed so its rows transform normals
            // and texture axes.
            vector = new[] { v[0], v[3], v[6], v[1], v[4], v[7], v[2], v[5], v[8] };

            // A negative product means the placement mirrors geometry, and Transform then reverses
            // the winding.
            orientation = Orientation<F>(pl.MainScale) * Orientation<F>(pl.PostScale);
        }

        /// <summary>
        /// Transforms texture vectors, base and vertices, reverses the winding for a mirrored
        /// placement, then renormalizes the normal.
        /// </summary>
        internal static void Transform<F>(WorkPoly w, float[] p, float[] v,
            UEVector pre, UEVector post, float orientation) where F : struct, IFpuMode<F>
        {
            // U and V are mapped by the vector transform; base and vertices go through Point with
            // PrePivot and Location.
            float ux = w.Ux, uy = w.Uy, uz = w.Uz;
            w.Ux = Dot3<F>(ux, uy, uz, v[0], v[1], v[2]);
            w.Uy = Dot3<F>(ux, uy, uz, v[3], v[4], v[5]);
            w.Uz = Dot3<F>(ux, uy, uz, v[6], v[7], v[8]);
            float vx = w.Vx, vy = w.Vy, vz = w.Vz;
            w.Vx = Dot3<F>(vx, vy, vz, v[0], v[1], v[2]);
            w.Vy = Dot3<F>(vx, vy, vz, v[3], v[4], v[5]);
            w.Vz = Dot3<F>(vx, vy, vz, v[6], v[7], v[8]);
            Point<F>(ref w.Bx, ref w.By, ref w.Bz, p, pre, post);
            for (int j = 0; j < w.N; j++) Point<F>(ref w.X[j], ref w.Y[j], ref w.Z[j], p, pre, post);
            // Example: with N = 5, vertices 0 and 4 swap, 1 and 3 swap, and 2 stays, restoring the
            // facing a mirror reverses.
            if (orientation < 0f)
                for (int j = 0; j < w.N / 2; j++)
                {
                    int o = w.N - 1 - j;
                    (w.X[j], w.X[o]) = (w.X[o], w.X[j]);
                    (w.Y[j], w.Y[o]) = (w.Y[o], w.Y[j]);
                    (w.Z[j], w.Z[o]) = (w.Z[o], w.Z[j]);
                }
            // The normal goes through the vector transform and is renormalized into the poly.
            float nx = w.Nx, ny = w.Ny, nz = w.Nz;
            SafeNormal<F>(Dot3<F>(nx, ny, nz, v[0], v[1], v[2]),
                          Dot3<F>(nx, ny, nz, v[3], v[4], v[5]),
                          Dot3<F>(nx, ny, nz, v[6], v[7], v[8]),
                          out w.Nx, out w.Ny, out w.Nz);
        }

        /// <summary>
        /// Splits a poly in two, leaving the lower half in <paramref name="poly"/> and the upper
        /// half in <paramref name="other"/>; both halves share the seam vertices and get the top PolyFlags bit.
        /// </summary>
        internal static void SplitInHalf(WorkPoly poly, WorkPoly other)
        {
            // Example: six vertices give halves 0,1,2,3 and 3,4,5,0, sharing vertices 3 and 0;
            // five give 0,1,2 and 2,3,4,0.
            int numberOfVertices = poly.N;
            int firstNumberOfVertices = numberOfVertices / 2;
            if (numberOfVertices < 4 || numberOfVertices > 16)
                throw new InvalidOperationException($"FPoly::SplitInHalf: {numberOfVertices} Vertices (GError)");

            // Copies all 20 slots so other carries the base, axes and flags before its vertex
            // count is cut.
            other.CopyFrom(poly);

            // Both counts include one shared seam vertex; with 16 vertices each half gets 9.
            other.N = numberOfVertices - firstNumberOfVertices + 1;
            poly.N = firstNumberOfVertices + 1;

            // Reads from poly's arrays, which still hold every original vertex because only poly.N
            // has changed.
            for (int iVertex = 0; iVertex < other.N - 1; ++iVertex)
            {
                other.X[iVertex] = poly.X[firstNumberOfVertices + iVertex];
                other.Y[iVertex] = poly.Y[firstNumberOfVertices + iVertex];
                other.Z[iVertex] = poly.Z[firstNumberOfVertices + iVertex];
            }

            // The last vertex of the second half wraps back to poly's first vertex, closing it
            // along the seam.
            other.X[other.N - 1] = poly.X[0];
            other.Y[other.N - 1] = poly.Y[0];
            other.Z[other.N - 1] = poly.Z[0];

            // Both halves get bit 0x80000000 set in their flags.
            poly.PolyFlags |= unchecked((int)0x80000000);
            other.PolyFlags |= unchecked((int)0x80000000);
        }

        /// <summary>Takes a point from the free list, or appends a new one.</summary>
        private int NewThang()
        {
            // Pops the free list when it has a point. Otherwise it appends a new point and a
            // matching _pointNext slot, keeping point - _firstMaster equal to the list index.
            int point = _freePoint;
            if (point == -1)
            {
                // The new point's index equals _firstMaster plus the old list count only while
                // every point added after FinishConstruction comes through here.
                point = M.AddPoint(UEVector.zero);
                _pointNext.Add(0);
            }
            else
            {
                _freePoint = _pointNext[point - _firstMaster];
            }
            // A point in use carries 0 as its next link; FlushActorBrush overwrites it when the
            // point is freed again.
            _pointNext[point - _firstMaster] = 0;
            return point;
        }
    }
}
