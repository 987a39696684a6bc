// Writes Unreal Engine 1 packages for the tests: the header, the name, import and export tables,
// and the export data the caller builds with Data.
using System.Text;

namespace TestGame;

/// <summary>Little-endian bytes with the package's compact indices, strings and name/object references.</summary>
public class Data
{
    /// <summary>
    /// The backing stream. Writes go at its current position, which Code.Fix moves to patch a jump
    /// offset and then restores.
    /// </summary>
    internal readonly MemoryStream S = new();
    /// <summary>
    /// The writer whose name table Name fills, so a name gets its index the moment it is written.
    /// </summary>
    internal readonly PackageWriter P;

    public Data(PackageWriter p) => P = p;

    public int Length => (int)S.Length;
    public byte[] ToArray() => S.ToArray();
    public Data B(params byte[] b) { S.Write(b); return this; }
    public Data U16(int v) => B(BitConverter.GetBytes((ushort)v));
    public Data I32(int v) => B(BitConverter.GetBytes(v));
    public Data U32(uint v) => B(BitConverter.GetBytes(v));
    public Data U64(ulong v) => B(BitConverter.GetBytes(v));
    public Data F(float v) => B(BitConverter.GetBytes(v));
    public Data Vec(float x, float y, float z) => F(x).F(y).F(z);

    /// <summary>A compact index: sign and 6 bits, then 7 bits a byte.</summary>
    public Data Idx(int v)
    {
        // Worked example: Idx(100) gives a = 100, so b0 = 0x40 | 0x24 = 0x64, and the loop writes
        // 0x01 from 100 >> 6. Idx(-5) writes the single byte 0x85. With int.MinValue, Math.Abs
        // throws an OverflowException.
        uint a = (uint)Math.Abs(v);
        // Bit 7 carries the sign and bit 6 says more bytes follow. The low 6 bits hold the
        // magnitude's lowest bits, and each later byte uses bit 7 as its own continuation flag.
        byte b0 = (byte)((v < 0 ? 0x80u : 0) | (a >= 0x40 ? 0x40u : 0) | (a & 0x3F));
        S.WriteByte(b0);
        for (a >>= 6; a != 0; a >>= 7)
            S.WriteByte((byte)((a >= 0x80 ? 0x80u : 0) | (a & 0x7F)));
        return this;
    }

    /// <summary>An FString: compact length counting the terminator, Latin-1.</summary>
    public Data Str(string s)
    {
        // An empty string is the single byte 0, with no terminator.
        if (s.Length == 0) return Idx(0);
        // The length includes the terminating zero: "AB" writes 3, then 'A', 'B' and 0.
        Idx(s.Length + 1);
        return B(Encoding.Latin1.GetBytes(s)).B(0);
    }

    /// <summary>
    /// Adds the name to the table if it is new, then writes its index as a compact index.
    /// </summary>
    public Data Name(string n) => Idx(P.Name(n));
    /// <summary>An object reference: exports 1-based, imports negative, 0 none.</summary>
    public Data Obj(int reference) => Idx(reference);

    // ---- tagged properties ----
    Data Tag(string name, int type, int size, string structName = null, int arrayIndex = 0)
    {
        // The sizes 1, 2, 4, 12 and 16 get codes 0 to 4. Any other size gets code 5 and an
        // explicit size byte: FloatParams, at 8 bytes, writes code 5 and then 8.
        int code = size switch { 1 => 0, 2 => 1, 4 => 2, 12 => 3, 16 => 4, _ => 5 };
        // The info byte holds the type in bits 0 to 3, the size code in bits 4 to 6, and an array
        // flag in bit 7. PInt gives 2 | 2 << 4 = 0x22.
        Name(name).B((byte)(type | code << 4 | (arrayIndex > 0 ? 0x80 : 0)));
        // Order after the info byte: struct name, then explicit size, then array index.
        if (structName != null) Name(structName);
        if (code == 5) B((byte)size);
        if (arrayIndex > 0) B((byte)arrayIndex);
        return this;
    }

