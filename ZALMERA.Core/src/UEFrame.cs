using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// A UnrealScript call frame: the mutable per-entry state of a function body — its object,
/// context, function, locals, token list, cursor, iterators and latent state — packaged so
/// that a call can suspend and resume later on the same frame.
/// </summary>
public class UEFrame
{
    /// <summary>
    /// The frame's named storage. It materializes on first use.
    /// </summary>
    private UEProps? _vars;

    /// <summary>The pool's spare storage: emptied, ready to be re-bound for the next function this frame runs.</summary>
    private UEProps? _spareVars;

    /// <summary>Armed by pool verification: this frame has gone back to the pool and must not be used.</summary>
    internal bool PoolReleased;
    /// <summary>
    /// Set through Tokens, never directly, so the parallel caches are dropped with it.
    /// </summary>
    private List<UStruct.UByteCodeDecompiler.Token>? _tokens;

    /// <summary>
    /// Per-call property references, parallel to Tokens. They live on the frame, never on the
    /// shared tokens, and are dropped whenever Tokens is replaced.
    /// </summary>
    internal UEPropRef[]? PropRefs;

    /// <summary>
    /// Per-token handler and kind caches, parallel to Tokens and dropped whenever Tokens is replaced.
    /// </summary>
    internal UETokenHandler[]? HandlerCache;
    internal UEInterpreter.TokenKind[]? TokenKinds;
    internal object? HandlerOwner;

    public UEObject? Object;
    public UEObject? Context;
    public UELib.Core.UClass? ClassContext;
    public UStruct? Func;
    public UEProps Variables
    {
        get
        {
            // The check runs only when pool verification is on.
            if (UEVmPool.Verify && PoolReleased)
                UEVmPool.LateRead(this, "Variables");
            // Built from Func at the first read, so Func must already be set by then.
            return _vars ?? (_vars = NewVariables());
        }
    }

    /// <summary>
    /// The property bag for the frame's function: the pool's spare one when there is one, re-bound
    /// to the function's layout, a new one otherwise. Static arrays are materialized before use.
    /// </summary>
    private UEProps NewVariables()
    {
        var p = _spareVars;
        // Taken before use, so the same bag is never bound to two functions.
        _spareVars = null;
        if (p == null)
            p = new UEProps(UEPropLayout.ForStruct(Func));
        else
            p.ResetForReuse(UEPropLayout.ForStruct(Func));
        p.MaterializeStaticArrays();
        return p;
    }

    /// <summary>
    /// Prepares the frame for the pool: drops every reference it owns so that it compares
    /// equal to a new frame, keeping only its emptied storage as the spare bag and its emptied
    /// iterator list.
    /// </summary>
    internal void ResetForPool()
    {
        Object = null;
        Context = null;
        ClassContext = null;
        Func = null;
        if (_vars != null)
        {
            // Emptied against its own layout. NewVariables re-binds it to the next function's
            // layout.
            _vars.ResetForReuse(_vars.Layout);
            _spareVars = _vars;
            _vars = null;
        }
        // Assigned through the property, so PropRefs, HandlerCache and TokenKinds are dropped too.
        Tokens = null;
        HandlerOwner = null;
        OffsetToIndex = null;
        Cursor = 0;
        // Every field must end up equal to a new frame's value. CheckFresh compares all of them.
        ProbeMask = ulong.MaxValue;
        LatentState = LatentRunState.Continue;
        ReturnValue = null;
        InRun = false;
        // The list object is kept for reuse and only emptied.
        _iterators?.Clear();
        SleepTimeLeft = 0f;
    }

    /// <summary>Drop the local storage entirely.</summary>
    public void ResetVariables() => _vars = null;
    public List<UStruct.UByteCodeDecompiler.Token>? Tokens
    {
        get => _tokens;
        set
        {
            _tokens = value;
            // Every per-call cache derived from the old token list parallels it by position.
            PropRefs = null;
            HandlerCache = null;
            TokenKinds = null;
        }
    }

    public Dictionary<int, int>? OffsetToIndex;
    public int Cursor;

    // The frame's active iterators, created on first use.
    private List<UEIterator>? _iterators;
    public List<UEIterator> IteratorStack => _iterators ??= new();

    /// <summary>The frame's probe mask; all bits set on a fresh frame.</summary>
    public ulong ProbeMask = ulong.MaxValue;

    // Latent/frame state.
    public LatentRunState LatentState;
    public float SleepTimeLeft;

    public bool InRun;

    public object? ReturnValue;
}
