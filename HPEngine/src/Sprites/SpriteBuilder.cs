using System.Numerics;
using ZALMERA.UEScript;

namespace HPEngine.Sprites;

/// <summary>
/// Builds one camera-facing quad per view for every live sprite actor (DrawType Sprite or SpriteAnimOnce) that the
/// frame lists as drawn. Whatever cannot be built is counted in <see cref="Report"/>.
/// </summary>
public sealed class SpriteBuilder
{
    /// <summary>
    /// DrawType values the builder accepts; an actor with any other DrawType is skipped.
    /// </summary>
    public const int DT_Sprite = 1;
    public const int DT_SpriteAnimOnce = 7;
    /// <summary>
    /// Style values that StyleFlags maps to a poly flag; they are also the only styles an ice
    /// texture may use.
    /// </summary>
    public const int STY_Translucent = 3;
    public const int STY_Modulated = 4;

    readonly TextureSizeFn _size;
    readonly Func<string, int> _texFlags;
    readonly Func<string, bool> _isIce;
    readonly Func<string, int> _chainLength;
    readonly Func<string, int, string> _chainAt;
    readonly Func<string, float> _defaultLifeSpan;
    /// <summary>
    /// Ids of frame.SpriteActors, refilled on every Build, so the per-actor membership test does
    /// not scan the list.
    /// </summary>
    readonly HashSet<int> _drawn = new();

    public readonly List<SpriteDraw> Draws = new();
    public readonly SpriteReport Report = new();
    /// <summary>The texture frame drawn for a looping sprite's texture (default: the texture itself).</summary>
    public Func<string, string> FrameOf = p => p;

    /// <summary>
    /// Every dependency is required, and a null one throws ArgumentNullException with its name.
    /// FrameOf is not checked because it has a default.
    /// </summary>
    public SpriteBuilder(TextureSizeFn size, Func<string, int> texFlags, Func<string, bool> isIce, Func<string, int> chainLength, Func<string, int, string> chainAt, Func<string, float> defaultLifeSpan)
    {
        SpriteMath.Require(size, "size");
        SpriteMath.Require(texFlags, "texFlags");
        SpriteMath.Require(isIce, "isIce");
        SpriteMath.Require(chainLength, "chainLength");
        SpriteMath.Require(chainAt, "chainAt");
        SpriteMath.Require(defaultLifeSpan, "defaultLifeSpan");
        _size = size;
        _texFlags = texFlags;
        _isIce = isIce;
        _chainLength = chainLength;
        _chainAt = chainAt;
        _defaultLifeSpan = defaultLifeSpan;
    }

    /// <summary>The frame of an n-frame play-once animation after the spent part of its life span, clamped to the chain.</summary>
    public static int AnimOnceFrame(int n, float lifeSpan, float defaultLifeSpan)
    {
        // Example: n = 4, lifeSpan 0.5, default 1 gives spent 0.5 and 4·0.5 − 0.5 = 1.5, which
        // rounds to even as frame 2.
        float spent = 1f - lifeSpan / defaultLifeSpan;
        // Clamps spent to [0, 1]. A life span above the default gives 0, and one at or below zero
        // gives 1. A NaN spent fails both tests and gives 0.
        float t = 0f <= spent ? (spent < 1f ? spent : 1f) : 0f;
        int frame = (int)MathF.Round(n * t - 0.5f, MidpointRounding.ToEven);
        // At t = 1, n − 0.5 can round up to n (n = 4 gives 3.5, then 4), so the result is clamped
        // back to n − 1.
        return frame < 0 ? 0 : frame > n - 1 ? n - 1 : frame;
    }

    /// <summary>
    /// The texture's own poly flags plus the single flag of the actor's style.
    /// </summary>
    public static int FlagsOf(int style, int texFlags) => texFlags | SpriteMath.StyleFlags(style);

