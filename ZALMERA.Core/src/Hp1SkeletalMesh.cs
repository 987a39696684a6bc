using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Buffers.Binary;

namespace ZALMERA.UEScript;

public sealed record Hp1SkeletalMesh(
    string Name,
    Hp1Bone[] Bones,
    IReadOnlyDictionary<string, Hp1AnimSequence> Sequences,
    UEVector Scale,
    UEVector Origin,
    int RotPitch, int RotYaw, int RotRoll,
    UEVector RenderExtent)
{
    public string AnimObject { get; init; }
    public Hp1Box PrimitiveBox { get; init; } = default;
    public Hp1Box[] BoundingBoxes { get; init; } = Array.Empty<Hp1Box>();

    // mesh geometry: point table, triangle indirection and the UV wedges
    public UEVector[] Points { get; init; } = Array.Empty<UEVector>();
    public int[] TriVerts { get; init; } = Array.Empty<int>();
    public int[] WedgePoint { get; init; } = Array.Empty<int>();
    public byte[] WedgeU { get; init; } = Array.Empty<byte>();
    public byte[] WedgeV { get; init; } = Array.Empty<byte>();
    public int[] FaceWedges { get; init; } = Array.Empty<int>();
    public int[] FaceMaterial { get; init; } = Array.Empty<int>();
    public int[] MaterialFlags { get; init; } = Array.Empty<int>();
    public int[] MaterialTextureIndex { get; init; } = Array.Empty<int>();
    public string[] TextureLeaf { get; init; } = Array.Empty<string>();
    public string[] TextureOuter { get; init; } = Array.Empty<string>();
    public string[] TexturePath { get; init; } = Array.Empty<string>();

    public int[] RemapAnimVerts { get; init; } = Array.Empty<int>();

    // a second UV set and the wedge list that drives it
    public int[] ExtWedgePoint { get; init; } = Array.Empty<int>();
    public float[] ExtWedgeU { get; init; } = Array.Empty<float>();
    public float[] ExtWedgeV { get; init; } = Array.Empty<float>();

    // the weapon attachment offsets
    public int WeaponBoneIndex { get; init; } = -1;
    public UEVector WeaponAdjustOrigin { get; init; } = default;
    public float[] WeaponAdjustAxis { get; init; } = Array.Empty<float>();

    public int SpecialFaceCount { get; init; } = 0;
    public int SpecialVerts { get; init; } = 0;
    public int ModelVerts { get; init; } = 0;

    public Hp1MeshLod? Lod { get; init; }

    // the deformation weights
    public int[] WeightStart { get; init; } = Array.Empty<int>();
    public int[] WeightNumber { get; init; } = Array.Empty<int>();
    public int[] WeightPoint { get; init; } = Array.Empty<int>();
    public int[] WeightValue { get; init; } = Array.Empty<int>();
    public UEVector[] LocalPoints { get; init; } = Array.Empty<UEVector>();

    // The skinned vertex positions of a single-skeleton mesh at one animation key: each weighted point is rotated by
    // the key's basis, then the track's root position is added when requested and available.
    public UEVector[] ComputePosePointsAtKey(Hp1AnimTrack track, int quatKey, int positionKey, bool applyRootPosition)
    {
        if (Bones.Length != 1)
            throw new NotSupportedException(
                $"{Name}: the pose probe is built only for a single-skeleton mesh, bones {Bones.Length}");
        // An out-of-range rotation key throws, while an out-of-range position key below only drops
        // the root offset to zero.
        if (track.QuaternionCount <= quatKey || quatKey < 0)
            throw new ArgumentOutOfRangeException(nameof(quatKey),
                $"{Name}: rotation keys {track.QuaternionCount}, requested {quatKey}");

        track.DecodeQuaternion(quatKey, out float qx, out float qy, out float qz, out float qw);
        // The quaternion's x, y and z are negated, so the basis is built from its conjugate.
        // Transform reads that basis by columns, and both must change together.
        float[] basis = QuatBasis(-qx, -qy, -qz, qw);
        UEVector root = applyRootPosition && track.PositionCount > positionKey && positionKey >= 0
            ? track.DecodePosition(positionKey) : default;

        UEVector[] posed = new UEVector[Points.Length];
        // With empty weight tables nothing is posed and every point comes back as zero.
        int start = WeightStart.Length != 0 ? WeightStart[0] : 0;
        int count = WeightNumber.Length != 0 ? WeightNumber[0] : 0;
        for (int k = start; k < start + count && k < LocalPoints.Length; k++)
        {
            int point = WeightPoint[k];
            // The unsigned compare rejects negative and too-large point indices in one test. Those
            // weights are skipped, and their points keep the default zero vector.
            if ((uint)point >= (uint)posed.Length) continue;
            posed[point] = Transform(basis, root, LocalPoints[k]);
        }
        return posed;
    }

    // The skinned vertex positions in the reference pose: each bone's basis is composed onto its parent's, and every
    // weighted point comes out as the bone basis applied after the bone's origin.
    public UEVector[] ComputeReferencePosePoints()
    {
        float[][] basis = new float[Bones.Length][];
        UEVector[] origin = new UEVector[Bones.Length];
        for (int b = 0; b < Bones.Length; b++)
        {
            Hp1Bone bone = Bones[b];
            float[] local = QuatBasis(-bone.OrientX, -bone.OrientY, -bone.OrientZ, bone.OrientW);
            // Bone 0 and any bone that names itself as parent are roots. Every other bone reads
            // basis[ParentIndex], so a parent must come before its children in the array, or that
            // basis is still null.
            if (b == 0 || bone.ParentIndex == b)
            {
                basis[b] = local;
                origin[b] = bone.Position;
            }
            else
            {
                float[] parent = basis[bone.ParentIndex];
                basis[b] = Multiply(local, parent);
                // The child origin is the bone position turned by the parent basis and then offset
                // by the parent origin.
                origin[b] = Transform(parent, origin[bone.ParentIndex], bone.Position);
            }
        }

        // With several skeletons the final position is the weighted sum of each skeleton's local posing.
        return SkinPoints(this, basis, b => origin[b]);
    }

    // Skins every point through its deformation weights - each bone's basis applied after that bone's origin, the
    // influences summed. A single-skeleton mesh is the degenerate case with one influence per point.
    public static UEVector[] SkinPoints(Hp1SkeletalMesh m, float[][] basis, Func<int, UEVector> origin)
    {
        UEVector[] posed = new UEVector[m.Points.Length];
        // With no weight starts, neither branch writes anything and every point stays zero.
        int skeletons = m.WeightStart.Length;
        // a single skeleton is the common case, so it skips the per-point accumulation below
        if (skeletons == 1)
        {
            // The count is capped at the point count. Weights are not applied here, and a point
            // listed twice keeps its last write.
            int n1 = Math.Min(m.WeightNumber.Length != 0 ? m.WeightNumber[0] : 0, m.Points.Length);
            int s1 = m.WeightStart[0];
            for (int k = s1; k < s1 + n1 && k < m.LocalPoints.Length; k++)
            {
                int p = m.WeightPoint[k];
                if ((uint)p >= (uint)posed.Length) continue;
                posed[p] = Transform(basis[0], origin(0), m.LocalPoints[k]);
            }
            return posed;
        }

        for (int b = 0; b < skeletons && b < basis.Length; b++)
        {
            int start = m.WeightStart[b];
            int count = b < m.WeightNumber.Length ? m.WeightNumber[b] : 0;
            UEVector bo = origin(b);
            for (int k = start; k < start + count && k < m.LocalPoints.Length; k++)
            {
                int p = m.WeightPoint[k];
                // A point index past the table ends the rest of this skeleton's weights, not just
                // this one.
                if (p >= posed.Length) break;
                // Weights are 16-bit fixed point: 65535 gives 1.0 and 32768 gives about 0.5. A
                // point's influences are summed across skeletons, so a point with no weights stays
                // at zero.
                float w = m.WeightValue[k] * (1f / 65535f);
                UEVector tv = Transform(basis[b], bo, m.LocalPoints[k]);
                posed[p] = new UEVector(posed[p].x + w * tv.x, posed[p].y + w * tv.y, posed[p].z + w * tv.z);
            }
        }
        return posed;
    }

    static float[] QuatBasis(float x, float y, float z, float w) => [
        1f - 2f * (y * y + z * z), 2f * (x * y + w * z), 2f * (x * z - w * y),
        2f * (x * y - w * z), 1f - 2f * (x * x + z * z), 2f * (y * z + w * x),
        2f * (x * z + w * y), 2f * (y * z - w * x), 1f - 2f * (x * x + y * y)
    ];

    static float[] Multiply(float[] a, float[] b)
    {
        float[] m = new float[9];
        // result = b then a : composing a child with its parent basis
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                m[r * 3 + c] = a[r * 3 + 0] * b[0 + c] + a[r * 3 + 1] * b[3 + c] + a[r * 3 + 2] * b[6 + c];
        return m;
    }

    static UEVector Transform(float[] m, UEVector o, UEVector v) =>
        new(m[0] * v.x + m[3] * v.y + m[6] * v.z + o.x,
            m[1] * v.x + m[4] * v.y + m[7] * v.z + o.y,
            m[2] * v.x + m[5] * v.y + m[8] * v.z + o.z);

    public int FindBone(string name)
    {
        for (int i = 0; i < Bones.Length; i++)
            if (Bones[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    public Hp1AnimSequence? FindSequence(string name)
        => name != null && Sequences.TryGetValue(name, out var s) ? s : null;
}
