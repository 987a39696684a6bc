using System.Buffers.Binary;

namespace ZALMERA.UEScript;

/// Volumetric fog lighting: the density of each light's fog sphere along the
/// ray to a point, written into an RGBA lightmap or blended into a vertex
/// colour.
///
/// `FastSqrt` is table-driven bit arithmetic rather than a library square
/// root, because the two differ in the last bit.
public static class FogMap
{
    static readonly int[] _sqrt = BuildSqrtTable();
    static readonly byte[] _blend = BuildBlendTable();

    /// <summary>
    /// Values cached once by MakeLight so Density never divides by R. L2 is the squared distance of
    /// the light from the origin, which every ray starts from.
    /// </summary>
    public sealed class Light
    {
        public float Lx, Ly, Lz;
        public float R, R2, InvR, InvR2;
        public float L2;
        public float K;
        public bool Inside;
        public int Source;
        public float ColR, ColG, ColB, FogA;
        public readonly byte[] Ramp = new byte[256 * 4];
    }

    static int[] BuildSqrtTable()
    {
        // Index bit 10 is the exponent's low bit, so the first 1024 entries (scaled by √2) serve
        // one exponent parity and the last 1024 (scaled by 2) the other. Bits 0..9 are the top ten
        // mantissa bits.
        var t = new int[2048];
        double root2 = Math.Sqrt(2.0);
        for (int i = 0; i < 1024; i++)
        {
            // Subtracting 1 << 29 lowers the exponent by 64, which the halved exponent added in
            // FastSqrt puts back.
            float r = BitConverter.Int32BitsToSingle(
                BitConverter.SingleToInt32Bits((float)Math.Sqrt(BitConverter.Int32BitsToSingle(0x3F800000 + i * (1 << 13)))) - (1 << 29));
            t[i]        = BitConverter.SingleToInt32Bits((float)(r * root2));
            t[1024 + i] = BitConverter.SingleToInt32Bits(r + r);
        }
        return t;
    }

    /// Table square root: the exponent's low bit and the top mantissa bits
    /// pick a table entry, and the halved exponent is added back.
    public static float FastSqrt(float x)
    {
        // Example: 4.0f has bits 0x40800000, so the index is 1024, which holds 2^-63. Adding
        // 0x40000000 >> 1 raises the exponent by 64, giving 2.0. The sign bit is masked out, and 0
        // yields about 1.41 × 2^-64, not 0.
        int bits = BitConverter.SingleToInt32Bits(x);
        return BitConverter.Int32BitsToSingle(_sqrt[(bits >> 13) & 0X7FF] + ((bits & 0X7F000000) >> 1));
    }

    static byte[] BuildBlendTable()
    {
        // Entry [r * 128 + i] is i scaled by (127 - r) / 127, rounded down: r = 64 and i = 100
        // give 49, and r = 127 gives 0.
        var t = new byte[128 * 128];
        for (int r = 0; r < 128; r++)
            for (int i = 0; i < 128; i++)
                t[r * 128 + i] = (byte)((127 - r) * i / 127);
        return t;
    }

    /// <summary>
    /// Ties go to the even integer: 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    static int RoundEven(float x) => (int)MathF.Round(x, MidpointRounding.ToEven);

    /// World radius of a volumetric light: 25 units per radius step.
    public static float WorldVolumetricRadius(int volumeRadius) => (volumeRadius + 1) * 25f;

    /// Build one light from its position, volumetric settings and colour.
    public static Light MakeLight(float lx, float ly, float lz,
        int volumeRadius, int volumeBrightness, float lightBrightness, int volumeFog,
        float colR, float colG, float colB, int source)
    {
        Light L = new Light();
        L.Lx = lx; L.Ly = ly; L.Lz = lz;
        L.Source = source;
        L.ColR = colR; L.ColG = colG; L.ColB = colB;
        L.FogA = volumeFog * (1f / 255f);
        float r = WorldVolumetricRadius(volumeRadius);
        L.R = r;  L.R2 = r * r;  L.InvR = 1f / r;  L.InvR2 = L.InvR * L.InvR;
        // Float addition is not associative, so summing in another order can change the last bit
        // of L2.
        L.L2 = lz * lz + ly * ly + lx * lx;   // that order
        L.K = volumeBrightness * lightBrightness * (1f / 64f);
        // True when the origin lies inside the fog sphere; Density then skips its
        // behind-the-viewer rejection.
        L.Inside = L.L2 < L.R2;
        BuildRamp(L.Ramp, colR, colG, colB, L.FogA);
        return L;
    }

