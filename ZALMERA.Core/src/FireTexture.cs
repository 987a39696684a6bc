/*
 * Keeps a power-of-two byte image (Mip0) and advances it one frame at a time from an array of
 * 8-byte spark records. Tick decides how many frames to run from the elapsed time and frame-rate
 * bounds, and each frame in ConstantTimeTick runs in a fixed order: RedrawSparks plots and spawns
 * or removes records, Kernel blends every pixel from a snapshot through the render table, and
 * PostDrawSparks re-stamps type 22 records. The random source is held in _rng only for the length
 * of one frame, and the spark count changes while records are being walked.
 */
using System;
using System.Buffers.Binary;

namespace ZALMERA.UEScript;

/// <summary>
/// FireTexture — the diffusion / spark engine, in two parts:
/// <para>
/// (1) spark array: 8-byte records whose first byte selects the behaviour. Emitter types spawn
/// transient records (types 32 and up) while the array is below <see cref="SparksLimit"/>;
/// transient records fade, drift or spiral and remove themselves when spent.</para>
/// <para>
/// (2) stencil kernel: each pixel becomes <c>Dis[left + centre + right + next]</c>, read from the
/// row below (rising variant) or from the current row; Dis[x] = x/4 + 1 - (255 - RenderHeat)/16,
/// clamped to 0..255.
/// </para>
/// </summary>
public sealed class FireTexture
{
  // --- sine tables --------------------------------------------------------------------------
  private static readonly byte[] Sine = WaterTexture.Sine;
  /// <summary>
  /// Values of v+32 above 255 are held at 255. Cases 11, 29 and 30 read this table at angle+64, a
  /// quarter turn ahead of the angle that sets the offset.
  /// </summary>
  private static readonly byte[] SineP20 = Build(v => (byte)Math.Min(255, v + 32)); // sine + 32, clamped
  /// <summary>
  /// Wrapping by 128 lets case 39 read an entry as a signed byte. A table value of 128 becomes 0,
  /// and a value of 0 becomes 128, which reads as -128.
  /// </summary>
  private static readonly byte[] SineP80 = Build(v => (byte)((v + 128) & 0xFF));    // sine + 128, wrapped
  /// <summary>
  /// Static initialisers run in textual order, so Sine is set before SineP20 and SineP80 call Build
  /// on it.
  /// </summary>
  private static byte[] Build(Func<int, byte> f) { var t = new byte[256]; for (int x = 0; x < 256; x++) t[x] = f(Sine[x]); return t; }

  /// <summary>
  /// Records 0.._numSparks-1 are live, and byte 0 of each holds its type. Bytes 2 and 3 are the x
  /// and y coordinates.
  /// </summary>
  private readonly byte[] _sparks;
  /// <summary>
  /// _uBits is log2(USize) and shifts y into a row offset. The two masks wrap coordinates.
  /// </summary>
  private readonly int _uBits, _uMask, _vMask;
  /// <summary>
  /// Kernel indexes this table with the sum of four bytes, which is at most 1020.
  /// </summary>
  private readonly byte[] _table = new byte[1024];     // Dis[x]
  /// <summary>
  /// Bytes 0..3 are read as a little-endian frame counter, and bit 0 of byte 0 gates the Spiral
  /// drift step. Byte 5 accumulates fxFrequency.
  /// </summary>
  private readonly byte[] _phases = new byte[8];
  /// <summary>
  /// Only byte 4 is used. It acts as the flag that enables PostDrawSparks.
  /// </summary>
  private readonly byte[] _tail = new byte[8];
  private readonly byte _fxFrequency;
  private byte[] _scratch;                  // lazily-allocated copy of Mip0 for the stencil kernel
  /// <summary>
  /// Non-null only inside ConstantTimeTick, where R() reads it.
  /// </summary>
  private FractalRandom _rng;
  private int _numSparks;

  public readonly int USize, VSize;
  public readonly byte[] Mip0;

  public int NumSparks => _numSparks;
  public readonly bool Rising;
  /// <summary>Spark capacity limit (clamped to 4..8192 when the input holds more records).</summary>
  public readonly int SparksLimit;
  /// <summary>Snapshot of the active spark records (NumSparks ≤ limit, so usually == NumSparks).</summary>
  public ReadOnlySpan<byte> Sparks => _sparks.AsSpan(0, Math.Max(0, Math.Min(_numSparks, SparksLimit)) * 8);
  /// <summary>The 1024-entry render table.</summary>
  public ReadOnlySpan<byte> RenderTable => _table;
  /// <summary>
  /// Exposes the phase bytes kept by RedrawSparks.
  /// </summary>
  public ReadOnlySpan<byte> Phases => _phases;
  public ReadOnlySpan<byte> Tail => _tail;

  /// <summary>
  /// When MaxFrameRate is 0, Tick runs exactly one frame per call. Otherwise the two rates bound
  /// the time between frames, and Accumulator carries time left over between calls.
  /// </summary>
  public float MinFrameRate, MaxFrameRate, Accumulator;
  /// <summary>
  /// PrimeCount frames run up front before any pacing applies. PrimeCurrent counts them and is not
  /// reset here.
  /// </summary>
  public byte PrimeCount, PrimeCurrent;

