namespace ZALMERA.UEScript;

/// <summary>
/// Visibility of bounding boxes in a scene node: a box is projected to the screen and its
/// rectangle tested against the node's span buffer.
/// </summary>
public static class UERenderVisibility
{
    /// <summary>Views closer than this along the view axis count as behind the viewer.</summary>
    const float NearZ = 1f;

    /// <summary>
    /// Screen rectangle of a projected bound, in pixels (X1..X2, Y1..Y2), with the nearest and
    /// farthest view depth of its points (Z1, Z2).
    /// </summary>
    public struct ScreenBounds
    {
        public float X1, Y1, X2, Y2, Z1, Z2;
    }

    /// <summary>The inverse of an orthonormal coordinate system (its transpose, with the origin
    /// carried over).</summary>
    public static BrushCoords Inverse(in BrushCoords c) => HashBoxes.Transpose(in c);

    /// <summary>
    /// An axis-aligned box as coordinates, the form the render bounding boxes take: the origin is
    /// the minimum corner and the three axes are the box's full extents, so the corners are
    /// Origin + {0, 1}·X + {0, 1}·Y + {0, 1}·Z. Example: min (1, 2, 3) and max (3, 2, 7) give
    /// origin (1, 2, 3), X (2, 0, 0), Y (0, 0, 0) and Z (0, 0, 4).
    /// </summary>
    public static BrushCoords BoxCoords(UEVector min, UEVector max) =>
        new()
        {
            Origin = min,
            X = new UEVector(max.x - min.x, 0f, 0f),
            Y = new UEVector(0f, max.y - min.y, 0f),
            Z = new UEVector(0f, 0f, max.z - min.z),
        };

    /// <summary>
    /// Projects the eight corners of the box (in the form <see cref="BoxCoords"/> gives) through
    /// the node's coordinates. A box wholly behind the viewer is not visible; a box that reaches
    /// behind the viewer covers the whole screen. The rectangle is clipped to the screen, and with
    /// a span buffer the box is visible only where the buffer still has open spans. The bounds
    /// are written even when the result is false.
    /// </summary>
    public static bool BoundVisible(UESceneNode f, in BrushCoords box, UESpanBuffer span, out ScreenBounds bounds)
    {
        BrushCoords c = f.Coords;
        bounds = new ScreenBounds
        {
            X1 = float.MaxValue, Y1 = float.MaxValue, X2 = float.MinValue, Y2 = float.MinValue,
            Z1 = float.MaxValue, Z2 = float.MinValue,
        };
        bool straddles = false;
        for (int i = 0; i < 8; i++)
        {
            float sx = i & 1, sy = (i >> 1) & 1, sz = (i >> 2) & 1;
            var p = new UEVector(
                box.Origin.x + sx * box.X.x + sy * box.Y.x + sz * box.Z.x,
                box.Origin.y + sx * box.X.y + sy * box.Y.y + sz * box.Z.y,
                box.Origin.z + sx * box.X.z + sy * box.Y.z + sz * box.Z.z);
            var v = new UEVector(p.x - c.Origin.x, p.y - c.Origin.y, p.z - c.Origin.z);
            float z = UEVector.Dot(v, c.Z);
            if (z < bounds.Z1) bounds.Z1 = z;
            if (z > bounds.Z2) bounds.Z2 = z;
            // A corner at or behind the near distance cannot be projected; the box then spans
            // the screen.
            if (!(z > NearZ)) { straddles = true; continue; }
            float rz = f.ProjZ / z;
            float x = UEVector.Dot(v, c.X) * rz + f.FX2;
            float y = UEVector.Dot(v, c.Y) * rz + f.FY2;
            if (x < bounds.X1) bounds.X1 = x;
            if (x > bounds.X2) bounds.X2 = x;
            if (y < bounds.Y1) bounds.Y1 = y;
            if (y > bounds.Y2) bounds.Y2 = y;
        }
        // Every corner behind the viewer (NaN included): nothing to see.
        if (!(bounds.Z2 > NearZ)) return false;
        if (straddles)
        {
            bounds.X1 = 0f; bounds.Y1 = 0f; bounds.X2 = f.FX; bounds.Y2 = f.FY;
        }
        else
        {
            if (bounds.X1 < 0f) bounds.X1 = 0f;
            if (bounds.Y1 < 0f) bounds.Y1 = 0f;
            if (bounds.X2 > f.FX) bounds.X2 = f.FX;
            if (bounds.Y2 > f.FY) bounds.Y2 = f.FY;
            // Wholly off one side of the screen, or covering no whole pixel column or row.
            if (!(RoundEven(bounds.X1) < RoundEven(bounds.X2)) || !(RoundEven(bounds.Y1) < RoundEven(bounds.Y2)))
                return false;
        }
        if (bounds.Z1 < NearZ) bounds.Z1 = NearZ;
        if (span == null) return true;
        // The same rounding the occlusion walk applies to the bounds before its own span tests.
        return span.BoxIsVisible(RoundEven(bounds.X1), RoundEven(bounds.Y1),
            RoundEven(bounds.X2), RoundEven(bounds.Y2));
    }

    static int RoundEven(float v) => (int)MathF.Round(v, MidpointRounding.ToEven);
}
