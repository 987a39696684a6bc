using System.Buffers.Binary;

namespace ZALMERA.UEScript;

/// A lagged random-number ring of little-endian dwords.
///
/// `Seed` fills the ring from a caller-supplied generator; `Set` restores a saved ring and index.
/// The index advances four bytes at a time and is masked with `0xfc`.
public sealed class FractalRandom
{
    public readonly byte[] Ring = new byte[512];
    public int Index;
    public bool Seeded;

    public static readonly FractalRandom Shared = new FractalRandom();

    /// Fills the ring with the low byte of each value from `appRand`.
    public void Seed(Func<int> appRand)
    {
        // Only the low byte of each value is kept.
        for (int i = 0; i < 512; i++) Ring[i] = (byte)appRand();
        Index = 0;
        Seeded = true;
    }

    public void Set(ReadOnlySpan<byte> ring, int index)
    {
        ring.CopyTo(Ring);
        // Bytes past the given span keep their old values, and a span longer than 512 bytes
        // throws. The index becomes a multiple of 4 in 0..252.
        Index = index & 0xfc;
        Seeded = true;
    }

    public uint Next()
    {
        int i = Index;
        // Example: i = 200 reads the dword at 328 & 0xfc = 72 and xors it into slot 204.
        Index = (Index + 4) & 0xfc;

        // The dword 128 bytes past the current slot is the result; it is also xor'd into the
        // slot the index now points at.
        uint a = BinaryPrimitives.ReadUInt32LittleEndian(Ring.AsSpan((i + 128) & 0xfc, 4));
        var slot = Ring.AsSpan(Index, 4);
        BinaryPrimitives.WriteUInt32LittleEndian(slot, BinaryPrimitives.ReadUInt32LittleEndian(slot) ^ a);
        return a;
    }
}
