using System.Security.Cryptography;

namespace ZALMERA.UEScript;

/// <summary>
/// Edition of an installed copy of the game: a copy is identified
/// by the SHA-1 of its executable and of System/Engine.dll,
/// System/Render.dll and System/HPBase.u.
/// </summary>
public static class UEEdition
{
    /// <summary>Support tier: tiers 2-3 are a warning.</summary>
    public enum Support
    {
        /// <summary>Tier 0, in the tables.</summary>
        Exact,
        /// <summary>Tier 1, in the tables.</summary>
        Supported,
        /// <summary>Tier 2: not among the known sets.</summary>
        Unverified,
        /// <summary>Tier 3: Engine/Render bytes of a known edition,
        /// HPBase of another.</summary>
        Modified
    }

    /// <summary>Known Engine/Render/HPBase set.</summary>
    public enum DataSet
    {
        /// <summary>
        /// Unknown must stay the first member, value 0: DataOf returns the Data of a default tuple
        /// when no row matches, and that default is this member.
        /// </summary>
        Unknown,
        US153,
        UK11,
        RU_EA,
        CITY_PL,
        MODDED_EN
    }

    /// <summary>Game edition: the data set and, where it matters,
    /// whether the executable is a No-CD one.</summary>
    public enum Id
    {
        /// <summary>
        /// Classify returns this for any data set it does not list.
        /// </summary>
        Unknown,
        US153,
        US153_NOCD,
        UK11,
        UK11_NOCD,
        RU_EA,
        RU_EA_NOCD,
        CITY_PL,
        MODDED_EN
    }

    /// <summary>Known Render.dll builds.</summary>
    public enum RenderSet
    {
        /// <summary>
        /// Info.Render falls back to this member when Render.dll is missing or its hash is not in
        /// Renders.
        /// </summary>
        Unknown,
        US153,
        UK11,
        RU_EA
    }

    /// <summary>Executable names across the known installs.</summary>
    public static readonly string[] ExeNames =
    {
        "HP.exe",
        "Harry Potter and the Philosophers Stone.exe",
        "Harry Potter and the Philosopher's Stone.exe",
        "Harry Potter and the Sorcerers Stone.exe",
        "Harry Potter and the Sorcerer's Stone.exe"
    };

    /// <summary>
    /// The facts about a known executable: whether it is a No-CD one,
    /// and a human-readable note.
    /// </summary>
    public readonly record struct ExeInfo(bool NoCD, string Note);

    /// <summary>Known executables by their SHA-1.</summary>
    public static readonly IReadOnlyDictionary<string, ExeInfo> Exes =
        new Dictionary<string, ExeInfo>
        {
            ["f7abfd7d56a6792e119964aa40af2190b8fe4ec4"] =
                new(false,
                    "US 1.53 retail, SafeDisc (R1; Flipendo: EN retail 1.0)"),
            ["9aad58812940d27c7cd96d2920c726cc2d2fdde9"] =
                new(true,
                    "community No-CD, EN (early EN build archive, US no-CD, modded EN build v4)"),
            ["7d5664c62634596fecf09013aa1aaf902a50cb27"] =
                new(true,
                    "No-CD of the RU EA Hit-Parade release and of an EN image (modded EN build v3)"),
            ["5d7ff458f6a9c3f6ff70725ecb3dada3b320998e"] =
                new(false,
                    "RU EA Hit-Parade retail, SafeDisc (Flipendo)"),
            ["7e675aa863f55049f3cf530dfea0b241b112d03a"] =
                new(true,
                    "UK, post-patched, archive.org cracked exe (SurrealEngine upstream table)"),
            ["aac3b600dfc3ee689a2323021d3cf9f5c862cce9"] =
                new(false,
                    "EU EN/FR/DE retail (Flipendo issue #11; SafeDisc or No-CD not known)"),
            ["526232593aa0a5ebb57beed89ddecc9b992ab04f"] =
                new(false,
                    "ES/IT/PT CD, Italian install (Flipendo issue #15)"),
            ["061afa5b6a71a717fe0b4d52e00bdf34adac4847"] =
                new(false,
                    "ES/IT/PT CD, Italian exe with a community widescreen patch (Flipendo issue #15)"),
            ["597899fabeeb52e943356cf9134fa11ad657d29f"] =
                new(false,
                    "original disc, language and release not known (Flipendo issue #18)"),
            ["97882c5533b8eae434b10fab743f812a2993cfe4"] =
                new(false,
                    "City disc (2002 re-release of US 1.53, Language=pol slot holding English or Russian text), patched SafeDisc exe (R5)")
        };

