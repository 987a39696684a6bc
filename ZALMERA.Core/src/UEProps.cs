/*
 * Maps property names to global dense integer ids and gives each class or struct a layout that
 * turns those ids into slot numbers. Each UEProps instance then stores its values in a flat array
 * indexed by that layout's slots. Reads go lock-free through arrays that writers publish with
 * Volatile.Write; new ids, slots and layouts are added under locks. A typical path: a name becomes
 * a key id in UEPropKeys, the key id becomes a slot in UEPropLayout, and the slot indexes the
 * value in UEProps. A UEProperty reaches its slot through PropId and SlotForProp instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using ZALMERA.Core;
using UELib;
using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Case-insensitive (ordinal) comparer for property names, with a per-instance hash memo.
/// </summary>
public sealed class UEPropNameComparer : IEqualityComparer<string>
{
    public static readonly UEPropNameComparer Instance = new();

    private sealed class Memo
    {
        public readonly string S;
        public readonly int H;
        public Memo(string s, int h) { S = s; H = h; }
    }

    /// <summary>
    /// Static, so one memo serves every comparer. Each slot holds a string reference and its hash
    /// in one object, so readers always see a matching pair without locking. A collision just
    /// overwrites the slot.
    /// </summary>
    private static readonly Memo[] _memo = new Memo[1 << 13];

    /// <summary>
    /// Strings of different lengths are never equal, so a mismatched length returns false before
    /// any character is read.
    /// </summary>
    public bool Equals(string a, string b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            // ASCII letters differ only by bit 0x20; anything non-ASCII takes the full compare.
            char ca = a[i], cb = b[i];
            if (ca == cb) continue;
            if (ca >= 128 || cb >= 128) return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            // Two characters match only if they differ in bit 0x20 and are letters: 'A' and 'a'
            // XOR to 0x20 and 'a'|0x20 minus 'a' is 0, so they match. '@' and '`' also XOR to
            // 0x20, but '`' minus 'a' wraps to a huge unsigned value, so they do not.
            if ((ca ^ cb) != 0x20 || (uint)((ca | 0x20) - 'a') > 25u) return false;
        }
        return true;
    }

    public int GetHashCode(string s)
    {
        if (s == null) return 0;
        // The slot comes from the string's object identity, not its contents. An equal string in a
        // different object misses the memo, recomputes and gets the same hash.
        int slot = RuntimeHelpers.GetHashCode(s) & (_memo.Length - 1);
        Memo m = _memo[slot];
        if (m != null && ReferenceEquals(m.S, s)) return m.H;

        int h = Compute(s);
        _memo[slot] = new Memo(s, h);
        return h;
    }

    // Upper-cases ASCII letters inline; non-ASCII goes through ToUpperInvariant.
    internal static int Compute(string s)
    {
        // The hash starts at 5381, then takes h*33 XOR the upper-cased character for each
        // character. 'a' and 'A' hash alike, which matches Equals.
        uint h = 5381;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Only 'a' to 'z' are shifted down by 32. Other ASCII characters are used as they are.
            uint u = c < 128
                ? ((uint)(c - 'a') <= 25u ? (uint)c - 32u : c)
                : char.ToUpperInvariant(c);
            h = h * 33u ^ u;
        }
        return (int)h;
    }
}

/// <summary>
/// Global dense ids for property names, one per distinct spelling, and dense ids for
/// reflection properties.
/// </summary>
public static partial class UEPropKeys
{
    private static readonly object _lock = new();
    /// <summary>
    /// Open-addressing table with linear probing. Its length must stay a power of two because
    /// Insert masks the index with length minus 1; growth by doubling keeps it so.
    /// </summary>
    private static Entry[] _table = new Entry[4096];
    /// <summary>
    /// Indexed by id, so Name(id) is a single array read. Valid for any id below Count.
    /// </summary>
    private static string[] _names = new string[1 << 10];
    private static readonly Memo[] _memo = new Memo[8192];
    private static readonly Dictionary<UProperty, int> _propIds = new(UERefComparer<UProperty>.Instance);
    private static UProperty[] _props = new UProperty[1024];
    /// <summary>
    /// _count is the number of ids handed out. _used is the number of entries in the table, which
    /// drives the load check in Probe.
    /// </summary>
    private static int _count, _used;

    private sealed class Entry
    {
        /// <summary>
        /// Each entry keeps its hash so the table can grow by reinserting entries without hashing
        /// again.
        /// </summary>
        public readonly string Key;
        public readonly int Hash;
        public readonly int Id;
        public Entry(string k, int h, int id) { Key = k; Hash = h; Id = id; }
    }

    private sealed class Memo
    {
        public readonly string S;
        public readonly int Id;
        public Memo(string s, int id) { S = s; Id = id; }
    }

    public static int Count => Volatile.Read(ref _count);

    public static string Name(int id) => Volatile.Read(ref _names)[id];

    /// <summary>
    /// Looks up without a lock first. Only a miss with create set takes the lock, which checks
    /// again so that two threads adding the same name get one id.
    /// </summary>
    private static int Probe(string key, bool create)
    {
        int hash = UEPropNameComparer.Compute(key);
        int id = Lookup(Volatile.Read(ref _table), key, hash);
        if (id >= 0 || !create)
            return id;

        lock (_lock)
        {
            Entry[] table = _table;
            id = Lookup(table, key, hash);
            if (id >= 0)
                return id;

            // Keeps the table at most half full. With 4096 entries it doubles to 8192 once 2048
            // are in use, before the new entry goes in.
            if ((_used + 1) * 2 > table.Length)
            {
                // The grown table is filled privately and only published by the write at the end,
                // so lock-free readers see either the old table or the complete new one.
                var grown = new Entry[table.Length * 2];
                foreach (Entry e in table)
                    if (e != null) Insert(grown, e);
                table = grown;
            }

            id = _count;
            if (id == _names.Length)
            {
                var names = new string[id * 2];
                Array.Copy(_names, names, id);
                // The larger names array is published before the new name is stored. The count is
                // written after the name, so a reader that sees the new count also finds the name.
                Volatile.Write(ref _names, names);
            }
            _names[id] = key;
            Volatile.Write(ref _count, id + 1);

            Insert(table, new Entry(key, hash, id));
            _used++;
            Volatile.Write(ref _table, table);
            return id;
        }
    }

    private static void Insert(Entry[] t, Entry e)
    {
        int mask = t.Length - 1;
        // Starts at the hash's home slot and walks forward with wrap-around to the first empty
        // entry. This always ends because the load check keeps the table half empty.
        int i = e.Hash & mask;
        while (t[i] != null) i = (i + 1) & mask;
        Volatile.Write(ref t[i], e);
    }

    /// <summary>Dense id of a reflection property, creating one on first sight.</summary>
    public static int PropId(UProperty p)
    {
        // The dictionary itself serves as the lock, and ids count up from 0 in the order
        // properties are first seen.
        lock (_propIds)
        {
            if (_propIds.TryGetValue(p, out int id))
                return id;

            id = _propIds.Count;
            if (id == _props.Length)
            {
                var grown = new UProperty[id * 2];
                Array.Copy(_props, grown, id);
                Volatile.Write(ref _props, grown);
            }
            _props[id] = p;
            _propIds[p] = id;
            return id;
        }
    }

    /// <summary>
    /// Lock-free read. The id must come from PropId, otherwise the slot may be empty or out of
    /// range.
    /// </summary>
    public static UProperty Prop(int propId) => Volatile.Read(ref _props)[propId];
}

/// <summary>
/// Name-keyed slot layout of one class's (or struct's) reflection properties, shared by
/// every instance behind it.
/// </summary>
public sealed class UEPropLayout
{
    public readonly UClass Class;
    public readonly string Label;

    private readonly object _lock = new();
    // parallel: _keys[i] ↔ _keyIds[i]; _slotByKey[keyId] = slot+1 (0 = absent).
    private string[] _keys = new string[16];
    private int[] _keyIds = new int[16];
    private int _count;
    /// <summary>
    /// Indexed by global key id rather than slot. Storing slot+1 lets a freshly grown zero-filled
    /// array mean "no slot" without filling it.
    /// </summary>
    private int[] _slotByKey = Array.Empty<int>();
    private int[] _slotByProp = Array.Empty<int>();                  // UEPropKeys.PropId → slot+1

    /// <summary>(slot, prop) for each static-array member of the layout.</summary>
    public (int, UProperty)[] StaticArrays = Array.Empty<(int, UProperty)>();

    /// <summary>
    /// Built from the class when the layout is made. ResolveProp passes it to ShadowKey to pick the
    /// key each property is stored under.
    /// </summary>
    public readonly Dictionary<string, string> Shadow;

    /// <summary>Slots ever allocated. Never shrinks.</summary>
    public int SlotCount => Volatile.Read(ref _count);

    public string KeyAt(int slot) => Volatile.Read(ref _keys)[slot];       // declared spelling
    public int KeyIdAt(int slot) => Volatile.Read(ref _keyIds)[slot];      // global id

    private UEPropLayout(UClass cls, string label)
    {
        Class = cls;
        Label = label;
        Shadow = UEObject.ShadowMap(cls);
    }

    // ── Slot lookup ──────────────────────────────────────────────────────────

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int FindSlot(int keyId)
    {
        int[] t = Volatile.Read(ref _slotByKey);
        // A negative id, such as one from a failed name lookup, wraps to a large unsigned value
        // and fails the same bound check.
        if ((uint)keyId >= (uint)t.Length) return -1;
        int s = t[keyId];
        return s == 0 ? -1 : s - 1;
    }

    /// <summary>Slot for a key id, allocating on first sight.</summary>
    public int SlotForKey(int keyId)
    {
        // A hit needs no lock. A miss goes to AddKeyLocked, which checks again under the lock.
        int s = FindSlot(keyId);
        if (s >= 0) return s;
        lock (_lock) return AddKeyLocked(keyId);
    }

    /// <summary>
    /// Must run under _lock. It appends the key as the next slot and returns the slot a repeated
    /// key already has.
    /// </summary>
    private int AddKeyLocked(int keyId)
    {
        int[] dict = _slotByKey;
        if ((uint)keyId < (uint)dict.Length && dict[keyId] != 0)
            return dict[keyId] - 1;

        int slot = _count;
        if (slot == _keys.Length)
        {
            var k = new string[slot * 2];
            Array.Copy(_keys, k, slot);
            var ki = new int[slot * 2];
            Array.Copy(_keyIds, ki, slot);
            Volatile.Write(ref _keys, k);
            Volatile.Write(ref _keyIds, ki);
        }

        // The key and key id are filled in before the count is published, so KeyAt and KeyIdAt are
        // valid for any slot below SlotCount.
        _keys[slot] = UEPropKeys.Name(keyId);
        _keyIds[slot] = keyId;
        Volatile.Write(ref _count, slot + 1);

        if (keyId >= dict.Length)
        {
            // Sized to cover every global id known so far plus 64, so keys created soon after do
            // not each force another copy.
            int[] grown = new int[Math.Max(UEPropKeys.Count, keyId + 1) + 64];
            Array.Copy(dict, grown, dict.Length);
            dict = grown;
        }
        dict[keyId] = slot + 1;
        Volatile.Write(ref _slotByKey, dict);
        return slot;
    }

    // ── Prop → slot ──────────────────────────────────────────────────────────

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int SlotForProp(int propId)
    {
        // Fast path: a property resolved before is one array read. Anything else goes through
        // ResolveProp.
        int[] t = Volatile.Read(ref _slotByProp);
        if ((uint)propId < (uint)t.Length && t[propId] != 0)
            return t[propId] - 1;
        return ResolveProp(propId);
    }

    private int ResolveProp(int propId)
    {
        UProperty p = UEPropKeys.Prop(propId);
        string declared = p.Name.ToString();

        // The slot is keyed by the name ShadowKey returns for the property's declaring class and
        // name. Properties that resolve to the same key therefore share one slot.
        int keyId = UEPropKeys.Id(UEObject.ShadowKey(Shadow, UEObject.PropDeclClassName(p), declared));

        lock (_lock)
        {
            int slot = AddKeyLocked(keyId);
            int[] t = _slotByProp;
            // Grows to propId + 256 to leave room for later property ids. The grown array is
            // published only after the entry is written.
            if (propId >= t.Length) { var grown = new int[propId + 256]; Array.Copy(t, grown, t.Length); t = grown; }
            t[propId] = slot + 1;
            Volatile.Write(ref _slotByProp, t);
            return slot;
        }
    }

    // ── Registries ───────────────────────────────────────────────────────────

    private static readonly object _regLock = new();
    private static readonly Dictionary<UClass, UEPropLayout> _byClass = new(UERefComparer<UClass>.Instance);
    private static readonly Dictionary<UStruct, UEPropLayout> _byStruct = new(UERefComparer<UStruct>.Instance);
    private static readonly Dictionary<string, UEPropLayout> _byName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Unresolvable class → a throwaway layout so the no-class paths still work.</summary>
    public static readonly UEPropLayout Loose = new(null, "<loose>");

    /// <summary>Layout for a parsed <see cref="UClass"/>, built from the base class down.</summary>
    public static UEPropLayout ForClass(UClass cls)
    {
        // A null class shares the single Loose layout instead of getting its own entry.
        if (cls == null) return Loose;
        lock (_regLock)
        {
            if (_byClass.TryGetValue(cls, out var cached)) return cached;

            var l = new UEPropLayout(cls, cls.Name);
            var chain = new List<UClass>();
            // Walks up through CanonicalSuper to the root. The loop below goes from the root
            // downward, so base-class properties take the lowest slots and a subclass layout
            // starts with the same order as its base.
            for (var c = cls; c != null; c = UEClassRegistry.Shared.CanonicalSuper(c)) chain.Add(c);
            for (int i = chain.Count - 1; i >= 0; i--)
                foreach (var f in chain[i].EnumerateFields<UProperty>())
                    if (f?.Name != null) l.SlotForProp(UEPropKeys.PropId(f));
            _byClass[cls] = l;
            return l;
        }
    }

    /// <summary>Layout for a <see cref="UStruct"/>, keyed by identity.</summary>
    public static UEPropLayout ForStruct(UStruct st)
    {
        if (st == null)
            return Loose;

        // Reads the published snapshot without a lock. The snapshot is never changed once
        // published, so the lookup cannot overlap with a write.
        if (Volatile.Read(ref _byStructSnap).TryGetValue(st, out var cached))
            return cached;

        lock (_regLock)
        {
            int g = _byStruct.Count;
            var l = BuildStructLocked(st);
            // A new snapshot copy is made only when the build added a layout, so a second thread
            // that lost the race does not copy again.
            if (_byStruct.Count != g)
                Volatile.Write(ref _byStructSnap,
                    new Dictionary<UStruct, UEPropLayout>(_byStruct, UERefComparer<UStruct>.Instance));
            return l;
        }
    }

    /// <summary>Build struct layouts under one _regLock acquire.</summary>
    public static void WarmStructs(IEnumerable<UStruct> structs)
    {
        // Builds a whole batch under one lock and publishes at most one snapshot copy, instead of
        // one copy per struct through ForStruct.
        lock (_regLock)
        {
            int g = _byStruct.Count;
            foreach (var st in structs)
                if (st != null)
                    BuildStructLocked(st);
            if (_byStruct.Count != g)
                Volatile.Write(ref _byStructSnap,
                    new Dictionary<UStruct, UEPropLayout>(_byStruct, UERefComparer<UStruct>.Instance));
        }
    }

    private static UEPropLayout BuildStructLocked(UStruct st)
    {
        if (_byStruct.TryGetValue(st, out var hit))
            return hit;

        var l = new UEPropLayout(null, st.Name?.ToString());

        var stack = new List<UStruct>();
        // Struct chains follow Super directly and are then walked from the root down, like class
        // chains.
        for (var x = st; x != null; x = x.Super) stack.Add(x);

        var sa = new List<(int, UProperty)>();
        for (int i = stack.Count - 1; i >= 0; i--)
            foreach (var f in stack[i].EnumerateFields<UProperty>())
            {
                if (f?.Name == null) continue;
                int slt = l.SlotForProp(UEPropKeys.PropId(f));
                // A member with ArrayDim above 1 is listed as a static array unless it has the
                // NativeOptional flag. MaterializeStaticArrays fills these slots with typed zeros.
                if (f.ArrayDim > 1 && !f.PropertyFlags.HasFlag(UELib.Flags.PropertyFlag.NativeOptional))
                    sa.Add((slt, f));
            }
        if (sa.Count > 0) l.StaticArrays = sa.ToArray();

        _byStruct[st] = l;
        return l;
    }

    /// <summary>
    /// Makes an empty layout per name, matched case-insensitively. Its slots are only added later,
    /// as keys are set through it.
    /// </summary>
    public static UEPropLayout ForStructName(string name)
    {
        lock (_regLock)
        {
            if (_byName.TryGetValue(name, out var cached)) return cached;

            var l = new UEPropLayout(null, name);
            _byName[name] = l;
            return l;
        }
    }

    /// <summary>
    /// Copy-on-write snapshot of _byStruct for lock-free readers. It is replaced, never changed,
    /// under _regLock.
    /// </summary>
    private static Dictionary<UStruct, UEPropLayout> _byStructSnap = new(UERefComparer<UStruct>.Instance);
}

/// <summary>
/// A dictionary-shaped view over a <see cref="UEPropLayout"/> slot space, for one instance.
/// </summary>
public sealed class UEProps : IEnumerable<KeyValuePair<string, object>>
{
    // A stored null must survive as "present", so reads resolve it to null here rather than
    // pushing a boxed sentinel out to every caller.
    private static readonly object PresentNull = new();
    private static readonly object[] NoValues = Array.Empty<object>();
    private static readonly int[] NoOrder = Array.Empty<int>();

    private UEPropLayout _layout;
    // Bumps on every structural mutation — the enumerator's fail-fast axis.
    private int _version;
    // Bumps when a stored value changes (and on Remove/Clear/reset).
    private int _valueVersion;
    /// <summary>
    /// Indexed by layout slot. A null entry means the key is absent; PresentNull means a stored
    /// null.
    /// </summary>
    private object[] _v = NoValues;
    // Only for enumeration order — reads are array probes.
    private int[] _order = NoOrder;
    /// <summary>
    /// _order[0.._n) lists the occupied slots in the order they were first set. _n is also the
    /// Count.
    /// </summary>
    private int _n;

    public UEProps(UEPropLayout layout)
    {
        _layout = layout ?? UEPropLayout.Loose;
    }

    public UEPropLayout Layout => _layout;

    /// <summary>Stores a typed zero for every static-array member of the layout.</summary>
    internal void MaterializeStaticArrays()
    {
        foreach (var (slot, p) in _layout.StaticArrays)
            SetSlot(slot, UEObject.ZeroStaticArray(p));
    }

    public int Count => _n;

    internal int Version => _valueVersion;

    /// <summary>
    /// Replays the present values in their old order into the new layout by key id. Enumeration
    /// order survives, though slot numbers may change.
    /// </summary>
    internal void Rebind(UEPropLayout layout)
    {
        layout ??= UEPropLayout.Loose;
        if (ReferenceEquals(layout, _layout)) return;
        if (_n == 0) { _layout = layout; _v = NoValues; return; }

        // Values present move to their keys' slots under the new layout.
        var oldL = _layout; var oldV = _v; var oldOrder = _order; int oldN = _n;
        _layout = layout; _v = NoValues; _order = NoOrder; _n = 0; _version++; _valueVersion++;
        for (int j = 0; j < oldN; j++)
        {
            int os = oldOrder[j];
            object val = oldV[os];
            // A stored null is unwrapped before SetSlot, because SetSlot wraps a null value as
            // PresentNull again.
            SetSlot(layout.SlotForKey(oldL.KeyIdAt(os)), val == PresentNull ? null : val);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetSlot(int slot, out object value)
    {
        // A slot beyond the array has never been written on this instance, so it reads as absent.
        var v = (uint)slot < (uint)_v.Length ? _v[slot] : null;
        if (v == null) { value = null; return false; }
        value = v == PresentNull ? null : v;
        return true;
    }

    /// <summary>Hot-path getter for a slot.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public object GetSlot(int slot)
    {
        var v = (uint)slot < (uint)_v.Length ? _v[slot] : null;
        return ReferenceEquals(v, PresentNull) ? null : v;
    }

    // ── Writes ───────────────────────────────────────────────────────────────

    public void SetSlot(int slot, object value) => SetSlot(slot, value, true);

    private void SetSlot(int slot, object value, bool versioned)
    {
        var v = _v;
        if ((uint)slot >= (uint)v.Length)
        {
            // A layout may gain slots after this space was sized. Grow to the
            // layout's current count.
            var bigger = new object[Math.Max(slot + 1, _layout.SlotCount)];
            // Size is max(slot + 1, SlotCount). With SlotCount 40 and an empty array, setting slot
            // 3 allocates 40 entries, so later slots do not regrow.
            Array.Copy(v, bigger, v.Length);
            _v = v = bigger;
        }

        // Only a first store to a slot appends it to _order. Overwriting keeps its original
        // position.
        if (v[slot] == null)
        {
            if (_n == _order.Length)
            {
                // The first allocation takes the layout's slot count, with at least 8 entries.
                // Later growth doubles.
                var o = new int[_n == 0 ? Math.Max(8, _layout.SlotCount) : _n * 2];
                Array.Copy(_order, o, _n);
                _order = o;
            }
            _order[_n++] = slot;
        }

        // Unversioned stores skip the change test, so only _version moves.
        object old = versioned ? v[slot] : null;
        v[slot] = value ?? PresentNull;
        _version++;
        // _version bumps on every store, including overwrites, so any write during enumeration
        // makes the enumerator throw.
        if (versioned && !SameValue(old, v[slot]))
            _valueVersion++;
    }

    /// <summary>Change test for stored values; floats compare by bit pattern.</summary>
    private static bool SameValue(object a, object b)
    {
        // Storing the same reference counts as unchanged, including null over null through
        // PresentNull, except for lists, whose contents may have changed in place.
        if (ReferenceEquals(a, b))
            // Mutable collections never compare equal by identity.
            return !(a is System.Collections.IList);
        if (a == null) return false;
        switch (a)
        {
            // Float parts compare by bit pattern, so NaN with the same bits counts as unchanged,
            // while 0.0 and -0.0 count as a change.
            case float f:
                return b is float of && BitConverter.SingleToInt32Bits(f) == BitConverter.SingleToInt32Bits(of);
            case int i:
                return b is int oi && i == oi;
            case bool k:
                return b is bool ok && k == ok;
            case byte y:
                return b is byte oy && y == oy;
            case UEVector v:
                return b is UEVector ov
                    && BitConverter.SingleToInt32Bits(v.x) == BitConverter.SingleToInt32Bits(ov.x)
                    && BitConverter.SingleToInt32Bits(v.y) == BitConverter.SingleToInt32Bits(ov.y)
                    && BitConverter.SingleToInt32Bits(v.z) == BitConverter.SingleToInt32Bits(ov.z);
            case UERotator r:
                return b is UERotator or && r.Pitch == or.Pitch && r.Yaw == or.Yaw && r.Roll == or.Roll;
            // Any other type counts as changed unless it is the same reference.
            default:
                return false;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public object Get(int keyId)
    {
        // Absent keys and stored nulls both return null. TryGetValue tells them apart.
        int slot = _layout.FindSlot(keyId);
        return slot >= 0 ? GetSlot(slot) : null;
    }

    public bool TryGetValue(int keyId, out object value)
    {
        int slot = _layout.FindSlot(keyId);
        if (slot < 0) { value = null; return false; }
        return TryGetSlot(slot, out value);
    }

    /// <summary>Sets by a global key id.</summary>
    public void Set(int keyId, object value) => SetSlot(_layout.SlotForKey(keyId), value);

    /// <summary>Store without bumping the value version.</summary>
    internal void SetUnversioned(int keyId, object value) => SetSlot(_layout.SlotForKey(keyId), value, false);

    // ── Dictionary-shaped surface: keys are property spellings ─

    public bool TryGetValue(string key, out object value)
    {
        // An unknown name is passed through as its negative id, which FindSlot rejects, so the
        // lookup reports the key as absent.
        int keyId = UEPropKeys.Find(key);
        // Probes never create a slot; writes do through `Set`.
        return TryGetValue(keyId, out value);
    }

    public object Get(string key)
    {
        int keyId = UEPropKeys.Find(key);
        return keyId < 0 ? null : Get(keyId);
    }

    public object this[string key]
    {
        get
        {
            if (!TryGetValue(key, out var v))
                throw new KeyNotFoundException($"The given key '{key}' was not present in the dictionary.");
            return v;
        }
        // Writing a new name through one instance creates its global id and adds a slot to the
        // shared layout, which then covers every instance using it.
        set => Set(UEPropKeys.Id(key), value);
    }

    public bool ContainsKey(string key) => TryGetValue(key, out _);

    public bool Remove(string key)
    {
        int keyId = UEPropKeys.Find(key);
        if (keyId < 0) return false;
        int s = _layout.FindSlot(keyId);
        var v = _v;
        // Checks that the key is known, has a slot in this layout and holds a value here.
        if (s < 0 || (uint)s >= (uint)v.Length || v[s] == null) return false;

        v[s] = null;
        // Shifts the later entries down so the remaining keys keep their first-set order. The cost
        // grows with Count.
        int at = Array.IndexOf(_order, s, 0, _n);
        Array.Copy(_order, at + 1, _order, at, _n - at - 1);
        _n--;
        _version++;
        _valueVersion++;
        return true;
    }

    /// <summary>Keep the slot space, drop values, and take the given layout.</summary>
    internal void ResetForReuse(UEPropLayout layout)
    {
        // Clears only the slots listed in _order and keeps both arrays for reuse. The new layout
        // may need more slots, which SetSlot adds on demand.
        var v = _v;
        for (int j = 0; j < _n; j++)
            v[_order[j]] = null;
        _n = 0;
        _layout = layout ?? UEPropLayout.Loose;
        _version++;
        _valueVersion++;
    }

    public void Clear()
    {
        if (_n == 0) return;
        // Clears the whole value array. The order array is kept and simply overwritten, since _n
        // is back to 0.
        Array.Clear(_v, 0, _v.Length);
        _n = 0;
        _version++;
        _valueVersion++;
    }

    internal void CopyFrom(UEProps src, Func<object, object> map)
    {
        // Structural copy of the slot space; each present value passes through `map`.
        _layout = src._layout;
        // The new arrays are sized exactly to the source, and the layout is shared rather than
        // copied.
        _v = src._v.Length == 0 ? NoValues : new object[src._v.Length];
        _order = src._n == 0 ? NoOrder : new int[src._n];
        _n = src._n;
        for (int j = 0; j < _n; j++)
        {
            int s = src._order[j];
            _order[j] = s;
            object val = src._v[s];
            // Stored nulls skip the map. A map result of null is stored as a present null, so
            // every source key stays present in the copy.
            _v[s] = val == PresentNull ? PresentNull : map(val) ?? PresentNull;
        }
        _version++;
        _valueVersion++;
    }

    // ── Enumeration: present values, in first-set order, yielded by their key spelling ──

    public KeyCollection Keys => new(this);

    public Enumerator GetEnumerator() => new(this);

    public struct Enumerator : IEnumerator<KeyValuePair<string, object>>
    {
        private readonly UEProps _p;
        private readonly int _ver;
        private int _i;
        private KeyValuePair<string, object> _cur;

        /// <summary>
        /// Captures _version at creation. Any later store, Remove, Clear, reset or copy makes the
        /// next MoveNext throw.
        /// </summary>
        internal Enumerator(UEProps p) { _p = p; _ver = p._version; _i = 0; _cur = default; }

        public bool MoveNext()
        {
            if (_ver != _p._version)
                throw new InvalidOperationException("Collection was modified; enumeration operation may not execute.");
            if (_i >= _p._n) { _cur = default; return false; }
            int s = _p._order[_i++];
            var v = _p._v[s];
            // The key is the layout's spelling for the slot's key id, and a stored null comes out
            // as null.
            _cur = new KeyValuePair<string, object>(_p._layout.KeyAt(s), ReferenceEquals(v, PresentNull) ? null : v);
            return true;
        }
        public KeyValuePair<string, object> Current => _cur;
        object IEnumerator.Current => _cur;
        /// <summary>
        /// Only rewinds the position. The captured version stays, so a modified collection still
        /// throws.
        /// </summary>
        public void Reset() => _i = 0;
        public void Dispose() { }
    }

    public readonly struct KeyCollection : IEnumerable<string>
    {
        private readonly UEProps _p;
        internal KeyCollection(UEProps p) => _p = p;
        public int Count => _p._n;
        public IEnumerator<string> GetEnumerator()
        {
            // Goes through the checked enumerator, so changing the props while walking the keys
            // throws as well.
            foreach (var kv in _p) yield return kv.Key;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
