using UELib;
using UELib.Core;
using UELib.Engine;

namespace ZALMERA.UEScript;

/// <summary>
/// Every texture and font in the install, opened straight from the .u
/// packages. The Texture subclass tree is built from the class exports
/// of System/*.u, and an export is offered when its class derives from
/// Texture.
///
/// Mip pixels sit at bulk offsets in the .u, so the owning package is
/// read directly at StorageOffset for StorageSize bytes. Palette
/// textures (Format 0) export with their 256-entry palette, and
/// bMasked sets Masked.
///
/// DXT1 exports record DXT1_FATAL. A palette texture of a procedural
/// class without stored pixels records PROCEDURAL_NO_PIXELS. A palette
/// texture without a full palette records NO_PALETTE; a non-palette mip
/// that cannot be converted as 8888 records NON_P8_UNDEFINED. MipCount
/// is the number of mips in the .u.
/// </summary>
public sealed class UETextureSource
{
	/// <summary>
	/// Install root; every package path is looked up beneath it.
	/// </summary>
	private readonly string _root;
	/// <summary>
	/// Packages stay loaded for the life of this object, keyed by full path, so repeated lookups
	/// reuse one load.
	/// </summary>
	private readonly Dictionary<string, UnrealPackage> _open =
		new( StringComparer.OrdinalIgnoreCase );
	/// <summary>
	/// Misses are cached as null too, so an absent path is searched only once.
	/// </summary>
	private readonly Dictionary<string, TextureData> _cache =
		new( StringComparer.OrdinalIgnoreCase );
	/// <summary>
	/// The lazy fields below are filled on first use and never reset.
	/// </summary>
	private List<string>? _packages;
	private HashSet<string>? _textureClasses;
	private HashSet<string>? _fractalClasses;
	private List<string>? _paths;
	private Dictionary<string, FontData>? _fonts;

	public UETextureSource( string installRoot ) =>
		_root = installRoot ?? throw new ArgumentNullException( nameof( installRoot ) );

	/// <summary>Unique .u files under Textures, System and Maps, ordered
	/// by file name.</summary>
	public IReadOnlyList<string> Packages
	{
		get
		{
			if( _packages is not null )
				return _packages;
			// Distinct drops a file listed twice. Ordering by file name keeps package order, and
			// so every first-wins choice, the same across runs.
			_packages = UEInstallPath.PackageFiles( _root,
				"Textures", "System", "Maps" )
				.Distinct( StringComparer.Ordinal )
				.OrderBy( x => Path.GetFileName( x ), StringComparer.Ordinal )
				.ToList();
			// An empty list fails here so that later lookups do not quietly find nothing.
			if( _packages.Count == 0 )
				throw new InvalidOperationException(
					"textures: no packages under " + _root );
			return _packages;
		}
	}

	/// <summary>Derived(root): every System export record whose SuperField
	/// is root or one of its derived, cycle-proof by parent count. Texture
	/// and FractalTexture must be present, so a missing System/*.u or an
	/// empty class tree fails here rather than degrading silently.</summary>
	private void EnsureClasses()
	{
		if( _textureClasses is not null )
			return;
		// Class name to super-class name. A later package with the same class name overwrites an
		// earlier one.
		var super = new Dictionary<string, string>( StringComparer.Ordinal );
		foreach( string pkgPath in UEInstallPath.PackageFiles( _root, "System" )
			.OrderBy( x => Path.GetFileName( x ), StringComparer.Ordinal ) )
		{
			// Loaded only to read class exports; these packages are not kept in _open.
			var p = UnrealLoader.LoadPackage( pkgPath, FileAccess.Read );
			p.InitializePackage( UnrealPackage.InitFlags.All );
			// Export records only.
			foreach( UExportTableItem e in p.Exports )
			{
				if( e.Object is not UClass cls )
					continue;
				string sup = cls.Super?.Name;
				if( !string.IsNullOrEmpty( sup ) )
					super[e.ObjectName.ToString()] = sup;
			}
		}

		HashSet<string> Derived( string root )
		{
			var set = new HashSet<string>( StringComparer.Ordinal );
			foreach( string c in super.Keys )
			{
				string cur = c;
				// At most super.Count hops, so a cycle in the map ends instead of looping. The
				// root counts as derived only if it is itself a key.
				for( int hop = 0; hop <= super.Count; hop++ )
				{
					if( cur == root )
					{
						set.Add( c );
						break;
					}
					if( !super.TryGetValue( cur, out string par ) )
						break;
					cur = par;
				}
			}
			return set;
		}

		_textureClasses = Derived( "Texture" );
		_fractalClasses = Derived( "FractalTexture" );
		// Texture appears in its own set only when its class export was read with a super, so this
		// also proves the Texture export was found.
		if( !_textureClasses.Contains( "Texture" )
			|| _fractalClasses.Count == 0 )
			throw new InvalidOperationException(
				"textures: class tree from System/*.u not built "
				+ "(no Texture or FractalTexture)" );
	}

