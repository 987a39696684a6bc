using System;
using System.Numerics;
using UELib;
using UELib.Core;

namespace ZALMERA.UEScript;

// A mesh's posed points, identified by its owning object and mesh path.
public readonly struct MeshPose
{
    public readonly int ObjectId;
    public readonly bool Weapon;
    public readonly string MeshPath;
    public readonly UEVector[] Points;
    // LOD parts in order: each part has its vertex count, its view-set index (-1 none) and optional points.
    // Null when the mesh has no separate LOD parts.
    public readonly System.Collections.Generic.IReadOnlyList<MeshLodPart> LodParts;
    public MeshPose(int objectId, bool weapon, string meshPath, UEVector[] points, System.Collections.Generic.IReadOnlyList<MeshLodPart>? lodParts = null)
    { ObjectId = objectId; Weapon = weapon; MeshPath = meshPath; Points = points; LodParts = lodParts; }
}
public readonly struct MeshLodPart
{
    public readonly int Verts;
    public readonly int ViewSet;
    public readonly UEVector[]? Points;
    public MeshLodPart(int verts, int viewSet, UEVector[]? points = null)
    { Verts = verts; ViewSet = viewSet; Points = points; }
}

// Resolved corona sprite: ActorId identifies the owner; Skin is the sprite name; Location is the owner's world
// location; DrawScale is the owner's draw scale; R/G/B is the sprite colour. OnScreen/X0 Y0 X1 Y1 are the
// footprint's screen rectangle; FrameX is the sprite's frame column.
public readonly struct CoronaInstance
{
    public readonly int ActorId;
    public readonly string Skin;
    public readonly UEVector Location;
    public readonly float DrawScale, R, G, B;
    public readonly bool OnScreen;
    public readonly float X0, Y0, X1, Y1;
    public readonly int FrameX;
    public CoronaInstance(int actorId, string skin, UEVector location, float drawScale, float r,
        float g, float b, bool onScreen = false, float x0 = 0, float y0 = 0, float x1 = 0, float y1 = 0,
        int frameX = 0)
    { ActorId = actorId; Skin = skin; Location = location; DrawScale = drawScale; R = r; G = g; B = b; OnScreen = onScreen; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; FrameX = frameX; }
}
public readonly struct LevelAmbientState
{
    /// <summary>
    /// Only the constructor sets this, so a default instance reads as having no ambient state.
    /// </summary>
    public readonly bool Valid;
    public readonly int Hue, Saturation, Brightness;
    public LevelAmbientState(int hue, int saturation, int brightness)
    {
        Valid = true;
        Hue = hue;
        Saturation = saturation;
        Brightness = brightness;
    }
}
public readonly struct ViewFlashState
{
    /// <summary>
    /// A default instance has Valid false; only the constructor sets it.
    /// </summary>
    public readonly bool Valid;
    public readonly float R, G, B, W;
    public ViewFlashState(float r, float g, float b, float w)
    { Valid = true; R = r; G = g; B = b; W = w; }

    /// <summary>
    /// True when the flash adds no colour and W is 1 or more.
    /// </summary>
    public bool IsIdentity => R == 0 && G == 0 && B == 0 && W >= 1;

    /// <summary>
    /// Gives zeros and false for an invalid state. Otherwise returns true when the flash has a
    /// visible effect.
    /// </summary>
    public bool EndFlash(out float r, out float g, out float b, out float alpha)
    {
        float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        r = g = b = alpha = 0;
        if (!Valid) return false;
        // Halving, clamping and then doubling gives W clamped to 0..1: W 0.6 gives 0.6, W 3 gives
        // 1, W -1 gives 0.
        float a = Clamp01(W * 0.5f);
        r = Clamp01(R);
        g = Clamp01(G);
        b = Clamp01(B);
        alpha = MathF.Min(2f * a, 1f);
        // Written as !(alpha >= 1) rather than alpha < 1, so a NaN alpha from a NaN W still counts
        // as visible.
        return r != 0 || g != 0 || b != 0 || !(alpha >= 1f);
    }
}
