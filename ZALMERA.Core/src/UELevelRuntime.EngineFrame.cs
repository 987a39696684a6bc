using System.Diagnostics;
using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// One level's worth of world state the client runs between frames — the client's ULevel.
/// Engine simulation that exists only to draw the picture lives one layer deeper, in
/// UEWorldFrameProducer; this layer keeps what the level, its actors and collision hash own
/// and what the simulation reads back:
///   - the actor list the interpreter spawns into and destroys out of,
///   - the collision hash the interpreter's move/trace/overlap queries read,
///   - the level BSP state.
/// </summary>
public sealed partial class UELevelRuntime
{
    public int EngineFrameCount { get; private set; }

    public string? LevelPackageName { get; internal set; }  // the level package

    // ---- collision hash bookkeeping: every hashed actor gets a stable handle ----

    (UEVector, UEVector) MeshPrimitiveBox(UEObject actor, UEResourceRef meshRef)
    {
        var fields = MeshHashFieldsOf(meshRef, actor);
        var rotation = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
        return HashBoxes.Mesh(fields.BoundMin, fields.BoundMax, fields.Scale, fields.Origin,
            fields.RotPitch, fields.RotYaw, fields.RotRoll,
            UEInterpreter.AsFloat(actor.GetProp(PK.DrawScale)),
            UEInterpreter.AsVector3(actor.GetProp(PK.Location)),
            UEInterpreter.AsVector3(actor.GetProp(PK.PrePivot)),
            rotation.Pitch, rotation.Yaw, rotation.Roll);
    }

    (UEVector, UEVector) BrushPrimitiveBox(UEObject actor)
    {
        var bounds = BrushBoundsOf(actor);
        var coords = BrushToWorldCoords(actor);
        return HashBoxes.TransformedBox(bounds.BoxMin, bounds.BoxMax, in coords);
    }

    /// <summary>The actor's world box: with `bVisual`, the mesh or brush primitive's box when it has
    /// one; otherwise the box the collision hash files it under.</summary>
    public (UEVector, UEVector) WorldCollisionBox(UEObject? actor, bool bVisual)
    {
        if (actor == null) return (default, default);
        if (bVisual)
        {
            // A mesh takes precedence over a brush when the actor has both.
            if (actor.GetProp(PK.Mesh) is UEResourceRef mesh) return MeshPrimitiveBox(actor, mesh);
            if (actor.GetProp(PK.Brush) is UEModelRef) return BrushPrimitiveBox(actor);
        }
        return HashBoxOf(actor);
    }

    public void HashAddActor(UEObject? actor)
    {
        // Destroyed actors and actors without bCollideActors are never filed, so the handle maps
        // only ever hold colliding actors.
        if (CollisionHash == null || actor == null || actor.Destroyed) return;
        if (!UEInterpreter.ToBool(actor.GetProp(PK.bCollideActors))) return;
        // A handle is minted once per actor and kept, so re-adding after a remove reuses it.
        if (!_hashHandle.TryGetValue(actor, out int handle))
        {
            handle = ++_nextHashHandle;
            _hashHandle[actor] = handle;
            _hashActor[handle] = actor;
        }
        var (min, max) = HashBoxOf(actor);
        CollisionHash.Add(handle, min, max);
        // The location at add time is recorded so a later remove can detect a move made while the
        // actor was still filed.
        _hashColLocation[handle] = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
    }

    public void HashRemoveActor(UEObject? actor)
    {
        if (CollisionHash == null || actor == null || actor.Destroyed) return;
        if (!UEInterpreter.ToBool(actor.GetProp(PK.bCollideActors))) return;
        if (!_hashHandle.TryGetValue(actor, out int handle)) return;
        var location = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
        if (_hashColLocation.TryGetValue(handle, out var hashedAt) && location != hashedAt)
            Log($"collision_hash_warn moved_without_proper_hashing actor={actor.GetProp(PK.Name)} loc={location} colLoc={hashedAt}");
        // Removal computes the box from the actor's current state. The warning above fires when
        // that state has moved away from where the box was filed.
        var (min, max) = HashBoxOf(actor);
        CollisionHash.Remove(handle, min, max);
    }

