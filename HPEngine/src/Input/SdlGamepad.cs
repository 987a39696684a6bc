using SDL;
using ZALMERA.UEScript;

namespace HPEngine.Input;

/// <summary>
/// Gamepad half of the SDL mapping: the first connected gamepad read through SDL's gamepad API, its
/// sticks and triggers as they are and SDL's buttons 0 to 15 as the bits Joy1 to Joy16.
/// </summary>
public static unsafe class SdlGamepad
{
    static bool _init;
    static SDL_Gamepad* _pad;

    /// <summary>The pad's state; false while none is connected.</summary>
    public static bool Read(out UEInput.GamepadState state)
    {
        state = default;
        // The gamepad subsystem comes up on the first read; a failure leaves the pad unconnected.
        if (!_init) _init = SDL3.SDL_InitSubSystem(SDL_InitFlags.SDL_INIT_GAMEPAD);
        if (!_init) return false;
        if (_pad != null && !SDL3.SDL_GamepadConnected(_pad))
        {
            SDL3.SDL_CloseGamepad(_pad);
            _pad = null;
        }
        if (_pad == null)
        {
            int count;
            SDL_JoystickID* ids = SDL3.SDL_GetGamepads(&count);
            if (ids == null) return false;
            if (count > 0) _pad = SDL3.SDL_OpenGamepad(ids[0]);
            SDL3.SDL_free(ids);
            if (_pad == null) return false;
        }
        state.LeftX = SDL3.SDL_GetGamepadAxis(_pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFTX);
        state.LeftY = SDL3.SDL_GetGamepadAxis(_pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFTY);
        state.RightX = SDL3.SDL_GetGamepadAxis(_pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHTX);
        state.RightY = SDL3.SDL_GetGamepadAxis(_pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHTY);
        state.LeftTrigger = SDL3.SDL_GetGamepadAxis(_pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFT_TRIGGER);
        state.RightTrigger = SDL3.SDL_GetGamepadAxis(_pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHT_TRIGGER);
        for (int b = 0; b < 16; b++)
            if (SDL3.SDL_GetGamepadButton(_pad, (SDL_GamepadButton)b))
                state.Buttons |= 1u << b;
        return true;
    }
}
