/*
 * Runs one frame's actor tick pass, plus standalone helpers for timers, trajectory prediction,
 * auto-jump checks, vertex-mesh frame evaluation and three script natives. TickActorsPass walks
 * the dynamic part of Actors, applies the pause and players-only gates, and calls TickActor.
 * TickActor ticks an actor's owner first. It compares the actor's bTicked against LevelTicked so
 * that TickActorBody runs at most once per actor per pass. TickActorBody runs particles,
 * animation, input or Tick events, state, timer, lifespan, physics and pawn upkeep in a fixed
 * order, rechecking Destroyed where a step can destroy the actor. The pass shares the
 * _passVisiting set and the LevelTicked flag, and EvaluateVertexMeshPoints keeps per-actor caches
 * in _vertexFrames.
 */
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    /// <summary>
    /// When exceptionSink is given, an exception from any actor's tick or paused input ends the
    /// whole pass: the sink receives it, visiting is cleared and destroyed actors are swept. The
    /// LevelTicked flip, periodic cleanup and ViewFlash are then skipped. Without a sink, the
    /// exception propagates to the caller.
    /// </summary>
    public void TickActorsPass(UEInterpreter interp, float levelDelta,
        System.Action<System.Exception> exceptionSink = null)
    {
        long _tA = ProfileTicks ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        UEWorldFrameProducer.AllocNote("between");
        // The level counts as paused whenever LevelInfo.Pauser holds a non-empty value; a missing
        // LevelInfo or Pauser means not paused.
        bool paused = !string.IsNullOrEmpty(interp.GetLevelInfo()?.GetProp(PK.Pauser)?.ToString());
        bool playersOnly = UEInterpreter.ToBool(interp.GetLevelInfo()?.GetProp(PK.bPlayersOnly));
        // _playersOnlyWarned limits this warning to the first pass that sees bPlayersOnly set.
        if (playersOnly && !_playersOnlyWarned)
        {
            _playersOnlyWarned = true;
            UETrace.Warn("[Core] bPlayersOnly ACTIVE: per-actor gate is the SE model (PlayerPawn||bAlwaysTick); the shipped bit identity (XLevel+0x111c / flag2&2) is UNRESOLVED (§8)");
        }
        UEWorldFrameProducer.FastMathWindow = false;
        // The field's set is reused each pass rather than allocated. During recursion it holds
        // only the owner chain TickActor is currently walking.
        var visiting = _passVisiting;
        void FatalStop(System.Exception ex)
        {
            exceptionSink(ex);
            visiting.Clear();
            SweepDestroyed();
        }
        // Cleared up front so that entries left by an earlier pass whose exception propagated
        // cannot raise a false owner-cycle error.
        visiting.Clear();
        // Actors.Count is re-read on every iteration, so actors added to the end of the list
        // during the pass are also reached. Min keeps the start in range when FirstDynamicActor
        // exceeds the list length.
        for (int i = System.Math.Min(FirstDynamicActor, Actors.Count); i < Actors.Count; i++)
        {
            var a = Actors[i];
            if (a == null || a.Destroyed) continue;
            // While paused, a player pawn with a Player still reads viewport input, gets
            // PlayerInput and has its axes reset. Only bAlwaysTick actors go on to a full tick.
            if (paused)
            {
                if (UEInterpreter.ClassIsA(a.Class, "PlayerPawn")
                    && a.GetProp(PK.Player) != null)
                {
                    void PausedInput()
                    {
                        Input.ViewportReadInput(interp,
                            ViewportConsole, a, levelDelta);
                        var fn = interp.FindEventFunction(a, "PlayerInput");
                        if (fn != null) interp.Invoke(a, fn,
                            [levelDelta]);
                        ResetPlayerInputAxes(a);
                    }
                    if (exceptionSink != null)
                    { try { PausedInput(); } catch (System.Exception ex)
                        { FatalStop(ex); return; } }
                    else PausedInput();
                }
                if (!UEInterpreter.ToBool(a.GetProp(PK.bAlwaysTick))) continue;
            }

            // Players-only gate: only bAlwaysTick actors and PlayerPawns tick. A paused actor must
            // pass both this gate and the pause gate.
            if (playersOnly && !UEInterpreter.ToBool(a.GetProp(PK.bAlwaysTick))
                && !UEInterpreter.ClassIsA(a.Class, "PlayerPawn")) continue;
            long _tP = ProfileTicks ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            if (exceptionSink != null)
            { try { TickActor(interp, a, levelDelta, visiting); }
                catch (System.Exception ex) { FatalStop(ex); return; } }
            else TickActor(interp, a, levelDelta, visiting);
            // ProfileByClass accumulates (stopwatch ticks, count) per class name; two Pawn ticks
            // of 100 and 150 give (250, 2). The measured time includes any owner ticked
            // recursively.
            if (ProfileTicks)
            {
                string c = a.Class?.Name?.ToString() ?? "?";
                long d = System.Diagnostics.Stopwatch.GetTimestamp() - _tP;
                ProfileByClass[c] = ProfileByClass.TryGetValue(c, out var t)
                    ? (t.Item1 + d, t.Item2 + 1) : (d, 1);
            }
        }
        // Actors ticked this pass now hold bTicked equal to the old value, so after the flip they
        // all differ from LevelTicked and become eligible again next pass.
        LevelTicked = !LevelTicked;
        SweepDestroyed();
        // Full cleanup runs only once more than 127 deletions have accumulated, then the counter
        // restarts; below that only SweepDestroyed runs.
        if (FirstDeletedCount > 0x7F)
        { CleanupDestroyed(); FirstDeletedCount = 0; }
        if (ProfileTicks)
            ProfileActorsTicks += System.Diagnostics.Stopwatch.GetTimestamp() - _tA;
        UEWorldFrameProducer.AllocNote("actors");
        // ViewFlash on the local player runs after all actors have ticked. Its exception also goes
        // through FatalStop, which clears visiting and sweeps destroyed actors.
        if (LocalPlayer != null && !LocalPlayer.Destroyed)
        {
            var vf = interp.FindEventFunction(LocalPlayer, "ViewFlash");
            if (vf != null)
            {
                if (exceptionSink != null)
                { try { interp.Invoke(LocalPlayer, vf, [levelDelta]); }
                    catch (System.Exception ex) { FatalStop(ex); } }
                else interp.Invoke(LocalPlayer, vf, [levelDelta]);
            }
        }
    }

    /// <summary>
    /// Ticks the actor's owner chain first, so an owner always runs before the actors it owns. If
    /// the actor is already in visiting, the owner links loop (A owns B, B owns A) and
    /// InvalidDataException is thrown. An owner not found in ActorsById, or mapped to another
    /// object, is still ticked, with one warning per owner.
    /// </summary>
    public void TickActor(UEInterpreter interp, UEObject actor, float dt,
        System.Collections.Generic.HashSet<UEObject> visiting)
    {
        if (actor == null || actor.Destroyed) return;
        if (!visiting.Add(actor))
            throw new System.IO.InvalidDataException(
                "Owner cycle at " + actor.GetProp(PK.Name)?.ToString());
        if (actor.GetProp(PK.Owner) is UEObject own && !own.Destroyed)
        {
            if (!ActorsById.TryGetValue(own.ObjectId, out var p) || p != own)
            {
                if (_ownersOutsideWarned.Add(own))
                {
                    UETrace.Warn($"[Core] owner outside ULevel.Actors ticks owner-first " +
                        $"(shipped 128329): owner class={own.Class?.Name} " +
                        $"of actor={actor.GetProp(PK.Name)}");
                }
            }
            TickActor(interp, own, dt, visiting);
        }
        // Removed before the body so that visiting holds only the current chain; a later sibling
        // with the same owner is not mistaken for a cycle.
        visiting.Remove(actor);
        // Ticking the owner may have destroyed this actor.
        if (actor.Destroyed) return;
        // Equal parity means the actor was already ticked this pass, for example as an earlier
        // actor's owner. Setting bTicked before the body keeps re-entry during the body from
        // ticking it twice.
        if (UEInterpreter.ToBool(actor.GetProp(PK.bTicked)) == LevelTicked)
            return;
        actor.Props.SetUnversioned(PK.bTicked, LevelTicked ? BoxTrue : BoxFalse);
        TickActorBody(interp, actor, dt);
        if (!actor.Destroyed && UEInterpreter.ClassIsA(actor.Class, "Wind"))
            TickWind(actor, dt);
    }

    /// <summary>
    /// Role split: a Role 2 Pawn logs a once-only warning and still runs the authority body. Actors
    /// with RemoteRole 3 or Role below 2 take TickNonAuthorityRoleBranch instead, and all others
    /// run the authority body. The pawn view and weapon steps after the branch run for both paths
    /// unless lifespan expiry returned early.
    /// </summary>
    public void TickActorBody(UEInterpreter interp, UEObject actor, float dt)
    {
        if (DetailedJournal) Log($"tick_actor name={actor.GetProp(PK.Name)} " +
            $"class={actor.Class?.Name} begin");

        // Particles tick only when a frame producer is attached; they can destroy the actor, hence
        // the check that follows.
        if (FrameProducer != null
            && UEInterpreter.ClassIsA(actor.Class, "ParticleFX"))
            TickParticleFxOf(interp, actor, dt);
        if (actor.Destroyed) return;
        TickAnimation(interp, actor, dt);
        if (actor.Destroyed) return;
        AnimationHook?.Invoke(interp, actor, dt);

        int guardRole = UEInterpreter.ToInt(actor.GetProp(PK.Role));
        bool authorityBody = true;
        if (guardRole == 2 && UEInterpreter.ClassIsA(actor.Class, "Pawn"))
            WarnSimulatedPawnBranch(actor);
        else if (UEInterpreter.ToInt(actor.GetProp("RemoteRole")) == 3
                 || guardRole < 2)
        {
            TickNonAuthorityRoleBranch(interp, actor, dt, guardRole);
            authorityBody = false;
        }
        if (authorityBody)
        {
            // A player-controlled pawn reads viewport input, gets PlayerInput, gets PlayerTick
            // only while probing it, and then has its input axes reset. The Tick event is not sent
            // on this path.
            if (guardRole >= 2 && UEInterpreter.ClassIsA(actor.Class, "PlayerPawn")
                && actor.GetProp(PK.Player) != null)
            {
                Input.ViewportReadInput(interp, ViewportConsole, actor, dt);
                var pi = interp.FindEventFunction(actor, "PlayerInput");
                if (pi != null) GuardInvoke(interp, actor, pi, dt, "PlayerInput");
                if (UEInterpreter.IsProbing(actor, "PlayerTick"))
                {
                    var pt = interp.FindEventFunction(actor, "PlayerTick");
                    if (pt != null) GuardInvoke(interp, actor, pt, dt, "PlayerTick");
                }
                ResetPlayerInputAxes(actor);
            }
            else if (guardRole >= 2 && UEInterpreter.IsProbing(actor, "Tick"))
            {
                var fn = interp.FindEventFunction(actor, "Tick");
                if (fn != null && !UEInterpreter.IsEmptyScriptBody(fn))
                    GuardInvoke(interp, actor, fn, dt, "Tick");
            }

            // State code runs before the timer, and both run after the input or Tick events.
            ProcessState(interp, actor, dt, guardRole);
            TickActorTimer(interp, actor, dt);

            // LifeSpan counts down only while nonzero. Once it reaches 0.0001 or less, Expired
            // fires, the actor is destroyed, and the method returns before physics and pawn
            // upkeep. For example, LifeSpan 0.05 with dt 0.05 expires this tick.
            if (guardRole >= 2 && !actor.Destroyed)
            {
                float _lifeSpan = UEInterpreter.AsFloat(actor.GetProp(PK.LifeSpan));
                if (_lifeSpan != 0f)
                {
                    actor.Props["LifeSpan"] = _lifeSpan - dt;
                    if (_lifeSpan - dt <= 0.0001f)
                    {
                        GuardEvent(interp, actor, "Expired");
                        DestroyActor(interp, actor);
                        Log($"tick_actor name={actor.GetProp(PK.Name)} expired");
                        return;
                    }
                }
            }
            int phys = UEInterpreter.ToInt(actor.GetProp(PK.Physics));
            var vel = UEInterpreter.AsVector3(actor.GetProp(PK.Velocity));
            // Nonzero Physics runs for every role except 3, using the velocity read just above.
            if (phys != 0 && guardRole != 3)
                PerformPhysics(interp, actor, phys, dt, vel);
        }
        // A player pawn with role 3 or higher calls UpdateEyeHeight while it is a view target;
        // otherwise its ViewRotation is copied from Rotation.
        if (UEInterpreter.ClassIsA(actor.Class, "Pawn"))
        {
            if (UEInterpreter.ToBool(actor.GetProp(PK.bIsPlayer)) && guardRole >= 3)
            {
                if (UEInterpreter.ToBool(actor.GetProp(PK.bViewTarget)))
                    UELifecycle.CallEvent(interp, actor, "UpdateEyeHeight", dt);
                else actor.Props["ViewRotation"] = actor.GetProp(PK.Rotation);
            }
        }

        // A pawn's weapon is moved to the pawn's Location every tick through FarMove, with both
        // flags false.
        if (UEInterpreter.ClassIsA(actor.Class, "Pawn"))
        {
            var weapon = actor.GetProp(PK.Weapon) as UEObject;
            if (weapon != null)
                FarMove(interp, weapon, UEInterpreter.AsVector3(actor.GetProp(PK.Location)), false, false);
        }

        // Authority-only pawn upkeep: sight, then the pain and speech countdowns, then tactics.
        // SpeechTime is read through the key declared on Pawn, while PainTime uses the plain name.
        if (!actor.Destroyed && guardRole == UEInterpreter.ROLE_Authority
            && UEInterpreter.ClassIsA(actor.Class, "Pawn"))
        {
            PawnSightTick(interp, actor, dt);
            PawnCountdown(interp, actor, dt, "PainTime", "PainTimer");
            PawnCountdown(interp, actor, dt,
                UEObject.PropKey(actor.Class, "Pawn", "SpeechTime"), "SpeechTimer");
            if (UEInterpreter.ToBool(actor.GetDeclared("Pawn", "bAdvancedTactics")))
                UELifecycle.CallEvent(interp, actor, "UpdateTactics", dt);
        }

        if (!actor.Destroyed && guardRole == UEInterpreter.ROLE_Authority
            && UEInterpreter.ToBool(actor.GetProp(PK.bAnimMove))
            && actor.GetProp(PK.Mesh) != null)
            TickRootMovement(interp, actor);
        if (ZALMERA.Core.UEPlaythroughLog.Enabled && UETelemetry.Active)
            UETelemetry.AfterActorTick(this, interp, actor, dt);
        if (DetailedJournal) Log($"tick_actor name={actor.GetProp(PK.Name)} end");
    }

    /// <summary>
    /// When the timer fires, a non-looping timer is disarmed (rate 0) before Timer is sent. A new
    /// rate set by the event is therefore not overwritten afterwards.
    /// </summary>
    void TickActorTimer(UEInterpreter interp, UEObject actor, float dt)
    {
        if (actor.TimerRate > 0f && !actor.Destroyed)
        {
            bool fired; int n;
            actor.TimerCounter = TimerStep(actor.TimerCounter, actor.TimerRate,
                dt, out fired, out n);
            if (fired)
            {
                if (n != 0 && !actor.TimerLoop) actor.TimerRate = 0f;
                GuardEvent(interp, actor, "Timer");
            }
        }
    }

    /// <summary>
    /// Adds dt to counter and fires once the sum reaches rate. n is the number of periods, rounded
    /// half-to-even rather than down, and the remainder is returned. Counter 0.3, rate 0.5, dt 0.25
    /// gives sum 0.55, n 1, result about 0.05. Counter 0.1, dt 1.2 gives sum 1.3, n round(2.6)=3,
    /// result about -0.2.
    /// </summary>
    internal static float TimerStep(float counter, float rate, float dt,
        out bool fired, out int n)
    {
        // Returns int.MinValue for NaN or results outside int range, like the x87
        // integer-indefinite value.
        static int Fistp(double value)
        {
            double rounded = System.Math.Round(value, System.MidpointRounding.ToEven);
            if (!(rounded >= -2147483648d) || !(rounded < 2147483648d))
                return int.MinValue;
            return (int)rounded;
        }
        static X87Ext X(float v) => X87Ext.From(v);
        static X87Ext R(X87Ext v) => X87Ext.Round64(v);

        n = 0;
        // Non-finite inputs use plain float arithmetic. An infinite dt gives an infinite sum,
        // fires whenever rate is not larger, and n becomes int.MinValue.
        if (!float.IsFinite(counter) || !float.IsFinite(rate) || !float.IsFinite(dt))
        {
            float sum = counter + dt;
            fired = rate <= sum;
            if (!fired) return sum;
            n = Fistp(sum / rate);
            return (float)(sum - (double)n * rate);
        }
        // The sum is formed in X87Ext and rounded by Round64, and the fire test compares in that
        // form. The remainder starts from accF, the float-rounded sum.
        var acc = R(X(dt) + X(counter));
        float accF = acc.ToFloat();
        fired = acc.CompareTo(X(rate)) >= 0;
        if (!fired) return accF;
        n = Fistp(X87Ext.Div64(acc, X(rate)).ToFloat());
        return R(X(accF) - X87Ext.From(n) * X(rate)).ToFloat();
    }

    /// <summary>
    /// With RemoteRole 3, work happens only when Role is ROLE_Authority. A PlayerPawn copies its
    /// pawn view target's ViewRotation, EyeHeight and weapon PlayerViewOffset into the Target
    /// properties, then only the timer runs. Otherwise only physics mode 2 runs, with the current
    /// Velocity.
    /// </summary>
    void TickNonAuthorityRoleBranch(UEInterpreter interp,
        UEObject actor, float dt, int role)
    {
        if (UEInterpreter.ToInt(actor.GetProp("RemoteRole")) == 3)
        {
            if (role != UEInterpreter.ROLE_Authority) return;
            if (UEInterpreter.ClassIsA(actor.Class, "PlayerPawn"))
            {
                var vt = actor.GetProp(PK.ViewTarget) as UEObject;
                if (vt != null && UEInterpreter.ClassIsA(vt.Class, "Pawn"))
                {
                    actor.Props["TargetViewRotation"] = vt.GetProp("ViewRotation");
                    actor.Props["TargetEyeHeight"] = vt.GetProp("EyeHeight");
                    if (vt.GetProp(PK.Weapon) is UEObject vw)
                        actor.Props["TargetWeaponViewOffset"] = vw.GetProp("PlayerViewOffset");
                }
            }
            TickActorTimer(interp, actor, dt);
            return;
        }
        if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == 2)
            PerformPhysics(interp, actor, 2, dt,
                UEInterpreter.AsVector3(actor.GetProp(PK.Velocity)));
    }

    /// <summary>
    /// _simulatedPawnWarned limits the warning to once per actor.
    /// </summary>
    void WarnSimulatedPawnBranch(UEObject actor)
    {
        if (_simulatedPawnWarned.Add(actor))
            UETrace.Warn($"[Core] STOP: Pawn with Role=ROLE_SimulatedProxy ticks through the common branch — "
                + $"shipped body 0x103b3d87..0x103b3f80 not ported: actor={actor.GetProp(PK.Name)} "
                + $"class={actor.Class?.Name}");
    }

    /// <summary>
    /// ParticleTickTap is called before (true) and after (false) the particle tick. The destroy
    /// delegate is rebuilt only when a different interpreter arrives, so repeated ticks reuse one
    /// closure.
    /// </summary>
    void TickParticleFxOf(UEInterpreter interp, UEObject actor, float dt)
    {
        ParticleTickTap?.Invoke(this, actor, dt, true);
        if (!ReferenceEquals(_fxDestroyInterp, interp))
        {
            _fxDestroyInterp = interp;
            _fxDestroy = DestroyFxOf(interp);
        }
        FrameProducer.TickParticleFx(actor, dt, _fxDestroy);
        ParticleTickTap?.Invoke(this, actor, dt, false);
    }

    System.Action<UEObject> DestroyFxOf(UEInterpreter interp) =>
        a => DestroyActor(interp, a);

    /// <summary>
    /// With the default guard, dt goes into a single-element array rented from the interpreter pool
    /// and returned after the call. Any other guard takes the wrapped path, labelled with what.
    /// </summary>
    void GuardInvoke(UEInterpreter interp, UEObject actor, UFunction fn,
        float dt, string what)
    {
        if (ReferenceEquals(_guard, DefaultGuard))
        {
            var args = interp.Pool.RentArgs(1);
            args[0] = dt;
            interp.Invoke(actor, fn, args);
            interp.Pool.ReleaseArgs(args);
            return;
        }
        GuardInvokeGuarded(interp, actor, fn, dt, what);
    }

    /// <summary>
    /// Kept apart so that the closure capturing interp, actor, fn and dt is allocated only when a
    /// non-default guard is active. C# creates the holder for captured parameters on entry to the
    /// capturing method.
    /// </summary>
    void GuardInvokeGuarded(UEInterpreter interp, UEObject actor, UFunction fn,
        float dt, string what)
    {
        Guard(() => interp.Invoke(actor, fn, new object[] { dt }), what);
    }

    /// <summary>
    /// Same split as GuardInvoke: events are called directly under the default guard, and through a
    /// closure only otherwise.
    /// </summary>
    void GuardEvent(UEInterpreter interp, UEObject actor, string ev)
    {
        if (ReferenceEquals(_guard, DefaultGuard))
        {
            UELifecycle.CallEvent(interp, actor, ev);
            return;
        }
        GuardEventGuarded(interp, actor, ev);
    }

    void GuardEventGuarded(UEInterpreter interp, UEObject actor, string ev)
    {
        Guard(() => UELifecycle.CallEvent(interp, actor, ev), ev);
    }

    /// <summary>
    /// A positive field is reduced by dt; once it drops below 0.001 it is clamped to 0 and evt
    /// fires. PainTime 0.3 with dt 0.25 stores 0.05; the next 0.25 gives -0.2, so 0 is stored and
    /// PainTimer fires. A zero field stays idle, so each countdown fires once.
    /// </summary>
    static void PawnCountdown(UEInterpreter interp, UEObject actor, float dt,
        string field, string evt)
    {
        float current = UEInterpreter.AsFloat(actor.GetProp(field));
        if (current <= 0f) return;
        float next = current - dt;
        actor.Props[field] = next;
        if (next >= 0.001f) return;
        actor.Props[field] = 0f;
        UELifecycle.CallEvent(interp, actor, evt);
    }

    /// <summary>
    /// Predicts a fall from start in at most 10 steps of at most 0.2 s each, passing each segment
    /// to trace. Returns false when it meets a surface with normal.z above 0.7, or a special-poly
    /// surface faced head-on, with hit at that point. Otherwise returns true with hit at the last
    /// position and Time 1. hit.Time is elapsed over maxTime; landing 0.6 s into maxTime 2 gives
    /// 0.3.
    /// </summary>
    public static bool SimulateTrajectory(UEVector start, UEVector vel,
        UEVector extent, float maxTime, UEVector zoneGravity,
        UERotator rotation, float maxMountHeight,
        System.Func<UEVector, UEVector, UEVector,
            (float fraction, UEVector surfaceNormal)> trace,
        System.Func<float, int?> surfaceFlags,
        out TrajectoryHit hit)
    {
        hit = default;
        float time = 0f;
        var normal = UEVector.zero;
        for (int t = 0; t < 10; t++)
        {
            if (!(time < maxTime)) break;
            float remaining = maxTime - time;
            float delta = 0.2f > remaining ? remaining : 0.2f;
            // Removes the gravity component along the last hit normal so motion after contact
            // accelerates along the surface. The normal is zero on the first step and after an
            // unblocked step, so full gravity applies then.
            double dotG = (double)zoneGravity.z * normal.z
                + (double)zoneGravity.y * normal.y + (double)zoneGravity.x * normal.x;
            float gN = (float)(dotG * normal.x), gO = (float)(dotG * normal.y);
            double gnz = dotG * normal.z;
            float gx = zoneGravity.x - gN, gy = zoneGravity.y - gO;
            float gz = (float)(zoneGravity.z - gnz);
            // The step end is start + v·delta + ½·g·delta²; with delta 0.2 and g.z -950, halfZ is
            // -19.
            double dt2h = (double)delta * delta * 0.5;
            float halfX = (float)(dt2h * gx), halfY = (float)(gy * dt2h);
            float halfZ = (float)(gz * dt2h);
            float velX = vel.x * delta, velY = vel.y * delta, velZ = vel.z * delta;
            float rX = velX + start.x, rY = start.y + velY, rZ = start.z + velZ;
            var end = new UEVector(rX + halfX, rY + halfY, rZ + halfZ);
            var hits = trace(start, end, extent);
            float fraction = hits.fraction; normal = hits.surfaceNormal;
            // Time advances only by the traced fraction, so blocked steps use less than delta and
            // the ten-step cap can end the loop before maxTime.
            double tm = delta * (double)fraction;
            time = (float)(tm + time);
            vel = new UEVector(vel.x + (float)(gx * tm),
                vel.y + (float)(gy * tm), vel.z + (float)(gz * tm));
            UEVector loc;
            if (!(fraction < 1f))
            {
                normal = UEVector.zero; loc = end;
            }
            else
            {
                // The contact point is end·f + start·(1−f).
                double oneMinus = 1d - fraction;
                loc = new UEVector((float)((double)end.x * fraction) + (float)(oneMinus * start.x),
                    (float)((double)end.y * fraction) + (float)(start.y * oneMinus),
                    (float)((double)end.z * fraction) + (float)(start.z * oneMinus));
                if (normal.z > 0.7f)
                {
                    hit.Location = loc;
                    hit.Normal = normal;
                    hit.Time = time / maxTime;
                    return false;
                }
                double nz = normal.z;
                // The special-surface check applies only when maxMountHeight is positive, the
                // surface does not face down (nz > -0.1), and the actor's forward vector points
                // into it. surfaceFlags receives the largest absolute extent component.
                if (maxMountHeight > 0f && nz > -0.1)
                {
                    var facing = UEValue.RotateVector(new UEVector(1f, 0f, 0f), rotation);
                    if ((double)facing.z * normal.z + (double)facing.y * normal.y
                        + (double)facing.x * normal.x < 0d)
                    {
                        float absZ = System.Math.Abs(extent.z);
                        float absY = System.Math.Abs(extent.y);
                        float absX = System.Math.Abs(extent.x);
                        float maxExtent = absX < absY ? absY : absX;
                        if (maxExtent < absZ) maxExtent = absZ;
                        int? special = surfaceFlags(maxExtent);
                        if (special.HasValue && (special.Value & PfSpecialPoly) != 0)
                        {
                            hit.Location = loc;
                            hit.Normal = normal;
                            hit.Time = time / maxTime;
                            return false;
                        }
                    }
                }
                // A non-landing hit removes velocity's component along the normal, so the next
                // step slides from the contact point.
                double dot = (double)vel.y * normal.y + (double)vel.z * normal.z
                    + (double)vel.x * normal.x;
                vel = new UEVector(vel.x - (float)(dot * normal.x),
                    vel.y - (float)(dot * normal.y), vel.z - (float)(dot * normal.z));
            }
            start = loc;
        }
        hit.Location = start;
        hit.Normal = normal;
        hit.Time = 1f;
        return true;
    }

    /// <summary>
    /// A player with autoJump is tested for a jump: stationary returns Stationary before any trace,
    /// and a failed probe returns Continue. Otherwise it compares a 2 s walking path with a 2 s
    /// jumping path. Jump is chosen only when the jump path ends more than 10 units higher, moving
    /// to the wall contact point.
    /// </summary>
    public static AutoJumpResult AutoJumpGate(
        bool isPlayer, bool autoJump,
        bool stationary,
        UEVector location, UEVector velocity, UERotator rotation,
        float radius, float height, UEVector cylExtent,
        float jumpZ, float maxMountHeight,
        UEVector zoneGravity, UEVector accelDir, UEVector down,
        float sub, float remaining,
        System.Func<UEVector, UEVector, UEVector, (bool hit, float fraction,
            UEVector normal)> trace,
        System.Func<float, int?> surfaceFlags)
    {
        var result = new AutoJumpResult { Exit = AutoJumpExit.Continue, Remaining = remaining };
        if (!isPlayer || !autoJump)
        {
            if (stationary) result.Exit = AutoJumpExit.Stationary;
            return result;
        }
        // floor is the negative height; probeZ lies 4 units below it.
        float floor = -height; float probeZ = floor - 4f;
        if (stationary)
        {
            result.Exit = AutoJumpExit.Stationary;
            return result;
        }
        // Ground probe from location down by down plus floor; without a hit the result stays
        // Continue.
        bool aboveFloor = trace(location,
            new UEVector(down.x + location.x, down.y + location.y,
                (float)(down.z + ((double)floor + location.z))),
            UEVector.zero).hit;
        if (!aboveFloor) return result;
        // The wall probe target lies 1.5·radius from location along minus accelDir; radius 17
        // gives 25.5.
        double reach = radius * 1.5;
        var wall = new UEVector((float)(location.x - reach * accelDir.x),
            location.y - (float)(accelDir.y * reach),
            (float)(location.z - accelDir.z * reach));
        var wallH = trace(new UEVector(location.x, location.y, probeZ + location.z),
            new UEVector(wall.x, wall.y, probeZ + wall.z), UEVector.zero);
        // Only a trace reporting no hit continues; its fraction and normal feed the steps below.
        if (wallH.hit) return result;
        float normalProj = (float)((double)accelDir.z * wallH.normal.z
            + (double)accelDir.y * wallH.normal.y
            + (double)wallH.normal.x * accelDir.x);
        // accelDir must project onto the normal by more than 0.25. The offset extra is
        // 1.5·radius/normalProj, so radius 20 and projection 0.5 give 60.
        if (!(0.25f < normalProj)) return result;
        float f = wallH.fraction;
        double oneMinus = 1d - f;
        var wallTrace = new UEVector((float)(oneMinus * location.x) + f * wall.x,
            (float)(oneMinus * location.y) + f * wall.y,
            (float)(oneMinus * location.z) + f * wall.z);
        double extra = radius * 1.5 / normalProj;
        var predStart = new UEVector(wallTrace.x + (float)(extra * accelDir.x),
            (float)(accelDir.y * extra) + wallTrace.y,
            (float)(accelDir.z * extra) + wallTrace.z);
        System.Func<UEVector, UEVector, UEVector, (float fraction, UEVector surfaceNormal)>
            trajectoryTrace = (s, e, x) =>
            {
                var w = trace(s, e, x);
                return (w.fraction, w.normal);
            };
        // The walking path starts at predStart with the current velocity, and the jumping path
        // starts at wallTrace with jumpZ added to velocity.z. Only their end heights are compared;
        // the return values are ignored.
        SimulateTrajectory(predStart, velocity, cylExtent, 2f, zoneGravity,
            rotation, maxMountHeight,
            trajectoryTrace, surfaceFlags, out var res);
        SimulateTrajectory(wallTrace,
            new UEVector(velocity.x, velocity.y, jumpZ + velocity.z),
            cylExtent, 2f, zoneGravity, rotation, maxMountHeight,
            trajectoryTrace, surfaceFlags, out var res2);
        if (!(10f < res2.Location.z - res.Location.z)) return result;
        result.Exit = AutoJumpExit.Jump;
        result.MoveDelta = new UEVector(wallTrace.x - location.x,
            wallTrace.y - location.y, wallTrace.z - location.z);
        // Remaining grows by the wall fraction times sub.
        result.Remaining = (float)((double)f * sub + remaining);
        return result;
    }

    /// <summary>
    /// Returns world-space points of the actor's LodMesh at its current animation frame. On entry,
    /// request is the extra vertex count wanted beyond SpecialVerts; on return, it is the count
    /// produced. Poses are kept in a per-actor cache, so a negative AnimFrame tweens from the last
    /// pose. Throws without a mesh, for a non-LodMesh mesh, or without a catalog.
    /// </summary>
    public UEVector[] EvaluateVertexMeshPoints(UEObject actor, ref int request)
    {
        var meshRef = actor.GetProp(PK.Mesh) as UEResourceRef
            ?? throw new System.NotSupportedException(
                "vertex mesh frame: actor without Mesh");
        if (!meshRef.Class.Equals("LodMesh", System.StringComparison.OrdinalIgnoreCase))
            throw new System.NotSupportedException(
                $"vertex mesh frame: mesh of class {meshRef.Class} (UMesh vertex branch) not ported " +
                $"mesh={meshRef.Name}");
        if (MeshCatalog == null)
            throw new System.InvalidOperationException(
                "vertex mesh frame without a mesh catalog");
        RefuseAnimByOwner(actor, "vertex mesh frame");
        var mesh = MeshCatalog.GetVertexMesh(meshRef.Name, meshRef.ObjectPath);
        int frameVerts = mesh.FrameVerts;
        // A new cache is made when the actor has none or its mesh changed. A fresh cache always
        // takes the keyframe path because there is no pose to tween from.
        bool freshCache = !_vertexFrames.TryGetValue(actor, out var cache)
            || !ReferenceEquals(cache.Mesh, mesh);
        if (freshCache)
        { cache = new VertexFrameCache { Mesh = mesh, Verts = new UEVector[frameVerts] };
          _vertexFrames.AddOrUpdate(actor, cache); }
        // The transform starts at the negated Location+PrePivot, applies the actor rotation then
        // the mesh rotation, scales by DrawScale·mesh.Scale (DrawScale defaults to 1), and adds
        // mesh.Origin.
        var c = BrushCoords.Identity;
        var loc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
        var pre = UEInterpreter.AsVector3(actor.GetProp(PK.PrePivot));
        c.Origin = new UEVector(-(pre.x + loc.x), -(pre.y + loc.y), -(pre.z + loc.z));
        var rot = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
        c.MulRotator(rot.Pitch, rot.Yaw, rot.Roll);
        c.MulRotator(mesh.RotPitch, mesh.RotYaw, mesh.RotRoll);
        float drawScale = actor.GetProp(PK.DrawScale) is object ds
            ? UEInterpreter.AsFloat(ds) : 1f;
        c.MulScale(new UEVector(drawScale * mesh.Scale.x, drawScale * mesh.Scale.y,
            drawScale * mesh.Scale.z), 0f, 0);
        c.Origin = new UEVector(c.Origin.x + mesh.Origin.x,
            c.Origin.y + mesh.Origin.y, c.Origin.z + mesh.Origin.z);
        string seqName = actor.GetProp(PK.AnimSequence) is UEName sn
            ? sn.ToString() : actor.GetProp(PK.AnimSequence)?.ToString() ?? "None";
        var meshSeq = MeshCatalog.FindSequence(meshRef, seqName);
        float frame = UEInterpreter.AsFloat(actor.GetProp(PK.AnimFrame));
        var src = mesh.Verts;
        // SpecialVerts 4, request 10 and frameVerts 12 give 12 vertices, and request returns 8.
        int special = System.Math.Min(mesh.SpecialVerts + request, frameVerts);
        int loopEnd = special;
        UEVector[] points;
        if (frame >= 0f || freshCache)
        {
            request = loopEnd - mesh.SpecialVerts;
            cache.Count = loopEnd;
            int f1 = 0, f2 = 0;
            float accumW = 0f;
            if (meshSeq != null && meshSeq.NumFrames > 0)
            {
                // Eight frames at AnimFrame 0.3 give p 2.4 and f round(1.9)=2, so the weight is
                // 0.4 between frames 2 and 3. At f 7, modulo wraps f2 to frame 0. Without a
                // sequence, frame 0 is copied.
                float p = meshSeq.NumFrames * System.Math.Max(frame, 0f);
                int f = (int)System.Math.Round(p - 0.5, System.MidpointRounding.ToEven);
                accumW = p - f;
                f1 = (f % meshSeq.NumFrames + meshSeq.StartFrame) * frameVerts;
                f2 = ((f + 1) % meshSeq.NumFrames + meshSeq.StartFrame) * frameVerts;
            }
            for (int i = 0; i < loopEnd; i++)
            {
                var p1 = src[f1 + i];
                cache.Verts[i] = accumW > 0f
                    ? new UEVector((src[f2 + i].x - p1.x) * accumW + p1.x,
                        (src[f2 + i].y - p1.y) * accumW + p1.y,
                        (src[f2 + i].z - p1.z) * accumW + p1.z)
                    : p1;
            }
        }
        else
        {
            // Tween path: the cached pose blends toward the sequence's first frame, covering no
            // more vertices than are already cached.
            if (cache.Count < loopEnd) loopEnd = cache.Count;
            cache.Count = loopEnd;
            request = loopEnd - mesh.SpecialVerts;
            int baseOff = 0;
            float denom = 0f;
            if (meshSeq != null && meshSeq.NumFrames > 0)
            {
                baseOff = meshSeq.StartFrame * frameVerts;
                denom = -1f / meshSeq.NumFrames;
            }
            // estimate is the share of the remaining tween covered since the last call; PrevFrame
            // -0.5 and frame -0.25 give 0.5. A sequence change or an estimate outside 0..1
            // restarts the tween with no blend this call.
            float estimate = 1f - frame / cache.PrevFrame;
            bool sameSeq = string.Equals(cache.Seq, seqName,
                System.StringComparison.OrdinalIgnoreCase);
            if (!sameSeq) cache.Accum = 0f;
            if (!sameSeq || estimate < 0f || 1f < estimate)
            { cache.PrevFrame = denom; estimate = 0f; cache.Seq = seqName; }
            // Accum moves toward 1 as accum += (1−accum)·estimate, so two steps of 0.5 give 0.75.
            // Above 0.97, blending stops and any vertices beyond the cached count are taken from
            // the start frame.
            float accum = (1f - cache.Accum) * estimate + cache.Accum;
            cache.Accum = accum;
            if (accum > 0.97f)
            {
                estimate = 0f;
                if (loopEnd < special)
                {
                    for (int i = loopEnd; i < special; i++)
                        cache.Verts[i] = src[baseOff + i];
                    loopEnd = special;
                    request = special - mesh.SpecialVerts;
                    cache.Count = special;
                }
            }
            if (estimate > 0f)
            {
                for (int i = 0; i < loopEnd; i++)
                {
                    var cached = cache.Verts[i];
                    var target = src[baseOff + i];
                    cache.Verts[i] = new UEVector((target.x - cached.x) * estimate
                            + cached.x,
                        (target.y - cached.y) * estimate + cached.y,
                        (target.z - cached.z) * estimate + cached.z);
                }
            }
            cache.PrevFrame = frame;
        }
        // All frameVerts are transformed, including entries above cache.Count, which keep their
        // earlier values; each call allocates a new array.
        points = new UEVector[frameVerts];
        for (int i = 0; i < frameVerts; i++)
            points[i] = c.TransformPoint(cache.Verts[i]);
        return points;
    }

    /// <summary>
    /// args[0] is the end point (zero vector if absent), and args[1] is an optional start that
    /// defaults to self's Location. The result is FastLineCheckClear called with end first, or
    /// false without a context object.
    /// </summary>
    public object FastTraceNative(UEInterpreter interp, UEFrame frame, object[] args)
    {
        var self = frame.Context ?? frame.Object;
        if (self == null) return false;
        if (Bsp == null)
            throw new System.InvalidOperationException("FastTrace reached before BSP world load");
        var traceEnd = args.Length != 0 ? UEInterpreter.AsVector3(args[0]) : UEVector.zero;
        var traceStart = args.Length > 1 && args[1] != null
            ? UEInterpreter.AsVector3(args[1])
            : UEInterpreter.AsVector3(self.GetProp(PK.Location));
        return Bsp.FastLineCheckClear(traceEnd, traceStart);
    }

    /// <summary>
    /// Argument 0 is the class, argument 2 the radius (0 if absent) and argument 3 the origin
    /// (defaults to self's Location); argument 1 is not read. The iterator goes to
    /// interp.PendingIterator and null is returned.
    /// </summary>
    public object RadiusActorsNative(UEInterpreter interp, UEFrame frame, object[] args)
    {
        var self = frame.Context ?? frame.Object;
        if (self == null) return null;
        var cls = ClassArg(args, 0);
        float radius = args.Length > 2 && args[2] != null ? UEInterpreter.AsFloat(args[2]) : 0f;
        var origin = args.Length > 3 && args[3] != null
            ? UEInterpreter.AsVector3(args[3])
            : UEInterpreter.AsVector3(self.GetProp(PK.Location));
        interp.PendingIterator = new UERadiusActorsIterator(Actors, cls, radius, origin);
        return null;
    }

    /// <summary>
    /// Same argument layout as RadiusActorsNative, plus a BSP line-of-sight predicate; the lambda
    /// reads Bsp when called.
    /// </summary>
    public object VisibleActorsNative(UEInterpreter interp, UEFrame frame, object[] args)
    {
        var self = frame.Context ?? frame.Object;
        if (self == null) return null;
        if (Bsp == null)
            throw new System.InvalidOperationException("VisibleActors reached before BSP world load");
        var cls = ClassArg(args, 0);
        float radius = args.Length > 2 && args[2] != null ? UEInterpreter.AsFloat(args[2]) : 0f;
        var origin = args.Length > 3 && args[3] != null
            ? UEInterpreter.AsVector3(args[3])
            : UEInterpreter.AsVector3(self.GetProp(PK.Location));
        interp.PendingIterator = new UEVisibleActorsIterator(Actors, cls, radius, origin,
            (target, from) => Bsp.FastLineCheckClear(target, from));
        return null;
    }
}
