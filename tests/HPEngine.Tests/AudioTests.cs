using HPEngine.Audio;
using ZALMERA.UEScript;

// HPEngine's sound system on the booted test game, its focus driven as GameAudio.Focus drives it.
public class AudioTests : Engine
{
    [Fact]
    public void FocusBackWithASongPlayingAsksTheScriptForTheSongsTransition()
    {
        var root = TestGame.GameWriter.Write(P("game"));
        var e = UEGameEngine.Boot(root, TestGame.GameWriter.Map, null, true);
        UESoundCatalog.Shared.SetSource(root);
        UEMusicCatalog.Shared.SetSource(root);
        var audio = new AudioSystem(new CoreSoundSource(), new CoreMusicSource(), 0, 48000);
        var world = new CoreAudioWorld(e.Runtime);
        e.Runtime.PresentAudioFrameNow = f => audio.Update(f, world);
        var galaxy = e.Runtime.FrameProducer.Audio;
        e.Tick(10, 1 / 60f);
        Assert.True(galaxy.ActiveSong.Playing);
        Assert.Equal(1, galaxy.RequestsConsumed);
        foreach (bool present in new[] { false, true })
        {
            galaxy.SetViewport(present);
            audio.SetPaused(!present);
            e.Tick(5, 1 / 60f);
        }
        // The first frame after the return sets the player's Transition; the next takes it as a request.
        Assert.Equal(2, galaxy.RequestsConsumed);
        e.SetTravelProbe(25, "Entry");
        e.Tick(30, 1 / 60f);
        // On Entry the new player asks for its song once; the return on TestRoom is not counted again there.
        Assert.EndsWith("Entry.unr", e.Runtime.LoadedMapPath);
        Assert.Equal(3, galaxy.RequestsConsumed);
    }
}
