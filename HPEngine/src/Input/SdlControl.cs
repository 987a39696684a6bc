using SDL;

namespace HPEngine.Input;

/// <summary>A physical control: a keyboard scancode or an SDL mouse button.</summary>
public readonly record struct SdlControl(bool Mouse, int Code)
{
    /// <summary>
    /// The Mouse flag keeps scancode 1 and mouse button 1 distinct as dictionary keys.
    /// </summary>
    public static SdlControl Key(SDL_Scancode sc) => new(false, (int)sc);

    public static SdlControl Button(int sdlButton) => new(true, sdlButton);

    public override string ToString() => Mouse ? $"mouse:{Code}" : $"key:{(SDL_Scancode)Code}";
}
