/*
 * Keeps runtime fire and water textures animated and ready to upload. The constructor indexes each
 * definition twice, by its full path (fire: path, else name) and by its leaf name. Fire and Wet
 * resolve a reference and build a live Entry on first request, with the palette already in RGBA,
 * then run one first step. TickAll advances only entries used this frame or the last. Upload turns
 * each changed mip into RGBA and bumps Version, and the caller checks Changed, uploads Rgba and
 * calls MarkUploaded. Each reason a texture cannot be built is recorded once in Problems, under a
 * key that removes duplicates.
 */
using ZALMERA.UEScript;

namespace HPEngine.ProcTex;

/// <summary>
/// Owns runtime fire/water animation entries: creates them on first use, ticks the ones in use and converts each new
/// mip into RGBA for upload.
/// </summary>
public sealed class ProcTextures
{
    /// <summary>
    /// Fire lookups use the default case-sensitive string comparer, whereas the three wet
    /// dictionaries below ignore case.
    /// </summary>
    readonly Dictionary<string, UEProceduralTextureData.Fire> _fireDefs = new(); // path(or name) → definition
    /// <summary>
    /// Leaf name maps to every definition carrying that Name, in input order; more than one entry
    /// is what makes a leaf ambiguous in ResolveFire.
    /// </summary>
    readonly Dictionary<string, List<UEProceduralTextureData.Fire>> _fireByLeaf = new();
    /// <summary>
    /// Keyed by the key ResolveFire returns, so a path reference and a leaf reference to the same
    /// definition share one entry.
    /// </summary>
    readonly Dictionary<string, Entry> _fireLive = new();

    /// <summary>
    /// Only wet definitions with a non-empty Path are kept, because the path is both the lookup key
    /// and the live key.
    /// </summary>
    readonly Dictionary<string, UEProceduralTextureData.Wet> _wetDefs = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<UEProceduralTextureData.Wet>> _wetByLeaf = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Entry> _wetLive = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys already passed to Stop; the "ring" key is shared by Fire and Wet, so the unseeded-ring
    /// message appears at most once overall.
    /// </summary>
    readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    /// <summary>STOP messages, each once, in order.</summary>
    public readonly List<string> Problems = new();

    /// <summary>Core <c>sparkRandom</c>'s ring (default <see cref="FractalRandom.Shared"/>).</summary>
    readonly FractalRandom _ring;

    /// <summary>
    /// Counted in Step, including the first step each entry gets when it is created.
    /// </summary>
    public int WetTicksTotal;
    public int FireTicksTotal;
    /// <summary>Resident entries; liveness is refreshed by <see cref="Fire"/>, <see cref="MarkFireUsed"/>, or <see cref="Wet"/>.</summary>
    public int FireLive => _fireLive.Count;
    public int WetLive => _wetLive.Count;

    /// <summary>
    /// A later definition with the same key replaces the earlier one in _fireDefs, but both stay in
    /// the leaf list. For example, two fires with empty Path and Name "Flame" leave the second in
    /// _fireDefs["Flame"] and both in _fireByLeaf["Flame"].
    /// </summary>
    public ProcTextures(IEnumerable<UEProceduralTextureData.Fire>? fires, IEnumerable<UEProceduralTextureData.Wet>? wets, FractalRandom? ring = null)
    {
        _ring = ring ?? FractalRandom.Shared;
        if (fires is not null)
            foreach (var d in fires)
            {
                if (d is null || d.Name is null) continue;
                var key = string.IsNullOrEmpty(d.Path) ? d.Name : d.Path!;
                _fireDefs[key] = d;
                if (!_fireByLeaf.TryGetValue(d.Name, out var list)) { list = new(); _fireByLeaf[d.Name] = list; }
                list.Add(d);
            }
        if (wets is not null)
            foreach (var w in wets)
            {
                if (w is null || string.IsNullOrEmpty(w.Path)) continue;
                _wetDefs[w.Path!] = w;
                // Wet definitions without a source mip stay in _wetDefs, so IsWetCarrier and
                // WetSize still report them and Wet can stop with a message. They are left out of
                // the leaf index.
                if (w.SourceMip0 is null || w.SourceMip0.Length == 0) continue; // nothing to animate
                // The leaf is the text after the last dot: "Pkg.Group.Water" gives "Water", and a
                // path without a dot is its own leaf.
                var leaf = w.Path!.LastIndexOf('.') is var dot && dot >= 0 ? w.Path!.Substring(dot + 1) : w.Path!;
                if (!_wetByLeaf.TryGetValue(leaf, out var list)) { list = new(); _wetByLeaf[leaf] = list; }
                list.Add(w);
            }
    }

