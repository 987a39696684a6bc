using ZALMERA.UEScript;

namespace HPEngine.Input;

/// <summary>Where the input stage delivers the window's input once per frame.</summary>
public interface IInputSink
{
    bool ConsoleReady { get; }
    bool UWindowActive { get; }
    void MouseCapture(bool captured);
    void MousePosition(float x, float y);
    void BindDevice(Func<string, bool> keyDown);
    void BindGamepad(UEInput.GamepadRead read);
    void CauseInput(string key, UEInput.InputAction action, float delta);
    void CharInput(int ch);
    void Focus(bool focused);
    void ToggleFullscreen();
}
