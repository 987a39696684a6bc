using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ZALMERA.UEScript;
using HPEngine.Sprites;
using static System.MathF;

namespace HPEngine;

/// <summary>--draw-log: one paragraph per draw plus a geometry line, tab-separated so a differ
/// can compare the two engines' logs token by token. The boxes are clip-space x/y and record
/// depth over the same view, replayed here from the CPU copy of each draw's geometry.
/// Inactive until `--draw-log` names a path; no change to what is drawn.</summary>
static class DrawLog
{
    /// <summary>
    /// Begin does nothing while this is null, so logging stays off unless a path is assigned before
    /// Begin.
    /// </summary>
    public static string? Path;
    static StreamWriter? _w;
    public static bool On => _w != null;
    public const int StillTicks = 60;

    public static void Pipe(int i, bool blend, string src, string dst, bool depthWrite, bool colorWrite)
        => _pipes[i] = (blend, src, dst, depthWrite, colorWrite);

    public static void Begin(string map)
    {
        if (Path == null) return;
        // The file is overwritten, not appended, and written without a byte-order mark, so the
        // first line starts with '#'.
        _w = new StreamWriter(Path, false, new UTF8Encoding(false));
        _w.WriteLine("# hpengine drawlog map=" + map);
        // Each map starts its log back in the main pass.
        Pass = "main";
    }

    public static void End()
    {
        // Safe to call repeatedly; afterwards On is false and every writer below returns early.
        _w?.Dispose();
        _w = null;
    }

    // A record is one tab-separated line started by a bare token, and a key carrying a value
    // writes key=value.
    public static void Line(string s) => _w?.WriteLine(s);

