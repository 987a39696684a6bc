/*
 * Carries a texture's footstep sound byte and PolyFlags bitmask, both fixed at construction.
 */
namespace ZALMERA.UEScript;

public sealed class UETextureFacts
{
    public readonly byte FootstepSound;
    public readonly int PolyFlags;

    public UETextureFacts(byte footstepSound, int polyFlags)
    {
        FootstepSound = footstepSound;
        PolyFlags = polyFlags;
    }
}
