namespace HPEngine.Packaging;

/// <summary>One language this installation can play, with the folder that actually carries it.</summary>
/// <remarks>
/// <see cref="Folder"/> is <see langword="null"/> when the language sits in <c>System</c> itself, else the name of
/// the numbered subfolder that carries it.
/// </remarks>
public sealed record LanguageChoice(string Code, string Label, string? Folder)
{
    /// <summary>
    /// Returns the label, so a list that shows items by their ToString displays the name instead of
    /// the record text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// The game's language, and the one place a user switches it.
/// </summary>
/// <remarks>
/// The choice is kept in <c>HPEngineData/Default.ini</c> under <c>[HPEngine]</c>, together with the engine's
/// <c>Language</c> and the narrator's <c>CurLanguageName</c>, so the game reads the same language.
/// </remarks>
public static class GameLanguage
{
    /// <summary>The key under <c>[HPEngine]</c> that holds the launcher's choice.</summary>
    public const string SelectionKey = "DataLanguage";

    /// <summary>The label for the game's own language setting.</summary>
    public const string DefaultLabel = "Game default";

    /// <summary>The language this installation should play, or the game's own default while nothing is chosen.</summary>
    /// <param name="install">Install root.</param>
    /// <returns>The chosen code, or <see langword="null"/> while the game's own setting is in force.</returns>
    public static string? Selected(string install) => File.Exists(Settings(install))
        ? Read(Load(Settings(install)), "HPEngine", SelectionKey)
        : null;

    /// <summary>
    /// <c>HPEngineData/Default.ini</c> under the install root.
    /// </summary>
    private static string Settings(string install) => Path.Combine(install, "HPEngineData", "Default.ini");

    /// <summary>
    /// Whether <paramref name="value"/> is a lower-case code of two to four letters, so nothing else is ever written into the file.
    /// </summary>
    private static bool Code(string? value) =>
        value is not null && value.Length >= 2 && value.Length <= 4 && value.All(c => c >= 'a' && c <= 'z');

    /// <summary>
    /// Reads the file in the encoding its byte order mark names, else as Latin-1.
    /// </summary>
    private static string Load(string path)
    {
        var raw = File.ReadAllBytes(path);
        // A byte order mark counts only when the length is even, as UTF-16 needs whole byte pairs.
        // Latin-1 maps every byte to a character, so any other file still decodes.
        return raw.Length > 1 && raw.Length % 2 == 0 && raw[0] == 0xFF && raw[1] == 0xFE
            ? System.Text.Encoding.Unicode.GetString(raw, 2, raw.Length - 2)
            : raw.Length > 1 && raw.Length % 2 == 0 && raw[0] == 0xFE && raw[1] == 0xFF
                ? System.Text.Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2)
                : System.Text.Encoding.Latin1.GetString(raw);
    }

    /// <summary>The last value of <paramref name="key"/> in the named section, unquoted; <see langword="null"/> when absent.</summary>
    internal static string? Read(string text, string section, string key)
    {
        // Lines are not trimmed, so " Language=eng" or "[HPEngine] " never match. A later match
        // overwrites an earlier one, so the last value wins.
        var inside = false;
        string? value = null;
        foreach (var line in text.Split('\r', '\n'))
        {
            // Splitting on both '\r' and '\n' leaves an empty piece between each CR LF pair.
            if (line.Length == 0)
                continue;
            if (line[0] == '[' && line[^1] == ']')
                inside = line[1..^1].Equals(section, StringComparison.OrdinalIgnoreCase);
            else if (inside && line.IndexOf('=') is var equal && equal >= 0
                     && line[..equal].Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                value = line[(equal + 1)..];
                // A lone quote stays as it is. Only a value that has at least two characters and a
                // quote at each end is unwrapped.
                if (value.Length > 1 && value[0] == '"' && value[^1] == '"')
                    value = value[1..^1];
            }
        }
        return value;
    }

    /// <summary>Every language whose <c>Default.ini</c> lies in <c>System</c> or one of its numbered subfolders, sorted by label.</summary>
    public static List<LanguageChoice> Available(string install)
    {
        var system = ModOverlay.FindDir(install, "System");
        if (system is null)
            return [];

        var found = new List<LanguageChoice>();
        // System comes first, then its all-digit subfolders in ordinal order, so "10" is read
        // before "2".
        foreach (var dir in new[] { system }.Concat(Directory.GetDirectories(system)
                     .Where(p => Path.GetFileName(p).All(char.IsAsciiDigit))
                     .OrderBy(p => p, StringComparer.Ordinal)))
        {
            var ini = ModOverlay.FindFile(dir, "Default.ini");
            // The code is lower-cased before the check, so "ENG" is listed as "eng".
            var code = ini is null ? null : Read(Load(ini), "Engine.Engine", "Language")?.ToLowerInvariant();
            // The first folder that declares a code keeps it, so System wins over any subfolder
            // that repeats it.
            if (Code(code) && !found.Any(c => c.Code == code))
                found.Add(new LanguageChoice(code!, Names.GetValueOrDefault(code!, code!),
                    dir == system ? null : Path.GetFileName(dir)));
        }
        // A code missing from Names is labelled with the code itself.
        return found.OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Replaces the value of <paramref name="key"/> in the named section, writing it when missing.</summary>
    /// <param name="text">The whole file.</param>
    /// <param name="section">Without brackets.</param>
    /// <param name="key">The setting's name.</param>
    /// <param name="value">The new value, or <see langword="null"/> to take the line out.</param>
    internal static string Set(string text, string section, string key, string? value)
    {
        // Keeps whatever line ending the file already used.
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        // Drops the empty piece after a final newline, because the join below adds one back. For
        // example, "a\r\n" gives "a" and rejoins as "a\r\n", not "a\r\n\r\n".
        if (lines.Count > 0 && lines[^1] == "")
            lines.RemoveAt(lines.Count - 1); // the file's newline is (re)added at the end only

        var result = new List<string>();
        var inside = false;
        var placed = false;
        // Writes at most once across the whole file. Any later line with the same key is dropped,
        // and so is the first one when the value is null.
        void Place()
        {
            if (!placed && value is not null)
                result.Add(key + "=" + value);
            placed = true;
        }

        var found = false;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('['))
            {
                // When the section ends without the key, the key goes in just before the next
                // header.
                if (inside)
                    Place();
                inside = trimmed.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                found |= inside;
            }
            var equal = trimmed.IndexOf('=');
            // A line that starts with '=' is never a key. Here the key is trimmed before it is
            // compared.
            if (inside && equal > 0 && trimmed[..equal].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                Place();
            else
                result.Add(line);
        }
        // Covers a section that runs to the end of the file.
        if (inside)
            Place();

        // A missing section is appended after a blank line. Nothing is added when the value is
        // null.
        if (!found && value is not null)
        {
            if (result.Count > 0)
                result.Add("");
            result.Add("[" + section + "]");
            result.Add(key + "=" + value);
        }
        // The output always ends with one newline, so empty text with a null value gives just the
        // newline.
        return string.Join(newline, result) + newline;
    }

