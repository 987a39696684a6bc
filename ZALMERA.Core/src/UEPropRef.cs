using System.Runtime.CompilerServices;
using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Per-call property binding for one token: the property's name, id and name key, resolved once
/// by the first lookup at that position. One frame holds an array of these, parallel to its own
/// token list (UEFrame.PropRefs), so nothing in here outlives the frame's tokens.
/// </summary>
internal sealed class UEPropRef
{
    public const byte None = 0, PlayerHarry = 2, Level = 3, ClassProp = 4, XLevel = 5;

    public readonly UStruct.UByteCodeDecompiler.Token Tok;
    public readonly string? Name;
    /// <summary>The property's id, -1 when unnamed or not a property.</summary>
    public readonly int PropId;
    public readonly int NameKeyId;
    /// <summary>
    /// Marks the engine-special names PlayerHarry, Level, Class and XLevel (compared ignoring case);
    /// <see cref="None"/> for every other name.
    /// </summary>
    public readonly byte Special;

    public UEPropRef(UStruct.UByteCodeDecompiler.Token tok, UObject? prop)
    {
        Tok = tok;
        Name = prop?.Name?.ToString();
        // -1 unless prop is a UProperty with a name.
        PropId = prop is UProperty p && Name != null ? UEPropKeys.PropId(p) : -1;
        // -1 when there is no name.
        NameKeyId = Name == null ? -1 : UEPropKeys.Id(Name);
        // The first match wins, ignoring case. A null name is always None.
        Special = Name == null ? None
            : string.Equals(Name, "PlayerHarry", StringComparison.OrdinalIgnoreCase) ? PlayerHarry
            : string.Equals(Name, "Level", StringComparison.OrdinalIgnoreCase) ? Level
            : string.Equals(Name, "Class", StringComparison.OrdinalIgnoreCase) ? ClassProp
            : string.Equals(Name, "XLevel", StringComparison.OrdinalIgnoreCase) ? XLevel
            : None;
    }
}

/// <summary>
/// Compares by identity, ignoring any Equals or GetHashCode that T overrides.
/// </summary>
internal sealed class UERefComparer<T> : IEqualityComparer<T> where T : class
{
    public static readonly UERefComparer<T> Instance = new();
    public bool Equals(T? a, T? b) => ReferenceEquals(a, b);
    public int GetHashCode(T o) => RuntimeHelpers.GetHashCode(o);
}
