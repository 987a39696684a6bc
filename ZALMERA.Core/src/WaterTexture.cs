namespace ZALMERA.UEScript;


using ZALMERA.Core;

/// <summary>
/// Native/InteractiveContent/WaterTexture.cpp. A water ripple texture: the wave
/// height field in <see cref="SourceFields"/> is fed by the drop sources in
/// <see cref="Drops"/>, advanced by <see cref="WaterKernel"/> once per tick, and
/// its slopes displace the source bitmap into <see cref="Mip0"/>.
/// <list type="bullet">
/// <item><b>USize</b>/<b>VSize</b> are powers of two in texels and <b>UBits</b>/<b>VBits</b>
/// their log2; <b>UMask</b>/<b>VMask</b> = size-1.</item>
/// <item>A source bitmap of a different size is scaled up into
/// <see cref="LocalSourceBitmap"/> (<see cref="PostLoad"/>); a smaller destination
/// disables the effect.</item>
/// <item><b>MinFrameRate</b>/<b>MaxFrameRate</b> limit how often the simulation
/// steps (<see cref="Tick"/>).</item>
/// </list>
/// </summary>
public sealed class WaterTexture
{
	public float MinFrameRate;
	public float MaxFrameRate;
	public float Accumulator;
	public byte PrimeCount;
	public byte PrimeCurrent;
	public int USize, VSize;
	public byte UBits, VBits;
	/// <summary>The rendered displayed map, Mip[0] port: one byte per texel.</summary>
	public readonly byte[] Mip0;
	public int UMask, VMask;
	public int GlobalPhase;
	public byte DrawPhase;
	public byte AuxPhase;
	public int NumDrops;
	public byte DropType = 1;
	public byte WaveAmp = 128;
	public byte FX_Frequency = 8;
	public byte FX_Phase = 8;
	public byte FX_Amplitude = 255;
	public byte FX_Speed = 255;
	public byte FX_Radius = 128;
	public byte FX_Size = 30;
	public byte FX_Depth = 255;
	public byte FX_Time = 30;
	/// <summary>
	/// Eight bytes per drop, 256 drops: [0] pattern, [1] height or phase, [2] x, [3] y, [4..7]
	/// pattern-specific.
	/// </summary>
	public readonly byte[] Drops = new byte[8 * 256];
	public byte[]? SourceFields;
	public byte WaterParity;
	/// <summary>The source bitmap the water displaces.</summary>
	public byte[]? SourceMip0;
	public byte SourceUBits;
	public byte SourceVBits;
	public byte[]? LocalSourceBitmap;
	/// <summary>
	/// The kernel reads up to index 1022; the last four bytes stay zero.
	/// </summary>
	public readonly byte[] RenderTable = new byte[1028];
	public readonly byte[] WaterTable = new byte[1536];
	/// <summary>One period of the sine, 256 samples scaled to 0..255.</summary>
	public static readonly byte[] Sine = BuildSine();
	public int OldWaveAmp = -1;

	/// <summary>
	/// Holds one Mip0 row while ApplyWetTexture overwrites that row.
	/// </summary>
	private readonly byte[] _row = new byte[512];

	public WaterTexture(int uSize, int vSize)
	{
		USize = uSize;
		VSize = vSize;
		UBits = (byte)Log2(uSize);
		VBits = (byte)Log2(vSize);
		Mip0 = new byte[uSize * vSize];
		// Wave table: i/2-256, one higher below the centre 768, clamped to [0,255].
		for (var i = 0; i < 1536; i++)
		{
			// For example, i = 768 gives 128 and i = 1024 gives 256, which clamps to 255. Indexed
			// at 512 + sum, this yields roughly half the neighbour sum minus self.
			var j = i / 2 - 256 + (i < 768 ? 1 : 0);
			WaterTable[i] = j < 0 ? (byte)0 : j > 254 ? (byte)255 : (byte)j;
		}
	}

	private static int Log2(int v)
	{
		var bits = 0;
		while ((1 << bits) < v) bits++;
		// Sizes must be exact powers of two; 1 gives 0 bits.
		if ((1 << bits) != v) throw new ArgumentException("size is not a power of two: " + v);
		return bits;
	}

	private static byte[] BuildSine()
	{
		var s = new byte[256];
		for (var b = 0; b < 256; b++)
		{
			// Phase b/256 of a turn, through the x87-precision sine. The ±127.5 swing around
			// 127.45 keeps results in 0..255: b = 0 gives 127 and b = 64 gives 255.
			var f = (float)(UEX87Transcendental.Fsin(X87Ext.From((b * 0.00390625f) * 6.2831854820251465)).ToDouble() * 127.5 + 127.45);
			s[b] = (byte)Math.Round(f, MidpointRounding.ToEven);
		}
		return s;
	}

