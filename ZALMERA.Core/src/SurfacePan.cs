/*
 * Computes texture panning for surfaces: per-zone pan speeds read from the frame's actors, and the
 * pan offsets that a surface's auto-pan and small-wavy flags give at a given time. ZoneSpeeds
 * resolves each of 64 zones to its zone actor or to the LevelInfo actor. Pan combines a surface's
 * base pan with those speeds and rounds each intermediate step through Round24 and the x87
 * transcendental helpers. MoverSurfaceFlags masks a polygon's flags and adds the mover's
 * special-lit bit.
 */
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript;

public static class SurfacePan
{
    public const int PF_AutoUPan = 512;

    public const int PF_AutoVPan = 1024;

    public const int PF_SmallWavy = 8192;

    /// <summary>UnRender.h:526 PF_SpecialLit 0x00100000.</summary>
    public const int PF_SpecialLit = 1048576;

    public const int MaxZones = 64;

    /// <summary>
    ///     Masks the polygon flags; the mover's PF_SpecialLit is OR'ed in.
    /// </summary>
    public static int MoverSurfaceFlags(int fpolyFlags, bool moverSpecialLit)
    {
        // PF_SpecialLit lies inside this mask, so a polygon that already carries it keeps it even
        // for a mover that is not special-lit.
        int f = fpolyFlags & 0x3CFFFFFF;
        return moverSpecialLit ? f | PF_SpecialLit : f;
    }

    /// <summary>
    ///     Per-zone texture pan speeds, from the zone actor by export index, or from the LevelInfo where a zone has
    ///     no actor. The result marks the zones that have one.
    /// </summary>
    public static bool[] ZoneSpeeds(StaticGeometry g, WorldFrame frame,
        out float[] u, out float[] v)
    {
        // Placed actors with a positive export index, keyed by export, with a later duplicate
        // replacing an earlier one; the first placed LevelInfo becomes the fallback.
        Dictionary<int, ActorSnapshot> zones = [];
        ActorSnapshot? level = null;
        foreach (ActorSnapshot a in frame.Actors)
        {
            if (!a.Placed || a.ExportIndex <= 0)
            {
                continue;
            }

            zones[a.ExportIndex] = a;
            if (level.HasValue)
            {
                continue;
            }

            UClass c = UEClassRegistry.Shared?.Find(a.Class);
            if (c != null && UEInterpreter.ClassIsA(c, "LevelInfo"))
            {
                level = a;
            }
        }

        int n = g.ZoneActorExports?.Length ?? 0;
        u = new float[MaxZones];
        v = new float[MaxZones];
        bool[] present = new bool[MaxZones];
        for (int i = 0; i < MaxZones; i++)
        {
            // Zones past the export list, or with export 0, fall back to the LevelInfo; a zone
            // whose export has no placed actor stays absent with zero speeds and does not fall
            // back.
            int export = i < n ? g.ZoneActorExports[i] : 0;
            ActorSnapshot? z = export > 0
                ? zones.TryGetValue(export, out ActorSnapshot a) ? a : null
                : level;
            if (!z.HasValue)
            {
                continue;
            }

            u[i] = z.Value.TexUPanSpeed;
            v[i] = z.Value.TexVPanSpeed;
            present[i] = true;
        }

        return present;
    }

    /// <summary>UnRender.cpp:3220-3243.</summary>
    public static void Pan(int polyFlags, int basePanU, int basePanV, float timeSeconds,
        float texUPanSpeed, float texVPanSpeed, out float panU, out float panV)
    {
        static X87Ext R(X87Ext v)
        {
            return X87Ext.Round24(v);
        }

        // Base pans are truncated to 16-bit signed values first, so 65535 becomes -1.
        panU = (short)basePanU;
        panV = (short)basePanV;
        if ((polyFlags & PF_AutoUPan) != 0)
        {
            // Keeps the low 18 bits of the texel count and divides by 256, adding at least 0 and
            // under 1024: speed 1 at time 1 gives 8960, which adds 35. A count of -256 wraps to
            // add 1023, and the int.MinValue of an overflow adds 0.
            panU = (float)(panU + (AutoTexels(texUPanSpeed, timeSeconds) & 0x3FFFF) / 256d);
        }

        if ((polyFlags & PF_AutoVPan) != 0)
        {
            panV = (float)(panV + (AutoTexels(texVPanSpeed, timeSeconds) & 0x3FFFF) / 256d);
        }

        if ((polyFlags & PF_SmallWavy) == 0)
        {
            return;
        }

        // Adds 4·cos(2.3t)+8·sin(t) to U and 4·sin(2.3t)+8·cos(t) to V, passing every product and
        // sum through Round24 in this order.
        X87Ext ts = X87Ext.From(timeSeconds);
        X87Ext sin = X87Ext.From(UEX87Transcendental.Fsin(ts).ToDouble());
        X87Ext t23 = R(ts * X87Ext.From(2.3f));
        X87Ext four = X87Ext.From(4.0);
        X87Ext eight = X87Ext.From(8.0);
        panU = (float)R(R(R(UEX87Transcendental.Fcos(t23) * four) + R(sin * eight)) + X87Ext.From(panU))
            .ToFloat();
        X87Ext cos = X87Ext.From(UEX87Transcendental.Fcos(ts).ToDouble());
        panV = (float)R(R(R(UEX87Transcendental.Fsin(t23) * four) + R(cos * eight)) + X87Ext.From(panV))
            .ToFloat();
    }

    /// <summary><c>Round24(Round24(speed*time)*8960.0)</c> rounded to even, and INT::MIN past the int range.</summary>
    private static int AutoTexels(float speed, float time)
    {
        // Both the product and its scaling are rounded through Round24 before the float
        // conversion.
        float whole = (float)X87Ext.Round24(
            X87Ext.Round24((double)speed * time) * 8960.0);
        if (float.IsNaN(whole) || float.IsInfinity(whole))
        {
            return int.MinValue;
        }

        double r = Math.Round(whole, MidpointRounding.ToEven);
        return r >= -2147483648d && r < 2147483648d ? (int)r : int.MinValue;
    }
}
