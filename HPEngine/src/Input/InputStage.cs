using System.Text;
using SDL;
using static ZALMERA.UEScript.UEInput;
using static SDL.SDL3;

namespace HPEngine.Input;

/// <summary>
/// The path by which real keyboard, mouse and window events enter the engine. SDL events are
/// queued as they arrive and delivered once per frame to an <see cref="IInputSink"/> as key
/// names, mouse axes, wheel and character input. It also tracks which names are held, owns
/// window focus and mouse capture, and releases the cursor when the capture is dropped.
/// </summary>
public sealed class InputStage
{
    /// <summary>
    /// Receives one message per newly seen unknown key or button, never one per frame.
    /// </summary>
    public System.Action<string>? Warn;
    /// <summary>
    /// Wheel events whose <see cref="SDL_MouseWheelEvent.direction"/> is FLIPPED — the OS
    /// "natural scroll" setting.
    /// </summary>
    public int FlippedWheelEvents;

    /// <summary>
    /// Refreshed from the sink at the end of each RunFrame, so MenuRegionWidth reflects the state
    /// as of the last drained frame.
    /// </summary>
    private bool _uwindow;
    // Unrecognised inputs — counted so they surface exactly once.
    public readonly Dictionary<SDL_Scancode, int> UnknownScancodes = new();
    public readonly Dictionary<int, int> UnknownMouseButtons = new();
    // Live control state — keyed by the physical control.
    private readonly Dictionary<SdlControl, bool> _ctlDown = new();
    /// <summary>
    /// Count of held physical controls per name, case-insensitive; both Shifts down gives 2, and
    /// the name reads as held while the count is above 0.
    /// </summary>
    private readonly Dictionary<string, int> _nameDown = new(StringComparer.OrdinalIgnoreCase);
    private enum Kind { Control, Mouse, Wheel, Char, Focus, ResetRelease, FocusRelease, Resized }
    /// <summary>
    /// Entries are (kind, name, action, amount, control, repeat); amount carries the wheel delta, a
    /// character code, or the focus flag (1 gained, 0 lost).
    /// </summary>
    private readonly List<(Kind, string?, InputAction, float, SdlControl, bool)> _evq = new();
    /// <summary>
    /// Starts true so the first frame can take the capture before any focus event arrives.
    /// </summary>
    private bool _focused = true;
    /// <summary>
    /// Relative motion summed over the frame; reset after every drain.
    /// </summary>
    private float _mouseX;
    private float _mouseY;
    public ZALMERA.UEScript.UEInput.GamepadRead Gamepad = SdlGamepad.Read;

    public InputStage()
    {
        // Hint values are "0"/"1" strings and must be set before the window exists.
        SDL_SetHint(SDL_HINT_MOUSE_RELATIVE_SYSTEM_SCALE, "1");
    }

    /// <summary>
    /// Width of the part of a <paramref name="screenW"/>×<paramref name="screenH"/> view that the
    /// menu (4:3) keeps while a menu is active on a screen wider than 4:3; 0 otherwise.
    /// </summary>
    public int MenuRegionWidth(int screenW, int screenH) =>
        _uwindow && screenW * 3 > screenH * 4 ? screenH * 4 / 3 : 0;
    public bool Captured => _captured;
    private bool _captured;
    public Action<bool>? OsCapture;
    public Func<(float X, float Y)>? CursorPosition;
    /// <summary>
    /// The sink, the local flag and the OS capture are updated together, so Captured always matches
    /// what the sink was last told.
    /// </summary>
    private void SetCapture(IInputSink sink, bool captured)
    {
        sink.MouseCapture(captured);
        _captured = captured;
        OsCapture?.Invoke(captured);
        if (!captured) MousePosition(sink);   // menu up → cursor back where the eye is
    }
    private void MousePosition(IInputSink sink)
    {
        // Without a CursorPosition delegate nothing is sent.
        if (CursorPosition?.Invoke() is { } p) sink.MousePosition(p.X, p.Y);
    }

