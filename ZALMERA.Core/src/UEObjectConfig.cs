/*
 * Loads, saves and resets config-flagged and localized properties of UEObject instances and class
 * defaults, converting each value to and from ini text with ExportTextItem and ImportText. Classes
 * pass through Canon so that an import stub is replaced by its registered class, and the flagged
 * properties of a class chain are collected once per (class, flag) and cached. Section names come
 * from the object's name for per-object config, the declaring class for global config, and the
 * section class otherwise. SaveConfig records the topmost config class as reloaded and has the
 * interpreter reload its defaults; ResetConfig resets a class section, then reloads the defaults
 * and runs LoadConfig again on live actors. The caches share one lock.
 */
using System;
using System.Collections.Generic;
using ZALMERA.Core;
using UELib.Core;
using UELib.Types;

namespace ZALMERA.UEScript
{
    /// <summary>
    /// Config and localization loading, saving and resetting of object properties, with ExportText/ImportText
    /// for the property kinds a config section can hold.
    /// </summary>
    public static class UEObjectConfig {
        /// <summary>
        /// Bit masks tested against UClass.ClassFlags and UProperty.PropertyFlags.
        /// </summary>
        public const uint CLASS_Config=0x00000004u, CLASS_PerObjectConfig=0x00000400u;
        public const ulong CPF_Config=0x0000000000004000UL, CPF_GlobalConfig=0x0000000000040000UL;
        public const uint CLASS_Localized=0x00000020u;
        public const ulong CPF_Localized=0x0000000000008000UL;

        static UEClassRegistry Reg { get { return UEClassRegistry.Shared; } }

        // An import stub is replaced by the registered class of the same name, when there is one.
        static UClass Canon(UClass c) {
            // A stub is swapped only when the registry holds a non-stub class of that name;
            // otherwise the stub itself is used.
            if (c==null||!UEClassRegistry.IsImportStub(c)) return c;
            var m=Reg?.Find(c.Name);
            if (m==null||UEClassRegistry.IsImportStub(m)) return c;
            return m;
        }

        /// <summary>
        /// A null class yields no flags, so the callers' flag tests fail and they return or refuse
        /// early.
        /// </summary>
        public static uint ClassFlags(UClass c) { UClass k=Canon(c); return k==null?0u:(uint)k.ClassFlags; }
        public static string ClassPath(UClass c) { UClass k=Canon(c); return k.Package.PackageName+"."+k.Name; }

        // Only the System and User stores are held; any other config file name is refused.
        static string ScopeFor(string file) {
            if (string.Equals(file,"System",StringComparison.OrdinalIgnoreCase)) return "System";
            if (string.Equals(file,"User",StringComparison.OrdinalIgnoreCase)) return "User";
            throw new NotSupportedException("config file '"+file+"': the port's GConfig holds only System and User (PerObjectConfig with a package file / config(Name) are not ported) — STOP, §8");
        }

        static string ConfigFile(UEObject obj,UClass fileClass,bool perObject) {
            // For per-object config the file name is the name of the object's outer; with no outer
            // it falls back to the class's config name.
            if (perObject) { var outer=obj?.GetProp(PK.Outer) as UEObject; if (outer!=null) return outer.GetProp(PK.Name)?.ToString() ?? "None"; }
            string cn=Canon(fileClass)?.ConfigName?.ToString();
            return string.IsNullOrEmpty(cn)?"None":cn;
        }

        // All properties of the class chain, flags aside: the class's own first, then those of its supers.
        static IEnumerable<UProperty> AllProperties(UClass cls) {
            // The walk continues through every canonical super, so a derived class's list also
            // contains all the inherited properties.
            for (UClass c=Canon(cls); c!=null; c=Reg.CanonicalSuper(c))
                foreach (var p in c.EnumerateFields<UProperty>()) if (p!=null) yield return p;
        }
        // Flagged properties cached per (class, flag); the classes whose defaults were reloaded after a save.
        static readonly Dictionary<(UClass,ulong),UProperty[]> _flagged=new Dictionary<(UClass,ulong),UProperty[]>();
        /// <summary>
        /// Filled by SaveConfig and read by WasReloaded; a base is listed once.
        /// </summary>
        static readonly List<UClass> _reloadedBases=new List<UClass>();
        static readonly object _lock=new object();

