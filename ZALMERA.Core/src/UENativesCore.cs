/*
 * Registers the script interpreter's native functions and supplies the arithmetic, string, math,
 * vector, rotator, state, config and canvas handlers, along with the helpers those handlers share.
 * A subclass calls the protected Register groups, and each group calls Pair to store lambdas in
 * maps keyed by index and by name. The interpreter side reads them through GetByIndex, GetByName
 * and NameOfIndex, and OnUnknownNative throws for a native with no handler. Two MsvcRandom streams
 * built from one seed keep gameplay draws (Rand, FRand, RandRange, VRand, RotRand) apart from the
 * frame producer's draws. BindFrameProducer wires the producer to the render stream and only then
 * registers the canvas natives.
 */
using System;
using System.Collections.Generic;
using ZALMERA.Core;
using UELib.Core;
using UELib.Flags;

namespace ZALMERA.UEScript;

/// <summary>
/// Implements IUENativeRegistry over three dictionaries. The constructor is protected, so a
/// subclass decides which Register groups run and in what order. A later Pair for the same index or
/// name replaces the earlier handler.
/// </summary>
public class UENativesCore : IUENativeRegistry
{
    /// <summary>
    /// Handlers by native index. Pair stores only indices above zero, so natives registered with
    /// index 0 are reachable by name alone.
    /// </summary>
    private readonly Dictionary<int, UENativeHandler> _byIndex = new();
    /// <summary>
    /// Handlers by native name, matched through UEPropNameComparer.Instance rather than the default
    /// string comparer.
    /// </summary>
    private readonly Dictionary<string, UENativeHandler> _byName = new(UEPropNameComparer.Instance);
    /// <summary>
    /// Reverse map from index to name. It is filled only when a registration carries both a
    /// positive index and a non-empty name, and NameOfIndex reads it.
    /// </summary>
    private readonly Dictionary<int, string> _nameByIndex = new();
    /// <summary>
    /// Gameplay stream: consumed by Rand, FRand, RandRange, VRand and RotRand, and reseeded by
    /// SeedRandom.
    /// </summary>
    private readonly ZALMERA.Core.MsvcRandom _random;
    /// <summary>
    /// Render stream: handed to the frame producer by BindFrameProducer, so drawing never advances
    /// the gameplay sequence.
    /// </summary>
    private readonly ZALMERA.Core.MsvcRandom _renderRandom;

    /// <summary>
    /// Set by BindFrameProducer. The canvas handlers read this field when they run, not when they
    /// are registered.
    /// </summary>
    public UEWorldFrameProducer FrameProducer;

    /// <summary>
    /// Both streams get the same seed, so they start on the same sequence and drift apart only by
    /// how many draws each side consumes.
    /// </summary>
    protected UENativesCore(uint randomSeed)
    {
        _random = new ZALMERA.Core.MsvcRandom(randomSeed);
        _renderRandom = new ZALMERA.Core.MsvcRandom(randomSeed);
    }

    /// <summary>
    /// Draw counters of the two streams. The ForTest members expose the same values internally.
    /// </summary>
    internal long GameRandomDrawsForTest => _random.Draws;

    public long GameRandomDraws => _random.Draws;

    public long RenderRandomDraws => _renderRandom.Draws;

    internal long RenderRandomDrawsForTest => _renderRandom.Draws;

    internal ZALMERA.Core.MsvcRandom RenderRandomForTest => _renderRandom;

    /// <summary>
    ///     x87 unordered comparisons: a NaN operand makes the test true.
    /// </summary>
    private static bool X87Less(float a, float b)
    {
        // Example: X87Less(NaN, 1f) is true where a plain a < b would be false.
        return a < b || float.IsNaN(a) || float.IsNaN(b);
    }

    /// <summary>
    /// Same NaN rule as X87Less, applied to &lt;=; LessEqual_FloatFloat uses it.
    /// </summary>
    private static bool X87LessEqual(float a, float b)
    {
        return a <= b || float.IsNaN(a) || float.IsNaN(b);
    }

    /// <summary>
    /// Same NaN rule for ==. EqualEqual_FloatFloat and the vector equality natives use it, so their
    /// NotEqual forms are false whenever either operand is NaN.
    /// </summary>
    private static bool X87Equal(float a, float b)
    {
        return a == b || float.IsNaN(a) || float.IsNaN(b);
    }

    /// <summary>
    /// Draws one integer from the gameplay stream; Rand and RotRand build on it.
    /// </summary>
    protected int NextRandomInt15()
    {
        return _random.NextInt15();
    }

    /// <summary>
    /// The gameplay draw behind FRand.
    /// </summary>
    protected float NextRandomFloat01()
    {
        return _random.NextFloat01();
    }

    /// <summary>
    ///     VRand's body: three FRand-based components (2*FRand-1) are drawn
    ///     until their squared length is at most 1, then the vector is
    ///     normalized; every step is rounded to the active FPU precision
    ///     window (24-bit or 64-bit).
    /// </summary>
    internal static UEVector VRandBody(ZALMERA.Core.MsvcRandom rng)
    {
        // FastMathWindow selects the precision once per call, and every rounding below uses that
        // same choice.
        var pc24 = UEWorldFrameProducer.FastMathWindow;

        // Local rounder applied after every add and multiply. Rounding each intermediate
        // separately gives different bits than a single rounding at the end.
        X87Ext R(X87Ext v)
        {
            return pc24 ? X87Ext.Round24(v) : X87Ext.Round64(v);
        }

        // The q values are the float-narrowed components that survive the loop; the final vector
        // is rebuilt from them, not from the extended draws.
        float qx, qy, qz;
        X87Ext rx, ry, rz, size2, size, scale;
        do
        {
            // Components are drawn in x, y, z order, three draws per attempt. A rejected attempt
            // discards all three, so one call consumes a multiple of three draws from rng.
            qx = VRandComponent(rng, pc24).ToFloat();
            qy = VRandComponent(rng, pc24).ToFloat();
            // z keeps its extended value as one factor of its square, while x and y are squared
            // from their float-narrowed values.
            var zExt = VRandComponent(rng, pc24);
            qz = zExt.ToFloat();
            var fx = X87Ext.From(qx);
            var fy = X87Ext.From(qy);
            // The squared length is summed as z², then y², then x², with rounding after each step;
            // reordering the terms could change the rounded result. A sum above 1 repeats the
            // loop.
            size2 = R(R(R(zExt * X87Ext.From(qz)) + R(fy * fy)) + R(fx * fx));
        } while (size2.CompareTo(X87Ext.From(1f)) > 0);

        // From here on all three components use their float values.
        rx = X87Ext.From(qx);
        ry = X87Ext.From(qy);
        rz = X87Ext.From(qz);
        // Same summation order as the loop test, now with z narrowed to float as well.
        var s = R(R(R(rz * rz) + R(ry * ry)) + R(rx * rx));
        // The square root is taken at 64-bit precision on a double copy of s and then rounded to
        // the active window.
        size = R(X87Ext.Sqrt64(X87Ext.From(s.ToDouble())));
        // The reciprocal is computed once with the window's own division, and each component is
        // multiplied by it rather than divided by size.
        scale = pc24 ? X87Ext.Div24(X87Ext.From(1.0), size) : X87Ext.Div64(X87Ext.From(1.0), size);
        return new UEVector(
            R(scale * rx).ToFloat(),
            R(scale * ry).ToFloat(),
            R(scale * rz).ToFloat());
    }

    /// <summary>
    ///     The names IsInState matches against: the class chain when no
    ///     state is set, otherwise the state's own name and its super
    ///     chain, or the bare state name when the state node is not found.
    /// </summary>
    private static IEnumerable<string> StateNodeChain(UEInterpreter interp, UEObject self)
    {
        // The sequence is lazy, so IsInState stops pulling names at its first match. An empty or
        // null name means the object is in no state.
        var name = self.CurrentStateName;
        if (string.IsNullOrEmpty(name))
        {
            // Walks the class and its canonical supers, so IsInState on a stateless object matches
            // its own class name or any ancestor's.
            for (var c = self.Class; c != null; c = UEInterpreter.CanonicalSuper(c))
                yield return c.Name.ToString();

            yield break;
        }

        // With no interpreter, FindState is not called and state stays null, which leaves only the
        // bare name.
        var state = interp?.FindState(self.Class, name);
        if (state == null)
        {
            // Example: a current state 'Idle' that has no node on the class yields only 'Idle', so
            // no parent state can match.
            yield return name;
        }
        else for (UStruct n = state; n != null; n = n.Super)
            yield return n.Name.ToString();
    }

    /// <summary>
    /// Searches the object's class first, then each canonical super, and returns the first property
    /// whose name matches ignoring case. A subclass property therefore hides a same-named one in an
    /// ancestor.
    /// </summary>
    internal static UProperty FindPropertyText(UEObject self, string name)
    {
        for (var c = self?.Class; c != null; c = UEInterpreter.CanonicalSuper(c))
        foreach (var p in c.EnumerateFields<UProperty>())
            if (string.Equals(p.Name.ToString(), name, StringComparison.OrdinalIgnoreCase))
                return p;

        // Also reached when self or its class is null.
        return null;
    }

