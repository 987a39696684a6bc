/*
 * Runs one occlusion pass per scene frame over a headless BSP model. OccludeBsp resets the frame's
 * volumetric lists and calls Walk, which visits each node's near child first using a reusable list
 * of StackFrame records: EnterNode culls and filters on the way down, and ProcessNode draws the
 * node's coplanar surfaces between the near and far subtrees. Dynamic lights and sprites come in
 * as UEDynItem chains pushed at the root by SetupLight and CreateSprite, so they are added before
 * OccludeBsp, and each entered node hands its chain to FilterLight or Filter. Surface clips each
 * polygon against a per-zone span buffer, opens zones behind portals and spawns child frames for
 * skies, mirrors and warp zones. The item cache, span rows, light link tables and pools persist
 * until ClearCache empties them, while the sprite and polygon banks alternate by the parity of
 * DrawWorldCounter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALMERA.UEScript;

/// <summary>
/// Static-world occlusion. Walks the level BSP front to back from the frame's camera, rasterizes
/// surfaces into per-zone span buffers, filters dynamic lights and sprites down the tree, and
/// creates child frames for skies, mirrors and warp zones.
/// </summary>
public sealed partial class UEOcclusion
{
    /// <summary>
    /// Surface poly flag bits, tested against SurfPolyFlagsOf and TexturePolyFlags. PF_NoOcclude is
    /// a mask of several bits, and a surface counts as non-occluding when any one of them is set.
    /// </summary>
    private const int PF_Invisible = 0x00000001;
    private const int PF_Translucent = 0x00000004;
    private const int PF_NoOcclude = 0x00000047;
    private const int PF_FakeBackdrop = 0x00000080;
    private const int PF_TwoSided = 0x00000100;
    private const int PF_SpecialLit = 0x00100000;
    private const int PF_Portal = 0x04000000;
    private const int PF_Mirrored = 0x08000000;

    /// <summary>
    /// Node flag bits read and written through RenderNodeFlags. NF_BoxOccluded and NF_PolyOccluded
    /// carry the previous frame's result and steer the next test.
    /// </summary>
    private const int NF_NotCsg = 0x01;
    private const int NF_PolyOccluded = 0x08;
    private const int NF_BoxOccluded = 0x10;
    private const int NF_IsNew = 0x20;

    /// <summary>
    /// Bit 11 of the world's ShowFlags. Sky and mirror frames open only when it is set, and Walk
    /// shifts it down to the PF_Invisible bit of the show mask.
    /// </summary>
    private const int SHOW_PlayerCtrl = 0x800;

    /// <summary>
    /// Its low bit picks which of the two sprite and polygon banks a draw uses, and it staggers the
    /// periodic box tests in EnterNode.
    /// </summary>
    public int DrawWorldCounter;

    /// <summary>
    /// When set, ProcessNode records the leaf on each side of every processed node through
    /// LeafDynamics.
    /// </summary>
    public bool LeafVolumetricLighting;
    /// <summary>
    /// Statistics counters. The code here increments them, and ClearCache does not reset them.
    /// </summary>
    public int Frames;
    public int NodesEntered;
    public int BoxTests;
    public int BoxCulled;
    public int Surfaces;
    public int SurfacesOccluded;
    public int Portals;
    public int Mirrors;
    public int Skies;
    public int Warps;
    public int Filters;
    public int LightItems;
    public int LightFilters;
    public int SurfLightLinks;
    public int Splits;
    public int PreRenders;
    public int SpritesListed;
    public int ZonesEmptied;
    public int WarpCameraFrames;

    // Per-node item chains: slot iNode * 2 + side
    private UEDynItem[] _cache = System.Array.Empty<UEDynItem>();
    /// <summary>
    /// Cache slots that hold a chain, so ClearCache nulls just these instead of the whole array.
    /// </summary>
    private readonly List<int> _touched = new();
    /// <summary>
    /// Count of pooled items handed out since the last ClearCache; _items keeps every item ever
    /// made so it can be reused.
    /// </summary>
    private int _nItems;
    /// <summary>
    /// Rows handed out from _rowsPool since the last ClearCache.
    /// </summary>
    private int _nRows;
    /// <summary>
    /// Sprites handed out from the current bank since DrawWorldCounter last changed.
    /// </summary>
    private int _nSprites;
    private readonly List<UEDynItem> _items = new();

    /// <summary>
    /// The model whose Point delegate is cached in _pointOf, so Surface creates that delegate once
    /// per model rather than once per surface.
    /// </summary>
    private HeadlessBspModel _pointModel;
    private Func<int, UEVector> _pointOf;
    /// <summary>
    /// Lazily cached result of the world's SpanBased. Walk sets it back to null at the start of
    /// every frame.
    /// </summary>
    private bool? _spanBased;

    /// <summary>
    /// Two banks indexed by DrawWorldCounter &amp; 1. _spriteBankOf records which counter value the
    /// active bank was last reset for.
    /// </summary>
    private readonly List<UESprite>[] _spriteBanks = { new List<UESprite>(), new List<UESprite>() };
    private int _spriteBankOf = int.MinValue;
    private readonly PolyBank[] _polyBanks = { new PolyBank(), new PolyBank() };
    private int _polyBankOf = int.MinValue;
    /// <summary>
    /// Emptied chain lists recycled by ClearCache for the light link tables.
    /// </summary>
    private readonly Stack<List<int>> _surfListPool = new();
    private readonly Stack<List<(int, bool)>> _leafListPool = new();

    /// <summary>
    /// Reuses the next pooled item or grows the pool, then clears every link and payload field so
    /// no chain or sprite from an earlier pass carries over. Only ClearCache rewinds _nItems, so
    /// handed-out items stay valid until then.
    /// </summary>
    private UEDynItem NewItem()
    {
        UEDynItem it;
        if (_nItems < _items.Count)
            it = _items[_nItems];
        else
        {
            it = new UEDynItem();
            _items.Add(it);
        }
        _nItems++;
        it.Next = null;
        it.Final = false;
        it.Sprite = null;
        it.Rows = null;
        it.Light = null;
        it.Vol = false;
        it.Leafed = false;
        return it;
    }

    private UESprite NewSprite()
    {
        // The first sprite of a new DrawWorldCounter value restarts at index 0 of that parity's
        // bank. The other bank keeps the previous draw's sprites untouched.
        if (_spriteBankOf != DrawWorldCounter)
        {
            _spriteBankOf = DrawWorldCounter;
            _nSprites = 0;
        }
        var bank = _spriteBanks[DrawWorldCounter & 1];
        UESprite s;
        // A reused sprite drops its span, leaf mark and leaf lights; CreateSprite overwrites the
        // remaining fields.
        if (_nSprites < bank.Count)
        {
            s = bank[_nSprites];
            s.Span = null;
            s.VolLeafMark = -1;
            s.LeafLights = System.Array.Empty<int>();
        }
        else
        {
            s = new UESprite();
            bank.Add(s);
        }
        _nSprites++;
        return s;
    }

    private PolyBank PolyBankNow()
    {
        var bank = _polyBanks[DrawWorldCounter & 1];
        // On the first request for a new counter value, Reset rewinds the bucket counts but keeps
        // the arrays. Polygons recorded under the other parity stay intact.
        if (_polyBankOf != DrawWorldCounter)
        {
            _polyBankOf = DrawWorldCounter;
            bank.Reset();
        }
        return bank;
    }

    private UESpanRows NewRows(int y0, int y1, int capacity)
    {
        // Rows are pooled like items. Reset reshapes a pooled buffer to the new range, and only
        // ClearCache rewinds _nRows.
        if (_nRows < _rowsPool.Count)
        {
            var rows = _rowsPool[_nRows++];
            rows.Reset(y0, y1, capacity);
            return rows;
        }
        var fresh = new UESpanRows(y0, y1, capacity);
        _rowsPool.Add(fresh);
        _nRows++;
        return fresh;
    }

    private bool SpanBased(UEOcclusionWorld w)
    {
        // Asks the world at most once per frame, because Walk clears the cached value before each
        // walk.
        _spanBased ??= w.SpanBased();
        return _spanBased.Value;
    }

    private void EnsureCache(int nodes)
    {
        // There are two slots per node: the node index times two plus a side. The array only
        // grows, and a newly allocated one starts empty.
        if (_cache.Length < nodes * 2)
            _cache = new UEDynItem[nodes * 2];
    }

    private void Push(int slot, UEDynItem it)
    {
        // The first item in an empty slot records that slot in _touched. Items are pushed at the
        // head, so a chain lists its newest item first.
        if (_cache[slot] == null)
            _touched.Add(slot);
        it.Next = _cache[slot];
        _cache[slot] = it;
    }

    // lights linked to each surface (by light object id, newest first)
    private readonly Dictionary<int, List<int>> _surfLights = new();

    // lights linked to each leaf, with whether they light it volumetrically
    private readonly Dictionary<int, List<(int Id, bool Vol)>> _leafLights = new();
    internal List<int> LightsIn(int slot)
    {
        // Collects the light ids on one slot's chain, newest first. A slot beyond the cache gives
        // an empty list.
        var r = new List<int>();
        if (slot < _cache.Length)
            for (var it = _cache[slot]; it != null; it = it.Next)
                if (it.Light != null)
                    r.Add(it.Light.ObjectId);
        return r;
    }

    /// <summary>
    /// Filters the given lights through the whole tree outside of a frame. Returns, per surface, the
    /// indices of the lights touching it, and per leaf the light indices with their volumetric flag.
    /// </summary>
    internal SortedDictionary<int, int[]> FilterLightsForCheck(
        HeadlessBspModel m, IReadOnlyList<UEDynLight> lights,
        out SortedDictionary<int, (int, bool)[]> leaves, IReadOnlyList<bool> vol = null)
    {
        // Starts and ends with ClearCache, so the tables it fills do not stay in the shared state.
        // Every light is pushed into slot 0, the root's incoming chain.
        ClearCache();
        EnsureCache(m.LiveNodeCount);
        for (var i = 0; i < lights.Count; i++)
            Push(0, new UEDynItem { Light = lights[i], Vol = vol != null && vol[i] });
        // Each node is visited once in stack order, not front to back. When a node is popped, its
        // incoming chain at slot iNode * 2 is already complete, because FilterLight pushed onto
        // the children's slots before the children were pushed onto this stack.
        var stack = new Stack<int>();
        stack.Push(0);
        while (stack.Count > 0)
        {
            var iNode = stack.Pop();
            for (var it = _cache[iNode * 2]; it != null; it = it.Next)
                if (it.Light != null)
                    FilterLight(m, it, iNode);
            m.RenderNode(iNode, out _, out _, out _, out _, out _, out _,
                         out var iBack, out var iFront, out _, out _, out _, out _, out _, out _);
            if (iBack != -1)
                stack.Push(iBack);
            if (iFront != -1)
                stack.Push(iFront);
        }
        var surf = new SortedDictionary<int, int[]>();
        // Maps each stored object id back to the position of the first light with that id; an id
        // not in the list gives -1.
        foreach (var pair in _surfLights)
            surf[pair.Key] = pair.Value.Select(id => lights.ToList().FindIndex(l => l.ObjectId == id)).ToArray();
        leaves = new SortedDictionary<int, (int, bool)[]>();
        foreach (var pair in _leafLights)
            leaves[pair.Key] = pair.Value.Select(x => (lights.ToList().FindIndex(l => l.ObjectId == x.Item1), x.Item2)).ToArray();
        ClearCache();
        return surf;
    }

    /// <summary>
    /// Splits one light item at a node's plane: the parts within the radius go on to the front and
    /// back children, the first leaf reached on each side is linked, and surfaces on the node that the
    /// light reaches record it.
    /// </summary>
    private void FilterLight(HeadlessBspModel m, UEDynItem it, int iNode)
    {
        // dist is the light's signed distance from the node plane. A light goes to the front child
        // when dist > -rad and to the back child when dist < rad, so a light within rad of the
        // plane goes both ways. Example: with rad 200, dist 50 sends it to both children and also
        // links coplanar surfaces, while dist 300 sends it only to the front.
        LightFilters++;
        var l = it.Light;
        m.RenderNode(iNode, out var nx, out var ny, out var nz, out var nw, out _, out _,
                     out var iBack, out var iFront, out _, out _, out _, out _, out _, out _);
        var dist = l.Pos.z * nz + l.Pos.y * ny + nx * l.Pos.x - nw;
        var rad = l.Radius;
        m.RenderNodeLeaves(iNode, out var iLeafBack, out var iLeafFront);
        // The volumetric reach in byte units plus one, scaled by 25 below. VolumeRadius 3 gives rr
        // 4, so the volumetric flag is dropped on the front side once dist <= -100 and on the back
        // side once dist >= 100.
        var rr = l.VolumeRadius + 1;
        if (-rad < dist)
        {
            // geometry in front of the light
            var vol = it.Vol && !(dist <= rr * -25f);
            var leafed = it.Leafed;
            // Only the first leaf met along a path is linked. The leafed flag travels down with
            // the new item, so deeper nodes on that path link no further leaf.
            if (!it.Leafed && iLeafFront != -1)
            {
                LinkLeaf(iLeafFront, l.ObjectId, vol);
                leafed = true;
            }
            if (iFront != -1)
            {
                var item = NewItem();
                item.Light = l;
                item.Vol = vol;
                item.Leafed = leafed;
                Push(iFront * 2, item);
            }
            if (!(dist < rad))
                return;
            // the light touches the plane: link it to the coplanar surfaces that take lightmaps
            int iPlane;
            // Follows the iPlane chain of nodes sharing this plane. A continue still advances,
            // because RenderNode writes iPlane before the checks run.
            for (var node = iNode; node != -1; node = iPlane)
            {
                m.RenderNode(node, out _, out _, out _, out _, out _, out var iSurf, out _, out _,
                             out iPlane, out _, out _, out _, out _, out _);
                // Surfaces without a lightmap are skipped, and once 2048 surfaces have chains, no
                // surface receives a further link.
                if (!m.SurfHasLightMapIndex(iSurf) || _surfLights.Count >= 2048)
                    continue;
                // Parses as (surface is special-lit) != (light is special-lit), so a light only
                // links to surfaces whose special-lit flag matches its own.
                if ((m.SurfPolyFlagsOf(iSurf) & PF_SpecialLit) != 0 != l.SpecialLit)
                    continue;
                if (!_surfLights.TryGetValue(iSurf, out var chain))
                    _surfLights[iSurf] = chain = _surfListPool.Count > 0 ? _surfListPool.Pop() : new List<int>();
                // Contains keeps one entry per light per surface, and the newest entry goes first.
                if (!chain.Contains(l.ObjectId))
                {
                    chain.Insert(0, l.ObjectId);
                    SurfLightLinks++;
                }
            }
        }
        if (dist < rad)
        {
            var vol = it.Vol && !(rr * 25f <= dist);
            var leafed = it.Leafed;
            if (!it.Leafed && iLeafBack != -1)
            {
                LinkLeaf(iLeafBack, l.ObjectId, vol);
                leafed = true;
            }
            if (iBack != -1)
            {
                var item = NewItem();
                item.Light = l;
                item.Vol = vol;
                item.Leafed = leafed;
                Push(iBack * 2, item);
            }
        }
    }

    private void LinkLeaf(int leaf, int id, bool vol)
    {
        // Entries go at the front of the leaf's chain. A recycled list from _leafListPool is used
        // when one is available.
        if (!_leafLights.TryGetValue(leaf, out var chain))
            _leafLights[leaf] = chain = _leafListPool.Count > 0 ? _leafListPool.Pop() : new List<(int, bool)>();
        chain.Insert(0, (id, vol));
    }

    /// <summary>
    /// Records a visited leaf on the frame and the volumetric lights linked to it.
    /// </summary>
    private void LeafDynamics(UESceneNode f, int leaf)
    {
        // VolumetricLeaves.Count - 1 is the index of the leaf just added, so each pair in
        // VolumetricDynamic ties a volumetric light id to that position.
        f.VolumetricLeaves.Add(leaf);
        if (!_leafLights.TryGetValue(leaf, out var chain))
            return;
        foreach (var (id, vol) in chain)
            if (vol)
                f.VolumetricDynamic.Add((f.VolumetricLeaves.Count - 1, id));
    }

    public void ClearCache()
    {
        // Nulls only the touched slots, rewinds the item and row pools, and returns emptied chain
        // lists to their pools. Counters and the sprite and polygon banks are left as they are.
        foreach (var i in _touched)
            _cache[i] = null;
        _touched.Clear();
        _nItems = 0;
        _nRows = 0;
        foreach (var l in _surfLights.Values)
        {
            l.Clear();
            _surfListPool.Push(l);
        }
        _surfLights.Clear();
        foreach (var l in _leafLights.Values)
        {
            l.Clear();
            _leafListPool.Push(l);
        }
        _leafLights.Clear();
    }

    /// <summary>
    /// Adds a dynamic light actor at the root of the tree if it can light anything in view.
    /// </summary>
    public bool SetupLight(UESceneNode f, UEObject a, int nodeCount)
    {
        // Rejects actors with no light type, static or non-deletable actors not marked dynamic,
        // and zero brightness or zero radius, all before touching the tree.
        if (UEValue.AsByte(a.GetProp(PK.LightType)) == 0)
            return false;

        if ((UEValue.ToBool(a.GetProp(PK.bStatic)) || UEValue.ToBool(a.GetProp(PK.bNoDelete))) && !UEValue.ToBool(a.GetProp(PK.bDynamicLight)))
            return false;
        if (UEValue.AsByte(a.GetProp(PK.LightBrightness)) == 0) return false;
        var radU = UEValue.AsByte(a.GetProp(PK.LightRadius));
        if (radU == 0) return false;

        var ds = a.GetProp(PK.DrawScale);
        var rad = WorldFrameProjector.WorldLightRadius(ds != null ? UEValue.AsFloat(ds) : 1f, radU);
        var volRadius = FogMap.WorldVolumetricRadius(UEValue.AsByte(a.GetProp(PK.VolumeRadius)));
        // The cull radius is the larger of the light radius and the volumetric radius, so a light
        // whose fog volume reaches into view is kept even when its light radius does not.
        var effectiveRadius = rad < volRadius ? volRadius : rad;
        var lightPos = UEValue.AsVector3(a.GetProp(PK.Location));
        // The light is rejected if its sphere lies wholly behind any of the four view planes. For
        // a plane with w 0 and radius 300, a distance of -301 rejects the light and -300 keeps it.
        for (var i = 0; i < 4; i++)
        {
            var (n, w) = f.ViewPlanes[i];
            var dist = lightPos.z * n.z + lightPos.y * n.y + n.x * lightPos.x - w;
            if (-effectiveRadius > dist) return false;
        }
        // volumetric lighting needs a fog zone and a volume still in view
        var zone = (a.GetDeclared("Actor", "Region") as UEObject)?.GetProp(PK.Zone) as UEObject;
        var volumeRadius = UEValue.AsByte(a.GetProp(PK.VolumeRadius));
        // The actor's Region supplies the zone object; a missing region or zone leaves the light
        // non-volumetric.
        var vol = zone != null
               && UEValue.ToBool(zone.GetProp(PK.bFogZone))
               && volumeRadius != 0 && UEValue.AsByte(a.GetProp(PK.VolumeBrightness)) != 0;
        if (vol)
        {
            var fogRadius = FogMap.WorldVolumetricRadius(volumeRadius);
            // Repeats the plane test with the volumetric radius alone. Failing any plane clears
            // the volumetric flag but keeps the light.
            for (var i = 0; i < 4 && vol; i++)
            {
                var (n, w) = f.ViewPlanes[i];
                var dist = lightPos.z * n.z + lightPos.y * n.y + n.x * lightPos.x - w;
                if (dist < -fogRadius) vol = false;
            }
        }

        EnsureCache(nodeCount);
        LightItems++;
        var item = NewItem();
        // VolumeRadius stays in byte units here; FilterLight scales it.
        item.Light = new UEDynLight
        {
            ObjectId = a.ObjectId,
            Pos = lightPos,
            Radius = rad,
            SpecialLit = UEValue.ToBool(a.GetProp(PK.bSpecialLit)),
            VolumeRadius = volumeRadius
        };
        item.Vol = vol;
        // Slot 0 is the root's incoming chain, which EnterNode reads when the walk enters node 0.
        Push(0, item);
        return true;
    }

    /// <summary>
    /// Creates a sprite for an actor from its screen bounds, unprojects its four corners and
    /// adds it at the root of the tree.
    /// </summary>
    public UESprite CreateSprite(UESceneNode f, UEObject actor, in UERenderVisibility.ScreenBounds sb, int nodeCount)
    {
        // Screen bounds pass through RoundEven first, so a NaN or huge Y bound becomes
        // int.MinValue and fails the row check below.
        EnsureCache(nodeCount);
        var item = NewSprite();
        item.Actor = actor;
        item.X1 = RoundEven(sb.X1); item.Y1 = RoundEven(sb.Y1);
        item.X2 = RoundEven(sb.X2); item.Y2 = RoundEven(sb.Y2);
        item.Z = sb.Z1; item.Zc = sb.Z2;
        float x1 = item.X1;
        float y1 = item.Y1;
        float x2 = item.X2;
        float y2 = item.Y2;
        // scale turns a pixel offset from (FX2, FY2) into a view-space offset at depth Z, the near
        // depth Z1. The corners are unprojected at that depth in the order (X1,Y1), (X2,Y1),
        // (X2,Y2), (X1,Y2), and their screen positions are kept in SX and SY.
        var scale = f.RProjZ * item.Z;
        var vx1 = (x1 - f.FX2) * scale;
        var vx2 = (x2 - f.FX2) * scale;
        var vy1 = (y1 - f.FY2) * scale;
        var vy2 = (y2 - f.FY2) * scale;
        item.P[0] = Unproject(f, vx1, vy1, item.Z);
        item.SX[0] = x1;
        item.SY[0] = y1;
        item.P[1] = Unproject(f, vx2, vy1, item.Z);
        item.SX[1] = x2;
        item.SY[1] = y1;
        item.P[2] = Unproject(f, vx2, vy2, item.Z);
        item.SX[2] = x2;
        item.SY[2] = y2;
        item.P[3] = Unproject(f, vx1, vy2, item.Z);
        item.SX[3] = x1;
        item.SY[3] = y2;
        if (item.Y1 < 0 || item.Y2 > f.Y || item.Y2 <= item.Y1)
            throw new System.InvalidOperationException($"FDynamicSprite: assert Y1>=0 && Y2<=Frame->Y && Y1<Y2 (UnSprite.cpp 0xe6-0xe8), {item.Y1}..{item.Y2}");
        // One row per scanline from Y1 to Y2-1, each covering the full X1..X2 range. The item goes
        // into slot 0 as a non-final item for Filter to pass down the tree.
        var rows = NewRows(item.Y1, item.Y2, item.Y2 - item.Y1);
        for (var y = item.Y1; y < item.Y2; y++)
            rows.Row(y) = (item.X1, item.X2);
        var d = NewItem();
        d.Sprite = item;
        d.Rows = rows;
        Push(0, d);
        return item;
    }

    /// <summary>
    /// Transforms a view-space point back to world space with the frame's uncoords.
    /// </summary>
    private static UEVector Unproject(UESceneNode f, float vx, float vy, float vz)
    {
        // Subtracts the uncoords origin, then takes the dot product with each uncoords axis.
        var uc = f.Uncoords;
        var rx = vx - uc.Origin.x;
        var ry = vy - uc.Origin.y;
        var rz = vz - uc.Origin.z;
        return new UEVector(
            rz * uc.X.z + ry * uc.X.y + rx * uc.X.x,
            rz * uc.Y.z + ry * uc.Y.y + rx * uc.Y.x,
            rz * uc.Z.z + ry * uc.Z.y + rx * uc.Z.x);
    }

    /// <summary>Inserts a final sprite item into a slot's chain, ordered by key among the final items.</summary>
    private void InsertFinal(int slot, UESprite s, UESpanRows rows)
    {
        // Walks past non-final items and past final items with a smaller key, then links before
        // the first final item whose key is equal or larger. Example: with finals keyed 2 and 5, a
        // new key 4 goes between them, and a new key 5 goes before the existing 5.
        var f = NewItem();
        f.Final = true;
        f.Sprite = s;
        f.Rows = rows;
        var key = s.Key;
        UEDynItem prev = null;
        var d = _cache[slot];
        for (; d != null; d = d.Next)
        {
            if (d.Final && key <= d.Sprite.Key) break;
            prev = d;
        }
        // This check runs before linking, so a slot that was empty is recorded in _touched exactly
        // once.
        if (_cache[slot] == null)
            _touched.Add(slot);
        f.Next = d;
        if (prev == null)
            _cache[slot] = f;
        else
            prev.Next = f;
    }

    /// <summary>Clips a final sprite against the zone span and lists it on the frame.</summary>
    private void PreRender(UEDynItem it, UESceneNode f, UESpanBuffer zone)
    {
        // Non-final items are left for Filter to move down; only final ones are clipped here.
        if (!it.Final) return;
        PreRenders++;
        var s = it.Sprite;
        var rows = it.Rows;
        if (s.Span == null)
        {
            // A sibling of the zone span is indexed over the sprite's rows and filled with the
            // parts of those rows still open in the zone span.
            var span = zone.Sibling();
            span.AllocIndex(rows.Y0, rows.Y1);
            s.Span = span;
            if (!span.CopyFromRaster(zone, rows.Y0, rows.Y1, rows.R))
            {
                // nothing of the sprite is visible
                s.Span = null;
                return;
            }
            // VolLeafMark records how many volumetric leaves the frame had when the sprite became
            // visible.
            s.VolLeafMark = f.VolumetricLeaves.Count;
            // keep the frame's sprites ordered by descending key
            var key = s.Key;
            // A linear search keeps Sprites sorted with the largest key first, and a sprite with a
            // key equal to an existing one goes after it. Example: keys 9, 4, 1 plus a new 4 give
            // 9, 4, 4, 1.
            var i = 0;
            while (i < f.Sprites.Count && f.Sprites[i].Key > key) i++;
            f.Sprites.Insert(i, s);
            SpritesListed++;
        }
        else
        {
            // A sprite already listed gains the newly visible part of its rows through MergeWith,
            // and its leaf mark moves up to the current count.
            var near = zone.Sibling();
            near.AllocIndex(rows.Y0, rows.Y1);
            if (near.CopyFromRaster(zone, rows.Y0, rows.Y1, rows.R))
            {
                s.Span.MergeWith(near);
                s.VolLeafMark = f.VolumetricLeaves.Count;
            }
        }
    }

    /// <summary>
    /// Rounds to the nearest integer, ties to even; NaN and out-of-range values give int.MinValue.
    /// </summary>
    private static int RoundEven(float v)
    {
        // With MidpointRounding.ToEven, 2.5 gives 2, 3.5 gives 4 and -0.5 gives 0. Out-of-range
        // values and NaN both become int.MinValue.
        double r = Math.Round(v, MidpointRounding.ToEven);
        return double.IsNaN(r) || r < int.MinValue || r > int.MaxValue
            ? int.MinValue
            : (int)r;
    }

    /// <summary>
    /// The zone's bit in the 64-bit active mask. Zones 64 and above get no bit, so they never match
    /// a mask test.
    /// </summary>
    private static ulong Bit(int zone) => zone < 64 ? 1UL << zone : 0UL;
    public void OccludeBsp(UESceneNode f, UEOcclusionWorld w)
    {
        // Both volumetric lists are cleared before Walk, because LeafDynamics and PreRender index
        // into them by count during the walk.
        f.VolumetricLeaves.Clear();
        f.VolumetricDynamic.Clear();
        Walk(f, w);
        // Copies every surface's light chain, built by FilterLight as nodes were entered, onto the
        // frame with the newest light first.
        f.SurfLights.Clear();
        foreach (var pair in _surfLights)
            f.SurfLights[pair.Key] = pair.Value.ToArray();
        // each listed sprite takes the lights linked to its actor's leaf
        if (w.Bsp?.ParseTables?.Leaves?.Length > 0)
            foreach (var s in f.Sprites)
            {
                // The Region property supplies the leaf index. A sprite without an actor, a region
                // or linked lights gets an empty list, and the volumetric flags are dropped.
                var zone = s.Actor?.GetDeclared("Actor", "Region") as UEObject;
                int leaf = zone == null ? -1 : UEValue.ToInt(zone.GetProp(PK.iLeaf));
                s.LeafLights = leaf != -1 && _leafLights.TryGetValue(leaf, out var c)
                    ? c.Select(x => x.Item1).ToArray() : [];
            }
    }

    /// <summary>Front-to-back traversal of the BSP with an explicit stack.</summary>
    private void Walk(UESceneNode f, UEOcclusionWorld w)
    {
        // Checks the node limit and starts the per-frame raster stamp. Then it either opens a warp
        // child frame, when the camera sits in a warp zone, or runs the traversal over 64 freshly
        // emptied zone spans.
        var m = w.Bsp;
        var nodes = m?.LiveNodeCount ?? 0;
        // More than 0x10000 live nodes throws before any state changes.
        if (nodes > 0x10000)
            throw new System.InvalidOperationException(
                "OccludeBsp: assert Frame->Level->Model->Nodes.Num() <= 0x10000");
        if (nodes == 0) return;
        Frames++;
        EnsureCache(nodes);

        // only a top-level frame resets the span arena; child frames still use their parent's spans
        if (f.Parent == null)
            _arena.Reset();

        // Cleared so that SpanBased asks this frame's world again.
        _spanBased = null;
        _raster.Frame = f;
        _raster.NewStamp();

        // zoneMaskByte is 0xFF when the frame starts in a nonzero zone and 0 when it starts in
        // zone 0. With 0, every masked zone number becomes 0, so the walk treats the level as one
        // zone and skips the zone tests. Example: zone1 = 5 gives childZone 5 with the mask and 0
        // without it.
        var zone = f.Zone & 0xFF;
        var zoneMaskByte = (byte)(zone != 0 ? 0xFF : 0x00);
        var active = new List<int> { zone };
        var activeMask = Bit(zone);

        // extraPolyFlags stays 0 in this walk; Surface ORs it into every surface's flags.
        var extraPolyFlags = 0;
        // The unsigned shift moves SHOW_PlayerCtrl (bit 11) down to bit 0, and the OR sets every
        // other bit, so ANDing with this mask keeps PF_Invisible only when that show flag is on.
        // Example: ShowFlags 0x800 gives -1, and ShowFlags 0 gives ~1.
        var showMask = w.ShowFlags >>> 11 | ~PF_Invisible;
        m.SetZoneLastRenderTime(zone, w.TimeSeconds);
        // Only a live WarpZoneInfo with both an other-side actor and an other-side level
        // qualifies. The child frame reuses this frame's span, mirror and near clip with coords
        // carried through the warp, and this frame draws nothing itself.
        if (w.ZoneActor(zone) is { Destroyed: false } ourZone && UEInterpreter.ClassIsA(ourZone.Class, "WarpZoneInfo")
         && ourZone.GetProp(PK.OtherSideActor) is UEObject osaMap
         && OtherSideLevel(ourZone) != null)
        {
            // the camera is inside a warp zone: render the other side instead
            WarpCameraFrames++;
            Tag(CreateChildFrame(f, f.SpanBuffer, f.Level, -1, UEValue.ToInt(osaMap.GetProp(PK.iWarpZone)) & 0xFF,
                f.Mirror, f.NearClipN, f.NearClipW, ThroughWarp(f.Coords, ourZone, osaMap), null), 3, -1);
            return;
        }

        var zoneSpans = _zoneSpans;
        // All 64 zone spans start each frame as empty arena buffers; only the start zone is then
        // given the frame's rows.
        for (var i = 0; i < 64; i++)
        {
            zoneSpans[i] = _arena.Buffer();
            zoneSpans[i].AllocIndex(0, 0);
        }
        // the starting zone begins with the frame's own span buffer
        var parentSpan = f.SpanBuffer;
        var rootSpan = zoneSpans[zone];
        rootSpan.StartY = parentSpan.StartY;
        rootSpan.EndY = parentSpan.EndY;
        rootSpan.ValidLines = parentSpan.ValidLines;
        rootSpan.Index = parentSpan.Index;

        // stack[sp] is the record for the current node. An entry of 0 means the node is being
        // entered, and 1 means its near side is done and it should be processed.
        var stack = new List<StackFrame> { new StackFrame() };
        var sp = 0;
        var iNode = 0;
        var outside = m.RootOutside;
        var entry = 0;

        while (true)
        {
            var s = stack[sp];
            var iterate = entry == 1;
            // A surviving node with a near child saves itself with Flag 1 and descends. The next
            // slot is reused or appended, so the list only grows.
            if (entry == 0 && EnterNode(f, m, iNode, outside, zoneSpans, active, activeMask, zoneMaskByte, s,
                                        out var near, out var nearOutside))
            {
                if (near != -1)
                {
                    s.Node = iNode; s.Outside = outside; s.Flag = 1;
                    sp++;
                    if (sp == stack.Count)
                        stack.Add(new StackFrame());
                    stack[sp].Prev = sp - 1;
                    iNode = near; outside = nearOutside;
                    entry = 0;
                    continue;
                }
                // A node without a near child is processed at once.
                iterate = true;
            }
            if (iterate)
            {
                // ProcessNode returns false when the last zone span is used up, which ends the
                // whole walk.
                if (!ProcessNode(f, w, m, iNode, outside, zoneSpans, active, ref activeMask, zoneMaskByte, extraPolyFlags, showMask, out var popNow))
                    break;
                // The far child reuses the current stack slot because its parent has nothing left
                // to do afterwards; EnterNode overwrites that slot's Far fields.
                if (!popNow && s.Far != -1)
                {
                    iNode = s.Far; outside = s.FarOutside;
                    entry = 0;
                    continue;
                }
            }

            // return to the nearest saved frame
            var resumed = false;
            // Pops back to a saved node whose near subtree is finished and resumes it with its
            // saved Flag, which sends a Flag of 1 to ProcessNode. When no saved record remains,
            // the walk ends.
            while (sp != 0)
            {
                sp--;
                s = stack[sp];
                entry = s.Flag;
                iNode = s.Node;
                outside = s.Outside;
                if (entry == 0 || entry == 1)
                {
                    resumed = true;
                    break;
                }
            }
            if (!resumed)
                break;
        }
    }

    /// <summary>
    /// First visit of a node: zone and bounding-box culling, filtering of the node's items, and the
    /// choice of near and far child. Returns false when the node is culled.
    /// </summary>
    private bool EnterNode(
        UESceneNode f, HeadlessBspModel m, int iNode, int outside, UESpanBuffer[] zoneSpans,
        List<int> active, ulong activeMask, byte zoneMaskByte, StackFrame frame,
        out int near, out int nearOutside)
    {
        // Zone test, box test, item filtering and child ordering happen in that order. When it
        // returns false, near and nearOutside stay -1 and 0. The far child is stored on the given
        // stack record rather than returned.
        near = -1;
        nearOutside = 0;
        NodesEntered++;
        m.RenderNode(iNode,
            out var nx, out var ny, out var nz, out var nw,
            out var nodeZones,
            out var iSurf,
            out var iBack,
            out var iFront,
            out _,
            out var iRenderBound,
            out _,
            out _,
            out var numVertices,
            out _);

        // With zone tests on, a node that touches no active zone is culled.
        if (zoneMaskByte != 0 && (nodeZones & activeMask) == 0)
            return false;
        m.RenderNodeFlags(iNode, out var flags);

        // Box tests skip nodes without a render bound and nodes whose surface is marked dynamic.
        if (iRenderBound != -1 && !m.SurfIsDynamic(iSurf))
        {
            // boxes culled last time are retested every frame, the rest every 16th
            if ((flags & NF_BoxOccluded) != 0 || ((iNode ^ DrawWorldCounter) & 15) == 0)
            {
                // Example of the one-in-16 schedule: node 35 with counter 3 gives 35 ^ 3 = 32,
                // whose low four bits are 0, so it is tested. The flag is cleared first and set
                // again only if the box turns out hidden.
                BoxTests++;
                m.SetRenderNodeFlags(iNode, flags & (0xFF & ~NF_BoxOccluded));
                var rb = m.RenderBox(iRenderBound);
                var bt = UERenderVisibility.BoxCoords(rb.Min, rb.Max);
                // In a single-zone frame the bound is tested against zone span 0 directly.
                // Otherwise the projected box is rounded and must be visible in at least one
                // active zone span that the node touches.
                var visible = UERenderVisibility.BoundVisible(f, bt, zoneMaskByte != 0 ? null : zoneSpans[0], out var sb);
                if (visible && zoneMaskByte != 0)
                {
                    var x1 = RoundEven(sb.X1);
                    var y1 = RoundEven(sb.Y1);
                    var x2 = RoundEven(sb.X2);
                    var y2 = RoundEven(sb.Y2);
                    int i;
                    for (i = 0; i < active.Count; i++)
                        if ((Bit(active[i]) & nodeZones) != 0 && zoneSpans[active[i]].BoxIsVisible(x1, y1, x2, y2))
                            break;
                    visible = i < active.Count;
                }

                if (!visible)
                {
                    BoxCulled++;
                    m.RenderNodeFlags(iNode, out var fl2);
                    m.SetRenderNodeFlags(iNode, fl2 | NF_BoxOccluded);
                    return false;
                }
            }
        }

        // Lights are split at this node and non-final sprites go to Filter. Final sprite items
        // stay in the chain for PreRender.
        for (var it = _cache[iNode * 2]; it != null; it = it.Next)
        {
            if (it.Light != null) FilterLight(m, it, iNode);
            else if (!it.Final) Filter(m, it, iNode, outside);
        }

        // Flags are read again after filtering.
        m.RenderNodeFlags(iNode, out flags);
        var viewOrigin = f.Coords.Origin;
        // side 1 means the view origin is strictly in front of the plane. The near child is then
        // the front child, and otherwise the back child.
        var side = viewOrigin.z * nz + viewOrigin.y * ny + viewOrigin.x * nx - nw > 0f ? 1 : 0;
        // far is true for a node that has vertices and is neither non-CSG nor new. The front child
        // gets outside || far and the back child gets outside && !far, whichever of them is near.
        // Example: with outside 0, far true and the viewer in front, the near front child gets 1
        // and the far back child gets 0.
        var far = numVertices != 0 && (flags & (NF_NotCsg | NF_IsNew)) == 0;
        var keepOutside = outside != 0 && !far ? 1 : 0;
        var anyOutside = outside != 0 || far ? 1 : 0;
        frame.Far = side == 1 ? iBack : iFront;
        frame.FarOutside = side == 1 ? keepOutside : anyOutside;
        near = side == 1 ? iFront : iBack;
        nearOutside = side == 1 ? anyOutside : keepOutside;
        return true;
    }

    private bool ProcessNode(
        UESceneNode f, UEOcclusionWorld w, HeadlessBspModel m, int iNode, int outside,
        UESpanBuffer[] zoneSpans, List<int> active, ref ulong activeMask, byte zoneMaskByte,
        int extraPolyFlags, int showMask, out bool popNow)
    {
        // popNow stays true on the early returns, which tells Walk to skip the far child. It is
        // cleared only after the node's surfaces and both item passes are done.
        popNow = true;
        var viewOrigin = f.Coords.Origin;

        m.RenderNode(iNode, out var nx, out var ny, out var nz, out var nw,
            out var nodeZones,
            out _, // iSurf
            out _, // iBack
            out _, // iFront
            out _, // iPlane
            out _, // iRenderBound
            out var zone0,
            out var zone1,
            out var numVertices,
            out _);

        // The zone test is repeated because Surface may have opened or emptied zones while the
        // near side was being walked.
        if (zoneMaskByte != 0 && (nodeZones & activeMask) == 0)
            return true;

        m.RenderNodeFlags(iNode, out var nodeFlags);

        var dist = viewOrigin.z * nz + viewOrigin.y * ny + viewOrigin.x * nx - nw;
        var side = dist > 0f ? 1 : 0;
        // childZone is the zone on the viewer's side of the plane (zone0 for side 0, zone1 for
        // side 1), masked to 0 in single-zone frames.
        var childZone = (side == 0 ? zone0 : zone1) & zoneMaskByte;

        if (LeafVolumetricLighting)
        {
            m.RenderNodeLeaves(iNode, out var leafBackA, out var leafFrontA);
            var leafA = side == 0 ? leafBackA : leafFrontA;
            if (leafA != -1) LeafDynamics(f, leafA);
        }

        var dynamicNode = numVertices != 0 && (nodeFlags & (NF_NotCsg | NF_IsNew)) == 0;

        // Items at slot iNode * 2 + 1 - side (slot iNode * 2 when side is 1) are clipped against
        // the viewer-side zone span before this node's surfaces occlude it. This happens only
        // while that zone has open lines and the outside value EnterNode gave the near child is 1.
        if (zoneSpans[childZone].ValidLines != 0)
        {
            if (side == 1 ? outside != 0 || dynamicNode : outside != 0 && !dynamicNode)
                for (var it = _cache[iNode * 2 + 1 - side]; it != null; it = it.Next)
                    PreRender(it, f, zoneSpans[childZone]);
        }

        // the node's plane is skipped when all four view sides lie on the viewer's side of it
        var facing = side != 0 ? 1f : -1f;
        var allBeyond = true;
        for (var i = 0; i < 4 && allBeyond; i++)
        {
            var sn = f.ViewSides[i];
            if (!((sn.z * nz + sn.y * ny + nx * sn.x) * facing > 0f))
                allBeyond = false;
        }
        // Returning with popNow still true also skips the far child.
        if (allBeyond)
            return true;

        // the surfaces on this node's plane, following the coplanar chain
        var plane = iNode;
        var planeSide = side;
        var planeDist = dist;

        // Each coplanar node is handled with its own side and distance. A false from Surface means
        // no zone is left, and it is passed up to end the walk.
        for (; ; )
        {
            if (!Surface(f, w, m, plane, planeSide, planeDist, zoneSpans, active, ref activeMask, zoneMaskByte, extraPolyFlags, showMask))
                return false;

            m.RenderNode(plane, out _, out _, out _, out _, out _, out _, out _, out _,
                out var next, out _, out _, out _, out _, out _);
            if (next == -1) break;

            plane = next;

            m.RenderNode(plane, out var px, out var py, out var pz, out var pw,
                out _, out _, out _, out _, out _, out _, out _, out _, out _, out _);
            planeDist = viewOrigin.z * pz + viewOrigin.y * py + viewOrigin.x * px - pw;
            planeSide = planeDist > 0f ? 1 : 0;
        }

        // Node data and flags are read again here because Surface writes the node flags.
        m.RenderNode(iNode, out nx, out ny, out nz, out nw,
            out _, out _, out _, out _, out _, out _,
            out zone0,
            out zone1,
            out numVertices,
            out _);

        m.RenderNodeFlags(iNode, out nodeFlags);

        // latestSide is recomputed from the node plane. farZone is the zone on the opposite side
        // from the viewer, which is zone0 when the viewer is in front.
        var latestSide = viewOrigin.z * nz + viewOrigin.y * ny + viewOrigin.x * nx - nw > 0f ? 1 : 0;
        var farZone = (latestSide == 1 ? zone0 : zone1) & zoneMaskByte;

        if (LeafVolumetricLighting)
        {
            m.RenderNodeLeaves(iNode, out var leafBackB, out var leafFrontB);
            var leafB = latestSide == 1 ? leafBackB : leafFrontB;
            if (leafB != -1) LeafDynamics(f, leafB);
        }

        dynamicNode = numVertices != 0 && (nodeFlags & (NF_NotCsg | NF_IsNew)) == 0;

        // Items at slot iNode * 2 + latestSide are clipped against the far zone's span. This
        // happens only when the outside value EnterNode gave the far child is 1.
        if (zoneSpans[farZone].ValidLines != 0)
        {
            if (latestSide == 1 ? outside != 0 && !dynamicNode : outside != 0 || dynamicNode)
                for (var it = _cache[iNode * 2 + latestSide]; it != null; it = it.Next)
                    PreRender(it, f, zoneSpans[farZone]);
        }

        // Only from this point does Walk go on to the far child.
        popNow = false;
        return true;
    }

    /// <summary>
    /// Clips and rasterizes one surface against its zone span, then handles sky, mirror, portal and
    /// warp surfaces and removes a zone whose span is used up. Returns false when no zone is left.
    /// </summary>
    private bool Surface(
        UESceneNode f, UEOcclusionWorld w, HeadlessBspModel m, int iNode, int side, float dist,
        UESpanBuffer[] zoneSpans, List<int> active, ref ulong activeMask, byte zoneMaskByte,
        int extraPolyFlags, int showMask)
    {
        // Most early returns give true, which only skips this surface; false comes solely from the
        // emptied-zone check at the end.
        m.RenderNode(iNode, out var nx, out var ny, out var nz, out var nw,
            out _, // nodeZones
            out var iSurf,
            out _, // iBack
            out _, // iFront
            out _, // iPlane
            out _, // iRenderBound
            out var zone0,
            out var zone1,
            out var numVertices,
            out var iVertPool);

        var polyFlags = m.SurfPolyFlagsOf(iSurf) | extraPolyFlags;

        // back faces that are neither two-sided nor portals, and portals in a single-zone frame
        if (side == 0 && !(-1f <= dist) && (polyFlags & (PF_Portal | PF_TwoSided)) == 0
            || (polyFlags & PF_Portal) != 0 && zoneMaskByte == 0)
            return true;

        var childZone = (side == 0 ? zone0 : zone1) & zoneMaskByte;
        var zoneSpan = zoneSpans[childZone];

        // A zone with no open lines cannot show the surface.
        if (zoneSpan.ValidLines <= 0)
            return true;

        Surfaces++;

        // One scratch array per vertex count is created on first use and reused afterwards; the
        // outer array grows so it can hold index numVertices.
        if (_surfVerts.Length <= numVertices) System.Array.Resize(ref _surfVerts, numVertices + 1);
        var surfVerts = _surfVerts[numVertices] ??= new int[numVertices];
        for (var i = 0; i < numVertices; i++)
            surfVerts[i] = m.RenderVertexPoint(iVertPool, i);

        if (!ReferenceEquals(_pointModel, m)) { _pointModel = m; _pointOf = m.Point; }
        // A null or empty result means the polygon was clipped away entirely.
        var cut = _raster.ClipBspSurf(surfVerts, _pointOf);
        if (cut == null || cut.Count == 0)
            return true;

        const int MIRROR_X = unchecked((int)0xbf800000);
        // The winding is reversed when exactly one of two things holds: the frame's Mirror bit
        // pattern equals MIRROR_X, or a two-sided or portal surface is seen from behind.
        var backFace = side == 0 && (polyFlags & (PF_Portal | PF_TwoSided)) != 0;
        if ((BitConverter.SingleToInt32Bits(f.Mirror) == MIRROR_X) != backFace)
            cut.Reverse();

        m.RenderNodeFlags(iNode, out var nodeFlags);

        // The zone span goes to the rasterizer only for nodes that were poly-occluded last time. A
        // false result skips the surface.
        if (!_raster.Raster(cut, (nodeFlags & NF_PolyOccluded) != 0 ? zoneSpan : null, f.Y))
            return true;

        // Texture flags are added before the show mask is applied, so PF_Invisible from either
        // source is dropped unless the player-control show flag is set.
        polyFlags |= w.TexturePolyFlags(iSurf);
        polyFlags &= showMask;
        var noOcclude = polyFlags & PF_NoOcclude;

        // newZone receives the part of the surface's scanlines still open in the zone span. The
        // rows are first copied to the _surfRows scratch, which grows but never shrinks.
        var newZone = zoneSpan.Sibling();
        newZone.AllocIndex(_raster.StartY, _raster.EndY);
        if (_surfRows.Length < _raster.EndY - _raster.StartY) _surfRows = new (int, int)[_raster.EndY - _raster.StartY];
        var newlines = _surfRows;
        for (var y = _raster.StartY; y < _raster.EndY; y++)
            newlines[y - _raster.StartY] = _raster.Lines[y];

        // Surfaces without no-occlude bits, invisible portals and mirrors go through
        // CopyFromRasterUpdate; the others use the plain copy. A false result from either means
        // nothing of the surface is visible, and NF_PolyOccluded is set for the next frame.
        var occludes = noOcclude == 0
            || (polyFlags & (PF_Portal | PF_Invisible)) == (PF_Portal | PF_Invisible)
            || (polyFlags & PF_Mirrored) != 0;
        if (occludes
            ? !newZone.CopyFromRasterUpdate(zoneSpan, _raster.StartY, _raster.EndY, newlines)
            : !newZone.CopyFromRaster(zoneSpan, _raster.StartY, _raster.EndY, newlines))
        {
            SurfacesOccluded++;
            m.SetRenderNodeFlags(iNode, nodeFlags | NF_PolyOccluded);
            return true;
        }

        // The raster's bounding box becomes the projection bounds of any sky or mirror child
        // frame.
        var seenBounds = new UERenderVisibility.ScreenBounds
        {
            X1 = _raster.MinX,
            Y1 = _raster.StartY,
            X2 = _raster.MaxX,
            Y2 = _raster.EndY
        };

        // A sky child frame needs a sky zone, a recursion depth below three and the player-control
        // flag. Without them the surface falls through to the checks below.
        if ((polyFlags & PF_FakeBackdrop) != 0)
        {
            var skyZone = SkyZoneOf(w, childZone);
            if (skyZone != null && f.Recursion < 3 && (w.ShowFlags & SHOW_PlayerCtrl) != 0)
            {
                Skies++;
                Tag(CreateChildFrame(f, newZone, w.Level, 0, ZoneNumberOf(skyZone), f.Mirror,
                    f.NearClipN, f.NearClipW, SkyCoords(f, skyZone), seenBounds), 1, iSurf);
                // The sky window is recorded and the surface stops here, so it is neither listed
                // as a polygon nor counted toward emptying its zone.
                f.SkyWindows.Add((iSurf, iNode));
                return true;
            }
        }

        // Mirrors need the same recursion and show-flag limits. A translucent mirror is reflected
        // only when the world is shiny; otherwise it is reflagged and then drawn like an ordinary
        // surface.
        if ((polyFlags & PF_Mirrored) != 0 && f.Recursion < 3 && (w.ShowFlags & SHOW_PlayerCtrl) != 0)
        {
            if ((polyFlags & PF_Translucent) == 0 || w.Shiny())
            {
                Mirrors++;
                Tag(MirrorFrame(f, newZone, w, childZone, nx, ny, nz, nw, seenBounds), 2, iSurf);
                // An occluding mirror in span-based mode stops here; otherwise it is also drawn.
                if (noOcclude == 0 && SpanBased(w))
                    return true;
            }
            else
            {
                polyFlags = MirrorWithoutShine(polyFlags);
                f.Reflagged.Add((iSurf, iNode, polyFlags));
            }
        }
        else if ((polyFlags & PF_Portal) == 0 || w.RendMap == 2 && noOcclude == 0)
        {
            if ((polyFlags & PF_Invisible) != 0)
                return true;
        }
        else
        {
            Portals++;
            // otherZone is the zone on the far side of the portal. Only a non-occluding portal
            // into a nonzero zone opens anything; otherwise an invisible portal stops and a
            // visible one is drawn.
            var otherZone = (side == 0 ? zone1 : zone0) & zoneMaskByte;
            var visible = (polyFlags & PF_Invisible) == 0;
            if (otherZone != 0 && noOcclude != 0)
            {
                var warpZone = w.ZoneActor(otherZone);
                var passed = false;
                if (warpZone != null && !warpZone.Destroyed && UEInterpreter.ClassIsA(warpZone.Class, "WarpZoneInfo")
                    && f.Recursion < 3)
                {
                    // Missing other-side data is generated through the world and then read again.
                    // A warp that is still unresolved falls back to the ordinary portal path.
                    if (OtherSideLevel(warpZone) == null || warpZone.GetProp(PK.OtherSideActor) is not UEObject)
                        w.Generate(warpZone);
                    var otherSideLevel = OtherSideLevel(warpZone);
                    if (otherSideLevel != null && warpZone.GetProp(PK.OtherSideActor) is UEObject otherSide)
                    {
                        Warps++;
                        Tag(WarpFrame(f, newZone, warpZone, otherSide, otherSideLevel, iSurf, side,
                            nx, ny, nz, nw), 3, iSurf);
                        passed = true;
                        // An invisible warp portal in span-based mode stops here.
                        if ((polyFlags & PF_Invisible) != 0 && SpanBased(w))
                            return true;
                    }
                }
                if (!passed)
                {
                    // an ordinary portal opens the zone behind it
                    if ((activeMask & Bit(otherZone)) == 0UL)
                    {
                        activeMask |= Bit(otherZone);
                        active.Add(otherZone);
                    }
                    zoneSpans[otherZone].MergeWith(newZone);
                    m.SetZoneLastRenderTime(otherZone, w.TimeSeconds);
                    if (!visible)
                        return true;
                }
            }
            else if (!visible)
                return true;
        }

        // In polygon mode, the clipped points go into bank arrays sized to the polygon, paired
        // with edge planes and the current volumetric leaf count. These arrays stay valid until
        // the bank of that parity is reset for a later counter value.
        if (!SpanBased(w))
        {
            var bank = PolyBankNow();
            var cutPts = bank.Take(cut.Count);
            for (var i = 0; i < cutPts.Length; i++) cutPts[i] = new UEVector(cut[i].X, cut[i].Y, cut[i].Z);
            f.DrawnPolys.Add((iSurf, iNode, cutPts, side == 0));
            f.DrawnPolyVolumetrics.Add((f.VolumetricLeaves.Count, EdgePlanes(cut, bank.Take)));
        }
        // A surface that gets this far clears NF_PolyOccluded, so the next frame rasterizes it
        // without the zone span.
        m.RenderNodeFlags(iNode, out nodeFlags);
        m.SetRenderNodeFlags(iNode, nodeFlags & (0xFF & ~NF_PolyOccluded));

        // When the surface closed the last open line of its zone, that zone leaves the active list
        // and mask, and the walk ends once no zone remains.
        if (zoneSpan.ValidLines < 1)
        {
            ZonesEmptied++;
            for (var i = active.Count - 1; i >= 0; i--)
                if (active[i] == childZone) active.RemoveAt(i);
            activeMask &= ~Bit(childZone);
            if (active.Count == 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Hands out vertex arrays grouped by length, with each bucket counting how many of its arrays
    /// are in use. Reset rewinds the counts so the same arrays are handed out again. Take is bound
    /// once in the constructor, so passing it as a delegate does not allocate.
    /// </summary>
    private sealed class PolyBank
    {
        private readonly Dictionary<int, Bucket> _byLength = new();
        public readonly Func<int, UEVector[]> Take;

        public PolyBank()
        {
            Take = TakeArray;
        }

        public void Reset()
        {
            foreach (var b in _byLength.Values)
                b.N = 0;
        }

        private UEVector[] TakeArray(int n)
        {
            // Zero-length requests share the empty array and touch no bucket.
            if (n == 0)
                return System.Array.Empty<UEVector>();
            if (!_byLength.TryGetValue(n, out var b))
                _byLength[n] = b = new Bucket();
            if (b.N < b.L.Count)
                return b.L[b.N++];
            var a = new UEVector[n];
            b.L.Add(a);
            b.N++;
            return a;
        }

        private sealed class Bucket
        {
            public readonly List<UEVector[]> L = new();
            public int N;
        }
    }

    /// <summary>
    /// One traversal record: the saved node with its outside value and the Flag used for resuming,
    /// plus the far child and its outside value, which EnterNode fills in. Far -1 means there is no
    /// far child.
    /// </summary>
    private sealed class StackFrame
    {
        public int Node;
        public int FarOutside;
        public int Outside;
        public int Flag;
        public int Prev;
        public int Far = -1;
    }

    /// <summary>Normalized edge planes through the view origin for a clipped polygon.</summary>
    public static UEVector[] EdgePlanes(List<UETransformPt> pts)
        => EdgePlanes(pts, n => new UEVector[n]);

    /// <summary>
    /// Each edge runs from a point's predecessor, and the list wraps so the first edge starts at
    /// the last point. The pre-count sizes the array so alloc returns exactly the edges kept.
    /// Example: points a, b, c give edges c-a, a-b and b-c, and if b has IntY -1 the edge b-c is
    /// dropped.
    /// </summary>
    private static UEVector[] EdgePlanes(List<UETransformPt> pts, Func<int, UEVector[]> alloc)
    {
        // edges that start at a point with IntY == -1 are skipped
        int nSkip = 0;
        for (var i = 0; i < pts.Count; i++)
            if (pts[i == 0 ? pts.Count - 1 : i - 1].IntY != -1) nSkip++;
        var nEdges = alloc(nSkip);
        var k = 0;
        var nextPt = pts[pts.Count - 1];
        foreach (var prevPt in pts)
        {
            if (nextPt.IntY != -1)
            {
                // The current point crossed with its predecessor, both taken as vectors from the
                // view origin and normalized by the reciprocal square root, gives a unit plane
                // normal through the origin.
                float cx = nextPt.Z * prevPt.Y - prevPt.Z * nextPt.Y;
                float cy = nextPt.X * prevPt.Z - prevPt.X * nextPt.Z;
                float cz = prevPt.X * nextPt.Y - nextPt.X * prevPt.Y;
                var mag = SurfLightmap.GMathRsqrt(cx * cx + cy * cy + cz * cz);
                nEdges[k++] = new UEVector(mag * cx, mag * cy, mag * cz);
            }
            nextPt = prevPt;
        }
        return nEdges;
    }

    /// <summary>
    /// Whether a point lies within the volumetric radius of every edge plane.
    /// </summary>
    public static bool PassesEdges(UEVector[] edges, UEVector p, int volumeRadius)
    {
        // A point fails as soon as its distance along any edge normal exceeds the world volumetric
        // radius. A NaN distance also fails, and an empty edge list passes.
        var r = FogMap.WorldVolumetricRadius(volumeRadius);
        foreach (var n in edges)
            if (!(r >= p.z * n.z + p.y * n.y + n.x * p.x)) return false;
        return true;
    }

    /// <summary>
    /// Drops the translucent flag from a mirror that is not drawn as one and marks it with the top bit.
    /// </summary>
    public static int MirrorWithoutShine(int pf)
    {
        // Example: 0x08000004 (mirrored and translucent) becomes 0x88000000.
        const int PF_Remove = unchecked((int)0x80000000);
        return (pf & ~PF_Translucent) | PF_Remove;
    }

    /// <summary>
    /// A surface that is both mirrored and translucent.
    /// </summary>
    public static bool MirrorFallsBack(int pf)
        => (pf & (PF_Mirrored | PF_Translucent)) == (PF_Mirrored | PF_Translucent);

    /// <summary>
    /// Sets the branch kind of a child frame and records the surface it was opened from; a frame
    /// reached from two different kinds of branch is an error.
    /// </summary>
    private static void Tag(UESceneNode c, int kind, int iSurf)
    {
        // The callers here use kind 1 for skies, 2 for mirrors and 3 for warps. A negative surface
        // index, as in the camera-in-warp case, is not recorded, and each surface is listed at
        // most once.
        if (c.Kind != 0 && c.Kind != kind)
            throw new System.NotSupportedException(
                $"CreateChildFrame merged frames of different branches ({c.Kind} and {kind}, surface {iSurf})");
        c.Kind = kind;
        if (iSurf >= 0 && !c.SourceSurfs.Contains(iSurf))
            c.SourceSurfs.Add(iSurf);
    }

    private static object OtherSideLevel(UEObject warpZone) => warpZone.GetDeclared("WarpZoneInfo", "OtherSideLevel");

    private static UEObject SkyZoneOf(UEOcclusionWorld w, int zone)
    {
        // A zone without an actor uses the level info's sky zone; if neither exists, the lookup
        // throws.
        var zoneActor = w.ZoneActor(zone) ?? w.LevelInfo
            ?? throw new System.InvalidOperationException(
                "OccludeBsp: assert Actors(0) (LevelInfo) — the zone has no actor");
        return zoneActor.GetDeclared("ZoneInfo", "SkyZone") as UEObject;
    }

    /// <summary>
    /// Masked to 0..255; an actor without a region or zone number gives zone 0.
    /// </summary>
    private static int ZoneNumberOf(UEObject a) =>
        (a.GetDeclared("Actor", "Region") as UEObject)?.GetProp(PK.ZoneNumber) is { } zn ? UEValue.ToInt(zn) & 0xFF : 0;

    private static BrushCoords SkyCoords(UESceneNode f, UEObject sky)
    {
        // Subtracting the frame's own origin from its coords gives a zero origin, so only the
        // orientation carries over. The sky actor's rotation is then applied, and its location
        // becomes the new origin.
        var skyCoords = f.Coords;
        skyCoords.Origin = new(skyCoords.Origin.x - f.Coords.Origin.x,
                               skyCoords.Origin.y - f.Coords.Origin.y,
                               skyCoords.Origin.z - f.Coords.Origin.z);
        var pyr = UEValue.AsRotator(sky.GetProp(PK.Rotation));
        skyCoords = DivRotator24(skyCoords, pyr.Pitch, pyr.Yaw, pyr.Roll);
        var loc = UEValue.AsVector3(sky.GetProp(PK.Location));
        skyCoords.Origin = new(skyCoords.Origin.x + loc.x, skyCoords.Origin.y + loc.y, skyCoords.Origin.z + loc.z);
        return skyCoords;
    }

    /// <summary>Applies roll, then pitch, then yaw to the coords.</summary>
    internal static BrushCoords DivRotator24(BrushCoords c, int pitch, int yaw, int roll)
    {
        // Each rotation goes through MulAssign24 with a zero-origin matrix, so the origin is
        // rotated but not moved. Angles pass through BrushCoords.SinAngle and CosAngle.
        var skyCoords = c;
        var sRoll = BrushCoords.SinAngle(roll);
        var cRoll = BrushCoords.CosAngle(roll);
        var rollMatrix = new BrushCoords
        {
            Origin = UEVector.zero,
            X = new(1, 0, 0),
            Y = new(0, cRoll, sRoll),
            Z = new(0, -sRoll, cRoll)
        };
        skyCoords = MulAssign24(skyCoords, rollMatrix);
        var sPitch = BrushCoords.SinAngle(pitch);
        var cPitch = BrushCoords.CosAngle(pitch);
        var pitchMatrix = new BrushCoords
        {
            Origin = UEVector.zero,
            X = new(cPitch, 0, -sPitch),
            Y = new(0, 1, 0),
            Z = new(sPitch, 0, cPitch)
        };
        skyCoords = MulAssign24(skyCoords, pitchMatrix);
        var sYaw = BrushCoords.SinAngle(yaw);
        var cYaw = BrushCoords.CosAngle(yaw);
        var yawMatrix = new BrushCoords
        {
            Origin = UEVector.zero,
            X = new(cYaw, -sYaw, 0),
            Y = new(sYaw, cYaw, 0),
            Z = new(0, 0, 1)
        };
        skyCoords = MulAssign24(skyCoords, yawMatrix);
        return skyCoords;
    }

    /// <summary>
    /// Moves the origin as a point, subtracting t's origin before rotating, and moves the three
    /// axes as directions.
    /// </summary>
    internal static BrushCoords MulAssign24(in BrushCoords c, in BrushCoords t) => new()
    {
        Origin = PointBy(c.Origin, t),
        X = VectorBy(c.X, t),
        Y = VectorBy(c.Y, t),
        Z = VectorBy(c.Z, t)
    };

    /// <summary>
    /// Each result component is the dot product of v with one axis of t.
    /// </summary>
    private static UEVector VectorBy(UEVector v, in BrushCoords t) => new(
        v.x * t.X.x + v.y * t.X.y + v.z * t.X.z,
        v.x * t.Y.x + v.y * t.Y.y + v.z * t.Y.z,
        v.x * t.Z.x + v.y * t.Z.y + v.z * t.Z.z);

    private static UEVector PointBy(UEVector v, in BrushCoords t) => VectorBy(
        new(v.x - t.Origin.x, v.y - t.Origin.y, v.z - t.Origin.z), t);

    private static float Dot(UEVector a, UEVector b) => b.z * a.z + b.y * a.y + b.x * a.x;

    /// <summary>
    /// Scratch state shared by every frame: the rasterizer, the span arena that top-level frames
    /// reset, the 64 zone spans rebuilt on each walk, and the pooled span rows.
    /// </summary>
    private readonly UEBspRaster _raster = new();
    private readonly UESpanArena _arena = new();
    private readonly UESpanBuffer[] _zoneSpans = new UESpanBuffer[64];
    private readonly List<UESpanRows> _rowsPool = new();

    private int[][] _surfVerts = System.Array.Empty<int[]>();
    private (int, int)[] _surfRows = System.Array.Empty<(int, int)>();

    /// <summary>
    /// Reflects each axis as v - 2(v·n)n, and reflects the origin about the plane at offset nw.
    /// With n (0,0,1), nw 100 and an origin at z 130, oDot is 60 and the mirrored origin sits at z
    /// 70. The child keeps the current level with surface 0, and takes the negated view-space plane
    /// as its near clip along with the negated Mirror value.
    /// </summary>
    private UESceneNode MirrorFrame(UESceneNode f, UESpanBuffer ds, UEOcclusionWorld w, int zone,
        float nx, float ny, float nz, float nw, in UERenderVisibility.ScreenBounds bounds)
    {
        // reflect the view coords in the mirror plane
        var baseCoords = f.Coords;
        var n = new UEVector(nx, ny, nz);
        UEVector Mir(UEVector v)
        {
            var s = Dot(v, n); s += s;
            return new UEVector(v.x - n.x * s, v.y - n.y * s, v.z - n.z * s);
        }
        var zAxis = Mir(baseCoords.Z);
        var yAxis = Mir(baseCoords.Y);
        var xDot = n.y * baseCoords.X.y + n.x * baseCoords.X.x + baseCoords.X.z * n.z;
        xDot += xDot;
        var xAxis = new UEVector(baseCoords.X.x - xDot * n.x, baseCoords.X.y - xDot * n.y, baseCoords.X.z - xDot * n.z);
        var origin = baseCoords.Origin;
        var oDot = n.y * origin.y + n.x * origin.x + origin.z * n.z - nw;
        oDot += oDot;
        var orig = new UEVector(origin.x - oDot * n.x, origin.y - oDot * n.y, origin.z - oDot * n.z);
        var mirrorCoords = new BrushCoords { Origin = orig, X = xAxis, Y = yAxis, Z = zAxis };
        // the mirror plane in view space becomes the child's near clip plane
        var nodePlaneZ = baseCoords.Z.z * nz + baseCoords.Z.y * ny + nx * baseCoords.Z.x;
        var nodePlaneY = baseCoords.Y.z * nz + baseCoords.Y.y * ny + nx * baseCoords.Y.x;
        var nodePlaneX = baseCoords.X.z * nz + baseCoords.X.y * ny + nx * baseCoords.X.x;
        var renderPlane = new UEVector(nodePlaneX, nodePlaneY, nodePlaneZ);
        // viewOrigin is the frame origin expressed in its own coords, so nearClipW moves the plane
        // distance into view space.
        var viewOrigin = VectorBy(baseCoords.Origin, baseCoords);
        var nearClipW = nw - Dot(viewOrigin, renderPlane);
        return CreateChildFrame(f, ds, w.Level, 0, zone, -f.Mirror,
            new UEVector(-nodePlaneX, -nodePlaneY, -nodePlaneZ), -nearClipW, mirrorCoords, bounds);
    }

    /// <summary>
    /// The plane is negated for a viewer on side 1. Unlike a mirror, the child keeps the parent's
    /// Mirror value, uses the other side's level and warp zone, and takes the view-space plane
    /// without negation as its near clip.
    /// </summary>
    private UESceneNode WarpFrame(UESceneNode f, UESpanBuffer ds, UEObject warpZone, UEObject otherSide, object otherSideLevel,
        int iSurf, int side, float nx, float ny, float nz, float nw)
    {
        // the portal plane, flipped when seen from behind
        var nodePlaneX = nx; var nodePlaneY = ny; var nodePlaneZ = nz; var nodeDistance = nw;
        if (side != 0)
        {
            nodePlaneX = -nodePlaneX; nodePlaneY = -nodePlaneY; nodePlaneZ = -nodePlaneZ; nodeDistance = -nodeDistance;
        }
        var baseCoords = f.Coords;
        var warped = ThroughWarp(baseCoords, warpZone, otherSide);
        var rz = baseCoords.Z.y * nodePlaneY + baseCoords.Z.z * nodePlaneZ + baseCoords.Z.x * nodePlaneX;
        var ry = baseCoords.Y.y * nodePlaneY + baseCoords.Y.z * nodePlaneZ + nodePlaneX * baseCoords.Y.x;
        var rx = baseCoords.X.y * nodePlaneY + baseCoords.X.z * nodePlaneZ + nodePlaneX * baseCoords.X.x;
        var renderPlane = new UEVector(rx, ry, rz);
        var viewOrigin = VectorBy(baseCoords.Origin, baseCoords);
        var nearClipW = nodeDistance - Dot(viewOrigin, renderPlane);
        var otherSideZone = UEValue.ToInt(otherSide.GetProp(PK.iWarpZone)) & 0xFF;
        return CreateChildFrame(f, ds, otherSideLevel, iSurf, otherSideZone, f.Mirror,
            renderPlane, nearClipW, warped, null);
    }

    /// <summary>Moves coords from the entry warp zone's frame into the exit zone's.</summary>
    private static BrushCoords ThroughWarp(in BrushCoords c, UEObject warpZone, UEObject otherSide)
    {
        // Moves the coords into the entry zone's local frame with warpZ, then out through the exit
        // coords. That second step uses the transposed axes, which invert them when they are
        // orthonormal, together with the exit origin rotated and negated.
        var warpA = WarpCoordsOf(otherSide);
        var warpZ = WarpCoordsOf(warpZone);
        // inverse of the exit coords
        var b = VectorBy(warpA.Origin, warpA);
        var inv = new BrushCoords
        {
            Origin = new UEVector(-b.x, -b.y, -b.z),
            X = new UEVector(warpA.X.x, warpA.Y.x, warpA.Z.x),
            Y = new UEVector(warpA.X.y, warpA.Y.y, warpA.Z.y),
            Z = new UEVector(warpA.X.z, warpA.Y.z, warpA.Z.z),
        };
        var step = new BrushCoords
        {
            Origin = PointBy(c.Origin, warpZ),
            X = VectorBy(c.X, warpZ),
            Y = VectorBy(c.Y, warpZ),
            Z = VectorBy(c.Z, warpZ)
        };
        return new BrushCoords
        {
            Origin = PointBy(step.Origin, inv),
            X = VectorBy(step.X, inv),
            Y = VectorBy(step.Y, inv),
            Z = VectorBy(step.Z, inv)
        };
    }

    private static BrushCoords WarpCoordsOf(UEObject wz)
    {
        // A warp zone without WarpCoords throws with the zone's name.
        var wc = wz.GetProp(PK.WarpCoords) as UEObject
            ?? throw new System.InvalidOperationException($"OccludeBsp: warp zone {wz.GetProp(PK.Name)} has no WarpCoords");
        return new BrushCoords
        {
            Origin = UEValue.AsVector3(wc.GetProp(PK.Origin)),
            X = UEValue.AsVector3(wc.GetProp(PK.XAxis)),
            Y = UEValue.AsVector3(wc.GetProp(PK.YAxis)),
            Z = UEValue.AsVector3(wc.GetProp(PK.ZAxis))
        };
    }

    /// <summary>
    /// Returns the parent's child frame with the same level, surface, near clip plane and zone,
    /// merging the span and widening its projection bounds; otherwise creates a new child frame.
    /// </summary>
    public static UESceneNode CreateChildFrame(
        UESceneNode parent, UESpanBuffer span, object level, int iSurf, int zone, float mirror,
        UEVector clipN, float clipW, in BrushCoords coords, System.Nullable<UERenderVisibility.ScreenBounds> bounds)
    {
        // Children are matched by level reference, surface, exact near clip plane and zone; coords
        // and mirror are not compared, so the first child created is reused. On a match each
        // projection bound only widens. With FX2 320 and RProjZ 0.01, a new X2 of 500 gives 1.8,
        // which replaces PrjXP only if PrjXP was smaller.
        foreach (var c in parent.Children)
            if (c.Level == level && c.ISurf == iSurf
             && c.NearClipN.x == clipN.x && c.NearClipN.y == clipN.y && c.NearClipN.z == clipN.z
             && c.NearClipW == clipW && c.Zone == zone)
            {
                c.SpanBuffer.MergeWith(span);
                if (bounds is { } b)
                {
                    var bx = (b.X1 - c.FX2) * -c.RProjZ; if (!(bx <= c.PrjXM)) c.PrjXM = bx;
                    var bx2 = (b.X2 - c.FX2) * c.RProjZ; if (!(bx2 <= c.PrjXP)) c.PrjXP = bx2;
                    var by = (b.Y1 - c.FY2) * -c.RProjZ; if (!(by <= c.PrjYM)) c.PrjYM = by;
                    var by2 = (b.Y2 - c.FY2) * c.RProjZ; if (!(by2 <= c.PrjYP)) c.PrjYP = by2;
                }
                return c;
            }
        // A new child gets its own sibling buffer with an empty index, and the span is merged into
        // it rather than the span object being stored.
        var child = parent.CreateChild(coords, level, iSurf, zone, mirror, clipN, clipW);
        if (bounds is { } sb)
        {
            child.PrjXM = (sb.X1 - child.FX2) * -child.RProjZ;
            child.PrjXP = (sb.X2 - child.FX2) * child.RProjZ;
            child.PrjYM = (sb.Y1 - child.FY2) * -child.RProjZ;
            child.PrjYP = (sb.Y2 - child.FY2) * child.RProjZ;
        }
        child.SpanBuffer = span.Sibling();
        child.SpanBuffer.AllocIndex(0, 0);
        child.SpanBuffer.MergeWith(span);
        return child;
    }
}
