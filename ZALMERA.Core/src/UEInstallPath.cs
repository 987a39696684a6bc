/*
 * Finds install files when the on-disk name casing differs from the requested path, and picks
 * shipped packages the way the engine does. Entry walks up to the nearest path that exists
 * exactly, then rebuilds each lower level from its parent's listing; File and Dir then check the
 * kind. Resolve tries each PackagePaths template in order, localized variant first, and reports
 * which template won. PackageFiles applies the same order over listings that are built lazily and
 * shared, so each package identity is listed only once.
 */
namespace ZALMERA.UEScript;

public static class UEInstallPath
{
    /// <summary>Resolve a real path tolerating name-case drift: when the exact path does not exist, each level
    /// is resolved against the parent listing's actual spelling, case-insensitively.</summary>
    public static string? File(string path) { var e = Entry(path); return e is not null && System.IO.File.Exists(e) ? e : null; }
    public static string? Dir(string path) { var e = Entry(path); return e is not null && Directory.Exists(e) ? e : null; }
    private static string? Entry(string path)
    {
        // An exact hit returns unchanged. Otherwise the parent is resolved recursively and the
        // first entry in its listing whose name matches case-insensitively wins.
        if (System.IO.File.Exists(path) || Directory.Exists(path)) return path;
        var dir = System.IO.Path.GetDirectoryName(path); var leaf = System.IO.Path.GetFileName(path);
        // Recursion ends with null at a root or at a path with a trailing separator, where the
        // parent or the leaf is empty.
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(leaf)) return null;
        dir = Entry(dir);
        if (dir is null || !Directory.Exists(dir)) return null;
        foreach (var e in Directory.EnumerateFileSystemEntries(dir))
            if (string.Equals(System.IO.Path.GetFileName(e), leaf, StringComparison.OrdinalIgnoreCase)) return e;
        return null;
    }

    /// <summary>Shipped package files by the engine's resolution: a localized variant replaces its English file.</summary>
    public static string? PackageFile(string root, string name) => Resolve(root, name, out _);
    /// <summary>
    /// A name found both as System/X.u and Maps/X.unr counts as a script package only, because
    /// template 0 is tried first.
    /// </summary>
    public static string? ScriptPackageFile(string root, string name) => Resolve(root, name, out int i) is { } p && i == 0 ? p : null;
    public static string? MapPackageFile(string root, string name) => Resolve(root, name, out int i) is { } p && i == 1 ? p : null;
    public static readonly string[] PackagePaths = { "System/{0}.u", "Maps/{0}.unr", "Textures/{0}.utx", "Sounds/{0}.uax", "Music/{0}.umx", "save/{0}.usa" };
    private sealed class Listing
    {
        public readonly List<string>? Files; // direct file children
        private readonly bool _spelledDir; // root's top segment exists exactly (else a case-insensitive host matched a drifted one)
        private readonly HashSet<string> _exact = new(StringComparer.Ordinal); // exact child names
        private readonly Dictionary<string, string?> _first = new(StringComparer.OrdinalIgnoreCase); // first child per name (null for a directory)
        public Listing(string root, string entry)
        {
            // Every template has a slash, so this takes its top segment, for example "System" from
            // "System/{0}.u".
            var top = System.IO.Path.Combine(root, entry[..entry.IndexOf('/')]);
            var dir = Dir(top);
            if (dir is null) return;
            // This is true only when Dir returned the path unchanged, meaning the directory exists
            // with exactly this spelling.
            _spelledDir = dir == top;
            Files = [];
            foreach (var e in Directory.EnumerateFileSystemEntries(dir))
            {
                var n = System.IO.Path.GetFileName(e); var isFile = System.IO.File.Exists(e);
                if (isFile) { Files.Add(e); _exact.Add(n); }
                // TryAdd keeps the first entry per case-insensitive name, so an earlier directory
                // (null) can hide a later file with the same name.
                _first.TryAdd(n, isFile ? e : null);
            }
        }
        public string? Find(string root, string relative)
        {
            if (Files is null) return null; // no directory: nothing shipped here
            var leaf = System.IO.Path.GetFileName(relative);
            if (!_first.TryGetValue(leaf, out var first)) return null;
            var genuine = System.IO.Path.Combine(root, relative);
            // Prefers the requested spelling when it is known to exist; otherwise falls back to
            // the first case-insensitive match, which is null when that match is a directory.
            return (_spelledDir && _exact.Contains(leaf)) || System.IO.File.Exists(genuine) ? genuine : first;
        }
    }
    /// <summary>
    /// "int" means no localization, so localized lookups are skipped.
    /// </summary>
    private static string? Language => string.Equals(UELocalization.Language, "int", StringComparison.OrdinalIgnoreCase) ? null : UELocalization.Language;
    /// <summary>
    /// For example, "Maps/Foo.unr" with language "det" becomes "Maps/Foo.det_unr".
    /// </summary>
    private static string Localized(string file, string lang) => System.IO.Path.ChangeExtension(file, $"{lang}_{System.IO.Path.GetExtension(file)[1..]}");
    private static string? Resolve(string root, string name, out int index)
    {
        var lang = Language;
        for (index = 0; index < PackagePaths.Length; index++)
        {
            var rel = string.Format(PackagePaths[index], name);
            // Within one template the localized file shadows the English one, but an earlier
            // template's English file still beats a later template's localized one.
            if (lang is not null && File(System.IO.Path.Combine(root, Localized(rel, lang))) is { } loc) return loc;
            if (File(System.IO.Path.Combine(root, rel)) is { } file) return file;
        }
        index = -1; return null;
    }
    /// <summary>Every shipped package across the given root-level directories, each identity once, with the
    /// engine's localization applied per file: the English a localized package shadows contributes nothing,
    /// its localized variants join.</summary>
    public static List<string> PackageFiles(string root, params string[] dirs)
    {
        var language = Language;
        var listings = new Listing?[PackagePaths.Length]; // one listing per path, built lazily
        Listing At(int i) => listings[i] ??= new Listing(root, PackagePaths[i]);
        var files = new List<string>();
        foreach (var dir in dirs)
            for (int ti = 0; ti < PackagePaths.Length; ti++)
            {
                // Only templates under the requested top directory are scanned; "System" matches
                // "System/{0}.u".
                if (!PackagePaths[ti].StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase)) continue;
                if (At(ti).Files is not { } files0) continue;
                var ext = System.IO.Path.GetExtension(PackagePaths[ti]);
                var locExt = language is null ? null : "." + language + "_" + ext[1..];
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var winners = new List<string>();
                foreach (var f in files0)
                {
                    var x = System.IO.Path.GetExtension(f);
                    // Keeps only files with the template's extension or its localized form, for
                    // example ".u" or ".det_u".
                    if (!x.Equals(ext, StringComparison.OrdinalIgnoreCase) && !x.Equals(locExt, StringComparison.OrdinalIgnoreCase)) continue;
                    var id = System.IO.Path.GetFileNameWithoutExtension(f);
                    // Foo.u and Foo.det_u both give the identity Foo, so only the first one seen
                    // is resolved.
                    if (!ids.Add(id)) continue;
                    for (int i = 0; i < PackagePaths.Length; i++)
                    {
                        var rel = string.Format(PackagePaths[i], id);
                        // The identity is resolved again across all templates in engine order. It
                        // is emitted only when the winner lies in template ti, so a name that is
                        // also shipped under an earlier template is dropped here.
                        var pick = (language is null ? null : At(i).Find(root, Localized(rel, language))) ?? At(i).Find(root, rel);
                        if (pick is null) continue;
                        if (i == ti) winners.Add(pick); // the first path holding the identity owns it
                        break;
                    }
                }
                // Sorting by file name makes the output independent of directory enumeration
                // order.
                winners.Sort(static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(System.IO.Path.GetFileName(a), System.IO.Path.GetFileName(b)));
                files.AddRange(winners);
            }
        return files;
    }
}
