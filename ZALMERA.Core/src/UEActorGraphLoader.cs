/*
 * Turns an Unreal map package into runtime actor objects for the script interpreter, and decodes
 * tagged instance property data into runtime values. Load opens the map with UELib, registers the
 * packages it imports, and reads the ULevel::Actors order through a separate UEPackageReader. It
 * then builds a defaults-only UEObject for each Actor-derived export flagged for client or server
 * load, and only afterwards applies instance properties, so that object references can resolve to
 * actors built in the first pass. Property values come from two sources, UELib's parsed tags and
 * the reader's raw tags, which are reconciled per name and array slot. LoadExportObject reuses the
 * same decoders for single exports of any package and caches the packages and readers it opens in
 * two static dictionaries.
 */
using System.IO;
using UELib;
using UELib.Core;
using UELib.Types;

namespace ZALMERA.UEScript;

public static class UEActorGraphLoader
{
    /// <summary>
    /// Pairs one export with the runtime object built for it; ExportIndex is 1-based, so the export
    /// table row is package.Exports[ExportIndex - 1].
    /// </summary>
    public sealed class ActorEntry
    {
        public readonly int ExportIndex;
        public readonly string Name;
        public readonly string ClassName;
        public readonly UObject Source;
        public readonly UEObject Runtime;

        public ActorEntry( int exportIndex, string name, string className, UObject source, UEObject runtime )
        {
            ExportIndex = exportIndex;
            Name = name;
            ClassName = className;
            Source = source;
            Runtime = runtime;
        }
    }

    private const uint RF_LoadForClient = 0x0001_0000;
    private const uint RF_LoadForServer = 0x0002_0000;
    /// <summary>
    /// An export is a level actor candidate when either load flag is set; an export carrying
    /// neither bit is skipped before its class is resolved.
    /// </summary>
    private const uint GameLoadContext = RF_LoadForClient | RF_LoadForServer;