    /// <summary>
    /// Known sets: Engine.dll, Render.dll and HPBase.u hashes and the
    /// data set they make up.
    /// </summary>
    private static readonly (string Engine, string Render, string HPBase,
                             DataSet Data)[] Sets =
    {
        ("318353ee6c160093a8c756d61c6742a2f16fe4df",
         "8364fe75196806385aba117ce5cca3a0af186be5",
         "88cb1a9544570d0df481f8ce395ae73027dc83b1",
         DataSet.US153),
        ("6e42bc9998d84e5eec1b13043c622809ef2f2ac9",
         "901ff016056447b1d646051eca542b3b2ecf77cc",
         "5095512b496ce0c0b508747ccf684d795c614658",
         DataSet.UK11),
        ("4f7c99a64b4e4a2ee62af841bb9ac1462944b3ca",
         "2fffbb05ff66d9a8fa1225894e0c03cbbf1f5267",
         "9fa9d84870bb0a545b8378cc92fe26c5a0015a42",
         DataSet.RU_EA),
        ("318353ee6c160093a8c756d61c6742a2f16fe4df",
         "8364fe75196806385aba117ce5cca3a0af186be5",
         "ca1107bcbf313e722d277bbc92411aad6cc2cb61",
         DataSet.CITY_PL),
        ("318353ee6c160093a8c756d61c6742a2f16fe4df",
         "8364fe75196806385aba117ce5cca3a0af186be5",
         "377a9c32b1589bc321fe3cfaa1fb121c0f4d55d8",
         DataSet.MODDED_EN)
    };

    /// <summary>Render.dll bytes to the render set (Info.Render).</summary>
    private static readonly Dictionary<string, RenderSet> Renders = new()
    {
        ["8364fe75196806385aba117ce5cca3a0af186be5"] = RenderSet.US153,
        ["901ff016056447b1d646051eca542b3b2ecf77cc"] = RenderSet.UK11,
        ["2fffbb05ff66d9a8fa1225894e0c03cbbf1f5267"] = RenderSet.RU_EA
    };

    /// <summary>Data set to the support tier: US is Exact,
    /// UK/RU Supported, Unknown Unverified, the rest Modified.</summary>
    public static Support TierOf(DataSet data) => data switch
    {
        DataSet.US153 => Support.Exact,
        DataSet.UK11 or DataSet.RU_EA => Support.Supported,
        DataSet.Unknown => Support.Unverified,
        _ => Support.Modified
    };

    /// <summary>Data set of a complete Engine/Render/HPBase set, else Unknown.</summary>
    public static DataSet DataOf(string engineSha1, string renderSha1,
                                 string hpbaseSha1) =>
        Sets.FirstOrDefault(s =>
            s.Engine == engineSha1 && s.Render == renderSha1 &&
            s.HPBase == hpbaseSha1).Data;

    /// <summary>
    /// Edition of a data set, told apart by whether the known
    /// executable is a No-CD one where that matters.
    /// </summary>
    public static Id Classify(DataSet data, ExeInfo? exe)
    {
        // An executable absent from Exes (exe null) counts as not No-CD. For example, US153 data
        // with the 9aad... executable gives US153_NOCD, and with an unrecognised executable gives
        // US153.
        var noCd = exe is { NoCD: true };
        // CITY_PL and MODDED_EN have no No-CD edition, so the executable is ignored for them.
        return data switch
        {
            DataSet.US153 => noCd ? Id.US153_NOCD : Id.US153,
            DataSet.UK11 => noCd ? Id.UK11_NOCD : Id.UK11,
            DataSet.RU_EA => noCd ? Id.RU_EA_NOCD : Id.RU_EA,
            DataSet.CITY_PL => Id.CITY_PL,
            DataSet.MODDED_EN => Id.MODDED_EN,
            _ => Id.Unknown
        };
    }

