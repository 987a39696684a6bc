/*
 * Gives each physical key and mouse button the name the core uses, and remaps layout-dependent
 * keys to their QWERTY position. Build lists the catalogue and BuildDevice appends Escape. Both
 * the distinct name list and the control-to-name index are derived from that device list, so the
 * static initializers must run in their declared order. NameOf looks a control up in the index and
 * returns null for anything unlisted. InputStage.Feed applies LayoutScancode before naming, so
 * letters and punctuation are named by the key's character rather than its position.
 */
using SDL;

namespace HPEngine.Input;

/// <summary>
/// Keyboard and mouse half of the SDL mapping: names for physical controls as the core knows
/// them, and the layout remap from a key's character back to its QWERTY position.
/// </summary>
public static class SdlKeyMap
{
    /// <summary>Catalogue of every control the engine handles, mouse buttons included.</summary>
    public static readonly IReadOnlyList<(SdlControl Control, string Name)> Keys = Build();

    /// <summary>The catalogue plus Escape.</summary>
    public static readonly IReadOnlyList<(SdlControl Control, string Name)> DeviceKeys = BuildDevice();

    /// <summary>Distinct catalogue names (case-insensitive) in catalogue order.</summary>
    public static readonly IReadOnlyList<string> DeviceNames = BuildNames();

    /// <summary>
    /// Built from DeviceKeys, so it must stay declared after it; because of that source, Escape
    /// resolves here even though Keys lacks it.
    /// </summary>
    private static readonly Dictionary<SdlControl, string> ByControl = BuildIndex();

    /// <summary>Name for a control. Null if no catalogue entry — the caller counts it
    /// (<see cref="InputStage.UnknownScancodes" />/UnknownMouseButtons) and drops it.</summary>
    public static string? NameOf(SdlControl c) => ByControl.TryGetValue(c, out var n) ? n : null;

    public static string? NameOf(SDL_Scancode sc) => NameOf(SdlControl.Key(sc));

    public static string? NameOfMouseButton(int sdlButton) => NameOf(SdlControl.Button(sdlButton));

    public static readonly SdlControl EscapeControl = SdlControl.Key(SDL_Scancode.SDL_SCANCODE_ESCAPE);
    // Alt — the controls ALT+ENTER is recognised through (InputStage.OnControl).
    public static readonly SdlControl LeftAltControl = SdlControl.Key(SDL_Scancode.SDL_SCANCODE_LALT);
    public static readonly SdlControl RightAltControl = SdlControl.Key(SDL_Scancode.SDL_SCANCODE_RALT);

    public static readonly SdlControl LeftMouseControl = SdlControl.Button(1);
    public static readonly SdlControl RightMouseControl = SdlControl.Button(3);

