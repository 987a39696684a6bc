using System.Text;

namespace HPEngine.Packaging;

/// <summary>One language the game's data is available in.</summary>
public sealed record LanguageChoice(string Code, string Label, string? Folder)
{
    /// <summary>
    /// The label is what list controls show for a choice.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Finds, switches and reports the game's data language.
///
/// <para>The choice is written to HPEngineData/Default.ini: the selection itself, the
/// engine's language and the narrator's CurLanguageName.</para>
/// </summary>
public static class GameLanguage
{
    /// <summary>The key under [HPEngine] that records the player's pick.</summary>
    public const string SelectionKey = "DataLanguage";

    /// <summary>The label for the game's own language.</summary>
    public const string DefaultLabel = "Game default";

    // Language codes and their display names.
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eng"] = "English", ["int"] = "English", ["fin"] = "Finnish", ["dan"] = "Danish",
        ["swe"] = "Swedish", ["nor"] = "Norwegian", ["fra"] = "French", ["fre"] = "French",
        ["deu"] = "German", ["ger"] = "German", ["ita"] = "Italian", ["esn"] = "Spanish",
        ["esp"] = "Spanish", ["rus"] = "Russian", ["pol"] = "Polish", ["hun"] = "Hungarian",
        ["por"] = "Portuguese", ["dut"] = "Dutch", ["nld"] = "Dutch", ["cze"] = "Czech",
    };

    static string Settings(string install) =>
        Path.Combine(install, HPEngine.Packaging.InstallRoot.DataDirName, "Default.ini");

    /// <summary>
    /// Only 2 to 4 lowercase ASCII letters pass, so the code can be joined into extensions and file
    /// names below.
    /// </summary>
    static bool Code(string? value) =>
        value is not null && value.Length is >= 2 and <= 4 &&
        value.All(static c => c is >= 'a' and <= 'z');

    /// <summary>Reads the whole file: UTF-16 with a byte-order mark, else Latin-1.</summary>
    static string Load(string path)
    {
        var buffer = File.ReadAllBytes(path);
        // The byte-order mark is honoured only for an even length of at least 2. Latin-1 maps
        // every byte to a character, so the fallback never fails and matches how Save writes.
        if (buffer.Length is > 1 and var count && (count & 1) is 0)
        {
            if (buffer[0] is 0xFF && buffer[1] is 0xFE)
            {
                return Encoding.Unicode.GetString(buffer, 2, count - 2);
            }
            if (buffer[0] is 0xFE && buffer[1] is 0xFF)
            {
                return Encoding.BigEndianUnicode.GetString(buffer, 2, count - 2);
            }
        }
        return Encoding.Latin1.GetString(buffer);
    }

