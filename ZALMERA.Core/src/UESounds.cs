/*
 * Finds Sound exports in the Unreal packages under an install root and derives each clip's
 * duration, loop flag, frame count and decoded PCM. SetSource maps package names to files,
 * packages are then opened lazily and cached, and an object path is resolved first in the package
 * named before its first dot, then across every other mounted package. Every public entry point
 * except LoadInfo takes _lock around package access, so all seeking on the shared package streams
 * happens under it; OpenStream and LoadPcm decode the payload only after releasing the lock.
 * Duration is a serialized byte counter over the MPEG header's rate for mp2, or the RIFF chunk
 * sizes for wav, divided in 80-bit extended precision. SetSource must run first, since FindLocked
 * throws InvalidOperationException while no root is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZALMERA.Core;
using UELib;
using UELib.Core;
using UELib.Flags;

namespace ZALMERA.UEScript
{
    /// <summary>A <c>Sound</c> resource: its duration in seconds and whether
    /// the clip is played in a loop.</summary>
    public sealed class UESoundRef : UEResourceRef
    {
        public UESoundRef(string name, string objectPath, float duration, bool looping = false)
            : base("Sound", name, objectPath)
        {
            Duration = duration;
            Looping = looping;
        }

        /// <summary>Duration in seconds. For mp2 it is the serialized period byte
        /// counter over the rate taken from the payload's MPEG header; for wav it
        /// comes from the RIFF "fmt "/"data" chunks. 0.0 when no "data" chunk is
        /// reached or the divisor is 0.</summary>
        public float Duration { get; }

        /// <summary>The serialized loop flag of the sound.</summary>
        public bool Looping { get; }
    }

    /// <summary>Loads <c>Sound</c> exports from the installed packages: resolves
    /// an object path in its own package first, then in every other mounted
    /// package; a second exact match fails. Callers may ask for null on a miss
    /// instead of an exception.</summary>
    public sealed class UESoundCatalog
    {
        /// <summary>Package files of the mounted install, keyed by package name.</summary>
        private readonly Dictionary<string, string> _packageFiles =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Opened packages keyed by name, filled lazily by OpenPackage and dropped only when
        /// SetSource switches root; their streams are shared, so every read that seeks restores the
        /// position afterwards.
        /// </summary>
        private readonly Dictionary<string, UnrealPackage> _packages =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Results of Load keyed by the requested path, case-insensitively; only successful loads
        /// are stored, so a miss under mayFail is looked up again on every call.
        /// </summary>
        private readonly Dictionary<string, UESoundRef> _sounds =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _packageFiles, _packages, _sounds, _root and _leafPaths; _info is locked on
        /// itself instead, so LoadInfo can answer from its cache without waiting for package reads.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>Length in sample frames, sample rate and channels keyed by
        /// object path; null when the sound could not be resolved.</summary>
        private readonly Dictionary<string, (long LoopSamples, int SampleRate, int Channels)?>
            _info = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Full path of the mounted install; null until the first SetSource, and FindLocked refuses
        /// to run while it is null.
        /// </summary>
        private string? _root;
        /// <summary>
        /// Leaf-name map built on first use by PathForUniqueLeaf and reset to null whenever
        /// SetSource switches root.
        /// </summary>
        private Dictionary<string, string>? _leafPaths;

        /// <summary>
        /// Process-wide instance; the implicit public constructor still allows separate catalogs
        /// with their own caches.
        /// </summary>
        public static readonly UESoundCatalog Shared = new();

        /// <summary>Install root the packages are read from.</summary>
        public string? Root => _root;
        /// <summary>
        /// Exposes the live package map for tests without taking _lock.
        /// </summary>
        internal IReadOnlyDictionary<string, string> PackageFilesForTest => _packageFiles;
        public void SetSource(string installRoot)
        {
            // Serializes the reset with every other locked operation, so no lookup sees a
            // half-cleared catalog.
            lock(_lock)
                SetSourceLocked(installRoot);
        }

        void SetSourceLocked(string installRoot)
        {
            if (installRoot == null)
                throw new ArgumentNullException(nameof(installRoot));
            // Normalizes a relative root against the current directory before it is compared and
            // stored.
            string full = Path.GetFullPath(installRoot);
            // The same install reached through a different spelling keeps all caches: the early
            // return happens when both paths give the same UEClassRegistry.PhysicalPath, compared
            // case-insensitively.
            if (_root != null &&
                string.Equals(UEClassRegistry.PhysicalPath(full), UEClassRegistry.PhysicalPath(_root),
                    StringComparison.OrdinalIgnoreCase))
                return;
            _packageFiles.Clear();
            _packages.Clear();
            _sounds.Clear();
            // _info needs its own lock because LoadInfo reads and writes it outside _lock.
            lock(_info)
                _info.Clear();
            _leafPaths = null;
            _root = full;
            // Keys are file names without extension, so Dictionary.Add throws ArgumentException if
            // two found files share a base name.
            foreach (string f in UEInstallPath.PackageFiles(full, "System", "Sounds"))
                _packageFiles.Add(Path.GetFileNameWithoutExtension(f), f);
        }
        /// <summary>
        /// With mayFail true a blank, malformed or unfound path gives null; a duplicate match, a
        /// path or type mismatch and a missing payload still throw.
        /// </summary>
        public UESoundRef? Load(string objectPath, bool mayFail)
        {
            lock(_lock)
                return LoadLocked(objectPath, mayFail);
        }

        UESoundRef? LoadLocked(string objectPath, bool mayFail)
        {
            // A null path looks up the empty key, which is never stored because FindLocked rejects
            // blank paths before any sound is created.
            if (_sounds.TryGetValue(objectPath ?? "", out UESoundRef? cached))
                return cached;
            USound? sound = FindLocked(objectPath, mayFail, out UnrealPackage? p, out byte[]? payload);
            if (sound is null)
                return null;
            string fmt = sound.FileType?.ToString() ?? "None";
            // The null-forgiving operators hold because FindLocked sets the package and payload
            // before it returns a sound.
            bool looping = ReadLoopFlag(sound, p!, payload!, objectPath);
            // Runs for every format: from version 73 on the tail is read and checked even for wav,
            // and an mp2 in an older package throws NotSupportedException here, even under
            // mayFail.
            int periodBytes = ReadPeriodBytes(sound, p!, objectPath);
            // The counter only matters for mp2; wav durations come from the payload's own chunks.
            float period = SoundPeriod(payload!, fmt, objectPath, periodBytes);
            // Keep the requested object path verbatim.
            UESoundRef r = new((string)sound.Name, objectPath, period, looping);
            // Stored under the requested spelling, which FindLocked has already matched
            // case-insensitively against the export's path.
            _sounds.Add(objectPath, r);
            return r;
        }
        /// <summary>
        /// Exactly one element is non-null: an mp2 clip gives a frame stream built with its period
        /// counter, any other format gives decoded PCM; lookup runs with mayFail false, so a
        /// missing sound throws FileNotFoundException.
        /// </summary>
        public (UEMp2SoundStream? LoopFrames, UEPcm? NonLooping) OpenStream(string objectPath)
        {
            byte[] data;
            string format;
            int periodBytes = 0;
            lock (_lock)
            {
                USound sound = FindLocked(objectPath, false, out UnrealPackage? p, out data!);
                format = sound.FileType?.ToString() ?? "None";
                if (format.Equals("mp2", StringComparison.OrdinalIgnoreCase))
                    periodBytes = ReadPeriodBytes(sound, p!, objectPath);
            }
            // Decoding happens after the lock is released, working on the payload array taken from
            // the sound's raw data.
            if (!format.Equals("mp2", StringComparison.OrdinalIgnoreCase))
                return (null, UESoundPcm.Decode(data, format, objectPath));
            return (new UEMp2SoundStream(data, periodBytes, objectPath), null);
        }
        /// <summary>Length in <b>sample frames</b> and format of the clip: the
        /// loop samples of an mp2 <see cref="UEMp2SoundStream"/>, otherwise the
        /// decoded PCM. Computed once per clip and cached.</summary>
        public (long Frames, int SampleRate, int Channels)? LoadInfo(string objectPath)
        {
            // Unresolved paths are cached as null too, so they are not retried until SetSource
            // clears _info.
            lock(_info)
                if (_info.TryGetValue(objectPath, out var cached))
                    return cached;
            (long, int, int)? result;
            try
            {
                // Exists and OpenStream each take _lock separately; a plain miss yields null here
                // without a warning.
                if (!Exists(objectPath))
                    result = default((long, int, int)?);
                else
                {
                    var (loop, pcm) = OpenStream(objectPath);
                    // LoopSamples is divided by Channels to get frames, e.g. 88200 with 2 channels
                    // gives 44100 frames.
                    result = loop != null ? (loop.LoopSamples / loop.Channels, loop.SampleRate, loop.Channels)
                        : (pcm!.Frames, pcm.SampleRate, pcm.Channels);
                }
            }
            catch (Exception e)
            {
                // Any failure, such as an mp2 in an old package, a duplicate path or a decode
                // error, is logged and cached as null.
                UETrace.Warn($"[audio] sound '{objectPath}' not resolved: {e.Message}");
                result = default((long, int, int)?);
            }
            // The indexer overwrites rather than adds, so two callers computing the same path
            // concurrently do not throw.
            lock(_info)
                _info[objectPath] = result;
            return result;
        }

        /// <summary>Decoded PCM of the clip; mp2 clips are decoded with their
        /// period byte counter and loop flag.</summary>
        public UEPcm LoadPcm(string objectPath)
        {
            byte[] d; string fmt; int periodBytes = 0; bool loop = false;
            lock (_lock)
            {
                USound s = FindLocked(objectPath, false, out UnrealPackage? p, out d!);
                fmt = s.FileType?.ToString() ?? "None";
                if (fmt.Equals("mp2", StringComparison.OrdinalIgnoreCase))
                {
                    periodBytes = ReadPeriodBytes(s, p!, objectPath);
                    // The counter and loop flag are read only for mp2, and both are read under the
                    // lock because each seeks on the package stream.
                    loop = ReadLoopFlag(s, p!, d, objectPath);
                }
            }
            if (fmt.Equals("mp2", StringComparison.OrdinalIgnoreCase))
                return UEMp2SoundStream.ShippedPcm(d, periodBytes, loop, objectPath);
            return UESoundPcm.Decode(d, fmt, objectPath);
        }
        /// <summary>
        /// A blank, malformed or unfound path gives false, but FindLocked's other errors still
        /// throw, and a found sound has its payload loaded as a side effect.
        /// </summary>
        public bool Exists(string objectPath)
        {
            lock(_lock)
                return FindLocked(objectPath, true, out _, out _) is not null;
        }
        /// <summary>Resolves a sound leaf name to its full path when exactly one
        /// mounted Sound export carries that name. The result is still validated
        /// by <see cref="FindLocked"/> when loaded.</summary>
        public string? PathForUniqueLeaf(string leaf)
        {
            // An empty or null leaf returns null without building the map.
            if (string.IsNullOrEmpty(leaf))
                return null;
            lock (_lock)
            {
                // Built once per root, so the first call pays for opening every scanned package.
                _leafPaths ??= BuildLeafPathsLocked();
                return _leafPaths.TryGetValue(leaf, out string? p) ? p : null;
            }
        }
        /// <summary>
        /// Unlike the leaf map this opens every mounted package, whatever its extension, in
        /// case-insensitive name order, and skips exports that have no object or path.
        /// </summary>
        public List<string> AllSoundPaths()
        {
            lock(_lock)
            {
                List<string> paths = new();
                foreach (string packageName in _packageFiles.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var package = OpenPackage(packageName);
                    foreach (var export in package.Exports)
                        if (string.Equals(export.Class?.ObjectName?.ToString(), "Sound", StringComparison.OrdinalIgnoreCase)
                            && export.Object?.GetPath() is { } objectPath)
                            paths.Add(objectPath);
                }

                return paths;
            }
        }

        Dictionary<string, string> BuildLeafPathsLocked()
        {
            // Throws before any package is opened when SetSource has not been called.
            if (_root == null)
                throw new InvalidOperationException("sound catalog without an install root");
            Dictionary<string, List<string>> candidates = new(StringComparer.OrdinalIgnoreCase);
            // HPSounds first when mounted, then the .uax packages by name.
            List<string> orderedPackages = new();
            // The package named HPSounds is scanned first whatever its extension, then only
            // packages whose extension ends in uax; order affects only the order of candidate
            // lists, not which names end up unique.
            if (_packageFiles.ContainsKey("HPSounds"))
                orderedPackages.Add("HPSounds");
            orderedPackages.AddRange(_packageFiles.Where(kv =>
                    Path.GetExtension(kv.Value).EndsWith("uax", StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            foreach (string packageName in orderedPackages)
            {
                var package = OpenPackage(packageName);
                foreach (var export in package.Exports)
                {
                    if (!string.Equals(export.Class?.ObjectName?.ToString(), "Sound", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string name = export.ObjectName.ToString();
                    if (!candidates.TryGetValue(name, out var paths))
                        candidates[name] = paths = new List<string>();
                    // A null path is still counted as a candidate, so it makes the name ambiguous
                    // and is dropped by the filter below.
                    paths.Add(export.Object?.GetPath()!);
                }
            }

            // Keeps names with exactly one non-empty path; a name exported by two packages is left
            // out entirely, e.g. Click in both A and B yields no entry.
            return candidates
                .Where(kv => kv.Value.Count == 1 && !string.IsNullOrEmpty(kv.Value[0]))
                .ToDictionary(kv => kv.Key, kv => kv.Value[0],
                    StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns a loaded sound with package and payload set, or null only when mayFail is true
        /// and the path is blank, malformed or not found.
        /// </summary>
        USound FindLocked(string objectPath, bool mayFail, out UnrealPackage package, out byte[] payload)
        {
            package = null!;
            payload = null!;
            // A missing root is an error even under mayFail, because it means the catalog was
            // never given a source.
            if (_root == null)
                throw new InvalidOperationException(
                    $"Sound'{objectPath}': sound catalog without an install root" +
                    " — the frontend did not set the source");
            if (string.IsNullOrWhiteSpace(objectPath))
                return Missing<USound>(objectPath, mayFail, "empty object path");
            // The part before the first '.' names the package, the whole path is
            // matched against each export's group path.
            int dot = objectPath.IndexOf('.');
            // Rejects ".Name" and "Pkg."; for "Pkg.Group.Name" the package name is "Pkg" and the
            // whole string is matched.
            if (dot <= 0 || dot == objectPath.Length - 1)
                return Missing<USound>(objectPath, mayFail, "path must be Package.Object");
            string packageName = objectPath[..dot];
            UObject? found = null;
            // If the named package is not mounted, resolution goes straight to the search of all
            // packages.
            if (_packageFiles.ContainsKey(packageName))
            {
                package = OpenPackage(packageName);
                found = package.FindObjectByGroup(objectPath);
            }
            // On a miss, search every other mounted package; more than one match
            // with the same group path is an error.
            if (found is null)
            {
                // The loop keeps going after a hit so a second match can be detected, which opens
                // every other mounted package.
                foreach (string otherName in _packageFiles.Keys
                             .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    if (string.Equals(otherName, packageName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    UnrealPackage other = OpenPackage(otherName);
                    UObject? candidate = other.FindObjectByGroup(objectPath);
                    if (candidate is not null)
                    {
                        if (found is not null)
                            throw new InvalidDataException("duplicate mounted Sound path " + objectPath);
                        found = candidate;
                        package = other;
                    }
                }
            }
            if (found is null)
                return Missing<USound>(objectPath, mayFail,
                    "Sound export not found" + DescribeExactLeafCandidates(objectPath));
            // Guards against a match whose path differs from the request by more than letter case.
            if (!string.Equals(found.GetPath(), objectPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Sound path mismatch: requested " + objectPath + ", found " + found.GetPath());
            // An export of another class is an error even under mayFail.
            USound sound = found as USound ?? throw new InvalidDataException(
                objectPath + " is " + found.GetType().Name + ", not USound");
            // The object is deserialized first, then its bulk data is read from the package stream
            // into ElementData, which becomes the payload.
            sound.Load<UObjectRecordStream>();
            sound.RawData.LoadData(package.Stream);
            payload = sound.RawData.ElementData ?? throw new InvalidDataException(
                objectPath + " has no serialized sound payload");
            return sound;
        }
        /// <summary>
        /// Indexing _packageFiles throws KeyNotFoundException for an unmounted name; callers pass
        /// only keys taken from that map.
        /// </summary>
        UnrealPackage OpenPackage(string packageName)
        {
            if (_packages.TryGetValue(packageName, out UnrealPackage? cached))
                return cached;
            var package = UnrealLoader.LoadPackage(_packageFiles[packageName], FileAccess.Read);
            package.InitializePackage(UnrealPackage.InitFlags.Construct | UnrealPackage.InitFlags.RegisterClasses);
            _packages.Add(packageName, package);
            return package;
        }

        /// <summary>
        /// Reads only opened packages, but on a miss FindLocked's search has already opened every
        /// mounted package, so all of them are covered.
        /// </summary>
        string DescribeExactLeafCandidates(string objectPath)
        {
            int dot = objectPath.LastIndexOf('.');
            string leaf = dot >= 0 ? objectPath[(dot + 1)..] : objectPath;
            string[] candidates = _packages.Values
                .SelectMany(p => p.Exports)
                .Where(e => string.Equals(e.ObjectName?.ToString(), leaf, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(e.Class?.ObjectName?.ToString(), "Sound",
                                StringComparison.OrdinalIgnoreCase))
                .Select(e => e.Object?.GetPath())
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Adds nothing when no Sound export has the same leaf, so the message ends with "Sound
            // export not found".
            return candidates.Length == 0 ? ""
                : "; exact-leaf exports=[" + string.Join(",", candidates) + "]";
        }

        /// <summary>
        /// Throws only when mayFail is false; the message names the path and the reason.
        /// </summary>
        static T? Missing<T>(string path, bool mayFail, string reason) where T : class =>
            mayFail ? null : throw new FileNotFoundException(
                $"DynamicLoadObject Sound'{path}': {reason}");
        /// <summary>The loop flag: for packages older than version 70 the
        /// presence of sample loops in the WAV payload, otherwise the 4-byte word
        /// that follows the sound's bulk-data storage.</summary>
        private static bool ReadLoopFlag(USound sound, UnrealPackage package,
            byte[] payload, string objectPath)
        {
            // Older packages carry no flag word, so loops are detected from the WAV payload's smpl
            // chunk.
            if (package.Version < 70)
                return WavHasSampleLoops(payload);

            // The flag is the 4-byte word right after the bulk-data storage; checked arithmetic
            // throws on offset overflow.
            long storageEnd = checked(sound.RawData.StorageOffset + sound.RawData.StorageSize);
            byte[] flag = new byte[4];
            // The stream position is saved and restored so this read does not disturb other
            // readers of the shared package stream.
            long saved = package.Stream.AbsolutePosition;
            try
            {
                package.Stream.AbsolutePosition = storageEnd;
                if (package.Stream.EndianAgnosticRead(flag, 0, 4) != 4)
                    throw new EndOfStreamException(objectPath + " USound loop flag");
            }
            finally
            {
                package.Stream.AbsolutePosition = saved;
            }
            // Any non-zero word sets the flag.
            return BitConverter.ToInt32(flag, 0) != 0;
        }

        /// <summary>True when a RIFF payload carries a "smpl" chunk with at least
        /// one sample loop.</summary>
        private static bool WavHasSampleLoops(byte[] data)
        {
            // A payload not starting with RIFF, or shorter than the 12-byte RIFF header, has no
            // loops.
            if (data.Length < 12 || FourCc(data, 0) != "RIFF")
                return false;
            int pos = 12;
            while (pos + 8 <= data.Length)
            {
                // A negative size stops the walk with false instead of moving backwards.
                int size = BitConverter.ToInt32(data, pos + 4);
                if (size < 0)
                    return false;
                // The loop count sits at body offset 28 of the smpl chunk, so the body must be at
                // least 32 bytes and lie inside the data.
                if (FourCc(data, pos) == "smpl")
                    return size >= 32 && pos + 8 + 32 <= data.Length
                        && BitConverter.ToInt32(data, pos + 8 + 28) > 0;
                // Chunk bodies are padded to even length, e.g. a size of 5 advances 8 + 5 + 1 = 14
                // bytes.
                pos += 8 + size + (size & 1);
            }
            return false;
        }

        /// <summary>The period byte counter from the 28-byte tail after the
        /// sound's bulk-data storage (package version 73 and newer); 0 for older
        /// packages, which cannot carry mp2 here.</summary>
        private static int ReadPeriodBytes(USound sound, UnrealPackage package,
            string objectPath)
        {
            if (package.Version < 73)
            {
                if (sound.FileType?.ToString().Equals("mp2",
                        StringComparison.OrdinalIgnoreCase) == true)
                {
                    // An mp2 clip in a package older than version 73 has no counter to read here
                    // and is rejected with NotSupportedException.
                    throw new NotSupportedException(
                        $"{objectPath}: mp2 in a package of version {package.Version}" +
                        " — the +0x4c counter is computed by decoder FUN_1037e550" +
                        " (not ported, STOP)");
                }
                return 0;
            }
            long tailStart = checked(sound.RawData.StorageOffset + sound.RawData.StorageSize);
            long limit = checked((long)sound.GetBufferPosition() + sound.GetBufferSize());
            // The 28-byte tail must start inside the object's serialized buffer and end at or
            // before its end.
            if (tailStart < sound.GetBufferPosition() || tailStart > limit - 28)
                throw new InvalidDataException(objectPath + " invalid version-76 USound tail");
            byte[] tail = new byte[28];
            long saved = package.Stream.AbsolutePosition;
            try
            {
                package.Stream.AbsolutePosition = tailStart;
                if (package.Stream.EndianAgnosticRead(tail, 0, tail.Length) != tail.Length)
                    throw new EndOfStreamException(objectPath + " USound tail");
            }
            finally
            {
                package.Stream.AbsolutePosition = saved;
            }
            // The word at tail offset 4 must be non-zero for an mp2 clip, and the word at offset
            // 20 is the counter.
            int bIsMp2 = BitConverter.ToInt32(tail, 4);
            int counter = BitConverter.ToInt32(tail, 20);
            if (sound.FileType?.ToString().Equals("mp2", StringComparison.OrdinalIgnoreCase) == true
                    && bIsMp2 == 0)
                throw new InvalidDataException(objectPath +
                    " format mp2 but serialized bIsMP2 is false");
            // A negative counter is rejected for every format, not only mp2.
            if (counter < 0)
                throw new InvalidDataException(
                    $"{objectPath} invalid period byte count {counter}");
            // A zero counter on mp2 is only logged; SoundPeriod then returns 0.0 without reading
            // the MPEG header.
            if (counter == 0 && sound.FileType?.ToString().Equals("mp2",
                    StringComparison.OrdinalIgnoreCase) == true)
                UETrace.Warn($"[Sound] {objectPath}: zero period byte counter" +
                    " — shipped GetPeriod gives 0.0");
            return counter;
        }

        /// <summary>Seconds as <c>dataBytes * 8 / denominator</c>, computed in
        /// 80-bit extended precision and narrowed to 32-bit.</summary>
        public static float X87Period(int dataBytes, int denominator) =>
            (X87Ext.Div64(X87Ext.From(dataBytes) * X87Ext.From(8f),
                 X87Ext.From(denominator)))
                .ToFloat();

        /// <summary>Duration for the two formats Sound.FileType carries in these
        /// packages: mp2 — the period byte counter over the rate and channels of
        /// the payload's MPEG header; wav — the RIFF "fmt "/"data" chunk walk over
        /// the payload.</summary>
        public static float SoundPeriod(byte[] data, string format, string objectPath, int periodBytes)
        {
            // For mp2 a zero counter gives 0.0; otherwise MpegPeriod checks the payload's first
            // frame header.
            if (format.Equals("mp2", StringComparison.OrdinalIgnoreCase))
            {
                if (periodBytes != 0)
                    return MpegPeriod(data, objectPath, periodBytes);
                return 0f;
            }

            // Only the WAVE tag at offset 8 is checked; the RIFF tag at offset 0 is not required
            // here.
            if (data.Length < 12 || FourCc(data, 8) != "WAVE")
            {
                UETrace.Warn($"[Sound] {objectPath}: no \"WAVE\" at +8 — shipped" +
                    " ReadWaveInfo 0, period 0.0");
                return 0f;
            }
            // dataBytes starts at -1 so a missing data chunk can be told apart from an empty one;
            // if a chunk repeats, the last one wins.
            int numChannels = 0, sampleRate = 0, bits = 0, dataBytes = -1;
            // Walk the RIFF chunks; chunk bodies are padded to even sizes.
            long pos = 12;
            while (pos + 8 <= data.Length)
            {
                int o = (int)pos;
                string tag = FourCc(data, o);
                // Reading the size as unsigned and advancing a long position means a huge size
                // ends the loop instead of overflowing.
                uint size = BitConverter.ToUInt32(data, o + 4);
                int body = o + 8;
                if (tag == "fmt ")
                {
                    // The fmt body needs 16 bytes: channels at +2, sample rate at +4 and bits per
                    // sample at +14.
                    if (checked(body + 16) > data.Length)
                        throw new InvalidDataException(
                            objectPath + " WAV fmt past the end of data (shipped reads foreign memory)");
                    numChannels = BitConverter.ToUInt16(data, body + 2);
                    sampleRate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToUInt16(data, body + 14);
                }
                else if (tag == "data")
                    dataBytes = (int)size;
                // Rounds the body up to even, e.g. a size of 5 advances 8 + 6 bytes.
                pos = pos + 8 + ((size + 1U) & ~1U);
            }
            // E.g. 2 channels at 22050 Hz and 16 bits give 705600; a data size of 1411200 bytes
            // then gives 1411200 * 8 / 705600 = 16 seconds.
            int divisor = checked(numChannels * sampleRate * bits);
            if (dataBytes < 0 || divisor == 0)
            {
                // No "data" chunk reached, or a zero divisor.
                UETrace.Warn($"[Sound] {objectPath}: WAV without fmt/data or a" +
                    " zero divisor — shipped GetPeriod gives 0.0");
                return 0f;
            }
            return X87Period(dataBytes, divisor);
        }

        static float MpegPeriod(byte[] data, string objectPath, int periodBytes)
        {
            // The first frame header must carry the 11 sync bits and valid,
            // non-reserved layer, version, bitrate and sample-rate fields.
            if (data.Length < 4)
                throw new InvalidDataException(objectPath + " short mp2 payload");
            // The first four payload bytes are read big-endian, as MPEG audio frame headers are
            // laid out.
            uint header = ((uint)data[0] << 24) | ((uint)data[1] << 16)
                | ((uint)data[2] << 8) | data[3];
            // The top 11 bits must all be set for a frame sync.
            if ((header & 0xFFE00000U) != 0xFFE00000U)
                throw new InvalidDataException(
                    $"{objectPath} invalid mp2 sync header 0x{header:x8}");
            // Layer bits 00 map to 4, which is reserved; version 1, bitrate index 15 and
            // sample-rate index 3 are the reserved or invalid MPEG header values.
            uint layer = 4 - ((header >> 17) & 3);
            int version = (int)(header >> 19) & 3;
            int bitrateIndex = (int)(header >> 12) & 0x0f;
            int sampleRateIndex = (int)(header >> 10) & 3;
            if (layer == 4 || version == 1 || bitrateIndex == 15 || sampleRateIndex == 3)
                throw new InvalidDataException(
                    $"{objectPath} rejected mp2 header 0x{header:x8}");
            // These are the MPEG-1 sample rates for indices 0 to 2.
            int sampleRate = sampleRateIndex switch
            {
                0 => 44100,
                1 => 48000,
                2 => 32000,
                _ => 0,
            };
            // Version 2 (MPEG-2) halves the rate and version 0 (MPEG-2.5) quarters it, e.g. index
            // 0 gives 22050 or 11025 Hz.
            if (version == 2)
                sampleRate >>= 1;
            else if (version == 0)
                sampleRate >>= 2;
            // Channel mode 3 is mono; every other mode counts as two channels.
            int channels = ((header >> 6) & 3) == 3 ? 1 : 2;
            // The rate is scaled as 16-bit samples per channel, e.g. 44100 Hz stereo gives
            // 1411200, and a counter of 176400 then gives 176400 * 8 / 1411200 = 1.0 second.
            int denominator = checked(sampleRate * channels * 16);
            return X87Period(periodBytes, denominator);
        }

        /// <summary>
        /// Reads four bytes as ASCII; callers check bounds first, and GetString throws if fewer
        /// than four bytes remain.
        /// </summary>
        static string FourCc(byte[] data, int offset) =>
            Encoding.ASCII.GetString(data, offset, 4);
    }
}
