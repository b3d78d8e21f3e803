// Stand-in for UnityEngine (physics): colliders as boxes, ray and sphere casts against them, a rigidbody's velocity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World box; a plain collider has no volume of its own.
        public virtual Bounds bounds => new(transform.position, Vector3.zero);

        // A ray (unit direction) against this collider grown by radius: entry distance (0 from inside) and normal.
        internal virtual bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n, out bool inside)
        {
            var b = bounds;
            b.Expand(radius * 2f);
            var hit = Bounds.Slab(o, d, b.min, b.max, out t, out _, out var face);
            inside = t < 0f;
            n = inside ? -d : Face(face);
            t = MathF.Max(t, 0f);
            return hit;
        }

        internal static Vector3 Face(int face)
        {
            var n = Vector3.zero;
            if (face != 0) n[Math.Abs(face) - 1] = Math.Sign(face);
            return n;
        }

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!Cast(ray.origin, ray.direction, 0f, out var t, out var n, out var inside) || inside || t > maxDistance) return false;
            hit = new RaycastHit { point = ray.origin + ray.direction * t, normal = n, distance = t, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => transform.ToWorld(new Bounds(center, size));

        // The box in its own transform: the ray goes into local space, the radius is grown per axis.
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n, out bool inside)
        {
            var s = Vector3.Abs(transform.lossyScale);
            var half = size * 0.5f + new Vector3(radius / s.x, radius / s.y, radius / s.z);
            var lo = transform.InverseTransformPoint(o);
            var ld = transform.InverseTransformVector(d);
            var hit = Bounds.Slab(lo, ld, center - half, center + half, out t, out _, out var face);
            inside = t < 0f;
            var f = Face(face);
            n = inside ? -d : (transform.rotation * new Vector3(f.x / s.x, f.y / s.y, f.z / s.z)).normalized;
            t = MathF.Max(t, 0f);
            return hit;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's MeshCollider tests rays against the mesh's triangles. Here the mesh's bounding
        /// box stands in for them.
        /// </summary>
        public override Bounds bounds => sharedMesh == null ? base.bounds : transform.ToWorld(sharedMesh.bounds);
    }

    public class Rigidbody : Component
    {
        private static float Step => Time.deltaTime > 0f ? Time.deltaTime : 0.02f;   // one physics step
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }   // radians per second
        public float mass { get; set; } = 1f;

        // Moves and turns the transform by the velocities over dt (no gravity, no contacts).
        internal void Integrate(float dt)
        {
            if (gameObject == null || !gameObject.activeInHierarchy) return;
            var t = transform;
            t.position += velocity * dt;
            var w = angularVelocity;
            if (w.sqrMagnitude > 0f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
        }

        /// <summary>
        /// Unity queues Force and Acceleration for the next physics step, so velocity read right
        /// after the call is unchanged. This stub adds force times one step (divided by mass for
        /// Force) to velocity at once.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocity += mode switch
        {
            ForceMode.Force => force * (Step / mass),
            ForceMode.Acceleration => force * Step,
            ForceMode.Impulse => force / mass,
            _ => force,
        };
    }

    public static class Physics
    {
        /// <summary>
        /// layerMask is ignored in all three queries here, while Unity skips colliders on layers
        /// outside the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(origin, direction, 0f, maxDistance, query);
            hit = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, query);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, maxDistance, query);

        // Hits nearest first. A ray starting inside a collider misses it; a sphere starting there hits it at distance 0.
        private static RaycastHit[] Cast(Vector3 o, Vector3 dir, float radius, float max, QueryTriggerInteraction query)
        {
            var d = dir.normalized;
            var hits = new List<RaycastHit>();
            if (d.sqrMagnitude == 0f) return hits.ToArray();
            foreach (var c in Object.Live.OfType<Collider>().ToArray())
            {
                if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (!c.Cast(o, d, radius, out var t, out var n, out var inside) || t > max || inside && radius <= 0f) continue;
                hits.Add(new RaycastHit { point = inside ? o : o + d * t - n * radius, normal = n, distance = t, collider = c });
            }
            // Unity gives RaycastAll and SphereCastAll hits in no guaranteed order. This stub
            // sorts them by distance.
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }
}
