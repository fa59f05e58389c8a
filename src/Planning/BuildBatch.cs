/*
 * Runs a build batch in a fixed order with rollback of unused items. It takes items, checks,
 * reclaims old units, removes, then places one build per index. Every entry still queued when it
 * exits goes to giveBack, including the zero placeholders for reclaimed units.
 */
using System;
using System.Collections.Generic;

namespace AutoMiner.Planning;

internal static class BuildBatch {
    internal enum Result { Rejected, Created, Uncertain }
    internal static int Submit(int count, int reclaimed,
                               Func<(bool, int)> take, Func<bool> check, Func<int, bool> reclaim,
                               Func<bool> remove, Func<int, Result> place, Action<int> giveBack) {
        // Returns 0 when there is nothing to build, when reclaimed is outside 0..count, or when
        // reclaimed units exist but no remove step was given.
        if (count <= 0 || reclaimed < 0 || reclaimed > count || (reclaimed > 0 && remove == null)) return 0;
        var taken = new Queue<int>(count);
        int created = 0;
        try {
            for (int i = 0; i < count - reclaimed; i++) {
                var item = take();
                if (!item.Item1) return 0;
                taken.Enqueue(item.Item2);
            }
            if (!check()) return 0;
            for (int i = 0; i < reclaimed; i++) {
                if (!reclaim(i)) return 0;
                taken.Enqueue(0);
            }
            if (remove != null && !remove()) return 0;
            for (int i = 0; i < count; i++) {
                int inc = taken.Dequeue();
                var result = place(i);
                // A rejected placement puts its item back so it is returned. An Uncertain one
                // keeps the item out of the queue, and both results stop the loop without
                // counting.
                if (result == Result.Rejected) taken.Enqueue(inc);
                if (result != Result.Created) break;
                created++;
            }
            return created;
        } finally { while (taken.Count > 0) giveBack(taken.Dequeue()); }
    }
}
