/*
 * Indexes every Mesh, LodMesh, SkeletalMesh and Animation export in an installation's packages at
 * construction, then parses an export only when it is first asked for and keeps the result. Each
 * lookup resolves a name to one export: the sole export of that name, or else the one whose
 * package matches the first segment of the object path. It parses that export through the nested
 * PackageFile reader and stores the result in a per-kind dictionary keyed by the object path, or
 * by the name when no path is given. Every cache read and write that takes the lock uses the
 * single _gate object. Reference-based lookups also store a Memo on the UEResourceRef, tagged with
 * this catalog and the current epoch. Test injections bump that epoch so these memos lapse.
 * Animation exports are read in two passes: the move and track descriptors come first, and each
 * track's keys are then sliced out of pools that are shared by all moves.
 */
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>An index of the mesh and animation exports shipped in an installation's packages.
/// Each export is read on first use and the result is kept for later lookups.</summary>
public sealed partial class Hp1SkeletalMeshCatalog {
    /// <summary>Bumped on every test injection, so a live memo lapses rather than pinning the
    /// superseded answer.</summary>
    private int _epoch;

    // A one-entry memo of the last skeletal mesh GetLocked answered, keyed on the very name
    // and path strings it was asked with.
    private string? _lastName;
    private string? _lastPath;
    /// <summary>
    /// Null means the memo is empty; InjectForTest clears it so a replaced mesh is not answered
    /// from here. Because matching is by string identity, an equal-valued name held in a different
    /// string instance misses this memo and falls through to _loaded.
    /// </summary>
    private Hp1SkeletalMesh? _lastMesh;

    // Exports by name, and what each has been read into.
    private readonly Dictionary<string, List<(PackageFile File, PackageExport Export)>> _exports = new(UEPropNameComparer.Instance);
    /// <summary>
    /// Keyed by objectPath ?? name, not by export name, so the same export asked for with and
    /// without a path is parsed and stored twice.
    /// </summary>
    private readonly Dictionary<string, Hp1SkeletalMesh> _loaded = new(UEPropNameComparer.Instance);
    /// <summary>
    /// Holds SkeletalMesh exports as well as Mesh and LodMesh, so the hash-field, sequence-table
    /// and vertex-mesh lookups also resolve skeletal names.
    /// </summary>
    private readonly Dictionary<string, List<(PackageFile File, PackageExport Export)>> _meshExports = new(UEPropNameComparer.Instance);
    /// <summary>
    /// Filled only by GetHashFields, under the same objectPath ?? name key rule.
    /// </summary>
    private readonly Dictionary<string, Hp1MeshHashFields> _loadedHashFields = new(UEPropNameComparer.Instance);
    /// <summary>
    /// Like _exports and _meshExports, this is written only by the constructor, so it never changes
    /// after construction.
    /// </summary>
    private readonly Dictionary<string, List<(PackageFile File, PackageExport Export)>> _animExports = new(UEPropNameComparer.Instance);
    /// <summary>
    /// Filled by GetAnimationLocked and replaced by InjectAnimationForTest; the dictionaries it
    /// holds are the objects that reference memos carry.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, Hp1AnimSequence>> _loadedAnims = new(UEPropNameComparer.Instance);
    /// <summary>
    /// Sequence tables of Mesh and LodMesh exports; the cached list is returned itself, so every
    /// caller shares one instance.
    /// </summary>
    private readonly Dictionary<string, List<Hp1AnimSequence>> _meshSeqs = new(UEPropNameComparer.Instance);
    private readonly Dictionary<string, Hp1VertexMesh> _vertexMeshes = new(UEPropNameComparer.Instance);
    /// <summary>
    /// Serialises every parse and every write to the result dictionaries, the last-mesh memo and
    /// _epoch. The memo fast paths in Get and GetAnimation are the only reads made without it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Every shipped <c>SkeletalMesh</c> export name, grouped on the same names
    /// <see cref="Get(UEResourceRef)"/> resolves them on.</summary>
    public IEnumerable<string> SkeletalNames => _exports.Keys;

    /// <summary>
    /// Returns the dictionary itself rather than a copy; it is safe to enumerate at any time only
    /// because the constructor is its sole writer.
    /// </summary>
    public IEnumerable<KeyValuePair<string, List<(PackageFile File, PackageExport Export)>>> SkeletalExportsGrouped() => _exports;

    public IEnumerable<KeyValuePair<string, List<(PackageFile File, PackageExport Export)>>> AnimExportsGrouped() => _animExports;

    /// <summary>The mesh-level library — every shipped <c>Mesh</c>/<c>LodMesh</c>/<c>SkeletalMesh</c> export name.</summary>
    public IEnumerable<KeyValuePair<string, List<(PackageFile File, PackageExport Export)>>> VertexExportsGrouped() => _meshExports;

    /// <summary>
    /// Find a named sequence on the mesh a reference names: a <c>Mesh</c> or <c>LodMesh</c>
    /// through its own sequence table, a <c>SkeletalMesh</c> through its default animation.
    /// </summary>
    public Hp1AnimSequence? FindSequence(UEResourceRef meshRef, string sequenceName) {
        // A null reference or an empty sequence name yields null instead of an exception, so
        // callers can probe without guarding.
        if (meshRef == null || string.IsNullOrEmpty(sequenceName)) return null;
        // For Mesh and LodMesh, the parsed sequence table is searched in file order, so if two
        // sequences share a name apart from case, the first one wins.
        if (meshRef.Class.Equals("Mesh", StringComparison.OrdinalIgnoreCase)
            || meshRef.Class.Equals("LodMesh", StringComparison.OrdinalIgnoreCase))
            return GetMeshSequences(meshRef.Name, meshRef.ObjectPath).FirstOrDefault(
                s => string.Equals(s.Name, sequenceName, StringComparison.OrdinalIgnoreCase));
        // Only the three mesh classes are understood; any other class is an error, not a miss.
        if (!meshRef.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"animation for mesh class {meshRef.Class} (mesh={meshRef.Name} seq={sequenceName})");
        // Goes through the memoised Get(UEResourceRef), so repeated lookups on one reference skip
        // the lock.
        return Get(meshRef).FindSequence(sequenceName);
    }

