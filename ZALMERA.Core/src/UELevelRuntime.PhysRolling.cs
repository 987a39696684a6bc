/*
 * Steps two kinds of per-tick actor physics on property bags: keyframed mover interpolation and
 * ground rolling, plus helpers for move direction, padded move fractions, floor probing and the
 * spider floor direction. State is kept in actor.Props and in the zone actor reached through
 * Region. Each pass reads values such as Velocity, Location and PhysAlpha, moves the actor through
 * MoveActor, and writes the results back. Most float arithmetic runs in X87Ext with explicit
 * rounding points, and comparisons go through Fcom flag helpers. PhysRolling and FindNewFloor hand
 * unused time to PhysFalling and pass along the caller's iteration count.
 */
using System;
using System.IO;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    /// <summary>
    /// Advances a keyframed mover by dt. PhysAlpha tracks progress from OldPos/OldRot toward
    /// BasePos+KeyPos[KeyNum] and BaseRot+KeyRot[KeyNum]. The loop spends time until the key is
    /// reached, the mover is blocked, or time runs out, and Velocity is then derived from the net
    /// displacement.
    /// </summary>
    public void PhysMovingBrush(UEInterpreter interp, UEObject actor, float dt)
    {
        var old = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
        // OldLocation is recorded before the idle early return, so every tick's displacement is
        // measured from its starting point.
        actor.Props["OldLocation"] = old;
        if (!UEInterpreter.ToBool(actor.GetProp(PK.bInterpolating)))
        {
            actor.Props["Velocity"] = UEVector.zero;
            if (DetailedJournal)
                Journal?.Invoke($"moving_brush_idle actor={actor.GetProp(PK.Name)} location={old}");
            return;
        }
        float rate = UEInterpreter.AsFloat(actor.GetProp(PK.PhysRate));
        // The key index is clamped to 0..7 before it indexes KeyPos and KeyRot.
        int key = Math.Clamp(UEInterpreter.ToInt(actor.GetProp(PK.KeyNum)), 0, 7);
        if (UETrace.Enabled)
            UETrace.Log($"mover_interp actor={actor.GetProp(PK.Name)} keynum={key} prevkeynum={actor.GetProp(PK.PrevKeyNum)} alpha={actor.GetProp(PK.PhysAlpha)} loc={old}");
        float remaining = dt;
        int guard = 0;
        // guard caps the loop at 64 passes, because a pass after a host-driven move neither
        // finishes nor blocks the mover.
        while (UEInterpreter.ToBool(actor.GetProp(PK.bInterpolating)) && remaining > 0f && guard < 64)
        {
            guard++;
            bool stoppedByHost = false;
            // With bCollideWorld and a zone, the mover first falls under zone gravity. Velocity
            // gains g*remaining, and the trial displacement is the old velocity's part along g
            // times remaining, plus g*remaining²/2. For g=(0,0,-10), v=(3,0,-2) and remaining 0.1:
            // vc=20, inv=0.01, and displacement z is 0.01*20*(-10)*0.1 + 0.005*(-10) = -0.25.
            if (UEInterpreter.ToBool(actor.GetProp(PK.bCollideWorld)) &&
                actor.GetDeclared("Actor", "Region") is UEObject r &&
                r.GetProp(PK.Zone) is UEObject zone)
            {
                var g = UEInterpreter.AsVector3(zone.GetProp(PK.ZoneGravity));
                var v = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
                float vc = g.x * v.x + g.y * v.y + g.z * v.z;
                float inv = 1f / (g.z * g.z + g.y * g.y + g.x * g.x);
                float dd = remaining * remaining * 0.5f;
                actor.Props["Velocity"] = new UEVector(
                    remaining * g.x + v.x, remaining * g.y + v.y, remaining * g.z + v.z);
                var prevLoc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
                var vel = new UEVector(
                    inv * vc * g.x * remaining + dd * g.x,
                    inv * vc * g.y * remaining + dd * g.y,
                    inv * vc * g.z * remaining + dd * g.z);
                var hit = new MoveCheck();
                MoveActor(interp, actor, vel, UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), false, false, false, false, hit);
                // A move that made no progress looks for a base. Otherwise the key and OldPos
                // shift by the distance actually moved, so the interpolation target rides along,
                // and stoppedByHost keeps this pass from ending interpolation.
                if (hit.Time <= 0f)
                {
                    FindBase(interp, actor);
                }
                else
                {
                    var delta = UEInterpreter.AsVector3(actor.GetProp(PK.Location)) - prevLoc;
                    // KeyPos is only shifted when it is a list with an entry at key; OldPos is
                    // shifted regardless.
                    if (actor.GetProp(PK.KeyPos) is System.Collections.IList keys && key < keys.Count)
                        keys[key] = KeyVector(actor, "KeyPos", key) + delta;
                    actor.Props["OldPos"] = UEInterpreter.AsVector3(actor.GetProp(PK.OldPos)) + delta;
                    stoppedByHost = true;
                }
            }
            float alpha = UEInterpreter.AsFloat(actor.GetProp(PK.PhysAlpha));
            // basis is where alpha would land after spending all remaining time at PhysRate. If it
            // passes 1 from below, only the time up to the key is used and the rest carries over.
            // For example, alpha 0.8, rate 2 and remaining 0.2 give basis 1.2, remaining
            // (0.2/0.4)*0.2 = 0.1, and next 1.
            float basis = remaining * rate + alpha;
            float next;
            if (basis <= 1f) { remaining = 0f; next = basis; }
            else if (alpha >= 1f) { remaining = 0f; next = 1f; }
            else { remaining = (basis - 1f) / (basis - alpha) * remaining; next = 1f; }
            // MoverGlideType 1 eases with 3t²-2t³, so 0.5 stays 0.5 and 0.25 becomes 0.15625; any
            // other value moves linearly.
            float glide = UEInterpreter.ToInt(actor.GetProp(PK.MoverGlideType)) == 1
                ? 3f * next * next - 2f * next * next * next : next;
            var basePos = UEInterpreter.AsVector3(actor.GetProp(PK.BasePos));
            var oldPos = UEInterpreter.AsVector3(actor.GetProp(PK.OldPos));
            var baseRot = UEInterpreter.AsRotator(actor.GetProp(PK.BaseRot));
            var oldRot = UEInterpreter.AsRotator(actor.GetProp(PK.OldRot));
            var keyPos = KeyVector(actor, "KeyPos", key);
            var keyRot = KeyRotator(actor, "KeyRot", key);
            // The target is measured from OldPos rather than the current location, so glide is a
            // fraction of the whole segment. Each rotator component is scaled and then rounded to
            // even.
            var target = oldPos + (basePos + keyPos - oldPos) * glide;
            var targetRot = new UERotator(
                oldRot.Pitch + (int)Math.Round((baseRot.Pitch + keyRot.Pitch - oldRot.Pitch) * glide, MidpointRounding.ToEven),
                oldRot.Yaw + (int)Math.Round((baseRot.Yaw + keyRot.Yaw - oldRot.Yaw) * glide, MidpointRounding.ToEven),
                oldRot.Roll + (int)Math.Round((baseRot.Roll + keyRot.Roll - oldRot.Roll) * glide, MidpointRounding.ToEven));
            var current = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
            var hit2 = new MoveCheck();
            // PhysAlpha advances only by the fraction of the step the move completed; a
            // non-movable result leaves it unchanged.
            bool movable = MoveActor(interp, actor, target - current, targetRot, false, false, false, false, hit2);
            var time = hit2.Time;
            if (movable)
                actor.Props["PhysAlpha"] = alpha + (next - alpha) * time;
            // After a host-driven gravity move, neither key completion nor blocking is decided on
            // this pass.
            if (!stoppedByHost)
            {
            // A full move reaches the key only once PhysAlpha hits 1. A full move that leaves
            // alpha short of 1 keeps interpolation on.
            if (time >= 1f)
            {
                if (UEInterpreter.AsFloat(actor.GetProp(PK.PhysAlpha)) >= 1f)
                {
                    actor.Props["bInterpolating"] = false;
                    if (UETrace.Enabled)
                        UETrace.Log($"mover_key_reached actor={actor.GetProp(PK.Name)} keynum={key} loc={actor.GetProp(PK.Location)}");
                    if (UEPlaythroughLog.Enabled)
                        UEPlaythroughLog.Note("mover", $"reached:{actor.GetProp(PK.Name)}:{key}",
                            $"key_reached actor={actor.GetProp(PK.Name)} keynum={key}");
                    UELifecycle.CallEvent(interp, actor, "KeyFrameReached");
                }
            }
            else
            {
                    // Any partial move stops interpolation, and no script event is raised for a
                    // blocked mover here.
                    actor.Props["bInterpolating"] = false;
                    if (UETrace.Enabled)
                        UETrace.Log($"mover_blocked actor={actor.GetProp(PK.Name)} keynum={key} frac={time} loc={actor.GetProp(PK.Location)}");
                    if (UEPlaythroughLog.Enabled)
                        UEPlaythroughLog.Note("mover", $"blocked:{actor.GetProp(PK.Name)}:{key}",
                            $"BLOCKED actor={actor.GetProp(PK.Name)} keynum={key} frac={time}");
                }
            }
        }
        // Velocity comes from the net displacement since old over dt, not from the interpolation
        // math; a dt of 0 gives zero velocity.
        actor.Props["Velocity"] = dt > 0f ? DisplacementVelocityX87(UEInterpreter.AsVector3(actor.GetProp(PK.Location)), old, dt, 2) : UEVector.zero;
        Journal?.Invoke($"moving_brush actor={actor.GetProp(PK.Name)} location={actor.GetProp(PK.Location)} alpha={actor.GetProp(PK.PhysAlpha)} interp={actor.GetProp(PK.bInterpolating)}");
    }

    /// <summary>
    /// Splits a move into (length, unit direction). When every axis is under 0.0001 in magnitude or
    /// NaN, it returns length 0 with the vector unchanged. Other non-finite input uses plain
    /// magnitude. Otherwise the squared length is summed z, y, x and square-rooted in X87Ext before
    /// rounding to float.
    /// </summary>
    internal static (float, UEVector) MoveActorDirection(UEVector d)
    {
        static bool Small(float f) => !(Math.Abs(f) >= 0.0001f);
        if (Small(d.x) && Small(d.y) && Small(d.z))
            return (0f, d);
        if (!float.IsFinite(d.x) || !float.IsFinite(d.y) || !float.IsFinite(d.z))
        {
            float size = d.magnitude;
            return (size, d / size);
        }
        var squared = UEVector.SizeSquared64(d.z, d.y, d.x);
        float length = X87Ext.Sqrt64(X87Ext.From(squared.ToDouble())).ToFloat();
        float inv = 1f / length;
        return (length, new UEVector(d.x * inv, d.y * inv, d.z * inv));
    }

    /// <summary>
    /// Rescales a padded move by fraction = ((pad+dist)*time - pad)/dist. For pad 1, dist 10 and
    /// time 0.5, stored is 0.45 and scaled is delta*0.45. It returns false, with stored 0 and delta
    /// unchanged, when dist is 0 or the fraction is not above 0.0001.
    /// </summary>
    internal static bool MoveActorRebase(float pad, float dist, float time, UEVector delta, out float stored, out UEVector scaled)
    {
        static X87Ext X(float v) => X87Ext.From(v);
        static X87Ext R(X87Ext v) => X87Ext.Round64(v);
        stored = 0f;
        scaled = delta;
        if (dist == 0f)
            return false;
        // Non-finite inputs skip the extended path and evaluate the same formula in float.
        if (!float.IsFinite(pad) || !float.IsFinite(dist) || !float.IsFinite(time) ||
            !float.IsFinite(delta.x) || !float.IsFinite(delta.y) || !float.IsFinite(delta.z))
        {
            float fraction = ((pad + dist) * time - pad) / dist;
            if (!(fraction > 0.0001f))
                return false;
            stored = fraction;
            scaled = delta * fraction;
            return true;
        }
        // Each intermediate passes through Round64 in this grouping; regrouping can change the
        // rounded result.
        var ratio = X87Ext.Div64(R(R(R(X(pad) + X(dist)) * X(time)) - X(pad)), X(dist));
        if (ratio.CompareTo(X(0.0001f)) <= 0)
            return false;
        stored = ratio.ToFloat();
        scaled = new UEVector(R(ratio * X(delta.x)).ToFloat(), R(ratio * X(delta.y)).ToFloat(), R(ratio * X(delta.z)).ToFloat());
        return true;
    }

    /// <summary>
    /// These comparisons read Fcom's flag mask. Bit 0x1 marks less-than, 0x40 marks equal, and
    /// greater-than is neither bit set.
    /// </summary>
    static bool RsLt(X87Ext a, X87Ext b) => (X87Ext.Fcom(a, b) & 1) != 0;
    static bool RsGt(X87Ext a, X87Ext b) => (X87Ext.Fcom(a, b) & 0x41) == 0;
    static bool RsEq(X87Ext a, X87Ext b) => (X87Ext.Fcom(a, b) & 0x40) != 0;
    /// <summary>
    /// True when the absolute value is below 0.0001.
    /// </summary>
    static bool RsTiny(X87Ext v) => RsLt(RsLt(v, SwX(0f)) ? -v : v, SwX(0.0001f));
    static bool RsTiny(UEVector d) => RsTiny(SwX(d.x)) && RsTiny(SwX(d.y)) && RsTiny(SwX(d.z));
    /// <summary>
    /// Throws rather than returning null, so the rolling step cannot proceed without a Region zone.
    /// </summary>
    static UEObject RsZone(UEObject actor) =>
        (actor.GetProp(PK.Region) as UEObject)?.GetProp(PK.Zone) as UEObject
        ?? throw new InvalidDataException($"physRolling/physSpider missing zone actor={actor.GetProp(PK.Name)}");
    void RsMove(UEInterpreter interp, UEObject actor, UEVector delta, UERotator rot, MoveCheck hit) =>
        MoveActor(interp, actor, delta, rot, false, false, false, false, hit);
    UERotator RsRot(UEObject actor, int key) => UEInterpreter.AsRotator(actor.GetProp(key));
    void RsEvent(UEInterpreter interp, UEObject actor, string name) =>
        Guard(() => UELifecycle.CallEvent(interp, actor, name), name);
    /// <summary>
    /// Normal and actor are copied to locals before the guarded HitWall call, so the lambda
    /// receives this hit's values.
    /// </summary>
    void RsHitWall(UEInterpreter interp, UEObject actor, MoveCheck hit)
    {
        var n = hit.Normal; var wall = hit.Actor;
        Guard(() => UELifecycle.CallEvent(interp, actor, "HitWall", n, wall), "HitWall");
    }

    static UEVector RsLoc(UEObject actor) => UEInterpreter.AsVector3(actor.GetProp(PK.Location));
    static UEVector RsVel(UEObject actor) => UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
    static bool RsTeleported(UEObject actor) => UEInterpreter.ToBool(actor.GetProp(PK.bJustTeleported));
    static int RsPhysics(UEObject actor) => UEInterpreter.ToInt(actor.GetProp(PK.Physics));
    /// <summary>
    /// Computes velocity as the displacement since OldLocation over the elapsed time dt -
    /// remaining, so callers keep dt &gt; remaining. With registerZ, x and y use the reciprocal
    /// rounded to float, while z uses it at full X87Ext precision.
    /// </summary>
    static UEVector RsFallVelocity(UEObject actor, float dt, float remaining, bool registerZ)
    {
        var location = RsLoc(actor);
        var oldLocation = UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation));
        var q = X87Ext.Div64(SwX(1), SwR(SwX(dt) - SwX(remaining)));
        if (registerZ)
        {
            float f = q.ToFloat();
            return new(SwF(SwX(f) * SwX(SwF(SwX(location.x) - SwX(oldLocation.x)))),
                       SwF(SwX(f) * SwX(SwF(SwX(location.y) - SwX(oldLocation.y)))),
                       SwF(q * SwR(SwX(location.z) - SwX(oldLocation.z))));
        }
        return new(SwF(SwX(SwF(SwX(location.x) - SwX(oldLocation.x))) * q),
                   SwF(SwX(SwF(SwX(location.y) - SwX(oldLocation.y))) * q),
                   SwF(SwX(SwF(SwX(location.z) - SwX(oldLocation.z))) * q));
    }

    /// <summary>
    /// Rolls an actor along the ground for dt. It applies zone ground and fluid friction to
    /// Velocity, then moves in sub-steps of at most 0.1 s: sliding along walls, probing 16 units
    /// toward gravity for floor, and sliding down slopes the friction cannot hold. Losing the floor
    /// hands leftover time to PhysFalling, and the loop stops once the shared iterations count
    /// reaches 8.
    /// </summary>
    public void PhysRolling(UEInterpreter interp, UEObject actor, float dt, int iterations)
    {
        var zoneActor = RsZone(actor);
        var v = RsVel(actor);
        var vel = v.normalized;
        var acc = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration)).normalized;
        var speed = UEVector.Size64Ext(v.x, v.y, v.z);
        var fdt = SwX(dt);
        var gf = SwX(UEInterpreter.AsFloat(zoneActor.GetProp(PK.ZoneGroundFriction)));
        // Ground friction pulls velocity toward the acceleration direction: v -= (unit(v) -
        // unit(a)) * |v| * dt * ZoneGroundFriction. Each axis keeps its own rounding order.
        float dirY = SwF(SwX(vel.y) - SwX(acc.y));
        float dirX = SwF(SwX(vel.x) - SwX(acc.x));
        float dz0 = SwF(SwX(SwF(SwX(SwF(SwR(SwX(vel.z) - SwX(acc.z)) * speed)) * fdt)) * gf);
        float dyF = SwF(SwX(SwF(SwX(SwF(SwX(dirY) * speed)) * fdt)) * gf);
        float dxF = SwF(SwR(SwR(speed * SwX(dirX)) * fdt) * gf);
        v = new(SwF(SwX(v.x) - SwX(dxF)), SwF(SwX(v.y) - SwX(dyF)), SwF(SwX(v.z) - SwX(dz0)));
        actor.Props["Velocity"] = v;

        var a = UEInterpreter.AsVector3(actor.GetProp(PK.Acceleration));
        // Fluid friction scales velocity by 1 - dt*ZoneFluidFriction before dt*Acceleration is
        // added; dt 0.1 with fluid friction 2 keeps 80% of v.
        var fluidAttenuator = SwR(SwX(1f) - SwR(fdt * SwX(UEInterpreter.AsFloat(zoneActor.GetProp(PK.ZoneFluidFriction)))));
        v = new(SwF(SwX(SwF(fluidAttenuator * SwX(v.x))) + SwX(SwF(fdt * SwX(a.x)))),
                SwF(SwX(SwF(fluidAttenuator * SwX(v.y))) + SwX(SwF(fdt * SwX(a.y)))),
                SwF(SwR(fdt * SwX(a.z)) + SwX(SwF(fluidAttenuator * SwX(v.z)))));
        actor.Props["Velocity"] = v;

        var rawZoneV = UEInterpreter.AsVector3(zoneActor.GetProp(PK.ZoneVelocity));
        // Movement uses velocity plus ZoneVelocity, but only the actor's own velocity is stored.
        var zoneVel = new UEVector(SwF(SwX(rawZoneV.x) + SwX(v.x)), SwF(SwX(rawZoneV.y) + SwX(v.y)), SwF(SwX(rawZoneV.z) + SwX(v.z)));
        actor.Props["OldLocation"] = RsLoc(actor);
        actor.Props["bJustTeleported"] = false;

        var gravity = UEInterpreter.AsVector3(zoneActor.GetProp(PK.ZoneGravity));
        // The probe is 16 units along z: positive when ZoneGravity.z is positive, otherwise
        // negative.
        var down = new UEVector(SwF(SwX(0f) * SwX(16f)), SwF(SwX(0f) * SwX(16f)), SwF(SwX(RsGt(SwX(gravity.z), SwX(0f)) ? 1f : -1f) * SwX(16f)));
        var hit = new MoveCheck();
        var remaining = dt;
        int adjusted = 0;
        while (RsGt(SwX(remaining), SwX(0f)) && iterations < 8)
        {
            iterations++;
            float phys = remaining;
            // Once remaining exceeds 0.1, the sub-step is min(remaining/2, 0.1): 0.3 gives 0.1,
            // 0.15 gives 0.075, and 0.08 is taken whole.
            if (RsGt(SwX(remaining), SwX(0.1f)))
            {
                var half = SwR(SwX(remaining) * SwX(0.5f));
                phys = RsGt(SwX(0.1f), half) ? half.ToFloat() : 0.1f;
            }
            remaining = SwF(SwX(remaining) - SwX(phys));
            var step = SwR(SwX(zoneVel.x) * SwX(phys));
            var delta = new UEVector(step.ToFloat(), SwF(SwX(zoneVel.y) * SwX(phys)), SwF(SwX(zoneVel.z) * SwX(phys)));
            var base0 = RsLoc(actor);
            // A delta whose components are all below 0.0001 skips the lateral move but still
            // probes for floor.
            if (!RsTiny(step) || !RsTiny(SwX(delta.y)) || !RsTiny(SwX(delta.z)))
            {
                RsMove(interp, actor, delta, RsRot(actor, PK.Rotation), hit);
                if (RsLt(SwX(hit.Time), SwX(1f)))
                {
                    RsHitWall(interp, actor, hit);
                    // A bouncing actor gets the blocked share of the sub-step, (1-Time)*phys,
                    // added back to remaining, but only for the first two hits in this call.
                    if (UEInterpreter.ToBool(actor.GetProp(PK.bBounce)))
                    {
                        if (adjusted < 2) remaining = SwF(SwR(SwR(SwX(1f) - SwX(hit.Time)) * SwX(phys)) + SwX(remaining));
                        adjusted++;
                    }
                    else
                    {
                        // Without bounce, the blocked remainder slides along the wall: delta minus
                        // its component along the normal, scaled by 1 - Time. The slide only
                        // happens if it does not point back against delta.
                        var normal = hit.Normal;
                        var dot = SwR(SwR(SwR(SwX(delta.z) * SwX(normal.z)) + SwR(SwX(delta.y) * SwX(normal.y))) + SwR(SwX(normal.x) * SwX(delta.x)));
                        float slideX = SwF(SwX(delta.x) - SwX(SwF(SwX(normal.x) * dot)));
                        float slideY = SwF(SwX(delta.y) - SwX(SwF(SwX(normal.y) * dot)));
                        float slideZ = SwF(SwX(delta.z) - SwX(SwF(dot * SwX(normal.z))));
                        var residual = SwR(SwX(1f) - SwX(hit.Time));
                        var partial = new UEVector(
                            SwF(SwX(slideX) * residual), SwF(SwX(slideY) * residual), SwF(SwX(slideZ) * residual));
                        if (!RsLt(SwR(SwR(SwR(SwX(partial.z) * SwX(delta.z)) + SwR(SwX(partial.y) * SwX(delta.y))) + SwR(SwX(delta.x) * SwX(partial.x))), SwX(0f)))
                        {
                            RsMove(interp, actor, partial, RsRot(actor, PK.Rotation), hit);
                            if (RsLt(SwX(hit.Time), SwX(1f)))
                            {
                                RsHitWall(interp, actor, hit);
                                // A second wall hit raises HitWall and runs TwoWallAdjust, which
                                // updates partial from both normals before one last move.
                                TwoWallAdjust(zoneVel.normalized, ref partial, hit.Normal, normal, hit.Time);
                                RsMove(interp, actor, partial, RsRot(actor, PK.Rotation), hit);
                            }
                        }
                    }
                }
            }
            // This is the floor probe; hit.Time below 1 means ground lies within 16 units.
            RsMove(interp, actor, down, RsRot(actor, PK.Rotation), hit);
            float impactTime = hit.Time;
            var impact = hit.Normal;
            // The zone is re-read after the moves, so friction and gravity come from the current
            // zone.
            zoneActor = RsZone(actor);
            var friction = UEInterpreter.AsFloat(zoneActor.GetProp(PK.ZoneGroundFriction));
            // A sloped floor whose normal z times friction is under 3.3 slides the actor downhill
            // by gravity*dt*dt/(2*max(friction,0.5)), projected onto the floor plane. The slide's
            // hit normal replaces impact when its z is larger.
            if (RsLt(SwX(impactTime), SwX(1f)) && RsLt(SwX(impact.z), SwX(1f)) &&
                RsLt(SwR(SwX(impact.z) * SwX(friction)), SwX(3.3f)))
            {
                var baseFriction = RsLt(SwX(0.5f), SwX(friction)) ? SwX(friction) : SwX(0.5f);
                var z = UEInterpreter.AsVector3(zoneActor.GetProp(PK.ZoneGravity));
                float gravityX = SwF(fdt * SwX(z.x));
                float gravityY = SwF(fdt * SwX(z.y));
                float gravityZ = SwF(fdt * SwX(z.z));
                var step2 = X87Ext.Div64(SwX(1f), SwR(baseFriction + baseFriction));
                var scaled = new UEVector(SwF(SwX(SwF(step2 * SwX(gravityX))) * fdt), SwF(SwX(SwF(step2 * SwX(gravityY))) * fdt), SwF(SwX(SwF(step2 * SwX(gravityZ))) * fdt));
                var normal = hit.Normal;
                var direction = SwR(SwR(SwR(SwX(scaled.z) * SwX(normal.z)) + SwR(SwX(scaled.y) * SwX(normal.y))) + SwR(SwX(scaled.x) * SwX(normal.x)));
                var partial = new UEVector(SwF(SwX(scaled.x) - SwX(SwF(direction * SwX(normal.x)))), SwF(SwX(scaled.y) - SwX(SwF(SwX(normal.y) * direction))), SwF(SwX(scaled.z) - SwX(SwF(direction * SwX(normal.z)))));
                var dot = SwR(SwR(SwR(SwX(partial.z) * SwX(scaled.z)) + SwR(SwX(partial.y) * SwX(scaled.y))) + SwR(SwX(scaled.x) * SwX(partial.x)));
                if (!RsLt(dot, SwX(0f)))
                {
                    RsMove(interp, actor, partial, RsRot(actor, PK.Rotation), hit);
                    if (RsLt(SwX(impact.z), SwX(hit.Normal.z))) impact = hit.Normal;
                }
            }
            // A floor hit with normal z of at least 0.7 counts as standing ground. The hit actor
            // becomes Base if it changed, and the next sub-step runs.
            if (!RsEq(SwX(impactTime), SwX(1f)) && !RsLt(SwX(impact.z), SwX(0.7f)))
            {
                if (!ReferenceEquals(hit.Actor, actor.GetProp(PK.Base) as UEObject))
                    SetBase(interp, actor, hit.Actor, true);
                continue;
            }
            // With no usable floor, the probe descent is undone by moving back up impactTime*16.
            var rise = new UEVector(SwF(SwX(down.x) * SwX(impactTime)), SwF(SwX(down.y) * SwX(impactTime)), SwF(SwX(down.z) * SwX(impactTime)));
            RsMove(interp, actor, new UEVector(SwF(SwX(rise.x) * SwX(-1f)), SwF(SwX(rise.y) * SwX(-1f)), SwF(SwX(rise.z) * SwX(-1f))), RsRot(actor, PK.Rotation), hit);
            var travel = UEVector.Size64(delta.x, delta.y, delta.z);
            var actual = RsLoc(actor);
            var actualDelta = new UEVector(SwF(SwX(actual.x) - SwX(base0.x)), SwF(SwX(actual.y) - SwX(base0.y)), SwF(SwX(actual.z) - SwX(base0.z)));
            // covered is the horizontal (x, y) distance moved over the planned travel, capped at
            // 1, and the uncovered fraction returns to remaining. Moving 3 of a planned 4 units
            // gives covered 0.75 and adds 0.25*phys.
            var covered = X87Ext.Div64(SwSqrt(SwR(SwR(SwX(actualDelta.y) * SwX(actualDelta.y)) + SwR(SwX(actualDelta.x) * SwX(actualDelta.x)))), SwX(travel));
            if (!RsGt(SwX(1f), covered)) covered = SwX(1f);
            remaining = SwF(SwR(SwR(SwX(1f) - covered) * SwX(phys)) + SwX(remaining));
            // The Falling event runs first, then Physics 7 is switched to 2. If Physics ends up as
            // anything but 2, the remaining time is spent in one straight move and the loop ends.
            RsEvent(interp, actor, "Falling");
            if (RsPhysics(actor) == 7) SetPhysics(interp, actor, 2, null);
            if (RsPhysics(actor) != 2)
            {
                RsMove(interp, actor, new UEVector(SwF(SwX(zoneVel.x) * SwX(remaining)), SwF(SwX(zoneVel.y) * SwX(remaining)), SwF(SwX(zoneVel.z) * SwX(remaining))), RsRot(actor, PK.Rotation), hit);
                remaining = 0f;
                continue;
            }
            // When Physics is 2, Velocity is set from the elapsed displacement unless the actor
            // teleported, and its z is zeroed. Remaining time over 0.005 goes to PhysFalling, and
            // the velocity update after the loop is skipped.
            if (!RsTeleported(actor) && RsGt(SwX(dt), SwX(remaining)))
                actor.Props["Velocity"] = RsFallVelocity(actor, dt, remaining, registerZ: true);
            var fallVelocity = RsVel(actor);
            fallVelocity.z = 0f;
            actor.Props["Velocity"] = fallVelocity;
            if (RsGt(SwX(remaining), SwX(0.005f))) PhysFalling(interp, actor, remaining, iterations);
            return;
        }
        // After the loop, Velocity is the net displacement over the full dt unless the actor
        // teleported.
        if (!RsTeleported(actor))
        {
            var currentLocation = RsLoc(actor);
            var previousLocation = UEInterpreter.AsVector3(actor.GetProp(PK.OldLocation));
            actor.Props["Velocity"] = DivByFloat(new UEVector(SwF(SwX(currentLocation.x) - SwX(previousLocation.x)), SwF(SwX(currentLocation.y) - SwX(previousLocation.y)), SwF(SwX(currentLocation.z) - SwX(previousLocation.z))), dt);
        }
    }

    /// <summary>
    /// Traces MaxStepHeight back along each FloorProbeDirs entry and stores the first hit normal as
    /// Floor, returning true. With no hit it raises Falling and switches Physics 10 to 2. For
    /// Physics 2 it keeps z velocity, sets x and y from displacement over deltaTime - remaining
    /// when not teleported and deltaTime exceeds remaining, and passes remaining over 0.005 to
    /// PhysFalling. In these cases it returns false.
    /// </summary>
    bool FindNewFloor(UEInterpreter interp, UEObject actor, UEVector oldLocation, float deltaTime, float remaining, int iterations)
    {
        var hit = new MoveCheck();
        foreach (var dir in FloorProbeDirs)
        {
            var extent = GetCylinderExtent(actor);
            var maxStep = UEInterpreter.AsFloat(actor.GetProp(PK.MaxStepHeight));
            var location = RsLoc(actor);
            var end = new UEVector(SwF(SwX(location.x) - SwX(SwF(SwX(maxStep) * SwX(dir.x)))), SwF(SwX(location.y) - SwX(SwF(SwX(maxStep) * SwX(dir.y)))), SwF(SwX(location.z) - SwX(SwF(SwX(maxStep) * SwX(dir.z)))));
            var trace = SingleLineCheck(interp, null, null, location, end, extent, 6);
            hit.FromTrace(in trace);
            if (RsLt(SwX(hit.Time), SwX(1f)))
            {
                actor.Props["Floor"] = hit.Normal;
                return true;
            }
        }
        RsEvent(interp, actor, "Falling");
        if (RsPhysics(actor) == 10) SetPhysics(interp, actor, 2, null);
        if (RsPhysics(actor) == 2)
        {
            var z = RsVel(actor).z;
            if (!RsTeleported(actor) && RsGt(SwX(deltaTime), SwX(remaining)))
            {
                var location = RsLoc(actor);
                actor.Props["Velocity"] = DivByFloat(new UEVector(SwF(SwX(location.x) - SwX(oldLocation.x)), SwF(SwX(location.y) - SwX(oldLocation.y)), SwF(SwX(location.z) - SwX(oldLocation.z))), SwF(SwX(deltaTime) - SwX(remaining)));
            }
            var velocity = RsVel(actor);
            velocity.z = z;
            actor.Props["Velocity"] = velocity;
            if (RsGt(SwX(remaining), SwX(0.005f))) PhysFalling(interp, actor, remaining, iterations);
        }
        return false;
    }

    /// <summary>
    /// Returns -Floor scaled by MaxStepHeight+4 and gives -Floor through negFloor; Floor (0,0,1)
    /// with MaxStepHeight 24 yields (0,0,-28).
    /// </summary>
    static UEVector SpiderFloorDown(UEObject actor, out UEVector negFloor)
    {
        var floor = UEInterpreter.AsVector3(actor.GetProp(PK.Floor));
        negFloor = new UEVector(SwF(SwX(floor.x) * SwX(-1f)), SwF(SwX(floor.y) * SwX(-1f)), SwF(SwX(floor.z) * SwX(-1f)));
        var distance = SwR(SwX(UEInterpreter.AsFloat(actor.GetProp(PK.MaxStepHeight))) + SwX(4f));
        return new(SwF(SwX(negFloor.x) * distance), SwF(SwX(negFloor.y) * distance), SwF(SwX(negFloor.z) * distance));
    }
}
