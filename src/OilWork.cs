/*
 * Places and rotates objects of proto 2307 on oil seeps, reporting every outcome through
 * AutoMinerPlugin notifications. Place picks a seep from the cursor preview, the raycast hit or
 * the nearest visible oil vein. It surveys that seep with NativeSurvey, lays foundation and
 * surveys again when the site needs ground, then queues the site through
 * WorldOps.ApplyReplacement. Turn turns an entity or prebuild 90 degrees about its own up axis. A
 * prebuild is re-posed in place by RotatePending, while a built entity is consumed, respawned as a
 * prebuild and finished at once with BuildFinally. Object ids follow one sign rule: positive for
 * entities, negative for prebuild slots, zero for none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AutoMiner
{
    internal static class OilWork
    {
        internal static void Place(Player player, PlanetData planet, BuildTool_Click click, ItemProto item,
            PrefabDesc desc, AutoMiner.Planning.PlacementRules rules, Vector3 aim, float heading, CursorSite cursor)
        {
            PlanetFactory factory = planet.factory;
            var raycast = player.controller.cmd.raycast;
            // Stops before any seep lookup when the ray already hits an entity or prebuild of
            // proto 2307.
            if (raycast != null && (raycast.castEntity.protoId == 2307 || raycast.castPrebuild.protoId == 2307))
            { AutoMinerPlugin.Notify("这个油井已有萃取站或待建造对象。", "This seep already has an extractor or a pending extractor."); return; }
            // The cursor preview pins a well only when it covers exactly one native node.
            // Otherwise cursorWell is 0, which cannot equal a seep that passes the id check below.
            int cursorWell = cursor != null && cursor.NativeNodes.Length == 1 ? cursor.NativeNodes[0] : 0;
            VeinData seep;
            if (!OilVein(factory, planet, cursorWell, out seep) && !OilVein(factory, planet, raycast != null ? raycast.castVein.id : 0, out seep))
            {
                // Nothing is clicked, so choose the nearest visible seep in front of the cursor.
                seep = default(VeinData);
                Vector3 forward = aim;
                // best is a squared distance, so only seeps within 5 units of the anchor point
                // qualify.
                float best = 25f;
                // An aim of length 1 or less counts as no aim, so seep keeps its default id of 0
                // and the check below rejects it.
                if (forward.sqrMagnitude > 1f)
                {
                    // The aim and each vein are both projected onto the sphere of radius
                    // realRadius, so height differences do not affect the distance.
                    Vector3 anchor = forward.normalized * planet.realRadius;
                    // Slot 0 is skipped, and the loop stops at veinCursor or the pool length,
                    // whichever comes first.
                    for (int i = 1; i < factory.veinCursor && i < factory.veinPool.Length; i++)
                        if (OilVein(factory, planet, i, out VeinData vein))
                        {
                            float d = (vein.pos.normalized * planet.realRadius - anchor).sqrMagnitude;
                            if (d < best) { best = d; seep = vein; }
                        }
                }
            }
            if (seep.id <= 0 || !WorldOps.Visible(planet, seep))
            { AutoMinerPlugin.Notify("请将光标对准原油井。", "Point at an oil seep."); return; }
            if (WorldOps.OilOccupied(factory, seep, 0))
            { AutoMinerPlugin.Notify("这个油井已有萃取站或待建造对象。", "This seep already has an extractor or a pending extractor."); return; }
            // Rounds the heading to the nearest multiple of 90: 134 gives 90 and 136 gives 180.
            float snapped = Mathf.Round(heading / 90f) * 90f;
            HashSet<int> nearVeins = new HashSet<int>();
            Vector3 survey = planet.aux.Snap(seep.pos, true);
            // Keeps the preview's own rotation only when this seep is the well the preview pinned.
            // Any other seep gets a rotation built from the snapped position and the snapped
            // heading.
            Quaternion rotation = seep.id == cursorWell ? cursor.Pose.Rotation : Maths.SphericalRotation(survey, snapped);
            NativeSurvey native = new NativeSurvey(player, planet, item, desc, click, new Bounds(survey, Vector3.zero));
            try
            {
                // nearVeins is passed as an empty set. The foundation flag comes from
                // AutoMinerPlugin.FoundationEnabled only on this first survey.
                VerifiedSite site = native.Evaluate(new SurveyPose(seep.pos, rotation), seep.id, nearVeins, null,
                    EVeinType.Oil, 0, out EBuildCondition condition, 1, rules.AllowOutsideRange, default(Vector3), AutoMinerPlugin.FoundationEnabled);
                // Lay foundation here when the site needs ground, then survey again.
                if (site != null && native.LastNeedsGround)
                {
                    int brush = FoundationWork.BrushFor(desc);
                    FoundationWork.Estimate(player, planet, survey, brush, out _, out _);
                    bool laid = FoundationWork.TryLay(player, planet, survey, brush, out string fail);
                    // A failed first attempt is retried only when brush is below 10. For example,
                    // brush 7 retries at 9 and brush 9 retries at 10.
                    if (!laid && brush < 10)
                        // Retry with a larger brush, capped at 10.
                        laid = FoundationWork.TryLay(player, planet, survey, Mathf.Min(10, brush + 2), out fail);
                    if (!laid)
                    {
                        AutoMinerPlugin.Note(string.Format("oil foundation not laid: well={0}, brush={1}, reason={2}, cells={3}, sand={4}",
                            seep.id, brush, fail, FoundationWork.LastCells, FoundationWork.LastSand));
                        // fail picks the message. "sand" compares the soil needed with
                        // player.sandCount, "items" compares the foundation cells needed with the
                        // stock, and any other reason gives a generic message.
                        AutoMinerPlugin.Notify(fail == "sand" ? string.Format("沙土不足：这个油井需要 {0}，当前 {1}。补土后再试。", FoundationWork.LastSand, player.sandCount) : fail == "items" ? string.Format("地基不足：这个油井需要 {0}，当前 {1}。补地基后再试。", FoundationWork.LastCells, FoundationWork.Stock(player)) : "缺少地基或沙土，未铺设萃取站。", fail == "sand" ? string.Format("Not enough soil: this seep needs {0}, you have {1}.", FoundationWork.LastSand, player.sandCount) : fail == "items" ? string.Format("Not enough foundation items: this seep needs {0}, you have {1}.", FoundationWork.LastCells, FoundationWork.Stock(player)) : "Foundation items or soil are insufficient. The extractor was not placed.");
                        return;
                    }
                    // After the scene refresh, the second survey uses the vein position read back
                    // from veinPool and passes false as the foundation flag.
                    native.RefreshScene();
                    Vector3 leveled = factory.veinPool[seep.id].pos;
                    AutoMinerPlugin.Note(string.Format("oil foundation laid: well={0}, pos={1}", seep.id, leveled));
                    site = native.Evaluate(new SurveyPose(leveled, rotation), seep.id, nearVeins, null,
                        EVeinType.Oil, 0, out condition, 1, rules.AllowOutsideRange, default(Vector3), false);
                }
                // Occupancy is checked again against the current pool entry. A non-null site can
                // only reach this branch by failing that check, which is why it gets the
                // already-occupied message.
                if (site == null || WorldOps.OilOccupied(factory, factory.veinPool[seep.id], 0))
                { string reason = string.Format("oil placement rejected: planet={0}, well={1}, previewWell={2}, native={3}, result={4}, remote={5}, distance={6:F1}", planet.id, seep.id, cursorWell, condition, native.LastRejection, rules.AllowOutsideRange && NativeReach.Available, (survey - player.position).magnitude); AutoMinerPlugin.Note(reason);
                    if (site != null) AutoMinerPlugin.Notify("这个油井已有萃取站或待建造对象。", "This seep already has an extractor or a pending extractor.");
                    else if (native.LastRejection == NativeSurvey.Rejection.Range && !rules.AllowOutsideRange)
                        AutoMinerPlugin.Notify("这个油井超出机甲建造范围，且单点远距铺设已关闭。", "This seep is outside mecha build range, and remote single-site placement is disabled.");
                    else if (native.LastRejection == NativeSurvey.Rejection.NativeCondition && condition != EBuildCondition.Ok)
                    { string text = BuildPreview.GetConditionText(condition); AutoMinerPlugin.Notify("这个油井无法铺设：" + text, "Could not place at this seep: " + text); }
                    else AutoMinerPlugin.Notify("未能确认这口油井的合法建造位置。", "No valid extractor site was confirmed for this seep.");
                    return;
                }
                // Passes two empty stamp lists and the one verified site. Any count other than
                // exactly 1 is treated as failure.
                if (WorldOps.ApplyReplacement(player, factory, new List<WorldOps.ObjectStamp>(), new List<WorldOps.ObjectStamp>(),
                    new List<VerifiedSite> { site }, 2307, rules) != 1)
                { AutoMinerPlugin.Notify("未能安排原油萃取站，请检查库存和现场。", "The extractor could not be queued. Check your inventory and the site."); return; }
                // A queued site beyond mecha reach still counts as success; only the message
                // changes.
                if (!WorldOps.InReach(player, site.Data.pos))
                { AutoMinerPlugin.Notify("已放置范围外的原油萃取站绿模，等待无人机建造。", "Funded Oil Extractor queued beyond mecha range; awaiting construction drones."); return; }
                AutoMinerPlugin.Notify("已安排原油萃取站建造。", "Oil Extractor queued for construction.");
            }
            finally { native?.Dispose(); }
        }

        /// <summary>
        /// Applies the sign rule to the hovered object. A positive entity wins; otherwise a ghost
        /// of proto 2307 is returned negated, so entity 0 with ghost 12 gives -12. A positive
        /// entity of another proto returns 0 without looking at the ghost.
        /// </summary>
        internal static int HoveredObject(int entity, int entityProto, int ghost, int ghostProto)
        {
            if (entity <= 0) return ghost > 0 && ghostProto == 2307 ? -ghost : 0;
            return entityProto == 2307 ? entity : 0;
        }

        /// <summary>
        /// Returns the well id that a prebuild stores as its only parameter. Any other paramCount,
        /// or a null or empty array, gives 0.
        /// </summary>
        internal static int PendingWell(PrebuildData ghost)
        {
            int[] p = ghost.paramCount == 1 ? ghost.parameters : null;
            return p != null && p.Length > 0 ? p[0] : 0;
        }

        /// <summary>
        /// Rotates only when a survey confirms the new pose at the same position. It refuses
        /// connected, unreachable or hidden targets and changes nothing in those cases.
        /// </summary>
        internal static void Turn(Player player, PlanetData planet, int id)
        {
            PlanetFactory factory = planet.factory;
            WorldOps.ObjectStamp extractor;
            if (!WorldOps.TryObject(factory, id, out extractor) || extractor.Proto != 2307) return;
            bool pending = id < 0;
            MinerComponent m = default(MinerComponent);
            // For a prebuild the well comes from its parameter, and m stays default, so its
            // insertTarget is 0. For an entity the well comes from its oil miner, and only when
            // the miner covers exactly one vein.
            int well = pending ? PendingWell(factory.prebuildPool[-id]) : WorldOps.TryMiner(factory, extractor, EMinerType.Oil, out m) && m.veinCount == 1 ? m.veins[0] : 0;
            if (m.insertTarget != 0 || WorldOps.HasConnection(factory, id))
            { AutoMinerPlugin.Notify("萃取站仍有连接，请先拆除相连的传送带或分拣器。", "Disconnect the extractor's belt or sorter before rotating it."); return; }
            VeinData vein;
            if (!WorldOps.TryVein(factory, well, out vein) || vein.type != EVeinType.Oil || !WorldOps.Visible(planet, vein) || !WorldOps.InReach(player, extractor.Position))
            { AutoMinerPlugin.Trace(string.Format("oil rotation: unavailable target={0}, well={1}, inRange={2}", id, well, WorldOps.InReach(player, extractor.Position))); AutoMinerPlugin.Notify("萃取站或原油井不可用，或超出建造范围。", "The extractor or its seep is unavailable or out of build range."); return; }
            ItemProto extractorProto = LDB.items.Select(extractor.Proto);
            PrefabDesc desc = LDB.models.Select(extractor.Model)?.prefabDesc;
            if (extractorProto == null || desc == null || !desc.oilMiner) return;
            // Multiplying on the right turns about the extractor's own up axis, not the world's.
            Quaternion desired = extractor.Rotation * Quaternion.AngleAxis(90f, Vector3.up);
            // The object's own id is ignored so it does not block the survey of its new pose.
            HashSet<int> ignored = new HashSet<int> { id };
            BuildTool_Click click = player.controller.actionBuild.activeTool as BuildTool_Click;
            using (NativeSurvey native = new NativeSurvey(player, planet, extractorProto, desc, click,
                new Bounds(extractor.Position, Vector3.zero)))
            {
                VerifiedSite site = native.Evaluate(vein.pos, desired, vein.id, ignored, null, EVeinType.Oil, 0, out var nativeCondition, 1, false);
                // Also rejects a site that moved more than 0.001 units (squared 1e-6) or turned
                // more than 0.1 degrees from desired. It then rechecks that the object, its
                // connections and its well are unchanged since the first read; for entities this
                // re-reads m.
                if (site == null || (site.Data.pos - extractor.Position).sqrMagnitude > 1e-6f || Quaternion.Angle(site.Data.rot, desired) > .1f
                    || !WorldOps.Still(factory, extractor) || WorldOps.HasConnection(factory, id)
                    || (pending ? PendingWell(factory.prebuildPool[-id]) != vein.id
                        : !WorldOps.TryMiner(factory, extractor, EMinerType.Oil, out m) || m.insertTarget != 0 || m.veinCount != 1 || m.veins[0] != vein.id))
                { AutoMinerPlugin.Trace(string.Format("oil rotation rejected: target={0}, well={1}, native={2}", id, vein.id, nativeCondition)); AutoMinerPlugin.Notify("旋转后的朝向不满足原版建造条件，原萃取站未改动。", "The new orientation cannot be built here. The extractor was left unchanged."); return; }
                if (pending)
                {
                    bool ok = RotatePending(factory, extractor, desc, desired);
                    if (ok) { AutoMinerPlugin.Note(string.Format("oil rotation: prebuild={0}, well={1}, funded={2}", -id, vein.id, factory.prebuildPool[-id].itemRequired == 0)); AutoMinerPlugin.Notify("原油萃取站预建已旋转 90°，供料状态不变。", "Oil Extractor prebuild rotated 90°. Its funding state is unchanged."); }
                    else AutoMinerPlugin.Notify("无法刷新预建萃取站，原朝向未改动。", "The extractor prebuild could not be refreshed. Its orientation is unchanged.");
                    return;
                }

                // Prepares two poses from the surveyed data at the exact old position with the
                // entity's tilt: replacement with the new rotation and original with the old one.
                PrebuildData replacement = site.Data; replacement.pos2 = replacement.pos = extractor.Position; replacement.rot = replacement.rot2 = desired;
                replacement.tilt = factory.entityPool[id].tilt; PrebuildData original = replacement; original.rot = original.rot2 = extractor.Rotation;

                if (GameMain.sandboxToolsEnabled && GameMain.preferences.instantDismantle) factory.factorySystem.TakeBackItems_Miner(player, extractor.Miner);
                // From this point the new pose is tried first, then the original pose. One item of
                // proto 2307 is given back only when both spawns fail.
                if (!WorldOps.ConsumeBuiltAsset(player, factory, extractor, false)) return;
                int pre = WorldOps.SpawnPrebuild(factory, replacement);
                PrebuildData preservedIntent = replacement;
                bool desiredQueued = pre > 0;
                // preservedIntent records which pose was actually spawned. The match check and the
                // final verification compare against it.
                if (pre <= 0) { preservedIntent = original; pre = WorldOps.SpawnPrebuild(factory, original); }
                if (pre <= 0) { player.TryAddItemToPackage(2307, 1, 0, true, 0, false); AutoMinerPlugin.Notify("原版建造未完成，已返还萃取站。", "The game did not rebuild the extractor. Its item was returned."); return; }
                if (!WorldOps.MatchesPrebuild(factory, pre, preservedIntent, false)) { AutoMinerPlugin.Notify("萃取站重建状态已改变，请检查现场。", "The extractor's rebuild state changed. Check the site."); return; }
                // The handler records the entity built from this prebuild in this factory. It is
                // detached in finally, so it cannot outlive the call even if BuildFinally throws.
                int entity = 0; Action<PlanetFactory, int, int> capture = (f, actualEntity, ghostId) => { if (object.ReferenceEquals(f, factory) && ghostId == pre) entity = actualEntity; };
                PlanetFactory.onFactoryBuildEntity += capture;
                try { factory.BuildFinally(player, pre, true, false); } finally { PlanetFactory.onFactoryBuildEntity -= capture; }
                // The rebuilt entity must match proto, model, exact position, rotation within 0.1
                // degrees and the same single vein. Its costFrac and time are then copied from the
                // old miner state m. desiredQueued decides whether the message reports a rotation
                // or a restore.
                if (WorldOps.TryObject(factory, entity, out var rebuilt) && rebuilt.Proto == extractor.Proto && rebuilt.Model == extractor.Model
                    && rebuilt.Position.Equals(preservedIntent.pos) && Quaternion.Angle(rebuilt.Rotation, preservedIntent.rot) < .1f
                    && WorldOps.TryMiner(factory, rebuilt, EMinerType.Oil, out MinerComponent rebuiltMiner) && rebuiltMiner.veinCount == 1 && rebuiltMiner.veins[0] == vein.id)
                { ref MinerComponent mine = ref factory.factorySystem.minerPool[rebuilt.Miner]; mine.costFrac = m.costFrac; mine.time = m.time; if (desiredQueued) { AutoMinerPlugin.Note(string.Format("oil rotation: entity={0}, well={1}", entity, vein.id)); AutoMinerPlugin.Notify("原油萃取站已旋转 90°。", "Oil Extractor rotated 90°."); } else AutoMinerPlugin.Notify("新朝向未建成，已恢复原朝向。", "The rotation could not be built; the original orientation was restored."); }
                else AutoMinerPlugin.Notify("原版没有完成已付萃取站的重建，请检查现场。", "The game did not finish rebuilding the paid extractor. Check the site.");
            }
        }

        /// <summary>
        /// Writes both rotation fields and the collider id directly into the pool entry through the
        /// ref.
        /// </summary>
        internal static void SetPendingRotation(ref PrebuildData ghost, Quaternion desired, int collider)
        {
            ghost.rot = ghost.rot2 = desired; ghost.colliderId = collider;
        }

        /// <summary>
        /// Re-poses a prebuild without rebuilding it: adds colliders at the desired rotation, moves
        /// the GPU instance, updates the pool entry, then frees the old colliders. Returns false
        /// when physics or the instancing manager is missing, the manager holds another factory,
        /// the handles are unset, the prefab has no colliders, or the object has changed.
        /// </summary>
        private static bool RotatePending(PlanetFactory factory, WorldOps.ObjectStamp old, PrefabDesc desc, Quaternion desired)
        {
            PlanetPhysics physics = factory.planet.physics; GPUInstancingManager manager = GameMain.gpuiManager;
            int prebuild = -old.Id;
            if (physics == null || manager == null || manager.activeFactory != factory || old.ModelHandle <= 0 || old.Collider <= 0
                || desc.colliders == null || desc.colliders.Length == 0 || !WorldOps.Still(factory, old)) return false;
            int created = 0;
            try
            {
                foreach (ColliderData template in desc.colliders)
                {
                    // Each template receives the previously added collider id (0 for the first).
                    // created tracks the latest one, which the prebuild stores and cleanup
                    // removes.
                    int collider = physics.AddColliderData(template.BindToObject(prebuild, created, EObjectType.Prebuild, old.Position, desired));
                    // Returning here still runs finally, which removes the colliders added so far.
                    if (collider <= 0) return false;
                    created = collider;
                }
                manager.AlterPrebuildModel(old.Model, old.ModelHandle, prebuild, old.Position, desired, true);
                SetPendingRotation(ref factory.prebuildPool[prebuild], desired, created);
                created = 0; // Transfer ownership before the old collider is released by RemoveLinkedColliderData.
                physics.RemoveLinkedColliderData(old.Collider);
                return true;
            }
            finally
            {
                // created is nonzero only when the try exited before the handoff, so on success
                // the new colliders stay.
                if (created > 0) physics.RemoveLinkedColliderData(created);
                // Physics is marked dirty and refreshed, and the raycast logic is notified, on
                // both success and failure.
                physics.SetPlanetPhysicsColliderDirty(); physics.RefreshColliders();
                physics.raycastLogic?.NotifyObjectRemove(EObjectType.Prebuild, prebuild);
            }
        }

        /// <summary>
        /// True only for a vein that TryVein finds, that is of oil type and that is visible on the
        /// planet.
        /// </summary>
        private static bool OilVein(PlanetFactory factory, PlanetData planet, int id, out VeinData vein)
        {
            return WorldOps.TryVein(factory, id, out vein) && vein.type == EVeinType.Oil && WorldOps.Visible(planet, vein);
        }
    }
}
