/*
 * Decides whether a newer release exists in a JSON array of release objects. Pick takes the first
 * usable entry, and Older orders versions parsed by ParseVersion in semantic-version style.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace HPEngine.Launcher;

public sealed record Release(string Version, string Page, string? Archive = null, string? Sig = null);

public static class Updates
{
    /// <summary>
    /// True when a comes before b. Core numbers compare in order, with missing parts as 0, so 1.2
    /// equals 1.2.0. A prerelease is older than its plain version. Tags compare part by part:
    /// numbers numerically, numbers before text, text ordinally, and a shorter prefix first. So
    /// 1.0.0-rc.2 is older than 1.0.0-rc.10.
    /// </summary>
    public static bool Older(string a, string b)
    {
        var (x, px) = ParseVersion(a); var (y, py) = ParseVersion(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var xv = i < x.Length ? x[i] : 0; var yv = i < y.Length ? y[i] : 0;
            if (xv != yv) return xv < yv;
        }
        if (px.Length == 0 || py.Length == 0) return px.Length != 0 && py.Length == 0;
        for (var i = 0; i < Math.Min(px.Length, py.Length); i++) if (px[i] != py[i])
        {
            var xn = int.TryParse(px[i], out var mm); var yn = int.TryParse(py[i], out var nn);
            return (xn, yn) switch { (true, true) => mm < nn, (true, false) => true, (false, true) => false, _ => string.CompareOrdinal(px[i], py[i]) < 0 };
        }
        return px.Length < py.Length;
    }

    /// <summary>The release file for this build, drafts never, prereleases only for prerelease builds.</summary>
    public static Release? Pick(string json, string current, string? archiveName = null)
    {
        using var doc = JsonDocument.Parse(json);
        // Array order matters: the first non-draft, allowed entry with tag_name and html_url
        // decides, and null comes back if it is not newer.
        foreach (var rel in doc.RootElement.EnumerateArray())
        {
            bool Flag(string n) => rel.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
            // Returns the download URL of the asset with exactly this name, or null. The signature
            // is looked up as the name plus ".sig".
            string? Asset(string? name) => name == null || !rel.TryGetProperty("assets", out var a) || a.ValueKind != JsonValueKind.Array ? null
                : a.EnumerateArray().Where(b => b.TryGetProperty("name", out var n) && n.GetString() == name)
                    .Select(b => b.TryGetProperty("browser_download_url", out var u) ? u.GetString() : null).FirstOrDefault();
            if (Flag("draft")) continue;
            // Prereleases are considered only when the current version has a '-'.
            if (Flag("prerelease") && !current.Contains('-')) continue;
            if (rel.TryGetProperty("tag_name", out var tag) && rel.TryGetProperty("html_url", out var page))
            {
                // "v1.4.0" becomes "1.4.0".
                var v = tag.GetString()!.TrimStart('v');
                return Older(current, v) ? new Release(v, page.GetString()!, Asset(archiveName), Asset(archiveName == null ? null : archiveName + ".sig")) : null;
            }
        }
        return null;
    }

    internal static (int[] Core, string[] Pre) ParseVersion(string v)
    {
        // "1.2.x-beta.3+abc" drops "+abc", then gives core [1,2,0] (a non-number counts as 0) and
        // prerelease ["beta","3"].
        var p = v.IndexOf('+');
        if (p >= 0) v = v[..p];
        var d = v.IndexOf('-');
        var pre = d >= 0 ? v[(d + 1)..].Split('.') : Array.Empty<string>();
        return ((d < 0 ? v : v[..d]).Split('.', StringSplitOptions.RemoveEmptyEntries).Select(s => int.TryParse(s, out var n) ? n : 0).ToArray(), pre);
    }
}
