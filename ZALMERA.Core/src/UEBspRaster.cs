/*
 * Projects polygon vertices into view space and marks each with outcode bits for four frustum
 * sides. It then clips the polygon against those sides and an optional near plane, and walks its
 * edges into per-row x values in Lines. Projected points come from a reusable pool and are cached
 * by vertex index until NewStamp, so NewStamp must precede each batch. Lists returned by
 * ClipBspSurf are internal buffers that the next call overwrites, and Frame must be set before any
 * clipping.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UELib.Branch;
using UELib.Core;
namespace ZALMERA.UEScript;
public sealed class UEBspRaster
{
    /// <summary>
    /// Starts a new batch: drops cached projections and rewinds the pool, so any point handed out
    /// earlier may be reused and overwritten.
    /// </summary>
    public void NewStamp()
    {
        _cache.Clear();
        _nPts = 0;
    }

    /// <summary>
    /// Hands out the next pooled point and grows the pool only when every existing entry is in use;
    /// all fields are reset because a reused point still holds values from the previous batch.
    /// </summary>
    private UETransformPt NewPt()
    {
        UETransformPt pt;
        if (_nPts < _pts.Count) { pt = _pts[_nPts]; }
        else { _pts.Add(pt = new UETransformPt()); }
        _nPts++;
        pt.X = pt.Y = pt.Z = 0; pt.Flags = 0; pt.ScreenX = pt.ScreenY = 0;
        pt.IntY = 0; pt.RZ = 0;
        return pt;
    }

    /// <summary>
    /// Tests the sign bit rather than v &lt; 0, so negative zero counts as negative, and NaN is
    /// forced negative so a bad distance is treated as outside.
    /// </summary>
    private static bool Neg(float v) =>
        float.IsNaN(v) || BitConverter.SingleToInt32Bits(v) < 0;

    /// <summary>
    /// Moves the point into the frame's axes relative to its origin and tests it against the four
    /// side planes; bits 4, 8, 16 and 32 mean outside sides 0, 1, 2 and 3 of Dist. Screen values
    /// are filled only when no bit is set, and points outside a side are removed when that side is
    /// clipped.
    /// </summary>
    private UETransformPt Project(UEVector p)
    {
        var c = Frame.Coords;
        float lx = p.x - c.Origin.x, ly = p.y - c.Origin.y, lz = p.z - c.Origin.z;
        var pt = NewPt();
        pt.X = lx * c.X.x + ly * c.X.y + lz * c.X.z;
        pt.Y = lx * c.Y.x + ly * c.Y.y + lz * c.Y.z;
        pt.Z = lx * c.Z.x + ly * c.Z.y + lz * c.Z.z;
        float ax = pt.Z * Frame.PrjXM + pt.X, ay = pt.Z * Frame.PrjYM + pt.Y;
        float bx = pt.Z * Frame.PrjXP - pt.X, by = pt.Z * Frame.PrjYP - pt.Y;
        pt.Flags = (byte)((Neg(ax) ? 4 : 0) | (Neg(bx) ? 8 : 0) |
                          (Neg(ay) ? 16 : 0) | (Neg(by) ? 32 : 0));
        pt.RZ = Frame.ProjZ / pt.Z;
        if (pt.Flags == 0)
        {
            pt.ScreenX = pt.X * pt.RZ + Frame.FX15;
            pt.ScreenY = pt.Y * pt.RZ + Frame.FY15;
            // Subtracting 0.5 before half-even rounding turns a screen y into its row: 3.0 becomes
            // 2.5 and rounds to 2, and 3.6 becomes 3.1 and rounds to 3.
            pt.IntY = RoundEven(pt.ScreenY - 0.5f);
        }
        return pt;
    }

    /// <summary>
    /// Rounds half to even; NaN, ±Inf and out-of-range give -2^31.
    /// </summary>
    private static int RoundEven(float v)
    {
        double r = Math.Round(v, MidpointRounding.ToEven);
        return r is >= int.MinValue and <= int.MaxValue ? (int)r : int.MinValue;
    }

    /// <summary>
    /// Builds the view-space point at fraction t from a to b and always computes its screen
    /// position; Flags stays 0 from NewPt.
    /// </summary>
    private UETransformPt Lerp(UETransformPt a, UETransformPt b, float t)
    {
        var q = NewPt();
        q.X = (b.X - a.X) * t + a.X;
        q.Y = (b.Y - a.Y) * t + a.Y;
        q.Z = (b.Z - a.Z) * t + a.Z;
        q.RZ = Frame.ProjZ / q.Z;
        q.ScreenX = q.RZ * q.X + Frame.FX15;
        q.ScreenY = q.RZ * q.Y + Frame.FY15;
        q.IntY = RoundEven(q.ScreenY - 0.5f);
        return q;
    }

    /// <summary>
    /// Signed distance to a clip side, non-negative inside: sides 0 to 3 repeat Project's outcode
    /// expressions, and any other side is the near plane, NearClipN·p − NearClipW.
    /// </summary>
    private float Dist(UETransformPt t, int side) => side switch
    {
        0 => t.Z * Frame.PrjXM + t.X,
        1 => t.Z * Frame.PrjXP - t.X,
        2 => t.Z * Frame.PrjYM + t.Y,
        3 => t.Z * Frame.PrjYP - t.Y,
        _ => Frame.NearClipN.z * t.Z + Frame.NearClipN.y * t.Y + Frame.NearClipN.x * t.X - Frame.NearClipW,
    };

    /// <summary>
    /// One clipping pass against a single side. The distances go into the reused _d scratch array,
    /// which only grows.
    /// </summary>
    private List<UETransformPt> ClipBy(List<UETransformPt> pts, int side)
    {
        int n = pts.Count;
        if (_d.Length < n) _d = new float[n];
        var d = _d;
        for (int i = 0; i < n; i++) d[i] = Dist(pts[i], side);
        // Output alternates between _l1 and _l2, so consecutive passes ping-pong and a pass never
        // writes into the list it reads.
        var o = ReferenceEquals(pts, _l1) ? _l2 : _l1;   // never the input list
        o.Clear();
        int prv = n - 1;
        for (int j = 0; j < n; j++)
        {
            // For each edge prv→j, prv is kept if it is inside, and the crossing is added when the
            // two ends lie on different sides; t = d[prv]/(d[prv]−d[j]), so distances 2 and −6
            // give t = 0.25.
            if (!Neg(d[prv])) o.Add(pts[prv]);
            if (Neg(d[prv]) != Neg(d[j])) o.Add(Lerp(pts[prv], pts[j], d[prv] / (d[prv] - d[j])));
            prv = j;
        }
        return o;
    }

    /// <summary>
    /// Returns null when every vertex is off one side or clipping leaves nothing.
    /// </summary>
    public List<UETransformPt> ClipBspSurf(IReadOnlyList<int> pointIndices, Func<int, UEVector> point)
    {
        // and starts with all four outcode bits, so it ends as the bits every vertex shares; a
        // shared bit puts the whole polygon outside that side. With no indices it stays 0x3C and
        // null is returned.
        byte and = 0x3C, or = 0;
        var input = _l0; input.Clear();
        for (int i = 0; i < pointIndices.Count; i++)
        {
            int pi = pointIndices[i];
            // A vertex used by several surfaces in one batch is projected once, and each use gets
            // the same point object.
            if (!_cache.TryGetValue(pi, out var pt))
            {
                _cache[pi] = pt = Project(point(pi));
            }
            input.Add(pt);
            and &= pt.Flags;
            or |= pt.Flags;
        }
        if (and != 0) return null;
        // Only sides that some vertex lies outside are clipped, and any pass that empties the
        // polygon ends the call.
        if (or != 0)
        {
            if ((or & 4) != 0) { input = ClipBy(input, 0); if (input.Count == 0) return null; }
            if ((or & 8) != 0) { input = ClipBy(input, 1); if (input.Count == 0) return null; }
            if ((or & 16) != 0) { input = ClipBy(input, 2); if (input.Count == 0) return null; }
            if ((or & 32) != 0) { input = ClipBy(input, 3); if (input.Count == 0) return null; }
        }
        if (Frame.NearClipW != 0)
        {
            bool any = false;
            // !(0 <= d) counts NaN distances as outside as well as negative ones.
            foreach (var pt in input) if (!(0 <= Dist(pt, 4))) any = true;
            if (any)
            {
                input = ClipBy(input, 4);
                if (input.Count == 0) return null;
            }
        }
        return input;
    }

    /// <summary>Fills <see cref="Lines"/> and the bounds.</summary>
    public bool Raster(List<UETransformPt> p, UESpanBuffer test, int frameY)
    {
        // Reads p[0], so p must be non-empty. The x bounds use the same minus-0.5 half-even
        // rounding as the rows.
        int n = p.Count;
        EndY = StartY = p[0].IntY;
        MaxX = MinX = RoundEven(p[0].ScreenX - 0.5f);
        for (int i = 1; i < n; i++)
        {
            int y = p[i].IntY;
            if (y < StartY) StartY = y; else if (y > EndY) EndY = y;
            int x = RoundEven(p[i].ScreenX - 0.5f);
            if (x < MinX) MinX = x; else if (x > MaxX) MaxX = x;
        }
        // When the rows leave 0..frameY at the top or bottom, the bounds and every point's row are
        // clamped into that range. Clamping writes IntY and ScreenY into the point objects
        // themselves.
        bool clampedOrSwapped = false;
        if (StartY < 0) { StartY = 0; clampedOrSwapped = true; }
        else if (EndY > frameY)
        {
            if (StartY >= frameY) StartY = frameY;
            clampedOrSwapped = true;
        }
        if (clampedOrSwapped)
        {
            if (EndY < 0) EndY = 0;
            else if (EndY >= frameY) EndY = frameY;
            foreach (var pt in p)
            {
                int y = pt.IntY < 0 ? 0 : pt.IntY >= frameY ? frameY : pt.IntY;
                pt.IntY = y; pt.ScreenY = y;
            }
        }
        // An optional span buffer can reject the polygon by its bounding box before any row is
        // written.
        if (test != null && !test.BoxIsVisible(MinX, StartY, MaxX, EndY)) return false;
        // Rows up to frameY+1 must be addressable. The array only grows, and rows outside this
        // polygon's edges keep earlier values.
        if (Lines.Length < frameY + 2) Lines = new (int, int)[frameY + 2];
        var prev = p[^1];
        foreach (var pt in p)
        {
            // Horizontal edges are skipped. s is the end with the larger row and e the smaller;
            // edges whose row increases toward pt write Item2, and the others write Item1.
            if (pt.IntY != prev.IntY)
            {
                bool asc = pt.IntY > prev.IntY;
                var s = asc ? pt : prev;
                var e = asc ? prev : pt;
                // dx is the x change per row in 16.16 fixed point; x 10→20 over y 5→15 gives
                // 65536, one pixel per row. fx starts at e's x, corrected for the gap between e's
                // rounded row and its true y.
                float dx = (s.ScreenX - e.ScreenX) * 65536f / (s.ScreenY - e.ScreenY);
                int fx = RoundEven((e.IntY - e.ScreenY) * dx + e.ScreenX * 65536f - 0.5f);
                int step = RoundEven(dx - 0.5f);
                for (int k = e.IntY; k < s.IntY; k++)
                {
                    // fx advances before each store, so row k gets the start value plus k − e.IntY
                    // + 1 steps; >> 16 floors to a whole pixel.
                    fx += step;
                    if (asc) Lines[k].Item2 = fx >> 16; else Lines[k].Item1 = fx >> 16;
                }
            }
            prev = pt;
        }
        return true;
    }

    /// <summary>
    /// Camera used by every Project, Lerp and Dist call.
    /// </summary>
    public UESceneNode Frame;
    /// <summary>
    /// Projected points by vertex index, valid until NewStamp.
    /// </summary>
    private readonly Dictionary<int, UETransformPt> _cache = new();
    private readonly List<UETransformPt> _pts = new();
    /// <summary>
    /// Number of pool entries handed out since NewStamp.
    /// </summary>
    private int _nPts;
    /// <summary>
    /// _l0 collects a surface's projected input, and _l1 and _l2 alternate as clip outputs.
    /// </summary>
    private readonly List<UETransformPt> _l0 = new(), _l1 = new(), _l2 = new();
    private float[] _d = Array.Empty<float>();
    /// <summary>
    /// Per-row (Item1, Item2) x values written by Raster, indexed by screen row.
    /// </summary>
    public (int, int)[] Lines = Array.Empty<(int, int)>();
    public int StartY, EndY, MinX, MaxX;
}

/// <summary>
/// Pooled vertex: view-space X, Y, Z, outcode Flags, screen position, its rounded row IntY, and RZ
/// = ProjZ / Z.
/// </summary>
public sealed class UETransformPt { public float X, Y, Z; public byte Flags; public float ScreenX, ScreenY; public int IntY; public float RZ; }
