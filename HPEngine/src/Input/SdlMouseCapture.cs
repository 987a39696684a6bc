using System.Runtime.InteropServices;
using SDL;
using static SDL.SDL3;

namespace HPEngine.Input;

/// <summary>
/// Mouse-capture policy for the SDL port: relative mouse mode on or off for a window, with a
/// macOS release of a window left stuck in a move before the mode is re-applied.
/// </summary>
public static class SdlMouseCapture
{
    public static Action<string>? Log = Console.WriteLine;

    /// <summary>
    /// Reached only through the macOS branch; DllImport resolves the library on first call.
    /// </summary>
    const string ObjC = "/usr/lib/libobjc.A.dylib";
    [DllImport(ObjC, EntryPoint = "sel_registerName")] static extern nint Sel(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern nint Msg(nint self, nint sel);
    /// <summary>
    /// objc_msgSend is declared once per call shape. The BOOL result is read as a byte, and nonzero
    /// means YES.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern byte MsgBool(nint self, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern byte MsgBool(nint self, nint sel, nint arg);

    /// <summary>HINT_MOUSE_FOCUS_CLICKTHROUGH=1: the click that focuses the window also reaches
    /// the game.</summary>
    public static void Init() => SDL_SetHint(SDL_HINT_MOUSE_FOCUS_CLICKTHROUGH, "1");

    /// <summary>Turns relative mouse mode on (raising the window and re-applying the mode) or
    /// off, and logs the resulting state.</summary>
    public static unsafe void Apply(SDL_Window* w, bool captured)
    {
        if (captured)
        {
            SDL_RaiseWindow(w);
            // Turning the mode off first makes the following enable take effect again even if SDL
            // already held it on.
            SDL_SetWindowRelativeMouseMode(w, false);
            if (OperatingSystem.IsMacOS()) MacReleaseStuckMove(w);
            if (!SDL_SetWindowRelativeMouseMode(w, true))
                Log?.Invoke("[Mouse] relative mode refused: " + SDL_GetError());
        }
        else SDL_SetWindowRelativeMouseMode(w, false);
        Log?.Invoke($"[Mouse] capture {(captured ? "on" : "off")}: relative {SDL_GetWindowRelativeMouseMode(w)}, focus {(SDL_GetWindowFlags(w) & SDL_WindowFlags.SDL_WINDOW_INPUT_FOCUS) != 0}");
    }

    /// <summary>If the window's delegate reports a move in progress while no mouse button is
    /// down, ends that move.</summary>
    private static unsafe void MacReleaseStuckMove(SDL_Window* w)
    {
        nint window = SDL_GetPointerProperty(SDL_GetWindowProperties(w), SDL_PROP_WINDOW_COCOA_WINDOW_POINTER, nint.Zero);
        if (window == nint.Zero) return;
        nint listener = Msg(window, Sel("delegate"));
        // Checking respondsToSelector first keeps isMoving from being sent to a delegate that
        // lacks it.
        if (listener == nint.Zero || MsgBool(listener, Sel("respondsToSelector:"), Sel("isMoving")) == 0) return;
        if (MsgBool(listener, Sel("isMoving")) == 0) return;
        float x, y;
        // A nonzero button mask means a button is held, so a real drag is left alone.
        if (SDL_GetGlobalMouseState(&x, &y) != 0) return;
        Msg(listener, Sel("windowDidFinishMoving"));
        Log?.Invoke("[Mouse] macOS: window stuck in a move (SDL isMoving) released");
    }
}
