/*
 * Turns cached bone places and animation keys into mesh and weapon poses. SampleTrack uses
 * SeekKeys to find the keys around a time and blends them with SlerpQuat and LerpPosition into a
 * BonePlace. CoordsOfPlace turns a BonePlace into an origin plus three axis rows, and DivCoords
 * chains such frames along parent indices. DrawMeshActor drives drawing: RenderMeshFrame resolves
 * each mesh, a pawn's weapon frame comes from CameraBoneCoords and WeaponCoordsFromCameraBone, and
 * optional MeshPose records collect points. Much of the arithmetic runs in X87Ext with explicit
 * 24- or 64-bit rounding, chosen by the static UEWorldFrameProducer.FastMathWindow flag, so
 * operation order and rounding points fix the exact result bits.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Numerics;
using ZALMERA.Core;
using UELib;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        /// <summary>
        /// Starts from the bone's own cached place and walks ParentIndex up to bone 0, folding each
        /// parent in as DivCoords(acc, parent); MeshCoords is folded in last. For a chain 5 → 2 → 0
        /// the order is place 5, then 2, then 0, then MeshCoords. A bone whose parent is itself or
        /// negative before reaching 0 throws InvalidDataException.
        /// </summary>
        private static UELevelRuntime.BoneWorld BoneCoordsFromCache(SkelCache cache, Hp1SkeletalMesh mesh, int bone)
        {
            BoneWorld acc = CoordsOfPlace(cache.Places[bone]);
            int i = bone;
            while (i != 0)
            {
                int p = mesh.Bones[i].ParentIndex;
                if (p == i || p < 0) throw new InvalidDataException($"GetBoneCoords: bone {i} of {mesh.Name} has no parent chain to bone 0");
                i = p;
                BoneWorld par = CoordsOfPlace(cache.Places[i]);
                acc = DivCoords(in acc, in par);
            }
            BoneWorld meshCoords = AsBoneWorld(cache.MeshCoords);
            return DivCoords(in acc, in meshCoords);
        }

        /// <summary>BrushCoords and BoneWorld share the f32 layout (origin + three rows).</summary>
        static BoneWorld AsBoneWorld(in BrushCoords b) => new BoneWorld { Origin = b.Origin, X = b.X, Y = b.Y, Z = b.Z };

        /// <summary>
        /// Pos becomes the origin and the rows form the quaternion rotation matrix, built from
        /// doubled products (x2 = 2·QX and so on). Example: Q = (0, 0, 0.7071, 0.7071) gives zz = 1
        /// and wz2 = 1, so X = (0, −1, 0), Y = (1, 0, 0), Z = (0, 0, 1); Q = (0, 0, 0, 1) gives the
        /// identity rows.
        /// </summary>
        static BoneWorld CoordsOfPlace(in BonePlace p)
        {
            float x2 = p.QX + p.QX, y2 = p.QY + p.QY, z2 = p.QZ + p.QZ;
            float xx = x2 * p.QX, xy = x2 * p.QY, xz = x2 * p.QZ;
            float yy = y2 * p.QY, yz = y2 * p.QZ, zz = z2 * p.QZ;
            float xxf = xx, xyf = xy, xzf = xz, yyf = yy, yzf = yz, zzf = zz;
            // In the fast window everything stays in float; otherwise the w products and each row
            // entry are formed in double and rounded to float once, so the two modes can differ in
            // the last bits.
            if (UEWorldFrameProducer.FastMathWindow)
            {
                float wx2f = x2 * p.QW, wy2f = y2 * p.QW, wz2f = z2 * p.QW;
                return new BoneWorld
                {
                    Origin = p.Pos,
                    X = new UEVector(1f - (yyf + zzf), xyf - wz2f, wy2f + xzf),
                    Y = new UEVector(wz2f + xyf, 1f - (zzf + xxf), yzf - wx2f),
                    Z = new UEVector(xzf - wy2f, wx2f + yzf, 1f - (yyf + xxf))
                };
            }
            double wx2 = (double)x2 * p.QW, wy2 = (double)y2 * p.QW, wz2 = (double)z2 * p.QW;
            return new BoneWorld
            {
                Origin = p.Pos,
                X = new UEVector((float)(1.0 - ((double)yyf + zzf)), (float)(xyf - wz2), (float)(wy2 + xzf)),
                Y = new UEVector((float)(wz2 + xyf), (float)(1.0 - ((double)zzf + xxf)), (float)(yzf - wx2)),
                Z = new UEVector((float)(xzf - wy2), (float)(wx2 + yzf), (float)(1.0 - ((double)yyf + xxf)))
            };
        }

        /// <summary>
        /// Copies both frames into BrushCoords, composes them with the BrushCoords overload and
        /// copies the result back.
        /// </summary>
        private static BoneWorld DivCoords(in BoneWorld c, in BoneWorld t)
        {
            var o = DivCoords(new BrushCoords { Origin = c.Origin, X = c.X, Y = c.Y, Z = c.Z }, new BrushCoords { Origin = t.Origin, X = t.X, Y = t.Y, Z = t.Z });
            return new BoneWorld { Origin = o.Origin, X = o.X, Y = o.Y, Z = o.Z };
        }

        /// <summary>
        /// Each of c's axes and its origin go through TransformByTranspose with t, and only the
        /// origin then gets t.Origin added, so the axes stay directions. The order of the arguments
        /// matters: the bone chains here call it as DivCoords(child, parent-side accumulator) or
        /// the reverse, and swapping them gives a different frame.
        /// </summary>
        internal static BrushCoords DivCoords(in BrushCoords c, in BrushCoords t)
        {
            UEVector o = TransformByTranspose(c.Origin, t);
            return new BrushCoords
            {
                Origin = new UEVector(o.x + t.Origin.x, o.y + t.Origin.y, o.z + t.Origin.z),
                X = TransformByTranspose(c.X, t), Y = TransformByTranspose(c.Y, t), Z = TransformByTranspose(c.Z, t)
            };
        }

        public static UERotator OrthoRotation(in BoneWorld c)
            => OrthoRotation(new BrushCoords { Origin = c.Origin, X = c.X, Y = c.Y, Z = c.Z });

        /// <summary>
        /// Yaw is atan2 of X's y over x, and pitch is atan2 of X's z over X's horizontal length;
        /// roll compares c's Y and Z with the Y axis of a zero-roll frame rebuilt from that pitch
        /// and yaw. Each angle is scaled by OrthoRadToUnr in extended precision, rounded to 24 bits
        /// and converted to int by Ftol. Example: X = (0, 1, 0) gives atan2(1, 0) = π/2 for yaw and
        /// atan2(0, 1) = 0 for pitch.
        /// </summary>
        internal static UERotator OrthoRotation24(in BrushCoords c)
        {
            int Angle(ZALMERA.Core.X87Ext atan) => Ftol(ZALMERA.Core.X87Ext.Round24(atan * ZALMERA.Core.X87Ext.From(OrthoRadToUnr)).ToDouble());
            int yaw = Angle(AppAtan2(c.X.y, c.X.x));
            float horizontal = (float)Math.Sqrt(c.X.y * c.X.y + c.X.x * c.X.x);
            int pitch = Angle(AppAtan2(c.X.z, horizontal));
            BrushCoords basis = UEOcclusion.DivRotator24(BrushCoords.Identity, pitch, yaw, 0);
            // The dot products add z, y, then x; float addition is not associative, so another
            // order can change the low bits of the roll.
            float rollCos = basis.Y.z * c.Y.z + basis.Y.y * c.Y.y + basis.Y.x * c.Y.x;
            float rollSin = basis.Y.z * c.Z.z + basis.Y.y * c.Z.y + basis.Y.x * c.Z.x;
            return new UERotator(pitch, yaw, Angle(AppAtan2(rollSin, rollCos)));
        }

        /// <summary>
        /// The adjustment frame is built from adjustOrigin and nine axis floats read as the X, Y
        /// and Z rows, so adjustAxis needs at least nine entries. It is composed with the bone
        /// frame, rebuilt as perpendicular axes around its X, inverted and composed with frame. The
        /// final origin becomes loc and its OrthoRotation24 becomes rot.
        /// </summary>
        public static void WeaponCoordsFromCameraBone(in BrushCoords bone, UEVector adjustOrigin, float[] adjustAxis, in BrushCoords frame, out UEVector loc, out UERotator rot)
        {
            BrushCoords adjust = new BrushCoords
            {
                Origin = adjustOrigin,
                X = new UEVector(adjustAxis[0], adjustAxis[1], adjustAxis[2]),
                Y = new UEVector(adjustAxis[3], adjustAxis[4], adjustAxis[5]),
                Z = new UEVector(adjustAxis[6], adjustAxis[7], adjustAxis[8])
            };
            BrushCoords coords = DivCoords(in adjust, in bone);
            // X keeps its direction: side is the normalised cross product X × Z, the new Z is X ×
            // side and Y is −side, so all three axes end up mutually perpendicular.
            UEVector xAxis = UEVector.SafeNormal24(coords.X.x, coords.X.y, coords.X.z);
            UEVector zAxis = coords.Z;
            UEVector side = UEVector.SafeNormal24(xAxis.y * zAxis.z - xAxis.z * zAxis.y, xAxis.z * zAxis.x - zAxis.z * xAxis.x, zAxis.y * xAxis.x - xAxis.y * zAxis.x);
            coords.Z = new UEVector(xAxis.y * side.z - xAxis.z * side.y, xAxis.z * side.x - side.z * xAxis.x, side.y * xAxis.x - xAxis.y * side.x);
            coords.Y = new UEVector(-side.x, -side.y, -side.z);
            coords.X = xAxis;
            BrushCoords identity = BrushCoords.Identity;
            BrushCoords oriented = UEOcclusion.MulAssign24(in identity, in coords);
            BrushCoords inverse = UERenderVisibility.Inverse(in oriented);
            BrushCoords world = DivCoords(in inverse, in frame);
            loc = world.Origin;
            rot = OrthoRotation24(in world);
        }

        /// <summary>
        /// The parent chain is recorded from the bone up to bone 0 before any arithmetic, and a
        /// self-parent or negative parent throws. The accumulator starts as MeshCoords composed
        /// with the inverse of frame, and the places are then applied from the root down as
        /// DivCoords(local, acc). For bone 5 with parents 2 and 0 the chain is [5, 2, 0] and the
        /// loop visits places 0, 2, then 5.
        /// </summary>
        private static BrushCoords CameraBoneCoords(SkelCache cache, Hp1SkeletalMesh mesh, int bone, in BrushCoords frame)
        {
            List<int> chain = new List<int>();
            int i = bone;
            while (true)
            {
                chain.Add(i);
                if (i == 0) break;
                int p = mesh.Bones[i].ParentIndex;
                if (p == i || p < 0) throw new InvalidDataException($"GetFrame: bone {i} of {mesh.Name} has no parent chain to bone 0");
                i = p;
            }
            // FastMathWindow is a static flag that CoordsOfPlace, SampleTrack and SlerpQuat read.
            // It is forced on for this composition, and finally restores the caller's value even
            // when the composition throws.
            bool savedWindow = UEWorldFrameProducer.FastMathWindow;
            UEWorldFrameProducer.FastMathWindow = true;
            try
            {
                BrushCoords inverseFrame = UERenderVisibility.Inverse(in frame);
                BrushCoords acc = DivCoords(in cache.MeshCoords, in inverseFrame);
                for (int k = chain.Count - 1; k >= 0; k--)
                {
                    BoneWorld place = CoordsOfPlace(in cache.Places[chain[k]]);
                    BrushCoords local = new BrushCoords { Origin = place.Origin, X = place.X, Y = place.Y, Z = place.Z };
                    acc = DivCoords(in local, in acc);
                }
                return acc;
            }
            finally
            {
                UEWorldFrameProducer.FastMathWindow = savedWindow;
            }
        }

        /// <summary>
        /// Returns false with default outputs when there is no catalog, when Mesh is not a
        /// SkeletalMesh resource, or when WeaponBoneIndex is negative. RefuseAnimByOwner runs
        /// before ApplyAnim builds the cache that the weapon frame is composed from.
        /// </summary>
        public bool TryWeaponCoords(UEObject pawn, in BrushCoords frame, out UEVector loc, out UERotator rot)
        {
            loc = default;
            rot = default;
            if (MeshCatalog == null) return false;
            UEResourceRef meshRef = pawn.GetProp(PK.Mesh) as UEResourceRef;
            if (meshRef == null || !meshRef.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase)) return false;
            Hp1SkeletalMesh mesh = MeshCatalog.Get(meshRef);
            if (mesh.WeaponBoneIndex < 0) return false;
            RefuseAnimByOwner(pawn, "weapon point");
            WeaponCoordsFromCache(ApplyAnim(pawn, false), mesh, in frame, out loc, out rot);
            return true;
        }

        /// <summary>
        /// TryWeaponCoords and a true result from RenderMeshFrame both require a non-negative
        /// WeaponBoneIndex, so only the upper bound is tested here.
        /// </summary>
        private static void WeaponCoordsFromCache(SkelCache cache, Hp1SkeletalMesh mesh, in BrushCoords frame, out UEVector loc, out UERotator rot)
        {
            if (mesh.WeaponBoneIndex >= mesh.Bones.Length)
                throw new InvalidDataException($"WeaponBoneIndex {mesh.WeaponBoneIndex} of {mesh.Name} out of range");
            BrushCoords boneCoords = CameraBoneCoords(cache, mesh, mesh.WeaponBoneIndex, in frame);
            WeaponCoordsFromCameraBone(in boneCoords, mesh.WeaponAdjustOrigin, mesh.WeaponAdjustAxis, in frame, out loc, out rot);
        }

        /// <summary>
        /// Returns true only for a SkeletalMesh with a non-negative WeaponBoneIndex when
        /// identityCoords is false. A LodMesh fills lodPoints and leaves cache null. A SkeletalMesh
        /// fills cache from ApplyAnim, leaves lodPoints null and keeps level equal to request. A
        /// missing Mesh or catalog, any other mesh class, or a positive SpecialVerts throws.
        /// </summary>
        internal bool RenderMeshFrame(UEObject actor, bool identityCoords, int request, out SkelCache cache, out UEVector[] lodPoints, out int level)
        {
            cache = null;
            lodPoints = null;
            level = request;
            UEResourceRef meshRef = actor.GetProp(PK.Mesh) as UEResourceRef;
            if (meshRef == null)
                throw new InvalidOperationException($"DrawMesh: actor {actor.GetProp(PK.Name)} without Mesh");
            if (MeshCatalog == null)
                throw new InvalidOperationException("DrawMesh without a mesh catalog — LoadMeshCatalogFromInstall not called");
            if (meshRef.Class.Equals("LodMesh", StringComparison.OrdinalIgnoreCase))
            {
                Hp1VertexMesh vertexMesh = MeshCatalog.GetVertexMesh(meshRef.Name, meshRef.ObjectPath);
                if (vertexMesh.SpecialVerts > 0)
                    throw new NotSupportedException($"DrawLodMesh: weapon triangle via SpecialVerts={vertexMesh.SpecialVerts} (Render.dll.c:14256-14323) not ported mesh={meshRef.Name}");
                // A negative request asks for every model vertex, and EvaluateVertexMeshPoints may
                // lower verts through the ref parameter. With ModelVerts 300 and request −1,
                // getting back 300 gives level −1 while 280 throws; with request 120, level
                // becomes whatever count came back.
                int verts = request < 0 ? vertexMesh.ModelVerts : request;
                lodPoints = EvaluateVertexMeshPoints(actor, ref verts);
                if (request < 0 && verts < vertexMesh.ModelVerts)
                    throw new NotSupportedException($"DrawLodMesh: no-LOD draw of {actor.GetProp(PK.Name)} capped by the tween GetFrame to {verts} of {vertexMesh.ModelVerts} — uncollapsed wedges read untransformed vertices (Render 0x10b112e0) mesh={meshRef.Name}");
                level = request < 0 ? -1 : verts;
                return false;
            }
            if (!meshRef.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("DrawMesh: mesh of class " + meshRef.Class + " (UMesh vertex branch, Render.dll.c:9030-9512) not ported mesh=" + meshRef.Name);
            Hp1SkeletalMesh mesh = MeshCatalog.Get(meshRef);
            RefuseAnimByOwner(actor, "GetFrame of a drawn mesh");
            cache = ApplyAnim(actor, false);
            if (mesh.SpecialVerts > 0)
                throw new NotSupportedException($"DrawLodMesh: weapon triangle via SpecialVerts={mesh.SpecialVerts} (Render.dll.c:14256-14323) not ported mesh={mesh.Name}");
            if (identityCoords) return false;
            return mesh.WeaponBoneIndex >= 0;
        }

        /// <summary>
        /// The tuple holds the LOD data, the model and special vertex counts, and whether the mesh
        /// is skeletal. A value that is not a UEResourceRef, or a class other than SkeletalMesh or
        /// LodMesh, throws.
        /// </summary>
        internal (Hp1MeshLod, int, int, bool) MeshLodOf(object mesh)
        {
            UEResourceRef meshRef = mesh as UEResourceRef;
            if (meshRef == null)
                throw new InvalidOperationException($"DrawLodMesh LOD: mesh reference {mesh} is not a resource");
            if (meshRef.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
            {
                Hp1SkeletalMesh skeletal = MeshCatalog.Get(meshRef);
                return (skeletal.Lod, skeletal.ModelVerts, skeletal.SpecialVerts, true);
            }
            if (meshRef.Class.Equals("LodMesh", StringComparison.OrdinalIgnoreCase))
            {
                Hp1VertexMesh vertexMesh = MeshCatalog.GetVertexMesh(meshRef.Name, meshRef.ObjectPath);
                return (vertexMesh.Lod, vertexMesh.ModelVerts, vertexMesh.SpecialVerts, false);
            }
            throw new NotSupportedException("DrawLodMesh LOD: mesh of class " + meshRef.Class + " is not a ULodMesh mesh=" + meshRef.Name);
        }

        /// <summary>
        /// Expects the pawn's Mesh to be the SkeletalMesh resource for which RenderMeshFrame
        /// returned true; the explicit cast throws for any other non-null value.
        /// </summary>
        internal void RenderWeaponCoords(UEObject pawn, SkelCache cache, in BrushCoords frame, out UEVector loc, out UERotator rot)
        {
            UEResourceRef meshRef = (UEResourceRef)pawn.GetProp(PK.Mesh);
            WeaponCoordsFromCache(cache, MeshCatalog.Get(meshRef), in frame, out loc, out rot);
        }

        /// <summary>
        /// Records no poses and asks for the no-LOD level (−1) for every object.
        /// </summary>
        public void DrawMeshActor(UEObject o, bool identity, BrushCoords frame, List<UEObject> drawn)
            => DrawMeshActor(o, identity, frame, drawn, null, _ => -1);

        /// <summary>
        /// Each object is added to drawn before its mesh is evaluated, so it stays listed even if
        /// evaluation throws. When poses is given, every drawn mesh adds a MeshPose with its points
        /// and LOD level, and request supplies the level for each object. Weapon handling follows
        /// only for a Pawn that RenderMeshFrame flagged.
        /// </summary>
        public void DrawMeshActor(UEObject o, bool identity, BrushCoords frame, List<UEObject> drawn, List<MeshPose> poses, Func<UEObject, int> request)
        {
            drawn.Add(o);
            bool hasWeapon = RenderMeshFrame(o, identity, request(o), out SkelCache cache, out UEVector[] lodPoints, out int level);
            // Skeletal meshes have no lodPoints, so their points come from the animation cache
            // with no vertex limit (int.MaxValue).
            if (poses != null)
                poses.Add(new MeshPose(o.ObjectId, false, WorldFrameProjector.AssetPath(o.GetProp(PK.Mesh)), lodPoints ?? PosePointsFromCache(SkeletalMeshOf(o), cache, int.MaxValue), new[] { new MeshLodPart(level, -1, null) }));
            if (!hasWeapon || !UEInterpreter.ClassIsA(o.Class, "Pawn")) return;

            // WeaponRot and WeaponLoc are stored on every such pawn, whether or not a weapon is
            // drawn afterwards.
            RenderWeaponCoords(o, cache, in frame, out UEVector weaponLoc, out UERotator weaponRot);
            o.Props["WeaponRot"] = weaponRot;
            o.Props["WeaponLoc"] = weaponLoc;

            UEObject weapon = o.GetProp(PK.Weapon) as UEObject;
            if (weapon != null && weapon.GetProp(PK.ThirdPersonMesh) is UEResourceRef && !UEInterpreter.ToBool(weapon.GetProp(PK.bHidden)))
            {
                WeaponThirdPersonDraws++;
                object mesh = weapon.GetProp(PK.Mesh);
                object thirdMesh = weapon.GetProp(PK.ThirdPersonMesh);
                object scale = weapon.GetProp(PK.DrawScale);
                object thirdScale = weapon.GetProp(PK.ThirdPersonScale);
                // Mesh and ThirdPersonMesh, and DrawScale and ThirdPersonScale, trade places so
                // the weapon is evaluated with its third-person mesh and scale. The block after
                // the draw reads the swapped values and trades them back: Mesh A and
                // ThirdPersonMesh B become B and A, then A and B again. Rotation is set to zero
                // and not restored.
                weapon.Props["ThirdPersonMesh"] = mesh;
                weapon.Props["Mesh"] = thirdMesh;
                weapon.Props["ThirdPersonScale"] = scale;
                weapon.Props["DrawScale"] = thirdScale;
                weapon.Props["Rotation"] = new UERotator(0, 0, 0);
                drawn.Add(weapon);

                RenderMeshFrame(weapon, identity, request(weapon), out SkelCache weaponCache, out UEVector[] weaponLodPoints, out int weaponLevel);
                if (poses != null)
                {
                    // Each point is re-expressed relative to the weapon's Location and placed in
                    // the weapon frame: an offset (dx, dy, dz) becomes weaponLoc + dx·axis1 +
                    // dy·axis2 + dz·axis3, using the axes of weaponRot. The array is overwritten
                    // in place.
                    UEVector[] points = weaponLodPoints ?? PosePointsFromCache(SkeletalMeshOf(weapon), weaponCache, int.MaxValue);
                    UEVector origin = UEInterpreter.AsVector3(weapon.GetProp(PK.Location));
                    var axes = UEValue.GetAxes(weaponRot);
                    for (int k = 0; k < points.Length; k++)
                    {
                        float dx = points[k].x - origin.x;
                        float dy = points[k].y - origin.y;
                        float dz = points[k].z - origin.z;
                        points[k] = new UEVector(
                            weaponLoc.x + dx * axes.Item1.x + dy * axes.Item2.x + dz * axes.Item3.x,
                            weaponLoc.y + dx * axes.Item1.y + dy * axes.Item2.y + dz * axes.Item3.y,
                            weaponLoc.z + dx * axes.Item1.z + dy * axes.Item2.z + dz * axes.Item3.z);
                    }
                    poses.Add(new MeshPose(weapon.ObjectId, true, WorldFrameProjector.AssetPath(weapon.GetProp(PK.Mesh)), points, new[] { new MeshLodPart(weaponLevel, -1, null) }));
                }

                mesh = weapon.GetProp(PK.Mesh);
                thirdMesh = weapon.GetProp(PK.ThirdPersonMesh);
                scale = weapon.GetProp(PK.DrawScale);
                thirdScale = weapon.GetProp(PK.ThirdPersonScale);
                weapon.Props["ThirdPersonMesh"] = mesh;
                weapon.Props["Mesh"] = thirdMesh;
                weapon.Props["ThirdPersonScale"] = scale;
                weapon.Props["DrawScale"] = thirdScale;

                // When bSteadyFlash3rd is set, bSteadyToggle flips on every draw. If
                // bToggleSteadyFlash is also set, the steady flash is therefore on every second
                // draw: false flips to true (flashing), then to false. A FlashCount that differs
                // from OldFlashCount also counts as flashing, except while bFirstFrame is set.
                bool steadyFlash = UEInterpreter.ToBool(weapon.GetProp(PK.bSteadyFlash3rd));
                if (steadyFlash)
                    weapon.Props["bSteadyToggle"] = !UEInterpreter.ToBool(weapon.GetProp(PK.bSteadyToggle));
                bool flashing = steadyFlash && (!UEInterpreter.ToBool(weapon.GetProp(PK.bToggleSteadyFlash)) || UEInterpreter.ToBool(weapon.GetProp(PK.bSteadyToggle)))
                    || !UEInterpreter.ToBool(weapon.GetProp(PK.bFirstFrame)) && UEInterpreter.ToInt(weapon.GetProp(PK.FlashCount)) != UEInterpreter.ToInt(weapon.GetProp(PK.OldFlashCount));
                if (flashing && weapon.GetProp(PK.MuzzleFlashMesh) != null)
                    throw new NotSupportedException($"DrawActorSprite: third-person muzzle flash (MuzzleFlashMesh, Render.dll 0x10b33103-0x10b332c1) not ported weapon={weapon.GetProp(PK.Name)}");
                // These updates follow the flash test, so the next draw compares against this
                // draw's FlashCount, stored as a byte.
                weapon.Props["bFirstFrame"] = false;
                weapon.Props["OldFlashCount"] = (byte)UEInterpreter.ToInt(weapon.GetProp(PK.FlashCount));
            }

            // This check runs after all the weapon work above, so its props are already updated
            // when it throws.
            UEObject replicationInfo = o.GetProp(PK.PlayerReplicationInfo) as UEObject;
            if (replicationInfo != null && replicationInfo.GetProp(PK.HasFlag) is UEObject)
                throw new NotSupportedException($"DrawActorSprite: PlayerReplicationInfo.HasFlag flag (Render.dll 0x10b332fb-0x10b334a3) not ported pawn={o.GetProp(PK.Name)}");
        }

        /// <summary>
        /// A null bone name is looked up as the empty string. What an unknown name yields is left
        /// to FindBone and BoneWorldOf.
        /// </summary>
        public UEVector BonePosNative(UEObject self, string boneName)
        {
            UEResourceRef meshRef = self.GetProp(PK.Mesh) as UEResourceRef;
            if (meshRef == null || !meshRef.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                return UEInterpreter.AsVector3(self.GetProp(PK.Location));
            if (MeshCatalog == null)
                throw new InvalidOperationException($"BonePos {self.GetProp(PK.Name)}: skeletal mesh {meshRef.ObjectPath} but the runtime has no mesh catalog");
            Hp1SkeletalMesh mesh = MeshCatalog.Get(meshRef);
            return BoneWorldOf(self, mesh.FindBone(boneName ?? "")).Origin;
        }

        /// <summary>
        /// A track with one key returns key 0, and an exact hit on a key time returns that key.
        /// Otherwise the two keys around sampleTime are slerped for rotation and lerped for
        /// position, using the alpha from SeekKeys. A track without key times, or a key past
        /// QuaternionCount, throws InvalidDataException.
        /// </summary>
        internal static BonePlace SampleTrack(Hp1AnimTrack track, float sampleTime, float trackTime)
        {
            BonePlace Key(int index)
            {
                if (index >= track.QuaternionCount)
                    throw new InvalidDataException($"animation key {index} beyond {track.QuaternionCount} quaternions");
                BonePlace place = default;
                track.DecodeQuaternion(index, out place.QX, out place.QY, out place.QZ, out place.QW);
                place.Pos = PositionKey(track, index);
                return place;
            }
            int keyCount = track.KeyTimes.Length;
            if (keyCount <= 0) throw new InvalidDataException("animation track without key times");
            if (keyCount == 1) return Key(0);
            bool pc24 = UEWorldFrameProducer.FastMathWindow;
            if (SeekKeys(track.KeyTimes, track.TimeScale, sampleTime, trackTime, pc24, out int lower, out int upper, out float alpha))
                return Key(lower);
            BonePlace lo = Key(lower);
            BonePlace hi = Key(upper);
            BonePlace result = default;
            SlerpQuat(lo.QX, lo.QY, lo.QZ, lo.QW, hi.QX, hi.QY, hi.QZ, hi.QW, alpha, out result.QX, out result.QY, out result.QZ, out result.QW);
            result.Pos = track.PositionCount == 1 ? lo.Pos : LerpPosition(lo.Pos, hi.Pos, alpha, pc24);
            return result;
        }

        /// <summary>
        /// keyTimes holds byte deltas: key 0 sits at time 0 and key n at (keyTimes[1] + … +
        /// keyTimes[n]) · timeScale, so keyTimes[0] is never read. The result is true when the
        /// lower key can be used alone. Otherwise lower, upper and alpha describe the blend, and
        /// past the last key the span wraps from the last key to key 0, ending at trackTime.
        /// </summary>
        internal static bool SeekKeys(byte[] keyTimes, float timeScale, float sampleTime, float trackTime, bool pc24, out int lower, out int upper, out float alpha)
        {
            int count = keyTimes.Length;
            alpha = 0f;
            upper = 1;
            // The float path runs in 24-bit mode or when any input is non-finite; otherwise the
            // same walk runs in extended precision. Example: keyTimes [0, 10, 10], timeScale 0.1
            // and sampleTime 1.5 give ends 1.0 and 2.0, lower 1, upper 2 and alpha 0.5. Sample 1.0
            // lands on key 1 and returns true. Sample 2.5 wraps to lower 2 and upper 0, and with
            // trackTime 3 alpha is 0.5.
            if (pc24 || !float.IsFinite(timeScale) || !float.IsFinite(sampleTime) || !float.IsFinite(trackTime))
            {
                float start = 0f;
                float end = 0f;
                while (upper < count)
                {
                    end = start + keyTimes[upper] * timeScale;
                    if (sampleTime < end) break;
                    upper++;
                    start = end;
                }
                lower = upper - 1;
                if (start == sampleTime) return true;
                if (upper >= count)
                {
                    upper = 0;
                    end = trackTime;
                    lower = count - 1;
                }
                // lower equals upper only with a single key, which SampleTrack handles before
                // calling.
                if (upper == lower) return true;
                alpha = (sampleTime - start) / (end - start);
                return false;
            }
            ZALMERA.Core.X87Ext endExt = ZALMERA.Core.X87Ext.From(0);
            ZALMERA.Core.X87Ext sample = ZALMERA.Core.X87Ext.From(sampleTime);
            float startF = 0f;
            while (upper < count)
            {
                // Only the running end stays in extended precision; each passed end is kept as the
                // float startF. The loop stops at the first end strictly greater than the sample,
                // as the float path does.
                endExt = R64(endExt + ZALMERA.Core.X87Ext.From((int)keyTimes[upper]) * ZALMERA.Core.X87Ext.From(timeScale));
                if (endExt.CompareTo(sample) > 0) break;
                startF = endExt.ToFloat();
                upper++;
            }
            lower = upper - 1;
            if (startF == sampleTime) return true;
            if (upper >= count)
            {
                upper = 0;
                endExt = ZALMERA.Core.X87Ext.From(trackTime);
                lower = count - 1;
            }
            if (upper == lower) return true;
            ZALMERA.Core.X87Ext startExt = ZALMERA.Core.X87Ext.From(startF);
            // Both differences are rounded to 64 bits before the division.
            alpha = ZALMERA.Core.X87Ext.Div64(R64(sample - startExt), R64(endExt - startExt)).ToFloat();
            return false;
        }

        /// <summary>
        /// Blends lo·(1 − a) + hi·a per component, taking the float path in 24-bit mode or for any
        /// non-finite input. The extended path rounds (1 − a) and the first product to 64 bits
        /// before adding the second. For lo 0, hi 10 and a 0.25, both paths give 2.5.
        /// </summary>
        internal static UEVector LerpPosition(UEVector lo, UEVector hi, float a, bool pc24)
        {
            if (pc24 || !float.IsFinite(a) || !float.IsFinite(lo.x) || !float.IsFinite(lo.y) || !float.IsFinite(lo.z) || !float.IsFinite(hi.x) || !float.IsFinite(hi.y) || !float.IsFinite(hi.z))
                return new UEVector(lo.x * (1f - a) + hi.x * a, lo.y * (1f - a) + hi.y * a, lo.z * (1f - a) + hi.z * a);
            ZALMERA.Core.X87Ext weight = ZALMERA.Core.X87Ext.From(a);
            ZALMERA.Core.X87Ext rest = R64(ZALMERA.Core.X87Ext.From(1f) - weight);
            float Mix(float l, float h) => R64(R64(rest * ZALMERA.Core.X87Ext.From(l)) + weight * ZALMERA.Core.X87Ext.From(h)).ToFloat();
            return new UEVector(Mix(lo.x, hi.x), Mix(lo.y, hi.y), Mix(lo.z, hi.z));
        }

        /// <summary>
        /// A single position is shared by every key; otherwise key q needs its own position.
        /// </summary>
        private static UEVector PositionKey(Hp1AnimTrack track, int q)
        {
            if (track.PositionCount == 1) return track.DecodePosition(0);
            if (q >= track.PositionCount)
                throw new InvalidDataException($"animation key {q} beyond {track.PositionCount} positions");
            return track.DecodePosition(q);
        }

        /// <summary>
        /// theta = acos(|a·b|); a is weighted by sin((1 − t)·theta)/sin(theta) and b by
        /// sin(t·theta)/sin(theta), and b's weight is negated when a·b is negative. Each step
        /// rounds to 24 or 64 bits according to FastMathWindow. Example: a = (0, 0, 0, 1), b = (0,
        /// 0, 0.7071, 0.7071) and t = 0.5 give theta ≈ 0.785, both weights ≈ 0.541, result ≈ (0, 0,
        /// 0.383, 0.924).
        /// </summary>
        public static void SlerpQuat(float ax, float ay, float az, float aw, float bx, float by, float bz, float bw, float t, out float rx, out float ry, out float rz, out float rw)
        {
            static ZALMERA.Core.X87Ext X(float v) => ZALMERA.Core.X87Ext.From(v);
            bool pc24 = UEWorldFrameProducer.FastMathWindow;
            ZALMERA.Core.X87Ext R(ZALMERA.Core.X87Ext v) => pc24 ? ZALMERA.Core.X87Ext.Round24(v) : ZALMERA.Core.X87Ext.Round64(v);

            // Summed in the order x, z, y, w with rounding after each step; another order can
            // change the rounded value.
            ZALMERA.Core.X87Ext cosTheta = R(R(R(R(X(ax) * X(bx)) + R(X(az) * X(bz))) + R(X(ay) * X(by))) + R(X(bw) * X(aw)));
            float cosF = cosTheta.ToFloat();
            ZALMERA.Core.X87Ext zero = X(0f);
            ZALMERA.Core.X87Ext one = X(1f);
            // The low bit of Fcom serves as the less-than test here and below. When |cos| is not
            // below 1, a is returned unchanged, so the division by sin(theta) is never reached
            // with theta at zero.
            ZALMERA.Core.X87Ext absCos = (ZALMERA.Core.X87Ext.Fcom(cosTheta, zero) & 1) != 0 ? -cosTheta : cosTheta;
            if ((ZALMERA.Core.X87Ext.Fcom(absCos, one) & 1) == 0)
            {
                rx = ax;
                ry = ay;
                rz = az;
                rw = aw;
                return;
            }

            double absCosD = absCos.ToDouble();
            // The key is the bit pattern of |cos| with the sign bit marking 24-bit mode, so the
            // two modes keep separate entries.
            ulong key = (ulong)(BitConverter.DoubleToInt64Bits(absCosD) | (pc24 ? long.MinValue : 0L));
            // The static table is created on first use and is direct-mapped. The key is multiplied
            // by a fixed 64-bit constant and its top ten bits choose a slot from 0 to 1023, so the
            // array needs at least 1024 entries. A different key landing on the same slot replaces
            // the stored entry.
            ref SlerpThetaMemo memo = ref (_slerpThetaMemo ??= new SlerpThetaMemo[GestureMaxPoints])[(int)(key * 11400714819323198485ul >> 54)];
            float theta, invSin;
            // A hit needs an exact key match. NoFastPath both skips the lookup and stops new
            // entries, so every call then recomputes acos, sin and the reciprocal.
            if (memo.Set && memo.Key == key && !ZALMERA.Core.UEX87Transcendental.NoFastPath)
            {
                theta = memo.ThetaF;
                invSin = memo.Inv;
                SlerpMemoHits++;
            }
            else
            {
                ZALMERA.Core.X87Ext thetaExt = ZALMERA.Core.UEX87Transcendental.CIacos(ZALMERA.Core.X87Ext.From(absCosD), pc24);
                theta = thetaExt.ToFloat();
                ZALMERA.Core.X87Ext sinTheta = ZALMERA.Core.UEX87Transcendental.Fsin(ZALMERA.Core.X87Ext.From(thetaExt.ToDouble()));
                invSin = R(ZALMERA.Core.X87Ext.Div64(one, sinTheta)).ToFloat();
                if (!ZALMERA.Core.UEX87Transcendental.NoFastPath)
                    memo = new SlerpThetaMemo { Key = key, Set = true, ThetaF = theta, Inv = invSin };
            }

            // theta and invSin are used at float precision on both hit and miss, so a memo hit
            // yields the same weights as a fresh computation.
            ZALMERA.Core.X87Ext angleA = R(R(one - X(t)) * X(theta));
            float scaleA = R(ZALMERA.Core.UEX87Transcendental.Fsin(ZALMERA.Core.X87Ext.From(angleA.ToDouble())) * X(invSin)).ToFloat();
            ZALMERA.Core.X87Ext angleB = R(X(theta) * X(t));
            ZALMERA.Core.X87Ext scaleB = R(ZALMERA.Core.UEX87Transcendental.Fsin(ZALMERA.Core.X87Ext.From(angleB.ToDouble())) * X(invSin));
            if (cosF < 0f) scaleB = -scaleB;

            rx = R(R(X(scaleA) * X(ax)) + R(scaleB * X(bx))).ToFloat();
            ry = R(R(X(scaleA) * X(ay)) + R(scaleB * X(by))).ToFloat();
            rz = R(R(X(scaleA) * X(az)) + R(scaleB * X(bz))).ToFloat();
            ZALMERA.Core.X87Ext wExt = R(R(scaleB * X(bw)) + R(X(scaleA) * X(aw)));
            rw = wExt.ToFloat();

            // A squared length within SlerpNormTolerance of 1 (Fcom less-than or equal bits) is
            // returned as is. A squared length below the tolerance, or NaN, gives the fixed result
            // (0, 0, 0.1, 0). Anything else is scaled by 1.5 − 0.5·lengthSq, one Newton step
            // towards unit length: lengthSq 0.98 gives scale 1.01 and a new squared length of
            // about 0.9997.
            ZALMERA.Core.X87Ext lengthSq = R(R(R(R(wExt * X(rw)) + R(X(rz) * X(rz))) + R(X(ry) * X(ry))) + R(X(rx) * X(rx)));
            float lengthSqF = lengthSq.ToFloat();
            ZALMERA.Core.X87Ext deviation = R(lengthSq - one);
            if ((ZALMERA.Core.X87Ext.Fcom(deviation, zero) & 1) != 0) deviation = -deviation;
            if ((ZALMERA.Core.X87Ext.Fcom(deviation, X(SlerpNormTolerance)) & 65) != 0) return;
            if (!(lengthSqF >= SlerpNormTolerance))
            {
                rx = 0f;
                ry = 0f;
                rz = 0.1f;
                rw = 0f;
                return;
            }
            ZALMERA.Core.X87Ext scale = R(X(1.5f) - R(X(lengthSqF) * X(0.5f)));
            rx = R(scale * X(rx)).ToFloat();
            ry = R(scale * X(ry)).ToFloat();
            rz = R(scale * X(rz)).ToFloat();
            rw = R(scale * X(rw)).ToFloat();
        }

        /// <summary>
        /// Gives the rotation of a unit quaternion as three triples, the images of the x, y and z
        /// axes as Transform uses them. These triples are the columns of the rows that
        /// CoordsOfPlace builds from the same quaternion.
        /// </summary>
        private static float[] QuatBasis(float x, float y, float z, float w) => new[]
        {
            1f - 2f * (y * y + z * z), 2f * (x * y + w * z), 2f * (x * z - w * y),
            2f * (x * y - w * z), 1f - 2f * (x * x + z * z), 2f * (y * z + w * x),
            2f * (x * z + w * y), 2f * (y * z - w * x), 1f - 2f * (x * x + y * y)
        };

        /// <summary>
        /// Computes v.x·m[0..2] + v.y·m[3..5] + v.z·m[6..8] + o.
        /// </summary>
        private static UEVector Transform(float[] m, UEVector o, UEVector v)
            => new UEVector(m[0] * v.x + m[3] * v.y + m[6] * v.z + o.x, m[1] * v.x + m[4] * v.y + m[7] * v.z + o.y, m[2] * v.x + m[5] * v.y + m[8] * v.z + o.z);

        /// <summary>
        /// Computes the Hamilton product a·b: w = aw·bw − a·b, and the vector part is aw·b + bw·a +
        /// a × b, so operand order matters. For example, i = (1, 0, 0, 0) times j = (0, 1, 0, 0)
        /// gives k = (0, 0, 1, 0).
        /// </summary>
        private static void QMul(float ax, float ay, float az, float aw, float bx, float by, float bz, float bw, out float x, out float y, out float z, out float w)
        {
            w = aw * bw - ax * bx - ay * by - az * bz;
            x = aw * bx + ax * bw + ay * bz - az * by;
            y = aw * by - ax * bz + ay * bw + az * bx;
            z = aw * bz + ax * by - ay * bx + az * bw;
        }

        /// <summary>
        /// Both sound natives forward to PlaySoundShared and differ only in its last flag: false
        /// here, true for PlayOwnedSoundNative.
        /// </summary>
        public object PlaySoundNative(UEInterpreter interp, UEFrame frame, object[] args) => PlaySoundShared(interp, frame, args, false);

        public object PlayOwnedSoundNative(UEInterpreter interp, UEFrame frame, object[] args) => PlaySoundShared(interp, frame, args, true);
    }
}
