using System;
using System.Collections.Generic;
using System.Globalization;
using UELib.Core;
using UELib.Flags;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// The viewport's input (UInput): the key bindings and aliases of the <c>[Engine.Input]</c>
/// section, the table of keys held down, and the input commands a binding runs (BUTTON, PULSE,
/// TOGGLE, AXIS, COUNT, an alias) on the viewport actor's input properties. An input event goes
/// to the console's KeyEvent first and reaches the bindings only when the console leaves it;
/// once a frame the held keys and the gamepad are read into the actor (ReadInput).
/// </summary>
public sealed class UEInput
{
    /// <summary>UE1 EInputAction.</summary>
    public enum InputAction : byte { None, Press, Hold, Release, Axis }

    /// <summary>One reading of the gamepad: the sticks and triggers as signed 16-bit values
    /// and a bit per button (bit 0 is Joy1).</summary>
    public struct GamepadState
    {
        public short LeftX, LeftY, RightX, RightY, LeftTrigger, RightTrigger;
        public uint Buttons;
    }

    /// <summary>Reads the gamepad; false when none is connected.</summary>
    public delegate bool GamepadRead(out GamepadState state);

    /// <summary>Receives one line per input event and per command a binding runs; null for none.</summary>
    public Action<string> Journal;

    /// <summary>The device's own held state of a key name; a key the table holds down but the
    /// device reports up lost its release (focus changes), and is released at the next read.</summary>
    public Func<string, bool> DeviceDown;

    /// <summary>Whether the window has the input focus; without it nothing is read.</summary>
    public bool DeviceFocused = true;

    private readonly Dictionary<string, string> _bindings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _aliases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The keys held down, in the order they went down (UInput::KeyDownTable).</summary>
    private readonly List<string> _held = new();

    // The action and delta of the event whose binding runs now (UInput::Action, Delta).
    private InputAction _action;
    private float _delta;
    private bool _inAlias;

    private GamepadRead _pad;
    private GamepadState _padLast;
    private float _scaleXYZ, _scaleRUV, _deadZoneXYZ, _deadZoneRUV;

    private static readonly Dictionary<UClass, Dictionary<string, bool>> _inputProps = new(UERefComparer<UClass>.Instance);

    // ---- bindings ----

    /// <summary>
    /// Takes the bindings from an <c>[Engine.Input]</c> section: a key name holds the command
    /// line its key runs; <c>Aliases[n]=(Command="...",Alias=Name)</c> names a command line.
    /// </summary>
    public void LoadBindings(IEnumerable<KeyValuePair<string, string>> section)
    {
        _bindings.Clear();
        _aliases.Clear();
        foreach (var kv in section)
        {
            if (kv.Key.StartsWith("Aliases[", StringComparison.OrdinalIgnoreCase))
            {
                string alias = Field(kv.Value, "Alias"), command = Field(kv.Value, "Command");
                if (!string.IsNullOrEmpty(alias) && !alias.Equals("None", StringComparison.OrdinalIgnoreCase))
                    _aliases[alias] = command ?? "";
                continue;
            }
            _bindings[kv.Key] = kv.Value ?? "";
        }
    }

