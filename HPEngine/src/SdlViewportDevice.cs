using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using SDL;
using ZALMERA.UEScript;
namespace HPEngine;

//============================================================================
// SdlViewportDevice: the viewport device read from and applied to the SDL window:
//   SizeX/SizeY/ColorBytes/Fullscreen     the live window (in pixels)
//   Resize(sizeX,sizeY,colorBytes,full)   fullscreen at the display's mode, or a
//                                           windowed size capped to the usable display
//                                           area minus the decorations; ModeApplied
//                                           tells the caller whether size or fullscreen
//                                           actually changed
//   ModeList                              the mode list: windowed, the limit plus the
//                                           modes within it; fullscreen, the limit alone
//============================================================================
/// <summary>
/// The viewport device backed by an SDL window: sizes are read from the window in pixels,
/// resizes and fullscreen switches are applied to it.
/// </summary>
public sealed class SdlViewportDevice : IViewportDevice
{
	unsafe readonly SDL_Window* _w;
	public unsafe SdlViewportDevice(SDL_Window* window) => _w = window;
	unsafe (int w, int h) Pixels()
	{
		int w, h;
		SDL3.SDL_GetWindowSizeInPixels(_w, &w, &h);
		return (w, h);
	}
	public int SizeX => Pixels().w;
	public int SizeY => Pixels().h;
	public int ColorBytes => 4;
	public unsafe bool Fullscreen => (SDL3.SDL_GetWindowFlags(_w) & SDL_WindowFlags.SDL_WINDOW_FULLSCREEN) != 0;
	// the display's desktop mode in pixels, else the window's own size
	unsafe (int w, int h) Desktop()
	{
		var d = SDL3.SDL_GetDesktopDisplayMode(SDL3.SDL_GetDisplayForWindow(_w));
		// The desktop mode is in points. Density scales it to pixels, so 1280x800 at 2.0 gives
		// 2560x1600.
		if (d != null) return ((int)Math.Round(d->w * d->pixel_density), (int)Math.Round(d->h * d->pixel_density));
		return Pixels();
	}
	// where a resized window may end up: the usable display area minus its decorations,
	// and the desktop as the last resort when SDL cannot report the usable area
	bool _bordersUnknownNoted;
	unsafe (int w, int h) WindowMax()
	{
		// the usable area, not the full display: the taskbar and docked panels are left out
		SDL_Rect usable;
		if (!SDL3.SDL_GetDisplayUsableBounds(SDL3.SDL_GetDisplayForWindow(_w), &usable))
			return Desktop();
		// unknown decorations count as zero, noted once in the log
		int t = 0, l = 0, b = 0, r = 0;
		if (!SDL3.SDL_GetWindowBordersSize(_w, &t, &l, &b, &r))
		{
			// The flag keeps the log line to once per device, however many resizes fail the border
			// query.
			if (!_bordersUnknownNoted)
			{
				_bordersUnknownNoted = true;
				Console.Error.WriteLine("[Viewport] window decoration size unknown (" + SDL3.SDL_GetError() + "); window sizes limited by the usable display area only");
			}
			t = l = b = r = 0;
		}
		// the usable area is in points; the limit converts it to pixels
		return WindowLimit((usable.w, usable.h), (t, l, b, r), SDL3.SDL_GetWindowPixelDensity(_w));
	}
	/// <summary>
	/// The usable-area-minus-decorations limit: the usable area is the display's work area
	/// (points), borders are the decorations, density is pixels per point.
	/// <c>width = floor((usable.w - l - r) * density)</c> and its height twin.
	/// </summary>
	///
	/// <remarks>
	/// A work area smaller than the decorations yields zero or a negative size.
	/// </remarks>
	public static (int w, int h) WindowLimit((int w, int h) usablePoints, (int t, int l, int b, int r) borders, float density)
	{
		if (!(density > 0)) density = 1; // a failed display query also reports a zero density
		// For example, a usable area of 1920x1040, borders t30 l1 b1 r1 and density 1.5 give
		// floor(1918*1.5)=2877 by floor(1009*1.5)=1513.
		return ((int)MathF.Floor((usablePoints.w - borders.l - borders.r) * density),
			(int)MathF.Floor((usablePoints.h - borders.t - borders.b) * density));
	}
	/// <summary>
	/// The mode list as text: fullscreen, the limit alone; windowed, the limit plus every
	/// positive mode within it, without duplicates, ordered by pixel count, then width.
	/// </summary>
	public static string ModeList(IEnumerable<(int w, int h)> modes, (int w, int h) limit, bool fullscreen)
	{
		if (fullscreen) return $"{limit.w}x{limit.h}";
		// Seeding the limit first keeps it in the list even when no mode fits, and the set drops
		// repeated modes.
		var c = new HashSet<(int w, int h)> { limit };
		foreach (var m in modes)
			if (m.w > 0 && m.h > 0 && m.w <= limit.w && m.h <= limit.h) c.Add(m);
		// ascending, the limit last
		return string.Join(" ", c.OrderBy(m => (long)m.w * m.h).ThenBy(m => m.w).Select(m => $"{m.w}x{m.h}"));
	}
	/// <summary>The display's fullscreen modes in pixels, listed by <see cref="ModeList"/> against the limit of
	/// the current mode: the desktop when fullscreen, the usable area when windowed.</summary>
	public unsafe string DisplayModes
	{
		get
		{
			var modes = new List<(int w, int h)>();
			int count;
			SDL_DisplayMode** list = SDL3.SDL_GetFullscreenDisplayModes(SDL3.SDL_GetDisplayForWindow(_w), &count);
			if (list != null)
			{
				for (int i = 0; i < count; i++)
					modes.Add(((int)Math.Round(list[i]->w * list[i]->pixel_density), (int)Math.Round(list[i]->h * list[i]->pixel_density)));
				SDL3.SDL_free(list);
			}
			bool full = Fullscreen;
			return ModeList(modes, full ? Desktop() : WindowMax(), full);
		}
	}
	/// <summary>
	/// This is raised only after a resize that returns Applied, never on a Rejected outcome.
	/// </summary>
	public Action<bool>? ModeApplied;
	// startup sizing: a debug size resizes the viewport directly, otherwise the configured
	// startup opens it
	public static void OpenStartup(IViewportDevice vp, UEConfig config, string? commandLine, (int w, int h)? debugSize)
	{
		// A debug size always opens windowed, with zero color bytes.
		if (debugSize is var d and not null) vp.Resize(d.Value.w, d.Value.h, 0, false);
		else UEViewportStartup.Process.Open(config, commandLine, vp);
	}
	// applies the size and fullscreen state, then reports through ModeApplied whether
	// either changed
	public unsafe ViewportResizeOutcome Resize(int sizeX, int sizeY, int colorBytes, bool fullscreen)
	{
		// The size and fullscreen state before any change, compared afterwards for ModeApplied.
		var glState = (SizeX, SizeY, Fullscreen);
		if (fullscreen)
		{
			// fullscreen at the display's own mode
			if (!SDL3.SDL_SetWindowFullscreenMode(_w, null) || !SDL3.SDL_SetWindowFullscreen(_w, true))
				return ViewportResizeOutcome.Rejected;
		}
		else
		{
			// Fullscreen is left first, and the sync lets that switch settle before the limit and
			// density are read.
			if (Fullscreen && !SDL3.SDL_SetWindowFullscreen(_w, false))
				return ViewportResizeOutcome.Rejected;
			SDL3.SDL_SyncWindow(_w);
			// resize in logical points so the pixel size lands exactly
			float density = SDL3.SDL_GetWindowPixelDensity(_w);
			if (!(density > 0)) density = 1;
			// a request past the window limit is capped to it
			var (maxW, maxH) = WindowMax();
			// A request within the limit passes unchanged, while 2560x1440 against a 2877x1513
			// limit becomes 2560x1440 and one against 1918x1009 becomes 1918x1009.
			int w = Math.Min(sizeX, maxW), h = Math.Min(sizeY, maxH);
			// Pixels are divided back to points, so 1918 pixels at density 1.5 asks for
			// round(1278.67)=1279 points.
			if (!SDL3.SDL_SetWindowSize(_w, (int)MathF.Round(w / density), (int)MathF.Round(h / density)))
				return ViewportResizeOutcome.Rejected;
		}
		SDL3.SDL_SyncWindow(_w);
		// This polls for up to 3000 ms in 10 ms steps, pumping events so the window flags can
		// reflect the switch.
		for (int i = 0; Fullscreen != fullscreen && i < 3000; i += 10) { SDL3.SDL_PumpEvents(); SDL3.SDL_Delay(10); }
		if (Fullscreen != fullscreen)
			// the fullscreen switch did not take within three seconds
			return ViewportResizeOutcome.Rejected;
		// True when width, height or fullscreen differs from the snapshot, including sizes SDL
		// adjusted on its own.
		if (ModeApplied is var cb && cb != null)
			cb(SizeX != glState.Item1 || SizeY != glState.Item2 || Fullscreen != glState.Item3);
		return ViewportResizeOutcome.Applied;
	}
}
