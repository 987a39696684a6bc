using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine.Sprites;

/// <summary>
/// Emitter particles — the .NET port of the shipped renderer's
/// <c>Emitter.FindPrimitives</c> / <c>DrawPrimitive</c> geometry.
///
/// PER-ACTOR BATCHING: the actor lists its particles under its OBJECT id, so one actor draws
/// its OWN emitter records whatever the count.
///
/// <code>
/// render = opacity * alpha
/// below full render: c = color * render (+ (1 - render) * 0.5 for STY_Modulated)   // per channel
/// </code>
/// So at opacity 1 and alpha 1 the render is plain <c>color</c>.
///
/// Drawable particles are billboards of <c>Width × Length</c> Unreal units around the particle,
/// spun by its SpinPos when it spins. Liquid particles (<c>RenderPrimitive == 2</c>) also get a
/// liquid quad stretched toward their projected velocity tail.
///
/// One <see cref="SpriteDraw"/> per emitter and view.
/// </summary>
public sealed class ParticleBuilder
{
    /// <summary>Style value of STY_Modulated.</summary>
    public const int STY_Modulated = 4;

    /// <summary>Emitter.RenderPrimitive value of a liquid emitter.</summary>
    public const int PPRIM_Liquid = 2;

    private const float LiquidThree = 3f;

    private const float LiquidHalf = 0.5f;

    /// <summary>Side offset factor of a cooled liquid particle's diamond.</summary>
    private const float LiquidSide = 1.5f;

    /// <summary>
    /// (2π/3)^(2/3) / π ≈ 0.521. It scales width³ into the size term of a moving liquid particle.
    /// </summary>
    private static readonly float LiquidVolumeK = MathF.Pow(MathF.PI * 4f / 3f / 2f, 2f / 3f) / MathF.PI;
    /// <summary>
    /// π^(1/3) ≈ 1.465, used as a divisor in the liquid half-width.
    /// </summary>
    private static readonly float LiquidPi = MathF.Pow(MathF.PI, 1f / 3f);

    private readonly TextureSizeFn _size;
    private readonly Func<string, int> _texFlags;
    public readonly List<SpriteDraw> Draws = new();
    public readonly SpriteReport Report = new();
    public int LiquidQuads;

    /// <summary>
    /// Maps a particle's texture path to the path it draws at; identity by default.
    /// </summary>
    public Func<string, string> FrameOf = p => p;

    /// <summary>
    /// <paramref name="texFlags"/> maps the already-remapped texture name to its Texture flag word.
    /// </summary>
    public ParticleBuilder(TextureSizeFn size, Func<string, int> texFlags)
    {
        SpriteMath.Require(size, nameof(size));
        SpriteMath.Require(texFlags, nameof(texFlags));
        _size = size;
        _texFlags = texFlags;
    }

    /// <summary>
    /// The per-vertex diffuse color for an emitter-drawn particle:
    /// <c>render = opacity*alpha; below 1 the color is scaled by render, and STY_Modulated adds
    /// (1 - render)*0.5; each channel saturated</c>.
    /// </summary>
    public static (float r, float g, float b) VertexColor(UEVector color, float alpha, float opacity, int style)
    {
        // Example: color (1, 0.5, 0) at alpha 0.5 and opacity 1 gives (0.5, 0.25, 0), or (0.75,
        // 0.5, 0.25) for STY_Modulated. At a ≥ 1 the color is only clamped.
        float a = opacity * alpha;
        float r = color.x, g = color.y, b = color.z;
        if (a < 1f)
        {
            r *= a; g *= a; b *= a;
            if (style == STY_Modulated)      // modulated particles fade toward the neutral grey
            {
                float mod = (1f - a) * 0.5f;
                r += mod; g += mod; b += mod;
            }
        }
        return (Math.Clamp(r, 0f, 1f), Math.Clamp(g, 0f, 1f), Math.Clamp(b, 0f, 1f));
    }

    /// <summary>
    /// The primitives the shipped renderer draws
    /// — FindPrimitives/DrawPrimitive handle exactly 0, 1, 2 and 3.
    /// </summary>
    public static bool PrimitivePorted(int prim) => prim == 0 || prim == 1 || prim == 2 || prim == 3;

