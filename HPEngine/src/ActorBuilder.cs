using HPEngine.ActorFx;
using HPEngine.Sprites;
using ZALMERA.UEScript;
using System.Diagnostics;

namespace HPEngine;

/// <summary>
/// Turns the frame's mesh actors into drawable geometry: fills the actor draws and reports the
/// stats, rebuilt from the frame each frame.
/// </summary>
public sealed class ActorBuilder(UELevelRuntime rt) {
    // DrawType values (Engine.Actor enum DrawType)
    private const int DT_Sprite = 1, DT_Mesh = 2, DT_Brush = 3, DT_SpriteAnimOnce = 7, PF_TwoSided = 0x100;

    private readonly UELevelRuntime _rt = rt;
    private readonly UEMeshSource _meshes = rt.MeshSource;

    /// <summary>The view list of one actor - the view set the tick computed.</summary>
    private int[] ViewsOf(int id) => SpriteMath.ViewsOf(_frame, id);

    /// <summary>The fog frame of the current light snapshot - null when there is none.</summary>
    private ActorFogFrame? Fog => _core?.Fog;

    // An actor's mesh and skeleton are one value (the slots are read off the mesh).
    private readonly Dictionary<string, (UERawSkeletalMesh?, string[]?)> _skel = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(int, string, ActorBlend, bool, bool, bool, int, (bool, bool, int)), ActorDraw> _byKey = [];
    public readonly List<ActorDraw> Draws = [];

    public ActorStats Stats = new();

    /// <summary>
    /// The alpha the poses were last evaluated at (see <see cref="Reemit"/>); read between builds,
    /// so the poses need no alpha argument of their own.
    /// </summary>
    public float Alpha = 1f;

    /// <summary>
    /// The renderer's resource frame - maps a texture path to the one the renderer loads.
    /// </summary>
    public Func<string, string> FrameOf = p => p;

    private readonly PoseHistory _poses = new();
    private readonly Dictionary<int, MeshPose> _framePoses = [];

    // A vertex mesh drawn through a skeletal wrapper, memoised like a skeleton.
    private readonly Dictionary<string, (UERawSkeletalMesh?, string[]?)> _vert = new(StringComparer.OrdinalIgnoreCase);

    // One job per drawn mesh per frame: collected in Prepare, lit in parallel, then emitted.
    // The pool keeps the job objects (and their arrays) across frames.
    private readonly List<Job> _jobs = [];
    private readonly List<Job> _pool = [];
    private readonly Dictionary<UERawSkeletalMesh, List<MatPart>> _layout = new();
    // The draws a pass added, members only - the renderer's lists are the engine's, holding the
    // same draws first.
    private readonly HashSet<ActorDraw> _ordered = [];
    private readonly List<(int, string, ActorBlend, bool, bool, bool, int, (bool, bool, int))> _stale = [];
    private ZALMERA.UEScript.WorldFrame _frame = null!;
    private double _viewportSeconds;

    // The ActorLights snapshot of this build's frame; see _viewLit
    private UEActorLights? _core;
    /// <summary>
    /// Kept after _core is cleared, because the emit pass still needs it.
    /// </summary>
    private bool _viewLit;
    private int _fatActors;

    public void Build(ZALMERA.UEScript.WorldFrame frame, double viewportSeconds) {
        Prepare(frame, viewportSeconds);
        EmitPrepared();
    }

    /// <summary>Rebuilds the vertex sets of <see cref="Prepare"/>'s collected actors.</summary>
    public void EmitPrepared() {
        long t0 = Stopwatch.GetTimestamp();
        foreach (Job j in _jobs) {
            Emit(j);
        }
        Stats.EmitMs += Ms(t0);
    }

