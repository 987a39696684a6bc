using UELib;
using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Viewport sizing helpers.
/// </summary>
public static class UEViewport
{
	public const int DesktopColorBytes = 4;

	/// <summary>
	/// Rounds a width up to the next even number:
	/// <c>(sizeX + 1) &amp; -2</c>.
	/// </summary>
	public static int NormalizeSizeX( int sizeX )
	{
		// '+' binds tighter than '&'. Example: 5 becomes 6, and 6 stays 6.
		return sizeX + 1 & -2;
	}
}
