/*
 * Ranks candidate surface poses for a footprint meant to capture as many target ore samples of one
 * type as possible on a shell of radius about 200. Generate builds a Search, which buckets the
 * samples into 10-unit grid cells. It then probes many poses, seeded from supplied hints, from
 * dispersed target seeds and, for large footprints, from a coverage grid; every probe with at
 * least one target goes into a shared trial list. The best trials get a shrinking local search,
 * are filtered into a diverse portfolio by Fill and Near, recounted exactly by Materialize and
 * sorted by most targets, then fewest foreign samples. Cancellation is polled throughout and
 * surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
namespace AutoMiner.Planning
{
    internal static class Prospecting
    {
        /// <summary>
        /// Radius is the shell on which poses sit, and footprint centres start at Up*Radius.
        /// LargeOffset and SmallOffset pull the centre back against Forward. SmallReach and
        /// SmallRearCos bound the small footprint, and SmallReach also caps the large footprint
        /// along Forward. NormalizeEpsilon is the shortest length TryUnit will normalise.
        /// </summary>
        internal const float Radius = 200f, LargeOffset = 10f, SmallOffset = 1.2f, SmallReach = 7.75f, SmallRearCos = .73f, NormalizeEpsilon = .00001f;
        /// <summary>
        /// Edge length of the cubic buckets used by CellOf and Nearby.
        /// </summary>
        const float CellWidth = 10f;
        /// <summary>
        /// ResultLimit caps the portfolio size. DispersedSeeds caps the greedy seeding rounds in
        /// SampleTargets. DirectionCount is the number of evenly spaced headings per seed, 22.5°
        /// apart at 16.
        /// </summary>
        const int ResultLimit = 224, DispersedSeeds = 26, DirectionCount = 16;
        /// <summary>
        /// RefineStarts caps how many trials are refined. ExtraInspections caps both how many
        /// supplied hints are examined and the size of the alternate-ore-set stage. ExtraSlots caps
        /// how many distinct hints are kept.
        /// </summary>
        const int RefineStarts = 36, ExtraInspections = 128, ExtraSlots = 16;

        /// <summary>
        /// extra may be null. The result is empty when no target of the given type lies in the
        /// 180–220 shell.
        /// </summary>
        internal static Prospect[] Generate(OreSample[] ores, int type, bool large, Vector3 aim, Vector3 heading, SurfacePose[] extra,
            System.Threading.CancellationToken cancellation)
        {
            // Checked before indexing, so an already cancelled call does no grid work.
            cancellation.ThrowIfCancellationRequested();
            var search = new Search(ores, type, large, aim, heading, cancellation);
            return search.Run(extra);
        }

        // Exact footprint test for a single point.
        internal static bool Contains(Vector3 pointAt200, SurfacePose pose, bool large) => new Footprint(pose, large).Margin(pointAt200) >= 0f;

        /// <summary>
        /// Region of one pose in which a sample counts as captured. Margin is negative outside;
        /// otherwise it is the smallest of the normalised slacks to each bound, so 0 is the edge
        /// and values near 1 lie deep inside. Score sums it as clearance.
        /// </summary>
        readonly struct Footprint
        {
            internal readonly Vector3 Center;
            internal readonly float BoxRadius;
            readonly SurfacePose pose;
            readonly Vector3 right;
            readonly bool large;
            internal Footprint(SurfacePose pose, bool large)
            {
                this.pose = pose;
                this.large = large;
                // The centre sits on the shell point Up*Radius, pulled back along -Forward by 10
                // for large and 1.2 for small footprints.
                Center = pose.Up * Radius - pose.Forward * (large ? LargeOffset : SmallOffset);
                right = large ? Vector3.Cross(pose.Up, pose.Forward) : Vector3.Zero;
                // Half-width of the cube that Nearby scans. Large Margin requires a distance of at
                // most 10 from the centre. For small, the farthest accepted point is sqrt(2² +
                // 7.75²) ≈ 8.004 away, so 8.02 still encloses it.
                BoxRadius = large ? LargeOffset + .01f : 8.02f;
            }

            /// <summary>
            /// Negated comparisons such as !(r &lt;= 100f) also reject NaN, so non-finite points
            /// fall outside.
            /// </summary>
            internal float Margin(Vector3 point)
            {
                var relative = point - Center;
                if (large)
                {
                    // Large footprint: the intersection of a ball of radius 10 (100 is squared), a
                    // slab reaching 6.25 to each side along right, and a slab reaching 7.75 along
                    // Forward.
                    float r = relative.LengthSquared();
                    float across = MathF.Abs(Vector3.Dot(relative, right));
                    float forward = MathF.Abs(Vector3.Dot(relative, pose.Forward));
                    if (!(r <= 100f) || !(across <= 6.25f) || !(forward <= SmallReach)) return -1f;
                    return MathF.Min((100f - r) / 100f, MathF.Min((6.25f - across) / 6.25f, (SmallReach - forward) / SmallReach));
                }
                // Small footprint: a layer ±2 thick along Up, within 7.75 of the centre line, and
                // inside a rear cone whose half-angle has cosine 0.73.
                float vertical = Vector3.Dot(relative, pose.Up);
                if (!(MathF.Abs(vertical) <= 2f)) return -1f;
                var radial = relative - vertical * pose.Up;
                float length = radial.Length();
                // A point on the centre line has no radial direction, so it is rejected rather
                // than divided by zero.
                if (!(length > NormalizeEpsilon) || !(length <= SmallReach)) return -1f;
                float cosine = Vector3.Dot(radial / length, -pose.Forward);
                if (!(cosine >= SmallRearCos)) return -1f;
                // The cone slack is scaled by length/SmallReach, so points close to the axis are
                // penalised less for angle. Example: vertical 1, length 3.875 and cosine .865 give
                // min(.5, .5, .5*.5) = .25.
                return MathF.Min((2f - MathF.Abs(vertical)) / 2f,
                    MathF.Min((SmallReach - length) / SmallReach, (cosine - SmallRearCos) * (length / SmallReach) / (1f - SmallRearCos)));
            }
        }

        /// <summary>
        /// Holds the indexed samples and the growing trial list for one Generate call. trials,
        /// exactHints and ordinal accumulate across all stages of Run.
        /// </summary>
        sealed class Search
        {
            /// <summary>
            /// Per-bucket caps on how many target and foreign samples Score and CountForeign
            /// examine, which bounds each probe's cost. Materialize ignores these caps.
            /// </summary>
            const int TargetSketchLimit = 96, ForeignSketchLimit = 48;
            readonly OreSample[] ores;
            readonly bool large;
            readonly System.Threading.CancellationToken cancellation;
            readonly Vector3 heading, aim, centerUp;
            /// <summary>
            /// Buckets keyed by the cell of At200. Only samples inside the 180–220 shell are
            /// indexed.
            /// </summary>
            readonly Dictionary<(int x, int y, int z), Bucket> grid = new();
            readonly List<int> targets = new();
            /// <summary>
            /// Every probed pose with at least one target, in probe order until Run sorts it.
            /// </summary>
            readonly List<Trial> trials = new();
            readonly List<Trial> exactHints = new();
            /// <summary>
            /// Incremented by each Score call, giving every trial a unique creation index for the
            /// final deterministic tie-break.
            /// </summary>
            int ordinal;

            internal Search(OreSample[] ores, int type, bool large, Vector3 aim, Vector3 heading, System.Threading.CancellationToken cancellation)
            {
                this.ores = ores; this.large = large; this.cancellation = cancellation;
                // A degenerate heading becomes zero, so HeadingFit is 0 for every trial and
                // heading stops affecting the order.
                this.heading = TryUnit(heading, out var h) ? h : Vector3.Zero;
                double sx = 0, sy = 0, sz = 0; int first = -1;
                for (int index = 0; index < ores.Length; index++)
                {
                    // Polls cancellation once every 128 samples.
                    if ((index & 127) == 0) cancellation.ThrowIfCancellationRequested();
                    var sample = ores[index];
                    float distSq = sample.At200.LengthSquared();
                    // Keeps only samples whose distance from the origin lies between 180 and 220
                    // (32400 and 48400 are the squares). The negated test also drops NaN.
                    if (!(distSq >= 32400f && distSq <= 48400f)) continue;
                    var cell = CellOf(sample.At200);
                    if (!grid.TryGetValue(cell, out var bucket)) grid.Add(cell, bucket = new Bucket());
                    // Other-type samples only count against a pose as foreign. Same-type samples
                    // are owned, and targets are also listed globally for seeding.
                    if (sample.Type != type) { bucket.Foreign.Add(index); continue; }
                    bucket.SameType.Add(index);
                    if (!sample.Target) continue;
                    bucket.Targets.Add(index); targets.Add(index);
                    // Summed in double to limit rounding across many samples. The direction of the
                    // sum becomes centerUp.
                    sx += sample.At200.X; sy += sample.At200.Y; sz += sample.At200.Z;
                    // first is the lowest target under CompareSamples and serves as a
                    // deterministic fallback direction.
                    if (first < 0 || CompareSamples(index, first) < 0) first = index;
                }
                cancellation.ThrowIfCancellationRequested();
                this.aim = TryUnit(aim, out var a) ? a : Vector3.Zero;
                var center = new Vector3((float)sx, (float)sy, (float)sz);
                // centerUp falls back in order: the direction of the target sum, then aim, then
                // the first target, then +Y. The sum can be degenerate when targets cancel out.
                this.centerUp = TryUnit(center, out var c) ? c : this.aim != Vector3.Zero ? this.aim : first >= 0 ? Vector3.Normalize(ores[first].At200) : Vector3.UnitY;
                // With no usable aim, AimDistance is measured from centerUp, which favours poses
                // near the target cluster.
                this.aim = this.aim != Vector3.Zero ? this.aim : this.centerUp;
            }

            internal Prospect[] Run(SurfacePose[] extra)
            {
                // With no targets no trial could score, so nothing is returned.
                if (targets.Count == 0) return Array.Empty<Prospect>();
                if (extra != null) SampleHints(extra);
                SampleTargets();
                SeedClusterGrid();
                cancellation.ThrowIfCancellationRequested();
                // Sorting puts the best trials first, so Fill, which scans in order, keeps the
                // strongest candidate in each neighbourhood.
                trials.Sort(CompareTrials);

                var local = new List<Trial>(RefineStarts);
                // A heading dot of -2 never matches on heading alone, so this pass picks starts at
                // least 4 m apart whatever their direction. The next pass adds starts that are at
                // least 1.8 m from, or turned more than about 53° from, every start already
                // chosen.
                Fill(local, RefineStarts, 4f, -2f);
                Fill(local, RefineStarts, 1.8f, 0.6f);
                // Refine's probes append to trials, so the list is sorted again before selection.
                foreach (var start in local) Refine(start);
                cancellation.ThrowIfCancellationRequested();
                trials.Sort(CompareTrials);

                var chosen = new List<Trial>(ResultLimit);
                // Keep the supplied known-good pose as a bounded candidate
                // without letting every nearby extra evaluation crowd out
                // independent portfolio diversity.
                foreach (var hint in exactHints) if (!Near(hint, chosen, .12f, .9994f)) chosen.Add(hint);
                // Fill limits count the whole chosen list, so each stage only tops it up, to 72,
                // 128, 192 and finally 224 entries.
                Fill(chosen, 72, large ? 4.2f : 3.2f, -2f); // broad spatial coverage
                // .9903 is about cos 8°. This stage also skips any trial whose target count and
                // coverage fingerprint are already present.
                Fill(chosen, ExtraInspections, .45f, .9903f, true); // alternate ore sets
                // .8192 is about cos 35°, so a trial within 1.55 m of one already chosen is added
                // only if it is turned more than 35° from it.
                Fill(chosen, 192, 1.55f, .8192f); // bounded heading diversity
                Fill(chosen, ResultLimit, .45f, .9903f); // local completion

                var results = new List<Result>(chosen.Count);
                foreach (var trial in chosen)
                {
                    // Score looked at no more than 96 targets per bucket, so Materialize recounts
                    // exactly before ranking.
                    var prospect = Materialize(trial.Pose);
                    // Hints are kept even when the exact recount finds no targets.
                    if (prospect.TargetCount > 0 || trial.KeepHint) results.Add(new Result(prospect, CountForeign(trial.Pose), trial));
                }
                // Ranked by exact target count, then fewer foreign samples, then trial order.
                results.Sort(CompareResults);
                var output = new Prospect[results.Count];
                for (int index = 0; index < output.Length; index++) output[index] = results[index].Prospect;
                cancellation.ThrowIfCancellationRequested();
                return output;
            }

            // Broad coverage grid over the target patch around the centre
            // vertical. Its spacing scales to stay bounded.
            void SeedClusterGrid()
            {
                // Only large footprints with at least two targets get this grid.
                if (!large || targets.Count < 2) return;
                var axisOne = centerUp;
                // Builds a tangent basis at centerUp. Crossing with +Y fails when centerUp is
                // nearly vertical, so +X is tried instead.
                var axisTwo = Vector3.Cross(axisOne, Vector3.UnitY);
                if (axisTwo.LengthSquared() < .01f) axisTwo = Vector3.Cross(axisOne, Vector3.UnitX);
                if (axisTwo.LengthSquared() < NormalizeEpsilon) return;
                axisTwo = Vector3.Normalize(axisTwo);
                var axisThree = Vector3.Normalize(Vector3.Cross(axisOne, axisTwo));
                float minA = float.MaxValue, maxA = float.MinValue, minB = float.MaxValue, maxB = float.MinValue;
                foreach (int index in targets)
                {
                    // Offsets are measured from the shell point above the centre and projected
                    // into the tangent plane.
                    var relative = ores[index].At200 - axisOne * Radius;
                    float a = Vector3.Dot(relative, axisTwo), b = Vector3.Dot(relative, axisThree);
                    minA = MathF.Min(minA, a); maxA = MathF.Max(maxA, a);
                    minB = MathF.Min(minB, b); maxB = MathF.Max(maxB, b);
                }
                // Aims for about 14 steps across the wider extent, never below 1.5. If the grid
                // would exceed 160 points, the spacing is reset to about 12 steps. Example: a
                // 30×30 patch gives step 2.14 and 15×15 = 225 points, so the step becomes 2.51 and
                // each axis gets 12 points.
                float step = MathF.Max(1.5f, MathF.Max(maxA - minA, maxB - minB) / 14f);
                if (((maxA - minA) / step + 1f) * ((maxB - minB) / step + 1f) > 160f)
                    step = MathF.Max(maxA - minA, maxB - minB) / 12f + .01f;
                for (float a = minA; a <= maxA + .01f; a += step)
                    for (float b = minB; b <= maxB + .01f; b += step)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // Grid points lie off the shell and are renormalised back onto it.
                        if (!TryUnit(axisOne * Radius + axisTwo * a + axisThree * b, out var up)) continue;
                        var seedHeading = TangentOrDefault(up, heading);
                        // Eight headings 45° apart per grid point.
                        for (int turn = 0; turn < 8; turn++) Probe(new SurfacePose(up, Rotate(up, seedHeading, turn * (MathF.PI * .25f))));
                    }
            }

            /// <summary>
            /// Turns up to 16 distinct supplied poses into kept candidates and probes a small
            /// neighbourhood around each.
            /// </summary>
            void SampleHints(SurfacePose[] extra)
            {
                var hints = Math.Min(extra.Length, ExtraInspections);
                for (int n = 0; n < hints && exactHints.Count < ExtraSlots; n++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Spreads the inspected hints evenly over the array, including both ends. With
                    // 300 hints and 128 inspections, n=64 picks 64*299/127 = 150 and n=127 picks
                    // 299. The long arithmetic avoids overflow.
                    int index = hints == 1 ? 0 : (int)((long)n * (extra.Length - 1) / (hints - 1));
                    // Skips malformed hints and near-copies of hints already kept, within 0.12 m
                    // and about 2°.
                    if (!TryHint(extra[index], out var pose) || Near(pose, exactHints, .12f, .9994f)) continue;
                    // Scored without Probe, so the hint itself never enters trials and reaches the
                    // portfolio only through exactHints.
                    var exact = Score(pose, true);
                    // A large hint with no target is still kept if a small footprint at the same
                    // pose would catch one.
                    if (exact.TargetCount == 0 && (!large || !HitsTarget(pose, false))) continue;
                    exactHints.Add(exact);
                    // For large footprints the neighbourhood is centred 8.8 m forward of the hint,
                    // which is the difference of the two offsets.
                    var center = large ? Nudge(pose, LargeOffset - SmallOffset, 0f, 0f) : pose;
                    Probe(center);
                    // Six positional probes at ±1.5 m along and -1.4, 0 or 1.4 m across, then two
                    // yaw probes of ±0.2 rad.
                    for (int side = -1; side <= 1; side++)
                    {
                        Probe(Nudge(center, -1.5f, side * 1.4f, 0f));
                        Probe(Nudge(center, 1.5f, side * 1.4f, 0f));
                    }
                    Probe(Nudge(center, 0f, 0f, -.2f));
                    Probe(Nudge(center, 0f, 0f, .2f));
                }
            }

            /// <summary>
            /// The parameter shadows the field, so the caller picks the footprint shape. Returns at
            /// the first target with a non-negative margin.
            /// </summary>
            bool HitsTarget(SurfacePose pose, bool large)
            {
                var footprint = new Footprint(pose, large);
                var nearby = new Nearby(grid, footprint);
                int checks = 0;
                while (nearby.MoveNext(out var bucket))
                    foreach (int index in bucket.Targets)
                    {
                        if ((checks++ & 127) == 0) cancellation.ThrowIfCancellationRequested();
                        if (footprint.Margin(ores[index].At200) >= 0f) return true;
                    }
                return false;
            }

            /// <summary>
            /// Seeds at centerUp, then at up to 26 targets chosen to spread out, each optionally
            /// paired with a partner target.
            /// </summary>
            void SampleTargets()
            {
                SampleSeed(centerUp, Vector3.Zero);
                // coverage holds each target's squared distance to the nearest seed point so far,
                // starting with the centre.
                var coverage = new float[targets.Count];
                var center = centerUp * Radius;
                for (int index = 0; index < targets.Count; index++)
                {
                    if ((index & 127) == 0) cancellation.ThrowIfCancellationRequested();
                    coverage[index] = Vector3.DistanceSquared(center, ores[targets[index]].At200);
                }
                for (int point = 0; point < DispersedSeeds; point++)
                {
                    // Greedy max-min coverage: seed at the target farthest
                    // from every seed chosen so far.
                    int farthest = -1; float farthestDistance = 2.89f;
                    for (int index = 0; index < targets.Count; index++)
                    {
                        if ((index & 127) == 0) cancellation.ThrowIfCancellationRequested();
                        if (coverage[index] > farthestDistance || coverage[index] == farthestDistance && farthest >= 0 &&
                            CompareSamples(targets[index], targets[farthest]) < 0) { farthestDistance = coverage[index]; farthest = index; }
                    }
                    // Every target is already covered, so further seeds would not help.
                    if (farthest < 0) break;
                    var focus = ores[targets[farthest]].At200;
                    // Second seed adds diameter diversity for diamond beds.
                    int seconded = -1; float secondScore = float.PositiveInfinity;
                    float wanted = large ? 6f : 4f; // two-seed diameter representing ore beds
                    for (int index = 0; index < targets.Count; index++)
                    {
                        if ((index & 127) == 0) cancellation.ThrowIfCancellationRequested();
                        float distance = Vector3.DistanceSquared(focus, ores[targets[index]].At200);
                        // Updating coverage in this same pass makes the next round's farthest
                        // choice account for this focus.
                        coverage[index] = MathF.Min(coverage[index], distance);
                        // Partners must be 1.5–10 m from the focus (2.25 and 100 are squared).
                        // Among them, the one whose distance is closest to 6 m (large) or 4 m
                        // (small) wins.
                        if (distance < 2.25f || distance > 100f) continue;
                        float error = MathF.Abs(MathF.Sqrt(distance) - wanted);
                        if (error < secondScore || error == secondScore && seconded >= 0 && CompareSamples(targets[index], targets[seconded]) < 0) { secondScore = error; seconded = index; }
                    }
                    // With a zero pair axis, SampleSeed uses only its 16 evenly spaced headings.
                    var axis = Vector3.Normalize(focus);
                    SampleSeed(axis, Vector3.Zero);
                    if (seconded >= 0)
                    {
                        var second = ores[targets[seconded]].At200;
                        // The second seed sits on the bisector of the two directions, roughly
                        // midway between them, and also looks along the line joining them.
                        if (TryUnit(axis + Vector3.Normalize(second), out var bisector)) SampleSeed(bisector, second - focus);
                    }
                }
            }

            /// <summary>
            /// Probes 16 headings at up, then two more along pairAxis projected onto the tangent
            /// plane when that projection is not degenerate.
            /// </summary>
            void SampleSeed(Vector3 up, Vector3 pairAxis)
            {
                var seedHeading = TangentOrDefault(up, heading);
                for (int n = 0; n < DirectionCount; n++)
                {
                    // PI/8 per step, that is 22.5°.
                    float yaw = n * (MathF.PI / (DirectionCount / 2));
                    SampleBearing(new SurfacePose(up, Rotate(up, seedHeading, yaw)));
                }
                if (!TryUnit(Project(up, pairAxis), out var axis)) return;
                // Evaluate both bearings along the pair axis.
                SampleBearing(new SurfacePose(up, axis));
                SampleBearing(new SurfacePose(up, -axis));
            }

            // Three small fans per bearing keep the per-seed cost bounded.
            void SampleBearing(SurfacePose seed)
            {
                // Each fan nudges the pose forward by the given distance and probes straight ahead
                // plus one to each side, so a bearing costs nine probes. For large footprints the
                // 10 m nudge equals LargeOffset, which puts the footprint centre roughly back over
                // the seed point.
                if (large)
                {
                    SampleFan(seed, 6.1f, 2.2f);
                    SampleFan(seed, 10f, 2.8f);
                    SampleFan(seed, 13.9f, 2.4f);
                }
                else
                {
                    SampleFan(seed, 2.45f, .75f);
                    SampleFan(seed, 4.65f, 1.75f);
                    SampleFan(seed, 7.25f, 2.45f);
                }
            }

            void SampleFan(SurfacePose seed, float retreat, float side)
            {
                Probe(Nudge(seed, retreat, 0f, 0f)); Probe(Nudge(seed, retreat, -side, 0f)); Probe(Nudge(seed, retreat, side, 0f));
            }

            /// <summary>
            /// Local descent around a start over three passes. Each pass probes eight neighbours at
            /// equal distance (diagonals scaled by 1/√2) and two yaw turns around the best pose at
            /// the start of that pass. Step and turn halve each pass, from 1.2 m and 0.17 rad down
            /// to 0.3 m and 0.0425 rad.
            /// </summary>
            void Refine(Trial start)
            {
                var best = start;
                float step = SmallOffset, angle = .17f;
                for (int pass = 0; pass < 3; pass++)
                {
                    var center = best.Pose;
                    for (int x = -1; x <= 1; x++)
                        for (int z = -1; z <= 1; z++)
                        {
                            if (x == 0 && z == 0) continue;
                            float offset = x != 0 && z != 0 ? step * .7071068f : step;
                            Improve(Nudge(center, x * offset, z * offset, 0f), ref best);
                        }
                    Improve(Nudge(center, 0f, 0f, -angle), ref best);
                    Improve(Nudge(center, 0f, 0f, angle), ref best);
                    step *= .5f; angle *= .5f;
                }
            }

            /// <summary>
            /// Replaces best only when strictly better. Because ordinal grows, a candidate with
            /// otherwise equal scores never displaces the earlier best.
            /// </summary>
            void Improve(SurfacePose pose, ref Trial best)
            {
                var candidate = Probe(pose);
                if (CompareTrials(candidate, best) < 0) best = candidate;
            }

            /// <summary>
            /// Zero-target poses are returned for comparison but not stored, so trials holds only
            /// scoring candidates.
            /// </summary>
            Trial Probe(SurfacePose pose)
            {
                var score = Score(pose, false);
                if (score.TargetCount > 0) trials.Add(score);
                return score;
            }

            /// <summary>
            /// Approximates the footprint's content from at most 96 evenly spaced targets per
            /// bucket. keepHint passes into the trial unchanged.
            /// </summary>
            Trial Score(SurfacePose pose, bool keepHint)
            {
                cancellation.ThrowIfCancellationRequested();
                var footprint = new Footprint(pose, large);
                var nearby = new Nearby(grid, footprint);
                int count = 0, clearance = 0; uint bits = 0;
                while (nearby.MoveNext(out var bucket))
                {
                    var bucketTargets = bucket.Targets;
                    int step = Math.Min(bucketTargets.Count, TargetSketchLimit);
                    for (int n = 0; n < step; n++)
                    {
                        // The index n*Count/step spreads picks over the whole bucket. For example,
                        // 200 targets with step 96 picks 0, 2, 4, …, 22, 25, and so on.
                        var sample = ores[bucketTargets[(int)((long)n * bucketTargets.Count / step)]];
                        float margin = footprint.Margin(sample.At200);
                        if (margin < 0f) continue;
                        count++;
                        // Local support is a measureless coverage proxy used
                        // only after the target-count maximum is known.
                        clearance += (int)(margin * 4096f);
                        // XOR of mixed Ids gives an order-independent fingerprint of the counted
                        // set. Fill uses it to tell apart trials with equal counts but different
                        // ores.
                        bits ^= MixId(sample.Id);
                    }
                }
                // AimDistance is the squared chord between unit vectors, where smaller means
                // closer to aim. HeadingFit is the cosine to heading.
                return new Trial(pose, count, clearance, bits, Vector3.DistanceSquared(pose.Up, aim), Vector3.Dot(pose.Forward, heading), ordinal++, keepHint);
            }

            /// <summary>
            /// Counts other-type samples inside the footprint, sampling at most 48 per bucket. The
            /// count is used only to rank results.
            /// </summary>
            int CountForeign(SurfacePose pose)
            {
                var footprint = new Footprint(pose, large);
                var nearby = new Nearby(grid, footprint);
                int count = 0;
                while (nearby.MoveNext(out var bucket))
                {
                    var foreign = bucket.Foreign;
                    int step = Math.Min(foreign.Count, ForeignSketchLimit);
                    for (int n = 0; n < step; n++)
                        if (footprint.Margin(ores[foreign[(int)((long)n * foreign.Count / step)]].At200) >= 0f) count++;
                }
                return count;
            }

            /// <summary>
            /// Returns the sorted distinct Ids of all same-type samples inside the footprint and
            /// the number of distinct targets among them. The sets collapse duplicate Ids.
            /// </summary>
            Prospect Materialize(SurfacePose pose)
            {
                cancellation.ThrowIfCancellationRequested();
                var footprint = new Footprint(pose, large);
                var nearby = new Nearby(grid, footprint);
                var owned = new HashSet<int>(); var targetIds = new HashSet<int>();
                int checks = 0;
                while (nearby.MoveNext(out var bucket))
                    foreach (int index in bucket.SameType)
                    {
                        if ((checks++ & 127) == 0) cancellation.ThrowIfCancellationRequested();
                        var sample = ores[index];
                        if (footprint.Margin(sample.At200) < 0f) continue;
                        owned.Add(sample.Id);
                        if (sample.Target) targetIds.Add(sample.Id);
                    }
                var ids = new int[owned.Count];
                owned.CopyTo(ids);
                Array.Sort(ids);
                cancellation.ThrowIfCancellationRequested();
                return new Prospect(pose, ids, targetIds.Count);
            }

            /// <summary>
            /// Appends trials in their current order until selected reaches limit. It skips any
            /// trial that Near finds within metres and headingDot of one already selected. With
            /// differentCoverage it also skips any whose (target count, coverage) pair is already
            /// present, including pairs from earlier stages.
            /// </summary>
            void Fill(List<Trial> selected, int limit, float metres, float headingDot, bool differentCoverage = false)
            {
                var seen = differentCoverage ? new HashSet<(int target, uint coverage)>() : null;
                if (seen != null) foreach (var existing in selected) seen.Add((existing.TargetCount, existing.Coverage));
                for (int n = 0; n < trials.Count && selected.Count < limit; n++)
                {
                    if ((n & 31) == 0) cancellation.ThrowIfCancellationRequested();
                    var trial = trials[n]; var key = (trial.TargetCount, trial.Coverage);
                    if (seen != null && seen.Contains(key)) continue;
                    if (Near(trial, selected, metres, headingDot)) continue;
                    selected.Add(trial); seen?.Add(key);
                }
            }

            /// <summary>
            /// Total order on samples by Id, then position, used to break ties deterministically.
            /// </summary>
            int CompareSamples(int aIndex, int bIndex)
            {
                var a = ores[aIndex];
                var b = ores[bIndex];
                int result = a.Id.CompareTo(b.Id);
                if (result != 0) return result;
                result = a.At200.X.CompareTo(b.At200.X);
                if (result != 0) return result;
                result = a.At200.Y.CompareTo(b.At200.Y);
                return result != 0 ? result : a.At200.Z.CompareTo(b.At200.Z);
            }
        }

        /// <summary>
        /// Per-cell index lists into ores: all same-type samples, the targets among them, and
        /// other-type samples.
        /// </summary>
        sealed class Bucket { internal readonly List<int> SameType = new(), Targets = new(), Foreign = new(); }
        /// <summary>
        /// Walks every cell of the footprint's bounding cube, z fastest, then y, then x, and yields
        /// only cells present in the grid. A large footprint spans 3 or 4 cells per axis, so it
        /// needs at most 64 lookups.
        /// </summary>
        struct Nearby
        {
            readonly Dictionary<(int x, int y, int z), Bucket> grid;
            readonly (int x, int y, int z) min, max;
            int x, y, z;
            internal Nearby(Dictionary<(int x, int y, int z), Bucket> grid, Footprint footprint)
            {
                this.grid = grid; var size = new Vector3(footprint.BoxRadius);
                min = CellOf(footprint.Center - size); max = CellOf(footprint.Center + size);
                (x, y, z) = min;
            }
            internal bool MoveNext(out Bucket bucket)
            {
                while (x <= max.x)
                {
                    var key = (x, y, z);
                    // The position advances before the lookup, so a returned bucket leaves the
                    // walker on the next cell and the next call continues from there.
                    if (++z > max.z) { z = min.z; if (++y > max.y) { y = min.y; x++; } }
                    if (grid.TryGetValue(key, out bucket)) return true;
                }
                bucket = null; return false;
            }
        }

        /// <summary>
        /// One scored pose. Coverage is the XOR fingerprint of its counted Ids and Clearance the
        /// sum of its fixed-point margins.
        /// </summary>
        readonly struct Trial
        {
            internal readonly SurfacePose Pose;
            internal readonly int TargetCount, Clearance, Ordinal;
            internal readonly uint Coverage;
            internal readonly float AimDistance, HeadingFit;
            internal readonly bool KeepHint;
            internal Trial(SurfacePose pose, int targetCount, int clearance, uint coverage, float aimDistance, float headingFit, int ordinal, bool keepHint)
            { Pose = pose; TargetCount = targetCount; Clearance = clearance; Coverage = coverage; AimDistance = aimDistance; HeadingFit = headingFit; Ordinal = ordinal; KeepHint = keepHint; }
        }

        /// <summary>
        /// Pairs an exact Prospect with its foreign count and its source trial for the final sort.
        /// </summary>
        readonly struct Result
        { internal readonly Prospect Prospect; internal readonly int Foreign; internal readonly Trial Trial; internal Result(Prospect prospect, int foreign, Trial trial)
            { Prospect = prospect; Foreign = foreign; Trial = trial; } }

        static int CompareResults(Result a, Result b)
        {
            int result = b.Prospect.TargetCount.CompareTo(a.Prospect.TargetCount);
            if (result != 0) return result;
            // Foreign samples only break ties between equal exact target counts, and CompareTrials
            // settles the rest.
            result = a.Foreign.CompareTo(b.Foreign);
            return result != 0 ? result : CompareTrials(a.Trial, b.Trial);
        }

        static int CompareTrials(Trial a, Trial b)
        {
            // Most in-type target ore first; foreign ore is not used as a
            // tie-break here.
            int result = b.TargetCount.CompareTo(a.TargetCount);
            if (result != 0) return result;
            // Equal counts prefer a larger total margin, then closeness to aim, then alignment
            // with heading, then earlier creation.
            result = b.Clearance.CompareTo(a.Clearance);
            if (result != 0) return result;
            result = a.AimDistance.CompareTo(b.AimDistance);
            if (result != 0) return result;
            result = b.HeadingFit.CompareTo(a.HeadingFit);
            return result != 0 ? result : a.Ordinal.CompareTo(b.Ordinal);
        }

        static bool Near(Trial trial, List<Trial> list, float metres, float headingDot) => Near(trial.Pose, list, metres, headingDot);
        /// <summary>
        /// metres becomes an angle on the Radius shell and is compared as a chord between unit Up
        /// vectors, which is nearly equal for small angles; 4 m gives 0.02. A pose is near only
        /// when both position and heading (dot ≥ headingDot) match.
        /// </summary>
        static bool Near(SurfacePose pose, List<Trial> list, float metres, float headingDot)
        {
            float angle = metres / Radius;
            for (int n = 0; n < list.Count; n++)
            {
                var other = list[n].Pose;
                if (Vector3.DistanceSquared(pose.Up, other.Up) < angle * angle && Vector3.Dot(pose.Forward, other.Forward) >= headingDot) return true;
            }
            return false;
        }

        /// <summary>
        /// Integer bit mixer that spreads each Id over all 32 bits, so XOR fingerprints of
        /// different sets rarely coincide.
        /// </summary>
        static uint MixId(int id)
        {
            uint value = (uint)id + 0x9E3779B9u;
            value = (value ^ (value >> 16)) * 0x7FEB352Du;
            value = (value ^ (value >> 15)) * 0x846CA68Bu;
            return value ^ (value >> 16);
        }
        /// <summary>
        /// Floors, so negative coordinates round downward: -0.5 falls in cell -1, not 0.
        /// </summary>
        static (int x, int y, int z) CellOf(Vector3 p) => ((int)MathF.Floor(p.X / CellWidth), (int)MathF.Floor(p.Y / CellWidth), (int)MathF.Floor(p.Z / CellWidth));
        /// <summary>
        /// Moves the shell point Up*Radius by along on Forward and across on the right axis, then
        /// projects it back onto the shell. It re-tangents Forward at the new Up and then applies
        /// yaw; a positive along moves the pose forward.
        /// </summary>
        static SurfacePose Nudge(SurfacePose pose, float along, float across, float yaw)
        {
            var up = pose.Up;
            if (along != 0 || across != 0)
            {
                var right = Vector3.Cross(pose.Up, pose.Forward);
                up = Vector3.Normalize(pose.Up * Radius + along * pose.Forward + across * right);
            }
            var forward = TangentOrDefault(up, pose.Forward);
            return new SurfacePose(up, yaw == 0 ? forward : Rotate(up, forward, yaw));
        }

        /// <summary>
        /// Turns forward about up by angle, toward up × forward for positive angles. It then
        /// re-projects so the result stays a unit tangent despite rounding.
        /// </summary>
        internal static Vector3 Rotate(Vector3 up, Vector3 forward, float angle) =>
            TangentOrDefault(up, forward * MathF.Cos(angle) + Vector3.Cross(up, forward) * MathF.Sin(angle));
        static Vector3 Project(Vector3 up, Vector3 direction) => direction - up * Vector3.Dot(up, direction);
        /// <summary>
        /// When direction is parallel to up, falls back to the world axis with the smallest
        /// component of up, the one farthest from parallel; for up = +Y that is +X.
        /// </summary>
        internal static Vector3 TangentOrDefault(Vector3 up, Vector3 direction)
        {
            if (TryUnit(Project(up, direction), out var tangent)) return tangent;
            var fallback = MathF.Abs(up.X) <= MathF.Abs(up.Y) && MathF.Abs(up.X) <= MathF.Abs(up.Z) ? Vector3.UnitX :
                MathF.Abs(up.Y) <= MathF.Abs(up.Z) ? Vector3.UnitY : Vector3.UnitZ;
            return Vector3.Normalize(Project(up, fallback));
        }

        /// <summary>
        /// Accepts an already orthonormal hint unchanged, within 1e-4. Otherwise it normalises Up
        /// and projects Forward onto the tangent plane, failing if either is degenerate.
        /// </summary>
        static bool TryHint(SurfacePose supplied, out SurfacePose pose)
        {
            if (MathF.Abs(supplied.Up.LengthSquared() - 1f) < 1e-4f && MathF.Abs(supplied.Forward.LengthSquared() - 1f) < 1e-4f
                && MathF.Abs(Vector3.Dot(supplied.Up, supplied.Forward)) < 1e-4f) { pose = supplied; return true; }
            if (TryUnit(supplied.Up, out var up) && TryUnit(Project(up, supplied.Forward), out var forward)) { pose = new SurfacePose(up, forward); return true; }
            pose = default; return false;
        }
        /// <summary>
        /// Rejects lengths of 1e-5 or less, infinite lengths and NaN, since NaN fails the
        /// greater-than test.
        /// </summary>
        static bool TryUnit(Vector3 v, out Vector3 unit)
        {
            float sq = v.LengthSquared();
            if (sq > NormalizeEpsilon * NormalizeEpsilon && !float.IsInfinity(sq)) { unit = v / MathF.Sqrt(sq); return true; }
            unit = Vector3.Zero; return false;
        }
    }
}
