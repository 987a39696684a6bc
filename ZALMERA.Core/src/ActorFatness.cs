using System;

namespace ZALMERA.UEScript;

/// <summary>
/// Inflates mesh vertices along their normals by the actor's Fatness setting.
/// </summary>
public static class ActorFatness
{
    /// <summary>The offset along the normals: 0.0 at the default 128, negative below it,
    /// positive above.</summary>
    public static float Offset(int fatness) => fatness == 128 ? 0f : fatness * 0.0625f - 8f;

    /// <summary>
    /// Move every vertex along its stored normal by the Fatness offset — one float32
    /// expression per component, with no normalisation.
    /// </summary>
    /// <remarks>A zero offset returns before anything is touched.</remarks>
    public static float Apply(Span<UEVector> points, ReadOnlySpan<UEVector> normals, int fatness)
    {
        // Extra normals are ignored. Only too few is an error.
        if (normals.Length < points.Length)
            throw new ArgumentException($"{normals.Length} normals for {points.Length} vertices");

        // Each step of Fatness is 1/16 unit around 128: 0 → -8, 144 → 1, 255 → 7.9375.
        float f = Offset(fatness);
        if (f == 0f) return 0f;

        for (int i = 0; i < points.Length; i++)
        {
            // The normal is not normalised, so a longer normal moves its vertex further.
            var n = normals[i];
            // x = (n.x*f) + x, per component.
            points[i] = new(points[i].x + n.x * f, points[i].y + n.y * f, points[i].z + n.z * f);
        }
        // Returns the offset applied, and 0 when no vertex moved.
        return f;
    }
}
