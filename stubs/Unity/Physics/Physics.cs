// Stand-in for Unity's physics queries (the real Unity cannot be had here); only what src/ uses.
// Casts hit what was placed: enabled BoxColliders on active objects (their world-space boxes), and the game's chunk
// colliders: each solid block of the world is a unit box on the terrain layer.
using System;
using System.Collections.Generic;
using System.Linq;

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

        /// <summary>
        /// Always the collider's own transform in this stub; Unity gives the transform of the
        /// attached Rigidbody when the hit collider has one.
        /// </summary>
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

        public const int ChunkLayer = 16;

        // Set by the game's world: whether the block at a point (Unity space) is solid.
        public static Func<Vector3, bool> solidBlockAt;
        private static Collider chunkCollider;

        private static Collider ChunkCollider => chunkCollider ?? (chunkCollider = new GameObject("Chunk") { layer = ChunkLayer }.AddComponent<Collider>());

        // The solid blocks whose cells touch the box from min to max.
        private static IEnumerable<(Collider, Bounds)> Blocks(Vector3 min, Vector3 max, int layerMask)
        {
            if (solidBlockAt == null || (layerMask & (1 << ChunkLayer)) == 0) yield break;
            for (int x = Mathf.FloorToInt(min.x); x <= Mathf.FloorToInt(max.x); x++)
            for (int y = Mathf.FloorToInt(min.y); y <= Mathf.FloorToInt(max.y); y++)
            for (int z = Mathf.FloorToInt(min.z); z <= Mathf.FloorToInt(max.z); z++)
            {
                Vector3 c = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
                if (solidBlockAt(c)) yield return (ChunkCollider, new Bounds(c, Vector3.one));
            }
        }

        // The solid blocks the ray passes through, nearest first (cells sampled every 5 cm).
        private static IEnumerable<(Collider, Bounds)> Blocks(Vector3 origin, Vector3 dir, float maxDistance, int layerMask)
        {
            Vector3 last = new Vector3(float.NaN, 0f, 0f);
            // Block cells further than 512 units along the ray are never reported, even when
            // maxDistance is infinite, while Unity's raycast has no such limit. Because the ray is
            // sampled every 0.05 units, a cell the ray only clips near a corner or edge can also
            // be skipped.
            for (float t = 0f; t <= Math.Min(maxDistance, 512f); t += 0.05f)
            {
                Vector3 p = origin + dir * t, cell = new Vector3(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));
                if (cell == last) continue;
                last = cell;
                foreach ((Collider, Bounds) block in Blocks(cell, cell, layerMask)) yield return block;
            }
        }

        /// <summary>
        /// Each box is tested as the axis-aligned box around its eight transformed corners. A
        /// rotated box can therefore be hit by casts and overlaps in space outside the box itself,
        /// whereas Unity tests the oriented box.
        /// </summary>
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
            foreach ((Collider c, Bounds b) in Blocks(origin, dir, any ? hitInfo.distance : maxDistance, layerMask))
            {
                if (RayBox(origin, dir, b, out float t, out Vector3 normal) && t <= maxDistance && (!any || t < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = c };
                    return true;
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
            Vector3 r = new Vector3(radius, radius, radius);
            foreach ((Collider c, Bounds b) in Placed(layerMask, queryTriggerInteraction).Concat(Blocks(position - r, position + r, layerMask)))
            {
                if ((b.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            Vector3 r = new Vector3(radius, radius, radius);
            foreach ((Collider c, Bounds b) in Placed(layerMask, queryTriggerInteraction).Concat(Blocks(Vector3.Min(point0, point1) - r, Vector3.Max(point0, point1) + r, layerMask)))
            {
                if (!found.Contains(c) && SegmentTouches(point0, point1, radius, b)) found.Add(c);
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
            // a ray that starts inside a box does not hit it, as in Unity
            float tmin = 0f, tmax = float.PositiveInfinity;
            bool entered = false;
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
                    entered = true;
                    tmin = t1;
                    normal = Vector3.zero;
                    normal[axis] = sign;
                }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            t = tmin;
            return entered;
        }
    }
}
