using System;
using System.IO;
using ZALMERA.UEScript;

namespace HPEngine.Audio;

/// <summary>The world side of the Galaxy sound system over one level runtime: the
/// listener of the current frame, the actors' positions, the install's sounds and songs,
/// and the music state the local player's script reads back.</summary>
public sealed class CoreAudioWorld : IUEGalaxyWorld
{
    private readonly UELevelRuntime _rt;
    private UEGalaxyConfig _galaxy;

    public CoreAudioWorld(UELevelRuntime rt) => _rt = rt ?? throw new ArgumentNullException(nameof(rt));

    /// <summary>The level's Galaxy channel manager; null before a frame producer exists.</summary>
    public UEGalaxyAudio Audio => _rt.FrameProducer?.Audio;

    /// <summary>The viewport actor's listener at the latest frame's camera.</summary>
    public UEAudioListener Listener
    {
        get
        {
            var camera = _rt.LatestFrame?.Camera ?? default;
            return UEGalaxyVoiceMix.Listener(_rt.Viewport?.GetProp(PK.Actor) as UEObject, in camera);
        }
    }

    /// <summary>[Galaxy.GalaxyAudioSubsystem] of the install the sound catalog reads, loaded
    /// on first use.</summary>
    public UEGalaxyConfig Galaxy => _galaxy ??= UEGalaxyConfig.Load(Path.Combine(
        UESoundCatalog.Shared.Root ?? throw new InvalidOperationException("galaxy: the sound catalog has no install root"), "System"));

    public bool TryGetActor(int actorId, out UEVector location, out UEVector velocity)
    {
        var a = _rt.FindActorById(actorId);
        if (a == null)
        {
            location = velocity = default;
            return false;
        }
        location = UEValue.AsVector3(a.GetProp(PK.Location));
        velocity = UEValue.AsVector3(a.GetProp(PK.Velocity));
        return true;
    }

    /// <summary>The configured music volume, 0..1.</summary>
    public float MusicMaster => _rt.Config?.MusicMaster ?? 1f;

    /// <summary>The sound's frames, rate and channels and its loop flag; null when the
    /// install has no such sound or it cannot be decoded.</summary>
    public UEGalaxyAudio.SoundInfo? Sound(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "None") return null;
        var info = UESoundCatalog.Shared.LoadInfo(path);
        if (info == null) return null;
        bool looping = UESoundCatalog.Shared.Load(path, true)?.Looping ?? false;
        return new UEGalaxyAudio.SoundInfo(info.Value.SampleRate, info.Value.Channels, info.Value.Frames, looping);
    }

    /// <summary>The song's frames, rate and channels; null when it is not a shipped Music
    /// export.</summary>
    public UEGalaxyAudio.SoundInfo? Song(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        UEMp2SoundStream s;
        try { s = UEMusicCatalog.Shared.OpenStream(path); }
        catch (InvalidOperationException) { return null; }
        return new UEGalaxyAudio.SoundInfo(s.SampleRate, s.Channels, s.LoopSamples / s.Channels, true);
    }

    /// <summary>The song ended: the local player's script sees bSongFinished and a
    /// transition. False without a live local player.</summary>
    public bool WriteMusicFinished() => _rt.ReportMusicFinished(Audio?.CurrentSongPath);

    public void WriteSongFinishedFlag(bool finished) => _rt.ReportSongFinishedFlag(finished);

    public void WriteMusicStarted() => _rt.ReportMusicStarted();

    public void WriteViewportRestored() => _rt.NoteAudioViewportRestored();

    /// <summary>How often the playing channels were lost with the device.</summary>
    public int ChannelsLost { get; private set; }

    public void NoteAudioChannelsLost() => ChannelsLost++;
}
