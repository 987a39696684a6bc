using System;
using System.Collections.Generic;
using System.Globalization;
using ZALMERA.Core;
using UELib;
using UELib.Core;
using UELib.Flags;
using UELib.Types;

namespace ZALMERA.UEScript;

/// <summary>
/// The UnrealScript virtual machine: runs the UE1 bytecode of functions and states on
/// <see cref="UEObject"/>s, dispatches native calls into <see cref="Natives"/>, and keeps the
/// per-world bookkeeping the runtime shares with it (bound LevelInfo, spawn logs, name counters,
/// class-default objects). This file holds the static surface and the instance state; the
/// evaluator, the calls and the state machine live in the other UEInterpreter.*.cs files.
/// </summary>
public partial class UEInterpreter
{
    // ---- constants the runtime compares against ----

    /// <summary>ENetRole ROLE_Authority.</summary>
    public const int ROLE_Authority = 4;
    /// <summary>EPhysics PHYS_None.</summary>
    public const int PhysNone = 0;
    /// <summary>EPhysics PHYS_Rotating.</summary>
    public const int PhysRotating = 5;
    /// <summary>Length of Actor.Touching.</summary>
    public const int MaxTouching = UEObject.TouchingArraySize;

    /// <summary>UE1 EGotoState: the outcome of a state change.</summary>
    public enum GotoStateResult
    {
        /// <summary>The state does not exist in the object's class.</summary>
        NotFound,
        Success,
        /// <summary>EndState or BeginState moved the object to another state meanwhile.</summary>
        Preempted,
    }

    /// <summary>
    /// Classification of a token, parallel to a token list (<see cref="UEFrame.TokenKinds"/>), so the
    /// evaluator switches on a small enum instead of testing token classes.
    /// </summary>
    internal enum TokenKind : byte
    {
        Unknown,
        LocalVariable, InstanceVariable, DefaultVariable, NativeParameter, BoolVariable,
        Return, Switch, Jump, JumpIfNot, Stop, Assert, Case, Nothing, LabelTable, GotoLabel, EatString,
        Let, LetBool, DynArrayElement, New, ClassContext, MetaCast, EndFunctionParms, Self, Skip,
        Context, ArrayElement, VirtualFunction, FinalFunction, GlobalFunction, NativeFunction,
        IntConst, FloatConst, StringConst, ObjectConst, NameConst, RotationConst, VectorConst,
        ByteConst, IntZero, IntOne, True, False, NoObject, IntConstByte, DynamicCast,
        Iterator, IteratorPop, IteratorNext, StructCmpEq, StructCmpNe, UniStringConst,
        StructMember, Conversion,
    }

    // ---- value coercions (as UEValue has them) ----

    public static UEVector AsVector3(object v) => UEValue.AsVector3(v);
    public static float AsFloat(object v) => UEValue.AsFloat(v);
    public static bool ToBool(object v) => UEValue.ToBool(v);
    public static int ToInt(object v) => UEValue.ToInt(v);
    public static UERotator AsRotator(object v) => UEValue.AsRotator(v);
    public static byte AsByte(object v) => UEValue.AsByte(v);

    // ---- class helpers (as UEClassRegistry has them) ----

    /// <summary>Name-based IsA along the canonical super chain; a null class or an empty name gives false.</summary>
    public static bool ClassIsA(UClass cls, string name)
        => cls != null && !string.IsNullOrEmpty(name) && UEClassRegistry.Shared != null && UEClassRegistry.Shared.ClassIsA(cls, name);

    /// <summary>The super class, with an import stub swapped for the real class.</summary>
    public static UClass CanonicalSuper(UClass c)
        => c == null ? null : UEClassRegistry.Shared != null ? UEClassRegistry.Shared.CanonicalSuper(c) : c.Super as UClass;

    /// <summary>The loaded class an import stub stands for, or the class itself.</summary>
    internal static UClass Canonical(UClass c)
    {
        if (c == null || !UEClassRegistry.IsImportStub(c) || UEClassRegistry.Shared == null) return c;
        return UEClassRegistry.Shared.FindForStub(c) ?? c;
    }

    // ---- hooks ----

    /// <summary>
    /// Called on every script function call, script-to-script ones included, with (object, function,
    /// arguments). Internal, so that UEFrontendSlots sees it as a slot.
    /// </summary>
    internal static Action<UEObject, UFunction, object[]> CallProbe;

    // ---- runaway and recursion limits (UE1 GInitRunaway) ----

    /// <summary>Backward jumps allowed between two InitRunaway calls.</summary>
    private const int MaxRunaway = 1000000;
    /// <summary>Script call depth allowed.</summary>
    private const int MaxRecursion = 250;
    [ThreadStatic] private static int _runaway;
    [ThreadStatic] private static int _recurse;

