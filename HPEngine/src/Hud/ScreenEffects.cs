using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine.Hud;

/// <summary>
/// The view-flash overlay of the player's view: whether to draw it and its
/// colour and alpha.
/// </summary>
public readonly struct FlashOverlay
{
    public readonly bool Draw;
    public readonly float R, G, B, A;
    public FlashOverlay(bool draw, float r, float g, float b, float a)
    { Draw = draw; R = r; G = g; B = b; A = a; }
}

/// <summary>The screen-effects quads: they join the batcher's quad list so they
/// go through the same drawing path.</summary>
public static class ScreenEffects
{
    /// <summary>The view-flash overlay of the frame, or none.</summary>
    public static FlashOverlay ViewFlash(in ViewFlashState vf)
    {
        // With no flash this frame, the default overlay is returned, and its Draw is false.
        if (!vf.EndFlash(out float r, out float g, out float b, out float a))
            return default;
        return new FlashOverlay(true, r, g, b, a);
    }

    /// <summary>A corona quad: translucent blend, full alpha, smoothed unless
    /// <paramref name="noSmooth"/>.</summary>
    public static HudQuad CoronaQuad(float x0, float y0, float x1, float y1,
        float u0, float v0, float u1, float v1, float r, float g, float b,
        string texture, bool noSmooth)
        => new(x0, y0, x1, y1, u0, v0, u1, v1, r, g, b, 1f, HudBlend.Translucent,
               false, texture, HudQuadSource.Tile, -1, smooth: !noSmooth);

    /// <summary>The draw order: the coronas, then the view flash, then the paint
    /// commands.</summary>
    public static void Overlay(List<HudQuad> dst, IEnumerable<HudQuad> coronas,
        HudQuad? flash, IReadOnlyList<HudQuad> hud)
    {
        // dst is rebuilt from scratch. The paint commands go last, so the flash never tints them.
        dst.Clear();
        dst.AddRange(coronas);
        if (flash.HasValue) dst.Add(flash.Value);
        dst.AddRange(hud);
    }

    /// <summary>The flash quad over the canvas, null where the frame left none.</summary>
    public static HudQuad? FlashQuad(in ViewFlashState vf, int screenW, int screenH)
    {
        FlashOverlay f = ViewFlash(in vf);
        if (!f.Draw)
            return null;
        // Covers the whole canvas in pixels with no texture; the flash blend adds the colour and
        // scales the scene by alpha.
        return new HudQuad(0f, 0f, screenW, screenH, 0f, 0f, 1f, 1f,
            f.R, f.G, f.B, f.A, HudBlend.Flash, false, null, HudQuadSource.Flash, -1);
    }

    // --- The gamma of the final pass: applied through the window gamma ramp.

    /// <summary>The gamma exponent for a brightness: 1/(2.5 × b), 1 for a
    /// brightness that is not positive.</summary>
    public static float GammaExponent(float brightness)
        => brightness > 0f ? (float)(1.0 / (brightness * 2.5f)) : 1f;

    /// <summary>True where the gamma does something.</summary>
    public static bool GammaActive(float brightness)
        => MathF.Abs(GammaExponent(brightness) - 1f) >= 1e-6f;

    /// <summary>The 256-entry 16-bit gamma ramp for a brightness, the exact
    /// <c>pow</c> over every byte value.</summary>
    public static ushort[] GammaRamp16(float brightness)
    {
        // e = 1 / (2.5 × b)
        double e = brightness > 0f ? 1.0 / (float)(brightness * 2.5) : 1.0;
        // Brightness 0.4 gives e = 1 and the identity ramp, where entry i is i × 257: entry 128 is
        // 32896 and entry 255 is 65535. GammaActive is false there.
        var ramp = new ushort[256];
        for (int i = 0; i < 256; i++)
            // pow(x, e) × 65535, round-to-even
            ramp[i] = (ushort)MathF.Round((float)(Math.Pow(i * (double)(1f / 255f), e) * 65535f),
                                           MidpointRounding.ToEven);
        return ramp;
    }
}