    /// <summary>
    /// Packages opened by LoadExportObject, keyed case-insensitively by the registry's physical
    /// path; nothing in this class removes entries, so each package stays open for the process
    /// lifetime.
    /// </summary>
    private static readonly Dictionary<string, UnrealPackage> _exportPackages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Readers for the same keys as _exportPackages, created the first time a package's export is
    /// decoded and reused after that.
    /// </summary>
    private static readonly Dictionary<string, UEPackageReader> _exportReaders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the actors in ULevel::Actors order, with a repeated slot appearing as the same entry
    /// again; empty, non-actor and unresolvable slots are dropped, so positions in the result need
    /// not match slot numbers.
    /// </summary>
    public static List<ActorEntry> Load( string mapPath, UEInterpreter interp, UELevelRuntime owner )
    {
        // The owner is checked before any file is opened, because the LevelInfo binding at the end
        // needs an owner to record it against.
        if ( owner == null )
            throw new ArgumentNullException( nameof( owner ),
                "loading binds LevelInfo to the interpreter — the owning world, which must release it on teardown, has to be specified" );
        UnrealPackage package = UnrealLoader.LoadPackage( mapPath, FileAccess.Read );
        package.InitializePackage( UnrealPackage.InitFlags.All );

        // Seed the owner with the package's exported object names
        var exportNames = new List<string>( package.Exports.Count );
        foreach ( UExportTableItem exp in package.Exports )
            exportNames.Add( exp.ObjectName.ToString() );
        // The owner receives every export name in export table order, including exports that never
        // become actors.
        owner.SeedPackageObjectNames( exportNames );

        List<ActorEntry> result = new List<ActorEntry>();
        // Maps a 1-based export index to its entry; it is used to detect repeated slots and, in
        // the second pass, to turn object references into runtime actors.
        Dictionary<int, ActorEntry> byExport = new Dictionary<int, ActorEntry>();

        // Imported packages must be registered before classes are resolved, because
        // ResolveExportClass looks for imported classes among the registry's packages.
        LoadImportedScriptPackages( package, mapPath );

        // ULevel::Actors is the game's list — iterate it in its source order.
        var reader = new UEPackageReader( mapPath );
        // Each value is a raw package index into the export table, with 0 marking an empty slot; a
        // map with no Level export throws here.
        int[] actorOrder = ReadLevelActorOrder( reader, mapPath );
        int repeatedSlots = 0;

        foreach ( int raw in actorOrder )
        {
            // The progress callback fires once per slot, including empty, repeated and skipped
            // slots.
            owner.LoadProgress?.Invoke();

            // Dropping empty slots shifts later entries: the order [5, 0, 7] gives entries for
            // exports 5 and 7 at result positions 0 and 1.
            if ( raw == 0 ) continue;

            // A repeated slot aliases the SAME runtime object.
            if ( byExport.TryGetValue( raw, out ActorEntry? repeated ) )
            {
                // The identical entry object is appended again, so later passes call Distinct to
                // process each actor only once.
                result.Add( repeated );
                repeatedSlots++;
                continue;
            }

            // A nonzero slot is treated as a 1-based export index.
            UExportTableItem export = package.Exports[ raw - 1 ];
            bool isActor = ( export.ObjectFlags & GameLoadContext ) != 0;

            if ( !isActor ) continue;

            // An export with no class item yields an empty class name, which is still passed to
            // class resolution and kept on the entry.
            string? className = export.Class?.ObjectName?.ToString() ?? "";
            UClass? resolvedClass = ResolveExportClass( package, export, className );

            if ( resolvedClass == null )
            {
                // An unresolved class drops this actor with a warning instead of aborting the
                // whole load.
                ZALMERA.Core.UETrace.Warn(
                    $"STOP/unknown: actor '{export.ObjectName}' of {Path.GetFileName( mapPath )} is DROPPED — class " +
                    $"'{ImportPackageName( export )}.{className}' is not in the class registry" );
                continue;
            }

            // Only Actor-derived exports join the level.
            if ( !UEInterpreter.ClassIsA( resolvedClass, "Actor" ) ) continue;

            // An export with no UELib object is skipped without a warning.
            UObject? sourceObj = export.Object;
            if ( sourceObj == null ) continue;
            // Loaded once per distinct export, because repeated slots take the earlier branch
            // before reaching this point.
            sourceObj.Load<UObjectRecordStream>();

            // The runtime object starts from class defaults only; instance values are layered on
            // in the second pass.
            var desc = new UEObject { Class = resolvedClass, Interp = interp };
            desc.LoadDefaults();

            desc.Props[ "Name" ] = new UEName( export.ObjectName.ToString() );
            // Stores the 1-based export index, the same key used in byExport.
            desc.Props[ "ExportIndex" ] = raw;

            // The first actor fills LevelPackageName from the file name when the owner has none,
            // for example "Maps/Foo.unr" gives "Foo"; every actor then shares that outer path.
            desc.OuterPath = owner.LevelPackageName ?? ( owner.LevelPackageName = Path.GetFileNameWithoutExtension( mapPath ) );
            var entry = new ActorEntry( raw, export.ObjectName.ToString(), className, sourceObj, desc );
            result.Add( entry );
            byExport.Add( raw, entry );
        }

        // Repeated slots are only reported; the result keeps the duplicates so it mirrors the
        // stored list.
        if ( repeatedSlots > 0 )
            ZALMERA.Core.UETrace.Warn(
                $"[Loader] {Path.GetFileName( mapPath )}: ULevel::Actors holds {repeatedSlots} " +
                "repeated slots (the same actor twice) — shipped data, the list is kept as is" );

        // Keyed by export index, so the collected class references are reported in ascending
        // export order whatever the Actors order is.
        var classRefsByExport = new SortedDictionary<int, List<UClass>>();
        // Distinct compares by reference, since ActorEntry does not override Equals, so each
        // repeated actor gets its properties applied once.
        foreach ( ActorEntry entry in result.Distinct() )
        {
            owner.LoadProgress?.Invoke();

            // Every actor now exists in byExport, so a reference to any loaded actor resolves to
            // its runtime object, even one listed later. The indexer assignment creates this
            // actor's class list and passes it in as the collector.
            ApplyInstanceProperties( entry, package, reader, byExport, interp,
                classRefsByExport[ entry.ExportIndex ] = new List<UClass>() );

            UExportTableItem entryExp = package.Exports[ entry.ExportIndex - 1 ];
            // Localized values are loaded after instance properties, using the export's outer name
            // and the actor name.
            UEObjectConfig.LoadLocalized( entry.Runtime, entry.Runtime.Class, false, true,
                entryExp.OuterTable?.ObjectName.ToString(), entry.Name );
        }

        // Class references are reported only after all actors are decoded, so a failure while
        // decoding any actor stops the load before the registry is told anything.
        foreach ( List<UClass> classRefs in classRefsByExport.Values )
            foreach ( UClass uclass in classRefs )
                ZALMERA.Core.UEClassRegistry.Shared?.NoteClassLoaded( uclass );

        foreach ( ActorEntry entry in result.Distinct() )
        {
            // Movers get fixed SavedPos and SavedRot values after instance decoding, so these
            // overwrite any saved values that were loaded.
            if ( UEInterpreter.ClassIsA( entry.Runtime.Class, "Mover" ) )
            {
                entry.Runtime.Props[ "SavedPos" ] = new UEVector( -12345.0f, -12345.0f, -12345.0f );
                entry.Runtime.Props[ "SavedRot" ] = new UERotator( 123, 456, 789 );
            }
        }

        // Records whether ULevel::Actors slot 1 survived as result[1]; see SlotOneLoaded.
        owner._levelSlotOneLoaded = SlotOneLoaded( actorOrder, byExport, result );

        // Actors[0] must be the LevelInfo.
        ActorEntry? levelInfo = result.Count > 0 ? result[ 0 ] : null;
        if ( levelInfo == null
            || !levelInfo.ClassName.Equals( "LevelInfo", StringComparison.OrdinalIgnoreCase ) )
            throw new InvalidDataException(
                $"ULevel::Actors(0) is not a LevelInfo (got {levelInfo?.ClassName ?? "nothing"})" );
        // The interpreter's current LevelInfo is read before the map's LevelInfo is bound, so that
        // its Game value carries over into the new one.
        UEObject interpLevelInfo = interp.GetLevelInfo();
        levelInfo.Runtime.Props[ "Game" ] = interpLevelInfo.GetProp( PK.Game );
        // The LevelInfo's Level points at itself, so the loop below leaves it unchanged.
        levelInfo.Runtime.Props[ "Level" ] = levelInfo.Runtime;
        interp.BindWorldLevelInfo( levelInfo.Runtime );
        // The owner records the binding so it can release it when the world is torn down.
        owner.NoteBoundWorldLevelInfo( interp, levelInfo.Runtime );

        // Give all actors a Level back-reference
        foreach ( ActorEntry entry in result )
        {
            // Only actors lacking a Level property get the map's LevelInfo, so a Level decoded
            // from instance data is kept; repeated entries are visited again but the check makes
            // that harmless.
            if ( !entry.Runtime.Props.ContainsKey( "Level" ) )
                entry.Runtime.Props[ "Level" ] = levelInfo.Runtime;
        }

        return result;
    }

    /// <summary>
    /// True only when slot 1 holds a loaded actor that also sits at result[1]. For [3, 8] with both
    /// loaded, result is [e3, e8] and the test passes; if export 3 was dropped, result is [e8] and
    /// it fails; [3, 0, 8] fails on the zero.
    /// </summary>
    internal static bool SlotOneLoaded(
        int[] actorOrder, Dictionary<int, ActorEntry> byExport,
        List<ActorEntry> result )
        => actorOrder.Length > 1 && actorOrder[1] != 0
            && byExport.TryGetValue( actorOrder[1], out var orderedEntry )
            && result.Count > 1 && result[ 1 ] == orderedEntry;

    /// <summary>
    /// Uses the first export whose class name is "Level", ignoring case; any later Level exports
    /// are ignored.
    /// </summary>
    private static int[] ReadLevelActorOrder( UEPackageReader reader, string mapPath )
    {
        foreach ( var level in reader.Exports )
        {
            if ( reader.ClassName( level ).Equals( "Level",
                    StringComparison.OrdinalIgnoreCase ) )
                return reader.ReadLevelActorOrder( level );
        }
        throw new InvalidDataException(
            $"no Level export in {mapPath} — cannot order ULevel::Actors" );
    }

