// Imports a .bmp file as a texture object that scripts can draw, the way the engine's
// StaticImportTexture did: the object lands in its own package under the given name.
// Only uncompressed 8-bit palettised bitmaps with power-of-two sides are handled; PCX,
// 24-bit images and "_A##" animation frame chaining are rejected as not ported.
namespace ZALMERA.UEScript
{
    using System;
    using System.IO;
    using UELib.Core;

    public static class UETextureImport
    {
        /// <summary>
        /// Package that every texture created through CreateTextureFromBMP is placed in; the
        /// published path is this name, a dot and the texture name.
        /// </summary>
        public const string SavePicsPackage = "SavePics";

        /// <summary>
        /// A null or empty texture name becomes "None", and a null file name becomes an empty one,
        /// which StaticImportTexture rejects before touching the disk.
        /// </summary>
        public static UEObject CreateTextureFromBMP(UEInterpreter interp, string texName, string fileName,
                                                    string workingDir, Action<string> log)
            => StaticImportTexture(interp, SavePicsPackage, texName is null or "" ? "None" : texName, fileName ?? "", workingDir, log);

        // A relative file name resolves against the working directory.
        private static UEObject StaticImportTexture(UEInterpreter interp, string package, string name,
                                                    string fileName, string workingDir, Action<string> log)
        {
            if (fileName.Length == 0)
            {
                log?.Invoke($"import_texture name={name} file= — empty name: no factories for it");
                return Fail(fileName, log);
            }

            log?.Invoke("FactoryCreateBinary: Texture with EngineTextureFactory (0 0 " + fileName + ")");
            var path = ResolveLikeWindows(workingDir, fileName);
            if (path == null) return Fail(fileName, log);
            // Only a null result from FactoryCreateBinary becomes the not-found failure; its
            // NotSupportedException and any exception from reading the file reach the caller.
            return FactoryCreateBinary(interp, package, name, File.ReadAllBytes(path), log) ?? Fail(fileName, log);
        }

        private static UEObject Fail(string fileName, Action<string> log)
        {
            log?.Invoke("import_texture NoFindImport file=" + fileName);
            return null;
        }

        // Backslashes become slashes before the path is looked up in the install.
        private static string ResolveLikeWindows(string workingDir, string fileName)
        {
            var p = fileName.Replace('\\', '/');
            // A relative path is joined to the working directory, or to "." when none is given,
            // and normalised: "Pics\shot.bmp" under "/game/System" becomes
            // "/game/System/Pics/shot.bmp" before the install lookup.
            return UEInstallPath.File(Path.IsPathRooted(p) ? p : Path.GetFullPath(Path.Combine(workingDir ?? ".", p)));
        }

        private static int I32(byte[] b, int o) => BitConverter.ToInt32(b, o);
        private static int U16(byte[] b, int o) => b[o] | (b[o + 1] << 8);

        /// <summary>
        /// 256 gives 8 and 1 gives 0; the loop stops at the first power of two that is at least x.
        /// </summary>
        private static int CeilLogTwo(int x)
        {
            int bits = 0;
            while ((1 << bits) < x)
                bits++;
            return bits;
        }

