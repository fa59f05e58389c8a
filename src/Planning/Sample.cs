/*
 * Immutable data holders for the planner: an ore sample with id, type, position and target flag, a
 * pose made of up and forward vectors, and a prospect that pairs a pose with an id array and a
 * target count.
 */
using System;
using System.Numerics;

namespace AutoMiner.Planning
{
    internal readonly struct OreSample
    {
        internal readonly int Id,Type; internal readonly Vector3 At200; internal readonly bool Target;
        internal OreSample(int id,int type,Vector3 at200,bool target){Id=id;Type=type;At200=at200;Target=target;}
    }
    internal readonly struct SurfacePose
    {
        internal readonly Vector3 Up,Forward;
        internal SurfacePose(Vector3 up,Vector3 forward){Up=up;Forward=forward;}
    }
    internal sealed class Prospect
    {
        internal readonly SurfacePose Pose;internal readonly int[] EstimatedIds;internal readonly int TargetCount;
        internal Prospect(SurfacePose pose,int[] estimatedIds,int targetCount){Pose=pose;EstimatedIds=estimatedIds;TargetCount=targetCount;}
    }
}