    /// <summary>
    /// Order matters here: it fixes the order of DeviceNames, and listing one scancode twice makes
    /// BuildIndex throw during type initialization, after which every SdlKeyMap member fails.
    /// </summary>
    private static List<(SdlControl, string)> Build()
    {
        var l = new List<(SdlControl, string)>();
        void K(SDL_Scancode sc, string name) => l.Add((SdlControl.Key(sc), name));

        // Letter scancodes are consecutive from A, so i = 2 gives SDL_SCANCODE_C named "C".
        for (int i = 0; i < 26; i++) K((SDL_Scancode)((int)SDL_Scancode.SDL_SCANCODE_A + i), ((char)('A' + i)).ToString());
        K(SDL_Scancode.SDL_SCANCODE_0, "0");
        K(SDL_Scancode.SDL_SCANCODE_1, "1");
        K(SDL_Scancode.SDL_SCANCODE_2, "2");
        K(SDL_Scancode.SDL_SCANCODE_3, "3");
        K(SDL_Scancode.SDL_SCANCODE_4, "4");
        K(SDL_Scancode.SDL_SCANCODE_5, "5");
        K(SDL_Scancode.SDL_SCANCODE_6, "6");
        K(SDL_Scancode.SDL_SCANCODE_7, "7");
        K(SDL_Scancode.SDL_SCANCODE_8, "8");
        K(SDL_Scancode.SDL_SCANCODE_9, "9");
        K(SDL_Scancode.SDL_SCANCODE_KP_0, "NumPad0");
        K(SDL_Scancode.SDL_SCANCODE_KP_1, "NumPad1");
        K(SDL_Scancode.SDL_SCANCODE_KP_2, "NumPad2");
        K(SDL_Scancode.SDL_SCANCODE_KP_3, "NumPad3");
        K(SDL_Scancode.SDL_SCANCODE_KP_4, "NumPad4");
        K(SDL_Scancode.SDL_SCANCODE_KP_5, "NumPad5");
        K(SDL_Scancode.SDL_SCANCODE_KP_6, "NumPad6");
        K(SDL_Scancode.SDL_SCANCODE_KP_7, "NumPad7");
        K(SDL_Scancode.SDL_SCANCODE_KP_8, "NumPad8");
        K(SDL_Scancode.SDL_SCANCODE_KP_9, "NumPad9");
        // F1 through F12 are consecutive scancodes; i = 12 gives F1 + 11, named "F12".
        for (int i = 1; i <= 12; i++) K((SDL_Scancode)((int)SDL_Scancode.SDL_SCANCODE_F1 + i - 1), "F" + i);
        K(SDL_Scancode.SDL_SCANCODE_SPACE, "Space");
        K(SDL_Scancode.SDL_SCANCODE_TAB, "Tab");
        K(SDL_Scancode.SDL_SCANCODE_BACKSPACE, "Backspace");
        K(SDL_Scancode.SDL_SCANCODE_RETURN, "Enter");
        // Main and keypad Enter are separate controls under one name, so InputStage counts them
        // apart: with both held, releasing one leaves Enter down.
        K(SDL_Scancode.SDL_SCANCODE_KP_ENTER, "Enter");
        K(SDL_Scancode.SDL_SCANCODE_LSHIFT, "Shift"); K(SDL_Scancode.SDL_SCANCODE_RSHIFT, "Shift");
        K(SDL_Scancode.SDL_SCANCODE_LCTRL, "Ctrl"); K(SDL_Scancode.SDL_SCANCODE_RCTRL, "Ctrl");
        K(SDL_Scancode.SDL_SCANCODE_LALT, "Alt"); K(SDL_Scancode.SDL_SCANCODE_RALT, "Alt");
        K(SDL_Scancode.SDL_SCANCODE_PAUSE, "Pause"); K(SDL_Scancode.SDL_SCANCODE_CAPSLOCK, "CapsLock");
        K(SDL_Scancode.SDL_SCANCODE_PAGEUP, "PageUp"); K(SDL_Scancode.SDL_SCANCODE_PAGEDOWN, "PageDown");
        K(SDL_Scancode.SDL_SCANCODE_END, "End"); K(SDL_Scancode.SDL_SCANCODE_HOME, "Home");
        K(SDL_Scancode.SDL_SCANCODE_LEFT, "Left"); K(SDL_Scancode.SDL_SCANCODE_UP, "Up");
        K(SDL_Scancode.SDL_SCANCODE_RIGHT, "Right"); K(SDL_Scancode.SDL_SCANCODE_DOWN, "Down");
        K(SDL_Scancode.SDL_SCANCODE_PRINTSCREEN, "PrintScrn"); K(SDL_Scancode.SDL_SCANCODE_INSERT, "Insert");
        K(SDL_Scancode.SDL_SCANCODE_DELETE, "Delete"); K(SDL_Scancode.SDL_SCANCODE_KP_MULTIPLY, "GreyStar");
        K(SDL_Scancode.SDL_SCANCODE_KP_PLUS, "GreyPlus"); K(SDL_Scancode.SDL_SCANCODE_KP_MINUS, "GreyMinus");
        K(SDL_Scancode.SDL_SCANCODE_KP_PERIOD, "NumPadPeriod"); K(SDL_Scancode.SDL_SCANCODE_KP_DIVIDE, "GreySlash");
        K(SDL_Scancode.SDL_SCANCODE_NUMLOCKCLEAR, "NumLock"); K(SDL_Scancode.SDL_SCANCODE_SCROLLLOCK, "ScrollLock");
        K(SDL_Scancode.SDL_SCANCODE_SEMICOLON, "Semicolon"); K(SDL_Scancode.SDL_SCANCODE_EQUALS, "Equals");
        K(SDL_Scancode.SDL_SCANCODE_COMMA, "Comma"); K(SDL_Scancode.SDL_SCANCODE_MINUS, "Minus");
        K(SDL_Scancode.SDL_SCANCODE_PERIOD, "Period"); K(SDL_Scancode.SDL_SCANCODE_SLASH, "Slash");
        K(SDL_Scancode.SDL_SCANCODE_LEFTBRACKET, "LeftBracket"); K(SDL_Scancode.SDL_SCANCODE_BACKSLASH, "Backslash");
        K(SDL_Scancode.SDL_SCANCODE_RIGHTBRACKET, "RightBracket"); K(SDL_Scancode.SDL_SCANCODE_APOSTROPHE, "SingleQuote");
        K(SDL_Scancode.SDL_SCANCODE_GRAVE, "Tilde");
        // Mouse buttons (SDL: 1 = left, 2 = middle, 3 = right).
        l.Add((SdlControl.Button(1), "LeftMouse"));
        l.Add((SdlControl.Button(3), "RightMouse"));
        l.Add((SdlControl.Button(2), "MiddleMouse"));
        return l;
    }

