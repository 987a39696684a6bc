// Stand-in for the UELib library, written for this project: the flag and type enums of Unreal
// Engine 1 packages.
namespace UELib.Flags
{
    /// <summary>
    /// Property flags by name. The values are positions, not bits; UnrealFlags maps each to its
    /// stored CPF_ bit (PropertyFlags.Bit).
    /// </summary>
    public enum PropertyFlag
    {
        Edit = 0,
        Const = 1,
        Input = 2,
        ExportObject = 3,
        OptionalParm = 4,
        Net = 5,
        ConstRef = 6,
        Parm = 7,
        OutParm = 8,
        SkipParm = 9,
        ReturnParm = 10,
        CoerceParm = 11,
        Native = 12,
        Config = 13,
        Localized = 14,
        Travel = 15,
        EditConst = 16,
        Transient = 17,
        GlobalConfig = 18,
        OnDemand = 19,
        New = 20,
        NeedCtorLink = 21,
        /// <summary>Has no bit in Unreal Engine 1 packages, so it is never set.</summary>
        NativeOptional = 22,
    }

    internal static class PropertyFlagBits
    {
        internal static ulong Bit(PropertyFlag f) => f switch
        {
            PropertyFlag.Edit => 0x1,
            PropertyFlag.Const => 0x2,
            PropertyFlag.Input => 0x4,
            PropertyFlag.ExportObject => 0x8,
            PropertyFlag.OptionalParm => 0x10,
            PropertyFlag.Net => 0x20,
            PropertyFlag.ConstRef => 0x40,
            PropertyFlag.Parm => 0x80,
            PropertyFlag.OutParm => 0x100,
            PropertyFlag.SkipParm => 0x200,
            PropertyFlag.ReturnParm => 0x400,
            PropertyFlag.CoerceParm => 0x800,
            PropertyFlag.Native => 0x1000,
            PropertyFlag.Transient => 0x2000,
            PropertyFlag.Config => 0x4000,
            PropertyFlag.Localized => 0x8000,
            PropertyFlag.Travel => 0x10000,
            PropertyFlag.EditConst => 0x20000,
            PropertyFlag.GlobalConfig => 0x40000,
            PropertyFlag.OnDemand => 0x100000,
            PropertyFlag.New => 0x200000,
            PropertyFlag.NeedCtorLink => 0x400000,
            _ => 0,
        };
    }

    /// <summary>Function flags by name; the values are the stored FUNC_ bits.</summary>
    public enum FunctionFlag : ulong
    {
        Final = 0x1,
        Defined = 0x2,
        Iterator = 0x4,
        Latent = 0x8,
        PreOperator = 0x10,
        Singular = 0x20,
        Net = 0x40,
        NetReliable = 0x80,
        Simulated = 0x100,
        Exec = 0x200,
        Native = 0x400,
        Event = 0x800,
        Operator = 0x1000,
        Static = 0x2000,
        NoExport = 0x4000,
        Const = 0x8000,
        Invariant = 0x10000,
    }

    /// <summary>The low 32 bits of the object flags (RF_), as stored.</summary>
    [Flags]
    public enum ObjectFlagsLO : ulong
    {
        Public = 0x4,
    }

    /// <summary>State flags; the values are the stored STATE_ bits.</summary>
    [Flags]
    public enum StateFlags : uint
    {
        Editable = 0x1,
        Auto = 0x2,
        Simulated = 0x4,
    }
}

namespace UELib.Types
{
    /// <summary>Property types, numbered as the type codes of property tags.</summary>
    public enum PropertyType : byte
    {
        None = 0,
        ByteProperty = 1,
        IntProperty = 2,
        BoolProperty = 3,
        FloatProperty = 4,
        ObjectProperty = 5,
        NameProperty = 6,
        StringProperty = 7,
        ClassProperty = 8,
        ArrayProperty = 9,
        StructProperty = 10,
        VectorProperty = 11,
        RotatorProperty = 12,
        StrProperty = 13,
        MapProperty = 14,
        FixedArrayProperty = 15,
    }
}
