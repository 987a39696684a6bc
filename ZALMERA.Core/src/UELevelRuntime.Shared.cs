using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript
{
    // The registry, caches and helpers the other parts of the runtime share.
    public sealed partial class UELevelRuntime
    {
        // ---- actor registry (ULevel.Actors and its indexes) ----

        /// <summary>ULevel.Actors: every actor of the level in tick order; slot 0 is the LevelInfo.</summary>
        public readonly List<UEObject> Actors = new();
        /// <summary>The level's own actors by their export index in the map package.</summary>
        public readonly Dictionary<int, UEObject> ActorsByExport = new();
        /// <summary>Live actors by <see cref="UEObject.ObjectId"/>.</summary>
        public readonly Dictionary<int, UEObject> ActorsById = new();
        /// <summary>Object names already taken in this level, so a minted name is never reused.</summary>
        private readonly HashSet<string> _occupiedObjectNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>The spawn log the interpreter writes while this runtime is the entry world.</summary>
        private readonly List<UEObject> _entrySpawnLog = new();
        /// <summary>Set by the actor-graph loader when the map itself filled Actors[1].</summary>
        internal bool _levelSlotOneLoaded;
        /// <summary>The travel set the level was entered with (a copy of the config's).</summary>
        public Dictionary<string, List<TravelActor>> LevelTravelInfo { get; private set; }
        /// <summary>The travel set a save records for the level; the same instance as
        /// <see cref="LevelTravelInfo"/> after a travel, the loaded one after a load.</summary>
        public Dictionary<string, List<TravelActor>> LevelEntryTravel { get; private set; }
        /// <summary>The ETravelType of the pending open request (1: TRAVEL_Partial).</summary>
        private int _openRequestType = 1;

        // ---- input, render device and host services ----

        /// <summary>The viewport input: bindings, axes and the key journal.</summary>
        public UEInput Input { get; } = new UEInput();
        /// <summary>RenDev->HighDetailActors of the configured render device.</summary>
        public bool HighDetailActors;
        /// <summary>RenDev->Coronas of the configured render device.</summary>
        public bool RenderDeviceCoronas;
        /// <summary>RenDev->VolumetricLighting of the configured render device.</summary>
        public bool RenderDeviceVolumetricLighting;
        /// <summary>Texture poly flags and footstep sounds of the loaded map's textures.</summary>
        public readonly UETextureFactsReader TextureFacts = new();
        /// <summary>Turns off the first-use cache warming after a load.</summary>
        public bool LoadWarmDisabled;
        /// <summary>Where appComputerName reads the machine name.</summary>
        internal static Func<string> ComputerNameSource = () => Environment.MachineName;
        /// <summary>The wall clock the level's calendar fields follow.</summary>
        public Func<DateTime> LocalTimeSource = () => DateTime.Now;
        /// <summary>Per class: the float properties flagged Input that ResetPlayerInputAxes zeroes.</summary>
        private static readonly Dictionary<UClass, List<string>> _inputFloatProps = new(UERefComparer<UClass>.Instance);

        // ---- collision hash bookkeeping ----

        /// <summary>Actor -> its collision-hash handle.</summary>
        private readonly Dictionary<UEObject, int> _hashHandle = new(UERefComparer<UEObject>.Instance);
        /// <summary>Handle -> actor.</summary>
        private readonly Dictionary<int, UEObject> _hashActor = new();
        /// <summary>Handle -> the location the actor was hashed at.</summary>
        private readonly Dictionary<int, UEVector> _hashColLocation = new();

        // ---- brushes, the brush tracker and world caches ----

        /// <summary>Brush models of the map by export index.</summary>
        private readonly Dictionary<int, HeadlessBspModel> _brushModels = new();
        /// <summary>Tracked (mover) brush models by export index.</summary>
        private readonly Dictionary<int, HeadlessBspModel.TrackedBrushModel> _trackedBrushModels = new();
        /// <summary>Bounds of the map's brush models by export index.</summary>
        public Dictionary<int, BrushBounds> BrushBoundsByExport { get; private set; } = new();
        /// <summary>Tracker surface -> the mover owning it and its link slot.</summary>
        private readonly Dictionary<int, (UEObject Actor, int Slot)> _trackerSurfOwner = new();
        /// <summary>Tracker surfaces that movers sharing one brush model both own.</summary>
        private readonly HashSet<int> _trackerSurfShared = new();
        /// <summary>Scratch of the mover cut: node -> the node naming it as successor.</summary>
        private readonly Dictionary<int, int> _cutPrev = new();
        /// <summary>Texture poly flags by surface, for <see cref="_surfTexModel"/>.</summary>
        private readonly Dictionary<int, int> _surfTexFlags = new();
        /// <summary>The one occlusion world OcclusionWorld refills on each call.</summary>
        private readonly UEOcclusionWorld _occlusionWorld = new();
        /// <summary>Texture objects handed to traces, by material identity.</summary>
        private readonly Dictionary<string, UEObject> _traceTextureObjects = new();

        // ---- the mover geometry being built (BuildMoverGeometry), one mover at a time ----

        private UEVector BrushMainScale;
        private UEVector brushPrePivot;
        private UEVector brushPostScale;
        private (UEVector X, UEVector Y, UEVector Z) axes;
        private UEVector brushOrigin;

        /// <summary>A brush vertex at the mover's key pose: PrePivot off, MainScale, the rotation,
        /// PostScale, then the origin.</summary>
        private UEVector ScaleBrushVertex(UEVector v)
        {
            var local = new UEVector((v.x - brushPrePivot.x) * BrushMainScale.x,
                (v.y - brushPrePivot.y) * BrushMainScale.y, (v.z - brushPrePivot.z) * BrushMainScale.z);
            var r = Rotate(local);
            return new UEVector(r.x * brushPostScale.x + brushOrigin.x,
                r.y * brushPostScale.y + brushOrigin.y, r.z * brushPostScale.z + brushOrigin.z);
        }

        /// <summary>A texture axis at the mover's pose, by the inverse transpose of the vertex
        /// transform, so it stays perpendicular to the transformed surface.</summary>
        private UEVector ScaleBrushVector(UEVector v)
        {
            var r = Rotate(new UEVector(v.x / BrushMainScale.x, v.y / BrushMainScale.y, v.z / BrushMainScale.z));
            return new UEVector(r.x / brushPostScale.x, r.y / brushPostScale.y, r.z / brushPostScale.z);
        }

        /// <summary>A normal at the mover's pose, renormalized (zero stays zero).</summary>
        private UEVector ScaleBrushNormal(UEVector n)
        {
            var v = ScaleBrushVector(n);
            double size = Math.Sqrt((double)v.x * v.x + (double)v.y * v.y + (double)v.z * v.z);
            return size < 1e-8 ? UEVector.zero
                : new UEVector((float)(v.x / size), (float)(v.y / size), (float)(v.z / size));
        }

        private UEVector Rotate(UEVector v) => new(
            (float)((double)v.x * axes.X.x + (double)v.y * axes.Y.x + (double)v.z * axes.Z.x),
            (float)((double)v.x * axes.X.y + (double)v.y * axes.Y.y + (double)v.z * axes.Z.y),
            (float)((double)v.x * axes.X.z + (double)v.y * axes.Y.z + (double)v.z * axes.Z.z));

        /// <summary>Movers are built in the order of their exports in the map; spawned movers,
        /// which have none, come last.</summary>
        private static int MoverBuildOrder(UEObject mover)
        {
            int export = UEInterpreter.ToInt(mover.GetProp(PK.ExportIndex));
            return export > 0 ? export : int.MaxValue;
        }

        // ---- decals ----

        /// <summary>The clipped pieces drawn on each decal during the current frame, all views.</summary>
        private readonly Dictionary<SurfDecal, List<DecalPiece>> _drawnDecalPieces = new();
        /// <summary>Size and DrawScale of each decal texture, by texture key.</summary>
        private readonly Dictionary<string, (int, int, float)> _decalTexScale = new();
        // DrawFrameDecals scratch, reused from frame to frame: drawn polys by surface, the
        // surfaces in first-drawn order, the clip output and a pool of emptied lists.
        private readonly Dictionary<int, List<(int, UEVector[])>> _dfPolys = new();
        private readonly List<int> _dfOrder = new();
        private readonly List<UEDecalClip.Point> _dfClip = new();
        private readonly Stack<List<(int, UEVector[])>> _dfListPool = new();
        /// <summary>The fractions at which a decal gesture's stroke is densified between two samples.</summary>
        private static readonly double[] GestureDensifyFractions = { 0.25, 0.5, 0.75 };

        // ---- animation and skeletal poses ----

        /// <summary>The animation channels laid over each owner's pose.</summary>
        private readonly Dictionary<UEObject, List<AnimChannelEntry>> _animChannels = new(UERefComparer<UEObject>.Instance);
        /// <summary>Animation misses already warned about, by class and sequence.</summary>
        private readonly HashSet<string> _animMissWarned = new();
        /// <summary>The skeletal pose state of each actor.</summary>
        private readonly Dictionary<UEObject, SkelCache> _skelCache = new(UERefComparer<UEObject>.Instance);
        /// <summary>The interpolated frame of each vertex-mesh actor, dropped with the actor.</summary>
        private readonly ConditionalWeakTable<UEObject, VertexFrameCache> _vertexFrames = new();
        /// <summary>The properties the mesh coordinates are built from; the memo holds while
        /// none of them changes.</summary>
        private static readonly int[] CoordsInputKeys =
        {
            PK.Mesh, PK.DrawScale, PK.Wideness, PK.PrePivot, PK.Rotation, PK.Location,
            PK.bAlignBottom, PK.bCollideWorld, PK.Physics, PK.CollideType, PK.CollisionHeight,
        };

        /// <summary>Whether two vectors hold the same bits.</summary>
        private static bool SameBits(UEVector a, UEVector b)
            => BitConverter.SingleToInt32Bits(a.x) == BitConverter.SingleToInt32Bits(b.x)
               && BitConverter.SingleToInt32Bits(a.y) == BitConverter.SingleToInt32Bits(b.y)
               && BitConverter.SingleToInt32Bits(a.z) == BitConverter.SingleToInt32Bits(b.z);

        /// <summary>Loads a float into an x87 register.</summary>
        private static X87Ext Load87(float v) => X87Ext.From(v);

        /// <summary>One row of a single-group skinning: a·x + b·y + c·z + d at 64-bit precision,
        /// stored as a float.</summary>
        private static float SkinRow(float a, float b, float c, float d, ref SkinPoint e)
        {
            X87Ext s = X87Ext.Round64(X87Ext.Round64(Load87(a) * Load87(e.v.x)) + X87Ext.Round64(Load87(b) * Load87(e.v.y)));
            s = X87Ext.Round64(s + X87Ext.Round64(Load87(c) * Load87(e.v.z)));
            return X87Ext.Round64(s + Load87(d)).ToFloat();
        }

        /// <summary>One row of a weighted skinning: z·v.z + y·v.y + x·v.x + o at 64-bit precision,
        /// left in the register.</summary>
        private static X87Ext WeightedSkinRow(float z, float y, float x, float o, ref WeightedSkinPoint e)
        {
            X87Ext s = X87Ext.Round64(X87Ext.Round64(Load87(z) * Load87(e.v.z)) + X87Ext.Round64(Load87(y) * Load87(e.v.y)));
            s = X87Ext.Round64(s + X87Ext.Round64(Load87(x) * Load87(e.v.x)));
            return X87Ext.Round64(s + Load87(o));
        }

        /// <summary>v by the transpose of t's axes (FVector::TransformVectorBy(Coords.Transpose())):
        /// rounded at each step inside the fast-math window, once otherwise.</summary>
        private static UEVector TransformByTranspose(UEVector v, in BrushCoords t)
        {
            float Row(float ax, float ay, float az)
            {
                if (UEWorldFrameProducer.FastMathWindow)
                {
                    double R(double d) => X87Ext.Round24(d);
                    return (float)R(R(R((double)v.x * ax) + R((double)v.y * ay)) + R((double)v.z * az));
                }
                X87Ext s = X87Ext.Round64(X87Ext.Round64(Load87(v.x) * Load87(ax)) + X87Ext.Round64(Load87(v.y) * Load87(ay)));
                return X87Ext.Round64(s + X87Ext.Round64(Load87(v.z) * Load87(az))).ToFloat();
            }
            return new UEVector(Row(t.X.x, t.Y.x, t.Z.x), Row(t.X.y, t.Y.y, t.Z.y), Row(t.X.z, t.Y.z, t.Z.z));
        }

        /// <summary>Radians to rotator units.</summary>
        private const double OrthoRadToUnr = UEConstants.OrthoScale;

        // ---- navigation and physics ----

        /// <summary>The level's ReachSpecs table; null until a world is loaded.</summary>
        public IReadOnlyList<LevelReachSpecRef> ReachSpecs { get; private set; }
        /// <summary>The NavigationPoint tables of ReachSpecs that start at the point.</summary>
        private static readonly string[] PathListNames = { "Paths", "PrunedPaths" };
        /// <summary>The directions FindNewFloor probes, each traced MaxStepHeight against it (the
        /// trace ends at Location - MaxStepHeight·dir): down first, then +X, -X, +Y, -Y, and up last.</summary>
        private static readonly UEVector[] FloorProbeDirs =
        {
            new(0f, 0f, 1f), new(-1f, 0f, 0f), new(1f, 0f, 0f), new(0f, -1f, 0f), new(0f, 1f, 0f), new(0f, 0f, -1f),
        };
        /// <summary>Logs the hits of a multi-line check that share a fraction.</summary>
        public static bool TraceTies = UETrace.Enabled;

        /// <summary>
        /// The initial velocity of a jump from the pawn to dest: vertical speed baseZ, and the
        /// horizontal speed that covers the distance in the time the fall under the zone's gravity
        /// takes to come back down to dest's height (the apex when dest is out of reach), capped at
        /// GroundSpeed.
        /// </summary>
        public UEVector SuggestJumpVelocity(UEObject pawn, UEVector dest, float baseZ)
        {
            var loc = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
            var zone = ZoneOf(pawn, "Region");
            float gravityZ = zone == null ? 0f : UEInterpreter.AsVector3(zone.GetProp(PK.ZoneGravity)).z;
            double dx = (double)dest.x - loc.x, dy = (double)dest.y - loc.y, dz = (double)dest.z - loc.z;
            double flight;
            if (gravityZ >= 0f)
                flight = baseZ > 0f ? Math.Max(dz, 0.0) / baseZ : 0.0;
            else
            {
                double g = -gravityZ;
                double toApex = Math.Max(baseZ, 0f) / g;
                double apexRise = 0.5 * baseZ * toApex;
                // The descending root of dz = baseZ·t − g·t²/2; an unreachable height ends at the apex.
                flight = apexRise > dz ? toApex + Math.Sqrt(2.0 * (apexRise - dz) / g) : toApex;
            }
            double xy = Math.Sqrt(dx * dx + dy * dy);
            float groundSpeed = UEInterpreter.AsFloat(pawn.GetProp(PK.GroundSpeed));
            double speed = flight > 0.0 ? Math.Min(groundSpeed, xy / flight) : groundSpeed;
            if (xy <= 0.0) return new UEVector(0f, 0f, baseZ);
            return new UEVector((float)(dx / xy * speed), (float)(dy / xy * speed), baseZ);
        }

        /// <summary>Records one move of a jump test into the test trace.</summary>
        private void RecordJumpStep(string kind, UEVector delta, in ReachHit hit, UEObject pawn)
        {
            JumpTraceForTest?.Add(JumpTraceStep.Move(kind, delta, hit.Time, hit.Normal, hit.Actor,
                UEInterpreter.AsVector3(pawn.GetProp(PK.Location))));
            if (DetailedJournal)
                Log($"jump_step kind={kind} delta={delta} time={hit.Time:R} normal={hit.Normal} " +
                    $"actor={hit.Actor?.GetProp(PK.Name)} location={pawn.GetProp(PK.Location)}");
        }

        /// <summary>PHYS_Interpolating of an InterpolationManager.</summary>
        public void PhysInterpolating(UEInterpreter interp, UEObject actor, float dt)
            => throw new NotSupportedException(
                $"PHYS_Interpolating of {actor?.Class?.Name} {actor?.GetProp(PK.Name)}: the InterpolationManager path is not ported");

        // ---- guard ----

        /// <summary>The guard that runs a body bare, so an exception reaches its caller.</summary>
        private static readonly Action<Action, string> DefaultGuard = (body, what) => body();
        private Action<Action, string> _guard = DefaultGuard;
        /// <summary>The guard of level work whose result the caller needs; the default runs the body bare.</summary>
        public Func<Func<bool>, string, bool> GuardResult = (body, what) => body();

        // ---- saves ----

        /// <summary>Transient property names by class; a save skips them.</summary>
        private readonly Dictionary<UClass, HashSet<string>> _transientProps = new(UERefComparer<UClass>.Instance);
        /// <summary>The latent actions by the number saves of version 1 and 2 stored.</summary>
        private static readonly string[] LatentNamesV2 =
        {
            "Continue", "Stop", "Sleep", "FinishAnim", "FinishInterpolation", "MoveTo", "MoveToward",
            "StrafeTo", "StrafeFacing", "TurnTo", "TurnToward", "WaitForLanding",
        };
        /// <summary>The object and struct slots CleanupDestroyed visits, per struct.</summary>
        private static readonly ConditionalWeakTable<UStruct, CleanupPlanEntry> _cleanupPlans = new();

        // ---- ticking and profiling ----

        /// <summary>Stopwatch ticks and tick counts per actor class while ProfileTicks is on.</summary>
        public static readonly Dictionary<string, (long, int)> ProfileByClass = new();
        /// <summary>The owner-first recursion's visiting set, shared by a whole tick pass.</summary>
        private readonly HashSet<UEObject> _passVisiting = new(UERefComparer<UEObject>.Instance);
        private readonly HashSet<UEObject> _ownersOutsideWarned = new(UERefComparer<UEObject>.Instance);
        private readonly HashSet<UEObject> _simulatedPawnWarned = new(UERefComparer<UEObject>.Instance);
        /// <summary>Boxed booleans, stored without allocating.</summary>
        private static readonly object BoxTrue = true, BoxFalse = false;

        // ---- wind: 80-bit extended arithmetic ----

        private readonly partial struct Ext80 : IComparable<Ext80>
        {
            /// <summary>The value is _m · 2^_e, _m holding at most 64 significant bits.</summary>
            private readonly BigInteger _m;
            private readonly int _e;

            private Ext80(BigInteger m, int e)
            {
                // Every result is rounded to the 64-bit significand of an x87 register, half to even.
                int shift = (int)BitLen(BigInteger.Abs(m)) - 64;
                if (shift > 0)
                {
                    var mag = BigInteger.Abs(m);
                    var half = BigInteger.One << (shift - 1);
                    var rest = mag & ((BigInteger.One << shift) - 1);
                    mag >>= shift;
                    if (rest > half || (rest == half && !mag.IsEven)) mag += 1;
                    m = m.Sign < 0 ? -mag : mag;
                    e += shift;
                }
                _m = m;
                _e = m.IsZero ? 0 : e;
            }

            public static implicit operator Ext80(double v) => From(v);

            /// <summary>The exact value of a double (NaN and infinities are not representable).</summary>
            public static Ext80 From(double v)
            {
                if (!double.IsFinite(v)) throw new ArithmeticException("Ext80: non-finite value");
                long bits = BitConverter.DoubleToInt64Bits(v);
                int exp = (int)((bits >> 52) & 0x7FF);
                long frac = bits & 0xFFFFFFFFFFFFFL;
                if (exp == 0) exp = 1; else frac |= 1L << 52;
                var m = new BigInteger(frac);
                return new Ext80(bits < 0 ? -m : m, exp - 1075);
            }

            public static Ext80 Add(Ext80 a, Ext80 b)
            {
                if (a._m.IsZero) return b;
                if (b._m.IsZero) return a;
                int e = Math.Min(a._e, b._e);
                return new Ext80((a._m << (a._e - e)) + (b._m << (b._e - e)), e);
            }

            public static Ext80 Sub(Ext80 a, Ext80 b) => Add(a, new Ext80(-b._m, b._e));

            public static Ext80 Mul(Ext80 a, Ext80 b) => new(a._m * b._m, a._e + b._e);

            public static Ext80 Div(Ext80 a, Ext80 b)
            {
                if (b._m.IsZero) throw new DivideByZeroException("Ext80: division by zero");
                if (a._m.IsZero) return a;
                // Enough quotient bits for a 64-bit significand plus rounding, and a sticky bit
                // for any remainder so halfway cases round correctly.
                int k = Math.Max(0, 67 + (int)BitLen(BigInteger.Abs(b._m)) - (int)BitLen(BigInteger.Abs(a._m)));
                var q = BigInteger.DivRem(BigInteger.Abs(a._m) << k, BigInteger.Abs(b._m), out var rem);
                q = (q << 1) | (rem.IsZero ? BigInteger.Zero : BigInteger.One);
                if (a._m.Sign * b._m.Sign < 0) q = -q;
                return new Ext80(q, a._e - b._e - k - 1);
            }

            public int CompareTo(Ext80 other) => Sub(this, other)._m.Sign;

            /// <summary>-1, 0 or 1 by the sign of the value.</summary>
            public double SignOrZero => _m.Sign;

            private static long BitLen(BigInteger v) => v.IsZero ? 0 : v.GetBitLength();
        }
    }
}
