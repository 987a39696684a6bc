using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine.Audio;

/// <summary>One playing music track: a 2049-frame window the streaming source
/// fills, read by the mix kernel with the voice's gains. Music has no pan — a
/// stereo file's channels get fixed left and right gains.</summary>
public sealed class MusicVoice
{
    /// <summary>The window's size in frames, without its one-frame look-ahead.</summary>
    const int Chunk = 2048;

    /// <summary>The centre pan of a mono track.</summary>
    public const int MonoPan = 0x4000;

    public readonly IMusicStream Stream;
    public readonly bool Loop;
    public bool Playing;
    public bool Evicted;
    public bool Voiced;

    // The gains: channel 0 (L/R) and channel 1 (L/R).
    int _gL0, _gR0, _gL1, _gR1;

    readonly short[] _buf;            // the window, interleaved
    readonly int _ch;                 // the file's channel count, 1 or 2
    readonly int _step;               // the 16.16 resampling step
    int _frames;                      // decoded frames in the window
    int _pos;                         // the read cursor
    int _frac;                        // its 16-bit fraction
    /// <summary>The 48.16 ring position: past <see cref="RingTarget16"/> the
    /// cursor skips one frame.</summary>
    long _ring16;
    /// <summary>
    /// 0x3FFF0000 is 16383 frames in 16.16, the same count as Voice.Target.
    /// </summary>
    const long RingTarget16 = 0x3FFF0000L;
    bool _eof;                        // the source is drained
    int _lead;                        // silence frames still to put ahead
    short[] _held;                    // frames carried over by LeadIn, replayed after the lead
    int _heldPos;

    /// <summary>The voice volume last applied.</summary>
    public int VoiceVolume { get; private set; }

    public int GainL0 => _gL0;
    public int GainR0 => _gR0;
    public int GainL1 => _gL1;
    public int GainR1 => _gR1;

    /// <summary>Puts <paramref name="frames"/> frames of silence ahead of the frames
    /// still unread in the window, which are replayed after it.</summary>
    public void LeadIn(int frames)
    {
        if (frames <= 0 || !Playing) return;
        // The unread frames are copied out because the window is rebuilt from frame 0.
        int held = Math.Max(0, _frames - _pos);
        _held = new short[held * _ch];
        Array.Copy(_buf, _pos * _ch, _held, 0, held * _ch);
        _heldPos = 0;
        _lead = frames;
        _pos = 0;
        // Cleared so the lead and held frames are written even when the source had drained; Refill
        // sets it again on the next empty read.
        _eof = false;             // the window is empty
        _ring16 = 0;
        Refill(0);
    }

    // The segments of the last plan: output offset, start frame, fraction, count.
    readonly List<(int Off, int Start, int Frac, int N)> _plan = new();

    public MusicVoice(IMusicStream stream, bool loop, int voiceVolume,
                      int masterLevel, int outputRate)
    {
        Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        if (stream.SampleRate <= 0 || stream.Channels is not (1 or 2))
            throw new ArgumentException(
                $"music {stream.SampleRate} Hz × {stream.Channels} channels — the mixer does not play this");
        _ch = stream.Channels;
        _step = GalaxyMixKernel.Step(stream.SampleRate, outputRate);
        _buf = new short[(Chunk + 1) * _ch];    // the kernel's own look-ahead margin
        Loop = loop;
        Playing = true;
        Apply(voiceVolume, masterLevel);
        Refill(0);
        // A source that yields nothing, even after a looping restart, leaves the voice stopped
        // from the start.
        if (_frames == 0) Playing = false;
    }

    /// <summary>Stores the voice volume and recomputes the gains.</summary>
    public void Apply(int voiceVolume, int masterLevel)
    {
        VoiceVolume = voiceVolume;
        if (_ch == 2)
        {
            // Stereo: channel 0 hard left, channel 1 hard right.
            GalaxyMixGain.Gains(voiceVolume, 0, masterLevel, out _gL0, out _gR0);
            // Pan 0 is hard left and Full, 32767, hard right; MonoPan, 0x4000, is the centre.
            GalaxyMixGain.Gains(voiceVolume, GalaxyMixGain.Full, masterLevel, out _gL1, out _gR1);
        }
        else
        {
            // Mono: centred, channel 1 silent.
            GalaxyMixGain.Gains(voiceVolume, MonoPan, masterLevel, out _gL0, out _gR0);
            _gL1 = 0;
            _gR1 = 0;
        }
    }

