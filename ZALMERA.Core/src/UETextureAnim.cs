/*
 * Finds animated textures in an install's Texture, System and Maps packages and steps them frame
 * by frame. Texture classes are found by walking superclass links in System packages up to
 * Texture, and All and Find read each such export's AnimNext reference and frame rates into an
 * Entry. Packages, the class set and lookups are cached on first use. Callers run BeginFrame once
 * per render frame and then CurrentFrame per texture, which moves a per-path State along the
 * AnimNext chain at a rate bounded by the frame rates.
 */
using System.Globalization;
using UELib;
using UELib.Core;

namespace ZALMERA.UEScript;

public sealed class UETextureAnim
{
    private readonly string _root;
    private List<string>? _packages;
    private HashSet<string>? _textureClasses;
    private double _now;
    private int _frame;
    /// <summary>
    /// Each package file is opened once; a failed load is stored as null, so it is not retried and
    /// is listed only once in SkippedPackages.
    /// </summary>
    private readonly Dictionary<string, UnrealPackage?> _open = new(StringComparer.Ordinal);
    /// <summary>
    /// Find results per path, misses included as null, so each path scans the packages at most
    /// once.
    /// </summary>
    private readonly Dictionary<string, Entry?> _byPath = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> SkippedPackages = new();
    private readonly Dictionary<string, State> _states = new(StringComparer.OrdinalIgnoreCase);

    public UETextureAnim(string installRoot)
    {
        _root = installRoot ?? throw new ArgumentNullException(nameof(installRoot));
    }

    private List<string> Packages
    {
        get
        {
            if (_packages != null)
                return _packages;

            // Files are deduplicated and ordered by file name, which fixes the scan order: All
            // reports a repeated path from the first file, and Find stops at the first matching
            // file.
            List<string> files = UEInstallPath.PackageFiles(_root, new[] { "Textures", "System", "Maps" });
            return _packages = files
                .Distinct(StringComparer.Ordinal)
                .OrderBy(x => Path.GetFileName(x), StringComparer.Ordinal)
                .ToList();
        }
    }

    private HashSet<string> TextureClasses
    {
        get
        {
            if (_textureClasses != null)
                return _textureClasses;

            // Maps each class name to its direct superclass name; a class exported by two files
            // takes the later file's entry.
            Dictionary<string, string> superOf = new(StringComparer.Ordinal);
            foreach (string file in UEInstallPath.PackageFiles(_root, new[] { "System" })
                         .OrderBy(x => Path.GetFileName(x), StringComparer.Ordinal))
            {
                UnrealPackage? package = Open(file);
                if (package == null)
                    continue;

                foreach (UExportTableItem export in package.Exports)
                {
                    if (export.Object is not UClass cls)
                        continue;

                    string? superName = cls.Super?.Name.ToString();
                    if (!string.IsNullOrEmpty(superName))
                        superOf[export.ObjectName.ToString()] = superName;
                }
            }

            HashSet<string> classes = new(StringComparer.Ordinal);
            foreach (string name in superOf.Keys)
            {
                string current = name;
                // Walks up the super chain until it reaches Texture, and the step limit of one
                // more than the class count ends cyclic links. A class A whose super is B, whose
                // super is Texture, is added.
                for (int depth = 0; depth <= superOf.Count; depth++)
                {
                    if (current == "Texture")
                    {
                        classes.Add(name);
                        break;
                    }

                    if (!superOf.TryGetValue(current, out string? super))
                        break;
                    current = super;
                }
            }

            // Texture is added when it appears only as a superclass, since the loop above visits
            // keys only.
            if (superOf.ContainsKey("Texture") || superOf.ContainsValue("Texture"))
                classes.Add("Texture");

            return _textureClasses = classes;
        }
    }

    private UnrealPackage? Open(string pkgPath)
    {
        if (_open.TryGetValue(pkgPath, out UnrealPackage? package))
            return package;

        try
        {
            package = UnrealLoader.LoadPackage(pkgPath, FileAccess.Read);
            package.InitializePackage(UnrealPackage.InitFlags.All);
        }
        catch (Exception ex)
        {
            SkippedPackages.Add(Path.GetFileName(pkgPath) + ": " + ex.Message);
            package = null;
        }

        _open[pkgPath] = package;
        return package;
    }

