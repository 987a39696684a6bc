/*
 * Walking-physics substep handling for an actor, plus the small numeric helpers it relies on.
 * MovingSubstep runs first: it probes ahead for ledges, picks or adjusts the move delta, sweeps
 * the actor, and hands blocked moves to StepUp. StepDownAndGate then runs: it traces down to the
 * floor, settles onto it or hovers, and decides whether the actor falls, stops at a ledge or slips
 * on a slope. Both methods share one WalkState passed by ref, which carries the remaining time,
 * the intended delta, floor normal, hit record and the once-only MayFall flag between them. Each
 * returns Return when physics has been handed to another mode, or Continue to keep walking.
 */
using System;
using ZALMERA.Core;
using static ZALMERA.UEScript.UEInterpreter;
using static ZALMERA.UEScript.UELifecycle;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    /// <summary>
    /// Slide down a slope that is too steep to stand on for the zone's ground friction. Returns
    /// whether the floor slips, whether the slide points down the slope, and the slide delta.
    /// </summary>
    internal static (bool slip, bool canSlipDown, UEVector delta) WalkSlopeSlip(UEVector n, float groundFriction, UEVector gravity, float dt)
    {
        // Two arithmetic paths give the same slide. When Fin rejects a vector or a float is not
        // finite, plain float math is used; otherwise the X87 helpers are used.
        if (!Fin(n) || !float.IsFinite(groundFriction) || !Fin(gravity) || !float.IsFinite(dt))
        {
            // A slip needs a floor that is not flat (n.z < 1) and n.z times friction below 3.3;
            // with friction 8 and n.z 0.9 the product is 7.2, so there is no slip.
            if (!(n.z < 1f) || !(n.z * groundFriction < 3.3f)) return (false, false, UEVector.zero);
            // Displacement g·dt²/(2·friction), with friction clamped to at least 0.5: gravity z
            // -950, dt 0.1, friction 1 gives fall (0,0,-4.75).
            UEVector fall = gravity * (dt * dt / (2f * Math.Max(groundFriction, 0.5f)));
            // Removes the normal component so the slide lies in the floor plane: with
            // n=(0.436,0,0.9) the dot is -4.275, giving along ≈ (1.864,0,-0.9025), whose dot with
            // fall is positive, so canSlipDown is true.
            UEVector along = fall - n * UEVector.Dot(fall, n);
            return (true, UEVector.Dot(along, fall) >= 0f, along);
        }
        // Same slip test as the fallback branch, but the product is compared through the X87
        // helpers.
        if (!(n.z < 1f) || R64(X87(n.z) * X87(groundFriction)).CompareTo(X87(3.3f)) >= 0)
            return (false, false, UEVector.zero);
        float friction = 0.5f < groundFriction ? groundFriction : 0.5f;
        // scale = 1/(2·friction), so each slide component below is dt·g·scale·dt, the same
        // g·dt²/(2·friction) as the fallback branch.
        X87Ext scale = X87Ext.Div64(X87(1f), R64(X87(friction) + X87(friction)));
        UEVector slide = new(MulF87(dt * gravity.x, scale) * dt, MulF87(dt * gravity.y, scale) * dt, MulF87(dt * gravity.z, scale) * dt);
        // The components are permuted the same way in both vectors, so the value equals slide·n.
        // Only the order in which Dot87 adds the terms changes, and in floating point that order
        // can change the rounding.
        X87Ext k = Dot87(new UEVector(slide.z, slide.x, slide.y), new UEVector(n.z, n.x, n.y));
        UEVector slideAlong = new(slide.x - MulF87(n.x, k), slide.y - MulF87(n.y, k), slide.z - MulF87(n.z, k));
        // Sign of slideAlong·slide, again with matching permutations; zero counts as pointing down
        // the slope.
        return (true, Dot87(new UEVector(slideAlong.x, slideAlong.z, slideAlong.y), new UEVector(slide.x, slide.z, slide.y)).Sign >= 0, slideAlong);
    }

    /// <summary>The velocity that carried the actor over <paramref name="d"/> in the elapsed part of the tick.</summary>
    internal static UEVector WalkFallVelocity(UEVector d, float dt, float remaining)
    {
        // Both branches divide d by the elapsed part of the tick (dt − remaining), so dt must
        // exceed remaining for a finite result: d=(10,0,0), dt 0.05, remaining 0.03 gives
        // (500,0,0).
        if (!Fin(d) || !float.IsFinite(dt) || !float.IsFinite(remaining))
        {
            double inv = 1d / ((double)dt - (double)remaining);
            return new UEVector((float)(inv * d.x), (float)(inv * d.y), (float)(inv * d.z));
        }
        // Reciprocal computed once, then each component is multiplied by it.
        X87Ext scale = X87Ext.Div64(X87(1f), R64(X87(dt) - X87(remaining)));
        return new UEVector(MulF87(d.x, scale), MulF87(d.y, scale), MulF87(d.z, scale));
    }

    /// <summary>
    /// The sloped-wall hit flag: on a forward hit, <c>bHitSlopedWall</c> is set when the surface
    /// is steep but not vertical (<c>0.01 &lt; normal.z &lt; 0.7</c>).
    /// </summary>
    internal static bool WalkSlopedWall(bool hit, float nz) => hit && nz > 0.01f && nz < 0.7f;

    /// <summary>
    /// One walking substep: ledge probing, delta choice, sweep, step-up, then the physics-change
    /// and auto-jump exits. It returns Return whenever another physics routine has taken over the
    /// rest of the tick.
    /// </summary>
    private WalkGateResult MovingSubstep(UEInterpreter interp, UEObject actor, UEVector delta, bool isPlayer, ref WalkState walk)
    {
        float radius = AsFloat(actor.GetProp(PK.CollisionRadius)), height = AsFloat(actor.GetProp(PK.CollisionHeight));
        float stepHeight = AsFloat(actor.GetProp(PK.MaxStepHeight)), speed = AsFloat(actor.GetProp(PK.GroundSpeed));
        float desiredSpeed = AsFloat(actor.GetProp(PK.DesiredSpeed));
        bool avoidLedges = ToBool(actor.GetProp(PK.bAvoidLedges)), canJump = ToBool(actor.GetProp(PK.bCanJump));
        // grav is a unit vector along z whose sign comes from walk.GravSign, so every offset
        // scaled by it follows the zone's gravity direction.
        UEVector grav = new(0f, 0f, walk.GravSign), horizExtent = walk.Extent, lifted = walk.PreSubstepLoc;
        UEVector accelDir = walk.AccelDir;
        // Probe lead past the move: a full radius when bAvoidLedges is set, half otherwise; radius
        // 17 gives 17 or 8.5 units along AccelDir.
        UEVector lead = accelDir * (radius * (avoidLedges ? 1f : 0.5f));
        // MaxStepHeight + 6 along gravity.
        UEVector stepVec = grav * (stepHeight + 6f);
        bool bumpedWall = false, sidestepped = false;
        float deltaMag = WalkMoveSize(delta);
        UEVector deltaDir = deltaMag > 0f ? WalkDeltaDir(delta, deltaMag) : UEVector.zero;
        // Non-players always run the ledge probe; players run it only while bIsWalking is set.
        bool tickInProgress = !isPlayer || ToBool(actor.GetProp(PK.bIsWalking));
        bool peekedAhead = false;

        if (tickInProgress && !ToBool(actor.GetProp(PK.bCanFly)))
        {
            // Zero-extent trace along delta plus lead. Anything hit here means the way ahead is
            // blocked rather than open, so the ledge logic is skipped.
            var (baseHit, _, _, _) = WalkTrace(interp, actor, walk.Hit, lifted, lifted + delta + lead, UEVector.zero, 6);
            if (!baseHit)
            {
                UEVector ahead = lifted + delta + lead;
                float probeDepth = WalkProbeDepth(height, radius, deltaMag, stepHeight);
                var (floorHit, floorTime, floorNormal, _) = LineTrace(interp, actor, ahead, ahead + grav * probeDepth, UEVector.zero, 6);
                // Half the radius, capped at 14: radius 17 gives 8.5, radius 40 gives 14. It is
                // used as the horizontal extent of the narrow floor probes.
                float capHeight = Math.Min(radius * 0.5f, 14f);
                // The ref parameter walk cannot be captured by a lambda, so its hit record is
                // copied into a local that the closure can use.
                var walkHit = walk.Hit;
                if (WalkLedge(floorHit, floorTime, floorNormal, height, radius, stepHeight, deltaMag, probeDepth, ahead,
                              grav, capHeight, (s, e, x, f) =>
                              {
                                  var (hit, _, _, _) = WalkTrace(interp, actor, walkHit, s, e, x, f);
                                  return hit;
                              }))
                {
                    // Records that a ledge was found, which enables the MayFall and no-jump
                    // handling after this block.
                    peekedAhead = true;
                    // Start and end are offset by height+6 along gravity, and the trace runs from
                    // beyond the move back past the actor by two radii. A hit yields the normal of
                    // the ledge face.
                    UEVector forwardLiftStart = lifted + accelDir * deltaMag + lead + grav * (height + 6f);
                    UEVector forwardLiftEnd = lifted + grav * (height + 6f) - accelDir * (2f * radius);
                    var (ledgeHit, _, ledgeNormal, _) = LineTrace(interp, actor, forwardLiftStart, forwardLiftEnd, UEVector.zero, 6);
                    if (!ledgeHit)
                    {
                        sidestepped = true;
                        // delta takes the sidestep before it is tested. If that side is
                        // unobstructed and has no floor within stepVec, the opposite direction is
                        // used instead; otherwise the actor counts as having bumped a wall.
                        UEVector sidestep = WalkSidestep(deltaDir, desiredSpeed, speed, walk.Sub); delta = sidestep;
                        bool cleared = false;
                        var (sideHit, _, _, _) = WalkTrace(interp, actor, walk.Hit, lifted, lifted + sidestep, horizExtent, 6);
                        if (!sideHit)
                        {
                            var (sideDropHit, _, _, _) = WalkTrace(interp, actor, walk.Hit, lifted + sidestep, lifted + sidestep + stepVec, horizExtent, 6);
                            cleared = !sideDropHit;
                        }
                        if (cleared) delta = -sidestep;
                        else bumpedWall = true;
                    }
                    else if (!avoidLedges)
                    {
                        // WalkAlongEdge returns the new delta together with whether the result
                        // counts as a sidestep.
                        var along = WalkAlongEdge(ledgeNormal, accelDir, desiredSpeed, speed, walk.Sub, canJump);
                        delta = along.Item1; sidestepped = along.Item2;
                    }
                    else
                    {
                        sidestepped = false; delta = WalkBackOff(ledgeNormal, desiredSpeed, speed, walk.Sub);
                        // With bStopAtLedges the move timer is cancelled (-1); otherwise it is
                        // shortened by 0.25, so 1.0 becomes 0.75.
                        if (ToBool(actor.GetProp(PK.bStopAtLedges))) actor.Props["MoveTimer"] = -1f;
                        else actor.Props["MoveTimer"] = AsFloat(actor.GetProp(PK.MoveTimer)) - 0.25f;
                    }
                    if (isPlayer)
                    {
                        // For players the sidestep flag is cleared, so the MayFall path below is
                        // not taken because of a sidestep.
                        sidestepped = false;
                        if (!bumpedWall)
                        {
                            var (hit, _, _, _) = WalkTrace(interp, actor, walk.Hit, lifted, lifted + delta + lead, horizExtent, 6);
                            if (!hit)
                            {
                                UEVector probe = lifted + delta + lead;
                                var (blocked, _, _, _) = WalkTrace(interp, actor, walk.Hit, probe, probe + stepVec,
                                    new UEVector(capHeight, capHeight, height), 6);
                                // Nothing ahead and no floor under the narrow box within stepVec:
                                // the player is stopped at the edge by zeroing acceleration and
                                // the delta.
                                if (!blocked) { actor.Props["Acceleration"] = UEVector.zero; delta = UEVector.zero; }
                            }
                        }
                    }
                }
            }
        }

        if (peekedAhead)
        {
            if (canJump && sidestepped)
            {
                // An actor not probing MayFall walks straight off. Otherwise MayFall is raised at
                // most once per WalkState, and only if bCanJump is still set afterwards is
                // WillFall marked and the straight move kept.
                if (!IsProbing(actor, "MayFall")) delta = accelDir * deltaMag;
                else if (!walk.MayFallCalled)
                {
                    walk.MayFallCalled = true;
                    sidestepped = false;
                    Guard!(() => { CallEvent(interp, actor, "MayFall"); }, "MayFall");
                    if (ToBool(actor.GetProp(PK.bCanJump)))
                    {
                        walk.WillFall = true;
                        delta = accelDir * deltaMag;
                    }
                }
            }

            // bCanJump is read again because the MayFall event may have cleared it.
            if (!ToBool(actor.GetProp(PK.bCanJump)))
            {
                bool blocked = false;
                if (sidestepped)
                {
                    var (ahead, edge, drop) = WalkStraightProbes(lifted, deltaDir, deltaMag, radius, stepVec);
                    var (aheadHit, _, _, _) = WalkTrace(interp, actor, walk.Hit, lifted, ahead, horizExtent, 6);
                    if (aheadHit) blocked = true;
                    else
                    {
                        var (aheadDropHit, _, _, _) = WalkTrace(interp, actor, walk.Hit, ahead, ahead + stepVec, horizExtent, 6);
                        if (aheadDropHit)
                        {
                            var (edgeHit, _, _, _) = WalkTrace(interp, actor, walk.Hit, edge, drop, horizExtent, 6);
                            blocked = edgeHit;
                        }
                    }
                    // If the straight line is blocked, the actor keeps its original heading at
                    // full length.
                    if (blocked) delta = deltaDir * deltaMag;
                    else
                    {
                        // This random draw has no fallback: without FrandHook the path throws
                        // NotSupportedException naming the actor.
                        if (FrandHook == null)
                        {
                            throw new NotSupportedException("physWalking wall jitter reached (Engine.dll.c:135844) "
                                + $"actor={actor.GetProp(PK.Name)} without FrandHook");
                        }
                        // A draw at or above 2·Sub shortens the move timer by 0.1; a lower draw
                        // cancels it. With Sub 0.05 the threshold is 0.1.
                        actor.Props["MoveTimer"] = FrandHook().ToFloat() >= (walk.Sub + walk.Sub)
                            ? AsFloat(actor.GetProp(PK.MoveTimer)) - 0.1f : -1f;
                    }
                }

                if (!blocked && !bumpedWall)
                {
                    var (straightHit, _, straightNormal, _) = WalkTrace(interp, actor, walk.Hit, lifted, lifted + delta + lead, horizExtent, 6);
                    // There is no floor when nothing blocks the straight path and nothing lies
                    // under its end within stepVec. A hit that WalkDotBelow accepts against
                    // MinHitWall cancels the move timer instead.
                    bool noFloor = !straightHit;
                    if (!straightHit)
                    {
                        UEVector mid = lifted + delta + lead;
                        var (midHit, _, _, _) = WalkTrace(interp, actor, walk.Hit, mid, mid + stepVec, horizExtent, 6);
                        noFloor = !midHit;
                    }
                    else if (WalkDotBelow(deltaDir, straightNormal, AsFloat(actor.GetProp(PK.MinHitWall))))
                        actor.Props["MoveTimer"] = -1f;
                    if (noFloor)
                    {
                        float capHeight = Math.Min(radius * 0.5f, 14f);
                        var (capHit, _, _, _) = WalkTrace(interp, actor, walk.Hit, lifted, lifted + stepVec, new UEVector(capHeight, capHeight, height), 6);
                        // Stops the actor for the rest of the tick. It backs off by speed·Sub (400
                        // and 0.05 give 20 units) unless the narrow box already finds floor, in
                        // which case it stays put.
                        actor.Props["Acceleration"] = UEVector.zero; walk.Remaining = 0f; actor.Props["MoveTimer"] = -1f;
                        delta = capHit ? UEVector.zero : deltaDir * (-speed * walk.Sub);
                    }
                }
            }
        }

        // The chosen delta is kept so the time give-back after a fall can compare intended length
        // with actual travel.
        walk.Intended = delta;

        float stepFraction;
        UEVector stepNormal;
        UEObject? stepHit;
        // The sloped-wall flag left by the previous substep picks the path. A plain sweep sets the
        // flag from its own hit; otherwise WalkSlopedWallProbes reshapes the delta first and its
        // blocked result becomes the flag.
        if (!ToBool(actor.GetProp(PK.bHitSlopedWall)))
        {
            (stepFraction, stepNormal, stepHit) = WalkMove(interp, actor, delta, walk.Hit);
            actor.Props["bHitSlopedWall"] = WalkSlopedWall(stepFraction < 1f, stepNormal.z);
        }
        else
        {
            // Local copy for the closure, for the same ref-capture reason as above.
            var slideHit = walk.Hit;
            delta = WalkSlopedWallProbes(delta, lifted, horizExtent, height, stepHeight, isPlayer, (start, end, extent) =>
            {
                var (hit, _, normal, _) = WalkTrace(interp, actor, slideHit, start, end, extent, 6);
                return (hit, normal);
            }, out bool slideBlocked);
            actor.Props["bHitSlopedWall"] = slideBlocked;
            (stepFraction, stepNormal, stepHit) = WalkMove(interp, actor, delta, walk.Hit);
        }
        if (TraceMovesNow) Log($"walking_sweep actor={actor.GetProp(PK.Name)} from={walk.PreSubstepLoc} delta={delta} to={actor.GetProp(PK.Location)} fraction={stepFraction:R} normal={stepNormal} hit={stepHit?.GetProp(PK.Name)}");

        if (stepFraction < 1f)
        {
            // Only walkable normals (z > 0.7) replace the stored floor normal.
            if (stepNormal.z > 0.7f)
                walk.FloorNormal = stepNormal;
            // A zero delta is not normalised; StepUp then gets a zero desired direction.
            UEVector move0dir = delta.sqrMagnitude > 0f ? delta.normalized : UEVector.zero;
            // StepUp receives only the unused part of the move: fraction 0.25 on (40,0,0) leaves
            // (30,0,0).
            StepUp(interp, actor, grav, move0dir, delta * (1f - stepFraction), walk.Hit);
            // Physics is read after StepUp, because the walls StepUp processes can switch the
            // actor's mode.
            int curPhys = ToInt(actor.GetProp(PK.Physics));
            if (curPhys == 2)
            {
                float lenSoFar = walk.Intended.magnitude;
                UEVector curLoc = AsVector3(actor.GetProp(PK.Location));
                if (lenSoFar > 0f)
                {
                    // Elapsed time is given back from the horizontal (x,y) travel only, and only
                    // when the intended length is non-zero.
                    walk.Remaining = WalkRemainingGiveBack(
                        lenSoFar, curLoc.x - walk.PreSubstepLoc.x, curLoc.y - walk.PreSubstepLoc.y,
                        walk.Sub, walk.Remaining);
                }
                // The Falling handler can change physics, so the mode is read again after it runs.
                Guard!(() => { CallEvent(interp, actor, "Falling"); }, "Falling");
                if (ToInt(actor.GetProp(PK.Physics)) == 2)
                {
                    // Leftover time of 0.01 or less is dropped rather than simulated.
                    if (walk.Remaining > 0.01f) PhysFalling(interp, actor, walk.Remaining, walk.Iteration);
                    return WalkGateResult.Return;
                }
                if (ToInt(actor.GetProp(PK.Physics)) == 4)
                {
                    // Entering mode 4 replaces velocity and acceleration with pure z values of
                    // AirSpeed and AccelRate before PhysFlying takes the remaining time.
                    actor.Props["Velocity"] = new UEVector(0f, 0f, AsFloat(actor.GetProp(PK.AirSpeed)));
                    actor.Props["Acceleration"] = new UEVector(0f, 0f, AsFloat(actor.GetProp(PK.AccelRate)));
                    Log($"walking_fly actor={actor.GetProp(PK.Name)} velocity={actor.GetProp(PK.Velocity)} acceleration={actor.GetProp(PK.Acceleration)} remaining={walk.Remaining}");
                    if (walk.Remaining > 0.01f) PhysFlying(interp, actor, walk.Remaining);
                    return WalkGateResult.Return;
                }
                // Any other mode after Falling still ends this substep.
                return WalkGateResult.Return;
            }
            if (curPhys == 6) return WalkGateResult.Return;
        }

        // A pawn now in mode 3 continues the tick in StartSwimming with the current substep time
        // and remaining time.
        if (ClassIsA(actor.Class, "Pawn") && ToInt(actor.GetProp(PK.Physics)) == 3)
        {
            StartSwimming(interp, actor, AsVector3(actor.GetProp(PK.Velocity)), walk.Sub, walk.Remaining, walk.Iteration);
            return WalkGateResult.Return;
        }

        if (isPlayer && ToBool(actor.GetProp(PK.bAutoJump)))
        {
            LineCheckHit last = default;
            var walkHit = walk.Hit;
            // Without a zone on the actor's region, the level info supplies ZoneGravity.
            var zone = (actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject ?? interp.GetLevelInfo();
            AutoJumpResult jump = AutoJumpGate(
                true,
                true,
                false,
                AsVector3(actor.GetProp(PK.Location)),
                AsVector3(actor.GetProp(PK.Velocity)),
                AsRotator(actor.GetProp(PK.Rotation)),
                AsFloat(actor.GetProp(PK.CollisionRadius)),
                AsFloat(actor.GetProp(PK.CollisionHeight)),
                walk.Extent,
                AsFloat(actor.GetProp(PK.JumpZ)),
                AsFloat(actor.GetProp(PK.MaxMountHeight)),
                AsVector3(zone.GetProp(PK.ZoneGravity)),
                walk.AccelDir,
                new UEVector(0f, 0f, (stepHeight + 2f) * walk.GravSign),
                walk.Sub,
                walk.Remaining,
                (from, to, ext) =>
                {
                    // The trace writes both the shared record and last. The callback returns true
                    // for a clear path, the inverse of Blocked.
                    last = SingleLineCheck(interp, actor, null, from, to, ext, 7);
                    walkHit.FromTrace(in last);
                    return (!last.Blocked, last.Time, last.Normal);
                },
                maxExtent => last.Actor is { } hitActor && !ReferenceEquals(hitActor, interp.GetLevelInfo())
                    ? hitActor.GetProp(PK.Brush) is not null || ClassIsA(hitActor.Class, "Mover")
                        ? BrushModelOf(hitActor)?.HitSurfaceFlags(last.Node, last.Location, last.Normal, maxExtent, BrushToLocalCoords(hitActor))
                        : null
                    : Bsp?.HitSurfaceFlags(last.Node, last.Location, last.Normal, maxExtent, null));
            if (jump.Exit == AutoJumpExit.Jump)
            {
                // A jump applies the gate's move, raises DoJump, adopts the gate's remaining time
                // and continues the tick in PhysFalling.
                MoveActor(interp, actor, jump.MoveDelta, AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, null);
                Guard!(() => { CallEvent(interp, actor, "DoJump", 1f); }, "DoJump");
                walk.Remaining = jump.Remaining;
                PhysFalling(interp, actor, walk.Remaining, walk.Iteration);
                return WalkGateResult.Return;
            }
        }
        return WalkGateResult.Continue;
    }

    /// <summary>
    /// Runs after the substep's sweep. It traces down from the current location, then settles,
    /// hovers, falls or slips according to what the trace finds.
    /// </summary>
    private WalkGateResult StepDownAndGate(UEInterpreter interp, UEObject actor, UEObject region, ref WalkState walk, bool stationary)
    {
        // Positive zone gravity z gives +1; anything else gives -1.
        float gravSign = AsVector3((region?.GetProp(PK.Zone) as UEObject)?.GetProp(PK.ZoneGravity)).z > 0f ? 1f : -1f;
        float stepHeight = AsFloat(actor.GetProp(PK.MaxStepHeight));
        // The probe reaches two units past MaxStepHeight: stepHeight 25 gives a 27-unit trace
        // along gravity.
        UEVector down = new(0f, 0f, gravSign * (stepHeight + 2f));
        UEObject levelInfo = interp.GetLevelInfo();
        UEVector location = AsVector3(actor.GetProp(PK.Location));
        var (stepHit, stepTime, stepNormal, stepHitObj) = WalkTrace(interp, actor, walk.Hit, location, location + down, walk.Extent, 7);
        // A miss is treated as a full-length trace so the fall test below sees stepTime 1.
        if (!stepHit) stepTime = 1f;
        float drop = WalkDropDist(stepHeight, stepTime);
        if (TraceMovesNow) Log($"walking_step_down actor={actor.GetProp(PK.Name)} location={location} fraction={stepTime:R} drop={drop:R} normal={stepNormal} hit={stepHitObj?.GetProp(PK.Name)}");
        if (stepTime < 1f)
        {
            if (stepNormal.z > 0.7f) walk.FloorNormal = stepNormal;
            UEObject? currentBase = actor.GetProp(PK.Base) as UEObject;
            // The floor belongs to the current base (the level info stands in for a null hit
            // object) and lies within 2.4 units. In that case the actor may only be nudged to
            // hover rather than re-based.
            if (ReferenceEquals(stepHitObj ?? levelInfo, currentBase) && drop <= 2.4f)
            {
                if (WalkHoverLift(drop))
                {
                    // The lift is measured on absolute z to a 2.1 clearance: a drop of 1.0 moves
                    // up 1.1, a drop of 2.4 moves down 0.3. The hit record is then made to look
                    // like a full contact with this floor.
                    WalkMove(interp, actor, new UEVector(0f, 0f, 2.1f - drop), walk.Hit);
                    stepTime = 0f;
                    walk.Hit.Time = 0f;
                    walk.Hit.Normal = stepNormal;
                }
            }
            else
            {
                (stepTime, stepNormal, stepHitObj) = WalkMove(interp, actor, down, walk.Hit);
                // A real landing gives the hit object or the level info as base, and a miss gives
                // null. SetBase is called only when that differs from the current base.
                UEObject? hitBase = stepTime < 1f ? stepHitObj ?? levelInfo : null;
                if (!ReferenceEquals(hitBase, actor.GetProp(PK.Base) as UEObject)) SetBase(interp, actor, hitBase, true);
                if (ClassIsA(actor.Class, "Pawn") && ToInt(actor.GetProp(PK.Physics)) == 3)
                {
                    StartSwimming(interp, actor, AsVector3(actor.GetProp(PK.Velocity)), walk.Sub, walk.Remaining, walk.Iteration);
                    return WalkGateResult.Return;
                }
            }
        }

        // Falls when WillFall was set, no floor lies within reach, or the floor is too steep (z <
        // 0.7).
        if (walk.WillFall || stepTime >= 1f || stepNormal.z < 0.7f)
        {
            if (!walk.WillFall)
            {
                bool ledgeCanJump = ToBool(actor.GetProp(PK.bCanJump));
                // MayFall is raised here only if it was not already raised earlier in this
                // WalkState, and bCanJump is read again afterwards.
                if (ledgeCanJump && !walk.MayFallCalled && IsProbing(actor, "MayFall"))
                {
                    walk.MayFallCalled = true;
                    Guard!(() => { CallEvent(interp, actor, "MayFall"); }, "MayFall");
                    ledgeCanJump = ToBool(actor.GetProp(PK.bCanJump));
                }
                // A walking actor, or one that cannot jump, is stopped and moved back to
                // OldLocation with its move timer cancelled instead of falling.
                if (!ledgeCanJump || ToBool(actor.GetProp(PK.bIsWalking)))
                {
                    actor.Props["Velocity"] = UEVector.zero;
                    actor.Props["Acceleration"] = UEVector.zero;
                    FarMoveTo(interp, actor, AsVector3(actor.GetProp(PK.OldLocation)));
                    actor.Props["MoveTimer"] = -1f;
                    Log($"walking_ledge_stop actor={actor.GetProp(PK.Name)} location={actor.GetProp(PK.Location)}");
                    return WalkGateResult.Return;
                }
            }
            // Landing on a steep surface sets the flag that switches the next substep to the
            // sloped-wall path.
            if (stepTime < 1f) actor.Props["bHitSlopedWall"] = true;
            float lenSoFar = walk.Intended.magnitude;
            if (lenSoFar == 0f) walk.Remaining = 0f;
            else
            {
                UEVector cur = AsVector3(actor.GetProp(PK.Location));
                walk.Remaining = WalkRemainingGiveBack(
                    lenSoFar, cur.x - walk.PreSubstepLoc.x, cur.y - walk.PreSubstepLoc.y,
                    walk.Sub, walk.Remaining);
            }
            UEVector vel = AsVector3(actor.GetProp(PK.Velocity));
            // Vertical velocity is cleared before Falling is raised.
            vel.z = 0f;
            actor.Props["Velocity"] = vel;
            Guard!(() => { CallEvent(interp, actor, "Falling"); }, "Falling");
            // Mode 2 is set only if the actor is still in mode 1, so a mode chosen by the Falling
            // handler is kept.
            if (ToInt(actor.GetProp(PK.Physics)) == 1) SetPhysics(interp, actor, 2, null);
            Log(stationary ? $"walking_fall actor={actor.GetProp(PK.Name)}" : $"walking_falloff actor={actor.GetProp(PK.Name)}");
            if (!walk.WillFall && ToInt(actor.GetProp(PK.Physics)) == 2)
            {
                UEVector dest = AsVector3(actor.GetProp(PK.Velocity));
                float savedZ = dest.z;
                // Horizontal velocity is rebuilt from the actual travel since OldLocation over the
                // elapsed time, keeping the old z. This is skipped after a teleport or when no
                // time has elapsed, which also keeps WalkFallVelocity's divisor positive.
                if (!ToBool(actor.GetProp(PK.bJustTeleported)) && walk.Remaining < walk.FullDt)
                {
                    UEVector loc = AsVector3(actor.GetProp(PK.Location));
                    UEVector oldLoc = AsVector3(actor.GetProp(PK.OldLocation));
                    dest = WalkFallVelocity(loc - oldLoc, walk.FullDt, walk.Remaining);
                }
                dest.z = savedZ;
                actor.Props["Velocity"] = dest;
                if (walk.Remaining > 0.01f) PhysFalling(interp, actor, walk.Remaining, walk.Iteration);
                return WalkGateResult.Return;
            }
            // WillFall, or a mode other than 2, spends the rest of the time on one move at MoveVel
            // and keeps walking.
            WalkMove(interp, actor, walk.MoveVel * walk.Remaining, walk.Hit);
            walk.Remaining = 0f;
            return WalkGateResult.Continue;
        }

        var floorZone = (actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject;
        float friction = AsFloat(floorZone?.GetProp(PK.ZoneGroundFriction));
        // Slope slip uses the zone's ground friction and gravity over the whole tick (FullDt), not
        // just this substep.
        var (slipSlope, canSlipDown, slipDelta) = WalkSlopeSlip(stepNormal, friction, AsVector3(floorZone?.GetProp(PK.ZoneGravity)), walk.FullDt);
        if (slipSlope)
        {
            // Slip is applied only when the slide points down the slope.
            if (canSlipDown)
            {
                WalkMove(interp, actor, slipDelta, walk.Hit);
            }

            if (ClassIsA(actor.Class, "Pawn") && ToInt(actor.GetProp(PK.Physics)) == 3)
            {
                StartSwimming(interp, actor, AsVector3(actor.GetProp(PK.Velocity)), walk.Sub, walk.Remaining, walk.Iteration);
                return WalkGateResult.Return;
            }
        }
        return WalkGateResult.Continue;
    }

    /// <summary>
    /// Convenience overload that builds its move-check record from the pawn's own properties.
    /// </summary>
    public void StepUp(UEInterpreter interp, UEObject pawn, UEVector gravDir, UEVector desiredDir, UEVector delta)
        => StepUp(interp, pawn, gravDir, desiredDir, delta, MoveCheck.FromActorProps(pawn));

    /// <param name="hit">The move-check record that <see cref="WalkMove"/> writes its traces into.</param>
    public void StepUp(UEInterpreter interp, UEObject pawn, UEVector gravDir, UEVector desiredDir, UEVector delta, MoveCheck hit)
    {
        // Mounting along the up direction is tried first; if it succeeds, no step is attempted.
        if (TryMount(interp, pawn, -gravDir, hit)) return;
        float stepHeight = AsFloat(pawn.GetProp(PK.MaxStepHeight));
        // Rise and drop of MaxStepHeight: gravity (0,0,-1) with step 25 gives gup (0,0,25) and
        // gdown (0,0,-25).
        UEVector gup = -gravDir * stepHeight;
        UEVector gdown = gravDir * stepHeight;

        if (TraceMovesNow) Log($"step_up begin actor={pawn.GetProp(PK.Name)} location={pawn.GetProp(PK.Location)} grav={gravDir} desired={desiredDir} delta={delta} max={stepHeight:R}");
        var (upFrac, upNormal, _) = WalkMove(interp, pawn, gup, hit);
        if (TraceMovesNow) Log($"step_up up actor={pawn.GetProp(PK.Name)} location={pawn.GetProp(PK.Location)} fraction={upFrac} normal={upNormal}");
        var (deltaFrac, deltaNormal, deltaObj) = WalkMove(interp, pawn, delta, hit);
        if (TraceMovesNow) Log($"step_up forward actor={pawn.GetProp(PK.Name)} location={pawn.GetProp(PK.Location)} fraction={deltaFrac:R} normal={deltaNormal} hit={deltaObj?.GetProp(PK.Name)}");

        if (deltaFrac < 1f)
        {
            // A player pushing a pushable decoration almost head-on (desiredDir·normal < -0.9),
            // for example heading (1,0,0) into a normal (-0.95,0,0.3), uses the push branch
            // instead of sliding.
            if (ClassIsA(pawn.Class, "PlayerPawn") && deltaObj != null && ClassIsA(deltaObj.Class, "Decoration") && ToBool(deltaObj.GetDeclared("Decoration", "bPushable"))
                && (double)desiredDir.z * deltaNormal.z + (double)desiredDir.y * deltaNormal.y + (double)desiredDir.x * deltaNormal.x < -0.9)
            {
                pawn.Props["bJustTeleported"] = true;
                // pusher mass over the combined mass
                double mass = AsFloat(pawn.GetProp(PK.Mass)), total = mass / (AsFloat(deltaObj.GetProp(PK.Mass)) + mass);
                UEVector vel = AsVector3(pawn.GetProp(PK.Velocity));
                pawn.Props["Velocity"] = new UEVector((float)(total * vel.x), (float)(total * vel.y), (float)(total * vel.z));
                ProcessHitWall(interp, pawn, deltaNormal, deltaObj);
                // If processing the hit wall put the pawn into mode 2, the step-down is skipped.
                if (ToInt(pawn.GetProp(PK.Physics)) == 2) return;
            }
            else
            {
                double deltaSq = (double)delta.y * delta.y + (double)delta.z * delta.z + (double)delta.x * delta.x;
                // A nearly vertical wall (|normal.z| < 0.2) with enough leftover length steps up
                // again, recursively. Squared length times fraction must exceed 144: delta
                // (20,0,0) at fraction 0.5 gives 200 and recurses, at 0.3 gives 120 and slides.
                if (Math.Abs(deltaNormal.z) >= 0.2f || !(deltaSq * deltaFrac > 144d))
                {
                    ProcessHitWall(interp, pawn, deltaNormal, deltaObj);
                    UEVector slideDelta;
                    // The slide move is made only when the projected slide still points along the
                    // original delta.
                    if (StepUpSlide(delta, deltaNormal, deltaFrac, out slideDelta))
                    {
                        var (slideFrac, stepUpHitWall, slideObj) = WalkMove(interp, pawn, slideDelta, hit);
                        if (slideFrac < 1f)
                        {
                            ProcessHitWall(interp, pawn, stepUpHitWall, slideObj);
                            if (ToInt(pawn.GetProp(PK.Physics)) == 2) return;
                            UEVector slideMove = slideDelta;
                            // On a second wall, TwoWallAdjust reshapes the slide from both normals
                            // before the final move.
                            TwoWallAdjust(desiredDir, ref slideMove, stepUpHitWall, deltaNormal, slideFrac);
                            WalkMove(interp, pawn, slideMove, hit);
                        }
                    }
                }
                else
                {
                    StepUp(interp, pawn, gravDir, desiredDir, delta * (1f - deltaFrac), hit);
                    if (ToInt(pawn.GetProp(PK.Physics)) == 2) return;
                }
            }
        }

        // Drops back by the same step height. Landing on a surface steeper than z 0.5 turns the
        // unused drop into a slide along it.
        var (downFrac, downNormal, _) = WalkMove(interp, pawn, gdown, hit);
        if (TraceMovesNow) Log($"step_up down actor={pawn.GetProp(PK.Name)} location={pawn.GetProp(PK.Location)} fraction={downFrac:R} normal={downNormal}");
        if (downFrac < 1f && downNormal.z < 0.5f && StepUpSlide(gdown, downNormal, downFrac, out UEVector downSlide))
            WalkMove(interp, pawn, downSlide, hit);
    }

    /// <summary>
    /// Projects the remaining part of <paramref name="d"/> onto the plane with normal
    /// <paramref name="n"/>; returns whether the slide still points along the original move.
    /// </summary>
    private static bool StepUpSlide(UEVector d, UEVector n, float time, out UEVector slide)
    {
        // kd = d·n. Each component becomes d − kd·n scaled by (1 − time), with x carried in double
        // until the vector is built.
        double kd = (double)d.y * n.y + (double)d.z * n.z + (double)d.x * n.x;
        float vz = d.z - (float)(kd * n.z);
        float vy = d.y - (float)(kd * n.y);
        double vx = d.x - kd * n.x;
        double remaining = 1d - time;
        float sz = (float)(vz * remaining);
        float sy = (float)(vy * remaining);
        double sx = vx * remaining;
        // d=(10,0,0), n=(-0.6,0.8,0), time 0.5: kd is -6, so the projection is (6.4,4.8,0) and
        // slide is (3.2,2.4,0).
        slide = new UEVector((float)sx, sy, sz);
        // Dot of slide with d; 32 in the example, so the slide counts as forward, and a zero dot
        // also counts.
        return (double)d.y * sy + (double)d.z * sz + sx * d.x >= 0d;
    }
}
