/*
 * Decides mutual blocking from actor properties read through GetProp. IsBlockedBy checks the level
 * first, then whether either side is a brush. Otherwise both actors must block each other through
 * the bBlockPlayers or bBlockActors flag, picked by the other actor's kind.
 */
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Decides whether two actors block each other, after <c>UActor::IsBlockedBy</c>:
/// the level and brushes block by <c>bCollideWorld</c>, other actors by their
/// player/actor blocking flags.
/// </summary>
public static class UEBlocking
{
    /// <summary>
    /// Projectiles use the player flag against other actors, but UsesPlayerBlockingVsBrush leaves
    /// them out, so against a brush they use bBlockActors.
    /// </summary>
    public static bool UsesPlayerBlocking(UEObject actor)
    {
        return actor != null && (UEInterpreter.ClassIsA(actor.Class, "PlayerPawn") && actor.GetProp(PK.Player) != null
            || UEInterpreter.ClassIsA(actor.Class, "Projectile"));
    }

    private static bool UsesPlayerBlockingVsBrush(UEObject actor) =>
        actor != null && UEInterpreter.ClassIsA(actor.Class, "PlayerPawn") && actor.GetProp(PK.Player) != null;

    public static bool IsBrush(UEObject actor) =>
        actor.GetProp(PK.Brush) != null && UEInterpreter.ClassIsA(actor.Class, "Brush");

    private static bool Flag(UEObject actor, bool playerish) =>
        UEInterpreter.ToBool(actor.GetProp(playerish ? "bBlockPlayers" : "bBlockActors"));

    public static bool IsBlockedBy(UEObject actor, UEObject other, UEObject levelInfo)
    {
        if (actor == null || other == null)
            return false;
        // The actor's own Level property takes precedence; levelInfo is used only when that
        // property is null or not a UEObject.
        var level = actor.GetProp(PK.Level) as UEObject ?? levelInfo;
        if (ReferenceEquals(other, level))
            return UEInterpreter.ToBool(actor.GetProp(PK.bCollideWorld));
        bool otherBrush = IsBrush(other);
        bool actorBrush = IsBrush(actor);
        if (otherBrush)
        {
            if (!UEInterpreter.ToBool(actor.GetProp(PK.bCollideWorld)))
                return false;
            return Flag(other, UsesPlayerBlockingVsBrush(actor));
        }

        if (actorBrush)
        {
            if (!UEInterpreter.ToBool(other.GetProp(PK.bCollideWorld)))
                return false;
            return Flag(actor, UsesPlayerBlockingVsBrush(other));
        }

        // Both directions must pass: other must block actor's kind, and actor must block other's
        // kind.
        if (!Flag(other, UsesPlayerBlocking(actor)))
            return false;
        return Flag(actor, UsesPlayerBlocking(other));
    }
}
