using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine.Audio;

/// <summary>The front end's sound system. Each presented tick's audio meaning — the
/// Galaxy channel table, the frame's call stops, its mix length, the zone reverb and the
/// song — is prepared on the thread that presents it (streams opened, voices built) and
/// queued; the device side takes one meaning per tick's worth of output frames, applies
/// it to the channel pool and mixes. The device never changes what the world does:
/// a dropped meaning only loses sound.</summary>
public sealed class AudioSystem
{
    /// <summary>The logic tick the mix length falls back to when a frame carries none.</summary>
    const float TickSeconds = 1 / 60f;

    /// <summary>Ticks of meaning the queue holds when the constructor names no depth.</summary>
    public const int DefaultQueueTicks = 8;

    /// <summary>The lead a sound voice opens with: its first message puts the write cursor
    /// 2048 bytes, 1024 16-bit frames, ahead.</summary>
    const int SoundLead = 1024;

    /// <summary>The largest block mixed at once: a music voice's window of 2048 frames holds
    /// what a block reads at up to four times the output rate.</summary>
    const int Block = 512;

    /// <summary>Held by <see cref="Fill"/>'s callers and by the dispatch of committed channel
    /// records, so the two never overlap.</summary>
    public readonly object Gate = new();

    public readonly AudioMixer Mixer;
    public readonly ChannelPool Channels = new();

    /// <summary>Ticks whose meaning never reached the output: presented while paused, or
    /// dropped from a full queue.</summary>
    public int FramesMissed;
    /// <summary>Times the zone reverb changed.</summary>
    public int ReverbChanges;
    /// <summary>Device pulls that found no queued meaning and went on with the last one.</summary>
    public int QueueUnderruns;
    /// <summary>Meanings dropped because the queue was full.</summary>
    public int QueueDropped;

    private readonly CoreSoundSource _sounds;
    private readonly CoreMusicSource _music;
    private readonly int _depth;

    // The presenting side: the voices built per serial (null when the sound is unresolved),
    // the song, and the output frames owed from fractions of a tick.
    private readonly object _prep = new();
    private readonly Dictionary<int, Voice> _bySerial = new();
    private MusicVoice _songVoice;
    private int _songSerial = -1;
    private double _owed;
    private bool _songStarted, _songFinished, _songFinishedSeen;
    private int _resumeSerial;

    // The queue between the two sides.
    private readonly LinkedList<Meaning> _queue = new();
    private volatile bool _paused;

    // The device side: the meaning being played and its frames left.
    private int _left;
    private ReverbState _reverb;
    private MusicVoice _song;
    private int _songMaster;

    /// <param name="sounds">the install's sounds</param>
    /// <param name="music">the install's songs</param>
    /// <param name="queueTicks">ticks of meaning queued before the oldest drops; 0 picks
    /// <see cref="DefaultQueueTicks"/></param>
    /// <param name="rate">the output rate in Hz</param>
    public AudioSystem(CoreSoundSource sounds, CoreMusicSource music, int queueTicks, int rate)
    {
        _sounds = sounds ?? throw new ArgumentNullException(nameof(sounds));
        _music = music ?? throw new ArgumentNullException(nameof(music));
        _depth = queueTicks > 0 ? queueTicks : DefaultQueueTicks;
        Mixer = new AudioMixer(rate);
    }

    /// <summary>One tick's audio meaning.</summary>
    private sealed class Meaning
    {
        public int Frames;
        /// <summary>Per channel; null for a tick without a frame, which keeps the last table.</summary>
        public ChannelRecord[] Channels;
        public List<int> Stops;
        public bool HasReverb;
        public ReverbState Reverb;
        public bool HasSong;
        public MusicVoice Song;
        public int SongVolume, SongMaster;
        /// <summary>The viewport came back: the held song resumes after a lead.</summary>
        public bool Resumed;
        /// <summary>Committed records: a voice leaving its channel stops at once.</summary>
        public bool Hard;
    }

    /// <summary>The per-tick presentation callback: queues the frame's meaning.</summary>
    public void Update(WorldFrame f, CoreAudioWorld world)
    {
        if (f == null) return;
        if (_paused)
        {
            // An unfocused window consumes nothing; the tick counts as missed.
            FramesMissed++;
            return;
        }
        Meaning m;
        lock (_prep)
        {
            m = Sync(f.AudioChannels, f.AudioResumeSerial, world);
            m.Frames = FramesFor(f.AudioMixDt > 0 ? f.AudioMixDt : TickSeconds);
            m.Stops = new List<int>(f.AudioCallStops ?? Array.Empty<int>());
            m.HasReverb = true;
            m.Reverb = f.Reverb;
            ReportSong(world);
        }
        Enqueue(m);
    }