    /// <summary>
    /// Adds the message only the first time its key is seen. Callers still return null themselves.
    /// </summary>
    void Stop(string once, string message) { if (_reported.Add(once)) Problems.Add(message); }

    /// <summary>
    /// A null array counts as equal to an empty one, because only lengths are compared before the
    /// byte-by-byte loops.
    /// </summary>
    static bool SameContent(UEProceduralTextureData.Fire a, UEProceduralTextureData.Fire b)
    {
        if (a.USize != b.USize || a.VSize != b.VSize) return false;
        if (a.RenderHeat != b.RenderHeat || a.SparksLimit != b.SparksLimit || a.PrimeCount != b.PrimeCount || a.Rising != b.Rising) return false;
        if (a.SparkCount != b.SparkCount || a.FxFrequency != b.FxFrequency || a.MinFrameRate != b.MinFrameRate || a.MaxFrameRate != b.MaxFrameRate) return false;
        if (a.MipZeroR != b.MipZeroR || a.MipZeroG != b.MipZeroG || a.MipZeroB != b.MipZeroB) return false;
        if ((a.Sparks?.Length ?? 0) != (b.Sparks?.Length ?? 0)) return false;
        if (a.Sparks is not null) for (int i = 0; i < a.Sparks.Length; i++) if (a.Sparks![i] != b.Sparks![i]) return false;
        if ((a.Palette?.Length ?? 0) != (b.Palette?.Length ?? 0)) return false;
        if (a.Palette is not null) for (int i = 0; i < a.Palette.Length; i++) if (a.Palette![i] != b.Palette![i]) return false;
        return true;
    }

    /// <summary>A texture named by its full path, else by leaf. Ambiguous leaf + different content → STOP (null).</summary>
    UEProceduralTextureData.Fire? ResolveFire(string refName, out string key)
    {
        key = null!;
        // An exact key match wins before any leaf lookup.
        if (_fireDefs.TryGetValue(refName, out var d)) { key = refName; return d; }
        var dot = refName.LastIndexOf('.'); var leaf = dot >= 0 ? refName.Substring(dot + 1) : refName;
        // An unknown leaf returns null without a Stop, so missing references stay silent.
        if (!_fireByLeaf.TryGetValue(leaf, out var list) || list.Count == 0) return null;
        // Several definitions under one leaf are accepted when all match the first in content;
        // then the first is used.
        for (int i = 1; i < list.Count; i++)
            if (!SameContent(list[0], list[i]))
            { Stop("fireleaf:" + leaf, $"[FireTex] STOP: leaf '{leaf}' belongs to {list.Count} different textures " +
                "with DIFFERENT content. A full-path reference is required — choosing the «first» would set the effect's look by package load order."); return null; }
        // With a null or empty Path the leaf becomes the live key.
        key = string.IsNullOrEmpty(list[0].Path) ? leaf : list[0].Path!;
        return list[0];
    }

