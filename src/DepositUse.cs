/*
 * Records how the solid miners and miner prebuilds of a factory use a set of target veins. In keep
 * mode (replace false) it collects the target veins already covered into Retained. In replace mode
 * it lists the miners that would be removed, counts their bindings and the target veins they
 * cover, and flags miners also covering other veins (Shared) or miner prebuilds on a target
 * (Pending). MatchesReplacement compares such a plan with a fresh capture.
 */
using System;
using System.Collections.Generic;

namespace AutoMiner;

internal sealed class DepositUse
{
    private const int AdvancedMinerItemId = 2316;

    /// <summary>
    /// Built miners whose target veins would be taken over in replace mode; only filled when
    /// replace is true.
    /// </summary>
    internal readonly List<WorldOps.ObjectStamp> Roots = new List<WorldOps.ObjectStamp>();
    internal readonly HashSet<int> Required = new HashSet<int>();
    internal readonly HashSet<int> Retained = new HashSet<int>();
    internal int OldBindings { get; private set; }
    internal bool IncludesLarge { get; private set; }
    internal bool Shared { get; private set; }
    internal bool Pending { get; private set; }

    internal static DepositUse Capture(PlanetFactory factory, HashSet<int> targets, bool replace)
    {
        var plan = new DepositUse();
        var miners = factory.factorySystem.minerPool;
        // Pool slots count as live only when their id equals their index; entries past minerCursor
        // or the array length are never read.
        for (int index = 1; index < factory.factorySystem.minerCursor && index < miners.Length; index++)
        {
            ref var miner = ref miners[index];
            if (miner.id != index || miner.type != EMinerType.Vein ||
                !WorldOps.TryObject(factory, miner.entityId, out var root) ||
                root.Miner != index || !WorldOps.IsSolidMiner(root.Proto) ||
                miner.veins == null || miner.veinCount <= 0 || miner.veinCount > miner.veins.Length) continue;

            int candidates = 0;
            bool shared = false;
            for (int slot = 0; slot < miner.veinCount; slot++)
            {
                int vein = miner.veins[slot];
                if (targets.Contains(vein))
                {
                    // The IndexOf over the earlier slots counts each target vein once per miner;
                    // for veins [5,5,8] and targets {5,8}, the second 5 is skipped, giving 2
                    // candidates.
                    if (!replace) plan.Retained.Add(vein);
                    else if (Array.IndexOf(miner.veins, vein, 0, slot) < 0) candidates++;
                }
                else if (replace && WorldOps.TryVein(factory, vein, out _)) shared = true;
            }
            if (!replace || candidates == 0) continue;
            // Shared miners stay out of Roots, but the flag makes MatchesReplacement reject a
            // capture that contains one.
            if (shared)
            {
                plan.Shared = true;
                continue;
            }
            plan.Roots.Add(root);
            plan.IncludesLarge |= root.Proto == AdvancedMinerItemId;
            plan.OldBindings += candidates;
            for (int slot = 0; slot < miner.veinCount; slot++)
                if (targets.Contains(miner.veins[slot])) plan.Required.Add(miner.veins[slot]);
        }

        for (int index = 1; index < factory.prebuildCursor && index < factory.prebuildPool.Length; index++)
        {
            ref var prebuild = ref factory.prebuildPool[index];
            if (prebuild.id != index || !WorldOps.IsSolidMiner(prebuild.protoId) || prebuild.parameters == null) continue;
            // Vein ids of a prebuild start at the offset returned for its proto and run to
            // paramCount, bounded by the array length.
            for (int offset = WorldOps.MineralParameterOffset(prebuild.protoId); offset < prebuild.paramCount && offset < prebuild.parameters.Length; offset++)
            {
                int vein = prebuild.parameters[offset];
                if (!targets.Contains(vein)) continue;
                if (replace)
                {
                    // One pending miner on a target is enough, so the scan of that prebuild stops.
                    plan.Pending = true;
                    break;
                }
                if (!prebuild.isDestroyed) plan.Retained.Add(vein);
            }
        }
        return plan;
    }

    internal int ReusableBodies(int newProto) => WorldOps.CountMatchingBodies(Roots, newProto);

    /// <summary>
    /// The current capture must have no pending or shared miners and must remove the same miners,
    /// with the same binding count and required veins as this plan.
    /// </summary>
    internal bool MatchesReplacement(DepositUse current) =>
        !current.Pending && !current.Shared && WorldOps.SameRemoval(Roots, current.Roots) &&
        OldBindings == current.OldBindings && Required.SetEquals(current.Required);
}
