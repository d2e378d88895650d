// Stand-in for Unity's physics queries (the real Unity cannot be had here); only what src/ uses.
// Casts hit only what was placed: enabled BoxColliders on active objects (their world-space boxes).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray
    {
        public Vector3 origin;
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 direction
        {
            get { return m_Direction; }
            set { m_Direction = value.normalized; }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        // Collider pairs told not to collide with each other (nothing collides here; the pairs are kept).
        public static readonly List<(Collider, Collider)> ignoredCollisions = new List<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            ignoredCollisions.Remove((collider1, collider2));
            ignoredCollisions.Remove((collider2, collider1));
            if (ignore) ignoredCollisions.Add((collider1, collider2));
        }

        private static IEnumerable<(Collider, Bounds)> Placed(int layerMask, QueryTriggerInteraction q)
        {
            foreach (BoxCollider c in Resources.FindObjectsOfTypeAll<BoxCollider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.TryGetWorldBounds(out Bounds b)) yield return (c, b);
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            bool any = false;
            foreach ((Collider c, Bounds b) in Placed(layerMask, queryTriggerInteraction))
            {
                if (RayBox(origin, dir, b, out float t, out Vector3 normal) && t <= maxDistance && (!any || t < hitInfo.distance))
                {
                    any = true;
                    hitInfo = new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = c };
                }
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach ((Collider c, Bounds b) in Placed(layerMask, queryTriggerInteraction))
            {
                if ((b.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            foreach ((Collider c, Bounds b) in Placed(layerMask, queryTriggerInteraction))
            {
                if (SegmentTouches(point0, point1, radius, b)) found.Add(c);
            }
            return found.ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        // Spheres along the segment, no further apart than half the radius.
        private static bool SegmentTouches(Vector3 a, Vector3 b, float radius, Bounds box)
        {
            float len = Vector3.Distance(a, b);
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / Mathf.Max(radius * 0.5f, 0.01f)));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = Vector3.LerpUnclamped(a, b, (float)i / steps);
                if ((box.ClosestPoint(p) - p).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            Vector3 lo = b.min, hi = b.max;
            float tmin = 0f, tmax = float.PositiveInfinity;
            normal = Vector3.zero;
            t = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                if (System.Math.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis]) return false;
                    continue;
                }
                float t1 = (lo[axis] - o[axis]) / d[axis];
                float t2 = (hi[axis] - o[axis]) / d[axis];
                float sign = -1f;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; sign = 1f; }
                if (t1 > tmin)
                {
                    tmin = t1;
                    normal = Vector3.zero;
                    normal[axis] = sign;
                }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            t = tmin;
            return true;
        }
    }
}
