using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace ZALMERA.UEScript;

/// <summary>
/// The release of the game the engine is pointed at, and how much HPEngine stands behind it.
/// Identity is byte-exact (sha1): "modified" and "not identified" both mean we have no verified
/// reference for those bytes.
/// </summary>
public static class UEEdition
{
    /// <summary>One clean "your game is not the reference" message.</summary>
    public const string ModifiedWarning = "This copy of the game is modified (a patch, a mod such "
        + "as the unofficial 1.55, or a modded re-release): HPEngine is verified only against the "
        + "unmodified game, so the game may not work correctly. Before reporting a bug, please "
        + "check it with the unmodified game.";

    /// <summary>
    /// Appended to every hash listing printed for unverified releases.
    /// </summary>
    public const string Issues = "https://github.com/nortetra/hpengine/issues";

    public enum DataSet { Unknown, US153, UK11, RU_EA, CITY_PL, MODDED_EN }

    /// <summary>
    /// City and modded EN reuse the US 1.53 Render.dll, so they have no values of their own.
    /// </summary>
    public enum RenderSet { Unknown, US153, UK11, RU_EA }

    /// <summary>
    /// Only the three retail data sets have No-CD variants. City and modded EN ignore the exe.
    /// </summary>
    public enum Id { Unknown, US153, US153_NOCD, UK11, UK11_NOCD, RU_EA, RU_EA_NOCD, CITY_PL, MODDED_EN }

    /// <summary>
    /// The executable names looked for in System/, in order; the first one present is hashed.
    /// </summary>
    public static readonly string[] ExeNames = ["HP.exe", "Harry Potter and the Philosophers Stone.exe",
        "Harry Potter and the Philosopher's Stone.exe", "Harry Potter and the Sorcerers Stone.exe",
        "Harry Potter and the Sorcerer's Stone.exe"];

    /// <summary>
    /// NoCD selects the _NOCD edition. Note is shown nowhere in this class.
    /// </summary>
    public readonly record struct ExeInfo(bool NoCD, string Note);

    /// <summary>Known executables by SHA-1, with whether they are No-CD builds and a one-line note.</summary>
    public static readonly IReadOnlyDictionary<string, ExeInfo> Exes = new Dictionary<string, ExeInfo>
    {
        ["f7abfd7d56a6792e119964aa40af2190b8fe4ec4"] =
            new(false, "US 1.53 retail, SafeDisc (R1; Flipendo: EN retail 1.0)"),
        ["9aad58812940d27c7cd96d2920c726cc2d2fdde9"] =
            new(true, "community No-CD, EN (early EN build archive, US no-CD, modded EN build v4)"),
        ["7d5664c62634596fecf09013aa1aaf902a50cb27"] =
            new(true, "No-CD of the RU EA Hit-Parade release and of an EN image (modded EN build v3)"),
        ["5d7ff458f6a9c3f6ff70725ecb3dada3b320998e"] =
            new(false, "RU EA Hit-Parade retail, SafeDisc (Flipendo)"),
        ["7e675aa863f55049f3cf530dfea0b241b112d03a"] =
            new(true, "UK, post-patched, archive.org cracked exe (SurrealEngine upstream table)"),
        ["aac3b600dfc3ee689a2323021d3cf9f5c862cce9"] =
            new(false, "EU EN/FR/DE retail (Flipendo issue #11; SafeDisc or No-CD not known)"),
        ["526232593aa0a5ebb57beed89ddecc9b992ab04f"] =
            new(false, "ES/IT/PT CD, Italian install (Flipendo issue #15)"),
        ["061afa5b6a71a717fe0b4d52e00bdf34adac4847"] =
            new(false, "ES/IT/PT CD, Italian exe with a community widescreen patch (Flipendo issue #15)"),
        ["597899fabeeb52e943356cf9134fa11ad657d29f"] =
            new(false, "original disc, language and release not known (Flipendo issue #18)"),
        ["97882c5533b8eae434b10fab743f812a2993cfe4"] =
            new(false, "City disc (2002 re-release of US 1.53, Language=pol slot holding English or Russian text), patched SafeDisc exe (R5)"),
    };

    /// <summary>
    /// Whole-game content identity: Engine.dll + Render.dll + HPBase.u together. One row per dataset.
    /// </summary>
    private static readonly (string Engine, string Render, string HPBase, DataSet Data)[] Sets =
    [
        // US 1.53
        ("318353ee6c160093a8c756d61c6742a2f16fe4df", "8364fe75196806385aba117ce5cca3a0af186be5",
            "88cb1a9544570d0df481f8ce395ae73027dc83b1", DataSet.US153),
        // UK 1.1
        ("6e42bc9998d84e5eec1b13043c622809ef2f2ac9", "901ff016056447b1d646051eca542b3b2ecf77cc",
            "5095512b496ce0c0b508747ccf684d795c614658", DataSet.UK11),
        // RU EA Hit-Parade
        ("4f7c99a64b4e4a2ee62af841bb9ac1462944b3ca", "2fffbb05ff66d9a8fa1225894e0c03cbbf1f5267",
            "9fa9d84870bb0a545b8378cc92fe26c5a0015a42", DataSet.RU_EA),
        // City: HPBase Language=pol holds English or Russian text, not Polish.
        ("318353ee6c160093a8c756d61c6742a2f16fe4df", "8364fe75196806385aba117ce5cca3a0af186be5",
            "ca1107bcbf313e722d277bbc92411aad6cc2cb61", DataSet.CITY_PL),
        // modded EN build v3
        ("318353ee6c160093a8c756d61c6742a2f16fe4df", "8364fe75196806385aba117ce5cca3a0af186be5",
            "377a9c32b1589bc321fe3cfaa1fb121c0f4d55d8", DataSet.MODDED_EN),
    ];

