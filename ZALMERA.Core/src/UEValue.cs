using ZALMERA.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UELib;
using UELib.Core;
using UELib.Flags;
using static UELib.Core.UMetaObject;

#pragma warning disable CS8618, CS0169

namespace ZALMERA.UEScript
{
    /// <summary>
    /// Runtime carrier for a UnrealScript 'name' value.
    /// Treats UELib.UName as opaque: wraps its formatted string.
    /// </summary>
    public class UEName
    {
        public string Value;

        public UEName(string value)
        {
            Value = value;
        }

        public UEName(UName name)
        {
            // A null UName becomes "None", which == treats as the zero name.
            Value = name?.ToString() ?? "None";
        }

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>
    /// Runtime representation of a resource reference such as Class'Package.Object'.
    /// </summary>
    public class UEResourceRef
    {
        public readonly string Class;
        public readonly string Name;
        public readonly string ObjectPath;
        public readonly string IdentityKey;

        // resolve-once memos
        internal object MeshMemo, AnimMemo;

        public UEResourceRef(string resourceClass, string name, string objectPath = null, string identityKey = null)
        {
            Class = resourceClass;
            Name = name;
            ObjectPath = objectPath;
            IdentityKey = identityKey;
        }

        /// <summary>
        /// ObjectPath wins over Name: class Texture with name Foo and no path prints Texture'Foo'.
        /// </summary>
        public override string ToString() => $"{Class}'{ObjectPath ?? Name}'";
    }

    public sealed class UEModelRef
    {
        public string Name { get; }
        public int ExportIndex { get; }
        public UEModelRef(string name, int exportIndex)
        {
            Name = name;
            ExportIndex = exportIndex;
        }

        public override string ToString()
        {
            return $"UEModelRef {{ Name = {Name}, ExportIndex = {ExportIndex} }}";
        }
    }

    /// <summary>
    /// Runtime values for UnrealScript semantics.
    /// Maps UnrealScript types to C# runtime representations:
    ///   int -> int
    ///   float -> float
    ///   string -> string
    ///   name -> UEName
    ///   object/class/actor -> UEObject
    ///   bool -> bool
    ///   array -> List&lt;object&gt;
    ///   struct (Vector/Rotator/Color/Plane) -> UEVector/UERotator/UEPlane
    /// </summary>
    public static class UEValue
    {
        public static object CopyValue(object v)
        {
            // UnrealScript struct assignment deep-copies the whole value — including nested struct and
            // dynamic-array fields, which are value types too. A shallow copy would alias e.g.
            // `Block.List` between two Blocks.
            switch (v)
            {
                case UEObject o when o.IsStruct:
                    return o.CloneStruct();
                // Each element is copied through CopyValue, so arrays of structs and nested arrays
                // share no elements with the source.
                case List<object> list:
                    return list.ConvertAll(CopyValue);
                default:
                    return v;
            }
        }

        /// <summary>
        /// Caps a string constant at 1023 characters; longer values are stored truncated.
        /// </summary>
        public static string AnsiStringConst(string s)
        {
            // A 2000-character string keeps its first 1023 characters; null passes through.
            if (s == null || s.Length <= 1023) return s;
            return s.Substring(0, 1023);
        }

