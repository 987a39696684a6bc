using System;
using System.IO;

namespace ZALMERA.UEScript;

/// <summary>
/// <c>UMP2SoundStream</c> — the looping audio in the packages. The start of the decoded
/// data is skipped by <see cref="SkipBytes"/>, depending on the layer.
/// </summary>
public sealed class UEMp2SoundStream : ISoundStream, IMusicStream
{
    /// <summary>Sample rate in Hz.</summary>
    public int SampleRate => _dec.SampleRate;

    /// <summary>1 or 2.</summary>
    public int Channels => _dec.Channels;

    /// <summary>The decoded samples are 16-bit.</summary>
    public int SampleBytes => 2;

    /// <summary>Interleaved samples in one lap of the loop.</summary>
    public long LoopSamples => _loop;

    /// <summary>
    /// Bytes of decoded output skipped before the loop starts: 962 for layer II,
    /// 1090 for layer I, 0 otherwise.
    /// </summary>
    public static int SkipBytes(int layer) => layer switch { 2 => 962, 1 => 1090, _ => 0 };

    /// <param name="data">the package part</param>
    /// <param name="endBytes">the end of the loop in bytes of decoded output</param>
    /// <param name="what">a message about a wrong file</param>
    public UEMp2SoundStream(byte[] data, int endBytes, string what)
    {
        _dec = new UEMpegStream(data, what);

        // Layer bits of the first frame's header, inverted: 3 gives layer I, 2 gives II, 1 gives
        // III. The constructor above guarantees at least one four-byte header.
        var layer = 4 - ((data[1] >> 1) & 3);
        var skipBytes = SkipBytes(layer);
        // Bytes to 16-bit interleaved samples: 962 bytes give 481 samples.
        _skip = skipBytes / 2;

        if (endBytes < 0) throw new InvalidDataException($"{what}: iEndPosn {endBytes} < 0");
        // Interleaved samples available after the skip. For example, 10 stereo frames give 10 ×
        // 1152 × 2 − 481 = 22559.
        var frames = _dec.Frames * _dec.Channels - _skip;
        if (endBytes == 0) throw new NotSupportedException(what + ": iEndPosn == 0 — the \"to the end of decoder data\" loop is not ported (STOP)");
        // The end is clamped to the decoded data; it may be an odd number of bytes.
        var endSamples = Math.Min((long)endBytes, 2 * frames);
        _endsEarly = endBytes > 2 * frames;
        _oddEnd = (endSamples & 1) != 0;
        // An odd byte count drops the half sample: 5 bytes give a lap of 2 samples.
        _loop = endSamples / 2;
        _scratch = new short[_skip];
        Skip();
    }

    private void Skip()
    {
        // _pos counts from the loop start, so it is reset only after the lead-in has been
        // consumed.
        if (_dec.Read(_scratch, 0, _skip) != _skip) throw new InvalidOperationException("mp2: skip past the end of data");
        _pos = 0;
    }

    /// <summary>Back to the beginning of the loop — <c>UMP2SoundStream::Restart</c>.</summary>
    public void Restart()
    {
        // A restart is refused when the lap ran short of data or stopped mid-sample.
        if (_endsEarly || _oddEnd)
            throw new NotSupportedException("mp2 loop restart after " + (_endsEarly ? "an early end of stream" : "an odd-byte lap") + " — not ported (STOP)");
        _dec.Rewind();
        Skip();
    }

    /// <summary>
    /// <c>Decode</c> of the source: the next of the interleaved samples of the loop lap,
    /// 0 at the end of the lap.
    /// </summary>
    public int Read(short[] dst, int offset, int count)
    {
        // Caps the read at the lap end, so further calls return 0.
        var left = (int)Math.Min(count, _loop - _pos);
        if (left <= 0) return 0;
        var got = _dec.Read(dst, offset, left);
        _pos += got;
        return got;
    }

    /// <summary>
    /// What one mp2 package part plays as: one lap, without its last sample for stereo with
    /// an odd count. A looping part reads a second lap; if the played start equals the loop,
    /// only the loop is returned, otherwise the start followed by the loop.
    /// </summary>
    public static UEPcm ShippedPcm(byte[] data, int endBytes, bool looping, string what)
    {
        var sound = new UEMp2SoundStream(data, endBytes, what);
        var first = sound.Circle(what);
        var ch = sound.Channels;
        // An odd stereo lap ends on a left sample with no right partner. Two laps joined make an
        // even count again.
        var complete = ch == 2 && (first.Length & 1) != 0;

        var pcm = new UEPcm { SampleRate = sound.SampleRate, Channels = ch };
        if (!looping)
        {
            pcm.Samples = complete ? first[..^1] : first;
            return pcm;
        }

        sound.Restart();
        var second = sound.Circle(what);
        var played = complete ? Join(first, second) : first;
        var alone = complete ? Join(second, second) : second;
        // If the first lap already equals the loop lap, no intro is kept.
        if (played.AsSpan().SequenceEqual(alone))
        {
            pcm.Samples = alone;
            return pcm;
        }
        pcm.Samples = Join(played, alone);
        // LoopStart counts frames per channel: 2000 interleaved stereo samples give 1000.
        pcm.LoopStart = played.Length / ch;
        return pcm;

        static short[] Join(short[] a, short[] b)
        {
            var r = new short[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }
    }

    private readonly UEMpegStream _dec;
    private readonly int _skip;
    private readonly long _loop;
    private readonly short[] _scratch;
    private long _pos;
    private readonly bool _endsEarly, _oddEnd;

    /// <summary>A whole lap of the loop from the beginning.</summary>
    private short[] Circle(string what)
    {
        var buf = new short[_loop];
        var at = 0;
        while (at < buf.Length)
        {
            var got = Read(buf, at, buf.Length - at);
            if (got == 0) break;
            at += got;
        }
        if (at != buf.Length) throw new InvalidOperationException($"{what}: mp2 loop not read completely ({at}/{buf.Length})");
        return buf;
    }
}