    /// <summary>A tick that presented no frame (a held load screen): the last meaning
    /// plays on for one tick.</summary>
    public void NoteNoDrawTick(int tick)
    {
        if (_paused)
        {
            FramesMissed++;
            return;
        }
        Meaning m;
        lock (_prep) m = new Meaning { Frames = FramesFor(TickSeconds) };
        Enqueue(m);
    }

    /// <summary>Resume catch-up and post-frame dispatch against the committed tick: the
    /// queue is dropped and the channel records are applied at once, stops before
    /// starts.</summary>
    public void ApplyChannels(IReadOnlyList<UEGalaxyAudio.Playback> channels, int resumeSerial, CoreAudioWorld world)
    {
        Meaning m;
        lock (_prep)
        {
            m = Sync(channels, resumeSerial, world);
            m.Hard = true;
            ReportSong(world);
        }
        lock (Gate)
        {
            lock (_queue) _queue.Clear();
            _left = 0;
            ApplyFrame(m);
        }
    }

    /// <summary>Paused, the output plays silence and the presented ticks are counted as
    /// missed; on resume, presentation starts again at the next committed tick.</summary>
    public void SetPaused(bool paused)
    {
        if (_paused == paused) return;
        lock (_queue) _queue.Clear();
        _paused = paused;
    }

    /// <summary>Output frames for <paramref name="seconds"/>, carrying the fraction to the
    /// next tick.</summary>
    private int FramesFor(float seconds)
    {
        _owed += seconds * (double)Mixer.Rate;
        int n = (int)_owed;
        _owed -= n;
        return n;
    }

    private void Enqueue(Meaning m)
    {
        lock (_queue)
        {
            if (_queue.Count >= _depth)
            {
                // The oldest meaning drops: its call stops still apply with the next one, which
                // also takes what it does not carry itself (a tick without a frame carries no
                // table, reverb or song).
                var old = _queue.First.Value;
                _queue.RemoveFirst();
                var next = _queue.First?.Value ?? m;
                if (old.Stops != null)
                {
                    next.Stops ??= new List<int>();
                    next.Stops.InsertRange(0, old.Stops);
                }
                if (old.HasSong && !next.HasSong)
                {
                    next.HasSong = true;
                    next.Song = old.Song;
                    next.SongVolume = old.SongVolume;
                    next.SongMaster = old.SongMaster;
                }
                next.Resumed |= old.Resumed;
                next.Channels ??= old.Channels;
                if (old.HasReverb && !next.HasReverb)
                {
                    next.HasReverb = true;
                    next.Reverb = old.Reverb;
                }
                QueueDropped++;
                FramesMissed++;
            }
            _queue.AddLast(m);
        }
    }

    /// <summary>Builds the channel records on the presenting thread: a serial seen for the
    /// first time opens its sound (or counts as unresolved), and the song is opened when
    /// the world's active song changed.</summary>
    private Meaning Sync(IReadOnlyList<UEGalaxyAudio.Playback> channels, int resumeSerial, CoreAudioWorld world)
    {
        var m = new Meaning { Channels = new ChannelRecord[ChannelPool.Count] };
        var live = new HashSet<int>();
        for (int i = 0; channels != null && i < channels.Count && i < ChannelPool.Count; i++)
        {
            var p = channels[i];
            if (p == null) continue;
            live.Add(p.Serial);
            if (!_bySerial.TryGetValue(p.Serial, out Voice v) && p.Playing)
            {
                v = Open(p, world);
                _bySerial[p.Serial] = v;
            }
            m.Channels[i] = new ChannelRecord
            {
                Used = true, Playing = p.Playing, Serial = p.Serial,
                Volume = p.Volume, Pan = p.Pan, Frequency = p.Frequency, Voice = v,
            };
        }
        // Serials gone from the table are forgotten; the device side keeps what it plays.
        List<int> gone = null;
        foreach (int s in _bySerial.Keys) if (!live.Contains(s)) (gone ??= new()).Add(s);
        if (gone != null) foreach (int s in gone) _bySerial.Remove(s);

        var song = world?.Audio?.ActiveSong;
        int master = (int)(Math.Clamp(world?.MusicMaster ?? 1f, 0f, 1f) * GalaxyMixGain.Full);
        if (song != null && song.Serial == _songSerial && _songVoice != null && !song.Playing && song.Volume != 0)
        {
            // The song reached its end on the world's clock (a stop asked for by the script
            // leaves it at volume 0): the script hears of it, and the voice plays out what the
            // device has not played yet.
            if (!_songFinishedSeen)
            {
                _songFinishedSeen = true;
                _songFinished = true;
            }
        }
        else if (song != null && song.Playing)
        {
            if (song.Serial != _songSerial || _songVoice == null)
            {
                _songSerial = song.Serial;
                _songVoice = new MusicVoice(_music.Open(song.Sound), song.Looping, song.Volume, master, Mixer.Rate);
                _songStarted = true;
                _songFinishedSeen = false;
            }
            m.HasSong = true;
            m.Song = _songVoice;
            m.SongVolume = song.Volume;
            m.SongMaster = master;
        }
        else if (_songVoice != null)
        {
            // No song: the one playing closes.
            _songVoice = null;
            _songSerial = -1;
            m.HasSong = true;
        }
        // A viewport back after a loss: the held song goes on after the lead the sound voices
        // open with, and the world hears of it.
        if (resumeSerial != _resumeSerial)
        {
            _resumeSerial = resumeSerial;
            m.Resumed = true;
            world?.WriteViewportRestored();
        }
        return m;
    }

