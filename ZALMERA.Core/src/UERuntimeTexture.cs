/*
 * Holds one published runtime texture as read-only fields: path, U by V size, palette index bytes,
 * RGBA palette bytes, masked flag and the version number given at publication.
 */
namespace ZALMERA.UEScript;

public sealed class UERuntimeTexture
{
    public readonly string Path;
    public readonly int USize;
    public readonly int VSize;
    public readonly byte[] Indices;
    public readonly byte[] PaletteRGBA;
    public readonly bool Masked;
    public readonly int Version;

    internal UERuntimeTexture(string path, int u, int v, byte[] idx, byte[] pal, bool masked, int version)
    {
        Path = path;
        USize = u;
        VSize = v;
        Indices = idx;
        PaletteRGBA = pal;
        Masked = masked;
        Version = version;
    }
}
