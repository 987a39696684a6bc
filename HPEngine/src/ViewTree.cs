using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine;

/// <summary>
/// The sub-view hierarchy, normalised from <c>TextureModifier.Recurse</c>'s branches into one
/// shape: the root view holds the camera, and every child view's camera is its parent's through
/// the branch's own transform (mirror = <c>Location * Rotation * Matrix</c>, warp zone =
/// <c>Location * Rotation * Reverse * Mirror(x) * Mirror(y) * Matrix</c>, sky = the
/// <c>Location*Scale*Rotation - RotOrigin*Rotation - CalcOffset</c> composition).
///
/// One recursion level per branch TYPE per spawner, exactly as the shipped renderer: where two
/// frames of the same kind claim the same batch, the first wins and the conflict is recorded — the
/// shipped renderer displays the last parent's colour instead, so this is a named, counted
/// substitution, never a silent one.
/// </summary>
public sealed class ViewTree
{
    /// <summary>
    /// These values are view kinds, not frame branch numbers. Build maps branch 1 to KindSky and 2
    /// to KindMirror; every other branch becomes KindWarp.
    /// </summary>
    public const int KindMirror = 1;
    public const int KindWarp = 2;
    public const int KindSky = 3;

    public struct View
    {
        /// <summary>Parent view, −1 for the root.</summary>
        public int Parent;
        /// <summary>What the parent view draws that created this one: KindMirror / KindWarp /
        /// KindSky, or 0 for the root.</summary>
        public int Kind;
        /// <summary>This view's transform; identity for the root.</summary>
        public Affine M;
        /// <summary>Near plane in THIS view's coordinates (n·x &gt;= d): the mirror's back plane
        /// for a mirror child, the (region-intersected) portal plane for a warp child.</summary>
        public UEVector ClipN;
        public float ClipD;
        /// <summary>A mirror flips orientation: the child renders Clockwise (1 1 0).</summary>
        public bool Flip;
    }

    public readonly List<View> Views = new();
    /// <summary>Frame index behind each non-root view (−1 for the root), for rejection reports.</summary>
    public readonly List<int> FrameOf = new();

    /// <summary>
    /// (parent view, view kind, batch key) maps to the child view that draws that batch. There is
    /// one entry per key, and the first claim keeps it.
    /// </summary>
    private readonly Dictionary<(int parent, int kind, int key), int> _childOf = new();

    /// <summary>
    /// Returns -1 when no child of this kind claimed the batch under the view.
    /// </summary>
    public int ChildOf(int view, int kind, int key) =>
        _childOf.TryGetValue((view, kind, key), out int c) ? c : -1;

    /// <summary>
    /// Arranges the drained frame buffer into the tree. Called once per looped batch, before
    /// anything draws. <paramref name="frames"/> arrives in the loop's completion order; a frame's
    /// parent always precedes it because a frame is only enqueued once the surfaces that spawn it
    /// have been claimed by an enclosing frame. Each frame's parent view is resolved through
    /// pre-drain state, but when it still refers to a surface created by an earlier frame of the
    /// same batch, that surface is already claimed — exactly the claim the shipped looping loop
    /// performs between its own iterations.
    /// </summary>
    public void Build(IReadOnlyList<ViewFrame> frames,
        Func<int, int> portalOf, Func<ViewSource, int> mirrorKey, Action<string> refuse)
    {
        // Views and FrameOf are reset together and stay index-aligned. Slot 0 is always the root,
        // with frame -1.
        Views.Clear();
        _childOf.Clear();
        FrameOf.Clear();
        Views.Add(new View { Parent = -1, M = Affine.Identity });
        FrameOf.Add(-1);

        var viewOfFrame = new int[frames.Count];
        for (int i = 0; i < frames.Count; i++)
        {
            ViewFrame f = frames[i];
            // viewOfFrame is filled in frame order, so f.Parent must be below i. A negative parent
            // means the root, view 0.
            int parentView = f.Parent < 0 ? 0 : viewOfFrame[f.Parent];
            // Set to -1 before any skip, so the children of a refused frame see -1 and are skipped
            // too.
            viewOfFrame[i] = -1;
            if (parentView < 0)
                continue;            // the parent view itself was refused
            if (Views[parentView].Kind == KindSky)
            {
                // The shipped Sky view draws only its dome: a child frame's spawner can never be
                // reached by the renderer. Say so rather than render a frame nothing will draw.
                refuse($"child frame (branch {f.Kind}) of a sky frame — the sky view draws only the sky");
                continue;
            }

            int viewKind = f.Kind switch
            {
                1 => KindSky,
                2 => KindMirror,
                _ => KindWarp,
            };
            // nv is the index the new view gets. FrameOf and viewOfFrame record it in the same
            // step, which keeps both lists in step with Views.
            int nv = Views.Count;
            Views.Add(new View
            {
                Parent = parentView, Kind = viewKind, M = f.M,
                ClipN = f.ClipN, ClipD = f.ClipD, Flip = f.Flip,
            });
            FrameOf.Add(i);
            viewOfFrame[i] = nv;

            if (viewKind == KindSky)
            {
                // Each parent has a single sky key, 0. A second sky frame under the same parent is
                // refused by Claim.
                Claim(parentView, viewKind, 0, nv, i, refuse);   // key is not a surface
                continue;
            }
            if (viewKind == KindWarp && f.Sources.Length == 0)
            {
                // No held occluder (a camera that arrived already inside a tracked zone): the
                // full-screen warp child has no surface to spawn from and no cached mesh. The
                // shipped renderer would loop the whole map through it (OccludeBsp 0x10b22802..
                // 0x10b22b19) — there is no frontend pass for it, so it is not ported.
                throw new NotSupportedException("camera inside a warp zone " +
                    "(OccludeBsp 0x10b22802..0x10b22b19): the full-screen warp child view has no " +
                    "frontend pass — not ported");
            }

            foreach (ViewSource s in f.Sources)
            {
                // A warp keys on the portal of its surface, and a source with no surface (Surf <
                // 0) gets -1. A mirror keys through mirrorKey.
                int key = viewKind == KindWarp
                    ? (s.Surf >= 0 ? portalOf(s.Surf) : -1)
                    : mirrorKey(s);
                if (key < 0)
                {
                    refuse($"frame of branch {f.Kind}: surface {s.Surf} (mover {s.MoverId}, " +
                           $"polygon {s.MoverPoly}) has no mesh batch");
                    continue;
                }
                Claim(parentView, viewKind, key, nv, i, refuse);
            }
        }
    }

    private void Claim(int parent, int kind, int key, int vi, int frame, Action<string> refuse)
    {
        // A repeat claim by the same view is accepted quietly, as when two sources of one frame
        // map to one batch. Only a different view is refused.
        if (_childOf.TryAdd((parent, kind, key), vi) || _childOf[(parent, kind, key)] == vi)
            return;
        refuse($"frame {frame} (kind {kind}) claims batch key {key} of view {parent}, already " +
               $"taken by view {_childOf[(parent, kind, key)]} — " +
               "its colour is never shown");
    }
}
