using System;
using System.Collections.Generic;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// The canvas: the Canvas object the scripts draw on, the HUD and console passes of the frame
/// (DriveHud), and the Canvas natives (DrawTile, DrawText, TextSize, StrLen, DrawActor) that turn
/// script calls into the frame's <see cref="HudCommand"/>s.
/// </summary>
public sealed partial class UEWorldFrameProducer
{
    private const int PF_Masked = 0x2, PF_Translucent = 0x4, PF_Modulated = 0x40;
    private const int STY_None = 0, STY_Normal = 1, STY_Masked = 2, STY_Translucent = 3, STY_Modulated = 4;

    private readonly Hp1FontCatalog _fonts;
    private UEObject _canvas;
    private List<HudCommand> _hud;      // the command list of the pass being drawn; null outside one
    private int _emitOffsetX;           // canvas units added to every command of the pass
    private DrawResult _draw;           // the frame tree of the frame being built, for DrawActor

    /// <summary>The Canvas object, made once from the Canvas class with its defaults (fonts).</summary>
    private UEObject CanvasObject(UEInterpreter interp)
    {
        if (_canvas != null) { if (interp != null) _canvas.Interp = interp; return _canvas; }
        var cls = UEClassRegistry.Shared?.Find("Canvas");
        if (cls == null) return null;
        _canvas = new UEObject { Class = cls, Interp = interp };
        _canvas.LoadDefaults();
        _canvas.Props["Name"] = new UEName("Canvas0");
        return _canvas;
    }

    /// <summary>
    /// Canvas->Update for a pass: the canvas covers <paramref name="width"/> ×
    /// <paramref name="height"/> canvas units, its origin, cursor and clip reset, and what it
    /// draws goes to <paramref name="into"/>, shifted right by <paramref name="offsetX"/>.
    /// </summary>
    private UEObject BeginCanvas(UEInterpreter interp, List<HudCommand> into, int width, int height, int offsetX)
    {
        var c = CanvasObject(interp);
        if (c == null) return null;
        c.Props["SizeX"] = width;
        c.Props["SizeY"] = height;
        c.Props["ClipX"] = (float)width;
        c.Props["ClipY"] = (float)height;
        c.Props["OrgX"] = 0f;
        c.Props["OrgY"] = 0f;
        c.Props["CurX"] = 0f;
        c.Props["CurY"] = 0f;
        c.Props["CurYL"] = 0f;
        c.Props["SpaceX"] = 0f;
        c.Props["SpaceY"] = 0f;
        c.Props["Z"] = 1f;
        c.Props["Style"] = (byte)STY_Normal;
        c.Props["bCenter"] = false;
        c.Props["bNoSmooth"] = false;
        _hud = into;
        _emitOffsetX = offsetX;
        return c;
    }

    private void EndCanvas()
    {
        _hud = null;
        _emitOffsetX = 0;
    }

    /// <summary>
    /// The canvas passes of the engine frame: the viewport actor's PostRender (its HUD), then the
    /// console's PostRender. The HUD covers the whole canvas in wide screen, else the 4:3 region;
    /// the console covers its region when one is set.
    /// </summary>
    private List<HudCommand> DriveHud(UEInterpreter interp, UEObject player)
    {
        var hud = new List<HudCommand>();
        if (interp == null) return hud;
        int hudW = _wideHud ? CanvasX : Region43;
        var canvas = BeginCanvas(interp, hud, hudW, CanvasY, (CanvasX - hudW) / 2);
        if (canvas == null) return hud;
        try
        {
            canvas.Props["Viewport"] = player?.GetProp(PK.Player);
            if (player != null && !player.Destroyed && EventOf(interp, player, "PostRender") is { } post)
                interp.Invoke(player, post, new object[] { canvas });
            if (Console != null && EventOf(interp, Console, "PostRender") is { } consolePost)
            {
                int region = _consoleRegion > 0 && _consoleRegion < CanvasX ? _consoleRegion : _wideConsole ? CanvasX : Region43;
                BeginCanvas(interp, hud, region, CanvasY, (CanvasX - region) / 2);
                interp.Invoke(Console, consolePost, new object[] { canvas });
            }
        }
        finally { EndCanvas(); }
        return hud;
    }

