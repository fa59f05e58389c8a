using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
namespace AutoMiner.Planning
{
    /// <summary>
    /// Dense probe poses for Mining Machines. Each pose aims the machine's rear mining cone along
    /// a direction from one target vein to another (or along the view heading), so a layout can
    /// pack miners that each reach at least the minimum of veins. Points are at radius 200.
    /// </summary>
    internal static class SmallDense
    {
        const float Span = 10f, NearChord = .5f / Prospecting.Radius, NearDot = .97f;
        const int ResultLimit = 192;
        // How far the cone's apex sits behind the vein it is aimed past, and the skews that let
        // the cone's edge take in a third vein.
        static readonly float[] Backs = { .35f, 1.6f };
        static readonly float[] Skews = { 0f, -.35f, .35f };

        /// <summary>
        /// Keeps poses that cover at least minimum targets, most first. Every vein's best pose is
        /// taken before any second pose, so sparse parts of the deposit still get probes. Near
        /// duplicates (under .5 apart and facing within about 14°) are dropped.
        /// </summary>
        internal static SurfacePose[] Generate(Vector3[] targets, Vector3 heading, int minimum, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var found = new List<(SurfacePose pose, int count, int focus, int ordinal)>();
            var near = new List<int>();
            for (int i = 0; i < targets.Length; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                var focus = targets[i];
                if (!(focus.LengthSquared() > 1f)) continue;
                var up = Vector3.Normalize(focus);
                // Only veins within Span of the focus can fall in a cone whose apex is this close.
                near.Clear();
                for (int j = 0; j < targets.Length; j++)
                    if (Vector3.DistanceSquared(focus, targets[j]) <= Span * Span) near.Add(j);
                // A cone opens away from the pose's forward, so facing the heading aims it back.
                Try(i, up, -Prospecting.TangentOrDefault(up, heading), 0f);
                foreach (int j in near)
                {
                    var toward = targets[j] - focus;
                    if (j == i || toward.LengthSquared() > Prospecting.SmallReach * Prospecting.SmallReach) continue;
                    var bearing = toward - up * Vector3.Dot(up, toward);
                    if (bearing.LengthSquared() < 1e-6f) continue;
                    foreach (float skew in Skews) Try(i, up, Vector3.Normalize(bearing), skew);
                }
            }
            // Most veins first, then generation order, which follows the target order.
            found.Sort((a, b) => a.count != b.count ? b.count.CompareTo(a.count) : a.ordinal.CompareTo(b.ordinal));
            var chosen = new List<SurfacePose>(Math.Min(found.Count, ResultLimit));
            var taken = new bool[found.Count];
            var served = new HashSet<int>();
            for (int pass = 0; pass < 2; pass++)
                for (int n = 0; n < found.Count && chosen.Count < ResultLimit; n++)
                {
                    if ((n & 127) == 0) cancellation.ThrowIfCancellationRequested();
                    if (taken[n] || pass == 0 && served.Contains(found[n].focus)) continue;
                    var pose = found[n].pose;
                    if (chosen.Exists(other => Vector3.DistanceSquared(pose.Up, other.Up) < NearChord * NearChord &&
                        Vector3.Dot(pose.Forward, other.Forward) > NearDot)) continue;
                    taken[n] = true; served.Add(found[n].focus); chosen.Add(pose);
                }
            return chosen.ToArray();

            void Try(int index, Vector3 up, Vector3 bearing, float skew)
            {
                if (skew != 0f) bearing = Prospecting.Rotate(up, bearing, skew);
                foreach (float back in Backs)
                {
                    // The cone's apex lies SmallOffset behind the pose, so the pose stands that much
                    // further out, facing away from the veins.
                    var poseUp = Vector3.Normalize(up * Prospecting.Radius - bearing * (back + Prospecting.SmallOffset));
                    var pose = new SurfacePose(poseUp, Prospecting.TangentOrDefault(poseUp, -bearing));
                    int count = 0;
                    foreach (int j in near) if (Prospecting.Contains(targets[j], pose, false)) count++;
                    if (count >= minimum) found.Add((pose, count, index, found.Count));
                }
            }
        }

        /// <summary>
        /// 56 poses: eight bearings at a quarter, half, three quarters and one body width, the half
        /// width step turned by ±20°, then eight turns in place. The anchor itself is not repeated.
        /// </summary>
        internal static IEnumerable<SurfacePose> Refine(SurfacePose frame, float radius, float radiusScale)
        {
            for (int n = 0; n < 8; n++)
            {
                float bearing = n * (MathF.PI / 4f);
                for (int step = 1; step <= 4; step++) yield return SmallPlacement.Shift(frame, radius, radiusScale * step * .25f, bearing, 0f);
                yield return SmallPlacement.Shift(frame, radius, radiusScale * .5f, bearing, -.35f);
                yield return SmallPlacement.Shift(frame, radius, radiusScale * .5f, bearing, .35f);
            }
            for (int turn = 1; turn <= 3; turn++)
            {
                yield return SmallPlacement.Shift(frame, radius, 0f, 0f, turn * (MathF.PI / 4f));
                yield return SmallPlacement.Shift(frame, radius, 0f, 0f, -turn * (MathF.PI / 4f));
            }
            yield return SmallPlacement.Shift(frame, radius, 0f, 0f, -.35f);
            yield return SmallPlacement.Shift(frame, radius, 0f, 0f, .35f);
        }
    }
}