    /// <summary>
    /// The collect phase of a build: the actor draws are reset, a job per drawn mesh is collected
    /// and lit by <see cref="ComputeLight"/>, and left waiting for <see cref="EmitPrepared"/>.
    /// </summary>
    public void Prepare(ZALMERA.UEScript.WorldFrame frame, double viewportSeconds) {
        _frame = frame;
        _viewportSeconds = viewportSeconds;
        _core = _rt.ActorLights;
        _viewLit = _core?.ViewLit ?? false;
        _jobs.Clear();
        long t0 = Stopwatch.GetTimestamp();

        // The draws are cleared in place, so the ones still holding vertices this frame cost
        // nothing: a draw that got no indices last pass drops from the lists
        if (_ordered.Count > 0) {
            // Run draws made by NewDraw last only one pass. They are dropped here, and
            // ComputeLight clears the runs that pointed at them, so EmitOrdered makes fresh ones
            // next time.
            Draws.RemoveAll(_ordered.Contains);
            _ordered.Clear();
        }
        _stale.Clear();
        // Emptiness is judged on last pass's indices, so this must run before the loop below
        // clears them. A keyed draw that no view filled last pass leaves both _byKey and Draws,
        // and DrawFor remakes it if it is needed again.
        foreach (KeyValuePair<(int, string, ActorBlend, bool, bool, bool, int, (bool, bool, int)), ActorDraw> kv in _byKey) {
            if (kv.Value.Indices.Count == 0) {
                _stale.Add(kv.Key);
            }
        }
        // Keys are gathered first because a dictionary cannot lose entries while it is being
        // enumerated.
        foreach ((int, string, ActorBlend, bool, bool, bool, int, (bool, bool, int)) k in _stale) {
            _byKey.Remove(k);
        }
        if (_stale.Count > 0) {
            Draws.RemoveAll(d => d.Indices.Count == 0);
        }
        foreach (ActorDraw d in Draws) {
            d.Vertices.Clear();
            d.Indices.Clear();
            d.LogOwner = null;
        }

        // A fresh Stats each pass, so EmitPrepared must follow the Prepare of the same frame to
        // add its time there.
        Stats = new ActorStats();
        _framePoses.Clear();
        foreach (MeshPose p in frame.MeshPoses) {
            if (!p.Weapon) {
                // Weapon poses carry their owner's ObjectId (AddWeapon finds the owner by it), so
                // keeping them out stops a weapon from replacing the body pose.
                _framePoses[p.ObjectId] = p;
            }
        }
        for (int i = 0; i < frame.Actors.Count; i++) {
            ActorSnapshot a = frame.Actors[i];
            if (a.Destroyed) {
                continue;
            }
            Stats.Seen++;
            // A missing fog frame counts as no fog zone.
            if (Fog?.IsFogZone(a.ZoneNumber) == true) {
                Stats.InFogZone++;
            }
            if (a.DrawType == DT_Mesh) {
                // Only the actors the tick has a pose for: the rest are not drawn this frame
                if (!_framePoses.TryGetValue(a.ObjectId, out MeshPose pose)) {
                    Stats.Culled++;
                    continue;
                }

                Stats.Visible++;

                // skeletal meshes, and vertex meshes through a skeletal wrapper
                if (Skeletal(pose.MeshPath) is { } skel) {
                    // The memo never returns an entry with a null mesh, so both items are set
                    // here.
                    AddPosed(a, pose, skel.Item1!, skel.Item2!, ref Stats.Skeletal);
                } else if (Vertex(pose.MeshPath) is { } vert) {
                    AddPosed(a, pose, vert.Item1!, vert.Item2!, ref Stats.VertexDrawn);
                } else {
                    Stats.VertexMesh++;
                    RenderUnhandled.Note("mesh", "vertex-mesh-not-drawn", pose.MeshPath);
                }
            } else if (frame.ActorViews.SetOf.ContainsKey(a.ObjectId)) {
                Stats.Visible++;
                if (a.DrawType is DT_Sprite or DT_SpriteAnimOnce) {
                    Stats.Sprite++; // -> Sprites.cs
                } else if (a.DrawType != 0) {
                    Stats.Other++;
                    // Brushes and actors with a valid emitter are counted under Other but not
                    // reported.
                    if (a.DrawType != DT_Brush && !a.Emitter.Valid) {
                        RenderUnhandled.Note("actor", "DrawType=" + a.DrawType,
                            a.Name + " (" + a.Class + ")");
                    }
                }
            }
        }

        // The weapon overlays - the set the tick computed
        foreach (MeshPose w in frame.MeshPoses) {
            if (w.Weapon) {
                AddWeapon(frame, w);
            }
        }
        Stats.PrepMs += Ms(t0);

        // The light pass over the actors' own points, one actor per pool worker
        long t1 = Stopwatch.GetTimestamp();
        // Each worker writes only its own job's buffers. Shared counters go through Interlocked.
        Parallel.For(0, _jobs.Count, i => ComputeLight(_jobs[i]));
        Stats.LightMs += Ms(t1);

        // The snapshot this build's jobs copied; the draw after this one must not look at it
        ActorFogFrame? fog = Fog;
        if (fog != null) {
            Stats.Fog = (fog.FoggedActors, fog.FoggedVertices, fog.SkipNotInZone, fog.SkipNoBasis, fog.SkipNoLights, fog.SkipNoVolumetric);
        }
        // From here Fog is null and a second Prepare would throw in the job setup. Emit only reads
        // _viewLit, which was captured above.
        _core = null;
    }