    /// <summary>What an install directory is: the game edition, its
    /// data set, the executable found under System and its hash, the
    /// facts recorded about that executable (null if none known) and
    /// the hashes of Engine.dll, Render.dll and HPBase.u.
    /// Warning/ReportUrl say what to do when the copy is not
    /// supported.</summary>
    public record Info(Id Edition, DataSet Data, string ExeName,
                       string ExeSha1, ExeInfo? Exe, string EngineSha1,
                       string RenderSha1, string HPBaseSha1)
    {
        /// <summary>The render set identified by Render.dll; Unknown
        /// for unknown files.</summary>
        public RenderSet Render => RenderSha1 != null &&
                                   Renders.TryGetValue(RenderSha1,
                                       out var set)
            ? set
            : RenderSet.Unknown;

        /// <summary>The support tier: that of the data set when it is
        /// known; Modified when Engine/Render are of a known edition
        /// but HPBase is not; otherwise Unverified.</summary>
        public Support Tier =>
            Data != DataSet.Unknown
                ? TierOf(Data)
                : Array.Exists(Sets, s =>
                      s.Engine == EngineSha1 && s.Render == RenderSha1)
                    ? Support.Modified
                    : Support.Unverified;

        /// <summary>Warning for an Unverified or Modified copy; null
        /// otherwise.</summary>
        public string Warning =>
            Tier == Support.Unverified
                ? "This release of the game is not recognised by HPEngine " +
                  "and has not been verified: the game may not work " +
                  "correctly. Please report it with these hashes: " +
                  $"{Hashes}"
                : Tier == Support.Modified
                    ? "This copy of the game is modified (a patch, a mod "
                      + "such as the unofficial 1.55, or a modded "
                      + "re-release): HPEngine is verified only against "
                      + "the unmodified game, so the game may not work "
                      + "correctly. Before reporting a bug, please check "
                      + "it with the unmodified game."
                    : null;

        /// <summary>URL to raise an issue about an Unverified copy;
        /// null otherwise.</summary>
        public string ReportUrl =>
            Tier != Support.Unverified
                ? null
                : "https://github.com/example/hpengine/issues/new" +
                  $"?title={Uri.EscapeDataString($"Unrecognised release: {(ExeSha1 ?? "no exe")[..Math.Min(12, (ExeSha1 ?? "no exe").Length)]}")}" +
                  "&body=" + Uri.EscapeDataString(
                      "Release of the game (language, CD/download, " +
                      $"patch): \n\n{Hashes.Replace(", ", "\n")}");

        /// <summary>
        /// Warning shows this text as is, and ReportUrl turns each ", " into a line break, so
        /// entries must stay separated by ", ". A missing file reads "(not found)", and a missing
        /// executable is named HP.exe.
        /// </summary>
        private string Hashes =>
            $"System/{ExeName ?? "HP.exe"} {ExeSha1 ?? "(not found)"}, " +
            $"System/Engine.dll {EngineSha1 ?? "(not found)"}, " +
            $"System/Render.dll {RenderSha1 ?? "(not found)"}, " +
            $"System/HPBase.u {HPBaseSha1 ?? "(not found)"} — " +
            "https://github.com/example/hpengine/issues";
    }

    /// <summary>Editions by install directory.</summary>
    private static readonly Dictionary<string, Info>
        _installs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How often each install directory was identified.</summary>
    internal static readonly Dictionary<string, int>
        IdentifyRuns = new(StringComparer.OrdinalIgnoreCase);

    private static DataSet DefaultData = DataSet.US153;

    /// <summary>What an install directory is: the executable and the
    /// Engine/Render/HPBase files under System, hashed and looked up
    /// in the known tables.</summary>
    public static Info Identify(string installRoot)
    {
        // Caller may pass the directory with a trailing separator.
        var key = Path.GetFullPath(installRoot.TrimEnd('/', '\\'));
        // Dictionary is not safe for concurrent writes, so the read and the increment stay under
        // one lock and no count is lost.
        lock (IdentifyRuns)
        {
            // GetValueOrDefault yields 0 the first time, so the first call stores 1. Because of
            // the trim and GetFullPath above, "Game", "Game/" and a relative path to the same
            // directory share one count.
            IdentifyRuns[key] = IdentifyRuns.GetValueOrDefault(key) + 1;
        }

        // A missing System directory leaves sys null. Every hash below is then null, and the
        // result is Unknown and Unverified.
        var sys = UEInstallPath.Dir(Path.Combine(installRoot, "System"));
        string exeName = null, exeSha1 = null;
        if (sys != null)
            foreach (var name in ExeNames)
            {
                // ExeNames order is the priority: the first name found wins, so HP.exe is taken
                // over any long-named executable beside it.
                if (UEInstallPath.File(Path.Combine(sys, name)) is not { } p) continue;
                exeName = Path.GetFileName(p);
                exeSha1 = Sha1(p);
                break;
            }

        // A missing file gives a null hash, which matches no row of Sets, so DataOf then returns
        // Unknown.
        var engine = Sha1Of(sys, "Engine.dll");
        var render = Sha1Of(sys, "Render.dll");
        var hpbase = Sha1Of(sys, "HPBase.u");
        // Only the executable table decides NoCD; the executable plays no part in the data set.
        ExeInfo? cust = exeSha1 != null &&
                        Exes.TryGetValue(exeSha1, out var e) ? e : null;
        // All three hashes must match one row. US153, CITY_PL and MODDED_EN share Engine and
        // Render, so HPBase alone tells them apart.
        var set = DataOf(engine, render, hpbase);
        var info = new Info(Classify(set, cust), set, exeName, exeSha1,
                            cust, engine, render, hpbase);
        return info;
    }

    static string Sha1Of(string dir, string name) =>
        dir == null ||
        UEInstallPath.File(Path.Combine(dir, name)) is not { } path
            ? null
            : Sha1(path);

    static string Sha1(string path)
    {
        using var s = File.OpenRead(path);
        // Lowercase hex, 40 characters, to match the table keys, which are compared ordinally and
        // so case-sensitively.
        return Convert.ToHexStringLower(SHA1.HashData(s));
    }
}