	/// <summary>Open a package for export reading with the Texture
	/// subclass export records typed as UTexture.</summary>
	private UnrealPackage Open( string pkgPath )
	{
		if( _open.TryGetValue( pkgPath, out var p ) )
			return p;
		// The class set must exist before AddClassType, and AddClassType must run before
		// InitializePackage so those exports deserialize as UTexture.
		EnsureClasses();
		p = UnrealLoader.LoadPackage( pkgPath, FileAccess.Read );
		foreach( string cls in _textureClasses! )
			p.AddClassType( cls, typeof( UTexture ) );
		p.InitializePackage( UnrealPackage.InitFlags.All );
		_open[pkgPath] = p;
		return p;
	}

	/// <summary>The export's full UE path: package file name then
	/// every outer object's name then its own.</summary>
	public static string FullPathOf( string pkgName, UExportTableItem exp ) =>
		FullPath( pkgName, exp );

	private static string FullPath( string pkgName, UExportTableItem exp )
	{
		var parts = new List<string>();
		// The Outer chain is walked innermost first and then reversed. Example: texture T in group
		// G of Pkg gives "Pkg.G.T".
		for( UObjectTableItem o = exp.Outer; o is not null; o = o.Outer )
			parts.Add( o.ObjectName.ToString() );
		parts.Reverse();
		var sb = new System.Text.StringBuilder( pkgName );
		foreach( string part in parts )
			sb.Append( '.' ).Append( part );
		return sb.Append( '.' ).Append( exp.ObjectName.ToString() ).ToString();
	}

	/// <summary>The manifest filename stem for an exported texture: the
	/// UE path with ':', '*', '?', '"', '&lt;', '&gt;', '|', '/' and '\'
	/// mapped to '_'.</summary>
	public static string FileKey( string uePath )
	{
		var sb = new System.Text.StringBuilder( uePath.Length );
		foreach( char ch in uePath )
		{
			// Example: "A:B/C" becomes "A_B_C"; '.' is kept, so the stem still mirrors the UE
			// path.
			sb.Append( ch is ':' or '*' or '?' or '"' or '<' or '>' or '|'
				or '/' or '\\'
				? '_'
				: ch );
		}
		return sb.ToString();
	}

	/// <summary>Read a file range; null if the range exceeds the file or
	/// a sane bound (fail-loud at the caller).</summary>
	private static byte[] ReadBulk( string pkgPath, long offset, long size )
	{
		// A zero or negative offset or size returns null, as does a size that does not fit one
		// array.
		if( offset <= 0 || size <= 0 || size > int.MaxValue )
			return null;
		using var fs = new FileStream( pkgPath, FileMode.Open,
			FileAccess.Read );
		if( offset + size > fs.Length )
			return null;
		fs.Position = offset;
		var buf = new byte[size];
		int got = 0;
		// Read may return fewer bytes than asked, so this loops until the buffer is full or the
		// stream ends.
		while( got < buf.Length )
		{
			int n = fs.Read( buf, got, buf.Length - got );
			if( n <= 0 )
				break;
			got += n;
		}
		return got == buf.Length ? buf : null;
	}

	/// <summary>The exported texture (or parametric/procedural record)
	/// for one full UE path; null when absent. States: EXPORTED,
	/// EXPORTED_RGBA, PROCEDURAL_NO_PIXELS, DXT1_FATAL, NO_MIPS,
	/// NO_PALETTE, NON_P8_UNDEFINED.</summary>
	public TextureData Get( string uePath )
	{
		if( string.IsNullOrEmpty( uePath ) )
			return null;
		if( _cache.TryGetValue( uePath, out var hit ) )
			return hit;
		// The text before the first dot names the package: "Pkg.G.T" searches only packages named
		// Pkg, case-insensitively. A path without a dot uses the whole text.
		int dot = uePath.IndexOf( '.' );
		string head = dot > 0 ? uePath.Substring( 0, dot ) : uePath;
		TextureData result = null;
		// Several files can share that name; the first in Packages order that holds the path wins.
		foreach( string pkgPath in Packages )
		{
			if( !string.Equals( Path.GetFileNameWithoutExtension( pkgPath ),
				head, StringComparison.OrdinalIgnoreCase ) )
				continue;
			result = FindIn( pkgPath, uePath );
			if( result is not null )
				break;
		}
		_cache[uePath] = result;
		return result;
	}

