/*
 * Holds the level-wide runtime state for interpreted actors and implements the actor operations
 * scripts call: destroying, changing owner or base, zone tracking and spawning. Actor state is
 * read and written through each UEObject's property dictionary, and script events go through
 * UELifecycle or the interpreter. After almost every event the code re-checks Destroyed, because a
 * handler may have destroyed the actor in a nested call. SpawnActor registers a new actor in
 * Actors, ActorsById and the collision hash before running its lifecycle events in a fixed order.
 * DestroyActor undoes the base, hash, owner and touch links before marking the object destroyed
 * and resetting its properties. Many public fields are hooks, taps and counters that outside code
 * sets or reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript
{
    /// Level runtime: the interpreter's actors plus their engine-side physics.
    /// Actor and pawn state lives in dictionaries keyed by property name,
    /// matching UEInterpreter's generic-object model.
    public sealed partial class UELevelRuntime
    {
        /// <summary>
        /// Skeletal mesh catalog assigned from outside; _meshSourceCatalog beside it records which
        /// catalog the cached _meshSource belongs to.
        /// </summary>
        public Hp1SkeletalMeshCatalog MeshCatalog;
        private UEMeshSource _meshSource;
        private Hp1SkeletalMeshCatalog _meshSourceCatalog;
        public const bool DecalWrapPorted = true;
        public const bool SurfDecalListPorted = true;
        public int DecalAttachCalls;
        public int DecalAttachOk;
        public int DecalDetachCalls;
        public object LastAttachDecalReturn;
        /// <summary>AttachDecal SURF_NoDecals flag (0x08000000).</summary>
        public const int SurfNoDecalsFlag = 0x08000000;
        public const string RenderDeviceRef = "Engine.Engine.GameRenderDevice";
        public const string HardwareRenderDevice = "D3DDrv.D3DRenderDevice";
        private static string s_appComputerName;
        public int WarpGenerateCalls;
        private UEObject _travelTakenLevel;
        private string _travelTakenUrl;
        private UEUrl _capturedUrl;
        private bool _travelRestart;
        private string _openRequestUrl;
        private bool _openRequestItems;
        private TrackerHost _trackerHost;
        /// <summary>
        /// Keyed by actor id and slot; each value is a list of polygons, each polygon an array of
        /// vertices.
        /// </summary>
        private Dictionary<(int actorId, int slot), List<UEVector[]>> _moverCoplanarOfTick;
        private Dictionary<(int actorId, int slot), List<UEVector[]>> _cutCache;
        private HeadlessBspModel.MovingBrushTracker _cutTracker;
        private int _cutUpdates;
        private List<int> _cutMoved;
        private HeadlessBspModel _surfTexModel;
        /// <summary>
        /// Per-index lists of polygons as vertex arrays, kept together with _coplanarFor, the
        /// geometry they belong to.
        /// </summary>
        private Dictionary<int, List<UEVector[]>> _coplanar;
        private Dictionary<int, List<UEVector[]>> _coplanarBack;
        private Dictionary<int, List<UEVector[]>> _coplanarNearBack;
        private StaticGeometry _coplanarFor;
        private UEConfig _config;
        /// <summary>
        /// BSP model of the loaded level; while it is null, ResolveRegion falls back to the
        /// LevelInfo, SpawnActor skips FindSpot and SightLineClear throws.
        /// </summary>
        public HeadlessBspModel Bsp;
        /// <summary>
        /// Collision hash that HashLinked asks for link counts; when it is null, every actor counts
        /// as unlinked.
        /// </summary>
        public CollisionHashReplica CollisionHash;
        public Action<string> Journal;   // null = tooling off
        public bool DetailedJournal;
        public UEObject LocalPlayer;
        public bool TraceEvents;
        public static bool CaptureLineCheckPreSort;
        public static List<MoveHit> LastLineCheckPreSort;
        private UEWorldFrameProducer _frameProducer;
        private WorldFrame _latestFrame;
        private int _insideTickFrameSeq;
        private bool _viewportWindowOpened;
        private WorldStatic _latestFrameWorld;
        public bool ManualPresent;
        private WorldFrame _presentedFrame;
        private float _presentedLevelTime;
        public double LastLightmapMs;
        private bool _inEngineFrame;
        private const int StyleModulated = 4; // STY_Modulated
        private UEInterpreter _particleHookInterp;
        private StaticGeometry _coronaGeometry;
        private object _coronaGeometryBsp;  // Bsp reference object identity for rebuild trigger
        public Action<UEInterpreter, UEObject, float> AnimationHook;
        public Action<UEObject> DestroyCleanupHook;
        public Action<UEObject> DestroyTeardownHook;
        /// <summary>
        /// When set, replaces the built-in FindSpot during spawn placement; a null result means "no
        /// answer" and keeps the requested location.
        /// </summary>
        public FindSpotDelegate SpawnFindSpotHook;
        public Func<UEResourceRef, Hp1MeshHashFields> MeshHashFieldsHook;
        public Func<UEResourceRef, string, (int index, int ok)> BoneLookupHook;
        public Func<UEObject, HeadlessBspModel> BrushModelHook;
        public Action<UEObject> SpawnPrepareHook;
        public Func<UFunction, string> DescribeCandidates;
        private UEObject _clockLevel;
        private long _clockFixed;
        public const int LoadStutterTicks = 3;
        private int _loadStutterTicksLeft;
        private bool _playersOnlyWarned;
        public static bool ProfileTicks;
        public static long ProfileActorsTicks;
        public static long ProfileFrameTicks;
        public static long ProfileProjectTicks;
        public static long ProfileLightmapTicks;
        private bool _simulatedStateRoleWarned;
        private UEInterpreter _fxDestroyInterp;
        private Action<UEObject> _fxDestroy;
        public static Action<UELevelRuntime, UEObject, float, bool> ParticleTickTap;
        public static Action<UEObject, bool> ParticleInitTap;
        /// <summary>
        /// Called at the start of SetActorZone with the actor, the target location and whether the
        /// actor is linked in the collision hash.
        /// </summary>
        internal Action<UEObject, UEVector, bool> SetActorZoneProbe;
        public WalkSweepDelegate WalkMoveHook;
        public LineTraceDelegate LineTraceHook;
        public Func<UEInterpreter, UEObject, UEVector, bool> FarMoveHook;
        public Func<bool> TraceMovesHook;
        public static Action<UELevelRuntime, UEObject, int, float, bool> PerformPhysicsTap;
        public Func<X87Ext> FrandHook;
        /// <summary>
        /// Handle counter; it starts at 1 rather than 0.
        /// </summary>
        private int _nextHashHandle = 1;
        private string _brushMapPath;
        public Func<UFunction, string> LifecycleCandidatesHook;
        private UEObject _boundLevel;
        private UEInterpreter _boundInterp;
        private string _pendingLevelPackage;
        private UEMeshBounds _meshBounds;
        public int CoincidentFaceHits;
        public Action<UEVector, UEVector, UEVector, int, float> LineCheckProbe;
        public static Action<UELevelRuntime, UEObject, UEObject, UEVector, UEVector, UEVector, int, LineCheckHit> SingleLineCheckTap;
        private Dictionary<int, List<SurfDecal>> _surfDecals;
        private List<int>[] _surfNodes;
        private HeadlessBspModel _surfDecalsBsp;
        public int DecalCoreAttachCalls;
        public int DecalCoreAttachOk;
        public int DecalCoreWrapRecords;
        public const int PfDecalReject = 1536;
        public const int DecalExtraNodeFlags = 6;

        private UELevelRuntime _worldOverride;
        private UEObject _entryLevelInfo;
        private const int GestureMaxPoints = 1024;
        private const int GestureTemplateFitsFrame = 128;
        private const float InterpSmallNumber = 1e-08f;
        internal List<JumpTraceStep> JumpTraceForTest;
        private LoadMapFadeState _fadeState;
        private float _fadeTime;

        private bool _loadMapClient;
        public Action<WorldFrame> PresentLoadMapScreenNow;
        public Action<WorldFrame> PresentFadeFrameNow;
        public Action<IReadOnlyList<UEGalaxyAudio.Playback>, int> PresentAudioNow;
        public Action<WorldFrame> PresentAudioFrameNow;
        public Action<int> PresentAudioNoDrawNow;
        public Action LoadProgress;
        public bool WarmCachesOnLoad;
        public int LoadWarmCalls;
        public int LoadWarmExceptions;
        public const int PfSpecialPoly = 4096;
        public string LastMountReject;
        private UEMoverLightmaps _moverLightmaps;
        private WorldStatic _moverLightmapsWorld;
        /// <summary>
        /// Squared distance limit, which lets callers compare squared lengths without taking a
        /// square root.
        /// </summary>
        private const float ReachMaxRangeSquared = 640000f;
        private const float ReachDefaultTolerance = 15f;
        private const int ReachMaxSteps = 100;
        /// <summary>
        /// Movement-mode bits 1, 2, 4 and 8 are distinct, so several can be OR-ed into one reach
        /// mask; for example walk plus jump is 9.
        /// </summary>
        private const int ReachFlagWalk = 1;
        private const int ReachFlagFly = 2;
        private const int ReachFlagSwim = 4;
        private const int ReachFlagJump = 8;

        // ---- Save/Load persistence ----

        private const string SaveMagic = "HP1SAV";
        /// <summary>
        /// Together with OldestReadableVersion, bounds the save format version numbers, 1 through
        /// 5.
        /// </summary>
        private const int SaveVersion = 5;
        private const int OldestReadableVersion = 1;

        public Func<WorldFrame, bool> PresentProgressNow;

        private SortedDictionary<string, string> _saveDeps;
        private string _loadingSaveMapPath;
        private Dictionary<string, List<TravelActor>> _loadedEntryTravel;
        private bool _tolerantRead;
        public int WeaponThirdPersonDraws;
        /// <summary>
        /// ThreadStatic, so each thread has its own scratch array; it starts null on every thread
        /// because field initializers do not run per thread for ThreadStatic fields.
        /// </summary>
        [ThreadStatic] private static BrushCoords[] _poseBones;
        private const float SlerpNormTolerance = 1e-05f;
        [ThreadStatic] private static SlerpThetaMemo[] _slerpThetaMemo;
        /// <summary>
        /// Also per thread, so a reading shows only the hits counted on the calling thread.
        /// </summary>
        [ThreadStatic] internal static long SlerpMemoHits;
        public static Func<object, string> ForeignSoundPath;
        /// <summary>
        /// Hearing statistics counters, each a separate public field.
        /// </summary>
        public int HearChecks, HearCulledByRadius, HearOccluded, HearOccludedCulled, HearDelivered;
        private const int StairPitchUp = 5400;
        private const int StairPitchDown = -5000;
        public Action<UEInterpreter, UEObject, string> LatentCompletedProbe;
        private LevelSurfLightmapRuntime _surfLightmaps;
        private WorldStatic _surfLightmapsWorld;
        private WorldFrame _surfLightmapsFrame;
        public bool ComputeSurfaceLightmapsInFrame;
        private Action _verifySerial;
        private LevelSurfLightmapRuntime _surfSerial;
        private LevelSurfLightmapRuntime _surfSerialOf;
        private LevelFogMaps _fogMaps;
        private WorldStatic _fogMapsWorld;
        private bool _windFluctuationReported;
        public int WindFluctuationSkipped;

        /// <summary>
        /// Cached actor-light runtime, together with the world instance it was built for; the pair
        /// is compared by reference.
        /// </summary>
        private UEActorLights _actorLights;
        private WorldStatic _actorLightsWorld;
        /// <summary>Actor-lightmap runtime for the latest frame's world; null until it has
        /// been built for that world.</summary>
        public UEActorLights ActorLights
        {
            get
            {
                // Reads go through the checked accessor, so callers get null instead of a runtime
                // left over from another world.
                return ActorLightsChecked();
            }
        }

        private UEActorLights ActorLightsChecked()
        {
            // This call is made before the cache is inspected.
            UECoreOwner.Check("UELevelRuntime.ActorLights");
            // Compared by reference: a new WorldStatic instance counts as a different world even
            // if its content matches, so the old runtime is hidden until UpdateActorLights
            // rebuilds it.
            if (_actorLights == null || !ReferenceEquals(_actorLightsWorld, LatestWorldStatic)) return null;
            return _actorLights;
        }

        /// <summary>Rebuilds the actor-light runtime when the latest world changes and
        /// refreshes it from the current frame effects.</summary>
        internal void UpdateActorLights(UEInterpreter interp)
        {
            var world = LatestWorldStatic;
            // Returns without touching the cache if no world geometry, frame or interpreter is
            // available yet.
            if (world?.Geometry == null || LatestFrame == null || interp == null) return;
            // The runtime is rebuilt only when the latest world instance changes; its zones come
            // from the latest frame at build time.
            if (_actorLights == null || !ReferenceEquals(_actorLightsWorld, world))
            {
                var fog = FogMaps;
                _actorLights = new UEActorLights(world.Geometry, LevelFogMaps.Zones(world.Geometry, LatestFrame));
                _actorLightsWorld = world;
            }
            var fx = FrameProducer?.LightmapFx;
            // Without lightmap effects the runtime is kept but cleared, so it stays bound to this
            // world with empty contents.
            if (fx == null) { _actorLights.Clear(); return; }
            // Refreshed from the latest frame, the producer's last master frame, its viewport
            // clock and the level brightness.
            _actorLights.Update(this, interp, LatestFrame, FrameProducer.LastMasterFrame,
                FrameProducer.ViewportClock, fx.LevelBrightness);
        }

        /// <summary>
        /// Actor.Destroy: refuses bStatic/bNoDelete actors; otherwise runs EndState,
        /// clears the base, unlinks the collision hash, fires Destroyed, notifies owned
        /// and touching actors and the owner, then resets the actor's properties.
        /// </summary>
        public bool DestroyActor(UEInterpreter interp, UEObject self)
        {
            // Static and no-delete actors are refused before the Destroyed check, so they return
            // false even when already marked destroyed; a second Destroy on an ordinary destroyed
            // actor returns true.
            if (self == null) return false;
            if (UEInterpreter.ToBool(self.GetProp(PK.bStatic)) || UEInterpreter.ToBool(self.GetProp(PK.bNoDelete))) return false;
            if (self.Destroyed) return true;
            // Only the authority, or a net-temporary actor, may be destroyed.
            if (UEInterpreter.ToInt(self.GetProp(PK.Role)) != 4 && !UEInterpreter.ToBool(self.GetProp("bNetTemporary"))) return false;

            // From here on, each event or notification can run script that destroys this actor
            // again; the nested call then finishes the teardown, so each re-check returns true at
            // once.
            UELifecycle.CallEvent(interp, self, "EndState");
            if (self.Destroyed) return true;
            // The actor's own base is cleared with notify set, so BaseChange fires on it.
            if (self.GetProp(PK.Base) != null)
            {
                SetBase(interp, self, null, true);
                if (self.Destroyed) return true;
            }
            // A nonzero StandingCount means other actors use this one as their base; each is
            // detached with notification. The list is copied first because handlers may add or
            // remove actors.
            if (UEInterpreter.ToInt(self.GetProp(PK.StandingCount)) != 0)
            {
                foreach (var o in Actors.ToArray())
                {
                    if (o == null || o.Destroyed) continue;
                    if (o.GetProp(PK.Base) as UEObject == self) SetBase(interp, o, null, true);
                }
            }

            // The actor leaves the collision hash and the cleanup hook runs before the Destroyed
            // event fires.
            HashRemoveForDestroy(self);
            DestroyCleanupHook?.Invoke(self);
            UELifecycle.CallEvent(interp, self, "Destroyed");
            if (self.Destroyed) return true;

            // Second pass over a copy of the actor list: an actor owned by this one loses its
            // owner, which fires LostChild on this actor. Otherwise, if it lists this actor as
            // touching, the touch ends without notifying this actor. An owned actor that also
            // touches therefore gets only the owner change.
            foreach (var o in Actors.ToArray())
            {
                if (o == null || o.Destroyed || o == self) continue;
                if (o.GetProp(PK.Owner) as UEObject == self)
                {
                    SetOwner(interp, o, null);
                    if (self.Destroyed) return true;   // nested Destroy in LostChild
                }
                else if (Array.IndexOf(o.TouchList(), self) >= 0)
                {
                    UELifecycle.EndTouch(interp, self, o, noNotifySelf: true);
                    if (self.Destroyed) return true;
                }
            }

            // The owner hears LostChild last, after all children and touchers are handled.
            var owner = self.GetProp(PK.Owner) as UEObject;
            if (owner != null)
            {
                UELifecycle.CallEvent(interp, owner, "LostChild", self);
                if (self.Destroyed) return true;
            }

            // Only now is the actor marked destroyed, after all notifications have had the chance
            // to run.
            self.Destroyed = true;
            self.Props["bDeleteMe"] = true;
            FrameProducer?.Audio.NoteDestroy(self.ObjectId);
            // Strings, dynamic arrays and nested structs are reset from the class's declared
            // properties; other property values stay as they were.
            ExitProperties(self.Class, self);
            FirstDeletedCount++;
            DestroyTeardownHook?.Invoke(self);
            return true;
        }

        /// <summary>
        /// Resets the string, dynamic array and nested struct properties of a destroyed
        /// object, walking the class chain: strings become empty (static arrays keep
        /// their length), dynamic arrays are emptied, structs are reset recursively.
        /// </summary>
        private static void ExitProperties(UStruct def, UEObject o)
        {
            // Walks from the given struct up its parents; for classes the next step is
            // CanonicalSuper, for plain structs it is Super.
            for (UStruct s = def; s != null; s = s is UClass cc ? UEInterpreter.CanonicalSuper(cc) : s.Super)
                foreach (var f in s.EnumerateFields<UProperty>())
                {
                    string n = f.Name?.ToString();
                    // Fields without a name cannot be keyed in Props and are skipped.
                    if (n == null) continue;
                    switch (f)
                    {
                        case UStrProperty:
                            // An existing static string array is blanked in place and keeps its
                            // length; if none is stored, a new list of ArrayDim empty strings is
                            // made, so ArrayDim 4 gives four "" entries.
                            if (f.ArrayDim > 1 && o.Props.TryGetValue(n, out var so) && so is System.Collections.IList slist)
                            {
                                for (int j = 0; j < slist.Count; j++) slist[j] = "";
                            }
                            else if (f.ArrayDim > 1)
                                o.Props[n] = new List<object>(System.Linq.Enumerable.Repeat<object>("", f.ArrayDim));
                            else
                                o.Props[n] = "";
                            break;
                        case UArrayProperty:
                            // Replaced by a new empty list rather than cleared, so anything still
                            // holding the old list keeps its elements.
                            o.Props[n] = new List<object>();
                            break;
                        case UStructProperty sp:
                            // Nested struct values are reset recursively, whether stored as a
                            // single UEObject or as a list of them; non-UEObject elements are left
                            // alone.
                            if (sp.Struct != null && o.Props.TryGetValue(n, out var sv))
                            {
                                if (sv is UEObject so2) ExitProperties(sp.Struct, so2);
                                else if (sv is System.Collections.IList sl) foreach (var e in sl)
                                    if (e is UEObject se) ExitProperties(sp.Struct, se);
                            }
                            break;
                    }
                }
        }

        /// <summary>
        /// Actor.SetOwner: old-Owner LostChild(Actor) → Owner=newOwner → new-Owner
        /// GainedChild(Actor).
        /// </summary>
        public void SetOwner(UEInterpreter interp, UEObject actor, UEObject newOwner)
        {
            // There is no same-owner check, so setting the current owner again fires LostChild and
            // then GainedChild on that same object.
            var old = actor.GetProp(PK.Owner) as UEObject;
            if (old != null) UELifecycle.CallEvent(interp, old, "LostChild", actor);
            // Stored even when null, which is how DestroyActor detaches owned actors.
            actor.Props["Owner"] = newOwner;
            if (newOwner != null) UELifecycle.CallEvent(interp, newOwner, "GainedChild", actor);
        }

        /// <summary>
        /// Actor.SetBase: rejects a base chain that contains the actor, swaps the Base
        /// property with StandingCount maintenance and Detach/Attach notifications
        /// (the Level is never counted), then fires BaseChange when notify is set.
        /// </summary>
        public void SetBase(UEInterpreter interp, UEObject actor, UEObject newBase, bool notify)
        {
            // Walks newBase's own base chain; if the actor appears in it, the call returns
            // silently. Example: A is based on B; SetBase(B, A) finds B in A's chain and changes
            // nothing.
            for (var b = newBase; b != null; b = b.GetProp(PK.Base) as UEObject)
                if (b == actor) return;
            var old = actor.GetProp(PK.Base) as UEObject;
            // Setting the current base is a no-op, and BaseChange does not fire even when notify
            // is set.
            if (newBase == old) return;
            var actorLevel = actor.GetProp(PK.Level) as UEObject;
            // Order is old base decrement and Detach, then the Base property, then new base
            // increment and Attach, then BaseChange; there are no Destroyed checks between these
            // steps.
            if (old != null && old != actorLevel)
            {
                old.Props["StandingCount"] = UEInterpreter.ToInt(old.GetProp(PK.StandingCount)) - 1;
                UELifecycle.CallEvent(interp, old, "Detach", actor);
            }
            actor.Props["Base"] = newBase;
            if (newBase != null && newBase != actorLevel)
            {
                newBase.Props["StandingCount"] = UEInterpreter.ToInt(newBase.GetProp(PK.StandingCount)) + 1;
                UELifecycle.CallEvent(interp, newBase, "Attach", actor);
            }
            if (notify) UELifecycle.CallEvent(interp, actor, "BaseChange");
        }

        /// <summary>True when the actor holds a collision-hash handle with live links.</summary>
        internal bool HashLinked(UEObject actor)
        {
            // An actor with no stored handle, or no collision hash, counts as unlinked.
            if (actor != null && _hashHandle.TryGetValue(actor, out int handle))
                return (CollisionHash?.LinkCount(handle) ?? 0) > 0;
            return false;
        }

        /// <summary>
        /// Actor.SetActorZone: refreshes Region and, for Pawns only, FootRegion/HeadRegion —
        /// firing ActorLeaving/ZoneChange/ActorEntered and FootZoneChange/HeadZoneChange
        /// unless bTest is set. The Level stands in for an unknown previous zone;
        /// bForceRefresh resets the regions before they are recomputed.
        /// </summary>
        public void SetActorZone(UEInterpreter interp, UEObject actor, UEVector location,
                                 bool bTest = false, bool bForceRefresh = false)
        {
            // The probe sees the linked state before any region change is made.
            SetActorZoneProbe?.Invoke(actor, location, HashLinked(actor));
            if (actor.Destroyed) return;
            var level = interp.GetLevelInfo();
            bool isPawn = UEInterpreter.ClassIsA(actor.Class, "Pawn");

            // The LevelInfo itself always gets the level region with leaf -1 and zone number 0,
            // and no events fire.
            if (actor == level)
            {
                actor.SetDeclared("Actor", "Region", UEObject.MakeRegion(level, -1, 0));
                return;
            }
            // Resetting first makes the old zone the level, so events fire whenever the resolved
            // zone differs from the level; SpawnActor uses this on its first zone refresh.
            if (bForceRefresh)
            {
                actor.SetDeclared("Actor", "Region", UEObject.MakeRegion(level, -1, 0));
                if (isPawn) { actor.Props["FootRegion"] = UEObject.MakeRegion(level, -1, 0); actor.Props["HeadRegion"] = UEObject.MakeRegion(level, -1, 0); }
            }

            var (newZone, newLeaf, newZoneNumber) = ResolveRegion(location, level);
            // An actor without a Region, or with no zone in it, is treated as being in the level.
            var oldZone = (actor.GetDeclared("Actor", "Region") as UEObject)?.GetProp(PK.Zone) as UEObject ?? level;
            // Same zone: only the leaf and zone number are refreshed, with no events.
            if (newZone == oldZone)
                actor.SetDeclared("Actor", "Region", UEObject.MakeRegion(newZone, newLeaf, newZoneNumber));
            else
            {
                // Order is ActorLeaving on the old zone, ZoneChange on the actor, then the Region
                // update, then ActorEntered on the new zone; the ZoneChange handler therefore
                // still sees the old Region.
                if (!bTest)
                {
                    UELifecycle.CallEvent(interp, oldZone, "ActorLeaving", actor);
                    UELifecycle.CallEvent(interp, actor, "ZoneChange", newZone);
                }
                actor.SetDeclared("Actor", "Region", UEObject.MakeRegion(newZone, newLeaf, newZoneNumber));
                if (!bTest) UELifecycle.CallEvent(interp, newZone, "ActorEntered", actor);
            }
            if (!isPawn) return;

            // Foot / head: same rule.
            float height = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionHeight));
            // Foot probe point lies CollisionHeight below the location: a location z of 100 with
            // height 40 probes at z 60.
            var (footZone, footLeaf, footZoneNumber) = ResolveRegion(location - new UEVector(0, 0, height), level);
            var oldFoot = (actor.GetProp(PK.FootRegion) as UEObject)?.GetProp(PK.Zone) as UEObject ?? level;
            // Foot and head changes fire only the actor's own event, before the stored region is
            // updated; zones get no leaving or entering events here.
            if (footZone != oldFoot && !bTest) UELifecycle.CallEvent(interp, actor, "FootZoneChange", footZone);
            actor.Props["FootRegion"] = UEObject.MakeRegion(footZone, footLeaf, footZoneNumber);

            float eye = UEInterpreter.AsFloat(actor.GetProp(PK.EyeHeight));
            // Head probe point lies EyeHeight above the location.
            var (headZone, headLeaf, headZoneNumber) = ResolveRegion(location + new UEVector(0, 0, eye), level);
            var oldHead = (actor.GetProp(PK.HeadRegion) as UEObject)?.GetProp(PK.Zone) as UEObject ?? level;
            if (headZone != oldHead && !bTest) UELifecycle.CallEvent(interp, actor, "HeadZoneChange", headZone);
            actor.Props["HeadRegion"] = UEObject.MakeRegion(headZone, headLeaf, headZoneNumber);

            // PlayerReplicationInfo.PlayerZone follows Actor.Region.Zone.
            var pri = actor.GetProp(PK.PlayerReplicationInfo) as UEObject;
            // Copied from the Region already written above.
            if (pri != null) pri.Props["PlayerZone"] = (actor.GetDeclared("Actor", "Region") as UEObject)?.GetProp(PK.Zone);
        }

        private (UEObject zone, int leaf, byte zoneNumber) ResolveRegion(UEVector location, UEObject level)
        {
            // Without a BSP, every point resolves to the level with leaf -1 and zone number 0.
            if (Bsp == null) return (level, -1, 0);
            var region = Bsp.FindRegion(location);
            // The BSP region names its zone actor by export index; an index with no matching actor
            // resolves to the level.
            var zone = ActorsByExport.TryGetValue(region.ZoneActorIndex, out var zoneActor) ? zoneActor : null;
            if (zone == null) zone = level;
            return (zone, region.Leaf, (byte)region.ZoneNumber);
        }

        // ---------------------------------------------------------------
        // Actor spawning.
        // ---------------------------------------------------------------

        /// <summary>
        /// SpawnActor: instantiate from the class defaults, seed Name/placement
        /// properties, append to the level's actor list, and run
        /// Spawned → PreBeginPlay → BeginPlay → zone refresh → PostBeginPlay →
        /// encroachment check → SetInitialState (→ FindBase for collide-world
        /// decorations, inventory and pawns) before the script receives the object.
        /// </summary>
        public UEObject SpawnActor(UEInterpreter interp, UEObject self, UELib.Core.UClass cls,
            UEObject owner, string tag, UEVector location, UERotator rotation,
            Func<UEObject> premadeFactory = null, UEObject instigator = null,
            bool noCollisionFail = false)
        {
            // Resolve an import stub to the owning package's registered class.
            if (ZALMERA.Core.UEClassRegistry.IsImportStub(cls)
                && ZALMERA.Core.UEClassRegistry.Shared is { } stubRegistry)
            {
                // The stub is replaced only when the registry returns a class that is itself not a
                // stub; otherwise the stub is used as given.
                var reg = stubRegistry.FindForStub(cls);
                if (reg != null && !ZALMERA.Core.UEClassRegistry.IsImportStub(reg)) cls = reg;
            }
            // Checked in order abstract, not an Actor, static or no-delete defaults; the first
            // match is logged and null is returned before any object exists.
            string rejectReason =
                (UEObjectConfig.ClassFlags(cls) & 1u) != 0u ? "abstract" : // CLASS_Abstract
                !UEInterpreter.ClassIsA(cls, "Actor") ? "not_actor" :
                (UEInterpreter.ToBool(UEObject.ClassDefaultScalar(cls, "bStatic"))
                 || UEInterpreter.ToBool(UEObject.ClassDefaultScalar(cls, "bNoDelete"))) ? "static_nodelete" : null;
            if (rejectReason != null)
            {
                Log($"spawn_fail class={cls.Name} reason={rejectReason} location={location}");
                return null;
            }
            Log($"spawn_request class={cls.Name} self={self?.GetProp(PK.Name)} owner={owner?.GetProp(PK.Name)} location={location} rotation={rotation} collideWorld={ClassDefault("bCollideWorld")} collideWhenPlacing={ClassDefault("bCollideWhenPlacing")} collideActors={ClassDefault("bCollideActors")} blockActors={ClassDefault("bBlockActors")} blockPlayers={ClassDefault("bBlockPlayers")} radius={ClassDefault("CollisionRadius")} height={ClassDefault("CollisionHeight")}");

            // noCollisionFail skips both the placement search here and the encroachment test after
            // PostBeginPlay.
            if (!noCollisionFail)
            {
                // Placement is searched only when the class defaults collide with the world or
                // collide when placing, using the cylinder extent from the class template.
                if (UEInterpreter.ToBool(ClassDefault("bCollideWorld")) || UEInterpreter.ToBool(ClassDefault("bCollideWhenPlacing")))
                {
                    var spot = location;
                    var extent = GetCylinderExtentOfTemplate(cls);
                    // The hook takes precedence; with no hook and no BSP the result is null, and
                    // the requested location is used without a fit test.
                    var spotResult = SpawnFindSpotHook != null
                        ? SpawnFindSpotHook(extent, ref spot, true)
                        : Bsp == null ? null : (bool?)FindSpot(extent, ref spot, true);
                    if (spotResult != null)
                    {
                        bool spotFits = spotResult.Value;
                        Log($"spawn_probe class={cls.Name} fit={(spotFits ? "true" : "false")} location={location} spot={spot}");
                        if (!spotFits)
                        {
                            Log($"spawn_fail class={cls.Name} reason=findspot location={location}");
                            return null;
                        }
                        // A fitting spot may be adjusted, and the adjusted spot replaces the
                        // requested location for everything below.
                        location = spot;
                    }
                }
            }

            UEObject actor = premadeFactory != null
                ? premadeFactory()
                : new UEObject { Class = cls, Interp = interp };
            if (actor == null)
            {
                Log($"spawn_fail class={cls.Name} reason=frontend_construct location={location}");
                return null;
            }
            // Class defaults are loaded only into freshly built objects, so a premade object keeps
            // the properties its factory set.
            if (premadeFactory == null) actor.LoadDefaults();
            actor.Props["Name"] = new UEName(MakeUniqueSpawnName(interp, cls));
            actor.OuterPath = LevelPackageName;
            actor.Props["Location"] = location;
            actor.Props["OldLocation"] = location;
            actor.Props["Rotation"] = rotation;
            // Tag starts as the class name and is replaced by the tag argument only after
            // SetInitialState, so lifecycle handlers see the class name.
            actor.Props["Tag"] = new UEName(cls.Name);
            actor.Props["Level"] = self?.GetProp(PK.Level) ?? interp.GetLevelInfo();
            // bTicked is set to the inverse of LevelTicked.
            actor.Props.Set(PK.bTicked, LevelTicked ? BoxFalse : BoxTrue);
            // The region starts as the level, so the forced zone refresh after BeginPlay fires
            // zone events for any other zone.
            actor.SetDeclared("Actor", "Region", UEObject.MakeRegion(interp.GetLevelInfo(), -1, 0));

            if (owner != null)
            {
                // Owner is assigned directly rather than through SetOwner, so no LostChild fires;
                // GainedChild is looked up and called through Guard unless the owner's events are
                // blocked.
                actor.Props["Owner"] = owner;
                var gained = UELifecycle.ActorEventsBlocked(owner) ? null : interp.FindEventFunction(owner, "GainedChild");
                if (gained != null)
                    Guard(() => interp.CallFunction(owner, gained, args: new object[] { actor }), "GainedChild");
            }
            if (instigator != null) actor.Props["Instigator"] = instigator;

            // The actor is registered in the level lists, the spawn log and, if it collides with
            // actors, the collision hash before any of its own events run.
            Actors.Add(actor);
            ActorsById[actor.ObjectId] = actor;
            interp.SpawnLog.Add(actor);
            if (UEInterpreter.ToBool(actor.GetProp(PK.bCollideActors)))
                HashAddActor(actor);

            Log($"spawn class={cls.Name} name={actor.GetProp(PK.Name)} owner={owner?.GetProp(PK.Name)}");
            SpawnPrepareHook?.Invoke(actor);
            InitExecutionActor(actor);
            ValidateActorCollision(actor, false);
            CallLifecycle("Spawned");
            CallLifecycle("PreBeginPlay");
            CallLifecycle("BeginPlay");
            // Any lifecycle handler may destroy the new actor; every such point returns null to
            // the caller.
            if (actor.Destroyed) return null;
            // Zone is refreshed from the current Location, which BeginPlay handlers may have
            // changed, with bForceRefresh so the regions are rebuilt from scratch.
            SetActorZone(interp, actor, UEInterpreter.AsVector3(actor.GetProp(PK.Location)), false, true);
            if (actor.Destroyed) return null;
            Log($"spawn_zone class={cls.Name} region={actor.GetDeclared("Actor", "Region")}");
            CallLifecycle("PostBeginPlay");
            if (actor.Destroyed) return null;
            if (!noCollisionFail)
            {
                // The actor is taken out of the hash for the encroachment test and put back
                // afterwards; if it encroaches, it is destroyed and null is returned.
                if (UEInterpreter.ToBool(actor.GetProp(PK.bCollideActors)))
                    HashRemoveActor(actor);
                if (CheckEncroachment(interp, actor, UEInterpreter.AsVector3(actor.GetProp(PK.Location)),
                        UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false))
                {
                    DestroyActor(interp, actor);
                    return null;
                }
                if (UEInterpreter.ToBool(actor.GetProp(PK.bCollideActors)))
                    HashAddActor(actor);
            }
            CallLifecycle("SetInitialState");

            // FindBase runs only for an actor with no base that collides with the world, is a
            // Decoration, Inventory or Pawn, and has PHYS_None or PHYS_Rotating physics.
            if (actor.GetProp(PK.Base) == null && UEInterpreter.ToBool(actor.GetProp(PK.bCollideWorld)))
            {
                bool decorationOrInventory = UEInterpreter.ClassIsA(actor.Class, "Decoration")
                    || UEInterpreter.ClassIsA(actor.Class, "Inventory")
                    || UEInterpreter.ClassIsA(actor.Class, "Pawn");
                int physics = UEInterpreter.ToInt(actor.GetProp(PK.Physics));
                if (decorationOrInventory && (physics == UEInterpreter.PhysNone || physics == UEInterpreter.PhysRotating))
                    FindBase(interp, actor);
            }
            if (tag != null) actor.Props["Tag"] = new UEName(tag);

            return actor;

            // Reads a scalar from the class defaults, not from the new actor.
            object ClassDefault(string name) => UEObject.ClassDefaultScalar(cls, name);

            void CallLifecycle(string eventName)
            {
                // Skipped when the actor's events are blocked or it has no handler; the call runs
                // through Guard, labelled with the event name.
                var fn = UELifecycle.ActorEventsBlocked(actor) ? null : interp.FindEventFunction(actor, eventName);
                if (fn != null)
                    Guard(() => interp.CallFunction(actor, fn), eventName);
            }
        }

        private static bool PropBool(UEObject actor, string name)
        {
            return UEInterpreter.ToBool(actor?.GetProp(name));
        }

        private static UEVector ActorLocation(UEObject actor)
        {
            return UEInterpreter.AsVector3(actor?.GetProp(PK.Location));
        }

        private static bool IsPawn(UEObject actor)
        {
            return actor?.Class != null && UEInterpreter.ClassIsA(actor.Class, "Pawn");
        }

        /// <summary>
        /// Throws rather than answering when no BSP is loaded; otherwise it returns the BSP's fast
        /// line check between the two points.
        /// </summary>
        private bool SightLineClear(UEVector target, UEVector eye)
        {
            if (Bsp == null)
                throw new InvalidOperationException("AI sight query reached before BSP world load");
            return Bsp.FastLineCheckClear(target, eye);
        }

        private static UEVector ActorForward(UEObject actor, string rotationProp)
        {
            // Builds a coordinate frame from the named rotator property and returns its X axis as
            // the forward direction.
            UERotator rotation = UEInterpreter.AsRotator(actor.GetProp(rotationProp));
            BrushCoords coords = BrushCoords.Identity;
            coords.DivRotator(rotation.Pitch, rotation.Yaw, rotation.Roll);
            return coords.X;
        }
    }
}
