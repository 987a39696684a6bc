using System;
using System.Collections.Generic;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// The channel manager of the Galaxy sound system (UGalaxyAudioSubsystem): the 16-channel table
/// the sound natives play on, the ambient sounds of the level, and the song the viewport actor
/// asks for. Device calls (<see cref="Execute"/>) act on the table at once; once a frame
/// <see cref="Update"/> starts and stops the ambient sounds, moves every voice with its actor,
/// works out its priority, volume, pan and frequency (<see cref="UEGalaxyVoiceMix"/>) and frees
/// the channels that reached the end of their data. <see cref="Snapshot"/> is what the frame
/// carries to the front end's mixer.
/// </summary>
public sealed class UEGalaxyAudio
{
    /// <summary>Channels in the table.</summary>
    public const int ChannelCount = 16;

    /// <summary>The slot of an actor's ambient sound (SLOT_Ambient).</summary>
    private const int AmbientSlot = 1;

    /// <summary>
    /// One channel's state as presented with a frame: immutable, so a frame keeps the channel
    /// as it was when the frame was built. A new sound on a channel gets a new Serial.
    /// </summary>
    public sealed class Playback
    {
        /// <summary>Unique per started sound (voices are matched by it).</summary>
        public readonly int Serial;
        /// <summary>The sound's object path.</summary>
        public readonly string Sound;
        /// <summary>False once the sound has reached its end or was stopped.</summary>
        public readonly bool Playing;
        /// <summary>The Galaxy channel id (object index, slot and no-override bit).</summary>
        public readonly int ChannelId;
        /// <summary>The emitting actor's object id; 0 once it is gone.</summary>
        public readonly int ActorId;
        public readonly bool Looping;
        /// <summary>An actor's ambient sound.</summary>
        public readonly bool Ambient;
        /// <summary>Volume 0..32767 and pan slot (16383 centre) from the listener update.</summary>
        public readonly int Volume, Pan;
        /// <summary>Playback rate in Hz: the sound's rate times pitch and Doppler.</summary>
        public readonly int Frequency;
        public readonly float Priority;
        /// <summary>The undoubled start volume of an ambient sound.</summary>
        public readonly float StartVolume;

        public Playback(int serial, string sound, bool playing, int channelId, int actorId, bool looping, bool ambient,
                        int volume, int pan, int frequency, float priority, float startVolume)
        {
            Serial = serial; Sound = sound; Playing = playing; ChannelId = channelId; ActorId = actorId;
            Looping = looping; Ambient = ambient; Volume = volume; Pan = pan; Frequency = frequency;
            Priority = priority; StartVolume = startVolume;
        }
    }

    /// <summary>What the front end needs to know of a sound or song to play it.</summary>
    public readonly struct SoundInfo
    {
        public readonly int SampleRate, Channels;
        /// <summary>Length in sample frames.</summary>
        public readonly long Frames;
        public readonly bool Looping;

        public SoundInfo(int sampleRate, int channels, long frames, bool looping)
        {
            SampleRate = sampleRate; Channels = channels; Frames = frames; Looping = looping;
        }
    }

    /// <summary>A channel of the table while it plays.</summary>
    private sealed class Channel
    {
        public int Serial, Id;
        public string Sound;
        public UEObject Actor;
        public int ActorId;
        public UEVector Location;
        public float Volume, Radius, Pitch, Priority, StartVolume;
        public bool Looping, Ambient;
        public SoundInfo Info;
        public int VoiceVolume, Pan = 16383, Frequency;
        /// <summary>Source frames played so far.</summary>
        public double Played;
    }

    private readonly UEGalaxyConfig _config;
    private readonly Channel[] _table = new Channel[ChannelCount];
    private UEAudioListener _listener;
    private int _serial;
    private int _freeSlot;
    private readonly List<int> _callStops = new();
    private bool _viewportLost;
    private double _songPlayed;
    private SoundInfo _songInfo;

