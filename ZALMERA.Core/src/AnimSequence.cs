using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>One AnimSet sequence row: the clip's frame range, playback rate, notifies, and its decompressed move buffer.
/// <para>Records are index-matched to the AnimSet's <c>Sequences</c> array; rows without a move buffer carry <c>Movement = null</c>.</para></summary>
public sealed record Hp1AnimSequence(
    string Name,
    string Group,
    int StartFrame,
    int NumFrames,
    float Rate,
    Hp1AnimNotify[] Notifies,
    Hp1AnimMove? Movement)
{
    /// <summary>Record position within the AnimSet's sequence array; -1 when not assigned.</summary>
    public int Index { get; init; } = -1;
}
/// <summary>A named animation notify: a time-stamped call to a script function by name.</summary>
public sealed record Hp1AnimNotify(float Time, string Function);
/// <summary>One skeleton bone as authored in the move buffer header: its name, flags and parent bone index.</summary>
public sealed record Hp1AnimBone(string Name, uint Flags, int ParentIndex);
/// <summary>One decompressed animation move buffer: root speed, track duration, start bone, flags, the per-bone index remap,
/// the per-bone tracks and the reference bones.</summary>
public sealed record Hp1AnimMove(
    UEVector RootSpeed,
    float TrackTime,
    uint StartBone,
    uint Flags,
    uint[] BoneIndices,
    Hp1AnimTrack[] Tracks,
    Hp1AnimBone[] RefBones);
