namespace ZALMERA.UEScript;

/// <summary>
/// The light side of the surface lightmaps: turns a recorded light actor into the filler's light
/// and sorts it into the category that decides which pack it lands in (static pack, frame pack or
/// none).
/// </summary>
public static class MoverMode3
{
    /// <summary>
    /// One light as the lightmap builders see it: the filler's light, the per-frame type
    /// multiplier, the export index in the map package and the flags of the static/dynamic split.
    /// </summary>
    public struct LightIn
    {
        public SurfLightmap.Light L;
        public float Scale;
        public int Export;
        public bool Static, NoDelete, DynamicLight, SpecialLit;
    }

    /// <summary>LightType values whose brightness never changes from frame to frame: Steady
    /// (1) and BackdropLight (6).</summary>
    const int LT_None = 0, LT_Steady = 1, LT_BackdropLight = 6;

    /// <summary>
    /// The category of a light: -1 gives no light (LightType None), 0 a steady static light of the
    /// static pack, 1 a static light whose colour changes with the frame (animated type or
    /// effect), 2 a dynamic light of the frame pack, and 3 a dynamic light while dynamic lights
    /// are switched off. A light is static when it is bStatic or bNoDelete and not bDynamicLight
    /// (the lights URender::SetupDynamics leaves to the lightmaps).
    /// </summary>
    public static int Categorize(LightIn l, bool noDynamicLights)
    {
        if (l.L.Type == LT_None) return -1;
        bool staticLight = (l.Static || l.NoDelete) && !l.DynamicLight;
        if (!staticLight) return noDynamicLights ? 3 : 2;
        bool animated = SurfLightmap.NeedsFrame(l.L.Effect)
            || (l.L.Type != LT_Steady && l.L.Type != LT_BackdropLight);
        return animated ? 1 : 0;
    }

    /// <summary>
    /// The light of a recorded actor. Its direction is the light's view rotation (the spot filler
    /// and LightSource 1 read it), and BrightnessScale carries the frame's type multiplier, so
    /// <see cref="SurfLightmap.LightBrightness"/> can be read off the result directly.
    /// </summary>
    public static LightIn FromSnapshot(in ActorSnapshot a)
    {
        LightState ls = a.Light;
        return new LightIn
        {
            L = new SurfLightmap.Light
            {
                Name = a.Name,
                Pos = a.Location,
                DrawScale = a.DrawScale,
                Pitch = ls.ViewRotation.Pitch, Yaw = ls.ViewRotation.Yaw, Roll = ls.ViewRotation.Roll,
                Type = (byte)ls.Type,
                Effect = (byte)ls.Effect,
                Brightness = (byte)ls.Brightness,
                Hue = (byte)ls.Hue, Saturation = (byte)ls.Saturation,
                Radius = (byte)ls.Radius, RadiusInner = (byte)ls.RadiusInner, Cone = (byte)ls.Cone,
                DarkLight = ls.Dark,
                Source = ls.Source,
                BrightnessScale = ls.Scale,
                Period = (byte)ls.Period, Phase = (byte)ls.Phase,
            },
            Scale = ls.Scale,
            Export = a.ExportIndex,
            Static = ls.Static,
            NoDelete = ls.NoDelete,
            DynamicLight = ls.DynamicLight,
            SpecialLit = ls.SpecialLit,
        };
    }
}
