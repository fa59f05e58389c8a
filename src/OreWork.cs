/*
 * Plans and queues mining machines for one solid ore deposit. A static entry point first picks the
 * deposit from the cursor, from the nearest vein, or from a batch seed list, and checks that any
 * existing miners can be replaced. It then builds the worker, whose constructor starts background
 * prospecting. The owner calls Tick once per frame until it returns true. Each tick validates
 * candidate poses against the native survey in time-limited slices, can add refinement or dense
 * probe rounds, and passes the collected sites to a background layout selection. Commit then
 * rechecks the world and submits the chosen sites. The choices and costs lists grow together and
 * are addressed by the indices the layout returns, and Dispose cancels whichever background task
 * is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace AutoMiner {
    /// <summary>
    ///     Prospects off the main thread, then validates survivors against native sites.
    /// </summary>
    internal sealed class OreWork : IDisposable {
        /// <summary>
        /// Compared with item.ID to decide whether the large-machine rules apply: single connected
        /// cluster, fewer layout slots, polishing and the full-coverage early stop.
        /// </summary>
        private const int AdvancedMiningMachineId = 2316;
        /// <summary>
        /// StartPicked uses this ID to choose which minimum node count applies when checking the
        /// target set.
        /// </summary>
        private const int MiningMachineId = 2301;
        /// <summary>
        /// Caps how many probes one tick may run, across the proposal, dense and refinement loops
        /// together, and also caps the anchors used for dense refinement.
        /// </summary>
        private const int DenseAnchors = 12;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        /// <summary>
        /// int.MaxValue means no early stop. For a large machine it is lowered once, after the
        /// first probe that covers every target, so only a short window of further proposals is
        /// tried.
        /// </summary>
        private int stopAfterFull = int.MaxValue;

        // Parallel arrays describing the native sites that were kept:
        //   choices: the raw native settlement result;  costs: aim distance + facing
        //   penalty.
        private readonly List<VerifiedSite> choices = new List<VerifiedSite>();
        /// <summary>
        /// The index of a cost always matches the index of its site in choices. Accept appends to
        /// both lists, and PolishBest replaces an entry in both at the same index, so layout
        /// indices stay valid for both lists.
        /// </summary>
        private readonly List<double> costs = new List<double>();
        /// <summary>
        /// Preview of the objects the replacement would dismantle. Commit compares it with a fresh
        /// preview before removing anything.
        /// </summary>
        private readonly List<WorldOps.ObjectStamp> removal;
        /// <summary>
        /// IDs taken from the removal preview. They are passed to every native evaluation as its
        /// blocked set.
        /// </summary>
        private readonly HashSet<int> removals;
        private readonly BuriedVeins restoration;
        private readonly HashSet<int> targets;
        /// <summary>
        /// Target vein positions captured at start. SnapshotSame compares live veins against these
        /// exact values, and RefreshSnapshot rewrites them after foundations are laid.
        /// </summary>
        private readonly Dictionary<int, Vector3> initialNodes;
        private readonly Player player;
        private readonly PlanetData planet;
        private readonly PlanetFactory factory;
        private readonly BuildTool_Click click;
        private readonly ItemProto item;
        private readonly PrefabDesc desc;
        private readonly bool large;
        private readonly Planning.PlacementRules rules;
        private readonly int minimumNodes;
        private readonly int group;
        private readonly EVeinType type;
        private readonly Dictionary<string, int> rejections = new Dictionary<string, int>();
        /// <summary>
        /// Target IDs in sorted order, so the dense generator and the layout search always get the
        /// same sequence for the same deposit.
        /// </summary>
        private readonly int[] targetOrder;
        /// <summary>
        /// Direction the player was facing at start. Accept uses it to add a facing penalty to each
        /// site's cost.
        /// </summary>
        private readonly Vector3 viewForward;
        private readonly Vector3 aim;
        private readonly CursorSite cursor;
        /// <summary>
        /// Liveness check for batch runs. When set, it takes precedence over every interactive
        /// check in Current.
        /// </summary>
        private readonly Func<bool> batchCurrent;
        /// <summary>
        /// Liveness check for the panel-driven nearest-deposit run, used in place of the held-item
        /// and tool checks.
        /// </summary>
        private readonly Func<bool> panelCurrent;
        private readonly DepositUse previousUse;
        /// <summary>
        /// Background prospecting. It yields the ranked proposals and the extra dense small-miner
        /// probe poses, which is an empty array when dense search is off.
        /// </summary>
        private readonly Task<(Planning.Prospect[], Planning.SurfacePose[])> search;
        /// <summary>
        /// Non-null only while a layout selection is pending or finished but not yet consumed.
        /// TickCore clears it as soon as it reads the result.
        /// </summary>
        private Task<int[]> layoutSearch;
        private Planning.SurfacePose[] denseProbes;
        private Planning.SurfacePose[] smallProbes;
        /// <summary>
        /// Layout that a small-miner refinement round started from. It is null when no refinement
        /// is active, and it is committed if the round adds no new site.
        /// </summary>
        private int[] smallBaseline;
        private int smallNext, beforeRefining;
        /// <summary>
        /// Incumbent layout handed to the dense phase. It may be empty when nothing was found
        /// before dense probing began.
        /// </summary>
        private int[] fastPlan;
        private int[] firstDensePlan;
        private int denseNext;
        private bool densePhase, denseRefining;
        private bool cursorChecked;
        private int rangeSkipped;
        /// <summary>
        /// Site accepted from the exact cursor pose. Commit revalidates it with the cursor pivot
        /// instead of a default probe point.
        /// </summary>
        private VerifiedSite exactChoice;
        private int maxNativeNodes;
        private int maxTargetNodes;
        private int foundations, stalledFrames;
        private NativeSurvey survey;
        private Planning.Prospect[] proposals;
        private int next;
        private int nativeChecks;
        private EBuildCondition lastCondition;

        /// <summary>
        /// Stays Blocked unless Commit sets Existing, Interrupted or Placed, so a batch owner reads
        /// Blocked for every early exit.
        /// </summary>
        internal BatchResult BatchOutcome { get; private set; } = BatchResult.Blocked;
        /// <summary>
        /// Target nodes left uncovered after a commit. Batch owners can seed a later pass from this
        /// list.
        /// </summary>
        internal List<int> Uncovered { get; } = new List<int>();

        /// <summary>
        /// Copies the context, derives the sorted target set and the player's facing, then starts
        /// background prospecting. That background work sees only local copies and plain sample
        /// arrays, never the game objects.
        /// </summary>
        private OreWork(Player player, PlanetData planet, BuildTool_Click click, ItemProto item,
            PrefabDesc desc, VeinData selected, Vector3 aim, List<VeinData> ore,
            Dictionary<int, Vector3> targetSnapshot, DepositUse previousUse,
            List<WorldOps.ObjectStamp> removal, Planning.PlacementRules rules,
            CursorSite cursor = null, Func<bool> batchCurrent = null,
            int groupOverride = int.MinValue, BuriedVeins restoration = null,
            Func<bool> panelCurrent = null) {
            this.player = player;
            this.planet = planet;
            this.click = click;
            this.item = item;
            this.desc = desc;
            this.aim = aim;
            this.previousUse = previousUse;
            this.removal = removal;
            this.cursor = cursor;
            this.batchCurrent = batchCurrent;
            this.panelCurrent = panelCurrent;
            this.restoration = restoration;
            factory = planet.factory;
            removals = WorldOps.ObjectIds(removal);
            large = item.ID == AdvancedMiningMachineId;
            this.rules = rules;
            // The minimum node count comes from the rule set, using the small-machine minimum
            // whenever the item is not the large machine.
            minimumNodes = rules.MinimumFor(!large);
            // int.MinValue is the sentinel for "use the selected vein's group". Large-machine and
            // batch callers pass -1 instead.
            group = groupOverride == int.MinValue ? selected.groupIndex : groupOverride;
            type = selected.type;
            initialNodes = targetSnapshot;
            targets = new HashSet<int>(targetSnapshot.Keys);
            targetOrder = new int[targets.Count];
            targets.CopyTo(targetOrder);
            Array.Sort(targetOrder);
            // Uses the cursor pose rotation when a cursor exists. Otherwise it uses the spherical
            // frame at aim, turned by the click tool's yaw, or 0 without a click tool.
            viewForward = (cursor != null ? cursor.Pose.Rotation :
                           Maths.SphericalRotation(aim,
                                                   click != null ? click.yaw : 0f)) *
                          Vector3.forward;
            // Points are projected onto a sphere of radius 200, so vein height does not affect the
            // distances compared here or in the cluster search.
            var anchor = selected.pos.normalized * 200f;
            var radius = 0f;
            foreach (var pt in targetSnapshot.Values) {
                radius = Mathf.Max(radius, (pt.normalized * 200f - anchor).magnitude);
            }

            // The sample area is the farthest target's distance plus 50, squared for sqrMagnitude.
            // For example, a farthest target 30 units from the anchor gives 80² = 6400, so veins
            // more than 80 units away are never sampled.
            var limit = (radius + 50f) * (radius + 50f);
            var detached = new List<Planning.OreSample>();
            foreach (var vein in ore) {
                var point = vein.pos.normalized * 200f;
                if ((point - anchor).sqrMagnitude > limit) {
                    continue;
                }

                // Each sample keeps its resource type and records whether it belongs to the target
                // set, so prospecting can tell target nodes from other ore nearby.
                detached.Add(new Planning.OreSample(vein.id, (int)vein.type,
                                                    VerifiedSite.ToNum(point), targets.Contains(vein.id)));
            }

            // Each existing miner root becomes a hint pose (unit up and forward) for prospecting.
            // With no existing miners the array is empty.
            var hints = new Planning.SurfacePose[previousUse.Roots.Count];
            for (var i = 0; i < hints.Length; i++) {
                var root = previousUse.Roots[i];
                hints[i] = new Planning.SurfacePose(VerifiedSite.ToNum(root.Position.normalized),
                                                    VerifiedSite.ToNum(root.Rotation *
                                                                       Vector3.forward));
            }

            var samples = detached.ToArray();
            var searchCenter = VerifiedSite.ToNum(aim);
            var heading = VerifiedSite.ToNum(viewForward);
            // Everything the task needs is copied into locals first, so the lambda never reads
            // instance fields from the worker thread.
            var token = cancel.Token;
            var resource = (int)type;
            var useLarge = large;
            // Dense probes are generated only for small machines, only outside batch runs, and
            // only when the rules enable them.
            var dense = !large && batchCurrent == null && rules.DenseSmallMiners;
            var denseTargets = dense
                ? Array.ConvertAll(targetOrder,
                                   id => VerifiedSite.ToNum(targetSnapshot[id].normalized * 200f))
                : null;
            var minimum = minimumNodes;
            // Passing the token means a cancel before start leaves the task canceled, and
            // GetResult would then throw in TickCore.
            search = Task.Run(() => {
                var prospects = Planning.Prospecting.Generate(samples, resource,
                                                              useLarge, searchCenter,
                                                              heading, hints, token);
                var denseProbes = dense
                    ? Planning.SmallDense.Generate(denseTargets, heading, minimum, token)
                    : Array.Empty<Planning.SurfacePose>();
                return (prospects, denseProbes);
            }, token);
        }

        internal static OreWork Start(Player player, PlanetData planet,
                                      BuildTool_Click click, ItemProto item,
                                      PrefabDesc desc, Planning.PlacementRules rules,
                                      CursorSite cursor, Vector3 aim) {
            // Without a valid aim point nothing is picked and no worker is created.
            if (!CursorSite.HasPoint(aim)) {
                return null;
            }

            // PickDeposit may move aim onto the raycast vein's position, and that updated aim is
            // what the worker uses.
            var selected = PickDeposit(player, planet, desc, cursor, ref aim,
                                       rules.RestoreBuried,
                                       out var ore, out var buried);
            return StartPicked(player, planet, click, item, desc, rules, cursor, aim,
                               selected, ore, buried);
        }

        internal static OreWork StartNearestDense(Player player, PlanetData planet,
                                                   ItemProto item,
                                                   Planning.PlacementRules rules,
                                                   Func<bool> current) {
            // Works without a cursor or click tool. Visible veins, and buried ones when
            // restoration is allowed, compete by distance from the player's position.
            var selected = ReadNearestDenseDeposit(planet, player.position,
                                                   rules.RestoreBuried, out var ore,
                                                   out var buried);
            // An id of 0 is the default VeinData, meaning no vein passed the filters.
            if (selected.id == 0) {
                AutoMinerPlugin.Notify("本地星球没有可选的固体矿簇。", "There is no selectable solid deposit on this planet.");
                return null;
            }

            // The deposit position serves as aim, and the caller's callback becomes panelCurrent,
            // so Current skips the held-item and tool checks.
            return StartPicked(player, planet, null, item, item.prefabDesc, rules, null,
                               selected.pos, selected, ore, buried, current);
        }

        internal static VeinData ReadNearestDenseDeposit(PlanetData planet,
                                                         Vector3 position,
                                                         bool allowRestore,
                                                         out List<VeinData> ores,
                                                         out List<VeinData> buried) {
            // buried stays null when restoration is off. That null is also the signal that buried
            // veins must be skipped.
            ores = new List<VeinData>();
            buried = allowRestore ? new List<VeinData>() : null;
            var factory = planet.factory;
            var surface = position.normalized * planet.realRadius;
            var distance = float.PositiveInfinity;
            var selected = new VeinData();
            // Slot 0 is never read, and the loop stops at the lower of veinCursor and the pool
            // length, so a stale cursor cannot index past the array.
            for (var i = 1; i < factory.veinCursor && i < factory.veinPool.Length; i++) {
                if (!WorldOps.TryVein(factory, i, out var vein) || vein.type == EVeinType.Oil ||
                    vein.groupIndex <= 0) {
                    continue;
                }

                if (WorldOps.Visible(planet, vein)) {
                    ores.Add(vein);
                } else if (buried == null ||
                           !BuriedVeins.IsBuried(vein.type, planet.realRadius,
                                                 vein.pos.magnitude)) {
                    continue;
                } else {
                    buried.Add(vein);
                }

                // Distances are measured between points projected onto the planet radius, so depth
                // does not change which vein is nearest. Strict < keeps the first of equal
                // candidates.
                var gap = (vein.pos.normalized * planet.realRadius - surface).sqrMagnitude;
                if (gap < distance) {
                    distance = gap;
                    selected = vein;
                }
            }

            return selected;
        }

        private static OreWork StartPicked(Player player, PlanetData planet,
                                           BuildTool_Click click, ItemProto item,
                                           PrefabDesc desc, Planning.PlacementRules rules,
                                           CursorSite cursor, Vector3 aim, VeinData selected,
                                           List<VeinData> ore, List<VeinData> buried,
                                           Func<bool> panelCurrent = null) {
            var factory = planet.factory;
            if (selected.type == EVeinType.Oil) {
                AutoMinerPlugin.Notify("这里是原油井，请手持原油萃取站。", "This is an oil seep; hold an Oil Extractor.");
                return null;
            }

            if (selected.id <= 0 || selected.groupIndex <= 0) {
                AutoMinerPlugin.Notify("光标附近没有可选的固体矿点。", "No selectable solid ore near the cursor.");
                return null;
            }

            // Capture may return null, in which case no projection happens. Otherwise AddProjected
            // can add veins to ore and replace selected through the ref.
            var restoration = BuriedVeins.Capture(player, planet, selected, buried,
                                                  rules.AllowOutsideRange);
            restoration?.AddProjected(ore, ref selected);
            // Even after projection the selected vein must be visible. A buried seed that could
            // not be restored stops here.
            if (!WorldOps.Visible(planet, selected)) {
                AutoMinerPlugin.Trace($"buried deposit unavailable: group={
                    selected.groupIndex}, seed={selected.id}");
                AutoMinerPlugin.Notify("光标所指的掩埋矿脉无法恢复，请检查建筑、黑雾基地或建造范围。",
                                       "The buried deposit cannot be restored. Check buildings, Dark Fog bases, and build range.");
                return null;
            }
            var target = new Dictionary<int, Vector3>();
            var ids = new HashSet<int>();
            // A large machine serves one connected family.
            var large = item.ID == AdvancedMiningMachineId;
            // A large machine targets the cluster connected to the selected vein. A small machine
            // targets every visible vein of the same group and type.
            if (large) {
                AddCluster(ore, selected.id, target, ids);
            } else {
                foreach (var vein in ore.Where(vein => vein.groupIndex == selected.groupIndex &&
                                                       vein.type == selected.type)) {
                    target.Add(vein.id, vein.pos);
                    ids.Add(vein.id);
                }
            }

            var minimum = rules.MinimumFor(item.ID == MiningMachineId);
            // For example, with a minimum of 3 and only two usable nodes in the group, no worker
            // is created.
            if (target.Count < minimum) {
                AutoMinerPlugin.Notify($"本群不足 { minimum } 个可采矿点，不铺设小矿机。",
                                       $"The deposit has fewer than { minimum } available nodes. No Mining Machine was placed.");
                return null;
            }

            // A pending miner on the deposit, or an old miner that also serves other nodes, stops
            // the run before anything is previewed.
            var use = DepositUse.Capture(factory, ids, rules.ReplaceExistingMiners);
            if (use.Pending || use.Shared) {
                Report(use.Pending ? Problem.Pending : Problem.SharedDeposit);
                return null;
            }

            // Interactive runs never allow distant removal here, while batch runs follow the rule.
            // A null preview means the dismantle is not possible.
            var removal = WorldOps.PreviewRemoval(player, factory, use.Roots, false);
            if (removal == null) {
                Report(Problem.Connections);
                return null;
            }

            // Large machines get group -1. IsAnotherDeposit then compares the target membership
            // instead of the group for them.
            return new OreWork(player, planet, click, item, desc, selected, aim, ore,
                               target, use, removal, rules, cursor,
                               panelCurrent: panelCurrent,
                               groupOverride: large ? -1 : selected.groupIndex,
                               restoration: restoration);
        }

        internal bool PointsToAnotherDeposit(CursorSite cursor, Vector3 aim) {
            // Re-picks at a new cursor position. The aim passed in is a copy, so this worker's own
            // aim is unchanged.
            var selected = PickDeposit(player, planet, desc, cursor, ref aim,
                                       rules.RestoreBuried, out _, out _);
            return IsAnotherDeposit(large, type, group, targets, selected);
        }

        internal static bool IsAnotherDeposit(bool large, EVeinType ore, int group,
                                              HashSet<int> targets, VeinData picked) {
            // Nothing picked means not another deposit. Oil always counts as another deposit, and
            // ungrouped veins never do. Otherwise a type change counts, and so does a group change
            // for small machines or a vein outside the targets for large ones. For example, a
            // large run targeting {4,5,6} that now points at vein 9 of the same type returns true.
            if (picked.id <= 0 || picked.type == EVeinType.None) {
                return false;
            }
            if (picked.type == EVeinType.Oil) {
                return true;
            }
            if (picked.groupIndex <= 0) {
                return false;
            }
            return picked.type != ore ||
                   (large ? !targets.Contains(picked.id) : picked.groupIndex != group);
        }

        private static VeinData PickDeposit(Player player, PlanetData planet,
                                            PrefabDesc desc, CursorSite cursor,
                                            ref Vector3 aim, bool allowRestore,
                                            out List<VeinData> ores, out List<VeinData> buried) {
            var factory = planet.factory;
            // raycast may be null, in which case neither the hit vein nor the hit entity is used.
            var ray = player.controller.cmd.raycast;
            ores = new List<VeinData>();
            buried = allowRestore ? new List<VeinData>() : null;
            if (!CursorSite.HasPoint(aim)) {
                return default;
            }

            var selected = default(VeinData);
            // A vein hit directly by the ray wins if it is visible. An oil hit returns at once so
            // the caller can report the oil message.
            var hasSelected =
                WorldOps.TryVein(factory, ray != null ? ray.castVein.id : 0,
                                 out var castVein) && WorldOps.Visible(planet, castVein);
            if (hasSelected && castVein.type == EVeinType.Oil) {
                return castVein;
            }

            var exact = new HashSet<int>();
            if (ray != null && !hasSelected) {
                // A positive entity id is used as is, otherwise the negated prebuild id. The veins
                // read from that miner become the exact set that restricts the search.
                var source = ray.castEntity.id > 0
                    ? ray.castEntity.id
                    : -ray.castPrebuild.id;
                WorldOps.ReadSolidMinerVeins(factory, source, exact);
            }

            // With no direct hit and no exact set, the cursor's preferred node may supply the
            // selection. The full scan below still runs so ores and buried get filled.
            if (hasSelected) {
                selected = castVein;
                aim = castVein.pos;
            } else if (exact.Count == 0 && cursor != null &&
                       WorldOps.TryVein(factory,
                                        cursor.PreferredNode(factory, planet, aim),
                                        out var cursorSelected)) {
                selected = cursorSelected;
                hasSelected = true;
            }

            // Without an exact set, a vein must lie within 12 units of aim (144 squared) to be
            // picked. With an exact set, the nearest member wins at any distance.
            var best = exact.Count == 0 ? 12f * 12f : float.PositiveInfinity;
            var anchor = aim.normalized * planet.realRadius;
            for (var i = 1; i < factory.veinCursor && i < factory.veinPool.Length; i++) {
                if (!WorldOps.TryVein(factory, i, out var vein) || vein.type == EVeinType.Oil ||
                    vein.groupIndex <= 0) {
                    continue;
                }

                if (!WorldOps.Visible(planet, vein)) {
                    if (buried != null &&
                        BuriedVeins.IsBuried(vein.type, planet.realRadius,
                                             vein.pos.magnitude)) {
                        buried.Add(vein);
                    }
                    continue;
                }

                ores.Add(vein);
                // Every visible vein is added to ores, but only unselected candidates from the
                // exact set, when one exists, compete on distance.
                if (hasSelected || exact.Count != 0 && !exact.Contains(i)) {
                    continue;
                }

                var value = (vein.pos.normalized * planet.realRadius -
                             anchor).sqrMagnitude;
                if (value < best) {
                    best = value;
                    selected = vein;
                }
            }

            // The geometric preference overrides the nearest-vein choice, but only when neither
            // the ray, an exact set nor the preferred node decided.
            if (!hasSelected && exact.Count == 0 && cursor != null &&
                WorldOps.TryVein(factory,
                                 cursor.PreferredGeometricNode(ores, desc, aim,
                                                               planet.realRadius),
                                 out var geometricSelected)) {
                selected = geometricSelected;
            }

            // Buried veins are considered only when no visible vein was chosen, and only within 6
            // units of aim.
            if (selected.id == 0 && buried != null) {
                var buriedBest = 6f * 6f;
                foreach (var vein in buried) {
                    var value = (vein.pos.normalized * planet.realRadius -
                                 anchor).sqrMagnitude;
                    if (value < buriedBest) {
                        buriedBest = value;
                        selected = vein;
                    }
                }
            }

            return selected;
        }

        private static void AddCluster(List<VeinData> ores, int seed, Dictionary<int, Vector3> target,
                                       HashSet<int> ids) {
            // Later duplicates of an id overwrite earlier ones. If the seed is missing, target
            // stays empty and the caller's minimum check rejects it.
            var byId = new Dictionary<int, VeinData>();
            foreach (var vein in ores) {
                byId[vein.id] = vein;
            }

            if (!byId.TryGetValue(seed, out var first)) {
                return;
            }

            var pending = new Queue<int>();
            ids.Add(seed);
            target[seed] = first.pos;
            pending.Enqueue(seed);
            // Breadth-first growth: a vein of the seed's type joins when it is within 24 units, on
            // the radius-200 sphere, of any vein already in the cluster. With A–B at 20 and B–C at
            // 20 but A–C at 40, all three join through B.
            while (pending.Count > 0) {
                var center = byId[pending.Dequeue()];
                var point = center.pos.normalized * 200f;
                foreach (var vein in ores) {
                    if (ids.Contains(vein.id) || vein.type != first.type) {
                        continue;
                    }

                    var other = vein.pos.normalized * 200f - point;
                    if (other.sqrMagnitude > 24f * 24f) {
                        continue;
                    }

                    ids.Add(vein.id);
                    target[vein.id] = vein.pos;
                    pending.Enqueue(vein.id);
                }
            }
        }

        private enum Problem {
            Pending,
            SharedDeposit,
            Connections,
            Materials,
            Changed,
            Coverage
        }

        /// <summary>
        /// Each problem maps to one notification, with a Chinese text and an English text.
        /// </summary>
        private static void Report(Problem problem) {
            switch (problem) {
                case Problem.Pending:
                    AutoMinerPlugin.Notify("这片矿已有待建矿机，请先建完或取消。", "A mining machine is already pending here. Build or cancel it first.");
                    break;
                case Problem.SharedDeposit:
                    AutoMinerPlugin.Notify("旧矿机同时开采其他矿群，已保留原设施。", "An existing miner also serves another deposit. Nothing was removed.");
                    break;
                case Problem.Connections:
                    AutoMinerPlugin.Notify("有矿机正在执行物流任务，或拆除涉及其他设施或超出范围。已保留原设施。",
                                           "Existing logistics, connected facilities, or dismantle range prevent replacement. Nothing was removed.");
                    break;
                case Problem.Materials:
                    AutoMinerPlugin.Notify("没有足够的采矿机，已保留原设施。", "Not enough mining machines. Nothing was removed.");
                    break;
                case Problem.Changed:
                    AutoMinerPlugin.Notify("矿脉或连接已变化，请重试。", "The deposit or its connections changed. Try again.");
                    break;
                case Problem.Coverage:
                    AutoMinerPlugin.Notify("没有找到能保留原有矿点覆盖的合法方案。小矿机换小矿机时，累计点次也不能降低。已保留原设施。",
                                           "No valid replacement preserves the existing nodes and, for small-to-small replacement, the existing total bindings. Nothing was removed.");
                    break;
            }
        }

        internal static OreWork StartBatch(Player player, PlanetData planet,
                                           ItemProto item, BatchDeposit deposit,
                                           List<VeinData> ores, Planning.PlacementRules rules,
                                           Func<bool> current, out BatchResult result) {
            // The result stays Blocked for every null return below except the interrupted and
            // existing cases.
            result = BatchResult.Blocked;
            if (!current()) {
                result = BatchResult.Interrupted;
                return null;
            }

            AutoMinerPlugin.Note($"batch task start: group={
                deposit.Group}, type={deposit.Type}, seeds={deposit.Seeds.Count
                }, replace={rules.ReplaceExistingMiners}");
            var factory = planet.factory;
            var target = new Dictionary<int, Vector3>();
            var ids = new HashSet<int>();
            var selected = default(VeinData);
            // Seeds that are gone, hidden or of another type are dropped. The first surviving seed
            // becomes selected and supplies the aim.
            foreach (var id in deposit.Seeds) {
                if (!WorldOps.TryVein(factory, id, out var vein) ||
                    !WorldOps.Visible(planet, vein) || vein.type != deposit.Type) {
                    continue;
                }

                target.Add(vein.id, vein.pos);
                ids.Add(vein.id);
                if (selected.id == 0) {
                    selected = vein;
                }
            }

            if (selected.id == 0) {
                AutoMinerPlugin.Note($"batch task blocked: group={deposit.Group
                    }, type={deposit.Type}, seeds={deposit.Seeds.Count
                    }, reason=no live nodes");
                return null;
            }

            var use = DepositUse.Capture(factory, ids, rules.ReplaceExistingMiners);
            // With replacement off, a deposit whose nodes are all already retained by miners needs
            // nothing. A pending miner is reported the same way.
            if (use.Pending || !rules.ReplaceExistingMiners &&
                use.Retained.IsSupersetOf(ids)) {
                result = BatchResult.Existing;
                return null;
            }

            // A shared deposit returns null with the result left at Blocked.
            if (use.Shared) {
                return null;
            }

            var removal = WorldOps.PreviewRemoval(player, factory, use.Roots,
                                                  rules.AllowDistantRemoval);
            if (removal == null) {
                AutoMinerPlugin.Note($"batch task blocked: group={deposit.Group
                    }, type={deposit.Type}, nodes={ids.Count
                    }, roots={use.Roots.Count}, reason=dismantle");
                return null;
            }

            // No click tool or cursor is used, group is -1, and batchCurrent drives Current and
            // changes several Commit and NoPlacement paths.
            return new OreWork(player, planet, null, item, item.prefabDesc, selected, selected.pos,
                               ores, target, use, removal, rules,
                               batchCurrent: current, groupOverride: -1);
        }

        internal int CoveredNodes { get; private set; }
        internal int TargetNodes { get; private set; }
        /// <summary>
        /// Clamped at zero. For example, 7 covered of 9 targets gives 2, and a stale larger
        /// CoveredNodes gives 0 rather than a negative number.
        /// </summary>
        internal int CoverageGap => Math.Max(0, TargetNodes - CoveredNodes);

        /// <summary>
        /// Covers the same planet, factory and player checks as Current, without the run state or
        /// the input state. It lets batch runs wait through short losses of Current.
        /// </summary>
        private bool WorldSame =>
            GameMain.localPlanet == planet && planet.factory == factory &&
            planet.factoryLoaded && GameMain.mainPlayer == player && player.factory == factory;

        internal bool Current {
            get {
                // World identity is checked first, so the callbacks are only consulted while the
                // planet, factory and player are unchanged.
                if (!GameMain.isRunning || GameMain.localPlanet != planet ||
                    planet.factory != factory || !planet.factoryLoaded ||
                    player != GameMain.mainPlayer) {
                    return false;
                }

                if (batchCurrent != null) {
                    return batchCurrent();
                }

                if (panelCurrent != null) {
                    return panelCurrent();
                }

                // An interactive run stays current only while the same item is held, the build
                // stage is 0, and the same tool is active (or globe view when there is no tool).
                // It also needs no blueprint mode and the replacement setting unchanged since the
                // rules were captured.
                return player.inhandItemId == item.ID &&
                       player.controller.cmd.stage == 0 &&
                       player.controller.actionBuild.activeTool == click &&
                       (click != null || UIGame.viewMode == EViewMode.Globe) &&
                       player.controller.actionBuild.blueprintMode == EBlueprintMode.None &&
                       rules.ReplaceExistingMiners ==
                       AutoMinerPlugin.ReplacementEnabled;
            }
        }

        internal bool Tick() {
            // Buried restoration is staged only while it is unpublished and the run is current.
            // Otherwise the core tick runs directly.
            if (restoration == null || restoration.Published || !Current) {
                return TickCore();
            }
            // Staging waits until no background task is running, so a frame's staging never
            // overlaps an unfinished search.
            if (!search.IsCompleted || layoutSearch is { IsCompleted: false }) {
                return false;
            }
            // A failed stage means the buried deposit changed, and the run ends with true.
            if (!restoration.Stage()) {
                AutoMinerPlugin.Trace($"buried deposit changed before validation: group={
                    group}");
                Report(Problem.Changed);
                return true;
            }
            try {
                return TickCore();
            }
            finally {
                // EndFrame runs even if TickCore throws, so the staged state never outlives the
                // frame.
                restoration.EndFrame();
            }
        }

        /// <summary>
        /// Returns true when the run is finished, whether it placed, reported or dropped, and false
        /// when it must be ticked again next frame.
        /// </summary>
        private bool TickCore() {
            if (!Current) {
                // A batch run whose world is unchanged may wait up to 299 consecutive non-current
                // frames before it is dropped. The counter resets on any current frame.
                if (batchCurrent != null && WorldSame && ++stalledFrames < 300) {
                    return false;
                }

                if (batchCurrent != null) {
                    AutoMinerPlugin.Note($"batch task dropped: group={group}, type={type
                        }, targets={(targets.Count)}, planet={planet.id
                        }, loaded={planet.factoryLoaded
                        }, player={GameMain.mainPlayer == player
                        }, local={GameMain.localPlanet?.id ?? 0}");
                }

                return true;
            }

            stalledFrames = 0;
            if (layoutSearch != null) {
                if (!layoutSearch.IsCompleted) {
                    return false;
                }

                // GetResult rethrows any failure or cancellation of the layout task into this
                // tick.
                var plan = layoutSearch.GetAwaiter().GetResult();
                layoutSearch = null;
                // The order of follow-ups is fixed: one small-miner refinement round, then the
                // dense phase if dense probes exist, then one dense refinement round, and only
                // then the commit.
                if (!large && !densePhase && smallProbes == null &&
                    BeginSmallRefinement(plan)) {
                    return false;
                }
                if (!densePhase && denseProbes.Length > 0) {
                    return BeginDensePhase(plan);
                }
                // The first dense layout is kept only for logging. Refinement then probes around
                // its sites, and the next layout becomes final.
                if (densePhase && !denseRefining && plan.Length > 0 &&
                    BeginSmallRefinement(plan, true)) {
                    firstDensePlan = plan;
                    denseRefining = true;
                    return false;
                }
                LogLayout(plan);
                Commit(plan);
                return true;
            }

            // Runs once, when prospecting first finishes: it unpacks both arrays, stops if the
            // cursor and results offer no candidate, and sizes the native survey.
            if (proposals == null) {
                if (!search.IsCompleted) {
                    return false;
                }

                (proposals, denseProbes) = search.GetAwaiter().GetResult();
                if (!CursorSite.HasCandidate(proposals.Length + denseProbes.Length,
                                              cursor)) {
                    NoPlacement();
                    return true;
                }

                var planetRadius = planet.realRadius + 0.2f;
                // The box starts as a point at the cursor, or at the first proposal or probe, and
                // grows to enclose every candidate placed just above the planet radius.
                var bounds = new Bounds(cursor != null
                                            ? cursor.Pose.Position
                                            : VerifiedSite.ToUnity(proposals.Length > 0
                                                                       ? proposals[0].Pose.Up
                                                                       : denseProbes[0].Up) *
                                              planetRadius,
                                        Vector3.zero);
                foreach (var candidate in proposals) {
                    bounds.Encapsulate(VerifiedSite.ToUnity(candidate.Pose.Up) * planetRadius);
                }

                foreach (var probe in denseProbes) {
                    bounds.Encapsulate(VerifiedSite.ToUnity(probe.Up) * planetRadius);
                }

                if (!large) {
                    // Bounds.Expand adds 16 to the size on each axis, giving room for the
                    // small-machine refinement offsets.
                    bounds.Expand(16f);
                }

                survey = new NativeSurvey(player, planet, item, desc, click, bounds);
            }

            // The exact cursor pose is validated once, with its pivot and foundation allowed.
            // Success is remembered as exactChoice.
            if (!cursorChecked && cursor != null) {
                cursorChecked = true;
                var result = Validate(cursor.Pose, removals, cursor.Pivot, AutoMinerPlugin.FoundationEnabled);
                AutoMinerPlugin.Trace($"cursor survey: group={group}, preview={
                    cursor.NativeNodes.Length}, raw={
                    survey.LastNativeNodes}, inGroup={
                    survey.LastTargetNodes}, radius={
                    survey.LastSearchRadius:F2}, native={lastCondition
                    }, result={survey.LastRejection}");
                if (result != null) {
                    exactChoice = result;
                    Accept(result, cursor.Pose.Rotation);
                }
            }

            var timer = Stopwatch.StartNew();
            var probed = 0;
            // Each tick stops after 12 probes or 3.5 ms. probed and the timer are shared by the
            // dense and refinement loops below, so the whole tick stays within that budget.
            while (next < proposals.Length && next < stopAfterFull && probed < DenseAnchors &&
                   timer.Elapsed.TotalMilliseconds < 3.5) {
                var prospect = proposals[next++];
                ++probed;
                var hit = ProbeSurface(prospect.Pose, AutoMinerPlugin.FoundationEnabled);
                if (hit == null) {
                    continue;
                }
                // For a large machine, the first probe covering every target leaves 24 more
                // proposals to try. A hit at next = 40 sets the stop at 64, or at the proposal
                // count if that is smaller.
                if (large && hit.OreIds.Length == targets.Count && stopAfterFull == int.MaxValue) {
                    stopAfterFull = Math.Min(proposals.Length, next + 24);
                }
                if (next >= stopAfterFull) {
                    break;
                }
            }

            // Proposals remain unprobed, so the tick ends and resumes here next frame.
            if (next < proposals.Length && next < stopAfterFull) {
                return false;
            }

            // Dense probes are tested only after BeginDensePhase, and without allowing ground.
            if (densePhase) {
                while (denseNext < denseProbes.Length && probed < DenseAnchors &&
                       timer.Elapsed.TotalMilliseconds < 3.5) {
                    ++probed;
                    ProbeSurface(denseProbes[denseNext++], false);
                }
                if (denseNext < denseProbes.Length) {
                    return false;
                }
            }

            // A refinement round that adds no new site falls back to its starting layout. That
            // layout moves on to the dense phase if one is pending, otherwise it is committed as
            // is.
            if (smallProbes != null) {
                while (smallNext < smallProbes.Length && probed < DenseAnchors &&
                       timer.Elapsed.TotalMilliseconds < 3.5) {
                    var probe = smallProbes[smallNext++];
                    ++probed;
                    ProbeSurface(probe, false);
                }
                if (smallNext < smallProbes.Length) {
                    return false;
                }
                AutoMinerPlugin.Trace($"small miner refinement: group={group}, probes={smallNext}, added={choices.Count - beforeRefining}");
                if (choices.Count == beforeRefining) {
                    if (!densePhase && denseProbes.Length > 0) {
                        return BeginDensePhase(smallBaseline);
                    }
                    LogLayout(smallBaseline);
                    Commit(smallBaseline);
                    return true;
                }
            }

            // No site at all still gets a dense attempt with an empty incumbent before the failure
            // is reported.
            if (choices.Count == 0) {
                if (!densePhase && denseProbes.Length > 0) {
                    return BeginDensePhase(Array.Empty<int>());
                }
                NoPlacement();
                return true;
            }

            if (large) {
                PolishBest();
            }

            // Vein positions, types or visibility changed, or the run stopped being current. Batch
            // runs end silently.
            if (!SnapshotStillCurrent()) {
                if (batchCurrent == null) {
                    Report(Problem.Changed);
                }
                return true;
            }

            // The refinement baseline is used only while a round is active. Otherwise the dense
            // incumbent is used, or null on the first layout.
            SearchLayout(smallBaseline ?? fastPlan, densePhase);
            return false;
        }

        /// <summary>
        /// Clears the refinement state so the next ticks run the dense probe loop. Returns false,
        /// so the caller keeps ticking.
        /// </summary>
        private bool BeginDensePhase(int[] incumbent) {
            fastPlan = incumbent;
            densePhase = true;
            smallProbes = null;
            smallBaseline = null;
            AutoMinerPlugin.Trace($"dense small miner search: group={
                group}, baseline={incumbent.Length}/{Bindings(incumbent)}, extra={
                denseProbes.Length}");
            return false;
        }

        private void LogLayout(int[] plan) {
            // Dense runs log the baseline, the first dense layout and the final layout. A refined
            // non-dense run logs coarse against refined, and any other run logs nothing.
            if (densePhase) {
                AutoMinerPlugin.Note($"dense small miner layout: group={
                    group}, extra={denseNext}, candidates={choices.Count
                    }, baseline={fastPlan.Length}/{Bindings(fastPlan)
                    }, coarseDense={firstDensePlan?.Length ?? 0
                    }, selected={plan.Length}/{Bindings(plan)
                    }, elapsed={elapsed.ElapsedMilliseconds
                    }ms");
                return;
            }
            if (smallBaseline == null) {
                return;
            }
            AutoMinerPlugin.Trace($"small miner layout: group={group}, coarse={
                smallBaseline.Length}/{Bindings(smallBaseline)
                }, refined={plan.Length}/{Bindings(plan)
                } (planned machines/bindings)");
        }

        private VerifiedSite ProbeSurface(Planning.SurfacePose probe, bool allowGround) {
            // The probe's up direction is grounded by raycast. Points that cannot be queued under
            // the range rule are counted and skipped before any native check.
            var surface = GroundPoint(VerifiedSite.ToUnity(probe.Up));
            if (!WorldOps.CanQueue(player, surface, rules.AllowOutsideRange)) {
                ++rangeSkipped;
                return null;
            }

            // The rotation looks along the probe's forward with the surface normal as up, and this
            // same rotation feeds Accept's facing penalty.
            var rotation = Quaternion.LookRotation(VerifiedSite.ToUnity(probe.Forward),
                                                   surface.normalized);
            var candidate = Validate(new SurveyPose(surface, rotation), removals, default,
                                     allowGround);
            if (candidate != null) {
                Accept(candidate, rotation);
            }
            return candidate;
        }

        /// <summary>
        /// Adds each site's node count, so a node covered by two machines counts twice. Sites {1,2}
        /// and {2,3} give 4.
        /// </summary>
        private int Bindings(int[] plan) {
            var count = 0;
            foreach (var index in plan) {
                count += choices[index].OreIds.Length;
            }

            return count;
        }

        private void SearchLayout(int[] incumbent, bool dense = false) {
            // Large machines get one slot, or two in batch runs. The small slot count depends on
            // the target count and the dense flag.
            var slots = large
                ? batchCurrent != null ? 2 : 1
                : Planning.PlacementRules.SmallLayoutSlots(targets.Count, dense);
            // Arrays are copied now because Accept and PolishBest keep changing the lists on the
            // main thread while the task runs.
            var sites = choices.ToArray();
            var costsAtCapture = costs.ToArray();
            // In batch runs without replacement, retained nodes are stripped from each site, so
            // the layout scores only new coverage.
            var ore = batchCurrent != null && !rules.ReplaceExistingMiners
                ? Array.ConvertAll(sites,
                                   site => Array.FindAll(site.OreIds,
                                                         id => !previousUse.Retained
                                                             .Contains(id)))
                : Array.ConvertAll(sites, site => site.OreIds);
            var required = new int[previousUse.Required.Count];
            previousUse.Required.CopyTo(required);
            var retained = new int[previousUse.Retained.Count];
            previousUse.Retained.CopyTo(retained);
            var orderedTargets = targetOrder;
            var threshold = minimumNodes;
            var explore = !large;
            var token = cancel.Token;
            layoutSearch = Task.Run(() => Planning.Layout.Select(
                                        ore, orderedTargets, required, slots, threshold,
                                        (a, b) => sites[a].Intersects(sites[b]),
                                        i => costsAtCapture[i], token, retained, explore,
                                        incumbent, dense), token);
        }

        /// <summary>
        /// Builds probe poses around the sites of a layout and starts a refinement round. Returns
        /// false when no usable anchor exists, leaving the caller to continue without refining.
        /// </summary>
        private bool BeginSmallRefinement(int[] plan, bool dense = false) {
            const int anchorCap = 6, denseCap = DenseAnchors;
            var cap = dense ? denseCap : anchorCap;
            var anchors = new List<(Planning.SurfacePose frame, float radius)>(cap);
            // Sites that need ground are never anchors. An anchor is also dropped if it lies
            // within 0.8 units of an earlier one (unit-sphere distance squared times radius
            // squared under 0.64) and faces within a dot of 0.97 of it.
            void Add(VerifiedSite site) {
                if (site.NeedsGround) {
                    return;
                }
                var radius = site.Data.pos.magnitude;
                var up = site.Data.pos.normalized;
                // Forward is flattened onto the tangent plane. A near-vertical forward normalizes
                // to zero and fails the 0.5 check.
                var forward = Vector3.ProjectOnPlane(site.Data.rot * Vector3.forward, up)
                                   .normalized;
                if (radius <= 0f || forward.sqrMagnitude < .5f) {
                    return;
                }
                var cardinal = new Planning.SurfacePose(VerifiedSite.ToNum(up), VerifiedSite.ToNum(forward));
                foreach (var old in anchors) {
                    if (System.Numerics.Vector3.DistanceSquared(cardinal.Up, old.frame.Up) * radius * radius <
                        .64f && System.Numerics.Vector3.Dot(cardinal.Forward, old.frame.Forward) > .97f) {
                        return;
                    }
                }
                anchors.Add((cardinal, radius));
            }
            foreach (var index in plan) {
                Add(choices[index]);
                if (anchors.Count == cap) {
                    break;
                }
            }
            // With no anchor from the plan, every ground-free site is tried. They are ordered by
            // more nodes first, then lower cost, then index, for a stable order.
            if (anchors.Count == 0) {
                var ground = new List<int>(choices.Count);
                for (var i = 0; i < choices.Count; ++i) {
                    if (!choices[i].NeedsGround) {
                        ground.Add(i);
                    }
                }
                ground.Sort((a, b) => {
                    var result = choices[b].OreIds.Length.CompareTo(choices[a].OreIds.Length);
                    if (result != 0) {
                        return result;
                    }
                    result = costs[a].CompareTo(costs[b]);
                    return result != 0 ? result : a.CompareTo(b);
                });
                foreach (var index in ground) {
                    Add(choices[index]);
                    if (anchors.Count == cap) {
                        break;
                    }
                }
            }
            if (anchors.Count == 0) {
                return false;
            }
            // The offsets use the collider footprint on the tangent plane; the
            // native query remains the only validator.
            var radiusScale = 0f;
            var largestVolume = 0f;
            // Uses the collider with the largest product of extents. Its body width scales the
            // probe offsets around each anchor.
            foreach (var collider in desc.buildColliders) {
                var volume = collider.ext.x * collider.ext.y * collider.ext.z;
                if (volume > largestVolume) {
                    largestVolume = volume;
                    radiusScale =
                        Planning.SmallPlacement.BodyWidth(VerifiedSite.ToNum(collider.ext),
                                                          new System.Numerics.Quaternion(collider.q.x,
                                                                                         collider.q.y,
                                                                                         collider.q.z,
                                                                                         collider.q.w));
                }
            }

            var probes = new List<Planning.SurfacePose>(anchors.Count * (dense ? 56 : 30));
            foreach (var anchor in anchors) {
                probes.AddRange(dense
                    ? Planning.SmallDense.Refine(anchor.frame, anchor.radius, radiusScale)
                    : Planning.SmallPlacement.Expand(anchor.frame, anchor.radius,
                                                     radiusScale));
            }

            // Records the plan as the baseline and the current choice count, so the round can tell
            // whether any new site was accepted.
            smallNext = 0;
            smallBaseline = plan;
            beforeRefining = choices.Count;
            smallProbes = probes.ToArray();
            return true;
        }

        private void PolishBest() {
            // Takes the site covering the most nodes. On a tie the earliest one wins.
            var best = 0;
            for (var i = 1; i < choices.Count; i++) {
                if (choices[i].OreIds.Length > choices[best].OreIds.Length) {
                    best = i;
                }
            }

            var start = choices[best];
            // Polishing runs only when the best site misses 1 to 3 targets. For example, with 10
            // targets and 8 covered the gap is 2 and it proceeds, while a full or distant cover
            // returns.
            if (start.NeedsGround || targets.Count - start.OreIds.Length is <= 0 or > 3) {
                return;
            }

            var center = start.Data.pos.normalized;
            var forward = Vector3.ProjectOnPlane(start.Data.rot * Vector3.forward, center).normalized;
            // If forward is almost parallel to the radial direction, the rotated up axis provides
            // the tangent direction instead.
            if (forward.sqrMagnitude < .5f) {
                forward = Vector3.ProjectOnPlane(start.Data.rot * Vector3.up, center).normalized;
            }
            var sideways = Vector3.Cross(center, forward);
            var startCount = start.OreIds.Length;
            VerifiedSite candidate = start;
            // Tries the 8 neighbouring one-unit offsets along forward and sideways, each at -7.5,
            // 0 and 7.5 degrees, which is 24 native validations, and keeps only strictly larger
            // coverage.
            for (var x = -1; x <= 1; x++) {
                for (var z = -1; z <= 1; z++) {
                    if (x == 0 && z == 0) {
                        continue;
                    }
                    var shift = forward * x + sideways * z;
                    var moved = start.Data.pos + shift;
                    var point = GroundPoint(moved.normalized);
                    for (var turn = -1; turn <= 1; turn++) {
                        var rotation = Quaternion.AngleAxis(turn * 7.5f, center) * start.Data.rot;
                        var pose = new SurveyPose(point, rotation);
                        var result = Validate(pose, removals, default, false);
                        if (result != null && result.OreIds.Length > candidate.OreIds.Length) {
                            candidate = result;
                        }
                    }
                }
            }

            if (candidate.OreIds.Length == startCount) {
                return;
            }
            AutoMinerPlugin.Note($"miner polish: group={group}/{type}, before={startCount
                }, after={candidate.OreIds.Length}, target={targets.Count}");
            choices[best] = candidate;
            // The replacement cost is the distance term alone, without the facing penalty that
            // Accept adds.
            costs[best] = (candidate.Data.pos - aim).sqrMagnitude;
            // Keeps the cursor pivot attached if the polished site was the exact cursor choice.
            if (ReferenceEquals(start, exactChoice)) {
                exactChoice = candidate;
            }
        }

        private void NoPlacement() {
            var rejected = new List<string>();
            foreach (var entry in rejections) {
                rejected.Add($"{entry.Key}:{entry.Value}");
            }

            // The diagnostic line reports the probe counts, the range skips, the peak native and
            // in-group node counts, and each rejection reason with its count.
            var reason = $"no site: planet={planet.id}, group={group}/{type}, " +
                         $"target={targets.Count}, " +
                         $"nativePreview={cursor?.NativeNodes.Length ?? 0}, " +
                         $"generated={proposals?.Length ?? 0}, " +
                         $"probes={nativeChecks}, outsideSkipped={rangeSkipped}, " +
                         $"remote={rules.AllowOutsideRange && NativeReach.Available}, " +
                         $"aimDistance={(aim - player.position).magnitude:F1}, " +
                         $"lastSearchRadius={survey?.LastSearchRadius ?? 0f:F2}, " +
                         $"maxNative={maxNativeNodes}, maxGroup={maxTargetNodes}, " +
                         $"rejected=[{string.Join(", ", rejected)}]";
            AutoMinerPlugin.Note(batchCurrent != null ? "batch " + reason : reason);
            if (batchCurrent != null) {
                // Batch runs only warn about foundation shortage, and only when ground was the
                // sole rejection and the warning gate allows it.
                if (rejections.Count == 1 && rejections.ContainsKey("NeedGround") &&
                    FoundationWork.Shortfall(player, out var message, out var translated) &&
                    FoundationWork.TakeWarn()) {
                    AutoMinerPlugin.Notify(message, translated);
                }
                return;
            }

            rejections.TryGetValue("Range", out var rangeRejected);
            // Reported as out of range only when every native check was rejected for range and at
            // least one candidate was skipped or rejected for range.
            if (!rules.AllowOutsideRange && rangeSkipped + rangeRejected > 0 &&
                rangeRejected == nativeChecks) {
                AutoMinerPlugin.Notify("候选位置超出机甲建造范围，且单点远距铺设已关闭。",
                                       "The candidates are outside mecha build range, and remote single-site placement is disabled.");
                return;
            }
            // When old miners exist, every other failure is reported as a coverage problem.
            if (previousUse.Roots.Count > 0) {
                Report(Problem.Coverage);
                return;
            }
            if (rangeSkipped == 0 && rejections.Count == 1 && rejections.ContainsKey("NeedGround")) {
                AutoMinerPlugin.Notify("候选位置缺少地基支撑，未铺设矿机。",
                                       "The candidate sites need ground support. No miner was queued.");
                return;
            }
            if (!large) {
                AutoMinerPlugin.Notify($"没有找到至少覆盖 { minimumNodes } 个本群矿点的合法小矿机位置。",
                                       $"No legal Mining Machine site covers at least { minimumNodes } nodes of this deposit.");
                return;
            }

            AutoMinerPlugin.Notify("没有找到符合原版条件的大型采矿机位置，请检查地形或遮挡。",
                                   "No legal Advanced Mining Machine site found. Check the terrain or obstructions.");
        }

        /// <summary>
        ///     This is scanner geometry, not a placement requirement.
        /// </summary>
        private Vector3 GroundPoint(Vector3 up) {
            // Casts down from 80 units above the radius over 160 units against three masked
            // layers, including triggers. A miss or a zero-distance hit falls back to 0.2 units
            // above the radius.
            if (Physics.Raycast(up * (planet.realRadius + 80f), -up, out var hit, 160f,
                                1 << 4 | 1 << 9 | 1 << 13, QueryTriggerInteraction.Collide) &&
                hit.distance > 0f) {
                return hit.point;
            }

            return up * (planet.realRadius + .2f);
        }

        private void Blocked(string why) {
            AutoMinerPlugin.Note($"batch task blocked: group={group}, type={type
                }, targets={targets.Count}, native={lastCondition}, reason={why}");
        }

        private bool LayFoundation(Vector3 position, out string reason) {
            // The reason stays "disabled" when foundations are off. Otherwise it holds the last
            // result from TryLay.
            reason = "disabled";
            if (!AutoMinerPlugin.FoundationEnabled) {
                return false;
            }

            var brush = FoundationWork.BrushFor(desc);
            if (FoundationWork.TryLay(player, planet, position, brush, out reason)) {
                // A laid foundation changes the scene, so the survey is refreshed before any
                // revalidation.
                survey?.RefreshScene();
                return true;
            }

            // A shortage of sand or items ends the attempt, since a wider brush needs more of the
            // same.
            if (reason is "sand" or "items") {
                return false;
            }

            // Retries with the brush 2 and then 4 larger, capped at 10. A brush of 7 tries 9 and
            // then 10.
            for (var extra = 2; extra <= 4; extra += 2) {
                var wider = Mathf.Min(10,
                                      brush + extra);
                if (FoundationWork.TryLay(player, planet, position, wider, out reason)) {
                    survey?.RefreshScene();
                    return true;
                }
            }

            return false;
        }

        private VerifiedSite Validate(SurveyPose pose, HashSet<int> blocked, Vector3 probe = default,
                                      bool allowGround = false) {
            // Every native check is counted, and NoPlacement compares this count with range
            // rejections.
            ++nativeChecks;
            // Ground is never allowed while a buried restoration is attached.
            var found = survey.Evaluate(pose, 0, blocked, targets, type, group,
                                        out lastCondition, minimumNodes,
                                        rules.AllowOutsideRange, probe,
                                        allowGround && restoration == null);
            // A site that needs ground is dropped when the estimate fails. When ground is allowed
            // and foundations are enabled, it is also dropped if the stock or sand is short.
            // Otherwise it is kept, flagged with its estimated cells and sand.
            if (found != null && survey.LastNeedsGround) {
                found.NeedsGround = true;
                var brush = FoundationWork.BrushFor(desc);
                if (!FoundationWork.Estimate(player, planet, found.Data.pos, brush,
                                             out found.GroundCells, out found.GroundSand) ||
                    allowGround && AutoMinerPlugin.FoundationEnabled &&
                    (FoundationWork.Stock(player) < found.GroundCells ||
                     player.sandCount < found.GroundSand)) {
                    found = null;
                }
            }

            maxNativeNodes = Math.Max(maxNativeNodes, survey.LastNativeNodes);
            maxTargetNodes = Math.Max(maxTargetNodes, survey.LastTargetNodes);
            if (found == null) {
                // Failures are keyed by the native condition name, or by the survey's rejection
                // name, and counted for diagnostics.
                var key = survey.LastRejection == NativeSurvey.Rejection.NativeCondition
                    ? lastCondition.ToString()
                    : survey.LastRejection.ToString();
                rejections.TryGetValue(key, out var count);
                rejections[key] = count + 1;
            }

            return found;
        }

        private void Accept(VerifiedSite found, Quaternion rotation) {
            // A site counts as a duplicate when it is within 0.001 units, its rotation dot is
            // about ±1 (q and -q are the same rotation), and it has the same ordered node list.
            foreach (var old in choices) {
                var same = (old.Data.pos - found.Data.pos).sqrMagnitude < 1e-6f;
                if (same) {
                    var dot = Quaternion.Dot(old.Data.rot, found.Data.rot);
                    same = dot > .999999f || dot < -.999999f;
                }

                if (same && old.OreIds.AsSpan().SequenceEqual(found.OreIds)) {
                    return;
                }
            }

            choices.Add(found);
            // facing runs from 0 when aligned with the view to 2 when opposite, so the cost adds 0
            // to 6. A site 5 units from aim facing sideways costs 25 + 3 = 28.
            var facing = 1f - Mathf.Clamp(Vector3.Dot(rotation * Vector3.forward,
                                                      viewForward), -1f, 1f);
            costs.Add((found.Data.pos - aim).sqrMagnitude + facing * 3f);
        }

        private void RefreshSnapshot() {
            // The keys are copied first, so values can be reassigned without enumerating the
            // dictionary being changed.
            foreach (var id in new List<int>(initialNodes.Keys)) {
                if (WorldOps.TryVein(factory, id, out var vein)) {
                    initialNodes[id] = vein.pos;
                }
            }
        }

        private bool SnapshotStillCurrent() {
            // A vein that no longer exists reads as the default tuple, whose exists flag is false.
            return Current && SnapshotSame(initialNodes, type, id => {
                if (!WorldOps.TryVein(factory, id, out var vein)) {
                    return default;
                }

                return (true, vein.pos, vein.type, WorldOps.Visible(planet, vein));
            });
        }

        internal static bool SnapshotSame(
            IReadOnlyDictionary<int, Vector3> captured, EVeinType type,
            Func<int, (bool exists, Vector3 position, EVeinType type, bool visible)> read) {
            // Positions must match exactly. An empty snapshot always passes.
            foreach (var snapshot in captured) {
                var now = read(snapshot.Key);
                if (!now.exists || now.type != type || !now.visible ||
                    !now.position.Equals(snapshot.Value)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Without a removal recheck only the snapshot matters. Otherwise removalMatches runs, and
        /// only if the snapshot is current.
        /// </summary>
        internal static bool CommitAuthorized(bool snapshotCurrent, bool recheckRemoval,
                                              Func<bool> removalMatches) =>
            snapshotCurrent && (!recheckRemoval || removalMatches());

        private void Commit(int[] indices) {
            AutoMinerPlugin.Trace($"group={group}; target={targets.Count}; samples={
                next}; native={nativeChecks}; accepted={choices.Count
                }; minimum={minimumNodes}; elapsed={elapsed.ElapsedMilliseconds
                }ms; last={lastCondition}");
            // An empty layout in a non-replacing batch with retained miners is reported as
            // Existing, with the non-retained targets listed as uncovered.
            if (indices.Length == 0) {
                if (batchCurrent != null && !rules.ReplaceExistingMiners &&
                    previousUse.Retained.Count > 0) {
                    BatchOutcome = BatchResult.Existing;
                    Uncovered.Clear();
                    foreach (var id in targets) {
                        if (!previousUse.Retained.Contains(id)) {
                            Uncovered.Add(id);
                        }
                    }
                    return;
                }
                if (batchCurrent != null) {
                    Blocked("layout empty");
                    return;
                }
                Report(Problem.Coverage);
                return;
            }

            // A second large machine is dropped when it adds no new node. With sites {1,2,3} and
            // {2,3}, the union of 3 equals the biggest, so only the first remains.
            if (large && indices.Length > 1) {
                var union = new HashSet<int>();
                var biggest = indices[0];
                foreach (var index in indices) {
                    union.UnionWith(choices[index].OreIds);
                    if (choices[index].OreIds.Length > choices[biggest].OreIds.Length) {
                        biggest = index;
                    }
                }
                if (union.Count <= choices[biggest].OreIds.Length) {
                    indices = new[] { biggest };
                }
            }

            if (!SnapshotStillCurrent()) {
                if (batchCurrent != null) {
                    Blocked("snapshot changed");
                    return;
                }
                Report(Problem.Changed);
                return;
            }

            // A fresh usage capture. When replacing, it must match the start and give the same
            // dismantle preview, otherwise the commit stops before anything changes.
            var use = DepositUse.Capture(factory, targets, rules.ReplaceExistingMiners);
            var roots = use.Roots;
            if (rules.ReplaceExistingMiners && (!previousUse.MatchesReplacement(use) ||
                !WorldOps.SameRemoval(removal,
                                      WorldOps.PreviewRemoval(player, factory, roots,
                                                              rules.AllowDistantRemoval)))) {
                if (batchCurrent == null) {
                    Report(Problem.Changed);
                }
                return;
            }

            survey.RefreshScene();

            var approved = new List<VerifiedSite>();
            var committedNodeIds = new HashSet<int>();
            var committedNodes = 0;
            var commitOutside = 0;
            foreach (var index in indices) {
                var site = choices[index];
                // Each site is revalidated against the current scene. Only the exact cursor choice
                // keeps its pivot, and foundations may be allowed.
                var revalidated = Validate(new SurveyPose(site.Data), removals,
                                         ReferenceEquals(site, exactChoice)
                                             ? cursor.Pivot : default,
                                         AutoMinerPlugin.FoundationEnabled);
                if (revalidated == null) {
                    if (batchCurrent != null) {
                        Blocked($"site rejected at commit: { lastCondition }");
                        return;
                    }

                    Report(Problem.Changed);
                    return;
                }
                if (revalidated.NeedsGround) {
                    if (!LayFoundation(revalidated.Data.pos, out var failure)) {
                        AutoMinerPlugin.Note($"foundation not laid: group={group
                            }, pos={revalidated.Data.pos}, reason={failure
                            }, cells={revalidated.GroundCells
                            }, sand={revalidated.GroundSand}");
                        // Re-estimates the amounts, so the shortage message reports the larger of
                        // the earlier and current needs.
                        FoundationWork.Estimate(player, planet, revalidated.Data.pos,
                                                FoundationWork.BrushFor(desc), out var cells,
                                                out var sand);
                        var have = FoundationWork.Stock(player);
                        if (FoundationWork.TakeWarn()) {
                            AutoMinerPlugin.Notify(
                                failure == "sand"
                                    ? $"沙土不足：这里需要 { Math.Max(sand, revalidated.GroundSand) }，当前 { player.sandCount }。补土后再试。"
                                    : failure == "items"
                                        ? $"地基不足：这里需要 { Math.Max(cells, revalidated.GroundCells) }，当前 { have }。补地基后再试。"
                                        : "地基未能铺设，设备未放置。",
                                failure == "sand"
                                    ? $"Not enough soil: this site needs { Math.Max(sand, revalidated.GroundSand) }, you have { player.sandCount }."
                                    : failure == "items"
                                        ? $"Not enough foundation items: this site needs { Math.Max(cells, revalidated.GroundCells) }, you have { have }."
                                        : "The foundation could not be laid. The machine was not placed.");
                        }

                        if (batchCurrent != null) {
                            Blocked($"foundation={failure}");
                            return;
                        }

                        if (failure == "sand") {
                            AutoMinerPlugin.Notify($"缺少沙土：需要 { revalidated.GroundSand }，当前 { player.sandCount }。先补沙土再试。",
                                                   $"Not enough soil: { revalidated.GroundSand } needed, { player.sandCount } available.");
                        } else if (failure == "items") {
                            AutoMinerPlugin.Notify($"缺少地基物品：需要 { revalidated.GroundCells }，当前 { FoundationWork.Stock(player) }。",
                                                   $"Not enough foundation items: { revalidated.GroundCells } needed, { FoundationWork.Stock(player) } available.");
                        } else {
                            AutoMinerPlugin.Notify("地基未能铺设，未放置这台设备。", "The foundation could not be laid. This machine was not placed.");
                        }
                        return;
                    }
                    AutoMinerPlugin.Note($"foundation laid: group={group}, pos={site.Data.pos}, cells={site.GroundCells}, sand={site.GroundSand
                        }");
                    // After the foundation, the site must validate again without ground and no
                    // longer need it.
                    revalidated = Validate(new SurveyPose(site.Data), removals, default, false);
                    if (revalidated == null || revalidated.NeedsGround) {
                        if (batchCurrent != null) {
                            Blocked("still invalid after foundation");
                            return;
                        }
                        Report(Problem.Changed);
                        return;
                    }
                    ++foundations;
                }

                // Revalidation can shift a site, so each one must still be clear of every site
                // approved before it.
                foreach (var selected in approved) {
                    if (revalidated.Intersects(selected)) {
                        if (batchCurrent != null) {
                            Blocked("overlaps an approved site");
                            return;
                        }
                        Report(Problem.Changed);
                        return;
                    }
                }

                approved.Add(revalidated);
                committedNodeIds.UnionWith(revalidated.OreIds);
                committedNodes += revalidated.OreIds.Length;
                if (!WorldOps.InReach(player, revalidated.Data.pos)) {
                    ++commitOutside;
                }
            }

            // Laid foundations trigger a re-read of the snapshot positions, so later
            // SnapshotStillCurrent checks compare against current values.
            if (foundations > 0) {
                RefreshSnapshot();
            }

            // When old miners exist, the plan must preserve the required nodes. For a
            // small-to-small replacement, the new binding count must also stay at or above the old
            // count.
            if (!Current || roots.Count > 0 &&
                !Planning.PlacementRules.PreservesReplacement(
                    !large && !use.IncludesLarge, use.Required.IsSubsetOf(committedNodeIds),
                    use.OldBindings, committedNodes)) {
                if (batchCurrent != null) {
                    Blocked("context lost or replacement not preserved at commit");
                    return;
                }
                Report(Problem.Coverage);
                return;
            }

            // A non-replacing batch whose new sites only cover retained nodes places nothing and
            // reports Existing.
            if (batchCurrent != null && !rules.ReplaceExistingMiners &&
                use.Retained.IsSupersetOf(committedNodeIds)) {
                BatchOutcome = BatchResult.Existing;
                return;
            }

            var successes = 0;
            // Several sites with nothing to remove are placed one at a time. Otherwise a single
            // call does the whole replacement.
            var appended = roots.Count == 0 && approved.Count > 1 ? new List<VerifiedSite>() : null;
            var appendingSmall = !large && appended != null;
            var stopped = false;
            // Sequential small placement first re-checks the snapshot and, when replacing, that a
            // fresh capture still matches.
            if (appendingSmall && !CommitAuthorized(SnapshotStillCurrent(),
                                                    rules.ReplaceExistingMiners,
                                                    () => use.MatchesReplacement(
                                                        DepositUse.Capture(factory,
                                                            targets, true)))) {
                Report(Problem.Changed);
                return;
            }
            if (restoration != null) {
                // Buried veins are published before any placement. A refusal stops the commit with
                // nothing placed.
                if (!restoration.Publish()) {
                    AutoMinerPlugin.Trace($"buried deposit blocked at commit: group={group}");
                    Report(Problem.Changed);
                    return;
                }
                AutoMinerPlugin.Note($"buried veins restored: group={group}, count={
                    restoration.Count}");
            }
            if (appended != null) {
                // Only small sequential placement collects deferred builds, which FinishDeferred
                // completes afterwards.
                var deferred = appendingSmall ? new List<WorldOps.DeferredBuild>() : null;
                try {
                    for (var appendIndex = 0; appendIndex < approved.Count; appendIndex++) {
                        var site = approved[appendIndex];
                        // Append previews against the current world and submit
                        // only the checked previews.
                        if (!SnapshotStillCurrent()) {
                            AutoMinerPlugin.Note($"sequential placement stopped: group={
                                group}, index={appendIndex}, changed={
                                (Current ? "vein positions" : "player or world")}");
                            stopped = true;
                            break;
                        }
                        // From the second site on, colliders are refreshed and the scene reloaded,
                        // so each validation sees the machines placed before it.
                        if (deferred != null && appendIndex > 0) {
                            planet.physics.RefreshColliders();
                        }
                        survey.RefreshScene();
                        // approved was filled in indices order, so indices[appendIndex] finds the
                        // original choice to compare with exactChoice.
                        var appendCursor =
                            appendingSmall &&
                            ReferenceEquals(choices[indices[appendIndex]], exactChoice)
                                ? cursor.Pivot
                                : default;
                        var appendSite = Validate(new SurveyPose(site.Data), removals,
                                                  appendCursor,
                                                  false);
                        if (appendSite == null) {
                            AutoMinerPlugin.Trace($"sequential candidate rejected: group={group
                                }, index={appendIndex}, native={lastCondition
                                }, reason={survey.LastRejection}");
                            // A rejected small site is skipped and the rest still tried. For large
                            // machines the sequence stops.
                            if (appendingSmall) {
                                continue;
                            }
                            break;
                        }
                        if (WorldOps.ApplyReplacement(player, factory, roots, removal,
                                                      new List<VerifiedSite> { appendSite }, item.ID,
                                                      rules,
                                                      () => SnapshotStillCurrent(), null,
                                                      deferred) != 1) {
                            AutoMinerPlugin.Note($"sequential placement stopped: group={group
                                }, index={appendIndex}, native submission not confirmed");
                            stopped = true;
                            break;
                        }

                        appended.Add(appendSite);
                        ++successes;
                    }
                }
                finally {
                    // Deferred builds are finished even after a break or an exception.
                    WorldOps.FinishDeferred(player, factory, deferred);
                }
                // After a partial sequence, the tallies are rebuilt from the sites actually
                // placed.
                if (successes > 0 && successes < approved.Count) {
                    AutoMinerPlugin.Note($"sequential placement: planned={approved.Count }, placed={successes}, submitStopped={stopped}");
                    committedNodeIds.Clear();
                    committedNodes = commitOutside = 0;
                    foreach (var placed in appended) {
                        committedNodeIds.UnionWith(placed.OreIds);
                        committedNodes += placed.OreIds.Length;
                        if (!WorldOps.InReach(player, placed.Data.pos)) {
                            ++commitOutside;
                        }
                    }
                }
            } else {
                // One call removes the old miners and places all sites. The second predicate is
                // passed only when there is something to remove; it runs after the removal and
                // requires the deposit to be cleared of old, pending and shared miners.
                successes =
                    WorldOps.ApplyReplacement(player, factory, roots, removal, approved,
                                              item.ID, rules,
                                              () => SnapshotStillCurrent(),
                                              roots.Count == 0
                                                  ? null
                                                  : () => SnapshotStillCurrent() &&
                                                          new DepositUse().MatchesReplacement(
                                                              DepositUse.Capture(
                                                                  factory, targets, true)));
            }

            if (successes != approved.Count) {
                // The native settlement functions do not commit the whole replacement
                // body atomically.  A short result may still leave an unexpected mix.
                if (appended != null && successes > 0 && !stopped) {
                    AutoMinerPlugin.Note($"sequential placement kept {successes}/{approved.Count } machines after native revalidation");
                } else {
                    AutoMinerPlugin.Warn($"Placement did not complete: group={
                        group}, planned={approved.Count}, reported={
                        successes}, prior removals={
                        removal.Count}, last native condition={lastCondition
                        }. Inspect the site before retrying.");
                    BatchOutcome = BatchResult.Interrupted;
                    if (batchCurrent == null) {
                        AutoMinerPlugin.Notify("原版没有完成全部操作，请检查现场和 BepInEx 日志，不要重复触发。",
                                               "The game did not finish the operation. Check the site and BepInEx log before retrying.");
                    }
                    return;
                }
            }
            BatchOutcome = BatchResult.Placed;
            CoveredNodes = committedNodeIds.Count;
            TargetNodes = targets.Count;
            Uncovered.Clear();
            foreach (var id in targets) {
                if (!committedNodeIds.Contains(id)) {
                    Uncovered.Add(id);
                }
            }
            if (batchCurrent != null) {
                AutoMinerPlugin.Note($"miner placed: group={group}/{type}, machines={successes}, bindings={committedNodes}, covered={committedNodeIds.Count}/{targets.Count}");
                return;
            }

            // Without replacement, nodes already served by retained miners are subtracted, so only
            // newly covered nodes are reported.
            var newlyCovered = committedNodeIds.Count;
            if (!rules.ReplaceExistingMiners) {
                foreach (var id in use.Retained) {
                    if (committedNodeIds.Contains(id)) {
                        --newlyCovered;
                    }
                }
            }

            var message = $"已安排 {successes} 台采矿机，累计覆盖 {committedNodes} 点次，不同矿点 {committedNodeIds.Count}/{targets.Count}。" +
                          $"{(!rules.ReplaceExistingMiners && use.Retained.Count > 0 ? $" 保留原矿机，新增覆盖 {newlyCovered} 个不同矿点。" : "")}" +
                          $"{(commitOutside > 0 ? $" 其中 {commitOutside} 台是机甲范围外的已供料绿模。" : "")}";
            var translated = $"Queued {successes} mining machine(s): {committedNodes} total bindings, {committedNodeIds.Count}/{targets.Count} distinct nodes.{(!rules.ReplaceExistingMiners && use.Retained.Count > 0 ? $" Existing miners kept; {newlyCovered} newly covered nodes." : "")}{(commitOutside > 0 ? $" {commitOutside} funded prebuild(s) are beyond mecha range." : "")}";
            // A large machine that missed some nodes adds a hint to place again or to use small
            // miners.
            if (large && committedNodeIds.Count < targets.Count) {
                AutoMinerPlugin.Notify($"矿簇较大：这台大矿机覆盖 {committedNodeIds.Count}/{targets.Count} 个矿点，可再点一次补铺或改用小矿机。",
                                       $"Large cluster: this miner covers {committedNodeIds.Count}/{targets.Count} nodes. Place again to fill the gap or use ordinary miners.");
            }
            AutoMinerPlugin.Notify(message, translated);
            AutoMinerPlugin.Trace($"submitted={successes}, group={group}, bindings={committedNodes}, " +
                                  $"distinct={committedNodeIds.Count}, outside={
                                      commitOutside}, replace={rules.ReplaceExistingMiners}, " +
                                  $"removed={removal.Count}, elapsed={
                                      elapsed.ElapsedMilliseconds}ms");
        }

        public void Dispose() {
            // Cancels both searches. Only the layout task, or the prospecting task when there is
            // no layout, is waited on before disposal.
            cancel.Cancel();
            var pending = (layoutSearch ?? (Task)search);
            // Reading Exception marks any fault as observed. The token source is disposed only
            // after the task finishes, so a running task never sees a disposed token.
            if (pending.IsCompleted) {
                _ = pending.Exception;
                cancel.Dispose();
            } else {
                pending.ContinueWith(t => {
                    _ = t.Exception;
                    cancel.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                                     TaskScheduler.Default);
            }

            // The survey may not exist yet if prospecting never finished.
            survey?.Dispose();
        }
    }
}
