/*
 * Reads a TrueType font from a byte array through big-endian reads (U16, S16, U32) on one shared
 * buffer. The constructor finds the offsets of the head, hhea, OS/2, glyf, loca, hmtx and cmap
 * tables and a platform 3, encoding 1 format 4 cmap subtable, and throws if any of them is
 * missing. GlyphIndex maps a character code through that subtable, and Advance reads a glyph's
 * width from hmtx. Outline turns a glyph into point contours, recursing through composite glyphs
 * with an accumulated transform. UENativeGlyph is a separate record for one bitmap-font glyph.
 */
using System;
using System.Collections.Generic;

namespace ZALMERA.UEScript;

// --- minimal TrueType reader: (3,1) format 4 cmap, advances and glyph outlines ---

public sealed class UETrueType
{
    private readonly byte[] _b;
    private readonly int _glyf, _loca, _hmtx, _cmap4;
    private readonly int _numHMetrics;
    private readonly bool _longLoca;
    public readonly int UnitsPerEm, WinAscent, WinDescent;

    public UETrueType(byte[] ttf)
    {
        _b = ttf;
        // The table directory starts at byte 12 with 16-byte records: a 4-byte tag, then the table
        // offset at +8; a repeated tag keeps the later offset.
        int numTables = U16(4);
        Dictionary<string, int> t = new();
        for (int i = 0; i < numTables; i++)
        {
            int o = 12 + 16 * i;
            t[System.Text.Encoding.ASCII.GetString(ttf, o, 4)] = (int)U32(o + 8);
        }
        int Need(string tag) => t.TryGetValue(tag, out int v) ? v : throw new InvalidDataException("TrueType: no '" + tag + "' table");
        int head = Need("head");
        UnitsPerEm = U16(head + 18);
        // indexToLocFormat 1 means 32-bit loca offsets; otherwise the offsets are 16-bit values
        // stored halved.
        _longLoca = S16(head + 50) == 1;
        // numberOfHMetrics: glyphs past this count reuse the last advance (see Advance).
        _numHMetrics = U16(Need("hhea") + 34);
        int os2 = Need("OS/2");
        WinAscent = U16(os2 + 74);
        WinDescent = U16(os2 + 76);
        _glyf = Need("glyf");
        _loca = Need("loca");
        _hmtx = Need("hmtx");
        int cmap = Need("cmap");
        _cmap4 = -1;
        // Encoding records are 8 bytes each, starting at cmap+4; the subtable offset is relative
        // to the cmap start, and the subtable's first u16 is its format.
        for (int i = 0, n = U16(cmap + 2); i < n; i++)
        {
            int r = cmap + 4 + 8 * i;
            if (U16(r) == 3 && U16(r + 2) == 1 && U16(cmap + (int)U32(r + 4)) == 4)
            {
                _cmap4 = cmap + (int)U32(r + 4);
                break;
            }
        }
        if (_cmap4 < 0)
        {
            throw new InvalidDataException("TrueType: no (3,1) format 4 cmap");
        }
    }

    private int U16(int p) => (_b[p] << 8) | _b[p + 1];
    private int S16(int p) => (short)U16(p);
    private uint U32(int p) => ((uint)_b[p] << 24) | ((uint)_b[p + 1] << 16) | ((uint)_b[p + 2] << 8) | _b[p + 3];

    public int GlyphIndex(int c)
    {
        // segCountX2 is twice the segment count, so s steps by 2 and doubles as the byte offset
        // into each parallel array. Example: 2 segments give segs 4, startP = endP + 6 (the +2
        // skips the pad), then deltaP = startP + 4 and rangeP = deltaP + 4.
        int segs = U16(_cmap4 + 6);
        int endP = _cmap4 + 14, startP = endP + segs + 2, deltaP = startP + segs, rangeP = deltaP + segs;
        for (int s = 0; s < segs; s += 2)
        {
            // The first segment whose end code is at least c decides; if c lies below that
            // segment's start, c has no glyph.
            if (c > U16(endP + s))
            {
                continue;
            }
            if (c < U16(startP + s))
            {
                return 0;
            }
            int ro = U16(rangeP + s);
            if (ro == 0)
            {
                // idDelta is added modulo 65536: c 0x41 with delta 0xFFE3 gives 0x24.
                return (c + U16(deltaP + s)) & 0xFFFF;
            }
            // idRangeOffset counts from its own position, so this address lands in the glyph id
            // array.
            int gi = U16(rangeP + s + ro + 2 * (c - U16(startP + s)));
            return gi == 0 ? 0 : (gi + U16(deltaP + s)) & 0xFFFF;
        }
        return 0;
    }

    /// <summary>
    /// Each long metric is 4 bytes (advance, side bearing). With numHMetrics 3, glyph 10 reads
    /// entry 2.
    /// </summary>
    public int Advance(int g) => U16(_hmtx + 4 * Math.Min(g, _numHMetrics - 1));

    /// <summary>Glyph outline as contours of (x,y,onCurve) in font units (y up).</summary>
    public List<List<(double X, double Y, bool OnCurve)>> Outline(int g)
    {
        List<List<(double, double, bool)>> contours = new();
        // Identity transform: a point maps to (a·x + c·y + dx, b·x + d·y + dy).
        AddOutline(g, 1, 0, 0, 1, 0, 0, contours, 0);
        return contours;
    }

