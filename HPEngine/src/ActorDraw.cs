/*
 * Carries one actor's draw request: texture, blend and lighting switches, logging labels, UV
 * offset, detail level, draw group, and readonly vertex and index lists that callers fill in
 * place.
 */
using System.Collections.Generic;
using System.Numerics;
using ZALMERA.UEScript;

namespace HPEngine;

public sealed class ActorDraw
{
    public string Texture;
    public ActorBlend Blend;
    public bool Unlit;
    public bool OpacityMasked;
    public bool Lightmapped;
    public bool MoverAtlas;
    public int ActorId;
    public string LogKind;
    public string LogOwner;
    public int PolyFlags;
    public float UvOffU, UvOffV;
    public TexLod Lod;
    /// <summary>
    /// TwoSided starts true while the other switches start false.
    /// </summary>
    public bool TwoSided = true;
    public int WorldMode = -1;
    public int MirrorPlane = -1;
    public int FrameView = int.MinValue;
    /// <summary><see cref="RenderRules.ActorGroup"/>.</summary>
    public int Group = RenderRules.Actors;
    public bool AlphaTest;
    public bool NoSmooth;
    public readonly List<Vertex> Vertices = [];
    public readonly List<uint> Indices = [];
}