    /// <summary>
    /// Builds a standalone runtime object for one 1-based export of any package. Because the actor
    /// map passed on is empty, object references inside it resolve through the package tables and
    /// never to runtime actors.
    /// </summary>
    public static UEObject LoadExportObject( string packagePath, int exportIndex, UEInterpreter interp )
    {
        // Both caches use this normalized key, so repeated calls for the same package reuse one
        // UnrealPackage and one reader.
        string key = ZALMERA.Core.UEClassRegistry.PhysicalPath( packagePath );
        if ( !_exportPackages.TryGetValue( key, out UnrealPackage? package ) )
        {
            package = UnrealLoader.LoadPackage( packagePath, FileAccess.Read );
            package.InitializePackage( UnrealPackage.InitFlags.All );
            _exportPackages[ key ] = package;
        }

        UExportTableItem row = package.Exports[ exportIndex - 1 ];
        // An export with no class item is treated as a class object and resolved under the name
        // "Class".
        string className = row.Class?.ObjectName.ToString() ?? "Class";
        ZALMERA.Core.UEClassRegistry shared = ZALMERA.Core.UEClassRegistry.Shared;
        // Looks up the class by its import package and name first; for a class that is not an
        // import, the package argument is null. If that finds nothing, it falls back to
        // FindImportedClass by name alone.
        UClass? resolvedClass = shared.Find( row.Class is UImportTableItem classImport
                ? ZALMERA.Core.UEClassRegistry.ImportPackageName( package, classImport ) : null, className )
            ?? shared.FindImportedClass( className );
        if ( resolvedClass == null )
            throw new InvalidDataException( $"export {row.ObjectName}: class {className} not found" );

        var desc = new UEObject { Class = resolvedClass, Interp = interp };
        desc.LoadDefaults();
        desc.Props[ "Name" ] = new UEName( row.ObjectName.ToString() );
        var arch = row.Object;
        // A top-level export takes the package name as its outer path; a nested export uses the
        // full path of its outer.
        desc.OuterPath = arch.Outer != null
            ? UEScript.Render.ShippedLayout.FullPath(arch.Outer) : package.PackageName;

        arch.Load<UObjectRecordStream>();
        var entry = new ActorEntry( exportIndex, row.ObjectName.ToString(), className, arch, desc );
        if ( !_exportReaders.TryGetValue( key, out UEPackageReader? reader ) )
            _exportReaders[ key ] = reader = new UEPackageReader( packagePath );
        // No class references are collected on this path, because classRefs is left at its default
        // of null.
        ApplyInstanceProperties( entry, package, reader, new Dictionary<int, ActorEntry>(), interp );
        return desc;
    }

    // Instance properties -> entry.Runtime.Props, one rule for every actor
    // (level + imported).
    private static void ApplyInstanceProperties(
        ActorEntry entry, UnrealPackage package, UEPackageReader reader,
        IReadOnlyDictionary<int, ActorEntry> byExport, UEInterpreter interp,
        List<UClass>? classRefs = null )
    {
        // Writes one decoded value. Because && binds tighter than ||, the condition reads as
        // (declared ArrayDim > 1) or (slot > 0), and in either case the value goes into a list.
        // For ArrayDim 4 and slot 2 the list is padded with nulls to 4 and element 2 is set; an
        // undeclared name at slot 3 gets a 4-element list.
        void ApplySlot( string name, int slot, object? value, UProperty? declaration )
        {
            if ( value is UClass classReference ) classRefs?.Add( classReference );
            if ( declaration != null && declaration.ArrayDim > 1 || slot > 0 /* either slot addresses an array */ )
            {
                // A non-list value already stored under the name, such as a scalar default, is
                // replaced by a fresh list.
                var list = entry.Runtime!.GetProp( name ) as System.Collections.IList;
                if ( list == null ) entry.Runtime.Props[ name ] = list = new List<object?>();
                int need = Math.Max( slot + 1, declaration != null ? declaration.ArrayDim : 0 );
                while ( list.Count < need ) list.Add( null );
                list[ slot ] = value;
                return;
            }
            entry.Runtime!.Props[ name ] = value;
        }

        // The reader's export table is indexed with the same 1-based ExportIndex as the UELib
        // package.
        List<UEPackageReader.RawPropertyTag> walkerTags = reader.ReadInstanceProperties( reader.Exports[ entry.ExportIndex - 1 ] );
        // Keys are lowercased names with their array slot, so lookups ignore case; when a tag
        // repeats, the last one wins.
        var walkerByName = new Dictionary<(string Name, int Index), UEPackageReader.RawPropertyTag>();
        foreach ( UEPackageReader.RawPropertyTag tag in walkerTags )
            walkerByName[ (tag.Name.ToLowerInvariant(), tag.ArrayIndex) ] = tag; // last write wins

        // Records every slot handled by the first loop, even when its bytes came from the walker,
        // so the second loop does not apply that slot again.
        var filledTags = new HashSet<(string Name, int Index)>();

        IEnumerable<UDefaultProperty>? sourceTags = entry.Source.Properties;
        foreach ( UDefaultProperty tag in sourceTags ?? Enumerable.Empty<UDefaultProperty>() )
        {
            if ( tag?.Name == null ) continue;
            string tname = tag.Name.ToString();
            // A negative array index is stored in slot 0, but RawValue is still queried with the
            // original index.
            int rawSlot = ( tag.ArrayIndex < 0 ) ? 0 : tag.ArrayIndex;
            filledTags.Add( (tname.ToLowerInvariant(), rawSlot) );
            byte[] rawValue = RawValue( entry.Source, tname, tag.ArrayIndex );
            // When UELib supplies no bytes, the walker's bytes for the same slot are used instead.
            // Bools are excluded because their value comes from the tag, not from a body.
            if ( rawValue.Length == 0 && tag.Type != PropertyType.BoolProperty
                && walkerByName.TryGetValue( ( tname.ToLowerInvariant(), rawSlot ), out var walkerTag ) )
                rawValue = walkerTag.Value;
            object? obj = DecodeValue( entry.Runtime!.Class, tag, rawValue, package, byExport, interp );
            ApplySlot( tname, rawSlot, obj, FindProperty( entry.Runtime.Class, tname ) );
        }

        // The second loop adds only slots that UELib did not report, in the walker's tag order.
        foreach ( UEPackageReader.RawPropertyTag tag in walkerTags )
        {
            // Skip only when THIS slot is already settled.
            if ( filledTags.Contains( (tag.Name.ToLowerInvariant(), tag.ArrayIndex) ) ) continue;
            object? obj = DecodeWalkerValue( entry.Runtime!.Class, tag, package, byExport );
            ApplySlot( tag.Name, tag.ArrayIndex, obj, FindProperty( entry.Runtime.Class, tag.Name ) );
        }
    }

