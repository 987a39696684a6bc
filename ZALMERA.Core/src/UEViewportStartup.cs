using System;
using System.Globalization;

namespace ZALMERA.UEScript;

/// <summary>
/// The client's viewport settings read at startup from the viewport manager's section
/// (<c>[WinDrv.WindowsClient]</c> through <see cref="UEConfig.ViewportRef"/>), the command-line
/// switches, and the opening of the first viewport.
/// </summary>
public static class UEViewportStartup
{
    /// <summary>The viewport manager's section name, resolved through the ini's pointer key.</summary>
    private static string ClientSection(UEConfig config)
    {
        if (config == null) throw new InvalidOperationException("viewport startup before config state is up");
        return config.ResolveSection(UEConfig.ScopeSystem, UEConfig.ViewportRef);
    }

    /// <summary>An ini bool: True, Yes, On or 1, ignoring case; anything else, and a missing key, is false.</summary>
    private static bool IniBool(string value)
    {
        value = value?.Trim();
        return value != null && (value.Equals("True", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("On", StringComparison.OrdinalIgnoreCase) || value == "1");
    }

    private static int IniInt(UEConfig config, string section, string key)
    {
        string raw = config.Get(UEConfig.ScopeSystem, section, key);
        // A size has no default to fall back to: the window would open at an invented size.
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidOperationException($"viewport startup: [{section}] {key} is missing");
        return UEValue.LeadingAtoi(raw);
    }

    /// <summary>The client's NoLighting switch (UClient::NoLighting): lighting off in every view.</summary>
    public static bool ClientNoLighting(UEConfig config)
        => IniBool(config.Get(UEConfig.ScopeSystem, ClientSection(config), "NoLighting"));

    /// <summary>
    /// The size saved for a mode: FullscreenViewportX/Y for fullscreen, WindowedViewportX/Y
    /// otherwise.
    /// </summary>
    public static (int, int) SavedSize(UEConfig config, bool fullscreen)
    {
        string section = ClientSection(config);
        return fullscreen
            ? (IniInt(config, section, "FullscreenViewportX"), IniInt(config, section, "FullscreenViewportY"))
            : (IniInt(config, section, "WindowedViewportX"), IniInt(config, section, "WindowedViewportY"));
    }

    /// <summary>
    /// appParseParam: true when <paramref name="param"/> stands in the command line after a '-'
    /// or '/', ignoring case, and ends there or at a blank. The command line's first character
    /// is never a match start, so "-LOG" must follow something (the program name).
    /// </summary>
    public static bool ParseParam(string commandLine, string param)
    {
        if (string.IsNullOrEmpty(commandLine) || string.IsNullOrEmpty(param)) return false;
        int start = 0;
        while ((start = commandLine.IndexOf(param, start + 1, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            if (commandLine[start - 1] != '-' && commandLine[start - 1] != '/') continue;
            int end = start + param.Length;
            if (end == commandLine.Length || char.IsWhiteSpace(commandLine[end])) return true;
        }
        return false;
    }

    /// <summary>The startup of the process's first viewport.</summary>
    public static class Process
    {
        /// <summary>
        /// Opens the viewport in the mode the client starts in (StartupFullscreen, overridden by
        /// -WINDOWED or -FULLSCREEN on the command line) at that mode's saved size and colour
        /// bits. A fullscreen mode the device refuses falls back to the windowed size; a window
        /// the device refuses fails the startup.
        /// </summary>
        public static void Open(UEConfig config, string commandLine, IViewportDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            string section = ClientSection(config);
            bool fullscreen = IniBool(config.Get(UEConfig.ScopeSystem, section, "StartupFullscreen"));
            if (ParseParam(commandLine, "WINDOWED")) fullscreen = false;
            else if (ParseParam(commandLine, "FULLSCREEN")) fullscreen = true;

            if (fullscreen && OpenMode(config, section, device, true) == ViewportResizeOutcome.Applied) return;
            if (OpenMode(config, section, device, false) != ViewportResizeOutcome.Applied)
            {
                var (w, h) = SavedSize(config, false);
                throw new InvalidOperationException($"viewport startup: the device refused the {w}x{h} window");
            }
        }

        private static ViewportResizeOutcome OpenMode(UEConfig config, string section, IViewportDevice device, bool fullscreen)
        {
            var (w, h) = SavedSize(config, fullscreen);
            string bits = config.Get(UEConfig.ScopeSystem, section, fullscreen ? "FullscreenColorBits" : "WindowedColorBits");
            // Missing colour bits pass 0, the device's own depth.
            int colorBytes = string.IsNullOrWhiteSpace(bits) ? 0 : UEValue.LeadingAtoi(bits) / 8;
            return device.Resize(w, h, colorBytes, fullscreen);
        }
    }
}
