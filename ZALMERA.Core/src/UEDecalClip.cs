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
    /// Clips a decal quad (corners relative to the surface base, in the order the attach writes
    /// them) against a drawn polygon given in world space: every polygon edge, together with the
    /// view origin, bounds a plane the piece must stay inside. Each surviving point carries U and
    /// V, its distances from corner 0 along the edges to corners 1 and 3. Fills
    /// <paramref name="clip"/> and returns its count; 0 means the decal misses the polygon.
    /// </summary>
    public static int Clip(UEVector normal, UEVector basePoint, UEVector v0, UEVector v1, UEVector v2, UEVector v3,
        float drawScale, UEVector viewOrigin, List<UEVector> saved, List<Point> clip)
    {
        clip.Clear();
        if (saved == null || saved.Count < 3) return 0;
        var r = new LocalVerts
        {
            v0 = basePoint + v0, v1 = basePoint + v1, v2 = basePoint + v2, v3 = basePoint + v3,
        };
        var pts = new List<UEVector>(MaxPoints);
        for (int i = 0; i < 4; i++) pts.Add(Local(i, ref r));
        var next = new List<UEVector>(MaxPoints);

        // The polygon's centre decides which side of each edge plane is inside.
        UEVector centre = UEVector.zero;
        foreach (var p in saved) centre += p;
        centre = centre * (1f / saved.Count);

        for (int e = 0; e < saved.Count && pts.Count > 0; e++)
        {
            UEVector a = saved[e], b = saved[(e + 1) % saved.Count];
            // The plane through the eye and the edge; when the eye lies in the surface's plane,
            // the plane through the edge along the surface normal.
            UEVector n = UEVector.Cross(a - viewOrigin, b - viewOrigin);
            UEVector o = viewOrigin;
            if (UEVector.Dot(n, n) == 0f || UEVector.Dot(n, centre - o) == 0f) { n = UEVector.Cross(b - a, normal); o = a; }
            float sc = UEVector.Dot(n, centre - o);
            if (sc == 0f || float.IsNaN(sc)) continue;   // a degenerate edge bounds nothing
            if (sc < 0f) n = -n;

            next.Clear();
            for (int i = 0; i < pts.Count; i++)
            {
                UEVector p = pts[i], q = pts[(i + 1) % pts.Count];
                float dp = UEVector.Dot(n, p - o), dq = UEVector.Dot(n, q - o);
                bool pin = Le(0f, dp), qin = Le(0f, dq);
                if (pin && next.Count < MaxPoints) next.Add(p);
                if (pin != qin && next.Count < MaxPoints)
                {
                    float t = dp / (dp - dq);
                    next.Add(p + (q - p) * t);
                }
            }
            (pts, next) = (next, pts);
            if (pts.Count < 3) pts.Clear();
        }
        if (pts.Count < 3) return 0;

        UEVector eu = r.v1 - r.v0, ev = r.v3 - r.v0;
        float lu = (float)Math.Sqrt(UEVector.Dot(eu, eu)), lv = (float)Math.Sqrt(UEVector.Dot(ev, ev));
        if (!Lt(0f, lu) || !Lt(0f, lv)) return 0;
        foreach (var p in pts)
        {
            UEVector d = p - r.v0;
            clip.Add(new Point(p, UEVector.Dot(d, eu) / lu, UEVector.Dot(d, ev) / lv));
        }
        return clip.Count;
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
