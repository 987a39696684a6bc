/*
 * Drives actor animation for the script interpreter by reading and writing the actor's own
 * properties (AnimSequence, AnimRate, AnimFrame, AnimLast, TweenRate, TweenAlpha and related
 * flags). The PlayAnim, LoopAnim and TweenAnim natives resolve a sequence, may route the request
 * to a per-bone channel actor through PrepareBaseAnimationRoute and CreateAnimChannel, then call
 * SetAnimation to write the starting state. TickAnimation later consumes elapsed time against that
 * state, firing AnimNotify and AnimEnd events. Channel actors are kept per owner in _animChannels
 * and copied into the owner's AuxAnims array by SyncAuxAnims, which is how
 * RebuildAnimChannelsFromAuxAnims recovers the table after a load. The decal natives count their
 * calls and forward to AttachDecalCore and DetachDecalCore.
 */
using System;
using System.Collections.Generic;
using UELib;
using UELib.Core;
using UELib.Types;

namespace ZALMERA.UEScript
{
    /// <summary>
    /// Actor / level runtime for the interpreter: the C# surface that script bodies
    /// call for animation playback, per-bone animation channels and decals.
    /// </summary>
    public sealed partial class UELevelRuntime
    {
        /// <summary>Advances an actor's tween and animation frame by <paramref name="elapsed"/>:
        /// tween blending, frame advance, AnimNotify events and the AnimEnd stop / loop wrap
        /// at AnimLast. A transient bone channel delivers its events to its Owner. At most four
        /// passes run over the carried elapsed time per call.</summary>
        public void TickAnimation(UEInterpreter interp, UEObject actor, float elapsed)
        {
            // a transient channel on a bone binds its notifies and AnimEnd to the owner
            var a = actor;
            // Property reads and writes below stay on the channel actor itself; only event calls
            // and the Velocity read in AnimFrameAdvance use a, the owner. The owner is used only
            // when AnimBone is nonzero, bAnimTransient is set and Owner is an object.
            if (UEInterpreter.ToInt(actor.GetProp(PK.AnimBone)) != 0 &&
                UEInterpreter.ToBool(actor.GetProp(PK.bAnimTransient)) &&
                actor.GetProp(PK.Owner) is UEObject ownerActor) { a = ownerActor; }
            // A pass ends in one of four ways: a break, a continue after a notify, or a
            // fall-through after the end or wrap at AnimLast, which starts another pass with the
            // remaining elapsed time. The spinGuard check at the break below stops the fifth pass,
            // so at most four passes run.
            for (int spinGuard = 1; ; spinGuard++)
            {
                // The sequence, rate and tween are re-read on every pass, because an event run in
                // the previous pass may have started different playback.
                string seq = actor.GetProp(PK.AnimSequence)?.ToString();
                bool tickPlaying = !string.IsNullOrEmpty(seq) &&
                    !seq.Equals("None", StringComparison.OrdinalIgnoreCase);
                float animRate = UEInterpreter.AsFloat(actor.GetProp(PK.AnimRate));
                float tween = UEInterpreter.AsFloat(actor.GetProp(PK.TweenRate));
                // Stops when nothing plays, when both rates are zero, when no time is left, or
                // when the pass limit is reached.
                if (!tickPlaying || animRate == 0f && tween == 0f || elapsed <= 0f || spinGuard > 4) break;
                if (tween > 0f)
                {
                    float nextAlpha = TweenAlphaStep(UEInterpreter.AsFloat(actor.GetProp(PK.TweenAlpha)), tween, elapsed, out bool tweenDone);
                    actor.Props["TweenAlpha"] = nextAlpha;
                    if (tweenDone)
                    {
                        // Pins the alpha at exactly 1 and clears the tween rate, so later passes
                        // and ticks skip the tween block.
                        actor.Props["TweenAlpha"] = 1f;
                        actor.Props["TweenRate"] = 0f;
                        // a pure tween (no playback rate) ends here
                        if (animRate == 0f)
                        {
                            // With no playback rate the finished tween is the whole animation, so
                            // it is reported as ended on the event target.
                            actor.Props["bAnimFinished"] = true;
                            UELifecycle.CallEvent(interp, a, "AnimEnd");
                        }
                    }
                }
                float framePrev = UEInterpreter.AsFloat(actor.GetProp(PK.AnimFrame));
                // Re-read because the AnimEnd event above may have changed or restarted playback.
                animRate = UEInterpreter.AsFloat(actor.GetProp(PK.AnimRate));
                // No playback rate means the frame does not move, and the tween above has used the
                // elapsed time.
                if (animRate == 0f) break;
                // The new frame depends on the previous frame, the rate, AnimMinRate and the event
                // target's velocity.
                float frame = AnimFrameAdvance(framePrev, animRate,
                    UEInterpreter.AsFloat(actor.GetProp(PK.AnimMinRate)),
                    UEInterpreter.AsVector3(a.GetProp(PK.Velocity)), elapsed);
                actor.Props["AnimFrame"] = frame;
                // AnimNotify delivery: the first notify strictly past the previous frame and
                // at/before the new one; the frame jumps there and the event runs
                if (UEInterpreter.ToBool(actor.GetProp(PK.bAnimNotify)) &&
                    actor.GetProp(PK.Mesh) != null)
                {
                    // Notifies are read from the sequence named at the start of this pass, and
                    // only when notifies are flagged and a mesh is set.
                    var sequence = AnimSequenceLookup(actor, seq);
                    if (sequence != null)
                    {
                        string nextNotify = null;
                        float nextNotifyFrame = 0f;
                        // Starting value for the running best, passed by reference to
                        // NotifyCloser; the first candidate is flagged by nextNotify still being
                        // null.
                        float earliest = 100000f;
                        foreach (var notify in sequence.Notifies)
                        {
                            float nf = notify.Item1;
                            // Only notifies in the half-open window (framePrev, frame] qualify, so
                            // a notify sitting exactly on the previous frame does not fire again.
                            if (nf > framePrev && nf <= frame && NotifyCloser(nf, framePrev, nextNotify == null, ref earliest))
                            { nextNotify = notify.Item2; nextNotifyFrame = nf; }
                        }
                        if (nextNotify != null)
                        {
                            // The frame is pulled back to the notify, and elapsed becomes only the
                            // time not yet used, so the next pass resumes from the notify and can
                            // reach later notifies or AnimLast.
                            actor.Props["AnimFrame"] = nextNotifyFrame;
                            elapsed = AnimElapsedRemainder(frame, nextNotifyFrame, elapsed, framePrev);
                            // The notify name is looked up as an event function on the event
                            // target; a name with no function is skipped but still consumes the
                            // frame.
                            var fn = interp.FindEventFunction(a, nextNotify);
                            if (fn != null) interp.Invoke(a, fn, Array.Empty<object>());
                            continue;                            // resume from the notify frame
                        }
                    }
                }
                float lastf = UEInterpreter.AsFloat(actor.GetProp(PK.AnimLast));
                float reached = UEInterpreter.AsFloat(actor.GetProp(PK.AnimFrame));
                // Frames below AnimLast need no end handling, so the tick is done.
                if (reached < lastf) break;
                if (!UEInterpreter.ToBool(actor.GetProp(PK.bAnimLoop)))
                {
                    // A non-looping sequence stops: zero rate and a frame clamped to AnimLast make
                    // the next pass break, unless the AnimEnd handler starts new playback.
                    actor.Props["AnimRate"] = 0f;
                    actor.Props["AnimFrame"] = lastf;
                    elapsed = AnimElapsedRemainder(reached, lastf, elapsed, framePrev);
                    actor.Props["bAnimFinished"] = true;
                    UELifecycle.CallEvent(interp, a, "AnimEnd");
                }
                else
                {
                    // Example with 10 frames, AnimLast 0.9: reaching 1.02 wraps the frame to 0 and
                    // carries the time past 1.0 into another pass; reaching 0.95 keeps the frame
                    // and zeroes elapsed, so the next pass breaks.
                    if (reached >= 1f)
                    {
                        actor.Props["AnimFrame"] = 0f;
                        elapsed = AnimElapsedRemainder(reached, 1f, elapsed, framePrev);
                    }
                    else elapsed = 0f;
                    // AnimEnd fires once per wrap, only when the pass started below AnimLast
                    if (framePrev < lastf)
                    {
                        // bAnimFinished is set on a wrap only while the actor's state frame waits
                        // in FinishAnim; otherwise the loop keeps running with it unset.
                        if (actor.StateFrame?.LatentState == LatentRunState.FinishAnim)
                            actor.Props["bAnimFinished"] = true;
                        UELifecycle.CallEvent(interp, a, "AnimEnd");
                    }
                }
            }
        }

