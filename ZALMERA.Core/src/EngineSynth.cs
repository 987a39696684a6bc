using System;

namespace ZALMERA.UEScript;

/// <summary>
/// The synthesis subband filterbank of an MPEG audio decoder (ISO 11172-3, 2.4.3.2 and Figure
/// A.2): for each channel the 1024-entry V vector that carries over from one frame to the next,
/// so one instance follows one stream from its first frame. Each call turns the 32 subband
/// samples of one time slot into 32 PCM samples.
/// </summary>
public sealed class EngineSynth
{
    /// <summary>V of each channel, shifted by 64 per time slot.</summary>
    private readonly double[][] _v = { new double[1024], new double[1024] };

    /// <summary>Where the newest 64 entries of each channel's V start (the shift as an offset).</summary>
    private readonly int[] _off = new int[2];

    /// <summary>N[i][k] = cos((16 + i)(2k + 1)π/64), the matrixing of 32 subbands into 64 V entries.</summary>
    private static readonly double[] N = BuildN();

    private static double[] BuildN()
    {
        var n = new double[64 * 32];
        for (int i = 0; i < 64; i++)
            for (int k = 0; k < 32; k++)
                n[i * 32 + k] = Math.Cos((16 + i) * (2 * k + 1) * Math.PI / 64.0);
        return n;
    }

    /// <summary>Back to the state of a new stream: V all zero.</summary>
    public void Reset()
    {
        Array.Clear(_v[0]);
        Array.Clear(_v[1]);
        _off[0] = _off[1] = 0;
    }

    /// <summary>
    /// One time slot of channel <paramref name="ch"/>: the 32 subband samples
    /// <paramref name="s"/> (full scale ±1) in, 32 PCM samples written to
    /// <paramref name="pcm"/> at <paramref name="at"/>, <paramref name="stride"/> apart,
    /// rounded and clipped to 16 bits.
    /// </summary>
    public void Synthesize(int ch, ReadOnlySpan<double> s, short[] pcm, int at, int stride)
    {
        double[] v = _v[ch];
        // Shift: the newest 64 entries go just before the previous newest, circularly.
        int off = _off[ch] = (_off[ch] - 64) & 1023;
        for (int i = 0; i < 64; i++)
        {
            double sum = 0;
            int row = i * 32;
            for (int k = 0; k < 32; k++) sum += N[row + k] * s[k];
            v[(off + i) & 1023] = sum;
        }
        // U from V: for i = 0..7, U[64i + j] = V[128i + j] and U[64i + 32 + j] = V[128i + 96 + j];
        // W = U·D, and sample j is the sum of W[j + 32i] over i = 0..15.
        for (int j = 0; j < 32; j++)
        {
            double sum = 0;
            for (int i = 0; i < 8; i++)
            {
                sum += v[(off + 128 * i + j) & 1023] * UEMpegAudio.Window[64 * i + j];
                sum += v[(off + 128 * i + 96 + j) & 1023] * UEMpegAudio.Window[64 * i + 32 + j];
            }
            double x = Math.Round(sum * 32768.0);
            pcm[at + j * stride] = (short)(x > short.MaxValue ? short.MaxValue : x < short.MinValue ? short.MinValue : x);
        }
    }
}
