using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZALMERA.Core;
using UELib;
using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Localization: reads "&lt;Package&gt;.&lt;language&gt;" text files from the
/// system directory and looks up section/key entries, falling back to "int".
/// </summary>
public static class UELocalization
{
    /// <summary>The current language extension; "int" by default.</summary>
    public static string Language { get; private set; } = "int";

    /// <summary>
    /// Words Core's [General] section may define. A translation that differs from these by more
    /// than case makes SetLanguage refuse.
    /// </summary>
    private static readonly string[] GlobalWords = { "None", "True", "False", "Yes", "No" };

    /// <summary>Directory of the localization files; null disables lookups.</summary>
    public static string SystemDir;

    /// <summary>The package holding the game's own localization.</summary>
    public const string AppPackage = "HP";

    /// <summary>Switches the language. Refused once packages are loaded, or when
    /// Core's [General] global words differ by more than case.</summary>
    public static void SetLanguage(string lang)
    {
        // A null language is treated as "". Asking for the current language, in any case, is a
        // no-op even after packages are loaded.
        lang ??= "";
        if (string.Equals(lang, Language, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        UEClassRegistry shared = UEClassRegistry.Shared;
        // The language can only change while no package is loaded.
        if (shared?.Packages is { Count: > 0 })
        {
            throw new NotSupportedException(
                $"UObject::SetLanguage('{lang}') with GLanguage='{Language}' after packages are loaded: " +
                "shipped calls LanguageChange -> LoadLocalized on all objects (Core 0x10164e7e..0x10164ef4) " +
                "— the port does not have this (STOP, §8); the only shipped caller is appInit before StaticInit");
        }
        // Without SystemDir the global words are not checked. A missing Core file or [General]
        // section also passes.
        if (SystemDir != null)
        {
            Dictionary<string, Dictionary<string, string>> core =
                LoadFile("Core." + lang);
            if (core != null && core.TryGetValue("General", out Dictionary<string, string> gen))
            {
                foreach (string word in GlobalWords)
                {
                    if (gen.TryGetValue(word, out string gv) && !string.Equals(gv, word, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new NotSupportedException(
                            $"UObject::SetLanguage('{lang}'): Core.{lang} [General] {word}={gv} — the global word " +
                            $"differs from '{word}' by more than case; the port keeps it as a literal, and whether " +
                            "shipped appInit (GIsStarted) localizes it is not established (STOP, §8)");
                    }
                }
            }
        }
        // Reached only when every check passed; a throw leaves Language unchanged.
        Language = lang;
    }

    /// <summary>Looks up section.key in the package's file for the current
    /// language, then "int". Values are capped at 1023 characters; a missing
    /// optional entry is empty, any other missing entry is logged and returned
    /// as a marker string.</summary>
    public static string Localize(string section, string key, string package, bool optional = false)
    {
        section ??= "";
        key ??= "";
        package ??= "";
        // With lookups disabled, the key itself is returned as the text.
        if (SystemDir == null)
        {
            return key;
        }
        string language = Language;
        // At most two passes: the current language, then "int". If the current language already is
        // "int" in any case, only one file is read.
        while (true)
        {
            if (LoadFile(package + "." + language) is { } f && f.TryGetValue(section, out Dictionary<string, string> st)
                && st.TryGetValue(key, out string v))
            {
                // Example: a 1500-character value comes back as its first 1023 characters.
                return v.Length > 1023 ? v[..1023] : v;
            }
            if (string.Equals(language, "int", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            language = "int";
        }
        // By here language is always "int" (in whatever case Language used), so the warning and
        // marker name the fallback, not the requested language.
        if (optional)
        {
            return "";
        }
        UETrace.Warn($"Localization: no entry {package}.{section}.{key} ({language})");
        return $"<?{language}?{package}.{section}.{key}?>";
    }

    /// <summary>The window title: "Product" from the game package's [General] section.</summary>
    public static string ViewportCaption() => Localize("General", "Product", AppPackage);

    // File name -> section -> key -> value; a missing file is cached as null.
    private static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _files
        = new(UEPropNameComparer.Instance);

    /// <summary>
    /// Missing files are cached as null too, so each name is looked up on disk at most once. A file
    /// created after the first lookup is never seen.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> LoadFile(string name)
    {
        if (_files.TryGetValue(name, out Dictionary<string, Dictionary<string, string>> cached))
        {
            return cached;
        }
        Dictionary<string, Dictionary<string, string>> parsed = null;
        string path = UEInstallPath.File(Path.Combine(SystemDir, name));
        if (path != null)
        {
            parsed = ParseIni(LoadFileToString(path));
        }
        _files[name] = parsed;
        return parsed;
    }

    internal static string LoadFileToString(string path)
    {
        return DecodeFileBytes(System.IO.File.ReadAllBytes(path));
    }

    // UTF-16 (either byte order) when an even-sized file starts with a BOM, else Latin-1.
    internal static string DecodeFileBytes(byte[] b)
    {
        int n = b.Length;
        // An odd-length file with a BOM falls through to Latin-1, BOM bytes included. Example: 10
        // bytes starting FF FE decode to 4 characters, the BOM dropped.
        if (n > 1 && (n & 1) == 0 && ((b[0] == 0xFF && b[1] == 0xFE) || (b[0] == 0xFE && b[1] == 0xFF)))
        {
            bool le = b[0] == 0xFF;
            char[] c = new char[(n - 2) / 2];
            for (int i = 0; i < c.Length; i++)
            {
                // Big-endian takes the first byte of each pair as the high byte. Every byte pair
                // becomes one char as it stands.
                c[i] = (char)(le ? b[2 * i + 2] | (b[2 * i + 3] << 8) : (b[2 * i + 2] << 8) | b[2 * i + 3]);
            }
            return new string(c);
        }
        return System.Text.Encoding.Latin1.GetString(b);
    }

    /// <summary>Parses the text into section -> key -> value; a later key in a
    /// section replaces an earlier one.</summary>
    internal static Dictionary<string, Dictionary<string, string>> ParseIni(string text)
    {
        Dictionary<string, Dictionary<string, string>> result = new(UEPropNameComparer.Instance);
        // Section names arrive unique from ParseIniPairs, so each section is created once. Within
        // it a later duplicate key overwrites, so the last value in the file wins.
        foreach ((string name, List<KeyValuePair<string, string>> entries) in ParseIniPairs(text))
        {
            Dictionary<string, string> section = result[name] = new(UEPropNameComparer.Instance);
            foreach (KeyValuePair<string, string> kv in entries)
            {
                section[kv.Key] = kv.Value;
            }
        }
        return result;
    }

    /// <summary>Sections in file order with their entries in source order: a
    /// re-opened section appends to its first occurrence, lines before any
    /// section and lines without '=' are skipped, and '=' splits at its first
    /// occurrence.</summary>
    internal static List<(string Name, List<KeyValuePair<string, string>> Entries)> ParseIniPairs(string text)
    {
        List<(string, List<KeyValuePair<string, string>>)> result = new();
        Dictionary<string, List<KeyValuePair<string, string>>> byName = new(UEPropNameComparer.Instance);
        List<KeyValuePair<string, string>> cur = null;
        int pos = 0;
        for (; pos < text.Length;)
        {
            // Runs of CR and LF are skipped together, so blank lines and CRLF endings yield no
            // entries. An empty raw only occurs at the end of the text.
            while (pos < text.Length && (text[pos] == '\r' || text[pos] == '\n'))
            {
                pos++;
            }
            int b = pos;
            while (pos < text.Length && text[pos] != '\r' && text[pos] != '\n')
            {
                pos++;
            }
            string raw = text[b..pos];
            if (raw.Length == 0)
            {
                continue;
            }
            // A header must fill the whole line, with no leading spaces or trailing text. "[]"
            // opens the section named "".
            if (raw[0] == '[' && raw[^1] == ']')
            {
                string name = raw.Length >= 2 ? raw[1..^1] : "";
                if (!byName.TryGetValue(name, out cur))
                {
                    byName[name] = cur = new List<KeyValuePair<string, string>>();
                    result.Add((name, cur));
                }
            }
            else if (cur != null)
            {
                // Key and value are not trimmed: "Key = Value" stores key "Key " and value "
                // Value". A line starting with ';' is not skipped, so ";a=b" stores key ";a".
                int eq = raw.IndexOf('=');
                if (eq >= 0)
                {
                    // Surrounding double quotes are stripped; a lone '"' becomes empty.
                    string val = raw[(eq + 1)..];
                    if (val.Length > 0 && val[0] == '"' && val[^1] == '"')
                    {
                        val = val.Length >= 2 ? val[1..^1] : "";
                    }
                    // Duplicate keys are all kept in order; ParseIni then keeps the last.
                    cur.Add(new KeyValuePair<string, string>(raw[..eq], val));
                }
            }
        }
        return result;
    }
}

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
        int numTables = U16(4);
        Dictionary<string, int> t = new();
        for (int i = 0; i < numTables; i++)
        {
            // Table records follow the 12-byte offset table, 16 bytes each, with the table offset
            // at +8. A repeated tag replaces the earlier record.
            int o = 12 + 16 * i;
            t[System.Text.Encoding.ASCII.GetString(ttf, o, 4)] = (int)U32(o + 8);
        }
        int Need(string tag) => t.TryGetValue(tag, out int v) ? v : throw new InvalidDataException("TrueType: no '" + tag + "' table");
        int head = Need("head");
        // head: unitsPerEm at +18, indexToLocFormat at +50, where 1 means 32-bit loca offsets.
        UnitsPerEm = U16(head + 18);
        _longLoca = S16(head + 50) == 1;
        // hhea numberOfHMetrics at +34. OS/2 usWinAscent and usWinDescent are at +74 and +76.
        _numHMetrics = U16(Need("hhea") + 34);
        int os2 = Need("OS/2");
        WinAscent = U16(os2 + 74);
        WinDescent = U16(os2 + 76);
        _glyf = Need("glyf");
        _loca = Need("loca");
        _hmtx = Need("hmtx");
        int cmap = Need("cmap");
        _cmap4 = -1;
        for (int i = 0, n = U16(cmap + 2); i < n; i++)
        {
            int r = cmap + 4 + 8 * i;
            // Only platform 3, encoding 1 with a format 4 subtable is accepted. The subtable
            // offset is relative to the cmap table start.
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
        // This is segCountX2: entries in each array are 2 bytes apart, hence the step of 2.
        // startCode follows endCode after a 2-byte pad.
        int segs = U16(_cmap4 + 6);
        int endP = _cmap4 + 14, startP = endP + segs + 2, deltaP = startP + segs, rangeP = deltaP + segs;
        for (int s = 0; s < segs; s += 2)
        {
            // endCode values ascend, so the first segment whose end is >= c is the only one that
            // can hold it. If c is below that segment's start, c is unmapped.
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
                // idDelta arithmetic wraps modulo 65536. Example: c = 0x41 with idDelta 0xFFE3
                // gives glyph 0x24.
                return (c + U16(deltaP + s)) & 0xFFFF;
            }
            // idRangeOffset counts from its own slot, so the glyph id lies ro bytes past rangeP +
            // s, plus two bytes per code after start. A zero there stays glyph 0.
            int gi = U16(rangeP + s + ro + 2 * (c - U16(startP + s)));
            return gi == 0 ? 0 : (gi + U16(deltaP + s)) & 0xFFFF;
        }
        return 0;
    }

    /// <summary>
    /// Glyphs past numberOfHMetrics share the last advance width. Example: with 100 metrics, glyph
    /// 250 reads entry 99.
    /// </summary>
    public int Advance(int g) => U16(_hmtx + 4 * Math.Min(g, _numHMetrics - 1));

    /// <summary>Glyph outline as contours of (x,y,onCurve) in font units (y up).</summary>
    public List<List<(double X, double Y, bool OnCurve)>> Outline(int g)
    {
        List<List<(double, double, bool)>> contours = new();
        AddOutline(g, 1, 0, 0, 1, 0, 0, contours, 0);
        return contours;
    }

    private void AddOutline(int g, double a, double b, double c, double d, double dx, double dy,
                            List<List<(double, double, bool)>> into, int depth)
    {
        // Bounds composite recursion; a glyph that includes itself would otherwise recurse without
        // end.
        if (depth > 8)
        {
            throw new InvalidDataException("TrueType: composite glyph nesting too deep");
        }
        // Short loca stores offset / 2. Entry g + 1 gives the end, so loca holds one entry more
        // than there are glyphs.
        int start = _longLoca ? (int)U32(_loca + 4 * g) : 2 * U16(_loca + 2 * g);
        int end = _longLoca ? (int)U32(_loca + 4 * g + 4) : 2 * U16(_loca + 2 * g + 2);
        // Empty glyphs, such as a space, have equal offsets and add no contours.
        if (end <= start)
        {
            return;
        }
        int p = _glyf + start;
        // A negative numberOfContours marks a composite. Its components follow the 10-byte glyph
        // header.
        int nc = S16(p);
        if (nc < 0)
        {
            int r = p + 10;
            int flags;
            do
            {
                // Flag 32 means another component follows; at least one component is always read.
                flags = U16(r);
                int gi = U16(r + 2);
                r += 4;
                double ox, oy;
                // Flag 1: the arguments are 16-bit, otherwise signed bytes.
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
                // With flag 2 clear, the arguments are point indices to match, not x/y offsets.
                if ((flags & 2) == 0)
                {
                    throw new NotSupportedException("TrueType: composite point matching not supported");
                }
                double xx = 1, xy = 0, yx = 0, yy = 1;
                // Flags 8, 0x40 and 0x80 give one scale, separate x and y scales, or a 2x2 matrix.
                // Each is F2Dot14, so 16384 is 1.0.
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
                // Composes the component's matrix and offset with the parent's, so nested
                // components land in the outer glyph's coordinates.
                AddOutline(gi, a * xx + c * xy, b * xx + d * xy, a * yx + c * yy,
                           b * yx + d * yy, a * ox + c * oy + dx, b * ox + d * oy + dy, into, depth + 1);
            }
            while ((flags & 32) != 0);
            return;
        }
        // The point count is the last endPtsOfContours entry + 1. The instruction bytes after
        // their length word are skipped.
        int np = U16(p + 10 + 2 * (nc - 1)) + 1;
        int pos = p + 10 + 2 * nc;
        int insz = 2 + U16(pos);
        int fp = pos + insz;
        byte[] f = new byte[np];
        for (int i = 0; i < np;)
        {
            byte fl = _b[fp++];
            f[i++] = fl;
            // Flag 8: the next byte repeats this flag that many more times.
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
            // Flag 2 means one unsigned byte, with flag 16 set meaning positive. Otherwise flag 16
            // set means x is unchanged and clear means a signed 16-bit delta. Coordinates are
            // deltas summed from 0.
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
            // Same scheme for y, using flags 4 and 32.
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
        int from = 0;
        for (int ci = 0; ci < nc; ci++)
        {
            int end1 = U16(p + 10 + 2 * ci);
            List<(double, double, bool)> pts = new();
            for (int i = from; i <= end1; i++)
            {
                // Flag 1 marks an on-curve point. Each point is mapped by the composed transform,
                // which is the identity at the top level.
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
