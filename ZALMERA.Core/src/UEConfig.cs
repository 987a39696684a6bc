using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZALMERA.Core;

namespace ZALMERA.UEScript
{
    /// <summary>
    /// Layered ini access. A read answers from the saved overlay first,
    /// then from the scope's ini, then (System scope only) from the
    /// engine's native class defaults. Writes go to the overlay and to the
    /// bound store.
    /// </summary>
    public sealed class UEConfig
    {
        public const string ScopeSystem = "System";
        public const string ScopeUser = "User";

        private readonly UEIniFile _system;
        private readonly UEIniFile _user;
        private IStore _store;

        public const string ViewportRef = "Engine.Engine.ViewportManager";
        public const string AudioDeviceRef = "Engine.Engine.AudioDevice";

        internal string InstallSystemDir;

        /// <summary>The launcher's own settings section.</summary>
        public const string HPEngineSection = "HPEngine";

        /// <summary>
        /// GPU motion smoothing in the replacement 3D path. On unless the
        /// value is "False".
        /// </summary>
        public const string SmoothMotionKey = "SmoothMotion";

        /// <summary>
        /// Maximum anisotropic filtering the renderer requests per texture
        /// sampler.
        /// </summary>
        public const string AnisotropyKey = "Anisotropy";
        public const string UIScaleStepKey = "UIScaleStep";

        /// <summary>
        /// Replacement 3D rendering mode; VisualModeOriginal selects the
        /// original mode.
        /// </summary>
        public const string VisualModeKey = "VisualMode";
        public const string VisualModeOriginal = "Original";

        /// <summary>
        /// An in-memory store seeded with the given entries. Writes are only
        /// recorded; nothing survives the process.
        /// </summary>
        public static IStore SeededMemory(params (string scope, string section, string key, string value)[] seed) => new MemoryStore(seed);

        private readonly Dictionary<string, string> _overlay = new(UEPropNameComparer.Instance);

        public UEConfig(UEIniFile system, UEIniFile user, IStore store = null)
        {
            _system = system;
            _user = user;
            // A memory store by default lets Set work before BindStore is called.
            _store = store ?? new MemoryStore();
        }

        /// <summary>
        /// Attach the persistent store and, unless told otherwise, load its
        /// saved entries into the overlay.
        /// </summary>
        public void BindStore(IStore store, bool restoreSaved = true)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            // FileStore learns the entries already on disk only from Load. If saved values are not
            // restored, its next Save rewrites the file from just the entries it holds.
            if (!restoreSaved) return;
            // Saved entries overwrite overlay entries under the same key. Other overlay entries
            // are kept.
            foreach (var (scope, section, key, value) in _store.Load())
                _overlay[Key(scope, section, key)] = value;
        }

        /// <summary>
        /// Brightness from the viewport section. No fallback: a missing or
        /// non-numeric value is a hard failure that names the key.
        /// </summary>
        public float Brightness
        {
            get
            {
                string section = ResolveSection(ScopeSystem, ViewportRef);
                string raw = Get(ScopeSystem, section, "Brightness");
                // An empty overlay value also fails the parse and throws.
                if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    throw new InvalidDataException($"[{section}] Brightness is missing or not a number ('{raw}') in both the install ini and the saved settings");
                return v;
            }
        }

        /// <summary>Raw text of TextureDetail in the viewport section.</summary>
        public string TextureDetail => Get(ScopeSystem, ResolveSection(ScopeSystem, ViewportRef), "TextureDetail");

        /// <summary>Raw text of SkinDetail in the viewport section.</summary>
        public string SkinDetail => Get(ScopeSystem, ResolveSection(ScopeSystem, ViewportRef), "SkinDetail");

        /// Test seam: copy the overlay and store binding so a test can
        /// restore them afterwards.
        internal (Dictionary<string, string> Overlay, IStore Store) SnapshotForTest()
            => (new Dictionary<string, string>(_overlay, UEPropNameComparer.Instance), _store);

        internal void RestoreForTest((Dictionary<string, string> Overlay, IStore Store) s)
        {
            _overlay.Clear();
            // Entries are copied into the existing dictionary so its comparer is kept.
            foreach (var kv in s.Overlay) _overlay[kv.Key] = kv.Value;
            _store = s.Store;
        }

        /// <summary>
        /// Whether the overlay holds a value for this (scope, section, key).
        /// </summary>
        public bool HasOverlay(string scope, string section, string key)
            => _overlay.ContainsKey(Key(scope, section, key));

