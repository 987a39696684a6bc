using ZALMERA.UEScript;

// The engine keeps one install per process (AppInit) and process-wide registries: the tests share
// one test game and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALMERA.Core.Tests;

/// <summary>The test game, written once per test run, and its booted engine.</summary>
public static class Game
{
    static readonly Lazy<string> s_root = new(() =>
    {
        string root = Path.Combine(Path.GetTempPath(), "zalmera-tests-" + Environment.ProcessId);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
        return TestGame.GameWriter.Write(root);
    });
    static UEGameEngine s_engine;

    public static string Root => s_root.Value;

    /// <summary>Boots the test map (once; a test that needs a fresh boot passes fresh).</summary>
    public static UEGameEngine Boot(bool fresh = false)
    {
        if (s_engine == null || fresh)
            s_engine = UEGameEngine.Boot(Root, TestGame.GameWriter.Map, selectHardwareRenderDevice: true, saveDir: Path.Combine(Root, "Save"));
        return s_engine;
    }
}