    /// <summary>
    /// Records one weapon overlay's draw jobs for the current pass - the draws were reset by
    /// <see cref="Prepare"/>.
    /// </summary>
    private void AddWeapon(ZALMERA.UEScript.WorldFrame frame, in MeshPose mp) {
        ActorSnapshot? owner = null;
        // The first actor with the pose's id is taken as the owner.
        foreach (ActorSnapshot a in frame.Actors) {
            if (a.ObjectId == mp.ObjectId) {
                owner = a;
                break;
            }
        }
        if (owner == null) {
            Stats.Problems.Add($"weapon {mp.ObjectId} is not in the frame");
            return;
        }
        if (Skeletal(mp.MeshPath) is not { } found) {
            Stats.Problems.Add($"weapon {owner.Value.Name}: {mp.MeshPath} is not a skeletal mesh");
            return;
        }
        AddPosed(owner.Value, mp, found.Item1!, found.Item2!, ref Stats.Weapons);
    }

    /// <summary>
    /// Records one posed mesh's draw jobs for the current pass - the draws were reset by <see cref="Prepare"/>.
    ///
    /// <para>A pose carrying LOD parts draws each at its own variant (see <see cref="MeshPose"/>);
    /// only the first part counts as drawn.</para>
    /// </summary>
    private void AddPosed(in ActorSnapshot a, in MeshPose mp, UERawSkeletalMesh raw, string[] slots, ref int drawnCounter) {
        IReadOnlyList<MeshLodPart>? parts = mp.LodParts;
        if (parts == null || parts.Count == 0) {
            AddMesh(a, raw, slots, mp.Points, ref drawnCounter, -1);
            return;
        }
        // Later parts count into this throwaway counter, so each actor counts as drawn once.
        int count = 0; // the later parts are not counted drawn
        for (int i = 0; i < parts.Count; i++) {
            // A part with negative Verts draws the base mesh.
            UERawSkeletalMesh part = parts[i].Verts < 0
                ? raw
                : _meshes.LodVariant(mp.MeshPath, raw, parts[i].Verts);
            if (i == 0) {
                AddMesh(a, part, slots, mp.Points, ref drawnCounter, parts[i].ViewSet, false, parts[i].Points);
            } else {
                AddMesh(a, part, slots, mp.Points, ref count, parts[i].ViewSet, true, parts[i].Points);
            }
        }
    }

    private (UERawSkeletalMesh?, string[]?)? Skeletal(string path) {
        // Misses are memoised too, so a failing path is looked up and reported only once.
        if (_skel.TryGetValue(path, out (UERawSkeletalMesh?, string[]?) v)) {
            return v.Item1 == null ? null : v;
        }
        UERawSkeletalMesh? raw = _meshes.Skeletal(path);
        // the slot textures - see UEMeshSource.SlotTextures
        _skel[path] = v = (raw, raw == null ? null : _meshes.SlotTextures(path));
        return raw == null ? null : v;
    }

    /// <summary>
    /// The memo of one drawn vertex mesh, wrapped as a skeletal mesh.
    /// </summary>
    private (UERawSkeletalMesh?, string[]?)? Vertex(string path) {
        if (_vert.TryGetValue(path, out (UERawSkeletalMesh?, string[]?) v)) {
            return v.Item1 == null ? null : v;
        }
        UERawVertexMesh? rm = _meshes.Vertex(path);
        UERawSkeletalMesh? raw = null;
        // the wrapper's point count is the frame's vertex count
        if (rm != null) {
            raw = new() {
                name = rm.name,
                pkg = rm.pkg,
                objectPath = rm.objectPath,
                numPoints = rm.frameVerts,
                numWedges = rm.numWedges,
                wedgeVertex = rm.wedgeVertex,
                wedgeU = rm.wedgeU,
                wedgeV = rm.wedgeV,
                numTris = rm.numTris,
                triWedge = rm.triWedge,
                triMaterial = rm.triMaterial,
                materialFlags = rm.materialFlags,
                materialTexIdx = rm.materialTexIdx,
                textures = rm.textures,
            };
            foreach (int x in raw.wedgeVertex) {
                // A single out-of-range wedge rejects the whole wrapped mesh, and the miss is
                // memoised. This is the load check MakeVertex relies on for vertex meshes.
                if (x < 0 || x >= raw.numPoints) {
                    Stats.Problems.Add($"vertex mesh {path}: wedge to point {x} outside FrameVerts {raw.numPoints}");
                    raw = null;
                    break;
                }
            }
        }
        _vert[path] = v = (raw, raw == null ? null : _meshes.SlotTextures(path));
        return raw == null ? null : v;
    }