        /// <summary>
        /// UnrealScript memberwise struct ==.
        /// An unset member is taken to be its type zero.
        /// Nested dynamic arrays compare element-wise.
        /// </summary>
        public static bool StructEquals(object a, object b)
        {
            if (object.ReferenceEquals(a, b)) return true;

            UEObject oa = a as UEObject;
            UEObject ob = b as UEObject;

            // A null on one side counts as a struct with every member unset.
            if ((oa != null && oa.IsStruct) || (ob != null && ob.IsStruct))
            {
                // The union of both member sets is compared, so a member set on only one side must
                // equal its type zero: a struct holding X=0 equals one with no X.
                var names = new HashSet<string>(UEPropNameComparer.Instance);
                if (oa != null)
                    foreach (string k in oa.Props.Keys) names.Add(k);
                if (ob != null)
                    foreach (string k in ob.Props.Keys) names.Add(k);

                foreach (string name in names)
                {
                    object va = oa != null ? oa.GetProp(name) : null;
                    object vb = ob != null ? ob.GetProp(name) : null;
                    if (!MemberIdentical(va, vb)) return false;
                }

                return true;
            }

            // Plain structs compare per member; -0 == +0, and a NaN member matches anything.
            if (a is UEVector va2 && b is UEVector vb2)
                return FloatIdentical(va2.x, vb2.x) && FloatIdentical(va2.y, vb2.y)
                    && FloatIdentical(va2.z, vb2.z);
            if (a is UEPlane pa && b is UEPlane pb)
                return FloatIdentical(pa.X, pb.X) && FloatIdentical(pa.Y, pb.Y)
                    && FloatIdentical(pa.Z, pb.Z) && FloatIdentical(pa.W, pb.W);

            return ValueEquals(a, b);
        }

        /// <summary>
        /// -0 equals +0, and a NaN on either side matches any value.
        /// </summary>
        private static bool FloatIdentical(float a, float b) =>
            a == b || float.IsNaN(a) || float.IsNaN(b);

        /// <summary>
        /// UnrealScript vector-to-bool conversion ('if(Velocity)' style tests):
        /// nonzero if ANY component is nonzero; zero iff ALL components are zero.
        /// </summary>
        public static bool VectorToBool(UEVector v)
        {
            // A NaN component counts as zero, so (NaN,0,0) is false.
            static bool NonZero(float c) => c != 0 && !float.IsNaN(c);

            return NonZero(v.x) || NonZero(v.y) || NonZero(v.z);
        }

        /// <summary>
        /// The order of checks matters: strings before structs, structs before floats, and a float
        /// against an int falls through to ValueEquals.
        /// </summary>
        private static bool MemberIdentical(object ma, object mb)
        {
            // Strings compare case-insensitively.
            if (ma is string sa && mb is string sb)
                return UENativesCore.AsciiStricmpEquals(sa, sb);
            if ((ma is UEObject oa && oa.IsStruct) || (mb is UEObject ob && ob.IsStruct))
                return StructEquals(ma, mb);
            if (ma is float fa && mb is float fb) return FloatIdentical(fa, fb);
            if (ma is UEVector || ma is UEPlane)
                return StructEquals(ma, mb);   // nested plain struct

            // Dynamic arrays in struct members compare element-wise.
            if (ma is IList la && mb is IList lb)
            {
                // Arrays of different length differ even when the extra elements are zero.
                if (la.Count != lb.Count) return false;
                for (int i = 0; i < la.Count; i++)
                    if (!MemberIdentical(la[i], lb[i])) return false;
                return true;
            }

            return ValueEquals(ma, mb);
        }

        /// <summary>
        /// UnrealScript '==' value comparison.
        /// A null compares equal to its counterpart's type zero; numbers compare across
        /// int, byte and float; names compare case-insensitively.
        /// </summary>
        public static bool ValueEquals(object a, object b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null && b == null) return true;

            // UnrealScript compares against null (unbound cache removes, etc.)
            if (a == null) return IsTypeZero(b);
            // A null matches 0, false, an empty string or the name None, never an object.
            if (b == null) return IsTypeZero(a);

            // Same-type comparisons first.
            if (a is int ia && b is int ib) return ia == ib;
            // Ints were compared exactly above; mixed numeric types compare as floats, so 16777217
            // equals 16777216f.
            if (a is (int or byte or float) && b is (int or byte or float))
                return AsFloat(a) == AsFloat(b);
            if (a is bool ba && b is bool bb) return ba == bb;
            // Plain string == is case-sensitive, unlike struct members and case labels.
            if (a is string sa && b is string sb) return sa == sb;
            if (a is UEName na && b is UEName nb) return string.Equals(na.Value, nb.Value, StringComparison.OrdinalIgnoreCase);

            return a.Equals(b);
        }

