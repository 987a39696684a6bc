using System;
using System.Collections.Generic;

namespace HPEngine;

/// <summary>
/// Names every engine feature a carrier has no shader for. A feature with nowhere to go otherwise falls into
/// the branch that draws the texture anyway, which reads in a screenshot as handled. Each is recorded here
/// and logged the first time it is seen, by carrier.
/// </summary>
public static class RenderUnhandled
{
    // The flag values all three carriers share; named since they meant nothing written out as numbers.
    private const int Invisible = 0x00000001, Masked = 0x00000002, Translucent = 0x00000004, Modulated = 0x00000040;
    private const int Semisolid = 0x00000020, TwoSided = 0x00000100, SpecialLit = 0x00100000, Unlit = 0x00400000, Portal = 0x04000000, Mirrored = 0x08000000;
    private const int AutoUPan = 0x00000200, AutoVPan = 0x00000400, NoSmooth = 0x00000800, BigWavy = 0x00001000, SmallWavy = 0x00002000,
        LowShadowDetail = 0x00008000, NoMerge = 0x00010000, DirtyShadows = 0x00040000, HighLedge = 0x00080000, HighShadowDetail = 0x00800000,
        NotSolid = 0x00000008, FakeBackdrop = 0x00000080;

    /// <summary>The surface flags a shader half consumes.</summary>
    public const int SurfaceHandled = Invisible | Masked | Translucent | Modulated | FakeBackdrop | TwoSided | AutoUPan
        | AutoVPan | NoSmooth | SmallWavy | SpecialLit | Unlit | Portal | Mirrored;
    /// <summary>Surface flags that have no effect on the image.</summary>
    public const int SurfaceNoEffect = NotSolid | Semisolid | BigWavy | LowShadowDetail | NoMerge | DirtyShadows | HighLedge
        | HighShadowDetail | 0x01000000 | 0x02000000 | 0x10000000 | 0x20000000 | 0x40000000 | int.MinValue;
    /// <summary>The mesh material bits the world shaders handle.</summary>
    public const int MeshMaterialHandled = Masked | Translucent | Modulated | TwoSided;

    /// <summary>The sprite texture bits the shaders handle.</summary>
    public const int SpriteHandled = Masked | Translucent | Modulated | TwoSided | Unlit;

    /// <summary>Sink for the first-seen line; a tool can redirect Log, the engine logs to the console.</summary>
    public static Action<string> Log = Console.WriteLine;
    private static readonly Dictionary<string, int> _counts = [];
    private static readonly object _gate = new();
    /// <summary>
    /// Names[i] names bit 1 &lt;&lt; i, so the order must follow the flag bits; 32 entries cover
    /// every bit.
    /// </summary>
    private static readonly string[] Names = ["Invisible", "Masked", "Translucent", "NotSolid", "Environment", "Semisolid", "Modulated",
        "FakeBackdrop", "TwoSided", "AutoUPan", "AutoVPan", "NoSmooth", "BigWavy", "SmallWavy", "WaterWavy", "LowShadowDetail",
        "NoMerge", "CloudWavy", "DirtyShadows", "HighLedge", "SpecialLit", "Gouraud", "Unlit", "HighShadowDetail", "Memorized",
        "Selected", "Portal", "Mirrored", "Highlighted", "FlatShaded", "bit30", "bit31"];

    /// <summary>Records one flag and logs the first occurrence in a process; carrier names what was carried, feature the flag, example an object the file names.</summary>
    public static void Note(string carrier, string feature, string example)
    {
        // One key per carrier and feature, so later examples are counted but never logged.
        string key = carrier + " " + feature;
        bool first;
        // Only the count update is locked, so of concurrent callers with one key exactly one sees
        // n == 0 and logs; Log runs outside the lock, so a slow sink never holds the gate.
        lock (_gate)
        {
            _counts.TryGetValue(key, out int n);
            _counts[key] = n + 1;
            first = n == 0;
        }
        if (first)
            Log("[Render] unhandled: " + key + " " + example);
    }

    /// <summary>The counts, for tests that assert on a named feature.</summary>
    public static Dictionary<string, int> Snapshot()
    {
        // A copy, so callers can read it while notes keep arriving.
        lock (_gate) return new(_counts);
    }

    /// <summary>Forgets every count, for tests that run a draw twice and compare.</summary>
    public static void Reset()
    {
        // After a reset the next occurrence of every key logs again.
        lock (_gate) _counts.Clear();
    }

    /// <summary>Every bit set in unhandled; bits 30 and 31 have no name and are reported by number.</summary>
    private static void Bits(string carrier, int unhandled, string example)
    {
        // At i = 31, 1 << 31 is int.MinValue, so the sign bit is tested too.
        for (int i = 0; i < Names.Length; i++)
            if ((unhandled & (1 << i)) != 0)
                Note(carrier, "PF_" + Names[i], example);
    }

    /// <summary>A surface flag no shader half consumes.</summary>
    public static void Surface(string carrier, int eff, string example)
        => Bits(carrier, eff & ~SurfaceHandled & ~SurfaceNoEffect, example);

    /// <summary>A mesh material bit no world shader reads.</summary>
    public static void MeshMaterial(int flags, string example)
        => Bits("mesh-material", flags & ~MeshMaterialHandled, example);

    /// <summary>A sprite texture bit no shader reads.</summary>
    public static void SpriteTexture(string carrier, int texFlags, string example)
        => Bits(carrier, texFlags & ~SpriteHandled & ~SurfaceNoEffect, example);
}
