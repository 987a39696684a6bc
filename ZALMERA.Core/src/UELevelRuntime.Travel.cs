/*
 * Manages the local player's viewport and console, logs the player in, and carries travel-flagged
 * actor state from one map to the next. TryTakeLevelTravel is polled with each tick's delta: it
 * either counts down LevelInfo.NextURL or takes a one-shot client open request, and it stores the
 * parsed URL in _capturedUrl. Travel then snapshots the travelling players with GetTravelInfo,
 * tears the world down and loads the new map. On the new map, AdoptLoadedUrl sets LastUrl and
 * LevelTravelInfo, and SpawnPlayActor replays the records through ApplyTravelInfo. LastUrl must be
 * set before LoginPortal runs, and CreateLocalViewport must run before SetPlayer.
 */
using ZALMERA.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UELib;
using UELib.Branch;
using UELib.Core;
using UELib.Flags;
using UELib.Types;

namespace ZALMERA.UEScript
{
    public sealed partial class UELevelRuntime
    {
        /// <summary>
        /// Rebinds the existing viewport and console to the given interpreter, or builds both. The
        /// viewport class is looked up as an export, then as an imported class. The console class
        /// comes from cfg.ConsoleClass without its package prefix. The two objects are linked to
        /// each other, four startup messages are sent, and SetupLanguage is invoked. It throws if
        /// either class or SetupLanguage is missing.
        /// </summary>
        public void CreateLocalViewport(UEInterpreter interp, PlayWorldConfig cfg)
        {
            // Reuse needs both objects to exist; if only one exists, both are rebuilt below and
            // the survivor is replaced.
            if (ViewportConsole != null && Viewport != null)
            {
                // Never replace the scripted viewport/console here.
                if (!ReferenceEquals(ViewportConsole.Interp, interp))
                {
                    ViewportConsole.Interp = interp;
                }
                if (!ReferenceEquals(Viewport.Interp, interp))
                {
                    Viewport.Interp = interp;
                }
                Log($"viewport_reuse console={ViewportConsole.Class?.Name}");
                return;
            }
            var vpClass = UEClassRegistry.Shared.Find("Viewport")
                ?? UEClassRegistry.Shared.FindImportedClass("Viewport")
                ?? throw new InvalidDataException("Engine.Viewport class missing (no export, no import witness)");
            Viewport = new UEObject { Class = vpClass, Interp = interp };
            Viewport.LoadDefaults();
            Viewport.Props["Name"] = new UEName("Viewport0");

            // Takes the text after the last '.', so "Pkg.MyConsole" becomes "MyConsole". With no
            // dot, LastIndexOf returns -1 and the whole string is used. An empty setting yields
            // null, which leads to the throw below.
            var consoleClass = string.IsNullOrEmpty(cfg.ConsoleClass) ? null
                : UEClassRegistry.Shared.Find(cfg.ConsoleClass[(cfg.ConsoleClass.LastIndexOf('.') + 1)..]);
            if (consoleClass == null)
            {
                throw new InvalidDataException($"CreateLocalViewport: console class not found: {cfg.ConsoleClass}");
            }
            ViewportConsole = new UEObject { Class = consoleClass, Interp = interp };
            ViewportConsole.LoadDefaults();
            ViewportConsole.OuterPath = "Transient";
            // The callback returns the per-class counter in interp.ClassUnique, or 0 when the
            // class has no entry, and stores counter+1. Successive calls for the same class
            // therefore hand out 0, 1, 2 and so on.
            ViewportConsole.Props["Name"] = new UEName(MintObjectName(
                consoleClass.Name, () =>
                {
                    var n = interp.ClassUnique.TryGetValue(consoleClass, out int t) ? t : 0;
                    interp.ClassUnique[consoleClass] = n + 1;
                    return n;
                }, interp.TransientObjectNames));
            // The links run both ways, so code holding only the viewport can reach the console;
            // NotifyLevelChange finds the console through Viewport.Console.
            ViewportConsole.Props["Viewport"] = Viewport;
            Viewport.Props["Console"] = ViewportConsole;
            ViewportConsole.Props["TopLine"] = 63;
            ViewportConsole.Props["BorderSize"] = 1;

            // Sends the messages in order: two localized lines, then two single spaces, each with
            // the type name None.
            foreach (var m in new[] {
                UELocalization.Localize("General", "Engine", "Core"),
                UELocalization.Localize("General", "Copyright", "Core"),
                " ", " "})
            {
                UELifecycle.CallEventArgs(interp, ViewportConsole, "Message", null, m, new UEName("None"));
            }

            // Fail here if the console scripts are unavailable; otherwise PlayLevel would draw with
            // empty font names.
            var setupFn = interp.FindEventFunction(ViewportConsole, "SetupLanguage")
                ?? throw new InvalidDataException(
                    $"CreateLocalViewport: console {consoleClass.Name} has no SetupLanguage — " +
                    "HUD fonts would stay empty and DrawText would silently take the \"No font\" branch. " +
                    "The install prescribes HPMenu.HPConsole (Default.ini:25).");
            // Runs last, once the console is linked to the viewport and the defaults are loaded.
            interp.Invoke(ViewportConsole, setupFn);
        }

