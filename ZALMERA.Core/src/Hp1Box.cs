/*
 * Immutable pair of Min and Max vectors with an IsValid flag, all fixed at construction.
 */
namespace ZALMERA.UEScript;

public readonly struct Hp1Box(UEVector min, UEVector max, bool isValid)
{
    public readonly UEVector Min = min;
    public readonly UEVector Max = max;
    public readonly bool IsValid = isValid;
}
