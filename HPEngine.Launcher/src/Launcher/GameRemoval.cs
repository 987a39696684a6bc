using System;
using System.IO;
using System.Linq;

namespace HPEngine.Launcher;

/// <summary>Removes the game the standard build installed; with dispose each entry is handed over instead of deleted.</summary>
public static class GameRemoval
{
    /// <summary>The player's own folders, kept unless everything goes.</summary>
    public static readonly string[] Kept = { "Save", "HPEngineData", "Mods" };

    static bool IsLink(string p) => (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// A directory link is deleted without recursing, which removes the link and leaves its target
    /// alone.
    /// </summary>
    static void DeleteLink(string p) { if (Directory.Exists(p)) Directory.Delete(p); else File.Delete(p); }

    /// <summary>With linksOnly only the links are removed and the rest of the tree stays. Without it everything goes, links as links (never into their target).</summary>
    public static void Walk(string path, bool linksOnly)
    {
        if (IsLink(path)) { DeleteLink(path); return; }
        if (Directory.Exists(path))
        {
            // The entries are listed in full before any of them is deleted.
            foreach (var e in Directory.EnumerateFileSystemEntries(path).ToList()) Walk(e, linksOnly);
            if (!linksOnly) Directory.Delete(path);
        }
        else if (!linksOnly) File.Delete(path);
    }

    /// <summary>The install markers go first, then the whole root with all, else everything but the Kept folders.</summary>
    public static void Remove(string root, bool all, Action<string>? dispose = null, Action? afterMarker = null)
    {
        void Clear(string p)
        {
            // With dispose, the links are removed first and the rest of the entry is handed to
            // dispose.
            if (dispose is null) { Walk(p, false); return; }
            Walk(p, true);
            dispose(p);
        }

        if (!Directory.Exists(root)) return;
        // The markers go before any content, and afterMarker runs between the two.
        foreach (var m in new[] { ".zalmera-installed", ".zalmera-installing" }) File.Delete(Path.Combine(root, m));
        afterMarker?.Invoke();
        if (all) { Clear(root); return; }
        // Only top-level entries named like Kept are spared, ignoring case.
        foreach (var e in Directory.EnumerateFileSystemEntries(root).ToList().Where(e => !Kept.Contains(Path.GetFileName(e), StringComparer.OrdinalIgnoreCase))) Clear(e);
    }
}
