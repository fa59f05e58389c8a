/*
 * Summarises gas collection on a planet that can collect. For each distinct gas item it records
 * how many built collectors hold it, how many are full, stored amount, capacity and a per-minute
 * rate. It also counts built collectors and pending collector prebuilds. Read creates one
 * ResourceTotal per gas, feeds it from every live collector's storage slots, then freezes the
 * totals into records in gas-list order. Empty is returned when the planet cannot collect.
 */
using System;
using System.Collections.Generic;

namespace AutoMiner
{
    /// <summary>
    /// Immutable per-item result of one census.
    /// </summary>
    internal readonly struct CollectorResource
    {
        internal readonly int ItemId, Collectors, FullCollectors;
        internal readonly double BasePerSecond, TheoreticalPerMinute;
        internal readonly long Stored, Capacity;

        internal CollectorResource(int itemId, double basePerSecond, int collectors, int fullCollectors,
            long stored, long capacity, double perMinute)
        {
            ItemId = itemId;
            BasePerSecond = basePerSecond;
            Collectors = collectors;
            FullCollectors = fullCollectors;
            Stored = stored;
            Capacity = capacity;
            TheoreticalPerMinute = perMinute;
        }
    }

    internal sealed class CollectorCensus
    {
        internal readonly CollectorResource[] Resources;
        internal readonly int Built, Pending;

        private CollectorCensus(CollectorResource[] resources, int built, int pending)
        {
            Resources = resources;
            Built = built;
            Pending = pending;
        }

        internal static readonly CollectorCensus Empty = new(Array.Empty<CollectorResource>(), 0, 0);

        /// <summary>
        /// isCollectorItem decides which prebuild proto ids count as pending collectors.
        /// </summary>
        internal static CollectorCensus Read(PlanetData planet, float miningSpeedScale,
            Func<int, bool> isCollectorItem)
        {
            if (!CollectorWork.CanCollect(planet))
                return Empty;
            PlanetFactory factory = planet.factory;
            PlanetTransport transport = factory.transport;
            double speedScale = SpeedScale(planet.gasTotalHeat,
                transport != null ? transport.collectorsWorkCost : 0, miningSpeedScale);
            var totals = new List<ResourceTotal>(planet.gasItems.Length);
            var byItem = new Dictionary<int, ResourceTotal>();
            for (int gas = 0; gas < planet.gasItems.Length; gas++)
            {
                int itemId = planet.gasItems[gas];
                // Non-positive and repeated item ids are skipped; the first occurrence sets the
                // order and base speed.
                if (itemId <= 0 || byItem.ContainsKey(itemId))
                    continue;
                double basePerSecond = planet.gasSpeeds != null && gas < planet.gasSpeeds.Length
                    ? Positive(planet.gasSpeeds[gas]) : 0;
                ResourceTotal total = new(itemId, basePerSecond);
                byItem.Add(itemId, total);
                totals.Add(total);
            }

            int built = 0;
            StationComponent[] stations = transport?.stationPool;
            EntityData[] entities = factory.entityPool;
            if (stations != null && entities != null)
            {
                // Slot 0 is skipped; the loop is bounded by both the cursor and the array length.
                for (int station = 1; station < Math.Min(transport.stationCursor, stations.Length); station++)
                {
                    StationComponent collector = stations[station];
                    if (collector == null || collector.id != station || !collector.isCollector)
                        continue;
                    int entityId = collector.entityId;
                    // A station counts as built only if a live entity points back to it, even when
                    // its storage is missing.
                    if (entityId <= 0 || entityId >= entities.Length || entities[entityId].id != entityId ||
                        entities[entityId].stationId != station)
                        continue;
                    built++;
                    StationStore[] storage = collector.storage;
                    int[] produced = collector.collectionIds;
                    float[] rates = collector.collectionPerTick;
                    if (storage == null || produced == null)
                        continue;
                    int slots = Math.Min(storage.Length, produced.Length);
                    for (int slot = 0; slot < slots; slot++)
                    {
                        StationStore value = storage[slot];
                        int itemId = produced[slot];
                        // A slot counts only if its stored item equals its collection id and that
                        // item is one of the planet's gases.
                        if (value.itemId != itemId || !byItem.TryGetValue(itemId, out ResourceTotal total))
                            continue;
                        // Example: 0.01 per tick with a speed scale of 1.5 gives 0.01 × 1.5 × 3600
                        // = 54 per minute.
                        double rate = rates != null && slot < rates.Length
                            ? Positive(rates[slot]) * speedScale * 3600 : 0;
                        total.Add(station, value.count, value.max, rate);
                    }
                }
            }

            int pending = 0;
            PrebuildData[] prebuilds = factory.prebuildPool;
            if (prebuilds != null)
                for (int prebuild = 1; prebuild < Math.Min(factory.prebuildCursor, prebuilds.Length); prebuild++)
                    if (prebuilds[prebuild].id == prebuild && isCollectorItem(prebuilds[prebuild].protoId))
                        pending++;

            var resources = new CollectorResource[totals.Count];
            for (int i = 0; i < resources.Length; i++)
                resources[i] = totals[i].Finish();
            return new CollectorCensus(resources, built, pending);
        }

        /// <summary>
        /// Returns 1 when heat does not exceed work cost. Otherwise it returns (scale·heat −
        /// cost)/(heat − cost), clamped by Positive. Heat 100, cost 20 and scale 1.5 give 130/80 =
        /// 1.625.
        /// </summary>
        internal static double SpeedScale(double heat, double workCost, float miningSpeedScale)
            => heat - workCost <= 0 ? 1 : Positive((float)((miningSpeedScale * heat - workCost) / (heat - workCost)));

        /// <summary>
        /// Zero, negative, NaN and infinite values all become 0.
        /// </summary>
        private static double Positive(float value) => value > 0 && float.IsFinite(value) ? value : 0;

        private sealed class ResourceTotal
        {
            private readonly int itemId;
            private readonly double basePerSecond;
            private int lastStation, collectors, fullCollectors;
            private bool lastFull;
            private long stored, capacity;
            private double perMinute;

            internal ResourceTotal(int itemId, double basePerSecond)
            {
                this.itemId = itemId;
                this.basePerSecond = basePerSecond;
            }

            /// <summary>
            /// A station is counted once per run of calls with the same station, and counts as full
            /// only while all its slots seen so far are full. A later non-full slot takes it back
            /// out of the full count. lastStation starts at 0 and stations start at 1, so the first
            /// call always counts.
            /// </summary>
            internal void Add(int station, int count, int max, double rate)
            {
                bool full = count >= max;
                if (station != lastStation)
                {
                    lastStation = station;
                    lastFull = full;
                    collectors++;
                    if (full) fullCollectors++;
                }
                else if (lastFull && !full)
                {
                    lastFull = false;
                    fullCollectors--;
                }
                // Negative counts and capacities are clamped to 0 rather than subtracted.
                stored += Math.Max(0, count);
                capacity += Math.Max(0, max);
                perMinute += rate;
            }

            internal CollectorResource Finish() => new(itemId, basePerSecond, collectors, fullCollectors,
                stored, capacity, perMinute);
        }
    }
}
