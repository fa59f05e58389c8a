/*
 * Summarises a factory's mineral deposits. Read groups live veins by type and group index into
 * Cluster objects. CountBindings then walks valid miners, adding coverage, binding counts and
 * theoretical per-minute output to those same clusters and to per-type tallies. Each group becomes
 * a row placed at a surface point, and the rows are sorted by type, then by group.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AutoMiner;

/// <summary>
/// Counts of distinct miners by prototype, with their summed theoretical rate per minute.
/// </summary>
internal readonly struct DepositMining
{
    internal DepositMining(int small, int large, int oil, double perMinute)
    {
        Small = small;
        Large = large;
        Oil = oil;
        PerMinute = perMinute;
    }
    internal readonly int Small, Large, Oil;
    internal readonly double PerMinute;
}

/// <summary>
/// Covered counts veins bound by at least one miner; Bindings counts every miner-vein pair, so it
/// exceeds Covered when miners share veins.
/// </summary>
internal readonly struct DepositRow
{
    internal DepositRow(global::EVeinType type, int group, int total, int covered, int bindings,
        Vector3 position, DepositMining mining, DepositMining typeMining)
    {
        Type = type;
        Group = group;
        Total = total;
        Covered = covered;
        Bindings = bindings;
        Position = position;
        Mining = mining;
        TypeMining = typeMining;
    }

    public global::EVeinType Type { get; }
    public int Group { get; }
    public int Total { get; }
    public int Covered { get; }
    public int Bindings { get; }
    internal DepositMining Mining { get; }
    internal DepositMining TypeMining { get; }
    public Vector3 Position { get; }
}

internal static class DepositCensus
{
    internal static DepositRow[] Read(PlanetFactory factory, double miningSpeedScale)
    {
        var veins = factory?.veinPool;
        if (veins == null) return Array.Empty<DepositRow>();
        // Bounded by both the cursor and the array length; slot 0 is skipped.
        int veinEnd = Math.Min(factory.veinCursor, veins.Length);
        var groups = new Dictionary<(global::EVeinType, int), Cluster>();
        for (int slot = 1; slot < veinEnd; slot++)
            if (IsLive(in veins[slot], slot))
            {
                var key = (veins[slot].type, (int)veins[slot].groupIndex);
                if (!groups.TryGetValue(key, out var group))
                    groups.Add(key, group = new Cluster());
                group.Total++;
                // Only finite, non-zero positions add to the direction, and FirstDirection keeps
                // the first of them as a fallback.
                float sqr = veins[slot].pos.sqrMagnitude;
                if (sqr > 0f && !float.IsInfinity(sqr))
                {
                    var direction = veins[slot].pos.normalized;
                    group.DirectionSum += direction;
                    if (group.FirstDirection.sqrMagnitude == 0f)
                        group.FirstDirection = direction;
                }
            }
        // Without live veins the miner pass is skipped entirely.
        if (groups.Count == 0) return Array.Empty<DepositRow>();

        var typeMining = new Dictionary<global::EVeinType, MiningTally>();
        CountBindings(factory, veins, veinEnd, groups, typeMining, miningSpeedScale);
        var planet = factory.planet;
        float radius = planet?.realRadius ?? 0f;
        var data = planet?.data;
        // Incomplete terrain is dropped here, so SurfaceTarget falls back to the planet radius.
        if (!HasTerrain(data)) data = null;
        var rows = new DepositRow[groups.Count];
        int n = 0;
        foreach (var pair in groups)
        {
            var group = pair.Value;
            var direction = group.DirectionSum.normalized;
            // If the directions cancel, for example two veins on opposite sides, the first
            // direction is used instead.
            if (direction.sqrMagnitude == 0f) direction = group.FirstDirection;
            // A type with no bindings gets the default tally, which is all zeros.
            typeMining.TryGetValue(pair.Key.Item1, out var typeTally);
            rows[n++] = new DepositRow(pair.Key.Item1, pair.Key.Item2, group.Total,
                group.Covered, group.Bindings,
                SurfaceTarget(direction, radius, data),
                group.Mining.Snapshot, typeTally.Snapshot);
        }
        Array.Sort(rows, (left, right) =>
            left.Type == right.Type ? left.Group.CompareTo(right.Group)
                                  : ((int)left.Type).CompareTo((int)right.Type));
        return rows;
    }

    /// <summary>
    /// A vein is live when its slot matches its id, its amount and group are positive, and
    /// MineralFilter accepts its type.
    /// </summary>
    private static bool IsLive(in VeinData vein, int slot)
        => vein.id == slot && vein.amount > 0 && vein.groupIndex > 0
            && MineralFilter.IsTypeId((int)vein.type);

    private static void CountBindings(PlanetFactory factory, VeinData[] veins, int veinEnd,
        Dictionary<(global::EVeinType, int), Cluster> groups,
        Dictionary<global::EVeinType, MiningTally> totals, double miningSpeedScale)
    {
        var system = factory.factorySystem;
        var miners = system?.minerPool;
        var entities = factory.entityPool;
        if (miners == null || entities == null || veinEnd <= 1) return;
        int minerEnd = Math.Min(system.minerCursor, miners.Length);
        int entityEnd = Math.Min(factory.entityCursor, entities.Length);
        int[] coveredMiner = null;
        for (int slot = 1; slot < minerEnd; slot++)
        {
            ref var miner = ref miners[slot];
            bool oilMiner = miner.type == global::EMinerType.Oil;
            int[] minerVeins = miner.veins;
            int entityId = miner.entityId;
            // Skips miners whose id mismatches the slot, whose type is neither Oil nor Vein, whose
            // entity id is out of range, or whose vein count does not fit the array.
            if (miner.id != slot
                || (!oilMiner && miner.type != global::EMinerType.Vein)
                || entityId <= 0 || entityId >= entityEnd || minerVeins == null
                || miner.veinCount <= 0 || miner.veinCount > minerVeins.Length)
                continue;
            ref var entity = ref entities[entityId];
            // The entity must point back to this miner; oil miners need proto 2307 and vein miners
            // need 2301 or 2316.
            if (entity.id != entityId || entity.minerId != slot
                || (oilMiner ? entity.protoId != 2307
                         : entity.protoId != 2301 && entity.protoId != 2316)) continue;
            double perBinding = TheoreticalPerBinding(
                miner.period, miner.speed, miningSpeedScale);
            for (int child = 0; child < miner.veinCount; child++)
            {
                int id = minerVeins[child];
                // The bound vein must be live, and whether it is oil must match whether the miner
                // is an oil miner.
                if (id <= 0 || id >= veinEnd || !IsLive(in veins[id], id)
                    || veins[id].type == global::EVeinType.Oil != oilMiner) continue;
                // Allocated only on the first valid binding; it holds the last miner slot to bind
                // each vein id.
                coveredMiner ??= new int[veinEnd];
                // A miner that lists the same vein twice is counted once.
                if (coveredMiner[id] == slot) continue;
                ref var vein = ref veins[id];
                var group = groups[(vein.type, (int)vein.groupIndex)];
                // Only the first miner to bind a vein raises Covered; a vein bound by miners 3 and
                // 7 gives Covered 1 and Bindings 2.
                if (coveredMiner[id] == 0) group.Covered++;
                coveredMiner[id] = slot;
                group.Bindings++;
                // An oil miner adds output only for its first vein, scaled by that vein's amount
                // and the oil multiplier; a vein miner adds perBinding for every vein.
                double perMinute = oilMiner
                    ? child == 0 ? perBinding * vein.amount
                        * VeinData.oilSpeedMultiplier : 0d
                    : perBinding;
                group.Mining.Add(slot, entity.protoId, perMinute);
                // The tally is a struct, so it is read out, changed and written back, or the
                // update would be lost.
                totals.TryGetValue(vein.type, out var typeUse);
                typeUse.Add(slot, entity.protoId, perMinute);
                totals[vein.type] = typeUse;
            }
        }
    }

    /// <summary>Theoretical output per minute of one vein binding at the
    /// given mining speed scale.</summary>
    internal static double TheoreticalPerBinding(int period, int speed, double miningSpeedScale)
    {
        // Returns 0 for a non-positive period or speed, or for a scale that is non-positive, NaN
        // or infinite; period 600, speed 1, scale 1 gives 3600 / 600 = 6.
        if (period <= 0 || speed <= 0 || !(miningSpeedScale > 0d)
            || double.IsInfinity(miningSpeedScale)) return 0d;
        return 3600.0 / period * speed * miningSpeedScale;
    }

    /// <summary>Whether the raw terrain data is complete enough to query
    /// surface heights.</summary>
    private static bool HasTerrain(PlanetRawData data)
    {
        if (data == null || data.precision <= 0 || data.indexMapDataLength <= 0)
            return false;
        int values = data.dataLength;
        // A null array makes its lifted comparison false, so the terrain counts as unusable.
        return data.indexMap?.Length >= data.indexMapDataLength
            && data.heightData?.Length >= values
            && data.vertices?.Length >= values;
    }

    /// <summary>Project the group direction onto the terrain surface, or onto
    /// the planet radius when no usable height is available.</summary>
    private static Vector3 SurfaceTarget(Vector3 direction, float radius, PlanetRawData data)
    {
        if (direction.sqrMagnitude == 0f || !(radius > 0f) || float.IsInfinity(radius))
            return Vector3.zero;
        if (data != null)
        {
            // Modified heights are used once modData covers at least half of dataLength; a
            // non-positive or infinite height keeps the radius.
            float height = data.modData?.Length >= data.dataLength / 2
                ? data.QueryModifiedHeight(direction)
                : data.QueryHeight(direction);
            if (height > 0f && !float.IsInfinity(height)) radius = height;
        }
        return direction * radius;
    }

    /// <summary>
    /// A class, so updates through a reference taken from the dictionary change the stored cluster.
    /// </summary>
    private sealed class Cluster
    {
        internal int Total;
        internal int Covered;
        internal int Bindings;
        internal Vector3 DirectionSum;
        internal Vector3 FirstDirection;
        internal MiningTally Mining;
    }

    private struct MiningTally
    {
        /// <summary>
        /// Counts a miner only when it differs from the previous call's miner, which works because
        /// CountBindings adds all of one miner's bindings together; miner slots start at 1, so the
        /// default 0 never matches.
        /// </summary>
        private int lastMiner;
        private int small, large, oil;
        private double perMinute;

        internal DepositMining Snapshot
            => new DepositMining(small, large, oil, perMinute);

        internal void Add(int miner, int protoId, double rate)
        {
            perMinute += rate;
            if (lastMiner == miner) return;
            lastMiner = miner;
            // Other prototype ids add to the rate but to no count.
            if (protoId == 2301) small++;
            else if (protoId == 2316) large++;
            else if (protoId == 2307) oil++;
        }
    }
}