    /// <summary>
    /// Decodes a walker tag by its numeric type code. Byte, int and float bodies shorter than their
    /// width decode as zero, and any code not listed throws.
    /// </summary>
    private static object? DecodeWalkerValue(
        UClass ownerClass, UEPackageReader.RawPropertyTag tag,
        UnrealPackage package, IReadOnlyDictionary<int, ActorEntry> byExport )
    {
        byte[] raw = tag.Value;
        switch ( tag.Type )
        {
            case 1: // ByteProperty
                return raw.Length > 0 ? (object?)raw[ 0 ] : (object?)(byte) 0;
            case 2: // IntProperty
                return raw.Length >= 4 ? (object?) BitConverter.ToInt32( raw, 0 ) : (object?) 0;
            case 3: // BoolProperty — stored in tag header, not body
                return tag.BoolValue;
            case 4: // FloatProperty
                return raw.Length >= 4 ? (object?) BitConverter.ToSingle( raw, 0 ) : (object?) 0f;
            case 5: // ObjectProperty — package index
            {
                int p5 = 0; int idx = ReadCompactIndex( raw, ref p5 );
                return ResolveObjectRef( idx, package, byExport );
            }
            case 6: // NameProperty
            {
                int p6 = 0; string s = ReadName( raw, ref p6, package );
                return new UEName( s );
            }
            case 9: // ArrayProperty
                return DecodeDynamicArray( ownerClass, tag.Name, raw, package, byExport );
            case 10: // StructProperty
                return DecodeStruct( tag.StructName, raw, package, byExport, ownerClass );
            case 13: // StrProperty
            {
                int p13 = 0; string s = ReadString( raw, ref p13 );
                return s;
            }
            default:
                throw new NotSupportedException(
                    $"instance property {ownerClass.Name}.{tag.Name}: walker type {tag.Type}" );
        }
    }

    /// <summary>
    /// A dynamic array (array&lt;T&gt;) — elements of its element property type.
    /// </summary>
    internal static List<object?> DecodeDynamicArray(
        UClass ownerClass, string name, byte[] raw, UnrealPackage package,
        IReadOnlyDictionary<int, ActorEntry> byExport )
    {
        if ( FindProperty( ownerClass, name ) is not UArrayProperty arr )
            throw new NotSupportedException(
                $"instance property {ownerClass.Name}.{name}: ArrayProperty tag without an array<> declaration" );
        int pos = 0;
        List<object?> values = (List<object?>) ReadItem( arr, raw, ref pos, package, byExport );
        if ( pos != raw.Length )
            throw new InvalidDataException(
                $"instance property {ownerClass.Name}.{name}: " +
                $"array<> read {pos} of {raw.Length} bytes" );
        return values;
    }

    /// <summary>
    /// One value of the given property type.
    /// </summary>
    private static object? ReadItem(
        UProperty decl, byte[] raw, ref int pos, UnrealPackage package,
        IReadOnlyDictionary<int, ActorEntry> byExport )
    {
        // Each case advances pos by exactly the bytes it consumes, so nested arrays and structs
        // continue reading from where the previous item ended.
        switch ( decl )
        {
            case UByteProperty:
                return ReadByte( raw, ref pos );
            case UIntProperty:
                return ReadInt32( raw, ref pos );
            case UBoolProperty:
                return ReadBool( raw, ref pos );
            case UFloatProperty:
                return ReadSingle( raw, ref pos );
            case UNameProperty:
            {
                string s = ReadName( raw, ref pos, package );
                return new UEName( s );
            }
            case UStrProperty:
                return ReadString( raw, ref pos );
            case UObjectProperty:
                return ResolveObjectRef( ReadCompactIndex( raw, ref pos ), package, byExport );
            case UArrayProperty inner:
            {
                // The element count is a compact index; a negative count is rejected before
                // allocation.
                int n = ReadCompactIndex( raw, ref pos );
                if ( n < 0 )
                    throw new InvalidDataException(
                        $"array<> {decl.Name}: count {n}" );
                var list = new List<object?>( n );
                for ( int i = 0; i < n; i++ )
                    list.Add( ReadItem( inner.InnerProperty, raw, ref pos, package, byExport ) );
                return list;
            }
            // A struct property whose Struct is null does not match here and falls through to the
            // default case, which throws.
            case UStructProperty { Struct: not null } sp:
                return ReadStruct( sp.Struct, raw, ref pos, package, byExport );
            default:
                throw new NotSupportedException(
                    $"instance property element {decl.Name}: {decl.GetType().Name}" );
        }
    }

