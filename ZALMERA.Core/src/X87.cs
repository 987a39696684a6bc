/*
 * Emulates x87 floating-point results for scalar and UEVector math. Operations run on X87Ext
 * values, and each intermediate is rounded either to 24 bits or via Round64, chosen per call by
 * the shared Window flag. Plain add, sub, mul, div and sqrt run as float and fall back to X87Ext
 * only on a NaN result. Dot, cross, lerp, mirror and inversion fix the order and rounding of every
 * step. Finite inputs take double-based cast chains, while NaN or infinity takes the step-by-step
 * X87Ext route. Integer and angle helpers end in Ftol.
 */
using System;
using System.Numerics;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>Effective-precision float op macros emulating the X87 window.</summary>
internal static class X87
{
    private static X87Ext E(float f) => X87Ext.From(f);
    private static X87Ext R(X87Ext v) => X87Ext.Round64(v);
    /// <summary>
    /// Read on every access, so changing UEWorldFrameProducer.FastMathWindow switches the rounding
    /// of all later calls with no reset here.
    /// </summary>
    private static bool Window => UEWorldFrameProducer.FastMathWindow;

    // Cast chain: each double-valued operand passes through an explicit round to 24 bits before the next op.
    private static double R24(double d) => X87Ext.Round24(d);

    /// <summary>
    /// NaN and both infinities fail; the vector overload needs all three components finite.
    /// </summary>
    private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    private static bool Finite(UEVector v) => Finite(v.x) && Finite(v.y) && Finite(v.z);

    /// <summary>One 24-bit window op = round to 24 bits (double op, Round24). Native=Round64.</summary>
    private static X87Ext RW(X87Ext v) => Window ? X87Ext.Round24(v) : X87Ext.Round64(v);
    /// <summary>
    /// The float result is kept unless it is NaN, so finite and infinite float results never reach
    /// X87Ext; only NaN results are recomputed from extended operands.
    /// </summary>
    public static float Add(float a, float b) { float f = a + b; return float.IsNaN(f) ? (E(a) + E(b)).ToFloat() : f; }
    public static float Sub(float a, float b) { float f = a - b; return float.IsNaN(f) ? (E(a) - E(b)).ToFloat() : f; }
    public static float Mul(float a, float b) { float f = a * b; return float.IsNaN(f) ? (E(a) * E(b)).ToFloat() : f; }
    public static float Div(float a, float b) { float f = a / b; return float.IsNaN(f) ? X87Ext.Div64(E(a), E(b)).ToFloat() : f; }
    public static UEVector Add(UEVector a, UEVector b) => new(Add(a.x, b.x), Add(a.y, b.y), Add(a.z, b.z));
    public static UEVector Sub(UEVector a, UEVector b) => new(Sub(a.x, b.x), Sub(a.y, b.y), Sub(a.z, b.z));
    public static UEVector Mul(UEVector a, float b) => new(Mul(a.x, b), Mul(a.y, b), Mul(a.z, b));
    public static UEVector Mul(UEVector a, UEVector b) => new(Mul(a.x, b.x), Mul(a.y, b.y), Mul(a.z, b.z));

    /// <summary>
    /// A negative a makes Math.Sqrt return NaN, which sends it to Sqrt64.
    /// </summary>
    public static float Sqrt(float a)
    {
        float f = (float)Math.Sqrt(a);
        return float.IsNaN(f) ? X87Ext.Sqrt64(E(a)).ToFloat() : f;
    }

    public static float VSize(UEVector v)
    {
        // HOT (VSize -> Unormal inner ratios & axes norm): hit the final float directly
        // instead of E()=64-bit-double From per op.
        if (Window && Finite(v)) return UEVector.Size24(v.z, v.y, v.x);
        // Squares are summed in z, y, x order with a rounding after every product and sum; because
        // each rounding drops bits, reordering can change the float result.
        X87Ext sum = RW(RW(RW(E(v.z) * E(v.z)) + RW(E(v.y) * E(v.y))) + RW(E(v.x) * E(v.x)));
        sum = RW(X87Ext.Sqrt64(X87Ext.From(sum.ToDouble())));
        return sum.ToFloat();
    }