    /// <summary>Resets the runaway-loop and recursion counters; once per level-clock tick.</summary>
    public static void InitRunaway()
    {
        _runaway = 0;
        _recurse = 0;
    }

    /// <summary>Counts a loop iteration; throws past the runaway limit.</summary>
    private static void CheckRunaway(UEFrame f)
    {
        if (++_runaway > MaxRunaway)
        {
            _runaway = 0;
            throw new InvalidOperationException(
                $"Runaway loop detected (over {MaxRunaway} iterations) in {f.Object?.Class?.Name}.{f.Func?.Name}");
        }
    }

    // ---- probes ----

    /// <summary>
    /// AActor::IsProbing: a name that is not a probe name is always probed, as is an object with no
    /// state frame; otherwise the name's bit of the state frame's probe mask decides.
    /// </summary>
    public static bool IsProbing(UEObject actor, string eventName)
    {
        if (!UEProbe.TryBit(eventName, out int bit)) return true;
        var sf = actor?.StateFrame;
        if (sf == null) return true;
        return (sf.ProbeMask & (1UL << bit)) != 0;
    }

    // ---- instance state ----

    /// <summary>The natives table the VM dispatches into.</summary>
    public IUENativeRegistry Natives { get; set; }

    /// <summary>Frames, argument arrays and out-reference lists reused by the calls.</summary>
    public UEVmPool Pool { get; } = new UEVmPool();

    /// <summary>
    /// Set by an iterator native (it returns null); the EX_Iterator that called the native takes it.
    /// </summary>
    public UEIterator PendingIterator { get; set; }

    /// <summary>The live actor list of the current world.</summary>
    public List<UEObject> LevelActors { get; set; } = new List<UEObject>();

    private readonly List<UEObject> _mainSpawnLog = new List<UEObject>();
    private List<UEObject> _activeSpawnLog;

    /// <summary>The spawn log in use; the entry world swaps its own in and out.</summary>
    public List<UEObject> ActiveSpawnLog
    {
        get => _activeSpawnLog ?? _mainSpawnLog;
        set => _activeSpawnLog = value;
    }

    /// <summary>The log SpawnActor adds to: the active one.</summary>
    public List<UEObject> SpawnLog => ActiveSpawnLog;

    /// <summary>Per-class counters for object-name minting.</summary>
    public Dictionary<UClass, int> ClassUnique { get; } = new Dictionary<UClass, int>(UERefComparer<UClass>.Instance);

    /// <summary>Names already taken in the Transient package.</summary>
    public HashSet<string> TransientObjectNames { get; } = new HashSet<string>(UEPropNameComparer.Instance);

    /// <summary>The player, recorded whenever script stores a variable named PlayerHarry.</summary>
    public UEObject PlayerHarry { get; set; }

    private UEObject _xLevel;

    /// <summary>The stand-in for the ULevel that actors' XLevel answers with.</summary>
    public object XLevel => _xLevel ??= new UEObject { Class = FindClass("Level"), Interp = this };

    /// <summary>
    /// When set, a script function that has neither bytecode nor a native (a body the loaded scripts
    /// lack) throws instead of returning its zero value.
    /// </summary>
    public bool ThrowOnMissingScript { get; set; }

    private static UClass FindClass(string name) => UEClassRegistry.Shared?.Find(name);

    // ---- the world's LevelInfo ----

    private UEObject _boundLevelInfo;
    private UEObject _ownLevelInfo;

    /// <summary>
    /// The bound world LevelInfo; before any world is bound, the interpreter's own LevelInfo (built
    /// once from the LevelInfo class defaults).
    /// </summary>
    public UEObject GetLevelInfo()
    {
        if (_boundLevelInfo != null) return _boundLevelInfo;
        if (_ownLevelInfo == null)
        {
            _ownLevelInfo = new UEObject { Class = FindClass("LevelInfo"), Interp = this };
            if (_ownLevelInfo.Class != null) _ownLevelInfo.LoadDefaults();
            _ownLevelInfo.Props["Level"] = _ownLevelInfo;
        }
        return _ownLevelInfo;
    }

    /// <summary>The bound LevelInfo, null when none; no side effect.</summary>
    public UEObject PeekLevelInfo() => _boundLevelInfo;

    public void BindWorldLevelInfo(UEObject levelInfo) => _boundLevelInfo = levelInfo;

    /// <summary>Sets the binding back to a saved value, which may be null.</summary>
    public void RestoreWorldLevelInfo(UEObject levelInfo) => _boundLevelInfo = levelInfo;

    /// <summary>Unbinds the LevelInfo if it is the bound one (world teardown).</summary>
    public void ReleaseWorldLevelInfo(UEObject levelInfo)
    {
        if (ReferenceEquals(_boundLevelInfo, levelInfo)) _boundLevelInfo = null;
    }

