using System.Buffers.Binary;

namespace ZALMERA.UEScript;

/// The ice texture effect.
///
/// An 8-bit texture built from a source texture displaced by a glass texture, with the pan
/// position moved over time according to the panning style.
///
/// Rows and columns wrap with the power-of-two masks, so the per-row base is simply `j * USize`.
public sealed class IceTexture
{
    public readonly int USize;
    public readonly int VSize;
    private readonly int _uMask;
    private readonly int _vMask;

    private readonly byte[] _source;
    private readonly byte[] _glass;

    public readonly bool LocalSource;   // Mip0 arrives filled
    public readonly int PanningStyle;
    public readonly int Frequency;
    public readonly int Amplitude;
    public readonly int HorizPanSpeed;
    public readonly int VertPanSpeed;
    public readonly bool MoveIce;
    public readonly int TimeMethod;

    /// The tick rate is clamped to 0.1..100 frames per second.
    public float MinFrameRate;
    public float MaxFrameRate;
    public float Accumulator;

    public float MasterCount;
    public float UPosition;
    public float VPosition;

    public float UDisplace;
    public float VDisplace;

    public readonly byte[] Mip0;

    // ---- Instrumentation ---------------------------------------------------
    public int ConstantTicks;   // constant-rate ticks
    public int RealTicks;       // real-time ticks
    public int DrawnFrames;     // Update calls
    public int Updates;         // those that advanced the position
    public int Blits;           // full copies into Mip0

    /// Rounded displacements the blit consumes.
    private int _roundedU, _roundedV;
    public int RoundedU => _roundedU;
    public int RoundedV => _roundedV;

    /// <summary>
    /// MinValue marks that no blit has happened yet; _blitted covers a displacement that really
    /// equals it.
    /// </summary>
    private int _blitU = int.MinValue, _blitV = int.MinValue;
    private bool _blitted;
    /// <summary>
    /// -1 lets frame 0 run the position step.
    /// </summary>
    private int _lastUpdateFrame = -1;

    // Gates the constant-rate time method.
    private RenderCadence _cadence;

    public IceTexture(int uSize, int vSize, byte[] sourceP8, byte[] glassP8,
        int panningStyle, int frequency, int amplitude, int horizPanSpeed, int vertPanSpeed,
        float uPosition, float vPosition, float masterCount, bool moveIce,
        int timeMethod, float minFrameRate, float maxFrameRate,
        byte primeCount = 0, bool localSource = false)
    {
        // Wrapping uses & with size - 1, which only works for powers of two.
        if (uSize <= 0 || vSize <= 0 || (uSize & (uSize - 1)) != 0 || (vSize & (vSize - 1)) != 0)
            throw new ArgumentException($"IceTexture: dimensions must be powers of two (masks &UMask/&VMask), got {uSize}x{vSize}");
        if (sourceP8 == null || sourceP8.Length != uSize * vSize)
            throw new ArgumentException($"IceTexture: source {sourceP8?.Length.ToString() ?? "null"} bytes != {uSize}x{vSize} — a source of a different size is not supported (shipped behavior unknown)");
        // The local form never blits, so it needs no glass.
        if (!localSource && (glassP8 == null || glassP8.Length != uSize * vSize))
            throw new ArgumentException($"IceTexture: glass {glassP8?.Length.ToString() ?? "null"} bytes != {uSize}x{vSize} — glass of a different size is not supported (shipped behavior unknown)");
        if (panningStyle < 0 || panningStyle > 4)
            throw new ArgumentException($"IceTexture: PanningStyle={panningStyle} outside 0..4 — MoveIcePosition branch unknown");

        USize = uSize; VSize = vSize;
        _uMask = uSize - 1; _vMask = vSize - 1;
        _source = sourceP8; _glass = glassP8;
        PanningStyle = panningStyle; Frequency = frequency; Amplitude = amplitude;
        HorizPanSpeed = horizPanSpeed; VertPanSpeed = vertPanSpeed;
        MoveIce = moveIce; TimeMethod = timeMethod;
        MinFrameRate = minFrameRate; MaxFrameRate = maxFrameRate; PrimeCount = primeCount;
        MasterCount = masterCount; UPosition = uPosition; VPosition = vPosition;
        // The displacement starts at the position, so the first Update blits at the rounded start.
        UDisplace = UPosition; VDisplace = VPosition;
        Mip0 = new byte[uSize * vSize];

        LocalSource = localSource;
        if (localSource)
        {
            // Local form: Mip0 holds the source itself and is never blitted.
            Buffer.BlockCopy(sourceP8, 0, Mip0, 0, Mip0.Length);
            _blitted = true;
        }
    }