  /// <param name="uSize">U dimension (power of two).</param>
  /// <param name="vSize">V dimension (power of two).</param>
  /// <param name="renderHeat">Heat bias of the render table.</param>
  /// <param name="rising">Selects the rising kernel variant.</param>
  /// <param name="sparksLimit">Maximum number of spark records.</param>
  /// <param name="sparks">Initial spark records (length multiple of 8).</param>
  /// <param name="fxFrequency">Added to phase byte 5 every frame.</param>
  public FireTexture(int uSize, int vSize, byte renderHeat, bool rising, int sparksLimit, ReadOnlySpan<byte> sparks, byte fxFrequency)
  {
    // x & (x-1) clears the lowest set bit, so it is zero only for a power of two. For example, 96
    // & 95 = 64, so 96 is rejected. Masks rely on powers of two to wrap coordinates.
    if (uSize <= 0 || vSize <= 0 || (uSize & (uSize - 1)) != 0 || (vSize & (vSize - 1)) != 0)
      throw new ArgumentException($"FireTexture: dimensions must be powers of two, got {uSize}x{vSize}");
    USize = uSize; VSize = vSize;
    Rising = rising;

    if (sparks.Length % 8 != 0) throw new ArgumentException($"FireTexture: spark array of {sparks.Length} bytes is not a multiple of 8");
    int num = sparks.Length / 8;
    var input = sparks.ToArray();   // copy, since records are deleted in place below

    // The limit is clamped to 4..8192 only in this branch. Otherwise the given limit is kept as
    // is.
    if (num > sparksLimit)
    {
      SparksLimit = Math.Clamp(sparksLimit, 4, 8192);
      // Remove transient (byte0>=31) records until the limit is met.
      // Kill-style deletion (shift the last record down).
      int j = num;
      // j scans down from the end for a record with type 31 or higher. That record is overwritten
      // by the current last record, and the count drops by one. The record moved in was already
      // scanned as non-transient, so the scan continues from j without rechecking it.
      while (SparksLimit < num)
      {
        while (--j >= 0 && input[j * 8] < 31) { }
        // No transient record is left, so the remaining excess is handled by truncation.
        if (j < 0) break;
        num--;
        Buffer.BlockCopy(input, num * 8, input, j * 8, 8);
      }
      // Truncation drops the trailing records whatever their type.
      if (num > SparksLimit) num = SparksLimit;       // defensive: nothing killable available
    }
    else SparksLimit = sparksLimit;

    Mip0 = new byte[uSize * vSize];
    // Capacity is SparksLimit records. Spawning is always gated on _numSparks < SparksLimit, so
    // spawned records fit.
    _sparks = new byte[Math.Max(SparksLimit, num) * 8];
    Buffer.BlockCopy(input, 0, _sparks, 0, num * 8);
    _numSparks = num;

    while ((1 << _uBits) < uSize) _uBits++;
    _uMask = uSize - 1; _vMask = vSize - 1; _fxFrequency = fxFrequency;
    // Enables the PostDrawSparks scan until a pass finds no type 22 record.
    _tail[4] = 1;

    // Dis[x] = x/4 + 1 - (255 - RenderHeat)/16, clamped to 0..255, x = 0..1023.
    for (int b = 0; b < 1024; b++)
    {
      // b is a sum of four neighbours, so b/4 is their average. With heat 255, the result is
      // average+1, so b=400 gives 101. With heat 95, the bias is 160/16 = 10, so b=400 gives 91,
      // and b=4 gives -8, which clamps to 0.
      double x = b * 0.25 + 1 - (255 - renderHeat) * 0.0625;
      _table[b] = (byte)(x < 0 ? 0 : x > 255 ? 255 : (int)x);
    }
  }

  /// <summary>UTexture.Tick equivalent for the texture maintainer: runs the kernel 0..n times.</summary>
  public void Tick(float deltaSeconds, FractalRandom rng)
  {
    // Priming frames run once, whatever deltaSeconds is.
    while (PrimeCurrent < PrimeCount) { PrimeCurrent++; ConstantTimeTick(rng); }

    if (MaxFrameRate == 0.0f) { ConstantTimeTick(rng); return; }

    // minSec is the shortest gap between frames and maxSec the longest. With Max 30 and Min 10,
    // minSec is about 0.033 and maxSec is 0.1. A delta of 0.016 is only accumulated. A running
    // total of 0.048 runs one frame and resets to 0. A total of 0.25 runs one frame and leaves
    // 0.15, which is capped to 0.1. At most one frame runs per call after priming.
    float minSec = (float)(1.0 / Math.Clamp(MaxFrameRate, 0.1f, 100f));
    float maxSec = (float)(1.0 / Math.Clamp(MinFrameRate, 0.1f, 100f));
    double accum = (double)deltaSeconds + Accumulator;
    // Stored before the early return so that short deltas add up across calls.
    Accumulator = (float)accum;
    if (accum < minSec) return;
    if (accum < maxSec) { ConstantTimeTick(rng); Accumulator = 0f; }
    else
    {
      ConstantTimeTick(rng);
      accum = (double)Accumulator - maxSec;
      Accumulator = (float)accum;
      if (accum > maxSec) Accumulator = maxSec;
    }
  }

