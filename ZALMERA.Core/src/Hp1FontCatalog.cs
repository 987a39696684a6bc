/*
 * Reads glyph metrics for shipped fonts out of Unreal packages. Get splits a "Package.Object" path
 * and loads each package once, keeping its raw file bytes. It then finds the export with that
 * object name whose class is Font, and ReadSerialized parses that export's bytes by hand into
 * glyph pages, a characters-per-page value and an optional character remap. Finished metrics are
 * cached per path, with keys compared by UEPropNameComparer. Callers pass a character through
 * Remap and then TryChar to get its page and source rectangle.
 */
namespace ZALMERA.UEScript;

using System.Diagnostics.CodeAnalysis;
using System.IO;

using UELib;
using UELib.Branch;

using ZALMERA.Core;

/// <summary>
/// The shipped font's metric layout plus the glyph oracle: per-character source
/// rectangles, per-page bitmap occupancy and the character remap — exactly what the
/// render and measurement paths read, nothing of the renderer objects.
/// Layout: Font.cpp serialization and UnFont.cpp.
/// </summary>
public readonly struct Hp1FontChar(int u, int v, int us, int vs)
{
	public readonly int StartU = u, StartV = v, USize = us, VSize = vs;
}
public sealed class Hp1FontPage
{
	/// <summary>`Texture != NULL` — a glyph page with the icon strip absent scales by 1.</summary>
	public bool HasTexture;
	public Hp1FontChar[] Characters = null!;
}

public sealed class Hp1FontMetrics
{
	public string Path = null!;
	public int CharactersPerPage;
	public Hp1FontPage[] Pages = null!;
	public Dictionary<int, int> CharRemap = null!;
	public bool IsRemapped;

	/// <summary>
	/// With remapping on, a code missing from CharRemap becomes a space (32). With remapping off,
	/// the code is returned unchanged.
	/// </summary>
	public int Remap(int c) => IsRemapped ? (CharRemap.TryGetValue(c, out var r) ? r : (int)' ') : c;

	/// <summary>UFont::TryChar.</summary>
	public bool TryChar(int c, out int page, out Hp1FontChar ch)
	{
		// For example, with 256 characters per page, c = 300 gives page 1 and index 44.
		page = c / CharactersPerPage;
		var i = c - CharactersPerPage * page;
		ch = default;
		// A page or index past the serialized data returns false, leaving ch at its default.
		if (page >= Pages.Length || i >= Pages[page].Characters.Length) return false;
		ch = Pages[page].Characters[i];
		return true;
	}
}

public sealed class Hp1FontCatalog(string systemDir)
{
	private readonly Dictionary<string, Hp1FontMetrics> _cache = new(UEPropNameComparer.Instance);
	private readonly Dictionary<string, (UnrealPackage Package, byte[] File)> _packages = new(UEPropNameComparer.Instance);

	/// <summary>A "Package.Object" shipped-font path. The package resolves exactly as the
	/// engine's ResolvePackage resolves a literal font name (the System directory derives
	/// from the ini's [Core.System] Paths for the game).</summary>
	public Hp1FontMetrics Get(string path)
	{
		if (_cache.TryGetValue(path, out var cached)) return cached;
		var dot = path.IndexOf('.');
		if (dot <= 0) throw new InvalidDataException("font path has no package: '" + path + "'");
		var pkg = path[..dot];
		// Takes the text after the last dot, so "A.B.C" gives package "A" and object "C".
		var objName = path[(path.LastIndexOf('.') + 1)..];

		if (!_packages.TryGetValue(pkg, out var p))
		{
			// The install root is the parent of the System directory. Trailing separators are
			// trimmed so GetDirectoryName drops the System folder itself.
			var installRoot = Path.GetDirectoryName(Path.GetFullPath(systemDir.TrimEnd('/', '\\')));
			var file = UEInstallPath.PackageFile(installRoot!, pkg)
				?? throw new FileNotFoundException($"font package missing: {pkg} (searched [Core.System] Paths from {installRoot})");
			// The raw bytes are kept because ReadSerialized reads the export directly at its file
			// offset.
			p = (UnrealLoader.LoadPackage(file, FileAccess.Read), File.ReadAllBytes(file));
			_packages[pkg] = p;
		}
		UExportTableItem? font = null;
		foreach (var e in p.Package.Exports)
			if (string.Equals(e.ObjectName.ToString(), objName, StringComparison.OrdinalIgnoreCase) &&
				string.Equals(e.Class?.ObjectName.ToString(), "Font", StringComparison.OrdinalIgnoreCase)) { font = e; break; }
		if (font is null) throw new InvalidDataException("shipped font not found: " + path);

		var result = ReadSerialized(path, p.Package, p.File, font);
		_cache[path] = result;
		return result;
	}

