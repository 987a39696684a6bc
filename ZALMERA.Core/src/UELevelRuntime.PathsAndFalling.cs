/*
 * Answers navigation and falling questions for level actors: reachability with a shortcut through
 * nearby navigation points, a depth-first route search over the ReachSpecs table, path-cost
 * resets, and the falling physics step with its landing handling. PhysFalling advances an actor in
 * sub-steps through WalkMove. A blocked move leads to HitWall, to a wall slide, or to
 * ProcessLanded, which can hand the rest of the step to PhysWalking after SetPhysics. The falling
 * helpers compare speeds in X87Ext extended precision and round intermediate results with Round64.
 * Navigation code resolves ReachSpecs export numbers through ActorsByExport and throws
 * InvalidDataException when an entry does not resolve.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UELib;
using UELib.Core;
using UELib.Flags;

using ZALMERA.Core;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        /// <summary>
        /// ActorReachable with the small-navigation-point shortcut. An
        /// inventory item is first swapped for its marker. When the pawn's
        /// radius is at most 18 and the target is a navigation point, the
        /// pawn's MoveTarget and then the level's point list are scanned for
        /// points near the pawn. A near point that is the target, or from
        /// which the pawn can move to the target, means "reachable". If near
        /// points exist but none qualifies, the answer is 0 unless Physics
        /// is 4. Everything else goes to ActorReachable with the original
        /// target.
        /// </summary>
        public int ActorReachableNative(UEInterpreter interp, UEObject self, UEObject target)
        {
            // A null pawn or target answers 0 at once, without reaching the full ActorReachable
            // test.
            if (self == null || target == null) return 0;
            UEObject originalTarget = null;
            // The marker is only used for the shortcut below; originalTarget keeps the inventory
            // item so that the fallback call at the end still receives the item itself.
            if (UEInterpreter.ClassIsA(target.Class, "Inventory"))
            {
                UEObject marker = target.GetProp(PK.MyMarker) as UEObject;
                if (marker != null) { originalTarget = target; target = marker; }
            }

            // The shortcut needs a non-empty ReachSpecs table and a pawn no wider than 18 units;
            // every other case goes straight to the fallback.
            if (UEInterpreter.ClassIsA(target.Class, "NavigationPoint") && ReachSpecs.Count != 0 &&
                UEInterpreter.AsFloat(self.GetProp(PK.CollisionRadius)) <= 18f)
            {
                // fMax = max(walk radius, 48.0).
                float fMax = Math.Max(UEInterpreter.AsFloat(self.GetProp(PK.CollisionRadius)), 48f);
                // Because the radius is at most 18 in this branch, fMax is always 48 here.
                float pawnHeight = UEInterpreter.AsFloat(self.GetProp(PK.CollisionHeight));
                UEVector selfLoc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
                // Near: height difference below the pawn's height and
                // horizontal distance inside fMax.
                bool Near(UEObject point)
                {
                    UEVector p = UEInterpreter.AsVector3(point.GetProp(PK.Location));
                    // Example: a pawn at the origin with height 39 and fMax 48. A point at (30,
                    // 30, 20) has 1800 < 2304 and 20 < 39, so it is near. A point at (40, 40, 0)
                    // has 3200 and is not.
                    float dz = p.z - selfLoc.z;
                    if (dz < 0f) dz = -dz;
                    float ddx = p.x - selfLoc.x, ddy = p.y - selfLoc.y;
                    return dz < pawnHeight && ddx * ddx + ddy * ddy < fMax * fMax;
                }
                // MoveTarget first, then the current level's point list.
                bool any = false;
                // MoveTarget is read as declared on Pawn; it is tested before the list scan, so a
                // near MoveTarget can answer without walking the list.
                UEObject mt = self.GetDeclared("Pawn", "MoveTarget") as UEObject;
                if (mt != null && UEInterpreter.ClassIsA(mt.Class, "NavigationPoint") && Near(mt))
                {
                    any = true;
                    if (ReferenceEquals(mt, target) || CanMoveTo(interp, self, mt, target)) return 1;
                }
                // The list hangs off LevelSentinel; a null sentinel or an empty list skips the
                // scan, leaving any as set by MoveTarget alone.
                UEObject cursor = LevelSentinel?.GetProp(PK.NavigationPointList) as UEObject;
                while (cursor != null)
                {
                    if (Near(cursor))
                    {
                        any = true;
                        if (ReferenceEquals(cursor, target) || CanMoveTo(interp, self, cursor, target)) return 1;
                    }
                    cursor = cursor.GetProp(PK.nextNavigationPoint) as UEObject;
                }
                // When no point was near, any stays false and the full test below still runs, even
                // though the shortcut conditions held.
                if (any && UEInterpreter.ToInt(self.GetProp(PK.Physics)) != 4) return 0;
            }

            return ActorReachable(interp, self, originalTarget ?? target, false);
        }

        /// <summary>
        /// Depth-first route search over the Paths[] rows of the navigation
        /// points, each row a ReachSpecs index ended by -1. The visited list
        /// and the stack are bounded by ReachMaxSteps. Returns the first hop
        /// toward the point whose name matches <paramref name="destination"/>,
        /// or null when none is found.
        /// </summary>
        public UEObject FindPath(UEObject start, string destination)
        {
            if (start == null) return null;
            // The stack holds the current route from start, pathSlot holds the read position in
            // each stacked node's Paths row, and visited holds every node ever entered; all three
            // share the ReachMaxSteps bound.
            UEObject[] stack = new UEObject[ReachMaxSteps];
            int[] pathSlot = new int[ReachMaxSteps];
            UEObject[] visited = new UEObject[ReachMaxSteps];
            // Every slot starts at -1 so that the pre-increment below reads index 0 first.
            Array.Fill(pathSlot, -1);
            stack[0] = start;
            visited[0] = start;
            int visitedCount = 1;
            int depth = 0;
            // One flag serves every depth. It flips on each -1 read, so reaching a row's end
            // restarts that row on one read and pops the node on the next.
            bool rescan = false;

            bool Seen(UEObject candidate)
            {
                for (int k = 0; k < visitedCount; k++)
                    if (ReferenceEquals(visited[k], candidate)) return true;
                return false;
            }

            while (depth >= 0)
            {
                UEObject node = stack[depth] ?? throw new InvalidDataException($"FindPath null DFS node at depth {depth}");
                IList paths = node.GetProp(PK.Paths) as IList;
                if (paths == null) throw new InvalidDataException($"FindPath actor {node.GetProp(PK.Name)} has no Paths[16]");
                // The row must contain a -1 before its last element; running off the end throws
                // instead of wrapping.
                int slot = ++pathSlot[depth];
                if (slot >= paths.Count)
                    throw new InvalidDataException($"FindPath actor {node.GetProp(PK.Name)} Paths has no -1 sentinel (count={paths.Count})");
                int specIndex = UEInterpreter.ToInt(paths[slot]);

                if (specIndex < 0)
                {
                    // The end of a row: scan the row once more, then pop.
                    rescan = !rescan;
                    if (rescan) pathSlot[depth] = -1;
                    else
                    {
                        stack[depth] = null;
                        pathSlot[depth] = -1;
                        depth--;
                        // Popping also resets the parent's slot, so the parent's row is read again
                        // from index 0. Entries already in visited are what keep those endpoints
                        // from being re-entered.
                        if (depth >= 0) pathSlot[depth] = -1;
                    }
                    continue;
                }

                if (specIndex >= ReachSpecs.Count)
                    throw new InvalidDataException($"FindPath actor {node.GetProp(PK.Name)} Paths[{slot}]={specIndex} outside ReachSpecs[{ReachSpecs.Count}]");
                var spec = ReachSpecs[specIndex];
                if (spec.StartExport == 0 || spec.EndExport == 0)
                    throw new InvalidDataException(
                        $"FindPath: {Path.GetFileName(LoadedMapPath)} ReachSpec[{specIndex}] has a None endpoint " +
                        $"(Start={spec.StartExport}, End={spec.EndExport}; a path node deleted in the editor without " +
                        "rebuilding paths). The original game crashes here (access violation in APawn::findPath, Engine 0x1040264e): the map needs its paths rebuilt");

                // These lookups only feed the journal line, which prints None for an endpoint that
                // does not resolve; the check below then throws for the same spec.
                ActorsByExport.TryGetValue(spec.StartExport, out UEObject startActor);
                ActorsByExport.TryGetValue(spec.EndExport, out UEObject endActor);
                Journal?.Invoke($"find_path_spec startname={startActor?.GetProp(PK.Name) ?? "None"} endname={endActor?.GetProp(PK.Name) ?? "None"}");

                if (!ActorsByExport.TryGetValue(spec.StartExport, out UEObject specStart) ||
                    !ActorsByExport.TryGetValue(spec.EndExport, out UEObject specEnd))
                    throw new InvalidDataException($"FindPath ReachSpec[{specIndex}] unresolved endpoints {spec.StartExport}/{spec.EndExport}");

                // The spec's direction is ignored: whichever endpoint has not been visited is
                // taken, the start first. When both endpoints were seen, the spec is skipped and
                // the loop reads the next slot.
                UEObject next = !Seen(specStart) ? specStart : !Seen(specEnd) ? specEnd : null;
                if (next == null) continue;

                // The bound is checked before appending, so visited never holds more than
                // ReachMaxSteps entries.
                if (visitedCount >= ReachMaxSteps) throw new NotSupportedException("FindPath shipped 100-node visited array exhausted");
                visited[visitedCount++] = next;

                object nameProp = next.GetProp(PK.Name);
                // A UEName yields its Value; any other name is compared through ToString, ignoring
                // case.
                string name = nameProp is UEName uname ? uname.Value : nameProp?.ToString();
                if (string.Equals(name, destination, StringComparison.OrdinalIgnoreCase))
                {
                    // stack[1] is the node entered directly from start. Popping nulls it, so while
                    // the search sits at depth 0 it is null and the matched node itself is the
                    // first hop.
                    UEObject result = stack[1] ?? next;
                    Journal?.Invoke($"find_path start={start.GetProp(PK.Name)} dest={destination} " +
                        $"result={result.GetProp(PK.Name)} visited={visitedCount}");
                    return result;
                }

                // Only nodes whose Class is the same object as start's are pushed and have their
                // rows read. Other nodes are still marked visited and name-checked. A start with a
                // null Class pushes every node.
                if (ReferenceEquals(next.Class, start.Class) || start.Class is null)
                {
                    if (depth + 1 >= ReachMaxSteps) throw new NotSupportedException("FindPath shipped 100-node DFS stack exhausted");
                    stack[++depth] = next;
                }
            }

            // Reached only when a pop takes depth below 0, meaning the start's row was exhausted.
            Journal?.Invoke($"find_path start={start.GetProp(PK.Name)} dest={destination} result=None visited={visitedCount}");
            return null;
        }

        /// <summary>Resets the search state of every navigation point and sets
        /// its cost from SpecialCost (when bSpecialCost) or ExtraCost.</summary>
        public void ClearPaths(UEInterpreter interp, UEObject pawn)
        {
            // Walks the level info's NavigationPointList along nextNavigationPoint; a level
            // without a list changes nothing.
            UEObject point = interp.GetLevelInfo()?.GetProp(PK.NavigationPointList) as UEObject;
            while (point != null)
            {
                // The search fields are written straight into Props by name, so every point starts
                // unvisited with weight 10000000 and no ordered links.
                point.Props["visitedWeight"] = 10000000;
                point.Props["nextOrdered"] = null;
                point.Props["bEndPoint"] = false;
                point.Props["prevOrdered"] = null;
                // With bSpecialCost set, the SpecialCost event is called with the pawn as its only
                // argument, and its result is converted to an int. Otherwise ExtraCost is taken as
                // it stands.
                point.Props["cost"] = UEInterpreter.ToBool(point.GetProp("bSpecialCost"))
                    ? UEInterpreter.ToInt(UELifecycle.CallEventResult(interp, point, "SpecialCost", new object[] { pawn }))
                    : UEInterpreter.ToInt(point.GetProp("ExtraCost"));
                point = point.GetProp(PK.nextNavigationPoint) as UEObject;
            }
        }

        public void RequireNoPathNetwork(UEInterpreter interp, string who)
        {
            // Returns quietly when the level has no point list or ReachSpecs is empty; otherwise
            // throws, naming the caller passed in who.
            if (interp.GetLevelInfo()?.GetProp(PK.NavigationPointList) == null || ReachSpecs.Count == 0) return;
            throw new NotSupportedException(
                $"{who}: this map has a path network (NavigationPointList and {ReachSpecs.Count} ReachSpecs); the shipped route search is not ported");
        }

        /// <summary>
        /// Clears SpecialPause and bShootSpecial on the pawn and touches nothing else.
        /// </summary>
        public static void NoPathTail(UEObject pawn)
        {
            pawn.Props["SpecialPause"] = 0f;
            pawn.Props["bShootSpecial"] = false;
        }

        /// <summary>
        /// describeSpec(index, start, end, reachFlags, distance): copies one
        /// ReachSpecs row into whichever out arguments are present; the
        /// endpoints resolve through ActorsByExport.
        /// </summary>
        public void DescribeSpecNative(object[] args)
        {
            // A missing first argument passes null to ToInt.
            int index = UEInterpreter.ToInt(args.Length > 0 ? args[0] : null);
            // Export 0 gives a null out argument; a nonzero export that ActorsByExport lacks
            // throws.
            UEObject Resolve(int export) => export == 0 ? null :
                (ActorsByExport.TryGetValue(export, out UEObject a) ? a : throw new System.IO.InvalidDataException(
                    $"describeSpec: ReachSpec[{index}] endpoint {export} does not resolve to an actor"));
            // The index is checked before any out argument is written, so a bad index leaves args
            // exactly as passed.
            if (index < 0 || index >= ReachSpecs.Count) throw new System.NotSupportedException(
                $"describeSpec({index}) outside ReachSpecs[{ReachSpecs.Count}]: shipped reads " +
                "past the table (no bounds test, 0x103d640a)");
            var spec = ReachSpecs[index];
            if (args.Length > 1) args[1] = Resolve(spec.StartExport);
            if (args.Length > 2) args[2] = Resolve(spec.EndExport);
            // Flags and distance are copied from the row unchanged; each is written only if the
            // caller supplied that slot.
            if (args.Length > 3) args[3] = spec.ReachFlags;
            if (args.Length > 4) args[4] = spec.Distance;
        }


        /// <summary>
        /// Measures the horizontal velocity in extended precision. Above comes from bit 0 of
        /// comparing that size with 10. CapBelow comes from the same bit being clear when compared
        /// with groundSpeed. Speed is the size converted back to float.
        /// </summary>
        internal static (float Speed, bool Above, bool CapBelow) FallingHorizontalSpeed(float vx, float vy, float groundSpeed)
        {
            X87Ext speed = UEVector.Size64Ext(vx, vy, 0f);
            return (speed.ToFloat(), (X87Ext.Fcom(speed, X87Ext.From(10f)) & 1) != 0, (X87Ext.Fcom(speed, X87Ext.From(groundSpeed)) & 1) == 0);
        }

        /// <summary>
        /// Written as a negation, so NaN also counts as dropped, as does exactly 0.05, the value
        /// PhysFalling forces after a look-ahead hit.
        /// </summary>
        internal static bool FallingCapDropped(float airControl)
        {
            return !(airControl > 0.05f);
        }

        /// <summary>
        /// Adds (10 - speed) / dt to the budget, rounding each step with Round64. Example: speed 4,
        /// dt 0.5 and budget 100 give 6 / 0.5 + 100 = 112.
        /// </summary>
        internal static float FallingLowSpeedBudget(float vx, float vy, float budget, float dt)
        {
            Func<X87Ext, X87Ext> round = X87Ext.Round64;
            X87Ext speed = UEVector.Size64Ext(vx, vy, 0f);
            return round(X87Ext.Div64(round(X87Ext.From(10f) - speed), X87Ext.From(dt)) + X87Ext.From(budget)).ToFloat();
        }

        /// <summary>
        /// A vector longer than cap is rescaled to length cap along its own direction, e.g. (300,
        /// 400) with cap 250 becomes (150, 200). A shorter one comes back unchanged.
        /// </summary>
        internal static (float X, float Y) FallingHorizontalCap(float vx, float vy, float cap)
        {
            if (!RegisterGreater(new UEVector(vx, vy, 0f), cap)) return (vx, vy);
            UEVector capped = new UEVector(vx, vy, 0f).normalized * cap;
            return (capped.x, capped.y);
        }

        /// <summary>
        /// Squares the limit in extended precision and compares it with SizeSquared64 of the
        /// vector; callers treat a true result as the vector being longer than limit.
        /// </summary>
        internal static bool RegisterGreater(UEVector v, float limit)
        {
            X87Ext lim = X87Ext.From(limit);
            return (X87Ext.Fcom(lim * lim, UEVector.SizeSquared64(v.x, v.y, v.z)) & 1) != 0;
        }

        /// <summary>
        /// Runs the falling step: pawn air control and acceleration caps first, then up to eight
        /// sub-steps of velocity integration and WalkMove. Each blocked move ends in a bounce, a
        /// landing, a wall slide or a swim hand-off.
        /// </summary>
        public void PhysFalling(UEInterpreter interp, UEObject actor, float dt, int iteration = 0)
        {
            UEObject zoneActor = (actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject;
            if (zoneActor == null) throw new InvalidDataException($"Core PhysFalling missing zone actor={actor.GetProp(PK.Name)}");
            // A region with ZoneNumber 0 sends the actor to FellOutOfWorld and ends the step
            // before any movement.
            if (UEInterpreter.ToInt(((UEObject)actor.GetProp(PK.Region)).GetProp(PK.ZoneNumber)) == 0) { FellOutOfWorld(interp, actor, true); return; }
            UEVector accel = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
            // accel keeps the value read at entry for the restore after the loop; only capAccel is
            // changed by the caps below.
            UEVector capAccel = accel;
            bool applyAccel = UEInterpreter.ClassIsA(actor.Class, "Pawn");
            UEObject level = interp.GetLevelInfo();
            float airControl = UEInterpreter.AsFloat(actor.GetProp(PK.AirControl));
            float horizontalCap = 0f;
            if (applyAccel)
            {
                float control = airControl;
                float accelRate = UEInterpreter.AsFloat(actor.GetProp(PK.AccelRate));
                // Above 0.15 air control, a one-step horizontal look-ahead is traced with the
                // collision cylinder as extent; if it is blocked, control drops to 0.05.
                if (control > 0.15f)
                {
                    UEVector velocity = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
                    if (capAccel.sqrMagnitude > 0f) velocity += capAccel.normalized * (control * accelRate);
                    UEVector origin = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
                    UEVector dest = origin + new UEVector(velocity.x * dt, velocity.y * dt, 0f);
                    float radius = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionRadius));
                    float height = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionHeight));
                    var trace = LineTrace(interp, actor, origin, dest, new UEVector(radius, radius, height), 6);
                    if (trace.Hit) control = 0.05f;
                }
                // Example: AirControl 0.35 and AccelRate 500 give a budget of 175; after a blocked
                // look-ahead it becomes 0.05 × 500 = 25.
                float maxAccel = control * accelRate;
                // Only the horizontal part of the acceleration is capped and stored; its vertical
                // component is dropped.
                capAccel.z = 0f;
                UEVector horizontal = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
                var speed = FallingHorizontalSpeed(horizontal.x, horizontal.y, UEInterpreter.AsFloat(actor.GetProp(PK.GroundSpeed)));
                if (speed.Above) maxAccel = FallingLowSpeedBudget(horizontal.x, horizontal.y, maxAccel, dt);
                else if (speed.CapBelow)
                {
                    // With control at or below 0.05 the budget collapses to 1. Otherwise the
                    // current horizontal speed becomes a cap applied to every sub-step velocity.
                    if (FallingCapDropped(control)) maxAccel = 1f;
                    else horizontalCap = speed.Speed;
                }
                if (RegisterGreater(capAccel, maxAccel)) capAccel = capAccel.normalized * maxAccel;
                // The capped acceleration is what each sub-step reads back from Props below.
                actor.Props["Acceleration"] = capAccel;
            }
            float remainingTime = dt;
            int bump = 0;
            MoveCheck changedLocation = new MoveCheck();
            bool verticalSwitchSplit = false;
            // iteration continues from the caller's value, so a caller passing 7 gets at most one
            // sub-step.
            while (remainingTime > 0f && iteration <= 7)
            {
                iteration++;
                // Steps longer than 0.1 are halved, at most 0.1 each. Example: dt 0.3 gives
                // sub-steps of 0.1, 0.1 and 0.1; dt 0.15 gives 0.075 and 0.075.
                float delta = remainingTime <= .1f ? remainingTime : Math.Min(remainingTime * .5f, .1f);
                remainingTime -= delta;
                UEVector oldLocation = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
                UEVector oldVelocity = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
                actor.Props["OldLocation"] = oldLocation;
                actor.Props["bJustTeleported"] = false;
                // The zone is read again each sub-step because a move can change the actor's
                // region.
                zoneActor = ((actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject) ?? throw new InvalidDataException($"Core PhysFalling missing zone actor={actor.GetProp(PK.Name)}");
                UEVector zoneGravity = UEInterpreter.AsVector3(zoneActor.GetProp(PK.ZoneGravity));
                UEVector actorAccel = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
                var swimTarget = FallingFluidVelocity(actor, oldVelocity, delta, false);
                UEVector actorDelta = zoneGravity + actorAccel;
                // Without a value from FallingFluidVelocity, velocity advances by half the
                // sub-step's gravity plus acceleration.
                UEVector newVelocity = swimTarget ?? oldVelocity + actorDelta * (0.5f * delta);
                if (!verticalSwitchSplit && ((oldVelocity.z > 0f) != (newVelocity.z > 0f)) && Math.Abs(oldVelocity.z) > 5f && Math.Abs(newVelocity.z) > 5f)
                {
                    verticalSwitchSplit = true;
                    // When vertical velocity changes sign, the sub-step is cut where it crosses
                    // zero. Example: old z 30, new z -10 and delta 0.1 give 0.075 now and 0.025
                    // returned to remainingTime; both exceed 0.015, so the cut is used.
                    float firstDelta = Math.Abs(oldVelocity.z) / (Math.Abs(oldVelocity.z) + Math.Abs(newVelocity.z)) * delta;
                    float secondDelta = delta - firstDelta;
                    if (firstDelta > 0.015f && secondDelta > 0.015f)
                    {
                        remainingTime += secondDelta;
                        delta = firstDelta;
                        swimTarget = FallingFluidVelocity(actor, oldVelocity, delta, true);
                        newVelocity = swimTarget ?? oldVelocity + actorDelta * (0.5f * delta);
                    }
                }
                else verticalSwitchSplit = false;
                if (horizontalCap != 0f) (newVelocity.x, newVelocity.y) = FallingHorizontalCap(newVelocity.x, newVelocity.y, horizontalCap);
                actor.Props["Velocity"] = newVelocity;
                UEVector baseVelocity = UEInterpreter.AsVector3(zoneActor.GetProp(PK.ZoneVelocity));
                bool usesActorVelocity = UEInterpreter.ToBool(actor.GetProp(PK.bIsPawn)) && !UEInterpreter.ClassIsA(actor.Class, "PlayerPawn");
                // For pawns other than PlayerPawn, zone velocity is ignored unless its squared
                // size exceeds 40000, i.e. more than 200 units per second.
                if (usesActorVelocity && !(baseVelocity.sqrMagnitude > 40000f)) baseVelocity = UEVector.zero;
                UEVector adjusted = (baseVelocity + newVelocity) * delta;
                // changedLocation is shared by every WalkMove in this step; the swim hand-off
                // reads its Time.
                var (fraction, hitNormal, hitActor) = WalkMove(interp, actor, adjusted, changedLocation);
                UEVector currentLocation = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
                Log($"falling_move actor={actor.GetProp(PK.Name)} from={oldLocation} to={currentLocation} velocity={actor.GetProp(PK.Velocity)} gravity={zoneGravity} blocked={(fraction < 1f).ToString().ToLowerInvariant()} fraction={fraction:R} normal={hitNormal} hit={hitActor?.GetProp(PK.Name) ?? "Level"}");
                if (actor.Destroyed) return;
                if (applyAccel && UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == (int)EPhysics.PHYS_Swimming)
                {
                    // The unused part of the sub-step, (1 - Time) × delta, is added back with
                    // 64-bit rounding and handed to StartSwimming, which takes over the rest of
                    // the step.
                    remainingTime = X87Ext.Round64(X87Ext.Round64(X87Ext.Round64(X87Ext.From(1f) - X87Ext.From(changedLocation.Time)) * X87Ext.From(delta)) + X87Ext.From(remainingTime)).ToFloat();
                    StartSwimming(interp, actor, oldVelocity, delta, remainingTime, iteration);
                    return;
                }
                // A decoration that hits a PlayerPawn loses one landing count, never going below
                // 0.
                if (fraction < 1f && hitActor != null && UEInterpreter.ClassIsA(hitActor.Class, "PlayerPawn") && UEInterpreter.ClassIsA(actor.Class, "Decoration"))
                    actor.Props["numLandings"] = Math.Max(UEInterpreter.ToInt(actor.GetProp(PK.numLandings)) - 1, 0);
                if (fraction < 1f && UEInterpreter.ToBool(actor.GetProp(PK.bBounce)))
                {
                    Guard(() => UELifecycle.CallEvent(interp, actor, "HitWall", hitNormal, (object)hitActor ?? level), "HitWall");
                    if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == (int)EPhysics.PHYS_None) return;
                    // Only the first two bounces give back the blocked part of the sub-step; later
                    // bounces lose it.
                    if (bump < 2) remainingTime = (float)((1d - fraction) * delta + remainingTime);
                    bump++;
                }
                else if (fraction < 1f)
                {
                    // A hit normal steeper than 0.7 upward counts as floor; the unused time goes
                    // to ProcessLanded.
                    if (hitNormal.z > 0.7f)
                    {
                        remainingTime = (float)((1d - fraction) * delta + remainingTime);
                        // Velocity is rebuilt from the distance actually covered. Example:
                        // fraction 0.5 and delta 0.1 divide the displacement by 0.05. Short or
                        // teleported moves keep the integrated velocity.
                        if (!UEInterpreter.ToBool(actor.GetProp(PK.bJustTeleported)) && fraction > 0.1f && (double)fraction * delta > 0.003f)
                        {
                            UEVector diff = currentLocation - oldLocation;
                            double inv = 1d / ((double)fraction * delta);
                            actor.Props["Velocity"] = new UEVector((float)(diff.x * inv), (float)(diff.y * inv), (float)(diff.z * inv));
                        }
                        ProcessLanded(interp, actor, hitNormal, hitActor ?? level, remainingTime, iteration);
                        return;
                    }
                    // Against a wall, a pawn first tries TryMount with an upward direction before
                    // HitWall is processed.
                    if (applyAccel) TryMount(interp, actor, new UEVector(0, 0, 1), changedLocation);
                    ProcessHitWall(interp, actor, hitNormal, hitActor);
                    // The slide removes the part of the move going into the wall and keeps the
                    // unused fraction. It is only tried when it does not point back against the
                    // original move.
                    UEVector deflected = (adjusted - hitNormal * UEVector.Dot(adjusted, hitNormal)) * (1f - fraction);
                    if (UEVector.Dot(adjusted, deflected) >= 0f)
                    {
                        UEVector action = hitNormal;
                        var (f2, normal2, hit2) = WalkMove(interp, actor, deflected, changedLocation);
                        if (f2 < 1f)
                        {
                            if (normal2.z > 0.7f) { ProcessLanded(interp, actor, normal2, hit2 ?? level, 0f, iteration); return; }
                            ProcessHitWall(interp, actor, normal2, hit2);
                            UEVector adjDelta = deflected;
                            TwoWallAdjust(adjusted.normalized, ref adjDelta, normal2, action, f2);
                            // A slide between two upward-facing surfaces that face each other,
                            // with no vertical adjustment left, counts as a landing even when the
                            // third move hits no floor.
                            bool surfaceSlide = action.z > 0f && normal2.z > 0f && adjDelta.z == 0f && UEVector.Dot(action, normal2) < 0f;
                            var (_, normal3, hit3) = WalkMove(interp, actor, adjDelta, changedLocation);
                            if (surfaceSlide || normal3.z > 0.7f) { ProcessLanded(interp, actor, normal3, hit3, 0f, iteration); return; }
                        }
                    }
                    UEVector afterLoc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
                    // The horizontal speed used below comes from the actual distance covered, so a
                    // slide keeps its reduced speed; the vertical part stays as integrated.
                    oldVelocity = new UEVector((afterLoc.x - oldLocation.x) / delta, (afterLoc.y - oldLocation.y) / delta, oldVelocity.z);
                }
                if (!UEInterpreter.ToBool(actor.GetProp(PK.bBounce)) && !UEInterpreter.ToBool(actor.GetProp(PK.bJustTeleported)))
                {
                    // The measured average velocity is relative to the zone, because the zone
                    // velocity is removed.
                    UEVector displacement = DivByFloat(UEInterpreter.AsVector3(actor.GetProp(PK.Location)) - oldLocation, delta) - baseVelocity;
                    if (displacement.z < oldVelocity.z || oldVelocity.z >= 0f)
                        displacement = displacement * 2f - oldVelocity;
                    // The terminal velocity comes from the actor's current zone if it has one,
                    // otherwise from the zone read this sub-step. It caps the full 3D speed, not
                    // only the fall.
                    float terminalVelocity = UEInterpreter.AsFloat(((actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject ?? zoneActor).GetProp(PK.ZoneTerminalVelocity));
                    if (displacement.sqrMagnitude > terminalVelocity * terminalVelocity) displacement = displacement.normalized * terminalVelocity;
                    actor.Props["Velocity"] = displacement;
                }
            }
            // The acceleration read at entry replaces the capped value; the early returns above
            // leave the capped value in place.
            actor.Props["Acceleration"] = accel;
        }

        public static void ResetPlayerInputAxes(UEObject actor)
        {
            if (actor.Class == null) return;
            // The list is built once per class and cached in _inputFloatProps.
            if (!_inputFloatProps.TryGetValue(actor.Class, out var names))
            {
                names = new List<string>();
                var seen = new HashSet<string>(UEPropNameComparer.Instance);
                // Walks from the class to its root through CanonicalSuper. Only float properties
                // flagged Input are taken, and the first class naming a field wins over later
                // duplicates.
                for (UClass c = actor.Class; c != null; c = ZALMERA.Core.UEClassRegistry.Shared.CanonicalSuper(c))
                    foreach (var f in ((UStruct)c).EnumerateFields<UELib.Core.UProperty>())
                        if (((UELib.Core.UObject)f)?.Name != null && f.PropertyFlags.HasFlag(PropertyFlag.Input) &&
                            f is UFloatProperty && seen.Add(((UELib.Core.UObject)f).Name.ToString())) names.Add(((UELib.Core.UObject)f).Name.ToString());
                _inputFloatProps[actor.Class] = names;
            }
            // Every collected input axis is zeroed on the actor; a class without such fields
            // changes nothing.
            foreach (string n in names) actor.Props[n] = 0f;
        }

        public void SetPhysics(UEInterpreter interp, UEObject actor, int newPhysics, UEObject newFloor)
        {
            // Setting the current mode again does nothing, so the base and velocity below are left
            // untouched.
            if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == newPhysics) return;
            actor.Props["Physics"] = (byte)newPhysics;
            // These modes keep a floor. Without a given floor, FindBase searches for one; with
            // one, SetBase runs only if it differs from the current Base. Every other mode drops
            // any Base.
            if (newPhysics is (int)EPhysics.PHYS_None or (int)EPhysics.PHYS_Walking or (int)EPhysics.PHYS_Rotating or (int)EPhysics.PHYS_Rolling or (int)EPhysics.PHYS_Spider)
            {
                if (newFloor == null) FindBase(interp, actor);
                else if ((object)(actor.GetProp(PK.Base) as UEObject) != newFloor) SetBase(interp, actor, newFloor, true);
            }
            else if (actor.GetProp(PK.Base) is UEObject) SetBase(interp, actor, null, true);
            // The mode is read back after the base change, and None and Rotating zero both
            // velocity and acceleration.
            if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) is (int)EPhysics.PHYS_None or (int)EPhysics.PHYS_Rotating)
            {
                actor.Props["Velocity"] = UEVector.zero;
                actor.Props["Acceleration"] = UEVector.zero;
            }
        }

        /// <summary>
        /// Landing after a fall: a zone with bBounceVelocity throws a non-pawn
        /// back up; decorations may tumble and sliding carcasses slide off
        /// steep floors; otherwise Landed runs, and a still-falling pawn
        /// switches to walking while anything else stops.
        /// </summary>
        public void ProcessLanded(UEInterpreter interp, UEObject actor, UEVector normal, UEObject floorActor, float remainingTime = 0f, int iteration = 0)
        {
            bool pawn = UEInterpreter.ClassIsA(actor.Class, "Pawn");
            UEObject zone = (actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject;
            // Only non-pawns bounce, and only when the zone velocity is nonzero: they get that
            // velocity plus 80 upward and skip Landed entirely.
            if (!pawn && zone != null && UEInterpreter.ToBool(zone.GetProp(PK.bBounceVelocity)))
            {
                UEVector zoneVelocity = UEInterpreter.AsVector3(zone.GetProp(PK.ZoneVelocity));
                if (zoneVelocity != UEVector.zero) { actor.Props["Velocity"] = zoneVelocity + new UEVector(0, 0, 80); return; }
            }
            // Fewer than five landings lets a decoration tumble or slide. At five or more the
            // count is reset to 0 and it lands normally.
            if (UEInterpreter.ClassIsA(actor.Class, "Decoration") && UEInterpreter.ToInt(actor.GetProp(PK.numLandings)) < 5)
            {
                if (LandedDecorationTumble(interp, actor)) return;
                if (UEInterpreter.ClassIsA(actor.Class, "Carcass") && normal.z < 0.9f && UEInterpreter.ToBool(actor.GetProp(PK.bSlidingCarcass)))
                {
                    if (FrandHook == null) throw new System.NotSupportedException(
                        $"processLanded Carcass slide reached (Engine.dll.c:34122) actor={actor.GetProp(PK.Name)} without FrandHook — wire the shared appFrand stream");
                    // With a random value below 0.2 the carcass counts one landing. Either way it
                    // is pushed 120 units along the floor normal's horizontal part and 70 up, and
                    // stays falling.
                    if (FrandHook().CompareTo(X87Ext.From(0.2f)) < 0) actor.Props["numLandings"] = UEInterpreter.ToInt(actor.GetProp(PK.numLandings)) + 1;
                    actor.Props["Velocity"] = new UEVector(normal.x * 120f, normal.y * 120f, 70f);
                    return;
                }
                actor.Props["numLandings"] = 0;
            }
            else if (UEInterpreter.ClassIsA(actor.Class, "Decoration")) actor.Props["numLandings"] = 0;
            Guard(() => UELifecycle.CallEvent(interp, actor, "Landed", normal), "Landed");
            // Landed may change physics itself; only an actor still falling is switched, pawns to
            // walking and others to none with zero velocity.
            if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == (int)EPhysics.PHYS_Falling)
            {
                SetPhysics(interp, actor, pawn ? (int)EPhysics.PHYS_Walking : (int)EPhysics.PHYS_None, floorActor);
                if (!pawn) actor.Props["Velocity"] = UEVector.zero;
            }
            if (remainingTime > 0f || iteration > 0) Log($"falling_landed actor={actor.GetProp(PK.Name)} physics={actor.GetProp(PK.Physics)}");
            // A pawn that is now walking keeps the direction of its
            // acceleration and walks out the rest of the time step.
            if (pawn && UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == (int)EPhysics.PHYS_Walking)
            {
                UEVector a = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
                actor.Props["Acceleration"] = a.sqrMagnitude > 0f ? a.normalized : UEVector.zero;
                // Leftover time above 0.01 is walked in the same step, carrying the iteration
                // count along.
                if (remainingTime > 0.01f) PhysWalking(interp, actor, remainingTime, iteration);
            }
        }

        internal bool LandedDecorationTumble(UEInterpreter interp, UEObject actor)
        {
            UEVector location = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
            float radius = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionRadius));
            float height = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionHeight));
            UEVector start = new UEVector(location.x, location.y, location.z - height * 0.8f);
            UEVector under = new UEVector(location.x, location.y, location.z - (height + radius + 8f));
            // Something close under the center, from 0.8 height below it down to height + radius +
            // 8, means the object rests and does not tumble.
            if (LineTrace(interp, actor, start, under, UEVector.zero, 7).Hit) return false;
            UEVector cylinder = GetCylinderExtent(actor);
            float halfHeight = cylinder.z * 0.5f;
            // The probe box is half the cylinder's width and its full height, since halfHeight +
            // halfHeight equals cylinder.z.
            UEVector extent = new UEVector(cylinder.x * 0.5f, cylinder.y * 0.5f, halfHeight + halfHeight);
            int Probe(float dx, float dy)
            {
                UEVector point = new UEVector(location.x + dx, location.y + dy, location.z);
                UEVector end = new UEVector(point.x, point.y, point.z - 8f);
                var trace = LineTrace(interp, actor, point, end, extent, 7);
                // Each probe returns 1 when nothing lies within 8 units below that corner.
                return trace.Hit ? 0 : 1;
            }
            int a = Probe(radius * 0.5f, radius * 0.5f);
            int b = Probe(-radius * 0.5f, radius * 0.5f);
            int c = Probe(-radius * 0.5f, -radius * 0.5f);
            int d = Probe(radius * 0.5f, -radius * 0.5f);
            // A tumble needs at least two unsupported corners, and at least one on each diagonal
            // pair (a, c) and (b, d).
            if (a + b + c + d <= 1 || a + c == 0 || b + d == 0) return false;
            actor.Props["numLandings"] = UEInterpreter.ToInt(actor.GetProp(PK.numLandings)) + 1;
            // roll is the +x corners minus the -x corners and pitch the +y corners minus the -y
            // corners, each in -2..2.
            float roll = a + d - b - c;
            float pitch = a + b - c - d;
            // Example: radius 20 falling at z -100 clamps to 50, so thrust is 100. With a = d = 1
            // and b = c = 0, roll is 2 and pitch 0, so velocity becomes (200, 0, 50).
            float thrust = 2f * Math.Clamp(-UEInterpreter.AsVector3(actor.GetProp(PK.Velocity)).z, 30f, radius + 30f);
            actor.Props["Velocity"] = new UEVector(roll * thrust, pitch * thrust, thrust * 0.5f);
            return true;
        }
    }
}
