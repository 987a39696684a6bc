/*
 * Sorts an IList in place with a comparison delegate. Sort pops index ranges off two parallel
 * 64-entry stacks and hands ranges of at most eight elements to SmallSort. Larger ranges get their
 * first, middle and last elements ordered with SwapAscending, are partitioned around the middle
 * one, and both parts are pushed back until the stack empties.
 */
using System;
using System.Collections.Generic;

namespace ZALMERA.Core;

/// <summary>
/// MSVC's qsort: a median-of-three quicksort driven by an explicit stack, with a
/// selection sort for short ranges. Not stable.
/// </summary>
public static class MsvcQsort
{
    public static void Sort<T>(IList<T> list, Comparison<T> cmp)
    {
        int count = list.Count;
        if (count < 2) return;
        int[] loStack = new int[64];
        int[] hiStack = new int[64];
        int top = 0;
        loStack[0] = 0;
        hiStack[0] = count - 1;
        while (top >= 0)
        {
            int lo = loStack[top];
            int hi = hiStack[top--];
            if (hi - lo < 8)
            {
                SmallSort(list, lo, hi - lo + 1, cmp);
                continue;
            }
            int loGuy = lo;
            int hiGuy = hi;
            // For lo = 0 and hi = 9 this gives 0 + 10 / 2 = 5.
            int mid = loGuy + (hiGuy - loGuy + 1) / 2;
            SwapAscending(list, loGuy, mid, cmp);
            SwapAscending(list, loGuy, hiGuy, cmp);
            // Afterwards list[lo] <= list[mid] <= list[hi], so both ends already lie on the
            // correct side and are skipped.
            SwapAscending(list, mid, hiGuy, cmp);
            loGuy++;
            hiGuy--;
            while (true)
            {
                while (loGuy <= hiGuy && (loGuy == mid || cmp(list[loGuy], list[mid]) <= 0))
                    loGuy++;
                while (hiGuy != mid && cmp(list[hiGuy], list[mid]) > 0)
                    hiGuy--;
                if (hiGuy < loGuy) break;
                Swap(list, loGuy, hiGuy);
                // The swap can move the pivot itself, so mid follows it and later comparisons
                // still use the pivot value.
                if (hiGuy == mid) mid = loGuy;
                loGuy++;
                hiGuy--;
            }
            // Skip the run of elements equal to the pivot.
            while (hiGuy > lo && (hiGuy == mid || cmp(list[hiGuy], list[mid]) == 0))
                hiGuy--;
            // Push the larger part first, so the smaller one is sorted next.
            if (hiGuy - lo >= hi - loGuy)
            {
                loStack[++top] = lo;
                hiStack[top] = hiGuy;
                loStack[++top] = loGuy;
                hiStack[top] = hi;
            }
            else
            {
                loStack[++top] = loGuy;
                hiStack[top] = hi;
                loStack[++top] = lo;
                hiStack[top] = hiGuy;
            }
        }
    }

    static void SmallSort<T>(IList<T> list, int beg, int count, Comparison<T> cmp)
    {
        // Each pass moves the largest of the first n elements to index beg + n - 1, so the sorted
        // tail grows by one.
        for (int n = count; n > 1; n--)
        {
            int max = beg;
            int last = beg;
            for (int k = 1; k < n; k++)
            {
                last = beg + k;
                if (cmp(list[last], list[max]) > 0) max = last;
            }
            if (last != max) Swap(list, last, max);
        }
    }

    static void SwapAscending<T>(IList<T> list, int x, int y, Comparison<T> cmp)
    {
        if (cmp(list[x], list[y]) > 0) Swap(list, x, y);
    }

    static void Swap<T>(IList<T> list, int x, int y)
    {
        T tmp = list[x];
        list[x] = list[y];
        list[y] = tmp;
    }
}