    // ---- canvas state ----

    private static float F(UEObject c, string key) => UEValue.AsFloat(c.GetProp(key));

    private static UEVector ColorOf(UEObject c)
    {
        // DrawColor is a Color struct of 0..255 channels.
        if (c.GetProp(PK.DrawColor) is not UEObject col) return new UEVector(255, 255, 255);
        return new UEVector(UEValue.ToInt(col.GetProp(PK.R)), UEValue.ToInt(col.GetProp(PK.G)), UEValue.ToInt(col.GetProp(PK.B)));
    }

    private static int StyleOf(UEObject c) => UEValue.ToInt(c.GetProp(PK.Style));

    private static int StyleFlags(int style) => style switch
    {
        STY_Masked => PF_Masked,
        STY_Translucent => PF_Translucent,
        STY_Modulated => PF_Modulated,
        _ => 0,
    };

    private void Emit(in HudCommand cmd)
    {
        if (_hud == null)
            throw new InvalidOperationException("Canvas draw outside a canvas pass (no UGameEngine::Draw in progress)");
        _hud.Add(cmd);
    }

    // ---- tiles ----

    /// <summary>
    /// Canvas.DrawTile / DrawTileClipped (Texture, XL, YL, U, V, UL, VL): a tile at the cursor,
    /// which then moves right by XL. The clipped form cuts the tile, and its texel window, at the
    /// canvas clip.
    /// </summary>
    public void DrawTile(UEFrame frame, object[] args, bool clipped)
    {
        var c = frame.Context ?? frame.Object;
        object tex = Arg(args, 0);
        float xl = UEValue.AsFloat(Arg(args, 1)), yl = UEValue.AsFloat(Arg(args, 2));
        float u = UEValue.AsFloat(Arg(args, 3)), v = UEValue.AsFloat(Arg(args, 4));
        float ul = UEValue.AsFloat(Arg(args, 5)), vl = UEValue.AsFloat(Arg(args, 6));
        int style = StyleOf(c);
        float orgX = F(c, "OrgX"), orgY = F(c, "OrgY");
        float x = orgX + F(c, "CurX"), y = orgY + F(c, "CurY");
        if (tex != null && style != STY_None)
        {
            float dx = x, dy = y, dxl = xl, dyl = yl, du = u, dv = v, dul = ul, dvl = vl;
            bool visible = true;
            if (clipped)
            {
                // The part past the clip edge is cut, and the texel window shrinks in proportion.
                float right = orgX + F(c, "ClipX"), bottom = orgY + F(c, "ClipY");
                if (dx >= right || dy >= bottom) visible = false;
                else
                {
                    if (dx + dxl > right) { float keep = (right - dx) / dxl; dul *= keep; dxl = right - dx; }
                    if (dy + dyl > bottom) { float keep = (bottom - dy) / dyl; dvl *= keep; dyl = bottom - dy; }
                }
            }
            if (visible) EmitTile(c, tex, dx, dy, dxl, dyl, du, dv, dul, dvl, style);
        }
        c.Props["CurX"] = F(c, "CurX") + xl;
        if (yl > F(c, "CurYL")) c.Props["CurYL"] = yl;
    }

    private void EmitTile(UEObject c, object tex, float x, float y, float xl, float yl,
        float u, float v, float ul, float vl, int style)
    {
        // The style picks the blend; a masked texture keeps its mask.
        int pf = StyleFlags(style) | ((TexturePolyFlags?.Invoke(tex) ?? 0) & PF_Masked);
        Emit(new HudCommand(HudKind.Tile, x + _emitOffsetX, y, xl, yl, u, v, ul, vl,
            WorldFrameProjector.AssetPath(tex), null, null, ColorOf(c), style,
            !UEValue.ToBool(c.GetProp(PK.bNoSmooth)), false, null, pf));
    }

    private static object Arg(object[] args, int i) => args != null && i < args.Length ? args[i] : null;

    // ---- fonts and text layout ----

    // A font's glyphs as the layout needs them: one glyph of a character, and the line height.
    private interface IGlyphSource
    {
        string Path { get; }
        int LineHeight { get; }
        bool Glyph(char ch, out HudGlyph glyph, out float advance);
    }