        /// <summary>
        /// UnrealScript case-value comparison ('case' labels): strings and names compare
        /// case-insensitively, floats and vectors bit for bit; everything else as '=='.
        /// </summary>
        public static bool SwitchCaseMatches(object condVal, object caseVal)
        {
            // Floats compare by bits here: -0 and +0 do not match, and a NaN matches only a NaN
            // with the same bits, unlike == and StructEquals.
            return (condVal, caseVal) switch
            {
                (string l, string r) => UENativesCore.AsciiStricmpEquals(l, r),
                (float l, float r2) => BitConverter.SingleToInt32Bits(l) == BitConverter.SingleToInt32Bits(r2),
                (UEVector l, UEVector r2) =>
                    BitConverter.SingleToInt32Bits(l.x) == BitConverter.SingleToInt32Bits(r2.x)
                    && BitConverter.SingleToInt32Bits(l.y) == BitConverter.SingleToInt32Bits(r2.y)
                    && BitConverter.SingleToInt32Bits(l.z) == BitConverter.SingleToInt32Bits(r2.z),
                (UEName l, UEName r2) => UENativesCore.AsciiStricmpEquals(l.Value, r2.Value),
                _ => ValueEquals(condVal, caseVal),
            };
        }

        /// <summary>
        /// Whether a value equals the zero of its type (what a null compares equal to).
        /// </summary>
        private static bool IsTypeZero(object v) => v switch
        {
            int i => i == 0,
            byte b => b == 0,
            float f => f == 0f,
            bool bo => !bo,
            string s => s.Length == 0,
            UEName n => string.Equals(n.Value, "None", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };

        /// <summary>Convert to byte (UnrealScript byte).</summary>
        public static byte AsByte(object v) => v switch
        {
            byte b => b,
            int i => (byte)(i & 0xFF),
            float f => (byte)((int)f & 0xFF),
            bool bo => (byte)(bo ? 1 : 0),
            _ => 0
        };

        //--------------------------------------------------------------
        // Primary coercion helpers
        //--------------------------------------------------------------

        /// <summary>Convert to vector (UnrealScript Vector type). Null yields the zero vector.</summary>
        public static UEVector AsVector3(object v) => v switch
        {
            UEVector vc => vc,
            // A foreign Vector3 type in prop storage is an error.
            null => UEVector.zero,
            _ when v.GetType().Name == "Vector3" && v.GetType() != typeof(UEVector)
                => throw new InvalidOperationException(
                    $"foreign vector type '{v.GetType().FullName}' leaked into prop storage: {v}"),
            _ => UEVector.zero,
        };

        /// <summary>
        /// Anything that is not a rotator yields the default rotator.
        /// </summary>
        public static UERotator AsRotator(object v) => v is UERotator rr ? rr : default;
        /// <summary>
        /// A vector becomes a plane with W 0; a generic struct reads its X, Y, Z and W members,
        /// missing ones as 0.
        /// </summary>
        public static UEPlane AsPlane(object v) => v switch
        {
            UEPlane pp => pp,
            UEVector vv => new UEPlane(vv, 0f),
            UEObject o when o.IsStruct => new UEPlane(new UEVector(
                AsFloat(o.GetProp(PK.X)), AsFloat(o.GetProp(PK.Y)), AsFloat(o.GetProp(PK.Z))),
                AsFloat(o.GetProp(PK.W))),
            _ => new UEPlane(UEVector.zero, 0f),
        };

        /// <summary>
        /// Convert to float. Null and unknown values yield 0.
        /// </summary>
        public static float AsFloat(object v) => v switch
        {
            float f => f,
            int i => i,
            byte b => b,
            bool bo => bo ? 1f : 0f,
            string s when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) => r,
            _ => 0f,
        };