    /// Build a light from a recorded actor, folding the level brightness,
    /// the light's own brightness and its hue into the colour.
    public static Light FromSnapshot(in ActorSnapshot a,
        float lx, float ly, float lz, float levelBrightness)
    {
        var ls = a.Light;
        var lin = MoverMode3.FromSnapshot(in a);
        float lightBrightness = SurfLightmap.LightBrightness(in lin.L);
        float b = levelBrightness * lightBrightness;
        var c = SurfLightmap.FGetHSV(ls.Hue, ls.Saturation, 255);
        return MakeLight(lx, ly, lz, ls.VolumeRadius, ls.VolumeBrightness, lightBrightness, ls.VolumeFog,
            b * c.x, b * c.y, b * c.z, ls.Source);
    }

    /// Fills 256 ramp entries, stored B, G, R, A, with fixed-point steps of
    /// each channel, capped at 127.
    public static void BuildRamp(byte[] ramp,
        float colR, float colG, float colB, float fog)
    {
        // A 16.16 fixed-point step per ramp entry. colR = 0.5 gives 32767.5, rounded to 32768, so
        // entry i holds i / 2 until it reaches the cap of 127.
        int cr = RoundEven(colR * 65536f - 0.5f);
        int cg = RoundEven(colG * 65536f - 0.5f);
        int cb = RoundEven(colB * 65536f - 0.5f);
        int cf = RoundEven(fog * 65536f - 0.5f);
        int r = 0, g = 0, b = 0, a = 0;
        for (int i = 0; i < 256; i++)
        {
            ramp[i * 4 + 2] = (byte)Math.Min(127, r >> 16);
            ramp[i * 4 + 1] = (byte)Math.Min(127, g >> 16);
            ramp[i * 4    ] = (byte)Math.Min(127, b >> 16);
            ramp[i * 4 + 3] = (byte)Math.Min(127, a >> 16);
            r += cr; g += cg; b += cb; a += cf;
        }
    }

    /// Fog density of a light along the ray to (tx, ty, tz), clamped to 1.
    /// `outside` records whether the last ray missed the sphere, so a cheap
    /// rejection test runs first on the next one.
    public static float Density(Light L, float tx, float ty, float tz,
        ref int outside)
    {
        float dd = ty * ty + tz * tz + tx * tx;

        // Source 2 scales with the distance from the origin alone, with no sphere test.
        if (L.Source == 2)
        {
            float r = L.InvR * L.K * FastSqrt(dd);
            // As an int compare, every value below 1.0, negatives included, passes; 1.0 and above
            // become 1.
            return BitConverter.SingleToInt32Bits(r) <= 0x3F7FFFFF ? r : 1f;
        }

        float dot = tx * L.Lx + ty * L.Ly + tz * L.Lz;
        // Tests the sign bit, so -0.0 also counts as behind the viewer.
        if (!L.Inside && BitConverter.SingleToInt32Bits(dot) < 0) return 0;

        // The same test as the one below, multiplied through by dd to avoid the division. Written
        // as !(<=) so a NaN also rejects.
        if (outside != 0 && !((dd * L.L2 - dot * dot) <= dd * L.R2))
            return 0;

        // Squared distance from the light's centre to the line of the ray.
        float dist = L.L2 - dot * dot / dd;
        // A NaN distance also takes this branch and turns on the cheap test for the next call.
        if (!(dist <= L.R2)) { outside = 1; return 0; }
        outside = 0;

        // Positions run along the ray with 0 at the point nearest the light, frac2 at the origin
        // and frac2 - frac1 at the target. The sphere's chord spans -sphere..sphere.
        float frac1 = FastSqrt(dd);
        float frac2 = dot / frac1;
        float sphere = FastSqrt(L.R2 - dist);
        float fmin = frac2 - frac1;
        float fmax;
        bool ray;

        // After these branches, fmin holds the upper end and fmax the lower end of the overlap
        // between the segment and the chord. ray means the whole chord lies inside the segment.
        if (frac2 <= sphere) { fmax = -sphere; if (-sphere <= fmin) fmax = fmin; fmin = frac2; ray = false; }
        else if (-sphere <= fmin) { fmax = fmin; fmin = sphere; ray = false; }
        else { fmax = -sphere; fmin = sphere; ray = true; }
        if (!(fmax < fmin)) return 0;

        float srf = fmin * L.InvR;
        // The density integrates 3(1 - d²/R²) over the overlap in units of R. Its antiderivative
        // is (tif - s²)s, with s the position divided by R.
        float tif = 3f - dist * L.InvR2 * 3f;

        float den;
        if (ray)
        {
            den = ((tif - srf * srf) * srf) * L.K;
            // The antiderivative is odd, so across the full chord the difference is twice its
            // value at the upper end.
            den += den;
        }
        else
        {
            float scf = fmax * L.InvR;
            den = ((tif - srf * srf) * srf - (tif - scf * scf) * scf) * L.K;
        }
        // Negative or NaN densities give no fog.
        if (!(0f <= den)) return 0;

        return BitConverter.SingleToInt32Bits(den) <= 0x3F7FFFFF ? den : 1f;
    }