    public void Build(WorldFrame frame)
    {
        // Cleared before the null check, so a null frame leaves no draws and only the "no_frame"
        // count.
        Draws.Clear();
        Report.Clear();
        if (frame is null) { Report.Add("no_frame"); return; }
        _drawn.Clear();
        foreach (var id in frame.SpriteActors) _drawn.Add(id);

        for (int i = 0; i < frame.Actors.Count; i++)
        {
            var a = frame.Actors[i];
            if (a.Destroyed || (a.DrawType != DT_Sprite && a.DrawType != DT_SpriteAnimOnce) || !_drawn.Contains(a.ObjectId)) continue;
            var tex = a.TexturePath;
            if (SpriteMath.NoTexture(tex)) continue;

            // Play-once actors take their chain frame from the spent life span; looping ones go
            // through FrameOf. Ice, size and flags are then looked up on the resolved frame, not
            // the base texture.
            tex = a.DrawType == DT_SpriteAnimOnce
                ? _chainAt(tex, AnimOnceFrame(_chainLength(tex), a.LifeSpan, _defaultLifeSpan(a.Class)))
                : FrameOf(tex);
            bool ice = _isIce(tex);
            if (!_size(tex, out var texW, out var texH)) { Report.Add("texture_unresolved:" + tex); continue; }
            int style = a.Style;
            // Ice textures are built only for Modulated or Translucent style; any other style is
            // counted and skipped.
            if (ice && style != STY_Modulated && style != STY_Translucent) { Report.Add("ice_style_not_ported:" + style); continue; }
            // Checked per actor, so a frame without a camera counts "no_camera" once for each
            // sprite that gets this far.
            if (!frame.Camera.Valid) { Report.Add("no_camera"); continue; }

            int flags = FlagsOf(style, _texFlags(tex));
            RenderUnhandled.SpriteTexture("sprite", _texFlags(tex), a.Name + " " + tex);
            float scaleGlow = float.IsNaN(a.ScaleGlow) ? 1f : a.ScaleGlow;
            // Modulated sprites draw with white vertices and ignore ScaleGlow. Others use
            // ScaleGlow clamped to [0, 1], where NaN counts as 1.
            float shade = SpriteMath.WhiteVertex(flags) ? 1f : Math.Clamp(scaleGlow, 0f, 1f);

            // One draw per view the actor belongs to. An actor with no view membership throws out
            // of Build.
            foreach (int view in SpriteMath.ViewsOf(frame, a.ObjectId))
            {
                SpriteMath.ViewCamera(frame, view, out var eye, out var fwd, out var right, out var up);
                float scale = a.DrawScale;
                float halfW = texW * scale * 0.5f;
                float halfH = texH * scale * 0.5f;
                var loc = a.Location;
                // Example: dist 100 and SpriteProjForward 20 give pulled 80 and k 0.8. Size over
                // depth is (half·0.8)/80 = half/100, unchanged.
                float dist = UEVector.Dot(loc - eye, fwd);
                float pulled = dist - a.SpriteProjForward;
                // A negative SpriteProjForward gives k > 1 and pushes the sprite away.
                if (dist > 0f && pulled > 0f)
                {
                    // pulled toward the eye, shrunk so the on-screen size stays the same
                    float k = pulled / dist;
                    loc = eye + (loc - eye) * k;
                    halfW *= k;
                    halfH *= k;
                }
                else if (a.SpriteProjForward != 0f) Report.Add("projforward_z_not_positive");

                var d = new SpriteDraw { Kind = SpriteKind.Sprite, ActorId = a.ObjectId, Texture = tex, LatePass = a.LatePass, NoSmooth = a.NoSmooth, Blend = SpriteMath.BlendOfFlags(flags), FrameView = view };
                // Corners go top-left, top-right, bottom-right, bottom-left with v = 0 on the up
                // side. The indices below form the two triangles 0-1-2 and 0-2-3.
                Put(d, loc - right * halfW + up * halfH, 0f, 0f, shade);
                Put(d, loc + right * halfW + up * halfH, 1f, 0f, shade);
                Put(d, loc + right * halfW - up * halfH, 1f, 1f, shade);
                Put(d, loc - right * halfW - up * halfH, 0f, 1f, shade);
                d.Indices.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
                Draws.Add(d);
            }
        }
    }

    /// <summary>
    /// The glow goes into R, G and B; alpha is always 1.
    /// </summary>
    static void Put(SpriteDraw d, UEVector p, float u, float v, float glow)
        => d.Vertices.Add(new SpriteVertex(p.x, p.y, p.z, u, v, glow, glow, glow, 1f));
}

public struct SpriteVertex
{
    public float X, Y, Z;
    public float U, V;
    public float R, G, B, A;

    public SpriteVertex(float x, float y, float z, float u, float v, float r, float g, float b, float a)
    {
        X = x; Y = y; Z = z;
        U = u; V = v;
        R = r; G = g; B = b; A = a;
    }
}

/// <summary>One draw: a quad's 4 vertices and its 6 indices, with its blend and the view it was built for.</summary>
public sealed class SpriteDraw
{
    public SpriteKind Kind;
    public int ActorId;
    /// <summary>The texture (the resolved animation frame) the draw's vertices were built for.</summary>
    public string Texture;
    public SpriteBlend Blend;
    public bool ScreenSpace;
    public bool LatePass;
    /// <summary>The view this draw was built for (a negative view is the master camera).</summary>
    public int FrameView = int.MinValue;
    public const int AnyView = int.MinValue;
    public bool NoSmooth;
    /// <summary>The source surface's index (-1 = none).</summary>
    public int Surf = -1;
    public int SurfPolyFlags;
    public int SurfTexturePolyFlags;
    public readonly List<SpriteVertex> Vertices = new();
    public readonly List<int> Indices = new();
}

/// <summary>Counted reasons the builder could not build a sprite.</summary>
public sealed class SpriteReport
{
    /// <summary>
    /// A reason not yet counted starts from 0.
    /// </summary>
    public void Add(string reason)
    { Counts.TryGetValue(reason, out var n); Counts[reason] = n + 1; }

    /// <summary>How often a reason was counted (0 when never) — for tests to assert a stop fires, and how often.</summary>
    public int Get(string reason) => Counts.TryGetValue(reason, out var n) ? n : 0;

    public void Clear() => Counts.Clear();

    public override string ToString()
    {
        var parts = new List<string>();
        foreach (var kv in Counts) parts.Add(kv.Key + "=" + kv.Value);
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Sorted with an ordinal comparer, so ToString lists reasons in a fixed order whatever order
    /// they were added.
    /// </summary>
    public readonly SortedDictionary<string, int> Counts = new(StringComparer.Ordinal);
}
