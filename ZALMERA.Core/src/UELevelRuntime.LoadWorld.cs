/*
 * Loads and tears down a level's world, runs the level's start-up script phases, and answers world
 * queries from script: pawn jump simulation, line traces against the BSP and colliding actors,
 * base finding, spot adjustment and texture tracing. LoadWorld builds the geometry, then the actor
 * list, then the collision hash, and calls ResetWorld on any failure. ResetWorld clears all of
 * that state, but only when called with the interpreter that bound the LevelInfo. Traces go
 * through MultiLineCheck, which merges a BSP hit with actor hits from the collision hash into one
 * list sorted by fraction. SingleLineCheck then returns the first hit that its trace flags accept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    /// <summary>
    /// Steps the pawn along its jump trajectory in tenth-second moves, applying
    /// the zone's gravity, fluid friction and zone velocity, until it lands on a
    /// walkable surface, enters water or gives up (then it is moved back to the
    /// entry location). Returns the location reached; with
    /// <paramref name="bRestoreToEntry"/> the pawn is put back at its entry
    /// location afterwards.
    /// </summary>
    internal UEVector JumpLanding(UEInterpreter interp, UEObject pawn,
                                  UEVector velocity, bool bRestoreToEntry)
    {
        // Captured before any move so a give-up, or bRestoreToEntry, can far-move the pawn back
        // here.
        UEVector entryLocation = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));

        // Set by landing on a walkable normal, entering water, or giving up; the give-up check at
        // the bottom of the loop still runs in the iteration that set it.
        bool shutdown = false;
        int moves = 0;

        while (!shutdown)
        {
            // The zone is re-read every step because the previous move may have carried the pawn
            // into another zone with different gravity and friction.
            UEObject zone = ZoneOf(pawn, "Region");
            if (zone == null)
                throw new NotSupportedException(
                    "jumpLanding without a zone — shipped dereferences Region.Zone unconditionally (19680), so this state cannot be reached in " +
                    $"the original: pawn={pawn?.GetProp(PK.Name)}");

            UEVector gravity = UEInterpreter.AsVector3(zone.GetProp(PK.ZoneGravity));
            UEVector zoneVelocity = UEInterpreter.AsVector3(zone.GetProp(PK.ZoneVelocity));
            float fluidFriction = UEInterpreter.AsFloat(zone.GetProp(PK.ZoneFluidFriction));
            // Test-only trace hook; when it is null nothing is recorded.
            JumpTraceForTest?.Add(JumpTraceStep.Iteration(gravity, zoneVelocity, fluidFriction, zone));

            // Worked step: fluidFriction 2 gives damping 0.8, so velocity.z 100 with gravity.z
            // -950 becomes 80 + (-95) = -15. The exact float/double casts in this block fix where
            // rounding happens, so reordering them changes the trajectory.
            double damping = 1.0 - 0.1f * (double)fluidFriction;
            float gravityStepX = 0.1f * gravity.x;
            float gravityStepY = 0.1f * gravity.y;
            double gravityStepZ = 0.1f * (double)gravity.z;
            velocity = new UEVector(
                (float)(velocity.x * damping) + gravityStepX,
                (float)(velocity.y * damping) + gravityStepY,
                (float)((float)(velocity.z * damping) + gravityStepZ));

            // The zone's own velocity is added only to the displacement, not stored in velocity;
            // with velocity.z -15 and zone velocity 0, delta.z is -1.5.
            UEVector delta = new UEVector(
                (velocity.x + zoneVelocity.x) * 0.1f,
                (velocity.y + zoneVelocity.y) * 0.1f,
                (float)(((double)velocity.z + zoneVelocity.z) * 0.1f));

            // One MoveCheck is shared by every move in this step, including the slide and two-wall
            // moves.
            MoveCheck check = new MoveCheck();
            ReachHit hit = JumpMove(interp, pawn, delta, check);

            // Entering water ends the jump at once, whatever the hit was; ZoneOrStop throws rather
            // than treating a missing zone as dry land.
            if (UEInterpreter.ToBool(ZoneOrStop(pawn, "Region", "jumpLanding after the move").GetProp(PK.bWaterZone)))
            {
                shutdown = true;
            }
            else if (hit.Time < 1f)
            {
                // A blocking normal with z above 0.7 counts as a floor and ends the jump where the
                // pawn stands.
                if (hit.Normal.z > 0.7f)
                {
                    shutdown = true;
                }
                else
                {
                    // Slide along the blocking surface for the rest of the step.
                    UEVector hitNormal = hit.Normal;
                    // Projects delta onto the plane of the blocking surface and scales it by the
                    // unused part of the step (1 - hit.Time).
                    double dot = (double)delta.y * hitNormal.y + (double)hitNormal.x * delta.x + (double)delta.z * hitNormal.z;
                    double remaining = 1.0 - hit.Time;
                    double slideX = (delta.x - dot * hitNormal.x) * remaining;
                    float slideY = (float)((delta.y - (float)(hitNormal.y * dot)) * remaining);
                    float slideZ = (float)((delta.z - (float)(dot * hitNormal.z)) * remaining);
                    UEVector slide = new UEVector((float)slideX, slideY, slideZ);

                    // The slide is only tried when it does not point back against the intended
                    // move (non-negative dot product with delta).
                    if ((double)delta.y * slideY + (double)delta.z * slideZ + slideX * delta.x >= 0.0)
                    {
                        hit = JumpMove(interp, pawn, slide, check);
                        if (hit.Time < 1f)
                        {
                            // Landing on the slide's surface sets shutdown, but the two-wall
                            // adjustment and its extra move below still run in this step.
                            if (hit.Normal.z > 0.7f)
                                shutdown = true;
                            // The second wall's normal and the first wall's normal are both passed
                            // so the slide can be bent along the crease between them.
                            TwoWallAdjust(SafeNormal(delta), ref slide, hit.Normal, hitNormal, hit.Time);
                            hit = JumpMove(interp, pawn, slide, check);
                            if (hit.Normal.z > 0.7f)
                                shutdown = true;
                        }
                    }
                }
            }

            // Counted after every step whether or not anything was hit.
            moves++;
            double speedSquared = (double)velocity.z * velocity.z + (double)velocity.y * velocity.y;
            speedSquared += (double)velocity.x * velocity.x;

            int zoneNumber = UEInterpreter.ToInt((pawn.GetProp(PK.Region) as UEObject)?.GetProp(PK.ZoneNumber));
            // Keep stepping only while the pawn's zone number is non-zero, at most 36 moves have
            // been made and speed squared stays at or below 2,500,000; `continue` skips the reset,
            // and the loop ends anyway if the pawn has already landed.
            if (zoneNumber != 0 && moves <= 35 && !(speedSquared > 2500000.0))
                continue;

            // Giving up returns the pawn to its entry location, so the landing reported below is
            // then the entry location itself.
            JumpFarMove(interp, pawn, entryLocation);
            shutdown = true;
        }

        // Read before the optional restore so the caller gets the landing point even when the pawn
        // is moved back.
        UEVector landing = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
        if (bRestoreToEntry)
            JumpFarMove(interp, pawn, entryLocation);

        return landing;
    }

    /// <summary>
    /// Looks up the zone of the named region and throws when it is absent, so callers never read a
    /// missing zone as a false flag; `where` only labels the message.
    /// </summary>
    private UEObject ZoneOrStop(UEObject actor, string region, string where)
    {
        UEObject zone = ZoneOf(actor, region);
        if (zone == null)
            throw new NotSupportedException(
                $"{where}: {region}.Zone is missing on {actor?.GetProp(PK.Name)}. " +
                "Shipped dereferences this zone unconditionally, so such a state never occurs in the original, and \"no zone\" must not be treated as a negative answer");
        return zone;
    }

    /// <summary>
    /// Every jump move goes through here so each step is recorded with its delta and hit.
    /// </summary>
    private ReachHit JumpMove(UEInterpreter interp, UEObject pawn, UEVector delta, MoveCheck rec)
    {
        ReachHit hit = ReachMoveActor(interp, pawn, delta, rec);
        RecordJumpStep("move", delta, in hit, pawn);
        return hit;
    }

    /// <summary>
    /// The move back is recorded as a full-time hit with a zero normal, since FarMove reports no
    /// hit of its own.
    /// </summary>
    private void JumpFarMove(UEInterpreter interp, UEObject pawn, UEVector dest)
    {
        FarMove(interp, pawn, dest, true, true);
        ReachHit hit = new ReachHit(1f, UEVector.zero, null);
        RecordJumpStep("farmove", dest, in hit, pawn);
    }

    /// <summary>
    /// Returns 1 when a jump toward <paramref name="dest"/> is worth taking:
    /// the landing zone is not a harmful one and the jump ends more than 8
    /// units closer to the destination; otherwise 0.
    /// </summary>
    internal int FindBestJump(UEInterpreter interp, UEObject self,
                              UEVector dest, UEVector velocity,
                              bool bRestoreToEntry)
    {
        // Captured so the distance check measures from where the jump started and the pawn can be
        // restored.
        UEVector entryLocation = UEInterpreter.AsVector3(self.GetProp(PK.Location));
        float jumpZ = UEInterpreter.AsFloat(self.GetProp(PK.JumpZ));
        UEVector newVelocity = SuggestJumpVelocity(self, dest, jumpZ);
        // Restore is off here because the zone and location checks below must read the pawn at its
        // landing spot.
        JumpLanding(interp, self, newVelocity, false);

        int result = 0;
        // Pain and damage type come from the foot region, while water is read from the pawn's main
        // region.
        var footRegion = ZoneOrStop(self, "FootRegion", "FindBestJump gate");
        bool painZone = UEInterpreter.ToBool(footRegion.GetProp(PK.bPainZone));
        bool sameDamageType = SameDamageType(footRegion, self);
        bool canSwim = UEInterpreter.ToBool(self.GetProp(PK.bCanSwim));
        bool waterZone = UEInterpreter.ToBool(ZoneOrStop(self, "Region", "FindBestJump gate").GetProp(PK.bWaterZone));

        JumpTraceForTest?.Add(JumpTraceStep.Gate(painZone, sameDamageType, canSwim, waterZone));

        // A pain zone is acceptable only when its damage type matches the pawn's; water is
        // acceptable only for a pawn that can swim.
        bool gatePassed = (!painZone || sameDamageType) && (canSwim || !waterZone);
        if (gatePassed)
        {
            // Example: 200 units from the destination before the jump and 150 after gives 50 > 8,
            // so the result is 1.
            float fallDistance = (float)Math.Sqrt(Squared3(dest - entryLocation));
            double landDistance = Math.Sqrt(Squared3(dest - UEInterpreter.AsVector3(self.GetProp(PK.Location))));
            if (fallDistance - landDistance > 8.0)
                result = 1;
        }

        // Restores only after all the checks above have read the landing state.
        if (bRestoreToEntry)
            JumpFarMove(interp, self, entryLocation);

        return result;
    }

    /// <summary>
    /// Squared length summed in double, z then y then x; the order fixes the rounding of the sum.
    /// </summary>
    private static double Squared3(UEVector v)
        => (double)v.z * v.z + (double)v.y * v.y + (double)v.x * v.x;

    /// <summary>
    /// Sends the level start-up events to every actor not yet script-initialized, in a fixed order:
    /// PreBeginPlay, BeginPlay, the zone pass, PostBeginPlay, then SetInitialState.
    /// </summary>
    public void RunLoadedLevelLifecycle(UEInterpreter interp)
    {
        // Re-evaluated for each actor in each sweep, so an actor destroyed or initialized by an
        // earlier event is skipped from then on.
        bool Eligible(UEObject actor)
            => actor != null && !actor.Destroyed && !UEInterpreter.ToBool(actor.GetProp(PK.bScriptInitialized));

        void EventSweep(string phase)
        {
            Log("phase " + phase + " begin");
            // Actors.Count is read on every pass, so actors appended during a sweep are visited in
            // that same sweep.
            for (int i = 0; i < Actors.Count; i++)
            {
                // Progress fires for every slot, including the ones skipped below.
                LoadProgress?.Invoke();
                UEObject actor = Actors[i];
                if (!Eligible(actor))
                    continue;
                UELib.Core.UFunction function = interp.FindEventFunction(actor, phase);
                // Actors whose class has no handler for this event are skipped silently.
                if (function is null)
                    continue;
                int exportIndex = UEInterpreter.ToInt(actor.GetProp(PK.ExportIndex));
                Log($"event {phase} actor={exportIndex}:{actor.GetProp(PK.Name)}:{((UELib.Core.UObject)actor.Class)?.Name} " +
                    $"begin candidates={LifecycleCandidatesHook?.Invoke(function)}");
                interp.Invoke(actor, function, Array.Empty<object>());
                Log($"event {phase} actor={exportIndex} end " +
                    $"destroyed={actor.Destroyed.ToString().ToLowerInvariant()}");
            }
            Log("phase " + phase + " end");
        }

        // The local functions only run after this check, so a null interpreter fails before any
        // event is sent.
        if (interp == null)
            throw new ArgumentNullException(nameof(interp));

        EventSweep("PreBeginPlay");
        EventSweep("BeginPlay");
        // Zones are assigned after BeginPlay and before PostBeginPlay, so PostBeginPlay handlers
        // see each actor's zone.
        LoadedLevelZonePass(interp);
        EventSweep("PostBeginPlay");
        EventSweep("SetInitialState");
    }

    /// <summary>
    /// Places each eligible actor in the zone at its current location, using the same eligibility
    /// test as the event sweeps.
    /// </summary>
    private void LoadedLevelZonePass(UEInterpreter interp)
    {
        Log("phase SetActorZone begin");
        for (int i = 0; i < Actors.Count; i++)
        {
            UEObject actor = Actors[i];
            if (actor != null && !actor.Destroyed && !UEInterpreter.ToBool(actor.GetProp(PK.bScriptInitialized)))
                SetActorZone(interp, actor, UEInterpreter.AsVector3(actor.GetProp(PK.Location)), true, true);
        }
        Log("phase SetActorZone end");
    }

    /// <summary>
    /// Runs the ParticleFX init step on every live actor and logs how many took it.
    /// </summary>
    public void RunInitExecutionPass(UEInterpreter interp)
    {
        int particleFxCount = 0;
        foreach (UEObject actor in Actors)
        {
            if (actor != null && !actor.Destroyed && InitExecutionActor(actor))
                particleFxCount++;
        }
        Log($"phase init_execution particlefx={particleFxCount}");
    }

    /// <summary>
    /// Returns false without side effects for actors that are not ParticleFX; otherwise the init
    /// call is bracketed by tap calls with true before it and false after it.
    /// </summary>
    public static bool InitExecutionActor(UEObject actor)
    {
        if (!UEInterpreter.ClassIsA(actor.Class, "ParticleFX"))
            return false;
        ParticleInitTap?.Invoke(actor, true);
        UEWorldFrameProducer.ParticleFxInitExecution(actor);
        ParticleInitTap?.Invoke(actor, false);
        return true;
    }

    public string LoadedMapPath => _brushMapPath;

    /// <summary>
    /// Records which interpreter and LevelInfo are bound; ResetWorld later accepts teardown only
    /// from this interpreter.
    /// </summary>
    internal void NoteBoundWorldLevelInfo(UEInterpreter interp, UEObject level)
    {
        _boundInterp = interp;
        _boundLevel = level;
    }

    public UEObject BoundWorldLevelInfo => _boundLevel;

    /// <summary>
    /// A pending package name is used once and then cleared; otherwise the file name without its
    /// extension is used, so "Maps/Foo.unr" gives "Foo".
    /// </summary>
    private string TakeLevelPackageName(string mapPath)
    {
        string packageName = _pendingLevelPackage ?? Path.GetFileNameWithoutExtension(mapPath);
        _pendingLevelPackage = null;
        return packageName;
    }

    public List<UEActorGraphLoader.ActorEntry> LoadWorld(string mapPath, UEInterpreter interp, IEnumerable<UEObject> extraActors = null)
    {
        if (interp == null)
            throw new ArgumentNullException(nameof(interp));

        // Set before the try block so that ResetWorld on failure releases this level's package.
        LevelPackageName = TakeLevelPackageName(mapPath);
        try
        {
            // Geometry must come first: LoadWorldGeometry refuses to run once a collision hash
            // exists.
            LoadWorldGeometry(mapPath);
            List<UEActorGraphLoader.ActorEntry> entries = UEActorGraphLoader.Load(mapPath, interp, this);
            var actors = new List<UEObject>(entries.Count);
            foreach (UEActorGraphLoader.ActorEntry entry in entries)
                actors.Add(entry.Runtime);
            if (extraActors != null)
            {
                // Extra actors are appended after the loaded ones, skipping nulls and any already
                // in the list.
                foreach (UEObject extra in extraActors)
                {
                    if (extra != null && !actors.Contains(extra))
                        actors.Add(extra);
                }
            }
            // The actor list is installed before the collision hash is built, since the hash is
            // initialized over these actors.
            SetActors(actors);
            InitCollisionHash();
            // The captured URL's map name is preferred; otherwise the file name, with its
            // extension, is used.
            ApplyLoadMapLevelEnterText(_capturedUrl?.Map ?? Path.GetFileName(mapPath));
            return entries;
        }
        catch
        {
            // Any failure tears the partially built world down before the exception is rethrown.
            ResetWorld(interp);
            throw;
        }
    }

    /// <summary>
    /// A null name does nothing; classes released with the package are also removed from the
    /// interpreter and frame producer caches when those exist.
    /// </summary>
    private void ReleaseMapPackage(string packageName, UEInterpreter interp)
    {
        if (packageName == null)
            return;
        HashSet<UELib.Core.UClass> released = UEClassRegistry.Shared?.ReleaseLevelPackage(packageName);
        if (released != null)
        {
            interp?.ForgetReleasedClasses(released);
            FrameProducer?.ForgetReleasedClasses(released);
        }
    }

    /// <summary>
    /// Releases the saved map's package unless it names the current level, compared
    /// case-insensitively, so the live level's classes stay loaded.
    /// </summary>
    public void ReleaseRefusedSaveMap(string savedMap, UEInterpreter interp)
    {
        if (!string.Equals(savedMap, LevelPackageName, StringComparison.OrdinalIgnoreCase))
            ReleaseMapPackage(savedMap, interp);
    }

    /// <summary>
    /// Empties every piece of world state so another map can be loaded; when a LevelInfo was bound,
    /// only the binding interpreter may call this.
    /// </summary>
    public void ResetWorld(UEInterpreter interp = null)
    {
        if (_boundLevel != null && interp == null)
            throw new ArgumentNullException(nameof(interp),
                "this world bound LevelInfo to the interpreter — teardown without the interpreter would lose ownership without removing the binding");
        if (_boundLevel != null && !ReferenceEquals(interp, _boundInterp))
            throw new ArgumentException(
                "teardown by a foreign interpreter: this world bound LevelInfo to ANOTHER one — the release would go to a non-owner, and the binding would remain forever",
                nameof(interp));

        // Local copies are taken because the fields are cleared before the LevelInfo is handed
        // back to the interpreter at the end.
        UEObject boundLevel = _boundLevel;
        UEInterpreter boundInterp = _boundInterp;
        // After the checks above, this is true exactly when a LevelInfo was bound.
        bool ownsSpawnLog = boundLevel != null && interp != null && ReferenceEquals(interp, boundInterp);
        _boundLevel = null;
        _boundInterp = null;

        Actors.Clear();
        ActorsByExport.Clear();
        ActorsById.Clear();
        _occupiedObjectNames.Clear();
        // Runs even with a null interpreter; then only the frame producer, if present, drops the
        // released classes.
        ReleaseMapPackage(LevelPackageName, interp);
        LevelPackageName = null;
        if (ownsSpawnLog)
            interp.SpawnLog.Clear();
        FrameProducer?.ResetForNewLevel();

        Bsp = null;
        PublishWorldStatic(null);
        // Clearing the hash is what allows LoadWorldGeometry to run again; the handle maps and the
        // handle counter are reset with it so new handles start from 0.
        CollisionHash = null;
        _hashHandle.Clear();
        _hashActor.Clear();
        _hashColLocation.Clear();
        _nextHashHandle = 0;
        BrushBoundsByExport = new Dictionary<int, BrushBounds>();
        _brushMapPath = null;
        _brushModels.Clear();
        _trackedBrushModels.Clear();
        _meshBounds = null;
        ReachSpecs = Array.Empty<LevelReachSpecRef>();
        TextureFacts.Reset();
        _traceTextureObjects.Clear();
        _animChannels.Clear();
        _skelCache.Clear();
        _clockLevel = null;
        _clockFixed = 0;
        LevelTicked = false;

        // Done last, after all world state referring to the level has been cleared.
        interp?.ReleaseWorldLevelInfo(boundLevel);
    }

    /// <summary>
    /// Loads BSP, brush bounds and reach specs for a map and publishes the static world; it refuses
    /// to run while a collision hash from an earlier world exists.
    /// </summary>
    public void LoadWorldGeometry(string mapPath)
    {
        if (string.IsNullOrEmpty(mapPath))
            throw new ArgumentException("map path required", nameof(mapPath));
        if (CollisionHash != null)
            throw new InvalidOperationException(
                "LoadWorldGeometry after InitCollisionHash: the existing collision hash and its handle maps belong to the previous world. " +
                "Tear the world down before loading another one — reloading geometry underneath a live hash is not a supported transition.");

        Bsp = HeadlessBspModel.Load(mapPath);
        SetBrushSource(mapPath, HeadlessBspModel.LoadModelBounds(mapPath));
        SetReachSpecs(HeadlessBspModel.LoadReachSpecs(mapPath));
        PublishWorldStatic(mapPath);
    }

    /// <summary>
    /// Both arguments are required; changing the source drops cached brush models and traced
    /// texture objects, which belong to the previous map.
    /// </summary>
    public void SetBrushSource(string mapPath, Dictionary<int, BrushBounds> bounds)
    {
        _brushMapPath = mapPath ?? throw new ArgumentNullException(nameof(mapPath));
        BrushBoundsByExport = bounds ?? throw new ArgumentNullException(nameof(bounds));
        _brushModels.Clear();
        // Texture facts are rooted at the parent of the map's folder, so "/game/Maps/X.unr" gives
        // "/game".
        TextureFacts.SetSource(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(mapPath) ?? ".", "..")), mapPath);
        _traceTextureObjects.Clear();
    }

    /// <summary>
    /// Both URL natives throw when no level URL has been set instead of returning an empty value.
    /// </summary>
    public string LocalUrlNative()
    {
        if (LastUrl == null)
            throw new InvalidOperationException("GetLocalURL: level URL not set (level not loaded)");
        return LastUrl.String();
    }

    public string UrlMapNative()
    {
        if (LastUrl == null)
            throw new InvalidOperationException("GetURLMap: LastURL not set (level not loaded)");
        return LastUrl.Map;
    }

    /// <summary>
    /// Arguments are: [0] the end point, [1] an optional start that defaults to the caller's
    /// location, [2] an output slot for surface flags, and [3] the decal request, which is refused.
    /// </summary>
    public object TraceTextureNative(UEInterpreter interp, UEFrame frame, object[] args)
    {
        // The frame's context object is preferred over the frame's own object as the trace origin.
        UEObject self = frame?.Context ?? frame?.Object;
        UEVector end = args != null && args.Length > 0 ? UEInterpreter.AsVector3(args[0]) : UEVector.zero;
        UEVector start = args != null && args.Length > 1 && args[1] != null
            ? UEInterpreter.AsVector3(args[1])
            : UEInterpreter.AsVector3(self?.GetProp(PK.Location));

        if (args != null && args.Length > 3 && UEInterpreter.ToBool(args[3]))
            throw new NotSupportedException(
                "STOP: TraceTexture(bTraceDecals=true) — shipped walks Surf->Decals (Engine.dll 0x1037ad4a-0x1037af06), and this branch is not ported (D-40). " +
                "Across the campaign none of the 4 calls asks for it; if it was asked for, this is a new route, and answering with the surface texture would be a silent substitution");
        if (Bsp == null)
            throw new InvalidOperationException("TraceTexture before the world BSP is loaded");

        // The flag output is zeroed before tracing so a miss or an unresolved surface reports 0.
        if (args != null && args.Length > 2)
            args[2] = 0;

        BspHit hit = Bsp.TraceWorldLine(start, end);
        if (!hit.Blocked)
            return null;

        UEVector hitLocation = hit.Location;
        // A negative surface index means the hit node gave no surface; the result is then null
        // with flags left at 0.
        int surf = Bsp.BspNode(hit.Node, hitLocation, hit.Normal, 0f, null);
        if (surf < 0)
            return null;

        SurfMaterialRef material = Bsp.SurfaceMaterial(surf);
        UETextureFacts facts = material == null ? null : TextureFacts.Read(material);
        // Flags are the surface's own flags OR'd with the texture's poly flags, when its facts
        // were read.
        if (args != null && args.Length > 2)
            args[2] = Bsp.SurfFlags(surf) | (facts != null ? facts.PolyFlags : 0);
        if (material == null)
            return null;
        return TextureObject(interp, material, facts);
    }

    public int TraceTextureObjectCount => _traceTextureObjects.Count;

    /// <summary>
    /// One texture object per material identity key is kept for the life of the world, so repeated
    /// traces return the same object.
    /// </summary>
    private UEObject TextureObject(UEInterpreter interp, SurfMaterialRef material, UETextureFacts facts)
    {
        string key = material.IdentityKey;
        if (_traceTextureObjects.TryGetValue(key, out UEObject texture))
            return texture;

        texture = new UEObject { Interp = interp, Class = UEClassRegistry.Shared.Find("Texture") };
        texture.Props["Name"] = new UEName(material.Name);
        texture.Props["FootstepSound"] = facts.FootstepSound;
        _traceTextureObjects[key] = texture;
        return texture;
    }

    /// <summary>
    /// Turns a BSP hit at fraction `time` into an actor-trace end point 5 units past the world hit
    /// and returns that point's share of the full segment. Example (pc24): distance 100 and time
    /// 0.5 give 105 * 0.5 / 100.0001, about 0.525. veryClose is set when time is under 0.01 and
    /// distance under 30.
    /// </summary>
    internal static float MultiLineWorldFactor(UEVector start, UEVector end, UEVector worldLoc, float time, bool pc24,
                                               out UEVector actorEnd, out bool veryClose)
    {
        X87Ext X(float v) => X87Ext.From(v);
        X87Ext R(X87Ext v) => X87Ext.Round64(v);

        if (pc24)
        {
            UEVector toWorld = worldLoc - start;
            float distance = UEVector.Size24(toWorld.x, toWorld.y, toWorld.z);
            float factor = (distance + 5f) * time / (distance + 0.0001f);
            float clamped = 1f > factor ? factor : 1f;
            actorEnd = start + (end - start) * clamped;
            veryClose = !(time >= 0.01f) && !(distance >= 30f);
            return clamped;
        }

        // The non-pc24 path repeats the same formula on X87Ext values, rounding with Round64 after
        // each operation; the Fcom flag test chooses between factor87 and 1.
        X87Ext distance87 = X87Ext.Sqrt64(X87Ext.From(DistSq87(worldLoc, start).ToDouble()));
        X87Ext factor87 = X87Ext.Div64(R(R(distance87 + X(5f)) * X(time)), R(distance87 + X(0.0001f)));
        float scale = (X87Ext.Fcom(X(1f), factor87) & 65) == 0 ? factor87.ToFloat() : 1f;
        X87Ext deltaZ = R(X(end.z) - X(start.z));
        actorEnd = new UEVector(
            (end.x - start.x) * scale + start.x,
            (end.y - start.y) * scale + start.y,
            R(R(deltaZ * X(scale)) + X(start.z)).ToFloat());
        veryClose = (X87Ext.Fcom(X(time), X(0.01f)) & 1) != 0 && (X87Ext.Fcom(distance87, X(30f)) & 1) != 0;
        return scale;
    }

    /// <summary>
    /// True when loc lies within 2 units of the world hit (squared distance under 4).
    /// </summary>
    internal static bool MultiLineNearWorldHit(UEVector loc, UEVector worldLoc, bool pc24)
    {
        if (!pc24)
            return (X87Ext.Fcom(DistSq87(loc, worldLoc), X87Ext.From(4f)) & 1) != 0;
        return !((loc - worldLoc).sqrMagnitude >= 4f);
    }

    /// <summary>
    /// Moves the world hit point 2 units back toward start along the trace direction and returns it
    /// with its fraction of the start-to-actorEnd length. Example: start at the origin, actorEnd
    /// (100,0,0) and world hit (50,0,0) give (48,0,0) and 0.48.
    /// </summary>
    internal static (UEVector, float) MultiLinePullBack(UEVector start, UEVector actorEnd, UEVector worldLoc, bool pc24)
    {
        X87Ext X(float v) => X87Ext.From(v);
        X87Ext R(X87Ext v) => X87Ext.Round64(v);

        if (pc24)
        {
            UEVector direction = actorEnd - start;
            float length = UEVector.Size24(direction.x, direction.y, direction.z);
            float inverse = 1f / length;
            UEVector pulled = worldLoc - new UEVector(inverse * direction.x, inverse * direction.y, inverse * direction.z) * 2f;
            UEVector fromStart = pulled - start;
            // The Size24 components are passed in z, y, x order, which fixes the rounding order of
            // the sum.
            return (pulled, UEVector.Size24(fromStart.z, fromStart.y, fromStart.x) / length);
        }

        X87Ext deltaX87 = R(X(actorEnd.x) - X(start.x));
        float deltaX = deltaX87.ToFloat();
        float deltaY = actorEnd.y - start.y;
        float deltaZ = actorEnd.z - start.z;
        X87Ext lengthSquared = R(R(R(deltaX87 * X(deltaX)) + X(deltaY) * X(deltaY)) + X(deltaZ) * X(deltaZ));
        float length87 = X87Ext.Sqrt64(X87Ext.From(lengthSquared.ToDouble())).ToFloat();
        X87Ext inverse87 = X87Ext.Div64(X(1f), X(length87));
        UEVector unit = new UEVector(
            R(inverse87 * X(deltaX)).ToFloat(),
            R(inverse87 * X(deltaY)).ToFloat(),
            R(inverse87 * X(deltaZ)).ToFloat());
        UEVector pulledBack = worldLoc - unit * 2f;
        UEVector offset = pulledBack - start;
        float fraction = X87Ext.Div64(UEVector.Size64Ext(offset.z, offset.y, offset.x), X(length87)).ToFloat();
        return (pulledBack, fraction);
    }

    /// <summary>
    /// Gathers the world hit, when levelInfo and the BSP exist, and actor hits from the collision
    /// hash, then returns all of them sorted by fraction of the full start-to-end segment.
    /// </summary>
    public List<MoveHit> MultiLineCheck(UEVector start, UEVector end, UEVector extent, bool checkActors, UEObject levelInfo)
    {
        var hits = new List<MoveHit>();
        bool worldHit = false;
        UEVector worldNormal = UEVector.zero;
        UEVector worldLocation = UEVector.zero;
        float worldFactor = 1f;
        bool veryClose = false;
        UEVector actorEnd = end;

        if (levelInfo != null && Bsp != null)
        {
            // A zero extent uses a line trace; any non-zero extent uses a box trace.
            BspHit bspHit = extent.x == 0f && extent.y == 0f && extent.z == 0f
                ? Bsp.TraceWorldLine(start, end)
                : Bsp.TraceWorldBox(start, end, extent);
            if (bspHit.Blocked)
            {
                worldLocation = bspHit.Location;
                worldNormal = bspHit.Normal;
                worldHit = true;
                hits.Add(new MoveHit(bspHit.Fraction, bspHit.Normal, levelInfo, false, bspHit.Node, worldLocation));
                // Actor hits are then only searched up to just past the world hit.
                worldFactor = MultiLineWorldFactor(start, end, worldLocation, bspHit.Fraction,
                    UEWorldFrameProducer.FastMathWindow, out actorEnd, out veryClose);
            }
        }

        // With checkActors false, actors are still scanned when levelInfo is given, but only
        // movers are kept.
        if ((checkActors || levelInfo != null) && CollisionHash != null)
        {
            foreach (MoveHit actorHit in ActorLineCheck(start, actorEnd, extent))
            {
                // Stops adding once 64 hits are held, counting the world hit.
                if (hits.Count >= 64)
                    break;
                bool isMover = UEInterpreter.ClassIsA(actorHit.Actor.Class, "Mover");
                if (!checkActors && !isMover)
                    continue;
                // When the world hit is very close, only movers are kept.
                if (veryClose && !isMover)
                    continue;

                float fraction = actorHit.Fraction;
                UEVector location = actorHit.Location;
                // A mover face lying on the world surface, with the same normal and within 2
                // units, is pulled back in front of it and counted in CoincidentFaceHits.
                if (worldHit && isMover && actorHit.Normal == worldNormal
                    && MultiLineNearWorldHit(location, worldLocation, UEWorldFrameProducer.FastMathWindow))
                {
                    CoincidentFaceHits++;
                    (location, fraction) = MultiLinePullBack(start, actorEnd, worldLocation, UEWorldFrameProducer.FastMathWindow);
                }
                // Scaling by worldFactor converts the shortened segment's fraction back to the
                // full segment: 0.5 with factor 0.525 gives 0.2625.
                hits.Add(new MoveHit(fraction * worldFactor, actorHit.Normal, actorHit.Actor, false, actorHit.Node, location));
            }
        }

        // Keeps a copy of the unsorted list when capture is switched on.
        if (CaptureLineCheckPreSort)
            LastLineCheckPreSort = new List<MoveHit>(hits);

        // Ordered by fraction only; hits with equal fractions are placed by the sort from their
        // input order.
        MsvcQsort.Sort(hits, (left, right) =>
            left.Fraction < right.Fraction ? -1 : left.Fraction > right.Fraction ? 1 : 0);

        // Logs each pair of neighbours with equal fractions when tie tracing is on.
        if (TraceTies)
        {
            for (int i = 1; i < hits.Count; i++)
            {
                if (hits[i].Fraction == hits[i - 1].Fraction)
                    UETrace.Info($"trace_tie frac={hits[i].Fraction:R} " +
                        $"a={hits[i - 1].Actor?.GetProp(PK.Name)} " +
                        $"b={hits[i].Actor?.GetProp(PK.Name)}");
            }
        }
        return hits;
    }

    /// <summary>
    /// Bounding box of the segment grown by the extent; start (0,0,0), end (10,-5,3) and extent
    /// (1,1,1) give (-1,-6,-1) to (11,1,4).
    /// </summary>
    internal static (UEVector, UEVector) ActorLineCheckBox(UEVector start, UEVector end, UEVector extent)
    {
        float Lo(float old, float v) => old > v ? v : old;
        float Hi(float old, float v) => old >= v ? old : v;

        return (
            new UEVector(Lo(start.x, end.x) - extent.x, Lo(start.y, end.y) - extent.y, Lo(start.z, end.z) - extent.z),
            new UEVector(Hi(start.x, end.x) + extent.x, Hi(start.y, end.y) + extent.y, Hi(start.z, end.z) + extent.z));
    }

    private List<MoveHit> ActorLineCheck(UEVector start, UEVector end, UEVector extent)
    {
        var hits = new List<MoveHit>();
        var (boxMin, boxMax) = ActorLineCheckBox(start, end, extent);
        // Candidates are the hashed actors near the segment's box; each is then traced exactly
        // below.
        foreach (int handle in CollisionHash.EncroachmentCandidates(boxMin, boxMax))
        {
            UEObject actor = HashActor(handle);
            // Destroyed actors and actors without collision against actors are skipped.
            if (actor == null || actor.Destroyed || !UEInterpreter.ToBool(actor.GetProp(PK.bCollideActors)))
                continue;

            if (UEPrimitive.Resolve(actor) == UEPrimitiveKind.Brush)
            {
                BspHit brushHit = TraceBrushActor(actor, start, end, extent);
                if (brushHit.Blocked)
                    hits.Insert(0, new MoveHit(brushHit.Fraction, brushHit.Normal, actor, false, brushHit.Node, brushHit.Location));
            }
            else
            {
                ActorHit actorHit = TraceNonBrushActor(actor, start, end, extent);
                if (actorHit.Blocked)
                    hits.Insert(0, new MoveHit(actorHit.Time, actorHit.Normal, actor, false, -1, actorHit.Location));
            }
        }
        return hits;
    }

    public UEObject SingleLineCheckActor(UEInterpreter interp, UEObject self, UEObject ownerToSkip,
                                         UEVector start, UEVector end, UEVector extent, int traceFlags)
        => SingleLineCheck(interp, self, ownerToSkip, start, end, extent, traceFlags).Actor;

    public LineCheckHit SingleLineCheck(UEInterpreter interp, UEObject self, UEObject ownerToSkip,
                                        UEVector start, UEVector end, UEVector extent, int traceFlags)
    {
        // The probe and tap hooks see the final result after the body has run.
        LineCheckHit hit = SingleLineCheckBody(interp, self, ownerToSkip, start, end, extent, traceFlags);
        LineCheckProbe?.Invoke(start, end, extent, traceFlags, hit.Time);
        SingleLineCheckTap?.Invoke(this, self, ownerToSkip, start, end, extent, traceFlags, hit);
        return hit;
    }

    private LineCheckHit SingleLineCheckBody(UEInterpreter interp, UEObject self, UEObject ownerToSkip,
                                             UEVector start, UEVector end, UEVector extent, int traceFlags)
    {
        // LevelSentinel, when set, is used in place of the interpreter's LevelInfo.
        UEObject levelInfo = LevelSentinel ?? interp.GetLevelInfo();
        // Actors are scanned when any of flag bits 1, 2, 4 or 16 is set (23); the world is traced
        // only with bit 4.
        foreach (MoveHit hit in MultiLineCheck(start, end, extent, (traceFlags & 23) != 0, (traceFlags & 4) != 0 ? levelInfo : null))
        {
            UEObject actor = hit.Actor;
            // Skips the tracing actor itself and anything in ownerToSkip's owner chain.
            if (actor == null || actor.Destroyed || ReferenceEquals(actor, self) || IsInOwnerChain(ownerToSkip, actor))
                continue;

            bool accepted;
            // The class tests run in this order and the first match decides: level by bit 4,
            // movers by bit 2, zones by bit 8; other actors use bit 1 if they block self and bit
            // 16 otherwise, or bit 16 when there is no self.
            if (UEInterpreter.ClassIsA(actor.Class, "LevelInfo"))
                accepted = (traceFlags & 4) != 0;
            else if (UEInterpreter.ClassIsA(actor.Class, "Mover"))
                accepted = (traceFlags & 2) != 0;
            else if (UEInterpreter.ClassIsA(actor.Class, "ZoneInfo"))
                accepted = (traceFlags & 8) != 0;
            else if (self == null)
                accepted = (traceFlags & 16) != 0;
            else
                accepted = UEBlocking.IsBlockedBy(self, actor, levelInfo) ? (traceFlags & 1) != 0 : (traceFlags & 16) != 0;

            // Hits are sorted, so the first accepted hit is the nearest accepted one.
            if (accepted)
                return new LineCheckHit(true, hit.Fraction, hit.Location, hit.Normal, actor, hit.Node);
        }
        return LineCheckHit.None;
    }

    /// <summary>
    /// Probes 8 units straight down with the actor's cylinder extent, using flags 7 (bits 1, 2 and
    /// 4), and changes the base only when the hit actor differs from the current one; no hit means
    /// no base.
    /// </summary>
    public void FindBase(UEInterpreter interp, UEObject actor)
    {
        UEVector location = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
        UEVector extent = GetCylinderExtent(actor);
        UEVector below = new UEVector(location.x, location.y, location.z - 8f);
        UEObject newBase = SingleLineCheckActor(interp, actor, actor, location, below, extent, 7);
        Log($"find_base actor={actor.GetProp(PK.Name)} class={((UELib.Core.UObject)actor.Class)?.Name} " +
            $"location={location} base={newBase?.GetProp(PK.Name) ?? "None"}");
        if (!ReferenceEquals(actor.GetProp(PK.Base) as UEObject, newBase))
            SetBase(interp, actor, newBase, true);
    }

    public (float, UEVector)? AdjustSpotProbe(UEVector start, UEVector end)
    {
        // The probe runs with a null interpreter, so it relies on LevelSentinel for the world
        // phase.
        if (LevelSentinel == null)
            throw new InvalidOperationException(
                "AdjustSpot: the level has no LevelInfo (Actors[0]) — the MultiLineCheck world phase has nothing to go with");
        // A zero-extent trace with flags 6 (movers and level) and no self, so other actors are
        // never accepted.
        LineCheckHit hit = SingleLineCheck(null, null, null, start, end, UEVector.zero, 6);
        if (!hit.Blocked)
            return null;
        return (hit.Time, hit.Normal);
    }

    public void AdjustSpot(ref UEVector spot, UEVector tryPoint, float adjust)
    {
        (float, UEVector)? probe = AdjustSpotProbe(spot, tryPoint);
        // Nothing changes when the probe is clear or reports a full-length hit.
        if (!probe.HasValue || !(probe.Value.Item1 < 1f))
            return;
        UEVector from = spot;
        spot = FindSpotMath.AdjustSpotPush(spot, probe.Value.Item1, probe.Value.Item2, adjust);
        Log($"find_spot_adjust from={from} to={spot} time={probe.Value.Item1} " +
            $"normal={probe.Value.Item2} adjust={adjust}");
    }

    /// <summary>
    /// A position counts as free when a point check against the BSP at this extent reports no hit;
    /// AdjustSpot supplies the push-out step.
    /// </summary>
    public bool FindSpot(UEVector extent, ref UEVector location, bool tryCurrent)
        => FindSpotMath.FindSpot(extent, ref location, tryCurrent,
            p => !Bsp.PointCheck(p, extent, null).Hit,
            AdjustSpot);

    public void LoadMapMissingFile(UEInterpreter interp, string urlMap)
    {
        // The localized file-not-found text has its "%s" replaced by the requested map.
        LoadMapFailed(interp, urlMap,
            UELocalization.Localize("Errors", "FileNotFound", "Core", false).Replace("%s", urlMap));
    }

    public void LoadMapBadSave(UEInterpreter interp, string urlMap, string reason)
    {
        // Logs the localized format warning with the reason, then fails the load with the
        // localized aborted text.
        Log($"loadmap_bad_save warn=\"{UELocalization.Localize("Errors", "BinaryFormat", "Core", false).Replace("%s", urlMap)}\" reason=\"{reason}\"");
        LoadMapFailed(interp, urlMap, UELocalization.Localize("Errors", "Aborted", "Core", false));
    }
}
