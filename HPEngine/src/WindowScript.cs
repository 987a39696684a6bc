using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZALMERA.UEScript;
using HPEngine.Input;
using SDL;

namespace HPEngine
{
	/// <summary>
	/// A WINDOW CAPTURE SCRIPT: keystrokes, mouse motion, text, pad state, console lines,
	/// clicks and the quit tick, one per line as <c>TICK VERB ARGS</c>, <c>#</c> comments:
	/// <code>
	/// 5    console open
	/// 25   key End    up
	/// 33   key P      down
	/// 34   text p
	/// 220  mouse    104 -4
	/// 370  console exec StartNewGame
	/// 395  quit
	/// </code>
	/// With an event pump the key and mouse verbs are delivered AS REAL SDL EVENTS
	/// (<see cref="Push(int)">Push</see>, OsEvents); <see cref="Inject(InputStage, int)">Inject</see>
	/// keeps the direct-call path for the headless replay and the determinism suite.
	/// </summary>
	internal sealed class WindowScript
	{
		/// <summary>The ONE window fixed step: 60Hz.</summary>
		public const float Dt = 1f / 60;
		/// <summary>The timestamp every pushed OS event carries.</summary>
		public const ulong OsStamp = 1;
		readonly List<(int Tick, string Verb, string Args)> _lines = new();
		double _clock;
		public int QuitTick = int.MaxValue;
		/// <summary>When true, injected keys/mouse are pushed as REAL SDL EVENTS; the headless replay and the
		/// determinism suite leave it off because no pump runs and direct calls must stay deterministic.</summary>
		public bool OsEvents;
		public int Pushed;
		bool _padOk; UEInput.GamepadState _pad;

		public WindowScript(string path)
		{
			foreach (var raw in File.ReadAllLines(path))
			{
				var l = raw.Trim(); if (l.Length == 0 || l[0] == '#') continue;
				// Splits into at most three parts, so arguments keep their inner spaces: "370
				// console exec StartNewGame" gives the args "exec StartNewGame". A line with no
				// verb throws at p[1].
				var p = l.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
				int tick = int.Parse(p[0], CultureInfo.InvariantCulture);
				// With several quit lines the earliest tick wins. With none, QuitTick stays
				// int.MaxValue.
				if (p[1] == "quit") QuitTick = Math.Min(QuitTick, tick); // the engine's exit verb, checked at frame top
				else _lines.Add((tick, p[1], p.Length > 2 ? p[2] : ""));
			}
		}
		/// <summary>The script's wall clock: advances one fixed step per read and returns the new time in seconds.</summary>
		public double WallSeconds() => _clock += Dt;

		/// <summary>The console lines of one tick, in order.</summary>
		public IEnumerable<string> ConsoleAt(int tick)
		{
			// Lines stay in file order, so lines of the same tick come out in script order. Each
			// lookup scans every line.
			foreach (var (t, v, a) in _lines) if (t == tick && v == "console") yield return a;
		}
		/// <summary>Whether the script has a <c>kill</c> line at this tick.</summary>
		public bool KillAt(int tick) => _lines.Exists(l => l.Tick == tick && l.Verb == "kill");

