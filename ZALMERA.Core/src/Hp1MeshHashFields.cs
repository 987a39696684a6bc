/*
 * Holds a mesh's bounds, scale, origin and rotation components as read-only values set once by the
 * constructor. These are the same set HashBoxes.Mesh takes as its first seven inputs.
 */
namespace ZALMERA.UEScript;

public sealed class Hp1MeshHashFields
{
    public UEVector BoundMin { get; }

    public UEVector BoundMax { get; }

    public UEVector Scale { get; }

    public UEVector Origin { get; }

    public int RotPitch { get; }

    public int RotYaw { get; }

    public int RotRoll { get; }

    public Hp1MeshHashFields(
        UEVector BoundMin,
        UEVector BoundMax,
        UEVector Scale,
        UEVector Origin,
        int RotPitch,
        int RotYaw,
        int RotRoll)
    {
        this.BoundMin = BoundMin;
        this.BoundMax = BoundMax;
        this.Scale = Scale;
        this.Origin = Origin;
        this.RotPitch = RotPitch;
        this.RotYaw = RotYaw;
        this.RotRoll = RotRoll;
    }

    /// <summary>
    /// Prints every field in a record-like form; the doubled braces produce literal braces.
    /// </summary>
    public override string ToString()
    {
        return $"Hp1MeshHashFields {{ BoundMin = {BoundMin}, BoundMax = {BoundMax}, " +
            $"Scale = {Scale}, Origin = {Origin}, RotPitch = {RotPitch}, " +
            $"RotYaw = {RotYaw}, RotRoll = {RotRoll} }}";
    }
}