    public UEGalaxyAudio(UEGalaxyConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    // ---- what the front end reads ----

    public int PlayedCommands, StoppedCommands, UnresolvedClips;
    public int AmbientStarted, AmbientUpdated, AmbientStopped;
    public int UnknownKinds, UnknownSoundParams;
    /// <summary>Sounds refused for lack of a channel of lower priority, or by a playing no-override sound.</summary>
    public int Rejected;
    /// <summary>Playing sounds a new one took the channel from.</summary>
    public int Evicted;
    /// <summary>Sounds refused because no listener was set yet.</summary>
    public int NoListenerRejected;
    /// <summary>Song changes asked for by the viewport actor (a Transition other than none).</summary>
    public int RequestsConsumed;
    /// <summary>Song changes whose song was found.</summary>
    public int ResolvedSongRequests;

    /// <summary>The song playing (or last played); null before any.</summary>
    public string CurrentSongPath { get; private set; }

    /// <summary>The song's state; null when no song was started.</summary>
    public Playback ActiveSong { get; private set; }

    /// <summary>Raised each time the viewport comes back after a loss: the song was held, not closed.</summary>
    public int ResumeSerial { get; private set; }

    /// <summary>Serials of the voices the frame's device calls stopped before its update.</summary>
    public IReadOnlyList<int> LastCallStops { get; private set; } = Array.Empty<int>();

    /// <summary>The time the last update advanced the voices by.</summary>
    public float LastMixDt { get; private set; }

    /// <summary>Channels playing now.</summary>
    public int BusyCount()
    {
        int n = 0;
        foreach (var c in _table) if (c != null) n++;
        return n;
    }

    /// <summary>The table as the frame carries it: one entry per channel, null where none plays.</summary>
    public IReadOnlyList<Playback> Snapshot()
    {
        var s = new Playback[ChannelCount];
        for (int i = 0; i < ChannelCount; i++)
            if (_table[i] is { } c)
                s[i] = new Playback(c.Serial, c.Sound, true, c.Id, c.ActorId, c.Looping, c.Ambient,
                    c.VoiceVolume, c.Pan, c.Frequency, c.Priority, c.StartVolume);
        return s;
    }

    /// <summary>Whether a channel plays the id (the no-override bit aside) and, when given, the sound.</summary>
    public bool HasMatchingChannel(int channelId, string path)
    {
        foreach (var c in _table)
            if (c != null && UEGalaxyChannels.Matches(c.Id, c.Sound, channelId, path)) return true;
        return false;
    }

    /// <summary>
    /// An actor is destroyed: its ambient sound stops; its other sounds play on where it was.
    /// </summary>
    public void NoteDestroy(int objectId)
    {
        for (int i = 0; i < ChannelCount; i++)
        {
            if (_table[i] is not { } c || c.ActorId != objectId) continue;
            if (c.Ambient) { Stop(i); AmbientStopped++; }
            else { c.Actor = null; c.ActorId = 0; }
        }
    }

    /// <summary>SetViewport with the viewport it already has: every playing sound stops; the song plays on.</summary>
    public void SetViewportSame() => StopAll();

    /// <summary>
    /// The viewport is lost (the window out of focus) or back. A loss stops every sound and holds
    /// the song; a return after a loss raises <see cref="ResumeSerial"/>.
    /// </summary>
    public void SetViewport(bool present)
    {
        if (!present)
        {
            StopAll();
            _viewportLost = true;
        }
        else if (_viewportLost)
        {
            _viewportLost = false;
            ResumeSerial++;
        }
    }

    // ---- device calls ----

    /// <summary>One device call of the sound natives, run on the table at once.</summary>
    public void Execute(UELevelRuntime runtime, in AudioCommand cmd)
    {
        switch (cmd.Kind)
        {
            case AudioKind.Play:
                PlayedCommands++;
                PlaySound(FindActor(runtime, cmd.ActorId), cmd.ActorId,
                    UEGalaxyChannels.ChannelId(cmd.ActorId, cmd.Slot, cmd.NoOverride), cmd.SoundPath,
                    cmd.Location, cmd.Volume, cmd.Radius, cmd.Pitch, cmd.Looping, false, 0f);
                break;
            case AudioKind.Stop:
            {
                StoppedCommands++;
                int id = UEGalaxyChannels.ChannelId(cmd.ActorId, cmd.Slot, false);
                string sound = IsNone(cmd.SoundPath) ? null : cmd.SoundPath;
                for (int i = 0; i < ChannelCount; i++)
                    if (_table[i] is { } c && UEGalaxyChannels.Matches(c.Id, c.Sound, id, sound))
                    {
                        _callStops.Add(c.Serial);
                        Stop(i);
                    }
                break;
            }
            case AudioKind.Modify:
            {
                if (cmd.Param > 2) { UnknownSoundParams++; break; }
                int id = UEGalaxyChannels.ChannelId(cmd.ActorId, cmd.Slot, false);
                string sound = IsNone(cmd.SoundPath) ? null : cmd.SoundPath;
                foreach (var c in _table)
                {
                    if (c == null || !UEGalaxyChannels.Matches(c.Id, c.Sound, id, sound)) continue;
                    if (cmd.Param == 0) c.Volume = cmd.Volume;
                    else if (cmd.Param == 1) c.Radius = cmd.Radius;
                    else c.Pitch = cmd.Pitch;
                }
                break;
            }
            case AudioKind.AmbientStart:
                if (FindChannel(AmbientId(cmd.ActorId)) < 0)
                    StartAmbient(FindActor(runtime, cmd.ActorId), cmd.ActorId, cmd.SoundPath, cmd.Location,
                        cmd.Volume, cmd.Radius, cmd.Pitch, cmd.StartVolume);
                break;
            case AudioKind.AmbientUpdate:
                ExecuteAmbientUpdate(FindActor(runtime, cmd.ActorId), cmd.ActorId, cmd.SoundPath, cmd.Location,
                    cmd.Volume, cmd.Radius, cmd.Pitch, cmd.StartVolume);
                break;
            case AudioKind.AmbientStop:
            {
                int at = FindChannel(AmbientId(cmd.ActorId));
                if (at >= 0) { Stop(at); AmbientStopped++; }
                break;
            }
            default:
                UnknownKinds++;
                break;
        }
    }

    private static bool IsNone(string path) => string.IsNullOrEmpty(path) || path == "None";

    private static int AmbientId(int actorId) => UEGalaxyChannels.ChannelId(actorId, AmbientSlot, false);

    private static UEObject FindActor(UELevelRuntime runtime, int objectId)
    {
        if (runtime == null || objectId == 0) return null;
        foreach (var a in runtime.Actors)
            if (a != null && a.ObjectId == objectId) return a.Destroyed ? null : a;
        return null;
    }

    private int FindChannel(int id)
    {
        for (int i = 0; i < ChannelCount; i++)
            if (_table[i] is { } c && c.Id == id) return i;
        return -1;
    }

    /// <summary>
    /// PlaySound: a sound on the same id (no-override bit aside) is replaced unless the new one
    /// may not override; otherwise the channel of lowest priority not above the new sound's is
    /// taken. Slot 0 asks for an id of its own. Returns the channel, or -1 when refused.
    /// </summary>
    private int PlaySound(UEObject actor, int actorId, int id, string path, UEVector location, float volume,
                          float radius, float pitch, bool looping, bool ambient, float startVolume)
    {
        if (!_listener.HasViewer) { NoListenerRejected++; return -1; }
        if (IsNone(path) || !TryInfo(path, out SoundInfo info)) { UnresolvedClips++; return -1; }
        // SLOT_None: a fresh id below every actor's.
        if ((id & 14) == 0) id = 16 * --_freeSlot;
        if (radius == 0f) radius = 1600f;
        float priority = UEGalaxyVoiceMix.Priority(in _listener, location, volume, radius);

        // A free channel counts as id 0 and priority 0, so a sound of negative priority (beyond
        // its radius) finds no channel even when some are free.
        int index = -1;
        float best = priority;
        bool sameId = false;
        for (int i = 0; i < ChannelCount; i++)
        {
            var c = _table[i];
            if (c != null && (c.Id & ~1) == (id & ~1))
            {
                // A playing sound on the id that may not be overridden keeps its channel.
                if ((id & 1) != 0) { Rejected++; return -1; }
                index = i; sameId = true;
                break;
            }
            float p = c?.Priority ?? 0f;
            if (p <= best) { index = i; best = p; }
        }
        if (index < 0) { Rejected++; return -1; }
        if (_table[index] != null)
        {
            if (!sameId) Evicted++;
            Stop(index);
        }
        _table[index] = new Channel
        {
            Serial = ++_serial, Id = id, Sound = path, Actor = actor, ActorId = actor != null ? actorId : 0,
            Location = location, Volume = volume, Radius = radius, Pitch = pitch, Priority = priority,
            Looping = looping || info.Looping || ambient, Ambient = ambient, StartVolume = startVolume, Info = info,
            Frequency = UEGalaxyVoiceMix.Frequency(info.SampleRate, pitch, 1f),
        };
        return index;
    }

    private static bool TryInfo(string path, out SoundInfo info)
    {
        info = default;
        if (UESoundCatalog.Shared.Root == null) return false;
        var clip = UESoundCatalog.Shared.LoadInfo(path);
        if (clip is not { } c || c.SampleRate <= 0) return false;
        bool looping = UESoundCatalog.Shared.Load(path, true)?.Looping == true;
        info = new SoundInfo(c.SampleRate, c.Channels, c.Frames, looping);
        return true;
    }

    private void Stop(int index) => _table[index] = null;

    private void StopAll()
    {
        for (int i = 0; i < ChannelCount; i++) Stop(i);
    }

    private void StartAmbient(UEObject actor, int actorId, string path, UEVector location, float volume,
                              float radius, float pitch, float startVolume)
    {
        if (PlaySound(actor, actorId, AmbientId(actorId), path, location, volume, radius, pitch, true, true, startVolume) >= 0)
            AmbientStarted++;
    }

    /// <summary>
    /// An ambient sound already heard: its channel takes the new volume, radius, pitch and
    /// place; a channel lost meanwhile (taken by a louder sound) is acquired again from the
    /// start volume, as the start loop does.
    /// </summary>
    public void ExecuteAmbientUpdate(UEObject actor, int actorId, string path, UEVector location, float volume,
                                     float radius, float pitch, float startVolume)
    {
        int at = FindChannel(AmbientId(actorId));
        if (at < 0)
        {
            StartAmbient(actor, actorId, path, location, startVolume, radius, pitch, startVolume);
            return;
        }
        var c = _table[at];
        // Another sound on the same actor: the old one stops and the new one starts.
        if (!string.Equals(c.Sound, path, StringComparison.OrdinalIgnoreCase))
        {
            Stop(at);
            AmbientStopped++;
            StartAmbient(actor, actorId, path, location, volume, radius, pitch, startVolume);
            return;
        }
        c.Volume = volume; c.Radius = radius; c.Pitch = pitch; c.Location = location;
        AmbientUpdated++;
    }

    // ---- the frame's update ----

    /// <summary>
    /// Once a frame: the ambient sounds of the level, the song, then every voice moved with its
    /// actor and mixed for <paramref name="listener"/>, advanced by <paramref name="dt"/>.
    /// </summary>
    public void Update(UELevelRuntime runtime, in UEAudioListener listener, float dt, float[] randomBase)
    {
        _listener = listener;
        LastCallStops = _callStops.Count > 0 ? _callStops.ToArray() : Array.Empty<int>();
        _callStops.Clear();
        LastMixDt = dt;
        if (_viewportLost) return;

        if (runtime != null && listener.HasViewer) UpdateAmbient(runtime, randomBase);
        UpdateSong(runtime, dt);

        for (int i = 0; i < ChannelCount; i++)
        {
            var c = _table[i];
            if (c == null) continue;
            UEVector velocity = UEVector.zero;
            if (c.Actor != null)
            {
                if (c.Actor.Destroyed) { c.Actor = null; c.ActorId = 0; }
                else
                {
                    c.Location = UEValue.AsVector3(c.Actor.GetProp(PK.Location));
                    velocity = UEValue.AsVector3(c.Actor.GetProp(PK.Velocity));
                }
            }
            if (listener.Valid)
            {
                var v = UEGalaxyVoiceMix.Update(in listener, _config, c.Location, c.Volume, c.Radius,
                    c.Info.Channels == 2, (c.Id & 14) == AmbientSlot * 2, c.Actor != null, velocity);
                c.Priority = v.Priority; c.VoiceVolume = v.Volume; c.Pan = v.Pan;
                c.Frequency = UEGalaxyVoiceMix.Frequency(c.Info.SampleRate, c.Pitch, v.Doppler);
            }
            // End of data: a sound that does not loop frees its channel once all its frames played.
            c.Played += (double)c.Frequency * dt;
            if (!c.Looping && c.Played >= c.Info.Frames) Stop(i);
        }
    }

    /// <summary>
    /// The level's ambient sounds: an actor with an ambient sound within its radius of the
    /// listener is heard (started, or updated with its lit volume); one no longer in range, or
    /// gone, is stopped.
    /// </summary>
    private void UpdateAmbient(UELevelRuntime runtime, float[] randomBase)
    {
        var heard = new HashSet<int>();
        foreach (var a in runtime.Actors)
        {
            if (a == null || a.Destroyed) continue;
            string path = WorldFrameProjector.AssetPath(a.GetProp(PK.AmbientSound));
            if (IsNone(path)) continue;
            UEVector loc = UEValue.AsVector3(a.GetProp(PK.Location));
            float radius = UEGalaxyVoiceMix.AmbientRadius(a);
            if (!UEGalaxyVoiceMix.AmbientInRange(_listener.Viewer, loc, radius)) continue;
            heard.Add(a.ObjectId);
            float pitch = UEGalaxyVoiceMix.AmbientPitch(a);
            float start = UEGalaxyVoiceMix.AmbientStartVolume(a, _config);
            int at = FindChannel(AmbientId(a.ObjectId));
            if (at < 0) { StartAmbient(a, a.ObjectId, path, loc, start, radius, pitch, start); continue; }
            // The game's viewport is always realtime, so the light animation modulates the volume.
            ExecuteAmbientUpdate(a, a.ObjectId, path, loc, UEGalaxyVoiceMix.AmbientVolume(a, _config, true, randomBase),
                radius, pitch, start);
        }
        for (int i = 0; i < ChannelCount; i++)
            if (_table[i] is { Ambient: true } c && !heard.Contains(c.ActorId))
            {
                Stop(i);
                AmbientStopped++;
            }
    }

    /// <summary>
    /// The viewport actor's song: a Transition other than none is a request, taken here (the
    /// Transition goes back to none); a song that does not loop stops at its end.
    /// </summary>
    private void UpdateSong(UELevelRuntime runtime, float dt)
    {
        if (ActiveSong is { Playing: true } song)
        {
            _songPlayed += (double)_songInfo.SampleRate * dt;
            if (!song.Looping && _songPlayed >= _songInfo.Frames)
                ActiveSong = new Playback(song.Serial, song.Sound, false, 0, 0, false, false, song.Volume, song.Pan, song.Frequency, 0f, 0f);
        }
        if (runtime?.Viewport?.GetProp(PK.Actor) is not UEObject player) return;
        MusicState music = WorldFrameProjector.ProjectMusic(player);
        if (!music.Valid || music.Transition == 0) return;
        RequestsConsumed++;
        player.SetProp(PK.Transition, (byte)0);
        if (IsNone(music.SongPath))
        {
            if (ActiveSong != null)
                ActiveSong = new Playback(ActiveSong.Serial, ActiveSong.Sound, false, 0, 0, false, false, 0, 16383, 0, 0f, 0f);
            return;
        }
        UEMp2SoundStream stream;
        try { stream = UEMusicCatalog.Shared.Root == null ? null : UEMusicCatalog.Shared.OpenStream(music.SongPath); }
        catch (Exception e)
        {
            UETrace.Warn($"[audio] song '{music.SongPath}' not resolved: {e.Message}");
            stream = null;
        }
        if (stream == null) return;
        ResolvedSongRequests++;
        CurrentSongPath = music.SongPath;
        _songInfo = new SoundInfo(stream.SampleRate, stream.Channels, stream.LoopSamples / stream.Channels, !music.DontLoop);
        _songPlayed = 0;
        // PercentMusicVolume scales the full 15-bit volume; the master level is the mixer's.
        int volume = Math.Clamp(music.PercentVolume, 0, 100) * 32767 / 100;
        ActiveSong = new Playback(++_serial, music.SongPath, true, 0, 0, !music.DontLoop, false,
            volume, 16383, stream.SampleRate, 0f, 0f);
    }
}
