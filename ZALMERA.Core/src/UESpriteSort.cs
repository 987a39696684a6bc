using System.Collections.Generic;
using ZALMERA.Core;

namespace ZALMERA.UEScript;

/// <summary>
/// Registry-aware sprite ordering. Sprites are compared by their class's sort key from the
/// class registry; two keys compare equal unless they differ by at least 1276.
/// </summary>
public static class UESpriteSort
{
    private const int UClassSize = 1276;

    /// <summary>The sign of the key distance divided by the class size orders two sprites.</summary>
    private static int Compare(int ka, int kb) => (ka - kb) / UClassSize;

    /// <summary>
    /// A port of <c>UArray::HoarePartitionAndStackSort</c> onto a <see cref="IList{T}"/>:
    /// Hoare partitioning with an explicit stack, and a selection sort for windows of at most
    /// 8 items. <paramref name="key"/> returns the compare key of an item.
    /// </summary>
    public static void Sort<T>(IList<T> a, System.Func<T, int> key)
    {
        int C(int m, int n) => Compare(key(a[m]), key(a[n]));
        void Swap(int p, int q) => (a[p], a[q]) = (a[q], a[p]);
        int count = a.Count;
        if (count < 2) return;
        // The explicit stack holds 32 pending windows.
        var iLow = new int[32];
        var iHigh = new int[32];
        iLow[0] = 0; iHigh[0] = count - 1;
        int sp = 0;
        while (sp >= 0)
        {
            int low = iLow[sp], high = iHigh[sp];
            sp--;
            while (true)
            {
                // Selection sort for small windows: each round moves the largest item in the
                // window to its end.
                if (high - low + 1 <= 8)
                {
                    for (; high > low; high--)
                    {
                        int n = low;
                        for (int i = low + 1; i <= high; i++) if (C(i, n) > 0) n = i;
                        Swap(n, high);
                    }
                    break;
                }
                // The middle item becomes the pivot and is parked at low during the partition.
                Swap(low + (high - low + 1) / 2, low);
                int i1 = low, j1 = high + 1;
                while (true)
                {
                    i1++;
                    while (i1 <= high && C(i1, low) <= 0) i1++;
                    j1--;
                    while (j1 > low && C(j1, low) >= 0) j1--;
                    if (i1 > j1) break;
                    Swap(i1, j1);
                }
                // The pivot goes to its final place at j1. Both sides left to sort exclude it.
                Swap(low, j1);
                if (j1 - 1 - low < high - i1)
                {
                    if (high > i1) { sp++; iLow[sp] = i1; iHigh[sp] = high; }
                    if (low + 1 >= j1) break;
                    high = j1 - 1;
                }
                else
                {
                    if (low + 1 < j1) { sp++; iLow[sp] = low; iHigh[sp] = j1 - 1; }
                    if (high <= i1) break;
                    low = i1;
                }
            }
        }
    }

    /// <summary>
    /// <c>UDrawSpriteGroup::Pass</c>: <c>2</c> for style 3 or an opacity below 1, otherwise
    /// <c>1</c> (also for a missing actor or opacity).
    /// </summary>
    public static int Pass(UEObject? actor)
    {
        if (actor == null) return 1;
        int style = UEValue.ToInt(actor.GetProp(PK.Style));
        float opacity = actor.GetProp(PK.Opacity) is { } ov ? UEValue.AsFloat(ov) : 1f;
        // Written as !(opacity >= 1f) so that a NaN opacity also goes to pass 2.
        return style == 3 || !(opacity >= 1f) ? 2 : 1;
    }

    /// <summary>
    /// <c>thisclass::Compare</c>'s operand for one sprite: the registry's
    /// <c>UEClass::SpriteSortKey(actor)</c>.
    /// </summary>
    public static int ClassKey(UEObject actor) =>
        (UEClassRegistry.Shared ?? throw new System.InvalidOperationException(
            "DrawFrame sprite sort: no class registry")).SpriteSortKey(actor.Class);

    /// <summary>
    /// <c>UDrawSpriteGroup::NonSpanBasedOrder(index, sprites)</c>'s result: the sorted
    /// ordering, then a stable partition into pass 1 then pass 2 (see <see cref="UESpriteSort.Pass"/>).
    /// </summary>
    public static List<T> NonSpanBasedOrder<T>(IReadOnlyList<T> sprites, System.Func<T, UEObject?> actor)
    {
        // Sorted ordering, one key lookup per actor.
        var ordered = new List<T>(sprites);
        // The sort asks for a key on every comparison, so each actor's registry lookup is cached.
        var keys = new Dictionary<UEObject, int>();
        Sort(ordered, s =>
        {
            // Every sprite needs an actor here. Pass alone would accept a missing one.
            UEObject a = actor(s) ?? throw new System.NotSupportedException(
                "DrawFrame sprite sort: a sprite without a known actor (shipped dereferences Actor->Class)");
            if (!keys.TryGetValue(a, out int k)) keys[a] = k = ClassKey(a);
            return k;
        });
        // Stable partition (pass 1 first).
        var result = new List<T>(ordered.Count);
        // Two scans over the sorted list keep the sorted order within each pass. Pass 1 sprites
        // always come before pass 2 sprites.
        for (int split = 1; split <= 2; split++)
            foreach (T s in ordered)
                if (Pass(actor(s)) == split) result.Add(s);
        return result;
    }
}