    /// <summary>
    /// Keyed by Render.dll hash alone, independent of Engine.dll and HPBase.u.
    /// </summary>
    private static readonly Dictionary<string, RenderSet> Renders = new()
    {
        ["8364fe75196806385aba117ce5cca3a0af186be5"] = RenderSet.US153,
        ["901ff016056447b1d646051eca542b3b2ecf77cc"] = RenderSet.UK11,
        ["2fffbb05ff66d9a8fa1225894e0c03cbbf1f5267"] = RenderSet.RU_EA,
    };

    /// <summary>The data set currently in the engine's Core.u — process-global.</summary>
    public static DataSet NativeOrder { get; internal set; } = DataSet.US153;
    /// <summary>
    /// True only while Core.u holds the RU EA set. This is process-global like NativeOrder.
    /// </summary>
    internal static bool RuOrder => NativeOrder == DataSet.RU_EA;

    // Identities cached per install root; IdentifyRuns counts fresh identifications per root.
    private static readonly Dictionary<string, Info> _installs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shares the install cache's case-insensitive comparison, so counts line up with its keys.
    /// </summary>
    internal static readonly Dictionary<string, int> IdentifyRuns = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What this exact install is, by the hashes of the files the engine loads. Cached per
    /// install. EngineSha1, RenderSha1 and HPBaseSha1 stay null when the file is absent.
    /// </summary>
    public static Info Of(string installRoot)
    {
        // Trimming trailing separators lets "Game" and "Game/" share one cache entry. The comparer
        // also ignores case.
        var key = Path.GetFullPath(installRoot.TrimEnd('/', '\\'));
        // The lock is held while Identify hashes files. Concurrent calls wait, even for different
        // roots, and each key is identified once. If Identify throws, nothing is stored and the
        // next call retries.
        lock (_installs)
            return _installs.TryGetValue(key, out var info) ? info
                : _installs[key] = Identify(key);
    }

    /// <summary>
    /// Same install, entered from its System/ directory.
    /// </summary>
    public static Info OfSystem(string systemDir) =>
        Of(Path.GetDirectoryName(Path.GetFullPath(systemDir.TrimEnd('/', '\\'))))!;

    /// <summary>Uncached identity of an install — exe, Engine.dll, Render.dll, HPBase.u.</summary>
    public static Info Identify(string installRoot)
    {
        var root = Path.GetFullPath(installRoot.TrimEnd('/', '\\'));
        // This counts every Identify call, including direct uncached ones, not only cache misses
        // in Of.
        lock (IdentifyRuns)
            IdentifyRuns[root] = IdentifyRuns.GetValueOrDefault(root) + 1;
        var system = UEInstallPath.Dir(Path.Combine(installRoot, "System"));
        string exeName = null, exeSha1 = null;
        // With no System directory, every hash stays null and the data set is Unknown.
        if (system != null)
            foreach (var name in ExeNames)
            {
                // The first name in ExeNames that exists wins. Later names are not hashed even if
                // present.
                var exe = UEInstallPath.File(Path.Combine(system, name));
                if (exe == null) continue;
                // The name actually found is kept, so the warning text names the real file.
                exeName = Path.GetFileName(exe);
                exeSha1 = Sha1(exe);
                break;
            }
        var engine = Sha1Of(system, "Engine.dll");
        var render = Sha1Of(system, "Render.dll");
        var hpbase = Sha1Of(system, "HPBase.u");
        // An exe missing from Exes gives null, which Classify treats as not No-CD. An unlisted exe
        // over US 1.53 data therefore still classifies as US153.
        var exeInfo = exeSha1 != null && Exes.TryGetValue(exeSha1, out var e) ? (ExeInfo?)e : null;
        // Data set is decided by content alone. The exe only adds the No-CD distinction.
        var data = DataOf(engine, render, hpbase);
        return new(Classify(data, exeInfo), data, exeName, exeSha1,
            exeInfo, engine, render, hpbase);
    }

    private static string Sha1Of(string dir, string name)
    {
        // A missing System directory yields null rather than a path under it.
        if (dir == null) return null;
        var path = UEInstallPath.File(Path.Combine(dir, name));
        return path == null ? null : Sha1(path);
    }

