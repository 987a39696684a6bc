// Stand-in for the UELib library, written for this project: the base object, names and the
// tagged default properties of Unreal Engine 1 packages.
using System.Globalization;
using System.Text;
using UELib.Flags;
using UELib.Types;

namespace UELib.Core
{
    /// <summary>A name from the package's name table.</summary>
    public sealed class UName
    {
        private readonly string _text;

        public UName(string text) => _text = text ?? "None";

        internal bool IsNone() => string.Equals(_text, "None", StringComparison.OrdinalIgnoreCase);

        public override string ToString() => _text;

        public static implicit operator string(UName name) => name?._text;

        // Names compare by text, ignoring case, as the engine's names do.
        public override bool Equals(object obj) => obj is UName n && string.Equals(_text, n._text, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_text);
        public static bool operator ==(UName a, UName b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(UName a, UName b) => !(a == b);
    }

    /// <summary>A list as stored in packages (a compact count, then the elements).</summary>
    public class UArray<T> : List<T>
    {
    }

    /// <summary>The record stream type given to Load&lt;T&gt;: the object is read from its export data.</summary>
    public class UObjectRecordStream
    {
    }

    /// <summary>Holds nothing the project uses; present for a static import.</summary>
    public static class UMetaObject
    {
    }

    /// <summary>An object of a package: an export, an import placeholder or the package itself.</summary>
    public class UObject
    {
        internal UName NameInternal;
        private readonly object _loadLock = new();
        private volatile bool _deserialized;

        public UName Name => NameInternal;
        public UObject Outer { get; internal set; }
        public UClass Class { get; internal set; }
        public UnrealPackage Package { get; internal set; }
        /// <summary>The tagged properties (for a class, its defaults); null until deserialized.</summary>
        public UDefaultPropertiesCollection Properties { get; internal set; }
        /// <summary>Set on import placeholders only.</summary>
        public UImportTableItem ImportTable { get; internal set; }
        /// <summary>Set on export objects only.</summary>
        public UExportTableItem ExportTable { get; internal set; }

        public bool HasObjectFlag(ObjectFlagsLO flag) => ((ExportTable?.ObjectFlags ?? 0) & (ulong)flag) != 0;

        /// <summary>The full dotted path from the outermost package down to this object.</summary>
        public string GetPath()
        {
            var sb = new StringBuilder(Name.ToString());
            for (var o = Outer; o != null; o = o.Outer)
                sb.Insert(0, o.Name + ".");
            return sb.ToString();
        }

        /// <summary>Reads the object from its export data, once; imports have nothing to read.</summary>
        public void BeginDeserializing()
        {
            if (_deserialized || ExportTable == null)
                return;
            lock (_loadLock)
            {
                if (_deserialized)
                    return;
                // Marked first, so a reference cycle back to this object does not re-enter.
                _deserialized = true;
                var e = ExportTable;
                var r = new PackageReader(Package, e.SerialOffset, e.SerialOffset + e.SerialSize);
                Deserialize(r);
            }
        }

        public void Load<T>() where T : UObjectRecordStream => BeginDeserializing();

        internal virtual void Deserialize(PackageReader r)
        {
            if ((ExportTable.ObjectFlags & RF_HasStack) != 0)
            {
                int node = r.Index();
                r.Index(); // the state node
                r.UInt64(); // the probe mask
                r.Int32(); // the latent action
                if (node != 0)
                    r.Index(); // the code offset
            }
            if (this is not UClass)
                Properties = UDefaultPropertiesCollection.Read(r, this);
        }

        internal const ulong RF_HasStack = 0x02000000;

        /// <summary>Every tag with that name (ignoring case): its array index and value bytes.</summary>
        public IEnumerable<KeyValuePair<int, byte[]>> GetRawPropertyValueBytesAll(string name)
        {
            BeginDeserializing();
            if (Properties == null)
                yield break;
            foreach (var p in Properties)
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    yield return new KeyValuePair<int, byte[]>(p.ArrayIndex, p.RawValue);
            }
        }

        /// <summary>The value bytes of the first tag with that name, or null.</summary>
        public byte[] GetRawPropertyValueBytes(string name)
        {
            foreach (var kv in GetRawPropertyValueBytesAll(name))
                return kv.Value;
            return null;
        }

        public override string ToString() => Name?.ToString();
    }

    /// <summary>One tagged property as stored in a package.</summary>
    public sealed class UDefaultProperty
    {
        private readonly UObject _owner;
        private string _value;

        internal UDefaultProperty(UObject owner) => _owner = owner;

        public UName Name { get; internal set; }
        public PropertyType Type { get; internal set; }
        public UName StructName { get; internal set; }
        public int Size { get; internal set; }
        public int ArrayIndex { get; internal set; }
        /// <summary>The value of a bool tag; null for other tags.</summary>
        public bool? BoolValue { get; internal set; }
        internal byte[] RawValue;

        /// <summary>The value as text, decoded on first use.</summary>
        public string Value => _value ??= DecodeValue();

        public override string ToString() => Name + "=" + Value;

