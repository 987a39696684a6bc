using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using ZALMERA.UEScript;
using UELib;
using UELib.Core;

namespace ZALMERA.Core;

public sealed class UEClassRegistry
{
    public static UEClassRegistry Shared;

    private readonly Dictionary<string, UClass>                      _classByName = new(UEPropNameComparer.Instance);
    private readonly Dictionary<int, UFunction>                      _functionByNativeIndex = new();
    private readonly List<UnrealPackage>                             _packages = new();
    private readonly Dictionary<string, UnrealPackage>               _packageByName = new(UEPropNameComparer.Instance);
    private readonly List<UnrealPackage>                             _levelPackages = new();
    private readonly Dictionary<string, IReadOnlyList<string>>       _enumNames = new(UEPropNameComparer.Instance);
    private readonly Dictionary<UClass, Dictionary<string, bool>>    _isACache = new(UERefComparer<UClass>.Instance);
    /// <summary>
    /// Must stay a power of two, because the slot is computed with a mask of IsAMemoSize - 1.
    /// </summary>
    private const int IsAMemoSize = 1024;
    private readonly IsAHit[] _isAMemo = new IsAHit[IsAMemoSize];
    private readonly Dictionary<UClass, Dictionary<UClass, bool>> _childCache = new(UERefComparer<UClass>.Instance);
    private readonly Dictionary<string, UnrealPackage>               _resourcePackages =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string>                                 _missingSafeReplace = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConditionalWeakTable<UnrealPackage, Dictionary<int, string>> _importPaths = new();
    private readonly Dictionary<string, int>                         _loadRank = new(UEPropNameComparer.Instance);   // class name → rank
    private readonly Dictionary<string, UClass>                      _rankOwner = new(UEPropNameComparer.Instance);  // name → the CLASS that holds the rank

    private static readonly HashSet<string> NativeSafeReplace = new(StringComparer.OrdinalIgnoreCase)
    {
        "Engine.Sound", "Engine.Music", "Engine.Texture", "Engine.Palette"
    };

    private int _nextRank;

    public IReadOnlyList<UnrealPackage> Packages => _packages;

    /// <summary>
    /// Bumps on every change to the registered package set. Caches keyed by
    /// indices into the package list must treat a stale value as an
    /// invalidation.
    /// </summary>
    public int Generation { get; private set; }

    /// <summary>The package name of a path or name: the file name without extension.</summary>
    public static string CanonicalName(string pathOrName)
        => string.IsNullOrEmpty(pathOrName) ? null : Path.GetFileNameWithoutExtension(pathOrName);

    public bool HasPackage(string name)
        => !string.IsNullOrEmpty(name) && _packageByName.ContainsKey(CanonicalName(name));

