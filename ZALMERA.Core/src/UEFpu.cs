using ZALMERA.Core;
using System;

namespace ZALMERA.UEScript;

/// <summary>
/// x87 arithmetic under 64-bit precision control: values are held as extended registers and every
/// operation rounds to a 64-bit significand.
/// </summary>
public readonly struct FpuPc64 : IFpuMode<FpuPc64>
{
    private readonly X87Ext _v;

    private FpuPc64(X87Ext v) => _v = v;

    /// <summary>Loads a double into the register.</summary>
    public static FpuPc64 L(double v) => new(X87Ext.From(v));

    /// <summary>
    /// Each operation rounds its extended result to a 64-bit significand before the next, as x87
    /// does under this precision control.
    /// </summary>
    public static FpuPc64 operator +(FpuPc64 a, FpuPc64 b) => new(X87Ext.Round64(a._v + b._v));
    public static FpuPc64 operator -(FpuPc64 a, FpuPc64 b) => new(X87Ext.Round64(a._v - b._v));
    public static FpuPc64 operator *(FpuPc64 a, FpuPc64 b) => new(X87Ext.Round64(a._v * b._v));

    public static FpuPc64 operator /(FpuPc64 a, FpuPc64 b) => new(X87Ext.Div64(a._v, b._v));

    /// <summary>Square root rounded to 64-bit precision.</summary>
    public static FpuPc64 SqrtQ(FpuPc64 v) => new(X87Ext.Sqrt64(v._v));

    /// <summary>The register's value narrowed to a float.</summary>
    public float F => _v.ToFloat();

    /// <summary>The sign of the register minus <paramref name="c"/>.</summary>
    public int Cmp(double c) => (_v - X87Ext.From(c)).Sign;
}

/// <summary>
/// x87 arithmetic under 24-bit precision control: every operation rounds its result to single precision.
/// </summary>
public readonly struct FpuPc24 : IFpuMode<FpuPc24>
{
    /// <summary>
    /// A loaded value keeps full double precision until its first operation. Only operator and
    /// SqrtQ results are narrowed to float.
    /// </summary>
    private readonly double _v;

    private FpuPc24(double v) => _v = v;

    /// <summary>Loads a double into the register.</summary>
    public static FpuPc24 L(double v) => new(v);

    /// <summary>
    /// Two float-valued operands are combined in double and then cast, which rounds the result to
    /// single precision once.
    /// </summary>
    public static FpuPc24 operator +(FpuPc24 a, FpuPc24 b) => new((float)(a._v + b._v));
    public static FpuPc24 operator -(FpuPc24 a, FpuPc24 b) => new((float)(a._v - b._v));
    public static FpuPc24 operator *(FpuPc24 a, FpuPc24 b) => new((float)(a._v * b._v));
    public static FpuPc24 operator /(FpuPc24 a, FpuPc24 b) => new((float)(a._v / b._v));

    /// <summary>Square root rounded to single precision.</summary>
    public static FpuPc24 SqrtQ(FpuPc24 v) => new((float)Math.Sqrt(v._v));

    public float F => (float)_v;

    /// <summary>+1, -1 or 0 for above, below or equal; an unordered (NaN) compare is not modelled and throws.</summary>
    public int Cmp(double c) => _v > c ? 1
        : _v < c ? -1
        : _v == c ? 0
        : throw new ArithmeticException("tracker: NaN register in a compare (x87 unordered) is not modelled");
}