    /// <summary>
    /// Primes a draw job's geometry (the light pass gives it its arrays):
    /// per-actor facts only here.
    /// </summary>
    /// <param name="copyPoints">The draw's points are a copy of the pose's.</param>
    /// <param name="own">The part's own points (null: <paramref name="pts"/> is the draw's).</param>
    private void AddMesh(in ActorSnapshot a, UERawSkeletalMesh raw, string[] slotTable, UEVector[] pts,
        ref int drawnCounter, int viewSet, bool copyPoints = false, UEVector[]? own = null) {
        // A pose whose point count differs from the mesh's is skipped with no job, and PoseFailed
        // counts it.
        if (pts.Length != raw.numPoints) {
            Stats.PoseFailed++;
            Stats.Problems.Add($"pose {a.Name}: {pts.Length} points, the mesh has {raw.numPoints}");
            return;
        }
        // The pose is stored once per tick
        if (!_poses.Has(a.ObjectId, _frame.Tick)) {
            _poses.Store(a.ObjectId, _frame.Tick, pts, a.Location);
        }
        if (a.Opacity < 1f) {
            Stats.Opacity++;
        }
        drawnCounter++;
        // For a part without points of its own, the points come from the pose history at the
        // current Alpha, not straight from the tick's pose.
        UEVector[] copy = own ?? _poses.Get(a.ObjectId, Alpha); // -> ActorFx/PoseMorph.cs
        // Only LOD parts after the first ask for the copy, so no two of an actor's jobs hold the
        // same points array.
        Job j = Prepare(a, raw, slotTable, copyPoints ? (UEVector[])copy.Clone() : copy);
        // Tick keeps the unmorphed points; TriangleOrder reads them, so the order does not move
        // with the alpha.
        j.Tick = own ?? pts;
        j.Own = own;
        // A LOD part with a view set draws only in those views. A negative set keeps the actor's
        // own view list.
        if (viewSet >= 0) {
            j.ViewIds = _frame.ActorViews.Sets[viewSet];
        }
        _jobs.Add(j);
    }

    /// <summary>Records one mesh's draw job: the gather inputs only - the light pass fills in the
    /// actor lights and the per-frame terms.</summary>
    private Job Prepare(in ActorSnapshot a, UERawSkeletalMesh raw, string[] slotTable, UEVector[] pts) {
        // reused slots keep their arrays across frames, so a frame that does not change
        // the job set reallocates nothing
        Job? j = _jobs.Count < _pool.Count ? _pool[_jobs.Count] : null;
        if (j == null) {
            j = new Job();
            _pool.Add(j);
        }
        j.A = a;
        j.Raw = raw;
        j.Slots = slotTable;
        j.Pts = pts;
        j.ViewIds = ViewsOf(a.ObjectId);
        // Jobs can only be made during Prepare, while _core is set.
        if (_core == null) {
            throw new InvalidOperationException("actor " + a.Name + ": drawn mesh without Core's light lists (UELevelRuntime.ActorLights)");
        }
        if (!a.Unlit) {
            Stats.Lit++;
        }

        return j;
    }

    /// <summary>One actor's light terms and fog bytes at the draw sites, on a pool worker
    /// (the job's buffers are its own).</summary>
    private void ComputeLight(Job j) {
        UEActorLights.Set live = default; // Core's light list at the actor
        int raw = j.Pts.Length;
        ActorSnapshot a = j.A;
        // Buffers only grow, so they may be longer than the point count. raw is passed on as the
        // length.
        if (j.Norm.Length < raw) {
            j.Norm = new UEVector[raw];
        }
        UEVector[] norm = j.Norm;
        UEVector[] drawPts = j.Pts;
        UEActorLighting.PointNormals(j.Raw, drawPts, raw, norm); // once per actor, shared by the views
        if (Fatten(j)) {
            // Workers add to this counter concurrently. Prepare never resets it.
            Interlocked.Increment(ref _fatActors);
        }
        // Out never shrinks. Only the first ViewIds.Length entries are used.
        while (j.Out.Count < j.ViewIds.Length) {
            j.Out.Add(new());
        }
        for (int i = 0; i < j.ViewIds.Length; i++) {
            ViewOut o = j.Out[i];
            o.View = j.ViewIds[i];
            // The failure mark is mapped to view -1 for the camera, light and fog lookups. o.View
            // keeps the raw mark.
            int views = o.View == int.MinValue ? -1 : o.View; // MinValue: the narrow's failure mark
            SpriteMath.ViewCamera(_frame, views, out o.Eye, out _, out _, out _); // the eye only
            // Four fog floats per point, and MakeVertex reads the first three. For example, point
            // 10 uses fog[40..42].
            if (o.Fog.Length < raw * 4) {
                o.Fog = new float[raw * 4];
            }
            // The actor's light list in this view - or the frame data is broken, and say so
            if (!_core!.TryGet(a.ObjectId, views, out live)) {
                throw new InvalidOperationException($"actor {a.Name}: frame {views} has no Core light list (UELevelRuntime.ActorLights)");
            }
            o.In = live.In;
            int n = o.Count = live.Count;
            // This assumes the view's light list fits the 256 entries of ViewOut.Lights.
            Array.Copy(live.Lights, o.Lights, n);
            if (!a.Unlit) {
                // Only lit actors add their lights to the count.
                Interlocked.Add(ref Stats.LightsAttached, n);
            }
            // The fog bytes per vertex
            o.Fogged = Fog?.Apply(a.ObjectId, drawPts.AsSpan(0, raw), o.Fog, views) == true;
            // the light terms per vertex (UEActorLighting.cs)
            if (o.Light.Length < raw * 3) {
                o.Light = new float[raw * 3];
            }
            UEActorLighting.LightPoints(ref a, ref o.In, j.Draw, norm, raw, o.Lights, n,
                o.Eye, o.Light, UEActorLighting.UnlitFlag(ref a, _core!.ViewLit));
            o.Order = _core!.TriangleOrder(ref a, views, j.Raw.triWedge, j.Raw.wedgeVertex, j.Raw.triMaterial, j.Raw.materialFlags, j.Tick);
            // The runs are remade by the next EmitOrdered; Reemit does not pass through here, so
            // it keeps them.
            o.Runs.Clear();
        }
    }

