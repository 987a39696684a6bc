// Reads the texture properties the display helpers consume: USize/VSize, DrawScale and the six
// flags bInvisible, bMasked, bTransparent, bModulate, bTwoSided and bUnlit, which TryGet folds
// into a poly-flags word.
namespace ZALMERA.UEScript;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UELib;
using UELib.Core;
using UELib.Engine;

/// <summary>Finds texture exports across the packages a UE1 runtime reads and snapshots their properties.
/// Packages and lookups are cached on first use.</summary>
public sealed class UETextureMetrics
{
    private readonly string _root;
    private List<string> _packages;
    /// <summary>
    /// Holds every package opened, including a null for one that failed, so a broken file is tried
    /// and listed in SkippedPackages only once.
    /// </summary>
    private readonly Dictionary<string, UELib.UnrealPackage> _open = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed case-insensitively; it also stores null for paths that were not found, so repeated
    /// misses skip the scan.
    /// </summary>
    private readonly Dictionary<string, Row> _byPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each listed file failed to open.</summary>
    public readonly List<string> SkippedPackages = [];

    public UETextureMetrics(string installRoot) => _root = installRoot ?? throw new ArgumentNullException(nameof(installRoot));

    /// <summary>
    /// Built once on first read: duplicate paths removed, then sorted ordinally by file name, which
    /// fixes the order All and FindUncached search in.
    /// </summary>
    public IReadOnlyList<string> Packages => _packages ??= [.. UEInstallPath.PackageFiles(_root, "Textures", "System", "Maps")
                                                                            .Distinct()
                                                                            .OrderBy(Path.GetFileName, StringComparer.Ordinal)];

    private UELib.UnrealPackage Open(string pkgPath)
    {
        if (_open.TryGetValue(pkgPath, out var pkg))
            return pkg;
        try
        {
            pkg = UELib.UnrealLoader.LoadPackage(pkgPath, FileAccess.Read);
            pkg.InitializePackage(UELib.UnrealPackage.InitFlags.All);
        }
        catch (Exception ex)
        { SkippedPackages.Add(Path.GetFileName(pkgPath) + ": " + ex.Message); pkg = null; }
        return _open[pkgPath] = pkg;
    }

    /// <summary>
    /// A class name ending in "Texture", such as "Texture" or "ScriptedTexture", counts; an export
    /// without a class name is treated as "Class" and skipped.
    /// </summary>
    private static bool IsTexture(UELib.UExportTableItem exp) => (exp.ClassName?.ToString() ?? "Class")
                                                                                        .EndsWith("Texture", StringComparison.Ordinal);

    /// <summary>One row per distinct texture object, in package order. Deduplicated by full path only.</summary>
    public IEnumerable<Row> All()
    {
        // Deduplication is ordinal here though Find is case-insensitive, so paths differing only
        // in case yield separate rows.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in Packages)
        {
            var pkg = Open(file);
            if (pkg == null)
                continue;
            var pkgName = Path.GetFileNameWithoutExtension(file);
            foreach (var exp in pkg.Exports)
            {
                if (!IsTexture(exp))
                    continue;
                var path = UETextureSource.FullPathOf(pkgName, exp);
                if (seen.Add(path))
                    yield return RowOf(path, exp);
            }
        }
    }

    /// <summary>
    /// Null or empty paths return null without being cached; any other lookup, hit or miss, is
    /// cached on its first call.
    /// </summary>
    public Row Find(string uePath) => string.IsNullOrEmpty(uePath) ? null : _byPath.TryGetValue(uePath, out var r) ? r : _byPath[uePath] = FindUncached(uePath);

