/*
 * Moves actors each tick according to a numeric physics mode and raises the collision and rotation
 * events that go with those moves. PerformPhysics is the entry point: it brackets one step with
 * PerformPhysicsTap and a PhysicsTapEnd scope, routes the mode to a per-mode routine, then updates
 * rotation and advances the PendingTouch chain by one link. The projectile and flying routines
 * move through MoveActor with a MoveCheck whose Time, Normal and Actor describe the blocked move,
 * and pass hits to ProcessHitWall or straight to the HitWall event. Rotations are 16-bit angles
 * that the turning helpers mask into the range 0..65535.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        // -------------------------------------------------------- HitWall dispatch
        public void ProcessHitWall(UEInterpreter interp, UEObject actor, UEVector normal, UEObject? hitActor)
        {
            // Hits against any Pawn are dropped here, so neither a pawn nor a probing non-pawn
            // ever receives HitWall for them.
            if (hitActor != null && UEInterpreter.ClassIsA(hitActor.Class, "Pawn")) return;

            // Whether the actor's script currently listens for HitWall; a non-pawn only gets the
            // event when this is true.
            bool probing = UEInterpreter.IsProbing(actor, nameof(PK.HitWall));
            if (UEInterpreter.ClassIsA(actor.Class, "Pawn"))
            {
                // A pawn that is not trying to move cannot hit a wall.
                if (UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration)) == UEVector.zero) return;
                // The heading is taken from Location toward Destination, not from velocity, so the
                // test below measures how squarely the pawn was aiming into the surface.
                UEVector dest = UEInterpreter.AsVector3(actor.GetProp(PK.Destination));
                UEVector loc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
                UEVector dir = (dest - loc).normalized;
                int physics = UEInterpreter.ToInt(actor.GetProp(PK.Physics));
                // In mode 1, the mode PerformPhysics sends to PhysWalking, the vertical parts are
                // dropped so only horizontal heading counts; neither vector is renormalised, so
                // the dot product shrinks when either had a vertical part.
                if (physics == 1)
                {
                    normal = new UEVector(normal.x, normal.y, 0f);
                    dir = new UEVector(dir.x, dir.y, 0f);
                }
                // Dot product of heading and wall normal, in double. Heading (1,0,0) into normal
                // (-1,0,0) gives -1, which passes any MinHitWall of -1 or more; a grazing hit near
                // 0 returns early when MinHitWall is below 0.
                double angleCos = (double)dir.z * normal.z + (double)normal.x * dir.x + (double)dir.y * normal.y;
                if (UEInterpreter.AsFloat(actor.GetProp(PK.MinHitWall)) < angleCos) return;
                // A non-listening pawn outside mode 2 gets no event; MoveTimer is set to -1 and
                // bFromWall to true instead. Mode 2 pawns fall through to the event even when not
                // probing.
                if (!probing && physics != 2)
                {
                    actor.Props["MoveTimer"] = -1f;
                    actor.Props["bFromWall"] = true;
                    return;
                }
            }
            else if (!probing)
            {
                return;
            }

            UEVector eventNormal = normal;
            // The event call is wrapped in Guard, keyed by the event name.
            Guard!(() => UELifecycle.CallEvent(interp, actor, nameof(PK.HitWall), eventNormal, hitActor), nameof(PK.HitWall));
        }

        public void DispatchBump(UEInterpreter interp, UEObject actor, UEObject? blockActor)
        {
            // No Bump is sent when either side is null, when the blocker is the LevelInfo, or when
            // the actor is, or stands on, the blocker through its Base chain.
            if (actor == null || blockActor == null || ReferenceEquals(blockActor, interp.GetLevelInfo()) || IsBasedOn(actor, blockActor))
                return;
            // The blocker is notified first, then the moving actor, each receiving the other as
            // argument.
            Guard!(() => UELifecycle.CallEvent(interp, blockActor, nameof(PK.Bump), actor), nameof(PK.Bump));
            Guard!(() => UELifecycle.CallEvent(interp, actor, nameof(PK.Bump), blockActor), nameof(PK.Bump));
        }

        /// <summary>
        /// Walks Base links starting at actor itself, so actor == target returns true; stops with
        /// false at the first link that is not a UEObject.
        /// </summary>
        public static bool IsBasedOn(UEObject actor, UEObject target)
        {
            UEObject? walk = actor;
            while (walk != null) { if (ReferenceEquals(walk, target)) return true; walk = walk.GetProp(PK.Base) as UEObject; }
            return false;
        }

        /// <summary>
        /// Same walk as IsBasedOn but along Owner links, starting at self.
        /// </summary>
        public static bool IsInOwnerChain(UEObject self, UEObject candidate)
        {
            UEObject? walk = self;
            while (walk != null) { if (ReferenceEquals(walk, candidate)) return true; walk = walk.GetProp(PK.Owner) as UEObject; }
            return false;
        }

        /// <summary>
        /// Compares raw components without masking, so 65536 and 0 count as different.
        /// </summary>
        public static bool SameRotator(UERotator a, UERotator b) => a.Pitch == b.Pitch && a.Yaw == b.Yaw && a.Roll == b.Roll;

        public void FellOutOfWorld(UEInterpreter interp, UEObject actor, bool falling)
        {
            // Logging is limited to actors with authority role: a walking-mode exit always logs, a
            // falling one only for Inventory, Decoration or Pawn classes. The event below is
            // raised whether or not anything was logged.
            if (UEInterpreter.ToInt(actor.GetProp(PK.Role)) == UEInterpreter.ROLE_Authority
                && (!falling || UEInterpreter.ClassIsA(actor.Class, "Inventory") || UEInterpreter.ClassIsA(actor.Class, "Decoration") || UEInterpreter.ClassIsA(actor.Class, "Pawn")))
                Log($"fell_out_of_world actor={actor.GetProp(PK.Name)} mode={(falling ? "falling" : "walking")}");
            Guard!(() => UELifecycle.CallEvent(interp, actor, nameof(PK.FellOutOfWorld)), nameof(PK.FellOutOfWorld));
        }

        // -------------------------------------------------------- ticking physics
        public void PhysProjectile(UEInterpreter interp, UEObject actor, float dt, int iteration = 0)
        {
            UEObject? region = actor.GetProp(PK.Region) as UEObject;
            UEObject? zoneInfo = region?.GetProp(PK.Zone) as UEObject;
            // With no zone, or zone number 0, the actor is destroyed at once and no movement
            // happens.
            if (zoneInfo == null || UEInterpreter.ToInt(region!.GetProp(PK.ZoneNumber)) == 0) { DestroyActor(interp, actor); return; }
            UEVector loc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
            // The start location is kept both as OldLocation and in loc; loc is used after the
            // loop to derive velocity over the whole step.
            actor.Props["OldLocation"] = loc;
            actor.Props["bJustTeleported"] = false;
            float timeLeft = dt;
            int bounceCount = 0;
            var check = new MoveCheck();
            // At most 8 passes in total, counting the iteration passed in. timeLeft is set to 0 on
            // every pass, so only a bounce hands time back for another pass.
            while (timeLeft > 0f && iteration < 8)
            {
                iteration++;
                // The zone is reread each pass because a move can change Region; if the new region
                // has no zone the previous one is kept.
                zoneInfo = (actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject ?? zoneInfo;
                UEVector vel = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
                // Water damping: ZoneFluidFriction 4 with timeLeft 0.5 gives a factor of 1 -
                // 0.5*4*0.2 = 0.6.
                if (UEInterpreter.ToBool(zoneInfo.GetProp(PK.bWaterZone))) { float waterVelocity = 1f - timeLeft * UEInterpreter.AsFloat(zoneInfo.GetProp(PK.ZoneFluidFriction)) * 0.2f; vel *= waterVelocity; }
                vel += UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration)) * timeLeft;
                // Speed cap only for Projectile subclasses, compared on squares to avoid a square
                // root: MaxSpeed 1000 and velocity (0,0,2000) becomes (0,0,1000).
                if (UEInterpreter.ClassIsA(actor.Class, "Projectile"))
                {
                    float maxSpeed = UEInterpreter.AsFloat(actor.GetProp(PK.MaxSpeed));
                    if (vel.sqrMagnitude > maxSpeed * maxSpeed) { vel = vel.normalized * maxSpeed; }
                }
                actor.Props["Velocity"] = vel;
                float oldTimeLeft = timeLeft;
                timeLeft = 0f;
                // The move is scaled by the full dt, not by the remaining time.
                UEVector velDt = vel * dt;
                // Time is reset to 1 before the move; a value below 1 afterwards is treated as a
                // blocked move and gives the fraction used below.
                check.Time = 1f;
                MoveActor(interp, actor, velDt, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, check);
                float moveRemainingRatio = check.Time;
                // A hit is ignored once the actor was destroyed or teleported during the move.
                if (moveRemainingRatio < 1f && !actor.Destroyed && !UEInterpreter.ToBool(actor.GetProp(PK.bJustTeleported)))
                {
                    UEVector hitNormal = check.Normal;
                    // With no hit actor reported, the LevelInfo is passed as the hit actor.
                    UEObject hitActor = check.Actor ?? interp.GetLevelInfo();
                    // HitWall is called directly here, without ProcessHitWall's filters and
                    // without Guard.
                    UELifecycle.CallEvent(interp, actor, nameof(PK.HitWall), hitNormal, hitActor);
                    if (UEInterpreter.ToBool(actor.GetProp(PK.bBounce)))
                    {
                        // Only the first two bounces get time back: a hit at ratio 0.25 with 0.1 s
                        // left gives 0.075 s for another pass, while a third bounce leaves
                        // timeLeft at 0 and ends the loop.
                        if (bounceCount < 2) { timeLeft = (1f - moveRemainingRatio) * oldTimeLeft; }
                        bounceCount++;
                        // If the actor is now in mode 2, the remaining time continues in
                        // PhysFalling at the current iteration count; timeLeft is not cleared, so
                        // the loop may still run afterwards.
                        if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == 2) { PhysFalling(interp, actor, timeLeft, iteration); }
                    }
                }
            }
            // Non-bouncing, non-teleported actors get Velocity replaced by DisplacementVelocityX87
            // of the final location, the saved start loc and dt; skipped when dt is 0.
            if (!UEInterpreter.ToBool(actor.GetProp(PK.bBounce)) && !UEInterpreter.ToBool(actor.GetProp(PK.bJustTeleported)) && dt != 0f) actor.Props["Velocity"] = DisplacementVelocityX87(UEInterpreter.AsVector3(actor.GetProp(PK.Location)), loc, dt, 0);
        }

        public void PhysTrailer(UEInterpreter interp, UEObject actor)
        {
            UEObject? owner = actor.GetProp(PK.Owner) as UEObject;
            // A trailer whose owner is missing or destroyed stays where it is this tick.
            if (owner == null || owner.Destroyed)
                return;
            bool prePivot = UEInterpreter.ToBool(actor.GetProp(PK.bTrailerPrePivot));
            bool sameRotation = UEInterpreter.ToBool(actor.GetProp(PK.bTrailerSameRotation));
            int drawType = UEInterpreter.ToInt(actor.GetProp(PK.DrawType));
            UEVector ownerLocation = UEInterpreter.AsVector3(owner.GetProp(PK.Location));
            UEVector prePivotVector = UEInterpreter.AsVector3(actor.GetProp(PK.PrePivot));
            // For DrawType 1 only the location is set, through FarMove; rotation is left
            // untouched.
            if (drawType == 1)
            {
                UEVector brushLocation;
                // PrePivot wins over bTrailerSameRotation and is added to the owner location
                // unrotated.
                if (prePivot)
                    brushLocation = ownerLocation + prePivotVector;
                else if (sameRotation)
                {
                    // Places the trailer Mass units back along the X axis of the coords DivRotator
                    // builds from the owner rotation, so Mass acts here as a distance.
                    UERotator ownerRotation = UEInterpreter.AsRotator(owner.GetProp(PK.Rotation));
                    BrushCoords ownerCoords = BrushCoords.Identity;
                    ownerCoords.DivRotator(ownerRotation.Pitch, ownerRotation.Yaw, ownerRotation.Roll);
                    float mass = UEInterpreter.AsFloat(actor.GetProp(PK.Mass));
                    brushLocation = new UEVector(ownerLocation.x - ownerCoords.X.x * mass, ownerLocation.y - ownerCoords.X.y * mass, ownerLocation.z - ownerCoords.X.z * mass);
                }
                else
                    brushLocation = ownerLocation;
                FarMove(interp, actor, brushLocation, false, true);
                return;
            }
            // AnimBone is one-based: 0 means no bone, and bone n is looked up at index n-1.
            int boneIndex = UEInterpreter.ToInt(actor.GetProp(PK.AnimBone));
            if (boneIndex != 0 && owner.GetProp(PK.Mesh) != null)
            {
                // The bone origin gives the location and OrthoRotation of the bone the rotation;
                // FarMove sets the location and the zero-offset MoveActor applies the rotation.
                BoneWorld bone = BoneWorldOf(owner, boneIndex - 1);
                UERotator boneRotation = OrthoRotation(in bone);
                FarMove(interp, actor, bone.Origin, false, true);
                MoveActor(interp, actor, UEVector.zero, boneRotation, false, false, false, false, null);
                if (DetailedJournal)
                    Journal?.Invoke($"trailer_bone actor={actor.GetProp(PK.Name)} owner={owner.GetProp(PK.Name)} " +
                        $"bone={boneIndex - 1} location={actor.GetProp(PK.Location)} rotation={actor.GetProp(PK.Rotation)}");
                return;
            }
            UEVector boneOffset = ownerLocation;
            // Here the PrePivot is rotated by MulRotator coords of the owner rotation, unlike the
            // DivRotator coords in the DrawType 1 branch.
            if (prePivot || sameRotation)
            {
                UERotator ownerRotation = UEInterpreter.AsRotator(owner.GetProp(PK.Rotation));
                BrushCoords ownerCoords = BrushCoords.Identity;
                ownerCoords.MulRotator(ownerRotation.Pitch, ownerRotation.Yaw, ownerRotation.Roll);
                boneOffset += ownerCoords.TransformVector(prePivotVector);
            }
            UERotator trailerRotation;
            if (sameRotation)
                trailerRotation = UEInterpreter.AsRotator(owner.GetProp(PK.Rotation));
            else
            {
                UEVector velocity = UEInterpreter.AsVector3(owner.GetProp(PK.Velocity));
                // Faces opposite the owner's velocity; when every component is under 0.0001 there
                // is no direction to take, so the fixed rotator (16384,0,0) is used.
                trailerRotation = Math.Abs(velocity.x) < 0.0001f && Math.Abs(velocity.y) < 0.0001f && Math.Abs(velocity.z) < 0.0001f
                    ? new UERotator(16384, 0, 0)
                    : UEValue.RotatorFromVector(-velocity);
            }
            // Location is set first, then rotation through a zero-offset MoveActor.
            FarMove(interp, actor, boneOffset, false, true);
            MoveActor(interp, actor, UEVector.zero, trailerRotation, false, false, false, false, null);
            if (DetailedJournal)
                Journal?.Invoke($"trailer actor={actor.GetProp(PK.Name)} owner={owner.GetProp(PK.Name)} " +
                    $"location={actor.GetProp(PK.Location)} rotation={actor.GetProp(PK.Rotation)}");
        }

        public void PhysFlying(UEInterpreter interp, UEObject actor, float dt)
        {
            var physicsRegion = actor.GetProp(PK.Region) as UEObject;
            // A missing zone throws InvalidDataException, where PhysProjectile destroys the actor
            // instead.
            var zoneInfo = physicsRegion?.GetProp(PK.Zone) as UEObject ?? throw new InvalidDataException($"physFlying missing zone actor={actor.GetProp(PK.Name)}");
            // With world collision on and zone number 0, non-player actors are logged and
            // destroyed, players are left in place; either way nothing moves this tick.
            if (UEInterpreter.ToBool(actor.GetProp(PK.bCollideWorld)) && UEInterpreter.ToInt(physicsRegion!.GetProp(PK.ZoneNumber)) == 0) { if (!UEInterpreter.ToBool(actor.GetProp(PK.bIsPlayer))) { Log($"flew_out_of_world actor={actor.GetProp(PK.Name)}"); DestroyActor(interp, actor); } return; }
            UEVector acceleration = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
            UEVector zoneFlow = UEInterpreter.AsVector3(zoneInfo.GetProp(PK.ZoneVelocity));
            // Only the direction of Acceleration reaches CalcVelocity; its magnitude is dropped
            // and zero acceleration passes the zero vector. Velocity is read back after that call.
            UEVector accelDirection = acceleration.sqrMagnitude > 0f ? acceleration.normalized : UEVector.zero;
            UEPawnMovement.CalcVelocity(actor, accelDirection, dt, UEInterpreter.AsFloat(actor.GetProp(PK.AirSpeed)), UEInterpreter.AsFloat(zoneInfo.GetProp(PK.ZoneFluidFriction)), true, false, false);
            UEVector start = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
            actor.Props["OldLocation"] = start;
            actor.Props["bJustTeleported"] = false;
            // Zone flow is added always for PlayerPawns and for others only when its speed exceeds
            // 300, compared as a square against 90000.
            UEVector flowVelocity = UEInterpreter.ClassIsA(actor.Class, "PlayerPawn") || zoneFlow.sqrMagnitude > 300f * 300f ? zoneFlow : UEVector.zero;
            UEVector velocity = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
            UEVector offset = (velocity + flowVelocity) * dt;
            var check = new MoveCheck();
            // One MoveCheck is reused for all three moves, so its Time, Normal and Actor always
            // describe the most recent move.
            MoveActor(interp, actor, offset, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, check);
            float hitFraction = check.Time;
            if (hitFraction < 1f)
            {
                UEVector hitNormal = check.Normal;
                UEObject hitActor = check.Actor!;
                UEVector gravity = UEInterpreter.AsVector3(zoneInfo.GetProp(PK.ZoneGravity));
                // Only the sign of gravity z is used: positive gives (0,0,1), zero or negative
                // gives (0,0,-1).
                UEVector zoneGravityNormal = new UEVector(0f, 0f, gravity.z > 0f ? 1f : -1f);
                UEVector direction = offset.sqrMagnitude > 0f ? offset.normalized : UEVector.zero;
                float motionVertical = UEVector.Dot(velocity.sqrMagnitude > 0f ? velocity.normalized : UEVector.zero, zoneGravityNormal);
                // Sloped or ceiling-like normals (|z| at least 0.2) or clearly vertical motion
                // (dot with the gravity normal at least 0.5 or at most -0.2) slide along the
                // surface; anything else, such as a vertical wall hit while moving level, goes to
                // StepUp.
                if (Math.Abs(hitNormal.z) >= 0.2f || motionVertical >= 0.5f || motionVertical <= -0.2f)
                {
                    ProcessHitWall(interp, actor, hitNormal, hitActor);
                    float into = UEVector.Dot(offset, hitNormal);
                    // Slide removes the into-wall part and keeps the unused fraction: offset
                    // (10,10,0), normal (-1,0,0), fraction 0.4 gives into = -10, then (0,10,0) *
                    // 0.6 = (0,6,0).
                    UEVector slide = (offset - hitNormal * into) * (1f - hitFraction);
                    // A slide that points back against the original offset is not taken.
                    if (UEVector.Dot(slide, offset) >= 0f)
                    {
                        MoveActor(interp, actor, slide, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, check);
                        float slideHitFraction = check.Time;
                        if (slideHitFraction < 1f)
                        {
                            UEVector secondHitNormal = check.Normal;
                            ProcessHitWall(interp, actor, secondHitNormal, check.Actor);
                            // TwoWallAdjust reshapes slide from both normals and the second
                            // fraction before one last move, whose result is not checked.
                            TwoWallAdjust(direction, ref slide, secondHitNormal, hitNormal, slideHitFraction);
                            MoveActor(interp, actor, slide, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, check);
                        }
                    }
                }
                else
                {
                    // StepUp can raise the actor; shifting OldLocation z by the height gained
                    // removes the climb from the displacement used below. Start z 100, end z 118,
                    // old z 95 becomes 113.
                    float startHeight = UEInterpreter.AsVector3(actor.GetProp(PK.Location)).z;
                    StepUp(interp, actor, zoneGravityNormal, direction, offset * (1f - hitFraction), check);
                    UEVector stepOldLocation = UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation));
                    stepOldLocation.z = stepOldLocation.z - startHeight + UEInterpreter.AsVector3(actor.GetProp(PK.Location)).z;
                    actor.Props["OldLocation"] = stepOldLocation;
                }
            }
            // Velocity is rebuilt from OldLocation rather than start, so the step-up correction
            // above takes effect.
            if (!UEInterpreter.ToBool(actor.GetProp(PK.bJustTeleported))) actor.Props["Velocity"] = DisplacementVelocityX87(UEInterpreter.AsVector3(actor.GetProp(PK.Location)), UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation)), dt, 0);
            // The local player's moves are always journaled; other actors only when
            // DetailedJournal is set.
            if (DetailedJournal || ReferenceEquals(actor, LocalPlayer)) { Journal?.Invoke($"flying_move actor={actor.GetProp(PK.Name)} from={start} to={actor.GetProp(PK.Location)} velocity={actor.GetProp(PK.Velocity)} acceleration={actor.GetProp(PK.Acceleration)} flow={flowVelocity} blocked={(hitFraction < 1f).ToString().ToLowerInvariant()} fraction={hitFraction:R}"); }
        }

        public void PerformPhysics(UEInterpreter interp, UEObject actor, int physics, float dt, UEVector preStepVelocity)
        {
            // The start tap fires with true; the using declaration disposes PhysicsTapEnd on every
            // exit, including early returns and exceptions.
            PerformPhysicsTap?.Invoke(this, actor, physics, dt, true);
            using var tap = new PhysicsTapEnd(this, actor, physics, dt);
            // Some mode and class pairs do nothing (4 or 5 on non-pawns, 9 on pawns, 8 off
            // InterpolationManager, 3 or 10 on non-pawns); 9 on other actors records OldLocation
            // and zeroes Velocity; any unlisted mode, 0 included, throws.
            if (physics == 1)      PhysWalking(interp, actor, dt, 0);
            else if (physics == 2) PhysFalling(interp, actor, dt, 0);
            else if (physics == 4 && UEInterpreter.ClassIsA(actor.Class, "Pawn")) PhysFlying(interp, actor, dt);
            else if (physics == 4 || physics == 5) { }
            else if (physics == 6) PhysProjectile(interp, actor, dt, 0);
            else if (physics == 9 && UEInterpreter.ClassIsA(actor.Class, "Mover")) PhysMovingBrush(interp, actor, dt);
            else if (physics == 9 && UEInterpreter.ClassIsA(actor.Class, "Pawn")) { }
            else if (physics == 9) { actor.Props["OldLocation"] = UEInterpreter.AsVector3(actor.GetProp(PK.Location)); actor.Props["Velocity"] = UEVector.zero; }
            else if (physics == 8 && UEInterpreter.ClassIsA(actor.Class, "InterpolationManager")) PhysInterpolating(interp, actor, dt);
            else if (physics == 8) { }
            else if (physics == 11) PhysTrailer(interp, actor);
            else if (physics == 3 && UEInterpreter.ClassIsA(actor.Class, "Pawn")) PhysSwimming(interp, actor, dt, 0);
            else if (physics == 7) PhysRolling(interp, actor, dt, 0);
            else if (physics == 10 && UEInterpreter.ClassIsA(actor.Class, "Pawn")) PhysSpider(interp, actor, dt, 0);
            else if (physics == 3 || physics == 10) { }
            else throw new NotSupportedException($"TickPhysics mode={physics} actor={actor.GetProp(PK.Name)} class={actor.Class?.Name}");

            // Rotation and touch handling are skipped once the move destroyed the actor.
            if (actor.Destroyed) return;
            if (UEInterpreter.ClassIsA(actor.Class, "Pawn"))
            {
                UERotator rotation = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
                UERotator desiredRotation = UEInterpreter.AsRotator(actor.GetProp(PK.DesiredRotation));
                // Pawns outside mode 10 run PhysicsRotation: PlayerPawns every tick, others when
                // Rotation differs from DesiredRotation or RotationRate.Roll is positive, so roll
                // can keep being computed.
                if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) != 10 && (UEInterpreter.ClassIsA(actor.Class, "PlayerPawn")
                    || rotation.Pitch != desiredRotation.Pitch || rotation.Yaw != desiredRotation.Yaw || rotation.Roll != desiredRotation.Roll
                    || UEInterpreter.AsRotator(actor.GetProp(PK.RotationRate)).Roll > 0))
                    PhysicsRotation(actor, dt, preStepVelocity);
                // The move timer is decremented on every pawn tick, whatever the mode.
                UEPawnMovement.DecrementMoveTimer(actor, dt);
            }
            else
            {
                UERotator rotationRate = UEInterpreter.AsRotator(actor.GetProp(PK.RotationRate));
                // Non-pawns turn only when some RotationRate component is nonzero in its low 16
                // bits; a rate of 65536 masks to 0 and counts as no rotation.
                if ((rotationRate.Pitch & 0xFFFF) != 0 || (rotationRate.Yaw & 0xFFFF) != 0 || (rotationRate.Roll & 0xFFFF) != 0) ActorPhysicsRotation(interp, actor, dt);
            }
            if (actor.GetProp(PK.PendingTouch) is UEObject firstPendingTouch)
            {
                // The head of the PendingTouch chain gets PostTouch with this actor; the field is
                // read again afterwards because the handler can change it.
                UELifecycle.CallEvent(interp, firstPendingTouch, nameof(PK.PostTouch), actor);
                if (actor.GetProp(PK.PendingTouch) is UEObject secondPendingTouch)
                {
                    // One link per tick: the current head is unlinked and its own PendingTouch
                    // becomes the new head.
                    actor.Props["PendingTouch"] = secondPendingTouch.GetProp(PK.PendingTouch);
                    secondPendingTouch.Props["PendingTouch"] = null;
                }
            }
        }

        private void ActorPhysicsRotation(UEInterpreter interp, UEObject actor, float dt)
        {
            bool rotateToDesired = UEInterpreter.ToBool(actor.GetProp(PK.bRotateToDesired));
            bool fixedDirection = UEInterpreter.ToBool(actor.GetProp(PK.bFixedRotationDir));
            // Nothing to do unless the actor turns toward DesiredRotation or spins in a fixed
            // direction.
            if (!rotateToDesired && !fixedDirection) return;
            UERotator rotation = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
            UERotator desired = UEInterpreter.AsRotator(actor.GetProp(PK.DesiredRotation));
            // Already at the desired rotation: returns without EndedRotation, so that event fires
            // only on the tick that arrives.
            if (rotateToDesired && rotation.Pitch == desired.Pitch && rotation.Yaw == desired.Yaw && rotation.Roll == desired.Roll) return;
            UERotator rates = UEInterpreter.AsRotator(actor.GetProp(PK.RotationRate));
            // Per-axis step is rate times dt, rounded half to even: yaw rate 5 at dt 0.5 gives
            // 2.5, which rounds to 2.
            int rollDelta = (int)Math.Round(rates.Roll * dt, MidpointRounding.ToEven), yawDelta = (int)Math.Round(rates.Yaw * dt, MidpointRounding.ToEven), pitchDelta = (int)Math.Round(rates.Pitch * dt, MidpointRounding.ToEven);
            int newPitch = rotation.Pitch, newYaw = rotation.Yaw, newRoll = rotation.Roll;
            // Axes with a zero step, or already matching when turning to desired, keep their
            // unmasked current value.
            if (yawDelta != 0 && (!rotateToDesired || desired.Yaw != newYaw)) newYaw = ActorFixedTurn(fixedDirection, rotateToDesired, newYaw, desired.Yaw, yawDelta);
            if (pitchDelta != 0 && (!rotateToDesired || desired.Pitch != newPitch)) newPitch = ActorFixedTurn(fixedDirection, rotateToDesired, newPitch, desired.Pitch, pitchDelta);
            if (rollDelta != 0 && (!rotateToDesired || desired.Roll != newRoll)) newRoll = ActorFixedTurn(fixedDirection, rotateToDesired, newRoll, desired.Roll, rollDelta);
            if (newPitch != rotation.Pitch || newYaw != rotation.Yaw || newRoll != rotation.Roll) MoveActor(interp, actor, UEVector.zero, new UERotator(newPitch, newYaw, newRoll), false, false, false, false, null);
            // Reread after the move so EndedRotation tests the rotation actually stored.
            rotation = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
            if (rotateToDesired && rotation.Pitch == desired.Pitch && rotation.Yaw == desired.Yaw && rotation.Roll == desired.Roll) UELifecycle.CallEvent(interp, actor, nameof(PK.EndedRotation));
        }

        private static int ActorFixedTurn(bool fixedDir, bool rotateToDesired, int cur, int desired, int step)
        {
            // A zero step returns the current angle masked to 0..65535.
            if (step == 0) return cur & 0xFFFF;
            int current = cur & 0xFFFF, target = desired & 0xFFFF;
            if (fixedDir)
            {
                // Free spin advances by step and wraps: 65000 + 1000 gives 464.
                if (!rotateToDesired) return current + step & 0xFFFF;
                // A negative step moves backward and stops at target: current 100, target 65000,
                // step -500 gives movement -636, so -500 is used and the result wraps to 65136.
                if (step < 1)
                {
                    int sourceSpan = current < target ? current + 0x10000 : current;
                    int movement = target - sourceSpan;
                    return current + (movement > step ? movement : step) & 0xFFFF;
                }
                // A positive step measures the forward distance with wrap: current 65000, target
                // 500 gives 1036, so a step of 1000 is taken and wraps to 464.
                int resolvedStep = (target < current ? target + 0x10000 : target) - current;
                return current + (step > resolvedStep ? resolvedStep : step) & 0xFFFF;
            }
            // Without fixed direction the shortest way is used when turning to desired; otherwise
            // the angle stays.
            return rotateToDesired ? FixedTurn(cur, desired, step) : current;
        }

        private static int FixedTurn(int cur, int desired, int maxDelta)
        {
            // Turns toward desired the shorter way by at most |maxDelta|, ignoring its sign. cur
            // 100, desired 65000: the gap 64900 is not under 0x8000, so it turns back by min(500,
            // 636) and wraps to 65136. A gap of exactly 32768 always turns through the wrap point.
            cur &= 0xFFFF; desired &= 0xFFFF;
            if (maxDelta == 0) return cur;
            int step = Math.Abs(maxDelta);
            return desired < cur
                ? (cur - desired > 0x7FFF ? cur + Math.Min(step, desired - cur + 0x10000) : cur - Math.Min(step, cur - desired)) & 0xFFFF
                : (desired - cur < 0x8000 ? cur + Math.Min(step, desired - cur) : cur - Math.Min(step, cur - desired + 0x10000)) & 0xFFFF;
        }

        /// <summary>PhysicsRotation: a roll aligned with the current motion.</summary>
        public void PhysicsRotation(UEObject pawn, float dt, UEVector oldVelocity)
        {
            UERotator rates = UEInterpreter.AsRotator(pawn.GetProp(PK.RotationRate));
            UERotator desired = UEInterpreter.AsRotator(pawn.GetProp(PK.DesiredRotation));
            UERotator rotation = UEInterpreter.AsRotator(pawn.GetProp(PK.Rotation));
            // These flags are overwritten on every call: turning toward desired is switched on and
            // fixed-direction spin off.
            pawn.Props["bFixedRotationDir"] = false;
            pawn.Props["bRotateToDesired"] = true;

            int newYaw = rotation.Yaw, newPitch = rotation.Pitch;
            double deltaYaw = dt * rates.Yaw;
            int yawDelta = (int)Math.Round(deltaYaw, MidpointRounding.ToEven);
            // Yaw and pitch use FixedTurn, so the sign of the rate is ignored.
            if (desired.Yaw != rotation.Yaw) newYaw = FixedTurn(rotation.Yaw, desired.Yaw, yawDelta);
            double deltaPitch = dt * rates.Pitch;
            int pitchDelta = (int)Math.Round(deltaPitch, MidpointRounding.ToEven);
            if (desired.Pitch != rotation.Pitch) newPitch = FixedTurn(rotation.Pitch, desired.Pitch, pitchDelta);

            int newRoll;
            // A roll rate below 1 disables rolling and snaps roll to 0 at once.
            if (rates.Roll < 1) newRoll = 0;
            else
            {
                UEVector velocity = UEInterpreter.AsVector3(pawn.GetProp(PK.Velocity));
                bool walking = UEInterpreter.ToInt(pawn.GetProp(PK.Physics)) == 1;
                double squaredVelocity = (double)velocity.x * velocity.x + (double)velocity.y * velocity.y + (double)velocity.z * velocity.z;
                // In mode 1 below speed 200, compared as a square against 40000, acceleration is
                // not estimated and the level-out path is taken.
                bool depenetrating = walking && !(squaredVelocity >= 200f * 200f);
                float acceleratedX = 0f, acceleratedY = 0f, acceleratedZ = 0f;
                if (!depenetrating)
                {
                    // Acceleration is (velocity - oldVelocity) / dt, with oldVelocity the value
                    // PerformPhysics received. Z uses the double reciprocal and X, Y its float
                    // rounding; unifying them changes results in the low bits. A magnitude of 100
                    // or less also levels out.
                    double inverseDelta = 1d / dt;
                    float inverseDeltaFloat = (float)inverseDelta;
                    double accelZ = ((double)velocity.z - oldVelocity.z) * inverseDelta;
                    double accelY = (double)inverseDeltaFloat * (velocity.y - oldVelocity.y);
                    double accelX = (double)inverseDeltaFloat * (velocity.x - oldVelocity.x);
                    acceleratedX = (float)accelX;
                    acceleratedY = (float)accelY;
                    acceleratedZ = (float)accelZ;
                    depenetrating = !(accelX * accelX + accelY * accelY + accelZ * accelZ > 100f * 100f);
                }
                if (depenetrating)
                {
                    // Level-out: roll moves toward 0 by min(8·dt, 1) per tick from whichever side
                    // is nearer. At dt 0.05 (0.4) roll 1000 becomes 600 and roll 64536 becomes
                    // 64936.
                    double rollTarget = dt * 8d;
                    if (1d <= rollTarget) rollTarget = 1d;
                    newRoll = rotation.Roll < 32768 ? (int)Math.Round((float)((1d - rollTarget) * rotation.Roll), MidpointRounding.ToEven)
                        : (int)Math.Round((float)((65536 - rotation.Roll) * rollTarget + rotation.Roll), MidpointRounding.ToEven);
                }
                else
                {
                    // The target roll is the acceleration projected on coords.Y from
                    // DivRotator(newPitch, newYaw, 0), scaled so a projection equal to AccelRate
                    // gives maximumRoll: 4096 in mode 1, 28000 otherwise.
                    float maximumRoll = walking ? 4096f : 28000f;
                    BrushCoords coords = BrushCoords.Identity;
                    coords.DivRotator(newPitch, newYaw, 0);
                    float rollAcceleration = (float)((double)acceleratedX * coords.Y.x + (double)acceleratedY * coords.Y.y + (double)acceleratedZ * coords.Y.z);
                    float accelRate = UEInterpreter.AsFloat(pawn.GetProp(PK.AccelRate));
                    double unclampedRoll = (double)rollAcceleration * maximumRoll / accelRate;
                    int desiredRoll;
                    // Zero or negative projections give a target near 65536, held at no less than
                    // 65536 minus the roll rate; zero itself yields 65536.
                    if (rollAcceleration <= 0f)
                    {
                        int negativeRollDesire = (int)Math.Round((float)(unclampedRoll + 65536d), MidpointRounding.ToEven);
                        int complementOfMaximumRoll = 65536 - rates.Roll;
                        desiredRoll = complementOfMaximumRoll < negativeRollDesire ? negativeRollDesire : complementOfMaximumRoll;
                    }
                    else
                    {
                        // Positive targets are capped at the roll rate: projection 500, AccelRate
                        // 1000, not walking gives 14000, capped by rate 3000 to 3000.
                        int positiveRollDesire = (int)Math.Round((float)unclampedRoll, MidpointRounding.ToEven);
                        desiredRoll = positiveRollDesire < rates.Roll ? positiveRollDesire : rates.Roll;
                    }
                    // The current roll is moved by a full turn onto the same side as the target so
                    // the blend goes the short way: target 65000 with current 200 uses 65736.
                    int sourceRoll = rotation.Roll & 0xFFFF;
                    if (desiredRoll <= 32768)
                    {
                        if (sourceRoll > 32768) sourceRoll -= 65536;
                    }
                    else if (sourceRoll < 32768) sourceRoll += 65536;
                    rotation = new UERotator(rotation.Pitch, rotation.Yaw, sourceRoll);
                    // The shifted roll is stored at once, so the change test below compares
                    // against it.
                    pawn.Props["Rotation"] = rotation;
                    // Blend toward the target by min(5·dt, 1): at dt 0.1, 0.5·65736 + 0.5·65000 =
                    // 65368.
                    double filterAlpha = dt * 5d;
                    if (1d <= filterAlpha) filterAlpha = 1d;
                    newRoll = (int)Math.Round((float)((1d - filterAlpha) * sourceRoll + desiredRoll * filterAlpha), MidpointRounding.ToEven);
                }
            }

            UERotator newRotation = new UERotator(newPitch, newYaw, newRoll);
            // Rotation is applied through MoveActor only when some component changed, using the
            // pawn's own Interp.
            if (newRotation.Pitch != rotation.Pitch || newRotation.Yaw != rotation.Yaw || newRotation.Roll != rotation.Roll) MoveActor(pawn.Interp, pawn, UEVector.zero, newRotation, false, false, false, false, null);
        }

        private static UEVector KeyVector(UEObject mover, string prop, int idx)
        {
            // A missing or non-list key property throws; an index outside the list returns the
            // zero vector instead.
            IList keys = mover.GetProp(prop) as IList ?? throw new NotSupportedException($"mover key property {prop} missing on {mover.GetProp(PK.Name)}");
            if (idx < 0 || idx >= keys.Count) return UEVector.zero;
            return UEInterpreter.AsVector3(keys[idx]);
        }

        private static UERotator KeyRotator(UEObject mover, string prop, int idx)
        {
            // Same rules as KeyVector, returning a zero rotator for an index outside the list.
            IList keys = mover.GetProp(prop) as IList ?? throw new NotSupportedException($"mover key property {prop} missing on {mover.GetProp(PK.Name)}");
            if (idx < 0 || idx >= keys.Count) return new UERotator(0, 0, 0);
            return UEInterpreter.AsRotator(keys[idx]);
        }
    }
}
