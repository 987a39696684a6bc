namespace ZALMERA.UEScript;

/// <summary>Mesh LOD info.</summary>
public sealed record Hp1MeshLod(
    int CollapsePointCount,
    int[] FaceLevel,
    int[] CollapseWedge,
    float Strength,
    int MinVerts,
    int FrameVerts);
