using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SDL;

namespace HPEngine.Audio;

/// <summary>The SDL audio device: a float stereo stream at the mixer's rate whose
/// callback pulls <see cref="AudioSystem.Fill"/> under the system's Gate. A fault on the
/// device thread is recorded and rethrown on the game's thread by
/// <see cref="ThrowIfFaulted"/>; the device plays silence from then on.</summary>
internal sealed unsafe class AudioOutput : IDisposable
{
    private readonly AudioSystem _system;
    private SDL_AudioStream* _stream;
    private GCHandle _self;
    private float[] _buf = Array.Empty<float>();
    private volatile ExceptionDispatchInfo _fault;

    public AudioOutput(AudioSystem system) => _system = system ?? throw new ArgumentNullException(nameof(system));

    /// <summary>Opens the default playback device and starts it; false with the reason
    /// when SDL refuses.</summary>
    public bool Open(out string why)
    {
        why = null;
        if (_stream != null) return true;
        if (!SDL3.SDL_InitSubSystem(SDL_InitFlags.SDL_INIT_AUDIO))
        {
            why = SDL3.SDL_GetError();
            return false;
        }
        var spec = new SDL_AudioSpec { format = SDL_AudioFormat.SDL_AUDIO_F32LE, channels = 2, freq = _system.Mixer.Rate };
        _self = GCHandle.Alloc(this);
        _stream = SDL3.SDL_OpenAudioDeviceStream(SDL3.SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK, &spec, &Pull, GCHandle.ToIntPtr(_self));
        if (_stream == null || !SDL3.SDL_ResumeAudioStreamDevice(_stream))
        {
            why = SDL3.SDL_GetError();
            Close();
            return false;
        }
        return true;
    }

    /// <summary>Rethrows on this thread the fault the device thread recorded.</summary>
    public void ThrowIfFaulted() => _fault?.Throw();

    /// <summary>The device thread asks for <paramref name="additional"/> more bytes.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Pull(IntPtr userdata, SDL_AudioStream* stream, int additional, int total)
    {
        var self = (AudioOutput)GCHandle.FromIntPtr(userdata).Target;
        // Eight bytes a frame: two 32-bit floats.
        int frames = additional / 8;
        if (self == null || frames <= 0) return;
        if (self._buf.Length < frames * 2) self._buf = new float[frames * 2];
        float[] buf = self._buf;
        if (self._fault == null)
        {
            try
            {
                lock (self._system.Gate) self._system.Fill(buf, frames);
            }
            catch (Exception e)
            {
                self._fault = ExceptionDispatchInfo.Capture(e);
            }
        }
        if (self._fault != null) Array.Clear(buf, 0, frames * 2);
        fixed (float* p = buf) SDL3.SDL_PutAudioStreamData(stream, (IntPtr)p, frames * 8);
    }

    private void Close()
    {
        // Destroying the stream also closes the device SDL_OpenAudioDeviceStream opened.
        if (_stream != null) SDL3.SDL_DestroyAudioStream(_stream);
        _stream = null;
        if (_self.IsAllocated) _self.Free();
        SDL3.SDL_QuitSubSystem(SDL_InitFlags.SDL_INIT_AUDIO);
    }

    public void Dispose() => Close();
}