    /// <summary>Offsets the draw points by the actor's fatness - true when the points were
    /// offset (the light pass, and the re-emit).</summary>
    private static bool Fatten(Job j) {
        int raw = j.Pts.Length;
        float f = ActorFatness.Offset(j.A.Fatness);
        // With no fatness, Draw aliases Pts with no copy.
        if (f == 0f) {
            j.Draw = j.Pts;
            return false;
        }
        if (j.Fat.Length != raw) {
            j.Fat = new UEVector[raw];
        }
        // The fattened points go to Fat, so Pts, which may be an array the pose history hands out,
        // is left as it was.
        Array.Copy(j.Pts, j.Fat, raw); // the caller's arrays must not move
        ActorFatness.Apply(j.Fat.AsSpan(0, raw), j.Norm.AsSpan(0, raw), j.A.Fatness);
        j.Draw = j.Fat;
        return true;
    }

    public int FatActors => _fatActors;

    /// <summary>
    /// Re-emits the vertex sets of the last built frame at a new morph alpha - the
    /// adjustment slider scrubs live, and the state only changes between ticks, so
    /// the light terms are reused.
    /// </summary>
    public void Reemit(float alpha) {
        Alpha = alpha;
        foreach (ActorDraw d in Draws) {
            d.Vertices.Clear();
            d.Indices.Clear();
            d.LogOwner = null;
        }
        foreach (Job j in _jobs) {
            // Parts with their own points are not morphed. The normals, light terms, fog and order
            // of the last light pass are kept, and only the positions change.
            j.Pts = j.Own ?? _poses.Get(j.A.ObjectId, alpha); // -> ActorFx/PoseMorph.cs
            Fatten(j);
            Emit(j);
        }
    }

    private void Emit(Job j) {
        for (int i = 0; i < j.ViewIds.Length; i++) {
            Emit(j, j.Out[i]);
        }
    }

    /// <summary>One view's geometry of one actor: ordered triangles, else one batch per material.</summary>
    private void Emit(Job j, ViewOut o) {
        if (o.Order != null) {
            EmitOrdered(j, o);
            return;
        }
        // See-through alpha (vertex level); the per-actor part rides the blend below
        UERawSkeletalMesh raw = j.Raw;
        float alpha = ActorOpacity.VertexAlpha(j.A.Opacity); // -> ActorFx/ActorOpacity.cs
        foreach (MatPart mp in Layout(raw)) {
            ActorDraw? d = MaterialDraw(j, o, mp.MatIdx, mp.TexIdx, mp.Flags, shared: true);
            if (d == null) {
                continue;
            }
            // One batch can take several materials of the same actor, texture and flags. Local
            // indices are offset by the vertices already there: a batch holding 120 vertices turns
            // local index 5 into 125.
            uint baseVertex = (uint)d.Vertices.Count;
            foreach (int w in mp.Wedges) {
                d.Vertices.Add(MakeVertex(j, o, w, alpha));
            }
            foreach (int i in mp.Indices) {
                d.Indices.Add(baseVertex + (uint)i);
            }
        }
    }

