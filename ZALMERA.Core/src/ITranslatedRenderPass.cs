/*
 * Declares a render pass with begin, draw and end frame hooks, plus the particles it drew.
 */
using System.Collections.Generic;

namespace ZALMERA.UEScript;

public interface ITranslatedRenderPass
{
    void BeginFrame(UEObject player, UEVector location, UERotator rotation, int sizeX, int sizeY, float viewFov);
    void DrawWorld(UEObject player);
    IReadOnlyList<UEObject> DrawnParticles { get; }
    void EndFrame();
}
