/*
 * Drives pawn movement for a script interpreter by reading and writing the pawn's properties. The
 * Enter methods set DesiredSpeed, MoveTimer, Destination, Focus, MoveTarget or FaceTarget and put
 * a latent state on the pawn's StateFrame, then take a first RotateToward and MoveToward step. The
 * matching Poll methods run once per tick and return true when the latent action has finished, so
 * an Enter call must come before its Poll. MoveToward writes Acceleration and may lower
 * DesiredSpeed; CalcVelocity turns Acceleration into Velocity; DecrementMoveTimer counts MoveTimer
 * down and keeps AvgPhysicsTime, which MoveTowardSlowdown reads. Most numeric helpers compute in
 * X87Ext and round intermediates through Round64, and switch to plain float or double arithmetic
 * when any input is not finite.
 */
using System;
using System.Numerics;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

public static class UEPawnMovement {
    /// X axis of the rotation matrix: the direction a pawn faces for a rotator.
    public static UEVector GMathForward(UERotator rot) {
        // Rotates identity coordinates by the rotator's pitch, yaw and roll. SetTurnAcceleration
        // and MoveToward scale the rotated X axis by AccelRate, for swimmers and flyers with
        // bCanStrafe false.
        var cds = BrushCoords.Identity;
        cds.DivRotator(rot.Pitch, rot.Yaw, rot.Roll);
        return cds.X;
    }

    /// <summary>
    /// Writes to self's StateFrame, not to the frame argument. A null self or a missing StateFrame
    /// throws. Properties that the Enter methods wrote before this call stay written.
    /// </summary>
    private static void InstallLatent(UEObject self, UEFrame frame, LatentRunState latent) {
        if (self?.StateFrame is not { } sf)
            throw new NotSupportedException($"latent {latent} on {self?.GetProp(PK.Name)} (destroyed={self?.Destroyed}) " +
                "without a state frame — shipped writes this->StateFrame unconditionally (85958) and DestroyActor (252940) keeps the frame; a frontend that nulls it on teardown breaks the shared lifecycle model");
        sf.LatentState = latent;
    }

    /// Speed capped at MaxDesiredSpeed; zero and negatives give +0.0, NaN passes through.
    public static float ClampDesiredSpeed(float speed, float maxDesired) {
        // The smaller of the two wins; for example, speed 1.5 with max 1 gives 1. If speed is NaN
        // the comparison is false, so maxDesired is used.
        var desired = maxDesired > speed ? speed : maxDesired;
        // Negative values and -0.0 fail `0 < desired`, so they become +0; for example, -0.2 gives
        // 0. A NaN from maxDesired is returned as is.
        return 0 < desired || float.IsNaN(desired) ? desired : 0f;
    }

    /// Distance between two points in x87 register arithmetic; `roundDiffs` takes the differences in float.
    public static float RegisterSqrtDist(float ax, float bx, float ay, float by, float az, float bz, bool roundDiffs) {
        // With roundDiffs the difference is taken in float and then widened; without it both
        // values are widened, subtracted and rounded. EnterMoveToward passes true; EnterMoveTo and
        // the strafe setup pass false.
        X87Ext D(float a,float b)=>roundDiffs?X87Ext.From(a-b):X87Ext.Round64(X87Ext.From(a)-X87Ext.From(b));
        X87Ext R(X87Ext v)=>X87Ext.Round64(v);
        // Any infinite or NaN coordinate skips the X87Ext path and uses a plain double distance.
        if(!float.IsFinite(ax)||!float.IsFinite(bx)||!float.IsFinite(ay)||!float.IsFinite(by)||!float.IsFinite(az)||!float.IsFinite(bz)){double dx=(double)ax-bx,dy=(double)ay-by,dz=(double)az-bz;return (float)Math.Sqrt(dz*dz+dy*dy+dx*dx);}
        var dx2=D(ax,bx);var dy2=D(ay,by);var dz2=D(az,bz);
        // Each square and each partial sum is rounded, adding z, then y, then x. Because of that
        // rounding, changing the order can change the last bit of the result.
        var sum=R(R(R(dz2*dz2)+R(dy2*dy2))+R(dx2*dx2));
        // The sum is widened again from its double value before Sqrt64 and the final narrowing to
        // float.
        return X87Ext.Sqrt64(X87Ext.From(sum.ToDouble())).ToFloat();
    }

    // ---- the move bodies ----

    /// MoveTimer from the distance and the speed selected by the physics mode.
    public static void SetMoveTimer(UEObject pawn, float dist) {
        // Walking, falling and spider pawns use GroundSpeed, flyers AirSpeed and swimmers
        // WaterSpeed; every other physics mode uses a fixed 200.
        var phys = (EPhysics)UEInterpreter.ToInt(pawn.GetProp(PK.Physics));
        float speed = phys switch { EPhysics.PHYS_Walking or EPhysics.PHYS_Falling or EPhysics.PHYS_Spider => UEInterpreter.AsFloat(pawn.GetProp(PK.GroundSpeed)),
            EPhysics.PHYS_Flying => UEInterpreter.AsFloat(pawn.GetProp(PK.AirSpeed)),
            EPhysics.PHYS_Swimming => UEInterpreter.AsFloat(pawn.GetProp(PK.WaterSpeed)),
            _ => 200f };
        pawn.Props["MoveTimer"] = MoveTimerValue(dist, speed, UEInterpreter.AsFloat(pawn.GetProp(PK.DesiredSpeed)));
    }

    public static float MoveTimerValue(float dist, float speed, float desired) {
        double bsp = (double)speed * desired;
        // Computes 1.3 * dist / (speed * desired) + 1 seconds; for example, dist 520, speed 400,
        // desired 1 gives 676/400 + 1 = 2.69. A zero or NaN product gives 0.5 instead of dividing.
        return bsp != 0 && !double.IsNaN(bsp) ? X87Ext.Round64(X87Ext.Div64(X87Ext.Round64(X87Ext.From(dist) * X87Ext.From(1.3f)), X87Ext.Round64(X87Ext.From(speed) * X87Ext.From(desired))) + X87Ext.From(1f)).ToFloat() : 0.5f;
    }

