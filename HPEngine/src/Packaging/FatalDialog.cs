namespace HPEngine.Packaging;

/// <summary>
/// Decides whether an unhandled fatal is shown in a modal dialog: only for the windowed game, and neither when the
/// launcher started it nor for a --quit-after probe.
/// </summary>
public static partial class FatalDialog
{
    /// <summary>
    /// Its presence alone suppresses the dialog.
    /// </summary>
    public const string LauncherFlag = "--launched-by-launcher";

    /// <summary>Self-test/probe modes are never the game.</summary>
    static readonly string[] NotTheGame =
    {
        "--shot", "--video", "--selftest-gpu", "--window-script", "--offscreen-window", "--audio-probe", "--ice-png",
        "--input-probe", "--mesh-dump", "--mover-lmatlas", "--movers", "--travel-at", "--travel-png", "--weapon",
    };

    /// <summary>
    /// Flags must match exactly and case-sensitively; "--quit-after" suppresses the dialog only as
    /// a standalone argument.
    /// </summary>
    public static bool Wanted(string[] args) => WindowedGame(args) && !args.Contains(LauncherFlag) && !args.Contains("--quit-after");
}