        /// <summary>
        /// Moves the viewport onto a new pawn. The previous pawn's Player is cleared, the new
        /// pawn's Player and the viewport's Actor are linked, Possess runs when the pawn's class
        /// defines it, and PlayerPawn and LocalPlayer are both set to the pawn. It throws when no
        /// viewport exists.
        /// </summary>
        public void SetPlayer(UEInterpreter interp, UEObject pawn)
        {
            if (Viewport == null)
            {
                throw new InvalidOperationException("SetPlayer before CreateLocalViewport");
            }
            // If the same pawn is set again, its Player is cleared here and set back at once on
            // the next step.
            if (Viewport.GetProp("Actor") is UEObject prev)
            {
                prev.Props["Player"] = null;
            }
            pawn.Props["Player"] = Viewport;
            Viewport.Props["Actor"] = pawn;
            // A pawn whose class has no Possess event is linked without any script call.
            var possess = interp.FindEventFunction(pawn, "Possess");
            if (possess != null)
            {
                interp.Invoke(pawn, possess);
            }
            PlayerPawn = pawn;
            LocalPlayer = pawn;
        }

        /// <summary>
        /// Resolves the player class and ensures the viewport exists. It then calls GameInfo.Login,
        /// possesses the returned pawn, sets fixed role and view properties, and replays travel
        /// records inside the TravelPreAccept/AcceptInventory/TravelPostAccept/PostLogin sequence.
        /// It needs Level.Game and LastUrl, and it throws when Login returns no object.
        /// </summary>
        private UEObject SpawnPlayActor(UEInterpreter interp, PlayWorldConfig cfg)
        {
            // Forwards the params array unchanged as the event's arguments.
            void Fire(UEObject target, string evt, params object[] a) => UELifecycle.CallEventArgs(interp, target, evt, a);

            interp = interp ?? throw new ArgumentNullException(nameof(interp));
            ArgumentNullException.ThrowIfNull(cfg);
            var li = interp.GetLevelInfo();
            var gi = li?.GetProp("Game") as UEObject
                ?? throw new InvalidOperationException("SpawnPlayActor before Level.Game exists");
            // Player class precedence, from whichever values are actually present
            string? cls = UrlOption(cfg.Options, "Class");
            cls ??= string.IsNullOrEmpty(cfg.DefaultPlayerClass) ? null : cfg.DefaultPlayerClass;
            cls ??= cfg.UrlPlayerClass;
            var playerClass = string.IsNullOrEmpty(cls) ? null
                : UEClassRegistry.Shared.Find(cls[(cls.LastIndexOf('.') + 1)..]);
            if (playerClass == null)
            {
                throw new InvalidDataException($"SpawnPlayActor: player class not found: {cls}");
            }

            // Created before Login so that SetPlayer's viewport precondition holds.
            CreateLocalViewport(interp, cfg);

            // Diagnostic walk of the PawnList for the log only. It stops after 32 entries, so a
            // very long or circular list cannot stall it.
            var walked = new List<string>();
            for (UEObject pw = li.GetProp(PK.PawnList) as UEObject; pw != null && walked.Count < 32; pw = pw.GetProp(PK.nextPawn) as UEObject)
            {
                walked.Add($"{pw.GetProp("Name")}:{pw.Class?.Name}:player={(pw.GetProp("Player") == null ? "none" : "set")}" +
                    $":pri={(pw.GetProp("PlayerReplicationInfo") as UEObject)?.GetProp("PlayerName") ?? "none"}" +
                    $":isPlayer={UEInterpreter.ToBool(pw.GetProp("bIsPlayer"))}");
            }
            Log("client_init pawnlist " + string.Join(' ', walked));

            var loginFn = interp.FindEventFunction(gi, "Login")
                ?? throw new InvalidOperationException("GameInfo.Login missing");
            // Throws when LastUrl is null, so the loaded URL has to be adopted before the player
            // spawns.
            string portal = LoginPortal();
            // Login's third argument is read back from args[2] after the call and used as the
            // error text; anything that is not a string counts as empty.
            object[] args = [portal, cfg.Options ?? "", "", playerClass];
            Log($"client_init login game={gi.GetProp("Name")} spawnClass={playerClass.Name}" + (portal.Length != 0 ? " portal=" + portal : ""));
            var spawnedObj = interp.Invoke(gi, loginFn, args);
            string error = args[2] as string ?? "";
            if (spawnedObj is not UEObject spawned)
            {
                throw new InvalidOperationException($"SpawnPlayActor: Login returned none (error={error})");
            }
            SetPlayer(interp, spawned);
            Log($"client_init possessed={spawned.GetProp("Name")}:{spawned.Class?.Name}");

            spawned.Props["Role"] = (byte)4;
            spawned.Props["RemoteRole"] = (byte)2;
            spawned.Props["ShowFlags"] = 18444;
            spawned.Props["RendMap"] = 5;
            spawned.Props["bAdmin"] = true;

            // Order: the pawn's TravelPreAccept, then the records are applied. Next come each
            // receiving actor's TravelPreAccept from last to first, then AcceptInventory, then
            // each receiving actor's TravelPostAccept from last to first, then the pawn's
            // TravelPostAccept and PostLogin. The receiving list contains the pawn itself when the
            // records held a PlayerPawn entry.
            Fire(spawned, "TravelPreAccept");
            var sidecars = ApplyTravelInfo(interp, spawned, cfg);
            for (int id = sidecars.Count - 1; id >= 0; id--)
            {
                Fire(sidecars[id], "TravelPreAccept");
            }
            if (gi != null)
            {
                Fire(gi, "AcceptInventory", spawned);
            }
            for (int id = sidecars.Count - 1; id >= 0; id--)
            {
                Fire(sidecars[id], "TravelPostAccept");
            }
            Fire(spawned, "TravelPostAccept");
            if (gi != null)
            {
                Fire(gi, "PostLogin", spawned);
            }
            return spawned;
        }

