/*
 * Holds warp portal data and finds warp zones. Warp.ZoneSet collects the export indices of placed
 * frame actors whose class resolves as a WarpZoneInfo, then returns every zone index whose zone
 * actor export is one of them.
 */
using System.Collections.Generic;

namespace ZALMERA.UEScript
{
    public sealed class WarpPortal
    {
        public int         Surf;
        public int         Zone0, Zone1;
        public UEVector    Normal;
        public float       Dist;
        public int         PolyFlags;
    }

    public static class Warp
    {
        // Zone indices whose zone actor is a placed WarpZoneInfo.
        public static HashSet<int> ZoneSet( StaticGeometry g, WorldFrame f )
        {
            var set = new HashSet<int>();
            // With no zone actor table, the result is an empty set.
            if ( g.ZoneActorExports == null ) return set;
            var warpActors = new HashSet<int>();
            // Only placed actors with a positive export index are counted; when the shared
            // registry is null, ClassIsA receives null.
            foreach ( var a in f.Actors )
                if ( a.Placed && a.ExportIndex > 0 && UEInterpreter.ClassIsA(
                        ZALMERA.Core.UEClassRegistry.Shared?.Find( a.Class ),
                        "WarpZoneInfo" ) )
                    warpActors.Add( a.ExportIndex );
            // The array position is the zone index, and entries that are 0 or negative are
            // skipped.
            for ( int i = 0; i < g.ZoneActorExports.Length; i++ )
                if ( g.ZoneActorExports[ i ] > 0 &&
                    warpActors.Contains( g.ZoneActorExports[ i ] ) )
                    set.Add( i );
            return set;
        }

    }
}