    private void AddOutline(int g, double a, double b, double c, double d, double dx, double dy,
                            List<List<(double, double, bool)>> into, int depth)
    {
        // The depth cap stops composites that refer to each other from recursing without end.
        if (depth > 8)
        {
            throw new InvalidDataException("TrueType: composite glyph nesting too deep");
        }
        // Glyph g spans loca entries g and g + 1; an empty span is a glyph with no outline.
        int start = _longLoca ? (int)U32(_loca + 4 * g) : 2 * U16(_loca + 2 * g);
        int end = _longLoca ? (int)U32(_loca + 4 * g + 4) : 2 * U16(_loca + 2 * g + 2);
        if (end <= start)
        {
            return;
        }
        int p = _glyf + start;
        int nc = S16(p);
        // Negative numberOfContours marks a composite; components start after the 10-byte glyph
        // header.
        if (nc < 0)
        {
            int r = p + 10;
            int flags;
            // Flag 1 selects 16-bit offsets, flag 2 marks them as x/y values, and flag 32 means
            // another component follows.
            do
            {
                flags = U16(r);
                int gi = U16(r + 2);
                r += 4;
                double ox, oy;
                if ((flags & 1) != 0)
                {
                    ox = S16(r);
                    oy = S16(r + 2);
                    r += 4;
                }
                else
                {
                    ox = (sbyte)_b[r];
                    oy = (sbyte)_b[r + 1];
                    r += 2;
                }
                if ((flags & 2) == 0)
                {
                    throw new NotSupportedException("TrueType: composite point matching not supported");
                }
                double xx = 1, xy = 0, yx = 0, yy = 1;
                // Scales are 2.14 fixed point (16384 is 1.0): flag 8 gives one scale, 0x40 gives
                // separate x and y scales, 0x80 gives a full 2x2 matrix.
                if ((flags & 8) != 0)
                {
                    xx = yy = S16(r) / 16384.0;
                    r += 2;
                }
                else if ((flags & 0x40) != 0)
                {
                    xx = S16(r) / 16384.0;
                    yy = S16(r + 2) / 16384.0;
                    r += 4;
                }
                else if ((flags & 0x80) != 0)
                {
                    xx = S16(r) / 16384.0;
                    xy = S16(r + 2) / 16384.0;
                    yx = S16(r + 4) / 16384.0;
                    yy = S16(r + 6) / 16384.0;
                    r += 8;
                }
                // The component's matrix and offset are applied first and the parent's transform
                // after them, so nested components accumulate.
                AddOutline(gi, a * xx + c * xy, b * xx + d * xy, a * yx + c * yy,
                           b * yx + d * yy, a * ox + c * oy + dx, b * ox + d * oy + dy, into, depth + 1);
            }
            while ((flags & 32) != 0);
            return;
        }
        // The point count is the last contour's end index + 1; the instructions that follow are
        // skipped.
        int np = U16(p + 10 + 2 * (nc - 1)) + 1;
        int pos = p + 10 + 2 * nc;
        int insz = 2 + U16(pos);
        int fp = pos + insz;
        byte[] f = new byte[np];
        // Flag 8 repeats a flag: 0x09 followed by 3 fills four entries.
        for (int i = 0; i < np;)
        {
            byte fl = _b[fp++];
            f[i++] = fl;
            if ((fl & 8) != 0)
            {
                int rep = _b[fp++];
                for (; rep-- > 0; i++)
                {
                    f[i] = fl;
                }
            }
        }
        int[] xs = new int[np], ys = new int[np];
        int v = 0;
        for (int i = 0; i < np; i++)
        {
            // Coordinates are deltas. With flag 2 a single byte follows, positive when flag 16 is
            // set; otherwise flag 16 repeats the previous value, and with neither flag a signed
            // 16-bit delta follows.
            if ((f[i] & 2) != 0)
            {
                v += (f[i] & 16) != 0 ? _b[fp] : -_b[fp];
                fp++;
            }
            else if ((f[i] & 16) == 0)
            {
                v += S16(fp);
                fp += 2;
            }
            xs[i] = v;
        }
        v = 0;
        for (int i = 0; i < np; i++)
        {
            // The y values use flags 4 and 32 in the same way.
            if ((f[i] & 4) != 0)
            {
                v += (f[i] & 32) != 0 ? _b[fp] : -_b[fp];
                fp++;
            }
            else if ((f[i] & 32) == 0)
            {
                v += S16(fp);
                fp += 2;
            }
            ys[i] = v;
        }
        // Contour ci runs from the previous end + 1 through its own end index; flag bit 1 marks a
        // point as on-curve.
        int from = 0;
        for (int ci = 0; ci < nc; ci++)
        {
            int end1 = U16(p + 10 + 2 * ci);
            List<(double, double, bool)> pts = new();
            for (int i = from; i <= end1; i++)
            {
                pts.Add((a * xs[i] + c * ys[i] + dx, b * xs[i] + d * ys[i] + dy, (f[i] & 1) != 0));
            }
            if (pts.Count > 0)
            {
                into.Add(pts);
            }
            from = end1 + 1;
        }
    }
}

/// <summary>One glyph entry of a bitmap font: UV box in the texture, draw
/// offset and advance width.</summary>
public readonly struct UENativeGlyph
{
    public readonly int U, V, W, H, OffX, OffY, Advance;

    public UENativeGlyph(int u, int v, int w, int h, int ox, int oy, int adv)
    {
        U = u;
        V = v;
        W = w;
        H = h;
        OffX = ox;
        OffY = oy;
        Advance = adv;
    }
}
