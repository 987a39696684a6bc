using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// ParticleFX: each emitter's particles (AParticleFX::Update), advanced in the emitter's tick and
/// handed to the frame as <see cref="ParticleInstance"/>s. The emitter's script-visible counters
/// (Age, ElapsedTime, ParticlesAlive, ParticlesEmitted, EmissionResidue) are kept on the actor.
/// </summary>
public sealed partial class UEWorldFrameProducer
{
    /// <summary>One live particle of an emitter.</summary>
    public sealed class Particle
    {
        public UEVector Location, Velocity, Color;
        public float Age, Lifetime, Width, Length, Alpha, SpinPos, SpinRate, DripTimer;
        /// <summary>The spawn size; the drawn size grows from it towards SizeEndScale.</summary>
        public float Width0, Length0;
        public string Texture;
    }

    /// <summary>An emitter's particles and its priming state.</summary>
    public sealed class FxState
    {
        public readonly List<Particle> Particles = new();
        /// <summary>Set by InitExecution for a bPrime emitter: its first tick runs a whole
        /// lifetime ahead so the system starts full.</summary>
        public bool PrimePending;
        /// <summary>The emitter's location at the last step (a system-relative emitter carries its
        /// particles along when it moves); null before the first step.</summary>
        public UEVector? LastOrigin;

        /// <summary>The box holding the emitter and its particles (positions relative to
        /// <paramref name="origin"/> for a system-relative emitter are already world here).</summary>
        public (UEVector Min, UEVector Max) Bounds(UEVector origin)
        {
            UEVector min = origin, max = origin;
            foreach (var p in Particles)
            {
                float r = Math.Max(p.Width, p.Length) * 0.5f;
                min = new UEVector(Math.Min(min.x, p.Location.x - r), Math.Min(min.y, p.Location.y - r), Math.Min(min.z, p.Location.z - r));
                max = new UEVector(Math.Max(max.x, p.Location.x + r), Math.Max(max.y, p.Location.y + r), Math.Max(max.z, p.Location.z + r));
            }
            return (min, max);
        }
    }

    // Emitter state lives with the emitter object, so InitExecution (static, during level
    // startup) and the producer share it.
    private static readonly ConditionalWeakTable<UEObject, FxState> _fxStates = new();

    /// <summary>The particle state of an emitter (empty for one never initialised or ticked).</summary>
    public FxState FxStateOf(UEObject emitter) => _fxStates.GetValue(emitter, _ => new FxState());

    /// <summary>
    /// AParticleFX::InitExecution: the emitter starts with no particles and zeroed counters; a
    /// bPrime emitter is primed on its first tick.
    /// </summary>
    public static void ParticleFxInitExecution(UEObject actor)
    {
        if (actor == null) throw new ArgumentNullException(nameof(actor));
        var s = _fxStates.GetValue(actor, _ => new FxState());
        s.Particles.Clear();
        s.LastOrigin = null;
        s.PrimePending = UEValue.ToBool(actor.GetProp(PK.bPrime));
        actor.Props["ParticlesAlive"] = 0;
        actor.Props["ParticlesEmitted"] = 0;
        actor.Props["EmissionResidue"] = 0f;
    }

    /// <summary>
    /// AParticleFX::Tick: ages the emitter, emits what its rate owes for <paramref name="dt"/>,
    /// moves and ages every particle and drops the dead. An emitter whose emission period has
    /// run out and whose last particle died is destroyed through <paramref name="destroy"/>.
    /// </summary>
    public void TickParticleFx(UEObject actor, float dt, Action<UEObject> destroy)
    {
        var s = FxStateOf(actor);
        if (!UEValue.ToBool(actor.GetProp(PK.bUpdate))) return;
        if (s.PrimePending)
        {
            s.PrimePending = false;
            // Priming runs the emitter for one mean particle lifetime in 1/20 s steps.
            float primeTime = Sample(actor, "Lifetime", out _);
            for (float t = 0f; t < primeTime; t += 0.05f) Step(actor, s, Math.Min(0.05f, primeTime - t));
        }
        Step(actor, s, dt);

        float period = UEValue.AsFloat(actor.GetProp("Period"));
        bool steady = UEValue.ToBool(actor.GetProp(PK.bSteadyState));
        if (!steady && period > 0f && UEValue.AsFloat(actor.GetProp(PK.Age)) >= period && s.Particles.Count == 0)
            (destroy ?? DestroyActor ?? throw new InvalidOperationException("ParticleFX: no destroy hook bound"))(actor);
    }

