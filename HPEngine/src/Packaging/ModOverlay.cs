using System.Runtime.InteropServices;


namespace HPEngine.Packaging;

/// <summary>
/// Puts the enabled mods on top of the game data.
///
/// A mod is a folder under Mods/ holding the same directories as the game
/// folder: <c>Maps/</c>, <c>Textures/</c>, <c>System/</c>... The root of the
/// folder can carry loose files too, and those are routed by extension through
/// the <c>Paths=</c> entries of the game's <c>Default.ini</c>; what matches
/// none of them is reported as ignored.
///
/// The overlay is assembled as links under the data directory
/// (<c>modroot/</c>): the game files first, then each enabled mod over them,
/// in the listed order, the last one on top. The game's files are untouched,
/// and the overlay is rebuilt from scratch on every run.
/// </summary>
public static class ModOverlay
{
    public const int ExitCode = 5;

    /// <summary>The directory under the game folder the mods live in.</summary>
    public const string ModsDirName = "Mods";

    /// <summary>
    /// Which mods are on, and in what order: one name per <c>Enabled=</c> line
    /// in the <c>[Mods]</c> section, top to bottom. Load order = file order: a
    /// file two mods both have ends up with the last one listed.
    /// </summary>
    public const string ConfigName = "Mods.ini";

    /// <summary>The package directory the overlay is assembled under.</summary>
    public const string WorkDirName = "modroot";