    public void MoveIcePosition(float dt)
    {
        // MasterCount grows by 120 per second, so one constant-rate tick adds exactly 1.
        var t = ZALMERA.Core.X87Ext.From(dt);

        // Every intermediate is rounded to float precision.
        MasterCount = R(R(t * ZALMERA.Core.X87Ext.From(120f)) + ZALMERA.Core.X87Ext.From(MasterCount)).ToFloat();

        // A pan speed of 128 stands still. U moves by twice (speed - 128) per second downward and
        // V upward: HorizPanSpeed 138 over 0.5 s lowers UPosition by 10.
        var h = R(ZALMERA.Core.X87Ext.From(HorizPanSpeed - 128) * t);
        var v = R(ZALMERA.Core.X87Ext.From(VertPanSpeed - 128) * t);
        UPosition = R(ZALMERA.Core.X87Ext.From(UPosition) - R(h + h)).ToFloat();
        VPosition = R(R(v + v) + ZALMERA.Core.X87Ext.From(VPosition)).ToFloat();

        // The +1 keeps a zero setting from cancelling the effect.
        int a = Amplitude + 1, f = Frequency + 1;
        // Style 2 uses a different rate for V, so the two axes drift out of phase. Styles 3 and 4
        // move one axis at half amplitude.
        switch (PanningStyle)
        {
            case 1: UDisplace = Shift(a, false, AppSin(Arg(f, 0.0012f)), UPosition); VDisplace = Shift(a, false, AppCos(Arg(f, 0.0012f)), VPosition); break;
            case 2: UDisplace = Shift(a, false, AppSin(Arg(f, 0.0012f)), UPosition); VDisplace = Shift(a, false, AppCos(Arg(f, 0.0011f)), VPosition); break;
            case 3: UDisplace = Shift(a, true,  AppSin(Arg(f, 0.0012f)), UPosition); VDisplace = VPosition; break;
            case 4: UDisplace = UPosition; VDisplace = Shift(a, true, AppCos(Arg(f, 0.0012f)), VPosition); break;
            default: UDisplace = UPosition; VDisplace = VPosition; break;
        }
    }

    static ZALMERA.Core.X87Ext R(ZALMERA.Core.X87Ext v) => ZALMERA.Core.X87Ext.Round24(v);

    private double Arg(int f, float c) =>
        R(R(ZALMERA.Core.X87Ext.From(f) * ZALMERA.Core.X87Ext.From(MasterCount)) * ZALMERA.Core.X87Ext.From(c)).ToDouble();

    /// An argument of 0.0 is returned unchanged.
    static double AppSin(double x) => x == 0.0 ? x : ZALMERA.Core.UEX87Transcendental.Fsin(ZALMERA.Core.X87Ext.From(x)).ToDouble();
    static double AppCos(double x) => ZALMERA.Core.UEX87Transcendental.Fcos(ZALMERA.Core.X87Ext.From(x)).ToDouble();

    static float Shift(int a, bool half, double trig, float pos)
    {
        var x = ZALMERA.Core.X87Ext.From(a);
        if (half) x = R(x * ZALMERA.Core.X87Ext.From(0.5f));
        x = R(x * ZALMERA.Core.X87Ext.From(trig));
        // The offset is rounded to an integer, ties to even, before it is added: amplitude 11
        // halved, times 0.5, gives 2.75 and adds 3.
        x = R(ZALMERA.Core.X87Ext.From((int)Math.Round((double)x.ToFloat(), MidpointRounding.ToEven)) + ZALMERA.Core.X87Ext.From(pos));
        return x.ToFloat();
    }

    /// Constant-rate ticks advance the position by 1/120 s each.
    public byte PrimeCount;
    public byte PrimeCurrent;
    public double LastUpdateTime;

    private void ConstantTimeTick()
    {
        MoveIcePosition(1f / 120f);
        ConstantTicks++;
    }

    private void Prime()
    {
        // PrimeCurrent persists, so the priming ticks run once in total, not once per call.
        while (PrimeCurrent < PrimeCount) { PrimeCurrent++; ConstantTimeTick(); }
    }

