using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine.Hud;

/// <summary>
/// The Canvas pass: turns the game's paint commands into screen quads; the quads
/// are drawn just before the view swap, after the depth clear, with depth testing
/// and fog off.
///
/// <para><b>Sizes:</b> the actor draws in logical pixels; every position is
/// ×<see cref="Scale"/>, the frame's canvas scale.</para>
///
/// <para><b>The end stripes:</b> a menu keeps its 4:3 region on a wider screen; the
/// caller passes the region's offset (<c>consoleRegionOffsetX</c>) and the area
/// outside it is covered with black. A caller without a region passes 0.</para>
/// </summary>
public sealed class HudBatcher
{
    // ---- Draw-flag bits ----------------------------------------------------
    public const int PF_Masked      = 0x00000002;
    public const int PF_Translucent = 0x00000004;
    public const int PF_Modulated   = 0x00000040;

    /// <summary>
    /// Returns null for a texture it cannot supply; Size then records the name as missing and the
    /// draw is skipped.
    /// </summary>
    private readonly Func<string, (int W, int H)?> _textureSize;
    /// <summary>
    /// May return null for an unknown font; Font caches that null, so the lookup runs once per
    /// name.
    /// </summary>
    private readonly Func<string, string[]> _fontPages;

    // Per-frame diagnostics: draws that resolve to nothing plus the hud's own
    // shortfalls — a texture or font that failed to load. Reset by Build.
    public int Calls, Tiles, TexHit, TexMiss;
    public int Texts;           // text commands drawn
    public int FontMiss;        // text commands whose font was unknown
    public int GlyphPageMiss;   // glyphs whose page texture was not found
    /// <summary>
    /// These sets are not cleared by Begin. They gather names over the batcher's life, while the
    /// counters above cover one frame.
    /// </summary>
    public readonly HashSet<string> MissingTextures = new(StringComparer.Ordinal);
    public readonly HashSet<string> MissingFonts    = new(StringComparer.Ordinal);

    // Font → page texture names, each lookup's result cached (a null result too).
    private readonly Dictionary<string, string[]> _fonts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reused every frame. Build and BuildLevelInfoScreen hand out this same list, so a caller that
    /// keeps it sees it cleared and refilled by the next build.
    /// </summary>
    private readonly List<HudQuad> _quads = new();

    /// <summary>Logical → pixels, the canvas scale of the frame being built.</summary>
    public int Scale { get; private set; } = 1;

    public HudBatcher(Func<string, (int W, int H)?> textureSize, Func<string, string[]> fontPages)
    {
        _textureSize = textureSize ?? throw new ArgumentNullException(nameof(textureSize));
        _fontPages = fontPages ?? throw new ArgumentNullException(nameof(fontPages));
    }

    /// <summary>Width of the menu region inside a <paramref name="screenW"/> ×
    /// <paramref name="screenH"/> canvas: 4:3 at the full height, <c>screenH × 4 ÷ 3</c>.
    /// 0 when no menu is active or when the canvas is no wider than 4:3 — the
    /// caller reads 0 as "no offset" either way.</summary>
    public static int ConsoleRegionWidth(bool menuActive, int screenW, int screenH)
    {
        // Compared by cross-multiplying, with no division. 1024×768: 3072 ≤ 3072, so 0. 1920×1080:
        // 5760 > 4320, so 1440.
        if (!menuActive || screenW * 3 <= screenH * 4)
            return 0;
        return screenH * 4 / 3;
    }

