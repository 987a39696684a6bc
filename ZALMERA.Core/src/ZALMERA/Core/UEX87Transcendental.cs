using System;
using System.Numerics;

namespace ZALMERA.Core;

/// <summary>
/// The x87 transcendental instructions (FSIN, FCOS, FPTAN, FPATAN, F2XM1) and the C runtime
/// functions built on them, on <see cref="X87Ext"/> values. As X87Ext does for arithmetic, each
/// result is worked out exactly (to far more bits than kept) and rounded once, half-even, to the
/// 64-bit significand the instruction delivers. FSIN, FCOS and FPTAN reduce their argument with
/// the FPU's own 66-bit π, so a large argument lands where the chip puts it, not where the true π
/// would; an argument of 2^63 or more is returned unchanged, as the chip leaves it (C2 set).
/// Precision control does not reach the transcendental instructions themselves, only the
/// arithmetic the runtime functions do around them (the <c>pc24</c> arguments).
/// </summary>
public static class UEX87Transcendental
{
    /// <summary>
    /// Set to make callers that memoise transcendental results skip their memo, so every result
    /// is computed afresh.
    /// </summary>
    public static bool NoFastPath;

    /// <summary>Fixed-point fraction bits of the internal computation.</summary>
    const int P = 96;

    /// <summary>The FPU's 66-bit π used for argument reduction: π ≈ Pi66 × 2^-64.</summary>
    static readonly BigInteger Pi66 = (new BigInteger(0xC90FDAA22168C234UL) << 2) | 3;

    /// <summary>π and ln 2 to P + 64 fraction bits.</summary>
    static readonly BigInteger PiFix = ComputePi(P + 64);
    static readonly BigInteger Ln2Fix = ComputeLn2(P + 64);

    /// <summary>FLDL2E: log2(e) rounded to 64 bits.</summary>
    static readonly X87Ext L2E = X87Ext.Round64(X87Ext.FromScaled((BigInteger.One << (2 * (P + 64))) / Ln2Fix * 2 + 1, -(P + 64) - 1));

    // ---- the instructions ----

    /// <summary>FSIN.</summary>
    public static X87Ext Fsin(X87Ext x)
    {
        if (x.IsNaN) return x;
        if (x.IsInfinity) return X87Ext.Indefinite;
        if (x.Sign == 0 || OutOfRange(x)) return x;
        var (k, rm, re) = Reduce(x);
        var (s, c) = SinCos(rm, re);
        return Result((int)k switch { 0 => s, 1 => c, 2 => Neg(s), _ => Neg(c) });
    }

    /// <summary>FCOS.</summary>
    public static X87Ext Fcos(X87Ext x)
    {
        if (x.IsNaN) return x;
        if (x.IsInfinity) return X87Ext.Indefinite;
        if (x.Sign == 0) return X87Ext.From(1);
        if (OutOfRange(x)) return x;
        var (k, rm, re) = Reduce(x);
        var (s, c) = SinCos(rm, re);
        return Result((int)k switch { 0 => c, 1 => Neg(s), 2 => Neg(c), _ => s });
    }

    /// <summary>FPTAN's ST(1) result, tan(x) (the 1.0 it pushes is left out).</summary>
    static X87Ext Fptan(X87Ext x)
    {
        if (x.IsNaN) return x;
        if (x.IsInfinity) return X87Ext.Indefinite;
        if (x.Sign == 0 || OutOfRange(x)) return x;
        var (k, rm, re) = Reduce(x);
        var (s, c) = SinCos(rm, re);
        // Odd quadrants: tan(r + π/2) = -cos r / sin r.
        return ((int)k & 1) == 0 ? Result(Div(s, c)) : Result(Neg(Div(c, s)));
    }

    /// <summary>FPATAN: the angle of the point (x, y), atan(y / x) in the quadrant of the signs,
    /// with the special cases of the instruction for zeros and infinities.</summary>
    public static X87Ext Fpatan(X87Ext y, X87Ext x)
    {
        if (y.IsNaN || x.IsNaN) return X87Ext.PickNaN(y, x);
        bool yNeg = y.IsNegative, xNeg = x.IsNegative;
        if (y.IsInfinity)
        {
            // ±π/4 toward +∞, ±3π/4 toward -∞, ±π/2 for a finite x.
            BigInteger v = x.IsInfinity ? (xNeg ? PiFix * 3 >> 2 : PiFix >> 2) : PiFix >> 1;
            return Result(Signed(v, -(P + 64), yNeg));
        }
        if (y.Sign == 0)
            // ±0 toward +x (or +0), ±π toward -x (or -0).
            return xNeg ? Result(Signed(PiFix, -(P + 64), yNeg)) : y;
        if (x.IsInfinity)
            return xNeg ? Result(Signed(PiFix, -(P + 64), yNeg)) : (yNeg ? X87Ext.NegativeZero : X87Ext.From(0));
        if (x.Sign == 0) return Result(Signed(PiFix >> 1, -(P + 64), yNeg));

        var (ym, ye) = x87Abs(y);
        var (xm, xe) = x87Abs(x);
        // u = min(|y|/|x|, |x|/|y|) ≤ 1.
        bool swap = Cmp(ym, ye, xm, xe) > 0;
        var (nm, ne) = swap ? (xm, xe) : (ym, ye);
        var (dm, de) = swap ? (ym, ye) : (xm, xe);
        var (am, ae) = AtanRatio(nm, ne, dm, de);
        // |y| > |x|: π/2 - atan(|x|/|y|).
        if (swap) (am, ae) = Sub(PiFix >> 1, -(P + 64), am, ae);
        // A point left of the y axis: π - angle.
        if (xNeg) (am, ae) = Sub(PiFix, -(P + 64), am, ae);
        return Result((yNeg ? -am : am, ae));
    }