        /// <summary>
        /// Parts are joined with a NUL separator so different splits can't collide: ("System", "A",
        /// "B") gives "System\0A\0B". Prefix matching in Section and Reset depends on this
        /// separator.
        /// </summary>
        private static string Key(string scope, string section, string key)
            => scope + "\0" + section + "\0" + key;

        private UEIniFile Source(string scope)
            => string.Equals(scope, ScopeUser, StringComparison.OrdinalIgnoreCase) ? _user : _system;

        /// <summary>
        /// Resolve a "Section.Key" reference to the section name stored
        /// under it. Throws when the reference has no section part or the
        /// key holds no name.
        /// </summary>
        public string ResolveSection(string scope, string classRef)
        {
            // The split is at the last dot: "Engine.Engine.ViewportManager" gives section
            // "Engine.Engine" and key "ViewportManager". Null, no dot or a leading dot all give
            // dot <= 0.
            int dot = classRef?.LastIndexOf('.') ?? -1;
            if (dot <= 0)
                throw new InvalidDataException(
                    $"ini:{classRef} — ResolveName: no pointer section (shipped: Unrecognized class)");
            string pkg = classRef.Substring(0, dot);
            string cls = classRef.Substring(dot + 1);
            // This goes through Get, so a saved overlay value can redirect the pointer.
            string name = Get(scope, pkg, cls);
            if (string.IsNullOrEmpty(name))
                throw new InvalidDataException(
                    $"ini:{classRef} — ResolveName: [{pkg}] has no {cls} (shipped: Unrecognized class)");
            return name;
        }

        /// <summary>Music master volume in [0,1]: the stored byte value / 255.</summary>
        public float MusicMaster => ByteSetting("MusicVolume", 128f);

        /// <summary>SFX master volume in [0,1]: the stored byte value / 255.</summary>
        public float SoundMaster => ByteSetting("SoundVolume", 200f);

        private float ByteSetting(string key, float shippedDefault)
        {
            string r = Get(ScopeSystem, ResolveSection(ScopeSystem, AudioDeviceRef), key);
            if (string.IsNullOrEmpty(r)) throw new KeyNotFoundException(
                $"config: [{ResolveSection(ScopeSystem, AudioDeviceRef)}] {key} is missing — nowhere to take the master volume from");
            // A present but non-numeric value falls back to the shipped default. For example, 128
            // / 255 is about 0.502 and 200 / 255 is about 0.784. A missing or empty value throws
            // instead.
            return (float.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : shippedDefault) / 255f;
        }

        /// <summary>
        /// Lookup order: the saved overlay first, then the scope's ini,
        /// then, for the System scope only, the engine's own native-class
        /// defaults.
        /// </summary>
        public string Get(string scope, string section, string key)
        {
            UECoreOwner.Check("UEConfig.Get");
            // An overlay entry wins even when it is empty, so a saved "" hides the ini value.
            if (_overlay.TryGetValue(Key(scope, section, key), out string overlay)) return overlay;
            // Any scope other than User, ignoring case, reads the system ini.
            string fromIni = Source(scope)?.Get(section, key);
            if (fromIni != null) return fromIni;
            // Native defaults apply only to the System scope. A User miss returns null.
            return string.Equals(scope, ScopeSystem, StringComparison.OrdinalIgnoreCase)
                && UENativeClassDefaults.TryGet(section, key, out string nativeDefault)
                    ? nativeDefault : null;
        }