    /// <summary>
    /// The mods to put on, in load order: the names that have an
    /// <c>Enabled=</c> line in the <c>[Mods]</c> section of <c>Mods.ini</c>.
    /// Comments after <c>;</c>, other sections, empty names and repeated names
    /// count as nothing.
    /// </summary>
    public static List<string> Enabled(string dataDir)
    {
        var names = new List<string>();
        string path = Path.Combine(dataDir, ConfigName);
        if (!File.Exists(path))
            return names;

        bool section = false;
        foreach (string raw in File.ReadAllLines(path))
        {
            // Everything from the first ';' on is a comment, so a mod name cannot contain ';'.
            string line = raw.Split(';')[0].Trim();
            if (line.StartsWith('['))
            {
                // Any header closes [Mods], and a later [Mods] header opens it again.
                section = line.Equals("[Mods]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!section)
                continue;
            int eq = line.IndexOf('=');
            // Lines without '=' or with nothing before it are skipped. The key ignores case, so
            // enabled=X counts.
            if (eq <= 0 || !line[..eq].Trim().Equals("Enabled", StringComparison.OrdinalIgnoreCase))
                continue;
            string value = line[(eq + 1)..].Trim();
            // Repeats are compared without case and keep the first spelling and place: Enabled=A,
            // Enabled=B, Enabled=a gives [A, B].
            if (value.Length > 0 && !names.Contains(value, StringComparer.OrdinalIgnoreCase))
                names.Add(value);
        }
        return names;
    }

    /// <summary>
    /// Assembles the overlay under <c>modroot/</c> in the data directory and
    /// returns its path — or the game folder itself when no mod is enabled and
    /// the game has no language files to lay over it. An enabled mod without a
    /// folder, or with no files in it, is an error.
    /// </summary>
    /// <param name="install">The game folder (the install root with <c>System/</c>).</param>
    /// <param name="dataDir">The mod list's directory.</param>
    public static Result Prepare(string install, string dataDir)
    {
        List<string> enabled = Enabled(dataDir);
        List<(string Source, string Rel)> game = GameLanguage.Files(install);
        string work = Path.Combine(dataDir, WorkDirName);
        // Deleted before the early return, so a stale overlay does not outlive a run that has
        // nothing to lay over.
        if (Directory.Exists(work))
            Directory.Delete(work, recursive: true);  // links to a mod that is gone

        if (enabled.Count == 0 && game.Count == 0)
            return new Result(install, enabled, 0, 0, Array.Empty<string>(), Array.Empty<string>());

        var ignored = new List<string>();
        var misplaced = new List<string>();
        // Collect throws on the first broken mod; by then the old overlay is gone and the new one
        // not yet begun.
        var mods = Collect(install, dataDir, enabled, ignored, misplaced);

        // The game's language files are the bottom layer; they count neither as
        // replaced nor as added.
        mods.Insert(0, game);

        var where = new Dictionary<string, string>(StringComparer.Ordinal);  // rel → link target
        Directory.CreateDirectory(work);
        // Only files inside the game folder's top-level directories go in. Loose files at its root
        // are not linked.
        foreach (string f in GameFiles(install))
        {
            string rel = Path.GetRelativePath(install, f);
            string t = Path.Combine(work, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(t)!);
            Link(t, f);
            where[Key(rel)] = t;
        }

        int replaced = 0, added = 0;
        for (int layer = 0; layer < mods.Count; layer++)
            foreach ((string src, string rel) in mods[layer])
            {
                // A key already taken keeps its path, and with it the case it was first spelled
                // in; only the link behind it changes.
                if (where.TryGetValue(Key(rel), out string? old))
                {
                    File.Delete(old);  // the lower layer's link; where stays on the work copy
                    if (layer > 0) replaced++;
                }
                else
                {
                    // DirIn reuses a folder already there in another case: maps/dpf1/x.unr lands
                    // in Maps/DPF1/ when that exists.
                    old = Path.Combine(DirIn(work, Path.GetDirectoryName(rel)!), Path.GetFileName(rel));
                    where[Key(rel)] = old;
                    // Two files of one mod that differ only in case share a key, and the second
                    // one counts as replaced.
                    if (layer > 0) added++;
                }
                // The path is free here, being either new or just deleted, since a link cannot be
                // made over an existing file.
                Link(old, src);
            }
        return new Result(work, enabled, replaced, added, ignored, misplaced);
    }

    /// <summary>
    /// The <c>.unr</c> maps directly in <c>Maps/</c> that an enabled mod
    /// provides and the game folder does not, as names without extension, each
    /// with the mod that brought it (a later mod wins a name). Sorted by map
    /// name.
    /// </summary>
    public static List<(string Mod, string Map)> AddedMaps(string install, string dataDir)
    {
        List<string> enabled = Enabled(dataDir);
        var result = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        if (enabled.Count == 0)
            return result.Values.ToList();

        // No language layer here, so mods[i] is enabled[i]. A mod without folder or files throws
        // just as in Prepare.
        var mods = Collect(install, dataDir, enabled, new List<string>(), new List<string>());
        var inGame = GameFiles(install).Select(f => Key(Path.GetRelativePath(install, f))).ToHashSet();
        for (int layer = 0; layer < mods.Count; layer++)
            foreach ((_, string rel) in mods[layer])
            {
                string key = Key(rel);
                // Keys are lower case and "maps/" is 5 characters, so a '/' from index 5 on means
                // a subdirectory: maps/a.unr passes, maps/x/a.unr does not.
                if (!key.StartsWith("maps/") || !key.EndsWith(".unr") || key.IndexOf('/', 5) >= 0 || inGame.Contains(key))
                    continue;
                // A later layer overwrites the key, so the last mod that has the map is named. The
                // name keeps the mod's spelling.
                result[key] = (enabled[layer], Path.GetFileNameWithoutExtension(rel));
            }
        return result.Values.OrderBy(m => m.Item2, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Every file under the game folder's directories, the mods' and the engine's own folders excepted.</summary>
    private static IEnumerable<string> GameFiles(string install) =>
        Directory.GetDirectories(install)
            .Where(d => !NotGameData.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
            .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories));

    /// <summary>
    /// Each enabled mod's files as <c>(source, package-relative path)</c>, in
    /// load order. <c>ignored</c> collects the loose files that have no route in
    /// the game's directories; <c>misplaced</c> collects the files whose first
    /// path segment is not a game directory.
    /// </summary>
    private static List<List<(string Source, string Rel)>> Collect(string install, string dataDir, List<string> enabled, List<string> ignored, List<string> misplaced)
    {
        var result = new List<List<(string, string)>>();
        string modsDir = Path.Combine(install, ModsDirName);
        // The game folder's top-level directories, the mods' and the engine's own folders excepted.
        var gameDirs = Directory.GetDirectories(install)
            .Select(Path.GetFileName)
            .Where(d => !NotGameData.Contains(d!, StringComparer.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? exts = null;

        foreach (string name in enabled)
        {
            string dir = FindDir(modsDir, name)
                ?? throw new ModOverlayException(
                    $"mod \"{name}\" is enabled in {Path.Combine(dataDir, ConfigName)} " +
                    $"but there is no folder {Path.Combine(install, ModsDirName, name)}");
            // Only files inside the mod's subdirectories; its root is routed below. A leading dot
            // skips only the file itself, not a folder on its path.
            var files = Directory.GetDirectories(dir)
                .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                .Where(f => !Path.GetFileName(f).StartsWith('.'))
                .Select(f => (Source: f, Rel: Path.GetRelativePath(dir, f)))
                .ToList();

            // What is not under a directory the game has is reported.
            misplaced.AddRange(files
                .Where(f => !gameDirs.Contains(f.Rel.Split(Path.DirectorySeparatorChar, StringSplitOptions.None)[0]))
                .Select(f => Path.GetRelativePath(modsDir, f.Source)));

            // The root of the folder: loose files, routed by where the game's
            // own paths would file them.
            foreach (string loose in Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).StartsWith('.')))
            {
                // Default.ini is read only once a mod has loose files, so a game without one fails
                // only then.
                exts ??= ExtDirs(install);
                // GetExtension keeps the dot and the table ignores case, so a.INT goes to System.
                // A file without extension is ignored.
                if (exts.TryGetValue(Path.GetExtension(loose), out string? d))
                    files.Add((loose, Path.Combine(d, Path.GetFileName(loose))));
                else
                    ignored.Add(Path.GetRelativePath(modsDir, loose));
            }

            // A mod folder with no files in it is an error.
            if (files.Count == 0)
                throw new ModOverlayException($"mod \"{name}\": {dir} has no game files");

            // result[i] belongs to enabled[i].
            result.Add(files);
        }
        return result;
    }

    /// <summary>
    /// Where a loose file of each extension belongs: <c>.int</c> files in
    /// <c>System</c>, then the <c>Paths=../Dir/*.ext</c> entries of the
    /// <c>[Core.System]</c> section of the game's <c>Default.ini</c> (in
    /// <c>System/</c> or <c>System/0/</c>), the first entry per extension
    /// winning and the <c>Save</c> directory excepted.
    /// </summary>
    private static Dictionary<string, string> ExtDirs(string install)
    {
        string? system = FindDir(install, "System");
        // System/Default.ini first, then System/0/Default.ini, every name matched without case.
        string? ini = system == null ? null
            : FindFile(system, "Default.ini") ?? (FindDir(system, "0") is { } l ? FindFile(l, "Default.ini") : null);
        if (ini == null)
            throw new ModOverlayException("cannot place a mod's loose files: no Default.ini in " + install + "/System");

        // .int is set first, so no Paths entry can move it.
        var dirs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [".int"] = "System" };
        string[] lines = File.ReadAllLines(ini);
        bool core = false;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.StartsWith('['))
                core = line.Equals("[Core.System]", StringComparison.OrdinalIgnoreCase);
            else if (core && line.StartsWith("Paths=", StringComparison.OrdinalIgnoreCase))
            {
                // Paths=..\Maps\*.unr splits into "..", "Maps", "*.unr" and maps .unr to Maps.
                // Only this three-part form counts.
                var parts = line[6..].Replace('\\', '/').Split('/');
                // A Save entry claims no extension, so a later entry for the same extension still
                // can.
                if (parts is [".." , string d, var pattern] && pattern.StartsWith("*.")
                    && !dirs.ContainsKey(pattern[1..]) && !d.Equals("Save", StringComparison.OrdinalIgnoreCase))
                    dirs[pattern[1..]] = d;
            }
        }
        return dirs;
    }

