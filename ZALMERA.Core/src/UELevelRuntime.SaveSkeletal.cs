/*
 * Saves a small save-summary record (four integers and a length-prefixed string in a compact-index
 * format) and reads it back. It also samples skeletal animation into per-actor bone caches and
 * turns those caches into composed bone places and skinned vertex positions. ApplyAnim is the hub:
 * it checks the actor and keeps a SkelCache per actor in _skelCache. It resamples the clip only
 * when the sequence, frame or tween alpha changes, applies root motion through RootBlock and lays
 * overlay channels over a subtree of bones. EvaluatePose, EvaluatePosePoints and BoneWorldOf each
 * call ApplyAnim first and then read the cache. Several paths branch on
 * UEWorldFrameProducer.FastMathWindow, choosing plain float arithmetic or an X87Ext
 * extended-precision sequence with explicit R64 rounding.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
    /// <summary>
    /// Writes numBeans, numStars, numPoints and savePointID as 32-bit ints through BinaryWriter,
    /// then currentLevelString as an FString; ReadGameSaveInfo reads them back in the same order.
    /// Returns false for a null info or an IOException; other exceptions propagate.
    /// </summary>
    public static bool WriteGameSaveInfo(string path, UEObject info)
    {
        if (info == null) return false;
        try
        {
            // The parent directory is created first so File.Create does not fail on a fresh save
            // folder; an existing file is truncated.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write(UEInterpreter.ToInt(info.GetProp(PK.numBeans)));
            writer.Write(UEInterpreter.ToInt(info.GetProp(PK.numStars)));
            writer.Write(UEInterpreter.ToInt(info.GetProp(PK.numPoints)));
            writer.Write(UEInterpreter.ToInt(info.GetProp(PK.savePointID)));
            // A missing currentLevelString is written as an empty string, which is a bare 0 header
            // with no characters.
            WriteFString(writer, info.GetProp(PK.currentLevelString)?.ToString() ?? "");
            return true;
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// For a name of the form GameSaveInfo&lt;suffix&gt;, the summary is read only when the
    /// matching body file exists: "GameSaveInfo2" needs save2.hp1sav in saveDir. Other names go
    /// straight to ReadGameSaveInfo.
    /// </summary>
    public static bool LoadGameSaveInfo(string saveDir, string name, UEObject info)
    {
        if (name is not null && name.StartsWith("GameSaveInfo", StringComparison.OrdinalIgnoreCase)
            && !File.Exists(SaveBodyPath(saveDir, "save" + name["GameSaveInfo".Length..])))
            return false;
        return ReadGameSaveInfo(GameSaveInfoPath(saveDir, name), info);
    }

    public static string SaveBodyPath(string saveDir, string stem)
        => Path.Combine(saveDir, stem + ".hp1sav");

    /// <summary>
    /// Reads the fields in the order WriteGameSaveInfo writes them and stores them back into
    /// info.Props by name, passing each reader call the property's current value. Returns false
    /// only when info is null or the file is missing; ReadFString can throw InvalidDataException on
    /// a truncated or unterminated string.
    /// </summary>
    public static bool ReadGameSaveInfo(string path, UEObject info)
    {
        if (info == null || !File.Exists(path)) return false;
        var r = new ShippedFileReader(File.ReadAllBytes(path));
        info.Props["numBeans"] = r.Int(UEInterpreter.ToInt(info.GetProp(PK.numBeans)));
        info.Props["numStars"] = r.Int(UEInterpreter.ToInt(info.GetProp(PK.numStars)));
        info.Props["numPoints"] = r.Int(UEInterpreter.ToInt(info.GetProp(PK.numPoints)));
        info.Props["savePointID"] = r.Int(UEInterpreter.ToInt(info.GetProp(PK.savePointID)));
        info.Props["currentLevelString"] =
            ReadFString(r, info.GetProp(PK.currentLevelString)?.ToString() ?? "", path);
        return true;
    }

    /// <summary>
    /// The stored length counts a trailing NUL, so "Hi" becomes compact index 3 followed by bytes
    /// 48 69 00, and an empty string is just a 0 header. Any char above 0xFF switches the whole
    /// string to UTF-16 units and negates the length, so a two-char wide string gets header -3.
    /// </summary>
    internal static void WriteFString(BinaryWriter w, string s)
    {
        int arrayNum = s.Length == 0 ? 0 : s.Length + 1;
        bool ansi = true;
        foreach (char c in s) if (c > 0xff) { ansi = false; break; }
        WriteCompactIndex(w, ansi ? arrayNum : -arrayNum);
        for (int i = 0; i < arrayNum; i++)
        {
            // Index s.Length supplies the terminating NUL.
            var ch = i < s.Length ? s[i] : '\0';
            if (ansi) w.Write((byte)ch); else w.Write((ushort)ch);
        }
    }

    /// <summary>
    /// NUL scan bounded by the array length. A file ending inside the first character, or an array without a terminator, is rejected.
    /// </summary>
    private static string ReadFString(ShippedFileReader r,
        string current, string where)
    {
        // The expected header is built from the current value the same way WriteFString encodes it
        // and is passed to ReadCompactIndex; the header actually read decides the count and the
        // width.
        int arrayNum = current.Length == 0 ? 0 : current.Length + 1;
        bool ansi = true;
        foreach (char c in current) if (c > 0xff) { ansi = false; break; }
        int header = ReadCompactIndex(r, ansi ? arrayNum : -arrayNum);
        // A negative header means two-byte characters: header -3 gives count 3 and wide 2.
        int count = header < 0 ? -header : header;
        int wide = header < 0 ? 2 : 1;
        var raw = new char[count];
        var ws = new byte[2];
        bool touched = false;
        // ws is reused on every iteration. Only the first character must be read in full; once one
        // read has succeeded, later short reads do not throw.
        for (int i = 0; i < count; i++)
        {
            if (r.Serialize(ws, wide) == wide) touched = true;
            if (!touched) throw new InvalidDataException(
                $"GameSaveInfo {where}: the file ends inside the first character of a {count}-element " +
                "string — shipped keeps the archive pointer's high byte there (0x101508d5/0x101508f6), not established (§4)");
            raw[i] = (char)(wide == 1 ? ws[0] : BitConverter.ToUInt16(ws, 0));
        }
        // Counts 0 and 1 return an empty string without the terminator check.
        if (count <= 1) return "";
        // Characters after the first NUL are dropped.
        int nul = Array.IndexOf(raw, '\0');
        if (nul < 0) throw new InvalidDataException(
            $"GameSaveInfo {where}: {count} characters without a terminator — " +
            "shipped FString::operator* would read past the array (§4)");
        return new string(raw, 0, nul);
    }

    /// <summary>
    /// The first byte holds the sign in bit 7, a "more follows" flag in bit 6 and the low six bits
    /// of the magnitude. Each later byte carries seven bits, with bit 7 as "more follows".
    /// Examples: 3 gives 03, -3 gives 83, and 100 gives 64 01, because 100 = 36 + 1·64.
    /// </summary>
    internal static void WriteCompactIndex(BinaryWriter w, int v)
    {
        // Widening to long before negating keeps int.MinValue from overflowing.
        uint magnitude = (uint)(v < 0 ? -(long)v : v);
        byte first = (byte)(((v < 0) ? 0x80 : 0) | (magnitude >= 0x40 ? 0x40 : 0) | (magnitude & 0x3f));
        w.Write(first);
        // Magnitudes below 64 fit in the single byte.
        if ((first & 0x40) == 0) return;
        magnitude >>= 6;
        while (true)
        {
            byte next = (byte)(((magnitude >= 0x80) ? 0x80 : 0) | (magnitude & 0x7f));
            w.Write(next);
            if ((next & 0x80) == 0) break;
            magnitude >>= 7;
        }
    }

    /// <summary>
    /// Mirrors WriteCompactIndex: each byte is requested from the reader together with the byte
    /// that encoding current would produce. At most five bytes are read: the first byte, then up to
    /// three seven-bit bytes and a fourth that is taken as a full byte.
    /// </summary>
    private static int ReadCompactIndex(ShippedFileReader r, int current)
    {
        uint mag = (uint)(current < 0 ? -(long)current : current);
        byte first = r.Byte((byte)(((current < 0) ? 0x80 : 0)
            + (mag < 0x40 ? mag : (mag & 0x3f) + 0x40)));
        Span<byte> bytes = stackalloc byte[4];
        int count = 0;
        if ((first & 0x40) != 0)
        {
            uint m = mag >> 6;
            for (int i = 0; i < 4; i++)
            {
                // The fourth continuation byte carries whatever bits remain and has no
                // continuation flag.
                byte enc = i == 3 ? (byte)m
                    : (byte)((m >= 0x80 ? 0x80 : 0) | (m & 0x7f));
                bytes[i] = r.Byte(enc);
                count = i + 1;
                if (i == 3 || (bytes[i] & 0x80) == 0) break;
                m >>= 7;
            }
        }
        // Val = (Val << 7) + (b & 0x7f), from the last octet stored down to the first; the fourth octet is taken whole.
        int val = 0;
        for (int i = count - 1; i >= 0; i--) val = i == 3 ? bytes[3] : (val << 7) + (bytes[i] & 0x7f);
        // Trace for bytes 64 01: val is 1 from the second byte, then (1 << 6) + 0x24 gives 100;
        // bit 7 of the first byte would negate it.
        val = (val << 6) + (first & 0x3f);
        return (first & 0x80) != 0 ? -val : val;
    }

    /// <summary>
    /// Returns the cached pose without sampling; the result is null until ApplyAnim has run for
    /// this actor.
    /// </summary>
    internal SkelCache? SkelCacheOf(UEObject actor) => _skelCache.TryGetValue(actor, out var c) ? c : null;

    /// <summary>
    /// A null name counts as "None", so null and "none" compare equal; case is ignored.
    /// </summary>
    private static bool SameName(string? a, string? b)
        => string.Equals(a ?? "None", b ?? "None", StringComparison.OrdinalIgnoreCase);

    /// <summary>Name of the clip; None when unset.</summary>
    private static string SequenceNameOf(UEObject actor)
    {
        string? s = actor.GetProp(PK.AnimSequence)?.ToString();
        return string.IsNullOrEmpty(s) ? "None" : s;
    }

    /// <summary>
    /// An explicit SkelAnim must be an Animation reference and is resolved through MeshCatalog.
    /// Without one, the mesh's own Sequences are used only if the mesh names an AnimObject.
    /// Otherwise the result is null, and ApplyAnim then uses the reference pose.
    /// </summary>
    private IReadOnlyDictionary<string, Hp1AnimSequence>? AnimationOf(UEObject actor, Hp1SkeletalMesh mesh)
    {
        if (actor.GetProp(PK.SkelAnim) is UEResourceRef set)
        {
            if (!set.Class.Equals("Animation", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Actor.SkelAnim is {set.Class} actor={actor.GetProp(PK.Name)}");
            return MeshCatalog!.GetAnimation(set);
        }
        if (mesh.AnimObject != null) return mesh.Sequences;
        return null;
    }

    /// <summary>
    /// Builds a reference to the mesh's AnimObject inside the mesh's package: ObjectPath
    /// "Pkg.SomeMesh" with AnimObject "SomeAnim" gives "Pkg.SomeAnim". With no dot, or a dot at
    /// index 0, the bare AnimObject name becomes the path.
    /// </summary>
    internal static UEResourceRef DefaultAnimationRef(UEResourceRef meshRef, Hp1SkeletalMesh mesh)
    {
        string? path = meshRef.ObjectPath;
        int dot = path is null ? -1 : path.IndexOf('.');
        return new UEResourceRef("Animation", mesh.AnimObject!,
            dot > 0 ? path![..dot] + "." + mesh.AnimObject : mesh.AnimObject!, null);
    }

    private static BonePlace RefPlace(Hp1Bone b)
        => new() { QX = b.OrientX, QY = b.OrientY, QZ = b.OrientZ, QW = b.OrientW, Pos = b.Position };

    /// <summary>
    /// The first case-insensitive name match among the reference bones decides. The result is -1
    /// when the bone is absent or when its index has no track.
    /// </summary>
    private static int TrackOf(Hp1AnimSequence sequence, string boneName)
    {
        var refs = sequence.Movement.RefBones;
        for (int j = 0; j < refs.Length; j++)
            if (refs[j].Name.Equals(boneName, StringComparison.OrdinalIgnoreCase))
            {
                // A reference bone past the track count has no track.
                if (j >= sequence.Movement.Tracks.Length) return -1;
                return j;
            }
        return -1;
    }

    /// <summary>
    /// Returns the actor's SkelCache holding local bone places. With rootOnly, only bone 0 is
    /// sampled and Seq, Frame and Alpha are not recorded, so the next full call still sees a change
    /// and resamples every bone. A full call records the sampled state, sets HasPose and applies
    /// overlay channels, even when nothing was resampled.
    /// </summary>
    internal SkelCache ApplyAnim(UEObject actor, bool rootOnly)
    {
        if (actor == null) throw new ArgumentNullException(nameof(actor));
        if (MeshCatalog == null)
            throw new InvalidOperationException("skeletal pose without a mesh catalog — LoadMeshCatalogFromInstall not called");
        if (actor.GetProp(PK.Mesh) is not UEResourceRef meshRef ||
            !meshRef.Class.Equals("SkeletalMesh", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"skeletal pose requires a SkeletalMesh actor={actor.GetProp(PK.Name)}");
        // A non-zero AnimBone is accepted only together with Physics 11.
        if (UEInterpreter.ToInt(actor.GetProp(PK.AnimBone)) != 0 &&
            UEInterpreter.ToInt(actor.GetProp(PK.Physics)) != 11)
            throw new NotSupportedException($"skeletal pose: AnimChannel routing (AnimBone={actor.GetProp(PK.AnimBone)}) not ported actor={actor.GetProp(PK.Name)}");
        var mesh = MeshCatalog.Get(meshRef);
        int n = mesh.Bones.Length;
        if (n == 0) throw new InvalidDataException("skeletal pose: mesh " + mesh.Name + " has no bones");
        // The cache is keyed by actor and rebuilt with a fresh Places array when the mesh name
        // changes, so Places is sized for the mesh it was built with.
        if (!_skelCache.TryGetValue(actor, out var cache) ||
            !string.Equals(cache.Mesh, mesh.Name, StringComparison.OrdinalIgnoreCase))
            _skelCache[actor] = cache = new SkelCache { Mesh = mesh.Name, Places = new BonePlace[n] };

        string seq = SequenceNameOf(actor);
        // Switching clip on a full call restarts root motion: RootBlock re-seeds RootLocation from
        // the first position key the next time it runs.
        if (!SameName(cache.Seq, seq) && !rootOnly)
        { cache.RootInit = false; cache.RootFrame = 0f; }

        cache.MeshCoords = MeshCoordsMemo(actor, cache);

        float frame = UEInterpreter.AsFloat(actor.GetProp(PK.AnimFrame));
        float alpha = UEInterpreter.AsFloat(actor.GetProp(PK.TweenAlpha));
        // Resampling happens only when the clip name (ignoring case), the frame or the tween alpha
        // differs from the last full pass; floats are compared exactly.
        if (!SameName(cache.Seq, seq) || cache.Frame != frame || cache.Alpha != alpha)
        {
            // A default SkelAnim is written into the actor's properties, so later calls and
            // AnimationOf see an explicit Animation reference.
            if (actor.GetProp(PK.SkelAnim) is not UEResourceRef && mesh.AnimObject != null)
                actor.Props["SkelAnim"] = DefaultAnimationRef(meshRef, mesh);
            var catalog = AnimationOf(actor, mesh);
            if (catalog != null && catalog.TryGetValue(seq, out var sequence))
            {
                int vn = rootOnly ? 1 : n;
                // A found clip with no tracks leaves Places as they were.
                if (sequence.Movement.Tracks.Length != 0)
                    SampleBones(actor, mesh, sequence, cache, seq, frame, alpha, vn);
            }
            else
            {
                // With an unknown clip or no animation at all, bones fall back to the reference
                // pose.
                int vn = rootOnly ? 1 : n;
                for (int i = 0; i < vn; i++) cache.Places[i] = RefPlace(mesh.Bones[i]);
            }
            // Root-only calls stop here, before FullApplies, the recorded state and the channels
            // are touched.
            if (rootOnly) return cache;
        }
        else if (rootOnly) return cache;
        cache.FullApplies++;
        cache.HasPose = true;
        cache.Seq = seq;
        cache.Frame = frame;
        cache.Alpha = alpha;
        // Cleanup rides on the full pass: the root-bone-only fast paths return before touching channels.
        if (_animChannels.TryGetValue(actor, out var overlays))
        {
            // A transient, non-looping channel is destroyed once played through.
            bool cleaned = false;
            // The index steps back after RemoveAt, so the channel that shifts into slot ci is not
            // skipped.
            for (int ci = 0; ci < overlays.Count; ci++)
            {
                var ch = overlays[ci].Object;
                OverlayChannel(ch, meshRef, mesh, cache.Places);
                // A channel is removed when AnimLast is not greater than AnimFrame; its overlay
                // has already been written for this pass.
                if (UEInterpreter.ToBool(ch.GetProp(PK.bAnimTransient)) &&
                    !UEInterpreter.ToBool(ch.GetProp(PK.bAnimLoop)) &&
                    !(UEInterpreter.AsFloat(ch.GetProp(PK.AnimLast))
                        > UEInterpreter.AsFloat(ch.GetProp(PK.AnimFrame))))
                {
                    // Removal needs the owner's interpreter. Without one this throws after earlier
                    // channels have already been overlaid.
                    DestroyActor(actor.Interp ?? throw new InvalidOperationException(
                            $"ApplyAnim: removing channel {ch.GetProp(PK.Name)} — owner {actor.GetProp(PK.Name)} has no interpreter"), ch);
                    overlays.RemoveAt(ci);
                    ci--;
                    cleaned = true;
                }
            }
            // SyncAuxAnims runs only when at least one channel was removed, and the list entry is
            // dropped once it is empty.
            if (cleaned)
            {
                if (overlays.Count == 0) _animChannels.Remove(actor);
                SyncAuxAnims(actor);
            }
        }
        return cache;
    }

    /// <summary>
    /// Memoized mesh coordinates: recomputed only when a coordinate input, the math mode or the hash hook changes.
    /// </summary>
    private BrushCoords MeshCoordsMemo(UEObject actor, SkelCache cache)
    {
        bool pc24 = UEWorldFrameProducer.FastMathWindow;
        var k = cache.CoordsInputs;
        // Inputs are compared by reference because the array holds object?, so a property replaced
        // by an equal but separate object counts as a change and forces recomputation.
        bool hit = k != null && cache.CoordsPc24 == pc24
            && cache.CoordsHook == (object?)MeshHashFieldsHook;
        for (int i = 0; hit && i < CoordsInputKeys.Length; i++)
            hit = k![i] == actor.GetProp(CoordsInputKeys[i]);
        if (hit)
        {
            // In verification mode a hit is recomputed anyway, and any mismatch is reported with
            // both origins.
            if (FrameCacheVerify.Enabled)
            {
                var f = MeshCoordsOf(actor); var m = cache.MeshCoords;
                FrameCacheVerify.Hit("mesh_coords", SameCoords(in f, in m) ? null
                    : $"{actor.GetProp(PK.Name)} memo={m.Origin} fresh={f.Origin}");
            }
            return cache.MeshCoords;
        }
        if (FrameCacheVerify.Enabled) FrameCacheVerify.Miss("mesh_coords");
        // On a miss the inputs are stored but the coords are not. The caller assigns the returned
        // value to cache.MeshCoords, which the next hit returns.
        var coords = MeshCoordsOf(actor);
        k ??= cache.CoordsInputs = new object?[CoordsInputKeys.Length];
        for (int i = 0; i < CoordsInputKeys.Length; i++) k[i] = actor.GetProp(CoordsInputKeys[i]);
        cache.CoordsPc24 = pc24;
        cache.CoordsHook = MeshHashFieldsHook;
        return coords;
    }

    /// <summary>
    /// Compares the origin and all three axes through SameBits; MeshCoordsMemo uses it to check
    /// memo hits.
    /// </summary>
    private static bool SameCoords(in BrushCoords a, in BrushCoords b)
        => SameBits(a.Origin, b.Origin) && SameBits(a.X, b.X) && SameBits(a.Y, b.Y) && SameBits(a.Z, b.Z);

    /// <summary>
    /// Writes count local places into cache.Places, starting at bone 0. The frame is capped at 1
    /// and scaled by TrackTime: frame 0.5 with TrackTime 20 samples at time 10. When the cache
    /// already has a pose and TweenRate is non-zero, the fresh sample is blended toward the old
    /// place with weight 1 - TweenAlpha, so alpha 0.25 keeps 75% of the old pose.
    /// </summary>
    private void SampleBones(UEObject actor, Hp1SkeletalMesh mesh, Hp1AnimSequence sequence, SkelCache cache,
                             string seq, float frame, float alpha, int count)
    {
        float trackTime = sequence.Movement.TrackTime;
        float frame1 = System.Math.Min(frame, 1f);
        float animTime = frame1 * trackTime;
        float tweenRate = UEInterpreter.AsFloat(actor.GetProp(PK.TweenRate));
        // No previous pose or a zero tween rate: the fresh sample is taken as is.
        float blend = cache.HasPose && tweenRate != 0f ? 1f - alpha : 0f;
        bool root = UEInterpreter.ToBool(actor.GetProp(PK.bAnimMove));
        for (int i = 0; i < count; i++)
        {
            int track = TrackOf(sequence, mesh.Bones[i].Name);
            // Bones the clip does not animate get their reference pose.
            var place = track < 0 ? RefPlace(mesh.Bones[i]) : SampleTrack(sequence.Movement.Tracks[track], animTime, trackTime);
            // Root motion is applied before blending, and only when bone 0 has a track whose
            // reference bone is its own parent.
            if (i == 0 && track >= 0)
            {
                if (sequence.Movement.RefBones[track].ParentIndex != track)
                    throw new NotSupportedException("skeletal pose: animation root parent chain unsupported " + mesh.Name + "." + sequence.Name);
                if (root) RootBlock(mesh, sequence.Movement.Tracks[track], cache, seq, frame, ref place);
            }
            if (blend != 0f) place = BlendPlace(place, cache.Places[i], blend);
            cache.Places[i] = place;
        }
    }

    /// <summary>
    /// Root motion: the root bone's translation moves into RootDelta, and any pending Adjust is spread over the
    /// clip's position span as the frame advances.
    /// </summary>
    private static void RootBlock(Hp1SkeletalMesh mesh, Hp1AnimTrack track, SkelCache cache,
                                  string seq, float frame, ref BonePlace place)
    {
        static float Clamp(float v, float lim) => v < -lim ? -lim : v > lim ? lim : v;
        if (track.PositionCount <= 0)
            throw new InvalidDataException("bAnimMove root track has no position keys");
        // The first run after a reset seeds RootLocation from the first position key, so the first
        // sampled frame moves the root by its offset from key 0.
        if (!cache.RootInit)
        {
            cache.RootLocation = track.DecodePosition(0);
            cache.Adjust = UEVector.zero;
            cache.RootInit = true;
        }
        // The sampled root position becomes an increment since the previous call, added into
        // RootDelta. The bone is then snapped back to the mesh's reference position, so the motion
        // lives only in RootDelta. For example, a previous y of 5 and a sampled y of 8 add 3 to
        // RootDelta.y.
        var anchor = place.Pos;
        float yaw = anchor.y - cache.RootLocation.y;
        float pitch = anchor.z - cache.RootLocation.z;
        bool pc24 = UEWorldFrameProducer.FastMathWindow;
        // Only the x component switches between float and double arithmetic on FastMathWindow; y
        // and z stay in float.
        float roll = pc24
            ? anchor.x - cache.RootLocation.x + cache.RootDelta.x
            : (float)((double)anchor.x - (double)cache.RootLocation.x + cache.RootDelta.x);
        // RootLocation now tracks the last sampled anchor, so each call adds only the new
        // movement.
        cache.RootLocation = anchor;
        place.Pos = mesh.Bones[0].Position;
        cache.RootDelta = new UEVector(roll, yaw + cache.RootDelta.y, pitch + cache.RootDelta.z);
        // Adjust is spread only within the clip of the last full pass and only when the frame
        // moved; on this return RootFrame is left unchanged.
        if (!SameName(cache.Seq, seq) || frame == cache.RootFrame) return;
        // Frame 0 is treated as 1, so a wrap from 0.9 back to 0 still advances by 0.1.
        double dframe = frame == 0f ? 1f : frame;
        double dprev = cache.RootFrame;
        if (cache.Adjust.x != 0f || cache.Adjust.y != 0f || cache.Adjust.z != 0f)
        {
            var p0 = track.DecodePosition(0);
            var p1 = track.DecodePosition(track.PositionCount - 1);
            // Each axis may take at most the step times the clip's first-to-last key span:
            // Adjust.x 10 with span 40 and step 0.1 moves 4 into RootDelta.x and leaves 6 pending.
            float spanX = System.Math.Abs(p1.x - p0.x);
            float spanY = System.Math.Abs(p1.y - p0.y);
            float spanZ = System.Math.Abs(p1.z - p0.z);
            double delta = pc24 ? (float)dframe - cache.RootFrame : dframe - dprev;
            float sx = (float)(delta * spanX);
            float sy = (float)(delta * spanY);
            float sz = (float)(delta * spanZ);
            float bx = Clamp(cache.Adjust.x, sx); float by = Clamp(cache.Adjust.y, sy); float bz = Clamp(cache.Adjust.z, sz);
            cache.RootDelta = new UEVector(bx + cache.RootDelta.x, by + cache.RootDelta.y, bz + cache.RootDelta.z);
            cache.Adjust = new UEVector(cache.Adjust.x - bx, cache.Adjust.y - by, cache.Adjust.z - bz);
        }
        // RootFrame updates only after a frame change within the same clip.
        cache.RootFrame = frame;
    }

    /// <summary>
    /// Evaluates the actor's pose and composes it into global bone places. Returned array is
    /// index-parallel to the catalog bones.
    /// </summary>
    public BonePlace[] EvaluatePose(UEObject actor)
    {
        // ApplyAnim has already thrown for an actor without a SkeletalMesh reference, which is
        // what makes the cast below hold.
        var cache = ApplyAnim(actor, rootOnly: false);
        var meshRef = (UEResourceRef)actor.GetProp(PK.Mesh)!;
        return ComposePose(cache, MeshCatalog!.Get(meshRef.Name, meshRef.ObjectPath));
    }

    /// <summary>
    /// Composes each bone's local place onto its parent's global place; a root keeps its local place.
    /// </summary>
    private static BonePlace[] ComposePose(SkelCache cache, Hp1SkeletalMesh mesh)
    {
        int n = mesh.Bones.Length;
        var global = new BonePlace[n];
        for (int i = 0; i < n; i++)
        {
            var local = cache.Places[i];
            int p = mesh.Bones[i].ParentIndex;
            // Bone 0, a self-parented bone or a negative parent keeps its local place. Parents are
            // read from global[p], which holds a result only for bones earlier in the array.
            if (i == 0 || p == i || p < 0) { global[i] = local; continue; }
            var parent = global[p];
            // The local position is rotated by the conjugate of the parent's rotation and offset
            // by the parent's position; rotations compose as QMul(local, parent).
            var pos = Transform(QuatBasis(-parent.QX, -parent.QY, -parent.QZ, parent.QW), parent.Pos, local.Pos);
            QMul(local.QX, local.QY, local.QZ, local.QW, parent.QX, parent.QY, parent.QZ, parent.QW,
                out float qx, out float qy, out float qz, out float qw);
            global[i] = new BonePlace { QX = qx, QY = qy, QZ = qz, QW = qw, Pos = pos };
        }
        return global;
    }

    /// <summary>
    /// Rotation is interpolated by SlerpQuat and position by BlendPosition, both toward old, with
    /// wOld as old's share.
    /// </summary>
    private static BonePlace BlendPlace(BonePlace fresh, BonePlace old, float wOld)
    {
        var result = fresh;
        SlerpQuat(fresh.QX, fresh.QY, fresh.QZ, fresh.QW, old.QX, old.QY, old.QZ, old.QW, wOld,
                  out result.QX, out result.QY, out result.QZ, out result.QW);
        result.Pos = BlendPosition(fresh.Pos, old.Pos, wOld, UEWorldFrameProducer.FastMathWindow);
        return result;
    }

    /// <summary>
    /// Computes fresh·(1 - wOld) + old·wOld per axis: fresh 0, old 10 and wOld 0.75 give 7.5.
    /// Outside FastMathWindow, and with every input finite, the sum is evaluated in X87Ext with R64
    /// rounding. Any non-finite input, or pc24, uses plain float math.
    /// </summary>
    internal static UEVector BlendPosition(UEVector fresh, UEVector old, float wOld, bool pc24)
    {
        if (!pc24 && float.IsFinite(wOld) && float.IsFinite(fresh.x) && float.IsFinite(fresh.y) &&
            float.IsFinite(fresh.z) && float.IsFinite(old.x) && float.IsFinite(old.y) && float.IsFinite(old.z))
        {
            var bExt = ZALMERA.Core.X87Ext.From(wOld);
            ZALMERA.Core.X87Ext dr = R64(ZALMERA.Core.X87Ext.From(1f) - bExt);
            ZALMERA.Core.X87Ext New(float i) => ZALMERA.Core.X87Ext.From(R64(ZALMERA.Core.X87Ext.From(i) * dr).ToFloat());
            // x adds the old term at extended precision, while y and z round the old term to float
            // before adding; each order changes the last bit differently.
            var dx = R64(New(fresh.x) + R64(bExt * ZALMERA.Core.X87Ext.From(old.x)));
            float ex = dx.ToFloat();
            var fy = New(fresh.y);
            var dy = R64(bExt * ZALMERA.Core.X87Ext.From(old.y));
            dy = R64(fy + ZALMERA.Core.X87Ext.From(dy.ToFloat()));
            float ey = dy.ToFloat();
            var fz = New(fresh.z);
            var dz = R64(bExt * ZALMERA.Core.X87Ext.From(old.z));
            dz = R64(fz + ZALMERA.Core.X87Ext.From(dz.ToFloat()));
            return new UEVector(ex, ey, dz.ToFloat());
        }
        float hw = 1f - wOld;
        return new UEVector(
            fresh.x * hw + wOld * old.x,
            fresh.y * hw + wOld * old.y,
            fresh.z * hw + wOld * old.z);
    }

    /// <summary>
    /// The overlay channel runs its own SkelAnim/AnimSequence/AnimFrame/TweenRate and writes the bones of the
    /// subtree under its AnimBone into the owner's local pose, after the owner's own clip was sampled.
    /// </summary>
    private void OverlayChannel(UEObject channel, UEResourceRef meshRef, Hp1SkeletalMesh mesh, BonePlace[] ownerLocal)
    {
        if (channel == null || channel.Destroyed) return;
        int bone = UEInterpreter.ToInt(channel.GetProp(PK.AnimBone));
        // Channels rooted at bone 0 are refused; only subtree channels are handled.
        if (bone == 0)
            throw new NotSupportedException($"skeletal pose: channel rooted at bone 0 is a full (non-routed) ApplyAnim — not ported channel={channel.GetProp(PK.Name)}");
        if (channel.GetProp(PK.SkelAnim) is not UEResourceRef && mesh.AnimObject != null)
            channel.Props["SkelAnim"] = DefaultAnimationRef(meshRef, mesh);        // same last-mile as ApplyAnim
        string seq = SequenceNameOf(channel);
        var catalog = AnimationOf(channel, mesh);
        // A channel whose clip cannot be found leaves the owner's pose unchanged.
        if (catalog == null || !catalog.TryGetValue(seq, out var sequence)) return;
        int n = ownerLocal.Length;
        // Each channel keeps its own SkelCache, rebuilt when its length differs from the owner's
        // bone count; that cache is the old pose for tween blending.
        if (!_skelCache.TryGetValue(channel, out var c) || c.Places.Length != n)
            _skelCache[channel] = c = new SkelCache { Mesh = mesh.Name, Places = new BonePlace[n] };
        float tweenRate = UEInterpreter.AsFloat(channel.GetProp(PK.TweenRate));            // same gates as ApplyAnim
        float alpha = UEInterpreter.AsFloat(channel.GetProp(PK.TweenAlpha));
        float blend = c.HasPose && tweenRate != 0f ? 1f - alpha : 0f;
        var places = c.Places;
        float frame1 = System.Math.Min(UEInterpreter.AsFloat(channel.GetProp(PK.AnimFrame)), 1f);
        // Covers bones AnimBone through AnimBone + NumChildren, capped at the last bone: bone 5
        // with NumChildren 3 touches bones 5 to 8.
        int lo = System.Math.Min(n - 1, bone + mesh.Bones[bone].NumChildren);
        for (int i = bone; i <= lo; i++)
        {
            int track = -1;
            var refs = sequence.Movement.RefBones;
            for (int j = 0; j < refs.Length; j++)
                if (refs[j].Name.Equals(mesh.Bones[i].Name, StringComparison.OrdinalIgnoreCase))
                { track = j; break; }
            // A child whose own track is absent is skipped while the walk continues over its own subtree.
            if (track < 0 || track >= sequence.Movement.Tracks.Length)
                continue;
            var np = SampleTrack(sequence.Movement.Tracks[track],
                frame1 * sequence.Movement.TrackTime, sequence.Movement.TrackTime);
            if (blend != 0f) np = BlendPlace(np, places[i], blend);
            places[i] = np;
            // Each sampled bone is written to both the channel's cache and the owner's local
            // places; no root motion is applied for channels.
            ownerLocal[i] = np;
        }
        c.HasPose = true; c.Seq = seq;
    }

    /// <summary>
    /// Skinned vertex positions of the actor's current pose, in mesh-local space.
    /// </summary>
    public UEVector[] EvaluatePosePoints(UEObject actor) => EvaluatePosePoints(actor, int.MaxValue);

    /// <summary>
    /// The point count is truncated to the smaller of the requested count and the mesh's FrameVerts.
    /// </summary>
    internal UEVector[] EvaluatePosePoints(UEObject actor, int lodRequest)
    {
        if (actor.GetProp(PK.Mesh) is not UEResourceRef meshRef)
            throw new NotSupportedException("pose points: actor without Mesh");
        // Actors animated through their Owner are refused before ApplyAnim runs.
        RefuseAnimByOwner(actor, "pose points");
        var mesh = MeshCatalog!.Get(meshRef);
        var cache = ApplyAnim(actor, rootOnly: false);
        return PosePointsFromCache(mesh, cache, lodRequest);
    }

    /// <summary>Pose points from an explicit pose cache.</summary>
    internal UEVector[] PosePointsFromCache(Hp1SkeletalMesh mesh, SkelCache cache, int lodRequest = int.MaxValue)
    {
        int n = mesh.Bones.Length;
        // _poseBones is a scratch array grown only when too small and reused across calls, so it
        // can be longer than n.
        if (_poseBones == null || _poseBones.Length < n) _poseBones = new BrushCoords[n];
        var globals = n == 0 ? System.Array.Empty<BrushCoords>() : _poseBones;
        ref var esProduct = ref cache.MeshCoords;
        var esReference = BrushCoords.Identity;
        var inv = UERenderVisibility.Inverse(in esReference);
        // The reference coords are the identity, so baseC is cache.MeshCoords divided by the
        // identity's inverse.
        var baseC = DivCoords(in esProduct, in inv);
        for (int i = 0; i < n; i++)
        {
            var place = CoordsOfPlace(in cache.Places[i]);
            var esPoint = new BrushCoords { Origin = place.Origin, X = place.X, Y = place.Y, Z = place.Z };
            // Bone 0 is placed relative to baseC, and every other bone relative to its parent's
            // result, which requires a parent index lower than its own.
            if (i == 0) { globals[0] = DivCoords(in esPoint, in baseC); continue; }
            int p = mesh.Bones[i].ParentIndex;
            if (p < 0 || p >= i) throw new InvalidDataException($"GetFrame: bone {i} of {mesh.Name} has parent {p} (not an earlier bone)");
            globals[i] = DivCoords(in esPoint, in globals[p]);
        }
        int full = (mesh.Lod ?? throw new InvalidDataException("GetFrame: mesh " + mesh.Name + " has no FrameVerts (+0xf0)")).FrameVerts;
        // A lodRequest of int.MaxValue yields FrameVerts points; points that no weight reaches
        // stay at zero.
        int count = System.Math.Min(lodRequest, full);
        int g = mesh.WeightStart.Length;
        var @out = new UEVector[count];
        bool pc24 = UEWorldFrameProducer.FastMathWindow;
        if (g == 1)
        {
            // A single weight group: every point follows the root bone unweighted.
            int count0 = System.Math.Min(mesh.WeightNumber.Length != 0 ? mesh.WeightNumber[0] : 0, count);
            // Points from count0 up to count stay at zero.
            if (count0 > mesh.LocalPoints.Length) throw new InvalidDataException($"GetFrame: {count0} points of group 0 beyond LocalPoints[{mesh.LocalPoints.Length}] of {mesh.Name}");
            var to = globals[0];
            for (int v = 0; v < count0; v++)
            {
                var e = new SkinPoint { v = mesh.LocalPoints[v] };
                // Both branches apply the same basis and origin; the non-FastMathWindow branch
                // evaluates each row through SkinRow.
                if (pc24)
                    @out[v] = new UEVector(to.X.x * e.v.x + to.Y.x * e.v.y + to.Z.x * e.v.z + to.Origin.x,
                                           to.X.y * e.v.x + to.Y.y * e.v.y + to.Z.y * e.v.z + to.Origin.y,
                                           to.X.z * e.v.x + to.Y.z * e.v.y + to.Z.z * e.v.z + to.Origin.z);
                else
                    @out[v] = new UEVector(
                        SkinRow(to.X.x, to.Y.x, to.Z.x, to.Origin.x, ref e),
                        SkinRow(to.X.y, to.Y.y, to.Z.y, to.Origin.y, ref e),
                        SkinRow(to.X.z, to.Y.z, to.Z.z, to.Origin.z, ref e));
            }
            return @out;
        }
        // With several groups, group s is skinned by bone s, so there may be no more groups than
        // bones.
        if (g > n) throw new InvalidDataException($"GetFrame: {g} weight groups but {n} bones in {mesh.Name}");
        for (int s = 0; s < g; s++)
        {
            var to = globals[s];
            int first = mesh.WeightStart[s], last = first + mesh.WeightNumber[s];
            // Weight w supplies its own local position LocalPoints[w] and its target point
            // WeightPoint[w]; a group's walk stops at the first target at or beyond count.
            for (int w = first; w < last; w++)
            {
                int p = mesh.WeightPoint[w];
                if (p >= count) break;
                var e = new WeightedSkinPoint { v = mesh.LocalPoints[w] };
                var acc = @out[p];
                if (pc24)
                {
                    // WeightValue is scaled by 1.5259022e-05, so 65535 gives about 1.0. The
                    // transformed position times this factor is added into the target point.
                    float bw = mesh.WeightValue[w] * 1.5259022e-05f;
                    float x = to.Z.x * e.v.z + to.Y.x * e.v.y + to.X.x * e.v.x + to.Origin.x;
                    float y = to.Z.y * e.v.z + to.Y.y * e.v.y + to.X.y * e.v.x + to.Origin.y;
                    float z = to.Z.z * e.v.z + to.Y.z * e.v.y + to.X.z * e.v.x + to.Origin.z;
                    @out[p] = new UEVector(x * bw + acc.x, y * bw + acc.y, bw * z + acc.z);
                }
                else
                {
                    // In the extended-precision path, terms are summed Z, Y, X, then origin. x is
                    // weighted straight from the extended row, while y and z are rounded to float
                    // first. Only z adds the accumulator at extended precision.
                    ZALMERA.Core.X87Ext bw = ZALMERA.Core.X87Ext.From(mesh.WeightValue[w]) * Load87(1.5259022e-05f);
                    ZALMERA.Core.X87Ext dX = WeightedSkinRow(to.Z.x, to.Y.x, to.X.x, to.Origin.x, ref e);
                    ZALMERA.Core.X87Ext dY = WeightedSkinRow(to.Z.y, to.Y.y, to.X.y, to.Origin.y, ref e);
                    ZALMERA.Core.X87Ext dZ = WeightedSkinRow(to.Z.z, to.Y.z, to.X.z, to.Origin.z, ref e);
                    var dpx = R64(dX * bw).ToFloat();
                    var dpy = R64(Load87(dY.ToFloat()) * bw).ToFloat();
                    @out[p] = new UEVector(dpx + acc.x, dpy + acc.y,
                        R64(R64(bw * Load87(dZ.ToFloat())) + Load87(acc.z)).ToFloat());
                }
            }
        }
        return @out;
    }

    /// <summary>
    /// Refused only when bAnimByOwner is set and Owner is an object; the flag with no owner passes.
    /// </summary>
    private static void RefuseAnimByOwner(UEObject actor, string what)
    {
        if (UEInterpreter.ToBool(actor.GetProp(PK.bAnimByOwner)) && (actor.GetProp(PK.Owner) is UEObject))
            throw new NotSupportedException($"{what}: GetFrame bAnimByOwner route (pose of Owner) not ported actor={actor.GetProp(PK.Name)}");
    }

    /// <summary>
    /// Bone 0 takes ApplyAnim's root-only path and samples just the root. ApplyAnim runs before the
    /// index check, so an out-of-range index still samples and then returns the actor's mesh
    /// coordinates as the bone frame.
    /// </summary>
    public BoneWorld BoneWorldOf(UEObject actor, int boneIndex)
    {
        var cache = ApplyAnim(actor, rootOnly: boneIndex == 0);
        var meshRef = (UEResourceRef)actor.GetProp(PK.Mesh)!;
        var mesh = MeshCatalog!.Get(meshRef);
        if (boneIndex < 0 || boneIndex >= mesh.Bones.Length) { var coords = MeshCoordsOf(actor); return AsBoneWorld(in coords); }
        return BoneCoordsFromCache(cache, mesh, boneIndex);
    }
}