	/// <summary>Font.cpp serialization: empty property list, pages, remap.</summary>
	private static Hp1FontMetrics ReadSerialized(string path, UnrealPackage pkg, byte[] b, UExportTableItem e)
	{
		var p = e.SerialOffset;
		// Compact index: the first byte holds the sign (0x80), a continuation flag (0x40) and 6
		// value bits. Each later byte adds 7 bits, with 0x80 meaning more follow. For example,
		// 0x41 0x02 gives 1 | (2 << 6) = 129.
		int Compact()
		{
			var a = b[p++]; var v = a & 0x3F;
			if ((a & 0x40) != 0) { var shift = 6; byte next; do { next = b[p++]; v |= (next & 127) << shift; shift += 7; } while ((next & 128) != 0); }
			return (a & 0x80) != 0 ? -v : v;
		}
		int Int() { var v = BitConverter.ToInt32(b, p); p += 4; return v; }

		var limit = e.SerialOffset + e.SerialSize;
		// An empty property list is just the name "None". Any other name means property tags come
		// first, and those cannot be parsed here.
		var name = Compact();
		if (name < 0 || name >= pkg.Names.Count || !string.Equals(pkg.Names[name].Name, "None", StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("font " + path + ": export properties are not empty — parsing of font property tags is not ported");

		var pageCount = Compact();
		var pages = new Hp1FontPage[pageCount];
		for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
		{
			var textureIndex = Compact();
			var charCount = Compact();
			var chars = new Hp1FontChar[charCount];
			for (var i = 0; i < charCount; i++)
				chars[i] = new(Int(), Int(), Int(), Int());
			// A nonzero texture reference marks the page as having a texture.
			pages[pageIndex] = new() { HasTexture = textureIndex != 0, Characters = chars };
		}
		var cpp = Int();
		// Rejects any value that is not a power of two. Zero passes this test.
		if ((cpp & (cpp - 1)) != 0)
			throw new InvalidDataException("font " + path + ": Assertion failed: !(CharactersPerPage&(CharactersPerPage-1)) [UnFont.cpp:28]");

		var remap = new Dictionary<int, int>();
		var isRemapped = false;
		// The remap section exists only from package version 69. Each entry is two 16-bit values,
		// a key and then a code, followed by a 32-bit remapped flag.
		if (pkg.Version >= 69)
		{
			var n = Compact();
			for (var i = 0; i < n; i++)
			{
				var entry = BitConverter.ToUInt16(b, p); var code = BitConverter.ToUInt16(b, p + 2); p += 4;
				remap[entry] = code;
			}
			isRemapped = Int() != 0;
		}
		if (pageCount == 0 && cpp == 0)
			throw new InvalidDataException("font " + path + " has no glyph pages (a serialized native font) — measurement needs the shipped-OS glyph-width oracle");
		// The parse must end exactly at the export's end. Any gap or overrun means the layout was
		// misread.
		if (p != limit)
			throw new InvalidDataException($"font {path}: parse did not match the end of the export ({p} vs {limit})");

		return new() { Path = path, CharactersPerPage = cpp, Pages = pages, CharRemap = remap, IsRemapped = isRemapped };
	}
}