    private sealed class PagedFont(Hp1FontMetrics m, string path) : IGlyphSource
    {
        private int _height = -1;
        public string Path => path;
        public int LineHeight
        {
            get
            {
                if (_height >= 0) return _height;
                int h = 0;
                foreach (var page in m.Pages)
                    foreach (var ch in page.Characters)
                        if (ch.VSize > h) h = ch.VSize;
                return _height = h;
            }
        }
        public bool Glyph(char ch, out HudGlyph glyph, out float advance)
        {
            glyph = default; advance = 0f;
            if (!m.TryChar(m.Remap(ch), out int page, out var fc)) return false;
            glyph = new HudGlyph(page, 0, 0, fc.USize, fc.VSize, fc.StartU, fc.StartV, fc.USize, fc.VSize);
            advance = fc.USize;
            return true;
        }
    }

    private sealed class NativeFont(UENativeFont f) : IGlyphSource
    {
        public string Path => f.Name;
        public int LineHeight => f.LineHeight;
        public bool Glyph(char ch, out HudGlyph glyph, out float advance)
        {
            var g = f.Glyph(ch);
            // Offsets place the glyph's box from the pen at the line top.
            glyph = new HudGlyph(0, g.OffX, g.OffY, g.W, g.H, g.U, g.V, g.W, g.H);
            advance = g.Advance;
            return true;
        }
    }

    private readonly Dictionary<string, IGlyphSource> _glyphSources = new(StringComparer.OrdinalIgnoreCase);

    private IGlyphSource FontOf(UEObject canvas)
    {
        object font = canvas?.GetProp(PK.Font);
        if (font == null) return null;
        if (UENativeFonts.Of(font) is { } native) return new NativeFont(native);
        string path = WorldFrameProjector.AssetPath(font);
        if (string.IsNullOrEmpty(path) || path == "None") return null;
        if (!_glyphSources.TryGetValue(path, out var src))
            _glyphSources[path] = src = new PagedFont(_fonts.Get(path), path);
        return src;
    }

    // one laid-out line: its glyphs at x from the line start, and its width
    private readonly struct Line(string text, List<HudGlyph> glyphs, float width)
    {
        public readonly string Text = text;
        public readonly List<HudGlyph> Glyphs = glyphs;
        public readonly float Width = width;
    }

    private static Line LayOut(IGlyphSource font, string text, int from, int to, float spaceX)
    {
        var glyphs = new List<HudGlyph>(to - from);
        float x = 0f;
        for (int i = from; i < to; i++)
        {
            if (!font.Glyph(text[i], out var g, out float adv)) continue;
            glyphs.Add(new HudGlyph(g.Page, x + g.X, g.Y, g.XL, g.YL, g.U, g.V, g.UL, g.VL));
            x += adv + spaceX;
        }
        return new Line(text.Substring(from, to - from), glyphs, x);
    }

