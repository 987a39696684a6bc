namespace ZALMERA.UEScript;

public sealed class UEAnimSequenceInfo
{
    public string Name;
    public float Rate;
    public int NumFrames;
    /// <summary>
    /// Empty by default, so readers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<(float Frame, string Function)> Notifies = Array.Empty<(float Frame, string Function)>();
    public string Group;
}

// Ambient sound channel ids and their lookup.
public static class UEGalaxyChannels
{
    // Slot and object index fold into one id; the low bit carries noOverride.
    public static int ChannelId(int objectIndex, int slot, bool noOverride) => ((slot & 255) + objectIndex * 8) * 2 + (noOverride ? 1 : 0);
    /// <summary>
    /// XOR with the low bit masked compares everything but noOverride, so 52 and 53 match; a null
    /// sound matches any channel sound.
    /// </summary>
    public static bool Matches(int channelId, string channelSound, int id, string sound) => ((channelId ^ id) & ~1) == 0 && (sound is null || string.Equals(channelSound, sound, StringComparison.OrdinalIgnoreCase));
    /// <summary>First channel matching the id (ignoring the noOverride bit) and, when given, the sound; -1 if none.</summary>
    public static int FindFirst(IReadOnlyList<(int ChannelId, string Sound)> channels, int id, string sound)
    {
        if (channels is null) return -1;
        for (int i = 0; i < channels.Count; i++) if (Matches(channels[i].ChannelId, channels[i].Sound, id, sound)) return i;
        return -1;
    }
}

/// <summary>
/// Mesh, LodMesh and SkeletalMesh exports of the shipped System packages, by name. A name exported more than
/// once resolves by the object path's package; otherwise it fails loud.
/// </summary>
public sealed class UEMeshBounds
{
    private readonly Dictionary<string, List<(UEPackageReader Pkg, PackageExport Exp)>> _byName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Object-path and name-only queries for the same mesh cache separately; a failed resolution
    /// throws and is never cached.
    /// </summary>
    private readonly Dictionary<string, Hp1MeshHashFields> _cache = new(UEPropNameComparer.Instance); // keyed by object path, else name
    private readonly Dictionary<string, bool> _skeletalKind = new(UEPropNameComparer.Instance);
    private readonly Dictionary<string, UERefBone[]> _skeletons = new(UEPropNameComparer.Instance);

    public UEMeshBounds(string systemDir)
    {
        if (string.IsNullOrEmpty(systemDir) || !Directory.Exists(systemDir)) throw new DirectoryNotFoundException("mesh bounds: no System dir " + systemDir);
        // The install root is the System dir's parent; trimming the trailing separator keeps
        // GetDirectoryName from returning the System dir itself.
        foreach (var f in UEInstallPath.PackageFiles(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(systemDir.TrimEnd('/', '\\')))!, ["System"]))
        {
            var pkg = new UEPackageReader(f);
            foreach (var e in pkg.Exports)
            {
                // Mesh, LodMesh and SkeletalMesh exports only.
                var cls = pkg.ClassName(e);
                if (!cls.Equals("Mesh", StringComparison.OrdinalIgnoreCase) && !cls.Equals("LodMesh", StringComparison.OrdinalIgnoreCase)
                    && !cls.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase)) continue;
                // One name may collect exports from several packages; Resolve decides among them.
                if (!_byName.TryGetValue(e.Name, out var list)) _byName[e.Name] = list = [];
                list.Add((pkg, e));
            }
        }
    }

    /// <summary>Hash fields of the named mesh, cached per object path.</summary>
    public Hp1MeshHashFields GetHashFields(string name, string? objectPath = null)
    {
        if (_cache.TryGetValue(objectPath ?? name, out var hit)) return hit;
        var (p, e) = Resolve(name, objectPath);
        var r = p.ReadMeshHashFields(e);
        _cache[objectPath ?? name] = r;
        return r;
    }

    public bool IsSkeletal(string name, string? objectPath = null)
    {
        if (_skeletalKind.TryGetValue(objectPath ?? name, out var hit)) return hit;
        var (p, e) = Resolve(name, objectPath);
        bool kind = p.ClassName(e).Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase);
        _skeletalKind[objectPath ?? name] = kind;
        return kind;
    }

    private (UEPackageReader Pkg, PackageExport Exp) Resolve(string name, string? objectPath)
    {
        if (!_byName.TryGetValue(name, out var hits) || hits.Count == 0) throw new KeyNotFoundException("shipped mesh not found: " + name);
        if (hits.Count == 1) return hits[0];
        // The loader's path names the owning package; when it matches exactly one asset, that is the identity.
        if (objectPath is { } path && path.IndexOf('.') is > 0 and var dot)
        {
            // The text before the first dot is the package name, so Pkg.Mesh gives Pkg; a path
            // with no dot or a leading dot falls through to the ambiguity error.
            var pkg = path[..dot]; var m = hits.Where(h => string.Equals(h.Pkg.PackageName, pkg, StringComparison.OrdinalIgnoreCase)).ToList();
            if (m.Count == 1) return m[0];
        }
        // Reached when no package, or more than one, matches the path.
        throw new InvalidDataException($"ambiguous shipped mesh {name}: {hits.Count} exports (path='{objectPath}')");
    }

    /// <summary>Reference skeleton of the named mesh, cached per object path.</summary>
    public UERefBone[] GetRefSkeleton(string name, string? objectPath = null)
    {
        if (_skeletons.TryGetValue(objectPath ?? name, out var hit)) return hit;
        var (p, e) = Resolve(name, objectPath);
        var r = p.ReadRefSkeleton(e);
        _skeletons[objectPath ?? name] = r;
        return r;
    }
}

public sealed class UERefBone { public string Name; public int ParentIndex, NumChildren; }