    internal static string? FindFile(string dir, string name) =>
        Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The overlay's case-insensitive key of a package-relative path: on Windows
    /// the same file under <c>System/</c>, <c>system/</c> and <c>SYSTEM/</c> is
    /// one file, and a second link into the same name fails. Also used for
    /// folder names, which can be in another case too (<c>Maps/DPF1/…</c> and
    /// <c>Maps/dpf1/…</c> are one directory).
    /// </summary>
    private static string Key(string rel) => rel.Replace('\\', '/').ToLowerInvariant();

    /// <summary>The subdirectory of <c>parent</c> with that name in any case, or null — also when <c>parent</c> does not exist.</summary>
    internal static string? FindDir(string parent, string name) =>
        Directory.Exists(parent)
            ? Directory.GetDirectories(parent).FirstOrDefault(d => Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>One directory under the work root, found or made part by part, in the case it already has.</summary>
    private static string DirIn(string work, string? rel)
    {
        string dir = work;
        if (string.IsNullOrEmpty(rel)) return dir;
        foreach (string part in rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            dir = FindDir(dir, part) ?? Directory.CreateDirectory(Path.Combine(dir, part)).FullName;
        return dir;
    }

    /// <summary>
    /// The overlay entry for one file. On Windows a hard link, or a copy with
    /// the read-only bit dropped where the file is read-only or the volume does
    /// not take a hard link. Elsewhere a symbolic link.
    /// </summary>
    private static void Link(string path, string target)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.CreateSymbolicLink(path, target);
            return;
        }

        // A read-only file is copied, not linked.
        if ((File.GetAttributes(target) & FileAttributes.ReadOnly) == 0)
        {
            // A hard link shares its attributes with the game's file, which is why a read-only
            // target is copied below instead.
            if (CreateHardLinkW(path, target, 0))
                return;
            int err = Marshal.GetLastWin32Error();
            if (err is 1 or 5 or 17 or 50)  // invalid function / access denied / different volume / not supported
            {
                File.Copy(target, path);
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                return;
            }
            // Any other error stops the overlay, a path already taken included.
            throw new ModOverlayException($"cannot link {path} -> {target} (Windows error {err})");
        }
        // The copy drops the read-only bit, since File.Delete and the next run's recursive
        // Directory.Delete fail on read-only files.
        File.Copy(target, path);
        File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read this call's error code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLinkW(string newFileName, string existingFileName, nint securityAttributes);

    /// <summary>
    /// Compared without case, both in GameFiles and in Collect's directory list.
    /// </summary>
    private static readonly string[] NotGameData = { "Mods", "HPEngineData", "HPEngine" };

    /// <param name="GameRoot">The package directory the runtime loads.</param>
    /// <param name="Active">The mods in the overlay, load order.</param>
    /// <param name="Replaced">Overlay files a mod put over one already there.</param>
    /// <param name="Added">Overlay files nothing below them had.</param>
    /// <param name="Ignored">Loose files with no directory of the game they could belong to.</param>
    /// <param name="Misplaced">Files under a directory of a mod folder that the game folder does not have.</param>
    public sealed record Result(string GameRoot, IReadOnlyList<string> Active, int Replaced, int Added,
                                IReadOnlyList<string> Ignored, IReadOnlyList<string> Misplaced);
}
