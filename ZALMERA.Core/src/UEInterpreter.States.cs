using System;
using System.Collections.Generic;
using System.IO;
using ZALMERA.Core;
using UELib;
using UELib.Core;
using UELib.Flags;
using static UELib.Core.UStruct.UByteCodeDecompiler;

namespace ZALMERA.UEScript;

/// <summary>
/// The state machine: GotoState with EndState and BeginState, labels, running state code until a
/// latent native or Stop, and the rebuild of a saved state frame.
/// </summary>
public partial class UEInterpreter
{
    private static bool IsNone(string name)
        => string.IsNullOrEmpty(name) || string.Equals(name, "None", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A state frame for the object in the given state (null: no state), with the state's code,
    /// no code running (cursor at the end), the probe mask of the class and state, and no latent
    /// action. Outside any state every probe is on (as with no frame at all): an event the class
    /// does not declare has no function to call anyway, and Disable can still clear a bit.
    /// </summary>
    private static UEFrame NewStateFrame(UEObject obj, UState state)
    {
        var f = new UEFrame { Object = obj, Context = obj, Func = state };
        if (state != null)
        {
            BindScript(f, state);
            f.Cursor = f.Tokens.Count;
        }
        f.ProbeMask = state != null ? UEProbe.MaskFor(obj.Class, state) : UEProbe.All;
        return f;
    }

    /// <summary>The object's state frame, made (with no state) on first need, as every scripted object has one.</summary>
    private static UEFrame StateFrameOf(UEObject obj)
    {
        if (obj.StateFrame == null && !obj.IsStruct && obj.Class != null)
            obj.StateFrame = NewStateFrame(obj, null);
        return obj.StateFrame;
    }

    /// <summary>
    /// UE1 GotoState: EndState to the old state (unless already inside it), the new state's frame
    /// with its probe mask, BeginState, then the label (Begin when none). A null or None state leaves
    /// the state; "Auto" enters the class's auto state. Preempted when EndState or BeginState moved
    /// the object elsewhere.
    /// </summary>
    public GotoStateResult GotoStateCore(UEObject obj, string state, string label = null)
    {
        if (obj == null) return GotoStateResult.NotFound;
        StateFrameOf(obj);
        string oldState = IsNone(obj.CurrentStateName) ? null : obj.CurrentStateName;
        UState node = IsNone(state) ? null : FindState(obj.Class, state);
        string newState = node?.Name?.ToString();
        bool changing = !string.Equals(newState ?? "", oldState ?? "", StringComparison.OrdinalIgnoreCase);

        if (oldState != null && changing && !obj.InEndState && IsProbing(obj, "EndState"))
        {
            obj.StateChangedFlag = false;
            obj.InEndState = true;
            try
            {
                var end = FindEventFunction(obj, "EndState");
                if (end != null) Invoke(obj, end);
            }
            finally
            {
                obj.InEndState = false;
            }
            if (obj.StateChangedFlag) return GotoStateResult.Preempted;
        }

        var f = NewStateFrame(obj, node);
        obj.StateFrame = f;
        obj.CurrentStateName = newState;
        if (node != null) PositionAtLabel(obj, f, label);

        if (newState != null && changing && IsProbing(obj, "BeginState"))
        {
            obj.StateChangedFlag = false;
            var begin = FindEventFunction(obj, "BeginState");
            if (begin != null) Invoke(obj, begin);
            if (obj.StateChangedFlag) return GotoStateResult.Preempted;
        }
        if (newState == null) return GotoStateResult.NotFound;
        obj.StateChangedFlag = true;
        return GotoStateResult.Success;
    }

    /// <summary>
    /// Positions the state code at a label of the current state or its super states; null or None
    /// means Begin. A missing label stops the state code. Clears any latent action.
    /// </summary>
    public void GotoLabel(UEObject obj, string label)
    {
        var sf = obj?.StateFrame;
        if (sf == null) return;
        var node = (string.IsNullOrEmpty(obj.CurrentStateName) ? null : FindState(obj.Class, obj.CurrentStateName)) ?? sf.Func as UState;
        if (sf.InRun)
        {
            // The frame is inside a statement: the code continues on a new frame, which Run takes up.
            var nf = NewStateFrame(obj, node);
            nf.ProbeMask = sf.ProbeMask;
            obj.StateFrame = sf = nf;
        }
        sf.LatentState = LatentRunState.Continue;
        sf.SleepTimeLeft = 0f;
        PositionAtLabel(obj, sf, label);
    }

    /// <summary>Moves a state frame to a label, onto the code of the (super) state that holds it.</summary>
    private void PositionAtLabel(UEObject obj, UEFrame sf, string label)
    {
        var start = (string.IsNullOrEmpty(obj.CurrentStateName) ? null : FindState(obj.Class, obj.CurrentStateName)) ?? sf.Func as UState;
        int index = LabelIndex(start, sf, label, out var source);
        if (source != null && !ReferenceEquals(source, sf.Func))
        {
            sf.Func = source;
            BindScript(sf, source);
        }
        sf.Cursor = source != null ? index : sf.Tokens?.Count ?? 0;
    }

    /// <summary>
    /// The token index of a label (Begin for none) in the state or its super states, and
    /// the state whose code holds it; the end of the code when not found.
    /// </summary>
    private static int LabelIndex(UState start, UEFrame f, string label, out UState source)
    {
        string find = IsNone(label) ? "Begin" : label;
        for (UStruct s = start; s is UState st && s is not UClass; s = s.Super)
        {
            if (st.LabelTableOffset < 0) continue;
            var script = ScriptOf(st);
            if (!script.OffsetToIndex.TryGetValue(st.LabelTableOffset, out int ti) || ti >= script.Tokens.Count
                || script.Tokens[ti] is not LabelTableToken table)
                continue;
            foreach (var e in table.Labels)
            {
                if (!string.Equals(e.Name?.ToString(), find, StringComparison.OrdinalIgnoreCase)) continue;
                if (!script.OffsetToIndex.TryGetValue(e.CodeOffset, out int at))
                    throw new InvalidOperationException($"label {find} of state {st.Name} points to offset {e.CodeOffset}, which starts no token");
                source = st;
                return at;
            }
        }
        source = null;
        return f.Tokens?.Count ?? 0;
    }

    /// <summary>
    /// Runs state code from the frame's cursor until a latent native, Stop, the end of the code, the
    /// object's destruction, or a state change with no code to run. A GotoState or label jump made
    /// meanwhile continues on the object's new frame.
    /// </summary>
    public void Run(UEFrame stateFrame, string stateName)
    {
        var sf = stateFrame;
        var obj = sf?.Object;
        if (obj == null) return;
        while (sf.Tokens != null && sf.Cursor < sf.Tokens.Count && sf.LatentState == LatentRunState.Continue && !obj.Destroyed)
        {
            UEEvalResult r;
            sf.InRun = true;
            try
            {
                r = ExecStatement(sf);
            }
            finally
            {
                sf.InRun = false;
            }
            if (!ReferenceEquals(obj.StateFrame, sf))
            {
                // GotoState or a label jump from inside the statement.
                sf = obj.StateFrame;
                if (sf == null) return;
                continue;
            }
            switch (r.Result)
            {
                case UEStmtResult.Stop:
                    sf.LatentState = LatentRunState.Stop;
                    sf.Cursor = sf.Tokens.Count;
                    return;
                case UEStmtResult.Return:
                    sf.Cursor = sf.Tokens.Count;
                    return;
                case UEStmtResult.GotoLabel:
                    GotoLabel(obj, r.Label);
                    sf = obj.StateFrame;
                    break;
            }
        }
    }

    /// <summary>
    /// Rebuilds an object's state frame from a save: the state found in its class, the cursor at the
    /// saved code offset (-1: the end), the probe mask, the latent action and its time, and the frame
    /// variables. A state or offset that does not match the loaded scripts throws InvalidDataException.
    /// Saves before version 3 hold the token index instead of the code offset.
    /// </summary>
    public void RestoreStateFrame(UEObject obj, string stateName, string stateClassName, int codeOffset, ulong probeMask,
        LatentRunState latent, float latentTime, Dictionary<string, object> frameVars, bool v3)
    {
        if (obj == null) throw new ArgumentNullException(nameof(obj));
        // The class that declares the state: the object's class or one of its supers.
        UClass cls = null;
        for (var c = Canonical(obj.Class); c != null && cls == null; c = CanonicalSuper(c))
            if (string.Equals(c.Name?.ToString(), stateClassName, StringComparison.OrdinalIgnoreCase)) cls = c;
        cls ??= FindClass(stateClassName)
            ?? throw new InvalidDataException($"saved state frame: class {stateClassName} of state {stateName} is not loaded");
        var node = OwnState(cls, stateName) ?? FindState(cls, stateName);
        if (node == null)
            throw new InvalidDataException($"saved state frame: class {stateClassName} has no state {stateName}");
        var f = NewStateFrame(obj, node);
        if (codeOffset == -1)
            f.Cursor = f.Tokens.Count;
        else if (!v3)
        {
            // Before version 3 the frame was saved by its token index.
            if (codeOffset < 0 || codeOffset > f.Tokens.Count)
                throw new InvalidDataException(
                    $"saved state frame: token #{codeOffset} outside {stateClassName}.{stateName} ({f.Tokens.Count} tokens)");
            f.Cursor = codeOffset;
        }
        else if (f.OffsetToIndex.TryGetValue(codeOffset, out int at) && at < f.Tokens.Count)
            f.Cursor = at;
        else
            throw new InvalidDataException(
                $"saved state frame: offset {codeOffset} starts no token in {stateClassName}.{stateName} ({f.Tokens.Count} tokens)");
        f.ProbeMask = probeMask;
        f.LatentState = latent;
        f.SleepTimeLeft = latentTime;
        if (frameVars != null)
            foreach (var kv in frameVars)
                f.Variables[kv.Key] = kv.Value;
        obj.StateFrame = f;
    }
}
