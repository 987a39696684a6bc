/*
 * Implements the level runtime's perception and animation-timing natives: pawn line-of-sight and
 * can-see tests, per-tick sight counters that fire SeePlayer and EnemyNotVisible, player
 * visibility, auto-aim target picking, noise hearing and animation frame stepping. Most arithmetic
 * wraps float inputs with X87 and passes partial results through R64 (X87Ext.Round64), so rounding
 * happens at fixed points; non-finite inputs fall back to plain float or double math.
 * PawnLineOfSightTo is the shared core. PawnSightTick, ShowSelf, CheckEnemyVisible, TestCanSeeMe,
 * ConsiderTarget and the LineOfSightTo/CanSee natives all call it, and it reads and writes each
 * pawn's bLOSflag and Stimulus properties. Noise runs MakeNoiseNative → CheckNoiseHearing →
 * PawnCanHear for each listening pawn, and hearing also ends in a SightLineClear trace.
 */
using System;
using System.Collections.Generic;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        /// <summary>
        /// Builds the catalog only on the first call. Later calls keep the existing catalog, even
        /// when they pass a different directory.
        /// </summary>
        public void LoadMeshCatalogFromInstall(string systemDir)
        {
            if (MeshCatalog == null)
                MeshCatalog = new Hp1SkeletalMeshCatalog(systemDir);
        }

        /// <summary>
        /// The live mesh/animation source for this session, or null before an install is loaded. The
        /// source is built once per catalog and rebuilt when the catalog changes.
        /// </summary>
        public UEMeshSource MeshSource { get => MeshSourceChecked(); }

        /// <summary>
        /// The cached source is reused only while the catalog it was built from is still the
        /// current MeshCatalog, compared by reference. Once MeshCatalog is replaced, a new
        /// UEMeshSource is built, and the cache and its catalog marker are both set in one
        /// expression.
        /// </summary>
        UEMeshSource MeshSourceChecked()
        {
            // Guard the lazy construct-and-assign, not just the cache read: two unguarded first users
            // would each build a source and memoize a different instance.
            UECoreOwner.Check("UELevelRuntime.MeshSource");
            // With no catalog the result is null and the cached fields are left as they are.
            if (MeshCatalog == null)
                return null;
            return _meshSource != null && ReferenceEquals(_meshSourceCatalog, MeshCatalog)
                ? _meshSource
                : _meshSource = new UEMeshSource(_meshSourceCatalog = MeshCatalog);
        }

        // Returns null for anything unresolvable -- no catalog, no Mesh, or the mesh or sequence
        // unknown to the install.
        public UEAnimSequenceInfo AnimSequenceLookup(UEObject actor, string sequenceName)
        {
            if (MeshCatalog == null || actor == null || string.IsNullOrEmpty(sequenceName))
                return null;
            // A Mesh property that is unset or not a UEResourceRef ends the lookup with null.
            if (actor.GetProp(PK.Mesh) is not UEResourceRef meshRef)
                return null;

            Hp1AnimSequence sequence;
            // SkeletalMesh refs search by name in the collection that AnimationOf returns for the
            // actor and the catalog entry; a null collection or a missing name gives null. Any
            // other mesh class asks the catalog directly by ref and sequence name.
            if (meshRef.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                sequence = AnimationOf(actor, MeshCatalog.Get(meshRef)) is { } own
                    && own.TryGetValue(sequenceName, out var s) ? s : null;
            else
                sequence = MeshCatalog.FindSequence(meshRef, sequenceName);
            if (sequence is null)
                return null;
            // Each notify's time and function name is copied into a fresh list that the returned
            // info owns.
            var notifies = new List<(float Time, string Function)>(sequence.Notifies.Length);
            foreach (var n in sequence.Notifies)
                notifies.Add((n.Time, n.Function));
            return new UEAnimSequenceInfo
            {
                Name = sequence.Name, Rate = sequence.Rate, NumFrames = sequence.NumFrames,
                Group = sequence.Group, Notifies = notifies,
            };
        }

        static X87Ext X87(float v) => X87Ext.From(v);

        static X87Ext R64(X87Ext v) => X87Ext.Round64(v);

        /// <summary>
        /// Each difference, each square and each partial sum is rounded in turn, summed x, then y,
        /// then z, so callers that must agree on a distance should all use this one helper.
        /// </summary>
        static X87Ext DistSq87(UEVector a, UEVector b)
        {
            var dx = R64(X87(a.x) - X87(b.x));
            var dy = R64(X87(a.y) - X87(b.y));
            var dz = R64(X87(a.z) - X87(b.z));
            return R64(R64(R64(dx * dx) + R64(dy * dy)) + R64(dz * dz));
        }

        internal static float LosDistSq(UEVector a, UEVector b) => DistSq87(a, b).ToFloat();

        /// <summary>
        /// For non-pawns, the fov form returns sightRadius², and the no-fov form returns a fixed
        /// 1.6e7 for players or 9e6 otherwise. For pawns, visibility scales a base range, clamped
        /// to at most 1: visibility/128 with fov, (visibility+16)×0.015 without. Example without
        /// fov: visibility 50 gives 66×0.015=0.99, times 4000 gives 3960, squared 15,681,600, which
        /// is under the 1.6e7 cap and so is returned.
        /// </summary>
        internal static X87Ext LosRangeSq(bool checkFov, bool otherIsPawn, bool selfIsPlayer, int visibility, float sightRadius)
        {
            if (!otherIsPawn)
                return checkFov ? X87(sightRadius * sightRadius) : X87(selfIsPlayer ? 1.6e7f : 9e6f);

            var one = X87(1f);
            var scale = checkFov
                ? X87(visibility) * X87(0.0078125f)
                : X87Ext.From(visibility + 16) * X87(0.015f);
            // Scales of 1 or more are clamped to exactly 1, so high visibility never stretches
            // range past the base radius.
            if (one.CompareTo(scale) <= 0)
                scale = one;
            var range = R64(scale * X87(checkFov ? sightRadius : selfIsPlayer ? 5000f : 4000f));
            var rangeSq = R64(range * range);
            var cap = checkFov
                ? (selfIsPlayer ? 1.6e7f : 1.2e7f)
                : (selfIsPlayer ? 2.5e7f : 1.6e7f);
            // The cap wins whenever it is less than or equal to the squared range.
            if (X87(cap).CompareTo(rangeSq) <= 0)
                return X87(cap);
            // The fov result is rounded through float; the no-fov result stays at X87Ext
            // precision.
            return checkFov ? X87(rangeSq.ToFloat()) : rangeSq;
        }

        /// <summary>
        /// The forward·dir dot product minus peripheral is weighted 0.8 when positive and 0.17
        /// otherwise, then 0.2 is added. Facing the target squarely with peripheral 0.5 gives
        /// 0.5×0.8+0.2=0.6. Only a margin below about -1.18 drives the result to zero or below,
        /// which the caller treats as unseen.
        /// </summary>
        internal static float LosStimulus(UEVector forward, UEVector dir, float peripheral)
        {
            var dot = R64(R64(R64(X87(forward.x) * X87(dir.x) + X87(forward.y) * X87(dir.y))
                              + X87(forward.z) * X87(dir.z)) - X87(peripheral));
            var weight = X87(dot.Sign <= 0 ? 0.17f : 0.8f);
            return R64(R64(dot * weight) + X87(0.2f)).ToFloat();
        }

        /// <summary>
        /// Adds the squared height gap, divided by max(skill+1, 1), to distSq, then divides by
        /// stimulus². Example: dz 100 and skill 1 give 50²=2500. With distSq 1e6 and stimulus 0.6,
        /// the result is 1,002,500/0.36 ≈ 2,784,722. The caller only gets here with a positive
        /// stimulus.
        /// </summary>
        internal static float LosEffectiveDistSq(float otherZ, float selfZ, float skill, float stimulus, float distSq)
        {
            var dz = R64(X87(otherZ) - X87(selfZ));
            if (dz.Sign < 0)
                dz = X87Ext.From(0) - dz;
            var skillDiv = R64(X87(skill) + X87(1f));
            // A skill of 0 or below would shrink the divisor under 1 and magnify height, so the
            // divisor is floored at 1.
            if (X87(1f).CompareTo(skillDiv) >= 0)
                skillDiv = X87(1f);
            var scaled = X87Ext.Div64(dz, skillDiv);
            return X87Ext.Div64(R64(R64(scaled * scaled) + X87(distSq)), X87(stimulus) * X87(stimulus)).ToFloat();
        }

        /// <summary>
        /// Returns the point 80% of the collision height above z. For example, z 0 and height 50
        /// give 40.
        /// </summary>
        internal static float LosTopZ(float z, float collisionHeight)
            => R64(X87(collisionHeight) * X87(0.8f) + X87(z)).ToFloat();

        /// <summary>
        /// Corners are ranked by the squared size of each corner vector itself. Index 0 seeds both
        /// picks. A later corner becomes farthest only if strictly larger; otherwise it becomes
        /// nearest only if strictly smaller. Ties keep the earlier index, so four equal corners
        /// return (0,0). The array must hold at least four entries.
        /// </summary>
        internal static (int Nearest, int Farthest) LosCornerPick(UEVector[] corners)
        {
            static X87Ext SizeSq(UEVector v) => UEVector.SizeSquared64(v.x, v.y, v.z);

            var nearestSq = SizeSq(corners[0]).ToFloat();
            var farthestSq = nearestSq;
            var nearest = 0;
            var farthest = 0;
            for (var i = 1; i < 4; i++)
            {
                var sq = SizeSq(corners[i]);
                if (sq.CompareTo(X87(farthestSq)) > 0)
                {
                    farthestSq = sq.ToFloat();
                    farthest = i;
                }
                else if (sq.CompareTo(X87(nearestSq)) < 0)
                {
                    nearestSq = sq.ToFloat();
                    nearest = i;
                }
            }
            return (nearest, farthest);
        }

        /// <summary>
        /// True when loudness²·k is below dist. For non-finite loudness the test runs in double;
        /// because it is written as a negated ≥, a NaN loudness also yields true.
        /// </summary>
        static bool LoudSqBelow(float loudness, float k, float dist)
        {
            if (!float.IsFinite(loudness))
                return !((double)loudness * loudness * k >= dist);
            return R64(R64(X87(loudness) * X87(loudness)) * X87(k)).CompareTo(X87(dist)) < 0;
        }

        static bool LoudSuppresses(float slotLoudness, float loudness)
        {
            if (!float.IsFinite(loudness) || !float.IsFinite(slotLoudness))
                return !(loudness * 0.9 > slotLoudness);
            return R64(X87(loudness) * X87Ext.From(0.9)).CompareTo(X87(slotLoudness)) <= 0;
        }

        /// <summary>
        /// True iff <paramref name="self"/> can see <paramref name="other"/>.
        /// </summary>
        public bool PawnLineOfSightTo(UEObject self, UEObject other, bool checkFov)
        {
            // A missing viewer or target can never be seen.
            if (self is null || other is null)
                return false;

            // When the target is the viewer's Enemy, the fov test is dropped. Other fov calls flip
            // bLOSflag on every call, and later steps use that flag to alternate which probes run.
            var isEnemy = ReferenceEquals(other, self.GetProp(PK.Enemy) as UEObject);
            if (isEnemy)
                checkFov = false;
            else if (checkFov)
                self.Props["bLOSflag"] = !PropBool(self, "bLOSflag");

            var selfLoc = ActorLocation(self);
            var otherLoc = ActorLocation(other);
            var dir = otherLoc - selfLoc;

            var otherIsPawn = IsPawn(other);
            var distSq = LosDistSq(otherLoc, selfLoc);
            // Non-pawn targets pass visibility 0, which LosRangeSq ignores on its non-pawn path.
            var sightRangeSq = LosRangeSq(
                checkFov,
                otherIsPawn,
                PropBool(self, "bIsPlayer"),
                otherIsPawn ? VisibilityOf(other) : 0,
                UEInterpreter.AsFloat(self.GetProp(PK.SightRadius)));
            // Beyond the sight range, the check fails before any stimulus is computed or any trace
            // is made.
            if (X87(distSq).CompareTo(sightRangeSq) > 0)
                return false;

            float effDist;
            if (checkFov)
            {
                var normDir = SafeNormalShipped(dir);
                var visResult = LosStimulus(ActorForward(self, "Rotation"), normDir,
                    UEInterpreter.AsFloat(self.GetProp(PK.PeripheralVision)));
                // Stimulus is written before the test, so a rejection leaves the raw (zero or
                // negative) value on the viewer.
                self.Props["Stimulus"] = visResult;
                if (visResult <= 0.0f)
                    return false;

                effDist = LosEffectiveDistSq(otherLoc.z, selfLoc.z,
                    UEInterpreter.AsFloat(self.GetProp(PK.Skill)), visResult, distSq);
                // The effective distance is compared against the range rounded to float, not at
                // X87Ext precision.
                if (sightRangeSq.ToFloat() < effDist)
                    return false;
                // A pawn that passed the fov test publishes its full stimulus; the enemy and
                // no-fov calls leave the field wherever the caller's cadence left it.
                self.Props["Stimulus"] = 1.0f;
            }
            else
                effDist = distSq;

            // Traces start at eye level: the viewer's origin raised by BaseEyeHeight.
            var rayStart = selfLoc;
            rayStart.z += UEInterpreter.AsFloat(self.GetProp(PK.BaseEyeHeight));

            // For the enemy, the eye and then the feet are traced to the target origin. A hit
            // records both positions. A miss beyond 1e6 (1000 units) fails, and a miss within it
            // falls through to the top and corner probes.
            if (isEnemy)
            {
                if (SightLineClear(otherLoc, rayStart) || SightLineClear(otherLoc, selfLoc))
                {
                    self.Props["LastSeeingPos"] = selfLoc;
                    self.Props["LastSeenPos"] = ActorLocation(other);
                    return true;
                }
                if (effDist > 1e6f)
                    return false;
            }
            else if (effDist > 1e6f)
            {
                // For distant non-enemies, pawn targets are rejected when bLOSflag is clear and
                // effDist exceeds half the range, and non-players then fail whenever FrandHook is
                // below 0.5. The survivors, and all non-pawns, get one eye-to-origin trace.
                if (otherIsPawn)
                {
                    if (!PropBool(self, "bLOSflag")
                        && (sightRangeSq * X87Ext.From(0.5)).CompareTo(X87(effDist)) < 0)
                        return false;
                    // Non-player viewers need FrandHook installed before the random cutoff can
                    // run; without it the call throws instead of guessing.
                    if (!PropBool(self, "bIsPlayer")
                        && FrandHook == null)
                        throw new NotSupportedException("LineOfSightTo RNG branch reached without FrandHook, actor=" + self.GetProp(PK.Name));
                    if (!PropBool(self, "bIsPlayer")
                        && FrandHook().CompareTo(X87Ext.From(0.5)) < 0)
                        return false;
                }
                return SightLineClear(otherLoc, rayStart);
            }

            // The top-of-target probe runs on no-fov calls, and on fov calls only when the
            // just-toggled bLOSflag is clear.
            if (!checkFov || !PropBool(self, "bLOSflag"))
            {
                var eyeHeightTarget = new UEVector(
                    otherLoc.x,
                    otherLoc.y,
                    LosTopZ(otherLoc.z, UEInterpreter.AsFloat(other.GetProp(PK.CollisionHeight))));
                if (SightLineClear(eyeHeightTarget, rayStart))
                    return true;
            }

            var cornerDist = effDist;
            // Corner probes are limited to pawn targets within 500 units (250000 squared).
            if (cornerDist > 250000.0f)
                return false;
            if (!otherIsPawn)
                return false;
            var cr = UEInterpreter.AsFloat(other.GetProp(PK.CollisionRadius));
            // Builds the four corners of a square with half-side CollisionRadius around the
            // target, at its origin height.
            var corners = new[]
            {
                new UEVector(otherLoc.x - cr, otherLoc.y + cr, otherLoc.z),
                new UEVector(otherLoc.x + cr, otherLoc.y + cr, otherLoc.z),
                new UEVector(otherLoc.x - cr, otherLoc.y - cr, otherLoc.z),
                new UEVector(otherLoc.x + cr, otherLoc.y - cr, otherLoc.z),
            };

            var (nearest, farthest) = LosCornerPick(corners);
            var bLOS = PropBool(self, "bLOSflag");
            // Only the two middle-ranked corners are candidates. With fov and bLOS set, the first
            // is skipped and the second probed. With bLOS clear, the first is probed and, with
            // fov, the second is then skipped. So an fov call probes one corner, alternating with
            // bLOSflag, and a no-fov call probes both. The local bLOS is never written back.
            for (var i = 0; i < corners.Length; i++)
            {
                // The nearest and the farthest corner are not probed.
                if (i == nearest || i == farthest)
                    continue;
                if (bLOS && checkFov)
                {
                    bLOS = false;
                    continue;
                }
                bLOS = true;
                if (SightLineClear(corners[i], rayStart))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// SightCounter decrement and SeePlayer/EnemyNotVisible dispatch for one pawn tick.
        /// </summary>
        internal void PawnSightTick(UEInterpreter interp, UEObject pawn, float dt)
        {
            // A counter that is negative or NaN first gets 0.2 added, then dt is subtracted.
            // Example: -0.05 with dt 0.03 becomes 0.12.
            var counterKey = UEObject.PropKey(pawn.Class, "Pawn", "SightCounter");
            var counter = UEInterpreter.AsFloat(pawn.GetProp(counterKey));
            if (X87Below(counter, 0f))
                counter += 0.2f;
            counter -= dt;
            pawn.Props[counterKey] = counter;

            // A visible player makes each other pawn test whether it sees this pawn.
            if (UEInterpreter.ToBool(pawn.GetDeclared("Pawn", "bIsPlayer"))
                && !UEInterpreter.ToBool(pawn.GetDeclared("Actor", "bHidden")))
                ShowSelf(interp, pawn);

            // Once the counter drops below zero, a pawn probing EnemyNotVisible rechecks its enemy
            // and resets the counter to 0.1.
            if (X87Below(UEInterpreter.AsFloat(pawn.GetProp(counterKey)), 0f)
                && UEInterpreter.IsProbing(pawn, "EnemyNotVisible"))
            {
                CheckEnemyVisible(interp, pawn);
                pawn.Props[counterKey] = 0.1f;
            }
        }

        /// <summary>
        /// Written as !(a &gt;= b), so a NaN counter counts as below zero.
        /// </summary>
        static bool X87Below(float a, float b) => !(a >= b);

        void ShowSelf(UEInterpreter interp, UEObject self)
        {
            // Walks PawnList through nextPawn. A seer must have its own SightCounter below zero,
            // be probing SeePlayer and pass an fov line-of-sight, and that test toggles the seer's
            // bLOSflag.
            for (var seer = interp.GetLevelInfo()?.GetProp(PK.PawnList) as UEObject; seer != null;
                 seer = seer.GetDeclared("Pawn", "nextPawn") as UEObject)
            {
                if (!ReferenceEquals(seer, self)
                    && X87Below(UEInterpreter.AsFloat(seer.GetDeclared("Pawn", "SightCounter")), 0f)
                    && UEInterpreter.IsProbing(seer, "SeePlayer")
                    && PawnLineOfSightTo(seer, self, true))
                    UELifecycle.CallEvent(interp, seer, "SeePlayer", self);
            }
        }

        void CheckEnemyVisible(UEInterpreter interp, UEObject self)
        {
            // With no Enemy there is nothing to check. A failed no-fov sight test fires
            // EnemyNotVisible, and a pass refreshes LastSeenTime from LevelClockSeconds.
            if (self.GetDeclared("Pawn", "Enemy") is not UEObject enemy)
                return;
            if (!PawnLineOfSightTo(self, enemy, false))
            {
                UELifecycle.CallEvent(interp, self, "EnemyNotVisible");
                return;
            }
            self.SetDeclared("Pawn", "LastSeenTime", LevelClockSeconds);
        }

        /// <summary>
        /// Only the low 8 bits of Visibility are kept.
        /// </summary>
        static int VisibilityOf(UEObject actor) => UEInterpreter.ToInt(actor.GetProp(PK.Visibility)) & 255;

        static UEVector SafeNormalShipped(UEVector v) => v.normalized;

        /// <summary>
        /// The frame's Context is preferred over its Object. A missing or non-object argument
        /// becomes null, which yields false.
        /// </summary>
        public object LineOfSightToNative(UEInterpreter interp, UEFrame frame, object[] args)
            => PawnLineOfSightTo(frame.Context ?? frame.Object, args.Length > 0 ? args[0] as UEObject : null, false);

        public object CanSeeNative(UEInterpreter interp, UEFrame frame, object[] args)
            => PawnLineOfSightTo(frame.Context ?? frame.Object, args.Length > 0 ? args[0] as UEObject : null, true);

        /// <summary>
        /// A player whose ViewTarget is this actor always sees it. Otherwise the squared distance
        /// must be below (CollisionRadius+3.6)×100000; radius 17 gives 2,060,000, about 1435 units.
        /// Unless the player is in behind view, dot² must reach a quarter of distSq. Then the
        /// player's no-fov line-of-sight decides.
        /// </summary>
        bool TestCanSeeMe(UEObject self, UEObject player)
        {
            if (player == null)
                return false;
            if (ReferenceEquals(player.GetProp(PK.ViewTarget) as UEObject, self))
                return true;

            var selfLoc = ActorLocation(self);
            var playerLoc = ActorLocation(player);
            var radius = UEInterpreter.AsFloat(self.GetProp(PK.CollisionRadius));
            var toSelf = selfLoc - playerLoc;
            var viewDir = ActorForward(player, "ViewRotation");
            var behindView = PropBool(player, "bBehindView");

            // Non-finite radius or offset runs the same tests in double.
            if (!float.IsFinite(radius) || !float.IsFinite(toSelf.x) || !float.IsFinite(toSelf.y) || !float.IsFinite(toSelf.z))
            {
                var dx = (double)selfLoc.x - playerLoc.x;
                var dy = (double)selfLoc.y - playerLoc.y;
                var dz = (double)selfLoc.z - playerLoc.z;
                var wideDistSq = (float)(dx * dx + dy * dy + dz * dz);
                if (!((radius + 3.6) * 100000d > wideDistSq))
                    return false;
                var wideDot = (double)viewDir.x * toSelf.x + (double)viewDir.y * toSelf.y + (double)viewDir.z * toSelf.z;
                if (!behindView && wideDistSq * 0.25f > wideDot * wideDot)
                    return false;
                return PawnLineOfSightTo(player, self, false);
            }

            var distSq = DistSq87(selfLoc, playerLoc).ToFloat();
            var maxDistSq = R64(R64(X87(radius) + X87Ext.From(3.6)) * X87Ext.From(100000d));
            if (maxDistSq.CompareTo(X87(distSq)) <= 0)
                return false;
            if (!behindView)
            {
                var dot = R64(R64(R64(X87(viewDir.x) * X87(toSelf.x)) + R64(X87(viewDir.y) * X87(toSelf.y)))
                              + R64(X87(viewDir.z) * X87(toSelf.z)));
                // If ActorForward gives a unit vector, this requires |cos| of the angle to be at
                // least 0.5. Because the dot is squared, that bound also holds behind the player.
                if (X87(distSq * 0.25f).CompareTo(R64(dot * dot)) > 0)
                    return false;
            }
            return PawnLineOfSightTo(player, self, false);
        }

        public object PlayerCanSeeMeNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            // With no calling object the native answers false.
            if (self is null) return false;
            var netMode = UEInterpreter.ToInt(interp.GetLevelInfo()?.GetProp(PK.NetMode));
            // Only NetMode 0 is handled; any other mode throws rather than walking the pawn list.
            if (netMode != 0)
                throw new NotSupportedException("PlayerCanSeeMe: shipped walks the PawnList only for NetMode!=0 (Engine.dll.c:97495-97510); this port runs standalone, NetMode=" + netMode);
            if (Viewport == null)
                throw new InvalidOperationException("PlayerCanSeeMe reached before the local viewport exists");
            // The viewing player is the Actor held by the local Viewport.
            return TestCanSeeMe(self, Viewport.GetProp(PK.Actor) as UEObject);
        }

        /// <summary>
        /// The candidate must lie ahead of projStart along fireDir and within 2000 units (4e6
        /// squared). Its aim is the projection divided by distance. It replaces best only when its
        /// aim strictly beats bestAim and a no-fov line-of-sight passes. Example: projection 900 at
        /// distance 1000 gives aim 0.9, which beats 0.85.
        /// </summary>
        bool ConsiderTarget(UEObject self, UEObject candidate, UEVector fireDir, UEVector projStart,
            ref float bestAim, ref float bestDist, ref UEObject best)
        {
            var loc = ActorLocation(candidate);
            var dx = R64(X87(loc.x) - X87(projStart.x));
            var dy = R64(X87(loc.y) - X87(projStart.y));
            var dz = R64(X87(loc.z) - X87(projStart.z));
            // Summed z, y, x, the reverse of DistSq87's order.
            var along = R64(R64(R64(X87(fireDir.z) * dz) + R64(X87(fireDir.y) * dy)) + R64(X87(fireDir.x) * dx));
            if (along.Sign <= 0)
                return false;
            var alongF = along.ToFloat();
            var distSq = R64(R64(R64(dz * dz) + R64(dy * dy)) + R64(dx * dx));
            if (distSq.CompareTo(X87(4e6f)) >= 0)
                return false;
            // The distance comes from distSq widened to double and square-rooted, then narrowed to
            // float.
            var dist = X87Ext.Sqrt64(X87Ext.From(distSq.ToDouble())).ToFloat();
            var aim = X87Ext.Div64(X87(alongF), X87(dist));
            // A non-finite bestAim blocks every candidate unless it is negative infinity, which
            // admits any aim.
            if (float.IsFinite(bestAim) ? aim.CompareTo(X87(bestAim)) <= 0 : !float.IsNegativeInfinity(bestAim))
                return false;
            if (!PawnLineOfSightTo(self, candidate, false))
                return false;
            bestAim = aim.ToFloat();
            bestDist = dist;
            best = candidate;
            return true;
        }

        public object PickTargetNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            if (self is null) return null;
            // args[0] and args[1] are in/out best aim and distance, written back after the scan.
            // Missing args default to zero vectors and values.
            var bestAim = args.Length > 0 ? UEInterpreter.AsFloat(args[0]) : 0.0f;
            var bestDist = args.Length > 1 ? UEInterpreter.AsFloat(args[1]) : 0.0f;
            var fireDir = UEInterpreter.AsVector3(args.Length > 2 ? args[2] : null);
            var projStart = UEInterpreter.AsVector3(args.Length > 3 ? args[3] : null);
            var level = interp.GetLevelInfo();
            UEObject best = null;
            for (var cur = level?.GetProp(PK.PawnList) as UEObject; cur != null;
                 cur = cur.GetProp(PK.nextPawn) as UEObject)
            {
                // Candidates are other pawns with Health above 0 and bProjTarget that are not on
                // the caller's team; the highest aim wins.
                if (!ReferenceEquals(cur, self)
                    && UEInterpreter.ToInt(cur.GetProp(PK.Health)) > 0
                    && PropBool(cur, "bProjTarget")
                    && !SameTeam(level, self, cur))
                    ConsiderTarget(self, cur, fireDir, projStart, ref bestAim, ref bestDist, ref best);
            }
            if (args.Length > 0) args[0] = bestAim;
            if (args.Length > 1) args[1] = bestDist;
            return best;
        }

        static bool SameTeam(UEObject level, UEObject self, UEObject other)
        {
            // Returns false unless both sides have replication info and the Game has bTeamGame
            // set; only then are the two Team values compared.
            if (self.GetProp(PK.PlayerReplicationInfo) is not UEObject selfRep)
                return false;
            if (other.GetProp(PK.PlayerReplicationInfo) is not UEObject otherRep)
                return false;
            if (level?.GetProp(PK.Game) is not UEObject game)
                return false;
            if (!PropBool(game, "bTeamGame"))
                return false;
            return UEInterpreter.ToInt(selfRep.GetProp(PK.Team)) == UEInterpreter.ToInt(otherRep.GetProp(PK.Team));
        }

        public object PickAnyTargetNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            if (self is null) return null;
            var bestAim = args.Length > 0 ? UEInterpreter.AsFloat(args[0]) : 0.0f;
            var bestDist = args.Length > 1 ? UEInterpreter.AsFloat(args[1]) : 0.0f;
            var fireDir = UEInterpreter.AsVector3(args.Length > 2 ? args[2] : null);
            var projStart = UEInterpreter.AsVector3(args.Length > 3 ? args[3] : null);
            UEObject best = null;
            for (var i = 0; i < Actors.Count; i++)
            {
                var actor = Actors[i];
                // Scans Actors and skips null entries, classless or destroyed actors, and pawns,
                // so only non-pawn projectile targets compete.
                if (actor?.Class is not null && !actor.Destroyed
                    && PropBool(actor, "bProjTarget") && !IsPawn(actor))
                    ConsiderTarget(self, actor, fireDir, projStart, ref bestAim, ref bestDist, ref best);
            }
            if (args.Length > 0) args[0] = bestAim;
            if (args.Length > 1) args[1] = bestDist;
            return best;
        }

        /// <summary>
        /// A non-negative rate advances frame by elapsed×rate. A negative rate is scaled by speed
        /// and floored at minRate. Example: rate -0.01 at speed 300 gives 3, above minRate 0.5, so
        /// elapsed 0.1 adds 0.3.
        /// </summary>
        internal static float AnimFrameAdvance(float frame, float animRate, float minRate, UEVector vel, float elapsed)
        {
            if (!float.IsFinite(frame) || !float.IsFinite(animRate) || !float.IsFinite(minRate) || !float.IsFinite(elapsed)
                || !float.IsFinite(vel.x) || !float.IsFinite(vel.y) || !float.IsFinite(vel.z))
            {
                var rate = animRate >= 0f ? animRate : Math.Max(minRate, -animRate * vel.magnitude);
                return frame + rate * elapsed;
            }
            if (animRate >= 0f)
                return R64(X87(elapsed) * X87(animRate) + X87(frame)).ToFloat();
            var moveRate = X87Ext.From(0) - R64(UEVector.Size64Ext(vel.x, vel.y, vel.z) * X87(animRate));
            if (X87(minRate).CompareTo(moveRate) >= 0)
                moveRate = X87(minRate);
            return R64(R64(moveRate * X87(elapsed)) + X87(frame)).ToFloat();
        }

        /// <summary>
        /// Advances alpha by elapsed×tweenRate and flags ended at 1 or more, without clamping.
        /// Example: 0.9 + 0.05×4 = 1.1, and ended is true.
        /// </summary>
        internal static float TweenAlphaStep(float alpha, float tweenRate, float elapsed, out bool ended)
        {
            if (!float.IsFinite(alpha) || !float.IsFinite(tweenRate) || !float.IsFinite(elapsed))
            {
                var next = alpha + elapsed * tweenRate;
                ended = next >= 1f;
                return next;
            }
            var step = R64(X87(elapsed) * X87(tweenRate) + X87(alpha));
            ended = step.CompareTo(X87(1f)) >= 0;
            return step.ToFloat();
        }

        /// <summary>
        /// Returns the share of elapsed time after the mark was crossed. With from 0.2, frame 0.6,
        /// mark 0.5 and elapsed 0.1, that is 0.1×0.1/0.4 = 0.025. When frame equals from, the plain
        /// float division runs.
        /// </summary>
        internal static float AnimElapsedRemainder(float frame, float mark, float elapsed, float from)
        {
            if (!float.IsFinite(frame) || !float.IsFinite(mark) || !float.IsFinite(elapsed) || !float.IsFinite(from)
                || frame == from)
                return (frame - mark) * elapsed / (frame - from);
            return X87Ext.Div64(R64(R64(X87(frame) - X87(mark)) * X87(elapsed)), R64(X87(frame) - X87(from))).ToFloat();
        }

        /// <summary>
        /// The first notify is always accepted. Later ones are accepted only when their gap is
        /// strictly smaller than best, and a NaN gap is never accepted.
        /// </summary>
        internal static bool NotifyCloser(float time, float from, bool first, ref float best)
        {
            if (!float.IsFinite(time) || !float.IsFinite(from))
            {
                var gap = time - from;
                if (!first && !(gap < best))
                    return false;
                best = gap;
                return true;
            }
            var gapExt = R64(X87(time) - X87(from));
            if (!first && gapExt.CompareTo(X87(best)) >= 0)
                return false;
            best = gapExt.ToFloat();
            return true;
        }

        /// <summary>
        /// Pawn.MakeNoise(float Loudness): forwards to <see cref="CheckNoiseHearing"/> unless the level's
        /// NetMode is 3.
        /// </summary>
        public object MakeNoiseNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            if (self is null) return null;
            // A missing loudness argument means 0. NetMode 3 makes no noise at all.
            var loudness = args.Length > 0 ? UEInterpreter.AsFloat(args[0]) : 0.0f;
            if (UEInterpreter.ToInt(interp.GetLevelInfo()?.GetProp(PK.NetMode)) == 3) return null;
            CheckNoiseHearing(interp, self, loudness);
            return null;
        }

        public void CheckNoiseHearing(UEInterpreter interp, UEObject self, float loudness)
        {
            // Noise is attributed to the maker's Instigator; without one, nothing is recorded or
            // dispatched.
            var noisePawn = self.GetProp(PK.Instigator) as UEObject;
            if (noisePawn == null)
                return;

            var level = interp.GetLevelInfo();
            // The level clock must belong to the current LevelInfo, because noise times are read
            // from it.
            if (!ReferenceEquals(this._clockLevel, level))
                throw new InvalidOperationException("CheckNoiseHearing: level clock not up for the current LevelInfo");

            // Scales the fixed-point level clock to seconds.
            var levelSeconds = R64(X87Ext.From(_clockFixed) * X87(2.3283064e-10f));
            float noiseTime = levelSeconds.ToFloat();
            var noiseLoc = ActorLocation(self);

            var nowMinus02 = R64(levelSeconds - X87(0.2f));

            // A matching recent slot ends the whole call, so a repeated noise reaches no listener.
            if (NoiseSlotHeardFirstMatch("noise1time", "noise1spot", "noise1loudness"))
                return;
            if (NoiseSlotHeardFirstMatch("noise2time", "noise2spot", "noise2loudness"))
                return;

            var noise1Time = UEInterpreter.AsFloat(noisePawn.GetProp(PK.noise1time));
            var noise2Time = UEInterpreter.AsFloat(noisePawn.GetProp(PK.noise2time));
            // A slot older than 0.18 s is filled, noise1 before noise2. Otherwise noise1 is
            // overwritten when the new noise is within 50 units of it and at least as loud. The
            // last branch compares against noise2's loudness and also writes noise1.
            var noiseWindow = R64(levelSeconds - X87(0.18f));
            if (noiseWindow.CompareTo(X87(noise1Time)) > 0)
                RecordHeardNoise("noise1");
            else if (noiseWindow.CompareTo(X87(noise2Time)) > 0)
                RecordHeardNoise("noise2");
            else if (DistSq87(UEInterpreter.AsVector3(noisePawn.GetProp(PK.noise1spot)), noiseLoc).CompareTo(X87(2500.0f)) < 0
                     && NoiseHearingPasses(UEInterpreter.AsFloat(noisePawn.GetProp(PK.noise1loudness))))
                RecordHeardNoise("noise1");
            else if (NoiseHearingPasses(UEInterpreter.AsFloat(noisePawn.GetProp(PK.noise2loudness))))
                RecordHeardNoise("noise1");

            var enemy = noisePawn.GetProp(PK.Enemy) as UEObject;
            // A noise is player-instigated when its instigator, or that instigator's Enemy, is a
            // player. Player pawns then ignore it. Other noises reach only pawns whose class is
            // related to the noise maker's class.
            bool noisePlayerInstigated = PropBool(noisePawn, "bIsPlayer")
                                         || (enemy != null && PropBool(enemy, "bIsPlayer"));
            for (var cur = level?.GetProp(PK.PawnList) as UEObject; cur != null;
                 cur = cur.GetProp(PK.nextPawn) as UEObject)
            {
                if (ReferenceEquals(cur, noisePawn) || !UEInterpreter.IsProbing(cur, "HearNoise"))
                    continue;

                if (noisePlayerInstigated && UEInterpreter.ClassIsA(cur.Class, "PlayerPawn"))
                    continue;
                if (!noisePlayerInstigated && !ClassesRelated(cur, self))
                    continue;

                if (PawnCanHear(interp, cur, noiseLoc, loudness, noisePawn))
                {
                    var listener = cur;
                    // Each HearNoise event runs under Guard, labelled HearNoise, and the loop then
                    // continues with the next pawn.
                    UELifecycle.Guard(() => UELifecycle.CallEventArgs(interp, listener, "HearNoise",
                        noisePawn, loudness, noiseLoc), "HearNoise");
                }
            }

            // A slot already holds this noise when it was made within the last 0.2 s, less than
            // 50 units away, and at least 0.9 times as loud.
            bool NoiseSlotHeardFirstMatch(string timeKey, string spotKey, string loudnessKey)
                => nowMinus02.CompareTo(X87(UEInterpreter.AsFloat(noisePawn.GetProp(timeKey)))) < 0
                   && DistSq87(UEInterpreter.AsVector3(noisePawn.GetProp(spotKey)), noiseLoc).CompareTo(X87(2500.0f)) < 0
                   && X87(UEInterpreter.AsFloat(noisePawn.GetProp(loudnessKey))).CompareTo(R64(X87(0.9f) * X87(loudness))) >= 0;

            // A slot may be overwritten by a noise at least as loud as the one it holds.
            bool NoiseHearingPasses(float slotLoudness) => slotLoudness <= loudness;

            // Writes the time, location and loudness under keys prefixed with the slot name.
            void RecordHeardNoise(string slot)
            {
                noisePawn.Props[slot + "time"] = noiseTime;
                noisePawn.Props[slot + "spot"] = noiseLoc;
                noisePawn.Props[slot + "loudness"] = loudness;
            }
        }

        /// <summary>
        /// True when either object's class is a subclass of the other's.
        /// </summary>
        static bool ClassesRelated(UEObject a, UEObject b)
        {
            // A null object or class is never related.
            if (a?.Class is null || b?.Class is null) return false;
            return UEInterpreter.ClassIsA(a.Class, ((UObject)b.Class).Name?.ToString())
                   || UEInterpreter.ClassIsA(b.Class, ((UObject)a.Class).Name?.ToString());
        }

        /// <summary>
        /// Whether <paramref name="listener"/> hears a noise of <paramref name="loudness"/> made by
        /// <paramref name="other"/> at <paramref name="noiseLoc"/>.
        /// </summary>
        public bool PawnCanHear(UEInterpreter interp, UEObject listener, UEVector noiseLoc,
            float loudness, UEObject other)
        {
            // A teammate player hearing another player sets heard when loudness²·1.6e7 < dist. Any
            // other listener fails outright when loudness²·4e6 < dist. Otherwise, at distance 0 it
            // hears at once; else stimulus = min(volume,0.5)·alertness + volume·loudness, with
            // volume = 1.2e6/dist capped at 2. heard is set when stimulus is below
            // HearingThreshold. Example: dist 1e6, loudness 1 and alertness 0 give stimulus 1.2.
            var noiseDistanceSq = DistSq87(ActorLocation(listener), noiseLoc);
            var dist = noiseDistanceSq.ToFloat();

            bool heard;
            if (PropBool(listener, "bIsPlayer") && interp.GetLevelInfo()?.GetProp(PK.Game) is UEObject g
                && PropBool(g, "bTeamGame")
                && PropBool(other, "bIsPlayer")
                && listener.GetProp(PK.PlayerReplicationInfo) is UEObject rep
                && other.GetProp(PK.PlayerReplicationInfo) is UEObject oRep
                && UEInterpreter.ToInt(rep.GetProp(PK.Team)) == UEInterpreter.ToInt(oRep.GetProp(PK.Team)))
                heard = LoudSqBelow(loudness, 16000000, dist);
            else if (LoudSqBelow(loudness, 4000000, dist))
                return false;
            else
            {
                // At distance zero the volume division is skipped and the noise is heard without a
                // trace.
                if (dist == 0)
                    return true;

                var alertness = UEInterpreter.AsFloat(listener.GetProp(PK.Alertness));
                var hearingThreshold = UEInterpreter.AsFloat(listener.GetProp(PK.HearingThreshold));
                var vol = X87Ext.Div64(X87(1200000.0f), X87(dist));
                float volume;
                float alertWeight;
                if (vol.CompareTo(X87(2.0f)) > 0)
                {
                    volume = 2.0f;
                    alertWeight = 0.5f;
                }
                else
                {
                    volume = vol.ToFloat();
                    alertWeight = 0.5f <= volume ? 0.5f : volume;
                }

                if (!float.IsFinite(loudness) || !float.IsFinite(alertness))
                {
                    var noHardening = (double)alertWeight * alertness + (double)volume * loudness;
                    listener.Props["Stimulus"] = (float)noHardening;
                    heard = !(noHardening >= hearingThreshold);
                }
                else
                {
                    var stimulusExt = R64(R64(X87(alertWeight) * X87(alertness)) + R64(X87(volume) * X87(loudness)));
                    listener.Props["Stimulus"] = stimulusExt.ToFloat();
                    heard = stimulusExt.CompareTo(X87(hearingThreshold)) < 0;
                }
            }

            // A set heard flag makes the method return false. Otherwise a clear trace from the
            // noise to the listener decides.
            if (heard)
                return false;

            return SightLineClear(noiseLoc, ActorLocation(listener));
        }
    }
}