    /// <summary>Fills the window behind the first <paramref name="keep"/> frames:
    /// lead silence first, then held frames, then the source, restarting a
    /// looping source at its end.</summary>
    void Refill(int keep)
    {
        // Frames before keep stay as they are; everything after them is overwritten.
        _frames = keep;
        while (_frames < Chunk + 1 && !_eof)
        {
            int want = Chunk + 1 - _frames;
            if (_lead > 0)
            {
                int n = Math.Min(_lead, want);
                Array.Clear(_buf, _frames * _ch, n * _ch);
                _frames += n;
                _lead -= n;
                continue;
            }
            if (_held != null)
            {
                int avail = _held.Length / _ch - _heldPos;
                int n = Math.Min(avail, want);
                Array.Copy(_held, _heldPos * _ch, _buf, _frames * _ch, n * _ch);
                _frames += n;
                _heldPos += n;
                if (_heldPos * _ch >= _held.Length) _held = null;
                continue;
            }
            // Read counts samples, so the window offsets are frames × channels.
            int got = Stream.Read(_buf, _frames * _ch, (Chunk + 1 - _frames) * _ch) / _ch;
            if (got > 0)
                _frames += got;
            else if (Loop)
            {
                // One restart per empty read. A restarted source that still reads nothing ends the
                // stream, so an empty looping file cannot spin.
                Stream.Restart();
                got = Stream.Read(_buf, _frames * _ch, (Chunk + 1 - _frames) * _ch) / _ch;
                if (got == 0) _eof = true;
                else _frames += got;
            }
            else _eof = true;            // keep what was read
        }
    }

    /// <summary>Plans and mixes both channels into the output.</summary>
    public void MixInto(float[] dry, float[] send, int off, int n)
    {
        Plan(off, n);
        MixPlanned(dry, send, 0);
        MixPlanned(dry, send, 1);
    }

    /// <summary>Plans the next <paramref name="n"/> output frames: refills the
    /// window if the kernel would read past it, then splits the frames into
    /// segments at the source's end and at the ring target, advancing the
    /// cursor.</summary>
    public void Plan(int off, int n)
    {
        _plan.Clear();
        if (!Playing) return;
        // The furthest frame the kernel reads for n output frames, plus a margin of 3. Cursor 100,
        // fraction 0, step 0x10000, n 256: 100 + 255 + 3 = 358.
        int reach = _pos + (int)((_frac & 0xFFFE) + (long)(_step & ~1) * (n - 1) >> 16) + 3;
        if (reach > _frames && !_eof)
        {
            // keep the unread frames; shift, no reallocation
            int keep = Math.Max(0, _frames - _pos);
            int shift = _frames - keep;
            if (keep > 0)
            {
                Array.Copy(_buf, shift * _ch, _buf, 0, keep * _ch);
            }
            _pos -= shift;
            Refill(keep);
            reach -= shift;
            // Still short after a full refill means n is too large for the 2049-frame window. At
            // step 0x10000 with the cursor at 0, n above 2047 cannot fit.
            if (reach > _frames && !_eof)
                throw new InvalidOperationException(
                    $"music: the kernel call reads {reach} frames, buffer {_frames}");
        }
        while (n > 0 && Playing)
        {
            int seg = n;
            // Only a drained source cuts segments at the window's end.
            if (_eof)
            {
                seg = Math.Min(n, GalaxyMixKernel.FramesToEnd(_frames, _pos, _frac, _step));
                if (seg <= 0) { Playing = false; return; }
            }
            // Frames until the ring target, plus one so the segment crosses it. ring16 0x3FFE0000
            // at step 0x10000 gives 2; afterwards ring16 is 0x10000 and the cursor skips one
            // frame.
            int target = (int)((RingTarget16 - _ring16) / _step + 1);
            if (target < seg) seg = target;
            // Each start refers to the current window, so MixPlanned must run before the next Plan
            // shifts it.
            _plan.Add((off, _pos, _frac, seg));
            GalaxyMixKernel.Advance(ref _pos, ref _frac, _step, seg);
            _ring16 += (long)_step * seg;
            if (_ring16 >= RingTarget16)
            {
                // Past the ring target the cursor skips one frame.
                _pos++;
                _ring16 -= RingTarget16;
            }
            n -= seg; off += seg;
            if (_eof && _pos >= _frames)
            {
                Playing = false;
                break;
            }
        }
    }

    /// <summary>Mixes channel <paramref name="c"/> of the planned segments with
    /// that channel's gains; a mono track has no channel 1.</summary>
    public void MixPlanned(float[] dry, float[] send, int c)
    {
        if (c >= _ch) return;
        int gl = c == 0 ? _gL0 : _gL1;
        int gr = c == 0 ? _gR0 : _gR1;
        foreach (var k in _plan)
            GalaxyMixKernel.Mix(dry, send, k.Off, _buf, _ch, c,
                _frames, k.Start, k.Frac, _step, k.N,
                gl, gr, GalaxyMixKernel.Send(gl), GalaxyMixKernel.Send(gr));
    }
}
