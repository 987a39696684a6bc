// Each job of HPEngine's Main, run from the program's start.
public class JobTests : Engine
{
    [Fact]
    public void SelfTestGpuRendersAndComparesEveryScene()
    {
        var (code, output) = Run("--selftest-gpu", P("st.png"));
        Assert.True(code == 0, output);
        Assert.Contains("selftest-gpu PASS", output);
        Assert.True(File.Exists(P("st.png")) && File.Exists(P("st.uploads.png")));
    }
}