        /// <summary>Mirrors the owner's channel objects into its AuxAnims array.</summary>
        private void SyncAuxAnims(UEObject owner)
        {
            if (owner == null) return;
            // A new list is assigned on each call, so AuxAnims is replaced rather than mutated,
            // and becomes empty when the owner has no channel list.
            var aux = new List<object>();
            if (_animChannels.TryGetValue(owner, out var chs))
                foreach (var ce in chs) aux.Add(ce.Object);
            owner.Props["AuxAnims"] = aux;
        }

        /// <summary>Rebuilds the channel table from every live actor's AuxAnims array after
        /// a load; a missing or destroyed entry is an invalid load state.</summary>
        private void RebuildAnimChannelsFromAuxAnims()
        {
            // The table is cleared first, so owners without a usable AuxAnims array end with no
            // channels.
            _animChannels.Clear();
            foreach (var owner in Actors)
            {
                if (owner == null || owner.Destroyed) continue;
                if (!(owner.GetProp(PK.AuxAnims) is System.Collections.IList aux)
                    || aux.Count == 0) continue;
                var list = new List<AnimChannelEntry>(aux.Count);
                for (int i = 0; i < aux.Count; i++)
                {
                    // Any entry that is not an object, is a struct or is a destroyed actor makes
                    // the whole rebuild throw InvalidDataException, leaving the table partly
                    // rebuilt.
                    if (!(aux[i] is UEObject ch) || ch.IsStruct || ch.Destroyed)
                        throw new System.IO.InvalidDataException(
                            $"load: {owner.GetProp(PK.Name)}.AuxAnims[{i}] is " +
                            $"{((aux[i] as UEObject)?.Destroyed == true ? "a destroyed actor" : aux[i]?.GetType().Name ?? "None")}" +
                            " — shipped ApplyAnim dereferences every entry; the outcome is not established (§4)");
                    // Bone index and auto-destroy are read back from the channel's own AnimBone
                    // and bAnimTransient properties, which CreateAnimChannel wrote.
                    list.Add(new AnimChannelEntry {
                        Object = ch,
                        BoneIndex = UEInterpreter.ToInt(ch.GetProp(PK.AnimBone)),
                        AutoDestroy = UEInterpreter.ToBool(ch.GetProp(PK.bAnimTransient)),
                    });
                }
                _animChannels[owner] = list;
            }
        }

