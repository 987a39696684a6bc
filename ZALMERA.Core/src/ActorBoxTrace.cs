/*
 * Sweeps an axis-aligned extent box along a segment against a rotated box, and also tests one
 * extent box at a point against it. Both checks build a BrushCoords from the rotator with
 * DivRotator and move the query into that frame. They turn the world extent into a local one by
 * summing absolute axis components, so the query stays an axis-aligned box in local space.
 * LineCheck first runs OverlapPenetration on the start; otherwise it clips the segment against the
 * six faces of the grown box through BoxFace, which share the best time, location and normal by
 * ref. MakeHit maps the result back through the inverted frame, using the Round64-rounded X87Ext
 * arithmetic of PointBy64 and VectorBy64.
 */
using static ZALMERA.Core.X87Ext;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// <c>ULevel::ActorLineCheck</c> and <c>ActorPointCheck</c> against an oriented box:
/// the segment or point is moved into the box's local frame, tested against the box
/// grown by the local extent, and the hit is moved back to world space.
/// </summary>
public static class ActorBoxTrace
{
    /// <summary>
    /// Box form of the cylinder shape, centred on the local origin with half sizes radius, width
    /// and height; width falls back to radius only when it is exactly zero. For example radius 10,
    /// width 0 and height 20 give the box from (-10,-10,-20) to (10,10,20).
    /// </summary>
    public static ActorHit LineCheck(UEVector start, UEVector end, UEVector extent, UEVector centre, float radius, float width, float height, UERotator rotation)
    {
        var half = new UEVector(radius, width != 0f ? width : radius, height);
        return LineCheck(start, end, extent, centre, -half, half, rotation);
    }

    /// <summary>
    /// boxLo and boxHi are in the box's local frame around centre. A miss returns default ActorHit;
    /// a hit carries a time along the segment in [0,1), plus a world location and normal.
    /// </summary>
    public static ActorHit LineCheck(UEVector start, UEVector end, UEVector extent, UEVector centre, UEVector boxLo, UEVector boxHi, UERotator rotation)
    {
        var coords = BrushCoords.Identity;
        coords.DivRotator(rotation.Pitch, rotation.Yaw, rotation.Roll);
        coords.Origin = centre;
        // PointBy64 subtracts the origin before rotating, so Origin must be set before these calls
        // for start and end to come out relative to centre.
        var localStart = PointBy64(start, in coords);
        var localEnd = PointBy64(end, in coords);
        // Each local half size is the world extent projected on that local axis, |axis.x|*ex +
        // |axis.y|*ey + |axis.z|*ez, so an axis-aligned local box encloses the rotated query box.
        // With unrotated axes this equals extent.
        var localExtent = new UEVector(
            System.Math.Abs(coords.X.x) * extent.x + System.Math.Abs(coords.X.y) * extent.y + System.Math.Abs(coords.X.z) * extent.z,
            System.Math.Abs(coords.Y.x) * extent.x + System.Math.Abs(coords.Y.y) * extent.y + System.Math.Abs(coords.Y.z) * extent.z,
            System.Math.Abs(coords.Z.x) * extent.x + System.Math.Abs(coords.Z.y) * extent.y + System.Math.Abs(coords.Z.z) * extent.z);

        // Starting inside: only a move that gets deeper counts, as a hit at time zero.
        if (OverlapPenetration(localStart, localExtent, boxLo, boxHi, out float startDepth, out var startNormal))
        {
            // Leaving or sliding along the box is free: if the end no longer overlaps, or is no
            // deeper than the start, the trace reports no hit.
            if (OverlapPenetration(localEnd, localExtent, boxLo, boxHi, out float endDepth, out _) && startDepth < endDepth)
            {
                // The contact is the start clamped into the unexpanded box, which is its nearest
                // point in that box; the normal is the shallowest face found at the start.
                var contact = new UEVector(
                    System.Math.Clamp(localStart.x, boxLo.x, boxHi.x),
                    System.Math.Clamp(localStart.y, boxLo.y, boxHi.y),
                    System.Math.Clamp(localStart.z, boxLo.z, boxHi.z));
                return MakeHit(0f, contact, startNormal, in coords);
            }

            return default;
        }

        // The box grown by the local extent turns the swept box into a swept point, so each of the
        // six faces can be tested against the segment alone.
        var grownHi = new UEVector(boxHi.x + localExtent.x, boxHi.y + localExtent.y, boxHi.z + localExtent.z);
        var grownLo = new UEVector(boxLo.x - localExtent.x, boxLo.y - localExtent.y, boxLo.z - localExtent.z);
        // time starts at 1 and each accepted face lowers it, so a face wins only when it is
        // crossed before every face accepted so far.
        float time = 1f;
        var location = UEVector.zero;
        var normal = UEVector.zero;
        // Operands are ordered so that distA - distB is how far the start lies outside that face
        // and deltaA - deltaB is the motion toward it. For the -x face these are grownLo.x -
        // start.x and end.x - start.x; for the +x face they are start.x - grownHi.x and start.x -
        // end.x.
        BoxFace(grownLo.x, localStart.x, localEnd.x, localStart.x, new UEVector(-1f, 0f, 0f), localStart, localEnd, localExtent, grownLo, grownHi, ref time, ref location, ref normal);
        BoxFace(localStart.x, grownHi.x, localStart.x, localEnd.x, new UEVector(1f, 0f, 0f), localStart, localEnd, localExtent, grownLo, grownHi, ref time, ref location, ref normal);
        BoxFace(grownLo.y, localStart.y, localEnd.y, localStart.y, new UEVector(0f, -1f, 0f), localStart, localEnd, localExtent, grownLo, grownHi, ref time, ref location, ref normal);
        BoxFace(localStart.y, grownHi.y, localStart.y, localEnd.y, new UEVector(0f, 1f, 0f), localStart, localEnd, localExtent, grownLo, grownHi, ref time, ref location, ref normal);
        BoxFace(grownLo.z, localStart.z, localEnd.z, localStart.z, new UEVector(0f, 0f, -1f), localStart, localEnd, localExtent, grownLo, grownHi, ref time, ref location, ref normal);
        BoxFace(localStart.z, grownHi.z, localStart.z, localEnd.z, new UEVector(0f, 0f, 1f), localStart, localEnd, localExtent, grownLo, grownHi, ref time, ref location, ref normal);
        // BoxFace only stores a time below the current one, so a time still equal to 1 means no
        // face was crossed.
        if (time == 1f)
            return default;
        return MakeHit(time, location, normal, in coords);
    }

