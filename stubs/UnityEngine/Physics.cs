// Stands in for the Unity engine: colliders and ray casts against the enabled colliders in the scene.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider { get; set; }
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public bool enabled { get; set; } = true;
        internal override void OnAttached() => All.Add(this);
        internal override void OnRemoved() => All.Remove(this);

        /// <summary>The distance along a unit ray to the surface, entering from outside, or a negative value.</summary>
        internal abstract float Cast(Vector3 origin, Vector3 direction);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        internal override float Cast(Vector3 origin, Vector3 direction)
        {
            var s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var c = transform.position;
            var m = origin - c;
            float b = Vector3.Dot(m, direction), q = m.sqrMagnitude - r * r;
            if (q <= 0f) return -1f;
            float disc = b * b - q;
            if (b > 0f || disc < 0f) return -1f;
            return -b - Mathf.Sqrt(disc);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        internal override float Cast(Vector3 origin, Vector3 direction)
        {
            // Works in the box's own space, where it is axis-aligned.
            var o = transform.InverseTransformPoint(origin);
            var d = transform.InverseTransformPoint(origin + direction) - o;
            var h = size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-12f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return -1f;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > enter) { enter = t1; axis = i; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return -1f;
            }
            if (axis < 0 || enter <= 0f) return -1f;
            return enter;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>
        /// Empty, since every cast reads positions and rotations live from the transforms, so there
        /// is nothing to sync.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest enabled, active collider on a layer in layerMask that the ray enters.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // queryTriggerInteraction is ignored, as colliders in this stub have no trigger
            // setting.
            hitInfo = default;
            var dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            foreach (var c in Collider.All)
            {
                if (!c || !c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                float t = c.Cast(origin, dir);
                if (t < 0f || t > maxDistance || found && t >= hitInfo.distance) continue;
                found = true;
                hitInfo = new RaycastHit { point = origin + dir * t, distance = t, collider = c };
            }
            return found;
        }
    }
}
