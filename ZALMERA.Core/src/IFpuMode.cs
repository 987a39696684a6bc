/*
 * Declares a numeric abstraction through static abstract members, so generic code constrained to V
 * can construct V values and apply the four operators to them without an instance, alongside HUD
 * and contract-field enums.
 */
namespace ZALMERA.UEScript;

public interface IFpuMode<V> where V : struct, IFpuMode<V>
{
    static abstract V L(double v);
    static abstract V operator +(V a, V b);
    static abstract V operator -(V a, V b);
    static abstract V operator *(V a, V b);
    static abstract V operator /(V a, V b);
    static abstract V SqrtQ(V v);
    float F { get; }
    int Cmp(double c);
}

public enum HudKind { Tile, Text }

public enum ContractFieldKind
{
    Gameplay,
    Presentation,
}

public enum ContractFieldStatus
{
    Unconsumed,
    DiagnosticOnly,
    Consumed,
}