    /// <summary>
    /// Writes the choice into the settings file, replacing it whole.
    /// </summary>
    /// <param name="install">Install root.</param>
    /// <param name="code">A listed code, or <see langword="null"/> to keep the game's own.</param>
    public static void Save(string install, string? code)
    {
        // Throws before the file is touched, so an uninstalled code writes nothing.
        var chosen = code is not null
            ? Available(install).FirstOrDefault(entry => entry.Code == code)
                ?? throw new InvalidDataException($"The selected language is no longer installed: {code}")
            : null;
        var path = Settings(install);
        var text = File.Exists(path) ? Load(path) : "";
        text = Set(text, "HPEngine", SelectionKey, chosen?.Code);
        text = Set(text, "Engine.Engine", "Language", chosen?.Code);
        // Only codes found in Names get a narrator name, for example "fre" gives "FRENCH". For any
        // other code, the line is removed.
        text = Set(text, "HPBase.baseNarrator", "CurLanguageName",
            chosen is not null && Names.TryGetValue(chosen.Code, out var locr) ? locr.ToUpperInvariant() : null);

        // Through a sibling and a rename, so stopping mid-write cannot leave a half file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var staged = path + ".language-new";
        // Written back as Latin-1 with no byte order mark, unless the text holds characters beyond
        // Latin-1; then it is written as UTF-16 with its byte order mark. A staged file left over
        // from an earlier run is overwritten.
        File.WriteAllText(staged, text, text.Any(c => c > '\u00FF') ? System.Text.Encoding.Unicode : System.Text.Encoding.Latin1);
        File.Move(staged, path, overwrite: true);
    }

    /// <summary>The selected language's files, each with its path relative to the install root.</summary>
    /// <param name="install">Install root.</param>
    /// <returns>Source path and relative target; empty while nothing is chosen.</returns>
    public static List<(string, string)> Files(string install)
    {
        var code = Selected(install);
        if (string.IsNullOrEmpty(code))
            return [];

        // A saved code that is no longer installed throws here rather than quietly falling back to
        // the default.
        var chosen = Available(install).FirstOrDefault(c => c.Code == code)
            ?? throw new ModOverlayException($"selected language '{code}' is no longer installed; choose another language in the Launcher");
        var files = new List<(string, string)>();
        foreach (var folder in new[] { "System", "Sounds", "Textures", "Help" })
        {
            var root = ModOverlay.FindDir(install, folder);
            // Each of the four roots is searched in the chosen numbered subfolder, or in the root
            // itself for System's language. A root without that folder is skipped.
            var dir = root is null ? null : chosen.Folder is null ? root : ModOverlay.FindDir(root, chosen.Folder);
            if (dir is null)
                continue;
            foreach (var path in Directory.GetFiles(dir))
            {
                var name = Path.GetFileName(path);
                var extension = Path.GetExtension(name);
                // For code "fre", "x.fre" is plain and "x.fre_y" is localized. Default.ini is
                // taken only from System, and "splashfre.bmp" only from Help.
                var localized = extension.StartsWith("." + code + "_", StringComparison.OrdinalIgnoreCase);
                var plain = extension.Equals("." + code, StringComparison.OrdinalIgnoreCase);
                var settings = folder == "System" && name.Equals("Default.ini", StringComparison.OrdinalIgnoreCase);
                var splash = folder == "Help" && name.Equals("splash" + code + ".bmp", StringComparison.OrdinalIgnoreCase);
                if (localized | plain | settings | splash)
                    files.Add((path, Path.Combine(folder, name)));
            }
        }
        return files;
    }

    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eng"] = "English", ["int"] = "English", ["fin"] = "Finnish", ["dan"] = "Danish", ["swe"] = "Swedish",
        ["nor"] = "Norwegian", ["fra"] = "French", ["fre"] = "French", ["deu"] = "German", ["ger"] = "German",
        ["ita"] = "Italian", ["esn"] = "Spanish", ["esp"] = "Spanish", ["rus"] = "Russian", ["pol"] = "Polish",
        ["hun"] = "Hungarian", ["por"] = "Portuguese", ["dut"] = "Dutch", ["nld"] = "Dutch", ["cze"] = "Czech",
    };

}
