namespace HPEngine.Launcher;

/// <summary>One decoded line of the setup tool's output.</summary>
/// <param name="Kind">Phase kind.</param>
/// <param name="Key">Message key for warning/error lines.</param>
/// <param name="Text">Warning/error/done text, or the reason a line was not understood.</param>
/// <param name="Index">Step index into <see cref="SetupProtocol.Steps"/>.</param>
/// <param name="Progress">0&ndash;1.</param>
/// <param name="Raw">Raw line, kept for the transcript.</param>
public sealed record SetupLine(SetupKind Kind, string Key, string Text, int Index, double Progress, string Raw);

/// <summary>
/// Decoder for the setup tool's one-event-per-line protocol.
/// </summary>
public static class SetupProtocol
{
    /// <summary>Lifecycle ids mapped to user-visible labels.</summary>
    public static readonly (string Id, string Label)[] Steps =
    [
        ("find", "Looking for the game"), ("unpack", "Unpacking"), ("check", "Checking the game files"),
        ("copy", "Copying game data"),
    ];

    /// <summary>Decodes one UTF-8 protocol line.</summary>
    public static SetupLine Parse(string line)
    {
        // Only the first space splits the line, so the argument keeps any spaces it contains.
        var space = line.IndexOf(' ');
        var word = space < 0 ? line : line[..space];
        var arg = space < 0 ? "" : line[(space + 1)..];
        SetupLine Reject(string why) => new(SetupKind.Malformed, "", why, -1, 0, line);
        bool MatchesName((string Id, string Label) step) => step.Id == arg;
        switch (word)
        {
            case "STEP":
                // The step id must match exactly. Index is its position in Steps.
                var index = Array.FindIndex(Steps, MatchesName);
                return index < 0 ? Reject($"unknown step '{arg}'") : new(SetupKind.Step, arg, "", index, 0, line);
            case "PROGRESS":
                // Percent is scaled to 0–1. The invariant culture keeps "12.5" valid in every
                // locale, and NaN fails the range check.
                return double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var percent) && percent is >= 0 and <= 100
                        ? new(SetupKind.Progress, "", "", -1, percent / 100, line)
                        : Reject($"progress '{arg}' is not 0..100");
            case "REPORT":
                return arg.StartsWith("https://", StringComparison.Ordinal)
                    ? new(SetupKind.Report, "", arg, -1, 0, line)
                    : Reject("REPORT without an https link");
            case "ERROR":
            case "WARNING":
            case "EDITION":
                var gap = arg.IndexOf(' ');
                // Needs a non-empty key and non-empty text. "ERROR disk Out of space" gives key
                // "disk" and text "Out of space". A leading space, no space or a trailing space is
                // rejected.
                var key = gap <= 0 || gap == arg.Length - 1 ? "" : arg[..gap];
                if (key == "")
                    return Reject($"{word} without '<key> <text>'");
                return new(word == "ERROR" ? SetupKind.Error : word == "WARNING" ? SetupKind.Warning : SetupKind.Edition,
                    key, arg[(gap + 1)..], -1, 0, line);
            case "DONE":
                // The argument is taken whole as the root, spaces included.
                return arg.Length == 0 ? Reject("DONE without a root") : new(SetupKind.Done, "", arg, -1, 0, line);
            default:
                return Reject("unknown line");
        }
    }

}
