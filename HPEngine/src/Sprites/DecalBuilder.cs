using System;
using System.Collections.Generic;
using ZALMERA.UEScript;

namespace HPEngine.Sprites;

/// <summary>
/// Decals — the .NET port of the shipped renderer's DecalActor.FindPrimitives /
/// DrawPrimitive / TestPrimVis (Brushes.cpp:9818-9978).
///
/// The transform and the texture stretch are the producer's (WorldFrame.BuildDecalActors):
/// pieces arrive already in Unreal coordinates in world space, and a piece whose UV factor is
/// unavailable travels with NO points — the producer's choice, never substituted here. What
/// this class adds is the GEOMETRY: a triangle fan per piece, batched per view.
///
/// STUBBED: every style other than STY_Modulated is reported as not ported and skipped.
/// </summary>
public sealed class DecalBuilder
{
    /// <summary>Style value of STY_Modulated.</summary>
    public const int STY_Modulated = 4;

    private readonly TextureSizeFn _size;
    public readonly List<SpriteDraw> Draws = new();
    public readonly SpriteReport     Report = new();

    /// <summary>
    /// Maps a decal's texture path to the path it draws at; identity by default.
    /// </summary>
    public Func<string, string> FrameOf = p => p;

    public DecalBuilder(TextureSizeFn size)
    {
        SpriteMath.Require(size, nameof(size));
        _size = size;
    }

    public void Build(WorldFrame frame)
    {
        Draws.Clear();
        Report.Clear();
        if (frame is null) { Report.Add("no_frame"); return; }
        var decals = frame.Decals;
        if (decals is null || decals.Count == 0) return;

        // One actor per DecalInstance.DecalId, in first-seen order; the actor snapshot is
        // found by its object id.
        var order = new List<int>();
        var seen = new HashSet<int>();
        for (int i = 0; i < decals.Count; i++)
            if (seen.Add(decals[i].DecalId)) order.Add(decals[i].DecalId);
        // A later actor with the same ObjectId replaces the earlier one.
        var byId = new Dictionary<int, int>();
        for (int i = 0; i < frame.Actors.Count; i++)
            byId[frame.Actors[i].ObjectId] = i;
        foreach (int actorId in order)
        {
            if (!byId.TryGetValue(actorId, out int ai)) { Report.Add("no_snapshot"); continue; }
            ActorSnapshot a = frame.Actors[ai];
            // Destroyed actors are skipped without a report entry.
            if (a.Destroyed) continue;   // gone from the world
            string tex = a.TexturePath;
            if (SpriteMath.NoTexture(tex)) { Report.Add("texture_unresolved:<none>"); continue; }
            // Remapping happens after the no-texture check, and the size lookup uses the remapped
            // path. Only its success is used here.
            tex = FrameOf(tex);
            if (!_size(tex, out int w, out int h)) { Report.Add("texture_unresolved:" + tex); continue; }
            if (a.Style != STY_Modulated)
            {
                Report.Add("style_not_ported:" + a.Style);
                RenderUnhandled.Note("decal", "Style=" + a.Style, a.Name + " (" + a.Class + ")");
                continue;
            }
            int pieceCount = 0;
            for (int d = 0; d < decals.Count; d++)
            {
                DecalInstance di = decals[d];
                if (di.DecalId != actorId || di.Pieces is null) continue;
                // Batches are per DecalInstance, so an actor gets one draw per instance and view,
                // not one per view overall.
                var batches = new Dictionary<int, SpriteDraw>();
                foreach (DecalPiece p in di.Pieces)
                {
                    if (p.Points is null) continue;   // unknown uv factor: the producer shipped nothing
                    if (!batches.TryGetValue(p.View, out SpriteDraw d3))
                        batches[p.View] = d3 = new SpriteDraw { Kind = SpriteKind.Decal, ActorId = actorId, Texture = tex,
                            Blend = SpriteBlend.Modulated, Surf = di.Surf,
                            SurfPolyFlags = di.SurfPolyFlags, SurfTexturePolyFlags = di.SurfTexturePolyFlags,
                            FrameView = p.View };
                    int baseIdx = d3.Vertices.Count;
                    for (int v = 0; v < p.Points.Length; v++)
                    {
                        UEVector pv = p.Points[v];
                        d3.Vertices.Add(new SpriteVertex(pv.x, pv.y, pv.z, p.U[v], p.V[v], 1f, 1f, 1f, 1f));
                    }
                    // A fan: n points give n − 2 triangles, so 5 points give (0,1,2), (0,2,3),
                    // (0,3,4). Fewer than 3 points add vertices but no indices.
                    for (int t = 1; t + 1 < p.Points.Length; t++)
                    {
                        d3.Indices.Add(baseIdx);
                        d3.Indices.Add(baseIdx + t);
                        d3.Indices.Add(baseIdx + t + 1);
                    }
                }
                foreach (SpriteDraw d3 in batches.Values)
                {
                    // A batch holding only sub-triangle pieces is dropped. pieceCount counts
                    // draws, not pieces.
                    if (d3.Indices.Count == 0) continue;
                    Draws.Add(d3);
                    pieceCount++;
                }
            }
            // Reported at most once per actor, when none of its instances produced a draw.
            if (pieceCount == 0) Report.Add("no_decal_pieces");
        }
    }
}
