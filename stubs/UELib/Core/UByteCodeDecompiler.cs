// Stand-in for the UELib library, written for this project: the Unreal Engine 1 script bytecode,
// decoded into one token per expression token, with positions in the engine's in-memory offsets.
using System.Text;

namespace UELib.Core
{
    public partial class UStruct
    {
        /// <summary>Decodes a struct's bytecode into a flat, pre-order token list.</summary>
        public sealed class UByteCodeDecompiler
        {
            private readonly List<Token> _tokens = new();

            internal UByteCodeDecompiler(UStruct container) => Container = container;

            public UStruct Container { get; }

            /// <summary>The in-memory size of the script.</summary>
            public int ScriptSize { get; private set; }

            /// <summary>Every token in stored order; each is followed by its operand tokens.</summary>
            public List<Token> DeserializedTokens => _tokens;

            // Reads tokens until the in-memory offset reaches the script size. On disk, object
            // and name references are compact indices; in memory they take 4 bytes each.
            internal void Read(PackageReader r, int scriptSize)
            {
                ScriptSize = scriptSize;
                var ctx = new ReadContext { R = r, Tokens = _tokens };
                while (ctx.Mem < scriptSize)
                    ReadToken(ctx);
                if (ctx.Mem != scriptSize)
                    throw new InvalidDataException($"bytecode of {Container.GetPath()} ends at {ctx.Mem}, not at {scriptSize}");
            }

            internal sealed class ReadContext
            {
                public PackageReader R;
                public List<Token> Tokens;
                public int Mem;

                public byte Byte() { Mem += 1; return R.Byte(); }
                public int Word() { Mem += 2; return R.UInt16(); }
                public int Int() { Mem += 4; return R.Int32(); }
                public float Float() { Mem += 4; return R.Single(); }
                public UObject Object() { Mem += 4; return R.Object(); }
                public UName Name() { Mem += 4; return R.Name(); }
            }

            private static Token ReadToken(ReadContext c)
            {
                int pos = c.Mem;
                byte op = c.Byte();
                Token t = Create(op);
                t.OpCode = op;
                t.Position = pos;
                t.Index = c.Tokens.Count;
                c.Tokens.Add(t);
                t.ReadOperands(c);
                t.Size = c.Mem - pos;
                t.EndIndex = c.Tokens.Count;
                return t;
            }

            private static Token Create(byte op)
            {
                if (op >= 0x60)
                    return new NativeFunctionToken();
                if (op >= 0x39)
                    return new ConversionToken();
                return op switch
                {
                    0x00 => new LocalVariableToken(),
                    0x01 => new InstanceVariableToken(),
                    0x02 => new DefaultVariableToken(),
                    0x04 => new ReturnToken(),
                    0x05 => new SwitchToken(),
                    0x06 => new JumpToken(),
                    0x07 => new JumpIfNotToken(),
                    0x08 => new StopToken(),
                    0x09 => new AssertToken(),
                    0x0A => new CaseToken(),
                    0x0B => new NothingToken(),
                    0x0C => new LabelTableToken(),
                    0x0D => new GotoLabelToken(),
                    0x0E => new EatStringToken(),
                    0x0F => new LetToken(),
                    0x10 => new DynamicArrayElementToken(),
                    0x11 => new NewToken(),
                    0x12 => new ClassContextToken(),
                    0x13 => new MetaCastToken(),
                    0x14 => new LetBoolToken(),
                    0x16 => new EndFunctionParmsToken(),
                    0x17 => new SelfToken(),
                    0x18 => new SkipToken(),
                    0x19 => new ContextToken(),
                    0x1A => new ArrayElementToken(),
                    0x1B => new VirtualFunctionToken(),
                    0x1C => new FinalFunctionToken(),
                    0x1D => new IntConstToken(),
                    0x1E => new FloatConstToken(),
                    0x1F => new StringConstToken(),
                    0x20 => new ObjectConstToken(),
                    0x21 => new NameConstToken(),
                    0x22 => new RotationConstToken(),
                    0x23 => new VectorConstToken(),
                    0x24 => new ByteConstToken(),
                    0x25 => new IntZeroToken(),
                    0x26 => new IntOneToken(),
                    0x27 => new TrueToken(),
                    0x28 => new FalseToken(),
                    0x29 => new NativeParameterToken(),
                    0x2A => new NoObjectToken(),
                    0x2C => new IntConstByteToken(),
                    0x2D => new BoolVariableToken(),
                    0x2E => new DynamicCastToken(),
                    0x2F => new IteratorToken(),
                    0x30 => new IteratorPopToken(),
                    0x31 => new IteratorNextToken(),
                    0x32 => new StructCmpEqToken(),
                    0x33 => new StructCmpNeToken(),
                    0x34 => new UniStringConstToken(),
                    0x36 => new StructMemberToken(),
                    0x38 => new GlobalFunctionToken(),
                    _ => throw new InvalidDataException($"unknown bytecode token 0x{op:X2}"),
                };
            }

