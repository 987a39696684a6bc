using System;
using ZALMERA.UEScript;

namespace HPEngine.Audio;

/// <summary>A decoded clip played from memory: the WAV sounds, whose samples the
/// catalog hands over whole.</summary>
public sealed class PcmSoundStream : ISoundStream
{
    /// <summary>The clip.</summary>
    public readonly UEPcm Pcm;
    private int _at;                  // the next interleaved sample

    public PcmSoundStream(UEPcm pcm) => Pcm = pcm ?? throw new ArgumentNullException(nameof(pcm));

    public int SampleRate => Pcm.SampleRate;
    public int Channels => Pcm.Channels;

    /// <summary>The samples are held as 16-bit values whatever the file's width, so the
    /// ring takes two bytes a sample.</summary>
    public int SampleBytes => 2;

    public int Read(short[] dst, int offset, int count)
    {
        int n = Math.Min(count, Pcm.Samples.Length - _at);
        if (n <= 0) return 0;
        Array.Copy(Pcm.Samples, _at, dst, offset, n);
        _at += n;
        return n;
    }

    /// <summary>Back to the loop start, which counts frames.</summary>
    public void Restart() => _at = Pcm.LoopStart * Pcm.Channels;
}

/// <summary>The sounds of the install, from the shared <see cref="UESoundCatalog"/>:
/// mp2 clips stream through their decoder, WAV clips play from their PCM.</summary>
public sealed class CoreSoundSource
{
    /// <summary>A fresh stream of the sound at <paramref name="path"/>, at its start.</summary>
    public ISoundStream Open(string path)
    {
        var (loop, pcm) = UESoundCatalog.Shared.OpenStream(path);
        return loop != null ? loop : new PcmSoundStream(pcm);
    }
}

/// <summary>The songs of the install, from the shared <see cref="UEMusicCatalog"/>.</summary>
public sealed class CoreMusicSource
{
    /// <summary>A fresh stream of the song at <paramref name="path"/>, at its start.</summary>
    public IMusicStream Open(string path) => UEMusicCatalog.Shared.OpenStream(path);
}
