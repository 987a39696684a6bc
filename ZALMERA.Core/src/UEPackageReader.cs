/*
 * Parses an Unreal package held fully in memory: the constructor checks the header tag and reads
 * the name, export and import tables through a bounds-checked byte cursor, and the other methods
 * resolve class names and dotted object paths by following the signed table indices. Each decoder
 * starts a fresh cursor at one export's payload offset and walks its serialized fields: tagged
 * properties, the mesh prefix and animation table, the geometry arrays up to the reference
 * skeleton, or a level's actor list. The mesh readers are layered. ReadMeshGeoCounts and
 * ReadRefSkeleton call WalkToRefSkeleton, which calls ReadMeshPrefix, which first skips the tagged
 * properties, so each stage relies on the previous one leaving the cursor at the next field.
 * Counts read from the file go through CheckedCount, and a read past the end of the array throws
 * EndOfStreamException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

// Reads an Unreal-1 .u package: the header and the name, export and import
// tables, plus a few decoders for the serialized payload of single exports.
public sealed class PackageExport
{
    // classIndex < 0 => import (index into the package's import table);
    // classIndex > 0 => another export.
    public readonly int ClassIndex;
    /// <summary>
    /// Already resolved through the name table when the export table is read, so it holds text
    /// rather than an index.
    /// </summary>
    public readonly string Name;

    // Byte size of the export's serialized payload.
    public readonly int Size;

    // Byte offset within the package file (start of the payload).
    public readonly int Offset;

    // EObjectFlags. RF_HasStack (0x02000000) decides whether a state block
    // precedes the property list.
    public readonly uint Flags;

    // OuterIndex: < 0 => import index, > 0 => another export index (that
    // export's Name), 0 => the package itself. Chaining these up gives the
    // fully-qualified name (e.g. "Package.Group.Object").
    public readonly int OuterIndex;

    public PackageExport(int classIndex, string name, int size, int offset,
        uint flags = 0u, int outerIndex = 0)
    {
        ClassIndex = classIndex;
        Name = name;
        Size = size;
        Offset = offset;
        Flags = flags;
        OuterIndex = outerIndex;
    }
}

/// <summary>
/// One row of the package's import table, with its name, class package and class name already
/// resolved through the name table.
/// </summary>
public sealed class PackageImport
{
    public readonly string Name;

    // OuterIndex: < 0 => other import, > 0 => export (in this package,
    // typically the containing package object), 0 => none.
    public readonly int OuterIndex;

    // Type of the import (ClassPackage.ClassName).
    public readonly string ClassName;
    public readonly string ClassPackage;

    public PackageImport(
        string name, int outerIndex = 0, string className = null, string classPackage = null)
    {
        Name = name;
        OuterIndex = outerIndex;
        ClassName = className;
        ClassPackage = classPackage;
    }
}

/// <summary>
/// Forward cursor over a byte array. Each primitive read first calls Require, so a truncated or
/// malformed file throws EndOfStreamException instead of indexing outside the array.
/// </summary>
public sealed class RawReader
{
    private readonly byte[] _data;
    private int _position;

    public RawReader(byte[] data)
    {
        _data = data;
    }

    public int Position
    {
        get => _position;
        set
        {
            // Position may equal the array length, which means the cursor sits at the end; any
            // further read then fails in Require.
            if (value < 0 || value > _data.Length)
                throw new EndOfStreamException();
            _position = value;
        }
    }

    /// <summary>
    /// The addition is checked, so a huge count throws OverflowException rather than wrapping. A
    /// negative count moves the cursor backward as long as it stays at or above zero.
    /// </summary>
    public void Skip(int count) => Position = checked(Position + count);

    public byte Byte()
    {
        Require(1);
        return _data[_position++];
    }

    public ushort UInt16()
    {
        Require(2);
        var value = BitConverter.ToUInt16(_data, _position);
        _position += 2;
        return value;
    }

    public uint UInt32()
    {
        Require(4);
        var value = BitConverter.ToUInt32(_data, _position);
        _position += 4;
        return value;
    }

    public short Int16()
    {
        Require(2);
        var value = BitConverter.ToInt16(_data, _position);
        _position += 2;
        return value;
    }

    public int Int32()
    {
        Require(4);
        var value = BitConverter.ToInt32(_data, _position);
        _position += 4;
        return value;
    }

    public float Single()
    {
        Require(4);
        var value = BitConverter.ToSingle(_data, _position);
        _position += 4;
        return value;
    }

    /// <summary>
    /// In the first byte, bit 7 is the sign, bit 6 says more bytes follow, and the low 6 bits hold
    /// the value. Each further byte adds 7 bits and uses bit 7 to continue, with at most 4 extra
    /// bytes. Example: 0x41 0x02 gives 1, then 1 | (2 &lt;&lt; 6) = 129, while 0x85 alone gives -5.
    /// </summary>
    public int CompactIndex()
    {
        var first = Byte();
        var negative = (first & 0x80) != 0;
        var result = first & 0x3F;
        if ((first & 0x40) != 0)
        {
            var shift = 6;
            for (var i = 0; i < 4; i++)
            {
                var b = Byte();
                result |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    break;
                shift += 7;
            }
        }
        return negative ? -result : result;
    }

    /// <summary>
    /// Scans for a NUL terminator and throws if the array ends first. The bytes are decoded as
    /// Latin-1, one character per byte.
    /// </summary>
    public string CString()
    {
        var start = _position;
        while (_position < _data.Length && _data[_position] != 0)
            _position++;
        if (_position >= _data.Length)
            throw new EndOfStreamException();
        var value = Encoding.GetEncoding(28591).GetString(_data, start, _position - start);
        _position++; // the terminating NUL
        return value;
    }

    /// <summary>
    /// A zero length returns "" without reading more. A positive length counts Latin-1 bytes. A
    /// negative length counts UTF-16 code units, so -3 reads 6 bytes.
    /// </summary>
    public string FString()
    {
        var length = CompactIndex();
        if (length == 0)
            return "";
        if (length < 0)
        {
            // Negative length = UTF-16 code units (UCS-2 strings).
            var byteCount = checked(-length * 2);
            Require(byteCount);
            var ucs2 = Encoding.Unicode.GetString(_data, _position, byteCount);
            _position += byteCount;
            // The length counts the NUL terminator; cut the text there.
            var embedded = ucs2.IndexOf('\0');
            return embedded >= 0 ? ucs2.Substring(0, embedded) : ucs2;
        }
        // For the 8-bit form the length is a byte count, so it is checked directly before
        // decoding.
        Require(length);
        // length counts the trailing NUL terminator
        var value = Latin1.GetString(_data, _position, length);
        _position += length;
        var nul = value.IndexOf('\0');
        return nul >= 0 ? value.Substring(0, nul) : value;
    }

    private void Require(int count)
    {
        // Written as a subtraction from the length, not as _position + count, so a large count
        // cannot overflow the comparison.
        if (count < 0 || _position > _data.Length - count)
            throw new EndOfStreamException();
    }

    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
}

/// <summary>
/// Holds the parsed tables and the raw bytes. Export and import references are one-based signed
/// indices: n &gt; 0 means Exports[n - 1], n &lt; 0 means the import at -n - 1, and 0 means none.
/// </summary>
public class UEPackageReader
{
    protected readonly byte[] _data;
    private readonly string[] _names;
    private readonly PackageImport[] _imports;
    public readonly PackageExport[] Exports;
    /// <summary>
    /// Header version. It selects the name-string format and the mesh layout branches, and the mesh
    /// decoders reject values of 61 and below.
    /// </summary>
    protected readonly int _version;

    // The package's own name (file stem) — objects it owns are prefixed
    // with it, as Unreal's GetPathName does.
    public readonly string PackageName;

    // EObjectFlags::RF_HasStack.
    private const uint RF_HasStack = 0x02000000;

    private const uint PackageMagic = 0x9E2A83C1;

    /// <summary>
    /// The whole file is read into memory once. The names are read before the exports and imports
    /// because those rows resolve names through Name() as they are parsed.
    /// </summary>
    public UEPackageReader(string path)
    {
        PackageName = Path.GetFileNameWithoutExtension(path);
        _data = File.ReadAllBytes(path);
        var reader = new RawReader(_data);
        // The package must start with this fixed four-byte tag. Anything else is rejected before
        // any table is read.
        if (reader.UInt32() != PackageMagic)
            throw new InvalidDataException("not an Unreal package: " + path);
        _version = reader.UInt16();
        reader.UInt16(); // licensee version
        reader.UInt32(); // package flags
        var nameCount = CheckedCount(reader.Int32(), "names");
        var nameOffset = reader.Int32();
        var exportCount = CheckedCount(reader.Int32(), "exports");
        var exportOffset = reader.Int32();
        var importCount = CheckedCount(reader.Int32(), "imports");
        var importOffset = reader.Int32();

        // Each table sits at an absolute offset given in the header, so the cursor jumps there
        // instead of reading sequentially.
        reader.Position = nameOffset;
        _names = new string[nameCount];
        for (var i = 0; i < nameCount; i++)
        {
            // Packages below version 64 store names NUL-terminated; later ones use the
            // length-prefixed form. In both cases a 4-byte flags field follows each name.
            _names[i] = _version < 64
                ? reader.CString()
                : reader.FString();
            reader.UInt32(); // name flags
        }

        reader.Position = exportOffset;
        Exports = new PackageExport[exportCount];
        for (var i = 0; i < exportCount; i++)
        {
            var classIndex = reader.CompactIndex();
            reader.CompactIndex(); // super index
            // Unlike the compact class and super indices, the outer reference is a plain 4-byte
            // integer in this layout.
            var outerIndex = reader.Int32();
            var objectName = Name(reader.CompactIndex());
            var objectFlags = reader.UInt32();
            var size = reader.CompactIndex();
            // A serial offset is stored only when the size is positive, so zero-size exports
            // record offset 0.
            var offset = size > 0 ? reader.CompactIndex() : 0;
            Exports[i] = new PackageExport(
                classIndex, objectName, size, offset, objectFlags, outerIndex);
        }

        reader.Position = importOffset;
        _imports = new PackageImport[importCount];
        for (var i = 0; i < importCount; i++)
        {
            // Field order in an import row is class package, class name, outer reference, then
            // object name.
            var classPackage = Name(reader.CompactIndex());
            var className = Name(reader.CompactIndex());
            var outerIndex = reader.Int32();
            var importedName = Name(reader.CompactIndex());
            _imports[i] = new PackageImport(
                importedName, outerIndex, className, classPackage);
        }
    }

    // The class name of an export, resolved through the import or export table.
    public string ClassName(PackageExport export)
    {
        // A negative index -n selects import n - 1, so ClassIndex -3 reads _imports[2], and a
        // positive n selects export n - 1. Zero or an out-of-range index yields the text "None".
        if (export.ClassIndex < 0 && -export.ClassIndex - 1 < _imports.Length)
            return _imports[-export.ClassIndex - 1].Name;
        if (export.ClassIndex > 0 && export.ClassIndex - 1 < Exports.Length)
            return Exports[export.ClassIndex - 1].Name;
        return "None";
    }

    // Fully qualified object path: package name + the Outer chain.
    public string ObjectPath(int exportIndex)
    {
        // Unlike the objref methods, this takes a zero-based index into Exports and returns null
        // when it is out of range.
        if (exportIndex < 0 || exportIndex >= Exports.Length)
            return null;
        var path = Exports[exportIndex].Name;
        var outer = Exports[exportIndex].OuterIndex;
        // The guard allows at most Exports.Length + 1 steps, so an outer chain that loops back on
        // itself still terminates.
        var guard = 0;
        while (outer != 0 && guard++ <= Exports.Length)
        {
            if (outer > 0)
            {
                if (outer - 1 >= Exports.Length)
                    break;
                path = Exports[outer - 1].Name + "." + path;
                outer = Exports[outer - 1].OuterIndex;
            }
            else
            {
                // An out-of-range import outer stops the walk and keeps the path built so far.
                if (-outer - 1 >= _imports.Length)
                    break;
                path = _imports[-outer - 1].Name + "." + path;
                // An import ends the chain.
                break;
            }
        }
        // The package name is prefixed unless the path already equals it or starts with it plus a
        // dot, compared case-insensitively. For example, export Skin whose outer is export Body in
        // package Hero becomes Body.Skin, then Hero.Body.Skin.
        if (!string.Equals(path, PackageName, StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith(PackageName + ".", StringComparison.OrdinalIgnoreCase))
        {
            path = PackageName + "." + path;
        }
        return path;
    }

    // Bare leaf name + outer name for an export/import reference (objref),
    // for cross-reference lookups keyed by simple name.
    public (string Name, string Outer) ObjectLeafAndOuter(int objectRef)
    {
        // objectRef is one-based and signed. Only the immediate outer is named, and out-of-range
        // or zero references give (null, null).
        if (objectRef > 0 && objectRef - 1 < Exports.Length)
        {
            var export = Exports[objectRef - 1];
            return (export.Name, OuterNameOf(export.OuterIndex));
        }
        if (objectRef < 0 && -objectRef - 1 < _imports.Length)
        {
            var import = _imports[-objectRef - 1];
            return (import.Name, OuterNameOf(import.OuterIndex));
        }
        return (null, null);
    }

    // Full dotted outer path for an export/import reference (objref), for
    // cross-reference lookups keyed by fully qualified name.
    public string ObjectFullPath(int objectRef)
    {
        // A positive reference is shifted to the zero-based index that ObjectPath expects, so the
        // package prefix rule applies to it.
        if (objectRef > 0)
            return ObjectPath(objectRef - 1);
        if (objectRef == 0)
            return null;

        var importIndex = -objectRef - 1;
        if (importIndex >= _imports.Length)
            return null;

        // The chain collects each import row met, innermost first. allImports becomes false as
        // soon as the walk passes through an export.
        var chain = new List<(string Name, string ClassName, string ClassPackage)>();
        var result = _imports[importIndex].Name;
        var allImports = true;
        chain.Add((_imports[importIndex].Name, _imports[importIndex].ClassName,
            _imports[importIndex].ClassPackage));
        var outer = _imports[importIndex].OuterIndex;
        var guard = 0;
        // The guard is bounded by both table sizes, since this walk can alternate between imports
        // and exports.
        while (outer != 0 && guard++ <= _imports.Length + Exports.Length)
        {
            if (outer > 0)
            {
                if (outer - 1 >= Exports.Length)
                    break;
                allImports = false;
                result = Exports[outer - 1].Name + "." + result;
                outer = Exports[outer - 1].OuterIndex;
            }
            else
            {
                if (-outer - 1 >= _imports.Length)
                    break;
                var outerImport = _imports[-outer - 1];
                result = outerImport.Name + "." + result;
                chain.Add((outerImport.Name, outerImport.ClassName, outerImport.ClassPackage));
                outer = outerImport.OuterIndex;
            }
        }
        // A chain that touched an export is returned as the plain dotted string, without the
        // package prefix ObjectPath would add.
        if (!allImports)
            return result;
        // Pure import chain: let the shared class registry resolve it,
        // outermost first.
        chain.Reverse();
        var registry = UEClassRegistry.Shared;
        return registry != null ? registry.ResolveImportPath(chain) : result;
    }

    /// <summary>
    /// Names only the direct outer object, returning null for zero or an out-of-range reference.
    /// </summary>
    private string OuterNameOf(int outer)
    {
        if (outer > 0 && outer - 1 < Exports.Length)
            return Exports[outer - 1].Name;
        if (outer < 0 && -outer - 1 < _imports.Length)
            return _imports[-outer - 1].Name;
        return null;
    }

    // Walks a mesh export's serialized stream — tagged properties, then
    // the fixed mesh field run — checking the leading vector block against
    // its duplicate copy.
    public Hp1MeshHashFields ReadMeshHashFields(PackageExport export)
    {
        // Each call builds its own reader, so calls never share cursor state.
        var reader = new RawReader(_data) { Position = export.Offset };
        return ReadMeshPrefix(reader, export);
    }

    // The mesh's animation sequence table, vertex count, and frame count.
    public readonly struct UEMeshAnimSeq
    {
        public readonly string Name;
        public readonly string Group;
        public readonly int StartFrame;
        public readonly int NumFrames;
        public readonly float Rate;

        public UEMeshAnimSeq(string name, string group, int startFrame, int numFrames, float rate)
        {
            Name = name;
            Group = group;
            StartFrame = startFrame;
            NumFrames = numFrames;
            Rate = rate;
        }
    }

    public readonly struct UEMeshAnimInfo
    {
        public readonly UEMeshAnimSeq[] Sequences;
        public readonly int FrameVerts;
        public readonly int AnimFrames;

        public UEMeshAnimInfo(UEMeshAnimSeq[] sequences, int frameVerts, int animFrames)
        {
            Sequences = sequences;
            FrameVerts = frameVerts;
            AnimFrames = animFrames;
        }
    }

    /// <summary>
    /// Walks the same layout as ReadMeshPrefix but keeps the sequence names, frames and rates,
    /// skipping the duplicate block without comparing it.
    /// </summary>
    public UEMeshAnimInfo ReadMeshAnimInfo(PackageExport export)
    {
        var reader = new RawReader(_data) { Position = export.Offset };
        SkipTaggedProperties(reader);
        if (_version <= 61)
            throw new NotSupportedException("mesh anim info: pre-62 package");
        // The two positions measure the leading fixed block (41 bytes), so its second copy can
        // later be skipped by the same length.
        var beforeFloat = reader.Position;
        reader.Skip(12 + 12 + 12 + 5); // leading fixed block
        var afterFloat = reader.Position;
        // Each of these Int32 values is an absolute file position, and the cursor moves there
        // before reading the next field.
        reader.Position = reader.Int32(); // jump to stored offset
        reader.Position = reader.Int32(); // jump to stored offset
        var seqCount = CheckedCount(reader.CompactIndex(), "anim sequences");
        var sequences = new UEMeshAnimSeq[seqCount];
        for (var i = 0; i < seqCount; i++)
        {
            var seqName = Name(reader.CompactIndex());
            var group = Name(reader.CompactIndex());
            var start = reader.Int32();
            var numFrames = reader.Int32();
            // Each notify holds a 4-byte time followed by a compact name index, and both are
            // discarded.
            var notifyCount = CheckedCount(reader.CompactIndex(), "anim notifies");
            for (var j = 0; j < notifyCount; j++)
            {
                reader.Skip(4); // float Time
                reader.CompactIndex(); // name index
            }
            var rate = reader.Single();
            sequences[i] = new UEMeshAnimSeq(seqName, group, start, numFrames, rate);
        }
        reader.Position = reader.Int32(); // jump to stored offset
        reader.Skip(afterFloat - beforeFloat);
        reader.Position = reader.Int32(); // jump to stored offset
        var textureCount = CheckedCount(reader.CompactIndex(), "textures");
        for (var i = 0; i < textureCount; i++)
            reader.CompactIndex();
        // Bounding boxes take 25 bytes each and bounding spheres 16 bytes each.
        reader.Skip(CheckedCount(reader.CompactIndex(), "bounding boxes") * 25);
        reader.Skip(CheckedCount(reader.CompactIndex(), "bounding spheres") * 16);
        // Vertex and frame counts are read straight after the bounding arrays, with no further
        // check.
        var frameVerts = reader.Int32();
        var animFrames = reader.Int32();
        return new UEMeshAnimInfo(sequences, frameVerts, animFrames);
    }

    /// <summary>
    /// Shared by ReadMeshHashFields and WalkToRefSkeleton. It leaves the cursor just after the
    /// three trailing counts, which is where WalkToRefSkeleton continues.
    /// </summary>
    private Hp1MeshHashFields ReadMeshPrefix(RawReader r, PackageExport export)
    {
        SkipTaggedProperties(r);
        if (_version <= 61)
            throw new NotSupportedException("mesh hash fields: pre-62 package");

        // Only the first two vectors of the leading 41-byte block are kept; the rest is skipped.
        var firstPrefix = r.Position;
        var verts0 = new UEVector(r.Single(), r.Single(), r.Single());
        var meshOrigin = new UEVector(r.Single(), r.Single(), r.Single());
        r.Skip(12 + 5); // rest of the leading fixed block

        var secondPrefix = r.Position;
        r.Position = r.Int32(); // jump to stored offset
        r.Position = r.Int32(); // jump to stored offset
        {
        // The animation table is only walked here, to reach the stored offset that follows it.
        var seqCount = CheckedCount(r.CompactIndex(), "anim sequences");
        for (var s = 0; s < seqCount; s++)
        {
            r.CompactIndex(); // name
            r.CompactIndex(); // group
            r.Skip(8);        // StartFrame + NumFrames
            var notifyCount = CheckedCount(r.CompactIndex(), "anim notifies");
            for (var n = 0; n < notifyCount; n++)
            {
                r.Skip(4); // float Time
                r.CompactIndex(); // name index
            }
            r.Skip(4); // FrameRate
        }
        }

        r.Position = r.Int32(); // jump to stored offset
        var secondFloat = r.Position;
        // Compares the 41 bytes at the leading block with the same number of bytes at the jump
        // target. The first differing byte throws, naming its offset and the export.
        for (var k = 0; k < secondPrefix - firstPrefix; k++)
        {
            if (_data[firstPrefix + k] != _data[secondFloat + k])
                throw new InvalidDataException(
                    $"mesh hash fields: duplicate bound mismatch at +{k} ({export.Name})");
        }
        // Moves past the duplicate copy once it has matched.
        r.Skip(secondPrefix - firstPrefix);

        r.Position = r.Int32(); // jump to stored offset
        {
        var textureCount = CheckedCount(r.CompactIndex(), "textures");
        for (var t = 0; t < textureCount; t++)
            r.CompactIndex();
        }
        r.Skip(CheckedCount(r.CompactIndex(), "bounding boxes") * 25);
        r.Skip(CheckedCount(r.CompactIndex(), "bounding spheres") * (4 + 12));
        // Skips 16 bytes, then reads two vectors and the face, wedge and material counts returned
        // in the result.
        r.Skip(4 + 4 + 4 + 4);
        var meshBoundC = new UEVector(r.Single(), r.Single(), r.Single());
        var meshOrigin2 = new UEVector(r.Single(), r.Single(), r.Single());
        var faces = r.Int32();
        var wedges = r.Int32();
        var materials = r.Int32();
        return new Hp1MeshHashFields(
            verts0, meshOrigin, meshBoundC, meshOrigin2, faces, wedges, materials);
    }

    // Geometry counts of a mesh plus the first/last skeletal point and an
    // FNV-1a hash over all skeletal point coordinates.
    public readonly struct UEMeshGeoCounts
    {
        public readonly int Faces;
        public readonly int Wedges;
        public readonly int Materials;
        public readonly int ExtWedges;
        public readonly int Points;
        public readonly int Bones;
        public readonly UEVector FirstPoint;
        public readonly UEVector LastPoint;
        public readonly uint PointsHash;

        public UEMeshGeoCounts(
            int faces,
            int wedges,
            int materials,
            int extWedges,
            int points,
            int bones,
            UEVector firstPoint,
            UEVector lastPoint,
            uint pointsHash)
        {
            Faces = faces;
            Wedges = wedges;
            Materials = materials;
            ExtWedges = extWedges;
            Points = points;
            Bones = bones;
            FirstPoint = firstPoint;
            LastPoint = lastPoint;
            PointsHash = pointsHash;
        }
    }

    /// <summary>
    /// WalkToRefSkeleton leaves the cursor on the skeleton's bone count and returns Bones as 0, so
    /// the real count is read here.
    /// </summary>
    public UEMeshGeoCounts ReadMeshGeoCounts(PackageExport export)
    {
        var r = new RawReader(_data) { Position = export.Offset };
        var counts = WalkToRefSkeleton(r, export);
        var bones = CheckedCount(r.CompactIndex(), "reference skeleton");
        return new UEMeshGeoCounts(
            counts.Faces,
            counts.Wedges,
            counts.Materials,
            counts.ExtWedges,
            counts.Points,
            bones,
            counts.FirstPoint,
            counts.LastPoint,
            counts.PointsHash);
    }

    // Version-conditional walk up to the reference skeleton, collecting
    // the geometry counts on the way.
    private UEMeshGeoCounts WalkToRefSkeleton(RawReader r, PackageExport export)
    {
        // The result is discarded; the call is made only to advance the cursor past the mesh
        // prefix.
        ReadMeshPrefix(r, export);
        r.Skip(2 * 4);
        // Version 65 has one fixed 4-byte field here, 66 and above a counted array of 4-byte
        // entries, and earlier versions neither.
        if (_version == 65)
            r.Skip(4);
        else if (_version >= 66)
            r.Skip(CheckedCount(r.CompactIndex(), "texture LOD") * 4);
        SkipArray(r, 2, "collapse points");
        SkipArray(r, 2, "face levels");
        // CountedSkip returns the element count it skipped, which is how faces, wedges, materials
        // and extended wedges are counted without decoding them.
        var facesCount = CountedSkip(r, 8, "faces");
        SkipArray(r, 2, "collapse wedges");
        var wedgesCount = CountedSkip(r, 4, "wedges");
        var materialCount = CountedSkip(r, 8, "materials");
        SkipArray(r, 8, "special faces");
        r.Skip(32);
        SkipArray(r, 2, "remap anim verts");
        r.Skip(4);
        var extWedgesCount = CountedSkip(r, 12, "extended wedges");
        var pointsCount = CheckedCount(r.CompactIndex(), "skeletal points");
        var first = UEVector.zero;
        var last = UEVector.zero;
        // FNV-1a offset basis. With zero points the hash stays at this value and both end points
        // stay zero vectors.
        var pointsHash = 2166136261u;
        for (var p = 0; p < pointsCount; p++)
        {
            var point = new UEVector(r.Single(), r.Single(), r.Single());
            // With a single point, first and last are the same point.
            if (p == 0)
                first = point;
            if (p == pointsCount - 1)
                last = point;
            // Hashes the bytes of x, y and z in that order, in the byte order
            // BitConverter.GetBytes returns for a float.
            foreach (var axis in new[] { point.x, point.y, point.z })
            {
                foreach (var octet in BitConverter.GetBytes(axis))
                {
                    // XOR each byte in, then multiply by the FNV prime, letting the 32-bit product
                    // wrap.
                    pointsHash = unchecked((pointsHash ^ octet) * 16777619u);
                }
            }
        }
        return new UEMeshGeoCounts(
            facesCount,
            wedgesCount,
            materialCount,
            extWedgesCount,
            pointsCount,
            0,
            first,
            last,
            pointsHash);
    }

    /// <summary>
    /// The multiplication is checked, so an oversized count times the element size throws
    /// OverflowException instead of wrapping.
    /// </summary>
    private static int CountedSkip(RawReader r, int elementSize, string label)
    {
        var count = CheckedCount(r.CompactIndex(), label);
        r.Skip(checked(count * elementSize));
        return count;
    }

    // The reference skeleton: per bone the name index, one uint32, a
    // 44-byte block, then NumChildren and ParentIndex.
    public UERefBone[] ReadRefSkeleton(PackageExport export)
    {
        // Reuses the full geometry walk only to position the cursor at the bone count.
        var r = new RawReader(_data) { Position = export.Offset };
        WalkToRefSkeleton(r, export);
        var boneCount = CheckedCount(r.CompactIndex(), "reference skeleton");
        var bones = new UERefBone[boneCount];
        for (var b = 0; b < boneCount; b++)
        {
            var name = Name(r.CompactIndex());
            r.UInt32(); // pad
            r.Skip(44);
            // The checked casts throw OverflowException for stored values above int.MaxValue.
            var numChildren = checked((int)r.UInt32());
            var parentIndex = checked((int)r.UInt32());
            bones[b] = new UERefBone
            {
                Name = name,
                ParentIndex = parentIndex,
                NumChildren = numChildren,
            };
        }
        return bones;
    }

    // ------------------------------------------------------------------
    // ULevel::Actors — the ordered level membership. After the tagged
    // properties: Int32 ArrayNum, Int32 ArrayMax, then per element a
    // CompactIndex object reference (0 = null, n > 0 = export n - 1;
    // import references are rejected).
    // ------------------------------------------------------------------
    public int[] ReadLevelActorOrder(PackageExport levelExport)
    {
        // The actor list starts directly after the tagged properties; no state block is skipped
        // here.
        var r = new RawReader(_data) { Position = levelExport.Offset };
        SkipTaggedProperties(r);
        var count = CheckedCount(r.Int32(), "level actors");
        var max = r.Int32();
        // ArrayMax must be at least ArrayNum, otherwise the data is rejected.
        if (max < count)
            throw new InvalidDataException($"ULevel::Actors: ArrayMax {max} < ArrayNum {count}");
        var order = new int[count];
        for (var i = 0; i < count; i++)
        {
            var reference = r.CompactIndex();
            if (reference < 0)
                throw new InvalidDataException($"ULevel::Actors[{i}] references an IMPORT ({reference}) — actors are level-local");
            // The reference is one-based, so a value equal to Exports.Length is accepted. The
            // stored values keep that one-based form, with 0 for a null entry.
            if (reference > Exports.Length)
                throw new InvalidDataException($"ULevel::Actors[{i}] export index {reference} out of range ({Exports.Length})");
            order[i] = reference;
        }
        return order;
    }

    // ------------------------------------------------------------------
    // Tagged instance-property stream: per property FName index, 1-byte
    // info (type code = info & 15, array index follows if info & 128, size
    // code = info >> 4 & 7: 0→1,1→2,2→4,3→12,4→16, 5-7 byte/word/dword
    // follow), optional array index, then the value. Stops at the "None"
    // terminator. Bools (type 3) carry their value in the info byte.
    // ------------------------------------------------------------------
    public readonly struct RawPropertyTag
    {
        public readonly string Name;
        public readonly int Type;
        public readonly string StructName;
        public readonly int ArrayIndex;
        public readonly byte[] Value;
        public readonly bool BoolValue;

        public RawPropertyTag(
            string name, int type, string structName, int arrayIndex, byte[] value, bool boolValue)
        {
            Name = name;
            Type = type;
            StructName = structName;
            ArrayIndex = arrayIndex;
            Value = value;
            BoolValue = boolValue;
        }
    }

    public List<RawPropertyTag> ReadInstanceProperties(PackageExport export)
    {
        var reader = new RawReader(_data) { Position = export.Offset };

        // Optional state block ahead of the property list.
        if ((export.Flags & RF_HasStack) != 0)
        {
            // The first compact index decides whether an extra StateFrame.Offset index is present
            // further on.
            var node = reader.CompactIndex();
            reader.CompactIndex(); // stateFrame.Node
            reader.Skip(8); // StateFrame.ProbeMask (QWORD)
            reader.Skip(4); // StateFrame.LatentAction (int)
            if (node != 0)
                reader.CompactIndex(); // StateFrame.Offset
        }

        var tags = new List<RawPropertyTag>();
        // The loop allows at most 10000 tags, so a list without its terminator throws instead of
        // running on.
        for (var guard = 0; guard < 10000; guard++)
        {
            var name = Name(reader.CompactIndex());
            if (name.Equals("None", StringComparison.OrdinalIgnoreCase))
                return tags;
            var info = reader.Byte();
            var type = info & 0x0F;
            var sizeByte = info >> 4 & 0x07;
            string structName = null;
            // Type code 10 carries an extra name index before any size bytes.
            if (type == 10) // structure property: nested type name follows
                structName = Name(reader.CompactIndex());
            int size;
            switch (sizeByte)
            {
                case 0: size = 1; break;
                case 1: size = 2; break;
                case 2: size = 4; break;
                case 3: size = 12; break;
                case 4: size = 16; break;
                case 5: size = reader.Byte(); break;
                case 6: size = reader.UInt16(); break;
                // The checked cast rejects a 4-byte size above int.MaxValue.
                case 7: size = checked((int)reader.UInt32()); break;
                default: throw new InvalidDataException("invalid property size code");
            }
            // A bool consumes no value bytes, and its value comes from the info byte's high bit.
            // That means a bool tag never reads an array index.
            if (type == 3) // bool: the value is the info byte's high bit
            {
                tags.Add(new RawPropertyTag(name, type, null, 0, Array.Empty<byte>(), (info & 0x80) != 0));
                continue;
            }
            var arrayIndex = 0;
            if ((info & 0x80) != 0)
                arrayIndex = ReadArrayIndex(reader);
            // The value bytes are copied raw; their meaning depends on Type and StructName.
            var value = new byte[size];
            for (var i = 0; i < size; i++)
                value[i] = reader.Byte();
            tags.Add(new RawPropertyTag(name, type, structName, arrayIndex, value, false));
        }
        throw new InvalidDataException("property list runaway");
    }

    /// <summary>
    /// A clear top bit means one byte. A top-bit pattern of 10 means two bytes with 14 bits; 11
    /// means four bytes with 30 bits. Example: 0x81 0x05 gives (1 &lt;&lt; 8) | 5 = 261.
    /// </summary>
    protected static int ReadArrayIndex(RawReader r)
    {
        var first = r.Byte();
        if ((first & 0x80) == 0)
            return first;
        if ((first & 0xC0) == 0xC0)
            return ((((first & 0x3F) << 8 | r.Byte()) << 8) | r.Byte()) << 8 | r.Byte();
        return (first & 0x3F) << 8 | r.Byte();
    }

    /// <summary>
    /// Parses tags exactly as ReadInstanceProperties does but keeps nothing. It starts directly at
    /// the tag list, so it does not skip a state block.
    /// </summary>
    protected void SkipTaggedProperties(RawReader r)
    {
        for (var guard = 0; guard < 10000; guard++)
        {
            var name = Name(r.CompactIndex());
            if (name.Equals("None", StringComparison.OrdinalIgnoreCase))
                return;
            var info = r.Byte();
            var type = info & 0x0F;
            var sizeByte = info >> 4 & 0x07;
            if (type == 10) // structure property: a structure name follows
                r.CompactIndex();
            int size;
            switch (sizeByte)
            {
                case 0: size = 1; break;
                case 1: size = 2; break;
                case 2: size = 4; break;
                case 3: size = 12; break;
                case 4: size = 16; break;
                case 5: size = r.Byte(); break;
                case 6: size = r.UInt16(); break;
                case 7: size = checked((int)r.UInt32()); break;
                default: throw new InvalidDataException("invalid property size code");
            }
            if (type == 3)
                continue; // bool value lives in the info byte
            if ((info & 0x80) != 0)
                SkipArrayIndex(r);
            r.Skip(size);
        }
        throw new InvalidDataException("property list runaway");
    }

    /// <summary>
    /// Consumes the same one, two or four bytes that ReadArrayIndex would read.
    /// </summary>
    protected static void SkipArrayIndex(RawReader r)
    {
        var first = r.Byte();
        if ((first & 0x80) == 0)
            return;
        r.Byte(); // second octet always present
        if ((first & 0xC0) == 0xC0)
            r.Skip(2); // third and fourth
    }

    // A CompactIndex count then count * element size.
    protected static void SkipArray(RawReader r, int elementSize, string label)
    {
        r.Skip(checked(CheckedCount(r.CompactIndex(), label) * elementSize));
    }

    protected string Name(int index)
    {
        // Any index outside the name table throws InvalidDataException, which also stops parsing
        // of a corrupt row.
        if (index < 0 || index >= _names.Length)
            throw new InvalidDataException("invalid name index: " + index);
        return _names[index];
    }

    protected static int CheckedCount(int value, string label)
    {
        // Accepts 0 to 10,000,000. Anything negative or larger throws, which keeps array
        // allocations and skip lengths bounded.
        if (value < 0 || value > 10000000)
            throw new InvalidDataException($"invalid {label} count: {value}");
        return value;
    }
}
