/*
 * Turns the build cursor's single preview into an immutable placement site and picks a preferred
 * mineral node from it. Capture checks the click tool's state and hands its one preview to
 * FromPreview. FromPreview keeps the pose, the distinct positive node ids from the preview
 * parameters, and the pivot and yaw. FromPivot builds a site with no nodes. Both PreferredNode and
 * PreferredGeometricNode filter candidate veins and pass them to PreferredGroup, which returns the
 * leader of the largest group.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AutoMiner;

internal readonly struct SurveyPose
{
    /// <summary>
    /// Single-pose form: the pose is copied into the second slot and tilt is zero.
    /// </summary>
    internal SurveyPose(Vector3 position, Quaternion rotation)
        : this(position, rotation, position, rotation, 0f) { }

    internal SurveyPose(Vector3 position, Quaternion rotation,
        Vector3 position2, Quaternion rotation2, float tilt)
    {
        Position = position;
        Rotation = rotation;
        Position2 = position2;
        Rotation2 = rotation2;
        Tilt = tilt;
    }

    /// <summary>
    /// Copies both positions, both rotations and the tilt from the prebuild record.
    /// </summary>
    internal SurveyPose(PrebuildData p)
        : this(p.pos, p.rot, p.pos2, p.rot2, p.tilt) { }

    internal readonly Vector3 Position;
    internal readonly Vector3 Position2;
    internal readonly Quaternion Rotation;
    internal readonly Quaternion Rotation2;
    internal readonly float Tilt;
}

/// <summary>
/// Placement taken from the build cursor's single preview: its pose, the
/// mineral nodes it reports and the cursor pivot and yaw.
/// </summary>
internal sealed class CursorSite
{
    private CursorSite(SurveyPose pose, int[] nodes, Vector3 pivot, float yaw)
    {
        Pose = pose;
        NativeNodes = nodes;
        Pivot = pivot;
        this.yaw = yaw;
    }

    internal readonly SurveyPose Pose;
    /// <summary>
    /// Distinct positive ids in the order first seen in the preview parameters; empty for sites
    /// built by FromPivot.
    /// </summary>
    internal readonly int[] NativeNodes;
    internal readonly Vector3 Pivot;
    private readonly float yaw;

    /// <summary>
    /// Returns null when the tool is on another planet or factory, holds a different item, has an
    /// invalid cursor, or has zero or several previews; otherwise the cursor target becomes the
    /// pivot.
    /// </summary>
    internal static CursorSite Capture(BuildTool_Click click, PlanetData planet,
        ItemProto item, PrefabDesc desc)
    {
        if (click.planet != planet || click.factory != planet.factory
            || click.handItem?.ID != item.ID || !click.cursorValid
            || click.buildPreviews == null || click.buildPreviews.Count != 1)
            return null;
        var preview = click.buildPreviews[0];
        return FromPreview(preview, item.ID, desc, click.cursorTarget, click.yaw);
    }

    internal static CursorSite FromPreview(BuildPreview p, int itemId, PrefabDesc desc,
        Vector3 pivot, float yaw)
    {
        // Rejects a preview whose item or desc differs, which is linked to any object, cover,
        // input or output, or where either local position or the pivot fails HasPoint.
        if (p == null || !WorldOps.IsTool(itemId) || p.item?.ID != itemId
            || p.desc != desc || p.objId != 0 || p.coverObjId != 0
            || p.inputObjId != 0 || p.outputObjId != 0 || p.input != null
            || p.output != null || !HasPoint(p.lpos) || !HasPoint(p.lpos2)
            || !HasPoint(pivot))
            return null;

        var nodes = new List<int>();
        var seen = new HashSet<int>();
        // Node ids are read only when the condition is Ok or the value 37 and paramCount fits the
        // array; otherwise the site is still returned, with no nodes.
        if ((p.condition == global::EBuildCondition.Ok
            || p.condition == (global::EBuildCondition)37)
            && p.parameters != null && p.paramCount <= p.parameters.Length)
        {
            // Scanning starts at the item's mineral offset; non-positive values are skipped and
            // the set drops repeats, so parameters 5, 0, 5, 8 give nodes 5 and 8.
            for (int i = WorldOps.MineralParameterOffset(itemId); i < p.paramCount; i++)
                if (p.parameters[i] > 0 && seen.Add(p.parameters[i]))
                    nodes.Add(p.parameters[i]);
        }

        var pose = new SurveyPose(p.lpos, p.lrot, p.lpos2, p.lrot2, p.tilt);
        return new CursorSite(pose, nodes.ToArray(), pivot, yaw);
    }

    internal static CursorSite FromPivot(Vector3 pivot, Quaternion facing, float yaw)
        => HasPoint(pivot)
            ? new CursorSite(new SurveyPose(pivot, facing), Array.Empty<int>(), pivot, yaw)
            : null;

    /// <summary>
    /// The pivot must lie within 0.05 units (squared 0.0025) and the yaw within 0.001; pivots 0.04
    /// apart on one axis give 0.0016 and still match.
    /// </summary>
    internal bool Matches(Vector3 refreshedPivot, float refreshedYaw)
        => HasPoint(refreshedPivot)
            && (Pivot - refreshedPivot).sqrMagnitude <= 0.0025f
            && Math.Abs(yaw - refreshedYaw) <= 0.001f;

    internal static bool HasCandidate(int generatedCount, CursorSite exact)
        => generatedCount > 0 || exact != null;

    /// <summary>
    /// Rejects points at or within unit distance of the origin, infinite points, and NaN, because
    /// NaN fails the comparison.
    /// </summary>
    internal static bool HasPoint(Vector3 point)
    {
        float sqr = point.sqrMagnitude;
        return sqr > 1f && !float.IsInfinity(sqr);
    }

    /// <summary>
    /// Keeps native nodes that resolve to a vein with a positive group, are not oil, and are
    /// visible; returns 0 when none remain.
    /// </summary>
    internal int PreferredNode(PlanetFactory factory, PlanetData planet, Vector3 aim)
    {
        var nativeVisible = new List<VeinData>(NativeNodes.Length);
        foreach (int id in NativeNodes)
            if (WorldOps.TryVein(factory, id, out var vein)
                && vein.groupIndex > 0 && vein.type != global::EVeinType.Oil
                && WorldOps.Visible(planet, vein))
                nativeVisible.Add(vein);
        return PreferredGroup(nativeVisible, aim, planet.realRadius);
    }

    /// <summary>
    /// Only the primary position and rotation are tested against each vein's range; the second pose
    /// and the tilt are ignored.
    /// </summary>
    internal int PreferredGeometricNode(List<VeinData> visible, PrefabDesc desc,
        Vector3 aim, float radius)
    {
        var covered = new List<VeinData>();
        var pose = new Pose(Pose.Position, Pose.Rotation);
        foreach (var vein in visible)
            if (MinerComponent.IsTargetVeinInRange(vein.pos, pose, desc))
                covered.Add(vein);
        return PreferredGroup(covered, aim, radius);
    }

    private static int PreferredGroup(List<VeinData> covered, Vector3 aim,
        float radius)
    {
        var groups =
            new Dictionary<(int, global::EVeinType), (int Count, int Leader, float Distance)>();
        // Aim and vein positions are both scaled to the same radius, so terrain height does not
        // change the distance.
        var target = aim.normalized * radius;
        foreach (var vein in covered)
        {
            var key = ((int)vein.groupIndex, vein.type);
            float distance = (target - vein.pos.normalized * radius).sqrMagnitude;
            // The leader is the vein closest to the aim, with ties going to the lower id.
            if (!groups.TryGetValue(key, out var group))
                groups.Add(key, (1, vein.id, distance));
            else
                groups[key] = distance < group.Distance
                    || (distance == group.Distance && vein.id < group.Leader)
                    ? (group.Count + 1, vein.id, distance)
                    : (group.Count + 1, group.Leader, group.Distance);
        }
        // Most veins wins, then the nearer leader, then the lower leader id; groups (3, 9.0) and
        // (3, 4.0) pick the second. An empty list returns 0.
        var best = (Count: 0, Leader: 0, Distance: float.MaxValue);
        foreach (var group in groups.Values)
            if (group.Count > best.Count
                || (group.Count == best.Count
                    && (group.Distance < best.Distance
                        || (group.Distance == best.Distance && group.Leader < best.Leader))))
                best = group;
        return best.Leader;
    }
}
