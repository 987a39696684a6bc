using System;
using ZALMERA.UEScript;

namespace HPEngine.Audio;

/// <summary>One playing sound on its own track. A voice is its source, a ring
/// with one read head per channel, and the rendition's gains.
/// <see cref="Pcm"/> gives the sound's data, <see cref="Pos"/> the playback
/// cursor.</summary>
public sealed class Voice
{
    /// <summary>2^15 bytes of ring. The read heads wrap at its last sample.</summary>
    public const int RingBytes = 0x8000;

    private readonly ISoundStream _src;
    public readonly bool Loop;
    public bool Playing;
    public int Frequency;
    public int GainL, GainR;
    public int Frequency1, GainL1, GainR1;
    public bool Held;
    readonly int _ch;                 // the ring's channel count
    readonly int _bps;                // bytes per sample, 1 or 2
    internal readonly short[][] Ring; // one ring per channel

    /// <summary>Where a looping read head wraps at two bytes per sample.</summary>
    public const int Target = RingBytes / 2 - 1;

    private readonly short[] _staging;

    /// <summary>The sound's data, where the source is a PCM stream.</summary>
    public UEPcm Pcm => (_src as PcmSoundStream)?.Pcm;

    /// <summary>The playback cursor of channel 0, in samples.</summary>
    public int Pos { get => _pos[0]; set => _pos[0] = value; }
    /// <summary>The 16-bit phase of channel 0's cursor.</summary>
    public int Frac { get => _frac[0]; set => _frac[0] = value; }

    readonly int[] _pos = new int[2],
                   _frac = new int[2];
    readonly bool[] _active = new bool[2];
    /// <summary>
    /// Both start at Target, the same point where a looping 2-byte channel wraps.
    /// </summary>
    readonly int[] _end = { RingBytes / 2 - 1, RingBytes / 2 - 1 };  // the clamped end of a channel
    readonly bool[] _loops = { true, true };
    /// <summary>
    /// RingBytes here means no message has arrived yet; after the first message the cursor always
    /// stays below RingBytes.
    /// </summary>
    int _w = RingBytes;               // write cursor, in bytes
    /// <summary>
    /// The unread window starts empty at the far end, so the first round of Message reads a whole
    /// staging buffer.
    /// </summary>
    int _sOff = RingBytes;            // the staging window still unread:
    int _sEnd = RingBytes;            // [_sOff.._sEnd) in bytes

    /// <summary>The write cursor set by the first message, in samples; -1 until
    /// then.</summary>
    public int Lead { get; private set; } = -1;

    /// <summary>staging: the caller's scratch, one ring's worth of samples, from
    /// which the ring is filled.</summary>
    public Voice(ISoundStream stream, bool loop, short[] staging)
    {
        _src = stream ?? throw new ArgumentNullException(nameof(stream));
        // The mixer plays mono and stereo only.
        if (stream.SampleRate <= 0 || stream.Channels is not (1 or 2))
            throw new ArgumentException(
                $"PCM {stream.SampleRate} Hz × {stream.Channels} channels — the mixer does not play this");
        int spb = stream.SampleBytes;
        if (spb is not (1 or 2))
            throw new ArgumentException($"{spb} bytes per sample");
        Loop = loop;
        Playing = true;
        _ch = stream.Channels;
        _bps = spb;
        _staging = staging ?? throw new ArgumentNullException(nameof(staging));
        // One ring's worth: 16384 samples at 2 bytes, 32768 at 1.
        if (_staging.Length != RingBytes / _bps)
            throw new ArgumentException("staging buffer of another sample size");
        Ring = new short[_ch][];
        for (int c = 0; c < _ch; c++)
        {
            Ring[c] = new short[RingBytes / _bps + 1];	// one sample of look-ahead margin
            _active[c] = true;
        }
        Frequency = Frequency1 = stream.SampleRate;
    }

    /// <summary>The ring's channel count.</summary>
    public int Channels => _ch;

    /// <summary>True while the voice plays and the channel has not gone inactive.</summary>
    public bool VoiceActive(int c) => Playing && _active[c];

    /// <summary>Clears one channel's active flag.</summary>
    public void StopVoice(int c) => _active[c] = false;

    public void Stop() => Playing = false;

