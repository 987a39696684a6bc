using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace HPEngine.Packaging;

public sealed class ModOverlayException : Exception
{
    public ModOverlayException(string message) : base(message)
    {
    }
}

/// <summary>
/// Mods laid over the game.
///
/// A directory under <c>Mods\</c>, named by an <c>Enabled=</c> line in the
/// <c>[Mods]</c> section of <c>Mods.ini</c> in the data directory, is an
/// enabled mod. Its files are placed into the game's own tree: all enabled
/// mods land in a single <c>modroot\</c> in the data directory, in the order
/// they are enabled, later ones replacing earlier ones file by file.
/// </summary>
public static class ModOverlay
{
    public const int ExitCode = 5;

    public const string ModsDirName = "Mods";
    public const string ConfigName = "Mods.ini";

    public const string WorkDirName = "modroot";

    /// <summary>Top-level directories of the install that are not game
    /// content: the mods, the data directory and the engine's own.</summary>
    private static readonly string[] NotGameData = { "Mods", "HPEngineData", "HPEngine" };

    /// <summary>
    /// Hard-links an existing file. A link that cannot be made falls back to a
    /// copy.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string newFileName, string existingFileName, nint securityAttributes);

    /// <summary>
    /// The mods the user has enabled, in order: every <c>Enabled=</c> value
    /// under the <c>[Mods]</c> section of <c>Mods.ini</c> in
    /// <paramref name="dataDir"/>, the order they appear in it, duplicates left
    /// out.
    /// </summary>
    public static List<string> Enabled(string dataDir)
    {
        List<string> mods = new List<string>();
        string config = Path.Combine(dataDir, ConfigName);
        if (!File.Exists(config)) return mods;
        bool inMods = false;
        foreach (string raw in File.ReadAllLines(config))
        {
            // Everything from the first ';' on is a comment, even inside a value.
            string line = raw.Split(';')[0].Trim();
            // Any section header ends [Mods]; a later [Mods] header starts collecting again.
            if (line.StartsWith('[')) { inMods = line.Equals("[Mods]", StringComparison.OrdinalIgnoreCase); continue; }
            if (!inMods) continue;
            int eq = line.IndexOf('=');
            // Skips lines without '=' and lines with an empty key.
            if (eq <= 0) continue;
            if (!line[..eq].Trim().Equals("Enabled", StringComparison.OrdinalIgnoreCase)) continue;
            string name = line[(eq + 1)..].Trim();
            // Duplicates compare ignoring case; the first spelling and position are kept.
            if (name.Length > 0 && !mods.Contains(name, StringComparer.OrdinalIgnoreCase)) mods.Add(name);
        }
        return mods;
    }

    /// <summary>
    /// Builds the overlay in <c>modroot</c> inside <paramref name="dataDir"/>:
    /// every game file is linked in, then the language files and the enabled
    /// mods' files replace or add to them, later ones winning. With no mod and
    /// no language file, the install itself is the game root.
    /// </summary>
    public static Result Prepare(string install, string dataDir)
    {
        List<string> enabled = Enabled(dataDir);
        List<(string Path, string Rel)> lang = GameLanguage.Files(install);
        string work = Path.Combine(dataDir, WorkDirName);
        // Removed on every run, before the early return too, so an overlay from an earlier run
        // never survives.
        if (Directory.Exists(work)) Directory.Delete(work, true);
        // the loop below has nothing to do without a mod or a language pack
        if (enabled.Count == 0 && lang.Count == 0) return new Result(install, enabled, 0, 0, Array.Empty<string>(), Array.Empty<string>());
        List<string> ignored = new List<string>(), misplaced = new List<string>();
        List<List<(string Path, string Rel)>> mods = Collect(install, dataDir, enabled, ignored, misplaced);
        // Language files go first, at index 0, so any mod file at the same path replaces them; m >
        // 0 below counts only mods.
        mods.Insert(0, lang);
        // one winner per path, the later mod's
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
        Directory.CreateDirectory(work);
        foreach (string file in GameFiles(install))
        {
            string rel = Path.GetRelativePath(install, file);
            string nested = Path.Combine(work, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(nested)!);
            // Every game file gets an entry first, so a mod file at an existing path counts as
            // replaced rather than added.
            Link(nested, file);
            map[Key(rel)] = nested;
        }
        int replaced = 0, added = 0;
        for (int m = 0; m < mods.Count; m++)
            foreach ((string Path, string Rel) f in mods[m])
            {
                string src = f.Path, rel = f.Rel;
                if (map.TryGetValue(Key(rel), out string? existing))
                {
                    // The old entry is deleted first because none of the link or copy calls
                    // overwrite an existing file; only the entry in modroot goes.
                    File.Delete(existing);
                    if (m > 0) replaced++;
                }
                else
                {
                    // DirIn reuses a directory of any case, so a mod's maps/ lands in the game's
                    // Maps/ instead of beside it on a case-sensitive file system.
                    existing = Path.Combine(DirIn(work, Path.GetDirectoryName(rel)), Path.GetFileName(rel));
                    map[Key(rel)] = existing;
                    if (m > 0) added++;
                }
                Link(existing, src);
            }
        return new Result(work, enabled, replaced, added, ignored, misplaced);
    }

