/*
 * Serializes runtime objects into a binary save and checks saves without loading them. WriteObject
 * writes one object's class, timer, optional state frame and non-transient properties. WriteValue
 * tags each value by type, writes structs and lists inline, and writes object references as
 * indices into a table the caller supplies. ScanSavedGame reads the same layout back through
 * SkipProps and SkipValue and turns parser failures into InvalidDataException. With a ScriptCheck,
 * it also resolves classes and state frames against the current scripts. SaveScriptMismatch and
 * SavedWithMods compare the save's recorded mods and package fingerprints with the running game.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ZALMERA.Core;
using UELib;
using UELib.Core;
using UELib.Flags;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    /// <summary>The property flag that keeps a property out of the save.</summary>
    private const PropertyFlag TransientFlag = (PropertyFlag)17;

    /// <summary>
    /// Writes one object record; the field order must match what ValidateSavedGameBody reads: two
    /// strings, a bool, the state string, two timer fields, a bool, then the event count.
    /// </summary>
    private void WriteObject(BinaryWriter w, UEObject o,
        Dictionary<UEObject, int> index, UEInterpreter interp)
    {
        AddSaveDeps(o.Class);
        w.Write(o.Class?.Name?.ToString() ?? "");
        w.Write(o.Class?.Package?.PackageName ?? "");
        w.Write(o.Destroyed);
        w.Write(o.CurrentStateName ?? "");
        w.Write(o.TimerRate);
        w.Write(o.TimerCounter);
        w.Write(o.TimerLoop);
        // Zero disabled-event groups, so the reader's nested event loop runs no times.
        w.Write(0);  // no disabled events
        var st = o.StateFrame;
        // A false flag means no state frame follows; the reader branches on this same bool.
        if (st?.Func == null)
        {
            w.Write(false);
        }
        else
        {
            // Only UState frames are saveable, because the record stores the state name and its
            // outer class name to find the code again on load.
            if (st.Func is not UState stateFunc)
                throw new NotSupportedException(
                    $"SaveGame: the state frame of {o.GetProp(PK.Name)} holds " +
                    $"{st.Func.GetType().Name} ({st.Func.Name}), not a UState");
            if (st.IteratorStack.Count > 0)
                throw new NotSupportedException(
                    $"SaveGame: {o.GetProp(PK.Name)} has an open iterator inside " +
                    $"latent state code {stateFunc.Name} — UE1 does not allow that, nothing to save");
            w.Write(true);
            AddSaveDeps(stateFunc.Outer as UClass);
            w.Write(stateFunc.Name.ToString());
            w.Write((stateFunc.Outer as UClass)?.Name?.ToString() ?? "");
            // A cursor equal to Tokens.Count is legal and means the state code has run to its end.
            if (st.Cursor < 0 || st.Cursor > st.Tokens.Count)
                throw new NotSupportedException(
                    $"SaveGame: {o.GetProp(PK.Name)} state {stateFunc.Name}: cursor {st.Cursor} " +
                    $"outside {st.Tokens.Count} tokens");
            // Stores the token's byte offset, not its index. For example, cursor 3 on a token at
            // Position 120 writes 120, and a cursor at the end writes -1.
            int tokenOffset = st.Cursor == st.Tokens.Count ? -1 : st.Tokens[st.Cursor].Position;
            // The offset must map back to the same index through OffsetToIndex; otherwise a
            // restore keyed by offset would resume at a different token.
            if (tokenOffset >= 0 &&
                (st.OffsetToIndex is not { } map ||
                 !map.TryGetValue(tokenOffset, out int idx) || idx != st.Cursor))
                throw new NotSupportedException(
                    $"SaveGame: {o.GetProp(PK.Name)} state {stateFunc.Name}: token #{st.Cursor} " +
                    $"at offset {tokenOffset} does not map back to itself");
            w.Write(tokenOffset);
            w.Write(st.ProbeMask);
            // Written by name, which the reader parses for versions 3 and up.
            w.Write(st.LatentState.ToString());
            w.Write(st.SleepTimeLeft);
            // State-local variables use the same property encoding; this is the first of two
            // property blocks the reader skips inside a frame.
            WriteProps(w, st.Variables, index, o, "StateFrame.Variables");
        }
        // Transient properties are filtered out first, so the count written below equals the
        // number of entries actually written.
        var saved = new List<KeyValuePair<string, object>>(o.Props.Count);
        var transient = TransientProps(o.Class);
        foreach (var kv in o.Props)
        {
            if (transient.Contains(kv.Key)) continue;
            saved.Add(kv);
        }
        WriteProps(w, saved.Count, saved, index, o, "Props");
    }

    // Keyed by class, so kept for the runtime's lifetime.
    private HashSet<string> TransientProps(UClass cls)
    {
        // A null class gets a fresh empty set that is not cached.
        if (cls == null) return new HashSet<string>(UEPropNameComparer.Instance);
        if (_transientProps.TryGetValue(cls, out var have)) return have;
        var set = new HashSet<string>(UEPropNameComparer.Instance);
        // Walks the class and each canonical super, so flags declared on any ancestor also apply.
        for (var c = cls; c != null; c = UEInterpreter.CanonicalSuper(c))
            foreach (var p in c.EnumerateFields<UProperty>())
                if (p != null && p.PropertyFlags.HasFlag(TransientFlag))
                    set.Add(p.Name.ToString());
        // The assignment caches the set and also returns it.
        return _transientProps[cls] = set;
    }

    /// <summary>
    /// Overloads exist so that Dictionary and UEProps sources both forward their own Count to the
    /// shared writer.
    /// </summary>
    private void WriteProps(BinaryWriter w, Dictionary<string, object> props,
        Dictionary<UEObject, int> index, UEObject owner, string where) =>
        WriteProps(w, props.Count, props, index, owner, where);

    private void WriteProps(BinaryWriter w, UEProps props,
        Dictionary<UEObject, int> index, UEObject owner, string where) =>
        WriteProps(w, props.Count, props, index, owner, where);

    /// <summary>
    /// Writes the count, then each key followed by its tagged value; if count differs from the
    /// number of entries enumerated, every later read is out of step.
    /// </summary>
    private void WriteProps(BinaryWriter w, int count, IEnumerable<KeyValuePair<string, object>> props,
        Dictionary<UEObject, int> index, UEObject owner, string where)
    {
        w.Write(count);
        foreach (var kv in props)
        {
            w.Write(kv.Key);
            WriteValue(w, kv.Value, index, owner, kv.Key);
        }
    }

    /// <summary>
    /// Each value is one SaveValueTag byte followed by its payload, and SkipValue must consume
    /// exactly that payload.
    /// </summary>
    private void WriteValue(BinaryWriter w, object v, Dictionary<UEObject, int> index,
        UEObject owner, string prop)
    {
        switch (v)
        {
            case null:    w.Write((byte)SaveValueTag.Null); break;
            case bool b:  w.Write((byte)SaveValueTag.Bool); w.Write(b); break;
            case byte b:  w.Write((byte)SaveValueTag.Byte); w.Write(b); break;
            case int i:   w.Write((byte)SaveValueTag.Int); w.Write(i); break;
            case float f: w.Write((byte)SaveValueTag.Float); w.Write(f); break;
            case double d: w.Write((byte)SaveValueTag.Double); w.Write(d); break;
            case long l:  w.Write((byte)SaveValueTag.Long); w.Write(l); break;
            case string s: w.Write((byte)SaveValueTag.String); w.Write(s); break;
            // A name with no value is saved as "None".
            case UEName n: w.Write((byte)SaveValueTag.Name); w.Write(n.Value ?? "None"); break;
            case UEVector vt: w.Write((byte)SaveValueTag.Vector);
                w.Write(vt.x); w.Write(vt.y); w.Write(vt.z); break;
            case UERotator rt: w.Write((byte)SaveValueTag.Rotator);
                w.Write(rt.Pitch); w.Write(rt.Yaw); w.Write(rt.Roll); break;
            case UEPlane pl: w.Write((byte)SaveValueTag.Plane);
                w.Write(pl.X); w.Write(pl.Y); w.Write(pl.Z); w.Write(pl.W); break;
            case UEResourceRef rr: w.Write((byte)SaveValueTag.Resource);
                w.Write(rr.Class ?? ""); w.Write(rr.Name ?? "");
                w.Write(rr.ObjectPath ?? ""); w.Write(rr.IdentityKey ?? "");
                break;
            // Import stubs are saved as the class they stand for.
            case UClass cls: {
                // An import stub is replaced by the registry class it stands for; if none is
                // found, the stub itself is written.
                var c = UEClassRegistry.IsImportStub(cls)
                    ? UEClassRegistry.Shared.FindForStub(cls) ?? cls
                    : cls;
                AddSaveDeps(c);
                w.Write((byte)SaveValueTag.ClassIn);
                w.Write(c.Package?.PackageName ?? "");
                w.Write(c.Name.ToString());
                break;
            }
            case UEModelRef mr: w.Write((byte)SaveValueTag.ModelRef);
                w.Write(mr.Name ?? ""); w.Write(mr.ExportIndex); break;
            case UEObject o:
                // Structs are written inline as their class name plus a property block, with the
                // struct passed as owner for error messages.
                if (o.IsStruct)
                {
                    w.Write((byte)SaveValueTag.Struct);
                    w.Write(o.Class?.Name?.ToString() ?? "");
                    WriteProps(w, o.Props, index, o, prop);
                }
                else
                {
                    w.Write((byte)SaveValueTag.ObjRef);
                    // Objects missing from the index are written as -1, which the reader accepts
                    // because it only checks the upper bound.
                    w.Write(index.TryGetValue(o, out int i2) ? i2 : -1);
                }
                break;
            // Matched after UClass, which is a UELib UObject and would otherwise be saved by path.
            case UELib.Core.UObject uo: w.Write((byte)SaveValueTag.PackageObject);
                w.Write(uo.GetPath()); break;
            case UEObject[] arr:
                w.Write((byte)SaveValueTag.ObjArray);
                w.Write(arr.Length);
                // Null elements and unindexed elements both become -1.
                foreach (var e in arr) w.Write(e == null ? -1 : index.TryGetValue(e, out int ei) ? ei : -1);
                break;
            // Matched before IList, which List<string> also implements, so string lists keep their
            // compact form.
            case List<string> ss: w.Write((byte)SaveValueTag.StringList);
                w.Write(ss.Count); foreach (var s in ss) w.Write(s ?? ""); break;
            // Every element carries its own tag, so lists may nest and mix types.
            case IList list: w.Write((byte)SaveValueTag.List);
                w.Write(list.Count);
                foreach (var e in list) WriteValue(w, e, index, owner, prop);
                break;
            default:
                // Any other type aborts the whole save instead of writing something the reader
                // cannot skip.
                throw new NotSupportedException(
                    $"SaveGame: property {owner?.GetProp(PK.Name)}.{prop} holds a value of type " +
                    $"{v.GetType().FullName}, no encoding exists for it");
        }
    }

    /// <summary>Checks a save's structure and returns the map it was saved on.</summary>
    public static string ValidateSavedGame(byte[] data) =>
        ScanSavedGame(data, null).Map;

    /// <summary>Tells why a save must not load as the current game state: a different game's
    /// file, scripts that no longer match, or the current set of recorded mods. <c>null</c>
    /// means it may load.</summary>
    public static string? SaveScriptMismatch(byte[] data, string mapPath, UEInterpreter interp,
        IReadOnlyList<string>? mods)
    {
        // A null mod list counts as no mods.
        mods ??= Array.Empty<string>();
        try
        {
            // Cheapest decision first: if the recorded mods differ, the save is already lost,
            // and walking its code series to say so would open files that may no longer fit.
            var scan = ScanSavedGame(data, null);
            string have = mods.Count == 0 ? "none" : string.Join(", ", mods);
            string why = null;
            // Deps is only set for version 5 and later, so a null value marks an older save.
            if (scan.Deps == null)
            {
                // v4 or earlier: no fingerprints. Only a newly added mod is decidable; a
                // reordered, removed or replaced one is exactly what we don't store.
                if (mods.Count > 0) why = "the save predates the mod record";
            }
            else if (ModsHead(scan.Mods, mods) != null)
                why = "the active mods differ";
            else
                foreach (var (name, fp) in scan.Deps)
                {
                    // Each recorded package must still exist, and its GUID must equal the stored
                    // fingerprint; the first mismatch stops the loop.
                    var p = UEActorGraphLoader.SavedPackage(name, mapPath);
                    if (p == null) { why = $"script package {name} is not in the game"; break; }
                    if (p.GUID != fp) { why = $"script package {name} differs"; break; }
                }
            // For example, a save with mods ["A"] loaded with none gives "saved with mods: A
            // (active mods: none; the active mods differ)".
            if (why != null)
                return $"{ModsHead(scan.Mods, mods) ?? "saved with different game scripts"} " +
                       $"(active mods: {have}; {why})";
            // The full script check runs only once the cheap checks pass; any InvalidDataException
            // it raises is returned as the reason.
            ScanSavedGame(data, new ScriptCheck { MapPath = mapPath, Interp = interp });
            return null;
        }
        catch (InvalidDataException e) { return e.Message; }
    }

    /// <summary>The mod record of a save on its own, as a sentence — null when it may load.</summary>
    public static string? SavedWithMods(byte[] data, IReadOnlyList<string> mods)
    {
        // ModsHead only returns non-empty texts, so Substring(1) just capitalizes them: "saved
        // with mods: A" becomes "Saved with mods: A".
        var head = ModsHead(ScanSavedGame(data, null).Mods, mods ?? Array.Empty<string>());
        if (head == null) return null;
        return "S" + head.Substring(1);
    }

    /// <summary>What a save's mod record amounts to today: null when it may load, or text that
    /// names the mods the save was made with.</summary>
    private static string? ModsHead(List<string> saved, IReadOnlyList<string> mods)
    {
        // Order matters and case does not: ["A","B"] against ["b","a"] differs, while ["A"]
        // against ["a"] matches.
        if (saved.Count == 0)
            return mods.Count > 0 ? "saved without mods" : null;
        return saved.SequenceEqual(mods, StringComparer.OrdinalIgnoreCase)
            ? null : "saved with mods: " + string.Join(", ", saved);
    }

    /// <summary>
    /// InvalidDataException is not among the caught types, so messages raised by the validator pass
    /// through without the "damaged save" prefix.
    /// </summary>
    private static SaveScan ScanSavedGame(byte[] data, ScriptCheck? sc)
    {
        // Blind reads turn truncation, bad strings and negative sizes into parser exceptions.
        try { return ValidateSavedGameBody(data, sc); }
        catch (Exception e) when (e is IOException or FormatException or ArgumentException or OverflowException)
        { throw new InvalidDataException("damaged save: " + e.Message, e); }
    }

    /// <summary>Walks the whole save. With a script check, classes and state frames are also
    /// resolved against the current scripts.</summary>
    private static SaveScan ValidateSavedGameBody(byte[] data, ScriptCheck? sc)
    {
        // Null data is read as an empty stream, so it fails as a truncated save.
        using var r = new BinaryReader(new MemoryStream(data ?? Array.Empty<byte>()));
        int ver = ReadVersion(r);
        var mods = ReadHeaderMods(r, ver);
        var map = r.ReadString();
        // An eight-byte header field is read and discarded.
        r.ReadInt64();
        int level = r.ReadInt32();
        // Only version 1 carries a name-counter table, and it is skipped.
        if (ver == 1)
        {
            int nNames = r.ReadInt32();
            if (nNames < 0) throw new InvalidDataException("name counter count < 0");
            for (int i = 0; i < nNames; i++)
            { r.ReadString(); r.ReadInt32(); }
        }
        int nActors = r.ReadInt32(), total = r.ReadInt32();
        // The level index must point into the table; a negative level is reported separately as a
        // missing LevelInfo.
        if (total < 0 || nActors < 0 || nActors > total ||
            level >= total)
            throw new InvalidDataException($"object table: actors={nActors} total={total} level={level}");
        if (level < 0) throw new InvalidDataException("the save has no LevelInfo");

        for (int i = 0; i < total; i++)
        {
            var name = r.ReadString();
            var cls = r.ReadString();
            r.ReadBoolean();                              // destroyed
            var state = r.ReadString();
            r.ReadSingle(); r.ReadSingle();               // timer
            r.ReadBoolean();                              // looping
            // Classes are resolved only under a script check; a null result leaves the state
            // unchecked.
            var cc = sc == null ? null : UEActorGraphLoader.ResolveSavedClass(cls, name, sc.MapPath);
            // Against the same canonical class the restore applies the frame to — the one
            // compiled scripts reference and `Actor.IsInState` walks. Structural validation
            // (sc == null) has no interpreter to ask.
            if (cc != null && state.Length > 0 && sc!.Interp.FindState(cc, state) == null)
                throw new InvalidDataException(
                    $"save: {name}#{i} is in state {state}, which class {cls}.{name} does not have");
            // The writer always writes zero here, but older saves may hold groups, each a string
            // plus a counted list of strings.
            int ev = r.ReadInt32();
            if (ev < 0) throw new InvalidDataException($"#{i}: disabled events < 0");
            for (int j = 0; j < ev; j++)
            {
                r.ReadString();
                int ne = r.ReadInt32();
                if (ne < 0) throw new InvalidDataException($"#{i}: events < 0");
                for (int e = 0; e < ne; e++) r.ReadString();
            }
            if (r.ReadBoolean())
            {
                var frameState = r.ReadString();
                var frameClass = r.ReadString();
                // This is the token offset written by WriteObject, with -1 for a cursor at the
                // end.
                int cursor = r.ReadInt32();
                r.ReadUInt64();                           // probe mask
                // Before v3 the LatentRunState was stored as its raw value; since then by name,
                // so a rename in a later build doesn't trip the load.
                var latent = ver >= 3 ? LatentFromName(r.ReadString()) : LatentFromV2(r.ReadInt32());
                r.ReadSingle();                           // sleep left
                // Tests the frame on a throwaway object of the resolved class, passing zero
                // instead of the probe mask and sleep time read from the save.
                if (cc != null)                           // cc == null: that class is gone
                    sc!.Interp.RestoreStateFrame(
                        new UEObject { Class = cc, Interp = sc.Interp },
                        frameState, frameClass, cursor, 0UL, latent, 0f, null, ver >= 3);
                // Skips the frame's variables; the next call then skips the object's own
                // properties, matching WriteObject's two property blocks.
                SkipProps(r, total, i, sc);
            }
            SkipProps(r, total, i, sc);
        }
        var scan = new SaveScan { Map = map, Mods = mods };
        // Version 5 and later add a trailer: the package fingerprints, then the level-entry travel
        // set, whose start position is recorded before it is skipped.
        if (ver >= 5)
        {
            scan.Deps = ReadDeps(r);
            scan.EntryTravelAt = r.BaseStream.Position;
            SkipEntryTravel(r);
        }
        // Trailing bytes mean the layout was misread or the file was altered, so the save is
        // rejected.
        if (r.BaseStream.Position != r.BaseStream.Length)
            throw new InvalidDataException(
                $"{r.BaseStream.Length - r.BaseStream.Position} extra bytes after the " +
                (ver >= 5 ? "level-entry travel set" : "object table"));
        return scan;
    }

    /// <summary>The mods recorded in the header; saves before v5 record none.</summary>
    private static List<string> ReadHeaderMods(BinaryReader r, int ver)
    {
        // Saves before version 5 have no count field here, so nothing is read.
        var list = new List<string>();
        if (ver < 5) return list;
        int n = r.ReadInt32();
        if (n < 0) throw new InvalidDataException("mod count < 0");
        for (int i = 0; i < n; i++) list.Add(r.ReadString());
        return list;
    }

    /// <summary>Reads the script packages the save depends on, each with its fingerprint.</summary>
    private static List<(string Name, string Fingerprint)> ReadDeps(BinaryReader r)
    {
        int n = r.ReadInt32();
        if (n < 0) throw new InvalidDataException("script package count < 0");
        // Each entry is a package name followed by its fingerprint string, in that order.
        var list = new List<(string, string)>(n);
        for (int i = 0; i < n; i++) list.Add((r.ReadString(), r.ReadString()));
        return list;
    }

    private static void SkipProps(BinaryReader r, int total, int owner, ScriptCheck? sc)
    {
        // A negative count would make the loop silently skip nothing, so it is rejected
        // explicitly.
        int n = r.ReadInt32();
        if (n < 0) throw new InvalidDataException($"#{owner}: properties < 0");
        for (int i = 0; i < n; i++)
        {
            r.ReadString();
            SkipValue(r, total, owner, sc);
        }
    }

    private static void SkipValue(BinaryReader r, int total, int owner, ScriptCheck? sc)
    {
        // An unknown tag value falls through to the default case and fails instead of guessing a
        // payload size.
        var tag = (SaveValueTag)r.ReadByte();
        switch (tag)
        {
            case SaveValueTag.Null: break;
            case SaveValueTag.Bool: r.ReadBoolean(); break;
            case SaveValueTag.Byte: r.ReadByte(); break;
            case SaveValueTag.Int: r.ReadInt32(); break;
            case SaveValueTag.Float: r.ReadSingle(); break;
            case SaveValueTag.Double: r.ReadDouble(); break;
            case SaveValueTag.Long: r.ReadInt64(); break;
            case SaveValueTag.String:
            case SaveValueTag.Name: r.ReadString(); break;
            // Under a script check, the class name must be found in the shared registry.
            case SaveValueTag.Class: { var cn = r.ReadString(); if (sc != null && UEClassRegistry.Shared.Find(cn) == null)
                    throw new InvalidDataException($"save: #{owner}: class {cn} not found"); break; }
            case SaveValueTag.PackageObject: { var op = r.ReadString();
                if (sc != null && UEClassRegistry.Shared.FindExport(op) == null)
                    throw new InvalidDataException($"save: #{owner}: package object {op} not found"); break; }
            case SaveValueTag.ClassIn: { var cp = r.ReadString(); var cn = r.ReadString();
                // Resolved with package first and class name second, the same order WriteValue
                // writes them.
                if (sc != null) UEActorGraphLoader.ResolveSavedClass(cp, cn, sc.MapPath); break; }
            case SaveValueTag.Vector: r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); break;
            case SaveValueTag.Rotator: r.ReadInt32(); r.ReadInt32(); r.ReadInt32(); break;
            case SaveValueTag.Plane: r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); break;
            case SaveValueTag.Resource: r.ReadString(); r.ReadString(); r.ReadString(); r.ReadString(); break;
            case SaveValueTag.ModelRef: r.ReadString(); r.ReadInt32(); break;
            case SaveValueTag.Struct: r.ReadString(); SkipProps(r, total, owner, sc); break;
            // Only the upper bound is checked, so -1 from an unindexed reference passes.
            case SaveValueTag.ObjRef:
                { int ri = r.ReadInt32(); if (ri >= total) throw new InvalidDataException(
                    $"#{owner}: reference to object #{ri} outside the table ({total})"); break; }
            case SaveValueTag.ObjArray:
                { int an = r.ReadInt32(); if (an < 0) throw new InvalidDataException($"#{owner}: array length < 0");
                  for (int i = 0; i < an; i++) { int ri = r.ReadInt32(); if (ri >= total) throw new InvalidDataException(
                    $"#{owner}: reference #{ri} outside the table"); } break; }
            case SaveValueTag.StringList:
                { int ln = r.ReadInt32(); if (ln < 0) throw new InvalidDataException($"#{owner}: list length < 0");
                  for (int i = 0; i < ln; i++) r.ReadString(); break; }
            case SaveValueTag.List:
                { int n = r.ReadInt32(); if (n < 0) throw new InvalidDataException($"#{owner}: list length < 0");
                  // Nested values are skipped recursively with the same owner, so errors still
                  // name the outer object.
                  for (int i = 0; i < n; i++) SkipValue(r, total, owner, sc); break; }
            default: throw new InvalidDataException($"#{owner}: unknown tag {tag}");
        }
    }
}
