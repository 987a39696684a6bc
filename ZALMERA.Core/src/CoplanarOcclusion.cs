namespace ZALMERA.UEScript;

/// <summary>
/// The coplanar cut. Coplanar BSP nodes are chained through CoplanarNext (FBspNode.iPlane) and
/// drawn in chain order into the zone's span buffer, so where an earlier occluding polygon of the
/// chain covers a later one, the later one never shows. A depth buffer cannot tell two coplanar
/// polygons apart, so each later polygon is replaced by the pieces of it that no earlier one
/// covers.
/// </summary>
public static class CoplanarOcclusion
{
    const int PF_Invisible = 0x00000001;
    const int PF_NoOcclude = 0x00000047;
    const int PF_Portal = 0x04000000;
    const int PF_Mirrored = 0x08000000;
    /// <summary>Distance, in world units, within which a vertex counts as on an edge.</summary>
    const double OnEdge = 0.01;

    /// <summary>Counts of one cut.</summary>
    public sealed class Stats
    {
        /// <summary>Chains of two or more drawable nodes.</summary>
        public int Chains;
        /// <summary>Nodes cut into pieces, and those of them covered wholly.</summary>
        public int Cut, Hidden;
        /// <summary>Pieces the cut nodes were replaced by.</summary>
        public int Pieces;
    }

    /// <summary>One node of a coplanar chain: its polygon (null when it has none), plane normal,
    /// back and front zone, and the poly flags it is drawn with.</summary>
    public sealed class ChainNode
    {
        public readonly UEVector[] Poly;
        public readonly UEVector Normal;
        public readonly int Zone0, Zone1;
        public readonly int PolyFlags;

        public ChainNode(UEVector[] poly, UEVector normal, int zone0, int zone1, int polyFlags)
        {
            Poly = poly; Normal = normal; Zone0 = zone0; Zone1 = zone1; PolyFlags = polyFlags;
        }
    }

    /// <summary>The node's polygon from the geometry's vertex pool.</summary>
    public static UEVector[] Polygon(StaticGeometry g, int node)
    {
        StaticNode nd = g.Nodes[node];
        int n = nd.NumVertices & 0xFF;
        var poly = new UEVector[n];
        for (int k = 0; k < n; k++) poly[k] = g.Points[g.VertPoolPoints[nd.VertPool + k]];
        return poly;
    }

    /// <summary>Whether the node draws a polygon: a surface in range, three vertices or more and
    /// a surface that is not invisible.</summary>
    public static bool Drawable(StaticGeometry g, int node)
    {
        StaticNode nd = g.Nodes[node];
        return nd.Surf >= 0 && nd.Surf < g.Surfaces.Length && (nd.NumVertices & 0xFF) >= 3
            && (g.Surfaces[nd.Surf].PolyFlags & PF_Invisible) == 0;
    }

    /// <summary>
    /// The cut of the level: drawable nodes some earlier chain node covers, front side, mapped to
    /// their visible pieces (an empty list when wholly covered). The back side of back-drawable
    /// nodes (two-sided or portal) goes into <paramref name="back"/>, that of the other nodes
    /// between two zones into <paramref name="nearBack"/>.
    /// </summary>
    public static Dictionary<int, List<UEVector[]>> Compute(StaticGeometry g, Func<int, int> surfFlags, Stats stats,
        Dictionary<int, List<UEVector[]>> back, Dictionary<int, List<UEVector[]>> nearBack)
    {
        var result = new Dictionary<int, List<UEVector[]>>();
        int total = g.Nodes.Length;
        var hasPrev = new bool[total];
        for (int i = 0; i < total; i++)
        {
            int next = g.Nodes[i].CoplanarNext;
            if (next >= 0 && next < total && next != i) hasPrev[next] = true;
        }
        var ids = new List<int>();
        var chain = new List<ChainNode>();
        for (int start = 0; start < total; start++)
        {
            if (hasPrev[start]) continue;
            ids.Clear();
            chain.Clear();
            // The count bound ends the walk should the links ever loop.
            for (int i = start; i >= 0 && i < total && ids.Count <= total; i = g.Nodes[i].CoplanarNext)
            {
                StaticNode nd = g.Nodes[i];
                bool poly = nd.Surf >= 0 && nd.Surf < g.Surfaces.Length && (nd.NumVertices & 0xFF) >= 3;
                ids.Add(i);
                chain.Add(new ChainNode(poly ? Polygon(g, i) : null, nd.PlaneNormal, nd.Zone0, nd.Zone1,
                    poly ? surfFlags(nd.Surf) : 0));
            }
            if (ids.Count < 2) continue;
            if (stats != null) stats.Chains++;
            for (int k = 1; k < ids.Count; k++)
            {
                int node = ids[k];
                if (!Drawable(g, node)) continue;
                if (Cut(chain, k, false, stats) is { } front) result[node] = front;
                StaticNode nd = g.Nodes[node];
                bool backDrawable = LevelSurfLightmap.BackDrawable(g.Surfaces[nd.Surf].PolyFlags);
                if (!backDrawable && nd.Zone0 == nd.Zone1) continue;
                if (Cut(chain, k, true, stats) is { } behind) (backDrawable ? back : nearBack)[node] = behind;
            }
        }
        return result;
    }

    /// <summary>
    /// The pieces of node <paramref name="idx"/>'s polygon, seen from its front, that no earlier
    /// node of the chain covers; the whole polygon when none does, none when it has no polygon.
    /// <paramref name="stats"/> may be null.
    /// </summary>
    public static List<UEVector[]> Later(List<ChainNode> chain, int idx, Stats stats)
    {
        if (chain[idx].Poly == null) return [];
        return Cut(chain, idx, false, stats) ?? [chain[idx].Poly];
    }

