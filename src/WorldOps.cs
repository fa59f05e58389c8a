/*
 * Reads and checks factory objects, then replaces old miners with new ones on verified sites.
 * ObjectStamp snapshots an entity (positive id) or a prebuild (negative id), so Still can tell
 * whether anything about it has changed. The CanRetire checks and PreviewRemoval decide which old
 * miners may be removed, along with the belts and inserters attached to them. ApplyReplacement
 * drives BuildBatch.Submit: it takes items or reclaims old miners, dismantles the rest and spawns
 * funded prebuilds. It then adds unfunded ones for any sites left over, re-validating through
 * Fresh and SiteFresh. Instant finishes can be queued as DeferredBuild entries for FinishDeferred.
 */
using System;
using System.Collections.Generic;
using AutoMiner.Planning;
using UnityEngine;

namespace AutoMiner;

internal static class WorldOps
{
    /// <summary>
    /// These serve both as item ids for stock and placement and as proto ids compared against
    /// entity and prebuild protoId.
    /// </summary>
    internal const int Small = 2301, Large = 2316, Oil = 2307;
    internal static bool IsSolidMiner(int id) => id is Small or Large;
    internal static bool IsTool(int id) => IsSolidMiner(id) || id == Oil;
    /// <summary>
    /// Equality covers id, proto, model, collider, miner, model handle, position and rotation. Any
    /// rebuild, move or slot reuse at the same id therefore makes Still fail.
    /// </summary>
    internal readonly struct ObjectStamp : IEquatable<ObjectStamp> {
        internal readonly int Id, Proto, Model, Collider, Miner, ModelHandle;
        internal readonly Vector3 Position; internal readonly Quaternion Rotation;
        internal ObjectStamp(int id, int proto, int model, int collider, int miner, int modelHandle,
                             Vector3 position, Quaternion rotation) {
            Id = id; Proto = proto; Model = model; Collider = collider; Miner = miner; ModelHandle = modelHandle;
            Position = position; Rotation = rotation;
        }
        public bool Equals(ObjectStamp other) => Id == other.Id && Proto == other.Proto && Model == other.Model
            && Collider == other.Collider && Miner == other.Miner && ModelHandle == other.ModelHandle
            && Position.Equals(other.Position) && Rotation.Equals(other.Rotation);
    }

