/*
 * Renders the icon at runtime into a square bitmap. Draw maps a 1024-unit design grid, whose y
 * axis points up, onto the requested pixel size, builds the shield outline and polygons as stream
 * geometries, and paints them in order: clipped fills, outline, bar, stars, each layer covering
 * the ones before it.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

/// <summary>
/// The window icon: a shield, red on one half and gold on the other, with a
/// diagonal bar and three white stars. It is drawn with Avalonia primitives,
/// so it needs no image asset.
/// </summary>
public static class ShieldIcon
{
    public static WindowIcon Make()
    {
        return new WindowIcon(Draw(256));
    }

    public static RenderTargetBitmap Draw(int px)
    {
        // k scales design units to pixels and P flips y, so with px=256, k=0.25 and P(172, 900)
        // lands at (43, 31), near the top-left.
        double k = px / 1024.0;
        Point P(double x, double y) => new Point(x * k, (1024.0 - y) * k);
        // The flat edge at design y=900 becomes the shield's top, and both curves meet at the
        // point (512, 96) near the bottom.
        StreamGeometry Mound()
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                c.BeginFigure(P(172, 900), true);
                c.LineTo(P(852, 900));
                c.CubicBezierTo(P(852, 470), P(700, 230), P(512, 96));
                c.CubicBezierTo(P(324, 230), P(172, 470), P(172, 900));
                c.EndFigure(true);
            }
            return g;
        }
        StreamGeometry Poly(Point[] pts)
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                c.BeginFigure(pts[0], true);
                for (int i = 1; i < pts.Length; i++) c.LineTo(pts[i]);
                c.EndFigure(true);
            }
            return g;
        }
        SolidColorBrush redBrush = new SolidColorBrush(Color.FromRgb(0x8c, 0x12, 0x17));
        SolidColorBrush goldBrush = new SolidColorBrush(Color.FromRgb(0xed, 0xb8, 0x38));
        SolidColorBrush inkBrush = new SolidColorBrush(Color.FromRgb(0x2e, 0x1a, 0x0f));
        StreamGeometry mound = Mound();
        RenderTargetBitmap bitmap = new RenderTargetBitmap(new PixelSize(px, px));
        using (DrawingContext d = bitmap.CreateDrawingContext())
        {
            // The clip keeps both fills inside the shield; gold is painted second, so it covers
            // the right half of the red.
            using (d.PushGeometryClip(mound))
            {
                d.FillRectangle(redBrush, new Rect(0, 0, px, px));
                d.FillRectangle(goldBrush, new Rect(px / 2.0, 0, px / 2.0, px));
            }
            // The outline comes after the fills so its 40-unit stroke straddles and hides their
            // clipped edge.
            d.DrawGeometry(null, new Pen(inkBrush, 40 * k, null, PenLineCap.Flat, PenLineJoin.Miter, 10), mound);
            d.DrawGeometry(inkBrush, new Pen(new SolidColorBrush(Colors.White, 0.9), 10 * k, null, PenLineCap.Flat, PenLineJoin.Miter, 10),
                Poly(new[] { P(318, 300), P(352, 270), P(706, 660), P(690, 676) }));
            (double, double, double)[] hits = { (728, 700, 92), (612, 790, 44), (800, 600, 36) };
            foreach ((double hx, double hy, double big) in hits)
            {
                Point[] spikes = new Point[8];
                for (int i = 0; i < 8; i++)
                {
                    // Starting at π/2 puts the first spike straight up; even indices reach the
                    // full radius and odd ones 0.32 of it, so big=92 gives inner points at 29.44.
                    double a = i * Math.PI / 4.0 + Math.PI / 2.0;
                    double v = i % 2 == 0 ? big : big * 0.32;
                    spikes[i] = P(hx + Math.Cos(a) * v, hy + Math.Sin(a) * v);
                }
                d.DrawGeometry(Brushes.White, null, Poly(spikes));
            }
        }
        return bitmap;
    }
}