	/// <summary>Find and read a texture by UE path within one known
	/// package — exact whole-path match on this package's own textures.</summary>
	private TextureData FindIn( string pkgPath, string uePath )
	{
		var pkg = Open( pkgPath );
		string pkgName =
			Path.GetFileNameWithoutExtension( pkgPath );
		foreach( UExportTableItem exp in pkg.Exports )
		{
			// A missing class name is read as "Class" and is skipped unless "Class" is in the
			// Texture set.
			string cls = exp.ClassName?.ToString() ?? "Class";
			if( !_textureClasses!.Contains( cls ) )
				continue;
			// Whole-path match, case-insensitive, so a leaf name alone never matches.
			if( !string.Equals( FullPath( pkgName, exp ), uePath,
				StringComparison.OrdinalIgnoreCase ) )
				continue;
			return Read( pkgPath, pkgName, exp, cls );
		}
		return null;
	}

	/// <summary>
	/// Distinct full UE paths of every texture export, in package then export order, cached after
	/// the first call.
	/// </summary>
	public IReadOnlyList<string> Paths()
	{
		if( _paths is not null )
			return _paths;
		var list = new List<string>();
		var seen = new HashSet<string>( StringComparer.Ordinal );
		foreach( string pkgPath in Packages )
		{
			var pkg = Open( pkgPath );
			string pkgName =
				Path.GetFileNameWithoutExtension( pkgPath );
			foreach( UExportTableItem exp in pkg.Exports )
			{
				string cls = exp.ClassName?.ToString() ?? "Class";
				if( !_textureClasses!.Contains( cls ) )
					continue;
				string path = FullPath( pkgName, exp );
				if( seen.Add( path ) )
					list.Add( path );
			}
		}
		return _paths = list;
	}

	/// <summary>Every export in every package whose class derives
	/// from Texture.</summary>
	public IEnumerable<TextureData> All()
	{
		// Not cached. The yield keeps it lazy, so each package is opened only when enumeration
		// reaches it.
		var seen = new HashSet<string>( StringComparer.Ordinal );
		foreach( string pkgPath in Packages )
		{
			var pkg = Open( pkgPath );
			string pkgName =
				Path.GetFileNameWithoutExtension( pkgPath );
			foreach( UExportTableItem exp in pkg.Exports )
			{
				string cls = exp.ClassName?.ToString() ?? "Class";
				if( !_textureClasses!.Contains( cls ) )
					continue;
				string path = FullPath( pkgName, exp );
				if( !seen.Add( path ) )
					continue; // same UE path in two packages: first wins
				yield return Read( pkgPath, pkgName, exp, cls );
			}
		}
	}

