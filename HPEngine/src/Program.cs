/*
 * Starts the engine from the command line. It parses the arguments, resolves the install and an
 * optional mod overlay, boots the script host, and returns early for the windowless probe modes,
 * each of which prints a report and returns an exit code. Otherwise it starts SDL and a Renderer,
 * builds the first scene, and runs warm-up ticks. It then ends in the video loop, the
 * screenshot-and-bench run, or the interactive window. Host, Cur, Movers and Fog are static and
 * shared by LoadScene, AfterTick, TakeTick and FrameDraws, so a scene must be loaded before any
 * tick is followed by a draw. In the window, Core ticks on its own thread while the window thread
 * draws interpolated snapshots of finished ticks.
 */
using System.Diagnostics;
using System.Globalization;
using ZALMERA.UEScript;
using HPEngine.Input;
using HPEngine.Hud;
using SDL;

namespace HPEngine;

/// <summary>
/// Everything is static, so a process holds one host, one current scene and one set of builders.
/// The class is unsafe because the SDL calls take pointers to locals and events.
/// </summary>
static unsafe class Program
{
    /// <summary>
    /// The full HUD list for one draw. FrameDraws passes it as the first argument to
    /// ScreenEffects.Overlay and then hands it to the renderer, and the same list object is reused
    /// every draw.
    /// </summary>
    static readonly List<HudQuad> _hudQuads = new List<HudQuad>();
    /// <summary>
    /// Screen-space quads rebuilt from the corona builder's draws on every FrameDraws call. Each
    /// quad is built from two opposite vertices.
    /// </summary>
    static readonly List<HudQuad> _coronaQuads = new List<HudQuad>();
    /// <summary>
    /// Seconds between the last two window draws, set in the window loop just before a frame is
    /// built. It starts at one sixtieth of a second so the first frame has a sane value.
    /// </summary>
    static float LastRealDt = 1 / 60f;
    /// <summary>
    /// ActorDraw objects that SpriteToDraw reuses by index. The pool grows to the largest number of
    /// sprite draws in any one frame and is never trimmed.
    /// </summary>
    static readonly List<ActorDraw> _spritePool = new List<ActorDraw>();

    /// <summary>
    /// The scene of the level being drawn, replaced whole by LoadScene. It is null until the first
    /// LoadScene, so AfterTick, TakeTick and FrameDraws must not run before that.
    /// </summary>
    static Scene Cur;
    /// <summary>
    /// Texture sizes and scales read from the install under root. LoadScene's texture callbacks and
    /// the proctex debug listing query it.
    /// </summary>
    static UETextureMetrics Metrics;
    /// <summary>
    /// Pixel and font source for textures, built before the HUD batcher, which falls back to it for
    /// sizes and font pages.
    /// </summary>
    static UETextureSource Src;
    /// <summary>
    /// Counts LoadScene calls; each scene line printed and the shot report show it.
    /// </summary>
    public static int SceneLoads;
    /// <summary>
    /// Mover geometry and its lightmap atlas for the current level. It is rebuilt in LoadScene,
    /// advanced in TakeTick and built into draws in FrameDraws.
    /// </summary>
    static MoverScene Movers;
    /// <summary>
    /// Fog surfaces derived from the level mesh in LoadScene. It is refilled from the runtime's fog
    /// maps once per tick and uploaded on every draw.
    /// </summary>
    static FogScene Fog;
    /// <summary>
    /// The booted engine. The static helpers read the runtime, interpreter and frame producer
    /// through it instead of taking a parameter.
    /// </summary>
    static UEGameEngine Host;
    static UETextureAnim Anim;
    /// <summary>
    /// Procedural textures shared by every scene. The renderer receives it on the first LoadScene,
    /// and FrameDraws prints its new problems after each draw.
    /// </summary>
    static HPEngine.ProcTex.ProcTextures Proc;
    /// <summary>
    /// Ice texture definitions keyed by package path, compared without regard to case. --ice-png
    /// reads them, and the renderer gets the same dictionary.
    /// </summary>
    static Dictionary<string, UEProceduralTextureData.Ice> IceDefs;
    /// <summary>
    /// Seconds of game time per tick in the warm-up and post loops; --dt sets it.
    /// </summary>
    static float WarmDt = 0.02f;
    /// <summary>
    /// Logic rate in ticks per second. The window uses it only when --fps set it, and otherwise
    /// uses 60.
    /// </summary>
    static double TargetFps = 60;

    /// <summary>
    /// One level's render data. Its members are filled partly by the object initializer and partly
    /// just after it in LoadScene. SurfGroup is the mesh's table that SpriteToDraw uses to group
    /// decals.
    /// </summary>
    sealed class Scene
    {
        public WorldStatic World;
        public WorldMesh Mesh;
        public LightmapAtlas Atlas;
        public ActorBuilder Actors;
        public HPEngine.Sprites.SpriteBuilder Sprites;
        public HPEngine.Sprites.ParticleBuilder Particles;
        public HPEngine.Sprites.DecalBuilder Decals;
        public HPEngine.Sprites.CoronaBuilder Coronas;
        public int[] SurfGroup;
    }

    // The run log: everything the game prints also goes to a file, so a playtest needs no
    // terminal scroll-back. UELib's package-probing chatter stays on the console only.
    static readonly string[] LibraryNoise = {
        "PropertyTag value size error", "Trailing data for object",
        "Package Version:", "Build:", "Branch:UELib", "Package Flags:", "Names Count:",
        "GUID:", "Generations Count:",
        "UELib.DeserializationException", " ---> System.IO.EndOfStreamException"
    };

    /// <summary>
    /// A writer that duplicates output to the console and the run log. Only WriteLine(string)
    /// filters library noise out of the log; Write(char) and Write(string) go to both unchanged.
    /// </summary>
    sealed class Tee : System.IO.TextWriter
    {
        System.IO.TextWriter _console, _log;
        public Tee(System.IO.TextWriter a, System.IO.TextWriter b) { _console = a; _log = b; }
        /// <summary>
        /// Reports the console's encoding. The log side is whatever encoding its own StreamWriter
        /// uses.
        /// </summary>
        public override System.Text.Encoding Encoding => _console.Encoding;
        public override void Write(char c) { _console.Write(c); _log.Write(c); }
        public override void Write(string s) { _console.Write(s); _log.Write(s); }
        public override void WriteLine(string s)
        {
            _console.WriteLine(s);
            // Prefix matching against LibraryNoise decides whether the line is kept out of the
            // log; the console always gets it.
            if (!IsLibraryNoise(s)) _log.WriteLine(s);
        }
        /// <summary>
        /// Flushes both sides, console first.
        /// </summary>
        public override void Flush() { _console.Flush(); _log.Flush(); }
    }

    /// <summary>
    /// Creates the log folder, trims old logs, then redirects both Console.Out and Console.Error
    /// through a Tee into one new file. It must run before anything prints, or that output reaches
    /// the console only.
    /// </summary>
    static void StartRunLog(string dir)
    {
        Directory.CreateDirectory(dir);
        // The run about to start is the last of the kept ones.
        const int keep = 20;
        // The names embed a zero-padded timestamp, so name order is time order. With 25 old logs,
        // Skip(19) keeps the 19 newest and deletes 6, and the new file makes 20.
        foreach (var old in new DirectoryInfo(dir).GetFiles("run_*.log").OrderByDescending(f => f.Name).Skip(keep - 1))
            old.Delete();
        // AutoFlush puts each write on disk at once, so a crash or kill loses no lines already
        // printed.
        var w = new StreamWriter(Path.Combine(dir, $"run_{DateTime.Now:yyyyMMdd_HHmmss}.log")) { AutoFlush = true };
        // The Synchronized wrappers lock each call, because the Core thread and the window thread
        // both print. Out and Error each get their own Tee, and both write into the same
        // StreamWriter.
        System.Console.SetOut(System.IO.TextWriter.Synchronized(new Tee(System.Console.Out, w)));
        System.Console.SetError(System.IO.TextWriter.Synchronized(new Tee(System.Console.Error, w)));
        // This crash handler writes through the redirected Console.Error, so an unhandled
        // exception on any thread reaches the log file.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            System.Console.Error.WriteLine("[Crash] unhandled exception: " + e.ExceptionObject);
        // The first line says where the rest is.
        System.Console.WriteLine("[Log] journal: " + ((FileStream)w.BaseStream).Name);
    }

    /// <summary>
    /// Shows a blocking error box with no parent window, so it works before a window exists or
    /// after one failed.
    /// </summary>
    unsafe static void FatalBox(string message)
    {
        SDL3.SDL_ShowSimpleMessageBox(SDL_MessageBoxFlags.SDL_MESSAGEBOX_ERROR, "HPEngine", message, null);
    }

    /// <summary>
    /// Exit codes from Main: 2 when SDL or the GPU will not start, 3 when a shot has no camera, 4
    /// when the install root is not found, 5 when the mod overlay fails, and this one when the
    /// start map is missing.
    /// </summary>
    const int NoMapExitCode = 6;

