using System;
using System.Collections.Generic;
using System.Linq;
using UELib.Core;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// The script functions the port replaces with its own code, each with the fingerprint of the
/// shipped game's function it was written against. At boot they are checked against the loaded
/// scripts: a target no loaded class declares does not apply, and a target whose function no
/// longer matches the shipped one (a mod's scripts, or the modified re-release) is overridden
/// anyway, so the change it made does not take effect.
/// </summary>
public static class UEPortScriptOverrides
{
    // The overrides with the fingerprints of the shipped functions; the port's list of them is not in this code base.
    private static readonly List<(string Class, string Function, ulong Shipped)> _targets = new();

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static (string Class, string Function, ulong Shipped)[] Targets()
    {
        lock (_targets) return _targets.ToArray();
    }

    /// <summary>The targets no loaded class declares.</summary>
    public static IEnumerable<(string, string)> AbsentTargets(UEClassRegistry registry = null)
    {
        var result = new List<(string, string)>();
        foreach (var t in Targets())
            if (Function(registry, t.Class, t.Function, out _) == null) result.Add((t.Class, t.Function));
        return result;
    }

    /// <summary>
    /// The targets whose loaded function differs from the shipped one, outside the modified
    /// re-release (whose changes <see cref="ReleaseChangedTargets"/> reports). A package whose
    /// function could not be read is added to <paramref name="unreadable"/> instead.
    /// </summary>
    public static IEnumerable<(string, string)> ChangedTargets(UEClassRegistry registry, List<string> unreadable)
    {
        var result = new List<(string, string)>();
        if (UEEdition.NativeOrder == UEEdition.DataSet.MODDED_EN) return result;
        foreach (var (cls, fn, shipped) in Changed(registry, unreadable)) result.Add((cls, fn));
        return result;
    }

    /// <summary>
    /// On the modified re-release, the targets (Class.Function) its scripts change; null on
    /// any other edition.
    /// </summary>
    public static List<string> ReleaseChangedTargets(UEClassRegistry registry)
    {
        if (UEEdition.NativeOrder != UEEdition.DataSet.MODDED_EN) return null;
        return Changed(registry, null).Select(t => t.Class + "." + t.Function).ToList();
    }

    private static List<(string Class, string Function, ulong Shipped)> Changed(UEClassRegistry registry, List<string> unreadable)
    {
        var changed = new List<(string, string, ulong)>();
        foreach (var t in Targets())
        {
            var fn = Function(registry, t.Class, t.Function, out string package);
            if (fn == null) continue;
            ulong now;
            try { now = Fingerprint(fn); }
            catch (Exception e)
            {
                UETrace.Warn($"[overrides] {t.Class}.{t.Function}: {e.Message}");
                if (unreadable != null && package != null && !unreadable.Contains(package)) unreadable.Add(package);
                continue;
            }
            if (now != t.Shipped) changed.Add(t);
        }
        return changed;
    }

    /// <summary>The function a class of the loaded packages declares under the name, and its package.</summary>
    private static UFunction Function(UEClassRegistry registry, string cls, string function, out string package)
    {
        package = null;
        registry ??= UEClassRegistry.Shared ?? throw new InvalidOperationException("script overrides checked before the class registry is up");
        UClass c = registry.Find(cls);
        if (c == null) return null;
        package = c.Package?.PackageName;
        foreach (var f in ((UStruct)c).EnumerateFields<UFunction>())
            if (Same(f.Name.ToString(), function)) return f;
        return null;
    }

    /// <summary>
    /// A function's fingerprint: FNV-1a over its script size and the opcodes of its bytecode
    /// in order. Equal bodies give equal fingerprints.
    /// </summary>
    public static ulong Fingerprint(UFunction fn)
    {
        const ulong prime = 1099511628211UL;
        ulong h = 14695981039346656037UL;
        var code = fn.ByteCodeManager;
        int size = code?.ScriptSize ?? 0;
        for (int i = 0; i < 4; i++) { h ^= (byte)(size >> (8 * i)); h *= prime; }
        if (code != null)
            foreach (var token in code.DeserializedTokens) { h ^= token.OpCode; h *= prime; }
        return h;
    }
}
