/*
 * Plans and builds a ring of 40 orbital collectors on a gas giant's equator. Analyze checks the
 * planet and power, gathers existing collector entities and prebuilds, and picks targets via
 * Targets. It matches built entities to targets: unmatched targets become Missing and every other
 * entry goes to Dismantle. Execute dismantles first, then places prebuilds for the missing
 * targets. Each is paid from hand or inventory, and paid ones are finished at once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AutoMiner
{
    /// <summary>Automation of the complete equatorial ring of vanilla orbital collectors on a gas giant.</summary>
    internal static class CollectorWork
    {
        internal const int Target = 40;
        /// <summary>
        /// Smallest allowed squared distance between neighbouring targets; a ring closer than this
        /// is TooSmall.
        /// </summary>
        internal const float MinimumSpacingSquared = 14297f;
        internal enum Status { Ready, Done, TooMany, TooSmall, NoPower, NotGas }
        /// <summary>
        /// An entity within 1 unit of a target counts as standing on it.
        /// </summary>
        private const float MatchSquared = 1f;
        private static ItemProto cached;

        /// <summary>
        /// First item whose prefab is a collect station, cached once found.
        /// </summary>
        internal static ItemProto Item
        {
            get
            {
                if (cached != null && cached.ID > 0)
                    return cached;
                if (LDB.items == null)
                    return null;
                foreach (ItemProto item in LDB.items.dataArray)
                    if (item?.prefabDesc?.isCollectStation == true)
                        return cached = item;
                return null;
            }
        }

        /// <summary>
        /// ObjectId is the entity id, or the negated prebuild id. Recoverable marks entities and
        /// prebuilds whose item was already paid.
        /// </summary>
        internal readonly struct Entry
        {
            internal readonly int ObjectId, ProtoId;
            internal readonly Vector3 Pos;
            internal readonly bool IsEntity, Recoverable;
            internal Entry(int objectId, int protoId, Vector3 pos, bool isEntity, bool recoverable)
            {
                ObjectId = objectId;
                ProtoId = protoId;
                Pos = pos;
                IsEntity = isEntity;
                Recoverable = recoverable;
            }
        }

        internal sealed class Plan
        {
            internal readonly List<Vector3> Missing = new();
            internal readonly List<Entry> Dismantle = new();
            internal int Existing, Kept;
            internal bool Aligned;
            internal Status Status;
            internal bool IsDone => Status == Status.Done || Missing.Count == 0 && Dismantle.Count == 0;
        }

        internal static bool CanCollect(PlanetData planet)
            => planet != null && planet.type == EPlanetType.Gas && planet.gasItems != null &&
               planet.gasItems.Length > 0 && planet.loaded && planet.factoryLoaded && planet.factory != null;

        /// <summary>
        /// Powered when the collector needs no work energy or the planet has no heat. Otherwise it
        /// needs 1 − workEnergy/(speed·heat/60) &gt; 0. Speed 8 and heat 300 give 40; work energy
        /// 30 passes (0.25) and 50 fails.
        /// </summary>
        internal static bool Powered(PlanetData planet)
        {
            ItemProto proto = Item;
            PrefabDesc desc = proto?.prefabDesc;
            if (desc == null)
                return false;
            if (desc.workEnergyPerTick <= 0)
                return true;
            if (planet.gasTotalHeat == 0)
                return true;
            double power = desc.stationCollectSpeed * planet.gasTotalHeat;
            return power != 0 && 1 - desc.workEnergyPerTick / (power / 60) > 0;
        }

        internal static Plan Analyze(PlanetData planet)
        {
            var result = new Plan();
            if (!CanCollect(planet) || Item == null)
            {
                result.Status = Status.NotGas;
                return result;
            }
            if (!Powered(planet))
            {
                result.Status = Status.NoPower;
                return result;
            }
            PlanetFactory factory = planet.factory;
            var existing = new List<Entry>();
            EntityData[] entities = factory.entityPool;
            for (int id = 1; id < factory.entityCursor && id < entities.Length; id++)
                if (entities[id].id == id && IsCollector(entities[id].protoId))
                    existing.Add(new Entry(id, entities[id].protoId, entities[id].pos, true, true));
            PrebuildData[] prebuilds = factory.prebuildPool;
            for (int id = 1; id < factory.prebuildCursor && id < prebuilds.Length; id++)
                if (prebuilds[id].id == id && IsCollector(prebuilds[id].protoId))
                    existing.Add(new Entry(-id, prebuilds[id].protoId, prebuilds[id].pos, false,
                        prebuilds[id].itemRequired == 0));
            result.Existing = existing.Count;
            // More than 40 collectors stops the plan before any matching.
            if (existing.Count > Target)
            {
                result.Status = Status.TooMany;
                return result;
            }
            List<Vector3> targets = Targets(planet, existing, out bool aligned, out bool tooSmall);
            result.Aligned = aligned;
            if (tooSmall)
            {
                result.Status = Status.TooSmall;
                return result;
            }
            var claimed = new bool[targets.Count];
            foreach (Entry entry in existing)
            {
                // Only built entities can be kept; every prebuild goes to Dismantle, and its
                // target, if any, stays Missing.
                int match = entry.IsEntity ? Match(targets, claimed, entry.Pos) : -1;
                if (match >= 0)
                {
                    claimed[match] = true;
                    result.Kept++;
                    continue;
                }
                result.Dismantle.Add(entry);
            }
            for (int i = 0; i < targets.Count; i++)
                if (!claimed[i])
                    result.Missing.Add(targets[i]);
            result.Status = result.Missing.Count == 0 && result.Dismantle.Count == 0 ? Status.Done : Status.Ready;
            return result;
        }

        /// <summary>
        /// The segment comes from the main grid, or from the radius rounded to a multiple of 4. The
        /// equator longitude count times 5 gives mesh; when mesh is a multiple of 40, targets sit
        /// on every (mesh/40)th mesh step. Each phase offset is tried, and the one keeping the most
        /// existing entities wins, with ties going to the earlier phase. Example: mesh 200 gives
        /// spacing 5, with phases 0 to 4 at angles (phase + 5i)·2π/200. Otherwise the 40 targets
        /// are spread evenly around the equator. The ring radius is realRadius + 0.2 + 2.5% of
        /// realRadius.
        /// </summary>
        private static List<Vector3> Targets(PlanetData planet, List<Entry> existing, out bool aligned, out bool tooSmall)
        {
            PlanetGrid grid = planet.aux?.mainGrid;
            int segment = grid != null ? grid.segment : (int)(planet.radius / 4f + 0.1f) * 4;
            int mesh = PlanetGrid.DetermineLongitudeSegmentCount(0, segment) * 5;
            aligned = mesh > 0 && mesh % Target == 0;
            int phases = aligned ? mesh / Target : 1;
            float radius = planet.realRadius + 0.2f + planet.realRadius * 0.025f;
            List<Vector3> best = null;
            int bestKept = -1;
            for (int phase = 0; phase < phases; phase++)
            {
                var candidate = new List<Vector3>(Target);
                int spacing = aligned ? mesh / Target : 0;
                for (int i = 0; i < Target; i++)
                {
                    float angle = aligned ? (phase + i * spacing) * 2 * Mathf.PI / mesh : i * 2 * Mathf.PI / Target;
                    // Snapped to the grid when one exists. y is zeroed so each target lies on the
                    // equator plane before scaling.
                    Vector3 ground = grid != null ? grid.SnapTo(angle, 0) :
                        new Vector3(Mathf.Sin(angle), 0, -Mathf.Cos(angle));
                    ground.y = 0;
                    candidate.Add(ground.normalized * radius);
                }
                var claimed = new bool[candidate.Count];
                int kept = 0;
                foreach (Entry entry in existing)
                    if (entry.IsEntity && Match(candidate, claimed, entry.Pos) >= 0)
                        kept++;
                if (kept > bestKept)
                {
                    best = candidate;
                    bestKept = kept;
                }
            }
            best ??= new List<Vector3>();
            tooSmall = !Spaced(best);
            return best;
        }

        /// <summary>
        /// Checks each neighbouring pair, including last to first; an empty list passes.
        /// </summary>
        internal static bool Spaced(List<Vector3> targets)
        {
            for (int i = 0; i < targets.Count; i++)
                if ((targets[i] - targets[(i + 1) % targets.Count]).sqrMagnitude < MinimumSpacingSquared)
                    return false;
            return true;
        }

        /// <summary>
        /// Returns the first unclaimed target within 1 unit. Claiming it is left to the caller.
        /// </summary>
        internal static int Match(List<Vector3> targets, bool[] claimed, Vector3 pos)
        {
            for (int i = 0; i < targets.Count; i++)
                if (!claimed[i] && (targets[i] - pos).sqrMagnitude < MatchSquared)
                    return i;
            return -1;
        }

        internal static bool IsCollector(int protoId)
            => LDB.items.Select(protoId)?.prefabDesc?.isCollectStation == true;

        /// <summary>
        /// Returns built (paid and finished), removed, and missing (placed without payment, so it
        /// still needs the item).
        /// </summary>
        internal static (int built, int removed, int missing) Execute(Player player, PlanetData planet, Plan plan)
        {
            PlanetFactory factory = planet.factory;
            ItemProto proto = Item;
            PrefabDesc desc = proto?.prefabDesc;
            int built = 0, removed = 0, missing = 0;
            if (player == null || factory == null || desc == null)
                return (0, 0, 0);
            foreach (Entry entry in plan.Dismantle)
                if (Remove(player, factory, entry))
                    removed++;
            foreach (Vector3 pos in plan.Missing)
            {
                Quaternion rot = Maths.SphericalRotation(pos, 0f);
                var data = new PrebuildData
                {
                    protoId = (short)proto.ID,
                    modelIndex = (short)desc.modelIndex,
                    pos = pos,
                    pos2 = pos,
                    rot = rot,
                    rot2 = rot
                };
                bool paid = Take(player, proto.ID);
                // An unpaid prebuild is left needing one item.
                data.itemRequired = paid ? 0 : 1;
                int id = Spawn(factory, data);
                if (id <= 0)
                {
                    // The item taken is returned when placement failed.
                    if (paid)
                        player.TryAddItemToPackage(proto.ID, 1, 0, true, 0, false);
                    continue;
                }
                if (!paid)
                {
                    missing++;
                    continue;
                }
                if (planet.factoryLoaded)
                    factory.BuildFinally(player, id, true, true);
                else
                    factory.BuildFinally(player, id, false, false);
                built++;
            }
            return (built, removed, missing);
        }

        /// <summary>
        /// Entities go through the dismantle action. A prebuild refunds its item when paid, then is
        /// removed, and always reports success.
        /// </summary>
        private static bool Remove(Player player, PlanetFactory factory, Entry entry)
        {
            if (entry.IsEntity)
                return player.controller.actionBuild.DoDismantleObject(entry.ObjectId);
            if (entry.Recoverable && entry.ProtoId > 0)
                player.TryAddItemToPackage(entry.ProtoId, 1, 0, true, 0, false);
            factory.RemovePrebuildWithComponents(-entry.ObjectId);
            return true;
        }

        /// <summary>
        /// Clones parameters so the pool does not share the caller's array.
        /// </summary>
        private static int Spawn(PlanetFactory factory, PrebuildData data)
        {
            if (data.parameters != null)
                data.parameters = (int[])data.parameters.Clone();
            return factory.AddPrebuildDataWithComponents(data);
        }

        /// <summary>
        /// Takes one item from the hand first, then from the tail of the package; success means one
        /// item actually came out.
        /// </summary>
        private static bool Take(Player player, int item)
        {
            if (player.inhandItemId == item && player.inhandItemCount > 0)
            {
                player.UseHandItems(1, out _);
                return true;
            }
            int consumed = 1;
            int request = item;
            int inc = 0;
            player.package.TakeTailItems(ref request, ref consumed, out inc, false);
            return consumed == 1;
        }
    }
}