    private void Step(UEObject actor, FxState s, float dt)
    {
        float age = UEValue.AsFloat(actor.GetProp(PK.Age)) + dt;
        actor.Props["Age"] = age;
        actor.Props["ElapsedTime"] = UEValue.AsFloat(actor.GetProp("ElapsedTime")) + dt;
        var origin = UEValue.AsVector3(actor.GetProp(PK.Location));
        // A system-relative emitter moves its particles with it.
        if (s.LastOrigin is { } last && UEValue.ToBool(actor.GetProp(PK.bSystemRelative)) && last != origin)
        {
            var moved = origin - last;
            foreach (var p in s.Particles) p.Location += moved;
        }
        s.LastOrigin = origin;

        // Forces of the step: gravity and the wind at the emitter (or per particle).
        var gravity = UEValue.AsVector3(actor.GetProp(PK.Gravity));
        bool windPerParticle = UEValue.ToBool(actor.GetProp(PK.bWindPerParticle));
        var wind = !windPerParticle && TotalWind != null ? TotalWind(origin) : UEVector.zero;
        // Attraction pulls each particle towards the emitter, per axis when it is a vector.
        var attractionProp = actor.GetProp(PK.Attraction);
        var attraction = attractionProp is UEVector av ? av
            : new UEVector(UEValue.AsFloat(attractionProp), UEValue.AsFloat(attractionProp), UEValue.AsFloat(attractionProp));
        float damping = UEValue.AsFloat(actor.GetProp("Damping"));
        bool collide = UEValue.ToBool(actor.GetProp(PK.bCollideWorld));
        bool bounce = UEValue.ToBool(actor.GetProp(PK.bBounce));
        float endScale = actor.GetProp("SizeEndScale") is { } es ? UEValue.AsFloat(es) : 1f;
        float alphaStart = actor.GetProp("AlphaStart") is { } a0 ? SampleOf(a0) : 1f;
        float alphaEnd = actor.GetProp("AlphaEnd") is { } a1 ? SampleOf(a1) : alphaStart;

        for (int i = s.Particles.Count - 1; i >= 0; i--)
        {
            var p = s.Particles[i];
            p.Age += dt;
            if (p.Age >= p.Lifetime) { s.Particles.RemoveAt(i); continue; }
            if (p.DripTimer > 0f)
            {
                // A hanging drip waits, then falls.
                p.DripTimer = Math.Max(0f, p.DripTimer - dt);
                continue;
            }
            var accel = gravity;
            if (windPerParticle && TotalWind != null) accel += TotalWind(p.Location);
            else accel += wind;
            var toOrigin = origin - p.Location;
            accel += new UEVector(toOrigin.x * attraction.x, toOrigin.y * attraction.y, toOrigin.z * attraction.z);
            p.Velocity += accel * dt;
            if (damping > 0f) p.Velocity *= Math.Max(0f, 1f - damping * dt);
            var from = p.Location;
            var to = from + p.Velocity * dt;
            if (collide && ParticleFastLineCheckClear != null && !ParticleFastLineCheckClear(to, from))
            {
                var hit = (ParticleSingleLineCheck ?? throw new InvalidOperationException("particle bounce: no line check bound"))(from, to);
                if (hit.HitLevel)
                {
                    to = hit.Location;
                    // A bouncing particle leaves mirrored off the surface; any other one stops.
                    p.Velocity = bounce ? p.Velocity - hit.Normal * (2f * UEVector.Dot(p.Velocity, hit.Normal)) : UEVector.zero;
                }
            }
            p.Location = to;
            p.SpinPos += p.SpinRate * dt;
            float t = p.Lifetime > 0f ? p.Age / p.Lifetime : 1f;
            p.Alpha = alphaStart + (alphaEnd - alphaStart) * t;
            float grow = 1f + (endScale - 1f) * t;
            p.Width = p.Width0 * grow;
            p.Length = p.Length0 * grow;
        }

        // Emission: the rate owed this step, the fraction carried as the residue.
        bool emit = actor.GetProp(PK.bEmit) is not { } e || UEValue.ToBool(e);
        float period = UEValue.AsFloat(actor.GetProp("Period"));
        if (period > 0f && !UEValue.ToBool(actor.GetProp(PK.bSteadyState)) && age > period) emit = false;
        int emitted = 0;
        if (emit)
        {
            float lod = actor.GetProp(PK.LOD) is { } l ? UEValue.AsFloat(l) : 1f;
            float owed = UEValue.AsFloat(actor.GetProp("EmissionResidue")) + Sample(actor, "ParticlesPerSec", out _) * lod * dt;
            int max = UEValue.ToInt(actor.GetProp(PK.ParticlesMax));
            while (owed >= 1f)
            {
                owed -= 1f;
                if (max > 0 && s.Particles.Count >= max) continue;
                s.Particles.Add(Spawn(actor, origin));
                emitted++;
            }
            actor.Props["EmissionResidue"] = owed;
        }
        actor.Props["ParticlesEmitted"] = UEValue.ToInt(actor.GetProp(PK.ParticlesEmitted)) + emitted;
        actor.Props["ParticlesAlive"] = s.Particles.Count;
    }

