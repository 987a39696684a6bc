using System;

namespace ZALMERA.Core;

/// <summary>Opt-in runtime tracing, gated by the ZALMERA_TRACE environment variable.</summary>
public static class UETrace
{
    /// <summary>
    /// The variable is read once at type initialisation, so changing it later has no effect.
    /// </summary>
    public static readonly bool Enabled =
        Environment.GetEnvironmentVariable("ZALMERA_TRACE") == "1";
    public static int Tick;

    // Diagnostics are routed through here so headless batch runs can silence them
    // with a plain assignment.
    public static Action<string> Warn    = msg => Console.Error.WriteLine(msg);
    public static Action<string> Error   = msg => Console.Error.WriteLine(msg);
    public static Action<string> Info    = msg => Console.Error.WriteLine(msg);

    public static Action<string>? Playthrough;

    public static void Log(string line)
    {
        // This Tick is separate from UEPlaythroughLog.Tick and must be set on its own.
        if (Enabled) Console.Error.WriteLine($"trace tick={Tick} {line}");
    }
}