        static UProperty[] PropertiesWith(UClass cls,ulong flag) {
            lock (_lock) {
                UProperty[] r;
                // The key uses the class exactly as passed, so a stub and its canonical class
                // would be cached separately; the callers here pass canonical classes.
                if (_flagged.TryGetValue((cls,flag),out r)) return r;
                var l=new List<UProperty>();
                foreach (var p in AllProperties(cls)) if ((p.PropertyFlags & flag)!=0) l.Add(p);
                return _flagged[(cls,flag)]=l.ToArray();
            }
        }

        // Name of the class (or other outer) that declares the property.
        static string OwnerName(UProperty p) { return (p.Outer as UClass)?.Name ?? p.Outer?.Name.ToString(); }
        // baseConsole.bDebugMode is not loaded from config.
        static bool IsNotHonoured(UProperty p)
        { return string.Equals(OwnerName(p),"baseConsole",StringComparison.OrdinalIgnoreCase)
              && string.Equals(p.Name.ToString(),"bDebugMode",StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Per-object config uses the object name, GlobalConfig the declaring class's path, and
        /// anything else the section class's path, which is how each derived level reads inherited
        /// properties from its own section.
        /// </summary>
        static string Section(UEObject obj,UClass sectionClass,UProperty p,bool perObject) {
            if (perObject) return obj.GetProp(PK.Name)?.ToString() ?? "None";
            if ((p.PropertyFlags & CPF_GlobalConfig)!=0) return ClassPath(p.Outer as UClass);
            return ClassPath(sectionClass);
        }

        /// <summary>
        /// With ArrayDim 1 the key is the bare name; with ArrayDim 3 and i=2 it is "Name[2]",
        /// formatted culture-invariantly.
        /// </summary>
        static string KeyFor(UProperty p,int i)
        { return p.ArrayDim==1 ? p.Name.ToString() : string.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}[{1}]",p.Name,i); }

        static void RefuseContainer(UProperty p,string op)
        {
            // Static arrays use KeyFor; only dynamic arrays and maps are refused.
            if (p.Type==PropertyType.ArrayProperty || p.Type==PropertyType.MapProperty)
                throw new NotSupportedException(op+": config property "+OwnerName(p)+"."+p.Name+" of type "+p.Type
                    +" — dynamic array/map (GetSectionPrivate + key removal) not ported; the loaded classes in the campaign have no such config properties — STOP");
        }

        /// <summary>Class::SaveConfig: every config property exported as text into its section, then the defaults
        /// of the topmost config class of the chain reloaded.</summary>
        public static void SaveConfig(UEConfig config,UEObject obj,UEInterpreter interp)
        {
            if (config==null) throw new InvalidOperationException("SaveConfig without the process GConfig (UELevelRuntime.AppInit was not called)");
            if (obj?.Class==null) throw new ArgumentNullException("obj");
            UClass cls=Canon(obj.Class);
            bool perObject=(ClassFlags(cls)&CLASS_PerObjectConfig)!=0;
            // Any file other than System or User throws before anything is written.
            string file=ScopeFor(ConfigFile(obj,cls,perObject));
            foreach (UProperty p in PropertiesWith(cls,CPF_Config))
            {
                RefuseContainer(p,"SaveConfig");                 // dynamic array/map not ported
                string sect=Section(obj,cls,p,perObject);
                // The value is read through the same PropKey that LoadConfig writes, keyed by the
                // declaring class so that shadowed names stay distinct.
                object backing=obj.GetProp(UEObject.PropKey(obj.Class,OwnerName(p),p.Name.ToString()));
                for (int i=0;i<p.ArrayDim;i++)
                {
                    // For static arrays a missing or short backing list exports null for the
                    // absent elements.
                    object v=p.ArrayDim==1?backing:(backing is System.Collections.IList l && i<l.Count?l[i]:null);
                    config.Set(file,sect,KeyFor(p,i),ExportTextItem(p,v));
                }
            }
            // Climbs while the next super is still config-flagged; for A extends B extends C with
            // only B config, A's save reloads B's defaults.
            UClass tmpClass=cls;
            while (Reg.CanonicalSuper(tmpClass) is UClass tmpNextBase && (ClassFlags(tmpNextBase)&CLASS_Config)!=0) tmpClass=tmpNextBase;
            MarkReloaded(tmpClass);
            interp?.ReloadConfigOfClassDefaults(tmpClass,config);
        }

        /// <summary>DoResetConfig: the class section reset, then the class defaults reloaded and LoadConfig run on every live actor of the class.</summary>
        public static void ResetConfig(UEConfig config,UClass cls,UEInterpreter interp,IEnumerable<UEObject> actors)
        {
            if (config==null) throw new InvalidOperationException("ResetConfig without the process GConfig");
            UClass top=Canon(cls) ?? throw new ArgumentNullException("cls");
            // Only Actor subclasses are accepted, because the live objects to reload come from the
            // actors argument.
            if (!Reg.IsChildOfClass(top,Reg.Find("Actor")))
                throw new NotSupportedException("ResetConfig("+top.Name+"): live objects of a non-actor class are not enumerable in the port (the original walks GObjObjects) — STOP, §4");
            string file=ScopeFor(ConfigFile(null,top,false));
            // The class path is the section name, the same one Section gives non-global properties
            // of this class.
            config.Reset(file,ClassPath(top),null);
            interp?.ReloadConfigOfClassDefaults(top,config);
            // Destroyed actors, null entries and actors outside the class tree are skipped; the
            // rest reload with propagation as instances.
            foreach (var o in actors) if (o!=null && !o.Destroyed && o.Class!=null && Reg.IsChildOfClass(o.Class,top))
                LoadConfig(config,o,o.Class,o.Class,true,true);
        }

        /// <summary>UObject::StaticLoadConfig: config properties valued from the ini, except those not honoured.</summary>
        public static void LoadConfig(UEConfig config,UEObject obj,UClass fileClass,UClass sectionClass,bool propagate,bool isInstance)
        {
            // A null config or object returns silently instead of throwing.
            if (config==null || obj==null) return;
            UClass cls=Canon(sectionClass);
            // The flag test comes before the recursion, so propagation stops at the first super
            // that is not config-flagged.
            if (cls==null || (ClassFlags(cls)&CLASS_Config)==0) return;
            // Supers are loaded before this level, so the most derived section is applied last and
            // its values win.
            if (propagate) { UClass b=Reg.CanonicalSuper(cls); if (b!=null) LoadConfig(config,obj,fileClass,b,true,isInstance); }

            bool perObject=isInstance && (ClassFlags(fileClass)&CLASS_PerObjectConfig)!=0;
            string file=ConfigFile(obj,fileClass,perObject);
            // The scope is resolved only when a property will actually be read, so a class whose
            // config properties are all skipped never meets ScopeFor's refusal.
            string scope=null;
            foreach (UProperty p in PropertiesWith(cls,CPF_Config))
            {
                if (IsNotHonoured(p)) continue;
                RefuseContainer(p,"LoadConfig");                 // dynamic array/map path not ported (above)
                if (scope==null) scope=ScopeFor(file);
                string sect=Section(obj,cls,p,perObject);
                string pk=UEObject.PropKey(obj.Class,OwnerName(p),p.Name.ToString());
                for (int i=0;i<p.ArrayDim;i++)
                {
                    string raw;
                    // A key missing from the ini leaves the current value untouched.
                    if (!config.TryGetIni(scope,sect,KeyFor(p,i),out raw)) continue;
                    if (p.ArrayDim==1)
                    {
                        object v=obj.GetProp(pk);
                        // The value is stored only when ImportText accepts the text; rejected text
                        // keeps the old value.
                        if (ImportText(p,raw,ref v)) obj.Props[pk]=v;
                    }
                    else
                    {
                        // A static array must already exist as a list; it is padded with nulls up
                        // to index i before the element is imported.
                        if (!(obj.GetProp(pk) is System.Collections.IList list))
                            throw new InvalidOperationException("LoadConfig: static array "+pk+" not preallocated on "+obj.Class?.Name);
                        while (list.Count<=i) list.Add(null);
                        object v=list[i];
                        if (ImportText(p,raw,ref v)) list[i]=v;
                    }
                }
            }
        }

        // Localized properties valued from the localization files, for defaults and instances alike.
        public static void LoadLocalized(UEObject obj,UClass cls,bool propagate,bool isInstance,
                                         string outerName=null,string objName=null) {
            // Without a localization directory, nothing is loaded.
            if (obj==null || UELocalization.SystemDir==null) return;
            UClass klass=Canon(cls);
            if (klass==null || (ClassFlags(klass)&CLASS_Localized)==0) return;
            if (propagate) { UClass b=Reg.CanonicalSuper(klass); if (b!=null) LoadLocalized(obj,b,true,isInstance,outerName,objName); }

            // defaults are keyed by package and class, an instance by its outer and its own name
            string package=isInstance?(outerName??"None"):klass.Package.PackageName;
            string group=isInstance?(objName??"None"):(string)klass.Name;

            foreach (UProperty p in PropertiesWith(klass,CPF_Localized)) {
                string pk=UEObject.PropKey(obj.Class,OwnerName(p),p.Name.ToString());
                for (int i=0;i<p.ArrayDim;i++) {
                    string raw=UELocalization.Localize(group,KeyFor(p,i),package,true);
                    // An empty result from Localize is treated as absent, so it never overwrites
                    // the current value.
                    if (raw.Length==0) continue;
                    if (p.ArrayDim==1) {
                        object v=obj.GetProp(pk);
                        if (ImportText(p,raw,ref v)) obj.Props[pk]=v;
                    }else {
                        if (!(obj.GetProp(pk) is System.Collections.IList list))
                            throw new InvalidOperationException("LoadLocalized: static array "+pk+" not preallocated on "+obj.Class?.Name);
                        while (list.Count<=i) list.Add(null);
                        object v=list[i];
                        if (ImportText(p,raw,ref v)) list[i]=v;
                    }
                }
            }
        }

        static void MarkReloaded(UClass baseClass) { lock (_lock) { if (!_reloadedBases.Contains(baseClass)) _reloadedBases.Add(baseClass); } }
        /// <summary>
        /// Matching goes through ClassIsA by base name, so any subclass of a reloaded base reports
        /// true.
        /// </summary>
        public static bool WasReloaded(UClass cls) { lock (_lock) foreach (var b in _reloadedBases) if (UEInterpreter.ClassIsA(cls,b.Name)) return true; return false; }
        /// <summary>
        /// Clears the reloaded set so tests start with nothing marked.
        /// </summary>
        internal static void ResetReloadedForTest() { lock (_lock) _reloadedBases.Clear(); }

        /// <summary><c>ExportTextItem</c>, for the kinds a section list can hold.</summary>
        public static string ExportTextItem(UProperty p,object v) {
            switch (p.Type) {
                // Written as "True" or "False", both of which ImportText reads back.
                case PropertyType.BoolProperty: return UEValue.ToBool(v)?"True":"False";
                case PropertyType.IntProperty:  return UEValue.ToInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case PropertyType.FloatProperty:return FormatG7(UEValue.AsFloat(v));
                case PropertyType.ByteProperty: {
                    // Only the low 8 bits count, so 257 exports as 1 (or as label 1 of an enum).
                    int b=UEValue.ToInt(v)&0xFF;
                    var names=EnumNamesOf(p);
                    // A byte without an enum is written as its decimal number.
                    if (names==null) return b.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // An index past the label table throws instead of writing any name.
                    if (b>=names.Count) throw new InvalidOperationException(
                        "ExportText: byte "+b+" outside enum "+(p as UELib.Core.UByteProperty)?.Enum?.Name
                       +" — shipped would read a name past the end of the table (STOP)");
                    return names[b];
                }
                case PropertyType.StrProperty:  {
                    // Strings are written verbatim, with no quoting or escaping; null becomes
                    // empty.
                    return v?.ToString() ?? "";
                }
                case PropertyType.NameProperty: {
                    string n=v is UEName un?un.Value:v?.ToString();
                    if (string.IsNullOrEmpty(n)) n="None";
                    // Names with a space or comma are wrapped in quotes, so "Foo Bar" is written
                    // as "\"Foo Bar\"" and ReadToken can read it back as one token.
                    return n.IndexOf(' ')<0 && n.IndexOf(',')<0 ? n : "\""+n+"\"";
                }
                default: throw new NotSupportedException("ExportTextItem: config property "+OwnerName(p)+"."+p.Name+" of type "+p.Type+" is not ported (object/class/struct) — STOP, §8");
            }
        }

        // The label table of the property's enum, or null for a plain byte.
        static IReadOnlyList<string> EnumNamesOf(UProperty p) {
            var e=(p as UELib.Core.UByteProperty)?.Enum;
            if (e==null) return null;           // plain byte export writes the number
            // Labels come from the registry by enum name; a missing enum throws instead of falling
            // back to a number.
            var names=Reg?.EnumNames(e.Name);
            if (names==null) throw new InvalidOperationException("enum "+e.Name+" of property "+p.Name+" not found in the package catalog");
            return names;
        }

        /// <summary>%g-style text with 7 significant digits (FloatProperty export).</summary>
        public static string FormatG7(float f) {
            double d=f;
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw new NotSupportedException("ExportText float "+d+": the MSVCRT form of NaN/Inf is not ported");
            // Zero keeps its sign from the raw bits, so -0.0 gives "-0".
            if (d==0) return System.BitConverter.DoubleToInt64Bits(d)<0 ? "-0" : "0";
            // 7 significant digits, exponent form for exponent < -4 or >= 7, trailing zeros removed
            string sci=d.ToString("E6",System.Globalization.CultureInfo.InvariantCulture);
            int e=sci.IndexOf('E'), exp=int.Parse(sci.Substring(e+1),System.Globalization.CultureInfo.InvariantCulture);
            // 12345678f has exponent 7 and becomes "1.234568e+007"; 1234.5f has exponent 3 and
            // takes the fixed branch below.
            if (exp<-4 || exp>=7)   // MSVCRT %e exponent has three digits (e+007)
                return TrimZeros(sci.Substring(0,e))+"e"+(exp<0?"-":"+")+Math.Abs(exp).ToString("000",System.Globalization.CultureInfo.InvariantCulture);
            // Fixed form keeps 6-exp decimals: for 1234.5f that is F3, giving "1234.500", which is
            // trimmed to "1234.5".
            return TrimZeros(d.ToString("F"+(6-exp),System.Globalization.CultureInfo.InvariantCulture));
        }
        static string TrimZeros(string s) {
            // Only text with a decimal point is trimmed, so "100" keeps its zeros while "2.000"
            // becomes "2".
            if (s.IndexOf('.')<0) return s;
            s=s.TrimEnd('0');
            return s.EndsWith(".",StringComparison.Ordinal) ? s.Substring(0,s.Length-1) : s;
        }

        /// <summary>IUnrealStream::ImportText, for the kinds the section list can hold.</summary>
        public static bool ImportText(UProperty p,string text,ref object value) {
            // Null text is read as empty, so each kind then follows its empty-input rule.
            if (text==null) text="";
            switch (p.Type) {
                // "1"/"True" and "0"/"False", case-insensitively; any other token leaves the value unchanged.
                case PropertyType.BoolProperty: {
                    string tok=ReadToken(text);
                    if (tok==null) return false;
                    if (Eq(tok,"1") || Eq(tok,"True")) { value=true;  return true; }
                    if (Eq(tok,"0") || Eq(tok,"False")){ value=false; return true; }
                    return false;
                }
                case PropertyType.IntProperty:
                    // The text must start with a digit or '-', so " 5" and "+5" are rejected and
                    // the value is kept.
                    if (text.Length==0 || (text[0]!='-' && !IsDigit(text[0]))) return false;
                    value=AppAtoi(text); return true;
                case PropertyType.FloatProperty:
                    // Floats are always accepted; whatever LeadingAtof gives for text without a
                    // number is stored.
                    value=UEValue.LeadingAtof(text); return true;
                case PropertyType.ByteProperty: {
                    var names=EnumNamesOf(p);
                    string rest=text;
                    if (names!=null) {
                        int end;
                        // a token that matches no label falls through to the digit parse of what follows it
                        string tok=ReadToken(text,out end);
                        if (tok==null) return false;
                        if (tok.Length>0 && !Eq(tok,"None")) {
                            // Labels match case-insensitively by index; with labels
                            // {High,Medium,Low,UltraLow}, "low" gives 2.
                            for (int i=0;i<names.Count;i++) if (Eq(names[i],tok)) { value=(byte)i; return true; }
                        }
                        // For an unquoted token starting with a letter or digit, end lies just
                        // past the token; for a single non-alphanumeric first character it stays
                        // 0, so the digit test sees the whole text.
                        rest=text.Substring(end);
                    }
                    // Only a leading digit is accepted here, so a negative number is rejected for
                    // bytes.
                    if (rest.Length==0 || !IsDigit(rest[0])) return false;
                    // The integer is truncated to 8 bits, so "300" stores 44.
                    value=(byte)AppAtoi(rest);
                    return true;
                }
                case PropertyType.StrProperty:
                    // Strings take the raw text unchanged; no quotes or escapes are removed.
                    value=text; return true;
                // an empty token is NAME_None
                case PropertyType.NameProperty: {
                    string tok=ReadToken(text);
                    if (tok==null) return false;
                    // A quoted name is stored without its quotes, and an empty token becomes None.
                    value=new UEName(tok.Length==0?"None":tok);
                    return true;
                }
                default: throw new NotSupportedException("ImportText: config property "+OwnerName(p)+"."+p.Name+" of type "+p.Type+" is not ported (object/class/struct) — STOP, §8");
            }
        }

        static bool Eq(string a,string b) { return string.Equals(a,b,StringComparison.OrdinalIgnoreCase); }
        static bool IsDigit(char c) { return c>='0'&&c<='9'; }

        internal static string ReadToken(string s)
        { return ReadToken(s,out _); }
        // A quoted token runs to the closing quote (escapes: "\\" and a backslash with two hex digits) and is null
        // when unterminated, cut by a line end or 1023 characters long. An unquoted token is letters, digits, '_'
        // and '-'; a first character that is no letter or digit is returned alone.
        internal static string ReadToken(string s, out int end) {
            var b=new System.Text.StringBuilder();
            end=0;
            // A quoted token is read up to the closing quote, a line break, or 1023 characters.
            if (s.Length>0 && s[0]=='"') {
                int i=1;
                while (i<s.Length && s[i]!='"' && s[i]!='\r' && s[i]!='\n' && b.Length<1023) {
                    if (s[i]=='\\') {
                        char n=i+1<s.Length?s[i+1]:'\0';
                        // "\\\\" gives one backslash; any other backslash takes the next two
                        // characters as hex digits, each non-hex digit counting as 0, and consumes
                        // three characters even near the end.
                        if (n=='\\') { b.Append('\\'); i+=2; continue; }
                        int hi=Hex(n), lo=Hex(i+2<s.Length?s[i+2]:'\0');
                        b.Append((char)((hi<0?0:hi)*16+(lo<0?0:lo))); i+=3; continue;
                    }
                    b.Append(s[i++]);
                }
                // Reaching the 1023-character limit makes the whole token null rather than cut
                // short.
                if (b.Length==1023) return null;
                if (i>=s.Length || s[i]!='"') return null;
                // end points just past the closing quote, where the caller's remaining text
                // begins.
                end=i+1;
                return b.ToString();
            }
            char first=s.Length>0?s[0]:'\0';
            if (!((first>='a'&&first<='z') || (first>='A'&&first<='Z') || IsDigit(first)))
                return first==0?"":first.ToString();            // unquoted first char is verbatim (none excluded)
            int j=0;
            // Unquoted tokens also take '_' and '-' after the first character and stop at the
            // first other character, which is where end ends up.
            for (; j<s.Length && b.Length<1023; j++) {
                char c=s[j]; if (!((c>='a'&&c<='z')||(c>='A'&&c<='Z')||IsDigit(c)||c=='_'||c=='-')) break; b.Append(c);
            }
            if (b.Length==1023) return null;
            end=j;
            return b.ToString();
        }
        /// <summary>
        /// -1 marks a character that is not a hex digit; the escape decoder treats it as 0.
        /// </summary>
        static int Hex(char c) { if (c>='0'&&c<='9') return c-'0'; if (c>='a'&&c<='f') return c-'a'+10; if (c>='A'&&c<='F') return c-'A'+10; return -1; }
        // appAtoi, as UEValue parses a leading integer
        static int AppAtoi(string s) { return UEValue.LeadingAtoi(s); }
    }
}