    public static float Dot(UEVector a, UEVector b)
    {
        // HOT (Unormal ratios, EncroachingWorldGeometry): Finite fast path hits the final float directly.
        if (Finite(a) && Finite(b))
        {
            // Window: cast chain as pure double, no X87Ext marshalling.
            if (Window) return (float)R24(R24(R24((double)a.z * (double)b.z) + R24((double)a.y * (double)b.y)) + R24((double)a.x * (double)b.x));
            // Native finite path: the z and y products get no explicit rounding; only each sum
            // passes through Round64, unlike the other two paths that round every product.
            X87Ext d = R(R(E(a.z) * E(b.z) + E(a.y) * E(b.y)) + E(a.x) * E(b.x));
            return d.ToFloat();
        }
        // Non-finite operands round every product and sum per Window.
        return RW(RW(RW(E(a.z) * E(b.z)) + RW(E(a.y) * E(b.y))) + RW(E(a.x) * E(b.x))).ToFloat();   // inf/NaN: From fallback
    }

    /// <summary>
    /// Each component is p*q - r*t from Diff; for example, x = a.y*b.z - a.z*b.y.
    /// </summary>
    public static UEVector Cross(UEVector a, UEVector b) => new(
        Diff(a.y, b.z, a.z, b.y),
        Diff(a.z, b.x, a.x, b.z),
        Diff(a.x, b.y, a.y, b.x));

    private static float Diff(float p, float q, float r, float t)
    {
        // cast chain: pure double fold of the 24-by-24 diff.
        if (Finite(p) && Finite(q) && Finite(r) && Finite(t))
            return Window ? (float)R24(R24((double)p * (double)q) - R24((double)r * (double)t)) : R(E(p) * E(q) - E(r) * E(t)).ToFloat();
        return RW(RW(E(p) * E(q)) - RW(E(r) * E(t))).ToFloat();
    }

    /// <summary>
    /// Computes (b-a)*alpha + a; for example, alpha=0.25, a=2, b=6 gives 4*0.25=1, then 1+2=3.
    /// </summary>
    public static float Lerp(float alpha, float a, float b)
    {
        // cast chain: (b-a)*alpha + a folded to pure double under Window.
        if (Finite(alpha) && Finite(a) && Finite(b))
            return Window ? (float)R24(R24(R24((double)b - (double)a) * alpha) + a) : R(R(R(E(b) - E(a)) * E(alpha)) + E(a)).ToFloat();
        return RW(RW(RW(E(b) - E(a)) * E(alpha)) + E(a)).ToFloat();
    }

    public static UEVector SafeNormal(UEVector v) => v.normalized;

    public static UEVector DivVectorFloat(UEVector a, float b)
    {
        // Zero or non-finite input skips plain division and multiplies each component by the
        // X87Ext reciprocal 1/b, rounded per Window.
        if (!Finite(a) || !Finite(b) || b == 0f)
        {
            X87Ext r = Window ? X87Ext.Div24(E(1f), E(b)) : X87Ext.Div64(E(1f), E(b));
            return new UEVector((RW(E(a.x) * r)).ToFloat(), (RW(E(a.y) * r)).ToFloat(), (RW(E(a.z) * r)).ToFloat());
        }
        // The reciprocal is rounded to 24 bits once and reused, so results can differ from
        // dividing each component.
        if (Window) { double rd = R24(1.0 / b); return new UEVector((float)R24(a.x * rd), (float)R24(a.y * rd), (float)R24(a.z * rd)); }
        return a / b;
    }