    /// <summary>Index every <c>Mesh</c>, <c>LodMesh</c>, <c>SkeletalMesh</c> and <c>Animation</c>
    /// export in the packages of the installation whose <c>System</c> directory is given.</summary>
    public Hp1SkeletalMeshCatalog(string systemDir) {
        // Trailing separators are trimmed first so that GetDirectoryName strips the System
        // directory itself; for example, "Game/System/" becomes "Game/System", and its parent
        // "Game" is the root that is searched.
        foreach (var path in UEInstallPath.PackageFiles(Path.GetDirectoryName(Path.GetFullPath(systemDir.TrimEnd('/', '\\')))!, "System")) {
            // Each package is opened once here, and its PackageFile is kept in the export lists,
            // so later lazy reads parse from the same instance.
            var f = new PackageFile(path);
            foreach (var e in f.Exports) {
                var cls = f.ClassName(e);
                // A SkeletalMesh passes both this test and the one at the end of the loop, so it
                // lands in _meshExports and in _exports. Exports with the same name from different
                // packages are appended, which leaves the choice between them to resolution time.
                if (cls.Equals("Mesh", StringComparison.OrdinalIgnoreCase)
                    || cls.Equals("LodMesh", StringComparison.OrdinalIgnoreCase)
                    || cls.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase)) {
                    if (!_meshExports.TryGetValue(e.Name, out var l))
                        _meshExports[e.Name] = l = [];
                    l.Add((f, e));
                }
                // Animation exports go only into _animExports; no mesh list sees them.
                if (cls.Equals("Animation", StringComparison.OrdinalIgnoreCase)) {
                    if (!_animExports.TryGetValue(e.Name, out var l))
                        _animExports[e.Name] = l = [];
                    l.Add((f, e));
                }
                if (cls.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase)) {
                    if (!_exports.TryGetValue(e.Name, out var l))
                        _exports[e.Name] = l = [];
                    l.Add((f, e));
                }
            }
        }
    }

    /// <summary>Pick the mesh export a name stands for: the sole one, else the one whose package
    /// the first segment of the object path names. Anything else is refused.</summary>
    private (PackageFile, PackageExport) ResolveMeshExport(string name, string? objectPath) {
        // An unknown name is a KeyNotFoundException, which callers can tell apart from the
        // InvalidDataException raised for ambiguity.
        if (!_meshExports.TryGetValue(name, out var exports) || exports.Count == 0)
            throw new KeyNotFoundException("shipped mesh not found: " + name);
        // A sole export is returned even when objectPath names another package; the path is
        // consulted only to break ties.
        if (exports.Count == 1)
            return exports[0];
        // The package is the text before the first dot; for example, "Pkg.Group.Thing" gives
        // "Pkg". A path with no dot, or one that starts with a dot, gives null, and any ambiguity
        // then cannot be resolved.
        var pkg = objectPath is not null && objectPath.IndexOf('.') > 0
            ? objectPath[..objectPath.IndexOf('.')] : null;
        if (pkg is not null) {
            var pick = exports.Where(m => string.Equals(m.File.PackageName, pkg, StringComparison.OrdinalIgnoreCase)).ToList();
            // Exactly one package match is needed; zero matches, or several exports in the same
            // package, fall through to the ambiguity error.
            if (pick.Count == 1) return pick[0];
        }
        throw new InvalidDataException($"ambiguous shipped mesh {name}: {exports.Count} exports (path='{objectPath}')");
    }

    /// <summary>The geometric-hash fields of a shipped mesh, read once per name or object path.</summary>
    public Hp1MeshHashFields GetHashFields(string name, string? objectPath = null) {
        lock (_gate) {
            // The path is preferred as the key because names alone may be ambiguous across
            // packages, while a path picks out one export.
            var key = objectPath ?? name;
            if (_loadedHashFields.TryGetValue(key, out var f)) return f;
            var node = ResolveMeshExport(name, objectPath);
            // Parsing happens while the gate is held, so a slow read blocks every other lookup on
            // this catalog until it finishes.
            var fields = node.Item1.ReadMeshHashFields(node.Item2);
            // Add cannot collide: the same key was checked under the same lock a moment before.
            _loadedHashFields.Add(key, fields);
            return fields;
        }
    }

    public List<Hp1AnimSequence> GetMeshSequences(string name, string? objectPath = null) {
        lock (_gate) {
            var key = objectPath ?? name;
            // The returned list is the cached one, so any change a caller makes is seen by every
            // later caller.
            if (_meshSeqs.TryGetValue(key, out var s)) return s;
            var node = ResolveMeshExport(name, objectPath);
            // A resolution or parse failure throws before anything is stored, so the next call
            // tries again.
            var list = node.Item1.ReadMeshAnimSeqs(node.Item2);
            _meshSeqs.Add(key, list);
            return list;
        }
    }

    public Hp1VertexMesh GetVertexMesh(string name, string? objectPath = null) {
        lock (_gate) {
            var key = objectPath ?? name;
            if (_vertexMeshes.TryGetValue(key, out var v)) return v;
            var node = ResolveMeshExport(name, objectPath);
            // SkeletalMesh names resolve here too, because _meshExports includes them.
            var vm = node.Item1.ReadVertexMesh(node.Item2);
            _vertexMeshes.Add(key, vm);
            return vm;
        }
    }

    public IReadOnlyDictionary<string, Hp1AnimSequence> GetAnimation(string name, string? objectPath = null) {
        // The locked form exists so that GetAnimation(UEResourceRef) can read and store its memo
        // inside one critical section.
        lock (_gate) return GetAnimationLocked(name, objectPath);
    }

    private IReadOnlyDictionary<string, Hp1AnimSequence> GetAnimationLocked(string name, string? objectPath) {
        var key = objectPath ?? name;
        if (_loadedAnims.TryGetValue(key, out var a)) return a;
        // Resolution mirrors ResolveMeshExport but searches only Animation exports.
        if (!_animExports.TryGetValue(name, out var l) || l.Count == 0)
            throw new KeyNotFoundException("shipped Animation not found: " + name);
        (PackageFile, PackageExport) node;
        if (l.Count == 1) node = l[0];
        else {
            // Same package rule as ResolveMeshExport: the text before the first dot of the path,
            // or null when there is none.
            var pkg = objectPath is not null && objectPath.IndexOf('.') > 0 ? objectPath[..objectPath.IndexOf('.')] : null;
            var pick = pkg is null ? null : l.Where(x => string.Equals(x.File.PackageName, pkg, StringComparison.OrdinalIgnoreCase)).ToList();
            // Both "no usable path" and "not exactly one package match" end as ambiguity, and the
            // message reports how many exports share the name.
            if (pick is null || pick.Count != 1) throw new InvalidDataException($"ambiguous shipped Animation {name}: {l.Count} exports (path='{objectPath}')");
            node = pick[0];
        }
        // A failed parse leaves no entry, so the same key is parsed again on the next call.
        var anims = node.Item1.ReadAnimation(node.Item2);
        _loadedAnims.Add(key, anims);
        return anims;
    }

    public IReadOnlyDictionary<string, Hp1AnimSequence> GetAnimation(UEResourceRef r) {
        // The fast path takes no lock. The memo counts only if it was made by this catalog and in
        // the current epoch, and Volatile.Read keeps the epoch read from being served from a stale
        // register.
        if (r.AnimMemo is Memo m && ReferenceEquals(m.Owner, this) && m.Epoch == System.Threading.Volatile.Read(ref _epoch)) {
            // When verification is on, the answer is looked up again through the locked path; the
            // reference text is reported on a mismatch, and null when both are the same object.
            if (FrameCacheVerify.Enabled)
                FrameCacheVerify.Hit("anim_ref", ReferenceEquals(m.Value, GetAnimation(r.Name, r.ObjectPath)) ? null : r.ToString());
            // The cast relies on AnimMemo holding the animation dictionary that was stored at the
            // end of this method.
            return (IReadOnlyDictionary<string, Hp1AnimSequence>)m.Value!;
        }
        // A miss reads under the gate and stores its answer on the reference.
        lock (_gate) {
            var result = GetAnimationLocked(r.Name, r.ObjectPath);
            // The epoch is read inside the lock, and the injectors bump it inside the same lock.
            // The stored epoch is therefore the one that this result was current in, and the next
            // injection makes the memo lapse.
            r.AnimMemo = new Memo(this, _epoch, result);
            return result;
        }
    }

    /// <summary>Replace one loaded mesh for a substitution test, ending every skeletal memo.</summary>
    internal void InjectForTest(string key, Hp1SkeletalMesh mesh) {
        // _loaded is written directly, so GetLockedSlow finds the replacement before consulting
        // any export, even for a key that no export would resolve to.
        lock (_gate) {
            _loaded[key] = mesh;
            // Clearing the last-mesh memo is required: without it, a repeat call with the same
            // string instances would still return the superseded mesh.
            _lastMesh = null;
            // The epoch is shared, so this bump also makes every animation memo lapse, not only
            // the mesh memos.
            _epoch++;
        }
    }

    /// <summary>Replace one loaded animation catalogue for a substitution test, ending every animation memo.</summary>
    internal void InjectAnimationForTest(string key, IReadOnlyDictionary<string, Hp1AnimSequence> seqs) {
        lock (_gate) {
            // _lastMesh is left alone because it holds only skeletal meshes; the epoch bump still
            // makes mesh memos lapse along with the animation memos.
            _loadedAnims[key] = seqs;
            _epoch++;
        }
    }

    /// <summary>Resolve a mesh the replay stated first-class. The first caller into a catalog
    /// entry stores its <see cref="Hp1SkeletalMesh"/> on the resource reference; there is no
    /// identity dictionary to keep in step, because later holders read the memo directly.</summary>
    public Hp1SkeletalMesh Get(UEResourceRef r) {
        // The same ownership and epoch test as GetAnimation(UEResourceRef); a memo from another
        // catalog, or from before an injection, sends the call to the locked path.
        if (r.MeshMemo is Memo m && ReferenceEquals(m.Owner, this) && m.Epoch == System.Threading.Volatile.Read(ref _epoch)) {
            if (FrameCacheVerify.Enabled)
                FrameCacheVerify.Hit("mesh_ref", ReferenceEquals(m.Value, Get(r.Name, r.ObjectPath)) ? null : r.ToString());
            // The cast relies on MeshMemo holding the mesh that was stored at the end of this
            // method.
            return (Hp1SkeletalMesh)m.Value!;
        }
        lock (_gate) {
            var result = GetLocked(r.Name, r.ObjectPath);
            // As in GetAnimation, storing the memo inside the lock with the epoch read there ties
            // the memo to the epoch in which the result was current.
            r.MeshMemo = new Memo(this, _epoch, result);
            return result;
        }
    }

    public Hp1SkeletalMesh Get(string name, string? objectPath = null) {
        lock (_gate) return GetLocked(name, objectPath);
    }

    private Hp1SkeletalMesh GetLocked(string name, string? objectPath) {
        // Both strings are compared by identity; a null objectPath matches a stored null. A hit
        // skips even the dictionary lookup.
        if (_lastMesh is not null && ReferenceEquals(name, _lastName) && ReferenceEquals(objectPath, _lastPath))
            return _lastMesh;
        // The slow path throws on unknown or ambiguous names before the memo fields are touched,
        // so a failed lookup leaves the previous memo in place.
        var mesh = GetLockedSlow(name, objectPath);
        _lastName = name;
        _lastPath = objectPath;
        _lastMesh = mesh;
        return mesh;
    }

    private Hp1SkeletalMesh GetLockedSlow(string name, string? objectPath) {
        var key = objectPath ?? name;
        // _loaded is checked before the export lists, which is what lets InjectForTest override a
        // mesh.
        if (_loaded.TryGetValue(key, out var loaded)) return loaded;
        if (!_exports.TryGetValue(name, out var l) || l.Count == 0)
            throw new KeyNotFoundException("shipped SkeletalMesh not found: " + name);
        (PackageFile, PackageExport) node;
        // The same resolution as ResolveMeshExport, but restricted to SkeletalMesh exports.
        if (l.Count == 1) node = l[0];
        else {
            var pkg = objectPath is not null && objectPath.IndexOf('.') > 0 ? objectPath[..objectPath.IndexOf('.')] : null;
            var pick = pkg is null ? null : l.Where(x => string.Equals(x.File.PackageName, pkg, StringComparison.OrdinalIgnoreCase)).ToList();
            // A missing package segment and a package count other than one both end in the
            // ambiguity error.
            if (pick is null || pick.Count != 1) throw new InvalidDataException($"ambiguous shipped SkeletalMesh {name}: {l.Count} exports (path='{objectPath}')");
            node = pick[0];
        }
        var mesh = node.Item1.ReadSkeletalMesh(node.Item2);
        // Keyed by objectPath ?? name, the same key that the _loaded lookup above uses.
        _loaded.Add(key, mesh);
        return mesh;
    }

    /// <summary>One reference's entry into the memo: the object it answered with and the epoch
    /// that object was current in. Immutable, so a publication to raw memory is atomic.</summary>
    private sealed class Memo(Hp1SkeletalMeshCatalog owner, int epoch, object? value) {
        public readonly Hp1SkeletalMeshCatalog Owner = owner;
        public readonly int Epoch = epoch;
        public readonly object? Value = value;
    }

    /// <summary>A package reader that lifts the mesh and animation exports this catalog indexes.</summary>
    public sealed partial class PackageFile(string path) : UEPackageReader(path) {
        /// <summary>A compact-index-counted array of unsigned 16-bit words.</summary>
        private static int[] U16Array(RawReader r, string label) {
            // The count passes through CheckedCount before allocation; each element is one
            // unsigned 16-bit word widened to int.
            var n = CheckedCount(r.CompactIndex(), label);
            var a = new int[n];
            for (var i = 0; i < n; i++) a[i] = r.UInt16();
            return a;
        }

        /// <summary>
        /// Read the animation sequence headers a <c>Mesh</c> or <c>LodMesh</c> carries. The
        /// vertex and triangle arrays before them are passed over through their lazy-array
        /// offsets, so only packages after version 61 are supported.
        /// </summary>
        public List<Hp1AnimSequence> ReadMeshAnimSeqs(PackageExport export) {
            // Every reader starts a fresh RawReader at the export's offset into the package bytes,
            // and then skips the tagged properties that lead the export.
            var r = new RawReader(_data) { Position = export.Offset };
            SkipTaggedProperties(r);
            // The check follows the property skip because the jumps below read lazy-array end
            // offsets, which older packages do not have.
            if (_version <= 61) throw new NotSupportedException("mesh anim seqs: pre-62 package");
            // A fixed block of 41 bytes is passed over unread.
            r.Skip(25 + 16);
            // Verts and Tris — each lazy array is led by the offset past its end.
            r.Position = r.Int32();
            r.Position = r.Int32();
            // This sequence layout is the one that ReadVertexMesh and ReadSkeletalMesh step over:
            // two names, two Int32s, the counted notifies, then the rate.
            var n = CheckedCount(r.CompactIndex(), "anim sequences");
            var list = new List<Hp1AnimSequence>(n);
            for (var i = 0; i < n; i++) {
                var name = Name(r.CompactIndex());
                var group = Name(r.CompactIndex());
                var startFrame = r.Int32();
                var numFrames = r.Int32();
                var notifyCount = CheckedCount(r.CompactIndex(), "anim notifies");
                var notifies = new Hp1AnimNotify[notifyCount];
                // Each notify is a float time followed by a name index, and is read in that order.
                for (var j = 0; j < notifyCount; j++) notifies[j] = new Hp1AnimNotify(r.Single(), Name(r.CompactIndex()));
                var rate = r.Single();
                // Mesh and LodMesh sequences carry no skeletal move, so the move is explicitly
                // null.
                list.Add(new Hp1AnimSequence(name, group, startFrame, numFrames, rate, notifies, (Hp1AnimMove?)null));
            }
            return list;
        }

        /// <summary>
        /// Read a <c>Mesh</c>/<c>LodMesh</c> export whole: packed vertices, connectivity, bounds,
        /// placement, the LOD tables, faces, wedges, materials and the anim-vertex remap.
        /// </summary>
        public Hp1VertexMesh ReadVertexMesh(PackageExport export) {
            var r = new RawReader(_data) { Position = export.Offset };
            SkipTaggedProperties(r);
            // The fixed block is four bytes longer after version 61 than in older packages.
            r.Skip(25 + (_version > 61 ? 16 : 12));
            // The end offset exists only after version 61; zero is a placeholder that the
            // version-guarded checks never compare with.
            var vertsEnd = _version > 61 ? r.Int32() : 0;
            var vertCount = CheckedCount(r.CompactIndex(), "mesh verts");
            var verts = new UEVector[vertCount];
            for (var i = 0; i < vertCount; i++) {
                // Packed 11:11:10 — X and Y sign-extended from eleven bits, Z from the top ten.
                var packed = r.Int32();
                // Shifting left moves a field to the top of the word, and the arithmetic right
                // shift brings it back with its sign. For packed = 2047 (the low eleven bits set),
                // X is -1; for packed = 1, X is 1; in both cases Y and Z are 0.
                verts[i] = new UEVector(packed << 21 >> 21, packed << 10 >> 21, packed >> 22);
            }
            // A mismatch means the vertex count and the lazy-array end disagree, and reading on
            // would misalign every later field.
            if (_version > 61 && r.Position != vertsEnd)
                throw new InvalidDataException(export.Name + ": the vertex pool ended where the lazy array did not promise");
            // Triangles are not kept: after version 61 the reader jumps to the lazy-array end, and
            // before it, it skips 20 bytes per triangle.
            if (_version > 61) r.Position = r.Int32();
            else r.Skip(CheckedCount(r.CompactIndex(), "tris") * 20);
            // Sequences are parsed only to step over them: two names, 8 bytes of frame fields, 4
            // bytes plus a name per notify, then a 4-byte rate.
            var seqCount = CheckedCount(r.CompactIndex(), "anim sequences");
            for (var i = 0; i < seqCount; i++) {
                r.CompactIndex(); r.CompactIndex();
                r.Skip(8);
                var notifies = CheckedCount(r.CompactIndex(), "anim notifies");
                for (var j = 0; j < notifies; j++) { r.Skip(4); r.CompactIndex(); }
                r.Skip(4);
            }
            var connectsEnd = _version > 61 ? r.Int32() : 0;
            var connectCount = CheckedCount(r.CompactIndex(), "connects");
            var connectNumTris = new int[connectCount];
            var connectOffset = new int[connectCount];
            // Each connect entry is a pair of Int32s: a triangle count followed by an offset.
            for (var i = 0; i < connectCount; i++) {
                connectNumTris[i] = r.Int32();
                connectOffset[i] = r.Int32();
            }
            if (_version > 61 && r.Position != connectsEnd)
                throw new InvalidDataException(export.Name + ": the vertex connectivity ended where the lazy array did not promise");
            // The box is read as min corner, max corner, then a validity byte, and the argument
            // order keeps those reads in sequence.
            var primitive = new Hp1Box(new UEVector(r.Single(), r.Single(), r.Single()), new UEVector(r.Single(), r.Single(), r.Single()), r.Byte() != 0);
            // These bytes are skipped unread; like the header block, they are four bytes longer
            // after version 61.
            r.Skip(_version > 61 ? 16 : 12);
            var linksEnd = _version > 61 ? r.Int32() : 0;
            var linkCount = CheckedCount(r.CompactIndex(), "vertex links");
            var vertLinks = new int[linkCount];
            for (var i = 0; i < linkCount; i++) vertLinks[i] = r.Int32();
            if (_version > 61 && r.Position != linksEnd)
                throw new InvalidDataException(export.Name + ": the link list ended where the lazy array did not promise");
            var textureCount = CheckedCount(r.CompactIndex(), "textures");
            var texturePath = new string[textureCount];
            // Textures are kept only as full object paths here, unlike ReadSkeletalMesh, which
            // also records the leaf and outer names.
            for (var i = 0; i < textureCount; i++) texturePath[i] = ObjectFullPath(r.CompactIndex());
            var boxes = new Hp1Box[CheckedCount(r.CompactIndex(), "bounding boxes")];
            for (var i = 0; i < boxes.Length; i++)
                boxes[i] = new Hp1Box(new UEVector(r.Single(), r.Single(), r.Single()), new UEVector(r.Single(), r.Single(), r.Single()), r.Byte() != 0);
            // Spheres are dropped: each takes 16 bytes after version 61 and 12 bytes before.
            r.Skip(CheckedCount(r.CompactIndex(), "bounding spheres") * (_version > 61 ? 16 : 12));
            var numVertices = r.Int32();
            var numFrames = r.Int32();
            r.Skip(8);
            var scale = new UEVector(r.Single(), r.Single(), r.Single());
            var origin = new UEVector(r.Single(), r.Single(), r.Single());
            var rotPitch = r.Int32(); var rotYaw = r.Int32(); var rotRoll = r.Int32();
            r.Skip(8);
            // Version 65 has a fixed 4 bytes here, versions from 66 on have a counted array of
            // 4-byte entries, and older versions have nothing.
            if (_version == 65) r.Skip(4);
            else if (_version >= 66) r.Skip(CheckedCount(r.CompactIndex(), "texture LOD") * 4);
            // Only the length of the collapse-point array is used later, as the first argument of
            // Hp1MeshLod.
            var collapsed = U16Array(r, "collapse points");
            var faceLevel = U16Array(r, "face levels");
            var faceCount = CheckedCount(r.CompactIndex(), "faces");
            var wedges = new int[faceCount * 3];
            var material = new int[faceCount];
            // Each face is four 16-bit words: three wedge indices, then the material index.
            for (var i = 0; i < faceCount; i++) {
                wedges[i * 3] = r.UInt16(); wedges[i * 3 + 1] = r.UInt16(); wedges[i * 3 + 2] = r.UInt16();
                material[i] = r.UInt16();
            }
            var wedgeThus = U16Array(r, "collapse wedges");
            var wedgeCount = CheckedCount(r.CompactIndex(), "wedges");
            var wedgePoint = new int[wedgeCount];
            var wedgeU = new byte[wedgeCount];
            var wedgeV = new byte[wedgeCount];
            // Each wedge is a 16-bit point index followed by one byte of U and one byte of V.
            for (var i = 0; i < wedgeCount; i++) {
                wedgePoint[i] = r.UInt16(); wedgeU[i] = r.Byte(); wedgeV[i] = r.Byte();
            }
            var materialCount = CheckedCount(r.CompactIndex(), "materials");
            var materialFlags = new int[materialCount];
            var materialTextureIndex = new int[materialCount];
            for (var i = 0; i < materialCount; i++) {
                // The checked cast raises OverflowException for flag words above int.MaxValue
                // rather than letting them wrap to a negative value.
                materialFlags[i] = checked((int)r.UInt32());
                materialTextureIndex[i] = r.Int32();
            }
            var specialFaceCount = CheckedCount(r.CompactIndex(), "special faces");
            var specialFaceWedges = new int[specialFaceCount * 3];
            var specialFaceMaterial = new int[specialFaceCount];
            // Special faces share the ordinary face layout of three wedge words and one material
            // word.
            for (var i = 0; i < specialFaceCount; i++) {
                specialFaceWedges[i * 3] = r.UInt16(); specialFaceWedges[i * 3 + 1] = r.UInt16(); specialFaceWedges[i * 3 + 2] = r.UInt16();
                specialFaceMaterial[i] = r.UInt16();
            }
            var modelVerts = r.Int32();
            var specialVerts = r.Int32();
            float meshScaleMax = r.Single(), lodHysteresis = r.Single(), lodStrength = r.Single();
            // The minimum is clamped to the vertex count; for example, a stored 500 with 300
            // vertices gives 300.
            var lodMinVerts = Math.Min(r.Int32(), numVertices);
            float lodMorph = r.Single(), lodZDisplace = r.Single();
            var remapCount = CheckedCount(r.CompactIndex(), "remap anim verts");
            var remapAnimVerts = new int[remapCount];
            for (var i = 0; i < remapCount; i++) remapAnimVerts[i] = r.UInt16();
            var oldFrameVerts = r.Int32();
            // The LOD description is built from the collapse-point count, the face levels, the
            // collapse wedges, the strength, the clamped minimum and the vertex count.
            return new Hp1VertexMesh(export.Name, verts, numVertices, numFrames) { WedgePoint = wedgePoint, WedgeU = wedgeU, WedgeV = wedgeV, FaceWedges = wedges, FaceMaterial = material, MaterialFlags = materialFlags, MaterialTextureIndex = materialTextureIndex, TexturePath = texturePath, Scale = scale, Origin = origin, PrimitiveBox = primitive, BoundingBoxes = boxes, RotPitch = rotPitch, RotYaw = rotYaw, RotRoll = rotRoll, ConnectNumTris = connectNumTris, ConnectOffset = connectOffset, VertLinks = vertLinks, SpecialFaceWedges = specialFaceWedges, SpecialFaceMaterial = specialFaceMaterial, ModelVerts = modelVerts, SpecialVerts = specialVerts, Lod = new Hp1MeshLod(collapsed.Length, faceLevel, wedgeThus, lodStrength, lodMinVerts, numVertices), MeshScaleMax = meshScaleMax, LodHysteresis = lodHysteresis, LodStrength = lodStrength, LodMinVerts = lodMinVerts, LodMorph = lodMorph, LodZDisplace = lodZDisplace, RemapAnimVerts = remapAnimVerts, OldFrameVerts = oldFrameVerts };
        }

        /// <summary>
        /// Read a <c>SkeletalMesh</c> export: the mesh-level tables it shares with a
        /// <c>LodMesh</c>, then its points, reference skeleton, bone weights, weapon attachment
        /// and the sequences of its default animation.
        /// </summary>
        public Hp1SkeletalMesh ReadSkeletalMesh(PackageExport export) {
            var r = new RawReader(_data) { Position = export.Offset };
            SkipTaggedProperties(r);
            // The same header skip as ReadVertexMesh, including the version-dependent four bytes.
            r.Skip(25 + (_version > 61 ? 16 : 12));
            // Verts and Tris; after version 61 each is a lazy array led by the offset past its end.
            if (_version > 61) r.Position = r.Int32();
            else r.Skip(CheckedCount(r.CompactIndex(), "verts") * 4);
            if (_version > 61) r.Position = r.Int32();
            else r.Skip(CheckedCount(r.CompactIndex(), "tris") * 20);
            // The sequence table is stepped over with the same layout that ReadVertexMesh uses;
            // the skeletal sequences come from the default animation instead.
            var n = CheckedCount(r.CompactIndex(), "anim sequences");
            for (int i = 0; i < n; i++) {
                r.CompactIndex(); r.CompactIndex();
                r.Skip(8);
                var m = CheckedCount(r.CompactIndex(), "anim notifies");
                for (int j = 0; j < m; j++) { r.Skip(4); r.CompactIndex(); }
                r.Skip(4);
            }
            // Connects.
            if (_version > 61) r.Position = r.Int32();
            else r.Skip(CheckedCount(r.CompactIndex(), "connects") * 8);
            float pMinX = r.Single(), pMinY = r.Single(), pMinZ = r.Single();
            float pMaxX = r.Single(), pMaxY = r.Single(), pMaxZ = r.Single();
            byte pValid = r.Byte();
            var primitive = new Hp1Box(new UEVector(pMinX, pMinY, pMinZ), new UEVector(pMaxX, pMaxY, pMaxZ), pValid != 0);
            r.Skip(_version > 61 ? 16 : 12);
            if (_version > 61) r.Position = r.Int32();
            else r.Skip(CheckedCount(r.CompactIndex(), "vertex links") * 4);

            // Each texture by its leaf name, its outer and its full path.
            var textures = CheckedCount(r.CompactIndex(), "textures");
            var textureLeaf = new string[textures];
            var textureOuter = new string[textures];
            var texturePath = new string[textures];
            for (var i = 0; i < textures; i++) {
                var index = r.CompactIndex();
                // The leaf and outer names and the full path all come from the same object index,
                // so the three arrays stay aligned by texture position.
                var (leaf, outer) = ObjectLeafAndOuter(index);
                textureLeaf[i] = leaf;
                textureOuter[i] = outer;
                texturePath[i] = ObjectFullPath(index);
            }
            // BoundingBoxes, their corners summed for the mean extent.
            var boxCount = CheckedCount(r.CompactIndex(), "bounding boxes");
            float gx0 = 0, gy0 = 0, gz0 = 0, gx1 = 0, gy1 = 0, gz1 = 0;
            var boxes = new Hp1Box[boxCount];
            for (var i = 0; i < boxCount; i++) {
                float x0 = r.Single(), y0 = r.Single(), z0 = r.Single();
                float x1 = r.Single(), y1 = r.Single(), z1 = r.Single();
                var valid = r.Byte() != 0;
                boxes[i] = new Hp1Box(new UEVector(x0, y0, z0), new UEVector(x1, y1, z1), valid);
                // Only the corners are summed, and the validity byte is ignored, so invalid boxes
                // still count toward the mean.
                gx0 += x0; gy0 += y0; gz0 += z0; gx1 += x1; gy1 += y1; gz1 += z1;
            }
            // The mean extent: each corner sum scaled by the x87 reciprocal of the box count and
            // rounded back to float. Without boxes it stays zero.
            var volBottom = UEVector.zero;
            if (boxCount > 0) {
                var inverseCount = X87Ext.Div64(X87Ext.From(1.0f), X87Ext.From(boxCount));
                float Avg(float sum) => X87Ext.Round64(inverseCount * X87Ext.From(sum)).ToFloat();
                // The extent is the mean max corner minus the mean min corner; for example, boxes
                // with x from 0 to 10 and from 2 to 14 give means 1 and 12, so the x extent is 11.
                volBottom = new UEVector(Avg(gx1) - Avg(gx0), Avg(gy1) - Avg(gy0), Avg(gz1) - Avg(gz0));
            }
            // BoundingSpheres — skipped.
            r.Skip(CheckedCount(r.CompactIndex(), "bounding spheres") * (_version > 61 ? 16 : 12));
            var numVertices = r.Int32();
            // This passes over the same twelve bytes that ReadVertexMesh reads as a frame count
            // and then skips.
            r.Skip(12);
            var meshScale = new UEVector(r.Single(), r.Single(), r.Single());
            var meshOrigin = new UEVector(r.Single(), r.Single(), r.Single());
            var rPitch = r.Int32(); var rYaw = r.Int32(); var rRoll = r.Int32();
            r.Skip(8);
            // The same version-dependent texture LOD rule as in ReadVertexMesh.
            if (_version == 65) r.Skip(4);
            else if (_version >= 66) r.Skip(CheckedCount(r.CompactIndex(), "texture LOD") * 4);
            // Only the collapse-point count is used, in the Hp1MeshLod built at the end.
            var collapsed = U16Array(r, "collapse points");
            var faceLevel = U16Array(r, "face levels");
            var numFaces = CheckedCount(r.CompactIndex(), "faces");
            var faceWedges = new int[numFaces * 3];
            var faceMaterial = new int[numFaces];
            // Each face is three wedge words and a material word, as in ReadVertexMesh.
            for (var i = 0; i < numFaces; i++) {
                faceWedges[i * 3] = r.UInt16();
                faceWedges[i * 3 + 1] = r.UInt16();
                faceWedges[i * 3 + 2] = r.UInt16();
                faceMaterial[i] = r.UInt16();
            }
            var wedgeThus = U16Array(r, "collapse wedges");
            var numWedges = CheckedCount(r.CompactIndex(), "wedges");
            var wedgePointWide = new int[numWedges];
            var wedgeUWide = new byte[numWedges];
            var wedgeVWide = new byte[numWedges];
            // Each wedge is a point word and one byte each for U and V; the float UVs come later,
            // in the extended wedges.
            for (var i = 0; i < numWedges; i++) {
                wedgePointWide[i] = r.UInt16();
                wedgeUWide[i] = r.Byte();
                wedgeVWide[i] = r.Byte();
            }
            // A face corner must index the wedge table.
            foreach (var ti in faceWedges)
                if ((uint)ti >= (uint)numWedges)
                    throw new InvalidDataException($"{export.Name}: wedge {ti} outside the table of {numWedges}");
            // Each face corner resolved through the wedge table to its point.
            var triVerts = new int[faceWedges.Length];
            // Each face corner is resolved in two steps: the face gives a wedge, and the wedge
            // gives a point index.
            for (var i = 0; i < faceWedges.Length; i++) triVerts[i] = wedgePointWide[faceWedges[i]];
            var matCount = CheckedCount(r.CompactIndex(), "materials");
            var matFlags = new int[matCount];
            var matTextureIndex = new int[matCount];
            for (var i = 0; i < matCount; i++) {
                // The checked cast throws OverflowException for flag words above int.MaxValue.
                matFlags[i] = checked((int)r.UInt32());
                matTextureIndex[i] = r.Int32();
            }
            var specialCount = CheckedCount(r.CompactIndex(), "special faces");
            // Special faces are dropped at 8 bytes each, which is the three wedge words and one
            // material word that ReadVertexMesh reads; only their count is kept.
            r.Skip(8 * specialCount);
            var modelVertCount = r.Int32();
            var spekVertCount = r.Int32();
            // MeshScaleMax, LodHysteresis
            r.Skip(8);
            var lodStrength = r.Single();
            // Clamped to the vertex count, as in ReadVertexMesh.
            var lodMinVerts = Math.Min(r.Int32(), numVertices);
            // LodMorph, LodZDisplace
            r.Skip(8);
            var remapCount = CheckedCount(r.CompactIndex(), "remap anim verts");
            var remapAnimVerts = new int[remapCount];
            for (var i = 0; i < remapCount; i++) remapAnimVerts[i] = r.UInt16();
            // OldFrameVerts
            r.Skip(4);

            // Extended wedges: the point, two unused bytes, then U and V as floats.
            var extendedWedges = CheckedCount(r.CompactIndex(), "extended wedges");
            var extWedgePointWide = new int[extendedWedges];
            var extWedgeUWide = new float[extendedWedges];
            var extWedgeVWide = new float[extendedWedges];
            for (var i = 0; i < extendedWedges; i++) {
                extWedgePointWide[i] = r.UInt16();
                // Two bytes between the point and the float U are passed over.
                r.Skip(2);
                extWedgeUWide[i] = r.Single();
                extWedgeVWide[i] = r.Single();
            }

            var numPoints = CheckedCount(r.CompactIndex(), "skeletal points");
            var points = new UEVector[numPoints];
            for (var i = 0; i < numPoints; i++)
                points[i] = new UEVector(r.Single(), r.Single(), r.Single());
            var numBones = CheckedCount(r.CompactIndex(), "reference skeleton");
            var refBones = new Hp1Bone[numBones];
            for (var i = 0; i < numBones; i++) {
                // Each bone record is a name, a flag word, a four-float orientation, a three-float
                // position, a length, a three-float scale, and then the child count and the parent
                // index.
                var boneName = Name(r.CompactIndex());
                var boneFlags = r.UInt32();
                float boneOrientX = r.Single();
                float boneOrientY = r.Single();
                float boneOrientZ = r.Single();
                float boneOrientW = r.Single();
                var bonePositionX = r.Single();
                var bonePositionY = r.Single();
                var bonePositionZ = r.Single();
                var boneLength = r.Single();
                var bonePrefab = new UEVector(r.Single(), r.Single(), r.Single());
                var boneChildren = checked((int)r.UInt32());
                // Both counts go through checked casts, so a value above int.MaxValue throws
                // instead of wrapping.
                var boneParent = checked((int)r.UInt32());
                refBones[i] = new Hp1Bone(boneName, boneParent, boneChildren) { OrientX = boneOrientX, OrientY = boneOrientY, OrientZ = boneOrientZ, OrientW = boneOrientW, Position = new UEVector(bonePositionX, bonePositionY, bonePositionZ), Length = boneLength, Scale = bonePrefab, Flags = boneFlags };
            }
            var boneInfluenceCount = CheckedCount(r.CompactIndex(), "bone weight indices");
            var weightStart = new int[boneInfluenceCount];
            var weightNumber = new int[boneInfluenceCount];
            // Each influence is two words, a start and a count, followed by four skipped bytes.
            for (var i = 0; i < boneInfluenceCount; i++) {          // BoneInfluences
                weightStart[i] = r.UInt16();
                weightNumber[i] = r.UInt16();
                r.Skip(4);
            }
            var weightCount = CheckedCount(r.CompactIndex(), "bone weights");
            var weightPoint = new int[weightCount];
            var weightValue = new int[weightCount];
            // Each weight is a point word followed by a value word, both kept as raw integers.
            for (var i = 0; i < weightCount; i++) {
                weightPoint[i] = r.UInt16();
                weightValue[i] = r.UInt16();
            }
            var localPointCount = CheckedCount(r.CompactIndex(), "local points");
            var localPoints = new UEVector[localPointCount];
            for (var i = 0; i < localPointCount; i++)
                localPoints[i] = new UEVector(r.Single(), r.Single(), r.Single());

            // One 32-bit word is read and discarded.
            r.UInt32();
            // A positive value is a one-based index into this package's exports, a negative value
            // refers outside the package and is refused, and zero means no default animation.
            var defaultAnimation = r.CompactIndex();
            var firstWeapon = (int)r.UInt32();
            var weaponBoneAdjust = new UEVector(r.Single(), r.Single(), r.Single());
            var weaponBoneAdjustRot = new float[9];
            // The nine floats are kept in file order, as read.
            for (var i = 0; i < 9; i++) weaponBoneAdjustRot[i] = r.Single();

            // With no default animation, the mesh carries this empty dictionary, which uses the
            // same name comparer as the catalog.
            IReadOnlyDictionary<string, Hp1AnimSequence> anims = new Dictionary<string, Hp1AnimSequence>(UEPropNameComparer.Instance);
            string? animObject = null;
            // The DefaultAnimation reference: an Animation export of this package whose
            // sequences the mesh carries.
            if (defaultAnimation > 0) {
                // The one-based index must not exceed the export count; for example, with 12
                // exports, 12 is the last valid value.
                if (defaultAnimation > Exports.Length) throw new InvalidDataException($"invalid DefaultAnimation ref {defaultAnimation} on {export.Name}");
                var target = Exports[defaultAnimation - 1];
                if (!ClassName(target).Equals("Animation", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(export.Name + " DefaultAnimation is " + ClassName(target));
                // This parses the export directly rather than through the catalog, so the mesh's
                // sequences are a separate object from what GetAnimation returns for the same
                // export.
                anims = ReadAnimationSequences(target);
                animObject = target.Name;
            } else if (defaultAnimation < 0) throw new NotSupportedException("cross-package DefaultAnimation on " + export.Name);

            return new Hp1SkeletalMesh(export.Name, refBones, anims, meshScale, meshOrigin, rPitch, rYaw, rRoll, volBottom) { AnimObject = animObject, Points = points, TriVerts = triVerts, WeightStart = weightStart, WeightNumber = weightNumber, WeightPoint = weightPoint, WeightValue = weightValue, LocalPoints = localPoints, WedgePoint = wedgePointWide, WedgeU = wedgeUWide, WedgeV = wedgeVWide, FaceWedges = faceWedges, FaceMaterial = faceMaterial, MaterialFlags = matFlags, MaterialTextureIndex = matTextureIndex, TextureLeaf = textureLeaf, TextureOuter = textureOuter, TexturePath = texturePath, RemapAnimVerts = remapAnimVerts, ExtWedgePoint = extWedgePointWide, ExtWedgeU = extWedgeUWide, ExtWedgeV = extWedgeVWide, WeaponBoneIndex = firstWeapon, WeaponAdjustOrigin = weaponBoneAdjust, WeaponAdjustAxis = weaponBoneAdjustRot, SpecialFaceCount = specialCount, SpecialVerts = spekVertCount, ModelVerts = modelVertCount, Lod = new Hp1MeshLod(collapsed.Length, faceLevel, wedgeThus, lodStrength, lodMinVerts, numVertices), PrimitiveBox = primitive, BoundingBoxes = boxes };
        }

        /// <summary>Read an <c>Animation</c> export's sequences, keyed by sequence name.</summary>
        public IReadOnlyDictionary<string, Hp1AnimSequence> ReadAnimation(PackageExport export) => ReadAnimationSequences(export);

        /// <summary>
        /// The reader goes through reference bones, then move descriptors, then sequence headers,
        /// then the three key pools; tracks are built only after the pools have been read and
        /// checked.
        /// </summary>
        private IReadOnlyDictionary<string, Hp1AnimSequence> ReadAnimationSequences(PackageExport export) {
            var r = new RawReader(_data) { Position = export.Offset };
            SkipTaggedProperties(r);
            var refBoneCount = CheckedCount(r.CompactIndex(), "animation ref bones");
            var refBones = new Hp1AnimBone[refBoneCount];
            // Each reference bone is a name, a 32-bit word and an Int32, read in that order.
            for (var i = 0; i < refBoneCount; i++) refBones[i] = new Hp1AnimBone(Name(r.CompactIndex()), r.UInt32(), r.Int32());

            var moveCount = CheckedCount(r.CompactIndex(), "animation moves");
            var moveDescriptors = new Hp1AnimMoveDescriptor[moveCount];

            // Tracks index pools shared by every move, whose lengths are known only after every
            // move has been counted. Retain the wire descriptors; the pools are read once, then
            // each track copies its own slice out of them.
            var totalQ = 0;
            var totalP = 0;
            var totalT = 0;
            // Each track's offsets are the running totals taken before its own counts are added,
            // so the tracks tile each pool in order.
            for (var m = 0; m < moveCount; m++) {
                var rootSpeed = new UEVector(r.Single(), r.Single(), r.Single());
                var trackTime = r.Single();
                var flags = r.UInt32();
                var startBone = r.UInt32();
                var boneIndexCount = CheckedCount(r.CompactIndex(), "animation bone indices");
                var boneIndices = new uint[boneIndexCount];
                for (var i = 0; i < boneIndexCount; i++) boneIndices[i] = r.UInt32();

                var trackCount = CheckedCount(r.CompactIndex(), "animation tracks");
                var tracks = new Hp1AnimTrackDescriptor[trackCount];
                for (var t = 0; t < trackCount; t++) {
                    var trackFlags = r.UInt32();
                    var qn = CheckedCount(r.CompactIndex(), "compressed quaternion count");
                    var pn = CheckedCount(r.CompactIndex(), "compressed position count");
                    var tn = CheckedCount(r.CompactIndex(), "key-time count");
                    var positionScale = r.Single();
                    var timeScale = r.Single();
                    // For example, two tracks with quaternion counts 3 and 5 get offsets 0 and 3,
                    // and totalQ ends at 8.
                    tracks[t] = new Hp1AnimTrackDescriptor(trackFlags, totalQ, qn, totalP, pn, totalT, tn, positionScale, timeScale);
                    // The sums are checked so that an overflowing count throws instead of wrapping
                    // into a small total.
                    totalQ = checked(totalQ + qn);
                    totalP = checked(totalP + pn);
                    totalT = checked(totalT + tn);
                }
                moveDescriptors[m] = new Hp1AnimMoveDescriptor(rootSpeed, trackTime, startBone, flags, boneIndices, tracks);
            }

            var seqCount = CheckedCount(r.CompactIndex(), "animation sequences");
            var sequences = new Hp1AnimSequenceHeader[seqCount];
            // The sequence header layout matches the one in ReadMeshAnimSeqs.
            for (var i = 0; i < seqCount; i++) {
                var name = Name(r.CompactIndex());
                var group = Name(r.CompactIndex());
                var startFrame = r.Int32();
                var numFrames = r.Int32();
                var notifyCount = CheckedCount(r.CompactIndex(), "animation notifies");
                var notifies = new Hp1AnimNotify[notifyCount];
                for (var j = 0; j < notifyCount; j++) notifies[j] = new Hp1AnimNotify(r.Single(), Name(r.CompactIndex()));
                var rate = r.Single();
                sequences[i] = new Hp1AnimSequenceHeader(name, group, startFrame, numFrames, rate, notifies);
            }

            // Each quaternion and position key is three 16-bit words.
            var quaternionCount = CheckedCount(r.CompactIndex(), "animation quaternion pool");
            // Each pool entry is three words, so the array length is the count times three, with
            // overflow checked.
            var quaternions = new short[checked(quaternionCount * 3)];
            for (var i = 0; i < quaternions.Length; i++) quaternions[i] = r.Int16();
            var positionCount = CheckedCount(r.CompactIndex(), "animation position pool");
            var positions = new short[checked(positionCount * 3)];
            for (var i = 0; i < positions.Length; i++) positions[i] = r.Int16();
            var timeCount = CheckedCount(r.CompactIndex(), "animation time pool");
            var times = new byte[timeCount];
            for (var i = 0; i < times.Length; i++) times[i] = r.Byte();
            // Every pool must match the total that its tracks claimed; otherwise the slice copies
            // below could read past the pool or leave entries unused.
            if (quaternionCount != totalQ || positionCount != totalP || timeCount != totalT)
                throw new InvalidDataException($"{export.Name} compressed pool totals do not match tracks: " +
                    $"q={quaternionCount}/{totalQ} " +
                    $"p={positionCount}/{totalP} t={timeCount}/{totalT}");

            // Sequence i is paired with move i by position, so the two counts must agree.
            if (seqCount != moveCount)
                throw new InvalidDataException($"{export.Name} sequence/movement count mismatch {seqCount}/{moveCount}");

            var catalogue = new Dictionary<string, Hp1AnimSequence>(UEPropNameComparer.Instance);
            for (var i = 0; i < seqCount; i++) {
                var sequence = sequences[i];
                var move = moveDescriptors[i];
                var tracks = new Hp1AnimTrack[move.Tracks.Length];
                for (var t = 0; t < tracks.Length; t++) {
                    var track = move.Tracks[t];
                    var q = new short[checked(track.QuaternionCount * 3)];
                    // Offsets and counts are in keys, and words are keys times three; for example,
                    // offset 3 and count 5 copy words 9 to 23.
                    Array.Copy(quaternions, checked(track.QuaternionOffset * 3), q, 0, q.Length);
                    var p = new short[checked(track.PositionCount * 3)];
                    Array.Copy(positions, checked(track.PositionOffset * 3), p, 0, p.Length);
                    var tk = new byte[track.TimeCount];
                    // Time keys are single bytes, so the offset and count are used as they are.
                    Array.Copy(times, track.TimeOffset, tk, 0, tk.Length);
                    tracks[t] = new Hp1AnimTrack(track.Flags, q, p, tk, track.PositionScale, track.TimeScale);
                }
                // Every move in this export shares the same reference-bone array.
                var anim = new Hp1AnimMove(move.RootSpeed, move.TrackTime, move.StartBone, move.Flags, move.BoneIndices, tracks, refBones);
                // Index records the sequence's position in the file, and a name that the comparer
                // treats as a duplicate rejects the whole export.
                if (!catalogue.TryAdd(sequence.Name, new Hp1AnimSequence(sequence.Name, sequence.Group, sequence.StartFrame, sequence.NumFrames, sequence.Rate, sequence.Notifies, anim) { Index = i }))
                    throw new InvalidDataException("duplicate animation sequence " + export.Name + "." + sequence.Name);
            }
            return catalogue;
        }
    }

    /// <summary>One parsed <c>FAnimSequence</c> header; its compressed streams live in shared
    /// pools and are sliced by each move's track descriptors.</summary>
    private sealed record Hp1AnimSequenceHeader(
        string Name,
        string Group,
        int StartFrame,
        int NumFrames,
        float Rate,
        Hp1AnimNotify[] Notifies);

    /// <summary>
    /// One <c>FAnimMove</c> as read, kept until the shared pools have been read and its tracks
    /// can be sliced out of them.
    /// </summary>
    private sealed record Hp1AnimMoveDescriptor(
        UEVector RootSpeed,
        float TrackTime,
        uint StartBone,
        uint Flags,
        uint[] BoneIndices,
        Hp1AnimTrackDescriptor[] Tracks);

    /// <summary>
    /// One <c>FAnimTrack</c>: its flags, its offsets and key counts in the shared pools
    /// (quaternion and position keys of three words each), and its scales.
    /// </summary>
    private sealed record Hp1AnimTrackDescriptor(
        uint Flags,
        int QuaternionOffset,
        int QuaternionCount,
        int PositionOffset,
        int PositionCount,
        int TimeOffset,
        int TimeCount,
        float PositionScale,
        float TimeScale);
}