        /// <summary>
        /// Called per tick. When LevelInfo.NextURL is set, its NextSwitchCountdown is reduced by
        /// deltaSeconds, and the travel is taken once the countdown is no longer positive.
        /// Otherwise a pending client open request is checked. On success, url is "map+options" and
        /// items tells whether inventory travels.
        /// </summary>
        public bool TryTakeLevelTravel(UEInterpreter interp, float deltaSeconds,
            out string? url, out bool items)
        {
            url = null;
            items = false;
            var li = interp.GetLevelInfo();
            string pendingUrl = li?.GetProp("NextURL") as string ?? "";
            if (pendingUrl.Length == 0)
            {
                return TryTakeClientTravel(out url, out items);
            }
            // The reduced value is stored back on every call. For example, 0.5 with a delta of 0.2
            // stores 0.3 and returns; two more calls of 0.2 reach -0.1 and take the travel.
            float countdown = UEInterpreter.AsFloat(li.GetProp("NextSwitchCountdown")) - deltaSeconds;
            li.Props["NextSwitchCountdown"] = countdown;
            if (countdown > 0f)
            {
                return TryTakeClientTravel(out url, out items);
            }
            // A URL already taken for this same LevelInfo is not taken again on later ticks;
            // ClearTravelCapture and TeardownPlayWorld reset this guard.
            if (ReferenceEquals(li, _travelTakenLevel) && string.Equals(pendingUrl, _travelTakenUrl, StringComparison.Ordinal))
            {
                return false;
            }
            items = UEInterpreter.ToBool(li.GetProp("bNextItems"));
            // The URL is parsed relative to LastUrl. Any restart option replaces the result with a
            // copy of LastUrl, so the current map reloads.
            var parsed = UEUrl.Parse(LastUrl, pendingUrl, 2);
            if (parsed.HasOption("restart"))
            {
                parsed = LastUrl.Copy();
            }
            // Only the exact text "?RESTART", in any case, sets the restart flag that makes
            // GetTravelInfo reuse the entry records. "?restart?x" reloads the map but leaves the
            // flag false.
            _travelRestart = string.Equals(pendingUrl, "?RESTART", StringComparison.OrdinalIgnoreCase);
            _capturedUrl = parsed;
            url = parsed.Map + parsed.OptionsString;
            _travelTakenLevel = li;
            _travelTakenUrl = pendingUrl;
            // File name without extension, so "Maps/Level2.unr" gives "Level2".
            _pendingLevelPackage = Path.GetFileNameWithoutExtension(parsed.Map);
            Log($"travel_take next={pendingUrl} url={url} items={items} restart={_travelRestart}");
            return true;
        }

