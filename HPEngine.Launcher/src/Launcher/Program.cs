/*
 * Entry point that prints the version, runs as the self-update helper when given exactly four
 * arguments after --apply-update, or clears stale helper copies from the temp directory and then
 * starts the Avalonia desktop app.
 */
using System.Linq;
using System.Reflection;
using Avalonia;

namespace HPEngine.Launcher;

public static class Program
{
    /// <summary>
    /// Drops any build metadata after '+', so "1.2.3+abc" yields "1.2.3"; without the attribute the
    /// result is "0".
    /// </summary>
    public static string Version =>
        (typeof(Program).Assembly
             .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? "0").Split('+')[0];

    /// <summary>The embedded half of the update trust chain, read from the assembly metadata.</summary>
    public static byte[]? UpdateKey =>
        typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == "HPEngineUpdateKey")?.Value is { } v
            ? Convert.FromBase64String(v) : null;

    [STAThread]
    public static int Main(string[] args)
    {
        if (args is ["--version"]) { Console.WriteLine(Version); return 0; }
        if (args is ["--apply-update", _, _, _, _])
            return SelfUpdate.Helper(args);
        SelfUpdate.CleanHelpers(Path.GetTempPath(), DateTime.UtcNow);
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect();
}
