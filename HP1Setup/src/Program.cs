/*
 * Finds a usable copy of the game among the given sources, checks it and copies its data folders
 * into a destination. Main reads the arguments, or asks for one source. Run refuses a destination
 * that holds foreign game files, then walks each source through Roots, which opens folders,
 * archives and installers into temporary folders, and takes the first candidate that Check accepts
 * against an embedded SHA-1 manifest. Copy stages each data folder as a .new sibling and swaps it
 * in, using marker files that let an interrupted run resume. Cleanup releases the running
 * subprocess, the mounts and the temporary folders, both at the end of Main and on SIGTERM.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using static ZALMERA.UEScript.UEEdition;

// HP1Setup: installs the game data for HPEngine from the user's own copy of the game. The source files are
// only read; a destination holding game files that HP1Setup did not install is refused, never overwritten.

internal static partial class Program
{
    // The extracting subprocess, the mounts and the temporary folders of the current run, cleaned up at the
    // end of the run and on a termination signal.
    private static Process? _child;
    /// <summary>
    /// Mounts is also the lock object that Exec and Cleanup take around _child, so a signal-driven
    /// Cleanup and a starting subprocess do not interleave.
    /// </summary>
    private static readonly List<string> Mounts = [];
    /// <summary>
    /// NewTemp records every folder it makes here, so that Cleanup can delete it recursively.
    /// </summary>
    private static readonly List<string> Temps = [];

    /// <summary>
    /// These are the folders Copy stages and swaps, and the ones whose presence makes RefuseForeign
    /// refuse a destination. Help is in this list but is not among the folders Index scans.
    /// </summary>
    private static readonly string[] DataDirs = ["System", "Maps", "Textures", "Sounds", "Music", "Help"];
    /// <summary>
    /// These ini files are copied under these exact spellings, whatever case the source uses. Both
    /// Default.ini locations are listed because Check accepts either one.
    /// </summary>
    private static readonly string[] CanonIni = ["System/DefUser.ini", "System/Default.ini", "System/0/Default.ini"];

    /// <summary>
    /// Maps each data set that has an embedded manifest to its resource name and display name.
    /// Check gives data sets missing here a name without a manifest, and CheckManifests requires
    /// every supported or partial tier to appear.
    /// </summary>
    private static readonly Dictionary<DataSet, (string Manifest, string Name)> Editions = new()
    {
        [DataSet.US153] = ("us153.sha1", "US 1.53"),
        [DataSet.UK11] = ("uk11.sha1", "UK 1.1"),
        [DataSet.RU_EA] = ("ru_ea.sha1", "RU EA"),
    };
    private static readonly byte[] SyncPattern = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];

    /// <summary>
    /// Key is the short reason that Main prints after ERROR, and the message is the text for the
    /// user. A Reject ends the run with exit code 2; any other exception ends it with 1.
    /// </summary>
    private sealed class Reject(string key, string text) : Exception(text) { public readonly string Key = key; }

    /// <summary>
    /// One manifest line: a hex SHA-1 compared as is with the lowercase output of Sha1, a size in
    /// bytes, and a forward-slash path relative to the game folder.
    /// </summary>
    private sealed record Entry(string Sha1, long Size, string Path);

    /// <summary>
    /// Every assignment uses ??=, so later failures never replace the first reason. Run throws a
    /// rejection from Check in preference to this hint.
    /// </summary>
    private static Reject? _hint; // the first reason a source was not usable, reported when nothing was found
    private static DataSet _data; // the data set the engine will find here, for the marker
    /// <summary>
    /// Check builds this as the name, a colon and the lowercase tier, for example "US 1.53:
    /// supported", and Copy writes it into the installed marker.
    /// </summary>
    private static string? _edition; // the release's name and tier, as the marker and the output say it

    /// <summary>
    /// Returns 0 on success or help, 2 when a Reject or the already-installed test stops the run,
    /// and 1 for any other exception. Every argument other than --dest and its value is a source,
    /// including a trailing --dest that has no value.
    /// </summary>
    private static int Main(string[] args)
    {
        // Unpacks a cabinet straight into a folder and prints the file count, without any check,
        // marker or cleanup registration.
        if (args.Length == 3 && args[0] == "--unpack-cab")
        {
            Console.WriteLine($"{InstallShield.Extract(args[1], args[2])} files");
            return 0;
        }
        if (args.Length == 1 && args[0] == "--check-manifests") return CheckManifests();
        if (args.Length == 1 && args[0] is "--help" or "-h" or "/?")
        {
            Console.WriteLine("HP1Setup installs the game data for HPEngine from your own copy of Harry Potter and the Philosopher's Stone (PC, 2001).");
            Console.WriteLine("Usage: HP1Setup [--dest <dir>] <source> [<source> ...]");
            Console.WriteLine("  <source>  the installed game folder, the game CD, a copy of the CD, the game's installer, or a .zip of those");
            Console.WriteLine("  --dest    where to install (default: game/ next to HP1Setup, where HPEngine finds it)");
            Console.WriteLine("Without arguments, in a terminal, it asks for the source. Your game files are only read, never changed.");
            return 0;
        }
        string? dest = null;
        var sources = new List<string>();
        for (var i = 0; i < args.Length; i++)
            if (args[i] == "--dest" && i + 1 < args.Length) dest = args[++i];
            else sources.Add(args[i]);
        // Without --dest, an executable that itself lies in a game folder (System and Maps beside
        // it) stops here, before any source is read.
        if (dest == null && IsRoot(AppContext.BaseDirectory))
        {
            Console.WriteLine("ERROR already_installed HPEngine is in a game folder already (System and Maps are next to it): HP1Setup is not needed here. Start HPEngine.");
            return 2;
        }
        // The default destination is game/ under the executable's folder, not under the current
        // directory.
        dest ??= Path.Combine(AppContext.BaseDirectory, "game");
        // The prompt appears only when no sources were given and stdin is a console, so piped or
        // scripted runs never block on ReadLine.
        var interactive = sources.Count == 0 && !Console.IsInputRedirected;
        if (interactive)
        {
            Console.WriteLine("HP1Setup installs the game data for HPEngine from your own copy of Harry Potter and the Philosopher's Stone (PC, 2001: US 1.53, UK 1.1 or the Russian EA release).\nDrag the installed game folder or the game CD (or a copy of it, or a .zip of it) into this window and press Enter:");
            Console.Write("> ");
            var typed = Console.ReadLine();
            // A blank answer adds no source, so the run ends in the same rejection as a run given
            // no arguments.
            if (!string.IsNullOrWhiteSpace(typed)) sources.Add(typed);
        }
        // When the process is ended by a signal, the subprocess, the mounts and the temporary folders go too.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM,
            _ => Cleanup());
        int code;
        try
        {
            // GetFullPath resolves a relative --dest against the current directory before Run
            // compares it with the found root.
            code = Run(Path.GetFullPath(dest), sources);
        }
        catch (Reject rejected)
        {
            // The key comes first, so a caller can tell the reason apart from the text that
            // follows.
            Console.WriteLine("ERROR " + rejected.Key + " " + rejected.Message);
            code = 2;
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERROR failed " + ex.Message);
            code = 1;
        }
        finally
        {
            // Runs after success and after failure alike, removing the temporary folders before
            // the exit code is returned.
            Cleanup();
        }
        // Waits for Enter only in prompting mode, so scripted runs exit at once.
        if (interactive)
        {
            Console.WriteLine(code == 0 ? "Done. Start HPEngine." : "Nothing was installed.");
            Console.WriteLine("Press Enter to close.");
            Console.ReadLine();
        }
        return code;
    }

    /// <summary>
    /// Tries each source in order, and within a source each candidate that Roots yields, stopping
    /// at the first one Check accepts. Roots is lazy, so containers after the accepted candidate
    /// are never unpacked.
    /// </summary>
    private static int Run(string dest, List<string> sources)
    {
        // Pre-flight before the source scan: never even look at the source for a destination the user's
        // own game files are already in.
        RefuseForeign(dest);
        Console.WriteLine("STEP find");
        string? root = null;
        List<Entry>? manifest = null;
        Reject? rejected = null;
        foreach (var source in sources)
        {
            // Unquote removes one matching pair of surrounding quotes, which a pasted path may
            // carry.
            foreach (var candidate in Roots(Path.GetFullPath(Unquote(source))))
            {
                Console.WriteLine("STEP check");
                try
                {
                    manifest = Check(candidate);
                    root = candidate;
                    break;
                }
                catch (Reject rejection)
                {
                    // Only the first rejection from Check is kept.
                    rejected ??= rejection;
                }
            }
            if (root != null) break;
        }
        if (root == null)
            throw rejected ?? _hint ?? new Reject("nothing_found", "No Harry Potter game files found here. Add the installed game folder, the game CD or its image (.iso, .bin/.cue, .mdf), its installer (Setup.exe with its .bin files, or the setup folder with data1.cab), or a copy of the CD (a folder or .zip with System and Maps inside).");
        Console.WriteLine("STEP copy");
        // When the found root already is the destination (compared ignoring case and trailing
        // separators), it is checked but not copied, and no marker is written.
        if (!string.Equals(Path.TrimEndingDirectorySeparator(root), Path.TrimEndingDirectorySeparator(dest), StringComparison.OrdinalIgnoreCase))
            Copy(root, dest, manifest!);
        Console.WriteLine("DONE " + dest);
        return 0;
    }

    /// <summary>
    /// Empty lines and lines starting with # are skipped, and a trailing CR is removed. Each line
    /// is split at its first two spaces, so a path may contain spaces. A missing resource throws
    /// InvalidOperationException, which Main reports as ERROR failed with exit code 1 when Check
    /// hits it.
    /// </summary>
    private static List<Entry> LoadManifest(string name)
    {
        using var stream = typeof(Program).Assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException(name + " is not embedded");
        var entries = new List<Entry>();
        foreach (var raw in new StreamReader(stream).ReadToEnd().Split('\n'))
        {
            if (raw.Length == 0 || raw[0] == '#') continue;
            var parts = raw.TrimEnd('\r').Split(' ', 3);
            entries.Add(new Entry(parts[0], long.Parse(parts[1]), parts[2]));
        }
        return entries;
    }

    // Every data set of a checked tier has an embedded manifest, and each manifest is recognized as its own
    // data set; exits 1 and names the offenses otherwise.
    private static int CheckManifests()
    {
        var problems = 0;
        foreach (var data in Enum.GetValues<DataSet>())
        {
            var tier = TierOf(data);
            if ((tier == Support.Supported || tier == Support.Partial) && !Editions.ContainsKey(data))
            {
                Console.WriteLine($"{data}: {TierOf(data)} without a manifest");
                problems++;
            }
        }
        foreach (var (data, (manifest, name)) in Editions)
        {
            var files = LoadManifest(manifest).ToDictionary(e => e.Path, e => e.Sha1, StringComparer.OrdinalIgnoreCase);
            // Each manifest is identified by the hashes of the same three files that Check
            // requires. A manifest that lacks one of them passes null for that file.
            var found = DataOf(files.GetValueOrDefault("System/Engine.dll"), files.GetValueOrDefault("System/Render.dll"), files.GetValueOrDefault("System/HPBase.u"));
            // Prints, for example, "us153.sha1: US153" on a match, or adds ", want US153" when the
            // hashes lead to another data set.
            Console.WriteLine($"{manifest}: {found}{(found == data ? "" : $", want {data}")}");
            if (found != data) problems++;
        }
        return problems != 0 ? 1 : 0;
    }

    // The game folders a source holds: a folder is searched a few levels down, archives, disc images and
    // installers inside it are opened in turn; a file is opened, or stands for the game folder it lies in.
    private static IEnumerable<string> Roots(string path, int nest = 0)
    {
        // In a folder, game folders found within three levels win outright; the files inside are
        // opened only when there are none.
        if (Directory.Exists(path))
        {
            var found = new List<string>();
            FindRoots(path, 3, found);
            if (found.Count > 0)
            {
                foreach (var root in found) yield return root;
                yield break;
            }
            // nest counts how many containers deep the search is. Past three, a folder yields
            // nothing more, which bounds archives nested inside unpacked archives.
            if (nest >= 3) yield break;
            // Files up to three levels down are listed, skipping unreadable folders, then sorted
            // ordinally and grouped by folder. This way the cue sheets of a folder are judged
            // together with their tracks.
            var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
            foreach (var group in Directory.EnumerateFiles(path, "*", options).Order(StringComparer.Ordinal).GroupBy(f => Path.GetDirectoryName(f)))
            {
                var files = group.ToList();
                // Next to a cue sheet or an image, the .bin/.mdf/.img files are its tracks, not discs of their own.
                var sheet = files.Any(f => Ext(f) is ".cue" or ".mds" or ".iso");
                foreach (var file in files)
                {
                    // Archives, images, .exe files and cabinet headers are always tried. A .bin,
                    // .mdf or .img file is tried only when no sheet lies beside it and
                    // IsInnoVolume returns false for it.
                    var open = Ext(file) is ".zip" or ".iso" or ".cue" or ".mds" or ".rar" or ".exe" or ".7z" || IsCabHeader(file);
                    if (!open)
                        open = !sheet && Ext(file) is ".bin" or ".mdf" or ".img" && !IsInnoVolume(file);
                    if (open)
                        foreach (var root in Roots(file, nest + 1))
                            yield return root;
                }
            }
        }
        else if (!File.Exists(path))
        {
            // A missing path only becomes a hint, so the remaining sources are still tried.
            _hint ??= new Reject("not_found", "Not found: " + path);
        }
        else
        {
            string? unpacked = null;
            switch (Ext(path))
            {
                case ".zip":
                    // Each opener returns a folder or null; an opener that fails leaves a hint
                    // instead of throwing.
                    unpacked = Extract(path);
                    break;
                case ".iso":
                case ".bin":
                case ".img":
                case ".mdf":
                case ".cue":
                case ".mds":
                    unpacked = Mount(path);
                    break;
                case ".rar":
                case ".7z":
                    unpacked = Untar(path);
                    break;
                default:
                    // A file of an installed game stands for the game folder up to three levels above it.
                    var dir = Path.GetDirectoryName(path);
                    for (var up = 0; up < 3 && dir != null; up++, dir = Path.GetDirectoryName(dir))
                        if (IsRoot(dir))
                        {
                            unpacked = dir;
                            break;
                        }
                    // An .exe is tried only as an installer, never as a cabinet, even if Inno
                    // returns null. Only a file with no game folder above it gets this far.
                    if (unpacked == null && Ext(path) == ".exe") unpacked = Inno(path);
                    else if (unpacked == null && IsCabHeader(path)) unpacked = Cab(path);
                    break;
            }
            // The unpacked folder is searched with the same nest; nest grows only when a container
            // is found as a file inside a folder.
            if (unpacked != null)
                foreach (var root in Roots(unpacked, nest))
                    yield return root;
        }
    }

    /// <summary>
    /// Searches depth first and stops descending at a game folder, so System and Maps folders below
    /// a found root are not reported. Depth 3 means the start folder plus three levels below it.
    /// Folders that cannot be listed are skipped.
    /// </summary>
    private static void FindRoots(string dir, int depth, List<string> found)
    {
        if (IsRoot(dir))
        {
            found.Add(dir);
            return;
        }
        if (depth == 0) return;
        List<string> subdirs;
        try
        {
            subdirs = Directory.EnumerateDirectories(dir).ToList();
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
        foreach (var sub in subdirs) FindRoots(sub, depth - 1, found);
    }

    /// <summary>
    /// A game folder is any folder with both a System and a Maps subfolder, in any case; the other
    /// data folders are optional here.
    /// </summary>
    private static bool IsRoot(string dir) => DirCI(dir, "System") != null && DirCI(dir, "Maps") != null;

    private static string Ext(string file) => Path.GetExtension(file).ToLowerInvariant();

    private static string Unquote(string text)
    {
        text = text.Trim();
        // A pair is removed only when the same quote is at both ends: 'My Game' becomes My Game,
        // while 'My Game" stays as it is.
        if (text.Length >= 2 && (text[0] == '"' || text[0] == '\'') && text[^1] == text[0])
            text = text[1..^1];
        return text;
    }

    private static string? DirCI(string? parent, string name) => EntryCI(parent, name, true);

    private static string? FileCI(string? parent, string name) => EntryCI(parent, name, false);

    // The entry of that name in any case, as file systems that tell case apart may hold the game's files.
    private static string? EntryCI(string? parent, string name, bool dir)
    {
        // The exact name is probed first, and the folder is listed only when that fails. When
        // several spellings exist, the first match in enumeration order wins.
        if (parent == null || !Directory.Exists(parent)) return null;
        var path = Path.Combine(parent, name);
        if (dir ? Directory.Exists(path) : File.Exists(path)) return path;
        try
        {
            return (dir ? Directory.EnumerateDirectories(parent) : Directory.EnumerateFiles(parent))
                .FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string NewTemp()
    {
        // Each call makes a unique folder under the system temp path and registers it for Cleanup
        // before it is used.
        var dir = Path.Combine(Path.GetTempPath(), "hp1setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Temps.Add(dir);
        return dir;
    }

    private static string? Extract(string zip)
    {
        Console.WriteLine("STEP unpack");
        var dir = NewTemp();
        try
        {
            // A corrupt or unreadable zip becomes a hint, not an error.
            ZipFile.ExtractToDirectory(zip, dir);
            return dir;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _hint ??= new Reject("unpack_failed", "Could not read " + Path.GetFileName(zip) + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Runs the external unpacker on a possible installer. When no copy of the tool is bundled or
    /// on the PATH, only a hint is left. The tool's "Not a supported" message means the .exe is
    /// simply not such an installer and leaves no hint; any other failure keeps the first two
    /// non-empty lines of stderr.
    /// </summary>
    private static string? Inno(string exe)
    {
        var tool = Tool("innoextract");
        if (tool == null)
        {
            _hint ??= new Reject("unpack_tool_missing", Path.GetFileName(exe) + " may be a game installer, but the unpacker (innoextract) is missing next to HP1Setup. Reinstall HPEngine, or install the game and add its folder.");
            return null;
        }
        Console.WriteLine("STEP unpack");
        var dir = NewTemp();
        // The options skip the installer's temporary files, fail on name collisions, turn progress
        // off and write into the new temp folder.
        var (code, errors) = Exec(tool, "--extract", "--silent", "--exclude-temp", "--collisions=error", "--progress=0", "--output-dir", dir, exe);
        // Even on success, the folder goes through Unpacked, which adds a hint when no game folder
        // came out of it.
        if (code == 0) return Unpacked(dir, exe);
        if (!errors.Contains("Not a supported Inno Setup installer"))
            _hint ??= new Reject("unpack_failed", "Could not unpack the installer " + Path.GetFileName(exe) + ": " + string.Join(" ", errors.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(2)));
        return null;
    }

    private static string? Cab(string header)
    {
        Console.WriteLine("STEP unpack");
        var dir = NewTemp();
        try
        {
            InstallShield.Extract(header, dir);
            return Unpacked(dir, header);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or IndexOutOfRangeException or ArgumentException or OverflowException)
        {
            _hint ??= new Reject("unpack_failed", "Could not read the InstallShield cabinet " + Path.GetFileName(header) + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Always returns the folder, so Roots still searches it. The hint matters only if no candidate
    /// is accepted later.
    /// </summary>
    private static string Unpacked(string dir, string installer)
    {
        var found = new List<string>();
        FindRoots(dir, 3, found);
        if (found.Count == 0)
            _hint ??= new Reject("installer_layout", "The installer " + Path.GetFileName(installer) + " was unpacked, but it holds no game folder (System and Maps). Install the game, then add the installed game folder.");
        return dir;
    }

    private static string? Untar(string archive)
    {
        // Prefers bsdtar, else tar. A non-zero exit falls through to the same hint as a missing
        // tool.
        var tool = Tool("bsdtar") ?? Tool("tar");
        if (tool != null)
        {
            Console.WriteLine("STEP unpack");
            var dir = NewTemp();
            if (Exec(tool, "-x", "-f", archive, "-C", dir).Code == 0) return dir;
        }
        _hint ??= new Reject("unpack_archive", "This archive can't be opened here: " + Path.GetFileName(archive) + ". Unpack it first, then add the unpacked folder.");
        return null;
    }

    // A tool shipped in tools/ next to HP1Setup, else the first one on the PATH.
    private static string? Tool(string name)
    {
        // The .exe suffix is added on Windows only. Empty PATH entries are skipped, so that they
        // do not resolve to a bare name in the current directory.
        var exe = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", exe);
        if (File.Exists(bundled)) return bundled;
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Where(d => d.Length > 0)
            .Select(d => Path.Combine(d, exe))
            .FirstOrDefault(f => File.Exists(f));
    }

    /// <summary>
    /// Each argument is passed separately, with no shell quoting. Stdin is closed so the tool
    /// cannot wait for input. Stderr is read asynchronously while stdout is read to the end, so
    /// neither pipe fills up and blocks the child. Only stderr is returned with the exit code.
    /// </summary>
    private static (int Code, string Errors) Exec(string tool, params string[] args)
    {
        var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        Process process;
        // The child is registered under the lock so that Cleanup, when called from the signal
        // handler, can kill it. It is cleared again once it exits.
        lock (Mounts) process = _child = Process.Start(info)!;
        process.StandardInput.Close();
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        lock (Mounts) _child = null;
        return (process.ExitCode, errors.Result);
    }

    /// <summary>
    /// Disc images are never opened here. The image only becomes the first hint, asking the user to
    /// mount it, and null is returned.
    /// </summary>
    private static string? Mount(string image)
    {
        var name = Path.GetFileName(image);
        _hint ??= new Reject("mount_first", "Disc images can't be opened here: " + name + ". Mount it first (Windows: double-click it; Steam Deck: right-click it in Dolphin and choose Mount), then add the mounted disc.");
        return null;
    }

    /// <summary>
    /// Kills the running subprocess along with its process tree, detaches each recorded mount with
    /// hdiutil, and then deletes the temporary folders. A temp path whose detach failed is skipped,
    /// so nothing is deleted through an attached volume. IOExceptions during deletion are ignored,
    /// and both lists are emptied, so a second call finds nothing left to do.
    /// </summary>
    private static void Cleanup()
    {
        lock (Mounts)
        {
            try
            {
                // An InvalidOperationException from Kill or WaitForExit is ignored.
                _child?.Kill(true);
                _child?.WaitForExit();
            }
            catch (InvalidOperationException)
            {
            }
            var stillMounted = new HashSet<string>();
            foreach (var mount in Mounts)
            {
                var detach = Process.Start(new ProcessStartInfo("/usr/bin/hdiutil", new[] { "detach", mount, "-force", "-quiet" }))!;
                detach.WaitForExit();
                if (detach.ExitCode != 0) stillMounted.Add(mount);
            }
            Mounts.Clear();
            foreach (var temp in Temps)
            {
                try
                {
                    if (stillMounted.Contains(temp)) continue;
                    // A symbolic link is deleted as a file, so its target is never recursed into.
                    if (File.Exists(temp) || new FileInfo(temp).LinkTarget != null) File.Delete(temp);
                    else if (Directory.Exists(temp)) Directory.Delete(temp, true);
                }
                catch (IOException)
                {
                }
            }
            Temps.Clear();
        }
    }

    // The game's files by their path in the data folders ("System/Engine.dll"), in any case.
    private static Dictionary<string, string> Index(string root)
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { "System", "Maps", "Textures", "Sounds", "Music" })
        {
            var dir = DirCI(root, name);
            if (dir == null) continue;
            foreach (var file in Directory.EnumerateFiles(dir))
                files.TryAdd(name + "/" + Path.GetFileName(file), file);
        }
        return files;
    }

    // The release in this game folder, checked against its manifest: missing files refuse it, files that
    // differ only make it a modified copy, reported with a warning.
    private static List<Entry> Check(string root)
    {
        var files = Index(root);
        // The three identifying files are required before Identify runs, so a folder with System
        // and Maps but without them gets a plain missing_files reason.
        var missing = new[] { "System/Engine.dll", "System/Render.dll", "System/HPBase.u" }.FirstOrDefault(k => !files.ContainsKey(k));
        if (missing != null)
            throw new Reject("missing_files", missing + " is missing. A full copy of the game is needed: the installed game folder or the game CD.");
        var info = Identify(root);
        // A data set without a manifest gets a display name and an empty manifest, so it passes
        // the per-file check with nothing to compare.
        var (manifestName, name) = Editions.TryGetValue(info.Data, out var edition)
            ? edition
            : ("", info.Data switch
            {
                DataSet.CITY_PL => "City re-release",
                DataSet.MODDED_EN => "Modded re-release",
                _ => info.Tier == Support.Modified ? "Modified release" : "Unknown release",
            });
        var manifest = manifestName == "" ? new List<Entry>() : LoadManifest(manifestName);
        // Every manifest path must exist, in any case; the count and the first three names go into
        // the message.
        var absent = manifest.Where(e => !files.ContainsKey(e.Path)).Select(e => e.Path).ToList();
        if (absent.Count > 0)
            throw new Reject("missing_files", $"{absent.Count} game file(s) missing here (for example {string.Join(", ", absent.Take(3))}). A full copy of the game is needed: the installed game folder or the game CD.");
        // Progress is weighted by the sizes in the manifest: after a 50 MB file out of 200 MB in
        // total, PROGRESS 25 is printed.
        var total = manifest.Sum(e => e.Size);
        long done = 0;
        var shown = -1;
        var differ = new List<string>();
        foreach (var entry in manifest)
        {
            var file = files[entry.Path];
            // The size is compared first, so a file of the wrong size is never hashed.
            if (Size(file) != entry.Size || Sha1(file) != entry.Sha1) differ.Add(entry.Path);
            done += entry.Size;
            Progress(done, total, ref shown);
        }
        // The ini files are checked apart from the manifest, after hashing; Default.ini may lie in
        // System or in System/0.
        var system = DirCI(root, "System");
        if (FileCI(system, "DefUser.ini") == null)
            throw new Reject("missing_files", "System/DefUser.ini is missing. A full copy of the game is needed.");
        if (FileCI(system, "Default.ini") == null && FileCI(DirCI(system, "0"), "Default.ini") == null)
            throw new Reject("missing_files", "System/Default.ini is missing. A full copy of the game is needed.");
        // Any differing file makes the tier Modified, whatever Identify reported.
        var tier = differ.Count > 0 ? Support.Modified : info.Tier;
        _edition = name + ": " + tier.ToString().ToLowerInvariant();
        Console.WriteLine($"EDITION {info.Edition} {_edition}");
        // The modified warning takes the place of any warning from Identify, so at most one
        // WARNING line is printed.
        if (differ.Count > 0)
            Console.WriteLine($"WARNING modified {differ.Count} game file(s) differ from {name} (for example {string.Join(", ", differ.Take(3))}). "
                + "This copy of the game is modified (a patch, a mod such as the unofficial 1.55, or a modded re-release): HPEngine is verified only against the unmodified game, so the game may not work correctly. Before reporting a bug, please check it with the unmodified game.");
        else if (info.Warning != null)
            Console.WriteLine("WARNING " + tier.ToString().ToLowerInvariant() + " " + info.Warning);
        if (info.ReportUrl != null)
            Console.WriteLine("REPORT " + info.ReportUrl);
        // Set only once the candidate is accepted, so a rejected earlier candidate leaves nothing
        // for the marker.
        _data = info.Data;
        return manifest;
    }

    private static string Sha1(string path)
    {
        using var stream = File.OpenRead(path);
        // Hashes the whole file as a stream and returns lowercase hex, the form compared with
        // manifest entries.
        return Convert.ToHexStringLower(SHA1.HashData(stream));
    }

    private static long Size(string path)
    {
        var info = new FileInfo(path);
        // For a link, the length of its final target is used, matching what File.OpenRead hashes.
        if (info.LinkTarget != null) return ((FileInfo)info.ResolveLinkTarget(true)!).Length;
        return info.Length;
    }

    private static void Progress(long done, long total, ref int shown)
    {
        // A zero total counts as 100, and integer division floors, so 199 of 200 gives 99. Because
        // shown starts at -1, the first call always prints, and after that a line is printed only
        // when the whole percent changes.
        var percent = total == 0 ? 100 : (int)(done * 100 / total);
        if (percent == shown) return;
        shown = percent;
        Console.WriteLine("PROGRESS " + percent);
    }

    private static void RefuseForeign(string dest)
    {
        // A destination that does not exist yet, or carries either marker, may be written.
        // Otherwise any data folder in it, in any case, refuses the install. The .zalmera-installing
        // marker lets an interrupted run pass this check and resume.
        if (!Directory.Exists(dest) || File.Exists(Path.Combine(dest, ".zalmera-installed")) || File.Exists(Path.Combine(dest, ".zalmera-installing")))
            return;
        // DirCI makes a data folder count in any case, and the message lists the folder names as
        // DataDirs spells them.
        var present = DataDirs.Where(d => DirCI(dest, d) != null).ToArray();
        if (present.Length != 0)
            throw new Reject("dest_not_ours", dest + " already holds game files (" + string.Join(", ", present) + ") that HP1Setup did not install. They are left as they are. Choose an empty folder for the game data.");
    }

    // Copies the data folders into `<dir>.new` and swaps them in, keeping the user's saves; the
    // `.zalmera-installing` marker lets an interrupted run be resumed, `.zalmera-installed` records the install.
    private static void Copy(string root, string dest, List<Entry> manifest)
    {
        // Maps each manifest and ini path to its canonical spelling, so a source file in another
        // case is written as the manifest spells it. Paths outside the manifest keep the case they
        // have in the source.
        var canon = manifest.Select(e => e.Path).Concat(CanonIni).ToDictionary(p => p, p => p, StringComparer.OrdinalIgnoreCase);
        var copies = new List<(string From, string To)>();
        // Save is copied as well, but outside the staging scheme; .exe files are left out of every
        // folder.
        foreach (var dir in DataDirs.Append("Save"))
        {
            var source = DirCI(root, dir);
            if (source == null) continue;
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                if (Ext(file) == ".exe") continue;
                // Relative paths use forward slashes, so they match the manifest keys on every
                // platform.
                var relative = dir + "/" + Path.GetRelativePath(source, file).Replace('\\', '/');
                copies.Add((file, canon.TryGetValue(relative, out var cased) ? cased : relative));
            }
        }
        Directory.CreateDirectory(dest);
        // The installing marker is written before anything is staged, so after a stop from here
        // on, RefuseForeign lets this folder through again.
        File.WriteAllText(Path.Combine(dest, ".zalmera-installing"), "");
        // Recovers from an interrupted run. Stale .new folders are discarded. An .old folder is
        // moved back when its live folder is gone, since the stop came between the two moves;
        // otherwise the live folder already replaced it, and the .old folder is deleted.
        foreach (var dir in DataDirs)
        {
            var fresh = Path.Combine(dest, dir + ".new");
            var old = Path.Combine(dest, dir + ".old");
            if (Directory.Exists(fresh)) Directory.Delete(fresh, true);
            if (Directory.Exists(old))
            {
                if (DirCI(dest, dir) == null) Directory.Move(old, Path.Combine(dest, dir));
                else Directory.Delete(old, true);
            }
        }
        // Progress here counts the bytes of every file to be copied, not only the manifest files.
        var total = copies.Sum(p => Size(p.From));
        long done = 0;
        var shown = -1;
        foreach (var (from, to) in copies)
        {
            // Every target starts with a folder from DataDirs or with Save, so the slash is always
            // found.
            var slash = to.IndexOf('/');
            var top = to[..slash];
            var rest = to[(slash + 1)..];
            var target = top == "Save" ? Path.Combine(dest, "Save", rest) : Path.Combine(dest, top + ".new", rest);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Data files overwrite anything already in their staging folder. Saves go straight
            // into Save and never replace an existing save.
            if (top != "Save" || !File.Exists(target)) File.Copy(from, target, true);
            done += Size(from);
            Progress(done, total, ref shown);
        }
        var replaced = new List<string>();
        // For each folder, the live folder becomes .old and then .new takes its name. A data
        // folder the source lacks has no .new folder, so the destination keeps whatever it holds.
        foreach (var dir in DataDirs)
        {
            var fresh = Path.Combine(dest, dir + ".new");
            if (!Directory.Exists(fresh)) continue;
            var current = DirCI(dest, dir);
            if (current != null)
            {
                var old = Path.Combine(dest, dir + ".old");
                Directory.Move(current, old);
                replaced.Add(old);
            }
            Directory.Move(fresh, Path.Combine(dest, dir));
        }
        // The informational version may be null, which leaves setup= empty in the marker.
        var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The marker is written under a temporary name and then moved into place, so
        // .zalmera-installed never exists half written. .zalmera-installing is removed only after that,
        // and the replaced .old folders last, so a stop at any point leaves a state the next run
        // can pick up.
        var marker = Path.Combine(dest, ".zalmera-installed.tmp");
        File.WriteAllText(marker, $"data={_data}\nedition={_edition}\nsetup={version}\n");
        File.Move(marker, Path.Combine(dest, ".zalmera-installed"), true);
        // The installing marker is removed only after the installed marker is in place.
        File.Delete(Path.Combine(dest, ".zalmera-installing"));
        // The .old folders are deleted last. If this stops partway, the next run's recovery loop
        // finds the live folders present and deletes the leftovers.
        foreach (var old in replaced) Directory.Delete(old, true);
    }
}
