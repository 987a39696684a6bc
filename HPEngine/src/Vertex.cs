using ZALMERA.UEScript;

using System.Runtime.InteropServices;

namespace HPEngine;

/// <summary>One world or actor vertex as the world pipelines read it: 16 floats, 64 bytes. The field order fixes
/// the attribute offsets of Renderer.CreatePipelines: position at 0, texture UV at 12, lightmap UV at 20, RGB
/// light at 28, fog-atlas UV at 40, fog RGB at 48, alpha at 60.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vertex
{
    public float X, Y, Z, U, V, U2, V2, R, G, B, U3, V3, FogR, FogG, FogB, A;
}

/// <summary>How an actor draw blends; the first four equal <see cref="Sprites.SpriteBlend"/>'s values, and
/// Opaque is the default.</summary>
public enum ActorBlend { Opaque, Masked, Translucent, Modulated, AlphaBlend }

/// <summary>How a world batch blends; the value is the world pipeline's mode.</summary>
public enum Blend { Opaque, Masked, Translucent, Modulated }

/// <summary>Which mip rule a texture upload follows: the client's detail setting, the mesh-skin request, or
/// mip zero.</summary>
public enum TexLod { Client, MeshSkin, Zero }

/// <summary>View kinds compared with <see cref="ViewFrame.Kind"/>: a local view (the sky of a zone) has no
/// source surfaces.</summary>
public static class ViewKind
{
    public const int Local = ViewFrame.KindSky;
}
