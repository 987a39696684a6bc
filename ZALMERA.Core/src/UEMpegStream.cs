/*
 * Indexes the whole frames of an MPEG audio buffer up front, then decodes them lazily, one frame
 * at a time, into an interleaved 16-bit buffer that Read drains across calls. The first frame
 * fixes the rate and channels, and any later frame that differs is rejected. Rewind only resets
 * the frame cursor and buffer position; the synth and subband arrays passed to every DecodeFrame
 * call are not reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static ZALMERA.UEScript.UEMpegAudio;

namespace ZALMERA.UEScript;

/// <summary>Reading access of a decoded stream — <c>USoundStream</c>.</summary>
public sealed class UEMpegStream
{
    /// <summary>Samples of one channel in one frame.</summary>
    public const int FrameSamples = 1152;

    /// <summary>Sample rate in Hz.</summary>
    public int SampleRate { get; }

    /// <summary>1 or 2.</summary>
    public int Channels { get; }

    /// <summary>Samples of one channel in all whole frames.</summary>
    public long Frames => (long)_offsets.Length * FrameSamples;

    private readonly byte[] _data;
    private readonly string _what;
    private readonly int[] _offsets;

    public UEMpegStream(byte[] data, string what)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _what = what;

        var offsets = new List<int>();
        var pos = 0;
        // Each header is read big-endian from the four bytes at pos; data shorter than four bytes
        // yields no frames and fails below.
        while (pos + 4 <= data.Length)
        {
            var hp = ParseHeader(
                ((uint)data[pos] << 24) | ((uint)data[pos + 1] << 16) | ((uint)data[pos + 2] << 8) | data[pos + 3],
                offsets.Count,
                pos,
                what);
            if (offsets.Count == 0)
            {
                SampleRate = hp.Rate;
                Channels = hp.Channels;
            }
            else if (hp.Rate != SampleRate || hp.Channels != Channels)
            {
                throw new InvalidDataException($"{what}: frame {offsets.Count} changes format ({hp.Rate} Hz × {hp.Channels} versus {SampleRate} × {Channels})");
            }

            // The format check runs before this test, so even a truncated last frame must match
            // the first frame's format.
            if (pos + hp.Bytes > data.Length) break;    // the last, truncated frame is left out
            offsets.Add(pos);
            pos += hp.Bytes;
        }

        if (offsets.Count == 0) throw new InvalidDataException(what + ": mp2 without a single whole frame");
        _offsets = offsets.ToArray();
        // One decoded frame of interleaved samples: 2304 shorts for stereo, 1152 for mono.
        _buf = new short[FrameSamples * Channels];
    }

    /// <summary>Back to the beginning — <c>USoundStream::Restart</c>.</summary>
    public void Rewind()
    {
        _next = 0;
        _bufPos = _bufLen = 0;
    }

    /// <summary>Reads a block, interleaved — 0 means the end.</summary>
    public int Read(short[] dst, int offset, int count)
    {
        var got = 0;
        while (got < count)
        {
            if (_bufPos >= _bufLen)
            {
                // Running out of frames ends the read short, and a call made after the end returns
                // 0.
                if (_next >= _offsets.Length) break;
                DecodeFrame(_data, _offsets[_next], _next, _synth, _sub, _buf, _what);
                ++_next;
                _bufPos = 0;
                _bufLen = _buf.Length;
            }
            // A request may span frames: with 2304 buffered, 2000 consumed and count 1000, 304 are
            // copied now and the rest after the next frame is decoded.
            var n = Math.Min(count - got, _bufLen - _bufPos);
            Array.Copy(_buf, _bufPos, dst, offset + got, n);
            _bufPos += n;
            got += n;
        }
        return got;
    }

    private readonly short[] _buf;
    private int _bufPos, _bufLen, _next;
    private readonly EngineSynth _synth = new();
    private readonly short[] _sub = new short[2 * FrameSamples];
}
