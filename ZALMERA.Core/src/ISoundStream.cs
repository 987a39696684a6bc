namespace ZALMERA.UEScript;

/// <summary>A sound's samples as the front end's mixer streams them into a voice:
/// interleaved 16-bit samples, read in blocks, restarted at the loop start.</summary>
public interface ISoundStream
{
    /// <summary>Sample rate in Hz.</summary>
    int SampleRate { get; }

    /// <summary>1 or 2.</summary>
    int Channels { get; }

    /// <summary>Bytes per sample of the voice's ring, 1 or 2.</summary>
    int SampleBytes { get; }

    /// <summary>The next interleaved samples into dst[offset..offset+count); 0 at the end.</summary>
    int Read(short[] dst, int offset, int count);

    /// <summary>Back to the beginning of the loop.</summary>
    void Restart();
}

/// <summary>A song's samples as the front end's music voice streams them.</summary>
public interface IMusicStream
{
    /// <summary>Sample rate in Hz.</summary>
    int SampleRate { get; }

    /// <summary>1 or 2.</summary>
    int Channels { get; }

    /// <summary>The next interleaved samples into dst[offset..offset+count); 0 at the end.</summary>
    int Read(short[] dst, int offset, int count);

    /// <summary>Back to the beginning of the loop.</summary>
    void Restart();
}
