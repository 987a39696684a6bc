using System;
using System.Collections.Generic;
using System.Text;
using ZALMERA.Core;
using UELib;
using UELib.Core;
using UELib.Flags;

namespace ZALMERA.UEScript;

/// <summary>
/// The Exec chain for a console line typed (or bound to a key) in the game: the line travels the carrier chain
/// in order, and the first carrier to accept the word wins. Native carriers are recognized by their exec words
/// and logged (<c>input_exec_native_unported</c>); script-object carriers dispatch the line to an exec function.
/// </summary>
internal static class UEExecChain
{
    // ------------------------------------------------------------------ the native carriers

    private static readonly string[] RenDevWords =
    [
        // URenderDevice::Exec.
        "GetDetailTextures", "ToggleDetailTextures", "GetRes", "LodBias", "ShowPools"
    ];
    private static readonly string[] ViewportWords =
    [
        // UViewport::Exec.
        "GETPING", "INJECT", "NETSPEED", "LANSPEED", "SHOWALL", "REPORT", "SHOT", "SNAP", "SAVESNAP",
        "SHOWACTORS", "HIDEACTORS", "RMODE", "EXEC", "SHOWBONES", "SHOWBOUNDS"
    ];
    private static readonly string[] LevelWords =
    [
        // ULevel::Exec — the demo words.
        "DEMOREC", "DEMOPLAY"
    ];
    private static readonly string[] EngineWords =
    [
        // UGameEngine::Exec + UEngine::Exec.
        "OPEN", "START", "SERVERTRAVEL", "DISCONNECT", "RECONNECT", "EXIT", "QUIT",
        "GETCURRENTTICKRATE", "GETMAXTICKRATE", "GSPYLITE", "OBJCLEAN", "SAVEGAME", "CANCEL", "FLUSH", "CRACKURL", "DUMPCACHE"
    ];
    private static readonly string[] SubExecutorWords =
    [
        // UEngine::Exec's sub-executors.
        "MEMSTAT", "CONFIGHASH", "RELAUNCH", "DEBUG", "MEM", "DUMPNATIVES",
        "GET", "SET", "OBJ", "GTIME", "BRIGHTNESS", "STAT", "REND", "TLOD", "MLOD", "MLMODE", "MLFIX",
        "CDTRACK", "CDVOLUME", "MUSICORDER", "ASTAT"
    ];
    /// <summary>
    /// GetRes is also a render-device word, and stage 1 runs first, so this stage never receives
    /// GetRes from ExecAfterInput.
    /// </summary>
    private static readonly string[] WinDrvWords =
    [
        // UWindowsViewport::Exec.
        "EndFullscreen", "ToggleFullscreen", "GetCurrentRes", "GetCurrentColorDepth", "GetColorDepths", "GetCurrentRenderDevice", "GetRes", "SetRes", "Preferences"
    ];

    // ------------------------------------------------------------------ the driver