	public void PostLoad()
	{
		UMask = USize - 1;
		VMask = VSize - 1;
		if (SourceFields is null)
		{
			// One byte per two texels. 128 is the midpoint height.
			SourceFields = new byte[VSize * USize / 2];
			Array.Fill(SourceFields, (byte)128);
		}
		if (SourceMip0 is not null)
		{
			if ((UBits == SourceUBits) && (VBits == SourceVBits))
			{
				LocalSourceBitmap = null;
			}
			else
			{
				// For example, a 64-texel source into 256 texels shifts by 2, so each source texel
				// fills a 4×4 block.
				var uShift = UBits - SourceUBits;
				var vShift = VBits - SourceVBits;
				if (uShift < 0 || vShift < 0)
				{
					// With no source, ConstantTimeTick returns false and nothing animates.
					SourceMip0 = null;  // source larger than destination
				}
				else
				{
					LocalSourceBitmap = new byte[VSize * USize];
					for (var y = 0; y < VSize; y++)
						for (var x = 0; x < USize; x++)
							LocalSourceBitmap[(USize * y) + x] = SourceMip0[(x >> uShift) + ((y >> vShift) << SourceUBits)];
				}
			}
			// OldWaveAmp starts at -1, so the table is built on the first load and after that only
			// when WaveAmp changes.
			if (WaveAmp != OldWaveAmp) SetRefractionTable();
			OldWaveAmp = WaveAmp;
		}
	}

	private void SetRefractionTable()
	{
		// RenderTable[i] = (i-511)*WaveAmp/512, clamped to [-128,127].
		for (var i = 0; i < 1024; i++)
		{
			// WaveAmp/512 per step, truncated toward zero. With WaveAmp 128, i = 0 gives -127 and
			// i = 1023 gives 128, clamped to 127. Negative values are stored as two's-complement
			// bytes.
			var t = (int)((i - 511) * (WaveAmp * 0.001953125));
			RenderTable[i] = (byte)(t < -128 ? -128 : t > 126 ? 127 : t);
		}
	}

	/// <summary>UWaterTexture::Tick: accumulates the elapsed time and steps the
	/// simulation at most once, within the clamped frame-rate limits. The caller keeps
	/// the random generator alive across ticks.</summary>
	public void Tick(float deltaSeconds, FractalRandom rng)
	{
		// PrimeCurrent persists, so priming steps happen only until PrimeCount is reached and not
		// on every tick.
		Prime(rng);
		// A zero MaxFrameRate steps once per call and leaves Accumulator untouched.
		if (MaxFrameRate == 0.0f) { ConstantTimeTick(rng); return; }

		// Both rates are clamped to 0.1..100. For example, MaxFrameRate 30 gives a tick of about
		// 0.033 s.
		var maxRate = MaxFrameRate < 0.1f ? 0.1f : MaxFrameRate >= 100 ? 100.0f : MaxFrameRate;
		var minRate = MinFrameRate < 0.1f ? 0.1f : MinFrameRate >= 100 ? 100.0f : MinFrameRate;
		var tick      = (float)(1.0 / maxRate);   // max-rate tick seconds
		var minTick   = (float)(1.0 / minRate);   // min-rate tick seconds
		var acc       = (double)deltaSeconds + Accumulator;
		Accumulator = (float)acc;

		// Below one max-rate interval, time just accumulates.
		if (acc < tick) return;
		// Between the two intervals, the simulation steps once and drops the leftover time.
		if (acc < minTick) { ConstantTimeTick(rng); Accumulator = 0.0f; return; }
		ConstantTimeTick(rng);
		// At most one step per call. The backlog is cut by one min-rate interval and capped at one
		// more. For example, minTick 0.1 and 0.35 accumulated leave 0.25, capped to 0.1.
		acc       = (double)Accumulator - minTick;   // double result
		Accumulator = (float)acc;
		if (acc > minTick) Accumulator = minTick;
	}

	private void Prime(FractalRandom rng)
	{
		while (PrimeCurrent < PrimeCount)
		{
			PrimeCurrent++;
			ConstantTimeTick(rng);
		}
	}