    /// <summary>
    /// Does the session hold ANY package with this linker name?
    /// </summary>
    public bool KnowsPackage(string packageName)
    {
        // This compares the linker name directly, without canonicalising, by a linear scan.
        if (string.IsNullOrEmpty(packageName)) return false;
        foreach (var p in _packages)
            if (string.Equals(p.PackageName, packageName, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public UnrealPackage FindPackage(string name)
        => string.IsNullOrEmpty(name) ? null
            : _packageByName.TryGetValue(CanonicalName(name), out var p) ? p : null;

    /// <summary>
    /// The UClass behind a BOUND import whose name and class match. Engine
    /// sibling packages re-import each other's classes, so the session may
    /// already hold the real class.
    /// </summary>
    public UClass FindImportedClass(string name)
    {
        foreach (var p in _packages)
        {
            if (p?.Imports == null) continue;
            foreach (UImportTableItem imp in p.Imports)
            {
                // Both name and class "Class" must match. An unbound import has no Object and is
                // passed over.
                if (!string.Equals(((UObjectTableItem)imp).ObjectName.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.Equals(imp.ClassName.ToString(), "Class", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (((UObjectTableItem)imp).Object is UClass c)
                    return c;
            }
        }
        return null;
    }

    /// <summary>
    /// The on-disk path with every symlink RESOLVED, so that one file reached
    /// through different aliases yields one canonical path.
    /// </summary>
    // Memoised: hit on every loaded package.
    private static readonly ConcurrentDictionary<string, string> _physical = new(StringComparer.Ordinal);
    /// <summary>
    /// Static and shared by every registry, keyed by the full path with ordinal case.
    /// </summary>
    public static string PhysicalPath(string path) => _physical.GetOrAdd(Path.GetFullPath(path), p => ResolvePhysical(p, 0));

    /// <summary>
    /// Resolves symlinks one path component at a time, so a link in any parent directory is
    /// followed too. Components that do not exist are appended as they are. Depth 32 bounds
    /// recursion through link cycles.
    /// </summary>
    private static string ResolvePhysical(string path, int depth)
    {
        string full = Path.GetFullPath(path);

        string root = Path.GetPathRoot(full) ?? "";
        string acc = root;
        foreach (string part in full.Substring(root.Length)
                     .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            acc = Path.Combine(acc, part);
            FileSystemInfo info = Directory.Exists(acc) ? new DirectoryInfo(acc) : new FileInfo(acc);
            if (info.Exists && info.LinkTarget != null && depth < 32)
            {
                // returnFinalTarget follows a chain of links. The recursion then resolves links in
                // the target's own parent directories.
                FileSystemInfo target = info.ResolveLinkTarget(returnFinalTarget: true);
                if (target != null) acc = ResolvePhysical(target.FullName, depth + 1);
            }
        }
        return acc;
    }

    public UnrealPackage GetOrLoadPackage(string path,
        UnrealPackage.InitFlags flags = UnrealPackage.InitFlags.Construct | UnrealPackage.InitFlags.Deserialize
                                        | UnrealPackage.InitFlags.Link | UnrealPackage.InitFlags.RegisterClasses)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));

        // Already registered? A second file offering the same linker name
        // is a hard error, not a cache hit.
        var name = CanonicalName(path);
        if (_packageByName.TryGetValue(name, out var existing))
        {
            var have = existing.FullPackageName;
            // Both sides are compared after symlink resolution, case-insensitively. The flags are
            // ignored on a hit.
            var want = Path.GetFullPath(path);
            // A symlinked alias IS the same file; only a genuine second file
            // offering the linker name is refused.
            if (!string.Equals(PhysicalPath(have), PhysicalPath(want), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"package name collision: '{name}' is already loaded from '{have}', " +
                    $"refusing to also load '{want}' — two different files cannot share " +
                    "one linker name");
            return existing;
        }

        // The package must be initialised before registering, because registration reads each
        // export's constructed Object.
        var package = UnrealLoader.LoadPackage(path, System.IO.FileAccess.Read);
        package.InitializePackage(flags);
        RegisterPackage(package);
        return package;
    }

    /// <summary>
    /// Register a package. Call AFTER InitializePackage, like GetOrLoadPackage.
    /// Returns false WITHOUT registering when the package is already present.
    /// </summary>
    public bool RegisterPackage(UnrealPackage package)
    {
        // Empty paths are rejected along with null.
        if (package == null || _packages.Contains(package))
            return false;

        // A second package object competing for the name must be the same
        // file with the same GUID; anything else is a conflict.
        var key = CanonicalName(package.PackageName);
        if (_packageByName.TryGetValue(key, out var resident))
        {
            if (!string.Equals(resident.GUID, package.GUID, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"package identity conflict: '{key}' already registered with GUID {resident.GUID} " +
                    $"from '{resident.FullPackageName}', now offered GUID {package.GUID} from '{package.FullPackageName}'");
            if (!string.Equals(resident.FullPackageName, package.FullPackageName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"package path conflict: '{key}' (GUID {resident.GUID}) already registered " +
                    $"from '{resident.FullPackageName}', now offered from " +
                    $"'{package.FullPackageName}'");
            // Same GUID and same path but another package object: nothing is registered, and the
            // caller's object stays outside the session.
            return false;
        }
        _packageByName[key] = package;
        _packages.Add(package);
        _childCache.Clear();   // session world changed: drop memoised results
        _isACache.Clear();
        Array.Clear(_isAMemo);
        _importPaths.Clear();
        Generation++;

        foreach (UExportTableItem exportItem in package.Exports)
        {
            if (((UObjectTableItem)exportItem).Object is UClass cls)
            {
                // A real class replaces what the index holds; a stub only
                // fills a gap or replaces another stub.
                if (!_classByName.TryGetValue(cls.Name, out var have)
                    || IsImportStub(have) || !IsImportStub(cls))
                    _classByName[cls.Name] = cls;
                foreach (UFunction fn in cls.EnumerateFields<UFunction>())
                {
                    // Tokens of zero or less are skipped, and the first function registered for a
                    // token keeps it.
                    int i = fn.NativeToken;
                    if (i > 0 && !_functionByNativeIndex.ContainsKey(i))
                        _functionByNativeIndex[i] = fn;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Register a PERSISTENT-LEVEL package, which can later be released with
    /// ReleaseLevelPackage.
    /// </summary>
    public void RegisterLevelPackage(UnrealPackage package)
    {
        // Only a newly registered package becomes releasable. Offering one already present does
        // not mark it as a level.
        if (RegisterPackage(package))
            _levelPackages.Add(package);
    }

    /// <summary>
    /// Remove a level package from the session, rebuild the indices from the
    /// remaining packages and drop every memoised result. Returns the classes
    /// the level package exported, or null when no such level package is held.
    /// </summary>
    public HashSet<UClass> ReleaseLevelPackage(string packageName)
    {
        int idx = _levelPackages.FindIndex(p =>
            string.Equals(CanonicalName(p.PackageName), CanonicalName(packageName),
                          StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return null;

        var pkg = _levelPackages[idx];
        _levelPackages.RemoveAt(idx);

        var released = new HashSet<UClass>(UERefComparer<UClass>.Instance);
        foreach (UExportTableItem exportItem in pkg.Exports)
            if (((UObjectTableItem)exportItem).Object is UClass c)
                released.Add(c);

        _packages.Remove(pkg);
        _packageByName.Remove(CanonicalName(pkg.PackageName));
        // Both _packages and _packageByName must be emptied before re-registering. Otherwise
        // RegisterPackage would see each remaining package as already present and return false.
        // Re-registering in the old order rebuilds the class and native-function indices as if the
        // released package had never loaded.
        var remaining = new List<UnrealPackage>(_packages);
        _packages.Clear();
        _packageByName.Clear();
        _classByName.Clear();
        _functionByNativeIndex.Clear();
        foreach (var p in remaining)
            RegisterPackage(p);
        // RegisterPackage clears only the child, IsA and import-path caches. The enum memo is
        // cleared only here.
        _enumNames.Clear();
        _childCache.Clear();
        _isACache.Clear();
        Array.Clear(_isAMemo);
        _importPaths.Clear();
        Generation++;

        // Release the rank ONLY where this package owned the NAME — a
        // sibling's homonym keeps its own instance and its own rank.
        foreach (UClass c in released)
            if (_rankOwner.TryGetValue(c.Name, out var who) && who == c)
            {
                _loadRank.Remove(c.Name);
                _rankOwner.Remove(c.Name);
            }
        return released;
    }

    /// <summary>
    /// Find a UClass by name.
    /// </summary>
    public UClass Find(string name)
    {
        UECoreOwner.Check(nameof(UEClassRegistry) + "." + nameof(Find));
        return string.IsNullOrEmpty(name) ? null
            : _classByName.TryGetValue(name, out var c) ? c
            : null;
    }

    /// <summary>
    /// Find a UClass PREFERRING the instance its OWN package exports, else
    /// fall back to the session-wide lookup by name.
    /// </summary>
    public UClass Find(string packageName, string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // The package key is used as given, without stripping a path or extension.
        if (!string.IsNullOrEmpty(packageName) && _packageByName.TryGetValue(packageName, out var pkg))
        {
            foreach (UExportTableItem exportItem in pkg.Exports)
                if (((UObjectTableItem)exportItem).Object is UClass c && !IsImportStub(c)
                    && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                    return c;
        }
        return Find(name);
    }

    /// <summary>
    /// The name of the outermost import in an import's outer chain.
    /// </summary>
    public static string ImportPackageName(UnrealPackage package, UImportTableItem import)
    {
        string packageName = null;
        // A negative OuterIndex o names Imports[-o - 1]; for example, -3 is Imports[2]. The walk
        // stops at 0, at a positive (export) index, or out of range. It returns null when the
        // import has no import outer.
        for (int o = import.OuterIndex; o < 0 && -o - 1 < package.Imports.Count; )
        {
            var p = package.Imports[-o - 1];
            packageName = ((UObjectTableItem)p).ObjectName.ToString();
            o = p.OuterIndex;
        }
        return packageName;
    }

    /// <summary>
    /// The class a stub refers to by NAME — the stub's own package first,
    /// else any loaded package's class of that name.
    /// </summary>
    public UClass FindForStub(UClass stub)
    {
        if (stub == null) return null;
        // A class nested in a class has no package to prefer, so lookup falls back to the
        // session-wide index.
        return Find((stub.Outer is UClass)
            ? null : stub.Outer?.Name?.ToString(), stub.Name);
    }

    /// <summary>
    /// The value names of an enum, by bare name (outer null) or OuterName.Name.
    /// </summary>
    public IReadOnlyList<string> EnumNames(string name, string outer = null)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Bare and qualified names memoise separately. Misses are not memoised, so an unknown enum
        // rescans every package each call. The first match in load order wins.
        string key = outer == null ? name : outer + "." + name;
        if (_enumNames.TryGetValue(key, out var memo)) return memo;

        foreach (var package in _packages)
        {
            foreach (UExportTableItem exportItem in package.Exports)
            {
                if (((UObjectTableItem)exportItem).Object is not UEnum enumObj
                    || !string.Equals(enumObj.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (outer != null
                    && !string.Equals(enumObj.Outer?.Name, outer, StringComparison.OrdinalIgnoreCase))
                    continue;

                var list = new List<string>();
                foreach (UName n in enumObj.Names)
                    list.Add(n.ToString());
                _enumNames[key] = list;
                return list;
            }
        }
        return null;
    }

    public UFunction FindByNativeIndex(int index)
        => _functionByNativeIndex.TryGetValue(index, out var fn) ? fn : null;

    /// <summary>
    /// Parent of cls, preferring a real UClass over import stubs.
    /// </summary>
    public UClass CanonicalSuper(UClass cls)
    {
        var sup = cls?.Super as UClass;
        // A stub parent is swapped only for a different, real class of the same name; otherwise
        // the stub itself is returned.
        if (sup == null || !IsImportStub(sup)) return sup;
        var canon = FindForStub(sup);
        return (canon != null && !ReferenceEquals(canon, sup) && !IsImportStub(canon)) ? canon : sup;
    }

    /// <summary>
    /// The property named name (ignoring case) declared by cls or its nearest canonical super; null when none.
    /// </summary>
    public UProperty FindProperty(UClass cls, string name)
    {
        for (var c = cls; c != null; c = CanonicalSuper(c))
            foreach (var p in c.EnumerateFields<UProperty>())
                if (string.Equals(p.Name?.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    return p;
        return null;
    }

    /// Walks test up its canonical parent chain looking for parent.
    ///
    /// Memoised: the answer is a pure function of the session's class
    /// graph. Cleared whenever the package set changes.
    public bool IsChildOfClass(UClass test, UClass parent)
    {
        if (test == null || parent == null) return false;
        if (!_childCache.TryGetValue(test, out var byParent))
            _childCache[test] = byParent = new Dictionary<UClass, bool>(UERefComparer<UClass>.Instance);
        if (byParent.TryGetValue(parent, out var hit)) return hit;
        return byParent[parent] = IsChildOfClassUncached(test, parent);
    }

    private bool IsChildOfClassUncached(UClass test, UClass parent)
    {
        UClass Canon(UClass c)
        {
            if (!IsImportStub(c)) return c;
            return FindForStub(c) ?? c;
        }

        UClass pc = Canon(parent);
        // Both sides are canonicalised, so a stub and the real class of the same name compare as
        // the same class.
        for (UClass p = Canon(test); p != null; p = CanonicalSuper(p))
            if (ReferenceEquals(Canon(p), pc)) return true;
        return false;
    }

    /// <summary>
    /// Walk cls's canonical Super chain comparing class NAMES.
    /// </summary>
    public bool ClassIsA(UClass cls, string targetName)
    {
        if (string.IsNullOrEmpty(targetName) || cls == null) return false;

        // Direct-mapped memo on (class, name) by reference.
        int slot = (RuntimeHelpers.GetHashCode(cls) * 31
                    + RuntimeHelpers.GetHashCode(targetName)) & (IsAMemoSize - 1);
        ref IsAHit hit = ref _isAMemo[slot];
        if (ReferenceEquals(hit.C, cls) && ReferenceEquals(hit.T, targetName))
            return hit.R;

        bool r = ClassIsASlow(cls, targetName);
        hit = new IsAHit { C = cls, T = targetName, R = r };
        return r;
    }

    private bool ClassIsASlow(UClass cls, string targetName)
    {
        if (!_isACache.TryGetValue(cls, out var byName))
            _isACache[cls] = byName = new Dictionary<string, bool>(UEPropNameComparer.Instance);
        if (byName.TryGetValue(targetName, out var hit)) return hit;

        bool result = false;
        // Names are compared case-insensitively, so a stub in the chain matches by name.
        for (UClass c = cls; c != null; c = CanonicalSuper(c))
        {
            if (string.Equals(c.Name, targetName, StringComparison.OrdinalIgnoreCase))
            {
                result = true;
                break;
            }
        }
        byName[targetName] = result;
        return result;
    }

    /// <summary>Find every export of a loaded package with the given leaf
    /// name and, when className is given, class name.</summary>
    public List<UObject> FindExportsByNameAndClass(string packageName, string leaf, string className)
    {
        var results = new List<UObject>();
        var pkg = FindPackage(packageName);
        if (pkg == null || string.IsNullOrEmpty(leaf)) return results;

        foreach (UExportTableItem t in pkg.Exports)
        {
            if (!string.Equals(((UObjectTableItem)t).ObjectName.ToString(), leaf, StringComparison.OrdinalIgnoreCase))
                continue;
            // An export with no class reference is treated as a class.
            string inferredClass = t.Class?.ObjectName.ToString() ?? "Class";
            if (className != null && !string.Equals(inferredClass, className, StringComparison.OrdinalIgnoreCase))
                continue;
            var obj = ((UObjectTableItem)t).Object;
            if (obj != null) results.Add(obj);
        }
        return results;
    }

    /// <summary>
    /// Exports of a resource package matching the given (package, leaf,
    /// class) filter, as full object paths (`Package.Outer.…Name`).
    /// </summary>
    public List<string> FindResourceExportPaths(string packageName, string leaf, string className)
    {
        var results = new List<string>();
        if (string.IsNullOrEmpty(packageName) || string.IsNullOrEmpty(leaf) || _packages.Count == 0)
            return results;
        var pkg = ResourceExportTable(packageName);
        if (pkg == null) return results;

        foreach (UExportTableItem t in pkg.Exports)
        {
            if (!string.Equals(((UObjectTableItem)t).ObjectName.ToString(), leaf, StringComparison.OrdinalIgnoreCase))
                continue;
            string inferredClass = t.Class?.ObjectName.ToString() ?? "Class";
            if (className != null && !string.Equals(inferredClass, className, StringComparison.OrdinalIgnoreCase))
                continue;
            var parts = new List<string> { ((UObjectTableItem)t).ObjectName.ToString() };
            for (UObjectTableItem o = ((UObjectTableItem)t).Outer; o != null; o = o.Outer)
                parts.Insert(0, o.ObjectName.ToString());
            results.Add(packageName + "." + string.Join(".", parts));
        }
        return results;
    }

    /// <summary>
    /// Resolve a resource by FULL object path. Returns the owning file path and
    /// the 1-BASED export index; `className` filters by class name. Only an
    /// exact single match resolves; ambiguity or no match returns null.
    /// </summary>
    public (string packageFile, int fileExportIndex)? ResolveResourceExport(string objectPath, string className)
    {
        if (string.IsNullOrEmpty(objectPath) || _packages.Count == 0) return null;

        // parts[0] is the package and the rest must equal the export's outer chain exactly. For
        // example, "Pkg.Group.Tex" matches only an export at path Group.Tex.
        string[] parts = objectPath.Split('.');
        if (parts.Length < 2) return null;

        var pkg = ResourceExportTable(parts[0]);
        if (pkg == null) return null;

        int match = 0, matches = 0;
        for (int i = 0; i < pkg.Exports.Count; i++)
        {
            UExportTableItem item = pkg.Exports[i];
            string inferredClass = item.Class?.ObjectName.ToString() ?? "Class";
            if (className != null && !string.Equals(inferredClass, className, StringComparison.OrdinalIgnoreCase))
                continue;

            var path = new List<string> { ((UObjectTableItem)item).ObjectName.ToString() };
            for (UObjectTableItem o = ((UObjectTableItem)item).Outer; o != null; o = o.Outer)
                path.Insert(0, o.ObjectName.ToString());
            if (path.Count != parts.Length - 1) continue;

            bool ok = true;
            for (int j = 0; j < path.Count && ok; j++)
                ok = string.Equals(path[j], parts[j + 1], StringComparison.OrdinalIgnoreCase);
            if (ok) { match = i + 1; matches++; }
        }
        // Zero matches or several matches both return null.
        if (matches != 1) return null;
        return (ResourcePackageFile(parts[0]), match);
    }

    private string ResourcePackageFile(string packageName)
    {
        // Home is the parent of the directory holding the first session package:
        // "/game/sub/First.u" gives "/game". Callers ensure _packages is non-empty.
        string dir = Path.GetDirectoryName(_packages[0].FullPackageName);
        string home = dir == null ? null : Path.GetDirectoryName(dir);
        return home != null ? UEInstallPath.PackageFile(home, packageName) : null;
    }

    public bool HasResourcePackage(string packageName)
        => !string.IsNullOrEmpty(packageName) && _packages.Count > 0 && ResourceExportTable(packageName) != null;

    /// <summary>
    /// The package file holding <paramref name="packageName"/>'s exports for
    /// resource reads, loaded on demand next to the first session package and
    /// cached (misses included).
    /// </summary>
    private UnrealPackage ResourceExportTable(string packageName)
    {
        // Misses are cached as null, so a missing file is not retried. These packages are loaded
        // but never initialised or registered.
        if (_resourcePackages.TryGetValue(packageName, out var pkg))
            return pkg;
        string dir = Path.GetDirectoryName(_packages[0].FullPackageName);
        string home = dir == null ? null : Path.GetDirectoryName(dir);
        string file = home == null ? null : UEInstallPath.PackageFile(home, packageName);
        if (file != null)
            pkg = UnrealLoader.LoadPackage(file, FileAccess.Read);
        _resourcePackages[packageName] = pkg;
        return pkg;
    }

    /// <summary>
    /// The first loaded export with this name, optionally qualified as
    /// Package.Outer.Name; null when none matches.
    /// </summary>
    public UObject FindExport(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;

        // The leaf follows the last dot. A qualified name must then equal PackageName + "." +
        // export path in full.
        int dot = name.LastIndexOf('.');
        string leaf = dot >= 0 ? name.Substring(dot + 1) : name;
        foreach (var package in _packages)
        {
            foreach (UExportTableItem item in package.Exports)
            {
                if (!string.Equals(item.ObjectName.ToString(), leaf, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (dot >= 0 && !string.Equals(package.PackageName + "." + item.GetPath(),
                                               name, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Exports whose object is not constructed are skipped.
                if (((UObjectTableItem)item).Object is { } obj)
                    return obj;
            }
        }
        return null;
    }

    /// <summary>
    /// The load rank of every loaded, non-native class, keyed by class name.
    /// Ranks are global across packages.
    /// </summary>
    public IReadOnlyDictionary<string, int> LoadRanks => _loadRank;

    /// <summary>The class's load rank, or -1 when it has none.</summary>
    public int ClassLoadRank(UClass cls)
        => cls != null && _loadRank.TryGetValue(cls.Name, out var rank) ? rank : -1;

    /// <summary>
    /// The class's sprite sort key. Engine natives rank by the address of
    /// their Engine.dll export; a script class by load rank × 1,276.
    /// </summary>
    public int SpriteSortKey(UClass cls)
    {
        UClass c = Canonical(cls);
        if (IsNativeClass(c)) return NativeClassAddress(c);
        int rank = ClassLoadRank(c);
        if (rank < 0)
            throw new System.NotSupportedException(
                $"DrawFrame sprite sort: class {c?.Name} has no load rank (its defaults were never materialised)");
        // checked turns overflow into an OverflowException rather than a wrapped key. For example,
        // rank 3 gives 3828; the largest rank that fits is 1,682,980.
        return checked(rank * 1276);
    }

    private int NativeClassAddress(UClass c)
    {
        // Engine.dll is parsed once and kept for the registry's lifetime; releasing packages does
        // not reset it.
        if (_engineExports == null)
        {
            var dir = FindPackage("Engine")?.PackageDirectory
                ?? throw new System.InvalidOperationException(
                    "DrawFrame sprite sort: Engine package not loaded (Engine.dll location)");
            _engineExports = PeExports(System.IO.Path.Combine(dir, "Engine.dll"));
        }
        // This is the MSVC-decorated name of the static member PrivateStaticClass of class "A"
        // plus the class name.
        var sym = "?PrivateStaticClass@A" + c.Name + "@@0VUClass@@A";
        // The value is the absolute virtual address, image base plus function RVA. The symbol
        // lookup is ordinal and case-sensitive.
        if (_engineExports.TryGetValue(sym, out var va)) return (int)va;
        throw new System.NotSupportedException(
            $"DrawFrame sprite sort: native class {c.Name} has no {sym} in Engine.dll");
    }

    /// <summary>
    /// Offsets follow the 32-bit PE32 optional header: 0x3C holds the PE header offset, ImageBase
    /// is at opt+28 and the export data directory is at opt+96. A PE32+ image places these fields
    /// elsewhere.
    /// </summary>
    private static Dictionary<string, uint> PeExports(string path)
    {
        byte[] b = System.IO.File.ReadAllBytes(path);
        int pe = System.BitConverter.ToInt32(b, 0x3C), nsec = System.BitConverter.ToUInt16(b, pe + 6);
        int osz = System.BitConverter.ToUInt16(b, pe + 20), opt = pe + 24;
        uint imgbase = System.BitConverter.ToUInt32(b, opt + 28);
        uint expRva = System.BitConverter.ToUInt32(b, opt + 96); // data dir 0: Export
        int sec = opt + osz;
        // Maps an RVA to a file offset through the 40-byte section headers. For example, section
        // VA 0x1000 with raw pointer 0x400 maps RVA 0x1234 to 0x634. The larger of virtual and raw
        // size bounds the section.
        int Rva(uint rva)
        {
            for (int i = 0; i < nsec; i++)
            {
                int s = sec + i * 40;
                uint va = System.BitConverter.ToUInt32(b, s + 12);
                uint sz = System.Math.Max(System.BitConverter.ToUInt32(b, s + 8), System.BitConverter.ToUInt32(b, s + 16));
                if (rva >= va && rva < va + sz) return (int)(rva - va + System.BitConverter.ToUInt32(b, s + 20));
            }
            throw new System.IO.InvalidDataException($"{path}: RVA 0x{rva:x} outside the sections");
        }
        int eo = Rva(expRva);
        // The name-ordinal table holds indices into the function table. Exports without a name
        // never enter the map.
        int nNames = System.BitConverter.ToInt32(b, eo + 24);
        int aFuncs = Rva(System.BitConverter.ToUInt32(b, eo + 28));
        int aNames = Rva(System.BitConverter.ToUInt32(b, eo + 32));
        int aOrds = Rva(System.BitConverter.ToUInt32(b, eo + 36));
        var map = new Dictionary<string, uint>(System.StringComparer.Ordinal);
        for (int i = 0; i < nNames; i++)
        {
            int np = Rva(System.BitConverter.ToUInt32(b, aNames + i * 4));
            int e = np; while (b[e] != 0) e++;
            ushort ord = System.BitConverter.ToUInt16(b, aOrds + i * 2);
            map[System.Text.Encoding.ASCII.GetString(b, np, e - np)]
                = imgbase + System.BitConverter.ToUInt32(b, aFuncs + ord * 4);
        }
        return map;
    }

    // Load rank is keyed by class NAME: the first instance to load a name
    // owns its rank. Loading a class also ranks the classes its properties
    // and defaults refer to.
    public void NoteClassLoaded(UClass cls)
    {
        // The rank is written before recursing, so cyclic class references stop at the ContainsKey
        // check. Order is depth-first: if A refers to B, A gets n and B gets n+1. Natives get no
        // rank and are not traversed.
        var c = Canonical(cls);
        if (c == null || _loadRank.ContainsKey(c.Name) || IsNativeClass(c)) return;
        _loadRank[c.Name] = _nextRank++;
        _rankOwner[c.Name] = c;

        foreach (UClass src in DeclaredClassRefs(c)) NoteClassLoaded(src);
        foreach (UClass dep in ZALMERA.UEScript.UEObject.DefaultClassRefs(c)) NoteClassLoaded(dep);
    }

    private static IEnumerable<UClass> DeclaredClassRefs(UClass c)
    {
        foreach (UProperty p in c.EnumerateFields<UProperty>())
        {
            if (p is UObjectProperty op && op.Object is UClass t) yield return t;
            if (p is UClassProperty cp && cp.MetaClass is UClass m) yield return m;
        }
    }

    /// <returns>the real class registered under a stub's name, else the
    /// class itself.</returns>
    private UClass Canonical(UClass c)
    {
        if (c == null || !IsImportStub(c)) return c;
        var f = Find(c.Name);
        return (f != null && !IsImportStub(f)) ? f : c;
    }

    /// <summary>
    /// Is this an engine native — does its export carry the Native object flag?
    /// </summary>
    public bool IsNativeClass(UClass cls)
    {
        var export = Canonical(cls)?.ExportTable;
        return export != null && (export.ObjectFlags & 0x04000000UL) != 0;
    }

    private Dictionary<string, uint> _engineExports;

    /// <summary>Is this an import stub: a class without Super other than Core.Object?</summary>
    public static bool IsImportStub(UClass cls)
        => cls != null && cls.Super == null
            && (!string.Equals(cls.Name, "Object", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(cls.Package?.PackageName, nameof(Core), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The full export path an import chain resolves to, or null.
    /// </summary>
    public string VerifyImportPath(IReadOnlyList<(string Name, string Class, string Package)> chain)
        => VerifyImport(chain, out _);

    public string ResolveImportPath(IReadOnlyList<(string Name, string Class, string Package)> chain)
    {
        var path = VerifyImport(chain, out int failedLevel);
        if (path != null) return path;

        var requested = string.Join(".", chain.Select(c => c.Name));
        // Only a failure at the last level, of a safe-replace class, resolves to null (loads as
        // None). Every other failure returns the requested dotted path unchanged. A one-element
        // chain reaches this check with level 0.
        if (failedLevel != chain.Count - 1
            || !IsSafeReplace(chain[failedLevel].Package, chain[failedLevel].Class))
            return requested;

        // HashSet.Add returns false on repeats, so each missing path is logged once per registry.
        if (_missingSafeReplace.Add(requested))
            UETrace.Info(
                $"Missing {chain[failedLevel].Class} {requested} — CLASS_SafeReplace import, loads as None " +
                "(VerifyImport 0x10149bc8; the original writes this line only under -CONFLICTS)");
        return null;
    }

    /// <summary>
    /// Entries do not keep packages alive; the first call creates an empty map.
    /// </summary>
    internal Dictionary<int, string> ImportPaths(UnrealPackage package)
        => _importPaths.GetValue(package, _ => new Dictionary<int, string>());

    private bool IsSafeReplace(string classPackage, string className)
    {
        if (string.IsNullOrEmpty(className)) return false;
        if (classPackage is { } pkgName)
        {
            var pkg = FindPackage(pkgName);
            if (pkg != null)
                foreach (UExportTableItem e in pkg.Exports)
                    if (((UObjectTableItem)e).Object is UClass c && !IsImportStub(c)
                        && string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase))
                        return ((int)c.ClassFlags & 0x40) != 0;   // CLASS_SafeReplace
        }
        // This is a fallback for classes whose package is unloaded or exports no real class. Keys
        // are "Package.Class".
        return classPackage != null && NativeSafeReplace.Contains(classPackage + "." + className);
    }

    private string VerifyImport(
        IReadOnlyList<(string Name, string Class, string Package)> chain, out int failedLevel)
    {
        failedLevel = 0;
        // chain[0] is the package itself, so at least one object level must follow.
        if (chain is not { Count: >= 2 } || _packages.Count == 0) return null;
        string packageName = chain[0].Name;
        // A registered package is preferred; otherwise the export table is read from disk.
        var source = FindPackage(packageName) ?? ResourceExportTable(packageName);
        if (source?.Exports == null) return null;

        int source_index = -1;
        for (int i = 1; i < chain.Count; i++)
        {
            var (name, className, classPackage) = chain[i];
            var item = FindImportExport(source, name, className, classPackage, source_index, packageName);

            // A Mesh import may resolve as a LodMesh export.
            if (item == null && string.Equals(className, "Mesh", StringComparison.OrdinalIgnoreCase))
                item = FindImportExport(source, name, "LodMesh", classPackage, source_index, packageName);

            if (item == null) { failedLevel = i; return null; }

            // An export without flag 0x4 fails with level -1. ResolveImportPath never treats that
            // level as safe-replace.
            if ((item.ObjectFlags & 0x00000004UL) == 0) { failedLevel = -1; return null; }

            // Index is the position in Exports, and it is reused below to rebuild the path from
            // the innermost match.
            source_index = item.Index;
        }

        var names = new List<string>();
        for (UObjectTableItem current = source.Exports[source_index]; current != null; current = current.Outer)
            names.Insert(0, current.ObjectName.ToString());

        return packageName + "." + string.Join(".", names);
    }

    private static UExportTableItem FindImportExport(
        UnrealPackage source, string name, string className, string classPackage, int outerSourceIndex, string sourcePackage)
    {
        UExportTableItem best = null;
        foreach (var item in source.Exports)
        {
            if (!string.Equals(item.ObjectName?.ToString(), name, StringComparison.OrdinalIgnoreCase)) continue;

            string exportClass = item.Class?.ObjectName.ToString() ?? "Class";
            if (!string.Equals(exportClass, className, StringComparison.OrdinalIgnoreCase)) continue;

            if (classPackage != null
                && !string.Equals(ExportClassPackage(item, sourcePackage), classPackage, StringComparison.OrdinalIgnoreCase))
                continue;

            int outerIndex = item.OuterIndex;
            // A positive OuterIndex is a 1-based export index and must name the previous level's
            // export; for example, an outer at Exports[4] is OuterIndex 5. At the first level any
            // outer is rejected. An export with OuterIndex 0 passes this test at every level.
            if (outerIndex != 0 && (outerSourceIndex == -1 || outerIndex != outerSourceIndex + 1))
                continue;

            // Of several matching exports the later one wins.
            if (best == null || item.Index > best.Index) best = item;
        }
        return best;
    }

    /// <summary>
    /// No class reference means a class object, whose class lives in Core. An export class lives in
    /// the source package, and an import's package is its outermost outer.
    /// </summary>
    private static string ExportClassPackage(UExportTableItem e, string sourcePackage)
    {
        var c = e.Class;
        if (c == null) return nameof(Core);
        if (c is UExportTableItem) return sourcePackage;
        while (c.Outer != null) c = c.Outer;
        return c.ObjectName.ToString();
    }

    /// <summary>
    /// A default slot holds a null class, so it never matches a non-null lookup.
    /// </summary>
    private struct IsAHit
    {
        public UClass C;
        public string T;
        public bool R;
    }
}
