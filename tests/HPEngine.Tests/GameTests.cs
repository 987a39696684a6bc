// Each job of HPEngine's Main on the test game, run from the program's start as a user runs it.
public class GameTests : Engine
{
    /// <summary>
    /// The test game's folder, written anew by the constructor under this test's own temporary
    /// folder; Play passes it as --root on every run, so each test starts from the same files and
    /// may change them first.
    /// </summary>
    readonly string Root;

    public GameTests() => Root = TestGame.GameWriter.Write(P("game"));

    (int Code, string Out) Play(string args, params string[] more) => Run(["--root", Root, .. args.Split(' '), .. more]);

    /// <summary>
    /// Each '|'-separated piece must appear somewhere in the output, in any order and possibly
    /// inside a longer line, so a row can name just the stable start of a line whose end varies.
    /// </summary>
    static void Said(string output, string lines)
    {
        foreach (var line in lines.Split('|')) Assert.Contains(line, output);
    }

    [Theory]
    [InlineData("--quit-after 2", "[Log] journal: |[Mods] none|[Viewport] 640x480 window|[Pace] Core tick on its own thread|[Perf] core thread:")]
    [InlineData("--quit-after 2 --size 800x600 --fps 30 --single-thread", "[Viewport] 800x600 window|[Pace] logic 30 Hz|[Perf] single thread:")]
    [InlineData("--offscreen-window --quit-after 2", "[Viewport] 1280x720 window|[Perf] core thread:")]
    public void WindowGameDrawsTheStartMap(string args, string said)
    {
        // Each row's args are split on spaces, so no value in them may contain one; the row's
        // expected lines are checked together with the start map's scene line.
        var (code, output) = Play(args);
        // The whole output is the failure message, so a crash shows what HPEngine printed.
        Assert.True(code == 0, output);
        Said(output, "scene #1 TestRoom|" + said);
        Assert.DoesNotContain("no entry HP.General.Product", output); // the window's title is the localised name
    }

    [Fact]
    public void WindowGamePlaysWithModsAndTheLanguageOverTheGame()
    {
        // Write first makes Mods/A/Maps and an empty Extra.unr, and the copy then overwrites it
        // with the Entry map; having no counterpart in the game, it is counted as 1 file added and
        // 0 replaced.
        File.Copy(P("game/Maps/Entry.unr"), Write(P("game/Mods/A/Maps/Extra.unr"), ""), true);
        Write(P("game/HPEngineData/Mods.ini"), "[Mods]\nEnabled=A\n");
        // The game's Default.ini with its Language switched to fra, placed in System/1 beside a
        // Help/1 splash named for that language.
        Write(P("game/System/1/Default.ini"), File.ReadAllText(P("game/System/Default.ini")).Replace("Language=int", "Language=fra"));
        File.Copy(P("game/Help/Splashint.bmp"), Write(P("game/Help/1/Splashfra.bmp"), ""), true);
        Write(P("game/HPEngineData/Default.ini"), "[HPEngine]\nDataLanguage=fra\n");
        var (code, output) = Play("--quit-after 1");
        Assert.True(code == 0, output);
        Said(output, "[Language] fra -> |[Mods] active: A (0 game files replaced, 1 added)|scene #1 TestRoom|[Perf] core thread:");
        // Single also asserts that this run left exactly one run_*.log.
        Assert.Contains("[Perf] core thread:", File.ReadAllText(Directory.GetFiles(P("game/HPEngineData/logs"), "run_*.log").Single()));
    }

    [Fact]
    public void WindowScriptDrivesTheWindow_StressedToTheSameDigest()
    {
        // One step per line as tick, verb and its arguments; the key, mouse, text and console
        // steps feed the digest, and the console exit at tick 55 ends the run before the quit at
        // 90.
        Write(P("run.script"), "# tick verb args\n10 key W down\n30 probe\n40 key W up\n45 mouse 30 -4\n50 text p\n55 console exit\n90 quit\n");
        var (code, output) = Play("--window-script " + P("run.script") + " --digest " + P("digest.txt"));
        Assert.True(code == 0, output);
        Said(output, "[Script] tick 30 menu: |[Script] tick 55 console 'exit' -> 'Closing by request'|[Exit] Closing by request");
        (code, output) = Play("--window-script " + P("run.script") + " --digest " + P("stressed.txt") + " --window-stress");
        Assert.True(code == 0, output);
        // The stressed run must count as many polled events as it pushed and still write the same
        // digest as the plain run.
        Said(output, "stress: 3 OS events pushed, 3 polled");
        // The digest starts at tick 0 with dt printed as the float nearest 1/60.
        Assert.StartsWith("tick 0 dt=0.016666668 map=TestRoom", File.ReadAllText(P("digest.txt")));
        Assert.Equal(File.ReadAllText(P("digest.txt")), File.ReadAllText(P("stressed.txt")));
        // Without the held MoveForward key the player stands still: another digest.
        Write(P("run.script"), "45 mouse 30 -4\n50 text p\n55 console exit\n90 quit\n");
        (code, output) = Play("--window-script " + P("run.script") + " --digest " + P("still.txt"));
        Assert.True(code == 0, output);
        // The same script without the W key steps, which must change the digest, so the key input
        // does reach it.
        Assert.NotEqual(File.ReadAllText(P("digest.txt")), File.ReadAllText(P("still.txt")));
    }

