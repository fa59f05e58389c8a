using System;
using System.Collections.Generic;
using System.Numerics;
namespace AutoMiner.Planning
{
    /// <summary>
    /// Probe poses around a verified small miner site. Offsets are metres on the site's own
    /// radius, scaled by the miner's body width; the native check stays the only validator.
    /// </summary>
    internal static class SmallPlacement
    {
        static readonly float[] Turns = { -.35f, .35f, -.7f, .7f, -MathF.PI / 2f, MathF.PI / 2f };

        /// <summary>
        /// Full width of a box collider on the tangent plane (the machine's local x-z plane): the
        /// larger of its spans along x and z. ext holds half-extents, so a unit cube gives 2.
        /// </summary>
        internal static float BodyWidth(Vector3 ext, Quaternion q)
        {
            var x = Vector3.Transform(Vector3.UnitX, q) * ext.X;
            var y = Vector3.Transform(Vector3.UnitY, q) * ext.Y;
            var z = Vector3.Transform(Vector3.UnitZ, q) * ext.Z;
            float across = MathF.Abs(x.X) + MathF.Abs(y.X) + MathF.Abs(z.X);
            float along = MathF.Abs(x.Z) + MathF.Abs(y.Z) + MathF.Abs(z.Z);
            return 2f * MathF.Max(across, along);
        }

        /// <summary>
        /// 30 poses: eight bearings at half and one body width, the half-width step again turned
        /// by ±20° (alternating), then six turns in place. The anchor itself is not repeated.
        /// </summary>
        internal static IEnumerable<SurfacePose> Expand(SurfacePose frame, float radius, float radiusScale)
        {
            for (int n = 0; n < 8; n++)
            {
                float bearing = n * (MathF.PI / 4f);
                yield return Shift(frame, radius, radiusScale * .5f, bearing, 0f);
                yield return Shift(frame, radius, radiusScale, bearing, 0f);
                yield return Shift(frame, radius, radiusScale * .5f, bearing, (n & 1) == 0 ? Turns[1] : Turns[0]);
            }
            foreach (float turn in Turns) yield return Shift(frame, radius, 0f, 0f, turn);
        }

        /// <summary>
        /// Moves the surface point at radius by distance along a bearing measured from forward
        /// towards right, then turns the facing by yaw about the new up.
        /// </summary>
        internal static SurfacePose Shift(SurfacePose frame, float radius, float distance, float bearing, float yaw)
        {
            var up = frame.Up;
            if (distance != 0f)
            {
                var right = Vector3.Cross(frame.Up, frame.Forward);
                up = Vector3.Normalize(frame.Up * radius + (frame.Forward * MathF.Cos(bearing) + right * MathF.Sin(bearing)) * distance);
            }
            var forward = Prospecting.TangentOrDefault(up, frame.Forward);
            return new SurfacePose(up, yaw == 0f ? forward : Prospecting.Rotate(up, forward, yaw));
        }
    }
}