    /// <summary>The visible pieces of one chain node from one side, or null when nothing earlier
    /// in the chain touches it.</summary>
    static List<UEVector[]> Cut(List<ChainNode> chain, int idx, bool fromBack, Stats stats)
    {
        ChainNode me = chain[idx];
        if (me.Poly == null) return null;
        // The viewer sees this side of the plane from the zone on that side.
        int zone = fromBack ? me.Zone0 : me.Zone1;
        var pieces = new List<UEVector[]> { me.Poly };
        bool cut = false;
        for (int j = 0; j < idx && pieces.Count > 0; j++)
        {
            ChainNode o = chain[j];
            if (o.Poly == null || !Occludes(o.PolyFlags)) continue;
            bool sameFacing = UEVector.Dot(o.Normal, me.Normal) > 0f;
            // An earlier node covers this side when the viewer faces its front in the same zone,
            // or its back where it is drawn from behind.
            bool seenFront = sameFacing != fromBack;
            if (seenFront ? o.Zone1 != zone : o.Zone0 != zone || !LevelSurfLightmap.BackDrawable(o.PolyFlags))
                continue;
            var next = new List<UEVector[]>();
            foreach (UEVector[] p in pieces)
                if (Subtract(p, o.Poly, me.Normal, next)) cut = true;
            pieces = next;
        }
        if (!cut) return null;
        if (stats != null)
        {
            stats.Cut++;
            stats.Pieces += pieces.Count;
            if (pieces.Count == 0) stats.Hidden++;
        }
        return pieces;
    }

    /// <summary>The span buffer's rule: occluding polygons are those without PF_NoOcclude bits,
    /// invisible portals and mirrors.</summary>
    static bool Occludes(int flags) =>
        (flags & PF_NoOcclude) == 0
        || (flags & (PF_Portal | PF_Invisible)) == (PF_Portal | PF_Invisible)
        || (flags & PF_Mirrored) != 0;

    /// <summary>
    /// Adds to <paramref name="into"/> the convex pieces of <paramref name="p"/> outside the
    /// convex <paramref name="q"/> (both in the plane of normal <paramref name="n"/>): each edge
    /// of q splits off the part of p beyond it, and what is inside every edge is covered. Returns
    /// whether q covered any of p.
    /// </summary>
    static bool Subtract(UEVector[] p, UEVector[] q, UEVector n, List<UEVector[]> into)
    {
        double cx = 0, cy = 0, cz = 0;
        foreach (UEVector v in q) { cx += v.x; cy += v.y; cz += v.z; }
        cx /= q.Length; cy /= q.Length; cz /= q.Length;
        int before = into.Count;
        UEVector[] inside = p;
        for (int e = 0; e < q.Length && inside != null; e++)
        {
            UEVector a = q[e], b = q[(e + 1) % q.Length];
            double ex = b.x - a.x, ey = b.y - a.y, ez = b.z - a.z;
            // The edge plane: normal n x edge, turned so q's centre lies behind it.
            double px = n.y * ez - n.z * ey, py = n.z * ex - n.x * ez, pz = n.x * ey - n.y * ex;
            double len = Math.Sqrt(px * px + py * py + pz * pz);
            if (len < 1e-9) continue;
            px /= len; py /= len; pz /= len;
            double d = px * a.x + py * a.y + pz * a.z;
            if (px * cx + py * cy + pz * cz - d > 0) { px = -px; py = -py; pz = -pz; d = -d; }
            Split(inside, px, py, pz, d, out UEVector[] outside, out inside);
            if (outside != null) into.Add(outside);
        }
        if (inside == null)
        {
            // Nothing of p lies inside every edge of q: q does not cover it, so p stays whole
            // rather than in the pieces the edges split off.
            into.RemoveRange(before, into.Count - before);
            into.Add(p);
            return false;
        }
        return true;
    }

    /// <summary>Splits a convex polygon by a plane into the part in front of it and the part
    /// behind it (either null when empty).</summary>
    static void Split(UEVector[] poly, double px, double py, double pz, double d,
        out UEVector[] front, out UEVector[] back)
    {
        int n = poly.Length;
        var dist = new double[n];
        bool anyFront = false, anyBack = false;
        for (int i = 0; i < n; i++)
        {
            dist[i] = px * poly[i].x + py * poly[i].y + pz * poly[i].z - d;
            if (dist[i] > OnEdge) anyFront = true;
            else if (dist[i] < -OnEdge) anyBack = true;
        }
        if (!anyBack) { front = anyFront ? poly : null; back = anyFront ? null : poly; return; }
        if (!anyFront) { front = null; back = poly; return; }
        var f = new List<UEVector>(n + 1);
        var b = new List<UEVector>(n + 1);
        for (int i = 0; i < n; i++)
        {
            UEVector cur = poly[i], nxt = poly[(i + 1) % n];
            double dc = dist[i], dn = dist[(i + 1) % n];
            if (dc >= -OnEdge) f.Add(cur);
            if (dc <= OnEdge) b.Add(cur);
            // An edge crossing the plane from one side to the other gains a point on it.
            if (dc > OnEdge && dn < -OnEdge || dc < -OnEdge && dn > OnEdge)
            {
                double t = dc / (dc - dn);
                var m = new UEVector((float)(cur.x + (nxt.x - cur.x) * t), (float)(cur.y + (nxt.y - cur.y) * t),
                    (float)(cur.z + (nxt.z - cur.z) * t));
                f.Add(m);
                b.Add(m);
            }
        }
        front = f.Count >= 3 ? f.ToArray() : null;
        back = b.Count >= 3 ? b.ToArray() : null;
    }
}
