namespace HPEngine.Packaging;

/// <summary>
/// Finds where the game is installed.
/// </summary>
public static class InstallRoot
{
    public const int ExitCode = 4;

    /// <summary>The subdirectory next to the executable that may hold the game install.</summary>
    public const string SetupDir = "game";

    /// <summary>
    /// The game's install directory: <paramref name="rootArg" /> when given (--root), otherwise
    /// the first of the executable's own directory, its parent and its <see cref="SetupDir" />
    /// subdirectory that has all of <see cref="RequiredDirs" />.
    /// </summary>
    public static string Resolve(string? rootArg, string? exeDir)
    {
        if (rootArg is not null)
        {
            var root = Path.GetFullPath(rootArg);
            // An explicit root is never searched around; it is either an install or an error
            // naming what is missing.
            return Missing(root) is not { } problem ? root
                : throw new InstallRootException($"--root {rootArg}: this is not a game install ({root}: {problem}).{Hint}");
        }
        // An empty exeDir counts as absent too.
        if (string.IsNullOrEmpty(exeDir))
        {
            throw new ArgumentNullException(nameof(exeDir));
        }
        var here = Path.GetFullPath(exeDir);
        var hereMissing = Missing(here);
        if (hereMissing == null)
        {
            return here;
        }
        // Trimming the separator first makes "/opt/hp/" yield "/opt" rather than "/opt/hp". A
        // file-system root has no parent, which is reported instead of searched.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(here));
        var parentMissing = parent is null ? "there is no parent directory" : Missing(parent);
        if (parentMissing == null)
        {
            return parent!;
        }
        // The search order is the executable's directory, then its parent, then its SetupDir; the
        // first complete one wins.
        var answer = Path.Combine(here, SetupDir);
        var answerMissing = Missing(answer);
        if (answerMissing is null)
        {
            return answer!;
        }
        throw new InstallRootException(
            $"game install not found: --root not set, next to the executable ({here}) {hereMissing}, in its parent {parent} {parentMissing}, and in {answer} {answerMissing}.{Hint}");
    }

    const string Hint =
        "\nHint: the easy way is the HPEngine Launcher: it installs your copy of the game and starts it. Or run HP1Setup next to HPEngine with your copy of the game, or unpack HPEngine into the game install directory (where System/ and Maps/ are), or name it explicitly: HPEngine --root <game directory>.";

    /// <summary>
    /// HPEngine's folder in the game directory <paramref name="root" />, created on first use.
    /// </summary>
    public static string DataDir(string root)
    {
        var dir = Path.Combine(root, DataDirName);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The subset of <see cref="RequiredDirs" /> that does not exist under exactly its name,
    /// including names that exist only in another case — the engine opens them with exact
    /// case, and on a case-sensitive file system a half-right tree must not pass.
    /// </summary>
    /// <returns>null when the directory is an install directory, or the reason it is not.</returns>
    public static string? Missing(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return "the directory does not exist";
        }
        var problems = new List<string>();
        foreach (var sub in RequiredDirs)
        {
            // Exists fails here while a case variant is present only on a case-sensitive file
            // system, which is what the message says.
            if (!Directory.Exists(Path.Combine(dir, sub)))
            {
                problems.Add(CaseVariant(dir, sub) switch
                {
                    { } other => $"no directory {sub}/ (there is \"{other}/\", but the engine opens the name \"{sub}\" with exact case, and the file system is case-sensitive)",
                    _ => $"no directory {sub}/",
                });
            }
        }
        return problems.Count == 0 ? null : string.Join("; ", problems);
    }

    /// <summary>The name of a directory matching <paramref name="sub" /> in another case, or null.</summary>
    static string? CaseVariant(string dir, string sub)
    {
        // Only the first case-insensitive match is reported.
        foreach (var found in Directory.EnumerateDirectories(dir))
        {
            var name = Path.GetFileName(found);
            if (string.Equals(name, sub, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }
        return null;
    }

    /// <summary>
    /// The directories every game install must have, by exact name.
    /// </summary>
    public static readonly string[] RequiredDirs = ["System", "Maps"];

    /// <summary>HPEngine's data directory under the game's install directory (DataDir()).</summary>
    public const string DataDirName = "HPEngineData";
}

/// <summary>Something the install directory violates, in a message the user can act on.</summary>
public sealed class InstallRootException(string message) : Exception(message);
