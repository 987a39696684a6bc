using System;
using System.Collections.Generic;
using System.IO;
using ZALMERA.UEScript;

namespace ZALMERA.Core;

/// <summary>
/// A log of everything the <i>player</i> did, turn by turn, in the
/// <c>tick map kind details</c> format.
///
/// A <see cref="Note"/>d kind shows only its <b>first</b> few occurrences per key
/// (see <see cref="RepeatsShown"/>); the rest are counted and the suppressed
/// totals are printed at close. Warnings and errors are printed once per
/// distinct message, with their repeat counts summarised at close.
/// </summary>
public static class UEPlaythroughLog
{
    static TextWriter? _out;
    static readonly Dictionary<(string kind, string key), int> _seen = new();
    static readonly Dictionary<(string kind, string key), int> _suppressed = new();
    static readonly Dictionary<(string kind, string detail), int> _loudRepeats = new();
    static readonly Dictionary<string, string> _checkpoints = new(UEPropNameComparer.Instance);
    static readonly HashSet<string> _reached = new(UEPropNameComparer.Instance);
    static int _written;

    /// <summary>Simulation tick of whatever is being recorded now.</summary>
    public static int Tick;
    /// <summary>The map the player is on, for the line prefix.</summary>
    public static string Map = UnknownMap;
    public const string UnknownMap = "?";

    /// <summary>
    /// How many occurrences of one (kind, key) are shown before the rest are only
    /// counted. Overridable at startup via <c>ZALMERA_PLAYLOG_REPEATS</c>; see
    /// <see cref="ParseRepeats"/>.
    /// </summary>
    public static int RepeatsShown { get; set; } = ParseRepeats();

    /// <summary>
    /// <c>ZALMERA_PLAYLOG_REPEATS</c> if it is a positive integer, otherwise 3.
    /// </summary>
    static int ParseRepeats()
    {
        string? env = Environment.GetEnvironmentVariable("ZALMERA_PLAYLOG_REPEATS");
        return int.TryParse(env, out int n) && n > 0 ? n : 3;
    }

    public static bool Enabled { get; private set; }
    public static string? Path { get; private set; }

    /// <summary>
    /// How many older playthrough logs are kept next to a fresh one, newest first.
    ///
    /// The previous run is moved into the <c>playlogs</c> subdirectory rather than
    /// overwritten.
    /// </summary>
    const int KeepLogs = 12;

    static void RotatePrevious(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            // GetDirectoryName gives an empty string for a bare file name, and "." keeps playlogs
            // next to it in the current directory.
            string dir = System.IO.Path.GetDirectoryName(path) is { Length: > 0 } d ? d : ".";
            string sub = System.IO.Path.Combine(dir, "playlogs");
            Directory.CreateDirectory(sub);
            string baseName = System.IO.Path.GetFileNameWithoutExtension(path);
            // The stamp has one-second resolution, so two runs within a second collide and need
            // the suffix loop below.
            string stamp = File.GetLastWriteTime(path).ToString("yyyyMMdd_HHmmss");
            string dest = System.IO.Path.Combine(sub, baseName + "_" + stamp + ".log");
            // Tries _1 up to _99, and if all exist the Move throws and only a warning is issued.
            for (int suffix = 1; File.Exists(dest) && suffix < 100; suffix++)
                dest = System.IO.Path.Combine(sub, $"{baseName}_{stamp}_{suffix}.log");
            File.Move(path, dest);
            var found = new DirectoryInfo(sub).GetFiles(baseName + "_*.log");
            // Newest by the file's own timestamp, not by name: a collision suffix
            // (..._110439_1.log) would otherwise rank as newer than a file written
            // the next second.
            Array.Sort(found, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            // The file just moved counts toward KeepLogs, so at most 12 older logs remain.
            for (int i = KeepLogs; i < found.Length; i++) found[i].Delete();
        }
        catch (Exception ex) { UETrace.Warn($"[playlog] rotating the previous file failed: {ex.Message}"); }
    }

    static int _filtered;