        /// <summary>
        /// Consumes the one-shot open request: the field is cleared before parsing, so the next
        /// call returns false. It parses with the stored request type, but, unlike the NextURL
        /// path, it leaves _travelTakenLevel untouched.
        /// </summary>
        private bool TryTakeClientTravel(out string? url, out bool items)
        {
            url = null;
            items = false;
            if (string.IsNullOrEmpty(_openRequestUrl))
            {
                return false;
            }
            string requested = _openRequestUrl;
            _openRequestUrl = null;
            items = _openRequestItems;
            var parsed = UEUrl.Parse(LastUrl, requested, _openRequestType);
            if (parsed.HasOption("restart"))
            {
                parsed = LastUrl.Copy();
            }
            _travelRestart = string.Equals(requested, "?RESTART", StringComparison.OrdinalIgnoreCase);
            _capturedUrl = parsed;
            url = parsed.Map + parsed.OptionsString;
            _travelTakenUrl = requested;
            _pendingLevelPackage = Path.GetFileNameWithoutExtension(parsed.Map);
            Log($"travel_take client={requested} url={url} items={items} restart={_travelRestart}");
            return true;
        }

        /// <summary>
        /// Base for parsing relative travel URLs and source of the login portal; set by
        /// AdoptLoadedUrl.
        /// </summary>
        internal UEUrl LastUrl { get; set; }

        /// <summary>
        /// Drops any captured or pending travel and restores the request type to 1, the value used
        /// when no client request has set it.
        /// </summary>
        internal void ClearTravelCapture()
        {
            _capturedUrl = null;
            _travelRestart = false;
            _openRequestUrl = null;
            _openRequestType = 1;
            _openRequestItems = false;
            _travelTakenLevel = null;
            _travelTakenUrl = null;
        }

        internal string LoginPortal()
        {
            return (LastUrl ?? throw new InvalidOperationException(
                "SpawnPlayActor/Login: LastURL not set — AdoptLoadedUrl (BootstrapPlayWorld/BootstrapLoadedWorld) did not run"))
                .Portal;
        }

        /// <summary>
        /// A URL captured by a taken travel wins and is consumed. Without one, the URL is built
        /// from the loaded map's file name and cfg's portal and options. The incoming travel
        /// records are copied into a new dictionary keyed by UEPropNameComparer, and
        /// LevelEntryTravel refers to that same instance.
        /// </summary>
        internal void AdoptLoadedUrl(PlayWorldConfig cfg)
        {
            var url = _capturedUrl ?? UEUrl.FromOptions(
                Path.GetFileName(LoadedMapPath ?? ""), cfg.Portal, cfg.Options);
            LastUrl = url;
            _capturedUrl = null;
            LevelTravelInfo = cfg.TravelInfo == null
                ? new Dictionary<string, List<TravelActor>>(UEPropNameComparer.Instance)
                : new Dictionary<string, List<TravelActor>>(cfg.TravelInfo, UEPropNameComparer.Instance);
            LevelEntryTravel = LevelTravelInfo;
        }

        /// <summary>
        /// True only for object properties whose class is Actor or derives from it.
        /// </summary>
        private static bool IsActorReferenceProperty(UProperty p)
        {
            if (p is UObjectProperty op && op.Object is UClass c)
            {
                return ZALMERA.UEScript.UEInterpreter.ClassIsA(c, "Actor");
            }
            return false;
        }

