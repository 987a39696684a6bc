using ZALMERA.UEScript;

namespace ZALMERA.Core.Tests;

/// <summary>What the engine hands its front end: the world frame, the music and the input.</summary>
public class FrontTests
{
    [Fact]
    public void WorldFrameCarriesTheContractFieldsOfTheRunningLevel()
    {
        var e = Game.Boot(fresh: true);
        e.Tick(2, 1f / 30);
        var frame = e.Frame("test");
        var player = e.Runtime.PlayerPawn;
        Assert.True(frame.Camera.Valid);
        Assert.Equal(player.ObjectId, frame.LocalPlayerId);
        Assert.Contains(frame.Actors, a => a.Class == "TestActor" && a.Name == "TestActor0");
        // What the player sees of the room: the far wall (node 3) and the floor (node 0), in the room's texture.
        Assert.Equal(new[] { 0, 3 }, frame.Drawn[0].Nodes.Order());
        Assert.Equal(new[] { "TestTex.Wall" }, frame.DrawnTextures);
        // Every live field of the contract's carriers is classified in its ledger, and the ledger names no other.
        var live = WorldContract.LiveFields();
        Assert.Empty(live.Except(WorldContract.Fields.Keys));
        Assert.Empty(WorldContract.Fields.Keys.Except(live));
        Assert.Equal(6, e.Runtime.LatestWorldStatic.Geometry.Surfaces.Length);
    }

    [Fact]
    public void FramesParticlesCarryTheViewAndAlphaOfTheCallThatDrewTheirEmitter()
    {
        var e = Game.Boot(fresh: true);
        // Looking up from the player's start, ParticleFX0 is seen only in the mirror of the ceiling; its particles fade out.
        e.Runtime.FrameProducer.ProbeCamera = (new UEVector(0, 0, -150), new UERotator(16384, 16384, 0));
        var fx = e.Runtime.Actors.First(a => a?.Class?.Name?.ToString() == "ParticleFX");
        fx.Props["AlphaEnd"] = 0f;
        e.Tick(30, 1f / 30);
        var frame = e.Frame("test");
        var live = e.Runtime.FrameProducer.FxStateOf(fx).Particles;
        Assert.NotEmpty(live);
        Assert.Equal([0], frame.ActorViews.Sets[frame.ActorViews.SetOf[fx.ObjectId]]);
        Assert.Equal(live.Select(p => (0, p.Alpha)), frame.Particles.Select(p => (p.View, p.Alpha)));
        // Its ColorStart (128, 64, 0) reaches the frame in 0..1, the scale the renderer's particle colour takes.
        Assert.All(frame.Particles, p => Assert.Equal(new UEVector(128 / 255f, 64 / 255f, 0), p.Color));
    }

    [Fact]
    public void ChangedLightRelightsTheRoomsLightmaps()
    {
        var e = Game.Boot(fresh: true);
        e.Tick(1, 1f / 30);
        var tiles = new List<LevelSurfLightmapRuntime.Tile>();
        e.Natives.AfterFrame = (_, _, _, _) => tiles.AddRange(e.Runtime.SurfaceLightmaps.Tiles);
        // Unchanged lights leave the lightmaps as they are: no tile is sent again.
        e.Tick(1, 1f / 30);
        Assert.Empty(tiles);
        e.Runtime.Actors.First(a => a?.Class?.Name?.ToString() == "Light").Props["LightBrightness"] = (byte)100;
        e.Tick(1, 1f / 30);
        Assert.Equal(6, tiles.Count);
        // The centre texel of each face: the ceiling is nearest Light0, the floor farthest.
        int Centre(int lightMap) => tiles.Single(t => t.LightMap == lightMap).Rgb[(8 * 17 + 8) * 3];
        Assert.True(Centre(1) > Centre(2) && Centre(2) > Centre(0), $"ceiling {Centre(1)}, wall {Centre(2)}, floor {Centre(0)}");
        Assert.Equal(Centre(2), Centre(5));
    }

    [Fact]
    public void FogZoneGetsVolumetricFogWhereTheLightReaches()
    {
        var e = Game.Boot(fresh: true);
        e.Tick(1, 1f / 30);
        var fog = e.Runtime.FogMaps;
        var master = fog.Tiles[0];
        // Light0 (0,0,200) with VolumeRadius 16 reaches the far wall (node 3) seen by the player, not the floor (node 0).
        Assert.True(master[fog.FogRecord(3, 1, 0)].Max() > 0);
        Assert.Equal(0, master[fog.FogRecord(0, 1, 0)].Max());
    }

    [Fact]
    public void Mp2MusicDecodesToItsTone()
    {
        Game.Boot();
        var pcm = UEMusicCatalog.Shared.LoadPcm("TestMusic.Theme");
        Assert.Equal((48000, 1), (pcm.SampleRate, pcm.Channels));
        Assert.Equal(TestGame.GameWriter.MusicEndBytes / 2, pcm.Samples.Length);
        // A 375 Hz tone at 48 kHz changes sign every 64 samples; its amplitude is 14/15 of 0.5 of full scale.
        var s = pcm.Samples[2000..8400];
        int changes = 0;
        for (int i = 1; i < s.Length; i++) if ((s[i] >= 0) != (s[i - 1] >= 0)) changes++;
        Assert.InRange(changes, 95, 105);
        Assert.InRange(s.Max(x => Math.Abs((int)x)), 14500, 16000);
    }

    [Fact]
    public void KeyBindingsDriveThePlayersInput()
    {
        var e = Game.Boot(fresh: true);
        var rt = e.Runtime;
        var player = rt.PlayerPawn;
        Assert.True(rt.Input.InputEvent(e.Interp, null, player, "LeftMouse", UEInput.InputAction.Press, 0));
        Assert.Equal(1, UEInterpreter.ToInt(player.GetProp("bFire")));
        // A second press of a held key goes no further.
        Assert.False(rt.Input.InputEvent(e.Interp, null, player, "LeftMouse", UEInput.InputAction.Press, 0));
        rt.Input.InputEvent(e.Interp, null, player, "LeftMouse", UEInput.InputAction.Release, 0);
        Assert.Equal(0, UEInterpreter.ToInt(player.GetProp("bFire")));
        rt.Input.InputEvent(e.Interp, null, player, "W", UEInput.InputAction.Hold, 0.5f);
        Assert.Equal(150f, UEInterpreter.AsFloat(player.GetProp("aBaseY")));
    }
}