	/// <summary>UWaterTexture::ConstantTimeTick — one simulation step.</summary>
	public bool ConstantTimeTick(FractalRandom rng)
	{
		// Needs a source bitmap and both sizes of at least 8. Otherwise nothing advances.
		if (SourceMip0 is null || USize <= 7 || VSize <= 7) return false;
		// Order matters. Drops are stamped before propagation, and Mip0 holds the slopes only
		// until ApplyWetTexture replaces them with texels.
		WaterRedrawDrops(rng);
		CalculateWater();
		ApplyWetTexture();
		return true;
	}

	private void CalculateWater()
	{
		// Only the low bit is used, so byte wraparound is harmless. Alternating it swaps the
		// updated and the slope rows each step.
		WaterParity++;
		WaterKernel.Calculate(Mip0, SourceFields!, RenderTable, WaterTable, USize, VSize, WaterParity);
	}

	private void ApplyWetTexture()
	{
		var src = LocalSourceBitmap ?? SourceMip0!;
		var us  = USize;
		var ubits = (byte)(us - 1);
		for (var row = 0; row < VSize; row++)
		{
			var index = row << UBits;
			// The copy keeps this row's slopes readable while Mip0 is overwritten in place.
			Array.Copy(Mip0, index, _row, 0, us);
			uint x = 0;
			do
			{
				// Each texel takes the same-row source texel shifted by its slope plus x, wrapped
				// by the width mask. The byte cast limits the offset to 0..255.
				Mip0[index + (long)x] = src[index + (long)(byte)(((uint)_row[x] + x) & ubits)];
				Mip0[index + (long)x + 1] = src[index + (long)(byte)(((uint)_row[(int)x + 1] + x + 1) & ubits)];
				x += 2u;
			}
			while (x < us - 2u);
			// The loop stops before the last pair, which is written here.
			Mip0[index + (long)x] = src[index + (long)(byte)(((uint)_row[(int)x] + x) & ubits)];
			Mip0[index + (long)x + 1] = src[index + (long)(byte)(((uint)_row[(int)x + 1] + x + 1) & ubits)];
		}
	}

