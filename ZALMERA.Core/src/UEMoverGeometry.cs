namespace ZALMERA.UEScript;

/// <summary>
/// Mover brush geometry of a level: the built static geometry plus each mover's node and lightmap ranges.
/// </summary>
public sealed class UEMoverGeometry
{
    public StaticGeometry? Geometry;
    /// <summary>Light bits handed to the lightmap runtime beside the geometry (null: none).</summary>
    public byte[]? LightBits;
    public UEVector[]? LocalOfPoint;
    public UEVector[]? LocalOfVector;
    public readonly List<Mover> Movers = new();
    /// <summary>Per-node index into <see cref="Movers"/>.</summary>
    public int[]? MoverOfNode;
    /// <summary>Problems met while building.</summary>
    public readonly List<string> Problems = new();
    public readonly List<int> PolyOfSurf = new();
    public int PolysWithLightmap, PolysWithoutLightmap;

    /// <summary>
    /// One mover's share of the built geometry: its nodes and its lightmaps, each given as a first
    /// index plus a count.
    /// </summary>
    public sealed class Mover
    {
        public UEObject Actor;
        public int FirstNode, NodeCount, FirstLightMap, LightMapCount;
    }
}