    /// <summary>
    /// What the enabled mods add to the game: every map <i>(mod, name)</i> the
    /// mods ship directly in <c>Maps</c> under a name the game does not have,
    /// sorted by name. With more than one mod shipping a map under one name,
    /// the later mod in the list is the one named.
    /// </summary>
    public static List<(string Mod, string Name)> AddedMaps(string install, string dataDir)
    {
        List<string> enabled = Enabled(dataDir);
        Dictionary<string, (string Mod, string Name)> found = new Dictionary<string, (string Mod, string Name)>(StringComparer.Ordinal);
        // Without enabled mods nothing is collected, so a missing Mods folder raises no error
        // here.
        if (enabled.Count == 0) return found.Values.ToList();
        List<List<(string Path, string Rel)>> mods = Collect(install, dataDir, enabled, new List<string>(), new List<string>());
        HashSet<string> game = GameFiles(install).Select(f => Key(Path.GetRelativePath(install, f))).ToHashSet(StringComparer.Ordinal);
        for (int m = 0; m < mods.Count; m++)
            foreach ((string Path, string Rel) f in mods[m])
            {
                string key = Key(f.Rel);
                // "maps/" is five characters: no further '/' from index 5 means the file sits
                // directly in Maps. Key has lowercased the name, so .UNR matches too.
                if (key.StartsWith("maps/") && key.EndsWith(".unr") && key.IndexOf('/', 5) < 0 && !game.Contains(key))
                    found[key] = (enabled[m], Path.GetFileNameWithoutExtension(f.Rel));
            }
        return found.Values.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Every file under the install's top-level directories, bar
    /// those that are not game data.</summary>
    private static IEnumerable<string> GameFiles(string install) =>
        Directory.GetDirectories(install).Where(d => !NotGameData.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
            .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories));