	private TextureData Read( string pkgPath, string pkgName,
		UExportTableItem exp, string cls )
	{
		string upath = FullPath( pkgName, exp );
		if( exp.Object is not UTexture tex )
			throw new InvalidDataException(
				$"texture {upath}: object of class {cls} not read as UTexture" );
		// Properties, Mips, Format and Palette are read only after this.
		tex.BeginDeserializing();

		// An absent LODSet records 1.
		string lodSet = tex.Properties?.Find( "LODSet" )?.Value;
		var d = new TextureData
		{
			Path = upath,
			MipCount = tex.Mips?.Count ?? 0,
			LodSet = lodSet == null
				? 1
				: int.Parse( lodSet ),
		};
		if( tex.Mips is null || tex.Mips.Count == 0 )
		{
			d.State = "NO_MIPS";
			return d;
		}
		// Non-palette formats branch off before the palette checks, so they never record
		// NO_PALETTE.
		if( tex.Format != UBitmapMaterial.TextureFormat.TEXF_P8 )
			return ReadDirect( pkgPath, tex, d );
		if( tex.Palette is null )
		{
			d.State = "NO_PALETTE";
			return d;
		}
		tex.Palette.BeginDeserializing();
		// Fewer than 256 colours cannot fill the fixed 1024-byte palette.
		if( tex.Palette.Colors is null || tex.Palette.Colors.Count < 256 )
		{
			d.State = "NO_PALETTE";
			return d;
		}
		var mip0 = tex.Mips[0];
		d.Width = mip0.USize;
		d.Height = mip0.VSize;
		byte[] pixels = ReadBulk( pkgPath, mip0.Data.StorageOffset,
			mip0.Data.StorageSize );
		// One byte per pixel, so mip 0 needs at least Width*Height bytes; a 64x64 mip needs 4096.
		if( pixels is null || pixels.Length < d.Width * d.Height )
		{
			if( _fractalClasses!.Contains( cls ) )
			{
				// A procedural texture without stored pixels. Recorded,
				// not a miss; exporting it would invent pixels.
				d.State = "PROCEDURAL_NO_PIXELS";
				return d;
			}
			// A mip with no file backing against a palette means the
			// Format value or the pack format is misread — stop here.
			throw new InvalidDataException(
				$"texture {upath}: mip 0 {d.Width}x{d.Height}, read "
				+ $"{(pixels is null ? 0 : pixels.Length)} bytes at offset "
				+ $"{mip0.Data.StorageOffset}" );
		}
		d.State = "EXPORTED";
		d.Masked = string.Equals( tex.Properties?.Find( "bMasked" )?.Value,
			"true", StringComparison.OrdinalIgnoreCase );
		d.Palette = new byte[256 * 4];
		// In packages older than version 66, every palette entry is written with alpha 255.
		bool pre66 = tex.Palette.Package.Version < 66;
		for( int i = 0; i < 256; i++ )
		{
			UColor c = tex.Palette.Colors[i];
			d.Palette[i * 4 + 0] = c.R;
			d.Palette[i * 4 + 1] = c.G;
			d.Palette[i * 4 + 2] = c.B;
			d.Palette[i * 4 + 3] = pre66 ? (byte)255 : c.A;
		}
		var levels = new List<(int u, int v, byte[] p)>
		{
			(d.Width, d.Height, pixels),
		};
		// Lower mips stop at the first one that cannot be read in full. Levels is therefore a
		// gapless prefix of the chain and may be shorter than MipCount.
		for( int i = 1; i < tex.Mips.Count; i++ )
		{
			var mip = tex.Mips[i];
			byte[] mp = ReadBulk( pkgPath, mip.Data.StorageOffset,
				mip.Data.StorageSize );
			if( mp is null || mp.Length < mip.USize * mip.VSize )
				break;
			levels.Add( (mip.USize, mip.VSize, mp) );
		}
		d.Levels = levels.ToArray();
		return d;
	}

	/// <summary>Non-P8 mips export as RGBA8 only for a single-mip texture
	/// whose bytes convert as 8888. DXT1 and everything else stay
	/// fail-loud rows.</summary>
	private static TextureData ReadDirect( string pkgPath, UTexture tex,
		TextureData d )
	{
		var fmt = tex.Format;
		var m0 = tex.Mips[0];
		d.Width = m0.USize;
		d.Height = m0.VSize;
		if( fmt == UBitmapMaterial.TextureFormat.TEXF_DXT1 )
		{
			d.State = "DXT1_FATAL";
			return d;
		}
		// Only single-mip textures are read. A multi-mip texture gets null here and records
		// NON_P8_UNDEFINED.
		byte[] raw = tex.Mips.Count == 1
			? ReadBulk( pkgPath, m0.Data.StorageOffset,
				m0.Data.StorageSize )
			: null;
		byte[] rgba = raw == null
			? null
			: D3DConvert8888( raw, m0.USize, m0.VSize );
		if( rgba == null )
		{
			d.State = "NON_P8_UNDEFINED";
			return d;
		}
		d.State = "EXPORTED_RGBA";
		d.Masked = string.Equals(
			tex.Properties?.Find( "bMasked" )?.Value,
			"true", StringComparison.OrdinalIgnoreCase );
		d.Levels = new[] { (m0.USize, m0.VSize, rgba) };
		return d;
	}

	/// <summary>Converts 32-bit words to 4-byte pixels; null unless the
	/// texture is square, at least 4 wide and fully present.</summary>
	public static byte[] D3DConvert8888( byte[] src, int u, int v )
	{
		// Example: a 16x16 source needs at least 1024 bytes; 16x8 or 2x2 returns null.
		if( u != v || u < 4 || src.Length < u * v * 4 )
			return null;
		var dst = new byte[u * v * 4];
		for( int i = 0; i < u * v; i++ )
		{
			uint w = BitConverter.ToUInt32( src, i * 4 );
			dst[i * 4 + 0] = (byte)( w >> 16 );
			dst[i * 4 + 1] = (byte)( w >> 8 );
			dst[i * 4 + 2] = (byte)w;
			dst[i * 4 + 3] = (byte)( w >> 24 );
		}
		return dst;
	}

	/// <summary>One font export: ordered glyph metrics and the .u paths
	/// of its texture pages.</summary>
	public sealed class FontData
	{
		public string Name;
		public string Path;
		public int Kerning;
		public string[] PagePaths;
		// (charCode, page, startU, startV, usize, vsize, vOffset)
		public (int, int, int, int, int, int, int)[] Glyphs;
	}