    /// <summary>Drops every hash entry of an actor being destroyed, wherever it was filed.</summary>
    public void HashRemoveForDestroy(UEObject? actor)
    {
        if (CollisionHash == null || actor == null) return;
        if (!UEInterpreter.ToBool(actor.GetProp(PK.bCollideActors))) return;
        if (!_hashHandle.TryGetValue(actor, out int handle)) return;
        var location = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
        if (_hashColLocation.TryGetValue(handle, out var hashedAt) && location != hashedAt)
            Log($"collision_hash_warn moved_without_proper_hashing actor={actor.GetProp(PK.Name)} loc={location} colLoc={hashedAt}");
        // Removal is by handle rather than by box, so it reaches every entry even after an
        // unhashed move. Unlike the other two paths, this one does not skip actors already flagged
        // Destroyed.
        CollisionHash.RemoveAll(handle);
    }

    public UEConfig Config {
        get {
            ZALMERA.Core.UECoreOwner.Check("UELevelRuntime.Config");
            return _config;
        }
        private set => _config = value;
    }

    /// <summary>The one level actor currently carrying `objectId`, not a destroyed one, or null.</summary>
    public UEObject? FindActorById(int objectId) =>
        ActorsById.TryGetValue(objectId, out var a) && a != null && !a.Destroyed ? a : null;

    internal void SeedPackageObjectNames(IEnumerable<string> names)
    {
        // the package's top-level object names are taken before any spawn mints one
        foreach (var n in names)
            if (!string.IsNullOrEmpty(n)) _occupiedObjectNames.Add(n);
    }

    /// <summary>
    /// The spawn name step: one counter per class per interpreter, starting at 0; a candidate
    /// already taken in this level keeps advancing the counter until free.
    /// </summary>
    internal string MakeUniqueSpawnName(UEInterpreter interp, UClass cls) =>
        MintName((string)((UELib.Core.UObject)cls).Name, () =>
        {
            // The counter advances even when the candidate is rejected as taken, so numbers
            // skipped over a collision are never handed out again for this class.
            int n = interp.ClassUnique.TryGetValue(cls, out var v) ? v : 0;   // the initial 0
            interp.ClassUnique[cls] = n + 1;
            return n;
        });

    /// <summary>
    /// One collision-checked object name minter: nextNumber() gives the number to append; a
    /// candidate that already names an object in this level is minted again with the next number.
    /// </summary>
    internal string MintName(string className, Func<int> nextNumber) =>
        MintObjectName(className, nextNumber, _occupiedObjectNames);

    /// <summary>The object-name cut: the base is the class name with its trailing digit run stripped;
    /// the number is appended and the base truncated to 62 - len(number), so a name never exceeds
    /// 62 characters. A candidate already in `occupied` is minted again with the next number.</summary>
    internal static string MintObjectName(string className, Func<int> nextNumber,
        HashSet<string> occupied)
    {
        int len = className.Length;
        while (len > 0 && char.IsAsciiDigit(className[len - 1])) len--;   // strip trailing digits first
        string baseName = className[..len];
        string candidate;
        do
        {
            var num = nextNumber().ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only the base is cut, never the number. For example, base "Actor" with number "12"
            // gives "Actor12". A 70-character base with number "3" is cut to 61 characters, making
            // 62 in all.
            int cut = Math.Min(baseName.Length, 62 - num.Length);
            candidate = baseName[..cut] + num;
        }
        while (!occupied.Add(candidate));
        return candidate;
    }

    /// <summary>
    /// Initialize Level.Actors, its by-export and by-id indexes from the level's own actors;
    /// two different actors with one export index are rejected.
    /// </summary>
    public void SetActors(IEnumerable<UEObject> actors)
    {
        FirstDeletedCount = 0;
        Actors.Clear();
        Actors.AddRange(actors);
        ActorsByExport.Clear();
        ActorsById.Clear();
        foreach (var a in Actors)
        {
            // A null slot stays in Actors but gets no export and no id entry.
            int exp = a != null ? UEInterpreter.ToInt(a.GetProp(PK.ExportIndex)) : 0;
            if (exp > 0)
            {
                // The same actor listed twice under one export index is accepted; only two
                // distinct objects throw.
                if (ActorsByExport.TryGetValue(exp, out var prior) && !ReferenceEquals(prior, a))
                    throw new InvalidDataException(
                        $"ULevel::Actors: two DIFFERENT actors with ExportIndex {exp}");
                ActorsByExport[exp] = a!;
            }
            // A later actor with the same ObjectId replaces the earlier entry.
            if (a != null) ActorsById[a.ObjectId] = a;
        }
    }