    /// <summary>
    /// Splits the text into lines: at line breaks, and (with a positive width) between words
    /// where the next word would pass the width. A word wider than the width stands alone.
    /// </summary>
    private static List<Line> Wrap(IGlyphSource font, string text, float width, float spaceX)
    {
        var lines = new List<Line>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (width <= 0f) { lines.Add(LayOut(font, raw, 0, raw.Length, spaceX)); continue; }
            int start = 0;
            while (true)
            {
                int end = start, fit = -1;
                // Extends the line one word at a time while it still fits.
                while (end <= raw.Length)
                {
                    int sp = raw.IndexOf(' ', end);
                    int wordEnd = sp < 0 ? raw.Length : sp;
                    if (LayOut(font, raw, start, wordEnd, spaceX).Width > width && fit >= 0) break;
                    fit = wordEnd;
                    if (sp < 0) break;
                    end = sp + 1;
                }
                lines.Add(LayOut(font, raw, start, fit, spaceX));
                if (fit >= raw.Length) break;
                start = fit + 1;
            }
        }
        return lines;
    }

    /// <summary>
    /// Lays the text out as the canvas draws it: wrapped at the clip (measured from the cursor)
    /// or in one line per break; returns the laid-out lines and their extent.
    /// </summary>
    private bool Measure(UEObject c, string text, bool wrap, out IGlyphSource font, out List<Line> lines, out float xl, out float yl)
    {
        lines = null; xl = yl = 0f;
        font = FontOf(c);
        if (font == null) return false;
        float width = wrap ? F(c, "ClipX") - F(c, "CurX") : 0f;
        float spaceX = F(c, "SpaceX"), spaceY = F(c, "SpaceY");
        lines = Wrap(font, text ?? "", wrap ? Math.Max(width, 0f) : 0f, spaceX);
        foreach (var l in lines) if (l.Width > xl) xl = l.Width;
        yl = lines.Count * (font.LineHeight + spaceY);
        return true;
    }

    private void EmitText(UEObject c, IGlyphSource font, List<Line> lines, bool clipped)
    {
        int style = StyleOf(c);
        if (style == STY_None) return;
        float orgX = F(c, "OrgX"), orgY = F(c, "OrgY"), curX = F(c, "CurX"), curY = F(c, "CurY");
        float clipX = F(c, "ClipX"), clipY = F(c, "ClipY");
        bool center = UEValue.ToBool(c.GetProp(PK.bCenter));
        float sizeX = UEValue.ToInt(c.GetProp(PK.SizeX)), sizeY = UEValue.ToInt(c.GetProp("SizeY"));
        float lineH = font.LineHeight + F(c, "SpaceY");
        // Text is drawn masked unless the style asks for another blend.
        int pf = style == STY_Normal ? PF_Masked : StyleFlags(style);
        for (int li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            // A centred line sits in the middle of the clip width.
            float x0 = orgX + (center ? (clipX - line.Width) * 0.5f : curX);
            float y0 = orgY + curY + li * lineH;
            var glyphs = new List<HudGlyph>(line.Glyphs.Count);
            // Every glyph is clipped to the frame (the canvas); a clipped text also to the clip
            // box right and below the origin.
            float right = sizeX, bottom = sizeY;
            if (clipped) { right = Math.Min(right, orgX + clipX); bottom = Math.Min(bottom, orgY + clipY); }
            foreach (var g in line.Glyphs)
                if (ClipGlyph(new HudGlyph(g.Page, x0 + g.X, y0 + g.Y, g.XL, g.YL, g.U, g.V, g.UL, g.VL), right, bottom, out var cut))
                    glyphs.Add(cut);
            Emit(new HudCommand(HudKind.Text, x0 + _emitOffsetX, y0, line.Width, lineH, 0, 0, 0, 0,
                null, line.Text, font.Path, ColorOf(c), style,
                !UEValue.ToBool(c.GetProp(PK.bNoSmooth)), clipped, glyphs.ToArray(), pf));
        }
    }

    /// <summary>
    /// Cuts a glyph to the box from the frame's corner to (<paramref name="right"/>,
    /// <paramref name="bottom"/>); its texel window shrinks with it. False when nothing is left.
    /// The glyph comes out shifted by the pass offset.
    /// </summary>
    private bool ClipGlyph(in HudGlyph g, float right, float bottom, out HudGlyph cut)
    {
        cut = default;
        float x = g.X, y = g.Y, xl = g.XL, yl = g.YL, u = g.U, v = g.V, ul = g.UL, vl = g.VL;
        if (xl <= 0f || yl <= 0f) return false;
        if (x < 0f) { float k = -x / xl; u += ul * k; ul -= ul * k; xl += x; x = 0f; }
        if (y < 0f) { float k = -y / yl; v += vl * k; vl -= vl * k; yl += y; y = 0f; }
        if (x + xl > right) { float keep = (right - x) / xl; ul *= keep; xl = right - x; }
        if (y + yl > bottom) { float keep = (bottom - y) / yl; vl *= keep; yl = bottom - y; }
        if (xl <= 0f || yl <= 0f) return false;
        cut = new HudGlyph(g.Page, x + _emitOffsetX, y, xl, yl, u, v, ul, vl);
        return true;
    }

    // cursor after a text: right by its width, or to the next line start with a CR
    private static void Advance(UEObject c, float xl, float yl, bool crlf)
    {
        float curYL = Math.Max(F(c, "CurYL"), yl);
        if (crlf)
        {
            c.Props["CurX"] = 0f;
            c.Props["CurY"] = F(c, "CurY") + curYL;
            c.Props["CurYL"] = 0f;
            return;
        }
        c.Props["CurX"] = F(c, "CurX") + xl;
        c.Props["CurYL"] = curYL;
    }

    /// <summary>Canvas.DrawText: the text at the cursor, wrapped at the clip; the cursor then
    /// moves past it (to the next line with <paramref name="crlf"/>).</summary>
    public void DrawText(UEObject canvas, string text, bool crlf)
    {
        if (!Measure(canvas, text, true, out var font, out var lines, out float xl, out float yl))
            throw new InvalidOperationException($"Canvas.DrawText without a font: '{text}'");
        EmitText(canvas, font, lines, false);
        Advance(canvas, xl, yl, crlf);
    }

    /// <summary>Canvas.DrawTextClipped: the text in one line per break, cut at the clip.</summary>
    public void DrawTextClipped(UEObject canvas, string text, bool crlf)
    {
        if (!Measure(canvas, text, false, out var font, out var lines, out float xl, out float yl))
            throw new InvalidOperationException($"Canvas.DrawTextClipped without a font: '{text}'");
        EmitText(canvas, font, lines, true);
        Advance(canvas, xl, yl, crlf);
    }

    /// <summary>Canvas.TextSize: the extent DrawText would give the text (wrapped at the clip when
    /// the canvas has one); false without a font.</summary>
    public bool TextSize(UEObject canvas, string text, out float width, out float height)
    {
        bool wrap = F(canvas, "ClipX") > 0f;
        return Measure(canvas, text, wrap, out _, out _, out width, out height);
    }

    /// <summary>Canvas.StrLen: the unwrapped extent of the text in the canvas font.</summary>
    public (float, float) StrLen(UEObject canvas, string text)
    {
        if (!Measure(canvas, text, false, out _, out _, out float w, out float h))
            throw new InvalidOperationException($"Canvas.StrLen without a font: '{text}'");
        return (w, h);
    }

    /// <summary>
    /// Canvas.DrawActor: draws the actor in the master frame of the frame being built (a first
    /// person weapon, a HUD model); it joins the master's draw order after the world's sprites,
    /// unlit when <paramref name="lighting"/> is off.
    /// </summary>
    public void CanvasDrawActor(UEObject canvas, UEObject actor, bool lighting, bool wireframe)
    {
        if (actor == null || actor.Destroyed) return;
        if (wireframe)
            throw new NotSupportedException($"Canvas.DrawActor wireframe of {actor.GetProp(PK.Name)}: the wireframe pass is not ported");
        if (_draw == null || LastMasterFrame == null) return;
        var master = LastMasterFrame;
        var ids = new List<int>(_draw.DrawOrder[0] ?? Array.Empty<int>());
        ids.Add(actor.ObjectId);
        NoteView(_draw, actor.ObjectId, -1);
        if (!_draw.SpriteActors.Contains(actor.ObjectId)) _draw.SpriteActors.Add(actor.ObjectId);
        if (!lighting) _draw.UnlitActors.Add(actor.ObjectId);
        if (UEValue.ToInt(actor.GetProp(PK.DrawType)) == DT_Mesh && DrawMesh != null)
        {
            var drawn = new List<UEObject>();
            var poses = new List<MeshPose>();
            DrawMesh(actor, false, master.Coords, drawn, poses, _ => -1);
            foreach (var pose in poses) _draw.MeshDraws.Add((pose, -1));
            for (int i = 1; i < drawn.Count; i++)
            {
                WeaponPawns[drawn[i].ObjectId] = actor.ObjectId;
                ids.Add(drawn[i].ObjectId);
                NoteView(_draw, drawn[i].ObjectId, -1);
                if (!_draw.SpriteActors.Contains(drawn[i].ObjectId)) _draw.SpriteActors.Add(drawn[i].ObjectId);
                if (!lighting) _draw.UnlitActors.Add(drawn[i].ObjectId);
            }
        }
        _draw.DrawOrder[0] = ids.ToArray();
    }
}