    /// <summary>
    /// The rotation angle (65536 units per turn) of a spin position in radians, rounded to even;
    /// a value outside the int range gives <see cref="int.MinValue"/>.
    /// </summary>
    public static int SpinAngle(float spinPos)
    {
        // Radians to 65536 units per turn: π/2 gives 16384.
        float angle = spinPos * 65536f * (float)(1.0 / (2.0 * double.Pi));
        // NaN fails the range test too. Only values in [−2^31, 2^31) reach the int cast.
        if (!(angle >= -2147483648f && angle < 2147483648f)
            || double.IsNaN(angle)) return int.MinValue;   // out of the int range
        // Ties go to the even integer: 0.5 rounds to 0 and 1.5 rounds to 2.
        return (int)MathF.Round(angle, MidpointRounding.ToEven); // round SpinPos*65536/2π
    }

    /// <summary>
    /// Candidate sprite particles, one batch per emitter actor and view. The actor lane is its
    /// object id.
    /// </summary>
    public void Build(WorldFrame frame)
    {
        Draws.Clear();
        Report.Clear();
        LiquidQuads = 0;
        if (frame is null) { Report.Add("no_frame"); return; }
        var particles = frame.Particles;
        if (particles is null || particles.Count == 0) return;

        // Distinct actors in wire order.
        var order = new List<int>();
        var seen = new HashSet<int>();
        for (int i = 0; i < particles.Count; i++)
            if (seen.Add(particles[i].EmitterId)) order.Add(particles[i].EmitterId);

        // Emitters by object id.
        var byId = new Dictionary<int, int>();
        for (int i = 0; i < frame.Actors.Count; i++) byId[frame.Actors[i].ObjectId] = i;

        foreach (int actorId in order)
        {
            if (!byId.TryGetValue(actorId, out int ei)) { Report.Add("emitter_no_snapshot"); continue; }
            ActorSnapshot e = frame.Actors[ei];
            if (e.Destroyed) continue;   // a destroyed emitter draws nothing
            int prim = e.Emitter.RenderPrimitive;
            if (!PrimitivePorted(prim)) { Report.Add("primitive_not_ported:" + prim); RenderUnhandled.Note("particle", "RenderPrimitive=" + prim, e.Name); continue; }
            // The emitter's own style.
            int style = e.Style;
            // Checked per actor, so a frame without a camera reports no_camera once for each
            // emitter.
            if (!frame.Camera.Valid) { Report.Add("no_camera"); continue; }

            // One texture per emitter: the last particle record of this actor names it.
            string tex = null;
            // Scans from the end, so when an emitter's records disagree the last texture wins.
            for (int i = particles.Count - 1; i >= 0; i--)
                if (particles[i].EmitterId == actorId) { tex = particles[i].TexturePath; break; }
            if (SpriteMath.NoTexture(tex)) { Report.Add("shipped_skip:texture_none"); continue; }
            tex = FrameOf(tex);
                if (!_size(tex, out int w, out int h)) { Report.Add("texture_unresolved:" + tex); continue; }
                // Style flags and texture flags are combined. Under white-vertex flags every
                // vertex color is 1.
                int flags = SpriteMath.StyleFlags(style) | _texFlags(tex);
                RenderUnhandled.SpriteTexture("particle", _texFlags(tex), e.Name + " " + tex);
                bool white = SpriteMath.WhiteVertex(flags);
                // UVs stop at (size − 1) / size, e.g. 63/64 = 0.984375 for a 64-texel side.
                float u1 = (w - 1f) / w, v1 = (h - 1f) / h;
                foreach (int view in SpriteMath.ViewsOf(frame, actorId))
                {
                    SpriteMath.ViewCamera(frame, view, out UEVector camLoc,
                        out UEVector fwd, out UEVector right, out UEVector down);
                    var d = new SpriteDraw { Kind = SpriteKind.Particle, ActorId = actorId, Texture = tex,
                        LatePass = e.LatePass, Blend = SpriteMath.BlendOfFlags(flags), FrameView = view };
                    for (int pi = 0; pi < particles.Count; pi++)
                    {
                        ParticleInstance p = particles[pi];
                        if (p.EmitterId != actorId) continue;
                        if (p.View != view) continue;   // another view's particles
                        float r, g, b;
                        if (white)
                        {
                            // White-vertex flags: the vertices carry no color.
                            r = g = b = 1f;
                        }
                        else (r, g, b) = VertexColor(p.Color, p.Alpha, e.Opacity, style);
                        // A liquid particle gets its liquid quad first and then the billboard in
                        // the same batch. Liquid's down receives the negated view down, while
                        // Billboard's up receives the view down itself.
                        if (prim == PPRIM_Liquid) Liquid(d, in p, camLoc, fwd, right, -down, u1, v1, r, g, b);
                        Billboard(d, in p, right, down, u1, v1, r, g, b);
                    }
                    // Views where no particle of this emitter applied add no draw.
                    if (d.Indices.Count > 0) Draws.Add(d);
                }
        }
    }

