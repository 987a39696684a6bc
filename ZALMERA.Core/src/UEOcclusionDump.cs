/*
 * Builds a list of text lines that snapshot a scene node tree and a model's render state, with
 * floats written as hex bit patterns so results compare exactly. The local Frame walks the tree
 * depth-first from master and emits an F line of frame data and an S line of sprites for each
 * node, keyed by a dotted path. After the tree come an N line with the node count and a hash of
 * masked node flags, a B line listing nodes whose masked flags are nonzero, and a Z line of 64
 * zone times.
 */
using System.Text;

namespace ZALMERA.UEScript;

/// <summary>
/// One-shot dump of the frame-rebuild state tree after Tick, plus the per-node flags
/// finalized by Render. Read-only.
/// </summary>
public static class UEOcclusionDump
{
    /// <summary>
    /// Each float becomes its eight-digit lowercase hex bit pattern, joined with no separators; for
    /// example 1.0f gives 3f800000.
    /// </summary>
    private static string H(params float[] v)
    {
        var sb = new StringBuilder();
        foreach (float f in v) sb.Append(BitConverter.SingleToInt32Bits(f).ToString("x8"));
        return sb.ToString();
    }

    /// <summary>
    /// Yields 12 floats: Origin, then X, Y and Z, each as x, y, z.
    /// </summary>
    private static float[] C(in BrushCoords c) =>
        [c.Origin.x, c.Origin.y, c.Origin.z, c.X.x, c.X.y, c.X.z, c.Y.x, c.Y.y, c.Y.z, c.Z.x, c.Z.y, c.Z.z];

    public static List<string> Tree(UESceneNode master, HeadlessBspModel m)
    {
        var o = new List<string>();
        void Frame(UESceneNode r, string path)
        {
            // Holds 24 floats, Coords followed by Uncoords.
            var c = new List<float>(C(r.Coords));
            c.AddRange(C(r.Uncoords));
            var v = new List<float>();
            foreach (var vs in r.ViewSides) { v.Add(vs.x); v.Add(vs.y); v.Add(vs.z); }
            // s = ISurf, m = Mirror (raw float bits).
            o.Add($"F {path} r{r.Recursion} z{r.Zone} s{r.ISurf} m{BitConverter.SingleToInt32Bits(r.Mirror):x8} " +
                  $"c{H(c.ToArray())} p{H(r.PrjXM, r.PrjYM, r.PrjXP, r.PrjYP)} " +
                  $"n{H(r.NearClipN.x, r.NearClipN.y, r.NearClipN.z, r.NearClipW)} v{H(v.ToArray())}");

            var s = new StringBuilder("S " + path);
            foreach (var sp in r.Sprites)
            {
                // Only draw types 1, 2, 7 and 8 are listed.
                int dt = UEValue.ToInt(sp.Actor.GetProp(PK.DrawType));
                if (dt is 1 or 2 or 7 or 8)
                    s.Append(' ').Append(sp.Actor.ObjectId).Append(':').Append(sp.Actor.GetProp(PK.Name))
                     .Append('@').Append(sp.X1).Append(',').Append(sp.Y1).Append(',').Append(sp.X2).Append(',').Append(sp.Y2).Append(',')
                     .Append(BitConverter.SingleToInt32Bits(sp.Z).ToString("x8")).Append(',')
                     .Append(BitConverter.SingleToInt32Bits(sp.Zc).ToString("x8"));
            }
            o.Add(s.ToString());
            // The root path is "0" and each child appends ".index", so the second child of the
            // first child is "0.0.1"; a node's lines always precede its children's.
            for (int i = 0; i < r.Children.Count; i++) Frame(r.Children[i], path + "." + i);
        }
        Frame(master, "0");

        // Per-node render flags with deterministic fold (integer only).
        int n = m.LiveNodeCount;
        // Uses the 64-bit FNV-1a offset basis and prime, folding in only flag bits 8 and 16 (mask
        // 24); with zero nodes the line reads "N 0 cbf29ce484222325".
        ulong fold = 14695981039346656037UL;
        for (int i = 0; i < n; i++)
        {
            m.RenderNodeFlags(i, out int f);
            fold = (fold ^ (ulong)(f & 24)) * 1099511628211UL;
        }
        o.Add($"N {n} {fold:x16}");
        var nb = new StringBuilder("B");
        for (int i = 0; i < n; i++)
        {
            // The flags are queried again here and only nonzero masked values are listed, giving
            // for example "B 3:8 7:24", or just "B" if none.
            m.RenderNodeFlags(i, out int f);
            if ((f & 24) != 0) nb.Append(' ').Append(i).Append(':').Append(f & 24);
        }
        o.Add(nb.ToString());

        // Per-zone last-render time.
        var zb = new StringBuilder("Z");
        // ZoneLastRenderTime must hold at least 64 entries.
        for (int z = 0; z < 64; z++)
            zb.Append(' ').Append(BitConverter.SingleToInt32Bits(m.ZoneLastRenderTime[z]).ToString("x8"));
        o.Add(zb.ToString());
        return o;
    }
}
