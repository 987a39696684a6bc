using System;
using System.IO;

namespace ZALMERA.UEScript;

/// <summary>
/// The MPEG audio Layer II decoder behind <see cref="UEMpegStream"/>: frame headers and the
/// decoding of one frame into 1152 PCM samples per channel (ISO 11172-3 for MPEG-1, with the
/// lower sampling frequencies of ISO 13818-3). The tables are the standard's: the bit
/// allocation tables (3-B.2a to d, and B.1 of 13818-3), the scale factors (3-B.1), the classes
/// of quantization (3-B.4) and the synthesis window (3-B.3).
/// </summary>
public static class UEMpegAudio
{
    /// <summary>One parsed frame header.</summary>
    public readonly struct Header
    {
        /// <summary>Sampling frequency in Hz.</summary>
        public readonly int Rate;
        /// <summary>1 or 2.</summary>
        public readonly int Channels;
        /// <summary>The whole frame's length in bytes, header and padding included.</summary>
        public readonly int Bytes;
        /// <summary>The bit rate in kbit/s.</summary>
        public readonly int Kbps;
        /// <summary>0 stereo, 1 joint stereo, 2 dual channel, 3 single channel.</summary>
        public readonly int Mode;
        /// <summary>The joint stereo bound selector.</summary>
        public readonly int ModeExtension;
        /// <summary>A 16-bit CRC follows the header.</summary>
        public readonly bool Crc;
        /// <summary>An ISO 13818-3 lower-sampling-frequency frame.</summary>
        public readonly bool Lsf;

        public Header(int rate, int channels, int bytes, int kbps, int mode, int modeExtension, bool crc, bool lsf)
        {
            Rate = rate; Channels = channels; Bytes = bytes; Kbps = kbps; Mode = mode;
            ModeExtension = modeExtension; Crc = crc; Lsf = lsf;
        }
    }

