/*
 * Computes each light's per-texel contribution to a surface lightmap and adds it into a colour
 * accumulator. FillLight is the entry point. It maps the light's effect number to a filler,
 * derives colour, incidence and a texel rectangle bounded by the light's radius, and fills a
 * per-thread byte buffer. Radial, spot, non-incidence and cylinder effects use its own integer
 * squared-distance walk; the animated effects go through Walk with one ITexel struct each. Merge
 * then scales each byte by the colour in 16.16 fixed point and adds or subtracts it into the
 * accumulator, capped at 127. Callers build the Basis with ComputeBasis first, and must pass
 * FrameFx for every effect NeedsFrame reports.
 */
using System;

// UnrealEngine SurfLight lightmap fillers (LightEffect 0..19).
namespace ZALMERA.UEScript
{
    public static class SurfLightmap
    {
        /// <summary>
        /// Largest mask and channel value: used as the mask when none is given, and as the cap on
        /// each channel Merge adds.
        /// </summary>
        public const int NoShadowMask = 127;
        /// <summary>
        /// Rect multiplies the squared radius by this, so the bounding rectangle reaches about 2.5%
        /// past the radius, since the square root of 1.05 is about 1.025.
        /// </summary>
        private const float EffectRadiusScale = 1.05f;
        private const float InvByte255 = 1f / 255f;

        /// <summary>
        /// Per-thread scratch buffer holding one byte per texel of the current rectangle. FillLight
        /// grows it on demand and clears the part it uses, so concurrent fills on different threads
        /// never share it.
        /// </summary>
        [ThreadStatic]
        private static byte[] _illum;

        /// <summary>
        /// Texel tallies, each added to with Interlocked.Add once per fill so several threads can
        /// update them. ModulatedTexels counts flicker-modulated texels in Merge; the others count
        /// texels each filler evaluated.
        /// </summary>
        internal static long ModulatedTexels;
        internal static long WaveTexels;
        internal static long SpotTexels;
        internal static long NonIncidenceTexels;
        internal static long CylinderTexels;
        public static long SearchlightTexels;
        public static long RotorTexels;
        public static long ShellTexels;
        public static long ShockTexels;
        public static long DiscoTexels;

        // Exponent and mantissa tables of the table-driven reciprocal square root.
        private static float[] BuildRsqrtExp()
        {
            // Indexed by the top nine bits of a float (sign and exponent), hence 512 entries.
            // Entry e holds the reciprocal square root of the magnitude with that exponent and a
            // zero mantissa; for example, e = 129 gives 1/sqrt(4) = 0.5.
            var t = new float[512];
            for (int e = 0; e < 512; e++)
            {
                float probe = BitConverter.Int32BitsToSingle(e << 23);
                if (probe < 0f) probe = -probe;                                   // FABS
                float value = (float)Math.Pow((double)probe, -0.5);
                // A NaN result is stored as 0.
                t[e] = float.IsNaN(value) ? 0f : value;
            }
            return t;
        }

        private static float[] BuildRsqrtMant()
        {
            var t = new float[1024];
            for (int m = 0; m < 1024; m++)
            {
                // 0x2000 places m in the top ten mantissa bits of 1.0f, so entry m holds 1/sqrt(1
                // + m/1024).
                float probe = BitConverter.Int32BitsToSingle(0x3F800000 + m * 0x2000);
                float value = (float)Math.Pow((double)probe, -0.5);
                t[m] = float.IsNaN(value) ? 0f : value;
            }
            return t;
        }

        /// <summary>
        /// Approximates 1/sqrt(|x|) as the exponent factor times the factor for the top ten
        /// mantissa bits, dropping the low 13 bits. Example: 4.0f has exponent field 129 and
        /// mantissa 0, giving 1 × 0.5. A set sign bit selects the upper half of the exponent table,
        /// which holds the same magnitudes as the lower half.
        /// </summary>
        internal static float GMathRsqrt(float x)
        {
            uint bits = (uint)BitConverter.SingleToInt32Bits(x);
            return _rsqrtMant[(int)(bits >> 13) & 1023] * _rsqrtExp[(int)(bits >> 23)];
        }

        /// <summary>
        /// Falloff tables of 4096 entries, indexed by squared distance scaled so the radius maps
        /// near 4095 and filled by BuildFalloffTables.
        /// </summary>
        private static readonly float[] _tableH = new float[4096];
        private static readonly float[] _tableHV = new float[4096];
        /// <summary>
        /// Static initializers run in textual order, so this must stay after _tableH and _tableHV.
        /// If it were moved above them, BuildFalloffTables would see null arrays.
        /// </summary>
        private static readonly bool _falloffBuilt = BuildFalloffTables();
        private static readonly float[] _rsqrtExp = BuildRsqrtExp();
        private static readonly float[] _rsqrtMant = BuildRsqrtMant();
        private static readonly float SlowWaveScale;
        private static readonly float FastWaveScale;
        /// <summary>
        /// Converts an angle in 65536-unit turns to radians; multiplying by 65536 and InvTwoPi
        /// converts back.
        /// </summary>
        private static readonly float PhaseToRad = (float)(2.0 * Math.PI / 65536.0);
        private static readonly float InvTwoPi = (float)(1.0 / (2.0 * Math.PI));
        /// <summary>
        /// Modulus for the searchlight angle, which is four times a direction angle, so it spans
        /// four turns.
        /// </summary>
        private static readonly double EightPi = 8.0 * Math.PI;
        private static readonly float HalfPi = (float)(Math.PI / 2.0);
        private static readonly float PiF = (float)Math.PI;
        private static readonly float ThreePiF = (float)(3.0 * Math.PI);
        private static readonly float SearchlightFalloff;
        private static readonly float RotorFalloff;
        private static readonly float ShellCenter = 0.5f;
        private static readonly float ShockGain = 0.5f;
        private static readonly float DiscoFalloff;

        private static bool BuildFalloffTables()
        {
            var h = _tableH;
            var hv = _tableHV;
            for (int j = 0; j < 0x1000; j++)
            {
                // t is the distance as a fraction of the radius, because the index stands for the
                // squared fraction. Using j + 1 makes the last entry t = 1 and keeps t above 0 for
                // the division below.
                double t = Math.Sqrt((j + 1) * (1.0 / 0x1000));
                // z = 2t³ − 3t² + 1 eases from 1 at the centre to 0 at the radius. Example: j =
                // 1023 gives t = 0.5 and z = 0.5, while j = 4095 gives t = 1 and z = 0.
                double z = t * t * t + t * t * t - t * t * 3.0 + 1.0;
                h[j] = (float)z;
                // hv divides by distance. Multiplied by incidence (plane distance over radius) it
                // yields z times the cosine of incidence for Source 0.
                hv[j] = (float)(z / t);
            }
            return true;
        }