    /// <summary>
    /// A struct's fields in declaration order.
    /// </summary>
    private static object? ReadStruct(
        UStruct def, byte[] raw, ref int pos, UnrealPackage package,
        IReadOnlyDictionary<int, ActorEntry> byExport )
    {
        // Vector, rotator and plane are read as raw fixed-size values before any declaration is
        // consulted.
        if ( ReadIntrinsic( def.Name.ToString(), raw, ref pos ) is { } intrinsic )
            return intrinsic;

        // The shipped layout chooses which struct definition to read with; any failure reported by
        // it aborts the decode.
        var (chosen, failure) = UEScript.Render.ShippedLayout.ResolveStruct(def);
        if (failure != null)
            throw new NotSupportedException(
                $"instance struct {def.Name}: {failure}" );
        def = chosen;
        var newNamedStruct = new UEObject( UEPropLayout.ForStruct(def) ) { IsStruct = true };
        // Fields are read in SerializeBinFields order; transient and native fields consume no
        // bytes here.
        foreach ( UProperty fd in UEObject.SerializeBinFields( def ) )
        {
            if ( fd.PropertyFlags.HasFlag( UELib.Flags.PropertyFlag.Transient ) ||
                fd.PropertyFlags.HasFlag( UELib.Flags.PropertyFlag.Native ) )
                continue;
            // A fixed-size array field becomes a list of ArrayDim consecutive items read with the
            // same field declaration.
            if ( fd.ArrayDim <= 1 )
            {
                newNamedStruct.Props[ fd.Name.ToString() ] = ReadItem( fd, raw, ref pos, package, byExport );
            }
            else
            {
                var list = new List<object?>( fd.ArrayDim );
                for ( int idx = 0; idx < fd.ArrayDim; idx++ )
                    list.Add( ReadItem( fd, raw, ref pos, package, byExport ) );
                newNamedStruct.Props[ fd.Name.ToString() ] = list;
            }
        }
        return newNamedStruct;
    }

    /// <summary>
    /// Walks from the class up through CanonicalSuper and returns the first field whose name
    /// matches ignoring case, so a subclass field shadows a same-named parent field.
    /// </summary>
    private static UProperty? FindProperty( UClass cls, string name )
    {
        for ( UClass? current = cls; current != null; current = UEInterpreter.CanonicalSuper( current ) )
        {
            foreach ( UProperty property in current.EnumerateFields<UProperty>() )
            {
                if ( string.Equals( property.Name?.ToString(), name, StringComparison.OrdinalIgnoreCase ) )
                    return property;
            }
        }
        return null;
    }

    /// <summary>
    /// Mirrors DecodeWalkerValue but is keyed on UELib's PropertyType; a bool without a tag value
    /// decodes as false rather than null.
    /// </summary>
    private static object? DecodeValue(
        UClass ownerClass, UDefaultProperty tag, byte[] raw, UnrealPackage package,
        IReadOnlyDictionary<int, ActorEntry> byExport, UEInterpreter interp )
    {
        switch ( tag.Type )
        {
            case PropertyType.ByteProperty:
                return raw.Length > 0 ? (object?)raw[ 0 ] : (object?)(byte) 0;
            case PropertyType.IntProperty:
                return raw.Length >= 4 ? (object?) BitConverter.ToInt32( raw, 0 ) : (object?) 0;
            case PropertyType.FloatProperty:
                return raw.Length >= 4 ? (object?) BitConverter.ToSingle( raw, 0 ) : (object?) 0f;
            case PropertyType.BoolProperty:
                return tag.BoolValue ?? false;
            case PropertyType.NameProperty:
            {
                int namePos = 0;
                return new UEName( ReadName( raw, ref namePos, package ) );
            }
            case PropertyType.StrProperty:
            {
                int strPos = 0;
                return ReadString( raw, ref strPos );
            }
            case PropertyType.ObjectProperty:
            {
                int objPos = 0;
                return ResolveObjectRef( ReadCompactIndex( raw, ref objPos ), package, byExport );
            }
            case PropertyType.StructProperty:
                return DecodeStruct( tag.StructName?.ToString(), raw, package, byExport, ownerClass );
            case PropertyType.ArrayProperty:
                return DecodeDynamicArray( ownerClass, tag.Name.ToString(), raw, package, byExport );
            default:
                throw new NotSupportedException(
                    $"instance property {ownerClass.Name}.{tag.Name}: {tag.Type}" );
        }
    }

    /// <summary>
    /// Breadth-first walk over top-level Package imports, starting from the given package. The seen
    /// set stops the walk on cycles and repeats; packages already in the registry are followed
    /// through their own imports, others are loaded from the script directory when a file exists,
    /// and missing files are skipped silently.
    /// </summary>
    public static void LoadImportedScriptPackages( UnrealPackage package, string mapPath )
    {
        string? gameRoot = GameRootFor( mapPath );
        if ( gameRoot == null ) return;

        ZALMERA.Core.UEClassRegistry registry = ZALMERA.Core.UEClassRegistry.Shared;
        var pending = new Queue<UnrealPackage>();
        var seen = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
        pending.Enqueue( package );
        while ( pending.Count > 0 )
        {
            UnrealPackage current = pending.Dequeue();
            if ( current.Imports == null ) continue;
            foreach ( UImportTableItem import in current.Imports )
            {
                // Only imports with no outer and class "Package" name a whole package.
                if ( (int) import.OuterIndex != 0 ) continue;
                if ( !string.Equals( import.ClassName?.ToString(), "Package", StringComparison.OrdinalIgnoreCase ) ) continue;
                string packageName = import.ObjectName.ToString();
                if ( !seen.Add( packageName ) ) continue;
                if ( registry.HasPackage( packageName ) )
                {
                    pending.Enqueue( registry.FindPackage( packageName ) );
                }
                else
                {
                    string? packageFile = UEInstallPath.ScriptPackageFile( gameRoot, packageName );
                    if ( packageFile != null )
                        pending.Enqueue( registry.GetOrLoadPackage( packageFile, UnrealPackage.InitFlags.All ) );
                }
            }
        }
    }

    /// <summary>
    /// Two directory levels above the map file, for example "/Game/Maps/A.unr" gives "/Game"; the
    /// result is null when the path is too shallow.
    /// </summary>
    private static string? GameRootFor( string mapPath )
        => Path.GetDirectoryName( Path.GetDirectoryName( Path.GetFullPath( mapPath ) ) );

    /// <summary>
    /// Finds a top-level class export by name, ignoring case, with a non-null Super in the named
    /// package, loading the package first if needed; if none matches it throws.
    /// </summary>
    public static UClass ResolveSavedClass( string packageName, string className, string mapPath )
    {
        UnrealPackage? package = SavedPackage( packageName, mapPath );
        if ( package != null )
        {
            foreach ( UExportTableItem export in package.Exports )
            {
                if ( export.Object is UClass cls && (int) export.OuterIndex == 0
                    && string.Equals( (string) cls.Name, className, StringComparison.OrdinalIgnoreCase )
                    && cls.Super != null )
                    return cls;
            }
        }
        throw new InvalidDataException(
            $"save: class {packageName}.{className} not found in the import package (VerifyImport)" );
    }

