namespace ZALMERA.UEScript;

/// <summary>
/// An OcIterator's per-iteration enumerator: it holds the loop variable's lvalue, the output
/// references, the loop's end offset and the cursor of the body's top, and advances once per
/// iteration through MoveNext. The enumerator lives on the frame, so latent iteration works.
/// </summary>
public abstract class UEIterator
{
    public UELValueRef LoopVar;
    /// <summary>
    /// Must be assigned by whoever creates the iterator. The null! only satisfies the nullable
    /// check.
    /// </summary>
    public List<UELValueRef?> OutRefs = null!;
    public int EndOffset;
    public int BodyTopCursor;

    public abstract bool MoveNext(UEInterpreter interp, UEFrame frame);
}
