using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UELib.Core;
using UELib.Flags;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Console command dispatcher. Each command word is tried in turn and the first match answers. Host
/// actions go through the static handlers, and a handler left null throws when its command arrives
/// rather than being skipped.
/// </summary>
public static class UEConsoleCommand
{
    public static Func<int, string> SaveGameHandler;
    public static Func<string, string> OpenHandler;
    public static Action ExitHandler;
    public static Action FlushHandler;
    /// <summary>
    /// Makes the SNAP notice appear once per process, not once per call.
    /// </summary>
    private static bool _snapNoted;

    public const string WindowedResolutions = "320x240 400x300 512x384 640x480 800x600";
    public const string InputSection = "Engine.Input";

    public static string Execute(UEConfig config, string command,
        UEInput input = null, IViewportDevice viewport = null)
    {
        // ParseCommand reads command.Length, so a null command is treated as an empty one.
        command ??= "";
        if (ParseCommand(command, "SaveGame", out var saveArg))
        {
            // ParseCommand has already skipped the blanks, so the slot must start with a digit.
            // "SaveGame 12abc" passes slot 12, while "SaveGame abc" answers "" without calling the
            // host.
            if (saveArg.Length == 0 || saveArg[0] < '0' || saveArg[0] > '9') return "";
            if (SaveGameHandler == null) throw new InvalidOperationException(
                $"ConsoleCommand(\"{command}\"): the host did not set SaveGameHandler");
            return SaveGameHandler(AppAtoi(saveArg)) ?? "";
        }
        // EXIT and QUIT are the same request.
        if (ParseCommand(command, "EXIT", out _) || ParseCommand(command, "QUIT", out _))
        {
            if (ExitHandler == null) throw new InvalidOperationException(
                $"ConsoleCommand(\"{command}\"): the host did not set ExitHandler");
            ExitHandler();
            return "Closing by request";
        }
        if (ParseCommand(command, "OPEN", out var openArg))
        {
            if (OpenHandler == null) throw new InvalidOperationException(
                $"ConsoleCommand(\"{command}\"): the host did not set OpenHandler");
            return OpenHandler(openArg.Trim()) ?? "";
        }
        if (ParseCommand(command, "GETPING", out _)) return "0";
        if (ParseCommand(command, "GETLOSS", out _)) return "";
        if (ParseCommand(command, "GET", out var getArg))
        {
            var tokens = Tokens(getArg);
            // The object reference must follow "ini:" with no space. Tokens after the property are
            // ignored.
            if (tokens.Length != 0 && tokens[0].StartsWith("ini:", StringComparison.OrdinalIgnoreCase))
            {
                if (config == null) throw new InvalidOperationException(
                    $"ConsoleCommand(\"{command}\") before config state is up");
                if (tokens.Length < 2) throw new NotSupportedException(
                    $"ConsoleCommand: {command} — no property (shipped: Unrecognized)");
                // "get ini:Engine.Engine.ViewportManager WindowedViewportX" is rejoined as
                // "Engine.Engine.ViewportManager WindowedViewportX" and split again at its last
                // space.
                var (section, key) = SplitIniRef(config, tokens[0][4..] + " " + tokens[1]);
                var ans = config.Get("System", section, key);
                if (ans == null) throw new KeyNotFoundException(
                    $"get ini: [{section}] {key} — the key is absent from the ini, and " +
                    "that is NORMAL: shipped answers with the CLASS DEFAULT (ResolveName " +
                    "substitutes the name, Core.dll.c:52103; UClass::Register raises the CDO " +
                    "and only then calls LoadConfig). The default of this particular property " +
                    "was not taken from the binary, so there is no answer. Procedure: prove the " +
                    "value from shipped code and add a line with its source to " +
                    "UENativeClassDefaults; inventing it is forbidden.");
                return ans;
            }
            // Class form: "get [Package.]Class Property".
            if (config != null)
            {
                if (tokens.Length < 2) throw new NotSupportedException(
                    $"ConsoleCommand: {command} — no class or property (shipped: Unrecognized)");
                var className = tokens[0];
                var propName = tokens[1];
                // "Engine.GameInfo" gives package "Engine" and class "GameInfo". A dot at position
                // 0 counts as no package.
                int dot = className.LastIndexOf('.');
                string packageName = dot > 0 ? className[..dot] : null;
                string simple = dot > 0 ? className[(dot + 1)..] : className;
                var cdef = UEClassRegistry.Shared?.Find(simple);
                // A class found under another package than the one named is treated as not found.
                if (cdef != null && packageName != null &&
                    !string.Equals(((UObject)cdef).Package?.PackageName, packageName,
                        StringComparison.OrdinalIgnoreCase))
                    cdef = null;
                // No class in the loaded packages: the engine's intrinsic classes have no
                // script declaration, but their config properties are still answered from the ini.
                if (cdef == null)
                {
                    // Only listed intrinsic properties are answered, always from the "Core.System"
                    // style section of the System ini.
                    foreach (var ic in IntrinsicConfigStrings)
                        if (string.Equals(ic.Simple, simple, StringComparison.OrdinalIgnoreCase) &&
                            (packageName == null ||
                             string.Equals(ic.Package, packageName, StringComparison.OrdinalIgnoreCase)) &&
                            string.Equals(ic.Prop, propName, StringComparison.OrdinalIgnoreCase))
                        {
                            return config.Get("System", ic.Package + "." + ic.Simple, ic.Prop)
                                ?? throw new KeyNotFoundException(
                                    $"get {className} {propName}: [{ic.Package}.{ic.Simple}] " +
                                    $"has no key, and the constructor default was not taken");
                        }
                    throw new NotSupportedException(
                        $"ConsoleCommand: {command} — class {className} not found " +
                        "(shipped: Unrecognized class)");
                }

                UProperty prop = null;
                UClass definingClass = null;
                // Walks up the superclasses until the property is found, and records the class
                // that declares it.
                for (var walk = cdef; walk != null && prop == null; walk = UEClassRegistry.Shared.CanonicalSuper(walk))
                {
                    foreach (UProperty p in ((UStruct)walk).EnumerateFields<UProperty>())
                        if (string.Equals(p.Name?.ToString(), propName, StringComparison.OrdinalIgnoreCase))
                        { prop = p; definingClass = walk; break; }
                }

                if (prop == null) throw new NotSupportedException(
                    $"ConsoleCommand: {command} — {className} has no property {propName} " +
                    "(shipped: Unrecognized property)");
                // Config properties are read from the declaring class's section. Transient-only
                // properties are read from the queried class's section. Anything else throws.
                bool perObject = prop.PropertyFlags.HasFlag(PropertyFlag.Config);
                if (!perObject && !prop.PropertyFlags.HasFlag(PropertyFlag.Transient))
                    throw new NotSupportedException(
                        $"ConsoleCommand: {command} — property is not config; " +
                        "ExportText of class defaults is not ported");
                UClass cfgClass = perObject ? definingClass : cdef;
                // The ini group comes from the queried class. Any config name other than "User"
                // reads the System ini.
                string group = string.Equals(cdef.ConfigName?.ToString(), "User",
                        StringComparison.OrdinalIgnoreCase) ? "User" : "System";
                // Section name is "Package.Class", e.g. "Engine.GameInfo".
                string section = ((UObject)cfgClass).Package?.PackageName + "." + (string)((UObject)cfgClass).Name;
                var answer = config.Get(group, section, prop.Name.ToString());
                return answer ?? throw new KeyNotFoundException(
                    $"get {className} {propName}: [{section}] ({group}) has no key, and the " +
                    "class default from the script was not taken — inventing it is forbidden");
            }
            throw new InvalidOperationException(
                $"ConsoleCommand(\"{command}\") before config state is up");
        }

        // `set ini:<section> key value`
        if (ParseCommand(command, "SET", out var setArg) &&
            setArg.StartsWith("ini:", StringComparison.OrdinalIgnoreCase))
        {
            if (config == null) throw new InvalidOperationException(
                $"ConsoleCommand(\"{command}\") before config state is up");
            // Blanks after "ini:" are allowed here. "set ini:Engine.Engine.ViewportManager
            // WindowedViewportX 640" sets section "Engine.Engine.ViewportManager", key
            // "WindowedViewportX" and value "640". A key with no value stores "".
            var spec = setArg[4..].TrimStart();
            int at = spec.IndexOf(' ');
            // An empty section name is rejected.
            if (at <= 0) throw new InvalidDataException($"bad set ini command: {command}");
            string rawSection = spec[..at];
            string rest = spec[(at + 1)..].TrimStart();
            int at2 = rest.IndexOf(' ');
            string k = at2 < 0 ? rest : rest[..at2];
            // the value is the full remainder after the key — quotes and inner spaces preserved
            string value = at2 < 0 ? "" : rest[(at2 + 1)..].TrimStart();
            // the section name is resolved the same way as for `get ini:`
            string section = config.ResolveSection("System", rawSection);
            config.Set("System", section, k, value);
            return "";
        }
        // `set input KEY ACTION` — e.g. from the Options screen:
        //   SET input DownArrow |axis aForward speed=2000.0
        //   SET input Left      |axis aTurn   speed=1.5
        //   SET input LeftMouse jump
        if (ParseCommand(command, "SET", out var inputArg))
        {
            var t = Tokens(inputArg);
            // Only a first token of exactly "Input" takes this branch. Other SET commands fall
            // through to the unhandled path.
            if (t != null && t.Length > 0 && string.Equals(t[0], "Input", StringComparison.OrdinalIgnoreCase))
            {
                if (input == null)
                    throw new InvalidOperationException(
                        $"ConsoleCommand(\"{command}\") without a key binding owner");
                // The tail is cut from the raw text, not rejoined from tokens, so the action keeps
                // its own spacing.
                int propAt = inputArg.IndexOf(t[0], StringComparison.OrdinalIgnoreCase);
                var rest = inputArg[(propAt + t[0].Length)..].TrimStart(' ', '\t');
                int at = rest.IndexOf(' ');
                var keyName = at < 0 ? rest : rest[..at];
                // A key with no action is bound to, and stored as, an empty string.
                var action = at < 0 ? "" : rest[(at + 1)..].TrimStart();
                if (keyName.Length == 0)
                    throw new InvalidDataException($"bad SET Input: {command}");
                // the default rows of the unrebound key columns are kept FIRST — they sit
                // before the user's line in the input section (see KeepPadDefaults)
                input.KeepPadDefaults(config, keyName);
                input.SetBinding(keyName, action);
                if (config == null)
                    throw new InvalidOperationException(
                        "SET Input without config state: the rebinding would not survive a restart");
                // Rebindings go to the User ini, keyed by the key name as typed.
                config.Set("User", InputSection, keyName, action);
                return "";
            }
        }

        // `KeyName` answers the name of a key number; `KeyBinding` answers the command a key
        // holds, or nothing when no key holds it.
        if (ParseCommand(command, "KEYNAME", out var keyArg))
            return KeyName(AppAtoi(keyArg));
        if (ParseCommand(command, "KEYBINDING", out var actionArg))
        {
            // The argument is a key name. A name EInputKey does not hold answers "" without asking
            // the binding owner.
            if (FindKeyName(actionArg) < 0) return "";
            return input != null && input.TryGetKeyBindingAnswer(actionArg, out var ans)
                ? ans : "";
        }

        // `GetRes` — the display modes of the live viewport device.
        if (ParseCommand(command, "GetRes", out _))
        {
            return RequireViewport(viewport, "GetRes").DisplayModes;
        }
        // `ToggleFullscreen` — switches the live viewport to the other mode at that mode's
        // saved size and stores the applied result.
        if (ParseCommand(command, "ToggleFullscreen", out _))
        {
            if (config == null)
                throw new InvalidOperationException("ToggleFullscreen before config state is up");
            // The target mode is the opposite of the current one, and its size is the one saved in
            // the ini for that mode.
            var next = !RequireViewport(viewport, "ToggleFullscreen").Fullscreen;
            var (w, h) = UEViewportStartup.SavedSize(config, next);
            var seize = RequireViewport(viewport, "ToggleFullscreen").Resize(w, h, 0, next);
            // The ini is written only when Resize returns 0. Any other result leaves it untouched.
            if (seize == 0)
                CommitAppliedResize(config, RequireViewport(viewport, "ToggleFullscreen"));
            return "";
        }
        if (ParseCommand(command, "GetCurrentRes", out _))
        {
            var vp = RequireViewport(viewport, "GetCurrentRes");
            return vp.SizeX.ToString(CultureInfo.InvariantCulture) + 'x' + vp.SizeY.ToString(CultureInfo.InvariantCulture);
        }
        if (ParseCommand(command, "GetColorDepths", out _))
            return "16 32";
        if (ParseCommand(command, "GetCurrentColorDepth", out _))
        {
            var cb = RequireViewport(viewport, "GetCurrentColorDepth").ColorBytes;
            // A colour byte count of 0 is reported as 16 bits, and 4 bytes give "32".
            return ((cb == 0 ? 2 : cb) * 8).ToString(CultureInfo.InvariantCulture);
        }
        if (ParseCommand(command, "SetRes", out var resArg))
        {
            if (config == null) throw new InvalidOperationException("SetRes before config state is up");
            // width, height and colour depth are read atoi-style: leading whitespace is skipped,
            // the leading digits are read, 0 if there are none; the parts are separated by 'x'.
            // A zero width or height leaves the resolution as it is.
            var vp = RequireViewport(viewport, "SetRes");
            var spec = resArg;
            // "SetRes 800x600x32" gives w=800, h=600, bits=32, so 4 colour bytes. "SetRes 800x600"
            // passes 0 colour bytes.
            int w = AppAtoi(spec);
            var afterW = AfterSeparator(spec);
            int h = AppAtoi(afterW);
            int bits = AppAtoi(AfterSeparator(afterW));
            if (w == 0 || h == 0) return "";
            // The current windowed or fullscreen mode is kept.
            if (vp.Resize(w, h, bits / 8, vp.Fullscreen) == 0)
                CommitAppliedResize(config, vp);
            return "";
        }

        if (ParseCommand(command, "FLUSH", out _))
        {
            if (FlushHandler == null) throw new InvalidOperationException(
                $"ConsoleCommand(\"{command}\"): the host did not set FlushHandler");
            FlushHandler();
            return "Flushed engine caches";
        }
        // `snap` requests a snapshot capture; the snapshot has no consumer in the campaign,
        // so nothing is captured and the request answers "".
        if (ParseCommand(command, "SNAP", out _))
        {
            // The static flag shows the notice once per process.
            if (!_snapNoted)
            {
                _snapNoted = true;
                UETrace.Info($"[ConsoleCommand] SNAP: the frame is not captured — the snapshot " +
                             $"buffer has no consumer in the campaign (SAVESNAP/native 322 are " +
                             $"not called); command: {command}");
            }
            return "";
        }
        // A word of a native executor that this code does not answer fails loudly.
        var knownNative = UEExecChain.KnownNativeWord(command);
        if (knownNative != null)
            throw new NotSupportedException(
                $"ConsoleCommand: {command} — word {knownNative} of a native executor the port does not " +
                "answer");

        // Any other command falls through with no output. Log the unhandled word once per
        // distinct command (a script's own exec calls would otherwise flood the log).
        if (_unrecognisedNoted.Add(command))
            UETrace.Warn($"[ConsoleCommand] \"{command}\": taken by no ported executor; " +
                         "answers \"\" (UEngine::Exec falls through to 0 with no output, Engine 0x1039367f)");
        return "";
    }

