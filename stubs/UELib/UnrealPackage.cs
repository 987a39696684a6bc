// Stand-in for the UELib library, written for this project: reads Unreal Engine 1 packages
// (versions 61 to 76) with only the members the project's code uses.
using System.Globalization;
using System.Text;
using UELib.Core;
using UELib.Engine;

namespace UELib
{
    /// <summary>Opens packages: the header and the name, import and export tables are read at once.</summary>
    public static class UnrealLoader
    {
        public static UnrealPackage LoadPackage(string path, FileAccess access = FileAccess.Read)
        {
            var data = File.ReadAllBytes(path);
            var pkg = new UnrealPackage(Path.GetFullPath(path), data);
            pkg.ReadTables();
            return pkg;
        }

        // Functions with a native index, by index, from every package deserialized so far; used
        // to name native call tokens.
        private static readonly Dictionary<int, UFunction> s_natives = new();

        internal static void NoteNative(UFunction fn)
        {
            lock (s_natives)
                s_natives.TryAdd(fn.NativeToken, fn);
        }

        internal static UFunction FindNative(int index)
        {
            lock (s_natives)
                return s_natives.TryGetValue(index, out var fn) ? fn : null;
        }
    }

    /// <summary>The whole file, kept in memory; callers read bulk data from it at any offset.</summary>
    public sealed class UPackageStream
    {
        internal readonly byte[] Data;

        internal UPackageStream(byte[] data) => Data = data;

        public long AbsolutePosition { get; set; }

        /// <summary>Copies up to count bytes from AbsolutePosition on and advances it.</summary>
        public int EndianAgnosticRead(byte[] buffer, int index, int count)
        {
            long pos = AbsolutePosition;
            int n = (int)Math.Max(0, Math.Min(count, Data.Length - pos));
            if (n > 0)
                Buffer.BlockCopy(Data, (int)pos, buffer, index, n);
            AbsolutePosition = pos + n;
            return n;
        }
    }

    public sealed class UNameTableItem
    {
        public string Name { get; internal set; }
    }

    /// <summary>A row of the import or export table.</summary>
    public abstract class UObjectTableItem
    {
        internal UnrealPackage Owner;

        public UName ObjectName { get; internal set; }
        public UName ClassName { get; internal set; }
        /// <summary>The raw package index of the outer: exports 1-based, imports -(i+1), 0 for none.</summary>
        public int OuterIndex { get; internal set; }
        /// <summary>The position in its own table.</summary>
        public int Index { get; internal set; }
        /// <summary>Null until the package is initialised with Construct.</summary>
        public UObject Object { get; internal set; }

        public UObjectTableItem Outer => Owner.GetTableItem(OuterIndex);
        public UObjectTableItem OuterTable => Outer;

        /// <summary>The outer chain and the name, joined by dots.</summary>
        public string GetPath()
        {
            var sb = new StringBuilder(ObjectName.ToString());
            for (var o = Outer; o != null; o = o.Outer)
                sb.Insert(0, o.ObjectName + ".");
            return sb.ToString();
        }

        public override string ToString() => ObjectName?.ToString();
    }

    public sealed class UExportTableItem : UObjectTableItem
    {
        internal int ClassIndex;
        /// <summary>Raw RF_ flag bits.</summary>
        public ulong ObjectFlags { get; internal set; }
        /// <summary>Absolute file offset of the export's data.</summary>
        public int SerialOffset { get; internal set; }
        public int SerialSize { get; internal set; }

        /// <summary>The class's table item; null when the export is itself a class.</summary>
        public UObjectTableItem Class => Owner.GetTableItem(ClassIndex);
    }

    public sealed class UImportTableItem : UObjectTableItem
    {
        /// <summary>The package of the import's class, e.g. "Core".</summary>
        public UName PackageName { get; internal set; }
    }

    public sealed class UnrealPackage
    {
        private const uint Signature = 0x9E2A83C1;

        [Flags]
        public enum InitFlags
        {
            Construct = 0x1,
            Deserialize = 0x2,
            Link = 0x4,
            RegisterClasses = 0x8,
            All = Construct | Deserialize | Link | RegisterClasses,
        }