        /// <summary>
        /// Every key in a section across both the ini and the overlay.
        /// Overlay values win; pairs unique to the overlay are appended.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Section(string scope, string section)
        {
            var seen = new HashSet<string>(UEPropNameComparer.Instance);
            foreach (var kv in Source(scope)?.Section(section) ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                seen.Add(kv.Key);
                // Values go through Get so that an overlay value replaces the ini value for the
                // same key.
                yield return new KeyValuePair<string, string>(kv.Key, Get(scope, section, kv.Key));
            }
            // The prefix ends in the separator, so section "View" does not match entries of
            // section "ViewportX".
            string prefix = Key(scope, section, "");
            foreach (var kv in _overlay)
                if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    string k = kv.Key.Substring(prefix.Length);
                    // Appends keys that exist only in the overlay. Keys already yielded from the
                    // ini are skipped.
                    if (!seen.Contains(k)) yield return new KeyValuePair<string, string>(k, kv.Value);
                }
        }

        /// <summary>
        /// Plain read from the overlay or the scope's ini, without native
        /// defaults.
        /// </summary>
        public bool TryGetIni(string scope, string section, string key, out string value)
        {
            if (_overlay.TryGetValue(Key(scope, section, key), out value)) return true;
            value = Source(scope)?.Get(section, key);
            return value != null;
        }

        public static UEConfig Global { get; internal set; }

        /// <summary>
        /// A missing key leaves smoothing on. Only "False", ignoring case, turns it off.
        /// </summary>
        public bool SmoothMotion => !string.Equals(
            Get(ScopeSystem, HPEngineSection, SmoothMotionKey), "False", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The launch-chosen anisotropic sampler ceiling. Missing or
        /// unparsable gives 16; 1 or less gives 0; other values are capped
        /// at 16.
        /// </summary>
        public int Anisotropy
        {
            get
            {
                string value = Get(ScopeSystem, HPEngineSection, AnisotropyKey);
                // Parsing uses the current culture. For example, "8" gives 8, "32" gives 16, "1"
                // or "-4" gives 0, and "abc" or a missing value gives 16.
                return int.TryParse(value, out int n)
                    ? (n > 1 ? Math.Min(n, 16) : 0)
                    : 16;
            }
        }

        /// <summary>Stored UI scale step: -1, 1, or 0 for anything else.</summary>
        public int UIScaleStep
        {
            get
            {
                string v = Get(ScopeSystem, HPEngineSection, UIScaleStepKey);
                // Matching is exact text, so " 1" or "+1" gives 0.
                return v switch { "-1" => -1, "1" => 1, _ => 0 };
            }
        }

        /// <summary>
        /// The base is one step per 480 lines, at least 1, and the result is never below 1. For
        /// example, 1080 with step 0 gives 2, 1440 with step -1 gives 2, and 400 with step -1 gives
        /// 1.
        /// </summary>
        public static int UIScaleFor(int screenHeight, int step)
            => Math.Max(1, Math.Max(1, screenHeight / 480) + step);

        /// <summary>True only for an explicit Original replacement 3D mode.</summary>
        public bool VisualModeIsOriginal => string.Equals(
            Get(ScopeSystem, HPEngineSection, VisualModeKey), VisualModeOriginal, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Erase an entry from the overlay and the store — or, with key
        /// null, the whole section.
        /// </summary>
        public void Reset(string scope, string section, string key = null)
        {
            // With key null, the prefix ends in the separator and matches the whole section. With
            // a key, the full composite key must match exactly.
            string prefix = Key(scope, section, key ?? "");
            // Matches are collected first because removing from the dictionary while enumerating
            // its keys throws.
            var doomed = new List<string>();
            foreach (string k in _overlay.Keys)
                if (key == null ? k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                : string.Equals(k, prefix, StringComparison.OrdinalIgnoreCase))
                    doomed.Add(k);
            foreach (string k in doomed) _overlay.Remove(k);
            // The store is told to remove even when the overlay held nothing.
            _store.Remove(scope, section, key);
        }

        /// <summary>
        /// Compare-then-skip: a write is stored only when the value actually
        /// changes (ASCII case-insensitive).
        /// </summary>
        public void Set(string scope, string section, string key, string value)
        {
            // The comparison uses overlay or ini only, never native defaults, so writing a value
            // equal to a native default is still stored. A null value is treated as "", and a key
            // with no current value is always written.
            if (TryGetIni(scope, section, key, out string old) && WcsicmpEq(old, value ?? "")) return;
            _overlay[Key(scope, section, key)] = value ?? "";
            _store.Save(scope, section, key, value ?? "");
        }

        /// <summary>
        /// Only ASCII A-Z are folded, so "ABC" equals "abc" but "É" and "é" differ. The lengths
        /// must match first.
        /// </summary>
        private static bool WcsicmpEq(string a, string b)
        {
            if (a.Length != b.Length) return false;
            for (int k = 0; k < a.Length; k++)
            {
                char x = a[k], y = b[k];
                if (x >= 'A' && x <= 'Z') x = (char)(x + 32);
                if (y >= 'A' && y <= 'Z') y = (char)(y + 32);
                if (x != y) return false;
            }
            return true;
        }

        /// <summary>Test store: records what the engine wrote, persists nothing.</summary>
        private sealed class MemoryStore : IStore
        {
            private readonly (string scope, string section, string key, string value)[] _seed;
            /// <summary>
            /// Each entry records one call, such as "System:HPEngine.Anisotropy=8".
            /// </summary>
            public readonly List<string> Writes = new();

            public MemoryStore(params (string scope, string section, string key, string value)[] seed)
                => _seed = seed;

            public void Save(string scope, string section, string key, string value)
                => Writes.Add($"{scope}:{section}.{key}={value}");
            public void Remove(string scope, string section, string key)
                => Writes.Add($"remove {scope}:{section}{(key == null ? "" : "." + key)}");
            /// <summary>
            /// Returns the same seed entries on every call.
            /// </summary>
            public IEnumerable<(string scope, string section, string key, string value)> Load() => _seed;
        }

        public interface IStore
        {
            void Save(string scope, string section, string key, string value);
            IEnumerable<(string scope, string section, string key, string value)> Load();
            /// <summary>
            /// Back out a saved entry — one key, or with key null the whole
            /// section, of one scope.
            /// </summary>
            void Remove(string scope, string section, string key);
        }

        /// <summary>
        /// Store that writes Default.ini (System) and DefUser.ini (User) in
        /// a writable directory. Each write rewrites the whole file for its
        /// scope from the entries it knows.
        /// </summary>
        public sealed class FileStore : IStore
        {
            private readonly string _dir;
            private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _byScope = new(StringComparer.OrdinalIgnoreCase);

            public FileStore(string writableDir)
            {
                _dir = writableDir ?? throw new ArgumentNullException(nameof(writableDir));
                Directory.CreateDirectory(_dir);
            }

            /// <summary>
            /// Every scope other than User maps to Default.ini.
            /// </summary>
            public string PathFor(string scope)
                => Path.Combine(_dir, string.Equals(scope, ScopeUser, StringComparison.OrdinalIgnoreCase)
                    ? "DefUser.ini" : "Default.ini");

            public void Save(string scope, string section, string key, string value)
            {
                if (!_byScope.TryGetValue(scope, out var sections))
                    _byScope[scope] = sections = new Dictionary<string, Dictionary<string, string>>(UEPropNameComparer.Instance);
                if (!sections.TryGetValue(section, out var keys))
                    sections[section] = keys = new Dictionary<string, string>(UEPropNameComparer.Instance);
                keys[key] = value;
                // The whole scope file is rewritten on every Save, not appended.
                Rewrite(scope, sections);
            }

            public void Remove(string scope, string section, string key)
            {
                // Removing from an unknown scope or section does nothing and leaves the file
                // untouched.
                if (!_byScope.TryGetValue(scope, out var sections) || !sections.TryGetValue(section, out var keys)) return;
                if (key == null) sections.Remove(section);
                else keys.Remove(key);
                Rewrite(scope, sections);
            }

            private void Rewrite(string scope, Dictionary<string, Dictionary<string, string>> sections)
            {
                var sb = new StringBuilder();
                foreach (var sec in sections)
                {
                    // Sections are written in dictionary order with "\n" line endings and a blank
                    // line after each section.
                    sb.Append('[').Append(sec.Key).Append("]\n");
                    foreach (var kv in sec.Value)
                        sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                    sb.Append('\n');
                }

                // Written as Latin-1.
                File.WriteAllText(PathFor(scope), sb.ToString(), Encoding.GetEncoding(28591));
            }

            public IEnumerable<(string scope, string section, string key, string value)> Load()
            {
                // Every scope, in a fixed order (System then User).
                foreach (string scope in new[] { ScopeSystem, ScopeUser })
                {
                    string path = UEInstallPath.File(PathFor(scope));
                    // A null path skips that scope.
                    if (path == null) continue;

                    var ini = new UEIniFile(path);
                    if (!_byScope.TryGetValue(scope, out var sections))
                        _byScope[scope] = sections = new Dictionary<string, Dictionary<string, string>>(UEPropNameComparer.Instance);
                    foreach (string section in ini.Sections)
                    {
                        if (!sections.TryGetValue(section, out var keys))
                            sections[section] = keys = new Dictionary<string, string>(UEPropNameComparer.Instance);
                        foreach (var kv in ini.Section(section))
                        {
                            keys[kv.Key] = kv.Value;
                            // Load is lazy: entries reach _byScope only as the caller enumerates,
                            // and each one is kept so a later Rewrite still writes it.
                            yield return (scope, section, kv.Key, kv.Value);
                        }
                    }
                }
            }
        }
    }

    public sealed class UEIniFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> _sections;

        public UEIniFile(string path)
        {
            _sections = UELocalization.ParseIni(UELocalization.LoadFileToString(path));
        }

        public string Get(string section, string key)
        {
            // A missing section or key gives null, which UEConfig.Get treats as a miss and moves
            // on to the next source.
            if (!_sections.TryGetValue(section, out var kv)) return null;
            return kv.TryGetValue(key, out var v) ? v : null;
        }

        public IEnumerable<string> Sections => _sections.Keys;

        /// <summary>Every key in a section; empty if the section is absent.</summary>
        public IEnumerable<KeyValuePair<string, string>> Section(string section)
            => _sections.TryGetValue(section, out var kv)
                ? (IEnumerable<KeyValuePair<string, string>>)kv : Enumerable.Empty<KeyValuePair<string, string>>();
    }
}
