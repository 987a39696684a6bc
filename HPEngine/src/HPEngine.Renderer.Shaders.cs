using System;
using SDL;
using static SDL.SDL3;

namespace HPEngine;

// The shaders of the renderer and the gamma target: the embedded blobs become SDL_GPU shaders of the
// device's format, and the present-only gamma pass gets its source texture and quad.
sealed unsafe partial class Renderer
{
    /// <summary>A shader from a blob in the device's format, with the sampler and uniform-buffer counts its
    /// stage declares; null (logged) when the device refuses it.</summary>
    SDL_GPUShader* ShaderFrom(byte[] code, string entry, SDL_GPUShaderStage stage, int samplers, int uniformBuffers)
    {
        byte[] name = System.Text.Encoding.UTF8.GetBytes(entry + "\0");
        fixed (byte* c = code, n = name)
        {
            var ci = new SDL_GPUShaderCreateInfo
            {
                code_size = (nuint)code.Length, code = c, entrypoint = n, format = _shaderFmt, stage = stage,
                num_samplers = (uint)samplers, num_uniform_buffers = (uint)uniformBuffers
            };
            SDL_GPUShader* shader = SDL_CreateGPUShader(_dev, &ci);
            if (shader == null)
                Console.Error.WriteLine($"shader {entry} ({Shaders.Name(_shaderFmt)}): {SDL_GetError()}");
            return shader;
        }
    }

    /// <summary>A shader of the world set.</summary>
    SDL_GPUShader* Shader(string entry, SDL_GPUShaderStage stage, int samplers, int uniformBuffers)
        => ShaderFrom(Shaders.Load("world", stage == SDL_GPUShaderStage.SDL_GPU_SHADERSTAGE_VERTEX ? "vert" : "frag",
            _shaderFmt), entry, stage, samplers, uniformBuffers);

    /// <summary>The gamma source at w by h and the quad that copies it, made anew when the size changes;
    /// false (said once) when the HUD pipelines or the target can't be made.</summary>
    bool EnsureGamma(int w, int h)
    {
        if (_gammaSrc != null && _gammaW == w && _gammaH == h) return true;
        if (!EnsureHud() || _hudPipe![0] == null) return GammaFailed("no HUD pipeline");
        if (_gammaSrc != null) SDL_ReleaseGPUTexture(_dev, _gammaSrc);
        _gammaSrc = Tex(_colorFmt, w, h, 1, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET
                                          | SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER);
        if (_gammaSrc == null) { _gammaW = _gammaH = 0; return GammaFailed(SDL_GetError()); }
        _gammaW = w; _gammaH = h;
        if (_gammaVb == null)
        {
            // Two triangles over 0..1 (the vertex uniform is 1 by 1): position, UV, white.
            float[] quad = new float[6 * 8];
            (float x, float y)[] corners = { (0, 0), (1, 0), (0, 1), (1, 0), (1, 1), (0, 1) };
            for (int i = 0; i < 6; i++)
            {
                quad[i * 8] = quad[i * 8 + 2] = corners[i].x;
                quad[i * 8 + 1] = quad[i * 8 + 3] = corners[i].y;
                quad[i * 8 + 4] = quad[i * 8 + 5] = quad[i * 8 + 6] = quad[i * 8 + 7] = 1;
            }
            _gammaVb = Buffer(SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_VERTEX,
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(quad.AsSpan()));
        }
        return _gammaVb != null || GammaFailed(SDL_GetError());
    }

    bool GammaFailed(string why)
    {
        if (!_gammaFailSaid) Console.Error.WriteLine($"gamma: {why}; drawing without gamma");
        _gammaFailSaid = true;
        return false;
    }
}
