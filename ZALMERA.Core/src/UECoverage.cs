using System.Collections.Generic;
using System.IO;
using System.Text;
using UELib;
using UELib.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Coverage measurement of the UnrealScript VM.
///
/// The VM reports every taken jump or switch arm through <see cref="Hit"/>; <see cref="Write"/>
/// dumps the recorded counts together with the branch sites found in the bytecode of every given
/// package, so functions never run by any session are still counted. Lines are
///   B &lt;fullname&gt; &lt;token pos&gt; J|N &lt;count&gt;      (J for dest -1, N for any other negative dest)
///   W &lt;fullname&gt; &lt;token pos&gt; &lt;dest&gt; &lt;count&gt;
///   S &lt;B|b|W&gt; &lt;fullname&gt; &lt;token pos&gt;          (static denominator)
/// where fullname is the dotted object path from the outermost object down.
/// </summary>
public static class UECoverage
{
    /// <summary>
    /// One count per function, token position and destination. A negative destination is a jump
    /// outcome and is written as a B line, with J for -1 and N for any other value; a destination
    /// of zero or more is a switch arm and is written as a W line.
    /// </summary>
    private static readonly Dictionary<(UStruct node, int pos, int dest), long> _hits = new();
    private static readonly object _lock = new();
    public static bool On;

    public static void Reset()
    {
        lock (_lock)
            _hits.Clear();
    }

    internal static void Hit(UStruct node, int pos, int dest)
    {
        var key = (node, pos, dest);
        lock (_lock)
        {
            // The first hit stores 1. The lock makes the read and the write one step, so
            // concurrent hits are not lost.
            _hits[key] = _hits.TryGetValue(key, out var n) ? n + 1 : 1;
        }
    }

    public static void Write(string path, IEnumerable<UnrealPackage>? packages)
    {
        var sb = new StringBuilder();
        // The lock covers only copying the counts. The package scan and the file write run outside
        // it.
        lock (_lock)
            foreach (var (key, n) in _hits)
                AppendLine(sb, key, n);
        AppendSites(sb, packages);
        File.WriteAllText(path, sb.ToString());
    }

    private static void AppendLine(StringBuilder sb, (UStruct node, int pos, int dest) key, long count)
    {
        var (node, pos, dest) = key;
        var fullname = KeyOf(node);
        if (dest < 0)
            sb.Append("B ").Append(fullname).Append(' ').Append(pos)
                .Append(dest == -1 ? " J " : " N ");
        else
            sb.Append("W ").Append(fullname).Append(' ').Append(pos)
                .Append(' ').Append(dest).Append(' ');
        sb.Append(count).Append('\n');
    }

    /// <summary>The dotted path of an object, from its outermost owner down to the object itself.</summary>
    public static string KeyOf(UObject? o)
    {
        var parts = new List<string>();
        // Walks outward and then reverses. A function F in class C in package P gives "P.C.F".
        for (; o != null; o = o.Outer)
            parts.Add(o.Name.ToString());
        parts.Reverse();
        return string.Join(".", parts);
    }

    /// <summary>
    /// Branch sites come from the bytecode of every loaded function, not from hits: a line that
    /// was never run is still counted. S lines carry the static denominator.
    /// </summary>
    private static void AppendSites(StringBuilder sb, IEnumerable<UnrealPackage?>? packages)
    {
        if (packages is null)
            return;
        foreach (var pkg in packages)
        {
            if (pkg?.Exports is null)
                continue;
            foreach (var item in pkg.Exports)
            {
                // Classes are skipped, as are structs without bytecode.
                if (item.Object is not UStruct node || node is UClass || node.ByteCodeManager is null)
                    continue;
                // Built at most once per node, and only when the node has at least one branch
                // site.
                string? nodeKey = null;
                var tokens = UEInterpreter.LoadTokens(node);
                for (int i = 0; i < tokens.Count; i++)
                {
                    var t = tokens[i];
                    char kind = t is UStruct.UByteCodeDecompiler.JumpIfNotToken ? 'B'
                        : t is UStruct.UByteCodeDecompiler.SwitchToken ? 'W' : '\0';
                    if (kind == '\0')
                        continue;
                    if (t is UStruct.UByteCodeDecompiler.JumpIfNotToken jif
                        && FallThrough(tokens, i) == jif.CodeOffset)
                        kind = 'b'; // while guard: true IS the body
                    nodeKey ??= KeyOf(node);
                    sb.Append("S ").Append(kind).Append(' ').Append(nodeKey)
                        .Append(' ').Append(t.Position).Append('\n');
                }
            }
        }
    }

    /// <summary>
    /// The offset just past the next token, or -1 when there is no next token. A next token at
    /// position 40 with size 3 gives 43.
    /// </summary>
    private static int FallThrough(List<UStruct.UByteCodeDecompiler.Token> toks, int i)
        => i + 1 >= toks.Count ? -1 : toks[i + 1].Position + toks[i + 1].Size;
}