        /// <summary>
        /// Builds a one-line text listing each live owner with channels, for comparing runs. An
        /// owner whose AuxAnims holds the same objects in the same order prints "=aux[", otherwise
        /// "!=aux[", followed by name:bone:autodestroy:sequence per channel, for example "owners=1
        /// A=aux[C:5:1:Run]".
        /// </summary>
        public string AnimChannelDigest()
        {
            var sb = new System.Text.StringBuilder();
            int owners = 0;
            foreach (var owner in Actors)
            {
                if (owner == null || owner.Destroyed) continue;
                if (!_animChannels.TryGetValue(owner, out var list) || list.Count == 0) continue;
                var aux = owner.GetProp(PK.AuxAnims) as System.Collections.IList;
                bool auxSame = aux != null && aux.Count == list.Count;
                // Stops comparing at the first entry that is not the same object.
                for (int i = 0; auxSame && i < list.Count; i++)
                    auxSame = ReferenceEquals(aux[i], list[i].Object);
                sb.Append(' ').Append(owner.GetProp(PK.Name))
                    .Append(auxSame ? "=aux[" : "!=aux[");
                for (int i = 0; i < list.Count; i++)
                    sb.Append(i == 0 ? "" : ",")
                        .Append(list[i].Object.GetProp(PK.Name))
                        .Append(':').Append(list[i].BoneIndex)
                        .Append(':').Append(list[i].AutoDestroy == true ? 1 : 0)
                        .Append(':').Append(list[i].Object.GetProp(PK.AnimSequence));
                sb.Append(']');
                owners++;
            }
            return $"owners={owners}{sb}";
        }

        /// <summary>The animation channels registered on an owner (empty when none).</summary>
        public IReadOnlyList<AnimChannelEntry> AnimChannelsOf(UEObject owner)
            => owner != null && _animChannels.TryGetValue(owner, out var l) ? (IReadOnlyList<AnimChannelEntry>)l : Array.Empty<AnimChannelEntry>();

        /// <summary>Clears the owner's channels: non-transient channels stop their sequence,
        /// transient (auto-destroy) channels are destroyed and unregistered.</summary>
        public void DestroyAnimChannels(UEInterpreter interp, UEObject owner)
        {
            if (owner == null || !_animChannels.TryGetValue(owner, out var chs)) return;
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = chs.Count - 1; i >= 0; i--)
            {
                // Non-transient channels stay registered and only lose their sequence; transient
                // ones are destroyed and removed.
                if (!chs[i].AutoDestroy) chs[i].Object.Props["AnimSequence"] = new UEName("None");
                else { DestroyActor(interp, chs[i].Object); chs.RemoveAt(i); }
            }
            SyncAuxAnims(owner);
        }