    // ---- class defaults ----

    private readonly Dictionary<UClass, UEObject> _defaultBags = new Dictionary<UClass, UEObject>(UERefComparer<UClass>.Instance);

    /// <summary>The class's default object (default.X reads, StaticSaveConfig): built once, then cached.</summary>
    public UEObject ClassDefaultsBag(UClass cls)
    {
        cls = Canonical(cls);
        if (cls == null) throw new ArgumentNullException(nameof(cls));
        if (_defaultBags.TryGetValue(cls, out var bag)) return bag;
        bag = new UEObject { Class = cls, Interp = this };
        bag.LoadDefaults();
        _defaultBags[cls] = bag;
        return bag;
    }

    /// <summary>A property value of the class's default object.</summary>
    public object GetClassDefault(UClass cls, string prop) => ClassDefaultsBag(cls).GetProp(prop);

    /// <summary>A struct default of the class, read from the cached default object (no new box).</summary>
    public object ClassDefaultVectorNoAlloc(UClass cls, string prop)
        => cls == null ? null : ClassDefaultsBag(cls).GetProp(prop);

    /// <summary>After SaveConfig/ResetConfig: re-applies config to the cached default objects of cls and its subclasses.</summary>
    public void ReloadConfigOfClassDefaults(UClass cls, UEConfig config)
    {
        cls = Canonical(cls);
        if (cls == null || config == null) return;
        foreach (var kv in new List<KeyValuePair<UClass, UEObject>>(_defaultBags))
        {
            if (UEClassRegistry.Shared != null && !UEClassRegistry.Shared.IsChildOfClass(kv.Key, cls)) continue;
            UEObjectConfig.LoadConfig(config, kv.Value, kv.Key, kv.Key, true, false);
        }
    }

    /// <summary>Drops every per-class cache for the classes of a released level package.</summary>
    public void ForgetReleasedClasses(HashSet<UClass> released)
    {
        if (released == null || released.Count == 0) return;
        foreach (var c in released)
        {
            _defaultBags.Remove(c);
            ClassUnique.Remove(c);
        }
        ForgetFunctionCaches(released);
        ForgetTokenCaches(released);
    }

    /// <summary>Whether a struct belongs to one of the classes (through its Outer chain).</summary>
    private static bool OwnedBy(UObject node, HashSet<UClass> classes)
    {
        for (var o = node; o != null; o = o.Outer)
            if (o is UClass c && classes.Contains(c)) return true;
        return false;
    }

    // ---- textures ----

    /// <summary>Script-side objects made for texture resources, by resource identity.</summary>
    private static readonly Dictionary<string, UEObject> _textureProxies = new Dictionary<string, UEObject>(StringComparer.OrdinalIgnoreCase);

    private static string TextureKey(UEResourceRef r) => r.IdentityKey ?? r.ObjectPath ?? r.Name;

    /// <summary>The script-side proxy already made for a texture resource, without making one.</summary>
    public static UEObject ExistingTextureProxy(object tex)
    {
        if (tex is UEObject o) return o;
        if (tex is not UEResourceRef r) return null;
        lock (_textureProxies)
            return _textureProxies.TryGetValue(TextureKey(r), out var p) ? p : null;
    }

    /// <summary>
    /// The proxy through which script reads and writes a resource's properties: made once per
    /// resource, with the resource class and no stored values, so reads fall back to the export's tags.
    /// </summary>
    internal UEObject ResourceProxy(UEResourceRef r)
    {
        lock (_textureProxies)
        {
            string key = TextureKey(r);
            if (_textureProxies.TryGetValue(key, out var p)) return p;
            p = new UEObject { Class = FindClass(r.Class) ?? FindClass("Texture"), Interp = this, OuterPath = r.ObjectPath };
            p.Props["Name"] = new UEName(r.Name);
            _textureProxies[key] = p;
            return p;
        }
    }

    /// <summary>A property of a resource: the proxy's value when script set one, else the export's tag, else the class default.</summary>
    internal object ResourceProp(UEResourceRef r, string name)
    {
        var proxy = ExistingTextureProxy(r);
        if (proxy != null && proxy.Props.TryGetValue(name, out var v)) return v;
        if (TryExportTag(r, name, out var text, out var type))
            return ParseTag(text, type);
        var cls = FindClass(r.Class);
        return cls == null ? null : ClassDefaultsBag(cls).GetProp(name);
    }