    /// <summary>
    /// Runs the Exec chain for a console line: the native carriers (logged, not executed) interleaved with the
    /// script-object carriers (a console object is a UObject whose exec function is walked on the dispatch
    /// interpreter). Returns the script object that took the line, or null.
    /// </summary>
    public static UEObject? ExecAfterInput(UEInterpreter interp, UEObject? actor, string command, Action<string>? log)
    {
        // 1. RenderDevice.
        if (NativeStage(command, RenDevWords, "RenDev->Exec (URenderDevice/UD3DRenderDevice)", log)) return null;

        // 2. Viewport.
        if (NativeStage(command, ViewportWords, "UViewport::Exec", log)) return null;

        // 3. Viewport.Actor.Player.Console.
        UEObject? playerActor = actor?.GetProp(PK.Player) as UEObject;
        UEObject? playerConsole = playerActor?.GetProp(PK.Console) as UEObject;
        // Script carriers sit between native stages. A word owned by a later native stage (level,
        // engine, driver) is reached only if no script carrier before it takes the line.
        if (playerConsole != null && ScriptConsoleExec(interp, playerConsole, command, actor, log)) return playerConsole;

        // 4. ULevel::Exec.
        if (NativeStage(command, LevelWords, "ULevel::Exec", log)) return null;

        // 5. Actor.Level.Game.
        UEObject? theLevelObject = actor?.GetProp(PK.Level) as UEObject;
        if (theLevelObject != null)
        {
            UEObject? levelGame = theLevelObject.GetProp(PK.Game) as UEObject;
            if (levelGame != null && ScriptConsoleExec(interp, levelGame, command, actor, log)) return levelGame;
        }

        // 6. HUD.
        UEObject? hudObject = actor?.GetProp(PK.myHUD) as UEObject;
        if (hudObject != null && ScriptConsoleExec(interp, hudObject, command, actor, log)) return hudObject;

        // 7. The actor itself.
        if (actor != null && ScriptConsoleExec(interp, actor, command, actor, log)) return actor;

        // 8. Actor.Inventory: chain walk.
        UEObject? inventoryItem = actor?.GetProp(PK.Inventory) as UEObject;
        while (inventoryItem != null)
        {
            if (ScriptConsoleExec(interp, inventoryItem, command, actor, log)) return inventoryItem;
            // Each inventory item links to the next through its own Inventory property. The walk
            // ends at the first null.
            inventoryItem = inventoryItem.GetProp(PK.Inventory) as UEObject;
        }

        // 9. Actor.Level.Engine.
        if (NativeStage(command, EngineWords, "UGameEngine::Exec/UEngine::Exec", log)) return null;

        // 10. The engine's sub-executors.
        if (NativeStage(command, SubExecutorWords, "a UEngine::Exec sub-executor (USystem, StaticExec, Client, Render, Audio)", log)) return null;

        // 11. UWindowsViewport::Exec.
        if (NativeStage(command, WinDrvWords, "UWindowsViewport::Exec", log)) return null;

        log?.Invoke($"input_exec_unrecognized command=\"{command}\" (none of the listed stages; HP.exe's GExec words are unknown)");
        // Null here and null from a native stage both mean no script object took the line.
        return null;
    }

    /// <summary>Logs and consumes the word iff it is one of the named native carrier's exec words.</summary>
    private static bool NativeStage(string command, string[] words, string stage, Action<string>? log)
    {
        string? word = WordOf(command, words);
        if (word == null) return false;
        log?.Invoke($"input_exec_native_unported command=\"{command}\" stage=\"{stage}\" word={word}");
        // The set compares case-insensitively, so "STAT FPS" and "stat fps" warn once together,
        // while "stat net" warns separately. The log line above is still written on every call.
        if (_nativeNoted.Add(command)) // once per distinct command — an input-held key must not spam the warning.
            UETrace.Warn($"[input] key-bound command \"{command}\" is taken by native stage {stage} " +
                $"(word {word}), which the port does not execute; the key does nothing");
        return true;
    }

    private static string? WordOf(string command, string[] words)
    {
        // Only spaces and tabs are trimmed. A leading newline keeps the line from matching any
        // word.
        string trimmed = command.TrimStart(' ', '\t');
        foreach (string word in words)
        {
            if (trimmed.Length < word.Length) continue;
            if (!string.Equals(trimmed[..word.Length], word, StringComparison.OrdinalIgnoreCase)) continue;
            // The word must end the line or be followed by a space or tab. "SHOTS" does not match
            // "SHOT", while "shot 2" does, case-insensitively.
            if (trimmed.Length == word.Length || trimmed[word.Length] is ' ' or '\t') return word;
        }
        return null;
    }

    /// <summary>Whether a command's first word is any native carrier's exec word.</summary>
    public static string? KnownNativeWord(string command) =>
        WordOf(command, RenDevWords) ?? WordOf(command, ViewportWords) ?? WordOf(command, LevelWords)
        ?? WordOf(command, EngineWords) ?? WordOf(command, SubExecutorWords) ?? WordOf(command, WinDrvWords);

    // ------------------------------------------------------------------ the script-object carrier