    /// <summary>One frame's quads, back to front: the actor's Canvas pass, then
    /// the black stripes. <paramref name="screenW"/> × <paramref name="screenH"/>
    /// is the canvas; <paramref name="consoleRegionOffsetX"/> is the logical
    /// offset of the menu region, 0 for none.</summary>
    public IReadOnlyList<HudQuad> Build(WorldFrame frame, int screenW, int screenH,
        int consoleRegionOffsetX)
    {
        // A null frame uses scale 1 and draws no paint commands.
        Begin(frame?.CanvasScale ?? 1);

        // A frame that does not draw the world is cleared to black.
        if (frame is { DrawWorld: false })
            FillBlack(0, 0, screenW, screenH);

        if (frame != null)
            Rasterize(frame.Hud);

        // The bands cover everything outside the menu region.
        if (consoleRegionOffsetX > 0)
        {
            // bandWidth is the left band's width in pixels and concealed is the region between the bands.
            // The right band starts at screenW − bandWidth and is also bandWidth wide. Screen 1920, scale 1,
            // offset 240: bands 0..240 and 1680..1920.
            int bandWidth = consoleRegionOffsetX * Scale;
            int concealed = screenW - 2 * bandWidth;
            FillBlack(0, 0, bandWidth, screenH);
            FillBlack(bandWidth + concealed, 0, screenW - bandWidth - concealed, screenH);
        }

        return _quads;
    }

    /// <summary>A level-information screen: its own quads over a black canvas.</summary>
    public IReadOnlyList<HudQuad> BuildLevelInfoScreen(
        IReadOnlyList<HudCommand> screen, int screenW, int screenH, int canvasScale)
    {
        // The black fill goes first so the screen's quads are drawn over it.
        Begin(canvasScale);
        FillBlack(0, 0, screenW, screenH);
        Rasterize(screen);
        return _quads;
    }

    private void Begin(int canvasScale)
    {
        _quads.Clear();
        Calls = Tiles = TexHit = TexMiss = 0;
        Texts = FontMiss = GlyphPageMiss = 0;
        Scale = canvasScale;
    }

    /// <summary>The actor's command list in, screen quads out: tiles with their
    /// texture window, glyphs from the font's page rectangles.</summary>
    private void Rasterize(IReadOnlyList<HudCommand> cmds)
    {
        if (cmds == null) return;
        for (int i = 0; i < cmds.Count; i++)
        {
            HudCommand c = cmds[i];
            float cr = c.Color.x / 255f, cg = c.Color.y / 255f, cb = c.Color.z / 255f;
            if (c.Kind == HudKind.Tile)
            {
                Calls++;
                // Calls counts every tile, Tiles only those with a positive extent. An empty tile
                // is skipped before any texture lookup, so it records no miss.
                if (c.XL <= 0 || c.YL <= 0) continue;
                Tiles++;
                (int W, int H)? size = Size(c.TexturePath);
                if (size == null) { TexMiss++; continue; }
                TexHit++;
                DrawWithFlags(c.TexturePath, size.Value, c.X, c.Y, c.XL, c.YL,
                              c.U, c.V, c.UL, c.VL, c.PolyFlags, cr, cg, cb, HudQuadSource.Tile, i);
                continue;
            }
            // Text: the ready-made glyphs; an empty array is an empty string,
            // null breaks the contract.
            if (c.Glyphs == null)
                throw new InvalidOperationException(
                    "HUD text without glyphs: Core supplies the glyphs of every font, native ones included (D-39)");
            // An empty string counts neither as a text nor as a miss, and its font is not looked
            // up.
            if (c.Glyphs.Length == 0) continue;
            string[] pages = Font(c.FontPath);
            // One miss per text command, however many glyphs it has; such a command is not counted
            // in Texts.
            if (pages == null) { FontMiss++; continue; }
            foreach (HudGlyph gl in c.Glyphs)
            {
                // A page index outside the font's pages counts as a page miss. It adds nothing to
                // MissingTextures, since no texture name is looked up.
                string p = gl.Page >= 0 && gl.Page < pages.Length ? pages[gl.Page] : null;
                (int W, int H)? size = p != null ? Size(p) : null;
                if (size == null) { GlyphPageMiss++; continue; }
                DrawWithFlags(p, size.Value, gl.X, gl.Y, gl.XL, gl.YL,
                              gl.U, gl.V, gl.UL, gl.VL, c.PolyFlags, cr, cg, cb, HudQuadSource.Glyph, i);
            }
            // Counted even when every glyph's page was missing.
            Texts++;
        }
    }

