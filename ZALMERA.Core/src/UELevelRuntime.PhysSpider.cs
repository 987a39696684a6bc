/*
 * Simulates crawling movement for an actor whose floor normal can point in any direction, along
 * with helpers for entering water and for falling through fluid. All arithmetic goes through
 * X87Ext with explicit rounding: SwX widens, SwR rounds through Round64, and SwF rounds and
 * narrows to float. Both the order of terms in each sum and the point where rounding happens shape
 * the result. PhysSpider first updates velocity from friction, acceleration and the speed cap. It
 * then attaches to a floor and walks the move in substeps of at most 0.05 s, handing off to
 * PhysFalling when the actor detaches. Swim and StartSwimming use FindWaterLine to pull an actor
 * back to the water surface and turn the overshoot into a fraction. FallingFluidVelocity returns a
 * fluid-adjusted falling velocity, or null when no fluid case applies.
 */
using ZALMERA.Core;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    /// <summary>
    /// Advances a crawling actor by dt. iterations counts the substeps already spent by callers and
    /// caps the loop below at 8. Floor holds the surface normal the actor is clinging to, and the
    /// method rewrites Velocity, Acceleration, Floor, DesiredRotation and OldLocation as it goes.
    /// </summary>
    public void PhysSpider(UEInterpreter interp, UEObject actor, float dt, int iterations)
    {
        UEObject zone0 = RsZone(actor);
        X87Ext t = SwX(dt);

        UEVector acc = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
        UEVector velocity = RsVel(actor);
        UEVector start;
        // With no acceleration, start stays the zero vector, so the later dot product with the
        // floor is 0 and never triggers the detach test.
        if (RsEq(SwX(acc.x), SwX(0f)) && RsEq(SwX(acc.y), SwX(0f)) && RsEq(SwX(acc.z), SwX(0f)))
        {
            start = acc;
            X87Ext fricXY = SwX(UEInterpreter.AsFloat(zone0.GetProp(PK.ZoneGroundFriction)));
            // Braking is 2·v·t·friction per axis. For example, v.x=100, t=0.1 and friction 8 give
            // 160, so v2.x becomes -60.
            float decY = SwF(SwX(SwF(SwX(SwF(SwX(velocity.y) + SwX(velocity.y))) * t)) * fricXY);
            float decX = SwF(SwX(SwF(SwX(SwF(SwX(velocity.x) + SwX(velocity.x))) * t)) * fricXY);
            X87Ext decZ = SwR(SwR(SwR(SwX(velocity.z) + SwX(velocity.z)) * t) * fricXY);
            UEVector v2 = new UEVector(SwF(SwX(velocity.x) - SwX(decX)), SwF(SwX(velocity.y) - SwX(decY)), SwF(SwX(velocity.z) - decZ));
            actor.Props["Velocity"] = v2;
            // A negative dot product between the old and braked velocity means friction overshot
            // and reversed direction, so velocity is zeroed instead. In the example above, 100·-60
            // < 0.
            if (RsLt(SwR(SwR(SwR(SwX(velocity.y) * SwX(v2.y)) + SwR(SwX(velocity.z) * SwX(v2.z))) + SwR(SwX(velocity.x) * SwX(v2.x))), SwX(0f)))
            {
                actor.Props["Velocity"] = start;
            }
        }
        else
        {
            // start becomes the unit acceleration direction, and the floor-detach test later
            // reuses it.
            start = acc.normalized;
            X87Ext newSpeed = UEVector.Size64Ext(velocity.x, velocity.y, velocity.z);
            float accelXY = UEInterpreter.AsFloat(actor.GetProp(PK.AccelRate));
            // If |acc| exceeds AccelRate, Acceleration is rescaled to AccelRate along the same
            // direction. The comparison is done on squares, so no square root is needed.
            if (RsLt(SwR(SwX(accelXY) * SwX(accelXY)), UEVector.SizeSquared64(acc.x, acc.y, acc.z)))
            {
                actor.Props["Acceleration"] = new UEVector(SwF(SwX(start.x) * SwX(accelXY)), SwF(SwX(start.y) * SwX(accelXY)), SwF(SwX(start.z) * SwX(accelXY)));
            }

            X87Ext fricXY = SwX(UEInterpreter.AsFloat(zone0.GetProp(PK.ZoneGroundFriction)));
            // Friction pulls each component toward start·|velocity| at rate t·friction. This
            // steers the velocity toward the acceleration direction while keeping its size as the
            // target.
            float decY = SwF(SwX(SwF(SwX(SwF(SwX(velocity.y) - SwX(SwF(SwX(start.y) * newSpeed)))) * t)) * fricXY);
            float decX = SwF(SwX(SwF(SwX(SwF(SwX(velocity.x) - SwX(SwF(SwX(start.x) * newSpeed)))) * t)) * fricXY);
            X87Ext decZ = SwR(SwR(SwR(SwX(velocity.z) - SwR(SwX(start.z) * newSpeed)) * t) * fricXY);
            actor.Props["Velocity"] = new UEVector(SwF(SwX(velocity.x) - SwX(decX)), SwF(SwX(velocity.y) - SwX(decY)), SwF(SwX(velocity.z) - decZ));
        }

        // Acceleration is read again because the branch above may have clamped it.
        acc = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
        velocity = RsVel(actor);
        velocity = new UEVector(
            SwF(SwX(SwF(t * SwX(acc.x))) + SwX(velocity.x)),
            SwF(SwX(SwF(t * SwX(acc.y))) + SwX(velocity.y)),
            SwF(SwR(t * SwX(acc.z)) + SwX(velocity.z)));
        actor.Props["Velocity"] = velocity;

        // The cap is GroundSpeed·DesiredSpeed. If the squared speed exceeds the squared cap,
        // velocity keeps its direction and is scaled to the cap.
        float max = SwF(SwX(UEInterpreter.AsFloat(actor.GetProp(PK.GroundSpeed))) * SwX(UEInterpreter.AsFloat(actor.GetProp(PK.DesiredSpeed))));
        // Counts the velocity update as one spent iteration before any substeps run.
        iterations++;

        X87Ext speedSq = SwR(SwR(SwR(SwX(velocity.y) * SwX(velocity.y)) + SwR(SwX(velocity.z) * SwX(velocity.z))) + SwR(SwX(velocity.x) * SwX(velocity.x)));
        if (RsLt(SwR(SwX(max) * SwX(max)), speedSq))
        {
            UEVector n = velocity.normalized;
            velocity = new UEVector(SwF(SwX(max) * SwX(n.x)), SwF(SwX(max) * SwX(n.y)), SwF(SwX(max) * SwX(n.z)));
            actor.Props["Velocity"] = velocity;
        }

        UEObject zone = RsZone(actor);
        UEVector zoneVel = UEInterpreter.AsVector3(zone.GetProp(PK.ZoneVelocity));
        // Zone velocity only joins the move when its size exceeds 300. Slower zone currents are
        // ignored entirely.
        UEVector fluid = RsGt(UEVector.SizeSquared64(zoneVel.x, zoneVel.y, zoneVel.z), SwX(300f * 300f)) ? zoneVel : UEVector.zero;
        float zVel = SwF(SwX(fluid.z) + SwX(velocity.z));
        float yVel = SwF(SwX(fluid.y) + SwX(velocity.y));
        X87Ext xVel = SwR(SwX(fluid.x) + SwX(velocity.x));
        X87Ext xVelSquared = SwR(xVel * SwX(xVel.ToFloat()));
        // The x component is squared from its float-rounded copy, and the y and z squares come
        // from float values. This keeps the rounding of each term fixed.
        float speed = SwSqrt(SwR(SwR(SwR(xVelSquared) + SwR(SwX(yVel) * SwX(yVel))) + SwR(SwX(zVel) * SwX(zVel)))).ToFloat();
        X87Ext xdiv = X87Ext.Div64(SwX(1f), SwX(speed));
        float xscale = xdiv.ToFloat();
        // fluidMove is the unit direction of the combined velocity, built by multiplying each
        // component by 1/speed.
        UEVector fluidMove = new UEVector(SwF(SwX(xscale) * SwX(xVel.ToFloat())), SwF(SwX(xscale) * SwX(yVel)), SwF(xdiv * SwX(zVel)));
        UEVector floor = UEInterpreter.AsVector3(actor.GetProp(PK.Floor));
        // A near-zero Floor vector means the actor has no surface yet.
        bool inTheAir = RsTiny(floor);
        UELevelRuntime.MoveCheck hit = new();
        UEVector down = SpiderFloorDown(actor, out UEVector floorV);
        actor.Props["DesiredRotation"] = RsRot(actor, PK.Rotation);

        bool attached = false;
        if (!inTheAir)
        {
            UEVector loc = RsLoc(actor);
            UEVector end = new UEVector(SwF(SwX(down.x) + SwX(loc.x)), SwF(SwX(down.y) + SwX(loc.y)), SwF(SwX(down.z) + SwX(loc.z)));
            // A trace from the location along down, using the collision cylinder extent, tests
            // whether the surface is still under the actor. Any hit time below 1 counts as
            // attached.
            hit.FromTrace(SingleLineCheck(interp, null, null, loc, end, GetCylinderExtent(actor), 6));
            attached = !RsEq(SwX(hit.Time), SwX(1f));
        }
        if (!attached)
        {
            // If no new floor is found, the whole tick ends here.
            if (!FindNewFloor(interp, actor, RsLoc(actor), dt, dt, iterations)) return;
            down = SpiderFloorDown(actor, out floorV);
        }

        floor = UEInterpreter.AsVector3(actor.GetProp(PK.Floor));
        UERotator floorR = UEValue.RotatorFromVector(floor);
        // Desired pitch is the floor normal's pitch shifted by -16384, with yaw kept and roll set
        // to 0.
        actor.Props["DesiredRotation"] = new UERotator(floorR.Pitch + -16384, floorR.Yaw, 0);
        // move keeps the unprojected direction, which the hit tests below compare against surface
        // normals.
        UEVector move = fluidMove;
        X87Ext accelDotFloor = SwR(SwR(SwR(SwX(start.y) * SwX(floor.y)) + SwR(SwX(start.z) * SwX(floor.z))) + SwR(SwX(start.x) * SwX(floor.x)));
        // On a steep floor (normal z below 0.6), an acceleration pointing more than 0.9 along the
        // floor normal detaches the actor. The actor gets a Falling event, switches to physics
        // mode 2, and the rest of the tick runs in PhysFalling.
        if (RsLt(SwX(floor.z), X87Ext.From(0.6)) && RsGt(accelDotFloor, X87Ext.From(0.9)))
        {
            actor.Props["Floor"] = UEVector.zero;
            RsEvent(interp, actor, "Falling");
            SetPhysics(interp, actor, 2, null);
            PhysFalling(interp, actor, dt, iterations);
            return;
        }

        X87Ext dotFloor = SwR(SwR(SwR(SwX(fluidMove.z) * SwX(floor.z)) + SwR(SwX(fluidMove.y) * SwX(floor.y))) + SwR(SwX(fluidMove.x) * SwX(floor.x)));
        // Removes the floor-normal component of the direction and renormalizes, so the walk
        // follows the surface plane.
        fluidMove = new UEVector(SwF(SwX(fluidMove.x) - SwX(SwF(dotFloor * SwX(floor.x)))), SwF(SwX(fluidMove.y) - SwX(SwF(dotFloor * SwX(floor.y)))), SwF(SwX(fluidMove.z) - SwX(SwF(dotFloor * SwX(floor.z))))).normalized;
        actor.Props["OldLocation"] = RsLoc(actor);
        actor.Props["bJustTeleported"] = false;
        float remaining = dt;
        UEVector fluidSpeed = new UEVector(SwF(SwX(fluidMove.x) * SwX(speed)), SwF(SwX(fluidMove.y) * SwX(speed)), SwF(SwX(fluidMove.z) * SwX(speed)));
        // Each pass moves along the surface and then pushes toward the floor to stay attached. A
        // falling hand-off, a failed FindNewFloor, the time running out, or iterations reaching 8
        // all end the loop.
        while (RsGt(SwX(remaining), SwX(0f)) && iterations < 8)
        {
            iterations++;
            X87Ext step = SwX(remaining);
            // Substeps are min(remaining·0.5, 0.05) once remaining exceeds 0.05, and the whole
            // remainder otherwise. For example, 0.3 gives 0.05 and 0.08 gives 0.04.
            if (RsGt(SwX(remaining), SwX(0.05f)))
            {
                step = SwR(SwX(remaining) * SwX(0.5f));
                if (!RsGt(SwX(0.05f), step))
                    step = SwX(0.05f);
            }
            remaining = SwF(SwX(remaining) - step);
            UEVector delta = new UEVector(SwF(SwX(fluidSpeed.x) * step), SwF(SwX(fluidSpeed.y) * step), SwF(SwX(fluidSpeed.z) * step));

            if (!RsTiny(delta))
            {
                RsMove(interp, actor, delta, RsRot(actor, PK.DesiredRotation), hit);
                if (RsLt(SwX(hit.Time), SwX(1f)))
                {
                    UEVector hn = hit.Normal;
                    floor = UEInterpreter.AsVector3(actor.GetProp(PK.Floor));
                    // canWalk is true when move is not heading into the hit surface, meaning
                    // dot(move, normal) is at least 0.
                    bool canWalk = !RsLt(SwR(SwR(SwR(SwX(move.x) * SwX(hn.x)) + SwR(SwX(move.z) * SwX(hn.z))) + SwR(SwX(hn.y) * SwX(move.y))), SwX(0f));
                    X87Ext fv = SwR(SwR(SwR(SwX(move.z) * SwX(floor.z)) + SwR(SwX(move.y) * SwX(floor.y))) + SwR(SwX(move.x) * SwX(floor.x)));
                    bool setFloor = false;
                    // A downward-facing hit normal never replaces Floor. The actor may leave for
                    // falling when canWalk is true and move points more than 0.7 along the current
                    // floor normal.
                    if (RsLt(SwX(hn.z), SwX(0f)))
                    {
                        if (!canWalk)
                            RsHitWall(interp, actor, hit);
                        else if (RsGt(fv, X87Ext.From(0.7)))
                        {
                            RsEvent(interp, actor, "Falling");
                            if (RsPhysics(actor) == 10)
                                SetPhysics(interp, actor, 2, null);
                            if (RsPhysics(actor) == 2)
                            {
                                float fallZ = RsVel(actor).z;
                                // The fall velocity is recomputed only if the actor was not
                                // teleported and t is greater than the time remaining. Either way,
                                // the vertical speed from before the switch is restored
                                // afterwards.
                                if (!RsTeleported(actor) && RsGt(t, SwX(remaining)))
                                    actor.Props["Velocity"] = RsFallVelocity(actor, dt, remaining, false);
                                UEVector fallVelocity = RsVel(actor);
                                fallVelocity.z = fallZ;
                                actor.Props["Velocity"] = fallVelocity;
                                if (RsGt(SwX(remaining), SwX(0.005f)))
                                    PhysFalling(interp, actor, remaining, iterations);
                                return;
                            }
                        }
                    }
                    else if (canWalk || !RsLt(fv, SwX(0f)))
                    {
                        // checkNormal bisects the hit normal and the current floor. A move
                        // pointing more than 0.9 along it also triggers HitWall before the hit
                        // surface becomes the new floor.
                        UEVector checkNormal = new UEVector(SwF(SwX(hn.x) + SwX(floor.x)), SwF(SwX(hn.y) + SwX(floor.y)), SwF(SwX(hn.z) + SwX(floor.z))).normalized;
                        if (RsGt(SwR(SwR(SwR(SwX(checkNormal.x) * SwX(move.x)) + SwR(SwX(checkNormal.z) * SwX(move.z))) + SwR(SwX(checkNormal.y) * SwX(move.y))), X87Ext.From(0.9)))
                            RsHitWall(interp, actor, hit);
                        setFloor = true;
                    }
                    else
                    {
                        // When the move heads into the hit surface and away from the floor, the
                        // actor both hits the wall and adopts that surface as its floor.
                        RsHitWall(interp, actor, hit);
                        setFloor = true;
                    }

                    if (setFloor)
                    {
                        actor.Props["Floor"] = hit.Normal;
                        down = SpiderFloorDown(actor, out floorV);
                    }

                    // StepUp receives the unused part of delta, scaled by 1 - hit time. For
                    // example, a hit at 0.25 passes on 75% of delta.
                    X87Ext timeLeft = SwR(SwX(1f) - SwX(hit.Time));
                    StepUp(interp, actor, floorV, delta.normalized, new UEVector(SwF(timeLeft * SwX(delta.x)), SwF(SwX(delta.y) * timeLeft), SwF(SwX(delta.z) * timeLeft)), hit);
                    if (RsPhysics(actor) == 2)
                    {
                        if (RsGt(SwX(remaining), SwX(0.005f)))
                            PhysFalling(interp, actor, remaining, iterations);
                        return;
                    }
                }
            }

            // After every substep, the actor moves along down toward the floor. A clean miss means
            // the surface ended under it.
            RsMove(interp, actor, down, RsRot(actor, PK.Rotation), hit);
            if (RsEq(SwX(hit.Time), SwX(1f)))
            {
                if (!FindNewFloor(interp, actor, UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation)), dt, remaining, iterations))
                    return;
                UEVector newFloor = UEInterpreter.AsVector3(actor.GetProp(PK.Floor));
                // The new push is -Floor scaled by MaxStepHeight+4. For example, a step height of
                // 24 pushes 28 units against the floor normal.
                floorV = new UEVector(SwF(SwX(newFloor.x) * SwX(-1f)), SwF(SwX(newFloor.y) * SwX(-1f)), SwF(SwX(newFloor.z) * SwX(-1f)));
                float downAmount = SwF(SwX(UEInterpreter.AsFloat(actor.GetProp(PK.MaxStepHeight))) + SwX(4f));
                down = new UEVector(SwF(SwX(floorV.x) * SwX(downAmount)), SwF(SwX(floorV.y) * SwX(downAmount)), SwF(SwX(floorV.z) * SwX(downAmount)));
            }
            else
            {
                actor.Props["Floor"] = hit.Normal;
                // A new non-Pawn actor under the crawler becomes its Base.
                if (!ReferenceEquals(hit.Actor, actor.GetProp(PK.Base) as UEObject) && !UEInterpreter.ClassIsA(hit.Actor.Class, "Pawn"))
                    SetBase(interp, actor, hit.Actor, true);
            }
        }

        // Final velocity is the actual displacement since OldLocation divided by dt, unless the
        // actor teleported.
        if (!RsTeleported(actor))
        {
            UEVector loc = RsLoc(actor);
            UEVector oldLoc = UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation));
            actor.Props["Velocity"] = DivByFloat(new UEVector(SwF(SwX(loc.x) - SwX(oldLoc.x)), SwF(SwX(loc.y) - SwX(oldLoc.y)), SwF(SwX(loc.z) - SwX(oldLoc.z))), dt);
        }
    }

    /// <summary>
    /// Widens a float into the extended format without rounding.
    /// </summary>
    private static X87Ext SwX(float v) => X87Ext.From(v);

    /// <summary>
    /// Rounds an extended value through Round64 while keeping it extended. Chained calls round
    /// after each operation.
    /// </summary>
    private static X87Ext SwR(X87Ext v) => X87Ext.Round64(v);

    /// <summary>
    /// Reads the Equal flag from an Fcom compare.
    /// </summary>
    private static bool SwEq(float a, float b) => (X87Ext.Fcom(SwX(a), SwX(b)) & X87Status.Equal) != 0;

    /// <summary>
    /// Rounds through Round64 and then narrows to float, giving two roundings.
    /// </summary>
    private static float SwF(X87Ext v) => X87Ext.Round64(v).ToFloat();

    private static bool SwVecEq(UEVector a, UEVector b) => SwEq(a.x, b.x) && SwEq(a.y, b.y) && SwEq(a.z, b.z);

    /// <summary>
    /// Converts the sum to double before the square root, so an extended-only result is rounded
    /// first.
    /// </summary>
    private static X87Ext SwSqrt(X87Ext sum) => X87Ext.Sqrt64(X87Ext.From(sum.ToDouble()));

    /// <summary>
    /// Sums the squared component differences in x, y, z order, rounding after every subtraction,
    /// square and addition.
    /// </summary>
    private static X87Ext SwDistSq(UEVector a, UEVector b)
    {
        X87Ext dx = SwR(SwX(a.x) - SwX(b.x));
        X87Ext dy = SwR(SwX(a.y) - SwX(b.y));
        X87Ext dz = SwR(SwX(a.z) - SwX(b.z));
        return SwR(SwR(SwR(dx * dx) + SwR(dy * dy)) + SwR(dz * dz));
    }

    /// <summary>
    /// region is a property name such as "Region". Its Zone's bWaterZone decides the result.
    /// </summary>
    private static bool SwWater(UEObject actor, string region)
    {
        UEObject r = actor.GetProp(region) as UEObject, z = r?.GetProp(PK.Zone) as UEObject;
        return UEInterpreter.ToBool(z?.GetProp(PK.bWaterZone));
    }

    /// <summary>
    /// Moves the actor by delta, keeping its current Rotation and passing false for every MoveActor
    /// flag.
    /// </summary>
    private void SwMove(UEInterpreter interp, UEObject actor, UEVector delta, MoveCheck hit)
        => MoveActor(interp, actor, delta, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, hit);

    /// <summary>
    /// Moves the actor and returns 0 if it is still in water. Otherwise it returns the share of
    /// delta that carried it past the water line and moves it back to that line. For example, a
    /// 100-unit delta ending 30 units beyond the line returns 0.3.
    /// </summary>
    private float Swim(UEInterpreter interp, UEObject actor, UEVector delta, MoveCheck hit)
    {
        UEVector start = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
        SwMove(interp, actor, delta, hit);
        if (SwWater(actor, "Region")) return 0f;

        UEVector exit = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
        UEVector samePlace = exit;
        // FindWaterLine may shift samePlace. If the point comes back unchanged, there is no
        // overshoot to undo.
        FindWaterLine(actor, start, ref samePlace);
        if (SwVecEq(samePlace, exit)) return 0f;

        float requestedLength = SwSqrt(SwDistSq(samePlace, exit)).ToFloat();
        X87Ext denominator = SwSqrt(SwR(SwR(SwR(SwX(delta.y) * SwX(delta.y)) + SwR(SwX(delta.z) * SwX(delta.z))) + SwR(SwX(delta.x) * SwX(delta.x))));
        float fraction = X87Ext.Div64(SwX(requestedLength), denominator).ToFloat();
        SwMove(interp, actor, new UEVector(SwF(SwX(samePlace.x) - SwX(exit.x)), SwF(SwX(samePlace.y) - SwX(exit.y)), SwF(SwX(samePlace.z) - SwX(exit.z))), hit);
        return fraction;
    }

    /// <summary>
    /// Used when the actor has just entered water during a tick. It moves the actor back to the
    /// surface, adds the overshoot time to remaining, and continues the tick in PhysSwimming.
    /// </summary>
    private void StartSwimming(UEInterpreter interp, UEObject actor, UEVector oldVelocity, float timeTick, float remaining, int iterations)
    {
        if (DetailedJournal || ReferenceEquals(actor, LocalPlayer))
            Journal?.Invoke($"swim_start actor={actor.GetProp(PK.Name)} location={actor.GetProp(PK.Location)} remaining={remaining:R}");
        UEVector start = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
        UEVector p = UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation));
        UEVector samePlace = start;
        // The search runs from OldLocation toward the current location.
        FindWaterLine(actor, p, ref samePlace);
        float fraction = 0f;
        if (!SwVecEq(samePlace, start))
        {
            fraction = SwSqrt(SwDistSq(samePlace, start)).ToFloat();
            X87Ext denominator = SwSqrt(SwDistSq(start, p));
            // Converts the overshoot distance into time: overshoot / full distance · timeTick. For
            // example, 20 of 80 units with timeTick 0.1 gives 0.025.
            fraction = X87Ext.Div64(SwR(SwX(fraction) * SwX(timeTick)), denominator).ToFloat();
            remaining = SwR(SwX(fraction) + SwX(remaining)).ToFloat();
            SwMove(interp, actor, new UEVector(SwF(SwX(samePlace.x) - SwX(start.x)), SwF(SwX(samePlace.y) - SwX(start.y)), SwF(SwX(samePlace.z) - SwX(start.z))), new MoveCheck());
        }

        if (!UEInterpreter.ToBool(actor.GetProp(PK.bBounce)) && !UEInterpreter.ToBool(actor.GetProp(PK.bJustTeleported)))
        {
            start = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
            p = UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation));
            // Velocity is the displacement divided by the time spent outside the water (timeTick -
            // fraction).
            X87Ext d = X87Ext.Div64(SwX(1f), SwR(SwX(timeTick) - SwX(fraction)));
            float velX = SwR(SwX(SwF(SwX(start.x) - SwX(p.x))) * d).ToFloat();
            float velY = SwR(SwX(SwF(SwX(start.y) - SwX(p.y))) * d).ToFloat();
            float velZ = SwR(SwX(SwF(SwX(start.z) - SwX(p.z))) * d).ToFloat();
            // The new velocity is doubled and then has the old velocity subtracted. For example, a
            // measured 500 with an old 300 gives 700.
            UEVector vel = new UEVector(SwF(SwX(velX + velX) - SwX(oldVelocity.x)), SwF(SwX(velY + velY) - SwX(oldVelocity.y)), SwF(SwX(velZ + velZ) - SwX(oldVelocity.z)));
            X87Ext max = UEVector.SizeSquared64(vel.x, vel.y, vel.z);
            // Clamps the size to 4000 unless Fcom reports the squared size as below or equal to
            // 4000².
            if ((X87Ext.Fcom(max, SwX(4000f * 4000f)) & (X87Status.Below | X87Status.Equal)) == 0)
            {
                UEVector n = vel.normalized;
                vel = new UEVector(n.x * 4000f, n.y * 4000f, n.z * 4000f);
            }
            actor.Props["Velocity"] = vel;
        }

        UEVector velocity = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
        // Slow downward speeds between -160 and 0 are replaced by -80 - 0.7·horizontal speed. For
        // example, a horizontal speed of 100 gives -150.
        if (velocity.z > -160 && velocity.z < 0)
        {
            velocity.z = SwR(SwX(-80f) - SwR(UEVector.Size64Ext(velocity.x, velocity.y, 0f) * SwX(0.7f))).ToFloat();
            actor.Props["Velocity"] = velocity;
        }
        if (remaining > 0.01f) PhysSwimming(interp, actor, remaining, iterations);
    }

    /// <summary>
    /// Returns the next falling velocity for water zones, bobbing decorations, or a PlayerPawn
    /// whose feet are in water while not rising. Any other case returns null.
    /// </summary>
    private UEVector? FallingFluidVelocity(UEObject actor, UEVector old, float dt, bool apex)
    {
            UEObject rg=actor.GetProp(PK.Region) as UEObject, z=rg?.GetProp(PK.Zone) as UEObject;
            UEVector grav=UEInterpreter.AsVector3(z?.GetProp(PK.ZoneGravity)), accel=UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
            X87Ext t=SwX(dt);
    // F computes ((gc·s + ac)·0.5)·t + oc, rounding to float after each operation.
    float F(float gc,float s,float ac,float oc)=>SwF(SwX(SwF(SwX(SwF(SwX(SwF(SwX(SwF(SwX(gc)*SwX(s)))+SwX(ac)))*SwX(0.5f)))*t))+SwX(oc));
            if(UEInterpreter.ToBool(z?.GetProp(PK.bWaterZone)))
            {
            float mass=UEInterpreter.AsFloat(actor.GetProp(PK.Mass));
                // Buoyancy is divided by the mass when the mass is greater than 1, and by 1
                // otherwise. For example, mass 100 with buoyancy 90 gives a gravity multiplier of
                // 0.1.
                X87Ext denominator=(X87Ext.Fcom(SwX(1f),SwX(mass))&X87Status.Below)!=0?SwX(mass):SwX(1f), mul=SwR(SwX(1f)-X87Ext.Div64(SwX(UEInterpreter.AsFloat(actor.GetProp(PK.Buoyancy))),denominator));
                // Velocity keeps a share of 1 - 2·t·ZoneFluidFriction per call. For example, t=0.1
                // with friction 2 keeps 0.6.
                X87Ext decay=SwR(t*SwX(UEInterpreter.AsFloat(z.GetProp(PK.ZoneFluidFriction)))), reta=SwR(SwX(1f)-SwR(decay+decay));
                float W(float gc,float ac,float oc)=>SwF(SwX(SwF(SwX(SwF(SwX(SwF(SwX(SwF(mul*SwX(gc)))+SwX(ac)))*SwX(0.5f)))*t))+SwX(SwF(reta*SwX(oc))));
                return new UEVector(W(grav.x,accel.x,old.x),W(grav.y,accel.y,old.y),W(grav.z,accel.z,old.z));
            }
            if(UEInterpreter.ClassIsA(actor.Class,"Decoration")&&UEInterpreter.ToBool(actor.GetDeclared("Decoration","bBobbing")))
            {
            // The vertical term is ((gravity.z·0.5 + accel.z)·0.5). The horizontal axes use F with
            // half gravity in the same way.
            X87Ext grav_z=SwR(SwR(SwR(SwX(grav.z)*(SwX(0.5f))) + (SwX(accel.z)))*(SwX(0.5f)));
            // apex only changes whether the vertical term is rounded to float before it is
            // multiplied by t.
            float zValue=apex?SwF(SwX(SwF(SwX(SwF(grav_z)) * (t))) + (SwX(old.z))):SwF(SwR(grav_z*t) + (SwX(old.z)));
                return new UEVector(F(grav.x,0.5f,accel.x,old.x),F(grav.y,0.5f,accel.y,old.y),zValue);
            }
            UEObject f=(actor.GetProp(PK.FootRegion) as UEObject)?.GetProp(PK.Zone) as UEObject;
            // old.z not being at least 0 also admits NaN, not only negative values.
            if(UEInterpreter.ClassIsA(actor.Class,"PlayerPawn")&&UEInterpreter.ToBool(f?.GetProp(PK.bWaterZone)) && !(old.z>=0))
            {
            // The old velocity is damped by 1 - t·ZoneFluidFriction of the foot zone before
            // gravity is added.
            X87Ext decay=SwR(SwX(1f)-SwR(t*SwX(UEInterpreter.AsFloat(f!.GetProp(PK.ZoneFluidFriction)))));
            float xValue=SwF(decay*SwX(old.x)), yValue=SwF(decay*SwX(old.y));
            float old_z=SwF(decay*SwX(old.z));
                // As above, apex only changes the rounding order of the same gravity step.
                float zValue=apex?F(grav.z,1f,accel.z,old_z):SwF(SwX(old_z)+SwR(SwR(SwR(SwX(grav.z)+SwX(accel.z))*SwX(0.5f))*t));
                return new UEVector(F(grav.x,1f,accel.x,xValue),F(grav.y,1f,accel.y,yValue),zValue);
            }
            return null;
    }

}
