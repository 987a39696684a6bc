namespace HPEngine.Packaging;

/// <summary>A problem preparing the game's content for a run, in a message the user can act on.</summary>
public sealed class ModOverlayException(string message) : Exception(message);