    /// <summary>
    /// Reflects a by a - 2(a·n)n with n normalized; the dot is summed in y, z, x order, not Dot's
    /// z, y, x.
    /// </summary>
    public static UEVector Mirror(UEVector a, UEVector normal)
    {
        UEVector n = SafeNormal(normal);
        if (Finite(a) && Finite(n))
        {
            if (Window)   // cast chain: single cast per intermediate from the double product
            {
                float t = (float)R24(R24(R24((double)a.y * n.y) + R24((double)a.z * n.z)) + R24((double)a.x * n.x));
                float m = (float)R24(2.0 * n.y * t), p = (float)R24(2.0 * n.z * t);
                return new UEVector((float)R24(a.x - R24(2.0 * n.x * t)), (float)R24((double)a.y - m), (float)R24((double)a.z - p));
            }
            float a0 = R(R(E(a.y) * E(n.y) + E(a.z) * E(n.z)) + E(a.x) * E(n.x)).ToFloat();
            // Here 2*n.y*a0 and 2*n.z*a0 are float products, while the x term multiplies in
            // X87Ext.
            float b = 2f * n.y * a0, c = 2f * n.z * a0;
            return new UEVector(
                R(E(a.x) - E(2f * n.x) * E(a0)).ToFloat(),
                R(E(a.y) - E(b)).ToFloat(),
                R(E(a.z) - E(c)).ToFloat());
        }
        float a0n = RW(RW(RW(E(a.y) * E(n.y)) + RW(E(a.z) * E(n.z))) + RW(E(a.x) * E(n.x))).ToFloat();
        float bn = RW(E(2f * n.y) * E(a0n)).ToFloat();
        float cn = RW(E(2f * n.z) * E(a0n)).ToFloat();
        return new UEVector(RW(E(a.x) - RW(E(2f * n.x) * E(a0n))).ToFloat(), RW(E(a.y) - E(bn)).ToFloat(), RW(E(a.z) - E(cn)).ToFloat());
    }

    /// <summary>
    /// Computes ((a*b)*c)+add with Round64 after every step, regardless of Window.
    /// </summary>
    public static float MulMulAdd(float a, float b, float c, float add)
        => R(R(R(E(a) * E(b)) * E(c)) + E(add)).ToFloat();

    public static int MulIntFloatFtol(int a, float b)       // int cast -> exact integer, then ONE window mul
    {
        // An int converts to X87Ext exactly, so only the multiply and the optional 24-bit rounding
        // shape the result.
        if (!Finite(b)) return 0;
        X87Ext prod = X87Ext.From(a) * E(b);
        return Ftol(Window ? X87Ext.Round24(prod) : prod);
    }

    public static int DivIntFloatFtol(int a, float b)       // int cast -> exact integer; native Div64 quirk preserved
    {
        if (b == 0f || float.IsNaN(b)) return 0;        // FPU div-by-0 -> NaN -> Ftol 0 (no exception)
        // Div64 is used even under Window, which only adds a 24-bit rounding of the quotient;
        // infinite b is not filtered.
        X87Ext q = X87Ext.Div64(X87Ext.From(a), E(b));
        return Ftol(Window ? X87Ext.Round24(q) : q);
    }

    public static bool ComplementEqual(float a, float b)
    {
        X87Ext d = RW(E(a) - E(b));
        // Folds d to its absolute value. Example: a=1, b=1.00005 gives d≈-5e-5, C0 is set, and
        // negating gives 5e-5, which is below 1e-4, so the result is true.
        if ((X87Ext.Fcom(d, X87Ext.From(0f)) & 1) != 0) d = -d;      // FCOM C0: less than or unordered
        return (X87Ext.Fcom(d, X87Ext.From(1e-4)) & 1) != 0;
    }

    /// <summary>
    /// Blend is 3α² - 2α³; for example, α=0.5 gives 0.75 - 0.25 = 0.5, so the result is halfway
    /// from a to b.
    /// </summary>
    public static float Smerp(float alpha, float a, float b)
    {
        X87Ext alpha2 = RW(E(alpha) * E(alpha));
        X87Ext c1 = RW(alpha2 * E(3f));
        X87Ext alpha3 = RW(alpha2 * E(alpha));
        X87Ext c2 = RW(alpha3 + alpha3);
        X87Ext blend = RW(c1 - c2);
        return RW(RW(RW(E(b) - E(a)) * blend) + E(a)).ToFloat();
    }

