using System.Collections.Generic;
using System.Linq;

namespace ZALMERA.UEScript;

// Interns per-visualization vertex members into a set table: actors sharing an identical member
// membership also share one set index. Member lists are de-duplicated and sorted before interning,
// so identical views give identical sets.
public sealed class ActorViewSets
{
    // Per-actor set index, and the set table. extra: additional member lists interned after the actor
    // lists; extraSet receives each extra's set index, parallel to extra.
    public ActorViewSets(IReadOnlyDictionary<int, int> setOf, IReadOnlyList<int[]> sets) { SetOf = setOf; Sets = sets; }
    public readonly IReadOnlyDictionary<int, int> SetOf;
    public readonly IReadOnlyList<int[]> Sets;

    /// <summary>
    /// Extras are empty here, so the set table holds only the actors' member lists.
    /// </summary>
    public static ActorViewSets From(IReadOnlyDictionary<int, List<int>> views) => From(views, System.Array.Empty<int[]>(), out _);
    public static ActorViewSets From(IReadOnlyDictionary<int, List<int>> views,
        IReadOnlyList<int[]> extra, out int[] extraSet)
    {
        var setOf = new Dictionary<int, int>(views.Count);
        var sets = new List<int[]>();
        var byKey = new Dictionary<string, int>();
        int Intern(IEnumerable<int> members)
        {
            var members2 = members.Distinct().OrderBy(x => x).ToArray();
            var key = string.Join(",", members2);
            // New indices equal the table length at insertion, so set indices stay dense and
            // follow first-seen order.
            if (!byKey.TryGetValue(key, out var si)) { si = sets.Count; byKey[key] = si; sets.Add(members2); }
            return si;
        }
        // Index assignment follows the dictionary's enumeration order.
        foreach (var (id, members) in views) setOf[id] = Intern(members);
        extraSet = new int[extra.Count];
        // Extras are interned after the actors, so an extra whose members match an actor's list
        // reuses that actor's index.
        for (int i = 0; i < extra.Count; i++) extraSet[i] = Intern(extra[i]);
        return new ActorViewSets(setOf, sets);
    }

    public static readonly ActorViewSets Empty = new(new Dictionary<int, int>(), System.Array.Empty<int[]>());
}
