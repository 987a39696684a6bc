namespace HPEngine.ActorFx;

/// <summary>How an actor material is drawn once its render style, flags and opacity are resolved.</summary>
public enum ActorFxBlendMode { Opaque, Masked, Translucent, Modulated, AlphaBlend }

/// <summary>The resolved blend of an actor material: the mode, whether palette index 0 is cut out of an
/// alpha-blended texture, and whether the draw tests alpha.</summary>
public struct ActorFxBlend
{
    public ActorFxBlendMode Mode;
    public bool MaskedPalette;
    public bool AlphaTest;
}

/// <summary>
/// Actor opacity: an actor with Opacity below 1 is drawn alpha-blended (flags 0x10000004) with its
/// vertex alpha set to the opacity; otherwise its render style adds to the material's poly flags, and the
/// flags choose translucent, modulated, masked or opaque.
/// </summary>
public static class ActorOpacity
{
    const int STY_Masked = 2, STY_Translucent = 3, STY_Modulated = 4;
    const int PF_Masked = 0x2, PF_Translucent = 0x4, PF_Modulated = 0x40;

    public static ActorFxBlend Resolve(int style, int polyFlags, float opacity)
    {
        int flags = polyFlags | style switch
        {
            STY_Masked => PF_Masked,
            STY_Translucent => PF_Translucent,
            STY_Modulated => PF_Modulated,
            _ => 0,
        };
        bool masked = (flags & PF_Masked) != 0;
        // A see-through actor blends by alpha whatever its style; a masked material keeps index 0 cut out.
        if (opacity < 1) return new ActorFxBlend { Mode = ActorFxBlendMode.AlphaBlend, MaskedPalette = masked };
        if ((flags & PF_Translucent) != 0) return new ActorFxBlend { Mode = ActorFxBlendMode.Translucent };
        if ((flags & PF_Modulated) != 0) return new ActorFxBlend { Mode = ActorFxBlendMode.Modulated };
        return masked
            ? new ActorFxBlend { Mode = ActorFxBlendMode.Masked, MaskedPalette = true, AlphaTest = true }
            : new ActorFxBlend { Mode = ActorFxBlendMode.Opaque };
    }

    /// <summary>The vertex alpha of an actor: its opacity, within 0..1.</summary>
    public static float VertexAlpha(float opacity) => Math.Clamp(opacity, 0f, 1f);

    /// <summary>The 256 RGBA entries an alpha-blended texture is expanded with: the palette with its own
    /// alpha, and index 0 all zero (colour and alpha) when masked, so it leaves the background as it is.</summary>
    public static byte[] OpacityPalette(byte[] palette, bool masked)
    {
        var rgba = new byte[256 * 4];
        palette.AsSpan(0, Math.Min(palette.Length, rgba.Length)).CopyTo(rgba);
        if (masked) rgba.AsSpan(0, 4).Clear();
        return rgba;
    }
}