    /// <summary>
    ///     The enum's value names: from a loaded enum, else from the class
    ///     registry for an imported Enum.
    /// </summary>
    internal static IReadOnlyList<string> EnumNamesOf(object o)
    {
        // A loaded enum with at least one name is copied into a new list, so callers cannot alter
        // e.Names through the result.
        if (o is UEnum e && e.Names != null && e.Names.Count > 0)
        {
            var list = new List<string>(e.Names.Count);
            foreach (var n in e.Names)
                list.Add(n.ToString());
            return list;
        }

        // An object known only through its import table counts as an enum when the import's class
        // name is Enum. The registry is asked by object name and by the outer's name, which is
        // null when there is no outer.
        if (o is UObject { ImportTable: { } imp } u
            && string.Equals(imp.ClassName.ToString(), "Enum", StringComparison.OrdinalIgnoreCase))
            return
                ZALMERA.Core.UEClassRegistry.Shared.EnumNames(u.Name.ToString(), imp.OuterTable?.ObjectName.ToString());

        // Anything else, including null, yields null, which GetEnum turns into None.
        return null;
    }

    /// <summary>
    /// Only characters strictly between '`' and '{' (that is 'a' to 'z') drop by 32. Example:
    /// "abé1" becomes "ABé1", and non-ASCII letters are left alone.
    /// </summary>
    internal static string ShippedCaps(string s)
    {
        var c = s.ToCharArray();
        for (var i = 0; i < c.Length; i++)
            if (c[i] is > '`' and < '{')
                c[i] = (char)(c[i] - 32);

        return new string(c);
    }

    /// <summary>
    ///     Mid with start and end clamped as unsigned values to the string length.
    /// </summary>
    internal static string ShippedMid(string s, int start, int count)
    {
        // Worked values for s = "Hello" (length 5). Start 1 with count 3 gives a = 1, b = 4, e =
        // 4, so "ell". Start -1 casts to a huge unsigned value, so a clamps to 5 and the result is
        // empty. Start 2 with count -5 makes b huge, so e clamps to 5 and the result is "llo".
        var len = (uint)s.Length;
        var a = (uint)start < len ? (uint)start : len;
        // start + count is added as int before the cast, so a negative sum becomes a large
        // unsigned end rather than a negative one.
        var b = (uint)(start + count);
        // An end below the start collapses to an empty range; otherwise the end is capped at the
        // length.
        var e = b < a ? a : Math.Min(b, len);
        return s.Substring((int)a, (int)(e - a));
    }

    /// <summary>
    ///     wcsicmp-equivalent: ASCII-only lower-folding comparison.
    /// </summary>
    internal static bool AsciiStricmpEquals(string a, string b)
    {
        // Strings of different lengths never match, since folding maps each char to exactly one
        // char.
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
        {
            var ca = a[i];
            // Only 'A' to 'Z' are folded, so accented capitals compare unequal to their lower-case
            // forms.
            if (ca is >= 'A' and <= 'Z') ca = (char)(ca + 32);
            var cb = b[i];
            if (cb is >= 'A' and <= 'Z') cb = (char)(cb + 32);
            if (ca != cb) return false;
        }

        return true;
    }

    private static X87Ext VRandComponent(ZALMERA.Core.MsvcRandom rng, bool pc24)
    {
        // Draws one FRand value at the precision the caller passes.
        var f = rng.NextFrandSt0(pc24);
        // Maps the draw to 2f - 1: f = 0.25 gives -0.5 and f = 0.75 gives 0.5.
        var c = f + f - X87Ext.From(1f);
        return pc24 ? X87Ext.Round24(c) : X87Ext.Round64(c);
    }

    protected X87Ext NextRandomFrandSt0()
    {
        // Gameplay FRand inherits the scope's precision.
        return _random.NextFrandSt0(UEWorldFrameProducer.FastMathWindow);
    }

    /// <summary>
    /// Range draw from the gameplay stream, with precision taken from FastMathWindow like the
    /// extended FRand draw.
    /// </summary>
    protected float NextRandomRange(float min, float max)
    {
        return _random.NextRandRange(min, max, UEWorldFrameProducer.FastMathWindow);
    }

    /// <summary>
    /// Reseeds only the gameplay stream; the render stream keeps its position.
    /// </summary>
    protected void SeedRandom(uint seed)
    {
        _random.Seed(seed);
    }

    /// <summary>
    /// Null stays null. Handlers that need an empty string add ?? "" themselves, and C#
    /// concatenation already treats null as empty.
    /// </summary>
    protected static string Str(object v)
    {
        return v?.ToString();
    }

    /// <summary>
    /// sign is 1 for addition and -1 for subtraction. Components are combined as plain ints with no
    /// wrap into the rotator range.
    /// </summary>
    protected static UERotator RotAdd(UERotator a, UERotator b, int sign)
    {
        return new UERotator(
            a.Pitch + sign * b.Pitch,
            a.Yaw + sign * b.Yaw,
            a.Roll + sign * b.Roll);
    }

    protected static UERotator RotScale(UERotator a, float s)
    {
        // Each component is scaled in double, narrowed to float, then rounded half-to-even by
        // Fistp. Example with s = 0.5: pitch 5 gives 2.5, which rounds to 2, and pitch 7 gives
        // 3.5, which rounds to 4.
        return new UERotator(Fistp((float)((double)a.Pitch * s)), Fistp((float)((double)a.Yaw * s)),
            Fistp((float)((double)a.Roll * s)));
    }

    protected static UERotator RotDiv(UERotator a, float s)
    {
        // The reciprocal is taken in float first, so its rounding feeds into every component. With
        // s = 0, 1f / s is infinity, and any component whose product is then infinite or NaN
        // becomes int.MinValue through Fistp.
        return RotScale(a, 1f / s);
    }

    /// <summary>
    ///     x87 fistp: round to nearest even; NaN and out-of-range values
    ///     give the integer indefinite (int.MinValue).
    /// </summary>
    protected static int Fistp(float f)
    {
        // The float widens to double for Math.Round. Example: 2.5 gives 2, 3.5 gives 4 and -2.5
        // gives -2.
        var r = Math.Round(f, MidpointRounding.ToEven);
        // Example: 3e9f lies above int.MaxValue, so the result is int.MinValue rather than a
        // saturated maximum.
        if (double.IsNaN(r) || r < int.MinValue || r > int.MaxValue)
            return int.MinValue;

        return (int)r;
    }

    #region Groups

    /// <summary>
    /// Every handler receives the interpreter, the frame and the argument array. These bool
    /// handlers read an argument only when it exists, and pass null to ToBool for an absent one.
    /// </summary>
    protected void RegisterBoolOps()
    {
        Pair(129, "Not_PreBool", (i, f, a) => !UEInterpreter.ToBool(a.Length > 0 ? a[0] : null));
        // C# && and || short-circuit, so the second argument is converted only when the first does
        // not decide the result.
        Pair(130, "AndAnd_BoolBool", (i, f, a) =>
            UEInterpreter.ToBool(a.Length > 0 ? a[0] : null) && UEInterpreter.ToBool(a.Length > 1 ? a[1] : null));
        Pair(131, "XorXor_BoolBool", (i, f, a) =>
            UEInterpreter.ToBool(a.Length > 0 ? a[0] : null) ^ UEInterpreter.ToBool(a.Length > 1 ? a[1] : null));
        Pair(132, "OrOr_BoolBool", (i, f, a) =>
            UEInterpreter.ToBool(a.Length > 0 ? a[0] : null) || UEInterpreter.ToBool(a.Length > 1 ? a[1] : null));
        Pair(242, "EqualEqual_BoolBool", (i, f, a) =>
            UEInterpreter.ToBool(a.Length > 0 ? a[0] : null) == UEInterpreter.ToBool(a.Length > 1 ? a[1] : null));
        Pair(243, "NotEqual_BoolBool", (i, f, a) =>
            UEInterpreter.ToBool(a.Length > 0 ? a[0] : null) != UEInterpreter.ToBool(a.Length > 1 ? a[1] : null));
    }

