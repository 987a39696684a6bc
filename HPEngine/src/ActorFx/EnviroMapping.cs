using ZALMERA.UEScript;

namespace HPEngine;

/// <summary>
/// Environment mapping of a mesh vertex: the direction from the eye to the vertex, mirrored by the vertex
/// normal, gives the texture coordinates ((x + 1) / 2, (y + 1) / 2), and the vertex is lit by how squarely
/// its normal faces the eye.
/// </summary>
public static class EnviroMapping
{
    public static (float u, float v, float lit) Of(UEVector point, UEVector normal, UEVector eye)
    {
        float dx = point.x - eye.x, dy = point.y - eye.y, dz = point.z - eye.z;
        float len = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len > 0) { dx /= len; dy /= len; dz /= len; }
        float nl = MathF.Sqrt(normal.x * normal.x + normal.y * normal.y + normal.z * normal.z);
        float nx = nl > 0 ? normal.x / nl : 0, ny = nl > 0 ? normal.y / nl : 0, nz = nl > 0 ? normal.z / nl : 0;
        float d = dx * nx + dy * ny + dz * nz;
        float rx = dx - 2 * d * nx, ry = dy - 2 * d * ny;
        return ((rx + 1) * 0.5f, (ry + 1) * 0.5f, MathF.Abs(d));
    }
}