    /// <summary>
    /// A resident fire texture by reference (path preferred, leaf fallback). Check <see cref="Entry.Changed"/>, upload
    /// it, then call <see cref="Entry.MarkUploaded"/>; call <see cref="MarkFireUsed"/> for drawn frames.
    /// </summary>
    public Entry? Fire(string refName, int frame, double nowSeconds)
    {
        if (string.IsNullOrEmpty(refName)) return null;
        var def = ResolveFire(refName, out var key);
        if (def is null) return null;
        if (_fireLive.TryGetValue(key, out var live)) { live.UsedFrame = frame; return live; }

        // The palette must hold 256 RGB triples (768 bytes); any bytes beyond that are ignored.
        if (def.Palette is null || def.Palette.Length < 768)
        { Stop("firepal:" + key, $"[FireTex] STOP: '{key}' — palette {def.Palette?.Length ?? 0} bytes < 768; no fire"); return null; }

        FireTexture fire;
        try
        {
            // RenderHeat and FxFrequency are cast to byte directly, while PrimeCount is clamped to
            // 0..255 first.
            fire = new FireTexture(def.USize, def.VSize, (byte)def.RenderHeat, def.Rising, def.SparksLimit, def.Sparks ?? System.Array.Empty<byte>(), (byte)def.FxFrequency)
            { MinFrameRate = def.MinFrameRate, MaxFrameRate = def.MaxFrameRate, PrimeCount = (byte)Math.Clamp(def.PrimeCount, 0, 255) };
        }
        catch (ArgumentException ex)
        { Stop("firector:" + key, $"[FireTex] STOP: '{key}' — Core FireTexture refused: {ex.Message}"); return null; }

        // An unseeded ring is only reported; the entry is still built and ticked.
        if (!_ring.Seeded)
            Stop("ring", "[ProcTex] STOP: the procedural-texture RNG ring is not seeded (HPEngineProgram seeds FractalRandom.Shared) — sparks/drops would run on a zero ring");

        var life = new byte[256 * 4];
        for (int i = 0; i < 256; i++)
        {
            var r = def.Palette[i * 3]; var g = def.Palette[i * 3 + 1]; var b = def.Palette[i * 3 + 2];
            // Alpha is the brightest channel, so (200,80,10) gets alpha 200 and pure black is
            // fully transparent.
            life[i * 4 + 0] = r; life[i * 4 + 1] = g; life[i * 4 + 2] = b; life[i * 4 + 3] = Math.Max(r, Math.Max(g, b));
        }
        live = new Entry { Key = key, Width = def.USize, Height = def.VSize, Fire = fire, PaletteRgba = life,
            Rgba = new byte[def.USize * def.VSize * 4] };
        live.LastTime = nowSeconds;
        // The zero-dt step produces the first mip and raises Version to 1, so Changed is already
        // true for a fresh entry.
        Step(live, 0, frame); // first content
        live.UsedFrame = frame;
        // Stored only after every check passed. A failed build is retried on each call, but Stop
        // keeps its message single.
        _fireLive[key] = live;
        return live;
    }

    /// <summary>Keeps a referenced Fire live for this frame; null and absent/unresolved references are intentional no-ops.</summary>
    public void MarkFireUsed(string refName, int frame)
    { if (!string.IsNullOrEmpty(refName) && ResolveFire(refName, out var key) is not null && key is not null && _fireLive.TryGetValue(key, out var e)) e.UsedFrame = frame; }

    /// <summary>A PATH that names a <c>FireTexture</c> definition.</summary>
    public bool IsFire(string uePath) => !string.IsNullOrEmpty(uePath) && _fireDefs.ContainsKey(uePath);

    /// <summary>A PATH that names a WetTexture definition (resident even with a missing source).</summary>
    public bool IsWetCarrier(string uePath) => !string.IsNullOrEmpty(uePath) && _wetDefs.ContainsKey(uePath);

    /// <summary>A leaf naming WetTexture carrier packages: its definition path when exactly one exists, null (STOP stamp) when several do.</summary>
    public string? WetCarrierByLeaf(string leaf)
    {
        if (string.IsNullOrEmpty(leaf) || !_wetByLeaf.TryGetValue(leaf, out var l)) return null;
        // Carriers without a source mip were never added to the leaf index, so only animatable
        // carriers count here.
        if (l.Count == 1) return l[0].Path;
        Stop("leaf:" + leaf, $"[Wet] STOP: leaf '{leaf}' belongs to {l.Count} WetTexture carriers — a full path is required");
        return null;
    }

    /// <summary>A wet texture's USize/VSize from its shipped declaration.</summary>
    public bool WetSize(string uePath, out int w, out int h)
    { w = h = 0; if (string.IsNullOrEmpty(uePath) || !_wetDefs.TryGetValue(uePath, out var d)) return false; w = d.W; h = d.H; return true; }