    /// <summary>
    /// The int handlers index a[0] and a[1] directly, so they rely on the interpreter supplying
    /// every declared operand.
    /// </summary>
    protected void RegisterIntOps()
    {
        Pair(146, "Add_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) + UEInterpreter.ToInt(a[1]));
        Pair(147, "Subtract_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) - UEInterpreter.ToInt(a[1]));
        Pair(144, "Multiply_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) * UEInterpreter.ToInt(a[1]));
        Pair(145, "Divide_IntInt", (i, f, a) =>
        {
            var b = UEInterpreter.ToInt(a[1]);

            // Division by zero yields 0.
            return b == 0 ? 0 : UEInterpreter.ToInt(a[0]) / b;
        });
        Pair(143, "Subtract_PreInt", (i, f, a) => -UEInterpreter.ToInt(a[0]));
        Pair(141, "Complement_PreInt", (i, f, a) => ~UEInterpreter.ToInt(a[0]));
        Pair(156, "And_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) & UEInterpreter.ToInt(a[1]));
        Pair(158, "Or_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) | UEInterpreter.ToInt(a[1]));
        Pair(157, "Xor_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) ^ UEInterpreter.ToInt(a[1]));
        // C# masks a 32-bit shift count to its low five bits, so a count of 33 shifts by 1.
        Pair(148, "LessLess_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) << UEInterpreter.ToInt(a[1]));
        Pair(149, "GreaterGreater_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) >> UEInterpreter.ToInt(a[1]));
        // Casting to uint first makes this a logical shift that fills with zeros: -8 >>> 1 gives
        // 2147483644.
        Pair(196, "GreaterGreaterGreater_IntInt",
            (i, f, a) => (int)((uint)UEInterpreter.ToInt(a[0]) >> UEInterpreter.ToInt(a[1])));
        Pair(150, "Less_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) < UEInterpreter.ToInt(a[1]));
        Pair(151, "Greater_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) > UEInterpreter.ToInt(a[1]));
        Pair(152, "LessEqual_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) <= UEInterpreter.ToInt(a[1]));
        Pair(153, "GreaterEqual_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) >= UEInterpreter.ToInt(a[1]));
        Pair(154, "EqualEqual_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) == UEInterpreter.ToInt(a[1]));
        Pair(155, "NotEqual_IntInt", (i, f, a) => UEInterpreter.ToInt(a[0]) != UEInterpreter.ToInt(a[1]));
        // Assignment forms write the new value back into a[0]; the prefix forms return the updated
        // value.
        Pair(163, "AddAdd_PreInt", (i, f, a) => { var v = UEInterpreter.ToInt(a[0]) + 1; a[0] = v; return v; });
        Pair(164, "SubtractSubtract_PreInt",
            (i, f, a) => { var v = UEInterpreter.ToInt(a[0]) - 1; a[0] = v; return v; });
        // Postfix forms store the stepped value in a[0] but return the value read before the step.
        Pair(165, "AddAdd_Int", (i, f, a) => { var v = UEInterpreter.ToInt(a[0]); a[0] = v + 1; return v; });
        Pair(166, "SubtractSubtract_Int",
            (i, f, a) => { var v = UEInterpreter.ToInt(a[0]); a[0] = v - 1; return v; });
        Pair(161, "AddEqual_IntInt",
            (i, f, a) => { var v = UEInterpreter.ToInt(a[0]) + UEInterpreter.ToInt(a[1]); a[0] = v; return v; });
        Pair(162, "SubtractEqual_IntInt",
            (i, f, a) => { var v = UEInterpreter.ToInt(a[0]) - UEInterpreter.ToInt(a[1]); a[0] = v; return v; });
        Pair(159, "MultiplyEqual_IntFloat",
            (i, f, a) =>
            {
                // The int-by-float product and its conversion are done by X87.MulIntFloatFtol, and
                // its result is both stored in a[0] and returned.
                var v = X87.MulIntFloatFtol(UEInterpreter.ToInt(a[0]), UEInterpreter.AsFloat(a[1]));
                a[0] = v;
                return v;
            });
        Pair(160, "DivideEqual_IntFloat", (i, f, a) =>
        {
            // Same pattern through X87.DivIntFloatFtol; a zero divisor is handled by that helper,
            // not here.
            var v = X87.DivIntFloatFtol(UEInterpreter.ToInt(a[0]), UEInterpreter.AsFloat(a[1]));
            a[0] = v;
            return v;
        });
    }

    protected void RegisterByteOps()
    {
        // Byte results wrap; the postfix forms return the value before the
        // step. DivideEqual_ByteByte by zero leaves the operand and yields 0.
        Pair(139, "AddAdd_Byte",
            (i, f, a) => { var v = (byte)UEInterpreter.ToInt(a[0]); a[0] = (byte)(v + 1); return v; });
        Pair(140, "SubtractSubtract_Byte",
            (i, f, a) => { var v = (byte)UEInterpreter.ToInt(a[0]); a[0] = (byte)(v - 1); return v; });
        // Prefix forms wrap before storing: 255 steps up to 0, and 0 steps down to 255.
        Pair(137, "AddAdd_PreByte", (i, f, a) => { var v = (byte)(UEInterpreter.ToInt(a[0]) + 1); a[0] = v; return v; });
        Pair(138, "SubtractSubtract_PreByte",
            (i, f, a) => { var v = (byte)(UEInterpreter.ToInt(a[0]) - 1); a[0] = v; return v; });
        Pair(135, "AddEqual_ByteByte",
            (i, f, a) =>
            {
                // Sums wrap modulo 256: 200 plus 100 stores 44.
                var v = (byte)(UEInterpreter.ToInt(a[0]) + UEInterpreter.ToInt(a[1]));
                a[0] = v;
                return v;
            });
        Pair(136, "SubtractEqual_ByteByte",
            (i, f, a) =>
            {
                var v = (byte)(UEInterpreter.ToInt(a[0]) - UEInterpreter.ToInt(a[1]));
                a[0] = v;
                return v;
            });
        Pair(133, "MultiplyEqual_ByteByte",
            (i, f, a) =>
            {
                // Products wrap the same way: 16 times 16 stores 0.
                var v = (byte)(UEInterpreter.ToInt(a[0]) * UEInterpreter.ToInt(a[1]));
                a[0] = v;
                return v;
            });
        Pair(134, "DivideEqual_ByteByte", (i, f, a) =>
        {
            var d = UEInterpreter.ToInt(a[1]);
            if (d == 0) return (byte)0;
            // Integer division truncates before the byte cast: 7 / 2 stores 3.
            var v = (byte)(UEInterpreter.ToInt(a[0]) / d);
            a[0] = v;
            return v;
        });
    }

    /// <summary>
    /// The four arithmetic operators go through X87 helpers. Negation, Percent and MultiplyMultiply
    /// use plain .NET arithmetic.
    /// </summary>
    protected void RegisterFloatOps()
    {
        Pair(169, "Subtract_PreFloat", (i, f, a) => -UEInterpreter.AsFloat(a[0]));
        // The power is computed in double by Math.Pow and narrowed to float.
        Pair(170, "MultiplyMultiply_FloatFloat",
            (i, f, a) => (float)Math.Pow(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        Pair(171, "Multiply_FloatFloat", (i, f, a) => X87.Mul(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        Pair(172, "Divide_FloatFloat", (i, f, a) => X87.Div(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        // The C# float remainder keeps the dividend's sign: -5 % 3 gives -2, and a zero divisor
        // gives NaN.
        Pair(173, "Percent_FloatFloat", (i, f, a) => UEInterpreter.AsFloat(a[0]) % UEInterpreter.AsFloat(a[1]));
        Pair(174, "Add_FloatFloat", (i, f, a) => X87.Add(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        Pair(175, "Subtract_FloatFloat",
            (i, f, a) => X87.Sub(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        Pair(176, "Less_FloatFloat", (i, f, a) => X87Less(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        // Greater and GreaterEqual use plain comparisons. So with a NaN operand, Less, LessEqual
        // and EqualEqual are true, while Greater, GreaterEqual and NotEqual are false.
        Pair(177, "Greater_FloatFloat", (i, f, a) => UEInterpreter.AsFloat(a[0]) > UEInterpreter.AsFloat(a[1]));
        Pair(178, "LessEqual_FloatFloat",
            (i, f, a) => X87LessEqual(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        Pair(179, "GreaterEqual_FloatFloat",
            (i, f, a) => UEInterpreter.AsFloat(a[0]) >= UEInterpreter.AsFloat(a[1]));
        Pair(180, "EqualEqual_FloatFloat",
            (i, f, a) => X87Equal(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        Pair(181, "NotEqual_FloatFloat",
            (i, f, a) => !X87Equal(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        // The assignment forms compute with the same X87 helper as their binary form, store the
        // result in a[0] and return it.
        Pair(182, "MultiplyEqual_FloatFloat", (i, f, a) =>
        {
            var v = X87.Mul(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1]));
            a[0] = v;
            return v;
        });
        Pair(183, "DivideEqual_FloatFloat", (i, f, a) =>
        {
            var v = X87.Div(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1]));
            a[0] = v;
            return v;
        });
        Pair(184, "AddEqual_FloatFloat", (i, f, a) =>
        {
            var v = X87.Add(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1]));
            a[0] = v;
            return v;
        });
        Pair(185, "SubtractEqual_FloatFloat", (i, f, a) =>
        {
            var v = X87.Sub(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1]));
            a[0] = v;
            return v;
        });
    }

    /// <summary>
    /// String handlers treat a null argument as the empty string wherever they apply ?? "".
    /// </summary>
    protected void RegisterStringOpsPure()
    {
        // A null operand contributes nothing, since C# string + treats null as empty.
        Pair(112, "Concat_StrStr", (i, f, a) => Str(a[0]) + Str(a[1]));
        // At joins its operands with exactly one space: "a" @ "b" gives "a b".
        Pair(168, "At_StrStr", (i, f, a) => Str(a[0]) + " " + Str(a[1]));
        // Length counts UTF-16 code units; a null argument gives 0.
        Pair(125, "Len", (i, f, a) => (Str(a[0]) ?? "").Length);
        Pair(235, "Caps", (i, f, a) =>
        {
            // Only 'a'..'z' are upper-cased.
            return ShippedCaps(Str(a[0]) ?? "");
        });
        Pair(0, "SetPropertyText", (i, frame, a) =>
        {
            // Imports the text into a public, non-const property of the
            // context; a static array takes it into element 0.
            var ctx = frame.Context ?? frame.Object;
            // An absent or null name is searched as the empty string.
            var name = Str(a.Length > 0 ? a[0] : null) ?? "";
            var prop = FindPropertyText(ctx, name);
            // An unknown, non-public or const property is ignored, and the call returns null
            // without error.
            if (prop != null && prop.HasObjectFlag(ObjectFlagsLO.Public)
                             && !prop.PropertyFlags.HasFlag(PropertyFlag.Const))
            {
                var pn = prop.Name.ToString();
                // The current value is read first so ImportText can update it in place through its
                // ref parameter.
                var cur = ctx.GetProp(pn);
                if (prop.ArrayDim > 1)
                {
                    // A static array must already hold a list in the property bag; otherwise the
                    // call throws rather than creating one.
                    if (cur is not System.Collections.IList staticArr)
                        throw new InvalidOperationException(
                            $"SetPropertyText: static array {pn} not preallocated on {(string)ctx.Class?.Name}");

                    // An empty list gets one null slot so that element 0 exists for ImportText to
                    // fill.
                    if (staticArr.Count == 0) staticArr.Add(null);
                    var elemVal = staticArr[0];
                    // Element 0 is replaced only when ImportText reports success; the other
                    // elements are untouched.
                    if (UEObjectConfig.ImportText(prop, Str(a.Length > 1 ? a[1] : null) ?? "", ref elemVal))
                        staticArr[0] = elemVal;
                }
                else if (UEObjectConfig.ImportText(prop, Str(a.Length > 1 ? a[1] : null) ?? "", ref cur))
                {
                    // A scalar is written back under the property's declared name, not the
                    // spelling the caller passed.
                    ctx.Props[pn] = cur;
                }
            }

            return null;
        });
        Pair(0, "GetPropertyText", (i, frame, a) =>
        {
            // A bool exports as True/False; a static array exports element 0.
            var ctx = frame.Context ?? frame.Object;
            var name = Str(a.Length > 0 ? a[0] : null) ?? "";
            var prop = FindPropertyText(ctx, name);
            // An unknown or non-public property yields the empty string; const properties can
            // still be read.
            if (prop == null || !prop.HasObjectFlag(ObjectFlagsLO.Public))
                return "";
            var pn = prop.Name.ToString();
            var raw = ctx.GetProp(pn);
            if (raw is System.Collections.IList arr && prop.ArrayDim > 1)
                raw = arr.Count > 0 ? arr[0] : null;

            if (prop.Type == UELib.Types.PropertyType.BoolProperty)
            {
                var b = UEValue.ToBool(raw) ? "True" : "False";
                // The True/False word is looked up in the Core localization under General. A
                // non-empty result that differs from the word makes the call throw
                // NotSupportedException instead of returning.
                var loc = UELocalization.Localize("General", b, "Core", true);
                if (!string.IsNullOrEmpty(loc) && loc != b)
                    throw new NotSupportedException(
                        $"GetPropertyText bool: Core.{UELocalization.Language} [General] {b}={loc}; " +
                        "whether shipped GTrue/GFalse are localized at appInit is not established (STOP)");

                return b;
            }

            // Other types export through ExportTextItem with the raw bag value.
            return UEObjectConfig.ExportTextItem(prop, raw);
        });
        Pair(0, "GetEnum", (i, f, a) =>
        {
            // An index past the names yields None; a negative index is unsupported.
            var names = EnumNamesOf(a.Length > 0 ? a[0] : null);
            // An absent index reads as 0.
            var idx = a.Length > 1 ? UEInterpreter.ToInt(a[1]) : 0;
            // The past-the-end check runs before the negative check. So with no names, a negative
            // index still yields None instead of throwing.
            if (names == null || idx >= names.Count) return new UEName("None");

            if (idx < 0)
                throw new InvalidOperationException(
                    $"GetEnum: negative index {idx} reads outside Names in the original");

            return new UEName(names[idx]);
        });
        Pair(128, "Left", (i, f, a) =>
        {
            // The count is clamped to [0, Len].
            var s = Str(a[0]) ?? "";
            // Example: Left("abc", 5) gives "abc", and Left("abc", -1) gives "".
            var c = Math.Max(0, Math.Min(UEInterpreter.ToInt(a[1]), s.Length));
            return s.Substring(0, c);
        });
        Pair(234, "Right", (i, f, a) =>
        {
            var s = Str(a[0]) ?? "";
            // Same clamp as Left; the substring starts at the length minus the clamped count.
            var c = Math.Max(0, Math.Min(UEInterpreter.ToInt(a[1]), s.Length));
            return s.Substring(s.Length - c, c);
        });
        Pair(127, "Mid", (i, f, a) =>
        {
            var s = Str(a[0]) ?? "";
            var start = UEInterpreter.ToInt(a[1]);
            // An absent or null count defaults to 0xFFFF, so Mid(s, start) returns the rest of any
            // string up to that length.
            var count = a.Length > 2 && a[2] is not null
                ? UEInterpreter.ToInt(a[2])
                : 0xFFFF;

            return ShippedMid(s, start, count);
        });
        // Ordinal and case-sensitive. An empty search string gives 0, and no match gives -1.
        Pair(126, "InStr", (i, f, a) => (Str(a[0]) ?? "").IndexOf(Str(a[1]) ?? "", StringComparison.Ordinal));
        // Returns the first UTF-16 code unit; an empty or null string gives 0.
        Pair(237, "Asc", (i, f, a) => { var s = Str(a[0]) ?? ""; return s.Length > 0 ? (int)s[0] : 0; });
        Pair(236, "Chr", (i, f, a) =>
        {
            // Only the low 16 bits are kept: 65 and 65601 both give "A", and 0 gives the empty
            // string.
            var v = UEInterpreter.ToInt(a[0]) & 0xFFFF;
            return v == 0 ? "" : new string((char)v, 1);
        });
        // Case-sensitive ordinal ordering
        Pair(115, "Less_StrStr",
            (i, f, a) => string.CompareOrdinal(Str(a[0]) ?? "", Str(a[1]) ?? "") < 0);
        Pair(116, "Greater_StrStr",
            (i, f, a) => string.CompareOrdinal(Str(a[0]) ?? "", Str(a[1]) ?? "") > 0);
        Pair(120, "LessEqual_StrStr",
            (i, f, a) => string.CompareOrdinal(Str(a[0]) ?? "", Str(a[1]) ?? "") <= 0);
        Pair(121, "GreaterEqual_StrStr",
            (i, f, a) => string.CompareOrdinal(Str(a[0]) ?? "", Str(a[1]) ?? "") >= 0);
        // Null and empty compare equal because both sides are coalesced to "".
        Pair(122, "EqualEqual_StrStr", (i, f, a) => (Str(a[0]) ?? "") == (Str(a[1]) ?? ""));
        Pair(123, "NotEqual_StrStr", (i, f, a) => (Str(a[0]) ?? "") != (Str(a[1]) ?? ""));
        // Folds only ASCII letters, through AsciiStricmpEquals.
        Pair(124, "ComplementEqual_StrStr",
            (i, f, a) => AsciiStricmpEquals(Str(a[0]) ?? "", Str(a[1]) ?? ""));
    }

    protected void RegisterMathOps()
    {
        // NaN also takes the negation branch. A negative zero is not below 0 and is returned
        // unchanged.
        Pair(186, "Abs", (i, f, a) => { var x = UEInterpreter.AsFloat(a[0]); return x < 0 || float.IsNaN(x) ? -x : x; });
        // The trig natives widen to the extended type, run the x87-style routine, then narrow to
        // float.
        Pair(187, "Sin", (i, f, a) => UEX87Transcendental.Fsin(X87Ext.From(UEInterpreter.AsFloat(a[0]))).ToFloat());
        Pair(188, "Cos", (i, f, a) => UEX87Transcendental.Fcos(X87Ext.From(UEInterpreter.AsFloat(a[0]))).ToFloat());
        Pair(189, "Tan", (i, f, a) => UEX87Transcendental.AppTan(X87Ext.From(UEInterpreter.AsFloat(a[0]))).ToFloat());
        Pair(190, "Atan", (i, f, a) => UEX87Transcendental.AppAtan(X87Ext.From(UEInterpreter.AsFloat(a[0]))).ToFloat());
        // Exp and Loge are registered with handlers that throw, so a script reaching them fails
        // with a message naming the native rather than OnUnknownNative's generic one.
        Pair(191, "Exp",
            (i, f, a) => throw new NotSupportedException(
                "Exp (native 191, appExp: f2xm1) is not modelled: no shipped script calls it (D-74)"));
        Pair(192, "Loge",
            (i, f, a) => throw new NotSupportedException(
                "Loge (native 192, appLoge: fyl2x) is not modelled: no shipped script calls it (D-74)"));
        Pair(193, "Sqrt", (i, f, a) => X87.Sqrt(UEInterpreter.AsFloat(a[0])));
        // Square multiplies in plain float without an X87 helper.
        Pair(194, "Square", (i, f, a) => { var x = UEInterpreter.AsFloat(a[0]); return x * x; });
        // Min, Max and Clamp work on ints.
        Pair(249, "Min", (i, f, a) => Math.Min(UEInterpreter.ToInt(a[0]), UEInterpreter.ToInt(a[1])));
        Pair(250, "Max", (i, f, a) => Math.Max(UEInterpreter.ToInt(a[0]), UEInterpreter.ToInt(a[1])));
        Pair(251, "Clamp", (i, f, a) =>
        {
            var v = UEInterpreter.ToInt(a[0]);
            var lo = UEInterpreter.ToInt(a[1]);
            var hi = UEInterpreter.ToInt(a[2]);
            // The lower bound is tested first, so when lo exceeds hi, any v below lo returns lo:
            // Clamp(5, 10, 0) gives 10.
            return v < lo ? lo : v > hi ? hi : v;
        });

        // appMax/appMin/appClamp: NaN-sensitive comparisons.
        Pair(245, "FMax", (i, f, a) =>
        {
            var x = UEInterpreter.AsFloat(a[0]);
            var y = UEInterpreter.AsFloat(a[1]);
            // With NaN, FMax(NaN, 1) gives 1 and FMax(1, NaN) gives NaN, because the failed
            // comparison picks y.
            return x >= y ? x : y;
        });
        Pair(244, "FMin", (i, f, a) =>
        {
            var x = UEInterpreter.AsFloat(a[0]);
            var y = UEInterpreter.AsFloat(a[1]);
            // FMin(NaN, 1) gives NaN and FMin(1, NaN) gives 1.
            return x > y ? y : x;
        });
        Pair(246, "FClamp", (i, f, a) =>
        {
            var v = UEInterpreter.AsFloat(a[0]);
            var lo = UEInterpreter.AsFloat(a[1]);
            var hi = UEInterpreter.AsFloat(a[2]);
            // A NaN v fails the first test and returns lo. Example FClamp(5, 0, 3): 5 >= 0 and 5
            // >= 3, so the result is 3.
            return !(v >= lo) ? lo : !(v >= hi) ? v : hi;
        });
        Pair(247, "Lerp", (i, f, a) => X87.Lerp(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1]), UEInterpreter.AsFloat(a[2])));
        // A max of zero or less returns 0 without drawing, leaving the gameplay stream untouched;
        // otherwise the draw is reduced modulo max.
        Pair(167, "Rand",
            (i, f, a) => { var max = UEInterpreter.ToInt(a[0]); return max > 0 ? NextRandomInt15() % max : 0; });
        Pair(195, "FRand", (i, f, a) => NextRandomFloat01());
        // RandRange shares the gameplay stream with Rand and FRand, so every call shifts the later
        // results of all three.
        Pair(1033, "RandRange", (i, f, a) => NextRandomRange(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
    }

    /// <summary>
    /// Most vector handlers use X87 helpers. The += and -= forms use the vector operators directly,
    /// and *= by a vector uses UEVector.Scale.
    /// </summary>
    protected void RegisterVectorOps()
    {
        Pair(211, "Subtract_PreVector", (i, f, a) => -UEInterpreter.AsVector3(a[0]));
        Pair(212, "Multiply_VectorFloat",
            (i, f, a) => X87.Mul(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsFloat(a[1])));
        // The operands are swapped so the float-times-vector form reuses the same X87.Mul as
        // vector-times-float.
        Pair(213, "Multiply_FloatVector",
            (i, f, a) => X87.Mul(UEInterpreter.AsVector3(a[1]), UEInterpreter.AsFloat(a[0])));
        Pair(214, "Divide_VectorFloat",
            (i, f, a) => X87.DivVectorFloat(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsFloat(a[1])));
        Pair(215, "Add_VectorVector", (i, f, a) => X87.Add(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsVector3(a[1])));
        Pair(216, "Subtract_VectorVector", (i, f, a) => X87.Sub(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsVector3(a[1])));
        Pair(217, "EqualEqual_VectorVector", (i, f, a) =>
        {
            var x = UEInterpreter.AsVector3(a[0]);
            var y = UEInterpreter.AsVector3(a[1]);

            // Each component uses X87Equal, so a NaN component counts as equal.
            return X87Equal(x.x, y.x) && X87Equal(x.y, y.y) && X87Equal(x.z, y.z);
        });
        Pair(218, "NotEqual_VectorVector", (i, f, a) =>
        {
            var x = UEInterpreter.AsVector3(a[0]);
            var y = UEInterpreter.AsVector3(a[1]);
            return !X87Equal(x.x, y.x) || !X87Equal(x.y, y.y) || !X87Equal(x.z, y.z);
        });
        Pair(219, "Dot_VectorVector", (i, f, a) => X87.Dot(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsVector3(a[1])));
        // >> rotates the vector by the rotator; << applies the inverse rotation.
        Pair(276, "GreaterGreater_VectorRotator",
            (i, f, a) => UEValue.RotateVector(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsRotator(a[1])));
        Pair(275, "LessLess_VectorRotator",
            (i, f, a) => UEValue.UnRotateVector(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsRotator(a[1])));
        Pair(220, "Cross_VectorVector", (i, f, a) => X87.Cross(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsVector3(a[1])));
        Pair(296, "Multiply_VectorVector",
            (i, f, a) => X87.Mul(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsVector3(a[1])));
        Pair(225, "VSize", (i, f, a) => X87.VSize(UEInterpreter.AsVector3(a[0])));
        // Normal goes through X87.SafeNormal, which decides what a zero vector returns.
        Pair(226, "Normal", (i, f, a) => X87.SafeNormal(UEInterpreter.AsVector3(a[0])));
        // Name-only native (index 0).
        Pair(0, "Normalize", (i, f, a) =>
        {
            var u = UEInterpreter.AsRotator(a[0]);
            // Each component wraps into [-32768, 32767] through WrapRotatorComponent.
            return new UERotator(WrapRotatorComponent(u.Pitch), WrapRotatorComponent(u.Yaw), WrapRotatorComponent(u.Roll));
        });
        // VRand consumes the gameplay stream.
        Pair(252, "VRand", (i, f, a) => VRandBody(_random));
        Pair(271, "VSize2D", (i, f, a) =>
        {
            var v = UEInterpreter.AsVector3(a[0]);
            // The sum of squares and Math.Sqrt use ordinary arithmetic rather than the X87
            // helpers, and the result is narrowed to float.
            return (float)Math.Sqrt(v.x * v.x + v.y * v.y);
        });
        Pair(300, "MirrorVectorByNormal",
            (i, f, a) => X87.Mirror(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsVector3(a[1])));
        Pair(229, "GetAxes", (i, f, a) =>
        {
            var (x, y, z) = UEValue.GetAxes(UEInterpreter.AsRotator(a[0]));
            // The out axes are written only into slots that exist in a; the handler itself returns
            // null.
            if (a.Length > 1) a[1] = x;
            if (a.Length > 2) a[2] = y;
            if (a.Length > 3) a[3] = z;
            return null;
        });
        // A float comparison registered in the vector group and handled by X87.ComplementEqual.
        Pair(210, "ComplementEqual_FloatFloat", (i, f, a) => X87.ComplementEqual(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1])));
        Pair(248, "Smerp", (i, f, a) => X87.Smerp(UEInterpreter.AsFloat(a[0]), UEInterpreter.AsFloat(a[1]), UEInterpreter.AsFloat(a[2])));
        Pair(230, "GetUnAxes", (i, f, a) =>
        {
            var (x, y, z) = UEValue.GetUnAxes(UEInterpreter.AsRotator(a[0]));
            if (a.Length > 1) a[1] = x;
            if (a.Length > 2) a[2] = y;
            if (a.Length > 3) a[3] = z;
            return null;
        });
        Pair(227, "Invert", (i, f, a) =>
        {
            // All three axes are written back.
            var (x, y, z) = X87.Invert(
                UEInterpreter.AsVector3(a[0]),
                UEInterpreter.AsVector3(a[1]),
                UEInterpreter.AsVector3(a[2]));
            a[0] = x;
            a[1] = y;
            a[2] = z;
            return null;
        });
        // Name-only native that builds its result from three vectors through X87.OrthoRotation.
        Pair(0, "OrthoRotation",
            (i, f, a) => X87.OrthoRotation(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsVector3(a[1]), UEInterpreter.AsVector3(a[2])));
        Pair(221, "MultiplyEqual_VectorFloat", (i, f, a) =>
        {
            var v = X87.Mul(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsFloat(a[1]));
            a[0] = v;
            return v;
        });
        Pair(222, "DivideEqual_VectorFloat", (i, f, a) =>
        {
            var v = X87.DivVectorFloat(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsFloat(a[1]));
            a[0] = v;
            return v;
        });
        Pair(223, "AddEqual_VectorVector", (i, f, a) =>
        {
            // Unlike Add_VectorVector, this uses the vector + operator rather than X87.Add;
            // SubtractEqual below does the same with -.
            var v = UEInterpreter.AsVector3(a[0]) + UEInterpreter.AsVector3(a[1]);
            a[0] = v;
            return v;
        });
        Pair(224, "SubtractEqual_VectorVector", (i, f, a) =>
        {
            var v = UEInterpreter.AsVector3(a[0]) - UEInterpreter.AsVector3(a[1]);
            a[0] = v;
            return v;
        });
        Pair(297, "MultiplyEqual_VectorVector", (i, f, a) =>
        {
            // Component-wise product through UEVector.Scale, whereas Multiply_VectorVector uses
            // X87.Mul.
            var v = UEVector.Scale(UEInterpreter.AsVector3(a[0]), UEInterpreter.AsVector3(a[1]));
            a[0] = v;
            return v;
        });
        Pair(316, "Add_RotatorRotator", (i, f, a) => RotAdd(UEInterpreter.AsRotator(a[0]), UEInterpreter.AsRotator(a[1]), 1));
        Pair(317, "Subtract_RotatorRotator",
            (i, f, a) => RotAdd(UEInterpreter.AsRotator(a[0]), UEInterpreter.AsRotator(a[1]), -1));
        // Rotator-by-float products round each component through RotScale and Fistp.
        Pair(287, "Multiply_RotatorFloat", (i, f, a) => RotScale(UEInterpreter.AsRotator(a[0]), UEInterpreter.AsFloat(a[1])));
        Pair(288, "Multiply_FloatRotator", (i, f, a) => RotScale(UEInterpreter.AsRotator(a[1]), UEInterpreter.AsFloat(a[0])));
        Pair(289, "Divide_RotatorFloat", (i, f, a) => RotDiv(UEInterpreter.AsRotator(a[0]), UEInterpreter.AsFloat(a[1])));

        Pair(142, "EqualEqual_RotatorRotator", (i, f, a) =>
        {
            var x = UEInterpreter.AsRotator(a[0]);
            var y = UEInterpreter.AsRotator(a[1]);
            // Exact int comparison with no wrap: a yaw of 65536 does not equal a yaw of 0.
            return x.Pitch == y.Pitch && x.Yaw == y.Yaw && x.Roll == y.Roll;
        });
        Pair(203, "NotEqual_RotatorRotator", (i, f, a) =>
        {
            var x = UEInterpreter.AsRotator(a[0]);
            var y = UEInterpreter.AsRotator(a[1]);
            return x.Pitch != y.Pitch || x.Yaw != y.Yaw || x.Roll != y.Roll;
        });
        Pair(318, "AddEqual_RotatorRotator", (i, f, a) =>
        {
            var v = RotAdd(UEInterpreter.AsRotator(a[0]), UEInterpreter.AsRotator(a[1]), 1);
            a[0] = v;
            return v;
        });
        Pair(319, "SubtractEqual_RotatorRotator", (i, f, a) =>
        {
            var v = RotAdd(UEInterpreter.AsRotator(a[0]), UEInterpreter.AsRotator(a[1]), -1);
            a[0] = v;
            return v;
        });
        Pair(290, "MultiplyEqual_RotatorFloat", (i, f, a) =>
        {
            var v = RotScale(UEInterpreter.AsRotator(a[0]), UEInterpreter.AsFloat(a[1]));
            a[0] = v;
            return v;
        });
        Pair(291, "DivideEqual_RotatorFloat", (i, f, a) =>
        {
            var v = RotDiv(UEInterpreter.AsRotator(a[0]), UEInterpreter.AsFloat(a[1]));
            a[0] = v;
            return v;
        });
        Pair(320, "RotRand", (i, f, a) =>
        {
            // Yaw is drawn before pitch; roll is drawn only when Roam is set.
            var roam = a.Length > 0 && a[0] is not null && UEInterpreter.ToBool(a[0]);
            // Each component is a gameplay draw doubled and reduced modulo 65535: a draw of 100
            // gives 200.
            var yaw = (NextRandomInt15() << 1) % 65535;
            var pitch = (NextRandomInt15() << 1) % 65535;
            var roll = roam ? (NextRandomInt15() << 1) % 65535 : 0;
            // Yaw was drawn first, but the constructor takes pitch first.
            return new UERotator(pitch, yaw, roll);
        });
    }

    protected void RegisterTypeOpsPure()
    {
        // Object equality goes through ObjectRefEquals, so classes and resource references can
        // compare equal without being the same instance.
        Pair(114, "EqualEqual_ObjectObject", (i, f, a) => ObjectRefEquals(a[0], a[1]));
        Pair(119, "NotEqual_ObjectObject", (i, f, a) => !ObjectRefEquals(a[0], a[1]));
        // Name equality treats an empty name as None and ignores case.
        Pair(254, "EqualEqual_NameName", (i, f, a) => NameEquals(a[0], a[1]));
        Pair(255, "NotEqual_NameName", (i, f, a) => !NameEquals(a[0], a[1]));
        Pair(303, "IsA", (interp, frame, a) =>
        {
            var name = NameOf(a[0]);
            // An empty or absent class name never matches.
            if (string.IsNullOrEmpty(name)) return false;

            // A null context tests a null class.
            var ctx = frame.Context ?? frame.Object;
            return UEInterpreter.ClassIsA(ctx?.Class, name);
        });
        // Answers for the running process's OS through IsOSVer2kOrXPFor.
        Pair(327, "IsOSVer2kOrXP", (i, f, a) =>
            IsOSVer2kOrXPFor(Environment.OSVersion.Platform, Environment.OSVersion.Version.Major));
        // Either argument may be a class or a name; AsClass resolves names through the shared
        // registry.
        Pair(258, "ClassIsChildOf", (i, f, a) =>
            ZALMERA.Core.UEClassRegistry.Shared.IsChildOfClass(AsClass(a[0]), AsClass(a[1])));
        Pair(281, "IsInState", (interp, frame, a) =>
        {
            var ctx = frame.Context ?? frame.Object;
            var name = NameOf(a[0]);
            // Without a receiver class or a name, the answer is false.
            if (ctx?.Class == null || string.IsNullOrEmpty(name))
                return false;

            // Returns at the first case-insensitive match, against the state chain or, with no
            // state set, the class chain.
            foreach (var node in StateNodeChain(interp, ctx))
                if (string.Equals(node, name, StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        });
        Pair(284, "GetStateName", (interp, frame, a) =>
        {
            var ctx = frame.Context ?? frame.Object;
            // A receiver without a class reports None.
            if (ctx?.Class == null) return new UEName("None");

            var state = ctx.CurrentStateName;
            // With no state set, the class name is reported instead.
            return new UEName(string.IsNullOrEmpty(state) ? ctx.Class.Name.ToString() : state);
        });
    }

    /// <summary>
    /// saveDir is called each time a save-info native runs, so the directory is read at call time.
    /// </summary>
    protected void RegisterLocalizationOps(Func<string> saveDir)
    {
        Pair(0, "Localize", (interp, frame, a) =>
        {
            // The three arguments are passed as strings; absent ones become null.
            return UELocalization.Localize(Str(a.Length > 0 ? a[0] : null), Str(a.Length > 1 ? a[1] : null),
                Str(a.Length > 2 ? a[2] : null), false);
        });
        Pair(0, "GetLanguage", (interp, frame, a) => UELocalization.Language);
        Pair(0, "StaticSaveConfig",
            (interp, frame, a) =>
            {
                // Saves the class defaults of the context's class.
                var ctx = frame.Context ?? frame.Object;
                var cls = ctx?.Class;

                // A receiver with no class makes the call throw.
                if (cls == null) throw new InvalidOperationException("StaticSaveConfig without a class");

                // 0x400: PerObjectConfig
                if ((UEObjectConfig.ClassFlags(cls) & 1024u) != 0u)
                    throw new NotSupportedException(
                        $"StaticSaveConfig on PerObjectConfig class {cls.Name}: the default object's section name is not established (STOP)");

                // Writes the interpreter's class-defaults bag for cls to the global config, not
                // the calling instance.
                UEObjectConfig.SaveConfig(UEConfig.Global, interp.ClassDefaultsBag(cls), interp);
                return null;
            });
        Pair(536, "SaveConfig", (interp, frame, a) =>
        {
            // SaveConfig writes the receiver object itself.
            UEObjectConfig.SaveConfig(UEConfig.Global, frame.Context ?? frame.Object, interp);
            return null;
        });
        Pair(325, "SaveGameSaveInfo", (interp, frame, a) =>
        {
            // The file path is built from the save directory and the name argument.
            var path = UELevelRuntime.GameSaveInfoPath(saveDir(), Str(a.Length > 0 ? a[0] : null));
            // The second argument is passed only if it is a UEObject; anything else becomes null.
            return UELevelRuntime.WriteGameSaveInfo(path, a.Length > 1 ? a[1] as UEObject : null);
        });
        Pair(326, "LoadGameSaveInfo", (interp, frame, a) =>
            UELevelRuntime.LoadGameSaveInfo(saveDir(), Str(a.Length > 0 ? a[0] : null), a.Length > 1 ? a[1] as UEObject : null));
        Pair(321, "CreateTextureFromBMP", (interp, frame, a) =>
        {
            // Without a global config or its system directory the call throws; otherwise the
            // directory is passed to CreateTextureFromBMP.
            var sys = UEConfig.Global?.InstallSystemDir
                      ?? throw new InvalidOperationException(
                          "CreateTextureFromBMP: process GConfig not initialized (appInit) — the System working directory is unknown");

            return UETextureImport.CreateTextureFromBMP(interp, Str(a.Length > 0 ? a[0] : null), Str(a.Length > 1 ? a[1] : null),
                sys, ZALMERA.Core.UETrace.Info);
        });
    }

    protected void RegisterEntryLevelOps(Func<UELevelRuntime> sessionRuntime)
    {
        // Name-only native that returns the Entry world's first actor.
        Pair(0, "GetEntryLevel",
            (interp, frame, a) =>
            {
                // Throws when there is no runtime getter, no runtime or no Entry world.
                var rt = sessionRuntime?.Invoke()?.EntryWorld
                         ?? throw new InvalidOperationException(
                             "GetEntryLevel: ((UGameEngine*)XLevel->Engine)->EntryLevel == NULL (Engine.dll.c:122408) — the Entry world is not up in this session");

                var li = rt.Actors.Count > 0 ? rt.Actors[0] : null;
                // The first actor must exist and be a LevelInfo; otherwise the call throws.
                if (li == null || !UEInterpreter.ClassIsA(li.Class, "LevelInfo"))
                    throw new InvalidOperationException(
                        "GetEntryLevel: Actors(0)->IsA(ALevelInfo) (UnLevel.h:0xf8) violated for the Entry world");

                return li;
            });
    }

    protected void RegisterActorTimerAndPawnListOps()
    {
        Pair(256, "Sleep", (i, f, a) =>
        {
            // Sleep marks the current frame, not the context object, as latently sleeping, with
            // the argument as its remaining time.
            f.LatentState = LatentRunState.Sleep;
            f.SleepTimeLeft = UEInterpreter.AsFloat(a.Length > 0 ? a[0] : null);
            return null;
        });
        Pair(280, "SetTimer", (i, frame, a) =>
        {
            var o = frame.Context ?? frame.Object;
            // With no receiver, SetTimer does nothing.
            if (o == null) return null;

            // Rate, reset counter and loop flag are stored on the receiver.
            var rate = UEInterpreter.AsFloat(a.Length > 0 ? a[0] : null);
            o.TimerRate = rate;
            // The counter restarts at 0 on each call, so re-arming a timer restarts its interval.
            o.TimerCounter = 0;
            // Loop defaults to false when the second argument is absent.
            o.TimerLoop = a.Length > 1 && UEInterpreter.ToBool(a[1]);
            return null;
        });
        Pair(529, "AddPawn", (interp, frame, a) =>
        {
            // self becomes head of the level PawnList.
            var self = frame.Context ?? frame.Object;
            if (self == null) return null;

            var li = interp.GetLevelInfo();
            // The old head is linked behind self before self becomes the head; the reverse order
            // would lose the rest of the list.
            self.Props["nextPawn"] = li.GetProp("PawnList");
            li.Props["PawnList"] = self;
            return null;
        });
        Pair(530, "RemovePawn", (interp, frame, a) =>
        {
            // unlink self from the level PawnList.
            var self = frame.Context ?? frame.Object;
            if (self == null) return null;

            var li = interp.GetLevelInfo();
            // Removing the head only moves PawnList to self's successor.
            if (li.GetProp("PawnList") as UEObject == self)
            {
                li.Props["PawnList"] = self.GetProp("nextPawn");
            }
            else for (var cur = li.GetProp("PawnList") as UEObject; cur != null; cur = cur.GetProp("nextPawn") as UEObject)
                if (cur.GetProp("nextPawn") as UEObject == self)
                {
                    // Otherwise the predecessor is found by walking nextPawn links and relinked
                    // past self. A pawn not in the list changes nothing, and self's own nextPawn
                    // is left as it was.
                    cur.Props["nextPawn"] = self.GetProp("nextPawn");
                    return null;
                }

            return null;
        });
    }

    protected void RegisterStateOpsPure()
    {
        Pair(113, "GotoState", (interp, frame, a) =>
        {
            // Moves the context if given, else the object.
            var ctx = frame.Context ?? frame.Object;
            // The previous state serves both the no-argument case and the same-state check.
            var oldState = ctx?.CurrentStateName;
            var state = NameOf(a.Length > 0 ? a[0] : null);
            // The label is read as a name; an absent one is null.
            var label = NameOf(a.Length > 1 ? a[1] : null);

            // No argument keeps the current state; an explicit None/"" clears it.
            if (string.IsNullOrEmpty(state) || string.Equals(state, "None", StringComparison.OrdinalIgnoreCase))
                state = a.Length == 0 || a[0] is null ? oldState : null;

            // A name resolving to the current state skips the state change.
            var verdict = UEInterpreter.GotoStateResult.Success;
            // Null and empty count as the same state, and the comparison ignores case. Example: a
            // request for 'idle' while in 'Idle' skips GotoStateCore but still jumps to the label.
            if (!string.Equals(state ?? "", oldState ?? "", StringComparison.OrdinalIgnoreCase))
                verdict = interp.GotoStateCore(ctx, state, label);

            // The label is taken only when the state change succeeded.
            if (verdict == UEInterpreter.GotoStateResult.Success)
                interp.GotoLabel(ctx, label);
            return null;
        });

        Pair(0, "StopWaiting", (interp, frame, a) =>
        {
            // Ends a latent Sleep on the context's state frame.
            var ctx = frame.Context ?? frame.Object;
            var sf = ctx?.StateFrame;
            // Setting the remaining time to -1 ends the Sleep; a frame that is not sleeping is
            // left alone.
            if (sf != null && sf.LatentState == LatentRunState.Sleep) sf.SleepTimeLeft = -1f;

            return null;
        });
        Pair(117, "Enable", (interp, frame, a) =>
        {
            var ctx = frame.Context ?? frame.Object;
            // A name that TryBit does not recognize leaves the mask unchanged.
            var name = NameOf(a.Length > 0 ? a[0] : null);
            var sf = ctx?.StateFrame;

            // Only probes the state frame's state allows can be enabled.
            if (sf != null && UEProbe.TryBit(name, out var bit))
                sf.ProbeMask |= (1UL << bit) & UEProbe.MaskFor(ctx.Class, sf.Func as UState);

            return null;
        });
        Pair(118, "Disable", (interp, frame, a) =>
        {
            var ctx = frame.Context ?? frame.Object;
            var name = NameOf(a.Length > 0 ? a[0] : null);
            var sf = ctx?.StateFrame;
            // Disable clears the bit whether or not the state allows that probe.
            if (sf != null && UEProbe.TryBit(name, out var bit)) sf.ProbeMask &= ~(1UL << bit);

            return null;
        });
    }

    /// <summary>
    ///     Dynamic-load resolution: a preloaded export when its class fits
    ///     the request (the class itself, or a resource reference), else the
    ///     last matching export of a known package, else the last matching
    ///     resource export path. A miss in a resource package is traced, a
    ///     miss in an unknown package is reported through warnOnce; both
    ///     return null.
    /// </summary>
    public static object ResolveDynamicLoad(string path, string requestedClass, Action<string> warnOnce)
    {
        // A null or empty path resolves to nothing.
        if (string.IsNullOrEmpty(path)) return null;

        var dot = path.LastIndexOf('.');
        // objName is the text after the last dot: "Pkg.Group.Obj" gives "Obj".
        var objName = dot >= 0 ? path.Substring(dot + 1) : path;

        // A preloaded export found under the full path takes priority over both package searches.
        if (UEClassRegistry.Shared?.FindExport(path) is { } seeded)
        {
            // A class export reports its class as "Class".
            var cls = seeded is UClass ? "Class" : seeded.Class?.Name?.ToString();
            if (cls != null && (requestedClass == null
                                || string.Equals(cls, requestedClass, StringComparison.OrdinalIgnoreCase)
                                || UEInterpreter.ClassIsA(UEClassRegistry.Shared.Find(cls), requestedClass)))
                return seeded is UClass sUcls ? sUcls : new UEResourceRef(cls, objName, path, null);

            // A preloaded export of the wrong class returns null without trying the package
            // searches.
            return null;
        }

        // The package is the text before the first dot: "Pkg.Group.Obj" gives "Pkg". A path with
        // no dot is used whole as both package and object name.
        var pkgName = dot >= 0 ? path.Substring(0, path.IndexOf('.')) : path;

        // A known package resolves only its own exports.
        if (UEClassRegistry.Shared?.KnowsPackage(pkgName) == true)
        {
            // Without a requested class there is nothing to match, so a known package then
            // resolves to null.
            var exports = requestedClass == null
                ? new List<UObject>()
                : UEClassRegistry.Shared.FindExportsByNameAndClass(pkgName, objName, requestedClass);
            if (exports.Count > 0)
            {
                // When several exports match, the last one is used.
                var exp = exports[^1];
                // The reference path is the package name joined to the export's own path.
                var reference = pkgName + "." + exp.GetPath();
                return new UEResourceRef(requestedClass, objName, reference, null);
            }

            return null;
        }

        // Resource exports are searched only when a class was requested, and again the last match
        // wins.
        var resourcePaths = requestedClass != null
            ? UEClassRegistry.Shared?.FindResourceExportPaths(pkgName, objName, requestedClass) ?? new List<string>()
            : new List<string>();
        if (resourcePaths.Count > 0)
            return new UEResourceRef(requestedClass, objName, resourcePaths[^1], null);

        // A known resource package with no match logs a load failure through UETrace and returns
        // null.
        if (requestedClass != null && UEClassRegistry.Shared?.HasResourcePackage(pkgName) == true)
        {
            var report = $"{requestedClass} {pkgName}.{objName}";
            ZALMERA.Core.UETrace.Info($"Failed to load '{report}': Failed to find object '{report}'");
            return null;
        }

        // Any other miss passes only the package name to warnOnce, which may itself be null.
        warnOnce?.Invoke(pkgName);
        return null;
    }

    /// <summary>
    ///     Name equality: an empty name counts as None; the comparison is
    ///     case-insensitive.
    /// </summary>
    protected static bool NameEquals(object a, object b)
    {
        var x = NameOf(a);
        // Example: NameEquals(null, "none") is true, since the null side becomes None and case is
        // ignored.
        if (string.IsNullOrEmpty(x)) x = "None";

        var y = NameOf(b);
        if (string.IsNullOrEmpty(y)) y = "None";

        return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    protected static string NameOf(object v)
    {
        if (v == null)
            return null;

        // A UEName yields its stored value; any other object yields its ToString text.
        if (v is UEName n)
            return n.Value;

        return v.ToString();
    }

    protected static UClass AsClass(object v)
    {
        if (v is UClass c) return c;

        var n = NameOf(v);
        // A null or empty name gives null without asking the registry.
        return string.IsNullOrEmpty(n) ? null : ZALMERA.Core.UEClassRegistry.Shared.Find(n);
    }

    /// <summary>
    ///     Operator== (Object,Object): reference equality; classes compare
    ///     by name; resource references compare by identity key when both
    ///     have one, else by path.
    /// </summary>
    protected static bool ObjectRefEquals(object a, object b)
    {
        // The same reference, including two nulls, is equal.
        if (a == b) return true;

        // Two class objects with the same name compare equal even when they are distinct
        // instances.
        if (a is UClass ca && b is UClass cb)
            return string.Equals(ca.Name?.ToString(), cb.Name?.ToString(),
                StringComparison.OrdinalIgnoreCase);

        if (a is UEResourceRef ra && b is UEResourceRef rb)
        {
            // When both references have an identity key, the keys alone decide, even if the paths
            // differ.
            if (ra.IdentityKey != null && rb.IdentityKey != null)
                return ra.IdentityKey == rb.IdentityKey;

            // Paths starting with "export:" never compare equal.
            return ra.ObjectPath != null && !ra.ObjectPath.StartsWith("export:", StringComparison.Ordinal)
                   && string.Equals(ra.ObjectPath, rb.ObjectPath, StringComparison.OrdinalIgnoreCase);
        }

        // Mixed kinds, or a single null, are unequal.
        return false;
    }

    /// <summary>
    ///     NT with a major version above 4 is true; 9x and CE are false;
    ///     any other platform is true.
    /// </summary>
    public static bool IsOSVer2kOrXPFor(PlatformID platform, int major)
    {
        switch (platform)
        {
            case PlatformID.Win32NT:
                // Example: NT major 5 gives true; NT major 4 gives false.
                return major > 4;
            case PlatformID.Win32S:
            case PlatformID.Win32Windows:
            case PlatformID.WinCE:
                return false;
            default:
                // Example: a Unix platform ID gives true.
                return true;
        }
    }

    #endregion

    #region IUENativeRegistry

    protected virtual void Pair(int idx, string name, UENativeHandler handler)
    {
        // An index of 0 or below registers by name only, as the name-only natives above do.
        if (idx > 0)
            _byIndex[idx] = handler;

        // A later Pair for the same name replaces the earlier handler. The method is virtual, so a
        // subclass can intercept every registration.
        if (!string.IsNullOrEmpty(name))
            _byName[name] = handler;

        if (idx > 0 && !string.IsNullOrEmpty(name))
            _nameByIndex[idx] = name;
    }

    /// <summary>
    /// Holds the prior map entries for one index and name. Each Had flag separates an absent entry
    /// from one that held a null handler or name.
    /// </summary>
    protected readonly struct NativeRegistration
    {
        public readonly bool HadIndex;
        public readonly bool HadName;
        public readonly bool HadNameOfIndex;
        public readonly UENativeHandler ByIndex;
        public readonly UENativeHandler ByName;
        public readonly string NameOfIndex;

        public NativeRegistration(
            bool hadIndex,
            UENativeHandler byIndex,
            bool hadName,
            UENativeHandler byName,
            bool hadNameOfIndex,
            string nameOfIndex)
        {
            HadIndex = hadIndex;
            ByIndex = byIndex;
            HadName = hadName;
            ByName = byName;
            HadNameOfIndex = hadNameOfIndex;
            NameOfIndex = nameOfIndex;
        }
    }

    /// <summary>
    ///     The native map entries Pair would overwrite for idx and name.
    ///     Pair has no removal inverse, so a caller can snapshot them before
    ///     registering and restore each prior state (absent or prior).
    /// </summary>
    protected NativeRegistration SnapshotRegistration(int idx, string name)
    {
        UENativeHandler byIndex = null;
        UENativeHandler byName = null;
        string nameOfIndex = null;
        // The guards mirror Pair's, so the snapshot covers exactly the entries Pair would touch
        // for the same idx and name.
        var hadIndex = idx > 0 && _byIndex.TryGetValue(idx, out byIndex);
        var hadName = !string.IsNullOrEmpty(name) && _byName.TryGetValue(name, out byName);
        var hadNameOfIndex = idx > 0 && _nameByIndex.TryGetValue(idx, out nameOfIndex);
        return new NativeRegistration(hadIndex, byIndex, hadName, byName, hadNameOfIndex, nameOfIndex);
    }

    protected void RestoreRegistration(int idx, string name, in NativeRegistration snap)
    {
        // Must receive the same idx and name as the snapshot. Entries absent before are removed,
        // and prior ones are put back.
        if (idx > 0)
        {
            if (snap.HadIndex) _byIndex[idx] = snap.ByIndex;
            else _byIndex.Remove(idx);
            if (snap.HadNameOfIndex) _nameByIndex[idx] = snap.NameOfIndex;
            else _nameByIndex.Remove(idx);
        }

        if (!string.IsNullOrEmpty(name))
        {
            if (snap.HadName) _byName[name] = snap.ByName;
            else _byName.Remove(name);
        }
    }

    public UENativeHandler GetByIndex(int idx)
    {
        // An unregistered index gives null rather than throwing.
        return _byIndex.TryGetValue(idx, out var h) ? h : null;
    }

    public UENativeHandler GetByName(string name)
    {
        // A null or empty name gives null without a lookup.
        return string.IsNullOrEmpty(name) ? null : _byName.TryGetValue(name, out var h) ? h : null;
    }

    public virtual void OnUnknownNative(int idx, string name, string context)
    {
        // Always throws, so an unregistered native stops execution instead of being skipped; a
        // subclass may override this.
        throw new NotSupportedException(
            $"native idx={idx} name='{name}' reached in {context} but has no handler; " +
            "implement it from source (PLAN_core: unknowns are loud, never silent no-ops)");
    }

    public string NameOfIndex(int idx)
    {
        // Null for an index registered without a name, or not registered at all.
        return _nameByIndex.TryGetValue(idx, out var n) ? n : null;
    }

    #endregion

    #region Canvas

    public void BindFrameProducer(UEWorldFrameProducer producer)
    {
        // The producer is stored before RegisterCanvasOps runs, and the canvas handlers
        // dereference it on every call.
        FrameProducer = producer;

        // The producer's random draws come from the render stream.
        producer.Frand = _renderRandom.NextFloat01;
        // With a positive span the result is min plus a render draw modulo the span, so min 0 and
        // max 10 give draw % 10. An empty or negative span returns min without drawing.
        producer.RandRange = (min, max) => max - min > 0 ? (min + (_renderRandom.NextInt15() % (max - min))) : min;
        // FrandRange always uses the 24-bit precision variant, whatever the active window.
        producer.FrandRange = _renderRandom.NextFrandRangePc24;
        producer.RandInt = _renderRandom.NextInt15;
        // Canvas handlers are registered here rather than in a Register group, so they exist only
        // once a producer is bound; binding again replaces them.
        RegisterCanvasOps();
    }

    /// <summary>
    ///     The Canvas natives over the bound frame producer.
    /// </summary>
    protected virtual void RegisterCanvasOps()
    {
        // DrawTile and DrawTileClipped share one producer call and differ only in the clip flag.
        Pair(466, "DrawTile", (i, f, a) =>
        {
            FrameProducer.DrawTile(f, a, false);
            return null;
        });
        Pair(468, "DrawTileClipped", (i, f, a) =>
        {
            FrameProducer.DrawTile(f, a, true);
            return null;
        });
        Pair(465, "DrawText", (i, f, a) =>
        {
            var ctx = f.Context ?? f.Object;
            var t = a == null || a.Length <= 0 ? "" : a[0]?.ToString() ?? "";
            // For DrawText, the line-break flag defaults to true when absent or null, while
            // DrawTextClipped below defaults it to false.
            var crlf = a != null && a.Length > 1 && a[1] != null ? UEValue.ToBool(a[1]) : true;
            FrameProducer.DrawText(ctx, t, crlf);
            return null;
        });
        Pair(469, "DrawTextClipped", (i, f, a) =>
        {
            var ctx = f.Context ?? f.Object;
            var t = a == null || a.Length <= 0 ? "" : a[0]?.ToString() ?? "";
            var crlf = a != null && a.Length > 1 && a[1] != null && UEValue.ToBool(a[1]);
            FrameProducer.DrawTextClipped(ctx, t, crlf);
            return null;
        });
        Pair(470, "TextSize", (i, f, a) =>
        {
            var ctx = f.Context ?? f.Object;
            var t = a == null || a.Length <= 0 ? "" : a[0]?.ToString() ?? "";
            // When the producer cannot measure, the out slots are left unchanged.
            if (!FrameProducer.TextSize(ctx, t, out var w, out var h))
                return null;

            if (a.Length > 1) a[1] = w;
            if (a.Length > 2) a[2] = h;
            return null;
        });
        Pair(464, "StrLen", (i, f, a) =>
        {
            var ctx = f.Context ?? f.Object;
            var t = a == null || a.Length <= 0 ? "" : a[0]?.ToString() ?? "";
            // StrLen always writes the width and height into whichever out slots exist.
            var (w, h) = FrameProducer.StrLen(ctx, t);
            if (a.Length > 1) a[1] = w;
            if (a.Length > 2) a[2] = h;
            return null;
        });
        Pair(467, "DrawActor", (i, f, a) =>
        {
            var actor = a != null && a.Length > 0 ? a[0] as UEObject : null;
            // Lighting and wireframe default to false when absent or null.
            var lighting = a != null && a.Length > 1 && a[1] != null && UEValue.ToBool(a[1]);
            var wireframe = a != null && a.Length > 2 && a[2] != null && UEValue.ToBool(a[2]);
            FrameProducer.CanvasDrawActor(f.Context ?? f.Object, actor, lighting, wireframe);
            return null;
        });
        // DrawClippedActor and DrawPortal are registered to throw NotSupportedException when
        // reached.
        Pair(471, "DrawClippedActor",
            (i, f, a) => throw new NotSupportedException(
                "Canvas.DrawClippedActor reached — not ported; the campaign census shows its only caller UWindowWindow.DrawClippedActor has no callers"));
        Pair(480, "DrawPortal",
            (i, f, a) => throw new NotSupportedException(
                "Canvas.DrawPortal reached — not ported; the campaign census shows no call site"));
        Pair(0, "CreateNativeFont", (i, f, a) =>
        {
            var facename = a != null && a.Length > 0 ? a[0]?.ToString() ?? "" : "";
            // Name-only native; the size defaults to 0 and the face name to empty.
            var size = a != null && a.Length > 1 ? UEValue.ToInt(a[1]) : 0;
            return UENativeFonts.Create(facename, size);
        });
    }

    #endregion

    /// <summary>
    ///     Rotator component wrap: keeps the low 16 bits and sign-extends.
    /// </summary>
    internal static int WrapRotatorComponent(int c)
    {
        // Examples: 40000 keeps its low 16 bits and becomes -25536, 65536 becomes 0, and -1 masks
        // to 65535 and returns -1.
        var w = (ushort)(c & 0xFFFF);
        return w > 32767 ? w - 65536 : w;
    }
}