    /// <summary>
    /// If the registry lacks the package, it tries a script file and then a map file under the game
    /// root, registering a map as a level package and following its imports. The final registry
    /// lookup may still return null, and an empty name skips loading.
    /// </summary>
    public static UnrealPackage? SavedPackage( string packageName, string mapPath )
    {
        ZALMERA.Core.UEClassRegistry registry = ZALMERA.Core.UEClassRegistry.Shared;
        if ( !string.IsNullOrEmpty( packageName ) && !registry.HasPackage( packageName ) )
        {
            string? gameRoot = GameRootFor( mapPath );
            if ( gameRoot == null ) return null;

            string? scriptFile = UEInstallPath.ScriptPackageFile( gameRoot, packageName );
            if ( scriptFile != null )
            {
                LoadImportedScriptPackages( registry.GetOrLoadPackage( scriptFile, UnrealPackage.InitFlags.All ), mapPath );
            }
            else
            {
                string? mapFile = UEInstallPath.MapPackageFile( gameRoot, packageName );
                if ( mapFile != null )
                {
                    UnrealPackage levelPackage = UnrealLoader.LoadPackage( Path.GetFullPath( mapFile ), FileAccess.Read );
                    levelPackage.InitializePackage( UnrealPackage.InitFlags.All );
                    registry.RegisterLevelPackage( levelPackage );
                    LoadImportedScriptPackages( levelPackage, mapPath );
                }
            }
        }
        return registry.FindPackage( packageName );
    }

    internal static UClass? ResolveExportClass( UnrealPackage package, UExportTableItem export, string className )
    {
        ZALMERA.Core.UEClassRegistry registry = ZALMERA.Core.UEClassRegistry.Shared;
        // A class defined in this same package is resolved through its export row; Index is used
        // as a 0-based row number.
        if ( export.Class is UExportTableItem classExport )
            return OwnClassExport( package, classExport.Index );

        // An imported class is matched against top-level class exports of its root import package
        // by case-insensitive name.
        UnrealPackage? importPackage = registry.FindPackage( ImportPackageName( export ) );
        if ( importPackage != null )
        {
            foreach ( UExportTableItem candidate in importPackage.Exports )
            {
                if ( candidate.Object is UClass cls && (int) candidate.OuterIndex == 0
                    && string.Equals( (string) cls.Name, className, StringComparison.OrdinalIgnoreCase )
                    && cls.Super != null )
                    return cls;
            }
        }
        throw new InvalidDataException(
            $"export class {ImportPackageName( export ) ?? "<not an import>"}.{className} not found " +
            "in the import package (VerifyImport; D-14 item 23 — short-name matching removed)" );
    }

    /// <summary>
    /// Registers the package first, then reads the class from the registry's package with that
    /// name, so the registered instance supplies the class object; a row that is not a class with a
    /// Super throws.
    /// </summary>
    private static UClass OwnClassExport( UnrealPackage package, int exportIndex0 )
    {
        ZALMERA.Core.UEClassRegistry registry = ZALMERA.Core.UEClassRegistry.Shared;
        registry.RegisterLevelPackage( package );
        if ( registry.FindPackage( package.PackageName ).Exports[ exportIndex0 ].Object is UClass cls
            && cls.Super != null )
            return cls;
        throw new InvalidDataException(
            $"export {package.PackageName}#{exportIndex0 + 1} is not a class (ULinkerLoad::" +
            "CreateExport check(LoadClass->GetClass()==UClass::StaticClass()), Core 0x1014a78d)" );
    }

    /// <summary>
    /// Follows the class item's Outer chain to its root; a root import such as Engine for
    /// Engine.Actor names the package, while a root export or a missing class gives null.
    /// </summary>
    private static string? ImportPackageName( UExportTableItem export )
    {
        UObjectTableItem? item = export.Class;
        while ( item?.Outer != null )
            item = item.Outer;
        return item is UImportTableItem ? item.ObjectName?.ToString() : null;
    }

    /// <summary>
    /// Resolves a package index, where 0 is null, a positive value is a 1-based export and a
    /// negative value is an import, with -1 meaning Imports[0]. Exports are checked in this order:
    /// loaded actors, Model objects, class rows, and then other resources. Out-of-range indices
    /// return null.
    /// </summary>
    internal static object? ResolveObjectRef(
        int index, UnrealPackage package, IReadOnlyDictionary<int, ActorEntry> byExport )
    {
        if ( index == 0 ) return null;
        if ( index > 0 && byExport.TryGetValue( index, out ActorEntry? actor ) )
            return actor.Runtime;

        if ( index > 0 && index - 1 < package.Exports.Count )
        {
            UExportTableItem export = package.Exports[ index - 1 ];
            if ( string.Equals( export.Class?.ObjectName?.ToString(), "Model", StringComparison.OrdinalIgnoreCase ) )
                return new UEModelRef( export.ObjectName.ToString(), index );
            // An export with no class item is a class definition, so it resolves to the UClass
            // itself.
            if ( export.Class == null )
                return OwnClassExport( package, index - 1 );
            return new Hp1ExactResourceRef( export.Class.ObjectName?.ToString() ?? "Object",
                export.ObjectName.ToString(), UETextureSource.FullPathOf( package.PackageName, export ) );
        }

        if ( index < 0 && -index - 1 < package.Imports.Count )
        {
            UImportTableItem import = package.Imports[ -index - 1 ];
            string objectName = import.ObjectName.ToString();
            // Class imports resolve through the registry by package and name; other imports become
            // resource references when their path resolves.
            if ( string.Equals( import.ClassName?.ToString(), "Class", StringComparison.OrdinalIgnoreCase ) )
                return ZALMERA.Core.UEClassRegistry.Shared.Find(
                    ZALMERA.Core.UEClassRegistry.ImportPackageName( package, import ), objectName );
            string? path = ResolveImportObjectPath( package, index );
            if ( path != null )
                return new Hp1ExactResourceRef( import.ClassName?.ToString() ?? "Object", objectName, path );
            return null;
        }
        return null;
    }

