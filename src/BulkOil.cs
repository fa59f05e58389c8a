/*
 * Queues item 2307 onto a single oil well, optionally replacing the one miner already on it. Queue
 * validates the prefab and well, snaps the well to an anchor and classifies what occupies it, then
 * asks a NativeSurvey to verify a site at four quarter-turn rotations. When the last failure was
 * building on liquid and foundations are enabled, it lays foundation and retries. The plan goes to
 * WorldOps.ApplyReplacement with LiveFootprint as a guard and, when replacing, ConfirmRetired as a
 * post-removal check. The local functions share the captured well, anchor, rotation, plan and old
 * stamp. Current is re-run between steps, so any change of planet, player or factory ends the
 * batch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AutoMiner;

internal static class BulkOil
{
    internal static BatchResult Queue(Player player, PlanetData planet, ItemProto item, int veinId,
        AutoMiner.Planning.PlacementRules rules, Func<bool> current)
    {
        try
        {
            PlanetFactory factory = planet?.factory; PlanetPhysics physics = planet?.physics;
            // Checked before the prefab is read, so a changed session returns Interrupted rather
            // than Blocked.
            if (!Current()) return BatchResult.Interrupted;
            BatchResult Blocked(string why)
            {
                AutoMinerPlugin.Note($"oil batch blocked: well={veinId}, reason={why}, remote={rules.AllowOutsideRange && NativeReach.Available}");
                return BatchResult.Blocked;
            }
            PrefabDesc desc = item?.prefabDesc;
            // Accepts only item 2307 when its prefab is a buildable oil miner and not a vein
            // collector.
            if (desc == null || item.ID != 2307 || !item.IsEntity || !item.CanBuild ||
                !desc.oilMiner || desc.minerType != EMinerType.Oil || desc.isVeinCollector) return Blocked("prefab");
            // The expected product comes from the oil vein proto; 0 makes TryWell fail.
            int product = LDB.veins.Select((int)EVeinType.Oil)?.MiningItem ?? 0;
            if (!TryWell(factory, veinId, product, out VeinData well)) return Blocked("well");
            Vector3 wellPos = well.pos, anchor = planet.aux.Snap(wellPos, true);
            // Written as !(x > 1) so that a NaN, as well as a zero or near-origin snap, is also
            // rejected.
            if (!(anchor.sqrMagnitude > 1f) || float.IsInfinity(anchor.sqrMagnitude)) return Blocked("anchor");
            Occupancy occupancy = ReadOccupancy(factory, veinId, anchor, out WorldOps.ObjectStamp old);
            // A single clean pending build, or a built miner when replacement is off, counts as
            // already handled rather than as a failure.
            if (occupancy == Occupancy.Pending || occupancy == Occupancy.Built && !rules.ReplaceExistingMiners)
                return BatchResult.Existing;
            if (occupancy == Occupancy.Unsafe || old.Id != 0 &&
                !CanRetire(factory, old, veinId, anchor, desc, rules)) return Blocked("unsafe");
            if (!WorldOps.CanQueue(player, anchor, rules.AllowOutsideRange)) return Blocked("range");
            // The removed list holds at most the old miner. Evaluation excludes it through ignore,
            // while unmasked stays empty for the post-removal check, which must see nothing
            // excluded.
            List<WorldOps.ObjectStamp> removed = new(1); HashSet<int> unmasked = new();
            HashSet<int> ignore = unmasked;
            if (old.Id != 0) { removed.Add(old); ignore = new HashSet<int>{ old.Id }; }
            using var survey = new NativeSurvey(player, planet, item, desc, null, new Bounds(anchor, Vector3.zero));
            // When replacing, rotation 0 reuses the old miner's facing and the other three are
            // quarter turns from it.
            float yaw = old.Id == 0 ? 0f : NativeSurvey.YawAt(anchor, old.Rotation);
            Quaternion rotation = Quaternion.identity; VerifiedSite plan = null;
            EBuildCondition failure = EBuildCondition.OutOfArea;
            for (int q = 0; q < 4; q++)
            {
                // Busy means the session is intact but the well or footprint changed; Stale means
                // the session itself is gone.
                if (!LiveFootprint()) return Current() ? BatchResult.Busy : BatchResult.Stale;
                rotation = Maths.SphericalRotation(anchor, yaw + 90f * q);
                VerifiedSite candidate = Evaluate(rotation, ignore, out failure);
                // The loop keeps the first rotation whose site matches exactly. failure keeps the
                // reason from the last rotation tried.
                if (ExactPlan(candidate, veinId, anchor, rotation, desc))
                {
                    plan = candidate; break;
                }
            }
            if (!Current()) return BatchResult.Interrupted;
            if (plan == null && failure == EBuildCondition.NotBuildOnLiquid &&
                AutoMinerPlugin.FoundationEnabled)
            {
                int brush = FoundationWork.BrushFor(desc);
                FoundationWork.Estimate(player, planet, anchor, brush, out int cells, out int sand);
                bool laid = FoundationWork.TryLay(player, planet, anchor, brush, out string reason);
                // Retries with a brush 2 wider, capped at 10, unless the failure was a shortage,
                // where a bigger brush cannot help. Brush 9 retries at 10.
                if (!laid && reason is not ("sand" or "items") && brush < 10)
                    laid = FoundationWork.TryLay(player, planet, anchor, Mathf.Min(10, brush + 2), out reason);
                if (!laid)
                {
                    int have = FoundationWork.Stock(player);
                    AutoMinerPlugin.Note($"oil foundation unavailable: well={veinId}, reason={reason}, cells={cells}, sand={sand}, haveCells={have}, haveSand={player.sandCount}");
                    // TakeWarn gates the player notification, while the Note above is written on
                    // every failure.
                    if (reason is "sand" or "items" && FoundationWork.TakeWarn())
                        AutoMinerPlugin.Notify(reason == "sand"
                            ? $"缺少沙土：水中油井需要 {sand}，当前 {player.sandCount}。"
                            : $"缺少地基物品：水中油井需要 {cells}，当前 {have}。",
                            reason == "sand"
                            ? $"Not enough soil for the submerged seep: {sand} needed, {player.sandCount} available."
                            : $"Not enough foundation items: {cells} needed, {have} available.");
                    // A shortage maps to NoStock; every other foundation failure is reported as
                    // blocked with its reason.
                    return reason is "sand" or "items" ? BatchResult.NoStock : Blocked("foundation=" + reason);
                }
                if (!TryWell(factory, veinId, product, out well)) return Blocked("well after foundation");
                // The well and anchor are re-read after the foundation is laid, so VeinReady and
                // ExactPlan compare against the current values.
                wellPos = well.pos; anchor = planet.aux.Snap(wellPos, true);
                AutoMinerPlugin.Note($"oil foundation laid: well={veinId}, pos={wellPos}, brush={brush}");
                using var retried = new NativeSurvey(player, planet, item, desc, null, new Bounds(anchor, Vector3.zero));
                // A fresh survey is built with the new anchor's bounds. The loop stops at the
                // first exact plan and does not re-check LiveFootprint between rotations.
                for (int q = 0; q < 4 && plan == null; q++)
                {
                    rotation = Maths.SphericalRotation(anchor, yaw + 90f * q);
                    VerifiedSite candidate = retried.Evaluate(new SurveyPose(wellPos, rotation), veinId, ignore, null, EVeinType.Oil, 0, out failure, 1, rules.AllowOutsideRange);
                    if (ExactPlan(candidate, veinId, anchor, rotation, desc)) plan = candidate;
                }
            }
            if (!Current()) return BatchResult.Interrupted;
            if (plan == null) return Blocked($"native={failure}");
            // The footprint is checked once more right before submission, since the survey and
            // foundation steps came between.
            if (!LiveFootprint()) return Current() ? BatchResult.Busy : BatchResult.Stale;
            // ApplyReplacement returns a count, and only 1, the single planned site, counts as
            // placed. ConfirmRetired is passed only when an old miner is being removed.
            if (WorldOps.ApplyReplacement(player, factory, removed, new List<WorldOps.ObjectStamp>(removed),
                new List<VerifiedSite>(1){ plan }, 2307, rules,
                LiveFootprint, old.Id == 0 ? null : ConfirmRetired) == 1)
                return BatchResult.Placed;
            AutoMinerPlugin.Warn($"Oil batch submission did not complete: well={veinId}. Inspect the site before retrying.");
            return BatchResult.Interrupted;
            // True only while the caller's delegate agrees and the same player, planet, factory
            // and physics are still linked, loaded and active. A null delegate makes it false. Gas
            // planets are excluded.
            bool Current() => current != null && current() && factory != null &&
                physics?.nearColliderLogic != null &&
                GameMain.isRunning && GameMain.localPlanet == planet && player != null &&
                GameMain.mainPlayer == player && player.planetData == planet && player.factory == factory &&
                planet.factory == factory && factory.planet == planet && planet.loaded && planet.factoryLoaded &&
                planet.type != EPlanetType.Gas && planet.physics == physics && planet.aux != null &&
                player.controller?.actionBuild?.model != null;
            // Requires the well to still exist with the same position, group, model and collider,
            // and to snap to the same anchor as when planning began.
            bool VeinReady()
            {
                return Current() && item.ID == 2307 && item.prefabDesc == desc &&
                    TryWell(factory, veinId, product, out VeinData live) &&
                    live.pos.Equals(well.pos) && live.groupIndex == well.groupIndex &&
                    live.modelIndex == well.modelIndex && live.modelId == well.modelId &&
                    live.colliderId == well.colliderId && planet.aux.Snap(live.pos, true).Equals(anchor);
            }
            // With no old miner the anchor must still be empty. When replacing, the same stamped
            // miner must still be there and still retireable.
            bool LiveFootprint()
            {
                if (!VeinReady()) return false;
                Occupancy now = ReadOccupancy(factory, veinId, anchor, out WorldOps.ObjectStamp current);
                return old.Id == 0 ? now == Occupancy.Empty
                    : now == Occupancy.Built && current.Equals(old) && CanRetire(factory, old, veinId, anchor, desc, rules);
            }
            VerifiedSite Evaluate(Quaternion facing, HashSet<int> excluded, out EBuildCondition reason)
            {
                return survey.Evaluate(wellPos, facing, veinId, excluded, null,
                    EVeinType.Oil, 0, out reason, 1, rules.AllowOutsideRange);
            }
            // Runs after the old miner is removed. It refreshes the survey's scene and
            // re-evaluates at the chosen rotation with nothing excluded. It accepts only a site
            // identical in position, rotation and tilt to the planned one, with the old miner
            // still gone.
            bool ConfirmRetired()
            {
                if (!RetiredFootprint()) return false;
                survey.RefreshScene();
                VerifiedSite exactOldFree = Evaluate(rotation, unmasked, out EBuildCondition reason);
                if (ExactPlan(exactOldFree, veinId, anchor, rotation, desc))
                {
                    var p = exactOldFree.Data; var q = plan.Data;
                    if (p.pos.Equals(q.pos) && p.pos2.Equals(q.pos2) && p.rot.Equals(q.rot) &&
                        p.rot2.Equals(q.rot2) && p.tilt.Equals(q.tilt) && RetiredFootprint()) return true;
                }
                AutoMinerPlugin.Trace($"oil batch post-removal check rejected: well={veinId}, native={reason}");
                return false;
            }
            bool RetiredFootprint()
            {
                return VeinReady() &&
                    !WorldOps.TryObject(factory, old.Id, out _) &&
                    ReadOccupancy(factory, veinId, anchor, out _) == Occupancy.Empty;
            }
        }
        catch (Exception e)
        {
            AutoMinerPlugin.Warn($"Oil batch interrupted: well={veinId}; {e}");
            return BatchResult.Interrupted;
        }
    }
    /// <summary>
    /// The well must be an oil vein with the expected product, a finite position, be visible, and
    /// own its registered collider. Otherwise well stays default.
    /// </summary>
    private static bool TryWell(PlanetFactory factory, int veinId, int product, out VeinData well)
    {
        well = default;
        return product > 0 && factory.veinPool != null && WorldOps.TryVein(factory, veinId, out well) &&
            well.type == EVeinType.Oil && well.productId == product && !float.IsInfinity(well.pos.sqrMagnitude) &&
            WorldOps.Visible(factory.planet, well) &&
            OwnsCollider(factory.planet.physics, well.colliderId, EObjectType.Vein, veinId);
    }
    /// <summary>
    /// A collider ID packs the chunk in its high bits and the slot in its low 20 bits. For example,
    /// (1 &lt;&lt; 20) + 1 gives chunk 1, slot 1. Slot 0 and slots at or past the chunk cursor are
    /// rejected.
    /// </summary>
    private static bool OwnsCollider(
        PlanetPhysics physics, int colliderId, EObjectType type, int objectId)
    {
        ColliderContainer[] chunks = physics.colChunks;
        int chunk = colliderId >> 20, local = colliderId & 1048575;
        if (colliderId <= 0 || chunks == null || chunk >= chunks.Length || local <= 0) return false;
        ColliderContainer owner = chunks[chunk];
        if (owner?.colliderPool == null || local >= owner.cursor ||
            local >= owner.colliderPool.Length) return false;
        ref ColliderData c = ref owner.colliderPool[local];
        return c.idType != 0 && c.objType == type && c.objId == objectId;
    }
    internal enum Occupancy { Empty, Built, Pending, Unsafe }
    /// <summary>
    /// Scans pending builds first, then miners, and reports the anchor as Empty, Built (with old
    /// filled in), Pending, or Unsafe for anything ambiguous. old stays default unless the result
    /// is Built.
    /// </summary>
    internal static Occupancy ReadOccupancy(PlanetFactory factory, int veinId,
        Vector3 anchor, out WorldOps.ObjectStamp old)
    {
        old = default;
        PrebuildData[] prebuilds = factory.prebuildPool;
        FactorySystem system = factory.factorySystem;
        MinerComponent[] miners = system?.minerPool;
        // Cursors must lie in 1..Length, or the scans below could read past the arrays.
        if (miners == null || prebuilds == null || factory.entityPool == null ||
            system.minerCursor < 1 || system.minerCursor > miners.Length ||
            factory.prebuildCursor < 1 || factory.prebuildCursor > prebuilds.Length)
            return Occupancy.Unsafe;
        int oilPending = 0;
        for (int index = 1; index < factory.prebuildCursor; index++)
        {
            ref PrebuildData prebuild = ref prebuilds[index];
            // Slots whose id differs from their index are skipped as free; only tool prototypes
            // are examined.
            if (prebuild.id != index || !WorldOps.IsTool(prebuild.protoId)) continue;
            bool references = References(prebuild.parameters, WorldOps.MineralParameterOffset(prebuild.protoId), prebuild.paramCount, veinId);
            if (!references)
            {
                // An item 2307 build sitting on the anchor but not naming this well is treated as
                // unsafe.
                if (prebuild.protoId == 2307 && AtOrigin(prebuild.pos, anchor)) return Occupancy.Unsafe;
                continue;
            }
            // More than one referencing build, or one that is not a clean single-parameter item
            // 2307 build, makes the site unsafe.
            if (++oilPending > 1 || prebuild.protoId != 2307 || prebuild.isDestroyed || prebuild.ruinId != 0 || prebuild.paramCount != 1)
                return Occupancy.Unsafe;
        }
        if (oilPending > 0) return Occupancy.Pending;
        for (int index = 1; index < system.minerCursor; index++)
        {
            ref MinerComponent miner = ref miners[index];
            if (miner.id != index || !References(miner.veins, 0, miner.veinCount, veinId)) continue;
            // Exactly one miner may reference the well. It must take only this vein, belong to a
            // live item 2307 entity that points back to this miner slot, and be an oil miner; a
            // second match is unsafe.
            if (old.Id != 0 || miner.veinCount != 1 || !WorldOps.TryObject(factory, miner.entityId, out WorldOps.ObjectStamp stamp) ||
                stamp.Proto != 2307 || stamp.Miner != index || !WorldOps.TryMiner(factory, stamp, EMinerType.Oil, out _)) return Occupancy.Unsafe;
            old = stamp;
        }
        return old.Id == 0 ? Occupancy.Empty : Occupancy.Built;
    }
    private static bool CanRetire(PlanetFactory factory, WorldOps.ObjectStamp old, int veinId,
        Vector3 anchor, PrefabDesc desc, AutoMiner.Planning.PlacementRules rules)
    {
        // Replacement needs both rule flags, and the old miner must be unmoved at the anchor with
        // a unit rotation. It must still own its collider, mine only this well, insert nowhere and
        // have no entity connections.
        if (!rules.ReplaceExistingMiners || !rules.AllowDistantRemoval || old.Id <= 0 || old.Proto != 2307 || old.Model != desc.modelIndex ||
            !AtOrigin(old.Position, anchor) || !ValidRotation(old.Rotation) ||
            !WorldOps.Still(factory, old) || !OwnsCollider(factory.planet.physics, old.Collider, EObjectType.Entity, old.Id) ||
            !WorldOps.TryMiner(factory, old, EMinerType.Oil, out MinerComponent miner) ||
            miner.veinCount != 1 || miner.veins[0] != veinId || miner.insertTarget != 0 ||
            factory.entityConnPool == null || old.Id >= factory.entityConnPool.Length / 16 ||
            WorldOps.HasConnection(factory, old.Id)) return false;
        FactorySystem system = factory.factorySystem;
        InserterComponent[] inserters = system.inserterPool;
        if (inserters == null || system.inserterCursor < 1 || system.inserterCursor > inserters.Length) return false;
        // Any live inserter that picks from or inserts into the old miner blocks retirement.
        for (int index = 1; index < system.inserterCursor; index++)
        {
            ref InserterComponent inserter = ref inserters[index];
            if (inserter.id == index && (inserter.pickTarget == old.Id || inserter.insertTarget == old.Id)) return false;
        }
        return true;
    }
    private static bool References(int[] parameters, int start, int count, int veinId)
    {
        if (parameters == null) return false;
        int limit = Math.Min(count, parameters.Length);
        // count acts as an end index, not a length from start: start 2 with count 3 checks only
        // index 2. Both are capped at the array length.
        for (int i = start; i < limit; i++) if (parameters[i] == veinId) return true;
        return false;
    }
    /// <summary>
    /// A squared distance of at most 0.000001 means the points are within 0.001 units of each
    /// other.
    /// </summary>
    private static bool AtOrigin(Vector3 point, Vector3 anchor) => (point - anchor).sqrMagnitude <= .000001f;
    private static bool ValidRotation(Quaternion q) =>
        Mathf.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w - 1f) < .001f;
    private static bool ExactPlan(VerifiedSite site, int veinId, Vector3 anchor, Quaternion rotation, PrefabDesc desc)
    {
        if (site == null) return false;
        PrebuildData data = site.Data;
        // The site must be a fresh single-vein build of item 2307 for exactly this well, sitting
        // exactly on the anchor. Its two rotations must be equal and within 0.1 degrees of the
        // requested one.
        return data.protoId == 2307 && data.modelIndex == desc.modelIndex &&
            !data.isDestroyed && data.ruinId == 0 && data.itemRequired == 0 &&
            data.filterId == 0 && data.paramCount == 1 &&
            data.parameters != null && data.parameters.Length > 0 &&
            data.parameters[0] == veinId && site.OreIds.Length == 1 && site.OreIds[0] == veinId &&
            data.pos.Equals(anchor) && data.pos2.Equals(anchor) && data.rot.Equals(data.rot2) &&
            Quaternion.Angle(data.rot, rotation) <= .1f;
    }
}