        /// <summary>
        /// Leading-integer string parse: leading whitespace is skipped, then an optional
        /// '-' or '+', then digits accumulated as a uint and negated for '-'.
        /// Values past int.MaxValue wrap instead of throwing.
        /// </summary>
        public static int LeadingAtoi(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;

            // Whitespace is a space or any char from tab through carriage return.
            int i = 0, n = s.Length;
            while (i < n && (s[i] == ' ' || (s[i] >= '\t' && s[i] <= '\r'))) i++;
            // Only one sign character is taken; "--5" stops at the second '-' and returns 0.
            char sign = i < n ? s[i] : '\0';
            if (sign == '-' || sign == '+') i++;

            uint result = 0;
            while (i < n && s[i] >= '0' && s[i] <= '9')
                result = result * 10u + (uint)(s[i++] - '0');

            // Digits wrap in the uint and the sign applies after the unchecked cast: "3000000000"
            // gives -1294967296, "-5x" gives -5, and a bare "-" gives 0.
            return sign == '-' ? unchecked(-(int)result) : unchecked((int)result);
        }

        /// <summary>
        /// Leading-float string parse: leading whitespace, optional sign, digits, one point,
        /// digits, then an exponent taken only when digits follow (so '1e' reads as 1).
        /// </summary>
        public static float LeadingAtof(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0f;

            // The scan covers at most 1023 characters and stops at an embedded terminator.
            int end = Math.Min(s.Length, 1023);
            int term = s.IndexOf('\0', 0, end);
            if (term >= 0) end = term;

            static bool Sp(char c) => c == ' ' || c is >= '\t' and <= '\r';
            static bool Dg(char c) => c is >= '0' and <= '9';

            int i = 0;
            while (i < end && Sp(s[i])) i++;
            int start = i;
            if (i < end && (s[i] == '+' || s[i] == '-')) i++;

            int digits = 0;
            while (i < end && Dg(s[i])) { i++; digits++; }
            if (i < end && s[i] == '.')
            {
                i++;
                while (i < end && Dg(s[i])) { i++; digits++; }
            }
            // With no digit before or after the point the result is 0, so "-." and "e5" read as 0
            // while ".5" reads 0.5.
            if (digits == 0) return 0f;

            if (i < end && (s[i] == 'e' || s[i] == 'E'))
            {
                int j = i + 1;
                if (j < end && (s[j] == '+' || s[j] == '-')) j++;
                int exp = j;
                while (j < end && Dg(s[j])) j++;
                // The exponent is kept only when digits follow, so "2e+" parses as 2 and "2e3x" as
                // 2000.
                if (j > exp) i = j;
            }

            // The accepted span, sign included, parses as a double and then narrows to float.
            return double.TryParse(s.AsSpan(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double r)
                ? (float)r
                : 0f;
        }

        /// <summary>
        /// Case-insensitive substring search: index of the first match not preceded by a
        /// name char (A-Z, 0-9), else -1.
        /// </summary>
        public static int AppStrfind(string s, string find)
        {
            // Only ASCII a-z are upper-cased; other letters compare as they are, and '_' does not
            // block a following match.
            static char Up(char c) => c is >= 'a' and <= 'z' ? (char)(c - 32) : c;

            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(find)) return -1;
            char first = Up(find[0]);
            bool fresh = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = Up(s[i]);
                // The length check keeps the inner loop inside s; a match that would run past the
                // end is never tried.
                if (!fresh && c == first && i + find.Length <= s.Length)
                {
                    int k = 1;
                    while (k < find.Length && Up(s[i + k]) == Up(find[k])) k++;
                    if (k == find.Length) return i;
                }
                // The next position may start a match only if this char is not A-Z or 0-9 after
                // upper-casing. Searching "XPOS=1 POS=2" for "POS=" skips index 1 and returns 7.
                fresh = c is >= 'A' and <= 'Z' or >= '0' and <= '9';
            }
            return -1;
        }

        /// <summary>
        /// Parses the value after the first match not preceded by a name char (see AppStrfind):
        /// quotes stripped, resized to maxLen-1, then cut at an unquoted space, CR, LF, TAB
        /// or comma - a quoted value is cut at its closing quote.
        /// </summary>
        public static bool ParseString(string stream, string match, int maxLen, out string value)
        {
            value = null;
            int at = AppStrfind(stream, match);
            if (at < 0) return false;
            // The value starts right after the match; nothing between key and value is skipped.
            string rest = stream[(at + match.Length)..];
            bool quoted = rest.Length > 0 && rest[0] == '"';
            if (quoted) rest = rest[1..];
            // The cut to maxLen-1 happens before the stop search, so a closing quote past that
            // length is lost and the value ends at the cut. With maxLen 4, "Name=Abcdef" yields
            // "Abc".
            if (rest.Length > maxLen - 1) rest = rest[..(maxLen - 1)];
            // A quoted value keeps spaces and commas up to its closing quote; with no closing
            // quote the rest is taken whole. For Name="A B",X the value is A B.
            int stop = quoted ? rest.IndexOf('"') : rest.IndexOfAny([' ', '\r', '\n', '\t', ',']);
            value = stop < 0 ? rest : rest[..stop];
            return true;
        }