    /// <summary>
    /// One material's draw slot for actor and view, texture surface rules included; <paramref name="shared"/>
    /// finds an existing batch, else a fresh one is made.
    /// </summary>
    private ActorDraw? MaterialDraw(Job j, ViewOut o, int matIdx, int texIdx, int flags, bool shared) {
        ActorSnapshot a = j.A;
        string[]? slots = j.Slots;
        string? meshTexture = slots is { } s && texIdx >= 0 && texIdx < s.Length && !string.IsNullOrEmpty(s[texIdx])
            ? s[texIdx] : null;
        // An env-mapped mesh takes the fallback skin, else the slot's texture
        string? texture = a.MeshEnviroMap
            ? FallbackTexture(a, slots)
            : SlotTexture(a, meshTexture, texIdx) ?? FallbackTexture(a, slots);
        // A slot that resolves to no texture gets no draw. Its triangles are skipped and EmptySlot
        // counts it.
        if (texture == null) {
            Stats.EmptySlot++;
            return null;
        }
        // The renderer's resource frame
        texture = FrameOf(texture);

        // Alpha blend, masked draws, unlit (per-vertex): the mesh material resolver
        ActorFxBlend fx = ActorOpacity.Resolve(a.Style, flags, a.Opacity); // -> ActorFx/ActorOpacity.cs
        // Any flag bit outside 0x146 is reported, but the draw is still made.
        if ((flags & ~0x146) != 0) {
            RenderUnhandled.MeshMaterial(flags, a.MeshPath + $" mat{matIdx}");
        }
        bool maskedActor = fx.Mode == ActorFxBlendMode.AlphaBlend && fx.MaskedPalette;
        ActorDraw d = shared
            ? DrawFor(a.ObjectId, texture, BlendOf(fx.Mode), a.Unlit, (flags & PF_TwoSided) != 0, maskedActor, RenderRules.ActorGroup(a.LatePass), a.NoSmooth, fx.AlphaTest, o.View) // -> Render/RenderRules.cs
            : NewDraw(a.ObjectId, texture, BlendOf(fx.Mode), a.Unlit, (flags & PF_TwoSided) != 0, maskedActor, RenderRules.ActorGroup(a.LatePass), a.NoSmooth, fx.AlphaTest, o.View);
        // Draw log: the actors sharing this draw
        if (DrawLog.Path != null && (d.LogOwner == null || !d.LogOwner.Split(',').Contains(a.Name))) {
            d.LogOwner = d.LogOwner == null ? a.Name : d.LogOwner + "," + a.Name;
        }
        return d;
    }

    private Vertex MakeVertex(Job j, ViewOut o, int w, float alpha) {
        ActorSnapshot a = j.A;
        UERawSkeletalMesh raw = j.Raw;
        UEVector[] drawPts = j.Draw;
        float[] light = o.Light;
        float[]? fog = o.Fogged ? o.Fog : null;
        int v = raw.wedgeVertex[w]; // in range: checked at load
        UEVector p = drawPts[v];
        Vertex vert = new() {
            X = p.x, Y = p.y, Z = p.z,
            U = raw.wedgeU[w],
            V = raw.wedgeV[w],
            R = light[v * 3], G = light[v * 3 + 1], B = light[v * 3 + 2],
            A = alpha,
        };
        // Enviro maps: the texture coordinates come from the reflection direction, and its
        // brightness replaces this vertex's shading (EnviroMapping.cs)
        if (a.MeshEnviroMap) {
            (float eu, float ev, float lit) = EnviroMapping.Of(p, j.Norm[v], o.Eye);
            vert.U = eu;
            vert.V = ev;
            // Unlit keeps its per-vertex lighting: the term applies to the lit actor path
            if (!UEActorLighting.UnlitFlag(ref a, _viewLit)) {
                // Unlit actors keep their light terms even with an enviro map.
                vert.R = vert.G = vert.B = lit;
            }
        }
        // the fog bytes, unpacked to the 0..1 scale (ActorFogFrame.cs)
        if (fog != null) {
            vert.FogR = ActorFogFrame.SpecularByte(fog[v * 4]) / 255f;
            vert.FogG = ActorFogFrame.SpecularByte(fog[v * 4 + 1]) / 255f;
            vert.FogB = ActorFogFrame.SpecularByte(fog[v * 4 + 2]) / 255f;
        }
        return vert;
    }

