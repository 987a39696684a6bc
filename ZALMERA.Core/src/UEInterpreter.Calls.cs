using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZALMERA.Core;
using UELib;
using UELib.Core;
using UELib.Flags;
using static UELib.Core.UStruct.UByteCodeDecompiler;

namespace ZALMERA.UEScript;

/// <summary>
/// Function lookup and calls: virtual, final (super), global and native calls from bytecode,
/// parameter binding with out/optional/skip/coerce, return coercion, natives dispatched through
/// <see cref="Natives"/> on the caller's frame with out-argument write-back, and the C# entry
/// points Invoke and CallFunction.
/// </summary>
public partial class UEInterpreter
{
    /// <summary>The empty out-reference list shared by calls without out arguments; never pooled.</summary>
    private readonly List<UELValueRef?> _noOutRefs = new List<UELValueRef?>();

    /// <summary>What a call needs of a function, worked out once per function.</summary>
    private sealed class FnInfo
    {
        public UProperty[] Parms;
        public int[] ParmIds;
        public bool[] Out;
        public UProperty Ret;
        public bool Native;
        public bool Singular;
    }

    private static readonly Dictionary<UFunction, FnInfo> _fnInfo = new Dictionary<UFunction, FnInfo>(UERefComparer<UFunction>.Instance);

    private static FnInfo InfoOf(UFunction fn)
    {
        lock (_fnInfo)
        {
            if (_fnInfo.TryGetValue(fn, out var info)) return info;
            var parms = new List<UProperty>();
            UProperty ret = null;
            foreach (var p in fn.EnumerateFields<UProperty>())
            {
                if (p == null || !p.PropertyFlags.HasFlag(PropertyFlag.Parm)) continue;
                if (p.PropertyFlags.HasFlag(PropertyFlag.ReturnParm)) { ret = p; continue; }
                parms.Add(p);
            }
            info = new FnInfo
            {
                Parms = parms.ToArray(),
                ParmIds = parms.ConvertAll(UEPropKeys.PropId).ToArray(),
                Out = parms.ConvertAll(p => p.PropertyFlags.HasFlag(PropertyFlag.OutParm)).ToArray(),
                Ret = ret,
                Native = fn.FunctionFlags.HasFlag(FunctionFlag.Native),
                Singular = fn.FunctionFlags.HasFlag(FunctionFlag.Singular),
            };
            _fnInfo[fn] = info;
            return info;
        }
    }

    // ---- lookup ----

    /// <summary>Identity of the node and case-insensitive name.</summary>
    private sealed class NodeNameComparer : IEqualityComparer<(UStruct Node, string Name)>
    {
        public static readonly NodeNameComparer Instance = new NodeNameComparer();
        public bool Equals((UStruct Node, string Name) a, (UStruct Node, string Name) b)
            => ReferenceEquals(a.Node, b.Node) && UEPropNameComparer.Instance.Equals(a.Name, b.Name);
        public int GetHashCode((UStruct Node, string Name) k)
            => RuntimeHelpers.GetHashCode(k.Node) * 31 + UEPropNameComparer.Instance.GetHashCode(k.Name ?? "");
    }

    private readonly Dictionary<(UStruct Node, string Name), UFunction> _ownFunctions = new Dictionary<(UStruct Node, string Name), UFunction>(NodeNameComparer.Instance);
    private readonly Dictionary<(UStruct Node, string Name), UFunction> _classFunctions = new Dictionary<(UStruct Node, string Name), UFunction>(NodeNameComparer.Instance);
    private readonly Dictionary<(UStruct Node, string Name), UState> _states = new Dictionary<(UStruct Node, string Name), UState>(NodeNameComparer.Instance);
    private readonly Dictionary<UFunction, UFunction> _stubTargets = new Dictionary<UFunction, UFunction>(UERefComparer<UFunction>.Instance);

    /// <summary>A function declared in the node itself (not its supers), by name.</summary>
    private UFunction OwnFunction(UStruct node, string name)
    {
        if (node == null) return null;
        var key = (node, name);
        if (_ownFunctions.TryGetValue(key, out var fn)) return fn;
        foreach (var f in node.EnumerateFields<UFunction>())
            if (f != null && string.Equals(f.Name?.ToString(), name, StringComparison.OrdinalIgnoreCase)) { fn = f; break; }
        _ownFunctions[key] = fn;
        return fn;
    }