            /// <summary>One expression token.</summary>
            public abstract class Token
            {
                /// <summary>The raw opcode byte (for natives, the first byte).</summary>
                public byte OpCode;
                /// <summary>The in-memory offset of the opcode.</summary>
                public int Position;
                /// <summary>The in-memory size of the token with all its operand tokens.</summary>
                public int Size;
                /// <summary>This token's index in the token list.</summary>
                public int Index;
                /// <summary>The index of the first token after this token's operands.</summary>
                public int EndIndex;

                internal virtual void ReadOperands(ReadContext c) { }

                public override string ToString() => GetType().Name + "@" + Position;
            }

            // Tokens with one operand expression.
            public abstract class UnaryToken : Token
            {
                internal override void ReadOperands(ReadContext c) => ReadToken(c);
            }

            // Tokens with two operand expressions.
            public abstract class BinaryToken : Token
            {
                internal override void ReadOperands(ReadContext c)
                {
                    ReadToken(c);
                    ReadToken(c);
                }
            }

            // Calls: arguments up to and including EndFunctionParms.
            public abstract class FunctionToken : Token
            {
                internal void ReadArguments(ReadContext c)
                {
                    while (ReadToken(c) is not EndFunctionParmsToken) { }
                }
            }

            public abstract class VariableToken : Token
            {
                /// <summary>The referenced property.</summary>
                public UObject Object;
                public UProperty Property => Object as UProperty;

                internal override void ReadOperands(ReadContext c) => Object = c.Object();
            }

            public sealed class LocalVariableToken : VariableToken { }
            public sealed class InstanceVariableToken : VariableToken { }
            public sealed class DefaultVariableToken : VariableToken { }
            public sealed class NativeParameterToken : VariableToken { }

            public sealed class BoolVariableToken : UnaryToken { }
            public sealed class ReturnToken : UnaryToken { }
            public sealed class GotoLabelToken : UnaryToken { }
            public sealed class EatStringToken : UnaryToken { }

            public sealed class SwitchToken : Token
            {
                public byte PropertySize;

                internal override void ReadOperands(ReadContext c)
                {
                    PropertySize = c.Byte();
                    ReadToken(c);
                }
            }

            public sealed class JumpToken : Token
            {
                public int CodeOffset;

                internal override void ReadOperands(ReadContext c) => CodeOffset = c.Word();
            }

            public sealed class JumpIfNotToken : Token
            {
                public int CodeOffset;

                internal override void ReadOperands(ReadContext c)
                {
                    CodeOffset = c.Word();
                    ReadToken(c);
                }
            }

            public sealed class AssertToken : Token
            {
                public int Line;

                internal override void ReadOperands(ReadContext c)
                {
                    Line = c.Word();
                    ReadToken(c);
                }
            }

