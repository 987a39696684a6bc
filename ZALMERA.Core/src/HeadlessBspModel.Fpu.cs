namespace ZALMERA.UEScript;

// The moving-brush tracker's arithmetic, generic over the x87 precision it runs at
// (FpuPc24 inside the fast-math window, FpuPc64 otherwise): the sphere filter over the tree,
// the brush transform helpers, and the filtering of a brush poly down to the tree's empty leaves.
public sealed partial class HeadlessBspModel
{
    /// <summary>Node flag: the current brush's bounding sphere lies wholly in front of the plane.</summary>
    private const int NfIsFront = 0x40;
    /// <summary>Node flag: the current brush's bounding sphere lies wholly behind the plane.</summary>
    private const int NfIsBack = 0x80;

    /// <summary>
    /// Marks each node the sphere reaches with whether the sphere lies wholly in front of its
    /// plane, wholly behind it, or straddles it (neither mark). A node wholly on one side leads on
    /// to that child only; a straddled node is walked on both sides. With <paramref name="clear"/>
    /// the marks of an earlier sphere are dropped from every node visited.
    /// </summary>
    private void SphereWalk<F>(int iNode, float sx, float sy, float sz, float r, bool clear)
        where F : struct, IFpuMode<F>
    {
        while (iNode != -1)
        {
            ref var n = ref _nodes[iNode];
            if (clear) n.NodeFlags &= ~(NfIsFront | NfIsBack);
            var p = _planes[iNode];
            F dist = F.L(sx) * F.L(p.X) + F.L(sy) * F.L(p.Y) + F.L(sz) * F.L(p.Z) - F.L(p.W);
            if (dist.Cmp(-r) < 0)
            {
                n.NodeFlags |= NfIsBack;
                iNode = n.Back;
            }
            else if (dist.Cmp(r) > 0)
            {
                n.NodeFlags |= NfIsFront;
                iNode = n.Front;
            }
            else
            {
                if (n.Front != -1) SphereWalk<F>(n.Front, sx, sy, sz, r, clear);
                iNode = n.Back;
            }
        }
    }

    public sealed partial class MovingBrushTracker
    {
        /// <summary>UE1 THRESH_SPLIT_POLY_WITH_PLANE: how far a vertex must lie off a plane for the
        /// poly to count as on that side.</summary>
        private const float SplitThresh = 0.25f;
        /// <summary>The most vertices a node holds; a poly this large is halved before a plane split.</summary>
        private const int MaxNodeVertices = 16;
        /// <summary>PF_EdCut: the poly was cut by a plane.</summary>
        private const int PfEdCut = unchecked((int)0x80000000);

        private static float Dot3<F>(float x, float y, float z, float a, float b, float c)
            where F : struct, IFpuMode<F>
            => (F.L(x) * F.L(a) + F.L(y) * F.L(b) + F.L(z) * F.L(c)).F;

        /// <summary>FScale::Orientation: the sign of the scale's product (+1 keeps the winding,
        /// -1 mirrors it, 0 for a flat scale).</summary>
        private static float Orientation<F>(UEVector scale) where F : struct, IFpuMode<F>
        {
            F p = F.L(scale.x) * F.L(scale.y) * F.L(scale.z);
            int c = p.Cmp(0.0);
            return c > 0 ? 1f : c < 0 ? -1f : 0f;
        }

        /// <summary>FVector::SafeNormal: the unit vector, or zero when the squared length is below
        /// SMALL_NUMBER.</summary>
        private static void SafeNormal<F>(float x, float y, float z, out float nx, out float ny, out float nz)
            where F : struct, IFpuMode<F>
        {
            F fx = F.L(x), fy = F.L(y), fz = F.L(z);
            F sum = fx * fx + fy * fy + fz * fz;
            if (sum.Cmp(1e-8) < 0) { nx = ny = nz = 0f; return; }
            F scale = F.L(1.0) / F.SqrtQ(sum);
            nx = (fx * scale).F; ny = (fy * scale).F; nz = (fz * scale).F;
        }