        /// <summary>
        /// Builds the records that will travel, keyed by player name. On a restart, the entry
        /// records come back unchanged. Without bNextItems, the result is empty. Otherwise the
        /// entry records are kept and overwritten per live, possessed PlayerPawn with that pawn's
        /// own record and the records of its Inventory chain.
        /// </summary>
        public Dictionary<string, List<TravelActor>> GetTravelInfo(UEInterpreter interp)
        {
            var info = new Dictionary<string, List<TravelActor>>(UEPropNameComparer.Instance);
            var li = interp.GetLevelInfo();
            if (_travelRestart)
            {
                // These are the same list instances held in LevelTravelInfo, not copies.
                foreach (var kvr in LevelTravelInfo)
                {
                    info[kvr.Key] = kvr.Value;
                }
                Log($"travel_info restart keys={info.Count}");
                return info;
            }
            if (!UEInterpreter.ToBool(li?.GetProp("bNextItems")))
            {
                Log("travel_info items=false — nothing is carried over");
                return info;
            }
            // Seeding with the entry records keeps the records of players who arrived but are not
            // present now.
            foreach (var kvr in LevelTravelInfo)
            {
                info[kvr.Key] = kvr.Value;
            }
            var defaults = new Dictionary<UClass, UEObject>();
            // Only pawns that are alive and have a Player link (set by SetPlayer) are exported.
            foreach (var pl in Actors)
            {
                if (pl == null || pl.Destroyed || !UEInterpreter.ClassIsA(pl.Class, "PlayerPawn"))
                {
                    continue;
                }
                if (pl.GetProp(PK.Player) == null)
                {
                    continue;
                }
                var records = new List<TravelActor>();
                // ExportTravelActor returns null for actors without bTravel, so such items are
                // left out of the list.
                void Export(UEObject a)
                {
                    var r = ExportTravelActor(interp, a, defaults);
                    if (r != null)
                    {
                        records.Add(r);
                    }
                }
                Export(pl);
                // Compared by reference; an item met twice means the chain loops, and the walk
                // throws instead of running forever.
                var seen = new HashSet<UEObject>(ReferenceEqualityComparer.Instance) { pl };
                for (UEObject inv = pl.GetProp(PK.Inventory) as UEObject; inv != null; inv = inv.GetProp(PK.Inventory) as UEObject)
                {
                    if (!seen.Add(inv))
                    {
                        throw new InvalidOperationException($"travel: cycle in the Inventory chain of {pl.GetProp("Name")} at {inv.GetProp("Name")}");
                    }
                    Export(inv);
                }
                // The travel key is the pawn's PlayerReplicationInfo.PlayerName, which Login has
                // already applied from the URL Name= option before SpawnPlayActor calls
                // ApplyTravelInfo.
                string key = (pl.GetProp("PlayerReplicationInfo") as UEObject)?.GetProp("PlayerName")?.ToString() ?? "";
                // An empty key is used when the pawn has no PlayerReplicationInfo; two pawns with
                // the same key leave only the later one's records.
                info[key] = records;
                Log($"travel_info key={key} actors={records.Count} " +
                    $"list={string.Join(',', records.ConvertAll(r => r.Name))}");
            }
            return info;
        }

        /// <summary>
        /// Returns null unless the actor's bTravel is true. Otherwise it records each
        /// Travel-flagged property that differs from a default instance of the actor's class, which
        /// is built once per class and cached in defaults. Classes are walked from most derived to
        /// root, and a name already seen is skipped, so the most derived declaration wins.
        /// </summary>
        private static TravelActor ExportTravelActor(UEInterpreter interp, UEObject actor, Dictionary<UClass, UEObject> defaults)
        {
            if (!UEInterpreter.ToBool(actor.GetDeclared("Actor", "bTravel")))
            {
                return null;
            }
            if (!defaults.TryGetValue(actor.Class, out var def))
            {
                def = new UEObject { Class = actor.Class, Interp = interp };
                def.LoadDefaults();
                defaults[actor.Class] = def;
            }
            var record = new TravelActor { Class = actor.Class, Name = actor.GetProp("Name")?.ToString() };
            var seen = new HashSet<string>(UEPropNameComparer.Instance);
            for (UClass c = actor.Class; c != null; c = UEClassRegistry.Shared.CanonicalSuper(c))
            {
                foreach (var f in c.EnumerateFields<UProperty>())
                {
                    if (!f.PropertyFlags.HasFlag(PropertyFlag.Travel))
                    {
                        continue;
                    }
                    string name = f.Name;
                    if (!seen.Add(name))
                    {
                        continue;
                    }
                    // An ArrayDim of 0 counts as 1. Static array elements are compared one by one;
                    // if element 1 of a three-element array X differs, it is stored under "X[1]".
                    int dim = Math.Max(1, f.ArrayDim);
                    object cur = actor.GetProp(name);
                    object dflt = def.GetProp(name);
                    for (int k = 0; k < dim; k++)
                    {
                        // ElementAt yields null when the value is not a list or the index is past
                        // its end.
                        object v = dim > 1 ? ElementAt(cur, k) : cur;
                        object d = dim > 1 ? ElementAt(dflt, k) : dflt;
                        if (TravelIdentical(f, v, d))
                        {
                            continue;
                        }
                        string key = dim > 1 ? $"{name}[{k}]" : name;
                        if (IsActorReferenceProperty(f))
                        {
                            // Actor references travel by the target's Name and are matched again
                            // among the arriving actors in ApplyTravelInfo.
                            record.Props[key] = new TravelActorRef((v as UEObject)?.GetProp("Name")?.ToString());
                        }
                        else if (f is UStructProperty sp)
                        {
                            record.Props[key] = StructDelta(sp.Struct, v, d, key);
                        }
                        else
                        {
                            record.Props[key] = TravelText(f, v);
                        }
                    }
                }
            }
            return record;
        }

