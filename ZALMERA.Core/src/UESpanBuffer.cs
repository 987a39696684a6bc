using System;

namespace ZALMERA.UEScript;

/// <summary>
/// A horizontal screen buffer (vertical range <c>StartY</c>..<c>EndY</c>, one span list per
/// line). A line is its <see cref="UESpan"/> list head in <see cref="Index"/>.
/// </summary>
public sealed class UESpanBuffer
{
    /// <summary>The vertical range (end exclusive) and the count of spans held.</summary>
    public int StartY, EndY, ValidLines;

    /// <summary>The logical line index (screen row <c>StartY+i</c> at <c>Index[i]</c>).</summary>
    public UESpan[] Index = System.Array.Empty<UESpan>();

    /// <summary>The owning arena, or null for a standalone buffer.</summary>
    public UESpanArena? Arena;

    /// <summary>
    /// Without an arena, spans and indices are plain allocations that the arena's reset never
    /// reclaims.
    /// </summary>
    private UESpan NewSpan(int start, int end, UESpan? next = null) =>
        Arena is { } ar ? ar.Span(start, end, next)
                        : new UESpan { Start = start, End = end, Next = next };

    private UESpan[] NewIndex(int length) => Arena is { } ar ? ar.Index(length) : new UESpan[length];

    /// <summary>Logical <c>CreateSibling()</c>: a scratch buffer belonging to the same core.</summary>
    public UESpanBuffer Sibling() => Arena is { } ar ? ar.Buffer() : new UESpanBuffer();

    /// <summary>Logical <c>GetSpan(y)</c>; must be only called with valid indices (preconditions).</summary>
    public UESpan Line(int y) => Index[y - StartY];

    /// <summary>Fresh index for <c>startY</c>..<c>endY</c> (no spans).</summary>
    public void AllocIndex(int startY, int endY)
    {
        StartY = startY;
        EndY = endY;
        ValidLines = 0;
        // An inverted range gives an empty index. An equal range also gives one, through the
        // length-zero case of the arena.
        Index = endY < startY ? System.Array.Empty<UESpan>() : NewIndex(endY - startY);
    }

    /// <summary>Full-width span on every line of a fresh screen-sized clip index.</summary>
    public void AllocIndexForScreen(int sizeX, int sizeY)
    {
        StartY = 0;
        EndY = sizeY;
        ValidLines = sizeY;
        Index = NewIndex(sizeY);
        // One full-width span per row, so ValidLines counts exactly sizeY spans.
        for (int i = 0; i < sizeY; i++) Index[i] = NewSpan(0, sizeX);
    }

    /// <summary>Copy of the same vertical range; the lines' lists are shared, not copied
    /// (FSpanBuffer::CopyIndexFrom).</summary>
    public void CopyIndexFrom(UESpanBuffer src)
    {
        StartY = src.StartY;
        EndY = src.EndY;
        // Only the line heads are copied. Both buffers then point at the same span nodes, so
        // MergeWith widening a node or CopyFromRasterUpdate trimming one changes both buffers.
        UESpan[] seq = NewIndex(src.Index.Length);
        System.Array.Copy(src.Index, seq, seq.Length);
        Index = seq;
    }