    /// <summary>
    /// Returns the dotted path of an import, memoized in the registry's per-package table. For -3
    /// "Tex" whose outer is -1 "Pkg", the chain collects Tex then Pkg, and reversing it puts Pkg
    /// first. The walk stops when an outer index is zero or positive.
    /// </summary>
    internal static string? ResolveImportObjectPath( UnrealPackage package, int index )
    {
        if ( index >= 0 || -index - 1 >= package.Imports.Count )
            throw new InvalidDataException( $"invalid import index {index}" );

        Dictionary<int, string> paths = ZALMERA.Core.UEClassRegistry.Shared.ImportPaths( package );
        if ( paths.TryGetValue( index, out string? known ) )
            return known;

        var chain = new List<(string, string, string)>();
        int current = index;
        while ( current < 0 )
        {
            if ( -current - 1 >= package.Imports.Count )
                throw new InvalidDataException( $"invalid import outer {current}" );
            UImportTableItem import = package.Imports[ -current - 1 ];
            chain.Add( (import.ObjectName.ToString(), import.ClassName?.ToString()!, import.PackageName?.ToString()!) );
            current = (int) import.OuterIndex;
        }
        chain.Reverse();
        return paths[ index ] = ZALMERA.Core.UEClassRegistry.Shared.ResolveImportPath( chain );
    }

