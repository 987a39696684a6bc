// Script objects of a test package: classes, states, functions and properties as UE1 stores them,
// with their bytecode written through Code.
namespace TestGame;

public sealed class ScriptPackage
{
    public readonly PackageWriter P;
    public readonly string Name;
    readonly Dictionary<int, List<int>> _children = new();
    readonly Dictionary<int, Action<Data>> _head = new(), _tail = new();
    readonly List<int> _structs = new();
    readonly Dictionary<int, Code> _code = new();
    readonly Dictionary<int, (int outer, string name)> _fieldNames = new();
    readonly Dictionary<int, int> _super = new();

    public ScriptPackage(string name, int version = 69)
    {
        Name = name;
        P = new PackageWriter(version);
    }

    /// <summary>A class of Core (Function, IntProperty, ...), imported.</summary>
    public int Core(string cls) => P.ImportClass("Core", cls);

    /// <summary>A class declared here; super is a class reference (export or import) or 0.</summary>
    public int Class(string name, int super, uint classFlags = 0, string config = "System", Action<Data> defaults = null)
    {
        int c = P.Export(0, name, 0, super);
        _super[c] = super;
        RegisterStruct(c, d => d.U32(classFlags).B(new byte[16]).Idx(0).Idx(0).Idx(0).Name(config ?? "None")
            .B((defaults == null ? P.NewData() : Do(P.NewData(), defaults)).None().ToArray()), state: true);
        return c;
    }

    static Data Do(Data d, Action<Data> a) { a(d); return d; }

    /// <summary>A state of a class; flags STATE_Auto = 2.</summary>
    public int State(int cls, string name, uint stateFlags = 0, int super = 0)
    {
        int s = Field(cls, "State", name, super);
        RegisterStruct(s, null, state: true, stateFlags: stateFlags);
        return s;
    }

    /// <summary>A struct (Vector, ...) declared in a class; its members are added with Prop.</summary>
    public int Struct(int owner, string name)
    {
        int s = Field(owner, "Struct", name, 0);
        RegisterStruct(s, null);
        return s;
    }

    /// <summary>An enum declared in a class or struct.</summary>
    public int Enum(int owner, string name, IEnumerable<string> values)
    {
        int e = Field(owner, "Enum", name, 0);
        var list = values.ToList();
        _head[e] = d => { d.Idx(list.Count); foreach (var v in list) d.Name(v); };
        _tail[e] = null;
        return e;
    }

    /// <summary>A function; its parameters and locals are added with Prop, its code with Code.</summary>
    public int Function(int owner, string name, uint funcFlags = 0, int native = 0, int super = 0)
    {
        int f = Field(owner, "Function", name, super);
        RegisterStruct(f, d => d.U16(native).B(0).U32(funcFlags));
        return f;
    }

    /// <summary>A property of a struct/function: type "Int", "Float", "Bool", "Byte", "Name", "Str",
    /// "Object", "Class", "Struct"; extra is the class / struct reference.</summary>
    public int Prop(int owner, string type, string name, uint flags = 0, int extra = 0, int arrayDim = 1, int meta = 0)
    {
        int p = Field(owner, type + "Property", name, 0);
        _head[p] = d => d.I32(arrayDim).U32(flags).Name("None");
        _tail[p] = type switch
        {
            "Byte" or "Object" or "Struct" or "Array" => d => d.Obj(extra),
            "Class" => d => d.Obj(extra).Obj(meta),
            _ => null,
        };
        return p;
    }

    public const uint Parm = 0x80, OutParm = 0x100, OptionalParm = 0x10, ReturnParm = 0x400, Config = 0x4000, Edit = 0x1, Native = 0x1000;

    public Code Code(int structRef)
    {
        if (!_code.TryGetValue(structRef, out var c))
            _code[structRef] = c = new Code(P);
        return c;
    }

    int Field(int owner, string cls, string name, int super)
    {
        int f = P.Export(Core(cls), name, owner, super);
        _super[f] = super;
        if (!_children.TryGetValue(owner, out var l)) _children[owner] = l = new();
        l.Add(f);
        _fieldNames[f] = (owner, name);
        return f;
    }

    readonly Dictionary<int, (Action<Data> tail, bool state, uint stateFlags)> _structInfo = new();

    void RegisterStruct(int s, Action<Data> tail, bool state = false, uint stateFlags = 0)
    {
        _structs.Add(s);
        _structInfo[s] = (tail, state, stateFlags);
    }