    /// <summary>A function along the canonical class chain, ignoring states.</summary>
    private UFunction ClassFunction(UClass cls, string name)
    {
        cls = Canonical(cls);
        if (cls == null || string.IsNullOrEmpty(name)) return null;
        var key = ((UStruct)cls, name);
        if (_classFunctions.TryGetValue(key, out var fn)) return fn;
        for (var c = cls; c != null && fn == null; c = CanonicalSuper(c))
            fn = OwnFunction(c, name);
        _classFunctions[key] = fn;
        return fn;
    }

    private readonly Dictionary<(UStruct Node, string Name), UFunction> _eventFunctions = new Dictionary<(UStruct Node, string Name), UFunction>(NodeNameComparer.Instance);

    /// <summary>
    /// Virtual lookup (UE1 FindFunction): the current state, its super states and the states of
    /// that name in the super classes, then the class chain. Null when absent.
    /// </summary>
    public UFunction FindEventFunction(UEObject obj, string name)
    {
        if (obj?.Class == null || string.IsNullOrEmpty(name)) return null;
        var state = string.IsNullOrEmpty(obj.CurrentStateName) ? null : FindState(obj.Class, obj.CurrentStateName);
        if (state == null) return ClassFunction(obj.Class, name);
        var key = ((UStruct)state, name);
        if (_eventFunctions.TryGetValue(key, out var fn)) return fn;
        for (UStruct s = state; fn == null && s is UState && s is not UClass; s = s.Super)
            fn = OwnFunction(s, name);
        for (var c = CanonicalSuper(state.Outer as UClass); fn == null && c != null; c = CanonicalSuper(c))
        {
            var st = OwnState(c, obj.CurrentStateName);
            if (st != null) fn = OwnFunction(st, name);
        }
        fn ??= ClassFunction(obj.Class, name);
        _eventFunctions[key] = fn;
        return fn;
    }

    /// <summary>Lookup along the class chain only, ignoring states (Global.).</summary>
    public UFunction FindGlobalFunction(UEObject obj, string name) => ClassFunction(obj?.Class, name);

    /// <summary>
    /// A state by name along the canonical class chain; "Auto" finds the class's auto state.
    /// </summary>
    public UState FindState(UClass cls, string stateName)
    {
        cls = Canonical(cls);
        if (cls == null || string.IsNullOrEmpty(stateName)) return null;
        var key = ((UStruct)cls, stateName);
        if (_states.TryGetValue(key, out var st)) return st;
        for (var c = cls; c != null && st == null; c = CanonicalSuper(c))
            st = OwnState(c, stateName);
        _states[key] = st;
        return st;
    }

    /// <summary>A state declared in the class itself, by name; "Auto" finds its auto state.</summary>
    private static UState OwnState(UClass c, string stateName)
    {
        bool auto = string.Equals(stateName, "Auto", StringComparison.OrdinalIgnoreCase);
        foreach (var s in c.EnumerateFields<UState>())
        {
            if (s == null || s is UClass) continue;
            if (auto ? s.StateFlags.HasFlags((uint)StateFlags.Auto)
                     : string.Equals(s.Name?.ToString(), stateName, StringComparison.OrdinalIgnoreCase))
                return s;
        }
        return null;
    }

    /// <summary>The loaded function an import stub names (through its outer class and state names).</summary>
    private UFunction ResolveStub(UFunction fn)
    {
        if (fn == null || fn.ImportTable == null) return fn;
        if (_stubTargets.TryGetValue(fn, out var hit)) return hit;
        string name = fn.Name?.ToString();
        UFunction target = null;
        var outer = fn.Outer;
        if (outer is UClass oc || outer?.Outer is UClass)
        {
            var cls = FindClass((outer as UClass ?? (UClass)outer.Outer).Name?.ToString());
            if (outer is not UClass)
            {
                for (UStruct s = FindState(cls, outer.Name?.ToString()); s is UState && s is not UClass && target == null; s = s.Super)
                    target = OwnFunction(s, name);
            }
            target ??= ClassFunction(cls, name);
        }
        if (target == null)
            throw new InvalidOperationException($"script call to {fn.GetPath()}, which no loaded class declares");
        _stubTargets[fn] = target;
        return target;
    }

