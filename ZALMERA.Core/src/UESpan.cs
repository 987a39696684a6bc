using System.Collections.Generic;

namespace ZALMERA.UEScript;

/// <summary>
/// One x-interval on a screen line, linked to the next interval later on the same line.
/// </summary>
public sealed class UESpan
{
    /// <summary>The first x of the interval.</summary>
    public int Start;

    /// <summary>One past the last x of the interval.</summary>
    public int End;

    /// <summary>The interval on the same line that follows this one, ascending.</summary>
    public UESpan Next;
}

/// <summary>
/// A descriptor arena: the storage behind one core's spans, buffers and line indices. Slots are
/// handed out by index (<c>_nSpans</c>, <c>_nBufs</c>) and reused after a reset, with the fields
/// rewritten on every hand-out. Reset is logically freeing everything.
/// </summary>
public sealed class UESpanArena
{
    private readonly List<UESpan> _spans = new();
    private readonly List<UESpanBuffer> _bufs = new();
    private readonly Dictionary<int, Bucket> _index = new();
    private int _nSpans, _nBufs;

    /// <summary>Logical <c>ResetArena()</c>.</summary>
    public void Reset()
    {
        // Only the counters go back to zero and no storage is freed, so any span, buffer or index
        // handed out before a reset is handed out again afterwards and must no longer be held.
        _nSpans = 0;
        _nBufs = 0;
        foreach (Bucket b in _index.Values) b.N = 0;
    }

    /// <summary>Logical <c>AllocSpan</c>: reuse a slot (all fields rewritten), or mint one.</summary>
    public UESpan Span(int start, int end, UESpan next)
    {
        UESpan s;
        // Every field of a reused slot is rewritten below, so a stale Next from an earlier frame
        // never stays linked.
        if (_nSpans < _spans.Count) s = _spans[_nSpans];
        else _spans.Add(s = new UESpan());
        _nSpans++;
        s.Start = start;
        s.End = end;
        s.Next = next;
        return s;
    }

    /// <summary>Logical <c>AllocBuffer</c>: reuse a buffer slot with its fields reset, or mint one.</summary>
    public UESpanBuffer Buffer()
    {
        UESpanBuffer b;
        if (_nBufs < _bufs.Count) b = _bufs[_nBufs];
        else _bufs.Add(b = new UESpanBuffer());
        _nBufs++;
        b.StartY = b.EndY = b.ValidLines = 0;
        b.Index = System.Array.Empty<UESpan>();
        b.Arena = this;
        return b;
    }

    /// <summary>Logical <c>AllocIndex(length)</c> (cleared, one pool per length).</summary>
    public UESpan[] Index(int length)
    {
        // Length zero returns the shared empty array and creates no pool.
        if (length == 0) return System.Array.Empty<UESpan>();
        if (!_index.TryGetValue(length, out Bucket? bu)) _index[length] = bu = new Bucket();
        UESpan[] seq;
        if (bu.N < bu.L.Count)
        {
            seq = bu.L[bu.N];
            // A reused array still holds the span references from its last use, so it is cleared
            // before it is handed out.
            System.Array.Clear(seq);
        }
        else
        {
            bu.L.Add(seq = new UESpan[length]);
        }
        bu.N++;
        return seq;
    }

    private sealed class Bucket
    {
        public int N;
        public readonly List<UESpan[]> L = new();
    }
}