	private void WaterRedrawDrops(FractalRandom rng)
	{
		// Drop coordinates are in half resolution. idx + uSize reaches the next field row, so each
		// drop writes field rows 2y and 2y+1 at the same column.
		var uHalfMask = (uint)((UMask >> 1) & 0xff);
		var vHalfMask = (uint)((VMask >> 1) & 0xff);
		var waveBits  = SourceFields!;
		var uSize  = USize >> 1;
		var uBits  = (int)UBits;

		GlobalPhase++;
		// NumDrops must not exceed 256, the capacity of Drops.
		for (var drop = 0; drop < NumDrops; drop++)
		{
			var d = drop * 8;
			var pattern = Drops[d];
			var y = (int)Drops[d + 3];
			var x = (int)Drops[d + 2];
			var row = y << uBits;
			var idx = (y << uBits) + x;
			// Unlisted patterns paint nothing.
			switch (pattern)
			{
				case 0:  // fixed height from Drops[7]
					{
						var h = Drops[d + 7];
						waveBits[idx] = h;
						waveBits[idx + uSize] = h;
						continue;
					}
				case 1:  // oscillating point
					{
						// The phase byte wraps, so Drops[7] is the phase step per step. For
						// example, step 8 gives a 32-step period.
						Drops[d + 1] += Drops[d + 7];
						var h = Sine[Drops[d + 1]];
						waveBits[idx] = h;
						waveBits[idx + uSize] = h;
						continue;
					}
				case 2:  // oscillating point, half amplitude
					{
						Drops[d + 1] += Drops[d + 7];
						// Halved and raised, giving heights of 64..191.
						var h = (byte)((Sine[Drops[d + 1]] >> 1) + 64);
						waveBits[idx] = h;
						waveBits[idx + uSize] = h;
						continue;
					}
				case 3:  // oscillating point, upper half only
					{
						Drops[d + 1] += Drops[d + 7];
						var h = Sine[Drops[d + 1]];
						if (h < 128) h = 128;
						waveBits[idx] = h;
						waveBits[idx + uSize] = h;
						continue;
					}
				case 4:  // point wandering at random by up to ±3 per step
					{
						var minus = rng.Next();
						var plus = rng.Next();
						// The move of -3..3 wraps within the half-size field. idx was taken before
						// the move, so this step paints the old spot.
						Drops[d + 2] = (byte)(((byte)((plus & 0x3) - (minus & 0x3)) + x) & (UMask >> 1));
						minus = rng.Next();
						plus = rng.Next();
						Drops[d + 3] = (byte)(((byte)((plus & 0x3) - (minus & 0x3)) + y) & (VMask >> 1));
						// The two heights are symmetric about 128 (128 ± 57).
						waveBits[idx] = 0xb9;
						waveBits[idx + uSize] = 0x47;
						continue;
					}
				case 5:  // random heights
					waveBits[idx] = (byte)rng.Next();
					waveBits[idx + uSize] = (byte)rng.Next();
					continue;
				case 6:  // point circling on the 16-bit phase, small radius
				case 7:  // point circling on the 32-bit phase word, large radius
					{
						// After the 16-bit mask, both forms equal the phase word Drops[4..5] plus
						// the step word Drops[6..7].
						var uw = pattern == 6
							? ((uint)Drops[d + 7] + Drops[d + 5]) * 256u + Drops[d + 6] + Drops[d + 4]
							: (uint)(Drops[d + 4] + (Drops[d + 5] << 8) + (Drops[d + 6] << 16) + (Drops[d + 7] << 24)) + (Drops[d + 6] | (Drops[d + 7] << 8));
						uw &= 0xffff;
						Drops[d + 4] = (byte)uw;
						Drops[d + 5] = (byte)(uw >> 8);
						var shift = pattern == 6 ? 4 : 3;
						// The x offset follows the sine and y the sine a quarter turn later. Shift
						// 4 gives offsets 0..15 and shift 3 gives 0..31, always added to x, y.
						var fragment = (int)(((uint)(Sine[uw >> 8] >> shift) + (uint)x) & uHalfMask)
							+ ((int)(((uint)(Sine[((uw >> 8) + 64) & 0xff] >> shift) + (uint)y) & vHalfMask) << uBits);
						waveBits[fragment] = Drops[d + 1];
						waveBits[fragment + uSize] = Drops[d + 1];
						continue;
					}
				case 64:  // point circling backwards, small radius
				case 65:  // point circling backwards, large radius
					{
						// The mask applies to the whole sum: the phase word minus the step word
						// Drops[6..7].
						var uw = Drops[d + 5] * 256u - Drops[d + 7] * 256u - Drops[d + 6] + Drops[d + 4] & 0xffff;
						Drops[d + 4] = (byte)uw;
						Drops[d + 5] = (byte)(uw >> 8);
						var shift = pattern == 64 ? 4 : 3;
						var fragment = (int)(((uint)(Sine[uw >> 8] >> shift) + (uint)x) & uHalfMask)
							+ ((int)(((uint)(Sine[((uw >> 8) + 64) & 0xff] >> shift) + (uint)y) & vHalfMask) << uBits);
						waveBits[fragment] = Drops[d + 1];
						waveBits[fragment + uSize] = Drops[d + 1];
						continue;
					}
				case 8:   // horizontal line of Drops[7]/2+1 points
					{
						var h = Drops[d + 1];
						// For example, Drops[7] = 10 paints 6 points.
						var recurse = (uint)((Drops[d + 7] >> 1) + 1);
						var recx = x;
						do
						{
							var rx = uHalfMask & (uint)recx;
							recx++;
							// Only x wraps here; y is used unmasked.
							waveBits[row + (long)rx] = h;
							waveBits[row + uSize + (long)rx] = h;
						}
						while (--recurse != 0);
						continue;
					}
				case 9:   // vertical line
					{
						var h = Drops[d + 1];
						var recurse = (uint)((Drops[d + 7] >> 1) + 1);
						var recy = y;
						do
						{
							var ry = ((int)vHalfMask & recy) << uBits;
							recy++;
							// Here x is unmasked and y wraps.
							waveBits[x + ry] = h;
							waveBits[x + uSize + ry] = h;
						}
						while (--recurse != 0);
						continue;
					}
				case 10:  // diagonal line running down and left
					{
						var h = Drops[d + 1];
						var xTravel = 0;
						var recy = y;
						do
						{
							var fragment = ((int)vHalfMask & recy) << uBits;
							fragment += ((x - xTravel) & (int)uHalfMask);
							waveBits[fragment] = h;
							waveBits[uSize + fragment] = h;
							xTravel++;
							recy++;
						}
						while (xTravel <= Drops[d + 7] >> 1);
						continue;
					}
				case 11:  // diagonal line running down and right
					{
						var h = Drops[d + 1];
						var recurse = (uint)((Drops[d + 7] >> 1) + 1);
						var rex = x;
						var rey = y;
						do
						{
							var fragment = (int)(uHalfMask & rex) + ((int)(vHalfMask & rey) << uBits);
							rey++;
							waveBits[fragment] = h;
							waveBits[uSize + fragment] = h;
							rex++;
						}
						while (--recurse != 0);
						continue;
					}
				case 12:  // oscillating horizontal line, phase step Drops[6]
					{
						Drops[d + 1] += Drops[d + 6];
						var h = Sine[Drops[d + 1]];
						var recurse = (uint)((Drops[d + 7] >> 1) + 1);
						var recx = x;
						do
						{
							var rx = uHalfMask & recx;
							recx++;
							waveBits[row + rx] = h;
							waveBits[row + uSize + rx] = h;
						}
						while (--recurse != 0);
						continue;
					}
				case 13:  // oscillating vertical line
					{
						Drops[d + 1] += Drops[d + 6];
						var h = Sine[Drops[d + 1]];
						var recurse = (uint)((Drops[d + 7] >> 1) + 1);
						var recy = y;
						do
						{
							var ry = ((int)vHalfMask & recy) << uBits;
							recy++;
							waveBits[x + ry] = h;
							waveBits[x + uSize + ry] = h;
						}
						while (--recurse != 0);
						continue;
					}
				case 14:  // oscillating diagonal line running down and left
					{
						Drops[d + 1] += Drops[d + 6];
						var h = Sine[Drops[d + 1]];
						var xTravel = 0;
						var recy = y;
						do
						{
							var fragment = ((int)vHalfMask & recy) << uBits;
							fragment += ((x - xTravel) & (int)uHalfMask);
							waveBits[fragment] = h;
							waveBits[uSize + fragment] = h;
							xTravel++;
							recy++;
						}
						while (xTravel <= Drops[d + 7] >> 1);
						continue;
					}
				case 15:  // oscillating diagonal line running down and right
					{
						Drops[d + 1] += Drops[d + 6];
						var h = Sine[Drops[d + 1]];
						var recurse = (uint)((Drops[d + 7] >> 1) + 1);
						var rex = x;
						var rey = y;
						do
						{
							var fragment = (int)(uHalfMask & rex) + ((int)(vHalfMask & rey) << uBits);
							rey++;
							waveBits[fragment] = h;
							waveBits[uSize + fragment] = h;
							rex++;
						}
						while (--recurse != 0);
						continue;
					}
				case 16:  // random splash inside a Drops[7]-sized square, one step in sixteen
					{
						// Skips unless the low four bits are zero, which is one step in sixteen.
						if ((rng.Next() & 0xf) != 0) continue;
						var h = Drops[d + 1];
						var e = Drops[d + 7];
						var ry = (int)rng.Next() & 0xff;
						var rx = (int)rng.Next() & 0xff;
						// (r*e)>>8 scales 0..255 to 0..e-1. For example, e = 40 and r = 128 give
						// 20. The lower row gets the inverted height.
						var i  = ((((ry * e) >> 8) + y) & (int)vHalfMask) << uBits;
						i += (((rx * e) >> 8) + x) & (int)uHalfMask;
						waveBits[i] = h;
						waveBits[i + uSize] = (byte)~h;
						continue;
					}
				case 17:  // filled square of side Drops[7]/2
					{
						var h = Drops[d + 1];
						var rey = y;
						// Drops[7] below 2 gives side 0 and paints nothing.
						for (var recy = Drops[d + 7] >> 1; recy != 0; recy--)
						{
							var rex = x;
							for (var recx = Drops[d + 7] >> 1; recx != 0; recx--)
							{
								var fragment = (int)(uHalfMask & rex) + ((int)(vHalfMask & rey) << uBits);
								rex++;
								waveBits[fragment] = h;
								waveBits[uSize + fragment] = h;
							}
							rey++;
						}
						continue;
					}
				case 18:  // periodic drip: paints when the byte counter wraps
					{
						var total = (byte)(Drops[d + 4] + Drops[d + 7]);
						Drops[d + 4] = total;
						// Paints only when the new counter is at most the step, that is, after it
						// wraps or when it started at 0.
						if (total > Drops[d + 7]) continue;
						waveBits[idx] = Drops[d + 1];
						waveBits[idx + uSize] = (byte)~Drops[d + 1];
						continue;
					}
				case 19:  // irregular drip: on wrap, paints and restarts the counter at random
					{
						var total = (byte)(Drops[d + 4] + Drops[d + 7]);
						Drops[d + 4] = total;
						// The random restart makes the delay to the next drip irregular.
						if (total <= Drops[d + 7]) { Drops[d + 4] = (byte)rng.Next(); waveBits[idx] = Drops[d + 1]; waveBits[idx + uSize] = (byte)~Drops[d + 1]; }
						continue;
					}
			}
		}
	}
}