    /// <summary>
    /// Remove destroyed and empty slots from the Actors list, dropping destroyed actors from
    /// ActorsById as well.
    /// </summary>
    void SweepDestroyed()
    {
        // Walking backward keeps RemoveAt from shifting slots that are still to be visited.
        for (int i = Actors.Count - 1; i >= 0; i--)
        {
            var d = Actors[i];
            if (d == null || d.Destroyed)
            {
                if (d != null) ActorsById.Remove(d.ObjectId);
                Actors.RemoveAt(i);
            }
        }
    }

    public void SetReachSpecs(IReadOnlyList<LevelReachSpecRef> reachSpecs)
    {
        // A null list is rejected, and the list is kept as given rather than copied.
        ReachSpecs = reachSpecs ?? throw new ArgumentNullException(nameof(reachSpecs));
    }

    // ---- frame production ----

    /// <summary>The producer that draws the level; setting one binds the level's drawing hooks.</summary>
    public UEWorldFrameProducer? FrameProducer
    {
        get
        {
            ZALMERA.Core.UECoreOwner.Check("UELevelRuntime.FrameProducer");
            return _frameProducer;
        }
        set
        {
            _frameProducer = value;
            if (value != null)
            {
                value.DrawMesh = DrawMeshActor;
                value.MeshRenderBoundingBox = MeshRenderBoundingBox;
                value.MeshLodOf = MeshLodOf;
                value.UpdateMovingBrush = UpdateBrushTracker;
                value.ParticleDensityNow = () => ReadClientParticleDensity(Config);
                value.OcclusionWorldFor = OcclusionWorld;
                value.TexturePolyFlags = TextureFacts.PolyFlagsOfResource;
            }
        }
    }

    public WorldFrame? LatestFrame
    {
        get
        {
            ZALMERA.Core.UECoreOwner.Check("UELevelRuntime.LatestFrame");
            return _latestFrame;
        }
        private set => _latestFrame = value;
    }

    /// <summary>Frames produced inside a tick are numbered downward from -1.</summary>
    public int NextInsideTickFrameNumber() => --_insideTickFrameSeq;

    public bool EngineFrameOwedAfterLoad { get; private set; }

    public WorldStatic? LatestFrameWorld
    {
        get
        {
            ZALMERA.Core.UECoreOwner.Check("UELevelRuntime.LatestFrameWorld");
            return _latestFrameWorld;
        }
        private set => _latestFrameWorld = value;
    }

    // only the first load after the viewport window opens owes an engine frame
    void ArmFirstWindowFrame()
    {
        // This is true only on the first call; every later load owes no frame.
        EngineFrameOwedAfterLoad = !_viewportWindowOpened;
        _viewportWindowOpened = true;
    }

    /// <summary>Keeps the last load-map screen on display for this tick and lets audio run without
    /// a draw.</summary>
    public WorldFrame? HoldLoadMapScreen(int tick)
    {
        // The load screen is used once. Later calls return whatever LatestFrame already holds.
        if (LastLoadMapScreen != null)
        {
            LatestFrame = LastLoadMapScreen;
            // No world static is paired with a load-screen frame.
            LatestFrameWorld = null;
        }
        LastLoadMapScreen = null;
        PresentAudioNoDrawNow?.Invoke(tick);
        return LatestFrame;
    }

    public WorldStatic? LatestWorldStatic { get; private set; }

    /// <summary>
    /// Under ManualPresent only Present() changes what is shown; otherwise the newest frame is
    /// shown live.
    /// </summary>
    public WorldFrame? PresentedFrame => ManualPresent ? _presentedFrame : LatestFrame;