    /// <summary>
    /// A billboard of <c>Width × Length</c> around the particle, rotated by
    /// <see cref="SpinAngle"/> of its SpinPos when it spins:
    /// <code>
    /// right' = x*cos(A) + y*sin(A);   up' = -x*sin(A) + y*cos(A)
    /// </code>
    /// </summary>
    private static void Billboard(SpriteDraw d, in ParticleInstance pi,
        UEVector right, UEVector up, float u1, float v1, float r, float g, float b)
    {
        // Example: Width 32 and Length 16 put the corners at ±16 along right and ±8 along up.
        float hw = pi.Width * 0.5f, hh = pi.Length * 0.5f;
        float cs = 1f, sn = 0f;
        // A non-spinning particle keeps cs = 1 and sn = 0, the unrotated square, whatever its
        // SpinPos.
        if (pi.SpinRate != 0f)
        {
            int angle = SpinAngle(pi.SpinPos);
            cs = BrushCoords.CosAngle(angle);
            sn = BrushCoords.SinAngle(angle);
        }
        int b0 = d.Vertices.Count;
        // Corner UVs run (0,v1), (u1,v1), (u1,0), (0,0). The indices below split the quad at b0 to
        // b0 + 2.
        Corner(d, pi.Pos, right, up, -hw, +hh, cs, sn, 0f, v1, r, g, b);
        Corner(d, pi.Pos, right, up, +hw, +hh, cs, sn, u1, v1, r, g, b);
        Corner(d, pi.Pos, right, up, +hw, -hh, cs, sn, u1, 0f, r, g, b);
        Corner(d, pi.Pos, right, up, -hw, -hh, cs, sn, 0f, 0f, r, g, b);
        d.Indices.AddRange(new[] { b0, b0 + 1, b0 + 2, b0, b0 + 2, b0 + 3 });
    }

    private static void Corner(SpriteDraw d, UEVector c, UEVector right, UEVector up,
        float x, float y, float cs, float sn, float u, float v, float r, float g, float b)
    {
        // Example: cs = 0, sn = 1 turns (1, 0) into (0, −1).
        float rx = x * cs + y * sn;          // right coordinate after rotation
        float ry = -x * sn + y * cs;         // up coordinate after rotation
        UEVector p = c + right * rx + up * ry;
        d.Vertices.Add(new SpriteVertex(p.x, p.y, p.z, u, v, r, g, b, 1f));
    }

