/*
 * Moves pawns through water and over ground. PhysSwimming applies a zone current, slides along or
 * steps over blocking walls, and rebuilds Velocity from the distance actually travelled. It also
 * handles leaving water and hands leftover time to PhysFalling or PhysFlying. PhysWalking runs a
 * substep loop that delegates each step to MovingSubstep and StepDownAndGate, then finishes
 * velocity from OldLocation. Arithmetic is routed through X87Ext values in a fixed operand order,
 * and most static helpers fall back to plain float math when any input is non-finite.
 * WalkMoveHook, LineTraceHook, FarMoveHook and TraceMovesHook replace the built-in move, trace and
 * far-move routines when they are set.
 */
using System;
using System.IO;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        /// <summary>
        /// Shares actor state through Props: Velocity, OldLocation, Location and bJustTeleported
        /// are read and rewritten at several steps, so the order of the steps below matters.
        /// </summary>
        public void PhysSwimming(UEInterpreter interp, UEObject actor, float dt, int iterations)
        {
            // Swimming cannot run without a zone, because friction, current and gravity are all
            // read from it. A missing Region or Zone throws at once instead of failing partway
            // through.
            UEObject? zone = (actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject
                ?? throw new InvalidDataException($"physSwimming missing zone actor={actor.GetProp(PK.Name)}");

            // This copy is only for the pre-step. Velocity is read again after CalcVelocity,
            // because that call writes the actor's velocity.
            UEVector velocity = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
            // PhysSwimming, the "Falling in water" pre-step: outside a HeadRegion,
            // upward velocity above 100 is scaled down by (1 - deltaTime) * Velocity.Z
            if (!SwWater(actor, "HeadRegion") && velocity.z > 100f)
            {
                // Example: dt = 0.05 and Velocity.Z = 200 give (1 - 0.05) * 200 = 190, so a pawn
                // leaving the surface upward loses speed each tick.
                ZALMERA.Core.X87Ext vz = SwR(SwR(SwX(1f) - SwX(dt)) * SwX(velocity.z));
                velocity.z = vz.ToFloat();
                actor.Props["Velocity"] = velocity;
            }
            // Incremented before any hand-off, so PhysFalling at the end receives the count
            // including this call.
            iterations++;
            // Captured before any movement. It is the base for the displacement velocity rebuilt
            // later and is shifted by any StepUp height.
            actor.Props["OldLocation"] = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
            actor.Props["bJustTeleported"] = false;

            UEVector accel = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
            // An all-zero acceleration is passed through as is, so no zero-length vector is
            // normalized.
            UEVector accelDir = SwEq(accel.x, 0f) && SwEq(accel.y, 0f) && SwEq(accel.z, 0f)
                ? accel
                : accel.normalized;
            // PhysSwimming: CalcVelocity(accelDir, dt, WaterSpeed, zone.ZoneFluidFriction, True, False, True)
            UEPawnMovement.CalcVelocity(actor, accelDir, dt, UEInterpreter.AsFloat(actor.GetProp(PK.WaterSpeed)),
                UEInterpreter.AsFloat(zone.GetProp(PK.ZoneFluidFriction)), true, false, true);

            // Velocity.Z right after CalcVelocity. If it differs after the moves, the rebuilt
            // velocity keeps the newer Z instead of the displacement-based one.
            float volume = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity)).z;
            // The zone is read again from the actor's Region here instead of reusing the earlier
            // lookup.
            zone = (actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject;
            UEVector zoneVelocity = UEInterpreter.AsVector3(zone!.GetProp(PK.ZoneVelocity));
            float currentX = 0f, currentY = 0f, currentZ = 0f;
            // Player pawns always get the zone current; other pawns get it only past the size
            // threshold below.
            bool localIsPlayer = UEInterpreter.ClassIsA(actor.Class, "PlayerPawn");
            if (localIsPlayer ||
                // the zone current applies when ZoneVelocity.SizeSquared() > 90000
                (ZALMERA.Core.X87Ext.Fcom(UEVector.SizeSquared64(zoneVelocity.x, zoneVelocity.y, zoneVelocity.z), SwX(90000f)) & 65) == 0)
            {
                // PhysSwimming: current = ZoneVelocity * 25f; current *= dt;
                currentX = SwR(SwX(zoneVelocity.x) * SwX(25f)).ToFloat();
                // Example: ZoneVelocity.x = 400 and dt = 0.1 give 400 * 25 = 10000, then * 0.1 =
                // 1000 units of drift for this tick.
                currentX = SwR(SwX(currentX) * SwX(dt)).ToFloat();
                currentY = SwR(SwX(zoneVelocity.y) * SwX(25f)).ToFloat();
                currentY = SwR(SwX(currentY) * SwX(dt)).ToFloat();
                // Unlike X and Y, the Z product is not converted to float between the two
                // multiplications.
                currentZ = SwR(SwR(SwX(zoneVelocity.z) * SwX(25f)) * SwX(dt)).ToFloat();
            }

            // Re-read, because CalcVelocity has replaced the actor's Velocity since the first
            // read.
            velocity = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
            // Each axis of delta is (current + Velocity) * dt. Example: current 0, Velocity.x =
            // 100, dt = 0.1 gives dx = 10.
            float dx = SwR(SwX(SwR(SwX(currentX) + SwX(velocity.x)).ToFloat()) * SwX(dt)).ToFloat();
            float dy = SwR(SwX(SwR(SwX(currentY) + SwX(velocity.y)).ToFloat()) * SwX(dt)).ToFloat();
            float dz = SwR(SwR(SwX(currentZ) + SwX(velocity.z)) * SwX(dt)).ToFloat();
            UEVector delta = new UEVector(dx, dy, dz);

            // One MoveCheck is reused by every Swim, StepUp, ProcessHitWall and TwoWallAdjust call
            // below. Each Swim overwrites it, so its fields always describe the latest move.
            MoveCheck swimHit = new MoveCheck();
            // Swim's return value scaled by dt becomes the leftover time, which later drives
            // velocity rebuilding and the hand-off to other physics.
            float remaining = SwR(SwX(Swim(interp, actor, delta, swimHit)) * SwX(dt)).ToFloat();

            // Written as !(Time >= 1) so a NaN Time is also treated as blocked.
            if (!(swimHit.Time >= 1f))
            {
                zone = (actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject;
                // The floor points along gravity: +1 only when ZoneGravity.z is positive,
                // otherwise -1, which also covers zero gravity.
                float gravitySign = UEInterpreter.AsVector3(zone?.GetProp(PK.ZoneGravity)).z > 0f ? 1f : -1f;
                UEVector floor = new UEVector(0f, 0f, gravitySign);
                // Computed from the full intended delta, not from what Swim managed to move.
                // TwoWallAdjust uses it later as the original travel direction.
                UEVector delta2Dir = delta.normalized;
                UEVector velDir = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity)).normalized;
                // With floor = (0, 0, ±1), this is ±velDir.z, but all three products are summed in
                // this fixed order.
                ZALMERA.Core.X87Ext dotNormal = SwR(SwR(SwR(SwX(floor.x) * SwX(velDir.x))
                    + SwR(SwX(velDir.z) * SwX(floor.z)))
                    + SwR(SwX(floor.y) * SwX(velDir.y)));
                // The step-up branch needs a near-vertical hit surface (|Normal.z| below 0.2) and
                // a velocity-to-floor dot that passes both Fcom tests. Anything else slides along
                // the wall.
                if (!(Math.Abs(swimHit.Normal.z) >= 0.2f)
                    && (ZALMERA.Core.X87Ext.Fcom(dotNormal, SwX(0.5f)) & 1) != 0
                    && (ZALMERA.Core.X87Ext.Fcom(dotNormal, SwX(-0.2f)) & 65) == 0)
                {
                    // Z before StepUp, kept so the height StepUp gains can be measured afterwards.
                    float bottomBeforeStepUp = UEInterpreter.AsVector3(actor.GetProp(PK.Location)).z;
                    // The unmoved share of delta. Example: Time = 0.25 leaves 0.75 of delta for
                    // StepUp.
                    float remainingRatio = SwF(SwX(1f) - SwX(swimHit.Time));
                    UEVector upDelta = new UEVector(delta.x * remainingRatio, delta.y * remainingRatio, delta.z * remainingRatio);
                    StepUp(interp, actor, floor, delta2Dir, upDelta, swimHit);
                    {
                        // OldLocation.Z is shifted by the height gained in StepUp.
                        UEVector oldLocation = UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation));
                        // OldLocation.z moves by the same amount StepUp raised the actor. Example:
                        // before 100, after 118, old 100 becomes 118, so the later displacement
                        // velocity leaves out the step height.
                        oldLocation.z = SwR(SwR(SwX(oldLocation.z) - SwX(bottomBeforeStepUp)) + SwX(UEInterpreter.AsVector3(actor.GetProp(PK.Location)).z)).ToFloat();
                        actor.Props["OldLocation"] = oldLocation;
                    }
                }
                else
                {
                    // Slide branch: the wall is reported first, then delta is projected onto the
                    // wall plane.
                    ProcessHitWall(interp, actor, swimHit.Normal, swimHit.Actor);
                    UEVector sn = swimHit.Normal;
                    // it is the dot product delta · normal, summed in the order y, x, z.
                    ZALMERA.Core.X87Ext it = SwR(SwR(SwR(SwX(delta.y) * SwX(sn.y)) + SwR(SwX(sn.x) * SwX(delta.x))) + SwR(SwX(delta.z) * SwX(sn.z)));
                    float itnz = SwR(it * SwX(sn.z)).ToFloat();
                    float itny = SwR(SwX(sn.y) * it).ToFloat();
                    ZALMERA.Core.X87Ext itnx = SwR(it * SwX(sn.x));
                    // delta minus its normal component (delta - it * n) gives the slide direction
                    // along the wall. Z and Y are narrowed to float here; X stays an X87Ext until
                    // the end.
                    float vtnzF = SwF(SwX(delta.z) - SwX(itnz));
                    float vtnyF = SwF(SwX(delta.y) - SwX(itny));
                    ZALMERA.Core.X87Ext vtnx = SwR(SwX(delta.x) - itnx);
                    // f1 * (1.0 - Time)
                    ZALMERA.Core.X87Ext scaleF = SwR(SwX(1f) - SwX(swimHit.Time));
                    // Each slide component is shortened to the part of the move Swim did not
                    // complete.
                    float vtnzS = SwR(SwX(vtnzF) * scaleF).ToFloat();
                    float vtnyS = SwR(SwX(vtnyF) * scaleF).ToFloat();
                    ZALMERA.Core.X87Ext vtnxS = SwR(vtnx * scaleF);
                    UEVector deltaHit = new UEVector(vtnxS.ToFloat(), vtnyS, vtnzS);
                    // The slide is tried only when the Fcom test of delta · deltaHit against zero
                    // passes, so the retry is tied to the slide's direction relative to the first
                    // move.
                    if ((ZALMERA.Core.X87Ext.Fcom(SwR(SwR(SwR(SwX(delta.y) * SwX(vtnyS)) + SwR(SwX(delta.z) * SwX(vtnzS))) + SwR(vtnxS * SwX(delta.x))), SwX(0f)) & 1) == 0)
                    {
                        // Sliding reuses swimHit, which overwrites the first hit's Time and
                        // Normal; sn keeps the first normal for TwoWallAdjust.
                        float swimDelta = Swim(interp, actor, deltaHit, swimHit);
                        // Leftover time is scaled again by the unmoved fraction of the slide and
                        // Swim's return value.
                        remaining = SwR(SwR(SwR(SwX(1f) - SwX(swimHit.Time)) * SwX(swimDelta)) * SwX(remaining)).ToFloat();
                        if (!(swimHit.Time >= 1f))
                        {
                            ProcessHitWall(interp, actor, swimHit.Normal, swimHit.Actor);
                            // A second wall was hit. TwoWallAdjust rewrites deltaHit through ref
                            // from both normals, the original direction and the second hit time,
                            // before one last Swim.
                            TwoWallAdjust(delta2Dir, ref deltaHit, swimHit.Normal, sn, swimHit.Time);
                            swimDelta = Swim(interp, actor, deltaHit, swimHit);
                            remaining = SwR(SwR(SwR(SwX(1f) - SwX(swimHit.Time)) * SwX(swimDelta)) * SwX(remaining)).ToFloat();
                        }
                    }
                }
            }

            // Skipped after a teleport, or when no time was used (remaining >= dt). Skipping the
            // second case also keeps dt - remaining from being zero or negative in the division
            // below.
            if (!UEInterpreter.ToBool(actor.GetProp(PK.bJustTeleported)) && !(remaining >= dt))
            {
                // PhysSwimming: bool volumeChanged = Velocity.Z != volume;
                // Velocity = (Location - OldLocation) * (1f / (dt - remaining)); if (volumeChanged) the current Velocity.Z is kept.
                UEVector actorVelocity = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
                bool volumeChanged = !SwEq(volume, actorVelocity.z);
                UEVector farLoc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
                UEVector farOldLoc = UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation));
                ZALMERA.Core.X87Ext farDz = SwR(SwX(farLoc.z) - SwX(farOldLoc.z));
                float farDy = SwF(SwX(farLoc.y) - SwX(farOldLoc.y));
                float farDx = SwF(SwX(farLoc.x) - SwX(farOldLoc.x));
                // Reciprocal of the time actually spent. Example: dt = 0.1 and remaining = 0.02
                // give 1 / 0.08 = 12.5, so moving 5 units in X yields Velocity.x = 62.5.
                ZALMERA.Core.X87Ext farIv = ZALMERA.Core.X87Ext.Div64(SwX(1f), SwR(SwX(dt) - SwX(remaining)));
                float farIvF = farIv.ToFloat();
                // X = farDx * farIv, Y = farDy * farIv, Z = farDz * farIv.
                float farVx = SwR(SwX(farIvF) * SwX(farDx)).ToFloat();
                float farVy = SwR(SwX(farIvF) * SwX(farDy)).ToFloat();
                ZALMERA.Core.X87Ext farVz = SwR(farDz * farIv);
                UEVector farVelocity = new UEVector(farVx, farVy, farVz.ToFloat());
                // Keeps a Velocity.Z set during the moves instead of overwriting it with the
                // displacement value.
                if (volumeChanged)
                {
                    farVelocity.z = actorVelocity.z;
                }
                actor.Props["Velocity"] = farVelocity;
            }

            // The actor has left water. Physics switches to falling only if it is still swimming,
            // and the exit-jump boost below is applied in either case.
            if (!SwWater(actor, "Region"))
            {
                if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == (int)EPhysics.PHYS_Swimming)
                {
                    // PhysSwimming: SetPhysics(PHYS_Falling) before the exit-jump Velocity.Z scale
                    SetPhysics(interp, actor, (int)EPhysics.PHYS_Falling, null);
                }
                UEVector exitVelocity = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
                // Applies only when 0 < Velocity.Z < 160. Example: horizontal speed 300 gives Z =
                // 300 * 0.4 + 40 = 160.
                if (!(exitVelocity.z >= 160f) && exitVelocity.z > 0f)
                {
                    ZALMERA.Core.X87Ext sizeEx = UEVector.Size64Ext(exitVelocity.x, exitVelocity.y, 0f);
                    exitVelocity.z = SwR(SwR(sizeEx * SwX(0.4f)) + SwX(40f)).ToFloat();
                    actor.Props["Velocity"] = exitVelocity;
                }
            }
            // Swimming moves are always journaled for the local player, and for every actor when
            // DetailedJournal is set.
            if (DetailedJournal || (object)actor == LocalPlayer)
            {
                Journal?.Invoke($"swimming_move actor={actor.GetProp(PK.Name)} to={actor.GetProp(PK.Location)} velocity={actor.GetProp(PK.Velocity)} physics={actor.GetProp(PK.Physics)} remaining={remaining:R}");
            }
            // Leftover time above 0.01 continues under whatever physics the actor now has. Falling
            // also receives the iteration count, and any other mode drops the leftover time.
            if (remaining > 0.01f)
            {
                int physics = UEInterpreter.ToInt(actor.GetProp(PK.Physics));
                if (physics == (int)EPhysics.PHYS_Falling)
                {
                    PhysFalling(interp, actor, remaining, iterations);
                    return;
                }
                if (physics == (int)EPhysics.PHYS_Flying)
                {
                    PhysFlying(interp, actor, remaining);
                }
            }
        }

        /// <summary>
        /// Returns the hit time, normal and actor of the walk move. The same values are left in
        /// hit, because callers read either one.
        /// </summary>
        private (float time, UEVector hitNormal, UEObject? hitActor) WalkMove(UEInterpreter interp, UEObject pawn, UEVector delta, MoveCheck hit)
        {
            // With a hook set, the built-in MoveActor is bypassed entirely.
            if (WalkMoveHook is not null)
            {
                // A refused actor or a tiny delta does not move, and the caller gets whatever hit
                // already holds.
                if (MoveActorRefuses(pawn) || IsTinyMoveDelta(delta))
                {
                    return (hit.Time, hit.Normal, hit.Actor);
                }
                var (time, normal, actor) = WalkMoveHook(interp, pawn, delta);
                // The hook's result is copied into hit so later code reading the MoveCheck sees
                // it.
                hit.Set(time, normal, actor, -1, UEVector.zero);
                return (time, normal, actor);
            }

            // Built-in path: MoveActor with the pawn's current rotation and all four flags false,
            // filling hit in place.
            MoveActor(interp, pawn, delta, UEInterpreter.AsRotator(pawn.GetProp(PK.Rotation)),
                false, false, false, false, hit);
            return (hit.Time, hit.Normal, hit.Actor);
        }

        /// <summary>
        /// Runs the walking floor/edge trace and copies its hit into <paramref name="hit"/>.
        /// </summary>
        private LineCheckHit WalkTrace(UEInterpreter interp, UEObject actor, MoveCheck hit,
            UEVector start, UEVector end, UEVector extent, int traceFlags)
        {
            // hit.FromTrace copies the trace result so MoveCheck-based code sees the same hit as
            // the returned LineCheckHit.
            LineCheckHit r = LineTrace(interp, actor, start, end, extent, traceFlags);
            hit.FromTrace(in r);
            return r;
        }

        /// <summary>
        /// Multiplies by a double reciprocal instead of dividing each component. Each product is
        /// narrowed to float, and d = 0 makes the reciprocal infinite.
        /// </summary>
        public static UEVector DivByFloat(UEVector v, float d)
        {
            double rv = 1.0 / d;
            return new UEVector((float)(v.x * rv), (float)(v.y * rv), (float)(v.z * rv));
        }

        /// <summary>Velocity = (loc - old) * (1 / dt); the axis given by <paramref name="registerAxis"/> is computed at double precision.</summary>
        public static UEVector DisplacementVelocityX87(UEVector loc, UEVector old, float dt, int registerAxis)
        {
            // Example: dt = 0.1, registerAxis = 2, Z moved 3 gives 3 * 10 = 30 in double. X and Y
            // are multiplied by the float-rounded reciprocal instead.
            double rv = 1.0 / dt;
            float rvF = (float)rv;
            // Only the axis matching registerAxis is subtracted and scaled in double; an
            // out-of-range value sends all three axes through the float path.
            float A(int axis, float l, float o) => axis == registerAxis
                ? (float)(((double)l - o) * rv)
                : (l - o) * rvF;
            return new UEVector(A(0, loc.x, old.x), A(1, loc.y, old.y), A(2, loc.z, old.z));
        }

        /// <summary>
        /// LineTraceHook fully replaces SingleLineCheck when set, with the same start, end, extent
        /// and flags.
        /// </summary>
        private LineCheckHit LineTrace(UEInterpreter interp, UEObject actor, UEVector start, UEVector end, UEVector extent, int traceFlags)
        {
            if (LineTraceHook is not null)
            {
                return LineTraceHook(interp, actor, start, end, extent, traceFlags);
            }
            // The actor is passed as both of SingleLineCheck's first two object arguments.
            return SingleLineCheck(interp, actor, actor, start, end, extent, traceFlags);
        }

        /// <summary>Routes the move through <see cref="FarMoveHook"/> when set, otherwise FarMove with bTest=false bNoFail=false.</summary>
        private bool FarMoveTo(UEInterpreter interp, UEObject actor, UEVector newLoc)
        {
            return FarMoveHook is not null ? FarMoveHook(interp, actor, newLoc) : FarMove(interp, actor, newLoc);
        }

        /// <summary>
        /// False whenever no TraceMovesHook is installed.
        /// </summary>
        private bool TraceMovesNow => TraceMovesHook?.Invoke() ?? false;
        /// <summary>
        /// Non-pawns are ignored, and a Region with ZoneNumber 0 ends the call through
        /// FellOutOfWorld. Otherwise velocity is computed once and the remaining time is spent in
        /// substeps.
        /// </summary>
        public void PhysWalking(UEInterpreter interp, UEObject actor, float dt, int iteration = 0)
        {
            if (!UEInterpreter.ClassIsA(actor.Class, "Pawn"))
                return;
            UEObject zone = actor.GetProp(PK.Region) as UEObject;
            // A null Region does not count as out of the world; only a present Region whose
            // ZoneNumber is 0 does.
            if (zone != null && UEInterpreter.ToInt(zone.GetProp(PK.ZoneNumber)) == 0)
            {
                FellOutOfWorld(interp, actor, false);
                return;
            }
            UEVector old = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
            UEVector vel = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
            UEVector acceleration = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
            // Decided from the state before any movement, so a pawn that stops during this tick is
            // still journaled.
            bool printMove = acceleration.sqrMagnitude > 0.0001f || new UEVector(vel.x, vel.y, 0f).sqrMagnitude > 0f;

            // OldLocation and bJustTeleported are reset before the substeps, because
            // FinishWalkingVelocity and the teleport check below depend on them.
            actor.Props["OldLocation"] = old;
            actor.Props["bJustTeleported"] = false;
            UEObject walkZone = zone?.GetProp(PK.Zone) as UEObject;
            UEVector zoneGravity = UEInterpreter.AsVector3(walkZone?.GetProp(PK.ZoneGravity));
            float zoneGroundFriction = UEInterpreter.AsFloat(walkZone?.GetProp(PK.ZoneGroundFriction));
            UEVector zoneVelocity = UEInterpreter.AsVector3(walkZone?.GetProp(PK.ZoneVelocity));
            UEVector moveAcceleration = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
            // Walking ignores vertical acceleration. The flattened value is written back to the
            // actor before CalcVelocity runs.
            moveAcceleration.z = 0f;
            actor.Props["Acceleration"] = moveAcceleration;
            // A zero horizontal acceleration yields a zero direction instead of normalizing a zero
            // vector.
            UEVector accelDir = moveAcceleration.sqrMagnitude > 0f ? moveAcceleration.normalized : UEVector.zero;
            UEPawnMovement.CalcVelocity(actor, accelDir, dt, UEInterpreter.AsFloat(actor.GetProp(PK.GroundSpeed)), zoneGroundFriction, false, true, false);

            // Computed once per call; every substep scales this same vector by its own substep
            // time.
            UEVector moveVel = UEPawnMovement.WalkingMoveVelocity(actor, zoneVelocity, dt);

            bool localIsPlayer = UEInterpreter.ClassIsA(actor.Class, "PlayerPawn");

            // WalkState carries all per-call state shared with MovingSubstep and StepDownAndGate
            // by ref: time left, floor normal, gravity sign, cylinder extent and the reused hit.
            WalkState s = new WalkState
            {
                FullDt = dt,
                Remaining = dt,
                Iteration = iteration,
                FloorNormal = new UEVector(0f, 0f, 1f),
                MoveVel = moveVel,
                AccelDir = accelDir,
                GravSign = zoneGravity.z > 0f ? 1f : -1f,
                Extent = GetCylinderExtent(actor),
                Hit = new MoveCheck()
            };

            UEObject? levelInfo = interp.GetLevelInfo();
            // Iteration is increased at the top of the loop. Starting from 0, at most eight
            // substeps run, and fewer when the caller passes a higher iteration.
            while (s.Remaining > 0f && s.Iteration <= 7)
            {
                s.Iteration++;
                float sub = UEPawnMovement.NextWalkSubstep(s.Remaining, localIsPlayer, moveVel);
                // NextWalkSubstep picks the slice from the time left, whether the actor is a
                // player, and the move velocity.
                s.Remaining -= sub;
                s.Sub = sub;
                s.PreSubstepLoc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));

                UEVector sv = moveVel * sub;
                s.Intended = sv;
                // faceHit marks a substep whose intended move is below 0.0001 on every axis.
                bool faceHit = Math.Abs(sv.x) < 0.0001f && Math.Abs(sv.y) < 0.0001f && Math.Abs(sv.z) < 0.0001f;
                if (!faceHit)
                {
                    // MovingSubstep can end the whole PhysWalking call, for example when it
                    // changes physics.
                    if (MovingSubstep(interp, actor, sv, localIsPlayer, ref s) == WalkGateResult.Return) return;
                }
                else
                {
                    // A stationary substep uses up all remaining time, so this is the last pass
                    // through the loop.
                    s.Remaining = 0f;
                    actor.Props["bHitSlopedWall"] = false;
                    // PhysWalking: start = Location - (0,0,CollisionHeight)
                    UEVector start = s.PreSubstepLoc - new UEVector(0f, 0f, UEInterpreter.AsFloat(actor.GetProp(PK.CollisionHeight)));
                    // A zero-extent trace 20 units straight down from the bottom of the collision
                    // cylinder looks for the floor under a pawn standing still.
                    var (hit, t, _, hitActor) = WalkTrace(interp, actor, s.Hit, start, start - new UEVector(0f, 0f, 20f), UEVector.zero, traceFlags: 6);
                    // If the floor hit is the actor's Base (the level info counts when no actor
                    // was hit) and the hit distance is within WalkHoverSettled's band, step-down
                    // is skipped.
                    if (hit
                        && (object?)(hitActor ?? levelInfo) == actor.GetProp(PK.Base) as UEObject
                        && WalkHoverSettled(t))
                    {
                        continue;
                    }
                }
                // StepDownAndGate runs for both moving and stationary substeps unless skipped
                // above, and it can also end the call.
                if (StepDownAndGate(interp, actor, zone, ref s, faceHit) == WalkGateResult.Return) return;
            }

            if (!UEInterpreter.ToBool(actor.GetProp(PK.bJustTeleported)))
            {
                // The final velocity is derived from the total displacement since old over the
                // full dt, using the last floor normal.
                UEPawnMovement.FinishWalkingVelocity(actor, old, dt, s.FloorNormal);
            }

            if (printMove)
            {
                Journal?.Invoke($"walking_move actor={actor.GetProp(PK.Name)} location={actor.GetProp(PK.Location)} velocity={actor.GetProp(PK.Velocity)}");
            }
        }

        /// <summary>
        /// True only if all three components are neither infinite nor NaN; it selects between the
        /// X87Ext and plain-float paths.
        /// </summary>
        private static bool Fin(UEVector v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        /// <summary>(float)((double)c * m): double load of the constant, double multiply, single narrow.</summary>
        private static float MulF87(float c, ZALMERA.Core.X87Ext m) => R64(X87(c) * m).ToFloat();

        /// <summary>Dot product `a.x*b.x + a.y*b.y + a.z*b.z` as a dependent FADD chain.</summary>
        private static ZALMERA.Core.X87Ext Dot87(UEVector a, UEVector b) =>
            R64(R64(X87(a.x) * X87(b.x) + X87(a.y) * X87(b.y)) + X87(a.z) * X87(b.z));

        /// <summary>
        /// Length of d, with the components summed in the order y, z, x on both paths.
        /// </summary>
        internal static float WalkMoveSize(UEVector d) =>
            !Fin(d)
                ? (float)Math.Sqrt((double)d.y * d.y + (double)d.z * d.z + (double)d.x * d.x)
                : UEVector.Size64Ext(d.y, d.z, d.x).ToFloat();

        /// <summary>
        /// The deeper of the two probe reaches is used. Example: ch 39, r 17, moveSize 10, maxStep
        /// 25 give reach 70 against step 68, so 70.
        /// </summary>
        internal static float WalkProbeDepth(float ch, float r, float moveSize, float maxStep)
        {
            if (!float.IsFinite(ch) || !float.IsFinite(r) || !float.IsFinite(moveSize) || !float.IsFinite(maxStep))
            {
                return Math.Max(ch + r + moveSize + 4f, ch + maxStep + 4f);
            }
            ZALMERA.Core.X87Ext reach = R64(R64(R64(X87(ch) + X87(r)) + X87(moveSize)) + X87(4f));
            ZALMERA.Core.X87Ext step = R64(R64(X87(ch) + X87(maxStep)) + X87(4f));
            return step.CompareTo(reach) >= 0 ? step.ToFloat() : reach.ToFloat();
        }

        /// <summary>
        /// True when the floor hit is walkable (nz &gt; 0.7) yet lies deeper than both a normal
        /// step and the rise the slope adds over moveSize + r. The ledge gate treats that as no
        /// usable floor.
        /// </summary>
        internal static bool WalkFarSlope(float nz, float bTime, float ch, float r, float maxStep, float moveSize, float depth)
        {
            if (!float.IsFinite(nz) || !float.IsFinite(bTime) || !float.IsFinite(ch) || !float.IsFinite(r) || !float.IsFinite(maxStep) || !float.IsFinite(moveSize) || !float.IsFinite(depth))
            {
                return nz > 0.7f && ch + maxStep + 4f < depth * bTime && ch + 4f + (moveSize + r) * MathF.Sqrt(1f - nz * nz) / nz < depth * bTime;
            }
            if (!(nz > 0.7))
            {
                return false;
            }
            ZALMERA.Core.X87Ext hitDepth = X87(depth) * X87(bTime);
            // Example: ch 39, maxStep 25, depth 100, bTime 0.5 compare 68 with 50, so the hit is
            // within step reach and this returns false.
            if (R64(R64(X87(ch) + X87(maxStep)) + X87(4f)).CompareTo(hitDepth) >= 0)
            {
                return false;
            }
            ZALMERA.Core.X87Ext sinSquared = R64(X87(1f) - X87(nz) * X87(nz));
            // A negative 1 - nz² happens only when nz exceeds 1. It returns true without taking a
            // square root.
            if (sinSquared.Sign < 0)
            {
                return true;
            }
            // sin is taken through a double square root of 1 - nz² and converted back to X87Ext.
            ZALMERA.Core.X87Ext sin = ZALMERA.Core.X87Ext.From(ZALMERA.Core.X87Ext.Sqrt64(ZALMERA.Core.X87Ext.From(sinSquared.ToDouble())).ToDouble());
            // rise = (moveSize + r) * tan of the slope angle. Example: nz 0.8 (sin 0.6) and
            // moveSize + r = 20 give 20 * 0.6 / 0.8 = 15.
            ZALMERA.Core.X87Ext rise = ZALMERA.Core.X87Ext.Div64(R64(R64(X87(moveSize) + X87(r)) * sin), X87(nz));
            return R64(R64(X87(ch) + X87(4f)) + rise).CompareTo(hitDepth) < 0;
        }

        /// <summary>Ledge gate: `if (!bHit || WalkFarSlope(...))` the cylinder trace below the end decides.</summary>
        internal static bool WalkLedge(bool bHit, float bTime, UEVector bNormal, float ch, float r, float maxStep, float moveSize, float probeDepth, UEVector aEnd, UEVector gravDir, float thick, Func<UEVector, UEVector, UEVector, int, bool> cTrace) =>
            (!bHit || WalkFarSlope(bNormal.z, bTime, ch, r, maxStep, moveSize, probeDepth))
            && !cTrace(aEnd, aEnd + gravDir * (maxStep + 4f), new UEVector(thick, thick, ch), 6);

        /// <summary>
        /// Divides by multiplying with a float reciprocal; moveSize 0 makes the reciprocal
        /// infinite.
        /// </summary>
        internal static UEVector WalkDeltaDir(UEVector delta, float moveSize)
        {
            float reciprocal = 1f / moveSize;
            return new UEVector(delta.x * reciprocal, delta.y * reciprocal, delta.z * reciprocal);
        }

        /// <summary>
        /// Turns deltaDir 90 degrees in the horizontal plane as (y, -x, 0) and scales by
        /// min(desiredSpeed, 0.8) * groundSpeed * sub. Example: dir (1, 0, 0), desired 1, ground
        /// 400, sub 0.05 give (0, -16, 0).
        /// </summary>
        internal static UEVector WalkSidestep(UEVector deltaDir, float desiredSpeed, float groundSpeed, float sub)
        {
            if (!Fin(deltaDir) || !float.IsFinite(desiredSpeed) || !float.IsFinite(groundSpeed) || !float.IsFinite(sub))
            {
                return new UEVector(deltaDir.y, -deltaDir.x, 0f) * (Math.Min(desiredSpeed, 0.8f) * groundSpeed * sub);
            }
            ZALMERA.Core.X87Ext speed = R64(R64(X87(0.8f > desiredSpeed ? desiredSpeed : 0.8f) * X87(groundSpeed)) * X87(sub));
            return new UEVector(MulF87(deltaDir.y, speed), MulF87(-deltaDir.x, speed), 0f);
        }

        /// <summary>
        /// Slides along an edge: the edge direction is n turned 90 degrees horizontally and flipped
        /// to face accelDir. The pawn aborts if that direction is under 0.5 cosine from accelDir,
        /// or under 0.7 when canJump.
        /// </summary>
        internal static (UEVector adjusted, bool abort) WalkAlongEdge(UEVector n, UEVector accelDir, float desiredSpeed, float groundSpeed, float sub, bool canJump)
        {
            if (!Fin(n) || !Fin(accelDir) || !float.IsFinite(desiredSpeed) || !float.IsFinite(groundSpeed) || !float.IsFinite(sub))
            {
                UEVector dir = new UEVector(n.y, -n.x, 0f);
                float m = dir.magnitude;
                if (m > 0f)
                {
                    dir /= m;
                }
                if (UEVector.Dot(dir, accelDir) < 0f)
                {
                    dir = -dir;
                }
                float dd = UEVector.Dot(dir, accelDir);
                return (dd >= 0.7f
                    ? dir * (groundSpeed * desiredSpeed * sub)
                    : dir * (groundSpeed * Math.Min(desiredSpeed, 0.8f) * sub), dd < 0.5f || (canJump && dd < 0.7f));
            }
            UEVector dir2 = new UEVector(n.y, -n.x, 0f).normalized;
            if (Dot87(dir2, accelDir).Sign < 0) dir2 = -dir2;
            ZALMERA.Core.X87Ext cos = Dot87(dir2, accelDir);
            bool belowLow = cos.CompareTo(ZALMERA.Core.X87Ext.From(0.7)) < 0;
            bool abort = cos.CompareTo(ZALMERA.Core.X87Ext.From(0.5)) < 0 || (canJump && belowLow);
            // Below 0.7 cosine, speed is capped by min(desiredSpeed, 0.8); otherwise the full
            // groundSpeed * desiredSpeed * sub is used.
            float newDesired = belowLow ? R64(R64(X87(0.8f > desiredSpeed ? desiredSpeed : 0.8f) * X87(groundSpeed)) * X87(sub)).ToFloat()
                                        : R64(R64(X87(groundSpeed) * X87(desiredSpeed)) * X87(sub)).ToFloat();
            return (dir2 * newDesired, abort);
        }

        /// <summary>
        /// Pushes against the horizontal part of n at groundSpeed * desiredSpeed * sub. Example: n
        /// (1, 0, 0.5), ground 400, desired 1, sub 0.05 give (-20, 0, 0).
        /// </summary>
        internal static UEVector WalkBackOff(UEVector n, float desiredSpeed, float groundSpeed, float sub)
        {
            if (!float.IsFinite(desiredSpeed) || !float.IsFinite(groundSpeed) || !float.IsFinite(sub))
            {
                return new UEVector(n.x, n.y, 0f) * (-groundSpeed * desiredSpeed * sub);
            }
            float speed = -R64(R64(X87(groundSpeed) * X87(desiredSpeed)) * X87(sub)).ToFloat();
            return new UEVector(n.x * speed, n.y * speed, 0f);
        }

        /// <summary>
        /// Returns three points: ahead = loc + dir * (moveSize + r), start = loc + dir * moveSize,
        /// and end = start + down.
        /// </summary>
        internal static (UEVector loc, UEVector start, UEVector end) WalkStraightProbes(UEVector loc, UEVector deltaDir, float moveSize, float r, UEVector down)
        {
            if (!Fin(loc) || !Fin(deltaDir) || !float.IsFinite(moveSize) || !float.IsFinite(r) || !Fin(down))
            {
                UEVector moved = loc + deltaDir * moveSize;
                return (loc + deltaDir * (moveSize + r), moved, moved + down);
            }
            ZALMERA.Core.X87Ext reach = R64(X87(moveSize) + X87(r));
            UEVector ahead = new UEVector(MulF87(deltaDir.x, reach) + loc.x, MulF87(deltaDir.y, reach) + loc.y, MulF87(deltaDir.z, reach) + loc.z);
            ZALMERA.Core.X87Ext movedZ = R64(X87(deltaDir.z) * X87(moveSize) + X87(loc.z));
            UEVector start = new UEVector(deltaDir.x * moveSize + loc.x, deltaDir.y * moveSize + loc.y, movedZ.ToFloat());
            return (ahead, start, new UEVector(start.x + down.x, start.y + down.y, R64(movedZ + X87(down.z)).ToFloat()));
        }

        /// <summary>
        /// Compares a · b with limit, using Dot87 when every input is finite and the plain dot
        /// product otherwise.
        /// </summary>
        internal static bool WalkDotBelow(UEVector a, UEVector b, float limit) =>
            !Fin(a) || !Fin(b) || !float.IsFinite(limit)
                ? UEVector.Dot(a, b) < limit
                : Dot87(a, b).CompareTo(X87(limit)) < 0;

        /// <summary>
        /// Returns the unit direction of adjust and an end point along it from loc. The length
        /// starts as |adjust| + 4 and is replaced by 30 when the Fcom test of 30 against it passes.
        /// </summary>
        internal static (UEVector dir, UEVector end) WalkSlopeProbe(UEVector adjust, UEVector loc)
        {
            static float End(float e, ZALMERA.Core.X87Ext l, float f) => R64(X87(MulF87(e, l)) + X87(f)).ToFloat();
            // size = Adjust.Size(); directionOfTravel = Adjust / size; ...
            ZALMERA.Core.X87Ext size = UEVector.Size64Ext(adjust.y, adjust.z, adjust.x);
            ZALMERA.Core.X87Ext reciprocal = ZALMERA.Core.X87Ext.Div64(X87(1f), size);
            UEVector processDir = new UEVector(MulF87(adjust.x, reciprocal), MulF87(adjust.y, reciprocal), MulF87(adjust.z, reciprocal));
            ZALMERA.Core.X87Ext adjLen = R64(size + X87(4f));
            if ((ZALMERA.Core.X87Ext.Fcom(X87(30f), adjLen) & 1) == 0) adjLen = X87(30f);
            UEVector endwl = new UEVector(End(processDir.x, adjLen, loc.x), End(processDir.y, adjLen, loc.y), End(processDir.z, adjLen, loc.z));
            return (processDir, endwl);
        }

        /// <summary>Sloped-wall probe plus, for the player, the down/right/left reprobes.</summary>
        internal static UEVector WalkSlopedWallProbes(
            UEVector adjust, UEVector loc, UEVector cyl, float ch, float maxStep, bool isPlayer,
            Func<UEVector, UEVector, UEVector, (bool Hit, UEVector Normal)> trace, out bool sloped)
        {
            var (dir, end) = WalkSlopeProbe(adjust, loc);
            (bool hit, UEVector n) = trace(loc, end, cyl);
            // sloped is an out value, so the caller sees the result of the last probe made.
            sloped = WalkSlopedWall(hit, n.z);
            if (sloped)
            {
                // On a sloped hit, adjust is returned with its wall-facing horizontal part
                // removed.
                return WalkSlopeProject(adjust, n);
            }
            if (!isPlayer)
            {
                return adjust;
            }
            // Players get three extra probes from step height: down the travel direction, then
            // right, then left, stopping at the first sloped hit. These probes only set sloped;
            // adjust is returned unchanged.
            var pr = WalkPlayerReprobes(loc, ch, maxStep, dir);
            foreach (UEVector probeEnd in new[] { pr.Down, pr.Right, pr.Left })
            {
                (hit, n) = trace(pr.Loc, probeEnd, UEVector.zero);
                sloped = WalkSlopedWall(hit, n.z);
                if (sloped) break;
            }
            return adjust;
        }

        /// <summary>WalkSlopedWallProbes' player branch: the reprobe start and its three End points.</summary>
        internal static (UEVector Loc, UEVector Down, UEVector Right, UEVector Left) WalkPlayerReprobes(UEVector loc, float ch, float maxStep, UEVector dir)
        {
            // The right and left directions are dir turned 45 degrees each way in the horizontal
            // plane, with z kept before normalizing.
            UEVector rightProbeDir = new UEVector(dir.x + dir.y, dir.y - dir.x, dir.z).normalized;
            UEVector leftProbeDir = new UEVector(dir.x - dir.y, dir.x + dir.y, dir.z).normalized;
            if (!Fin(loc) || !float.IsFinite(ch) || !float.IsFinite(maxStep))
            {
                UEVector baseLoc = new UEVector(loc.x, loc.y, loc.z - ch + maxStep + 4.0f);
                return (baseLoc, baseLoc + dir * 100f, baseLoc + rightProbeDir * 100f, baseLoc + leftProbeDir * 100f);
            }
            // Probe start height is loc.z - ch + maxStep + 4. Example: loc.z 100, ch 39, maxStep
            // 25 give 90.
            float baseZ = R64(R64(R64(X87(loc.z) - X87(ch)) + X87(maxStep)) + X87(4f)).ToFloat();
            UEVector baseLoc2 = new UEVector(loc.x, loc.y, baseZ);
            UEVector End(UEVector n) => new UEVector(n.x * 100f + baseLoc2.x, n.y * 100f + baseLoc2.y, R64(X87(n.z) * X87(100f) + X87(baseZ)).ToFloat());
            return (baseLoc2, End(dir), End(rightProbeDir), baseLoc2 + leftProbeDir * 100f);
        }

        /// <summary>
        /// Removes the part of adjust along the wall's horizontal normal. Example: adjust (10, 0,
        /// 0) and normal (-1, 0, 0.3) give wallDir (-1, 0, 0), dot -10, and result (0, 0, 0).
        /// </summary>
        internal static UEVector WalkSlopeProject(UEVector adjust, UEVector oNormal)
        {
            if (!Fin(adjust) || !Fin(oNormal))
            {
                UEVector wallDir = new UEVector(oNormal.x, oNormal.y, 0f);
                float m = wallDir.magnitude;
                if (m > 0f)
                {
                    wallDir /= m;
                }
                return adjust - wallDir * UEVector.Dot(adjust, wallDir);
            }
            UEVector wallDir2 = new UEVector(oNormal.x, oNormal.y, 0f).normalized;
            ZALMERA.Core.X87Ext oneWall = Dot87(wallDir2, adjust);
            return new UEVector(adjust.x - MulF87(wallDir2.x, oneWall), adjust.y - MulF87(wallDir2.y, oneWall), adjust.z - MulF87(wallDir2.z, oneWall));
        }

        /// <summary>
        /// Gives back the unused share of the substep: remaining + (1 - min(|dx, dy| / intended,
        /// 1)) * sub. Example: intended 10, moved 4, sub 0.05 add 0.6 * 0.05 = 0.03.
        /// </summary>
        internal static float WalkRemainingGiveBack(float intended, float dx, float dy, float sub, float remaining)
        {
            if (!float.IsFinite(intended) || !float.IsFinite(dx) || !float.IsFinite(dy) || !float.IsFinite(sub) || !float.IsFinite(remaining))
            {
                return remaining + (1f - Math.Min(new UEVector(dx, dy, 0f).magnitude / intended, 1f)) * sub;
            }
            ZALMERA.Core.X87Ext ratio = ZALMERA.Core.X87Ext.Div64(UEVector.Size64Ext(dx, dy, 0f), X87(intended));
            ZALMERA.Core.X87Ext clamped = X87(1f).CompareTo(ratio) > 0 ? ratio : X87(1f);
            return R64(R64(R64(X87(1f) - clamped) * X87(sub)) + X87(remaining)).ToFloat();
        }

        /// <summary>
        /// time * 20 must lie in [4.1, 4.6]; with the 20-unit downward trace, the floor is about
        /// 4.1 to 4.6 units below. Example: time 0.22 gives 4.4, which counts as settled.
        /// </summary>
        internal static bool WalkHoverSettled(float time)
        {
            if (!float.IsFinite(time))
            {
                return time * 20f >= 4.1f && time * 20f <= 4.6f;
            }
            ZALMERA.Core.X87Ext scaled = X87(time) * X87(20f);
            return scaled.CompareTo(X87(4.6f)) <= 0 && !(scaled.CompareTo(X87(4.1f)) < 0);
        }

        /// <summary>
        /// (maxStep + 2) * time. Example: maxStep 25 and time 0.1 give 2.7.
        /// </summary>
        internal static float WalkDropDist(float maxStep, float time) =>
            !float.IsFinite(maxStep) || !float.IsFinite(time)
                ? (maxStep + 2f) * time
                : R64(R64(X87(maxStep) + X87(2f)) * X87(time)).ToFloat();

        // `if (!(dropDist >= 1.9)) Velocity.Z = -dropDist` — the literal is a double, so the comparison is at double precision.
        internal static bool WalkHoverLift(float dropDist) => dropDist < 1.9;
    }
}
