/*
 * Decodes a WAV payload into signed 16-bit samples. Decode checks the RIFF/WAVE header, then walks
 * the chunks to collect the fmt fields and the data range. It copies 16-bit data directly or
 * widens 8-bit data, trimming to whole frames, and returns the result as a UEPcm.
 */
using System;
using System.IO;

namespace ZALMERA.UEScript;

/// <summary>Decoded PCM samples with their rate, channel count and loop start.</summary>
public sealed class UEPcm
{
    /// <summary>
    /// SampleBytes holds the source sample width, so it is 1 for 8-bit input even though Samples
    /// always holds 16-bit values.
    /// </summary>
    public int SampleRate, Channels, SampleBytes = 2;
    public short[] Samples;
    public int LoopStart;

    /// <summary>
    /// With no channels there are no frames, which avoids a divide by zero.
    /// </summary>
    public int Frames => Channels == 0 ? 0 : Samples.Length / Channels;
}

public static class UESoundPcm
{
    /// <summary>
    /// PCM WAV — a 12-byte RIFF header, then the fmt and data chunks in either order: 16-bit as-is,
    /// 8-bit stepped up, anything else rejected.
    /// </summary>
    public static UEPcm Decode(byte[] payload, string format, string what)
    {
        if (!string.Equals(format, "WAV", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"{what}: sound format {format}");
        if (payload.Length < 12 || payload[0] != 'R' || payload[1] != 'I' || payload[2] != 'F' || payload[3] != 'F'
            || payload[8] != 'W' || payload[9] != 'A' || payload[10] != 'V' || payload[11] != 'E')
            throw new InvalidDataException($"{what}: WAV without a RIFF/WAVE header");

        int channels = 0, rate = 0, format_ = 0, dataOffset = -1, dataSize = 0;
        for (int pos = 12; pos + 8 <= payload.Length;)
        {
            // Chunk sizes are read with BitConverter, so in host byte order. The check below
            // rejects a negative size or one running past the payload.
            int size = BitConverter.ToInt32(payload, pos + 4);
            if (size < 0 || pos + 8 + size > payload.Length)
                throw new InvalidDataException($"{what}: truncated WAV chunk");
            // A later fmt or data chunk overwrites what an earlier one set.
            if (payload[pos] == 'f' && payload[pos + 1] == 'm' && payload[pos + 2] == 't' && payload[pos + 3] == ' ')
            {
                int tag = BitConverter.ToUInt16(payload, pos + 8);
                if (tag != 1) throw new NotSupportedException($"{what}: WAV is not PCM (tag {tag})");
                channels = BitConverter.ToUInt16(payload, pos + 10);
                rate = BitConverter.ToInt32(payload, pos + 12);
                // The value at offset 22 is the fmt chunk's bits-per-sample field.
                format_ = BitConverter.ToUInt16(payload, pos + 22);
            }
            else if (payload[pos] == 'd' && payload[pos + 1] == 'a' && payload[pos + 2] == 't' && payload[pos + 3] == 'a')
            {
                dataOffset = pos + 8;
                dataSize = size;
            }
            // A chunk of odd size is followed by one pad byte, so a size of 5 moves the next chunk
            // 14 bytes on.
            pos += 8 + size + (size & 1);
        }
        if (dataOffset < 0 || channels <= 0 || rate <= 0)
            throw new InvalidDataException($"{what}: WAV without fmt/data");

        short[] pcm;
        if (format_ == 16)
        {
            // The sample count is rounded down to whole frames: 10 data bytes in stereo give 5
            // samples, then 4.
            pcm = new short[dataSize / 2 / channels * channels];
            Buffer.BlockCopy(payload, dataOffset, pcm, 0, pcm.Length * 2);
        }
        else if (format_ == 8)
        {
            pcm = new short[dataSize / channels * channels];
            for (int i = 0; i < pcm.Length; i++)
                pcm[i] = (short)((payload[dataOffset + i] - 128) << 8);
        }
        else
        {
            throw new NotSupportedException($"{what}: WAV {format_} bits");
        }
        return new UEPcm { SampleRate = rate, Channels = channels, Samples = pcm, SampleBytes = format_ / 8 };
    }
}