    /// <summary>A voice for a newly started playback; null, counted, when the world cannot
    /// resolve its sound.</summary>
    private Voice Open(UEGalaxyAudio.Playback p, CoreAudioWorld world)
    {
        if (world?.Sound(p.Sound) == null)
        {
            Channels.Unresolved++;
            return null;
        }
        ISoundStream s = _sounds.Open(p.Sound);
        var v = new Voice(s, p.Looping, new short[Voice.RingBytes / s.SampleBytes]);
        // The first message fills the ring from the lead on; both read heads start at 0, so
        // the voice opens with the lead's silence.
        v.Message(0);
        Channels.Created++;
        return v;
    }

    /// <summary>Tells the world, on the presenting thread, that the song started or reached
    /// its end.</summary>
    private void ReportSong(CoreAudioWorld world)
    {
        if (world == null) return;
        if (_songStarted)
        {
            _songStarted = false;
            world.WriteMusicStarted();
        }
        if (_songFinished)
        {
            _songFinished = false;
            world.WriteMusicFinished();
        }
    }

    /// <summary>Applies one meaning to the pool, the reverb and the song (under Gate).</summary>
    private void ApplyFrame(Meaning m)
    {
        if (m.Stops != null)
            foreach (int s in m.Stops) Channels.Stop(s);
        if (m.Channels != null)
            for (int i = 0; i < ChannelPool.Count; i++) Channels.Set(i, m.Channels[i], !m.Hard);
        if (m.HasReverb) UpdateReverb(m.Reverb);
        if (m.HasSong)
        {
            if (!ReferenceEquals(_song, m.Song) && _song != null) _song.Evicted = true;
            _song = m.Song;
            if (_song != null && (_song.VoiceVolume != m.SongVolume || _songMaster != m.SongMaster))
                _song.Apply(m.SongVolume, m.SongMaster);
            _songMaster = m.SongMaster;
        }
        if (m.Resumed) _song?.LeadIn(SoundLead);
    }

    /// <summary>The zone reverb follows the frame's, counting the changes.</summary>
    private void UpdateReverb(in ReverbState r)
    {
        if (r.Valid == Mixer.Reverb.Active && (!r.Valid || r.SameWords(_reverb))) return;
        Mixer.Reverb.Set(r);
        _reverb = r;
        ReverbChanges++;
    }

    /// <summary>The device's pull: <paramref name="frames"/> stereo frames into
    /// <paramref name="interleaved"/>. The caller holds <see cref="Gate"/>.</summary>
    public void Fill(float[] interleaved, int frames)
    {
        if (_paused)
        {
            Array.Clear(interleaved, 0, frames * 2);
            return;
        }
        bool under = false;
        int done = 0;
        while (done < frames)
        {
            if (_left == 0)
            {
                Meaning m;
                lock (_queue)
                {
                    m = _queue.First?.Value;
                    if (m != null) _queue.RemoveFirst();
                }
                if (m != null)
                {
                    ApplyFrame(m);
                    _left = m.Frames;
                    continue;
                }
                // Nothing queued: the last meaning plays on.
                under = true;
                _left = -1;
            }
            int n = frames - done;
            if (_left > 0 && _left < n) n = _left;
            if (n > Block) n = Block;
            MixBlock(interleaved, done, n);
            done += n;
            if (_left > 0) _left -= n;
        }
        // An underrun ends with the pull: the next pull looks at the queue again.
        if (_left < 0) _left = 0;
        if (under) QueueUnderruns++;
    }