    /// <summary>
    /// Fill this buffer with the parts of <c>src</c>'s spans that lie inside the raster interval
    /// of each line (one half-open (start,end) pair per line from <c>y0</c>). <c>src</c> is not
    /// changed. Lines outside the overlap become empty. Returns whether any span was produced.
    /// Port of FSpanBuffer::CopyFromRaster.
    /// </summary>
    public bool CopyFromRaster(UESpanBuffer src, int y0, int y1, (int Start, int End)[] raster)
    {
        bool any = false;
        // Clamp the raster rows to the rows src covers. For example, src 10..50 with raster rows
        // 0..30 gives 10..30. This buffer's own range must contain the clamped rows, and the
        // raster needs one entry per row from y0.
        int py0 = src.StartY > y0 ? src.StartY : y0;
        int py1 = y1 > src.EndY ? src.EndY : y1;
        if (py1 <= py0)
        {
            // the raster misses this buffer entirely
            for (int i = 0; i < EndY - StartY; i++) Index[i] = null!;
            return false;
        }

        for (int i = StartY; i < py0; i++) Index[i - StartY] = null!;
        for (int y = py0; y < py1; y++)
        {
            var (rsx, rex) = raster[y - y0];
            UESpan span = src.Index[y - src.StartY], newSpan = null!, last = null!;

            // appends one span to the line being built
            void Add(int a, int b)
            {
                UESpan s = NewSpan(a, b, null);
                if (last == null) newSpan = s; else last.Next = s;
                last = s;
                // ValidLines goes up once per span added, not once per line.
                ValidLines++;
                any = true;
            }

            if (span != null && rsx < rex)
            {
                // skip source spans until one reaches past the raster start
                while (span != null && rsx >= span.End) span = span.Next;
                if (span != null)
                {
                    // If the raster starts at or before span.Start, the loop below takes the span
                    // from its own start.
                    if (rsx > span.Start)
                    {
                        // the raster starts inside this span
                        Add(rsx, rex <= span.End ? rex : span.End);
                        span = span.Next;
                    }
                    while (span != null)
                    {
                        // This is the last span the raster reaches. It is clipped at rex, or
                        // skipped if it starts at or after rex.
                        if (rex < span.End)
                        {
                            if (span.Start < rex) Add(span.Start, rex);
                            break;
                        }
                        Add(span.Start, span.End);
                        span = span.Next;
                    }
                }
            }

            Index[y - StartY] = newSpan;
        }
        for (int i = py1; i < EndY; i++) Index[i - StartY] = null!;
        return any;
    }

    /// <summary>
    /// Like <see cref="CopyFromRaster"/>, but also removes the covered parts from <c>src</c>:
    /// this buffer receives the parts of <c>src</c>'s spans inside each line's raster interval,
    /// and <c>src</c> keeps only what lies outside it. Port of FSpanBuffer::CopyFromRasterUpdate.
    /// </summary>
    public bool CopyFromRasterUpdate(UESpanBuffer src, int y0, int y1, (int Start, int End)[] raster)
    {
        // Unlike CopyFromRaster, this version requires the whole raster range to lie inside this
        // buffer's range.
        if (y0 < StartY || EndY < y1)
        {
            throw new InvalidOperationException(
                $"FSpanBuffer::CopyFromRasterUpdate: Illegal span range <{StartY},{EndY}> <{y0},{y1}>");
        }
        bool any = false;
        int py0 = src.StartY > y0 ? src.StartY : y0;
        int py1 = y1 > src.EndY ? src.EndY : y1;
        if (py1 <= py0)
        {
            for (int i = 0; i < EndY - StartY; i++) Index[i] = null!;
            return false;
        }

        for (int i = StartY; i < py0; i++) Index[i - StartY] = null!;
        for (int y = py0; y < py1; y++)
        {
            var (rsx, rex) = raster[y - y0];
            int li = y - src.StartY;
            // prev trails span so that removed nodes can be unlinked from src's line.
            UESpan span = src.Index[li], prev = null!, newSpan = null!, last = null!;

            void Add(int a, int b)
            {
                UESpan s = NewSpan(a, b, null);
                if (last == null) newSpan = s; else last.Next = s;
                last = s;
                ValidLines++;
                any = true;
            }
            void Unlink(UESpan node)
            {
                if (prev == null) src.Index[li] = node.Next;
                else prev.Next = node.Next;
            }
            if (span != null && rsx < rex)
            {
                while (span != null && span.End <= rsx) { prev = span; span = span.Next; }
                if (span != null)
                {
                    bool finished = false;
                    if (span.Start < rsx)
                    {
                        Add(rsx, rex < span.End ? rex : span.End);
                        if (span.End > rex)
                        {
                            // the raster lies inside this span: split it in two
                            var newItem = NewSpan(rex, span.End, span.Next);
                            span.Next = newItem;
                            span.End = rsx;
                            src.ValidLines++;
                            finished = true;
                        }
                        else
                        {
                            // The raster covers the tail of this span, so src keeps only its head.
                            span.End = rsx;
                            prev = span;
                            span = span.Next;
                            if (span == null) finished = true;
                        }
                    }
                    while (!finished)
                    {
                        if (span.End <= rex)
                        {
                            Add(span.Start, span.End);
                            // Unlink leaves node.Next in place, so the next line can still step
                            // past the removed node. prev stays where it is because the node is
                            // gone.
                            Unlink(span);
                            src.ValidLines--;
                            span = span.Next;
                            if (span == null) break;
                        }
                        else
                        {
                            if (span.Start < rex)
                            {
                                Add(span.Start, rex);
                                // The raster covers only the head of this span, so src keeps the
                                // rest from rex onward.
                                span.Start = rex;
                            }
                            break;
                        }
                    }
                }
            }
            Index[y - StartY] = newSpan;
        }
        for (int i = py1; i < EndY; i++) Index[i - StartY] = null!;
        return any;
    }

