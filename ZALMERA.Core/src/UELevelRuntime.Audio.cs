/*
 * Sends script-driven sound calls to an audio device and keeps several pieces of per-level runtime
 * state: stair view pitch, latent state frames, surface lightmaps and fog maps. PlaySoundShared
 * picks listeners, either the viewport's actor or each player pawn in the level's pawn list. It
 * passes each one to CheckHearSound, which culls by distance and BSP occlusion and raises
 * ClientHearSound on the hearer. ClientHearSoundNative, StopSoundNative and ModifySoundNative each
 * build an AudioCommand and pass it to EmitDeviceCommand, which sends it to the FrameProducer and
 * then to Journal. BeginSurfaceLightmaps hands the lightmap decode back as an action bound to one
 * frame; VerifySurfaceLightmapsSerial may later check it against a serial rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZALMERA.Core;
using UELib.Core;
using UELib.Flags;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    // ---------------- audio ----------------
    private object? PlaySoundShared(UEInterpreter interp, UEFrame frame, object?[] args, bool owned)
    {
        // Arguments are read as (sound, slot, volume, noOverride, radius, pitch); a missing or
        // null argument falls back to a default or to the actor's Transient* sound property. The
        // method always returns null, even when no context object exists.
        var self = frame.Context ?? frame.Object;
        if (self == null)
        {
            return null;
        }

        object? src = args.Length > 0 ? args[0] : null;
        // Only the low byte of the slot is kept, so 0x105 becomes 5; a missing or null slot means
        // slot 1.
        var slot = (args.Length > 1 && args[1] != null) ? UEInterpreter.ToInt(args[1]) & 0xFF : 1;
        var volume = (args.Length > 2 && args[2] != null) ? UEInterpreter.AsFloat(args[2]) : UEInterpreter.AsFloat(self.GetProp(PK.TransientSoundVolume));
        var noOverride = args.Length > 3 && args[3] != null && UEInterpreter.ToBool(args[3]);
        // Radius defaults to the actor's own TransientSoundRadius.
        float radius = (args.Length > 4 && args[4] != null)
            ? UEInterpreter.AsFloat(args[4])
            : UEInterpreter.AsFloat(self.GetProp(PK.TransientSoundRadius));
        // The default pitch is TransientSoundPitch divided by 64, so a stored 64 gives 1.0 and
        // travels as 100 in the Z component of the parameters vector.
        var pitch = (args.Length > 5 && args[5] != null)
            ? UEInterpreter.AsFloat(args[5])
            : UEInterpreter.AsFloat(self.GetProp(PK.TransientSoundPitch)) * 0.015625f;
        // Every argument is read before this check, but a null sound plays nothing.
        if (src == null)
        {
            return null;
        }

        // The channel id is computed once from the actor's ObjectId, the masked slot and the
        // no-override flag, and every hearer receives the same id.
        var channel = UEGalaxyChannels.ChannelId(self.ObjectId, slot, noOverride);

        // A zero radius hears out to 1600 units.
        var radiusSq = (Single)(radius != 0 ? radius * radius : 1600.0 * 1600.0);
        // Y keeps the raw radius, even when it is 0; ClientHearSoundNative replaces a zero Y with
        // 1600 and multiplies X and Z by 0.01.
        var parameters = new UEVector(volume * 100f, radius, pitch * 100f); // X=Volume100,Y=Radius,Z=BaseMag100
        var level = interp.GetLevelInfo();
        var netMode = UEInterpreter.ToInt(level?.GetProp(PK.NetMode));
        // A network client, or a simulated function outside an owned call, is heard
        // only by the viewport's actor.
        var simFrame = !owned && frame.Func is UFunction uf1 &&
                       uf1.FunctionFlags.HasFlag(FunctionFlag.Simulated);
        // This branch returns without walking the pawn list, so at most one CheckHearSound runs
        // for the call.
        if (netMode == 3 || simFrame)
        {
            var viewActor = (Viewport?.GetProp(PK.Actor)) as UEObject;
            if (viewActor != null && !viewActor.Destroyed)
            {
                CheckHearSound(interp, self, viewActor, channel, src, parameters, radiusSq);
            }

            return null;
        }

        // Local instigator: a PlayerPawn (self or owner) whose Player is a Viewport
        // is skipped in the pawn-list walk.
        UEObject? localInstigator = null;
        // Only owned calls with a nonzero NetMode look for an instigator to skip; otherwise
        // localInstigator stays null and every player pawn is checked.
        if (owned && netMode != 0)
        {
            var inst = UEInterpreter.ClassIsA(self.Class, "PlayerPawn") ? self : self.GetProp(PK.Owner) as UEObject;
            if (inst != null && UEInterpreter.ClassIsA(inst.Class, "PlayerPawn")
                             && (inst.GetProp(PK.Player) as UEObject) is { } p
                             && UEInterpreter.ClassIsA(p.Class, "Viewport"))
            {
                localInstigator = inst;
            }
        }

        // Pawns are followed through nextPawn until the link is not a UEObject; pawns whose
        // bIsPlayer is false are never offered the sound.
        var pawn = level?.GetProp(PK.PawnList) as UEObject;
        while (pawn != null)
        {
            if (PropBool(pawn, "bIsPlayer") && !ReferenceEquals(pawn, localInstigator))
            {
                CheckHearSound(interp, self, pawn, channel, src, parameters, radiusSq);
            }

            pawn = pawn.GetProp(PK.nextPawn) as UEObject;
        }

        return null;
    }

    /// <summary>
    /// Called once per candidate hearer, it increments HearChecks and exactly one of
    /// HearCulledByRadius, HearOccludedCulled or HearDelivered; HearOccluded additionally counts
    /// blocked lines. Delivery raises the ClientHearSound event on the hearer, not on the view
    /// target.
    /// </summary>
    public void CheckHearSound(UEInterpreter interp, UEObject self, UEObject hearer, int id, object? sound, UEVector parameters, float radiusSq)
    {
        // Every difference and square is rounded through X87Ext.Round64, and the squared distance
        // is summed z, then y, then x. Reordering the sum could change the last bit of the result
        // and flip a cull at the boundary.
        X87Ext Sub(float l, float m) => X87Ext.Round64(X87Ext.From(l) - X87Ext.From(m));
        X87Ext Sq(X87Ext v) => X87Ext.Round64(v * v);

        this.HearChecks++;
        var listener = hearer;
        // A PlayerPawn with a ViewTarget is heard at the view target's location, but the event
        // still goes to the pawn itself.
        if (UEInterpreter.ClassIsA(hearer.Class, "PlayerPawn") &&
            (hearer.GetProp(PK.ViewTarget) as UEObject) is { } vt)
        {
            listener = vt;
        }

        var toListener = ActorLocation(listener);
        var toSelf = ActorLocation(self);
        // The cull limit is the squared radius times 0.7692308. Radius 1000 gives 769,230.8, which
        // is heard out to about 877 units; radius 0 gives 1,969,230.8, about 1403 units.
        var culledByRadiusRadiusSq = radiusSq * 0.7692308f;
        var dualCulledByRadius = X87Ext.From(culledByRadiusRadiusSq);
        var dx = Sub(toListener.x, toSelf.x);
        var dy = Sub(toListener.y, toSelf.y);
        var dualMyHearDist = X87Ext.Round64(X87Ext.Round64(Sq(Sub(toListener.z, toSelf.z)) + Sq(dy)) + Sq(dx));
        var myHearDist = dualMyHearDist.ToFloat();

        // The comparison runs on the X87Ext values before any conversion to float, and a distance
        // exactly equal to the limit is culled.
        if (dualMyHearDist.CompareTo(dualCulledByRadius) >= 0)
        {
            this.HearCulledByRadius++;
            return;
        }

        // The world BSP is needed only after the radius test passes, so far-off sounds are culled
        // even before the BSP is loaded.
        if (this.Bsp == null)
        {
            throw new InvalidOperationException("CheckHearSound: FastLineCheck before the world BSP is loaded");
        }

        // A blocked line of sight does not reject the sound outright; it shrinks the cull limit
        // and the volume instead.
        if (!Bsp.FastLineCheckClear(toListener, toSelf))
        {
            this.HearOccluded++;
            var soundcull = X87Ext.From(culledByRadiusRadiusSq);
            // Only the sound's own Instigator keeps the full limit. Any other hearer gets 0.6 of
            // it, so radius 1000 drops from 769,230.8 to 461,538.5, about 679 units.
            if (!ReferenceEquals(self.GetProp(PK.Instigator) as UEObject, hearer))
            {
                soundcull = X87Ext.Round64(soundcull * X87Ext.From(0.6f));
            }

            // Volume is cut to 35% for this hearer's copy of the parameters; the radius and pitch
            // components pass through unchanged.
            parameters = new UEVector(parameters.x * 0.35f, parameters.y, parameters.z);
            // Here the rejection is strictly greater-than, and it compares the float-rounded
            // distance rather than the unrounded one used in the radius test.
            if (X87Ext.From(myHearDist).CompareTo(soundcull) > 0)
            {
                this.HearOccludedCulled++;
                return;
            }
        }

        this.HearDelivered++;

        // The event arguments are the sounding actor, the channel id, the sound, the sounding
        // actor's location, and the possibly reduced parameters vector.
        UELifecycle.CallEventArgs(interp, hearer, "ClientHearSound", [self, id, sound, toSelf, parameters]);
    }

    // Hands the resolved sound to the audio device at the given location, for a
    // PlayerPawn whose Player is a Viewport.
    public object? ClientHearSoundNative(UEInterpreter interp, UEFrame frame, object?[] args)
    {
        // The arguments are (source actor, packed channel id, sound, location, parameters). Volume
        // and pitch come back from the ×100 encoding used by PlaySoundShared, so a Z of 100 means
        // pitch 1.0.
        var target = frame.Context ?? frame.Object;
        if (target == null)
        {
            return null;
        }

        var src = args.Length > 0 ? args[0] as UEObject : null;
        var slot = args.Length > 1 ? UEInterpreter.ToInt(args[1]) : 0;
        var sound = args.Length > 2 ? args[2] : null;
        var location = args.Length > 3 ? UEInterpreter.AsVector3(args[3]) : UEVector.zero;
        var parameters = args.Length > 4 ? UEInterpreter.AsVector3(args[4]) : UEVector.zero;
        var volume = parameters.x * 0.01f;
        var pitch = parameters.z * 0.01f;

        // Only a PlayerPawn whose Player is a Viewport reaches the device; any other target
        // returns null without emitting a command.
        if (!UEInterpreter.ClassIsA(target.Class, "PlayerPawn") || ((target.GetProp(PK.Player) as UEObject) is not { } player)
                                                                || !UEInterpreter.ClassIsA(player.Class, "Viewport"))
        {
            return null;
        }

        // The path is resolved before a dead source is dropped, so a destroyed source still
        // supplies its sound path while its name becomes "None".
        var path = sound == null ? "None" : ResolveSoundPath(src ?? target, sound);
        if (src != null && (src.Destroyed || PropBool(src, "bDeleteMe")))
        {
            src = null;
        }

        var radius = parameters.y == 0f ? 1600f : parameters.y;
        // A UESoundRef supplies its own looping flag. Otherwise the catalog is consulted, and only
        // when it has a Root and the path is not "None".
        var looping = sound is UESoundRef soundRef
            ? soundRef.Looping
            : path != "None" && UESoundCatalog.Shared.Root != null && UESoundCatalog.Shared.Load(path, true)?.Looping == true;
        // The packed id is split three ways: bits 4 and up fill the field where StopSoundNative
        // puts an ObjectId, bits 1–3 become the slot, and bit 0 becomes the no-override flag. For
        // example, 0x35 gives 3, slot 2 and no-override true.
        var cmd = new AudioCommand(
            AudioKind.Play,
            slot >> 4,
            src?.GetProp(PK.Name)?.ToString() ?? "None",
            path,
            (slot >> 1) & 7,
            volume,
            radius,
            pitch,
            (slot & 1) != 0,
            location,
            0,
            looping,
            0f);
        EmitDeviceCommand(interp, cmd);
        return null;
    }

    public object? StopSoundNative(UEInterpreter interp, UEFrame frame, object?[] args)
    {
        // Stop targets the calling actor's own ObjectId and location. Unlike Play, the slot is the
        // masked script value (default 1), not an unpacked id.
        var target = frame.Context ?? frame.Object;
        if (target == null)
        {
            return null;
        }

        var sound = args.Length > 0 ? args[0] : null;
        var slot = (args.Length > 1 && args[1] != null) ? UEInterpreter.ToInt(args[1]) & 0xFF : 1;
        var path = sound == null ? "None" : ResolveSoundPath(target, sound);
        var cmd = new AudioCommand(
            AudioKind.Stop,
            target.ObjectId,
            target.GetProp(PK.Name)?.ToString(),
            path,
            slot,
            0f,
            0f,
            0f,
            false,
            ActorLocation(target),
            0,
            false,
            0f);
        EmitDeviceCommand(interp, cmd);
        return null;
    }

    // Modify(Param, Value, Sound, Slot): Param 0 sets the volume, 1 the radius,
    // 2 the pitch; returns whether a channel with that sound is playing.
    public object? ModifySoundNative(UEInterpreter interp, UEFrame frame, object?[] args)
    {
        // With no context object the call returns false and emits no command.
        var target = frame.Context ?? frame.Object;
        if (target == null)
        {
            return false;
        }

        // The parameter selector is masked to a byte. The value lands only in the matching field
        // of volume, radius or pitch, so any selector above 2 emits a Modify with all three set to
        // 0.
        var manifest = args.Length > 0 && args[0] != null ? UEInterpreter.ToInt(args[0]) & 0xFF : 0;
        var value = args.Length > 1 && args[1] != null ? UEInterpreter.AsFloat(args[1]) : 0f;
        var sound = args.Length > 2 ? args[2] : null;
        var slot = (args.Length > 3 && args[3] != null) ? UEInterpreter.ToInt(args[3]) & 0xFF : 1;
        var path = sound == null ? null : ResolveSoundPath(target, sound);
        var cmd = new AudioCommand(
            AudioKind.Modify,
            target.ObjectId,
            target.GetProp(PK.Name)?.ToString(),
            path ?? "None",
            slot,
            manifest == 0 ? value : 0f,
            manifest == 1 ? value : 0f,
            manifest == 2 ? value : 0f,
            false,
            ActorLocation(target),
            manifest,
            false,
            0f);
        EmitDeviceCommand(interp, cmd);
        // The Modify command is emitted first; the result then asks the audio device for a channel
        // built with no-override false, and a null sound passes a null path.
        return ProducerOf(interp).Audio.HasMatchingChannel(UEGalaxyChannels.ChannelId(target.ObjectId, slot, false), path);
    }

    public object? GetSoundDurationNative(UEInterpreter interp, UEFrame frame, object?[] args)
    {
        // A null sound has duration 0, and a UESoundRef answers from its own Duration. Any other
        // sound is resolved to a path and loaded from the shared catalog.
        var sound = args.Length > 0 ? args[0] : null;
        if (sound == null)
        {
            return 0f;
        }

        if (sound is UESoundRef soundRef)
        {
            return soundRef.Duration;
        }

        var obj = frame.Context ?? frame.Object;
        var path = ResolveSoundPath(obj, sound);
        return UESoundCatalog.Shared.Load(path, false).Duration;
    }

    // The audio device is the FrameProducer reached through the owning core's Natives.
    private static UEWorldFrameProducer ProducerOf(UEInterpreter interp)
        => (interp.Natives as UENativesCore)?.FrameProducer
           ?? throw new InvalidOperationException("audio device (FrameProducer.Audio) not bound");

    /// <summary>
    /// The device receives the command before Journal does, so a throw from ProducerOf or EmitAudio
    /// leaves no journal line.
    /// </summary>
    private void EmitDeviceCommand(UEInterpreter interp, in AudioCommand cmd)
    {
        ProducerOf(interp).EmitAudio(in cmd);
        Journal?.Invoke(FormatAudio(in cmd));
    }

    public static string ResolveSoundPath(UEObject self, object sound)
    {
        // Resolution tries, in order: a UEResourceRef whose class is Sound (case-insensitive), a
        // UObject's own path, then the ForeignSoundPath hook. Anything else, a non-Sound
        // reference, or a path that cannot be recovered throws InvalidDataException.
        if (sound is UEResourceRef reference)
        {
            if (!string.Equals(reference.Class, "Sound", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"audio argument is {reference.Class}, not Sound: {reference}");
            }

            // A reference with a blank ObjectPath is traced back to the class default that
            // declared it.
            var value = reference.ObjectPath;
            if (string.IsNullOrWhiteSpace(value))
            {
                value = RecoverDefaultResourcePath(self, reference);
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidDataException($"Sound reference lost its package/group path: {reference}");
            }

            return value;
        }

        if (sound is UObject uo)
        {
            return uo.GetPath();
        }

        var foreign = ForeignSoundPath?.Invoke(sound);
        if (!string.IsNullOrWhiteSpace(foreign))
        {
            return foreign;
        }

        throw new InvalidDataException($"unsupported Sound reference {sound.GetType().FullName}: {sound}");
    }

    /// <summary>
    /// Finds the single property of self that holds this exact marker object, either directly or
    /// inside a list. It then reads that property's default text along the class chain and returns
    /// the declared object path, or null when nothing matches.
    /// </summary>
    private static string? RecoverDefaultResourcePath(UEObject self, UEResourceRef marker)
    {
        if (self?.Class == null)
        {
            return null;
        }

        string? propertyName = null;
        // Identity, not equality, is compared, and a marker found under two property names is
        // rejected instead of picking one.
        foreach (var entry in self.Props)
        {
            var matches = ReferenceEquals(entry.Value, marker) ||
                          (entry.Value is System.Collections.IList values &&
                           values.Cast<object?>().Any(value => ReferenceEquals(value, marker)));
            if (!matches)
            {
                continue;
            }

            if (propertyName != null)
            {
                throw new InvalidDataException($"resource marker {marker} is held by two properties: {propertyName}, {entry.Key}");
            }

            propertyName = entry.Key;
        }

        if (propertyName == null)
        {
            return null;
        }

        // The chain is reversed so it is walked from the root class down, and a default redefined
        // in a subclass overwrites the one from its parent.
        var chain = new List<UClass>();
        for (var c = self.Class; c != null; c = UEInterpreter.CanonicalSuper(c))
        {
            chain.Add(c);
        }

        chain.Reverse();
        string? definedPath = null;
        foreach (var owner in chain)
        {
            if (owner.Properties == null)
            {
                continue;
            }

            foreach (var property in owner.Properties.Cast<UDefaultProperty?>())
            {
                if (property?.Name == null ||
                    !string.Equals(property.Name.ToString(), propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only text shaped like Class'Path' is used. For example, Sound'Pkg.Grp.Beep'
                // gives class Sound, path Pkg.Grp.Beep and name Beep; text with no class before
                // the quote, or no closing quote, is skipped.
                var text = property.Value ?? "";
                var quote = text.IndexOf('\'');
                if (quote <= 0 || text[^1] != '\'')
                {
                    continue;
                }

                var declaredClass = text[..quote];
                var declaredPath = text[(quote + 1)..^1];
                var declaredName = declaredPath[(declaredPath.LastIndexOf('.') + 1)..];
                // A default whose class or final name differs from the marker's throws, instead of
                // being passed over.
                if (!string.Equals(declaredClass, marker.Class, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(declaredName, marker.Name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"resource marker/default mismatch property={owner.Name}.{propertyName}: marker={marker} default={text}");
                }

                definedPath = declaredPath;
            }
        }

        return definedPath;
    }

    /// <summary>
    /// Builds the one-line Journal text for an AudioCommand. Floats use the invariant round-trip
    /// "R" format, so journals compare exactly across cultures.
    /// </summary>
    public static string FormatAudio(in AudioCommand c)
    {
        static string C(float v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        if (c.Kind == AudioKind.Stop)
        {
            return $"audio_stop actor={c.ActorName} sound={c.SoundPath} slot={c.Slot}";
        }

        if (c.Kind == AudioKind.Modify)
        {
            // Param 0 reports volume and 1 reports radius; any other value reports pitch.
            var value = c.Param == 0 ? c.Volume : c.Param == 1 ? c.Radius : c.Pitch;
            return $"audio_modify actor={c.ActorName} sound={c.SoundPath} slot={c.Slot} param={c.Param} value={C(value)}";
        }

        return $"audio_play actor={c.ActorName} sound={c.SoundPath} slot={c.Slot} volume={C(c.Volume)} radius={C(c.Radius)} pitch={C(c.Pitch)} noOverride={c.NoOverride} location={c.Location}";
    }

    // ---------------- stairs ----------------
    // Looks ahead along the view yaw for steps up or down and eases the view
    // pitch toward StairPitchUp / StairPitchDown (or level).
    public int FindStairRotation(UEInterpreter interp, UEObject pawn, float deltaTime)
    {
        // It returns a view pitch in rotator units and never writes that result back. The only
        // write is the normalised ViewRotation.
        if (pawn == null)
        {
            return 0;
        }

        var view = UEInterpreter.AsRotator(pawn.GetProp(PK.ViewRotation));
        // A frame longer than 0.33 seconds leaves the pitch as it is, without any traces.
        if (deltaTime > 0.33f)
        {
            return view.Pitch;
        }

        var pitch = view.Pitch;
        // Pitches above 32768 are stored back as negatives, so 65000 becomes −536. This keeps the
        // sign tests and the easing below in one signed range.
        if (pitch > 32768)
        {
            pitch = (pitch & 65535) - 65536;
            pawn.Props["ViewRotation"] = new UERotator(pitch, view.Yaw, view.Roll);
        }

        // The probe direction is the X axis of coordinates built with pitch 0, so the forward
        // trace stays level whatever the current view pitch.
        var coords = BrushCoords.Identity;
        coords.DivRotator(0, view.Yaw, view.Roll);
        var dir = coords.X;
        var eyeHeight = UEInterpreter.AsFloat(pawn.GetProp(PK.BaseEyeHeight));
        var collisionRadius = UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionRadius));
        var collisionHeight = UEInterpreter.AsFloat(pawn.GetProp(PK.CollisionHeight));
        var location = UEInterpreter.AsVector3(pawn.GetProp(PK.Location));
        // With CollisionHeight 39 and BaseEyeHeight 27, stepHeight is 66: the forward trace from
        // the eye runs 132 units, and the down traces drop 198.
        var stepHeight = collisionHeight + eyeHeight;
        var extent = new UEVector(collisionRadius, collisionRadius, 1f);
        var eye = new UEVector(location.x, location.y, location.z + eyeHeight);
        var aheadTime = SingleLineCheck(interp, pawn, pawn, eye, eye + dir * (stepHeight + stepHeight), extent, 6).Time;
        var stairPitch = 0;
        var aheadDist = aheadTime * stepHeight + aheadTime * stepHeight;
        // The forward trace must get clear beyond 0.8 of a stepHeight (52.8 in the example) before
        // any stair test runs; otherwise the target pitch stays 0.
        if (stepHeight * 0.8 < aheadDist)
        {
            var drop = stepHeight * 3f;
            var mid = eye + dir * (aheadDist * 0.5f);
            var midTime = SingleLineCheck(interp, pawn, pawn, mid, new UEVector(mid.x, mid.y, mid.z - drop), extent, 6).Time;
            if (midTime < 1f)
            {
                var midDrop = drop * midTime;
                var far = eye + dir * aheadDist;
                var farDown = new UEVector(far.x, far.y, far.z - drop);
                // Upward case: the floor at the midpoint lies less than 0.7·stepHeight − 6 below
                // the eye (40.2 in the example). The pitch turns to StairPitchUp when the far
                // floor is at least 10 units higher still.
                if (stepHeight * 0.7f - 6f > midDrop)
                {
                    var farTime = SingleLineCheck(interp, pawn, pawn, far, farDown, extent, 6).Time;
                    // Without a clear far step, a current upward pitch is kept rather than pulled
                    // to level.
                    stairPitch = pitch > 0 ? pitch : 0;
                    if (drop * farTime < midDrop - 10f)
                    {
                        stairPitch = StairPitchUp;
                    }
                }
                else if (stepHeight * 0.7f + 6f < midDrop)
                {
                    // Downward case (mid drop beyond 0.7·stepHeight + 6, or 52.2): this needs a
                    // clear zero-extent trace at foot level out to 0.9 of the ahead distance.
                    // StairPitchDown is used when the far floor is at least 10 units lower.
                    var feetAhead = location + dir * (aheadDist * 0.9f);
                    if (SingleLineCheck(interp, pawn, pawn, location, feetAhead, UEVector.zero, 6).Time == 1f)
                    {
                        var farTime = SingleLineCheck(interp, pawn, pawn, far, farDown, extent, 6).Time;
                        stairPitch = pitch < 0 ? pitch : 0;
                        if (midDrop + 10f < drop * farTime)
                        {
                            stairPitch = StairPitchDown;
                        }
                    }
                }
            }
        }

        // If the target pitch already equals the current pitch, it is returned unchanged.
        var dist = pitch - stairPitch;
        if (dist < 0)
        {
            dist = -dist;
        }

        if (dist > 0)
        {
            // 8000 / dist is integer division, and beyond 1000 the rate is fixed at 8 per second.
            // For pitch −536 toward 0: 8000/536 = 14, times dt 0.02 is 0.28, giving round(0.72 ×
            // −536) = −386.
            float rate = dist < 1000 ? 8000 / dist : 8f;
            rate *= deltaTime;
            if (rate >= 1f)
            {
                rate = 1f;
            }

            // The rate is capped at 1 so a long frame lands exactly on the target, and ties round
            // to even.
            stairPitch = (int)MathF.Round(stairPitch * rate + (1f - rate) * pitch, MidpointRounding.ToEven);
        }

        return stairPitch;
    }

    // ---------------- latent state ----------------
    // Below role 4 a state frame runs only when its state is simulated.
    public void ProcessState(UEInterpreter interp, UEObject actor, float dt, int role)
    {
        // Polls the actor's latent state frame and resumes its script when the wait is over. It
        // returns early for a frame with no function, no tokens left, a destroyed actor, or a role
        // the state does not allow.
        var sf = actor.StateFrame;
        if (sf?.Func == null)
        {
            return;
        }

        if (sf.Tokens == null || sf.Cursor >= sf.Tokens.Count)
        {
            return;
        }
        // With no state name the actor's class stands in for the state, and its StateFlags must
        // include Simulated.
        if (role <= 3)
        {
            this.WarnLowRoleStateFrame(actor, role);
            var stateClass = string.IsNullOrEmpty(actor.CurrentStateName) ? actor.Class : interp.FindState(actor.Class, actor.CurrentStateName);
            if (stateClass == null || !stateClass.StateFlags.HasFlags((uint)StateFlags.Simulated))
            {
                return;
            }
        }

        if (actor.Destroyed)
        {
            return;
        }

        var statename = actor.CurrentStateName;
        var latent = sf.LatentState;
        var completed = false;

        switch (latent)
        {
            case LatentRunState.Sleep:

                // The wait completes half a frame early: with dt 0.1, 0.04 seconds left is already
                // done.
                sf.SleepTimeLeft -= dt;
                if (sf.SleepTimeLeft < dt * 0.5f)
                {
                    completed = true;
                }

                break;

            case LatentRunState.FinishAnim:
                if (UEInterpreter.ToBool(actor.GetProp(PK.bAnimFinished)))
                {
                    completed = true;
                }

                break;

            case LatentRunState.FinishInterpolation:
                if (!UEInterpreter.ToBool(actor.GetProp(PK.bInterpolating)))
                {
                    completed = true;
                }

                break;

            // MoveTo and StrafeTo share the same poll; all of the pawn movement waits report
            // through LatentCompletedProbe.
            case LatentRunState.MoveTo:
                if (UEPawnMovement.PollMoveTo(actor, interp))
                {
                    LatentCompletedProbe?.Invoke(interp, actor, nameof(LatentRunState.MoveTo));
                    completed = true;
                }

                break;

            case LatentRunState.MoveToward:
                if (UEPawnMovement.PollMoveToward(interp, actor))
                {
                    LatentCompletedProbe?.Invoke(interp, actor, nameof(LatentRunState.MoveToward));
                    completed = true;
                }

                break;

            case LatentRunState.StrafeTo:
                if (UEPawnMovement.PollMoveTo(actor, interp))
                {
                    LatentCompletedProbe?.Invoke(interp, actor, nameof(LatentRunState.StrafeTo));
                    completed = true;
                }

                break;

            case LatentRunState.StrafeFacing:
                if (UEPawnMovement.PollStrafeFacing(interp, actor))
                {
                    LatentCompletedProbe?.Invoke(interp, actor, nameof(LatentRunState.StrafeFacing));
                    completed = true;
                }

                break;

            case LatentRunState.WaitForLanding:
                if (UEPawnMovement.PollWaitForLanding(interp, actor, sf, dt))
                {
                    completed = true;
                }

                break;

            case LatentRunState.TurnTo:
                if (UEPawnMovement.PollTurnTo(actor))
                {
                    completed = true;
                }

                break;

            case LatentRunState.TurnToward:
                if (UEPawnMovement.PollTurnToward(actor))
                {
                    completed = true;
                }

                break;

            case LatentRunState.Stop:
                // The frame stands still at its latent point.
                return;

            // Any latent state not listed here stops the tick with NotSupportedException, instead
            // of silently continuing.
            default:
                throw new NotSupportedException($"latent poll not ported: {sf.LatentState} actor={actor.GetProp(PK.Name)} state={actor.CurrentStateName}");
            case LatentRunState.Continue:
                completed = true;
                break;
        }

        // The state resets only if the poll did not itself replace it, so a poll that starts a new
        // latent action is not overwritten.
        if (completed && sf.LatentState == latent)
        {
            sf.LatentState = LatentRunState.Continue;
        }

        if (sf.LatentState != LatentRunState.Continue || sf.Tokens == null || sf.Cursor >= sf.Tokens.Count)
        {
            return;
        }

        // The frame runs under the state name captured before polling. A frame that ends in Stop
        // has its cursor parked past the last token, so later ticks return at the cursor check.
        interp.Run(sf, statename);
        if (sf.LatentState == LatentRunState.Stop && sf.Tokens != null)
        {
            sf.Cursor = sf.Tokens.Count;
        }
    }

    /// <summary>
    /// The warning is raised at most once per runtime instance, for the first actor that triggers
    /// it.
    /// </summary>
    private void WarnLowRoleStateFrame(UEObject actor, int role)
    {
        if (this._simulatedStateRoleWarned)
        {
            return;
        }

        this._simulatedStateRoleWarned = true;
        UETrace.Warn($"[Core] ProcessState: Role={role} (<4) with a live state " +
                     $"frame on {actor.GetProp(PK.Name)} — entry is now decided by " +
                     "STATE_Simulated (shipped 45825); earlier ports lacked this member");
    }

    // ---------------- surface lightmaps ----------------
    // Rebuilt whenever the world geometry instance changes.
    public LevelSurfLightmapRuntime? SurfaceLightmaps
    {
        get
        {
            // The runtime is cached per world instance and rebuilt only when LatestWorldStatic is
            // a different object; it is null while there is no geometry or no BSP LightBits.
            UECoreOwner.Check("UELevelRuntime.SurfaceLightmaps");

            var world = LatestWorldStatic;
            if (world?.Geometry == null || Bsp?.ParseTables?.LightBits == null)
            {
                return null;
            }

            if (_surfLightmaps != null && _surfLightmapsWorld == world)
            {
                return _surfLightmaps;
            }

            _surfLightmaps = new LevelSurfLightmapRuntime(world.Geometry, Bsp.ParseTables.LightBits);
            _surfLightmapsWorld = world;
            return _surfLightmaps;
        }
    }

    public LevelSurfLightmapRuntime? UpdateSurfaceLightmaps()
    {
        // Runs the level decode at once, then the mover lightmaps. When BeginSurfaceLightmaps
        // returns no action, it returns straight away and movers are not updated.
        var r = this.BeginSurfaceLightmaps(out var level);
        if (level == null)
        {
            return r;
        }

        level();
        this.UpdateMoverSurfaceLightmaps();
        return r;
    }

    // Bookkeeping runs here; the decode is handed back as an action. A frame
    // seen twice only clears the tiles.
    internal LevelSurfLightmapRuntime? BeginSurfaceLightmaps(out Action? level)
    {
        // The action is null when there is no runtime or when the frame was already seen.
        level = null;
        var r = this.SurfaceLightmaps;
        if (r == null)
        {
            return null;
        }

        // A repeat of the same LatestFrame clears the level and mover tiles instead of decoding
        // again.
        if (_surfLightmapsFrame == this.LatestFrame)
        {
            r.ClearTiles();
            _moverLightmaps?.Tiles.Clear();
            return r;
        }

        _surfLightmapsFrame = this.LatestFrame;

        if (FrameProducer?.SurfDynamicLightsRefusal is { } refusal && !r.Refusals.Contains(refusal))
        {
            r.Refusals.Add(refusal);
        }

        // The frame, lightmap effects and dynamic lights are captured now, so the action decodes
        // this frame even if it runs after LatestFrame has moved on.
        var frame = this.LatestFrame;
        var fx = FrameProducer?.LightmapFx;
        var dyn = FrameProducer?.SurfDynamicLights;
        level = () =>
        {
            r.Update(frame, fx, this.ZoneAmbientHSB, dyn);
        };
        // With verification on, each call replaces the pending check, so only the most recent
        // frame is verified.
        if (FrameCacheVerify.Enabled)
        {
            this._verifySerial = () => this.VerifySurfaceLightmaps(r, frame, fx, dyn);
        }

        return r;
    }

    internal void VerifySurfaceLightmapsSerial()
    {
        // The pending check is taken and cleared before it runs, so each one runs at most once.
        var a = _verifySerial;
        _verifySerial = null;
        a?.Invoke();
    }

    // Compares the handed-back build against a serial rebuild of the same frame.
    private void VerifySurfaceLightmaps(
        LevelSurfLightmapRuntime r, WorldFrame frame, SurfLightmap.FrameFx? fx, IReadOnlyDictionary<int, int[]>? dyn)
    {
        // A separate serial runtime is kept and rebuilt only when the runtime under test changes,
        // so each comparison reuses its state across frames.
        if (_surfSerialOf != r)
        {
            _surfSerial = new LevelSurfLightmapRuntime(LatestWorldStatic!.Geometry!, Bsp!.ParseTables!.LightBits!);
            _surfSerialOf = r;
        }

        _surfSerial!.Update(frame, fx, this.ZoneAmbientHSB, dyn);
        var a = _surfSerial.Tiles;
        var b = r.Tiles;
        if (a.Count != b.Count)
        {
            FrameCacheVerify.Hit("surface_lightmaps_worker", $"frame {EngineFrameCount}: {a.Count} serial tiles vs {b.Count}");
            return;
        }

        // Every tile is reported, with a null message for a tile that matches and a difference
        // message otherwise.
        for (var i = 0; i < a.Count; i++)
        {
            FrameCacheVerify.Hit("surface_lightmaps_worker",
                a[i].LightMap != b[i].LightMap || a[i].Zone != b[i].Zone || a[i].Width != b[i].Width || a[i].Height != b[i].Height || a[i].Frame != b[i].Frame
                || !a[i].Rgb.AsSpan().SequenceEqual(b[i].Rgb)
                    ? $"frame {EngineFrameCount}: tile {i} (lightmap {b[i].LightMap} zone {b[i].Zone}) differs from the serial build"
                    : null);
        }
    }

    /// <summary>
    /// Unlike the level action, movers read LatestFrame and the producer's effects at call time.
    /// </summary>
    internal void UpdateMoverSurfaceLightmaps() => this.MoverLightmaps?.Update(this.LatestFrame, FrameProducer?.LightmapFx, this.ZoneAmbientHSB, FrameProducer?.SurfDynamicLights);

    // ---------------- fog maps ----------------
    public LevelFogMaps? FogMaps
    {
        get
        {
            // The fog maps are cached per world instance; zones are taken from the frame that was
            // current when they were first built.
            UECoreOwner.Check("UELevelRuntime.FogMaps");

            var world = LatestWorldStatic;
            if (world?.Geometry == null || LatestFrame == null)
            {
                return null;
            }

            if (_fogMaps != null && _fogMapsWorld == world)
            {
                return _fogMaps;
            }

            _fogMaps = new LevelFogMaps(world.Geometry, SurfTexturePolyFlags, LevelFogMaps.Zones(world.Geometry, this.LatestFrame));
            _fogMapsWorld = world;
            return _fogMaps;
        }
    }

    // A frame that was not drawn resets the fog maps.
    internal void UpdateFogMaps()
    {
        var f = this.FogMaps;
        if (f == null)
        {
            return;
        }

        // An undrawn frame resets the maps with null inputs and zero brightness. A drawn frame
        // requires LightmapFx and throws without it.
        if (this.LatestFrame!.Drawn == null)
        {
            f.Update(null, null, 0f);
            return;
        }

        f.Update(
            FrameProducer!.LastMasterFrame,
            this.LatestFrame.Actors,
            (FrameProducer.LightmapFx
             ?? throw new InvalidOperationException("fog maps: the frame drew but has no Level.Brightness (LightmapFx)")).LevelBrightness);
    }

    // Zone ambient hue, saturation and brightness: the zone's actor when its
    // export resolves to a live actor, else the first world actor.
    public (int, int, int) ZoneAmbientHSB(int zone)
    {
        // A zone index out of range or an export of 0 skips the zone actor.
        var zoneActors = Bsp?.RawZoneActors;
        var zoneExport = zoneActors != null && zone >= 0 && zone < zoneActors.Length ? zoneActors[zone] : 0;
        if (zoneExport > 0)
        {
            ActorsByExport.TryGetValue(zoneExport, out var zoneActor);
            if (zoneActor != null)
            {
                return ((int)UEValue.AsByte(zoneActor.GetProp(PK.AmbientHue)),
                    (int)UEValue.AsByte(zoneActor.GetProp(PK.AmbientSaturation)),
                    (int)UEValue.AsByte(zoneActor.GetProp(PK.AmbientBrightness)));
            }
        }

        // An unresolved zone actor also falls back to Actors[0]; with no actors at all the call
        // throws.
        var zo = Actors.Count > 0 ? Actors[0] : null;
        if (zo == null)
        {
            throw new InvalidOperationException($"zone ambient {zone}: neither a zone actor nor Actors(0)");
        }

        return ((int)UEValue.AsByte(zo.GetProp(PK.AmbientHue)),
            (int)UEValue.AsByte(zo.GetProp(PK.AmbientSaturation)),
            (int)UEValue.AsByte(zo.GetProp(PK.AmbientBrightness)));
    }
}