    private static string Sha1(string path)
    {
        // If the file cannot be opened, the exception propagates out of Identify and Of.
        using var stream = File.OpenRead(path);
        // Twenty hash bytes become 40 lowercase hex characters, the form used by every key in
        // Exes, Sets and Renders.
        return Convert.ToHexStringLower(SHA1.HashData(stream));
    }

    /// <summary>
    /// What the system directory's three runtime files identify as.
    /// </summary>
    public static DataSet DataOf(string engineSha1, string renderSha1, string hpbaseSha1)
    {
        // All three hashes must match one row. A null hash from an absent file matches no row, so
        // any missing runtime file gives Unknown. The last three rows share Engine.dll and
        // Render.dll, so only HPBase.u tells them apart.
        foreach (var s in Sets)
            if (s.Engine == engineSha1 && s.Render == renderSha1 && s.HPBase == hpbaseSha1)
                return s.Data;
        return DataSet.Unknown;
    }

    /// <summary>
    /// The edition from the data set and whether the listed exe is a No-CD build; unknown data
    /// is Unknown whatever the exe.
    /// </summary>
    public static Id Classify(DataSet data, ExeInfo? exe) => (data, exe is { NoCD: true }) switch
    {
        (DataSet.US153, false) => Id.US153,
        (DataSet.US153, true) => Id.US153_NOCD,
        (DataSet.UK11, false) => Id.UK11,
        (DataSet.UK11, true) => Id.UK11_NOCD,
        (DataSet.RU_EA, false) => Id.RU_EA,
        (DataSet.RU_EA, true) => Id.RU_EA_NOCD,
        (DataSet.CITY_PL, _) => Id.CITY_PL,
        (DataSet.MODDED_EN, _) => Id.MODDED_EN,
        _ => Id.Unknown,
    };

    /// <summary>
    /// Tier depends on data, not the exe. A No-CD exe over verified data keeps that data's tier.
    /// </summary>
    public enum Support
    {
        /// <summary>Fully verified release.</summary>
        Exact,
        /// <summary>Content-verified locale (UK 1.1, RU EA Hit-Parade).</summary>
        Supported,
        /// <summary>Content verified in part: the data set is checked against its manifest, the rest is not.</summary>
        Partial,
        /// <summary>No verified content.</summary>
        Unverified,
        /// <summary>Patched or modded content.</summary>
        Modified,
    }

    /// <summary>
    /// Null hashes mean the file was not found.
    /// </summary>
    public sealed record Info(Id Edition, DataSet Data, string ExeName, string ExeSha1,
        ExeInfo? Exe, string EngineSha1, string RenderSha1, string HPBaseSha1)
    {
        /// <summary>
        /// Render.dll is looked up alone, so it identifies even when the data set is Unknown. A
        /// null hash is Unknown.
        /// </summary>
        public RenderSet Render => RenderSha1 is { } && Renders.TryGetValue(RenderSha1, out var r) ? r : RenderSet.Unknown;

        /// <summary>What the data + exe combination amounts to.</summary>
        public Support Tier => Data switch
        {
            DataSet.Unknown => Array.Exists(Sets, s => s.Engine == EngineSha1 && s.Render == RenderSha1)
                // Known Engine.dll and Render.dll over unknown HPBase.u: modified content.
                ? Support.Modified : Support.Unverified,
            _ => TierOf(Data),
        };

        /// <summary>The warning to show for this release; null when the release is verified.</summary>
        public string Warning => Tier switch
        {
            Support.Unverified => "This release of the game is not recognised by HPEngine and has "
                + "not been verified: the game may not work correctly. Please report it with these "
                + "hashes: " + Hashes,
            Support.Modified => ModifiedWarning,
            _ => null,
        };

        /// <summary>Prefilled bug report for the unverified case — the same hashes HPEngine prints,
        /// nothing else.</summary>
        public string ReportUrl => Tier != Support.Unverified ? null :
            "https://github.com/nortetra/hpengine/issues/new" +
            $"?title={Uri.EscapeDataString("Unrecognised release: " + (ExeSha1 ?? "no exe")[..Math.Min(12, (ExeSha1 ?? "no exe").Length)])}" +
            $"&body={Uri.EscapeDataString("Release of the game (language, CD/download, patch): \n\n" + Hashes.Replace(", ", "\n"))}";

        /// <summary>Exactly what the engine identified, for the boot screen and the log.</summary>
        private string Hashes => $"System/{ExeName ?? "HP.exe"} {ExeSha1 ?? "(not found)"}, " +
            $"System/Engine.dll {EngineSha1 ?? "(not found)"}, System/Render.dll {RenderSha1 ?? "(not found)"}, " +
            $"System/HPBase.u {HPBaseSha1 ?? "(not found)"} — {UEEdition.Issues}";
    }

    /// <summary>Support tier of a known data set.</summary>
    public static Support TierOf(DataSet data) => data switch
    {
        DataSet.US153 => Support.Exact,
        DataSet.UK11 or DataSet.RU_EA => Support.Supported,
        DataSet.Unknown => Support.Unverified,
        _ => Support.Modified,
    };

}