    /// <summary>The text of a tag of the resource's export, with its type.</summary>
    private static bool TryExportTag(UEResourceRef r, string name, out string value, out PropertyType type)
    {
        value = null;
        type = default;
        var path = r?.ObjectPath ?? r?.Name;
        if (path == null || UEClassRegistry.Shared == null) return false;
        UObject export;
        try
        {
            export = UEClassRegistry.Shared.FindExport(path) ?? ResourceExport(path, r.Class);
            if (export == null) return false;
            export.BeginDeserializing();
        }
        catch (Exception)
        {
            return false;
        }
        if (export.Properties == null) return false;
        UDefaultProperty hit = null;
        foreach (UDefaultProperty dp in export.Properties)
            if (dp != null && dp.Name != null && dp.ArrayIndex <= 0
                && string.Equals(dp.Name.ToString(), name, StringComparison.OrdinalIgnoreCase))
                hit = dp;
        if (hit == null) return false;
        value = hit.Type == PropertyType.BoolProperty && hit.BoolValue != null
            ? (hit.BoolValue.Value ? "true" : "false") : hit.Value;
        type = hit.Type;
        return true;
    }

    /// <summary>Resource packages opened for property reads, by physical path.</summary>
    private static readonly Dictionary<string, UnrealPackage> _resourcePackages = new Dictionary<string, UnrealPackage>(StringComparer.Ordinal);

    /// <summary>The export object of a resource in a package outside the script packages (a .utx, say).</summary>
    private static UObject ResourceExport(string path, string className)
    {
        var resolved = UEClassRegistry.Shared.ResolveResourceExport(path, className);
        if (resolved == null) return null;
        (string file, int exportIndex) = resolved.Value;
        string physical = UEClassRegistry.PhysicalPath(file);
        UnrealPackage package;
        lock (_resourcePackages)
        {
            if (!_resourcePackages.TryGetValue(physical, out package))
            {
                package = UnrealLoader.LoadPackage(file, System.IO.FileAccess.Read);
                package.InitializePackage(UnrealPackage.InitFlags.All);
                _resourcePackages[physical] = package;
            }
        }
        return ((UObjectTableItem)package.Exports[exportIndex - 1]).Object;
    }

    private static object ParseTag(string s, PropertyType type) => type switch
    {
        PropertyType.BoolProperty => string.Equals(s, "true", StringComparison.OrdinalIgnoreCase),
        PropertyType.IntProperty => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0,
        PropertyType.ByteProperty => byte.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) ? b : (byte)0,
        PropertyType.FloatProperty => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f,
        PropertyType.NameProperty => new UEName(s),
        _ => s,
    };

    /// <summary>USize/VSize of a texture value (a resource or a runtime texture object); false when unreadable.</summary>
    public static bool TryTextureSize(object tex, out int uSize, out int vSize)
    {
        uSize = vSize = 0;
        if (tex is UEObject o)
        {
            if (!o.Props.TryGetValue("USize", out var u) || !o.Props.TryGetValue("VSize", out var v)) return false;
            uSize = ToInt(u);
            vSize = ToInt(v);
            return true;
        }
        if (tex is not UEResourceRef r) return false;
        var proxy = ExistingTextureProxy(r);
        object pu = null, pv = null;
        if (proxy != null)
        {
            proxy.Props.TryGetValue("USize", out pu);
            proxy.Props.TryGetValue("VSize", out pv);
        }
        if (pu == null)
        {
            if (!TryExportTag(r, "USize", out var us, out var ut)) return false;
            pu = ParseTag(us, ut);
        }
        if (pv == null)
        {
            if (!TryExportTag(r, "VSize", out var vs, out var vt)) return false;
            pv = ParseTag(vs, vt);
        }
        uSize = ToInt(pu);
        vSize = ToInt(pv);
        return true;
    }

    /// <summary>DrawScale of a texture value: the export's tag, else the Texture class default.</summary>
    public static bool TryTextureDrawScale(object tex, out float drawScale)
    {
        drawScale = 0f;
        if (tex is UEObject o)
        {
            if (o.Props.TryGetValue("DrawScale", out var d)) { drawScale = AsFloat(d); return true; }
            return TryClassDrawScale(o.Class, out drawScale);
        }
        if (tex is not UEResourceRef r) return false;
        var proxy = ExistingTextureProxy(r);
        if (proxy != null && proxy.Props.TryGetValue("DrawScale", out var pd)) { drawScale = AsFloat(pd); return true; }
        if (TryExportTag(r, "DrawScale", out var s, out var t)) { drawScale = AsFloat(ParseTag(s, t)); return true; }
        return TryClassDrawScale(FindClass(r.Class) ?? FindClass("Texture"), out drawScale);
    }

    private static bool TryClassDrawScale(UClass cls, out float drawScale)
    {
        drawScale = 0f;
        if (cls == null) return false;
        var v = UEObject.ClassDefaultScalar(cls, "DrawScale");
        if (v == null) return false;
        drawScale = AsFloat(v);
        return true;
    }
}
