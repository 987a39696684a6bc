using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ZALMERA.Core;

/// <summary>
/// Immutable x87 extended-precision value emulating x87 arithmetic (and x87→float rounding).
/// </summary>
public readonly struct X87Ext
{
    readonly ulong _hi, _lo;   // unsigned 128-bit significand: _hi<<64 | _lo (both zero when _bigBox != null)
    readonly bool _neg;
    readonly int _e;           // value = sig * 2^_e
    readonly object? _bigBox;  // arbitrary-precision signed significand, boxed
    readonly byte _sp;         // 0 = finite,1 = ±inf,2 = ±NaN: lets the hot path test one byte instead of a reference + BigInteger

    const ulong QuietBits = 0xC000000000000000;  // explicit integer bit and quiet bit of the NaN significand
    /// <summary>
    /// A zero magnitude built here is always +0. Exact cancellation in + therefore gives +0, and
    /// signed zeros come only from Zero(neg).
    /// </summary>
    X87Ext(ulong hi, ulong lo, bool neg, int e) { _hi = hi; _lo = lo; _neg = neg && (hi | lo) != 0; _e = e; _bigBox = null; _sp = 0; }
    X87Ext(byte sp, bool neg) { _hi = _lo = 0; _e = 0; _bigBox = null; _sp = sp; _neg = neg; }
    /// <summary>
    /// QuietBits is ORed in, so a signaling NaN from From(float) or From(double) comes back quiet.
    /// </summary>
    X87Ext(bool neg, ulong significand) { _hi = 0; _lo = significand | QuietBits; _e = 0; _bigBox = null; _sp = 2; _neg = neg; }
    static X87Ext Inf(bool neg) => new(1, neg);
    X87Ext(bool neg) { _hi = _lo = 0; _e = 0; _bigBox = null; _sp = 0; _neg = neg; }
    static X87Ext Zero(bool neg) => new(neg);

    public static readonly X87Ext NegativeZero = new(true);
    public static readonly X87Ext Indefinite = new(true, QuietBits);

    internal static X87Ext PickNaN(X87Ext a, X87Ext b)
    {
        if (a._sp != 2) return b;
        if (b._sp != 2) return a;
        // Every payload in _lo carries QuietBits, so this compares the fraction bits. At least one
        // operand must be a NaN; otherwise b is returned.
        if (a._lo != b._lo) return a._lo > b._lo ? a : b;          // larger payload
        return !a._neg ? a : b;                                    // same payload: a unless it is negative
    }

    public bool IsNaN => _sp == 2;
    public bool IsInfinity => _sp == 1;
    public bool IsFinite => _sp == 0;

    /// <summary>
    /// Magnitudes up to 128 bits are stored inline, with the sign in _neg. Only wider ones are
    /// boxed; they keep the sign in the BigInteger and leave _neg false.
    /// </summary>
    X87Ext(BigInteger m, int e) { _e = e; _sp = 0; BigInteger a = BigInteger.Abs(m); if (a.IsZero) { _hi = _lo = 0; _neg = false; _bigBox = null; } else if (BitLength(a) <= 128) { _lo = (ulong)(a & ulong.MaxValue); _hi = (ulong)(a >> 64); _neg = m.Sign < 0; _bigBox = null; } else { _hi = _lo = 0; _neg = false; _bigBox = m; } }
    bool IsBig => _bigBox is not null;
    BigInteger BigBox => (BigInteger)_bigBox!;
    bool IsZero => _sp == 0 && !IsBig && (_hi | _lo) == 0;
    BigInteger Big
    {
        get
        {
            if (_bigBox is not null) return (BigInteger)_bigBox;
            BigInteger m = ((BigInteger)_hi << 64) | _lo;
            return _neg ? -m : m;
        }
    }

    /// <summary>
    /// Widening to long first keeps Math.Abs from throwing on int.MinValue.
    /// </summary>
    public static X87Ext From(int v) => new(0, (ulong)Math.Abs((long)v), v < 0, 0);
    /// <summary>
    /// Math.Abs(long.MinValue) throws, but its magnitude 2^63 still fits in a ulong.
    /// </summary>
    public static X87Ext From(long v) => v == long.MinValue ? new X87Ext(0, unchecked((ulong)long.MinValue), true, 0) : new X87Ext(0, (ulong)Math.Abs(v), v < 0, 0);
    public static X87Ext From(float v)
    {
        int bits = BitConverter.SingleToInt32Bits(v);
        // Shifting by 40 places the 23 float fraction bits directly below the explicit integer
        // bit, bit 63.
        if (float.IsNaN(v)) return new X87Ext(bits < 0, (ulong)(bits & 0x7FFFFF) << 40);
        if (float.IsInfinity(v)) return Inf(v < 0);
        int exp = (bits >> 23) & 0xFF;
        int mant = bits & 0x7FFFFF;
        if (exp == 0) { if (mant == 0) return Zero(bits < 0); exp = 1; } else mant |= 0x800000;
        // 150 is the bias 127 plus 23 fraction bits. For example, 1.0f has exp 127 and mant 2^23,
        // which gives 2^23 · 2^-23. A subnormal uses exp 1 and has no hidden bit.
        return new X87Ext(0, (ulong)mant, bits < 0, exp - 150);
    }
    public static X87Ext From(double v)
    {
        long bits = BitConverter.DoubleToInt64Bits(v);
        if (double.IsNaN(v)) return new X87Ext(bits < 0, (ulong)((bits & 0xFFFFFFFFFFFFF) << 11));
        if (double.IsInfinity(v)) return Inf(v < 0);
        int exp = (int)((bits >> 52) & 0x7FF);
        long mant = bits & 0xFFFFFFFFFFFFF;
        if (exp == 0) { if (mant == 0) return Zero(bits < 0); exp = 1; } else mant |= 0x10000000000000L;
        // 1075 is the bias 1023 plus 52 fraction bits.
        return new X87Ext(0, (ulong)mant, bits < 0, exp - 1075);
    } // exact: double significand (< 2^53) times a power of two

    internal static X87Ext FromScaled(BigInteger m, int e) => new(m, e);
    internal (BigInteger M, int E) Scaled
    {
        get
        {
            if (_sp != 0) throw new ArithmeticException("X87Ext.Scaled: non-finite");
            return (Big, _e);
        }
    }
    public bool IsNegative => _sp == 0 ? (IsBig ? BigBox.Sign < 0 : _neg) : _neg;  // sign, including NaN/inf and -0.0
    internal static X87Ext FromUInt128(UInt128 m, bool neg, int e) => new((ulong)(m >> 64), (ulong)m, neg, e);
    internal bool TryMantissa64(out ulong m, out int e, out bool neg)
    {
        m = _lo;
        e = _e;
        neg = _neg;
        // The out values are assigned even when this returns false, but they are meaningful only
        // when it returns true.
        return _sp == 0 && _bigBox is null && _hi == 0;
    }

    public int Sign
    {
        get
        {
            if (_sp == 2) throw new ArithmeticException("X87Ext.Sign: NaN");
            if (_sp == 1) return _neg ? -1 : 1;
            if (IsBig) return BigBox.Sign;
            return (_hi | _lo) == 0 ? 0 : (_neg ? -1 : 1);
        }
    }
    public int CompareTo(X87Ext other)
    {
        if (_sp == 2 || other._sp == 2) throw new ArithmeticException("X87Ext.CompareTo: NaN (unordered), use Fcom");
        if (_sp == 1 && other._sp == 1) return _neg == other._neg ? 0 : (_neg ? -1 : 1); // +inf > -inf; same-sign infinities compare equal
        if (_sp == 1) return _neg ? -1 : 1;
        if (other._sp == 1) return other._neg ? 1 : -1;
        // The subtraction is exact, so the sign is never changed by rounding; -0 and +0 compare
        // equal.
        return (this - other).Sign;
    }
    /// <summary>
    /// Unordered gives C3|C2|C0, greater gives 0, equal gives C3 and less gives C0.
    /// </summary>
    public static int Fcom(X87Ext a, X87Ext b) { if (a._sp == 2 || b._sp == 2) return C3 | C2 | C0; int c = a.CompareTo(b); return c > 0 ? 0 : c == 0 ? C3 : 1; }
    // FPU condition codes (C0=1, C2=4, C3=64), set as by fcom
    public const int C0 = 1, C2 = 4, C3 = 64;

    /// <summary>64-bit FSQRT.</summary>
    /// <remarks>NaN passes through unchanged; negative non-zero values (including -inf) give the indefinite NaN. ±0 and +inf are returned unchanged.</remarks>
    public static X87Ext Sqrt64(X87Ext v)
    {
        if (v._sp == 2) return v;                                // NaN passes through
        if (v.Sign < 0) return Indefinite;
        if (v.Sign == 0 || v._sp == 1) return v;                 // ±0 and +inf are exact at any precision
        if (v.IsBig) return SqrtBig(v.Big, v._e);                // arbitrary-precision magnitudes
        // normalize to 128 bits with an even exponent
        ulong mh = v._hi, ml = v._lo;
        int n = 128 - BitLen(mh, ml), e = v._e;
        // e - n must be even so that e / 2 halves the exponent exactly; this step may make n equal
        // to -1.
        if ((e - n & 1) != 0) n--;
        if (n >= 0) Shl(ref mh, ref ml, n); else { if ((ml & 1) != 0) return SqrtBig(v.Big, v._e); Shr(ref mh, ref ml, -n); } // n < 0 only when BitLength is 128; an odd low bit takes the BigInteger path
        e -= n;
        double est = Math.Sqrt(mh * 18446744073709551616.0 + ml);
        ulong r = est >= 18446744073709551616.0 ? ulong.MaxValue : (ulong)est;      // within a few ulp of the true root
        Mul64(r, r, out ulong sqh, out ulong sql);
        bool down = sqh < mh || (sqh == mh && sql <= ml);
        long dh = down ? (long)(mh - sqh) - (ml < sql ? 1 : 0) : (long)(sqh - mh) - (sql < ml ? 1 : 0);
        ulong dl = down ? ml - sql : sql - ml;
        double corr = ((ulong)dh * 18446744073709551616.0 + dl) / (2.0 * r);        // Newton: sqrt(S + d) ≈ r + d/2r
        r = down ? r + (ulong)corr : r - (ulong)corr;
        while (true)                                             // converge to the exact ⌊√S⌋ against the exact fixed-point square — no rounding anywhere
        {
            Mul64(r, r, out sqh, out sql);
            if (sqh > mh || (sqh == mh && sql > ml)) { r--; continue; }            // r² > S: too big
            // Stop here so that r + 1 cannot wrap to zero.
            if (r == ulong.MaxValue) break;
            ulong r1 = r + 1;
            Mul64(r1, r1, out ulong sq1h, out ulong sq1l);
            if (sq1h < mh || (sq1h == mh && sq1l <= ml)) { r = r1; continue; }     // (r+1)² ≤ S: too small
            break;                                                                 // r == ⌊√S⌋
        }
        Mul64(r, r, out sqh, out sql);
        ulong dfl = ml - sql;
        long dfh = (long)(mh - sqh) - (ml < sql ? 1 : 0);
        ulong m = 0, res = r;
        // The tie can never happen: S > r² + r exactly when √S > r + ½, because (r + ½)² = r² + r
        // + ¼ is never an integer. A carry out of 64 bits makes the result 2^64, with the high
        // word set to 1.
        if (dfh != 0 || dfl > r) { res++; if (res == 0) m = 1; }                   // residual above the tie: round up
        return new X87Ext(m, res, false, e / 2);
    }

    static X87Ext SqrtBig(BigInteger m, int e)                   // arbitrary-precision fsqrt, rounded to 64 bits
    {
        // At least 140 bits give a root of at least 70 bits, so the sticky bit stays well below
        // the 64 kept bits. n is only raised to make the exponent even, because it may already be
        // zero.
        int n = Math.Max(0, 140 - BitLength(m));
        if (((e - n) & 1) != 0) n++;
        m <<= n;
        e -= n;
        BigInteger r = ISqrt(m);
        // The low bit is a sticky bit, set only when the root is inexact, so RoundBits never reads
        // an inexact root as an exact halfway case. The exponent drops by one to make room for it.
        return RoundBits(new X87Ext(r * r == m ? r << 1 : (r << 1) | BigInteger.One, e / 2 - 1), 64);
    }

    public static X87Ext Div64(X87Ext a, X87Ext b) => Div(a, b, 64);                               // PC=64
    public static X87Ext Div24(X87Ext a, X87Ext b) => Div(a, b, 24);                               // PC=24 (float divide)
    static X87Ext Div(X87Ext a, X87Ext b, int bits)
    {
        if (a._sp == 2 || b._sp == 2) return PickNaN(a, b);
        if (a._sp == 1) return b._sp == 1 ? Indefinite : Inf(a._neg != b.IsNegative); // inf/inf = indefinite; inf/finite: sign
        if (b._sp == 1) return Zero(a.IsNegative != b._neg);
        if (b.Sign == 0) return a.Sign == 0 ? Indefinite : Inf(a.IsNegative != b._neg);
        if (a.Sign == 0) return Zero(a._neg != b.IsNegative);
        if (!a.IsBig && !b.IsBig)
        {
            int na = BitLen(a._hi, a._lo), nb = BitLen(b._hi, b._lo);   // shift n keeps at least 70 quotient bits; shifts past 127 bits are divided in stages
            // q ≥ 2^69 because a ≥ 2^(na-1) and b < 2^nb.
            int n = Math.Max(0, 70 + nb - na);
            UInt128 q, rr;
            if (na + n > 127) (q, rr) = ShlDivRem(new UInt128(a._hi, a._lo), n, new UInt128(b._hi, b._lo));
            else (q, rr) = UInt128.DivRem(new UInt128(a._hi, a._lo) << n, new UInt128(b._hi, b._lo));
            if (q >= UInt128.One << 127) return DivBig(a, b, bits);   // no room for the sticky bit
            // This uses the same sticky-bit scheme as SqrtBig. For example, 1/3 gives n = 71 and q
            // = ⌊2^71/3⌋, which is stored as 2q+1 with exponent -72.
            return RoundBits(FromUInt128((rr == UInt128.Zero ? q << 1 : (q << 1) | UInt128.One), a._neg != b._neg, a._e - n - b._e - 1), bits);
        }
        return DivBig(a, b, bits);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static X87Ext DivBig(X87Ext a, X87Ext b, int bits)
    {
        BigInteger am = BigInteger.Abs(a.Big), bm = BigInteger.Abs(b.Big);
        int n = Math.Max(0, 70 + BitLength(bm) - BitLength(am));
        BigInteger q = BigInteger.DivRem(am << n, bm, out BigInteger r);
        BigInteger sm = (r.IsZero ? q << 1 : (q << 1) | BigInteger.One) * (a.Sign * b.Sign < 0 ? -1 : 1);
        return RoundBits(new X87Ext(sm, a._e - n - b._e - 1), bits);
    }
    /// <summary>Floor((a·2^k)/b) and the remainder, computed in 128-bit stages. A divisor with its top bit set, when k &gt; 0, takes the arbitrary-precision path.</summary>
    internal static (UInt128 Q, UInt128 R) ShlDivRem(UInt128 a, int k, UInt128 b)
    {
        // If the top bit of b is set, maxStage would be 0 and the loop below would never end.
        if (k > 0 && b >= UInt128.One << 127) return ShlDivRemBig(a, k, b);
        (UInt128 q, UInt128 r) = UInt128.DivRem(a, b);
        // Each stage shifts a remainder r < b by at most maxStage bits, so r << s stays below
        // 2^128. The full quotient must fit in 128 bits, or q << s wraps.
        int maxStage = 127 - (int)UInt128.Log2(b);
        while (k > 0)
        {
            int s = Math.Min(k, maxStage);
            (UInt128 qs, r) = UInt128.DivRem(r << s, b);
            q = (q << s) + qs;
            k -= s;
        }
        return (q, r);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static (UInt128 Q, UInt128 R) ShlDivRemBig(UInt128 a, int k, UInt128 b)
    {
        BigInteger q = BigInteger.DivRem((BigInteger)a << k, (BigInteger)b, out BigInteger rr);
        return ((UInt128)q, (UInt128)rr);
    }

    static BigInteger ISqrt(BigInteger n)                                           // floor(sqrt(n)), n > 0
    {
        // Starting at 2^⌈bits/2⌉ ≥ √n, the Newton steps only descend, so the first step that fails
        // to decrease marks ⌊√n⌋.
        BigInteger x = BigInteger.One << ((BitLength(n) + 1) / 2);
        while (true) { BigInteger y = (x + n / x) >> 1; if (y >= x) return x; x = y; }
    }

    public double ToDouble()                                                        // rounded to 53 bits, half-even
    {
        // Bits 62 to 11 of _lo become the 52 fraction bits. The integer bit lands on bit 52 and is
        // masked off.
        if (_sp == 2) return BitConverter.Int64BitsToDouble((_neg ? long.MinValue : 0) | 0x7FF0000000000000L | (long)(_lo >> 11) & 0xFFFFFFFFFFFFF); // ±NaN; payload below the integer bit
        if (_sp == 1) return _neg ? double.NegativeInfinity : double.PositiveInfinity;
        X87Ext r = RoundBits(this, 53);
        if (r.Sign == 0) return _neg ? -0.0 : 0.0;
        int nb = r.IsBig ? BitLength(BigInteger.Abs(r.BigBox)) : BitLen(r._hi, r._lo);
        int topExp = r._e + nb - 1;                                                 // IEEE exponent: value = 1.f·2^topExp
        // The range check comes after rounding, because rounding can carry the value into the next
        // binade. Subnormal and overflowing results throw.
        if (topExp < -1022 || topExp > 1023) throw new ArithmeticException($"X87Ext.ToDouble: exponent 2^{topExp} outside normal double range");
        double v = r.IsBig ? (double)BigInteger.Abs(r.BigBox) : r._lo;            // exact: r has ≤ 53 significant bits after rounding
        // Steps of at most 1000 keep each factor a normal double, with biased exponents 23 to
        // 2023. Because the result is known to be normal, every product is exact.
        for (int k = r._e; k > 0; k -= 1000) v *= BitConverter.Int64BitsToDouble((long)(Math.Min(k, 1000) + 1023) << 52);  // scale by 2^e in steps within the double exponent range
        for (int k = r._e; k < 0; k += 1000) v *= BitConverter.Int64BitsToDouble((long)(1023 - Math.Min(-k, 1000)) << 52);
        return r.Sign < 0 ? -v : v;
    }

    public static X87Ext operator +(X87Ext a, X87Ext b)
    {
        if ((a._sp | b._sp) != 0)                                                   // any inf/NaN
        {
            if (a._sp == 2 || b._sp == 2) return PickNaN(a, b);
            if (a._sp == 1 && b._sp == 1) return a._neg != b._neg ? Indefinite : a; // inf + -inf is indefinite; else either
            return a._sp == 1 ? a : b;
        }
        if (a.Sign == 0) return b.Sign != 0 ? b : Zero(a._neg && b._neg);          // ±0 + ±0 → -0 only when both are negative
        if (b.Sign == 0) return a;
        int e = Math.Min(a._e, b._e);
        if (!a.IsBig && !b.IsBig)
        {
            int da = a._e - e, db = b._e - e;
            // Keeping both aligned operands at 127 bits or fewer leaves room for the carry of the
            // sum.
            if (BitLen(a._hi, a._lo) + da <= 127 && BitLen(b._hi, b._lo) + db <= 127)
            {
                ulong ah = a._hi, al = a._lo, bh = b._hi, bl = b._lo;
                Shl(ref ah, ref al, da);
                Shl(ref bh, ref bl, db);
                if (a._neg == b._neg)
                {
                    ulong l = al + bl;
                    return new X87Ext(ah + bh + (ulong)(l < al ? 1 : 0), l, a._neg, e);
                }
                // Subtract the smaller magnitude from the larger and take the larger's sign; equal
                // magnitudes give +0 through the constructor.
                bool aBig = ah > bh || (ah == bh && al >= bl);
                if (!aBig) (ah, bh, al, bl) = (bh, ah, bl, al);
                ulong lo = al - bl;
                return new X87Ext((ulong)((long)(ah - bh) - (al < bl ? 1 : 0)), lo, aBig ? a._neg : b._neg, e);
            }
        }
        return AddBig(a, b, e);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static X87Ext AddBig(X87Ext a, X87Ext b, int e) => new((a.Big << (a._e - e)) + (b.Big << (b._e - e)), e);
    /// <summary>
    /// b is negated only when neither side is a NaN, so a NaN operand keeps its own sign for
    /// PickNaN's tie-break and for the result.
    /// </summary>
    public static X87Ext operator -(X87Ext a, X87Ext b) => a._sp != 2 && b._sp != 2 ? a + b.Negate() : PickNaN(a, b);
    X87Ext Negate() => _sp switch { 0 => IsZero ? Zero(!_neg) : IsBig ? new X87Ext(-BigBox, _e) : new X87Ext(_hi, _lo, !_neg, _e), 1 => Inf(!_neg), _ => new X87Ext(!_neg, _lo) }; // NaN: flip the sign, keep the payload
    public static X87Ext operator -(X87Ext a) => a.Negate();

    public static X87Ext operator *(X87Ext a, X87Ext b)
    {
        if ((a._sp | b._sp) != 0)                                                   // any inf/NaN
        {
            return a._sp != 2 && b._sp != 2 ? (a.Sign != 0 && b.Sign != 0 ? Inf((a.Sign < 0) != (b.Sign < 0)) : Indefinite) : PickNaN(a, b); // 0·inf indefinite; else a NaN operand
        }
        if (a.Sign == 0 || b.Sign == 0) return Zero(a.IsNegative != b.IsNegative);
        // When the bit lengths sum to at most 128, one operand has _hi == 0. At most one cross
        // term is then non-zero, and it fits in a ulong.
        if (!a.IsBig && !b.IsBig && BitLen(a._hi, a._lo) + BitLen(b._hi, b._lo) <= 128) // product fits in 128 bits
        {
            Mul64(a._lo, b._lo, out ulong ph, out ulong pl);
            ph += a._hi * b._lo + a._lo * b._hi;                                    // cross terms land in the high word
            return new X87Ext(ph, pl, a._neg != b._neg, a._e + b._e);
        }
        return MulBig(a, b);                                                        // product wider than 128 bits
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static X87Ext MulBig(X87Ext a, X87Ext b) => new(a.Big * b.Big, a._e + b._e);

    public static X87Ext Round64(X87Ext v) => RoundBits(v, 64);                     // round to 64 significand bits
    public static X87Ext Round24(X87Ext v) => RoundBits(v, 24);                     // round to 24 significand bits
    public static double Round24(double d)                                          // round a double to 24 significand bits (banker's) without a trip through the 80-bit type
    {
        long bits = BitConverter.DoubleToInt64Bits(d);
        if ((bits & 0x7FF0000000000000L) == 0x7FF0000000000000L) return d;          // NaN/Inf
        long low = bits & 0x1FFFFFFF;                                                // 29 dropped bits
        bits &= ~0x1FFFFFFFL;
        if (low > 0x10000000L || (low == 0x10000000L && (bits & 0x20000000L) != 0)) bits += 0x20000000L;  // may carry across exponents / to Inf — correct
        return BitConverter.Int64BitsToDouble(bits);
    }

    /// <summary>Truncate a finite value toward zero.</summary>
    public BigInteger TruncateToInteger()
    {
        if (_sp != 0) throw new ArithmeticException("X87Ext.TruncateToInteger: non-finite");
        // BigInteger.Divide truncates toward zero, which also holds for negative values.
        return _e >= 0 ? Big << _e : BigInteger.Divide(Big, BigInteger.One << -_e);
    }

    static X87Ext RoundBits(X87Ext v, int bits)
    {
        // Zeros and non-finite values pass through unchanged, so the sign of zero is kept.
        if (v._sp != 0 || v.Sign == 0) return v;
        if (v.IsBig) return RoundBig(v, bits);
        if (v._hi == 0)
        {
            ulong m = v._lo;
            int n = BitLen64(m);
            if (n <= bits) return v;
            int s = n - bits;
            ulong y = m >> s, frac = m & ((1UL << s) - 1), half = 1UL << (s - 1);
            if (frac > half || (frac == half && (y & 1) != 0)) y++;                 // half-even
            // Rounding can carry into one extra bit. With bits = 3 and m = 15, s = 1 and y = 7 is
            // an odd tie, so y becomes 8 and e rises by one, giving 16. The extra bit is a
            // trailing zero.
            return new X87Ext(0, y, v._neg, v._e + s);
        }
        int n80 = BitLen(v._hi, v._lo);
        if (n80 <= bits) return v;
        int s80 = n80 - bits;
        ulong hi = v._hi, lo = v._lo;
        Shr(ref hi, ref lo, s80);
        ulong fh = v._hi, fl = v._lo;
        Mask(ref fh, ref fl, s80);
        ulong hh = 0, hl = 1;
        Shl(ref hh, ref hl, s80 - 1);
        // Round up when the dropped part is above half, or exactly half with an odd kept low bit
        // (half-even).
        bool up = fh > hh || (fh == hh && fl > hl) || (fh == hh && fl == hl && (lo & 1) != 0);
        if (up)
        {
            lo++;
            if (lo == 0) hi++;                                                      // carry into the high word
        }
        return new X87Ext(hi, lo, v._neg, v._e + s80);
    }
    /// <summary>Round-half-even of an arbitrary-precision value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static X87Ext RoundBig(X87Ext v, int bits)
    {
        BigInteger a = BigInteger.Abs(v.BigBox);
        int n = BitLength(a);
        if (n <= bits) return v;
        int s = n - bits;
        BigInteger y = a >> s, frac = a - (y << s), half = BigInteger.One << (s - 1);
        if (frac > half || (frac == half && !y.IsEven)) y += 1;
        return new X87Ext(v.BigBox.Sign < 0 ? -y : y, v._e + s);
    }
    /// <summary>
    /// ToByteArray is little-endian two's complement, so a positive value may end in a zero sign
    /// byte, which is skipped. The argument must be non-negative; zero gives 0.
    /// </summary>
    static int BitLength(BigInteger mag) { byte[] b = mag.ToByteArray(); int j = b.Length - 1, n; while (j > 0 && b[j] == 0) j--; n = j * 8; for (int t = b[j]; t != 0; t >>= 1) n++; return n; }
    static int BitLen64(ulong x) => 64 - BitOperations.LeadingZeroCount(x);
    static int BitLen(ulong hi, ulong lo) => hi == 0 ? BitLen64(lo) : 64 + BitLen64(hi);
    static void Shl(ref ulong hi, ref ulong lo, int k)
    {
        if (k <= 0) return;
        if (k >= 128) { hi = lo = 0; return; }
        if (k >= 64) { hi = lo << (k - 64); lo = 0; return; }
        hi = (hi << k) | (lo >> (64 - k));
        lo <<= k;
    }
    static void Shr(ref ulong hi, ref ulong lo, int k)
    {
        if (k <= 0) return;
        if (k >= 128) { hi = lo = 0; return; }
        if (k >= 64) { lo = hi >> (k - 64); hi = 0; return; }
        lo = (lo >> k) | (hi << (64 - k));
        hi >>= k;
    }
    static void Mask(ref ulong hi, ref ulong lo, int k)
    {
        if (k >= 128) return;
        if (k >= 64) { hi &= k == 64 ? 0UL : (1UL << (k - 64)) - 1; return; }
        hi = 0;
        lo &= (1UL << k) - 1;
    }
    static void Mul64(ulong a, ulong b, out ulong hi, out ulong lo)             // full 128-bit product of a and b (32-bit limbs)
    {
        ulong a0 = (uint)a, a1 = a >> 32, b0 = (uint)b, b1 = b >> 32;
        ulong p00 = a0 * b0, p01 = a0 * b1, p10 = a1 * b0, p11 = a1 * b1;
        // mid is below 3·2^32, so it cannot overflow.
        ulong mid = (p00 >> 32) + (uint)p01 + (uint)p10;
        lo = (mid << 32) | (uint)p00;
        hi = p11 + (p01 >> 32) + (p10 >> 32) + (mid >> 32);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool IsPowerOfTwoMagnitude() => BigInteger.Abs(Big).IsPowerOfTwo;

    /// <summary>Convert to 32-bit IEEE float, rounding the full significand once (half-even) to the precision of its binade: 24 bits for normal results, the subnormal step below 2^-126. Values below the smallest subnormal round to it when above half of it, otherwise to zero.</summary>
    public float ToFloat()
    {
        // The integer bit lands on bit 23 and is masked off, leaving the next 23 bits as the
        // fraction.
        if (_sp == 2) return BitConverter.Int32BitsToSingle((_neg ? int.MinValue : 0) | 0x7F800000 | (int)(_lo >> 40) & 0x7FFFFF); // ±NaN; payload below the integer bit
        if (_sp == 1) return _neg ? float.NegativeInfinity : float.PositiveInfinity;
        if (Sign == 0) return _neg ? -0.0f : 0.0f;
        bool neg = Sign < 0;
        int norm = _e + (IsBig ? BitLength(BigInteger.Abs(BigBox)) : BitLen(_hi, _lo)) - 1;
        X87Ext r;
        // Below 2^-126 the precision is norm + 150 bits, ending at 2^-149; for example, norm =
        // -149 keeps a single bit.
        if (norm >= -126) r = RoundBits(this, 24);
        else if (norm >= -149) r = RoundBits(this, norm + 150);                   // subnormal: fewer significand bits
        else
        {
            // Values in [2^-150, 2^-149) land here. Exactly 2^-150 is a tie and rounds to even,
            // which is zero; anything larger rounds up to 2^-149.
            if (norm == -150 && !IsPowerOfTwoMagnitude()) return neg ? -1e-45f : 1e-45f; // above half the smallest subnormal: round up
            return neg ? -0.0f : 0.0f;
        }
        int topExp = r._e + (r.IsBig ? BitLength(BigInteger.Abs(r.BigBox)) : BitLen(r._hi, r._lo)) - 1;
        // Rounding may carry the value up to 2^128, which is also treated as overflow.
        if (topExp > 127) return neg ? float.NegativeInfinity : float.PositiveInfinity; // beyond float max
        // r has at most 24 bits and r._e ≥ -149, so the double product is exact and the float cast
        // does not round a second time.
        double d = (r.IsBig ? (double)BigInteger.Abs(r.BigBox) : r._lo) * BitConverter.Int64BitsToDouble((long)(r._e + 1023) << 52); // exact M × 2^e
        return r.Sign < 0 ? (float)-d : (float)d;
    }
}
