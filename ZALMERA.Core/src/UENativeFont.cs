/*
 * Builds bitmap fonts for header dialogs by rendering one bundled substitute TrueType face at a
 * requested pixel height. UENativeFonts.Create checks the face and height and builds at most one
 * UENativeFont per height, keyed by name under a lock. It returns a resource handle that Of and
 * PagePaths later resolve through that same dictionary. The UENativeFont constructor rasterizes
 * every repertoire glyph and packs the masks into a 512-wide page. It publishes the page as a
 * runtime texture; Width and Lines then measure text from the stored glyph advances.
 */
using System.Text;

namespace ZALMERA.UEScript;

/// <summary>
/// Header-dialog fonts: the requested OS font is realised with a bundled substitute TTF (Liberation Sans).
/// Glyph outlines are scan-converted (non-zero winding, quadratic curves flattened) into a palette-indexed
/// atlas page published as a runtime texture; the metric contract is
/// <see cref="Ascent"/>/<see cref="LineHeight"/>/<see cref="Width"/>/<see cref="Lines"/> — glyph advances summed.
/// </summary>
public sealed class UENativeFont
{
    public const string SubstitutedFace = "MS Sans Serif";
    // Basic Latin + Latin-1 Supplement + Latin Extended-A, Cyrillic, General Punctuation, № and ™.
    private static IEnumerable<int> Repertoire()
    {
        // Each upper bound is exclusive, so the ranges stop at 0x17F, 0x45F and 0x205F, and no
        // code point is yielded twice.
        for (int c = 0x20; c < 0x180; c++)
        {
            yield return c;
        }
        for (int c = 0x400; c < 0x460; c++)
        {
            yield return c;
        }
        for (int c = 0x2010; c < 0x2060; c++)
        {
            yield return c;
        }
        yield return 0x2116; // №
        yield return 0x2122; // ™
    }

    /// <summary>
    /// Does all of its work once: it scales metrics, rasterizes, packs, fills the glyph table and
    /// publishes the page. After that the instance is only read.
    /// </summary>
    internal UENativeFont(string name, string face, int height, UETrueType tt)
    {
        Name = name;
        Face = face;
        Height = height;
        PagePath = "Transient." + name + "Page";
        // Design units become pixels by this factor. For example, height 16 with 2048 units per em
        // gives s = 0.0078125, so a WinAscent of 1024 units rounds to an Ascent of 8.
        double s = (double)height / tt.UnitsPerEm;
        Ascent = (int)Math.Round(tt.WinAscent * s);
        LineHeight = Ascent + (int)Math.Round(tt.WinDescent * s);
        var bitmaps = new List<(int Key, bool[] Mask, int W, int H, int X, int Y, int Advance)>();

        // Stores the mask offset with Ascent added, so a glyph's Y is measured from the top of the
        // line rather than from the baseline. The advance is rounded per glyph, so summed widths
        // can drift from the unrounded total.
        void AddGlyph(int key, int g)
        {
            var (mask, w, h, x, y) = Rasterize(tt.Outline(g), s);
            bitmaps.Add((key, mask, w, h, x, y + Ascent, (int)Math.Round(tt.Advance(g) * s)));
        }

        // Key -1 cannot collide with a char code; this entry is the fallback returned by Glyph for
        // anything not in the table.
        AddGlyph(-1, 0); // .notdef
        foreach (int c in Repertoire())
        {
            int g = tt.GlyphIndex(c);
            // Glyph index 0 means the font has no mapping for the character, so that character is
            // left out and falls back to .notdef.
            if (g != 0)
            {
                AddGlyph(c, g);
            }
        }

        // Shelf packing in repertoire order with a 1-pixel gap. When a glyph would pass column
        // 512, packing starts a new row below the tallest glyph of the current row. For example,
        // px 500 and w 14 wraps to px 0 at py + shelf + 1.
        int px = 0, py = 0, shelf = 0;
        var pos = new (int X, int Y)[bitmaps.Count];
        for (int i = 0; i < bitmaps.Count; i++)
        {
            var (_, _, w, h, _, _, _) = bitmaps[i];
            if (px + w > PageWidth)
            {
                px = 0;
                py += shelf + 1;
                shelf = 0;
            }
            pos[i] = (px, py);
            px += w + 1;
            shelf = Math.Max(shelf, h);
        }

        // Rounds the used height up to a power of two, e.g. 300 rows become 512. It is at least 1,
        // even when every mask is empty.
        int height2 = 1;
        while (height2 < py + shelf)
        {
            height2 <<= 1;
        }

        // Holds one palette index per pixel: 1 where the mask is set and 0 elsewhere.
        var rgba = new byte[PageWidth * height2];
        for (int i = 0; i < bitmaps.Count; i++)
        {
            var (key, mask, w, h, x, y, adv) = bitmaps[i];
            for (int r = 0; r < h; r++)
            {
                for (int c = 0; c < w; c++)
                {
                    if (mask[r * w + c])
                    {
                        rgba[(pos[i].Y + r) * PageWidth + pos[i].X + c] = 1;
                    }
                }
            }
            var glyph = new UENativeGlyph(pos[i].X, pos[i].Y, w, h, x, y, adv);
            if (key < 0)
            {
                _notdef = glyph;
            }
            else
            {
                _glyphs[key] = glyph;
            }
        }
        // 256-entry RGBA palette: index 0 opaque black, index 1 opaque white.
        var palette = new byte[256 * 4];
        palette[3] = 255;
        palette[4] = palette[5] = palette[6] = palette[7] = 255;
        UERuntimeTextures.Publish(PagePath, PageWidth, height2, rgba, palette, false);
    }