    /// <summary>Device catalogue: every Keys entry plus Escape.</summary>
    private static List<(SdlControl Control, string Name)> BuildDevice()
    {
        // Copies Keys so the public Keys list itself stays without Escape.
        var tmp = new List<(SdlControl Control, string Name)>(Keys);
        tmp.Add((SdlControl.Key(SDL_Scancode.SDL_SCANCODE_ESCAPE), "Escape"));
        return tmp;
    }

    private static List<string> BuildNames()
    {
        // Case-insensitive like InputStage's held-name table; Shift, Ctrl, Alt and Enter each
        // appear twice in the catalogue but only once in the result.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var (_, n) in DeviceKeys)
            if (seen.Add(n)) names.Add(n);
        return names;
    }

    /// <summary>Character → QWERTY scancode for letters, digits and punctuation.</summary>
    private static Dictionary<uint, SDL_Scancode> BuildLayout()
    {
        var m = new Dictionary<uint, SDL_Scancode>();
        // SDL letter keycodes are the lowercase character, so the key is 'a' + i rather than the
        // uppercase catalogue name.
        for (int i = 0; i < 26; i++) m[(uint)('a' + i)] = (SDL_Scancode)((int)SDL_Scancode.SDL_SCANCODE_A + i);
        // SDL orders the digit scancodes 1 to 9 and then 0, so 0 is set on its own and digit i
        // maps to SDL_SCANCODE_1 + i - 1.
        m['0'] = SDL_Scancode.SDL_SCANCODE_0;
        for (int i = 1; i <= 9; i++) m[(uint)('0' + i)] = (SDL_Scancode)((int)SDL_Scancode.SDL_SCANCODE_1 + i - 1);
        m[';'] = SDL_Scancode.SDL_SCANCODE_SEMICOLON;
        m['='] = SDL_Scancode.SDL_SCANCODE_EQUALS;
        m[','] = SDL_Scancode.SDL_SCANCODE_COMMA;
        m['-'] = SDL_Scancode.SDL_SCANCODE_MINUS;
        m['.'] = SDL_Scancode.SDL_SCANCODE_PERIOD;
        m['/'] = SDL_Scancode.SDL_SCANCODE_SLASH;
        m['['] = SDL_Scancode.SDL_SCANCODE_LEFTBRACKET;
        m['\\'] = SDL_Scancode.SDL_SCANCODE_BACKSLASH;
        m[']'] = SDL_Scancode.SDL_SCANCODE_RIGHTBRACKET;
        m['\''] = SDL_Scancode.SDL_SCANCODE_APOSTROPHE;
        m['`'] = SDL_Scancode.SDL_SCANCODE_GRAVE;
        return m;
    }

    /// <summary>For a key on a layout-dependent position, the scancode the key's character has
    /// on QWERTY; any other key keeps its own scancode.</summary>
    public static SDL_Scancode LayoutScancode(SDL_Scancode sc, SDL_Keycode key)
    {
        // Both tests must pass for a remap: a key at the Q position that reports 'a' becomes
        // SDL_SCANCODE_A, while F1 (not a covered position) or a covered key whose character is
        // not in the table keeps sc.
        if (!LayoutPositions.Contains(sc) || !ByLayoutChar.TryGetValue((uint)key, out var remapped)) return sc;
        return remapped;
    }

    /// <summary>
    /// Declared after LayoutScancode but initialized before LayoutPositions, which reads its
    /// Values; swapping the two would leave it null while LayoutPositions is built.
    /// </summary>
    private static readonly Dictionary<uint, SDL_Scancode> ByLayoutChar = BuildLayout();

    // Only keys on positions the layout table covers are remapped.
    private static readonly HashSet<SDL_Scancode> LayoutPositions = new(ByLayoutChar.Values);

    private static Dictionary<SdlControl, string> BuildIndex()
    {
        var m = new Dictionary<SdlControl, string>();
        // TryAdd fails on a repeated control, not a repeated name, so several controls may share
        // one name.
        foreach (var (c, n) in DeviceKeys)        // throw on a control named twice
            if (!m.TryAdd(c, n)) throw new InvalidOperationException($"SdlKeyMap: control {c} named twice");
        return m;
    }
}
