using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HPEngine.Packaging;

namespace HPEngine.Launcher;

/// <summary>The Start map dropdown: the game first (null = no --map), then every map the mods added.</summary>
public static class StartMap
{
    public const string Title = "Start map";
    public const string Game = "Game (normal start)";

    /// <summary>The maps the mods added, empty when they cannot be read.</summary>
    public static List<(string Game, string Map)> Added(string gameDir)
    {
        // These three failures give an empty list, leaving only the game entry. Any other
        // exception propagates.
        try { return ModOverlay.AddedMaps(gameDir, Path.Combine(gameDir, "HPEngineData")); }
        catch (Exception e) when (e is ModOverlayException or IOException or UnauthorizedAccessException) { return new(); }
    }

    /// <summary>Map names alone while all maps come from one source, with the source on each row once there are several.</summary>
    public static List<string> Labels(IReadOnlyList<(string Game, string Map)> maps)
    {
        // Sources are compared ignoring case. With several sources, ("Foo","M1") shows as "M1
        // (Foo)", with two spaces.
        var several = maps.Select(m => m.Game).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        return maps.Select(m => several ? m.Map + "  (" + m.Game + ")" : m.Map).ToList();
    }

    /// <summary>--map only when a map is chosen.</summary>
    public static List<string> PlayArgs(string gameDir, string map)
    {
        // --root and --launched-by-launcher are always passed, and a null map adds nothing more.
        var args = new List<string> { "--root", gameDir, "--launched-by-launcher" };
        if (map != null)
        {
            args.Add("--map");
            args.Add(map);
        }
        return args;
    }
}