  /// <summary>Advance one frame (sparks + stencil). Caller owns deltaSeconds handling.</summary>
  public bool ConstantTimeTick(FractalRandom rng)
  {
    // Textures 7 pixels or smaller on either side skip the frame and change no state.
    if (USize <= 7 || VSize <= 7) return false;
    _rng = rng ?? throw new ArgumentNullException(nameof(rng));
    // Sparks are plotted before Kernel so that the kernel blends them into their neighbours. The
    // Light pass then runs on the blended result.
    RedrawSparks();
    Kernel();
    PostDrawSparks();
    // Clears the reference so that R() cannot draw outside a frame.
    _rng = null;
    return true;
  }

  // ---------------------------------------------------------------- (2) kernel
  private void Kernel()
  {
    int us = USize, vs = VSize, um = us - 1, vm = vs - 1;
    _scratch ??= new byte[us * vs];
    // Kernel reads from the snapshot, so pixels written in this pass do not feed later reads in
    // the same pass.
    Buffer.BlockCopy(Mip0, 0, _scratch, 0, us * vs);
    var src = _scratch;
    for (int v = 0; v < vs; v++)
    {
      // Without Rising, row v reads rows v and v+1. With Rising, it reads rows v+1 and v+2, so the
      // image shifts one row toward lower v each frame. For example, with vs=8, rising and v=7,
      // the kernel reads rows 0 and 1. Note that v + 1 & vm parses as (v+1)&vm.
      int line = (Rising ? (v + 1) & vm : v) * us, north = (Rising ? (v + 2) & vm : v + 1 & vm) * us, dest = v * us;
      for (int u = 0; u < us; u++)
        Mip0[dest + u] = _table[src[line + (u - 1 & um)] + src[line + u] + src[line + (u + 1 & um)] + src[north + u]];
    }
  }

  // -------------------------------------------------------------------------------- (1) sparks
  private byte R() => (byte)_rng.Next();
  private byte UM => (byte)_uMask;
  private byte VM => (byte)_vMask;

  /// <summary>
  /// y &lt;&lt; _uBits equals y*USize because USize is a power of two.
  /// </summary>
  private void Plot(int x, int y, byte v) => Mip0[((y & _vMask) << _uBits) + (x & _uMask)] = v;

  /// <summary>Moves one coordinate by ±1 with probability |c|/128, wrapped by mask.</summary>
  private void Drift(int s, int coord, sbyte c, byte mask)
  {
    // r is 0..127, so the step happens with probability |c|/128. For example, c=32 gives 25%, and
    // c=-128 always steps down.
    int r = R() & 127;
    if (c < 0) { if (r < -c) _sparks[s + coord] = (byte)((_sparks[s + coord] - 1) & mask); }
    else if (r < c) _sparks[s + coord] = (byte)((_sparks[s + coord] + 1) & mask);
  }

  /// <summary>
  /// Byte 2 is x, wrapped by the U mask. Byte 3 is y, wrapped by the V mask.
  /// </summary>
  private void DriftXY(int s, sbyte cx, sbyte cy) { Drift(s, 2, cx, UM); Drift(s, 3, cy, VM); }

  /// <summary>(R&amp;7) - (R&amp;7) + coord &amp; mask, X then Y.</summary>
  private void Jitter7(int s)
  {
    // Each axis moves by the difference of two 0..7 draws. The result is -7..+7 and most often 0.
    byte a = R(), b = R();
    _sparks[s + 2] = (byte)(((a & 7) - (b & 7) + _sparks[s + 2]) & UM);
    a = R(); b = R();
    _sparks[s + 3] = (byte)(((a & 7) - (b & 7) + _sparks[s + 3]) & VM);
  }

  /// <summary>Guarded with R&amp;1; (R&amp;15) + coord - 7 &amp; mask, X then Y.</summary>
  private void Jitter15(int s)
  {
    // Each axis moves with a 50% chance by 0..15 minus 7, which is -7..+8.
    if ((R() & 1) != 0) _sparks[s + 2] = (byte)(((R() & 15) + _sparks[s + 2] - 7) & UM);
    if ((R() & 1) != 0) _sparks[s + 3] = (byte)(((R() & 15) + _sparks[s + 3] - 7) & VM);
  }

  /// <summary>
  /// Appends at the end. Callers check withinLimit first, which keeps the write inside the array.
  /// </summary>
  private int Spawn(byte type) { int p = _numSparks++ * 8; _sparks[p] = type; return p; }
  /// <summary>
  /// The last record moves into slot s. The loop index still advances, so the moved record is next
  /// processed on the following frame.
  /// </summary>
  private void Kill(int s) { _numSparks--; Buffer.BlockCopy(_sparks, _numSparks * 8, _sparks, s, 8); }

