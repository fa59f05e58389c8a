/*
 * Builds a flat list of type summaries and group details from census rows, limited to the selected
 * types. Sort and fold state persist here across rebuilds, and the toggle methods change only that
 * state. Entries reflects a toggle after the next Rebuild. Rebuild sorts in native order to assign
 * per-type ordinals, optionally re-sorts by the chosen key, then emits each type's summary
 * followed by its details unless that type is folded.
 */
using System.Collections.Generic;

namespace AutoMiner;

/// <summary>
/// Type-grouped deposit list. The rows remain immutable; the sort and
/// fold state lives here so the same rows can be filtered and rebuilt.
/// </summary>
internal sealed class DepositListView
{
    internal readonly struct Entry
    {
        internal readonly global::EVeinType Type;
        internal readonly DepositRow Row;
        internal readonly int GroupCount;
        /// <summary>Position of a detail row among its type's groups in native
        /// order; zero for a summary row.</summary>
        internal readonly int Ordinal;
        internal readonly bool Collapsed;
        internal readonly DepositMining Mining;
        /// <summary>Filtered group/covered/binding sums shown on a summary.</summary>
        internal readonly long Total, Covered, Bindings;
        /// <summary>
        /// Each emitted type has at least one row, so summaries have a count of 1 or more and
        /// details have 0.
        /// </summary>
        internal bool IsSummary => GroupCount > 0;
        internal bool FullyCovered => Total > 0 && Covered == Total;
        /// <summary>
        /// More bindings than covered veins means at least one vein is bound by several miners.
        /// </summary>
        internal bool HasOverlappingCoverage => Bindings > Covered;

        private Entry(global::EVeinType type, DepositRow row, int groupCount,
            bool collapsed, DepositMining mining, long total, long covered,
            long bindings, int ordinal)
        {
            Type = type; Row = row; GroupCount = groupCount; Collapsed = collapsed;
            Mining = mining; Total = total; Covered = covered; Bindings = bindings;
            Ordinal = ordinal;
        }
        internal static Entry Summary(global::EVeinType type, int count, bool collapsed,
            DepositMining mining, long total, long covered, long bindings)
            => new Entry(type, default(DepositRow), count, collapsed, mining,
                total, covered, bindings, 0);
        internal static Entry Detail(DepositRow row, int ordinal)
            => new Entry(row.Type, row, 0, false, row.Mining, row.Total,
                row.Covered, row.Bindings, ordinal);
    }

    internal DepositSort Sort { get; private set; }
    internal bool Descending { get; private set; }
    /// <summary>
    /// False when no type is visible, in which case ToggleAll does nothing.
    /// </summary>
    internal bool AllCollapsed
        => visibleTypes.Count > 0 && visibleTypes.TrueForAll(collapsed.Contains);

    internal readonly List<Entry> Entries = new List<Entry>();
    private readonly List<DepositRow> sorted = new List<DepositRow>();
    private readonly Dictionary<(global::EVeinType, int), int> nativeOrdinals
        = new Dictionary<(global::EVeinType, int), int>();
    private readonly HashSet<global::EVeinType> collapsed = new HashSet<global::EVeinType>();
    private readonly List<global::EVeinType> visibleTypes = new List<global::EVeinType>();

    internal void ResetGroups() => collapsed.Clear();

    internal void ToggleGroup(global::EVeinType type)
    {
        if (!collapsed.Remove(type)) collapsed.Add(type);
    }

    internal void ToggleAll()
    {
        // Expands every visible type when all are folded, otherwise folds them all; types that are
        // not visible keep their state.
        bool collapse = !AllCollapsed;
        foreach (var type in visibleTypes)
            if (collapse) collapsed.Add(type); else collapsed.Remove(type);
    }

    internal void ToggleSort(DepositSort sort)
    {
        // Choosing the same key again flips the direction, and a new key starts ascending: Total,
        // Total gives descending, then Covered gives ascending.
        Descending = Sort == sort && !Descending;
        Sort = sort;
    }

    internal void Rebuild(DepositRow[] rows, HashSet<global::EVeinType> selected)
    {
        Entries.Clear();
        sorted.Clear();
        visibleTypes.Clear();
        foreach (var row in rows)
            if (selected.Contains(row.Type)) sorted.Add(row);
        // Ordinals follow the native order, assigned before any requested sort.
        sorted.Sort(CompareNative);
        nativeOrdinals.Clear();
        int ordinal = 0;
        global::EVeinType countedType = global::EVeinType.None;
        foreach (var row in sorted)
        {
            // Ordinals restart for each type, so groups 4, 9 and 12 of one type get 1, 2 and 3.
            if (countedType != row.Type) { countedType = row.Type; ordinal = 0; }
            nativeOrdinals[(row.Type, row.Group)] = ++ordinal;
        }
        // With no key, the native type-then-group order stays.
        if (Sort != DepositSort.None) sorted.Sort(Compare);

        // Rows of a type are contiguous because both comparers order by type first.
        for (int n = 0; n < sorted.Count;)
        {
            var type = sorted[n].Type;
            int end = n + 1;
            while (end < sorted.Count && sorted[end].Type == type) end++;
            visibleTypes.Add(type);
            bool folded = collapsed.Contains(type);
            var typeMining = sorted[n].TypeMining;
            // Sums are accumulated as long values across all of a type's groups.
            long total = 0, covered = 0, bindings = 0;
            for (int i = n; i < end; i++)
            {
                total += sorted[i].Total;
                covered += sorted[i].Covered;
                bindings += sorted[i].Bindings;
            }
            // The summary's mining figures are the whole type's tally.
            Entries.Add(Entry.Summary(type, end - n, folded, typeMining, total,
                covered, bindings));
            if (!folded)
                for (int i = n; i < end; i++)
                    Entries.Add(Entry.Detail(sorted[i],
                        nativeOrdinals[(sorted[i].Type, sorted[i].Group)]));
            n = end;
        }
    }

    private static int CompareNative(DepositRow a, DepositRow b)
        => a.Type == b.Type ? a.Group.CompareTo(b.Group)
                            : ((int)a.Type).CompareTo((int)b.Type);

    /// <summary>
    /// Used only when a key is set; equal keys fall back to ascending group, even when sorting
    /// descending.
    /// </summary>
    private int Compare(DepositRow a, DepositRow b)
    {
        // Rows stay grouped by type; the requested key orders rows within a type.
        int compared = ((int)a.Type).CompareTo((int)b.Type);
        if (compared != 0) return compared;
        compared = Sort switch
        {
            DepositSort.Total => a.Total.CompareTo(b.Total),
            DepositSort.Covered => a.Covered.CompareTo(b.Covered),
            DepositSort.Equivalent => a.Bindings.CompareTo(b.Bindings),
            _ => 0,
        };
        if (compared != 0) return Descending ? -compared : compared;
        return a.Group.CompareTo(b.Group);
    }
}