    // Re-apply the capture after a viewport change, only while captured.
    public void ViewportChanged(bool changed)
    {
        if (changed && _captured) OsCapture?.Invoke(true);
    }
    public int QueuedEvents => _evq.Count;

    public bool IsKeyDown(string name) => _nameDown.TryGetValue(name, out var n) && n > 0;

    public unsafe void Feed(in SDL_Event e)
    {
        switch ((SDL_EventType)e.type)
        {
            case SDL_EventType.SDL_EVENT_KEY_DOWN or SDL_EventType.SDL_EVENT_KEY_UP:
                // The layout remap names a key by the character it types, so the key that types
                // 'a' is named "A" wherever it sits. A release with which == 0 and raw == 0 is
                // queued as a reset release, which a following focus loss turns into a latch
                // clear.
                OnKey(SdlKeyMap.LayoutScancode(e.key.scancode, e.key.key), e.key.down, e.key.repeat,
                    resetSignature: !e.key.down && e.key.which == 0 && e.key.raw == 0);
                break;
            case SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN or SDL_EventType.SDL_EVENT_MOUSE_BUTTON_UP:
                OnMouseButton(e.button.button, e.button.down); break;
            case SDL_EventType.SDL_EVENT_MOUSE_MOTION:
                OnMouseMotion(e.motion.xrel, e.motion.yrel); break;
            case SDL_EventType.SDL_EVENT_MOUSE_WHEEL:
                // Only counted; y is passed on unchanged either way.
                if (e.wheel.direction == SDL_MouseWheelDirection.SDL_MOUSEWHEEL_FLIPPED)
                    FlippedWheelEvents++;
                OnMouseWheel(e.wheel.y); break;
            case SDL_EventType.SDL_EVENT_TEXT_INPUT:
                OnTextInput(Utf8(e.text.text)); break;
        }
    }

    /// <summary>Window events: returns false on quit. Focus changes are queued for the frame;
    /// audio follows focus and minimise/restore.</summary>
    public bool OnWindowEvent(in SDL_Event e, IInputSink sink, Action<bool> audioFocus)
    {
        switch ((SDL_EventType)e.type)
        {
            case SDL_EventType.SDL_EVENT_QUIT:
                return false;
            // Demoting the queued reset releases must come before the Focus entry is added, so
            // only the releases just before this loss are affected.
            case SDL_EventType.SDL_EVENT_WINDOW_FOCUS_LOST:
                audioFocus(false);
                DropFocusLossReleases();
                _evq.Add((Kind.Focus, null, InputAction.None, 0f, default, false));
                break;
            case SDL_EventType.SDL_EVENT_WINDOW_FOCUS_GAINED:
                audioFocus(true);
                _evq.Add((Kind.Focus, null, InputAction.None, 1f, default, false));
                break;
            // Minimise and restore only touch audio; focus and capture are left alone.
            case SDL_EventType.SDL_EVENT_WINDOW_MINIMIZED:
                audioFocus(false);
                break;
            case SDL_EventType.SDL_EVENT_WINDOW_RESTORED:
                audioFocus(true);
                break;
            case SDL_EventType.SDL_EVENT_WINDOW_RESIZED:
                _evq.Add((Kind.Resized, null, InputAction.None, 0f, default, false));
                break;
        }
        return true;
    }

    /// <summary>
    /// Window handling runs first, so a quit returns false without feeding the event. Fed events
    /// wait in the queue until RunFrame.
    /// </summary>
    public bool PumpLoadHold(in SDL_Event e, IInputSink sink, Action<bool> audioFocus)
    {
        if (!OnWindowEvent(in e, sink, audioFocus)) return false;
        Feed(in e);
        return true;
    }

    private static unsafe string Utf8(byte* p)
    {
        // A null text pointer yields an empty string and so queues no characters.
        if (p == null) return "";
        int len = 0;
        while (p[len] != 0) len++;
        return Encoding.UTF8.GetString(p, len);
    }

