/*
 * Defines the script-side math value types: a float 3-vector, an integer rotator, a plane and a
 * 3x4 affine matrix. UEVector.magnitude and UEVector.normalized read the shared static flag
 * UEWorldFrameProducer.FastMathWindow on every access and pick one of two paths. The "24" path
 * uses plain float math when every component passes Fm24InRange; otherwise it runs each product
 * and sum through X87Ext, rounding after each step. The "64" path squares through X87Ext.Round64
 * or double and takes the root through X87Ext.Sqrt64. The same vector can therefore give slightly
 * different results depending on the flag.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using ZALMERA.Core;

namespace ZALMERA.UEScript
{
    /// <summary>
    /// Equality is an exact per-component float comparison, so a vector holding NaN is never equal
    /// to itself, and -0 equals 0.
    /// </summary>
    public struct UEVector : IEquatable<UEVector>
    {
        public float x, y, z;

        /// <summary>
        /// Both normalize methods return this vector when the input is too short or not a number.
        /// </summary>
        public static readonly UEVector zero = default;
        public static readonly UEVector one = new( 1, 1, 1 );
        public static readonly UEVector up = new( 0, 1, 0 );
        public static readonly UEVector down = new( 0, -1, 0 );
        public static readonly UEVector right = new( 1, 0, 0 );
        public static readonly UEVector forward = new( 0, 0, 1 );

        public UEVector( float x, float y, float z )
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Always plain float, whatever FastMathWindow says.
        /// </summary>
        public float sqrMagnitude => x * x + y * y + z * z;

        // Inputs whose magnitude stays inside this range take the direct float
        // expression; anything else falls through to the emulated x87 path.
        static bool Fm24InRange( float v )
        {
            // NaN fails both comparisons and infinity fails the upper bound, so either one sends
            // the caller to its X87Ext path; zero is accepted explicitly.
            float a = Math.Abs( v );
            return a == 0f || ( a >= 1.0842022E-19f && a < 4.611686E+18f );
        }
        /// <summary>
        /// Shorthand for X87Ext.Round24, applied after every product and sum in the "24" fallback
        /// paths.
        /// </summary>
        static X87Ext FmR( X87Ext v ) => X87Ext.Round24( v );

        public float magnitude =>
            UEWorldFrameProducer.FastMathWindow
                ? Size24( x, y, z )
                : Size64( x, y, z );

        /// <summary>
        /// The order is fixed: x² + y² is rounded first, then z² is added and the total is rounded
        /// again.
        /// </summary>
        public static X87Ext SizeSquared64( float x, float y, float z ) =>
            X87Ext.Round64(
                X87Ext.Round64( X87Ext.From( x ) * X87Ext.From( x ) +
                                X87Ext.From( y ) * X87Ext.From( y ) ) +
                X87Ext.From( z ) * X87Ext.From( z ) );

        /// <summary>
        /// The squared sum passes through double and back into X87Ext before Sqrt64 takes the root.
        /// </summary>
        public static X87Ext Size64Ext( float x, float y, float z ) =>
            X87Ext.Sqrt64( X87Ext.From( SizeSquared64( x, y, z ).ToDouble() ) );

        public static float Size64( float x, float y, float z ) =>
            Size64Ext( x, y, z ).ToFloat();

        /// <summary>
        /// For (3, 4, 0) every component is in range, because zero is allowed, so the result is
        /// MathF.Sqrt(25) = 5.
        /// </summary>
        public static float Size24( float x, float y, float z )
        {
            if ( Fm24InRange( x ) && Fm24InRange( y ) && Fm24InRange( z ) )
                return MathF.Sqrt( x * x + y * y + z * z );

            // Reached when any component is outside the range, including NaN or infinity.
            var cx = X87Ext.From( x );
            var cy = X87Ext.From( y );
            var cz = X87Ext.From( z );
            var sum = FmR( FmR( FmR( cx * cx ) + FmR( cy * cy ) ) + FmR( cz * cz ) );
            return FmR( X87Ext.Sqrt64( sum ) ).ToFloat();
        }

        public UEVector normalized =>
            UEWorldFrameProducer.FastMathWindow
                ? SafeNormal24( x, y, z )
                : SafeNormal64( x, y, z );

        /// <summary>
        /// Squaring in double keeps finite float inputs from overflowing. For (3, 0, 4), sqrSum is
        /// 25, scale is 0.2 and the result is (0.6, 0, 0.8). For (1e-5, 0, 0), sqrSum is 1e-10,
        /// which is below the threshold, so the result is zero.
        /// </summary>
        public static UEVector SafeNormal64( float x, float y, float z )
        {
            double sqrSum =
                (double)x * (double)x +
                (double)y * (double)y +
                (double)z * (double)z;

            if ( sqrSum >= 1E-08f )
            {
                double scale = 1.0 / Math.Sqrt( sqrSum );
                // A double holds the square of any finite float, so sqrSum is infinite only when a
                // component is infinite; scale is then 0 and the products go through X87Ext.
                if ( double.IsInfinity( sqrSum ) )
                {
                    var s = X87Ext.From( scale );
                    return new UEVector(
                        ( X87Ext.From( x ) * s ).ToFloat(),
                        ( X87Ext.From( y ) * s ).ToFloat(),
                        ( X87Ext.From( z ) * s ).ToFloat() );
                }
                return new UEVector(
                    (float)( x * scale ),
                    (float)( y * scale ),
                    (float)( z * scale ) );
            }

            // NaN components also end here, because NaN >= threshold is false.
            return zero;
        }

        /// <summary>
        /// Mirrors SafeNormal64 in structure: square, compare against 1e-8, take one reciprocal and
        /// multiply each component by it.
        /// </summary>
        public static UEVector SafeNormal24( float x, float y, float z )
        {
            if ( Fm24InRange( x ) && Fm24InRange( y ) && Fm24InRange( z ) )
            {
                float sqrSum = x * x + y * y + z * z;
                if ( sqrSum < 1E-08f )
                    return zero;

                float scale = 1f / MathF.Sqrt( sqrSum );
                return new UEVector( x * scale, y * scale, z * scale );
            }

            // Fallback for out-of-range, NaN or infinite components, with rounding after each
            // operation.
            var X = X87Ext.From( x );
            var Y = X87Ext.From( y );
            var Z = X87Ext.From( z );
            var sum = FmR(
                FmR( FmR( X * X ) + FmR( Y * Y ) ) + FmR( Z * Z ) );
            // FmGe treats a clear bit 0 in the X87Ext.Fcom result as a >= b.
            if ( FmGe( sum, X87Ext.From( 1E-08f ) ) )
            {
                // The root is taken from the sum widened through double, then rounded. The
                // reciprocal is computed once and multiplied into each component, like the float
                // path.
                var len = FmR( X87Ext.Sqrt64( X87Ext.From( sum.ToDouble() ) ) );
                var s = FmR( X87Ext.Div64( X87Ext.From( 1f ), len ) );
                return new UEVector(
                    FmR( s * X ).ToFloat(),
                    FmR( s * Y ).ToFloat(),
                    FmR( s * Z ).ToFloat() );
            }
            return zero;

            static bool FmGe( X87Ext a, X87Ext b ) =>
                ( X87Ext.Fcom( a, b ) & 1 ) == 0;
        }

        public static float Dot( UEVector a, UEVector b ) =>
            a.x * b.x + a.y * b.y + a.z * b.z;

        public static UEVector Cross( UEVector a, UEVector b ) =>
            new(
                a.y * b.z - a.z * b.y,
                a.z * b.x - a.x * b.z,
                a.x * b.y - a.y * b.x );

        public static UEVector Scale( UEVector a, UEVector b ) =>
            new UEVector( a.x * b.x, a.y * b.y, a.z * b.z );

        /// <summary>
        /// Differences and squares stay in float, so a difference above about 1.8e19 squares to
        /// infinity before the widening to double for Math.Sqrt.
        /// </summary>
        public static float Distance( UEVector a, UEVector b )
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            float dz = a.z - b.z;
            return (float)Math.Sqrt( dx * dx + dy * dy + dz * dz );
        }

        /// <summary>
        /// Math.Min and Math.Max return NaN for a component if either input is NaN there.
        /// </summary>
        public static UEVector Min( UEVector a, UEVector b ) =>
            new( Math.Min( a.x, b.x ), Math.Min( a.y, b.y ), Math.Min( a.z, b.z ) );

        public static UEVector Max( UEVector a, UEVector b ) =>
            new( Math.Max( a.x, b.x ), Math.Max( a.y, b.y ), Math.Max( a.z, b.z ) );

        // In - Normal*(2*(In|Normal)).
        public static UEVector Reflect( UEVector inDirection, UEVector inNormal )
        {
            // The normal is used as given and is not normalized. With in = (1, -1, 0) and normal =
            // (0, 1, 0), the dot is -1, a = 2 and the result is (1, 1, 0).
            float a = -2f * Dot( inNormal, inDirection );
            return new UEVector(
                a * inNormal.x + inDirection.x,
                a * inNormal.y + inDirection.y,
                a * inNormal.z + inDirection.z );
        }

        /// <summary>
        /// t is clamped to [0, 1], so t = 1.5 yields b exactly; a NaN t fails both tests and passes
        /// through.
        /// </summary>
        public static UEVector Lerp( UEVector a, UEVector b, float t )
        {
            if ( t < 0.0F )
                t = 0.0F;
            else if ( t > 1.0F )
                t = 1.0F;
            return new UEVector(
                a.x + ( b.x - a.x ) * t,
                a.y + ( b.y - a.y ) * t,
                a.z + ( b.z - a.z ) * t );
        }

        public static UEVector operator +( UEVector a, UEVector b ) =>
            new( a.x + b.x, a.y + b.y, a.z + b.z );

        public static UEVector operator -( UEVector a, UEVector b ) =>
            new( a.x - b.x, a.y - b.y, a.z - b.z );

        public static UEVector operator -( UEVector a ) =>
            new( -a.x, -a.y, -a.z );

        public static UEVector operator *( UEVector a, float d ) =>
            new( a.x * d, a.y * d, a.z * d );

        public static UEVector operator *( float d, UEVector a ) =>
            new( a.x * d, a.y * d, a.z * d );

        /// <summary>
        /// There is no zero check, so d = 0 gives infinities or NaN under float rules.
        /// </summary>
        public static UEVector operator /( UEVector a, float d ) =>
            new( a.x / d, a.y / d, a.z / d );

        public static bool operator ==( UEVector a, UEVector b ) =>
            a.x == b.x && a.y == b.y && a.z == b.z;

        public static bool operator !=( UEVector a, UEVector b ) =>
            !( a == b );

        public bool Equals( UEVector other ) =>
            x == other.x && y == other.y && z == other.z;

        public override bool Equals( object other ) =>
            other is UEVector o && Equals( o );

        public override int GetHashCode() =>
            x.GetHashCode() ^ ( y.GetHashCode() << 2 ) ^ ( z.GetHashCode() >> 2 );

        /// <summary>
        /// Always two decimals with the invariant culture, so output does not depend on the
        /// machine's locale.
        /// </summary>
        public override string ToString() =>
            $"({x.ToString( "F2", CultureInfo.InvariantCulture )}, {y.ToString( "F2", CultureInfo.InvariantCulture )}, {z.ToString( "F2", CultureInfo.InvariantCulture )})";

        public string ToString( string format ) =>
            $"({x.ToString( format, CultureInfo.InvariantCulture )}, {y.ToString( format, CultureInfo.InvariantCulture )}, {z.ToString( format, CultureInfo.InvariantCulture )})";
    }

    /// <summary>
    /// Components are stored as given; nothing here wraps or normalizes them.
    /// </summary>
    public struct UERotator
    {
        public int Pitch;
        public int Yaw;
        public int Roll;

        public UERotator( int pitch, int yaw, int roll )
        {
            Pitch = pitch;
            Yaw = yaw;
            Roll = roll;
        }

        public override string ToString() => $"({Pitch},{Yaw},{Roll})";
    }

    public struct UEPlane : System.IEquatable<UEPlane>
    {
        public float X, Y, Z;
        public float W;

        public UEPlane( UEVector v, float w )
        {
            X = v.x;
            Y = v.y;
            Z = v.z;
            W = w;
        }

        public UEPlane( float x, float y, float z, float w )
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// Builds a new vector on each access, so writing to the result does not change the plane.
        /// </summary>
        public UEVector XYZ => new( X, Y, Z );

        public bool Equals( UEPlane o ) =>
            X == o.X && Y == o.Y && Z == o.Z && W == o.W;

        public override bool Equals( object o ) =>
            o is UEPlane p && Equals( p );

        public override int GetHashCode() =>
            X.GetHashCode() ^ ( Y.GetHashCode() << 2 ) ^ ( Z.GetHashCode() >> 2 ) ^ ( W.GetHashCode() >> 1 );

        public override string ToString() =>
            $"({X.ToString( "F2", System.Globalization.CultureInfo.InvariantCulture )}" +
            $", {Y.ToString( "F2", System.Globalization.CultureInfo.InvariantCulture )}" +
            $", {Z.ToString( "F2", System.Globalization.CultureInfo.InvariantCulture )}" +
            $", {W.ToString( "F2", System.Globalization.CultureInfo.InvariantCulture )})";
    }

    /// <summary>
    /// A row-major 3x4 matrix whose fourth column is the translation.
    /// </summary>
    public struct Affine
    {
        public float M00, M01, M02, M03;
        public float M10, M11, M12, M13;
        public float M20, M21, M22, M23;

        /// <summary>
        /// Only the diagonal is set to 1; every other entry, including the translation, defaults to
        /// 0.
        /// </summary>
        public static Affine Identity => new()
        {
            M00 = 1, M11 = 1, M22 = 1
        };

        /// <summary>
        /// Treats p as a point, so the translation column is always added.
        /// </summary>
        public UEVector Apply( UEVector p ) => new(
            M00 * p.x + M01 * p.y + M02 * p.z + M03,
            M10 * p.x + M11 * p.y + M12 * p.z + M13,
            M20 * p.x + M21 * p.y + M22 * p.z + M23 );

        /// <summary>
        /// Computes I - 2nnᵀ with translation -2nd, which mirrors a point p across the plane n·p +
        /// d = 0 when n is unit length. With n = (0, 1, 0) and d = -2, the plane is y = 2, and the
        /// point (0, 5, 0) maps to y = -5 + 4 = -1.
        /// </summary>
        public static Affine Reflect( UEVector n, float d ) => new()
        {
            M00 = 1 - 2 * n.x * n.x,
            M01 = -2 * n.x * n.y,
            M02 = -2 * n.x * n.z,
            M03 = -2 * n.x * d,
            M10 = -2 * n.y * n.x,
            M11 = 1 - 2 * n.y * n.y,
            M12 = -2 * n.y * n.z,
            M13 = -2 * n.y * d,
            M20 = -2 * n.z * n.x,
            M21 = -2 * n.z * n.y,
            M22 = 1 - 2 * n.z * n.z,
            M23 = -2 * n.z * d,
        };
    }
}
