/*
 * Keeps, per key, the points of the last two recorded ticks and the anchors of the last three, and
 * returns for a fraction t either a blend of the two poses or the current pose unchanged. Store is
 * called once per tick and shifts the history down. Get asks Lerps, which applies Interp's cut and
 * curvature tests to the anchors, and then writes into a buffer kept per key and reused across
 * calls. Forget and Clear drop entries.
 */
namespace HPEngine;

using ZALMERA.UEScript;
using System;
using System.Collections.Generic;

/// <summary>The deformed points of the last recorded states, per body, so an animation shows
/// a frame between the last two. A body whose anchor steps past the cut distance, or whose last
/// three anchors curve, draws its current pose whole.</summary>
public sealed class PoseHistory
{
  private sealed class Entry
  {
    public UEVector[] Cur, Prev, Buf;
    public UEVector CurAt, PrevAt, PrevPrevAt;
    /// <summary>
    /// int.MinValue marks a slot never recorded, so the adjacency tests fail until real ticks fill
    /// it.
    /// </summary>
    public int Tick = int.MinValue, PrevTick = int.MinValue, PrevPrevTick = int.MinValue;
  }

  private readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry> ();

  public bool Has(int key, int tick)
  {
    Entry E;
    return _entries.TryGetValue (key, out E) && E.Tick == tick;
  }

  /// <summary>Records a body's pose of a tick: the previous recordings shift down before the new one is captured.
  /// A tick already recorded leaves the stored poses as they are.</summary>
  public void Store(int key, int tick, UEVector[] pts, UEVector anchor)
  {

    Entry E;
    if (!_entries.TryGetValue (key, out E))
    {
      // A new key starts empty, so its first Store fills only Cur and Lerps stays false.
      _entries[key] = E = new Entry ();
    }
    if (E.Tick == tick)
    {
      // A second call for the same tick is ignored, so repeated draws between ticks cannot push
      // out the real previous pose.
      return;   // draw-only
    }
    E.PrevPrevAt = E.PrevAt;
    E.PrevPrevTick = E.PrevTick;
    E.Prev = E.Cur;
    E.PrevAt = E.CurAt;
    E.PrevTick = E.Tick;
    // The points are cloned, so the caller may reuse or change its array afterwards.
    E.Cur = (UEVector[]) pts.Clone ();
    E.CurAt = anchor;
    E.Tick = tick;
  }

  /// <summary>Whether the body tweens at t: t short of 1, a previous pose from the tick before with as many
  /// points, no cut between the two anchors, and — where the tick before that was recorded too — no curve
  /// across the three anchors.</summary>
  public bool Lerps(int key, float t)
  {

    // The dictionary indexer throws KeyNotFoundException for a key that was never stored.
    Entry E = _entries [key];
    // Ticks must be adjacent; for example, ticks 7 then 9 fail PrevTick == Tick − 1, so after a
    // skipped tick the current pose is drawn. Curvature is tested only when PrevPrevTick is
    // exactly Tick − 2.
    return !(t >= 1) && E.Prev != null && E.PrevTick == E.Tick - 1 && E.Prev.Length == E.Cur.Length
        && !Interp.IsCut (E.PrevAt, E.CurAt)
        && (E.PrevPrevTick != E.Tick - 2 || !Interp.IsJerk (E.PrevPrevAt, E.PrevAt, E.CurAt));
  }

  public UEVector[] Get(int key, float t, Func<int, bool> lerpsPoint = null)
  {
    Entry E = _entries [key];
    if (!Lerps (key, t))
    {
      // The stored array itself is returned, not a copy.
      return E.Cur;
    }
    // The buffer is reallocated only when the point count changes. The next Get for this key
    // overwrites it, so callers must not keep the returned array.
    if (E.Buf == null || E.Buf.Length != E.Cur.Length)
    {
      E.Buf = new UEVector[E.Cur.Length];
    }
    UEVector[] Prev = E.Prev;
    UEVector[] Cur = E.Cur;
    for (int K = 0; K < Cur.Length; K++)
    {
      // The callback lets the caller pin chosen points to the current pose; with no callback,
      // every point is tweened.
      E.Buf [K] = lerpsPoint == null || lerpsPoint (K) ? Interp.Lerp (Prev [K], Cur [K], t) : Cur [K];
    }

    return E.Buf;
  }

  public void Forget(int key)
  {
    _entries.Remove (key);
  }

  public void Clear()
  {
    _entries.Clear ();
  }
}
