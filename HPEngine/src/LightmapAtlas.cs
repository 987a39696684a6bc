using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine
{
    /// <summary>
    /// Lightmap atlas, one RGBA8 texture holding every (lightmap, zone) tile of
    /// the level, shelf-packed with a one-texel border around each tile.
    /// </summary>
    public sealed class LightmapAtlas
    {
        public const int Width = 1024;
        public int Height;
        public byte[] Rgba;
        /// <summary>
        /// The zone is cast to uint so -1 fills only the low 32 bits and never overwrites the
        /// lightmap index in the high bits.
        /// </summary>
        private static long Key(int lm, int zone) => ((long)lm << 32) | (uint)zone;
        private readonly Dictionary<long, (int X, int Y)> _tile = new();

        public LightmapAtlas(StaticGeometry g, bool nearBack = false)
        {
            int[][] zones = LevelSurfLightmap.ZonesOfLightMaps(g, nearBack);
            var tiles = new List<(int lm, int zone, int zi, int w, int h)>();
            for (int n = 0; n < g.LightMaps.Length; n++)
            {
                int tw = g.LightMaps[n].UClamp, th = g.LightMaps[n].VClamp;
                if (tw <= 0 || th <= 0) continue;        // empty map is never sampled
                if (zones[n].Length == 0)
                    tiles.Add((n, -1, 0, tw, th));       // no zone: one tile under zone -1
                else
                    for (int zi = 0; zi < zones[n].Length; zi++)
                        tiles.Add((n, zones[n][zi], zi, tw, th));
            }
            // shelf packing, tiles sorted by height descending
            tiles.Sort((a, b) => b.h != a.h ? b.h.CompareTo(a.h)
                : a.lm != b.lm ? a.lm.CompareTo(b.lm) : a.zi.CompareTo(b.zi));
            int x = 0, shelfY = 0, shelfH = 0;
            foreach (var tl in tiles)
            {
                int wPad = tl.w + 2, hPad = tl.h + 2;  // 1 texel border each side
                // A tile that doesn't fit the current row starts a new shelf below the tallest
                // tile so far.
                if (x + wPad > Width) { x = 0; shelfY += shelfH; shelfH = 0; }
                // The stored position is the interior, one texel inside the border.
                _tile[Key(tl.lm, tl.zone)] = (x + 1, shelfY + 1);
                x += wPad;
                shelfH = Math.Max(shelfH, hPad);
            }
            // The height is rounded up to a power of two. Example: 300 rows give 512, and no tiles
            // give 1.
            int total = shelfY + shelfH, h2 = 1;
            while (h2 < total) h2 <<= 1;
            Height = h2;
            Rgba = new byte[Width * Height * 4];
            for (int i = 3; i < Rgba.Length; i += 4) Rgba[i] = 255;  // unused area opaque
        }

        /// <summary>Where (lightMap, zone) was placed in the atlas: its tile's
        /// top-left interior texel.</summary>
        public bool Place(int lm, int zone, out int tx, out int ty)
        {
            tx = ty = 0;
            // Pairs never packed, such as empty maps or unseen zones, return false.
            if (!_tile.TryGetValue(Key(lm, zone), out var t)) return false;
            tx = t.X; ty = t.Y; return true;
        }

        /// <summary>Copies a tile's RGB texels into the atlas, the one-texel border
        /// filled with the clamped edge texels, and returns the written rectangle.</summary>
        public bool Write(LevelSurfLightmapRuntime.Tile t, out int x0, out int y0, out int w, out int h)
        {
            x0 = y0 = w = h = 0;
            if (!Place(t.LightMap, t.Zone, out int tx, out int ty)) return false;
            w = t.Width + 2; h = t.Height + 2;
            x0 = tx - 1; y0 = ty - 1;
            for (int oy = 0; oy < h; oy++)
            {
                // Clamping the source row and column makes the border repeat the edge texels. Row
                // 0 and row h - 1 copy the tile's first and last rows.
                int sy = Math.Clamp(oy - 1, 0, t.Height - 1);
                for (int ox = 0; ox < w; ox++)
                {
                    int sx = Math.Clamp(ox - 1, 0, t.Width - 1);
                    // Source texels are 3 bytes (RGB) and atlas texels are 4 (RGBA).
                    int si = (sy * t.Width + sx) * 3, di = ((y0 + oy) * Width + (x0 + ox)) * 4;
                    Rgba[di]     = t.Rgb[si];
                    Rgba[di + 1] = t.Rgb[si + 1];
                    Rgba[di + 2] = t.Rgb[si + 2];
                    Rgba[di + 3] = 255;
                }
            }
            return true;
        }
    }
}