    /// <summary>Drops the lookup caches that may hold released classes' functions and states.</summary>
    private void ForgetFunctionCaches(HashSet<UClass> released)
    {
        _ownFunctions.Clear();
        _classFunctions.Clear();
        _eventFunctions.Clear();
        _states.Clear();
        _stubTargets.Clear();
        lock (_fnInfo)
        {
            var drop = new List<UFunction>();
            foreach (var f in _fnInfo.Keys)
                if (OwnedBy(f, released)) drop.Add(f);
            foreach (var f in drop) _fnInfo.Remove(f);
        }
    }

    // ---- C# entry points ----

    /// <summary>
    /// Calls a function on an object: arguments bound to the parameters (a missing one gets its
    /// type's zero), the body or native run, out parameters written back into <paramref name="args"/>,
    /// and the return value coerced to the declared type. Re-entrant; the array is not kept.
    /// </summary>
    public object Invoke(UEObject obj, UFunction fn, object[] args = null)
    {
        if (fn == null) throw new ArgumentNullException(nameof(fn), $"Invoke on {obj?.Class?.Name}: no function");
        return Call(obj, fn, args ?? Array.Empty<object>(), null);
    }

    /// <summary>A lifecycle call (Spawned, BeginPlay, GainedChild...): the same path as Invoke.</summary>
    public object CallFunction(UEObject obj, UFunction fn, object[] args = null) => Invoke(obj, fn, args);

    /// <summary>
    /// One call of a function: CallProbe, bridge overrides, the singular guard and the recursion
    /// limit, then the native or the script body. <paramref name="caller"/> is the calling frame
    /// (null from C#), which natives run on.
    /// </summary>
    private object Call(UEObject obj, UFunction fn, object[] args, UEFrame caller)
    {
        fn = ResolveStub(fn);
        var info = InfoOf(fn);
        CallProbe?.Invoke(obj, fn, args);
        if (obj?.BridgeMethods != null && obj.BridgeMethods.TryGetValue(fn.Name.ToString(), out var bridge))
            return Coerce(bridge(args), info.Ret);
        if (obj == null)
            throw new InvalidOperationException($"call of {fn.Name} on no object");
        StateFrameOf(obj);
        if (info.Singular)
        {
            // A singular function does not run while it is already running on the object.
            if (obj.InSingularFunction) return ZeroOf(info.Ret);
            obj.InSingularFunction = true;
        }
        if (++_recurse > MaxRecursion)
        {
            _recurse = 0;
            if (info.Singular) obj.InSingularFunction = false;
            throw new InvalidOperationException($"Infinite script recursion ({MaxRecursion} calls) detected in {obj.Class?.Name}.{fn.Name}");
        }
        try
        {
            if (info.Native)
                return CallNativeFunction(obj, fn, info, args, caller);
            return RunScriptFunction(obj, fn, info, args);
        }
        finally
        {
            if (_recurse > 0) _recurse--;
            if (info.Singular) obj.InSingularFunction = false;
        }
    }

    /// <summary>Runs a script function body on a pooled frame.</summary>
    private object RunScriptFunction(UEObject obj, UFunction fn, FnInfo info, object[] args)
    {
        var f = Pool.RentFrame(obj, fn);
        try
        {
            BindScript(f, fn);
            var vars = f.Variables;
            for (int p = 0; p < info.Parms.Length; p++)
            {
                object v = p < args.Length ? args[p] : null;
                v = v == null ? ZeroOf(info.Parms[p]) : Coerce(UEValue.CopyValue(v), info.Parms[p]);
                vars.SetSlot(vars.Layout.SlotForProp(info.ParmIds[p]), v);
            }
            f.Cursor = 0;
            RunBody(f);
            // Out parameters go back into the caller's array.
            for (int p = 0; p < info.Parms.Length && p < args.Length; p++)
                if (info.Out[p]) args[p] = vars.GetSlot(vars.Layout.SlotForProp(info.ParmIds[p]));
            object r = f.ReturnValue;
            return info.Ret == null ? r : r == null ? ZeroOf(info.Ret) : Coerce(r, info.Ret);
        }
        finally
        {
            while (f.IteratorStack.Count > 0) PopIterator(f);
            Pool.ReleaseFrame(f);
        }
    }

    /// <summary>A function flagged native, called through a call token or from C#: its handler runs with the object as context.</summary>
    private object CallNativeFunction(UEObject obj, UFunction fn, FnInfo info, object[] args, UEFrame caller)
    {
        var frame = caller;
        bool own = frame == null;
        if (own) frame = Pool.RentFrame(obj, fn);
        var saved = frame.Context;
        frame.Context = obj;
        try
        {
            object r = DispatchNative(frame, (int)fn.NativeToken, fn.Name.ToString(), args);
            return info.Ret == null ? r : Coerce(r, info.Ret);
        }
        finally
        {
            frame.Context = saved;
            if (own) Pool.ReleaseFrame(frame);
        }
    }

