namespace ZALMERA.UEScript;

/// <summary>
/// Where an install-relative path points: the path itself when it
/// exists, else the first case-insensitive match of each component.
/// </summary>
public static class UEInstallPath
{
    /// <summary>Where a file is, null if it isn't there.</summary>
    public static string File(string path)
    {
        var entry = Entry(path);
        return entry == null || !System.IO.File.Exists(entry) ? null : entry;
    }

    /// <summary>Directory flavour of File.</summary>
    public static string Dir(string path)
    {
        var entry = Entry(path);
        return entry == null || !Directory.Exists(entry) ? null : entry;
    }

    /// <summary>The path itself when it exists, else the parent
    /// resolved the same way and the final component matched
    /// case-insensitively; null if there is no match.</summary>
    static string Entry(string path)
    {
        // On a case-insensitive file system this returns the path with the caller's casing, not
        // the casing on disk.
        if (System.IO.File.Exists(path) || Directory.Exists(path))
            return path; // exists as is: no scan
        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(Path.GetFileName(path)))
            return null;// no parent: Exists says no
        // Ancestors are resolved first, so every component may differ in case, not only the last.
        dir = Entry(dir);
        if (dir == null || !Directory.Exists(dir))
            return null;
        // When several case variants exist, the one returned depends on enumeration order.
        foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            if (string.Equals(Path.GetFileName(entry), Path.GetFileName(path),
                    StringComparison.OrdinalIgnoreCase))
                return entry;
        return null;
    }
}