    [Theory]
    [InlineData("--warm 20 --post 10 --console-at 3:open --key 5:W --bench 3", "console@3 'open' -> |key W@5 -> uwindow=False|bench 3 frames: |cam (0.12, 0.00, -231.50) rot (0,0,0)")]
    [InlineData("--cam 0,0,-100,0,90 --console open --bench 0", "console 'open' -> |cam (0.00, 0.00, -100.00) rot (0,16384,0)")]
    [InlineData("--look-at TestActor0 --bench 0 --drawlog", "look-at TestActor0 ")]
    public void ShotWritesOnePicture(string args, string said)
    {
        // --drawlog takes its path as a separate argument, added only for the row that ends with
        // it.
        var (code, output) = Play("--shot " + P("shot.png") + " " + args, args.EndsWith("--drawlog") ? [P("draw.log")] : []);
        Assert.True(code == 0, output);
        // The HUD of the player's PostRender: 7 glyphs of its text and a tile.
        Said(output, $"shot -> {P("shot.png")}|hud: quads 8, tiles 1, texts 1, missing textures 0+0, missing fonts 0|" + said);
        var (w, h, lit, text) = Png(P("shot.png"));
        // The default shot is 1280x720, must have some colour, and must hold more than 100 pixels
        // of the HUD text's yellow.
        Assert.True((w, h, lit) == (1280, 720, true) && text > 100, $"{w}x{h} lit {lit}, text pixels {text}");
        Assert.True(!args.EndsWith("--drawlog") || File.Exists(P("draw.log")));
    }

    [Fact]
    public void ShotDrawsMover0WhereItStands()
    {
        var (code, output) = Play("--shot " + P("shot.png") + " --bench 0 --drawlog " + P("draw.log"));
        Assert.True(code == 0, output);
        Assert.Contains(File.ReadLines(P("draw.log")), l => l.Contains("kind=MOVER") && l.Contains("owner=Mover0"));
        // Its dark box in front of the player hides the brighter wall and floor that the rows beside it show.
        Assert.True(Brightness(P("shot.png"), 440, 110, 840, 510) < 0.75 * Brightness(P("shot.png"), 0, 110, 400, 510));
    }

    [Fact]
    public void ShotDrawsTheEmittersParticles()
    {
        // From the player's start along +Y: ParticleFX0 has emitted nothing after one tick; after 50 its live particles
        // change the picture inside the box the draw log gives them.
        string Shot(int warm)
        {
            // Each call writes its own warm.png but overwrites the same draw.log, so the log read
            // after Shot(50) is the one from 50 ticks.
            var (code, output) = Play($"--shot {P(warm + ".png")} --cam 0,0,-150,0,90 --warm {warm} --bench 0 --drawlog", P("draw.log"));
            Assert.True(code == 0, output);
            return File.ReadAllText(P("draw.log"));
        }
        Assert.Contains("FX\tname=ParticleFX0\talive=0\t", Shot(1));
        var log = Shot(50);
        Assert.Matches(@"FX\tname=ParticleFX0\talive=[1-9]", log);
        // Skip(1) drops the whole match, leaving the four captured floats of the PARTICLE line's
        // box, truncated to ints and used as x0, y0, x1, y1 for Brightness.
        var box = System.Text.RegularExpressions.Regex.Match(log, @"kind=PARTICLE\t.*\tbox=(\S+),(\S+),(\S+),(\S+)\t").Groups.Values.Skip(1).Select(g => (int)float.Parse(g.Value)).ToArray();
        Assert.NotEqual(Brightness(P("1.png"), box[0], box[1], box[2], box[3]), Brightness(P("50.png"), box[0], box[1], box[2], box[3]));
    }

    [Fact]
    public void VideoWritesAPicturePerTick()
    {
        var (code, output) = Play("--video " + P("video") + " --frames 4");
        Assert.True(code == 0, output);
        Said(output, "video: 4 frames -> ");
        // Names are compared after Order, since GetFiles gives no fixed order.
        Assert.Equal(["f0000.png", "f0001.png", "f0002.png", "f0003.png"], Directory.GetFiles(P("video")).Select(Path.GetFileName).Order());
    }

