/*
 * Describes the display device's size, color depth and fullscreen state; Resize reports whether it
 * was applied or rejected.
 */
using System.Collections.Concurrent;

namespace ZALMERA.UEScript;

public enum ViewportResizeOutcome
{
    Applied,
    Rejected,
}

public interface IViewportDevice
{
    int SizeX { get; }
    int SizeY { get; }
    int ColorBytes { get; }
    bool Fullscreen { get; }
    ViewportResizeOutcome Resize(int sizeX, int sizeY, int colorBytes, bool fullscreen);

    string DisplayModes { get; }
}