        // HSV in 0..255 byte space. Output in 0..1 bucket units.
        public static UEVector FGetHSV(int h, int s, int b)
        {
            // sat maps the brightness byte to 0..1.4, since 255 × 0.005490196 is about 1.4. value
            // compresses it through 0.7·sat/(√sat + 0.01) and clamps to 0..1, so b = 255 gives
            // about 0.82.
            float sat = b * 0.005490196f;
            float value = sat > 0f ? Clamp01(0.7f * sat / ((float)Math.Sqrt(sat) + 0.01f)) : 0f;
            float red, green, blue;
            // Hue runs through three 85-step segments, red to green, green to blue and blue to
            // red, at 1/85 per step, with one channel zero in each. Example: h = 0 gives pure red
            // and h = 85 pure green.
            if (h < 86)      { blue = 0f; red = (85 - h) * 0.011764706f; green = h * 0.011764706f; }
            else if (h < 171){ red = 0f; green = (170 - h) * 0.011764706f; blue = (h - 85) * 0.011764706f; }
            else             { green = 0f; red = (h - 170) * 0.011764706f; blue = (255 - h) * 0.011904762f; }
            // Saturation works as a whiteness amount. Each channel is blended from its hue value
            // toward 1 by s/255, so s = 0 keeps the pure hue and s = 255 gives white; all three
            // are then scaled by value.
            float white = s * InvByte255;
            return new UEVector(((1f - red)   * white + red)   * value,
                                ((1f - green) * white + green) * value,
                                ((1f - blue)  * white + blue)  * value);
        }

        private static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        /// <summary>
        /// Converts the HSV colour to 0..64 units by rounding v·64 − 0.5 half-even and clamping
        /// below at 0. Example: 0.5 gives 31.5, which rounds to 32.
        /// </summary>
        public static UEVector AmbientSeed(int h, int s, int b)
        {
            UEVector a = FGetHSV(h, s, b);
            return new UEVector(
                MathF.Max(RoundEven(a.x * 64f - 0.5f), 0f),
                MathF.Max(RoundEven(a.y * 64f - 0.5f), 0f),
                MathF.Max(RoundEven(a.z * 64f - 0.5f), 0f));
        }

        // x87 rounding is always round-to-nearest-even.
        public static float RoundEven(float v) { return (float)Math.Round(v, MidpointRounding.ToEven); }
        /// <summary>
        /// Same half-even rounding, returning an int; used for rectangle bounds and the fixed-point
        /// colour steps.
        /// </summary>
        public static int RoundHalfEven(float v) { return (int)Math.Round(v, MidpointRounding.ToEven); }

        /// <summary>
        /// Rounds half-even, then clamps to 0..127.
        /// </summary>
        public static byte EncodeChan(float color)
        {
            int v = RoundHalfEven(color);
            return (byte)(v < 0 ? 0 : (v > NoShadowMask ? NoShadowMask : v));
        }

        // ----- SetMapSect -------------------------------------------------------
        public struct Map
        {
            /// <summary>
            /// PanX and PanY are texture-space offsets of the lightmap origin, and UScale and
            /// VScale are texture units per texel. Width and Height bound the rectangle, and Width
            /// is the row stride of the accumulator and mask.
            /// </summary>
            public float PanX, PanY;
            public float UScale, VScale;
            public int Width, Height;
        }

        public struct Surface
        {
            public UEVector B, U, V, N;     // Base/Texture U/Texture V/Normal
        }

        public struct Basis
        {
            public bool Degenerate;
            public float StartX, StartY, StartZ;   // World += TexU*panX + TexV*panY
            public float UsX, UsY, UsZ;            // +TexU*UScale
            public float VsX, VsY, VsZ;            // +TexV*VScale
        }

        // A zero determinant marks the basis as degenerate.
        public static Basis ComputeBasis(in Surface s, in Map m)
        {
            var b = new Basis();
            double detx = s.U.x, dety = s.U.y, detz = s.U.z;
            double ex = s.V.x, ey = s.V.y, ez = s.V.z;
            double nx = s.N.x, ny = s.N.y, nz = s.N.z;
            // det is the triple product U·(V×N). tlgrid below is (V×N)/det and vlgrid is
            // (N×U)/det. These are the dual vectors whose dot with U (or V) is 1 and with the
            // other two axes 0, so each moves one texture unit along its axis within the plane.
            double det = (ey * nz - ny * ez) * detx + (ny * ex - ey * nx) * detz + (ez * nx - ex * nz) * dety;
            b.Degenerate = det == 0.0;
            // On a degenerate basis inv is 0, so every grid vector is zero and Start equals B;
            // FillLight returns before using such a basis.
            float inv = b.Degenerate ? 0f : (float)(1.0 / det);

            float tlgridx = (float)((nz * ey - ez * ny) * inv);
            float tlgridy = (float)((ez * nx - nz * ex) * inv);
            float tlgridz = (float)((ny * ex - ey * nx) * inv);
            float vlgridx = (float)((detz * ny - nz * dety) * inv);
            float vlgridy = (float)((nz * detx - detz * nx) * inv);
            float vlgridz = (float)((nx * dety - detx * ny) * inv);

            float panX = m.PanX, panY = m.PanY;
            // Start is B moved by the pan along both grid vectors, giving the world position of
            // lightmap texel (0,0); the mixed double and float casts fix where each step is
            // rounded.
            float px = (float)((double)panX * tlgridx + s.B.x);
            float py = (float)(panX * tlgridy + s.B.y);
            float pz = (float)((double)panX * tlgridz + s.B.z);
            b.StartX = (float)(px + panY * vlgridx);
            b.StartY = (float)(py + panY * vlgridy);
            b.StartZ = (float)(pz + panY * vlgridz);
            // Us and Vs are the world-space steps between adjacent texel columns and rows.
            b.UsX = (float)(m.UScale * tlgridx);
            b.UsY = (float)(m.UScale * tlgridy);
            b.UsZ = (float)(m.UScale * tlgridz);
            b.VsX = (float)(m.VScale * vlgridx);
            b.VsY = (float)(m.VScale * vlgridy);
            b.VsZ = (float)(m.VScale * vlgridz);
            return b;
        }

        // ----- light + effect classification -------------------------------------
        public struct Light
        {
            public string Name;
            public UEVector Pos;
            public float DrawScale;
            public int Pitch, Yaw, Roll;
            public byte Type;
            public byte Effect;
            public byte Brightness;
            public byte Hue, Saturation;
            /// <summary>
            /// RadiusInner and Cone are fractions in 1/256 steps. The inner radius is
            /// RadiusInner/256 of the world radius, and the spot's minimum cosine is 1 − Cone/256.
            /// </summary>
            public byte Radius, RadiusInner, Cone;
            public bool DarkLight;
            /// <summary>
            /// Source selects the incidence term in FillLight: 0 uses the distance to the plane, 1
            /// the light's facing, 2 none; any other value throws.
            /// </summary>
            public int Source;
            public float BrightnessScale;
            /// <summary>
            /// Period and Phase set the animation phase computed in PhaseT.
            /// </summary>
            public byte Period, Phase;
        }

        private enum Filler
        {
            Radial,        // effects 0,1,2,3,7,11,15,19
            Spot,          // 8,12
            NonIncidence,  // 13
            Cylinder,      // 17
            SlowWave,      // 5
            FastWave,      // 6
            Interference,  // 16
            Searchlight,   // 4
            Rotor,         // 18
            Shell,         // 14
            Shock,         // 9
            Disco,         // 10
            Unported,
        }

        /// <summary>
        /// Per-texel evaluator called by Walk. It receives the texel's offset from the light, its
        /// mask value and the factor k that turns squared distance into a table index. It returns
        /// the byte to store and increments lit when it computes a value.
        /// </summary>
        private interface ITexel
        {
            byte At(float px, float py, float pz, int mv, float k, ref long lit);
        }