        /// <summary>Convert to int (truncates floats).</summary>
        public static int ToInt(object v) => v switch
        {
            null => 0,
            int i => i,
            byte b => b,
            float f => (int)f,
            bool bo => bo ? 1 : 0,
            string s when int.TryParse(s, out int r) => r,
            _ => 0,
        };

        /// <summary>Convert to bool (nonzero = true, null or 0 = false).</summary>
        public static bool ToBool(object v) => v switch
        {
            null => false,
            bool b => b,
            int i => i != 0,
            byte b => b != 0,
            float f => f != 0f && !float.IsNaN(f),
            string s => !string.IsNullOrEmpty(s),
            _ => true,
        };

        //--------------------------------------------------------------
        // Structural Operations
        //--------------------------------------------------------------

        /// <summary>Convert a direction vector to a rotation (UnrealScript Rotator(Vector)).</summary>
        public static UERotator RotatorFromVector(UEVector v)
        {
            // Yaw   = atan2(Y, X) in rotation units, truncated
            // Pitch = atan2(Z, sqrt(X*X + Y*Y)) in rotation units, truncated
            // Roll  = 0
            if (!IsFinite(v.x) || !IsFinite(v.y) || !IsFinite(v.z))
            {
                // Non-finite input: plain double math.
                double rHostOld = Math.Sqrt((double)v.x * v.x + (double)v.y * v.y);
                // Non-finite components skip the precision emulation and go through plain double
                // math and Ftol.
                int hostYaw = UELevelRuntime.Ftol(Math.Atan2(v.y, v.x) * RotationScale);
                return new UERotator(UELevelRuntime.Ftol(Math.Atan2(v.z, rHostOld) * RotationScale), hostYaw, 0);
            }
            // FastMathWindow selects rounding to a 24-bit mantissa after every operation;
            // otherwise results round to the 64-bit extended mantissa.
            bool pcRot = UEWorldFrameProducer.FastMathWindow;
            X87Ext Rr(X87Ext x) => pcRot ? X87Ext.Round24(x) : X87Ext.Round64(x);   // single or extended precision rounding
            X87Ext himPi = X87Ext.From(RotationScale);

            X87Ext fyaw = Rr(UEX87Transcendental.Fpatan(X87Ext.From(v.y), X87Ext.From(v.x)) * himPi);
            // Truncation, not rounding: a yaw of 16383.9 units becomes 16383, and -0.5 becomes 0.
            long yawTicks = (long)fyaw.TruncateToInteger();

            X87Ext fdx = X87Ext.From(v.x), fdy = X87Ext.From(v.y);
            X87Ext h;
            // In single-precision mode each square and then the sum are rounded separately, y*y
            // before x*x; extended mode rounds only the finished sum. Reordering or merging these
            // steps changes the last bits of the pitch.
            h = pcRot ? Rr(Rr(fdy * fdy) + Rr(fdx * fdx)) : Rr(fdx * fdx + fdy * fdy);
            // The sum is narrowed to a double before the square root, and the root is rounded
            // again at the selected precision, so the pitch's arctangent sees those exact
            // intermediate values.
            h = Rr(X87Ext.Sqrt64(X87Ext.From(h.ToDouble())));
            double rhoPc = h.ToDouble();
            h = Rr(UEX87Transcendental.Fpatan(X87Ext.From(v.z), X87Ext.From(rhoPc)) * himPi);
            long pitchTicks = (long)h.TruncateToInteger();

            // Roll is always 0; the long tick counts are narrowed to int.
            return new UERotator((int)pitchTicks, (int)yawTicks, 0);
        }

