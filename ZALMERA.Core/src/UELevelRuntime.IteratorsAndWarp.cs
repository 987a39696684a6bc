/*
 * Native handlers for actor iterators, line traces, warp-zone coordinate transforms and wind
 * sampling. Iterator natives return nothing; each sets interp.PendingIterator, which the
 * interpreter then drives, and most filter by an optional class argument resolved through
 * ClassArg. Trace, Warp and UnWarp return results by overwriting slots of the args array. WindAt
 * is a static calculation fed either one Wind actor (WindNative) or every Wind actor in Actors
 * (TotalWind), while TickWind advances the per-actor Fluc and FlucVel props that WindAt later
 * reads. Shared runtime state used here includes CollisionHash, Bsp, Actors, FrandHook and the
 * WindFluctuationSkipped counter.
 */
using UELib.Core;
using ZALMERA.Core;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UELib.Flags;
using UELib.Types;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        /// <summary>
        /// Collects candidates from the collision hash inside a cube around the query point, keeps
        /// those strictly inside the sphere, and defers the class, hidden and line-of-sight tests
        /// to the iterator predicate. A null context object returns null and sets no iterator.
        /// </summary>
        public object VisibleCollidingActorsNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            if (self == null) return null;
            // No BSP-only fallback: without the collision hash or the BSP
            // there is no visible-collision result to return.
            if (CollisionHash == null)
                throw new InvalidOperationException("VisibleCollidingActors reached before InitCollisionHash");
            if (Bsp == null)
                throw new InvalidOperationException("VisibleCollidingActors reached before BSP world load");

            var baseClass = ClassArg(args, 0);
            // args[1] is not read. A missing, null or zero radius becomes 1000.
            float radius = args.Length > 2 && args[2] != null ? UEInterpreter.AsFloat(args[2]) : 0f;
            if (radius == 0f) radius = 1000f;
            // With no explicit location the query is centred on the calling actor's own Location.
            var loc = args.Length > 3 && args[3] != null ? UEInterpreter.AsVector3(args[3]) : UEInterpreter.AsVector3(self.GetProp(PK.Location));
            bool ignoreHidden = args.Length > 4 && args[4] != null && UEInterpreter.ToBool(args[4]);

            // The hash query box spans loc - radius to loc + radius per axis; with radius 1000 at
            // the origin that is -1000..1000 on x, y and z.
            var rad = new UEVector(radius, radius, radius);
            float radSquared = radius * radius;
            var entries = new List<UEObject>();
            foreach (int i in CollisionHash.EncroachmentCandidates(loc - rad, loc + rad))
            {
                var actor = HashActor(i);
                if (actor == null || actor.Destroyed) continue;
                var dp = UEInterpreter.AsVector3(actor.GetProp(PK.Location)) - loc;
                // The test is strict: with radius 1000, an actor at offset (600, 800, 0) has
                // squared distance 1,000,000 and is skipped.
                if (UEVector.Dot(dp, dp) >= radSquared) continue;
                entries.Add(actor);
            }
            // Entries are handed to the iterator in the reverse of the order the hash returned
            // them.
            entries.Reverse();

            // The predicate runs per entry when the iterator visits it, so class, bHidden and the
            // BSP state are read at visit time, not when the list was built.
            interp.PendingIterator = new UEVisibleCollidingIterator(entries, actor =>
            {
                // A null or unresolved class argument accepts every class.
                if (baseClass != null && !ZALMERA.Core.UEClassRegistry.Shared.IsChildOfClass(actor.Class, baseClass)) return false;
                if (ignoreHidden && UEInterpreter.ToBool(actor.GetProp(PK.bHidden))) return false;
                // The visibility predicate returns true only when the line
                // check succeeds; it does not test Blocks(...).
                return Bsp.FastLineCheckClear(UEInterpreter.AsVector3(actor.GetProp(PK.Location)), loc);
            });
            return null;
        }

        public object AllActorsNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var baseClass = ClassArg(args, 0);
            // The tag may arrive as a UEName or any object; other objects use ToString.
            string tag = args.Length > 2 && args[2] != null
                ? (args[2] is UEName n ? n.Value : args[2].ToString())
                : null;
            // An empty tag or "None" in any letter case means no tag filter.
            if (string.IsNullOrEmpty(tag) || tag.Equals("None", StringComparison.OrdinalIgnoreCase)) tag = null;
            interp.PendingIterator = new UEAllActorsIterator(Actors, baseClass, tag);
            return null;
        }

        // ChildActors' predicate: the candidate is self or reaches self
        // through its Owner chain.
        public object ChildActorsNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            // self matches itself. If self is null, the walk ends at a null Owner without ever
            // matching, so nothing is returned.
            interp.PendingIterator = new UEActorWalkIterator(Actors, ClassArg(args, 0), a =>
            {
                var cur = a;
                while (cur != null)
                {
                    if (ReferenceEquals(cur, self)) return true;
                    cur = cur.GetProp(PK.Owner) as UEObject;
                }
                return false;
            });
            return null;
        }

        public object BasedActorsNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            // Only actors whose Base prop is exactly the calling actor by reference pass.
            interp.PendingIterator = new UEActorWalkIterator(Actors, ClassArg(args, 0),
                a => ReferenceEquals(a.GetProp(PK.Base) as UEObject, self));
            return null;
        }

        public object TouchingActorsNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            // The candidates come from the caller's TouchList rather than Actors, and the
            // predicate accepts all of them, so only the class argument filters.
            interp.PendingIterator = new UEActorWalkIterator(self.TouchList(), ClassArg(args, 0), _ => true);
            return null;
        }

        // ZoneActors' predicate is a raw reference compare of Region.Zone
        // against the actor's Level or this actor.
        public object ZoneActorsNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            // When Region is not an object the zone reads as null, so the first test then passes
            // only if the actor's Level prop is also null.
            interp.PendingIterator = new UEActorWalkIterator(Actors, ClassArg(args, 0),
                a => ReferenceEquals((a.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone), a.GetProp(PK.Level))
                    || ReferenceEquals((a.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone), self));
            return null;
        }

        /// <summary>
        /// Argument slots: 0 and 1 receive hit location and normal, 2 is the end, 3 the start
        /// (default: caller Location), 4 the actor-collision switch (default: caller
        /// bCollideActors), 5 the extent (default zero).
        /// </summary>
        public UEObject TraceNative(UEInterpreter interp, UEFrame frame, object[] args, out LineCheckHit hit)
        {
            var self = frame.Context ?? frame.Object;
            var end = UEInterpreter.AsVector3(args.Length > 2 ? args[2] : null);
            var start = args.Length > 3 && args[3] != null ? UEInterpreter.AsVector3(args[3]) : UEInterpreter.AsVector3(self?.GetProp(PK.Location));
            bool extent = args.Length > 4 && args[4] != null ? UEInterpreter.ToBool(args[4]) : UEInterpreter.ToBool(self?.GetProp(PK.bCollideActors));
            var extentV = args.Length > 5 && args[5] != null ? UEInterpreter.AsVector3(args[5]) : UEVector.zero;
            // The switch chooses between two trace flag masks passed to SingleLineCheck; the
            // caller is passed as both source and ignored actor.
            hit = SingleLineCheck(interp, self, self, start, end, extentV, extent ? 23 : 6);
            // A hit counts only when it is blocked and carries an actor; otherwise both out slots
            // are zeroed and null is returned.
            bool moved = hit.Blocked && hit.Actor != null;
            // Out slots are written only when the args array is long enough to hold them.
            if (args.Length != 0) args[0] = moved ? hit.Location : UEVector.zero;
            if (args.Length > 1) args[1] = moved ? hit.Normal : UEVector.zero;
            return moved ? hit.Actor : null;
        }

        /// <summary>
        /// Argument slots 4, 5 and 6 hold end, start (default: caller Location) and extent; hits
        /// keep MultiLineCheck's order, with null or destroyed actors dropped.
        /// </summary>
        public object TraceActorsNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            var end = UEInterpreter.AsVector3(args.Length > 4 ? args[4] : null);
            var start = args.Length > 5 && args[5] != null ? UEInterpreter.AsVector3(args[5]) : UEInterpreter.AsVector3(self?.GetProp(PK.Location));
            var ext = args.Length > 6 && args[6] != null ? UEInterpreter.AsVector3(args[6]) : UEVector.zero;
            var hits = new List<UETraceActorsIterator.Hit>();
            // The level-ordering actor passed to MultiLineCheck is the first entry of Actors, or
            // the LevelInfo when Actors is empty.
            var firstActor = Actors.Count > 0 ? Actors[0] : interp.GetLevelInfo();
            foreach (var c in MultiLineCheck(start, end, ext, true, firstActor))
            {
                var actor = c.Actor;
                if (actor == null || actor.Destroyed) continue;
                hits.Add(new UETraceActorsIterator.Hit { Actor = actor, HitLoc = c.Location, HitNorm = c.Normal });
            }
            interp.PendingIterator = new UETraceActorsIterator(hits);
            return null;
        }

        /// <summary>
        /// Returns a UClass argument unchanged; any other value is turned into a name and looked up
        /// in the shared class registry, and a missing or empty name yields null.
        /// </summary>
        static UELib.Core.UClass ClassArg(object[] args, int index)
        {
            if (args.Length <= index || args[index] == null) return null;
            var exactClass = args[index] as UELib.Core.UClass;
            if (exactClass != null) return exactClass;
            string className = ClassNameArg(args, index);
            return string.IsNullOrEmpty(className)
                ? null
                : UEClassRegistry.Shared.Find(className);
        }

        /// <summary>
        /// Produces the lookup name from a UClass, another UObject, a UEName or, failing those,
        /// ToString.
        /// </summary>
        static string ClassNameArg(object[] args, int index)
        {
            if (args.Length <= index || args[index] == null) return null;
            if (args[index] is UELib.Core.UClass c) return c.Name?.ToString();
            if (args[index] is UELib.Core.UObject obj) return obj.Name?.ToString();
            if (args[index] is UEName name) return name.Value;
            return args[index].ToString();
        }

        /// <summary>
        /// Reads the WarpCoords struct prop into a BrushCoords; throws if the prop is absent or not
        /// decoded as a struct, so Warp and UnWarp never run with missing coordinates.
        /// </summary>
        static BrushCoords WarpCoordsOf(UEObject self)
        {
            var coords = self?.GetProp(PK.WarpCoords) as UEObject;
            if (coords == null || !coords.IsStruct)
                throw new InvalidOperationException($"WarpZoneInfo has no decoded WarpCoords actor={self?.GetProp(PK.Name)}");
            return new BrushCoords
            {
                Origin = UEInterpreter.AsVector3(coords.GetProp(PK.Origin)),
                X = UEInterpreter.AsVector3(coords.GetProp(PK.XAxis)),
                Y = UEInterpreter.AsVector3(coords.GetProp(PK.YAxis)),
                Z = UEInterpreter.AsVector3(coords.GetProp(PK.ZAxis))
            };
        }

        /// <summary>
        /// Transposes the 3x3 axis matrix and clears Origin. Example: X=(0,1,0), Y=(-1,0,0),
        /// Z=(0,0,1) gives X'=(0,-1,0), Y'=(1,0,0), Z'=(0,0,1).
        /// </summary>
        static BrushCoords InverseAxes(in BrushCoords c)
        {
            return new BrushCoords
            {
                Origin = UEVector.zero,
                X = new UEVector(c.X.x, c.Y.x, c.Z.x),
                Y = new UEVector(c.X.y, c.Y.y, c.Z.y),
                Z = new UEVector(c.X.z, c.Y.z, c.Z.z)
            };
        }

        static UEVector WarpTransposeOrigin(in BrushCoords c)
        {
            // TransformVector is called on a local copy so the readonly in parameter is never the
            // receiver; the transformed origin is then negated.
            var copy = c;
            return -copy.TransformVector(c.Origin);
        }

        /// <summary>
        /// Dot product in double, rounded to float once at the end.
        /// </summary>
        static float WarpRow(double dx, double dy, double dz, float ax, float ay, float az)
        {
            return (float)(dx * ax + dy * ay + dz * az);
        }

        /// <summary>
        /// Component i is the dot product of (dx,dy,dz) with axis i; with X=(0,1,0) and d=(5,0,0)
        /// the first component is 0.
        /// </summary>
        static UEVector WarpDirect(in BrushCoords c, double dx, double dy, double dz)
        {
            return new UEVector(WarpRow(dx, dy, dz, c.X.x, c.X.y, c.X.z),
                                WarpRow(dx, dy, dz, c.Y.x, c.Y.y, c.Y.z),
                                WarpRow(dx, dy, dz, c.Z.x, c.Z.y, c.Z.z));
        }

        /// <summary>
        /// Computes dx*X + dy*Y + dz*Z; with X=(0,1,0), Y=(-1,0,0) and d=(5,0,0) the result is
        /// (0,5,0).
        /// </summary>
        static UEVector WarpTransposed(in BrushCoords c, double dx, double dy, double dz)
        {
            return new UEVector(WarpRow(dx, dy, dz, c.X.x, c.Y.x, c.Z.x),
                                WarpRow(dx, dy, dz, c.X.y, c.Y.y, c.Z.y),
                                WarpRow(dx, dy, dz, c.X.z, c.Y.z, c.Z.z));
        }

        // Converts an x87 angle in radians to rotator units; non-finite or
        // out-of-range values give 0.
        internal static int FtolAngle(X87Ext atan)
        {
            // Scales by OrthoRadToUnr, rounds through Round64, then truncates to an integer; NaN,
            // infinity and anything outside the long range map to 0.
            var scaled = X87Ext.Round64(atan * X87Ext.From(OrthoRadToUnr));
            if (!scaled.IsFinite) return 0;
            System.Numerics.BigInteger whole = scaled.TruncateToInteger();
            if (whole < long.MinValue || whole > long.MaxValue) return 0;
            return (int)(long)whole;
        }

        internal static X87Ext AppAtan2(double y, double x)
        {
            // Both operands are widened to X87Ext before Fpatan, so the angle keeps extended
            // precision until FtolAngle rounds it.
            return UEX87Transcendental.Fpatan(X87Ext.From(y), X87Ext.From(x));
        }

        /// <summary>
        /// Recovers pitch, yaw and roll from an axis frame: yaw from X's horizontal direction,
        /// pitch from X.z against X's horizontal length, and roll from rebuilding the frame with
        /// that pitch and yaw and comparing its Y axis with the input's Y and Z.
        /// </summary>
        internal static UERotator OrthoRotation(in BrushCoords c)
        {
            static X87Ext R(X87Ext v) => X87Ext.Round64(v);
            // Dot sums z, then y, then x, rounding after each step; the order affects the low
            // bits.
            double Dot(UEVector s, UEVector h) => R(R(Load87(s.z) * Load87(h.z) + Load87(s.y) * Load87(h.y)) + Load87(s.x) * Load87(h.x)).ToDouble();
            int yaw = FtolAngle(AppAtan2(c.X.y, c.X.x));
            var planar = R(Load87(c.X.y) * Load87(c.X.y) + Load87(c.X.x) * Load87(c.X.x));
            // The squared planar length goes through double before Sqrt64, so the root is taken
            // from a double-rounded value.
            planar = X87Ext.Sqrt64(X87Ext.From(planar.ToDouble()));
            int pitch = FtolAngle(AppAtan2(c.X.z, planar.ToDouble()));
            var axes = BrushCoords.Identity;
            axes.DivRotator(pitch, yaw, 0);
            // The roll-free frame's Y axis is projected on the input Z and Y axes to get the
            // remaining twist.
            int roll = FtolAngle(AppAtan2(Dot(axes.Y, c.Z), Dot(axes.Y, c.Y)));
            return new UERotator(pitch, yaw, roll);
        }

        static UERotator TransformWarpRotation(UERotator rotation, in BrushCoords coords, bool inverse)
        {
            // Builds the frame for the input rotator, multiplies it by the warp axes (transposed
            // when inverse is true) with the origin zeroed so only rotation applies, then converts
            // back to a rotator.
            var axes = BrushCoords.Identity;
            axes.DivRotator(rotation.Pitch, rotation.Yaw, rotation.Roll);
            var warp = inverse ? InverseAxes(in coords) : coords;
            warp.Origin = UEVector.zero;
            axes.Mul(in warp);
            return OrthoRotation(in axes);
        }

        public object WarpNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            // Loc, Vel and R are in-out slots 0 to 2 and are overwritten in place.
            if (args.Length < 3)
                throw new InvalidOperationException("Warp requires Loc, Vel and R");
            var coords = WarpCoordsOf(self);
            var loc = UEInterpreter.AsVector3(args[0]);
            var vel = UEInterpreter.AsVector3(args[1]);
            var rot = UEInterpreter.AsRotator(args[2]);
            // Location is offset by the negated transformed origin before the transposed rotation;
            // velocity gets the rotation only, since it is a direction.
            var origin = WarpTransposeOrigin(in coords);
            args[0] = WarpTransposed(in coords, (double)loc.x - origin.x, (double)loc.y - origin.y, (double)loc.z - origin.z);
            args[1] = WarpTransposed(in coords, vel.x, vel.y, vel.z);
            args[2] = TransformWarpRotation(rot, in coords, true);
            return null;
        }

        public object UnWarpNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            if (args.Length < 3)
                throw new InvalidOperationException("UnWarp requires Loc, Vel and R");
            var coords = WarpCoordsOf(self);
            var loc = UEInterpreter.AsVector3(args[0]);
            var vel = UEInterpreter.AsVector3(args[1]);
            var rot = UEInterpreter.AsRotator(args[2]);
            // UnWarp subtracts the raw Origin and applies the direct rows, the reverse path of
            // Warp, and rotates R with inverse set to false.
            args[0] = WarpDirect(in coords, (double)loc.x - coords.Origin.x, (double)loc.y - coords.Origin.y, (double)loc.z - coords.Origin.z);
            args[1] = WarpDirect(in coords, vel.x, vel.y, vel.z);
            args[2] = TransformWarpRotation(rot, in coords, false);
            return null;
        }

        /// <summary>
        /// Computes one wind force at a point without touching any actor. rad is radius squared and
        /// the cutoff compares rad squared with the squared distance, so radius 10 reaches points
        /// up to distance 100. Zero wind speed, out-of-range points or a blocked line with
        /// bPermeating off give (0,0,0).
        /// </summary>
        public static UEVector WindAt(UEVector location, UERotator rotation, float windSpeed, byte radius, byte radiusInner, byte fluctuation, byte source, bool permeating, UEVector fluc, UEVector point, Func<UEVector, UEVector, bool> lineClear, out bool fluctuationSkipped)
        {
            fluctuationSkipped = false;
            float dx = point.x - location.x, dy = point.y - location.y, dz = point.z - location.z;
            float distSquared = (float)((double)dz * dz + (double)dy * dy + (double)dx * dx);
            float rad = radius * radius;
            if (windSpeed == 0f || (double)rad * rad < distSquared) return UEVector.zero;
            // lineClear runs only for non-permeating wind and only after the range test has
            // passed.
            if (!permeating && !lineClear(location, point)) return UEVector.zero;
            float dist = (float)Math.Sqrt((double)distSquared);
            float px, py, pz;
            // Source 0 points from the wind actor to the sample point; at zero distance it falls
            // back to the rotation direction like source 1, and any other source has no base
            // direction, leaving only the Fluc offset.
            if (source == 0 && dist > 0f)
            {
                float inv = (float)(1.0 / dist);
                px = (float)(((double)point.x - location.x) * inv);
                py = (float)(((double)point.y - location.y) * inv);
                pz = (float)(((double)point.z - location.z) * inv);
            }
            else if (source == 0 || source == 1)
            {
                var dir = UEValue.RotateVector(new UEVector(1f, 0f, 0f), rotation);
                px = dir.x; py = dir.y; pz = dir.z;
            }
            else
            {
                px = 0f; py = 0f; pz = 0f;
            }
            // x and z stay in Ext80 until the final multiply, while y is rounded to float here;
            // the mixed precision is deliberate, and the sz calls below take their sign operands
            // to match.
            var fx = Ext80.Add(px, fluc.x);
            var fz = Ext80.Add(pz, fluc.z);
            float fy = Ext80.Add(py, fluc.y).ToFloat();
            // The flag only reports fluctuation; the Fluc offset is still added and the constant
            // force is still returned.
            if (fluctuation != 0)
                fluctuationSkipped = true;
            var one = Ext80.From(1.0);
            // Falloff is 1 - dist/rad. Example: radius 10, dist 50 gives 1 - 50/100 = 0.5;
            // RadiusInner 128 gives denom 1 - 0.5 = 0.5, so factor is 1.0, capped at 1, then
            // multiplied by WindSpeed.
            var scale = Ext80.Sub(one, Ext80.Div(Ext80.From(dist), Ext80.From(rad)));
            // RadiusInner is a byte multiplier scaled by 1/256.
            var denom = Ext80.Sub(one, Ext80.Mul(Ext80.From(radiusInner), Ext80.From(1.0 / 256.0)));
            var factor = Ext80.Div(scale, denom);
            // Only the upper bound is clamped; a negative WindSpeed still gives a negative factor.
            if (factor.CompareTo(one) > 0) factor = one;
            factor = Ext80.Mul(factor, Ext80.From(windSpeed));
            bool negative = factor.CompareTo(Ext80.From(0.0)) < 0;
            // A zero component takes the sign of factor times its operand,
            // so the lanes stay in 80-bit Ext space until the multiply returns.
            float sz(float v, double factorSign)
            {
                // A zero component whose factor and operand signs differ becomes -0f; otherwise
                // the computed value is kept.
                if (v != 0f || negative == (factorSign < 0 || (factorSign == 0 && double.IsNegative(factorSign))))
                    return v;
                return -0f;
            }
            return new UEVector(sz(Ext80.Mul(factor, fx).ToFloat(), fx.SignOrZero),
                                sz(Ext80.Mul(Ext80.From(fy), factor).ToFloat(), fy),
                                sz(Ext80.Mul(fz, factor).ToFloat(), fz.SignOrZero));
        }

        /// <summary>
        /// Samples a single Wind actor's props at a point. Its line check runs from the point to
        /// the wind location, and a missing BSP throws only when a check is actually needed.
        /// </summary>
        public UEVector WindNative(UEObject w, UEVector point)
        {
            var r = WindAt(UEInterpreter.AsVector3(w.GetProp(PK.Location)), UEInterpreter.AsRotator(w.GetProp(PK.Rotation)),
                UEInterpreter.AsFloat(w.GetProp(PK.WindSpeed)),
                (byte)UEInterpreter.ToInt(w.GetProp(PK.WindRadius)), (byte)UEInterpreter.ToInt(w.GetProp(PK.WindRadiusInner)),
                (byte)UEInterpreter.ToInt(w.GetProp(PK.WindFluctuation)), (byte)UEInterpreter.ToInt(w.GetProp(PK.WindSource)),
                UEInterpreter.ToBool(w.GetProp(PK.bPermeating)), UEInterpreter.AsVector3(w.GetProp(PK.Fluc)), point,
                (from, to) =>
                {
                    if (Bsp == null) throw new InvalidOperationException("wind: the level model has no BSP");
                    return Bsp.FastLineCheckClear(to, from);
                },
                out var fluctuationSkipped);
            // The noise term is not ported, so a fluctuating wind has no
            // script-visible value to return.
            if (fluctuationSkipped)
                throw new NotSupportedException("Wind.GetWind on '" + w.GetProp(PK.Name) + "' with WindFluctuation=" + w.GetProp(PK.WindFluctuation) + ": the noise term (FUN_104315d0) is not ported and the value is script-visible (STOP)");
            return r;
        }

        /// <summary>Sum of GetWind over the level's Wind actors in the Actors list
        /// order. GetWind returns (0,0,0) for an actor that is not a Wind, so
        /// filtering by class is equivalent.</summary>
        public UEVector TotalWind(UEVector point)
        {
            // Each contribution is added to the running total in forward
            // Actors index order.
            float ax = 0f, ay = 0f, az = 0f;
            // Only live actors whose class is Wind or a subclass contribute; each is evaluated
            // with its own props and the same BSP line check as WindNative.
            foreach (var a in Actors)
            {
                if (a == null || a.Destroyed || !UEInterpreter.ClassIsA(a.Class, "Wind")) continue;
                var c = WindAt(UEInterpreter.AsVector3(a.GetProp(PK.Location)), UEInterpreter.AsRotator(a.GetProp(PK.Rotation)),
                    UEInterpreter.AsFloat(a.GetProp(PK.WindSpeed)),
                    (byte)UEInterpreter.ToInt(a.GetProp(PK.WindRadius)), (byte)UEInterpreter.ToInt(a.GetProp(PK.WindRadiusInner)),
                    (byte)UEInterpreter.ToInt(a.GetProp(PK.WindFluctuation)), (byte)UEInterpreter.ToInt(a.GetProp(PK.WindSource)),
                    UEInterpreter.ToBool(a.GetProp(PK.bPermeating)), UEInterpreter.AsVector3(a.GetProp(PK.Fluc)), point,
                    (from, to) =>
                    {
                        if (Bsp == null) throw new InvalidOperationException("wind: the level model has no BSP");
                        return Bsp.FastLineCheckClear(to, from);
                    },
                    out var fluctuationSkipped);
                // Every fluctuating wind increments WindFluctuationSkipped, but the warning is
                // logged once per runtime through _windFluctuationReported, and its constant part
                // is still added.
                if (fluctuationSkipped)
                {
                    WindFluctuationSkipped++;
                    if (!_windFluctuationReported)
                    {
                        _windFluctuationReported = true;
                        UETrace.Warn("wind §4a: '" + a.GetProp(PK.Name) + "' WindFluctuation=" + a.GetProp(PK.WindFluctuation) + " — fluctuation noise (Engine.dll FUN_104315d0, reads process memory before the table) omitted: wind affects only particles (presentation); constant component is applied. See UELevelRuntime.Wind.cs.");
                    }
                }
                // The float sum is order-dependent, so changing the iteration order of Actors
                // changes the rounding.
                ax += c.x; ay += c.y; az += c.z;
            }
            return new UEVector(ax, ay, az);
        }

        /// <summary>AWind::Tick noise update: FlucVel and Fluc advance per tick using
        /// <c>FrandHook</c>. With decay = exp(-dt/period) and period = FlucPeriod/64,
        /// FlucVel = decay*FlucVel + (1-decay)*Fluctuation/255*unit, where unit is a
        /// normalized random vector from a rejection loop in the unit ball, and
        /// Fluc = decay*Fluc + dt*FlucVel.</summary>
        internal void TickWind(UEObject actor, float dt)
        {
            static X87Ext R(X87Ext ch) => X87Ext.Round64(ch);
            static X87Ext F(float cr) => X87Ext.From(cr);
            // Both fluctuation and period are masked to a byte. Zero fluctuation returns before
            // FrandHook is needed and leaves Fluc and FlucVel untouched.
            int fluc = UEInterpreter.ToInt(actor.GetProp(PK.WindFluctuation)) & 0xFF;
            if (fluc == 0) return;                  // Fluctuation==0 → no noise
            if (FrandHook == null)
                throw new InvalidOperationException($"AWind::Tick (Engine.dll.c:100432) reached actor={actor.GetProp(PK.Name)} without FrandHook");
            int period = UEInterpreter.ToInt(actor.GetProp(PK.WindFlucPeriod)) & 0xFF;
            // A zero period is treated as 1 to avoid dividing by zero.
            if (period == 0) period = 1;
            // e = dt / (period/64). Example: period 64 and dt 0.5 give e = 0.5, so es = exp(-0.5),
            // about 0.6065.
            var expArg = X87Ext.Div64(F(dt), R(X87Ext.From(period) * F(0.015625f)));   // 1/64
            float e = expArg.ToFloat();
            // es is rounded to float and drives the FlucVel decay and gain.
            float es = UEX87Transcendental.AppExp(-(double)e, false).ToFloat();
            var one = F(1f);
            float x, y, z;
            X87Ext sizeSquared;
            // Each pass draws three FrandHook values in the order x, y, z. Reordering the calls
            // changes the random sequence. Samples whose squared length exceeds 1 are rejected,
            // and exactly 1 is accepted.
            do
            {
                var randX = FrandHook();
                // Maps each draw with r*2-1, rounding each step.
                x = R(R(randX + randX) - one).ToFloat();           // *2-1
                var randY = FrandHook();
                y = R(R(randY + randY) - one).ToFloat();
                var randZ = FrandHook();
                var zWide = R(R(randZ + randZ) - one);
                z = zWide.ToFloat();
                // The loop condition sums the last lane first, then y*y, x*x.
                sizeSquared = R(R(R(zWide * F(z)) + R(F(y) * F(y))) + R(F(x) * F(x)));
            } while (sizeSquared.CompareTo(one) > 0);
            // The length is summed again in forward order (x, y, z). This rounds differently
            // from the loop test, so both sums are kept.
            var lenSquared = R(R(R(F(x) * F(x)) + R(F(y) * F(y))) + R(F(z) * F(z)));
            // The unit vector is the sample scaled by 1/sqrt of the forward-order squared length.
            var d = X87Ext.Div64(X87Ext.From(1.0), X87Ext.From(Math.Sqrt(lenSquared.ToDouble())));
            float ux = R(d * F(x)).ToFloat();
            float uy = R(d * F(y)).ToFloat();
            float uz = R(d * F(z)).ToFloat();
            // gain = (1 - es) * fluctuation * 0.003921569, about 1/255; with fluctuation 255 and
            // es 0.6065 the gain is about 0.3935.
            var gain = R(R(R(one - F(es)) * X87Ext.From(fluc)) * F(0.003921569f));
            var fv = UEInterpreter.AsVector3(actor.GetProp(PK.FlucVel));
            float s1 = R(F(ux) * gain).ToFloat();
            float s2 = R(F(uy) * gain).ToFloat();
            var s3 = R(gain * F(uz));
            // New FlucVel = es * old FlucVel + gain * unit, each lane rounded to float between
            // steps.
            var t1 = R(F(es) * F(fv.x));
            float t2 = R(F(es) * F(fv.y)).ToFloat();
            float t3 = R(F(es) * F(fv.z)).ToFloat();
            float fvx = R(t1 + F(s1)).ToFloat();
            float fvy = R(F(t2) + F(s2)).ToFloat();
            fv = new UEVector(fvx, fvy, R(F(t3) + s3).ToFloat());
            // FlucVel is written before Fluc is computed, so Fluc integrates the new velocity, not
            // the old one.
            actor.Props["FlucVel"] = fv;
            // u repeats the exp call but stays at X87Ext precision, so Fluc decays with a slightly
            // different factor than the float es used for FlucVel.
            var u = UEX87Transcendental.AppExp(-(double)e, false);
            var fl = UEInterpreter.AsVector3(actor.GetProp(PK.Fluc));
            float sv = R(u * F(fl.x)).ToFloat();
            float sy = R(u * F(fl.y)).ToFloat();
            fl = new UEVector(sv, sy, R(u * F(fl.z)).ToFloat());
            // New Fluc = u * old Fluc + dt * new FlucVel.
            var z1 = R(F(dt) * F(fv.x));
            float z2 = R(F(dt) * F(fv.y)).ToFloat();
            float z3 = R(F(dt) * F(fv.z)).ToFloat();
            float d1 = R(z1 + F(fl.x)).ToFloat();
            float e1 = R(F(z2) + F(fl.y)).ToFloat();
            var constructed = new UEVector(d1, e1, R(F(z3) + F(fl.z)).ToFloat());
            // Both results are stored through Props under string keys, while the reads go through
            // the PK keys.
            actor.Props["Fluc"] = constructed;
        }
    }
}