            public sealed class CaseToken : Token
            {
                /// <summary>The offset of the next case.</summary>
                public int CodeOffset;
                /// <summary>The default case: no value follows.</summary>
                public bool IsDefault;

                internal override void ReadOperands(ReadContext c)
                {
                    CodeOffset = c.Word();
                    IsDefault = CodeOffset == 0xFFFF;
                    if (!IsDefault)
                        ReadToken(c);
                }
            }

            public sealed class LabelEntry
            {
                public UName Name;
                public int CodeOffset;
            }

            public sealed class LabelTableToken : Token
            {
                /// <summary>The labels, without the closing None entry.</summary>
                public List<LabelEntry> Labels = new();

                internal override void ReadOperands(ReadContext c)
                {
                    while (true)
                    {
                        var name = c.Name();
                        int offset = c.Int();
                        if (name.IsNone())
                            return;
                        Labels.Add(new LabelEntry { Name = name, CodeOffset = offset });
                    }
                }
            }

            public sealed class StopToken : Token { }
            public sealed class NothingToken : Token { }
            public sealed class EndFunctionParmsToken : Token { }
            public sealed class SelfToken : Token { }
            public sealed class IntZeroToken : Token { }
            public sealed class IntOneToken : Token { }
            public sealed class TrueToken : Token { }
            public sealed class FalseToken : Token { }
            public sealed class NoObjectToken : Token { }
            public sealed class IteratorPopToken : Token { }
            public sealed class IteratorNextToken : Token { }

            public sealed class LetToken : BinaryToken { }
            public sealed class LetBoolToken : BinaryToken { }
            public sealed class ArrayElementToken : BinaryToken { }
            public sealed class DynamicArrayElementToken : BinaryToken { }

            public sealed class NewToken : Token
            {
                internal override void ReadOperands(ReadContext c)
                {
                    for (int i = 0; i < 4; i++)
                        ReadToken(c);
                }
            }

            /// <summary>Object.Member: the object, the member's skip size and property size, the member.</summary>
            public class ContextToken : Token
            {
                /// <summary>The in-memory size of the member expression.</summary>
                public int SkipSize;
                public byte PropertySize;

                internal override void ReadOperands(ReadContext c)
                {
                    ReadToken(c);
                    SkipSize = c.Word();
                    PropertySize = c.Byte();
                    ReadToken(c);
                }
            }

            public sealed class ClassContextToken : ContextToken { }

            public sealed class SkipToken : Token
            {
                public int SkipSize;

                internal override void ReadOperands(ReadContext c)
                {
                    SkipSize = c.Word();
                    ReadToken(c);
                }
            }

            public abstract class CastToken : Token
            {
                /// <summary>The class cast to.</summary>
                public UObject Class;

                internal override void ReadOperands(ReadContext c)
                {
                    Class = c.Object();
                    ReadToken(c);
                }
            }

            public sealed class MetaCastToken : CastToken { }
            public sealed class DynamicCastToken : CastToken { }

            public sealed class StructMemberToken : Token
            {
                /// <summary>The member property.</summary>
                public UObject Object;
                public UProperty Property => Object as UProperty;

                internal override void ReadOperands(ReadContext c)
                {
                    Object = c.Object();
                    ReadToken(c);
                }
            }

            public abstract class StructCmpToken : Token
            {
                public UStruct Struct;

                internal override void ReadOperands(ReadContext c)
                {
                    Struct = c.Object() as UStruct;
                    ReadToken(c);
                    ReadToken(c);
                }
            }

            public sealed class StructCmpEqToken : StructCmpToken { }
            public sealed class StructCmpNeToken : StructCmpToken { }

            public sealed class IteratorToken : Token
            {
                /// <summary>The offset just past the loop.</summary>
                public int CodeOffset;

                internal override void ReadOperands(ReadContext c)
                {
                    ReadToken(c);
                    CodeOffset = c.Word();
                }
            }

