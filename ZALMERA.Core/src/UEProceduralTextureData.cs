/*
 * Builds design-time records for fire, wet and ice procedural textures by scanning the package
 * files under an install root. A lazily built map of class names to parent names, taken from the
 * System packages, feeds Derived, which gives the set of class names that count as textures or as
 * each procedural kind. Each package is then opened once with those names mapped to UTexture and
 * cached in _open, and each object is deserialized at most once through the shared _deserialized
 * set. Wet and ice decoding make two passes: the first indexes every texture export by full path,
 * and the second decodes each matching export and resolves its referenced textures against that
 * index. Soft failures are appended to Problems and the export is skipped, while some
 * inconsistencies, such as missing drop tags or a mip0 of the wrong size, throw
 * InvalidDataException.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UELib;
using UELib.Core;
using UELib.Engine;

namespace ZALMERA.UEScript;

/// <summary>
/// Design-time decode of the procedural textures: Fire, Wet and Ice.
///
/// Fire reads the spark array stored after the texture's mips, together with its tagged
/// properties and palette. Wet and Ice read their tagged properties and resolve their
/// source textures by full path across the loaded packages.
/// </summary>
public sealed class UEProceduralTextureData
{
    private readonly string _root;
    /// <summary>
    /// Opened packages keyed by exact file path. Wet and ice decoding index into it with paths
    /// saved in their first pass, which relies on Open having cached every one of them.
    /// </summary>
    private readonly Dictionary<string, UnrealPackage> _open = new Dictionary<string,UnrealPackage>(System.StringComparer.Ordinal);
    /// <summary>
    /// Objects whose BeginDeserializing has already run. HashSet.Add returning true is the guard
    /// that runs it at most once per object, and textures and palettes share it.
    /// </summary>
    private readonly HashSet<UObject> _deserialized = new HashSet<UObject>();
    /// <summary>
    /// Null until Packages is first read.
    /// </summary>
    private List<string> _packages;

    /// <summary>
    /// Non-fatal findings, one line each, tagged SKIP, FIRE NO PALETTE, FRACTAL MISMATCH or ICE.
    /// The list grows across calls and nothing here clears it.
    /// </summary>
    public readonly List<string> Problems = new List<string>();

    public UEProceduralTextureData(string installRoot)
    {
        // A null root fails here at construction rather than at the first lazy load.
        _root = installRoot ?? throw new System.ArgumentNullException(nameof(installRoot));
    }

    private List<string> Packages
    {
        get
        {
            // Computed once, so later calls reuse the list even if files change on disk.
            if (_packages != null) return _packages;
            var all = UEInstallPath.PackageFiles(_root, "Textures", "System", "Maps");
            // Sorting by file name fixes the scan order. That order decides which package wins
            // when the same full object path appears in more than one.
            return _packages = all.Distinct(System.StringComparer.Ordinal)
                                  .OrderBy(x => Path.GetFileName(x), System.StringComparer.Ordinal).ToList();
        }
    }

    // Object name -> Super name, System/ only. Built lazily because it opens the System
    // packages.
    private Dictionary<string, string> _super;
    private Dictionary<string, string> Super
    {
        get
        {
            // Built once. A missing System folder throws before anything loads, so every Derived
            // call, and with it every public decode, fails the same way.
            if (_super != null) return _super;
            var s = new Dictionary<string, string>(System.StringComparer.Ordinal);
            var dir = Path.Combine(_root, "System");
            if (!Directory.Exists(dir))
                throw new InvalidDataException("procedural textures: no directory " + dir);
            // A class name exported by two packages keeps the parent from the later package in
            // file-name order, because later writes overwrite earlier ones.
            foreach (var f in UEInstallPath.PackageFiles(_root, "System").OrderBy(x => Path.GetFileName(x), System.StringComparer.Ordinal))
            {
                // These loads are not stored in _open. Texture decoding opens its packages
                // separately, with the texture class mapping.
                var p = UnrealLoader.LoadPackage(f, FileAccess.Read); p.InitializePackage(UnrealPackage.InitFlags.All);
                foreach (var e in p.Exports)
                {
                    // Only class exports contribute. A class with no parent name gets no key, so
                    // it can appear only as a value.
                    if (e.Object is not UClass c) continue;
                    var sup = c.Super?.Name;
                    if (!string.IsNullOrEmpty(sup)) s[e.ObjectName.ToString()] = sup;
                }
            }
            return _super = s;
        }
    }

    // Names whose Super chain reaches `root` — and `root` itself.
    private HashSet<string> Derived(string root)
    {
        // Forces the Super map to load, which may throw if System is missing.
        var sup = Super;
        var set = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var name in sup.Keys)
        {
            var cur = name;
            // Capping the hops at Count+1 ends the walk even if the map holds a cycle, since a
            // chain without repeats can't be longer than the number of keys.
            for (int hop = 0; hop <= sup.Count; hop++)
            {
                // Example: with A->B and B->Texture, the walk from A reaches Texture in two hops,
                // so A joins the set for root Texture.
                if (cur == root) { set.Add(name); break; }
                if (!sup.TryGetValue(cur, out var next)) break;
                cur = next;
            }
        }
        // The root itself is included only if it occurs in the map at all. An unknown root gives
        // an empty set, which the public methods turn into an InvalidDataException.
        if (sup.ContainsKey(root) || sup.ContainsValue(root)) set.Add(root);
        return set;
    }

    /// <summary>
    /// Opens a package once, with every texture class registered as UTexture so its
    /// exports deserialize as textures.
    /// </summary>
    private UnrealPackage Open(string pkgPath, HashSet<string> textureClasses)
    {
        // Cached by path, so a class set passed on a later call is ignored. Every caller here
        // passes Derived("Texture").
        if (_open.TryGetValue(pkgPath, out var p)) return p;
        p = UnrealLoader.LoadPackage(pkgPath, FileAccess.Read);
        // Registered before InitializePackage so the mapping is in place when the exports are
        // initialized.
        foreach (var name in textureClasses)
            p.AddClassType(name, typeof(UTexture));
        p.InitializePackage(UnrealPackage.InitFlags.All);
        _open[pkgPath] = p;
        return p;
    }

    /// <summary>
    /// Null for an export that didn't become a UTexture. Otherwise deserializes it on first request
    /// only and returns the same object afterwards.
    /// </summary>
    private UTexture Tex(UExportTableItem exp)
    {
        var tex = exp.Object as UTexture;
        if (tex == null) return null;
        if (_deserialized.Add(tex)) tex.BeginDeserializing();
        return tex;
    }

    public sealed class Fire
    {
        public string Path;
        public string Name;
        public int USize, VSize, RenderHeat, SparksLimit, PrimeCount, FxFrequency;
        public float MinFrameRate, MaxFrameRate;
        public bool Rising;
        public int MipZeroR, MipZeroG, MipZeroB;
        public int SparkCount;
        /// <summary>
        /// SparkCount records of 8 bytes each, copied as stored.
        /// </summary>
        public byte[] Sparks;
        public byte[] Palette;
    }

    /// <summary>
    /// Returns one Fire per distinct full path of a fire-class export. It pairs the stream spark
    /// array with the NumSparks tag, and skips with a Problems entry any export lacking a full
    /// palette or matching counts.
    /// </summary>
    public List<Fire> FireTextures()
    {
        var texCls = Derived("Texture");
        var fireCls = Derived("FireTexture");
        if (fireCls.Count == 0)
            throw new InvalidDataException("procedural textures: no FireTexture class in the class tree");
        var rows = new List<Fire>();
        var have = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var f in Packages)
        {
            // Unlike wet and ice, a package that fails to open throws out of this method.
            var p = Open(f, texCls);
            var pkg = Path.GetFileNameWithoutExtension(f);
            foreach (var exp in p.Exports)
            {
                // An export without a class name is treated as Class and so never matches a fire
                // class.
                var cls = exp.ClassName?.ToString() ?? "Class";
                if (!fireCls.Contains(cls)) continue;
                var path = UETextureSource.FullPathOf(pkg, exp);
                // A path already seen in an earlier package in sort order is skipped.
                if (!have.Add(path)) continue;
                var tex = Tex(exp);
                // A texture without mips is skipped with no Problems entry.
                if (tex == null || tex.Mips == null || tex.Mips.Count == 0) continue;
                if (tex.Palette == null)
                {
                    Problems.Add("FIRE NO PALETTE " + path);
                    continue;
                }
                if (_deserialized.Add(tex.Palette)) tex.Palette.BeginDeserializing();
                // A missing palette and one with fewer than 256 colours are logged the same way
                // and skipped.
                if (tex.Palette.Colors == null || tex.Palette.Colors.Count < 256)
                {
                    Problems.Add("FIRE NO PALETTE " + path);
                    continue;
                }
                // The spark array follows the last mip's data.
                var m = tex.Mips[tex.Mips.Count - 1];
                // Ten bytes past the end of the last mip's stored data. The count read there must
                // equal the NumSparks tag, which is how a wrong offset is detected.
                long sparksPos = m.Data.StorageOffset + m.Data.StorageSize + 4 + 4 + 1 + 1;
                int numSparks = PropInt(tex, "NumSparks", 0);
                var s = ReadSparks(f, sparksPos, out int encoded);
                // On a short file or a count mismatch the texture is logged and dropped rather
                // than emitted with a wrong spark array.
                if (s == null || encoded != numSparks)
                {
                    Problems.Add($"FRACTAL MISMATCH {path}: NumSparks={numSparks}, {encoded} in the stream — the spark array offset is wrong");
                    continue;
                }

                // The palette becomes R,G,B triples: colour i takes bytes 3i to 3i+2, e.g. colour
                // 2 takes 6, 7 and 8. Alpha is dropped.
                var pal = new byte[768];
                for (int i = 0; i < 256; i++)
                {
                    var c = tex.Palette.Colors[i];
                    pal[i * 3] = c.R; pal[i * 3 + 1] = c.G; pal[i * 3 + 2] = c.B;
                }
                // Name is the text after the last dot of the full path, or the whole path when it
                // has no dot.
                int dot = path.LastIndexOf('.');
                rows.Add(new Fire
                {
                    Path = path,
                    Name = dot >= 0 ? path.Substring(dot + 1) : path,
                    USize = PropInt(tex, "USize", 0), VSize = PropInt(tex, "VSize", 0),
                    RenderHeat = PropInt(tex, "RenderHeat", 0),
                    SparksLimit = PropInt(tex, "SparksLimit", 0), PrimeCount = PropInt(tex, "PrimeCount", 0),
                    FxFrequency = PropInt(tex, "FX_Frequency", 0),
                    MinFrameRate = PropFloat(tex, "MinFrameRate", 0), MaxFrameRate = PropFloat(tex, "MaxFrameRate", 0),
                    Rising = PropBool(tex, "bRising"),
                    MipZeroR = PropColour(tex, "MipZero", 0), MipZeroG = PropColour(tex, "MipZero", 1), MipZeroB = PropColour(tex, "MipZero", 2),
                    SparkCount = encoded, Sparks = s, Palette = pal,
                });
            }
        }
        return rows;
    }

    public sealed class Wet
    {
        public string Path;
        /// <summary>
        /// W and H are mip0's dimensions, and UBits and VBits are their Log2 values, e.g. 256 gives
        /// 8.
        /// </summary>
        public int W, H, UBits, VBits, DropType, WaveAmp;
        public int FxFrequency, FxPhase, FxAmplitude, FxSpeed, FxRadius, FxSize, FxDepth, FxTime;
        public int NumDrops;
        /// <summary>
        /// NumDrops entries of 8 raw tag bytes each, in index order.
        /// </summary>
        public byte[] Drops;
        public float MinFrameRate, MaxFrameRate;
        public int PrimeCount;
        // Source texture (SourceTexture). "" when it is not set or could not be resolved.
        // SourceMip0 is the source's mip0 bytes as stored in the package.
        public string SourcePath, SourceMissing;
        public int SourceW, SourceH, SourceUBits, SourceVBits;
        public byte[] SourcePalette, SourceMip0;
    }

    /// <summary>
    /// Returns one Wet per wet-class export with mips. Its drops come from the tags, and its source
    /// texture is resolved through the full-path index of every texture in the loaded packages.
    /// </summary>
    public List<Wet> WetTextures()
    {
        var texCls = Derived("Texture");
        var wetCls = Derived("WetTexture");
        if (wetCls.Count == 0)
            throw new InvalidDataException("procedural textures: no WetTexture class in the class tree");
        // Every Texture by its FullPathOf, to resolve SourceTexture. The first package
        // holding a path wins.
        var byPath = new Dictionary<string, (string Pkg, int Slot)>(System.StringComparer.OrdinalIgnoreCase);
        // Wet exports by package path and export slot. Decoding waits until every package is
        // indexed, so a source can sit in a later package.
        var wets = new List<(string Pkg, int Slot)>();
        foreach (var f in Packages)
        {
            UnrealPackage p;
            try { p = Open(f, texCls); }
            catch (System.Exception e)
            {
                // One unreadable package must not take the others out.
                Problems.Add("SKIP " + Path.GetFileName(f) + ": " + e.Message);
                continue;
            }
            var pkg = Path.GetFileNameWithoutExtension(f);
            for (int s = 0; s < p.Exports.Count; s++)
            {
                var exp = p.Exports[s];
                var cls = exp.ClassName?.ToString() ?? "Class";
                if (!texCls.Contains(cls)) continue;
                var path = UETextureSource.FullPathOf(pkg, exp);
                // Keys ignore case, so paths differing only in case collide and the first one
                // wins.
                if (!byPath.ContainsKey(path)) byPath[path] = (f, s);
                if (wetCls.Contains(cls)) wets.Add((f, s));
            }
        }
        var rows = new List<Wet>();
        foreach (var w in wets)
        {
            // Present, because the first pass opened every package it listed.
            var p = _open[w.Pkg];
            var pkg = Path.GetFileNameWithoutExtension(w.Pkg);
            var tex = Tex(p.Exports[w.Slot]);
            if (tex == null || tex.Mips == null || tex.Mips.Count == 0) continue;
            var path = UETextureSource.FullPathOf(pkg, p.Exports[w.Slot]);
            var m0 = tex.Mips[0];
            // A missing or unparsable NumDrops gives 0 drops and an empty array.
            int numDrops = PropInt(tex, "NumDrops", 0);
            // Example: NumDrops 3 gives 24 bytes, with drop d at offset 8d.
            var drops = new byte[numDrops * 8];
            for (int d = 0; d < numDrops; d++)
            {
                // Drops[0] may be stored without an array index.
                var bytes = Raw(tex, "Drops", d);
                if (bytes == null || bytes.Length != 8)
                    throw new InvalidDataException($"WET DROPS {path}: Drops[{d}] missing from the tags with NumDrops={numDrops}");
                System.Array.Copy(bytes, 0, drops, d * 8, 8);
            }

            // SourceTexture is an export in this package (1 + object index), or
            // an import (-1 - import index) -> the import's full name.
            string source = null;
            // Only the first SourceTexture entry is used.
            foreach (var kv in tex.GetRawPropertyValueBytesAll("SourceTexture"))
            {
                // An index of 0 makes RefPath return null, which later becomes SourceMissing
                // "None".
                source = RefPath(p, pkg, Cidx(kv.Value));
                break;
            }
            var rec = new Wet
            {
                Path = path,
                W = m0.USize, H = m0.VSize,
                UBits = Log2(m0.USize), VBits = Log2(m0.VSize),
                DropType = PropInt(tex, "DropType", 1), WaveAmp = PropInt(tex, "WaveAmp", 128),
                FxFrequency = PropInt(tex, "FX_Frequency", 8), FxPhase = PropInt(tex, "FX_Phase", 8),
                FxAmplitude = PropInt(tex, "FX_Amplitude", 255), FxSpeed = PropInt(tex, "FX_Speed", 255),
                FxRadius = PropInt(tex, "FX_Radius", 128), FxSize = PropInt(tex, "FX_Size", 30),
                FxDepth = PropInt(tex, "FX_Depth", 255), FxTime = PropInt(tex, "FX_Time", 30),
                NumDrops = numDrops, Drops = drops,
                MinFrameRate = PropFloat(tex, "MinFrameRate", 0), MaxFrameRate = PropFloat(tex, "MaxFrameRate", 0),
                PrimeCount = PropInt(tex, "PrimeCount", 0),
            };
            // A name we cannot place leaves the source fields out — no palette is invented.
            if (source != null && byPath.TryGetValue(source, out var sp))
            {
                // Unlike the wet texture itself, a matched source with no mips or palette throws
                // rather than being skipped.
                var src = Tex(_open[sp.Pkg].Exports[sp.Slot]);
                if (src == null || src.Mips == null || src.Mips.Count == 0 || src.Palette == null)
                    throw new InvalidDataException($"WET SOURCE {path}: source {source} has no mips/palette");
                if (_deserialized.Add(src.Palette)) src.Palette.BeginDeserializing();
                var sm0 = src.Mips[0];
                // FileBytes always returns StorageSize bytes, so the check below requires one
                // stored byte per pixel, e.g. 4096 for 64x64.
                var s0 = FileBytes(sp.Pkg, sm0.Data.StorageOffset, sm0.Data.StorageSize);
                if (s0.Length != sm0.USize * sm0.VSize)
                    throw new InvalidDataException($"WET SOURCE {path}: mip0 {source} {s0.Length} != {sm0.USize}x{sm0.VSize}");
                var pal = new byte[768];
                for (int i = 0; i < 256; i++)
                {
                    var c = src.Palette.Colors[i];
                    pal[i * 3] = c.R; pal[i * 3 + 1] = c.G; pal[i * 3 + 2] = c.B;
                }
                rec.SourcePath = source;
                rec.SourceW = sm0.USize; rec.SourceH = sm0.VSize;
                rec.SourceUBits = Log2(sm0.USize); rec.SourceVBits = Log2(sm0.VSize);
                rec.SourcePalette = pal; rec.SourceMip0 = s0; rec.SourceMissing = "";
            }
            else
            {
                // SourceMissing is "None" when no source is set and the reference path
                // when it is set but unresolved.
                rec.SourcePath = "";
                // On this branch the palette is an empty array but mip0 is null.
                rec.SourcePalette = System.Array.Empty<byte>();
                rec.SourceMip0 = null;
                rec.SourceMissing = source ?? "None";
            }
            rows.Add(rec);
        }
        return rows;
    }

    public sealed class Ice
    {
        public string Path;
        public int USize, VSize;
        public int PanningStyle, Frequency, Amplitude, HorizPanSpeed, VertPanSpeed;
        public int TimeMethod, PrimeCount;
        public float UPosition, VPosition, MasterCount, MinFrameRate, MaxFrameRate;
        public bool MoveIce;
        // "" when SourceTexture/GlassTexture is not set.
        public string SourcePath, GlassPath;
        // Source pixels expanded to the ice's size, its palette, and the glass pixels —
        // null where the source or glass was dropped.
        public byte[] SourceP8, SourcePalette, GlassP8;
        // Why the source or glass was dropped. "" when nothing was dropped.
        public string Dropped;
        // The fields that were absent and got their defaults.
        public readonly List<string> Defaulted = new List<string>();
        /// <summary>
        /// Set only when source pixels exist; see IceLocalSource.
        /// </summary>
        public bool LocalSource;
    }

    /// <summary>
    /// True when the source size differs from the ice size or the glass is unusable. E.g. 256x256
    /// ice with a 128x128 source gives true; equal sizes with usable glass give false.
    /// </summary>
    public static bool IceLocalSource(int iceW, int iceH, int srcW, int srcH, bool glassUsable)
        => srcW != iceW || srcH != iceH || !glassUsable;

    /// <summary>
    /// Returns one Ice per ice-class export with mips. It records each tag that fell back to a
    /// default, expands the source to the ice's size and keeps the glass only when it fits, writing
    /// every refusal into Dropped.
    /// </summary>
    public List<Ice> IceTextures()
    {
        var texCls = Derived("Texture");
        var iceCls = Derived("IceTexture");
        if (iceCls.Count == 0)
            throw new InvalidDataException("procedural textures: no IceTexture class in the class tree");
        // Same first-pass index as in WetTextures: keys ignore case and the first package in sort
        // order wins.
        var index = new Dictionary<string, (string Pkg, int Slot)>(System.StringComparer.OrdinalIgnoreCase);
        var iceExports = new List<(string Pkg, int Slot)>();
        foreach (var f in Packages)
        {
            UnrealPackage p;
            try { p = Open(f, texCls); }
            catch (System.Exception e) { Problems.Add("SKIP " + Path.GetFileName(f) + ": " + e.Message); continue; }
            var pkg = Path.GetFileNameWithoutExtension(f);
            for (int s = 0; s < p.Exports.Count; s++)
            {
                var exp = p.Exports[s];
                var cls = exp.ClassName?.ToString() ?? "Class";
                if (!texCls.Contains(cls)) continue;
                var path = UETextureSource.FullPathOf(pkg, exp);
                if (!index.ContainsKey(path)) index[path] = (f, s);
                if (iceCls.Contains(cls)) iceExports.Add((f, s));
            }
        }
        // Resolves a referenced texture by exact full path; absent otherwise — the caller
        // decides the consequence.
        (int w, int h, int uBits, int vBits, byte[] p8, byte[] pal)? ice(string refPath, string owner, string role)
        {
            if (!index.TryGetValue(refPath, out var sp))
            {
                Problems.Add($"ICE {owner}: {role} {refPath} not found in the packages");
                return null;
            }
            // A path that is found but is not a texture with mips and a palette is logged and
            // gives null.
            var src = Tex(_open[sp.Pkg].Exports[sp.Slot]);
            if (src == null || src.Mips == null || src.Mips.Count == 0 || src.Palette == null)
            {
                Problems.Add($"ICE {owner}: {role} {refPath} has no mips/palette");
                return null;
            }
            if (_deserialized.Add(src.Palette)) src.Palette.BeginDeserializing();
            var m = src.Mips[0];
            var p8 = FileBytes(sp.Pkg, m.Data.StorageOffset, m.Data.StorageSize);
            // Unlike those misses, a mip0 whose stored size isn't one byte per pixel throws.
            if (p8.Length != m.USize * m.VSize)
                throw new InvalidDataException($"ICE {owner}: mip0 {refPath} {p8.Length} != {m.USize}x{m.VSize}");
            var pal = new byte[768];
            for (int i = 0; i < 256; i++)
            {
                var c = src.Palette.Colors[i];
                pal[i * 3] = c.R; pal[i * 3 + 1] = c.G; pal[i * 3 + 2] = c.B;
            }
            return (m.USize, m.VSize, Log2(m.USize), Log2(m.VSize), p8, pal);
        }
        var rows = new List<Ice>();
        foreach (var (f, s) in iceExports)
        {
            var p = _open[f];
            var pkg = Path.GetFileNameWithoutExtension(f);
            var tex = Tex(p.Exports[s]);
            if (tex == null || tex.Mips == null || tex.Mips.Count == 0) continue;
            var path = UETextureSource.FullPathOf(pkg, p.Exports[s]);
            var m0 = tex.Mips[0];
            Ice rec;
            int I(string name, int init)
            {
                var v = PropValue(tex, name);
                if (v != null && v.Length > 0) return PropInt(tex, name, init);
                rec.Defaulted.Add(name); return init;
            }
            float F(string name, float init)
            {
                var v = PropValue(tex, name);
                if (v != null && v.Length > 0) return PropFloat(tex, name, init);
                rec.Defaulted.Add(name); return init;
            }
            rec = new Ice { Path = path, USize = m0.USize, VSize = m0.VSize, Dropped = "" };
            rec.PanningStyle = I("PanningStyle", 0);
            rec.HorizPanSpeed = I("HorizPanSpeed", 128);
            rec.VertPanSpeed = I("VertPanSpeed", 128);
            rec.Frequency = I("Frequency", 11);
            rec.Amplitude = I("Amplitude", 44);
            rec.UPosition = F("UPosition", 0);
            rec.VPosition = F("VPosition", 0);
            rec.MasterCount = F("MasterCount", 0);
            rec.TimeMethod = I("TimeMethod", 0);
            rec.MinFrameRate = F("MinFrameRate", 0);
            rec.MaxFrameRate = F("MaxFrameRate", 0);
            rec.PrimeCount = I("PrimeCount", 0);
            // Absent -> MoveIce true.
            {
                var v = PropValue(tex, "MoveIce");
                if (v != null && v.Length > 0) rec.MoveIce = PropBool(tex, "MoveIce");
                else { rec.MoveIce = true; rec.Defaulted.Add("MoveIce"); }
            }
            // Absent references: None.
            rec.SourcePath = ""; rec.GlassPath = "";
            // Only the first entry is used. An index of 0 leaves the path empty.
            foreach (var kv in tex.GetRawPropertyValueBytesAll("SourceTexture"))
            { rec.SourcePath = RefPath(p, pkg, Cidx(kv.Value)) ?? ""; break; }
            foreach (var kv in tex.GetRawPropertyValueBytesAll("GlassTexture"))
            { rec.GlassPath = RefPath(p, pkg, Cidx(kv.Value)) ?? ""; break; }
            int uBits = Log2(rec.USize), vBits = Log2(rec.VSize);
            int srcW = 0, srcH = 0;
            if (rec.SourcePath.Length > 0)
            {
                // Ice under 8 pixels on either side never resolves its source, and the reason is
                // appended to Dropped.
                if (rec.USize < 8 || rec.VSize < 8)
                    rec.Dropped += "source: ice smaller than 8 (PostLoad :6327-6330); ";
                else
                {
                    var iceRef = ice(rec.SourcePath, path, "source");
                    if (iceRef.HasValue)
                    {
                        srcW = iceRef.Value.w; srcH = iceRef.Value.h;
                        // The shifts are the difference in bit sizes between ice and source, e.g.
                        // 256-wide ice over a 64-wide source gives uShift 2.
                        int uShift = uBits - iceRef.Value.uBits, vShift = vBits - iceRef.Value.vBits;
                        if (uShift < 0 || vShift < 0)
                            rec.Dropped += $"source {srcW}x{srcH} larger than the ice (PostLoad :6346-6348); ";
                        else
                        {
                            var decoded = new byte[rec.USize * rec.VSize];
                            for (int v = 0; v < rec.VSize; v++)
                            for (int u = 0; u < rec.USize; u++)
                            {
                                // Each source pixel fills a block of 2^uShift by 2^vShift. With
                                // both shifts 2 and source uBits 6, u=10 and v=5 read index 2 +
                                // (1<<6) = 66.
                                int mask = (u >> uShift) + ((v >> vShift) << iceRef.Value.uBits);
                                decoded[v * rec.USize + u] = iceRef.Value.p8[mask];
                            }
                            rec.SourceP8 = decoded; rec.SourcePalette = iceRef.Value.pal;
                        }
                    }
                }
            }
            // Glass is only considered once source pixels exist, and it must match the ice size
            // exactly.
            if (rec.GlassPath.Length > 0 && rec.SourceP8 != null)
            {
                var iceRef = ice(rec.GlassPath, path, "glass");
                if (iceRef.HasValue)
                {
                    if (iceRef.Value.w != rec.USize || iceRef.Value.h != rec.VSize)
                        rec.Dropped += $"glass {iceRef.Value.w}x{iceRef.Value.h} != {rec.USize}x{rec.VSize} (PostLoad :6337-6343); ";
                    else rec.GlassP8 = iceRef.Value.p8;
                }
            }
            // srcW and srcH stay 0 when the source didn't resolve, but then SourceP8 is null and
            // LocalSource is false anyway.
            rec.LocalSource = rec.SourceP8 != null && IceLocalSource(rec.USize, rec.VSize,
                srcW, srcH,
                rec.GlassP8 != null);
            rows.Add(rec);
        }
        return rows;
    }

    // One named tag, by name — never by position. null when the tag is absent.
    private static string PropValue(UObject o, string name)
    {
        if (o.Properties == null) return null;
        foreach (var p in o.Properties)
            if (string.Equals((p != null) ? p.Name.ToString() : (string)null, name, System.StringComparison.Ordinal))
                try { return p.Value; } catch { return null; }
        return null;
    }

    private static int PropInt(UObject o, string name, int fallback)
        => int.TryParse(PropValue(o, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : fallback;

    private static float PropFloat(UObject o, string name, float fallback)
        => float.TryParse(PropValue(o, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : fallback;

    private static bool PropBool(UObject o, string name)
        => string.Equals(PropValue(o, name), "true", System.StringComparison.OrdinalIgnoreCase);

    // A colour struct's R, G or B member by name, e.g. MipZero=(B=255,G=12,R=240,A=255).
    // 0 on an absent member.
    private static int PropColour(UObject o, string name, int component)
    {
        var v = PropValue(o, name);
        if (string.IsNullOrEmpty(v)) return 0;
        // Component 0 is R, 1 is G, and any other value is B. E.g. for the value above, component
        // 1 finds "G=" and then reads "12", giving 12.
        char want = component == 0 ? 'R' : component == 1 ? 'G' : 'B';
        int at = v.IndexOf(want + "=", System.StringComparison.Ordinal);
        if (at < 0) return 0;
        // Steps past the letter and the equals sign.
        at += 2;
        int end = at;
        while (end < v.Length && (char.IsDigit(v[end]) || v[end] == '-')) end++;
        return int.TryParse(v.Substring(at, end - at), out var x) ? x : 0;
    }

    private static byte[] Raw(UObject o, string name, int arrayIndex)
    {
        foreach (var kv in o.GetRawPropertyValueBytesAll(name))
            if (kv.Key == arrayIndex || (arrayIndex == 0 && kv.Key < 0)) return kv.Value;
        return null;
    }

    // The smallest exponent with 1<<exponent >= v, starting at 0.
    private static int Log2(int v)
    {
        // Examples: 256 gives 8, 100 gives 7 (128 >= 100), and 0 or 1 give 0.
        int u = 0;
        while ((1 << u) < v) u++;
        return u;
    }

    // Package reference, compact index: a signed varint.
    private static int Cidx(byte[] b)
    {
        int p = 0;
        // Bit 0x80 of the first byte is the sign, 0x40 says more bytes follow, and the low 6 bits
        // start the value. Each following byte adds 7 bits and continues while its 0x80 is set,
        // with at most 4 following bytes. E.g. 0x41 0x01 gives 1 + (1<<6) = 65, and 0x81 gives -1.
        byte b0 = b[p++];
        bool neg = (b0 & 0x80) != 0;
        int v = b0 & 0x3F;
        if ((b0 & 0x40) != 0)
        {
            int sh = 6;
            for (int i = 0; i < 4; i++)
            {
                byte bi = b[p++];
                v |= (bi & 0x7F) << sh; sh += 7;
                if ((bi & 0x80) == 0) break;
            }
        }
        return neg ? -v : v;
    }

    // The full path of a package reference.
    private static string RefPath(UnrealPackage pkg, string pkgName, int idx)
    {
        // Positive indexes name exports, with index 1 being export 0.
        if (idx > 0) return UETextureSource.FullPathOf(pkgName, pkg.Exports[idx - 1]);
        if (idx < 0)
        {
            var parts = new List<string>();
            // Walks the outer chain from the import upward, and then reverses it so the outermost
            // name comes first, e.g. import X inside Y inside Z gives "Z.Y.X".
            for (UObjectTableItem h = pkg.Imports[-idx - 1]; h != null; h = h.Outer) parts.Add(h.ObjectName.ToString());
            parts.Reverse();
            return string.Join(".", parts);
        }
        // Index 0 gives null.
        return null;
    }

    private static byte[] FileBytes(string path, long off, long size)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
        fs.Position = off;
        // The array always has length size. A short read stops the loop and leaves the tail zero.
        var b = new byte[size];
        int got = 0;
        while (got < b.Length)
        {
            int r = fs.Read(b, got, b.Length - got);
            if (r <= 0) break;
            got += r;
        }
        return b;
    }

    // Compact index read from a stream; -1 when the stream ends first.
    private static int ReadCompactIndex(Stream s)
    {
        int b0 = s.ReadByte();
        // Any negative result, a real negative index or the end of the stream, is rejected by
        // ReadSparks alike.
        if (b0 < 0) return -1;
        bool neg = (b0 & 0x80) != 0;
        int v = b0 & 0x3F;
        if ((b0 & 0x40) != 0)
        {
            int sh = 6;
            for (int i = 0; i < 4; i++)
            {
                int bi = s.ReadByte();
                if (bi < 0) return -1;
                v |= (bi & 0x7F) << sh; sh += 7;
                if ((bi & 0x80) == 0) break;
            }
        }
        return neg ? -v : v;
    }

    /// <summary>
    /// The stored spark array at the given stream position: a compact-index count followed
    /// by 8 bytes per spark. Returns null if the position, the count or the bytes run past
    /// the end of the file; the count read is returned in <paramref name="count"/>.
    /// </summary>
    private static byte[] ReadSparks(string pkgPath, long pos, out int count)
    {
        // count stays -1 when the start position lies outside the file.
        count = -1;
        using var fs = new FileStream(pkgPath, FileMode.Open, FileAccess.Read);
        if (pos < 0 || pos >= fs.Length) return null;
        fs.Position = pos;
        count = ReadCompactIndex(fs);
        // Counts above one million are refused before anything is allocated.
        if (count < 0 || count > 1_000_000) return null;
        long total = (long)count * 8;
        // Example: a count of 3 needs 24 bytes after the count. Fewer left in the file gives null,
        // with count still set to the value read.
        if (fs.Position + total > fs.Length) return null;
        var s = new byte[total];
        int got = 0;
        while (got < s.Length)
        {
            int r = fs.Read(s, got, s.Length - got);
            if (r <= 0) break;
            got += r;
        }
        // A short read gives null rather than a partly filled array.
        return got == s.Length ? s : null;
    }
}