    // Bit rates of Layer II in kbit/s by index (0 is the free format, 15 forbidden).
    private static readonly int[] KbpsMpeg1 = { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, -1 };
    private static readonly int[] KbpsLsf = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, -1 };
    private static readonly int[] RatesMpeg1 = { 44100, 48000, 32000 };
    private static readonly int[] RatesLsf = { 22050, 24000, 16000 };

    /// <summary>
    /// Reads a frame header word (big-endian, as it stands at the frame start). Only Layer II
    /// is decoded; anything else, the free format and reserved values are refused.
    /// </summary>
    public static Header ParseHeader(uint header, int frameIdx, int pos, string what)
    {
        string at = $"{what}: frame {frameIdx} at byte {pos}";
        if ((header >> 21) != 0x7FF) throw new InvalidDataException($"{at}: no frame sync (0x{header:X8})");
        int version = (int)(header >> 19) & 3;      // 3 MPEG-1, 2 MPEG-2, 0 MPEG-2.5
        int layer = 4 - ((int)(header >> 17) & 3);  // 4 reserved
        if (version == 1) throw new InvalidDataException($"{at}: reserved MPEG version");
        if (version == 0) throw new NotSupportedException($"{at}: MPEG 2.5 — not an mp2 this decoder reads");
        if (layer != 2) throw new NotSupportedException($"{at}: layer {(layer == 4 ? "reserved" : layer.ToString())} — only Layer II is decoded");
        bool lsf = version == 2;
        bool crc = ((header >> 16) & 1) == 0;
        int bitrateIdx = (int)(header >> 12) & 15;
        int rateIdx = (int)(header >> 10) & 3;
        int padding = (int)(header >> 9) & 1;
        int mode = (int)(header >> 6) & 3;
        int modeExt = (int)(header >> 4) & 3;
        if (rateIdx == 3) throw new InvalidDataException($"{at}: reserved sampling frequency");
        int kbps = (lsf ? KbpsLsf : KbpsMpeg1)[bitrateIdx];
        if (kbps < 0) throw new InvalidDataException($"{at}: forbidden bit rate index");
        if (kbps == 0) throw new NotSupportedException($"{at}: free-format bit rate — frame length unknown");
        int rate = (lsf ? RatesLsf : RatesMpeg1)[rateIdx];
        int channels = mode == 3 ? 1 : 2;
        // 1152 samples a frame: 144 bytes per kbit/s over the kHz.
        int bytes = 144000 * kbps / rate + padding;
        return new Header(rate, channels, bytes, kbps, mode, modeExt, crc, lsf);
    }

    // ---- tables ----

    /// <summary>The classes of quantization (Table 3-B.4): levels, and the bits of a code
    /// (grouped classes carry three samples in one code).</summary>
    private static readonly int[] Levels = { 3, 5, 7, 9, 15, 31, 63, 127, 255, 511, 1023, 2047, 4095, 8191, 16383, 32767, 65535 };
    private static readonly int[] CodeBits = { 5, 7, 3, 10, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
    private static bool Grouped(int cls) => cls is 0 or 1 or 3;

    /// <summary>
    /// The allocation rows: for an allocation value, the class of quantization it selects
    /// (-1 none). A row's length is 2^nbal.
    /// </summary>
    private static readonly int[][] Rows =
    {
        // 2 bits: 3, 5, 65535 levels
        new[] { -1, 0, 1, 16 },
        // 3 bits: 3, 5, 7, 9, 15, 31, 65535
        new[] { -1, 0, 1, 2, 3, 4, 5, 16 },
        // 4 bits: 3, 5, 7, 9, 15 ... 8191, 65535
        new[] { -1, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 16 },
        // 4 bits: 3, 7, 15, 31 ... 65535
        new[] { -1, 0, 2, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 },
        // 4 bits: 3, 5, 9, 15 ... 32767 (the low-rate tables; its first 8 or 4 for 3 or 2 bits)
        new[] { -1, 0, 1, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 },
        // 4 bits: 3, 5, 7, 9, 15 ... 16383 (ISO 13818-3 Table B.1)
        new[] { -1, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 },
    };

    /// <summary>One allocation table: per subband the allocation bits and the row.</summary>
    private sealed class AllocTable
    {
        public readonly int SbLimit;
        public readonly int[] Nbal, Row;
        public AllocTable(params (int Count, int Nbal, int Row)[] spans)
        {
            int n = 0;
            foreach (var s in spans) n += s.Count;
            SbLimit = n;
            Nbal = new int[n]; Row = new int[n];
            int sb = 0;
            foreach (var s in spans)
                for (int i = 0; i < s.Count; i++, sb++) { Nbal[sb] = s.Nbal; Row[sb] = s.Row; }
        }
    }

    // Tables 3-B.2a and b (high rates), c and d (low rates), and 13818-3 B.1.
    private static readonly AllocTable TableA = new((3, 4, 3), (8, 4, 2), (12, 3, 1), (4, 2, 0));
    private static readonly AllocTable TableB = new((3, 4, 3), (8, 4, 2), (12, 3, 1), (7, 2, 0));
    private static readonly AllocTable TableC = new((2, 4, 4), (6, 3, 4));
    private static readonly AllocTable TableD = new((2, 4, 4), (10, 3, 4));
    private static readonly AllocTable TableLsf = new((4, 4, 5), (7, 3, 4), (19, 2, 4));

    /// <summary>The allocation table of a frame (ISO 11172-3, Annex B, 2.4.3.3.1).</summary>
    private static AllocTable TableOf(in Header h)
    {
        if (h.Lsf) return TableLsf;
        int perChannel = h.Kbps / h.Channels;
        if (perChannel <= 48) return h.Rate == 32000 ? TableD : TableC;
        if (perChannel <= 80) return TableA;
        return h.Rate == 48000 ? TableA : TableB;
    }

    /// <summary>
    /// Scale factors (Table 3-B.1): 2 · 2^(-i/3), i = 0..62. Index 63 is not in the table, but
    /// encoders descended from the ISO reference encoder write it for a silent subband; it plays
    /// as silence.
    /// </summary>
    private static readonly double[] ScaleFactors = BuildScaleFactors();

    private static double[] BuildScaleFactors()
    {
        var t = new double[64];
        for (int i = 0; i < 63; i++) t[i] = 2.0 * Math.Pow(2.0, -i / 3.0);
        return t;
    }

    /// <summary>
    /// The synthesis window D[i] (Table 3-B.3), 512 coefficients. The table lists them to nine
    /// decimals; every one is a multiple of 2^-16, given here as that multiple for i = 0..256.
    /// The rest follow from D[512 - i] = -D[i], except at the starts of the 64-coefficient
    /// blocks, where D[512 - i] = D[i].
    /// </summary>
    internal static readonly double[] Window = BuildWindow();

    private static double[] BuildWindow()
    {
        int[] half =
        {
            0, -1, -1, -1, -1, -1, -1, -2, -2, -2, -2, -3, -3, -4, -4, -5,
            -5, -6, -7, -7, -8, -9, -10, -11, -13, -14, -16, -17, -19, -21, -24, -26,
            -29, -31, -35, -38, -41, -45, -49, -53, -58, -63, -68, -73, -79, -85, -91, -97,
            -104, -111, -117, -125, -132, -139, -147, -154, -161, -169, -176, -183, -190, -196, -202, -208,
            213, 218, 222, 225, 227, 228, 228, 227, 224, 221, 215, 208, 200, 189, 177, 163,
            146, 127, 106, 83, 57, 29, -2, -36, -72, -111, -153, -197, -244, -294, -347, -401,
            -459, -519, -581, -645, -711, -779, -848, -919, -991, -1064, -1137, -1210, -1283, -1356, -1428, -1498,
            -1567, -1634, -1698, -1759, -1817, -1870, -1919, -1962, -2001, -2032, -2057, -2075, -2085, -2087, -2080, -2063,
            2037, 2000, 1952, 1893, 1822, 1739, 1644, 1535, 1414, 1280, 1131, 970, 794, 605, 402, 185,
            -45, -288, -545, -814, -1095, -1388, -1692, -2006, -2330, -2663, -3004, -3351, -3705, -4063, -4425, -4788,
            -5153, -5517, -5879, -6237, -6589, -6935, -7271, -7597, -7910, -8209, -8491, -8755, -8998, -9219, -9416, -9585,
            -9727, -9838, -9916, -9959, -9966, -9935, -9863, -9750, -9592, -9389, -9139, -8840, -8492, -8092, -7640, -7134,
            6574, 5959, 5288, 4561, 3776, 2935, 2037, 1082, 70, -998, -2122, -3300, -4533, -5818, -7154, -8540,
            -9975, -11455, -12980, -14548, -16155, -17799, -19478, -21189, -22929, -24694, -26482, -28289, -30112, -31947, -33791, -35640,
            -37489, -39336, -41176, -43006, -44821, -46617, -48390, -50137, -51853, -53534, -55178, -56778, -58333, -59838, -61289, -62684,
            -64019, -65290, -66494, -67629, -68692, -69679, -70590, -71420, -72169, -72835, -73415, -73908, -74313, -74630, -74856, -74992,
            75038,
        };
        var d = new double[512];
        for (int i = 0; i <= 256; i++) d[i] = half[i] / 65536.0;
        for (int i = 257; i < 512; i++) d[i] = (i & 63) == 0 ? d[512 - i] : -d[512 - i];
        return d;
    }

    // ---- frame decoding ----

    /// <summary>A big-endian bit reader bounded by the frame's end.</summary>
    private ref struct Bits
    {
        private readonly ReadOnlySpan<byte> _frame;
        private int _pos;
        private readonly string _at;
        public Bits(ReadOnlySpan<byte> frame, int startBit, string at) { _frame = frame; _pos = startBit; _at = at; }
        public int Read(int n)
        {
            if (_pos + n > _frame.Length * 8) throw new InvalidDataException($"{_at}: the frame's data runs past its end");
            int v = 0;
            for (int i = 0; i < n; i++, _pos++)
                v = (v << 1) | ((_frame[_pos >> 3] >> (7 - (_pos & 7))) & 1);
            return v;
        }
    }

    /// <summary>
    /// Decodes the frame at <paramref name="offset"/> into <paramref name="buf"/>: 1152 samples
    /// per channel, interleaved. <paramref name="sub"/> holds the frame's requantized subband
    /// samples (channel, time slot, subband; ±1 full scale as 16-bit fractions) between the two
    /// halves of the decoding; <paramref name="synth"/> carries the filterbank from frame to frame.
    /// </summary>
    public static void DecodeFrame(byte[] data, int offset, int frameIdx, EngineSynth synth, short[] sub, short[] buf, string what)
    {
        string at = $"{what}: frame {frameIdx} at byte {offset}";
        uint word = ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        Header h = ParseHeader(word, frameIdx, offset, what);
        if (offset + h.Bytes > data.Length) throw new InvalidDataException($"{at}: truncated frame");
        int nch = h.Channels;
        if (sub.Length < nch * UEMpegStream.FrameSamples || buf.Length < nch * UEMpegStream.FrameSamples)
            throw new ArgumentException($"{at}: buffers too small for {nch} × 1152 samples");

        AllocTable table = TableOf(in h);
        int sblimit = table.SbLimit;
        // Joint stereo codes the subbands from the bound on once, for both channels.
        int bound = h.Mode == 1 ? Math.Min((h.ModeExtension + 1) * 4, sblimit) : sblimit;
        var bits = new Bits(data.AsSpan(offset, h.Bytes), h.Crc ? 48 : 32, at);

        Span<int> cls = stackalloc int[2 * 32];       // class of quantization per channel and subband, -1 none
        for (int sb = 0; sb < sblimit; sb++)
        {
            int[] row = Rows[table.Row[sb]];
            for (int ch = 0; ch < nch; ch++)
            {
                // Above the bound both channels share the first channel's allocation.
                int a = sb < bound || ch == 0 ? bits.Read(table.Nbal[sb]) : -2;
                cls[ch * 32 + sb] = a == -2 ? cls[sb] : row[a];
            }
        }

        Span<int> scfsi = stackalloc int[2 * 32];
        for (int sb = 0; sb < sblimit; sb++)
            for (int ch = 0; ch < nch; ch++)
                if (cls[ch * 32 + sb] >= 0) scfsi[ch * 32 + sb] = bits.Read(2);

        Span<double> scale = stackalloc double[2 * 32 * 3];
        for (int sb = 0; sb < sblimit; sb++)
            for (int ch = 0; ch < nch; ch++)
            {
                if (cls[ch * 32 + sb] < 0) continue;
                int i0, i1, i2;
                // The selection information says which of the three parts carry their own factor.
                switch (scfsi[ch * 32 + sb])
                {
                    case 0: i0 = bits.Read(6); i1 = bits.Read(6); i2 = bits.Read(6); break;
                    case 1: i0 = i1 = bits.Read(6); i2 = bits.Read(6); break;
                    case 2: i0 = i1 = i2 = bits.Read(6); break;
                    default: i0 = bits.Read(6); i1 = i2 = bits.Read(6); break;
                }
                int s = (ch * 32 + sb) * 3;
                scale[s] = ScaleFactors[i0]; scale[s + 1] = ScaleFactors[i1]; scale[s + 2] = ScaleFactors[i2];
            }

        // Twelve granules of three time slots; the granule's part (0..2) picks the scale factor.
        Span<int> codes = stackalloc int[3];
        for (int gr = 0; gr < 12; gr++)
        {
            for (int sb = 0; sb < 32; sb++)
            {
                for (int ch = 0; ch < nch; ch++)
                {
                    int c = sb < sblimit ? cls[ch * 32 + sb] : -1;
                    if (c < 0)
                    {
                        for (int t = 0; t < 3; t++) sub[ch * UEMpegStream.FrameSamples + (gr * 3 + t) * 32 + sb] = 0;
                        continue;
                    }
                    // Above the bound the second channel reuses the first channel's codes.
                    if (sb < bound || ch == 0)
                    {
                        if (Grouped(c))
                        {
                            int v = bits.Read(CodeBits[c]), l = Levels[c];
                            codes[0] = v % l; v /= l;
                            codes[1] = v % l; v /= l;
                            codes[2] = v % l;
                            if (v / l != 0) throw new InvalidDataException($"{at}: grouped code out of range");
                        }
                        else
                            for (int t = 0; t < 3; t++) codes[t] = bits.Read(CodeBits[c]);
                    }
                    int levels = Levels[c];
                    double sf = scale[(ch * 32 + sb) * 3 + gr / 4];
                    for (int t = 0; t < 3; t++)
                    {
                        // Requantization: (2c - (L - 1)) / L, then the scale factor.
                        double x = (2.0 * codes[t] - (levels - 1)) / levels * sf;
                        double q = Math.Round(x * 32768.0);
                        sub[ch * UEMpegStream.FrameSamples + (gr * 3 + t) * 32 + sb] =
                            (short)(q > short.MaxValue ? short.MaxValue : q < short.MinValue ? short.MinValue : q);
                    }
                }
            }
        }

        Span<double> slot = stackalloc double[32];
        for (int ch = 0; ch < nch; ch++)
            for (int t = 0; t < 36; t++)
            {
                for (int sb = 0; sb < 32; sb++) slot[sb] = sub[ch * UEMpegStream.FrameSamples + t * 32 + sb] / 32768.0;
                synth.Synthesize(ch, slot, buf, t * 32 * nch + ch, nch);
            }
    }
}