    /// <summary>
    /// Aims a flyer at 0.7 of the target's collision height above the target's z; for example, h 39
    /// and z 100 give 127.3.
    /// </summary>
    public static float PollFlyZ(float h, float z) =>
        X87Ext.Round64(X87Ext.From(h) * X87Ext.From(0.7f) + X87Ext.From(z)).ToFloat();

    /// <summary>
    /// Moves z against the floor normal's z by the target's radius. PollMoveToward applies the same
    /// offset to x and y in float.
    /// </summary>
    public static float PollSpiderZ(float z, float r, float fz) =>
        X87Ext.Round64(X87Ext.From(z) - X87Ext.From(r) * X87Ext.From(fz)).ToFloat();

    /// Sets DesiredRotation toward `focus` (no pitch for a walker unless chasing a Pawn); true once
    /// the yaw is within 100 units of it.
    public static bool RotateToward(UEObject pawn, UEVector focus) {
        // Spider pawns count as already facing the point, and DesiredRotation is left untouched
        // for them.
        var phys = (EPhysics)UEInterpreter.ToInt(pawn.GetProp(PK.Physics));
        if (phys == EPhysics.PHYS_Spider)
            return true;
        var loc = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
        var wanted = UEValue.RotatorFromVector(focus - loc);
        bool chasingPawn = pawn.GetProp(PK.MoveTarget) is UEObject target && UEInterpreter.ClassIsA(target.Class, "Pawn");
        // Walkers keep level pitch unless MoveTarget is a Pawn; every other mode takes the full
        // pitch toward the point. Roll is always 0.
        int pitch = phys == EPhysics.PHYS_Walking && !chasingPawn ? 0 : wanted.Pitch;
        pawn.Props["DesiredRotation"] = new UERotator(pitch, wanted.Yaw & 65535, 0);
        int yaw = UEInterpreter.AsRotator(pawn.GetProp(PK.Rotation)).Yaw & 65535;
        // Both yaws are masked to 0..65535, so a gap across the wrap shows up as a delta near
        // 65536. For example, wanted 10 and current 65500 give delta 65490, which is above 65435,
        // so the pawn is facing.
        int delta = Math.Abs((wanted.Yaw & 65535) - yaw);
        return delta < 100 || delta > 65435;
    }

    // ----- FarMoveToward -----

    /// Per-tick MoveToward: retargets Destination/Focus at the MoveTarget's live position, then steps.
    public static bool PollMoveToward(UEInterpreter interp, UEObject actor) {
        // With no MoveTarget, for example after it was cleared, the latent move ends at once.
        if (!(actor.GetDeclared("Pawn", "MoveTarget") is UEObject target))
            return true;
        var dest = UEInterpreter.AsVector3(target.GetProp(PK.Location));
        var physics = (EPhysics)UEInterpreter.ToInt(actor.GetProp(PK.Physics));
        bool isPawn = UEInterpreter.ClassIsA(target.Class, "Pawn");
        // A flyer chasing a Pawn aims above the target's base; a spider aims off the target along
        // its own floor normal by the target's CollisionRadius.
        if (physics == EPhysics.PHYS_Flying && isPawn)
            dest.z = PollFlyZ(UEInterpreter.AsFloat(target.GetProp(PK.CollisionHeight)), dest.z);
        else if (physics == EPhysics.PHYS_Spider) {
            float r = UEInterpreter.AsFloat(target.GetProp(PK.CollisionRadius));
            var normal = UEInterpreter.AsVector3(actor.GetProp(PK.Floor));
            dest = new UEVector(dest.x - r * normal.x, dest.y - r * normal.y, PollSpiderZ(dest.z, r, normal.z));
        }
        actor.Props["Destination"] = dest;
        actor.Props["Focus"] = dest;
        RotateToward(actor, dest);
        // Saved here because MoveToward may halve DesiredSpeed or cap it at 200/speed. For Pawn
        // targets it is restored below, so that reduction does not build up over ticks.
        var desired = actor.GetProp(PK.DesiredSpeed);
        bool alter = UEInterpreter.ToBool(actor.GetProp(PK.bAdvancedTactics)) && physics == EPhysics.PHYS_Walking;
        // The AlterDestination event may rewrite Destination, so MoveToward reads Destination back
        // from the properties instead of using dest.
        if (alter)
            UELifecycle.CallEvent(interp, actor, "AlterDestination");
        bool result = MoveToward(actor, UEInterpreter.AsVector3(actor.GetProp(PK.Destination)), interp);
        // After an AlterDestination step, Destination goes back to the target's plain location,
        // without the fly or spider offset.
        if (alter) {
            dest = UEInterpreter.AsVector3(target.GetProp(PK.Location));
            actor.Props["Destination"] = dest;
        }
        if (isPawn) {
            actor.Props["DesiredSpeed"] = desired;
            var zone = (target.GetDeclared("Actor", "Region") as UEObject)?.GetProp(PK.Zone) as UEObject;
            // A target in a water zone that this pawn cannot swim into sets MoveTimer negative, so
            // the next MoveToward returns true once it passes the arrival check.
            if (!UEInterpreter.ToBool(actor.GetProp(PK.bCanSwim)) && UEInterpreter.ToBool(zone?.GetProp(PK.bWaterZone)))
                actor.Props["MoveTimer"] = -1f;
        }
        return result;
    }

    /// PollTurnTo — turn accel + RotateToward.
    public static bool PollTurnTo(UEObject actor) {
        // Acceleration is set before turning, so a swimmer or flyer that cannot strafe keeps
        // moving along its current facing while it turns.
        SetTurnAcceleration(actor);
        return RotateToward(actor, UEInterpreter.AsVector3(actor.GetProp(PK.Focus)));
    }