  private void RedrawSparks()
  {
    // Byte 5 lies outside the 32-bit counter in bytes 0..3, so the two update independently.
    _phases[5] += _fxFrequency;
    int phase2 = BinaryPrimitives.ReadInt32LittleEndian(_phases) + 1;
    BinaryPrimitives.WriteInt32LittleEndian(_phases, phase2);

    var S = _sparks;
    for (int i = 0; i < _numSparks; i++)
    {
      int s = i * 8;
      // Re-read for each record because spawns earlier in this pass raise _numSparks.
      bool withinLimit = _numSparks < SparksLimit;   // evaluated per record
      switch (S[s])
      {
        // collects ------------------------------------------------------------
        case 0: Plot(S[s + 2], S[s + 3], R()); break;
        // S4*R1>>8 is 0..S4-1. For example, a width of 64 with R1=200 gives 50. The result is a
        // random point in the rectangle of size (byte4, byte5) anchored at (byte2, byte3).
        case 1:
          byte R1 = R(), R2 = R();
          int px = _uMask & ((S[s + 4] * R1 >> 8) + S[s + 2]), py = (S[s + 5] * R2 >> 8) + S[s + 3] & _vMask;
          Plot(px, py, S[s + 1]); break;
        // The brightness in byte 1 rises by byte 7 each frame and wraps modulo 256.
        case 2: Plot(S[s + 2], S[s + 3], S[s + 1]); S[s + 1] += S[s + 7]; break;
        // The record plots only while brightness in byte 1 exceeds the threshold in byte 6.
        case 3:
          if (S[s + 6] < S[s + 1]) Plot(S[s + 2], S[s + 3], S[s + 1]);
          S[s + 1] += S[s + 7];
          // The result falling below byte 7 means the add wrapped. For example, 250+10 gives 4,
          // which is below 10, so brightness restarts from a random value.
          if (S[s + 1] < S[s + 7]) S[s + 1] = R(); break;
        case 4:                                                                     // FlameLine1
          // Spawns with a 50% chance. The child (type 32) gets random signed drifts in bytes 4 and
          // 5.
          if (withinLimit && R() < 128)
          {
            int ns = Spawn(32);
            S[ns + 1] = S[s + 1]; S[ns + 2] = S[s + 2]; S[ns + 3] = S[s + 3];
            S[ns + 4] = R(); S[ns + 5] = R(); S[ns + 6] = S[s + 6]; S[ns + 7] = S[s + 7];
          }
          break;
        case 5:                                                                     // FlameLine2
          if (withinLimit && R() < 128)
          {
            int ns = Spawn(33);
            S[ns + 1] = S[s + 1]; S[ns + 2] = S[s + 2]; S[ns + 3] = S[s + 3];
            // The x drift is -63..64. The value 129 read as signed is -127, so y steps down on
            // almost every frame. Byte 7 is the child's fade step.
            S[ns + 4] = (byte)((R() & 127) - 63); S[ns + 5] = 129; S[ns + 7] = 2;
          }
          break;
        case 6:                                                                     // WaterRipple
          if (withinLimit && R() < 64)
          {
            int ns = Spawn(34);
            S[ns + 1] = S[s + 1]; S[ns + 2] = S[s + 2]; S[ns + 3] = S[s + 3];
            // The child is type 34, and byte 6 = 50 is its lifetime in frames.
            S[ns + 4] = (byte)((R() & 127) - 63); S[ns + 5] = 0; S[ns + 6] = 50;
          }
          break;
        case 7: case 8:                                                             // sidewaysX/Y
          if (withinLimit && R() < 64)
          {
            int ns = Spawn(34);
            S[ns + 1] = S[s + 1]; S[ns + 2] = S[s + 2]; S[ns + 3] = S[s + 3];
            // For type 7 the x drift is 63..126. For type 8 it is 128..191, which reads as
            // -128..-65. The y drift of 227 reads as -29.
            S[ns + 4] = (byte)((R() & 63) + (S[s] == 7 ? 63 : 128));
            S[ns + 5] = 227; S[ns + 6] = S[s + 6];
          }
          break;
        case 9: case 10:                                                            // sin-wings
          {
            // fidx is the phase: Sine[fidx] scaled by byte 5 sets the x offset, and byte 1 is
            // added to brightness.
            byte fidx = S[s + 4];
            int quarterTurn = (fidx + 64) & 255;
            // quarterTurn is the angle a quarter-turn on. Type 10 plots only while it is below 128, which
            // is half of each cycle.
            if (S[s] == 9 || quarterTurn < 128)
            {
              int val = Sine[quarterTurn] + S[s + 1];
              Plot((byte)(((Sine[fidx] * S[s + 5] >> 8) + S[s + 2])) & (byte)_uMask, S[s + 3],
                   (byte)(val > 255 ? 255 : val));
            }
            // The phase advances by byte 7, wrapping at 256.
            S[s + 4] += S[s + 7];
            break;
          }
        case 11:                                                                    // sine wave
          {
            byte a1 = S[s + 4], a2 = S[s + 5], a3 = S[s + 1];
            // The same amplitude (byte 1) scales both axes from independent phases in bytes 4 and
            // 5, which advance by bytes 6 and 7.
            int x2 = (byte)((Sine[a1] * a3 >> 8) + S[s + 2]) & (byte)_uMask;
            int y2 = (byte)((Sine[a2] * a3 >> 8) + S[s + 3]) & (byte)_vMask;
            Plot(x2, y2, SineP20[(byte)(a1 + 64)]);
            S[s + 4] += S[s + 6]; S[s + 5] += S[s + 7]; break;
          }
        case 12:                                                                    // helix
          {
            byte a3 = S[s + 4];
            // x stays fixed. Only y swings with Sine[a3] scaled by byte 5.
            int val = Sine[a3 + 64 & 255] + S[s + 1];
            Plot(S[s + 2], (byte)((Sine[a3] * S[s + 5] >> 8) + S[s + 3]) & (byte)_vMask, (byte)(val > 255 ? 255 : val));
            S[s + 4] += S[s + 7]; break;
          }
        case 13: case 14:                                                           // Comet/Shoot
          if (withinLimit && R() < 64)
          {
            // Type 13 spawns a fading drifter (33) and type 14 a spiral (42). Both copy position,
            // drift and step.
            int ns = Spawn(S[s] == 13 ? (byte)33 : (byte)42);
            S[ns + 1] = S[s + 1]; S[ns + 2] = S[s + 2]; S[ns + 3] = S[s + 3];
            S[ns + 4] = S[s + 4]; S[ns + 5] = S[s + 5]; S[ns + 7] = S[s + 7];
          }
          break;
        case 15:                                                                    // WaterDrop
          if (withinLimit)
          {
            int ns = Spawn(39);
            // The child starts 0..31 pixels right of and below the parent, wrapped.
            S[ns + 2] = (byte)((R() & 31) + S[s + 2] & UM);
            S[ns + 3] = (byte)((R() & 31) + S[s + 3] & VM);
            // The child's angle (byte 5) is the parent's phase in byte 4, and its lifetime (byte
            // 6) is the parent's byte 5. The parent phase then advances by byte 6.
            S[ns + 5] = S[s + 4]; S[ns + 4] = 0; S[ns + 6] = S[s + 5]; S[ns + 7] = S[s + 7];
            S[ns + 1] = S[s + 1]; S[s + 4] += S[s + 6];
          }
          Jitter7(s); break;
        case 16: case 27:                                                           // Constraint / ExtinguisherJitter
          // The non-short-circuit & draws R() every frame, whether or not there is room, so the
          // spawn chance is 20/256.
          if (R() < 20 & withinLimit)
          {
            if (S[s] == 16)
            {
              int ns = Spawn(38);
              S[ns + 1] = S[s + 1];
              S[ns + 2] = (byte)((R() & 31) + S[s + 2] & UM);
              S[ns + 3] = (byte)((R() & 31) + S[s + 3] & VM);
              S[ns + 4] = R(); S[ns + 5] = R(); S[ns + 6] = S[s + 6];
            }
            else
            {
              int ns = Spawn(43);
              S[ns + 1] = S[s + 1];
              S[ns + 2] = (byte)((R() & 31) + S[s + 2] & UM);
              S[ns + 3] = (byte)((R() & 31) + S[s + 3] & VM);
              S[ns + 4] = R(); S[ns + 6] = S[s + 6]; S[ns + 7] = R();
            }
          }
          Jitter15(s); break;
        // smoke ---------------------------------------------------------------
        case 17:                                                                    // SmokeCloud
          // Spawns with a 50% chance at an offset scaled by the radius in byte 6.
          if (withinLimit && R() < 128)
          {
            int ns = Spawn(35);
            S[ns + 2] = (byte)((R() * S[s + 6] >> 8) + S[s + 2] & UM);
            S[ns + 3] = (byte)((R() * S[s + 6] >> 8) + S[s + 3] & VM);
            // R()-127 spans -127..128, and 128 reads as -128 when signed. Byte 6 = 255 is the
            // child's starting brightness.
            S[ns + 4] = (byte)(R() - 127); S[ns + 5] = 129; S[ns + 6] = 255;
          }
          break;
        case 18: case 19:                                                           // SmokeCloudF/E
          if (withinLimit)
          {
            // Type 18 spawns smoke (35) that starts at 255 and darkens. Type 19 spawns smoke (36)
            // that starts at 0 and brightens, with a narrower x drift of -15..16.
            int ns = Spawn(S[s] == 18 ? (byte)35 : (byte)36);
            S[ns + 2] = (byte)((R() & 31) + S[s + 2] & UM);
            S[ns + 3] = (byte)((R() & 31) + S[s + 3] & VM);
            if (S[s] == 18) { S[ns + 4] = (byte)(R() - 127); S[ns + 6] = 255; }
            else { S[ns + 4] = (byte)((R() & 31) - 15); S[ns + 6] = 0; }
            S[ns + 5] = 129;
          }
          Jitter15(s); break;
        case 20:                                                                    // SnowJitter
          if (withinLimit)
          {
            int ns = Spawn(37);
            S[ns + 2] = (byte)((R() & 31) + S[s + 2] & UM);
            S[ns + 3] = (byte)((R() & 31) + S[s + 3] & VM);
            // The child's starting brightness (byte 6) comes from the parent's byte 7, and its
            // drift from parent bytes 4 and 5.
            S[ns + 4] = S[s + 4]; S[ns + 5] = S[s + 5]; S[ns + 6] = S[s + 7];
          }
          Jitter7(s); break;
        case 21:                                                                    // Star
          if (withinLimit)
          {
            int ns = Spawn(37);
            // Like type 20, but the offset is scaled by the radius in byte 6, and the parent
            // itself does not move.
            S[ns + 2] = (byte)((R() * S[s + 6] >> 8) + S[s + 2] & UM);
            S[ns + 3] = (byte)((R() * S[s + 6] >> 8) + S[s + 3] & VM);
            S[ns + 4] = S[s + 4]; S[ns + 5] = S[s + 5]; S[ns + 6] = S[s + 7];
          }
          break;
        // light ---------------------------------------------------------------
        case 22: Plot(S[s + 2], S[s + 3], S[s + 5]); break;                         // Light
        // flash ---------------------------------------------------------------
        case 23: case 24:                                                           // FlashLine1/2
          // A zero byte 1 disables the flash.
          if (S[s + 1] == 0) break;
          // When the countdown is zero, a new countdown is loaded with probability
          // (256-byte7)/256. (R()+1)&5 gives 0, 1, 4 or 5, and nothing is drawn that frame.
          if (S[s + 6] == 0) { if (S[s + 7] <= R()) S[s + 6] = (byte)((R() + 1) & 5); break; }
          // Type 23 draws one flat colour. Type 24 ramps from byte 1 down to byte1/8.
          S[s + 6] -= 1; { byte fadeIn = S[s + 1]; DrawFlashRamp(S[s + 2], S[s + 3], S[s + 4], S[s + 5], fadeIn, S[s] == 23 ? fadeIn : (byte)(fadeIn >> 3)); }
          break;
        case 25:                                                                    // FlashFirefly
          // Draws with probability (256-byte7)/256, along a random angle r with radius byte 6,
          // centred by subtracting half the radius.
          if (S[s + 7] > R()) break;
          byte r = R(), fade = S[s + 1];
          int ca = Sine[r] * S[s + 6] >> 8, cb = (Sine[r + 64 & 255] * S[s + 6] >> 8) - (S[s + 6] >> 1);
          int dx = ca - (S[s + 6] >> 1), dy = cb;
          // Encodes the value as magnitude with bit 0 as sign (odd means negative), the form
          // DrawFlashRamp expects. For example, -6 becomes 7, 6 stays 6, and 0 becomes 1.
          byte bdx = dx < 1 ? (byte)(((byte)(-dx)) | 1) : (byte)(dx & 254);
          byte bdy = dy < 1 ? (byte)(((byte)(-dy)) | 1) : (byte)(dy & 254);
          DrawFlashRamp(S[s + 2], S[s + 3], bdx, bdy, fade, (byte)(fade >> 2));
          break;
        // decal travel --------------------------------------------------------
        case 26:                                                                    // Decal
          if (withinLimit)
          {
            int ns = Spawn(39);
            // The child starts at the parent position with no offset. Its angle is the parent's
            // byte 4, which then advances by byte 6.
            S[ns + 2] = S[s + 2]; S[ns + 3] = S[s + 3]; S[ns + 5] = S[s + 4]; S[ns + 4] = 0;
            S[ns + 6] = S[s + 5]; S[ns + 7] = S[s + 7]; S[ns + 1] = S[s + 1];
          }
          S[s + 4] += S[s + 6]; break;
        case 28:                                                                    // SeedFire
          if (withinLimit)
          {
            int ns = Spawn(40);
            S[ns + 2] = S[s + 2]; S[ns + 3] = S[s + 3]; S[ns + 1] = S[s + 1];
            // Byte 7 = 2 is the child's phase step. The parent's phase advances by its own byte 7.
            S[ns + 4] = S[s + 4]; S[ns + 5] = S[s + 5]; S[ns + 6] = S[s + 6]; S[ns + 7] = 2;
          }
          S[s + 4] += S[s + 7]; break;
        // sin wavelets ---------------------------------------------------------
        case 29:
          { var a4 = S[s + 4]; Plot((byte)((Sine[a4] * S[s + 1] >> 8) + S[s + 2]) & (byte)_uMask, S[s + 3], SineP20[(byte)(a4 + 64)]); S[s + 4] += S[s + 6]; break; }
        // The vertical counterpart of case 29: y swings with Sine[byte5] scaled by byte 1, and the
        // phase advances by byte 7.
        case 30:
          { var a5 = S[s + 5]; Plot(S[s + 2], (byte)((Sine[a5] * S[s + 1] >> 8) + S[s + 3]) & (byte)_vMask, SineP20[(byte)(a5 + 64)]); S[s + 5] += S[s + 7]; break; }
        // fade / drift / spiral ------------------------------------------------
        case 32: S[s + 1] -= 5; if (S[s + 1] >= 251) Kill(s); else { Plot(S[s + 2], S[s + 3], S[s + 1]); DriftXY(s, (sbyte)S[s + 4], (sbyte)S[s + 5]); } break;
        // The subtraction comes first. With byte1=10 and byte7=2, the record plots at 8, 6 and 4,
        // and is removed at 2 before the value can wrap below zero.
        case 33: S[s + 1] -= S[s + 7]; if (S[s + 1] <= S[s + 7]) Kill(s); else { Plot(S[s + 2], S[s + 3], S[s + 1]); DriftXY(s, (sbyte)S[s + 4], (sbyte)S[s + 5]); } break;
        case 34: case 42:                                                           // drift34 / Spiral
          // Type 34 lives for byte 6 frames. Type 42 fades by byte 7 and dies below 51.
          if (S[s] == 34) { if (--S[s + 6] == 0) { Kill(s); break; } }
          else { S[s + 1] -= S[s + 7]; if (S[s + 1] < 51) { Kill(s); break; } }
          Plot(S[s + 2], S[s + 3], S[s + 1]);
          { sbyte drift0 = (sbyte)S[s + 5];
            DriftXY(s, (sbyte)S[s + 4], drift0);
            // The signed y drift rises by 3: every frame for type 34 while below 122, and on
            // odd-counter frames for type 42 while below 124. For example, -29 reaches +1 after 10
            // steps. DriftXY touches only bytes 2 and 3, so drift0 is still current.
            if (S[s] == 34 ? drift0 < 122 : (_phases[0] & 1) != 0 && drift0 < 124) S[s + 5] = (byte)(drift0 + 3); }
          break;
        case 35: case 36:                                                           // smoke rise
          // Type 35 fades from 255 by 3 per frame and is removed once below 191, after 21 plotted
          // frames. Type 36 brightens by 4 per frame and is removed once above 249, after 62
          // frames when starting from 0.
          if (S[s] == 35) { if ((S[s + 6] -= 3) < 191) { Kill(s); break; } }
          else { if ((S[s + 6] += 4) > 249) { Kill(s); break; } }
          // Smoke moves up two rows (toward lower v) every frame, with only x drifting at random.
          Plot(S[s + 2], S[s + 3], S[s + 6]); Drift(s, 2, (sbyte)S[s + 4], UM); S[s + 3] = (byte)((S[s + 3] - 2) & VM); break;
        case 37:
          // Brightness rises by 4 per frame. A start value above 245 ends the record on its first
          // frame.
          if ((S[s + 6] += 4) > 249) { Kill(s); break; }
          Plot(S[s + 2], S[s + 3], S[s + 6]); DriftXY(s, (sbyte)S[s + 4], (sbyte)S[s + 5]); break;
        case 38:                                                                    // SpiralFade
          // Decrementing past 0 wraps to 255 and removes the record, so a start value of n gives n
          // plotted frames.
          if (--S[s + 6] == 0xFF) { Kill(s); break; }
          Plot(S[s + 2], S[s + 3], S[s + 1]); DriftXY(s, (sbyte)S[s + 4], (sbyte)S[s + 5]); break;
        case 39:                                                                    // WaterDrop move
          if (--S[s + 6] == 0xFF) { Kill(s); break; }
          Plot(S[s + 2], S[s + 3], S[s + 1]);
          { byte angle = S[s + 5];
            sbyte sine = (sbyte)SineP80[angle], cosine = (sbyte)SineP80[(byte)(angle + 64)];
            // Bytes 4 and 5 form a 16-bit angle whose high byte is the angle itself. Adding
            // byte7*16 advances it by byte7/16 per frame; for example, 8 moves the angle one step
            // every 2 frames.
            ushort nextAngle = (ushort)(BinaryPrimitives.ReadUInt16LittleEndian(_sparks.AsSpan(s + 4)) + S[s + 7] * 16);
            BinaryPrimitives.WriteUInt16LittleEndian(_sparks.AsSpan(s + 4), nextAngle);
            // The heading's cosine drives x and its sine drives y, so the drop travels in the
            // direction of the angle.
            DriftXY(s, cosine, sine); }
          break;
        case 40:                                                                    // SeedFire move
          if (--S[s + 6] == 0xFF) { Kill(s); break; }
          Plot(S[s + 2], S[s + 3], S[s + 1]);
          { byte q = S[s + 4]; sbyte driftX = (sbyte)(Sine[(byte)(q + 64)] - 128); sbyte driftY = (sbyte)S[s + 5];
            S[s + 4] = (byte)(S[s + 7] + q); DriftXY(s, driftX, driftY); }
          break;
        case 41:                                                                    // FadingDrifter
          // Brightness falls by byte 6, and a wrap past 0 into 250..255 ends the record.
          S[s + 1] -= S[s + 6]; if (S[s + 1] > 249) { Kill(s); break; }
          Plot(S[s + 2], S[s + 3], S[s + 1]); DriftXY(s, (sbyte)S[s + 4], (sbyte)S[s + 5]); break;
        case 43:                                                                    // SpiralFade2
          if (--S[s + 6] == 0xFF) { Kill(s); break; }
          Plot(S[s + 2], S[s + 3], S[s + 1]);
          { S[s + 4] += 7; int e = S[s + 4] & 127; if (e > 63) e = 127 - e;
            byte zc = (byte)(S[s + 7] + e); DriftXY(s, (sbyte)(Sine[zc] - 127), (sbyte)(Sine[(byte)(zc + 64)] - 127)); }
          break;
      }
    }
  }

