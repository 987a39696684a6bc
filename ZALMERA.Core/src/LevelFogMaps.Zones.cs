using ZALMERA.Core;

namespace ZALMERA.UEScript;

public sealed partial class LevelFogMaps
{
    /// <summary>
    /// The zone indices whose zone actor has bFogZone set. The array position of
    /// ZoneActorExports is the zone index; a zone without a zone actor (export 0) is the
    /// LevelInfo's, and an export with no actor in the frame gives no fog zone.
    /// </summary>
    public static HashSet<int> Zones(StaticGeometry g, WorldFrame f)
    {
        var set = new HashSet<int>();
        if (g?.ZoneActorExports == null || f?.Actors == null) return set;
        var fogActors = new HashSet<int>();
        bool levelFog = false;
        foreach (ActorSnapshot a in f.Actors)
        {
            if (a.Destroyed || !a.FogZone) continue;
            if (a.ExportIndex > 0) fogActors.Add(a.ExportIndex);
            if (UEInterpreter.ClassIsA(UEClassRegistry.Shared?.Find(a.Class), "LevelInfo")) levelFog = true;
        }
        for (int i = 0; i < g.ZoneActorExports.Length; i++)
        {
            int export = g.ZoneActorExports[i];
            if (export > 0 ? fogActors.Contains(export) : levelFog) set.Add(i);
        }
        return set;
    }

    /// <summary>Refills <paramref name="by"/> with export index → object id of every level actor
    /// of the frame, and returns it.</summary>
    public static Dictionary<int, int> FillObjectsByExport(IReadOnlyList<ActorSnapshot> actors, Dictionary<int, int> by)
    {
        by.Clear();
        foreach (ActorSnapshot a in actors)
            if (a.ExportIndex > 0) by[a.ExportIndex] = a.ObjectId;
        return by;
    }

    /// <summary>Refills <paramref name="by"/> with export index → (location, volume radius) of
    /// every level actor of the frame.</summary>
    public static void FillLightsByExport(IReadOnlyList<ActorSnapshot> actors, Dictionary<int, (UEVector, int)> by)
    {
        by.Clear();
        foreach (ActorSnapshot a in actors)
            if (a.ExportIndex > 0) by[a.ExportIndex] = (a.Location, a.Light.VolumeRadius);
    }
}