    public static (UEVector X, UEVector Y, UEVector Z) Invert(UEVector x, UEVector y, UEVector z)
    {
        X87Ext P(float p, float q) => RW(E(p) * E(q));
        X87Ext D(float p, float q, float r, float s) => RW(P(p, q) - P(r, s));
        // The determinant expands along x's components with cofactors from D; its reciprocal then
        // scales every entry.
        X87Ext det = RW(RW(RW(D(y.z, z.x, y.x, z.z) * E(x.y)) +
            RW(D(z.y, y.x, y.y, z.x) * E(x.z))) +
            RW(D(y.y, z.z, z.y, y.z) * E(x.x)));
        X87Ext rdet = Window ? X87Ext.Div24(E(1f), det) : X87Ext.Div64(E(1f), det);
        // The first argument stays extended, but the second and third pass through ToFloat before
        // scaling, adding a float rounding to those entries.
        UEVector Row(X87Ext a, X87Ext b, X87Ext c) => new(
            RW(a * rdet).ToFloat(),
            RW(E(b.ToFloat()) * rdet).ToFloat(),
            RW(E(c.ToFloat()) * rdet).ToFloat());
        UEVector row1 = Row(D(z.y, y.x, y.y, z.x), D(z.x, x.y, x.x, z.y), D(x.x, y.y, y.x, x.y));
        UEVector row2 = Row(D(y.z, z.x, z.z, y.x), D(z.z, x.x, x.z, z.x), D(x.z, y.x, y.z, x.x));
        // The row built here is returned as X, while row1 is returned as Z.
        return (Row(D(z.z, y.y, y.z, z.y), D(x.z, z.y, z.z, x.y), D(y.z, x.y, x.z, y.y)), row2, row1);
    }

    /// <summary>
    /// Converted once and shared by every OrthoRotation call.
    /// </summary>
    private static readonly X87Ext OrthoScale = X87Ext.From(UEConstants.OrthoScale);

    public static UERotator OrthoRotation(UEVector x, UEVector y, UEVector z)
    {
        // FtolAny returns 0 for NaN or infinity before Ftol is reached.
        int FtolAny(X87Ext v) => (v.IsNaN || v.IsInfinity) ? 0 : Ftol(v);   // FIST of NaN/Inf = 0 no exception

        // Q drops precision beyond double and leaves NaN or infinity unchanged.
        X87Ext Q(X87Ext v) => (v.IsNaN || v.IsInfinity) ? v
            : X87Ext.From(v.ToDouble());   // float64 cast for Sqrt arg (NaN/Inf pass through)

        int pitch = FtolAny(RW(UEX87Transcendental.Fpatan(E(x.y), E(x.x)) * OrthoScale));
        X87Ext lenXY = Q(RW(X87Ext.Sqrt64(Q(RW(RW(E(x.y) * E(x.y)) + RW(E(x.x) * E(x.x)))))));
        int yaw = FtolAny(RW(UEX87Transcendental.Fpatan(E(x.z), lenXY) * OrthoScale));
        // Only the second axis of a zero-roll rotator is used; roll comes from Fpatan of z and y
        // projected onto it.
        var (_, axisR, _) = UEValue.GetAxes(new UERotator(yaw, pitch, 0));
        X87Ext DotProduct(UEVector a) => Q(RW(RW(RW(E(axisR.z) * E(a.z)) + RW(E(axisR.y) * E(a.y))) + RW(E(axisR.x) * E(a.x))));
        X87Ext yd = DotProduct(y);
        X87Ext zd = DotProduct(z);
        int roll = FtolAny(RW(UEX87Transcendental.Fpatan(zd, yd) * OrthoScale));
        return new UERotator(yaw, pitch, roll);
    }

    private static int Ftol(X87Ext v)   // truncating integer conversion, X87 FIST style
    {
        System.Numerics.BigInteger v_mod = v.TruncateToInteger();
        // Values at or beyond ±2^63 return 0; for example, 1e19 exceeds 2^63 ≈ 9.22e18.
        if (v_mod >= BigInteger.One << 63 || v_mod < -(BigInteger.One << 63))
            return 0;   // out of 64-bit range -> 0
        return (int)(long)v_mod;
    }
}
