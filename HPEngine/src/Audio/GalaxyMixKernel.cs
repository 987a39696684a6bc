using System;
using ZALMERA.UEScript;

namespace HPEngine.Audio;

/// <summary>The fixed-point mixing of one source channel into the output: a 16.16 read
/// cursor stepping through 16-bit samples, linear interpolation between a sample and the
/// next one, and 15-bit gains per output side. The dry pair goes to the output, the send
/// pair to the zone reverb.</summary>
public static class GalaxyMixKernel
{
    /// <summary>The 16.16 cursor step that plays <paramref name="srcRate"/> at
    /// <paramref name="outRate"/>: 22050 Hz into 44100 Hz gives 0x8000.</summary>
    public static int Step(int srcRate, int outRate)
    {
        if (srcRate <= 0 || outRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(srcRate), $"mix step {srcRate} Hz into {outRate} Hz");
        return (int)(((long)srcRate << 16) / outRate);
    }

    /// <summary>Output frames whose read position lies below <paramref name="end"/>: after
    /// mixing that many, the cursor has reached or crossed the end. 0 when it already
    /// has.</summary>
    public static int FramesToEnd(int end, int pos, int frac, int step)
    {
        long left = ((long)(end - pos) << 16) - frac;
        if (left <= 0) return 0;
        // Rounded up: the last frame read may sit just below the end.
        long n = (left + step - 1) / step;
        return n > int.MaxValue ? int.MaxValue : (int)n;
    }

    /// <summary>Moves the cursor <paramref name="n"/> output frames on.</summary>
    public static void Advance(ref int pos, ref int frac, int step, int n)
    {
        long f = frac + (long)step * n;
        pos += (int)(f >> 16);
        frac = (int)(f & 0xFFFF);
    }

    /// <summary>The reverb send of a dry gain: every voice feeds the zone reverb at its dry
    /// level, and the zone's master gain sets how loud the reverb returns.</summary>
    public static int Send(int gain) => gain;

    /// <summary>Mixes <paramref name="n"/> frames of channel <paramref name="ch"/> of
    /// <paramref name="src"/> (interleaved by <paramref name="stride"/>, <paramref name="frames"/>
    /// frames long) from the cursor into <paramref name="dry"/> and <paramref name="send"/>
    /// (interleaved stereo) at frame <paramref name="off"/>. The look-ahead sample past the
    /// last frame repeats the last frame.</summary>
    public static void Mix(float[] dry, float[] send, int off, short[] src, int stride, int ch,
        int frames, int pos, int frac, int step, int n, int gl, int gr, int sl, int sr)
    {
        // Gains are 15-bit and samples 16-bit: 32767 × 32767 over 2^30 plays a full-scale
        // sample at just below 1.0.
        const float Scale = 1f / (1 << 30);
        float fl = gl * Scale, fr = gr * Scale, ql = sl * Scale, qr = sr * Scale;
        bool toSend = send != null && (sl | sr) != 0;
        long f = frac;
        for (int i = 0; i < n; i++, f += step)
        {
            int p = pos + (int)(f >> 16);
            if ((uint)p >= (uint)frames)
                throw new InvalidOperationException($"mix: frame {p} outside the source's {frames}");
            int s0 = src[p * stride + ch];
            int s1 = p + 1 < frames ? src[(p + 1) * stride + ch] : s0;
            // The fraction's top 15 bits weigh the next sample, so the product stays within 32
            // bits.
            int s = s0 + (((s1 - s0) * (int)((f & 0xFFFE) >> 1)) >> 15);
            int o = (off + i) * 2;
            dry[o] += s * fl;
            dry[o + 1] += s * fr;
            if (toSend)
            {
                send[o] += s * ql;
                send[o + 1] += s * qr;
            }
        }
    }
}

/// <summary>The left and right gains of a voice from its volume, pan and the master
/// level, through the Galaxy pan law (<see cref="UEGalaxyVoiceMix.PanTable"/>: equal
/// power, 23169 each side at the centre).</summary>
public static class GalaxyMixGain
{
    /// <summary>Full scale of volume, pan and master level.</summary>
    public const int Full = 32767;

    /// <summary><paramref name="volume"/> and <paramref name="master"/> 0..32767; pan 0 hard
    /// left, 32767 hard right. The surround rear pan (above 32767) has no rear speaker on a
    /// stereo output and plays from the front at the same offset from the centre.</summary>
    public static void Gains(int volume, int pan, int master, out int l, out int r)
    {
        if (pan > Full) pan -= Full + 1;
        pan = Math.Clamp(pan, 0, Full);
        volume = Math.Clamp(volume, 0, Full);
        master = Math.Clamp(master, 0, Full);
        long vm = (long)volume * master;
        l = (int)(vm * UEGalaxyVoiceMix.PanTable(Full - pan) / ((long)Full * Full));
        r = (int)(vm * UEGalaxyVoiceMix.PanTable(pan) / ((long)Full * Full));
    }
}