    /// <summary>
    /// The content of the <paramref name="enabled"/> mods, in order, as
    /// (file, target path relative to the game directory). Files in a mod's
    /// subdirectories keep their place; loose files directly in the mod's
    /// directory go to the directory their extension belongs in, or are listed
    /// in <paramref name="ignored"/> when there is none; dotfiles are left out.
    /// Files whose top-level directory the game does not have are listed in
    /// <paramref name="misplaced"/>.
    /// </summary>
    private static List<List<(string Path, string Rel)>> Collect(string install, string dataDir, List<string> enabled, List<string> ignored, List<string> misplaced)
    {
        List<List<(string Path, string Rel)>> mods = new();
        string modsDir = Path.Combine(install, ModsDirName);
        // Game top-level directory names, compared ignoring case.
        HashSet<string> gameDirs = Directory.GetDirectories(install).Select(Path.GetFileName).Where(d => !NotGameData.Contains(d!, StringComparer.OrdinalIgnoreCase)).ToHashSet(StringComparer.OrdinalIgnoreCase)!;
        Dictionary<string, string>? exts = null;
        foreach (string name in enabled)
        {
            // A named folder that is missing stops the whole overlay.
            string dir = FindDir(modsDir, name) ?? throw new ModOverlayException($"mod \"{name}\" is enabled in {Path.Combine(dataDir, ConfigName)} " + $"but there is no folder {Path.Combine(install, ModsDirName, name)}");
            // Only files inside the mod's subdirectories; the dot is checked on the file name
            // alone, so files inside a dotted directory stay.
            List<(string Path, string Rel)> list = Directory.GetDirectories(dir).SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories)).Where(f => !Path.GetFileName(f).StartsWith('.')).Select(f => (Path: f, Rel: Path.GetRelativePath(dir, f))).ToList();
            // Misplaced files are only reported; they stay in the list and are still laid over.
            misplaced.AddRange(list.Where(f => !gameDirs.Contains(f.Rel.Split(Path.DirectorySeparatorChar)[0])).Select(f => Path.GetRelativePath(modsDir, f.Path)));
            foreach (string f in Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).StartsWith('.')))
            {
                // Default.ini is read once, and only when some mod has loose files, so an install
                // without it fails only then.
                exts ??= ExtDirs(install);
                // Path.GetExtension keeps the dot, matching the keys ExtDirs stores; the lookup
                // ignores case.
                if (exts.TryGetValue(Path.GetExtension(f), out string? target)) list.Add((f, Path.Combine(target, Path.GetFileName(f))));
                else ignored.Add(Path.GetRelativePath(modsDir, f));
            }
            // A mod whose only files were ignored or dotfiles counts as empty.
            if (list.Count == 0) throw new ModOverlayException($"mod \"{name}\": {dir} has no game files");
            mods.Add(list);
        }
        return mods;
    }

    /// <summary>
    /// The game directory each file extension belongs in, read from the
    /// <c>Paths=..\Dir\*.ext</c> lines of the <c>[Core.System]</c> section of
    /// the game's <c>Default.ini</c>: <c>.int</c> goes to <c>System</c>, the
    /// first line for an extension wins, and <c>Save</c> is never a target.
    /// </summary>
    private static Dictionary<string, string> ExtDirs(string install)
    {
        string? system = FindDir(install, "System");
        // System\Default.ini, or else System\0\Default.ini
        string? ini = system == null ? null : FindFile(system, "Default.ini");
        // When System is missing, FindDir gets null and Directory.Exists returns false for it, so
        // ini stays null and the throw below follows.
        ini ??= FindDir(system!, "0") is { } r0 ? FindFile(r0, "Default.ini") : null;
        if (ini == null) throw new ModOverlayException("cannot place a mod's loose files: no Default.ini in " + install + "/System");
        Dictionary<string, string> exts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".int"] = "System"
        };
        bool core = false;
        foreach (string raw in File.ReadAllLines(ini!))
        {
            string line = raw.Trim();
            if (line.StartsWith('[')) { core = line.Equals("[Core.System]", StringComparison.OrdinalIgnoreCase); continue; }
            if (!core || !line.StartsWith("Paths=", StringComparison.OrdinalIgnoreCase)) continue;
            // For Paths=..\Textures\*.utx the parts are "..", "Textures" and "*.utx", mapping .utx
            // to Textures; any other shape is skipped.
            string[] parts = line[6..].Replace('\\', '/').Split('/');
            if (parts.Length != 3 || parts[0] != ".." || !parts[2].StartsWith("*.")) continue;
            // The preset .int entry means no Paths line can move it.
            if (!exts.ContainsKey(parts[2][1..]) && !parts[1].Equals("Save", StringComparison.OrdinalIgnoreCase)) exts[parts[2][1..]] = parts[1];
        }
        return exts;
    }

    internal static string? FindFile(string dir, string name) =>
        Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lowercase with forward slashes, so the ordinal maps still match paths differing only in case
    /// or separator.
    /// </summary>
    private static string Key(string rel) => rel.Replace('\\', '/').ToLowerInvariant();

    internal static string? FindDir(string parent, string name) =>
        !Directory.Exists(parent) ? null : Directory.GetDirectories(parent).FirstOrDefault(d => Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase));

    private static string DirIn(string work, string? rel)
    {
        string dir = work;
        if (string.IsNullOrEmpty(rel)) return dir;
        foreach (string part in rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            dir = FindDir(dir, part) ?? Directory.CreateDirectory(Path.Combine(dir, part)).FullName;
        return dir;
    }

    /// <summary>
    /// Makes <paramref name="path"/> point at an existing <paramref name="target"/>:
    /// a symbolic link outside Windows; on Windows a hard link when the target is
    /// not read-only, or else a copy that is not read-only.
    /// </summary>
    private static void Link(string path, string target)
    {
        if (!OperatingSystem.IsWindows()) { File.CreateSymbolicLink(path, target); return; }
        // A read-only target is copied: a hard link shares the target's attributes, and a
        // read-only entry would make the File.Delete in Prepare and the removal of modroot fail.
        if ((File.GetAttributes(target) & FileAttributes.ReadOnly) == 0)
        {
            if (CreateHardLinkW(path, target, 0)) return;
            int error = Marshal.GetLastWin32Error();
            // invalid function, access denied, another drive and not supported
            // fall back to a copy
            bool fallback = error is 1 or 5 or 17 or 50;
            // Any other error stops the overlay.
            if (!fallback) throw new ModOverlayException($"cannot link {path} -> {target} (Windows error {error})");
        }
        File.Copy(target, path);
        // File.Copy keeps the read-only attribute; clearing it keeps the copy deletable on the
        // next run.
        File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
    }

    /// <param name="GameRoot">The directory to start with.</param>
    /// <param name="Active">The mods overlaid, in their load order.</param>
    /// <param name="Replaced">Files of base game content a mod has replaced.</param>
    /// <param name="Added">Files a mod adds to that content.</param>
    /// <param name="Ignored">Loose files directly in a mod's own directory that the game cannot use.</param>
    /// <param name="Misplaced">Files whose top-level directory is not a game directory.</param>
    public sealed record Result(string GameRoot, IReadOnlyList<string> Active, int Replaced, int Added, IReadOnlyList<string> Ignored, IReadOnlyList<string> Misplaced);
}