        /// <summary>
        /// Supplies fixed text for the unported-effect exception; the effect argument is not read.
        /// </summary>
        private static string UnportedFiller(byte effect)
        {
            return "outside table 0x10b38110 (shipped -> writes 0, R:19262; " +
                   "not present in the data)";
        }

        /// <summary>
        /// Light radius in world units, derived by WorldFrameProjector from DrawScale and the
        /// Radius byte.
        /// </summary>
        public static float WorldRadius(in Light L)
        {
            return WorldFrameProjector.WorldLightRadius(L.DrawScale, L.Radius);
        }

        /// <summary>
        /// Every value 0..19 maps to a filler; anything from 20 up is Unported and makes FillLight
        /// throw.
        /// </summary>
        private static Filler FillerFor(byte effect)
        {
            switch (effect)
            {
                case 0: case 1: case 2: case 3: case 7: case 11: case 15: case 19:
                    return Filler.Radial;
                case 8: case 12:
                    return Filler.Spot;
                case 13: return Filler.NonIncidence;
                case 17: return Filler.Cylinder;
                case 5: return Filler.SlowWave;
                case 6: return Filler.FastWave;
                case 4: return Filler.Searchlight;
                case 18: return Filler.Rotor;
                case 14: return Filler.Shell;
                case 9: return Filler.Shock;
                case 10: return Filler.Disco;
                case 16: return Filler.Interference;
                default: return Filler.Unported;
            }
        }

        public static bool EffectSupported(byte effect, out bool nonIncidence, out bool spot, out bool cylinder)
        {
            Filler filler = FillerFor(effect);
            nonIncidence = filler == Filler.NonIncidence;
            spot = filler == Filler.Spot;
            cylinder = filler == Filler.Cylinder;
            return filler != Filler.Unported;
        }

        // Frame-bearing effects only.
        public static bool NeedsFrame(byte effect)
        {
            // Each listed effect reads FrameFx: effects 1 to 3 through the flicker randoms in
            // Merge, the rest through PhaseT. FillLight throws when one of these is filled without
            // FrameFx.
            return effect == 1 || effect == 2 || effect == 3 || effect == 4 || effect == 5
                || effect == 6 || effect == 9 || effect == 10 || effect == 16 || effect == 18;
        }

        public sealed class FrameFx
        {
            /// <summary>
            /// Both arrays are read at a counter masked with 255, so each needs at least 256
            /// entries.
            /// </summary>
            public float[] RandomBase;
            public float[] RandomRand;
            public float TimeSeconds;
            /// <summary>
            /// Multiplies every light's colour in LightColour.
            /// </summary>
            public float LevelBrightness;
            public bool NoDynamicLights;
        }

        /// <summary>
        /// Computes the half-open texel rectangle [col0,col1)×[row0,row1) covering the circle where
        /// the light's slightly enlarged sphere meets the surface plane, clamped to the map.
        /// Returns false when that rectangle is empty.
        /// </summary>
        public static bool Rect(
            in Surface s, in Map m, in Light L, float radius,
            out int col0, out int col1, out int row0, out int row1)
        {
            UEVector n = s.N;
            UEVector u = s.U;
            UEVector v = s.V;
            float dx = L.Pos.x - s.B.x;
            float dy = L.Pos.y - s.B.y;
            float dz = L.Pos.z - s.B.z;
            // d is the light's offset from the plane along N. disc is the squared radius of the
            // circle the sphere cuts from the plane; a negative or NaN value is taken as 0,
            // shrinking the circle to a point.
            float d = dy * n.y + dz * n.z + dx * n.x;
            float disc = radius * radius * EffectRadiusScale - d * d;
            float r = FogMap.FastSqrt(disc < 0f || float.IsNaN(disc) ? 0f : disc);
            // c is the foot of the perpendicular from the light, relative to B. Projecting it on U
            // and V and removing the pan gives its texture coordinates.
            float cx = L.Pos.x - d * n.x - s.B.x;
            float cy = L.Pos.y - d * n.y - s.B.y;
            float cz = L.Pos.z - d * n.z - s.B.z;
            float pu = cy * u.y + cz * u.z + cx * u.x - m.PanX;
            float pv = cy * v.y + cz * v.z + cx * v.x - m.PanY;
            // The circle's extent along each axis in texture units is r times the axis length, and
            // dividing by the scale gives texels. Example: pu = 100, r·|U| = 20 and UScale = 4
            // give columns 20 to 30.
            float len = FogMap.FastSqrt(u.x * u.x + u.y * u.y + u.z * u.z) * r;
            float len2 = FogMap.FastSqrt(v.x * v.x + v.y * v.y + v.z * v.z) * r;
            col0 = Math.Max(RoundHalfEven((pu - len) / m.UScale), 0);
            col1 = Math.Min(RoundHalfEven((len + pu) / m.UScale), m.Width);
            row0 = Math.Max(RoundHalfEven((pv - len2) / m.VScale), 0);
            row1 = Math.Min(RoundHalfEven((len2 + pv) / m.VScale), m.Height);
            return col0 < col1 && row0 < row1;
        }

        /// <summary>
        /// Rounds half-even to a 32-bit int. Out-of-range and NaN inputs give 0x80000000, the x87
        /// integer-indefinite value, which callers casting to int see as int.MinValue.
        /// </summary>
        private static uint Fistp(double x)
        {
            double r = Math.Round(x, MidpointRounding.ToEven);
            return r >= 2147483648.0 || r < -2147483648.0 || double.IsNaN(r)
                ? 0x80000000u : (uint)(int)r;
        }

        // Exact product m*a*b rounded half-even to an int.
        private static int RoundProduct3(int m, float a, float b)
        {
            // A zero factor returns 0 before the bit decoding, and that decoding throws on any
            // factor whose exponent field marks a denormal, infinity or NaN.
            if (m == 0 || a == 0f || b == 0f) return 0;
            int aBits = BitConverter.SingleToInt32Bits(a);
            int bBits = BitConverter.SingleToInt32Bits(b);
            int ae = (aBits >> 23) & 0xFF, be = (bBits >> 23) & 0xFF;
            if (ae == 0 || be == 0 || ae == 255 || be == 255)
                throw new InvalidOperationException($"RoundProduct3: denormal/inf in a factor ({a}, {b})");
            // Product of m and both 24-bit significands with their implicit leading 1, held in a
            // long; the true value is maExact × 2^mCode.
            long maExact = (m) * (long)((aBits & 0x7FFFFF) | 0x800000) * ((bBits & 0x7FFFFF) | 0x800000);
            int mCode = ae - (23 + 127) + (be - (23 + 127));
            bool mNeg = ((aBits ^ bBits) & unchecked((int)0x80000000)) != 0;
            long mExact;
            // A non-negative mCode scales up by at most 64; otherwise the right shift rounds
            // half-even on the dropped bits. Example: m = 127 and a = b = 0.5 give 127·2^46
            // shifted by 48. That is 31 with a remainder above half, so the result is 32, from
            // 31.75.
            if (mCode >= 0)
            {
                if (mCode > 6) throw new InvalidOperationException("RoundProduct3: overflow");
                mExact = maExact << mCode;
            }
            else
            {
                int shift = -mCode;
                if (shift >= 63) mExact = 0;
                else
                {
                    mExact = maExact >> shift;
                    long discarded = maExact & ((1L << shift) - 1);
                    long half = 1L << (shift - 1);
                    if (discarded > half || (discarded == half && (mExact & 1) == 1)) mExact++;
                }
            }
            if (mExact > int.MaxValue) throw new InvalidOperationException("RoundProduct3: result outside int32");
            return mNeg ? -(int)mExact : (int)mExact;
        }