		public bool ProbeAt(int tick) => _lines.Exists(l => l.Tick == tick && l.Verb == "probe");
		/// <summary>Dump the menu's named-slot state - the current page, the window under the mouse, the brightness slider,
		/// the object detail combo's value and every open combo list's selected row.</summary>
		public static string MenuProbe(UEGameEngine host)
		{
			// Null when the combo, its edit box or its value is missing.
			string val(UEObject combo) => (combo?.GetProp("EditBox") as UEObject)?.GetProp("Value") is { } v ? v.ToString() : null;
			var console = host.Runtime.ViewportConsole;
			var book = (console?.GetProp("menuBook") as UEObject)?.GetProp("curPage") as UEObject;
			var root = console?.GetProp("Root") as UEObject;
			var over = root?.GetProp("MouseWindow") as UEObject;
			// If several combo lists are open, the last one in the child chain wins.
			var list = ""; for (var c = root?.GetProp("FirstChildWindow") as UEObject; c != null; c = c.GetProp("NextSiblingWindow") as UEObject)
				if (UEInterpreter.ClassIsA(c.Class, "UWindowComboList")) list = $" list={(c.GetProp("Selected") as UEObject)?.GetProp("Value")}";
			return $"page={book?.Class?.Name} over={over?.Class?.Name}:{over?.GetProp("Name")}" + (over != null && UEInterpreter.ClassIsA(over.Class, "UWindowHSliderControl") ? $" value={over.GetProp("Value")}" : "")
				+ $" brightness={((book?.GetProp("BrightnessSlider") as UEObject)?.GetProp("Value"))} size={val(book?.GetProp("ObjectDetailCombo") as UEObject)}{list}";
		}
		/// <summary>The click lines of one tick, their raw arguments in order.</summary>
		public IEnumerable<string> ClicksAt(int tick)
		{
			foreach (var (t, v, a) in _lines) if (t == tick && v == "click") yield return a;
		}
		/// <summary>Push the OS events of one tick - BEFORE the pump, script order
		/// (<c>key SCAN down|up</c>, <c>mouse DX DY</c>; text and pad still go through Inject).</summary>
		public unsafe void Push(int tick)
		{
			// With OsEvents off, key and mouse lines are handled by Inject instead.
			if (!OsEvents) return;
			foreach (var (t, v, a) in _lines)
			{
				if (t != tick || (v != "key" && v != "mouse")) continue;
				var x = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (v == "key")
				{
					// Any word other than "down" counts as a release.
					bool dn = x[1] == "down"; SDL_Event e = default;
					e.key.type = dn ? SDL_EventType.SDL_EVENT_KEY_DOWN : SDL_EventType.SDL_EVENT_KEY_UP;
					// The scancode name is matched case-insensitively: "End" becomes
					// SDL_SCANCODE_END. An unknown name throws.
					e.key.scancode = Enum.Parse<SDL_Scancode>("SDL_SCANCODE_" + x[0], true);
					e.key.down = dn; e.key.raw = 1;
					e.common.timestamp = OsStamp;
					if (!SDL3.SDL_PushEvent(&e)) throw new InvalidOperationException($"window script: SDL_PushEvent refused '{v} {a}' of tick {tick}");
					Pushed++;
				}
				else
				{
					SDL_Event e = default; e.motion.type = SDL_EventType.SDL_EVENT_MOUSE_MOTION;
					e.motion.xrel = F(x[0]); e.motion.yrel = F(x[1]);
					e.common.timestamp = OsStamp;
					if (!SDL3.SDL_PushEvent(&e)) throw new InvalidOperationException($"window script: SDL_PushEvent refused '{v} {a}' of tick {tick}");
					Pushed++;
				}
			}
		}

		public void Inject(InputStage input, int tick)
		{
			// An unknown verb fails here at its tick, not when the file loads; Push skips such
			// lines.
			foreach (var (t, v, a) in _lines) if (t == tick) switch (v)
			{
				case "key": { var x = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					// Skipped when OsEvents is on, since Push already sent this line as an SDL
					// event; acting on both would deliver it twice.
					if (!OsEvents) input.OnKey(Enum.Parse<SDL_Scancode>("SDL_SCANCODE_" + x[0], true), x[1] == "down", false, false); break; }
				case "mouse": { var x = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					if (!OsEvents) input.OnMouseMotion(F(x[0]), F(x[1])); break; }
			case "text":    input.OnTextInput(a); break;
				case "console": break; // host action (Main.cs applies it before this call)
				case "probe": break;   // host action (after this call)
				case "click": break;   // host action
				case "kill": break;    // host action
				// pad state: left/right sticks, triggers and buttons, or "none" for no pad
				case "pad": { var x = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					// "none" only clears the flag. The previous state stays in _pad but is not
					// reported.
					_padOk = x[0] != "none";
					// Needs seven fields. Stick and trigger values outside the short range throw.
					if (_padOk) _pad = new UEInput.GamepadState { LeftX = S(x[0]), LeftY = S(x[1]), RightX = S(x[2]), RightY = S(x[3]), LeftTrigger = S(x[4]), RightTrigger = S(x[5]), Buttons = uint.Parse(x[6], CultureInfo.InvariantCulture) };
					break; }
				default: throw new InvalidDataException($"window script: unknown verb '{v}' at tick {tick}");
			}
		}
		/// <summary>
		/// The state persists across ticks until the next pad line; this returns false before the
		/// first one.
		/// </summary>
		public bool ReadPad(out UEInput.GamepadState s) { s = _pad; return _padOk; }
		static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
		static short S(string s) => short.Parse(s, CultureInfo.InvariantCulture);
	}
}