    private Row FindUncached(string uePath)
    {
        // The part before the first dot names the package.
        var dot = uePath.IndexOf('.');
        // "Engine.DefaultTexture" searches package files named Engine; a path without a dot, or
        // starting with one, is taken whole as the package name.
        var pkgName = dot > 0 ? uePath[..dot] : uePath;
        foreach (var file in Packages)
        {
            // Several files can share this base name, such as one per folder or extension, so each
            // is searched and the first export with the same full path wins.
            if (!string.Equals(Path.GetFileNameWithoutExtension(file), pkgName, StringComparison.OrdinalIgnoreCase))
                continue;
            var pkg = Open(file);
            if (pkg == null)
                continue;
            var pn = Path.GetFileNameWithoutExtension(file);
            foreach (var exp in pkg.Exports)
            {
                if (!IsTexture(exp))
                    continue;
                var path = UETextureSource.FullPathOf(pn, exp);
                if (string.Equals(path, uePath, StringComparison.OrdinalIgnoreCase))
                    return RowOf(path, exp);
            }
        }
        return null;
    }

    private static Row RowOf(string path, UELib.UExportTableItem exp)
    {
        // Every slot starts as "-", so a property the object never sets prints as "-" in Format
        // and takes ParseF's fallback in TryGet.
        var row = new Row { Path = path, Class = exp.ClassName?.ToString() ?? "Class", Values = new string[Wanted.Length] };
        Array.Fill(row.Values, "-");
        try
        {
            var obj = exp.Object;
            if (obj == null)
                return row;
            obj.BeginDeserializing();
            if (obj.Properties != null)
                foreach (UELib.Core.UDefaultProperty p in obj.Properties)
                {
                    var name = p?.Name.ToString();
                    // Only properties named in Wanted are kept, at the same index; a later
                    // property with the same name overwrites an earlier one.
                    var i = name == null ? -1 : Array.IndexOf(Wanted, name);
                    if (i < 0)
                        continue;
                    // Decoding a single value can throw; that value is marked instead of failing the row.
                    string value;
                    try { value = p.Value; }
                    catch { value = "<decode-error>"; }
                    row.Values[i] = value;
                }
        }
        catch (Exception ex)
        {
            // A failure while loading the object puts the exception type into the USize slot and
            // into Error, keeping the values already read.
            row.Values[0] = "<error:" + ex.GetType().Name + ">";
            row.Error = ex.GetType().Name;
        }
        return row;
    }

    public static string Format(Row r)
    {
        // One tab-separated line: path, class, then the nine values in Wanted order.
        var sb = new StringBuilder(r.Path).Append('\t').Append(r.Class);
        foreach (var v in r.Values)
            sb.Append('\t').Append(v);
        return sb.ToString();
    }

    /// <summary>The GetUSize/GetVSize/GetPolyFlags answers for one texture. Each flag that reads "true"
    /// contributes its bit to <paramref name="texPolyFlags"/>; a missing DrawScale counts as 1.</summary>
    public bool TryGet(string uePath, out float uSize, out float vSize, out float drawScale, out int texPolyFlags)
    {
        // Outputs are zeroed first, so a path that is not found returns false with all of them
        // zero.
        uSize = vSize = drawScale = 0f;
        texPolyFlags = 0;
        var r = Find(uePath);
        if (r == null)
            return false;
        uSize = ParseF(r.Values[0], 0f);
        vSize = ParseF(r.Values[1], 0f);
        drawScale = ParseF(r.Values[2], 1f);
        // FlagBits[i] pairs with Wanted[3 + i]; with only bMasked and bUnlit reading exactly
        // "true", the word is 2 | 4194304 = 4194306.
        for (int i = 0; i < FlagBits.Length; i++)
            if (r.Values[3 + i] == "true")
                texPolyFlags |= FlagBits[i];
        // False is also returned when a size is not positive or DrawScale is zero, but the parsed
        // values are still written out.
        return uSize > 0f && vSize > 0f && drawScale != 0f;
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "0.5" reads the same everywhere; "-" or any
    /// unparsable text gives the fallback.
    /// </summary>
    private static float ParseF(string s, float fallback)
        => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Order matters: TryGet reads sizes and scale from indexes 0 to 2 and flags from 3 on.
    /// </summary>
    public static readonly string[] Wanted = ["USize", "VSize", "DrawScale",
                                              "bInvisible", "bMasked", "bTransparent", "bModulate", "bTwoSided", "bUnlit"];
    private static readonly int[] FlagBits = [ 1, 2, 4, 64, 256, 4194304 ];

    public sealed class Row
    {
        public string Path, Class;
        public string[] Values;
        public string Error;
    }
}