        /// <summary>
        /// Brightness byte over 255: zero for light type 0, scaled by BrightnessScale otherwise,
        /// then clamped to 0..1 with NaN taken as 0. Types 8 and 9 throw.
        /// </summary>
        public static float LightBrightness(in Light L)
        {
            float b = L.Brightness * InvByte255;
            if (L.Type == 0) b = 0f;
            else if (L.Type == 8 || L.Type == 9)
                throw new InvalidOperationException(
                    $"{L.Name}: LightType {L.Type} (TexturePalette, 0x10b06590/0x10b066d0) " +
                    "takes its color from the texture palette — not ported (no carriers in " +
                    "the campaign, census 2026-09-25)");
            else b = L.BrightnessScale * b;                                   // default
            if (!(b >= 0f)) b = 0f;
            else if (!(b < 1f)) b = 1f;
            return b;
        }

        /// <summary>
        /// Brightness, times LevelBrightness when frame state is given, times the HSV colour. The
        /// HSV colour is taken at brightness byte 255, so each of its channels is at most about
        /// 0.82.
        /// </summary>
        public static UEVector LightColour(in Light L, FrameFx? fx)
        {
            float b = LightBrightness(in L);
            float helperFx = fx != null ? fx.LevelBrightness * b : b;
            UEVector hsv = FGetHSV(L.Hue, L.Saturation, 255);
            return new UEVector(helperFx * hsv.x, helperFx * hsv.y, helperFx * hsv.z);
        }

