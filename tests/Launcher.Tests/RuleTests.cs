/*
 * Pins the launcher's pure helpers at their edges. Each table row goes straight into one static
 * method, and the whole result is compared, so no window or process is involved.
 */
using HPEngine.Launcher;
using Xunit;

namespace Launcher.Tests;

/// <summary>The rules the window relies on, at their edges.</summary>
public class RuleTests
{
    /// <summary>
    /// STEP maps a known step to its index (check is 2), and PROGRESS turns a percent into a
    /// fraction (12.5 gives 0.125). Out-of-range or unknown input comes back Malformed with its
    /// reason, and the raw line is kept in the record.
    /// </summary>
    [Theory]
    [InlineData("STEP check", SetupKind.Step, "check", "", 2, 0)]
    [InlineData("STEP verify", SetupKind.Malformed, "", "unknown step 'verify'", -1, 0)]
    [InlineData("PROGRESS 12.5", SetupKind.Progress, "", "", -1, 0.125)]
    [InlineData("PROGRESS 101", SetupKind.Malformed, "", "progress '101' is not 0..100", -1, 0)]
    [InlineData("EDITION US153_NOCD US 1.53: exact", SetupKind.Edition, "US153_NOCD", "US 1.53: exact", -1, 0)]
    [InlineData("ERROR missing_files ", SetupKind.Malformed, "", "ERROR without '<key> <text>'", -1, 0)]
    [InlineData("REPORT http://example.org", SetupKind.Malformed, "", "REPORT without an https link", -1, 0)]
    [InlineData("DONE /a game", SetupKind.Done, "", "/a game", -1, 0)]
    [InlineData("   at Program.Main()", SetupKind.Malformed, "", "unknown line", -1, 0)]
    public void SetupProtocol_ParsesEachLineKind(string line, SetupKind kind, string key, string text, int index, double progress) =>
        Assert.Equal(new SetupLine(kind, key, text, index, progress, line), SetupProtocol.Parse(line));

    /// <summary>
    /// Exit codes 4, 5 and 6 pick the line of their kind, and of two [Mods] lines the later one (B)
    /// is expected. Code 1 picks [Crash].
    /// </summary>
    [Theory]
    [InlineData(5, "[Mods] B is missing")]
    [InlineData(6, "[Map] M not found")]
    [InlineData(4, "--root /g: this is not a game install (no System/).")]
    [InlineData(1, "[Crash] boom")]
    [InlineData(2, null)]
    public void EngineError_PicksTheLineForTheExitCode(int code, string? picked)
    {
        string[] lines = ["[Mods] A is missing", "[Mods] B is missing", "[Map] M not found", "--root /g: this is not a game install (no System/).", "[Crash] boom", "Unhandled exception. X"];
        // For code 2 the [Crash] line is dropped (lines[..^2] plus the last line), so the pick
        // falls back to the unhandled-exception line, which a null row stands for.
        Assert.Equal(picked ?? "Unhandled exception. X", EngineError.Pick(code == 2 ? lines[..^2].Append(lines[^1]) : lines, code));
    }

    /// <summary>
    /// Older(a, b) is true when a sorts before b. Components compare numerically (1.10 after 1.9),
    /// a prerelease sorts before its release, and +build metadata does not count.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.0-rc", "1.0", true)]
    [InlineData("1.0-rc.2", "1.0-rc.10", true)]
    [InlineData("1.0-1", "1.0-alpha", true)]
    [InlineData("1.10", "1.9", false)]
    [InlineData("1.4.2+abc", "1.4.2", false)]
    public void Updates_OrdersVersions(string a, string b, bool older) => Assert.Equal(older, Updates.Older(a, b));

    /// <summary>
    /// A draft is skipped in both rows. A stable build is offered only the stable v2.0.0, while a
    /// prerelease build may take the prerelease, and Version comes back without the v.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "2.0.0")]
    [InlineData("1.0.0-rc.1", "3.0.0-rc.1")]
    public void Updates_SkipsDraftsAndPrereleasesForAStableBuild(string current, string picked) =>
        Assert.Equal(picked, Updates.Pick("""
            [{"tag_name":"v4.0.0","html_url":"p","draft":true},
             {"tag_name":"v3.0.0-rc.1","html_url":"p","prerelease":true},
             {"tag_name":"v2.0.0","html_url":"p"}]
            """, current)?.Version);

    /// <summary>
    /// On Linux a relative env value is ignored for the home's .local/share, and an absolute one is
    /// used. Backslashes become slashes, so one expectation fits Windows.
    /// </summary>
    [Theory]
    [InlineData(Os.Linux, "relative/share", "/h/.local/share/HPEngine/game")]
    [InlineData(Os.Linux, "/x", "/x/HPEngine/game")]
    [InlineData(Os.Windows, "", "/h/AppData/Local/HPEngine/game")]
    [InlineData(Os.MacOS, "/x", "/h/Library/Application Support/HPEngine/game")]
    public void DataDir_GameFolderPerSystem(Os os, string env, string want) =>
        Assert.Equal(want, DataDir.Game(os, _ => env, "/h").Replace('\\', '/'));

    /// <summary>
    /// Only [Mods] Enabled= lines are replaced: old ones go, comments and other keys stay. A
    /// missing section is added in the text's own line endings.
    /// </summary>
    [Theory]
    [InlineData("", "[Mods]\nEnabled=A\n")]
    [InlineData("[Engine]\r\nX=1\r\n", "[Engine]\r\nX=1\r\n\r\n[Mods]\r\nEnabled=A\r\n")]
    [InlineData("[Mods]\nEnabled=Old\n; note\nEnabled=Old2\n[Next]\n", "[Mods]\nEnabled=A\n; note\n[Next]\n")]
    [InlineData("[Mods]\nKeep=1\n[Next]\n", "[Mods]\nKeep=1\nEnabled=A\n[Next]\n")]
    public void ModsIni_WriteEnabled_RewritesOnlyTheList(string text, string want) =>
        Assert.Equal(want, ModsIni.WriteEnabled(text, ["A"]));

    /// <summary>
    /// The same Joy prefix under [Other] survives, since only the named section is filtered.
    /// </summary>
    [Fact]
    public void PadReset_DropsOnlyJoyKeysOfItsSection_KeepingCrlf() =>
        Assert.Equal("[Engine.Input]\r\nJump=Space\r\n[Other]\r\nJoyB=1\r\n",
            PadReset.Drop("[Engine.Input]\r\nJoyA=Jump\r\nJump=Space\r\n[Other]\r\nJoyB=1\r\n", "Engine.Input", k => k.StartsWith("Joy"), out _));
}