        internal readonly byte[] Data;

        internal UnrealPackage(string fullPath, byte[] data)
        {
            Data = data;
            FullPackageName = fullPath;
            PackageName = Path.GetFileNameWithoutExtension(fullPath);
            PackageDirectory = Path.GetDirectoryName(fullPath);
            Stream = new UPackageStream(data);
        }

        public string PackageName { get; }
        public string FullPackageName { get; }
        public string PackageDirectory { get; }
        public UPackageStream Stream { get; }

        public ushort Version { get; private set; }
        /// <summary>The package GUID as 32 upper-case hex digits (its four 32-bit parts in order).</summary>
        public string GUID { get; private set; }

        public List<UNameTableItem> Names { get; } = new();
        public List<UImportTableItem> Imports { get; } = new();
        public List<UExportTableItem> Exports { get; } = new();

        // The object standing for this package as the outermost outer of its exports.
        internal UObject PackageObject;
        private readonly Dictionary<string, Type> _classTypes = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _initLock = new();
        private bool _constructed, _registered;

        internal void ReadTables()
        {
            var r = new PackageReader(this, 0, Data.Length);
            if (r.UInt32() != Signature)
                throw new InvalidDataException(FullPackageName + " is not an Unreal package");
            Version = r.UInt16();
            r.UInt16(); // the licensee version
            r.UInt32(); // the package flags
            int nameCount = r.Int32(), nameOffset = r.Int32();
            int exportCount = r.Int32(), exportOffset = r.Int32();
            int importCount = r.Int32(), importOffset = r.Int32();
            if (Version < 68)
            {
                // The heritage table lists the package's GUIDs; the last is the current one.
                int heritageCount = r.Int32(), heritageOffset = r.Int32();
                if (heritageCount > 0)
                {
                    var h = new PackageReader(this, heritageOffset + (heritageCount - 1) * 16, Data.Length);
                    GUID = h.Guid();
                }
            }
            else
            {
                GUID = r.Guid();
                // The generations are not needed.
            }

            var n = new PackageReader(this, nameOffset, Data.Length);
            for (int i = 0; i < nameCount; i++)
            {
                string s = Version < 64 ? n.CString() : n.String();
                Names.Add(new UNameTableItem { Name = s });
                n.UInt32(); // the name's flags
            }

            var im = new PackageReader(this, importOffset, Data.Length);
            for (int i = 0; i < importCount; i++)
            {
                var item = new UImportTableItem { Owner = this, Index = i };
                item.PackageName = im.Name();
                item.ClassName = im.Name();
                item.OuterIndex = im.Int32();
                item.ObjectName = im.Name();
                Imports.Add(item);
            }

            var ex = new PackageReader(this, exportOffset, Data.Length);
            for (int i = 0; i < exportCount; i++)
            {
                var item = new UExportTableItem { Owner = this, Index = i };
                item.ClassIndex = ex.Index();
                ex.Index(); // the super
                item.OuterIndex = ex.Int32();
                item.ObjectName = ex.Name();
                item.ObjectFlags = ex.UInt32();
                item.SerialSize = ex.Index();
                item.SerialOffset = item.SerialSize > 0 ? ex.Index() : 0;
                Exports.Add(item);
            }
            foreach (var e in Exports)
                e.ClassName = e.ClassIndex == 0 ? new UName("Class") : GetTableItem(e.ClassIndex)?.ObjectName;
        }

        /// <summary>The table item of a raw package index: exports 1-based, imports -(i+1).</summary>
        internal UObjectTableItem GetTableItem(int index)
        {
            if (index > 0 && index <= Exports.Count)
                return Exports[index - 1];
            if (index < 0 && -index <= Imports.Count)
                return Imports[-index - 1];
            return null;
        }

        internal UObject GetIndexObject(int index) => GetTableItem(index)?.Object;

        internal UName GetName(int index)
        {
            if (index < 0 || index >= Names.Count)
                throw new InvalidDataException($"name index {index} out of range in {PackageName}");
            return new UName(Names[index].Name);
        }

