// The rules by which HP1Setup picks its sources, resumes an install and names what it copies.
public class RuleTests : Setup
{
    // Only the first volume of a cabinet is opened (data1.hdr, or data1.cab with no .hdr beside it); an Inno
    // Setup slice is no disc image, a plain .bin is; a rejected game folder is reported before a missing path.
    [Theory]
    [InlineData("cab/data2.cab", "ERROR nothing_found")]
    [InlineData("cab/data1.cab", "ERROR nothing_found")]
    [InlineData("lone/data1.cab", "DONE")]
    [InlineData("inno", "ERROR nothing_found")]
    [InlineData("disc", "ERROR mount_first")]
    [InlineData("nowhere broken", "ERROR missing_files")]
    public void PicksSources(string sources, string expected)
    {
        Cabinet(P("cab"));
        Cabinet(P("lone"), inCab: true);
        Directory.CreateDirectory(P("inno"));
        File.WriteAllText(P("inno/setup-1.bin"), "idska32\x1A slice");
        Directory.CreateDirectory(P("disc"));
        File.WriteAllText(P("disc/game.bin"), "track");
        Game(P("broken"), "System/Render.dll");
        var (code, output) = Run(["--dest", P("dest"), .. sources.Split(' ').Select(P)]);
        Assert.Equal(expected == "DONE" ? 0 : 2, code);
        Assert.Contains("\n" + expected + " ", output);
    }

    // A run stopped mid-copy (its marker, a half-filled System.new, Maps moved aside) is taken up and finished.
    [Fact]
    public void ResumesAnInterruptedInstall()
    {
        Game(P("game"));
        Directory.CreateDirectory(P("dest/System.new"));
        File.WriteAllText(P("dest/System.new/Half.u"), "");
        Directory.CreateDirectory(P("dest/Maps.old"));
        Directory.CreateDirectory(P("dest/System"));
        File.WriteAllText(P("dest/System/Old.u"), "");
        File.WriteAllText(P("dest/.zalmera-installing"), "");
        Assert.Equal(0, Run("--dest", P("dest"), P("game")).Code);
        Assert.Equal([".zalmera-installed", "Maps", "System"], Directory.EnumerateFileSystemEntries(P("dest")).Select(Path.GetFileName).Order());
        Assert.Equal(GameFiles.Length - 1, Directory.GetFiles(P("dest/System")).Length);
    }

    // The data folders and the setup ini files take the release's spelling whatever the source's case.
    [Fact]
    public void InstallsInReleaseCase()
    {
        foreach (var (path, data) in GameFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P("game/" + path.ToLowerInvariant()))!);
            File.WriteAllBytes(P("game/" + path.ToLowerInvariant()), data);
        }
        Assert.Equal(0, Run("--dest", P("dest"), P("game")).Code);
        Assert.Equal(["DefUser.ini", "Default.ini", "engine.dll", "hpbase.u", "render.dll"],
            Directory.EnumerateFiles(P("dest/System")).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.True(File.Exists(P("dest/Maps/entry.unr")));
    }
}
