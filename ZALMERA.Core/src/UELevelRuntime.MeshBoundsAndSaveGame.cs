using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ZALMERA.Core;
using UELib.Types;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    private Hp1Box SequenceRenderBox(UEObject actor)
    {
        // The box stays invalid without SkelAnim, with sequence None, or when the animation lacks
        // the sequence. Callers must check IsValid.
        var box = new Hp1Box(new UEVector(), new UEVector(), false);
        var seq = SequenceNameOf(actor);
        if (actor.GetProp(PK.SkelAnim) is UEResourceRef animRef &&
            !SameName(seq, "None"))
        {
            if (!animRef.Class.Equals("Animation", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"Actor.SkelAnim is {animRef.Class} actor={actor.GetProp(PK.Name)}");
            // The mesh kind is checked only once the sequence is found, so a missing sequence
            // never throws.
            if (MeshCatalog.GetAnimation(animRef).TryGetValue(seq, out var a))
            {
                if (!(actor.GetProp(PK.Mesh) is UEResourceRef m) ||
                    !m.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException(
                        $"sequence box: Mesh of actor {actor.GetProp(PK.Name)} " +
                        $"is not skeletal ({actor.GetProp(PK.Mesh)})");
                var boxes = MeshCatalog.Get(m).BoundingBoxes;
                if (a.Index < 0 || a.Index >= boxes.Length)
                    throw new InvalidDataException(
                        $"sequence box: index {a.Index} ({seq}) outside BoundingBoxes" +
                        $"[{boxes.Length}] of mesh {m.Name} — shipped reads past the array");
                box = boxes[a.Index];
            }
        }
        if (_skelCache.TryGetValue(actor, out var cache))
        {
            // While tweening, merge the previous render box into this one.
            if (BitConverter.SingleToInt32Bits(
                    UEInterpreter.AsFloat(actor.GetProp(PK.TweenAlpha))) !=
                    BitConverter.SingleToInt32Bits(1f) &&
                    cache.RenderBox.IsValid)
                box = box.IsValid ? Union(box, cache.RenderBox) : cache.RenderBox;
            cache.RenderBox = box;
        }
        // Each aux actor's box, with its own tween merge and aux list, is unioned in. Invalid
        // boxes are skipped.
        if (actor.GetProp(PK.AuxAnims) is System.Collections.IList aux)
            for (int i = 0; i < aux.Count; i++)
            {
                // A null entry throws too.
                if (!(aux[i] is UEObject ao))
                    throw new InvalidOperationException(
                        $"sequence box: AuxAnims[{i}] of actor " +
                        $"{actor.GetProp(PK.Name)} is not an actor");
                var ab = SequenceRenderBox(ao);
                if (ab.IsValid) box = box.IsValid ? Union(box, ab) : ab;
            }
        return box;
    }
    private static Hp1Box Union(in Hp1Box a, in Hp1Box b) => new(
        new UEVector(Math.Min(a.Min.x, b.Min.x), Math.Min(a.Min.y, b.Min.y), Math.Min(a.Min.z, b.Min.z)),
        new UEVector(Math.Max(a.Max.x, b.Max.x), Math.Max(a.Max.y, b.Max.y), Math.Max(a.Max.z, b.Max.z)), true);
    /// <summary>The box as coords: its Min corner mapped through the
    /// local-to-world coords, the axes scaled by the box extents.</summary>
    private static BrushCoords BoxByCoords(in Hp1Box b, in BrushCoords c)
    {
        // ru only reorders the y and z sums. Float addition is not associative, so the order
        // decides the last bits. The fast path stays in float; the other computes in double and
        // rounds once per component. Example: Min (1,2,3) and Max (3,2,7) with identity coords
        // give Origin (1,2,3), X (2,0,0), Y (0,0,0) and Z (0,0,4).
        bool ru = UEEdition.RuOrder;
        if (UEWorldFrameProducer.FastMathWindow)
        {
            // Each extent scales its own axis.
            float extentZ = b.Max.z - b.Min.z, extentY = b.Max.y - b.Min.y, extentX = b.Max.x - b.Min.x;
            var min = b.Min;
            return new BrushCoords
            {
                Origin = new UEVector(min.y * c.Y.x + min.z * c.Z.x + min.x * c.X.x + c.Origin.x,
                    ru ? min.y * c.Y.y + min.z * c.Z.y + min.x * c.X.y + c.Origin.y : (c.Z.y * min.z + c.X.y * min.x + c.Y.y * min.y) + c.Origin.y,
                    ru ? min.y * c.Y.z + min.z * c.Z.z + min.x * c.X.z + c.Origin.z : (c.Z.z * min.z + c.X.z * min.x + c.Y.z * min.y) + c.Origin.z),
                X = new UEVector(extentX * c.X.x, extentX * c.X.y, extentX * c.X.z),
                Y = new UEVector(extentY * c.Y.x, extentY * c.Y.y, extentY * c.Y.z),
                Z = new UEVector(extentZ * c.Z.x, extentZ * c.Z.y, extentZ * c.Z.z),
            };
        }
        double sizeZ = (double)b.Max.z - (double)b.Min.z;
        double sizeY = (double)b.Max.y - (double)b.Min.y;
        double sizeX = (double)b.Max.x - (double)b.Min.x;
        var corner = b.Min;
        return new BrushCoords
        {
            Origin = new UEVector((float)((double)corner.y * (double)c.Y.x + (double)corner.z * (double)c.Z.x + (double)corner.x * (double)c.X.x + c.Origin.x),
                ru ? (float)((double)corner.y * (double)c.Y.y + (double)corner.z * (double)c.Z.y + (double)corner.x * (double)c.X.y + c.Origin.y) : (float)((double)c.Z.y * (double)corner.z + (double)c.X.y * (double)corner.x + (double)c.Y.y * (double)corner.y + c.Origin.y),
                ru ? (float)((double)corner.y * (double)c.Y.z + (double)corner.z * (double)c.Z.z + (double)corner.x * (double)c.X.z + c.Origin.z) : (float)((double)c.Z.z * (double)corner.z + (double)c.X.z * (double)corner.x + (double)c.Y.z * (double)corner.y + c.Origin.z)),
            X = new UEVector((float)((double)sizeX * (double)c.X.x), (float)((double)sizeX * (double)c.X.y), (float)((double)sizeX * (double)c.X.z)),
            Y = new UEVector((float)((double)sizeY * (double)c.Y.x), (float)((double)sizeY * (double)c.Y.y), (float)((double)sizeY * (double)c.Y.z)),
            Z = new UEVector((float)((double)sizeZ * (double)c.Z.x), (float)((double)sizeZ * (double)c.Z.y), (float)((double)sizeZ * (double)c.Z.z)),
        };
    }

    /// <summary>
    /// UVertMesh::GetRenderBoundingBox (UnMesh.cpp). Mesh-space box -> the
    /// object's full math frame (DrawScale*Scale - Origin, the mesh delta rotator,
    /// PrePivot, the actor rotator, Location) -> BoxByCoords.
    /// </summary>
    private BrushCoords VertexMeshRenderBoundingBox(UEObject actor, UEResourceRef meshRef)
    {
        var vm = MeshCatalog.GetVertexMesh(meshRef.Name, meshRef.ObjectPath);
        string seqName = actor.GetProp(PK.AnimSequence)?.ToString() ?? "None";
        var seq = MeshCatalog.FindSequence(meshRef, seqName);
        return UMeshRenderBoundingBox(vm, seq, UEInterpreter.AsFloat(actor.GetProp(PK.AnimFrame)),
            UEInterpreter.AsFloat(actor.GetProp(PK.DrawScale)), UEInterpreter.AsVector3(actor.GetProp(PK.PrePivot)),
            UEInterpreter.AsRotator(actor.GetProp(PK.Rotation)), UEInterpreter.AsVector3(actor.GetProp(PK.Location)));
    }

    /// <summary>UVertMesh::GetRenderBoundingBox over the imported sizes: the
    /// union of the current and next frame boxes of <paramref name="seq"/>, or the
    /// primitive box without a sequence or with a negative frame.</summary>
    public static BrushCoords UMeshRenderBoundingBox(Hp1VertexMesh vm,
        Hp1AnimSequence seq, float animFrame, float ds, UEVector pre, UERotator rot, UEVector loc)
    {
        Hp1Box box;
        // A null sequence or a negative AnimFrame uses PrimitiveBox.
        if (seq != null && animFrame >= 0f)
        {
            // Guards the modulo below against a zero divisor.
            if (seq.NumFrames <= 0)
                throw new InvalidDataException(
                    $"UMesh::GetRenderBoundingBox: sequence {seq.Name} of mesh " +
                    $"{vm.Name} has no frames (idiv by 0)");
            // The +1 shifts cur by exactly NumFrames, which the modulo cancels. The -0.5 with
            // ToEven rounding then picks the frame. Example: AnimFrame 0.5 with 4 frames gives
            // 1.5*4 - 0.5 = 5.5, which rounds to 6, so i = StartFrame+2 and j = StartFrame+3. The
            // two paths form the sum at different widths, so their results can differ in the last
            // bits.
            int cur = (int)Math.Round(
                (UEWorldFrameProducer.FastMathWindow ? (float)((double)(animFrame + 1f) * seq.NumFrames)
                                                     : (float)((animFrame + 1.0) * seq.NumFrames)) - 0.5,
                MidpointRounding.ToEven);
            int i = (cur % seq.NumFrames) + seq.StartFrame;
            // j is the next frame and wraps to StartFrame after the last one, so the box also
            // covers the frame being blended toward.
            int j = ((cur + 1) % seq.NumFrames) + seq.StartFrame;
            // StartFrame is not range-checked elsewhere, so this rejects any index outside the
            // array, negative ones included.
            if (i < 0 || j < 0 || i >= vm.BoundingBoxes.Length || j >= vm.BoundingBoxes.Length)
                throw new InvalidDataException(
                    $"UMesh::GetRenderBoundingBox: frames {i}/{j} outside " +
                    $"BoundingBoxes[{vm.BoundingBoxes.Length}] of mesh {vm.Name}");
            box = vm.BoundingBoxes[i];
            var b1 = vm.BoundingBoxes[j];
            if (b1.IsValid) box = box.IsValid ? Union(in box, in b1) : b1;
        }
        else box = vm.PrimitiveBox;
        var c = BrushCoords.Identity;
        c.Origin = new UEVector(
            ds * vm.Scale.x + -vm.Origin.x,
            ds * vm.Scale.y + -vm.Origin.y,
            ds * vm.Scale.z + -vm.Origin.z);
        c.DivRotator(vm.RotPitch, vm.RotYaw, vm.RotRoll);
        // PrePivot is added between the mesh delta rotator and the actor rotator, and Location
        // last, as in the chain above.
        c.Origin = new UEVector(c.Origin.x + pre.x, c.Origin.y + pre.y, c.Origin.z + pre.z);
        c.DivRotator(rot.Pitch, rot.Yaw, rot.Roll);
        c.Origin = new UEVector(c.Origin.x + loc.x, c.Origin.y + loc.y, c.Origin.z + loc.z);
        return BoxByCoords(in box, in c);
    }

    /// <summary>Actors currently carrying a skeletal animation cache.</summary>
    public int RootMotionStateCount => _skelCache.Count;

    /// <summary>UObject::execRootMotion — the one consumer of the bank (it's
    /// observable through MoveActor's wall slide, so the drained delta is applied).</summary>
    public void TickRootMovement(UEInterpreter interp, UEObject actor)
    {
        var d = GetRootMovement(actor);
        if (d == UEVector.zero) return;
        var rot = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
        var hn = new UELevelRuntime.MoveCheck();
        MoveActor(interp, actor, d, rot, false, false, false, false, hn);
        float Time = hn.Time;
        var Residual = d * (1f - Time);
        if (Time < 1f)
        {
            var normal = hn.Normal;
            // Example: d (10,5,0) and Time 0.4 give Residual (6,3,0). Against normal (0,-1,0) the
            // slide is (6,0,0), and a full slide leaves Residual (0,3,0), the part pushed into the
            // wall.
            var slide = Residual - normal * UEVector.Dot(Residual, normal);
            // The projection assumes Normal has unit length. Only one slide is tried, and hn is
            // reused, so this move overwrites the first hit.
            MoveActor(interp, actor, slide, rot, false, false, false, false, hn);
            float s = hn.Time;
            Residual -= slide * s;
        }
        // When the first move completes, Residual is zero and the adjust returns at once.
        AdjustRootMovement(actor, Residual);
        Log($"root_move actor={actor.GetProp(PK.Name)} delta={d} residual={Residual}");
    }

    /// <summary>Drains the one-frame delta bank. Shipped: delta cleared
    /// unconditionally, delta inverse-transformed by the then-live local-to-world.</summary>
    internal UEVector GetRootMovement(UEObject actor)
    {
        if (MeshCatalog == null)
            throw new InvalidOperationException(
                $"bAnimMove without a mesh catalog actor={actor.GetProp(PK.Name)}");
        // A negative AnimFrame here means an unmodelled driver.
        float af0 = UEInterpreter.AsFloat(actor.GetProp(PK.AnimFrame));
        if (af0 < 0f)
            throw new InvalidOperationException(
                $"negative AnimFrame={af0:R} reached root motion " +
                $"actor={actor.GetProp(PK.Name)} seq={actor.GetProp(PK.AnimSequence)} — " +
                "the shipped TweenAlpha model never goes below 0");
        // A non-skeletal mesh returns zero without touching any cache.
        if (!(actor.GetProp(PK.Mesh) is UEResourceRef rm) ||
            !rm.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
            return UEVector.zero;
        var cache = ApplyAnim(actor, true);
        var d = cache.RootDelta;
        // The delta is cleared before it is returned, so each banked delta is used once.
        cache.RootDelta = UEVector.zero;
        // AdjustRootMovement uses the same MeshCoords, with TransformVector where this uses
        // UntransformVector.
        return cache.MeshCoords.UntransformVector(d);
    }

    /// <summary>UMeshInstance::AdjustRootMotion: the residual, carried through
    /// the slid-to component's local (object-delta) transform.</summary>
    internal void AdjustRootMovement(UEObject actor, UEVector residual)
    {
        if (residual == UEVector.zero) return;
        // An actor without a skeletal cache drops its residual.
        if (!_skelCache.TryGetValue(actor, out var cache)) return;
        var local = cache.MeshCoords.TransformVector(residual);
        cache.Adjust = new UEVector(cache.Adjust.x + local.x,
            cache.Adjust.y + local.y, cache.Adjust.z + local.z);
    }

    /// <summary>Test seam: the mesh-to-world coords of an actor, so the corner
    /// order can be pinned against the mesh-space box on an actor with nonzero
    /// Rotation.</summary>
    public BrushCoords ProbeMeshCoords(UEObject actor) => MeshCoordsOf(actor);

    /// <summary>The actor's mesh-to-world coords: the mesh scale (times DrawScale,
    /// and Wideness/128 on X and Y, Y mirrored) around the mesh Origin, the mesh
    /// delta rotator, PrePivot plus the bAlignBottom lift, the actor rotator,
    /// then Location.</summary>
    private BrushCoords MeshCoordsOf(UEObject actor)
    {
        if (!(actor.GetProp(PK.Mesh) is UEResourceRef meshRef))
            throw new InvalidOperationException(
                $"mesh coords on an actor without a Mesh actor={actor.GetProp(PK.Name)}");
        // Must run before _meshBounds is read.
        EnsureMeshBounds(meshRef, actor, "mesh coords");
        // MeshHashFieldsHook, when set, replaces the bounds lookup.
        var mesh = MeshHashFieldsHook != null ? MeshHashFieldsHook(meshRef)
                                              : _meshBounds.GetHashFields(meshRef.Name, meshRef.ObjectPath);
        float ds = UEInterpreter.AsFloat(actor.GetProp(PK.DrawScale));
        // The scale products are formed in f32.
        float wide = UEInterpreter.ToInt(actor.GetProp(PK.Wideness)) * (1f / 128f);
        // Wideness 128 gives 1.0. Example: DrawScale 2, Scale (1,1,1) and Wideness 64 give X 1, Y
        // -1 and Z 2.
        float pitchF = ds * mesh.Scale.x * wide, yawF = -(ds * mesh.Scale.y * wide), rollF = ds * mesh.Scale.z;
        // Mesh -> local: v = (mv - Origin) * scale, then the delta rotator.
        var coords = new BrushCoords
        {
            Origin = new UEVector(-mesh.Origin.x * pitchF, -mesh.Origin.y * yawF, -mesh.Origin.z * rollF),
            X = new UEVector(pitchF, 0f, 0f), Y = new UEVector(0f, yawF, 0f), Z = new UEVector(0f, 0f, rollF)
        };
        coords.DivRotator(mesh.RotPitch, mesh.RotYaw, mesh.RotRoll);
        var pre = UEInterpreter.AsVector3(actor.GetProp(PK.PrePivot));
        // bAlignBottom raises the pivot by the mesh's bottom lift along with PrePivot.
        float shiftZ = AlignBottomActive(actor)
            ? SkeletalAlignShiftZ(actor, mesh) : 0f;
        coords.Origin = new UEVector(coords.Origin.x + pre.x,
            coords.Origin.y + pre.y, coords.Origin.z + (shiftZ + pre.z));
        var rot = UEInterpreter.AsRotator(actor.GetProp(PK.Rotation));
        coords.DivRotator(rot.Pitch, rot.Yaw, rot.Roll);
        var loc = UEInterpreter.AsVector3(actor.GetProp(PK.Location));
        coords.Origin = new UEVector(coords.Origin.x + loc.x, coords.Origin.y + loc.y, coords.Origin.z + loc.z);
        return coords;
    }

    /// <summary>The bAlignBottom lift of an actor's skeletal mesh; 0 without a
    /// mesh, with the gate off, or for a non-skeletal mesh.</summary>
    public float MeshAlignShiftZOf(UEObject actor)
    {
        if (!(actor?.GetProp(PK.Mesh) is UEResourceRef meshRef)) return 0f;
        if (!AlignBottomActive(actor)) return 0f;
        EnsureMeshBounds(meshRef, actor, "bAlignBottom mesh vertical");
        // A non-skeletal mesh gets no lift here even with the gate on.
        if (!_meshBounds.IsSkeletal(meshRef.Name, meshRef.ObjectPath)) return 0f;
        var mesh = MeshHashFieldsHook != null ? MeshHashFieldsHook(meshRef)
                                              : _meshBounds.GetHashFields(meshRef.Name, meshRef.ObjectPath);
        return SkeletalAlignShiftZ(actor, mesh);
    }

    /// <summary>The shared bAlignBottom predicate: bAlignBottom and bCollideWorld
    /// set, Physics not None and CollideType not CTag.</summary>
    private static bool AlignBottomActive(UEObject actor)
    {
        if (!UEInterpreter.ToBool(actor.GetProp(PK.bAlignBottom)) ||
            !UEInterpreter.ToBool(actor.GetProp(PK.bCollideWorld)))
            return false;
        if (UEInterpreter.ToInt(actor.GetProp(PK.Physics)) == 0) return false;  // None
        if (UEInterpreter.ToInt(actor.GetProp(PK.CollideType)) == 3) return false; // CTag
        return true;
    }

    /// <summary>The lift formula in the engine's expression order:
    /// <c>(origin.Z - mins.Z) * scale.Z * DrawScale - (CollisionHeight + 2.5)</c>.</summary>
    private static float SkeletalAlignShiftZ(UEObject actor, Hp1MeshHashFields mesh)
    {
        // Without a DrawScale the scale stays 1.0.
        float ds = actor.GetProp(PK.DrawScale) is object dsv
            ? UEInterpreter.AsFloat(dsv) : 1f;
        float ch = UEInterpreter.AsFloat(actor.GetProp(PK.CollisionHeight));
        // Example: Origin.z 0, BoundMin.z -40, Scale.z 1, DrawScale 1 and CollisionHeight 35 give
        // 40 - 37.5 = 2.5.
        return (mesh.Origin.z - mesh.BoundMin.z) * mesh.Scale.z * ds
            - (ch + 2.5f);
    }

    /// <summary>Whether the probed mesh is skeletal.</summary>
    public bool ProbeMeshIsSkeletal(UEResourceRef meshRef, UEObject actor)
    {
        EnsureMeshBounds(meshRef, actor, "standing probe: mesh kind");
        return _meshBounds.IsSkeletal(meshRef.Name, meshRef.ObjectPath);
    }

    /// <summary>The hash fields of the probed mesh.</summary>
    public Hp1MeshHashFields ProbeMeshHashFields(UEResourceRef meshRef, UEObject actor)
    {
        EnsureMeshBounds(meshRef, actor, "standing probe: hash fields");
        return _meshBounds.GetHashFields(meshRef.Name, meshRef.ObjectPath);
    }

    /// <summary>Parses a latent action name; the name must match exactly.</summary>
    private static LatentRunState LatentFromName(string name) =>
        Enum.TryParse<LatentRunState>(name, ignoreCase: false, out var s)
        && name == s.ToString()
            ? s : throw new InvalidDataException($"unknown latent action '{name}'");

    /// <summary>Maps a version 1..2 latent action number through the name table.</summary>
    private static LatentRunState LatentFromV2(int n)
    {
        if (n < 0 || n >= LatentNamesV2.Length)
            throw new InvalidDataException(
                $"latent action #{n} outside the version 1..2 table");
        return LatentFromName(LatentNamesV2[n]);
    }

    private static int ReadVersion(BinaryReader r)
    {
        // A truncated stream throws EndOfStreamException from the reader before any check.
        if (r.ReadString() != SaveMagic)
            throw new InvalidDataException("not an ZALMERA save file (magic)");
        int version = r.ReadInt32();
        // SerializeWorld writes 5; raising that needs this range raised too.
        if (version < 1 || version > 5)
            throw new InvalidDataException(
                $"save version {version}: this build reads 1..5" +
                (version > 5 ? " — the save was made by a newer build" : ""));
        return version;
    }

    public byte[] SaveGame(UEInterpreter interp,
                           System.Collections.Generic.IReadOnlyList<string> mods = null)
    {
        if (interp == null) throw new ArgumentNullException(nameof(interp));
        if (string.IsNullOrEmpty(LoadedMapPath))
            throw new InvalidOperationException("SaveGame: world not loaded (LoadedMapPath empty)");
        var level = interp.GetLevelInfo() ?? throw new InvalidOperationException("SaveGame: no LevelInfo");
        level.Props["LevelAction"] = (byte)2;   // AL_SaveGame for the functions' duration
        // The finally puts LevelAction back to AL_Nothing even when painting or serializing
        // throws.
        try
        {
            PaintProgress(interp);
            DeleteBrushTracker();
            // Slots pointing at destroyed actors are zeroed before serializing.
            CleanupDestroyed();
            FirstDeletedCount = 0;
            // CleanupDestroyed must run first: CollectValue doesn't check Destroyed, so stale
            // slots would pull destroyed actors into the table.
            var bytes = SerializeWorld(interp, level, mods);
            // SavedPos is reset only after serializing, so the file keeps each Mover's previous
            // value and only the live world gets (-1,-1,-1).
            foreach (var a in Actors)
                if (a != null && !a.Destroyed && UEInterpreter.ClassIsA(a.Class, "Mover"))
                    a.Props["SavedPos"] = new UEVector(-1f, -1f, -1f);
            CreateBrushTracker();
            level.Props["LevelAction"] = (byte)0;   // AL_Nothing
            // This drops every skeletal cache, including any undrained RootDelta and Adjust.
            FlushGCache();
            return bytes;
        }
        finally { level.Props["LevelAction"] = (byte)0; }
    }

    public void FlushGCache()
    {
        _skelCache.Clear();
        // The per-actor vertex frame cache depends on the actors' current state
        // and never crosses a save or a world rebuild.
        _vertexFrames.Clear();
        // The entry world's caches are flushed too.
        var outer = EntryWorld;
        // The reference check keeps a world that is its own entry world from recursing forever.
        if (outer != null && !ReferenceEquals(outer, this)) outer.FlushGCache();
    }

    /// <summary>Zeroes every object-typed slot (and object-typed slots inside
    /// struct values) of the live actors that points at a destroyed actor.</summary>
    internal void CleanupDestroyed()
    {
        foreach (var a in Actors)
            if (a != null && !a.Destroyed && a.Class != null)
                CleanupDestroyedStruct(a, a.Class);
    }

    private static void CleanupDestroyedStruct(UEObject bag, UELib.Core.UStruct st)
    {
        // Arrays and lists are nulled in place, so every holder of the same instance sees the
        // change. Plain arrays are not filtered by IsStruct.
        foreach (var (name, isObject, structField) in CleanupPlan(bag, st))
            if (bag.Props.TryGetValue(name, out var v) && v != null)
                if (isObject)
                {
                    // Struct values are never nulled; a struct slot's value is walked by the
                    // branch below.
                    if (v is UEObject u && !u.IsStruct && u.Destroyed) bag.Props[name] = null;
                    else if (v is UEObject[] arr)
                    {
                        for (int i = 0; i < arr.Length; i++)
                            if (arr[i] != null && arr[i].Destroyed) arr[i] = null;
                    }
                    else if (v is System.Collections.IList il && !(v is string))
                        for (int i = 0; i < il.Count; i++)
                            if (il[i] is UEObject eu && !eu.IsStruct && eu.Destroyed) il[i] = null;
                }
                else if (structField != null)
                {
                    if (v is UEObject u && u.IsStruct) CleanupDestroyedStruct(u, structField);
                    else if (v is System.Collections.IList il)
                        foreach (var e in il)
                            if (e is UEObject eu && eu.IsStruct) CleanupDestroyedStruct(eu, structField);
                }
    }

    /// <summary>The cleanup plan for one UStruct chain, cached per struct until the
    /// registry or its package count changes:
    /// (bag key, object slot?, sub-struct for a struct slot).</summary>
    private static (string Key, bool IsObject, UELib.Core.UStruct Sub)[] CleanupPlan(
        UEObject bag, UELib.Core.UStruct st)
    {
        var reg = UEClassRegistry.Shared;
        // A cached plan is reused only for the same registry, package count and bag kind. For
        // actor bags the keys depend on bag.Class, so reuse relies on st being that class, as
        // CleanupDestroyed passes it.
        if (_cleanupPlans.TryGetValue(st, out var hit) &&
            ReferenceEquals(hit.Registry, reg) && hit.Packages == reg.Packages.Count &&
            hit.IsStruct == bag.IsStruct) return hit.Fields;
        var list = new List<(string, bool, UELib.Core.UStruct)>();
        for (var cur = st; cur != null;
             cur = cur is UELib.Core.UClass c ? reg.CanonicalSuper(c) : cur.Super)
            foreach (var prop in cur.EnumerateFields<UELib.Core.UProperty>())
            {
                if (prop == null) continue;
                bool obj = prop.Type == PropertyType.ObjectProperty
                        || prop.Type == PropertyType.ClassProperty;
                bool st2 = prop.Type == PropertyType.StructProperty;
                if (!obj && !st2) continue;
                // Struct bags use bare property names; actor bags use PropKey with the declaring
                // outer.
                string key = bag.IsStruct
                    ? prop.Name.ToString()
                    : UEObject.PropKey(bag.Class, prop.Outer?.Name.ToString(), prop.Name.ToString());
                // A struct slot whose property isn't a UStructProperty gets a null sub-struct and
                // is skipped by the cleanup.
                list.Add((key, obj, obj ? null : (prop as UELib.Core.UStructProperty)?.Struct));
            }
        var plan = new CleanupPlanEntry
        {
            Registry = reg, Packages = reg.Packages.Count, IsStruct = bag.IsStruct,
            Fields = list.ToArray()
        };
        _cleanupPlans.AddOrUpdate(st, plan);
        return plan.Fields;
    }

    /// <summary>The rendered frame of the last progress paint; cleared once it
    /// has been presented or taken.</summary>
    public WorldFrame PendingProgressFrame { get; private set; }

    /// <summary>Re-enters the shipped UWorld::Tick(0.0) level frame for the progress paint.</summary>
    public void PaintProgress(UEInterpreter interp)
    {
        // Inside the client engine frame nothing is painted from here.
        if (_inEngineFrame) return;
        // One engine frame with a flash fog on the viewport actor.
        var frame = Viewport?.GetProp(PK.Actor) as UEObject;
        // Without a viewport actor or a frame producer, nothing is painted and the pending frame
        // is left as it was.
        if (frame == null || FrameProducer == null) return;
        var li = interp.GetLevelInfo();   // shipped LevelInfo (the paint's Level)
        var oldFog = frame.GetProp(PK.FlashFog);
        frame.Props["FlashFog"] = new UEPlane(0f, 0.1f, 0.25f, 0.2f);
        try
        {
            // FlashFog is restored in the finally even if the frame throws.
            PendingProgressFrame = RunEngineFrame(interp, NextInsideTickFrameNumber(), "paint_progress");
        }
        finally { frame.Props["FlashFog"] = oldFog; }
        Log($"paint_progress level_action={li?.GetProp("LevelAction")}");
        // A declined or absent presenter leaves the frame pending for TakeProgressFrame; the next
        // paint overwrites it.
        var progressFrame = PendingProgressFrame;
        // The paint is synchronous: present it now if the presenter accepts it.
        if (progressFrame != null && PresentProgressNow != null && PresentProgressNow(progressFrame))
            PendingProgressFrame = null;
    }

    /// <summary>Returns the pending progress frame, if any, and clears it.</summary>
    public WorldFrame TakeProgressFrame()
    {
        var f = PendingProgressFrame;
        PendingProgressFrame = null;
        return f;
    }

    /// <summary>The LevelAction the most recently loaded save was written under.</summary>
    public string LoadedSaveLevelAction { get; private set; }

    public int SaveSerializations { get; private set; }

    /// <summary>Every class up the super chain records its package name and
    /// GUID in the save's dependency set.</summary>
    private void AddSaveDeps(UELib.Core.UClass c)
    {
        // _saveDeps exists only while SerializeWorld writes objects; outside that, the store below
        // throws NullReferenceException.
        for (; c != null; c = UEInterpreter.CanonicalSuper(c))
        {
            // An import stub is replaced by the class it resolves to, or kept when none is found.
            var u = UEClassRegistry.IsImportStub(c)
                ? (UELib.Core.UObject)UEClassRegistry.Shared.FindForStub(c) ?? (UELib.Core.UObject)c
                : c;
            // Keys compare case-insensitively; a later class from the same package overwrites the
            // GUID.
            if (u.Package is { } pkg) _saveDeps[pkg.PackageName] = pkg.GUID;
        }
    }

    private byte[] SerializeWorld(UEInterpreter interp, UEObject level,
                                  System.Collections.Generic.IReadOnlyList<string> mods)
    {
        SaveSerializations++;
        // Object table: every actor in Actors order, then everything reachable
        // through object-valued slots.
        var table = new System.Collections.Generic.List<UEObject>();
        var index = new System.Collections.Generic.Dictionary<UEObject, int>(UERefComparer<UEObject>.Instance);
        foreach (var a in Actors)
            if (a != null && !index.ContainsKey(a)) { index[a] = table.Count; table.Add(a); }
        int actorCount = table.Count;
        // table.Count is re-read each pass, so objects appended while scanning are scanned too.
        // Actors keep indices 0..actorCount-1.
        for (int k = 0; k < table.Count; k++) CollectReachable(table[k], table, index);

        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8))
        {
            w.Write(SaveMagic);
            w.Write(5);                              // save format version
            w.Write(mods?.Count ?? 0);
            if (mods != null) foreach (var m in mods) w.Write(m);
            w.Write(Path.GetFileNameWithoutExtension(LoadedMapPath));  // map name
            w.Write(_clockFixed);                    // SaveLoadTime
            // -1 when the LevelInfo is not in the table.
            w.Write(index.TryGetValue(level, out var li) ? li : -1);
            w.Write(actorCount);
            w.Write(table.Count);
            // Sorting keeps the dependency list in the same order on every save.
            _saveDeps = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Dependencies are gathered while objects are written, which is why the set
                // follows them.
                for (int k = 0; k < table.Count; k++) WriteObject(w, table[k], index, interp);
                w.Write(_saveDeps.Count);
                foreach (var kv in _saveDeps) { w.Write(kv.Key); w.Write(kv.Value); }
            }
            finally { _saveDeps = null; }
            WriteEntryTravel(w, LevelEntryTravel);
            w.Flush();
            Log("savegame_entry_travel " + EntryTravelText(LevelEntryTravel));
            Log($"savegame map={Path.GetFileName(LoadedMapPath)} actors={actorCount}" +
                $" objects={table.Count} bytes={ms.Length} clock={_clockFixed}" +
                $" time={UEInterpreter.AsFloat(level.GetProp(PK.TimeSeconds))}" +
                $" player={PlayerPawn?.GetProp(PK.Name)} at={PlayerPawn?.GetProp(PK.Location)}" +
                $" state={PlayerPawn?.CurrentStateName}");
        }
        // The writer has closed the stream by now; MemoryStream.ToArray still works after close.
        return ms.ToArray();
    }

    private void CollectReachable(UEObject o, System.Collections.Generic.List<UEObject> table,
                                  System.Collections.Generic.Dictionary<UEObject, int> index)
    {
        // Iterate the live bag directly: CollectValue only appends to the table.
        foreach (var kv in o.Props) CollectValue(kv.Value, table, index);
        if (o.StateFrame?.Variables != null)
            foreach (var kv in o.StateFrame.Variables) CollectValue(kv.Value, table, index);
    }

    private void CollectValue(object v, System.Collections.Generic.List<UEObject> table,
                              System.Collections.Generic.Dictionary<UEObject, int> index)
    {
        switch (v)
        {
            // Struct values get no table entry; their slots are walked in place.
            case UEObject u when u.IsStruct: CollectReachable(u, table, index); return;
            case UEObject u:
                // Runtime-owned objects are filtered only here; an entry in Actors is tabled
                // whatever its class.
                if (IsRuntimeOwned(u) || index.ContainsKey(u)) return;
                index[u] = table.Count; table.Add(u); return;
            case UEObject[] arr:
                foreach (var e in arr) if (e != null) CollectValue(e, table, index); return;
            case System.Collections.IList il:
                if (v is string) return;
                foreach (var e in il) CollectValue(e, table, index); return;
        }
    }

    private bool IsRuntimeOwned(UEObject u) =>
        ReferenceEquals(u, Viewport) || ReferenceEquals(u, ViewportConsole)
        || (u.Class != null && (UEInterpreter.ClassIsA(u.Class, "Viewport")
              || UEInterpreter.ClassIsA(u.Class, "Console")
              || UEInterpreter.ClassIsA(u.Class, "Player")
              || UEInterpreter.ClassIsA(u.Class, "Level")));
}
