using System;
using ZALMERA.UEScript;

namespace HPEngine.Audio;

/// <summary>The output stage: the voices mix into a dry and a reverb-send bus at
/// <see cref="Rate"/>; the zone reverb returns the send into the dry bus, which is then
/// clipped into the device's interleaved stereo floats.</summary>
public sealed class AudioMixer
{
    /// <summary>The rate when the configuration names none.</summary>
    public const int DefaultRate = 44100;

    /// <summary>Output frames per second.</summary>
    public readonly int Rate;

    /// <summary>The reverb of the zone the listener is in.</summary>
    public readonly ZoneReverb Reverb;

    float[] _dry = Array.Empty<float>(), _send = Array.Empty<float>();

    public AudioMixer(int rate)
    {
        if (rate <= 0) throw new ArgumentOutOfRangeException(nameof(rate), $"output rate {rate} Hz");
        Rate = rate;
        Reverb = new ZoneReverb(rate);
    }

    /// <summary>The audio device's OutputRate ("22050Hz") from the system configuration;
    /// <see cref="DefaultRate"/> without a configuration or a readable rate.</summary>
    public static int ConfiguredRate(UEConfig cfg)
    {
        if (cfg == null) return DefaultRate;
        string r = cfg.Get(UEConfig.ScopeSystem, cfg.ResolveSection(UEConfig.ScopeSystem, UEConfig.AudioDeviceRef), "OutputRate")?.Trim();
        if (r != null && r.EndsWith("Hz", StringComparison.OrdinalIgnoreCase)) r = r.Substring(0, r.Length - 2);
        return int.TryParse(r, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int hz) && hz > 0 ? hz : DefaultRate;
    }

    /// <summary>The dry bus of the block being mixed, interleaved stereo.</summary>
    internal float[] Dry => _dry;

    /// <summary>The reverb-send bus of the block being mixed.</summary>
    internal float[] Send => _send;

    /// <summary>Clears both buses for a block of <paramref name="frames"/> frames.</summary>
    internal void Begin(int frames)
    {
        if (_dry.Length < frames * 2)
        {
            _dry = new float[frames * 2];
            _send = new float[frames * 2];
        }
        else
        {
            Array.Clear(_dry, 0, frames * 2);
            Array.Clear(_send, 0, frames * 2);
        }
    }

    /// <summary>Adds the reverb's return and writes the block, clipped to ±1, into
    /// <paramref name="interleaved"/> from frame <paramref name="at"/>.</summary>
    internal void End(float[] interleaved, int at, int frames)
    {
        if (Reverb.Active) Reverb.Process(_send, _dry, frames);
        for (int i = 0; i < frames * 2; i++)
            interleaved[at * 2 + i] = Math.Clamp(_dry[i], -1f, 1f);
    }
}

/// <summary>The zone reverb: six taps on a delay line fed by the send bus, each with its
/// delay and gain, low-passed at the zone's cutoff and returned at its master gain.</summary>
public sealed class ZoneReverb
{
    /// <summary>The longest tap delay a zone can set, in seconds.</summary>
    const float MaxDelay = 0.34f;

    readonly int _rate;
    readonly float[] _line;           // interleaved stereo, a ring
    int _w;                           // the ring's write frame
    readonly int[] _taps = new int[6];
    readonly float[] _gains = new float[6];
    float _master, _alpha;
    float _lpL, _lpR;                 // the low-pass state per side

    /// <summary>True while the listener's zone is a reverb zone.</summary>
    public bool Active { get; private set; }

    public ZoneReverb(int rate)
    {
        _rate = rate;
        _line = new float[((int)(MaxDelay * rate) + 2) * 2];
    }

    /// <summary>Takes the zone's reverb words; an invalid state switches the reverb off.
    /// Switching on starts from a silent line.</summary>
    public void Set(in ReverbState r)
    {
        if (!r.Valid)
        {
            Active = false;
            return;
        }
        if (!Active)
        {
            Array.Clear(_line);
            _lpL = _lpR = 0;
        }
        int frames = _line.Length / 2;
        for (int i = 0; i < 6; i++)
        {
            _taps[i] = Math.Clamp((int)(r.Delay(i) * _rate), 1, frames - 1);
            _gains[i] = r.Gain(i);
        }
        _master = r.MasterGain;
        // A one-pole low-pass; a cutoff of 0 or at the Nyquist rate and above leaves the return
        // unfiltered.
        _alpha = r.CutoffHz <= 0 || r.CutoffHz * 2 >= _rate ? 1f
            : 1f - MathF.Exp(-2f * MathF.PI * r.CutoffHz / _rate);
        Active = true;
    }

    /// <summary>Feeds <paramref name="send"/> into the line and adds the taps' return into
    /// <paramref name="dry"/>.</summary>
    internal void Process(float[] send, float[] dry, int frames)
    {
        int len = _line.Length / 2;
        for (int i = 0; i < frames; i++)
        {
            _line[_w * 2] = send[i * 2];
            _line[_w * 2 + 1] = send[i * 2 + 1];
            float l = 0, r = 0;
            for (int t = 0; t < 6; t++)
            {
                int at = _w - _taps[t];
                if (at < 0) at += len;
                l += _line[at * 2] * _gains[t];
                r += _line[at * 2 + 1] * _gains[t];
            }
            _lpL += _alpha * (l - _lpL);
            _lpR += _alpha * (r - _lpR);
            dry[i * 2] += _lpL * _master;
            dry[i * 2 + 1] += _lpR * _master;
            if (++_w == len) _w = 0;
        }
    }
}
