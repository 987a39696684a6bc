using System;
using System.Collections.Generic;
using System.IO;

namespace HPEngine.Packaging;

public sealed class InstallRootException : Exception
{
    public InstallRootException(string message) : base(message)
    {
    }
}

/// <summary>
/// Where the game actually is.
///
/// A directory is a game install when it holds the game tree. The engine opens
/// those directories with exact case, so on a case-sensitive file system a
/// differently spelled one does not count. The engine expects its
/// configuration to sit in <see cref="DataDir"/> inside that directory.
/// </summary>
public static class InstallRoot
{
    public const int ExitCode = 4;

    /// <summary>
    /// The directories a game install must contain, with this exact case.
    /// </summary>
    public static readonly string[] RequiredDirs = { "System", "Maps" };

    /// <summary>The subdirectory beside the executable that a packaged install
    /// puts the game tree into; it is tried after the executable's directory
    /// and its parent.</summary>
    public const string SetupDir = "game";

    /// <summary>
    /// Where the engine reads its configuration and writes its config, cache,
    /// save, user maps and crash logs.
    /// </summary>
    public const string DataDirName = "HPEngineData";

    /// <summary>The data directory inside <paramref name="root"/>, created on
    /// first use.</summary>
    public static string DataDir(string root)
    {
        string dir = Path.Combine(root, DataDirName);
        // Runs on every call; an existing directory is left as it is.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// What the user asked for, or else the executable's directory, its parent,
    /// or its <see cref="SetupDir"/> subdirectory, failing fast when no game is
    /// there.
    /// </summary>
    public static string Resolve(string? rootArg, string exeDir)
    {
        const string hint = "\nHint: the easy way is the HPEngine Launcher: it installs your copy of the game and starts it. "
            + "Or run HP1Setup next to HPEngine with your copy of the game, or unpack HPEngine into the game install directory (where System/ and Maps/ are), "
            + "or name it explicitly: HPEngine --root <game directory>.";
        // An explicit root is checked alone: a wrong --root fails instead of falling back to the
        // executable's directory.
        if (rootArg != null)
        {
            string root = Path.GetFullPath(rootArg);
            string? missing = Missing(root);
            if (missing != null) throw new InstallRootException($"--root {rootArg}: this is not a game install ({root}: {missing}).{hint}");
            return root;
        }
        // Reached only without --root; an empty string throws here too.
        if (string.IsNullOrEmpty(exeDir)) throw new ArgumentNullException(nameof(exeDir));
        string dir = Path.GetFullPath(exeDir);
        string? here = Missing(dir);
        if (here == null) return dir;
        // an unpacked package: the executable sits in its own directory beside
        // the game tree, not in it
        string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir));
        // The parent is taken after trimming a trailing separator, since GetDirectoryName of a
        // path ending in one returns that same directory; at a root it is null.
        string? above = parent == null ? "there is no parent directory" : Missing(parent);
        if (above == null) return parent!;
        // a package that keeps the game tree in a game/ folder beside the
        // executable
        string sibling = Path.Combine(dir, SetupDir);
        string? there = Missing(sibling);
        if (there == null) return sibling;
        // All three reasons go into the message, so the user sees why each place failed.
        throw new InstallRootException($"game install not found: --root not set, next to the executable ({dir}) {here}, in its parent {parent} {above}, and in {sibling} {there}." + hint);
    }

    /// <summary>
    /// What <paramref name="dir"/> lacks of the game tree, in words that tell a
    /// wrong pick from a wrong spelling; null when everything is there.
    /// </summary>
    public static string? Missing(string dir)
    {
        if (!Directory.Exists(dir)) return "the directory does not exist";
        List<string> problems = new List<string>();
        foreach (string sub in RequiredDirs)
            if (!Directory.Exists(Path.Combine(dir, sub)))
            {
                // Directory.Exists follows the file system's case rule, so only on a
                // case-sensitive one can a differently spelled directory be found here.
                string? found = CaseVariant(dir, sub);
                problems.Add(found == null
                    ? "no directory " + sub + "/"
                    : $"no directory {sub}/ (there is \"{found}/\", but the engine opens the name \"{sub}\" with exact case, and the file system is case-sensitive)");
            }
        // Every gap is reported, joined by "; ", not just the first.
        return problems.Count == 0 ? null : string.Join("; ", problems);
    }

    /// <summary>A different spelling of <paramref name="sub"/>, for the error
    /// message; null when there is none.</summary>
    private static string? CaseVariant(string dir, string sub)
    {
        foreach (string path in Directory.EnumerateDirectories(dir))
        {
            string name = Path.GetFileName(path);
            // The first match in enumeration order is named; with several spellings present, which
            // one is not fixed.
            if (string.Equals(name, sub, StringComparison.OrdinalIgnoreCase)) return name;
        }
        return null;
    }
}