    /// <summary>The value of <paramref name="key"/> in <paramref name="section"/> of a
    /// text file in the game's own INI format.</summary>
    internal static string? Read(string text, string section, string key)
    {
        var wanted = false;
        string? value = null;
        // CRLF splits into an extra empty line, which is skipped. Lines are compared untrimmed,
        // and a later matching key overwrites an earlier one.
        foreach (var line in text.Split(['\r', '\n']))
        {
            if (line.Length is 0)
            {
                continue;
            }
            if (line[0] is '[' && line[^1] is ']')
            {
                wanted = line[1..^1].Equals(section, StringComparison.OrdinalIgnoreCase);
                continue;
            }
            var split = line.IndexOf('=');
            if (!wanted || split < 0 || !line[..split].Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            value = line[(split + 1)..];
            // Quotes are stripped only when they enclose the value; a lone quote stays.
            if (value.Length > 1 && value[0] is '"' && value[^1] is '"')
            {
                value = value[1..^1];
            }
        }
        return value;
    }

    /// <summary>Every game language found in the install's System folder and its numbered
    /// subfolders, one copy per code, sorted by label.</summary>
    public static List<LanguageChoice> Available(string install)
    {
        var system = ModOverlay.FindDir(install, "System");
        if (system is null)
        {
            return [];
        }
        var folders = new List<string> { system };
        // Ordinal order makes the first folder with a given code deterministic. System itself
        // comes first, so its language gets a null Folder.
        foreach (var folder in Directory.GetDirectories(system).Order(StringComparer.Ordinal))
        {
            if (Path.GetFileName(folder).All(char.IsAsciiDigit))
            {
                folders.Add(folder);
            }
        }
        var all = new List<LanguageChoice>();
        foreach (var folder in folders)
        {
            var file = ModOverlay.FindFile(folder, "Default.ini");
            var code = file is null ? null : Read(Load(file), "Engine.Engine", "Language")?.ToLowerInvariant();
            // A code found in several folders keeps its first folder.
            if (Code(code) && !all.Any(choice => choice.Code == code))
            {
                // An unknown code is labelled with the code itself.
                all.Add(new(code!, Names.GetValueOrDefault(code!, code!),
                    folder == system ? null : Path.GetFileName(folder)));
            }
        }
        return all.OrderBy(static choice => choice.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The player's pick, or null for the game's.</summary>
    public static string? Selected(string install) =>
        File.Exists(Settings(install))
            ? Read(Load(Settings(install)), "HPEngine", SelectionKey)
            : null;

    /// <summary>Sets or removes one key in one section, keeping the other lines as written.</summary>
    internal static string Set(string text, string section, string key, string? value)
    {
        // The file keeps CRLF if it has any CRLF at all.
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split('\n').Select(static line => line.TrimEnd('\r')).ToList();
        // Splitting text that ends in a newline leaves an empty last item. Dropping it here and
        // adding a newline after the join keeps exactly one newline at the end.
        if (lines.Count > 0 && lines[^1] is "")
        {
            lines.RemoveAt(lines.Count - 1);
        }
        var result = new List<string>();
        var inSection = false;
        var placed = false;
        // Only the first occurrence is written. Any later copy of the key, even in a repeated
        // section, is dropped, and a null value removes every copy.
        void Place()
        {
            if (!placed && value is not null)
            {
                result.Add(key + "=" + value);
            }
            placed = true;
        }
        var sectionSeen = false;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('['))
            {
                // A new header ends the current section, so a missing key is added before that
                // header.
                if (inSection)
                {
                    Place();
                }
                inSection = trimmed.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                sectionSeen |= inSection;
            }
            var split = trimmed.IndexOf('=');
            // split > 0 means a line starting with '=' never matches.
            if (inSection && split > 0 && trimmed[..split].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                Place();
            }
            else
            {
                result.Add(line);
            }
        }
        if (inSection)
        {
            Place();
        }
        // A missing section is appended after a blank line. Nothing is added when the value is
        // null.
        if (!sectionSeen && value is not null)
        {
            if (result.Count > 0)
            {
                result.Add("");
            }
            result.Add("[" + section + "]");
            result.Add(key + "=" + value);
        }
        return string.Join(newline, result) + newline;
    }

    /// <summary>Points the next run of HPEngine at one of <see cref="Available"/>'s languages
    /// (null: the game's own) and writes the settings file in Latin-1, or in UTF-16 when it
    /// holds characters beyond Latin-1, atomically.</summary>
    public static void Save(string install, string? code)
    {
        // An unknown code throws before the file is touched. A null code removes all three keys.
        var choice = code is null
            ? null
            : Available(install).FirstOrDefault(c => c.Code == code)
                ?? throw new InvalidDataException("The selected language is no longer installed: " + code);
        var settings = Settings(install);
        var text = File.Exists(settings) ? Load(settings) : "";
        text = Set(text, "HPEngine", SelectionKey, choice?.Code);
        text = Set(text, "Engine.Engine", "Language", choice?.Code);
        // The narrator gets the upper-cased display name, for example "fra" gives FRENCH. A code
        // with no display name removes the key.
        text = Set(text, "HPBase.baseNarrator", "CurLanguageName",
            choice is not null && Names.TryGetValue(choice.Code, out var name)
                ? name.ToUpperInvariant()
                : null);
        // HPEngineData may not exist yet on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        // Writing a side file and then moving it over the settings file means readers see either
        // the old or the whole new file.
        var next = settings + ".language-new";
        File.WriteAllText(next, text, text.Any(c => c > '\u00FF') ? Encoding.Unicode : Encoding.Latin1);
        File.Move(next, settings, true);
    }

    /// <summary>The game-content files to lay over a clean work copy for the chosen language:
    /// the language's files from its folders under System, Sounds, Textures and Help, each with
    /// its destination relative to the work copy. Empty when no language has been selected.</summary>
    public static List<(string Source, string Destination)> Files(string install)
    {
        var code = Selected(install);
        // An empty DataLanguage= value counts as no selection.
        if (string.IsNullOrEmpty(code))
        {
            return [];
        }
        var choice = Available(install).FirstOrDefault(c => c.Code == code)
            ?? throw new ModOverlayException(
                $"selected language '{code}' is no longer installed; choose another language in the Launcher");
        var files = new List<(string, string)>();
        foreach (var name in new[] { "System", "Sounds", "Textures", "Help" })
        {
            var directory = ModOverlay.FindDir(install, name);
            // A language found directly in System uses each top folder as is. Otherwise it uses
            // the same-named numbered subfolder under each top folder.
            var folder = directory is null
                ? null
                : choice.Folder is null ? directory : ModOverlay.FindDir(directory, choice.Folder);
            if (folder is null)
            {
                continue;
            }
            foreach (var file in Directory.GetFiles(folder))
            {
                var filename = Path.GetFileName(file);
                var extension = Path.GetExtension(filename);
                // For code "fra", "x.fra" is bare and "x.fra_1" is suffixed.
                bool suffixed = extension.StartsWith(
                        '.' + code + "_", StringComparison.OrdinalIgnoreCase),
                    bare = extension.Equals('.' + code, StringComparison.OrdinalIgnoreCase),
                    settingsFile = name is "System" && filename.Equals("Default.ini", StringComparison.OrdinalIgnoreCase),
                    spoken = name is "Help" && filename.Equals("splash" + code + ".bmp", StringComparison.OrdinalIgnoreCase);
                if (suffixed || bare || settingsFile || spoken)
                {
                    // The numbered subfolder is dropped from the destination, so the files land in
                    // the top folder under its literal name.
                    files.Add((file, Path.Combine(name, filename)));
                }
            }
        }
        return files;
    }
}
