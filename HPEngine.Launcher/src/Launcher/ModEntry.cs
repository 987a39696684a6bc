namespace HPEngine.Launcher;

/// <summary>One mod folder, for the picker.</summary>
/// <param name="Name">The folder's name.</param>
/// <param name="Enabled">Whether the disable marker is absent.</param>
/// <param name="Present">Whether the folder is still there.</param>
public sealed record ModEntry(string Name, bool Enabled, bool Present);