    /// <summary>
    /// A native by index, else by the name of the index or the function's name; an unknown one goes
    /// to OnUnknownNative. The handler gets the caller's frame.
    /// </summary>
    private object DispatchNative(UEFrame frame, int idx, string name, object[] args)
    {
        var natives = Natives ?? throw new InvalidOperationException(
            $"native {name} ({idx}) called with no natives registered");
        UENativeHandler h = idx > 0 ? natives.GetByIndex(idx) : null;
        if (h == null)
        {
            string byName = (idx > 0 ? natives.NameOfIndex(idx) : null) ?? name;
            h = natives.GetByName(byName) ?? (byName != name ? natives.GetByName(name) : null);
        }
        if (h == null)
        {
            natives.OnUnknownNative(idx, name, $"{frame.Object?.Class?.Name}.{frame.Func?.Name}");
            return null;
        }
        return h(this, frame, args);
    }

    // ---- calls from bytecode ----

    /// <summary>Whether the expression at a token index is a variable that can be written.</summary>
    private static bool IsLValueAt(UEFrame f, int i)
    {
        switch (f.TokenKinds[i])
        {
            case TokenKind.LocalVariable:
            case TokenKind.InstanceVariable:
            case TokenKind.DefaultVariable:
            case TokenKind.NativeParameter:
            case TokenKind.BoolVariable:
                return true;
            case TokenKind.StructMember:
                return IsLValueAt(f, i + 1);
            case TokenKind.ArrayElement:
            case TokenKind.DynArrayElement:
                // index, then array
                return IsLValueAt(f, f.Tokens[i + 1].EndIndex);
            case TokenKind.Context:
            case TokenKind.ClassContext:
                // object, then member
                return IsLValueAt(f, f.Tokens[i + 1].EndIndex);
            default:
                return false;
        }
    }

    /// <summary>An instance variable the VM answers itself (Class, XLevel, Level), never an out argument.</summary>
    private static bool IsSpecialRead(UEFrame f, int i)
        => f.TokenKinds[i] == TokenKind.InstanceVariable
           && PropRefAt(f, i, ((VariableToken)f.Tokens[i]).Object).Special is UEPropRef.ClassProp or UEPropRef.XLevel or UEPropRef.Level;

    /// <summary>The native index of && and ||, whose second operand is skipped by the first.</summary>
    private const int NativeAndAnd = 130, NativeOrOr = 132;

    /// <summary>
    /// A call token at the cursor: the function found (virtual, global, final or native), the
    /// arguments evaluated in the caller's own context up to EndFunctionParms, the call made on the
    /// context object, and out arguments written back. With <paramref name="iteratorRefs"/> the out
    /// references are kept there for the iterator instead.
    /// </summary>
    private object EvalCall(UEFrame f, List<UELValueRef?> iteratorRefs)
    {
        int i = f.Cursor;
        var tok = f.Tokens[i];
        var kind = f.TokenKinds[i];
        UEObject target = f.Context ?? f.Object;
        UFunction fn = null;
        int nativeIdx = 0;
        string name = null;
        switch (kind)
        {
            case TokenKind.VirtualFunction:
                name = ((VirtualFunctionToken)tok).FunctionName?.ToString();
                fn = FindEventFunction(target, name) ?? MissingFunction(target, name);
                break;
            case TokenKind.GlobalFunction:
                name = ((GlobalFunctionToken)tok).FunctionName?.ToString();
                fn = FindGlobalFunction(target, name) ?? MissingFunction(target, name);
                break;
            case TokenKind.FinalFunction:
                fn = ResolveStub(((FinalFunctionToken)tok).Function)
                     ?? throw new InvalidOperationException(
                         $"final call at {tok.Position} in {f.Object?.Class?.Name}.{f.Func?.Name} names no function");
                name = fn.Name?.ToString();
                break;
            case TokenKind.NativeFunction:
            {
                var ni = ((NativeFunctionToken)tok).NativeItem;
                nativeIdx = ni.ByteToken;
                fn = ni.Function ?? UEClassRegistry.Shared?.FindByNativeIndex(nativeIdx);
                name = ni.Name ?? fn?.Name?.ToString();
                break;
            }
        }
        var info = fn != null ? InfoOf(fn) : null;

