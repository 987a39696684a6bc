/*
 * Represents a script object instance whose members live in a UEProps store, and builds that
 * object's starting state from the class default properties. LoadDefaults walks the class chain
 * base-most first. It preallocates declared static arrays and struct members under shadow-aware
 * keys, then applies each class's default literals followed by config and localized values.
 * Default literals are parsed by property type. Struct defaults are decoded from raw serialized
 * bytes, either by a known fixed shape or generically by walking the struct definition with
 * compact-index, string, name and object-reference readers. Static caches for shadow maps, struct
 * defaults, gestures and import paths are shared by every instance; only the shadow map is guarded
 * by a lock.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using ZALMERA.Core;
using ZALMERA.UEScript.Render;
using UELib;
using UELib.Core;
using UELib.Flags;
using UELib.Types;

namespace ZALMERA.UEScript
{
    /// <summary>
    /// Doubles as a plain struct value when IsStruct is set; such bags are built by CloneStruct,
    /// MakeRegion, ZeroStructValue and the struct decoders below.
    /// </summary>
    public class UEObject
    {
        /// <summary>
        /// Shared counter for every UEObject; it is only ever advanced through Interlocked, so
        /// concurrent constructions still get distinct ids.
        /// </summary>
        private static int _nextObjectId;
        /// <summary>
        /// Ids start at 1 because Increment returns the new value; the first object created gets 1.
        /// </summary>
        public readonly int ObjectId = Interlocked.Increment(ref _nextObjectId);

        private UClass? _class;
        public UClass? Class
        {
            get => _class;
            // Assigning a class also rebinds the property store to that class's layout, so a class
            // change reshapes how Props resolves keys. Code that must keep the current layout
            // writes _class directly instead.
            set
            {
                _class = value;
                // UEPropLayout.ForClass is handed the value as given, which may be null.
                Props.Rebind(UEPropLayout.ForClass(value));
            }
        }
        public string? OuterPath;
        /// <summary>
        /// Readonly reference, but the store's layout can still change through Rebind when Class is
        /// set.
        /// </summary>
        public readonly UEProps Props;

        /// <summary>The interpreter that owns this object.</summary>
        public UEInterpreter? Interp;
        /// <summary>The process-wide default interpreter.</summary>
        public static UEInterpreter? DefaultInterp;
        public string? CurrentStateName;
        public bool Destroyed;
        public float TimerRate;
        public float TimerCounter;
        /// <summary>Per-instance projector memo, keyed by a tick stamp.</summary>
        internal object? FrameProjMemo;
        /// <summary>
        /// Pairs with FrameProjMemo: the memo is only meaningful while this stamp matches the
        /// current tick stamp.
        /// </summary>
        internal int FrameProjStamp;
        public bool TimerLoop;
        internal bool StateChangedFlag;
        internal bool InEndState;
        /// <summary>
        /// Length of the array TouchList creates when no usable Touching value exists.
        /// </summary>
        public const int TouchingArraySize = 4;

        public UEFrame? StateFrame;
        public bool InSingularFunction;
        /// <summary>Per-instance bridge overrides, by method name.</summary>
        public Dictionary<string, Func<object?[], object?>>? BridgeMethods;

        /// <summary>Touching — allocated on first access.</summary>
        public UEObject?[] TouchList()
        {
            // Only an existing UEObject?[] is reused. Any other stored value, including null or a
            // list, is replaced by a fresh four-slot array, and that array is then stored back so
            // later calls return the same instance.
            if (Props.TryGetValue("Touching", out var t) && t is UEObject?[] arr) return arr;
            var a = new UEObject?[TouchingArraySize];
            Props["Touching"] = a;
            return a;
        }

        public bool IsStruct;

        /// <summary>
        /// Objects created without a layout use the loose layout, so any key can be stored.
        /// </summary>
        public UEObject() { Props = new UEProps(UEPropLayout.Loose); }
        /// <summary>
        /// Struct bags pass a struct layout here so their member keys follow the struct definition.
        /// </summary>
        public UEObject(UEPropLayout layout) { Props = new UEProps(layout); }

        // ---- struct values ----

        public UEObject CloneStruct()
        {
            // The clone shares this object's layout and interpreter. Setting _class rather than
            // Class keeps the copied layout instead of rebinding to the class layout.
            var c = new UEObject(Props.Layout) { Interp = Interp, IsStruct = true, _class = Class };
            // Each member value is passed through UEValue.CopyValue (CloneMember), so nested
            // values are copied according to that function rather than shared by reference.
            c.Props.CopyFrom(Props, CloneMember);
            return c;
        }

        public object? GetProp(string n)
        {
            // Each accessor runs UECoreOwner.Check with its own label before it touches the store.
            UECoreOwner.Check("UEObject.GetProp");
            return Props.Get(n);
        }

        public void SetProp(string n, object? v)
        {
            UECoreOwner.Check("UEObject.SetProp");
            Props[n] = v;
        }

        // Key-id overloads; resolution is identical to the string overloads (same store).
        public object? GetProp(int keyId) { UECoreOwner.Check("UEObject.GetProp"); return Props.Get(keyId); }
        /// <summary>
        /// An integer key id goes to the same UEProps store as its string name, so mixing the two
        /// overloads reads and writes the same slot.
        /// </summary>
        public void SetProp(int keyId, object? v) { UECoreOwner.Check("UEObject.SetProp"); Props.Set(keyId, v); }

        /// <summary>The declaring-class name of a property.</summary>
        public static string? PropDeclClassName(UObject? prop)
        {
            // If the property's Outer is a class, that class name is used. Otherwise the Outer's
            // own name is used, and null results when there is no property or no Outer.
            var name = (prop?.Outer as UClass)?.Name;
            return name != null ? (string)name : prop?.Outer?.Name?.ToString();
        }

        // ---- shadowing ----
        // A re-declared property name is a distinct property. The nearest declaration keeps the plain
        // name; a declaration by any other class in the chain is keyed by its declaring class.
        private static Dictionary<UClass, Dictionary<string, string>> _shadowByClass = new(UERefComparer<UClass>.Instance);
        /// <summary>
        /// Serializes builders of new shadow maps. Readers never take it.
        /// </summary>
        private static readonly object _shadowLock = new();

        /// <summary>
        /// Builds the shadow map for a class. Example: C extends B extends A, and both A and C
        /// declare Health. Walking from C, first["Health"] is "C"; on reaching A the stored class
        /// differs, so map["Health"] becomes "C", the nearest declarer. A class with no re-declared
        /// names maps to null.
        /// </summary>
        internal static Dictionary<string, string>? ShadowMap(UClass? cls)
        {
            if (cls == null) return null;
            // A class with no shadows is cached with a null value, and TryGetValue still reports a
            // hit, so such classes return null here without taking the lock again.
            if (Volatile.Read(ref _shadowByClass).TryGetValue(cls, out var hit)) return hit; // lock-free publish
            lock (_shadowLock)
            {
                // Checked again under the lock because another thread may have published this
                // class between the lock-free read and acquiring the lock.
                if (_shadowByClass.TryGetValue(cls, out var cached)) return cached;
                var first = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name = first decl class
                Dictionary<string, string>? map = null; // name = nearest class when re-declared (lazy: most classes have no shadows)
                // The chain is walked nearest class first, which is why the first recorded
                // declarer is the nearest one.
                for (var sup = cls; sup != null; sup = UEClassRegistry.Shared!.CanonicalSuper(sup))
                    foreach (var p in sup.EnumerateFields<UProperty>())
                    {
                        // Unnamed properties are skipped and never enter either dictionary.
                        var nm = p?.Name?.ToString(); if (nm == null) continue;
                        if (first.TryGetValue(nm, out var fc))
                        { if (!string.Equals(fc, sup.Name, StringComparison.OrdinalIgnoreCase)) (map ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))[nm] = fc; }
                        else first[nm] = sup.Name!;
                    }
                // The existing table is copied and never mutated, so readers holding the old
                // reference see a complete, unchanging dictionary.
                var next = new Dictionary<UClass, Dictionary<string, string>>(_shadowByClass, UERefComparer<UClass>.Instance);
                next[cls] = map; // copy-on-write under lock; readers swap the table lock-free.
                // Published with a volatile write, so a lock-free reader sees either the old table
                // or the fully built new one.
                Volatile.Write(ref _shadowByClass, next);
                return map;
            }
        }

        /// <summary>
        /// Example with Health shadowed by C: PropKey(C, "C", "Health") gives "Health", PropKey(C,
        /// "A", "Health") gives "A.Health", and a name not in the map always stays plain.
        /// </summary>
        public static string PropKey(UClass? objClass, string? declClass, string name)
            => ShadowKey(ShadowMap(objClass), declClass, name);

        // Shadow rule against a pre-computed map: the map is class-constant, so batch callers
        // compute ShadowMap once.
        internal static string ShadowKey(Dictionary<string, string>? m, string? declClass, string name)
            => m != null && name != null && m.TryGetValue(name, out var owner) && (declClass != null && !string.Equals(declClass, owner, StringComparison.OrdinalIgnoreCase))
                ? declClass + "." + name : name;

        /// <summary>Member by name using the declaring class.</summary>
        public object? GetDeclared(string? declClass, string name)
            => GetProp(ShadowKey(Props.Layout.Shadow, declClass, name));

        /// <summary>
        /// Uses the shadow map held by the store's layout instead of recomputing it from Class. A
        /// null declClass therefore always resolves to the plain name.
        /// </summary>
        public void SetDeclared(string? declClass, string name, object? v)
            => Props[ShadowKey(Props.Layout.Shadow, declClass, name)] = v;

        /// <summary>The class in cls' chain that declares a property named name (case-insensitive), or null.</summary>
        public static string? DeclaringClass(UClass? cls, string name)
        {
            // Returns the nearest class in the chain that declares the name. For a shadowed name
            // that is the subclass, not the base.
            for (var sup = cls; sup != null; sup = UEClassRegistry.Shared!.CanonicalSuper(sup))
                foreach (var prop in sup.EnumerateFields<UProperty>())
                    if (string.Equals(prop?.Name?.ToString(), name, StringComparison.OrdinalIgnoreCase)) return sup.Name;
            return null;
        }

        // ---- built-in structs ----

        private static readonly UEPropLayout RegionLayout = UEPropLayout.ForStructName("PointRegion");

        /// <summary>A built-in region (zone, leaf, zone number).</summary>
        public static UEObject MakeRegion(UEObject zone, int iLeaf, byte zoneNumber)
            => new UEObject(RegionLayout) { IsStruct = true, Props = { ["Zone"] = zone, ["iLeaf"] = iLeaf, ["ZoneNumber"] = zoneNumber } };

        /// <summary>Apply class defaults in chain order: super's defaults first, then this subclass's.</summary>
        public void LoadDefaults()
        {
            // Note every class whose defaults are applied.
            UEClassRegistry.Shared?.NoteClassLoaded(Class);

            // The chain runs from Class upward through the registry's canonical super links, so
            // the registry must be set whenever Class is non-null.
            var chain = new List<UClass>();
            for (var sup = Class; sup != null; sup = UEClassRegistry.Shared!.CanonicalSuper(sup)) chain.Add(sup);
            chain.Reverse(); // base-most first
            // Pre-allocate every declared property under its canonical key BEFORE the default passes —
            // shadowed names must funnel to one slot regardless of which class's default assigns first.
            foreach (var c in chain) PreallocDeclaredProps(c);

            // Read once, so every class in the chain uses the same config snapshot.
            var cfg = UEConfig.Global;

            // Within each class the order is: defaults, then config, then localized. Because the
            // chain is base-first, a subclass's default literal overwrites a config value a base
            // class loaded for the same key.
            foreach (var c in chain)
            {
                ApplyClassDefaults(c);
                // Config first, then localized fields.
                if (cfg != null) UEObjectConfig.LoadConfig(cfg, this, c, c, propagate: false, isInstance: false);
                UEObjectConfig.LoadLocalized(this, c, false, false);
            }

            // A class flagged as reloaded re-reads its config.
            var cls = Class;
            // For a reloaded class, config is read a second time for the most-derived class only,
            // with propagate enabled, after all per-class passes.
            if (cfg != null && cls != null && UEObjectConfig.WasReloaded(cls))
                UEObjectConfig.LoadConfig(cfg, this, cls, cls, propagate: true, isInstance: false);

            // ParticleFX fields are seeded at construction, gated by class membership.
            var registry = UEClassRegistry.Shared;
            // These four fields are set after every default and config pass, so they overwrite any
            // value those passes gave the same keys.
            if (registry != null && cls != null && registry.ClassIsA(cls, "ParticleFX"))
            {
                Props["Age"] = 0f;
                Props["ElapsedTime"] = 0f;
                Props["bUpdate"] = true;
                Props["LOD"] = 1f;
            }
        }

        /// <summary>
        /// Only static arrays and struct members are preallocated here; scalar members stay absent
        /// until a default or other write assigns them.
        /// </summary>
        private void PreallocDeclaredProps(UClass cls)
        {
            foreach (var prop in cls.EnumerateFields<UProperty>())
            {
                if (prop?.Name == null) continue;
                // Keys are computed against the object's own Class, not the class being scanned,
                // so a base class's shadowed member lands under its "Decl.Name" key.
                var key = PropKey(Class, cls.Name, prop.Name.ToString());
                if (prop.ArrayDim > 1) // declared static array = FIXED size
                {
                    // Alloc-or-preserve: an existing list keeps its values; only missing keys get fresh zeros.
                    if (!Props.TryGetValue(key, out var existing) || existing is not IList)
                        Props[key] = ZeroStaticArray(prop);
                    continue;
                }
                // A struct slot already present, for example from a base class's pass, is left
                // untouched.
                if (prop.Type == PropertyType.StructProperty && !Props.ContainsKey(key))
                    Props[key] = ZeroStructValue(prop);
            }
        }

        /// <summary>
        /// Vector, Rotator and Plane get their value types. Any other struct becomes a struct bag
        /// with its nested arrays and structs preallocated; its scalar members stay absent.
        /// </summary>
        private static object? ZeroStructValue(UProperty prop)
        {
            var structName = (prop as UStructProperty)?.Struct?.Name?.ToString();
            if (string.Equals(structName, "Vector", StringComparison.OrdinalIgnoreCase)) return UEVector.zero;
            if (string.Equals(structName, "Rotator", StringComparison.OrdinalIgnoreCase)) return new UERotator(0, 0, 0);
            if (string.Equals(structName, "Plane", StringComparison.OrdinalIgnoreCase)) return new UEPlane(UEVector.zero, 0f);
            var structDef = (prop as UStructProperty)?.Struct;
            // An absent declared struct member is its zero value.
            var bag = new UEObject(UEPropLayout.ForStruct(structDef)) { IsStruct = true };
            PreallocStructMembers(bag, structDef);
            return bag;
        }

        /// <summary>A zero-filled static array of the property's declared size.</summary>
        internal static List<object?> ZeroStaticArray(UProperty prop)
        {
            // Capacity and element count both equal ArrayDim, for example 3 slots for a
            // three-element declaration.
            var list = new List<object?>(prop.ArrayDim);
            bool isStruct = prop.Type == PropertyType.StructProperty;
            var scalar = isStruct ? null : ZeroValueForType(prop.Type);
            // Struct elements each get their own zero bag so slots never alias. Scalar slots all
            // receive the same zero value computed once, which may be null for types
            // ZeroValueForType does not list.
            for (int i = 0; i < prop.ArrayDim; i++) list.Add(isStruct ? ZeroStructValue(prop) : scalar);
            return list;
        }

        /// <summary>Pre-alloc every static-array and struct member (all chain depths) of a struct instance.</summary>
        private static void PreallocStructMembers(UEObject bag, UStruct? st)
        {
            // Walks from the struct to its supers; because keys already present are skipped, the
            // definition met first wins for a repeated member name.
            for (; st != null; st = st.Super)
                foreach (var f in st.EnumerateFields<UProperty>())
                {
                    if (f?.Name == null) continue;
                    var k = f.Name.ToString();
                    if (bag.Props.ContainsKey(k)) continue; // chain subclass override wins
                    if (f.ArrayDim > 1) bag.Props[k] = ZeroStaticArray(f);
                    else if (f.Type == PropertyType.StructProperty) bag.Props[k] = ZeroStructValue(f);
                }
        }

        /// <summary>Default value for simple types; unknown types get null.</summary>
        private static object? ZeroValueForType(PropertyType t) => t switch
        {
            PropertyType.BoolProperty => false,
            PropertyType.IntProperty => 0,
            PropertyType.ByteProperty => (byte)0,
            PropertyType.FloatProperty => 0f,
            PropertyType.StrProperty => "",
            PropertyType.NameProperty => new UEName("None"),
            _ => null
        };


        /// <summary>
        /// Each default entry is keyed by the class that declares the property, found from cls
        /// upward. A subclass default for an inherited property therefore targets the inherited
        /// property's slot.
        /// </summary>
        private void ApplyClassDefaults(UClass cls)
        {
            if (cls?.Properties == null) return;
            foreach (UDefaultProperty dp in cls.Properties)
            {
                if (dp == null || dp.Name == null) continue;
                // A default for a shadowed base property set in a subclass resolves DeclaringClass
                // to the nearest declarer, which is the plain name.
                var key = PropKey(Class, DeclaringClass(cls, dp.Name.ToString()!), dp.Name.ToString()!);
                object? parsed = ParseDefaultValue(cls, dp);
                // Struct defaults are cached per default entry by DecodeStructDefault. Cloning
                // here gives each object its own bag, so writing one object's struct member cannot
                // change another object or the cache.
                if (parsed is UEObject structVal && structVal.IsStruct) parsed = structVal.CloneStruct();

                // -- element bookkeeping --
                var i = dp.ArrayIndex < 0 ? 0 : dp.ArrayIndex;
                // When the slot already holds a list, such as a preallocated static array, the
                // list is padded with nulls up to the index and that element is replaced in place.
                // Index 0 also takes this path, so it sets element 0 rather than replacing the
                // list.
                if (Props.TryGetValue(key, out var cur) && cur is IList list)
                {
                    while (list.Count <= i) list.Add(null);
                    list[i] = parsed;
                    continue;
                }
                // A scalar already present and an index above zero turn the slot into a list.
                // Example: current 5 and index 2 give [5, null, parsed].
                if (cur != null && i > 0)
                {
                    var arr = new List<object?> { cur };
                    while (arr.Count <= i) arr.Add(null);
                    arr[i] = parsed;
                    Props[key] = arr;
                    continue;
                }
                // Nothing stored yet and a nonzero index: a list of nulls is built with the value
                // at that index. Example: index 2 gives [null, null, parsed].
                if (i > 0)
                {
                    var arr = new List<object?>();
                    while (arr.Count <= i) arr.Add(null);
                    arr[i] = parsed;
                    Props[key] = arr;
                    continue;
                }
                // Index 0 with no list present simply overwrites the slot.
                Props[key] = parsed;
            }
        }

        /// <summary>Resolves a text object path through the class registry; unresolved paths are returned as given.</summary>
        private static string VerifyTextImportPath(string path, string cls)
        {
            // The cache key joins class and path with an apostrophe; only successful lookups are
            // cached, so an unresolved path is asked of the registry again on every call.
            var key = cls + "'" + path;
            if (_textImportPaths.TryGetValue(key, out var cached)) return cached;
            string? found = null;
            // A path with no dot skips the registry and is returned unchanged.
            var segs = path.Split('.');
            if (segs.Length >= 2)
            {
                // Outer segments are packages; the last segment carries the requested class.
                var cands = new List<(string Name, string? ClassName, string? PackageName)>();
                // Example: "Pkg.Group.Tex" with class Texture gives candidates (Pkg, Package,
                // Core), (Group, Package, Core), (Tex, Texture, null).
                cands.Add((segs[0], "Package", "Core"));
                for (var j = 1; j < segs.Length - 1; j++) cands.Add((segs[j], "Package", "Core"));
                cands.Add((segs[^1], cls, null));
                found = UEClassRegistry.Shared?.VerifyImportPath(cands);
                if (found != null) _textImportPaths[key] = found;
            }
            return found ?? path;
        }

        /// <summary>
        /// Searches from cls upward. Within one class the last matching entry with index 0 or
        /// unindexed wins. The first class that has such an entry decides the result, even when
        /// parsing it gives null, for example "None"; supers are not consulted then.
        /// </summary>
        public static object? ClassDefaultResource(UClass? cls, string name)
        {
            for (var sup = cls; sup != null; sup = UEClassRegistry.Shared!.CanonicalSuper(sup))
            {
                if (sup.Properties == null) continue;
                UDefaultProperty? hit = null;
                foreach (UDefaultProperty dp in sup.Properties)
                    if (dp != null && dp.Name != null && dp.ArrayIndex <= 0 &&
                        string.Equals(dp.Name.ToString(), name, StringComparison.OrdinalIgnoreCase) && dp.Type == PropertyType.ObjectProperty)
                        hit = dp;
                if (hit != null)
                    return ParseResourceRef(hit.Value ?? "");
            }
            return null;
        }

        // A mesh object literal becomes a typed resource reference; anything else passes through unchanged.
        public static object? MeshLiteralRef(object? literal)
        {
            // Values that are not package objects pass through untouched, as do objects whose
            // class is not one of the four mesh classes.
            if (literal is not UELib.Core.UObject o) return literal;
            // Imported objects take their class from the import table entry; exports take it from
            // their loaded Class.
            var cls = o.ImportTable != null ? o.ImportTable.ClassName.ToString() : (string?)o.Class?.Name;
            if (cls == null) return literal;
            if (!cls.Equals("Mesh", StringComparison.OrdinalIgnoreCase) && !cls.Equals("LodMesh", StringComparison.OrdinalIgnoreCase) &&
                !cls.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase) && !cls.Equals("VertMesh", StringComparison.OrdinalIgnoreCase))
                return literal;
            // Fail loud rather than return the raw UObject: a mesh literal that doesn't resolve must surface.
            return ParseResourceRef(cls + "'" + ShippedLayout.FullPath(o) + "'")
                   ?? throw new InvalidOperationException($"execObjectConst: mesh literal {cls}'{o.GetPath()}' not parsed");
        }

        /// <summary>
        /// Accepts only Class'Path' text whose class is listed in _resourceClasses. Example:
        /// "Texture'Pkg.Tex'" splits at the first apostrophe into class "Texture" and path
        /// "Pkg.Tex", which is verified, and the name becomes "Tex".
        /// </summary>
        private static object? ParseResourceRef(string raw)
        {
            if (string.IsNullOrEmpty(raw) || raw == "None") return null;
            var q = raw.IndexOf('\'');
            // q of 0 means an empty class part and q of -1 means no apostrophe; both are rejected,
            // as is text not ending in an apostrophe.
            if (q <= 0 || raw[^1] != '\'') return null;
            var cls = raw[..q];
            if (!_resourceClasses.Contains(cls)) return null;
            var path = raw[(q + 1)..^1];
            path = VerifyTextImportPath(path, cls);
            var dot = path.LastIndexOf('.');
            var nm = dot >= 0 ? path[(dot + 1)..] : path;
            return new UEResourceRef(cls, nm, path);
        }

        /// <summary>A Gesture'...' reference decoded into a Gesture object with its Points (cached per path), or null for anything else.</summary>
        internal static UEObject? ResolveGestureRef(string raw)
        {
            // Same Class'Path' shape as resource references, but only the Gesture class is
            // accepted.
            if (string.IsNullOrEmpty(raw) || raw == "None") return null;
            var q = raw.IndexOf('\'');
            if (q <= 0 || raw[^1] != '\'') return null;
            if (!string.Equals(raw[..q], "Gesture", StringComparison.OrdinalIgnoreCase)) return null;
            var path = raw[(q + 1)..^1];
            // A cached gesture is returned as the same shared instance to every caller. A path
            // whose export is missing is not cached and is looked up again next time.
            if (_gestureCache.TryGetValue(path, out var hit)) return hit;
            var export = UEClassRegistry.Shared!.FindExport(path);
            if (export == null) return null;
            // Deserialization is started before the raw Points bytes are read from the export.
            export.BeginDeserializing();
            // Setting Class through the property rebinds the new object's store to the Gesture
            // class layout.
            var g = new UEObject { Class = UEClassRegistry.Shared!.Find("Gesture"), Interp = DefaultInterp };
            g.Props["Points"] = DecodeVectorArray(export.GetRawPropertyValueBytes("Points"));
            _gestureCache[path] = g;
            return g;
        }

        /// <summary>
        /// Layout: a compact-index count followed by that many 12-byte float triples.
        /// </summary>
        private static List<object?> DecodeVectorArray(byte[]? b)
        {
            var pts = new List<object?>();
            if (b == null || b.Length == 0) return pts;
            int pos = 0;
            int n = ReadAtomicCompactIndexSigned(b, ref pos);
            // A negative count or one above 100000 yields an empty list.
            if (n < 0 || n > 100000) return pts;
            // Stops early if fewer than 12 bytes remain, so truncated data gives fewer points
            // rather than an error.
            for (int i = 0; i < n && pos + 12 <= b.Length; i++)
            {
                float x = BitConverter.ToSingle(b, pos), y = BitConverter.ToSingle(b, pos + 4), z = BitConverter.ToSingle(b, pos + 8);
                pos += 12;
                pts.Add(new UEVector(x, y, z));
            }
            return pts;
        }

        /// <summary>
        /// Same search as ClassDefaultResource but for struct-typed entries. Decoding uses the
        /// class where the entry was found, and the result is whatever the struct decoder produces,
        /// not necessarily a vector.
        /// </summary>
        public static object? ClassDefaultVector(UClass cls, string name)
        {
            for (var sup = cls; sup != null; sup = UEClassRegistry.Shared!.CanonicalSuper(sup))
            {
                if (sup.Properties == null) continue;
                UDefaultProperty? hit = null;
                foreach (UDefaultProperty dp in sup.Properties)
                    if (dp != null && dp.Name != null && dp.ArrayIndex <= 0 &&
                        string.Equals(dp.Name.ToString(), name, StringComparison.OrdinalIgnoreCase) && dp.Type == PropertyType.StructProperty)
                        hit = dp;
                if (hit != null)
                    return ParseDefaultValue(sup, hit);
            }
            return null;
        }

        /// <summary>
        /// Limited to the six scalar types listed; entries of other types with the same name are
        /// ignored during the search.
        /// </summary>
        public static object? ClassDefaultScalar(UClass cls, string name)
        {
            for (var sup = cls; sup != null; sup = UEClassRegistry.Shared!.CanonicalSuper(sup))
            {
                if (sup.Properties == null) continue;
                UDefaultProperty? hit = null;
                foreach (UDefaultProperty dp in sup.Properties)
                    if (dp != null && dp.Name != null && dp.ArrayIndex <= 0 &&
                        string.Equals(dp.Name.ToString(), name, StringComparison.OrdinalIgnoreCase) &&
                        dp.Type is PropertyType.FloatProperty or PropertyType.IntProperty
                              or PropertyType.ByteProperty or PropertyType.BoolProperty
                              or PropertyType.NameProperty or PropertyType.StrProperty)
                        hit = dp;
                if (hit != null) return ParseDefaultValue(sup, hit);
            }
            return null;
        }

        /// <summary>
        /// Turns one default entry into a runtime value by its property type. Types not listed
        /// return the raw text.
        /// </summary>
        private static object? ParseDefaultValue(UClass cls, UDefaultProperty dp)
        {
            var s = dp.Value ?? "";
            switch (dp.Type)
            {
                // Unparseable literals fall back to their type's zero value.
                case PropertyType.BoolProperty:
                    // A parsed BoolValue takes precedence; only when it is null does the text
                    // decide, and only "true" in any case counts as true.
                    return dp.BoolValue ?? s.Equals("true", StringComparison.OrdinalIgnoreCase);
                case PropertyType.IntProperty:
                    // Integer and byte parsing use the default TryParse overloads, while floats
                    // below are parsed with the invariant culture.
                    return int.TryParse(s, out var i) ? i : 0;
                case PropertyType.ByteProperty:
                    return byte.TryParse(s, out var b) ? b : (byte)0;
                case PropertyType.FloatProperty:
                    return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;
                case PropertyType.StrProperty:
                    return Unquote(s, '"'); // STR double-quoted
                case PropertyType.NameProperty:
                    return new UEName(UnquoteAny(s)); // NAME single OR double quoted
                case PropertyType.ObjectProperty:
                case PropertyType.ClassProperty:
                    // Gesture, class and resource references, in that order.
                    if (ResolveGestureRef(s) is { } gesture) return gesture;
                    if (ResolveClassRef(s) is { } clsRef) return clsRef;
                    return ParseResourceRef(s);
                case PropertyType.StructProperty:
                    return DecodeStructDefault(cls, dp, s);
                default:
                    return s;
            }
        }

        // dp.Value for a StructProperty is the exporter's "(...)" placeholder, NOT a value.
        private static readonly Dictionary<UDefaultProperty, object?> _structDefaultCache = new();
        /// <summary>
        /// Holds keys already reported, so LogStructDecodeOnce warns once per key.
        /// </summary>
        private static readonly HashSet<string> _loggedStructDecode = new(UEPropNameComparer.Instance);

        /// <summary>
        /// Decodes a struct default from its serialized bytes rather than from its text. Results
        /// are cached per default entry, including fallbacks, so each entry is decoded and logged
        /// at most once.
        /// </summary>
        private static object? DecodeStructDefault(UClass cls, UDefaultProperty dp, string raw)
        {
            if (_structDefaultCache.TryGetValue(dp, out var hit)) return hit;
            // Starts as the raw text, so a struct that no case decodes is returned, and cached, as
            // that text.
            object? val = raw;
            string? sn = null;
            try
            {
                // The struct name is read inside try; on failure sn stays null and the switch
                // falls to the generic default case.
                sn = dp.StructName?.ToString();
            }
            catch { /* unreadable struct name; fall back */ }
            byte[]? b = null;
            try
            {
                // A class can hold several byte blobs for one property name, one per array index;
                // only the blob whose index equals this entry's ArrayIndex is used.
                foreach (var kv in cls.GetRawPropertyValueBytesAll(dp.Name!.ToString()!))
                    if (kv.Key == dp.ArrayIndex) { b = kv.Value; break; } // select THIS occurrence's element
            }
            catch (Exception e) { LogStructDecodeOnce($"{cls.Name}.{dp.Name}", "raw-bytes read failed: " + e.Message); }

            // Each known struct has a guarded case requiring enough bytes, followed by an
            // unguarded fallback for shorter or missing data.
            switch (sn?.ToLowerInvariant())
            {
                case "floatparams" when b is { Length: >= 8 }:
                    // FloatParams is two floats: Base at offset 0, Rand at offset 4.
                    val = MakeFloatParamsBag(BitConverter.ToSingle(b, 0), BitConverter.ToSingle(b, 4));
                    break;
                case "floatparams":
                    LogStructDecodeOnce($"{cls.Name}.{dp.Name}", $"FloatParams bytes={(b != null ? b.Length : -1)}");
                    val = MakeFloatParamsBag(0f, 0f); // no literal = declared zeros
                    break;
                case "colorparams" when b is { Length: >= 8 }:
                    // Eight bytes give two colors: Base from bytes 0-3 and Rand from bytes 4-7.
                    val = MakeColorParamsBag(b);
                    break;
                case "colorparams":
                    LogStructDecodeOnce($"{cls.Name}.{dp.Name}", $"ColorParams bytes={(b != null ? b.Length : -1)}");
                    val = MakeColorParamsBag(null); // no literal = declared zeros
                    break;
                case "color" when b is { Length: >= 4 }:
                    // Color bytes are taken in order as R, G, B, A.
                    val = MakeColorBag(b[0], b[1], b[2], b[3]);
                    break;
                case "vector" when b is { Length: >= 12 }:
                    val = new UEVector(BitConverter.ToSingle(b, 0), BitConverter.ToSingle(b, 4), BitConverter.ToSingle(b, 8));
                    break;
                case "rotator" when b is { Length: >= 12 }:
                    // Rotator is three 32-bit integers at offsets 0, 4 and 8.
                    val = new UERotator(BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8));
                    break;
                // Too few bytes for color, vector or rotator leaves the raw text as the value,
                // with no log.
                case "color":
                case "vector":
                case "rotator":
                    break;
                case "plane" when b is { Length: >= 16 }:
                    // At least 16 bytes are handed to the actor graph loader's own struct decoder.
                    val = UEActorGraphLoader.DecodeStruct("Plane", b, null, null, null); // the load-graph's own read of X/Y/Z/W
                    break;
                case "plane":
                    LogStructDecodeOnce($"{cls.Name}.{dp.Name}", $"Plane bytes={(b != null ? b.Length : -1)}");
                    break;
                case "scale" when b is { Length: >= 17 }:
                    // Scale layout: a 12-byte vector, a float SheerRate at offset 12 and a byte
                    // SheerAxis at offset 16, 17 bytes in all.
                    val = new UEObject(UEPropLayout.ForStructName("Scale")) { IsStruct = true,
                        Props = { ["Scale"] = new UEVector(BitConverter.ToSingle(b, 0), BitConverter.ToSingle(b, 4), BitConverter.ToSingle(b, 8)), ["SheerRate"] = BitConverter.ToSingle(b, 12), ["SheerAxis"] = b[16] } };
                    break;
                case "scale":
                    LogStructDecodeOnce($"{cls.Name}.{dp.Name}", $"Scale bytes={(b != null ? b.Length : -1)}");
                    break;
                default:
                    // Fallback: decode from the struct's own definition; a byte-count mismatch is logged.
                    var structType = DecodeStructByDefinition(cls, dp, sn, b);
                    // The generic decoder returns null on any mismatch. A warning follows only
                    // when the struct name is known and the text is empty or "()".
                    if (structType != null) val = structType;
                    else if (!string.IsNullOrEmpty(sn) && (raw == "()" || raw == ""))
                        LogStructDecodeOnce(sn!, $"undecoded struct type (size={dp.Size}) — first hit {cls.Name}.{dp.Name}");
                    break;
            }
            // Stored even when val is raw text or null, so failing decodes are not retried.
            _structDefaultCache[dp] = val;
            return val;
        }

        /// <summary>Struct members in serialization order: own members, then each super's
        /// (supers resolved through ShippedLayout).</summary>
        internal static IEnumerable<UProperty> SerializeBinFields(UStruct def)
        {
            // Own fields come first, then the super's; supers are resolved through ShippedLayout.
            // Enumeration is lazy, so a resolve error is thrown only when iteration reaches that
            // super, after the own fields have already been yielded.
            for (var s = def; s != null;)
            {
                foreach (var f in s.EnumerateFields<UProperty>()) yield return f;
                var up = s.Super;
                if (up == null) break;
                var (rs, rerr) = ShippedLayout.ResolveStruct(up);
                if (rerr != null) throw new NotSupportedException($"struct {def.Name}: super {up.Name} {rerr}");
                s = rs!;
            }
        }

        /// <summary>Decode a struct instance blob by the struct's definition. Structs holding object or
        /// struct members are rejected; the blob must be consumed exactly.</summary>
        internal static UEObject? DecodeInstanceStruct(UClass cls, string structName, byte[] b)
        {
            // Returns null for missing input. The definition is the first struct type with that
            // name found among struct properties, searching the nearest class first.
            if (b == null || cls == null || string.IsNullOrEmpty(structName)) return null;
            UStruct? def = null;
            for (var c2 = cls; c2 != null && def == null; c2 = UEClassRegistry.Shared!.CanonicalSuper(c2))
                foreach (var sp in c2.EnumerateFields<UStructProperty>())
                    if (string.Equals(sp.Struct?.Name.ToString(), structName, StringComparison.OrdinalIgnoreCase)) { def = sp.Struct; break; }
            if (def == null) return null;
            // Any object or struct member, inherited ones included, causes rejection.
            foreach (UProperty f in SerializeBinFields(def))
                if (f is UObjectProperty || f is UStructProperty) return null;
            int bp = 0;
            var blob = ReadAtomicStruct(def, cls, b, ref bp);
            // A blob with bytes left over after decoding is rejected even if every member read
            // succeeded.
            return blob != null && bp == b.Length ? blob : null;
        }

        /// <summary>Decode a struct default from its own definition, found up the class chain by property
        /// name or struct name. A mismatch is logged and yields null.</summary>
        private static object? DecodeStructByDefinition(UClass cls, UDefaultProperty dp, string? structName, byte[]? b)
        {
            // Finds the definition by matching either the property name or the struct name,
            // checking the nearest class first and stopping at the first class with a match.
            if (b == null || cls == null) return null;
            UStruct? def = null;
            for (var c = cls; c != null && def == null; c = UEClassRegistry.Shared!.CanonicalSuper(c))
                foreach (var sp in c.EnumerateFields<UStructProperty>())
                    if (string.Equals(sp.Name?.ToString(), dp.Name!.ToString(), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(sp.Struct?.Name?.ToString(), structName, StringComparison.OrdinalIgnoreCase)) { def = sp.Struct; break; }
            if (def == null) return null;
            int pos = 0;
            var bag = ReadAtomicStruct(def, cls, b, ref pos);
            // Both a member that fails to read and leftover bytes produce the logged mismatch and
            // a null result.
            if (bag == null || pos != b.Length)
            { LogStructDecodeOnce(structName ?? dp.Name!.ToString()!, $"generic decode mismatch (read {pos}/{b.Length} bytes) — first hit {cls.Name}.{dp.Name}"); return null; }
            return bag;
        }

        /// <summary>Read a struct member by member in serialization order; null when a member does not decode.</summary>
        private static UEObject? ReadAtomicStruct(UStruct def, UClass pkgCls, byte[] b, ref int pos)
        {
            // Example: a struct holding an int and a float[2] consumes 4 + 2×4 = 12 bytes.
            var bag = new UEObject(UEPropLayout.ForStruct(def)) { IsStruct = true };
            foreach (var f in SerializeBinFields(def))
            {
                // Native and EditConst members are treated as absent from the byte stream and get
                // no entry in the bag.
                if (f.PropertyFlags.HasFlag(PropertyFlag.Native) || f.PropertyFlags.HasFlag(PropertyFlag.EditConst)) continue;
                // An ArrayDim of 0 or 1 reads one plain value; larger values read that many
                // consecutive elements into a list.
                var dim = Math.Max(1, f.ArrayDim);
                if (dim == 1)
                {
                    // One failed member aborts the whole struct with null. pos is then left
                    // wherever reading stopped, so callers must discard it.
                    if (!ReadAtomicField(f, pkgCls, b, ref pos, out var v)) return null;
                    bag.Props[f.Name.ToString()] = v;
                }
                else
                {
                    var list = new List<object?>(dim);
                    for (int i = 0; i < dim; i++)
                    {
                        if (!ReadAtomicField(f, pkgCls, b, ref pos, out var v)) return null;
                        list.Add(v);
                    }
                    bag.Props[f.Name.ToString()] = list;
                }
            }
            return bag;
        }

        /// <summary>A serialized string: compact-index length; &gt;0 ANSI with terminator, &lt;0 UTF-16LE with terminator, 0 empty. The value ends at the first NUL.</summary>
        internal static bool ReadAtomicFString(byte[] b, ref int pos, out string s)
        {
            // Example: bytes 03 61 62 00 give length 3, two characters "ab", and pos advances by
            // 3. Length -3 means 6 bytes of UTF-16LE, of which 4 are decoded.
            s = "";
            // At the end of the buffer this returns false rather than reading a zero length.
            if (pos >= b.Length) return false;
            var len = ReadAtomicCompactIndexSigned(b, ref pos);
            if (len == 0) return true;
            if (len > 0)
            {
                if (pos + len > b.Length) return false;
                var ch = new char[len - 1];
                // ANSI bytes are widened one-to-one into chars, so each byte value becomes the
                // code point of the same number.
                for (int i = 0; i < len - 1; i++) ch[i] = (char)b[pos + i];
                s = new string(ch);
                pos += len;
            }
            else
            {
                len = -len;
                if (pos + len * 2 > b.Length) return false;
                s = Encoding.Unicode.GetString(b, pos, (len - 1) * 2);
                pos += len * 2;
            }
            // Characters after an embedded NUL are dropped, but pos has already moved past the
            // full stored length.
            var nul = s.IndexOf('\0');
            if (nul >= 0) s = s.Substring(0, nul);
            return true;
        }

        private static bool ReadAtomicField(UProperty f, UClass pkgCls, byte[] b, ref int pos, out object? v)
        {
            v = null;
            // Floats and ints take 4 bytes and bytes take 1; each check fails without advancing
            // pos when data is short.
            if (f is UFloatProperty)
            {
                if (pos + 4 > b.Length) return false;
                v = BitConverter.ToSingle(b, pos); pos += 4; return true;
            }
            if (f is UIntProperty)
            {
                if (pos + 4 > b.Length) return false;
                v = BitConverter.ToInt32(b, pos); pos += 4; return true;
            }
            if (f is UByteProperty)
            { if (pos + 1 > b.Length) return false; v = b[pos]; pos++; return true; }
            if (f is UStrProperty)
            { if (!ReadAtomicFString(b, ref pos, out var s)) return false; v = s; return true; }
            // A bool is one byte; any nonzero value is true.
            if (f is UBoolProperty)
            { if (pos + 1 > b.Length) return false; v = b[pos] != 0; pos++; return true; }
            if (f is UNameProperty)
            {
                var ni = ReadAtomicCompactIndex(b, ref pos);
                // A negative name index is a failure. An index beyond the name table still
                // succeeds, but with a null value.
                if (ni < 0) return false;
                // Name index into the package's name table; out of range yields null.
                var np = pkgCls.Package?.Names;
                v = np != null && ni < np.Count ? new UEName(np[ni].Name) : null; return true;
            }

            // Color, Vector and Rotator are read as flat fixed-size blocks; any other struct
            // recurses through ReadAtomicStruct with the same package class.
            if (f is UStructProperty sp)
            {
                var sn = sp.Struct?.Name?.ToString()?.ToLowerInvariant();
                // Color/Vector/Rotator decode as flat reads.
                if (sn == "color")
                {
                    if (pos + 4 > b.Length) return false;
                    v = MakeColorBag(b[pos], b[pos + 1], b[pos + 2], b[pos + 3]); pos += 4; return true;
                }
                if (sn == "vector")
                {
                    if (pos + 12 > b.Length) return false;
                    v = new UEVector(BitConverter.ToSingle(b, pos), BitConverter.ToSingle(b, pos + 4), BitConverter.ToSingle(b, pos + 8)); pos += 12; return true;
                }
                if (sn == "rotator")
                {
                    if (pos + 12 > b.Length) return false;
                    v = new UERotator(BitConverter.ToInt32(b, pos), BitConverter.ToInt32(b, pos + 4), BitConverter.ToInt32(b, pos + 8)); pos += 12; return true;
                }
                if (sp.Struct == null) return false;
                var r = ReadAtomicStruct(sp.Struct, pkgCls, b, ref pos);
                v = r; return r != null;
            }

            if (f is UObjectProperty)
            {
                var ix = ReadAtomicCompactIndexSigned(b, ref pos);
                // Object references always succeed, even when they resolve to null.
                v = ResolveAtomicObjRef(pkgCls, ix); return true;
            }
            // Any property kind not handled above fails, which aborts the enclosing struct.
            return false;
        }

        /// <summary>A signed compact index; reading past the end yields 0.</summary>
        private static int ReadAtomicCompactIndexSigned(byte[] b, ref int pos)
        {
            // The first byte holds the sign in bit 0x80, a continuation flag in 0x40 and 6 value
            // bits; up to four more bytes add 7 bits each while their 0x80 bit is set. Example: 45
            // 02 gives 5 | (2 << 6) = 133. Past the end this yields 0 without moving pos.
            if (pos >= b.Length) return 0;
            byte a0 = b[pos++];
            bool neg = (a0 & 0x80) != 0;
            int val = a0 & 0x3F;
            if ((a0 & 0x40) != 0)
            {
                int shift = 6;
                for (int i = 0; i < 4 && pos < b.Length; i++)
                {
                    int bi = b[pos++];
                    val |= (bi & 0x7F) << shift;
                    shift += 7;
                    if ((bi & 0x80) == 0) break;
                }
            }
            return neg ? -val : val;
        }
        /// <summary>
        /// Uses the same signed reader, so it can return negatives; the name reader treats those as
        /// failure.
        /// </summary>
        private static int ReadAtomicCompactIndex(byte[] b, ref int pos) => ReadAtomicCompactIndexSigned(b, ref pos); // same encoding

        /// <summary>Resolve an object index against a package's tables: 0 null, positive an export,
        /// negative an import resolved down its Outer chain to a dot-path. Classes resolve to the registry class.</summary>
        private static object? ResolveAtomicObjRef(UClass? cls, int objIdx)
        {
            // Index 0 is null. A positive n selects Exports[n-1], a negative n selects
            // Imports[-n-1], and out-of-range indexes leave the name unset, so the result is null.
            if (objIdx == 0) return null;
            var p = cls?.Package;
            if (p == null) return null;
            string? nm = null, imClass = null, full = null;
            if (objIdx > 0 && objIdx - 1 < p.Exports.Count)
            {
                var e = p.Exports[objIdx - 1];
                nm = e.ObjectName.ToString(); imClass = e.ClassName;
                // Export paths are prefixed with the package name of the class whose package is
                // being read.
                full = p.PackageName + "." + e.GetPath(); // full outer chain
            }
            else if (objIdx < 0 && -objIdx - 1 < p.Imports.Count)
            {
                var im = p.Imports[-objIdx - 1];
                nm = im.ObjectName.ToString(); imClass = im.ClassName;
                var walk = new List<(string Name, string? ClassName, string? PackageName)>();
                // Collects the import and each Outer, then reverses them so the outermost package
                // comes first. Without a registry answer the names are joined with dots.
                for (UELib.UObjectTableItem? x = im; x != null; x = x.Outer)
                    walk.Add((x.ObjectName.ToString(), (x as UELib.UImportTableItem)?.ClassName?.ToString(), (x as UELib.UImportTableItem)?.PackageName?.ToString()));
                walk.Reverse();
                full = UEClassRegistry.Shared?.ResolveImportPath(walk) ?? string.Join(".", walk.ConvertAll(c => c.Name));
                if (full == null) return null; // unresolvable chain: skip this ref
            }
            if (string.IsNullOrEmpty(nm)) return null;
            // Entries whose class is empty or "Class" are first looked up as registry classes by
            // name. Failing that, they fall through to a resource reference like any other object.
            if (string.IsNullOrEmpty(imClass) || string.Equals(imClass, "Class", StringComparison.OrdinalIgnoreCase))
            { var cls2 = UEClassRegistry.Shared?.Find(nm); if (cls2 != null) return cls2; }
            return new UEResourceRef(imClass ?? "Object", nm, full);
        }

        private static void LogStructDecodeOnce(string key, string msg)
        {
            // HashSet.Add returns false for a key already present, which suppresses repeat
            // warnings.
            if (!_loggedStructDecode.Add(key)) return; // print first miss per key, not per instance
            UETrace.Warn("[VM] struct default '" + key + "': " + msg);
        }

        /// <summary>
        /// Builds a FloatParams struct bag with Base and Rand set.
        /// </summary>
        private static UEObject MakeFloatParamsBag(float baseValue, float rand)
            => new UEObject(UEPropLayout.ForStructName("FloatParams")) { IsStruct = true, Props = { ["Base"] = baseValue, ["Rand"] = rand } };

        /// <summary>
        /// Channels are stored as ints, not bytes, so script code reading R/G/B/A sees integer
        /// values.
        /// </summary>
        internal static UEObject MakeColorBag(byte r, byte g, byte bl, byte a)
            => new UEObject(UEPropLayout.ForStructName("Color")) { IsStruct = true, Props = { ["R"] = (int)r, ["G"] = (int)g, ["B"] = (int)bl, ["A"] = (int)a } };

        /// <summary>
        /// With bytes, at least 8 must be present; a null array gives two all-zero colors.
        /// </summary>
        private static UEObject MakeColorParamsBag(byte[]? b)
            => new UEObject(UEPropLayout.ForStructName("ColorParams"))
            {
                IsStruct = true,
                Props = { ["Base"] = b != null ? MakeColorBag(b[0], b[1], b[2], b[3]) : MakeColorBag(0, 0, 0, 0),
                          ["Rand"] = b != null ? MakeColorBag(b[4], b[5], b[6], b[7]) : MakeColorBag(0, 0, 0, 0) }
            };

        /// <summary>
        /// Member copier handed to Props.CopyFrom by CloneStruct.
        /// </summary>
        private static readonly Func<object?, object?> CloneMember = UEValue.CopyValue;

        /// <summary>
        /// Strips one leading and one trailing quote independently. Backslash escapes then map \n
        /// and \r to control characters, and any other escaped character, such as \" or \\, to
        /// itself; a lone trailing backslash is kept.
        /// </summary>
        private static string Unquote(string s, char q = '"')
        {
            if (string.IsNullOrEmpty(s)) return s;
            int a = 0; int z = s.Length;
            if (s[a] == q) a++;
            if (z > a && s[z - 1] == q) z--;
            var inner = s.Substring(a, z - a);
            // Text with no backslash skips the rebuild and returns the trimmed substring directly.
            if (inner.IndexOf('\\') < 0) return inner;
            var sb = new StringBuilder(inner.Length);
            for (int i = 0; i < inner.Length; i++)
            {
                char c = inner[i];
                if (c == '\\' && i + 1 < inner.Length)
                {
                    char n = inner[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // Names are written unquoted but may carry matching single or double quotes; strip either.
        private static string UnquoteAny(string s)
        {
            // Quotes are stripped only when both ends carry the same quote character, so a
            // mismatched or single quote leaves the text as is.
            if (string.IsNullOrEmpty(s) || s.Length < 2) return s;
            char c = s[0];
            return (c == '"' || c == '\'') && s[^1] == c ? s.Substring(1, s.Length - 2) : s;
        }

        // ---- class references ----
        // Classes referenced by a class's object/class defaults.
        internal static IEnumerable<UClass> DefaultClassRefs(UClass? cls)
        {
            // Yields one class per default entry that resolves, so a class referenced by several
            // entries is yielded several times.
            if (cls?.Properties == null) yield break;
            foreach (UDefaultProperty dp in cls.Properties)
            {
                // Only object and class typed defaults are examined; other entries are skipped.
                if (dp?.Type is not (PropertyType.ObjectProperty or PropertyType.ClassProperty)) continue;
                if (ResolveClassRef(dp.Value) is UClass c) yield return c;
            }
        }

        // "Class'Package.ClassName'" -> the registry class (null if unresolvable
        // = drop the entry, never guess).
        private static object? ResolveClassRef(string raw)
        {
            // Fewer than 8 characters cannot hold "Class'" plus a one-character path and closing
            // apostrophe.
            if (string.IsNullOrEmpty(raw) || raw.Length < 8) return null;
            if (!raw.StartsWith("Class'", StringComparison.OrdinalIgnoreCase) || raw[^1] != '\'') return null;
            // Example: "Class'Pkg.Sub.Thing'" gives path "Pkg.Sub.Thing", name "Thing" from the
            // last segment and package "Pkg" from the first; middle segments are not used.
            var path = raw.Substring(6, raw.Length - 7);
            var dot = path.LastIndexOf('.');
            var name = dot >= 0 ? path.Substring(dot + 1) : path;
            var d = path.IndexOf('.');
            // A path without a dot, or one starting with a dot, searches with a null package.
            return UEClassRegistry.Shared!.Find(d > 0 ? path.Substring(0, d) : null, name);
        }

        /// <summary>
        /// Maps class-and-path keys to registry-verified paths; entries are only ever added.
        /// </summary>
        private static readonly Dictionary<string, string> _textImportPaths = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One shared Gesture object per reference path; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, UEObject> _gestureCache = new(UEPropNameComparer.Instance);

        // Only these classes are treated as resource references.
        private static readonly HashSet<string> _resourceClasses = new(UEPropNameComparer.Instance)
        {
            "Texture", "Font", "Sound", "Music", "Palette", "FireTexture", "WaterTexture",
            "WetTexture", "IceTexture", "WaveTexture", "ScriptedTexture", "Mesh", "LodMesh", "SkeletalMesh", "VertMesh",
        };
    }
}
