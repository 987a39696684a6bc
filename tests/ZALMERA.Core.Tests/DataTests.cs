/*
 * Exercises ZALMERA.Core's data code against the shared test game at Game.Root: config reads and
 * writes through UEConfig, texture reading through UETextureSource, a water texture tick, and
 * saving and loading in a booted engine. The save tests call Game.Boot(fresh: true), advance the
 * world with Tick and issue SaveGame and Open as console commands on UEConfig.Global.
 */
using ZALMERA.UEScript;

namespace ZALMERA.Core.Tests;

/// <summary>Config, textures and saves of the test game, through the engine's own readers and writers.</summary>
public class DataTests
{
    [Fact]
    public void ConfigReadsTheInisAndKeepsSavedValues()
    {
        string sys = Path.Combine(Game.Root, "System"), dir = Path.Combine(Game.Root, "ConfigTest");
        // Each call builds a new UEConfig from the installed inis and binds it to a file store in
        // ConfigTest, so a value that a later Open still sees was written to disk.
        UEConfig Open()
        {
            var (def, user) = UELevelRuntime.InstallInis(sys);
            var c = new UEConfig(def, user);
            c.BindStore(new UEConfig.FileStore(dir));
            return c;
        }
        var config = Open();
        Assert.Equal("7", config.Get("System", "HPBase.TestActor", "ConfigValue"));
        Assert.Equal("MoveForward", config.Get("User", "Engine.Input", "W"));
        // A value set on one instance is seen by a fresh one, and Reset drops the stored value so
        // the ini default comes back.
        config.Set("User", "Engine.Input", "W", "Jump");
        Assert.Equal("Jump", Open().Get("User", "Engine.Input", "W"));
        Open().Reset("User", "Engine.Input", "W");
        Assert.Equal("MoveForward", Open().Get("User", "Engine.Input", "W"));
    }

    [Fact]
    public void TextureSourceReadsMipsAndPalette()
    {
        var t = new UETextureSource(Game.Root).Get("TestTex.Wall");
        Assert.Equal("EXPORTED", t.State);
        Assert.Equal((8, 8), (t.Width, t.Height));
        Assert.Equal(2, t.Levels.Length);
        Assert.Equal((byte)7, t.Levels[0].p[1]);
        Assert.Equal(new byte[] { 1, 254, 0, 255 }, t.Palette[4..8]);
        // A 32-bit texel word 0xAARRGGBB becomes the bytes R, G, B, A.
        byte[] words = Enumerable.Repeat(new byte[] { 0x10, 0x20, 0x40, 0x80 }, 16).SelectMany(w => w).ToArray();
        // Each word's bytes 10 20 40 80 are the little-endian word 0x80402010, so AA=80, RR=40,
        // GG=20 and BB=10, which come out as 40 20 10 80; the input is 16 such words, a 4 by 4
        // texture.
        Assert.Equal(new byte[] { 0x40, 0x20, 0x10, 0x80 }, UETextureSource.D3DConvert8888(words, 4, 4)[..4]);
    }

    [Fact]
    public void WaterTextureAsWideAsItsRowBufferTicks()
    {
        // 512 is 2^9 and 8 is 2^3, so the bit counts agree with the size, and the mip buffer holds
        // exactly 512 * 8 bytes.
        var water = new WaterTexture(512, 8) { SourceMip0 = new byte[512 * 8], SourceUBits = 9, SourceVBits = 3 };
        water.PostLoad();
        // The tick runs on a pool thread, and the test fails if it has not ended within ten
        // seconds, so a hang shows up as a failure and not as a stuck run.
        Assert.True(Task.Run(() => water.ConstantTimeTick(new FractalRandom())).Wait(10_000), "the tick did not end");
    }

    [Fact]
    public void SaveIsWrittenAndLoadedBack()
    {
        var e = Game.Boot(fresh: true);
        // The actor is looked up afresh on each call, skipping null and destroyed actors.
        UEObject Tester() => e.Runtime.Actors.First(a => a?.Class?.Name?.ToString() == "TestActor" && !a.Destroyed);
        // Saved asleep in the middle of its state code.
        e.Interp.GotoStateCore(Tester(), "Waiting");
        // Two ticks of 0.1 s take the actor into its state code, where Marker reaches the 2
        // checked after loading.
        e.Tick(2, 0.1f);
        // 42 is set before saving and cleared to 0 before loading, so only the load can bring it
        // back.
        Tester().Props["ConfigValue"] = 42;
        UEConsoleCommand.Execute(UEConfig.Global, "SaveGame 1");
        string body = UELevelRuntime.SaveBodyPath(Path.Combine(Game.Root, "Save"), "save1");
        Assert.True(File.Exists(body));
        // A save made without mods does not load while a mod is on.
        Assert.StartsWith("saved without mods", UELevelRuntime.SaveScriptMismatch(File.ReadAllBytes(body), e.Runtime.LoadedMapPath, e.Interp, ["Extra"]));
        Tester().Props["ConfigValue"] = 0;
        // Opening save1.usa loads the body written above, and one tick applies it.
        UEConsoleCommand.Execute(UEConfig.Global, "Open save1.usa");
        e.Tick(1, 1f / 30);
        Assert.Equal(42, UEInterpreter.ToInt(Tester().GetProp("ConfigValue")));
        Assert.Equal(("Waiting", 2), (Tester().CurrentStateName, UEInterpreter.ToInt(Tester().GetProp("Marker"))));
        Assert.NotNull(e.Runtime.PlayerPawn);
        // The restored state wakes from its Sleep and goes on.
        e.Tick(10, 0.1f);
        // Ten more ticks of 0.1 s let the restored Sleep end, taking Marker to 4 and the state to
        // Done.
        Assert.Equal(("Done", 4), (Tester().CurrentStateName, UEInterpreter.ToInt(Tester().GetProp("Marker"))));
    }

    [Fact]
    public void BadSaveFailsTheLoadAndKeepsTheWorld()
    {
        var e = Game.Boot(fresh: true);
        var player = e.Runtime.PlayerPawn;
        Directory.CreateDirectory(Path.Combine(Game.Root, "Save"));
        // save9 holds bytes that are not a save body.
        File.WriteAllBytes(UELevelRuntime.SaveBodyPath(Path.Combine(Game.Root, "Save"), "save9"), "not a save"u8.ToArray());
        UEConsoleCommand.Execute(UEConfig.Global, "Open save9.usa");
        e.Tick(2, 1f / 30);
        // After the failed load the same player pawn remains, and its FlashFog W is still 1.
        Assert.Same(player, e.Runtime.PlayerPawn);
        Assert.Equal(1f, ((UEPlane)player.GetProp("FlashFog")).W);
    }
}