        /// <summary>Exports of this class name are constructed as the given type.</summary>
        public void AddClassType(string className, Type type) => _classTypes[className] = type;

        public void InitializePackage(InitFlags flags = InitFlags.All)
        {
            lock (_initLock)
            {
                if ((flags & InitFlags.RegisterClasses) != 0)
                    RegisterEngineClasses();
                if ((flags & InitFlags.Construct) != 0 && !_constructed)
                    Construct();
                if ((flags & InitFlags.Deserialize) != 0 && _constructed)
                {
                    // Script objects are read eagerly; everything else when a caller asks.
                    foreach (var e in Exports)
                    {
                        if (e.Object is UField)
                        {
                            try { e.Object.BeginDeserializing(); }
                            catch (Exception) { } // a script object that fails to read keeps what it read
                        }
                    }
                }
                // References are resolved while deserializing, as every object exists by then.
            }
        }

        private void RegisterEngineClasses()
        {
            if (_registered)
                return;
            _registered = true;
            _classTypes.TryAdd("Sound", typeof(USound));
            _classTypes.TryAdd("Music", typeof(UMusic));
            _classTypes.TryAdd("Texture", typeof(UTexture));
            _classTypes.TryAdd("Palette", typeof(UPalette));
            _classTypes.TryAdd("Font", typeof(UFont));
        }

        private static readonly Dictionary<string, Type> s_coreTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Class"] = typeof(UClass),
            ["State"] = typeof(UState),
            ["Function"] = typeof(UFunction),
            ["Struct"] = typeof(UStruct),
            ["Enum"] = typeof(UEnum),
            ["Const"] = typeof(UConst),
            ["ByteProperty"] = typeof(UByteProperty),
            ["IntProperty"] = typeof(UIntProperty),
            ["BoolProperty"] = typeof(UBoolProperty),
            ["FloatProperty"] = typeof(UFloatProperty),
            ["ObjectProperty"] = typeof(UObjectProperty),
            ["NameProperty"] = typeof(UNameProperty),
            ["ClassProperty"] = typeof(UClassProperty),
            ["ArrayProperty"] = typeof(UArrayProperty),
            ["StructProperty"] = typeof(UStructProperty),
            ["StrProperty"] = typeof(UStrProperty),
            ["MapProperty"] = typeof(UMapProperty),
            ["FixedArrayProperty"] = typeof(UFixedArrayProperty),
            ["StringProperty"] = typeof(UStringProperty),
        };

        private Type TypeFor(string className)
        {
            if (className != null)
            {
                if (s_coreTypes.TryGetValue(className, out var t) || _classTypes.TryGetValue(className, out t))
                    return t;
            }
            return typeof(UObject);
        }

        private void Construct()
        {
            PackageObject = new UObject { NameInternal = new UName(PackageName), Package = this };
            foreach (var im in Imports)
            {
                var o = (UObject)Activator.CreateInstance(TypeFor(im.ClassName));
                o.NameInternal = im.ObjectName;
                o.Package = this;
                o.ImportTable = im;
                im.Object = o;
            }
            foreach (var ex in Exports)
            {
                var o = (UObject)Activator.CreateInstance(TypeFor(ex.ClassName));
                o.NameInternal = ex.ObjectName;
                o.Package = this;
                o.ExportTable = ex;
                ex.Object = o;
            }
            foreach (var im in Imports)
            {
                im.Object.Outer = GetIndexObject(im.OuterIndex);
                im.Object.Class = FindImportedClass(im);
            }
            foreach (var ex in Exports)
            {
                ex.Object.Outer = ex.OuterIndex == 0 ? PackageObject : GetIndexObject(ex.OuterIndex);
                ex.Object.Class = GetIndexObject(ex.ClassIndex) as UClass;
            }
            _constructed = true;
        }

        // The class of an import is named by its class package and class name; it is an object
        // only when this package imports that class too.
        private UClass FindImportedClass(UImportTableItem im)
        {
            foreach (var c in Imports)
            {
                if (c.Object is UClass cls && string.Equals(c.ObjectName, im.ClassName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.Outer?.ObjectName, im.PackageName, StringComparison.OrdinalIgnoreCase))
                    return cls;
            }
            return null;
        }

