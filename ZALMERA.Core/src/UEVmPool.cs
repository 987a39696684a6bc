using System.Reflection;
using System.Runtime.CompilerServices;

using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Reuse of call frames, argument arrays and out-reference lists. Frames go back in full
/// (UEFrame.ResetForPool); argument arrays are pooled per length up to <see cref="MaxArgs"/>.
/// <para>
/// Verification is off by default (<c>ZALMERA_POOL_VERIFY=1</c> turns it on): pooled argument
/// arrays and out-reference lists are poisoned, frames are checked against a new frame, and
/// every late read, late write or double release throws. The counters record what was
/// released and reused.
/// </para>
/// </summary>
public sealed class UEVmPool
{
    private const int MaxArgs = 16;

    /// <summary>The kind an out-reference gets once its list has gone back to the pool.</summary>
    internal const UELValueKind PoisonKind = (UELValueKind)127;

    private readonly Stack<UEFrame> _frames = new();
    /// <summary>
    /// Indexed by array length, from 1 to MaxArgs. Each bucket is created on first release. Index 0
    /// stays unused because empty arrays are the shared Array.Empty.
    /// </summary>
    private readonly Stack<object?[]>[] _args = new Stack<object?[]>[MaxArgs + 1];
    private readonly Stack<List<UELValueRef?>> _outRefs = new();

    /// <summary>
    /// What replaces an argument array's values the moment it is pooled: it cannot be <c>null</c>,
    /// and it is distinctive enough that a read through the pooled array names the bug class directly.
    /// </summary>
    internal sealed class PoisonValue
    {
        public override string ToString() => "<pool poison>";
    }

    /// <summary>
    /// Read once, when the type initialises. Changing the variable later has no effect.
    /// </summary>
    internal static readonly bool Verify = Environment.GetEnvironmentVariable("ZALMERA_POOL_VERIFY") == "1";
    internal static readonly PoisonValue Poison = new();
    internal static long FramesReleased, ArgsReleased, OutRefsReleased;
    internal static long FramesReused, ArgsReused, OutRefsReused;

    /// <summary>
    /// Includes private fields, so a field added to UEFrame is checked without touching this code.
    /// </summary>
    private static readonly FieldInfo[] FrameFields =
        typeof(UEFrame).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    /// <summary>
    /// Never handed out. Its field values are the reference that CheckFresh compares against.
    /// </summary>
    private static readonly UEFrame Fresh = new();

    /// <summary>
    /// <c>null</c> when verification is off; otherwise the counters, or "pool_verify NO VERDICT: ..."
    /// when one of the reuse paths never ran.
    /// </summary>
    public static string? VerifyReport
    {
        get
        {
            if (Verify)
            {
                // There is no verdict while any reuse counter is zero, because the checks on that
                // path never ran. late_reads is always 0 here, since a late read throws.
                return FramesReused != 0 && ArgsReused != 0 && OutRefsReused != 0
                    ? $"pool_verify frames_released={FramesReleased} args_released={ArgsReleased} outrefs_released={OutRefsReleased} "
                      + $"frames_reused={FramesReused} args_reused={ArgsReused} outrefs_reused={OutRefsReused} late_reads=0 scene_nodes_reused={UESceneNodeBanks.NodesReused}"
                    : $"pool_verify NO VERDICT: a reuse path did not execute (frames_reused={FramesReused} args_reused={ArgsReused} outrefs_reused={OutRefsReused})";
            }
            return null;
        }
    }

    internal UEFrame RentFrame(UEObject obj, UStruct fn)
    {
        UEFrame f;
        if (_frames.Count > 0)
        {
            f = _frames.Pop();
            if (Verify)
            {
                // Cleared before CheckFresh because a new frame has it false.
                f.PoolReleased = false;
                CheckFresh(f);
                Interlocked.Increment(ref FramesReused);
            }
        }
        else
        {
            f = new UEFrame();
        }
        // Context starts as the object itself.
        f.Object = obj;
        f.Context = obj;
        f.Func = fn;
        return f;
    }

    internal void ReleaseFrame(UEFrame f)
    {
        if (Verify && f.PoolReleased)
        {
            throw new InvalidOperationException("ZALMERA_POOL_VERIFY: call frame released twice");
        }
        // Reset first and then compared, so a field that ResetForPool misses throws at release
        // time.
        f.ResetForPool();
        if (Verify)
        {
            CheckFresh(f);
            // Set after CheckFresh, since a new frame has it false.
            f.PoolReleased = true;
            Interlocked.Increment(ref FramesReleased);
        }
        _frames.Push(f);
    }

    internal object?[] RentArgs(int n)
    {
        if (n == 0)
        {
            // The shared empty array is never pooled. ReleaseArgs skips length 0 as well.
            return Array.Empty<object?>();
        }
        if (n > MaxArgs)
        {
            // Arrays longer than MaxArgs are neither pooled nor taken from the pool.
            return new object?[n];
        }
        var bucket = _args[n];
        if (bucket == null || bucket.Count == 0)
        {
            return new object?[n];
        }
        var a = bucket.Pop();
        if (Verify)
        {
            // A consumer wrote into the array after giving it away.
            foreach (var v in a)
            {
                if (!ReferenceEquals(v, Poison))
                {
                    throw new InvalidOperationException(
                        "ZALMERA_POOL_VERIFY: argument array written after it went back to the pool");
                }
            }
            // The poison is cleared so the caller gets nulls, as it would without verification.
            Array.Clear(a, 0, n);
            Interlocked.Increment(ref ArgsReused);
        }
        return a;
    }