    /// <summary>
    /// Yields an Entry only for textures with a non-zero AnimNext; missing objects or ones that
    /// fail to start deserializing give null.
    /// </summary>
    private Entry? EntryOf(UnrealPackage pkg, string pkgName, UExportTableItem exp, string path)
    {
        UObject? obj = exp.Object;
        if (obj == null)
            return null;

        try
        {
            obj.BeginDeserializing();
        }
        catch
        {
            return null;
        }

        // AnimNext holds a compact-index object reference: positive for an export, negative for an
        // import, zero for none. Only the first stored value is read.
        int nextRef = 0;
        foreach (KeyValuePair<int, byte[]> raw in obj.GetRawPropertyValueBytesAll("AnimNext"))
        {
            int position = 0;
            nextRef = ReadCompactIndex(raw.Value, ref position);
            break;
        }

        if (nextRef == 0)
            return null;

        Entry entry = new()
        {
            Path = path,
            Next = ObjectPathOfRef(pkg, pkgName, nextRef),
            MinS = obj.Properties?.Find("MinFrameRate")?.Value ?? "",
            MaxS = obj.Properties?.Find("MaxFrameRate")?.Value ?? ""
        };
        // Unparsable rate text leaves Min or Max at zero, while MinS and MaxS keep the raw text.
        float.TryParse(entry.MinS, NumberStyles.Float, CultureInfo.InvariantCulture, out entry.Min);
        float.TryParse(entry.MaxS, NumberStyles.Float, CultureInfo.InvariantCulture, out entry.Max);
        return entry;
    }

    public IEnumerable<Entry> All()
    {
        HashSet<string> classes = TextureClasses;
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (string file in Packages)
        {
            UnrealPackage? pkg = Open(file);
            if (pkg == null)
                continue;

            string pkgName = Path.GetFileNameWithoutExtension(file);
            foreach (UExportTableItem export in pkg.Exports)
            {
                if (!classes.Contains(export.ClassName?.ToString() ?? "Class"))
                    continue;

                string fullPath = UETextureSource.FullPathOf(pkgName, export);
                if (!seen.Add(fullPath))
                    continue;

                Entry? entry = EntryOf(pkg, pkgName, export, fullPath);
                if (entry != null)
                    yield return entry;
            }
        }
    }

    public static string Format(Entry e)
    {
        return $"{e.Path}\t{e.Next}\t{e.MinS}\t{e.MaxS}";
    }

    /// <summary>
    /// The package name is the text before the first dot, so Pkg.Group.Tex searches only files
    /// named Pkg. The result is cached even when null, so each path is resolved once.
    /// </summary>
    public Entry? Find(string uePath)
    {
        if (string.IsNullOrEmpty(uePath))
            return null;

        if (_byPath.TryGetValue(uePath, out Entry? cached))
            return cached;

        int dot = uePath.IndexOf('.');
        string packageName = dot > 0 ? uePath.Substring(0, dot) : uePath;
        Entry? result = null;
        bool found = false;
        HashSet<string> classes = TextureClasses;
        foreach (string file in Packages)
        {
            string pkgName = Path.GetFileNameWithoutExtension(file);
            if (!string.Equals(pkgName, packageName, StringComparison.OrdinalIgnoreCase))
                continue;

            UnrealPackage? pkg = Open(file);
            if (pkg == null)
                continue;

            foreach (UExportTableItem export in pkg.Exports)
            {
                if (!classes.Contains(export.ClassName?.ToString() ?? "Class"))
                    continue;

                string fullPath = UETextureSource.FullPathOf(pkgName, export);
                if (string.Equals(fullPath, uePath, StringComparison.OrdinalIgnoreCase))
                {
                    result = EntryOf(pkg, pkgName, export, fullPath);
                    found = true;
                    break;
                }
            }

            if (found)
                break;
        }

        _byPath[uePath] = result;
        return result;
    }

    /// <summary>
    /// Bit 7 of the first byte is the sign, bit 6 says more bytes follow, and bits 0 to 5 are the
    /// low value; up to four more bytes add 7 bits each while their bit 7 is set. For example, 0x45
    /// 0x02 gives 5 | (2 &lt;&lt; 6) = 133, and 0x81 gives -1.
    /// </summary>
    private static int ReadCompactIndex(byte[] b, ref int p)
    {
        byte first = b[p++];
        bool negative = (first & 0x80) != 0;
        int value = first & 0x3F;
        if ((first & 0x40) != 0)
        {
            int shift = 6;
            for (int i = 0; i < 4; i++)
            {
                int next = b[p++];
                value |= (next & 0x7F) << shift;
                shift += 7;
                if ((next & 0x80) == 0)
                    break;
            }
        }

        return negative ? -value : value;
    }

