/*
 * Unpacks skeletal and vertex mesh exports, read through a catalog, into flat array-based raw
 * forms, and builds animation banks from a skeletal mesh's sequences. The constructor indexes the
 * exports of both kinds by object path. Skeletal, Vertex and LodVariant then look up an entry,
 * fetch the decoded mesh from the catalog, and pass it either to the static Build methods or to
 * the LOD face collapser. Results are cached per path, or per mesh and vertex count. Each cache
 * lookup and fill happens under one lock, so threads share a single build per key.
 */
using ZALMERA.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZALMERA.UEScript;

/// <summary>
/// A skeletal mesh export's mesh data in raw form: points, wedges, faces, bones, weights, material slots
/// and placement, flattened into plain arrays.
/// </summary>
public sealed class UERawSkeletalMesh
{
    /// <summary>
    /// BuildRaw sets rootConvention to "game", matching the game-axis origin below.
    /// </summary>
    public string  name, pkg, objectPath, rootConvention;
    public int     numPoints; public float[] points;                           // xyz
    public int     numWedges; public int[] wedgeVertex; public float[] wedgeU, wedgeV;
    public int     numTris;   public int[] triWedge, triMaterial;
    public int     numBones;  public string[] boneNames; public int[] boneParents;
    public float[] boneOrientation;                                           // x y z w per bone
    public float[] bonePosition, boneScale;                                   // x y z per bone
    public float[] boneLength;
    public int[]   boneFlags;
    /// <summary>
    /// weightPointIndex and weightValue are parallel arrays of numWeights entries each. A vertex's
    /// weights are the slice given by its weightIdxStart and weightIdxCount.
    /// </summary>
    public int     numWeights; public int[] weightPointIndex;
    public float[] weightValue;
    public int[]   weightIdxStart, weightIdxCount;                            // per vertex slice
    public int     numLocalPoints; public float[] localPoints;                // xyz
    public string[] textures, texturePkgs;                                    // per slot
    public int[]   materialFlags, materialTexIdx;                             // per slot
    public float[] origin;                                                    // xyz, game axes
    public float[] scale;                                                     // xyz
    public int[]   rotationOrigin;                                            // pitch, yaw, roll
    public int     weaponBoneIdx;
    public float[] weaponAdjustOrigin;                                        // xyz
    public float[] weaponAdjustAxis;
    public string  animObject;                                                // the object naming the mesh's animations

    /// <summary>
    /// A copy with another face list. Points, wedges, bones and materials are shared; only the
    /// triangle list and its materials change.
    /// </summary>
    internal UERawSkeletalMesh WithFaces(int[] tri, int[] material)
    {
        // This is a shallow copy, so each array of the source, bones and weights included, is the
        // same instance in the copy, and writing into one changes the other. Only the three face
        // fields below are replaced.
        var copy = (UERawSkeletalMesh)MemberwiseClone();
        // The triangle count comes from the material list, one entry per face, so tri is expected
        // to hold three wedge indices per entry.
        copy.numTris = material.Length;
        copy.triWedge = tri;
        copy.triMaterial = material;
        return copy;
    }
}

/// <summary>
/// The mesh exports a from-disk model can be built for, read through the catalog. Built meshes are
/// cached per export path.
/// </summary>
public sealed class UEMeshSource
{
    private readonly Hp1SkeletalMeshCatalog _catalog;
    /// <summary>
    /// Path lookups ignore case, so "Pkg.Mesh" and "pkg.mesh" find the same entry and share one
    /// cached build.
    /// </summary>
    private readonly Dictionary<string, Entry> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UERawSkeletalMesh> _raw = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UERawVertexMesh> _vertex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the three caches. Each method that reads or fills a cache holds it for its whole
    /// body, so a mesh is built at most once per key.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the raw mesh instance and a vertex count. The class has no equality override, so
    /// two meshes built separately get separate entries even for the same path.
    /// </summary>
    private readonly Dictionary<(UERawSkeletalMesh, int), UERawSkeletalMesh> _lod = new();