        // Returns false when the surface rectangle matches nothing (common — skip the alloc).
        public static bool FillLight(
            UEVector[] acc, in Surface s, in Map m, in Basis bs, in Light L,
            float[]? mask, FrameFx? fx = null)
        {
            // A degenerate basis has no usable texel steps, so nothing is filled.
            if (bs.Degenerate) return false;
            Filler filler = FillerFor(L.Effect);
            if (filler == Filler.Unported)
                throw new InvalidOperationException(
                    $"{L.Name}: LightEffect {L.Effect} — its own filler {UnportedFiller(L.Effect)} " +
                    "is not ported (census 2026-09-25: no carriers in the campaign)");
            if (NeedsFrame(L.Effect) && fx == null)
                throw new InvalidOperationException(
                    $"{L.Name}: LightEffect {L.Effect} reads frame state (FGlobalRandoms / " +
                    "TimeSeconds / LightPhase), but FrameFx not passed — a static bake of " +
                    "this light would be a substitute for the per-frame lightmap");

            bool nonIncidence = filler == Filler.NonIncidence;
            bool spot = filler == Filler.Spot;
            bool cylinder = filler == Filler.Cylinder;

            float worldRadius = WorldRadius(in L);
            // Inner radius in world units; the falloff is stretched by k below so that it spans
            // the ring between the inner and outer radius.
            float inner = L.RadiusInner * (1f / 256f) * worldRadius;
            UEVector lb = LightColour(in L, fx);
            // Per-channel 16.16 fixed-point multipliers for Merge, computed as c·65536 − 0.5
            // rounded half-even. Example: 0.5 gives 32767.5, rounded to 32768, so a texel byte of
            // 127 adds 63.
            int stepR = RoundHalfEven(lb.x * 65536f - 0.5f);
            int stepG = RoundHalfEven(lb.y * 65536f - 0.5f);
            int stepB = RoundHalfEven(lb.z * 65536f - 0.5f);

            if (!Rect(in s, in m, in L, worldRadius, out int col0, out int col1, out int row0, out int row1))
                return false;
            // sides is 1/radius, so the Source 0 incidence is the light's distance from the plane
            // as a fraction of the radius.
            float sides = 1f / worldRadius;

            float incidence;
            float[] table;
            if (L.Source == 0)
            {
                float ldx = (float)(L.Pos.x - (double)s.B.x);
                float ldy = (float)(L.Pos.y - (double)s.B.y);
                float ldz = (float)(L.Pos.z - (double)s.B.z);
                incidence = (float)(Math.Abs((double)ldx * s.N.x + (double)ldy * s.N.y + (double)ldz * s.N.z) * sides);
                table = _tableHV;
            }
            else if (L.Source == 1)
            {
                // Source 1 uses the facing of the light's rotation: the cosine between its forward
                // vector and the reversed normal, or zero when it faces away.
                UEVector forward = UEPawnMovement.GMathForward(new UERotator(L.Pitch, L.Yaw, L.Roll));
                incidence = MathF.Max(-(forward.x * s.N.x + forward.y * s.N.y + forward.z * s.N.z), 0f);
                table = _tableH;
            }
            else if (L.Source == 2)
            {
                // Source 2 applies no incidence term.
                incidence = 1f;
                table = _tableH;
            }
            else
            {
                throw new InvalidOperationException(
                    $"{L.Name}: LightSource {L.Source} — shipped has only three branches (0/1/2)");
            }

            int W = m.Width;
            int rw = col1 - col0;
            int rh = row1 - row0;
            var illum = _illum;
            // The buffer only grows, and is at least 1024 bytes. Only its first rw·rh bytes are
            // cleared and read, in row-major order with stride rw.
            if (illum == null || illum.Length < rw * rh) _illum = illum = new byte[Math.Max(rw * rh, 1024)];
            Array.Clear(illum, 0, rw * rh);

            // wave marks the fillers that go through Walk; they merge here and return, skipping
            // the incremental path below.
            bool wave = true;
            switch (filler)
            {
                case Filler.Disco:
                    FillDisco(illum, rw, W, in bs, in L, worldRadius, inner, incidence, table, mask, col0, col1, row0, row1, fx);
                    break;
                case Filler.Shock:
                    FillShock(illum, rw, W, in bs, in L, worldRadius, inner, incidence, table, mask, col0, col1, row0, row1, fx);
                    break;
                case Filler.Shell:
                    // Shell takes no falloff scale, since ShellTexel reads _tableH directly.
                    FillShell(illum, rw, W, in bs, in L, worldRadius, mask, col0, col1, row0, row1);
                    break;
                case Filler.Rotor:
                    FillRotor(illum, rw, W, in bs, in L, worldRadius, inner, incidence, table, mask, col0, col1, row0, row1, fx);
                    break;
                case Filler.Searchlight:
                    FillSearchlight(illum, rw, W, in bs, in L, worldRadius, inner, incidence, table, mask, col0, col1, row0, row1, fx);
                    break;
                case Filler.SlowWave:
                case Filler.FastWave:
                case Filler.Interference:
                    FillWave(illum, rw, W, in bs, in L, worldRadius, inner, incidence, table, mask, col0, col1, row0, row1, fx,
                        interference: filler == Filler.Interference,
                        waveScale: filler == Filler.FastWave ? FastWaveScale : SlowWaveScale);
                    break;
                default:
                    wave = false;
                    break;
            }
            if (wave)
            {
                Merge(acc, W, illum, col0, col1, row0, row1, stepR, stepG, stepB, L.DarkLight, L.Effect, fx);
                return true;
            }

            // k stretches the falloff for the inner radius as incidence × R/(R − inner). Example:
            // inner = R/4 gives k = incidence × 4/3.
            float k = (float)((double)incidence * worldRadius / ((double)worldRadius - inner));
            float invR = 1f / worldRadius;

            float TLGridX = bs.StartX, TLGridY = bs.StartY, TLGridZ = bs.StartZ;
            float USX = bs.UsX, USY = bs.UsY, USZ = bs.UsZ;
            float VSX = bs.VsX, VSY = bs.VsY, VSZ = bs.VsZ;
            // base is the vector from the light to texel (0,0); origin moves it on to the
            // rectangle's first texel.
            float baseX = TLGridX - L.Pos.x, baseY = TLGridY - L.Pos.y, baseZ = TLGridZ - L.Pos.z;
            float startX = baseX + (float)(USX * col0);
            float startY = baseY + (float)(USY * col0);
            float startZ = baseZ + (float)(USZ * col0);
            float originX = startX + (float)(VSX * row0);
            float originY = startY + (float)(VSY * row0);
            float originZ = startZ + (float)(VSZ * row0);

            // Integer forward differences of the scaled squared distance.
            float cA = (float)(invR * 4095.0 * invR * 4095.0);
            // cA scales squared world distance so that the radius maps to 4095². c0 is the
            // origin's scaled squared distance, and the other values are the scaled dot products
            // that expand |origin + c·Us + r·Vs|².
            uint c0 = Fistp(((double)originX * originX + (double)originY * originY + (double)originZ * originZ) * cA);
            uint colDotU = Fistp(((double)originX * USX + (double)USY * originY + (double)USZ * originZ) * cA);
            uint colDotV = Fistp(((double)originX * VSX + (double)VSY * originY + (double)VSZ * originZ) * cA);
            uint duU = Fistp(((double)USX * USX + (double)USY * USY + (double)USZ * USZ) * cA);
            uint dvV = Fistp(((double)VSX * VSX + (double)VSY * VSY + (double)VSZ * VSZ) * cA);
            uint duv = Fistp(((double)USX * VSX + (double)USY * VSY + (double)USZ * VSZ) * cA);

            // The squared distance is quadratic in c and r, so it is advanced by first differences
            // (rowStep, ds) with constant second differences (rowStep2, colStep2, dsStep). dot
            // holds the value at each row's first column and ds the column step for that row. All
            // sums are uint and wrap, which carries negative dot products correctly.
            uint rowStep = dvV + 2u * colDotV;
            uint rowStep2 = 2u * dvV;
            uint ds = duU + 2u * colDotU;
            uint colStep2 = 2u * duU;
            uint dsStep = 2u * duv;
            uint dot = c0;
            UEVector fwd = default;
            float cone = 0f, inverseOneMinusCone = 0f;
            long nInc = 0, nCyl = 0, nSpot = 0;
            if (spot)
            {
                fwd = UEPawnMovement.GMathForward(new UERotator(L.Pitch, L.Yaw, L.Roll));
                // cone is the minimum cosine between forward and the texel direction: Cone = 64
                // gives 0.75, making inverseOneMinusCone 4.
                cone = 1f - L.Cone * (1f / 256f);
                inverseOneMinusCone = 1f / (1f - cone);
            }
            for (int r = row0; r < row1; r++)
            {
                uint m0 = dot;
                uint col = ds;
                for (int c = col0; c < col1; c++)
                {
                    // Mask entries are indexed in whole-map coordinates with stride W; without a
                    // mask every texel gets 127.
                    int mv = mask == null ? NoShadowMask : (int)mask[r * W + c];
                    // m0 below 2^24 means inside the radius, since R maps to 4095² = 16,769,025,
                    // which also keeps m0 >> 12 below 4096. Wrapped negative values fall outside.
                    // Texels skipped here keep the cleared 0.
                    if (m0 < (1u << 24) && mv != 0)
                    {
                        int result;
                        if (nonIncidence || spot || cylinder)
                        {
                            // These three effects recompute the texel offset directly in double
                            // rather than using the integer differences. They index by psq ×
                            // 4093/R² rounded half-even, and treat 4096 and above as outside.
                            float tx = (float)((double)originX + USX * (c - col0) + VSX * (r - row0));
                            float ty = (float)((double)originY + USY * (c - col0) + VSY * (r - row0));
                            float tz = (float)((double)originZ + USZ * (c - col0) + VSZ * (r - row0));
                            float psq = (float)((double)tx * tx + (double)ty * ty + (double)tz * tz);
                            int index = RoundHalfEven((float)((double)psq * (4093f / (worldRadius * worldRadius))));
                            if (index >= 4096)
                            {
                                result = 0;
                            }
                            else if (nonIncidence)
                            {
                                nInc++;
                                // Uses _tableH and omits incidence, so this effect has no incidence
                                // term whatever the Source.
                                float wFall = (float)(worldRadius / ((double)worldRadius - inner) * _tableH[index]);
                                if (!(wFall < 1f)) wFall = 1f;
                                result = (int)Math.Round((double)mv * wFall, MidpointRounding.ToEven);
                            }
                            else if (cylinder)
                            {
                                nCyl++;
                                // Cylinder drops the z offset and the table: it uses 1 −
                                // horizontal distance²/R², clamped at 0, with neither incidence
                                // nor inner radius.
                                float mask2 = (float)(1.0 - ((double)tx * tx + (double)ty * ty) * ((double)invR * invR));
                                if (mask2 <= 0f) mask2 = 0f;
                                result = (int)Math.Round((double)mv * mask2, MidpointRounding.ToEven);
                            }
                            else
                            {
                                float wDot = (float)((double)tx * fwd.x + (double)ty * fwd.y + (double)tz * fwd.z);
                                // Texels behind the light, or whose cosine to forward is at or
                                // below cone, stay dark; comparing wDot² with psq·cone² tests the
                                // squared cosine without a square root.
                                if (wDot <= 0f || wDot * wDot <= psq * (cone * cone))
                                {
                                    result = 0;
                                }
                                else
                                {
                                    nSpot++;
                                    float attenuation = (float)((double)k * table[index]);
                                    if (!(attenuation < 1f)) attenuation = 1f;
                                    // GMathRsqrt(psq)·wDot is the cosine, so angleFall maps
                                    // cone..1 to 0..1 before it is squared. Example: cone 0.75 and
                                    // cosine 0.875 give 0.5, so 0.25.
                                    float angleFall = (float)((double)GMathRsqrt(psq) * inverseOneMinusCone * wDot - inverseOneMinusCone * cone);
                                    result = (int)Math.Round((double)mv * attenuation * angleFall * angleFall, MidpointRounding.ToEven);
                                }
                            }
                        }
                        else
                        {
                            // The index is the top 12 bits of the scaled squared distance.
                            // Example: a texel at R/2 has m0 ≈ 4095²/4 = 4,192,256, giving index
                            // 1023, where _tableH holds 0.5.
                            float falloff = table[(int)(m0 >>> 12)];
                            // With no inner radius, k equals incidence. The exact RoundProduct3
                            // rounds once instead of after each float multiply, and this branch
                            // does not clamp.
                            if (inner != 0f)
                            {
                                float attenuation = (float)((double)k * falloff);
                                if (!(attenuation < 1f)) attenuation = 1f;
                                result = (int)Math.Round((double)mv * attenuation, MidpointRounding.ToEven);
                            }
                            else
                            {
                                result = RoundProduct3(mv, falloff, k);
                            }
                        }
                        // Only the low byte of result is stored.
                        illum[(r - row0) * rw + (c - col0)] = (byte)(result & 255);
                    }
                    // Next column: add the current step, then advance the step by its second
                    // difference.
                    m0 += col;
                    col += colStep2;
                }
                // Next row: move to its first column and update both steps for the new row.
                dot += rowStep;
                rowStep += rowStep2;
                ds += dsStep;
            }
            // Counts are kept local and added once per fill, so each shared counter gets one
            // Interlocked add per fill.
            if (nInc != 0) System.Threading.Interlocked.Add(ref NonIncidenceTexels, nInc);
            if (nCyl != 0) System.Threading.Interlocked.Add(ref CylinderTexels, nCyl);
            if (nSpot != 0) System.Threading.Interlocked.Add(ref SpotTexels, nSpot);

            Merge(acc, W, illum, col0, col1, row0, row1, stepR, stepG, stepB, L.DarkLight, L.Effect, fx);
            return true;
        }

