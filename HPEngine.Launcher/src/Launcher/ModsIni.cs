/*
 * Reads and rewrites the Enabled= entries of the [Mods] section of HPEngineData/Mods.ini and
 * matches them against the folders under Mods. Load joins the names from ReadEnabled with the
 * folder list into ModEntry values. Missing and Misplaced turn those entries into messages for the
 * user. Save writes the enabled names back through WriteEnabled, which keeps every other line.
 * Section is the shared header parser, and PadReset uses it too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HPEngine.Launcher;

/// <summary>What the launcher does with HPEngineData/Mods.ini.</summary>
public static class ModsIni
{
    /// <summary>
    /// Only lines inside [Mods] count. The key matches case-insensitively and spaces may surround
    /// '='. "EnabledX=Foo" fails because what follows the seven letters must start with '='.
    /// "Enabled=" with no name returns false.
    /// </summary>
    static bool IsEnabledLine(string l, bool inMods, out string name)
    {
        name = null;
        var t = l.Trim();
        if (!inMods || !t.StartsWith("Enabled", StringComparison.OrdinalIgnoreCase)) return false;
        var rest = t[7..].TrimStart();
        if (!rest.StartsWith('=')) return false;
        name = rest[1..].Trim();
        return name.Length > 0;
    }

    /// <summary>
    /// The trimmed line must start with '[' and end with ']', and the name is trimmed, so "[ Mods
    /// ]" gives "Mods". "[]" passes with an empty name.
    /// </summary>
    internal static bool Section(string l, out string name)
    {
        var t = l.Trim();
        name = null;
        if (t.Length < 2 || t[0] != '[' || t[^1] != ']') return false;
        name = t[1..^1].Trim();
        return true;
    }

    /// <summary>Enabled=Name lines of the [Mods] section, each name once.</summary>
    public static List<string> ReadEnabled(string text)
    {
        var names = new List<string>();
        var inMods = false;
        // Any '\r' left on a line by this split is removed by the Trim calls in Section and
        // IsEnabledLine.
        foreach (var line in text.Split('\n'))
        {
            if (Section(line, out var s))
            {
                inMods = s.Equals("Mods", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            // The duplicate check uses the list's default case-sensitive comparison, so "Foo" and
            // "foo" both stay.
            if (IsEnabledLine(line, inMods, out var n) && !names.Contains(n)) names.Add(n);
        }
        return names;
    }

    /// <summary>Rewrites the Enabled= lines of the [Mods] section as listed. The rest of the file is left alone, [Mods] is created if missing.</summary>
    public static string WriteEnabled(string text, IReadOnlyList<string> enabled)
    {
        // The output uses CRLF if the input contains any CRLF, otherwise LF.
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Length == 0 ? new List<string>() : text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // Removes the empty piece after a final newline, so "a\n" becomes ["a"] and comes back as
        // "a\n" rather than "a\n\n".
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        var outp = new List<string>();
        var inMods = false;
        var placed = false;
        // Emits the whole new list once, at the first Enabled line of [Mods]. Later Enabled lines,
        // including those in a second [Mods] section, are dropped.
        void Place()
        {
            if (placed) return;
            placed = true;
            outp.AddRange(enabled.Select(p => "Enabled=" + p));
        }
        var had = false;
        foreach (var line in lines)
        {
            if (Section(line, out var s))
            {
                // A [Mods] section with no Enabled line gets the list just before the next header.
                if (inMods) Place();
                inMods = s.Equals("Mods", StringComparison.OrdinalIgnoreCase);
                had |= inMods;
                outp.Add(line);
            }
            else if (IsEnabledLine(line, inMods, out _)) Place();
            else outp.Add(line);
        }
        // Handles a [Mods] section that runs to the end of the file.
        if (inMods) Place();
        // With no [Mods] header, one is appended after a blank line if there is earlier content:
        // "" with ["A"] gives "[Mods]\nEnabled=A\n".
        if (!had)
        {
            if (outp.Count > 0) outp.Add("");
            outp.Add("[Mods]");
            Place();
        }
        return string.Join(nl, outp) + nl;
    }

    public static string IniPath(string gameDir) =>
        Path.Combine(gameDir, "HPEngineData", "Mods.ini");

    /// <summary>The enabled mods in file order, then every other mod folder (Mods/&lt;Name&gt;) sorted by name.</summary>
    public static List<ModEntry> Load(string gameDir)
    {
        // Enabled names come first in file order, and each is present only if a Mods folder
        // matches case-insensitively. The other folders follow, sorted, as off: enabled B and Z
        // with folders a, B, c give B (on), Z (on, absent), a, c.
        var path = IniPath(gameDir);
        var enabled = File.Exists(path) ? ReadEnabled(File.ReadAllText(path)) : new List<string>();
        var modsDir = Path.Combine(gameDir, "Mods");
        var found = Directory.Exists(modsDir)
            ? Directory.GetDirectories(modsDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        var list = enabled.Select(n => new ModEntry(n, true, found.Contains(n, StringComparer.OrdinalIgnoreCase))).ToList();
        list.AddRange(found.Where(n => !enabled.Contains(n, StringComparer.OrdinalIgnoreCase)).Select(n => new ModEntry(n, false, true)));
        return list;
    }

    public static string Missing(IEnumerable<ModEntry> mods)
    {
        var gone = mods.Where(m => m.Enabled && !m.Present).Select(m => m.Name).ToList();
        // Null means every enabled mod has its folder.
        if (gone.Count == 0) return null;
        return gone.Count == 1
            ? $"The mod {gone[0]} is on, but its folder is gone. Turn off {gone[0]} or put its folder back into Mods."
            : $"The mods {And(gone)} are on, but their folders are gone. Turn off {And(gone)} or put their folders back into Mods.";
    }

    /// <summary>
    /// Joins names in English: ["A","B","C"] gives "A, B and C". Missing calls this only with at
    /// least one name.
    /// </summary>
    public static string And(IReadOnlyList<string> n) =>
        n.Count == 1 ? n[0] : string.Join(", ", n.Take(n.Count - 1)) + " and " + n[^1];

    /// <summary>The classic mistake: mod folders directly in the game folder, next to System.</summary>
    public static List<string> Misplaced(string gameDir, IEnumerable<ModEntry> mods)
    {
        var warnings = new List<string>();
        if (!Directory.Exists(gameDir)) return warnings;
        var notGame = new[] { "Mods", "HPEngineData", "HPEngine" };
        // The game's own top-level folders, other than these three, define which folder names
        // count as game folders.
        var gameDirs = Directory.GetDirectories(gameDir).Select(Path.GetFileName).Where(d => !notGame.Contains(d, StringComparer.OrdinalIgnoreCase)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var modsDir = Path.Combine(gameDir, "Mods");
        var mine = Directory.Exists(modsDir) ? Directory.GetDirectories(modsDir) : Array.Empty<string>();
        foreach (var m in mods.Where(m => m.Enabled))
        {
            var inner = mine.FirstOrDefault(d => Path.GetFileName(d).Equals(m.Name, StringComparison.OrdinalIgnoreCase));
            if (inner is null) continue;
            // Counts files, skipping dot-files, below each subfolder of the mod folder whose name
            // is not a game folder. Files directly in the mod folder are not counted, so
            // Mods/Foo/Foo/System/x.u counts 1.
            var n = Directory.GetDirectories(inner).Where(d => !gameDirs.Contains(Path.GetFileName(d))).Sum(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Count(f => !Path.GetFileName(f).StartsWith('.')));
            if (n > 0) warnings.Add((n == 1 ? $"1 file of {m.Name} is" : $"{n} files of {m.Name} are") + $" not in a game folder (System, Maps, ...): unpack the mod so these folders are directly inside Mods/{m.Name}");
        }
        return warnings;
    }

    public static void Save(string gameDir, IEnumerable<ModEntry> mods)
    {
        var path = IniPath(gameDir);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        // Writes UTF-8 without a BOM, and only the Enabled lines of [Mods] change.
        File.WriteAllText(path, WriteEnabled(text, mods.Where(m => m.Enabled).Select(m => m.Name).ToList()), new System.Text.UTF8Encoding(false));
    }
}
