using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine.Sprites;

/// <summary>
/// Coronas (<c>Engine.Corona.Skin</c>), the .NET port of the shipped renderer's
/// <c>DrawCorona</c>. Every on-screen corona becomes one screen-space translucent quad; a corona
/// that is not on screen is counted as "behind".
///
/// <para><b>Re-projection.</b> When a lerp camera (the per-render-frame interpolated camera) is
/// supplied, the builder re-projects each corona's centre + radius with that camera at its own
/// <see cref="CoronaInstance.FrameX"/> before the screen quad is placed — the same projection
/// model the producer used, but at the current camera.</para>
/// </summary>
public sealed class CoronaBuilder
{
    public readonly List<SpriteDraw> Draws   = new();
    public readonly SpriteReport     Report  = new();

    public void Build(WorldFrame frame, int screenW, int screenH, CameraSnapshot? lerpedCamera = null)
    {
        Draws.Clear();
        Report.Clear();
        // Without a valid camera there are no draws. The report stays empty, so nothing counts as
        // "behind".
        if (frame is null || !frame.Camera.Valid) return;

        // Built lazily, only if some corona is re-projectable (FrameX > 0 under a lerp pose).
        UESceneNode master = null;

        foreach (CoronaInstance raw in frame.Coronas)
        {
            CoronaInstance c = raw;
            // Re-project under the interpolated camera when the corona carries a projection width.
            if (lerpedCamera.HasValue && raw.FrameX > 0)
            {
                // Built once and sized by the first re-projected corona's FrameX. Height =
                // round(screenH × FrameX / screenW), e.g. 1080 × 640 / 1920 = 360.
                master ??= UESceneNode.ProjectionMaster(raw.FrameX, (int)MathF.Round((float)screenH * raw.FrameX / screenW),
                    lerpedCamera.Value.Location, lerpedCamera.Value.Rotation, lerpedCamera.Value.FovAngle);
                bool vis = UECoronas.Project(master, raw.Location, raw.DrawScale,
                    out float nx0, out float ny0, out float nx1, out float ny1);
                // Only visibility and extents change. FrameX is kept, so the scale below stays in
                // the same units.
                c = new CoronaInstance(raw.ActorId, raw.Skin, raw.Location, raw.DrawScale,
                    raw.R, raw.G, raw.B, vis, nx0, ny0, nx1, ny1, raw.FrameX);
            }
            if (!c.OnScreen) { Report.Add("behind"); continue; }
            // Extents are in FrameX-wide units. For example, FrameX 640 on a 1920-wide screen
            // scales them by 3.
            float scale = (float)screenW / c.FrameX;
            // A corona is drawn in screen space (UTGLR.cpp DrawCorona).
            var d = new SpriteDraw { Kind = SpriteKind.Corona, ActorId = c.ActorId, Texture = c.Skin,
                Blend = SpriteBlend.Translucent, ScreenSpace = true };
            float x0 = c.X0 * scale, y0 = c.Y0 * scale, x1 = c.X1 * scale, y1 = c.Y1 * scale;
            // Corners run clockwise from the top-left with UVs 0..1 and alpha 1. The indices form
            // two triangles.
            d.Vertices.Add(new SpriteVertex(x0, y0, 0, 0, 0, c.R, c.G, c.B, 1f));
            d.Vertices.Add(new SpriteVertex(x1, y0, 0, 1, 0, c.R, c.G, c.B, 1f));
            d.Vertices.Add(new SpriteVertex(x1, y1, 0, 1, 1, c.R, c.G, c.B, 1f));
            d.Vertices.Add(new SpriteVertex(x0, y1, 0, 0, 1, c.R, c.G, c.B, 1f));
            d.Indices.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
            Draws.Add(d);
        }
    }
}
