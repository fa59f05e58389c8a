/*
 * Builds the sorted list of mineral types to show, keeps the player's selection in line with the
 * types now present, and flips one type, or all of them, on or off.
 */
using System.Collections.Generic;

namespace AutoMiner;

/// <summary>Pure identity and separate-value logic for native mineral filtering.</summary>
internal static class MineralFilter
{
    /// <summary>Accepts every nonzero byte value except 15.</summary>
    internal static bool IsTypeId(int id) => id > 0 && id <= 255 && id != 15;

    internal static List<EVeinType> Catalog(
        VeinProto[] database, HashSet<EVeinType> available)
    {
        // The result holds the types now available, every prototype id passing IsTypeId, and ids 1
        // to 14, with no duplicates.
        var ids = new HashSet<EVeinType>(available);
        if (database != null)
            foreach (var detail in database)
                if (detail != null && IsTypeId(detail.ID)) ids.Add((EVeinType)(byte)detail.ID);

        // Keep the vanilla resources visible even when the prototype set is empty.
        for (int id = 1; id < 15; id++) ids.Add((EVeinType)(byte)id);
        var result = new List<EVeinType>(ids);
        result.Sort();
        return result;
    }

    /// <summary>
    /// Without reset, selected keeps only types still in current and gains types new to current;
    /// available {1,2}, selected {1}, current {2,3} gives selected {3}. With reset, every current
    /// type is selected. available becomes current.
    /// </summary>
    internal static void Reconcile(
        HashSet<EVeinType> available, HashSet<EVeinType> selected,
        HashSet<EVeinType> current, bool reset)
    {
        if (reset) selected.Clear();
        selected.IntersectWith(current);
        foreach (var type in current)
            if (reset || !available.Contains(type)) selected.Add(type);
        available.Clear();
        available.UnionWith(current);
    }

    /// <summary>
    /// None selects all available types, or clears the selection if all are already selected; any
    /// other available type is flipped, and types not available are ignored.
    /// </summary>
    internal static void Toggle(
        HashSet<EVeinType> available, HashSet<EVeinType> selected, EVeinType type)
    {
        if (type == EVeinType.None)
        {
            if (selected.SetEquals(available)) selected.Clear();
            else { selected.Clear(); selected.UnionWith(available); }
        }
        else if (available.Contains(type) && !selected.Remove(type))
        {
            selected.Add(type);
        }
    }
}
