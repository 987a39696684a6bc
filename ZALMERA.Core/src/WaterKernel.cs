namespace ZALMERA.UEScript;


using UELib;

using ZALMERA.Core;

/// <summary>
/// The water wave kernel: advances the wave height field and writes the slope map
/// that the water texture uses to displace its source bitmap.
/// </summary>
public static class WaterKernel
{
	/// <summary>
	/// One pass of the wave simulation. On the rows of one parity the horizontal
	/// height differences of a row and of the row two below are turned through the
	/// render table (rt) into slopes written to two rows of mip; then every row of the
	/// other parity takes the wave table (wt) of its four diagonal neighbours minus
	/// twice its own height.
	/// </summary>
	public static void Calculate(byte[] mip, byte[] src, byte[] rt, byte[] wt, int w, int h, int parity)
	{
		// src holds w/2 heights per row; each height feeds two texels of mip.
		var wasld  = w >> 1;
		var bit    = parity & 1;
		var result = new int[wasld];
		var newarr = new int[wasld];
		var xbits  = w - 1;

		for (var y = 1 - bit; y < h; y += 2)
		{
			var row   = y * wasld;
			// Row and column neighbours wrap around, so the field tiles.
			var prow  = (y + 2) % h * wasld;
			for (var x = 0; x < wasld; x++)
			{
				var xm = (x + 1) % wasld;
				var xp = (x - 1 + wasld) % wasld;
				result[x] = src[row + xm] - src[row + xp];
				newarr[x] = (result[x] + src[prow + xm] - src[prow + xp]) >> 1;
			}
			var mr = (y - 1 + h) % h * w;
			var mp = y * w;
			for (var x = 0; x < wasld; x++)
			{
				var xm = (x + 1) % wasld;
				// Each field column maps to two mip columns. Masking with w-1 wraps them, which
				// needs w to be a power of two.
				int i  = ((2 * x) + 2 - bit) & xbits, i2 = (i + 1) & xbits;
				// Differences lie in -255..255, so 512 + 2*diff spans 2..1022 and stays inside the
				// 1028-byte render table.
				mip[mr + i]  = rt[512 + (2 * result[x])];
				mip[mr + i2] = rt[512 + result[x] + result[xm]];
				mip[mp + i]  = rt[512 + (2 * newarr[x])];
				mip[mp + i2] = rt[512 + newarr[x] + newarr[xm]];
			}
		}
		// Rows of this parity read only rows of the other parity, so updating src in place does
		// not disturb neighbours within this pass.
		for (var y = bit; y < h; y += 2)
		{
			var row  = y * wasld;
			var mr   = (y - 1 + h) % h * wasld;
			var pr   = (y + 1) % h * wasld;
			for (var x = 0; x < wasld; x++)
			{
				var xm   = (x - 1 + bit + wasld) % wasld;
				var xp   = (xm + 1) % wasld;
				// Four neighbours give 0..1020, minus twice self gives down to -510. Adding 512
				// keeps the index in 2..1532, inside the 1536-byte wave table.
				src[row + x] = wt[512 + src[mr + xm] + src[mr + xp] + src[pr + xm] + src[pr + xp] - (2 * src[row + x])];
			}
		}
	}
}