    public Data PByte(string n, byte v, int ai = 0) => Tag(n, 1, 1, null, ai).B(v);
    public Data PInt(string n, int v, int ai = 0) => Tag(n, 2, 4, null, ai).I32(v);
    /// <summary>
    /// A bool has no size and no value bytes: its value is bit 7 of the info byte, so true writes
    /// 0x83.
    /// </summary>
    public Data PBool(string n, bool v) => Name(n).B((byte)(3 | (v ? 0x80 : 0)));
    public Data PFloat(string n, float v, int ai = 0) => Tag(n, 4, 4, null, ai).F(v);
    public Data PObj(string n, int reference, int ai = 0)
    {
        // The reference goes into a scratch Data first, because the tag needs its compact length
        // before the value is written.
        var v = new Data(P).Obj(reference);
        return Tag(n, 5, v.Length, null, ai).B(v.ToArray());
    }
    public Data PName(string n, string v, int ai = 0)
    {
        // The scratch Data shares P, so the value's name index lands in the same name table.
        var d = new Data(P).Name(v);
        return Tag(n, 6, d.Length, null, ai).B(d.ToArray());
    }
    public Data PClass(string n, int reference)
    {
        var v = new Data(P).Obj(reference);
        return Tag(n, 8, v.Length).B(v.ToArray());
    }
    public Data PStr(string n, string v)
    {
        var d = new Data(P).Str(v);
        return Tag(n, 13, d.Length).B(d.ToArray());
    }
    public Data PVector(string n, float x, float y, float z) => Tag(n, 10, 12, "Vector").Vec(x, y, z);
    public Data PRotator(string n, int p, int y, int r) => Tag(n, 10, 12, "Rotator").I32(p).I32(y).I32(r);
    /// <summary>A FloatParams (Base, Rand) with no random part.</summary>
    public Data PFloatParams(string n, float v) => Tag(n, 10, 8, "FloatParams").F(v).F(0);
    /// <summary>
    /// The fourth colour byte is always written as 0.
    /// </summary>
    public Data PColor(string n, byte r, byte g, byte b) => Tag(n, 10, 4, "Color").B(r, g, b, 0);
    /// <summary>A Plane (Plane extends Vector): its own W first, then the Vector's X, Y, Z.</summary>
    public Data PPlane(string n, float x, float y, float z, float w) => Tag(n, 10, 16, "Plane").F(w).Vec(x, y, z);
    /// <summary>Ends a tagged property list.</summary>
    public Data None() => Name("None");
}

public sealed class PackageWriter
{
    public const uint RF_Public = 0x4, RF_Standalone = 0x80000, RF_Native = 0x4000000, RF_HasStack = 0x2000000,
        RF_Transactional = 0x1, RF_LoadForClient = 0x10000, RF_LoadForServer = 0x20000, RF_LoadForEdit = 0x40000;
    /// <summary>
    /// The default flags of every export that doesn't pass its own.
    /// </summary>
    public const uint ScriptFlags = RF_Public | RF_Standalone | RF_LoadForClient | RF_LoadForServer | RF_LoadForEdit;

    /// <summary>
    /// Import compares whole records, which is ordinal and case-sensitive. Name lookups, by
    /// contrast, ignore case.
    /// </summary>
    sealed record Imp(string ClassPackage, string ClassName, int Outer, string Name);
    /// <summary>
    /// A mutable class, so SetData and SetSuper can change an export after it is added. An export
    /// with no data has an empty array.
    /// </summary>
    sealed class Exp { public int Class, Super, Outer; public string Name; public uint Flags; public byte[] Data = []; }

    readonly List<string> _names = new();
    readonly List<Imp> _imports = new();
    readonly List<Exp> _exports = new();

    /// <summary>
    /// Registering "None" first gives it index 0.
    /// </summary>
    public PackageWriter(int version = 69) { Version = version; Name("None"); }

    public int Version { get; }
    public Data NewData() => new(this);

    public int Name(string n)
    {
        // The match ignores case and the first spelling is kept: after "None", Name("none")
        // returns 0.
        int i = _names.FindIndex(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) return i;
        _names.Add(n);
        return _names.Count - 1;
    }

    /// <summary>Adds an import (or finds the same one); returns its negative reference.</summary>
    public int Import(string classPackage, string className, int outer, string name)
    {
        var imp = new Imp(classPackage, className, outer, name);
        int i = _imports.IndexOf(imp);
        // Only a new import registers its three names.
        if (i < 0) { _imports.Add(imp); i = _imports.Count - 1; Name(classPackage); Name(className); Name(name); }
        // The first import is -1, the second -2.
        return -(i + 1);
    }