        /// <summary>
        /// Floats and names are exported to text and imported back, so the stored value equals what
        /// their text form parses to; other types are returned unchanged.
        /// </summary>
        private static object TravelText(UProperty p, object v)
        {
            if (p.Type != PropertyType.FloatProperty && p.Type != PropertyType.NameProperty)
            {
                return v;
            }
            object result = v;
            UEObjectConfig.ImportText(p, UEObjectConfig.ExportTextItem(p, v), ref result);
            return result;
        }

        private static object ElementAt(object list, int i) => list is IList l && i < l.Count ? l[i] : null!;

        /// <summary>
        /// Records the fields of an object-backed struct, including inherited ones, that differ
        /// from the default, after the Port filter. It throws for a non-object struct value and for
        /// nested struct, object or static-array fields.
        /// </summary>
        private static TravelStructDelta StructDelta(UStruct st, object? v, object? d, string where)
        {
            if (v is not null and not UEObject)
            {
                throw new NotSupportedException($"travel: struct {where} ({v.GetType().Name}) — export of a" +
                    " non-bag struct is not ported");
            }
            var delta = new TravelStructDelta();
            for (UStruct? t = st; t != null; t = t.Super)
            {
                foreach (var f in t.EnumerateFields<UProperty>())
                {
                    if (!Port(f))
                    {
                        continue;
                    }
                    if (f is UStructProperty or UObjectProperty || f.ArrayDim > 1)
                    {
                        throw new NotSupportedException($"travel: field {where}.{f.Name} ({f.GetType().Name})" +
                            " — export not ported");
                    }
                    var vv = (v as UEObject)?.GetProp(f.Name);
                    var dd = (d as UEObject)?.GetProp(f.Name);
                    if (!TravelIdentical(f, vv, dd))
                    {
                        delta.Fields[f.Name] = TravelText(f, vv);
                    }
                }
            }
            return delta;
        }