    private Particle Spawn(UEObject actor, UEVector origin)
    {
        // The source box around the emitter.
        float sw = Sample(actor, "SourceWidth", out _), sh = Sample(actor, "SourceHeight", out _), sd = Sample(actor, "SourceDepth", out _);
        var rot = UEValue.AsRotator(actor.GetProp(PK.Rotation));
        var (fwd, right, up) = UEValue.GetAxes(rot);
        var pos = origin + right * ((NextFrand() - 0.5f) * sw) + up * ((NextFrand() - 0.5f) * sh) + fwd * ((NextFrand() - 0.5f) * sd);
        // The direction spreads around the emitter's forward by the angular spreads (degrees).
        float spreadW = Sample(actor, "AngularSpreadWidth", out _) * MathF.PI / 180f;
        float spreadH = Sample(actor, "AngularSpreadHeight", out _) * MathF.PI / 180f;
        float yaw = (NextFrand() - 0.5f) * spreadW, pitch = (NextFrand() - 0.5f) * spreadH;
        var dir = fwd * (MathF.Cos(yaw) * MathF.Cos(pitch)) + right * (MathF.Sin(yaw) * MathF.Cos(pitch)) + up * MathF.Sin(pitch);
        var vel = dir * Sample(actor, "Speed", out _);
        if (UEValue.ToBool(actor.GetProp(PK.bVelocityRelative))) vel += UEValue.AsVector3(actor.GetProp(PK.Velocity));
        var p = new Particle
        {
            Location = pos,
            Velocity = vel,
            Lifetime = Sample(actor, "Lifetime", out _),
            SpinRate = Sample(actor, "SpinRate", out _),
            DripTimer = Sample(actor, "DripTime", out _),
            Color = ColorSample(actor.GetProp("ColorStart")),
            Texture = TextureSample(actor),
        };
        p.Width = p.Width0 = Sample(actor, PK.SizeWidth, "SizeWidth");
        p.Length = p.Length0 = Sample(actor, PK.SizeLength, "SizeLength");
        p.Alpha = actor.GetProp("AlphaStart") is { } a ? SampleOf(a) : 1f;
        return p;
    }

    // a float property, or a FloatParams struct sampled as Base + Rand * FRand
    private float Sample(UEObject actor, string name, out bool present)
    {
        var v = actor.GetProp(name);
        present = v != null;
        return v == null ? 0f : SampleOf(v);
    }

    private float Sample(UEObject actor, int key, string name)
    {
        var v = actor.GetProp(key) ?? actor.GetProp(name);
        return v == null ? 0f : SampleOf(v);
    }

    private float SampleOf(object v)
    {
        if (v is UEObject range)
            return UEValue.AsFloat(range.GetProp(PK.Base)) + UEValue.AsFloat(range.GetProp(PK.Rand)) * NextFrand();
        return UEValue.AsFloat(v);
    }

    // a ColorParams struct: Base + Rand * FRand per channel, 0..255, given as 0..1
    private UEVector ColorSample(object v)
    {
        if (v is not UEObject cp) return new UEVector(1, 1, 1);
        UEVector Channel(object c) => c is UEObject col
            ? new UEVector(UEValue.ToInt(col.GetProp(PK.R)), UEValue.ToInt(col.GetProp(PK.G)), UEValue.ToInt(col.GetProp(PK.B)))
            : UEVector.zero;
        // A plain Color reads as itself.
        if (cp.GetProp(PK.Base) == null) return Channel(cp) / 255f;
        var b = Channel(cp.GetProp(PK.Base));
        var r = Channel(cp.GetProp(PK.Rand));
        return new UEVector(b.x + r.x * NextFrand(), b.y + r.y * NextFrand(), b.z + r.z * NextFrand()) / 255f;
    }

    private string TextureSample(UEObject actor)
    {
        if (actor.GetProp(PK.Textures) is not IList texs || texs.Count == 0) return null;
        int live = 0;
        foreach (var t in texs) if (t != null) live++;
        if (live == 0) return null;
        // One of the set textures, drawn from the render stream.
        int k = RandRange != null ? RandRange(0, live) : (int)(NextFrand() * live) % live;
        foreach (var t in texs)
            if (t != null && k-- == 0) return WorldFrameProjector.AssetPath(t);
        return null;
    }

    /// <summary>The particles of every live emitter the frame drew, positions in the world: one
    /// entry per DrawParticleSystem call, i.e. per view that draws the emitter, with that view and
    /// the particle's Alpha. A frame without DrawFrame draws none.</summary>
    private List<ParticleInstance> ParticleDrawerFade(IList<UEObject> actors, DrawResult drawn)
    {
        var list = new List<ParticleInstance>();
        if (drawn == null) return list;
        foreach (var a in actors)
        {
            if (a == null || a.Destroyed || !_fxStates.TryGetValue(a, out var s) || s.Particles.Count == 0) continue;
            if (!drawn.ActorViews.TryGetValue(a.ObjectId, out var views)) continue;
            foreach (int view in views)
                foreach (var p in s.Particles)
                    list.Add(new ParticleInstance(a.ObjectId, p.Location, p.Width, p.Length, p.Alpha, p.Color,
                        p.SpinPos, p.Texture, p.Velocity, p.DripTimer, p.SpinRate, view));
        }
        return list;
    }
}
