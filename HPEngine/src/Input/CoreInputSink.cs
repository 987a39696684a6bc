using ZALMERA.UEScript;


namespace HPEngine.Input;

/// <summary>
/// The rebuilt engine's interpreter, input state and client config as an
/// <see cref="IInputSink"/>: keys and axes go through the runtime's input
/// events, typed characters through the viewport, Alt+Enter through the
/// ToggleFullscreen console command.
/// </summary>
public sealed class CoreInputSink : IInputSink
{
    private readonly UEInterpreter _interp;
    private readonly UELevelRuntime _rt;
    private readonly Func<UEObject?> _player;

    /// <summary>How many keys CauseInput could not name; only the first one is warned about.</summary>
    public int UnresolvedKeys;

    /// <summary>
    /// While null, warnings are dropped.
    /// </summary>
    public Action<string>? Warn;

    /// <summary>The window device for ToggleFullscreen; while null, Alt+Enter is only reported.</summary>
    public IViewportDevice? Viewport;

    public CoreInputSink(UEInterpreter interp, UELevelRuntime rt, Func<UEObject?>? player = null)
    {
        _interp = interp ?? throw new ArgumentNullException(nameof(interp));
        _rt = rt ?? throw new ArgumentNullException(nameof(rt));
        // The default reads the viewport's Actor on every call, so it follows a change of player.
        // With no viewport it gives null.
        _player = player ?? (() => _rt.Viewport?.GetProp("Actor") as UEObject);
    }

    /// <summary>
    /// Read on each use; null until the runtime has a viewport console, which ConsoleReady reports.
    /// </summary>
    private UEObject? Console => _rt.ViewportConsole;
    private UEObject? Player => _player();

    public bool ConsoleReady => Console != null;
    public bool UWindowActive =>
        Console is { } c && UEInterpreter.ToBool(c.GetProp("bUWindowActive"));

    public void MouseCapture(bool captured) => UEInput.SetMouseCapture(Console, captured);
    public void MousePosition(float x, float y) => UEInput.MousePosition(Console, x, y);

    public void BindDevice(Func<string, bool> keyDown) => _rt.Input.DeviceDown = keyDown;
    public void BindGamepad(UEInput.GamepadRead read) => _rt.Input.InitGamepad(_rt.Config, System.Environment.CommandLine, read);

    public void CauseInput(string key, UEInput.InputAction action, float delta)
    {
        if (UEConsoleCommand.FindKeyName(key) < 0)
        {
            // A key name FindKeyName does not know reaches no binding — and must
            // not reach the engine as 0 (IK_None), which is a real entry. Say it
            // once, and send nothing.
            if (UnresolvedKeys++ == 0)
                Warn?.Invoke("[Input] key IK_" + key + " is not in EInputKey — not sent");
            return;
        }
        _rt.Input.InputEvent(_interp, Console, Player, key, action, delta);
    }

    public void CharInput(int ch) => _rt.ViewportCharInput(_interp, ch);

    public void Focus(bool focused)
    {
        // The flag is set first, and the full reset runs on gaining focus as well as on losing it.
        _rt.Input.DeviceFocused = focused;
        _rt.Input.ResetInputFull(_interp, Console, Player);
    }

    public void ToggleFullscreen()
    {
        if (Viewport == null)
        {
            Warn?.Invoke("[Input] Alt+Enter: the sink has no window device — screen not switched");
            return;
        }
        // The check above means a non-null device is passed on. The command runs without a console
        // object.
        UEConsoleCommand.Execute(_rt.Config, "ToggleFullscreen", input: null, Viewport);
    }
}
