/*
 * Turns the polygons a scene node drew into clipped, texture-mapped decal pieces, snapshots them,
 * and runs the startup steps that read the install's ini files and bring a loaded level into play.
 * DrawFrameDecals groups a node's drawn polygons by surface, clips every decal on those surfaces
 * against each polygon, and appends the results to _drawnDecalPieces, which SnapshotDecals later
 * copies out. SnapshotDecalsFrom drives both by walking a scene tree from a given eye. AppInit
 * sets the process-wide UEConfig.Global once per install directory, and the instance config
 * methods throw until LoadInputBindingsFromInstall has set Config. BootstrapPlayWorld and
 * BootstrapLevelWithoutPlayer run a fixed order of level phases, and only the first spawns a
 * player.
 */
using System.Text;
using ZALMERA.Core;
using UELib;
using UELib.Core;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
        public void DrawFrameDecals(UESceneNode f, int view)
        {
            // Returns without drawing when the node drew no polygons, there is no BSP model, or
            // client decals are off in the config.
            if (f.DrawnPolys.Count == 0 || Bsp == null || !ClientDecalsEnabled(Config)) return;
            EnsureDecalStore();
            // The grouping dictionary, surface order list and clip buffer are reused fields; lists
            // from the previous call are cleared and pushed back to _dfListPool before regrouping,
            // so surfaces reuse lists instead of allocating each frame.
            var byPolyNode = _dfPolys; var order = _dfOrder; var clip = _dfClip;
            foreach (var list in byPolyNode.Values) { list.Clear(); _dfListPool.Push(list); }
            byPolyNode.Clear(); order.Clear();
            // Groups polygons by surface; order keeps the first-seen order of surfaces so decals
            // are drawn in the node's surface order rather than dictionary order.
            foreach (var (surf, surfIdx, vertices, _) in f.DrawnPolys)
            {
                if (!byPolyNode.TryGetValue(surf, out var list)) { byPolyNode[surf] = list = _dfListPool.Count > 0 ? _dfListPool.Pop() : new(); order.Add(surf); }
                // Insert at index 0 reverses the node's order within a surface: polygons A, B, C
                // on one surface end up as C, B, A.
                list.Insert(0, (surfIdx, vertices));
            }
            foreach (var surf in order)
            {
                // Only surfaces that carry at least one decal do any work.
                if (!_surfDecals.TryGetValue(surf, out var onSurf) || onSurf.Count == 0) continue;
                var surfRec = Bsp.Surf(surf);
                // A surface with SurfNoDecalsFlag in its poly flags takes no decals at all.
                if ((surfRec.PolyFlags & SurfNoDecalsFlag) != 0) continue;
                // The surface normal and base point define the plane the decal corners are clipped
                // on.
                var normal = Bsp.Vector(surfRec.VNormal);
                var basePoint = Bsp.Point(surfRec.PBase);
                foreach (var p in onSurf)
                {
                    // A decal record without a live actor is a hard error here, whereas
                    // SnapshotDecals just skips such records.
                    if (p.Actor == null || p.Actor.Destroyed)
                        throw new InvalidOperationException(
                            $"DrawFrame: FDecal record of surface {surf} without a live actor — shipped would read a dangling pointer");
                    // U/V divisors come from the decal texture's size and DrawScale; with no
                    // usable size the decal cannot be mapped, so drawing stops with an error.
                    if (!DecalTextureScale(p.Actor, out var uDiv, out var vDiv))
                        throw new InvalidOperationException(
                            $"decal {p.Actor.GetProp(PK.Name)}: texture without size/DrawScale — nothing to normalize U/V with");
                    var drawScale = UEValue.AsFloat(p.Actor.GetProp(PK.DrawScale));
                    foreach (var (surfIdx, vertices) in byPolyNode[surf])
                    {
                        // A decal with a non-empty Nodes list lands only on the listed polygon
                        // indices of the surface; an empty list means every polygon of the
                        // surface.
                        if (p.Nodes.Count > 0 && !p.Nodes.Contains(surfIdx)) continue;
                        // Clips the decal's four corners, scaled by the actor's DrawScale, against
                        // this polygon in world space, using the view origin; clip is filled with
                        // the result, and a count of zero means no overlap, so nothing is
                        // recorded.
                        var saved = UEDecalClip.SavedPolyWorld(f, vertices);
                        if (UEDecalClip.Clip(normal, basePoint, p.Vertices[0], p.Vertices[1],
                                p.Vertices[2], p.Vertices[3], drawScale,
                                f.Coords.Origin, saved, clip) == 0) continue;
                        // Level is only required once a piece is actually drawn; its TimeSeconds
                        // is stamped into the decal actor as LastRenderedTime.
                        var level = p.Actor.GetProp(PK.Level) as UEObject
                                    ?? throw new InvalidOperationException(
                                        $"decal {p.Actor.GetProp(PK.Name)}: no Level — nothing to write LastRenderedTime from");
                        p.Actor.Props["LastRenderedTime"] = UEValue.AsFloat(level.GetProp(PK.TimeSeconds));
                        var corners = new UEVector[clip.Count];
                        var texU = new float[clip.Count];
                        var texV = new float[clip.Count];
                        // Normalizes texture coordinates: a 64-texel-wide texture at DrawScale 0.5
                        // gives uDiv 32, so a clipped U of 16 becomes 0.5.
                        for (var i = 0; i < clip.Count; i++)
                        {
                            corners[i] = clip[i].World;
                            texU[i] = clip[i].U / uDiv;
                            texV[i] = clip[i].V / vDiv;
                        }
                        // Pieces accumulate per decal record across calls and views; this method
                        // only appends, it never clears the store.
                        if (!_drawnDecalPieces.TryGetValue(p, out var drawnOnThatDecal))
                            _drawnDecalPieces[p] = drawnOnThatDecal = new List<DecalPiece>();
                        drawnOnThatDecal.Add(new DecalPiece(surfIdx, corners, texU, texV, view));
                    }
                }
            }
        }
        /// <summary>
        /// Returns null when there is no BSP model, and also null rather than an empty list when no
        /// decal has a live actor, because the list is only created on the first live record.
        /// </summary>
        public IReadOnlyList<DecalInstance> SnapshotDecals()
        {
            if (Bsp == null) return null;
            List<DecalInstance> instances = null;
            foreach (var (surf, _, p) in AllSurfDecals())
            {
                if (p.Actor == null || p.Actor.Destroyed) continue;
                var sr = Bsp.Surf(surf);
                // Pieces are copied to an array so the snapshot does not share the live list; the
                // owner id is 0 without an owner, and surface texture flags are read only for
                // surfaces at or above Tracker.Surfs0, so with no tracker every surface gets 0.
                var drawn = _drawnDecalPieces.TryGetValue(p, out var pieces) ? pieces.ToArray() : Array.Empty<DecalPiece>();
                (instances ??= new()).Add(new DecalInstance(p.Actor.ObjectId,
                    (p.Actor.GetProp(PK.Owner) as UEObject)?.ObjectId ?? 0, surf,
                    Bsp.Vector(sr.VNormal), Bsp.Point(sr.PBase),
                    p.Vertices[0], p.Vertices[1], p.Vertices[2], p.Vertices[3],
                    p.Nodes.ToArray(), drawn, sr.PolyFlags,
                    surf >= (Bsp.Tracker?.Surfs0 ?? int.MaxValue) ? SurfTexturePolyFlags(surf) : 0));
            }
            return instances;
        }
        /// <summary>
        /// Builds an occlusion world from any actor, a master scene node of 800 by 600 with a
        /// 90-degree field of view at the given eye and rotation, then walks the node tree drawing
        /// decals per node and returns SnapshotDecals; showFlags and rendMap pass straight through
        /// to the world and master.
        /// </summary>
        public IReadOnlyList<DecalInstance> SnapshotDecalsFrom(UEInterpreter interp, UEVector eye,
            UERotator rot, int showFlags = 18444,
            int rendMap = 5,
            Func<bool> spanBased = null, List<(int surf, int surfIdx)> drawnPolys = null)
        {
            // The occlusion world needs an actor to start from, so a level with only null slots
            // throws.
            var anyActor = Actors.FirstOrDefault(a => a != null)
                           ?? throw new InvalidOperationException("SnapshotDecalsFrom: the level has no actors");
            var w = OcclusionWorld(interp, anyActor);
            w.ShowFlags = showFlags;
            w.RendMap = rendMap;
            if (spanBased != null) w.SpanBased = spanBased;
            var occ = new UEOcclusion();
            var master = UESceneNode.CreateMaster(800, 600, eye, rot, fovAngle: 90f, rendMap);
            master.Level = w.Level;
            // The master's zone is the region found at its origin, kept to the low eight bits.
            master.Zone = Bsp.FindRegion(master.Coords.Origin).ZoneNumber & 255;
            BeginDecalFrame();
            // View numbers are handed out in visiting order starting at 0, with the master using
            // -1: for a master with children A and B, where A has child A1, A gets 0, A1 gets 1
            // and B gets 2.
            int next = 0;
            // Occlusion runs on a node before its children are visited, while decals are drawn
            // after its children, so a parent's decal pieces come after those of its whole
            // subtree.
            void Walk(UESceneNode node, int view)
            {
                occ.OccludeBsp(node, w);
                // The occlusion cache is cleared after each node so the next node's pass starts
                // from an empty cache.
                occ.ClearCache();
                foreach (var c in node.Children) { var ch = c; var vn = next++; Walk(ch, vn); }
                // The optional drawnPolys list receives each node's surface and polygon index
                // pairs in the same children-first order as decal drawing.
                if (drawnPolys != null)
                    foreach (var (surf, surfIdx, _, _) in node.DrawnPolys) drawnPolys.Add((surf, surfIdx));
                DrawFrameDecals(node, view);
            }
            Walk(master, -1);
            return SnapshotDecals();
        }
        /// <summary>
        /// Caches width, height and DrawScale per texture key in _decalTexScale; fails when the
        /// texture has no key or no size, or when the cached width or height is not positive or
        /// DrawScale is zero, and a cached entry is never read again from the texture. A texture
        /// with a size but no readable DrawScale throws instead of returning false.
        /// </summary>
        bool DecalTextureScale(UEObject decal, out float uDiv, out float vDiv)
        {
            uDiv = vDiv = 0;
            var skin = decal.GetProp(PK.Texture);
            var key = UELevelRuntime.TextureKey(skin);
            if (key == null) return false;
            if (!_decalTexScale.TryGetValue(key, out var s))
            {
                if (!UEInterpreter.TryTextureSize(skin, out var w, out var h)) return false;
                if (!UEInterpreter.TryTextureDrawScale(skin, out var ds))
                    throw new InvalidOperationException($"decal: texture DrawScale of {key} not read (neither an export tag nor a class default)");
                _decalTexScale[key] = s = (w, h, ds);
            }
            if (s.Item1 <= 0 || s.Item2 <= 0 || s.Item3 == 0) return false;
            uDiv = s.Item1 * s.Item3;
            vDiv = s.Item2 * s.Item3;
            return true;
        }
        /// <summary>
        /// Rejection sampling: draws points in the cube from -1 to 1 on each axis, keeps the first
        /// inside the unit ball, then scales it to unit length, so directions are spread evenly
        /// over the sphere.
        /// </summary>
        internal static UEVector RandomDecalDir(Func<int> randInt)
        {
            // Each coordinate costs one randInt call, scaled by FrandScale into r, and r + r - 1
            // maps r = 0.25 to -0.5 and r = 0.75 to 0.5; each attempt draws X, Y, Z in that order.
            float X() { var r = randInt() * ZALMERA.Core.MsvcRandom.FrandScale; return r + r - 1f; }
            float X2, Y, Z;
            do { X2 = X(); Y = X(); Z = X(); } while (X2 * X2 + Y * Y + Z * Z > 1f);
            var rmag = (float)(1.0 / (float)Math.Sqrt(X2 * X2 + Y * Y + Z * Z));
            return new UEVector(X2 * rmag, Y * rmag, Z * rmag);
        }
        /// <summary>
        /// Looks for System/Default.ini first, then System/0/Default.ini, returning the first path
        /// UEInstallPath.File resolves; with neither present it throws.
        /// </summary>
        public static string DefaultIniPath(string systemDir)
        {
            var root = Path.Combine(systemDir, "Default.ini");
            var installed = UEInstallPath.File(root);
            if (installed != null) return installed;
            var edition = Path.Combine(systemDir, "0", "Default.ini");
            var editioned = UEInstallPath.File(edition);
            if (editioned != null) return editioned;
            throw new FileNotFoundException(
                $"appInit: no Default.ini in either '{root}' or '{edition}' (MisingIni shipped)");
        }
        /// <summary>
        /// Searches Help, and also Help/&lt;edition&gt; when Default.ini was found in a subfolder
        /// of System, trying Splash&lt;Language&gt;.bmp before splashint.bmp in each; with no
        /// config or no Language key the first name is Splash.bmp.
        /// </summary>
        public static string SplashBitmapPath(string root, UEConfig config)
        {
            var lang = config?.Get("System", "Engine.Engine", "Language") ?? "";
            var help = Path.Combine(root, "Help");
            var helpRoots = new List<string> { help };
            var edition = Path.GetFileName(Path.GetDirectoryName(DefaultIniPath(Path.Combine(root, "System"))));
            if (edition != "System") helpRoots.Add(Path.Combine(help, edition));
            foreach (var h in helpRoots)
                foreach (var name in new[] { "Splash" + lang + ".bmp", "splashint.bmp" })
                {
                    var hit = UEInstallPath.File(Path.Combine(h, name));
                    if (hit != null) return hit;
                }
            throw new FileNotFoundException(
                $"InitSplash: check(Bitmap) — neither Help/Splash{lang}.bmp nor Help/splashint.bmp exists under '{root}' " +
                $"(fatal in shipped, HP.exe 0x109029e8)");
        }
        /// <summary>
        /// No splash with the LOG or server parameter, or when TestRenDev appears anywhere in the
        /// command line, compared case-insensitively.
        /// </summary>
        public static bool ShowsSplash(string commandLine)
        {
            if (UEViewportStartup.ParseParam(commandLine, "LOG")) return false;
            if (UEViewportStartup.ParseParam(commandLine, "server")) return false;
            return (commandLine ?? "").IndexOf("TestRenDev", StringComparison.OrdinalIgnoreCase) < 0;
        }
        /// <summary>
        /// Undoes the edition folder of DefaultIniPath: both .../System/0/Default.ini and
        /// .../System/Default.ini give .../System.
        /// </summary>
        public static string SystemDirOfDefaultIni(string defaultIni)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(defaultIni));
            return string.Equals(Path.GetFileName(dir), "0", StringComparison.Ordinal)
                ? Path.GetDirectoryName(dir) : dir;
        }
        /// <summary>
        /// Default.ini is required, since DefaultIniPath throws, while DefUser.ini is optional and
        /// comes back as null when absent.
        /// </summary>
        public static (UEIniFile Default, UEIniFile DefUser) InstallInis(string systemDir)
        {
            var defaultIni = DefaultIniPath(systemDir);
            var defUserPath = Path.Combine(systemDir, "DefUser.ini");
            return (new UEIniFile(defaultIni), File.Exists(defUserPath) ? new UEIniFile(defUserPath) : null);
        }
        /// <summary>
        /// Each of these three readers shares ReadRenderDeviceFlag and differs only in ini key and
        /// note tag.
        /// </summary>
        public static bool ReadHighDetailActors(UEConfig config, out string note)
            => ReadRenderDeviceFlag(config, "HighDetailActors", "high_detail_actors", out note);
        public static bool ReadRenderDeviceCoronas(UEConfig config, out string note)
            => ReadRenderDeviceFlag(config, "Coronas", "render_device_coronas", out note);
        public static bool ReadRenderDeviceVolumetricLighting(UEConfig config, out string note)
            => ReadRenderDeviceFlag(config, "VolumetricLighting", "render_device_volumetric", out note);
        /// <summary>
        /// Resolves which section the render device reference in System points to; an empty result
        /// or the unresolved reference itself means no device is configured, which throws.
        /// </summary>
        static bool ReadRenderDeviceFlag(UEConfig config, string key, string noteTag, out string note)
        {
            var device = config?.ResolveSection("System", RenderDeviceRef);
            if (string.IsNullOrEmpty(device) || device == RenderDeviceRef)
                throw new InvalidDataException(
                    "the configuration names GameRenderDevice neither in the overlay nor in the shipped data — " +
                    "there is nothing to decide the bHighDetail gate by.");
            var value = config.Get("System", device, key);
            // A missing or empty key is an error rather than a default off value.
            if (string.IsNullOrEmpty(value))
                throw new InvalidDataException(
                    $"the device section '{device}' has no key {key} — " +
                    "the device gate cannot be decided without it.");
            // Only "True" in any case, after trimming, counts as on; "1" or "yes" is off. The note
            // reads, for example, "high_detail_actors device=<section> HighDetailActors=True".
            var on = string.Equals(value.Trim(), "True", StringComparison.OrdinalIgnoreCase);
            note = noteTag + " device=" + device + " " + key + "=" + on;
            return on;
        }
        /// <summary>
        /// Only the HighDetailActors note is logged; the other two notes are discarded.
        /// </summary>
        void ReadRenderDeviceFlags()
        {
            HighDetailActors = ReadHighDetailActors(Config, out var note);
            Log(note);
            RenderDeviceCoronas = ReadRenderDeviceCoronas(Config, out _);
            RenderDeviceVolumetricLighting = ReadRenderDeviceVolumetricLighting(Config, out _);
        }
        /// <summary>
        /// Every key in DefUser's DefaultPlayer section becomes a URL option "key=value"; without
        /// DefUser.ini there are no options and DefaultPlayerClass is null.
        /// </summary>
        public static PlayWorldConfig ConfigFromInstall(string systemDir)
        {
            var (def, du) = InstallInis(systemDir);
            var url = new UEUrl();
            if (du != null)
                foreach (var kv in du.Section("DefaultPlayer"))
                    url.AddOption(kv.Key + "=" + kv.Value);
            return new PlayWorldConfig
            {
                Options = url.OptionsString,
                Portal = "",
                DefaultGameClass = def.Get("Engine.Engine", "DefaultGame"),
                DefaultPlayerClass = du?.Get("DefaultPlayer", "Class"),
                UrlPlayerClass = def.Get("URL", "Class"),
                ConsoleClass = def.Get("Engine.Engine", "Console"),
            };
        }
        /// <summary>
        /// Input bindings need DefUser.ini, so its absence throws before AppInit runs; Config is
        /// then set, device flags read, and bindings loaded from the User file's Engine.Input
        /// section.
        /// </summary>
        public void LoadInputBindingsFromInstall(string systemDir)
        {
            var defUser = Path.Combine(systemDir, "DefUser.ini");
            if (!File.Exists(defUser))
                throw new FileNotFoundException("DefUser.ini missing: input bindings have no source", defUser);
            Config = AppInit(systemDir);
            ReadRenderDeviceFlags();
            Input.LoadBindings(Config.Section("User", "Engine.Input"));
        }
        /// <summary>
        /// Keeps one global config per process: a later call with the same directory, compared
        /// case-insensitively as a full path, reuses it and only binds the store if one is given,
        /// while a different directory throws.
        /// </summary>
        public static UEConfig AppInit(string systemDir, UEConfig.IStore store = null)
        {
            if (string.IsNullOrEmpty(systemDir)) throw new ArgumentNullException(nameof(systemDir));
            var sys = Path.GetFullPath(systemDir);
            var config = UEConfig.Global;
            if (config != null
                && !string.Equals(config.InstallSystemDir, sys, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"appInit: process GConfig is already up from '{config.InstallSystemDir}', " +
                    $"a second install '{sys}' in one process does not happen");
            // First call only: builds the config from the ini pair, records the directory, binds
            // the store, publishes it as the global, then sets edition order, localization
            // directory and, when configured, the language.
            if (config == null)
            {
                var (defIni, defUserIni) = InstallInis(systemDir);
                config = new UEConfig(defIni, defUserIni);
                config.InstallSystemDir = sys;
                if (store != null) config.BindStore(store);
                UEConfig.Global = config;
                UEEdition.NativeOrder = UEEdition.OfSystem(sys).Data;
                UELocalization.SystemDir = systemDir;
                if (config.TryGetIni("System", "Engine.Engine", "Language", out var language))
                    UELocalization.SetLanguage(language);
            }
            else if (store != null)
                config.BindStore(store);
            return config;
        }
        /// <summary>
        /// Returns the previous global config so the caller can put it back.
        /// </summary>
        internal static UEConfig SwapGlobalConfigForTest(UEConfig next)
        {
            var prior = UEConfig.Global;
            UEConfig.Global = next;
            return prior;
        }
        /// <summary>
        /// After a store is bound its values may differ, so bindings and device flags are reloaded
        /// and the flags pushed to the frame producer when one exists.
        /// </summary>
        public void BindConfigStore(UEConfig.IStore store)
        {
            if (Config == null)
                throw new InvalidOperationException("BindConfigStore before LoadInputBindingsFromInstall: no config state yet");
            Config.BindStore(store);
            Input.LoadBindings(Config.Section("User", "Engine.Input"));
            ReadRenderDeviceFlags();
            if (FrameProducer != null)
            {
                FrameProducer.HighDetailActors = HighDetailActors;
                FrameProducer.RenderDeviceCoronas = RenderDeviceCoronas;
                FrameProducer.RenderDeviceVolumetricLighting = RenderDeviceVolumetricLighting;
            }
        }
        /// <summary>
        /// Writes the hardware device only when no overlay value for GameRenderDevice exists;
        /// returns whether it wrote.
        /// </summary>
        public static bool SelectHardwareRenderDeviceIfUnset(UEConfig config)
        {
            if (config.HasOverlay("System", "Engine.Engine", "GameRenderDevice"))
                return false;
            config.Set("System", "Engine.Engine", "GameRenderDevice", HardwareRenderDevice);
            return true;
        }
        /// <summary>
        /// Flags are reread and pushed to the frame producer only when the device was actually
        /// written; otherwise it returns false with no side effects.
        /// </summary>
        public bool SelectHardwareRenderDeviceIfUnset()
        {
            if (Config == null)
                throw new InvalidOperationException("device selection before the install is read");
            if (!SelectHardwareRenderDeviceIfUnset(Config)) return false;
            HighDetailActors = ReadHighDetailActors(Config, out var note);
            RenderDeviceCoronas = ReadRenderDeviceCoronas(Config, out _);
            RenderDeviceVolumetricLighting = ReadRenderDeviceVolumetricLighting(Config, out _);
            if (FrameProducer != null)
            {
                FrameProducer.HighDetailActors = HighDetailActors;
                FrameProducer.RenderDeviceCoronas = RenderDeviceCoronas;
                FrameProducer.RenderDeviceVolumetricLighting = RenderDeviceVolumetricLighting;
            }
            Log("render_device_first_run " + HardwareRenderDevice + " " + note);
            return true;
        }
        public UEObject Viewport { get; private set; }
        public UEObject ViewportConsole { get; private set; }
        public UEObject PlayerPawn { get; private set; }
        /// <summary>
        /// The phase order matters: InitGame reads Level.Game set by SpawnGameInfo and throws
        /// without it, bBegunPlay and bStartup are set before InitGame and the level lifecycle, and
        /// bStartup is cleared only after the tag and base pass. Actors are sorted before the
        /// player is spawned, and DetailChange runs last among the level phases.
        /// </summary>
        public UEObject BootstrapPlayWorld(UEInterpreter interp, PlayWorldConfig cfg)
        {
            FrameProducer?.ResetForNewLevel();
            ArmFirstWindowFrame();
            ArmLoadStutter();
            WriteLoadMapComputerName(interp);
            AdoptLoadedUrl(cfg);
            BuildLoadMapZoneDist();
            // With a viewport, bHighDetailMode follows the render device's HighDetailActors flag.
            SpawnGameInfoThenHighDetailMode(interp, cfg, withViewport: true);
            ClearTouching(interp);
            RunInitExecutionPass(interp);
            SetBegunPlay(interp);
            RunGameInfoInitGame(interp, cfg);
            RunLoadedLevelLifecycle(interp);
            AttachTagAndBasePass(interp);
            ClearStartup(interp);
            SortActorsForPlay();
            var player = SpawnPlayActorThenBrushTracker(interp, cfg);
            DetailChange(interp);
            WarmFirstUseCaches();
            return player;
        }
        void SpawnGameInfoThenHighDetailMode(UEInterpreter interp, PlayWorldConfig cfg, bool withViewport)
        {
            SpawnGameInfo(interp, cfg);
            SetHighDetailMode(interp, withViewport);
        }
        /// <summary>
        /// After the player spawns, the brush tracker is created, audio is pointed at the same
        /// viewport, and input is reset against the viewport console and the new player.
        /// </summary>
        UEObject SpawnPlayActorThenBrushTracker(UEInterpreter interp, PlayWorldConfig cfg)
        {
            var player = SpawnPlayActor(interp, cfg);
            CreateBrushTrackerUnlessEntry();
            FrameProducer?.Audio.SetViewportSame();
            Input.ResetInputFull(interp, ViewportConsole, player);
            return player;
        }
        /// <summary>
        /// Keeps only ASCII letters and digits and caches the result in a static field, an empty
        /// one included: "MY-PC_01" becomes "MYPC01", and a null source gives "".
        /// </summary>
        internal static string AppComputerName()
        {
            if (s_appComputerName != null) return s_appComputerName;
            var raw = ComputerNameSource() ?? "";
            var sb = new StringBuilder(raw.Length);
            foreach (var ch in raw)
                if (ch > '`' && ch < '{' || ch > '@' && ch < '[' || ch > '/' && ch < ':') sb.Append(ch);
            return s_appComputerName = sb.ToString();
        }
        /// <summary>
        /// Without a LevelInfo nothing is written.
        /// </summary>
        void WriteLoadMapComputerName(UEInterpreter interp)
        {
            var levelInfo = interp.GetLevelInfo();
            if (levelInfo == null) return;
            levelInfo.Props["ComputerName"] = AppComputerName();
        }
        /// <summary>
        /// Row-major 64 by 64 table of zone hop counts, or null when the model has no connectivity
        /// or a zone mask is out of range.
        /// </summary>
        public byte[] ZoneDist { get; private set; }
        /// <summary>
        /// Bit j of zoneConnectivity[i] means zone i connects to zone j; the result holds the
        /// fewest hops from i to j, 0 on the diagonal and 255 where j is never reached. More than
        /// 64 zones throws.
        /// </summary>
        public static byte[] BuildZoneDist(ulong[] zoneConnectivity)
        {
            if (zoneConnectivity == null) throw new ArgumentNullException(nameof(zoneConnectivity));
            if (zoneConnectivity.Length > 64)
                throw new InvalidDataException(
                    $"ZoneDist: {zoneConnectivity.Length} zones > 64 (UModel.Zones is a 64-entry array)");
            var numZones = zoneConnectivity.Length;
            // Zones past the input length get empty masks, so they stay unreachable at 255 except
            // on the diagonal.
            var zones = new ulong[64];
            Array.Copy(zoneConnectivity, zones, numZones);
            var dist = new byte[64 * 64];
            for (int i = 0; i < 64; i++)
                for (int j = 0; j < 64; j++)
                    dist[(i) * 64 + j] = (i == j) ? (byte)0 : (byte)255;
            var b = new ulong[64];
            var adj = (ulong[])zones.Clone();
            // On pass k, zones[i] holds the zones reachable in exactly k hops; they are stamped
            // with k where no shorter distance exists, then every row is stepped one hop further
            // by OR-ing the direct masks of its members. With links 0-1 and 1-2, pass 1 sets
            // dist[0,1] = 1, and zones[0] then becomes mask 1 (zones 0 and 2), so pass 2 sets
            // dist[0,2] = 2.
            for (int k = 1; k < 64; k++)
            {
                for (int i = 0; i < 64; i++)
                    for (int j = 0; j < 64; j++)
                        if (dist[i * 64 + j] > k && (zones[i] & (1UL << j)) != 0)
                            dist[i * 64 + j] = (byte)k;
                for (int i = 0; i < 64; i++)
                {
                    b[i] = 0UL;
                    for (int j = 0; j < 64; j++)
                        if ((zones[i] & (1UL << j)) != 0) b[i] |= adj[j];
                }
                Array.Copy(b, zones, 64);
            }
            return dist;
        }
        /// <summary>
        /// Leaves ZoneDist null and logs when the model has no connectivity, or when a zone mask
        /// points past the loaded zone count, which is also raised as a warning.
        /// </summary>
        void BuildLoadMapZoneDist()
        {
            var zoneConnectivity = Bsp?.ParseTables?.ZoneConnectivity;
            if (zoneConnectivity == null)
            {
                ZoneDist = null;
                Log("zone_dist model=none");
                return;
            }
            var offender = ZoneConnectivityReferencesUnloadedZone(zoneConnectivity);
            if (offender >= 0)
            {
                ZoneDist = null;
                var note = $"zone_dist STOP: Zones[{offender}].Connectivity=0x{zoneConnectivity[offender]:x16} " +
                           $"references a zone >= NumZones ({zoneConnectivity.Length})";
                Log(note);
                UETrace.Warn("[Core] " + note);
                return;
            }
            ZoneDist = BuildZoneDist(zoneConnectivity);
        }
        /// <summary>
        /// Returns the first zone whose mask has a bit at or above the zone count, or -1 for none;
        /// with 3 zones a mask of 0b1001 has bit 3 set, so it is reported.
        /// </summary>
        public static int ZoneConnectivityReferencesUnloadedZone(ulong[] zoneConnectivity)
        {
            var numZones = zoneConnectivity.Length;
            // C# takes a ulong shift count modulo 64, so >> 64 would shift by 0; with 64 zones
            // every bit is valid anyway, so it returns -1 early.
            if (numZones >= 64) return -1;
            for (int i = 0; i < numZones; i++)
                if ((zoneConnectivity[i] >> numZones) != 0UL) return i;
            return -1;
        }
        /// <summary>
        /// Same phases as BootstrapPlayWorld, minus first-window and load-stutter arming, URL
        /// adoption and the player spawn, and with bHighDetailMode forced on since there is no
        /// viewport.
        /// </summary>
        internal void BootstrapLevelWithoutPlayer(UEInterpreter interp, PlayWorldConfig cfg)
        {
            FrameProducer?.ResetForNewLevel();
            WriteLoadMapComputerName(interp);
            BuildLoadMapZoneDist();
            SpawnGameInfoThenHighDetailMode(interp, cfg, withViewport: false);
            ClearTouching(interp);
            RunInitExecutionPass(interp);
            SetBegunPlay(interp);
            RunGameInfoInitGame(interp, cfg);
            RunLoadedLevelLifecycle(interp);
            AttachTagAndBasePass(interp);
            ClearStartup(interp);
            SortActorsForPlay();
            DetailChange(interp);
        }
        /// <summary>
        /// Both indices point into Actors as ordered by SortActorsForPlay.
        /// </summary>
        public int FirstNetRelevantActor { get; private set; }
        public int FirstDynamicActor { get; private set; }
        /// <summary>
        /// Keeps the first one or two slots in place, two when _levelSlotOneLoaded, then appends
        /// static actors that are not always relevant, then static always-relevant ones, then
        /// non-static ones, each group in its original order. Null entries after the slots are
        /// dropped.
        /// </summary>
        internal void SortActorsForPlay()
        {
            static bool Static(UEObject a) => UEInterpreter.ToBool(a.GetProp(PK.bStatic));
            static bool AlwaysRelevant(UEObject a) => UEInterpreter.ToBool(a.GetProp(PK.bAlwaysRelevant));
            var sorted = Actors.ToArray();
            var ordered = new List<UEObject>(sorted.Length);
            int firstNonSlot = Math.Min(sorted.Length, _levelSlotOneLoaded ? 2 : 1);
            for (int i = 0; i < firstNonSlot; i++) ordered.Add(sorted[i]);
            for (int i = firstNonSlot; i < sorted.Length; i++)
                if (sorted[i] != null && Static(sorted[i]) && !AlwaysRelevant(sorted[i])) ordered.Add(sorted[i]);
            // For example, slot L followed by S (static), D (dynamic), R (static, always relevant)
            // and a null gives L, S, R, D with FirstNetRelevantActor 2 and FirstDynamicActor 3.
            FirstNetRelevantActor = ordered.Count;
            for (int i = firstNonSlot; i < sorted.Length; i++)
                if (sorted[i] != null && Static(sorted[i]) && AlwaysRelevant(sorted[i])) ordered.Add(sorted[i]);
            FirstDynamicActor = ordered.Count;
            for (int i = firstNonSlot; i < sorted.Length; i++)
                if (sorted[i] != null && !Static(sorted[i])) ordered.Add(sorted[i]);
            Actors.Clear();
            Actors.AddRange(ordered);
            Log($"phase sort_actors actors={Actors.Count} slot1={(_levelSlotOneLoaded && Actors.Count > 1 ? Actors[1].GetProp(PK.Name) : "empty")} firstNetRelevant={FirstNetRelevantActor} firstDynamic={FirstDynamicActor}");
        }
        /// <summary>
        /// Iterates a snapshot so base changes do not disturb the loop; attached counts only tag
        /// matches found, and probed counts FindBase calls.
        /// </summary>
        void AttachTagAndBasePass(UEInterpreter interp)
        {
            var levelInfo = interp.GetLevelInfo();
            var snapshot = Actors.ToArray();
            int attached = 0, probed = 0;
            foreach (var actor in snapshot)
            {
                if (actor == null || actor.Destroyed) continue;
                var tagged = AttachByTag(interp, actor, snapshot);
                // A negative result means the actor has no AttachTag, so only untagged actors fall
                // through to the floor probe.
                if (tagged >= 0) attached += tagged;
                else if (actor.GetProp(PK.Base) == null &&
                         UEInterpreter.ToBool(actor.GetProp(PK.bCollideWorld)) &&
                         (UEInterpreter.ClassIsA(actor.Class, "Decoration") ||
                          UEInterpreter.ClassIsA(actor.Class, "Inventory") ||
                          UEInterpreter.ClassIsA(actor.Class, "Pawn")))
                {
                    // Only actors at rest or merely rotating are probed, and a base found on the
                    // LevelInfo is cleared again without notifying.
                    var physics = UEInterpreter.ToInt(actor.GetProp(PK.Physics));
                    if (physics == UEInterpreter.PhysNone || physics == UEInterpreter.PhysRotating)
                    {
                        FindBase(interp, actor);
                        probed++;
                        if (actor.GetProp(PK.Base) == levelInfo)
                            SetBase(interp, actor, null, notify: false);
                    }
                }
            }
            Log($"phase attach_base attached={attached} probed={probed}");
        }
        /// <summary>
        /// Returns -1 when AttachTag is empty or "None", 1 after basing on the first live actor
        /// whose Tag matches case-insensitively, and 0 when nothing matches.
        /// </summary>
        internal int AttachByTag(UEInterpreter interp, UEObject actor, UEObject[] actors)
        {
            var tag = actor.GetDeclared("Actor", "AttachTag")?.ToString();
            if (string.IsNullOrEmpty(tag) || tag.Equals("None", StringComparison.OrdinalIgnoreCase)) return -1;
            foreach (var other in actors)
                if (other != null && !other.Destroyed &&
                    string.Equals(other.GetProp(PK.Tag)?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    SetBase(interp, actor, other, notify: false);
                    return 1;
                }
            return 0;
        }
        /// <summary>
        /// Clears the first MaxTouching slots of each actor's touch list, so TouchList must hold at
        /// least that many entries.
        /// </summary>
        void ClearTouching(UEInterpreter interp)
        {
            foreach (var actor in Actors)
            {
                if (actor == null) continue;
                var touching = actor.TouchList();
                for (int i = 0; i < UEInterpreter.MaxTouching; i++)
                    touching[i] = null;
            }
        }
        /// <summary>
        /// bStartup stays true from here until ClearStartup, so InitGame, the level lifecycle and
        /// the attach pass all run with it set.
        /// </summary>
        void SetBegunPlay(UEInterpreter interp)
        {
            var levelInfo = interp.GetLevelInfo();
            if (levelInfo == null) return;
            levelInfo.Props["bBegunPlay"] = true;
            levelInfo.Props["bStartup"] = true;
        }
        void ClearStartup(UEInterpreter interp)
        {
            var levelInfo = interp.GetLevelInfo();
            if (levelInfo == null) return;
            Log($"phase startup_end was={UEInterpreter.ToBool(levelInfo.GetProp(PK.bStartup))}");
            levelInfo.Props["bStartup"] = false;
        }
        void SetHighDetailMode(UEInterpreter interp, bool withViewport)
        {
            var levelInfo = interp.GetLevelInfo();
            if (levelInfo == null) return;
            // Without a viewport high detail is always on; with one it follows HighDetailActors.
            levelInfo.Props["bHighDetailMode"] = !withViewport || HighDetailActors;
        }
        /// <summary>
        /// Counts live actors before and after the game's optional DetailChange event to log how
        /// many it destroyed; without a game nothing runs.
        /// </summary>
        void DetailChange(UEInterpreter interp)
        {
            var levelInfo = interp.GetLevelInfo();
            var game = levelInfo?.GetProp(PK.Game) as UEObject;
            if (game == null) return;
            int before = 0;
            foreach (var a in Actors)
                if (a != null && !a.Destroyed) before++;
            var fn = interp.FindEventFunction(game, "DetailChange");
            if (fn != null) interp.Invoke(game, fn, Array.Empty<object>());
            int after = 0;
            foreach (var a in Actors)
                if (a != null && !a.Destroyed) after++;
            Log($"detail_change high={UEInterpreter.ToBool(levelInfo.GetProp(PK.bHighDetailMode))} " +
                     $"game={game.Class?.Name} destroyed={before - after}");
        }
        void RunGameInfoInitGame(UEInterpreter interp, PlayWorldConfig cfg)
        {
            var levelInfo = interp.GetLevelInfo();
            var game = levelInfo?.GetProp(PK.Game) as UEObject
                       ?? throw new InvalidOperationException("InitGame before Level.Game exists");
            var fn = interp.FindEventFunction(game, "InitGame")
                     ?? throw new InvalidOperationException("GameInfo.InitGame missing");
            // The second argument starts empty and is read back after the call; a non-empty string
            // there is treated as an InitGame failure.
            var args = new object[] { cfg.Options ?? "", "" };
            Log("init_game options=" + cfg.Options);
            interp.Invoke(game, fn, args);
            if (args[1] is string err && err.Length > 0)
                throw new InvalidOperationException("GameInfo.InitGame failed: " + err);
        }
        public UEObject SpawnGameInfo(UEInterpreter interp, PlayWorldConfig cfg)
        {
            if (interp == null) throw new ArgumentNullException(nameof(interp));
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));
            var levelInfo = interp.GetLevelInfo()
                            ?? throw new InvalidOperationException("SpawnGameInfo: no LevelInfo");
            // The game class comes from the ?Game= option first, then LevelInfo.DefaultGameType
            // given as a class or a non-empty string, then the ini DefaultGame.
            var name = GameOption(cfg.Options)
                       ?? (levelInfo.GetProp(PK.DefaultGameType) switch
                       {
                           UClass gc => (string)gc.Name,
                           string { Length: > 0 } gs => gs,
                           _ => null,
                       })
                       ?? cfg.DefaultGameClass;
            if (string.IsNullOrEmpty(name))
                throw new InvalidDataException(
                    "SpawnGameInfo: no game class — ?Game=, LevelInfo.DefaultGameType and ini " +
                    "Engine.Engine.DefaultGame are all empty");
            // Any package prefix is dropped before lookup, so "Pkg.Cls" is looked up as "Cls".
            var cls = name.Substring(name.LastIndexOf('.') + 1);
            var klass = UEClassRegistry.Shared.Find(cls)
                        ?? throw new InvalidDataException("SpawnGameInfo: game class not found: " + name);
            Log($"init_game_info class={klass.Name} requested={name}");
            // The game info is spawned at the origin with zero rotation and stored as
            // LevelInfo.Game, which RunGameInfoInitGame and DetailChange rely on.
            var game = SpawnActor(interp, null, klass, null, null, UEVector.zero, new UERotator(0, 0, 0));
            if (game == null) throw new InvalidOperationException("SpawnGameInfo: GameInfo spawn failed (Info->Game==NULL)");
            levelInfo.Props["Game"] = game;
            Log($"init_game_info spawned={game.GetProp(PK.Name)}");
            return game;
        }
}
