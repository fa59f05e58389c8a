/*
 * Keeps the set of available collector resources and the user's selection. Reconcile replaces the
 * available set: selections survive for items still present, newly appearing items start selected,
 * and reset selects everything. Toggle flips one item, or with id 0 switches between all and none.
 */
using System.Collections.Generic;

namespace AutoMiner
{
    /// <summary>Resource filter that preserves user choices across unchanged refreshes.</summary>
    internal sealed class CollectorFilter
    {
        private readonly HashSet<int> available = new();
        private readonly HashSet<int> selected = new();
        /// <summary>
        /// Scratch set, reused on each Reconcile.
        /// </summary>
        private readonly HashSet<int> next = new();
        internal int SelectedCount => selected.Count;
        internal int AvailableCount => available.Count;
        internal bool All => available.Count > 0 && selected.Count == available.Count;
        internal bool Includes(int id) => selected.Contains(id);

        internal void Reconcile(CollectorResource[] resources, bool reset)
        {
            next.Clear();
            foreach (CollectorResource resource in resources)
                next.Add(resource.ItemId);
            if (reset)
                selected.Clear();
            // Drops selections for items that are no longer offered.
            selected.IntersectWith(next);
            foreach (int item in next)
                if (reset || !available.Contains(item))
                    selected.Add(item);
            available.Clear();
            available.UnionWith(next);
        }

        internal bool Toggle(int id)
        {
            if (id == 0)
            {
                if (available.Count == 0)
                    return false;
                if (All)
                    selected.Clear();
                else
                    selected.UnionWith(available);
                return true;
            }
            // Ids that are not available are ignored.
            if (!available.Contains(id))
                return false;
            // Remove fails when the id was not selected, so this pair flips it.
            if (!selected.Remove(id))
                selected.Add(id);
            return true;
        }
    }
}
