namespace HPEngine.Launcher;

/// <summary>
/// What one shipped big edition holds, at a glance, without losing which engine it is.
/// </summary>
public static class EditionLabel
{
    /// <summary>A one-line summary, the edition's tier, and an optional hover detail.</summary>
    public sealed record Display(string Name, string Tier, string? Detail);

    /// <summary>Classifies the edition without hiding its engine or language set.</summary>
    /// <param name="edition">Full edition string, or <see langword="null"/> while unknown.</param>
    /// <param name="languages">Shipped languages; empty for a single-language build.</param>
    /// <returns>Summary, engine tail, and a hover detail naming each language.</returns>
    public static Display Describe(string? edition, IReadOnlyList<Packaging.LanguageChoice> languages)
    {
        // The last ": " piece is the tier and the rest is the engine. "UK 1.1: modified" gives "UK
        // 1.1" and "modified". Without the separator, the whole string is the engine and the tier
        // is empty.
        var parts = (edition ?? "").Split(": ");
        var engine = parts.Length > 1 ? string.Join(": ", parts[..^1]) : edition;
        var tier = parts.Length > 1 ? parts[^1] : "";
        if (languages.Count < 2)
            return new(engine, tier, null);

        // Only exactly these five codes count as Nordic. One more or one fewer gives the generic
        // label.
        var nordic = new HashSet<string>(languages.Select(l => l.Code), StringComparer.OrdinalIgnoreCase)
            .SetEquals(["fin", "swe", "dan", "nor", "eng"]);
        return new(nordic ? "Nordic multilingual data" : "Multilingual game data",
            nordic && engine is "UK 1.1" && tier is "modified" ? "different data" : tier,
            $"{(string.IsNullOrEmpty(engine) ? "" : $"Engine family: {engine}. ")}Languages: {string.Join(", ", languages.Select(l => l.Label))}.");
    }
}
