using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using ZALMERA.UEScript;

namespace HPEngine
{
	/// <summary>
	/// The MAIN THREAD and SDL. SDL (window, events, GL, text input) is main-only: other threads queue work here,
	/// and the main thread serves this queue from its frame-time wait, blocked on Wake.
	/// </summary>
	internal static class MainThread
	{
		static readonly Queue<Action> _queue = new();
		public static readonly AutoResetEvent Wake = new(false);
		static int _id; public static long Served;

		/// <summary>Capture the current thread as the window's owner. Call once, inside main, before the window is shown or SDL is touched.</summary>
		public static void Bind()
		{
			_id = Environment.CurrentManagedThreadId;
			// the core owner must agree: bind the frontend thread here so the whole host is one apartment
			ZALMERA.Core.UECoreOwner.SetFrontendThread(_id);
		}
		/// <summary>
		/// Before Bind, _id is 0 and every thread counts as main, so Invoke and Post run inline.
		/// </summary>
		public static bool OnMain => _id == 0 || Environment.CurrentManagedThreadId == _id;
		public static bool Pending { get { lock (_queue) return _queue.Count != 0; } }

		/// <summary>Run on the main thread and wait (an EVENT, not a poll) - also repoints who is allowed to mutate what, for the duration of <paramref name="f"/>.</summary>
		public static T Invoke<T>(Func<T> f)
		{
			// Runs inline on main, because queuing here would wait on a queue that only this
			// thread serves.
			if (OnMain) return f();
			T result = default;
			ExceptionDispatchInfo error = null;
			using var done = new ManualResetEventSlim();
			var core = Environment.CurrentManagedThreadId;
			// Ownership moves to main while f runs. It returns to the calling thread before any
			// captured exception is rethrown with its original stack.
			ZALMERA.Core.UECoreOwner.SetOwner(_id);
			// done is set even when f throws, so the waiting thread always wakes.
			Enqueue(() => { try { result = f(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } done.Set(); });
			done.Wait();
			ZALMERA.Core.UECoreOwner.SetOwner(core);
			error?.Throw();
			return result;
		}
		public static void Invoke(Action a) => Invoke<bool>(() => { a(); return true; });
		/// <summary>Fire-and-forget: safe to call from ANY thread (a queued action runs later on main).</summary>
		public static void Post(Action a) { if (OnMain) a(); else Enqueue(a); }
		/// <summary>
		/// Wake is an auto-reset event, so several sets before main wakes collapse into one.
		/// Service drains every queued action anyway.
		/// </summary>
		static void Enqueue(Action a) { lock (_queue) _queue.Enqueue(a); Wake.Set(); }

		/// <summary>SERVE the queue: run every queued action on the main thread and return how many ran.</summary>
		public static int Service()
		{
			int n = 0;
			// The action runs outside the lock, so it may enqueue more, and those also run in this
			// call. An action that throws leaves the rest queued.
			for (; ; ) { Action a; lock (_queue) { if (_queue.Count == 0) return n; a = _queue.Dequeue(); } a(); n++; Served++; }
		}
	}

	/// <summary>
	/// The PERSISTENT CORE THREAD: the one place the interpreter runs, on one 64MB stack,
	/// running one whole engine tick per wake while main only signals and serves.
	/// </summary>
	internal sealed class CoreThread : IDisposable
	{
		readonly Thread _thread;
		readonly SemaphoreSlim _go = new(0);
		Action _job; volatile bool _busy, _stop;
		ExceptionDispatchInfo _error;

		public CoreThread()
		{
			// A background thread, so the process can exit without stopping it.
			_thread = new Thread(Run, 64 * 1024 * 1024) { Name = "Core", IsBackground = true };
			_thread.Start();
		}
		public bool Busy => _busy;
		/// <summary>The core thread's managed id.</summary>
		public int ThreadId => _thread.ManagedThreadId;
		public void Start(Action job)
		{
			if (_busy) throw new InvalidOperationException("CoreThread: a tick job is still running");
			_job = job; _busy = true;
			// The owner is set before the release, so the job starts already owning the core.
			ZALMERA.Core.UECoreOwner.SetOwner(_thread.ManagedThreadId); // main's gates repoint around the whole job
			_go.Release();
		}
		void Run()
		{
			while (true)
			{
				_go.Wait();
				if (_stop) return;
				// A failure is held until ThrowIfFailed. A later failure overwrites one that was
				// not yet collected.
				try { _job(); } catch (Exception e) { _error = ExceptionDispatchInfo.Capture(e); }
				_job = null;
				ZALMERA.Core.UECoreOwner.SetOwner(0); // nothing mutates from the frontend while the core idles
				// Cleared only after the owner reset, so main seeing Busy false also sees owner 0.
				// Main is woken after that.
				_busy = false;
				MainThread.Wake.Set();
			}
		}
		public void ThrowIfFailed() { var e = _error; _error = null; e?.Throw(); }
		/// <summary>
		/// A running job finishes first; the loop then takes this release, sees _stop and returns.
		/// </summary>
		public void Dispose() { _stop = true; _go.Release(); }
	}

	/// <summary>A viewport device whose every member runs on the main thread.</summary>
	internal sealed class MarshalledViewportDevice : IViewportDevice
	{
		readonly IViewportDevice _inner;
		public MarshalledViewportDevice(IViewportDevice inner) { _inner = inner; }
		/// <summary>
		/// Each read is its own blocking round trip to the main thread.
		/// </summary>
		public int SizeX => MainThread.Invoke(() => _inner.SizeX);
		public int SizeY => MainThread.Invoke(() => _inner.SizeY);
		public int ColorBytes => MainThread.Invoke(() => _inner.ColorBytes);
		public bool Fullscreen => MainThread.Invoke(() => _inner.Fullscreen);
		public string DisplayModes => MainThread.Invoke(() => _inner.DisplayModes);
		public ViewportResizeOutcome Resize(int sizeX, int sizeY, int colorBytes, bool fullscreen)
			=> MainThread.Invoke(() => _inner.Resize(sizeX, sizeY, colorBytes, fullscreen));
	}
}
