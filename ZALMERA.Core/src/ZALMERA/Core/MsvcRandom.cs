using System;

namespace ZALMERA.Core;

// MSVC's rand() and the float draw built on it:
//
//     rand():  state = state * 214013 + 2531011   // unsigned, mod 2^32 -- MSVC's LCG
//              return (state >> 16) & 0x7FFF      // 0..32767
//     frand(): return rand() * (1.0f / 32768.0f)

public sealed class MsvcRandom
{
    uint _state;
    /// <summary>
    /// The seed is stored as-is. The first draw steps it before returning anything, so the seed is
    /// never returned.
    /// </summary>
    public MsvcRandom(uint seed) { _state = seed; }

    // Seconds since the Unix epoch, truncated to 32 bits.
    public static uint UnixTimeSeed() =>
        unchecked((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    public void Seed(uint seed) { _state = seed; }

    /// <summary>
    /// Number of raw draws since construction — {i}not{/i} the PRNG state.
    /// </summary>
    public long Draws { get; private set; }

    internal uint StateForTest => _state;

    public int NextInt15()
    {
        // All float draws go through here, so each one adds exactly one to Draws.
        Draws++;
        // One LCG step per call, wrapping mod 2^32.
        _state = unchecked(_state * 214013u + 2531011u);
        // Bits 16 to 30 of the state give 0 to 32767.
        return (int)((_state >> 16) & 0x7FFF);
    }

    /// <summary>
    /// The largest result is 32767/32768, about 0.99997, so it never reaches 1.
    /// </summary>
    public float NextFloat01() => NextInt15() * FrandScale;

    /// <summary>
    /// frand() held at x87 width: rand15() * <see cref="FrandScale"/>, rounded to
    /// 24-bit precision when <paramref name="pc24"/> is set and to 64-bit otherwise.
    /// </summary>
    public X87Ext NextFrandSt0(bool pc24)
    {
        var f = X87Ext.From(NextInt15()) * X87Ext.From(FrandScale);
        return pc24 ? X87Ext.Round24(f) : X87Ext.Round64(f);
    }

    public float NextFrandRangePc24(float min, float max)
    {
        float draw = NextFloat01();
        float range = max - min;
        return draw * range + min;
    }

    public float NextRandRange(float min, float max, bool pc24)
    {
        X87Ext R(X87Ext v) => pc24 ? X87Ext.Round24(v) : X87Ext.Round64(v);
        int draw = NextInt15();
        var range = R(X87Ext.From(max) - X87Ext.From(min));
        // The order is part of the result: draw * range first, then the scale, then min, with each
        // step rounded separately.
        var value = R(R(R(X87Ext.From(draw) * range) * X87Ext.From(FrandScale)) + X87Ext.From(min));
        return value.ToFloat();
    }

    // Scale from a 15-bit draw to [0, 1).
    public static readonly float FrandScale = 1.0f / 32768.0f;
}
