namespace ZALMERA.UEScript;

/// <summary>
/// Draw order of a mesh actor's triangles for the styles that are drawn without depth writes:
/// such triangles must be drawn back to front in the view they are seen from.
/// </summary>
public static class MeshTriangleOrder
{
    const int STY_Translucent = 3;
    const int PF_Translucent = 0x00000004;
    const int PF_TwoSided = 0x00000100;
    /// <summary>Flags DrawLodMesh gives an actor with Opacity below 1.</summary>
    const int PF_OpacityBlend = 0x10000004;

    /// <summary>
    /// The poly flags an actor's style and opacity add to its mesh: 0x10000004 when the opacity is
    /// below 1, PF_Translucent for the translucent style, otherwise none.
    /// </summary>
    public static int ActorPolyFlags(int style, float opacity)
    {
        if (opacity < 1f) return PF_OpacityBlend;
        return style == STY_Translucent ? PF_Translucent : 0;
    }

    /// <summary>
    /// Triangle indices in drawing order, farthest first; equal keys keep mesh order. The key is
    /// the view depth of the triangle's three corners summed; for the viewer's own actor, whose
    /// triangles lie around the eye, it is their summed distance from the eye instead. With
    /// bTwoSidedBias (<paramref name="twoSided"/>) a triangle facing away from the eye is sorted
    /// as if it lay <paramref name="head"/> units farther, so back faces go before the front
    /// faces around them. Nothing is culled: the draw culls by material. <paramref name="noZ"/>
    /// is the <see cref="ActorPolyFlags"/> result that called for the order, and
    /// <paramref name="matFlags"/> the materials' poly flags (two-sided materials take no bias).
    /// </summary>
    public static int[] Order(UESceneNode frame, int[] triWedge, int[] wedgeVertex, int[] triMaterial,
        int[] matFlags, UEVector[] pts, int noZ, bool twoSided, float head, bool viewerOwned)
    {
        BrushCoords c = frame.Coords;
        UEVector eye = c.Origin;
        int tris = triWedge.Length / 3;
        var keys = new float[tris];
        var order = new int[tris];
        for (int t = 0; t < tris; t++)
        {
            order[t] = t;
            float key = 0f;
            for (int k = 0; k < 3; k++)
            {
                UEVector p = pts[wedgeVertex[triWedge[t * 3 + k]]];
                var v = new UEVector(p.x - eye.x, p.y - eye.y, p.z - eye.z);
                key += viewerOwned ? MathF.Sqrt(UEVector.Dot(v, v)) : UEVector.Dot(v, c.Z);
            }
            if (twoSided)
            {
                int mat = triMaterial != null && t < triMaterial.Length ? triMaterial[t] : 0;
                int flags = matFlags != null && mat >= 0 && mat < matFlags.Length ? matFlags[mat] : 0;
                if ((flags & PF_TwoSided) == 0 && FacesAway(pts, wedgeVertex, triWedge, t, eye)) key += head * 3f;
            }
            keys[t] = key;
        }
        // Array.Sort is not stable, so ties fall back to the triangle index.
        Array.Sort(order, (p, q) => keys[p] != keys[q] ? keys[q].CompareTo(keys[p]) : p.CompareTo(q));
        return order;
    }

    /// <summary>Whether the triangle's winding normal, (b - a) x (c - a), points away from the
    /// eye.</summary>
    static bool FacesAway(UEVector[] pts, int[] wedgeVertex, int[] triWedge, int t, UEVector eye)
    {
        UEVector a = pts[wedgeVertex[triWedge[t * 3]]];
        UEVector b = pts[wedgeVertex[triWedge[t * 3 + 1]]];
        UEVector d = pts[wedgeVertex[triWedge[t * 3 + 2]]];
        float e1x = b.x - a.x, e1y = b.y - a.y, e1z = b.z - a.z;
        float e2x = d.x - a.x, e2y = d.y - a.y, e2z = d.z - a.z;
        float nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
        return nx * (a.x - eye.x) + ny * (a.y - eye.y) + nz * (a.z - eye.z) > 0f;
    }
}