    /// <summary>
    /// Returns null for any other struct name so callers fall through. C# evaluates arguments left
    /// to right, so the components are read in stream order; for a plane, the first float read
    /// becomes the last constructor argument.
    /// </summary>
    private static object? ReadIntrinsic( string? structName, byte[] raw, ref int pos )
    {
        switch ( structName?.ToLowerInvariant() )
        {
            case "vector":
                return new UEVector( ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ) );
            case "rotator":
                return new UERotator( ReadInt32( raw, ref pos ), ReadInt32( raw, ref pos ), ReadInt32( raw, ref pos ) );
            case "plane":
            {
                float first = ReadSingle( raw, ref pos );
                float second = ReadSingle( raw, ref pos );
                float third = ReadSingle( raw, ref pos );
                float fourth = ReadSingle( raw, ref pos );
                return new UEPlane( second, third, fourth, first );
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Tries intrinsic types first, then the fixed layouts below, then
    /// UEObject.DecodeInstanceStruct, and finally the declaration found on the owner class. Only
    /// that last path checks that every byte was consumed.
    /// </summary>
    internal static object? DecodeStruct(
        string? structName, byte[] raw, UnrealPackage package,
        IReadOnlyDictionary<int, ActorEntry> byExport, UClass ownerClass )
    {
        int pos = 0;
        if ( ReadIntrinsic( structName, raw, ref pos ) is { } intrinsic )
            return intrinsic;

        switch ( structName?.ToLowerInvariant() )
        {
            case "coords":
                return Struct(
                    ( "Origin", new UEVector( ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ) ) ),
                    ( "XAxis", new UEVector( ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ) ) ),
                    ( "YAxis", new UEVector( ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ) ) ),
                    ( "ZAxis", new UEVector( ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ) ) ) );
            case "color":
                return Struct(
                    ( "R", ReadByte( raw, ref pos ) ),
                    ( "G", ReadByte( raw, ref pos ) ),
                    ( "B", ReadByte( raw, ref pos ) ),
                    ( "A", ReadByte( raw, ref pos ) ) );
            case "floatparams":
                return Struct(
                    ( "Base", ReadSingle( raw, ref pos ) ),
                    ( "Rand", ReadSingle( raw, ref pos ) ) );
            case "colorparams":
                return Struct(
                    ( "Base", Struct(
                        ( "R", ReadByte( raw, ref pos ) ),
                        ( "G", ReadByte( raw, ref pos ) ),
                        ( "B", ReadByte( raw, ref pos ) ),
                        ( "A", ReadByte( raw, ref pos ) ) ) ),
                    ( "Rand", Struct(
                        ( "R", ReadByte( raw, ref pos ) ),
                        ( "G", ReadByte( raw, ref pos ) ),
                        ( "B", ReadByte( raw, ref pos ) ),
                        ( "A", ReadByte( raw, ref pos ) ) ) ) );
            case "pointregion":
            {
                // The zone reference resolves only to a loaded actor; any other index leaves the
                // zone null, and the int and byte fields are still read after it.
                int zoneIndex = ReadCompactIndex( raw, ref pos );
                return UEObject.MakeRegion(
                    zoneIndex > 0 && byExport.TryGetValue( zoneIndex, out ActorEntry? zone ) ? zone.Runtime : null,
                    ReadInt32( raw, ref pos ), ReadByte( raw, ref pos ) );
            }
            case "scale":
                return Struct(
                    ( "Scale", new UEVector( ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ), ReadSingle( raw, ref pos ) ) ),
                    ( "SheerRate", ReadSingle( raw, ref pos ) ),
                    ( "SheerAxis", ReadByte( raw, ref pos ) ) );
            case "wizardlist":
                return Struct(
                    ( "ID", ReadInt32( raw, ref pos ) ),
                    ( "bHasCard", ReadBool( raw, ref pos ) ) );
            case "emote":
                return Struct(
                    ( "EmoteName", ReadString( raw, ref pos ) ),
                    ( "StartAnim", new UEName( ReadName( raw, ref pos, package ) ) ),
                    ( "LoopAnim", new UEName( ReadName( raw, ref pos, package ) ) ),
                    ( "StopAnim", new UEName( ReadName( raw, ref pos, package ) ) ) );
            case "stationdata":
                return Struct(
                    ( "stationDestination", new UEName( ReadName( raw, ref pos, package ) ) ),
                    ( "nextStationGroup", ReadInt32( raw, ref pos ) ),
                    ( "pathType", new UEName( ReadName( raw, ref pos, package ) ) ),
                    ( "firstPath", new UEName( ReadName( raw, ref pos, package ) ) ),
                    ( "Rotation", new UERotator( ReadInt32( raw, ref pos ), ReadInt32( raw, ref pos ), ReadInt32( raw, ref pos ) ) ),
                    ( "PauseTime", ReadSingle( raw, ref pos ) ),
                    ( "Behavior", ReadByte( raw, ref pos ) ) );
            case "cutloc":
            {
                // A location index that is not a loaded actor gives a null locName, and the alias
                // string is still read.
                int locIndex = ReadCompactIndex( raw, ref pos );
                return Struct(
                    ( "locName", locIndex > 0 && byExport.TryGetValue( locIndex, out ActorEntry? loc ) ? loc.Runtime : null ),
                    ( "alias", ReadString( raw, ref pos ) ) );
            }
            case "cutcast":
            {
                // As with cutloc, the actor reference resolves only within the loaded actors.
                int actorIndex = ReadCompactIndex( raw, ref pos );
                return Struct(
                    ( "actorName", actorIndex > 0 && byExport.TryGetValue( actorIndex, out ActorEntry? cast ) ? cast.Runtime : null ),
                    ( "alias", ReadString( raw, ref pos ) ),
                    ( "nCurAction", ReadInt32( raw, ref pos ) ),
                    ( "fNextActionTime", ReadSingle( raw, ref pos ) ),
                    ( "bWaiting", ReadBool( raw, ref pos ) ),
                    ( "strWaitingFor", ReadString( raw, ref pos ) ),
                    ( "bFinished", ReadBool( raw, ref pos ) ) );
            }
        }

        object? decoded = UEObject.DecodeInstanceStruct( ownerClass, structName, raw );
        if ( decoded != null )
            return decoded;

        UStruct? declaration = null;
        // Searches the class and then its ancestors for the first struct property whose struct
        // name matches ignoring case, so a subclass declaration takes precedence.
        for ( UClass? current = ownerClass; current != null && declaration == null; current = UEInterpreter.CanonicalSuper( current ) )
        {
            foreach ( UStructProperty property in current.EnumerateFields<UStructProperty>() )
            {
                if ( string.Equals( property.Struct?.Name?.ToString(), structName, StringComparison.OrdinalIgnoreCase ) )
                {
                    declaration = property.Struct;
                    break;
                }
            }
        }
        if ( declaration == null )
            throw new NotSupportedException(
                $"struct {structName} size={raw.Length}: no declaration on {ownerClass.Name}" );

        object? value = ReadStruct( declaration, raw, ref pos, package, byExport );
        if ( pos != raw.Length )
            throw new InvalidDataException( $"struct {structName}: read {pos} of {raw.Length} bytes" );
        return value;
    }

    /// <summary>
    /// Builds a struct-flagged UEObject from name and value pairs; a repeated name keeps its last
    /// value.
    /// </summary>
    private static UEObject Struct( params (string Name, object? Value)[] fields )
    {
        var result = new UEObject { IsStruct = true };
        foreach ( (string Name, object? Value) field in fields )
            result.Props[ field.Name ] = field.Value;
        return result;
    }

    /// <summary>
    /// Returns the bytes stored for exactly this array index, or an empty array when there are
    /// none; callers treat an empty array as no value.
    /// </summary>
    public static byte[] RawValue( UObject owner, string name, int arrayIndex )
    {
        foreach ( KeyValuePair<int, byte[]> pair in owner.GetRawPropertyValueBytesAll( name ) )
        {
            if ( pair.Key == arrayIndex )
                return pair.Value;
        }
        return Array.Empty<byte>();
    }

    /// <summary>
    /// Compact index: in the first byte, bit 7 is the sign, bit 6 means more bytes follow, and the
    /// low 6 bits hold data; up to four more bytes follow, each adding 7 bits while its own bit 7
    /// is set. For example 0x05 gives 5, 0x85 gives -5, and 0x41 0x02 gives 1 + (2 &lt;&lt; 6) =
    /// 129.
    /// </summary>
    private static int ReadCompactIndex( byte[] bytes, ref int pos )
    {
        byte first = bytes[ pos++ ];
        bool negative = ( first & 0x80 ) != 0;
        int value = first & 0x3F;
        if ( ( first & 0x40 ) != 0 )
        {
            int shift = 6;
            for ( int i = 0; i < 4; i++ )
            {
                int next = bytes[ pos++ ];
                value |= ( next & 0x7F ) << shift;
                shift += 7;
                if ( ( next & 0x80 ) == 0 ) break;
            }
        }
        return negative ? -value : value;
    }

    private static int ReadInt32( byte[] bytes, ref int pos )
    {
        int value = BitConverter.ToInt32( bytes, pos );
        pos += 4;
        return value;
    }

    private static float ReadSingle( byte[] bytes, ref int pos )
    {
        float value = BitConverter.ToSingle( bytes, pos );
        pos += 4;
        return value;
    }

    private static byte ReadByte( byte[] bytes, ref int pos ) => bytes[ pos++ ];

    private static bool ReadBool( byte[] bytes, ref int pos ) => bytes[ pos++ ] != 0;

    /// <summary>
    /// The compact index selects an entry in the package's name table.
    /// </summary>
    private static string ReadName( byte[] bytes, ref int pos, UnrealPackage package )
        => package.Names[ ReadCompactIndex( bytes, ref pos ) ].Name;

    /// <summary>
    /// A positive length counts single bytes widened to chars; a negative length counts UTF-16
    /// little-endian pairs. The length includes the terminator, and the text stops at the first
    /// NUL, so 03 'H' 'i' 00 reads as "Hi".
    /// </summary>
    internal static string ReadString( byte[] bytes, ref int pos )
    {
        int length = ReadCompactIndex( bytes, ref pos );
        int count = length < 0 ? -length : length;
        var chars = new char[ count ];
        for ( int i = 0; i < count; i++ )
        {
            if ( length >= 0 )
            {
                chars[ i ] = (char) bytes[ pos++ ];
            }
            else
            {
                chars[ i ] = (char)( bytes[ pos ] | bytes[ pos + 1 ] << 8 );
                pos += 2;
            }
        }
        int terminator = Array.IndexOf( chars, '\0' );
        return new string( chars, 0, terminator < 0 ? count : terminator );
    }
}