    /// <summary>
    /// Positive indices are 1-based exports; -1 maps to import 0, -2 to import 1, and an import's
    /// path joins its outer names from the outermost down.
    /// </summary>
    private static string ObjectPathOfRef(UnrealPackage pkg, string pkgName, int index)
    {
        if (index > 0)
            return UETextureSource.FullPathOf(pkgName, pkg.Exports[index - 1]);

        UImportTableItem import = pkg.Imports[-index - 1];
        List<string> parts = new();
        for (UObjectTableItem? item = import; item != null; item = item.Outer)
            parts.Add(item.ObjectName.ToString());

        parts.Reverse();
        return string.Join(".", parts);
    }

    public bool IsAnimated(string path)
    {
        return Find(path) != null;
    }

    /// <summary>
    /// Call once per render frame before CurrentFrame; the counter limits each path to one advance
    /// per frame.
    /// </summary>
    public void BeginFrame(double wallSeconds)
    {
        _frame++;
        _now = wallSeconds;
    }

    public string CurrentFrame(string path)
    {
        Entry? entry = Find(path);
        if (entry == null)
            return path;

        if (!_states.TryGetValue(path, out State? state))
            _states[path] = state = new State { Current = path };

        // Repeat calls within a frame, an unchanged clock, or a cadence that is not yet due all
        // return the current frame with no advance.
        if (state.LastFrame == _frame)
            return state.Current;
        state.LastFrame = _frame;

        if (_now == state.LastTime)
            return state.Current;
        if (!state.Cadence.Due(_now))
            return state.Current;

        // On the first due call LastTime is negative infinity, so delta is infinite; with rates
        // set, this advances once and caps the accumulator at maxPeriod.
        float delta = (float)(_now - state.LastTime);
        state.LastTime = _now;

        // A zero Max, whether set or unparsable, advances one frame on every due call.
        if (entry.Max == 0f)
        {
            Advance(state, path);
        }
        else
        {
            // Rates are clamped to 0.1 through 100 per second; Min 5 and Max 20 give minPeriod
            // 0.05 and maxPeriod 0.2 seconds.
            float maxRate = entry.Max < 0.1f ? 0.1f : entry.Max >= 100f ? 100f : entry.Max;
            float minRate = entry.Min < 0.1f ? 0.1f : entry.Min >= 100f ? 100f : entry.Min;
            float minPeriod = (float)(1d / maxRate);
            float maxPeriod = (float)(1d / minRate);

            // Elapsed time builds up until it reaches minPeriod, then one frame advances. With the
            // periods above, 0.03 and then 0.03 seconds advance on the second call and reset to
            // zero; a 0.5 second gap advances once and keeps 0.3, capped to 0.2.
            double accumulated = (double)delta + state.Accumulator;
            state.Accumulator = (float)accumulated;
            if (accumulated >= minPeriod)
            {
                Advance(state, path);
                if (accumulated < maxPeriod)
                {
                    state.Accumulator = 0f;
                }
                else
                {
                    double rest = (double)state.Accumulator - maxPeriod;
                    state.Accumulator = (float)rest;
                    if (rest > maxPeriod)
                        state.Accumulator = maxPeriod;
                }
            }
        }

        return state.Current;
    }

    /// <summary>
    /// Stops at a missing entry, an empty Next or a return to head, so A to B to C to A gives 3. A
    /// loop that skips head runs to the 256-step limit and gives 257.
    /// </summary>
    public int ChainLength(string head)
    {
        int length = 1;
        string current = head;
        for (int i = 0; i < 256; i++)
        {
            Entry? entry = Find(current);
            if (entry == null || string.IsNullOrEmpty(entry.Next))
                break;

            current = entry.Next;
            if (string.Equals(current, head, StringComparison.OrdinalIgnoreCase))
                break;

            length++;
        }

        return length;
    }

    /// <summary>
    /// Follows Next k times and stops at the chain end without wrapping, so a k of zero returns
    /// head.
    /// </summary>
    public string ChainAt(string head, int k)
    {
        string current = head;
        for (int i = 0; i < k; i++)
        {
            Entry? entry = Find(current);
            if (entry == null || string.IsNullOrEmpty(entry.Next))
                break;

            current = entry.Next;
        }

        return current;
    }

    /// <summary>
    /// Moves to Next, or back to head when the current frame has no entry or no Next, so a chain
    /// that ends restarts.
    /// </summary>
    private void Advance(State st, string head)
    {
        Entry? entry = Find(st.Current);
        st.Current = entry != null && !string.IsNullOrEmpty(entry.Next) ? entry.Next : head;
    }

    public sealed class Entry
    {
        public string Path = "";
        public string Next = "";
        public string MinS = "";
        public string MaxS = "";
        public float Min;
        public float Max;
    }

    private sealed class State
    {
        public string Current = "";
        public float Accumulator;
        public RenderCadence Cadence;
        public int LastFrame = -1;
        public double LastTime = double.NegativeInfinity;
    }
}