    /// <summary>
    /// One posed actor's triangles in the view's triangle order, grouped into runs that break
    /// wherever consecutive triangles change material.
    /// </summary>
    private void EmitOrdered(Job j, ViewOut o) {
        ActorSnapshot a = j.A;
        UERawSkeletalMesh raw = j.Raw;
        int[] ordered = o.Order!;
        float alpha = ActorOpacity.VertexAlpha(a.Opacity);
        ActorDraw? run = null;
        // MinValue matches no material, so the first triangle always opens a run.
        int matIdx = int.MinValue, matCount = 0;
        foreach (int t in ordered) {
            int mat = raw.triMaterial != null && t < raw.triMaterial.Length ? raw.triMaterial[t] : 0;
            if (mat != matIdx || run == null) {
                matIdx = mat;
                // texIdx: the texture index is its own slot - materials need not number slots
                // one to one
                int texIdx = raw.materialTexIdx != null && mat >= 0 && mat < raw.materialTexIdx.Length
                    ? raw.materialTexIdx[mat] : mat;
                int flags = raw.materialFlags != null && mat >= 0 && mat < raw.materialFlags.Length
                    ? raw.materialFlags[mat] : 0;
                // runs are consecutive per actor-view; a repeated material starts a new run
                if (matCount < o.Runs.Count) {
                    run = o.Runs[matCount];
                } else {
                    run = MaterialDraw(j, o, matIdx, texIdx, flags, shared: false);
                    o.Runs.Add(run);
                }
                matCount++; // nulls count too: the cached slot must be reachable on a later frame
                if (run == null) {
                    continue;
                }
            }
            uint baseVertex = (uint)run.Vertices.Count;
            // Ordered triangles share no vertices: each one adds three of its own, so the order
            // holds within the batch.
            for (int i = 0; i < 3; i++) {
                run.Vertices.Add(MakeVertex(j, o, raw.triWedge[t * 3 + i], alpha));
            }
            run.Indices.Add(baseVertex);
            run.Indices.Add(baseVertex + 1);
            run.Indices.Add(baseVertex + 2);
        }
    }

    /// <summary>The slot layout of a skeletal mesh: materials in slot order, each with its
    /// wedges and indices.</summary>
    private sealed record MatPart(int MatIdx, int TexIdx, int Flags, int[] Wedges, int[] Indices);

    private List<MatPart> Layout(UERawSkeletalMesh raw) {
        // The layout is cached per mesh object. A LOD variant is a different object and gets its
        // own layout.
        if (_layout.TryGetValue(raw, out List<MatPart>? cached)) {
            return cached;
        }
        // Materials in slot order
        SortedDictionary<int, List<int>> byMat = new();
        // A mesh with no triMaterial, or one shorter than numTris, puts the missing triangles in
        // material 0.
        for (int t = 0; t < raw.numTris; t++) {
            int mat = raw.triMaterial != null && t < raw.triMaterial.Length ? raw.triMaterial[t] : 0;
            if (!byMat.TryGetValue(mat, out List<int>? tris)) {
                byMat[mat] = tris = [];
            }
            tris.Add(t);
        }
        List<MatPart> parts = [];
        foreach (KeyValuePair<int, List<int>> slot in byMat) {
            int mat = slot.Key;
            Dictionary<int, int> local = new();
            List<int> wedges = [];
            List<int> indices = [];
            // Each wedge is stored once per material, and indices point into the part's own wedge
            // list. Triangles (4,7,9),(9,7,2) give wedges [4,7,9,2] and indices [0,1,2,2,1,3].
            foreach (int t in slot.Value) {
                for (int i = 0; i < 3; i++) {
                    int wedge = raw.triWedge[t * 3 + i];
                    if (!local.TryGetValue(wedge, out int li)) {
                        li = wedges.Count;
                        local[wedge] = li;
                        wedges.Add(wedge);
                    }
                    indices.Add(li);
                }
            }
            parts.Add(new MatPart(mat,
                raw.materialTexIdx != null && mat >= 0 && mat < raw.materialTexIdx.Length ? raw.materialTexIdx[mat] : mat,
                raw.materialFlags != null && mat >= 0 && mat < raw.materialFlags.Length ? raw.materialFlags[mat] : 0,
                [.. wedges], [.. indices]));
        }
        _layout[raw] = parts;
        return parts;
    }