        private string DecodeValue()
        {
            var pkg = _owner.Package;
            var b = RawValue;
            try
            {
                switch (Type)
                {
                    case PropertyType.BoolProperty:
                        return BoolValue == true ? "true" : "false";
                    case PropertyType.ByteProperty:
                        return b[0].ToString(CultureInfo.InvariantCulture);
                    case PropertyType.IntProperty:
                        return BitConverter.ToInt32(b, 0).ToString(CultureInfo.InvariantCulture);
                    case PropertyType.FloatProperty:
                        return BitConverter.ToSingle(b, 0).ToString(CultureInfo.InvariantCulture);
                    case PropertyType.NameProperty:
                        return new PackageReader(pkg, b).Name().ToString();
                    case PropertyType.ObjectProperty:
                    case PropertyType.ClassProperty:
                        return ObjectText(pkg, new PackageReader(pkg, b).Index());
                    case PropertyType.StrProperty:
                    case PropertyType.StringProperty:
                        return Quote(StringOf(b));
                    case PropertyType.StructProperty:
                        return StructText(b);
                    default:
                        return "";
                }
            }
            catch (Exception)
            {
                // A value that cannot be decoded reads as empty text.
                return "";
            }
        }

        // Class'Pkg.Group.Name' for a referenced object, None for index 0.
        private static string ObjectText(UnrealPackage pkg, int index)
        {
            var item = pkg.GetTableItem(index);
            if (item == null)
                return "None";
            // An import's path starts at its outermost package; an export's at this package.
            string path = item is UImportTableItem ? item.GetPath() : pkg.PackageName + "." + item.GetPath();
            return (item.ClassName?.ToString() ?? "Class") + "'" + path + "'";
        }

        private static string StringOf(byte[] b)
        {
            return new PackageReader(null, b).String();
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '\\' || c == '"')
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        private string StructText(byte[] b)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (StructName?.ToString()?.ToLowerInvariant())
            {
                case "color" when b.Length >= 4:
                    return $"(R={b[0]},G={b[1]},B={b[2]},A={b[3]})";
                case "vector" when b.Length >= 12:
                    return string.Format(inv, "(X={0},Y={1},Z={2})", BitConverter.ToSingle(b, 0),
                        BitConverter.ToSingle(b, 4), BitConverter.ToSingle(b, 8));
                case "rotator" when b.Length >= 12:
                    return string.Format(inv, "(Pitch={0},Yaw={1},Roll={2})", BitConverter.ToInt32(b, 0),
                        BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8));
                default:
                    return "()";
            }
        }
    }

    /// <summary>The tagged properties of an object, in stored order.</summary>
    public sealed class UDefaultPropertiesCollection : List<UDefaultProperty>
    {
        /// <summary>The first tag with that name (ignoring case), or null.</summary>
        public UDefaultProperty Find(string name)
        {
            foreach (var p in this)
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return null;
        }

        /// <summary>Reads tags up to the "None" name.</summary>
        internal static UDefaultPropertiesCollection Read(PackageReader r, UObject owner)
        {
            var list = new UDefaultPropertiesCollection();
            while (true)
            {
                var name = r.Name();
                if (name.IsNone())
                    return list;
                byte info = r.Byte();
                var p = new UDefaultProperty(owner) { Name = name, Type = (PropertyType)(info & 0x0F) };
                if (p.Type == PropertyType.StructProperty)
                    p.StructName = r.Name();
                int size = ((info >> 4) & 7) switch
                {
                    0 => 1,
                    1 => 2,
                    2 => 4,
                    3 => 12,
                    4 => 16,
                    5 => r.Byte(),
                    6 => r.UInt16(),
                    _ => r.Int32(),
                };
                bool arrayBit = (info & 0x80) != 0;
                if (p.Type == PropertyType.BoolProperty)
                {
                    p.BoolValue = arrayBit;
                    size = 0;
                }
                else if (arrayBit)
                {
                    int b0 = r.Byte();
                    if ((b0 & 0x80) == 0)
                        p.ArrayIndex = b0;
                    else if ((b0 & 0xC0) == 0x80)
                        p.ArrayIndex = ((b0 & 0x7F) << 8) | r.Byte();
                    else
                        p.ArrayIndex = ((b0 & 0x3F) << 24) | (r.Byte() << 16) | (r.Byte() << 8) | r.Byte();
                }
                p.Size = size;
                p.RawValue = r.Bytes(size);
                list.Add(p);
            }
        }
    }

    /// <summary>Flag bits as stored, with named tests through the enum.</summary>
    public readonly struct UnrealFlags<TEnum> where TEnum : struct, Enum
    {
        private readonly ulong _bits;
        private readonly Func<TEnum, ulong> _map;

        internal UnrealFlags(ulong bits, Func<TEnum, ulong> map)
        {
            _bits = bits;
            _map = map;
        }

        /// <summary>True when the flag's stored bit is set; a flag with no bit is never set.</summary>
        public bool HasFlag(TEnum flag)
        {
            ulong bit = _map?.Invoke(flag) ?? 0;
            return bit != 0 && (_bits & bit) != 0;
        }

        public static implicit operator ulong(UnrealFlags<TEnum> f) => f._bits;

        public override string ToString() => "0x" + _bits.ToString("X8", CultureInfo.InvariantCulture);
    }

    public static class UnrealFlagsExtensions
    {
        /// <summary>True when every bit of flags is set in value.</summary>
        public static bool HasFlags(this uint value, uint flags) => (value & flags) == flags;
    }
}
