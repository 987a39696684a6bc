using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZALMERA.Core;

/// <summary>
/// The core's thread-ownership assertion. The host names its frontend thread and moves the
/// ownership of the core between threads (the core thread while a tick job runs, the main thread
/// around a marshalled call, nobody while the core idles); every <see cref="Check"/> site that
/// runs on the frontend thread is judged against the owner. Switched on by
/// <c>ZALMERA_CORE_THREAD_CHECK=1</c>; off, every call is a no-op.
/// </summary>
public static class UECoreOwner
{
    /// <summary>
    /// The variable is read once at type initialisation, so changing it later has no effect.
    /// </summary>
    public static readonly bool Enabled =
        Environment.GetEnvironmentVariable("ZALMERA_CORE_THREAD_CHECK") == "1";

    static int _frontend, _owner;
    static long _checks, _violations;
    static readonly ConcurrentDictionary<string, long> _sites = new(StringComparer.Ordinal);

    /// <summary>Frontend-thread reads judged so far.</summary>
    public static long Checks => Interlocked.Read(ref _checks);

    /// <summary>Frontend-thread reads made while another thread owned the core.</summary>
    public static long Violations => Interlocked.Read(ref _violations);

    /// <summary>The violating sites with their counts, ordered by site name.</summary>
    public static IEnumerable<KeyValuePair<string, long>> Sites =>
        _sites.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToArray();

    /// <summary>The managed id of the thread the host's frontend runs on; 0 judges nothing.</summary>
    public static void SetFrontendThread(int threadId) => Volatile.Write(ref _frontend, threadId);

    /// <summary>The managed id of the thread that owns the core now; 0 while the core idles.</summary>
    public static void SetOwner(int threadId) => Volatile.Write(ref _owner, threadId);

    /// <summary>
    /// Judges one read of core state at <paramref name="site"/>. Only reads on the frontend
    /// thread are judged: one is a violation when another thread owns the core at that moment.
    /// </summary>
    public static void Check(string site)
    {
        if (!Enabled) return;
        int me = Environment.CurrentManagedThreadId;
        int frontend = Volatile.Read(ref _frontend);
        // Before the host names its frontend, and on any other thread, there is nothing to judge.
        if (frontend == 0 || me != frontend) return;
        Interlocked.Increment(ref _checks);
        int owner = Volatile.Read(ref _owner);
        // An idle core (owner 0) and a core handed to this thread are both safe to read.
        if (owner == 0 || owner == me) return;
        Interlocked.Increment(ref _violations);
        _sites.AddOrUpdate(site ?? "?", 1, (_, n) => n + 1);
    }
}
