/*
 * Tests whether an extent box at a point overlaps a cylinder rotated by the rotator around centre.
 * The point goes into the rotated frame relative to centre, and the world extent is projected on
 * each local axis by summing absolute axis components. Overlap is then decided by comparing
 * squared distances.
 */
using static ZALMERA.Core.X87Ext;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// <c>ULevel::ActorPointCheck</c> for an oriented cylinder: rotated local extent,
/// then a vertical slab and radius overlap test.
/// </summary>
public static class ActorOrientedCylinder
{
    public static bool PointCheckHit(
        UEVector point,
        UEVector extent,
        UEVector centre,
        float radius,
        float width,
        float height,
        UERotator rotation)
    {
        var coords = BrushCoords.Identity;
        coords.DivRotator(rotation.Pitch, rotation.Yaw, rotation.Roll);
        var localPoint = coords.TransformVector(point - centre);

        var localExtent = new UEVector(
            System.Math.Abs(coords.X.x) * extent.x + System.Math.Abs(coords.X.y) * extent.y + System.Math.Abs(coords.X.z) * extent.z,
            System.Math.Abs(coords.Y.x) * extent.x + System.Math.Abs(coords.Y.y) * extent.y + System.Math.Abs(coords.Y.z) * extent.z,
            System.Math.Abs(coords.Z.x) * extent.x + System.Math.Abs(coords.Z.y) * extent.y + System.Math.Abs(coords.Z.z) * extent.z);

        float px = localPoint.x + centre.x;
        float py = localPoint.y + centre.y;
        float pz = localPoint.z + centre.z;
        float dx = centre.x - px;
        float dy = centre.y - py;
        // Adding centre and subtracting it again leaves dx and dy as minus the local x and y, and
        // da as width minus local z. The slab is therefore centred at local z = width with half
        // height localExtent.z + height, the horizontal radius is localExtent.x + radius, and both
        // tests are strict.
        float da = width + centre.z - pz;
        float hit = localExtent.z + height;
        float side = localExtent.x + radius;
        return hit * hit > da * da && side * side > dx * dx + dy * dy;
    }
}