    internal void ReleaseArgs(object?[] a)
    {
        var n = a.Length;
        // Same limits as RentArgs. Arrays outside them are dropped.
        if (n == 0 || n > MaxArgs)
        {
            return;
        }
        if (Verify)
        {
            // A poisoned head means the array is already in the pool.
            if (ReferenceEquals(a[0], Poison))
            {
                throw new InvalidOperationException(
                    "ZALMERA_POOL_VERIFY: argument array released twice");
            }
            // Every slot is poisoned, so a read through any index is caught by CheckArgs or
            // CheckValue.
            Array.Fill(a, Poison);
            Interlocked.Increment(ref ArgsReleased);
        }
        else
        {
            // Cleared so that pooled arrays hold no references to argument values.
            Array.Clear(a, 0, n);
        }
        (_args[n] ??= new Stack<object?[]>()).Push(a);
    }

    /// <summary>
    /// A pooled out-reference list, or a new one with the given capacity when the pool is empty.
    /// </summary>
    internal List<UELValueRef?> RentOutRefs(int capacity)
    {
        if (_outRefs.Count == 0)
        {
            return new List<UELValueRef?>(capacity);
        }
        var l = _outRefs.Pop();
        if (Verify)
        {
            // A pooled list always carries at least the poisoned head, so an empty or unpoisoned
            // head means it was changed after release.
            if (l.Count == 0 || l[0] is not { Kind: PoisonKind })
            {
                throw new InvalidOperationException(
                    "ZALMERA_POOL_VERIFY: out-ref list written after it went back to the pool");
            }
            for (var i = 1; i < l.Count; i++)
            {
                if (l[i] is not { Kind: PoisonKind })
                {
                    throw new InvalidOperationException(
                        "ZALMERA_POOL_VERIFY: out-ref list written after it went back to the pool");
                }
            }
            // Also removes the extra head added at release.
            l.Clear();
            Interlocked.Increment(ref OutRefsReused);
        }
        return l;
    }

    /// <summary>
    /// Returns an out-reference list to the pool. The shared list is never pooled.
    /// </summary>
    internal void ReleaseOutRefs(List<UELValueRef?> l, List<UELValueRef?> shared)
    {
        if (ReferenceEquals(l, shared))
        {
            return;
        }
        if (Verify)
        {
            if (l.Count > 0 && l[0] is { Kind: PoisonKind })
            {
                throw new InvalidOperationException(
                    "ZALMERA_POOL_VERIFY: out-ref list released twice");
            }
            for (var i = 0; i < l.Count; i++)
            {
                // Each entry is replaced, so stale references read through this list reach
                // CheckRef.
                l[i] = new UELValueRef { Kind = PoisonKind };
            }
            // An extra poisoned head marks the list as pooled even when it was empty.
            l.Insert(0, new UELValueRef { Kind = PoisonKind });
            Interlocked.Increment(ref OutRefsReleased);
        }
        else
        {
            l.Clear();
        }
        _outRefs.Push(l);
    }

    // ---- verification reads ----

    internal static void LateRead(UEFrame f, string what)
    {
        throw new InvalidOperationException(
            "ZALMERA_POOL_VERIFY: " + what + " of a call frame read after it went back to the pool");
    }

    internal static void CheckArgs(object?[]? a)
    {
        if (a == null)
        {
            return;
        }
        for (var i = 0; i < a.Length; i++)
        {
            if (ReferenceEquals(a[i], Poison))
            {
                throw new InvalidOperationException(
                    "ZALMERA_POOL_VERIFY: argument array read after it went back to the pool");
            }
        }
    }

    internal static void CheckValue(object? v)
    {
        if (ReferenceEquals(v, Poison))
        {
            throw new InvalidOperationException(
                "ZALMERA_POOL_VERIFY: argument array read after it went back to the pool");
        }
    }

    internal static void CheckRef(in UELValueRef r)
    {
        if (r.Kind == PoisonKind)
        {
            throw new InvalidOperationException(
                "ZALMERA_POOL_VERIFY: out-ref list read after it went back to the pool");
        }
    }

    /// <summary>
    /// Field-by-field comparison against a never-used frame: ResetForPool adding a field
    /// without resetting it reports here, instead of leaking across frames.
    /// </summary>
    private static void CheckFresh(UEFrame f)
    {
        foreach (var fi in FrameFields)
        {
            var v = fi.GetValue(f);
            var z = fi.GetValue(Fresh);
            // These two fields survive pooling as emptied objects, so they cannot be equal to a
            // new frame's null.
            if (fi.Name == "_spareVars")
            {
                // The spare bag is kept across pooling; it only has to be empty.
                if (v is UEProps p && p.Count != 0)
                {
                    throw Bad(fi.Name);
                }
            }
            else if (fi.Name == "_iterators")
            {
                // The iterator list is kept across pooling; it only has to be empty.
                if (v is List<UEIterator> it && it.Count != 0)
                {
                    throw Bad(fi.Name);
                }
            }
            else if (!Equals(v, z))
            {
                throw Bad(fi.Name);
            }
        }
    }

    private static Exception Bad(string field)
        => new InvalidOperationException(
            "ZALMERA_POOL_VERIFY: UEFrame.ResetForPool leaves " + field + " different from a new frame");
}