        /// <summary>
        /// Wraps X87Ext.Round24; the chains below apply it after each arithmetic step.
        /// </summary>
        private static ZALMERA.Core.X87Ext R24(ZALMERA.Core.X87Ext v)
        {
            return ZALMERA.Core.X87Ext.Round24(v);
        }

        /// <summary>
        /// Turns the Fpatan angle of (sq, pz) into 65536-unit turns as (angle × 11 + tf) ×
        /// 65536/(2π), applying R24 after each of the four steps so every intermediate gets float
        /// rounding.
        /// </summary>
        internal static float InterferenceAngle(float sq, float pz, float tf)
        {
            return R24(R24(R24(R24(
                ZALMERA.Core.UEX87Transcendental.Fpatan(ZALMERA.Core.X87Ext.From((double)sq), ZALMERA.Core.X87Ext.From((double)pz))
                    * ZALMERA.Core.X87Ext.From(11d))
                + ZALMERA.Core.X87Ext.From(tf))
                * ZALMERA.Core.X87Ext.From(65536f))
                * ZALMERA.Core.X87Ext.From(InvTwoPi)).ToFloat();
        }

        // Walks the light rectangle texel by texel in world space, relative to the light.
        private static void Walk<T>(ref T texel, byte[] illum, int rw, int W, in Basis bs, in Light L,
            float radius, float[]? mask, int col0, int col1, int row0, int row1, ref long texels)
            where T : struct, ITexel
        {
            // The first texel's offset from the light is built once from Start, Us and Vs. Later
            // texels add Us per column and Vs per row in float, so the accumulated rounding
            // differs from FillLight's integer walk.
            float colF = col0;
            float rowF = row0;
            float ux = bs.UsX * colF;
            float uy = bs.UsY * colF;
            float uz = bs.UsZ * colF;
            float vx = bs.VsX * rowF;
            float vy = bs.VsY * rowF;
            float vz = bs.VsZ * rowF;
            float ox = vx + bs.StartX;
            float oy = bs.StartY + vy;
            float oz = vz + bs.StartZ;
            float rowX = ux + ox - L.Pos.x;
            float rowY = uy + oy - L.Pos.y;
            float rowZ = uz + oz - L.Pos.z;
            // k maps squared distance to a table index of 4093 at the radius; InRange rejects
            // indices of 4096 and up.
            float k = 4093f / (radius * radius);
            long lit = 0;
            for (int r = row0; r < row1; r++)
            {
                float px = rowX;
                float py = rowY;
                float pz = rowZ;
                for (int c = col0; c < col1; c++)
                {
                    int mv = mask == null ? NoShadowMask : (int)mask[r * W + c];
                    // Every texel in the rectangle is written, zeros included.
                    illum[(r - row0) * rw + (c - col0)] = texel.At(px, py, pz, mv, k, ref lit);
                    px += bs.UsX;
                    py += bs.UsY;
                    pz += bs.UsZ;
                }
                rowX += bs.VsX;
                rowY += bs.VsY;
                rowZ += bs.VsZ;
            }
            if (lit != 0) System.Threading.Interlocked.Add(ref texels, lit);
        }

        /// <summary>
        /// The same stretch as k in FillLight, computed in float arithmetic.
        /// </summary>
        private static float FalloffScale(float incidence, float radius, float inner)
        {
            return incidence * radius / (radius - inner);
        }

        private static int PhaseT(in Light L, FrameFx? fx)
        {
            // Animation phase in 65536-unit turns: TimeSeconds·2^20/Period converted by FtolLow,
            // plus Phase·256, so Phase steps through one turn in 256 steps. Period 0 leaves only
            // Phase. fx must be non-null, which FillLight's NeedsFrame check ensures for every
            // caller.
            return (int)UEGlobalRandoms.FtolLow(L.Period != 0 ? fx!.TimeSeconds * 1048576f / L.Period : 0f) + (L.Phase << 8);
        }

        private static bool InRange(float ss, float k, int mv, out int idx)
        {
            // The index comes from Fistp (half-even) of ss·k; the result is true only inside the
            // table and with a non-zero mask.
            idx = (int)Fistp(ss * k);
            return idx < 4096 && mv != 0;
        }

        private static float Falloff(float falloffScale, float[] table, int idx)
        {
            float f = falloffScale * table[idx];
            // Returns f only when its bits read as a non-negative float below 1.0 (0x3F800000);
            // anything else, negatives and NaN included, becomes 1.
            if ((uint)BitConverter.SingleToInt32Bits(f) < 0x3F800000u) return f;
            return 1f;
        }

        private static byte LowByte(float v)
        {
            // Adding 2^23 leaves a float whose significand holds v rounded half-even to an
            // integer, for 0 ≤ v < 2^23; the low byte of its bits is that integer mod 256.
            // Example: 63.5 becomes 8388672, whose low byte is 64.
            return (byte)(BitConverter.SingleToInt32Bits(v + 8388608f) & 255);
        }

        private static void FillSearchlight(byte[] illum, int rw, int W, in Basis bs, in Light L, float radius, float inner,
            float incidence, float[] table, float[]? mask, int col0, int col1, int row0, int row1, FrameFx? fx)
        {
            // Tfp is the phase in radians plus a quarter turn, and MulIntFloat keeps the
            // int-to-float product to one rounding. Example: PhaseT 256 gives π/128 before the
            // quarter turn is added.
            var texel = new SearchlightTexel
            {
                FalloffScale = FalloffScale(incidence, radius, inner),
                Table = table,
                Tfp = MulIntFloat(PhaseT(in L, fx), PhaseToRad) + HalfPi,
            };
            Walk(ref texel, illum, rw, W, in bs, in L, radius, mask, col0, col1, row0, row1, ref SearchlightTexels);
        }

        private static void FillRotor(byte[] illum, int rw, int W, in Basis bs, in Light L, float radius, float inner,
            float incidence, float[] table, float[]? mask, int col0, int col1, int row0, int row1, FrameFx? fx)
        {
            var texel = new RotorTexel
            {
                FalloffScale = FalloffScale(incidence, radius, inner),
                Table = table,
                Tf = MulIntFloat(PhaseT(in L, fx), PhaseToRad),
            };
            Walk(ref texel, illum, rw, W, in bs, in L, radius, mask, col0, col1, row0, row1, ref RotorTexels);
        }

        private static void FillShell(byte[] illum, int rw, int W, in Basis bs, in Light L, float radius,
            float[]? mask, int col0, int col1, int row0, int row1)
        {
            var texel = default(ShellTexel);
            Walk(ref texel, illum, rw, W, in bs, in L, radius, mask, col0, col1, row0, row1, ref ShellTexels);
        }

