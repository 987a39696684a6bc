/*
 * Traces an extent box moving from start to end against an upright cylinder widened by the extent,
 * returning the entry time, hit point and normal. A vertical slab between upLo and upHi first
 * gives an entry time bestT1 and an exit time bestT2, with a ±z normal. A quadratic for the side
 * barrel then narrows the same interval and may set a horizontal normal. All arithmetic goes
 * through X87Ext with R rounding each step, and when UEWorldFrameProducer.FastMathWindow is set, R
 * also drops each result to float precision.
 */
using ZALMERA.Core;
using static ZALMERA.Core.X87Ext;

namespace ZALMERA.UEScript;

/// <summary>Cylinder arm of <c>ULevel::ActorLineCheck</c>: vertical-slab and side barrel tests.</summary>
public static partial class ActorCylinderTrace
{
    /// <summary>
    /// If the squared horizontal motion is below VerticalA, the segment is treated as vertical and
    /// no quadratic is solved. If the squared horizontal offset of the hit is below NormalMin, the
    /// barrel normal is left unscaled.
    /// </summary>
    private static readonly float VerticalA = 1e-8f;
    private static readonly float NormalMin = 1e-8f;
    private static X87Ext X(float v) => X87Ext.From(v);
    private static bool Lt(X87Ext a, X87Ext b) => a.CompareTo(b) < 0;

