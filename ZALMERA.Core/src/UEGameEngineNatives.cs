/*
 * Runs a headless game engine. It registers the script natives, which mostly forward to the level
 * runtime. It drives the per-tick world loop, including level travel and loading or refusing
 * saves. It records each step as text lines in a shared journal. The constructor reads the
 * viewport size from the default ini, binds the frame producer and headless viewport, hooks
 * runtime callbacks, and then registers natives in a "base" pass and a "headless" pass, so each
 * native's provider is booked and its first call is journaled. TickWorld runs clock, input,
 * actors, entry world, any pending travel, and then cuts or holds a frame. Console save handlers,
 * the travel path and the HUD popup all share `_localPlayer` and the pending load notice, and save
 * paths need `SetGameRoot` or `SaveDirOverride` to be set first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using ZALMERA.Core;
using UELib;
using UELib.Core;
using UELib.Types;

namespace ZALMERA.UEScript
{
    public class UEGameEngineNatives : UENativesCore
    {
        /// <summary>
        /// Root runtime that owns the worlds. `Runtime` resolves to its CurrentWorld on every read,
        /// so lambdas that read `Runtime` reach whichever world is current when they run.
        /// </summary>
        internal readonly UELevelRuntime MainRuntime = new();
        /// <summary>
        /// Names of the active mods. They are passed to save writing and save checking. When the
        /// list is non-empty, a save refused for differing scripts leaves the "turn the mods off"
        /// notice.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<string> ActiveMods = System.Array.Empty<string>();
        /// <summary>
        /// Maps a tick number to a ServerTravel (url, items) that TickWorld fires on that tick.
        /// Entries are never removed, so running the same tick number again fires the probe again.
        /// </summary>
        private readonly Dictionary<int, (string url, bool items)> _travelProbe = new();

        /// <summary>
        /// True unless the variable is exactly "1", so an unset variable means detailed. It gates
        /// walking_floor lines for actors other than the local player, and the decal attach/detach
        /// lines.
        /// </summary>
        private static readonly bool DetailedJournal = Environment.GetEnvironmentVariable("ZALMERA_COMPACT_JOURNAL") != "1";
        /// <summary>
        /// Set by the variable being "1". It turns on the runtime's load-stutter emulation and
        /// hardware render device selection in LoadInputBindings.
        /// </summary>
        internal static readonly bool AsPlayer = Environment.GetEnvironmentVariable("ZALMERA_AS_PLAYER") == "1";
        /// <summary>
        /// Function names matched case-insensitively by BootstrapPlayWorld's call probe. Each
        /// matching call is recorded as "name@class" in LoginEventsForTest.
        /// </summary>
        private static readonly HashSet<string> LoginEventNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Login", "TravelPreAccept", "AcceptInventory", "TravelPostAccept", "PostLogin",
        };
        /// <summary>
        /// Wall-clock seconds from raw Stopwatch ticks, for example 20,000,000 ticks at a frequency
        /// of 10,000,000 gives 2.0. The delegate can be replaced, and TickWorld hands it to the
        /// load-map fade.
        /// </summary>
        public Func<double> WallSeconds = () => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        /// <summary>
        /// Holds -1 until TickWorld starts. TickWorld then sets it to each tick index at the top of
        /// that tick.
        /// </summary>
        internal int _currentTick = -1;
        /// <summary>
        /// Parsed from the default ini. It supplies the windowed viewport size read in the
        /// constructor.
        /// </summary>
        private readonly UEIniFile _ini;
        /// <summary>
        /// DefUser.ini found beside the default ini, or null when that file does not exist.
        /// </summary>
        private readonly UEIniFile _userIni;
        /// <summary>
        /// A second, separate parse of the same default ini file.
        /// </summary>
        private readonly UEIniFile _iniCore;
        /// <summary>
        /// Static, so it is shared by every instance. Keyed case-insensitively by GetNextInt's
        /// array path. A snapshot counts only while its registry reference and both generation
        /// counters still match the live ones.
        /// </summary>
        private static readonly Dictionary<string, (ZALMERA.Core.UEClassRegistry registry, int gen, int unrGen, List<UERegistry.ObjectInfo> objs)> _nextIntCache = new(StringComparer.OrdinalIgnoreCase);

        // Which registration pass booked each native; the first call of each native is journaled.
        internal readonly Dictionary<string, string> _provider = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names already journaled. HashSet.Add returns true only on the first insertion, which is
        /// what makes the "native ... provider=" line appear once per name.
        /// </summary>
        internal readonly HashSet<string> _journaledNatives = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Label that Pair stamps into `_provider`. The constructor switches it to "base" for the
        /// inherited op groups, then back to "headless".
        /// </summary>
        private string _registering = "headless";

        /// <summary>
        /// System directory derived from the default ini path. It feeds edition data, the mesh
        /// catalog, input bindings, the play-world config and the entry world.
        /// </summary>
        internal readonly string _systemDir;
        /// <summary>
        /// Windowed viewport size parsed from the ini. It sizes the frame producer and the headless
        /// viewport.
        /// </summary>
        private readonly int _viewportX;
        private readonly int _viewportY;
        /// <summary>
        /// Appended to by every BootstrapPlayWorld and never cleared, so a second bootstrap's
        /// login_events line repeats the earlier events too.
        /// </summary>
        internal readonly System.Collections.Generic.List<string> LoginEventsForTest = new();
        /// <summary>
        /// Current world, read anew on each access. After a travel, calls made through it reach the
        /// new world.
        /// </summary>
        internal UELevelRuntime Runtime => MainRuntime.CurrentWorld;

        /// <summary>
        /// Makes sure the main runtime's entry world exists, using the system directory of this
        /// install.
        /// </summary>
        internal void EnsureEntryWorld(UEInterpreter interp) => MainRuntime.EnsureEntryWorld(interp, _systemDir);
        /// <summary>
        /// Edition data looked up from the system directory on each access.
        /// </summary>
        internal UEEdition.DataSet DataSet => UEEdition.OfSystem(_systemDir).Data;
        /// <summary>
        /// The current world's own Actors list, not a copy, so counts read from it are live.
        /// </summary>
        internal System.Collections.Generic.List<UEObject> _actors => Runtime.Actors;
        /// <summary>
        /// Install root: maps resolve under Maps and, unless overridden, saves under Save.
        /// </summary>
        internal string _gameRoot;
        /// <summary>
        /// Besides storing the root, points the shared sound and music catalogs at it, so Sound
        /// loads in DynamicLoadObject resolve from the same install.
        /// </summary>
        public void SetGameRoot(string root)
        {
            _gameRoot = root;
            UESoundCatalog.Shared.SetSource(root);
            UEMusicCatalog.Shared.SetSource(root);
        }
        /// <summary>
        /// The override wins when set. Otherwise this is &lt;root&gt;\Save, which needs `_gameRoot`
        /// to have been set.
        /// </summary>
        private string SaveDir => SaveDirOverride ?? System.IO.Path.Combine(_gameRoot, "Save");
        /// <summary>
        /// When non-null, replaces &lt;root&gt;\Save for every save read and write.
        /// </summary>
        internal string SaveDirOverride;
        /// <summary>
        /// Body path for a stem such as "save3", built by the level runtime under SaveDir.
        /// </summary>
        private string SaveFilePath(string stem) => UELevelRuntime.SaveBodyPath(SaveDir, stem);

        // Reads a save body and checks that its map exists and that the loaded
        // scripts fit it; packages raised by the check are journaled.
        private bool TryReadSave(
            UEInterpreter interp, string path, out byte[] data, out string map, out string mapPath,
            out string reason, out bool otherScripts)
        {
            // Every out is defined before anything can throw, so the catch path returns a null or
            // false for whatever was not reached.
            data = null; map = null; mapPath = null; reason = null; otherScripts = false;
            try
            {
                // Read, validation and script-check failures that surface as InvalidDataException,
                // IOException or UnauthorizedAccessException are turned into a refusal reason
                // below, with `otherScripts` left false.
                data = System.IO.File.ReadAllBytes(path);
                // Yields the map name the save body names. That name is turned into
                // <root>\Maps\<map>.unr.
                map = UELevelRuntime.ValidateSavedGame(data);
                mapPath = System.IO.Path.Combine(_gameRoot, "Maps", map + ".unr");
                // Takes the install-resolved path when there is one, and falls back to the literal
                // combined path.
                mapPath = UEInstallPath.File(mapPath) ?? mapPath;
                // Packages loaded while the scripts are checked are appended after this count. For
                // example, 12 before and 14 after journals the packages at indexes 12 and 13.
                int packagesBeforeResolve = UEClassRegistry.Shared.Packages.Count;
                // A null reason means the save fits. A missing map refuses at once, without
                // comparing scripts.
                reason = !System.IO.File.Exists(mapPath)
                    ? "the save's map " + map + " is not in this game"
                    : UELevelRuntime.SaveScriptMismatch(data, mapPath, interp, ActiveMods);
                var raised = new System.Collections.Generic.List<string>();
                for (int i = packagesBeforeResolve; i < UEClassRegistry.Shared.Packages.Count; i++)
                    raised.Add(UEClassRegistry.Shared.Packages[i].PackageName);
                _journal.Add(
                    "load_savegame_check packages_raised=" +
                    (raised.Count == 0 ? "-" : string.Join(",", raised)) + " " +
                    "verdict=" + (reason == null ? "fits" : "refused"));
                // True only when the save was refused while its map exists, which means the
                // difference lies in the scripts. The caller then tries a restart with the saved
                // progress.
                otherScripts = reason != null && System.IO.File.Exists(mapPath);
                // Returns true only when the reason is null, that is, when the map exists and the
                // scripts fit.
                return reason == null;
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException
                || ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // The exception message becomes the refusal reason. `data` or `map` may already be
                // set at this point.
                reason = ex.Message;
                return false;
            }
        }

        // How long the load notice stands, and the widest text it may carry.
        private const float LoadNoticeSeconds = 6f;
        /// <summary>
        /// Upper bound for the measured width of the mod-specific notice. Beyond it, or when the
        /// width cannot be measured, TickWorld falls back to a shorter fixed text.
        /// </summary>
        private const int LoadNoticeMaxWidth = 608;

        // Width of the text in the console's LocalSmallFont (Canvas.TextSize).
        // Unmeasurable text reports -1.
        private float LoadNoticeWidth(UEInterpreter interp, string text)
        {
            // Follows local player, then Player, then Console. A missing link anywhere leaves the
            // font null, and the width comes out as -1.
            var console = (_localPlayer?.GetProp("Player") as UEObject)?.GetProp("Console") as UEObject;
            object font = console?.GetProp("LocalSmallFont");
            // Throwaway canvas carrying only Font and zero clips. It exists only so TextSize has a
            // canvas to measure against.
            UEObject canvas = new() { Interp = interp };
            canvas.Props["Font"] = font;
            canvas.Props["ClipX"] = 0f;
            canvas.Props["ClipY"] = 0f;

            // Returns -1 when there is no font or TextSize reports failure. TickWorld's `0 <= w`
            // test treats that as not fitting.
            return font != null && FrameProducer.TextSize(canvas, text, out float width, out _)
                ? width : -1f;
        }

        // Shows the pending load notice in a HUD warning popup once the level
        // runs unpaused with no popup and no menu book open.
        private void TryShowLoadNotice(UEInterpreter interp)
        {
            // No notice is pending. The gates below return early without clearing it, so the
            // notice waits for a later tick.
            if (_loadNotice == null) return;
            var levelInfo = interp.GetLevelInfo();
            var hud = _localPlayer?.GetProp(PK.myHUD) as UEObject;
            // Only a HUD whose class is a baseHud carries the popup used here.
            if (hud == null || !UEInterpreter.ClassIsA(hud.Class, "baseHud")) return;
            // A popup already on screen defers the notice, so the two are not stacked.
            if (hud.GetProp("curPopup") is UEObject) return;
            // Defers while LevelAction is nonzero or while anyone holds the Pauser.
            if (levelInfo == null || UEInterpreter.ToInt(levelInfo.GetProp("LevelAction")) != 0
                || !string.IsNullOrEmpty(levelInfo.GetProp(PK.Pauser)?.ToString()))
                return;
            var menuBook = ((_localPlayer.GetProp("Player") as UEObject)?.GetProp("Console") as UEObject)
                ?.GetProp(PK.menuBook) as UEObject;
            // Defers while the console's menu book is open.
            if (menuBook != null && UEValue.ToBool(menuBook.GetProp("bIsOpen"))) return;
            string text = _loadNotice;
            // Cleared before the popup is made, so a notice that fails to show is consumed rather
            // than retried every tick.
            _loadNotice = null;
            var warningClass = ZALMERA.Core.UEClassRegistry.Shared.Find("HPBase", "baseWarning");
            // ShowPopup is invoked with the warning class only when both are found. Otherwise
            // curPopup stays null and the no_popup branch journals.
            var showPopup = interp.FindEventFunction(hud, "ShowPopup");
            if (warningClass != null && showPopup != null)
                interp.Invoke(hud, showPopup, new object[] { warningClass });
            var popup = hud.GetProp("curPopup") as UEObject;
            if (popup == null)
            {
                _journal.Add("load_notice not_shown no_popup");
                ZALMERA.Core.UETrace.Info("[Save] load notice not shown: these scripts have no HPBase.baseWarning popup");
                return;
            }
            // The text and lifespan are set on the popup after ShowPopup has created it. The popup
            // then stands for LoadNoticeSeconds.
            popup.Props["DisplayText"] = text;
            popup.Props["LifeSpan"] = LoadNoticeSeconds;
            // Remembered so that a later save can remove it through DropLoadNoticeForSave.
            _loadNoticePopup = popup;
            // The journal carries the measured small-font width beside the limit, so the fit can
            // be checked from the log.
            _journal.Add($"load_notice shown text=\"{text}\" seconds={LoadNoticeSeconds.ToString(CultureInfo.InvariantCulture)} " +
                $"small_font_width={LoadNoticeWidth(interp, text).ToString(CultureInfo.InvariantCulture)} max={LoadNoticeMaxWidth}");
        }

        // A save removes the standing load notice and its popup first.
        private void DropLoadNoticeForSave(UEInterpreter interp)
        {
            // Clears the pending notice too, so a notice not yet shown is not shown after the
            // save.
            _loadNotice = null;
            var popup = _loadNoticePopup;
            _loadNoticePopup = null;
            // A popup already marked bDeleteMe needs no further destroy.
            if (popup == null || UEValue.ToBool(popup.GetProp("bDeleteMe"))) return;
            var hud = _localPlayer?.GetProp(PK.myHUD) as UEObject;
            // While the popup is still the HUD's current one, the HUD's DestroyPopup event removes
            // it so the HUD's own reference is cleared too. Otherwise the actor is destroyed
            // directly.
            if (hud != null && ReferenceEquals(hud.GetProp("curPopup"), popup))
                interp.Invoke(hud, interp.FindEventFunction(hud, "DestroyPopup"), Array.Empty<object>());
            else
                DestroyActorCore(interp, popup);
            _journal.Add("load_notice dropped_for_save");
        }

        /// <summary>
        /// Installs static console handlers that capture this instance and `interp`. Installing
        /// again replaces the earlier handlers.
        /// </summary>
        public void InstallSaveGameHandlers(UEInterpreter interp)
        {
            UEConsoleCommand.SaveGameHandler = slot =>
            {
                // The notice popup is removed before serializing, so it is not written into the
                // save body.
                DropLoadNoticeForSave(interp);
                // Creates the save directory, and does nothing if it already exists.
                Directory.CreateDirectory(SaveDir);
                // A single stopwatch times both phases. For example, 40.0 ms elapsed after
                // SaveGame and 45.5 ms in total journal ser_ms=40.0 and write_ms=5.5.
                var sw = Stopwatch.StartNew();
                byte[] body = Runtime.SaveGame(interp, ActiveMods);
                double serMs = sw.Elapsed.TotalMilliseconds;
                // Slot 2 becomes stem "save2" under SaveDir.
                string file = SaveFilePath($"save{slot}");
                File.WriteAllBytes(file, body);
                _journal.Add($"savegame slot={slot} file={Path.GetFileName(file)} bytes={body.Length} " +
                    $"ser_ms={serMs:F1} write_ms={sw.Elapsed.TotalMilliseconds - serMs:F1}");
                // An animation-channel digest is journaled next to the save, so it can be compared
                // with the load_savegame_channels line written after a load.
                _journal.Add("savegame_channels " + Runtime.AnimChannelDigest());
                // An empty string is the console command's reply.
                return "";
            };
            UEConsoleCommand.OpenHandler = url =>
            {
                // Hands the URL to the current world's RequestOpen and replies with an empty
                // string.
                Runtime.RequestOpen(interp, url);
                return "";
            };
            // An exit request is only journaled, and nothing is shut down here.
            UEConsoleCommand.ExitHandler = () => _journal.Add("exit_request");
            // Forwards a flush to the current world's FlushGCache.
            UEConsoleCommand.FlushHandler = () => Runtime.FlushGCache();
        }

        /// <summary>
        /// Shared journal list from the caller. Every journal line ends up here, and
        /// Runtime.Journal points at its Add until DisableJournal.
        /// </summary>
        internal readonly List<string> _journal;
        /// <summary>
        /// Set by DisableJournal. It gates walking_floor, decal and input journaling, while the
        /// other direct `_journal.Add` calls continue.
        /// </summary>
        private bool _journalOff;
        /// <summary>
        /// Source of the skeletal-mesh hash fields for the runtime's MeshHashFieldsHook.
        /// </summary>
        internal readonly Hp1SkeletalMeshCatalog _skeletalMeshes;
        /// <summary>
        /// Set by BootstrapPlayWorld, a map travel, a save load or a restart. Its Interp is the
        /// fallback interpreter for producer-side destroys and frame builds.
        /// </summary>
        internal UEObject _localPlayer;
        private string _loadNotice;        // the refusal notice waiting to be shown
        private UEObject _loadNoticePopup; // the popup it stands in
        /// <summary>
        /// When true, LoadInputBindings selects the hardware render device even when AsPlayer is
        /// off.
        /// </summary>
        internal bool SelectHardwareRenderDevice;
        /// <summary>
        /// Called once per tick after the level clock advances, with the tick index and that tick's
        /// level delta.
        /// </summary>
        public System.Action<UEInterpreter, int, float> InputHook;
        /// <summary>
        /// Set by EnableSurfaceLightmapsInFrame. Each tick then publishes the world static once,
        /// whenever it is still missing.
        /// </summary>
        internal bool _publishWorldStaticForLightmaps;
        /// <summary>
        /// Map path given to SetBrushSource, kept beside the runtime's copy.
        /// </summary>
        internal string _brushMapPath;

        /// <summary>
        /// Headless by default, and replaceable through UseViewportDevice. Console commands resize
        /// through it.
        /// </summary>
        internal IViewportDevice _viewport;
        /// <summary>
        /// Per-tick hook order: TickBegin, InputHook, BeforeActorsPass, BeforeFrame, AfterFrame,
        /// then JournalStream when streaming. TickWorldEnd follows the whole loop.
        /// </summary>
        public System.Action<int> TickBegin;
        public System.Action<UEInterpreter, int> BeforeActorsPass;
        public System.Action<int> BeforeFrame;
        public System.Action<UEInterpreter, int, WorldFrame, float> AfterFrame;
        public System.Action JournalStream;
        public System.Action<UEInterpreter> TickWorldEnd;
        /// <summary>
        /// Called with the actor and raw arguments in SetLocation before the move is made.
        /// </summary>
        public System.Action<UEObject, object[]> SetLocationProbe;
        /// <summary>
        /// Passed to the runtime's actor pass on each tick.
        /// </summary>
        public System.Action<Exception> ActorTickBoundaryProbe;
        /// <summary>
        /// The steps run in dependency order: ini values, then the frame producer, then the
        /// viewport and runtime hooks that read it, then native registration. A missing viewport
        /// key throws InvalidDataException, and a non-numeric one makes int.Parse throw.
        /// </summary>
        public UEGameEngineNatives(
            uint seed, System.Collections.Generic.List<string> journal, string defaultIni,
            Hp1SkeletalMeshCatalog skeletalMeshes)
            : base(seed)
        {
            _journal = journal;
            _ini = new UEIniFile(defaultIni);
            // A separate parse of the same file as `_ini`.
            _iniCore = new UEIniFile(defaultIni);
            // DefUser.ini is optional, and its absence leaves `_userIni` null.
            string userIniPath = Path.Combine(UELevelRuntime.SystemDirOfDefaultIni(defaultIni), "DefUser.ini");
            _userIni = File.Exists(userIniPath) ? new UEIniFile(userIniPath) : null;
            _skeletalMeshes = skeletalMeshes;
            _systemDir = UELevelRuntime.SystemDirOfDefaultIni(defaultIni);
            // Both sizes are required, and each one is parsed from the WinDrv.WindowsClient
            // section.
            _viewportX = int.Parse(_ini.Get("WinDrv.WindowsClient", "WindowedViewportX")
                ?? throw new System.IO.InvalidDataException("WindowedViewportX missing from Default.ini"));
            _viewportY = int.Parse(_ini.Get("WinDrv.WindowsClient", "WindowedViewportY")
                ?? throw new System.IO.InvalidDataException("WindowedViewportY missing from Default.ini"));
            // Binding must come first, because the viewport and the destroy callback below read
            // FrameProducer.
            BindFrameProducer(new UEWorldFrameProducer(_systemDir, _viewportX, _viewportY));
            // The headless viewport starts at the ini size with 4 color bytes.
            _viewport = new HeadlessViewportDevice(FrameProducer, _viewportX, _viewportY, 4);
            // The producer's destroy requests run through the same destroy as the Destroy native,
            // using the effect's interpreter or the local player's.
            FrameProducer.DestroyActor = fx =>
                DestroyActorCore(fx.Interp ?? _localPlayer?.Interp, fx);
            // `Runtime` is the current world at construction time, so these hooks land on that
            // world.
            Runtime.Journal = _journal.Add;
            Runtime.DetailedJournal = DetailedJournal;
            UELevelRuntime.ProfileTicks = Environment.GetEnvironmentVariable("ZALMERA_TICK_PROF") == "1";
            // Runs the single line check with the actor as both the tracer and the owner to skip.
            // It journals walking_floor only for an exact floor probe: flags 6, zero extent, and
            // an end 20 units straight below the start, such as (0,0,100) to (0,0,80).
            Runtime.LineTraceHook = (i2, actor, start, end, extent, traceFlags) =>
            {
                var hit = SingleLineCheckResult(i2, actor, actor, start, end, extent, traceFlags);
                if (traceFlags == 6 && extent == UEVector.zero && end.z == start.z - 20f
                    && end.x == start.x && end.y == start.y && !_journalOff
                    && (DetailedJournal || actor == _localPlayer))
                    _journal.Add("walking_floor actor=" + actor.GetProp("Name") +
                        " from=" + start + " blocked=" + (hit.Blocked ? "true" : "false") +
                        " fraction=" + hit.Time.ToString("R") +
                        " normal=" + hit.Normal + " node=" + hit.Node +
                        " surfFlags=" + _bsp.SurfFlags(hit.Node) +
                        " hit=" + (hit.Actor?.GetProp("Name") ?? "None"));
                return hit;
            };
            // World-side far moves go through the same FarMove as SetLocation, with neither test
            // nor no-check.
            Runtime.FarMoveHook = (i2, actor, newLoc) => FarMoveActor(i2, actor, newLoc, false, false);
            Runtime.FrandHook = NextRandomFrandSt0;
            Runtime.FrameProducer = FrameProducer;
            FrameProducer.AudioRuntime = Runtime;
            Runtime.EmulateLoadStutter = AsPlayer; // only the single-player cycle pays it
            Runtime.LoadMeshCatalogFromInstall(_systemDir);
            // Destroy cleanup is set to do nothing.
            Runtime.DestroyCleanupHook = self => { };
            // Mesh hash fields are looked up in the skeletal catalog by mesh name and object path.
            Runtime.MeshHashFieldsHook = meshRef =>
                _skeletalMeshes.GetHashFields(meshRef.Name, meshRef.ObjectPath);
            // The runtime can describe a function's call targets through NativeCandidates.
            Runtime.DescribeCandidates = NativeCandidates;

            // Inherited operator groups are booked under "base" in `_provider`.
            _registering = "base";
            RegisterBoolOps();
            RegisterIntOps();
            RegisterByteOps();
            RegisterFloatOps();
            RegisterStringOpsPure();
            RegisterTypeOpsPure();
            RegisterStateOpsPure();
            // Entry-level ops receive a getter, so they read MainRuntime when called.
            RegisterEntryLevelOps(() => MainRuntime);
            // Localization ops read SaveDir lazily, so a later SetGameRoot or override is
            // honoured.
            RegisterLocalizationOps(() => SaveDir);
            RegisterMathOps();
            RegisterVectorOps();
            // Everything registered from here on is booked as "headless".
            _registering = "headless";
            // Log, Warn and Error journal their first argument, or an empty string without one.
            Pair(231, "Log", (interp, frame, args) =>
            {
                _journal.Add("log " + (args.Length > 0 ? args[0]?.ToString() : "") );
                return null;
            });
            Pair(232, "Warn", (interp, frame, args) =>
            {
                _journal.Add("warn " + (args.Length > 0 ? args[0]?.ToString() : "") );
                return null;
            });
            Pair(233, "Error", (interp, frame, args) =>
            {
                _journal.Add("error " + (args.Length > 0 ? args[0]?.ToString() : "") );
                // Besides journaling, Error destroys the calling actor. Context is preferred over
                // Object here, as in the natives below.
                DestroyActorCore(interp, frame.Context ?? frame.Object);
                return null;
            });
            // The class argument is required and a missing one throws. Non-Sound classes resolve
            // through ResolveDynamicLoad, whose callback journals packages it cannot check. Sounds
            // come from the shared catalog with mayFail off, and their duration is journaled.
            Pair(0, "DynamicLoadObject", (interp, frame, args) =>
            {
                // NameArg yields "None" for an absent or null path.
                var path = args.Length > 0 ? NameArg(args, 0) : null;
                var type = args.Length > 1 ? args[1] as UELib.Core.UClass : null;
                if (type == null)
                    throw new InvalidDataException("DynamicLoadObject missing class for '" + path + "'");
                if (!string.Equals(type.Name?.ToString(), "Sound", StringComparison.OrdinalIgnoreCase))
                {
                    object loaded = UENativesCore.ResolveDynamicLoad(path, type.Name?.ToString(),
                        pkg => _journal.Add("dynamic_load_unverifiable package=" + pkg +
                            " path=" + path +
                            " (the script registry does not load this package — existence cannot be checked)"));
                    _journal.Add($"dynamic_load class={type.Name} path={path} found={(loaded != null ? "true" : "false")}");
                    return loaded;
                }

                var loadedSound = UESoundCatalog.Shared.Load(path, mayFail: false);
                _journal.Add("dynamic_load class=Sound path=" + path + " found=" +
                    (loadedSound != null ? "true" : "false") +
                    (loadedSound != null ? $" duration={loadedSound.Duration:R}" : ""));
                return loadedSound;
            });
            Pair(0, "GetSoundDuration", (interp, frame, args) =>
                Runtime.GetSoundDurationNative(interp, frame, args));
            // A method group is bound to the world that is current at registration. Lambdas such
            // as the ones above reread `Runtime` on every call.
            Pair(259, "PlayAnim", Runtime.PlayAnimNative);
            Pair(260, "LoopAnim", Runtime.LoopAnimNative);
            Pair(294, "TweenAnim", Runtime.TweenAnimNative);
            Pair(261, "FinishAnim", Runtime.FinishAnimNative);
            Pair(282, "IsAnimating", Runtime.IsAnimatingNative);
            Pair(263, "HasAnim", Runtime.HasAnimNative);
            Pair(293, "GetAnimGroup", Runtime.GetAnimGroupNative);
            Pair(312, "VisibleCollidingActors", (interp, frame, args) =>
                Runtime.VisibleCollidingActorsNative(interp, frame, args));
            // Returns a struct bag of Min, Max and IsValid=1, or null when there is no calling
            // actor.
            Pair(286, "GetWorldCollisionBox", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                // Reads the optional first argument as the intersecting-on-world-min-res flag,
                // false when absent.
                bool intersectingOnWorldMinRes = args != null && args.Length > 0 && UEInterpreter.ToBool(args[0]);
                var (boxMin, boxMax) = Runtime.WorldCollisionBox(self, intersectingOnWorldMinRes);
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Min"] = boxMin,
                    ["Max"] = boxMax,
                    ["IsValid"] = (byte)1,
                };
            });
            Pair(304, "AllActors", (interp, frame, args) =>
                Runtime.AllActorsNative(interp, frame, args));
            Pair(305, "ChildActors", (interp, frame, args) =>
                Runtime.ChildActorsNative(interp, frame, args));
            Pair(306, "BasedActors", (interp, frame, args) =>
                Runtime.BasedActorsNative(interp, frame, args));
            // Keyboard state is reset only when the actor's Player is a Viewport.
            Pair(544, "ResetKeyboard", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self?.GetProp(PK.Player) is UEObject p
                    && UEInterpreter.ClassIsA(p.Class, "Viewport"))
                    Runtime.Input?.ResetKeyboard(Runtime.Config);
                return null;
            });
            Pair(0, "ResetConfig", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                // Resets the config of the caller's class against the global config and the
                // current world's actors.
                UEObjectConfig.ResetConfig(UEConfig.Global, self?.Class, interp, Runtime.Actors);
                return null;
            });
            // Builds a URL from the User section's DefaultPlayer entries and returns the option
            // named by the argument. For example, entry Class=Foo and argument "Class" gives
            // "Foo", and an unknown key gives "".
            Pair(0, "GetDefaultURL", (interp, frame, args) =>
            {
                var u = new UEUrl();
                foreach (var kv in Runtime.Config.Section("User", "DefaultPlayer"))
                    u.AddOption(kv.Key + "=" + kv.Value);
                return u.GetOption((args.Length > 0 ? args[0] : null) + "=", "");
            });
            // Adds key=value to the current world's LastUrl, and throws if no level is loaded. A
            // true third argument also saves that key to the User DefaultPlayer section.
            Pair(546, "UpdateURL", (interp, frame, args) =>
            {
                string key = args.Length > 0 ? args[0] + "" : "";
                string value = args.Length > 1 ? args[1] + "" : "";
                bool save = args.Length > 2 && UEInterpreter.ToBool(args[2]);
                var url = Runtime.LastUrl
                    ?? throw new InvalidOperationException("UpdateURL: LastURL not set (level not loaded)");
                url.AddOption(key + "=" + value);
                if (save) url.SaveURLConfig(Runtime.Config, "User", "DefaultPlayer", key);
                return null;
            });
            Pair(0, "ClientTravel", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                // Only an actor holding a Player travels. It receives PreClientTravel before the
                // request is queued with the URL, travel type and items flag.
                if (!(self?.GetProp(PK.Player) is UEObject)) return null;
                UELifecycle.CallEventArgs(interp, self, "PreClientTravel");
                Runtime.RequestClientTravel(args.Length > 0 ? args[0] + "" : "",
                    args.Length > 1 ? UEInterpreter.ToInt(args[1]) : 0,
                    args.Length > 2 && UEInterpreter.ToBool(args[2]));
                return null;
            });
            Pair(0, "GetNextInt", (interp, frame, args) =>
            {
                // Past the end of the list, GetNextInt returns "" instead of an object name.
                var r = NextInt(args);
                return r == null ? "" : (object)r.Object;
            });
            Pair(0, "GetNextIntDesc", (interp, frame, args) =>
            {
                // The object name and description are written back into argument slots 2 and 3 in
                // place, and become "" past the end.
                var r = NextInt(args);
                if (args.Length > 2) args[2] = r?.Object ?? "";
                if (args.Length > 3) args[3] = r?.Description ?? "";
                return null;
            });
            Pair(547, "GetURLMap", (interp, frame, args) =>
                Runtime.UrlMapNative());
            Pair(425, "GetWind", (interp, frame, args) =>
                Runtime.WindNative(frame.Context ?? frame.Object, UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null)));
            Pair(307, "TouchingActors", (interp, frame, args) =>
                Runtime.TouchingActorsNative(interp, frame, args));
            Pair(308, "ZoneActors", (interp, frame, args) =>
                Runtime.ZoneActorsNative(interp, frame, args));
            Pair(262, "SetCollision", (interp, frame, args) =>
            {
                // A missing or null argument becomes null, so each collision flag is passed
                // separately.
                bool? A(int i) => i < args.Length && args[i] != null ? UEInterpreter.ToBool(args[i]) : (bool?)null;
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                Runtime.SetCollision(self, A(0), A(1), A(2));
                return null;
            });
            Pair(283, "SetCollisionSize", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                // Returns true whether or not an actor was there. The third size argument is
                // optional and is passed as null when absent.
                if (self == null) return true;
                Runtime.SetCollisionSize(self,
                    UEInterpreter.AsFloat(args != null && args.Length > 0 ? args[0] : null),
                    UEInterpreter.AsFloat(args != null && args.Length > 1 ? args[1] : null),
                    args != null && args.Length > 2 && args[2] != null ? UEInterpreter.AsFloat(args[2]) : (float?)null);
                return true;
            });
            Pair(285, "TraceTexture", (interp, frame, args) =>
                Runtime.TraceTextureNative(interp, frame, args));
            Pair(266, "Move", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return false;
                var delta = UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null);
                // Moves by the delta while keeping the actor's current rotation, with all test,
                // ignore and no-fail flags off.
                return MoveActor(interp, self, delta, UEInterpreter.AsRotator(self.GetProp("Rotation")),
                    false, false, false, false);
            });
            Pair(267, "SetLocation", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return false;
                var loc = UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null);
                SetLocationProbe?.Invoke(self, args);
                // The probe sees the raw arguments before FarMove places the actor.
                return FarMoveActor(interp, self, loc, false, false);
            });
            Pair(299, "SetRotation", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return false;
                var r = UEInterpreter.AsRotator(args.Length > 0 ? args[0] : null);
                // A zero-delta move that only applies the new rotation.
                return MoveActor(interp, self, UEVector.zero, r, false, false, false, false);
            });
            // Colors use the ColorOp and ColorScale helpers below. Both orders of color and float
            // operands scale the color.
            Pair(551, "Add_ColorColor", (interp, frame, args) =>
                ColorOp(args[0], args[1], (a, b) => a + b));
            Pair(549, "Subtract_ColorColor", (interp, frame, args) =>
                ColorOp(args[0], args[1], (a, b) => a - b));
            Pair(552, "Multiply_ColorFloat", (interp, frame, args) =>
                ColorScale(args[0], UEInterpreter.AsFloat(args[1])));
            Pair(550, "Multiply_FloatColor", (interp, frame, args) =>
                ColorScale(args[1], UEInterpreter.AsFloat(args[0])));
            Pair(264, "PlaySound", (interp, frame, args) =>
                Runtime.PlaySoundNative(interp, frame, args));
            Pair(0, "PlayOwnedSound", (interp, frame, args) =>
                Runtime.PlayOwnedSoundNative(interp, frame, args));
            Pair(0, "ClientHearSound", (interp, frame, args) =>
                Runtime.ClientHearSoundNative(interp, frame, args));
            Pair(568, "StopSound", (interp, frame, args) =>
                Runtime.StopSoundNative(interp, frame, args));
            Pair(567, "ModifySound", (interp, frame, args) =>
                Runtime.ModifySoundNative(interp, frame, args));
            Pair(512, "MakeNoise", (interp, frame, args) =>
                Runtime.MakeNoiseNative(interp, frame, args));
            Pair(298, "SetBase", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                // Sets the base with notification on.
                SetBaseActor(interp, self, args.Length > 0 ? args[0] as UEObject : null, true);
                return null;
            });
            Pair(553, "FindPath", (interp, frame, args) =>
                Runtime.FindPath(args.Length > 0 ? args[0] as UEObject : null, NameArg(args, 1)));
            Pair(517, "FindPathToward", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                // Accepts only an actor target. It then requires that no path network exists and
                // applies the no-path tail to the caller.
                if (self == null || args.Length == 0 || !(args[0] is UEObject)) return null;
                Runtime.RequireNoPathNetwork(interp, "FindPathToward");
                UELevelRuntime.NoPathTail(self);
                return null;
            });
            Pair(518, "FindPathTo", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                Runtime.RequireNoPathNetwork(interp, "FindPathTo");
                UELevelRuntime.NoPathTail(self);
                return null;
            });
            // Clears the caller's paths when the first argument is missing, null or true, and then
            // requires that there is no path network.
            Pair(525, "FindRandomDest", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                if (args.Length == 0 || args[0] == null || UEInterpreter.ToBool(args[0]))
                    Runtime.ClearPaths(interp, self);
                Runtime.RequireNoPathNetwork(interp, "FindRandomDest");
                return null;
            });
            Pair(540, "FindBestInventoryPath", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                Runtime.RequireNoPathNetwork(interp, "FindBestInventoryPath");
                // A negative first argument is reset to 0 in place, and the caller gets the
                // no-path tail.
                if (args.Length > 0 && UEInterpreter.AsFloat(args[0]) < 0)
                {
                    args[0] = 0f;
                    UELevelRuntime.NoPathTail(self);
                }
                return null;
            });
            Pair(522, "ClearPaths", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self != null) Runtime.ClearPaths(interp, self);
                return null;
            });
            Pair(519, "describeSpec", (interp, frame, args) =>
            {
                Runtime.DescribeSpecNative(args);
                return null;
            });
            Pair(523, "EAdjustJump", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return UEVector.zero;
                // The jump velocity is suggested toward the caller's Destination, starting from
                // its current vertical velocity.
                return Runtime.SuggestJumpVelocity(self,
                    UEInterpreter.AsVector3(self.GetProp(PK.Destination)),
                    UEInterpreter.AsVector3(self.GetProp(PK.Velocity)).z);
            });
            Pair(257, "BonePos", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return UEVector.zero;
                return Runtime.BonePosNative(self, args.Length > 0 ? args[0]?.ToString() : null);
            });
            Pair(520, "actorReachable", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                // Without a calling actor, the reachability natives return 0.
                if (self == null) return 0;
                return Runtime.ActorReachableNative(interp, self, args.Length > 0 ? args[0] as UEObject : null);
            });
            Pair(521, "pointReachable", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return 0;
                return Runtime.PointReachable(interp, self, UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null), false);
            });
            Pair(524, "FindStairRotation", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return 0;
                return Runtime.FindStairRotation(interp, self, UEInterpreter.AsFloat(args.Length > 0 ? args[0] : null));
            });
            Pair(426, "CompareGesture", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return 0f;
                return Runtime.CompareGestureNative(self, args.Length > 0 ? args[0] : null,
                    UEValue.AsFloat(args.Length > 1 ? args[1] : null));
            });
            Pair(427, "CompareGesturePoint", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return 0f;
                return Runtime.CompareGesturePointNative(self, UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null));
            });
            Pair(272, "SetOwner", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                SetOwnerActor(interp, self, args.Length > 0 ? args[0] as UEObject : null);
                return null;
            });
            Pair(3970, "SetPhysics", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                // Physics is changed with no new floor.
                SetPhysicsActor(interp, self, UEInterpreter.ToInt(args.Length > 0 ? args[0] : null), null);
                return null;
            });
            Pair(500, "MoveTo", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                var dest = UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null);
                // A missing or null speed argument defaults to 1.
                var speed = args.Length > 1 && args[1] != null ? UEInterpreter.AsFloat(args[1]) : 1f;
                UEPawnMovement.EnterMoveTo(self, frame, dest, speed, interp);
                return null;
            });
            Pair(502, "MoveToward", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                var target = args.Length > 0 ? args[0] as UEObject : null;
                // Without an actor target, MoveToward does nothing and enters no latent move.
                if (target == null) return null;
                var speed = args.Length > 1 && args[1] != null ? UEInterpreter.AsFloat(args[1]) : 1f;
                UEPawnMovement.EnterMoveToward(self, frame, target, speed, interp);
                return null;
            });
            Pair(504, "StrafeTo", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                UEPawnMovement.EnterStrafeTo(self, frame, UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null),
                    UEInterpreter.AsVector3(args.Length > 1 ? args[1] : null), interp);
                return null;
            });
            Pair(506, "StrafeFacing", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                UEPawnMovement.EnterStrafeFacing(self, frame, UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null),
                    args.Length > 1 ? args[1] as UEObject : null, interp);
                return null;
            });
            Pair(527, "WaitForLanding", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self != null) UEPawnMovement.EnterWaitForLanding(self);
                return null;
            });
            Pair(3969, "MoveSmooth", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return false;
                return Runtime.ExecMoveSmooth(interp, self, UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null));
            });
            Pair(279, "Destroy", (interp, frame, args) =>
            {
                // Returns whatever the runtime's DestroyActor reports.
                return DestroyActorCore(interp, frame.Context ?? frame.Object);
            });
            Pair(278, "Spawn", Spawn);
            Pair(268, "BoneNumber", (interp, frame, args) =>
                Runtime.BoneNumberNative(interp, frame, args));
            Pair(269, "BoneName", (interp, frame, args) =>
                Runtime.BoneNameNative(interp, frame, args));
            Pair(274, "GetRenderExtent", (interp, frame, args) =>
                Runtime.GetRenderExtentNative(interp, frame, args));
            Pair(314, "Warp", (interp, frame, args) =>
                Runtime.WarpNative(interp, frame, args));
            Pair(315, "UnWarp", (interp, frame, args) =>
                Runtime.UnWarpNative(interp, frame, args));
            Pair(265, "CreateAnimChannel", CreateAnimChannel);
            Pair(277, "Trace", HeadlessTrace);
            Pair(309, "TraceActors", HeadlessTraceActors);
            Pair(310, "RadiusActors", (interp, frame, args) =>
                Runtime.RadiusActorsNative(interp, frame, args));
            Pair(311, "VisibleActors", (interp, frame, args) =>
                Runtime.VisibleActorsNative(interp, frame, args));
            Pair(548, "FastTrace", (interp, frame, args) =>
                Runtime.FastTraceNative(interp, frame, args));
            Pair(514, "LineOfSightTo", (interp, frame, args) =>
                Runtime.LineOfSightToNative(interp, frame, args));
            Pair(533, "CanSee", (interp, frame, args) =>
                Runtime.CanSeeNative(interp, frame, args));
            Pair(532, "PlayerCanSeeMe", (interp, frame, args) =>
                Runtime.PlayerCanSeeMeNative(interp, frame, args));
            Pair(534, "PickAnyTarget", (interp, frame, args) =>
                Runtime.PickAnyTargetNative(interp, frame, args));
            Pair(0, "GetLocalURL", (interp, frame, args) =>
                Runtime.LocalUrlNative());
            Pair(322, "CreateTextureFromScreenShot", (interp, frame, args) =>
            {
                // Journaled only; no texture is made.
                _journal.Add($"stop_texture_from_screenshot name={args[0]}");
                return null;
            });
            // With detailed journaling on, the decal line says "refused" for a null result or a
            // missing SurfList. Otherwise it lists the surfaces the decal attached to.
            Pair(0, "AttachDecal", (interp, frame, args) =>
            {
                var result = Runtime.AttachDecalNative(interp, frame, args);
                if (DetailedJournal && !_journalOff)
                {
                    var self = frame.Context ?? frame.Object;
                    string diag;
                    if (result == null)
                    {
                        diag = "refused";
                    }
                    else if (self?.GetProp("SurfList") is System.Collections.IList surfs)
                    {
                        diag = "surfs=[" + string.Join(",", surfs.Cast<object>()) + "]";
                    }
                    else
                    {
                        diag = "refused";
                    }
                    _journal.Add($"decal_attach actor={self?.GetProp("Name")} {diag}");
                }
                return result;
            });
            Pair(0, "DetachDecal", (interp, frame, args) =>
            {
                if (DetailedJournal && !_journalOff)
                    _journal.Add($"decal_detach actor={(frame.Context ?? frame.Object)?.GetProp("Name")}");
                return Runtime.DetachDecalNative(interp, frame, args);
            });
            Pair(508, "TurnTo", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                UEPawnMovement.EnterTurnTo(self, frame, UEInterpreter.AsVector3(args.Length > 0 ? args[0] : null));
                return null;
            });
            Pair(510, "TurnToward", (interp, frame, args) =>
            {
                var self = frame.Context ?? frame.Object;
                if (self == null) return null;
                UEPawnMovement.EnterTurnToward(self, frame, args.Length > 0 ? args[0] as UEObject : null);
                return null;
            });
            Pair(301, "FinishInterpolation", (interp, frame, args) =>
            {
                // Only marks the frame's latent state. Waiting on that state is left to the
                // interpreter.
                frame.LatentState = LatentRunState.FinishInterpolation;
                return null;
            });

            // Timer and pawn-list ops are booked as "headless".
            RegisterActorTimerAndPawnListOps();
            Pair(531, "PickTarget", (interp, frame, args) =>
                Runtime.PickTargetNative(interp, frame, args));
            Pair(0, "ConsoleCommand", (interp, frame, args) =>
                UEConsoleCommand.Execute(Runtime?.Config, args.Length > 0 ? args[0]?.ToString() : null, Runtime?.Input, _viewport));
        }// end UEGameEngineNatives constructor

        // Books the native under the current registration pass and journals its first call.
        protected override void Pair(int idx, string name, UENativeHandler handler)
        {
            // The label is captured at registration, so later changes to `_registering` do not
            // alter it.
            string provider = _registering;
            if (!string.IsNullOrEmpty(name))
                _provider[name] = provider;
            base.Pair(idx, name, (interp, frame, args) =>
            {
                // The first call of a name is journaled once for the lifetime of this instance,
                // whichever world is current.
                if (!string.IsNullOrEmpty(name) && _journaledNatives.Add(name))
                    _journal.Add("native " + name + " provider=" + provider);
                return handler(interp, frame, args);
            });
        }

        /// <summary>
        /// Returns a UEName's value, any other argument's string form, or "None" when the argument
        /// is absent or null.
        /// </summary>
        private static string NameArg(object[] args, int index)
        {
            if (args.Length > index && args[index] != null)
                return args[index] is UEName n ? n.Value : args[index].ToString();
            return "None";
        }

        // GetNextInt — the index-th registry object of the named class
        // ("<package>.<class>" or "<class>"); the class must be unique.
        private static UERegistry.ObjectInfo NextInt(object[] args)
        {
            // A missing path becomes "", and a missing index defaults to 0.
            string arrayPath = (args.Length > 0 ? args[0] : null)?.ToString() ?? "";
            int index = args.Length > 1 ? UEInterpreter.ToInt(args[1]) : 0;
            UERegistry.CacheDrivers(false); // all drivers — cheap after the first call
            var reg = ZALMERA.Core.UEClassRegistry.Shared;
            // Per-path snapshot, valid while the registry and both generations are unchanged.
            if (_nextIntCache.TryGetValue(arrayPath, out var snap)
                && snap.registry == reg && snap.gen == reg.Generation && snap.unrGen == UERegistry.Generation)
            {
                // A negative index throws on the cached path as well, before any bounds check.
                if (index < 0) throw new InvalidOperationException(
                    $"GetNextInt('{arrayPath}', {index}): negative Num reads outside the list in the shipped body");
                // An index at or beyond the list count returns null.
                return index < snap.objs.Count ? snap.objs[index] : null;
            }
            // Splits at the last dot: "A.B.C" filters package "A.B" for class "C", and "C" alone
            // scans every package.
            int dot = arrayPath.LastIndexOf('.');
            string pkgFilter = dot < 0 ? null : arrayPath.Substring(0, dot);
            string className = arrayPath.Substring(dot + 1);
            var hits = new System.Collections.Generic.List<string>();
            // Distinct keeps a package listed twice from counting its class twice.
            foreach (var pkg in reg.Packages.Distinct())
            {
                if (pkgFilter != null && !string.Equals(pkg.PackageName, pkgFilter, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only real classes count, not import stubs, and names compare case-insensitively.
                foreach (UELib.UExportTableItem item in pkg.Exports)
                    if (item.Object is UELib.Core.UClass c && !ZALMERA.Core.UEClassRegistry.IsImportStub(c)
                        && string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase))
                        hits.Add(pkg.PackageName + "." + c.Name);
            }
            // The class must resolve to exactly one package. Zero or several hits throw, and the
            // message names them.
            if (hits.Count != 1)
                throw new InvalidOperationException("GetNextInt('" + arrayPath + "'): "
                    + "StaticFindObjectChecked(UClass, ANY_PACKAGE) found " + (hits.Count == 0
                        ? "no class (shipped: appErrorf, fatal)"
                        : "classes in several packages: " + string.Join(", ", hits)
                          + " (shipped takes the first of its GObjHash chain; the port has no such order)"));
            if (index < 0) throw new InvalidOperationException(
                $"GetNextInt('{arrayPath}', {index}): negative Num reads outside the list in the shipped body");
            // Lists the registry objects of the found class and caches them under the path with
            // the current generations.
            var listed = UERegistry.GetRegistryObjects("Class", hits[0], default);
            _nextIntCache[arrayPath] = (reg, reg.Generation, UERegistry.Generation, listed);
            return index < listed.Count
                ? listed[index] : null;
        }

        private object CreateAnimChannel(
            UEInterpreter interp, UEFrame frame, object[] args)
        {
            var self = frame.Context ?? frame.Object;
            var animClass = args.Length > 0 ? args[0] as UELib.Core.UClass : null;
            int maxChannels = args.Length > 1 ? UEInterpreter.ToInt(args[1]) : 0;
            // The start sequence is read from a UEName or as a string, and is null when absent.
            string startSeq = args.Length > 2
                ? args[2] is UEName n ? n.Value : args[2]?.ToString()
                : null;
            // The fourth argument is the with-anims flag, false when absent.
            bool withAnims = args.Length > 3 && UEInterpreter.ToBool(args[3]);
            return Runtime.CreateAnimChannel(interp, self, animClass, maxChannels, startSeq, withAnims);
        }

        /// <summary>
        /// With no class, Spawn returns null. Location and rotation default to the spawner's own
        /// when their arguments are missing or null.
        /// </summary>
        private object Spawn(UEInterpreter interp, UEFrame frame, object[] args)
        {
            var cls = args.Length > 0 ? args[0] as UELib.Core.UClass : null;
            if (cls == null) return null;
            var self = frame.Context ?? frame.Object;
            var loc = args.Length > 3 && args[3] != null ? UEInterpreter.AsVector3(args[3])
                : UEInterpreter.AsVector3(self?.GetProp("Location"));
            var rot = args.Length > 4 && args[4] != null ? UEInterpreter.AsRotator(args[4])
                : UEInterpreter.AsRotator(self?.GetProp("Rotation"));
            UEObject owner = args.Length > 1 ? args[1] as UEObject : null;
            string tag = args.Length > 2 ? (args[2] is UEName tn ? tn.Value : args[2]?.ToString()) : null;
            // An empty or missing tag becomes "None".
            if (string.IsNullOrEmpty(tag)) tag = "None";
            return SpawnCore(interp, self, cls, owner, tag, loc, rot);
        }

        // The actor core in UELevelRuntime.SpawnActor; this wrapper supplies the headless native frame.
        internal UEObject SpawnCore(UEInterpreter interp, UEObject self, UELib.Core.UClass cls,
            UEObject owner, string tag, UEVector location, UERotator rotation) =>
            Runtime.SpawnActor(interp, self, cls, owner, tag, location, rotation, null,
                self?.GetProp("Instigator") as UEObject);
        /// <summary>
        /// The Destroy native, Error and the producer's destroy callback all end here.
        /// </summary>
        internal bool DestroyActorCore(UEInterpreter interp, UEObject self) =>
            Runtime.DestroyActor(interp, self);

        /// <summary>
        /// Runs the ticks firstTick through firstTick+tickCount-1. For example, firstTick 10 with
        /// count 3 runs ticks 10, 11 and 12.
        /// </summary>
        public void TickWorld(
            UEInterpreter interp, int tickCount, float deltaSeconds,
            bool streamJournal = false, int firstTick = 0)
        {
            for (int i = firstTick; i < firstTick + tickCount; i++)
            {
                _currentTick = i;
                TickBegin?.Invoke(i);
                if (ZALMERA.Core.UEPlaythroughLog.Enabled) ZALMERA.Core.UEPlaythroughLog.Tick = i;
                // A frame owed after a load is cut before this tick's world pass.
                if (Runtime.EngineFrameOwedAfterLoad && Runtime.FrameProducer != null)
                    Runtime.RunEngineFrame(interp, Runtime.NextInsideTickFrameNumber(), "load", deltaSeconds);
                // The level delta from the clock drives input and actors. The entry world, fade
                // and frame use the raw deltaSeconds.
                float tickDelta = AdvanceLevelClock(interp, deltaSeconds);
                _journal.Add($"tick {i} begin dt={tickDelta:R} actors={_actors.Count}");
                InputHook?.Invoke(interp, i, tickDelta);
                // Travel probe: a ServerTravel requested on a chosen tick.
                if (_travelProbe.TryGetValue(i, out var probe))
                {
                    var li = interp.GetLevelInfo();
                    // A probe on a level without ServerTravel throws rather than skipping.
                    var serverTravel = interp.FindEventFunction(li, "ServerTravel")
                        ?? throw new InvalidDataException("LevelInfo.ServerTravel missing");
                    _journal.Add($"travel_probe tick={i} url={probe.url} items={probe.items}");
                    interp.Invoke(li, serverTravel, new object[] { probe.url, probe.items });
                }
                BeforeActorsPass?.Invoke(interp, i);
                // Actors tick before the entry world, and both tick before any travel is taken.
                TickActorsPass(interp, tickDelta);
                MainRuntime.TickEntryWorld(interp, deltaSeconds);

                // Takes any travel requested during this tick's pass, returning its URL and items
                // flag.
                bool travel = Runtime.TryTakeLevelTravel(interp, deltaSeconds,
                    out string travelUrl, out bool travelItems);
                if (travel)
                {
                    _journal.Add($"travel_request url={travelUrl} items={travelItems}");
                    // The fade runs its own frames before the new level loads. Their count is
                    // journaled.
                    int fadeFrames = Runtime.RunLoadMapFade(interp, deltaSeconds,
                        Runtime.NextInsideTickFrameNumber, WallSeconds);
                    _journal.Add($"loadmap_fade frames={fadeFrames}");
                    var (mapName, options) = UELevelRuntime.SplitTravelUrl(travelUrl);
                    // A fresh install config per travel, with the URL's options added.
                    var cfg = PlayWorldConfigFromIni();
                    cfg.Options = options;
                    // A ".usa" suffix marks a save body rather than a map.
                    bool fromSave = mapName.EndsWith(".usa", StringComparison.OrdinalIgnoreCase);
                    // A save body resolves under the game's Save\ directory;
                    // anything else is a map under the game's Maps\.
                    byte[] saveData = null;
                    string savedMap = null;   // the save body's own map name
                    string saveMapPath = null;
                    string refusal = null;
                    // Any pending notice and popup reference from the level being left are
                    // forgotten here.
                    _loadNotice = null;
                    _loadNoticePopup = null;
                    // A save resolves by its stem under SaveDir. A map gets ".unr" appended when
                    // it lacks the suffix, so "Foo" becomes Maps\Foo.unr, and install resolution
                    // is tried before the literal path.
                    string file = fromSave
                        ? SaveFilePath(Path.GetFileNameWithoutExtension(mapName))
                        : UEInstallPath.File(Path.Combine(_gameRoot, "Maps",
                            mapName.EndsWith(".unr", StringComparison.OrdinalIgnoreCase) ? mapName : mapName + ".unr"))
                            ?? Path.Combine(_gameRoot, "Maps", mapName.EndsWith(".unr", StringComparison.OrdinalIgnoreCase) ? mapName : mapName + ".unr");
                    // A missing file is reported to the runtime and journaled, and no level is
                    // loaded.
                    if (!File.Exists(file))
                    {
                        Runtime.LoadMapMissingFile(interp, mapName);
                        _journal.Add("loadmap_failed url_map=" + mapName +
                            " file=" + Path.GetFileName(file));
                    }
                    else if (fromSave && !TryReadSave(interp, file, out saveData,
                        out savedMap, out saveMapPath, out refusal, out bool otherScripts))
                    {
                        // A refused save either fails the load, or — when only the
                        // scripts differ — restarts its map with the progress it
                        // was entered with.
                        var dropped = new System.Collections.Generic.List<string>();
                        System.Collections.Generic.Dictionary<string,
                            System.Collections.Generic.List<UELevelRuntime.TravelActor>> info = null;
                        try
                        {
                            // Travel info is rebuilt from the save only when the scripts differ.
                            // Dropped entries are collected in `dropped`.
                            info = otherScripts
                                ? Runtime.TravelInfoFromSave(saveData, saveMapPath, interp, dropped) : null;
                            // A save whose progress cannot be carried gets a reworded refusal that
                            // keeps the original reason.
                            if (otherScripts && info == null)
                                refusal = "saved by an older version with different scripts (" + refusal + ")";
                        }
                        catch (Exception ex) when (ex is InvalidDataException
                            || ex is NotSupportedException || ex is System.IO.IOException)
                        {
                            // The failure is appended to the refusal, and `info` stays null, so
                            // the load fails below.
                            refusal += "; restart with progress impossible: " + ex.Message;
                        }
                        // No carried progress: the load fails, the refused save's map is released,
                        // and the mods notice is set only when mods are active.
                        if (info == null)
                        {
                            Runtime.LoadMapBadSave(interp, mapName, refusal);
                            Runtime.ReleaseRefusedSaveMap(savedMap, interp);
                            _journal.Add("loadmap_failed url_map=" + mapName +
                                " file=" + Path.GetFileName(file) + " reason=" + refusal);
                            ZALMERA.Core.UETrace.Info("[Save] " + mapName + " not loaded: " + refusal);
                            if (otherScripts && ActiveMods.Count > 0)
                                _loadNotice = "This save cannot be loaded with mods on. Turn the mods off to load it.";
                        }
                        else
                        {
                            // Joins each carried actor as name:prop count, for example
                            // "Player:12,Item:3".
                            string carried = string.Join(",", info.Values.SelectMany(l => l)
                                .Select(t => t.Name + ":" + t.Props.Count));
                            _journal.Add("load_savegame_restart file=" +
                                Path.GetFileName(file) + " map=" + savedMap +
                                " carried=" + carried + " dropped=" + dropped.Count +
                                " reason=" + refusal);
                            foreach (string d in dropped)
                                _journal.Add("load_savegame_restart_dropped " + d);
                            ZALMERA.Core.UETrace.Info("[Save] " + mapName + ": " + refusal +
                                "; restarting " + savedMap +
                                " with the progress it was entered with (" + carried + ")" +
                                (dropped.Count == 0 ? "" : "; dropped: " + string.Join("; ", dropped)));
                            cfg.TravelInfo = info;
                            // The travel is retargeted to the save's map, the current play world
                            // is torn down, and the map is loaded from its start with the carried
                            // progress.
                            Runtime.RetargetTravelToMap(savedMap);
                            Runtime.TeardownPlayWorld(interp);
                            _localPlayer = Runtime.LoadAndBootstrapPlayWorld(interp, saveMapPath, cfg);
                            // Non-null only when the save names the mods it was made with.
                            string savedMod = UELevelRuntime.SavedWithMods(saveData, ActiveMods);
                            string fadeNotice = savedMod != null
                                ? savedMod + ". Level restarted from its beginning."
                                : null;
                            // The mod-specific text is kept only if its measured width is between
                            // 0 and the maximum. Otherwise the short fixed notice is used.
                            _loadNotice = fadeNotice != null && LoadNoticeWidth(interp, fadeNotice) is float w && 0f <= w && w <= LoadNoticeMaxWidth
                                ? fadeNotice
                                : "Saved with other mods. Level restarted from its beginning.";
                        }
                    }
                    else
                    {
                        string map = file;
                        if (fromSave)
                        {
                            // Loads the accepted save over its own map, then journals actors,
                            // player, channels, level action and music for comparison.
                            _journal.Add($"load_savegame file={Path.GetFileName(map)} map={savedMap} bytes={saveData.Length}");
                            _localPlayer = Runtime.LoadSavedWorldAndBootstrap(interp, saveMapPath, saveData, cfg);
                            _journal.Add($"load_savegame_done actors={Runtime.Actors.Count} player={_localPlayer?.GetProp("Name")}");
                            _journal.Add("load_savegame_channels " + Runtime.AnimChannelDigest());
                            _journal.Add($"load_savegame_level_action saved={Runtime.LoadedSaveLevelAction} " +
                                $"after_spawn_play_actor={UEInterpreter.ToInt(interp.GetLevelInfo()?.GetProp("LevelAction"))}");
                            _journal.Add($"load_savegame_music song={(_localPlayer?.GetProp("Song") as UEResourceRef)?.ObjectPath ?? "None"} " +
                                $"transition={UEInterpreter.AsByte(_localPlayer?.GetProp("Transition"))}");
                        }
                        else _localPlayer = Runtime.Travel(interp, map, cfg);
                    }

                    var lvScreen = Runtime.LastLoadMapScreen;
                    // Journals the load-map screen's HUD count, or -1 when there is no screen.
                    _journal.Add($"loadmap_levelinfo hud={(lvScreen != null ? lvScreen.Hud.Count : -1)}");
                }
                else
                {
                    // The pending notice is tried only on ticks without travel.
                    TryShowLoadNotice(interp);
                }

                // Profiling measures from here to the end of the frame, which includes the
                // BeforeFrame hook.
                long proftick = UELevelRuntime.ProfileTicks ? Stopwatch.GetTimestamp() : 0;
                if (_publishWorldStaticForLightmaps && Runtime.LatestWorldStatic == null)
                    Runtime.PublishWorldStaticForDiagnostics();
                BeforeFrame?.Invoke(i);

                // A travel tick holds the load-map screen instead of cutting a frame.
                var frame = travel ? Runtime.HoldLoadMapScreen(i)
                    : Runtime.RunEngineFrame(interp, i, "gate", deltaSeconds);
                // Adds this tick's elapsed Stopwatch ticks to the shared frame-profile total.
                if (UELevelRuntime.ProfileTicks) UELevelRuntime.ProfileFrameTicks += Stopwatch.GetTimestamp() - proftick;
                AfterFrame?.Invoke(interp, i, frame, deltaSeconds);

                _journal.Add($"tick {i} end actors={_actors.Count}");
                // The caller's stream hook runs only when streaming was asked for.
                if (streamJournal) JournalStream?.Invoke();
            }
            // Called once after the last tick of this call.
            TickWorldEnd?.Invoke(interp);
        }// end tick loop

        /// <summary>
        /// The boundary probe is passed on so each actor tick can report exceptions to it.
        /// </summary>
        internal void TickActorsPass(UEInterpreter interp, float levelDelta)
            => Runtime.TickActorsPass(interp, levelDelta, ActorTickBoundaryProbe);

        internal void InitializeLevelClock(UEInterpreter interp)
            => Runtime.InitializeLevelClock(interp);

        internal float AdvanceLevelClock(UEInterpreter interp, float realDelta)
            => Runtime.AdvanceLevelClock(interp, realDelta);

        /// <summary>
        /// The BSP is stored on the current world through the property below.
        /// </summary>
        public void SetBsp(HeadlessBspModel bsp) { _bsp = bsp; }
        public void SetReachSpecs(System.Collections.Generic.IReadOnlyList<LevelReachSpecRef> reachSpecs)
            => Runtime.SetReachSpecs(reachSpecs);
        internal HeadlessBspModel _bsp
        {
            get => Runtime.Bsp;
            set => Runtime.Bsp = value;
        }

        internal void LoadInputBindings()
        {
            // The input journal is detached while journaling is off.
            Runtime.Input.Journal = _journalOff ? null : new Action<string>(_journal.Add);
            Runtime.LoadInputBindingsFromInstall(_systemDir);
            // A hardware device is chosen, if none is set yet, for player runs or when the flag
            // asks for it.
            if (AsPlayer || SelectHardwareRenderDevice)
                Runtime.SelectHardwareRenderDeviceIfUnset();
        }

        /// <summary>
        /// Each call builds the play-world config anew from the install.
        /// </summary>
        internal UELevelRuntime.PlayWorldConfig PlayWorldConfigFromIni() =>
            UELevelRuntime.ConfigFromInstall(_systemDir);

        // Bootstraps the play world, recording the login events the scripts receive.
        public void BootstrapPlayWorld(UEInterpreter interp)
        {
            // Input bindings load before bootstrap, so login scripts see them.
            LoadInputBindings();
            var prevProbe = UEInterpreter.CallProbe;
            // Chains any earlier probe, and the finally below restores it even when bootstrap
            // throws.
            UEInterpreter.CallProbe = (o, f, a) =>
            {
                prevProbe?.Invoke(o, f, a);
                string name = f?.Name?.ToString();
                if (name != null && LoginEventNames.Contains(name))
                    LoginEventsForTest.Add($"{name}@{o?.Class?.Name}");
            };
            UEObject player;
            try
            {
                player = Runtime.BootstrapPlayWorld(interp, PlayWorldConfigFromIni());
            }
            finally
            {
                UEInterpreter.CallProbe = prevProbe;
            }
            // Journals every login event recorded so far, joined by commas.
            _journal.Add("login_events " + string.Join(",", LoginEventsForTest));
            _localPlayer = player;
            _journal.Add($"local_player actor={player.GetProp("Name")}:{player.Class?.Name} " +
                $"player={Runtime.Viewport?.Class?.Name} console={Runtime.ViewportConsole?.Class?.Name}");
        }

        internal void EnableSurfaceLightmapsInFrame()
        {
            // Turns on per-frame surface lightmaps, and has TickWorld publish the world static
            // when it is missing.
            Runtime.ComputeSurfaceLightmapsInFrame = true;
            _publishWorldStaticForLightmaps = true;
        }

        public void UseViewportDevice(IViewportDevice device)
        {
            // A null device throws and leaves the current viewport in place.
            _viewport = device ?? throw new ArgumentNullException(nameof(device));
        }

        public WorldFrame BuildWorldFrame(int tick, string label)
        {
            // Producer hooks are bound to the player's interpreter before each build.
            Runtime.BindFrameProducerHooks(_localPlayer?.Interp);
            return FrameProducer.Build(tick, label, _actors, _localPlayer?.Interp, _localPlayer);
        }

        internal System.Collections.Generic.List<UEObject> ActorsLive => _actors;

        public void SetBrushSource(string mapPath, Dictionary<int, BrushBounds> bounds)
        {
            _brushMapPath = mapPath;
            // Stored here and also handed to the current world with the brush bounds.
            Runtime.SetBrushSource(mapPath, bounds);
        }

        internal bool MoveActor(UEInterpreter interp, UEObject actor, UEVector delta, UERotator newRot,
            bool bTest, bool bIgnorePawns, bool bIgnoreBases, bool bNoFail) =>
            Runtime.MoveActor(interp, actor, delta, newRot, bTest, bIgnorePawns, bIgnoreBases, bNoFail, null);

        internal bool FarMoveActor(UEInterpreter interp, UEObject actor, UEVector newLoc, bool bTest, bool bNoCheck) =>
            Runtime.FarMove(interp, actor, newLoc, bTest, bNoCheck);

        private void SetBaseActor(UEInterpreter interp, UEObject actor, UEObject newBase, bool notify) =>
            Runtime.SetBase(interp, actor, newBase, notify);

        private void SetOwnerActor(UEInterpreter interp, UEObject actor, UEObject newOwner) =>
            Runtime.SetOwner(interp, actor, newOwner);

        private void SetPhysicsActor(UEInterpreter interp, UEObject actor, int newPhysics, UEObject newFloor) =>
            Runtime.SetPhysics(interp, actor, newPhysics, newFloor);

        private UELevelRuntime.LineCheckHit SingleLineCheckResult(UEInterpreter interp, UEObject self,
            UEObject ownerToSkip, UEVector start, UEVector end, UEVector extent, int traceFlags) =>
            Runtime.SingleLineCheck(interp, self, ownerToSkip, start, end, extent, traceFlags);

        internal void InitCollisionHash() => Runtime.InitCollisionHash();

        // ---- Color ops ----
        private static UEObject ColorOperand(object v) =>
            v as UEObject ?? UEObject.MakeColorBag(0, 0, 0, 0);

        /// <summary>
        /// Non-color operands act as all-zero colors. The result clones the first operand, so its
        /// other fields come from that operand.
        /// </summary>
        internal static UEObject ColorOp(object first, object second, Func<int, int, int> op)
        {
            var a = ColorOperand(first);
            var b = ColorOperand(second);
            var result = a.CloneStruct();
            foreach (string component in new[] { "R", "G", "B" })
                result.Props[component] = op(UEInterpreter.ToInt(a.GetProp(component)),
                    UEInterpreter.ToInt(b.GetProp(component))) & 0xff;
            return result;
        }
        /// <summary>
        /// Each channel is masked to 8 bits, multiplied through X87.MulIntFloatFtol, and masked
        /// again, so a product of 300 becomes 44.
        /// </summary>
        internal static UEObject ColorScale(object color, float f)
        {
            var c = ColorOperand(color);
            var result = c.CloneStruct();
            foreach (string comp in new[] { "R", "G", "B" })
                result.Props[comp] = X87.MulIntFloatFtol(
                    UEInterpreter.ToInt(c.GetProp(comp)) & 0xff, f) & 0xff;
            return result;
        }

        /// <summary>
        /// A later call for the same tick replaces the earlier probe.
        /// </summary>
        public void SetTravelProbe(int tick, string url, bool items) =>
            _travelProbe[tick] = (url, items);
        internal void DisableJournal()
        {
            // Only the runtime journal and detailed journaling stop. The direct journal lines in
            // this class continue.
            _journalOff = true;
            Runtime.Journal = null;
            Runtime.DetailedJournal = false;
        }

        // Lists the native, virtual and final call targets in a function's tokens.
        internal static string NativeCandidates(UELib.Core.UFunction fn)
        {
            // Loads the function's tokens through the interpreter's non-public static LoadTokens
            // by reflection. If that call yields nothing enumerable, the result is "?".
            var toks = typeof(UEInterpreter).GetMethod("LoadTokens",
                    BindingFlags.Static | BindingFlags.NonPublic)
                ?.Invoke(null, new object[] { fn }) as System.Collections.IEnumerable;
            if (toks == null) return "?";
            var cands = new List<string>();
            foreach (var t in toks)
            {
                var tt = t.GetType();
                // A token with a NativeItem lists its name and byte token, read from a field or
                // else a property, with "?" for either when missing.
                var ni = tt.GetField("NativeItem")?.GetValue(t);
                if (ni != null)
                {
                    string nm = ni.GetType().GetField("Name")?.GetValue(ni)?.ToString()
                             ?? ni.GetType().GetProperty("Name")?.GetValue(ni)?.ToString();
                    string bt = ni.GetType().GetField("ByteToken")?.GetValue(ni)?.ToString()
                             ?? ni.GetType().GetProperty("ByteToken")?.GetValue(ni)?.ToString();
                    cands.Add("native:" + (nm ?? "?") + "/" + (bt ?? "?"));
                }
                // A FunctionName field marks a virtual target, and a UFunction in Function marks a
                // final target.
                object vf = tt.GetField("FunctionName")?.GetValue(t);
                if (vf != null) cands.Add("virtual:" + vf);
                if (tt.GetField("Function")?.GetValue(t) is UELib.Core.UFunction f)
                    cands.Add("final:" + f.Name);
            }
            // Duplicates are dropped, and the candidates are joined with commas.
            return string.Join(",", cands.Distinct());
        }

        public void SetActors(System.Collections.Generic.IEnumerable<UEObject> actors) =>
            Runtime.SetActors(actors);

        // ---- HeadlessTrace ----
        private object HeadlessTrace(UEInterpreter interp, UEFrame frame, object[] args)
        {
            // The trace needs the headless BSP and throws without it.
            if (_bsp == null) throw new InvalidOperationException("headless BSP not loaded");
            var self = frame.Context ?? frame.Object;
            // Argument layout: end at slot 2, start at slot 3 (defaulting to the caller's
            // location), the actors flag at 4 (defaulting to bCollideActors) and the extent at 5.
            // These values are read here only for the journal line.
            var end = UEInterpreter.AsVector3(args.Length > 2 ? args[2] : null);
            var start = args.Length > 3 && args[3] != null ? UEInterpreter.AsVector3(args[3])
                : UEInterpreter.AsVector3(self?.GetProp("Location"));
            bool actors = args.Length > 4 && args[4] != null ? UEInterpreter.ToBool(args[4])
                : UEInterpreter.ToBool(self?.GetProp("bCollideActors"));
            var extent = args.Length > 5 && args[5] != null ? UEInterpreter.AsVector3(args[5]) : UEVector.zero;
            // The runtime traces with the same raw arguments. No hit gives fraction 1 and node -1.
            var hitActor = Runtime.TraceNative(interp, frame, args, out var hit);
            bool blocked = hitActor != null;
            float time = blocked ? hit.Time : 1f;
            int node = blocked ? hit.Node : -1;
            _journal.Add($"trace self={self?.GetProp("Name")} start={start} end={end} extent={extent} actors={actors.ToString().ToLowerInvariant()} blocked={blocked.ToString().ToLowerInvariant()} fraction={time:R} object={hitActor?.GetProp("Name")} node={node}");
            return hitActor;
        }
        private object HeadlessTraceActors(UEInterpreter interp, UEFrame frame, object[] args)
        {
            if (_bsp == null) throw new InvalidOperationException("headless BSP not loaded");
            var self = frame.Context ?? frame.Object;
            // The base class name is taken from a class, a name or a string argument.
            string baseName = args.Length > 0 ? (args[0] is UELib.Core.UClass bc ? (string)bc.Name : args[0] is UEName bn ? bn.Value : args[0]?.ToString()) : null;
            var end = UEInterpreter.AsVector3(args.Length > 4 ? args[4] : null);
            var start = args.Length > 5 && args[5] != null ? UEInterpreter.AsVector3(args[5]) : UEInterpreter.AsVector3(self?.GetProp("Location"));
            var extent = args.Length > 6 && args[6] != null ? UEInterpreter.AsVector3(args[6]) : UEVector.zero;
            Runtime.TraceActorsNative(interp, frame, args);
            // The hit count comes from the iterator the runtime left pending, and is 0 when there
            // is none.
            int count = interp.PendingIterator is UETraceActorsIterator tat ? tat.Count : 0;
            _journal.Add($"trace_actors self={self?.GetProp("Name")} base={baseName} start={start} end={end} extent={extent} hits={count}");
            return null;
        }

        // The viewport of a headless run: sizes are kept and passed to the frame producer.
        internal sealed class HeadlessViewportDevice : IViewportDevice
        {
            /// <summary>
            /// Receives the new size on every resize.
            /// </summary>
            private readonly UEWorldFrameProducer _producer;

            public HeadlessViewportDevice(UEWorldFrameProducer producer, int sizeX, int sizeY, int colorBytes)
            {
                _producer = producer;
                SizeX = sizeX;
                SizeY = sizeY;
                ColorBytes = colorBytes;
            }

            public int SizeX { get; private set; }
            public int SizeY { get; private set; }
            public int ColorBytes { get; private set; }
            /// <summary>
            /// A fixed list of display modes, whatever the current size.
            /// </summary>
            public string DisplayModes => "320x240 400x300 512x384 640x480 800x600";
            public bool Fullscreen { get; private set; }

            public ViewportResizeOutcome Resize(int sizeX, int sizeY, int colorBytes, bool fullscreen)
            {
                // Only the width is normalized. The height is stored as given.
                sizeX = UEViewport.NormalizeSizeX(sizeX);
                SizeX = sizeX;
                SizeY = sizeY;
                Fullscreen = fullscreen;
                // A color depth of 0 keeps the previous ColorBytes.
                if (colorBytes != 0)
                    ColorBytes = colorBytes;
                // The frame producer follows the normalized size, and the resize always reports
                // Applied.
                _producer?.SetViewport(sizeX, sizeY);
                return ViewportResizeOutcome.Applied;
            }
        }
    }// end UEGameEngineNatives
}