    /// <summary>
    /// Add src's spans to this buffer (the union), enlarging the index where src reaches
    /// further (FSpanBuffer::MergeWith).
    /// </summary>
    public void MergeWith(UESpanBuffer src)
    {
        if (src.StartY < StartY || src.EndY > EndY)
        {
            // enlarge our index
            int nStartY = src.StartY < StartY ? src.StartY : StartY;
            int nEndY = EndY < src.EndY ? src.EndY : EndY;
            var seq = NewIndex(nEndY - nStartY);
            // Rows added by enlarging stay null, because the arena clears reused indices.
            for (int i = StartY; i < EndY; i++) seq[i - nStartY] = Index[i - StartY];
            StartY = nStartY;
            EndY = nEndY;
            Index = seq;
        }

        for (int y = src.StartY; y < src.EndY; y++)
        {
            // Both lines must be sorted ascending and not overlap, as every routine here keeps
            // them.
            UESpan sp = src.Index[y - src.StartY], csp = Index[y - StartY];
            UESpan sp1 = null!, sp2 = null!;
            // Append one span at the current position.
            void Link(UESpan n) { if (sp2 == null) sp1 = n; else sp2.Next = n; sp2 = n; }
            while (csp != null)
            {
                if (sp == null) break;
                // The tests are strict, so touching spans merge. For example, [0,10) and [10,20)
                // become [0,20).
                if (sp.End < csp.Start)
                {
                    // src's spans are copied, never linked, so src is left unchanged.
                    Link(NewSpan(sp.Start, sp.End));
                    sp = sp.Next;
                    ValidLines++;
                }
                else if (csp.End < sp.Start)
                {
                    Link(csp);
                    csp = csp.Next;
                }
                else
                {
                    // This buffer's node is widened in place and kept, and spans of the same line
                    // that it now reaches are absorbed into it.
                    Link(csp);
                    if (sp.Start < csp.Start) csp.Start = sp.Start;
                    if (csp.End < sp.End) csp.End = sp.End;
                    UESpan csp1 = csp.Next;
                    while (true)
                    {
                        sp = sp.Next;
                        while (csp1 != null && csp1.Start <= csp.End)
                        {
                            if (csp.End < csp1.End) csp.End = csp1.End;
                            csp1 = csp1.Next;
                            // Each absorbed span leaves the line, so the count drops.
                            ValidLines--;
                        }
                        if (sp == null || csp.End < sp.Start) break;
                        if (csp.End < sp.End) csp.End = sp.End;
                    }
                    csp = csp1;
                }
            }
            if (csp != null) Link(csp);
            else while (sp != null) { Link(NewSpan(sp.Start, sp.End)); sp = sp.Next; ValidLines++; }
            // A widened last node may still point at spans it absorbed, so its Next is cut here.
            if (sp2 != null && csp == null) sp2.Next = null!;
            Index[y - StartY] = sp1;
        }
    }

    /// <summary>
    /// Clip a box against the spans of this buffer: true if any span overlaps the box.
    /// </summary>
    public bool BoxIsVisible(int x1, int y1, int x2, int y2)
    {
        // The box is half-open on both axes and is clipped to this buffer's rows.
        if (y1 >= EndY || y2 <= StartY) return false;
        if (y1 < StartY) y1 = StartY;
        if (y2 > EndY) y2 = EndY;
        for (int y = y1; y < y2; y++)
        {
            for (UESpan span = Index[y - StartY]; span != null; span = span.Next)
                if (x2 <= span.Start) break;
                else if (x1 < span.End) return true;
        }
        return false;
    }
}
