namespace ZALMERA.UEScript;

public sealed partial class UEOcclusion
{
    /// <summary>
    /// Splits one waiting sprite item at a node's plane. The sprite is a screen rectangle at one
    /// view depth, so the plane's distance over its rows is affine in screen x and y, found from
    /// its four unprojected corners: each raster row splits at the x where that distance crosses
    /// zero. The front rows go on to the front child, or, when there is none and the front side is
    /// outside (outside, or a CSG node), become a final item in the node's front slot; the back
    /// rows likewise go to the back child, or to the back slot when outside and not CSG.
    /// </summary>
    private void Filter(HeadlessBspModel m, UEDynItem it, int iNode, int outside)
    {
        Filters++;
        var s = it.Sprite;
        var rows = it.Rows;
        m.RenderNode(iNode, out var nx, out var ny, out var nz, out var nw, out _, out _,
            out var iBack, out var iFront, out _, out _, out _, out _, out var numVertices, out _);
        m.RenderNodeFlags(iNode, out var flags);
        var csg = numVertices != 0 && (flags & (NF_NotCsg | NF_IsNew)) == 0;
        var frontOutside = outside != 0 || csg;
        var backOutside = outside != 0 && !csg;

        float D(UEVector p) => p.z * nz + p.y * ny + p.x * nx - nw;
        float d0 = D(s.P[0]), d1 = D(s.P[1]), d3 = D(s.P[3]), d2 = D(s.P[2]);
        var anyFront = d0 > 0f || d1 > 0f || d2 > 0f || d3 > 0f;
        var anyBack = !(d0 > 0f) || !(d1 > 0f) || !(d2 > 0f) || !(d3 > 0f);

        UESpanRows front = null, back = null;
        if (anyFront && !anyBack) front = rows;
        else if (anyBack && !anyFront) back = rows;
        else
        {
            Splits++;
            // Per screen pixel: the change in distance along x (corner 0 to 1) and along y
            // (corner 0 to 3), measured at pixel centres.
            float w = s.X2 - s.X1, h = s.Y2 - s.Y1;
            float ddx = w != 0f ? (d1 - d0) / w : 0f;
            float ddy = h != 0f ? (d3 - d0) / h : 0f;
            front = NewRows(rows.Y0, rows.Y1, rows.Y1 - rows.Y0);
            back = NewRows(rows.Y0, rows.Y1, rows.Y1 - rows.Y0);
            bool frontAny = false, backAny = false;
            for (var y = rows.Y0; y < rows.Y1; y++)
            {
                var (a, b) = rows.Row(y);
                if (a >= b) continue;
                // distance at pixel x of this row: rowD + ddx * (x + 0.5 - X1)
                float rowD = d0 + ddy * (y + 0.5f - s.Y1);
                float da = rowD + ddx * (a + 0.5f - s.X1), db = rowD + ddx * (b - 0.5f - s.X1);
                bool aFront = da > 0f, bFront = db > 0f;
                if (aFront == bFront)
                {
                    if (aFront) { front.Row(y) = (a, b); frontAny = true; }
                    else { back.Row(y) = (a, b); backAny = true; }
                    continue;
                }
                // The first pixel whose centre lies on the far side of the crossing.
                float cross = s.X1 - 0.5f - rowD / ddx;
                int split = System.Math.Clamp((int)System.MathF.Ceiling(cross), a, b);
                if (aFront)
                {
                    front.Row(y) = (a, split);
                    back.Row(y) = (split, b);
                }
                else
                {
                    back.Row(y) = (a, split);
                    front.Row(y) = (split, b);
                }
                if (front.Row(y).Item1 < front.Row(y).Item2) frontAny = true;
                if (back.Row(y).Item1 < back.Row(y).Item2) backAny = true;
            }
            if (!frontAny) front = null;
            if (!backAny) back = null;
        }

        if (front != null)
        {
            if (iFront != -1) PushSprite(iFront * 2, s, front);
            else if (frontOutside) InsertFinal(iNode * 2, s, front);
        }
        if (back != null)
        {
            if (iBack != -1) PushSprite(iBack * 2, s, back);
            else if (backOutside) InsertFinal(iNode * 2 + 1, s, back);
        }
    }

    private void PushSprite(int slot, UESprite s, UESpanRows rows)
    {
        var d = NewItem();
        d.Sprite = s;
        d.Rows = rows;
        Push(slot, d);
    }
}
