namespace ZALMERA.UEScript;

/// <summary>
/// Port of UE1 URL handling (struct FURL): map, portal and options.
/// Feeds argv parsing only; network forms are not ported.
/// </summary>
public sealed class UEUrl
{
	/// <summary>
	/// Values for Parse's type argument.
	/// </summary>
	public const int Absolute = 0; // map can't change
	public const int Partial = 1;  // can change
	public const int Relative = 2; // no map, just portal+options

	public string Map = "";
	public string Portal = "";
	/// <summary>
	/// Options in insertion order, stored without their leading '?'.
	/// </summary>
	public readonly List<string> Ops = new();

	/// <summary>Map, portal and ops in option-list order.</summary>
	public UEUrl Copy()
	{
		var u = new UEUrl { Map = Map, Portal = Portal };
		u.Ops.AddRange( Ops );
		return u;
	}

	/// <summary>The concatenated "?op" string.</summary>
	public string OptionsString
	{
		get
		{
			var sb = new System.Text.StringBuilder();
			foreach( string o in Ops )
				sb.Append( '?' ).Append( o );
			return sb.ToString();
		}
	}

	/// <summary>Map + "?"ops + "#"portal, full URL string (no network
	/// fields).</summary>
	public string String()
	{
		// Example: Map "Lvl", Ops ["a=1","b"] and Portal "P" give "Lvl?a=1?b#P".
		var sb = new System.Text.StringBuilder( Map );
		foreach( string o in Ops )
			sb.Append( '?' ).Append( o );
		if( Portal.Length != 0 )
			sb.Append( '#' ).Append( Portal );
		return sb.ToString();
	}

	/// <summary>Adds an option. An op whose name matches (up to and
	/// including '=', or the whole op when there is no '=') replaces the
	/// FIRST matching op in place rather than appending.</summary>
	public void AddOption( string str )
	{
		int eq = str.IndexOf( '=' );
		// With '=', only the name through '=' is compared. Without '=', n includes the terminator,
		// so the whole op must match. Example: "Name=Bob" replaces "name=Al", but "Quiet" does not
		// replace "QuietMode".
		int n = eq >= 0 ? eq + 1 : str.Length + 1;
		for( int i = 0; i < Ops.Count; i++ )
		{
			if( StrnicmpZero( Ops[i], str, n ) )
			{
				Ops[i] = str;
				return;
			}
		}
		Ops.Add( str );
	}

	/// <summary>appStrnicmp shape: walks n chars or to the first NUL,
	/// case-insensitive.</summary>
	private static bool StrnicmpZero( string a, string b, int n )
	{
		for( int i = 0; i < n; i++ )
		{
			char ca = i < a.Length ? a[i] : '\0';
			char cb = i < b.Length ? b[i] : '\0';
			if( char.ToUpperInvariant( ca ) != char.ToUpperInvariant( cb ) )
				return false;
			// Both strings ended here with equal characters up to this point.
			if( ca == '\0' )
				return true; // equal NUL terminators
		}
		return true;
	}

	/// <summary>The text after match in the first op that starts with
	/// match (case-insensitive); fallback when none does.</summary>
	public string GetOption( string match, string fallback )
	{
		foreach( string o in Ops )
			if( o.Length >= match.Length && StrnicmpZero( o, match, match.Length ) )
				return o.Substring( match.Length );
		return fallback;
	}

	/// <summary>Writes every "item=value" op to config under scope and
	/// section.</summary>
	public void SaveURLConfig( UEConfig config, string scope,
		string section, string item )
	{
		foreach( string o in Ops )
		{
			int eq = o.IndexOf( '=' );
			if( eq < 0 ) // no '=', skipped, not an error
				continue;
			string key = o.Substring( 0, eq );
			// Only ops whose key equals item are written, each in turn in op order.
			if( string.Equals( key, item, StringComparison.OrdinalIgnoreCase ) )
				config.Set( scope, section, key, o.Substring( eq + 1 ) );
		}
	}

	private static bool IsOneOf( string op, params string[] names )
	{
		foreach( string name in names )
			if( string.Equals( op, name, StringComparison.OrdinalIgnoreCase ) )
				return true;
		return false;
	}

	/// <summary>A bare presence query on the op list.</summary>
	public bool HasOption( string name )
	{
		foreach( string o in Ops )
			if( string.Equals( o, name, StringComparison.OrdinalIgnoreCase ) )
				return true;
		return false;
	}

	/// <summary>Builds a URL from a map, a portal and a '?'-separated
	/// option string, taken as they are.</summary>
	public static UEUrl FromOptions( string map, string portal,
		string options )
	{
		var u = new UEUrl { Map = map ?? "", Portal = portal ?? "" };
		if( !string.IsNullOrEmpty( options ) )
		{
			// Empty pieces from "??" or a leading '?' are dropped; '#' is not split out here.
			foreach( string o in options.Split( '?' ) )
				if( o.Length > 0 )
					u.Ops.Add( o );
		}
		return u;
	}

