/*
 * Runs HP1Setup end to end through the helpers it inherits from Setup, and checks the exit code
 * and printed lines of each job against the files the job leaves behind. Each test first builds
 * its inputs on disk: game trees, a cabinet, a zip, or a tar named .7z. It then runs the tool once
 * or more and matches the STEP, EDITION, WARNING, PROGRESS, DONE and ERROR lines in its output.
 * The assertions expect exit code 0 on success, 1 when the manifest check fails and 2 on every
 * refusal.
 */
using System.Formats.Tar;
using System.IO.Compression;

// Each job HP1Setup offers, run as a user runs it.
public class JobTests : Setup
{
    [Fact]
    public void Help()
    {
        // Exit code 0 and the usage line are all the help job must produce; Contains lets the rest
        // of the help text change freely.
        var (code, output) = Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("Usage: HP1Setup [--dest <dir>] <source>", output);
    }

    [Fact]
    public void UnpackCabFollowsSplitScrambledDeflatedFiles()
    {
        // The cabinet built under cab unpacks into out, with its files under a Game folder that
        // the loop reads back byte for byte against GameFiles.
        var (code, output) = Run("--unpack-cab", Cabinet(P("cab")), P("out"));
        // Comparing code and output as one pair shows both in a single failure message.
        Assert.Equal((0, "6 files\n"), (code, output));
        foreach (var (path, data) in GameFiles)
            Assert.Equal(data, File.ReadAllBytes(P("out/Game/" + path)));
    }

    [Fact]
    public void UnpackCabTakesAPathRepeatedInAnotherCaseOnce()
    {
        // Copies GameFiles and gives the second entry the first entry's bytes under an upper-case
        // path, so two entries differ only in letter case.
        var files = GameFiles.ToArray();
        files[1] = ("System/ENGINE.DLL", files[0].Data);
        var (code, output) = Run("--unpack-cab", Cabinet(P("cab"), files: files), P("out"));
        // Only one of the two colliding entries is written, so the count drops from 6 to 5.
        Assert.Equal((0, "5 files\n"), (code, output));
        // Exactly one dll is left in out/Game/System, spelled Engine.dll, so the differently cased
        // entry added no second file.
        Assert.Equal([P("out/Game/System/Engine.dll")], Directory.GetFiles(P("out/Game/System"), "*.dll", SearchOption.TopDirectoryOnly));
    }

    [Fact]
    public void CheckManifestsReportsTheEmptyShippedManifests()
    {
        // Run with no source, this job checks the manifests that ship with the tool.
        var (code, output) = Run("--check-manifests");
        // Each of the three manifests comes out Unknown against the edition it should name, and
        // any such mismatch makes the job exit with 1.
        Assert.Equal(1, code);
        Assert.Equal("us153.sha1: Unknown, want US153\nuk11.sha1: Unknown, want UK11\nru_ea.sha1: Unknown, want RU_EA\n", output);
    }

    [Theory]
    [InlineData("folder")]
    [InlineData("file")]
    [InlineData("zip")]
    [InlineData("7z")]
    [InlineData("hdr")]
    public void InstallsFrom(string kind)
    {
        // Game builds a game tree under src/Game and returns that folder, which the zip and tar
        // cases archive.
        var game = Game(P("src/Game"));
        // HP.exe is an extra file in the source; the check on dest/System/HP.exe below shows it is
        // not copied.
        File.WriteAllText(P("src/Game/System/HP.exe"), "exe");
        // The default arm, hdr, installs from a cabinet.
        var source = kind switch
        {
            "folder" => P("src"),
            "file" => P("src/Game/System/Engine.dll"),
            "zip" => P("game.zip"),
            "7z" => P("game.7z"),
            _ => Cabinet(P("cab")),
        };
        // includeBaseDirectory true puts the Game folder itself at the top of the archive.
        if (kind == "zip") ZipFile.CreateFromDirectory(game, source, CompressionLevel.Fastest, true);
        if (kind == "7z") TarFile.CreateFromDirectory(game, source, true); // bsdtar reads a tar whatever its name
        var (code, output) = Run("--dest", P("dest"), source);
        Assert.Equal(0, code);
        // Folder and single-file sources are read in place, so only archives and cabinets print an
        // unpack step between find and check.
        Assert.StartsWith(kind is "folder" or "file" ? "STEP find\nSTEP check\n" : "STEP find\nSTEP unpack\nSTEP check\n", output);
        // With the shipped manifests empty, no release is recognised, so the install goes on with
        // edition Unknown and an unverified warning.
        Assert.Contains("\nEDITION Unknown Unknown release: unverified\nWARNING unverified This release of the game is not recognised", output);
        Assert.Contains("\nSTEP copy\nPROGRESS ", output);
        // Progress ends at 100, and DONE naming the destination is the last line.
        Assert.EndsWith("PROGRESS 100\nDONE " + P("dest") + "\n", output);
        foreach (var (path, data) in GameFiles) Assert.Equal(data, File.ReadAllBytes(P("dest/" + path)));
        Assert.False(File.Exists(P("dest/System/HP.exe")));
        // Only Maps and System are created in dest; Order makes the comparison independent of
        // directory listing order.
        Assert.Equal(["Maps", "System"], Directory.GetDirectories(P("dest")).Select(Path.GetFileName).Order());
        // The .zalmera-installed marker starts with the data and edition lines and then the setup
        // version; .zalmera-installing must be gone after a successful run.
        Assert.StartsWith("data=Unknown\nedition=Unknown release: unverified\nsetup=1.0.0", File.ReadAllText(P("dest/.zalmera-installed")));
        Assert.False(File.Exists(P("dest/.zalmera-installing")));
    }