        /// <summary>A point of the brush placed in the world: pre subtracted, transformed by the
        /// point axes (one row each), post added.</summary>
        private static void Point<F>(ref float x, ref float y, ref float z, float[] p, UEVector pre, UEVector post)
            where F : struct, IFpuMode<F>
        {
            F dx = F.L(x) - F.L(pre.x), dy = F.L(y) - F.L(pre.y), dz = F.L(z) - F.L(pre.z);
            x = (dx * F.L(p[0]) + dy * F.L(p[1]) + dz * F.L(p[2]) + F.L(post.x)).F;
            y = (dx * F.L(p[3]) + dy * F.L(p[4]) + dz * F.L(p[5]) + F.L(post.y)).F;
            z = (dx * F.L(p[6]) + dy * F.L(p[7]) + dz * F.L(p[8]) + F.L(post.z)).F;
        }

        /// <summary>FSphere of a point set: centred on the points' box, with the radius of the
        /// farthest point widened by 0.1 percent. No points give a zero sphere.</summary>
        private static void Sphere<F>(float[] x, float[] y, float[] z, int n,
            out float cx, out float cy, out float cz, out float radius)
            where F : struct, IFpuMode<F>
        {
            cx = cy = cz = radius = 0f;
            if (n <= 0) return;
            float x0 = x[0], x1 = x[0], y0 = y[0], y1 = y[0], z0 = z[0], z1 = z[0];
            for (int i = 1; i < n; i++)
            {
                if (x[i] < x0) x0 = x[i]; if (x[i] > x1) x1 = x[i];
                if (y[i] < y0) y0 = y[i]; if (y[i] > y1) y1 = y[i];
                if (z[i] < z0) z0 = z[i]; if (z[i] > z1) z1 = z[i];
            }
            F half = F.L(0.5);
            cx = ((F.L(x0) + F.L(x1)) * half).F;
            cy = ((F.L(y0) + F.L(y1)) * half).F;
            cz = ((F.L(z0) + F.L(z1)) * half).F;
            F w = F.L(0.0);
            for (int i = 0; i < n; i++)
            {
                F dx = F.L(x[i]) - F.L(cx), dy = F.L(y[i]) - F.L(cy), dz = F.L(z[i]) - F.L(cz);
                F d = dx * dx + dy * dy + dz * dz;
                if (d.Cmp(w.F) > 0) w = d;
            }
            radius = (F.SqrtQ(w) * F.L(1.001)).F;
        }

        private const int PlaceFront = 0, PlaceBack = 1;

        /// <summary>
        /// Filters one transformed poly of the current brush down the tree from
        /// <paramref name="iNode"/>: a node the bounding sphere lies wholly in front of (behind)
        /// passes it to that child; any other node splits it by its plane (a coplanar poly goes to
        /// the side its normal faces). <paramref name="outside"/> tracks whether the region reached
        /// is empty space: the front of a CSG node is, the back of one is not. A fragment that
        /// reaches an empty child slot in empty space becomes a new node there.
        /// </summary>
        private void FilterPoly<F>(int surf, int iNode, int iParent, WorkPoly poly, int outside)
            where F : struct, IFpuMode<F>
            => FilterPoly<F>(surf, iNode, iParent, PlaceFront, poly, outside);

