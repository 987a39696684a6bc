/*
 * Paces work to 1/60-second ticks, accepting calls up to a quarter period early and
 * resynchronizing when over one period late.
 */
namespace ZALMERA.UEScript;

public struct RenderCadence
{
    public const double Period = 0.016666666666666666;

    private double _next;

    public bool Due(double nowSeconds)
    {
        if (nowSeconds < _next - (Period * 0.25))
        {
            return false;
        }

        _next = nowSeconds - _next > Period ? nowSeconds + Period : _next + Period;
        return true;
    }
}