        /// <summary>
        /// A field without a real category (absent or "None") that is EditConst or Native is
        /// skipped; a Native field in a named category is kept. A field named "Class" is always
        /// skipped.
        /// </summary>
        private static bool Port(UProperty f)
        {
            bool categorised = f.CategoryName is { } c && !string.Equals(c.ToString(), "None", StringComparison.OrdinalIgnoreCase);
            bool infra = f.PropertyFlags.HasFlag(PropertyFlag.EditConst) || f.PropertyFlags.HasFlag(PropertyFlag.Native);
            if (!categorised && infra)
            {
                return false;
            }
            return !string.Equals(f.Name?.ToString(), "Class", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares every field, with no Port filter, and returns false at the first difference.
        /// Object fields and static arrays throw.
        /// </summary>
        private static bool StructIdentical(UStruct st, object a, object b, string where)
        {
            for (UStruct? t = st; t != null; t = t.Super)
            {
                foreach (var f in t.EnumerateFields<UProperty>())
                {
                    if (f is UObjectProperty || f.ArrayDim > 1)
                    {
                        throw new NotSupportedException($"travel: Identical of field {where}.{f.Name}" +
                            $" ({f.GetType().Name}) not ported");
                    }
                    if (!TravelIdentical(f, (a as UEObject)?.GetProp(f.Name), (b as UEObject)?.GetProp(f.Name)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Type-aware equality. Bytes compare only the low 8 bits, so 256 equals 0. Strings ignore
        /// case, with null as "". Names ignore case, with null as "None". Objects must be the same
        /// instance. Any other property type throws.
        /// </summary>
        private static bool TravelIdentical(UProperty p, object a, object b) => p switch
        {
            UBoolProperty => UEInterpreter.ToBool(a) == UEInterpreter.ToBool(b),
            UFloatProperty => UEInterpreter.AsFloat(a) == UEInterpreter.AsFloat(b),
            UIntProperty => UEInterpreter.ToInt(a) == UEInterpreter.ToInt(b),
            UByteProperty => (UEInterpreter.ToInt(a) & 0xFF) == (UEInterpreter.ToInt(b) & 0xFF),
            UObjectProperty => ReferenceEquals(a, b),
            UStrProperty => string.Equals(a?.ToString() ?? "", b?.ToString() ?? "", StringComparison.OrdinalIgnoreCase),
            UNameProperty => string.Equals(a?.ToString() ?? "None", b?.ToString() ?? "None", StringComparison.OrdinalIgnoreCase),
            UStructProperty s => StructIdentical(s.Struct, a!, b!, p.Name),
            _ => throw new NotSupportedException($"travel: Identical for {p.Name} ({p.GetType().Name}) not ported"),
        };

        /// <summary>
        /// Picks the record list whose key matches the Name= option, else the first list the
        /// dictionary yields. All actors are created first and the properties applied afterwards,
        /// so an actor reference can resolve to any record's actor whatever its position. The pawn
        /// and the spawned actors come back in record order.
        /// </summary>
        internal List<UEObject> ApplyTravelInfo(UEInterpreter interp, UEObject pawn, PlayWorldConfig cfg)
        {
            var echo = new List<UEObject>();
            if (cfg.TravelInfo == null || cfg.TravelInfo.Count == 0)
            {
                return echo;
            }
            string? keyName = UrlOption(cfg.Options, "Name");
            List<TravelActor>? recs = null;
            if (keyName != null && cfg.TravelInfo.TryGetValue(keyName!, out var mine))
            {
                recs = mine;
            }
            if (recs == null)
            {
                foreach (var kv in cfg.TravelInfo)
                {
                    recs = kv.Value;
                    break;
                }
            }
            if (recs == null)
            {
                return echo;
            }
            var spawned = new List<(TravelActor rec, UEObject actor)>(recs.Count);
            foreach (var rec in recs)
            {
                UEObject act;
                // A PlayerPawn record lands on the pawn that Login already returned instead of
                // spawning a new one.
                if (UEInterpreter.ClassIsA(rec.Class, "PlayerPawn"))
                {
                    act = pawn;
                }
                else
                {
                    // Spawned at the pawn's location and rotation with the pawn as owner. A failed
                    // spawn is logged and its record dropped, so references to it stay unresolved.
                    act = SpawnActor(interp, pawn, rec.Class, pawn, null,
                        UEInterpreter.AsVector3(pawn.GetProp("Location")),
                        UEInterpreter.AsRotator(pawn.GetProp("Rotation")), null, null, true);
                    if (act == null)
                    {
                        Log($"travel_accept spawn_failed class={rec.Class?.Name} name={rec.Name}");
                        continue;
                    }
                }
                spawned.Add((rec, act));
            }
            foreach (var (rec, act) in spawned)
            {
                int unresolved = 0;
                foreach (var kvc in rec.Props)
                {
                    // For "X[12]", lb is 1, member is "X", and the parsed span starts at index 2
                    // with length 5-1-2=2, giving 12. A key starting with '[' has lb 0 and is
                    // treated as a plain name.
                    var lb = kvc.Key.IndexOf('[');
                    if (lb > 0)
                    {
                        // a travel-savable Actor-array element carries its key as the literal "Member[N]".
                        string member = kvc.Key[..lb];
                        int i = int.Parse(kvc.Key.AsSpan(lb + 1, kvc.Key.Length - lb - 2), CultureInfo.InvariantCulture);
                        // The receiving actor must already hold a list at least i+1 long; the
                        // element is written in place.
                        if (act.GetProp(member) is not IList l || i >= l.Count)
                        {
                            throw new InvalidOperationException(
                                $"travel_accept: {act.GetProp("Name")}.{member} — no static array for {kvc.Key}");
                        }
                        if (kvc.Value is TravelStructDelta dd)
                        {
                            ApplyStructDelta(l[i], dd, kvc.Key);
                        }
                        else if (kvc.Value is TravelActorRef)
                        {
                            throw new NotSupportedException($"travel_accept: actor reference in array element {kvc.Key}" +
                                " is not ported");
                        }
                        else
                        {
                            l[i] = kvc.Value!;
                        }
                        continue;
                    }
                    if (kvc.Value is TravelStructDelta d)
                    {
                        ApplyStructDelta(act.GetProp(kvc.Key), d, kvc.Key);
                        continue;
                    }
                    if (kvc.Value is TravelActorRef @ref)
                    {
                        // Matches the record Name case-insensitively among the arriving actors and
                        // takes the first match. Without a match, the property keeps its current
                        // value and is counted in the log.
                        UEObject? target = null;
                        foreach (var (other, oact) in spawned)
                        {
                            if (string.Equals(other.Name, @ref.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                target = oact;
                                break;
                            }
                        }
                        if (target == null)
                        {
                            unresolved++;
                            continue;
                        }
                        act.Props[kvc.Key] = target;
                        Log($"travel_ref actor={act.GetProp("Name")} prop={kvc.Key} " +
                            $"was={@ref.Name} now={target.GetProp("Name")}");
                        continue;
                    }
                    act.Props[kvc.Key] = kvc.Value!;
                }
                Log($"travel_accept actor={act.GetProp("Name")}:{act.Class?.Name} " +
                    $"from={rec.Name} props={rec.Props.Count}" +
                    (unresolved > 0 ? $" unresolved_refs={unresolved}" : ""));
            }
            foreach (var pair in spawned)
            {
                var act = pair.actor;
                echo.Add(act);
            }
            return echo;
        }

        /// <summary>
        /// Writes only the recorded fields onto the struct object that the receiving property
        /// already holds; it throws if the property holds no such object.
        /// </summary>
        private static void ApplyStructDelta(object? target, TravelStructDelta delta, string where)
        {
            if (target is not UEObject ss)
            {
                throw new InvalidOperationException($"travel_accept: {where} — the receiving actor has no struct");
            }
            foreach (var kvp in delta.Fields)
            {
                ss.Props[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// The options part keeps its leading '?': "Map2?Name=P" gives ("Map2", "?Name=P"), and
        /// null or empty gives two empty strings.
        /// </summary>
        public static (string map, string options) SplitTravelUrl(string? url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return ("", "");
            }
            int q = url!.IndexOf('?');
            return q >= 0 ? (url[..q], url[q..]) : (url, "");
        }

        /// <summary>
        /// Runs the console's NotifyLevelChange only when a travel was taken. It then clears the
        /// travel guard, player links and interp.PlayerHarry before ResetWorld. The viewport object
        /// survives, so the next CreateLocalViewport reuses it.
        /// </summary>
        public void TeardownPlayWorld(UEInterpreter interp)
        {
            if (_travelTakenUrl != null)
            {
                NotifyLevelChange(interp);
            }
            _travelTakenLevel = null;
            _travelTakenUrl = null;
            PlayerPawn = null;
            LocalPlayer = null;
            if (Viewport != null)
            {
                Viewport.Props["Actor"] = null;
            }
            if (interp != null)
            {
                interp.PlayerHarry = null;
            }
            ResetWorld(interp);
        }

        internal void NotifyLevelChange(UEInterpreter interp)
        {
            // Returns quietly when there is no interpreter or no console; a console whose class
            // lacks the event throws.
            if (interp == null || Viewport?.GetProp("Console") is not UEObject console)
            {
                return;
            }
            var fn = interp.FindEventFunction(console, "NotifyLevelChange")
                ?? throw new InvalidOperationException("NotifyLevelChange: console " +
                    $"{console.Class?.Name} has no event (FindFunctionChecked)");
            interp.Invoke(console, fn);
            Log($"notify_level_change console={console.GetProp(PK.Name)} " +
                $"bLevelChange={UEInterpreter.ToBool(console.GetProp(PK.bLevelChange))}");
        }

        /// <summary>
        /// The steps run in order: load the map, build the loading screen, start the level clock,
        /// set up the collision hash, then bootstrap the player.
        /// </summary>
        public UEObject LoadAndBootstrapPlayWorld(UEInterpreter interp, string mapPath, PlayWorldConfig cfg)
        {
            LoadWorld(mapPath, interp);
            BuildLoadMapScreenOfLoadedLevel(interp);
            InitializeLevelClock(interp);
            InitCollisionHash();
            return BootstrapPlayWorld(interp, cfg);
        }

        public UEObject? Travel(UEInterpreter interp, string mapPath, PlayWorldConfig cfg)
        {
            Log("travel_begin map=" + mapPath);
            // Taken before teardown because it reads the old level's actors and LevelInfo. Storing
            // it on cfg passes it to AdoptLoadedUrl and ApplyTravelInfo on the new map.
            cfg.TravelInfo = GetTravelInfo(interp);
            TeardownPlayWorld(interp);
            var pl = LoadAndBootstrapPlayWorld(interp, mapPath, cfg);
            Log($"travel_end map={mapPath} actors={Actors.Count} player={pl?.GetProp("Name")}");
            return pl;
        }

        internal static string? GameOption(string? options)
        {
            string game = "";
            // Each '?' segment is checked, so the last GAME= value wins; no match returns null.
            foreach (var seg in (options ?? "").Split('?'))
            {
                if (UEValue.ParseString(seg, "GAME=", 256, out var g))
                {
                    game = g;
                }
            }
            return game.Length == 0 ? null : game;
        }

        // The value spans to the next '?', so a Name= wedged before a later option
        // still parses.
        internal static string? UrlOption(string? options, string key)
        {
            // The first segment whose key matches, trimmed and case-insensitive, wins. Its value
            // is returned untrimmed, and "Name=" gives "". For example, "?Name=Bob?Class=X" with
            // key "class" gives "X".
            if (string.IsNullOrEmpty(options) || string.IsNullOrEmpty(key))
            {
                return null;
            }
            foreach (var seg in options!.Split('?'))
            {
                int i = seg.IndexOf('=');
                if (i > 0 && seg.AsSpan(0, i).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return seg[(i + 1)..];
                }
            }
            return null;
        }

        /// <summary>
        /// True when a BSP exists and has a tracker.
        /// </summary>
        public bool BrushTrackerLive => Bsp?.Tracker != null;
    }
}