    /// <summary>The wave thread's message. lParam is the request's sample index:
    /// fills the ring from the write cursor up to it — one deinterleaved copy per
    /// channel — refilling the staging from the source as needed; what the
    /// source cannot supply is cleared to silence and clamps the channel's end.</summary>
    public void Message(int lParam)
    {
        int ic = lParam * _bps;
        if (_w == RingBytes)
        {
            // The first message puts the write cursor 2048 bytes past the request. lParam 100 at 2
            // bytes: ic 200, _w 2248, and d2 wraps to 200 − 2248 + 32768 = 30720 bytes to fill.
            _w = (ic + 2048) % RingBytes;
            Lead = _w / _bps;
        }
        int d2 = ic - _w;
        if (d2 < 0) d2 += RingBytes;
        if (d2 >= RingBytes) d2 = RingBytes;

        int sOff = _sOff, sEnd = _sEnd;

        // Two rounds without progress end the loop.
        int hops = 0;
        while (hops < 2 && d2 != 0)
        {
            // Stops at the ring's end; the next round goes on from 0.
            int cnt = Math.Min(d2, RingBytes - _w);
            int avail = sEnd - sOff;
            // In frames: each staged frame holds bps × channels bytes, while each ring takes bps
            // bytes per frame.
            int want = Math.Min(avail / (_bps * _ch), cnt / _bps);
            if (want > 0)
            {
                int at = _w / _bps;          // the destination's position, in samples
                int src = sOff / _bps;       // the staged bytes' position, in samples

                // De-interleave the staged samples into the channel rings.
                for (int i = 0; i < want; i++)
                    for (int ch = 0; ch < _ch; ch++)
                        Ring[ch][at + i] = _staging[src + i * _ch + ch];

                hops = 0;
                _w = (_w + want * _bps) % RingBytes;
                d2 -= want * _bps;
                sOff += want * _bps * _ch;
                continue;
            }
            if (sOff != 0)
            {
                // The unread remainder comes down to offset 0, then the
                // staging is topped up from the source.
                Array.Copy(_staging, sOff / _bps, _staging, 0,
                           avail / _bps);
                // Reads exactly the space the copy freed, sOff bytes; sEnd stays in bytes.
                sEnd = avail + ReadStream(avail / _bps, sOff / _bps) * _bps;
                sOff = 0;
            }
            hops++;
        }
        _sOff = sOff;
        _sEnd = sEnd;
        if (d2 == 0) return;

        // The drained tail: past the staged bytes there is nothing; the rest is
        // cleared, and the channel's end becomes the write cursor.
        int rem = d2;
        for (int c = 0; c < _ch; c++)
        {
            // Only a request below the write cursor, compared without wrap, ends looping and
            // clamps the end. Otherwise the cleared span plays as silence and the channel keeps
            // wrapping.
            if (ic < _w)
            {
                _loops[c] = false;
                _end[c] = _w / _bps;
            }
            // The clear may cross the ring's end: _w 32000 with rem 2000 clears 768 bytes at the
            // end and 1232 from 0.
            int cnt = Math.Min(rem, RingBytes - _w);
            Array.Clear(Ring[c], _w / _bps, cnt / _bps);
            Array.Clear(Ring[c], 0, (rem - cnt) / _bps);
        }
        _w = (rem + _w) % RingBytes;
    }

    /// <summary>Reads the source into staging[at..at+n): a short read restarts
    /// only a looping source. Returns fewer than n only at the source's end.</summary>
    private int ReadStream(int at, int n)
    {
        int got = 0;
        bool restarted = false;
        // A zero read restarts a looping source once. A second zero read right after ends the
        // fill, so an empty source cannot spin.
        while (got < n)
        {
            int g = _src.Read(_staging, at + got, n - got);
            if (g > 0) { got += g; restarted = false; }
            else if (!Loop || restarted) break;
            else { _src.Restart(); restarted = true; }
        }
        return got;
    }

    /// <summary>Mixes channel <paramref name="c"/>'s ring into the output, the read
    /// head wrapping at the ring's last sample while the channel loops and going
    /// inactive at its clamped end otherwise.</summary>
    internal void Mix(float[] dry, float[] send, int off, int n, int c, int step,
        int gl, int gr, int sl, int sr)
    {
        short[] ring = Ring[c];
        while (n > 0 && _active[c])
        {
            int end = _loops[c] ? RingBytes / _bps - 1 : _end[c];
            int seg = GalaxyMixKernel.FramesToEnd(end, _pos[c], _frac[c], step);
            if (seg <= 0)
                throw new InvalidOperationException($"voice: position {_pos[c]} past its target {end}");
            if (seg > n) seg = n;
            GalaxyMixKernel.Mix(dry, send, off, ring, 1, 0, ring.Length,
                _pos[c], _frac[c], step, seg, gl, gr, sl, sr);
            GalaxyMixKernel.Advance(ref _pos[c], ref _frac[c], step, seg);
            // The overshoot carries into the wrapped position so the phase is kept: position 16385
            // at target 16383 resumes at 2.
            int over = _pos[c] - end;
            if (over >= 0)
            {
                if (_loops[c])
                    _pos[c] = over;
                else
                {
                    _active[c] = false;
                    // Only channel 0 ending stops the whole voice.
                    if (c == 0) Playing = false;
                }
            }
            n -= seg; off += seg;
        }
    }
}
