using System;
using System.Collections.Generic;
using System.Text;
using UELib.Core;
using ZALMERA.Core;

namespace ZALMERA.UEScript.Render;

/// <summary>
/// Objects as the shipped packages lay them out: the full path of an object as its package
/// names it, and the struct definition a struct reference stands for in the loaded packages.
/// </summary>
public static class ShippedLayout
{
    /// <summary>
    /// "Package.Group.Name": the outer chain down to the object, led by the package. An import's
    /// chain already ends at its package; an export's is led by the package that holds it.
    /// </summary>
    public static string FullPath(UObject obj)
    {
        if (obj == null) throw new ArgumentNullException(nameof(obj));
        var names = new List<string>();
        UObject top = obj;
        for (UObject o = obj; o != null; o = o.Outer)
        {
            names.Add(o.Name.ToString());
            top = o;
        }
        var sb = new StringBuilder();
        // An export's outermost object sits directly in its package, which the chain does not hold.
        if (top.ImportTable == null && obj.Package != null) sb.Append(obj.Package.PackageName).Append('.');
        for (int i = names.Count - 1; i >= 0; i--)
        {
            sb.Append(names[i]);
            if (i > 0) sb.Append('.');
        }
        return sb.ToString();
    }

    /// <summary>
    /// The struct definition <paramref name="def"/> stands for: itself when its package defines
    /// it, otherwise (an import) the struct of that name, in the class of that name, exported by
    /// the package the import names. A failure says why, and chosen is then null.
    /// </summary>
    public static (UStruct chosen, string failure) ResolveStruct(UStruct def)
    {
        if (def == null) return (null, "is null");
        if (def.ImportTable is not { } import) return (def, null);
        string package = def.Package != null ? UEClassRegistry.ImportPackageName(def.Package, import) : null;
        if (package == null) return (null, "is an import without a package");
        var registry = UEClassRegistry.Shared ?? throw new InvalidOperationException("ResolveStruct before the class registry is up");
        if (!registry.KnowsPackage(package)) return (null, $"lives in package {package}, which is not loaded");
        string outer = def.Outer?.Name.ToString();
        UStruct found = null;
        foreach (var candidate in registry.FindExportsByNameAndClass(package, def.Name.ToString(), "Struct"))
        {
            if (candidate is not UStruct s) continue;
            // A struct name may repeat in several classes: the import's outer class decides.
            if (outer != null && !string.Equals(s.Outer?.Name.ToString(), outer, StringComparison.OrdinalIgnoreCase)) continue;
            if (found != null && !ReferenceEquals(found, s))
                return (null, $"is ambiguous in package {package} ({FullPath(found)}, {FullPath(s)})");
            found = s;
        }
        return found != null ? (found, null) : (null, $"is not exported by package {package}");
    }
}
