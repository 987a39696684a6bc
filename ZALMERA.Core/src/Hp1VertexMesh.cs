/*
 * Holds one vertex mesh as an immutable record. The constructor takes the name, the vertex array,
 * the vertex count per frame and the animation frame count. Every other field is an init-only
 * property, so a loader has to set it in the object initializer when the record is created. The
 * mesh cannot be changed afterwards, though the contents of its arrays still can be.
 */
namespace ZALMERA.UEScript;

using System;

/// <summary>
/// Runtime <c>VertexMesh</c> storing model vertices, wedge UVs, polygon attributes,
/// vertex-link data, and level-of-detail state.
/// </summary>
public sealed record Hp1VertexMesh(
    string Name,
    UEVector[] Verts,
    int FrameVerts,
    int AnimFrames)
{
    /// <summary>
    /// Each array property starts as an empty array, so a property the loader never sets reads as
    /// length zero instead of null.
    /// </summary>
    public int[] WedgePoint { get; init; } = Array.Empty<int>();

    public byte[] WedgeU { get; init; } = Array.Empty<byte>();

    public byte[] WedgeV { get; init; } = Array.Empty<byte>();

    public int[] FaceWedges { get; init; } = Array.Empty<int>();

    public int[] FaceMaterial { get; init; } = Array.Empty<int>();

    public int[] MaterialFlags { get; init; } = Array.Empty<int>();

    public int[] MaterialTextureIndex { get; init; } = Array.Empty<int>();

    public string[] TexturePath { get; init; } = Array.Empty<string>();

    public int[] ConnectNumTris { get; init; } = Array.Empty<int>();

    public int[] ConnectOffset { get; init; } = Array.Empty<int>();

    public int[] VertLinks { get; init; } = Array.Empty<int>();

    public int[] SpecialFaceWedges { get; init; } = Array.Empty<int>();

    public int[] SpecialFaceMaterial { get; init; } = Array.Empty<int>();

    public int ModelVerts { get; init; }

    public int SpecialVerts { get; init; }

    public Hp1MeshLod Lod { get; init; }

    public float MeshScaleMax { get; init; }

    public float LodHysteresis { get; init; }

    public float LodStrength { get; init; }

    public int LodMinVerts { get; init; }

    public float LodMorph { get; init; }

    public float LodZDisplace { get; init; }

    public int[] RemapAnimVerts { get; init; } = Array.Empty<int>();

    public int OldFrameVerts { get; init; }

    public UEVector Scale { get; init; }

    public UEVector Origin { get; init; }

    public int RotPitch { get; init; }

    public int RotYaw { get; init; }

    public int RotRoll { get; init; }

    public Hp1Box PrimitiveBox { get; init; }

    /// <summary>
    /// Record equality compares array properties by reference, so two meshes with equal contents
    /// held in separate arrays are not equal.
    /// </summary>
    public Hp1Box[] BoundingBoxes { get; init; } = Array.Empty<Hp1Box>();
}