    public UEMeshSource(Hp1SkeletalMeshCatalog catalog)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        // Skeletal groups are walked before vertex groups, and on a repeated path the first entry
        // is kept, so a skeletal export wins over a vertex export with the same path.
        foreach (var group in catalog.SkeletalExportsGrouped().Concat(catalog.VertexExportsGrouped()))
            foreach (var (file, exp) in group.Value)
            {
                int index = Array.IndexOf(file.Exports, exp);
                // When the export is not found in the file's export array, the path falls back to
                // the package name and export name joined by a dot.
                string path = index >= 0 ? file.ObjectPath(index) : file.PackageName + "." + exp.Name;
                if (_byPath.ContainsKey(path)) continue;
                _byPath[path] = new Entry
                { Path = path, Class = file.ClassName(exp),
                  Package = file.PackageName, Leaf = exp.Name, File = file, Export = exp };
            }
    }

    public IEnumerable<Entry> All => _byPath.Values;
    /// <summary>
    /// Null or unknown paths give null instead of throwing.
    /// </summary>
    public Entry Find(string path) => path != null && _byPath.TryGetValue(path, out var e) ? e : null;

    /// <summary>The unpacked skeletal form; texture paths are the game's "Package.Name" strings.</summary>
    public UERawSkeletalMesh Skeletal(string path)
    {
        lock (_gate)
        {
            // A null path is looked up as an empty string because a dictionary key may not be
            // null. It then misses, Find returns null, and nothing is cached.
            if (_raw.TryGetValue(path ?? "", out var cached)) return cached;
            var entry = Find(path);
            // Unknown paths and exports of another class return null without being cached, so they
            // are checked again on each call.
            if (entry == null || !entry.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
                return null;
            var m = _catalog.Get(entry.Leaf, entry.Path);
            UERawSkeletalMesh built = m == null ? null : BuildRaw(entry.Path, entry.Package, entry.Leaf, m);
            _raw[path] = built;               // null cached too: don't retry a bad export each frame
            return built;
        }
    }

    public UERawVertexMesh Vertex(string path)
    {
        lock (_gate)
        {
            if (_vertex.TryGetValue(path ?? "", out var cached)) return cached;
            var entry = Find(path);
            if (entry == null || (!entry.Class.Equals("Mesh", StringComparison.OrdinalIgnoreCase)
                               && !entry.Class.Equals("LodMesh", StringComparison.OrdinalIgnoreCase)))
                return null;
            var m = _catalog.GetVertexMesh(entry.Leaf, entry.Path);
            // The animation info is read from the package file rather than the catalog mesh, and
            // it supplies the sequence table that BuildVertex copies.
            var info = entry.File.ReadMeshAnimInfo(entry.Export);
            UERawVertexMesh built = m == null ? null : BuildVertex(entry.Path, entry.Package, entry.Leaf, m, info);
            _vertex[path] = built;
            return built;
        }
    }

    /// <summary>
    /// The same mesh with the face list a lower LOD keeps at <paramref name="verts"/> vertices. Bone
    /// weights and materials are shared; results are cached per mesh and vertex count.
    /// </summary>
    public UERawSkeletalMesh LodVariant(string path, UERawSkeletalMesh raw, int verts)
    {
        lock (_gate)
        {
            if (_lod.TryGetValue((raw, verts), out var cached)) return cached;
            // Unlike Skeletal and Vertex, an unknown path throws here rather than returning null.
            var entry = Find(path) ?? throw new InvalidOperationException($"LodVariant: no mesh {path}");
            int[] faceWedges, faceMaterial, wedgePoint;
            Hp1MeshLod lod;
            // Any class other than SkeletalMesh is treated as a vertex mesh; both mesh kinds
            // expose the same LOD, face and wedge arrays.
            if (entry.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
            {
                var m = _catalog.Get(entry.Leaf, entry.Path);
                lod = m.Lod; faceWedges = m.FaceWedges; faceMaterial = m.FaceMaterial;
                wedgePoint = m.WedgePoint;
            }
            else
            {
                var m = _catalog.GetVertexMesh(entry.Leaf, entry.Path);
                lod = m.Lod; faceWedges = m.FaceWedges; faceMaterial = m.FaceMaterial;
                wedgePoint = m.WedgePoint;
            }
            var material = new List<int>();
            // CollapsedFaces returns the kept triangles' wedge indices and appends to material the
            // index of each kept source face. Those indices are mapped through faceMaterial below
            // to give each triangle its material. The triangles stay in the order CollapsedFaces
            // emits them, without the material sort BuildRaw applies.
            var tri = UEMeshLod.CollapsedFaces(lod, faceWedges, wedgePoint, verts, material);
            return _lod[(raw, verts)] = raw.WithFaces(tri, material.ConvertAll(f => faceMaterial[f]).ToArray());
        }
    }

    /// <summary>The export's own slot textures.</summary>
    public string[] SlotTextures(string path)
    {
        lock (_gate)
        {
            var entry = Find(path);
            if (entry == null) return null;
            // Nothing is cached here, so each call asks the catalog again, and a mesh the catalog
            // cannot read gives null.
            return entry.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase)
                ? _catalog.Get(entry.Leaf, entry.Path)?.TexturePath
                : _catalog.GetVertexMesh(entry.Leaf, entry.Path)?.TexturePath;
        }
    }

    public static UERawSkeletalMesh BuildRaw(string objectPath, string pkgName, string leaf, Hp1SkeletalMesh m)
    {
        int nb = m.Bones.Length;
        var raw = new UERawSkeletalMesh
        {
            name = leaf, pkg = pkgName, objectPath = objectPath, rootConvention = "game",
            animObject = m.AnimObject,
            numBones = nb, boneNames = new string[nb], boneParents = new int[nb],
            boneOrientation = new float[nb * 4], bonePosition = new float[nb * 3],
            boneScale = new float[nb * 3], boneLength = new float[nb], boneFlags = new int[nb]
        };
        for (int i = 0; i < nb; i++)
        {
            var b = m.Bones[i];
            raw.boneNames[i] = b.Name;
            raw.boneParents[i] = b.ParentIndex;
            raw.boneOrientation[i * 4] = b.OrientX; raw.boneOrientation[i * 4 + 1] = b.OrientY;
            raw.boneOrientation[i * 4 + 2] = b.OrientZ; raw.boneOrientation[i * 4 + 3] = b.OrientW;
            raw.bonePosition[i * 3] = b.Position.x; raw.bonePosition[i * 3 + 1] = b.Position.y; raw.bonePosition[i * 3 + 2] = b.Position.z;
            raw.boneScale[i * 3] = b.Scale.x; raw.boneScale[i * 3 + 1] = b.Scale.y; raw.boneScale[i * 3 + 2] = b.Scale.z;
            raw.boneLength[i] = b.Length;
            raw.boneFlags[i] = (int)b.Flags;
        }
        // Whatever parent index the file stores for bone 0 is overwritten, so a walk up the
        // parents can stop at -1.
        if (nb > 0) raw.boneParents[0] = -1;   // the root has no parent

        // Faces sorted by material, keeping file order within each material.
        int nf = m.FaceMaterial.Length;
        // Example: face materials [1, 0, 1, 0] give order [1, 3, 0, 2], so all material-0 faces
        // come first, each material group in file order.
        var order = Enumerable.Range(0, nf).OrderBy(i => m.FaceMaterial[i]).ThenBy(i => i).ToArray();
        raw.numTris = nf; raw.triWedge = new int[nf * 3]; raw.triMaterial = new int[nf];
        for (int t = 0; t < nf; t++)
        {
            int f = order[t];
            raw.triWedge[t * 3] = m.FaceWedges[f * 3];
            raw.triWedge[t * 3 + 1] = m.FaceWedges[f * 3 + 1];
            raw.triWedge[t * 3 + 2] = m.FaceWedges[f * 3 + 2];
            raw.triMaterial[t] = m.FaceMaterial[f];
        }

        raw.numPoints = m.Points.Length;
        raw.points = m.Points.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();

        raw.numWedges = m.WedgePoint.Length;
        raw.wedgeVertex = m.WedgePoint.ToArray();
        // Each stored texture coordinate is divided by 256, so 128 becomes 0.5 and 0 stays 0.
        raw.wedgeU = m.WedgeU.Select(b => b / 256f).ToArray();
        raw.wedgeV = m.WedgeV.Select(b => b / 256f).ToArray();

        raw.numWeights = m.WeightPoint.Length;
        raw.weightPointIndex = m.WeightPoint.ToArray();
        // Weights become fractions of 65535, so a stored 65535 gives exactly 1.0 and 32767 gives
        // about 0.5.
        raw.weightValue = m.WeightValue.Select(w => w / 65535f).ToArray();
        raw.weightIdxStart = m.WeightStart.ToArray();
        raw.weightIdxCount = m.WeightNumber.ToArray();

        raw.numLocalPoints = m.LocalPoints.Length;
        raw.localPoints = m.LocalPoints.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();

        // Per-slot textures, material flags and index map.
        raw.textures = m.TexturePath.ToArray();
        // Textures and their package names are parallel arrays indexed by slot.
        raw.texturePkgs = m.TextureOuter.ToArray();
        raw.materialFlags = m.MaterialFlags.ToArray();
        raw.materialTexIdx = m.MaterialTextureIndex.ToArray();

        raw.origin = new[] { m.Origin.x, m.Origin.y, m.Origin.z };        // game axes
        raw.scale = new[] { m.Scale.x, m.Scale.y, m.Scale.z };
        raw.rotationOrigin = new[] { m.RotPitch, m.RotYaw, m.RotRoll };
        raw.weaponBoneIdx = m.WeaponBoneIndex;
        raw.weaponAdjustOrigin = new[] { m.WeaponAdjustOrigin.x, m.WeaponAdjustOrigin.y, m.WeaponAdjustOrigin.z };
        raw.weaponAdjustAxis = m.WeaponAdjustAxis.ToArray();
        return raw;
    }

    /// <summary>
    /// The skeleton's named clips as an animation bank: per sequence, per-bone quaternion and position
    /// key tracks with their key times, plus notifications. Rotations decode each packed component as
    /// -sin(A*4.7938363E-05) with w from the unit length; positions are scaled by PositionScale/32767.
    /// Sequences sort by name (case-insensitive).
    /// </summary>
    public static UEAnimBank BuildAnimBank(string pkgName, Hp1SkeletalMesh mesh)
    {
        // The reference skeleton comes from the first sequence's movement data. With no sequences
        // at all, First throws InvalidOperationException.
        var refBones = mesh.Sequences.Values.First().Movement.RefBones;
        var seqs = mesh.Sequences.Values.OrderBy(q => q.Name, StringComparer.OrdinalIgnoreCase)
            .Select(q => new UEAnimBankSequence
            {
                name = q.Name, group = q.Group, rate = q.Rate, startFrame = q.StartFrame, frameCount = q.NumFrames,
                tracks = q.Movement.Tracks.Select(t =>
                {
                    // Each key is packed as three components, so n stored values make n/3
                    // quaternions of four doubles each.
                    var r = new double[t.QuaternionKeys.Length / 3 * 4];
                    for (int k = 0, o = 0; k < t.QuaternionKeys.Length; k += 3, o += 4)
                    {
                        var a = Math.Sin(t.QuaternionKeys[k]     * 4.7938362584151635E-05);
                        var b = Math.Sin(t.QuaternionKeys[k + 1] * 4.7938362584151635E-05);
                        var c = Math.Sin(t.QuaternionKeys[k + 2] * 4.7938362584151635E-05);
                        // The x and y components are negated and z is kept. Adding 0 turns a
                        // negative zero produced by the negation into positive zero.
                        r[o] = -a + 0; r[o + 1] = -b + 0; r[o + 2] = c;
                        // w is rebuilt so the quaternion has unit length. The clamp at 0 keeps
                        // rounding from making the value under the root negative and the result
                        // NaN.
                        r[o + 3] = Math.Sqrt(Math.Max(0, 1 - a * a - b * b - c * c));
                    }
                    // Example: a PositionScale of 32767 gives a factor of 1, so a stored x of 100
                    // becomes -100 and a stored z of 100 stays 100.
                    double xs = t.PositionScale / 32767.0;
                    var p = new double[t.PositionKeys.Length];
                    for (int i = 0; i < p.Length; i++)
                        p[i] = ((i % 3 == 2) ? 1.0 : -1.0) * t.PositionKeys[i] * xs + 0;
                    return new UEAnimBankTrack { numQ = t.QuaternionKeys.Length / 3, numP = t.PositionKeys.Length / 3,
                        numT = t.KeyTimes.Length, r = r, p = p, t = t.KeyTimes.Select(b => (int)b).ToArray() };
                }).ToArray(),
                notifications = q.Notifies.Select(n => new UEAnimBankNotify { time = n.Time, func = n.Function }).ToArray()
            }).ToArray();
        return new UEAnimBank
        {
            pkg = pkgName, name = mesh.AnimObject,
            boneNames = refBones.Select(b => b.Name).ToArray(),
            boneParents = refBones.Select(b => b.ParentIndex).ToArray(),
            sequences = seqs
        };
    }

    public static UERawVertexMesh BuildVertex(string objectPath, string pkgName, string leaf, Hp1VertexMesh m,
        UEPackageReader.UEMeshAnimInfo info)
    {
        var raw = new UERawVertexMesh
        {
            name = leaf, pkg = pkgName, objectPath = objectPath,
            frameVerts = m.FrameVerts, animFrames = m.AnimFrames
        };
        raw.numVerts = m.Verts.Length;
        raw.verts = m.Verts.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();

        raw.numWedges = m.WedgePoint.Length;
        raw.wedgeVertex = m.WedgePoint.ToArray();
        raw.wedgeU = m.WedgeU.Select(b => b / 256f).ToArray();
        raw.wedgeV = m.WedgeV.Select(b => b / 256f).ToArray();

        // Faces are copied in file order, without the material sort BuildRaw applies.
        raw.numTris = m.FaceMaterial.Length;
        raw.triWedge = m.FaceWedges.ToArray();
        raw.triMaterial = m.FaceMaterial.ToArray();
        raw.materialFlags = m.MaterialFlags.ToArray();
        raw.materialTexIdx = m.MaterialTextureIndex.ToArray();
        raw.textures = m.TexturePath.ToArray();

        // Special geometry.
        raw.connectNumTris = m.ConnectNumTris.ToArray();
        raw.connectOffset = m.ConnectOffset.ToArray();
        raw.vertLinks = m.VertLinks.ToArray();
        raw.specialFaceWedges = m.SpecialFaceWedges.ToArray();
        raw.specialFaceMaterial = m.SpecialFaceMaterial.ToArray();

        // LOD settings.
        raw.modelVerts = m.ModelVerts; raw.specialVerts = m.SpecialVerts;
        raw.meshScaleMax = m.MeshScaleMax;
        raw.lodHysteresis = m.LodHysteresis; raw.lodStrength = m.LodStrength;
        raw.lodMinVerts = m.LodMinVerts;
        raw.lodMorph = m.LodMorph; raw.lodZDisplace = m.LodZDisplace;

        raw.remapAnimVerts = m.RemapAnimVerts.ToArray();
        raw.oldFrameVerts = m.OldFrameVerts;

        raw.origin = new[] { m.Origin.x, m.Origin.y, m.Origin.z };
        raw.scale = new[] { m.Scale.x, m.Scale.y, m.Scale.z };
        raw.rotationOrigin = new[] { m.RotPitch, m.RotYaw, m.RotRoll };

        // The four sequence arrays are parallel, with one entry per sequence in the order the
        // animation info lists them.
        raw.seqNames = info.Sequences.Select(q => q.Name).ToArray();
        raw.seqStart = info.Sequences.Select(q => q.StartFrame).ToArray();
        raw.seqFrames = info.Sequences.Select(q => q.NumFrames).ToArray();
        raw.seqRate = info.Sequences.Select(q => q.Rate).ToArray();
        return raw;
    }

    /// <summary>One mesh export: its object path, class, package, name and where it was read from.</summary>
    public sealed class Entry
    {
        /// <summary>
        /// Path is the key used for lookups in the source; Leaf is the export's own name, which the
        /// catalog calls also take.
        /// </summary>
        public string Path, Class, Package, Leaf;
        internal Hp1SkeletalMeshCatalog.PackageFile File;
        internal PackageExport Export;
    }
}