    // The level change in the warm-up of a shot, and in the (hidden) window's loop.
    [Theory]
    [InlineData("--shot SHOT --warm 40 --bench 0")]
    [InlineData("--warm 0 --quit-after 3")]
    public void TravelPngWritesTheFadeOfALevelChange(string args)
    {
        // SHOT becomes the picture's path; the level change to Entry is asked for at tick 10,
        // inside the 40 warm-up ticks of the first row.
        var (code, output) = Play("--travel-at 10 Entry --travel-png " + P("travel") + " " + args.Replace("SHOT", P("shot.png")));
        Assert.True(code == 0, output);
        Said(output, "scene #1 TestRoom|scene #2 Entry");
        Assert.Contains("fade_00.png", Directory.GetFiles(P("travel")).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("--movers", "Mover0 |brush=Model1 nodes=0 surfs=0 lightmaps=6 surfsWithLm=0 polysRef=|zone=1|brush actors in the frame: 1")]
    [InlineData("--mover-lmatlas OUT 1", "mover-lmatlas: lightmaps 6, tiles 6, zone 1 -> ")]
    [InlineData("--mesh-dump TestMesh.Pyramid,TestTex.Wall", "mesh TestMesh.Pyramid: points 4 bones 2 weights 4 localPoints 4 |weight sum != 1: 0, without weights: 0|" +
        "bones: Root Tip|reference pose against the package Points: max 0.0000, mean 0.0000 (4 points)|mesh TestTex.Wall: none")]
    [InlineData("--weapon", "pawn Pawn0 weapon Weapon0 class=Weapon |WeaponThirdPersonDraws=0")]
    [InlineData("--input-probe", "before: aMouseX=0 |bAltFire=0|right+motion tick 9: aMouseX=0 aMouseY=0 SmoothMouseX= SmoothMouseY= bAltFire=1 |released: ")]
    [InlineData("--ice-png TestTex.Ice OUT", "ice TestTex.Ice 8x8 MoveIce=True ")]
    [InlineData("--audio-probe 60", "ticks with sound 60, channels max 1|ambient start/upd/stop 1/60/0|music: requests 1, songs 1, now 'TestMusic.Theme', playing True")]
    public void ProbePrintsWhatItMeasures(string args, string said)
    {
        // OUT becomes a folder under the test's temporary folder.
        var (code, output) = Play(args.Replace("OUT", P("out")));
        Assert.True(code == 0, output);
        Said(output, said);
        // For the audio row only, the number after "RMS " and up to the next comma must be above
        // zero, so the probe heard some sound.
        Assert.True(!args.StartsWith("--audio") || float.Parse(System.Text.RegularExpressions.Regex.Match(output, @"RMS (\S+),").Groups[1].Value) > 0, output);
    }

    // A PNG as HPEngine's Png writes it (one IDAT, filter 0 rows of RGBA): its size, whether any pixel has colour, and
    // how many pixels have the HUD text's colour (the Canvas's yellow) in its line at the canvas cursor (16, 16).
    static (int W, int H, bool Lit, int Text) Png(string path)
    {
        var (w, h, px) = Rows(path);
        // Rows 16 to 42 and columns 16 to 111; a row is a filter byte and then 4 bytes per pixel,
        // so for w 1280 the stride is 5121 and pixel (16, 16) starts at 16*5121 + 1 + 64 = 82001.
        // Only R, G and B are compared.
        int text = Enumerable.Range(16, 27).Sum(y => Enumerable.Range(16, 96).Count(x => px.AsSpan(y * (w * 4 + 1) + 1 + x * 4, 3).SequenceEqual(new byte[] { 255, 255, 0 })));
        // A byte's place in its row modulo 4 is 0 for the filter byte and for each alpha byte, so
        // these are skipped and any non-zero R, G or B counts as colour.
        return (w, h, px.Where((v, i) => i % (w * 4 + 1) % 4 != 0 && v != 0).Any(), text);
    }

    // Its size and its rows, each a filter byte and then the pixels' RGBA.
    static (int W, int H, byte[] Raw) Rows(string path)
    {
        var b = File.ReadAllBytes(path);
        // A big-endian 32-bit word, the byte order of PNG's fields.
        int Be(int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        // After the 8-byte signature comes IHDR: its length and type, then width at 16 and height
        // at 20, 13 data bytes and a CRC, ending at 33. The IDAT's length is read there and its
        // zlib data starts at 41.
        using var z = new System.IO.Compression.ZLibStream(new MemoryStream(b, 41, Be(33)), System.IO.Compression.CompressionMode.Decompress);
        var raw = new MemoryStream();
        z.CopyTo(raw);
        return (Be(16), Be(20), raw.ToArray());
    }

    // The mean of R+G+B over the pixels of a box of the PNG.
    static double Brightness(string path, int x0, int y0, int x1, int y1)
    {
        var (w, _, raw) = Rows(path);
        // The box is half-open, x0 to x1-1 and y0 to y1-1, and each pixel gives R+G+B from 0 to
        // 765; an empty box makes Average throw.
        return Enumerable.Range(y0, y1 - y0).SelectMany(y => Enumerable.Range(x0, x1 - x0).Select(x => y * (w * 4 + 1) + 1 + x * 4))
            .Average(at => raw[at] + raw[at + 1] + raw[at + 2]);
    }
}
