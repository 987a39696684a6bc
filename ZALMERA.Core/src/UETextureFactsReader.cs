/*
 * Finds the footstep sound and PolyFlags of textures used by map surfaces or drawn on a canvas.
 * Read locates the texture export in the map file or in a named package under the install root,
 * and FactsOfExport layers the export's stored properties over the class defaults. PolyFlags bit
 * positions come from the order of the Texture class's bool properties and are checked against
 * fixed values before use. Packages, facts, resource flags and class defaults are cached. Read
 * needs SetSource first, since Package throws when the root or map path it needs is unset.
 */
using ZALMERA.Core;
using UELib;
using UELib.Core;

namespace ZALMERA.UEScript;

public sealed class UETextureFactsReader
{
    private string? _installRoot;
    private string? _mapPath;
    private Dictionary<string, int>? _polyBits;

    /// <summary>
    /// Loaded packages are keyed by source package name, with the map under the fixed key
    /// &lt;map&gt;; this cache and _cache are dropped when the map path changes.
    /// </summary>
    private readonly Dictionary<string, UnrealPackage> _packages = new(UEPropNameComparer.Instance);
    private readonly Dictionary<string, UETextureFacts> _cache = new(UEPropNameComparer.Instance);
    /// <summary>
    /// Keyed by class name and path joined with a bar. Like _packagesByPath, _classDefaults and
    /// _polyBits, it is kept across SetSource and Reset.
    /// </summary>
    private readonly Dictionary<string, (int Flags, bool HasAnimNext)> _resourceFlags = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UnrealPackage> _packagesByPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (byte FootstepSound, int PolyFlags)> _classDefaults = new(UEPropNameComparer.Instance);

    /// <summary>
    /// The caches survive when the same map path is set again, compared ignoring case, even if the
    /// install root changes.
    /// </summary>
    public void SetSource(string installRoot, string mapPath)
    {
        if (!string.Equals(_mapPath, mapPath, StringComparison.OrdinalIgnoreCase))
        {
            _packages.Clear();
            _cache.Clear();
        }

        _installRoot = installRoot;
        _mapPath = mapPath;
    }

    public bool HasSource => _installRoot != null || _mapPath != null;

    public string? MapSource => _mapPath;

    public int CachedCount => _cache.Count;

    public void Reset()
    {
        _packages.Clear();
        _cache.Clear();
        _installRoot = null;
        _mapPath = null;
    }

    /// <summary>
    /// Facts are cached by the material's IdentityKey. Missing packages or exports throw
    /// NotSupportedException from the helpers, and nothing is cached for them.
    /// </summary>
    public UETextureFacts? Read(SurfMaterialRef material)
    {
        if (material == null)
            return null;

        string key = material.IdentityKey;
        if (_cache.TryGetValue(key, out UETextureFacts? cached))
            return cached;

        UExportTableItem export = FindExport(Package(material), material);
        UETextureFacts facts = FactsOfExport(export, out _);
        _cache[key] = facts;
        return facts;
    }

    /// <summary>
    /// Starts from the class defaults and overrides them with the properties stored on the export.
    /// FootstepSound takes the first raw byte, each PolyFlags bool sets its bit when true and
    /// clears it otherwise, and hasAnimNext reports whether AnimNext is stored. For example,
    /// defaults of 0x2 with bTransparent true and bMasked false give 0x4.
    /// </summary>
    private UETextureFacts FactsOfExport(UExportTableItem export, out bool hasAnimNext)
    {
        hasAnimNext = false;
        UObject obj = export.Object;
        obj.Load<UObjectRecordStream>();

        (byte footstepSound, int polyFlags) = ClassDefaults(export.Class?.ObjectName.ToString());
        Dictionary<string, int> polyBits = PolyBits();

        if (obj.Properties != null)
        {
            foreach (UDefaultProperty property in obj.Properties)
            {
                string? name = property?.Name.ToString();
                if (name == null)
                    continue;

                if (name.Equals("FootstepSound", StringComparison.OrdinalIgnoreCase))
                {
                    byte[]? raw = UEActorGraphLoader.RawValue(obj, name, property!.ArrayIndex);
                    if (raw != null && raw.Length > 0)
                        footstepSound = raw[0];
                }
                else if (polyBits.TryGetValue(name, out int bit))
                {
                    if (property!.BoolValue == true)
                        polyFlags |= bit;
                    else
                        polyFlags &= ~bit;
                }
                else if (name.Equals("AnimNext", StringComparison.OrdinalIgnoreCase))
                {
                    hasAnimNext = true;
                }
            }
        }

        return new UETextureFacts(footstepSound, polyFlags);
    }