    /// <summary>
    /// Tests one face of the grown box, given by its outward normal n, and on an earlier crossing
    /// updates time, location and hitNormal. Example in local space with box -1..1, zero extent,
    /// start x -3 and end x 1 on the -x face: dist is 2, delta is 4 and 2 &lt; 4*1, so t is 0.5.
    /// The probe at x -1, nudged to -0.999, lies inside, so time becomes 0.499 and location x
    /// becomes -1.004.
    /// </summary>
    private static void BoxFace(float distA, float distB, float deltaA, float deltaB, UEVector n, UEVector start, UEVector end, UEVector extent, UEVector boxMin, UEVector boxMax, ref float time, ref UEVector location, ref UEVector hitNormal)
    {
        float delta = deltaA - deltaB;
        double dist64 = (double)distA - distB;
        float dist = (float)dist64;
        // A start more than 0.003 past this face's plane on the inner side is not in front of it,
        // so the face is skipped; starts within that tolerance still count, with dist clamped to 0
        // below.
        if (!(dist64 > -0.003f))
            return;
        // Requires motion toward the face and a crossing before the current best time. Comparing
        // dist with delta*time before dividing means a zero or negative delta is rejected without
        // a division.
        if (!((0f < dist ? dist : 0f) < (double)delta * time))
            return;
        float t = dist / delta;
        if (t < 0f)
            t = 0f;
        // The crossing must land on the face itself: the point at t, nudged 0.001 against n so it
        // sits just inside, must lie strictly within all six bounds of the grown box.
        var probe = PointAt(start, end, t);
        float px = probe.x - 0.001f * n.x;
        float py = probe.y - 0.001f * n.y;
        float pz = probe.z - 0.001f * n.z;
        if (!(boxMin.x < px) || !(px < boxMax.x) || !(boxMin.y < py) || !(py < boxMax.y) || !(boxMin.z < pz) || !(pz < boxMax.z))
            return;
        // The reported time is backed off 0.001 along the segment, but never below 0, so the moved
        // box stops just short of the face.
        t -= 0.001f;
        if (t < 0f)
            t = 0f;
        time = t;
        var at = PointAt(start, end, t);
        // push is the local extent along the face axis; subtracting n*push moves the location from
        // the swept box's centre to its side touching the face.
        float push = System.Math.Abs(n.x) * extent.x + System.Math.Abs(n.y) * extent.y + System.Math.Abs(n.z) * extent.z;
        location = new UEVector(at.x - n.x * push, at.y - n.y * push, at.z - n.z * push);
        hitNormal = n;
    }