        /// <summary>The object whose full path ("Pkg.Group.Name") equals the argument, ignoring case.</summary>
        public UObject FindObjectByGroup(string path)
        {
            foreach (var e in Exports)
            {
                if (e.Object != null && string.Equals(e.Object.GetPath(), path, StringComparison.OrdinalIgnoreCase))
                    return e.Object;
            }
            return null;
        }

        public override string ToString() => PackageName;
    }

    /// <summary>Reads the package's little-endian values, compact indices and strings.</summary>
    internal sealed class PackageReader
    {
        internal readonly UnrealPackage Package;
        private readonly byte[] _b;
        internal int Pos;
        internal readonly int End;

        internal PackageReader(UnrealPackage package, int pos, int end)
        {
            Package = package;
            _b = package.Data;
            Pos = pos;
            End = Math.Min(end, _b.Length);
        }

        /// <summary>Reads a value held apart from the file, such as a property tag's bytes.</summary>
        internal PackageReader(UnrealPackage package, byte[] data)
        {
            Package = package;
            _b = data;
            End = data.Length;
        }

        internal int Version => Package.Version;

        private void Need(int n)
        {
            if (Pos < 0 || Pos + n > End)
                throw new InvalidDataException($"read past the end of the data in {Package?.PackageName} at {Pos}");
        }

        internal byte Byte() { Need(1); return _b[Pos++]; }
        internal ushort UInt16() { Need(2); var v = BitConverter.ToUInt16(_b, Pos); Pos += 2; return v; }
        internal int Int32() { Need(4); var v = BitConverter.ToInt32(_b, Pos); Pos += 4; return v; }
        internal uint UInt32() { Need(4); var v = BitConverter.ToUInt32(_b, Pos); Pos += 4; return v; }
        internal ulong UInt64() { Need(8); var v = BitConverter.ToUInt64(_b, Pos); Pos += 8; return v; }
        internal float Single() { Need(4); var v = BitConverter.ToSingle(_b, Pos); Pos += 4; return v; }

        internal byte[] Bytes(int n)
        {
            Need(n);
            var v = new byte[n];
            Buffer.BlockCopy(_b, Pos, v, 0, n);
            Pos += n;
            return v;
        }

        internal void Skip(int n) { Need(n); Pos += n; }

        /// <summary>A compact index: sign and 6 bits in the first byte, then 7 bits a byte.</summary>
        internal int Index()
        {
            byte a = Byte();
            int v = a & 0x3F;
            if ((a & 0x40) != 0)
            {
                int shift = 6;
                byte next;
                do
                {
                    next = Byte();
                    v |= (next & 0x7F) << shift;
                    shift += 7;
                } while ((next & 0x80) != 0 && shift < 35);
            }
            return (a & 0x80) != 0 ? -v : v;
        }

        internal UName Name() => Package.GetName(Index());

        internal UObject Object() => Package.GetIndexObject(Index());

        /// <summary>An FString: compact length with the terminator, negative for UTF-16.</summary>
        internal string String()
        {
            int len = Index();
            if (len == 0)
                return "";
            if (len > 0)
            {
                Need(len);
                var s = Encoding.Latin1.GetString(_b, Pos, len - 1);
                Pos += len;
                return s;
            }
            Need(-len * 2);
            var u = Encoding.Unicode.GetString(_b, Pos, (-len - 1) * 2);
            Pos += -len * 2;
            return u;
        }

        internal string CString()
        {
            int start = Pos;
            while (Byte() != 0) { }
            return Encoding.Latin1.GetString(_b, start, Pos - start - 1);
        }

        internal string Guid()
        {
            uint a = UInt32(), b = UInt32(), c = UInt32(), d = UInt32();
            return string.Format(CultureInfo.InvariantCulture, "{0:X8}{1:X8}{2:X8}{3:X8}", a, b, c, d);
        }
    }
}

namespace UELib.Branch
{
    /// <summary>Package layouts differ by engine branch; only the plain UE1 branch is read here.</summary>
    public enum BuildBranch
    {
        UE1,
    }
}
