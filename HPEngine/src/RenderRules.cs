namespace HPEngine;

/// <summary>Blend factors, draw groups and sampling choices shared by the world and actor passes.</summary>
internal static class RenderRules
{
    public const int ZERO = 1, ONE = 2, SRCCOLOR = 3, INVSRCCOLOR = 4, SRCALPHA = 5, INVSRCALPHA = 6, DESTCOLOR = 9;
    /// <summary>
    /// Groups is the number of groups, not a group itself.
    /// </summary>
    public const int OpaqueWorld = 0, Actors = 1, BlendedWorld = 2, LateActors = 3, Groups = 4;
    // Invisible | Masked | Translucent | Modulated
    public const int PF_PassTwo = 0x00000047, PF_Mirrored = 0x08000000, PF_Masked = 0x00000002, PF_Translucent = 0x00000004;

    /// <summary>Source and destination blend factors for a blend mode; (0, 0) when the mode does not blend.</summary>
    public static (int, int) Blend(int mode)
    {
        switch (mode)
        {
            // Modes 2 and 4 share one pair of factors.
            case 2:
            case 4:
                return (ONE, INVSRCCOLOR);
            case 3:
                // Result is src·dst + dst·src, so a mid-grey source (0.5) leaves the destination
                // unchanged and brighter sources lighten it.
                return (DESTCOLOR, SRCCOLOR);
            case 6:
                return (SRCALPHA, INVSRCALPHA);
            case 7:
                return (ONE, INVSRCALPHA);
            default:
                return (0, 0);
        }
    }

    public static int WorldGroup(int polyFlags)
        => (polyFlags & PF_PassTwo) == 0 ? OpaqueWorld : BlendedWorld;

    /// <summary>
    /// A mirror surface always lands in the opaque group whatever its flags.
    /// </summary>
    public static int SurfaceGroup(int polyFlags, bool mirror)
        => mirror ? OpaqueWorld : WorldGroup(polyFlags);

    /// <summary>
    /// A mirror surface is drawn only when it carries one of the pass-two flags.
    /// </summary>
    public static bool MirrorSurfaceDrawn(int polyFlags)
        => (polyFlags & PF_PassTwo) != 0;

    /// <summary>A decal takes its surface's group; a surface the map has no group for is classified from its flags.</summary>
    public static int DecalGroup(int surf, int[] mapGroups, int surfPolyFlags, int surfTexturePolyFlags)
    {
        // Negative surf throws; an index past the map's groups falls back to the flags.
        if (surf < 0)
            throw new System.ArgumentOutOfRangeException(nameof(surf), "decal without a surface");
        if (surf >= mapGroups.Length)
            return SurfaceGroup(surfPolyFlags | surfTexturePolyFlags, (surfPolyFlags & PF_Mirrored) != 0);
        return mapGroups[surf];
    }

    public static int ActorGroup(bool latePass)
        => latePass ? LateActors : Actors;

    public static bool IsActorGroup(int group)
        => group == Actors || group == LateActors;

    public static (bool, int) WorldSampling(bool enhanced, int anisotropy)
        => enhanced ? (true, anisotropy) : (false, 0);

    /// <summary>
    /// Masked and translucent together is not alpha-tested; translucency wins.
    /// </summary>
    public static bool AlphaTest(int polyFlags)
        => (polyFlags & PF_Masked) != 0 && (polyFlags & PF_Translucent) == 0;

    public static int ActorFrag(bool modulated)
        => modulated ? 1 : 2;

    /// <summary>The first usable texture among the actor's own, the zone's and the level's environment maps and the last slot's.</summary>
    public static string MeshFallbackTexture(string actorTexture, string zoneEnvMap, string levelEnvMap, string lastSlotTexture)
        => Tex(actorTexture) ?? Tex(zoneEnvMap) ?? Tex(levelEnvMap) ?? Tex(lastSlotTexture);

    /// <summary>
    /// "None" counts as unset, like null and empty; MeshFallbackTexture returns null when all four
    /// are unset.
    /// </summary>
    private static string Tex(string path)
        => !string.IsNullOrEmpty(path) && path != "None" ? path : null;
}
