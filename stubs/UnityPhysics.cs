// Stand-in for Unity's physics (UnityEngine): box colliders, ray casts and box overlap tests, all done
// on world axis-aligned boxes. Not Unity: a plain replacement so the plug-in can run outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // UseGlobal acts like Collide.
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // World axis-aligned bounds.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    // An axis-aligned box in the world: its centre moves with the transform, rotation and scale are ignored.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), size);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        // Enabled colliders on active objects whose layer is in the mask.
        static List<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (Component c in GameObject.Comps)
                if (c is Collider col && col.enabled && !(col.isTrigger && q == QueryTriggerInteraction.Ignore)
                    && col.gameObject.activeInHierarchy && (mask & (1 << col.gameObject.layer)) != 0)
                    l.Add(col);
            return l;
        }

        // The nearest hit within maxDistance; a box the ray starts inside is never hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return false;
            bool found = false;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!Slab(c.bounds, origin, d, out float t, out Vector3 n)) continue;
                if (found ? t >= hitInfo.distance : t > maxDistance) continue;
                hitInfo = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c };
                found = true;
            }
            return found;
        }

        // Ray against a box by slabs: t is where it enters, n the outward normal of that face.
        static bool Slab(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 lo = b.min, hi = b.max;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            t = 0f;
            n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    n = Vector3.zero;
                    n[i] = d[i] > 0f ? -1f : 1f;
                }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (near < 0f) return false;   // starts inside, or the box is behind
            t = near;
            return true;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;

        // The turned box is widened to its world axis-aligned bounds; faces touching within 1e-4 don't count.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 ax = orientation * new Vector3(halfExtents.x, 0f, 0f);
            Vector3 ay = orientation * new Vector3(0f, halfExtents.y, 0f);
            Vector3 az = orientation * new Vector3(0f, 0f, halfExtents.z);
            Vector3 e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            Vector3 lo = center - e, hi = center + e;
            var hits = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                Vector3 bl = b.min, bh = b.max;
                bool overlap = true;
                for (int i = 0; i < 3 && overlap; i++)
                    overlap = Math.Min(hi[i], bh[i]) - Math.Max(lo[i], bl[i]) > 1e-4f;
                if (overlap) hits.Add(c);
            }
            return hits.ToArray();
        }
    }
}