    // Stores the applied viewport size and colour depth under the keys of the current mode.
    internal static void CommitAppliedResize(UEConfig config, IViewportDevice vp)
    {
        // Keys are chosen by the mode after the resize, so after ToggleFullscreen the new mode's
        // keys are written. Bits are ColorBytes times 8, e.g. 4 gives "32".
        var section = config.ResolveSection("System", "Engine.Engine.ViewportManager");
        var inv = CultureInfo.InvariantCulture;
        if (vp.Fullscreen)
        {
            config.Set("System", section, "FullscreenViewportX", vp.SizeX.ToString(inv));
            config.Set("System", section, "FullscreenViewportY", vp.SizeY.ToString(inv));
            config.Set("System", section, "FullscreenColorBits", (vp.ColorBytes * 8).ToString(inv));
        }
        else
        {
            config.Set("System", section, "WindowedViewportX", vp.SizeX.ToString(inv));
            config.Set("System", section, "WindowedViewportY", vp.SizeY.ToString(inv));
            config.Set("System", section, "WindowedColorBits", (vp.ColorBytes * 8).ToString(inv));
        }
    }

    // The console request needs the live viewport device; without it the request fails
    // instead of answering with a made-up size.
    private static IViewportDevice RequireViewport(IViewportDevice viewport, string command) =>
        viewport ?? throw new InvalidOperationException(
            $"{command}: the frontend did not provide a viewport device. This is the " +
            "ACTUAL screen state (WinDrv.dll.c:5096), and replacing it with the one saved " +
            "in the ini is forbidden — the menu branches on a comparison with it " +
            "(FEOptionsPage.uc:539).");
    /// <summary>
    /// Null gives an empty array. Runs of spaces and tabs act as one separator.
    /// </summary>
    private static string[] Tokens(string s) =>
        (s ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// Leading blanks are skipped and the word matches case-insensitively. Only an ASCII letter or
    /// digit right after the word blocks the match, so "GetRes" is not "GET" but "exit." is "EXIT".
    /// The tail has no leading blanks and keeps its trailing ones.
    /// </summary>
    private static bool ParseCommand(string command, string word, out string tail)
    {
        tail = null;
        int ci = 0;
        while (ci < command.Length && (command[ci] == ' ' || command[ci] == '\t')) ci++;
        // the word matches case-insensitively and must not run on into a letter or digit
        if (command.Length - ci < word.Length ||
            string.Compare(command, ci, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0)
            return false;
        ci += word.Length;
        if (ci < command.Length && ((command[ci] >= 'a' && command[ci] <= 'z') ||
            (command[ci] >= 'A' && command[ci] <= 'Z') || (command[ci] >= '0' && command[ci] <= '9')))
            return false;
        while (ci < command.Length && (command[ci] == ' ' || command[ci] == '\t')) ci++;
        tail = command.Substring(ci);
        return true;
    }

    // The part after the first 'x' (or 'X').
    private static string AfterSeparator(string text)
    {
        // A lowercase 'x' anywhere wins over an earlier 'X'.
        int at = text.IndexOf('x');
        if (at < 0) at = text.IndexOf('X');
        return at < 0 ? "" : text[(at + 1)..];
    }

    // Inverse of KeyName.
    public static int FindKeyName(string name)
    {
        // Returns the EInputKey index of "IK_"+name, matched case-insensitively, or -1. It throws
        // when the enum is not loaded.
        var names = UEClassRegistry.Shared?.EnumNames("EInputKey", "Actor");
        if (names == null) throw new InvalidOperationException(
            "KEYBINDING: enum EInputKey not found in the loaded packages");
        var want = "IK_" + name;
        for (int i = 0; i < names.Count; i++)
            if (string.Equals(names[i], want, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    // `ini:<Object> <Key>` — the object reference is resolved to its ini section.
    private static (string Section, string Key) SplitIniRef(UEConfig config, string tail)
    {
        // Split at the last space, so the key holds no space and the object reference may.
        int space = tail.LastIndexOf(' ');
        if (space <= 0) throw new InvalidDataException($"bad ini console command: {tail}");
        var objectRef = tail[..space];
        var key = tail[(space + 1)..];
        // The reference needs a dot after its first character, e.g. "Engine.Input".
        if (objectRef.LastIndexOf('.') <= 0) throw new InvalidDataException($"bad ini class reference: {objectRef}");
        var section = config.ResolveSection("System", objectRef);
        return (section, key);
    }

    // atoi semantics: skips whitespace, optional sign, leading digit run, 0 on no digit.
    private static int AppAtoi(string text) => UEValue.LeadingAtoi(text);

    // Key names come from the loaded EInputKey enum, without their "IK_" prefix.
    public static string KeyName(int key)
    {
        // Only indices 0–254 are looked up, and numbers past the enum's end answer "".
        if (key < 0 || key >= 255) return "";
        var names = UEClassRegistry.Shared?.EnumNames("EInputKey", "Actor");
        if (names == null) throw new InvalidOperationException(
            "KEYNAME: enum EInputKey not found in the loaded packages — the key name table comes from " +
            "the data (Engine.dll.c:72765), it must not be invented");
        if (key >= names.Count) return "";
        var raw = names[key];
        if (raw == null) throw new InvalidOperationException(
            $"KEYNAME: EInputKey has no name for index {key} — shipped falls back to HardcodedNames, and " +
            "that behavior has not been read");
        // The first three characters are dropped without checking them. A name of three characters
        // or fewer answers "".
        if (raw.Length <= 3) return "";
        return raw[3..];
    }

    // Unhandled commands are logged once per distinct command string.
    private static readonly HashSet<string> _unrecognisedNoted =
        new(StringComparer.OrdinalIgnoreCase);

    // Config properties of the engine's intrinsic classes, which have no script declaration;
    // they are answered straight from the ini.
    private static readonly (string Package, string Simple, string Prop)[] IntrinsicConfigStrings =
    {
        ("Core",   "System", "PurgeCacheDays"),
        ("Core",   "System", "SavePath"),
        ("Core",   "System", "CachePath"),
        ("Core",   "System", "CacheExt"),
    };
}