    /// <summary>
    /// Returns the process exit code. Every probe mode returns from inside Main, and the rendering
    /// modes return the result of Video, Shot or Window.
    /// </summary>
    static int Main(string[] args)
    {
        HarnessEnv.WarnUnread();
        // Held keys repeat instead of opening the macOS accent picker.
        SDL3.SDL_SetHint("SDL_MAC_PRESS_AND_HOLD", "0");
        // X11 first, Wayland as the fallback.
        if (OperatingSystem.IsLinux())
            SDL3.SDL_SetHint("SDL_VIDEO_DRIVER", "x11,wayland");
        // Settings filled by the argument loop; null means the option was not given.
        string root = null, map = null, shot = null, selfTest = null, video = null, visualMode = null;
        // Defaults: 300 video frames, 50 warm-up ticks, 300 bench frames, a 1280x720 window, no
        // post ticks, and kill -1, which matches no tick index.
        int frames = 300, warm = 50, bench = 300, win = 1280, hgt = 720, post = 0, kill = -1;
        // probeSettle is how many warm-up ticks before the end the probe camera is installed; 0
        // means from the first tick. haveSize records an explicit --size.
        int probeSettle = 0; bool haveSize = false;
        string lookAt = null;
        var causeEvents = new List<string>(); var consoleAt = new List<(int tick, string cmd)>();
        var consoleCmds = new List<string>(); var keyAt = new List<(int tick, string key)>();
        PerfTitle = FramePacer.PerfTitleFromArgs(args);
        // Each option that takes a value consumes the next argument with ++i. Names the switch
        // does not know are ignored here; several flags, such as --travel-at, --mesh-dump and
        // --ice-png, are looked up later with Array.IndexOf.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--root": root = args[++i]; break;
                case "--map": map = args[++i]; break;
                case "--shot": shot = args[++i]; break;
                case "--selftest-gpu": selfTest = args[++i]; break;
                // --video and --travel-png draw into the offscreen target, which only a windowless renderer has.
                case "--video": video = args[++i]; OffscreenWindow = true; break;
                case "--travel-png": OffscreenWindow = true; break;
                case "--frames": frames = int.Parse(args[++i]); break;
                case "--look-at": lookAt = args[++i]; break;
                case "--cam":
                    // Five comma-separated invariant-culture numbers: x, y, z, pitch and yaw in
                    // degrees. Any other count parses but is ignored later, because only a length
                    // of 5 is used.
                    CamOverride = args[++i].Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    break;
                case "--look-dist": LookDist = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--debug-cam": DebugCam = true; break;
                case "--warm": warm = int.Parse(args[++i]); break;
                // FpsFromArgs is what lets the window loop use TargetFps instead of its fixed 60.
                case "--fps": TargetFps = double.Parse(args[++i], CultureInfo.InvariantCulture); FpsFromArgs = true; break;
                case "--dt": WarmDt = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--bench": bench = int.Parse(args[++i]); break;
                // Takes WIDTHxHEIGHT. For example "1920x1080" gives win 1920 and hgt 1080, and
                // haveSize makes the viewport open at that size instead of the configured one.
                case "--size": { var v = args[++i].Split('x'); win = int.Parse(v[0]); hgt = int.Parse(v[1]); haveSize = true; break; }
                case "--console": consoleCmds.Add(args[++i]); break;
                // Splits at the first colon only, so the command may contain colons. For example
                // "120:set a:b" gives tick 120 and command "set a:b", run in the post loop.
                case "--console-at": { var at = args[++i]; int k = at.IndexOf(':');
                        consoleAt.Add((int.Parse(at.Substring(0, k)), at.Substring(k + 1))); break; }
                case "--drawlog": DrawLog.Path = args[++i]; break;
                case "--probe-settle": probeSettle = int.Parse(args[++i]); break;
                // Splits at every colon and keeps the first two parts: "30:Space" presses Space on
                // post tick 30 and releases it on tick 31.
                case "--key": { var v = args[++i].Split(':'); keyAt.Add((int.Parse(v[0]), v[1])); break; }
                case "--post": post = int.Parse(args[++i]); break;
                case "--causeevent": causeEvents.Add(args[++i]); break;
                case "--kill": kill = int.Parse(args[++i]); break;
                case "--visual": visualMode = args[++i]; break;
                case "--single-thread": SingleThread = true; break;
                case "--draw-hz": DrawHzOverride = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--quit-after": QuitAfter = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--window-script": Script = new WindowScript(args[++i]); break;
                case "--window-stress": WindowStress = true; break;
                case "--digest": DigestOut = new StreamWriter(args[++i]); break;
                case "--offscreen-window": OffscreenWindow = true; break;
                case "--mods-in-judge-window": ModsInJudgeWindow = true; break;
            }
        }
        // The GPU selftest opens no map and needs no install.
        if (selfTest != null)
        {
            SDL3.SDL_SetHint("SDL_VIDEO_ALLOW_SCREENSAVER", "1");
            // Returns 2 when SDL's video subsystem will not start, and prints SDL's error text.
            if (!SDL3.SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO)) { Console.Error.WriteLine(SDL3.SDL_GetError()); return 2; }
            return GpuSelfTest.Run(selfTest);
        }
        // Whether fatal errors also open a message box. The same flag guards every FatalBox call
        // below.
        bool fatalDialog = Packaging.FatalDialog.Wanted(args);
        // Locates the install, or refuses to start.
        try { root = Packaging.InstallRoot.Resolve(root, AppContext.BaseDirectory); }
        catch (Packaging.InstallRootException e)
        {
            Console.Error.WriteLine(e.Message);
            if (fatalDialog) FatalBox(e.Message);
            return 4;
        }
        // Without --map, the start map comes from the LocalMap key under [URL] in the default ini,
        // with folder and extension removed. For example "Maps\Start.unr" becomes "Start".
        if (map == null)
        {
            var defaultIni = new UEIniFile(UELevelRuntime.DefaultIniPath(Path.Combine(root, "System")));
            var mapName = Path.GetFileNameWithoutExtension(defaultIni.Get("URL", "LocalMap") ?? "");
            if (mapName == null || mapName.Length <= 0)
                throw new InvalidDataException("Default.ini: no [URL] LocalMap — the start map is not set");
            map = mapName;
        }
        // The run log starts before anything that could print.
        bool windowedGame = Script != null || OffscreenWindow;
        // The real game run. It alone gets the run log, the mod overlay, the missing-map check,
        // the splash and file-backed settings.
        bool isWindowedGame = Packaging.FatalDialog.WindowedGame(args);
        if (isWindowedGame)
        {
            string logs = Path.Combine(Packaging.InstallRoot.DataDir(root), "logs");
            StartRunLog(logs);
            // A crash on the window thread is shown in a dialog, not only in the log.
            int windowThread = Environment.CurrentManagedThreadId;
            if (fatalDialog)
            {
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                {
                    if (Environment.CurrentManagedThreadId != windowThread) return;
                    // The dialog shows only the exception type and message; the full text with
                    // stack goes to the log.
                    string detail = e.ExceptionObject is Exception ex ? ex.GetType().Name + ": " + ex.Message : e.ExceptionObject?.ToString();
                    FatalBox("HPEngine crashed: " + detail + "\n\nThe full report is in the newest log in " + logs);
                };
            }
        }
        // A non-null Warning is printed and the run continues; it does not stop the start.
        string edition = ZALMERA.UEScript.UEEdition.Of(root).Warning;
        if (edition != null) Console.Error.WriteLine("[Edition] WARNING: " + edition);

        // With mods active the game plays from a rebuilt root; the install stays where saves and settings live.
        var installRoot = root;
        IReadOnlyList<string> modRoots = null;
        // The overlay is prepared only for the game or when --mods-in-judge-window asks for it.
        // Other harness runs play the unmodified install.
        if (isWindowedGame || ModsInJudgeWindow)
            try
            {
                var mod = Packaging.ModOverlay.Prepare(installRoot, Packaging.InstallRoot.DataDir(installRoot));
                root = mod.GameRoot;
                modRoots = mod.Active;
                string language = Packaging.GameLanguage.Selected(installRoot);
                if (language != null) Console.Error.WriteLine("[Language] " + language + " -> " + root);
                // Prints either the active mods with counts of replaced and added files, or
                // "none".
                Console.Error.WriteLine("[Mods] " + (mod.Active.Count != 0
                    ? "active: " + string.Join(", ", mod.Active) + $" ({mod.Replaced} game files replaced, {mod.Added} added) -> " + root
                    : "none"));
                if (mod.Ignored.Count > 0)
                    Console.Error.WriteLine("[Mods] not game data, not used: " + string.Join(", ", mod.Ignored));
                if (mod.Misplaced.Count > 0)
                    Console.Error.WriteLine($"[Mods] WARNING: {mod.Misplaced.Count} files are not in a game folder (System, Maps, ...), the game does not open them: "
                        + string.Join(", ", mod.Misplaced) + ". Unpack the mod so these folders are directly inside Mods/<name>.");
            }
            catch (Exception e) when (e is Packaging.ModOverlayException || e is IOException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("[Mods] " + e.Message);
                if (fatalDialog) FatalBox("Mods: " + e.Message);
                return 5;
            }
        // A missing start map ends the windowed game with its own exit code.
        if (isWindowedGame && ZALMERA.UEScript.UEInstallPath.File(Path.Combine(root, "Maps", map + ".unr")) == null)
        {
            string mapMessage = $"there is no map \"{map}\": no Maps/{map}.unr in the game or in an enabled mod";
            Console.Error.WriteLine("[Map] " + mapMessage);
            if (fatalDialog) FatalBox(mapMessage);
            return NoMapExitCode;
        }
        // The splash is opened only when ShowsSplash accepts the joined command line, and it stays
        // up until LoadScene has built the first scene.
        if (isWindowedGame && UELevelRuntime.ShowsSplash(string.Join(" ", args)))
        {
            var iniPair = UELevelRuntime.InstallInis(Path.Combine(root, "System"));
            var iniCfg = new UEConfig(iniPair.Item1, iniPair.Item2, null);
            // The settings store lives in the install's data folder even when mods are active, so
            // the splash choice sees the player's saved settings.
            iniCfg.BindStore(new UEConfig.FileStore(Packaging.InstallRoot.DataDir(installRoot)), true);
            Splash.Show(UELevelRuntime.SplashBitmapPath(root, iniCfg));
        }
        // --prof is passed on to Core as an environment variable, which must be set before Boot.
        if (Array.IndexOf(args, "--prof") >= 0) Environment.SetEnvironmentVariable("ZALMERA_TICK_PROF", "1");
        var sw = Stopwatch.StartNew();
        // The windowed game keeps its settings beside the install; other runs may seed a visual mode in memory.
        ZALMERA.UEScript.UEConfig.IStore store = isWindowedGame
            ? new ZALMERA.UEScript.UEConfig.FileStore(Packaging.InstallRoot.DataDir(installRoot))
            : visualMode == null ? null
                : ZALMERA.UEScript.UEConfig.SeededMemory(("System", "HPEngine", "VisualMode", visualMode));
        // The save folder is passed only when mods moved root away from the install; otherwise
        // Boot receives null.
        var host = ZALMERA.UEScript.UEGameEngine.Boot(
            root, map, null, true, store, true, null,
            root == installRoot ? null : Path.Combine(installRoot, "Save"), modRoots);
        Host = host;
        if (isWindowedGame)
            foreach (var w2 in ZALMERA.UEScript.UEGameEngine.ScriptOverrideWarnings())
                Console.Error.WriteLine("[Overrides] WARNING: " + w2);
        // Only a run that drives the clock itself keeps its frames wall-clock paced.
        if (shot == null) host.SetRealFramePacing(true);
        Console.WriteLine($"core boot {sw.ElapsedMilliseconds} ms");
        int travelAt = Array.IndexOf(args, "--travel-at");
        // --travel-at takes two values after it: a tick number and a second argument passed on as
        // given.
        if (travelAt >= 0) host.SetTravelProbe(int.Parse(args[travelAt + 1]), args[travelAt + 2], true);
        Metrics = new UETextureMetrics(root);
        Anim = new UETextureAnim(root);
        var procData = new ZALMERA.UEScript.UEProceduralTextureData(root);
        // One seed for all procedural textures; a screenshot run is reproducible.
        var rng = new ZALMERA.Core.MsvcRandom(args.Contains("--shot") ? 1u : ZALMERA.Core.MsvcRandom.UnixTimeSeed());
        // The shared fractal generator is seeded only if nothing seeded it before, from the same
        // seeded generator.
        if (!ZALMERA.UEScript.FractalRandom.Shared.Seeded) ZALMERA.UEScript.FractalRandom.Shared.Seed(rng.NextInt15);
        Proc = new HPEngine.ProcTex.ProcTextures(procData.FireTextures(), procData.WetTextures(), null);
        // The debug dump loads the Fire script package directly with UELib, to print raw class
        // defaults next to what the engine uses.
        if (Environment.GetEnvironmentVariable("ZALMERA_PROCDBG") == "1")
        {
            // The raw class defaults of each effect texture class, straight from the package.
            var ufire = UELib.UnrealLoader.LoadPackage(
                ZALMERA.UEScript.UEInstallPath.ScriptPackageFile(root, "Fire") ?? throw new FileNotFoundException("ZALMERA_PROCDBG: no script package Fire under " + root), FileAccess.Read);
            ufire.InitializePackage(UELib.UnrealPackage.InitFlags.Construct | UELib.UnrealPackage.InitFlags.Deserialize
                | UELib.UnrealPackage.InitFlags.Link | UELib.UnrealPackage.InitFlags.RegisterClasses);
            foreach (var ex in ufire.Exports)
            {
                if (!(ex.Object is UELib.Core.UClass cd)) continue;
                string nm = ex.ObjectName.ToString();
                // Only four class names are dumped; other exports of the package are skipped.
                if (nm is not ("IceTexture" or "FractalTexture" or "WaterTexture" or "WetTexture")) continue;
                // Deserialization of a class may throw; the dump then prints whatever defaults are
                // readable.
                try { ((UELib.Core.UObject)cd).BeginDeserializing(); } catch { /* a class the registrar could not build */ }
                Console.WriteLine($"[Ice] class {ex.ObjectName}: " + string.Join(" ", new[] {
                    "TimeMethod", "MinFrameRate", "MaxFrameRate", "PrimeCount", "HorizPanSpeed", "VertPanSpeed", "Frequency", "Amplitude",
                    "MoveIce", "DropType", "WaveAmp" }.Select(k => $"{k}={UEObject.ClassDefaultScalar(cd, k) ?? "-"}")));
            }
        }
        // Later entries with the same path, ignoring case, overwrite earlier ones.
        IceDefs = new Dictionary<string, ZALMERA.UEScript.UEProceduralTextureData.Ice>(StringComparer.OrdinalIgnoreCase);
        foreach (var ice in procData.IceTextures())
        {
            IceDefs[ice.Path] = ice;
            // Such an ice texture is still stored in IceDefs; the line only reports why it is not
            // drawn as ice.
            if (ice.Dropped.Length > 0 || ice.SourceP8 == null || ice.GlassP8 == null)
                Console.WriteLine($"[Ice] {ice.Path}: not drawn as ice — {(ice.Dropped.Length > 0 ? ice.Dropped : "")}{(ice.SourceP8 == null ? "no source; " : "")}{(ice.GlassP8 == null ? "no glass; " : "")}(RenderIce requires both)");
            if (ice.Defaulted.Count > 0 && Environment.GetEnvironmentVariable("ZALMERA_PROCDBG") == "1")
                Console.WriteLine($"[Ice] {ice.Path}: no tag, taken from UIceTexture::Init/0: " + string.Join(",", ice.Defaulted));
        }
        foreach (var p2 in procData.Problems) Console.WriteLine($"[ProcTex] {p2}");
        if (Environment.GetEnvironmentVariable("ZALMERA_PROCDBG") == "1")
        {
            foreach (var fd in procData.FireTextures().Take(5))
                Console.WriteLine($"procdbg fire {fd.Path} / {fd.Name}");
            foreach (var wd in procData.WetTextures())
                Console.WriteLine($"procdbg wet {wd.Path} src={wd.SourcePath}");
            Console.WriteLine($"procdbg fires={procData.FireTextures().Count} wets={procData.WetTextures().Count}");
        }
        // The probe modes below return before SDL starts and need no window.
        // The owed load frame runs before the frame's actors are read, as for --mover-lmatlas.
        if (Array.IndexOf(args, "--movers") >= 0) { host.RunOwedLoadFrame(); return MoverProbe(host); }
        // --mesh-dump "Pkg.Mesh,Pkg.Mesh": per-bone scale and weight coverage of skeletal meshes.
        int dumpAt = Array.IndexOf(args, "--mesh-dump");
        if (dumpAt >= 0)
        {
            // --mesh-dump reads each comma-separated name from the runtime's mesh source and
            // prints weight, bone and pose statistics.
            var src = host.Runtime.MeshSource;
            foreach (var name in args[dumpAt + 1].Split(','))
            {
                var rm = src.Skeletal(name);
                if (rm == null) { Console.WriteLine($"mesh {name}: none"); continue; }
                var weightOfPoint = new float[rm.numPoints];
                var bonesOfPoint = new int[rm.numPoints];
                // Each bone owns the weight slice starting at weightIdxStart[b] with
                // weightIdxCount[b] entries. Every entry adds its weight to its point and counts
                // one more bone for that point.
                for (int b = 0; b < rm.numBones; b++)
                    for (int w = rm.weightIdxStart[b]; w < rm.weightIdxStart[b] + rm.weightIdxCount[b]; w++)
                    { weightOfPoint[rm.weightPointIndex[w]] += rm.weightValue[w]; bonesOfPoint[rm.weightPointIndex[w]]++; }
                // A point whose weights sum to anything off 1 by more than 0.01 counts here,
                // including points with no weight at all, which are also counted on the next line.
                int unweighted = weightOfPoint.Count(w => Math.Abs(w - 1f) > 0.01f);
                int noWeight = weightOfPoint.Count(w => w == 0);
                // boneScale holds three floats per bone. A bone is listed when any axis differs
                // from 1 by more than 0.0001, and a null scale array lists none.
                var scaledBones = Enumerable.Range(0, rm.numBones)
                    .Where(b => { var s = rm.boneScale; return s != null && (Math.Abs(s[b*3]-1)>1e-4 || Math.Abs(s[b*3+1]-1)>1e-4 || Math.Abs(s[b*3+2]-1)>1e-4); })
                    .Select(b => $"{rm.boneNames[b]}({rm.boneScale[b*3]:F3},{rm.boneScale[b*3+1]:F3},{rm.boneScale[b*3+2]:F3})").ToList();
                Console.WriteLine($"mesh {name}: points {rm.numPoints} bones {rm.numBones} weights {rm.numWeights} localPoints {rm.numLocalPoints} root={rm.rootConvention} scale=({string.Join(",", rm.scale ?? new float[0])}) origin=({string.Join(",", rm.origin ?? new float[0])}) rotOrigin=({string.Join(",", rm.rotationOrigin ?? new int[0])})");
                Console.WriteLine($"   weight sum != 1: {unweighted}, without weights: {noWeight}, max weights per point {bonesOfPoint.Max()}; bones with scale != 1: {(scaledBones.Count == 0 ? "none" : string.Join(" ", scaledBones.Take(12)))}");
                Console.WriteLine("   bones: " + string.Join(" ", rm.boneNames.Take(12)));
                // How far the reference pose is from the package Points.
                var pkg = host.Runtime.MeshCatalog.Get(name.Substring(name.LastIndexOf('.') + 1), name);
                var recon = pkg.ComputeReferencePosePoints();
                double maxErr = 0, meanErr = 0; int cnt = 0;
                // Compares only up to the shorter of the two arrays. The mean divides by at least
                // 1, so an empty mesh prints 0 instead of dividing by zero.
                for (int pi = 0; pi < recon.Length && pi < pkg.Points.Length; pi++) { var dd = (recon[pi] - pkg.Points[pi]).magnitude; maxErr = Math.Max(maxErr, dd); meanErr += dd; cnt++; }
                Console.WriteLine($"   reference pose against the package Points: max {maxErr:F4}, mean {meanErr / Math.Max(1, cnt):F4} ({cnt} points)");
            }
            return 0;
        }
        // --input-probe: the game's input path without a window — InputStage, the Core-side
        // InputSink and Core ticks, reading what the player's pawn got.
        if (Array.IndexOf(args, "--input-probe") >= 0)
        {
            // Warnings from both input stages go to stderr so they stay apart from the probe's
            // report.
            var stage = new InputStage { Warn = Console.Error.WriteLine };
            var sink = new CoreInputSink(host.Interp, host.Runtime) { Warn = Console.Error.WriteLine };
            for (int k = 0; k < 400; k++)
            {
                // PrepareStep runs before each RunFrame, as in the window, so the frame producer
                // knows the screen size that input is scaled against.
                PrepareStep(win, hgt);
                stage.RunFrame(sink, 1f / 60);
                host.Tick(1, 1f / 60);
            }
            var pl = host.Runtime.PlayerPawn;
            // Reads the pawn's input properties by name and its current state; it is used for each
            // report line below.
            string Dump(string tag) => $"{tag}: aMouseX={pl.GetProp("aMouseX")} aMouseY={pl.GetProp("aMouseY")} " +
                $"SmoothMouseX={pl.GetProp("SmoothMouseX")} SmoothMouseY={pl.GetProp("SmoothMouseY")} " +
                $"bAltFire={pl.GetProp("bAltFire")} bFire={pl.GetProp("bFire")} state={pl.CurrentStateName}";
            if (args.Contains("--spell-state"))
            {
                // Forces the pawn into the SpellLearning state and ticks once, so the motions
                // below are measured in that state.
                Console.WriteLine("GotoState SpellLearning: " + host.Interp.GotoStateCore(pl, "SpellLearning"));
                host.Tick(1, 1f / 60);
            }
            // Mouse sensitivity: fixed motions at measured frame times, one tick each.
            if (args.Contains("--mouse-scale"))
            {
                // Each case is one mouse motion in pixels with a measured frame time. preX undoes
                // a scale by dt/20; for example postX 100 at dt 0.04 prints preX 0.2.
                var cases = new (float dx, float dy, float dt)[] {
                    (80, 0, .03484f), (-80, 0, .04199f), (0, 50, .0354f), (0, -50, .03687f), (6, 0, 0.05501f), (200, 0, 0.03713f) };
                foreach ((var dx, var dy, var dt) in cases)
                {
                    stage.OnMouseMotion(dx, dy);
                    PrepareStep(win, hgt);
                    stage.RunFrame(sink, dt);
                    var mx = ZALMERA.UEScript.UEInterpreter.AsFloat(pl.GetProp("aMouseX"));
                    var my = ZALMERA.UEScript.UEInterpreter.AsFloat(pl.GetProp("aMouseY"));
                    Console.WriteLine($"mouse-scale dx={dx} dy={dy} dt={dt:R} postX={mx:F4} postY={my:F4} preX={mx * dt / 20f:F5} preY={my * dt / 20f:F5}");
                    // The Core tick follows the read, so the printed values are what RunFrame
                    // wrote before Core consumed them.
                    host.Tick(1, dt);
                }
                return 0;
            }
            Console.WriteLine(Dump("before"));
            // Right button held (SDL button 3), the mouse moving.
            stage.OnMouseButton(3, true);
            // Ten ticks of motion (8, -5) with the right button held, printing the first and the
            // last.
            for (int k = 0; k < 10; k++) { stage.OnMouseMotion(8, -5); PrepareStep(win, hgt); stage.RunFrame(sink, 1f / 60); host.Tick(1, 1f / 60);
                if (k == 0 || k == 9) Console.WriteLine(Dump("right+motion tick " + k)); }
            stage.OnMouseButton(3, false);
            PrepareStep(win, hgt); stage.RunFrame(sink, 1f / 60); host.Tick(1, 1f / 60);
            Console.WriteLine(Dump("released"));
            // Twenty idle ticks after release, printing every fifth (ticks 4, 9, 14 and 19) to
            // show how the values decay.
            for (int k = 0; k < 20; k++) { PrepareStep(win, hgt); stage.RunFrame(sink, 1f / 60); host.Tick(1, 1f / 60);
                if (k % 5 == 4) Console.WriteLine(Dump("idle tick " + k)); }
            return 0;
        }
        // --ice-png PATH OUT renders one ice texture from IceDefs to a PNG; a path not in IceDefs
        // throws KeyNotFoundException.
        int iceAt = Array.IndexOf(args, "--ice-png");
        if (iceAt >= 0)
        {
            var ice = IceDefs[args[iceAt + 1]];
            var texIce = new ZALMERA.UEScript.IceTexture(ice.USize, ice.VSize, ice.SourceP8, ice.GlassP8, ice.PanningStyle, ice.Frequency, ice.Amplitude,
                ice.HorizPanSpeed, ice.VertPanSpeed, ice.UPosition, ice.VPosition, ice.MasterCount, ice.MoveIce, ice.TimeMethod, ice.MinFrameRate, ice.MaxFrameRate, (byte)ice.PrimeCount, false);
            // Three states side by side: after 0, 30 and 60 updates at 60 Hz.
            var strip = new byte[ice.USize * 3 * ice.VSize * 4];
            var rgba = new byte[ice.USize * ice.VSize * 4];
            int column = 0;
            // Updates run for i = 0 through 60, but only 0, 30 and 60 are captured, which fills
            // exactly three columns.
            for (int i = 0; i <= 60; i++)
            {
                texIce.Update(i / 60.0, i);
                if (i % 30 != 0) continue;
                texIce.WriteRgba(ice.SourcePalette, rgba);
                for (int y = 0; y < ice.VSize; y++)
                    Buffer.BlockCopy(rgba, y * ice.USize * 4, strip, (y * ice.USize * 3 + column * ice.USize) * 4, ice.USize * 4);
                column++;
            }
            Png.Write(args[iceAt + 2], ice.USize * 3, ice.VSize, strip);
            Console.WriteLine($"ice {ice.Path} {ice.USize}x{ice.VSize} MoveIce={ice.MoveIce} pan={ice.PanningStyle} hs={ice.HorizPanSpeed} vs={ice.VertPanSpeed} freq={ice.Frequency} amp={ice.Amplitude} updates={texIce.Updates} blits={texIce.Blits}");
            return 0;
        }
        int audioProbe = Array.IndexOf(args, "--audio-probe");
        // --audio-probe N hands the host, root and its number to GameAudio.Probe and returns its
        // exit code.
        if (audioProbe >= 0) return GameAudio.Probe(host, root, int.Parse(args[audioProbe + 1]));
        if (args.Contains("--weapon"))
        {
            // 200 ticks of 0.02 s, four seconds of game time, before the pawns' weapons are
            // listed.
            host.Tick(200, 0.02f);
            foreach (var a in host.Runtime.Actors)
                if (a?.GetProp("Weapon") is UEObject w)
                    Console.WriteLine($"pawn {a.GetProp("Name")} weapon {w.GetProp("Name")} class={w.Class?.Name} mesh={w.GetProp("Mesh")} 3rd={w.GetProp("ThirdPersonMesh")} 3rdScale={w.GetProp("ThirdPersonScale")} hidden={w.GetProp("bHidden")} loc={w.GetProp("Location")} pawnWeaponLoc={a.GetProp("WeaponLoc")}");
            Console.WriteLine($"WeaponThirdPersonDraws={host.Runtime.WeaponThirdPersonDraws}");
            return 0;
        }
        int lmAt = Array.IndexOf(args, "--mover-lmatlas");
        // --mover-lmatlas OUT ZONE also needs the owed load frame first, because it reads the
        // latest frame.
        if (lmAt >= 0) { host.RunOwedLoadFrame(); return MoverLmAtlas(host, args[lmAt + 1], int.Parse(args[lmAt + 2])); }

        // These keycode options are set before SDL_Init.
        SDL3.SDL_SetHint(SDL3.SDL_HINT_KEYCODE_OPTIONS, "french_numbers,latin_letters");
        // A screenshot run keeps the screensaver allowed, since it shows no interactive window.
        if (shot != null) SDL3.SDL_SetHint("SDL_VIDEO_ALLOW_SCREENSAVER", "1");
        if (!SDL3.SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO)) { Console.Error.WriteLine(SDL3.SDL_GetError()); return 2; }

        // Anisotropy falls back to 16 when the runtime has no configuration.
        var r = new Renderer { Anisotropy = host.Runtime.Config?.Anisotropy ?? 16 };
        // The first argument asks for a visible window unless a shot is being taken;
        // OffscreenWindow keeps the window hidden.
        if (!r.Create(shot == null, win, hgt, OffscreenWindow))
        { Console.Error.WriteLine("GPU: " + SDL3.SDL_GetError()); return 2; }
        // Only non-shot runs get the icon and the viewport device; a shot renders offscreen at the
        // given size.
        if (shot == null)
        {
            SetWindowIcon(r, root);
            // The configured viewport mode is applied once, at window creation.
            var wvp = new SdlViewportDevice(r.Window);
            host.Natives.UseViewportDevice(wvp);
            WindowViewport = wvp;
            // The command line is passed so startup can apply its options. The explicit size is
            // used only for --size or an offscreen window; otherwise null leaves the configured
            // mode.
            SdlViewportDevice.OpenStartup(wvp, host.Runtime.Config,
                System.Environment.CommandLine,
                haveSize || OffscreenWindow ? ((int, int)?)(win, hgt) : null);
            Console.WriteLine($"[Viewport] {wvp.SizeX}x{wvp.SizeY}{(wvp.Fullscreen ? " fullscreen" : " window")}");
        }
        Src = new ZALMERA.UEScript.UETextureSource(root);
        // The size callback prefers textures created at runtime, then the texture source with
        // width above 0, else null. Font pages come from the native fonts first, then the texture
        // source.
        Hud = new HPEngine.Hud.HudBatcher(
            path => ZALMERA.UEScript.UERuntimeTextures.TryGet(path, out var r2) ? ((int, int)?)(r2.USize, r2.VSize)
                : ((Func<(int, int)?>)(() => { var t = Src.Get(path); return t != null && t.Width > 0 ? ((int, int)?)(t.Width, t.Height) : null; }))(),
            key => ZALMERA.UEScript.UENativeFonts.PagePaths(key) ?? Src.GetFont(key)?.PagePaths);
        // Core's pending load frame must run before LoadScene, because LoadScene reads the latest
        // frame and world.
        host.RunOwedLoadFrame();
        LoadScene(r);
        Splash.Close();

        // --travel-png DIR: every fade frame and loading screen of a level change reaches disk as it draws.
        int travelPng = Array.IndexOf(args, "--travel-png");
        // --travel-png replaces the runtime's two present hooks. The window loop later wraps them,
        // so they fire in the window too.
        if (travelPng >= 0)
        {
            var tdir = args[travelPng + 1];
            Directory.CreateDirectory(tdir);
            int fadeN = 0, screenN = 0;
            host.Runtime.PresentFadeFrameNow = ff =>
            {
                FrameDraws(r, ff);
                r.RenderOffscreen(Camera.From(ff.Camera), out var f, true);
                // Only every fourth fade frame is written: fade_00, fade_04, fade_08 and so on.
                // Every loading screen is written, as screen_0, screen_1 and so on.
                if (fadeN % 4 == 0) Png.Write(Path.Combine(tdir, $"fade_{fadeN:D2}.png"), r.Width, r.Height, f);
                fadeN++;
            };
            host.Runtime.PresentLoadMapScreenNow = scr =>
            {
                var zonesHud = Hud.Build(scr, r.Width, r.Height, host.Runtime.FrameProducer?.LevelInfoOffsetX ?? 0);
                r.SetHud(zonesHud);
                // HideWorld is set only around this render, so the screen image holds the HUD
                // alone, and it is cleared again after.
                r.HideWorld = true;
                r.RenderOffscreen(Camera.From(host.Runtime.LatestFrame.Camera), out var f2, true);
                r.HideWorld = false;
                Png.Write(Path.Combine(tdir, $"screen_{screenN++}.png"), r.Width, r.Height, f2);
                Console.WriteLine("travel-png: " + HPEngine.ParchmentProbe.Measure(Src, zonesHud, f2, r.Width, r.GammaExponent));
                Console.WriteLine($"travel-png: loading screen, HUD commands {scr.Hud.Count}, fade frames before it {fadeN}");
            };
        }

        sw.Restart();
        // No audio for --shot or --video; audio stays null there, which the loops below allow with
        // ?..
        var audio = shot == null && video == null ? new GameAudio(host, root, !windowedGame) : null;
        // --look-at NAME: aim the screenshot camera at a named actor from a fixed angle.
        if (shot != null && lookAt != null)
            foreach (var a in host.Runtime.LatestFrame.Actors)
                if (string.Equals(a.Name, lookAt, StringComparison.OrdinalIgnoreCase))
                {
                    // Yaw is in rotation units where 32768 is half a turn. Adding three quarters
                    // of pi puts the camera 135 degrees around the actor. With LookDist 300 and
                    // actor yaw 0, the camera sits about 212 units back on x, 212 on y and 100
                    // above.
                    float yaw = a.Rotation.Yaw * MathF.PI / 32768f + MathF.PI * 0.75f;
                    float cx = a.Location.x + LookDist * MathF.Cos(yaw), cy = a.Location.y + LookDist * MathF.Sin(yaw), cz = a.Location.z + LookDist / 3;
                    float dx = a.Location.x - cx, dy = a.Location.y - cy, dz = a.Location.z - cz;
                    // Pitch and yaw are turned back to degrees so they match the --cam format of
                    // five numbers.
                    CamOverride = new[] { cx, cy, cz,
                        MathF.Atan2(dz, MathF.Sqrt(dx * dx + dy * dy)) * 180f / MathF.PI,
                        MathF.Atan2(dy, dx) * 180f / MathF.PI };
                    Console.WriteLine($"look-at {a.Name} {a.Class} @ {a.Location}");
                    break;
                }
        (UEVector, UERotator)? ovr = shot != null && CamOverride is { Length: 5 } co
            ? (new UEVector(co[0], co[1], co[2]), new UERotator((int)MathF.Round(co[3] * 65536 / 360f), (int)MathF.Round(co[4] * 65536 / 360f), 0))
            : null;
        for (int i = 0; i < warm; i++)
        {
            // The probe camera is installed at tick warm minus probeSettle, or at tick 0 when no
            // settle is given. With warm 50 and settle 10 that is tick 40.
            if (ovr.HasValue && i == Math.Max(0, warm - (probeSettle > 0 ? probeSettle : warm))
                && host.Runtime.FrameProducer is { } warmFp)
                warmFp.ProbeCamera = ovr;
            // The draw log marks the frame after the first warm tick, and later the frame 60 ticks
            // before the end of warm-up, or tick 0 if warm-up is shorter.
            if (DrawLog.Path != null && i == 1) DrawLog.MarkFirst(host.Runtime.LatestFrame);
            if (DrawLog.Path != null && i == Math.Max(0, warm - 60)) DrawLog.MarkState(host.Runtime.LatestFrame);
            PrepareStep(win, hgt);
            // The scene before the tick tells audio whether AfterTick loaded a new level.
            var before = Cur;
            host.Tick(1, WarmDt);
            AfterTick(r);
            audio?.Update(before != Cur);
        }
        // Catches the case where the warm-up loop never installed the probe camera, for example
        // with warm 0.
        if (ovr.HasValue && host.Runtime.FrameProducer is { } warmFp2 && !warmFp2.ProbeCamera.HasValue)
            warmFp2.ProbeCamera = ovr;
        Console.WriteLine($"core warm {warm} ticks {sw.ElapsedMilliseconds} ms");
        // Console commands from --console run once, after warm-up and before the post ticks.
        foreach (var c in consoleCmds)
            Console.WriteLine($"console '{c}' -> '{ZALMERA.UEScript.UEConsoleCommand.Execute(host.Runtime.Config, c)}'");
        foreach (var ce in causeEvents)
            Console.WriteLine($"causeevent {ce} -> {host.CauseEventProbe(ce)} actor(s)");
        // The key sink exists only when --key was given; other runs skip all key handling.
        var timedInput = keyAt.Count > 0 ? new CoreInputSink(host.Interp, host.Runtime) { Warn = Console.Error.WriteLine } : null;
        for (int i = 0; i < post; i++)
        {
            // --kill N kills the player at post tick N; the default -1 never matches.
            if (kill == i)
            {
                var killed = host.KillPlayerProbe();
                if (killed != null) Console.WriteLine($"kill {killed}@{i}");
            }
            if (ovr.HasValue && host.Runtime.FrameProducer is { } postFp && !postFp.ProbeCamera.HasValue)
                postFp.ProbeCamera = ovr;
            foreach (var (tick, cmd) in consoleAt)
                if (tick == i) Console.WriteLine($"console@{i} '{cmd}' -> '{ZALMERA.UEScript.UEConsoleCommand.Execute(host.Runtime.Config, cmd)}'");
            if (timedInput != null)
                foreach (var (tick, key) in keyAt)
                    // Press on the key's tick, release on the next one.
                    if (tick == i || tick + 1 == i) timedInput.CauseInput(key, tick == i ? ZALMERA.UEScript.UEInput.InputAction.Press : ZALMERA.UEScript.UEInput.InputAction.Release, 0f);
            PrepareStep(win, hgt);
            host.Tick(1, WarmDt);
            AfterTick(r);
            if (timedInput != null)
                foreach (var (tick, key) in keyAt)
                    if (tick == i) Console.WriteLine($"key {key}@{i} -> uwindow={timedInput.UWindowActive}");
        }
        // --video wins over --shot, and the window runs only when neither was given.
        if (video != null) return Video(host, r, video, frames);
        if (shot != null) return Shot(host, r, shot, bench);
        return Window(host, r, audio);
    }

    /// <summary>
    /// Builds the render data for the runtime's latest world: the level lightmap atlas, the mover
    /// scene, the BSP mesh and fog, then uploads them and replaces Cur. It is called once at start
    /// and again from AfterTick when the world changes.
    /// </summary>
    static void LoadScene(Renderer r)
    {
        // The window shows the loading screen while the scene is built.
        Host.Runtime.LoadProgress?.Invoke();
        var sw = Stopwatch.StartNew();
        var level = Host.Runtime;
        var world = level.LatestFrameWorld;
        var geo = world.Geometry;
        var frame = level.LatestFrame;
        var noMetrics = new System.Collections.Generic.SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Materials without metrics are collected here and listed once, up to eight, at the end.
        var texInfo = new WorldMesh.TextureInfo((string mat, out float tw, out float th, out int pf) =>
        {
            // Texture size in world units: the texel size times the material's scale.
            bool found = Metrics.TryGet(mat, out tw, out th, out float scale, out pf);
            // The world-unit size is the texel size times the material's scale.
            tw *= scale; th *= scale;
            if (!found) noMetrics.Add(mat);
            return found;
        });
        var atlas = new LightmapAtlas(geo, true);
        int tilesWritten = 0;
        // Counts only tiles the atlas accepted; the count is printed with the scene line.
        if (level.SurfaceLightmaps is { } lmRt)
            foreach (var t in lmRt.Tiles)
                if (atlas.Write(t, out _, out _, out _, out _)) tilesWritten++;
        // Sky scroll speed, once per level.
        var pans = Sky.PanSpeeds(geo, frame);
        // The level's DefaultTexture stands in for surfaces without a material of their own.
        string fractalFallback = (Host.Interp.GetLevelInfo()?.GetProp("DefaultTexture") as UEResourceRef)?.ObjectPath;
        // The movers share the level's texture callback, sky pans and fallback texture with the
        // BSP mesh.
        Movers = new MoverScene(level, frame, texInfo, pans, fractalFallback);
        // Animated mover materials are not drawn animated — name them.
        foreach (var batch in Movers.Mesh.Batches)
            if (Anim.IsAnimated(batch.Material)) RenderUnhandled.Note("mover", "AnimNext", batch.Material);
        int moverTiles = 0;
        // Mover lightmap tiles go to the movers' own atlas, not the level atlas.
        foreach (var t in level.MoverLightmaps.Tiles)
            if (Movers.Atlas.Write(t, out _, out _, out _, out _)) moverTiles++;
        var fogMaps = level.FogMaps;
        var fogZones = LevelFogMaps.Zones(geo, frame);
        var warpZones = Warp.ZoneSet(geo, frame);
        // The fog lookup returns -1 when the level has no fog maps. The coplanar piece tables come
        // straight from the runtime.
        var mesh = WorldMesh.Build(geo, texInfo, atlas.Place, LightmapAtlas.Width, atlas.Height,
            Host.Runtime.LevelCoplanarPieces,
            pans, (node, zone, pf) => fogMaps?.FogRecord(node, zone, pf) ?? -1, fractalFallback, warpZones, "bsp",
            true, Host.Runtime.LevelCoplanarBackPieces, Host.Runtime.LevelCoplanarNearBackPieces);
        Fog = new FogScene(mesh);
        // The procedural textures and ice definitions are given to the renderer only once; later
        // scenes reuse them.
        if (r.Proc == null) r.Proc = Proc;
        if (r.IceDefs == null) r.IceDefs = IceDefs;
        r.Upload(mesh, atlas, Src);
        r.CreateFogAtlas(Fog);
        r.CreateMoverAtlas(Movers.Atlas);
        // From here until the method ends, Cur has no sprite, particle, decal or corona builders
        // yet.
        Cur = new Scene
        {
            World = world, Mesh = mesh, Atlas = atlas,
            Actors = new ActorBuilder(level), SurfGroup = mesh.SurfGroup
        };
        // Texel size of a texture; a texture without metrics still counts when its size is known.
        HPEngine.Sprites.TextureSizeFn texFx = (string path, out int u, out int v) =>
        {
            u = v = 0;
            if (!Metrics.TryGet(path, out float w, out float h, out _, out _) && !(w > 0 && h > 0)) return false;
            u = (int)w; v = (int)h;
            return u > 0 && v > 0;
        };
        // Returns the last out value of Metrics.TryGet for the path.
        Func<string, int> sizeOf = p => { Metrics.TryGet(p, out _, out _, out _, out int ps); return ps; };
        Func<string, bool> isIce = p => Metrics.Find(p)?.Class == "IceTexture";
        // LifeSpan of a class: the value cached for this tick, else the class default.
        Func<string, float> lifeSpanOf = cls => TickLifeSpans.TryGetValue(cls, out var v) ? v : ClassLifeSpan(cls);
        Cur.Sprites = new HPEngine.Sprites.SpriteBuilder(texFx, sizeOf, isIce, p => Anim.ChainLength(p), (p, k) => Anim.ChainAt(p, k), lifeSpanOf);
        Cur.Particles = new HPEngine.Sprites.ParticleBuilder(texFx, sizeOf);
        Cur.Decals = new HPEngine.Sprites.DecalBuilder(texFx);
        // All four builders use the same current-frame function, so animated textures stay in step
        // across actors, sprites, particles and decals.
        Cur.Sprites.FrameOf = Cur.Particles.FrameOf = Cur.Decals.FrameOf = Cur.Actors.FrameOf = Anim.CurrentFrame;
        Cur.Coronas = new HPEngine.Sprites.CoronaBuilder();
        // The count is raised before printing, so the first scene prints as #1.
        SceneLoads++;
        Console.WriteLine($"scene #{SceneLoads} {Path.GetFileNameWithoutExtension(level.LoadedMapPath)}: " +
              $"nodes {mesh.Nodes}, batches {mesh.Batches.Count}, " +
              $"atlas 1024x{atlas.Height} (tiles {tilesWritten}), mirror polygons {mesh.SkippedMirror} (planes {mesh.MirrorPlanes.Count}), portals as surfaces {mesh.PortalsAsSurface}, " +
              $"without metrics {mesh.SkippedNoMetrics}; fog: zones {fogZones.Count}, surfaces {Fog.Surfaces.Count}, atlas 512x{Fog.H}; movers {Movers.Geo.Movers.Count} (tiles {moverTiles}, refusals {Movers.Geo.Problems.Count}, mirror planes {Movers.Mesh.MirrorPlanes.Count}); " +
              $"textures {r.TextureCount} (no pixels {r.MissingTextures.Count}); {sw.ElapsedMilliseconds} ms");
        foreach (var p in Movers.Geo.Problems) Console.WriteLine("  mover: " + p);
        foreach (var (point, normal) in mesh.MirrorPlanes)
            Console.WriteLine($"  mirror: point {point} normal {normal}");
        foreach (var wp in mesh.WarpPortals)
            Console.WriteLine($"  warp portal: surf {wp.Surf} zones {wp.Zone0}/{wp.Zone1} plane {wp.Normal}·p={wp.Dist} (level warp zones {warpZones.Count})");
        // A visible warp portal is drawn as a plain surface, and this is reported on stderr.
        if (mesh.WarpVisiblePortals > 0)
            Console.Error.WriteLine($"[Warp] STOP: visible warp-zone portals {mesh.WarpVisiblePortals} — the view through them is not ported (drawn as a surface)");
        if (noMetrics.Count > 0)
            Console.WriteLine($"  no metrics for {noMetrics.Count}: {string.Join(", ", noMetrics.Take(8))}");
        foreach (var miss in r.MissingTextures.Take(10)) Console.WriteLine("  no pixels: " + miss);
    }

    /// <summary>
    /// Passes the screen size and the console region to the frame producer before a tick. It does
    /// nothing when the runtime has no frame producer.
    /// </summary>
    static void PrepareStep(int screenW, int screenH, int consoleRegion = 0)
    {
        var fp = Host.Runtime.FrameProducer;
        if (fp == null) return;
        // Pixel size in; the console region is handed over in canvas units.
        fp.SetScreen(screenW, screenH);
        // The console region comes in pixels and goes out in canvas units by integer division: 300
        // pixels at canvas scale 2 gives 150.
        fp.SetConsoleRegion(consoleRegion / fp.CanvasScale);
        fp.SetWideScreen(true, true);
    }

    // The mouse position in canvas coordinates, read on the window thread.
    static (float, float) CanvasCursor(Renderer r)
    {
        float x, y;
        SDL3.SDL_GetMouseState(&x, &y);
        float density = SDL3.SDL_GetWindowPixelDensity(r.Window);
        // A density that is 0, negative or NaN is treated as 1.
        if (!(density > 0)) density = 1;
        int scale = Host.Runtime.FrameProducer?.CanvasScale ?? 1;
        return (x * density / scale - (Host.Runtime.FrameProducer?.ConsoleRegionOffsetX ?? 0), y * density / scale);
    }

    // The mouse position in window pixels, for a later ScaleCursor on another thread.
    static (float, float) RawCursor(Renderer r)
    {
        float x, y;
        SDL3.SDL_GetMouseState(&x, &y);
        float density = SDL3.SDL_GetWindowPixelDensity(r.Window);
        if (!(density > 0)) density = 1;
        return (x * density, y * density);
    }

    /// <summary>
    /// The canvas half of CanvasCursor. It reads the frame producer at call time, which on the
    /// threaded path is on the Core thread during a tick.
    /// </summary>
    static (float, float) ScaleCursor((float, float) p)
    {
        int scale = Host.Runtime.FrameProducer?.CanvasScale ?? 1;
        return (p.Item1 / scale - (Host.Runtime.FrameProducer?.ConsoleRegionOffsetX ?? 0), p.Item2 / scale);
    }

    // After each Core tick: a new level loads its scene, lightmap tiles that changed are uploaded.
    static void AfterTick(Renderer r)
    {
        var level = Host.Runtime;
        // Nothing is done while the runtime has no world.
        if (level.LatestFrameWorld == null) return;
        // A world without geometry is still loading; the old scene stays until it has some.
        if (level.LatestFrameWorld != Cur.World && level.LatestFrameWorld.Geometry != null) { LoadScene(r); return; }
        _ = level.LatestFrame;
        // Only changed tiles are uploaded, for the level atlas first and then the mover atlas.
        r.UpdateTiles(Cur.Atlas, level.SurfaceLightmaps);
        var ml = level.MoverLightmaps;
        if (ml != null) r.UpdateTiles(Movers.Atlas, ml.Tiles, moverAtlas: true);
    }

    // Sprites, particles and decals become pooled ActorDraws; the pool is refilled every draw.
    static ActorDraw SpriteToDraw(HPEngine.Sprites.SpriteDraw s, int i)
    {
        while (_spritePool.Count <= i) _spritePool.Add(new ActorDraw());
        var d = _spritePool[i];
        // Clears vertex and index lists left from the slot's last use.
        d.Vertices.Clear(); d.Indices.Clear();
        d.ActorId = s.ActorId;
        d.Texture = s.Texture;
        d.Blend = (ActorBlend)s.Blend;
        // Resets the flags a pooled draw may carry from another use, so a sprite is never drawn
        // lightmapped or with an old UV offset.
        d.Unlit = false; d.WorldMode = -1; d.Lightmapped = false; d.MoverAtlas = false; d.UvOffU = d.UvOffV = 0;
        d.Lod = TextureDetail.OfSprite(s.Kind);
        d.NoSmooth = s.NoSmooth;
        // Only masked sprites are alpha-tested.
        d.AlphaTest = s.Blend == HPEngine.Sprites.SpriteBlend.Masked;
        d.FrameView = s.FrameView;
        d.LogKind = s.Kind == HPEngine.Sprites.SpriteKind.Particle ? "PARTICLE"
            : s.Kind == HPEngine.Sprites.SpriteKind.Corona ? "CORONA"
            : s.Kind == HPEngine.Sprites.SpriteKind.Decal ? "DECAL" : "SPRITE";
        // The owner's name is looked up only when a draw log is being written.
        d.LogOwner = DrawLog.Path == null ? null : Host.Runtime.FindActorById(s.ActorId)?.GetProp("Name")?.ToString();
        // Decals are grouped by the surface they lie on; all other kinds are grouped by their
        // late-pass flag.
        d.Group = s.Kind == HPEngine.Sprites.SpriteKind.Decal
            ? RenderRules.DecalGroup(s.Surf, Cur.SurfGroup, s.SurfPolyFlags, s.SurfTexturePolyFlags) : RenderRules.ActorGroup(s.LatePass);
        foreach (var v in s.Vertices)
            d.Vertices.Add(new Vertex { X = v.X, Y = v.Y, Z = v.Z, U = v.U, V = v.V, R = v.R, G = v.G, B = v.B, A = 1 });
        foreach (var ix in s.Indices) d.Indices.Add((uint)ix);
        return d;
    }

    static bool FpsFromArgs = false;
    /// <summary>
    /// FinishTick holds a loading screen at least this long, measured from its first showing.
    /// </summary>
    const double MinLoadScreenSeconds = 2.0; // the least time a loading screen stays up
    // Wall clock for pacing and texture animation.
    static readonly Stopwatch Wall = Stopwatch.StartNew();
    static HPEngine.Hud.HudBatcher Hud;
    static float LookDist = 300;
    static float[] CamOverride;
    static bool DebugCam;
    static bool PerfTitle;
    /// <summary>
    /// Both are set in TakeTick and read by every FrameDraws of that tick: brightness for the gamma
    /// exponent, and the console offset for the HUD.
    /// </summary>
    static float TickBrightness; static int TickConsoleOffsetX; // read once per tick, used by every draw of it
    /// <summary>
    /// Number of Proc.Problems already printed, so each draw prints only the new ones.
    /// </summary>
    static int _procReported;
    static SdlViewportDevice WindowViewport;
    /// <summary>
    /// The ordered actor draws given to the renderer; SpriteMath.InCoreOrder fills it from _built.
    /// </summary>
    static readonly List<ActorDraw> _dyn = new List<ActorDraw>();
    /// <summary>
    /// Actor, mover and sprite draws gathered each frame before ordering.
    /// </summary>
    static readonly List<ActorDraw> _built = new List<ActorDraw>();
    /// <summary>
    /// Rejected detail names already reported. Keys carry a "T:" or "S:" prefix, so a name is
    /// reported once for textures and once for skins.
    /// </summary>
    static readonly HashSet<string> _detailRejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // --single-thread: Core ticks on the window thread instead of its own.
    static bool SingleThread;
    static double DrawHzOverride; // --draw-hz: 0 = the display rate
    static double QuitAfter; // --quit-after N: exit after N seconds of the window
    // --window-script: scripted input, console commands and probes at given Core ticks.
    static WindowScript Script;
    // --window-stress: with a window script, also stall the threads and push OS events continuously.
    static bool WindowStress;
    static StreamWriter DigestOut; // --digest <path>: the per-tick state stream
    // --offscreen-window: the window is hidden and takes no OS input.
    static bool OffscreenWindow;
    // --mods-in-judge-window: a harness run plays with the active mods like the game does.
    static bool ModsInJudgeWindow;

    /// <summary>
    /// Runs the interactive loop until the window closes, Core asks to exit, the script's last
    /// tick, or --quit-after. Returns 0, or rethrows a failure of the Core thread.
    /// </summary>
    static unsafe int Window(ZALMERA.UEScript.UEGameEngine host, Renderer r, GameAudio audio)
    {
        // Core ticks on its own thread (CoreThread), the window draws on its own clock (FramePacer)
        // and interpolates between the two newest finished ticks. --single-thread ticks in turn with the draws.
        int lastUnderruns = 0, lastDropped = 0;
        // Core's playthrough trace goes to the console, and so into the run log.
        ZALMERA.Core.UETrace.Playthrough = Console.WriteLine;
        bool threaded = !SingleThread;
        // Marks this thread as the window thread, the one that MainThread.Invoke, Post and Service
        // run requests on.
        MainThread.Bind();
        var coreThread = threaded ? new CoreThread() : null;
        try
        {
        Console.WriteLine($"[Pace] Core tick on {(threaded ? "its own thread" : "the window thread (--single-thread)")}");
        // With a Core thread, viewport calls go through a marshalling wrapper, since Core makes
        // them from its own thread. Without a window viewport, device stays null.
        IViewportDevice device = WindowViewport != null
            ? (threaded ? new MarshalledViewportDevice(WindowViewport) : (IViewportDevice)WindowViewport)
            : null;
        if (threaded && device != null) host.Natives.UseViewportDevice(device);
        var input = new InputStage { Warn = Console.Error.WriteLine };
        var sink = new CoreInputSink(host.Interp, host.Runtime) { Warn = Console.Error.WriteLine, Viewport = device };
        SDL3.SDL_StartTextInput(r.Window);
        // Initialises mouse capture before any OsCapture callback can run.
        SdlMouseCapture.Init();
        var cursorRaw = default((float, float));
        // A scripted or offscreen window takes no OS input: events are drained but not fed, and
        // the cursor is fixed.
        bool isolated = Script != null || OffscreenWindow;
        bool stress = WindowStress && Script != null;
        if (stress) Script.OsEvents = true;
        int polledOwn = 0, forcedEnds = 0;
        long busyIterations = 0, lateWaits = 0;
        if (isolated)
        {
            input.OsCapture = _ => { };
            // The cursor is pinned to window pixel (0, 0), scaled to canvas units when read.
            input.CursorPosition = () => ScaleCursor((0, 0));
        }
        else if (threaded)
        {
            // Mouse capture is a window-thread call; the cursor Core reads is the window thread's snapshot.
            input.OsCapture = captured =>
            {
                MainThread.Invoke(() =>
                {
                    SdlMouseCapture.Apply(r.Window, captured);
                    cursorRaw = RawCursor(r);
                });
            };
            // Core reads the last window-thread snapshot. The loop also refreshes it before each
            // tick unless isolated.
            input.CursorPosition = () => ScaleCursor(cursorRaw);
        }
        else
        {
            input.OsCapture = captured => SdlMouseCapture.Apply(r.Window, captured);
            input.CursorPosition = () => CanvasCursor(r);
        }
        // A script supplies its own gamepad reads, so scripted runs repeat without hardware.
        UEInput.GamepadRead padRead = Script != null ? new UEInput.GamepadRead(Script.ReadPad) : SdlGamepad.Read;
        bool padActive = false, padOk = false;
        UEInput.GamepadState padState = default;
        if (threaded)
        {
            // The first poll runs on the window thread; later ones are refreshed before each tick.
            input.Gamepad = (out UEInput.GamepadState s) =>
            {
                if (!padActive)
                {
                    var r2 = MainThread.Invoke(() => (padRead(out var st), st));
                    (padOk, padState) = r2;
                    padActive = true;
                    Console.WriteLine("[CoreThread] gamepad: Core polls it; first read on the window thread");
                }
                s = padState;
                return padOk;
            };
        }
        else input.Gamepad = padRead;

        if (WindowViewport != null)
            WindowViewport.ModeApplied = input.ViewportChanged;
        // A scripted run plays on a fixed clock and date.
        if (Script != null)
        {
            // The script's fixed wall clock and local time make scripted runs repeat exactly.
            if (host.Natives is { } nativeHost) nativeHost.WallSeconds = Script.WallSeconds;
            host.Runtime.LocalTimeSource = () => new DateTime(2001, 11, 16, 12, 0, 0);
        }

        // curCam is the smoothed game camera. fly is the camera actually rendered; it copies
        // curCam while following and moves on its own in free camera mode.
        var curCam = host.Runtime.LatestFrame.Camera;
        var fly = Camera.From(curCam);
        var keys = new HashSet<SDL_Keycode>();
        bool follow = true, running = true;
        bool freeCamera = DebugCam;
        var audioOwner = audio;
        try
        {
        // Decides what the window shows during a level change; it starts from the current frame.
        var hold = new HPEngine.Travel.TravelFrameHold(host.Runtime.LatestFrame) { Log = Console.WriteLine };
        var presentCam = Camera.From(host.Runtime.LatestFrame.Camera);
        // During a long load the window keeps pumping its events, at most every 50 ms.
        double lastPump = 0;
        // Core calls this during long loads. Calls less than 50 ms apart are dropped, and the
        // event pump is posted to the window thread without waiting.
        host.Runtime.LoadProgress = () =>
        {
            double now = Wall.Elapsed.TotalSeconds;
            if (now - lastPump < 0.05) return;
            lastPump = now;
            MainThread.Post(() => SDL3.SDL_PumpEvents());
        };
        // Core's audio channel changes go to GameAudio at once; they are ignored when there is no
        // audio.
        host.Runtime.PresentAudioNow = (channels, resumeSerial) => audioOwner?.ApplyChannels(channels, resumeSerial);
        // Set when Core presented a fade frame or loading screen during its tick. The loop then
        // draws nothing over it until the next Detach clears it.
        bool presentedDuringJob = false;
        int fadeFrames = 0, loadScreens = 0;
        // --travel-png's hooks, set before the loop, still write each fade frame and loading screen.
        var fadePng = host.Runtime.PresentFadeFrameNow; var screenPng = host.Runtime.PresentLoadMapScreenNow;
        // Fade frames Core presents while it works are drawn on the window thread at once.
        host.Runtime.PresentFadeFrameNow = ff =>
        {
            MainThread.Invoke(() =>
            {
                host.Runtime.LoadProgress();
                if (ff.Camera.Valid) presentCam = Camera.From(ff.Camera);
                FrameDraws(r, ff);
                r.RenderToWindow(presentCam);
                presentedDuringJob = true;
                fadeFrames++;
                fadePng?.Invoke(ff);
            });
        };
        // The loading screen: only the HUD, the world hidden; its HUD is built once per screen.
        double loadShownAt = -1;
        WorldFrame loadScreen = null;
        List<HPEngine.Hud.HudQuad> loadHud = null;
        host.Runtime.PresentLoadMapScreenNow = screen =>
        {
            MainThread.Invoke(() =>
            {
                if (loadShownAt < 0) loadShownAt = Wall.Elapsed.TotalSeconds;
                // Compares by reference: a new screen object gets a fresh HUD, and a repeated one
                // reuses the quads built before.
                if (!ReferenceEquals(screen, loadScreen))
                {
                    var (pxw, pxh) = r.PixelSize();
                    loadHud = new List<HPEngine.Hud.HudQuad>(Hud.Build(screen, pxw, pxh, host.Runtime.FrameProducer?.LevelInfoOffsetX ?? 0));
                    loadScreen = screen;
                }
                r.SetHud(loadHud);
                r.HideWorld = true;
                r.RenderToWindow(presentCam);
                r.HideWorld = false;
                presentedDuringJob = true;
                loadScreens++;
                screenPng?.Invoke(screen);
            });
        };
        bool exitRequested = false;
        // Core's exit command closes the window after the tick that ran it.
        UEConsoleCommand.ExitHandler = () => exitRequested = true;

        // Loop clock; last holds the time of the last tick and gives the real dt of the next.
        var sw = Stopwatch.StartNew();
        double last = 0;
        double lastDrawAt = 0, titleSeconds = 0, titleCoreMs = 0, titleDrawMs = 0;
        int titleFrames = 0, titleTicks = 0;
        bool tickedSinceDraw = false;
        long frames = 0, ticks = 0;
        double coreMs = 0, drawMs = 0;
        FramePacer pacing = null;
        double pacedDrawHz = -1;
        WorldFrame prevFrame = null;
        var curFrame = host.Runtime.LatestFrame;
        // With a Core thread, the window draws only this detached copy, never the live frame Core
        // may be changing.
        var curDraw = curFrame; // the detached state the threaded loop draws
        float prevLevelTime = 0;
        var curLevelTime = host.Runtime.PresentedLevelTime;
        float logicDt = 0;
        bool smooth = host.Runtime.Config?.SmoothMotion ?? true;
        bool uwindow = false;
        WorldFrame jobBefore = null;
        float jobBeforeLevelTime = 0, jobDt = 0;
        int tick = 0;
        long jobStart = 0, jobEnd = 0;
        bool firstFrame = false;
        bool jobPending = false;
        // Two actor lists take turns: the window draws one while Core's next tick fills the other.
        var detached = new[] { new List<ActorSnapshot>(), new List<ActorSnapshot>() };
        int detachedNext = 0;

        // One Core tick: scripted commands, input, then the tick itself. Runs on the Core thread when threaded.
        void RunTick(float dt, int pxw, int pxh, int menuRegion, int k)
        {
            if (stress && threaded) Thread.Sleep(20 * (k % 3));
            if (Script != null)
                foreach (var c in Script.ConsoleAt(k))
                    Console.WriteLine($"[Script] tick {k} console '{c}' -> '{UEConsoleCommand.Execute(host.Runtime.Config, c, null, device)}'");
            if (Script != null && Script.KillAt(k))
                Console.WriteLine($"[Script] tick {k} kill {host.KillPlayerProbe()}");
            if (Script != null)
                foreach (var c in Script.ClicksAt(k))
                    Console.WriteLine($"[Script] tick {k} click '{c}' -> {host.MenuClickProbe(c)}");
            PrepareStep(pxw, pxh, menuRegion);
            input.RunFrame(sink, dt);
            // The state before the tick is kept as the start point for interpolation; FinishTick
            // copies it.
            jobBefore = host.Runtime.LatestFrame;
            jobBeforeLevelTime = host.Runtime.PresentedLevelTime;
            jobDt = dt;
            host.Tick(1, dt);
            if (DigestOut != null) StateDigest.Write(DigestOut, host, k, dt, sink.UWindowActive);
            if (Script != null && Script.ProbeAt(k))
                Console.WriteLine($"[Script] tick {k} menu: {WindowScript.MenuProbe(host)}");
            // The end timestamp is read by the window thread once the Core thread is idle.
            jobEnd = Stopwatch.GetTimestamp();
        }

        // On the window thread after a tick: scene, travel hold, audio, the minimum loading-screen time,
        // then the two newest states for interpolation. True when a loading screen was held.
        bool FinishTick(ref double clock)
        {
            coreThread?.ThrowIfFailed();
            var before = Cur;
            AfterTick(r);
            bool sceneChanged = before != Cur;
            // The travel hold learns of a level change together with the last frame of the old
            // level.
            if (sceneChanged) hold.SceneChanged(jobBefore);
            hold.Update(host.Runtime.LatestFrame, false);
            audio.Update(sceneChanged);
            int underruns = audio.System.QueueUnderruns, dropped = audio.System.QueueDropped;
            if (underruns != lastUnderruns || dropped != lastDropped)
            {
                Console.WriteLine($"[audio] device queue: underruns {underruns}, dropped {dropped} (tick {host.Runtime.LatestFrame?.Tick})");
                lastUnderruns = underruns;
                lastDropped = dropped;
            }
            bool heldLoadScreen = false;
            if (loadShownAt >= 0)
            {
                // Keeps presenting the same loading screen about every 16 ms, with events still
                // processed, until MinLoadScreenSeconds have passed since it first showed, or the
                // window closes.
                while (running && Wall.Elapsed.TotalSeconds - loadShownAt < MinLoadScreenSeconds)
                {
                    SDL_Event e;
                    while (SDL3.SDL_PollEvent(&e))
                        if (!isolated && !input.PumpLoadHold(e, sink, audio.Focus)) running = false;
                    host.Runtime.PresentLoadMapScreenNow(loadScreen);
                    SDL3.SDL_Delay(16);
                }
                loadShownAt = -1;
                loadScreen = null;
                loadHud = null;
                // The loop clock and last tick time are reset, so the held seconds do not become
                // one huge dt on the next tick.
                clock = sw.Elapsed.TotalSeconds;
                last = clock;
                heldLoadScreen = true;
            }
            if (exitRequested)
            {
                Console.WriteLine("[Exit] Closing by request");
                running = false;
            }
            // In free camera mode the fly camera moves by the held keys, once per tick and by the
            // tick's dt.
            if (!follow) fly.Move(keys, jobDt);
            // A new scene drops the previous state, so the first frame of a level is not
            // interpolated from the old one.
            prevFrame = sceneChanged ? null : jobBefore;
            prevLevelTime = jobBeforeLevelTime;
            logicDt = jobDt;
            curFrame = host.Runtime.LatestFrame;
            curLevelTime = host.Runtime.PresentedLevelTime;
            smooth = host.Runtime.Config?.SmoothMotion ?? true;
            uwindow = sink.UWindowActive;
            return heldLoadScreen;
        }

        // The threaded loop draws a copy of the latest state, prepared once per tick.
        void Detach()
        {
            curDraw = Interp.Detach(curFrame, detached[detachedNext ^= 1]);
            TakeTick(r, curDraw, 1f);
            firstFrame = true;
            presentedDuringJob = false;
        }

        // Gives the threaded loop a snapshot to draw before the first tick finishes.
        if (threaded) Detach();
        Script?.Push(0);
        while (running)
        {
            // Logic runs at 60 Hz unless --fps gave another rate.
            double logicHz = FpsFromArgs ? TargetFps : 60;
            double displayHz = DrawHzOverride > 0 ? DrawHzOverride : DisplayHz(r);
            double drawHz = FramePacer.DrawHz(displayHz, threaded ? smooth : (Host.Runtime.Config?.SmoothMotion ?? true));
            // A new pacer is made when the logic or draw rate changes, and it gets the old one
            // passed in.
            if (pacing == null || Math.Abs(1 / pacing.LogicStep - logicHz) > 1e-9 || drawHz != pacedDrawHz)
            {
                pacedDrawHz = drawHz;
                pacing = new FramePacer(logicHz, drawHz, pacing);
                Console.WriteLine($"[Pace] logic {logicHz:F0} Hz, drawing {1 / pacing.RenderStep:F0} Hz{(pacing.Interpolates ? " (interpolation)" : "")}");
            }
            bool busy = threaded && coreThread.Busy;
            double now = sw.Elapsed.TotalSeconds;
            // How long to sleep before the next tick or draw is due. While Core is busy, or after
            // Core presented during its tick, the pacer gets false flags.
            double wait = pacing.SleepUntil(now, !busy, !(threaded && presentedDuringJob));
            if (!threaded)
            {
                // Wake 0.5 ms early and at least 0.1 ms from now.
                if (wait > 0)
                {
                    ulong wns = (ulong)(wait * 1e9);
                    SDL3.SDL_DelayPrecise(Math.Max(100_000UL, wns > 500_000UL ? wns - 500_000UL : 0UL));
                }
            }
            else
            {
                if (busy) busyIterations++;
                // No sleep while Core has requests queued. A late tick waits on Wake in whole
                // milliseconds, capped at 100. Otherwise waits of 2 ms or more wait on Wake 1 ms
                // short, and shorter waits use a precise delay.
                if (wait > 0 && !MainThread.Pending)
                {
                    if (busy && pacing.LogicDue(now)) { lateWaits++; MainThread.Wake.WaitOne((int)Math.Min(Math.Ceiling(wait * 1000), 100)); }
                    else if (wait >= 0.002)
                        MainThread.Wake.WaitOne(TimeSpan.FromSeconds(Math.Min(wait - 0.001, 0.100)));
                    else SDL3.SDL_DelayPrecise((ulong)(wait * 1e9));
                }
                // Requests the Core thread posted to the window thread.
                MainThread.Service();
            }
            // OS events are polled only while no Core tick runs.
            bool pollNow = !threaded || !coreThread.Busy;
            if (pollNow)
            {
                SDL_Event e;
                while (SDL3.SDL_PollEvent(&e))
                {
                    // Timestamp 1 marks an event the stress script pushed itself.
                    if (stress && e.common.timestamp == 1) { polledOwn++; input.Feed(e); continue; }
                    if (isolated) continue;
                    var ty = (SDL_EventType)e.type;
                    // OnWindowEvent returning false means the window is closing; the loop ends
                    // after this pass.
                    if (!input.OnWindowEvent(e, sink, audio.Focus)) { running = false; break; }
                    // With --debug-cam, F switches between following the game camera and flying
                    // free; entering free mode starts from the current game camera.
                    if (freeCamera && ty == SDL_EventType.SDL_EVENT_KEY_DOWN && e.key.key == SDL_Keycode.SDLK_F)
                    {
                        follow = !follow;
                        if (!follow) fly = Camera.From(host.Runtime.LatestFrame.Camera);
                    }
                    else if (freeCamera && !follow)
                    {
                        if (ty == SDL_EventType.SDL_EVENT_KEY_DOWN) keys.Add(e.key.key);
                        else if (ty == SDL_EventType.SDL_EVENT_KEY_UP) keys.Remove(e.key.key);
                        else if (ty == SDL_EventType.SDL_EVENT_MOUSE_MOTION)
                        {
                            // Mouse look turns 0.15 degrees per pixel. Pitch is clamped to plus or
                            // minus 89 degrees so the view never flips over.
                            fly.Yaw += e.motion.xrel * 0.15f;
                            fly.Pitch = Math.Clamp(fly.Pitch - e.motion.yrel * 0.15f, -89f, 89f);
                            fly.HasAxes = false;
                        }
                    }
                    else input.Feed(e);
                }
            }
            // Stress: every other tick is forced to end between the poll and the next dispatch.
            if (stress && !pollNow && (tick & 1) == 0)
            {
                forcedEnds++;
                while (coreThread.Busy) { MainThread.Wake.WaitOne(1); MainThread.Service(); }
            }
            double now2 = sw.Elapsed.TotalSeconds;
            if (QuitAfter > 0 && now2 >= QuitAfter) running = false;

            bool ranTick = false;
            // Single-threaded: the tick runs here in full, then FinishTick at once, before any
            // draw.
            if (!threaded)
            {
                if (running && pacing.LogicDue(now2))
                {
                    // A script ends the run when its quit tick is reached, before that tick runs.
                    if (Script != null && tick >= Script.QuitTick) { running = false; break; }
                    // A script ticks with a fixed dt; otherwise dt is the real time since the last
                    // tick.
                    float dt = Script != null ? WindowScript.Dt : (float)(now2 - last);
                    last = now2;
                    long tickStart = Stopwatch.GetTimestamp();
                    var (pxw, pxh) = r.PixelSize();
                    int menuRegion = input.MenuRegionWidth(pxw, pxh);
                    Script?.Inject(input, tick);
                    RunTick(dt, pxw, pxh, menuRegion, tick++);
                    FinishTick(ref now2);
                    Script?.Push(tick);
                    pacing.LogicDone(now2);
                    ranTick = true;
                    titleTicks++;
                    ticks++;
                    double ms = (Stopwatch.GetTimestamp() - tickStart) * 1000.0 / Stopwatch.Frequency;
                    titleCoreMs += ms;
                    coreMs += ms;
                }
            }
            else if (running && pollNow && pacing.LogicDue(now2))
            {
                // The finished tick is taken over first, then the next one starts.
                bool start = true;
                if (jobPending)
                {
                    jobPending = false;
                    // When a loading screen was held, the tick is marked done and none starts this
                    // pass, so the reset clock paces the next one.
                    if (FinishTick(ref now2))
                    {
                        pacing.LogicDone(now2);
                        start = false;
                    }
                    Detach();
                }
                if (Script != null && tick >= Script.QuitTick)
                {
                    running = false;
                    start = false;
                }
                if (start && running)
                {
                    float dt = Script != null ? WindowScript.Dt : (float)(now2 - last);
                    last = now2;
                    // The tick is marked done before it starts, since it runs while the loop
                    // continues.
                    pacing.LogicDone(now2);
                    var (pxw, pxh) = r.PixelSize();
                    int menuRegion = input.MenuRegionWidth(pxw, pxh);
                    // The cursor snapshot and gamepad state are taken on the window thread just
                    // before the tick, because Core reads them during it.
                    if (!isolated) cursorRaw = RawCursor(r);
                    Script?.Inject(input, tick);
                    if (padActive) padOk = padRead(out padState);
                    // Copied into k so the lambda sees this tick's number, not the counter
                    // increased below.
                    int k = tick++;
                    long started = Stopwatch.GetTimestamp();
                    coreThread.Start(() => RunTick(dt, pxw, pxh, menuRegion, k));
                    Script?.Push(tick);
                    jobPending = true;
                    ranTick = true;
                    titleTicks++;
                    ticks++;
                    jobStart = started;
                }
            }
            // Core time is counted once per tick, after Core is idle; jobStart is zeroed so it is
            // not counted again.
            if (threaded && jobEnd != 0 && !coreThread.Busy && jobStart != 0)
            {
                double ms = (jobEnd - jobStart) * 1000.0 / Stopwatch.Frequency;
                titleCoreMs += ms;
                coreMs += ms;
                jobStart = 0;
            }
            tickedSinceDraw |= ranTick;
            // A frame Core already presented during its tick is not drawn over.
            if (!(threaded && presentedDuringJob) && pacing.DrawNow(now2, ranTick))
            {
                LastRealDt = (float)(now2 - lastDrawAt); lastDrawAt = now2;
                long drawStart = Stopwatch.GetTimestamp();
                var shown = threaded ? curDraw : curFrame;
                // alpha is the position between the two newest states. With no previous state it
                // is 1, the newest state alone.
                float alpha = prevFrame == null ? 1f : pacing.Alpha(now2);
                var draw = Interp.Frame(prevFrame, shown, alpha, logicDt);
                float levelTime = prevFrame == null ? curLevelTime : Interp.Lerp(prevLevelTime, curLevelTime, alpha);
                // While following, the game camera is smoothed toward the frame's camera and the
                // fly camera copies it.
                if (follow) { curCam = Interp.Follow(curCam, draw.Camera); fly = Camera.From(curCam); }
                // Threaded: tick data was prepared in Detach, so TakeTick never runs here, and
                // decals are rebuilt only on the first draw after a new tick. Single-threaded: the
                // first draw after a tick does the full preparation.
                if (threaded)
                {
                    FrameDraws(r, draw, alpha, levelTime, firstFrame, false);
                    firstFrame = false;
                }
                else FrameDraws(r, draw, alpha, levelTime, tickedSinceDraw);
                tickedSinceDraw = false;
                // A gate-black travel view draws the HUD without the world; two other travel views
                // are only reported.
                r.HideWorld = hold.View == HPEngine.Travel.TravelView.GateBlack;
                if (hold.View is HPEngine.Travel.TravelView.TeleportFreeze or HPEngine.Travel.TravelView.NativeCarry)
                    Console.Error.WriteLine($"[Travel] view {hold.View} not supported by the window (screen — synchronous, no frame copy)");
                r.RenderToWindow(fly);
                r.HideWorld = false;
                pacing.RenderDone(now2);
                double ms = (Stopwatch.GetTimestamp() - drawStart) * 1000.0 / Stopwatch.Frequency;
                titleDrawMs += ms;
                drawMs += ms;
                titleFrames++;
                frames++;
                titleSeconds += LastRealDt;
                // The title is updated once a second, where a second is the sum of measured draw
                // intervals, then the counters restart.
                if (titleSeconds >= 1)
                {
                    string title = FramePacer.PerfTitle(PerfTitle, titleFrames / titleSeconds, titleTicks / titleSeconds,
                        titleCoreMs / Math.Max(1, titleTicks), titleDrawMs / titleFrames,
                        (follow ? "" : " (free camera, F)") + ((threaded ? uwindow : sink.UWindowActive) ? " [menu]" : ""));
                    if (title != null) SDL3.SDL_SetWindowTitle(r.Window, title);
                    if (title != null && QuitAfter > 0)
                        Console.WriteLine("[Perf] " + title);
                    titleSeconds = 0;
                    titleFrames = 0;
                    titleTicks = 0;
                    titleCoreMs = titleDrawMs = 0;
                }
            }
        }

        if (threaded)
        {
            // Waits for a running tick to finish while serving its requests, since the tick may be
            // blocked on one.
            while (coreThread.Busy) { MainThread.Wake.WaitOne(5); MainThread.Service(); }
            // A tick that finished but was never taken over may have failed; this rethrows its
            // failure.
            if (jobPending) coreThread.ThrowIfFailed();
        }
        DigestOut?.Flush();
        double wallNow = sw.Elapsed.TotalSeconds;
        // The summary is printed only for perf-title, timed or scripted runs.
        if (PerfTitle || QuitAfter > 0 || Script != null)
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[Perf] {(threaded ? "core thread" : "single thread")}: {frames} frames, {ticks} ticks in {wallNow:F1} s — " +
                $"{frames / wallNow:F1} fps, {ticks / wallNow:F1} ticks/s, Core tick {coreMs / Math.Max(1L, ticks):F2} ms, frame {drawMs / Math.Max(1L, frames):F2} ms" +
                $"; Core presented {fadeFrames} fade frames, {loadScreens} loading screens" +
                $"; {MainThread.Served} Core-thread requests served"));
        if (threaded && Script != null)
            Console.WriteLine($"[CoreThread] window loop: {busyIterations} iterations while Core ran a tick, {lateWaits} waits on a late tick; {frames} frames, " +
                $"{ticks} ticks, {MainThread.Served} requests" +
                (stress ? $"; stress: {Script.Pushed} OS events pushed, {polledOwn} polled, {forcedEnds} tick ends forced between poll and dispatch" : ""));

        if (ZALMERA.Core.UECoreOwner.Enabled)
            Console.WriteLine($"[CoreThread] owner check: {ZALMERA.Core.UECoreOwner.Checks} frontend-thread reads judged, {ZALMERA.Core.UECoreOwner.Violations} violations" +
                string.Concat(ZALMERA.Core.UECoreOwner.Sites.Select(kv => $"; {kv.Key} x{kv.Value}")));
        return 0;
        }
        finally { audioOwner?.Dispose(); }
        }
        finally { coreThread?.Dispose(); }
    }

    // Texture and skin detail follow the configuration; a value that is not a detail name is reported once.
    static void ApplyTextureDetail(Renderer r)
    {
        var config = Host.Runtime.Config;
        if (config == null) return;
        string texture = config.TextureDetail;
        string skin = config.SkinDetail;
        // The renderer's current level is passed in; the rejected flag reports a name that is not
        // a detail name.
        int textureLevel = UETextureLod.Resolve(texture, r.TextureDetailLevel, out bool textureRejected);
        int skinLevel = UETextureLod.Resolve(skin, r.SkinDetailLevel, out bool skinRejected);
        if (textureRejected && _detailRejected.Add("T:" + texture))
            Console.Error.WriteLine("[Texture] TextureDetail '" + texture + "' is not a name of enum Details (UByteProperty::ImportText refuses it); level unchanged");
        if (skinRejected && _detailRejected.Add("S:" + skin))
            Console.Error.WriteLine("[Texture] SkinDetail '" + skin + "' is not a name of enum Details; level unchanged");
        // The renderer changes only when either level differs from what it has now.
        if (textureLevel != r.TextureDetailLevel || skinLevel != r.SkinDetailLevel)
        {
            r.ApplyTextureDetail(textureLevel, skinLevel);
            Console.WriteLine("[Texture] TextureDetail=" + UETextureLod.DetailNames[textureLevel] + " SkinDetail=" + UETextureLod.DetailNames[skinLevel]);
        }
    }

    // Once per Core tick: everything the draws of that tick share.
    static void TakeTick(Renderer r, WorldFrame f, float alpha)
    {
        ApplyTextureDetail(r);
        TickBrightness = Host.Runtime.Config.Brightness; TickConsoleOffsetX = Host.Runtime.FrameProducer?.ConsoleRegionOffsetX ?? 0;
        Fog.Fill(Host.Runtime.FogMaps);
        Cur.Actors.Alpha = alpha;
        // The wall time drives actor animation timing.
        Cur.Actors.Prepare(f, Wall.Elapsed.TotalSeconds);
        Movers.TakeTick(f.Tick);
        // LifeSpans of the animate-once sprite classes in the frame.
        TickLifeSpans.Clear();
        foreach (var a in f.Actors)
            if (a.DrawType == 7 && !TickLifeSpans.ContainsKey(a.Class)) TickLifeSpans[a.Class] = ClassLifeSpan(a.Class);
    }

    // Read at most once per tick, not once per particle per draw.
    static readonly Dictionary<string, float> TickLifeSpans = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The class default LifeSpan as a float, or 0 when the class registry is missing or does not
    /// know the class.
    /// </summary>
    static float ClassLifeSpan(string cls)
    {
        var c = ZALMERA.Core.UEClassRegistry.Shared?.Find(cls);
        return c != null ? UEInterpreter.AsFloat(Host.Interp.GetClassDefault(c, "LifeSpan")) : 0f;
    }

    // One drawn frame: the world, actors, movers, sprites and HUD of state f at interpolation alpha.
    static void FrameDraws(Renderer r, WorldFrame f, float alpha = 1f, float? levelTime = null, bool full = true, bool? takeTick = null)
    {
        // Without a given level time, the runtime's presented level time is used.
        float time = levelTime ?? Host.Runtime.PresentedLevelTime;
        bool prepare = takeTick ?? full;
        if (prepare) TakeTick(r, f, alpha);
        r.EnhancedVisuals = f.EnhancedVisuals;
        var actors = Cur.Actors; actors.Alpha = alpha;
        r.UploadFog(Fog);
        r.SetDrawn(f.Drawn, f.DrawnTextures);
        r.AnimateWorld(time, Anim, Wall.Elapsed.TotalSeconds);
        // A prepared tick emits its actor draws fresh; otherwise the draws of the last preparation
        // are re-emitted at the new alpha.
        if (prepare) actors.EmitPrepared(); else actors.Reemit(alpha);
        Movers.Build(f, time, f.Tick, alpha);
        var levelMesh = Cur.Mesh; var moverScene = Movers;
        // Mirror planes: the level's first, the movers' after them.
        r.SetViews(f.Views, src => src.Surf >= 0 ? (levelMesh.MirrorPlaneOfSurf.TryGetValue(src.Surf, out var lp) ? lp : -1)
            : (moverScene.MirrorPlaneOf(src.MoverId, src.MoverPoly) is var mp && mp >= 0 ? levelMesh.MirrorPlanes.Count + mp : -1));
        var (pxw, pxh) = r.PixelSize();
        var hud = Hud.Build(f, pxw, pxh, TickConsoleOffsetX);
        // An interpolated frame passes its own camera to the coronas.
        ZALMERA.UEScript.CameraSnapshot? snap = alpha >= 1f ? null : f.Camera;
        Cur.Coronas.Build(f, pxw, pxh, snap);
        _coronaQuads.Clear();
        foreach (var cd in Cur.Coronas.Draws)
        {
            // Vertices 0 and 2 are taken as opposite corners of the corona quad; the colour comes
            // from vertex 0 only.
            var v0 = cd.Vertices[0];
            var v2 = cd.Vertices[2];
            _coronaQuads.Add(HPEngine.Hud.ScreenEffects.CoronaQuad(v0.X, v0.Y, v2.X, v2.Y, v0.U, v0.V, v2.U, v2.V, v0.R, v0.G, v0.B, cd.Texture, cd.NoSmooth));
        }
        HPEngine.Hud.ScreenEffects.Overlay(_hudQuads, _coronaQuads, HPEngine.Hud.ScreenEffects.FlashQuad(in f.ViewFlash, pxw, pxh), hud);
        r.SetHud(_hudQuads);
        r.GammaExponent = HPEngine.Hud.ScreenEffects.GammaExponent(TickBrightness);
        _built.Clear();
        // Actor draws without indices are left out.
        foreach (var d in actors.Draws) if (d.Indices.Count > 0) _built.Add(d);
        _built.AddRange(Movers.Draws);
        Cur.Sprites.Build(f);
        // Decals are built only in a full draw; other draws keep the decals of the last full one.
        if (full) Cur.Decals.Build(f);
        Cur.Particles.Build(f);
        {
        // One slot counter across sprites, particles and decals, so no two draws share a pooled
        // object.
        int si = 0;
        foreach (var list in new[] { Cur.Sprites.Draws, Cur.Particles.Draws, Cur.Decals.Draws })
        foreach (var s in list) _built.Add(SpriteToDraw(s, si++));
        }
        // Orders all draws for the renderer, reading group, actor id and frame view from each.
        HPEngine.Sprites.SpriteMath.InCoreOrder(_built, f, d => RenderRules.IsActorGroup(d.Group), d => d.ActorId, d => d.FrameView, _dyn);
        r.SetActors(_dyn);
        r.TickProc(++RenderFrame, Wall.Elapsed.TotalSeconds);
        // Prints only problems added since the last draw.
        foreach (var p in Proc.Problems.Skip(_procReported)) Console.WriteLine(p);
        _procReported = Proc.Problems.Count;
    }
    static int RenderFrame = 0;

    // --shot: one offscreen frame to PNG, then a bench of full tick+draw+render frames.
    static int Shot(ZALMERA.UEScript.UEGameEngine host, Renderer r, string path, int bench)
    {
        var f = host.Runtime.LatestFrame;
        if (!f.Camera.Valid)
        {
            Console.Error.WriteLine("no camera in the frame");
            return 3;
        }
        float alpha = 1f;
        float? levelTime = null;
        bool full = true;
        // ZALMERA_SHOT_ALPHA: the shot between this tick and the next, as an interpolated window frame.
        if (float.TryParse(Environment.GetEnvironmentVariable("ZALMERA_SHOT_ALPHA"), NumberStyles.Float, CultureInfo.InvariantCulture, out var shotAlpha))
        {
            FrameDraws(r, f);
            var before = f;
            float beforeTime = host.Runtime.PresentedLevelTime;
            host.Tick(1, 1f / 60);
            AfterTick(r);
            FrameDraws(r, Interp.Frame(before, host.Runtime.LatestFrame, 0f, 1f / 60), 0f, beforeTime);
            alpha = shotAlpha;
            full = false;
            levelTime = Interp.Lerp(beforeTime, host.Runtime.PresentedLevelTime, shotAlpha);
            f = Interp.Frame(before, host.Runtime.LatestFrame, shotAlpha, 1f / 60);
        }
        FrameDraws(r, f, alpha, levelTime, full);
        Console.WriteLine("actors: " + Cur.Actors.Stats?.ToString());
        Console.WriteLine($"fatness: actors displaced per frame {Cur.Actors.FatActors}, in the frame with Fatness != 128: " +
            $"{string.Join(", ", f.Actors.Where(x => !x.Destroyed && x.Fatness != 128 && x.DrawType == 2).Select(x => x.Name + "=" + x.Fatness).Take(10))}");
        foreach (var problem in Cur.Actors.Stats.Problems.Take(8)) Console.WriteLine("  " + problem);
        Console.WriteLine($"  textures total {r.TextureCount}, without pixels {r.MissingTextures.Count}");
        foreach (var miss in r.MissingTextures) Console.WriteLine("  no pixels: " + miss);
        var cam = Camera.From(f.Camera);
        // The --cam override keeps the frame's view actor, field of view and behind-view setting,
        // and replaces only position and rotation.
        if (CamOverride is { Length: 5 } co)
        {
            cam = Camera.From(new CameraSnapshot(true, f.Camera.ViewActorId, new UEVector(co[0], co[1], co[2]),
                new UERotator((int)MathF.Round(co[3] * 65536 / 360f), (int)MathF.Round(co[4] * 65536 / 360f), 0),
                f.Camera.FovAngle, f.Camera.BehindView));
            // ZALMERA_FOGDUMP <file>: the fog tiles of the frame, one per lightmap, for comparison outside.
            string fogDump = Environment.GetEnvironmentVariable("ZALMERA_FOGDUMP");
            // The fog dump runs only together with a camera override, and only when the first fog
            // tile set is non-empty.
            if (!string.IsNullOrEmpty(fogDump) && Host.Runtime.FogMaps is { } fm && fm.Tiles is { Count: > 0 })
            {
                var byLightMap = new Dictionary<int, byte[]>();
                // TryAdd keeps the first record of each lightmap, so later records with the same
                // lightmap are not dumped.
                foreach (int rec in fm.RecordPolys[0].Keys)
                    byLightMap.TryAdd(fm.Records[rec].Of.LightMap, fm.Tiles[0][rec]);
                using (var dump = new StreamWriter(fogDump) { NewLine = "\n" })
                {
                    foreach (var kv in byLightMap.OrderBy(k => k.Key))
                    {
                        var surf = fm.ByLightMap[kv.Key];
                        dump.WriteLine($"fog {kv.Key} {surf.UClamp} {surf.VClamp}");
                        // The tile bytes are written as one hex string, eight digits per four
                        // bytes.
                        dump.WriteLine(string.Concat(Enumerable.Range(0, kv.Value.Length / 4).Select(i => BitConverter.ToUInt32(kv.Value, i * 4).ToString("x8"))));
                    }
                    foreach (var rp in fm.RecordPolys[0])
                        dump.WriteLine($"fogrec {fm.Records[rp.Key].Of.LightMap} {rp.Value}");
                    // Counts the records whose bytes differ from the record kept for their
                    // lightmap.
                    int differing = fm.RecordPolys[0].Keys.Count(k =>
                        !fm.Tiles[0][k].AsSpan().SequenceEqual((ReadOnlySpan<byte>)byLightMap[fm.Records[k].Of.LightMap]));
                    Console.WriteLine($"fogdump: tiles {byLightMap.Count}, records {fm.RecordPolys[0].Count} ({differing} with bytes other than their lightmap's first record), sources {fm.LastLights} -> {fogDump}");
                }
            }
        }
        // Begin, the state lines and End bracket the render, so the log describes exactly the
        // frame written to the PNG.
        DrawLog.Begin(path);
        DrawLog.Camera(cam.X, cam.Y, cam.Z, cam.Pitch, cam.Yaw, cam.Roll, cam.Fov, r.Width, r.Height);
        DrawLog.States(f);
        if (DrawLog.Path != null)
            foreach (var a in f.Actors)
            {
                var obj = Host.Runtime.FindActorById(a.ObjectId);
                if (obj != null && UEInterpreter.ClassIsA(obj.Class, "ParticleFX"))
                    DrawLog.Line(FormattableString.Invariant(
                        $"FX\tname={a.Name}\talive={Host.Runtime.FrameProducer.FxStateOf(obj).Particles.Count}\tlod={UEInterpreter.AsFloat(obj.GetProp("LOD"))}\tage={UEInterpreter.AsFloat(obj.GetProp("Age"))}\telapsed={UEInterpreter.AsFloat(obj.GetProp("ElapsedTime"))}\temitted={UEInterpreter.ToInt(obj.GetProp("ParticlesEmitted"))}\tresidue={UEInterpreter.AsFloat(obj.GetProp("EmissionResidue"))}"));
            }
        DrawLog.MeshLods(f);
        r.RenderOffscreen(cam, out var pixels, true);
        DrawLog.Coronas(Cur.Coronas.Draws, f);
        DrawLog.End();
        Png.Write(path, r.Width, r.Height, pixels);
        Console.WriteLine($"shot -> {path}  cam {f.Camera.Location} rot {f.Camera.Rotation} fov {f.Camera.FovAngle}");
        Console.WriteLine($"shot views: mirror {r.MirrorPasses}, warp {r.WarpPasses}, sky {r.SkyPasses}, sampled {r.ViewsSampled}; Core frames "
            + string.Join(",", f.Views.Select(v => v.Kind + "@" + v.Parent)));

        // GetTotalMemory(true) forces a collection first, so "live" is memory still reachable. The
        // shifts by 20 give whole megabytes.
        void MemLine(string tag, int index)
        {
            long live = GC.GetTotalMemory(true);
            var info = GC.GetGCMemoryInfo(GCKind.FullBlocking);
            Console.WriteLine($"{tag} {index} gc {live >> 20} MB live {(info.HeapSizeBytes - info.FragmentedBytes) >> 20} MB frag {info.FragmentedBytes >> 20} MB rss {Environment.WorkingSet >> 20} MB");
        }

        double benchCoreMs = 0, benchDrawsMs = 0, benchRenderMs = 0, benchLightmapMs = 0;
        long actorsAt = UELevelRuntime.ProfileActorsTicks, frameAt = UELevelRuntime.ProfileFrameTicks, projectAt = UELevelRuntime.ProfileProjectTicks;
        var watch = new Stopwatch();
        // ZALMERA_MEMLOG N: memory every N frames. ZALMERA_MEMROUTE "N;cmd;cmd...": a console command every N frames, in turn.
        int memEvery = int.TryParse(Environment.GetEnvironmentVariable("ZALMERA_MEMLOG"), out var memN) ? memN : 0;
        string[] route = Environment.GetEnvironmentVariable("ZALMERA_MEMROUTE")?.Split(';');
        // ZALMERA_MEMROUTE "100;a;b" runs command a at frame 0, b at 100, a at 200 and so on. A
        // route with only a number is ignored.
        int routeEvery = route != null && route.Length > 1 ? int.Parse(route[0]) : 0;
        int leg = 0;
        for (int i = 0; i < bench; i++)
        {
            if (memEvery > 0 && i % memEvery == 0) MemLine("mem", i);
            if (routeEvery > 0 && i % routeEvery == 0)
            {
                MemLine("memleg", leg);
                string cmd = route[1 + leg++ % (route.Length - 1)];
                Console.WriteLine($"memroute '{cmd}' -> '{UEConsoleCommand.Execute(host.Runtime.Config, cmd)}' scene {host.Runtime.LatestFrame.Camera.Valid}");
            }
            // Each bench frame times the Core tick, then the scene update and draw building, then
            // the offscreen render, separately.
            PrepareStep(r.Width, r.Height);
            watch.Restart();
            host.Tick(1, 1f / 60);
            benchCoreMs += watch.Elapsed.TotalMilliseconds;
            benchLightmapMs += host.Runtime.LastLightmapMs;
            watch.Restart();
            AfterTick(r);
            FrameDraws(r, host.Runtime.LatestFrame);
            benchDrawsMs += watch.Elapsed.TotalMilliseconds;
            watch.Restart();
            if (host.Runtime.LatestFrame.Camera.Valid)
                r.RenderOffscreen(Camera.From(host.Runtime.LatestFrame.Camera), out _, false);
            benchRenderMs += watch.Elapsed.TotalMilliseconds;
        }
        // The fps figure is bench frames over total milliseconds: 300 frames in 5000 ms give 60.
        Console.WriteLine($"bench {bench} frames: core {benchCoreMs / bench:F2} ms (of which lightmaps {benchLightmapMs / bench:F2}), " +
            $"tiles+actors {benchDrawsMs / bench:F2} ms, render+GPU {benchRenderMs / bench:F2} ms, total {(benchCoreMs + benchDrawsMs + benchRenderMs) / bench:F2} ms " +
            $"=> {1000.0 * bench / (benchCoreMs + benchDrawsMs + benchRenderMs):F0} fps");
        if (UELevelRuntime.ProfileTicks && bench > 0)
        {
            // Converts stopwatch ticks to milliseconds per bench frame. Only the growth of the
            // profile counters during the bench is reported.
            double perFrame = 1000.0 / Stopwatch.Frequency / bench;
            Console.WriteLine($"core profile per frame: actors {(UELevelRuntime.ProfileActorsTicks - actorsAt) * perFrame:F2} ms, engine frame {(UELevelRuntime.ProfileFrameTicks - frameAt) * perFrame:F2} ms (of which projection {(UELevelRuntime.ProfileProjectTicks - projectAt) * perFrame:F2})");
        }
        Console.WriteLine("actors (last frame): " + Cur.Actors.Stats?.ToString());
        Console.WriteLine($"sprites: sprites {Cur.Sprites.Draws.Count}, particles {Cur.Particles.Draws.Count}, shadows {Cur.Decals.Draws.Count}, coronas {Cur.Coronas.Draws.Count}; refusals: {Cur.Sprites.Report} | {Cur.Particles.Report} | {Cur.Decals.Report} | {Cur.Coronas.Report}");
        Console.WriteLine("proctex: " + Proc.Journal());
        if (Environment.GetEnvironmentVariable("ZALMERA_PROCDBG") == "1")
            foreach (var key in r.TextureKeys)
            {
                // Renderer texture keys carry extra parts after '|'; only the path before it is
                // looked up.
                string cls = Metrics.Find(key.Split('|')[0])?.Class;
                if (cls != null && cls != "Texture") Console.WriteLine("procdbg used " + key + " class=" + cls);
            }
        Console.WriteLine($"hud: quads {r.HudQuads}, tiles {Hud.Tiles}, texts {Hud.Texts}, missing textures {Hud.TexMiss}+{r.HudMissing}, missing fonts {Hud.FontMiss}");
        Console.WriteLine($"scenes loaded: {SceneLoads}; lightmaps with dynamic lights (+0x48): {Host.Runtime.SurfaceLightmaps?.DynamicLightmaps ?? 0}");
        int nonZero = 0;
        // Counts texels of the first fog atlas where any of the four bytes is non-zero; with no
        // atlas it counts 0.
        var master = Fog.Atlases.Count > 0 ? Fog.Atlases[0] : Array.Empty<byte>();
        for (int i = 0; i < master.Length; i += 4)
            if ((master[i] | master[i + 1] | master[i + 2] | master[i + 3]) != 0) nonZero++;
        Console.WriteLine($"fog: sources in the frame {Host.Runtime.FogMaps?.LastLights}, tiles {Fog.Surfaces.Count}, non-zero texels {nonZero} (master atlas)");
        Console.WriteLine($"movers: zone changes (lightmap layer) during the measurement {Host.Runtime.MoverLightmaps?.ZoneSwitches}; world: panned batches {r.PannedBatches}, animated {r.AnimatedBatches}");
        return 0;
    }

    // --video DIR: a PNG per tick at 30 Hz.
    static int Video(ZALMERA.UEScript.UEGameEngine host, Renderer r, string dir, int frames)
    {
        Directory.CreateDirectory(dir);
        for (int i = 0; i < frames; i++)
        {
            PrepareStep(r.Width, r.Height);
            host.Tick(1, 1f / 30);
            var f = host.Runtime.LatestFrame;
            if (!f.Camera.Valid) continue;
            // Only frames with a camera reach AfterTick here, and the frame is read again after it
            // in case a new scene loaded.
            AfterTick(r);
            f = host.Runtime.LatestFrame;
            var cam = Camera.From(f.Camera);
            FrameDraws(r, f);
            r.RenderOffscreen(cam, out var pixels, true);
            Png.Write(Path.Combine(dir, $"f{i:D4}.png"), r.Width, r.Height, pixels);
        }
        Console.WriteLine($"video: {frames} frames -> {dir}");
        return 0;
    }

    // --movers: the brush geometry of every brush actor in the frame.
    static int MoverProbe(ZALMERA.UEScript.UEGameEngine host)
    {
        var frame = host.Runtime.LatestFrame;
        int brushActors = 0;
        foreach (var a in frame.Actors)
        {
            if (a.DrawType != 3) continue; // DT_Brush
            var obj = host.Runtime.FindActorById(a.ObjectId);
            if (obj == null) continue;
            try
            {
                var model = host.Runtime.BrushModelOf(obj);
                var geo = model.BuildStaticGeometry();
                int withLightmap = geo.Surfaces.Count(x => x.LightMap >= 0);
                Console.WriteLine($"{a.Name,-22} {a.Class,-16} brush={a.Mover.BrushName} nodes={geo.Nodes.Length} surfs={geo.Surfaces.Length} lightmaps={geo.LightMaps.Length} surfsWithLm={withLightmap} polysRef={model.ParseTables?.PolysRef} zone={a.ZoneNumber}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{a.Name} {a.Class}: REFUSED {e.Message}");
            }
            brushActors++;
        }
        Console.WriteLine($"brush actors in the frame: {brushActors}");
        return 0;
    }

    // --mover-lmatlas OUT ZONE: the mover lightmaps lit as if every mover stood in ZONE, as text.
    static int MoverLmAtlas(ZALMERA.UEScript.UEGameEngine host, string outPath, int zone)
    {
        var movers = host.Runtime.BuildMoverGeometry(_ => zone);
        var lightmaps = new LevelSurfLightmapRuntime(movers.Geometry, movers.LightBits);
        lightmaps.Update(host.Runtime.LatestFrame, host.Runtime.FrameProducer?.LightmapFx, host.Runtime.ZoneAmbientHSB, null);
        var geo = movers.Geometry;
        var sb = new System.Text.StringBuilder();
        sb.Append("lm ").Append(geo.LightMaps.Length).Append('\n');
        // A lightmap counts as used when at least one surface refers to it; negative indices mean
        // no lightmap.
        var used = new bool[geo.LightMaps.Length];
        foreach (var s in geo.Surfaces)
            if (s.LightMap >= 0) used[s.LightMap] = true;
        for (int i = 0; i < geo.LightMaps.Length; i++)
            sb.Append(geo.LightMaps[i].UClamp).Append(' ').Append(geo.LightMaps[i].VClamp).Append(' ').Append(used[i] ? 1 : 0).Append('\n');
        foreach (var t in lightmaps.Tiles)
            sb.Append("tile ").Append(t.LightMap).Append(' ').Append(t.Width).Append(' ').Append(t.Height).Append(' ')
                .Append(t.Frame ? 1 : 0).Append(' ').Append(t.Zone).Append('\n')
                .Append(Convert.ToHexString(t.Rgb)).Append('\n');
        File.WriteAllText(outPath, sb.ToString());
        Console.WriteLine($"mover-lmatlas: lightmaps {geo.LightMaps.Length}, tiles {lightmaps.Tiles.Count}, zone {zone} -> {outPath}");
        return 0;
    }

    // The refresh rate of the display the window is on; 0 when SDL does not know it.
    static double DisplayHz(Renderer r)
    {
        // SDL returns null or a refresh rate of 0 when it does not know the mode, and both give 0
        // here.
        SDL_DisplayMode* mode = SDL3.SDL_GetCurrentDisplayMode(SDL3.SDL_GetDisplayForWindow(r.Window));
        return mode != null && mode->refresh_rate > 0 ? mode->refresh_rate : 0;
    }

    /// <summary>
    /// Ordinal prefix match against LibraryNoise; null is never noise.
    /// </summary>
    static bool IsLibraryNoise(string s) =>
        s != null && Array.Exists(LibraryNoise, p => s.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// Loads the install's icon file and sets the largest image in it as the window icon. Failures
    /// are printed, and the window keeps running without an icon.
    /// </summary>
    unsafe static void SetWindowIcon(Renderer r, string root)
    {
        // The game's own icon from the install.
        string path = ZALMERA.UEScript.UEInstallPath.File(Path.Combine(root, "System", "hp.ico")) ?? Path.Combine(root, "System", "hp.ico");
        try
        {
            var (w, h, px) = HPEngine.Packaging.GameIcon.DecodeLargest(File.ReadAllBytes(path));
            // The pixel array is pinned while SDL builds a surface over it.
            fixed (byte* pp = px)
            {
                SDL_Surface* s = SDL3.SDL_CreateSurfaceFrom(w, h, SDL3.SDL_PIXELFORMAT_RGBA32, (IntPtr)pp, w * 4);
                // SDL copies the icon, so the local pixel buffer does not need to outlive this call.
                if (s == null || !SDL3.SDL_SetWindowIcon(r.Window, s))
                    Console.Error.WriteLine("[Icon] " + path + ": " + SDL3.SDL_GetError());
                else Console.WriteLine($"[Icon] {path} {w}x{h}");
                // The surface is destroyed whether or not setting the icon succeeded.
                if (s != null) SDL3.SDL_DestroySurface(s);
            }
        }
        catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException
            || e is FormatException || e is NotSupportedException || e is ArgumentOutOfRangeException)
        { Console.Error.WriteLine($"[Icon] {path}: {e.Message} — window without an icon"); }
    }
}