        private void FilterPoly<F>(int surf, int iNode, int iParent, int place, WorkPoly poly, int outside)
            where F : struct, IFpuMode<F>
        {
            while (true)
            {
                if (iNode == -1)
                {
                    if (outside != 0 && iParent != -1) AddFragment<F>(surf, iParent, place, poly);
                    return;
                }
                ref var n = ref M._nodes[iNode];
                bool csg = IsCsg(iNode);
                int frontOutside = outside != 0 || csg ? 1 : 0;
                int backOutside = outside != 0 && !csg ? 1 : 0;
                if ((n.NodeFlags & NfIsFront) != 0)
                {
                    outside = frontOutside; iParent = iNode; place = PlaceFront; iNode = n.Front;
                    continue;
                }
                if ((n.NodeFlags & NfIsBack) != 0)
                {
                    outside = backOutside; iParent = iNode; place = PlaceBack; iNode = n.Back;
                    continue;
                }
                var pl = M._planes[iNode];
                if (poly.N >= MaxNodeVertices)
                {
                    // Halved first, so no side of the split outgrows a node.
                    var other = new WorkPoly();
                    SplitInHalf(poly, other);
                    FilterPoly<F>(surf, iNode, iParent, place, other, outside);
                    continue;
                }
                var front = new WorkPoly();
                var back = new WorkPoly();
                switch (SplitWithPlane<F>(poly, pl, front, back))
                {
                    case 0: // front
                        outside = frontOutside; iParent = iNode; place = PlaceFront; iNode = n.Front;
                        break;
                    case 1: // back
                        outside = backOutside; iParent = iNode; place = PlaceBack; iNode = n.Back;
                        break;
                    case 2: // coplanar: the side the poly's normal faces
                        bool facing = Dot3<F>(poly.Nx, poly.Ny, poly.Nz, (float)pl.X, (float)pl.Y, (float)pl.Z) >= 0f;
                        outside = facing ? frontOutside : backOutside;
                        iParent = iNode; place = facing ? PlaceFront : PlaceBack;
                        iNode = facing ? n.Front : n.Back;
                        break;
                    default: // split: the front part goes its way, the back part on here
                        FilterPoly<F>(surf, n.Front, iNode, PlaceFront, front, frontOutside);
                        poly = back;
                        outside = backOutside; iParent = iNode; place = PlaceBack; iNode = n.Back;
                        break;
                }
            }
        }

        /// <summary>
        /// FPoly::SplitWithPlaneFast: 0 front, 1 back, 2 coplanar, 3 split into
        /// <paramref name="front"/> and <paramref name="back"/>. A vertex counts for a side only
        /// beyond the split threshold; the crossing points are the edge-plane intersections.
        /// </summary>
        private static int SplitWithPlane<F>(WorkPoly poly, Plane pl, WorkPoly front, WorkPoly back)
            where F : struct, IFpuMode<F>
        {
            int n = poly.N;
            System.Span<bool> isFront = stackalloc bool[n];
            System.Span<float> dist = stackalloc float[n];
            bool anyFront = false, anyBack = false;
            for (int i = 0; i < n; i++)
            {
                F d = F.L(poly.X[i]) * F.L(pl.X) + F.L(poly.Y[i]) * F.L(pl.Y) + F.L(poly.Z[i]) * F.L(pl.Z) - F.L(pl.W);
                dist[i] = d.F;
                if (d.Cmp(0.0) >= 0) { isFront[i] = true; if (d.Cmp(SplitThresh) > 0) anyFront = true; }
                else if (d.Cmp(-SplitThresh) < 0) anyBack = true;
            }
            if (!anyFront) return anyBack ? 1 : 2;
            if (!anyBack) return 0;
            front.CopyFrom(poly);
            back.CopyFrom(poly);
            front.N = back.N = 0;
            front.PolyFlags |= PfEdCut;
            back.PolyFlags |= PfEdCut;
            int prev = n - 1;
            for (int i = 0; i < n; i++)
            {
                if (isFront[i] != isFront[prev])
                {
                    // The crossing on the edge from the previous vertex to this one.
                    F t = F.L(dist[prev]) / (F.L(dist[prev]) - F.L(dist[i]));
                    float ix = (F.L(poly.X[prev]) + (F.L(poly.X[i]) - F.L(poly.X[prev])) * t).F;
                    float iy = (F.L(poly.Y[prev]) + (F.L(poly.Y[i]) - F.L(poly.Y[prev])) * t).F;
                    float iz = (F.L(poly.Z[prev]) + (F.L(poly.Z[i]) - F.L(poly.Z[prev])) * t).F;
                    Append(front, ix, iy, iz);
                    Append(back, ix, iy, iz);
                }
                Append(isFront[i] ? front : back, poly.X[i], poly.Y[i], poly.Z[i]);
                prev = i;
            }
            return 3;
        }

