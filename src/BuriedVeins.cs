/*
 * Finds buried ore veins of the selected vein's type and group, checks that each can be raised to
 * the terrain surface, and applies those lifts either temporarily or for good. Capture builds the
 * list of moves, and AddProjected feeds lifted copies of those veins into an ore list without
 * touching the factory. Stage writes the surface positions into the vein pool and collider data.
 * EndFrame puts them back unless Publish has run in between. Publish needs an active stage; it
 * rechecks every move, then updates hash addresses and GPU models so the lift stays in place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoMiner
{
    /// <summary>Ore veins lying under ground but still mineable, lifted to the surface while they are placed.</summary>
    internal sealed class BuriedVeins
    {
        /// <summary>
        /// One planned lift: the vein and its collider as captured, the ground point at planet
        /// radius, the surface target, and the raised collider position.
        /// </summary>
        private readonly struct Move
        {
            internal readonly VeinData Old;
            internal readonly ColliderData Collider;
            internal readonly Vector3 Ground, Surface, NewCollider;
            internal Move(VeinData old, ColliderData collider, Vector3 ground, Vector3 surface, Vector3 newCollider)
            {
                Old = old;
                Collider = collider;
                Ground = ground;
                Surface = surface;
                NewCollider = newCollider;
            }
        }

        private readonly Player player;
        private readonly PlanetData planet;
        private readonly PlanetFactory factory;
        private readonly PlanetPhysics physics;
        /// <summary>
        /// Passed to WorldOps.CanQueue inside Free.
        /// </summary>
        private readonly bool allowOutsideRange;
        /// <summary>
        /// True from a successful Stage until EndFrame. It blocks a second Stage, and it tells
        /// EndFrame and Publish whether positions are currently raised.
        /// </summary>
        private bool staged;
        private readonly List<Move> moves = new();
        private BuriedVeins(Player player, PlanetData planet, bool allowOutsideRange)
        {
            this.player = player;
            this.planet = planet;
            factory = planet.factory;
            physics = planet.physics;
            this.allowOutsideRange = allowOutsideRange;
        }
        /// <summary>
        /// Once set, Stage and Publish return true at once and EndFrame keeps the raised positions.
        /// </summary>
        internal bool Published { get; private set; }
        internal int Count => moves.Count;

        /// <summary>
        /// None and Oil are never buried; other veins are buried when their distance from the
        /// centre is above 1 and more than 45 below the radius. With radius 200, a vein at 150 is
        /// buried (150 &lt; 155) and one at 160 is not.
        /// </summary>
        internal static bool IsBuried(EVeinType type, float radius, float distance)
        {
            switch (type)
            {
                case EVeinType.None:
                case EVeinType.Oil:
                    return false;
            }
            return distance > 1 && distance < radius - 45;
        }

        internal static BuriedVeins Capture(Player player, PlanetData planet, VeinData selected,
            List<VeinData> buried, bool allowOutsideRange)
        {
            // Capture needs a vein list, height data and near-collider logic; without any of them
            // it returns null.
            if (buried == null || planet.data == null || planet.physics?.nearColliderLogic == null)
                return null;
            // At least one listed vein must share the selected vein's type and group index, or
            // nothing is captured.
            bool include = false;
            foreach (VeinData candidate in buried)
                if (candidate.type == selected.type && candidate.groupIndex == selected.groupIndex)
                {
                    include = true;
                    break;
                }
            if (!include)
                return null;

            BuriedVeins result = new(player, planet, allowOutsideRange);
            // These are vein ids already held by built miners or solid-miner prebuilds; such veins
            // are never lifted.
            HashSet<int> reserved = result.ReservedNodes();
            // One buffer is shared by every Free call and passed by ref, so the callee may replace
            // it.
            var scratch = new int[16];
            foreach (VeinData vein in buried)
            {
                // Skips veins of another type or group, veins that already have miners, reserved
                // veins, and veins that are not deep enough.
                if (vein.type != selected.type || vein.groupIndex != selected.groupIndex ||
                    vein.minerCount != 0 || reserved.Contains(vein.id) ||
                    !IsBuried(vein.type, planet.realRadius, vein.pos.magnitude))
                    continue;
                ColliderData col = result.physics.GetColliderData(vein.colliderId);
                // The collider must be live, be a vein collider pointing back at this vein, have
                // no link, sit at a point CursorSite accepts, and the vein's hash slot must hold
                // this vein.
                if (col.idType == 0 || col.objType != EObjectType.Vein || col.objId != vein.id ||
                    col.link != 0 || !CursorSite.HasPoint(col.pos) || !result.OwnsHash(vein))
                    continue;
                Vector3 ground = vein.pos.normalized;
                // The target height is the terrain height at the vein minus 0.13. It is rejected
                // when it is not finite or lies more than 40 below the radius; with radius 200,
                // anything under 160 fails.
                float surfaceHeight = planet.data.QueryModifiedHeight(vein.pos) - 0.13f;
                if (float.IsNaN(surfaceHeight) || float.IsInfinity(surfaceHeight) || surfaceHeight < planet.realRadius - 40)
                    continue;
                Vector3 surface = ground * surfaceHeight;
                // The raised collider keeps its own direction and sits 0.4 above the target
                // height.
                Move move = new(vein, col, ground * planet.realRadius, surface, col.pos.normalized * (surfaceHeight + 0.4f));
                // The collider keeps its id, so the raised position must fall in the physics block
                // given by the id's bits from 20 up; the spot must also pass Free.
                if (PlanetPhysics.HashPhysBlock(move.NewCollider) != vein.colliderId >> 20 ||
                    !result.Free(move, ref scratch))
                    continue;
                result.moves.Add(move);
            }
            // Null instead of an empty instance when no vein qualified.
            return result.moves.Count == 0 ? null : result;
        }

        /// <summary>
        /// Appends a copy of each lifted vein at its surface position. If the selected vein is one
        /// of them, selected is swapped for the lifted copy so later code aims at the surface
        /// point.
        /// </summary>
        internal void AddProjected(List<VeinData> ores, ref VeinData selected)
        {
            foreach (Move move in moves)
            {
                VeinData lifted = move.Old;
                lifted.pos = move.Surface;
                ores.Add(lifted);
                if (lifted.id == selected.id)
                    selected = lifted;
            }
        }

        internal bool Stage()
        {
            // After Publish the positions are already permanent, so staging counts as done.
            if (Published)
                return true;
            // Refuses when the player has left this planet, the factory or physics object has
            // changed, or a stage is already active.
            if (GameMain.localPlanet != planet || player.factory != factory || planet.physics != physics ||
                staged)
                return false;
            foreach (Move move in moves)
            {
                // Every vein must still match its captured position, type, group, collider and
                // miner count. Any difference aborts before anything is written.
                if (WorldOps.TryVein(factory, move.Old.id, out VeinData now) &&
                    now.pos.Equals(move.Old.pos) && now.type == move.Old.type &&
                    now.groupIndex == move.Old.groupIndex && now.colliderId == move.Old.colliderId &&
                    now.minerCount == 0 && physics.GetColliderData(now.colliderId).pos.Equals(move.Collider.pos))
                    continue;
                return false;
            }
            // The flag is set before writing, so the catch block's EndFrame sees it and undoes
            // partial writes.
            staged = true;
            try
            {
                foreach (Move move in moves)
                {
                    factory.veinPool[move.Old.id].pos = move.Surface;
                    physics.GetColliderDataRef(move.Old.colliderId).pos = move.NewCollider;
                }
                // Collider positions changed, so physics must be rebuilt before queries see them.
                Refresh();
                return true;
            }
            catch
            {
                // Restores whatever was already written, then rethrows.
                EndFrame();
                throw;
            }
        }

        /// <summary>
        /// Undoes an unpublished Stage. Clearing staged first means a second call does nothing.
        /// </summary>
        internal void EndFrame()
        {
            if (!staged)
                return;
            staged = false;
            if (Published)
                return;
            foreach (Move move in moves)
            {
                ref VeinData live = ref factory.veinPool[move.Old.id];
                // Only entries still at the surface position written by Stage are restored; a vein
                // that changed meanwhile is left as it is.
                if (live.id != move.Old.id || live.colliderId != move.Old.colliderId || !live.pos.Equals(move.Surface))
                    continue;
                live.pos = move.Old.pos;
                physics.GetColliderDataRef(live.colliderId).pos = move.Collider.pos;
            }
            Refresh();
        }

        /// <summary>
        /// Requires an active stage and a GPU manager bound to this factory. Every move is
        /// rechecked before any commit. A failed check returns false with nothing published, and
        /// the stage stays for EndFrame to undo.
        /// </summary>
        internal bool Publish()
        {
            if (Published)
                return true;
            GPUInstancingManager gpu = GameMain.gpuiManager;
            if (!staged || gpu == null || gpu.activeFactory != factory)
                return false;
            var scratch = new int[16];
            HashSet<int> reserved = ReservedNodes();
            foreach (Move move in moves)
            {
                VeinData live = factory.veinPool[move.Old.id];
                if (!live.pos.Equals(move.Surface) || reserved.Contains(live.id) || !OwnsHash(live) ||
                    !Free(move, ref scratch))
                    return false;
            }
            // Set before the updates, so EndFrame no longer reverts these veins.
            Published = true;
            foreach (Move move in moves)
            {
                ref VeinData live = ref factory.veinPool[move.Old.id];
                // The static hash address must follow the new position.
                live.hashAddress = factory.hashSystemStatic.UpdateObjectHashAddress(
                    live.hashAddress, live.id, live.pos, EObjectType.Vein);
                // Only veins with a model have a GPU instance to move.
                if (live.modelId > 0)
                    gpu.AlterModel(live.modelIndex, live.modelId, live.id, live.pos, false);
            }
            gpu.SyncAllGPUBuffer();
            GameMain.gameScenario?.NotifyOnVeinReformed(2);
            return true;
        }

        /// <summary>
        /// Marks colliders dirty, rebuilds them and syncs Unity transforms, so physics queries in
        /// the same frame see the new positions.
        /// </summary>
        private void Refresh()
        {
            physics.SetPlanetPhysicsColliderDirty();
            physics.RefreshColliders();
            Physics.SyncTransforms();
        }

        /// <summary>
        /// The hash address holds a bucket in bits 22 and up and an index in the low 22 bits; for
        /// example, (3 &lt;&lt; 22) | 5 is bucket 3, index 5. The check passes only if the bucket
        /// exists, the index fits inside that bucket, and the slot holds the vein id or-ed with
        /// 536870912.
        /// </summary>
        private bool OwnsHash(VeinData vein)
        {
            HashSystem hash = factory.hashSystemStatic;
            int bucket = vein.hashAddress >> 22;
            int index = vein.hashAddress & 4194303;
            if (hash?.bucketOffsets == null || hash.hashPool == null ||
                bucket < 0 || bucket + 1 >= hash.bucketOffsets.Length)
                return false;
            int start = hash.bucketOffsets[bucket];
            return start >= 0 &&
                index < hash.bucketOffsets[bucket + 1] - start && start + index < hash.hashPool.Length &&
                hash.hashPool[start + index] == (536870912 | vein.id);
        }

        /// <summary>
        /// A move fails when the player cannot queue at the surface, or anything stands within the
        /// collider radius at ground. It also fails with an enemy base within 11.75 (138.0625 is
        /// its square), or a build collider of a prebuild within 40 (1600) overlapping the raised
        /// collider.
        /// </summary>
        private bool Free(Move move, ref int[] scratch)
        {
            // The area query runs at the ground point with the captured collider radius; any
            // entity found fails the move.
            if (!WorldOps.CanQueue(player, move.Surface, allowOutsideRange) ||
                physics.nearColliderLogic.GetEntitiesInAreaWhenReformNonAlloc(
                    move.Ground, move.Collider.radius, ref scratch) != 0)
                return false;
            // Base slots whose id does not match their index are skipped. Distance is measured
            // from the ground point.
            ObjectPool<DFGBaseComponent> bases = factory.enemySystem?.bases;
            if (bases != null)
                for (int i = 1; i < bases.cursor; i++)
                {
                    DFGBaseComponent b = bases[i];
                    if (b != null && b.id == i && b.enemyId > 0 && b.enemyId < factory.enemyPool.Length &&
                        (move.Ground - (Vector3)factory.enemyPool[b.enemyId].pos).sqrMagnitude < 138.0625f)
                        return false;
                }
            for (int i = 1; i < factory.prebuildCursor && i < factory.prebuildPool.Length; i++)
            {
                ref PrebuildData prebuild = ref factory.prebuildPool[i];
                if (prebuild.id != i || (prebuild.pos - move.Surface).sqrMagnitude > 1600)
                    continue;
                // Walks the prebuild's linked colliders. It stops at a zero link, at a collider of
                // another object, or after 64 steps.
                for (int link = prebuild.colliderId, guard = 0; link > 0 && guard < 64; guard++)
                {
                    ColliderData c = physics.GetColliderData(link);
                    if (c.objType != EObjectType.Prebuild || c.objId != i)
                        break;
                    // Example: extent magnitude 1, radius 0.5 and vein collider radius 2 give a
                    // limit of 3.5, so a squared distance up to 12.25 blocks the move.
                    float limit = c.ext.magnitude + c.radius + move.Collider.radius;
                    if (c.isForBuild && (c.pos - move.NewCollider).sqrMagnitude <= limit * limit)
                        return false;
                    link = c.link;
                }
            }
            return true;
        }

        /// <summary>
        /// Gathers the first veinCount vein ids of each live vein miner, plus each solid-miner
        /// prebuild's parameters from the mineral offset up to paramCount. Slots whose id does not
        /// match their index are skipped.
        /// </summary>
        private HashSet<int> ReservedNodes()
        {
            var result = new HashSet<int>();
            FactorySystem factorySystem = factory.factorySystem;
            for (int i = 1; i < factorySystem.minerCursor && i < factorySystem.minerPool.Length; i++)
            {
                ref MinerComponent miner = ref factorySystem.minerPool[i];
                if (miner.id == i && miner.type == EMinerType.Vein && miner.veins != null)
                    for (int j = 0; j < miner.veinCount && j < miner.veins.Length; j++)
                        result.Add(miner.veins[j]);
            }
            for (int i = 1; i < factory.prebuildCursor && i < factory.prebuildPool.Length; i++)
            {
                ref PrebuildData prebuild = ref factory.prebuildPool[i];
                if (prebuild.id == i && WorldOps.IsSolidMiner(prebuild.protoId) && prebuild.parameters != null)
                    for (int j = WorldOps.MineralParameterOffset(prebuild.protoId); j < prebuild.paramCount && j < prebuild.parameters.Length; j++)
                        result.Add(prebuild.parameters[j]);
            }
            return result;
        }
    }
}
