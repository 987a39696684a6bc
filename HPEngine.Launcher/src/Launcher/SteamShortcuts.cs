using System.Text;

namespace HPEngine.Launcher;

/// <summary>
/// Steam's binary shortcuts.vdf ("shortcuts") per Steam account, and the lookup of
/// Steam on this computer. Pure functions: the impure wrapper (AddTo) lives below.
/// Format: a nested map of 0x00 map, 0x01 string, 0x02 int32 and 0x08 end markers.
/// </summary>
public static class SteamShortcuts
{
    /// <summary>The shortcuts.vdf when there is none yet: an empty vdf
    /// ("\000shortcuts\000" and the end markers 0x08 0x08).</summary>
    public static readonly byte[] Empty =
        Encoding.ASCII.GetBytes("\0shortcuts\0\u0008\u0008");

    /// <summary>
    /// The Steam folder on this computer (the one holding userdata) or null, trying
    /// ~/.steam/steam, ~/.local/share/Steam and, last, the Flatpak variant.
    /// </summary>
    public static string? FindRoot(string home)
    {
        // The first candidate that holds a userdata folder wins, so the order of this list decides
        // which Steam is used.
        var root = new[]
        {
            Path.Combine(home, ".steam", "steam"),
            Path.Combine(home, ".local", "share", "Steam"),
            Path.Combine(home, ".var", "app", "com.valvesoftware.Steam",
                         ".local", "share", "Steam"),
        }
        .FirstOrDefault(d => Directory.Exists(Path.Combine(d, "userdata")));

        return root;
    }

    /// <summary>The Steam account folders: those under userdata named with a number other
    /// than "0", in ordinal order.</summary>
    public static List<string> Accounts(string root)
        => Directory.GetDirectories(Path.Combine(root, "userdata"))
                    .Where(d => Path.GetFileName(d).All(char.IsDigit)
                                && Path.GetFileName(d) != "0")
                    .OrderBy(d => d, StringComparer.Ordinal)
                    .ToList();

    /// <summary>The Steam client is running on this computer (a /proc search; on a
    /// system without /proc there is nothing to find and the answer is no).</summary>
    public static bool SteamRunning()
    {
        // comm is the kernel name of the process: "steam" for the client, while
        // "steamwebhelper" and the other children do not match.
        return Directory.EnumerateDirectories("/proc").Any(d =>
        {
            try
            {
                // Exact match after trimming the newline. A process that exits mid-scan throws and
                // counts as not Steam.
                return File.ReadAllText(Path.Combine(d, "comm")).Trim() == "steam";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false;       // gone before it was read, or not our account
            }
        });
    }

    private static string CStr(byte[] b, ref int p)
    {
        var start = p;

        while (p < b.Length && b[p] != 0) p++;
        // Running off the end without a 0x00 rejects a cut file instead of reading a partial
        // string.
        if (p >= b.Length) throw new FormatException("unterminated string");

        var s = Encoding.UTF8.GetString(b, start, p - start);
        p++;            // the 0x00 terminator
        return s;
    }

    /// <summary>Reads a nested map until its 0x08 marker. Strings go to str with their
    /// depth; int32 values are skipped, an unknown kind stops because the rest could
    /// not be followed anyway.</summary>
    private static void ReadMap(byte[] b, ref int p, int depth,
                                Action<int, string, string> str)
    {
        while (true)
        {
            if (p >= b.Length) throw new FormatException("missing end of map");

            var t = b[p++];
            // Each value is a type byte, a 0x00-terminated key, then the value; the end marker has
            // no key.
            if (t == 8) return;                      // end marker

            var key = CStr(b, ref p);
            switch (t)
            {
                // Each nested map is read recursively one depth deeper, so the depth tells the
                // entry map from maps inside it.
                case 0: ReadMap(b, ref p, depth + 1, str); break;
                case 1: str(depth, key, CStr(b, ref p)); break;
                case 2:
                    // An int32 is always 4 bytes. Fewer remaining means a cut file.
                    if (p + 4 > b.Length) throw new FormatException("cut int");
                    p += 4;
                    break;
                default: throw new FormatException($"unsupported value type {t}");
            }
        }
    }

