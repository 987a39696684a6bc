/*
 * Abstracts the world state that audio code reads: listener, galaxy config, actor location and
 * velocity by id, music volume, sound and song lookup by path, and music status flags.
 */
namespace ZALMERA.UEScript;

public interface IUEGalaxyWorld
{
    UEAudioListener Listener { get; }
    UEGalaxyConfig Galaxy { get; }

    bool TryGetActor(int actorId, out UEVector location, out UEVector velocity);

    float MusicMaster { get; }

    UEGalaxyAudio.SoundInfo? Sound(string path);
    UEGalaxyAudio.SoundInfo? Song(string path);

    bool WriteMusicFinished();
    void WriteSongFinishedFlag(bool finished);
    void WriteMusicStarted();
    void WriteViewportRestored();
    void NoteAudioChannelsLost();
}