    /// Blends the fog of every light into a vertex colour, each channel
    /// clamped to 1.
    public static void VertexFog(System.Collections.Generic.IReadOnlyList<Light> lights,
        float tx, float ty, float tz,
        ref int outside,
        ref float r, ref float g, ref float b, ref float a)
    {
        for (int p = 0; p < lights.Count; p++)
        {
            Light L = lights[p];
            // outside is shared by all lights, so one light's miss switches on the cheap test for
            // the next.
            float den = Density(L, tx, ty, tz, ref outside);
            den += den;
            // A light with no fog leaves the colour untouched.
            if (den == 0) continue;

            float fog = den * L.FogA;
            // Unsigned compare: 1.0 and above, and anything with the sign bit set, become 1.
            if ((uint)BitConverter.SingleToInt32Bits(fog) >= 0x3F800000) fog = 1f;

            float nr = (1 - fog) * r + den * L.ColR;
            // 1065353216 is 0x3F800000, the bits of 1.0f, so this is the same unsigned clamp.
            r = (uint)BitConverter.SingleToInt32Bits(nr) < 1065353216 ? nr : 1f;
            nr = (1 - fog) * g + den * L.ColG;
            g = (uint)BitConverter.SingleToInt32Bits(nr) < 1065353216 ? nr : 1f;
            nr = (1 - fog) * b + den * L.ColB;
            b = (uint)BitConverter.SingleToInt32Bits(nr) < 1065353216 ? nr : 1f;
            nr = fog + a;
            a = (uint)BitConverter.SingleToInt32Bits(nr) > 0x3F7FFFFF ? 1f : nr;
        }
    }

    /// Writes a width x height RGBA fog map: the first light writes its ramp
    /// entries, each further light blends over what is there.
    public static void Build(System.Collections.Generic.IReadOnlyList<Light> lights,
        int width, int height,
        float sx, float sy, float sz,
        float dux, float duy, float duz, float dvx, float dvy, float dvz,
        byte[] dest, ref int outside)
    {
        bool first = true;
        for (int l = 0; l < lights.Count; l++)
        {
            Light L = lights[l];
            // Each light restarts from the corner and accumulates the same steps, so every light
            // samples identical positions.
            float px = sx, py = sy, pz = sz;
            for (int v = 0; v < height; v++)
            {
                float tx = px, ty = py, tz = pz;
                for (int c = 0; c < width; c++)
                {
                    float den = Density(L, tx, ty, tz, ref outside);
                    int off = (v * width + c) * 4;

                    // The first light writes every texel, zero density included, so nothing
                    // earlier in dest survives when there is a light.
                    if (first)
                    {
                        // den is at most 1 on this path, so q stays within the 256 ramp entries.
                        int q = RoundEven(den * 255f);
                        dest[off    ] = L.Ramp[q * 4    ];
                        dest[off + 1] = L.Ramp[q * 4 + 1];
                        dest[off + 2] = L.Ramp[q * 4 + 2];
                        dest[off + 3] = L.Ramp[q * 4 + 3];
                    }
                    else if (den != 0f)
                    {
                        int q = RoundEven(den * 255f);
                        // The light's fog alpha at this density selects the blend row that dims
                        // what is already stored.
                        int r = L.Ramp[q * 4 + 3];
                        // Every stored byte is capped at 127, which keeps dest values valid
                        // columns of _blend. Example: 100 under alpha 64 becomes 49, and adding a
                        // ramp value of 20 gives 69.
                        dest[off    ] = (byte)Math.Min(127, _blend[r * 128 + dest[off    ]] + L.Ramp[q * 4    ]);
                        dest[off + 1] = (byte)Math.Min(127, _blend[r * 128 + dest[off + 1]] + L.Ramp[q * 4 + 1]);
                        dest[off + 2] = (byte)Math.Min(127, _blend[r * 128 + dest[off + 2]] + L.Ramp[q * 4 + 2]);
                        dest[off + 3] = (byte)Math.Min(127,  dest[off + 3]                  + r);
                    }

                    tx += dux; ty += duy; tz += duz;
                }
                px += dvx; py += dvy; pz += dvz;
            }
            first = false;
        }

        // With no lights the map is cleared.
        if (lights.Count == 0)
            Array.Clear(dest, 0, width * height * 4);
    }

    /// <summary>
    /// Build blends each later light over the earlier ones, so this order decides the result. The
    /// comparator never returns 0, so lights with equal Lz land wherever the sort's own steps put
    /// them.
    /// </summary>
    public static void SortFarFirst(List<Light> lights)
    {
        // Decreasing Lz.
        ZALMERA.Core.MsvcQsort.Sort(lights, (a, b) => a.Lz < b.Lz ? 1 : -1);
    }
}
