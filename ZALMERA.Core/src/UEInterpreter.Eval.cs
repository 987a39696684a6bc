using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using ZALMERA.Core;
using UELib;
using UELib.Core;
using UELib.Flags;
using UELib.Types;
using static UELib.Core.UStruct.UByteCodeDecompiler;

namespace ZALMERA.UEScript;

/// <summary>
/// Token loading and the evaluator of the UE1 bytecode: statements (control flow, assignment,
/// iterators, labels) and expressions (variables, constants, context, conversions, casts). Calls
/// are evaluated in UEInterpreter.Calls.cs.
/// </summary>
public partial class UEInterpreter
{
    // ---- token loading ----

    /// <summary>The decoded script of one function, state or class, shared by every frame that runs it.</summary>
    private sealed class Script
    {
        public List<Token> Tokens;
        /// <summary>Bytecode offset of each token to its index; the end of the script maps to Tokens.Count.</summary>
        public Dictionary<int, int> OffsetToIndex;
        public TokenKind[] Kinds;
    }

    private static readonly Dictionary<UStruct, Script> _scripts = new Dictionary<UStruct, Script>(UERefComparer<UStruct>.Instance);
    private static readonly List<Token> NoTokens = new List<Token>();

    /// <summary>
    /// The node's bytecode as the shared flat token list, decoded once and cached per struct. Found by
    /// reflection (UEGameEngineNatives.NativeCandidates): keep it internal static with one overload.
    /// </summary>
    internal static List<Token> LoadTokens(UStruct node) => ScriptOf(node).Tokens;

