/*
 * Keeps a spatial hash of integer handles, where each box covers a range of 256-unit cells and its
 * handle is linked into every one of them. Add and Remove must be given the same box to touch the
 * same cells, while RemoveAll scans every cell. EncroachmentCandidates gathers the handles linked
 * in the cells a box covers, each at most once per query. LinkCount tells how many cell links a
 * handle holds.
 */
using ZALMERA.Core;

namespace ZALMERA.UEScript;

public sealed class CollisionHashReplica
{
    /// <summary>
    /// Cell index along one axis: (v + 32768) / 256, rounded to nearest with halves going to even,
    /// then clamped to 0..16383. For example 0 gives 128, 128 gives 128.5 and so 128, and 384 gives
    /// 129.5 and so 130.
    /// </summary>
    public static int CellIndex(float v)
    {
        var r = (int)Math.Round((double)(float)((v + 32768.0) * 0.00390625), MidpointRounding.ToEven);
        return r < 0 ? 0 : (r <= 0x3fff ? r : 0x3fff);
    }

    /// <summary>
    /// After clamping each index fits in 14 bits, so x takes bits 0-13, y bits 14-27 and z bit 28
    /// upward, with no overlap.
    /// </summary>
    private static long Key(int ix, int iy, int iz) => ((long)iz << 28) | ((long)iy << 14) | (uint)ix;
    /// <summary>
    /// Per cell, a singly linked list of handles with the newest first.
    /// </summary>
    private readonly Dictionary<long, Link> _cells = new();
    /// <summary>
    /// Per handle, the _tag of the last query that reported it; raising _tag makes every entry
    /// stale without clearing the dictionary.
    /// </summary>
    private readonly Dictionary<int, int> _visit = new();
    /// <summary>
    /// Links per handle, duplicates included.
    /// </summary>
    private readonly Dictionary<int, int> _linkCount = new();
    private int _tag;
    private sealed class Link { public int Handle; public Link Next; }

    public int LinkCount(int handle) => _linkCount.TryGetValue(handle, out var c) ? c : 0;

    /// <summary>
    /// Pushes a new link at the head of every cell in the inclusive index range. Adding the same
    /// handle twice leaves two links per cell, and LinkCount rises by one per cell each time.
    /// </summary>
    public void Add(int handle, UEVector boxMin, UEVector boxMax)
    {
        int x0 = CellIndex(boxMin.x), x1 = CellIndex(boxMax.x);
        int y0 = CellIndex(boxMin.y), y1 = CellIndex(boxMax.y);
        int z0 = CellIndex(boxMin.z), z1 = CellIndex(boxMax.z);
        for (int ix = x0; ix <= x1; ++ix)
            for (int iy = y0; iy <= y1; ++iy)
                for (int iz = z0; iz <= z1; ++iz)
                {
                    long k = Key(ix, iy, iz);
                    _cells.TryGetValue(k, out var head);
                    _cells[k] = new Link { Handle = handle, Next = head };
                    _linkCount.TryGetValue(handle, out var c);
                    _linkCount[handle] = c + 1;
                }
    }

    /// <summary>
    /// Unlinks every link of the handle, duplicates included, from the cells the box covers; links
    /// in cells outside that box stay. A cell whose list becomes empty is dropped.
    /// </summary>
    public void Remove(int handle, UEVector boxMin, UEVector boxMax)
    {
        int x0 = CellIndex(boxMin.x), x1 = CellIndex(boxMax.x);
        int y0 = CellIndex(boxMin.y), y1 = CellIndex(boxMax.y);
        int z0 = CellIndex(boxMin.z), z1 = CellIndex(boxMax.z);
        for (int ix = x0; ix <= x1; ++ix)
            for (int iy = y0; iy <= y1; ++iy)
                for (int iz = z0; iz <= z1; ++iz)
                {
                    long k = Key(ix, iy, iz);
                    if (!_cells.TryGetValue(k, out var head)) continue;
                    Link prev = null;
                    for (var l = head; l != null; l = l.Next)
                    {
                        if (l.Handle != handle) { prev = l; continue; }
                        // prev is not advanced on a removal, so the next link is checked against
                        // the same predecessor.
                        if (prev == null) head = l.Next; else prev.Next = l.Next;
                        _linkCount[handle] = _linkCount[handle] - 1;
                    }
                    if (head == null) _cells.Remove(k); else _cells[k] = head;
                }
    }

    public void RemoveAll(int handle)
    {
        // The keys are copied because the loop removes and reassigns cells.
        foreach (var k in new List<long>(_cells.Keys))
        {
            if (!_cells.TryGetValue(k, out var head)) continue;
            Link prev = null;
            for (var l = head; l != null; l = l.Next)
            {
                if (l.Handle != handle) { prev = l; continue; }
                if (prev == null) head = l.Next; else prev.Next = l.Next;
                _linkCount[handle] = _linkCount[handle] - 1;
            }
            if (head == null) _cells.Remove(k); else _cells[k] = head;
        }
    }

    /// <summary>
    /// Reports handles cell by cell, with x outermost and z innermost and the newest link first
    /// within a cell, skipping any handle already reported in this query.
    /// </summary>
    public List<int> EncroachmentCandidates(UEVector boxMin, UEVector boxMax)
    {
        int x0 = CellIndex(boxMin.x), x1 = CellIndex(boxMax.x);
        int y0 = CellIndex(boxMin.y), y1 = CellIndex(boxMax.y);
        int z0 = CellIndex(boxMin.z), z1 = CellIndex(boxMax.z);
        _tag++;
        var result = new List<int>();
        for (int ix = x0; ix <= x1; ++ix)
            for (int iy = y0; iy <= y1; ++iy)
                for (int iz = z0; iz <= z1; ++iz)
                {
                    if (!_cells.TryGetValue(Key(ix, iy, iz), out var head)) continue;
                    for (var l = head; l != null; l = l.Next)
                    {
                        if (_visit.TryGetValue(l.Handle, out var t) && t == _tag) continue;
                        _visit[l.Handle] = _tag;
                        result.Add(l.Handle);
                    }
                }
        return result;
    }
}