    // ---- the runtime functions ----

    /// <summary>The runtime's tan: FPTAN, whose result is returned unrounded in ST(0).</summary>
    public static X87Ext AppTan(X87Ext x) => Fptan(x);

    /// <summary>The runtime's atan: FLD1 then FPATAN, atan(x / 1).</summary>
    public static X87Ext AppAtan(X87Ext x) => Fpatan(x, X87Ext.From(1));

    /// <summary>
    /// The runtime's exp: t = x·log2(e) (FLDL2E, FMUL), split into n = FRNDINT(t) and f = t - n,
    /// 2^f = F2XM1(f) + 1, scaled by 2^n (FSCALE). The multiply, subtract and add round to the
    /// precision control: 24 bits when <paramref name="pc24"/>, else 64.
    /// </summary>
    public static X87Ext AppExp(double x, bool pc24)
    {
        X87Ext v = X87Ext.From(x);
        if (v.IsNaN) return v;
        if (v.IsInfinity) return v.IsNegative ? X87Ext.From(0) : v;
        X87Ext t = Pc(v * L2E, pc24);
        if (t.Sign == 0) return X87Ext.From(1);
        BigInteger n = RoundInt(t);
        // Far outside the extended range the result is 0 or infinity whatever the fraction.
        if (BigInteger.Abs(n) > 20000) return n.Sign > 0 ? X87Ext.From(double.PositiveInfinity) : X87Ext.From(0);
        X87Ext f = Pc(t - X87Ext.FromScaled(n, 0), pc24);
        X87Ext h = Pc(F2xm1(f) + X87Ext.From(1), pc24);
        // FSCALE is exact: only the exponent moves.
        return h * X87Ext.FromScaled(BigInteger.One, (int)n);
    }

    /// <summary>
    /// The runtime's acos inline (_CIacos): atan2(√(1 - x²), x) with FMUL, FSUBR and FSQRT
    /// rounded to the precision control (24 bits when <paramref name="pc24"/>) and FPATAN last.
    /// </summary>
    public static X87Ext CIacos(X87Ext x, bool pc24)
    {
        if (x.IsNaN) return x;
        X87Ext sq = Pc(x * x, pc24);
        X87Ext d = Pc(X87Ext.From(1) - sq, pc24);
        X87Ext root = pc24 ? Sqrt(d, 24) : X87Ext.Sqrt64(d);
        return Fpatan(root, x);
    }

    // ---- exact helpers ----

    static X87Ext Pc(X87Ext v, bool pc24) => pc24 ? X87Ext.Round24(v) : X87Ext.Round64(v);

    /// <summary>FSQRT at a precision of <paramref name="bits"/>, rounded once.</summary>
    static X87Ext Sqrt(X87Ext v, int bits)
    {
        if (v.IsNaN) return v;
        if (v.Sign < 0) return X87Ext.Indefinite;
        if (v.Sign == 0 || v.IsInfinity) return v;
        var (m, e) = v.Scaled;
        int n = Math.Max(0, 2 * P - (int)m.GetBitLength());
        if (((e - n) & 1) != 0) n++;
        m <<= n; e -= n;
        BigInteger r = ISqrt(m);
        var exact = r * r == m ? r << 1 : (r << 1) | BigInteger.One;
        var scaled = X87Ext.FromScaled(exact, e / 2 - 1);
        return bits == 24 ? X87Ext.Round24(scaled) : X87Ext.Round64(scaled);
    }