    public float PresentedLevelTime
    {
        get
        {
            ZALMERA.Core.UECoreOwner.Check("UELevelRuntime.PresentedLevelTime");
            return ManualPresent ? _presentedLevelTime : LiveLevelTime();
        }
    }

    // the level info is the first actor; its TimeSeconds is the level clock
    float LiveLevelTime()
    {
        // An empty actor list, or a null first slot, reads as time 0.
        var levelInfo = Actors.Count > 0 ? Actors[0] : null;
        return levelInfo != null ? UEValue.AsFloat(levelInfo.GetProp(PK.TimeSeconds)) : 0f;
    }

    public void Present() => Present(LatestFrame);

    public void Present(WorldFrame? frame)
    {
        _presentedFrame = frame;
        _presentedLevelTime = LiveLevelTime();
    }

    public void PublishWorldStaticForDiagnostics() => PublishWorldStatic(LoadedMapPath);

    void PublishWorldStatic(string? mapPath)
    {
        LatestWorldStatic = mapPath == null ? null : new WorldStatic(mapPath, Bsp?.BuildStaticGeometry());
    }

    public WorldFrame? RunEngineFrame(UEInterpreter interp, int frameNumber, string label) =>
        RunEngineFrame(interp, frameNumber, label, 0f);

    /// <summary>Builds one frame of the level, hands a new frame to audio and, when enabled, runs the
    /// lighting passes (surface lightmaps in the background, the rest on this thread).</summary>
    public WorldFrame? RunEngineFrame(UEInterpreter interp, int frameNumber, string label, float viewportDelta)
    {
        // With no producer, nothing advances: the frame count and the owed-frame flag are left as
        // they are.
        if (FrameProducer == null) return LatestFrame;
        FrameProducer.Console = ViewportConsole;
        FrameProducer.ViewportDelta = viewportDelta;
        EngineFrameCount++;
        EngineFrameOwedAfterLoad = false;
        BindFrameProducerHooks(interp);
        // The flag is true only while Build runs; the finally block clears it even if Build
        // throws.
        _inEngineFrame = true;
        var previous = LatestFrame;
        try
        {
            LatestFrame = FrameProducer.Build(frameNumber, label, Actors, interp, LocalPlayer ?? interp?.PlayerHarry);
            LatestFrameWorld = LatestWorldStatic;
        }
        finally
        {
            _inEngineFrame = false;
        }
        // Audio hears only of a frame object that differs from the previous one.
        if (!ReferenceEquals(LatestFrame, previous)) PresentAudioFrameNow?.Invoke(LatestFrame!);

        LastLightmapMs = 0d;
        if (ComputeSurfaceLightmapsInFrame)
        {
            long started = Stopwatch.GetTimestamp();
            BeginSurfaceLightmaps(out Action? surfaceWork);
            // Surface lightmaps run on the thread pool while the mover, fog and actor-light passes
            // run on this thread.
            Task? surfaceTask = surfaceWork == null ? null : Task.Run(surfaceWork);
            try
            {
                // Mover surface lightmaps are updated only when surface work was begun.
                if (surfaceWork != null) UpdateMoverSurfaceLightmaps();
                UpdateFogMaps();
                UpdateActorLights(interp);
                MoverCoplanarOfTick = MoverCoplanarPieces();
            }
            catch
            {
                // let the background pass finish before the failure propagates
                try { surfaceTask?.Wait(); } catch (AggregateException) { }
                throw;
            }
            // GetResult rethrows a background failure without the AggregateException wrapper.
            surfaceTask?.GetAwaiter().GetResult();
            VerifySurfaceLightmapsSerial();
            long elapsed = Stopwatch.GetTimestamp() - started;
            // Timestamp ticks are converted to milliseconds. For example, 25000 ticks at a
            // Frequency of 10000000 gives 2.5 ms.
            LastLightmapMs = elapsed * 1000d / Stopwatch.Frequency;
            if (ProfileTicks) ProfileLightmapTicks += elapsed;
        }
        // This note is made on every frame, whether or not the lighting passes ran.
        UEWorldFrameProducer.AllocNote("lightmaps");
        return LatestFrame;
    }

