using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace HPEngine.Launcher;

/// <summary>
/// The update swaps the Launcher binary and the HPEngine directory in place by renames. Each old
/// item is kept as a backup until the new one stands.
/// </summary>
public static class SelfUpdate
{
    /// <summary>A rollback that did not finish. Further updates are refused until it is repaired.</summary>
    public sealed class RollbackIncomplete(string message, Exception? inner)
        : Exception(message, inner);

    /// <summary>Next to the files it will replace: unpacking has to end on the same filesystem
    /// that the renames run on.</summary>
    public const string StageName = ".hpengine-update";
    public const string BackupSuffix = ".update-old";
    public const string IncompleteName = ".hpengine-update-incomplete";
    public const string HelperPrefix = "hpengine-update-";
    /// <summary>
    /// Helper directories whose last write time is newer than this are kept by CleanHelpers.
    /// </summary>
    public static readonly TimeSpan HelperMaxAge = TimeSpan.FromMinutes(10);

    /// <summary>The file name of the Launcher binary on this platform.</summary>
    public static string LauncherName =>
        OperatingSystem.IsWindows() ? "HPEngine Launcher.exe" : "HPEngine-Launcher";

    /// <summary>
    /// Null for every other architecture and OS combination, such as arm64 or macOS.
    /// </summary>
    public static string? ArchiveName =>
        RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? OperatingSystem.IsWindows() ? "HPEngine-win-x64.zip"
            : OperatingSystem.IsLinux() ? "HPEngine-linux-x64.tar.gz"
            : null
            : null;

    /// <summary>Ed25519 over all archive bytes; the signature is given as base64 text.</summary>
    public static bool SignatureOk(byte[] archive, byte[] sigBase64, byte[] key)
    {
        try
        {
            // Trim lets a signature file that ends with a newline pass. A null sigBase64 throws
            // ArgumentNullException, which is an ArgumentException, so it gives false.
            var signature = Convert.FromBase64String(
                Encoding.UTF8.GetString(sigBase64).Trim());
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            verifier.BlockUpdate(archive, 0, archive.Length);
            // A decoded signature that is not exactly 64 bytes is rejected even if the verifier
            // accepted it.
            return signature.Length == 64 && verifier.VerifySignature(signature);
        }
        catch (Exception e) when (e is FormatException or ArgumentException
                                      or Org.BouncyCastle.Crypto.CryptoException)
        {
            return false;
        }
    }

    /// <summary>Checks signature and content of the downloaded archive and unpacks it into
    /// the stage; null = OK, otherwise the reason.</summary>
    public static string? Verify(
        string archive, byte[]? sig, byte[]? key, string version, string launcherName, string stage)
    {
        // A failed verification must not leave the unpacked and unverified tree behind.
        string No(string text)
        {
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return text;
        }

        // Checked before SignatureOk, because an Ed25519 public key is exactly 32 bytes.
        if (key is not { Length: 32 }) return No("This Launcher's update key is invalid.");

        // The whole archive is verified before anything is unpacked, so unsigned content never
        // reaches the stage.
        if (!SignatureOk(File.ReadAllBytes(archive), sig, key))
            return No("The download is not signed by HPEngine, so it was not installed.");

        try
        {
            // Any earlier stage is removed first. Zip extraction here does not overwrite, and tar
            // is called with overwriteFiles false, so leftovers would make unpacking fail.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);
            if (archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ZipFile.ExtractToDirectory(archive, stage);
            }
            else
            {
                using var gz = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
                // Any name not ending in .zip is read as a gzip-compressed tar.
                TarFile.ExtractToDirectory(gz, stage, overwriteFiles: false);
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException
                                      or UnauthorizedAccessException)
        {
            return No("The downloaded file could not be unpacked: " + e.Message);
        }

        var exe = Path.Combine(stage, launcherName);

        // Apply moves exactly these two items, so both must be present in the stage.
        if (!File.Exists(exe) || !Directory.Exists(Path.Combine(stage, "HPEngine")))
            return No("The downloaded file is not an HPEngine package.");

        // RunVersion returns null when the run fails, and null never equals version, so a failed
        // or hung binary is rejected.
        if (RunVersion(exe) != version)
            return No($"The downloaded Launcher is not version {version}.");

        return null;
    }

    /// <summary>Runs the new binary with --version and returns what it prints; it gets 20 s
    /// to exit. null = did not work out.</summary>
    private static string? RunVersion(string exe)
    {
        try
        {
            using var process = Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--version")
            {
                RedirectStandardOutput = true, UseShellExecute = false
            })!;
            var read = process.StandardOutput.ReadToEndAsync();   // before: a full pipe stalls the program
            // Kill(true) also ends child processes. A binary still running after 20 s counts as
            // failed.
            if (!process.WaitForExit(20000)) { process.Kill(true); return null; }
            return read.Result.Trim();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                      or InvalidOperationException or IOException) { return null; }
    }