    [Fact]
    public void SecondRunReplacesItsOwnInstallAndKeepsSaves()
    {
        // The first install copies a save from the source, so the second run can show which copy
        // of it wins.
        Game(P("game"));
        Directory.CreateDirectory(P("game/Save"));
        File.WriteAllText(P("game/Save/save1.hp1sav"), "source");
        Assert.Equal(0, Run("--dest", P("dest"), P("game")).Code);
        // The save in dest is changed and a stray map is added, so the second run can be told
        // apart from the first.
        File.WriteAllText(P("dest/Save/save1.hp1sav"), "played");
        File.WriteAllText(P("dest/Maps/Stale.unr"), "old");
        var (code, output) = Run("--dest", P("dest"), P("game"));
        Assert.Equal(0, code);
        Assert.EndsWith("DONE " + P("dest") + "\n", output);
        // The save edited in dest survives rather than the source's copy, while Stale.unr, which
        // the source lacks, is removed.
        Assert.Equal("played", File.ReadAllText(P("dest/Save/save1.hp1sav")));
        Assert.False(File.Exists(P("dest/Maps/Stale.unr")));
        Assert.Equal(["Maps", "Save", "System"], Directory.GetDirectories(P("dest")).Select(Path.GetFileName).Order());
        // its own install as the source: checked, nothing copied
        Assert.EndsWith("STEP copy\nDONE " + P("dest") + "\n", Run("--dest", P("dest"), P("dest")).Out);
    }

    [Theory]
    [InlineData("nothing_found")]
    [InlineData("not_found")]
    [InlineData("mount_first")]
    [InlineData("dest_not_ours")]
    [InlineData("missing_files")]
    [InlineData("already_installed")]
    public void Refuses(string key)
    {
        // A game.iso file in src serves the mount_first case; the other cases ignore it.
        Directory.CreateDirectory(P("src"));
        File.WriteAllText(P("src/game.iso"), "iso");
        // Each key maps to the arguments that should trigger that refusal, such as no source, a
        // path that does not exist, an .iso image, or a dest that already holds a game tree.
        string[] args = key switch
        {
            "nothing_found" => ["--dest", P("dest")],
            "not_found" => ["--dest", P("dest"), P("nowhere")],
            "mount_first" => ["--dest", P("dest"), P("src/game.iso")],
            "dest_not_ours" => ["--dest", Game(P("dest")), Game(P("game"))],
            "missing_files" => ["--dest", P("dest"), Game(P("game"), "System/Engine.dll")],
            _ => [Game(P("other"))],
        };
        // already_installed runs an executable obtained for a directory holding a game tree and
        // passes only another game folder; every other key runs Exe() with its arguments.
        var (code, output) = Start(key == "already_installed" ? Exe(Game(P("game"))) : Exe(), null, args);
        // Every refusal exits with 2 and prints an ERROR line that begins with its key.
        Assert.Equal(2, code);
        Assert.Contains("ERROR " + key + " ", output);
        // No refusal leaves an installed marker in dest.
        Assert.False(File.Exists(P("dest/.zalmera-installed")));
        // dest_not_ours and already_installed are refused before the find step starts; every other
        // key prints STEP find first.
        Assert.Equal(key is not ("dest_not_ours" or "already_installed"), output.Contains("STEP find"));
    }

    [Fact]
    public void AsksInATerminalAndInstallsThePathTypedIn()
    {
        // The folder name has a space, so the typed path is quoted.
        Game(P("my game"));
        // With no arguments, the tool reads stdin: the quoted path, then an empty line that
        // answers the press Enter prompt.
        var (code, output) = Start(Exe(P("app")), $"'{P("my game")}'\n\n");
        Assert.Equal(0, code);
        Assert.Contains("press Enter:", output);
        // With no --dest, the install goes to app/game, the game folder inside the directory that
        // Exe was given.
        Assert.Contains("DONE " + P("app/game") + "\n", output);
        Assert.Contains("Done. Start HPEngine.", output);
        Assert.True(File.Exists(P("app/game/.zalmera-installed")));
    }
}
