using System.Collections.Generic;
using System.Threading;

namespace ZALMERA.UEScript;

/// <summary>
/// The pool behind one core's scene nodes and their span storage: nodes are handed out by index
/// and reused once the pool is emptied, each one restored to its constructor state as it is
/// handed out again (the same scheme as <see cref="UESpanArena"/>).
/// </summary>
public sealed class UESceneNodeBanks
{
    private readonly List<UESceneNode> _nodes = new();
    private int _nNodes;

    /// <summary>Nodes handed out again from the pool, over all banks of the process.</summary>
    public static long NodesReused => Interlocked.Read(ref _nodesReused);
    private static long _nodesReused;

    /// <summary>The spans, span buffers and line indices of the pooled nodes.</summary>
    public UESpanArena Spans { get; } = new();

    /// <summary>A node in its constructor state, bound to these banks for its children.</summary>
    public UESceneNode Take()
    {
        UESceneNode n;
        if (_nNodes < _nodes.Count)
        {
            n = _nodes[_nNodes];
            n.ResetForPool();
            Interlocked.Increment(ref _nodesReused);
        }
        else _nodes.Add(n = new UESceneNode());
        _nNodes++;
        n.Banks = this;
        return n;
    }
}