        private static bool IsFinite(float f)
            => !float.IsNaN(f) && !float.IsInfinity(f);

        /// <summary>(string) Vector cast parse: one leading-float parse per component.</summary>
        public static UEVector StringToVector(string s)
        {
            (string x, string y, string z) = SplitCommaParts(s);
            // A missing component reads as 0: "5" gives (5,0,0), and "5,,7" gives y 0 and z 7.
            return new UEVector(
                LeadingAtof(x),
                y == null ? 0f : LeadingAtof(y),
                z == null ? 0f : LeadingAtof(z));
        }

        /// <summary>(string) Rotator cast parse: one leading-integer parse per component.</summary>
        public static UERotator StringToRotator(string s)
        {
            (string x, string y, string z) = SplitCommaParts(s);
            // Each part stops at its first non-digit: "10.9,20" gives pitch 10, yaw 20, roll 0.
            return new UERotator(
                LeadingAtoi(x),
                y == null ? 0 : LeadingAtoi(y),
                z == null ? 0 : LeadingAtoi(z));
        }

        // Cast-string components: the text after each comma; missing pieces are null
        private static (string, string, string) SplitCommaParts(string s)
        {
            // The first part is the whole string, not the text before the comma; the leading
            // parses stop at the comma by themselves. "1,2,3" gives ("1,2,3", "2,3", "3"), read as
            // 1, 2 and 3.
            int c = s.IndexOf(',');
            if (c < 0) return (s, null, null);
            string rest = s[(c + 1)..];
            int c2 = rest.IndexOf(',');
            return (s, rest, c2 < 0 ? null : rest[(c2 + 1)..]);
        }

        /// <summary>(int)float cast.</summary>
        public static int FloatToInt(float f) => UELevelRuntime.Ftol(f);

        /// <summary>(byte)float cast: the int cast, then truncation to a byte.</summary>
        public static byte FloatToByte(float f)
        {
            // The int result keeps only its low 8 bits.
            return (byte)UELevelRuntime.Ftol(f);
        }

        public static UEVector RotatorToVector(UERotator r) => GetAxes(r).X;
        // rotational frame transformation
        private static BrushCoords CoordsMul(UERotator r)
        {
            var c = BrushCoords.Identity;
            c.MulRotator(r.Pitch, r.Yaw, r.Roll);
            return c;
        }

        private static BrushCoords CoordsDiv(UERotator r)
        {
            var c = BrushCoords.Identity;
            c.DivRotator(r.Pitch, r.Yaw, r.Roll);
            return c;
        }

        public static UEVector UnRotateVector(UEVector v, UERotator r) => CoordsDiv(r).TransformVector(v);
        public static UEVector RotateVector(UEVector v, UERotator r) => CoordsMul(r).TransformVector(v);

        public static (UEVector X, UEVector Y, UEVector Z) GetAxes(UERotator r)
        {
            // Axes come from the divided frame, and RotatorToVector takes X from here; GetUnAxes
            // uses the multiplied frame.
            var c = CoordsDiv(r);
            return (c.X, c.Y, c.Z);
        }

        public static (UEVector X, UEVector Y, UEVector Z) GetUnAxes(UERotator r)
        {
            var c = CoordsMul(r);
            return (c.X, c.Y, c.Z);
        }

        //--------------------------------------------------------
        // Write a value back to an lvalue reference
        //--------------------------------------------------------