  /// <summary>FireTexture.DrawFlashRamp: swap-if-wrong-direction, normalize, slope XOR 1, dither.</summary>
  private void DrawFlashRamp(byte x, byte y, byte dx, byte dy, byte c1, byte c2)
  {
    // Each extent holds a magnitude with bit 0 as sign (odd means negative). If the axis this test
    // treats as dominant points negative, the start point moves to the far end, both signs flip
    // and the colours swap. This keeps the ramp the same while drawing proceeds in the positive
    // direction.
    if ((dy & 1) != 0 && dy * 2 >= dx || (dx & 1) != 0 && dx > dy * 2)
    {
      x += (dx & 1) != 0 ? (byte)(-dx) : dx;
      y += (dy & 1) != 0 ? (byte)(-dy) : dy;
      dx ^= 1; dy ^= 1;
      (c1, c2) = (c2, c1);
    }
    // len is odd, 1..255, so it fits the 256-byte buffer.
    int len = (dx < dy ? dy : dx) | 1;
    Span<byte> r = stackalloc byte[256];      // len < 256
    int rtotal = 0, e = 0;
    // The random bytes dither the minor-axis steps. rtotal is subtracted back out through c.
    for (int i = 0; i < len; i++) { r[i] = R(); rtotal += r[i]; }
    int s1 = (dy & 1) == 0 ? dy : -dy, s2 = (dx & 1) == 0 ? dx : -dx;
    // The shade is fixed point with 23 fractional bits. c1<<23 is at most 255<<23, which fits an
    // int, and len steps move it from c1 to c2.
    int step = (c2 - c1) * 8388608 / len, shade = c1 << 23;
    int c, d; int q; byte t;
    if (dx < dy)
    {
      // Each step adds r[e]+c in 1/64 pixel. Over len steps the random part cancels rtotal, so the
      // minor axis moves by about s2 overall while individual steps vary.
      c = (s2 * 64 - rtotal) / len;
      // The minor coordinate in 1/64 pixel. >>6 recovers the pixel.
      d = x * 64;
      q = (dy & 1) == 0 ? 1 : -1;
      for (e = 0; e < dy; e++)
      {
        d += r[e] + c;
        // t keeps y from before the step, so the first pixel lands on the start row.
        t = y; y += (byte)q; shade += step;
        Mip0[((t & _vMask) << _uBits) + ((d >> 6) & _uMask)] = (byte)(shade >> 23);
      }
    }
    else
    {
      c = (s1 * 64 - rtotal) / len;
      d = y * 64;
      q = (dx & 1) == 0 ? 1 : -1;
      for (e = 0; e < dx; e++)
      {
        // t keeps x from before the step, so the first pixel lands on the start column.
        t = x;
        d += r[e] + c;
        x += (byte)q; shade += step;
        Mip0[((d >> 6 & _vMask) << _uBits) + (t & _uMask)] = (byte)(shade >> 23);
      }
    }
  }

  /// <summary>Re-stamps Light sparks onto dark pixels; stops once no Light spark remains.</summary>
  private void PostDrawSparks()
  {
    // Only the constructor sets this flag, so once a pass clears it, later frames skip the scan.
    if (_tail[4] == 0) return;
    bool skip = false;
    for (int j = 0; j < _numSparks; j++)
    {
      int s = j * 8;
      if (_sparks[s] == 22)
      {
        skip = true;
        // Byte 5 takes the post-kernel pixel value, and case 22 plots that value on the next
        // frame. A pixel darker than 38 is reset now to the colour in byte 4.
        int p = ((_sparks[s + 3] & _vMask) << _uBits) + (_sparks[s + 2] & _uMask);
        byte rd = Mip0[p];
        _sparks[s + 5] = rd;
        if (rd < 38) Mip0[p] = _sparks[s + 4];
      }
    }
    if (!skip) _tail[4] = 0;
  }
}
