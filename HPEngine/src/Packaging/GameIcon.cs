using System.Buffers.Binary;

namespace HPEngine.Packaging;

/// <summary>
/// Reads Windows icons (.ico).
/// </summary>
public static class GameIcon
{
    /// <summary>Decodes the largest entry of <paramref name="ico" /> (a Windows .ico file) into
    /// raw RGBA pixels: width, height, 4 bytes per pixel rows first.</summary>
    public static (int Width, int Height, byte[] Pixels) DecodeLargest(byte[] ico)
    {
        // A file shorter than the 6-byte header, or with a reserved word other than 0 or a type
        // other than 1 (icon), is rejected before any directory read.
        var bytes = ico.AsSpan();
        if (bytes.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(bytes) != 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(bytes[2..]) != 1)
        {
            throw new FormatException("not an ICO: ICONDIR header");
        }
        var entries = BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]);
        if (entries == 0)
        {
            throw new FormatException("ICO without entries");
        }
        // Each directory entry is 16 bytes after the 6-byte header, so 3 entries need at least 54
        // bytes.
        if (bytes.Length < 6 + (16 * entries))
        {
            throw new FormatException("ICO directory truncated");
        }
        // The largest area wins; the bit depth breaks ties.
        var best = -1;
        // Starting below any possible score means entry 0 is always taken first, so best is a
        // valid index after the loop.
        var bestArea = -1L;
        for (var entry = 0; entry < entries; entry++)
        {
            var row = bytes.Slice(6 + (16 * entry), 16);
            // A stored width or height byte of 0 stands for 256.
            var width = row[0] is 0 ? 256 : row[0];
            var height = row[1] is 0 ? 256 : row[1];
            // Area times 64 plus bit count, so for equal areas the deeper image wins. For example,
            // 32x32 at 32 bits scores 65568 and 32x32 at 8 bits scores 65544.
            long area = ((long)width * height * 64) + BinaryPrimitives.ReadUInt16LittleEndian(row[6..]);
            // Strict comparison: among equal scores the earliest entry is kept.
            if (area > bestArea)
            {
                bestArea = area;
                best = entry;
            }
        }
        var (size, offset) = (
            (long)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(6 + (16 * best), 16)[8..]),
            (long)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(6 + (16 * best), 16)[12..]));
        // Written as size > length - offset so the sum cannot overflow. Once both checks pass,
        // both values fit in int for the casts below.
        if (offset > bytes.Length || size > bytes.Length - offset)
        {
            throw new FormatException("ICO entry lies outside the file");
        }
        return DecodeDib(bytes.Slice((int)offset, (int)size));
    }

    // BITMAPINFOHEADER followed by pixels, rows bottom-up, pixels stored BGR(A). 1-, 4- and
    // 8-bit images use the color table; every format below 32 bits uses the 1-bit mask next
    // to the pixels for transparency, while 32-bit images carry their alpha in the pixels.
    static (int, int, byte[]) DecodeDib(ReadOnlySpan<byte> dib)
    {
        // Some icons carry the image as PNG instead, which is not handled here.
        if (dib.Length >= 8 && dib[0] == 0x89 && dib[1] == 'P')
        {
            throw new NotSupportedException("PNG ICO entry not supported");
        }
        if (dib.Length < 40)
        {
            throw new FormatException("DIB header truncated");
        }
        var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(dib);
        if (size < 40 || size > dib.Length)
        {
            throw new FormatException($"DIB header size {size} out of range");
        }
        var width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
        // The stored height covers the color image plus the mask, so a 32x32 icon stores 64.
        var height = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]) / 2; // the mask doubles it
        var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
        var compression = (int)BinaryPrimitives.ReadUInt32LittleEndian(dib[16..]);
        // A count above int.MaxValue turns negative here, which the truncation check below
        // rejects.
        var usedColors = (int)BinaryPrimitives.ReadUInt32LittleEndian(dib[32..]);
        if (compression != 0 /* BI_RGB */)
        {
            throw new NotSupportedException($"DIB compression {compression} not supported");
        }
        if (bitCount is not (1 or 4 or 8 or 24 or 32))
        {
            throw new NotSupportedException($"{bitCount} bits/pixel not supported");
        }
        // This bound keeps width * height * 4 within int for the output array and offsets.
        if (width <= 0 || height <= 0 || (long)width * height * 4 > Array.MaxLength)
        {
            throw new FormatException($"DIB size {width}x{height} out of range");
        }
        // Zero colors used means a full table, for example 16 entries at 4 bits.
        var paletteEntries = bitCount <= 8 ? usedColors is 0 ? 1 << bitCount : usedColors : 0;
        // Rows are padded to whole 4-byte words, in pixels and in the mask.
        var rowBytesLong = (((long)width * bitCount) + 31) / 32 * 4;
        var maskRowBytesLong = ((long)width + 31) / 32 * 4;
        // Computed in long so that a large palette or height cannot wrap past the length check.
        if (paletteEntries < 0 ||
            size + (paletteEntries * 4L) + ((rowBytesLong + maskRowBytesLong) * height) > dib.Length)
        {
            throw new FormatException("DIB data truncated");
        }
        var rowBytes = (int)rowBytesLong;
        var maskRowBytes = (int)maskRowBytesLong;
        var palette = dib.Slice(size, paletteEntries * 4);
        var pixels = dib.Slice(size + (paletteEntries * 4), rowBytes * height);
        var mask = dib.Slice(size + (paletteEntries * 4) + (rowBytes * height), maskRowBytes * height);
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            // Stored rows run bottom-up, so output row y reads stored row height-1-y.
            var row = pixels.Slice((height - 1 - y) * rowBytes, rowBytes);
            var maskRow = mask.Slice((height - 1 - y) * maskRowBytes, maskRowBytes);
            for (var x = 0; x < width; x++)
            {
                var offset = ((y * width) + x) * 4;
                byte blue;
                byte green;
                byte red;
                // The color table is BGR0 — reserved byte, no alpha.
                byte alpha = 0xFF;
                if (bitCount <= 8)
                {
                    var bit = x * bitCount;
                    // The leftmost pixel sits in the high bits of each byte. At 4 bits, x=0 shifts
                    // by 4 and x=1 by 0.
                    var index = (row[bit >> 3] >> (8 - bitCount - (bit & 7))) & ((1 << bitCount) - 1);
                    // A table shortened by its used-colors count can be smaller than the index
                    // range.
                    if (index >= paletteEntries)
                    {
                        throw new FormatException($"color index {index} outside the color table");
                    }
                    (blue, green, red) = (palette[index * 4], palette[(index * 4) + 1], palette[(index * 4) + 2]);
                }
                else
                {
                    // 3 bytes per pixel at 24 bits, 4 at 32.
                    var pixel = x * (bitCount / 8);
                    (blue, green, red) = (row[pixel], row[pixel + 1], row[pixel + 2]);
                    if (bitCount == 32)
                    {
                        alpha = row[pixel + 3];
                    }
                }
                // Mask bits are read most significant first; a set bit makes the pixel fully
                // transparent.
                if (bitCount < 32 && ((maskRow[x >> 3] >> (7 - (x & 7))) & 1) is not 0)
                {
                    // A 32-bit icon's transparency is its alpha channel; the others use the mask.
                    alpha = 0;
                }
                // Written in R, G, B, A order, as DecodeLargest documents.
                bgra[offset] = red;
                bgra[offset + 1] = green;
                bgra[offset + 2] = blue;
                bgra[offset + 3] = alpha;
            }
        }
        return (width, height, bgra);
    }
}
