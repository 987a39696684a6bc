/*
 * Collects counters and timings for actor drawing and formats them as one summary line; Problems
 * holds messages, each kept once.
 */
using System.Collections.Generic;

namespace HPEngine;

public sealed class ActorStats
{
    public int Lit; public int LightsAttached;
    public double PrepMs, LightMs, EmitMs;
    public int Culled, Weapons, InFogZone;
    public int Seen, Visible, Skeletal, VertexMesh, VertexDrawn, Sprite, Other, NoMesh, PoseFailed, Opacity, EmptySlot;
    /// <summary>
    /// Fog stays null until fog counts are set, and ToString then prints "fog: not wired" instead
    /// of the six fog counts.
    /// </summary>
    public (int Actors, int Vertices, int NotInZone, int NoBasis, int NoSources, int NoVolumetric)? Fog;
    public ActorStats() { }
    /// <summary>
    /// Timings print with two decimals, so a PrepMs of 1.234 reads 1.23.
    /// </summary>
    public override string ToString()
        => $"actors {Seen} (in a fog zone {InFogZone}), visible {Visible} (outside the frustum {Culled}): skeletal {Skeletal} (Opacity<1 {Opacity}), vertex {VertexDrawn}, third-person weapons {Weapons}; "
         + $"NOT drawn — vertex {VertexMesh}, sprites {Sprite}, other {Other}, without mesh {NoMesh}, pose refused {PoseFailed}, empty slots {EmptySlot}; "
         + $"light: lit {Lit}, sources on actors {LightsAttached}; "
         + (Fog is { } f ? $"fog: actors {f.Actors}, vertices {f.Vertices}, skips: not in zone {f.NotInZone}, no basis {f.NoBasis}, no sources {f.NoSources}, no volumetric {f.NoVolumetric}; " : "fog: not wired; ")
         + $"ms: pose+selection {PrepMs:F2}, light {LightMs:F2}, vertices {EmitMs:F2}";
    /// <summary>
    /// A SortedSet drops duplicate messages and keeps the rest ordered by the default string
    /// comparer.
    /// </summary>
    public readonly SortedSet<string> Problems = new();
}
