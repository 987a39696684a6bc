namespace HPEngine.Hud;

/// <summary>How a HUD quad blends; the values index the HUD pipelines, Opaque first.</summary>
public enum HudBlend { Opaque, AlphaBlend, Translucent, Modulated, Flash }

/// <summary>The blend factors the HUD pipelines are made of.</summary>
public enum HudBlendFactor { Zero, One, SrcColor, OneMinusSrcColor, DstColor, SrcAlpha, OneMinusSrcAlpha }

/// <summary>What a HUD quad draws: a texture tile, a font glyph, a flat fill or a screen flash.</summary>
public enum HudQuadSource { Tile, Glyph, Fill, Flash }