    /// <summary>
    /// <c>UObject::Exec</c> dispatching a typed line on a live script-object: the first word names an exec function
    /// the object's class resolves (<see cref="UEInterpreter.FindEventFunction"/>); the remainder of the line
    /// is imported into that function's parameters (<c>ImportText</c>); the call then goes through the interpreter.
    /// If the first parameter is an object reference whose class the executor is (or of no class), the executor
    /// object fills it instead of a token.
    /// </summary>
    public static bool ScriptConsoleExec(UEInterpreter interp, UEObject obj, string command, UEObject? executor, Action<string>? log)
    {
        int pos = 0;
        // With maxLen 64, at most 63 characters of the first word are looked up.
        string word = ParseToken(command, ref pos, 64, useEscape: true);
        if (word.Length == 0) return false;
        UFunction? fn = interp.FindEventFunction(obj, word);
        // A function of that name without the Exec flag does not take the line, so the next
        // carrier gets a chance.
        if (fn == null || !fn.FunctionFlags.HasFlag(FunctionFlag.Exec)) return false;
        List<UProperty> parms = new();
        foreach (UProperty prop in ((UStruct)fn).EnumerateFields<UProperty>())
        {
            // Collection stops at the first non-parameter field.
            if (!prop.PropertyFlags.HasFlag(PropertyFlag.Parm)) break; // the parms lead the Children list
            // The return value ends the parameter list and is never imported.
            if (prop.PropertyFlags.HasFlag(PropertyFlag.ReturnParm)) break;
            parms.Add(prop);
        }
        object?[] args = new object?[parms.Count];
        // Every slot starts at its zero value, so an optional parameter that fails to import ends
        // the loop and leaves it and all later slots zeroed.
        for (int i = 0; i < parms.Count; i++) args[i] = ZeroOf(parms[i], fn);
        for (int i = 0; i < parms.Count; i++)
        {
            UProperty p = parms[i];
            // The executor fills the first parameter without consuming a token. This happens only
            // when that parameter is an object reference whose class the executor is, or one with
            // no UClass.
            if (i == 0 && executor != null && p is UObjectProperty op &&
                (op.Object is not UClass cls || UEInterpreter.ClassIsA(executor.Class, (string)cls.Name)))
            {
                args[i] = executor;
                continue;
            }
            // Whitespace and ';' comments are skipped before each imported parameter, never before
            // an executor-filled one.
            ParseNext(command, ref pos);
            if (!ImportText(p, fn, command, ref pos, out object? imported))
            {
                // An optional parm's failure calls with the defaults; a required parm's failure logs instead.
                if (p.PropertyFlags.HasFlag(PropertyFlag.OptionalParm)) break;
                log?.Invoke($"exec_bad_property function={fn.Name} param={p.Name}");
                // A failed required parameter still returns true, so the line counts as handled
                // and the chain stops without calling the function.
                return true;
            }
            args[i] = imported;
        }
        interp.Invoke(obj, fn, args);
        return true;
    }

    /// <summary>A parameter's zero value for an optional invocation.</summary>
    private static object? ZeroOf(UProperty p, UFunction fn) => p switch
    {
        UFloatProperty => 0f,
        UIntProperty => 0,
        UBoolProperty => false,
        UByteProperty => (byte)0,
        UNameProperty => new UEName("None"),
        UStrProperty => "",
        UObjectProperty => null,
        var other => throw new NotSupportedException($"ScriptConsoleExec: parameter {fn.Name}.{p.Name} of type {other.GetType().Name} — ImportText not ported"),
    };

