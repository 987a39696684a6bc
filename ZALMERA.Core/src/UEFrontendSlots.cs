using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZALMERA.UEScript;

/// <summary>
/// Which of the frontend's own single-slot hooks need Core to vacate them, sampled
/// from the active <see cref="UELevelRuntime"/>.
///
/// Reflection rather than a contract per hook: a contract would have to enumerate
/// every hook on every type the frontend touches, and an unlisted one is then neither
/// vacated nor reported. The cost is that a storage shape the scan does not recognise
/// (anything that is not a delegate-typed field or property) is also not reported.
///
/// Scanned for any non-public member, not a named list: a list of "known" names would
/// be the enumeration this exists to avoid. A false positive costs one suppressed
/// convenience; enumeration missing one costs doubled input.
/// </summary>
public static class UEFrontendSlots
{
    private static Assembly CoreAssembly => typeof(UELevelRuntime).Assembly;

    /// <summary>
    /// The slots currently bound to something outside Core, by owner and member name.
    /// Fresh every call: a slot can change hands between calls.
    /// </summary>
    public static SortedSet<string> Occupied(UELevelRuntime rt)
    {
        // Ordinal ordering keeps the report stable across cultures, and the set collapses
        // duplicate names.
        var found = new SortedSet<string>(StringComparer.Ordinal);
        if (rt == null) return found;
        Scan(rt, typeof(UELevelRuntime), nameof(UELevelRuntime), found);
        Scan(null, typeof(UEInterpreter), nameof(UEInterpreter), found);
        Scan(null, typeof(UELifecycle), nameof(UELifecycle), found);
        Scan(rt.Input, typeof(UEInput), nameof(UEInput), found);
        // With no frame producer there is no instance to read, so none of its slots are reported.
        if (rt.FrameProducer != null) Scan(rt.FrameProducer, typeof(UEWorldFrameProducer), nameof(UEWorldFrameProducer), found);
        return found;
    }

    private static void Scan(object owner, Type type, string label, SortedSet<string> found)
    {
        // A null owner means static members and a non-null owner means instance members, so each
        // type is scanned one way only.
        var flags = BindingFlags.NonPublic | (owner == null ? BindingFlags.Static : BindingFlags.Instance);
        foreach (var f in type.GetFields(flags))
        {
            if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
            Record(label + "." + f.Name, Read(() => f.GetValue(owner)), found);
        }
        foreach (var p in type.GetProperties(flags))
        {
            if (!typeof(Delegate).IsAssignableFrom(p.PropertyType)) continue;
            // Indexed or write-only properties cannot be read with a plain GetValue, so they are
            // skipped rather than reported as unreadable.
            if (!p.CanRead || p.GetIndexParameters().Length != 0) continue;
            Record(label + "." + p.Name, Read(() => p.GetValue(owner)), found);
        }
    }

    private static object Read(Func<object> get)
    {
        // The exception is returned as the value so Record can tell an unreadable slot apart from
        // an empty one, which reads as null.
        try { return get(); }
        catch (Exception e) { return e; }
    }

    private static void Record(string name, object value, SortedSet<string> found)
    {
        if (value is Exception)
        {
            // A member that will not read is a slot whose occupancy is unknown, and
            // an unknown slot cannot be left in place.
            found.Add(name + " (UNREADABLE)");
            return;
        }
        // Null means an empty slot, which needs no vacating and is not reported.
        if (!(value is Delegate d)) return;
        // Every subscriber must be Core's to clear this slot. One foreign
        // subscriber among Core's own is a frontend subscription, and removing it
        // would be removing someone else's hook.
        foreach (var sub in d.GetInvocationList())
        {
            // A subscriber with no declaring type cannot be traced to Core, so it counts as
            // foreign.
            var decl = sub.Method?.DeclaringType;
            if (decl is null || decl.Assembly != CoreAssembly)
            {
                found.Add(name);
                return;
            }
        }
    }
}
