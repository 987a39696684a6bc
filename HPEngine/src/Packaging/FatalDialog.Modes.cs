namespace HPEngine.Packaging;

public static partial class FatalDialog
{
    /// <summary>The windowed game: none of the self-test and probe modes is asked for.</summary>
    public static bool WindowedGame(string[] args) => !args.Any(NotTheGame.Contains);
}
