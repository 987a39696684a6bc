using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        /// <summary>What a play world is started with: the URL options and portal, the game,
        /// player and console classes from the install's inis, and the travel set carried in.</summary>
        public sealed class PlayWorldConfig
        {
            public string Options;
            public string Portal;
            public string DefaultGameClass;
            public string DefaultPlayerClass;
            public string UrlPlayerClass;
            public string ConsoleClass;
            /// <summary>Travelling actors by player name; null when nothing travels.</summary>
            public Dictionary<string, List<TravelActor>> TravelInfo;
        }

        /// <summary>One travelling actor: its class, its name, and the Travel properties that
        /// differ from the class defaults (a value, a <see cref="TravelActorRef"/> or a
        /// <see cref="TravelStructDelta"/>).</summary>
        public sealed class TravelActor
        {
            public UClass Class;
            public string Name;
            public readonly Dictionary<string, object> Props = new(UEPropNameComparer.Instance);
        }

        /// <summary>The fields of a travelling struct that differ from its defaults.</summary>
        public sealed class TravelStructDelta
        {
            public readonly Dictionary<string, object> Fields = new(UEPropNameComparer.Instance);
        }

        /// <summary>An actor reference of a travelling actor, kept by name and relinked on arrival.</summary>
        public sealed class TravelActorRef
        {
            public readonly string Name;
            public TravelActorRef(string name) { Name = name; }
        }

        /// <summary>A save value that names something the current game no longer has.</summary>
        public sealed class SaveUnresolved
        {
            public readonly string What;
            public SaveUnresolved(string what) { What = what; }
            public override string ToString() => "unresolved " + What;
        }

        /// <summary>What a save's structural pass found: its map, its mod record, its script
        /// package fingerprints (null before v5) and where its travel section starts (-1: none).</summary>
        private sealed class SaveScan
        {
            public string Map;
            public List<string> Mods;
            public List<(string Name, string Fingerprint)> Deps;
            public long EntryTravelAt = -1;
        }

        /// <summary>Turns the save scan into a check against the current scripts.</summary>
        private sealed class ScriptCheck
        {
            public string MapPath;
            public UEInterpreter Interp;
        }

        /// <summary>The first blocking hit of a single line check (FCheckResult of SingleLineCheck).</summary>
        public readonly struct LineCheckHit
        {
            public readonly bool Blocked;
            public readonly float Time;
            public readonly UEVector Location;
            public readonly UEVector Normal;
            public readonly UEObject Actor;
            public readonly int Node;

            public LineCheckHit(bool blocked, float time, UEVector loc, UEVector normal, UEObject actor, int node)
            {
                Blocked = blocked; Time = time; Location = loc; Normal = normal; Actor = actor; Node = node;
            }

            /// <summary>Same as <see cref="Blocked"/>.</summary>
            public bool Hit => Blocked;

            /// <summary>No hit: time 1, no actor, node -1.</summary>
            public static LineCheckHit None => new(false, 1f, UEVector.zero, UEVector.zero, null, -1);

            public void Deconstruct(out bool hit, out float time, out UEVector normal, out UEObject actor)
            {
                hit = Blocked; time = Time; normal = Normal; actor = Actor;
            }
        }

        /// <summary>The result record a move fills (FCheckResult): time 1 and node -1 until set.</summary>
        public sealed class MoveCheck
        {
            public float Time = 1f;
            public UEVector Normal;
            public UEObject Actor;
            /// <summary>The BSP node hit, -1 for none.</summary>
            public int Item = -1;
            public UEVector Location;

            public void Set(float time, UEVector normal, UEObject actor, int node, UEVector location)
            {
                Time = time; Normal = normal; Actor = actor; Item = node; Location = location;
            }

            /// <summary>Takes over a line check's result; a miss gives time 1 and no actor.</summary>
            public void FromTrace(in LineCheckHit hit)
                => Set(hit.Time, hit.Normal, hit.Actor, hit.Node, hit.Location);

            /// <summary>The result of the actor's last MoveActor, as MoveActor records it in the
            /// <c>_lastMove*</c> properties; an actor that never moved reads as no hit.</summary>
            public static MoveCheck FromActorProps(UEObject actor)
            {
                var m = new MoveCheck();
                if (actor == null) return m;
                if (actor.GetProp(PK._lastMoveFraction) is object f) m.Time = UEInterpreter.AsFloat(f);
                if (actor.GetProp(PK._lastMoveNormal) is object n) m.Normal = UEInterpreter.AsVector3(n);
                m.Actor = actor.GetProp(PK._lastMoveActor) as UEObject;
                if (actor.GetProp(PK._lastMoveNode) is object node) m.Item = UEInterpreter.ToInt(node);
                if (actor.GetProp(PK._lastMoveHitLocation) is object l) m.Location = UEInterpreter.AsVector3(l);
                return m;
            }
        }

        /// <summary>One hit of a multi-line check or a move sweep; Blocking tells whether it
        /// stops the mover.</summary>
        public readonly struct MoveHit
        {
            public readonly float Fraction;
            public readonly UEVector Normal;
            public readonly UEObject Actor;
            public readonly bool Blocking;
            public readonly int Node;
            public readonly UEVector Location;

            public MoveHit(float fraction, UEVector normal, UEObject actor, bool blocking, int node, UEVector loc)
            {
                Fraction = fraction; Normal = normal; Actor = actor; Blocking = blocking; Node = node; Location = loc;
            }
        }

        /// <summary>The outcome of a reach-test move: its time, normal and the actor hit.</summary>
        public readonly struct ReachHit
        {
            public readonly float Time;
            public readonly UEVector Normal;
            public readonly UEObject Actor;

            public ReachHit(float time, UEVector normal, UEObject actor)
            {
                Time = time; Normal = normal; Actor = actor;
            }
        }

        /// <summary>A decal on one BSP surface (FDecal): its actor, its four corners relative to
        /// the surface base, and the nodes of the surface it covers.</summary>
        public sealed class SurfDecal
        {
            public UEObject Actor;
            public readonly UEVector[] Vertices = new UEVector[4];
            public List<int> Nodes = new();
        }

        /// <summary>What TraceDecalSurface found: the point on the surface, the trace normal, the
        /// surface's flags, node and index; or a miss with the gate that refused it.</summary>
        public readonly struct DecalSurfaceHit
        {
            public readonly bool Hit;
            public readonly UEVector Point;
            public readonly UEVector Normal;
            public readonly int PolyFlags;
            public readonly int Node;
            public readonly int Surf;
            /// <summary>Why there is no decal surface; null on a hit.</summary>
            public readonly string Reason;

            public DecalSurfaceHit(bool hit, UEVector point, UEVector normal, int polyFlags, int node, int surf, string reason)
            {
                Hit = hit; Point = point; Normal = normal; PolyFlags = polyFlags; Node = node; Surf = surf; Reason = reason;
            }

            public static DecalSurfaceHit None(string reason)
                => new(false, UEVector.zero, UEVector.zero, 0, -1, -1, reason);
        }

        /// <summary>An animation channel laid over its owner's skeletal pose.</summary>
        public sealed class AnimChannelEntry
        {
            public UEObject Object;
            public int BoneIndex;
            /// <summary>The channel is destroyed once played through (bAnimTransient).</summary>
            public bool AutoDestroy;
        }

        /// <summary>One step of the jump-landing test trace: either an iteration of the landing
        /// loop (the zone's gravity, velocity and friction) or the FindBestJump gate.</summary>
        internal sealed class JumpTraceStep
        {
            public string Kind;
            public UEVector Gravity, ZoneVelocity;
            public float FluidFriction;
            public UEObject Zone;
            public bool PainZone, SameDamageType, CanSwim, WaterZone;
            public UEVector Delta, Normal, Location;
            public float Time;
            public UEObject Actor;

            public static JumpTraceStep Iteration(UEVector gravity, UEVector zoneVelocity, float fluidFriction, UEObject zone)
                => new() { Kind = "iteration", Gravity = gravity, ZoneVelocity = zoneVelocity, FluidFriction = fluidFriction, Zone = zone };

            public static JumpTraceStep Gate(bool painZone, bool sameDamageType, bool canSwim, bool waterZone)
                => new() { Kind = "gate", PainZone = painZone, SameDamageType = sameDamageType, CanSwim = canSwim, WaterZone = waterZone };

            /// <summary>A move of the jump test ("move", "farmove"): its delta or target, the hit, and where the pawn ended.</summary>
            public static JumpTraceStep Move(string kind, UEVector delta, float time, UEVector normal, UEObject actor, UEVector location)
                => new() { Kind = kind, Delta = delta, Time = time, Normal = normal, Actor = actor, Location = location };

            public override string ToString() => Kind switch
            {
                "gate" => $"gate pain={PainZone} sameDamage={SameDamageType} canSwim={CanSwim} water={WaterZone}",
                "iteration" => $"iteration gravity={Gravity} zoneVelocity={ZoneVelocity} friction={FluidFriction:R} zone={Zone?.GetProp(PK.Name)}",
                _ => $"{Kind} delta={Delta} time={Time:R} normal={Normal} actor={Actor?.GetProp(PK.Name)} location={Location}",
            };
        }

        /// <summary>Reports the end of a physics step to <see cref="PerformPhysicsTap"/> when disposed.</summary>
        private readonly struct PhysicsTapEnd : IDisposable
        {
            private readonly UELevelRuntime _rt;
            private readonly UEObject _actor;
            private readonly int _physics;
            private readonly float _dt;

            public PhysicsTapEnd(UELevelRuntime rt, UEObject actor, int physics, float dt)
            {
                _rt = rt; _actor = actor; _physics = physics; _dt = dt;
            }

            public void Dispose() => PerformPhysicsTap?.Invoke(_rt, _actor, _physics, _dt, false);
        }

        /// <summary>A cached cleanup plan of a struct, valid for one registry and package count.</summary>
        private sealed class CleanupPlanEntry
        {
            public UEClassRegistry Registry;
            public int Packages;
            public bool IsStruct;
            public (string Key, bool IsObject, UStruct Sub)[] Fields;
        }

        /// <summary>A vertex mesh actor's interpolated frame: the mesh, its verts, how many are
        /// valid, and the tween state of a negative AnimFrame.</summary>
        private sealed class VertexFrameCache
        {
            public Hp1VertexMesh Mesh;
            public UEVector[] Verts;
            public int Count;
            public string Seq;
            public float PrevFrame;
            public float Accum;
        }

        /// <summary>The skeletal pose state of one actor (UMeshInstance): the sampled bone
        /// places, the memoized mesh coordinates, the last sampled clip and the root motion.</summary>
        internal sealed class SkelCache
        {
            public string Mesh;
            public BonePlace[] Places;
            public BrushCoords MeshCoords;
            /// <summary>The coordinate inputs the memo was built from (see CoordsInputKeys).</summary>
            public object[] CoordsInputs;
            public bool CoordsPc24;
            public object CoordsHook;
            public bool HasPose;
            public string Seq;
            public float Frame;
            public float Alpha;
            public int FullApplies;
            public bool RootInit;
            public float RootFrame;
            public UEVector RootLocation;
            public UEVector RootDelta;
            public UEVector Adjust;
            public Hp1Box RenderBox;
        }

        /// <summary>Reads the shipped GameSaveInfo file as the game's file archive does: a read
        /// past the end leaves the destination as it was, so each read is given the current value.</summary>
        private sealed class ShippedFileReader
        {
            private readonly byte[] _data;
            private int _pos;

            public ShippedFileReader(byte[] data) { _data = data ?? Array.Empty<byte>(); }

            /// <summary>Copies up to n bytes into buf and returns how many were there.</summary>
            public int Serialize(byte[] buf, int n)
            {
                int got = Math.Max(0, Math.Min(n, _data.Length - _pos));
                Array.Copy(_data, _pos, buf, 0, got);
                _pos += got;
                return got;
            }

            /// <summary>A little-endian int over the bytes of current; a short read replaces
            /// only the low bytes it has.</summary>
            public int Int(int current)
            {
                byte[] b = BitConverter.GetBytes(current);
                Serialize(b, 4);
                return BitConverter.ToInt32(b, 0);
            }

            public byte Byte(byte current)
            {
                var b = new[] { current };
                Serialize(b, 1);
                return b[0];
            }
        }

        /// <summary>The moving-brush tracker's view of this level's movers.</summary>
        private sealed class TrackerHost : HeadlessBspModel.ITrackerHost
        {
            private readonly UELevelRuntime _rt;
            public TrackerHost(UELevelRuntime rt) { _rt = rt; }

            public bool IsTrackedBrush(object actor) => actor is UEObject a && TrackedBrush(a);

            public bool GetAssimilated(object actor) => UEInterpreter.ToBool(((UEObject)actor).GetProp("bAssimilated"));

            public void SetAssimilated(object actor, bool value) => ((UEObject)actor).Props["bAssimilated"] = value;

            /// <summary>Records the placement the brush is built at (SavedPos, SavedRot).</summary>
            public void SaveCurrent(object actor)
            {
                var a = (UEObject)actor;
                a.Props["SavedPos"] = UEInterpreter.AsVector3(a.GetProp(PK.Location));
                a.Props["SavedRot"] = UEInterpreter.AsRotator(a.GetProp(PK.Rotation));
            }

            public bool Moved(object actor)
            {
                var a = (UEObject)actor;
                return UEInterpreter.AsVector3(a.GetProp(PK.Location)) != UEInterpreter.AsVector3(a.GetProp("SavedPos"))
                    || !SameRotator(UEInterpreter.AsRotator(a.GetProp(PK.Rotation)), UEInterpreter.AsRotator(a.GetProp("SavedRot")));
            }

            public HeadlessBspModel.TrackedBrushModel ModelOf(object actor) => _rt.TrackedBrushModelOf((UEObject)actor);

            public HeadlessBspModel.BrushPlacement PlacementOf(object actor)
            {
                var a = (UEObject)actor;
                var rot = UEInterpreter.AsRotator(a.GetProp(PK.Rotation));
                return new HeadlessBspModel.BrushPlacement(UEInterpreter.AsVector3(a.GetProp(PK.Location)),
                    rot.Pitch, rot.Yaw, rot.Roll, UEInterpreter.AsVector3(a.GetProp(PK.PrePivot)),
                    BrushScaleOf(a, "MainScale"), BrushSheerOf(a, "MainScale"), BrushSheerAxisOf(a, "MainScale"),
                    BrushScaleOf(a, "PostScale"), BrushSheerOf(a, "PostScale"), BrushSheerAxisOf(a, "PostScale"));
            }
        }

        /// <summary>A skinned point of a single-group mesh, handed to <see cref="SkinRow"/>.</summary>
        private struct SkinPoint { public UEVector v; }

        /// <summary>A weighted point of a multi-group mesh, handed to <see cref="WeightedSkinRow"/>.</summary>
        private struct WeightedSkinPoint { public UEVector v; }
    }

    /// <summary>Actor.Physics modes, in UnrealScript's order.</summary>
    public enum EPhysics
    {
        PHYS_None,
        PHYS_Walking,
        PHYS_Falling,
        PHYS_Swimming,
        PHYS_Flying,
        PHYS_Rotating,
        PHYS_Projectile,
        PHYS_Rolling,
        PHYS_Interpolating,
        PHYS_MovingBrush,
        PHYS_Spider,
        PHYS_Trailer,
    }

    /// <summary>Actor.CollideType values the runtime tests (2: plain cylinder, 3: mesh or brush bounds).</summary>
    public enum CollideType
    {
        ColEnum0,
        ColEnum1,
        ColEnum2,
        ColEnum3,
    }

    /// <summary>The x87 condition codes Fcom sets.</summary>
    public static class X87Status
    {
        public const int Below = X87Ext.C0;
        public const int Equal = X87Ext.C3;
    }

    /// <summary>Shared engine constants.</summary>
    public static class UEConstants
    {
        /// <summary>Radians to rotator units: 32768 / pi.</summary>
        public const double OrthoScale = 32768.0 / Math.PI;
    }

    /// <summary>A two-int size.</summary>
    public readonly struct Vector2i
    {
        public readonly int X, Y;
        public Vector2i(int x, int y) { X = x; Y = y; }
        public override string ToString() => $"{X}x{Y}";
    }

    /// <summary>Times the asset phases of a level load when tracing is on.</summary>
    public static class Hp1Trace
    {
        public static void AssetPhase(Action phase, string label)
        {
            if (!UETrace.Enabled) { phase(); return; }
            var sw = Stopwatch.StartNew();
            phase();
            UETrace.Log($"asset_phase {label} ms={sw.Elapsed.TotalMilliseconds:F3}");
        }

        public static T AssetPhase<T>(Func<T> phase, string label)
        {
            if (!UETrace.Enabled) return phase();
            var sw = Stopwatch.StartNew();
            T r = phase();
            UETrace.Log($"asset_phase {label} ms={sw.Elapsed.TotalMilliseconds:F3}");
            return r;
        }
    }
}
