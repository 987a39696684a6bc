using System;
using System.Collections.Generic;
using ZALMERA.UEScript;
using HPEngine.Audio;

namespace HPEngine;

// --- GameAudio ----------------------------------------------------
// The shell side of the audio path. The render loop produces the
// frame's audio meaning every tick and then hands it to the device;
// the device never changes what the world does, and dropping its
// buffers is harmless.

/// <summary>
/// Game-side glue for <see cref="AudioSystem"/>: binds the engine's
/// per-map sound catalog and the world's view of the play, registers
/// the per-tick presentation callback, and owns the device buffers.
/// Command-line probes drive it too: build with open = false and
/// read the per-tick meaning without a device.
/// </summary>
internal sealed class GameAudio : IDisposable
{
    public readonly AudioSystem System;
    private readonly AudioOutput _out;
    private readonly UEGameEngine _host;
    private CoreAudioWorld _world;
    private UELevelRuntime _rt;
    public bool Open;

    public GameAudio(UEGameEngine host, string root, bool device = true)
    {
        _host = host;
        // Both catalogs point at the root before the sources inside AudioSystem are built.
        UESoundCatalog.Shared.SetSource(root);
        UEMusicCatalog.Shared.SetSource(root);
        System = new AudioSystem(new CoreSoundSource(), new CoreMusicSource(),
            0, AudioMixer.ConfiguredRate(host.Runtime?.Config));
        // Bind before wiring the callback, so the first presented frame already has a world to
        // read.
        Bind();
        // The per-tick presentation callback is how every tick's
        // sounds and reported no-draws reach the ring. The audio
        // context follows the world: it is rebound whenever the
        // engine's runtime has changed.
        host.Runtime.PresentAudioFrameNow = f =>
        {
            // The engine may swap its runtime between ticks; a stale world would play against the
            // old level.
            if (!ReferenceEquals(_rt, _host.Runtime)) Bind();
            System.Update(f, _world);
        };
        host.Runtime.PresentAudioNoDrawNow = System.NoteNoDrawTick;
        _out = new AudioOutput(System);
        // Probes stop here: Open stays false, so Dispose leaves the output alone.
        if (!device) return;
        Open = _out.Open(out var why);
        // A device that fails to open is only reported; the per-tick meaning is still produced.
        if (!Open) Console.Error.WriteLine($"sound: {why}");
    }

    private void Bind()
    {
        _rt = _host.Runtime;
        _world = new CoreAudioWorld(_rt);
    }

    /// <summary>Each frame: bind on level change (the only place
    /// playbacks are invalidated) and surface a device fault.</summary>
    public void Update(bool worldChanged)
    {
        if (worldChanged || !ReferenceEquals(_rt, _host.Runtime)) Bind();
        // Rethrows on this thread a fault the device side recorded.
        _out.ThrowIfFaulted();
    }

    /// <summary>Resume catch-up and post-frame dispatch against the
    /// committed tick (stop-then-start channel records).</summary>
    public void ApplyChannels(IReadOnlyList<UEGalaxyAudio.Playback> channels, int resumeSerial)
    {
        // Channel records refer to the current runtime, so rebind before dispatching them.
        if (!ReferenceEquals(_rt, _host.Runtime)) Bind();
        System.ApplyChannels(channels, resumeSerial, _world);
    }

    /// <summary>An unfocused window keeps its last meaning but stops
    /// consuming it (counting misses/commits) so presentation resumes
    /// at the next committed tick.</summary>
    public void Focus(bool present)
    {
        _host.Runtime?.FrameProducer?.Audio.SetViewport(present);
        System.SetPaused(!present);
    }

    public void Dispose()
    {
        if (Open) _out.Dispose();
    }

    /// <summary>Headless probe: tick the world <paramref name="ticks"/>
    /// frames the way the shell would, pulling the mix each tick --
    /// the same path the device callback uses, Gate-locked against
    /// the ApplyChannels dispatch -- and report what the presentation
    /// model did and how loud the mix measured.</summary>
    public static int Probe(UEGameEngine host, string root, int ticks)
    {
        using GameAudio a = new(host, root, device: false);
        // Frames per 60 Hz tick, truncated: 48000 Hz gives 800 frames, 44100 Hz gives 735.
        int frames = (int)(a.System.Mixer.Rate * (1 / 60f));
        // Two floats per frame, left and right interleaved.
        float[] interleaved = new float[frames * 2];
        double sumsq = 0;
        long samples = 0;
        float peak = 0;
        int maxBusy = 0, ticksWithSound = 0;
        for (int t = 0; t < ticks; t++)
        {
            host.Tick(1, 1 / 60f);
            a.Update(false);
            // Gate is held as the device callback holds it, so Fill never overlaps ApplyChannels.
            lock (a.System.Gate) a.System.Fill(interleaved, frames);
            double fs = 0;
            foreach (float s in interleaved) { fs += s * s; peak = Math.Max(peak, Math.Abs(s)); }
            sumsq += fs;
            samples += interleaved.Length;
            // A mean square above 1e-6, which is an RMS above 0.001, counts the tick as audible.
            if (fs / interleaved.Length > 1e-6) ticksWithSound++;
            maxBusy = Math.Max(maxBusy, a.System.Channels.BusyCount());
        }
        var fa = host.Runtime.FrameProducer.Audio;
        // The floor of one sample keeps a zero-tick run from dividing by zero.
        Console.WriteLine($"audio: ticks {ticks}, RMS {Math.Sqrt(sumsq / Math.Max(1L, samples)):F4}, peak {peak:F3}, " +
            $"ticks with sound {ticksWithSound}, channels max {maxBusy}");
        Console.WriteLine($"  commands: play {fa.PlayedCommands}, stop {fa.StoppedCommands}, no clip {fa.UnresolvedClips}, " +
            $"ambient start/upd/stop {fa.AmbientStarted}/{fa.AmbientUpdated}/{fa.AmbientStopped}, unknown {fa.UnknownKinds}/{fa.UnknownSoundParams}");
        Console.WriteLine($"  channels: refused {fa.Rejected}, evicted {fa.Evicted}, no listener {fa.NoListenerRejected}; " +
            $"voices started {a.System.Channels.Created}, tails {a.System.Channels.TailsStarted}, unresolved {a.System.Channels.Unresolved}");
        Console.WriteLine($"  music: requests {fa.RequestsConsumed}, songs {fa.ResolvedSongRequests}, now '{fa.CurrentSongPath}', playing {fa.ActiveSong?.Playing ?? false}");
        Console.WriteLine($"  frames missed by sound {a.System.FramesMissed}");
        // Reverb: the presented frame's resolved state and the mixer's.
        var r = host.Runtime.PresentedFrame?.Reverb ?? default;
        Console.WriteLine($"  reverb: changes {a.System.ReverbChanges}, now {(a.System.Mixer.Reverb.Active ? "on" : "off")}, " +
            $"frame Valid {r.Valid} MasterGain {r.MasterGain} Cutoff {r.CutoffHz}");
        return 0;
    }
}