	/// <summary>Parses text against an optional base URL. Relative and
	/// Partial URLs need a base; a Relative URL takes the base's map and
	/// portal. Unsupported forms throw NotSupportedException.</summary>
	public static UEUrl Parse( UEUrl baseUrl, string text, int type )
	{
		if( text is null )
			throw new ArgumentNullException( nameof( text ) );

		var u = new UEUrl();

		if( type == Relative || type == Partial )
		{
			if( baseUrl is null )
				throw new InvalidOperationException(
					$"FURL: check(Base) — {( type == Relative ? "Relative" : "Partial" )} URL \"{text}\" without a base" );
			if( type == Relative )
			{
				u.Map = baseUrl.Map;
				u.Portal = baseUrl.Portal;
			}
			// The base's custom ops carry over; the built-ins
			// PUSH, POP, PEER and LOAD do not.
			foreach( string op in baseUrl.Ops )
				if( !IsOneOf( op, "PUSH", "POP", "PEER", "LOAD" ) )
					u.Ops.Add( op );
		}

		// Only leading spaces are trimmed.
		string s = text.TrimStart( ' ' );
		string rest = s;
		int opPos = FirstOf( s, 0 );
		if( opPos >= 0 )
		{
			rest = s.Substring( 0, opPos );
			// kind is the delimiter before the current piece: '?' adds an option and '#' sets the
			// portal, so of several '#' pieces the last wins.
			char kind = s[opPos];
			int start = opPos + 1;
			for( ; ; )
			{
				int next = FirstOf( s, start );
				string op = next < 0 ? s.Substring( start )
					: s.Substring( start, next - start );
				if( op.IndexOf( ' ' ) >= 0 )
					throw new NotSupportedException(
						$"FURL \"{text}\": space in an option — shipped makes the URL invalid" );
				if( kind == '?' )
					u.AddOption( op );
				else
					u.Portal = op;
				if( next < 0 )
					break;
				kind = s[next];
				start = next + 1;
			}
		}

		// The net/scheme forms are one unsupported branch.
		if( rest.IndexOf( ':' ) >= 0 || rest.StartsWith( "/", StringComparison.Ordinal )
			|| NonLocalDot( rest ) )
			throw new NotSupportedException(
				$"FURL \"{text}\": network form (protocol/host) not ported" );

		// A '/' divides the map from the portal.
		int slash = rest.IndexOf( '/' );
		// This runs after the option loop, so a portal after '/' replaces one given by '#'.
		if( slash >= 0 )
		{
			string after = rest.Substring( slash + 1 );
			rest = rest.Substring( 0, slash );
			// A second '/' with a non-empty tail makes the whole URL
			// invalid; a trailing '/' is stripped.
			int deeper = after.IndexOf( '/' );
			if( deeper >= 0 )
			{
				if( deeper + 1 < after.Length )
					throw new NotSupportedException(
						$"FURL \"{text}\": second '/' with a tail — shipped makes the URL invalid" );
				after = after.Substring( 0, deeper );
			}
			if( after.IndexOf( ' ' ) >= 0 )
				throw new NotSupportedException(
					$"FURL \"{text}\": space in the portal — shipped makes the URL invalid" );
			u.Portal = after;
		}

		// A Relative URL with an empty rest keeps the base's map.
		if( rest.Length > 0 )
			u.Map = rest;
		else if( type != Relative )
			throw new NotSupportedException(
				$"FURL \"{text}\": default map for Absolute/Partial not ported" );

		return u;
	}

	/// <summary>A '.' in rest marks a host, unless it starts an "unr" or
	/// "usa" extension that ends there or is followed by a
	/// non-alphanumeric character.</summary>
	private static bool NonLocalDot( string s )
	{
		int dot = s.IndexOf( '.' );
		// No dot, or a dot at index 0, is not treated as a host.
		if( dot <= 0 )
			return false;
		foreach( string tok in new[] { "unr", "usa" } )
		{
			// Example: "Lvl.unr" and "Lvl.usa!" stay local, while "Lvl.unrx" and "host.com" are
			// hosts.
			if( s.Length >= dot + 1 + tok.Length
				&& string.Compare( s, dot + 1, tok, 0, tok.Length,
					StringComparison.OrdinalIgnoreCase ) == 0
				&& ( s.Length == dot + 1 + tok.Length
					|| !char.IsLetterOrDigit( s[dot + 1 + tok.Length] ) ) )
				return false;
		}
		return true;
	}

	private static int FirstOf( string s, int from )
	{
		int q = s.IndexOf( '?', from );
		int h = s.IndexOf( '#', from );
		if( q < 0 )
			return h;
		if( h < 0 )
			return q;
		return Math.Min( q, h );
	}
}