        /// <summary>
        /// SinAngle of an index in 65536-unit turns, times 0.5 plus 0.5; the sine's scale reuses
        /// ShellCenter.
        /// </summary>
        private static float ShockTerm(int index)
        {
            return BrushCoords.SinAngle(index) * ShellCenter + ShockGain;
        }

        private static void FillShock(byte[] illum, int rw, int W, in Basis bs, in Light L, float radius, float inner,
            float incidence, float[] table, float[]? mask, int col0, int col1, int row0, int row1, FrameFx? fx)
        {
            var texel = new ShockTexel
            {
                FalloffScale = FalloffScale(incidence, radius, inner),
                Table = table,
                PhaseT = PhaseT(in L, fx),
            };
            Walk(ref texel, illum, rw, W, in bs, in L, radius, mask, col0, col1, row0, row1, ref ShockTexels);
        }

        private static float DiscoLobe(float tf, float a)
        {
            // Adds 1 to the cosine of tf + a, converted to 65536-unit turns, and halves it.
            return (BrushCoords.CosAngle((int)Fistp((tf + a) * 65536f * InvTwoPi)) + 1f) * 0.5f;
        }

        private static void FillDisco(byte[] illum, int rw, int W, in Basis bs, in Light L, float radius, float inner,
            float incidence, float[] table, float[]? mask, int col0, int col1, int row0, int row1, FrameFx? fx)
        {
            var texel = new DiscoTexel
            {
                FalloffScale = FalloffScale(incidence, radius, inner),
                Table = table,
                Tf = MulIntFloat(PhaseT(in L, fx), PhaseToRad),
            };
            Walk(ref texel, illum, rw, W, in bs, in L, radius, mask, col0, col1, row0, row1, ref DiscoTexels);
        }

        private static void FillWave(byte[] illum, int rw, int W, in Basis bs, in Light L, float radius, float inner,
            float incidence, float[] table, float[]? mask, int col0, int col1, int row0, int row1, FrameFx? fx,
            bool interference, float waveScale)
        {
            // Slow, fast and interference waves share WaveTexel. The first two differ only in
            // WaveScale, while interference uses Tf in InterferenceAngle instead.
            int phaseT = PhaseT(in L, fx);
            var texel = new WaveTexel
            {
                FalloffScale = FalloffScale(incidence, radius, inner),
                Table = table,
                PhaseT = phaseT,
                Tf = interference ? MulIntFloat(phaseT, PhaseToRad) : 0f,
                Interference = interference,
                WaveScale = waveScale,
            };
            Walk(ref texel, illum, rw, W, in bs, in L, radius, mask, col0, col1, row0, row1, ref WaveTexels);
        }

        // Exact int*float product rounded half-even to a float.
        private static float MulIntFloat(int n, float c)
        {
            // A zero factor returns 0f × c, which keeps c's sign on the zero.
            if (n == 0 || c == 0f) return 0f * c;
            int bits = BitConverter.SingleToInt32Bits(c);
            int exp = (bits >> 23) & 0xFF;
            if (exp == 0 || exp == 255) throw new InvalidOperationException("MulIntFloat: denormal/inf");
            // Exact product of |n| and the 24-bit significand, worth mant × 2^e.
            long mant = ((bits & 0x7FFFFF) | 0x800000L) * Math.Abs((long)n);
            int e = exp - 150;
            // Shifts the product down to 24 bits, rounding half-even on the dropped bits; rounding
            // up can reach 2^24 again, so the outer loop repeats.
            while (mant >= (1L << 24))
            {
                int shift = 0;
                while ((mant >> shift) >= (1L << 24)) shift++;
                long kept = mant >> shift;
                long discarded = mant & ((1L << shift) - 1);
                long half = 1L << (shift - 1);
                if (discarded > half || (discarded == half && (kept & 1) == 1)) kept++;
                mant = kept;
                e += shift;
            }
            // A product below 2^23 is shifted up to put its leading bit in place.
            while (mant < (1L << 23))
            {
                mant <<= 1;
                e--;
            }
            int biased = e + 23 + 127;
            if (biased <= 0 || biased >= 255)
                throw new InvalidOperationException("MulIntFloat: outside the normal float range");
            int result = (biased << 23) | (int)(mant & 0x7FFFFF);
            // The result is negative when exactly one of n and c is negative.
            if (n < 0 != bits < 0) result |= int.MinValue;
            return BitConverter.Int32BitsToSingle(result);
        }

        // Adds (or, for dark lights, subtracts) one light's texels into the surface accumulator.
        private static void Merge(UEVector[] acc, int W, byte[] illum, int col0, int col1, int row0, int row1,
            int stepR, int stepG, int stepB, bool dark, byte effect, FrameFx? fx)
        {
            // Effects 1, 2 and 3 flicker: each texel byte is scaled by random·scale + bias, which
            // lies between bias and 1 for randoms in 0..1.
            float[]? randoms = null;
            float scale = 0f;
            float bias = 0f;
            if (effect == 1)
            {
                randoms = fx!.RandomBase;
                scale = 0.05f;
                bias = 0.95f;
            }
            else if (effect == 2)
            {
                randoms = fx!.RandomBase;
                scale = 0.2f;
                bias = 0.8f;
            }
            else if (effect == 3)
            {
                randoms = fx!.RandomRand;
                scale = 0.4f;
                bias = 0.6f;
            }
            int rw = col1 - col0;
            uint modulated = 0;
            for (int r = row0; r < row1; r++)
            {
                for (int c = col0; c < col1; c++)
                {
                    int v = illum[(r - row0) * rw + (c - col0)];
                    if (randoms != null)
                    {
                        // The random table is indexed by a running counter over the rectangle in
                        // row-major order, mod 256. Example: effect 2 with random 0.5 and v = 100
                        // gives 0.9·100 − 0.5 = 89.5, rounded half-even to 90.
                        v = (int)Fistp((randoms[(int)modulated & 255] * scale + bias) * v - 0.5f) & 255;
                        modulated++;
                    }
                    if (v != 0)
                    {
                        int i = r * W + c;
                        // Fixed-point scaling of the byte by the channel step, capped at 127.
                        int dr = Math.Min(v * stepR >> 16, NoShadowMask);
                        int dg = Math.Min(v * stepG >> 16, NoShadowMask);
                        int db = Math.Min(v * stepB >> 16, NoShadowMask);
                        UEVector cur = acc[i];
                        if (!dark)
                        {
                            // Ordinary lights add per channel, each channel capped at 127.
                            acc[i] = new UEVector(MathF.Min(cur.x + dr, 127f), MathF.Min(cur.y + dg, 127f), MathF.Min(cur.z + db, 127f));
                        }
                        else
                        {
                            // Dark lights subtract in the order z, y, x. When a channel goes below
                            // zero it takes one extra unit from the next, and each result is then
                            // clamped at 0.
                            int bz = (int)cur.z - db;
                            int borrow = bz < 0 ? 1 : 0;
                            int by = (int)cur.y - dg - borrow;
                            borrow = by < 0 ? 1 : 0;
                            int bx = (int)cur.x - dr - borrow;
                            acc[i] = new UEVector(bx < 0 ? 0 : bx, by < 0 ? 0 : by, bz < 0 ? 0 : bz);
                        }
                    }
                }
            }
            if (modulated != 0) System.Threading.Interlocked.Add(ref ModulatedTexels, (long)modulated);
        }