    /// <summary>
    /// cz plus zoff is the slab centre and height its half height. The barrel radius is extent.x +
    /// radius, while the early y rejection uses extent.y + radius. A miss returns default ActorHit.
    /// </summary>
    public static ActorHit LineCheck(UEVector start, UEVector end, UEVector extent, float cx, float cy, float cz, float zoff, float radius, float height)
    {
        bool fast = UEWorldFrameProducer.FastMathWindow;

        X87Ext sx = X(start.x), sy = X(start.y), sz = X(start.z);
        X87Ext ex = X(end.x), ey = X(end.y), ez = X(end.z);
        X87Ext R(X87Ext a) => fast ? X(Round64(a).ToFloat()) : Round64(a);
        X87Ext dZ = R(ez - sz);
        // Time at which the segment crosses a horizontal plane, (plane - sz) / dZ; it is only
        // called when the endpoints lie strictly on opposite sides of that plane.
        float Slab(float plane) => Div64(R(X(plane) - sz), dZ).ToFloat();

        float exH = R(X(extent.z) + X(height)).ToFloat();
        float exR = R(X(extent.y) + X(radius)).ToFloat();
        X87Ext exRe = R(X(extent.x) + X(radius));
        float exRf = exRe.ToFloat();
        // Early rejections: segment entirely beyond one side of the expanded box, no division.
        if (!Lt(sx, R(exRe + X(cx))) && !Lt(ex, R(exRe + X(cx))))
            return default;
        if (!Lt(R(X(cx) - X(exRf)), sx) && !Lt(R(X(cx) - X(exRf)), ex))
            return default;
        if (!Lt(sy, R(X(exR) + X(cy))) && !Lt(ey, R(X(exR) + X(cy))))
            return default;
        if (!Lt(R(X(cy) - X(exR)), sy) && !Lt(R(X(cy) - X(exR)), ey))
            return default;
        X87Ext czOff = R(X(zoff) + X(cz));
        float upLo = R(czOff - X(exH)).ToFloat();
        float upHi = R(czOff + X(exH)).ToFloat();
        // Both endpoints above the top or below the bottom of the slab miss.
        if (!(start.z < upHi) && !(end.z < upHi))
            return default;
        if (!(upLo < start.z) && !(upLo < end.z))
            return default;

        // bestT1 is the entry time and bestT2 the exit time; they start as the whole segment, and
        // each test can only narrow them.
        float bestT1 = 0f, bestT2 = 1f;
        var bestN = UEVector.zero;
        // Top plane: starting below it and ending above sets the exit time. Starting on or above
        // it and ending below sets the entry time, with normal +z.
        if (start.z < upHi)
        {
            if (upHi < end.z)
                bestT2 = Slab(upHi);
        }
        else if (end.z < upHi)
        {
            bestT1 = Slab(upHi);
            bestN = new UEVector(0, 0, 1);
        }

        // Bottom plane, mirrored: starting above and ending below sets the exit time. Starting on
        // or below and ending above sets the entry time, with normal -z.
        if (upLo < start.z)
        {
            if (end.z < upLo)
                bestT2 = Slab(upLo);
        }
        else if (upLo < end.z)
        {
            bestT1 = Slab(upLo);
            bestN = new UEVector(0, 0, -1);
        }

        // Side barrel.
        X87Ext dx = R(sx - X(cx)), dy = R(sy - X(cy));
        // Solves |d + v*t|² = r² in the horizontal plane, where d is the start offset from the
        // axis, v is the horizontal motion and r is exRf. Here aQ = |v|², bQ = 2 v·d, cQ = |d|² -
        // r², and the discriminant is bQ² - 4aQcQ.
        X87Ext a = R(ex - sx), bb = R(ey - sy);
        float vx = a.ToFloat(), vy = bb.ToFloat();
        X87Ext aA = R(R(bb * bb) + R(a * a));
        float aQ = aA.ToFloat();
        X87Ext cA = R(R(bb * dy) + R(a * dx));
        float bQ = R(cA + cA).ToFloat();
        X87Ext cAq = R(R(R(dy * dy) + R(dx * dx)) - R(X(exRf) * X(exRf)));
        float cQ = cAq.ToFloat();
        float d = R(R(X(bQ) * X(bQ)) - R(R(X(cQ) * X(aQ)) * X(4f))).ToFloat();

        // The ray branch runs unless the start lies within the slab and its squared horizontal
        // distance is below r² + 1.
        if (!(cQ < 1f) || !(upLo < start.z) || !(start.z < upHi))
        {
            // A negative discriminant means the line never comes within r of the axis.
            if (d < 0f)
                return default;
            bool hit;
            if (!(aQ < VerticalA))
            {
                // root1 = (sqrt - bQ)/(2aQ) is where the segment leaves the barrel and root2 =
                // -(sqrt + bQ)/(2aQ) is where it enters. Example: a start 50 from the axis moving
                // 100 toward it with r 30 gives aQ 10000, bQ -10000, cQ 1600 and discriminant
                // 36000000, so the roots are 0.8 and 0.2.
                var sqrt = R(Sqrt64(From((double)d)));
                var inv = R(Div64(X(0.5f), X(aQ)));
                X87Ext root1 = R(R(sqrt - X(bQ)) * inv);
                if (Lt(root1, X(bestT2)))
                    bestT2 = root1.ToFloat();
                X87Ext root2 = From(0) - R(R(sqrt + X(bQ)) * inv);
                // A barrel entry at or after the slab entry becomes the entry. Its normal is the
                // hit point's horizontal offset from the axis, scaled to unit length when its
                // squared length is at least NormalMin.
                if (!Lt(root2, X(bestT1)))
                {
                    bestT1 = root2.ToFloat();
                    float hx = R(X(R(X(vx) * root2).ToFloat()) + sx).ToFloat();
                    float hy = R(X(R(X(vy) * root2).ToFloat()) + sy).ToFloat();
                    float fx = R(X(hx) - X(cx)).ToFloat(), fy = R(X(hy) - X(cy)).ToFloat();
                    X87Ext ln = R(R(X(fx) * X(fx)) + R(X(fy) * X(fy)));
                    if (!Lt(ln, X(NormalMin)))
                    {
                        var sq = R(Sqrt64(From(ln.ToDouble())));
                        var r = R(Div64(From(1.0), From(sq.ToDouble())));
                        fx = R(r * X(fx)).ToFloat();
                        fy = R(r * X(fy)).ToFloat();
                    }
                    bestN = new UEVector(fx, fy, 0f);
                }

                // An empty interval means the slab and barrel spans do not overlap on the segment.
                hit = bestT1 < bestT2;
            }
            else
            {
                // For a vertical segment the barrel gives no times, so the trace hits only when
                // the start lies within the radius.
                hit = cQ < 0f;
            }

            if (!hit)
                return default;
            // The reported time is backed off 0.001 and clamped to [0,1]. The hit point is then
            // rebuilt from that time, with its own rounding order per axis.
            var tOut = R(X(bestT1) - X(0.001f));
            if (tOut.Sign < 0)
                tOut = X(0f);
            else if (!Lt(tOut, X(1f)))
                tOut = X(1f);
            float loq = R(ez - sz).ToFloat();
            float lowy = R(ey - sy).ToFloat();
            float hitZ = R(R(tOut * X(loq)) + sz).ToFloat();
            float hitY = R(X(lowy) * tOut).ToFloat();
            hitY = R(X(hitY) + sy).ToFloat();
            float hitX = R(X(vx) * tOut).ToFloat();
            hitX = R(X(hitX) + sx).ToFloat();
            return new ActorHit(true, tOut.ToFloat(), new UEVector(hitX, hitY, hitZ), bestN);
        }

        // Start already inside the cylinder: a hit at time zero only when moving inward.
        if (Lt(R(R(X(vy) * dy) + R(X(vx) * dx)), X(-0.1f)))
            return new ActorHit(true, 0, start, new UEVector(dx.ToFloat(), dy.ToFloat(), 0).normalized);
        return default;
    }
}
