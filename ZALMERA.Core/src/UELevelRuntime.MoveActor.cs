using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZALMERA.Core;
using UELib;
using UELib.Core;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    /// <summary>
    /// AActor::FarMoveActor — the teleport shape with no swept test.
    ///
    /// It removes the actor from the world hash, finds a spot at the destination
    /// (when collidable) with FindSpot, checks encroachment against that location
    /// (when not a test), drops the actors standing on it, writes the location,
    /// re-adds the hash node and updates the zone.
    /// </summary>
    public bool FarMove(UEInterpreter interp, UEObject actor, UEVector newLoc, bool bTest = false, bool bNoCheck = false)
    {
        if (UEInterpreter.ToBool(actor.GetProp(PK.bStatic)) || !UEInterpreter.ToBool(actor.GetProp(PK.bMovable))) return false;
        // The actor stays out of the hash while FindSpot and the encroachment test run. The
        // finally block puts it back on every early return and on the exception. The added flag
        // stops a second insert.
        HashRemoveActor(actor);
        var added = false;
        try
        {
            if (!bNoCheck && (UEInterpreter.ToBool(actor.GetProp(PK.bCollideWorld)) ||
                              UEInterpreter.ToBool(actor.GetProp(PK.bCollideWhenPlacing))))
            {
                if (Bsp == null)
                    throw new System.NotSupportedException(
                        $"FarMoveActor FindSpot without a world model actor={actor.GetProp(PK.Name)}");
                var adjusted = newLoc;
                // A failed FindSpot returns false with Location untouched. A successful one may
                // shift the destination, and every later step uses the shifted point.
                if (!FindSpot(GetCylinderExtent(actor), ref adjusted, true))
                {
                    Log($"far_move_findspot_fail actor={actor.GetProp(PK.Name)} " +
                        $"class={actor.Class?.Name} location={newLoc}");
                    return false;
                }
                if (adjusted != newLoc)
                    Log($"far_move_findspot_adjust actor={actor.GetProp(PK.Name)} " +
                        $"from={newLoc} to={adjusted}");
                newLoc = adjusted;
            }
            // Encroachment uses the adjusted spot and the current Rotation. A test or bNoCheck
            // move skips it.
            if (!bTest && !bNoCheck &&
                CheckEncroachment(interp, actor, newLoc, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), true))
                return false;
            // Teleporting out from under a base breaks the standing contact too.
            if (!bTest && UEInterpreter.ToInt(actor.GetProp(PK.StandingCount)) != 0)
                foreach (var other in Actors.ToArray())
                    if (other != null && ReferenceEquals(other.GetProp(PK.Base) as UEObject, actor))
                        SetBase(interp, other, null, true);
            if (!bTest)
            {
                // bJustTeleported is set only for a real move, never for a test.
                actor.Props["bJustTeleported"] = true;
            }
            actor.Props["Location"] = newLoc;
            // OldLocation is set equal to Location, so the teleport leaves no displacement between
            // the two.
            actor.Props["OldLocation"] = newLoc;
            HashAddActor(actor);
            added = true;
            SetActorZone(interp, actor, UEInterpreter.AsVector3(actor.GetProp(PK.Location)), bTest, false);
            return true;
        }
        finally
        {
            if (!added) HashAddActor(actor);
        }
    }

    /// <summary>
    /// AActor::CheckEncroachment against an explicit (location, rotation) pose.
    /// </summary>
    public bool CheckEncroachment(UEInterpreter interp, UEObject actor, UEVector testLoc, UERotator testRot, bool bTouchActors)
    {
        var collidable = UEInterpreter.ToBool(actor.GetProp(PK.bCollideActors)) || UEInterpreter.ToBool(actor.GetProp(PK.bBlockActors)) ||
                         UEInterpreter.ToBool(actor.GetProp(PK.bBlockPlayers));
        var isMover = UEBlocking.IsBrush(actor) && !UEInterpreter.ToBool(actor.GetProp(PK.bStatic));
        // Shipped: `if (!(bCollideActors || bBlockActors || bBlockPlayers || (IsA(Mover) && !bStatic))) return 0;`
        if (!collidable && !isMover) return false;
        var candidates = ActorEncroachmentOverlaps(actor, testLoc, testRot);
        var levelInfo = interp.GetLevelInfo();
        if (candidates.Count > 0)
        {
            var keys = new List<string>();
            foreach (var c in candidates) keys.Add($"{c.GetProp(PK.Name)}");
            Log($"encroach_candidates actor={actor.GetProp(PK.Name)} " +
                $"order=[{string.Join(",", keys)}]");
        }
        // The first blocking candidate whose EncroachingOn returns true ends the test. Later
        // candidates get no events, and the untouch and touch passes never run.
        foreach (var other in candidates)
        {
            // Shipped: `if (Target != this && Target != Level && Target->IsBlockedBy(this))`.
            if (ReferenceEquals(other, actor) || ReferenceEquals(other, levelInfo) ||
                !IsBlockedByActor(actor, other)) continue;
            var bOtherMover = UEBlocking.IsBrush(other) && !UEInterpreter.ToBool(other.GetProp(PK.bStatic));
            if (isMover && !bOtherMover)
            {
                // A blocked mover first tries to push the thing out of the way
                // (MoveSmooth of its delta, rolled back when still overlapping).
                var oldLoc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
                // Push delta example: a mover at (0,0,0) tested at (10,0,0) pushes the other actor
                // by (10,0,0).
                var delta = new UEVector(testLoc.x - oldLoc.x, testLoc.y - oldLoc.y, testLoc.z - oldLoc.z);
                MoveSmooth(interp, other, delta);
                // A push that clears the overlap means this candidate does not encroach, and
                // EncroachingOn is not called for it.
                if (!ActorEncroachmentOverlaps(actor, testLoc, testRot).Contains(other)) continue;
                // the push failed: push it back from the test location and let
                // EncroachingOn decide
                actor.Props["Location"] = testLoc;
                MoveSmooth(interp, other, new UEVector(-delta.x, -delta.y, -delta.z));
                actor.Props["Location"] = oldLoc;
            }
            if (GuardResult(() => UEInterpreter.ToBool(UELifecycle.CallEventResult(interp, actor, "EncroachingOn", other)),
                    "EncroachingOn"))
                return true;
        }
        // Stale touches are dropped before new ones are added, so an actor still overlapping is
        // not untouched and re-touched.
        if (bTouchActors)
        {
            foreach (var touching in actor.TouchList())
                if (touching != null && !IsOverlapping(actor, touching))
                    UnTouchActor(interp, actor, touching);
        }
        // This pass runs only when nothing encroached. Non-blocking candidates are touched, but
        // only with bTouchActors. Blocking ones always get EncroachedBy.
        foreach (var other in candidates)
        {
            // Shipped: `if (Target != this && Target != Level) {
            //              if (!IsBlockedBy(Target)) { if (bTouchActors) Target->Touch }
            //              else Target->EncroachedBy(Actor); }`
            if (ReferenceEquals(other, actor) || ReferenceEquals(other, levelInfo)) continue;
            if (!IsBlockedByActor(actor, other))
            {
                if (bTouchActors) TouchActor(interp, actor, other);
            }
            else
                UELifecycle.CallEvent(interp, other, "EncroachedBy", actor);
        }
        return false;
    }

    /// <summary>Whether shipped would return 0 from AActor::MoveActor before reading any geometry or movement state.</summary>
    private static bool MoveActorRefuses(UEObject actor) =>
        UEInterpreter.ToBool(actor.GetProp(PK.bStatic)) || !UEInterpreter.ToBool(actor.GetProp(PK.bMovable));

    /// <summary>
    /// Whether every component of the delta is below 0.0001 in size.
    /// </summary>
    private static bool IsTinyMoveDelta(UEVector delta) =>
        System.Math.Abs(delta.x) < 0.0001f && System.Math.Abs(delta.y) < 0.0001f && System.Math.Abs(delta.z) < 0.0001f;

    /// <summary>
    /// The end of the sweep: the centre plus `Delta + Direction*Padding`.
    /// </summary>
    internal static UEVector MoveSweepEnd(UEVector centre, UEVector delta, UEVector dir, float pad) =>
        centre + (delta + dir * pad);

    /// <summary>AActor::MoveActor.</summary>
    public bool MoveActor(UEInterpreter interp, UEObject actor, UEVector delta, UERotator newRot, bool bTest,
        bool bIgnorePawns, bool bIgnoreBases, bool bNoFail, UELevelRuntime.MoveCheck callerHit = null)
    {
        if (MoveActorRefuses(actor)) return false;

        var oldRot = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
        var standing = UEInterpreter.ToInt(actor.GetProp(PK.StandingCount));
        var isMover = UEBlocking.IsBrush(actor) && !UEInterpreter.ToBool(actor.GetProp(PK.bStatic));
        // The shortcut is taken when the rotation is unchanged, or when nothing stands on the
        // actor and it is not a mover. A mover or a carrier that only turns takes the full path.
        // The tiny delta itself is dropped: a (0.00005,0,0) move returns true without moving.
        if (IsTinyMoveDelta(delta) && (SameRotator(oldRot, newRot) || (standing == 0 && !isMover)))
        {
            // The degenerate path still writes Rotation, with no zone update.
            if (!SameRotator(oldRot, newRot)) actor.Props["Rotation"] = newRot;
            return true;
        }

        var oldLocation = UEInterpreter.AsVector3(actor.GetProp(PK.Location));

        var (deltaSize, direction) = MoveActorDirection(delta);
        var hitPadding = isMover ? 0f : 2f;
        var hits = new List<MoveHit>();
        var time = 1f;
        var normal = UEVector.zero;
        UEObject hitActor = null;
        var hitNode = -1;
        var hitLocation = UEVector.zero;
        var hasBlockingHit = false;
        var hitAnything = false;

        var movesWorld = UEInterpreter.ToBool(actor.GetProp(PK.bCollideWorld));
        var movesActors = UEInterpreter.ToBool(actor.GetProp(PK.bCollideActors));
        // A zero delta skips the sweep entirely. A rotation-only change then meets no hits.
        if ((movesActors || movesWorld) && (delta.x != 0 || delta.y != 0 || delta.z != 0))
        {
            var (boxMin, boxMax) = HashBoxOf(actor);
            var queryCenter = new UEVector((boxMin.x + boxMax.x) * 0.5f, (boxMin.y + boxMax.y) * 0.5f,
                (boxMin.z + boxMax.z) * 0.5f);
            var queryExtent = new UEVector((boxMax.x - boxMin.x) * 0.5f, (boxMax.y - boxMin.y) * 0.5f,
                (boxMax.z - boxMin.z) * 0.5f);
            // A mover's query box shrinks by 0.51 per axis, so geometry just touching the brush
            // bounds is not a hit. A half extent of 64 becomes 63.49.
            if (isMover) queryExtent = new UEVector(queryExtent.x - 0.51f, queryExtent.y - 0.51f, queryExtent.z - 0.51f);

            // Sweep end example: centre (0,0,0), delta (100,0,0), direction (1,0,0), padding 2
            // gives (102,0,0). Movers use no padding.
            var holdEnd = MoveSweepEnd(queryCenter, delta, direction, hitPadding);
            CollectMoveHits(actor, queryCenter, holdEnd, queryExtent, movesWorld, movesActors, hits);

            // Only an actor that blocks uses the hits to stop. A non-blocker keeps time 1 but
            // still touches everything it swept.
            if (movesWorld || UEInterpreter.ToBool(actor.GetProp(PK.bBlockActors)) ||
                UEInterpreter.ToBool(actor.GetProp(PK.bBlockPlayers)))
            {
                // The first blocking hit in list order sets the stop. The touch pass below stops
                // at that fraction, so both read the list in the same order.
                foreach (var hit in hits)
                {
                    // bIgnorePawns skips the non-static pawns and decorations.
                    if (bIgnorePawns && !UEInterpreter.ToBool(hit.Actor.GetProp(PK.bStatic)) &&
                        (UEInterpreter.ClassIsA(hit.Actor.Class, "Pawn") ||
                         UEInterpreter.ClassIsA(hit.Actor.Class, "Decoration")))
                        continue;
                    if (bIgnoreBases && IsBasedOn(actor, hit.Actor)) continue;
                    // Actors standing on this one are never hits, because they are carried with
                    // it.
                    if (IsBasedOn(hit.Actor, actor)) continue;

                    hitAnything = true;
                    if (hit.Blocking)
                    {
                        time = hit.Fraction;
                        normal = hit.Normal;
                        hitActor = hit.Actor;
                        hitNode = hit.Node;
                        hitLocation = hit.Location;
                        hasBlockingHit = true;
                        break;
                    }
                }
            }
        }

        var hitDelta = delta;
        if (time < 1f && !bNoFail)
        {
            // --- The shipped rebase ---------------------------------------------
            if (!MoveActorRebase(hitPadding, deltaSize, time, delta, out time, out hitDelta))
            {
                actor.Props["_lastMoveNormal"] = normal;
                actor.Props["_lastMoveFraction"] = 0f;
                actor.Props["_lastMoveActor"] = hitActor;
                actor.Props["_lastMoveNode"] = hitNode;
                actor.Props["_lastMoveHitLocation"] = hitLocation;
                callerHit?.Set(0f, normal, hitActor, hitNode, hitLocation);
                return false;
            }
        }

        actor.Props["_lastMoveNormal"] = normal;
        // A move with no blocking hit reports fraction 1, node -1 and a zero hit location.
        actor.Props["_lastMoveFraction"] = hasBlockingHit ? time : 1f;
        actor.Props["_lastMoveActor"] = hitActor;
        actor.Props["_lastMoveNode"] = hasBlockingHit ? hitNode : -1;
        actor.Props["_lastMoveHitLocation"] = hasBlockingHit ? hitLocation : UEVector.zero;
        callerHit?.Set(hasBlockingHit ? time : 1f, normal, hitActor, hasBlockingHit ? hitNode : -1,
            hasBlockingHit ? hitLocation : UEVector.zero);

        // With bNoFail the full delta is applied even through a blocking hit.
        var moveDelta = hasBlockingHit && !bNoFail ? hitDelta : delta;

        // --- Standing contacts ---------------------------------------------------
        // Every actor based on this one is carried along: its own Location moves by
        // the same delta and, when this actor turned, it orbits with the carrier and
        // its Rotation turns the same yaw — for a pawn, its view with it.
        if (standing > 0 && !bTest)
        {
            var yawDelta = newRot.Yaw - oldRot.Yaw;
            var orbited = !SameRotator(oldRot, newRot);
            foreach (var based in Actors.ToArray())
            {
                if (based == null || based.Destroyed) continue;
                if (!ReferenceEquals(based.GetProp(PK.Base) as UEObject, actor)) continue;
                var basedDelta = moveDelta;
                var basedRot = UEInterpreter.AsRotator(based.GetProp(PK.Rotation));
                var newBasedRot = basedRot;
                if (orbited)
                {
                    var fromBased = oldLocation - UEInterpreter.AsVector3(based.GetProp(PK.Location));
                    // The orbit angle drops the low two bits of each yaw while the rider's
                    // Rotation turns by the full difference. For old yaw 1 and new yaw 6, the
                    // orbit uses 4 - 0 = 4 but the rider turns by 5.
                    basedDelta += fromBased - OrbitTransform(fromBased, (newRot.Yaw & 0xfffc) - (oldRot.Yaw & 0xfffc));
                    newBasedRot = new UERotator(basedRot.Pitch, basedRot.Yaw + yawDelta, basedRot.Roll);
                }
                // Each rider is moved before the carrier's own encroachment test and before the
                // carrier's Location changes, and the result is ignored. If the carrier is then
                // refused, its riders stay where they were moved. bIgnoreBases is true so the
                // rider does not count its carrier as a hit.
                MoveActor(interp, based, basedDelta, newBasedRot,
                    false, false, true, false);
                if (orbited && UEInterpreter.ClassIsA(based.Class, "Pawn"))
                {
                    var vr = UEInterpreter.AsRotator(based.GetProp(PK.ViewRotation));
                    based.Props["ViewRotation"] = new UERotator(vr.Pitch, vr.Yaw + yawDelta, vr.Roll);
                }
            }
        }

        // The actor is unhashed for the encroachment test and re-added before the
        // bump and touch events are dispatched.
        HashRemoveActor(actor);
        // Pawns never run the encroachment test. Others test at the new location with newRot. A
        // refusal leaves Location and Rotation unwritten, but the riders have already moved.
        if (!bTest && !bNoFail && !UEInterpreter.ClassIsA(actor.Class, "Pawn") &&
            CheckEncroachment(interp, actor,
                UEInterpreter.AsVector3(actor.GetProp(PK.Location)) + moveDelta, newRot, false))
        {
            HashAddActor(actor);
            return false;
        }

        actor.Props["Location"] = UEInterpreter.AsVector3(actor.GetProp(PK.Location)) + moveDelta;
        actor.Props["Rotation"] = newRot;

        HashAddActor(actor);

        if (!bTest)
        {
            DispatchBump(interp, actor, hitActor);
            // Every nonblocking hit before the blocking one is touched; an actor
            // blocking both actors and players that hit nothing touches nothing.
            var skippedTouches = !hitAnything &&
                UEInterpreter.ToBool(actor.GetProp(PK.bBlockActors)) &&
                UEInterpreter.ToBool(actor.GetProp(PK.bBlockPlayers));
            if (!skippedTouches)
            {
                foreach (var hit in hits)
                {
                    // Only non-blocking hits strictly before the blocking fraction are touched.
                    if (hasBlockingHit && hit.Fraction >= time) break;
                    if (hit.Actor == null || hit.Blocking || IsBasedOn(hit.Actor, actor) ||
                        (bIgnoreBases && IsBasedOn(actor, hit.Actor))) continue;
                    TouchActor(interp, actor, hit.Actor);
                }
            }

            foreach (var touching in actor.TouchList())
                if (touching != null && !IsOverlapping(actor, touching))
                    UnTouchActor(interp, actor, touching);
        }

        // The zone is updated on test moves too, because bTest is passed through.
        SetActorZone(interp, actor, UEInterpreter.AsVector3(actor.GetProp(PK.Location)), bTest, false);
        // The result is the hit fraction, not whether Location changed. With bNoFail a blocking
        // hit at fraction 0 still applies the full delta and returns false.
        return time > 0;
    }

    /// <summary>
    /// UActor::execMoveSmooth clears bJustTeleported before calling the object function.
    /// Calls from ordinary movement code enter AActor::MoveSmooth without that wrapper.
    /// </summary>
    public bool ExecMoveSmooth(UEInterpreter interp, UEObject actor, UEVector delta)
    {
        // Only this entry clears bJustTeleported. CheckEncroachment's push calls MoveSmooth
        // directly and leaves the flag as it is.
        actor.Props["bJustTeleported"] = false;
        return MoveSmooth(interp, actor, delta);
    }

    /// <summary>AActor::MoveSmooth: move along a wall.</summary>
    public bool MoveSmooth(UEInterpreter interp, UEObject actor, UEVector delta)
    {
        var m = new MoveCheck();
        var ok = MoveActor(interp, actor, delta, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, m);
        var first = m.Time;
        if (first < 1)
        {
            var wallAngle = m.Normal;
            // The remainder is the delta without its wall-normal part, scaled by the unused
            // fraction. Delta (10,10,0), normal (-1,0,0), first 0.5 gives (0,5,0).
            var dot = wallAngle.x * delta.x + delta.y * wallAngle.y + delta.z * wallAngle.z;
            var remainder = (delta - wallAngle * dot) * (1f - first);
            // The slide only happens when the remainder does not point back against the original
            // delta.
            if (delta.x * remainder.x + delta.z * remainder.z + delta.y * remainder.y >= 0)
            {
                // The direction is taken from the original delta before the remainder is changed
                // by the second wall.
                var deltaDir = delta.normalized;
                UELifecycle.CallEvent(interp, actor, "HitWall", wallAngle, m.Actor);
                MoveActor(interp, actor, remainder, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, m);
                if (m.Time < 1)
                {
                    var slide = m.Normal;
                    TwoWallAdjust(deltaDir, ref remainder, slide, wallAngle, m.Time);
                    MoveActor(interp, actor, remainder, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, m);
                }
            }
        }
        // Only the first move's result is returned. The slides do not change it.
        return ok;
    }

    // ====================================================================
    //  Level-frame readers
    // ====================================================================

    #region Level-frame readers

    /// <summary>
    /// The overlap test used by CheckEncroachment — shipped computes it from the
    /// two COLLISION radii and heights, not the drawn ones.
    /// </summary>
    public static bool IsOverlapping(UEObject a, UEObject b)
    {
        // No overlap for a brush or for the actor's own level.
        if (UEBlocking.IsBrush(a) || UEBlocking.IsBrush(b)) return false;
        if (ReferenceEquals(b, a.GetProp(PK.Level))) return false;
        return CylindersOverlap(UEInterpreter.AsVector3(a.GetProp(PK.Location)),
            UEInterpreter.AsFloat(a.GetProp(PK.CollisionRadius)), UEInterpreter.AsFloat(a.GetProp(PK.CollisionHeight)),
            UEInterpreter.AsVector3(b.GetProp(PK.Location)),
            UEInterpreter.AsFloat(b.GetProp(PK.CollisionRadius)), UEInterpreter.AsFloat(b.GetProp(PK.CollisionHeight)));
    }

    /// <summary>
    /// The cylinder overlap test in x87 extended precision: the squared XY distance
    /// against the squared radius sum, then the squared Z distance against the
    /// squared height sum.
    /// </summary>
    public static bool CylindersOverlap(UEVector la, float ra, float ha, UEVector lb, float rb, float hb)
    {
        static X87Ext Sub(float x, float y) => X87Ext.Round64(X87Ext.From(x) - X87Ext.From(y));
        static X87Ext Sq(X87Ext v) => X87Ext.Round64(v * v);
        var dx = Sub(la.x, lb.x);
        var dy = Sub(la.y, lb.y);
        var radSum = X87Ext.Round64(X87Ext.From(rb) + X87Ext.From(ra));
        // Each step rounds to 64 bits, and the comparison is strict. Radii 10 and 10 with dx 20
        // give 400 against 400, which is not an overlap.
        if (X87Ext.Round64(Sq(dy) + Sq(dx)).CompareTo(Sq(radSum)) >= 0) return false;
        var dz = Sub(la.z, lb.z);
        var heightSum = X87Ext.Round64(X87Ext.From(hb) + X87Ext.From(ha));
        // The Z test is reached only when the XY circles overlap, and it is strict in the same
        // way.
        return Sq(dz).CompareTo(Sq(heightSum)) < 0;
    }

    #endregion

    // ------------------------------------------------------------------
    //  Mover surfaces as a buildable unit
    // ------------------------------------------------------------------

    /// <summary>
    /// Every mover in the world and the surfaces each one contributes: the polys of
    /// its brush, posed at the key chosen by BrushRaytraceKey, with the brush's
    /// lightmaps and light bits appended and every node in the mover's zone.
    /// Movers without a brush, without polys, with a scale other than ±1 or with a
    /// sheer are reported as problems and skipped.
    /// </summary>
    public UEMoverGeometry BuildMoverGeometry(Func<UEObject, int> zoneOf)
    {
        var geo = new UEMoverGeometry();
        var verts = new List<UEVector>(); var baseOfVert = new List<UEVector>();
        var norms = new List<UEVector>(); var normOfNorm = new List<UEVector>();
        var lists = new List<int>(); var surfs = new List<StaticSurface>(); var nodes = new List<StaticNode>();
        var maps = new List<StaticLightMap>(); var bits = new List<byte>(); var lightActors = new List<int>();
        var moverOfNodeList = new List<int>();
        var movers = new List<UEObject>();
        foreach (var a in Actors)
            if (a != null && !a.Destroyed && UEInterpreter.ClassIsA(a.Class, "Mover")) movers.Add(a);
        // Movers are sorted stably by MoverBuildOrder, with ties kept in Actors order. Every node,
        // surface and lightmap index below depends on this order.
        movers = movers.Select((a, i) => (a, i)).OrderBy(t => MoverBuildOrder(t.a)).ThenBy(t => t.i).Select(t => t.a).ToList();
        foreach (var mover in movers)
        {
            var name = mover.GetProp(PK.Name)?.ToString();
            if (mover.GetProp(PK.Brush) is not UEModelRef)
            { geo.Problems.Add(name + ": the mover has no brush (Brush)"); continue; }
            var model = BrushModelOf(mover);
            var polys = model.ParseTables.PolysRef;
            if (polys <= 0) { geo.Problems.Add(name + ": the brush has no UPolys — the brush node branch is not ported"); continue; }
            // These per-mover fields are set before any poly of this mover is transformed.
            BrushMainScale = BrushScaleOf(mover, "MainScale");
            // A scale of -1 passes, so a mirrored brush is built. Any magnitude more than 1e-6
            // away from 1 is skipped.
            if (Math.Abs(Math.Abs(BrushMainScale.x) - 1f) > 1e-6f ||
                Math.Abs(Math.Abs(BrushMainScale.y) - 1f) > 1e-6f ||
                Math.Abs(Math.Abs(BrushMainScale.z) - 1f) > 1e-6f)
            { geo.Problems.Add($"{name}: MainScale=({BrushMainScale.x},{BrushMainScale.y},{BrushMainScale.z}) — |s|≠1 not ported"); continue; }
            if (BrushCoords.SnapSheer(BrushSheerOf(mover, "MainScale")) != 0 ||
                BrushCoords.SnapSheer(BrushSheerOf(mover, "PostScale")) != 0)
            { geo.Problems.Add($"{name}: sheer — the base-pose texel basis with a sheer is not ported"); continue; }
            var polyList = HeadlessBspModel.ReadPolys(_brushMapPath, polys);
            var baseMap = model.BuildStaticGeometry();
            var parsedLight = model.ParseTables.LightBits ?? Array.Empty<byte>();
            var parsedActors = model.ParseTables.Lights ?? Array.Empty<int>();
            var key = UEInterpreter.ToInt(mover.GetProp("BrushRaytraceKey"));
            var basePos = UEInterpreter.AsVector3(mover.GetProp(PK.BasePos));
            var baseRot = UEInterpreter.AsRotator(mover.GetProp(PK.BaseRot));
            var keyPos = KeyVector(mover, "KeyPos", key);
            var keyRot = KeyRotator(mover, "KeyRot", key);
            brushPrePivot = UEInterpreter.AsVector3(mover.GetProp(PK.PrePivot));
            brushPostScale = BrushScaleOf(mover, "PostScale");
            // The pose is the base rotation plus the key rotation per component, and the base
            // position plus the key offset.
            axes = UEValue.GetAxes(new UERotator(baseRot.Pitch + keyRot.Pitch, baseRot.Yaw + keyRot.Yaw,
                baseRot.Roll + keyRot.Roll));
            brushOrigin = new UEVector(basePos.x + keyPos.x, basePos.y + keyPos.y, basePos.z + keyPos.z);
            // Lightmap data offsets and light-actor indices are rebased past the earlier movers. A
            // negative LightActors stays -1. With 300 bytes already present, DataOffset 40 becomes
            // 340.
            var firstMap = maps.Count; var firstBit = bits.Count; var firstActor = lightActors.Count;
            foreach (var map in baseMap.LightMaps)
                maps.Add(new StaticLightMap(map.DataOffset + firstBit, map.Pan, map.UClamp, map.VClamp,
                    map.UScale, map.VScale, map.LightActors < 0 ? -1 : map.LightActors + firstActor));
            bits.AddRange(parsedLight); lightActors.AddRange(parsedActors);
            var zone = zoneOf(mover);
            var specialLit = UEInterpreter.ToBool(mover.GetProp(PK.bSpecialLit));
            var m = new UEMoverGeometry.Mover
            {
                Actor = mover, FirstNode = nodes.Count, FirstLightMap = firstMap,
                LightMapCount = baseMap.LightMaps.Length,
            };
            // polyOffset counts skipped degenerate polys too, so PolyOfSurf holds each surface's
            // index in the brush's poly list.
            var polyOffset = -1;
            foreach (var p in polyList)
            {
                polyOffset++;
                if (p.Vertices == null || p.Vertices.Length < 3) continue;
                geo.PolyOfSurf.Add(polyOffset);
                // A poly has a lightmap only if iBrushPoly indexes this mover's own maps. The
                // stored index is then offset by firstMap.
                var hasMap = p.iBrushPoly >= 0 && p.iBrushPoly < baseMap.LightMaps.Length;
                if (hasMap) geo.PolysWithLightmap++; else geo.PolysWithoutLightmap++;
                // Each surface stores its base point before its vertices. baseOfVert runs parallel
                // to verts and keeps the unscaled points.
                var firstVertex = verts.Count; verts.Add(ScaleBrushVertex(p.Base)); baseOfVert.Add(p.Base);
                // Each surface gets three vectors in order: normal, U, then V. normOfNorm holds
                // their unscaled forms.
                var nIndex = norms.Count; norms.Add(ScaleBrushNormal(p.Normal)); normOfNorm.Add(p.Normal);
                var uIndex = norms.Count; norms.Add(ScaleBrushVector(p.TextureU)); normOfNorm.Add(p.TextureU);
                var vIndex = norms.Count; norms.Add(ScaleBrushVector(p.TextureV)); normOfNorm.Add(p.TextureV);
                surfs.Add(new StaticSurface(p.Texture?.Path ?? "None",
                    SurfacePan.MoverSurfaceFlags(p.PolyFlags, specialLit),
                    firstVertex, nIndex, uIndex, vIndex, hasMap ? p.iBrushPoly + firstMap : -1,
                    p.iBrushPoly, p.PanU, p.PanV, 0));
                var firstList = lists.Count;
                foreach (var v in p.Vertices) { lists.Add(verts.Count); verts.Add(ScaleBrushVertex(v)); baseOfVert.Add(v); }
                // The plane distance is the dot of the scaled normal with the first scaled vertex.
                var normal = norms[nIndex]; var first = verts[lists[firstList]];
                nodes.Add(new StaticNode(surfs.Count - 1, firstList, p.Vertices.Length, 0, normal,
                    normal.x * first.x + normal.y * first.y + normal.z * first.z, zone, zone, -1));
                // MoverOfNode runs parallel to nodes and holds the mover's index in geo.Movers,
                // which is taken before that mover is added.
                moverOfNodeList.Add(geo.Movers.Count);
            }
            m.NodeCount = nodes.Count - m.FirstNode;
            geo.Movers.Add(m);
        }
        geo.Geometry = new StaticGeometry(surfs.ToArray(), nodes.ToArray(), verts.ToArray(), norms.ToArray(),
            lists.ToArray(), new int[lists.Count], maps.ToArray(), null, lightActors.ToArray(),
            LatestWorldStatic?.Geometry?.ZoneActorExports);
        geo.LightBits = bits.ToArray(); geo.LocalOfPoint = baseOfVert.ToArray();
        geo.LocalOfVector = normOfNorm.ToArray(); geo.MoverOfNode = moverOfNodeList.ToArray();
        return geo;
    }

    /// <summary>
    /// The mover lightmap table for the level that is shown — null before the
    /// world, frame and BSP are there, and rebuilt when the shown world changes.
    /// </summary>
    public UEMoverLightmaps MoverLightmaps
    {
        get
        {
            UECoreOwner.Check("UELevelRuntime.MoverLightmaps");
            var world = LatestWorldStatic;
            if (world?.Geometry == null || LatestFrame == null || Bsp == null) return null;
            // The cache is keyed only on the world reference. A new LatestFrame with the same
            // world keeps the old table.
            if (_moverLightmaps != null && ReferenceEquals(_moverLightmapsWorld, world))
                return _moverLightmaps;
            _moverLightmaps = new UEMoverLightmaps(this, LatestFrame);
            _moverLightmapsWorld = world;
            return _moverLightmaps;
        }
    }
    #region Movement and walking
    // ====================================================================
    //  Movement and walking
    // ====================================================================

    static int CalcMoveFlags(UEObject pawn)
    {
        var f = 0;
        if (UEInterpreter.ToBool(pawn.GetProp(PK.bCanWalk))) f |= 1;
        if (UEInterpreter.ToBool(pawn.GetProp(PK.bCanFly))) f |= 2;
        if (UEInterpreter.ToBool(pawn.GetProp(PK.bCanSwim))) f |= 4;
        if (UEInterpreter.ToBool(pawn.GetProp(PK.bCanJump))) f |= 8;
        if (UEInterpreter.ToBool(pawn.GetProp(PK.bCanOpenDoors))) f |= 16;
        if (UEInterpreter.ToBool(pawn.GetProp(PK.bCanDoSpecial))) f |= 32;
        if (UEInterpreter.ToBool(pawn.GetProp(PK.bIsPlayer))) f |= 64;
        return f;
    }

    /// <summary>
    /// ANavigationPoint::CanMoveTo: a predicate over DIRECT reachability only, through
    /// the ReachSpecs listed in the start point's PathLists[0..15] tables. Returning
    /// false therefore does not mean unreachable through an intermediate point.
    /// </summary>
    public bool CanMoveTo(UEInterpreter interp, UEObject pawn, UEObject start, UEObject target)
    {
        // A null argument shows a defective caller: execactorReachable rejects it
        // before the call.
        if (pawn == null || start == null || target == null)
            throw new System.IO.InvalidDataException(
                $"CanMoveTo called with a null argument " +
                $"(pawn={pawn?.GetProp(PK.Name)}, start={start?.GetProp(PK.Name)}, " +
                $"target={target?.GetProp(PK.Name)}) — the shipped caller " +
                "execactorReachable rejects null BEFORE the call");
        // Without a loaded world there is no ReachSpecs table to read, and "unreachable"
        // would not be a true answer.
        if (ReachSpecs == null)
            throw new System.IO.InvalidDataException(
                "CanMoveTo without a ReachSpecs table: the Core world is not loaded. " +
                "Shipped reads level->ReachSpecs unconditionally, so \"unreachable\" here " +
                "would substitute a normal game answer for an unloaded world");
        // Shipped reads the pawn's COLLISION size, not the cylinder test's.
        var radius = (int)Math.Round(UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionRadius)), MidpointRounding.ToEven);
        var height = (int)Math.Round(UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionHeight)), MidpointRounding.ToEven);
        var flags = CalcMoveFlags(pawn);
        var startLoc = UEInterpreter.AsVector3(start.GetProp(PK.Location));
        var targetLoc = UEInterpreter.AsVector3(target.GetProp(PK.Location));

        // PathLists[0..15]: fixed 16-slot tables, -1 terminated.
        foreach (var listName in PathListNames)
        {
            if (start.GetProp(listName) is not IList list)
                // A NavigationPoint without its own PathLists is not a loaded
                // navigation point.
                throw new System.IO.InvalidDataException(
                    $"CanMoveTo: {start.GetProp(PK.Name)} has no {listName}[16] — " +
                    "this is not a loaded NavigationPoint");
            // A table of the wrong length is a corrupt decode.
            if (list.Count != 16)
                throw new System.IO.InvalidDataException(
                    $"CanMoveTo: {start.GetProp(PK.Name)}.{listName} has length {list.Count}, " +
                    "while shipped reads exactly 16 elements at fixed offsets");
            for (var i = 0; i < 16; i++)
            {
                var reachIndex = UEInterpreter.ToInt(list[i]);
                // -1 ends a table, and later slots are never read.
                if (reachIndex == -1) break;
                // An out-of-range ReachSpecs index is a corrupt table.
                if (reachIndex < 0 || reachIndex >= ReachSpecs.Count)
                    throw new System.IO.InvalidDataException(
                        $"CanMoveTo: {start.GetProp(PK.Name)}.{listName}[{i}]={reachIndex} " +
                        $"outside ReachSpecs[{ReachSpecs.Count}]");
                var spec = ReachSpecs[reachIndex];
                // A spec with end 0 is skipped, not resolved.
                if (spec.EndExport == 0) continue;
                if (!ActorsByExport.TryGetValue(spec.EndExport, out var end))
                    throw new System.IO.InvalidDataException(
                        $"CanMoveTo: ReachSpec[{reachIndex}] with end {spec.EndExport} " +
                        "does not resolve to an actor — the actor graph is incomplete");
                if (!ReferenceEquals(end, target)) continue;
                // The pawn must fit within the spec's size on both axes.
                if (radius > spec.CollisionRadius || height > spec.CollisionHeight) continue;
                // The spec's flags must be a subset of the pawn's. Spec 9 against pawn flags 1
                // gives 1, not 9, so the spec is skipped.
                if ((spec.ReachFlags & flags) != spec.ReachFlags) continue;
                // The trace runs between the two points' locations, not from the pawn's location.
                var hit = SingleLineCheck(interp, pawn, pawn, startLoc, targetLoc, UEVector.zero, 6).Actor;
                if (hit == null) return true;
                // Only a Mover hit can block the path.
                if (!UEInterpreter.ClassIsA(hit.Class, "Mover")) return true;
                // A pawn with bCanOpenDoors passes a blocking mover, unless it is not
                // a player and the door is player-only.
                if (UEInterpreter.ToBool(pawn.GetProp(PK.bCanOpenDoors)))
                {
                    if (UEInterpreter.ToBool(pawn.GetProp(PK.bIsPlayer))) return true; // a player passes a closed door
                    if (!UEInterpreter.ToBool(hit.GetProp(PK.bPlayerOnly))) return true;
                    // an AI and a player-only door -> blocked; keep scanning specs
                }
            }
        }
        // False comes only after every spec in every table has been tried.
        return false;
    }
    #endregion
}