    // The releases queued just before a focus loss only clear latches; they are not delivered.
    private void DropFocusLossReleases()
    {
        // Walks back only across the trailing run of ResetRelease entries. [Control, ResetRelease,
        // ResetRelease] becomes [Control, FocusRelease, FocusRelease].
        for (int i = _evq.Count - 1; i >= 0 && _evq[i].Item1 == Kind.ResetRelease; i--)
            _evq[i] = _evq[i] with { Item1 = Kind.FocusRelease };
    }

    public void OnKey(SDL_Scancode sc, bool down, bool repeat = false, bool resetSignature = false)
    {
        var c = SdlControl.Key(sc);
        var name = SdlKeyMap.NameOf(c);
        // Unknown controls are counted on press only, so a press and its release are counted once.
        if (name == null) { if (down) CountUnknown(UnknownScancodes, sc,
                $"SDL key {sc} ({(int)sc}) is not named in the reference table HP1KeyTable — not sent to Core"); return; }
        // Auto-repeat presses are queued too. At delivery they send another Press, because only
        // duplicate releases are dropped.
        _evq.Add((resetSignature ? Kind.ResetRelease : Kind.Control, name,
                  down ? InputAction.Press : InputAction.Release, 0, c, repeat));
        // These keys also queue their character code (8, 9 or 27) right after the press, repeats
        // included.
        if (down && name is "Backspace" or "Tab" or "Escape")
        {
            int code = name == "Backspace" ? 8 : name == "Tab" ? 9 : 27;
            _evq.Add((Kind.Char, null, InputAction.None, code, default, false));
        }
    }

    public void OnMouseButton(int sdlButton, bool down)
    {
        var c = SdlControl.Button(sdlButton);
        var name = SdlKeyMap.NameOf(c);
        if (name == null) { if (down) CountUnknown(UnknownMouseButtons, sdlButton,
                $"SDL mouse button {sdlButton} is not named in the reference table HP1KeyTable — not sent to Core"); return; }
        _evq.Add((Kind.Control, name, down ? InputAction.Press : InputAction.Release, 0, c, false));
    }

    /// <summary>One WARNING per NEW unknown key — never per frame.</summary>
    private void CountUnknown<T>(Dictionary<T, int> counts, T key, string message) where T : notnull
    {
        counts.TryGetValue(key, out int n);
        counts[key] = n + 1;
        if (n == 0) Warn?.Invoke("[Input] " + message);
    }

    private bool _deviceBound;

    /// <summary>
    /// deliver = false updates the held state without telling the sink.
    /// </summary>
    private void OnControl(IInputSink sink, SdlControl c, string key, bool down, bool repeat, bool deliver = true)
    {
        _ctlDown.TryGetValue(c, out bool was);

        // ALT+ENTER = fullscreen toggle; the Enter press is latched but never reaches Core.
        var alt = IsDown(SdlKeyMap.LeftAltControl) || IsDown(SdlKeyMap.RightAltControl);
        // Only the first press toggles; held repeats are swallowed. The later release of Enter
        // takes the normal path below.
        if (down && key == "Enter" && alt)
        {
            if (!repeat) sink.ToggleFullscreen();
            // An Enter that is already held is not counted a second time.
            if (!was) { _ctlDown[c] = true; _nameDown[key] = _nameDown.GetValueOrDefault(key) + 1; }
            return;
        }

        // Count the NAME, with the press state kept per physical CONTROL: a second control for
        // one name (both Shifts) stays held through the first release.
        if (down != was) { _ctlDown[c] = down; _nameDown[key] = Math.Max(0, _nameDown.GetValueOrDefault(key) + (down ? 1 : -1)); }
        else if (!down) return;   // duplicate release — nothing to do

        if (!deliver) return;
        sink.CauseInput(key, down ? InputAction.Press : InputAction.Release, 0);
    }

    private bool IsDown(SdlControl c) => _ctlDown.TryGetValue(c, out bool d) && d;

