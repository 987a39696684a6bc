using System.Threading;

namespace ZALMERA.UEScript;

/// <summary>
/// Volumetric fog on actors. Begin selects, per view of the frame tree, the volumetric lights the
/// view joined (as the surface fog maps do) and puts them in the view's space; Apply then adds up
/// each light's fog along the ray from the eye to every point of an actor standing in a fog zone.
/// Apply only reads what Begin built, so the renderer's workers may call it at once; the counters
/// are kept with Interlocked.
/// </summary>
public sealed class ActorFogFrame
{
    /// <summary>Actors fogged, and their points, since Begin.</summary>
    public int FoggedActors, FoggedVertices;
    /// <summary>Actors not fogged: outside a fog zone, in a view Begin did not build, in a view
    /// with no volumetric light, or reached by no light's fog.</summary>
    public int SkipNotInZone, SkipNoBasis, SkipNoLights, SkipNoVolumetric;

    sealed class View
    {
        public UEVector Origin, X, Y, Z;
        public readonly List<FogMap.Light> Lights = new();
    }

    HashSet<int> _fogZones;
    StaticGeometry _g;
    readonly List<View> _views = new();
    readonly Dictionary<int, int> _zoneOf = new();

    /// <summary>The level's fog zones and the geometry whose leaves list the volumetric
    /// lights.</summary>
    public void Bind(HashSet<int> fogZones, StaticGeometry g)
    {
        _fogZones = fogZones;
        _g = g;
    }

    public bool IsFogZone(int zone) => _fogZones != null && _fogZones.Contains(zone);

    /// <summary>
    /// Builds the views of one frame: the frame tree in depth-first pre-order (view -1 is the
    /// master, view k the tree's node k + 1), each with the lights that joined it — static
    /// volumetric lights of its leaves and the dynamic ones it collected — placed relative to its
    /// eye on its axes, the Y axis negated as in the surface fog maps, and sorted far first.
    /// Resets the counters.
    /// </summary>
    public void Begin(UESceneNode master, IReadOnlyList<ActorSnapshot> actors, float levelBrightness)
    {
        FoggedActors = FoggedVertices = 0;
        SkipNotInZone = SkipNoBasis = SkipNoLights = SkipNoVolumetric = 0;
        _views.Clear();
        _zoneOf.Clear();
        foreach (ActorSnapshot a in actors)
            if (!a.Destroyed) _zoneOf[a.ObjectId] = a.ZoneNumber;
        if (master == null || _g == null) return;
        var frames = new List<UESceneNode>();
        void Walk(UESceneNode f)
        {
            frames.Add(f);
            foreach (UESceneNode c in f.Children) Walk(c);
        }
        Walk(master);
        Func<int, (bool, UEVector, int)> lightOf = LevelFogMaps.LightsByExport(actors);
        Dictionary<int, int> objectOf = LevelFogMaps.ObjectsByExport(actors);
        foreach (UESceneNode fr in frames)
        {
            var v = new View { Origin = fr.Coords.Origin, X = fr.Coords.X, Y = -fr.Coords.Y, Z = fr.Coords.Z };
            _views.Add(v);
            var dynamicLights = new HashSet<int>();
            HashSet<int> staticLights = LevelFogMaps.FrameStaticVolumetric(_g, fr, lightOf, -1, dynamicLights, objectOf);
            foreach (ActorSnapshot a in actors)
            {
                if (a.Destroyed || a.Light.Type == 0 || a.Light.Brightness <= 0) continue;
                if (!dynamicLights.Contains(a.ObjectId) && !(a.ExportIndex > 0 && staticLights.Contains(a.ExportIndex)))
                    continue;
                var rel = new UEVector(a.Location.x - v.Origin.x, a.Location.y - v.Origin.y, a.Location.z - v.Origin.z);
                v.Lights.Add(FogMap.FromSnapshot(in a, UEVector.Dot(rel, v.X), UEVector.Dot(rel, v.Y), UEVector.Dot(rel, v.Z), levelBrightness));
            }
            FogMap.SortFarFirst(v.Lights);
        }
    }

    /// <summary>
    /// Writes the fog of each point, 4 floats (R, G, B, alpha) per point, as seen in the given
    /// view. Returns whether the actor is fogged; when not, the reason is counted and the fog is
    /// left as it was.
    /// </summary>
    public bool Apply(int objectId, ReadOnlySpan<UEVector> pts, float[] fog, int view)
    {
        if (!_zoneOf.TryGetValue(objectId, out int zone) || !IsFogZone(zone))
        {
            Interlocked.Increment(ref SkipNotInZone);
            return false;
        }
        int vi = view + 1;
        if (vi < 0 || vi >= _views.Count)
        {
            Interlocked.Increment(ref SkipNoBasis);
            return false;
        }
        View v = _views[vi];
        if (v.Lights.Count == 0)
        {
            Interlocked.Increment(ref SkipNoLights);
            return false;
        }
        // Each call keeps its own cheap-rejection state, so workers share nothing writable.
        int outside = 0;
        bool any = false;
        for (int i = 0; i < pts.Length; i++)
        {
            var t = new UEVector(pts[i].x - v.Origin.x, pts[i].y - v.Origin.y, pts[i].z - v.Origin.z);
            float r = 0f, g = 0f, b = 0f, a = 0f;
            FogMap.VertexFog(v.Lights, UEVector.Dot(t, v.X), UEVector.Dot(t, v.Y), UEVector.Dot(t, v.Z), ref outside, ref r, ref g, ref b, ref a);
            fog[i * 4] = r;
            fog[i * 4 + 1] = g;
            fog[i * 4 + 2] = b;
            fog[i * 4 + 3] = a;
            if (r != 0f || g != 0f || b != 0f || a != 0f) any = true;
        }
        if (!any)
        {
            Interlocked.Increment(ref SkipNoVolumetric);
            return false;
        }
        Interlocked.Increment(ref FoggedActors);
        Interlocked.Add(ref FoggedVertices, pts.Length);
        return true;
    }

    /// <summary>A fog channel (0..1) as the vertex's specular colour byte, rounded half to
    /// even and clamped to 0..255.</summary>
    public static byte SpecularByte(float channel)
    {
        float v = channel * 255f;
        if (!(v > 0f)) return 0;
        if (v >= 255f) return 255;
        return (byte)MathF.Round(v, MidpointRounding.ToEven);
    }
}