    /// <summary>
    /// A resident water texture by its full path, animated over its source texture's mip 0.
    /// </summary>
    public Entry? Wet(string uePath, int frame, double nowSeconds)
    {
        // Wet has no leaf fallback: the full path must match, ignoring case.
        if (string.IsNullOrEmpty(uePath) || !_wetDefs.TryGetValue(uePath, out var def)) return null;
        if (_wetLive.TryGetValue(uePath, out var live)) { live.UsedFrame = frame; return live; }
        // The path itself is the Stop key, so only the first of this method's path-keyed messages
        // appears for a given path.
        if (def.SourceMip0 is null || def.SourceMip0.Length == 0)
        { Stop(uePath, $"[Wet] STOP: '{uePath}' — source '{def.SourceMissing}' is missing from the shipped data; no water (not used in the campaign)"); return null; }
        if (def.SourcePalette is null || def.SourcePalette.Length < 768)
        { Stop(uePath, $"[Wet] STOP: '{uePath}' — source palette {def.SourcePalette?.Length ?? 0} bytes < 768; no water"); return null; }

        var water = new WaterTexture(def.W, def.H)
        {
            DropType = (byte)def.DropType, WaveAmp = (byte)def.WaveAmp,
            FX_Frequency = (byte)def.FxFrequency, FX_Phase = (byte)def.FxPhase, FX_Amplitude = (byte)def.FxAmplitude,
            FX_Speed = (byte)def.FxSpeed, FX_Radius = (byte)def.FxRadius, FX_Size = (byte)def.FxSize, FX_Depth = (byte)def.FxDepth, FX_Time = (byte)def.FxTime,
            NumDrops = def.NumDrops, MinFrameRate = def.MinFrameRate, MaxFrameRate = def.MaxFrameRate, PrimeCount = (byte)def.PrimeCount,
            SourceMip0 = def.SourceMip0, SourceUBits = (byte)def.SourceUBits, SourceVBits = (byte)def.SourceVBits,
        };
        var decl = def.Drops ?? System.Array.Empty<byte>();
        // Declared drops are copied up to the shorter of the two lengths; slots beyond a short
        // declaration keep their initial values.
        System.Array.Copy(decl, water.Drops, Math.Min(decl.Length, water.Drops.Length));
        water.PostLoad();
        // PostLoad can clear SourceMip0, so the source is checked again after it runs.
        if (water.SourceMip0 is null)
        { Stop(uePath, $"[Wet] STOP: '{uePath}' {def.W}x{def.H} — source '{def.SourcePath}' {def.SourceW}x{def.SourceH} is larger; shipped clears SourceTexture (UWetTexture::PostLoad), no water"); return null; }
        if (!_ring.Seeded)
            Stop("ring", "[ProcTex] STOP: the procedural-texture RNG ring is not seeded (HPEngineProgram seeds FractalRandom.Shared) — sparks/drops would run on a zero ring");

        var life = new byte[256 * 4];
        for (int i = 0; i < 256; i++)
        {
            var o = i * 3; life[i * 4 + 0] = def.SourcePalette[o]; life[i * 4 + 1] = def.SourcePalette[o + 1]; life[i * 4 + 2] = def.SourcePalette[o + 2];
            // Palette index 0 is transparent and every other index opaque.
            life[i * 4 + 3] = (byte)(i == 0 ? 0 : 255);
        }
        live = new Entry { Key = uePath, Width = def.W, Height = def.H, Water = water, PaletteRgba = life,
            Rgba = new byte[def.W * def.H * 4] };
        live.LastTime = nowSeconds;
        Step(live, 0, frame);
        live.UsedFrame = frame;
        _wetLive[uePath] = live;
        return live;
    }

    /// <summary>Keeps a cached or drawn water entry live for this frame.</summary>
    public void MarkWetUsed(string uePath, int frame)
    { if (!string.IsNullOrEmpty(uePath) && _wetLive.TryGetValue(uePath, out var e)) e.UsedFrame = frame; }

    public void TickAll(int frame, double nowSeconds)
    {
        // Fires tick before water, and every entry is handed the same ring.
        foreach (var e in _fireLive.Values) TickOne(e, frame, nowSeconds);
        foreach (var e in _wetLive.Values) TickOne(e, frame, nowSeconds);
    }

