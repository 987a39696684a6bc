// The client texture LOD model as pure functions: which detail setting applies to a LOD set,
// which mip a lock starts at, and which mip the render device can actually take.
namespace ZALMERA.UEScript;

using System;

public static class UETextureLod
{
    /// <summary>
    /// Valid LOD sets are 0 to 7.
    /// </summary>
    public const int LodSetCount = 8;
    public const int LodSetWorld = 1;
    public const int LodSetSkin = 2;
    public const int MaxLod = 3;
    public const int RenDevMaxTextureSize = 256;

    /// <summary>Detail setting names; the index is the LOD level.</summary>
    public static readonly string[] DetailNames = ["High", "Medium", "Low", "Ultra Low"];

    /// <summary>
    /// Only the leading token is matched, ignoring case. "medium" gives 1, a quoted "Ultra Low"
    /// gives 3, and unquoted Ultra Low reads just "Ultra" and fails.
    /// </summary>
    public static bool TryParseDetail(string raw, out int level)
    {
        level = 0;
        var token = raw == null ? null : ReadToken(raw);
        if (token == null)
            return false;
        for (int i = 0; i < DetailNames.Length; i++)
        {
            if (string.Equals(DetailNames[i], token, StringComparison.OrdinalIgnoreCase))
            {
                level = i;
                return true;
            }
        }
        return false;
    }

    /// <summary>A missing value means level 0; an unknown one keeps the previous level and is flagged.</summary>
    public static int Resolve(string raw, int previous, out bool rejected)
    {
        rejected = false;
        if (raw == null)
            return 0;
        if (TryParseDetail(raw, out var level))
            return level;
        rejected = true;
        return previous;
    }

    // A quoted string, a single non-word character, or a run of letters, digits, '_' and '-'.
    private static string ReadToken(string s)
    {
        // '_' and '-' can continue a word but not start one, so "-x" yields "-".
        static bool IsWord(char ch) => (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9');

        if (s.Length == 0)
            return null;
        var first = s[0];
        if (first == '"')
        {
            var close = s.IndexOf('"', 1);
            // An unclosed quote gives no token, so parsing fails.
            return close >= 0 ? s[1..close] : null;
        }
        if (!IsWord(first))
            return first.ToString();
        int end = 0;
        while (end < s.Length && (IsWord(s[end]) || s[end] == '_' || s[end] == '-'))
            end++;
        return s[..end];
    }

    public static int ClientLodSet(int lodSet, int textureDetail, int skinDetail)
    {
        // The uint cast makes negative sets fail the same bound.
        if ((uint)lodSet >= LodSetCount)
            throw new ArgumentOutOfRangeException(nameof(lodSet), $"LODSet {lodSet} outside TextureLODSet[{LodSetCount}]: shipped would read a UClient field past the array");
        // Every set other than World and Skin uses level 0.
        return lodSet switch
        {
            LodSetSkin => skinDetail,
            LodSetWorld => textureDetail,
            _ => 0,
        };
    }

    /// <summary>A request of -1 takes the client's setting for the LOD set, raised to the recommended LOD;
    /// the result is capped by the last mip and by <see cref="MaxLod"/>.</summary>
    public static int LockFirstMip(int requestedLod, int lodSet, int mipCount, int textureDetail, int skinDetail, int recommendedLod = 0)
    {
        int lod = requestedLod;
        if (lod == -1)
            lod = Math.Max(ClientLodSet(lodSet, textureDetail, skinDetail), recommendedLod);
        int top = Math.Min(mipCount - 1, MaxLod);
        return Math.Min(lod, top);
    }

    /// <summary>Skips mips until both sides fit the render device's maximum texture size.</summary>
    public static int RenDevFirstMip(int lockMip, int width, int height, int mipCount)
    {
        int mip = lockMip;
        // 1024x512 from mip 0 steps to mip 2 (256x128). It throws if no mip fits.
        while ((width >> mip) > RenDevMaxTextureSize || (height >> mip) > RenDevMaxTextureSize)
        {
            if (++mip >= mipCount)
                throw new InvalidOperationException($"texture {width}x{height}: none of the {mipCount} mips fits in {RenDevMaxTextureSize} (shipped — GError)");
        }
        return mip;
    }

    public static int MeshSkinRequest(int lodSet, int textureDetail, int skinDetail, int recommendedLod = 0)
        => Math.Min(Math.Max(textureDetail - 1, recommendedLod), ClientLodSet(lodSet, textureDetail, skinDetail));
}