    // Invariant culture, so the records read the same on every locale.
    static string F(float v) => v.ToString("0.#####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both tables stay null until marked, and while either is null no actor counts as a still.
    /// </summary>
    static Dictionary<string, (UEVector Location, UERotator Rotation)>? _first;
    static Dictionary<string, (string Anim, float Frame)>? _anim;

    // The first tick's actor set, for the still classifier: an actor still at the pose it
    // first appeared with is a still.
    public static void MarkFirst(WorldFrame? f)
    {
        // Each call replaces the whole table; on duplicate names the last actor listed wins.
        _first = [];
        if (f != null) foreach (var a in f.Actors) _first[a.Name] = (a.Location, a.Rotation);
    }

    // The animation state each actor is compared against by the still classifier.
    public static void MarkState(WorldFrame? f)
    {
        _anim = [];
        if (f != null) foreach (var a in f.Actors) _anim[a.Name] = (a.AnimSequence, a.AnimFrame);
    }

    /// <summary>One line per actor: STATE name= still= base= owner= loc=, optionally tex= and
    /// decalpieces=. The still flags are computed here because they need the whole snapshot — an
    /// actor is a still if its pose and animation are what was marked and the actors it stands on
    /// and is owned by are stills too, followed up the chain.</summary>
    public static void States(WorldFrame? f)
    {
        if (_w == null || f == null) return;
        var byName = new Dictionary<string, ActorSnapshot>();
        // On duplicate names the last actor wins, so base and owner links resolve to it.
        foreach (var a in f.Actors) byName[a.Name] = a;
        var memo = new Dictionary<string, bool>();
        // The depth cap ends Base/Owner chains that loop back on themselves; past 16 links the
        // actor counts as not still, and that result is not memoized.
        bool Still(string n, int depth)
        {
            if (memo.TryGetValue(n, out var s)) return s;
            // A base or owner named but absent from this snapshot makes the chain not still.
            if (depth > 16 || !byName.TryGetValue(n, out var a)) return false;
            // Exact tuple equality, so any change in location, rotation, sequence or frame makes
            // the actor not still.
            var pinned = _first != null && _first.TryGetValue(n, out var f0)
                      && f0.Equals((a.Location, a.Rotation))
                      && _anim != null && _anim.TryGetValue(n, out var an0)
                      && an0.Equals((a.AnimSequence, a.AnimFrame));
            // "-" means no base or owner, which ends the chain.
            return memo[n] = pinned
                && (a.Base == "-" || Still(a.Base, depth + 1))
                && (a.Owner == "-" || Still(a.Owner, depth + 1));
        }
        // Decal pieces are counted per decal id; it is a count, not the set of pieces.
        var pieces = new Dictionary<int, int>();
        // Several entries with one id are summed, and a null piece array adds 0.
        foreach (var d in f.Decals) pieces[d.DecalId] = pieces.GetValueOrDefault(d.DecalId) + (d.Pieces?.Length ?? 0);
        foreach (var a in f.Actors)
            Line($"STATE\tname={a.Name}\tstill={(Still(a.Name, 0) ? 1 : 0)}\tbase={a.Base}"
                + $"\towner={a.Owner}\tloc={F(a.Location.x)},{F(a.Location.y)},{F(a.Location.z)}"
                + $"{(a.TexturePath == null ? "" : $"\ttex={a.TexturePath}\tdecalpieces={pieces.GetValueOrDefault(a.ObjectId)}")}");
    }

    /// <summary>One line per view a LOD part is drawn for: LOD owner= mesh= weapon= view=
    /// verts=. verts=-1 when the pose has no LOD parts, in which case the actor's own view
    /// set is used; weapon= is part of the identity, since a character is drawn both as
    /// itself and as its weapon's owner.</summary>
    /// <remarks>A pose with no parts and no view set logs nothing.</remarks>
    public static void MeshLods(WorldFrame? f)
    {
        if (_w == null || f == null) return;
        var names = new Dictionary<int, string>();
        foreach (var a in f.Actors) names[a.ObjectId] = a.Name;
        // One line per view the part is emitted into, not per distinct set it is emitted through.
        foreach (var p in f.MeshPoses)
        {
            // The owner's name, or its object id when no actor carries it.
            var owner = names.GetValueOrDefault(p.ObjectId, p.ObjectId.ToString());
            var parts = p.LodParts;
            // Covers both a null list and an empty one.
            if (parts is not { Count: > 0 })
            {
                // No parts and no view set logs nothing for this pose.
                if (f.ActorViews.SetOf.TryGetValue(p.ObjectId, out var si))
                    foreach (var v in f.ActorViews.Sets[si])
                        Line($"LOD\towner={owner}\tmesh={p.MeshPath}\tweapon={(p.Weapon ? 1 : 0)}\tview={v}\tverts=-1");
                continue;
            }
            foreach (var part in parts)
            foreach (var v in f.ActorViews.Sets[part.ViewSet])
                Line($"LOD\towner={owner}\tmesh={p.MeshPath}"
                    + $"\tweapon={(p.Weapon ? 1 : 0)}" + $"\tview={v}\tverts={part.Verts}");
        }
    }

    public static void Camera(float x, float y, float z, float pitch, float yaw, float roll,
        float fov, int w, int h)
    {
        // Geom, ClipEye and Coronas read these three fields, so Camera must run before them in
        // each view.
        _w0 = w;
        _h0 = h;
        _projZ = UESceneNode.ProjZOf(w, fov, false);
        // Degrees become 65536-unit angles; for example, 90 degrees becomes 16384.
        Line($"CAMERA\tloc={F(x)},{F(y)},{F(z)}\trot={(int)Round(pitch * 65536 / 360)},"
            + $"{(int)Round(yaw * 65536 / 360)},{(int)Round(roll * 65536 / 360)}\tsize={w},{h}\tfov={F(fov)}");
    }

    /// <summary>World geometry for a draw: verts[i] = (x,y,z,r,g,b), and rows = the view-projection
    /// these positions are multiplied by, so the box is the draw's own. Triangles with a vertex
    /// behind the eye are clipped before measuring. `cull` is the draw's face-cull state: 1 keeps
    /// only triangles of negative screen area, 2 only those of positive area. rz= is the depth range
    /// of the measured content. Returns the tab text.</summary>
    public static string Geom(float[] rows, IReadOnlyList<(float X, float Y, float Z, float R, float G, float B)> verts, int cull)
    {
        // An empty draw adds no fields at all, unlike "\tbox=none" below.
        if (verts.Count == 0) return "";
        // These sentinels survive when nothing is measured, so x0 > x1 marks an empty result.
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        float r0 = float.MaxValue, r1 = float.MinValue;
        Span<float> px = stackalloc float[3], py = stackalloc float[3], pw = stackalloc float[3];
        // Trailing vertices that do not fill a whole triangle are ignored.
        for (int t = 0; t + 2 < verts.Count; t += 3)
        {
            bool all = true;
            for (int i = 0; i < 3; i++)
            {
                var v = verts[t + i];
                // rows is row-major, with row r at rows[4r..4r+3].
                float cx = rows[0] * v.X + rows[1] * v.Y + rows[2] * v.Z + rows[3];
                float cy = rows[4] * v.X + rows[5] * v.Y + rows[6] * v.Z + rows[7];
                float cz = rows[8] * v.X + rows[9] * v.Y + rows[10] * v.Z + rows[11];
                float cw = rows[12] * v.X + rows[13] * v.Y + rows[14] * v.Z + rows[15];
                // One vertex with negative clip z sends the whole triangle to ClipEye, which
                // recomputes all three vertices.
                if (cz < 0f) { all = false; break; }
                px[i] = cx / cw;
                py[i] = cy / cw;
                pw[i] = cw;
            }
            if (!all)
            {
                ClipEye(rows, verts, t, cull, ref x0, ref y0, ref x1, ref y1, ref r0, ref r1);
                continue;
            }
            {
                // Twice the signed area in normalized device coordinates, with y up; ClipEye uses
                // the same sign.
                float area = (px[1] - px[0]) * (py[2] - py[0]) - (px[2] - px[0]) * (py[1] - py[0]);
                // Zero-area triangles are dropped under either cull mode, but kept when cull is 0.
                if (cull == 1 && area >= 0) continue;
                if (cull == 2 && area <= 0) continue;
                float wx0 = Min(px[0], Min(px[1], px[2])), wx1 = Max(px[0], Max(px[1], px[2]));
                float wy0 = Min(py[0], Min(py[1], py[2])), wy1 = Max(py[0], Max(py[1], py[2]));
                // Only wholly off-screen triangles are skipped; the box is not clamped, so a
                // partly visible triangle can reach past 0.._w0.
                if (wx1 < -1f || wx0 > 1f || wy1 < -1f || wy0 > 1f) continue; // wholly off screen
                x0 = Min(x0, (wx0 + 1f) * .5f * _w0);
                x1 = Max(x1, (wx1 + 1f) * .5f * _w0);
                // Y is flipped: NDC y=1 maps to pixel row 0, and y=-1 maps to _h0.
                y0 = Min(y0, (1f - wy1) * .5f * _h0);
                y1 = Max(y1, (1f - wy0) * .5f * _h0);
                for (int i = 0; i < 3; i++)
                {
                    // Depth is recovered from w; a vertex at w = _projZ gives 1.
                    float d = _projZ / pw[i];
                    r0 = Min(r0, d);
                    r1 = Max(r1, d);
                }
            }
        }
        if (x0 > x1) return "\tbox=none"; // empty subset: drawn as nothing, and now named as such
        // The colour comes from the first vertex even if its triangle was culled or off screen.
        var c0 = verts[0];
        return $"\tbox={F(x0)},{F(y0)},{F(x1)},{F(y1)}\trz={F(r0)},{F(r1)}\tcol={F(c0.R)},{F(c0.G)},{F(c0.B)}";
    }

    // A triangle with a vertex behind the eye, clipped Sutherland–Hodgman in clip space against
    // five homogeneous half-planes: Z>=0, then W+X, W-X, W+Y and W-Y, each >=0. The box and depth
    // range are then taken over the clipped polygon.
    static void ClipEye(float[] rows, IReadOnlyList<(float X, float Y, float Z, float R, float G, float B)> verts, int t, int cull,
        ref float x0, ref float y0, ref float x1, ref float y1, ref float r0, ref float r1)
    {
        var p = new List<System.Numerics.Vector4>(9);
        for (int i = 0; i < 3; i++)
        {
            var v = verts[t + i];
            p.Add(new(rows[0] * v.X + rows[1] * v.Y + rows[2] * v.Z + rows[3],
                      rows[4] * v.X + rows[5] * v.Y + rows[6] * v.Z + rows[7],
                      rows[8] * v.X + rows[9] * v.Y + rows[10] * v.Z + rows[11],
                      rows[12] * v.X + rows[13] * v.Y + rows[14] * v.Z + rows[15]));
        }
        // Clipping stops early once a plane has removed the whole polygon.
        for (int pl = 0; pl < 5 && p.Count > 0; pl++)
        {
            float D(System.Numerics.Vector4 v) => pl switch
            {
                0 => v.Z,
                1 => v.W + v.X,
                2 => v.W - v.X,
                3 => v.W + v.Y,
                _ => v.W - v.Y,
            };
            var q = new List<System.Numerics.Vector4>(p.Count + 2);
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i];
                var b = p[(i + 1) % p.Count];
                float da = D(a), db = D(b);
                if (da >= 0) q.Add(a);
                // Signs differ here, so da/(da-db) lies in [0,1]; for example, da=2 and db=-1
                // gives t=2/3.
                if ((da >= 0) != (db >= 0)) q.Add(a + (b - a) * (da / (da - db))); // t in [0,1]
            }
            p = q;
        }
        // A clipped polygon with fewer than three vertices has no area to measure.
        if (p.Count < 3) return;
        float area = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var v = p[i];
            var w = p[(i + 1) % p.Count];
            area += v.X / v.W * (w.Y / w.W) - w.X / w.W * (v.Y / v.W);
        }
        if ((cull == 1 && area >= 0) || (cull == 2 && area <= 0)) return;
        // No off-screen test is needed here, since the x and y planes have already cut the polygon
        // to the view.
        foreach (var v in p)
        {
            float cx = v.X / v.W, cy = v.Y / v.W, d = _projZ / v.W;
            x0 = Min(x0, (cx + 1f) * .5f * _w0);
            x1 = Max(x1, (cx + 1f) * .5f * _w0);
            y0 = Min(y0, (1f - cy) * .5f * _h0);
            y1 = Max(y1, (1f - cy) * .5f * _h0);
            r0 = Min(r0, d);
            r1 = Max(r1, d);
        }
    }

    // One line per mirror surface: MIRROR idx= pass= owner=core plane=n.x,n.y,n.z,-d.
    public static void MirrorPlane(int idx, string pass, UEVector n, float d)
        => Line($"MIRROR\tidx={idx}\tpass={pass}\towner=core\tplane={F(n.x)},{F(n.y)},{F(n.z)},{F(-d)}");

    /// <summary>A finished view: VIEW pass= parent= kind= isurf= zone=, with parent_cam= the
    /// camera of the view that asked for it and cam= the camera it came back with.</summary>
    public static void View(string pass, string parent, string kind, int isurf, int zone,
        UEVector parentCam, UEVector cam)
        => Line($"VIEW\tpass={pass}\tparent={parent}\tkind={kind}\tisurf={isurf}\tzone={zone}"
            + $"\tparent_cam={F(parentCam.x)},{F(parentCam.y)},{F(parentCam.z)}"
            + $"\tcam={F(cam.x)},{F(cam.y)},{F(cam.z)}");

    public static void HudPipe(int i, string src, string dst) => _hudPipes[i] = (src, dst);

    // The corona sprites, one DRAW record per sprite, blended through HUD pipe 2. The box is the
    // sprite quad's corners, the owner the actor named by the draw's ActorId.
    public static void Coronas(IReadOnlyList<SpriteDraw> draws, WorldFrame? f)
    {
        if (_w == null) return;
        var names = new Dictionary<int, string>();
        if (f != null) foreach (var a in f.Actors) names[a.ObjectId] = a.Name;
        // HUD pipe 2 must be assigned through HudPipe first; otherwise src and dst are null and
        // print as empty text.
        var (bSrc, bDst) = _hudPipes[2];
        foreach (var d in draws)
        {
            var v0 = d.Vertices[0];
            // Vertices 0 and 2 are taken as opposite corners of the quad.
            var v1 = d.Vertices[2];
            // rz=: constant across the quad, so both ends are the projection depth.
            _w.WriteLine($"DRAW\tpass=main\tkind=CORONA\tgroup=4\tpipe=hud\tblend={bSrc},{bDst}"
                + $"\tzw=0\tcw=1\tat=0\tflags=0x00000104\ttex={d.Texture}"
                + $"\towner={names.GetValueOrDefault(d.ActorId, d.ActorId.ToString())}\ttris=2"
                + $"\tbox={F(v0.X)},{F(v0.Y)},{F(v1.X)},{F(v1.Y)}\trz={F(_projZ)},{F(_projZ)}"
                + $"\tcol={F(v0.R)},{F(v0.G)},{F(v0.B)}");
        }
    }

    public static void Draw(string kind, int group, int pipe, bool alphaTest, int flags,
        string tex, string? owner, IEnumerable<int>? surfs, uint indices, string geom = "")
    {
        if (_w == null) return;
        // pipe must be in 0..63; a slot never set through Pipe reads as blend none with both
        // writes off.
        var (blend, src, dst, zw, cw) = _pipes[pipe];
        var b = blend ? $"{src},{dst}" : "none";
        var surfTxt = surfs == null ? "" : "\tsurfs=" + string.Join(',', surfs);
        _w.WriteLine($"DRAW\tpass={Pass}\tkind={kind}\tgroup={group}\tpipe={pipe}\tblend={b}"
            + $"\tzw={(zw ? 1 : 0)}\tcw={(cw ? 1 : 0)}\tat={(alphaTest ? 1 : 0)}"
            + $"\tflags=0x{flags:x8}\ttex={tex}\towner={owner ?? ""}\ttris={indices / 3}" + surfTxt + geom);
    }

    /// <summary>
    /// Set by the caller between passes, and read by Draw but not by Coronas, which always writes
    /// pass=main.
    /// </summary>
    public static string Pass = "main";
    // Assigned through Pipe and HudPipe before the first DRAW lands.
    static readonly (bool, string, string, bool, bool)[] _pipes = new (bool, string, string, bool, bool)[64];
    static readonly (string, string)[] _hudPipes = new (string, string)[8];
    static int _w0, _h0;
    static float _projZ;
}