    private void MixBlock(float[] interleaved, int at, int n)
    {
        Mixer.Begin(n);
        float[] dry = Mixer.Dry, send = Mixer.Send;
        Channels.Mix(dry, send, n, Mixer.Rate);
        if (_song != null && _song.Playing)
        {
            _song.Voiced = true;
            _song.MixInto(dry, send, 0, n);
        }
        Mixer.End(interleaved, at, n);
    }
}

/// <summary>The 16 Galaxy channels as voices, plus the tails: voices whose playback the
/// world has let go while their data still plays out.</summary>
public sealed class ChannelPool
{
    /// <summary>The channels of the Galaxy table.</summary>
    public const int Count = 16;

    private readonly Voice[] _voices = new Voice[Count];
    private readonly int[] _serials = new int[Count];
    private readonly List<Voice> _tails = new();

    /// <summary>Voices built for started playbacks.</summary>
    public int Created;
    /// <summary>Voices left to play out their data after their playback ended.</summary>
    public int TailsStarted;
    /// <summary>Started playbacks whose sound the world could not resolve.</summary>
    public int Unresolved;

    /// <summary>Channels holding a playing voice.</summary>
    public int BusyCount()
    {
        int n = 0;
        foreach (var v in _voices) if (v != null && v.Playing) n++;
        return n;
    }

    /// <summary>A call stop: the channel playing <paramref name="serial"/> stops at once.</summary>
    internal void Stop(int serial)
    {
        for (int i = 0; i < Count; i++)
            if (_voices[i] != null && _serials[i] == serial)
            {
                _voices[i].Stop();
                _voices[i] = null;
            }
    }

    /// <summary>Takes channel <paramref name="i"/>'s record: a voice leaves the channel when
    /// another serial takes it or its playback ended — with <paramref name="tails"/>, a
    /// non-looping voice whose playback ended by itself plays out its data as a tail;
    /// anything else stops — and the voice in the channel takes the record's frequency and
    /// gains.</summary>
    internal void Set(int i, in ChannelRecord r, bool tails)
    {
        var cur = _voices[i];
        if (cur != null && (!r.Used || !r.Playing || r.Serial != _serials[i]))
        {
            if (tails && !cur.Loop && cur.Playing && (!r.Used || r.Serial == _serials[i]))
            {
                _tails.Add(cur);
                TailsStarted++;
            }
            else cur.Stop();
            _voices[i] = null;
        }
        if (_voices[i] == null && r.Used && r.Playing && r.Voice != null && r.Voice.Playing)
        {
            _voices[i] = r.Voice;
            _serials[i] = r.Serial;
        }
        var v = _voices[i];
        if (v == null) return;
        if (r.Frequency > 0) v.Frequency = v.Frequency1 = r.Frequency;
        if (v.Channels == 2)
        {
            // A stereo sound has no position: its channels play hard left and hard right.
            GalaxyMixGain.Gains(r.Volume, 0, GalaxyMixGain.Full, out v.GainL, out v.GainR);
            GalaxyMixGain.Gains(r.Volume, GalaxyMixGain.Full, GalaxyMixGain.Full, out v.GainL1, out v.GainR1);
        }
        else GalaxyMixGain.Gains(r.Volume, r.Pan, GalaxyMixGain.Full, out v.GainL, out v.GainR);
    }

    /// <summary>Mixes every playing voice, channel by channel, then refills its ring up to
    /// the read head; finished tails leave.</summary>
    internal void Mix(float[] dry, float[] send, int n, int rate)
    {
        foreach (var v in _voices) if (v != null) MixVoice(v, dry, send, n, rate);
        foreach (var v in _tails) MixVoice(v, dry, send, n, rate);
        _tails.RemoveAll(v => !v.Playing);
    }

    private static void MixVoice(Voice v, float[] dry, float[] send, int n, int rate)
    {
        if (!v.Playing) return;
        if (v.VoiceActive(0))
            v.Mix(dry, send, 0, n, 0, GalaxyMixKernel.Step(v.Frequency, rate), v.GainL, v.GainR,
                GalaxyMixKernel.Send(v.GainL), GalaxyMixKernel.Send(v.GainR));
        if (v.Channels == 2 && v.VoiceActive(1))
            v.Mix(dry, send, 0, n, 1, GalaxyMixKernel.Step(v.Frequency1, rate), v.GainL1, v.GainR1,
                GalaxyMixKernel.Send(v.GainL1), GalaxyMixKernel.Send(v.GainR1));
        if (v.Playing) v.Message(v.Pos);
    }
}

/// <summary>One Galaxy channel's record of a tick: its serial, the voice built for it
/// (null when unresolved) and the Galaxy update's volume, pan and frequency.</summary>
internal struct ChannelRecord
{
    public bool Used, Playing;
    public int Serial, Volume, Pan, Frequency;
    public Voice Voice;
}