    void TickOne(Entry e, int frame, double nowSeconds)
    {
        // Used at frame 10, an entry ticks at frame 11 but not at 12. Idle entries stay resident
        // and are simply skipped.
        if (frame - e.UsedFrame > 1) return; // only entries used this frame or the last
        // The creation step sets TickedFrame, so an entry is not ticked again in the frame it was
        // built.
        if (e.TickedFrame == frame || nowSeconds == e.LastTime) return; // once per frame, or a paused clock
        // LastTime moves only when a step runs, so the next dt covers all the time the cadence
        // skipped.
        if (!e.Cadence.Due(nowSeconds)) return;
        float dt = (float)(nowSeconds - e.LastTime); e.LastTime = nowSeconds;
        Step(e, dt, frame);
    }

    void Step(Entry e, float dt, int frame)
    {
        // Fire takes precedence; an entry without a fire is treated as water.
        if (e.Fire is not null) { e.Fire.Tick(dt, _ring); FireTicksTotal++; }
        else { e.Water!.Tick(dt, _ring); WetTicksTotal++; }
        e.Ticks++; e.TickedFrame = frame;
        Upload(e);
    }

    /// <summary>Converts a changed mip through the palette into <see cref="Entry.Rgba"/> and bumps the version.</summary>
    static void Upload(Entry e)
    {
        var mip = e.Mip;
        // An unchanged mip leaves Version alone, so Changed stays false and nothing is converted
        // again.
        if (e.LastMip is not null && mip.AsSpan().SequenceEqual(e.LastMip)) return; // same mip: nothing new
        // Allocated on the first upload with the mip's length and reused afterwards.
        e.LastMip ??= new byte[mip.Length];
        Buffer.BlockCopy(mip, 0, e.LastMip, 0, mip.Length);
        var pal = e.PaletteRgba; var rgba = e.Rgba;
        for (int i = 0; i < mip.Length; i++)
        {
            // Each mip byte picks a 4-byte palette slot: byte 5 reads pal[20..23] into pixel i.
            int s = mip[i] * 4, o = i * 4;
            rgba[o] = pal[s]; rgba[o + 1] = pal[s + 1]; rgba[o + 2] = pal[s + 2]; rgba[o + 3] = pal[s + 3];
        }
        e.Version++;
    }

    /// <summary>
    /// Builds a one-line summary of live counts and tick totals, then "key=ticks/phPhase" for each
    /// live water entry.
    /// </summary>
    public string Journal()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("fire live=").Append(_fireLive.Count).Append(" ticks=").Append(FireTicksTotal);
        sb.Append(" | wet live=").Append(_wetLive.Count).Append(" ticks=").Append(WetTicksTotal);
        foreach (var e in _wetLive.Values) sb.Append(' ').Append(e.Key).Append('=').Append(e.Ticks).Append("/ph").Append(e.Water!.GlobalPhase);
        return sb.ToString();
    }

    public sealed class Entry
    {
        public string Key;
        public int Width, Height;
        /// <summary>Resolved mip-0 RGBA, <c>Width*Height*4</c>. The upload source.</summary>
        public byte[] Rgba;
        /// <summary>
        /// Raised by Upload for each new mip; UploadedVersion lags it until MarkUploaded copies it
        /// across.
        /// </summary>
        public int Version;
        public int UploadedVersion;
        public int Ticks;
        /// <summary>
        /// The last frame the entry was requested or marked used; TickOne compares it with the
        /// current frame.
        /// </summary>
        internal int UsedFrame;
        /// <summary>
        /// The frame of the last step, which stops a second step in the same frame.
        /// </summary>
        internal int TickedFrame;
        /// <summary>
        /// Clock time of the last step; it supplies dt and detects a paused clock.
        /// </summary>
        internal double LastTime;
        internal RenderCadence Cadence;
        internal byte[]? LastMip;
        internal byte[] PaletteRgba;

        /// <summary>True once per new mip since <see cref="MarkUploaded"/> — the upload consumer's only decision.</summary>
        public bool Changed => Version != UploadedVersion;
        public void MarkUploaded() { UploadedVersion = Version; }
        public FireTexture? Fire { get; internal set; }
        public WaterTexture? Water { get; internal set; }
        /// <summary>
        /// The fire's mip when a fire is present, otherwise the water's.
        /// </summary>
        internal byte[] Mip => Fire?.Mip0 ?? Water!.Mip0;
    }
}