    public static void Open(string path)
    {
        // Closing first restores the Warn/Error hooks, so reopening captures the plain hooks again
        // rather than chaining this log's own hooks and recording each message twice.
        Close();
        Path = path;
        string? dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Must run before the FileStream below, because FileMode.Create truncates the previous
        // run's file.
        RotatePrevious(path);
        // FileShare.ReadWrite lets the log be read while a run is in progress, and AutoFlush gets
        // lines to disk even if Close is never reached.
        _out = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        { AutoFlush = true };
        _seen.Clear();
        _suppressed.Clear();
        _loudRepeats.Clear();
        _written = 0;
        _filtered = 0;
        Enabled = true;
        _out.WriteLine($"# tut1 playthrough log, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        _out.WriteLine("# format: <tick> <map> <kind> <details>");
        _out.WriteLine($"# previous runs: next to it in the playlogs subdirectory (keeps {KeepLogs})");
        // Runs only after the header is written and Enabled is set, so anything recorded here
        // lands in this log below the header.
        UELevelSnapshot.FlushPending();
        // Warnings and errors are recorded too, each distinct message once.
        _prevWarn = UETrace.Warn;
        _prevError = UETrace.Error;
        // Each hook calls the previous one first, so console output continues while the log keeps
        // one copy per distinct message.
        UETrace.Warn  = msg => { _prevWarn?.Invoke(msg);  AlwaysDistinct("warn", msg); };
        UETrace.Error = msg => { _prevError?.Invoke(msg); AlwaysDistinct("error", msg); };
    }

    static Action<string>? _prevWarn, _prevError;

    public static void Note(string kind, string key, string detail)
    {
        if (!Enabled) return;
        var id = (kind, key);
        // n is 0 for a new key, so it counts earlier occurrences. With RepeatsShown = 3,
        // occurrences 1 to 3 are written and the 4th onward go to _suppressed.
        _seen.TryGetValue(id, out int n);
        _seen[id] = n + 1;
        if (n >= RepeatsShown) { _suppressed[id] = _suppressed.GetValueOrDefault(id) + 1; return; }
        _out!.WriteLine($"{Tick} {Map} {kind} {detail}");
        _written++;
    }

    /// <summary>One event that is never collapsed.</summary>
    public static void Always(string kind, string detail)
    {
        if (!Enabled) return;
        _out!.WriteLine($"{Tick} {Map} {kind} {detail}");
        _written++;
    }

    /// <summary>
    /// Prints each distinct (kind, detail) once and counts its repeats, so the
    /// close summary can say how often it recurred.
    /// </summary>
    public static void AlwaysDistinct(string kind, string detail)
    {
        if (!Enabled) return;
        var id = (kind, detail);
        if (_loudRepeats.TryGetValue(id, out int n))
        {
            _loudRepeats[id] = n + 1;
            return;
        }
        // Starting at 1 makes the close summary's xN the total, including the printed copy.
        _loudRepeats[id] = 1;
        _out!.WriteLine($"{Tick} {Map} {kind} {detail}");
        _written++;
    }

    /// <summary>
    /// Checkpoints to confirm, as <c>name -&gt; reason</c>. Replaces any earlier
    /// set, so one playthrough can be run against several segmentations.
    /// </summary>
    public static void SetCheckpoints(IEnumerable<KeyValuePair<string, string>>? pairs)
    {
        _checkpoints.Clear();
        // Reached names are cleared along with the set, so the n/m counts always refer to the
        // current set. Open clears neither.
        _reached.Clear();
        if (pairs == null) return;
        foreach (var kv in pairs) _checkpoints[kv.Key] = kv.Value;
    }

    /// <summary>Number of checkpoints in the current set.</summary>
    public static int CheckpointCount => _checkpoints.Count;

    /// <summary>
    /// Records that a checkpoint actor has been reached, if it is one of them.
    /// Idempotent: each name is accepted once.
    /// </summary>
    public static void MarkIfCheckpoint(string? actorName, string why)
    {
        if (!Enabled || actorName == null || _checkpoints.Count == 0) return;
        if (!_checkpoints.TryGetValue(actorName, out string? reason)) return;
        if (!_reached.Add(actorName)) return;
        // The first number is the order of arrival among distinct checkpoints, for example 2/5 for
        // the second one reached.
        Always("checkpoint", $"{_reached.Count}/{_checkpoints.Count} {actorName} " +
            $"[{reason}] by {why}");
    }

    /// <summary>Counts one event filtered out as not involving the player.</summary>
    public static void CountFiltered() { if (Enabled) _filtered++; }

    public static void Close()
    {
        // This is a no-op when nothing is open, so Open can call Close unconditionally.
        if (_out == null) return;
        // This counts only event lines, not the header or these summary lines.
        _out.WriteLine($"# lines: {_written}");
        _out.WriteLine($"# events filtered out without player involvement: {_filtered}");
        int repeatedLoud = 0;
        // Messages seen once are omitted from the repeat summary.
        foreach (var kv in _loudRepeats) if (kv.Value > 1) repeatedLoud++;
        if (repeatedLoud > 0)
        {
            _out.WriteLine($"# LOUD MESSAGES WITH REPEATS: {repeatedLoud} " +
                "(each printed once above; here — how many times in total)");
            foreach (var kv in _loudRepeats)
                if (kv.Value > 1) _out.WriteLine($"#   x{kv.Value} {kv.Key.kind} {kv.Key.detail}");
        }
        _out.WriteLine($"# checkpoints reached: {_reached.Count}/{_checkpoints.Count}");
        foreach (var kv in _checkpoints)
            if (!_reached.Contains(kv.Key))
                _out.WriteLine($"#   NOT REACHED: {kv.Key} [{kv.Value}]");
        if (_suppressed.Count > 0)
        {
            _out.WriteLine($"# repeats suppressed: {_suppressed.Count} kinds " +
                $"(threshold {RepeatsShown} per kind)");
            foreach (var kv in _suppressed)
                _out.WriteLine($"#   {kv.Key.kind} {kv.Key.key}: +{kv.Value}");
        }
        _out.Flush();
        _out.Dispose();
        _out = null;
        Enabled = false;
        // The hooks are nulled after restoring, so a later Open captures the live hooks afresh.
        if (_prevWarn != null) { UETrace.Warn = _prevWarn; _prevWarn = null; }
        if (_prevError != null) { UETrace.Error = _prevError; _prevError = null; }
    }
}
