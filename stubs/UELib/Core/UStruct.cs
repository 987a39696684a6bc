// Stand-in for the UELib library, written for this project: the script objects (fields,
// structs, states, classes, functions, enums, constants and properties) of Unreal Engine 1
// packages.
using UELib.Flags;
using UELib.Types;

namespace UELib.Core
{
    public class UField : UObject
    {
        internal UField SuperField;
        internal UField NextField;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            SuperField = r.Object() as UField;
            NextField = r.Object() as UField;
        }
    }

    public partial class UStruct : UField
    {
        internal UField Children;

        /// <summary>The parent struct (class, state or struct); null for import placeholders.</summary>
        public UStruct Super => SuperField as UStruct;

        /// <summary>The bytecode; null when the struct has none.</summary>
        public UByteCodeDecompiler ByteCodeManager { get; private set; }

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            // The script text reference is read and then dropped, so this stub keeps no script
            // source, unlike UELib, whose UStruct keeps it as ScriptText.
            r.Index(); // the script text
            Children = r.Object() as UField;
            r.Name(); // the friendly name
            r.Int32(); // the line
            r.Int32(); // the text position
            int scriptSize = r.Int32();
            if (scriptSize > 0)
            {
                ByteCodeManager = new UByteCodeDecompiler(this);
                ByteCodeManager.Read(r, scriptSize);
            }
        }

        /// <summary>This struct's own fields of type T, in the stored Children→Next order.</summary>
        public IEnumerable<T> EnumerateFields<T>() where T : UField
        {
            BeginDeserializing();
            for (var f = Children; f != null; f = f.NextField)
            {
                f.BeginDeserializing();
                if (f is T t)
                    yield return t;
            }
        }
    }

    public class UState : UStruct
    {
        public ulong ProbeMask { get; private set; }
        public ulong IgnoreMask { get; private set; }
        /// <summary>The in-memory offset of the label table, -1 when there is none.</summary>
        public int LabelTableOffset { get; private set; } = -1;
        public uint StateFlags { get; private set; }

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            ProbeMask = r.UInt64();
            IgnoreMask = r.UInt64();
            ushort label = r.UInt16();
            LabelTableOffset = label == 0xFFFF ? -1 : label;
            StateFlags = r.UInt32();
        }
    }

    public class UClass : UState
    {
        /// <summary>The raw CLASS_ bits.</summary>
        public uint ClassFlags { get; private set; }
        public UName ConfigName { get; private set; }

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            ClassFlags = r.UInt32();
            r.Guid(); // the class GUID
            int deps = r.Index();
            for (int i = 0; i < deps; i++)
            {
                r.Index(); // the class
                r.Int32(); // deep
                r.UInt32(); // the script text CRC
            }
            int imports = r.Index();
            for (int i = 0; i < imports; i++)
                r.Index();
            if (r.Version >= 62)
            {
                r.Index(); // the class within
                ConfigName = r.Name();
            }
            // The class defaults.
            Properties = UDefaultPropertiesCollection.Read(r, this);
        }
    }

    public class UFunction : UStruct
    {
        private uint _flags;

        /// <summary>The native function index (iNative), 0 for none.</summary>
        public int NativeToken { get; private set; }
        public UnrealFlags<FunctionFlag> FunctionFlags => new(_flags, f => (ulong)f);

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            if (r.Version <= 63)
                r.UInt16(); // the parameters' size
            NativeToken = r.UInt16();
            if (r.Version <= 63)
                r.Byte(); // the parameter count
            r.Byte(); // the operator precedence
            if (r.Version <= 63)
                r.UInt16(); // the return value's offset
            _flags = r.UInt32();
            if ((_flags & (uint)FunctionFlag.Net) != 0)
                r.UInt16(); // the replication offset
            if (NativeToken > 0)
                UnrealLoader.NoteNative(this);
        }
    }

    public class UEnum : UField
    {
        /// <summary>The enum's tags; empty on import placeholders.</summary>
        public UArray<UName> Names { get; } = new();

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            int n = r.Index();
            for (int i = 0; i < n; i++)
                Names.Add(r.Name());
        }
    }

    public class UConst : UField
    {
        /// <summary>
        /// The constant's value string is read only to move past it, and no member holds it, unlike
        /// UELib, whose UConst exposes it as Value.
        /// </summary>
        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            r.String(); // the value
        }
    }

    public class UProperty : UField
    {
        private uint _flags;

        public int ArrayDim { get; private set; }
        /// <summary>The raw CPF_ bits, tested by name through HasFlag.</summary>
        public UnrealFlags<PropertyFlag> PropertyFlags => new(_flags, PropertyFlagBits.Bit);
        public UName CategoryName { get; private set; }
        public virtual PropertyType Type => PropertyType.None;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            ArrayDim = r.Int32();
            _flags = r.UInt32();
            CategoryName = r.Name();
            // The replication offset is read and thrown away, so this stub's UProperty has no
            // member for it, unlike UELib, which keeps it as RepOffset.
            if ((_flags & 0x20) != 0) // CPF_Net
                r.UInt16(); // the replication offset
        }
    }

    public class UByteProperty : UProperty
    {
        public UEnum Enum { get; private set; }
        public override PropertyType Type => PropertyType.ByteProperty;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            Enum = r.Object() as UEnum;
        }
    }

    public class UIntProperty : UProperty
    {
        public override PropertyType Type => PropertyType.IntProperty;
    }

    public class UBoolProperty : UProperty
    {
        public override PropertyType Type => PropertyType.BoolProperty;
    }

    public class UFloatProperty : UProperty
    {
        public override PropertyType Type => PropertyType.FloatProperty;
    }

    public class UNameProperty : UProperty
    {
        public override PropertyType Type => PropertyType.NameProperty;
    }

    public class UStrProperty : UProperty
    {
        public override PropertyType Type => PropertyType.StrProperty;
    }

    /// <summary>The fixed-length string property of early packages.</summary>
    public class UStringProperty : UProperty
    {
        public override PropertyType Type => PropertyType.StringProperty;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            r.Int32(); // the size
        }
    }

    public class UObjectProperty : UProperty
    {
        /// <summary>The property's class.</summary>
        public UObject Object { get; private set; }
        public override PropertyType Type => PropertyType.ObjectProperty;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            Object = r.Object();
        }
    }

    public class UClassProperty : UObjectProperty
    {
        public UClass MetaClass { get; private set; }
        public override PropertyType Type => PropertyType.ClassProperty;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            MetaClass = r.Object() as UClass;
        }
    }

    public class UStructProperty : UProperty
    {
        public UStruct Struct { get; private set; }
        public override PropertyType Type => PropertyType.StructProperty;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            Struct = r.Object() as UStruct;
        }
    }

    public class UArrayProperty : UProperty
    {
        public UProperty InnerProperty { get; private set; }
        public override PropertyType Type => PropertyType.ArrayProperty;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            InnerProperty = r.Object() as UProperty;
        }
    }

    public class UFixedArrayProperty : UProperty
    {
        public override PropertyType Type => PropertyType.FixedArrayProperty;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            r.Index(); // the inner property
            r.Int32(); // the count
        }
    }

    public class UMapProperty : UProperty
    {
        public override PropertyType Type => PropertyType.MapProperty;

        internal override void Deserialize(PackageReader r)
        {
            base.Deserialize(r);
            r.Index(); // the key property
            r.Index(); // the value property
        }
    }
}
