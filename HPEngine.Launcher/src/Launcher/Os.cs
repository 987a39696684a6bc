/*
 * Declares three operating systems as plain enum values without explicit numbers.
 */
namespace HPEngine.Launcher;

public enum Os
{
    Windows,
    Linux,
    MacOS
}