/// <summary>One animated bone's compressed track: quantized quaternion keys (3 signed shorts each; w reconstructed as sqrt(1 - x² - y² - z²)),
/// quantized position keys (3 shorts each, dequantized with <see cref="PositionScale"/>), per-key time bytes and the time scale.</summary>
public sealed record Hp1AnimTrack(
    uint Flags,
    short[] QuaternionKeys,
    short[] PositionKeys,
    byte[] KeyTimes,
    float PositionScale,
    float TimeScale)
{
    /// <summary>Dequantize factor applied to a quaternion key before the sine.</summary>
    public const float QuatKeyScale = 4.7938363e-05f;

    /// <summary>
    /// Each precision mode keeps its own cache, because the two modes compute w differently and a
    /// single cache would return keys decoded under whichever mode ran first.
    /// </summary>
    private float[]? _decoded, _decoded24;

    /// <summary>Quaternion key count (3 shorts per key).</summary>
    public int QuaternionCount => QuaternionKeys.Length / 3;

    /// <summary>Position key count (3 shorts per key).</summary>
    public int PositionCount => PositionKeys.Length / 3;

    /// <summary>w² = 1 − x² − y² − z², evaluated in x87 extended precision with a round after each subtraction.
    /// Non-positive results clamp to 0; non-finite inputs are evaluated in double, where NaN passes through.</summary>
    public static double QuatWSquare(float x, float y, float z)
    {
        var xe = X87Ext.From(x);
        var ye = X87Ext.From(y);
        var ze = X87Ext.From(z);
        static X87Ext R(X87Ext v) => X87Ext.Round64(v);

        // Only finite inputs take the extended-precision path. In double, an infinite input drives
        // the sum to negative infinity and clamps to 0, while NaN is returned as is.
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
        {
            double finite = 1.0 - (double)x * x - (double)y * y - (double)z * z;
            return finite > 0.0 || double.IsNaN(finite) ? finite : 0.0;
        }

        // Each subtraction is rounded but the products are not, so evaluating this in plain double
        // gives slightly different bits.
        var e = R(R(R(X87Ext.From(1) - xe * xe) - ye * ye) - ze * ze);
        // Zero and negative results both return 0, which keeps the later square root real.
        return e.Sign > 0 ? e.ToDouble() : 0.0;
    }

    /// <summary>Decodes quaternion key <paramref name="key"/>. All keys are decoded once and cached, with a separate cache
    /// for the fast-math window.</summary>
    public void DecodeQuaternion(int key, out float x, out float y, out float z, out float w)
    {
        float[] q;
        // The mode flag is read on every call, so the same key can decode differently inside and
        // outside the fast-math window.
        if (!UEWorldFrameProducer.FastMathWindow)
            q = _decoded ??= DecodeAll(QuaternionKeys);
        else
            q = _decoded24 ??= DecodeAll24(QuaternionKeys);
        // A checked multiply makes an oversized key throw instead of wrapping to another valid
        // offset.
        int b = checked(key * 4);
        x = q[b];
        y = q[b + 1];
        z = q[b + 2];
        w = q[b + 3];
    }

    /// <summary>Decodes every key: x/y/z are the x87 sine of the dequantized key rounded to single precision,
    /// w is <c>sqrt(</c><see cref="QuatWSquare"/><c>)</c>.</summary>
    private static float[] DecodeAll(short[] keys)
    {
        // Leftover shorts that don't fill a key are ignored: 7 shorts give 2 keys and 8 floats.
        var o = new float[keys.Length / 3 * 4];
        int i = 0, j = 0;
        while (i + 2 < keys.Length)
        {
            // The key is scaled in double before the sine, whereas the fast-math path scales in
            // single precision first. Key 32767 gives about 1.5708, with a sine near 1.
            float qx = UEX87Transcendental.Fsin(X87Ext.From(keys[i] * 4.79383634228725e-05)).ToFloat();
            float qy = UEX87Transcendental.Fsin(X87Ext.From(keys[i + 1] * 4.79383634228725e-05)).ToFloat();
            float qz = UEX87Transcendental.Fsin(X87Ext.From(keys[i + 2] * 4.79383634228725e-05)).ToFloat();
            double ws = QuatWSquare(qx, qy, qz);
            o[j] = qx;
            o[j + 1] = qy;
            o[j + 2] = qz;
            o[j + 3] = (float)Math.Sqrt(ws);
            i += 3;
            j += 4;
        }

        return o;
    }

    // Fast-math window: the same sines, with w computed entirely in single precision.
    private static float[] DecodeAll24(short[] keys)
    {
        var o = new float[keys.Length / 3 * 4];
        int i = 0, j = 0;
        while (i + 2 < keys.Length)
        {
            float qx = UEX87Transcendental.Fsin(X87Ext.From(keys[i] * QuatKeyScale)).ToFloat();
            float qy = UEX87Transcendental.Fsin(X87Ext.From(keys[i + 1] * QuatKeyScale)).ToFloat();
            float qz = UEX87Transcendental.Fsin(X87Ext.From(keys[i + 2] * QuatKeyScale)).ToFloat();
            float ws = 1f - qx * qx - qy * qy - qz * qz;
            // Non-positive values clamp to 0 but NaN is kept, as in the non-finite branch of
            // QuatWSquare.
            if (!(ws > 0f) && !float.IsNaN(ws))
                ws = 0f;
            o[j] = qx;
            o[j + 1] = qy;
            o[j + 2] = qz;
            o[j + 3] = MathF.Sqrt(ws);
            i += 3;
            j += 4;
        }

        return o;
    }

    /// <summary>Decodes position key <paramref name="key"/>: each coordinate is <c>key * PositionScale / 32767</c>.</summary>
    public UEVector DecodePosition(int key)
    {
        int i = checked(key * 3);
        bool pc24 = UEWorldFrameProducer.FastMathWindow;
        return new(
            DecodeCoord(PositionKeys[i], PositionScale, pc24),
            DecodeCoord(PositionKeys[i + 1], PositionScale, pc24),
            DecodeCoord(PositionKeys[i + 2], PositionScale, pc24));
    }

    internal static float DecodeCoord(short key, float positionScale, bool pc24)
    {
        // Fast-math window or non-finite scale: plain single-precision multiply; otherwise x87 extended precision with one final round.
        if (pc24 || !float.IsFinite(positionScale))
            return key * (positionScale * 3.051851e-05f);
        return X87Ext.Round64(X87Ext.From((int)key) * (X87Ext.From(positionScale) * X87Ext.From(3.051851e-05f))).ToFloat();
    }
}
