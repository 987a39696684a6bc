using System.Diagnostics;

// The runs share one Xvfb server; they go one at a time, as lavapipe takes every core.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built HPEngine as a process, as a user runs it: on an Xvfb display (Debian's xvfb), SDL_GPU on Vulkan
/// through lavapipe (mesa-vulkan-drivers, libvulkan1) and SDL's dummy audio driver. Without Xvfb the runs fail.
/// </summary>
public abstract class Engine : IDisposable
{
    protected readonly string Tmp = Directory.CreateTempSubdirectory("hpengine-test-").FullName;

    public void Dispose() => Directory.Delete(Tmp, true);

    protected string P(string relative) => Path.Combine(Tmp, relative);

    // Xvfb picks a free display and writes its number to the given descriptor.
    static readonly Lazy<string> Display = new(() =>
    {
        var x = Process.Start(new ProcessStartInfo("Xvfb", ["-displayfd", "1", "-screen", "0", "1280x1024x24", "-nolisten", "tcp"])
            { RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => x.Kill();
        return ":" + x.StandardOutput.ReadLine();
    });

    protected static (int Code, string Out) Run(params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "HPEngine"), args)
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["DISPLAY"] = Display.Value;
        info.Environment["SDL_AUDIODRIVER"] = "dummy";
        using var p = Process.Start(info)!;
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEndAsync();
        var err = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(300_000)) { p.Kill(true); Assert.Fail("HPEngine did not end: " + string.Join(" ", args)); }
        return (p.ExitCode, output.Result + err.Result);
    }

    protected static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
