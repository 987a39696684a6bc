/*
 * Immutable bone record: name, parent index and child count come from the constructor, while the
 * other members are set only in an object initializer.
 */
namespace ZALMERA.UEScript;

/// <summary>Bone info stored in the skeletal mesh.</summary>
public sealed record Hp1Bone(
    string Name, int ParentIndex, int NumChildren)
{
    /// <summary>
    /// Record equality compares these init members as well as the positional ones.
    /// </summary>
    public float OrientX { get; init; }
    public float OrientY { get; init; }
    public float OrientZ { get; init; }
    public float OrientW { get; init; }
    public UEVector Position { get; init; }
    public float Length { get; init; }
    public UEVector Scale { get; init; }
    public uint Flags { get; init; }
}