	public sealed class TextureData
	{
		public string Path;
		public string State;
		public int Width, Height;
		public bool Masked;
		public int LodSet;
		public int MipCount;
		public byte[] Palette; // 256*4 RGBA when EXPORTED
		/// <summary>
		/// Mip 0 comes first. Pixels are one byte each for EXPORTED and four each for
		/// EXPORTED_RGBA.
		/// </summary>
		public (int u, int v, byte[] p)[] Levels;
	}

	/// <summary>The parsed font named leaf from the System and Textures
	/// packages; null when absent. Two parsed fonts under one name
	/// fail loud.</summary>
	public FontData GetFont( string leaf )
	{
		// Built once over every font in System and Textures; later calls only look up the
		// dictionary.
		if( _fonts is null )
		{
			_fonts = new Dictionary<string, FontData>(
				StringComparer.OrdinalIgnoreCase );
			// The file-name order fixes which path a collision message names first.
			foreach( string pkgPath in UEInstallPath.PackageFiles(
				_root, "System", "Textures" )
				.OrderBy( x => Path.GetFileName( x ), StringComparer.Ordinal ) )
			{
				var pkg = Open( pkgPath );
				string pkgName =
					Path.GetFileNameWithoutExtension( pkgPath );
				foreach( UExportTableItem exp in pkg.Exports )
				{
					if( exp.Object is not UFont f )
						continue;
					f.BeginDeserializing();
					// A font without characters or textures is skipped, not recorded, so it never
					// takes part in a collision.
					if( f.Characters is null || f.Textures is null )
						continue;
					string name = exp.ObjectName.ToString();
					// Keys are leaf names, case-insensitive, so fonts with the same leaf in
					// different packages collide.
					if( _fonts.ContainsKey( name ) )
						// A collision between parsed fonts is corruption —
						// fail-loud, never a silent overwrite.
						throw new InvalidDataException(
							$"font {name}: two parsed fonts under one name "
							+ $"({_fonts[name].Path} and {FullPath( pkgName, exp )})" );
					var fd = new FontData
					{
						Name = name,
						Path = FullPath( pkgName, exp ),
						Kerning = f.Kerning,
					};
					fd.PagePaths = new string[f.Textures.Count];
					for( int i = 0; i < f.Textures.Count; i++ )
						fd.PagePaths[i] = f.Textures[i]?.GetPath();
					fd.Glyphs = new (int, int, int, int, int, int, int)[
						f.Characters.Count];
					for( int i = 0; i < f.Characters.Count; i++ )
					{
						var c = f.Characters[i];
						// charCode = glyph index
						fd.Glyphs[i] = (i, c.TextureIndex, c.StartU,
							c.StartV, c.USize, c.VSize,
							c.VerticalOffset);
					}
					_fonts[name] = fd;
				}
			}
		}
		return _fonts.TryGetValue( leaf, out var hit ) ? hit : null;
	}

	/// <summary>Serialize one EXPORTED texture to the classic file.</summary>
	public static byte[] ClassicBytes( TextureData d )
	{
		using var ms = new MemoryStream();
		// The writer is closed before ToArray so all bytes are flushed; ToArray still works on a
		// closed MemoryStream.
		using( var wr = new BinaryWriter( ms ) )
		{
			// Layout: "HP1C", int 1, masked flag, 1024 palette bytes, level count, then u, v and
			// u*v pixel bytes per level, with ints little-endian. Needs an EXPORTED record with
			// Palette and Levels set.
			wr.Write( System.Text.Encoding.ASCII.GetBytes( "HP1C" ) );
			wr.Write( 1 );
			wr.Write( d.Masked ? 1 : 0 );
			wr.Write( d.Palette );
			wr.Write( d.Levels.Length );
			foreach( var l in d.Levels )
			{
				wr.Write( l.u );
				wr.Write( l.v );
				wr.Write( l.p, 0, l.u * l.v );
			}
		}
		return ms.ToArray();
	}

	public static string ManifestLine( TextureData d )
	{
		// Every row has six tab-separated columns, and "-" fills the unused ones. States other
		// than these two always write 0x0.
		return d.State switch
		{
			"EXPORTED" =>
				$"{d.Path}\tEXPORTED\t{FileKey( d.Path )}.png\t{d.Width}\t{d.Height}\t{( d.Masked ? "true" : "false" )}",
			"PROCEDURAL_NO_PIXELS" =>
				$"{d.Path}\tPROCEDURAL_NO_PIXELS\t-\t{d.Width}\t{d.Height}\t-",
			_ => $"{d.Path}\t{d.State}\t-\t0\t0\t-",
		};
	}
}