    /// PollTurnToward — FaceTarget gate + live Location → Focus.
    public static bool PollTurnToward(UEObject actor) {
        // A missing FaceTarget ends the turn. Otherwise Focus follows the target's live location
        // on each tick.
        if (!(actor.GetProp(PK.FaceTarget) is UEObject target))
            return true;
        SetTurnAcceleration(actor);
        var live = UEInterpreter.AsVector3(target.GetProp(PK.Location));
        actor.Props["Focus"] = live;
        return RotateToward(actor, live);
    }

    /// Acceleration = accelRate * GMath.Forward(rot) for swimmers and flyers that can't strafe.
    public static void SetTurnAcceleration(UEObject pawn) {
        var phys = (EPhysics)UEInterpreter.ToInt(pawn.GetProp(PK.Physics));
        // `phys is A or B` is one pattern, so this is true only for non-strafing swimmers and
        // flyers. Every other pawn keeps its existing Acceleration.
        if (!UEInterpreter.ToBool(pawn.GetProp(PK.bCanStrafe)) && phys is EPhysics.PHYS_Swimming or EPhysics.PHYS_Flying) {
            var rot = UEInterpreter.AsRotator(pawn.GetProp(PK.Rotation));
            pawn.Props["Acceleration"] = GMathForward(rot) * UEInterpreter.AsFloat(pawn.GetProp(PK.AccelRate));
        }
    }