    /// <summary>
    /// Handles three kinds of texture reference. A non-struct UEObject is read from its own
    /// properties, starting from zero. UEResourceRef and UObject are resolved to a package export
    /// whose flags are cached. Any other kind, or any texture with AnimNext, throws.
    /// </summary>
    public int PolyFlagsOfResource(object tex)
    {
        string path;
        string? className;
        switch (tex)
        {
            case UEObject { IsStruct: false } obj:
            {
                if (obj.GetProp(PK.AnimNext) != null)
                    throw new NotSupportedException($"UCanvas::DrawTile: texture {obj.GetProp(PK.Name)} has AnimNext — "
                        + "flags are taken from AnimCur after UTexture::Update, which is not ported");

                int flags = 0;
                foreach (KeyValuePair<string, int> bit in PolyBits())
                {
                    if (UEInterpreter.ToBool(obj.GetProp(bit.Key)))
                        flags |= bit.Value;
                }
                return flags;
            }
            case UEResourceRef resource:
                path = resource.ObjectPath ?? resource.Name;
                className = resource.Class;
                break;
            case UObject uobject:
                path = uobject.GetPath();
                className = uobject.Class?.Name.ToString();
                break;
            case UEObject:
            default:
                throw new NotSupportedException("UCanvas::DrawTile: texture reference of unknown kind " + tex?.GetType().Name);
        }

        // A missing class name becomes <?>, so the key <?>|Pkg.Tex is separate from
        // Texture|Pkg.Tex.
        string key = (className ?? "<?>") + "|" + path;
        if (!_resourceFlags.TryGetValue(key, out (int Flags, bool HasAnimNext) resourceFacts))
        {
            // The resolved export index is 1-based; loaded packages are shared by the physical
            // path.
            var resolved = UEClassRegistry.Shared.ResolveResourceExport(path, className);
            if (resolved == null)
                throw new NotSupportedException($"UCanvas::DrawTile: texture {className}'{path}' does not resolve to a package export");

            (string packagePath, int exportIndex) = resolved.Value;
            string physicalPath = UEClassRegistry.PhysicalPath(packagePath);
            if (!_packagesByPath.TryGetValue(physicalPath, out UnrealPackage? package))
            {
                package = UnrealLoader.LoadPackage(packagePath, FileAccess.Read);
                package.InitializePackage(UnrealPackage.InitFlags.All);
                _packagesByPath[physicalPath] = package;
            }

            int exportFlags = FactsOfExport(package.Exports[exportIndex - 1], out bool hasAnimNext).PolyFlags;
            resourceFacts = (exportFlags, hasAnimNext);
            _resourceFlags[key] = resourceFacts;
        }

        // The AnimNext check also runs on cached data, so every call for such a texture throws,
        // not only the first.
        if (resourceFacts.HasAnimNext)
            throw new NotSupportedException("UCanvas::DrawTile: texture " + path
                + " has AnimNext — flags are taken from AnimCur after UTexture::Update, which is not ported");

        int result = resourceFacts.Flags;
        // A texture proxy overrides only the bits whose property it holds, in both directions:
        // export flags 0x6 with a proxy bTransparent false give 0x2.
        UEObject? proxy = UEInterpreter.ExistingTextureProxy(tex);
        if (proxy != null)
        {
            foreach (KeyValuePair<string, int> bit in PolyBits())
            {
                if (proxy.Props.TryGetValue(bit.Key, out object? value))
                    result = UEInterpreter.ToBool(value) ? result | bit.Value : result & ~bit.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Creates a temporary object of the class, loads its defaults, and reads FootstepSound and the
    /// PolyFlags bools from them. A null class name means Texture, and results are cached per name.
    /// </summary>
    private (byte FootstepSound, int PolyFlags) ClassDefaults(string? className)
    {
        className ??= "Texture";
        if (_classDefaults.TryGetValue(className, out (byte FootstepSound, int PolyFlags) defaults))
            return defaults;

        UClass textureClass = UEClassRegistry.Shared.Find(className)
            ?? UEClassRegistry.Shared.FindImportedClass(className)
            ?? throw new NotSupportedException("TraceTexture: texture class " + className + " not found — nowhere to take defaults from");

        UEObject instance = new() { Class = textureClass };
        instance.LoadDefaults();

        byte footstepSound = (byte)UEInterpreter.ToInt(instance.GetProp(PK.FootstepSound));
        int polyFlags = 0;
        foreach (KeyValuePair<string, int> bit in PolyBits())
        {
            if (UEInterpreter.ToBool(instance.GetProp(bit.Key)))
                polyFlags |= bit.Value;
        }

        defaults = (footstepSound, polyFlags);
        _classDefaults[className] = defaults;
        return defaults;
    }

    /// <summary>
    /// A null SourcePackage means the texture is embedded in the map file; otherwise the package is
    /// located under the install root. Each key is loaded and initialized once.
    /// </summary>
    private UnrealPackage Package(SurfMaterialRef material)
    {
        string key = material.SourcePackage ?? "<map>";
        if (_packages.TryGetValue(key, out UnrealPackage? cached))
            return cached;

        string? packagePath;
        if (material.SourcePackage == null)
        {
            packagePath = _mapPath ?? throw new NotSupportedException("TraceTexture: map path not set, nowhere to read the embedded texture from");
        }
        else
        {
            string root = _installRoot ?? throw new NotSupportedException("TraceTexture: install root not set");
            packagePath = UEInstallPath.PackageFile(root, material.SourcePackage);
            if (packagePath == null)
                throw new NotSupportedException($"TraceTexture: package {material.SourcePackage} not found on any "
                    + $"of the [Core.System] paths under {root}");
        }

        UnrealPackage package = UnrealLoader.LoadPackage(packagePath, FileAccess.Read);
        package.InitializePackage(UnrealPackage.InitFlags.All);
        _packages[key] = package;
        return package;
    }

    /// <summary>
    /// A positive LocalExport is a 1-based index used directly. Otherwise the export must match the
    /// name, the class when given, and the full outer chain, and exactly one export may match.
    /// </summary>
    private static UExportTableItem FindExport(UnrealPackage package, SurfMaterialRef material)
    {
        if (material.LocalExport > 0)
        {
            if (material.LocalExport - 1 >= package.Exports.Count)
                throw new NotSupportedException($"TraceTexture: texture export {material.LocalExport} outside the table");

            return package.Exports[material.LocalExport - 1];
        }

        string[] outerChain = material.OuterChain;
        UExportTableItem? match = null;
        foreach (UExportTableItem export in package.Exports)
        {
            if (!export.ObjectName.ToString().Equals(material.Name, StringComparison.OrdinalIgnoreCase))
                continue;

            if (material.ClassName != null
                && !material.ClassName.Equals(export.Class?.ObjectName.ToString(), StringComparison.OrdinalIgnoreCase))
                continue;

            if (OuterChainMatches(package, export, outerChain))
            {
                if (match != null)
                    throw new NotSupportedException("TraceTexture: reference is ambiguous even by the full chain: " + material.Path);

                match = export;
            }
        }

        return match ?? throw new NotSupportedException("TraceTexture: texture export missing: " + material.Path);
    }

    /// <summary>
    /// want lists outer names from the immediate outer outward. The walk follows export outers only
    /// and succeeds when every name matched and none is left over. A texture Tex inside group Grp
    /// at package level matches a want of Grp alone.
    /// </summary>
    private static bool OuterChainMatches(UnrealPackage package, UExportTableItem export, string[] want)
    {
        int depth = 0;
        int outer = (int)export.OuterIndex;
        while (outer > 0)
        {
            if (outer - 1 >= package.Exports.Count)
                return false;

            UExportTableItem outerExport = package.Exports[outer - 1];
            if (depth >= want.Length
                || !want[depth].Equals(outerExport.ObjectName.ToString(), StringComparison.OrdinalIgnoreCase))
                return false;

            outer = (int)outerExport.OuterIndex;
            depth++;
        }

        return depth == want.Length;
    }

    /// <summary>
    /// Assigns bits, in the order EnumerateFields yields them, to the first unbroken run of bool
    /// properties on Texture, at most 32. The first bool gets 0x1, the second 0x2 and so on, and
    /// the first non-bool after a bool ends the run.
    /// </summary>
    private Dictionary<string, int> PolyBits()
    {
        if (_polyBits != null)
            return _polyBits;

        UStruct textureClass = UEClassRegistry.Shared.Find("Texture")
            ?? UEClassRegistry.Shared.FindImportedClass("Texture")
            ?? throw new NotSupportedException("TraceTexture: class Texture not found — nowhere to take the PolyFlags layout from");

        Dictionary<string, int> bits = new(UEPropNameComparer.Instance);
        int bitIndex = 0;
        bool done = false;
        foreach (UProperty property in textureClass.EnumerateFields<UProperty>())
        {
            if (property is UBoolProperty)
            {
                if (done)
                    break;

                bits[property.Name.ToString()] = 1 << bitIndex;
                if (++bitIndex == 32)
                    done = true;
            }
            else if (bitIndex > 0)
            {
                done = true;
            }
        }

        // The layout is checked against four fixed bit values before it is cached; a missing name
        // reads as 0x0, and any mismatch throws.
        foreach ((string name, int expected) in new[]
                 {
                     ("bMasked", 0x2),
                     ("bTransparent", 0x4),
                     ("bModulate", 0x40),
                     ("bUnlit", 0x400000)
                 })
        {
            if (!bits.TryGetValue(name, out int actual) || actual != expected)
                throw new NotSupportedException($"TraceTexture: PolyFlags layout diverged from shipped: {name} = 0x{actual:x}, "
                    + $"expected 0x{expected:x}");
        }

        _polyBits = bits;
        return bits;
    }
}