    public void BindFrameProducerHooks(UEInterpreter interp)
    {
        var producer = FrameProducer!;
        producer.HighDetailActors = HighDetailActors;
        producer.RenderDeviceCoronas = RenderDeviceCoronas;
        producer.RenderDeviceVolumetricLighting = RenderDeviceVolumetricLighting;
        producer.CoronaLevel = CoronaGeometry();
        producer.CoronaActorsByExport = ActorsByExport;
        producer.MeshCatalog = MeshCatalog;
        producer.DecalSnapshot = SnapshotDecals;
        producer.DrawDecals = DrawFrameDecals;
        producer.BeginDecalFrame = BeginDecalFrame;
        producer.AudioRuntime = this;
        BindParticleLineChecks(interp);
    }

    // bound once per interpreter: the closures read the level's state at call time
    void BindParticleLineChecks(UEInterpreter interp)
    {
        var producer = FrameProducer!;
        // The closures below capture interp, so they are rebound whenever the interpreter differs.
        if (ReferenceEquals(_particleHookInterp, interp) && producer.ParticleFastLineCheckClear != null) return;
        _particleHookInterp = interp;
        producer.PosePoints = EvaluatePosePoints;
        producer.TotalWind = TotalWind;
        producer.ParticleFastLineCheckClear = (end, start) => Bsp != null
            ? Bsp.FastLineCheckClear(end, start)
            : throw new InvalidOperationException("particle bounce: the level model has no BSP");
        producer.ParticleSingleLineCheck = (start, end) =>
        {
            var hit = SingleLineCheck(interp, null, null, start, end, UEVector.zero, 6);
            // The particle sees a level hit only when the trace stopped on a live LevelInfo actor.
            bool hitLevel = hit.Actor != null && !hit.Actor.Destroyed && UEInterpreter.ClassIsA(hit.Actor.Class, "LevelInfo");
            return new UEWorldFrameProducer.ParticleLineHit(hitLevel, hit.Location, hit.Normal);
        };
        producer.CoronaLineClear = (start, end) =>
            !SingleLineCheck(interp, null, null, start, end, UEVector.zero, 6).Blocked;
        producer.CoronaPawnClear = CoronaPawnClear;
    }