    /// <summary>
    /// A liquid particle: a cooled one (DripTimer &gt; 0) draws a width×length diamond; a moving
    /// one a quad spread around the particle and stretched toward its velocity tail as seen
    /// from the camera.
    /// </summary>
    private void Liquid(SpriteDraw d, in ParticleInstance pi,
        UEVector camLoc, UEVector fwd, UEVector right, UEVector down,
        float u1, float v1, float r, float g, float b)
    {
        UEVector p = pi.Pos;
        int b0 = d.Vertices.Count;

        // The diamond starts at the particle and extends along down. Width 8 and Length 8 give
        // (0,0), (4,6), (0,8), (−4,6).
        if (pi.DripTimer > 0f)   // LiquidDripTimer > 0: full width*length diamond
        {
            float hw = pi.Width * 0.5f, hh = pi.Length * 0.5f;
            // Returns before any vertex is added, so a rejected particle leaves no partial quad
            // and is not counted.
            if (!Finite(hw) || !Finite(hh)) return;
            PutL(d, p, right, down, 0f, 0f, 0f, v1, r, g, b);
            PutL(d, p, right, down, hw, hh * LiquidSide, u1, v1, r, g, b);
            PutL(d, p, right, down, 0f, hh + hh, u1, 0f, r, g, b);
            PutL(d, p, right, down, -hw, hh * LiquidSide, 0f, 0f, r, g, b);
        }
        else
        {
            float width = pi.Width;
            float size = width * width * width * LiquidVolumeK;   // cube(width)*LiquidVolumeK
            UEVector vel = pi.Vel;
            // k is the fourth root of speed: speed 16 gives k = 2, so the tail lies 2 × Length
            // behind the particle.
            float k = MathF.Sqrt(MathF.Sqrt(MathF.Sqrt(vel.x * vel.x + vel.y * vel.y + vel.z * vel.z)));
            UEVector tide = vel.normalized * (k * pi.Length);   // offset from the particle to its tail
            float tideLen = MathF.Sqrt(tide.x * tide.x + tide.y * tide.y + tide.z * tide.z);
            // Half-width = sqrt(3 × size / ((tail length + width) × π^(1/3))). A longer tail makes
            // the quad narrower.
            float normal = MathF.Sqrt(size * 3f / ((tideLen + width) * LiquidPi));

            // Particle and tail in camera coordinates (right, down, forward).
            UEVector rel = p - camLoc;
            UEVector relT = p - tide - camLoc;
            float qx = UEVector.Dot(rel, right), qy = UEVector.Dot(rel, down), qz = UEVector.Dot(rel, fwd);
            float tx = UEVector.Dot(relT, right), ty = UEVector.Dot(relT, down), tz = UEVector.Dot(relT, fwd);
            // A particle at or behind the camera has no projection.
            if (qz <= 0f) return;
            float px = tx - qx, py = ty - qy, pz = tz - qz;
            float proj = MathF.Sqrt(px * px + py * py);
            // When the projected tail is longer than the half-width, the excess is scaled by its
            // on-screen share of the full tail offset. Otherwise the far corner sits at the
            // half-width.
            float loc = normal < proj
                ? (proj - normal) * MathF.Sqrt(proj * proj / (px * px + py * py + pz * pz)) + normal
                : normal;
            // Unit direction of the on-screen projected tail.
            float xs = tx / tz - qx / qz;
            float ys = ty / tz - qy / qz;
            float ln = xs * xs + ys * ys;
            // A tail that projects onto the particle gives a zero direction instead of a division
            // by zero.
            float inv = ln > 0f ? 1f / MathF.Sqrt(ln) : 0f;
            xs *= inv; ys *= inv;

            // Every check comes before the first PutL, so a skipped particle adds neither vertices
            // nor indices.
            if (!Finite(normal) || !Finite(loc) || !Finite(xs) || !Finite(ys)) return;
            PutL(d, p, right, down, -ys * normal, xs * normal, 0f, 0f, r, g, b);
            PutL(d, p, right, down, -xs * normal, -ys * normal, 0f, v1, r, g, b);
            PutL(d, p, right, down, ys * normal, -xs * normal, u1, v1, r, g, b);
            PutL(d, p, right, down, xs * loc, ys * loc, u1, 0f, r, g, b);
        }
        // b0 was taken before this particle's four vertices, so the indices address exactly those.
        d.Indices.AddRange(new[] { b0, b0 + 1, b0 + 2, b0, b0 + 2, b0 + 3 });
        LiquidQuads++;
    }

    private static void PutL(SpriteDraw d, UEVector p, UEVector right, UEVector down,
        float ox, float oy, float u, float v, float r, float g, float b)
    {
        UEVector v3 = p + right * ox + down * oy;
        d.Vertices.Add(new SpriteVertex(v3.x, v3.y, v3.z, u, v, r, g, b, 1f));
    }

    private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
}
