/*
 * Writes an RGBA image as a PNG: the signature, an IHDR header, one zlib-compressed IDAT holding
 * every row, and an empty IEND, each chunk framed by its big-endian length and a CRC-32.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Runtime.CompilerServices;

namespace HPEngine;

/// <summary>Minimal PNG writer for debug captures.</summary>
internal static class Png
{
    private static uint[] _t;

    public static void Write(string path, int w, int h, byte[] rgba)
    {
        using var f = File.Create(path);
        f.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BE(ihdr, 0, w); BE(ihdr, 4, h);
        // Bit depth 8 with colour type 6 means four 8-bit channels; the compression, filter and
        // interlace bytes stay zero.
        ihdr[8] = 8; ihdr[9] = 6; // RGBA
        Chunk(f, "IHDR", ihdr);
        using var raw = new MemoryStream();
        // leaveOpen keeps raw usable after z is disposed, and that disposal flushes the deflate
        // data before ToArray.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int y = 0; y < h; y++) { z.WriteByte(0); z.Write(rgba, y * w * 4, w * 4); }
        Chunk(f, "IDAT", raw.ToArray());
        Chunk(f, "IEND", []);
    }

    private static uint Crc(byte[] d)
    {
        // The 256-entry table for the reflected polynomial 0xEDB88320 is built on the first call
        // and reused after that.
        if (_t == null)
        {
            _t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                _t[n] = c;
            }
        }
        uint crc = 0xFFFFFFFF;
        foreach (byte b in d) crc = _t[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }
    private static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4]; BE(len, 0, data.Length); s.Write(len);
        var td = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, 0, 4, td, 0);
        data.CopyTo(td, 4); s.Write(td);
        // The CRC covers the type and the data but not the length.
        var crc = new byte[4]; BE(crc, 0, (int)Crc(td)); s.Write(crc);
    }
}
