/*
 * Dry-runs the game's own build validation for a miner at candidate poses without placing
 * anything. The constructor indexes build and vein collider data near the planned origins into a
 * coarse grid and prepares a private tool. Each Evaluate activates nearby shapes, mutes the hand
 * preview and removal targets, fills a scratch preview, and runs NativeReach.Check;
 * ReadAcceptedNodes then turns the recorded vein ids into a VerifiedSite. Muted colliders, player
 * command and cursor state are restored in finally blocks. RefreshScene re-indexes after the world
 * changes, and Dispose frees the tool.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Math = System.Math;

namespace AutoMiner
{
    internal sealed class NativeSurvey : IDisposable
    {
        /// <summary>
        /// Grid cell edge; shapes whose span exceeds it go to largeShapes and are tested on every
        /// activation instead of being bucketed.
        /// </summary>
        private const float CellSize = 12f;
        /// <summary>
        /// The game's private map of materialised colliders; Activate adds entries or marks them
        /// live, and the constructor throws if it cannot be read.
        /// </summary>
        private static readonly FieldInfo ActiveShapes = typeof(NearColliderLogic).GetField(
            "colliderObjs", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Static UI cursor index, saved before and restored after every Evaluate.
        /// </summary>
        private static readonly FieldInfo CursorCode = typeof(UICursor).GetField(
            "cursorIndex", BindingFlags.Static | BindingFlags.NonPublic);
        private sealed class SiteTool : BuildTool_Click
        {
            /// <summary>
            /// Puts one unit of proto in the tool's temporary hand slot, first creating a one-slot
            /// package if none exists; Evaluate calls it before every check.
            /// </summary>
            internal void RefillTestSlot(int proto)
            {
                if (tmpPackage == null) tmpPackage = new StorageComponent(1);
                tmpInhandId = proto;
                tmpInhandCount = 1;
            }
        }
        private readonly Player player;
        private readonly PlanetPhysics physics;
        private readonly Dictionary<int, ColliderObject> active;
        private readonly SiteTool tool = new SiteTool();
        private readonly BuildTool_Click handTool;
        private readonly ItemProto item;
        private readonly PrefabDesc desc;
        /// <summary>
        /// Upper bound on how far any build box reaches from the miner origin, pos length plus ext
        /// length: pos (0,0,2) with ext (1,1,1) gives about 3.73.
        /// </summary>
        private readonly float footprint;
        /// <summary>
        /// Planned origin bounds grown by footprint + 6 on every axis; CaptureShapes indexes only
        /// shapes overlapping this box.
        /// </summary>
        private readonly Vector3 regionLow, regionHigh;
        private readonly Dictionary<(int, int, int), List<int>> cells = new Dictionary<(int, int, int), List<int>>();
        private readonly List<int> largeShapes = new List<int>();
        private readonly BuildPreview scratch = new BuildPreview();
        private readonly List<Collider> muted = new List<Collider>();
        private readonly List<BuildPreviewModel> previewModels = new List<BuildPreviewModel>();

        /// <summary>
        /// Why the last Evaluate returned null; None when it returned a site.
        /// </summary>
        internal enum Rejection { None, ValidatorUnavailable, Range, NativeCondition, Occupied, TooFewTargetNodes, InvalidOre }
        internal Rejection LastRejection { get; private set; }
        internal int LastNativeNodes { get; private set; }
        internal int LastTargetNodes { get; private set; }
        internal float LastSearchRadius { get; private set; }
        internal bool LastNeedsGround { get; private set; }

        internal NativeSurvey(Player player, PlanetData planet, ItemProto item, PrefabDesc desc, BuildTool_Click handTool, Bounds origins)
        {
            this.player = player;
            this.item = item;
            this.desc = desc;
            this.handTool = handTool;
            physics = planet.physics;
            active = ActiveShapes?.GetValue(physics.nearColliderLogic) as Dictionary<int, ColliderObject>
                ?? throw new NotSupportedException("Native build collider map is unavailable.");
            if (CursorCode == null || desc.buildColliders == null || desc.buildColliders.Length == 0)
                throw new NotSupportedException("Native cursor state or miner footprint is unavailable.");
            foreach (var shape in desc.buildColliders)
            {
                if (shape.shape != EColliderShape.Box) throw new NotSupportedException("Unknown miner build shape.");
                footprint = Mathf.Max(footprint, shape.pos.magnitude + shape.ext.magnitude);
            }
            var slack = Vector3.one * (footprint + 6f);
            regionLow = origins.min - slack;
            regionHigh = origins.max + slack;
            CaptureShapes();
            player.controller.actionBuild.SetFactoryReferences();
            tool._Init(GameMain.data);
            tool.planet = planet;
            tool.factory = planet.factory;
            tool.handItem = item;
            tool.handPrefabDesc = desc;
            // scratch becomes the private tool's only preview and is reset and refilled on every
            // Evaluate.
            tool.buildPreviews.Add(scratch);
        }

        /// <summary>
        /// Floor division keeps negative coordinates in their own cell: (25, -1, 13) maps to (2,
        /// -1, 1).
        /// </summary>
        private static (int, int, int) Cell(Vector3 p)
            => (Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.y / CellSize), Mathf.FloorToInt(p.z / CellSize));

        /// <summary>
        /// Rebuilds the index from the physics collider pools, reading slots from 1 up to each
        /// chunk's cursor. Only entries with a nonzero idType that are build colliders or veins,
        /// and whose span box overlaps the region, are kept.
        /// </summary>
        internal void CaptureShapes()
        {
            physics.RefreshColliders();
            cells.Clear();
            largeShapes.Clear();
            for (int chunk = 0; chunk < physics.colChunks.Length; chunk++)
            {
                var container = physics.colChunks[chunk];
                if (container == null || container.colliderPool == null) continue;
                for (int local = 1; local < container.cursor && local < container.colliderPool.Length; local++)
                {
                    ref var data = ref container.colliderPool[local];
                    if (data.idType == 0 || !data.isForBuild && data.objType != EObjectType.Vein) continue;
                    float span = Span(data);
                    if (data.pos.x + span < regionLow.x || data.pos.x - span > regionHigh.x
                        || data.pos.y + span < regionLow.y || data.pos.y - span > regionHigh.y
                        || data.pos.z + span < regionLow.z || data.pos.z - span > regionHigh.z) continue;
                    // Chunk index above bit 20, pool slot below; the same packed id is passed to
                    // GetColliderData and used as the key of the active map.
                    int id = chunk << 20 | local;
                    if (span > CellSize)
                    {
                        largeShapes.Add(id);
                        continue;
                    }
                    var key = Cell(data.pos);
                    if (!cells.TryGetValue(key, out var bucket)) cells.Add(key, bucket = new List<int>());
                    bucket.Add(id);
                }
            }
        }

        /// <summary>
        /// Conservative radius: length of the box half-extent plus a radius clamped at zero.
        /// </summary>
        private static float Span(ColliderData shape) => shape.ext.magnitude + Mathf.Max(0f, shape.radius);

        /// <summary>
        /// Materialises every indexed shape within footprint + 4 plus its own span of point. Cells
        /// are scanned one extra CellSize outward because shapes are bucketed by centre only; large
        /// shapes are always tested.
        /// </summary>
        private void Activate(Vector3 point)
        {
            float range = footprint + 4f;
            void Touch(int id)
            {
                var shape = physics.GetColliderData(id);
                if (shape.idType == 0 || !shape.isForBuild && shape.objType != EObjectType.Vein) return;
                float comparison = range + Span(shape);
                if ((shape.pos - point).sqrMagnitude > comparison * comparison) return;
                // Entries already present are only marked live, so each id is added at most once.
                if (active.TryGetValue(id, out var existing)) existing.live = true;
                else active.Add(id, new ColliderObject(id, shape));
            }
            var radius = Vector3.one * (range + CellSize);
            var low = Cell(point - radius);
            var high = Cell(point + radius);
            for (int x = low.Item1; x <= high.Item1; x++)
            for (int y = low.Item2; y <= high.Item2; y++)
            for (int z = low.Item3; z <= high.Item3; z++)
                if (cells.TryGetValue((x, y, z), out var bucket))
                    foreach (int id in bucket) Touch(id);
            foreach (int id in largeShapes) Touch(id);
        }

        internal VerifiedSite Evaluate(Vector3 position, Quaternion rotation, int frozenOilWell,
            HashSet<int> removals, HashSet<int> target, EVeinType type, int group,
            out EBuildCondition failure, int minimumNodes = 1, bool allowOutsideRange = false)
        {
            return Evaluate(new SurveyPose(position, rotation), frozenOilWell, removals, target,
                type, group, out failure, minimumNodes, allowOutsideRange);
        }

        /// <summary>
        /// Returns a VerifiedSite when the validator accepts the pose and enough target veins of
        /// the right type and group lie under it; otherwise it returns null with failure and
        /// LastRejection set. allowOutsideRange widens both the queue check and NativeReach.
        /// allowGround lets a NeedGround result with no covering object through and marks it in
        /// LastNeedsGround. Every exit after the range check passes through the finally blocks.
        /// </summary>
        internal VerifiedSite Evaluate(SurveyPose pose, int frozenOilWell,
            HashSet<int> removals, HashSet<int> target, EVeinType type, int group,
            out EBuildCondition failure, int minimumNodes = 1, bool allowOutsideRange = false,
            Vector3 cursorProbe = default, bool allowGround = false)
        {
            // Skips null or already-disabled colliders so the restore loop re-enables only what
            // this call turned off.
            void Mute(Collider col)
            {
                if (col == null || !col.enabled) return;
                muted.Add(col);
                col.enabled = false;
            }
            // Follows an object's collider chain through link for at most 64 steps; a positive
            // instance is an entity, a negative one a prebuild. The walk stops at the first shape
            // belonging to anything else, and only build colliders currently in the active map are
            // muted.
            void MuteObject(int instance)
            {
                if (!WorldOps.TryObject(tool.factory, instance, out var obj)) return;
                for (int id = obj.Collider, steps = 0; id > 0 && steps < 64; steps++)
                {
                    var shape = physics.GetColliderData(id);
                    var kind = instance > 0 ? EObjectType.Entity : EObjectType.Prebuild;
                    if (shape.idType == 0 || shape.objId != Math.Abs(instance) || shape.objType != kind) break;
                    if (shape.isForBuild && active.TryGetValue(id, out var local)) Mute(local.collider);
                    id = shape.link;
                }
            }
            LastRejection = Rejection.None;
            var p = pose.Position;
            var rot = pose.Rotation;
            var site = p;
            // Oil miners are validated at the snapped point, while p still feeds the preview and
            // cursor fields.
            if (desc.oilMiner) site = tool.planet.aux.Snap(site, true);
            LastNativeNodes = LastTargetNodes = 0;
            LastSearchRadius = 0f;
            LastNeedsGround = false;
            // Range is checked before any game state is saved or changed; the rejection records
            // whether a native validator exists.
            if (!WorldOps.CanQueue(player, site, allowOutsideRange))
            {
                failure = EBuildCondition.TooFar;
                LastRejection = NativeReach.Available ? Rejection.Range : Rejection.ValidatorUnavailable;
                return null;
            }
            var oldCommand = player.controller.cmd;
            var session = player.controller.actionBuild.model;
            var oldCode = CursorCode.GetValue(null);
            var oldText = session.cursorText;
            var oldState = session.cursorState;
            muted.Clear();
            try
            {
                Activate(site);
                // The real game omits the selected miner's own preview collider while testing.
                if (handTool != null && session.buildPreviewGroup != null)
                {
                    previewModels.Clear();
                    session.buildPreviewGroup.GetComponentsInChildren(false, previewModels);
                    foreach (var model in previewModels)
                        if (handTool.buildPreviews.Contains(model.buildPreview) && model.cols != null)
                            foreach (var collider in model.cols) Mute(collider);
                }
                foreach (int instance in removals) MuteObject(instance);
                // Pushes the collider enable changes into the physics scene before the validator
                // queries it.
                Physics.SyncTransforms();
                scratch.ResetAll();
                scratch.item = item;
                scratch.desc = desc;
                scratch.lpos = p; scratch.lpos2 = pose.Position2; scratch.lrot = rot;
                scratch.lrot2 = pose.Rotation2; scratch.tilt = pose.Tilt;
                tool.yaw = desc.oilMiner ? YawAt(site, rot) : 0f;
                tool.cursorTarget = p; tool.castGroundPosSnapped = p;
                tool.RefillTestSlot(item.ID);
                // Unless a probe point is supplied, p is used. The raycast starts 10 units outward
                // from the probe along its direction from the origin and runs 20 units back; with
                // no hit, or for oil miners, the probe itself becomes the test point.
                var probe = CursorSite.HasPoint(cursorProbe) ? cursorProbe : p;
                var direction = probe.normalized;
                player.controller.cmd.test = desc.oilMiner ? probe
                    : Physics.Raycast(probe + direction * 10f, -direction, out var floor,
                        20f, 16 | 512 | 8192, QueryTriggerInteraction.Collide)
                    ? floor.point : probe;
                // Distance of the test point from the origin.
                LastSearchRadius = player.controller.cmd.test.magnitude;
                var validatorOk = NativeReach.Check(tool, site, allowOutsideRange);
                failure = scratch.condition;
                int first = WorldOps.MineralParameterOffset(item.ID);
                // Parameters past the item's offset are read as vein ids; fewer than the offset
                // counts as 0.
                LastNativeNodes = Math.Max(0, scratch.paramCount - first);
                // A missing hole is the only condition allowed for deterministic terrain
                // preparation; range, occupation and validator failures stay fail-closed.
                if (failure == EBuildCondition.NeedGround && scratch.coverObjId == 0 && allowGround)
                {
                    LastNeedsGround = true;
                }
                else if (!validatorOk || failure != EBuildCondition.Ok || scratch.coverObjId != 0)
                {
                    LastRejection = scratch.coverObjId != 0 ? Rejection.Occupied : Rejection.NativeCondition;
                    return null;
                }
                LastRejection = ReadAcceptedNodes(tool.factory, scratch, validatorOk || LastNeedsGround,
                    first, target, type, group, minimumNodes, frozenOilWell,
                    out var selected, out int product, allowGround);
                LastTargetNodes = selected?.Count ?? 0;
                if (LastRejection != Rejection.None) return null;
                var parameters = scratch.parameters;
                var data = new PrebuildData {
                    protoId = (short)item.ID, modelIndex = (short)desc.modelIndex, itemRequired = 0,
                    pos = scratch.lpos, pos2 = scratch.lpos2, rot = scratch.lrot, rot2 = scratch.lrot2,
                    tilt = scratch.tilt, filterId = desc.oilMiner ? 0 : product,
                };
                // Keeps the validator's leading parameters and appends the chosen ids in validator
                // order; only the OreIds copy is sorted, after the copy is made.
                data.InitParametersArray(first + selected.Count);
                if (first != 0) Array.Copy(parameters, data.parameters, first);
                selected.CopyTo(data.parameters, first);
                selected.Sort();
                return new VerifiedSite(data, selected.ToArray(), desc);
            }
            finally
            {
                try
                {
                    foreach (var collider in muted) if (collider != null) collider.enabled = true;
                    if (muted.Count > 0) Physics.SyncTransforms();
                }
                finally
                {
                    muted.Clear();
                    player.controller.cmd = oldCommand;
                    session.cursorState = oldState;
                    session.cursorText = oldText;
                    CursorCode.SetValue(null, oldCode);
                }
            }
        }

        /// <summary>
        /// Occupied wins over any condition. Otherwise the condition must be Ok, or NeedGround when
        /// allowNeedGround is set, and when valid is false only NeedGround passes. Parameter bounds
        /// are checked before any id is read.
        /// </summary>
        internal static Rejection ReadAcceptedNodes(PlanetFactory factory, BuildPreview preview,
            bool valid, int first, HashSet<int> target, EVeinType type, int group, int minimum,
            int frozenWell, out List<int> ids, out int product, bool allowNeedGround = false)
        {
            ids = null; product = 0;
            if (preview.coverObjId != 0) return Rejection.Occupied;
            if (preview.condition != EBuildCondition.Ok
                && !(allowNeedGround && preview.condition == EBuildCondition.NeedGround)
                || !valid && preview.condition != EBuildCondition.NeedGround)
                return Rejection.NativeCondition;
            var values = preview.parameters;
            if (values == null || first < 0 || preview.paramCount > values.Length || preview.paramCount <= first)
                return Rejection.InvalidOre;
            ids = new List<int>();
            var seen = new HashSet<int>();
            for (int i = first; i < preview.paramCount; i++)
            {
                int id = values[i];
                // Unknown ids, other vein types and duplicates are skipped.
                if (!WorldOps.TryVein(factory, id, out var node) || node.type != type
                    || !seen.Add(id)) continue;
                // With a frozen well only that id counts; otherwise a vein must be in target and
                // in group, where a negative group matches any group and a null target matches
                // nothing.
                bool chosen = frozenWell != 0 ? id == frozenWell
                    : (group < 0 || node.groupIndex == group) && target != null && target.Contains(id);
                if (chosen) ids.Add(id);
            }
            // At least one chosen vein is always required, and a frozen well must also be the
            // preview's only parameter.
            if (ids.Count < Math.Max(1, minimum) || frozenWell != 0 && preview.paramCount != 1)
                return Rejection.TooFewTargetNodes;
            // All chosen veins must share one positive product: products 5, 5 give 5, while 5, 6
            // or a 0 reject as InvalidOre.
            product = factory.veinPool[ids[0]].productId;
            foreach (int id in ids)
                if (product <= 0 || factory.veinPool[id].productId != product) return Rejection.InvalidOre;
            return Rejection.None;
        }

        /// <summary>
        /// Expresses rotation's forward direction in the surface frame at p and measures its angle
        /// from local +z toward +x: facing +z gives 0 degrees and facing +x gives 90.
        /// </summary>
        internal static float YawAt(Vector3 p, Quaternion rotation)
        {
            var q = Quaternion.Inverse(Maths.SphericalRotation(p, 0f)) * (rotation * Vector3.forward);
            return Mathf.Atan2(q.x, q.z) * Mathf.Rad2Deg;
        }
        internal void RefreshScene() => CaptureShapes();
        /// <summary>
        /// Frees what _Init set up on the private tool; call it once evaluation is finished.
        /// </summary>
        public void Dispose() => tool._Free();
    }
}
