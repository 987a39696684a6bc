using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Picks the collision primitive an actor uses: brushes first, then the actor's
/// collide type (triangle mesh, true cylinder or box), falling back to the plain cylinder.
/// </summary>
public static class UEPrimitive
{
    /// <summary>
    /// Brushes win over CollideType. Type 3 gives a mesh when the Mesh property is a resource,
    /// otherwise a brush when a Brush model is set, otherwise falls through. 1 and 2 give oriented
    /// cylinder and box, and anything else gives a cylinder.
    /// </summary>
    public static UEPrimitiveKind Resolve(UEObject actor)
    {
        if (UEBlocking.IsBrush(actor))
            return UEPrimitiveKind.Brush;
        int collideType = UEInterpreter.ToInt(actor.GetProp(PK.CollideType));
        if (collideType == 3)
        {
            if (actor.GetProp(PK.Mesh) is UEResourceRef)
                return UEPrimitiveKind.Mesh;
            if (actor.GetProp(PK.Brush) != null)
                return UEPrimitiveKind.Brush;
        }

        if (collideType == 1)
            return UEPrimitiveKind.OrientedCylinder;
        if (collideType == 2)
            return UEPrimitiveKind.Box;
        return UEPrimitiveKind.Cylinder;
    }
}