    /// <summary>
    /// A word out of an exec text buffer: leading spaces/tabs skipped, a double-quoted run keeps its <i>inner</i>
    /// spaces (the closing quote is consumed), a bare word runs to space/tab; at most <paramref name="maxLen"/> - 1
    /// characters are kept. <paramref name="useEscape"/> enables backslash escapes inside a quoted run.
    /// </summary>
    private static string ParseToken(string s, ref int pos, int maxLen, bool useEscape)
    {
        StringBuilder sb = new();
        while (pos < s.Length && s[pos] is ' ' or '\t') pos++;
        if (pos < s.Length && s[pos] == '"')
        {
            pos++;
            int limit = maxLen - 1;
            while (pos < s.Length && s[pos] != '"' && limit > 0)
            {
                char c = s[pos++];
                if (c == '\\' && useEscape)
                {
                    // A backslash at the very end of the line is dropped.
                    if (pos >= s.Length) break;
                    c = s[pos++];
                }
                sb.Append(c);
                limit--;
            }
            // When the length limit stops the quoted run, pos stays inside it and the closing
            // quote is not consumed.
            if (pos < s.Length && s[pos] == '"') pos++;
        }
        else
        {
            int limit = maxLen - 1;
            while (pos < s.Length && s[pos] is not (' ' or '\t'))
            {
                // Characters beyond the limit are dropped, but pos still runs to the next space or
                // tab. The rest of an overlong word is therefore never read as a separate token.
                if (limit > 0) { sb.Append(s[pos]); limit--; }
                pos++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// <c>FParse::Next</c>: whitespace skip, then any run of <c>;</c>-line-comments each followed by their own
    /// whitespace.
    /// </summary>
    private static void ParseNext(string s, ref int pos)
    {
        while (true)
        {
            while (pos < s.Length && s[pos] is ' ' or '\t' or '\r' or '\n') pos++;
            // A ';' comment runs to the end of its line. The outer loop then skips any further
            // comments and whitespace after it.
            if (pos >= s.Length || s[pos] != ';') return;
            while (pos < s.Length && s[pos] is not ('\n' or '\r')) pos++;
        }
    }

    /// <summary>
    /// This returns '\0' past the end, so lookahead at pos + 1 or pos + 2 needs no bounds checks.
    /// </summary>
    private static char At(string s, int pos) => pos < s.Length ? s[pos] : '\0';

    /// <summary><c>UProperty::ImportText</c> per parameter kind.</summary>
    private static bool ImportText(UProperty p, UFunction fn, string s, ref int pos, out object? value)
    {
        value = null;
        switch (p)
        {
            case UFloatProperty: // leading atof
                // Only a comma, a closing paren or a line end stops the skip, so spaces do not.
                // For "1.5 2.5" the float gets 1.5 and pos moves to the end of the line, leaving
                // nothing for later parameters.
                value = UEValue.LeadingAtof(s[pos..]);
                while (pos < s.Length && s[pos] is not (',' or ')' or '\r' or '\n')) pos++;
                return true;
            case UIntProperty: // leading atoi
                int i = 0;
                // Only a leading '-' or digit is parsed. Any other text, including "+5", imports
                // as 0 without failing and leaves pos in place.
                if (At(s, pos) == '-' || (At(s, pos) is >= '0' and <= '9'))
                {
                    // The skip loop passes every '-' and digit, so "12-3" is consumed whole even
                    // where the parse stops earlier.
                    i = AppAtoi(s, pos);
                    while (At(s, pos) == '-' || (At(s, pos) is >= '0' and <= '9')) pos++;
                }
                value = i;
                return true;
            case UBoolProperty: // only 1/0 = True/False accepted
                if (!ReadToken(s, ref pos, 1024, false, out string bt)) return false;
                // Matching is case-insensitive, and any token other than 1, 0, True or False fails
                // the import.
                if (Eq(bt, "1") || Eq(bt, "True")) { value = true; return true; }
                if (Eq(bt, "0") || Eq(bt, "False")) { value = false; return true; }
                return false;
            case UNameProperty:
                if (!ReadToken(s, ref pos, 1024, false, out string name)) return false;
                value = new UEName(name.Length > 0 ? name : "None"); // a name imported from an empty read is "None"
                return true;
            case UStrProperty: // the rest of the command
                // The string takes the remainder verbatim, quotes and any ';' included.
                value = s[Math.Min(pos, s.Length)..];
                return true;
            case UByteProperty bp: // the enum tag, then the decimal
                if (bp.Enum is { } en)
                {
                    int tagStart = pos;
                    if (!ReadToken(s, ref pos, 1024, false, out string et)) return false;
                    UArray<UName> names = en.Names;
                    // An enum tag maps to its index in the name list, compared case-insensitively.
                    for (int n = 0; n < names.Count; n++)
                        if (Eq(names[n].ToString(), et)) { value = (byte)n; return true; }
                    pos = tagStart;
                }
                if (At(s, pos) is >= '0' and <= '9') // the decimal fallback
                {
                    // The cast wraps without a range check, so "300" imports as 44.
                    value = (byte)AppAtoi(s, pos);
                    while (At(s, pos) is >= '0' and <= '9') pos++;
                    return true;
                }
                return false;
            default:
                throw new NotSupportedException($"ScriptConsoleExec: parameter {fn.Name}.{p.Name} of type {p.GetType().Name} — ImportText not ported");
        }
    }

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads one token. Quoted: up to max-1 chars before the closing quote (a newline, the end of input or the
    /// length limit fails), with <c>\\</c> and <c>\XX</c> hex escapes. Bare: a run of alnum, <c>_</c>, <c>-</c>
    /// and, when <paramref name="dots"/> is set, <c>.</c> (reaching max-1 fails) — else the punctuation char alone.
    /// </summary>
    private static bool ReadToken(string s, ref int pos, int max, bool dots, out string token)
    {
        StringBuilder sb = new();
        token = "";
        char first = At(s, pos);
        if (first == '"')
        {
            int at = pos + 1;
            int count = 0;
            while (true)
            {
                char c = At(s, at);
                // A quoted token stops at the end of input, a closing quote, CR or LF, or max - 1
                // characters.
                if (c == '\0' || c == '"' || c == '\r' || c == '\n' || max - 1 <= count) break;
                if (c == '\\')
                {
                    char esc = At(s, at + 1);
                    if (esc == '\\') { sb.Append('\\'); count++; at += 2; continue; }
                    int hi = Hex(esc);
                    int lo = Hex(At(s, at + 2));
                    // A \XX escape always consumes three characters, and a non-hex digit counts as
                    // 0. For example, \1F yields char 31.
                    sb.Append((char)(((hi < 0 ? 0 : hi) * 16) + (lo < 0 ? 0 : lo)));
                    count++;
                    at += 3;
                    continue;
                }
                sb.Append(c);
                count++;
                at++;
            }
            // This fails when the limit was reached or the closing quote is missing, and pos is
            // left unchanged. An empty quoted run "" is accepted as an empty token.
            if (count == max - 1 || At(s, at) != '"') return false;
            pos = at + 1;
        }
        else if (!IsAlnum(first))
        {
            if (first != '\0') sb.Append(first);
        }
        else
        {
            int count = 0;
            while (count < max - 1)
            {
                char c = At(s, pos);
                if (!IsAlnum(c) && c != '_' && c != '-' && (!dots || c != '.')) break;
                sb.Append(c);
                count++;
                pos++;
            }
            // A bare run that reaches max - 1 characters fails rather than truncating. With max
            // 1024, a word of 1023 or more characters is rejected.
            if (count == max - 1) return false;
        }
        token = sb.ToString();
        return true;
    }

    /// <summary>
    /// ASCII only, so non-ASCII letters end a bare token.
    /// </summary>
    private static bool IsAlnum(char c) => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9');

    private static int Hex(char c) => c is >= '0' and <= '9' ? c - '0' : c is >= 'a' and <= 'f' ? c - 'a' + 10 : c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;

    /// <summary>AppAtoi: C atoi on the rest of the line.</summary>
    private static int AppAtoi(string s, int pos) => UEValue.LeadingAtoi(s[pos..]);

    /// <summary>Commands already reported as taken by a native stage — one warning per command.</summary>
    private static readonly HashSet<string> _nativeNoted = new(StringComparer.OrdinalIgnoreCase);
}