    private static double Ms(long t0) => (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;

    /// <summary>A fresh, uncached draw for this actor; the frame's view rides the batch so each
    /// view visits its own draws.</summary>
    private ActorDraw NewDraw(int actorId, string? tex, ActorBlend blend, bool unlit, bool twoSided, bool opacityMasked, int group, bool noSmooth, bool alphaTest, int frameView) {
        ActorDraw draw = new() { ActorId = actorId, Texture = tex, Blend = blend, Unlit = unlit, TwoSided = twoSided, OpacityMasked = opacityMasked, Lod = TexLod.MeshSkin, Group = group, NoSmooth = noSmooth, AlphaTest = alphaTest, FrameView = frameView };
        Draws.Add(draw);
        // Tracked so the next Prepare drops this draw from Draws.
        _ordered.Add(draw);
        return draw;
    }

    /// <summary>One batch per actor, texture, blend and flags: MI slots with different
    /// flags, plus any opacity, stay one draw each</summary>
    private ActorDraw DrawFor(int actorId, string? tex, ActorBlend blend, bool unlit, bool twoSided, bool opacityMasked, int group, bool noSmooth, bool alphaTest, int frameView) {
        (int, string, ActorBlend, bool, bool, bool, int, (bool, bool, int)) key = (actorId, tex!, blend, unlit, twoSided, opacityMasked, group, (noSmooth, alphaTest, frameView));
        if (!_byKey.TryGetValue(key, out ActorDraw? draw)) {
            draw = new ActorDraw { ActorId = actorId, Texture = tex, Blend = blend, Unlit = unlit, TwoSided = twoSided, OpacityMasked = opacityMasked, Lod = TexLod.MeshSkin, Group = group, NoSmooth = noSmooth, AlphaTest = alphaTest, FrameView = frameView };
            _byKey[key] = draw;
            Draws.Add(draw);
        }
        return draw;
    }

    /// <summary>
    /// Actor blend mapping: the resolved blend mode as the pipeline's actor pass key
    /// (<see cref="ActorBlend"/>).
    /// </summary>
    private static ActorBlend BlendOf(ActorFxBlendMode m) => m switch {
        ActorFxBlendMode.Masked => ActorBlend.Masked,             // One-bit alpha
        ActorFxBlendMode.Translucent => ActorBlend.Translucent,
        ActorFxBlendMode.Modulated => ActorBlend.Modulated,
        ActorFxBlendMode.AlphaBlend => ActorBlend.AlphaBlend,
        _ => ActorBlend.Opaque,
    };

    /// <summary>
    /// Texture resolution of one actor slot: the multi-skin slot wins when it names a texture,
    /// else the mesh's own texture on every slot but slot 0, else the actor's skin, then the
    /// mesh's own.
    /// </summary>
    private static string? SlotTexture(in ActorSnapshot a, string? meshTexture, int slot) {
        if (a.MultiSkins != null && slot >= 0 && slot < a.MultiSkins.Count &&
            !string.IsNullOrEmpty(a.MultiSkins[slot]) && a.MultiSkins[slot] != "None") {
            return a.MultiSkins[slot];
        }
        bool fallback = !string.IsNullOrEmpty(meshTexture);
        // Slot 0 tries the actor's Skin before the mesh's texture, while other slots try the
        // mesh's texture first. "None" counts as empty.
        if (slot != 0 && fallback) {
            return meshTexture;
        }
        if (!string.IsNullOrEmpty(a.Skin) && a.Skin != "None") {
            return a.Skin;
        }
        return fallback ? meshTexture : null;
    }

    /// <summary>
    /// One actor's last-resort skin: the last slot that resolves to a texture, handed to the
    /// render rules with the actor's texture and the zone and level environment maps.
    /// </summary>
    private string? FallbackTexture(in ActorSnapshot a, string[]? slotTable) {
        // the last non-empty slot wins
        string? slotTex = null;
        if (slotTable != null) {
            for (int s = 0; s < slotTable.Length; s++) {
                // A later slot that resolves overrides an earlier one, and a null keeps the
                // earlier result.
                slotTex = SlotTexture(in a, string.IsNullOrEmpty(slotTable[s]) ? null : slotTable[s], s) ?? slotTex;
            }
        }
        return RenderRules.MeshFallbackTexture(a.TexturePath, a.ZoneEnvironmentMap, a.LevelEnvironmentMap, slotTex); // → Render/RenderRules.cs
    }

    /// <summary>One mesh's draw job: its inputs, its point buffers and its per-view outputs.</summary>
    private sealed class Job {
        public ActorSnapshot A;
        public UERawSkeletalMesh Raw = null!;
        public string[]? Slots;
        public UEVector[] Pts = null!;
        public UEVector[] Tick = null!;
        public UEVector[]? Own;
        public UEVector[] Draw = null!;
        public UEVector[] Norm = [];
        public int[] ViewIds = [];
        public readonly List<ViewOut> Out = [];
        public UEVector[] Fat = [];
    }

    /// <summary>One view's light terms, fog bytes and triangle order for a job.</summary>
    private sealed class ViewOut {
        public int View;
        public UEVector Eye;
        public int Count;
        public UEActorLighting.ActorInputs In;
        public int[]? Order;
        public bool Fogged;
        public UEActorLighting.Exported[] Lights = new UEActorLighting.Exported[256];
        public readonly List<ActorDraw?> Runs = [];
        public float[] Light = [];
        public float[] Fog = [];
    }
}