    /// <summary>
    /// Positive ids index entityPool and negative ids index prebuildPool at -id, so prebuild stamps
    /// keep the negative id and have Miner 0. A slot counts only when it lies below the cursor and
    /// pool length, points back to itself and has a proto.
    /// </summary>
    internal static bool TryObject(PlanetFactory f, int id, out ObjectStamp value) {
        value = default;
        if (id > 0) {
            if (id >= f.entityCursor || id >= f.entityPool.Length) return false;
            ref EntityData e = ref f.entityPool[id];
            if (e.id != id || e.protoId <= 0) return false;
            value = new ObjectStamp(id, e.protoId, e.modelIndex, e.colliderId, e.minerId, e.modelId, e.pos, e.rot);
            return true;
        }
        // Zero is rejected here. int.MinValue is excluded because negating it overflows back to a
        // negative index.
        if (id >= 0 || id == int.MinValue) return false;
        int index = -id;
        if (index >= f.prebuildCursor || index >= f.prebuildPool.Length) return false;
        ref PrebuildData p = ref f.prebuildPool[index];
        if (p.id != index || p.protoId <= 0 || p.isDestroyed) return false;
        value = new ObjectStamp(id, p.protoId, p.modelIndex, p.colliderId, 0, p.modelId, p.pos, p.rot);
        return true;
    }
    internal static bool Still(PlanetFactory f, ObjectStamp was) =>
        TryObject(f, was.Id, out var now) && now.Equals(was);
    /// <summary>
    /// Only built entities have miner components. The slot must point back to this entity, have the
    /// requested type, and hold a veinCount within its veins array.
    /// </summary>
    internal static bool TryMiner(PlanetFactory f, ObjectStamp stamp, EMinerType type, out MinerComponent miner) {
        miner = default; var pool = f.factorySystem.minerPool;
        if (stamp.Id <= 0 || stamp.Miner <= 0 || stamp.Miner >= pool.Length) return false;
        miner = pool[stamp.Miner];
        return miner.id == stamp.Miner && miner.entityId == stamp.Id && miner.type == type &&
               miner.veins != null && miner.veinCount > 0 && miner.veinCount <= miner.veins.Length;
    }
    /// <summary>
    /// Example: a Large prebuild with paramCount 2050 reads vein ids from parameters[2048] and
    /// [2049]; other protos read from index 0.
    /// </summary>
    internal static int MineralParameterOffset(int proto) => proto == Large ? 2048 : 0;
    /// <summary>
    /// Adds to result without clearing it. Built miners report veins from their miner component,
    /// while prebuilds report the positive values in their parameters.
    /// </summary>
    internal static void ReadSolidMinerVeins(PlanetFactory f, int objectId, HashSet<int> result) {
        if (!TryObject(f, objectId, out var stamp) || !IsSolidMiner(stamp.Proto)) return;
        if (objectId > 0) {
            if (!TryMiner(f, stamp, EMinerType.Vein, out var miner)) return;
            for (int i = 0; i < miner.veinCount; i++)
                if (miner.veins[i] > 0) result.Add(miner.veins[i]);
            return;
        }
        // objectId is negative here and TryObject has already bounds-checked -objectId.
        var plan = f.prebuildPool[-objectId];
        if (plan.parameters == null) return;
        for (int i = MineralParameterOffset(stamp.Proto); i < plan.paramCount && i < plan.parameters.Length; i++)
            if (plan.parameters[i] > 0) result.Add(plan.parameters[i]);
    }
    internal static bool TryVein(PlanetFactory f, int id, out VeinData result) {
        result = default;
        if (id <= 0 || id >= f.veinCursor || id >= f.veinPool.Length) return false;
        result = f.veinPool[id];
        // Rejects freed or exhausted veins, veins at the origin, and veins with no collider or no
        // type.
        return result.id == id && result.amount > 0 && result.pos.sqrMagnitude > 1f &&
               result.colliderId > 0 && result.type != EVeinType.None;
    }
    /// <summary>
    /// A vein counts as visible when its distance from the planet center is at most 40 below
    /// realRadius.
    /// </summary>
    internal static bool Visible(PlanetData p, VeinData v) => v.pos.magnitude >= p.realRadius - 40f;
    internal static bool InReach(Player p, Vector3 point) =>
        (point - p.position).sqrMagnitude <= p.mecha.buildArea * p.mecha.buildArea;
    /// <summary>
    /// The in-reach result is passed only when out-of-range placement is not allowed; otherwise
    /// false goes in its place.
    /// </summary>
    internal static bool CanQueue(Player p, Vector3 point, bool allowOutsideRange) =>
        CursorSite.HasPoint(point) && PlacementRules.CanQueue(!allowOutsideRange && InReach(p, point),
                                                              allowOutsideRange, NativeReach.Available);
    /// <summary>
    /// Counts the stack held in hand as well as the package when it is the same item.
    /// </summary>
    internal static int Stock(Player p, int proto) =>
        p.package.GetItemCount(proto) + (p.inhandItemId == proto ? p.inhandItemCount : 0);
    internal static bool HasConnection(PlanetFactory f, int id) {
        // Each object has 16 connection slots; any slot with a non-zero partner counts as a
        // connection.
        for (int i = 0; i < 16; i++) {
            f.ReadObjectConn(id, i, out _, out int other, out _);
            if (other != 0) return true;
        }
        return false;
    }
    /// <summary>
    /// A well counts as taken by any live miner listing it among its veins, or by any oil prebuild
    /// whose first parameter is the well id. Miner slots whose entity no longer points back to them
    /// are skipped, and so is exceptEntity, so an extractor being replaced can ignore itself.
    /// </summary>
    internal static bool OilOccupied(PlanetFactory f, VeinData well, int exceptEntity = 0) {
        var system = f.factorySystem;
        var pool = system?.minerPool;
        if (pool != null) {
            for (int i = 1; i < system.minerCursor && i < pool.Length; i++) {
                ref MinerComponent m = ref pool[i];
                if (m.id != i || m.entityId == exceptEntity || m.veins == null || !TryObject(f, m.entityId, out var stamp) || stamp.Miner != i) continue;
                for (int j = 0; j < m.veinCount && j < m.veins.Length; j++)
                    if (m.veins[j] == well.id) return true;
            }
        }
        for (int i = 1; i < f.prebuildCursor && i < f.prebuildPool.Length; i++) {
            ref PrebuildData p = ref f.prebuildPool[i];
            if (p.id == i && p.protoId == Oil && p.paramCount > 0 && p.parameters != null &&
                p.parameters.Length > 0 && p.parameters[0] == well.id) return true;
        }
        return false;
    }
    /// <summary>
    /// Returns null when removal must not proceed, and an empty list for no roots. In distant mode
    /// the result is just the roots, each unique and isolated. Otherwise each root must be a
    /// retireable miner in reach with no foreign attachments. The dismantle tool then expands each
    /// root into the objects removed with it, deduplicated across roots and capped at 96.
    /// </summary>
    internal static List<ObjectStamp> PreviewRemoval(Player player, PlanetFactory factory,
                                                     List<ObjectStamp> roots, bool allowDistantRemoval = false) {
        var result = new List<ObjectStamp>();
        if (roots.Count == 0) return result;
        if (allowDistantRemoval) {
            var ids = new HashSet<int>();
            foreach (var root in roots) {
                if (!ids.Add(root.Id) || !CanRetireIsolated(factory, root)) return null;
                result.Add(root);
            }
            return result;
        }
        var collected = new HashSet<int>();
        var rootIds = new HashSet<int>();
        foreach (var root in roots) {
            rootIds.Add(root.Id);
            if (!CanRetireMiner(factory, root) || !InReach(player, root.Position)) return null;
        }
        foreach (var root in roots)
            if (HasForeignFacility(factory, root.Id, rootIds)) return null;
        var tool = new BuildTool_Dismantle();
        tool._Init(GameMain.data);
        tool.planet = factory.planet;
        tool.factory = factory;
        try {
            foreach (var root in roots) {
                var item = LDB.items.Select(root.Proto);
                var model = LDB.models.Select(root.Model)?.prefabDesc;
                // The model must be a vein miner, and it must be a vein collector exactly when the
                // proto is Large.
                if (item == null || model == null || !model.veinMiner || model.isVeinCollector != (root.Proto == Large)) return null;
                tool.buildPreviews.Clear();
                tool.buildPreviews.Add(new BuildPreview { objId = root.Id, item = item, desc = model, condition = EBuildCondition.Ok });
                tool.DetermineMorePreviews();
                if (tool.buildPreviews.Count > 96) return null;
                foreach (var preview in tool.buildPreviews) {
                    int id = preview.objId;
                    if (!collected.Add(id)) continue;
                    if (result.Count >= 96 || !TryObject(factory, id, out var stamp) || !InReach(player, stamp.Position)) return null;
                    var desc = LDB.models.Select(stamp.Model)?.prefabDesc;
                    // Anything pulled in besides the roots must be a belt or inserter, and must
                    // not itself lead to a foreign facility.
                    if (desc == null || (!rootIds.Contains(id) && !desc.isBelt && !desc.isInserter)) return null;
                    if (!rootIds.Contains(id) && HasForeignFacility(factory, id, rootIds)) return null;
                    result.Add(stamp);
                }
            }
        } finally { tool._Free(); }
        return result;
    }
    /// <summary>
    /// A Small miner must not belong to a station. A Large one must own its station, which must be
    /// a vein-collector station that is neither stellar nor a collector. It must have no drones or
    /// ships out, and non-empty storage with no pending local or remote orders.
    /// </summary>
    internal static bool CanRetireMiner(PlanetFactory factory, ObjectStamp root) {
        if (!IsSolidMiner(root.Proto) || !Still(factory, root) || !TryMiner(factory, root, EMinerType.Vein, out var miner)) return false;
        int stationId = factory.entityPool[root.Id].stationId;
        if (root.Proto == Small) return stationId == 0;
        var transport = factory.transport;
        var stations = transport?.stationPool;
        if (stations == null || stationId <= 0 || stationId >= transport.stationCursor || stationId >= stations.Length) return false;
        var station = stations[stationId];
        if (station == null || station.id != stationId || station.entityId != root.Id || station.minerId != root.Miner ||
            !station.isVeinCollector || station.isStellar || station.isCollector || station.workDroneCount != 0 || station.workShipCount != 0 ||
            station.storage == null || station.storage.Length == 0)
            return false;
        foreach (var store in station.storage)
            if (store.localOrder != 0 || store.remoteOrder != 0) return false;
        return true;
    }
    /// <summary>
    /// Isolated means: built, a tool proto, unchanged since stamped, and covered by the
    /// 16-slots-per-object connection pool with every slot empty. On top of that it needs no insert
    /// target, no belts on a Large station's slots, and no live inserter that picks from it or
    /// inserts into it.
    /// </summary>
    internal static bool CanRetireIsolated(PlanetFactory factory, ObjectStamp root) {
        if (root.Id <= 0 || !IsTool(root.Proto) || !Still(factory, root) || factory.entityConnPool == null ||
            root.Id >= factory.entityConnPool.Length / 16 || HasConnection(factory, root.Id)) return false;
        var type = root.Proto == Oil ? EMinerType.Oil : EMinerType.Vein;
        if (root.Proto != Oil && !CanRetireMiner(factory, root)) return false;
        if (!TryMiner(factory, root, type, out var miner) || miner.insertTarget != 0) return false;
        if (root.Proto == Large) {
            var slots = factory.transport.stationPool[factory.entityPool[root.Id].stationId].slots;
            if (slots == null) return false;
            foreach (var slot in slots)
                if (slot.beltId != 0) return false;
        }
        var system = factory.factorySystem;
        var inserters = system.inserterPool;
        if (inserters == null || system.inserterCursor < 1 || system.inserterCursor > inserters.Length) return false;
        for (int i = 1; i < system.inserterCursor; i++) {
            ref var ins = ref inserters[i];
            if (ins.id != i) continue;
            if (ins.pickTarget == root.Id || ins.insertTarget == root.Id) return false;
        }
        return true;
    }
    /// <summary>
    /// Only built entities (positive ids) of the given tool proto are counted; any other proto
    /// gives 0.
    /// </summary>
    internal static int CountMatchingBodies(IReadOnlyList<ObjectStamp> roots, int proto) {
        if (!IsTool(proto)) return 0;
        int result = 0;
        foreach (var root in roots)
            if (root.Id > 0 && root.Proto == proto) result++;
        return result;
    }
    /// <summary>
    /// A connection to anything outside roots is foreign when it no longer resolves or is neither a
    /// belt nor an inserter.
    /// </summary>
    private static bool HasForeignFacility(PlanetFactory f, int id, HashSet<int> roots) {
        for (int i = 0; i < 16; i++) {
            f.ReadObjectConn(id, i, out _, out int other, out _);
            if (other == 0 || roots.Contains(other)) continue;
            if (!TryObject(f, other, out var stamp)) return true;
            var desc = LDB.models.Select(stamp.Model)?.prefabDesc;
            if (desc == null || (!desc.isBelt && !desc.isInserter)) return true;
        }
        return false;
    }
    /// <summary>
    /// The comparison depends on order, so a preview that finds the same objects in a different
    /// order does not match. A null second list means the preview failed.
    /// </summary>
    internal static bool SameRemoval(List<ObjectStamp> first, List<ObjectStamp> second) {
        if (second == null || first.Count != second.Count) return false;
        for (int i = 0; i < first.Count; i++)
            if (!first[i].Equals(second[i])) return false;
        return true;
    }
    internal static HashSet<int> ObjectIds(List<ObjectStamp> list) {
        var result = new HashSet<int>();
        foreach (var stamp in list) result.Add(stamp.Id);
        return result;
    }
    /// <summary>
    /// Returns how many sites were handled, counting from the first. With roots, callbacks are
    /// required, and the item must be a solid miner or a single oil root in distant mode. Distant
    /// mode also needs one removal per root.
    /// </summary>
    internal static int ApplyReplacement(Player player, PlanetFactory f, List<ObjectStamp> roots,
                                         List<ObjectStamp> removals, List<VerifiedSite> sites,
                                         int item, PlacementRules rules, Func<bool> stillRequested = null,
                                         Func<bool> checkClearedSite = null,
                                         List<DeferredBuild> deferFinish = null) {
        if (!rules.AcceptsRemoval(roots.Count, removals.Count) ||
            (roots.Count != 0 && (stillRequested == null || checkClearedSite == null)) ||
            (roots.Count != 0 && !IsSolidMiner(item) &&
             (item != Oil || !rules.AllowDistantRemoval || roots.Count != 1)) ||
            (rules.AllowDistantRemoval && roots.Count != removals.Count)) return 0;
        var proto = LDB.items.Select(item);
        if (sites.Count == 0 || proto == null || !proto.IsEntity || !proto.CanBuild || !Fresh())
            return 0;
        bool oil = item == Oil && roots.Count == 1;
        // Replacing an oil extractor needs exactly one site over exactly one well.
        if (oil && (sites.Count != 1 || sites[0].OreIds.Length != 1)) return 0;
        int have = Stock(player, item);
        // Old miners are reclaimed only to cover missing stock. Example: 5 sites, 2 in stock and 4
        // matching roots gives reclaimed min(3, 4) = 3 and possible min(5, 5) = 5. With 10 in
        // stock, reclaimed is 0. Oil reclaims at most its single root.
        int reclaimed = oil ? Math.Min(1, CountMatchingBodies(roots, item))
                            : Math.Min(Math.Max(0, sites.Count - have), CountMatchingBodies(roots, item));
        int possible = Math.Min(sites.Count, have + reclaimed);
        if (reclaimed > CountMatchingBodies(roots, item)) return 0;
        var reusable = new List<ObjectStamp>(reclaimed);
        var retired = new HashSet<int>();
        // The first reclaimed matching roots are reused. A duplicate id aborts, and retired keeps
        // them out of the later dismantle pass, since ConsumeBuiltAsset removes them first.
        foreach (var root in roots) {
            if (reusable.Count == reclaimed) break;
            if (root.Proto != item || root.Id <= 0) continue;
            if (!retired.Add(root.Id)) return 0;
            reusable.Add(root);
        }
        // Submit takes items for the funded sites and re-checks that the removal preview is
        // unchanged. It then consumes the reused roots, dismantles the remaining removals and
        // places one prebuild per site, returning unused items to the package.
        int created = BuildBatch.Submit(possible, Math.Min(reclaimed, possible),
            () => (TakeOne(player, item, out int inc), inc),
            () => Fresh() && (roots.Count == 0 ||
                SameRemoval(removals, PreviewRemoval(player, f, roots, rules.AllowDistantRemoval))),
            index => ConsumeBuiltAsset(player, f, reusable[index], rules.AllowDistantRemoval),
            roots.Count == 0 ? null : (Func<bool>)(() => {
                foreach (var query in removals)
                    if (!retired.Contains(query.Id) && ((rules.AllowDistantRemoval ? !CanRetireIsolated(f, query)
                            : (IsSolidMiner(query.Proto) && !CanRetireMiner(f, query))) ||
                        !Dismantle(player, f, query, rules.AllowDistantRemoval))) return false;
                // Colliders are refreshed after all dismantles and before checkClearedSite, so
                // that check runs against the updated physics state.
                f.planet.physics.RefreshColliders();
                return checkClearedSite?.Invoke() != false;
            }),
            index => {
                var site = sites[index];
                // oldOil is 0 because by this point the old extractor has been consumed or
                // dismantled.
                if (GameMain.localPlanet?.factory != f || player.factory != f || !SiteFresh(site, 0))
                    return BuildBatch.Result.Rejected;
                var data = site.Data;
                int id = SpawnPrebuild(f, data);
                if (id <= 0) return BuildBatch.Result.Rejected;
                // A spawned prebuild that does not match its plan is reported as Uncertain, so its
                // item is not returned and the batch stops.
                if (!MatchesPrebuild(f, id, data)) return BuildBatch.Result.Uncertain;
                // Finishes right away, or queues the finish when a deferral list is given.
                if (CheatEnablerCompat.InstantBuild) {
                    if (deferFinish != null) deferFinish.Add(new DeferredBuild(id, data, false));
                    else Finalize(player, f, id);
                }
                return BuildBatch.Result.Created;
            },
            inc => player.TryAddItemToPackage(item, 1, inc, true, 0, false));
        // Stops here if the funded stage fell short or already covered every site.
        if (created != possible || possible == sites.Count) return created;
        for (int index = possible; index < sites.Count; index++) {
            // Returns the number of sites handled so far. Old miners removed by the funded stage are
            // no longer checked.
            if (!Fresh(possible > 0)) return index;
            // The remaining sites are spawned as unfunded prebuilds that still need one item.
            var data = sites[index].Data; data.itemRequired = 1;
            int id = SpawnPrebuild(f, data);
            if (id <= 0 || !MatchesPrebuild(f, id, data, true)) return index;
            // In architect mode the unfunded prebuild is marked as needing nothing, then finished.
            // Deferred entries carry Free so FinishDeferred does the same.
            if (CheatEnablerCompat.ArchitectMode) {
                if (deferFinish != null) deferFinish.Add(new DeferredBuild(id, data, true));
                else { f.prebuildPool[id].itemRequired = 0; Finalize(player, f, id); }
            }
        }
        return sites.Count;
        // Re-validates planet, player, request, roots and removals not yet removed, and every site
        // before each stage.
        bool Fresh(bool removed = false) {
            if (GameMain.localPlanet?.factory != f || player.factory != f ||
                (stillRequested != null && !stillRequested())) return false;
            if (!removed) {
                foreach (var query in roots)
                    if (rules.AllowDistantRemoval ? (query.Proto == Oil) != (item == Oil) || !CanRetireIsolated(f, query) : !CanRetireMiner(f, query)) return false;
                foreach (var query in removals)
                    if (!Still(f, query) || (!rules.AllowDistantRemoval && !InReach(player, query.Position))) return false;
            }
            foreach (var query in sites)
                if (!SiteFresh(query, item == Oil && roots.Count == 1 ? roots[0].Id : 0)) return false;
            return true;
        }
        bool SiteFresh(VerifiedSite site, int oldOil) {
            // Each site must still describe this item with no item required, enough ores for the
            // rules, and a queueable position.
            if (site.Data.protoId != item || site.Data.itemRequired != 0 || site.Data.isDestroyed ||
                site.OreIds.Length < rules.MinimumFor(item == Small) || !CanQueue(player, site.Data.pos, rules.AllowOutsideRange)) return false;
            if (oldOil != 0) {
                // The old extractor must still sit on exactly this site's single well.
                if (!TryMiner(f, roots[0], EMinerType.Oil, out var oldMiner) || oldMiner.veinCount != 1 ||
                    site.OreIds.Length != 1 || oldMiner.veins[0] != site.OreIds[0]) return false;
            }
            foreach (int id in site.OreIds) {
                if (!TryVein(f, id, out var ore) || !Visible(f.planet, ore) ||
                    (site.Data.filterId != 0 && ore.productId != site.Data.filterId) ||
                    (item == Oil && (ore.type != EVeinType.Oil || OilOccupied(f, ore, oldOil)))) return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Stops once the planet, main player or player's factory changes, and skips entries whose
    /// prebuild no longer matches. Free entries are expected with one item required, which is
    /// cleared before finishing.
    /// </summary>
    internal static void FinishDeferred(Player player, PlanetFactory factory, List<DeferredBuild> queued) {
        if (queued == null || queued.Count == 0) return;
        int completed = 0;
        foreach (var item in queued) {
            if (GameMain.localPlanet?.factory != factory || GameMain.mainPlayer != player || player.factory != factory) break;
            if (!MatchesPrebuild(factory, item.Id, item.Plan, item.Free)) {
                AutoMinerPlugin.Note($"deferred miner skipped: prebuild={item.Id}, state changed");
                continue;
            }
            if (item.Free) factory.prebuildPool[item.Id].itemRequired = 0;
            Finalize(player, factory, item.Id);
            completed++;
        }
        AutoMinerPlugin.Note($"small miner deferred build: queued={queued.Count}, finalized={completed}");
    }
    /// <summary>
    /// The two flags are true only when the planet's factory is loaded.
    /// </summary>
    private static void Finalize(Player player, PlanetFactory f, int id) {
        if (f.planet.factoryLoaded) f.BuildFinally(player, id, true, true);
        else f.BuildFinally(player, id, false, false);
    }
    /// <summary>
    /// The in-hand stack is used first. Otherwise one item is taken from the package tail, and
    /// success means the count stayed 1.
    /// </summary>
    private static bool TakeOne(Player player, int item, out int inc) {
        if (player.inhandItemId == item && player.inhandItemCount > 0) { player.UseHandItems(1, out inc); return true; }
        int count = 1; player.package.TakeTailItems(ref item, ref count, out inc, false); return count == 1;
    }
    internal readonly struct DeferredBuild {
        internal readonly int Id; internal readonly PrebuildData Plan; internal readonly bool Free;
        internal DeferredBuild(int id, PrebuildData plan, bool free) { Id = id; Plan = plan; this.Free = free; }
    }
    /// <summary>
    /// Removes the old object outright and succeeds only if its id no longer resolves. In
    /// non-distant mode an oil root only needs to be unchanged, while solid miners must pass
    /// CanRetireMiner.
    /// </summary>
    internal static bool ConsumeBuiltAsset(Player player, PlanetFactory f, ObjectStamp old,
                                           bool allowDistantRemoval = false) {
        if (old.Id <= 0 || (GameMain.localPlanet?.factory != f || (!allowDistantRemoval && !InReach(player, old.Position)))) return false;
        if (allowDistantRemoval ? !CanRetireIsolated(f, old)
            : old.Proto == Oil ? !Still(f, old) : !CanRetireMiner(f, old)) return false;
        int item = old.Proto; f.DismantleFinally(player, old.Id, ref item);
        return !TryObject(f, old.Id, out _);
    }
    internal static int SpawnPrebuild(PlanetFactory f, PrebuildData data) {
        // The parameters array is cloned so the new prebuild does not share it with the caller's
        // plan.
        if (data.parameters != null) data.parameters = (int[])data.parameters.Clone();
        return f.AddPrebuildDataWithComponents(data);
    }
    /// <summary>
    /// Compares placement, filter and the first paramCount parameters. allowUnfunded chooses
    /// whether the prebuild should need 1 item or 0.
    /// </summary>
    internal static bool MatchesPrebuild(PlanetFactory f, int id, PrebuildData plan, bool allowUnfunded = false) {
        if (id <= 0 || id >= f.prebuildCursor || id >= f.prebuildPool.Length) return false;
        ref PrebuildData p = ref f.prebuildPool[id];
        if (p.id != id || p.isDestroyed || p.itemRequired != (allowUnfunded ? 1 : 0) || p.protoId != plan.protoId ||
            p.modelIndex != plan.modelIndex || !p.pos.Equals(plan.pos) || !p.rot.Equals(plan.rot) ||
            !p.pos2.Equals(plan.pos2) || !p.rot2.Equals(plan.rot2) || !p.tilt.Equals(plan.tilt) ||
            p.filterId != plan.filterId || p.paramCount != plan.paramCount) return false;
        if (plan.paramCount == 0) return true;
        if (p.parameters == null || plan.parameters == null || p.parameters.Length < p.paramCount ||
            plan.parameters.Length < plan.paramCount) return false;
        for (int i = 0; i < plan.paramCount; i++)
            if (p.parameters[i] != plan.parameters[i]) return false;
        return true;
    }
    /// <summary>
    /// Dismantles through the player's build action, which must point at this factory, as must its
    /// none tool. Success also requires that the object id no longer resolves.
    /// </summary>
    internal static bool Dismantle(Player player, PlanetFactory f, ObjectStamp old, bool allowDistantRemoval = false) {
        var action = player.controller.actionBuild; action.SetFactoryReferences();
        if (action.factory != f || !Still(f, old) || (!allowDistantRemoval && !InReach(player, old.Position))) return false;
        action.noneTool.SetFactoryReferences();
        return action.noneTool.factory == f && action.DoDismantleObject(old.Id) && !TryObject(f, old.Id, out _);
    }
}