            /// <summary>A primitive conversion (0x39 to 0x5F); ConversionType is the opcode.</summary>
            public sealed class ConversionToken : UnaryToken
            {
                public byte ConversionType => OpCode;
            }

            public sealed class IntConstToken : Token
            {
                public int Value;
                internal override void ReadOperands(ReadContext c) => Value = c.Int();
            }

            public sealed class FloatConstToken : Token
            {
                public float Value;
                internal override void ReadOperands(ReadContext c) => Value = c.Float();
            }

            public sealed class ByteConstToken : Token
            {
                public byte Value;
                internal override void ReadOperands(ReadContext c) => Value = c.Byte();
            }

            public sealed class IntConstByteToken : Token
            {
                public byte Value;
                internal override void ReadOperands(ReadContext c) => Value = c.Byte();
            }

            public sealed class StringConstToken : Token
            {
                public string Value;

                internal override void ReadOperands(ReadContext c)
                {
                    var sb = new StringBuilder();
                    for (byte b; (b = c.Byte()) != 0;)
                        sb.Append((char)b);
                    Value = sb.ToString();
                }
            }

            public sealed class UniStringConstToken : Token
            {
                public string Value;

                internal override void ReadOperands(ReadContext c)
                {
                    var sb = new StringBuilder();
                    for (int ch; (ch = c.Word()) != 0;)
                        sb.Append((char)ch);
                    Value = sb.ToString();
                }
            }

            public sealed class ObjectConstToken : Token
            {
                public UObject Object;
                internal override void ReadOperands(ReadContext c) => Object = c.Object();
            }

            public sealed class NameConstToken : Token
            {
                public UName Name;
                internal override void ReadOperands(ReadContext c) => Name = c.Name();
            }

            public sealed class RotationConstToken : Token
            {
                public int Pitch, Yaw, Roll;

                internal override void ReadOperands(ReadContext c)
                {
                    Pitch = c.Int();
                    Yaw = c.Int();
                    Roll = c.Int();
                }
            }

            public sealed class VectorConstToken : Token
            {
                public float X, Y, Z;

                internal override void ReadOperands(ReadContext c)
                {
                    X = c.Float();
                    Y = c.Float();
                    Z = c.Float();
                }
            }

            public sealed class VirtualFunctionToken : FunctionToken
            {
                public UName FunctionName;

                internal override void ReadOperands(ReadContext c)
                {
                    FunctionName = c.Name();
                    ReadArguments(c);
                }
            }

            public sealed class GlobalFunctionToken : FunctionToken
            {
                public UName FunctionName;

                internal override void ReadOperands(ReadContext c)
                {
                    FunctionName = c.Name();
                    ReadArguments(c);
                }
            }

            public sealed class FinalFunctionToken : FunctionToken
            {
                /// <summary>The called function; may be an import placeholder.</summary>
                public UFunction Function;

                internal override void ReadOperands(ReadContext c)
                {
                    Function = c.Object() as UFunction;
                    ReadArguments(c);
                }
            }

            /// <summary>A native function's index and, once a package declaring it is loaded, the function.</summary>
            public sealed class NativeTableItem
            {
                public int ByteToken;
                public UFunction Function => UnrealLoader.FindNative(ByteToken);
                public string Name => Function?.Name?.ToString();
                public override string ToString() => Name ?? ByteToken.ToString();
            }

            /// <summary>A direct native call (0x70 and up) or an extended one (0x60-0x6F plus a byte).</summary>
            public sealed class NativeFunctionToken : FunctionToken
            {
                public NativeTableItem NativeItem;

                internal override void ReadOperands(ReadContext c)
                {
                    int index = OpCode >= 0x70 ? OpCode : ((OpCode & 0x0F) << 8) | c.Byte();
                    NativeItem = new NativeTableItem { ByteToken = index };
                    ReadArguments(c);
                }
            }
        }
    }
}
