/*
 * Projects an actor's decal texture onto level BSP surfaces, removes it again, and reports why a
 * surface would or would not take a decal. It also forwards viewport key input to the console,
 * runs a second Entry world beside the main one, and scores drawn gestures against templates.
 * AttachDecalCore traces along the actor's facing axis. MainRecord and MainVertices build a
 * four-vertex square on the hit surface, BuildDecalNodes clips it against each node polygon
 * through RecordSurvivesPolygon, and a grid of sample traces wraps extra records onto nearby
 * angled surfaces. The Entry world helpers swap the interpreter's spawn log, actor list, level
 * info and _worldOverride around each call and restore them in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UELib.Core;

namespace ZALMERA.UEScript {

public sealed partial class UELevelRuntime {

    /// <summary>
    /// Returns null when client decals are off, the texture is missing, no BSP is loaded, the trace
    /// hits nothing, or MainRecord rejects the surface. On success it returns the main surface's
    /// material, which can itself still be null. The three counters record calls, wrap records and
    /// successful attaches separately. Vertices stay in world space until both clipping passes are
    /// done, and are then stored relative to each surface's base point.
    /// </summary>
    public UEResourceRef AttachDecalCore(UEObject self, float distance, UEVector decalDir, Func<int> randInt) {
        DecalCoreAttachCalls++;
        if (!ClientDecalsEnabled(Config)) {
            return null;
        }
        object texture = self.GetProp(PK.Texture);
        if (texture == null || TextureKey(texture) == null) {
            ZALMERA.Core.UETrace.Warn("AttachDecal: No Texture");
            return null;
        }
        // MultiDecalLevel is the grid size for wrap sampling. It is capped at 4 and written back
        // in its original boxed type (byte or int), so 7 is stored as 4. This write happens even
        // when no BSP is loaded.
        object levelProp = self.GetProp("MultiDecalLevel");
        int levels = UEValue.ToInt(levelProp);
        if (levels > 4) {
            levels = 4;
        }
        self.Props["MultiDecalLevel"] = levelProp is byte ? (object)(byte)levels : (object)levels;
        if (Bsp == null) {
            return null;
        }
        UEVector location = UEValue.AsVector3(self.GetProp(PK.Location));
        // Item1 of the rotation's axes is the forward (X) axis. The ray below runs opposite to it,
        // and PlaneGates also tests it against the surface normal.
        UEVector xAxis = UEValue.GetAxes(UEValue.AsRotator(self.GetProp(PK.Rotation))).Item1;
        bool random = false;
        // An all-zero DecalDir asks for a random orientation drawn from randInt. The random flag
        // makes MainVertices build its axes from that direction's projection only.
        if (decalDir.x == 0f && decalDir.y == 0f && decalDir.z == 0f) {
            if (randInt == null) {
                throw new InvalidOperationException("AttachDecal: zero DecalDir, and the render appFrand stream is not bound");
            }
            decalDir = RandomDecalDir(randInt);
            random = true;
        }
        // The ray goes backwards along X by distance. Example: location (0,0,100), X axis (0,0,1),
        // distance 200 gives an end point of (0,0,-100).
        UEVector rayEnd = new UEVector(location.x + -xAxis.x * distance, location.y + -xAxis.y * distance, location.z + -xAxis.z * distance);
        BspHit hit = Bsp.TraceWorldLine(location, rayEnd, default(BrushCoords?), 6);
        if (!hit.Blocked || hit.Node < 0) {
            return null;
        }
        SurfDecal main = MainRecord(Bsp, SurfNodeList, hit, location, rayEnd, xAxis, decalDir, random, texture, self,
            surf => NewSurfDecal(self, surf), out int mainSurf, out UEVector normal, out UEVector mainBase);
        if (main == null) {
            return null;
        }
        // The offset is the unit normal scaled by -50. Each sample ray therefore starts 50 units
        // on the normal side of the decal plane and ends 50 units behind it.
        UEVector offset = Mul(Mul(normal, 1f / (float)Math.Sqrt(SizeSq(normal))), -50f);
        // Vertices 1 and 3 are the neighbours of vertex 0 in MainVertices' winding, so edgeU and
        // edgeV span two sides of the square.
        UEVector origin = main.Vertices[0];
        UEVector edgeU = Sub(main.Vertices[1], origin);
        UEVector edgeV = Sub(main.Vertices[3], origin);
        // There are levels × levels samples, at fractions (n+1)/levels along each edge. Example:
        // levels = 2 gives fractions 0.5 and 1.0, which are four points, one being the far corner.
        // When levels is 0 or below, no wrap records are made.
        for (int row = 0; row < levels; row++) {
            for (int col = 0; col < levels; col++) {
                float colFrac = (float)(col + 1) / levels;
                float rowFrac = (float)(row + 1) / levels;
                UEVector rowPoint = Add(Mul(edgeU, rowFrac), origin);
                UEVector sample = Add(Mul(edgeV, colFrac), rowPoint);
                UEVector start = Sub(sample, offset);
                UEVector end = Add(sample, offset);
                BspHit sampleHit = Bsp.TraceWorldLine(start, end, default(BrushCoords?), 6);
                if (sampleHit.Blocked && sampleHit.Node >= 0) {
                    int hitSurfIndex = Bsp.NodeSurf(sampleHit.Node);
                    BspSurfRecord hitSurf = Bsp.Surf(hitSurfIndex);
                    UEVector planePoint = PlanePoint(start, end, Bsp.Point(hitSurf.PBase), Bsp.Vector(hitSurf.VNormal));
                    int wrapSurf = Bsp.FindCoplanarSurface(sampleHit.Node, planePoint);
                    // A surface is skipped when InSurfList reports it is already on this actor,
                    // and any surface flagged with PfDecalReject is skipped too.
                    if (wrapSurf >= 0 && !InSurfList(self, wrapSurf)) {
                        BspSurfRecord wrapRecord = Bsp.Surf(wrapSurf);
                        if ((wrapRecord.PolyFlags & PfDecalReject) == 0) {
                            UEVector wrapNormal = Bsp.Vector(wrapRecord.VNormal);
                            UEVector wrapBase = Bsp.Point(wrapRecord.PBase);
                            float normalLen = (float)Math.Sqrt(SizeSq(normal));
                            float wrapNormalLen = (float)Math.Sqrt(SizeSq(wrapNormal));
                            // Both branches compute the same cosine between the two normals. They
                            // differ only in summation order, which can change float rounding
                            // depending on edition.
                            float cosine = (UEEdition.RuOrder
                                ? normal.z * wrapNormal.z + normal.y * wrapNormal.y + normal.x * wrapNormal.x
                                : normal.x * wrapNormal.x + wrapNormal.z * normal.z + wrapNormal.y * normal.y) / (normalLen * wrapNormalLen);
                            // Only surfaces within about 45.6 degrees of the main plane (|cos| >
                            // 0.7) get a wrap record. This also keeps Dot(normal, wrapNormal) in
                            // the denominators below well away from zero.
                            if (Math.Abs(cosine) > 0.7) {
                                SurfDecal wrap = NewSurfDecal(self, wrapSurf);
                                DecalCoreWrapRecords++;
                                // Each main corner is cast onto the wrap plane twice: along the
                                // main normal (onMain) and along the wrap normal (onWrap). The
                                // wrap vertex is then onWrap slid along the onMain→onWrap
                                // direction by the difference of the two cast lengths, each
                                // divided by the cosine.
                                for (int k = 0; k < 4; k++) {
                                    UEVector corner = main.Vertices[k];
                                    UEVector backMain = Sub(corner, normal);
                                    UEVector onMain = Add(backMain, Mul(Sub(corner, backMain), Dot(Sub(wrapBase, backMain), wrapNormal) / Dot(Sub(corner, backMain), wrapNormal)));
                                    UEVector backWrap = Sub(corner, wrapNormal);
                                    UEVector onWrap = Add(backWrap, Mul(Sub(corner, backWrap), Dot(Sub(wrapBase, backWrap), wrapNormal) / Dot(Sub(corner, backWrap), wrapNormal)));
                                    UEVector toWrap = Sub(corner, onWrap);
                                    UEVector toMain = Sub(corner, onMain);
                                    float wrapDist = (float)Math.Sqrt(toWrap.z * toWrap.z + toWrap.y * toWrap.y + toWrap.x * toWrap.x) / cosine;
                                    float mainDist = (float)Math.Sqrt(toMain.z * toMain.z + toMain.y * toMain.y + toMain.x * toMain.x) / cosine;
                                    UEVector slide = NormalizeLoose(Sub(onWrap, onMain));
                                    wrap.Vertices[k] = Sub(onWrap, Mul(slide, mainDist - wrapDist));
                                }
                                // Clipping must run while the wrap vertices are still in world
                                // space, because node vertices are world points. Only after that
                                // are the vertices rebased onto wrapBase.
                                BuildDecalNodes(wrapSurf, wrap);
                                for (int k = 0; k < 4; k++) {
                                    wrap.Vertices[k] = Sub(wrap.Vertices[k], wrapBase);
                                }
                            }
                        }
                    }
                }
            }
        }
        // The main vertices are rebased only after the grid loop, because every sample point above
        // is derived from their world positions.
        for (int k = 0; k < 4; k++) {
            main.Vertices[k] = Sub(main.Vertices[k], mainBase);
        }
        DecalCoreAttachOk++;
        SurfMaterialRef material = Bsp.MaterialOfSurf(mainSurf);
        if (material != null) {
            // A material with no class name is reported with the class "Texture".
            return new UEResourceRef(material.ClassName ?? "Texture", material.Name, material.Path, material.IdentityKey);
        }
        return null;
    }

    /// <summary>
    /// All out values are set first so that every early null return leaves them defined. The plane
    /// point is computed twice: once on the hit node's surface to pick the coplanar surface, then
    /// again on that surface. newRecord is called only after PlaneGates and the PfDecalReject check
    /// pass, so rejected surfaces get no record.
    /// </summary>
    private SurfDecal MainRecord(HeadlessBspModel m, Func<int, IReadOnlyList<int>> surfNodes, BspHit tr, UEVector location, UEVector rayEnd, UEVector xAxis, UEVector decalDir, bool random, object texture, UEObject self, Func<int, SurfDecal> newRecord, out int surf2, out UEVector n2, out UEVector base2) {
        surf2 = -1;
        n2 = default(UEVector);
        base2 = default(UEVector);
        BspSurfRecord hitSurf = m.Surf(m.NodeSurf(tr.Node));
        UEVector planePoint = PlanePoint(location, rayEnd, m.Point(hitSurf.PBase), m.Vector(hitSurf.VNormal));
        surf2 = m.FindCoplanarSurface(tr.Node, planePoint);
        if (surf2 < 0) {
            return null;
        }
        BspSurfRecord surf = m.Surf(surf2);
        n2 = m.Vector(surf.VNormal);
        base2 = m.Point(surf.PBase);
        UEVector point2 = PlanePoint(location, rayEnd, base2, n2);
        if (!PlaneGates(xAxis, n2, base2, point2)) {
            return null;
        }
        if ((surf.PolyFlags & PfDecalReject) != 0) {
            return null;
        }
        SurfDecal record = newRecord(surf2);
        MainVertices(record, point2, n2, base2, decalDir, random, texture, self);
        BuildDecalNodes(m, surfNodes(surf2), n2, record);
        return record;
    }

    /// <summary>
    /// Fails when the facing axis is exactly perpendicular to the normal (a NaN dot product fails
    /// as well, since both comparisons are false). It also fails when point2 lies more than 0.001
    /// from the plane through base2, measured along n2.
    /// </summary>
    private static bool PlaneGates(UEVector xAxis, UEVector n2, UEVector base2, UEVector point2) {
        float facing = xAxis.x * n2.x + xAxis.z * n2.z + xAxis.y * n2.y;
        if (!(facing < 0f) && !(facing > 0f)) {
            return false;
        }
        UEVector delta = new UEVector(base2.x - point2.x, base2.y - point2.y, base2.z - point2.z);
        float planeDist = delta.x * n2.x + delta.z * n2.z + delta.y * n2.y;
        if (X87Lt(planeDist, 0f)) {
            planeDist = -planeDist;
        }
        if (planeDist > 0.001f) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// This is the plain dot product. The edition only decides the order in which the three terms
    /// are summed.
    /// </summary>
    private static float DecalDot(UEVector dir, UEVector n) {
        if (!UEEdition.RuOrder) {
            return dir.x * n.x + dir.z * n.z + dir.y * n.y;
        }
        return dir.y * n.y + dir.z * n.z + dir.x * n.x;
    }

    /// <summary>
    /// Throws when the texture width cannot be read. halfDiagonal = drawScale·width/√2; for
    /// example, scale 1 and width 64 give ≈45.25. Placing vertices at ±axisA and ±axisB with
    /// perpendicular unit axes then gives a square with sides of 64. The corners are written in the
    /// order A, B, −A, −B, so vertex 0's neighbours are 1 and 3.
    /// </summary>
    private void MainVertices(SurfDecal main, UEVector point2, UEVector n2, UEVector base2, UEVector decalDir, bool random, object texture, UEObject self) {
        if (!UEInterpreter.TryTextureSize(texture, out int width, out _)) {
            throw new InvalidOperationException("AttachDecal: decal texture size of " + TextureKey(texture) + " not read");
        }
        float drawScale = UEValue.AsFloat(self.GetProp(PK.DrawScale));
        float halfDiagonal = (float)Math.Sqrt(drawScale * drawScale * width * width * 0.5f);
        UEVector dir = decalDir;
        UEVector axisA = default(UEVector);
        UEVector axisB = default(UEVector);
        bool haveAxes = false;
        if (!random) {
            float along = DecalDot(dir, n2);
            UEVector inPlane = new UEVector(dir.x - along * n2.x, dir.y - along * n2.y, dir.z - along * n2.z);
            // If DecalDir is within 0.0001 per component of being parallel to the normal, the
            // direction from the hit point to the surface base is used instead. That case falls
            // through to the !haveAxes branch.
            if (X87Lt(Math.Abs(inPlane.x), 0.0001f) && X87Lt(Math.Abs(inPlane.y), 0.0001f) && X87Lt(Math.Abs(inPlane.z), 0.0001f)) {
                dir = Sub(base2, point2);
            } else {
                // side is inPlane × n2, which lies in the plane and is perpendicular to inPlane.
                // Using inPlane ± side as the corner axes turns the square 45 degrees, so its
                // edges run along DecalDir's projection.
                UEVector side = new UEVector(inPlane.y * n2.z - inPlane.z * n2.y, inPlane.z * n2.x - inPlane.x * n2.z, inPlane.x * n2.y - inPlane.y * n2.x);
                inPlane = NormalizeLoose(inPlane);
                float sideSq = side.z * side.z + side.y * side.y + side.x * side.x;
                // side is normalised only when its squared length is not below InterpSmallNumber.
                // Otherwise it is left as computed.
                if (!X87Lt(sideSq, InterpSmallNumber)) {
                    float inv = (float)(1d / (float)Math.Sqrt(sideSq));
                    side = new UEVector(side.x * inv, side.y * inv, side.z * inv);
                }
                axisA = new UEVector(inPlane.x + side.x, inPlane.y + side.y, inPlane.z + side.z);
                axisB = new UEVector(inPlane.x - side.x, inPlane.y - side.y, inPlane.z - side.z);
                haveAxes = true;
            }
        }
        // This is the random or degenerate case. axisA is the direction projected into the plane,
        // and axisB is axisA × n2, so the corners lie on those two axes.
        if (!haveAxes) {
            float along = DecalDot(dir, n2);
            axisA = new UEVector(dir.x - along * n2.x, dir.y - along * n2.y, dir.z - along * n2.z);
            axisB = new UEVector(axisA.y * n2.z - axisA.z * n2.y, axisA.z * n2.x - axisA.x * n2.z, axisA.x * n2.y - axisA.y * n2.x);
        }
        axisA = NormalizeLoose(axisA);
        axisB = NormalizeLoose(axisB);
        axisA = Mul(axisA, halfDiagonal);
        axisB = Mul(axisB, halfDiagonal);
        main.Vertices[0] = Add(point2, axisA);
        main.Vertices[1] = Add(point2, axisB);
        main.Vertices[2] = Add(point2, new UEVector(-axisA.x, -axisA.y, -axisA.z));
        main.Vertices[3] = Add(point2, new UEVector(-axisB.x, -axisB.y, -axisB.z));
    }

    /// <summary>
    /// Convenience overload that takes the surface's node list and normal from the loaded Bsp.
    /// </summary>
    private void BuildDecalNodes(int surf, SurfDecal rec) {
        BuildDecalNodes(Bsp, SurfNodeList(surf), Bsp.Vector(Bsp.Surf(surf).VNormal), rec);
    }

    /// <summary>
    /// Adds each node that has vertices and still leaves part of the record after clipping. Nodes
    /// are appended in list order and are not checked for duplicates.
    /// </summary>
    private void BuildDecalNodes(HeadlessBspModel model, IReadOnlyList<int> surfNodes, UEVector n, SurfDecal rec) {
        foreach (int node in surfNodes) {
            int vertexCount = model.NodeVertexCount(node);
            if (vertexCount != 0 && RecordSurvivesPolygon(k => model.NodeVertex(node, k), vertexCount, n, rec)) {
                rec.Nodes.Add(node);
            }
        }
    }

    /// <summary>
    /// Clips a copy of the record's four vertices against the inward planes of each polygon edge.
    /// Each plane contains the edge and the surface normal. Points on the negative side are
    /// removed, and an intersection point is inserted wherever an edge crosses the plane. Returns
    /// false as soon as no points remain, and true if all nv edges leave some. rec.Vertices is
    /// never modified. The stack buffers hold 24 entries, hence the throw.
    /// </summary>
    private static bool RecordSurvivesPolygon(Func<int, UEVector> vertex, int nv, UEVector n, SurfDecal rec) {
        Span<float> xs = stackalloc float[24];
        Span<float> ys = stackalloc float[24];
        Span<float> zs = stackalloc float[24];
        Span<float> dist = stackalloc float[24];
        int count = 4;
        for (int i = 0; i < 4; i++) {
            xs[i] = rec.Vertices[i].x;
            ys[i] = rec.Vertices[i].y;
            zs[i] = rec.Vertices[i].z;
        }
        UEVector prev = vertex(nv - 1);
        bool alive = true;
        for (int i = 0; i < nv && alive; i++) {
            UEVector cur = vertex(i);
            float edgeZ = cur.z - prev.z;
            float edgeY = cur.y - prev.y;
            float edgeX = cur.x - prev.x;
            // (planeX, planeY, planeZ) is edge × n, and planeD places the plane through cur. A
            // point's signed distance is dot(plane, p) − planeD.
            float planeZ = edgeY * n.x - edgeX * n.y;
            float planeY = edgeX * n.z - edgeZ * n.x;
            float planeX = edgeZ * n.y - edgeY * n.z;
            float planeD = cur.y * planeY + cur.z * planeZ + cur.x * planeX;
            for (int s = 0; s < count; s++) {
                dist[s] = planeZ * zs[s] + planeY * ys[s] + planeX * xs[s] - planeD;
            }
            for (int t = 0; t < count; t++) {
                int next = (t + 1) % count;
                // A cut is made only between a strictly positive and a strictly negative distance,
                // in either order. Points lying exactly on the plane never cause an insertion.
                if ((!X87Le(dist[t], 0f) && X87Lt(dist[next], 0f)) || (X87Lt(dist[t], 0f) && !X87Le(dist[next], 0f))) {
                    float segZ = zs[next] - zs[t];
                    float segY = ys[next] - ys[t];
                    float segX = xs[next] - xs[t];
                    float frac = (planeD - (planeX * xs[t] + planeZ * zs[t] + planeY * ys[t])) / (planeY * segY + planeZ * segZ + segX * planeX);
                    float cutX = segX * frac + xs[t];
                    float cutY = segY * frac + ys[t];
                    float cutZ = segZ * frac + zs[t];
                    // Entries are shifted up to open slot t+1 for the cut point. Its distance is
                    // set to 0 so the removal pass keeps it, and t++ skips over it.
                    for (int j = count; j > t + 1; j--) {
                        dist[j] = dist[j - 1];
                        xs[j] = xs[j - 1];
                        ys[j] = ys[j - 1];
                        zs[j] = zs[j - 1];
                    }
                    dist[t + 1] = 0f;
                    xs[t + 1] = cutX;
                    ys[t + 1] = cutY;
                    zs[t + 1] = cutZ;
                    count++;
                    // At 24 points the next insertion would write past the buffers, so the clip
                    // stops here.
                    if (count >= 24) {
                        throw new InvalidOperationException("AttachDecal: a node cuts the record into more than 23 points — shipped hits appFailAssert (Engine.dll 0x10412b9d)");
                    }
                    t++;
                }
            }
            // Negative points are removed in place. k-- re-examines the entry that has just
            // shifted into slot k.
            for (int k = 0; k < count; k++) {
                if (X87Lt(dist[k], 0f)) {
                    for (int j = k; j < count - 1; j++) {
                        dist[j] = dist[j + 1];
                        xs[j] = xs[j + 1];
                        ys[j] = ys[j + 1];
                        zs[j] = zs[j + 1];
                    }
                    count--;
                    k--;
                }
            }
            if (count == 0) {
                alive = false;
            }
            prev = cur;
        }
        return alive;
    }

    /// <summary>
    /// Acts only when the decal table belongs to the currently loaded Bsp. It drops entries whose
    /// surface index is at or beyond the surface count. Stale keys are collected first because
    /// removing from a Dictionary while enumerating it throws.
    /// </summary>
    internal void DropTrackerSurfDecals() {
        if (_surfDecals == null || (object)_surfDecalsBsp != Bsp || Bsp == null) {
            return;
        }
        int surfCount = Bsp.ParseTables.Surfs.Length;
        List<int> stale = new List<int>();
        foreach (int surf in _surfDecals.Keys) {
            if (surf >= surfCount) {
                stale.Add(surf);
            }
        }
        foreach (int surf in stale) {
            _surfDecals.Remove(surf);
        }
    }

    /// <summary>
    /// Pops the actor's SurfList from the end until it is empty. For each surface it removes the
    /// first record whose Actor is this object, compared by reference. Table entries are touched
    /// only when the table belongs to the current Bsp, but the list is emptied in every case.
    /// </summary>
    public void DetachDecalCore(UEObject self) {
        IList surfList = self.GetProp(PK.SurfList) as IList;
        if (surfList == null) {
            return;
        }
        while (surfList.Count > 0) {
            int surf = UEValue.ToInt(surfList[surfList.Count - 1]);
            if (_surfDecals != null && (object)_surfDecalsBsp == Bsp && _surfDecals.TryGetValue(surf, out List<SurfDecal> records)) {
                for (int i = 0; i < records.Count; i++) {
                    if ((object)records[i].Actor == self) {
                        records.RemoveAt(i);
                        break;
                    }
                }
            }
            surfList.RemoveAt(surfList.Count - 1);
        }
    }

    /// <summary>
    /// Runs the same surface checks as AttachDecalCore, but returns a reason code instead of
    /// building records. The hit's own normal is reported, not the surface normal. The parallel
    /// check uses exact zero, and the plane-distance check uses the same 0.001 tolerance as
    /// PlaneGates.
    /// </summary>
    public DecalSurfaceHit TraceDecalSurface(UEVector location, UEVector axis, float distance) {
        if (Bsp == null) {
            return DecalSurfaceHit.None("bsp_not_loaded");
        }
        UEVector end = new UEVector(location.x + -axis.x * distance, location.y + -axis.y * distance, location.z + -axis.z * distance);
        BspHit hit = Bsp.TraceWorldLine(location, end, default(BrushCoords?), 6);
        if (!hit.Blocked) {
            return DecalSurfaceHit.None("no_world_hit");
        }
        if (hit.Node < 0) {
            return DecalSurfaceHit.None("no_bsp_node");
        }
        UEVector nodePoint = SurfacePlanePoint(Bsp.NodeSurf(hit.Node), location, end);
        int surf = Bsp.FindCoplanarSurface(hit.Node, nodePoint);
        if (surf < 0) {
            return DecalSurfaceHit.None("no_coplanar_polygon_under_point");
        }
        BspSurfRecord record = Bsp.Surf(surf);
        UEVector normal = Bsp.Vector(record.VNormal);
        UEVector point = SurfacePlanePoint(surf, location, end);
        if (InlineDot(axis, normal) == 0d) {
            return DecalSurfaceHit.None("axis_parallel_to_surface");
        }
        UEVector basePoint = Bsp.Point(record.PBase);
        double planeDist = InlineDot(new UEVector(basePoint.x - point.x, basePoint.y - point.y, basePoint.z - point.z), normal);
        if (planeDist < 0d) {
            planeDist = -planeDist;
        }
        if (planeDist > 0.001f) {
            return DecalSurfaceHit.None("point_off_surface_plane");
        }
        if ((record.PolyFlags & PfDecalReject) != 0) {
            return DecalSurfaceHit.None("surface_autopan");
        }
        return new DecalSurfaceHit(true, point, hit.Normal, record.PolyFlags, hit.Node, surf, null);
    }

    /// <summary>
    /// Intersects the segment location→end with the surface plane: frac = dot(base − location, n) /
    /// dot(end − location, n). Example: location z = 100, end z = −100, plane z = 0 with normal
    /// (0,0,1) gives −100 / −200 = 0.5, so the point is at z = 0.
    /// </summary>
    private UEVector SurfacePlanePoint(int surf, UEVector location, UEVector end) {
        BspSurfRecord record = Bsp.Surf(surf);
        UEVector normal = Bsp.Vector(record.VNormal);
        UEVector basePoint = Bsp.Point(record.PBase);
        UEVector toBase = new UEVector(basePoint.x - location.x, basePoint.y - location.y, basePoint.z - location.z);
        UEVector ray = new UEVector(end.x - location.x, end.y - location.y, end.z - location.z);
        float baseDist = (float)VectorDot(toBase, normal);
        float rayDist = (float)VectorDot(ray, normal);
        float frac = baseDist / rayDist;
        return new UEVector(location.x + ray.x * frac, location.y + ray.y * frac, location.z + ray.z * frac);
    }

    /// <summary>
    /// VectorDot and InlineDot both compute a double-precision dot product. They differ only in the
    /// grouping and order of the terms, which can change the rounded result.
    /// </summary>
    private static double VectorDot(UEVector a, UEVector b) {
        return (double)a.x * b.x + ((double)a.y * b.y + (double)a.z * b.z);
    }

    private static double InlineDot(UEVector a, UEVector b) {
        return (double)a.x * b.x + (double)a.z * b.z + (double)a.y * b.y;
    }

    public bool ViewportCharInput(UEInterpreter interp, int ch) {
        // Character 13 (carriage return) is swallowed and reported as not handled. Every other
        // character goes through EngineKey.
        if (ch == 13) {
            return false;
        }
        return EngineKey(interp, Viewport, ch);
    }

    /// <summary>
    /// Returns false when there is no viewport, no Console object, or no KeyType event. The key is
    /// passed as a byte, so only its low 8 bits reach the script, as the log shows. If the guarded
    /// call does not complete, result stays null.
    /// </summary>
    public bool EngineKey(UEInterpreter interp, UEObject viewport, int key) {
        UEObject console = viewport?.GetProp(PK.Console) as UEObject;
        if (console == null) {
            return false;
        }
        UFunction fn = interp.FindEventFunction(console, "KeyType");
        if (fn is null) {
            return false;
        }
        object result = null;
        UELifecycle.Guard(() => {
            result = interp.Invoke(console, fn, new object[] { (byte)key });
        }, "KeyType");
        Log($"engine_key key={key & 255} console_state={console.CurrentStateName} result={UEInterpreter.ToBool(result)}");
        return UEInterpreter.ToBool(result);
    }

    public UELevelRuntime EntryWorld { get; private set; }

    /// <summary>
    /// Resolves to the Entry world only while InEntryWorld or LoadEntryWorld has _worldOverride
    /// set; at all other times it is this runtime.
    /// </summary>
    public UELevelRuntime CurrentWorld => _worldOverride ?? this;

    /// <summary>
    /// Only one Entry world is allowed per session. EntryWorld is assigned before loading, so a
    /// load that throws still leaves it set, and a later call throws. The entry's LevelInfo is read
    /// from the interpreter after bootstrap but before the finally block restores the main world's.
    /// </summary>
    public void LoadEntryWorld(UEInterpreter interp, string entryMapPath, PlayWorldConfig cfg) {
        if (interp == null) {
            throw new ArgumentNullException(nameof(interp));
        }
        if (EntryWorld != null) {
            throw new InvalidOperationException("the Entry world is already up in this session");
        }
        UELevelRuntime entry = new UELevelRuntime();
        entry.AdoptSessionServices(this);
        entry._entryLevelInfo = null;
        EntryWorld = entry;
        UEObject savedLevelInfo = interp.PeekLevelInfo();
        List<UEObject> savedSpawnLog = interp.ActiveSpawnLog;
        List<UEObject> savedActors = interp.LevelActors;
        // The interpreter's spawn log and actor list point at the entry world while it loads. The
        // finally block restores all three saved values, even if loading throws.
        _worldOverride = entry;
        interp.ActiveSpawnLog = entry._entrySpawnLog;
        interp.LevelActors = entry.Actors;
        try {
            entry.LoadWorld(entryMapPath, interp, null);
            entry.InitializeLevelClock(interp);
            entry.BootstrapLevelWithoutPlayer(interp, cfg);
            entry._entryLevelInfo = interp.PeekLevelInfo() ?? throw new InvalidOperationException("Entry: LevelInfo not bound");
            Log($"entry_loaded actors={entry.Actors.Count} level={entry._entryLevelInfo.GetProp(PK.Name)}");
        } finally {
            _worldOverride = null;
            interp.ActiveSpawnLog = savedSpawnLog;
            interp.LevelActors = savedActors;
            interp.RestoreWorldLevelInfo(savedLevelInfo);
        }
    }

    /// <summary>
    /// Maps is treated as a sibling of the system directory; for example, Game/System resolves to
    /// Game/Maps/Entry.unr. Options are cleared so no URL options from the install config reach the
    /// Entry level.
    /// </summary>
    public void EnsureEntryWorld(UEInterpreter interp, string systemDir) {
        if (EntryWorld != null) {
            return;
        }
        string mapsDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(systemDir)), "Maps");
        PlayWorldConfig cfg = ConfigFromInstall(systemDir);
        cfg.Options = "";
        LoadEntryWorld(interp, Path.Combine(mapsDir, "Entry.unr"), cfg);
    }

    /// <summary>
    /// Advances the Entry world's own clock and ticks its actors inside the swapped context.
    /// Nothing happens until the Entry world is loaded.
    /// </summary>
    public void TickEntryWorld(UEInterpreter interp, float realDelta, Action<Exception> exceptionSink = null) {
        UELevelRuntime entry = EntryWorld;
        if (entry == null || interp == null) {
            return;
        }
        InEntryWorld(interp, () => {
            float delta = entry.AdvanceLevelClock(interp, realDelta);
            entry.TickActorsPass(interp, delta, exceptionSink);
        });
    }

    /// <summary>
    /// Unlike LoadEntryWorld, this also installs the entry's saved LevelInfo before running body,
    /// so script calls see the Entry level. Everything is restored afterwards, including when body
    /// throws.
    /// </summary>
    private void InEntryWorld(UEInterpreter interp, Action body) {
        UEObject savedLevelInfo = interp.PeekLevelInfo();
        List<UEObject> savedSpawnLog = interp.ActiveSpawnLog;
        List<UEObject> savedActors = interp.LevelActors;
        _worldOverride = EntryWorld;
        interp.ActiveSpawnLog = EntryWorld._entrySpawnLog;
        interp.LevelActors = EntryWorld.Actors;
        interp.RestoreWorldLevelInfo(EntryWorld._entryLevelInfo);
        try {
            body();
        } finally {
            _worldOverride = null;
            interp.ActiveSpawnLog = savedSpawnLog;
            interp.LevelActors = savedActors;
            interp.RestoreWorldLevelInfo(savedLevelInfo);
        }
    }

    /// <summary>
    /// Copies references, not clones. The Entry world shares the main world's config, journals,
    /// guard and every hook, so changes made through one are seen by the other.
    /// </summary>
    private void AdoptSessionServices(UELevelRuntime main) {
        Config = main.Config;
        LocalTimeSource = main.LocalTimeSource;
        HighDetailActors = main.HighDetailActors;
        Journal = main.Journal;
        DetailedJournal = main.DetailedJournal;
        Guard = main.Guard;
        GuardResult = main.GuardResult;
        FrandHook = main.FrandHook;
        LatentCompletedProbe = main.LatentCompletedProbe;
        AnimationHook = main.AnimationHook;
        DestroyCleanupHook = main.DestroyCleanupHook;
        DestroyTeardownHook = main.DestroyTeardownHook;
        SpawnFindSpotHook = main.SpawnFindSpotHook;
        MeshHashFieldsHook = main.MeshHashFieldsHook;
        BoneLookupHook = main.BoneLookupHook;
        BrushModelHook = main.BrushModelHook;
        SpawnPrepareHook = main.SpawnPrepareHook;
        DescribeCandidates = main.DescribeCandidates;
        WalkMoveHook = main.WalkMoveHook;
        LineTraceHook = main.LineTraceHook;
        FarMoveHook = main.FarMoveHook;
        TraceMovesHook = main.TraceMovesHook;
        LifecycleCandidatesHook = main.LifecycleCandidatesHook;
    }

    private static IList GesturePointsOf(UEObject gesture) {
        IList points = gesture?.GetProp(PK.Points) as IList;
        // Templates larger than GestureTemplateFitsFrame are refused instead of scored. A null
        // gesture or missing Points returns null, which the densify helpers treat as empty.
        if (points != null && points.Count > GestureTemplateFitsFrame) {
            throw new NotSupportedException(
                $"CompareGesture: pattern has {points.Count} points; the shipped densify " +
                $"overruns its own {GestureTemplateFitsFrame}-point stack buffer past this " +
                "and corrupts the drawn set (and beyond ~500 the caller's stack). No shipped pattern exceeds 32 — this input is outside what the original does.");
        }
        return points;
    }

    /// <summary>
    /// Keeps at most GestureMaxPoints entries, drops any point whose z is exactly −1, and flattens
    /// the rest to z = 0. Duplicate points are not removed.
    /// </summary>
    private static List<UEVector> GestureDedupDrawn(IList drawn) {
        List<UEVector> result = new List<UEVector>();
        if (drawn == null) {
            return result;
        }
        int count = Math.Min(drawn.Count, GestureMaxPoints);
        for (int i = 0; i < count; i++) {
            UEVector point = UEInterpreter.AsVector3(drawn[i]);
            if (point.z != -1f) {
                result.Add(new UEVector(point.x, point.y, 0f));
            }
        }
        return result;
    }

    /// <summary>
    /// Emits each template point followed by interpolated points at every fraction in
    /// GestureDensifyFractions toward the next point. The last point stands alone. Example: 3
    /// points with F fractions give 3 + 2F points.
    /// </summary>
    private static List<UEVector> GestureDensify(IList template) {
        List<UEVector> result = new List<UEVector>();
        if (template == null) {
            return result;
        }
        int count = Math.Min(template.Count, GestureMaxPoints);
        for (int i = 0; i < count; i++) {
            UEVector point = UEInterpreter.AsVector3(template[i]);
            result.Add(new UEVector(point.x, point.y, 0f));
            if (i + 1 >= count) {
                break;
            }
            UEVector next = UEInterpreter.AsVector3(template[i + 1]);
            double dx = (double)next.x - point.x;
            double dy = (double)next.y - point.y;
            foreach (double frac in GestureDensifyFractions) {
                result.Add(new UEVector((float)(dx * frac + point.x), (float)(dy * frac + point.y), 0f));
            }
        }
        return result;
    }

    private static double GestureDistance(in UEVector a, in UEVector b) {
        double dx = (double)a.x - b.x;
        double dy = (double)a.y - b.y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Starts from 1, so the result is min(1, smallest distance), and an empty list yields 1.
    /// </summary>
    private static float GestureNearest(List<UEVector> points, in UEVector probe) {
        float nearest = 1f;
        for (int i = 0; i < points.Count; i++) {
            UEVector point = points[i];
            double distance = GestureDistance(in probe, in point);
            if (distance < nearest) {
                nearest = (float)distance;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Each template point within accuracy adds 2 to total. A miss adds Ftol(nearest/(5·accuracy) +
    /// 1), capped at 2, to both penalty and total. Each drawn point outside accuracy adds
    /// Ftol(nearest/accuracy), capped at 3. Fewer than 10 drawn points adds 500 to both, which
    /// pushes the score toward 0. Example: accuracy 0.1 and a drawn point 0.25 away adds 2. The
    /// score is 1 − penalty/total, clamped to [0, 1], with NaN mapped to 0.
    /// </summary>
    private static float GestureScore(List<UEVector> drawn, List<UEVector> template, float accuracy) {
        int penalty = 0;
        int total = 0;
        for (int i = 0; i < template.Count; i++) {
            UEVector point = template[i];
            float nearest = GestureNearest(drawn, in point);
            if (nearest <= accuracy) {
                total += 2;
            } else {
                int miss = Ftol(nearest / (accuracy * 5d) + 1d);
                if (miss > 2) {
                    miss = 2;
                }
                penalty += miss;
                total += miss;
            }
        }
        for (int i = 0; i < drawn.Count; i++) {
            UEVector point = drawn[i];
            float nearest = GestureNearest(template, in point);
            if (!(nearest <= accuracy)) {
                int extra = Ftol((double)nearest / accuracy);
                if (extra > 3) {
                    extra = 3;
                }
                penalty += extra;
                total += extra;
            }
        }
        if (drawn.Count < 10) {
            penalty += 500;
            total += 500;
        }
        if (total == 0) {
            return 0f;
        }
        double score = 1d - (double)penalty / total;
        if (!(score >= 0d)) {
            return 0f;
        }
        if (score > 1d) {
            return 1f;
        }
        return (float)score;
    }

    /// <summary>
    /// Returns 0 for NaN and for values outside the long range. Otherwise it truncates toward zero,
    /// so 2.9 becomes 2 and −2.9 becomes −2, and then narrows the long to int.
    /// </summary>
    internal static int Ftol(double v) {
        if (double.IsNaN(v) || v >= 9.223372036854776e+18 || v < -9.223372036854776e+18) {
            return 0;
        }
        return (int)(long)Math.Truncate(v);
    }

    public float CompareGestureNative(UEObject gesture, object drawn, float accuracy) {
        return GestureScore(GestureDedupDrawn(drawn as IList), GestureDensify(GesturePointsOf(gesture)), accuracy);
    }

    /// <summary>
    /// Same output as GestureDensify, except that the first fraction uses the full double dy and
    /// later fractions use dy rounded to float. Only rounding of the y coordinates differs.
    /// </summary>
    private static List<UEVector> GestureDensifyForPoint(IList template) {
        List<UEVector> result = new List<UEVector>();
        if (template == null) {
            return result;
        }
        int count = Math.Min(template.Count, GestureMaxPoints);
        for (int i = 0; i < count; i++) {
            UEVector point = UEInterpreter.AsVector3(template[i]);
            result.Add(new UEVector(point.x, point.y, 0f));
            if (i + 1 >= count) {
                break;
            }
            UEVector next = UEInterpreter.AsVector3(template[i + 1]);
            double dx = (double)next.x - point.x;
            double dy = (double)next.y - point.y;
            float dyRounded = (float)dy;
            for (int k = 0; k < GestureDensifyFractions.Length; k++) {
                double frac = GestureDensifyFractions[k];
                double stepY = k == 0 ? dy : dyRounded;
                result.Add(new UEVector((float)(dx * frac + point.x), (float)(stepY * frac + point.y), 0f));
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the distance from probe to the nearest densified template point, capped at 1. An
    /// empty or missing template gives 1.
    /// </summary>
    public float CompareGesturePointNative(UEObject gesture, UEVector probe) {
        return GestureNearest(GestureDensifyForPoint(GesturePointsOf(gesture)), in probe);
    }

    /// <summary>
    /// Small helpers: X converts a float with X87Ext.From, and R applies X87Ext.Round64.
    /// </summary>
    private static ZALMERA.Core.X87Ext X(float v) {
        return ZALMERA.Core.X87Ext.From(v);
    }

    private static ZALMERA.Core.X87Ext R(ZALMERA.Core.X87Ext v) {
        return ZALMERA.Core.X87Ext.Round64(v);
    }
}
}
