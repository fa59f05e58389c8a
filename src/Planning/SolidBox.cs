/*
 * Oriented-box overlap test. Each box keeps its center, its half-extents and its rotated axes.
 * Touches first rejects on bounding spheres, then runs a separating-axis test over six face axes
 * and nine edge cross products, with small tolerances so that near-contact counts as touching.
 */
using System;
using System.Numerics;

namespace AutoMiner.Planning;

internal readonly struct SolidBox {
    private readonly Vector3 center, extent, x, y, z;
    private readonly float radius;
    internal SolidBox(Vector3 center, Vector3 extent, Quaternion rotation) {
        this.center = center; this.extent = extent; radius = extent.Length();
        x = Vector3.Transform(Vector3.UnitX, rotation); y = Vector3.Transform(Vector3.UnitY, rotation);
        z = Vector3.Transform(Vector3.UnitZ, rotation);
    }
    internal bool Touches(in SolidBox other) {
        var delta = other.center - center;
        // Cheap reject: the length of the extent vector bounds each box around its center, so
        // centers farther apart than both radii cannot overlap.
        float reach = radius + other.radius + 0.0002f;
        if (delta.LengthSquared() > reach * reach) return false;
        for (int i = 0; i != 3; i++) if (Apart(Axis(i), delta, other) || Apart(other.Axis(i), delta, other)) return false;
        // Cross products of edge directions cover edge-to-edge separations that no face axis
        // detects.
        for (int i = 0; i != 3; i++)
            for (int j = 0; j != 3; j++)
                if (Apart(Vector3.Cross(Axis(i), other.Axis(j)), delta, other)) return false;
        return true;
    }
    private Vector3 Axis(int i) => i == 0 ? x : i == 1 ? y : z;
    private bool Apart(Vector3 axis, Vector3 delta, in SolidBox other) {
        if (axis.LengthSquared() < 1e-10f) return false; // parallel edges were tested by the faces
        return MathF.Abs(Vector3.Dot(delta, axis)) > RadiusOn(axis) + other.RadiusOn(axis) + 0.0001f;
    }
    /// <summary>
    /// This is the half-length of the box projected onto the axis: each half-extent is scaled by
    /// how much its axis points along the given one.
    /// </summary>
    private float RadiusOn(Vector3 axis) => MathF.Abs(Vector3.Dot(axis, x)) * extent.X +
        MathF.Abs(Vector3.Dot(axis, y)) * extent.Y + MathF.Abs(Vector3.Dot(axis, z)) * extent.Z;
}