    /// <summary>One field of a struct literal: <c>Name=value</c> or <c>Name="quoted value"</c>.</summary>
    private static string Field(string literal, string name)
    {
        if (literal == null) return null;
        int at = 0;
        while ((at = literal.IndexOf(name, at, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            // The name must start a field: after '(' or ',' and before '='.
            bool starts = at == 0 || literal[at - 1] is '(' or ',' or ' ';
            int eq = at + name.Length;
            while (eq < literal.Length && literal[eq] == ' ') eq++;
            if (!starts || eq >= literal.Length || literal[eq] != '=') { at += name.Length; continue; }
            int v = eq + 1;
            if (v < literal.Length && literal[v] == '"')
            {
                int close = literal.IndexOf('"', v + 1);
                return close < 0 ? literal[(v + 1)..] : literal[(v + 1)..close];
            }
            int end = literal.IndexOfAny(new[] { ',', ')' }, v);
            return (end < 0 ? literal[v..] : literal[v..end]).Trim();
        }
        return null;
    }

    /// <summary>ResetKeyboard: the user's rebindings are dropped and the default bindings read again.</summary>
    public void ResetKeyboard(UEConfig config)
    {
        if (config == null) throw new InvalidOperationException("ResetKeyboard before config state is up");
        config.Reset(UEConfig.ScopeUser, UEConsoleCommand.InputSection);
        LoadBindings(config.Section(UEConfig.ScopeUser, UEConsoleCommand.InputSection));
        Journal?.Invoke("input reset_keyboard bindings=" + _bindings.Count);
    }

    /// <summary>Binds a key to a command line (<c>SET Input KEY ACTION</c>).</summary>
    public void SetBinding(string keyName, string action) => _bindings[keyName] = action ?? "";

    /// <summary>
    /// Before a key is rebound, the gamepad keys' bindings that the user never rebound are
    /// written to the user's section as they stand, so they keep their rows ahead of the
    /// user's line.
    /// </summary>
    public void KeepPadDefaults(UEConfig config, string keyName)
    {
        if (config == null) return;
        foreach (var kv in new List<KeyValuePair<string, string>>(_bindings))
        {
            if (!kv.Key.StartsWith("Joy", StringComparison.OrdinalIgnoreCase)) continue;
            if (kv.Key.Equals(keyName, StringComparison.OrdinalIgnoreCase)) continue;
            if (config.HasOverlay(UEConfig.ScopeUser, UEConsoleCommand.InputSection, kv.Key)) continue;
            config.Set(UEConfig.ScopeUser, UEConsoleCommand.InputSection, kv.Key, kv.Value);
        }
    }

    /// <summary>The command line a key holds (<c>KEYBINDING</c>); false when it holds none.</summary>
    public bool TryGetKeyBindingAnswer(string keyName, out string answer)
    {
        answer = null;
        if (keyName == null) return false;
        return _bindings.TryGetValue(keyName.Trim(), out answer) && answer.Length > 0;
    }

    // ---- the mouse on the console ----

    /// <summary>
    /// Tells the console's viewport whether the mouse is captured: a released mouse is the
    /// windows cursor that the menus read (<c>bWindowsMouseAvailable</c>).
    /// </summary>
    public static void SetMouseCapture(UEObject console, bool captured)
    {
        if (console?.GetProp("Viewport") is not UEObject viewport) return;
        viewport.SetProp("bWindowsMouseAvailable", !captured);
    }

    /// <summary>The windows cursor's position on the console's viewport.</summary>
    public static void MousePosition(UEObject console, float x, float y)
    {
        if (console?.GetProp("Viewport") is not UEObject viewport) return;
        viewport.SetProp("WindowsMouseX", x);
        viewport.SetProp("WindowsMouseY", y);
    }

    // ---- events ----

    /// <summary>
    /// UGameEngine::InputEvent: the held-key table is updated (a press of a key already down,
    /// or a release of one already up, goes no further), the console's KeyEvent sees the event
    /// first, and the key's binding runs when the console leaves it. True when taken.
    /// </summary>
    public bool InputEvent(UEInterpreter interp, UEObject console, UEObject player, string key, InputAction action, float delta)
    {
        if (key == null) return false;
        int index = UEConsoleCommand.FindKeyName(key);
        if (index < 0) return false;
        Journal?.Invoke(FormattableString.Invariant($"input {key} {action} {delta}"));
        if (!PreProcess(key, action)) return false;
        if (console != null && ConsoleKeyEvent(interp, console, index, action, delta)) return true;
        return Process(interp, player, key, action, delta);
    }

    private bool PreProcess(string key, InputAction action)
    {
        int at = _held.FindIndex(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
        switch (action)
        {
            case InputAction.Press:
                if (at >= 0) return false;
                _held.Add(key);
                return true;
            case InputAction.Release:
                if (at < 0) return false;
                _held.RemoveAt(at);
                return true;
            default:
                return true;
        }
    }

    private static bool ConsoleKeyEvent(UEInterpreter interp, UEObject console, int key, InputAction action, float delta)
    {
        UFunction fn = interp.FindEventFunction(console, "KeyEvent");
        if (fn is null) return false;
        object result = null;
        UELifecycle.Guard(() => result = interp.Invoke(console, fn, new object[] { (byte)key, (byte)action, delta }), "KeyEvent");
        return UEInterpreter.ToBool(result);
    }

    /// <summary>UInput::Process: runs the key's binding with this action and delta.</summary>
    private bool Process(UEInterpreter interp, UEObject player, string key, InputAction action, float delta)
    {
        if (!_bindings.TryGetValue(key, out string binding) || binding.Length == 0) return false;
        InputAction savedAction = _action;
        float savedDelta = _delta;
        _action = action;
        _delta = delta;
        try { ExecInputCommands(interp, player, binding); }
        finally { _action = savedAction; _delta = savedDelta; }
        return true;
    }

    /// <summary>
    /// The '|'-separated lines of a binding: on a press each runs as a viewport command, on a
    /// release only the lines marked OnRelease do; otherwise (hold, axis, the rest of a release)
    /// a line reaches the input commands only.
    /// </summary>
    private void ExecInputCommands(UEInterpreter interp, UEObject player, string commands)
    {
        foreach (string raw in commands.Split('|'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (_action == InputAction.Press)
                ViewportExec(interp, player, line);
            else if (_action == InputAction.Release && TakeWord(ref line, "OnRelease"))
                ViewportExec(interp, player, line);
            else
                Exec(interp, player, line);
        }
    }

    /// <summary>A command from a key: the input commands first, then the Exec chain.</summary>
    private void ViewportExec(UEInterpreter interp, UEObject player, string line)
    {
        if (Exec(interp, player, line)) return;
        Journal?.Invoke("input exec " + line);
        UEExecChain.ExecAfterInput(interp, player, line, Journal);
    }

    /// <summary>UInput::Exec: the input commands on the actor's input properties, and aliases.</summary>
    private bool Exec(UEInterpreter interp, UEObject player, string line)
    {
        string rest = line;
        if (TakeWord(ref rest, "BUTTON"))
        {
            if (Button(player, rest, out string name) is { } b)
            {
                if (_action == InputAction.Press) player.SetProp(name, (byte)1);
                else if (_action == InputAction.Release && b != 0) player.SetProp(name, (byte)0);
            }
            return true;
        }
        if (TakeWord(ref rest, "PULSE"))
        {
            if (Button(player, rest, out string name) is not null && _action == InputAction.Press)
                player.SetProp(name, (byte)1);
            return true;
        }
        if (TakeWord(ref rest, "TOGGLE"))
        {
            if (Button(player, rest, out string name) is { } b && _action == InputAction.Press)
                player.SetProp(name, (byte)(b ^ 0x80));
            return true;
        }
        if (TakeWord(ref rest, "COUNT"))
        {
            if (Button(player, rest, out string name) is { } b)
                player.SetProp(name, (byte)(b + 1));
            return true;
        }
        if (TakeWord(ref rest, "AXIS"))
        {
            string name = FirstToken(rest);
            if (player == null || name == null || InputKind(player, name) != true)
            {
                Journal?.Invoke("input bad_axis " + line);
                return true;
            }
            float speed = ParseFloat(rest, "SPEED=", 1f);
            float invert = ParseFloat(rest, "INVERT=", 1f);
            float axis = UEInterpreter.AsFloat(player.GetProp(name));
            if (_action == InputAction.Axis) player.SetProp(name, axis + invert * 0.01f * _delta * speed);
            else if (_action == InputAction.Hold) player.SetProp(name, axis + invert * _delta * speed);
            return true;
        }
        // An alias runs its own command line, but never from inside another alias.
        string word = FirstToken(rest);
        if (!_inAlias && word != null && _aliases.TryGetValue(word, out string command))
        {
            _inAlias = true;
            try { ExecInputCommands(interp, player, command); }
            finally { _inAlias = false; }
            return true;
        }
        return false;
    }

    /// <summary>The byte input property a button command names, with its value; null (and a
    /// journal line) when the actor has no such property.</summary>
    private byte? Button(UEObject player, string rest, out string name)
    {
        name = FirstToken(rest);
        if (player != null && name != null && InputKind(player, name) == false)
            return UEValue.AsByte(player.GetProp(name));
        Journal?.Invoke("input bad_button " + rest);
        return null;
    }

    /// <summary>Whether the actor's class declares <paramref name="name"/> as an input property:
    /// true for a float (an axis), false for a byte (a button), null for neither.</summary>
    private static bool? InputKind(UEObject actor, string name)
    {
        if (actor.Class == null) return null;
        Dictionary<string, bool> props;
        lock (_inputProps)
            if (!_inputProps.TryGetValue(actor.Class, out props))
            {
                props = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                for (UClass c = actor.Class; c != null; c = UEClassRegistry.Shared.CanonicalSuper(c))
                    foreach (var f in ((UStruct)c).EnumerateFields<UProperty>())
                    {
                        string n = ((UObject)f)?.Name?.ToString();
                        if (n == null || !f.PropertyFlags.HasFlag(PropertyFlag.Input) || props.ContainsKey(n)) continue;
                        if (f is UFloatProperty) props[n] = true;
                        else if (f is UByteProperty) props[n] = false;
                    }
                _inputProps[actor.Class] = props;
            }
        return props.TryGetValue(name, out bool axis) ? axis : null;
    }

    // ---- the frame's read ----

    /// <summary>
    /// UInput::ReadInput for the viewport actor: keys the device no longer holds are released,
    /// the gamepad is read into axis and button events, and every key still held runs its
    /// binding as a hold of <paramref name="dt"/>. Without the focus nothing is read.
    /// </summary>
    public void ViewportReadInput(UEInterpreter interp, UEObject console, UEObject actor, float dt)
    {
        if (!DeviceFocused) return;
        if (DeviceDown != null)
            foreach (string key in _held.ToArray())
                if (!IsPadKey(key) && !IsAxisKey(key) && !DeviceDown(key))
                    InputEvent(interp, console, actor, key, InputAction.Release, 0f);
        ReadGamepad(interp, console, actor);
        foreach (string key in _held.ToArray())
            Process(interp, actor, key, InputAction.Hold, dt);
    }

    private static bool IsPadKey(string key) => key.StartsWith("Joy", StringComparison.OrdinalIgnoreCase);
    private static bool IsAxisKey(string key) => key.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase) && key.Length == 6;

    /// <summary>
    /// Binds the gamepad: read through <paramref name="read"/> unless the command line says
    /// -NOJOY or the client's UseJoystick is off. The sticks are scaled by the client's ScaleXYZ
    /// (left stick, left trigger) and ScaleRUV (right stick, right trigger) with their dead zones.
    /// </summary>
    public void InitGamepad(UEConfig config, string commandLine, GamepadRead read)
    {
        _pad = null;
        _padLast = default;
        if (read == null || UEViewportStartup.ParseParam(commandLine, "NOJOY")) return;
        string section = config?.ResolveSection(UEConfig.ScopeSystem, UEConfig.ViewportRef);
        string Get(string key) => section == null ? null : config.Get(UEConfig.ScopeSystem, section, key);
        string use = Get("UseJoystick")?.Trim();
        if (use != null && (use.Equals("False", StringComparison.OrdinalIgnoreCase) || use == "0")) return;
        float F(string key, float dflt) =>
            float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : dflt;
        _scaleXYZ = F("ScaleXYZ", 1000f);
        _scaleRUV = F("ScaleRUV", 2000f);
        _deadZoneXYZ = F("DeadZoneXYZ", 0f);
        _deadZoneRUV = F("DeadZoneRUV", 0f);
        _pad = read;
        Journal?.Invoke("input gamepad bound");
    }

    private void ReadGamepad(UEInterpreter interp, UEObject console, UEObject actor)
    {
        if (_pad == null) return;
        if (!_pad(out GamepadState s)) s = default;   // a disconnected pad reads as centred, nothing held
        PadAxis(interp, console, actor, "JoyX", s.LeftX, _scaleXYZ, _deadZoneXYZ);
        PadAxis(interp, console, actor, "JoyY", s.LeftY, _scaleXYZ, _deadZoneXYZ);
        PadAxis(interp, console, actor, "JoyZ", s.LeftTrigger, _scaleXYZ, _deadZoneXYZ);
        PadAxis(interp, console, actor, "JoyU", s.RightX, _scaleRUV, _deadZoneRUV);
        PadAxis(interp, console, actor, "JoyV", s.RightY, _scaleRUV, _deadZoneRUV);
        PadAxis(interp, console, actor, "JoyR", s.RightTrigger, _scaleRUV, _deadZoneRUV);
        uint changed = s.Buttons ^ _padLast.Buttons;
        // EInputKey has Joy1 to Joy16.
        for (int b = 0; b < 16; b++)
            if ((changed & (1u << b)) != 0)
                InputEvent(interp, console, actor, "Joy" + (b + 1).ToString(CultureInfo.InvariantCulture),
                    (s.Buttons & (1u << b)) != 0 ? InputAction.Press : InputAction.Release, 0f);
        _padLast = s;
    }

    private void PadAxis(UEInterpreter interp, UEObject console, UEObject actor, string key, short value, float scale, float deadZone)
    {
        float v = value / 32768f;
        if (Math.Abs(v) <= deadZone || value == 0) return;
        InputEvent(interp, console, actor, key, InputAction.Axis, v * scale * 0.5f);
    }

    /// <summary>
    /// UInput::ResetInput: nothing is held any more and every input property of the actor
    /// (buttons and axes) is zero; the gamepad's buttons read as released.
    /// </summary>
    public void ResetInputFull(UEInterpreter interp, UEObject console, UEObject player)
    {
        _held.Clear();
        _padLast = default;
        _action = InputAction.None;
        _delta = 0f;
        if (player?.Class != null)
        {
            InputKind(player, "");
            Dictionary<string, bool> props;
            lock (_inputProps) props = _inputProps[player.Class];
            foreach (var kv in props) player.SetProp(kv.Key, kv.Value ? 0f : (object)(byte)0);
        }
        Journal?.Invoke("input reset focused=" + DeviceFocused);
    }

    // ---- parsing ----

    /// <summary>ParseCommand: the word at the start (ignoring case) followed by a blank or the end; the rest is left.</summary>
    private static bool TakeWord(ref string line, string word)
    {
        string t = line.TrimStart();
        if (t.Length < word.Length || !t.StartsWith(word, StringComparison.OrdinalIgnoreCase)) return false;
        if (t.Length > word.Length && !char.IsWhiteSpace(t[word.Length])) return false;
        line = t[word.Length..].TrimStart();
        return true;
    }

    private static string FirstToken(string s)
    {
        s = s?.TrimStart();
        if (string.IsNullOrEmpty(s)) return null;
        int end = 0;
        while (end < s.Length && !char.IsWhiteSpace(s[end])) end++;
        return s[..end];
    }

    /// <summary>Parse(Str, "NAME=", value): the number after the tag anywhere in the line.</summary>
    private static float ParseFloat(string s, string tag, float dflt)
    {
        int at = s.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return dflt;
        int v = at + tag.Length, end = v;
        while (end < s.Length && (char.IsDigit(s[end]) || s[end] is '.' or '-' or '+' or 'e' or 'E')) end++;
        return float.TryParse(s[v..end], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : dflt;
    }
}