        private static void Append(WorkPoly w, float x, float y, float z)
        {
            if (w.N >= w.X.Length)
                throw new System.InvalidOperationException($"FPoly: more than {w.X.Length} vertices after a split");
            w.X[w.N] = x; w.Y[w.N] = y; w.Z[w.N] = z;
            w.N++;
        }

        /// <summary>
        /// Makes a new node of the current brush for a fragment in an empty child slot of
        /// <paramref name="iParent"/>: its plane from the poly's normal and first vertex, the
        /// parent's zone, leaf and zone mask on that side, fresh points in a free vertex run, the
        /// node flagged new until the brush is complete, and appended to the brush's chain.
        /// </summary>
        private void AddFragment<F>(int surf, int iParent, int place, WorkPoly poly)
            where F : struct, IFpuMode<F>
        {
            if (poly.N < 3) return;
            int iNode = TakeNode();
            int run = poly.N;
            int pool = TakeVertexRun(run);
            ref var parent = ref M._nodes[iParent];
            int zone = place == PlaceFront ? parent.Zone1 : parent.Zone0;
            int leaf = place == PlaceFront ? parent.Leaf1 : parent.Leaf0;
            float w = Dot3<F>(poly.X[0], poly.Y[0], poly.Z[0], _curNx, _curNy, _curNz);
            M._planes[iNode] = new Plane(_curNx, _curNy, _curNz, w);
            M._nodes[iNode] = new Node(-1, -1, -1, surf, zone, zone, leaf, leaf, -1, pool, run, NfFlushed) { Link = -1 };
            for (int k = 0; k < run; k++)
            {
                int point = NewThang();
                M._points[point] = new UEVector(poly.X[k], poly.Y[k], poly.Z[k]);
                M._vertices[pool + k] = point;
            }
            if (M.ParseTables?.NodeZoneMask != null)
            {
                var masks = M.ZoneMasks();
                masks[iNode] = 0;
                masks[iNode] |= masks[iParent];
            }
            if (place == PlaceFront) M._nodes[iParent].Front = iNode;
            else M._nodes[iParent].Back = iNode;
            _nodeMapBrush[iNode - Nodes0] = _curBrush;
            _nodeMapParent[iNode - Nodes0] = iParent;
            SetTail(iNode);
            _tailNode = iNode;
        }

        /// <summary>The next node slot past the loaded tree that no brush owns, searched from the
        /// cursor and wrapping.</summary>
        private int TakeNode()
        {
            int span = M._nodes.Length - Nodes0;
            for (int k = 0; k < span; k++)
            {
                int i = Nodes0 + (_nodeCursor - Nodes0 + k) % span;
                if (_nodeMapBrush[i - Nodes0] != null) continue;
                _nodeCursor = i + 1 < M._nodes.Length ? i + 1 : Nodes0;
                return i;
            }
            throw new System.InvalidOperationException($"moving brush tracker: all {span} node slots are in use");
        }

        /// <summary>A run of <paramref name="run"/> free vertex slots past the loaded pool, searched
        /// from the cursor and wrapping, stamped with the current brush. Returns its first slot.</summary>
        private int TakeVertexRun(int run)
        {
            int span = M._vertices.Length - Verts0;
            int start = _vertCursor - Verts0;
            for (int pass = 0; pass < 2; pass++)
            {
                int free = 0;
                for (int s = pass == 0 ? start : 0; s < (pass == 0 ? span : start + run - 1) && s < span; s++)
                {
                    free = _vertUsed[s] == null ? free + 1 : 0;
                    if (free < run) continue;
                    MarkRun(s, run);
                    _vertCursor = Verts0 + s + 1;
                    return Verts0 + s - run + 1;
                }
            }
            throw new System.InvalidOperationException($"moving brush tracker: no run of {run} free vertex slots");
        }
    }
}