    /// <summary>One tile with the actor's numbers as-is: the draw-flag word picks
    /// the blend; the texture window is given in texels.</summary>
    private void DrawWithFlags(string tex, (int W, int H) size,
        float x, float y, float xl, float yl, float u, float v, float ul, float vl,
        int pf, float r, float g, float b, HudQuadSource source, int cmd)
    {
        // Scaled before rounding, so the edges snap to the final pixel grid.
        x *= Scale; y *= Scale; xl *= Scale; yl *= Scale;

        // Edges rounded to even per axis; a zero or negative extent drops the quad.
        float x0 = MathF.Round(x, MidpointRounding.ToEven);
        float y0 = MathF.Round(y, MidpointRounding.ToEven);
        float x1 = MathF.Round(x + xl, MidpointRounding.ToEven);
        float y1 = MathF.Round(y + yl, MidpointRounding.ToEven);
        // A tile narrower than a pixel can round to nothing and is dropped here.
        if (x1 - x0 <= 0 || y1 - y0 <= 0) return;

        // The texel window divided by the texture's size.
        float u0 = u / size.W;
        float u1 = (u + ul) / size.W;
        float v0 = v / size.H;
        float v1 = (v + vl) / size.H;

        bool mask = (pf & PF_Masked) != 0;
        HudBlend blend; bool alphaClip = false;
        // The translucent bit wins over every other bit, the masked bit included; the modulated
        // bit comes next.
        if ((pf & PF_Translucent) != 0)
            blend = HudBlend.Translucent;
        else if ((pf & PF_Modulated) != 0)
        {
            blend = HudBlend.Modulated;                    // mask → clip
            alphaClip = mask;
            // A modulated quad ignores the command's colour.
            r = g = b = 1f;
        }
        else
            blend = mask ? HudBlend.AlphaBlend : HudBlend.Opaque;

        _quads.Add(new HudQuad(x0, y0, x1, y1, u0, v0, u1, v1,
            r, g, b, 1f, blend, alphaClip, tex, source, cmd));
    }

    private void FillBlack(int x, int y, int w, int h)
    {
        // A band of no width, as when the region fills the screen, adds no quad.
        if (w <= 0 || h <= 0) return;
        _quads.Add(new HudQuad(x, y, x + w, y + h, 0, 0, 1, 1,
            0, 0, 0, 1f, HudBlend.Opaque, false, null, HudQuadSource.Fill, -1));
    }

    private (int W, int H)? Size(string path)
    {
        (int W, int H)? s = string.IsNullOrEmpty(path) ? null : _textureSize(path);
        if (s == null)
        {
            MissingTextures.Add(path ?? "<null>");
            return null;
        }
        // A zero or negative size would make the texel window divide by it.
        if (s.Value.W <= 0 || s.Value.H <= 0)
            throw new InvalidOperationException(
                $"HUD: texture '{path}' of size {s.Value.W}×{s.Value.H} — UV window undefined");
        return s;
    }

    /// <summary>The font's page texture names, looked up by the bare export name
    /// and cached; null for no font.</summary>
    private string[] Font(string name)
    {
        // Neither case is cached or recorded in MissingFonts.
        if (string.IsNullOrEmpty(name) || name == "None")
            return null;
        // "Package.Group" or a bare export name; the lookup keys are the bare
        // export names.
        int dot = name.LastIndexOf('.');
        // Only the part after the last dot is the key, compared case-insensitively. Fonts with the
        // same bare name in different packages share one cache entry.
        string group = dot >= 0 ? name.Substring(dot + 1) : name;
        if (!_fonts.TryGetValue(group, out string[] pages))
        {
            pages = _fontPages(group);
            // A null result is cached too, so an unknown font is looked up and recorded once.
            _fonts[group] = pages;
            if (pages == null) MissingFonts.Add(group);
        }
        return pages;
    }
}