    /// <summary>Renames a directory or a file.</summary>
    private static void Move(string source, string target)
    {
        // Neither move overwrites: an existing target throws IOException, which is why Apply
        // clears or moves targets first.
        if (Directory.Exists(source)) Directory.Move(source, target);
        else File.Move(source, target);
    }

    private static void Delete(string path)
    {
        // A path that does not exist is left as it is, not reported as an error.
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
    }

    /// <returns>null, or the reason why a backup could not be deleted; it is then renamed
    /// aside under a random suffix.</returns>
    private static string? Clear(string bak)
    {
        try
        {
            Delete(bak);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Eight hex characters of a GUID, e.g. "HPEngine.update-old-3f9a1c0e", free the backup
            // name for the next run. If this Move fails too, its exception leaves Clear.
            var moved = bak + "-" + Guid.NewGuid().ToString("N")[..8];
            Move(bak, moved);
            return Path.GetFileName(moved) + " could not be deleted (" + e.Message + ")";
        }
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>The notice about a rollback that did not finish, or null when there is none.</summary>
    public static string? IncompleteNotice(string installDir)
    {
        var marker = Path.Combine(installDir, IncompleteName);

        if (!File.Exists(marker)) return null;

        string text;
        try { text = File.ReadAllText(marker).Trim(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { text = e.Message; }
        return $"An earlier Launcher update could not put the old files back ({text}). " +
               "Updating is off until this is repaired: " +
               $"download HPEngine again from the release page, unpack it over {installDir}, " +
               $"then delete the file {marker}.";
    }

    /// <summary>An update is offered when the release has an archive and a signature, a key
    /// is embedded, and no rollback was left unfinished.</summary>
    public static bool Offered(Release? r, byte[]? key, string installDir)
        => r is { Archive: not null, Sig: not null } && key is not null &&
           !File.Exists(Path.Combine(installDir, IncompleteName));

    /// <summary>Moves the Launcher binary and the HPEngine directory from the stage into the
    /// install directory. The old items become *.update-old and are deleted afterwards; on an
    /// error everything already moved is put back.</summary>
    /// <returns>null, or a note about leftovers that could not be deleted</returns>
    public static string? Apply(string stage, string installDir, string launcherName,
        Action<string>? step = null)
    {
        var marker = Path.Combine(installDir, IncompleteName);

        // As long as the marker exists, every Apply refuses to start. It goes only when someone
        // deletes it.
        if (File.Exists(marker))
            throw new RollbackIncomplete(
                "an earlier update could not put the old install back: " +
                File.ReadAllText(marker).Trim(), null);

        // Had means the target existed and was moved to its backup. Moved means the staged item is
        // in place. The rollback undoes exactly these two steps.
        var items =
            new List<(string Name, string Stage, string Target, string Bak, bool Had, bool Moved)>();
        var issues = new List<string>();
        try
        {
            // The binary goes first, then the directory; the rollback walks the list in reverse.
            foreach (var name in new[] { launcherName, "HPEngine" })
            {

                var from = Path.Combine(stage, name);
                var to = Path.Combine(installDir, name);
                var bak = to + BackupSuffix;
                bool had;
                // A backup with the target still present is left over from a finished run and is
                // cleared. A backup without a target means an earlier run stopped between the two
                // renames.
                if (Exists(bak))
                {
                    if (Exists(to))
                    {
                        var fail = Clear(bak);                     // remnant of an earlier Apply
                        if (fail != null) issues.Add(fail);
                    }
                    else Move(bak, to);   // Earlier interruption: restore the old version first
                }
                had = Exists(to);
                step?.Invoke("backup " + name);
                if (had) Move(to, bak);
                // The entry is recorded before the new item moves in, so a failure in that move
                // still restores the backup (Moved is false).
                items.Add((name, from, to, bak, had, false));
                step?.Invoke(name);
                Move(from, to);
                items[^1] = (name, from, to, bak, had, true);
            }
        }
        catch (Exception mainEx)
        {
            var remaining = new List<string>();

            // The last change is undone first, so with both items moved the directory is restored
            // before the binary.
            foreach (var (name, from, to, bak, had, moved) in items.AsEnumerable().Reverse())
            {
                try
                {
                    // The new item goes back to the stage, which frees the target name for the
                    // backup and keeps the new files.
                    if (moved) Move(to, from);
                    step?.Invoke("restore " + name);
                    if (had) Move(bak, to);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { remaining.Add(name + ": " + e.Message); }
            }

            // Everything was put back: the previous version still stands, just rethrow.
            if (remaining.Count == 0) throw;

            var text = string.Join("; ", remaining) +
                       $" (the old items are in *{BackupSuffix}, the new ones in {stage}; nothing was deleted)";

            // Writing the marker is best effort; RollbackIncomplete is thrown either way.
            try { File.WriteAllText(marker, text + "\n"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            throw new RollbackIncomplete(text, mainEx);
        }

        // This runs only after both items are in place. Errors here are reported as notes and
        // never undo the new install.
        foreach (var (_, _, _, bak, _, _) in items)
        {
            try
            {
                var fail = Clear(bak);
                if (fail != null) issues.Add(fail);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { issues.Add(Path.GetFileName(bak) + " left (" + e.Message +
                         "); the next update deletes it"); }
        }
        return issues.Count > 0
            ? "the new install is in place; " + string.Join("; ", issues)
            : null;
    }

    /// <summary>Entry point of the "--apply-update pid dir stage name" process: waits for the
    /// old Launcher to exit, applies the update, writes the result to a log in the temp
    /// directory and starts the Launcher again.</summary>
    /// <returns>0 when the update was applied, otherwise 1.</returns>
    public static int Helper(string[] a, bool restart = true, int waitMs = 60 * 1000)
    {
        var log = Path.Combine(Path.GetTempPath(), "hpengine-update.log");
        var installDir = a[2];
        var stage = a[3];
        var launcherName = a[4];
        string? cause = null, leftover = null;
        var worked = true;
        var brokenBadly = false;

        try
        {
            // GetProcessById throws ArgumentException when no process has this id, which counts as
            // already exited.
            using var app = Process.GetProcessById(int.Parse(a[1]));
            // waitMs defaults to 60 s. On timeout nothing is applied and the old Launcher is not
            // restarted.
            if (!app.WaitForExit(waitMs))
            {
                // Nothing is changed and no second Launcher is started.
                worked = false;
                cause = "the Launcher did not exit";
            }
        }
        catch (ArgumentException) { /* The pid is already gone */ }

        // The exclusive file handles of the old instance are released somewhat later than
        // the process end: Rename can come too early.
        for (var retry = 0; worked && retry < 10; retry++)
        {
            try
            {
                // An IOException or UnauthorizedAccessException from Apply means the rollback
                // finished, so retrying is allowed: up to 10 tries 500 ms apart, about 5 s.
                leftover = Apply(stage, installDir, launcherName, null);
                // Clears the error of an earlier try, so a later success reports "updated".
                cause = null;
                break;
            }
            catch (RollbackIncomplete e)
            {
                cause = e.Message;
                brokenBadly = true;
                break;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { cause = e.Message; System.Threading.Thread.Sleep(500); }
        }

        // After an unfinished rollback the stage is kept: it still holds the new items.
        if (!brokenBadly)
        {
            try { Delete(stage); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { leftover = (leftover == null ? "" : leftover + "; ") +
                         $"the stage {stage} was left ({e.Message})"; }
        }

        var result = cause == null
            ? "updated"
            : !worked
                ? "FAILED, nothing was changed (no second Launcher started): " + cause
                : brokenBadly
                    ? "FAILED, the old install could NOT be put back: " + cause
                    : "FAILED, the old install is back: " + cause;

        try
        {
            // One appended line per helper run, holding the result, the install directory and any
            // leftovers.
            File.AppendAllText(log,
                $"{DateTime.Now:s} {result} ({a[2]})" + (leftover == null ? "" : $" [{leftover}]") + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        var exe = Path.Combine(a[2], a[4]);

        // After a failed Apply with full rollback the old Launcher is started again. After a
        // timeout none is started, because the old one may still run.
        if (restart && worked && File.Exists(exe))
            Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            { WorkingDirectory = a[2], UseShellExecute = false });
        return cause is null ? 0 : 1;
    }

    /// <summary>Starts a copy of the current binary from the system temp directory as the
    /// update helper, so that the installed binary can be replaced.</summary>
    public static void StartHelper(string installDir, string stage)
    {
        // A fresh random directory per helper. Its prefix is what CleanHelpers matches.
        var tool = Path.Combine(Path.GetTempPath(), HelperPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tool);
        var path = Path.Combine(tool, Path.GetFileName(Environment.ProcessPath)!);
        // The helper runs from this copy, so the installed binary it replaces is not the running
        // one.
        File.Copy(Environment.ProcessPath!, path);
        if (!OperatingSystem.IsWindows())   // SetUnixFileMode is Unix-only.
            File.SetUnixFileMode(path, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);

        // The argument order must match what Helper reads: pid, install directory, stage, binary
        // name.
        Process.Start(new System.Diagnostics.ProcessStartInfo(path)
        {
            ArgumentList = { "--apply-update", Environment.ProcessId.ToString(),
                             installDir, stage, LauncherName },
            UseShellExecute = false
        });
    }

    /// <summary>Deletes helper copies left in the temp directory and returns how many were
    /// removed. Those younger than 10 minutes are left alone: they might still be running.</summary>
    public static int CleanHelpers(string tempDir, DateTime utcNow)
    {
        var removed = 0;
        try
        {
            // A temp directory that cannot be listed ends the cleanup with the count so far.
            foreach (var dir in Directory.EnumerateDirectories(tempDir, HelperPrefix + "*"))
            {
                try
                {
                    // Age comes from the directory's last write time. At 12 minutes it is deleted;
                    // at 8 minutes it is kept.
                    if (utcNow - Directory.GetLastWriteTimeUtc(dir) > HelperMaxAge)
                    {
                        Directory.Delete(dir, true);
                        removed++;
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return removed;
    }

}