    /// <summary>Whether no visible, opaque pawn blocks the line; a pawn whose collision cylinder
    /// holds the start point does not block it.</summary>
    public bool CoronaPawnClear(UEVector start, UEVector end)
    {
        if (CollisionHash == null)
            throw new InvalidOperationException("corona pawn trace: the level has no collision hash");
        foreach (var hit in ActorLineCheck(start, end, UEVector.zero))
        {
            var pawn = hit.Actor;
            // Non-pawns, hidden pawns and pawns with DrawType 0 never block.
            if (!UEInterpreter.ClassIsA(pawn.Class, "Pawn") || UEInterpreter.ToBool(pawn.GetProp(PK.bHidden))
                || UEValue.ToInt(pawn.GetProp(PK.DrawType)) == 0)
                continue;
            int style = UEValue.ToInt(pawn.GetProp(PK.Style));
            object? opacityProp = pawn.GetProp(PK.Opacity);
            // A missing Opacity counts as fully opaque.
            float opacity = opacityProp != null ? UEValue.AsFloat(opacityProp) : 1f;
            // A pawn drawn with any poly flags, or with style 4, never blocks.
            if (MeshTriangleOrder.ActorPolyFlags(style, opacity) != 0 || style == StyleModulated) continue;
            var offset = start - UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
            float radius = UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionRadius));
            float height = UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionHeight));
            // The comparisons are negated so NaN counts as outside, which blocks. For example,
            // with radius 20 an offset of (10,10,0) gives 200 <= 400, so the pawn is skipped. The
            // first other qualifying pawn returns false at once.
            if (!(offset.x * offset.x + offset.y * offset.y <= radius * radius) || !(Math.Abs(offset.z) <= height))
                return false;
        }
        return true;
    }

    // the published static geometry, else one built from the BSP and kept until the BSP changes
    StaticGeometry? CoronaGeometry()
    {
        var published = LatestWorldStatic?.Geometry;
        if (published != null) return published;
        if (Bsp == null) return null;
        // The cached geometry is keyed by BSP reference; a new BSP object forces a rebuild.
        if (!ReferenceEquals(_coronaGeometryBsp, Bsp))
        {
            _coronaGeometryBsp = Bsp;
            _coronaGeometry = Bsp.BuildStaticGeometry();
        }
        return _coronaGeometry;
    }

    // ---- music state read back by the local player's script ----

    public bool ReportMusicFinished(string songPath)
    {
        var player = LocalPlayer;
        if (player == null || player.Destroyed) return false;
        // A finished song clears Song and sets Transition to 1. Starting one sets Transition back
        // to 0.
        player.Props["bSongFinished"] = true;
        player.Props["Song"] = null;
        player.Props["Transition"] = (byte)1;
        return true;
    }

    public void ReportSongFinishedFlag(bool finished)
    {
        var player = LocalPlayer;
        if (player == null || player.Destroyed) return;
        player.Props["bSongFinished"] = finished;
    }

    public void ReportMusicStarted()
    {
        var player = LocalPlayer;
        if (player == null || player.Destroyed) return;
        player.Props["Transition"] = (byte)0;
    }

    public void NoteAudioViewportRestored()
    {
        var player = LocalPlayer;
        if (player == null || player.Destroyed) return;
        // This acts only when a song is set and Transition is 0.
        if (player.GetProp("Song") != null && UEInterpreter.AsByte(player.GetProp("Transition")) == 0)
            player.Props["Transition"] = (byte)1;
    }

    /// <summary>The guard that wraps level work; null restores the default one.</summary>
    public Action<Action, string>? Guard
    {
        get => _guard;
        set
        {
            // The guard is never null after a set, and UELifecycle is given the same one.
            _guard = value ?? DefaultGuard;
            UELifecycle.Guard = _guard;
        }
    }

    void Log(string line) => Journal?.Invoke(line);

    // ---- the level clock: seconds kept as 32.32 fixed point ----

    public void InitializeLevelClock(UEInterpreter interp)
    {
        var level = interp.GetLevelInfo();
        _clockLevel = level;
        _clockFixed = 0L;
        // This zero matches the fixed-point total reset above.
        level.Props["TimeSeconds"] = 0f;
        UpdateTime(level);
    }

    internal void UpdateTime(UEObject? level)
    {
        if (level == null) return;
        // The calendar fields follow LocalTimeSource, not the level clock, so TimeDilation does
        // not affect them.
        var now = LocalTimeSource();
        level.Props["Year"] = now.Year;
        level.Props["Month"] = now.Month;
        level.Props["DayOfWeek"] = (int)now.DayOfWeek;
        level.Props["Day"] = now.Day;
        level.Props["Hour"] = now.Hour;
        level.Props["Minute"] = now.Minute;
        level.Props["Second"] = now.Second;
        level.Props["Millisecond"] = now.Millisecond;
    }

    public bool EmulateLoadStutter { get; internal set; }

    // the next three ticks after a load
    internal void ArmLoadStutter()
    {
        _loadStutterTicksLeft = 3;
    }

    /// <summary>Advances the level clock by the real delta, clamped to [0.005, 0.1] s and scaled by
    /// TimeDilation; returns the scaled delta.</summary>
    public float AdvanceLevelClock(UEInterpreter interp, float realDelta)
    {
        UEInterpreter.InitRunaway();
        // The countdown runs for three ticks whether or not EmulateLoadStutter is set. Only when
        // it is set are short deltas raised to 0.1.
        if (_loadStutterTicksLeft > 0)
        {
            _loadStutterTicksLeft--;
            if (EmulateLoadStutter && realDelta < 0.1f) realDelta = 0.1f;
        }
        float delta = realDelta;
        // The comparisons are negated so NaN takes the low clamp. For example, 0.001 becomes
        // 0.005, 0.2 becomes 0.1, and 0.05 passes through unchanged.
        if (!(delta >= 0.005f)) delta = 0.005f;   // NaN lands here too
        else if (!(delta < 0.1f)) delta = 0.1f;
        var level = interp.GetLevelInfo();
        float dilation = UEInterpreter.AsFloat(level.GetProp(PK.TimeDilation));
        // The returned delta is a float product, while the clock below adds the same product
        // computed in double.
        float scaled = delta * dilation;
        // If the level info object changed, the clock is reset to zero before this tick's delta is
        // added.
        if (!ReferenceEquals(_clockLevel, level)) InitializeLevelClock(interp);
        // Time is accumulated as 32.32 fixed point and TimeSeconds is derived from the running
        // total, so float rounding is not compounded tick by tick. For example, delta 0.016 at
        // dilation 1 adds (long)(0.016 * 2^32) = 68719476. The sum is checked, so an overflow
        // throws OverflowException instead of wrapping.
        _clockFixed = checked(_clockFixed + (long)((double)delta * dilation * 4294967296.0));
        level.Props["TimeSeconds"] = (float)(_clockFixed / 4294967296.0);
        UpdateTime(level);
        return scaled;
    }

    internal float LevelClockSeconds => (float)(_clockFixed / 4294967296.0);

    public long LevelClockFixed => _clockFixed;

    public void RestoreLevelClock(UEObject level, long clockFixed)
    {
        _clockLevel = level;
        _clockFixed = clockFixed;
    }

    public bool LevelTicked { get; private set; }
    public int FirstDeletedCount { get; private set; }

    // ============================================================
    //  surface-indexed decal store and node -> surface map
    // ============================================================

    List<SurfDecal> SurfDecals(int surf)
    {
        EnsureDecalStore();
        // Reading a surface creates an empty list for it if none exists.
        if (!_surfDecals!.TryGetValue(surf, out var list))
            _surfDecals[surf] = list = new List<SurfDecal>();
        return list;
    }

    // the store belongs to one BSP: rebuilt lazily when absent or when the BSP changed
    void EnsureDecalStore()
    {
        // A new BSP drops every stored decal and the node map with them.
        if (ReferenceEquals(_surfDecalsBsp, Bsp) && _surfDecals != null) return;
        _surfDecalsBsp = Bsp;
        _surfDecals = new Dictionary<int, List<SurfDecal>>();
        _surfNodes = null;
    }

    /// <summary>
    /// The BSP nodes whose surface is `surf`, in node order.
    /// </summary>
    public IReadOnlyList<int> SurfNodeList(int surf)
    {
        EnsureDecalStore();
        if (_surfNodes == null)
        {
            // one walk per BSP
            _surfNodes = new List<int>[Bsp!.ParseTables.Surfs.Length];
            for (int n = 0; n < Bsp.NodeCount; n++)
            {
                int sid = Bsp.NodeSurf(n);
                if (sid < 0 || sid >= _surfNodes.Length) continue;   // node without a valid surface
                (_surfNodes[sid] ??= new List<int>()).Add(n);
            }
        }
        return surf < _surfNodes.Length ? (_surfNodes[surf] ?? (IReadOnlyList<int>)Array.Empty<int>())
                                        : Array.Empty<int>();
    }

    /// <summary>
    /// Every stored decal with its surface and list index, surfaces ascending.
    /// </summary>
    public IEnumerable<(int Surf, int Idx, SurfDecal D)> AllSurfDecals()
    {
        if (_surfDecals != null)
        {
            // store bound to a different BSP (map advance): no decals from the old one
            if (!ReferenceEquals(_surfDecalsBsp, Bsp)) yield break;
            // Sorting a copy of the keys makes the order ascending and independent of dictionary
            // order.
            var keys = new List<int>(_surfDecals.Keys);
            keys.Sort();
            foreach (var s in keys)
            {
                var list = _surfDecals[s];
                for (int i = 0; i < list.Count; i++) yield return (s, i, list[i]);
            }
        }
    }

    /// <summary>
    /// The key is the identity key, then the object path, then the name. Other types give null, and
    /// null keys compare equal, so textureless decals group together.
    /// </summary>
    static string? TextureKey(object? t) =>
        t is UEResourceRef r ? r.IdentityKey ?? r.ObjectPath ?? r.Name : (t as UELib.Core.UObject)?.GetPath();

    /// <summary>Attach path: insert a decal for `self` on `surf` (grouped by Actor.Texture, LIFO
    /// within a texture) and record the surface in self's SurfList.</summary>
    UELevelRuntime.SurfDecal NewSurfDecal(UEObject self, int surf)
    {
        var list = SurfDecals(surf);
        string? key = TextureKey(self.GetProp(PK.Texture));
        var d = new UELevelRuntime.SurfDecal { Actor = self };
        // ahead of the first decal with the same texture, else at the end
        int at = list.Count;
        // For example, with textures [A,B,A], a new A goes to index 0, giving [A*,A,B,A]. A new C
        // is appended at the end.
        for (int i = 0; i < list.Count; i++) if (TextureKey(list[i].Actor.GetProp(PK.Texture)) == key) { at = i; break; }
        list.Insert(at, d);
        var sl = self.GetProp(PK.SurfList) as System.Collections.IList;
        // SurfList is created on first attach. Attaching twice to one surface records the surface
        // twice.
        if (sl == null) { sl = new List<object?>(); self.Props["SurfList"] = sl; }
        sl.Add(surf);
        return d;
    }

    /// <summary>Whether `surf` is in the actor's SurfList.</summary>
    static bool InSurfList(UEObject self, int surf)
    {
        if (self.GetProp(PK.SurfList) is not System.Collections.IList l) return false;
        foreach (var s in l) if (UEValue.ToInt(s) == surf) return true;
        return false;
    }

    /// <summary>
    /// Client.Decals, resolved from the config's ViewportManager section; a config that names no
    /// ViewportManager is an error rather than a default.
    /// </summary>
    static bool ClientDecalsEnabled(UEConfig? config)
    {
        // A null config also lands in this throw.
        string? viewportSection = config?.ResolveSection("System", "Engine.Engine.ViewportManager");
        if (viewportSection == null)
            throw new InvalidOperationException("AttachDecal: the config does not name ViewportManager — no Client.Decals gate");
        string? decals = config!.Get("System", viewportSection, "Decals");
        // Only "True" enables decals, matched case-insensitively with surrounding whitespace
        // ignored. A missing key reads as off.
        return decals != null && string.Equals(decals.Trim(), "True", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Less-than as the x87 compare branch reads it: true when either operand is NaN.</summary>
    static bool X87Lt(float a, float b) => !(a >= b);
    static bool X87Le(float a, float b) => !(a > b);           // a <= b, true when either is NaN

    // ---- vector helpers in a fixed operation order

    static float Dot(UEVector a, UEVector b) => a.z * b.z + a.y * b.y + a.x * b.x;   // z, y, x accumulation order
    static UEVector Sub(UEVector a, UEVector b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    static UEVector Add(UEVector a, UEVector b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    static UEVector Mul(UEVector a, float s) => new(a.x * s, a.y * s, a.z * s);
    static float SizeSq(UEVector v) => v.x * v.x + v.y * v.y + v.z * v.z;

    /// <summary>Normalizes `v` through its reciprocal length; a squared size below 1e-8 (or NaN)
    /// returns `v` unchanged.</summary>
    static UEVector NormalizeLoose(UEVector v)
    {
        float d = SizeSq(v);
        if (X87Lt(d, 1E-8f)) return v;
        // The reciprocal is taken in double from a float square root, then narrowed. For example,
        // (3,4,0) gives d = 25 and inv = 0.2, so the result is (0.6,0.8,0).
        float inv = (float)(1.0 / (float)Math.Sqrt(d));
        return new(inv * v.x, inv * v.y, inv * v.z);
    }

    /// <summary>Where the line from `from` through `to` meets the plane through `basePt` with
    /// normal `n`.</summary>
    static UEVector PlanePoint(UEVector from, UEVector to, UEVector basePt, UEVector n)
    {
        float toDot = Dot(Sub(basePt, from), n);
        float fromDot = Dot(Sub(to, from), n);
        return Add(from, Mul(Sub(to, from), toDot / fromDot));
    }
}