        /// <summary>Creates an animation channel actor on the owner's skeletal-mesh bone:
        /// spawned at the owner's location and rotation with its mesh and skeletal animation,
        /// bone index and auto-destroy flag. An existing channel with the same bone and flag is
        /// returned instead. Returns null when the bone name is empty, the mesh is not a
        /// skeletal mesh, the bone is unknown, no class is given or the spawn fails.</summary>
        public UEObject CreateAnimChannel(UEInterpreter interp, UEObject owner,
            UClass cls, int animType, string boneName, bool autoDestroy)
        {
            if (owner == null) return null;
            // An import-stub class is swapped for the registered class it stands for, but only
            // when that class is not itself a stub.
            if (cls is not null && Core.UEClassRegistry.IsImportStub(cls)
                && Core.UEClassRegistry.Shared.FindForStub(cls) is { } realCls
                && !Core.UEClassRegistry.IsImportStub(realCls)) cls = realCls;
            if (string.IsNullOrEmpty(boneName)
                || boneName.Equals("None", StringComparison.OrdinalIgnoreCase))
                return null;
            var mesh = owner.GetProp(PK.Mesh) as UEResourceRef;
            if (mesh == null || !mesh.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                return null;
            // BoneLookupOf gives the bone's index and the span of bone indexes it covers; a
            // negative index means the bone is unknown.
            var resolved = BoneLookupOf(mesh, owner, boneName);
            int boneIndex = resolved.index;
            int boneSpan = resolved.span;
            if (boneIndex < 0) return null;
            // The owner's list is created here, before the class and spawn checks, so a failed
            // call can leave an empty list registered.
            if (!_animChannels.TryGetValue(owner, out var channels))
                _animChannels[owner] = channels = new List<AnimChannelEntry>();
            // Reuse is decided by the AnimBone and bAnimTransient properties on each channel
            // object, not by the entry fields.
            foreach (var ce in channels)
                if (UEInterpreter.ToInt(ce.Object.GetProp(PK.AnimBone)) == boneIndex
                    && UEInterpreter.ToBool(ce.Object.GetProp(PK.bAnimTransient)) == autoDestroy)
                    return ce.Object;
            if (cls == null) return null;
            var ch = SpawnActor(interp, owner, cls, owner, null,
                UEInterpreter.AsVector3(owner.GetProp(PK.Location)),
                UEInterpreter.AsRotator(owner.GetProp(PK.Rotation)), null, null, false);
            if (ch == null) return null;
            ch.Props["Mesh"] = owner.GetProp(PK.Mesh);
            ch.Props["SkelAnim"] = owner.GetProp(PK.SkelAnim);
            // Stored as a byte, which is why FinishAnim and IsAnimating mask AnimBone with 0xFF
            // before comparing.
            ch.Props["AnimBone"] = (byte)boneIndex;
            ch.Props["bAnimTransient"] = autoDestroy;
            if (animType == 1 /* UNREPLICATED_CHANNEL */)
            {
                // the unreplicated channel goes to the front, so later lookups find it first
                channels.Insert(0, new AnimChannelEntry { Object = ch, BoneIndex = boneIndex, AutoDestroy = autoDestroy });
            }
            else
            {
                // a plain channel replaces every channel within the bone's span
                for (int i = channels.Count - 1; i >= 0; i--)
                {
                    int oi = channels[i].BoneIndex;
                    // Example: bone index 4 with span 3 destroys channels on bones 4, 5 and 6. A
                    // channel on this bone with the same flag would already have been returned
                    // above, so only other-flag or covered bones are replaced.
                    if (oi >= boneIndex && oi < boneIndex + boneSpan)
                    { DestroyActor(interp, channels[i].Object); channels.RemoveAt(i); }
                }
                channels.Add(new AnimChannelEntry { Object = ch, BoneIndex = boneIndex, AutoDestroy = autoDestroy });
            }
            SyncAuxAnims(owner);
            // The journal line is written only for newly spawned channels, not for reused ones.
            Journal?.Invoke($"anim_channel class={cls.Name} owner={owner.GetProp(PK.Name)} " +
                            $"mesh={mesh.Name} bone={boneName}:{boneIndex} " +
                            $"autodestroy={(autoDestroy ? "true" : "false")}");
            return ch;
        }

        /// <summary>Stops the channels within a bone's span. False when the owner has no
        /// mesh or the bone is unknown.</summary>
        public bool StopAnimChannelsUnder(UEInterpreter interp, UEObject owner, string boneName)
        {
            // A null owner yields no mesh, so it returns false; unlike CreateAnimChannel, the mesh
            // class is not checked here.
            var mesh = owner?.GetProp(PK.Mesh) as UEResourceRef;
            if (mesh == null) return false;
            var resolved = BoneLookupOf(mesh, owner, boneName);
            int boneIndex = resolved.index;
            int boneSpan = resolved.span;
            if (boneIndex < 0) return false;
            // An owner with no channel table has nothing to stop, which still counts as success.
            if (!_animChannels.TryGetValue(owner, out var channels)) return true;
            for (int i = channels.Count - 1; i >= 0; i--)
            {
                int index = channels[i].BoneIndex;
                if (index >= boneIndex && index < boneIndex + boneSpan)
                {
                    // Same rule as DestroyAnimChannels, limited to the bone's span.
                    if (!channels[i].AutoDestroy) channels[i].Object.Props["AnimSequence"] = new UEName("None");
                    else { DestroyActor(interp, channels[i].Object); channels.RemoveAt(i); }
                }
            }
            SyncAuxAnims(owner);
            return true;
        }

        public object PlayAnimNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            // The context object, when set, takes precedence over the frame's object as the
            // animated actor.
            var self = frame.Context ?? frame.Object;
            if (RefusesNoMesh(self)) return null;
            string name = AnimNameArg(args, 0);
            // Arguments 3 and 4 are the animation type and root bone; the route may replace self
            // with a channel actor, and false means the call only stopped channels.
            if (!PrepareBaseAnimationRoute(interp, args, 3, 4, ref self, name)) return null;
            bool ok = ResolveAnimSequence(self, name, "PlayAnim", out var sequence, out bool clear);
            // Float AnimRate=1, Float TweenTime=-1
            float rate = AnimFloatArg(args, 1, 1f);
            float tweenTime = AnimFloatArg(args, 2, -1f);
            // An unknown, non-empty name changes nothing; an empty or None name falls through and
            // stops playback via a null sequence.
            if (!ok && !clear) return null;
            SetAnimation(self, sequence, rate, tweenTime, 0f, loop: false);
            return null;
        }

