// The refusals of the window game, each with its exit code for the launcher's banners, on small fake folders.
public class RefusalTests : Engine
{
    [Theory]
    [InlineData(4, "this is not a game install")]
    [InlineData(5, "[Mods] mod \"Gone\"")]
    [InlineData(6, "[Map] there is no map \"Nowhere\"")]
    public void RefusesWithItsExitCode(int code, string said)
    {
        var root = Directory.CreateDirectory(P("game")).FullName;
        if (code != 4)
        {
            Directory.CreateDirectory(P("game/Maps"));
            Write(P("game/System/Default.ini"), "[URL]\nLocalMap=Nowhere.unr\n");
        }
        if (code == 5) Write(P("game/HPEngineData/Mods.ini"), "[Mods]\nEnabled=Gone\n");
        var (exit, output) = Run("--root", root, "--launched-by-launcher");
        Assert.Equal(code, exit);
        Assert.Contains(said, output);
    }
}
