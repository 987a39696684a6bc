/*
 * Computes world axis-aligned boxes for actors. Cylinder builds its box directly. OrientedLocalBox
 * and Mesh build a BrushCoords and hand a local box to TransformedBox, which moves all eight
 * corners through it and keeps their per-axis minimum and maximum. Transpose produces the frame
 * Mesh passes on.
 */
using static ZALMERA.Core.X87Ext;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// The boxes the blocking hash files actors under:
/// <list type="bullet">
/// <item>cylinder: <c>(cx&#xB1;radius, cy&#xB1;radius, czOff&#xB1;height)</c> with <c>czOff = location.z + zoff</c>;</item>
/// <item>oriented box: the eight corners of the local box moved through the actor's coordinates;</item>
/// <item>mesh: the scaled mesh bounds, rotated by the mesh and actor rotations and
/// translated to the actor's location plus pre-pivot.</item>
/// </list>
/// </summary>
public static class HashBoxes
{
    /// <summary>
    /// Example: location (10,0,0), radius 5, height 20 and zoff 2 give (5,-5,-18) to (15,5,22).
    /// </summary>
    public static (UEVector min, UEVector max) Cylinder(UEVector location, float radius, float height, float zoff)
    {
        float centerZ = location.z + zoff;
        return (new UEVector(location.x - radius, location.y - radius, centerZ - height),
                new UEVector(location.x + radius, location.y + radius, centerZ + height));
    }

    /// <summary>
    /// Every corner combination is visited, so the per-axis order of boxMin and boxMax does not
    /// matter; the result bounds all eight transformed corners.
    /// </summary>
    public static (UEVector min, UEVector max) TransformedBox(UEVector boxMin, UEVector boxMax, in BrushCoords coords)
    {
        var mn = new UEVector(0, 0, 0);
        var mx = new UEVector(0, 0, 0);
        bool first = true;
        for (int i = 0; i < 2; ++i)
            for (int j = 0; j < 2; ++j)
                for (int k = 0; k < 2; ++k)
                {
                    var c = new UEVector(
                        i == 0 ? boxMin.x : boxMax.x,
                        j == 0 ? boxMin.y : boxMax.y,
                        k == 0 ? boxMin.z : boxMax.z);
                    var t = coords.TransformPoint(c);
                    if (first) { mn = t; mx = t; first = false; }
                    else
                    {
                        mn = new UEVector(Math.Min(mn.x, t.x), Math.Min(mn.y, t.y), Math.Min(mn.z, t.z));
                        mx = new UEVector(Math.Max(mx.x, t.x), Math.Max(mx.y, t.y), Math.Max(mx.z, t.z));
                    }
                }
        return (mn, mx);
    }

    /// <summary>
    /// Builds the transposed frame: rows and columns of the axes are swapped, and the origin
    /// becomes the negated result of TransformVector on the old origin, as MakeHit does in
    /// ActorBoxTrace.
    /// </summary>
    public static BrushCoords Transpose(in BrushCoords c)
    {
        var v = c.TransformVector(c.Origin);
        return new BrushCoords
        {
            Origin = new UEVector(-v.x, -v.y, -v.z),
            X = new UEVector(c.X.x, c.Y.x, c.Z.x),
            Y = new UEVector(c.X.y, c.Y.y, c.Z.y),
            Z = new UEVector(c.X.z, c.Y.z, c.Z.z)
        };
    }

    /// <summary>
    /// Half sizes rx, ry and h around the local origin. The frame's origin is shifted by -location
    /// before MulRotator applies the rotator.
    /// </summary>
    public static (UEVector min, UEVector max) OrientedLocalBox(
        float rx,
        float ry,
        float h,
        UEVector location,
        int pitch,
        int yaw,
        int roll)
    {
        var c = BrushCoords.Identity;
        c.Origin -= location;
        c.MulRotator(pitch, yaw, roll);
        return TransformedBox(new UEVector(-rx, -ry, -h), new UEVector(rx, ry, h), in c);
    }

    public static (UEVector min, UEVector max) Mesh(
        UEVector boundMin,
        UEVector boundMax,
        UEVector meshScale,
        UEVector meshOrigin,
        int rotPitch,
        int rotYaw,
        int rotRoll,
        float drawScale,
        UEVector location,
        UEVector prePivot,
        int pitch,
        int yaw,
        int roll)
    {
        // Bounds are made relative to the mesh origin and scaled per axis by drawScale times
        // meshScale. A negative scale swaps min and max on that axis, which TransformedBox
        // tolerates.
        float contributionX = drawScale * meshScale.x;
        float contributionY = drawScale * meshScale.y;
        float contributionZ = drawScale * meshScale.z;
        var local = new UEVector(
            (boundMin.x - meshOrigin.x) * contributionX,
            (boundMin.y - meshOrigin.y) * contributionY,
            (boundMin.z - meshOrigin.z) * contributionZ);
        var maxima = new UEVector(
            (boundMax.x - meshOrigin.x) * contributionX,
            (boundMax.y - meshOrigin.y) * contributionY,
            (boundMax.z - meshOrigin.z) * contributionZ);
        // The mesh rotation is applied first and the actor rotation second, both through
        // DivRotator, with the origin at location plus prePivot.
        var rot = BrushCoords.Identity;
        rot.DivRotator(rotPitch, rotYaw, rotRoll);
        rot.DivRotator(pitch, yaw, roll);
        rot.Origin = location + prePivot;

        // Actor mesh product = V x inverse(R), not V x R.
        var coords = Transpose(in rot);
        return TransformedBox(local, maxima, in coords);
    }
}
