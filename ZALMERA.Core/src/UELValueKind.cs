/*
 * Describes an assignable location tagged by a kind, carrying a name, layout slot, target object,
 * list and integer index, and parent reference.
 */
namespace ZALMERA.UEScript;
public enum UELValueKind
{
    Invalid,
    Local,
    Instance,
    ArrayIndex,
    StructMember,
}
public struct UELValueRef
{
    public UELValueKind Kind;
    public string? Name;
    public UEPropLayout? SlotLayout;
    public int Slot;
    public UEObject Target;
    public System.Collections.IList? ListTarget;
    public int IntIndex;
    public object? ParentRef;
}