    private const int PageWidth = 512;
    public readonly string Name, Face;
    public readonly int Height, Ascent, LineHeight;
    public readonly string PagePath;
    private readonly Dictionary<int, UENativeGlyph> _glyphs = new();
    private readonly UENativeGlyph _notdef;

    /// <summary>
    /// Any char missing from the table, including unmapped ones and surrogate halves, is drawn as
    /// .notdef.
    /// </summary>
    public UENativeGlyph Glyph(char c) => _glyphs.TryGetValue(c, out var g) ? g : _notdef;

    /// <summary>
    /// No kerning or spacing is added, and an empty string gives 0.
    /// </summary>
    public int Width(string s)
    {
        int w = 0;
        foreach (char c in s)
        {
            w += Glyph(c).Advance;
        }
        return w;
    }

    // Word-wrap: '&&' is unescaped to '&' (a single '&' is dropped), lines split on newlines, words
    // joined with ' ' while the width fits. A word wider than the width stands on its own line, overflowing.
    public List<string> Lines(string text, int width)
    {
        // For example, "Save && E&xit" becomes "Save & Exit", and a trailing lone '&' simply
        // disappears.
        var unescaped = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '&')
            {
                if (i + 1 < text.Length && text[i + 1] == '&')
                {
                    unescaped.Append('&');
                    i++;
                }
            }
            else
            {
                unescaped.Append(c);
            }
        }

        var lines = new List<string>();
        // CRLF is collapsed first, so it counts as one break rather than two. An empty input still
        // yields one empty line.
        foreach (string raw in unescaped.ToString().Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Splitting on single spaces means runs of spaces give empty words, which are
            // re-joined as extra spaces when they fit.
            var words = raw.Split(' ');
            string line = words[0];
            for (int i = 1; i < words.Length; i++)
            {
                string attempt = line + " " + words[i];
                // Measures the whole candidate line each time, so wrapping costs grow with the
                // square of the line length. The first word of a line is never tested, which is
                // why an overlong word overflows.
                if (Width(attempt) <= width)
                {
                    line = attempt;
                }
                else
                {
                    lines.Add(line);
                    line = words[i];
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    // Outline (design units, y up) scaled by s to a pixel mask (y down); returns the mask, its size and
    // the offset of its top-left corner from the glyph origin.
    private static (bool[] Mask, int W, int H, int X, int Y) Rasterize(List<List<(double X, double Y, bool OnCurve)>> contours, double s)
    {
        // Turns every contour into closed line segments in design units; curves pass through Quad.
        var edges = new List<(double X0, double Y0, double X1, double Y1)>();
        foreach (var contour in contours)
        {
            int n = contour.Count;
            // A contour with no on-curve point starts at the midpoint of its first two points, the
            // implied on-curve point between consecutive off-curve points.
            int first = contour.FindIndex(p => p.OnCurve);
            (double X, double Y) start;
            if (first < 0)
            {
                start = ((contour[0].X + contour[1 % n].X) / 2, (contour[0].Y + contour[1 % n].Y) / 2);
                first = 0;
            }
            else
            {
                start = (contour[first].X, contour[first].Y);
            }
            var cur = start;
            (double X, double Y)? ctrl = null;
            // Walks n points starting after the start point, so it ends by revisiting that point
            // and closes the contour. Two off-curve points in a row imply an on-curve midpoint
            // between them.
            for (int k = 1; k <= n; k++)
            {
                var p = contour[(first + k) % n];
                if (p.OnCurve)
                {
                    if (ctrl is { } control)
                    {
                        Quad(edges, cur, control, (p.X, p.Y));
                    }
                    else
                    {
                        edges.Add((cur.X, cur.Y, p.X, p.Y));
                    }
                    cur = (p.X, p.Y);
                    ctrl = null;
                }
                else if (ctrl is { } previous)
                {
                    (double X, double Y) mid = ((previous.X + p.X) / 2, (previous.Y + p.Y) / 2);
                    Quad(edges, cur, previous, mid);
                    cur = mid;
                    ctrl = (p.X, p.Y);
                }
                else
                {
                    ctrl = (p.X, p.Y);
                }
            }
            if (ctrl is { } last)
            {
                Quad(edges, cur, last, start);
            }
            else if (cur != start)
            {
                edges.Add((cur.X, cur.Y, start.X, start.Y));
            }
        }

        // A glyph without outlines, such as a space, gets a 0×0 mask but keeps its advance.
        if (edges.Count == 0)
        {
            return (Array.Empty<bool>(), 0, 0, 0, 0);
        }

        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i < edges.Count; i++)
        {
            var e = edges[i];
            // Negating Y converts the font's y-up space into the mask's y-down rows.
            e = (e.X0 * s, -e.Y0 * s, e.X1 * s, -e.Y1 * s);
            edges[i] = e;
            minX = Math.Min(minX, Math.Min(e.X0, e.X1));
            maxX = Math.Max(maxX, Math.Max(e.X0, e.X1));
            minY = Math.Min(minY, Math.Min(e.Y0, e.Y1));
            maxY = Math.Max(maxY, Math.Max(e.Y0, e.Y1));
        }

        // The bounding box is widened to whole pixels, so (x0, y0) is the mask's top-left corner
        // relative to the glyph origin.
        int x0 = (int)Math.Floor(minX);
        int y0 = (int)Math.Floor(minY);
        int w = (int)Math.Ceiling(maxX) - x0;
        int h = (int)Math.Ceiling(maxY) - y0;
        var mask = new bool[w * h];
        var crossings = new List<(double X, int Dir)>();
        for (int row = 0; row < h; row++)
        {
            double sy = y0 + row + 0.5;
            crossings.Clear();
            foreach (var e in edges)
            {
                // Horizontal edges never cross a scanline at a sample's centre, so they are
                // dropped to avoid dividing by zero below.
                if (e.Y0 == e.Y1)
                {
                    continue;
                }
                bool down = e.Y1 > e.Y0;
                double lo = down ? e.Y0 : e.Y1;
                double hi = down ? e.Y1 : e.Y0;
                // The half-open test counts a vertex shared by two edges exactly once on that
                // scanline.
                if (sy >= lo && sy < hi)
                {
                    crossings.Add((e.X0 + (sy - e.Y0) * (e.X1 - e.X0) / (e.Y1 - e.Y0), down ? 1 : -1));
                }
            }
            crossings.Sort((p, q) => p.X.CompareTo(q.X));
            int winding = 0, next = 0;
            for (int col = 0; col < w; col++)
            {
                double sx = x0 + col + 0.5;
                // Adds the direction of every crossing left of the pixel centre; a non-zero sum
                // marks the pixel as inside, so overlapping contours stay filled.
                while (next < crossings.Count && crossings[next].X <= sx)
                {
                    winding += crossings[next++].Dir;
                }
                if (winding != 0)
                {
                    mask[row * w + col] = true;
                }
            }
        }
        return (mask, w, h, x0, y0);
    }

    // Quadratic Bézier a-b-c flattened into 8 line segments.
    private static void Quad(List<(double X0, double Y0, double X1, double Y1)> edges, (double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
    {
        var prev = a;
        // Samples t = 1/8 … 1, so the last point equals c and the segments join the next edge
        // exactly.
        for (int i = 1; i <= 8; i++)
        {
            double t = i / 8.0;
            double u = 1.0 - t;
            (double X, double Y) p = (u * u * a.X + 2.0 * u * t * b.X + t * t * c.X, u * u * a.Y + 2.0 * u * t * b.Y + t * t * c.Y);
            edges.Add((prev.X, prev.Y, p.X, p.Y));
            prev = p;
        }
    }
}

public static class UENativeFonts
{
    /// <summary>
    /// The parsed font is kept for every later height, with no lock around the first load.
    /// </summary>
    private static UETrueType? _tt;

    /// <summary>The bundled substitute (Liberation Sans), loaded once from the embedded resource.</summary>
    private static UETrueType Substitute()
    {
        if (_tt is not null)
        {
            return _tt;
        }
        // The bytes are copied out because the resource stream is disposed when the method
        // returns; a missing resource throws at first use.
        using var s = typeof(UENativeFonts).Assembly.GetManifestResourceStream("ZALMERA.Core.Fonts.LiberationSans-Regular.ttf")
            ?? throw new InvalidOperationException("bundled font ZALMERA.Core.Fonts.LiberationSans-Regular.ttf missing from ZALMERA.Core");
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return _tt = new UETrueType(ms.ToArray());
    }

    // Pooled by height (the only face is the substitute): each header dialog requests its own font, but
    // every request at one height yields identical metrics, so one page serves them all.
    // _byName is the lookup Of/PagePaths use.
    private static readonly Dictionary<string, UENativeFont> _byName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>CreateNativeFont(Face, Height). Only <see cref="UENativeFont.SubstitutedFace"/> is
    /// supported; the first request at a height is logged as substituted.</summary>
    public static UEResourceRef Create(string face, int height)
    {
        // The face comparison ignores case; any other face, and any height of zero or below,
        // throws instead of falling back.
        if (!string.Equals(face, UENativeFont.SubstitutedFace, StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"CreateNativeFont('{face}', {height}): the port substitutes only '{UENativeFont.SubstitutedFace}' " +
                "(RU edition, bundled Liberation Sans, author decision 2026-11-03); other OS fonts are not supported");
        }
        if (height <= 0)
        {
            throw new NotSupportedException($"CreateNativeFont('{face}', {height}): a non-positive height is not ported");
        }
        // The name depends only on the height, so repeated requests at one height share one font
        // and one published page.
        string name = "NativeFont" + height;
        lock (_byName)
        {
            if (!_byName.TryGetValue(name, out var f))
            {
                f = new UENativeFont(name, face, height, Substitute());
                _byName[name] = f;
                ZALMERA.Core.UETrace.Info($"[Font] CreateNativeFont('{face}', {height}) -> bundled Liberation Sans (NOT ORIGINAL), line {f.LineHeight}");
            }
        }
        // Each call returns a new handle, but all handles for a height resolve to the same pooled
        // font through Name.
        return new UEResourceRef("Font", name, "Transient." + name, null);
    }

    /// <summary>A CreateNativeFont handle's atlas, or null.</summary>
    public static UENativeFont? Of(object? font)
    {
        // Handles whose object path does not start with "Transient." are treated as non-native
        // fonts and give null.
        if (font is not UEResourceRef r || r.ObjectPath?.StartsWith("Transient.", StringComparison.Ordinal) != true)
        {
            return null;
        }
        lock (_byName)
        {
            return _byName.TryGetValue(r.Name, out var f) ? f : null;
        }
    }

    /// <summary>Page publish paths of a native font by name (LoadPageOf) — one per pooled height.</summary>
    public static string[]? PagePaths(string name)
    {
        lock (_byName)
        {
            // A null name is looked up as an empty string and so finds nothing; a font always has
            // exactly one page.
            return _byName.TryGetValue(name ?? "", out var f) ? new[] { f.PagePath } : null;
        }
    }
}
