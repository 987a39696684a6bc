using ZALMERA.UEScript;

namespace HPEngine.Sprites;

/// <summary>
/// Shared helpers of the sprite builder: draw ordering, style and poly-flag mapping, view membership and view cameras.
/// </summary>
# pragma warning disable
internal static class SpriteMath
{
    // PolyFlags bits.
    public const int PF_Masked = 0x00000002;
    /// <summary>
    /// Only these three bits are read by BlendOfFlags and WhiteVertex.
    /// </summary>
    public const int PF_Translucent = 0x00000004;
    public const int PF_Modulated = 0x00000040;

    /// <summary>
    /// Stable partition: every non-blended item placed in source order, then every blended item. The caller owns the
    /// scratch and the source order.
    /// </summary>
    public static void OpaqueFirst<T>(List<T> items, Func<T, bool> blended, List<T> scratch)
    {
        // Rewrites items in place. n never passes i, so no unread item is overwritten. Example:
        // [A*, B, C*, D] with * blended becomes [B, D, A*, C*].
        scratch.Clear();
        int n = 0;
        for (int i = 0; i < items.Count; i++)
            if (blended(items[i])) scratch.Add(items[i]); else items[n++] = items[i];
        for (int i = 0; i < scratch.Count; i++) items[n++] = scratch[i];
    }

    /// <summary>
    /// Non-actor draws keep their input order; actor draws are grouped by (view, actor) and appended in the order of
    /// <c>WorldFrame.DrawOrder</c> (entry p lists the actors of view p − 1), each group in captured order.
    /// <para><b>Throws</b> if actor draws exist but WorldFrame.DrawOrder was not set, or if an actor draw has no place in it.</para>
    /// </summary>
    public static void InCoreOrder<T>(IReadOnlyList<T> draws, WorldFrame f, Func<T, bool> isActor, Func<T, int> actorId, Func<T, int> frameView, List<T> into)
    {
        into.Clear();
        // The pool is static per T, so two calls for the same T must not overlap.
        var byActor = OrderStore<T>.ByActor;
        // This also returns groups stranded when an earlier call threw.
        OrderStore<T>.Release(); // groups left from the last call go back to the pool
        foreach (var d in draws)
        {
            if (!isActor(d)) { into.Add(d); continue; }
            var key = (frameView(d), actorId(d));
            if (!byActor.TryGetValue(key, out var group)) byActor[key] = group = OrderStore<T>.Take();
            group.Add(d);
        }
        // Returns before DrawOrder is needed, so a frame without actor draws needs no DrawOrder.
        if (byActor.Count == 0) return; // no actor draws: nothing to order
        var portals = f.DrawOrder ?? throw new InvalidOperationException("actor draws without WorldFrame.DrawOrder (no Core DrawFrame this tick)");
        for (int p = 0; p < portals.Count; p++)
            foreach (var id in portals[p])
                if (byActor.Remove((p - 1, id), out var group)) { into.AddRange(group); OrderStore<T>.Give(group); }
        // Throws on the first leftover group; the others stay in the dictionary until the next
        // call releases them.
        foreach (var (view, id) in byActor.Keys) // an actor draw outside every recorded entry
            throw new InvalidOperationException($"actor {id} drawn in frame {view} without a place in WorldFrame.DrawOrder");
    }

    /// <summary>Style → PolyFlags: Modulated, Translucent and Masked (2) map to their flag, anything else to none.</summary>
    public static int StyleFlags(int style) => style switch { SpriteBuilder.STY_Modulated => PF_Modulated, SpriteBuilder.STY_Translucent => PF_Translucent, 2 => PF_Masked, _ => 0 };

    /// <summary>PolyFlags → render blend: Translucent, else Modulated, else Masked-or-Opaque.</summary>
    public static SpriteBlend BlendOfFlags(int pf) => (pf & PF_Translucent) != 0 ? SpriteBlend.Translucent : (pf & PF_Modulated) != 0 ? SpriteBlend.Modulated : (pf & PF_Masked) != 0 ? SpriteBlend.Masked : SpriteBlend.Opaque;

    /// <summary>A white vertex whenever PF_Modulated is present.</summary>
    public static bool WhiteVertex(int pf) => (pf & PF_Modulated) != 0;

    /// <summary>Unassigned covers empty and "None": no texture to resolve.</summary>
    public static bool NoTexture(string path) => string.IsNullOrEmpty(path) || path == "None";

    /// <summary>The views an actor is drawn in (WorldFrame.ActorViews); throws when the actor has no membership.</summary>
    public static int[] ViewsOf(WorldFrame f, int actorId)
    {
        // The array is returned as stored and may be shared by several actors, so callers must not
        // modify it.
        if (!f.ActorViews.SetOf.TryGetValue(actorId, out var set)) throw new InvalidOperationException($"actor {actorId}: drawn without frame membership (WorldFrame.ActorViews)");
        return f.ActorViews.Sets[set];
    }

    /// <summary>A view's camera pieces — the master camera for a negative view, the view's own coords otherwise.</summary>
    public static void ViewCamera(WorldFrame f, int view, out UEVector eye, out UEVector fwd, out UEVector right, out UEVector up)
    {
        // Any negative view, not only −1, uses the master camera.
        var c = view < 0 ? UESceneNode.MasterCoords(f.Camera.Location, f.Camera.Rotation) : f.Views[view].Coords;
        // Up is the negated Y axis, and SpriteBuilder puts v = 0 on the +up side.
        fwd = c.Z; right = c.X; up = -c.Y; eye = view < 0 ? f.Camera.Location : c.Origin;
    }

    public static void Require(object? dep, string name)
    { if (dep is null) throw new ArgumentNullException(name, "Sprites: required input «" + name + "» is not set"); }

    // Reusable per-type groups, so ordering a frame allocates nothing once the pool is warm.
    private static class OrderStore<T>
    {
        public static readonly Dictionary<(int View, int Id), List<T>> ByActor = new();
        private static readonly Stack<List<T>> Free = new();
        /// <summary>
        /// Lists from the pool are always empty because Give clears them.
        /// </summary>
        public static List<T> Take() => Free.Count > 0 ? Free.Pop() : new List<T>();
        public static void Give(List<T> l)
        { l.Clear(); Free.Push(l); }
        public static void Release() // every group back to the pool
        { foreach (var g in ByActor.Values) Give(g); ByActor.Clear(); }
    }
}
# pragma warning restore
