using System.Reflection;

namespace ZALMERA.UEScript;

/// Optional check of the frame caches. With `ZALMERA_FRAME_CACHE_VERIFY=1` callers recompute a cached
/// value on each hit and report whether it differs from what was served; hits, misses and
/// mismatches are counted per cache, and the first 20 mismatches are kept for the report.
public static class FrameCacheVerify
{
    /// <summary>
    /// Read once, when the class is first used; only the exact string "1" enables it.
    /// </summary>
    public static readonly bool Enabled =
        Environment.GetEnvironmentVariable("ZALMERA_FRAME_CACHE_VERIFY") == "1";

    static readonly object _gate = new();
    static readonly Dictionary<string, (long Hits, long Bad, long Misses)> _byCache = new();
    static readonly List<string> _first = new();

    public static void Hit(string cache, string? mismatch)
    {
        lock (_gate)
        {
            // A cache seen for the first time starts from zero counts.
            _byCache.TryGetValue(cache, out var c);
            c.Hits++;
            if (mismatch != null)
            {
                c.Bad++;
                // Bad counts every mismatch; only the text of the first 20 is kept.
                if (_first.Count < 20) _first.Add($"{cache}: {mismatch}");
            }
            // The tuple is a copy, so it must be stored back for the counts to stick.
            _byCache[cache] = c;
        }
    }

    public static void Miss(string cache)
    {
        lock (_gate)
        {
            _byCache.TryGetValue(cache, out var c);
            c.Misses++;
            _byCache[cache] = c;
        }
    }

    public static long Mismatches
    {
        get { lock (_gate) { long n = 0; foreach (var c in _byCache.Values) n += c.Bad; return n; } }
    }

    /// One line with the total mismatch count and per-cache counters, followed by the first
    /// recorded mismatches.
    public static string Report()
    {
        lock (_gate)
        {
            var sb = new System.Text.StringBuilder();
            long bad = 0;
            foreach (var c in _byCache.Values) bad += c.Bad;
            sb.Append("frame_cache_verify mismatches=").Append(bad);
            // Caches appear in dictionary enumeration order.
            foreach (var kv in _byCache)
                sb.Append(' ').Append(kv.Key)
                  .Append(" hits=").Append(kv.Value.Hits)
                  .Append(" misses=").Append(kv.Value.Misses)
                  .Append(" bad=").Append(kv.Value.Bad);
            foreach (var f in _first) sb.Append("\n  stale ").Append(f);
            return sb.ToString();
        }
    }

    /// Float fields compare by bit pattern, lists element by element and structs field by field.
    /// Returns null when equal.
    public static string? Diff(object? fresh, object? served, string label)
    {
        // The label is prefixed to the path of the first difference found.
        return DiffAt(fresh, served, "", 0) is { } d ? label + d : null;
    }

    static string? DiffAt(object? a, object? b, string path, int depth)
    {
        // Two nulls are equal; a single null is a difference.
        if (a is null || b is null) return a is null && b is null ? null : $"{path}: {a ?? "null"} vs {b ?? "null"}";
        var ta = a.GetType();
        // Different runtime types always differ, so a boxed float never matches a boxed double.
        if (ta != b.GetType()) return $"{path}: type {ta.Name} vs {b.GetType().Name}";

        // Comparing bits makes a NaN equal to the same NaN, while 0.0 and -0.0 differ.
        if (a is float fa) return BitConverter.SingleToInt32Bits(fa) == BitConverter.SingleToInt32Bits((float)b)
            ? null : $"{path}: {fa:R} vs {(float)b:R}";
        if (a is double da) return BitConverter.DoubleToInt64Bits(da) == BitConverter.DoubleToInt64Bits((double)b)
            ? null : $"{path}: {da:R} vs {(double)b:R}";
        if (ta.IsPrimitive || ta.IsEnum || a is string)
            return a.Equals(b) ? null : $"{path}: {a} vs {b}";

        // Only lists and structs nest. Going deeper than 8 levels throws rather than reporting a
        // difference.
        if (depth > 8) throw new InvalidOperationException("FrameCacheVerify.Diff: nesting too deep at " + path);

        if (a is System.Collections.IList la && b is System.Collections.IList lb)
        {
            if (la.Count != lb.Count) return $"{path}: count {la.Count} vs {lb.Count}";
            for (int i = 0; i < la.Count; i++)
                if (DiffAt(la[i], lb[i], $"{path}[{i}]", depth + 1) is { } d) return d;
            return null;
        }
        // Other reference types are compared by identity.
        if (!ta.IsValueType) return ReferenceEquals(a, b) ? null : path + ": other " + ta.Name + " instance";

        // Private fields are compared too, properties are not, and the first differing field is
        // the one reported.
        foreach (var f in ta.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            if (DiffAt(f.GetValue(a), f.GetValue(b), path + "." + f.Name, depth + 1) is { } d) return d;
        return null;
    }
}
