namespace HPEngine.Launcher;

/// <summary>
/// What the game calls itself, from the edition's title revision.
/// </summary>
/// <remarks>
/// American releases and patches are titled <em>Harry Potter and the Sorcerer's Stone</em>; UK releases are
/// titled <em>Harry Potter and the Philosopher's Stone</em>. The engine string is the release's identity, so
/// its title revision is the least reinvented way to tell the titles apart — and any plain engine has none, so
/// it says neither rather than guessing.
/// </remarks>
public static class GameTitle
{
    /// <summary>What says nothing about the book.</summary>
    public const string Neutral = "Harry Potter";

    /// <summary>US and City releases.</summary>
    public const string Sorcerer = "Harry Potter and the Sorcerer's Stone";

    /// <summary>UK and RU releases.</summary>
    public const string Philosopher = "Harry Potter and the Philosopher's Stone";

    /// <summary>
    /// Titles the engine named in the edition string.
    /// </summary>
    /// <param name="edition">Edition string, or <see langword="null"/> while unknown.</param>
    public static string For(string? edition)
    {
        // Only the part before the first ": " is matched, and only exactly. "UK 1.1: modified"
        // gives Philosopher. A null edition falls through to Neutral.
        var title = edition?.Split(": ")[0];
        return title switch
        {
            "US 1.53" or "City re-release" or "Modded re-release" => Sorcerer,
            "UK 1.1" or "RU EA" => Philosopher,
            _ => Neutral,
        };
    }
}
