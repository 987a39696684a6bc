using System;
using System.Collections.Generic;
using System.Linq;

namespace HPEngine.Launcher;

/// <summary>From a failed game process to the one line the user gets, the full text stays in the log.</summary>
public static class EngineError
{
    /// <summary>Exit 5: the last [Mods] line, 6: the last [Map] line, 4: the missing game install; otherwise the last crash or unhandled exception line.</summary>
    public static string Pick(IEnumerable<string> lines, int code)
    {
        // Prefixes must sit at the line start and match case exactly.
        Func<string, bool> Is(string prefix) => l => l.StartsWith(prefix, StringComparison.Ordinal);
        if (code == 5) return lines.LastOrDefault(Is("[Mods] "));
        if (code == 6) return lines.LastOrDefault(Is("[Map] "));
        if (code == 4) return lines.LastOrDefault(l => l.Contains("not a game install") || l.StartsWith("game install not found", StringComparison.Ordinal));
        // A crash line wins over an unhandled exception line. Null when neither is found.
        return lines.LastOrDefault(Is("[Crash] ")) ?? lines.LastOrDefault(Is("Unhandled exception. "));
    }

    /// <summary>
    /// Without a matching line the first sentence just ends with a period.
    /// </summary>
    public static string Banner(IEnumerable<string> lines, int code, string log) =>
        $"The game stopped with an error (code {code})" + (Pick(lines, code) is { } e ? ": " + e.Trim() : ".") + " See the log: " + log;
}
