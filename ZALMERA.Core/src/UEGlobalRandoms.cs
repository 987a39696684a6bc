using UELib;

namespace ZALMERA.UEScript;

/// <summary>
/// A 256-entry table of random floats in [0,1]. Each tick draws a fresh base from the supplied
/// random source and either re-randomises the table or blends it towards the base, depending on
/// how far the quantized clock moved since the last tick.
/// </summary>
public sealed class UEGlobalRandoms
{
    public readonly float[] Base = new float[256], Delta = new float[256], Rand = new float[256];
    public uint Last { get; private set; }
    public int TickCount { get; private set; }

    /// <summary>
    /// Advances the table to <paramref name="timeSeconds"/>, quantized to 1/35 s, drawing new
    /// values from <paramref name="appFrand"/>.
    /// </summary>
    public void Tick(float timeSeconds, Func<float> appFrand)
    {
        if (appFrand is null) throw new ArgumentNullException(nameof(appFrand));
        // The clock is in 1/35 s steps. 2.0 s gives 70.
        uint ptime = FtolLow((float)(timeSeconds * 35.0d));

        // Regenerate the base: one draw per entry, in order.
        for (int i = 0; i < 256; i++) Base[i] = appFrand();

        uint last = Last;
        // A step of 16 or more re-randomises. For example, last 70 and ptime 80 blend, while 86
        // re-randomises. A clock that moves backwards wraps to a large difference and
        // re-randomises too. Last stays 0 while the time is under 1/35 s, so every such tick
        // re-randomises.
        if ((ptime - last << 4) >= 256u || last == 0u)
        {
            // Cold start or a jump of 16 ticks or more: full re-randomisation from the fresh base.
            for (int i = 0; i < 256; i++)
            {
                float rnd = appFrand();
                Rand[i] = rnd;
                Delta[i] = (Base[i] - rnd) * 0.0625f;
            }
        }
        else
        {
            // Each quantized step owns 16 entries. With last 70 and ptime 75, kl is 96 and kf is
            // 176. Entries 96 to 175 get new deltas, then entries 176 around to 95 blend with t =
            // 5. When ptime equals last, no delta changes and t is 0, so the table is unchanged.
            uint kf = ptime << 4 & 255u, kl = last << 4 & 255u;
            for (uint i = kl; i != kf; i = i + 1u & 255u)
                Delta[i] = (Base[i] - Rand[i]) * 0.0625f;
            float t = (float)(ptime - last & 255u);
            uint k = kf;
            do
            {
                Rand[k] = t * Delta[k] + Rand[k];
                k = k + 1u & 255u;
            }
            while (k != kl);
        }
        // Clamp to [0,1]; NaN becomes 0.
        for (int i = 0; i < 256; i++)
        {
            float r = Rand[i];
            // Written as a negation so that NaN also fails and becomes 0.
            if (!(r >= 0f)) Rand[i] = 0f;
            else if (!(r < 1f)) Rand[i] = 1f;
        }

        Last = ptime;
        TickCount++;
    }

    // Truncates toward zero and keeps the low 32 bits; NaN and values outside the long range give 0.
    internal static uint FtolLow(float v)
    {
        double d = Math.Truncate(v);
        // long.MinValue keeps 0 in its low 32 bits. 70.9 gives 70, and -1.0 gives 0xFFFFFFFF.
        return (uint)(double.IsNaN(d) || d >= 9223372036854775808.0 || d < -9223372036854775808.0
            ? long.MinValue
            : (long)d);
    }
}
