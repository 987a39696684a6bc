/*
 * Reads two environment variables once, when the class is first touched, and writes fixed-shape
 * trace lines about actors. ZALMERA_TELEMETRY selects the families and ZALMERA_WATCH names extra
 * actors to watch. AfterActorTick is the entry point. It always considers the player for the flash
 * line. It then passes only watched actors on, and only when their tracked state has changed since
 * the last line written for them. The watch decision and the last snapshot are kept in static
 * dictionaries keyed by ObjectId.
 */
using System;
using System.Collections.Generic;
using ZALMERA.Core;
namespace ZALMERA.UEScript {
/// <summary>Trace families for `ZALMERA_TELEMETRY` (comma list or `all`). Unknown names are logged and
/// ignored. Families are inert until set; each is one line whose field names and order are fixed.</summary>
public static class UETelemetry
{
    /// <summary>
    /// All is the OR of the five single-bit families.
    /// </summary>
    [Flags] public enum Family { None=0, Vertical=1<<0, Peeves=1<<1, Flash=1<<2, Light=1<<3, Blackboard=1<<4, All=0x1F }
    /// <summary>
    /// Declared above _families so that it is already constructed when _families' initializer runs
    /// ParseEnv, which adds to it; static initializers run in textual order.
    /// </summary>
    private static readonly List<string> _watchNames=new List<string>();
    private static readonly Dictionary<int,bool> _watchCache=new Dictionary<int,bool>();
    private static Family _families = ParseEnv();
    public static bool Active { get { return _families != Family.None; } }
    /// <summary>
    /// True if any bit of f is enabled, so a combined mask passes when just one of its families is
    /// set.
    /// </summary>
    public static bool Has(Family f) { return (_families & f) != 0; }
    private static Family ParseEnv()
    {
        var v=ParseFamilies(Environment.GetEnvironmentVariable("ZALMERA_TELEMETRY"));
        var w=Environment.GetEnvironmentVariable("ZALMERA_WATCH");
        // Entries are trimmed and blank ones dropped, so "Ron, ,Ginny," yields two names.
        if (!string.IsNullOrEmpty(w)) foreach (var s in w.Split(',')) if (s.Trim().Length>0) _watchNames.Add(s.Trim());
        return v;
    }
    private static Family ParseFamilies(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return Family.None;
        Family f=Family.None;
        foreach (var raw in v.Split(','))
        {
            var name = raw.Trim().ToLowerInvariant();
            switch (name)
            {
                // An empty entry, as from "a,,b" or a trailing comma, is skipped silently rather
                // than reported as unknown.
                case "": continue; case "all": f|=Family.All; continue;
                case "vertical": f|=Family.Vertical; continue; case "peeves": f|=Family.Peeves; continue;
                case "flash": f|=Family.Flash; continue; case "light": f|=Family.Light; continue;
                case "blackboard": f|=Family.Blackboard; continue;
                default: UETrace.Log("[telemetry] unknown family '"+name+"' (expected vertical,peeves,flash,light,blackboard,all)"); continue;
            }
        }
        return f;
    }
    public static bool Watches(UEObject a)
    {
        if (a == null) return false;
        bool r;
        // The answer is cached per ObjectId on first sight, so later changes to that object's name
        // or class do not change it.
        if (_watchCache.TryGetValue(a.ObjectId, out r)) return r;
        var cn = a.Class?.Name?.ToString() ?? ""; var an = a.GetProp(PK.Name)?.ToString() ?? "";
        r = false;
        // Class matching is by case-insensitive substring, so a class named "PeevesFollower"
        // matches "Peeves".
        foreach (var m in ClassMatches) if (cn.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) { r = true; break; }
        // ZALMERA_WATCH entries must equal the actor's Name or class name in full, ignoring case.
        if (!r) foreach (var n in _watchNames)
            if (string.Equals(n, an, StringComparison.OrdinalIgnoreCase) || string.Equals(n, cn, StringComparison.OrdinalIgnoreCase))
            { r = true; break; }
        _watchCache[a.ObjectId] = r;
        return r;
    }
    // class-name substrings always watched: characters, beans, scene singletons
    private static readonly string[] ClassMatches = { "Dumbledore","Fred","George","Ron","Hermione","gen_fem","gen_male","JellyBean","CheckerBean","StripeBean","Peeves","SpellBlackboard" };
    /// <summary>
    /// Up to two decimals, invariant culture: 2.5 gives "2.5" and 3.0 gives "3".
    /// </summary>
    private static string F(float v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
    private static string V(UEVector v) { return "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")"; }
    private static string P(object o) { var p = UEValue.AsPlane(o); return "(" + F(p.X) + "," + F(p.Y) + "," + F(p.Z) + "," + F(p.W) + ")"; }
    /// <summary>
    /// Gives the object's Name, else its class name, else "?". A non-object gives its ToString, and
    /// null gives "None".
    /// </summary>
    private static string N(object o) { var a = o as UEObject; return a != null ? (a.GetProp(PK.Name)?.ToString() ?? a.Class?.Name?.ToString() ?? "?") : (o?.ToString()??"None"); }
    /// <summary>
    /// One snapshot per watched actor. A default value, with LastTick 0 and State null, means no
    /// line has been written yet.
    /// </summary>
    private struct Prev { public string State, Latent, Base, MoveTarget; public int Physics; public float Z; public int LastTick; }
    private static readonly Dictionary<int,Prev> _prev=new Dictionary<int,Prev>();
    public static void AfterActorTick(UELevelRuntime rt, UEInterpreter interp, UEObject actor, float dt)
    {
        if (actor == null || actor.Destroyed) return;
        // Falls back to the interpreter's PlayerHarry when the runtime has no LocalPlayer.
        var player = rt != null ? rt.LocalPlayer : null; if (player == null) player = interp != null ? interp.PlayerHarry : null;
        // The flash line comes before the watch filter, so the player gets it whatever ZALMERA_WATCH
        // holds.
        if (player != null && actor == player && Has(Family.Flash)) FlashLine(rt, actor);
        if (!Watches(actor)) return;
        var cls = actor.Class?.Name?.ToString() ?? "?"; var an = actor.GetProp(PK.Name)?.ToString() ?? "?"; var l = UEValue.AsVector3(actor.GetProp(PK.Location));
        var state = actor.CurrentStateName ?? "None"; var latent = actor.StateFrame?.LatentState.ToString() ?? "-"; var phys = UEValue.ToInt(actor.GetProp(PK.Physics));
        var baseDesc = N(actor.GetProp(PK.Base)); var move = N(actor.GetDeclared("Pawn", "MoveTarget"));
        Prev pr; _prev.TryGetValue(actor.ObjectId, out pr);
        // Writes only on first sight or on a change. For example, with Z at 100, a move to 100.4
        // stays silent while a move to 100.6 produces a line.
        if (!(pr.LastTick == 0 && pr.State == null || pr.State != state || pr.Latent != latent || pr.Physics != phys || !string.Equals(pr.Base, baseDesc, StringComparison.Ordinal) || !string.Equals(pr.MoveTarget, move, StringComparison.Ordinal) || Math.Abs(pr.Z - l.z) > 0.5f)) return;
        // The snapshot is stored before either family is checked, so it advances even when neither
        // the peeves nor the vertical line is written.
        _prev[actor.ObjectId] = new Prev { State = state, Latent = latent, Base = baseDesc, MoveTarget = move, Physics = phys, Z = l.z, LastTick = UEPlaythroughLog.Tick };
        // peeves: movement and navigation state of Peeves-class actors
        if (cls.IndexOf("Peeves", StringComparison.OrdinalIgnoreCase) >= 0 && Has(Family.Peeves))
            UEPlaythroughLog.Always("peeves", an + "(" + cls + ") state=" + state + " latent=" + latent + " loc=" + V(l) + " rot=" + actor.GetProp(PK.Rotation) + " "
                + "phys=" + phys + " accel=" + V(UEValue.AsVector3(actor.GetProp(PK.Acceleration))) + " "
                + "vel=" + V(UEValue.AsVector3(actor.GetProp(PK.Velocity))) + " "
                + "moveTimer=" + F(UEValue.AsFloat(actor.GetProp(PK.MoveTimer))) + " "
                + "navP=" + N(actor.GetProp(PK.navP)) + " destP=" + N(actor.GetProp(PK.destP)) + " "
                + "moveTarget=" + move + " dest=" + V(UEValue.AsVector3(actor.GetProp(PK.Destination))) + " "
                + "stationDest=" + actor.GetProp(PK.stationDestination) + " firstPath=" + actor.GetProp(PK.firstPath));
        // vertical: placement + collision inputs
        if (Has(Family.Vertical))
        {
            // The vertical line is produced only for actors whose Mesh is a resource reference.
            var meshRef = actor.GetProp(PK.Mesh) as UEResourceRef; if (meshRef != null)
            {
                float colH = UEValue.AsFloat(actor.GetProp(PK.CollisionHeight)); var pre = UEValue.AsVector3(actor.GetProp(PK.PrePivot));
                // A failing shift lookup is logged, and the line still goes out with shift shown
                // as NaN.
                float shift = 0; try { shift = rt.MeshAlignShiftZOf(actor); } catch (Exception ex) { shift = float.NaN; UETrace.Log("[telemetry] MeshAlignShiftZOf("+an+"): "+ex.Message); }
                // Traces 4096 units straight down from the location. With z at 200 and a hit
                // fraction of 0.25, floorZ is 200 - 1024 = -824.
                string floor = "n/a"; if (rt.Bsp != null) { var h = rt.Bsp.TraceWorldLine(l, l - new UEVector(0, 0, 4096)); floor = h.Blocked ? F(l.z - 4096 * h.Fraction) : "none"; }
                UEPlaythroughLog.Always("vert", an + "(" + cls + ") mesh=" + meshRef.Name + " loc=" + V(l) + " phys=" + phys + " colH=" + F(colH) + " "
                    + "alignB=" + (UEValue.ToBool(actor.GetProp(PK.bAlignBottom))?1:0) + " colW=" + (UEValue.ToBool(actor.GetProp(PK.bCollideWorld))?1:0) + " ct=" + UEValue.ToInt(actor.GetProp(PK.CollideType)) + " "
                    + "pre=" + V(pre) + " shift=" + F(shift) + " floorZ=" + floor + " cylBottom=" + F(l.z-colH) + " base=" + baseDesc + " state=" + state + " latent=" + latent);
            }
        }
    }
    /// <summary>
    /// Together with _lastFlashTick, records the fog values of the last flash line written, used to
    /// suppress repeats.
    /// </summary>
    private static string _lastFlashKey;
    private static int _lastFlashTick=int.MinValue;
    private static void FlashLine(UELevelRuntime rt, UEObject player)
    {
        var f = UEValue.AsPlane(player.GetProp(PK.FlashFog));
        // Identity means zero fog colour with W at least 1.
        bool ident = f.X==0 && f.Y==0 && f.Z==0 && f.W>=1f;
        // ViewFog= is the player's HeadRegion.Zone.ViewFog
        UEObject hz = (player.GetProp(PK.HeadRegion) as UEObject)?.GetProp(PK.Zone) as UEObject;
        string view = hz != null ? P(hz.GetProp(PK.ViewFog)) : "no-zone";
        // The key covers only the fog planes and the fade rate. A change in just bNoFlash, ViewFog
        // or state does not bypass the repeat check below.
        string line="flash",key=P(f)+P(player.GetProp(PK.DesiredFlashFog))+P(player.GetProp(PK.ConstantGlowFog))+P(player.GetProp(PK.InstantFog))+F(UEValue.AsFloat(player.GetProp(PK.FadeRate)));
        // An unchanged key is never repeated while it is identity. Otherwise it is repeated every
        // 30 ticks: a line written at tick 100 suppresses the same key at 129 and allows it at
        // 130. The first call always writes, because the key starts null.
        int tk=UEPlaythroughLog.Tick; if (key==_lastFlashKey && (ident || tk-_lastFlashTick<30)) return;
        _lastFlashKey=key; _lastFlashTick=tk;
        UEPlaythroughLog.Always(line,"FlashFog="+P(f)+" Desired="+P(player.GetProp(PK.DesiredFlashFog))+" "
            +"Constant="+P(player.GetProp(PK.ConstantGlowFog))+" Instant="+P(player.GetProp(PK.InstantFog))+" "
            +"FadeRate="+F(UEValue.AsFloat(player.GetProp(PK.FadeRate)))+" bNoFlash="+(UEValue.ToBool(player.GetProp(PK.bNoFlash))?1:0)+" "
            +"ViewFog="+view+" identity="+(ident?1:0)+" state="+(player.CurrentStateName??"None"));
    }
}
}
