using System;
using System.Collections.Generic;

namespace ZALMERA.UEScript;

// Decal clipping against the model: the saved polygon points are brought into the
// brush's local space with its uncoords.
public static class UEDecalClip
{
    // Largest number of points a clipped polygon may hold.
    private const int MaxPoints = 24;

    // Unordered-compare forms: a NaN operand counts as "less".
    private static bool Lt(float a, float b) => !(a >= b);
    private static bool Le(float a, float b) => !(a > b);

    // Each point is offset by the uncoords' origin and then projected onto its X, Y and Z axes.
    public static List<UEVector> SavedPolyWorld(UESceneNode f, IReadOnlyList<UEVector> view)
    {
        // The output holds one point per input point, in the same order. With origin (1,0,0) and X
        // axis (1,0,0), point (3,0,0) gets x = 2.
        var un = f.Uncoords;
        var world = new List<UEVector>(view.Count);
        foreach (var v in view)
        {
            float dx = v.x - un.Origin.x, dy = v.y - un.Origin.y, dz = v.z - un.Origin.z;
            world.Add(new UEVector(
                dx * un.X.x + dy * un.X.y + dz * un.X.z,
                dx * un.Y.x + dy * un.Y.y + dz * un.Y.z,
                dx * un.Z.x + dy * un.Z.y + dz * un.Z.z));
        }
        return world;
    }

    /// <summary>
    /// Any index other than 0–2 yields v3.
    /// </summary>
    private static UEVector Local(int i, ref LocalVerts r) =>
        i switch { 0 => r.v0, 1 => r.v1, 2 => r.v2, _ => r.v3 };

    /// <summary>
    /// A point's position together with its U and V values.
    /// </summary>
    public readonly struct Point
    {
        public readonly UEVector World;
        public readonly float U;
        public readonly float V;

        public Point(UEVector world, float u, float v)
        {
            World = world;
            U = u;
            V = v;
        }
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields, so this struct cannot be passed to native
    /// code by layout.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct LocalVerts
    {
        public UEVector v0;
        public UEVector v1;
        public UEVector v2;
        public UEVector v3;
    }
}