        public object LoopAnimNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            if (RefusesNoMesh(self)) return null;
            string name = AnimNameArg(args, 0);
            // Type and root sit at 4 and 5 here because argument 3 is the minimum rate.
            if (!PrepareBaseAnimationRoute(interp, args, 4, 5, ref self, name)) return null;
            if (!ResolveAnimSequence(self, name, "LoopAnim", out var sequence, out bool clear) && !clear) return null;
            // Only the clear case reaches this with a null sequence; it stops playback with loop
            // true, which SetAnimation ignores for a null sequence.
            if (sequence == null)
            {
                SetAnimation(self, null, AnimFloatArg(args, 1, 1f), AnimFloatArg(args, 2, -1f), 0f, loop: true);
                return null;
            }
            float rate = AnimFloatArg(args, 1, 1f);
            float tweenTime = AnimFloatArg(args, 2, -1f);
            float minRate = AnimFloatArg(args, 3, 0f);
            // the same sequence already looping and running only updates its rates
            if (string.Equals(self.GetProp(PK.AnimSequence)?.ToString(), name, StringComparison.OrdinalIgnoreCase)
                && UEInterpreter.ToBool(self.GetProp(PK.bAnimLoop))
                && (UEInterpreter.AsFloat(self.GetProp(PK.AnimRate)) != 0f || UEInterpreter.AsFloat(self.GetProp(PK.TweenRate)) != 0f))
            {
                self.Props["AnimRate"] = AnimRateX87(rate, sequence);
                self.Props["bAnimFinished"] = false;
                self.Props["AnimMinRate"] = minRate == 0f ? 0f : AnimMinRateX87(minRate, sequence);
                return null;
            }
            SetAnimation(self, sequence, rate, tweenTime, minRate, loop: true);
            return null;
        }

        public object TweenAnimNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            if (RefusesNoMesh(self)) return null;
            string name = AnimNameArg(args, 0);
            // Empty arguments give type 0 and root None, so no bone routing happens but the
            // actor's own channels are cleared; the return value is not needed.
            PrepareBaseAnimationRoute(interp, Array.Empty<object>(), 0, 1, ref self, name);
            bool ok = ResolveAnimSequence(self, name, "TweenAnim", out var sequence, out bool clear);
            float tweenTime = AnimFloatArg(args, 1, 0f);
            if (!ok && !clear) return null;
            // Zero playback rate makes this a pure tween; with the default tween time 0,
            // TweenAlpha is set to 1 at once and TickAnimation has nothing to run.
            SetAnimation(self, sequence, 0f, tweenTime, 0f, loop: false);
            Journal?.Invoke($"anim tween actor={self.GetProp(PK.Name)} sequence={name} frames={sequence?.NumFrames ?? 0}");
            return null;
        }

        public object FinishAnimNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            string name = AnimNameArg(args, 0);
            if (!string.IsNullOrEmpty(name) && !name.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                // a named bone waits on that bone's channel; waiting on another
                // actor's state frame is not supported
                var mesh = self?.GetProp(PK.Mesh) as UEResourceRef;
                // Without a skeletal mesh, a named wait returns immediately and the script does
                // not block.
                if (mesh == null) return null;
                if (!mesh.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                    return null;
                // An unknown bone gives a negative index, which never equals a value masked to
                // 0..255, so the loop finds nothing and the call returns.
                int bone = BoneLookupOf(mesh, self, name).index;
                foreach (var entry in AnimChannelsOf(self))
                    if ((UEInterpreter.ToInt(entry.Object.GetProp(PK.AnimBone)) & 0xFF) == bone)
                    {
                        // A channel that is the calling actor itself returns without waiting; a
                        // channel on another actor throws NotSupportedException.
                        if (ReferenceEquals(entry.Object, self)) return null;
                        throw new System.NotSupportedException($"FinishAnim on channel bone={name} actor={self.GetProp(PK.Name)}: waiting on the " +
                            "channel StateFrame (Engine.dll.c:110563-110570) is not ported (STOP, C3)");
                }
                return null;
            }
            // Clearing the loop flag lets the current cycle end at AnimLast through the
            // non-looping branch of TickAnimation, which fires AnimEnd.
            if (UEInterpreter.ToBool(self?.GetProp(PK.bAnimLoop)))
            {
                self.Props["bAnimLoop"] = false;
                self.Props["bAnimFinished"] = false;
            }
            string sequence = self?.GetProp(PK.AnimSequence)?.ToString();
            // Waiting only makes sense when a sequence is set, is moving by rate or tween, and has
            // not yet reached AnimLast.
            bool armed = !string.IsNullOrEmpty(sequence) &&
                !sequence.Equals("None", StringComparison.OrdinalIgnoreCase) &&
                (UEInterpreter.AsFloat(self.GetProp(PK.AnimRate)) != 0f ||
                 UEInterpreter.AsFloat(self.GetProp(PK.TweenRate)) != 0f) &&
                UEInterpreter.AsFloat(self.GetProp(PK.AnimFrame)) <
                    UEInterpreter.AsFloat(self.GetProp(PK.AnimLast));
            // When not armed the latent state is left alone, so the script continues immediately.
            if (armed) frame.LatentState = LatentRunState.FinishAnim;
            Journal?.Invoke($"anim_finish_wait actor={self?.GetProp(PK.Name)} armed={armed} frame={self?.GetProp(PK.AnimFrame)} last={self?.GetProp(PK.AnimLast)} rate={self?.GetProp(PK.AnimRate)}");
            return null;
        }

        public object IsAnimatingNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            // An actor counts as animating when it has a real sequence and a nonzero playback or
            // tween rate.
            bool checkChannel(UEObject self, string name)
            {
                var sequence = self.GetProp(PK.AnimSequence)?.ToString();
                if (string.IsNullOrEmpty(sequence) || sequence.Equals("None", StringComparison.OrdinalIgnoreCase))
                    return false;
                return UEInterpreter.AsFloat(self.GetProp(PK.AnimRate)) != 0f ||
                       UEInterpreter.AsFloat(self.GetProp(PK.TweenRate)) != 0f;
            }
            var self = frame.Context ?? frame.Object;
            if (self == null) return false;
            string anim = AnimNameArg(args, 0);
            // With no bone name the calling actor itself is checked.
            if (string.IsNullOrEmpty(anim) || anim.Equals("None", StringComparison.OrdinalIgnoreCase))
                return checkChannel(self, anim);
            var mesh = self.GetProp(PK.Mesh) as UEResourceRef;
            if (mesh == null) return false;
            if (!mesh.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                return false;
            // An unknown bone, a missing channel or a non-skeletal mesh all give false.
            int bone = BoneLookupOf(mesh, self, anim).index;
            foreach (var entry in AnimChannelsOf(self))
                if ((UEInterpreter.ToInt(entry.Object.GetProp(PK.AnimBone)) & 0xFF) == bone)
                    return checkChannel(entry.Object, anim);
            return false;
        }

        public object HasAnimNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            // Unlike RefusesNoMesh, this warns on every call rather than once per class.
            if (self?.GetProp(PK.Mesh) == null)
            {
                ZALMERA.Core.UETrace.Warn($"HasAnim: No mesh (actor={self?.GetProp(PK.Name)} class={self?.Class?.Name})");
                return false;
            }
            return AnimSequenceLookup(self, AnimNameArg(args, 0)) != null;
        }

        public object GetAnimGroupNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var sequence = AnimSequenceLookup(frame.Context ?? frame.Object, AnimNameArg(args, 0));
            // Both a missing sequence and an empty group name give the name None.
            return new UEName(string.IsNullOrEmpty(sequence?.Group) ? "None" : sequence.Group);
        }

        // AnimLast = 1.0 - 1.0/NumFrames in x87 extended arithmetic, rounded at return
        public static float AnimLastX87(int numFrames)
        {
            // Example: 10 frames give 1 - 1/10 = 0.9 and 4 frames give 0.75; a single frame gives
            // 0, which SetAnimation treats as a zero-length sequence.
            var num = ZALMERA.Core.X87Ext.From(1f);
            return ZALMERA.Core.X87Ext.Round64(num - ZALMERA.Core.X87Ext.Div64(num, ZALMERA.Core.X87Ext.From(numFrames))).ToFloat();
        }

        // AnimRate = round(rate * sequence Rate) / NumFrames in x87 extended precision
        public static float AnimRateX87(float rate, UEAnimSequenceInfo seq)
            => ZALMERA.Core.X87Ext.Div64(ZALMERA.Core.X87Ext.Round64(ZALMERA.Core.X87Ext.From(rate) * ZALMERA.Core.X87Ext.From(seq.Rate)), ZALMERA.Core.X87Ext.From(seq.NumFrames)).ToFloat();

        // AnimMinRate = (sequence Rate / NumFrames) * minRate in x87 extended precision
        public static float AnimMinRateX87(float minRate, UEAnimSequenceInfo seq)
            => ZALMERA.Core.X87Ext.Round64(ZALMERA.Core.X87Ext.Div64(ZALMERA.Core.X87Ext.From(seq.Rate), ZALMERA.Core.X87Ext.From(seq.NumFrames)) * ZALMERA.Core.X87Ext.From(minRate)).ToFloat();

        void SetAnimation(UEObject self, UEAnimSequenceInfo sequence, float rate, float tweenTime, float minRate, bool loop)
        {
            float last;
            // A found sequence sets its name, AnimLast, rate, minimum rate, loop flag, and
            // bAnimNotify only when it has notifies.
            if (sequence != null) { self.Props["AnimSequence"] = new UEName(sequence.Name); last = AnimLastX87(sequence.NumFrames); self.Props["AnimRate"] = AnimRateX87(rate, sequence); self.Props["AnimLast"] = last; self.Props["AnimMinRate"] = minRate == 0f ? 0f : AnimMinRateX87(minRate, sequence); self.Props["bAnimNotify"] = sequence.Notifies.Count > 0; self.Props["bAnimLoop"] = loop; }
            else { self.Props["AnimSequence"] = new UEName("None"); last = 0f; self.Props["AnimLast"] = 0f; self.Props["bAnimLoop"] = false; }
            self.Props["bAnimFinished"] = false;
            // Every new animation starts at frame 0 with no tween progress, including the stop
            // case.
            self.Props["AnimFrame"] = 0f;
            self.Props["TweenAlpha"] = 0f;
            // Covers both a null sequence and a one-frame one: with AnimLast 0 all rates and
            // notifies are zeroed, so TickAnimation only runs a pending tween.
            if (last == 0f) { self.Props["AnimMinRate"] = 0f; self.Props["AnimRate"] = 0f; self.Props["bAnimNotify"] = false; }
            // Example: tween time 0.25 gives TweenRate 4; time 0 snaps the pose with alpha 1 and
            // no tween.
            if (tweenTime > 0f) self.Props["TweenRate"] = 1.0f / tweenTime;
            else if (tweenTime == 0f) { self.Props["TweenRate"] = 0f; self.Props["TweenAlpha"] = 1f; }
            else self.Props["TweenRate"] = 2f;          // negative tween time: fixed default rate
            Journal?.Invoke($"anim {(loop ? "loop" : "play")} actor={self.GetProp(PK.Name)} sequence={sequence?.Name ?? "None"} frames={sequence?.NumFrames ?? 0} rate={sequence?.Rate ?? 0:R}");
        }

        bool PrepareBaseAnimationRoute(UEInterpreter interp, object[] args, int typeIndex, int rootIndex, ref UEObject self, string sequence)
        {
            // the animation type must be 0 (base channel) or 1 (unreplicated channel)
            int type = args.Length > typeIndex ? UEInterpreter.ToInt(args[typeIndex]) : 0;
            if (type is < 0 or > 1)
                throw new InvalidOperationException($"animation invalid EAnimType={type}");
            string name = AnimNameArg(args, rootIndex);
            bool none = string.IsNullOrEmpty(name) || name.Equals("None", StringComparison.OrdinalIgnoreCase);
            bool move = name.Equals("Move", StringComparison.OrdinalIgnoreCase);
            // bAnimMove is written on the base actor before any routing, and only when it has a
            // mesh.
            if (self?.GetProp(PK.Mesh) != null) self.Props["bAnimMove"] = move;
            if (!none && !move)
            {
                var mesh = self?.GetProp(PK.Mesh) as UEResourceRef;
                if (mesh != null && mesh.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                {
                    // A bone route with no sequence only stops channels under that bone; false
                    // tells the caller to do nothing more.
                    if (string.IsNullOrEmpty(sequence) || sequence.Equals("None", StringComparison.OrdinalIgnoreCase))
                    { StopAnimChannelsUnder(interp, self, name); return false; }
                    var channelClass = Core.UEClassRegistry.Shared.Find("AnimChannel")
                        ?? throw new InvalidOperationException("routed animation: class AnimChannel is not registered");
                    // Routed channels are always auto-destroy ones, created from the registered
                    // AnimChannel class.
                    var channel = CreateAnimChannel(interp, self, channelClass, type, name, autoDestroy: true);
                    if (channel != null)
                    {
                        // The caller now animates the channel, and type is forced to 0 so the call
                        // below clears the channel's own channels, not the owner's.
                        self = channel;
                        type = 0;
                        if (channel.GetProp(PK.Mesh) != null) channel.Props["bAnimMove"] = false;
                    }
                }
            }
            // A type 0 call on the base actor drops or stops all its channels; type 1 keeps them.
            if (type == 0) DestroyAnimChannels(interp, self);
            return true;
        }

        bool RefusesNoMesh(UEObject self)
        {
            // PlayAnim/LoopAnim/TweenAnim do nothing without a mesh; warned once per class
            if (self?.GetProp(PK.Mesh) != null) return false;
            // _animMissWarned is shared with ResolveAnimSequence; the class name plus a fixed
            // suffix gives one warning per class.
            if (_animMissWarned.Add($"{self?.Class?.Name}.<no mesh>"))
                ZALMERA.Core.UETrace.Warn($"PlayAnim: No mesh (actor={self?.GetProp(PK.Name)} class={self?.Class?.Name})");
            return true;
        }

        bool ResolveAnimSequence(UEObject self, string name, string native,
            out UEAnimSequenceInfo sequence, out bool clear)
        {
            // A found sequence wins; otherwise clear reports whether the name asked to stop
            // playback.
            sequence = AnimSequenceLookup(self, name);
            if (sequence != null) { clear = false; return true; }
            clear = string.IsNullOrEmpty(name) || name.Equals("None", StringComparison.OrdinalIgnoreCase);
            if (clear) return false;
            // unknown sequence: warn once per class and name, the caller goes on
            string warnKey = $"{self?.Class?.Name}.{name}";
            // The warning notes when no mesh catalog is loaded, the likely cause of every lookup
            // failing.
            if (_animMissWarned.Add(warnKey))
                ZALMERA.Core.UETrace.Warn($"{native}: Sequence '{name}' not found" +
                    $" (actor={self?.GetProp(PK.Name)} class={self?.Class?.Name})" +
                    (MeshCatalog == null ? " — mesh catalog NOT LOADED" : ""));
            return false;
        }

        /// <summary>
        /// A null array, a short array or a null entry yields "None"; a UEName yields its Value,
        /// anything else its ToString.
        /// </summary>
        static string AnimNameArg(object[] args, int index)
            => args != null && args.Length > index && args[index] != null
                ? args[index] is UEName n ? n.Value : args[index].ToString() : "None";

        /// <summary>
        /// Missing or null arguments fall back to the caller's default rather than to 0.
        /// </summary>
        static float AnimFloatArg(object[] args, int index, float fallback)
            => args != null && args.Length > index && args[index] != null
                ? UEInterpreter.AsFloat(args[index]) : fallback;

        /// <summary>Actor.AttachDecal: attaches the calling decal actor with the given scale and
        /// offset and returns the attached result (null on failure). Only supported inside the
        /// render window.</summary>
        public object AttachDecalNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var decal = frame.Context ?? frame.Object;
            if (decal == null) throw new InvalidOperationException("AttachDecal without a decal actor");
            // A missing scale means 0 and a missing or null offset means the zero vector.
            float scale = args.Length > 0 ? UEInterpreter.AsFloat(args[0]) : 0f;
            var offset = args.Length > 1 && args[1] != null ? UEInterpreter.AsVector3(args[1]) : UEVector.zero;
            // Calls outside FastMathWindow throw NotSupportedException before any counter changes.
            if (!UEWorldFrameProducer.FastMathWindow)
                throw new NotSupportedException($"AttachDecal outside the render window ({decal.GetProp(PK.Name)}): the PC64 branch (appEnableFastMath(0)) is not ported — the campaign does not call it");
            // DecalAttachCalls counts every attach made inside the window, DecalAttachOk only
            // those with a non-null result.
            DecalAttachCalls++;
            // The random source is the frame producer's RandInt, or null when there is no frame
            // producer.
            var decalReturn = AttachDecalCore(decal, scale, offset, FrameProducer?.RandInt);
            if (decalReturn != null) DecalAttachOk++;
            // Keeps the latest result, including null, for later inspection.
            LastAttachDecalReturn = decalReturn;
            return decalReturn;
        }

        /// <summary>Actor.DetachDecal: detaches the calling decal actor.</summary>
        public object DetachDecalNative(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var decal = frame.Context ?? frame.Object;
            if (decal == null) throw new InvalidOperationException("DetachDecal without a decal actor");
            // Counted before the detach runs, so a failing detach is still counted.
            DecalDetachCalls++;
            DetachDecalCore(decal);
            return null;
        }

        /// <summary>
        /// Empties _drawnDecalPieces so each frame starts with no decal pieces recorded.
        /// </summary>
        public void BeginDecalFrame() => _drawnDecalPieces.Clear();
    }
}