        private struct SearchlightTexel : ITexel
        {
            public float FalloffScale;
            public float Tfp;
            public float[] Table;

            public byte At(float px, float py, float pz, int mv, float k, ref long lit)
            {
                // The beam angle is four times the xy direction angle plus Tfp, reduced mod 8π.
                // Texels are lit only where it falls in π..3π, a quarter of the 8π span.
                double angle = R24(R24(
                    ZALMERA.Core.UEX87Transcendental.Fpatan(ZALMERA.Core.X87Ext.From((double)px), ZALMERA.Core.X87Ext.From((double)py))
                        + ZALMERA.Core.X87Ext.From(Tfp))
                    * ZALMERA.Core.X87Ext.From(4d)).ToFloat() % EightPi;
                float a = (float)angle;
                if (angle < PiF || a > ThreePiF) return 0;
                float yy = py * py;
                float xx = px * px;
                if (!InRange(pz * pz + yy + xx, k, mv, out int idx)) return 0;
                float fall = Falloff(FalloffScale, Table, idx);
                // Inside the sector the beam is the cosine of the angle in 65536-unit turns, plus
                // 1 and halved; the radial factor below scales it down wherever that factor is
                // below 1.
                float beam = (BrushCoords.CosAngle((int)Fistp(a * 65536f * InvTwoPi)) + 1f) * 0.5f;
                float radial = (yy + xx) * SearchlightFalloff;
                if (radial < 1f) beam = radial * beam;
                lit++;
                return LowByte(beam * mv * fall);
            }
        }

        private struct RotorTexel : ITexel
        {
            public float FalloffScale;
            public float Tf;
            public float[] Table;

            public byte At(float px, float py, float pz, int mv, float k, ref long lit)
            {
                if (!InRange(px * px + py * py + pz * pz, k, mv, out int idx)) return 0;
                float fall = Falloff(FalloffScale, Table, idx);
                // Six lobes per turn: the direction angle times 6 plus Tf, converted to 65536-unit
                // turns with float rounding at each step.
                float angle = R24(R24(R24(R24(
                    ZALMERA.Core.UEX87Transcendental.Fpatan(ZALMERA.Core.X87Ext.From((double)px), ZALMERA.Core.X87Ext.From((double)py))
                        * ZALMERA.Core.X87Ext.From(6d))
                    + ZALMERA.Core.X87Ext.From(Tf))
                    * ZALMERA.Core.X87Ext.From(65536f))
                    * ZALMERA.Core.X87Ext.From(InvTwoPi)).ToFloat();
                float beam = (BrushCoords.CosAngle((int)Fistp(angle)) + 1f) * 0.5f;
                float radial = (py * py + px * px) * RotorFalloff;
                // Where the scaled horizontal distance squared is below 1, the beam is blended
                // toward 1 instead of scaled down.
                if (radial < 1f) beam = beam * radial + (1f - radial);
                lit++;
                return LowByte(beam * mv * fall);
            }
        }

        private struct ShellTexel : ITexel
        {
            public byte At(float px, float py, float pz, int mv, float k, ref long lit)
            {
                if (!InRange(py * py + pz * pz + px * px, k, mv, out int idx)) return 0;
                // Always uses _tableH and ignores incidence. A texel is lit only where the falloff
                // lies within 0.1 of ShellCenter.
                float d = _tableH[idx] - ShellCenter;
                if (d < 0f) d = -d;
                // Example: a falloff of 0.55 gives d = 0.05 and shell = 0.5, so mask 127 stores
                // 64.
                float shell = 1f - d * 10f;
                if (!(0f < shell)) shell = 0f;
                lit++;
                return LowByte(mv * shell);
            }
        }

        private struct ShockTexel : ITexel
        {
            public float FalloffScale;
            public int PhaseT;
            public float[] Table;

            public byte At(float px, float py, float pz, int mv, float k, ref long lit)
            {
                float dist2 = px * px + py * py + pz * pz;
                if (!InRange(dist2, k, mv, out int idx)) return 0;
                float fall = Falloff(FalloffScale, Table, idx);
                // ring is eight times the distance, converted by FtolLow. Three sine terms, at
                // ring × 16 offset by 1024, ring × 32 and ring / 8, are moved by the phase in
                // opposite directions and multiplied together.
                uint ring = UEGlobalRandoms.FtolLow(FogMap.FastSqrt(dist2) * 8f);
                float a = ShockTerm((((int)ring + 1024) << 4) + PhaseT);
                float b = ShockTerm(((int)ring << 5) - PhaseT);
                float c = ShockTerm(((int)ring >> 3) - PhaseT);
                lit++;
                return LowByte(a * b * c * mv * fall);
            }
        }

        private struct DiscoTexel : ITexel
        {
            public float FalloffScale;
            public float Tf;
            public float[] Table;

            public byte At(float px, float py, float pz, int mv, float k, ref long lit)
            {
                if (!InRange(px * px + py * py + pz * pz, k, mv, out int idx)) return 0;
                float fall = Falloff(FalloffScale, Table, idx);
                ZALMERA.Core.X87Ext eleven = ZALMERA.Core.X87Ext.From(11d);
                // yaw is the xy direction angle and pitch the angle of (horizontal distance, pz),
                // each multiplied by 11 and rounded to float.
                float yaw = R24(ZALMERA.Core.UEX87Transcendental.Fpatan(
                    ZALMERA.Core.X87Ext.From((double)px), ZALMERA.Core.X87Ext.From((double)py)) * eleven).ToFloat();
                float pitch = R24(ZALMERA.Core.UEX87Transcendental.Fpatan(
                    ZALMERA.Core.X87Ext.From((double)FogMap.FastSqrt(py * py + px * px)), ZALMERA.Core.X87Ext.From((double)pz)) * eleven).ToFloat();
                float lobeA = DiscoLobe(Tf, yaw);
                float lobeB = DiscoLobe(Tf, pitch);
                // spots combines the lobes as A + B − AB, which is 1 wherever either lobe is 1;
                // the stored light is 1 − spots, so the lobes mark the dark spots.
                float spots = lobeB + lobeA - lobeB * lobeA;
                float radial = (py * py + px * px) * DiscoFalloff;
                if (radial < 1f) spots *= radial;
                lit++;
                return LowByte((1f - spots) * mv * fall);
            }
        }

        private struct WaveTexel : ITexel
        {
            public float FalloffScale;
            public float Tf;
            public float WaveScale;
            public int PhaseT;
            public bool Interference;
            public float[] Table;

            public byte At(float px, float py, float pz, int mv, float k, ref long lit)
            {
                float dist2 = px * px + py * py + pz * pz;
                if (!InRange(dist2, k, mv, out int idx)) return 0;
                float fall = Falloff(FalloffScale, Table, idx);
                float wave;
                if (!Interference)
                    wave = BrushCoords.SinAngle((int)Fistp(FogMap.FastSqrt(dist2) * WaveScale) - PhaseT) * 0.3f + 0.7f;
                else
                    wave = (BrushCoords.CosAngle((int)Fistp(InterferenceAngle(FogMap.FastSqrt(py * py + px * px), pz, Tf))) + 1f) * 0.5f;
                lit++;
                return LowByte(wave * mv * fall);
            }
        }
    }
}
