/*
 * Scans the process environment for variables with the ZALMERA_ prefix that are missing from a
 * fixed list of names, and prints one warning per such name to standard error. WarnUnread reads
 * the environment each time it is called and passes it to Unread, which filters and sorts the
 * keys.
 */
namespace HPEngine;

using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;

/// <summary>Warns about ZALMERA_ environment variables that this engine does not read.</summary>
internal static class HarnessEnv
{
  /// <summary>Every ZALMERA_ variable this engine's sources read.</summary>
  internal static readonly string[] EngineReads = new string[] {
    "ZALMERA_AS_PLAYER", "ZALMERA_COMPACT_JOURNAL", "ZALMERA_CORE_THREAD_CHECK",
    "ZALMERA_DBG", "ZALMERA_FOGDUMP", "ZALMERA_FRAME_CACHE_VERIFY", "ZALMERA_LOAD_WARM", "ZALMERA_MEMLOG", "ZALMERA_MEMROUTE",
    "ZALMERA_PLAYLOG_REPEATS", "ZALMERA_POOL_VERIFY", "ZALMERA_PROCDBG", "ZALMERA_SHOT_ALPHA", "ZALMERA_TELEMETRY",
    "ZALMERA_TICK_PROF", "ZALMERA_TRACE", "ZALMERA_TRACE_TIES", "ZALMERA_WATCH"
  };

  /// <summary>The ZALMERA_ variables set but not in <see cref="EngineReads"/>, sorted.</summary>
  internal static List<string> Unread(IDictionary env)
  {
    // Keys arrive as plain objects from the non-generic dictionary, so they are cast and turned
    // into strings. The prefix test, the list lookup and the sort are all case-sensitive, so
    // "zalmera_x" is ignored.
    return env.Keys.Cast<object> ().Select (k => k.ToString ()).Where (k => k.StartsWith ("ZALMERA_", StringComparison.Ordinal) && !EngineReads.Contains (k)).OrderBy (k => k, StringComparer.Ordinal).ToList ();
  }

  /// <summary>Writes one warning line to stderr per unread variable.</summary>
  internal static void WarnUnread()
  {
    foreach (string K in Unread (Environment.GetEnvironmentVariables ()))
    {
      Console.Error.WriteLine ("WARNING: " + K + " is set, but the HPEngine engine does not read it — it is a check-harness probe (runtime_poc), it does NOT affect the game (D-19)");
    }
  }
}
