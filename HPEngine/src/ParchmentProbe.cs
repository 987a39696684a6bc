/*
 * Compares a captured frame's brightness over the HPLevelInfoBackground1 menu tile with that
 * tile's own texture, returning the ratio as a text line.
 */
using System;
using System.Collections.Generic;
using HPEngine.Hud;
using ZALMERA.UEScript;
namespace HPEngine;

/// <summary>
/// Verification aid: compares the brightness captured over the menu's parchment tile with the brightness of the tile's source texture.
/// </summary>
internal static class ParchmentProbe
{
    /// <summary>Ratio of captured to reference brightness; the reference texture is raised to <paramref name="gamma"/> before comparison.</summary>
    public static string Measure(ZALMERA.UEScript.UETextureSource src, IReadOnlyList<HudQuad> quads, byte[] px, int width, float gamma)
    {
        // Only the first matching quad is measured, because the loop returns from inside.
        foreach (HudQuad quad in quads)
        {
            if (quad.Texture == null || !quad.Texture.EndsWith(
                "HPLevelInfoBackground1", StringComparison.OrdinalIgnoreCase))
                continue;
            (int mw, int mh, byte[] menu) = Renderer.ExpandP8(src.Get(quad.Texture),
                Renderer.TexDraw.Masked, 0)[0];
            double captured = 0, reference = 0;
            // Two pixels are skipped on every side, so samples at the tile border are left out.
            int margin = 2;
            for (int y = (int)quad.Y0 + margin; y < (int)quad.Y1 - margin; y++)
                for (int x = (int)quad.X0 + margin; x < (int)quad.X1 - margin; x++)
                {
                    // The pixel centre (x + .5) is mapped linearly across the quad into its UV
                    // range.
                    float u = quad.U0 + ((x + .5f - quad.X0) / (quad.X1 - quad.X0)) * (quad.U1 - quad.U0);
                    float v = quad.V0 + (y + .5f - quad.Y0) / (quad.Y1 - quad.Y0) * (quad.V1 - quad.V0);
                    // This picks the nearest texel, clamped so that a UV of exactly 1 stays on the
                    // last row or column.
                    int tx = Math.Clamp((int)(u * mw), 0, mw - 1), ty = Math.Clamp((int)(v * mh), 0, mh - 1);
                    // Both buffers are read as 4 bytes per pixel, and the capture's rows are width
                    // pixels long.
                    int cp = (y * width + x) * 4, mp = (ty * mw + tx) * 4;
                    for (int c = 0; c < 3; c++)
                    {
                        captured += px[cp + c];
                        // The reference is the texel channel times its alpha, normalised, raised
                        // to gamma and scaled back: 128 at full alpha with gamma 2.2 gives about
                        // 56.
                        reference += 255.0 * Math.Pow(menu[mp + c] * (menu[mp + 3] / 255.0) / 255.0, gamma);
                    }
                }
            return $"parchment brightness capture/menu = {captured / reference:F3} "
                + $"(tile colour {quad.R:F3}, gamma {gamma:F3})";
        }
        return "parchment brightness: no HPLevelInfoBackground1 tile";
    }
}
