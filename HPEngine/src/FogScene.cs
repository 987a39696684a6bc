using System;
using System.Collections.Generic;
using System.Linq;
using ZALMERA.UEScript;

namespace HPEngine;

/// <summary>
/// Volumetric fog add-on (FogMaps, read by the loader). One extra
/// lightmap texture per tile holds each volume-lit surface's
/// per-texel coverage.
/// </summary>
public sealed class FogSurf
{
    public int Record;
    public int LightMap;       // owning surface's texture index
    public int UClamp, VClamp; // owning surface's lightmap dims

    // The surface's texels (plus a one-texel border) in the shared
    // atlas, in TEXELS.
    public int TileX, TileY;

    // Vertex ranges of the GPU surfaces cut from this lightmapped
    // surface; they all share its one atlas tile.
    public readonly List<(int First, int Count)> Pieces = new();
}

/// <summary>
/// Shared coverage atlas for one level. Every tile of a level is
/// one UV space, so all volume sources of that level land in one
/// atlas texture (512 texels wide; height the smallest power of two
/// that holds the packed surfaces).
/// </summary>
public sealed class FogScene
{
    public const int W = 512;

    public readonly List<FogSurf> Surfaces;

    public int H = 1; // power of two

    // One atlas per tile of the level, indexed by tile. Filled
    // from the level's fog maps.
    public readonly List<byte[]> Atlases = new();

    /// <summary>
    /// Packs the level's lightmapped surfaces (the ones any volume
    /// texture can own) into the atlas and corrects their u3/v3
    /// patches -- those were emitted in lightmap texel units, see
    /// <see cref="FanScene"/>.
    /// </summary>
    public FogScene(WorldMesh mesh)
    {
        Surfaces = mesh.FogSurfaces;
        // Shelf packing, tallest surfaces first.
        var order = Enumerable.Range(0, Surfaces.Count)
            .OrderByDescending(i => Surfaces[i].VClamp).ToList();
        // Tiles start at 2 so the left and top apron texel lands at 1, inside the atlas.
        int x = 2, y = 2, rowH = 0;
        foreach (int i in order)
        {
            int uc = Surfaces[i].UClamp, vc = Surfaces[i].VClamp;
            // A tile advances x by its width plus 2 for the aprons; a new shelf starts when that
            // would pass W.
            if (x + uc + 2 > W) { x = 2; y += rowH + 2; rowH = 0; }
            Surfaces[i].TileX = x;
            Surfaces[i].TileY = y;
            x += uc + 2;
            if (vc > rowH) rowH = vc;
        }
        // The bottom apron is included: one 30x20 surface gives need 24, so H becomes 32. No
        // surfaces gives H 4.
        int need = y + rowH + 2;
        while (H < need) H <<= 1;
        // Rewrite the u3/v3 patch for every vertex of every piece,
        // from the emit-time lightmap texel value to the final [0,1]
        // atlas value (TileX/TileY and H are final by now).
        foreach (FogSurf s in Surfaces)
            foreach (var (First, Count) in s.Pieces)
                for (int k = 0; k < Count; k++)
                {
                    Vertex val = mesh.Vertices[First + k];
                    // Example: TileX 10 and U3 3.5 give 13.5/512. A second FogScene on the same
                    // mesh would offset these values again.
                    val.U3 = (s.TileX + val.U3) / W;
                    val.V3 = (s.TileY + val.V3) / H;
                    mesh.Vertices[First + k] = val;
                }
    }

    /// <summary>
    /// Copies each tile's per-surface coverage images into that
    /// tile's atlas with a one-texel apron clamped to the edge
    /// (the same -1..VClamp sampling as the source lightmap). The
    /// source rasters are BGR at half scale, so channels are swapped
    /// and doubled.
    /// </summary>
    public void Fill(LevelFogMaps fm)
    {
        if (fm == null || Surfaces.Count == 0) return;
        for (int t = 0; t < fm.Tiles.Count; t++)
        {
            // Atlases grow on demand as W*H RGBA bytes, zeroed, so surfaces without an image stay
            // zero. H is already fixed by the constructor.
            if (Atlases.Count <= t) Atlases.Add(new byte[W * H * 4]);
            byte[] buf = Atlases[t];
            foreach (FogSurf s in Surfaces)
            {
                if (!fm.Tiles[t].TryGetValue(s.Record, out byte[] img) || img == null) continue;
                int uc = s.UClamp, vc = s.VClamp;
                for (int v = -1; v <= vc; v++)
                {
                    // Clamping repeats the edge texel into the apron. Math.Clamp throws when
                    // UClamp or VClamp is 0.
                    int sv = Math.Clamp(v, 0, vc - 1);
                    int ty = s.TileY + v;
                    for (int u = -1; u <= uc; u++)
                    {
                        int su = Math.Clamp(u, 0, uc - 1);
                        int tx = s.TileX + u;
                        // Source rows are uc texels of 4 bytes each, so img must hold at least
                        // uc*vc*4 bytes.
                        int si = (sv * uc + su) * 4, di = (ty * W + tx) * 4;
                        // Source B and R swap here and each channel doubles: a source blue of 40
                        // writes 80 to byte 2.
                        buf[di] = (byte)(img[si + 2] * 2);
                        buf[di + 1] = (byte)(img[si + 1] * 2);
                        buf[di + 2] = (byte)(img[si] * 2);
                        buf[di + 3] = (byte)(img[si + 3] * 2);
                    }
                }
            }
        }
    }
}
