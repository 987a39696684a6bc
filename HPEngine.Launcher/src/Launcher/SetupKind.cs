namespace HPEngine.Launcher;

/// <summary>
/// The kind of one event in the setup's output.
/// </summary>
public enum SetupKind
{
    Step,
    Progress,
    Error,
    Warning,
    Edition,
    Report,
    Done,
    Malformed
}