    private static UEVector PointAt(UEVector start, UEVector end, float t)
    {
        float s = 1f - t;
        return new UEVector(start.x * s + end.x * t, start.y * s + end.y * t, start.z * s + end.z * t);
    }

    public static (bool hit, UEVector location, UEVector normal) PointCheck(UEVector point, UEVector extent, UEVector centre, float radius, float width, float height, UERotator rotation)
    {
        var half = new UEVector(radius, width != 0f ? width : radius, height);
        return PointCheck(point, extent, centre, -half, half, rotation);
    }

    /// <summary>
    /// Unlike LineCheck, the point enters the local frame through TransformVector on point -
    /// centre. The world contact is centre plus the contact rotated back; on a miss, location and
    /// normal are zero.
    /// </summary>
    public static (bool hit, UEVector location, UEVector normal) PointCheck(UEVector point, UEVector extent, UEVector centre, UEVector boxLo, UEVector boxHi, UERotator rotation)
    {
        var coords = BrushCoords.Identity;
        coords.DivRotator(rotation.Pitch, rotation.Yaw, rotation.Roll);
        var localPoint = coords.TransformVector(point - centre);
        var localExtent = new UEVector(
            System.Math.Abs(coords.X.x) * extent.x + System.Math.Abs(coords.X.y) * extent.y + System.Math.Abs(coords.X.z) * extent.z,
            System.Math.Abs(coords.Y.x) * extent.x + System.Math.Abs(coords.Y.y) * extent.y + System.Math.Abs(coords.Y.z) * extent.z,
            System.Math.Abs(coords.Z.x) * extent.x + System.Math.Abs(coords.Z.y) * extent.y + System.Math.Abs(coords.Z.z) * extent.z);
        // The depth is discarded; only the shallowest face's normal is kept.
        if (!OverlapPenetration(localPoint, localExtent, boxLo, boxHi, out _, out var normal))
            return (false, UEVector.zero, UEVector.zero);
        // Clamping into the box leaves the point unchanged when it already lies inside.
        var contact = new UEVector(
            System.Math.Clamp(localPoint.x, boxLo.x, boxHi.x),
            System.Math.Clamp(localPoint.y, boxLo.y, boxHi.y),
            System.Math.Clamp(localPoint.z, boxLo.z, boxHi.z));
        // ToWorldVector multiplies by the transposed axes, which undoes the DivRotator rotation
        // for orthonormal axes, so both contact and normal return to world orientation.
        return (true, centre + ToWorldVector(contact, in coords), ToWorldVector(normal, in coords));
    }

    /// <summary>
    /// Overlap of the box point±extent with lo..hi; a touch, or an overlap of at most 0.003 on any
    /// axis, counts as separate. On overlap, penetration is the smallest depth needed to push the
    /// box out through one face, and normal is that face's outward direction.
    /// </summary>
    private static bool OverlapPenetration(UEVector point, UEVector extent, UEVector lo, UEVector hi, out float penetration, out UEVector normal)
    {
        float minX = point.x - extent.x;
        float maxX = point.x + extent.x;
        float minY = point.y - extent.y;
        float maxY = point.y + extent.y;
        float minZ = point.z - extent.z;
        float maxZ = point.z + extent.z;
        if (maxX <= lo.x + 0.003f || hi.x - 0.003f <= minX
            || maxY <= lo.y + 0.003f || hi.y - 0.003f <= minY
            || maxZ <= lo.z + 0.003f || hi.z - 0.003f <= minZ)
        {
            penetration = 0f;
            normal = UEVector.zero;
            return false;
        }

        // Shallowest face wins; ties keep the earlier face.
        penetration = hi.z - minZ;
        normal = new UEVector(0f, 0f, 1f);
        Choose(maxZ - lo.z, new UEVector(0f, 0f, -1f), ref penetration, ref normal);
        Choose(hi.y - minY, new UEVector(0f, 1f, 0f), ref penetration, ref normal);
        Choose(maxY - lo.y, new UEVector(0f, -1f, 0f), ref penetration, ref normal);
        Choose(hi.x - minX, new UEVector(1f, 0f, 0f), ref penetration, ref normal);
        Choose(maxX - lo.x, new UEVector(-1f, 0f, 0f), ref penetration, ref normal);
        return true;
    }