    /// <summary>Writes every object's data and returns the package bytes.</summary>
    public byte[] Build()
    {
        var next = new Dictionary<int, int>();
        foreach (var l in _children.Values)
            for (int i = 0; i + 1 < l.Count; i++) next[l[i]] = l[i + 1];
        foreach (var f in _head.Keys)
        {
            var d = P.NewData().None().Obj(0).Obj(next.GetValueOrDefault(f));
            _head[f](d);
            _tail[f]?.Invoke(d);
            P.SetData(f, d);
        }
        foreach (int s in _structs)
        {
            var (tail, state, flags) = _structInfo[s];
            bool isClass = !_fieldNames.ContainsKey(s);
            var d = P.NewData();
            if (!isClass) d.None();
            d.Obj(_super[s]).Obj(isClass ? 0 : next.GetValueOrDefault(s));
            _code.TryGetValue(s, out var code);
            d.Idx(0).Obj(_children.TryGetValue(s, out var l) ? l[0] : 0).Name("None").I32(0).I32(0);
            d.I32(code?.Mem ?? 0);
            if (code != null) d.B(code.D.ToArray());
            if (state)
                d.U64(isClass ? 0 : ~0UL).U64(0).U16(code?.LabelTable ?? 0xFFFF).U32(flags);
            tail?.Invoke(d);
            P.SetData(s, d);
        }
        return P.Build();
    }
}

/// <summary>UE1 bytecode written in pre-order, counting in-memory offsets (object and name
/// references take 4 bytes in memory, a compact index on disk).</summary>
public sealed class Code
{
    internal readonly Data D;
    public int Mem;
    internal int LabelTable = 0xFFFF;

    internal Code(PackageWriter p) => D = p.NewData();

    public Code Op(byte b) { D.B(b); Mem++; return this; }
    public Code W(int v) { D.U16(v); Mem += 2; return this; }
    public Code I(int v) { D.I32(v); Mem += 4; return this; }
    public Code O(int r) { D.Obj(r); Mem += 4; return this; }
    public Code N(string n) { D.Name(n); Mem += 4; return this; }

    public Code Local(int prop) => Op(0x00).O(prop);
    public Code Inst(int prop) => Op(0x01).O(prop);
    public Code Let() => Op(0x0F);
    public Code LetBool() => Op(0x14);
    public Code Int(int v) => Op(0x1D).I(v);
    public Code Float(float v) { Op(0x1E); D.F(v); Mem += 4; return this; }
    public Code NameC(string n) => Op(0x21).N(n);
    public Code Vector(float x, float y, float z) { Op(0x23); D.Vec(x, y, z); Mem += 12; return this; }
    public Code Str(string s) { Op(0x1F); foreach (char ch in s) Op((byte)ch); return Op(0); }
    public Code True() => Op(0x27);
    public Code False() => Op(0x28);
    public Code Self() => Op(0x17);
    public Code Nothing() => Op(0x0B);
    public Code End() => Op(0x16);
    public Code Return() => Op(0x04);
    public Code Stop() => Op(0x08);
    public Code IterNext() => Op(0x31);
    public Code IterPop() => Op(0x30);
    /// <summary>A native call by index: then the arguments and End.</summary>
    public Code Native(int index) => index < 0x100 ? Op((byte)index) : Op((byte)(0x60 | index >> 8)).Op((byte)(index & 0xFF));
    /// <summary>A final call: then the arguments and End.</summary>
    public Code Final(int function) => Op(0x1C).O(function);
    public Code Virtual(string function) => Op(0x1B).N(function);
    public Code Context() => Op(0x19);

    /// <summary>A forward jump offset placeholder; Fix it with a target later.</summary>
    public int Hole() { int pos = D.Length; W(0); return pos; }
    public Code Fix(int hole, int target = -1)
    {
        long keep = D.S.Position;
        D.S.Position = hole;
        D.S.Write(BitConverter.GetBytes((ushort)(target < 0 ? Mem : target)));
        D.S.Position = keep;
        return this;
    }
    public Code Jump(int target) => Op(0x06).W(target);
    /// <summary>jumpifnot: returns the hole; the condition follows.</summary>
    public int JumpIfNot() { Op(0x07); return Hole(); }
    /// <summary>The state's label table: names with offsets, None last.</summary>
    public Code Labels(params (string name, int offset)[] labels)
    {
        LabelTable = Mem;
        Op(0x0C);
        foreach (var (n, o) in labels) N(n).I(o);
        return N("None").I(0xFFFF);
    }
}