        // Count the argument subtrees.
        int n = 0;
        for (int c = i + 1; f.TokenKinds[c] != TokenKind.EndFunctionParms; c = f.Tokens[c].EndIndex) n++;
        var args = Pool.RentArgs(n);
        var refs = iteratorRefs ?? (n > 0 ? Pool.RentOutRefs(n) : _noOutRefs);
        for (int k = 0; k < n; k++) refs.Add(null);
        bool anyRef = false;

        // Arguments are evaluated in the caller's own context, not the call's target.
        var savedCtx = f.Context;
        f.Context = f.Object;
        int cur = i + 1;
        try
        {
            for (int a = 0; a < n; a++)
            {
                f.Cursor = cur;
                var k = f.TokenKinds[cur];
                var parm = info != null && a < info.Parms.Length ? info.Parms[a] : null;
                bool isOut = parm != null ? info.Out[a] : (kind == TokenKind.NativeFunction || iteratorRefs != null);
                if (k == TokenKind.Nothing)
                {
                    // An omitted optional argument.
                    args[a] = null;
                    f.Cursor = cur + 1;
                }
                else if (k == TokenKind.Skip)
                {
                    bool skip = (nativeIdx == NativeAndAnd && !ToBool(args[0])) || (nativeIdx == NativeOrOr && ToBool(args[0]));
                    if (skip)
                    {
                        args[a] = null;
                        f.Cursor = f.Tokens[cur].EndIndex;
                    }
                    else args[a] = Eval(f);
                }
                else if (isOut && IsLValueAt(f, cur) && (parm != null || !IsSpecialRead(f, cur)))
                {
                    var lv = EvalLValue(f, out var lp);
                    args[a] = ReadLValue(f, lv) ?? ZeroOf(lp ?? parm);
                    refs[a] = lv;
                    anyRef = true;
                }
                else
                {
                    object v = Eval(f);
                    args[a] = parm != null && parm.PropertyFlags.HasFlag(PropertyFlag.CoerceParm) ? Coerce(v, parm) : v;
                }
                cur = f.Cursor;
            }
        }
        catch
        {
            f.Context = savedCtx;
            Pool.ReleaseArgs(args);
            if (iteratorRefs == null) Pool.ReleaseOutRefs(refs, _noOutRefs);
            throw;
        }
        f.Context = savedCtx;
        // Past EndFunctionParms.
        int after = cur + 1;

        object result;
        try
        {
            if (kind != TokenKind.NativeFunction)
            {
                // A virtual or global call to a function no class declares does nothing.
                result = fn != null ? Call(target, fn, args, f) : null;
            }
            else
            {
                // Latent natives keep their state on the target's state frame.
                if (target != null) StateFrameOf(target);
                f.Context = target;
                try
                {
                    result = DispatchNative(f, nativeIdx, name, args);
                    if (info?.Ret != null) result = Coerce(result, info.Ret);
                }
                finally
                {
                    f.Context = savedCtx;
                }
            }
            // Out arguments: written back when declared out, or (with no declaration known) when
            // the native replaced the value.
            if (anyRef && iteratorRefs == null)
            {
                for (int a = 0; a < n; a++)
                {
                    if (!refs[a].HasValue || refs[a].Value.Kind == UELValueKind.Invalid) continue;
                    var lv = refs[a].Value;
                    var parm = info != null && a < info.Parms.Length ? info.Parms[a] : null;
                    if (parm != null)
                    {
                        if (info.Out[a]) WriteLValue(f, lv, Coerce(args[a], parm));
                    }
                    else if (!ReferenceEquals(args[a], ReadLValue(f, lv)))
                        WriteLValue(f, lv, args[a]);
                }
            }
        }
        finally
        {
            Pool.ReleaseArgs(args);
            if (iteratorRefs == null) Pool.ReleaseOutRefs(refs, _noOutRefs);
        }
        f.Cursor = Math.Max(after, tok.EndIndex);
        return result;
    }

    /// <summary>A called function that no loaded class declares: fatal when scripts must be complete.</summary>
    private UFunction MissingFunction(UEObject target, string name)
    {
        string msg = $"Failed to find function {name} in {target?.Class?.Name}";
        if (ThrowOnMissingScript || target == null) throw new InvalidOperationException(msg);
        UETrace.Warn("[VM] " + msg);
        return null;
    }
}
