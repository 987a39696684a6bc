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