    /// <summary>
    /// Replaces only on a strictly smaller depth.
    /// </summary>
    private static void Choose(float candidate, UEVector candidateNormal, ref float penetration, ref UEVector normal)
    {
        if (candidate >= penetration)
            return;
        penetration = candidate;
        normal = candidateNormal;
    }

    /// <summary>
    /// Inverts the local frame: the axes are transposed and the origin becomes the negated rotated
    /// centre. For orthonormal axes, PointBy64 through it yields the local point rotated back plus
    /// centre, while VectorBy64 only rotates the normal back.
    /// </summary>
    private static ActorHit MakeHit(float time, UEVector localLocation, UEVector localNormal, in BrushCoords local)
    {
        var v = VectorBy64(local.Origin, in local);
        var world = new BrushCoords
        {
            Origin = new UEVector(-v.x, -v.y, -v.z),
            X = new UEVector(local.X.x, local.Y.x, local.Z.x),
            Y = new UEVector(local.X.y, local.Y.y, local.Z.y),
            Z = new UEVector(local.X.z, local.Y.z, local.Z.z)
        };
        return new ActorHit(true, time, PointBy64(localLocation, in world), VectorBy64(localNormal, in world));
    }

    private static UEVector ToWorldVector(UEVector v, in BrushCoords local)
    {
        return new UEVector(
            v.x * local.X.x + v.y * local.Y.x + v.z * local.Z.x,
            v.x * local.X.y + v.y * local.Y.y + v.z * local.Z.y,
            v.x * local.X.z + v.y * local.Y.z + v.z * local.Z.z);
    }

    private static X87Ext X87(float v) => X87Ext.From(v);

    /// <summary>
    /// Dot product evaluated as ((x*a.x + y*a.y) + z*a.z), with every product and sum passed
    /// through Round64 before the final conversion to float; the grouping and each rounding step
    /// shape the result, so reordering can change it.
    /// </summary>
    private static float Dot64(X87Ext x, X87Ext y, X87Ext z, UEVector a)
    {
        X87Ext R(X87Ext v) => Round64(v);
        return R(R(R(x * X87(a.x)) + R(y * X87(a.y))) + R(z * X87(a.z))).ToFloat();
    }

    /// <summary>
    /// Subtracts the origin in X87Ext, rounding each difference, then dots the result with the
    /// three axes to take a world point into the frame.
    /// </summary>
    private static UEVector PointBy64(UEVector p, in BrushCoords c)
    {
        X87Ext px = Round64(X87(p.x) - X87(c.Origin.x));
        X87Ext py = Round64(X87(p.y) - X87(c.Origin.y));
        X87Ext pz = Round64(X87(p.z) - X87(c.Origin.z));
        return new UEVector(Dot64(px, py, pz, c.X), Dot64(px, py, pz, c.Y), Dot64(px, py, pz, c.Z));
    }

    /// <summary>
    /// Same as PointBy64 without the origin subtraction, for directions.
    /// </summary>
    private static UEVector VectorBy64(UEVector v, in BrushCoords c)
    {
        return new UEVector(
            Dot64(X87(v.x), X87(v.y), X87(v.z), c.X),
            Dot64(X87(v.x), X87(v.y), X87(v.z), c.Y),
            Dot64(X87(v.x), X87(v.y), X87(v.z), c.Z));
    }
}
