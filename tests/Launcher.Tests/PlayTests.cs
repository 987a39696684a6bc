using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static Launcher.Tests.Headless;

namespace Launcher.Tests;

/// <summary>Play runs the real HPEngine that the launcher's build put into HPEngine/ on the installed test game.</summary>
public class PlayTests
{
    [AvaloniaFact]
    public void Play_RunsTheRealEngine_AFailingStartShowsItsBanner()
    {
        using var t = new Temp();
        var game = TestGame.GameWriter.Write(t["game"]);
        Write(t["game/.zalmera-installed"], "data=US153\nedition=US 1.53: exact\nsetup=1.0.0\n");
        // The built engine, on an Xvfb display (Debian's xvfb) with SDL's dummy audio, ended after 2 s of its window.
        Write(t["app/HPEngine/HPEngine"], "#!/bin/sh\nSDL_AUDIODRIVER=dummy exec xvfb-run -a '"
            + Path.Combine(AppContext.BaseDirectory, "HPEngine", "HPEngine") + "' \"$@\" --quit-after 2\n", exe: true);
        var w = Open(game, t["app"]);
        Click(Find<Button>(w, "PlayButton"));
        Assert.Equal("Playing", Text(w, "Status"));
        Until(() => Text(w, "Status") != "Playing", 120);
        Assert.Null(Error(w));
        Assert.Contains("[Perf] core thread:", File.ReadAllText(t["HPEngine.log"]));
        File.Delete(t["game/Maps/TestRoom.unr"]);
        Click(Find<Button>(w, "PlayButton"));
        Until(() => Text(w, "Status") != "Playing" && Error(w) is not null, 120);
        Assert.StartsWith("The game stopped with an error (code 6): [Map] there is no map \"TestRoom\"", Error(w));
        w.Close();
    }
}