        public static void WriteLValue(UEFrame frame, UELValueRef lref, object value)
        {
            // Verification runs before any storage is touched, so access through a released frame
            // is reported first.
            if (UEVmPool.Verify)
            {
                if (frame.PoolReleased)
                    UEVmPool.LateRead(frame, "WriteLValue");
                UEVmPool.CheckRef(in lref);
                UEVmPool.CheckValue(value);
            }
            switch (lref.Kind)
            {
                case UELValueKind.Local:
                    // The slot index is used only when the ref's layout is the very layout the
                    // frame holds now; otherwise the write goes by name, and with no name it is
                    // dropped.
                    if (lref.SlotLayout != null && ReferenceEquals(lref.SlotLayout, frame.Variables.Layout))
                        frame.Variables.SetSlot(lref.Slot, value);
                    else if (!string.IsNullOrEmpty(lref.Name))
                        frame.Variables[lref.Name] = value;   // throws NullReferenceException if Variables is null

                    break;
                case UELValueKind.Instance:
                    if (lref.Target == null) break;

                    if (lref.SlotLayout != null && ReferenceEquals(lref.SlotLayout, lref.Target.Props.Layout))
                        lref.Target.Props.SetSlot(lref.Slot, value);
                    else if (!string.IsNullOrEmpty(lref.Name))
                        lref.Target.Props[lref.Name] = value;   // throws NullReferenceException if Target.Props is null

                    break;
                case UELValueKind.ArrayIndex:
                    // Out-of-range indexes are ignored; a write never grows the list.
                    if (lref.ListTarget != null && lref.IntIndex >= 0 && lref.IntIndex < lref.ListTarget.Count)
                        lref.ListTarget[lref.IntIndex] = value;
                    break;
                case UELValueKind.StructMember:
                    if (lref.ParentRef is not UELValueRef parent)
                        break;
                    // Member writes are read-modify-write: the parent value is read, the member
                    // set, and the whole value written back through the parent ref. This recurses
                    // up chains such as A.B.X.
                    object parentVal = ReadLValue(frame, parent);
                    WriteLValue(frame, parent, SetStructMember(parentVal, lref.Name, value));
                    break;
                default:
                    UETrace.Warn($"[VM] WriteLValue with invalid kind in {frame.Object?.Class?.Name}.{frame.Func?.Name}");
                    break;
            }
        }

        //--------------------------------------------------------
        // Read a value through an lvalue reference
        //--------------------------------------------------------

        public static object ReadLValue(UEFrame frame, UELValueRef lref)
        {
            if (UEVmPool.Verify)
            {
                if (frame.PoolReleased)
                    UEVmPool.LateRead(frame, "ReadLValue");
                UEVmPool.CheckRef(in lref);
            }
            switch (lref.Kind)
            {
                case UELValueKind.Local:
                    if (lref.SlotLayout != null && ReferenceEquals(lref.SlotLayout, frame.Variables.Layout))
                        return frame.Variables.GetSlot(lref.Slot);

                    // An unknown name reads as null, which == treats as the type zero.
                    return frame.Variables.TryGetValue(lref.Name, out object v) ? v : null;   // throws NullReferenceException if Variables is null
                case UELValueKind.Instance:
                    if (lref.Target == null) return null;

                    if (lref.SlotLayout != null && ReferenceEquals(lref.SlotLayout, lref.Target.Props.Layout))
                        return lref.Target.Props.GetSlot(lref.Slot);

                    return lref.Target.Props.TryGetValue(lref.Name, out object iv) ? iv : null;   // throws NullReferenceException if Target.Props is null
                case UELValueKind.ArrayIndex:
                    return lref.ListTarget != null && lref.IntIndex >= 0 && lref.IntIndex < lref.ListTarget.Count
                        ? lref.ListTarget[lref.IntIndex] : null;
                case UELValueKind.StructMember:
                    if (lref.ParentRef is not UELValueRef sParent) return null;
                    // A member of anything but a vector, plane or rotator reads as null.
                    return GetStructMember(ReadLValue(frame, sParent), lref.Name);
                default:
                    return null;
            }
        }