    /// <summary>The exe strings from the entries, and the position of the shortcuts'
    /// end marker (the file's final marker comes after it).</summary>
    public static (List<(int Key, string Exe)> Entries, int EndMarker) Parse(byte[] b)
    {
        var p = 0;
        // The file must start with 0x00 and the key "shortcuts", in any case.
        if (b.Length < 2 || b[p++] != 0 || !CStr(b, ref p).Equals("shortcuts",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("not a shortcuts.vdf");
        }

        var entries = new List<(int, string)>();
        int end;

        while (true)
        {
            if (p >= b.Length) throw new FormatException("missing end of shortcuts");
            // The position of the shortcuts map's 0x08 is kept; Add inserts the new entry right
            // before it.
            if (b[p] == 8)
            {
                end = p++;
                break;
            }

            if (b[p++] != 0) throw new FormatException("a shortcut is not a map");
            var key = CStr(b, ref p);
            // Entry keys are decimal indices. Add takes the highest one plus one.
            if (!int.TryParse(key, out var idx)) throw new FormatException("a shortcut key is not a number");

            ReadMap(b, ref p, 2, (depth, k, v) =>
            {
                // Depth 2 is the entry map; an exe string nested deeper might not be
                // Steam's exe, and counting it would turn an add into a silent no-op.
                if (depth == 2 && k.Equals("exe", StringComparison.OrdinalIgnoreCase))
                    entries.Add((idx, v));
            });
        }

        // Exactly one byte may follow, and it must be the file's final 0x08. Example: Empty has 13
        // bytes and end = 11, so p = 12 = 13 - 1.
        if (p != b.Length - 1 || b[p] != 8)
            throw new FormatException("unexpected data after shortcuts");

        return (entries, end);
    }

    private static string Q(string s) => "\"" + s + "\"";

    /// <summary>Whether a shortcut for exactly this exe (or an equal quoted one)
    /// exists. This is what makes the dialog idempotent per account.</summary>
    public static bool Has(byte[] vdf, string exe)
        => Parse(vdf).Entries.Any(e => e.Exe == Q(exe) || e.Exe == exe);

    // Bitwise CRC-32 with the reflected polynomial 0xEDB88320, the same as zlib's crc32.
    private static uint Crc32(byte[] d)
    {
        // Initial value and the final inversion are those of standard CRC-32.
        var crc = 0xFFFFFFFFu;

        foreach (var by in d)
        {
            crc ^= by;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320u : crc >> 1;
        }

        return ~crc;
    }

    /// <summary>One shortcut appended after the last entry (indices cannot double).
    /// The tags are written empty, the rest are the defaults Steam writes for
    /// third-party games.</summary>
    public static byte[] Add(byte[] vdf, string name, string exe, string startDir)
    {
        var (entries, end) = Parse(vdf);
        var ms = new MemoryStream();

        void NUL(string s) { ms.Write(Encoding.UTF8.GetBytes(s)); ms.WriteByte(0); }
        void S(string k, string v) { ms.WriteByte(1); NUL(k); NUL(v); }
        void I(string k, uint v)
        {
            ms.WriteByte(2);
            NUL(k);
            ms.Write(BitConverter.GetBytes(v));
        }

        // Copies everything up to the shortcuts' end marker, so the new entry follows the last
        // one.
        ms.Write(vdf, 0, end);
        ms.WriteByte(0);
        // Max plus one, not Count: keys 0, 1 and 5 give "6" where Count would give the taken "3".
        NUL((entries.Count == 0 ? 0 : entries.Max(e => e.Key) + 1).ToString());

        // CRC-32 of the quoted exe followed by the name, with the top bit set. Example:
        // "\"/opt/hp/run\"HPEngine" is hashed, then ORed with 0x80000000.
        I("appid", Crc32(Encoding.UTF8.GetBytes(Q(exe) + name)) | 0x80000000u);
        S("AppName", name);
        S("Exe", Q(exe));
        S("StartDir", Q(startDir));
        S("icon", "");
        S("ShortcutPath", "");
        S("LaunchOptions", "");
        I("IsHidden", 0);
        I("AllowDesktopConfig", 1);
        I("AllowOverlay", 1);
        I("OpenVR", 0);
        I("Devkit", 0);
        S("DevkitGameID", "");
        I("DevkitOverrideAppID", 0);
        I("LastPlayTime", 0);
        S("FlatpakAppID", "");
        ms.WriteByte(0);
        NUL("tags");                        // empty tag list
        // The first 0x08 closes the tags map, the second closes the entry.
        ms.WriteByte(8);
        ms.WriteByte(8);                    // tags end, then the entry's end
        // Appends the shortcuts' end marker and the file's final marker from the original.
        ms.Write(vdf, end, vdf.Length - end);
        return ms.ToArray();
    }

    /// <summary>What the dialog runs; returns the text to report. Running is a function
    /// from outside (it is a process lookup in the real case).</summary>
    public static string? AddTo(string? root, string name, string exe, string startDir,
        Func<bool> running)
    {
        if (root is null) return "Steam was not found (looked in ~/.steam/steam, " +
                                 "~/.local/share/Steam and the Flatpak ~/.var/app/com.valvesoftware.Steam).";

        // The folders can go away or turn unreadable while they are looked up.
        List<string> users;
        bool runningNow;
        try
        {
            users = Accounts(root);
            // The process lookup runs only when there is at least one account.
            runningNow = users.Count > 0 && running();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return "Nothing was added: Steam's folders could not be read (" + e.Message + ").";}

        if (users.Count == 0)
            return "Steam has no user account on this computer yet: start Steam and sign in once, then try again.";

        // Steam overwrites its shortcuts when it exits, so nothing is written while it runs.
        if (runningNow)
            return "Steam is running: close it completely, then try again (Steam overwrites its shortcuts when it exits).";

        var added = 0;
        var already = 0;
        var problems = new List<string>();

        foreach (var dir in users)
        {
            var path = Path.Combine(dir, "config", "shortcuts.vdf");

            try
            {
                // A missing file starts from Empty, so the first shortcut of an account writes a
                // new file.
                var old = File.Exists(path) ? File.ReadAllBytes(path) : Empty;

                // A malformed file throws FormatException. The account goes to the problem list
                // and its file is left untouched.
                if (Has(old, exe))
                {
                    already++;
                    continue;
                }

                var vdf = Add(old, name, exe, startDir);

                // The config directory may not exist yet: CreateDirectory is idempotent.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                // A timestamped backup of the original next to it.
                if (File.Exists(path))
                    File.Copy(path, path + ".hpengine-backup-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);

                // Via a temporary name and a move: the window in which Steam
                // could catch the write is a brief rename instead of the write itself.
                File.WriteAllBytes(path + ".tmp", vdf);
                // The overwrite is allowed because the target already exists when an earlier file
                // was read.
                File.Move(path + ".tmp", path, true);
                added++;
            }
            catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
            {
                problems.Add(Path.GetFileName(dir) + ": " + e.Message);
            }
        }

        // "Already in your library" appears only without problems, so an account that failed is
        // never reported as done.
        var detail = added > 0
            ? $"Added HPEngine to Steam ({added} account{(added == 1 ? "" : "s")}). " +
              "Start Steam to see it in your library."
            : already > 0 && problems.Count == 0
                ? "HPEngine is already in your Steam library."
                : "Nothing was added.";

        if (added > 0 && already > 0) detail += $" {already} account(s) had it already.";
        return problems.Count == 0 ? detail : detail + " Not changed: " + string.Join("; ", problems);
    }
}
