using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript
{
    /// <summary>The headless UE frame loop, per class UGameEngine: boot a map once, then
    /// publish one WorldFrame per Tick — deterministic in frame-count units, no wall clock.
    /// The headless engine owns no input hardware.</summary>
    public sealed class UEGameEngine
    {
        // the script packages loaded at boot, in the shipped build's order
        internal static readonly string[] CorePackages =
        {
            "Core","Engine","HPParticle","UWindow","HPBase","HarryPotter","HPMenu",
            "HProps","HPDialog","Tut1","Tut3","Hub2",
        };

        public UEInterpreter Interp { get; }
        public UELevelRuntime Runtime => _natives.Runtime;
        public UEGameEngineNatives Natives => _natives;
        public HeadlessBspModel Bsp { get; }
        public string GameRoot { get; }
        public string MapName { get; }

        /// <summary>Optional stops the boot (<see cref="Boot"/>) makes after its own internal
        /// steps. Each Func returns false to end boot early with a null engine; the production
        /// path runs with no callbacks and the full boot.</summary>
        public sealed class BootStops
        {
            public Func<UEInterpreter, bool> PackagesLoaded; // every CorePackages load
            public Action<UEGameEngineNatives> NativesCreated; // the engine natives constructed and wired onto the interpreter
            public Func<List<UEActorGraphLoader.ActorEntry>, bool> ActorGraphLoaded; // after the actor graph load
            public Func<bool> CollisionReady; // after the brush source + collision hash
        }

        /// <summary>
        /// Boot calls the factory with seed 1, the boot's diag list as journal, the default ini
        /// path and a skeletal mesh catalog.
        /// </summary>
        public delegate UEGameEngineNatives NativesFactory(uint seed, List<string> journal, string defaultIni, Hp1SkeletalMeshCatalog skeletalMeshes);

        public static List<string> ScriptOverrideWarnings()
        {
            List<string> unreadable = new List<string>();
            // unreadable is read only when ToList enumerates, after the changed-target query has
            // run and filled it.
            IEnumerable<string> warnings = UEPortScriptOverrides.AbsentTargets()
                .Select(t => t.Item1 + "." + t.Item2 + " is not in the loaded scripts: the port's override of it does not apply")
                .Concat(UEPortScriptOverrides.ChangedTargets(null, unreadable)
                    .Select(t => t.Item1 + "." + t.Item2 + " differs from the shipped game's function (a mod's scripts): the port's override of it still applies, so the mod's change to it may not take effect"))
                .Concat(unreadable.Select(u => u + " (the package could not be read, its functions were not compared with the shipped game's)"));
            // Re-release changes fold into one summary line. None is added when the list is null
            // or empty.
            List<string> released = UEPortScriptOverrides.ReleaseChangedTargets(null);
            return warnings.Concat(released != null && released.Count > 0
                ? new[] { $"this modified re-release changes {released.Count} functions the port overrides ({string.Join(", ", released)}): the port's overrides of them apply, so the re-release's changes to them do not take effect" }
                : Array.Empty<string>()).ToList();
        }

        public static UEGameEngine Boot(string gameRoot, string mapName,
                                        NativesFactory createNatives = null,
                                        bool selectHardwareRenderDevice = false,
                                        UEConfig.IStore configStore = null,
                                        bool forceSurfaceLightmapsInFrame = true,
                                        // the corpus generator's stops; null in production
                                        BootStops stops = null,
                                        // save-slot writes redirected (<dir>/<Slot>.sav)
                                        string saveDir = null,
                                        // the ordered mod roots above the game
                                        IReadOnlyList<string> mods = null)
        {
            string systemDir = Path.Combine(gameRoot, "System");

            // a fresh class registry and interpreter per boot
            UEClassRegistry.Shared = new UEClassRegistry();
            // The registry and default interpreter are process-wide statics. Each Boot replaces
            // those of the previous one.
            UEObject.DefaultInterp = new UEInterpreter();
            UEInterpreter interp = UEObject.DefaultInterp;
            // production boot probes the scripts it overrides against the loaded
            // packages, so a build/scripts mismatch fails the boot instead of landing silently
            interp.ThrowOnMissingScript = true;
            // App init runs before any package load or natives construction.
            UELevelRuntime.AppInit(systemDir, configStore);

            // Packages load in list order. A package with no file is skipped rather than failing
            // the boot.
            foreach (string name in CorePackages)
            {
                string p = UEInstallPath.ScriptPackageFile(gameRoot, name);
                if (p != null) UEClassRegistry.Shared.GetOrLoadPackage(p, UELib.UnrealPackage.InitFlags.All);
            }
            // An early null return leaves the replaced statics in place.
            if (stops?.PackagesLoaded is { } haltPackages && !haltPackages(interp))
                return null;

            List<string> diag = new List<string>();
            // The fixed seed keeps runs deterministic. The natives write to diag, and this engine
            // later clears it as its journal.
            UEGameEngineNatives n = (createNatives ?? ((seed, j, ini, meshes) => new UEGameEngineNatives(seed, j, ini, meshes)))
                                         (1, diag, UELevelRuntime.DefaultIniPath(systemDir), new Hp1SkeletalMeshCatalog(systemDir));
            if (forceSurfaceLightmapsInFrame) n.EnableSurfaceLightmapsInFrame();
            // Production boot: the per-tick journal is a corpus diagnostic
            if (createNatives == null) n.DisableJournal();
            // The natives must be wired before LoadActorGraph, which reads interp.Natives to
            // install the loaded actors.
            interp.Natives = n;
            n.SelectHardwareRenderDevice = selectHardwareRenderDevice;
            n.SetGameRoot(gameRoot);
            if (saveDir != null) n.SaveDirOverride = saveDir;
            if (mods != null) n.ActiveMods = mods;
            // NativesCreated is an Action, so this stop cannot end the boot.
            if (stops?.NativesCreated is { } haltNatives) haltNatives(n);

            string bspPath = Path.Combine(gameRoot, "Maps", mapName + ".unr");
            // the filesystem identity resolves before the first open
            bspPath = UEInstallPath.File(bspPath) ?? bspPath;
            HeadlessBspModel bsp = HeadlessBspModel.Load(bspPath);
            diag.Add($"bsp nodes={bsp.NodeCount} leafHullValues={bsp.LeafHullValueCount}");
            n.SetBsp(bsp);
            n.SetReachSpecs(HeadlessBspModel.LoadReachSpecs(bspPath));

            // the level actor graph
            List<UEActorGraphLoader.ActorEntry> graph = LoadActorGraph(bspPath, interp);
            diag.Add($"graph actors={graph.Count}");
            if (stops?.ActorGraphLoaded is { } haltGraph && !haltGraph(graph))
                return null;

            // The level clock starts after the actor graph exists and before collision is built.
            n.InitializeLevelClock(interp);

            // brush mesh + model bounds, then the collision hash installed on the level
            n.SetBrushSource(bspPath, HeadlessBspModel.LoadModelBounds(bspPath));
            // The collision hash is built from the brush source and bounds set just above.
            n.InitCollisionHash();
            if (stops?.CollisionReady is { } haltCollision && !haltCollision())
                return null;

            // The lifecycle hook and save handlers are installed before the entry and play worlds
            // are created.
            n.Runtime.LifecycleCandidatesHook = UEGameEngineNatives.NativeCandidates;
            n.InstallSaveGameHandlers(interp);

            n.EnsureEntryWorld(interp);

            // Must be set before BootstrapPlayWorld, which is the load it applies to.
            n.Runtime.WarmCachesOnLoad = forceSurfaceLightmapsInFrame;
            n.BootstrapPlayWorld(interp);

            // Published only when the bootstrap left no world static.
            if (forceSurfaceLightmapsInFrame && n.Runtime.LatestWorldStatic == null)
                n.Runtime.PublishWorldStaticForDiagnostics(); // last draw's list on the diagnostic surface

            return new UEGameEngine(n, diag, interp, bsp, gameRoot, mapName);
        }

        /// <summary>
        /// Runs one zero-delta frame at most, and only when a frame is owed and a producer exists.
        /// </summary>
        public void RunOwedLoadFrame()
        {
            // A load that owes an engine frame runs it once a frame producer exists.
            if (_natives.Runtime.EngineFrameOwedAfterLoad && _natives.Runtime.FrameProducer != null)
                _natives.Runtime.RunEngineFrame(Interp, _natives.Runtime.NextInsideTickFrameNumber(),
                                          "load", 0f);
        }

        /// <summary>Arm the startup-corpus travel probe before the load frames run</summary>
        public void SetTravelProbe(int tick, string url, bool items = true) => _natives.SetTravelProbe(tick, url, items);

        /// <summary>
        /// Counts frames advanced. It is the start tick for the next TickWorld and the tick Frame
        /// reports.
        /// </summary>
        int _tick;
        readonly UEGameEngineNatives _natives;
        readonly List<string> _journal;

        UEGameEngine(UEGameEngineNatives n, List<string> journal, UEInterpreter interp, HeadlessBspModel bsp, string root, string map)
        {
            _natives = n; _journal = journal; Interp = interp; Bsp = bsp; GameRoot = root; MapName = map;
        }

        /// <summary>Scenario hook: runs the player pawn's KillHarry event.</summary>
        public string KillPlayerProbe()
        {
            UELevelRuntime rt = Runtime;
            // Returns null when there is no pawn; throws when the pawn has no KillHarry.
            UEObject pawn = rt.PlayerPawn; if (pawn == null) return null;
            var fn = Interp.FindEventFunction(pawn, "KillHarry")
                           ?? throw new InvalidDataException(nameof(KillPlayerProbe) + ": the player has no KillHarry");
            Interp.Invoke(pawn, fn, new object[] { true });
            return pawn.GetProp(PK.Name)?.ToString();
        }

        /// <summary>Scenario hook: clicking a menu button. Notifies the dialog control whose
        /// Text matches on the live menu page; lists the page's controls when none does.</summary>
        public string MenuClickProbe(string text)
        {
            UEObject page = (Runtime.ViewportConsole?.GetProp("menuBook") as UEObject)?.GetProp("curPage") as UEObject;
            List<string> texts = new List<string>();
            UEObject Find(UEObject w, int depth)
            {
                // Depth-first in sibling order, and the first match wins. Windows more than six
                // levels below the page are not searched.
                for (UEObject c = w?.GetProp("FirstChildWindow") as UEObject; c != null && depth < 6;
                     c = c.GetProp("NextSiblingWindow") as UEObject)
                {
                    if (UEInterpreter.ClassIsA(c.Class, "UWindowDialogControl"))
                    {
                        if (string.Equals(c.GetProp("Text")?.ToString(), text, StringComparison.OrdinalIgnoreCase))
                            return c;
                        // Non-matching control texts are kept for the failure message.
                        texts.Add(c.GetProp("Text")?.ToString());
                    }
                    if (Find(c, depth + 1) is { } deep) return deep;
                }
                return null;
            }
            UEObject target = Find(page, 0);
            // Also reached when there is no live page, which the message reports as "no page".
            if (target == null)
                return $"NO SUCH CONTROL on {page?.Class?.Name.ToString() ?? "no page"}; it has: {string.Join(" | ", texts)}";
            Interp.Invoke(target, Interp.FindGlobalFunction(target, "Notify"), new object[] { (byte)0x02 });
            return page.Class?.Name + "." + target.GetProp(PK.Name);
        }

        /// <summary>Scenario hook: fire every Tag==tag actor's Trigger for the player, the way
        /// triggers send it the tick the player is inside</summary>
        public int CauseEventProbe(string tag)
        {
            UELevelRuntime rt = Runtime;
            UEObject pawn = rt.PlayerPawn;
            if (pawn == null) return 0;
            int fired = 0;
            // Iterates a copy because Trigger handlers may spawn or destroy actors during the
            // loop.
            foreach (UEObject a in new List<UEObject>(rt.Actors))
            {
                if (a == null || a.Destroyed) continue;
                if (!string.Equals(a.GetProp(PK.Tag)?.ToString(), tag, StringComparison.OrdinalIgnoreCase)) continue;
                // A tagged actor without Trigger throws after the earlier matches have already
                // fired.
                var fn = Interp.FindEventFunction(a, "Trigger")
                               ?? throw new InvalidDataException(nameof(CauseEventProbe) + ": " + a.GetProp(PK.Name) + " has no Trigger");
                Interp.Invoke(a, fn, new object[] { pawn, pawn });
                fired++;
            }
            return fired;
        }

        /// <summary>Arm (or clear) the real-run frame pacing through the load frames</summary>
        public void SetRealFramePacing(bool on) => _natives.Runtime.EmulateLoadStutter = on;

        /// <summary>Advance the world <paramref name="count"/> frames of
        /// <paramref name="deltaSeconds"/> each; the diagnostic journal is cleared after.</summary>
        public void Tick(int count, float deltaSeconds)
        {
            _natives.TickWorld(Interp, count, deltaSeconds, false, _tick);
            _tick += count;
            // The journal is the boot's diag list, so the bsp and graph count lines are cleared
            // along with per-tick entries.
            _journal.Clear();
        }

        /// <summary>The world frame at the current tick.</summary>
        public WorldFrame Frame(string label) => _natives.BuildWorldFrame(_tick, label);

        /// <summary>Current-world actor graph for frame projection (classes resolve against the
        /// same script registry the run ticked); the loaded actors become the level's actors</summary>
        public static List<UEActorGraphLoader.ActorEntry> LoadActorGraph(string mapPath, UEInterpreter interp)
        {
            // With natives that are not UEGameEngineNatives, the runtime passed is null and the
            // actors are not installed.
            List<UEActorGraphLoader.ActorEntry> graph = UEActorGraphLoader.Load(mapPath, interp,
                (interp.Natives as UEGameEngineNatives)?.Runtime);
            if (interp.Natives is UEGameEngineNatives n)
            {
                n.SetActors(graph.Select(x => x.Runtime));
                // LevelActors is given the live actor collection.
                interp.LevelActors = n.ActorsLive;
                n.Runtime?.ApplyLoadMapLevelEnterText(Path.GetFileName(mapPath));
            }
            return graph;
        }
    }
}