    private void TextureTick(float deltaSeconds)
    {
        // Prime first, then the frame-rate gate; maxFrameRate == 0 ticks every call.
        Prime();
        if (MaxFrameRate == 0f) { ConstantTimeTick(); return; }

        float max = MaxFrameRate < 0.1f ? 0.1f : (MaxFrameRate >= 100f ? 100f : MaxFrameRate);
        float min = MinFrameRate < 0.1f ? 0.1f : (MinFrameRate >= 100f ? 100f : MinFrameRate);
        float maxIv = (float)(1.0 / max), minIv = (float)(1.0 / min);

        double acc = (double)deltaSeconds + Accumulator;     // dt + accumulator, double
        Accumulator = (float)acc;                            // the store narrows
        // Each call makes at most one tick. With rates 10..60, a total below about 0.0167 s only
        // accumulates. Up to 0.1 s, one tick clears the carry. At 0.25 s, it ticks once and
        // carries 0.1.
        if (acc < maxIv) return;
        if (acc < minIv) { ConstantTimeTick(); Accumulator = 0; return; }
        ConstantTimeTick();
        double r = (double)Accumulator - minIv;              // the reload re-narrows
        Accumulator = (float)r;
        if (r > minIv) Accumulator = minIv;                  // at most one interval is carried
    }

    /// Advances the position at most once per frame and redraws Mip0 when the rounded
    /// displacement changed; returns true when the blit ran.
    public bool Update(double nowSeconds, int frame)
    {
        DrawnFrames++;
        // Repeated calls in one frame skip the position step but can still blit.
        if (frame != _lastUpdateFrame)
        {
            _lastUpdateFrame = frame;
            if (!(nowSeconds == LastUpdateTime))
            {
                // Real time (TimeMethod nonzero) moves on every new timestamp; constant rate also
                // waits for _cadence.
                if (TimeMethod != 0 || _cadence.Due(nowSeconds))
                {
                    // Measured from the last accepted update. LastUpdateTime starts at 0, so the
                    // first dt is nowSeconds itself unless the caller sets it.
                    float dt = (float)(nowSeconds - LastUpdateTime);
                    LastUpdateTime = nowSeconds;            // absolute time, not last + dt
                    Updates++;
                    if (TimeMethod != 0)
                    {
                        // Real time: the position moves by the elapsed time.
                        MoveIcePosition(dt);
                        RealTicks++;
                    }
                    else TextureTick(dt);

                    // Ties go to even: a displacement of 2.5 rounds to 2.
                    _roundedU = (int)Math.Round((double)UDisplace, MidpointRounding.ToEven);
                    _roundedV = (int)Math.Round((double)VDisplace, MidpointRounding.ToEven);
                }
            }
        }

        // LocalSource — Mip0 already holds the data.
        if (LocalSource) return false;
        // Mip0 is redrawn only when the rounded displacement changes.
        if (_blitted && _roundedU == _blitU && _roundedV == _blitV) return false;
        Blit(_roundedU, _roundedV);
        return true;
    }

    /// Writes every Mip0 byte from Source, displaced by the glass texture.
    private void Blit(int ud, int vd)
    {
        for (int j = 0; j < VSize; j++)
        {
            int outRow = j * USize;
            if (MoveIce)
            {
                // The glass is read at the displaced position, and its byte, up to 255, shifts the
                // source column within the same row before the wrap.
                int g = ((j + vd) & _vMask) * USize;
                for (int k = 0; k < USize; k++)
                    Mip0[outRow + k] = _source[outRow + ((k + _glass[g + ((k + ud) & _uMask)]) & _uMask)];
            }
            else
            {
                // The source is read at the displaced position and the glass at the undisplaced
                // one.
                int b = ((j + vd) & _vMask) * USize;
                for (int k = 0; k < USize; k++)
                    Mip0[outRow + k] = _source[b + ((k + ud + _glass[outRow + k]) & _uMask)];
            }
        }
        _blitU = ud; _blitV = vd; _blitted = true; Blits++;
    }

    /// 8-bit P8 to 32-bit RGBA through the source palette, alpha opaque.
    public void WriteRgba(ReadOnlySpan<byte> sourcePaletteRgb, Span<byte> rgba)
    {
        // A P8 index reaches 255, so the palette needs 256 × 3 bytes.
        if (sourcePaletteRgb.Length < 768)
            throw new ArgumentException($"IceTexture: source palette {sourcePaletteRgb.Length} bytes < 768");
        if (rgba.Length < Mip0.Length * 4)
            throw new ArgumentException($"IceTexture: RGBA buffer {rgba.Length} < {Mip0.Length * 4}");
        for (int i = 0; i < Mip0.Length; i++)
        {
            int p = Mip0[i] * 3;
            rgba[i * 4    ] = sourcePaletteRgb[p];
            rgba[i * 4 + 1] = sourcePaletteRgb[p + 1];
            rgba[i * 4 + 2] = sourcePaletteRgb[p + 2];
            rgba[i * 4 + 3] = 255;
        }
    }
}