    private static Script ScriptOf(UStruct node)
    {
        lock (_scripts)
        {
            if (node != null && _scripts.TryGetValue(node, out var s)) return s;
            var tokens = node?.ByteCodeManager?.DeserializedTokens ?? NoTokens;
            s = new Script
            {
                Tokens = tokens,
                OffsetToIndex = new Dictionary<int, int>(tokens.Count + 1),
                Kinds = new TokenKind[tokens.Count],
            };
            int end = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                s.OffsetToIndex[t.Position] = i;
                s.Kinds[i] = Classify(t);
                end = Math.Max(end, t.Position + t.Size);
            }
            // A jump to the end of the script lands past the last token.
            s.OffsetToIndex.TryAdd(end, tokens.Count);
            if (node != null) _scripts[node] = s;
            return s;
        }
    }

    /// <summary>Drops the decoded scripts of released classes' functions and states.</summary>
    private static void ForgetTokenCaches(HashSet<UClass> released)
    {
        lock (_scripts)
        {
            var drop = new List<UStruct>();
            foreach (var k in _scripts.Keys)
                if (OwnedBy(k, released)) drop.Add(k);
            foreach (var k in drop) _scripts.Remove(k);
        }
        lock (_constCache)
            _constCache.Clear();
    }

    /// <summary>Points a frame at a node's script, with its offset map and token kinds.</summary>
    private static void BindScript(UEFrame f, UStruct node)
    {
        var s = ScriptOf(node);
        f.Tokens = s.Tokens;
        f.OffsetToIndex = s.OffsetToIndex;
        f.TokenKinds = s.Kinds;
        f.HandlerOwner = node;
    }

    /// <summary>True when the body does nothing: only Return, Nothing and end-of-parameter tokens.</summary>
    public static bool IsEmptyScriptBody(UFunction fn)
    {
        var s = ScriptOf(fn);
        foreach (var k in s.Kinds)
            if (k != TokenKind.Return && k != TokenKind.Nothing && k != TokenKind.EndFunctionParms)
                return false;
        return true;
    }

    private static TokenKind Classify(Token t) => t switch
    {
        BoolVariableToken => TokenKind.BoolVariable,
        LocalVariableToken => TokenKind.LocalVariable,
        InstanceVariableToken => TokenKind.InstanceVariable,
        DefaultVariableToken => TokenKind.DefaultVariable,
        NativeParameterToken => TokenKind.NativeParameter,
        ReturnToken => TokenKind.Return,
        SwitchToken => TokenKind.Switch,
        JumpIfNotToken => TokenKind.JumpIfNot,
        JumpToken => TokenKind.Jump,
        StopToken => TokenKind.Stop,
        AssertToken => TokenKind.Assert,
        CaseToken => TokenKind.Case,
        NothingToken => TokenKind.Nothing,
        LabelTableToken => TokenKind.LabelTable,
        GotoLabelToken => TokenKind.GotoLabel,
        EatStringToken => TokenKind.EatString,
        LetBoolToken => TokenKind.LetBool,
        LetToken => TokenKind.Let,
        DynamicArrayElementToken => TokenKind.DynArrayElement,
        NewToken => TokenKind.New,
        ClassContextToken => TokenKind.ClassContext,
        ContextToken => TokenKind.Context,
        MetaCastToken => TokenKind.MetaCast,
        DynamicCastToken => TokenKind.DynamicCast,
        EndFunctionParmsToken => TokenKind.EndFunctionParms,
        SelfToken => TokenKind.Self,
        SkipToken => TokenKind.Skip,
        ArrayElementToken => TokenKind.ArrayElement,
        VirtualFunctionToken => TokenKind.VirtualFunction,
        FinalFunctionToken => TokenKind.FinalFunction,
        GlobalFunctionToken => TokenKind.GlobalFunction,
        NativeFunctionToken => TokenKind.NativeFunction,
        IntConstByteToken => TokenKind.IntConstByte,
        IntConstToken => TokenKind.IntConst,
        FloatConstToken => TokenKind.FloatConst,
        UniStringConstToken => TokenKind.UniStringConst,
        StringConstToken => TokenKind.StringConst,
        ObjectConstToken => TokenKind.ObjectConst,
        NameConstToken => TokenKind.NameConst,
        RotationConstToken => TokenKind.RotationConst,
        VectorConstToken => TokenKind.VectorConst,
        ByteConstToken => TokenKind.ByteConst,
        IntZeroToken => TokenKind.IntZero,
        IntOneToken => TokenKind.IntOne,
        TrueToken => TokenKind.True,
        FalseToken => TokenKind.False,
        NoObjectToken => TokenKind.NoObject,
        IteratorToken => TokenKind.Iterator,
        IteratorPopToken => TokenKind.IteratorPop,
        IteratorNextToken => TokenKind.IteratorNext,
        StructCmpEqToken => TokenKind.StructCmpEq,
        StructCmpNeToken => TokenKind.StructCmpNe,
        StructMemberToken => TokenKind.StructMember,
        ConversionToken => TokenKind.Conversion,
        _ => TokenKind.Unknown,
    };

    /// <summary>The token index a bytecode offset of the frame's script maps to.</summary>
    private static int IndexOfOffset(UEFrame f, int offset)
    {
        if (f.OffsetToIndex != null && f.OffsetToIndex.TryGetValue(offset, out int i)) return i;
        throw new InvalidOperationException(
            $"script jump to offset {offset} that starts no token in {f.Func?.Name} ({f.Object?.Class?.Name})");
    }

    /// <summary>The frame's per-token property binding, made at the first use of that token.</summary>
    private static UEPropRef PropRefAt(UEFrame f, int i, UObject prop)
    {
        var refs = f.PropRefs ??= new UEPropRef[f.Tokens.Count];
        return refs[i] ??= new UEPropRef(f.Tokens[i], prop);
    }

    // ---- statements ----

    /// <summary>
    /// Runs a function body from the frame's cursor until a Return or the end of its script.
    /// </summary>
    private void RunBody(UEFrame f)
    {
        while (f.Cursor < f.Tokens.Count)
        {
            var r = ExecStatement(f);
            if (r.Result == UEStmtResult.Return || r.Result == UEStmtResult.Stop) return;
            if (r.Result == UEStmtResult.GotoLabel)
                throw new InvalidOperationException($"goto '{r.Label}' outside state code in {f.Func?.Name}");
        }
    }

    /// <summary>
    /// Executes the statement at the frame's cursor and leaves the cursor at the next statement to
    /// run. Jumps are taken here; Return, Stop and GotoLabel are handed back to the caller.
    /// </summary>
    internal UEEvalResult ExecStatement(UEFrame f)
    {
        int i = f.Cursor;
        var tok = f.Tokens[i];
        switch (f.TokenKinds[i])
        {
            case TokenKind.Jump:
            {
                int to = ((JumpToken)tok).CodeOffset;
                if (to <= tok.Position) CheckRunaway(f);
                if (UECoverage.On) UECoverage.Hit(f.Func, tok.Position, -1);
                f.Cursor = IndexOfOffset(f, to);
                return new UEEvalResult { Result = UEStmtResult.Jump, JumpAddress = to };
            }
            case TokenKind.JumpIfNot:
            {
                var jt = (JumpIfNotToken)tok;
                f.Cursor = i + 1;
                bool cond = ToBool(Eval(f));
                if (cond)
                {
                    if (UECoverage.On) UECoverage.Hit(f.Func, tok.Position, -2);
                    return default;
                }
                if (jt.CodeOffset <= tok.Position) CheckRunaway(f);
                if (UECoverage.On) UECoverage.Hit(f.Func, tok.Position, -1);
                f.Cursor = IndexOfOffset(f, jt.CodeOffset);
                return new UEEvalResult { Result = UEStmtResult.Jump, JumpAddress = jt.CodeOffset };
            }
            case TokenKind.Switch:
                ExecSwitch(f, tok);
                return new UEEvalResult { Result = UEStmtResult.Switch };
            case TokenKind.Case:
                // Falling into the next case from the one above: its value is not evaluated.
                f.Cursor = tok.EndIndex;
                return default;
            case TokenKind.Return:
            {
                f.Cursor = i + 1;
                if (f.TokenKinds[i + 1] != TokenKind.Nothing) f.ReturnValue = Eval(f);
                f.Cursor = tok.EndIndex;
                return new UEEvalResult { Result = UEStmtResult.Return, Value = f.ReturnValue };
            }
            case TokenKind.Stop:
                f.Cursor = i + 1;
                return new UEEvalResult { Result = UEStmtResult.Stop };
            case TokenKind.LabelTable:
                // The label table follows the state code: reaching it is the end of the code.
                f.Cursor = f.Tokens.Count;
                return new UEEvalResult { Result = UEStmtResult.Stop };
            case TokenKind.Assert:
            {
                var at = (AssertToken)tok;
                f.Cursor = i + 1;
                if (!ToBool(Eval(f)))
                    throw new InvalidOperationException(
                        $"Assertion failed: {f.Object?.Class?.Name}.{f.Func?.Name} line {at.Line}");
                return default;
            }
            case TokenKind.GotoLabel:
            {
                f.Cursor = i + 1;
                string label = NameText(Eval(f));
                f.Cursor = tok.EndIndex;
                return new UEEvalResult { Result = UEStmtResult.GotoLabel, Label = label };
            }
            case TokenKind.Let:
            case TokenKind.LetBool:
            {
                f.Cursor = i + 1;
                var lv = EvalLValue(f, out var prop);
                object v = Eval(f);
                if (f.TokenKinds[i] == TokenKind.LetBool) v = ToBool(v);
                else v = Coerce(UEValue.CopyValue(v), prop);
                // An assignment through None writes nothing.
                if (lv.Kind != UELValueKind.Invalid) WriteLValue(f, lv, v);
                f.Cursor = tok.EndIndex;
                return default;
            }
            case TokenKind.Iterator:
                return ExecIterator(f, (IteratorToken)tok);
            case TokenKind.IteratorNext:
            {
                var st = f.IteratorStack;
                if (st.Count == 0) throw new InvalidOperationException($"IteratorNext without an iterator in {f.Func?.Name}");
                var it = st[st.Count - 1];
                CheckRunaway(f);
                if (it.MoveNext(this, f))
                {
                    f.Cursor = it.BodyTopCursor;
                    return new UEEvalResult { Result = UEStmtResult.IteratorNext };
                }
                PopIterator(f);
                f.Cursor = LoopEnd(f, it.EndOffset);
                return new UEEvalResult { Result = UEStmtResult.IteratorPop };
            }
            case TokenKind.IteratorPop:
                PopIterator(f);
                f.Cursor = i + 1;
                return new UEEvalResult { Result = UEStmtResult.IteratorPop };
            case TokenKind.Nothing:
            case TokenKind.EndFunctionParms:
                f.Cursor = i + 1;
                return default;
            default:
            {
                // An expression statement (a call, mostly): its value is dropped.
                object v = Eval(f);
                return new UEEvalResult { Value = v };
            }
        }
    }

    /// <summary>
    /// EX_Switch: the value, then the case tokens in turn; a case that matches (or the default)
    /// continues after its value, a case that does not jumps to the next case.
    /// </summary>
    private void ExecSwitch(UEFrame f, Token tok)
    {
        f.Cursor = tok.Index + 1;
        object v = Eval(f);
        while (f.Cursor < f.Tokens.Count && f.TokenKinds[f.Cursor] == TokenKind.Case)
        {
            var ct = (CaseToken)f.Tokens[f.Cursor];
            if (ct.IsDefault)
            {
                if (UECoverage.On) UECoverage.Hit(f.Func, tok.Position, ct.Position);
                f.Cursor = ct.Index + 1;
                return;
            }
            f.Cursor = ct.Index + 1;
            object cv = Eval(f);
            if (UEValue.SwitchCaseMatches(v, cv))
            {
                if (UECoverage.On) UECoverage.Hit(f.Func, tok.Position, ct.Position);
                return;
            }
            f.Cursor = IndexOfOffset(f, ct.CodeOffset);
        }
    }

    /// <summary>
    /// EX_Iterator: the iterator native leaves its enumerator in PendingIterator; it takes the out
    /// arguments, the loop's end and the body's top, and the first step runs here.
    /// </summary>
    private UEEvalResult ExecIterator(UEFrame f, IteratorToken tok)
    {
        f.Cursor = tok.Index + 1;
        PendingIterator = null;
        var outRefs = Pool.RentOutRefs(4);
        var saved = f.Context;
        try
        {
            if (f.TokenKinds[f.Cursor] is TokenKind.Context or TokenKind.ClassContext)
            {
                // foreach Other.Iterator(...): the iterator runs on the context object.
                f.Cursor++;
                var target = ContextTarget(Eval(f));
                if (target == null)
                {
                    // Accessed None: the loop does not run.
                    Pool.ReleaseOutRefs(outRefs, _noOutRefs);
                    f.Cursor = LoopEnd(f, tok.CodeOffset);
                    return new UEEvalResult { Result = UEStmtResult.IteratorPop };
                }
                f.Context = target;
            }
            EvalCall(f, outRefs);
        }
        catch
        {
            Pool.ReleaseOutRefs(outRefs, _noOutRefs);
            PendingIterator = null;
            throw;
        }
        finally
        {
            f.Context = saved;
        }
        var it = PendingIterator;
        PendingIterator = null;
        if (it == null)
        {
            Pool.ReleaseOutRefs(outRefs, _noOutRefs);
            throw new NotSupportedException(
                $"foreach in {f.Object?.Class?.Name}.{f.Func?.Name}: the iterator call set no iterator");
        }
        it.OutRefs = outRefs;
        foreach (var r in outRefs)
            if (r.HasValue) { it.LoopVar = r.Value; break; }
        it.EndOffset = tok.CodeOffset;
        it.BodyTopCursor = tok.EndIndex;
        f.IteratorStack.Add(it);
        if (it.MoveNext(this, f))
        {
            f.Cursor = it.BodyTopCursor;
            return new UEEvalResult { Result = UEStmtResult.Iterator };
        }
        PopIterator(f);
        f.Cursor = LoopEnd(f, tok.CodeOffset);
        return new UEEvalResult { Result = UEStmtResult.IteratorPop };
    }

    /// <summary>Where a finished foreach continues: past the IteratorPop its end offset names.</summary>
    private static int LoopEnd(UEFrame f, int endOffset)
    {
        int at = IndexOfOffset(f, endOffset);
        return at < f.Tokens.Count && f.TokenKinds[at] == TokenKind.IteratorPop ? at + 1 : at;
    }

    private void PopIterator(UEFrame f)
    {
        var st = f.IteratorStack;
        if (st.Count == 0) return;
        var it = st[st.Count - 1];
        st.RemoveAt(st.Count - 1);
        if (it.OutRefs != null) Pool.ReleaseOutRefs(it.OutRefs, _noOutRefs);
    }

    // ---- expressions ----

    /// <summary>Evaluates the expression at the frame's cursor and leaves the cursor after it.</summary>
    private object Eval(UEFrame f)
    {
        int i = f.Cursor;
        var tok = f.Tokens[i];
        var kind = f.TokenKinds[i];
        switch (kind)
        {
            case TokenKind.LocalVariable:
            case TokenKind.InstanceVariable:
            case TokenKind.DefaultVariable:
            case TokenKind.NativeParameter:
            case TokenKind.BoolVariable:
            case TokenKind.ArrayElement:
            case TokenKind.DynArrayElement:
            case TokenKind.StructMember:
                return ReadExpr(f, kind);
            case TokenKind.Context:
            case TokenKind.ClassContext:
                return EvalContext(f, (ContextToken)tok, lvalue: false, out _, out _);
            case TokenKind.VirtualFunction:
            case TokenKind.FinalFunction:
            case TokenKind.GlobalFunction:
            case TokenKind.NativeFunction:
                return EvalCall(f, null);
            case TokenKind.IntConst: f.Cursor = i + 1; return ((IntConstToken)tok).Value;
            case TokenKind.FloatConst: f.Cursor = i + 1; return ((FloatConstToken)tok).Value;
            case TokenKind.StringConst: f.Cursor = i + 1; return UEValue.AnsiStringConst(((StringConstToken)tok).Value);
            case TokenKind.UniStringConst: f.Cursor = i + 1; return ((UniStringConstToken)tok).Value;
            case TokenKind.ObjectConst: f.Cursor = i + 1; return ObjectConst((ObjectConstToken)tok);
            case TokenKind.NameConst: f.Cursor = i + 1; return new UEName(((NameConstToken)tok).Name);
            case TokenKind.RotationConst:
            {
                var r = (RotationConstToken)tok;
                f.Cursor = i + 1;
                return new UERotator(r.Pitch, r.Yaw, r.Roll);
            }
            case TokenKind.VectorConst:
            {
                var v = (VectorConstToken)tok;
                f.Cursor = i + 1;
                return new UEVector(v.X, v.Y, v.Z);
            }
            case TokenKind.ByteConst: f.Cursor = i + 1; return ((ByteConstToken)tok).Value;
            case TokenKind.IntConstByte: f.Cursor = i + 1; return (int)((IntConstByteToken)tok).Value;
            case TokenKind.IntZero: f.Cursor = i + 1; return 0;
            case TokenKind.IntOne: f.Cursor = i + 1; return 1;
            case TokenKind.True: f.Cursor = i + 1; return true;
            case TokenKind.False: f.Cursor = i + 1; return false;
            case TokenKind.NoObject: f.Cursor = i + 1; return null;
            case TokenKind.Nothing: f.Cursor = i + 1; return null;
            case TokenKind.Self: f.Cursor = i + 1; return f.Object;
            case TokenKind.Skip:
            case TokenKind.EatString:
            {
                f.Cursor = i + 1;
                object v = Eval(f);
                f.Cursor = tok.EndIndex;
                return v;
            }
            case TokenKind.Conversion:
            {
                f.Cursor = i + 1;
                object v = Eval(f);
                f.Cursor = tok.EndIndex;
                return Convert(((ConversionToken)tok).ConversionType, v);
            }
            case TokenKind.MetaCast:
            {
                f.Cursor = i + 1;
                object v = Eval(f);
                f.Cursor = tok.EndIndex;
                var target = ((MetaCastToken)tok).Class as UClass;
                return v is UClass c && target != null && ClassIsA(c, target.Name) ? c : null;
            }
            case TokenKind.DynamicCast:
            {
                f.Cursor = i + 1;
                object v = Eval(f);
                f.Cursor = tok.EndIndex;
                return DynamicCast(v, ((DynamicCastToken)tok).Class);
            }
            case TokenKind.StructCmpEq:
            case TokenKind.StructCmpNe:
            {
                f.Cursor = i + 1;
                object a = Eval(f);
                object b = Eval(f);
                f.Cursor = tok.EndIndex;
                bool eq = UEValue.StructEquals(a, b);
                return kind == TokenKind.StructCmpEq ? eq : !eq;
            }
            case TokenKind.New:
                return EvalNew(f, tok);
            default:
                throw new NotSupportedException(
                    $"script token {tok.GetType().Name} (0x{tok.OpCode:X2}) at {tok.Position} is not an expression ({f.Object?.Class?.Name}.{f.Func?.Name})");
        }
    }

    /// <summary>The value of a variable expression, read through its lvalue.</summary>
    private object ReadExpr(UEFrame f, TokenKind kind)
    {
        if (kind == TokenKind.InstanceVariable)
        {
            // The engine-special names: Class is the object's class, XLevel the level stand-in,
            // and an actor's unset Level the world's LevelInfo.
            int i = f.Cursor;
            var vt = (VariableToken)f.Tokens[i];
            var pr = PropRefAt(f, i, vt.Object);
            var self = f.Context ?? f.Object;
            if (pr.Special == UEPropRef.ClassProp && self != null) { f.Cursor = i + 1; return self.Class; }
            if (pr.Special == UEPropRef.XLevel) { f.Cursor = i + 1; return XLevel; }
            if (pr.Special == UEPropRef.Level && self != null)
            {
                var lvl = ReadLValue(f, EvalLValue(f, out _));
                return lvl ?? (ClassIsA(self.Class, "Actor") ? GetLevelInfo() : null);
            }
        }
        if (kind == TokenKind.StructMember && !IsLValueAt(f, f.Cursor + 1))
        {
            // A member of a struct value that is no variable (a call's result, say).
            var st = (StructMemberToken)f.Tokens[f.Cursor];
            f.Cursor++;
            object sv = Eval(f);
            f.Cursor = st.EndIndex;
            string member = st.Object?.Name?.ToString();
            object mv = sv is UEObject so && so.IsStruct ? so.GetProp(member) : UEValue.GetStructMember(sv, member);
            return mv ?? ZeroOf(st.Property);
        }
        var lv = EvalLValue(f, out var prop);
        object v = ReadLValue(f, lv);
        if (kind == TokenKind.BoolVariable) return ToBool(v);
        return v ?? ZeroOf(prop);
    }

    /// <summary>Reads through an lvalue, with the engine-special names answered by the VM.</summary>
    private object ReadLValue(UEFrame f, in UELValueRef lv)
    {
        if (_proxyOf.Count > 0 && lv.Kind == UELValueKind.Instance && lv.Target != null && lv.Name != null)
        {
            if (_proxyOf.TryGetValue(lv.Target, out var res) && !lv.Target.Props.ContainsKey(lv.Name))
                return ResourceProp(res, lv.Name);
        }
        return UEValue.ReadLValue(f, lv);
    }

    /// <summary>Resource proxies and the resources they stand for.</summary>
    private static readonly Dictionary<UEObject, UEResourceRef> _proxyOf = new Dictionary<UEObject, UEResourceRef>(UERefComparer<UEObject>.Instance);

    /// <summary>Stores through an lvalue (iterator loop variables, out arguments, assignments).</summary>
    public void WriteLValue(UEFrame frame, UELValueRef lv, object value)
    {
        // The player is recorded wherever script stores it.
        if (lv.Name != null && value is UEObject player && !player.IsStruct
            && string.Equals(lv.Name, "PlayerHarry", StringComparison.OrdinalIgnoreCase))
            PlayerHarry = player;
        UEValue.WriteLValue(frame, lv, value);
    }

    /// <summary>
    /// Builds the lvalue of the variable expression at the cursor (local, instance, default, bool,
    /// array element, struct member, or a member through a context) and leaves the cursor after it.
    /// </summary>
    private UELValueRef EvalLValue(UEFrame f, out UProperty prop)
    {
        int i = f.Cursor;
        var tok = f.Tokens[i];
        prop = null;
        switch (f.TokenKinds[i])
        {
            case TokenKind.LocalVariable:
            case TokenKind.NativeParameter:
            {
                var vt = (VariableToken)tok;
                prop = vt.Property;
                var pr = PropRefAt(f, i, vt.Object);
                f.Cursor = i + 1;
                var vars = f.Variables;
                var lv = new UELValueRef { Kind = UELValueKind.Local, Name = pr.Name };
                if (pr.PropId >= 0)
                {
                    lv.SlotLayout = vars.Layout;
                    lv.Slot = vars.Layout.SlotForProp(pr.PropId);
                }
                return lv;
            }
            case TokenKind.InstanceVariable:
            {
                var vt = (VariableToken)tok;
                prop = vt.Property;
                var pr = PropRefAt(f, i, vt.Object);
                f.Cursor = i + 1;
                return InstanceLValue(f.Context ?? f.Object, pr);
            }
            case TokenKind.DefaultVariable:
            {
                var vt = (VariableToken)tok;
                prop = vt.Property;
                var pr = PropRefAt(f, i, vt.Object);
                f.Cursor = i + 1;
                var self = f.Context ?? f.Object;
                var cls = self?.Class;
                var bag = cls != null ? ClassDefaultsBag(cls) : null;
                return InstanceLValue(bag, pr);
            }
            case TokenKind.BoolVariable:
                f.Cursor = i + 1;
                return EvalLValue(f, out prop);
            case TokenKind.ArrayElement:
            case TokenKind.DynArrayElement:
            {
                f.Cursor = i + 1;
                int index = ToInt(Eval(f));
                var arr = EvalLValue(f, out prop);
                object list = ReadLValue(f, arr);
                if (list is not IList l)
                {
                    // A static array not stored yet is materialized at its declared size.
                    l = prop != null && prop.ArrayDim > 1 ? UEObject.ZeroStaticArray(prop) : new List<object>();
                    WriteLValue(f, arr, l);
                }
                if (f.TokenKinds[i] == TokenKind.DynArrayElement)
                    while (l.Count <= index && index >= 0) l.Add(ZeroOf(prop));
                f.Cursor = tok.EndIndex;
                return new UELValueRef { Kind = UELValueKind.ArrayIndex, ListTarget = l, IntIndex = index, Name = arr.Name };
            }
            case TokenKind.StructMember:
            {
                var st = (StructMemberToken)tok;
                prop = st.Property;
                string member = st.Object?.Name?.ToString();
                f.Cursor = i + 1;
                var parent = EvalLValue(f, out _);
                f.Cursor = tok.EndIndex;
                // A struct held as an object is changed in place; value structs (vector, rotator,
                // plane) are read, changed and written back through the parent.
                if (ReadLValue(f, parent) is UEObject so && so.IsStruct)
                    return new UELValueRef { Kind = UELValueKind.Instance, Target = so, Name = member };
                return new UELValueRef { Kind = UELValueKind.StructMember, Name = member, ParentRef = parent };
            }
            case TokenKind.Context:
            case TokenKind.ClassContext:
            {
                EvalContext(f, (ContextToken)tok, lvalue: true, out var lv, out prop);
                return lv;
            }
            default:
                throw new NotSupportedException(
                    $"script token {tok.GetType().Name} (0x{tok.OpCode:X2}) at {tok.Position} is not a variable ({f.Object?.Class?.Name}.{f.Func?.Name})");
        }
    }

    /// <summary>An instance-variable lvalue of an object, by the token's property binding.</summary>
    private UELValueRef InstanceLValue(UEObject target, UEPropRef pr)
    {
        var lv = new UELValueRef { Kind = UELValueKind.Instance, Target = target, Name = pr.Name };
        if (target == null) return lv;
        if (pr.PropId >= 0)
        {
            lv.SlotLayout = target.Props.Layout;
            lv.Slot = target.Props.Layout.SlotForProp(pr.PropId);
        }
        return lv;
    }

    /// <summary>
    /// EX_Context / EX_ClassContext: the object expression, then the member expression evaluated on
    /// that object (a class stands for its default object, a resource for its proxy). A None object
    /// skips the member and gives its zero.
    /// </summary>
    private object EvalContext(UEFrame f, ContextToken tok, bool lvalue, out UELValueRef lv, out UProperty prop)
    {
        lv = default;
        prop = null;
        f.Cursor = tok.Index + 1;
        object o;
        var saved = f.Context;
        // The object expression is evaluated in the current context.
        o = Eval(f);
        int member = f.Cursor;
        UEObject target = ContextTarget(o);
        if (target == null)
        {
            // Accessed None: the member is not evaluated.
            f.Cursor = f.Tokens[member].EndIndex;
            f.Cursor = Math.Max(f.Cursor, tok.EndIndex);
            return null;
        }
        f.Context = target;
        try
        {
            if (lvalue)
            {
                lv = EvalLValue(f, out prop);
                return null;
            }
            return Eval(f);
        }
        finally
        {
            f.Context = saved;
            f.Cursor = tok.EndIndex;
        }
    }

    /// <summary>The object a context value stands for: a class its default object, a resource its proxy.</summary>
    private UEObject ContextTarget(object o) => o switch
    {
        UEObject uo => uo,
        UClass c => ClassDefaultsBag(c),
        UEResourceRef r => ProxyFor(r),
        _ => null,
    };

    private UEObject ProxyFor(UEResourceRef r)
    {
        var p = ResourceProxy(r);
        _proxyOf[p] = r;
        return p;
    }

    /// <summary>EX_New: a new non-actor object of the class, named and given its defaults.</summary>
    private object EvalNew(UEFrame f, Token tok)
    {
        f.Cursor = tok.Index + 1;
        object outer = Eval(f);
        object name = Eval(f);
        Eval(f); // flags
        object cls = Eval(f);
        f.Cursor = tok.EndIndex;
        if (cls is not UClass c) return null;
        var o = new UEObject { Class = c, Interp = this, OuterPath = (outer as UEObject)?.GetProp(PK.Name)?.ToString() ?? "Transient" };
        o.LoadDefaults();
        string n = NameText(name);
        if (string.IsNullOrEmpty(n) || string.Equals(n, "None", StringComparison.OrdinalIgnoreCase))
            n = UELevelRuntime.MintObjectName(c.Name, () =>
            {
                int k = ClassUnique.TryGetValue(c, out int t) ? t : 0;
                ClassUnique[c] = k + 1;
                return k;
            }, TransientObjectNames);
        o.Props["Name"] = new UEName(n);
        return o;
    }

    private static readonly Dictionary<Token, object> _constCache = new Dictionary<Token, object>(UERefComparer<Token>.Instance);

    /// <summary>An object literal as a runtime value: a class as itself, a mesh or other resource as a resource reference.</summary>
    private static object ObjectConst(ObjectConstToken tok)
    {
        lock (_constCache)
        {
            if (_constCache.TryGetValue(tok, out var v)) return v;
            v = ObjectValue(tok.Object);
            _constCache[tok] = v;
            return v;
        }
    }

    private static object ObjectValue(UObject o)
    {
        if (o == null) return null;
        if (o is UClass c) return Canonical(c);
        var mesh = UEObject.MeshLiteralRef(o);
        if (!ReferenceEquals(mesh, o)) return mesh;
        string cls = o.ImportTable?.ClassName?.ToString() ?? o.Class?.Name?.ToString() ?? "Object";
        return new UEResourceRef(cls, o.Name.ToString(), o.GetPath());
    }

    /// <summary>Class(expr): the object when it is of the class (by name, along the canonical chain), else None.</summary>
    private static object DynamicCast(object v, UObject target)
    {
        string name = target?.Name?.ToString();
        if (v == null || name == null) return null;
        return v switch
        {
            UEObject o => ClassIsA(o.Class, name) ? o : null,
            UClass c => string.Equals(name, "Class", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, "Object", StringComparison.OrdinalIgnoreCase) ? c : null,
            UEResourceRef r => ClassIsA(FindClass(r.Class), name) ? r : null,
            _ => null,
        };
    }

    // ---- conversions ----

    /// <summary>The UE1 conversion tokens 0x39-0x59.</summary>
    private object Convert(byte type, object v) => type switch
    {
        0x39 => UEValue.RotatorToVector(AsRotator(v)),
        0x3A => (int)AsByte(v),
        0x3B => AsByte(v) != 0,
        0x3C => (float)AsByte(v),
        0x3D => AsByte(ToInt(v)),
        0x3E => ToInt(v) != 0,
        0x3F => (float)ToInt(v),
        0x40 => (byte)(ToBool(v) ? 1 : 0),
        0x41 => ToBool(v) ? 1 : 0,
        0x42 => ToBool(v) ? 1f : 0f,
        0x43 => UEValue.FloatToByte(AsFloat(v)),
        0x44 => UEValue.FloatToInt(AsFloat(v)),
        0x45 => AsFloat(v) != 0f,
        0x47 => v != null,
        0x48 => !string.Equals(NameText(v) ?? "None", "None", StringComparison.OrdinalIgnoreCase),
        0x49 => (byte)UEValue.LeadingAtoi(v as string ?? ""),
        0x4A => UEValue.LeadingAtoi(v as string ?? ""),
        0x4B => StringToBool(v as string ?? ""),
        0x4C => UEValue.LeadingAtof(v as string ?? ""),
        0x4D => UEValue.StringToVector(v as string ?? ""),
        0x4E => UEValue.StringToRotator(v as string ?? ""),
        0x4F => UEValue.VectorToBool(AsVector3(v)),
        0x50 => UEValue.RotatorFromVector(AsVector3(v)),
        0x51 => AsRotator(v) is var r && (r.Pitch != 0 || r.Yaw != 0 || r.Roll != 0),
        0x52 => AsByte(v).ToString(CultureInfo.InvariantCulture),
        0x53 => ToInt(v).ToString(CultureInfo.InvariantCulture),
        0x54 => ToBool(v) ? "True" : "False",
        0x55 => FloatString(AsFloat(v)),
        0x56 => ObjectString(v),
        0x57 => NameText(v) ?? "None",
        0x58 => VectorString(AsVector3(v)),
        0x59 => RotatorString(AsRotator(v)),
        _ => throw new NotSupportedException($"script conversion 0x{type:X2}"),
    };

    /// <summary>(bool)string: "True" in any case, or a leading integer other than 0.</summary>
    private static bool StringToBool(string s)
        => string.Equals(s, "True", StringComparison.OrdinalIgnoreCase) || UEValue.LeadingAtoi(s) != 0;

    /// <summary>Script float text: six decimals (%f).</summary>
    internal static string FloatString(float f) => ((double)f).ToString("F6", CultureInfo.InvariantCulture);

    internal static string VectorString(UEVector v) => FloatString(v.x) + "," + FloatString(v.y) + "," + FloatString(v.z);

    internal static string RotatorString(UERotator r)
        => r.Pitch.ToString(CultureInfo.InvariantCulture) + "," + r.Yaw.ToString(CultureInfo.InvariantCulture) + ","
           + r.Roll.ToString(CultureInfo.InvariantCulture);

    /// <summary>Script object text: the path name, None for no object.</summary>
    internal static string ObjectString(object v) => v switch
    {
        null => "None",
        UEObject o => o.OuterPath != null ? o.OuterPath + "." + o.GetProp(PK.Name) : o.GetProp(PK.Name)?.ToString() ?? "None",
        UClass c => c.GetPath(),
        UEResourceRef r => r.ObjectPath ?? r.Name,
        _ => v.ToString(),
    };

    /// <summary>The text of a name value, null for none.</summary>
    internal static string NameText(object v) => v switch
    {
        null => null,
        UEName n => n.Value,
        string s => s,
        UName un => un.ToString(),
        _ => v.ToString(),
    };

    /// <summary>Any value as script text (string coercion).</summary>
    internal static string ScriptString(object v) => v switch
    {
        null => "",
        string s => s,
        float fl => FloatString(fl),
        bool b => b ? "True" : "False",
        int or byte => System.Convert.ToString(v, CultureInfo.InvariantCulture),
        UEVector vec => VectorString(vec),
        UERotator rot => RotatorString(rot),
        UEName n => n.Value,
        UEObject or UClass or UEResourceRef => ObjectString(v),
        _ => v.ToString(),
    };

    // ---- property types ----

    /// <summary>The zero value of a property's type (null for objects and unknown types).</summary>
    internal static object ZeroOf(UProperty p) => p switch
    {
        null => null,
        _ when p.ArrayDim > 1 => null,
        UBoolProperty => false,
        UByteProperty => (byte)0,
        UIntProperty => 0,
        UFloatProperty => 0f,
        UStrProperty or UStringProperty => "",
        UNameProperty => new UEName("None"),
        UStructProperty sp => StructZero(sp),
        _ => null,
    };

    private static object StructZero(UStructProperty sp)
    {
        string n = sp.Struct?.Name?.ToString();
        if (string.Equals(n, "Vector", StringComparison.OrdinalIgnoreCase)) return UEVector.zero;
        if (string.Equals(n, "Rotator", StringComparison.OrdinalIgnoreCase)) return new UERotator(0, 0, 0);
        if (string.Equals(n, "Plane", StringComparison.OrdinalIgnoreCase)) return new UEPlane(UEVector.zero, 0f);
        return null;
    }

    /// <summary>A value converted to a property's type (assignment, parameters, return values).</summary>
    internal static object Coerce(object v, UProperty p)
    {
        if (p == null || p.ArrayDim > 1) return v;
        switch (p)
        {
            case UBoolProperty: return ToBool(v);
            case UByteProperty: return v is byte ? v : AsByte(v);
            case UIntProperty: return v is int ? v : v is float fl ? UEValue.FloatToInt(fl) : ToInt(v);
            case UFloatProperty: return v is float ? v : AsFloat(v);
            case UStrProperty:
            case UStringProperty: return v as string ?? ScriptString(v);
            case UNameProperty: return v is UEName || v == null ? v ?? new UEName("None") : new UEName(NameText(v));
            case UStructProperty sp:
                if (v == null) return StructZero(sp);
                return v;
            default: return v;
        }
    }
}
