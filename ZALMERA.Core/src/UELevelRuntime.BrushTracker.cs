/*
 * Keeps the level's mover brushes in step with the BSP tracker, and answers geometry and collision
 * questions for occlusion and the collision hash. CreateBrushTracker registers each tracked Mover
 * brush with a new tracker and records which tracker surface belongs to which mover and link slot.
 * It then runs one update over all actors. UpdateBrushTracker updates for a single mover only when
 * the tracker host reports it moved, and DeleteBrushTracker clears the surface maps.
 * MoverCoplanarPieces and LevelCoplanarPieces cut coplanar polygons and cache them against the
 * tracker's update count or the geometry instance. The remaining members read render-device
 * settings, resolve mesh and brush bounds, and maintain the collision hash tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UELib.Core;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        #region Native tracker (UnBsp.cpp:1827-2492)

        /// <summary>
        /// A null or destroyed actor is rejected before any property is read; otherwise the actor
        /// needs a non-null Brush, a class derived from Brush, and bStatic false.
        /// </summary>
        private static bool TrackedBrush(UEObject a) =>
            a != null && !a.Destroyed && a.GetProp(PK.Brush) is not null
            && UEInterpreter.ClassIsA(a.Class, "Brush") && !UEInterpreter.ToBool(a.GetProp(PK.bStatic));

        /// <summary>
        /// Tracker models are cached per brush export index, so every mover whose Brush names the
        /// same export gets the same model instance; CreateBrushTracker relies on that to detect
        /// shared brushes.
        /// </summary>
        public HeadlessBspModel.TrackedBrushModel TrackedBrushModelOf(UEObject a)
        {
            var mr = (UEModelRef)a.GetProp(PK.Brush);
            if (!_trackedBrushModels.TryGetValue(mr.ExportIndex, out var m))
            {
                // The UPolys reference comes from the brush model's parse tables, loaded through
                // BrushModelOf, which also throws when no map path is set.
                int polysRef = BrushModelOf(a).ParseTables.PolysRef;
                if (polysRef <= 0)
                {
                    throw new System.IO.InvalidDataException(
                        $"mover {a.GetProp(PK.Name)}: the brush has no UPolys (Polys={polysRef}) — nothing for the tracker to insert");
                }
                // Polygons are read straight from the map file at the UPolys export, not from the
                // parsed brush model.
                _trackedBrushModels[mr.ExportIndex] = m = new(
                    HeadlessBspModel.ReadPolys(_brushMapPath!, polysRef));
            }
            return m;
        }
        /// <summary>
        /// Copies the actor list into a new object array, so the tracker works on a snapshot of the
        /// list at the time of the call.
        /// </summary>
        private IReadOnlyList<object> TrackerActors()
        {
            var l = new object[Actors.Count];
            for (int i = 0; i < l.Length; i++) l[i] = Actors[i];
            return l;
        }

        /// UnBsp.cpp:2286-2419, plus the link-slot mapping the cut helpers need.
        internal void CreateBrushTracker()
        {
            // Both surface maps are rebuilt from empty, so links left by an earlier tracker cannot
            // point to an old mover.
            _trackerSurfOwner.Clear();
            _trackerSurfShared.Clear();
            // Holds the last link array seen for each model, so a second mover on the same model
            // can be detected.
            var earlier = new System.Collections.Generic.Dictionary<
                HeadlessBspModel.TrackedBrushModel, int[]>();
            var bsp = Bsp ?? throw new System.InvalidOperationException(
                "GNewBrushTracker: the level has no model (Level->Model)");
            // The tracker host is created once and reused by every later tracker and update.
            _trackerHost ??= new TrackerHost(this);
            var nt = bsp.CreateTracker();
            foreach (var a in Actors)
            {
                if (!TrackedBrush(a)) continue;
                // Every tracked brush must be a Mover; a non-static brush of any other class stops
                // construction with an exception.
                if (!UEInterpreter.ClassIsA(a.Class, "Mover"))
                {
                    // Cast<AMover> fails: GError of Engine.dll.c:237903-237906.
                    throw new System.InvalidOperationException($"GNewBrushTracker: Cast of {a.GetProp(PK.Name)} to Mover failed (GError, Engine.dll.c:237903-237906)");
                }
                // Each mover gets fixed SavedPos and SavedRot values and bAssimilated false before
                // its brush enters the tracker.
                a.Props["SavedPos"] = new UEVector(-1f, -1f, -1f);
                a.Props["SavedRot"] = new UERotator(123, 456, 789);
                a.Props["bAssimilated"] = false;
                var m = TrackedBrushModelOf(a);
                // m.Link is read after setup: each entry is a tracker surface, and its index is
                // the link slot mapped back to this actor.
                nt.SetupActorBrush(m, UEInterpreter.ToBool(a.GetProp(PK.bSpecialLit)));
                for (int l = 0; l < m.Link.Length; l++)
                    _trackerSurfOwner[m.Link[l]] = (a, l);
                // When two movers use one model, the surfaces recorded for both are marked shared,
                // because the model's Link array no longer tells them apart; OcclusionWorld's
                // SourceOf throws for these surfaces.
                if (earlier.TryGetValue(m, out var prev))
                { _trackerSurfShared.UnionWith(prev); _trackerSurfShared.UnionWith(m.Link); }
                // A copy is stored because a later SetupActorBrush on the same model can rewrite
                // m.Link.
                earlier[m] = (int[])m.Link.Clone();
            }
            // Construction is finished before the first update, which passes no single mover and
            // the full actor snapshot, at 64-bit FPU precision.
            nt.FinishConstruction();
            nt.Update<FpuPc64>(null, TrackerActors(), _trackerHost);
        }

        internal void DeleteBrushTracker()
        {
            _trackerSurfOwner.Clear();
            _trackerSurfShared.Clear();
            // Surface decals are dropped before the tracker itself is deleted; a level without a
            // model only clears the maps.
            DropTrackerSurfDecals();
            Bsp?.DeleteTracker();
        }

        /// Assimilate (UnBsp.cpp:2209-2245).
        internal bool UpdateBrushTracker(UEObject mover)
        {
            // Returns false with no tracker, for an untracked actor, or when the host reports no
            // movement; it returns true only after an update has run.
            var nt = Bsp?.Tracker;
            if (nt == null || !TrackedBrush(mover)) return false;
            if (!_trackerHost!.Moved(mover)) return false;
            // The update precision follows the frame producer: 24-bit inside the fast-math window,
            // 64-bit otherwise.
            if (UEWorldFrameProducer.FastMathWindow)
                nt.Update<FpuPc24>(mover, null, _trackerHost);
            else nt.Update<FpuPc64>(mover, null, _trackerHost);
            return true;
        }
        public Dictionary<(int, int), List<UEVector[]>> MoverCoplanarOfTick
        {
            get
            {
                // Each read first runs the core owner check under this property's name.
                ZALMERA.Core.UECoreOwner.Check("UELevelRuntime.MoverCoplanarOfTick");
                return _moverCoplanarOfTick;
            }
            private set => _moverCoplanarOfTick = value;
        }

        /// The mover cut: each tracker node of a resting mover is followed back
        /// through its predecessor chain, cut, grouped by owning brush and link
        /// slot, and moved into the brush's local coordinates.  The result is
        /// cached until the tracker updates or another mover starts moving.
        public Dictionary<(int, int), List<UEVector[]>> MoverCoplanarPieces()
        {
            var model = Bsp;
            var nt = model?.Tracker;
            // Without a tracker, a new empty dictionary is returned, and the cache is left
            // untouched.
            if (nt == null) return new();
            // Object ids of moving tracked brushes, in actor order, form part of the cache key.
            var moved = new List<int>();
            foreach (var a in Actors)
                if (TrackedBrush(a) && _trackerHost!.Moved(a)) moved.Add(a.ObjectId);
            // A cache hit needs the same tracker instance, the same update count and the same
            // moved ids in the same order; callers then share one dictionary instance.
            if (_cutCache != null && ReferenceEquals(_cutTracker, nt) &&
                _cutUpdates == nt.Updates && moved.SequenceEqual(_cutMoved)) return _cutCache;
            // The cache fields point at the result before it is filled, and the dictionary is
            // filled in place below.
            var result = new Dictionary<(int, int), List<UEVector[]>>();
            _cutTracker = nt;
            _cutUpdates = nt.Updates;
            _cutMoved = moved;
            _cutCache = result;
            // Nodes below LoadedNodeCount come from the loaded level; nodes from there up to
            // LiveNodeCount were added by the tracker.
            int initial = model.LoadedNodeCount, total = model.LiveNodeCount;
            var prev = _cutPrev;
            prev.Clear();
            // Maps each node named by the out value n back to the node that names it, for static
            // nodes and owned tracker nodes. If two nodes name the same target, the later index
            // wins.
            for (int i = 0; i < total; i++)
                if (i < initial || nt.NodeOwner(i) != null)
                {
                    model.LiveNode(i, out _, out _, out _, out _, out _, out _, out _,
                        out _, out _, out _, out _, out _, out int n, out _, out _, out _, out _);
                    if (n >= 0) prev[n] = i;
                }
            var pieces = new Dictionary<
                (int, int), List<(int Node, List<UEVector[]>)>>();
            var ownerOf = new Dictionary<(int, int), UEObject>();
            var chain = new List<int>();
            var polys = new List<CoplanarOcclusion.ChainNode>();
            for (int i = initial; i < total; i++)
            {
                // Only tracker nodes with a UEObject owner are considered.
                if (nt.NodeOwner(i) is not UEObject a) continue;
                model.LiveNode(i, out _, out _, out _, out _, out _, out _, out _,
                    out int link, out _, out _, out _, out _, out _, out _, out int numVrt,
                    out _, out _);
                // A node is skipped when the low byte of its vertex count is under 3, when its
                // link has no registered mover, or when its owner is moving now.
                if ((numVrt & 0xFF) < 3 || !_trackerSurfOwner.TryGetValue(link, out var own) ||
                    _trackerHost!.Moved(a)) continue;
                // The group key pairs the node owner's id with the link slot recorded for the
                // surface.
                var key = (a.ObjectId, own.Slot);
                List<UEVector[]>? cut = null;
                if (prev.ContainsKey(i))
                {
                    chain.Clear();
                    // The walk adds predecessors from nearest to farthest, and the count limit
                    // stops it on a cycle. Example: prev {9→5, 5→2} from i=9 gives [5,2], reversed
                    // to [2,5], then 9 is appended to give [2,5,9].
                    for (int j = i; prev.TryGetValue(j, out int p) && chain.Count <= total; j = p) chain.Add(p);
                    chain.Reverse();
                    chain.Add(i);
                    polys.Clear();
                    foreach (int nd in chain) polys.Add(ChainNodeOf(model, nd));
                    // The last chain entry, the node itself, is cut against the nodes before it.
                    cut = CoplanarOcclusion.Later(polys, chain.Count - 1, null);
                }
                // Every kept node joins its group, with null standing for an uncut node.
                if (!pieces.TryGetValue(key, out var list)) pieces[key] = list = [];
                list.Add((i, cut));
                // An owner is recorded only when a group has at least one cut node, so all-uncut
                // groups are dropped in the loop below.
                if (cut != null) ownerOf[key] = a;
            }
            foreach (var ((actorId, slot), members) in pieces)
            {
                if (!ownerOf.TryGetValue((actorId, slot), out var owner)) continue;
                // All pieces of a group go through the owner's brush-to-local transform.
                var toLocal = BrushToLocalCoords(owner);
                var list = new List<UEVector[]>();
                foreach (var (node, cut) in members)
                {
                    // An uncut node contributes its whole polygon as a single piece.
                    var pcs = cut ?? [ChainNodeOf(model, node).Poly];
                    foreach (var pc in pcs)
                    {
                        var w = new UEVector[pc.Length];
                        for (int i = 0; i < pc.Length; i++) w[i] = toLocal.TransformPoint(pc[i]);
                        list.Add(w);
                    }
                }
                result[(actorId, slot)] = list;
            }
            return result;
        }
        private CoplanarOcclusion.ChainNode ChainNodeOf(
            HeadlessBspModel m, int node)
        {
            // Reads the node's first three outputs as a point, plus zone, plane, surface index,
            // vertex-pool start and vertex count.
            m.LiveNode(node, out var bx, out var by, out var bz, out _,
                out _, out _, out _, out int iSurf,
                out int zone, out int plane, out _, out _,
                out _, out int iVertexPool, out int numVrt, out _, out _);
            // Only the low byte of the vertex count is the number of vertices.
            numVrt &= 0xFF;
            // Fewer than three vertices or an out-of-range surface gives a node with no polygon
            // and zero flags.
            if (numVrt < 3 || iSurf < 0 || iSurf >= m.SurfCount)
                return new(null, new UEVector(bx, by, bz), zone, plane, 0);
            var poly = new UEVector[numVrt];
            // Vertex v is the point at vertex-pool entry iVertexPool+v.
            for (int v = 0; v < numVrt; v++)
                poly[v] = m.LivePoint(m.LiveVertex(iVertexPool + v));
            // The flags combine the surface's own poly flags with its texture's flags.
            return new(poly, new UEVector(bx, by, bz), zone, plane,
                m.Surf(iSurf).PolyFlags | SurfTexturePolyFlags(iSurf));
        }
        #endregion

        internal static int ReadClientParticleDensity(UEConfig? config)
        {
            // ParticleDensity belongs to the ViewportManager configuration object;
            // a missing ini value reads as 0.
            var s = config?.ResolveSection("System", "Engine.Engine.ViewportManager")
                ?? throw new System.InvalidOperationException(
                    "ParticleDensity: the config does not name ViewportManager");
            // A missing config or unresolved section throws before any value is read. A present
            // value is trimmed before parsing, so " 3 " gives 3, and a non-integer value throws.
            return config?.Get("System", s, "ParticleDensity") is string iniDensity
                ? int.TryParse(iniDensity.Trim(), out int density)
                    ? density
                    : throw new System.InvalidOperationException($"ParticleDensity \"{iniDensity}\" — not an integer")
                : 0;
        }
        internal void CreateBrushTrackerUnlessEntry() {
            // Only the extension-less file name is compared, case-insensitively, so any directory
            // holding Entry.* is skipped; a null path compares as "" and still builds the tracker.
            if (System.IO.Path.GetFileNameWithoutExtension(LoadedMapPath ?? "")
                .Equals("Entry", System.StringComparison.OrdinalIgnoreCase)) return;
            CreateBrushTracker();
        }
        public IReadOnlyDictionary<int, List<UEVector[]>>? LevelCoplanarPieces
        {
            get
            {
                // Without static world geometry there is nothing to compute, and null is returned.
                if (LatestWorldStatic?.Geometry is not { } g) return null;
                // The result is recomputed only when the geometry instance changes; back and
                // near-back pieces are filled as side outputs of the same call.
                if (!ReferenceEquals(g, _coplanarFor))
                {
                    _coplanarBack = [];
                    _coplanarNearBack = [];
                    _coplanar = CoplanarOcclusion.Compute(
                        g, s => g.Surfaces[s].PolyFlags | SurfTexturePolyFlags(s),
                        new CoplanarOcclusion.Stats(), _coplanarBack, _coplanarNearBack);
                    _coplanarFor = g;
                }
                return _coplanar;
            }
        }

        public IReadOnlyDictionary<int, List<UEVector[]>>? LevelCoplanarBackPieces
            => LevelCoplanarPieces == null ? null : _coplanarBack;

        public IReadOnlyDictionary<int, List<UEVector[]>>? LevelCoplanarNearBackPieces
            => LevelCoplanarPieces == null ? null : _coplanarNearBack;

        internal int SurfTexturePolyFlags(int surf)
        {
            var model = Bsp;
            // The per-surface cache is emptied whenever Bsp is a different model instance, because
            // surface indexes refer to one model.
            if (!ReferenceEquals(model, _surfTexModel))
            { _surfTexModel = model; _surfTexFlags.Clear(); }
            if (_surfTexFlags.TryGetValue(surf, out int f)) return f;
            var mr = model!.MaterialOfSurf(surf);
            // A surface with no material, or a texture whose facts can't be read, caches 0.
            f = mr is null ? 0 : TextureFacts.Read(mr)?.PolyFlags ?? 0;
            _surfTexFlags[surf] = f;
            return f;
        }
        internal UEOcclusionWorld OcclusionWorld(UEInterpreter interp, UEObject player)
        {
            // A single occlusion world instance is reused; each call overwrites its fields, and
            // the delegates capture the model current at this call.
            var o = _occlusionWorld;
            var model = o.Bsp = Bsp;
            o.ZoneActor = z =>
            {
                var za = model?.RawZoneActors;
                // A zone index outside the raw table, or an entry of 0 or less, gives no zone
                // actor; an export missing from the lookup also gives null.
                return za is null || z < 0 || z >= za.Length || za[z] <= 0 ? null
                    : ActorsByExport.GetValueOrDefault(za[z]);
            };
            // Actors[0] is used only if it is a LevelInfo; otherwise the method throws below,
            // after the earlier fields have already been set.
            var li = Actors.Count > 0 ? Actors[0] : null;
            o.LevelInfo = li is not null && UEInterpreter.ClassIsA(li.Class, "LevelInfo") ? li : null;
            o.Level = interp?.XLevel;
            o.ShowFlags = UEValue.ToInt(player.GetProp(PK.ShowFlags));
            o.RendMap = UEValue.ToInt(player.GetProp(PK.RendMap));
            o.SpanBased = ReadSpanBased;
            o.Shiny = ReadShinySurfaces;
            o.TexturePolyFlags = SurfTexturePolyFlags;
            // Static surfaces are identified by surface index. A tracker surface maps to (-1,
            // mover id, slot), and throws when several movers share it or no mover owns it.
            o.SourceOf = surf => model is null || !model.SurfIsDynamic(surf)
                ? new ViewSource(surf)
                : _trackerSurfShared.Contains(surf)
                    ? throw new System.NotSupportedException($"tracker surface {surf}: brush shared by several movers (FPoly.iLink overwritten) — the child frame's mover is undefined")
                    : _trackerSurfOwner.TryGetValue(surf, out var own)
                        ? new ViewSource(-1, own.Actor.ObjectId, own.Slot)
                        : throw new InvalidOperationException($"tracker surface {surf} without an owning mover");
            // Unlike SourceOf, the mover comes from the node's owner, and only the slot comes from
            // the surface map, so shared brush models still resolve here.
            o.PolyOf = (surf, node) => model is null || !model.SurfIsDynamic(surf)
                ? new ViewSource(surf)
                : model.Tracker!.NodeOwner(node) is UEObject a
                    && _trackerSurfOwner.TryGetValue(surf, out var own)
                    ? new ViewSource(-1, a.ObjectId, own.Slot)
                    : throw new InvalidOperationException(
                        $"tracker node {node} (surface {surf}) without an owning mover");
            // Each call is counted in WarpGenerateCalls before the zone's Generate event runs; it
            // needs an interpreter.
            o.Generate = za =>
            {
                if (interp is null)
                    throw new InvalidOperationException($"Generate: warp zone {za.GetProp(PK.Name)} needs the other side, but the event executor was not passed");
                WarpGenerateCalls++;
                UELifecycle.CallEvent(interp, za, "Generate");
            };
            if (o.LevelInfo is not { } levelInfo)
                throw new InvalidOperationException(
                    "OccludeBsp: assert Actors(0)->IsA(ALevelInfo) — Level->Actors[0] is not a LevelInfo");
            o.TimeSeconds = UEValue.AsFloat(levelInfo.GetProp(PK.TimeSeconds));
            return o;
        }
        internal bool ReadSpanBased()
        {
            // A software device takes the span path; a hardware device takes
            // the per-poly path.  Any other device is rejected.
            var device = Config?.ResolveSection("System", RenderDeviceRef);
            // The comparison is exact against the resolved device class name; a missing config
            // gives a null device and throws.
            return device switch
            {
                "SoftDrv.SoftwareRenderDevice" => true,
                HardwareRenderDevice => false,
                _ => throw new System.IO.InvalidDataException($"RenDev.SpanBased: device flags of '{device}' not read from its DLL"),
            };
        }
        internal bool ReadShinySurfaces()
        {
            // A resolved name that is empty or still equals RenderDeviceRef counts as not
            // configured and throws.
            string renderDeviceName = Config?.ResolveSection("System", RenderDeviceRef) is { Length: > 0 } value && value != RenderDeviceRef
                ? value
                : throw new System.IO.InvalidDataException("RenDev.ShinySurfaces: the configuration does not name GameRenderDevice");
            // The value is true only for "True" after trimming, case-insensitive; any other
            // non-empty text is false, and a missing or empty key throws.
            return Config.Get("System", renderDeviceName, "ShinySurfaces") is { Length: > 0 } raw
                ? string.Equals(raw.Trim(), "True", System.StringComparison.OrdinalIgnoreCase)
                : throw new System.IO.InvalidDataException($"RenDev.ShinySurfaces: the device section '{renderDeviceName}' has no ShinySurfaces key");
        }
        private void EnsureMeshBounds(UEResourceRef meshRef, UEObject? actor, string what)
        {
            // The mesh loader is created once, on first use, and kept for later calls.
            if (_meshBounds is null)
            {
                if (_brushMapPath is null)
                    throw new InvalidOperationException(
                        $"{what} before the world was loaded " +
                        $"actor={actor?.GetProp(PK.Name)} mesh={meshRef.Name} — call " +
                        $"LoadWorldGeometry (or SetBrushSource) first, or set the matching hook");
                // The System directory sits beside the map's parent directory. Example:
                // "Game/Maps/X.unr" gives "Game/Maps", then "Game", then "Game/System".
                string systemDir = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(_brushMapPath)) ?? "", "System");
                _meshBounds = new(systemDir);
            }
        }
        private (int index, int span) BoneLookupOf(UEResourceRef meshRef, UEObject? actor, string boneName)
        {
            // A set bone lookup hook replaces the skeleton search entirely.
            if (BoneLookupHook is not null) return BoneLookupHook(meshRef, boneName);
            var bones = RefSkeletonOf(meshRef, actor);
            // The first bone matching case-insensitively wins, and its NumChildren is returned as
            // the span.
            for (int i = 0; i < bones.Length; i++)
                if (bones[i].Name.Equals(boneName, StringComparison.OrdinalIgnoreCase)) return (i, bones[i].NumChildren);
            // FindBoneIndex's miss value.
            return (-1, 0);
        }
        private UERefBone[] RefSkeletonOf(UEResourceRef meshRef, UEObject? actor)
        {
            EnsureMeshBounds(meshRef, actor, "skeletal RefSkeleton");
            return _meshBounds!.GetRefSkeleton(meshRef.Name, meshRef.ObjectPath);
        }
        // Native UMesh::GetMeshPrimitiveLocalBox body (UnGame.cpp:430-512), including
        // its early 1×1×1 box for skeletal meshes.
        public (UEVector Min, UEVector Max) MeshPrimitiveLocalBox(UEObject actor)
        {
            var meshRef = (UEResourceRef)actor.GetProp(PK.Mesh)!;
            // Hash fields may come from the hook, but the skeletal test always goes through the
            // mesh loader, so the loader is created here regardless.
            var m = MeshHashFieldsOf(meshRef, actor);
            EnsureMeshBounds(meshRef, actor, "UBox body: CollideType=3 mesh actor");
            bool skeletal = _meshBounds!.IsSkeletal(meshRef.Name, meshRef.ObjectPath);
            // A missing DrawScale counts as 1.
            var drawScale = actor.GetProp(PK.DrawScale);
            return CylinderExtent.MeshCollisionLocalBox(m.BoundMin, m.BoundMax,
                m.Scale, m.Origin, drawScale is null ? 1f : UEInterpreter.AsFloat(drawScale), skeletal);
        }
        public Hp1MeshHashFields MeshHashFieldsOf(UEResourceRef meshRef, UEObject actor)
        {
            // A set hook bypasses the mesh loader for hash fields.
            if (MeshHashFieldsHook is not null)
                return MeshHashFieldsHook(meshRef);
            EnsureMeshBounds(meshRef, actor, "collision hash: CollideType=3 mesh actor");
            return _meshBounds!.GetHashFields(meshRef.Name, meshRef.ObjectPath);
        }
        /// SetCollision — collision action (UnGame.cpp:609-634).  Removes the
        /// actor from the world grid while the flags change.
        public void SetCollision(UEObject? self, bool? collideActors, bool? blockActors, bool? blockPlayers)
        {
            // A null actor is ignored. Each null flag keeps its current value, re-stored as a
            // bool, between the remove and the re-add in the hash.
            if (self is null) return;
            HashRemoveActor(self);
            self.Props["bCollideActors"] = collideActors ?? UEInterpreter.ToBool(self.GetProp(PK.bCollideActors));
            self.Props["bBlockActors"] = blockActors ?? UEInterpreter.ToBool(self.GetProp(PK.bBlockActors));
            self.Props["bBlockPlayers"] = blockPlayers ?? UEInterpreter.ToBool(self.GetProp(PK.bBlockPlayers));
            HashAddActor(self);
        }
        /// SetCollisionSize — collision action (UnGame.cpp:594-600).
        public void SetCollisionSize(UEObject? self, float radius, float height, float? width = null)
        {
            if (self is null) return;
            // A null width keeps the current width; the width is written before the actor leaves
            // the hash, while radius and height are written while it is out.
            self.Props["CollisionWidth"] = width ?? UEInterpreter.AsFloat(self.GetProp(PK.CollisionWidth));
            HashRemoveActor(self);
            self.Props["CollisionRadius"] = radius;
            self.Props["CollisionHeight"] = height;
            HashAddActor(self);
        }
        public HeadlessBspModel BrushModelOf(UEObject brushActor)
        {
            // A set hook bypasses the map loader; otherwise each export is loaded once from the
            // map file and cached by index.
            if (BrushModelHook is not null) return BrushModelHook(brushActor);
            if (brushActor.GetProp(PK.Brush) is not UEModelRef mr)
                throw new NotSupportedException(
                    $"brush model missing actor={brushActor.GetProp(PK.Name)} " +
                    $"class={((UELib.Core.UObject?)brushActor.Class)?.Name}");
            if (_brushMapPath is null)
                throw new InvalidOperationException(
                    "brush model requested before LoadWorldGeometry — the frontend must load the world geometry before any brush trace");
            if (!_brushModels.TryGetValue(mr.ExportIndex, out var m))
                _brushModels[mr.ExportIndex] = m = HeadlessBspModel.LoadModelExport(
                    _brushMapPath, mr.ExportIndex);
            return m;
        }
        // --- Collision hash surface (Actor.cpp:545-907) -----------------------
        /// Handle -> actor translation. A handle with no actor means a hash
        /// maintenance point is missing.
        public UEObject HashActor(int handle)
        {
            if (!_hashActor.TryGetValue(handle, out var a))
                throw new KeyNotFoundException(
                    $"collision hash: handle {handle} has no actor (a hash maintenance point is missing)");
            return a;
        }
        /// Live link count of an actor's handle — 0 while the actor sits
        /// outside the replica.
        public int HashLinkCount(UEObject? actor) =>
            actor is not null && CollisionHash is { } ch && _hashHandle.TryGetValue(actor, out int handle)
                ? ch.LinkCount(handle) : 0;
        /// Stage-0 setup — insertion order load-bearing, levels differ. A throw
        /// during insertion undoes the partial work: the replica is discarded
        /// and its actor/location tables are restored, so a retry starts clean.
        public void InitCollisionHash()
        {
            // Runs at most once while a hash exists. Every live actor is validated first, which
            // can rewrite its collision size before insertion; validation sits outside the try, so
            // its changes are not rolled back.
            if (CollisionHash is not null) return;
            foreach (var a in Actors)
                if (a is { Destroyed: false }) ValidateActorCollision(a, postLoad: true);
            // Copies of the handle, actor and location tables and the next handle are taken so a
            // failed insertion can restore them.
            var handles = new Dictionary<UEObject, int>(_hashHandle);
            var actors = new Dictionary<int, UEObject>(_hashActor);
            var locations = new Dictionary<int, UEVector>(_hashColLocation);
            int nextHandle = _nextHashHandle;
            CollisionHash = new();
            try
            {
                // Only live actors with bCollideActors are inserted, in actor-list order.
                foreach (var a in Actors)
                    if (a is not null && !a.Destroyed && UEInterpreter.ToBool(a.GetProp(PK.bCollideActors)))
                        HashAddActor(a);
            }
            catch
            {
                CollisionHash = null;
                _hashHandle.Clear();
                foreach (var kv in handles) _hashHandle[kv.Key] = kv.Value;
                _hashActor.Clear();
                foreach (var kv in actors) _hashActor[kv.Key] = kv.Value;
                _hashColLocation.Clear();
                foreach (var kv in locations) _hashColLocation[kv.Key] = kv.Value;
                _nextHashHandle = nextHandle;
                throw;
            }
        }
        /// Normalized bbox of the hash box — Actor.cpp:577-606.
        public (UEVector Min, UEVector Max) HashBoxOf(UEObject actor)
        {
            var loc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
            float cr = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionRadius));
            float ch = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionHeight));
            float cw = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionWidth));
            var rot = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
            // A Mesh kind without a resource reference falls through to the plain cylinder box.
            switch (UEPrimitive.Resolve(actor))
            {
                case UEPrimitiveKind.Mesh when actor.GetProp(PK.Mesh) is UEResourceRef meshRef:
                    return MeshPrimitiveBox(actor, meshRef);
                case UEPrimitiveKind.Brush:
                    return BrushPrimitiveBox(actor);
                case UEPrimitiveKind.OrientedCylinder:
                    return HashBoxes.OrientedLocalBox(cr, cr, ch, loc, rot.Pitch, rot.Yaw, rot.Roll);
                case UEPrimitiveKind.Box:
                    // A box uses its width when non-zero and otherwise the radius, so radius 40
                    // with width 0 gives half-extents 40, 40 and the height.
                    return HashBoxes.OrientedLocalBox(cr, cw != 0f ? cw : cr, ch, loc, rot.Pitch, rot.Yaw, rot.Roll);
            }
            return HashBoxes.Cylinder(loc, cr, ch, cw);
        }
        public UEVector GetCylinderExtent(UEObject actor)
            => CylinderExtentOf(actor.GetProp, actor, actor.GetProp(PK.Name));
        public UEVector GetCylinderExtentOfTemplate(UClass cls)
        {
            // Mesh and Brush are read as class default resources, and every other name as a class
            // default scalar; no actor instance is passed.
            object? Get(string n) => n is "Mesh" or "Brush"
                ? UEObject.ClassDefaultResource(cls, n)
                : UEObject.ClassDefaultScalar(cls, n);
            return CylinderExtentOf(Get, null, $"default {((UELib.Core.UObject?)cls)?.Name}");
        }
        // Actor.cpp:845-888 is literal: mesh before brush for every object,
        // brush fallback after a missing mesh.
        private UEVector CylinderExtentOf(Func<string, object?> get, UEObject? actor, object? who)
        {
            float radius = UEInterpreter.AsFloat(get("CollisionRadius"));
            float height = UEInterpreter.AsFloat(get("CollisionHeight"));
            int collideType = UEInterpreter.ToInt(get("CollideType"));
            // Collide type ColEnum3 tries the mesh first. Only when Mesh is not a resource
            // reference does it fall back to the brush.
            if (collideType == (int)CollideType.ColEnum3 && get("Mesh") is UEResourceRef meshRef)
            {
                var m = MeshHashFieldsOf(meshRef, actor!);
                var (localMin, localMax) = CylinderExtent.MeshLocalBox(m.BoundMin, m.BoundMax,
                    m.Scale, m.Origin, UEInterpreter.AsFloat(get("DrawScale")));
                return CylinderExtent.FromLocalBox(localMin, localMax);
            }
            if (collideType == (int)CollideType.ColEnum3 && get("Brush") is { } brushObj)
            {
                // A ColEnum3 brush must be a model ref with bounds known by export; anything else
                // throws.
                if (brushObj is not UEModelRef brushModel
                    || !BrushBoundsByExport.TryGetValue(brushModel.ExportIndex, out var b))
                    throw new NotSupportedException(
                        $"GetCylinderExtent: CollideType 3 brush without model bounds actor={who}");
                return CylinderExtent.FromLocalBox(b.BoxMin, b.BoxMax);
            }
            // For ColEnum2, a zero width falls back to the radius. Example: radius 20, width 0,
            // height 30 gives (20, 20, 30).
            if (collideType == (int)CollideType.ColEnum2)
            {
                float w = UEInterpreter.AsFloat(get("CollisionWidth"));
                return new(radius, w != 0f ? w : radius, height);
            }
            return new(radius, radius, height);
        }
        public void ValidateActorCollision(UEObject actor, bool postLoad)
        {
            // PostLoadValidateActors, Level.cpp:114-142.
            if (UEInterpreter.ToInt(actor.GetProp(PK.CollideType)) != (int)CollideType.ColEnum3) return;
            // During post-load, an actor with neither brush nor mesh keeps its sizes.
            if (postLoad && actor.GetProp(PK.Brush) is null && actor.GetProp(PK.Mesh) is null) return;
            // Actor.cpp:878-886 reruns the exact GetCylinderExtent branch order.
            UEVector ext;
            switch (UEPrimitive.Resolve(actor))
            {
                case UEPrimitiveKind.Mesh when actor.GetProp(PK.Mesh) is UEResourceRef meshRef:
                    var m = MeshHashFieldsOf(meshRef, actor);
                    var (localMin, localMax) = CylinderExtent.MeshLocalBox(m.BoundMin, m.BoundMax,
                        m.Scale, m.Origin, UEInterpreter.AsFloat(actor.GetProp(PK.DrawScale)));
                    ext = CylinderExtent.FromLocalBox(localMin, localMax);
                    break;
                case UEPrimitiveKind.Brush:
                    var brushBounds = BrushBoundsOf(actor);
                    ext = CylinderExtent.FromLocalBox(brushBounds.BoxMin, brushBounds.BoxMax);
                    break;
                default:
                    // Other primitive kinds keep their stored collision sizes.
                    return;
            }
            // The radius is the larger horizontal extent, and the width takes the same value.
            // Example: extent (10, 25, 40) gives radius 25, width 25 and height 40.
            float radius = ext.y > ext.x ? ext.y : ext.x;
            actor.Props["CollisionWidth"] = radius;
            actor.Props["CollisionRadius"] = radius;
            actor.Props["CollisionHeight"] = ext.z;
        }
    }
}
