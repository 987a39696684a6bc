/*
 * Removes saved gamepad bindings from the game's ini files: Joy* keys under [Engine.Input] in
 * DefUser.ini and GamepadBindingsSaved under [HPEngine] in Default.ini. Rebound runs Drop on each
 * existing file, always to count, and writes only when reset is set.
 */
using System;
using System.Text;

namespace HPEngine.Launcher;

/// <summary>Drops the gamepad bindings the game saved in HPEngineData.</summary>
public static class PadReset
{
    public static string Drop(string text, string section, Func<string, bool> key, out int removed)
    {
        var kept = new System.Collections.Generic.List<string>();
        var inSection = false;
        removed = 0;
        foreach (var line in text.Split('\n'))
        {
            // Header lines themselves are always kept, and the section name matches
            // case-insensitively.
            if (ModsIni.Section(line, out var s)) inSection = s.Equals(section, StringComparison.OrdinalIgnoreCase);
            else if (inSection)
            {
                var i = line.IndexOf('=');
                // A key needs at least one character before '=' and is trimmed before the test.
                if (i > 0 && key(line[..i].Trim())) { removed++; continue; }
            }
            kept.Add(line);
        }
        // The lines keep their '\r', so CRLF files keep their endings.
        return string.Join('\n', kept);
    }

    static readonly (string File, string Section, Func<string, bool> Key)[] Rules =
    {
        ("DefUser.ini", "Engine.Input", k => k.StartsWith("Joy", StringComparison.OrdinalIgnoreCase)),
        ("Default.ini", "HPEngine", k => k.Equals("GamepadBindingsSaved", StringComparison.OrdinalIgnoreCase))
    };

    /// <summary>How many stick lines there are to reset, the file only changes when asked to.</summary>
    public static int Rebound(string gameDir, bool reset = false)
    {
        var total = 0;
        foreach (var (file, section, key) in Rules)
        {
            var p = System.IO.Path.Combine(gameDir, "HPEngineData", file);
            if (!System.IO.File.Exists(p)) continue;
            // Latin1 maps each byte to one char and back, so non-ASCII bytes survive the round
            // trip.
            var text = Drop(System.IO.File.ReadAllText(p, Encoding.Latin1), section, key, out var n);
            total += n;
            // A file with nothing to drop is never rewritten.
            if (reset && n > 0) System.IO.File.WriteAllText(p, text, Encoding.Latin1);
        }
        return total;
    }
}
