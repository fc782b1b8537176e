// Stand-in for Unity's physics queries: every collider is an axis-aligned box hit by rays and lines.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;

        // World box: at the transform (plus the scaled local centre), sized by lossyScale.
        public Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(LocalCenter, s), Vector3.Scale(s, LocalSize));
            }
        }

        // Physics sees the box where it stood at its frame's first query, or where it was added:
        // like Unity, transform changes reach physics once per step, not at once.
        [System.NonSerialized] internal int syncedFrame = -1;
        [System.NonSerialized] internal Bounds syncedBounds;

        internal Bounds PhysicsBounds
        {
            get
            {
                if (syncedFrame != Time.frameCount) { syncedFrame = Time.frameCount; syncedBounds = bounds; }
                return syncedBounds;
            }
        }

        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalSize => Vector3.one;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        internal override Vector3 LocalCenter => center;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        internal override Vector3 LocalCenter => center;
    }

    public class MeshCollider : Collider { }

    public class Rigidbody : Component { }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;

        private static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        // Slab test of a ray against a box; a ray starting inside the box does not hit it.
        private static bool Hit(Bounds b, Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            Vector3 lo = b.min, hi = b.max;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(o, i), di = Axis(d, i);
                if (System.Math.Abs(di) < 1e-12f)
                {
                    if (oi < Axis(lo, i) || oi > Axis(hi, i)) return false;
                    continue;
                }
                float t1 = (Axis(lo, i) - oi) / di, t2 = (Axis(hi, i) - oi) / di;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || tmin > max || axis < 0) return false;
            hit.distance = tmin;
            hit.point = o + d * tmin;
            return true;
        }

        // Every box the ray meets within maxDistance, in no particular order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            var q = queryTriggerInteraction;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            if (d.sqrMagnitude == 0f) return hits.ToArray();
            // Only enabled colliders on active objects in the layer mask count.
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go.comps)
                {
                    var h = new RaycastHit { collider = c as Collider };
                    if (h.collider != null && !c.destroyed && h.collider.enabled && (triggers || !h.collider.isTrigger)
                        && Hit(h.collider.PhysicsBounds, origin, d, maxDistance, ref h)) hits.Add(h);
                }
            }
            return hits.ToArray();
        }

        // The nearest hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (var h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        // The nearest hit on the segment from start to end.
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
    }
}
