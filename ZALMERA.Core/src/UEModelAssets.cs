using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>One animation object, fully decoded: reference bones and named sequences with key tracks and notifications.</summary>
public sealed class UEAnimBank
{
    public string pkg, name;
    public string[] boneNames;
    /// <summary>
    /// Taken from the reference bones as stored; the root's parent is not forced to -1 as it is for
    /// the raw skeletal mesh.
    /// </summary>
    public int[] boneParents;
    /// <summary>
    /// BuildAnimBank sorts these by name, ignoring case.
    /// </summary>
    public UEAnimBankSequence[] sequences;
}

public sealed class UEAnimBankSequence
{
    public string name, group;
    public float rate;
    public int startFrame, frameCount;
    public UEAnimBankTrack[] tracks;
    public UEAnimBankNotify[] notifications;
}

public sealed class UEAnimBankTrack
{
    public int numQ, numP, numT;
    /// <summary>
    /// Position x and y are negated when built, and z is kept.
    /// </summary>
    public double[] r, p;                 // xyzw per qkey; xyz per pkey (scale applied)
    public int[] t;                       // key time per key
}

public sealed class UEAnimBankNotify
{
    public double time; public string func;
}

/// <summary>
/// A Mesh/LodMesh export's mesh data in raw form: the vertex and triangle streams, the vertex-animation
/// counts, special geometry, LOD settings, placement and the sequence table. No bones.
/// </summary>
public sealed class UERawVertexMesh
{
    public string name, pkg, objectPath;
    public int frameVerts, animFrames;
    public int numVerts;  public float[] verts;       // xyz model pose
    public int numWedges; public int[] wedgeVertex;  public float[] wedgeU, wedgeV;
    /// <summary>
    /// Three wedge indices per triangle, in file order, with one triMaterial entry per triangle.
    /// </summary>
    public int numTris;   public int[] triWedge;     public int[] triMaterial;
    // Skins — one entry per material binding.
    public int[] materialFlags;                      // per binding
    public int[] materialTexIdx;                     // per binding
    public string[] textures;
    // Special geometry.
    public int[] connectNumTris;                     // per vertex
    public int[] connectOffset;                      // offsets into vertLinks
    public int[] vertLinks;                          // vertex index per entry
    public int[] specialFaceWedges;                  // 3 per face
    public int[] specialFaceMaterial;                // one binding index per face
    public int   modelVerts, specialVerts;
    // LOD settings.
    public float meshScaleMax, lodHysteresis, lodStrength, lodMorph, lodZDisplace;
    public int   lodMinVerts;

    // Frame mapping and placement.
    public int[] remapAnimVerts; public int oldFrameVerts;
    /// <summary>
    /// Parallel arrays: index i describes the same sequence in each.
    /// </summary>
    public string[] seqNames; public int[] seqStart, seqFrames; public float[] seqRate;
    public float[] origin;                                     // xyz, game axes
    public float[] scale;                                      // xyz
    public int[]   rotationOrigin;                             // pitch, yaw, roll
}