    /// <summary>Imports a package ("Core", "Package", none, name).</summary>
    public int ImportPackage(string name) => Import("Core", "Package", 0, name);
    /// <summary>Imports a class of another package.</summary>
    public int ImportClass(string package, string name) => Import("Core", "Class", ImportPackage(package), name);

    /// <summary>Adds an export; returns its 1-based reference.</summary>
    public int Export(int classRef, string name, int outer = 0, int super = 0, uint flags = ScriptFlags)
    {
        Name(name);
        _exports.Add(new Exp { Class = classRef, Super = super, Outer = outer, Name = name, Flags = flags });
        // Count after the add gives 1-based references: the first export is 1.
        return _exports.Count;
    }

    /// <summary>
    /// References are 1-based. A reference of 0 or a negative import reference makes the list
    /// indexer throw.
    /// </summary>
    public void SetData(int export, Data d) => _exports[export - 1].Data = d.ToArray();
    public void SetData(int export, byte[] d) => _exports[export - 1].Data = d;
    public void SetSuper(int export, int super) => _exports[export - 1].Super = super;

    /// <summary>Where the first export's data starts (fixed size for versions >= 68: 4+2+2+4+6*4+16+4+8 per generation).</summary>
    public int HeaderSize => 36 + (Version >= 68 ? 16 + 4 + 8 : 8);

    public byte[] Build()
    {
        // File layout: header, then every export's data in order, then the name, import and export
        // tables.
        int headerSize = HeaderSize;
        var body = new Data(this);
        var offsets = new int[_exports.Count];
        for (int i = 0; i < _exports.Count; i++)
        {
            // The offsets are absolute file positions. At version 69 the header is 64 bytes, so
            // the first export's data starts at 64.
            offsets[i] = headerSize + body.Length;
            body.B(_exports[i].Data);
        }
        // The names follow straight after the last export's data.
        int nameOffset = headerSize + body.Length;
        var t = new Data(this);
        foreach (var n in _names)
        {
            // Before version 64 a name is raw Latin-1 with a zero, not an FString.
            if (Version < 64) t.B(Encoding.Latin1.GetBytes(n)).B(0); else t.Str(n);
            // Each name entry is followed by a fixed 32-bit flags value.
            t.U32(0x70010);
        }
        // t accumulates every table, so each offset is nameOffset plus what t holds so far.
        int importOffset = nameOffset + t.Length;
        foreach (var im in _imports)
            t.Name(im.ClassPackage).Name(im.ClassName).I32(im.Outer).Name(im.Name);
        int exportOffset = nameOffset + t.Length;
        for (int i = 0; i < _exports.Count; i++)
        {
            var e = _exports[i];
            // Outer is a plain int32, not a compact index. Size is a compact index, and an offset
            // is written only when size > 0.
            t.Obj(e.Class).Obj(e.Super).I32(e.Outer).Name(e.Name).U32(e.Flags).Idx(e.Data.Length);
            if (e.Data.Length > 0) t.Idx(offsets[i]);
        }
        // The end of the tables: where the trailing GUID lands before version 68.
        int end = nameOffset + t.Length;
        // The 36 fixed header bytes: magic, version, a 0 word, package flags 1, then the three
        // counts and offsets.
        var h = new Data(this).U32(0x9E2A83C1).U16(Version).U16(0).U32(1)
            .I32(_names.Count).I32(nameOffset).I32(_exports.Count).I32(exportOffset).I32(_imports.Count).I32(importOffset);
        var guid = new byte[16];
        // The GUID is derived from the version: at 69 the bytes are 69, 76, 83 and so on.
        for (int i = 0; i < 16; i++) guid[i] = (byte)(Version + i * 7);
        // From version 68 on: the GUID, then one generation carrying the export and name counts.
        // This adds 28 bytes to the 36, matching HeaderSize.
        if (Version >= 68) h.B(guid).I32(1).I32(_exports.Count).I32(_names.Count);
        else
        {
            // The heritage table (one GUID) follows the tables.
            h.I32(1).I32(end);
        }
        // The header must be exactly HeaderSize bytes long, or every export offset computed above
        // is wrong.
        var all = new Data(this).B(h.ToArray()).B(body.ToArray()).B(t.ToArray());
        // Before 68, the GUID is appended at end, the offset the header gave for it.
        if (Version < 68) all.B(guid);
        return all.ToArray();
    }
}
