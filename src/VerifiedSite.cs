/*
 * Holds an accepted miner placement, its PrebuildData and sorted ore ids, with world-space boxes
 * for testing two planned sites against each other. For vein miners that are not vein collectors,
 * build colliders become placement boxes and build-flagged ordinary colliders become built boxes.
 * Other kinds get none and never intersect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AutoMiner.Planning;

namespace AutoMiner
{
    internal sealed class VerifiedSite
    {
        internal readonly PrebuildData Data;
        internal readonly int[] OreIds;
        internal bool NeedsGround;
        internal int GroundCells, GroundSand;
        private readonly SolidBox[] placeShapes, builtShapes;

        internal VerifiedSite(PrebuildData data, int[] oreIds, PrefabDesc desc)
        {
            Data = data;
            OreIds = oreIds;
            bool miner = desc.veinMiner && !desc.isVeinCollector;
            placeShapes = miner ? Boxes(desc.buildColliders, data, false) : Array.Empty<SolidBox>();
            builtShapes = miner ? Boxes(desc.colliders, data, true) : Array.Empty<SolidBox>();
        }

        /// <summary>
        /// Places each box at site.pos + site.rot * shape.pos with orientation site.rot * shape.q;
        /// a non-box shape, or no shapes at all, throws.
        /// </summary>
        private static SolidBox[] Boxes(ColliderData[] source, PrebuildData site, bool omitNonBuild)
        {
            var boxes = new List<SolidBox>();
            foreach (var shape in source ?? Array.Empty<ColliderData>())
                if (!omitNonBuild || shape.isForBuild)
                {
                    if (shape.shape != EColliderShape.Box) throw new NotSupportedException("Unsupported miner obstruction shape.");
                    var center = site.pos + site.rot * shape.pos;
                    var rotation = site.rot * shape.q;
                    boxes.Add(new SolidBox(ToNum(center), ToNum(shape.ext),
                        new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w)));
                }
            if (boxes.Count == 0) throw new NotSupportedException("Missing miner construction shapes.");
            return boxes.ToArray();
        }

        /// <summary>
        /// Each site's placement boxes are tested against the other's built boxes in both
        /// directions, so the result does not depend on which site calls.
        /// </summary>
        internal bool Intersects(VerifiedSite other)
            => Any(placeShapes, other.builtShapes) || Any(other.placeShapes, builtShapes);

        /// <summary>
        /// Stops at the first touching pair; an empty side gives false.
        /// </summary>
        private static bool Any(SolidBox[] left, SolidBox[] right)
        {
            foreach (var a in left) foreach (var b in right) if (a.Touches(b)) return true;
            return false;
        }

        internal static System.Numerics.Vector3 ToNum(Vector3 p) => new System.Numerics.Vector3(p.x, p.y, p.z);
        internal static Vector3 ToUnity(System.Numerics.Vector3 p) => new Vector3(p.X, p.Y, p.Z);
    }
}