        internal static UEObject FactoryCreateBinary(UEInterpreter interp, string package, string name,
                                                     byte[] data, Action<string> log)
        {
            int n = data.Length;

            // 54 bytes is the 14-byte file header plus the 40-byte info header that the fixed
            // offsets below read from, and the file must start with "BM".
            if (n < 54 || data[0] != 'B' || data[1] != 'M')
            {
                // A leading 0x0A in a file of at least 128 bytes, the PCX header size, throws
                // instead of being logged as a bad format.
                if (n >= 128 && data[0] == 0x0A)
                    throw new NotSupportedException($"CreateTextureFromBMP {name}: PCX branch of EngineTextureFactory (0x10425e3f) not ported — scripts load only .bmp, §8");
                log?.Invoke("Bad image format for texture import");
                return null;
            }

            int Iw = I32(data, 18), Ih = I32(data, 22);
            // x & (x - 1) clears the lowest set bit, so it is zero only for powers of two: 64
            // passes, 96 & 95 = 64 fails, and a zero or negative height fails first.
            if (Iw <= 0 || Ih <= 0 || (Iw & (Iw - 1)) != 0 || (Ih & (Ih - 1)) != 0)
            {
                log?.Invoke("Texture dimensions are not powers of two");
                return null;
            }
            if (I32(data, 30) != 0)
            {
                log?.Invoke("RLE compression of BMP images not supported");
                return null;
            }

            int planes = U16(data, 26), bpp = U16(data, 28);
            // 24-bit images throw, while any other combination besides one plane at 8 bits is only
            // logged and answered with null.
            if (planes == 1 && bpp == 24)
                throw new NotSupportedException($"CreateTextureFromBMP {name}: 24-bit BMP (0x10425d06, TEXF_RGBA8) not ported — all shipped snapshots are 8-bit, §8");
            if (planes != 1 || bpp != 8)
            {
                log?.Invoke($"BMP uses an unsupported format ({planes}/{bpp})");
                return null;
            }

            // The colours-used count at offset 46 sets how many palette entries are read; 0 or 256
            // and up means all 256, 16 reads 16, each four bytes from offset 54.
            var palSrc = I32(data, 46); if (palSrc == 0 || palSrc >= 256) palSrc = 256;
            if (palSrc > 0 && 54L + palSrc * 4L > n)
            {
                log?.Invoke("BMP palette lies outside the file");
                return null;
            }
            // Rows are padded to four bytes, so width 6 gives stride 8; the last row starts at
            // pixelOff + (Ih - 1) * stride and needs Iw bytes, computed in long.
            long pixelOff = I32(data, 10), pixelStride = ((long)Iw + 3) & ~3L;
            if (pixelOff < 0 || pixelOff + (Ih - 1L) * pixelStride + Iw > n)
            {
                log?.Invoke("BMP pixel data lies outside the file");
                return null;
            }

            var cls = ZALMERA.Core.UEClassRegistry.Shared.Find("Texture") ?? throw new InvalidOperationException("CreateTextureFromBMP: class Engine.Texture not found");

            // An existing object of the same name is reused and reset to its class defaults.
            var t = UERuntimeTextures.ObjectFor(package, name, () => new UEObject { Class = cls, Interp = interp });
            // Properties are cleared and the class set before LoadDefaults, so nothing from an
            // earlier import survives and defaults come from Texture; the size fields below
            // override them.
            t.Props.Clear();
            t.Class = cls;
            t.LoadDefaults();
            t.OuterPath = package;
            t.Props["Name"] = new UEName(name);
            t.Props["USize"] = Iw;
            t.Props["UClamp"] = Iw;
            t.Props["VSize"] = Ih;
            t.Props["VClamp"] = Ih;
            t.Props["UBits"] = (byte)CeilLogTwo(Iw);
            t.Props["VBits"] = (byte)CeilLogTwo(Ih);
            var pal = new byte[256 * 4];
            for (int i = 0; i < 256; i++)
            {
                if (i < palSrc)
                {
                    int o = 54 + (i << 2);
                    pal[4*i+0] = data[o+2]; pal[4*i+1] = data[o+1]; pal[4*i+2] = data[o]; // BGR in the file, RGB here
                }
                pal[4*i+3] = 0xFF;
            }
            int rowOff = I32(data, 10), rowStride = (Iw + 3) & ~3;
            // One byte per pixel without row padding; file row y lands at row Ih - 1 - y, so idx
            // starts with the top row.
            var idx = new byte[Iw * Ih];
            for (int y = 0; y < Ih; y++) // rows are stored bottom-up
                Buffer.BlockCopy(data, rowOff + y * rowStride, idx, (Ih - 1 - y) * Iw, Iw);

            // Names ending in "_A" or "_a" and two digits, such as "Fire_a01", throw here, after
            // the object was reset and filled but before anything is published.
            if (name.Length >= 4 && name[^4] == '_' && char.ToUpperInvariant(name[^3]) == 'A' && char.IsDigit(name[^2]) && char.IsDigit(name[^1]))
                throw new NotSupportedException($"CreateTextureFromBMP {name}: animation frame chaining \"_A##\" (0x104260dc..0x1042623d) not ported, §8");

            // Masked when palette entry 0 is magenta and at least one pixel uses it.
            bool masked = pal[0] == 0xFF && pal[1] == 0 && pal[2] == 0xFF && pal[3] == 0xFF && Array.IndexOf(idx, (byte)0) >= 0;
            t.Props["bMasked"] = masked;

            // Index and palette buffers are published under "package.name", for example
            // "SavePics.Shot1"; the caller receives the Texture object, not this result.
            var rt = UERuntimeTextures.Publish($"{package}.{name}", Iw, Ih, idx, pal, masked);
            log?.Invoke($"import_texture {rt.Path} {Iw}x{Ih} masked={masked} v={rt.Version}");
            return t;
        }
    }
}