    /// Steps the pawn toward `point`; true once it has arrived or the move is over.
    public static bool MoveToward(UEObject pawn, UEVector point, UEInterpreter interp = null) {
        var phys = (EPhysics)UEInterpreter.ToInt(pawn.GetProp(PK.Physics));
        var loc = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
        var d = point - loc;
        // Walkers ignore the height difference for direction and for the arrival test.
        if (phys == EPhysics.PHYS_Walking)
            d.z = 0;
        if (phys == EPhysics.PHYS_Falling) {
            var zone = (pawn.GetDeclared("Actor", "Region") as UEObject)?.GetProp(PK.Zone) as UEObject;
            // Falling requires the pawn's zone and an interpreter that supplies the zone class's
            // default ZoneGravity; without either, this throws.
            if (zone == null || interp == null)
                throw new InvalidOperationException($"moveToward PHYS_Falling on {pawn.GetProp(PK.Name)}: " +
                    (zone == null ? "no Region.Zone" : "no interpreter for the zone class defaults"));
            var zoneZ = UEInterpreter.AsVector3(zone.GetProp(PK.ZoneGravity)).z;
            var defZ = UEInterpreter.AsVector3(interp.ClassDefaultVectorNoAlloc(zone.Class, "ZoneGravity")).z;
            // Air control applies only when the zone's gravity z is above 0.9 of the class
            // default. For example, with a default of -950 the limit is -855: a zone at -500
            // qualifies, and a zone at -950 returns false without touching Acceleration.
            if (!MoveTowardFallingAirControl(zoneZ, defZ))
                return false;
            // The acceleration is horizontal only, along the direction to the point, and scaled by
            // AccelRate.
            var dir = new UEVector(d.x, d.y, 0).normalized;
            float accel = UEInterpreter.AsFloat(pawn.GetProp(PK.AccelRate));
            pawn.Props["Acceleration"] = new UEVector(dir.x * accel, dir.y * accel, dir.z * accel);
            // While the pawn rises, the move goes on. Once it falls, the move ends only if the
            // point is more than 100 units above the pawn.
            if (UEInterpreter.AsVector3(pawn.GetProp(PK.Velocity)).z >= 0)
                return false;
            return loc.z + 100d < point.z;
        }
        // When the MoveTarget is an Inventory inside the pawn's own collision cylinder, the target
        // gets a Touch event with the pawn. This does not end the move.
        if (pawn.GetDeclared("Pawn", "MoveTarget") is UEObject { } target && UEInterpreter.ClassIsA(target.Class, "Inventory") &&
            MoveTowardTouchesInventory(loc, UEInterpreter.AsVector3(target.GetProp(PK.Location)),
                UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionHeight)), UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionRadius)))) {
            if (interp is not null)
                UELifecycle.CallEvent(interp, target, "Touch", pawn);
            else
                UETrace.Warn($"[Core] moveToward: inventory target {target.GetProp(PK.Name)} " +
                    $"within reach of {pawn.GetProp(PK.Name)}, Touch not dispatched — entry without an interpreter (139050)");
        }
        // `strafing` is true only for swimmers and flyers with bCanStrafe false. For them,
        // acceleration follows the facing, arrival does not zero it, steering is skipped and
        // slowing down ends the move.
        bool strafing = !UEInterpreter.ToBool(pawn.GetProp(PK.bCanStrafe)) && (phys == EPhysics.PHYS_Swimming || phys == EPhysics.PHYS_Flying);
        // Arrival needs a horizontal offset under 16 units and a vertical offset under the larger
        // of CollisionHeight and 48. For example, d = (10, 10, 30) with height 39 gives 200 < 256
        // and 30 < 48, so the pawn has arrived.
        if (MoveTowardNear2D(d.x, d.y) && Math.Abs(d.z) < Math.Max(UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionHeight)), 48f)) {
            if (!strafing)
                pawn.Props["Acceleration"] = UEVector.zero;
            return true;
        }
        float dist = d.magnitude;
        var unit = strafing ? GMathForward(UEInterpreter.AsRotator(pawn.GetProp(PK.Rotation))) : MoveTowardUnit(d, dist);
        var acceleration = unit * UEInterpreter.AsFloat(pawn.GetProp(PK.AccelRate));
        pawn.Props["Acceleration"] = acceleration;
        // A negative MoveTimer, from timeout or from PollMoveToward's water check, ends the move
        // after the new Acceleration has been written.
        if (UEInterpreter.AsFloat(pawn.GetProp(PK.MoveTimer)) < 0)
            return true;
        // A Pawn target also ends the move early once it is in melee reach; steering and slowdown
        // then do not run.
        if (pawn.GetDeclared("Pawn", "MoveTarget") is UEObject pm && UEInterpreter.ClassIsA(pm.Class, "Pawn"))
            return MoveTowardPawnReached(dist, UEInterpreter.AsFloat(pawn.GetProp(PK.MeleeRange)),
                UEInterpreter.AsFloat(pm.GetProp(PK.CollisionRadius)), UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionRadius)));
        var vel = UEInterpreter.AsVector3(pawn.GetProp(PK.Velocity));
        float speed = vel.magnitude;
        // Steering applies only above 100 units per second, where the velocity gives a usable
        // heading.
        if (!strafing && speed > 100f) {
            acceleration = MoveTowardSteer(acceleration, unit, vel, speed);
            pawn.Props["Acceleration"] = acceleration;
        }
        float avg = UEInterpreter.AsFloat(pawn.GetProp(PK.AvgPhysicsTime));
        // Near the point, DesiredSpeed is halved once per move; the Enter methods reset
        // bReducedSpeed. It is then capped at 200/speed, so at speed 400 it becomes at most 0.5.
        if (MoveTowardSlowdown(dist, avg, speed)) {
            if (!UEInterpreter.ToBool(pawn.GetProp(PK.bReducedSpeed))) {
                pawn.Props["bReducedSpeed"] = true;
                pawn.Props["DesiredSpeed"] = UEInterpreter.AsFloat(pawn.GetProp(PK.DesiredSpeed)) * 0.5f;
            }
            if (speed > 0)
                pawn.Props["DesiredSpeed"] = Math.Min(UEInterpreter.AsFloat(pawn.GetProp(PK.DesiredSpeed)), 200f / speed);
            if (strafing)
                return true;
        }
        return false;
    }

    // === x87 primitives ===

    private static float MulF(float c, X87Ext m) => Rn(X(c) * m).ToFloat();
    /// <summary>
    /// MulF and SubF round the X87Ext result through Rn and return a float.
    /// </summary>
    private static float SubF(float a, X87Ext b) => Rn(X(a) - b).ToFloat();

    /// FallingAirControl filter: the zone's gravity below 0.9 of the class default.
    internal static bool MoveTowardFallingAirControl(float zoneZ, float defZ) {
        // The non-finite branch is written as `!(a <= b)`, so a NaN input allows air control.
        if (!float.IsFinite(zoneZ) || !float.IsFinite(defZ))
            return !(zoneZ <= defZ * 0.9);
        // Air control when the rounded 0.9 * defZ is below zoneZ.
        return Rn(X(defZ) * X87Ext.From(0.9)).CompareTo(X(zoneZ)) < 0;
    }

    internal static bool MoveTowardTouchesInventory(UEVector loc, UEVector tl, float height, float radius) {
        // Uses only the pawn's CollisionHeight and CollisionRadius, checking the vertical and
        // horizontal gaps separately. The non-finite branch does this in double.
        if (!Finite(loc) || !Finite(tl) || !float.IsFinite(height) || !float.IsFinite(radius))
            return Math.Abs((double)loc.z - tl.z) < height && ((double)loc.y - tl.y) * ((double)loc.y - tl.y) + ((double)loc.x - tl.x) * ((double)loc.x - tl.x) < (double)radius * radius;
        // Takes the absolute value by negating a negative rounded difference.
        var dz = Rn(X(loc.z) - X(tl.z)); if (dz.Sign < 0) dz = X(0f) - dz;
        if (dz.CompareTo(X(height)) >= 0) return false;
        var dx = Rn(X(loc.x) - X(tl.x)); var dy = Rn(X(loc.y) - X(tl.y));
        // Horizontal squared distance against radius squared; the radius product itself is not
        // rounded.
        return Rn(Rn(dy * dy) + Rn(dx * dx)).CompareTo(X(radius) * X(radius)) < 0;
    }

    /// Horizontal close gate: squared 2D distance below 256.
    internal static bool MoveTowardNear2D(float dx, float dy) {
        // 256 is 16 squared; the non-finite branch compares in float.
        if (!float.IsFinite(dx) || !float.IsFinite(dy))
            return dx * dx + dy * dy < 256;
        return Rn(X(dy) * X(dy) + X(dx) * X(dx)).CompareTo(X(256f)) < 0;
    }

    /// Normalizes `d` through a register reciprocal; a non-positive `dist` returns `d` unchanged.
    internal static UEVector MoveTowardUnit(UEVector d, float dist) {
        // dist zero, negative or NaN returns d itself, so a zero offset stays zero.
        if (!(dist > 0))
            return d;
        if (!Finite(d) || !float.IsFinite(dist))
            return d / dist;
        // x and y are scaled by the reciprocal rounded to float; z uses the unrounded reciprocal
        // through MulF. The three components can therefore round differently.
        var inv = X87Ext.Div64(X(1), X(dist));
        var invF = inv.ToFloat();
        return new UEVector(d.x * invF, d.y * invF, MulF(d.z, inv));
    }

    /// A Pawn target is reached once both radii plus 0.8 of MeleeRange exceed the distance.
    internal static bool MoveTowardPawnReached(float dist, float melee, float targetRadius, float radius) {
        // Reached when targetRadius + radius + 0.8 * melee exceeds dist. For example, radii 17 and
        // 17 with melee 50 give 74, so dist 100 is not reached. A NaN in the non-finite branch
        // counts as reached.
        if (!float.IsFinite(dist) || !float.IsFinite(melee) || !float.IsFinite(targetRadius) || !float.IsFinite(radius))
            return !((double)targetRadius + radius + melee * 0.8 <= dist);
        return Rn(Rn(X(targetRadius) + X(radius)) + Rn(X(melee) * X87Ext.From(0.8))).CompareTo(X(dist)) > 0;
    }

    /// MoveTowardSteer: corrects the acceleration by the gap between the current heading and `unit`.
    internal static UEVector MoveTowardSteer(UEVector accel, UEVector unit, UEVector vel, float speed) {
        if (!Finite(accel) || !Finite(unit) || !Finite(vel) || !float.IsFinite(speed)) {
            var cref = vel / speed;
            // vel/speed is the current heading. The correction is (heading - unit) * (1 - dot) *
            // speed * 0.2: zero when they agree, and speed * 0.2 times the gap when they are
            // perpendicular, for example 60 at speed 300.
            return accel - (cref - unit) * ((1f - UEVector.Dot(cref, unit)) * speed * 0.2f);
        }
        var inv = X87Ext.Div64(X(1f), X(speed));
        float refX = MulF(vel.x, inv);
        float refY = MulF(vel.y, inv);
        // The z part of the heading stays in X87Ext, while x and y are rounded to float. The dot
        // product is formed from y, then z, then x.
        var refZ64 = Rn(inv * X(vel.z));
        var diffX = SubF(refX, X(unit.x));
        var diffY = SubF(refY, X(unit.y));
        float diffZ = Rn(refZ64 - X(unit.z)).ToFloat();
        var cdot = Rn(Rn(Rn(X(refY) * X(unit.y)) + Rn(refZ64 * X(unit.z))) + X(refX) * X(unit.x));
        var factor = Rn(Rn(Rn(X(1f) - cdot) * X(speed)) * X(0.2f));
        float diffXF = MulF(diffX, factor);
        float diffYF = MulF(diffY, factor);
        return new UEVector(SubF(accel.x, X(diffXF)), SubF(accel.y, X(diffYF)), SubF(accel.z, Rn(factor * X(diffZ))));
    }
    /// MoveTowardSlowdown: `dist < avgPhysicsTime * speed * 1.4`.
    internal static bool MoveTowardSlowdown(float dist, float avg, float speed) {
        if (!float.IsFinite(dist) || !float.IsFinite(avg) || !float.IsFinite(speed))
            return dist < (double)avg * speed * 1.4;
        // For example, avg 0.05 and speed 400 give 0.05 * 400 * 1.4 = 28, so the pawn slows inside
        // 28 units.
        return X(dist).CompareTo(Rn(X(avg) * X(speed) * X87Ext.From(1.4))) < 0;
    }

    /// Velocity update for one physics step: braking in substeps of 0.03 when there is no
    /// acceleration, otherwise friction toward `accelDir` with the acceleration capped; buoyancy
    /// adds the zone gravity scaled by 1 - Buoyancy/Mass; the result is speed-limited.
    public static void CalcVelocity(UEObject pawn, UEVector accelDir, float dt, float maxSpeed, float friction, bool bFluid, bool bBrake, bool bBuoyant) {
        // Fluid volumes apply a friction of at least 1.
        float effectiveFriction = Math.Max(friction, bFluid ? 1f : 0f);
        var velocity = UEInterpreter.AsVector3(pawn.GetProp(PK.Velocity));
        var acceleration = UEInterpreter.AsVector3(pawn.GetProp(PK.Acceleration));
        bool isPlayer = UEInterpreter.ClassIsA(pawn.Class, "PlayerPawn");
        bool walkingPlayer = isPlayer && UEInterpreter.ToBool(pawn.GetProp(PK.bIsWalking));
        // Braking runs only when Acceleration is exactly zero; any non-zero Acceleration takes the
        // friction branch instead.
        if (bBrake && acceleration == UEVector.zero) {
            var oldVelocity = velocity;
            var averaged = UEVector.zero;
            // Steps are 0.03 long with a shorter remainder; for example, dt 0.1 gives roughly
            // 0.03, 0.03, 0.03 and 0.01. Each step scales velocity by 1 - 2 * step * friction.
            for (float remaining = dt; remaining > 0f; remaining -= 0.03f) {
                float step = remaining > 0.03f ? 0.03f : remaining;
                velocity -= 2f * velocity * step * effectiveFriction;
                // Only steps that still point the same way as the starting velocity add to the
                // average, weighted by step/dt.
                if (UEVector.Dot(oldVelocity, velocity) > 0f)
                    averaged += velocity * step * (1f / dt);
            }
            velocity = averaged;
            // A reversed or slow result, under 10 units per second, stops the pawn.
            if (UEVector.Dot(oldVelocity, velocity) < 0f || velocity.sqrMagnitude < 100f)
                velocity = UEVector.zero;
            velocity = velocity * (1f - (bFluid ? 1f : 0f) * dt * friction) + acceleration * dt;
        } else {
            float speed = velocity.magnitude;
            float accelRate = UEInterpreter.AsFloat(pawn.GetProp(PK.AccelRate));
            acceleration = CalcVelAccelLimit(acceleration, accelDir, accelRate, walkingPlayer);
            // Pulls velocity toward accelDir at the current speed, so friction turns the motion
            // rather than only slowing it. Only this branch writes the capped Acceleration back.
            velocity -= (velocity - accelDir * speed) * dt * effectiveFriction;
            velocity = velocity * (1f - (bFluid ? 1f : 0f) * dt * friction) + acceleration * dt;
            pawn.Props["Acceleration"] = acceleration;
        }
        if (!isPlayer)
            maxSpeed *= UEInterpreter.AsFloat(pawn.GetProp(PK.DesiredSpeed));
        if (bBuoyant) {
            var gravity = UEInterpreter.AsVector3(((pawn.GetDeclared("Actor", "Region") as UEObject)?.GetProp(PK.Zone) as UEObject)?.GetProp(PK.ZoneGravity));
            // lift = 1 - Buoyancy/Mass. Buoyancy equal to Mass gives 0 and cancels gravity;
            // Buoyancy 110 with Mass 100 gives -0.1, a small push against gravity.
            float lift = Rn(X(1f) - X87Ext.Div64(X(UEInterpreter.AsFloat(pawn.GetProp(PK.Buoyancy))), X(UEInterpreter.AsFloat(pawn.GetProp(PK.Mass))))).ToFloat();
            velocity += gravity * dt * lift;
        }
        velocity = CalcVelSpeedLimit(velocity, maxSpeed, walkingPlayer, effectiveFriction, dt);
        pawn.Props["Velocity"] = velocity;
    }

    /// <summary>
    /// Finite, X and Rn are shorthands used by the X87Ext paths: Finite checks all three
    /// components, X widens a float, and Rn applies Round64.
    /// </summary>
    private static bool Finite(UEVector v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    private static X87Ext X(float v) => X87Ext.From(v);
    private static X87Ext Rn(X87Ext v) => X87Ext.Round64(v);

    /// Caps the acceleration at AccelRate (0.3 of it for a walking player), along `accelDir`.
    internal static UEVector CalcVelAccelLimit(UEVector accel, UEVector accelDir, float accelRate, bool walkingPlayer) {
        if (!Finite(accel) || !Finite(accelDir) || !float.IsFinite(accelRate)) {
            float limit = walkingPlayer ? accelRate * 0.3f : accelRate;
            return limit * limit < accel.sqrMagnitude ? accelDir * limit : accel;
        }
        // The limit is kept squared. For a walking player it is multiplied by 0.09, which is 0.3
        // squared, so AccelRate 2048 allows 614.4.
        var limitSq = X(accelRate) * X(accelRate);
        if (walkingPlayer)
            limitSq = Rn(limitSq * X(0.09f));
        // Under the limit, the acceleration is returned unchanged. Over it, the result is accelDir
        // times AccelRate, times 0.3 for a walking player, so the capped result takes accelDir's
        // direction.
        if (limitSq.CompareTo(UEVector.SizeSquared64(accel.x, accel.y, accel.z)) >= 0)
            return accel;
        var capped = new UEVector(accelDir.x * accelRate, accelDir.y * accelRate, accelDir.z * accelRate);
        return walkingPlayer ? new UEVector(capped.x * 0.3f, capped.y * 0.3f, capped.z * 0.3f) : capped;
    }

    /// Caps the speed at `maxSpeed`; a walking player above 0.3 of it is braked by friction, but
    /// not below that 0.3.
    internal static UEVector CalcVelSpeedLimit(UEVector vel, float maxSpeed, bool walkingPlayer, float friction, float dt) {
        if (!Finite(vel) || !float.IsFinite(maxSpeed) || !float.IsFinite(friction) || !float.IsFinite(dt)) {
            // The non-finite branch does the same tests in float. Its braked speed is computed as
            // a factor of the size and not from a direction vector.
            if (!walkingPlayer || vel.sqrMagnitude <= maxSpeed * maxSpeed * 0.09f)
                return vel.sqrMagnitude > maxSpeed * maxSpeed ? vel.normalized * maxSpeed : vel;
            float size = vel.magnitude;
            float braked = Math.Max((1f - 2f * friction * dt) * size, maxSpeed * 0.3f);
            return size > 0f ? vel * (braked / size) : UEVector.zero;
        }
        var maxSq = X(maxSpeed) * X(maxSpeed);
        // The squared speed is rounded to float before the comparisons.
        var sizeSq = X(UEVector.SizeSquared64(vel.x, vel.y, vel.z).ToFloat());
        // Anyone other than a walking player, or a walking player under 0.3 of maxSpeed, is only
        // clipped to maxSpeed.
        if (!walkingPlayer || Rn(maxSq * X(0.09f)).CompareTo(sizeSq) >= 0)
            return maxSq.CompareTo(sizeSq) >= 0 ? vel : vel.normalized * maxSpeed;
        float speed = vel.magnitude;
        if (speed == 0f)
            return UEVector.zero;
        var inv = X87Ext.Div64(X87Ext.From(1d), X(speed));
        var dir = new UEVector(Rn(inv * X(vel.x)).ToFloat(), Rn(inv * X(vel.y)).ToFloat(), Rn(inv * X(vel.z)).ToFloat());
        var frictionDt = X(friction) * X(dt);
        // The walking-player speed becomes (1 - 2 * friction * dt) * speed but not below 0.3 *
        // maxSpeed. For example, maxSpeed 400, speed 300, friction 8 and dt 0.02 give 0.68 * 300 =
        // 204, which is above the 120 floor.
        var brakedSpeed = Rn(Rn(X(1f) - Rn(frictionDt + frictionDt)) * X(speed));
        var minSpeed = X(maxSpeed) * X(0.3f);
        float newSpeed = minSpeed.CompareTo(brakedSpeed) < 0 ? brakedSpeed.ToFloat() : minSpeed.ToFloat();
        return new UEVector(dir.x * newSpeed, dir.y * newSpeed, dir.z * newSpeed);
    }

    // ---- movement entry points and polls around the natives ----

    public static void EnterMoveTo(UEObject self, UEFrame frame, UEVector dest, float speed, UEInterpreter interp = null) {
        // Clears MoveTarget so MoveToward skips the Inventory touch and Pawn reach checks.
        // bReducedSpeed is reset so this move may halve DesiredSpeed again.
        self.SetDeclared("Pawn", "MoveTarget", null);
        self.Props["bReducedSpeed"] = false;
        self.Props["DesiredSpeed"] = ClampDesiredSpeed(speed, UEInterpreter.AsFloat(self.GetProp(PK.MaxDesiredSpeed)));
        var loc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
        SetMoveTimer(self, RegisterSqrtDist(dest.x, loc.x, dest.y, loc.y, dest.z, loc.z, false));
        InstallLatent(self, frame, LatentRunState.MoveTo);
        self.Props["Destination"] = dest;
        self.Props["Focus"] = dest;
        RotateToward(self, dest);
        MoveToward(self, dest, interp);
    }

    public static void EnterMoveToward(UEObject self, UEFrame frame, UEObject target, float speed, UEInterpreter interp = null) {
        // A null target returns before any property or latent state changes.
        if (target == null)
            return;
        self.Props["bReducedSpeed"] = false;
        self.Props["DesiredSpeed"] = ClampDesiredSpeed(speed, UEInterpreter.AsFloat(self.GetProp(PK.MaxDesiredSpeed)));
        var pos = UEInterpreter.AsVector3(target.GetProp(PK.Location));
        // Pawn targets get a fixed MoveTimer of 1.2 whatever the distance. Other targets get a
        // timer from the distance, with differences taken in float.
        if (UEInterpreter.ClassIsA(target.Class, "Pawn")) {
            self.Props["MoveTimer"] = 1.2f;
        } else {
            var loc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
            SetMoveTimer(self, RegisterSqrtDist(pos.x, loc.x, pos.y, loc.y, pos.z, loc.z, true));
        }
        // MoveTarget is set before the first MoveToward, so its Inventory and Pawn checks already
        // apply on this step.
        self.SetDeclared("Pawn", "MoveTarget", target);
        self.Props["Destination"] = pos;
        self.Props["Focus"] = pos;
        InstallLatent(self, frame, LatentRunState.MoveToward);
        RotateToward(self, pos);
        MoveToward(self, pos, interp);
    }

    public static void EnterStrafeTo(UEObject self, UEFrame frame, UEVector dest, UEVector focus, UEInterpreter interp = null) {
        var loc = UEInterpreter.AsVector3(self.GetProp(PK.Location));
        self.SetDeclared("Pawn", "MoveTarget", null);
        // Destination and Focus differ here: the pawn turns toward focus while it moves toward
        // dest.
        StrafeSpeedAndTimer(self, dest, loc);
        InstallLatent(self, frame, LatentRunState.StrafeTo);
        self.Props["Destination"] = dest;
        self.Props["Focus"] = focus;
        RotateToward(self, focus);
        MoveToward(self, dest, interp);
    }

    public static void EnterStrafeFacing(UEObject self, UEFrame frame, UEVector dest, UEObject target, UEInterpreter interp = null) {
        // A null target returns without changes.
        if (target == null)
            return;
        StrafeSpeedAndTimer(self, dest, UEInterpreter.AsVector3(self.GetProp(PK.Location)));
        self.Props["Destination"] = dest;
        // FaceTarget is what PollStrafeFacing reads to keep Focus on the target's live location.
        self.Props["FaceTarget"] = target;
        var pos = UEInterpreter.AsVector3(target.GetProp(PK.Location));
        self.Props["Focus"] = pos;
        InstallLatent(self, frame, LatentRunState.StrafeFacing);
        RotateToward(self, pos);
        MoveToward(self, dest, interp);
    }

    /// execStrafeTo/execStrafeFacing: bReducedSpeed reset, DesiredSpeed 80% of MaxDesiredSpeed (all
    /// of it for the player), MoveTimer for the euclidean dist.
    private static void StrafeSpeedAndTimer(UEObject self, UEVector dest, UEVector loc) {
        self.Props["bReducedSpeed"] = false;
        float max = UEInterpreter.AsFloat(self.GetProp(PK.MaxDesiredSpeed));
        // Reads the bIsPlayer property, not the class: players get all of MaxDesiredSpeed, and
        // others get 0.8 of it, for example 0.8 for a max of 1.
        self.Props["DesiredSpeed"] = UEInterpreter.ToBool(self.GetProp(PK.bIsPlayer)) ? max : max * 0.8f;
        SetMoveTimer(self, RegisterSqrtDist(dest.x, loc.x, dest.y, loc.y, dest.z, loc.z, false));
    }

    /// PollStrafeFacing: FaceTarget gate, live Focus write, RotateToward, optional AlterDestination
    /// refire, then MoveToward keeping the original Destination.
    public static bool PollStrafeFacing(UEInterpreter interp, UEObject actor) {
        if (!(actor.GetProp(PK.FaceTarget) is UEObject target))
            return true;
        var live = UEInterpreter.AsVector3(target.GetProp(PK.Location));
        actor.Props["Focus"] = live;
        // Saved so an AlterDestination change affects only this step's MoveToward; the saved value
        // is written back afterward.
        var dest = UEInterpreter.AsVector3(actor.GetProp(PK.Destination));
        RotateToward(actor, live);
        if (UEInterpreter.ToBool(actor.GetProp(PK.bAdvancedTactics)) && UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == (int)EPhysics.PHYS_Walking)
            UELifecycle.CallEvent(interp, actor, "AlterDestination");
        bool result = MoveToward(actor, UEInterpreter.AsVector3(actor.GetProp(PK.Destination)), interp);
        actor.Props["Destination"] = dest;
        return result;
    }

    /// WaitForLanding: 2.5 seconds on the frame, latent only while falling.
    public static void EnterWaitForLanding(UEObject self) {
        // Throws when there is no StateFrame, because the countdown is kept on it.
        var frame = self.StateFrame ?? throw new NotSupportedException(
            $"WaitForLanding on {self.GetProp(PK.Name)} without a state frame: LatentFloat lives on it in the port");
        // The 2.5 seconds are set even when the pawn is not falling. In that case no latent state
        // is installed.
        frame.SleepTimeLeft = 2.5f;
        if (UEInterpreter.ToInt(self.GetProp(PK.Physics)) == (int)EPhysics.PHYS_Falling)
            frame.LatentState = LatentRunState.WaitForLanding;
    }

    /// PollWaitForLanding: done once not falling; LongFall fires after the time has run out.
    /// LatentFloat is the port's SleepTimeLeft.
    public static bool PollWaitForLanding(UEInterpreter interp, UEObject actor, UEFrame sf, float dt) {
        if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) != (int)EPhysics.PHYS_Falling)
            return true;
        sf.SleepTimeLeft -= dt;
        // Once the time runs out, LongFall fires on each poll while the pawn is still falling.
        if (sf.SleepTimeLeft < 0)
            UELifecycle.CallEvent(interp, actor, "LongFall");
        return false;
    }

    public static void EnterTurnTo(UEObject self, UEFrame frame, UEVector focus) {
        // Clears MoveTarget, then sets Acceleration for non-strafing swimmers and flyers before
        // the first turn.
        self.SetDeclared("Pawn", "MoveTarget", null);
        self.Props["Focus"] = focus;
        InstallLatent(self, frame, LatentRunState.TurnTo);
        SetTurnAcceleration(self);
        RotateToward(self, focus);
    }

    public static void EnterTurnToward(UEObject self, UEFrame frame, UEObject target) {
        // A null target returns without changes.
        if (target == null)
            return;
        self.Props["FaceTarget"] = target;
        InstallLatent(self, frame, LatentRunState.TurnToward);
        SetTurnAcceleration(self);
        var live = UEInterpreter.AsVector3(target.GetProp(PK.Location));
        self.Props["Focus"] = live;
        RotateToward(self, live);
    }

    /// PollMoveTo: RotateToward then MoveToward.
    public static bool PollMoveTo(UEObject actor, UEInterpreter interp = null) {
        // Rotates toward the stored Focus and moves toward the stored Destination; the Enter
        // methods set both.
        RotateToward(actor, UEInterpreter.AsVector3(actor.GetProp(PK.Focus)));
        return MoveToward(actor, UEInterpreter.AsVector3(actor.GetProp(PK.Destination)), interp);
    }

    /// Adds the zone velocity (times 25) for players and for zones moving faster than 300.
    public static UEVector WalkingMoveVelocity(UEObject actor, UEVector zoneVelocity, float dt) {
        var vel = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
        // 90000 is 300 squared. For example, a zone velocity of (200, 0, 0) changes nothing for a
        // non-player, while a player at dt 0.02 gets 200 * 25 * 0.02 = 100 added to x. The z sum
        // is done in double.
        if (UEInterpreter.ClassIsA(actor.Class, "PlayerPawn") || (double)zoneVelocity.x * zoneVelocity.x + (double)zoneVelocity.y * zoneVelocity.y + (double)zoneVelocity.z * zoneVelocity.z > 90000d) {
            vel = new UEVector(
                vel.x + zoneVelocity.x * 25f * dt,
                vel.y + zoneVelocity.y * 25f * dt,
                (float)(zoneVelocity.z * 25d * dt + vel.z));
        }
        return vel;
    }

    public static float NextWalkSubstep(float remaining, bool isPlayer, UEVector moveVel) {
        const float maxStep = 0.05f;
        // Steps of 0.05 or less are taken whole.
        if (remaining <= maxStep)
            return remaining;
        if (!isPlayer) {
            // A non-player splits the step only if it would travel more than 20 units, since 400
            // is 20 squared. For example, speed 200 over 0.08 gives 40000 * 0.0064 = 256, under
            // 400, so the step is taken whole.
            bool farStep = Finite(moveVel) && float.IsFinite(remaining)
                ? Rn(Rn(UEVector.SizeSquared64(moveVel.y, moveVel.z, moveVel.x) * X(remaining)) * X(remaining)).CompareTo(X(400f)) > 0
                : moveVel.sqrMagnitude * remaining * remaining > 400f;
            if (!farStep)
                return remaining;
        }
        // A player with 0.08 left takes 0.04.
        return Math.Min(remaining * 0.5f, maxStep);
    }

    /// Final velocity from the distance moved, projected onto the floor plane at the same speed.
    public static void FinishWalkingVelocity(UEObject actor, UEVector startLocation, float dt, UEVector floorNormal) {
        var vel = UEInterpreter.AsVector3(actor.GetProp(PK.Location)) - startLocation;
        double rdt = 1.0 / dt;
        // Velocity is the distance actually moved divided by dt.
        var velocity = new UEVector((float)(vel.x * rdt), (float)(vel.y * rdt), (float)(vel.z * rdt));
        double len = Math.Sqrt((double)velocity.x * velocity.x + (double)velocity.y * velocity.y + (double)velocity.z * velocity.z);
        if (len > 0 && floorNormal.z > 0) {
            float speed = (float)len;
            double dot = (double)floorNormal.y * velocity.y + (double)floorNormal.z * velocity.z + (double)floorNormal.x * velocity.x;
            // Changes only z so that the velocity's dot product with floorNormal becomes zero; a
            // positive floorNormal.z makes the division defined. With a flat normal (0, 0, 1), z
            // becomes 0.
            velocity.z = (float)(velocity.z - dot / floorNormal.z);
            double len2 = Math.Sqrt((double)velocity.x * velocity.x + (double)velocity.y * velocity.y + (double)velocity.z * velocity.z);
            if (len2 > 0) {
                // Scales back to the speed before projection, so a slope changes the direction but
                // not the speed.
                float rescale = (float)(speed / len2);
                velocity = new UEVector(velocity.x * rescale, velocity.y * rescale, velocity.z * rescale);
            }
        }
        actor.Props["Velocity"] = velocity;
    }

    /// MoveTimer countdown and the running average of the physics step time.
    public static void DecrementMoveTimer(UEObject pawn, float dt) {
        // MoveToward treats a negative MoveTimer as the end of the move.
        pawn.Props["MoveTimer"] = UEInterpreter.AsFloat(pawn.GetProp(PK.MoveTimer)) - dt;
        // Keeps an exponential average with weights 0.8 for the old value and 0.2 for dt. For
        // example, avg 0.05 and dt 0.1 give 0.06.
        pawn.Props["AvgPhysicsTime"] = (float)(UEInterpreter.AsFloat(pawn.GetProp(PK.AvgPhysicsTime)) * 0.8000000119209290 + dt * 0.20000000298023224);
    }
}