    /// <summary>
    /// All of a frame's motion is delivered at the first Mouse entry's place in the queue. If the
    /// sum returns to exactly (0,0), the next motion adds a second entry, which then finds zeros
    /// and sends nothing.
    /// </summary>
    public void OnMouseMotion(float xrel, float yrel)
    {
        // The first motion of a frame queues one mouse entry; later motion accumulates into it.
        if (_mouseX == 0 && _mouseY == 0) _evq.Add((Kind.Mouse, null, InputAction.None, 0, default, false));
        // Y is negated: a downward yrel of +5 becomes -5.
        _mouseX += xrel; _mouseY -= yrel;
    }
    public void OnMouseWheel(float y)
    {
        // Wheel events with no vertical part (y == 0) are ignored.
        if (y == 0f) return;
        // One notch (y = 1) becomes 120; a fractional -0.5 becomes -60.
        _evq.Add((Kind.Wheel, null, InputAction.None, y * 120f, default, false));
    }

    // Text-input characters are queued as Kind.Char and delivered in event order at the drain.
    public void OnTextInput(string text)
    {
        // Each UTF-16 unit is queued separately, so a character outside the BMP arrives as two
        // surrogate codes.
        foreach (char ch in text)
            _evq.Add((Kind.Char, null, InputAction.None, ch, default, false));
    }

    public void RunFrame(IInputSink sink, float dt)
    {
        // The key query and the gamepad reader are bound once, on the first frame.
        if (!_deviceBound) { sink.BindDevice(IsKeyDown); sink.BindGamepad(Gamepad); _deviceBound = true; }

        // Capture when focused and the console is ready.
        if (!_captured && _focused && sink.ConsoleReady) SetCapture(sink, true);
        foreach (var (kind, key, action, amt, ctl, repeat) in _evq)
        { switch (kind)
        {
            case Kind.Control or Kind.ResetRelease:
                OnControl(sink, ctl, key!, action == InputAction.Press, repeat); break;
            case Kind.FocusRelease:
                OnControl(sink, ctl, key!, false, false, false); break;   // latch clear only
            case Kind.Mouse:
                // Without capture, motion becomes an absolute cursor position instead of axis
                // input.
                if (!_captured) MousePosition(sink);
                else {
                    if (_mouseX != 0) sink.CauseInput("MouseX", InputAction.Axis, _mouseX);
                    if (_mouseY != 0) sink.CauseInput("MouseY", InputAction.Axis, _mouseY);
                } _mouseX = _mouseY = 0; break;
            case Kind.Wheel:
                sink.CauseInput("MouseW", InputAction.Axis, amt);
                // + the named up/down input, press and release together
                string w = amt < 0 ? "MouseWheelDown" : "MouseWheelUp";
                // The named wheel input is pressed and released in the same frame, so it never
                // reads as held.
                sink.CauseInput(w, InputAction.Press, 0); sink.CauseInput(w, InputAction.Release, 0); break;
            case Kind.Char:
                // Character codes fit exactly in the float amount, so the cast back to int is
                // lossless.
                sink.CharInput((int)amt); break;
            case Kind.Focus:
                // On loss the capture is released before the sink hears of it; on gain the sink is
                // told first and the capture follows.
                _focused = amt != 0;
                if (!_focused && _captured) SetCapture(sink, false);
                sink.Focus(_focused);
                if (_focused && !_captured && sink.ConsoleReady) SetCapture(sink, true);
                // Regaining focus while captured re-asserts the OS capture.
                else if (_focused && _captured) OsCapture?.Invoke(true);
                break;
            case Kind.Resized:                  // re-assert the capture if we hold it
                if (_captured) OsCapture?.Invoke(true);
                break;
        } }
        // Zeroing the sums lets the next frame's first motion queue a fresh Mouse entry.
        _evq.Clear(); _mouseX = _mouseY = 0;
        // Read after the drain so the menu width follows the state at the end of this frame.
        _uwindow = sink.UWindowActive;
    }
}