        //--------------------------------------------------------
        /// <summary>
        /// read a named field from a UScriptStruct value (Vector.x, Rotator.Yaw, Plane.W etc.)
        /// </summary>
        public static object GetStructMember(object s, string m)
        {
            if (s is UEVector vv)
                return (string.Equals(m, "X", StringComparison.OrdinalIgnoreCase) ? vv.x
                      : string.Equals(m, "Y", StringComparison.OrdinalIgnoreCase) ? vv.y
                      : string.Equals(m, "Z", StringComparison.OrdinalIgnoreCase) ? vv.z : null);
            if (s is UEPlane pp)
                return (string.Equals(m, "X", StringComparison.OrdinalIgnoreCase) ? pp.X
                      : string.Equals(m, "Y", StringComparison.OrdinalIgnoreCase) ? pp.Y
                      : string.Equals(m, "Z", StringComparison.OrdinalIgnoreCase) ? pp.Z
                      : string.Equals(m, "W", StringComparison.OrdinalIgnoreCase) ? pp.W : null);
            if (s is UERotator rr)
                return (string.Equals(m, "Pitch", StringComparison.OrdinalIgnoreCase) ? rr.Pitch
                      : string.Equals(m, "Yaw", StringComparison.OrdinalIgnoreCase) ? rr.Yaw
                      : string.Equals(m, "Roll", StringComparison.OrdinalIgnoreCase) ? rr.Roll : null);

            return null;
        }

        /// <summary>write a member of a UScriptStruct value and return the updated struct</summary>
        public static object SetStructMember(object s, string m, object value)
        {
            // With no parent value, the member name picks the type: X/Y/Z start a zero vector, W a
            // zero plane, Pitch/Yaw/Roll a zero rotator.
            if (s == null)
            {
                if (string.Equals(m, "X", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(m, "Y", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(m, "Z", StringComparison.OrdinalIgnoreCase))
                    s = UEVector.zero;
                else if (string.Equals(m, "W", StringComparison.OrdinalIgnoreCase))
                    s = new UEPlane(UEVector.zero, 0);   // UEPlane (X/Y/Z/W)
                else if (string.Equals(m, "Pitch", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(m, "Yaw", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(m, "Roll", StringComparison.OrdinalIgnoreCase))
                    s = new UERotator(0, 0, 0);
                else
                    // script struct defined in the script, not one of the canonical UE types
                    // (e.g. `struct Sphere{ var int Side; var int Position; };`)
                    // -> a generic struct holding just that one field (WriteLValue writes the
                    //    result back to the parent lvalue)
                    return new UEObject { IsStruct = true, Props = { [m] = value } };
            }
            if (s is UEVector vv)
            {
                // Members convert with AsFloat; a non-numeric string stores 0.
                if (string.Equals(m, "X", StringComparison.OrdinalIgnoreCase)) vv.x = AsFloat(value);
                else if (string.Equals(m, "Y", StringComparison.OrdinalIgnoreCase)) vv.y = AsFloat(value);
                else if (string.Equals(m, "Z", StringComparison.OrdinalIgnoreCase)) vv.z = AsFloat(value);
                else if (string.Equals(m, "W", StringComparison.OrdinalIgnoreCase))   // a W write turns the vector into a plane
                    return new UEPlane(vv, AsFloat(value));
                // An unknown member leaves the vector as it was.
                return vv;
            }
            if (s is UEPlane pp)
            {
                if (string.Equals(m, "X", StringComparison.OrdinalIgnoreCase)) pp.X = AsFloat(value);
                else if (string.Equals(m, "Y", StringComparison.OrdinalIgnoreCase)) pp.Y = AsFloat(value);
                else if (string.Equals(m, "Z", StringComparison.OrdinalIgnoreCase)) pp.Z = AsFloat(value);
                else if (string.Equals(m, "W", StringComparison.OrdinalIgnoreCase)) pp.W = AsFloat(value);
                return pp;
            }
            if (s is UERotator rr)
            {
                // Rotator members go through ToInt, so 12.9 is stored as 12 and a string must be a
                // whole integer.
                if (string.Equals(m, "Pitch", StringComparison.OrdinalIgnoreCase)) rr.Pitch = ToInt(value);
                else if (string.Equals(m, "Yaw", StringComparison.OrdinalIgnoreCase)) rr.Yaw = ToInt(value);
                else if (string.Equals(m, "Roll", StringComparison.OrdinalIgnoreCase)) rr.Roll = ToInt(value);
                return rr;
            }
            if (s is UEObject so && so.IsStruct)
            {
                so.Props[m] = value;
                return so;
            }
            return s;
        }

        private static readonly double RotationScale = 32768.0 / Math.PI;
    }
}