    /// <summary>2^f - 1 for |f| ≤ 1, rounded to 64 bits: z·(1 + z/2! + z²/3! + …) with z = f·ln 2.</summary>
    static X87Ext F2xm1(X87Ext f)
    {
        if (f.Sign == 0) return f;
        var (fm, fe) = f.Scaled;
        // z = f·ln2 as an exact product; its fixed-point form feeds the series.
        BigInteger zm = fm * Ln2Fix;
        int ze = fe - (P + 64);
        BigInteger zf = Shift(zm, ze + P);
        BigInteger one = BigInteger.One << P, sum = one, term = one;
        for (int k = 2; ; k++)
        {
            term = (term * zf >> P) / k;
            if (term.IsZero) break;
            sum += term;
        }
        return Result((zm * sum, ze - P));
    }

    /// <summary>FRNDINT under round-to-nearest: the nearest integer, ties to even.</summary>
    static BigInteger RoundInt(X87Ext t)
    {
        var (m, e) = t.Scaled;
        if (e >= 0) return m << e;
        BigInteger den = BigInteger.One << -e;
        BigInteger q = BigInteger.DivRem(BigInteger.Abs(m), den, out BigInteger r);
        BigInteger twice = r << 1;
        if (twice > den || (twice == den && !q.IsEven)) q++;
        return m.Sign < 0 ? -q : q;
    }

    /// <summary>|x| ≥ 2^63: outside the range FSIN, FCOS and FPTAN reduce.</summary>
    static bool OutOfRange(X87Ext x)
    {
        var (m, e) = x.Scaled;
        return BigInteger.Abs(m).GetBitLength() + e - 1 >= 63;
    }

    /// <summary>
    /// x = k·(π66/2) + r with k the nearest multiple, worked out exactly: r = rm·2^re.
    /// </summary>
    static (BigInteger K, BigInteger Rm, int Re) Reduce(X87Ext x)
    {
        var (m, e) = x.Scaled;
        // π66/2 = Pi66·2^-65. Bring x and the half-period to the common exponent c.
        int c = Math.Min(e, -65);
        BigInteger xm = m << (e - c), hm = Pi66 << (-65 - c);
        // k = round(x / half-period), ties away from zero (a tie cannot happen: π66 is odd).
        BigInteger k = BigInteger.Divide((xm << 1) + (xm.Sign < 0 ? -hm : hm), hm << 1);
        BigInteger rm = xm - k * hm;
        // The quadrant is k mod 4, taken in two's complement so a negative k counts down.
        return (k & 3, rm, c);
    }

    /// <summary>sin r and cos r for |r| ≤ π/4, r = rm·2^re, each as (mantissa, exponent).</summary>
    static ((BigInteger, int) Sin, (BigInteger, int) Cos) SinCos(BigInteger rm, int re)
    {
        // r² at P fraction bits; the sine keeps its relative precision as r·S(r²).
        BigInteger r2 = Shift(rm * rm, 2 * re + P);
        BigInteger one = BigInteger.One << P;
        BigInteger s = one, c = one, ts = one, tc = one;
        for (int k = 1; ; k++)
        {
            ts = -(ts * r2 >> P) / ((2 * k) * (2 * k + 1));
            tc = -(tc * r2 >> P) / ((2 * k - 1) * (2 * k));
            if (ts.IsZero && tc.IsZero) break;
            s += ts; c += tc;
        }
        return ((rm * s, re - P), (c, -P));
    }

    /// <summary>atan(k/32), k = 0..32, at P + 64 fraction bits: the anchors of the reduction.</summary>
    static readonly BigInteger[] AtanAnchors = BuildAtanAnchors();

    static BigInteger[] BuildAtanAnchors()
    {
        const int f = P + 64;
        var t = new BigInteger[33];
        BigInteger one = BigInteger.One << f;
        for (int k = 0; k <= 32; k++)
        {
            // Three halvings, atan u = 2·atan(u / (1 + √(1 + u²))), bring u below 0.1 for the series.
            BigInteger u = (BigInteger)k << (f - 5);
            for (int h = 0; h < 3; h++) u = (u << f) / (one + ISqrt((one << f) + u * u));
            t[k] = AtanSeries(u, f) << 3;
        }
        return t;
    }

    /// <summary>u - u³/3 + u⁵/5 - … at <paramref name="f"/> fraction bits, for a small u.</summary>
    static BigInteger AtanSeries(BigInteger u, int f)
    {
        BigInteger u2 = u * u >> f, sum = u, term = u;
        for (int k = 1; ; k++)
        {
            term = -(term * u2 >> f);
            BigInteger add = term / (2 * k + 1);
            if (add.IsZero) return sum;
            sum += add;
        }
    }

