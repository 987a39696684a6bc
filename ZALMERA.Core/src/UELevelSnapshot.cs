using System.Collections.Generic;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Level snapshot lines taken while no playthrough log is open yet (a level loaded at boot,
/// before the host opens its log). They are held here and written into the log, in the order
/// they were taken, as soon as it opens.
/// </summary>
public static class UELevelSnapshot
{
    static readonly List<(string Kind, string Detail)> _pending = new();

    /// <summary>
    /// Writes every held line into the playthrough log and forgets them. With no log open the
    /// lines stay held for the next open.
    /// </summary>
    public static void FlushPending()
    {
        if (!UEPlaythroughLog.Enabled) return;
        (string Kind, string Detail)[] lines;
        lock (_pending) { lines = _pending.ToArray(); _pending.Clear(); }
        foreach (var (kind, detail) in lines) UEPlaythroughLog.Always(kind, detail);
    }
}
