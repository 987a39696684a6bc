// Stand-in for the UELib library, written for this project: the engine objects of Unreal Engine 1
// packages that the project reads (textures, palettes, fonts, sounds, music).
using UELib.Core;

namespace UELib.Core
{
    /// <summary>
    /// A lazy array as stored: a skip offset (from version 62), a compact count and the bytes. The
    /// bytes stay in the file until LoadData.
    /// </summary>
    public sealed class UBulkData
    {
        /// <summary>The absolute file offset of the first byte.</summary>
        public long StorageOffset { get; private set; }
        public long StorageSize { get; private set; }
        public byte[] ElementData { get; private set; }

        internal static UBulkData Read(PackageReader r)
        {
            if (r.Version > 61)
                r.Int32(); // the offset past the array
            int count = r.Index();
            var d = new UBulkData { StorageOffset = r.Pos, StorageSize = count };
            r.Skip(count);
            return d;
        }

        /// <summary>Copies the bytes from the package stream; the stream's position is kept.</summary>
        public void LoadData(UPackageStream stream)
        {
            var data = new byte[StorageSize];
            long saved = stream.AbsolutePosition;
            try
            {
                stream.AbsolutePosition = StorageOffset;
                if (stream.EndianAgnosticRead(data, 0, data.Length) != data.Length)
                    throw new EndOfStreamException("bulk data runs past the end of the package");
            }
            finally
            {
                stream.AbsolutePosition = saved;
            }
            ElementData = data;
        }
    }

    public class USound : UObject
    {
        public UName FileType { get; private set; }
        public UBulkData RawData { get; private set; }

        /// <summary>The absolute offset of the object's serialized data.</summary>
        public long GetBufferPosition() => ExportTable?.SerialOffset ?? 0;
        public long GetBufferSize() => ExportTable?.SerialSize ?? 0;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            FileType = r.Name();
            RawData = UBulkData.Read(r);
        }
    }

    public class UMusic : UObject
    {
        public UName FileType { get; private set; }
        public UBulkData RawData { get; private set; }

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            FileType = r.Name();
            RawData = UBulkData.Read(r);
        }
    }
}

namespace UELib.Engine
{
    public static class UBitmapMaterial
    {
        public enum TextureFormat
        {
            TEXF_P8 = 0,
            TEXF_RGBA7 = 1,
            TEXF_RGB16 = 2,
            TEXF_DXT1 = 3,
            TEXF_RGB8 = 4,
            TEXF_RGBA8 = 5,
        }
    }

    public struct UColor
    {
        public byte R, G, B, A;
    }

    public sealed class MipMap
    {
        public UBulkData Data { get; internal set; }
        public int USize { get; internal set; }
        public int VSize { get; internal set; }
    }

    public class UTexture : UObject
    {
        public List<MipMap> Mips { get; private set; }
        /// <summary>The texture's Palette property; null when it has none.</summary>
        public UPalette Palette { get; private set; }
        /// <summary>The Format property; P8 when absent.</summary>
        public UBitmapMaterial.TextureFormat Format { get; private set; }

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            var fmt = Properties.Find("Format");
            if (fmt != null && fmt.Type == Types.PropertyType.ByteProperty)
                Format = (UBitmapMaterial.TextureFormat)fmt.RawValue[0];
            var pal = Properties.Find("Palette");
            if (pal != null && pal.RawValue.Length > 0)
                Palette = new PackageReader(Package, pal.RawValue).Object() as UPalette;
            int count = r.Index();
            Mips = new List<MipMap>(count);
            for (int i = 0; i < count; i++)
            {
                var m = new MipMap { Data = UBulkData.Read(r) };
                m.USize = r.Int32();
                m.VSize = r.Int32();
                r.Byte(); // UBits
                r.Byte(); // VBits
                Mips.Add(m);
            }
        }
    }

    public class UPalette : UObject
    {
        public List<UColor> Colors { get; private set; }

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            int count = r.Index();
            Colors = new List<UColor>(count);
            for (int i = 0; i < count; i++)
                Colors.Add(new UColor { R = r.Byte(), G = r.Byte(), B = r.Byte(), A = r.Byte() });
        }
    }

    public sealed class FontCharacter
    {
        public int TextureIndex { get; internal set; }
        public int StartU { get; internal set; }
        public int StartV { get; internal set; }
        public int USize { get; internal set; }
        public int VSize { get; internal set; }
        public int VerticalOffset { get; internal set; }
    }

    /// <summary>A page font; its pages are flattened so that a character's index is its code.</summary>
    public class UFont : UObject
    {
        public List<FontCharacter> Characters { get; private set; }
        /// <summary>The page textures; TextureIndex indexes into this list.</summary>
        public List<UTexture> Textures { get; private set; }
        public int Kerning { get; private set; }

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            int pages = r.Index();
            var textures = new List<UTexture>(pages);
            var pageChars = new List<List<FontCharacter>>(pages);
            for (int p = 0; p < pages; p++)
            {
                textures.Add(r.Object() as UTexture);
                int n = r.Index();
                var list = new List<FontCharacter>(n);
                for (int i = 0; i < n; i++)
                {
                    list.Add(new FontCharacter
                    {
                        TextureIndex = p,
                        StartU = r.Int32(),
                        StartV = r.Int32(),
                        USize = r.Int32(),
                        VSize = r.Int32(),
                    });
                }
                pageChars.Add(list);
            }
            int perPage = r.Int32();
            // Page p holds the codes from p * CharactersPerPage on; codes a page leaves out stay
            // empty characters of that page.
            var chars = new List<FontCharacter>();
            for (int p = 0; p < pages; p++)
            {
                if (perPage > 0)
                {
                    while (chars.Count < p * perPage)
                        chars.Add(new FontCharacter { TextureIndex = chars.Count / perPage });
                }
                chars.AddRange(pageChars[p]);
            }
            // The character remap table (from version 69) is not needed by the project.
            if (pages > 0)
            {
                Textures = textures;
                Characters = chars;
            }
        }
    }
}