    /// <summary>atan(n/d) for 0 &lt; n ≤ d, as (mantissa, exponent).</summary>
    static (BigInteger, int) AtanRatio(BigInteger nm, int ne, BigInteger dm, int de)
    {
        // u = n/d at P + 64 fraction bits, plus headroom for a small ratio.
        int extra = Math.Max(0, (int)(dm.GetBitLength() + de) - (int)(nm.GetBitLength() + ne));
        int f = P + 64 + extra;
        BigInteger u = Shift(nm, ne - de + f) / dm;
        if (extra >= 5)
            // A ratio below 1/16: the series alone, u·(1 - u²/3 + …) keeping its relative precision.
            return (AtanSeries(u, f), -f);
        // atan u = atan c + atan((u - c)/(1 + u·c)) with c = k/32 the nearest anchor, so the
        // remaining argument is below 1/64.
        const int g = P + 64;
        u >>= extra;
        BigInteger one = BigInteger.One << g;
        int k = (int)((u + (BigInteger.One << (g - 6))) >> (g - 5));
        BigInteger c = (BigInteger)k << (g - 5);
        BigInteger t = ((u - c) << g) / (one + (u * c >> g));
        return (AtanAnchors[k] + AtanSeries(t, g), -g);
    }

    static (BigInteger, int) x87Abs(X87Ext v) { var (m, e) = v.Scaled; return (BigInteger.Abs(m), e); }

    static int Cmp(BigInteger am, int ae, BigInteger bm, int be)
    {
        int c = Math.Min(ae, be);
        return (am << (ae - c)).CompareTo(bm << (be - c));
    }

    static (BigInteger, int) Sub(BigInteger am, int ae, BigInteger bm, int be)
    {
        int c = Math.Min(ae, be);
        return ((am << (ae - c)) - (bm << (be - c)), c);
    }

    static (BigInteger, int) Div((BigInteger M, int E) a, (BigInteger M, int E) b)
    {
        // P + 64 quotient bits beyond the divisor's length.
        int n = Math.Max(0, P + 64 + (int)b.M.GetBitLength() - (int)a.M.GetBitLength());
        BigInteger q = BigInteger.DivRem(BigInteger.Abs(a.M) << n, BigInteger.Abs(b.M), out BigInteger r);
        // A sticky low bit marks an inexact quotient so the final rounding never sees a false tie.
        q = r.IsZero ? q << 1 : (q << 1) | BigInteger.One;
        return ((a.M.Sign < 0) != (b.M.Sign < 0) ? -q : q, a.E - n - b.E - 1);
    }

    static (BigInteger, int) Neg((BigInteger M, int E) v) => (-v.M, v.E);

    static (BigInteger, int) Signed(BigInteger m, int e, bool neg) => (neg ? -m : m, e);

    static BigInteger Shift(BigInteger m, int by) => by >= 0 ? m << by : m >> -by;

    /// <summary>
    /// Rounds a value computed far beyond 64 bits to the 64-bit significand, with a sticky bit
    /// below it: the computed value is never exact, so it must never read as a tie.
    /// </summary>
    static X87Ext Result((BigInteger M, int E) v)
    {
        if (v.M.IsZero) return X87Ext.From(0);
        BigInteger mag = (BigInteger.Abs(v.M) << 1) | BigInteger.One;
        return X87Ext.Round64(X87Ext.FromScaled(v.M.Sign < 0 ? -mag : mag, v.E - 1));
    }

    static BigInteger ISqrt(BigInteger n)
    {
        if (n.IsZero) return n;
        // Seeded from the double root of the top bits, a little above the true root, so the
        // Newton steps only descend and the first step that fails to decrease marks ⌊√n⌋.
        int shift = Math.Max(0, (int)n.GetBitLength() - 100) & ~1;
        BigInteger x = (new BigInteger(Math.Sqrt((double)(n >> shift))) + 2) << (shift / 2);
        while (true) { BigInteger y = (x + n / x) >> 1; if (y >= x) return x; x = y; }
    }

    /// <summary>π = 16·atan(1/5) - 4·atan(1/239) at <paramref name="bits"/> fraction bits.</summary>
    static BigInteger ComputePi(int bits)
    {
        int g = bits + 16;
        BigInteger pi = 16 * AtanInv(5, g) - 4 * AtanInv(239, g);
        return pi >> 16;
    }

    /// <summary>ln 2 = 2·atanh(1/3) at <paramref name="bits"/> fraction bits.</summary>
    static BigInteger ComputeLn2(int bits)
    {
        int g = bits + 16;
        BigInteger x = (BigInteger.One << g) / 3, x2 = x * x >> g, term = x, sum = 0;
        for (int k = 0; !term.IsZero; k++) { sum += term / (2 * k + 1); term = term * x2 >> g; }
        return (2 * sum) >> 16;
    }

    /// <summary>atan(1/n) at <paramref name="g"/> fraction bits.</summary>
    static BigInteger AtanInv(int n, int g)
    {
        BigInteger term = (BigInteger.One << g) / n, sum = 0;
        int n2 = n * n;
        for (int k = 0; !term.IsZero; k++)
        {
            BigInteger t = term / (2 * k + 1);
            sum += (k & 1) == 0 ? t : -t;
            term /= n2;
        }
        return sum;
    }
}