/// <summary>The source and destination blend factors of each HUD blend mode,
/// and the shader mode that goes with it.</summary>
public static class HudBlendStates
{
    /// <summary>
    /// Translucent gives src + dst × (1 − src). Modulated gives dst × src × 2, so a source of 0.5
    /// leaves the destination unchanged. Flash scales the scene by alpha and adds the colour.
    /// </summary>
    public static (HudBlendFactor Source, HudBlendFactor Destination) Factors(HudBlend b) => b switch
    {
        HudBlend.Opaque       => (HudBlendFactor.One,             HudBlendFactor.Zero),
        HudBlend.AlphaBlend   => (HudBlendFactor.SrcAlpha,        HudBlendFactor.OneMinusSrcAlpha),
        HudBlend.Translucent  => (HudBlendFactor.One,             HudBlendFactor.OneMinusSrcColor),
        HudBlend.Modulated    => (HudBlendFactor.DstColor,        HudBlendFactor.SrcColor),
        HudBlend.Flash        => (HudBlendFactor.One,             HudBlendFactor.SrcAlpha),
        _ => throw new ArgumentOutOfRangeException(nameof(b), b, "unknown HUD blend mode"),
    };

    /// <summary>The fragment shader's mode: 0 pass-through, 1 translucent,
    /// 2 modulated.</summary>
    public static int ShaderMode(HudBlend b) => b switch
    {
        HudBlend.Opaque or HudBlend.AlphaBlend or HudBlend.Flash => 0,
        HudBlend.Translucent                                     => 1,
        HudBlend.Modulated                                       => 2,
        _ => throw new ArgumentOutOfRangeException(nameof(b), b, "unknown HUD blend mode"),
    };
}

/// <summary>One screen quad. (x0,y0)-(x1,y1) is in screen pixels from the
/// top-left, already ×<see cref="HudBatcher.Scale"/>; (u*,v*) in [0,1] from the
/// texture's top-left. Colour is RGB and an alpha. Blend selects the blend
/// states, <see cref="HudBlendStates"/>.</summary>
public readonly struct HudQuad
{
    public readonly float X0, Y0, X1, Y1;
    public readonly float U0, V0, U1, V1;
    public readonly float R, G, B, A;
    public readonly HudBlend Blend;
    /// <summary>The alpha test, on only for a modulated paint command whose flag
    /// word carries the masked bit.</summary>
    public readonly bool AlphaClip;
    public readonly string Texture;   // null: plain colour (the blanking quads)
    // Provenance: which paint command made the quad.
    public readonly HudQuadSource Source;
    /// <summary>
    /// -1 for quads that come from no paint command: the fills, the flash and the coronas.
    /// </summary>
    public readonly int Command;
    /// <summary>
    /// False for every quad the batcher makes; CoronaQuad sets it.
    /// </summary>
    public readonly bool Smooth;

    public HudQuad(float x0, float y0, float x1, float y1,
                   float u0, float v0, float u1, float v1,
                   float r, float g, float b, float a, HudBlend blend,
                   bool alphaClip, string texture, HudQuadSource source, int command,
                   bool smooth = false)
    {
        X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
        U0 = u0; V0 = v0; U1 = u1; V1 = v1;
        R = r; G = g; B = b; A = a; Blend = blend; AlphaClip = alphaClip; Texture = texture;
        Source = source; Command = command; Smooth = smooth;
    }

    public override string ToString() =>
        $"{Source}#{Command} [{X0},{Y0}..{X1},{Y1}] uv[{U0},{V0}..{U1},{V1}] rgba({R},{G},{B},{A}) {Blend}{(AlphaClip ? "+clip" : "")} {Texture ?? "<white>"}";
}
