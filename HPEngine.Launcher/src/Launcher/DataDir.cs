using System;
using System.IO;
using HPEngine.Packaging;

namespace HPEngine.Launcher;

/// <summary>Where the standard build keeps the game when it installs itself: a user directory (per-user data dir), so a Start Menu build never writes into its Program Files folder.</summary>
public static class DataDir
{
    /// <summary>
    /// Any system that is neither Windows nor macOS is handled as Linux.
    /// </summary>
    public static Os Current => OperatingSystem.IsWindows() ? Os.Windows : OperatingSystem.IsMacOS() ? Os.MacOS : Os.Linux;

    public static string Game(Os os, Func<string, string> env, string home)
    {
        // An empty LOCALAPPDATA falls back to home/AppData/Local. XDG_DATA_HOME is used only when
        // set and rooted, else home/.local/share.
        string DataHome() => os switch
        {
            Os.Windows => env("LOCALAPPDATA") is { Length: > 0 } l ? l : Path.Combine(home, "AppData", "Local"),
            Os.MacOS => Path.Combine(home, "Library", "Application Support"),
            _ => env("XDG_DATA_HOME") is { Length: > 0 } x && Path.IsPathRooted(x) ? x : Path.Combine(home, ".local", "share")
        };
        // With home /home/u and no XDG_DATA_HOME on Linux: /home/u/.local/share/HPEngine/game.
        return Path.Combine(DataHome(), "HPEngine", "game");
    }

    /// <summary>True when the launcher's folder holds a game of its own that is not the data directory's game.</summary>
    public static bool OwnGame(string launcherDir, string dataGame) =>
        InstallRoot.Missing(launcherDir) is null
        && !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherDir)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataGame)), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
