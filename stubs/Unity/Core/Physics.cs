/*
 * Stand-in for UnityEngine's physics: Collider (Box, Sphere, Capsule, Mesh as its mesh's box),
 * Rigidbody (pose through its transform, velocities as state; nothing is simulated) and the
 * Physics queries, which test the colliders' shapes in world space (layer masks, triggers).
 * A ray starting inside a collider does not hit it, as in Unity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public partial class Collider : Component
    {
        public bool enabled
        {
            get => core.enabled;
            set => core.enabled = value;
        }

        public bool isTrigger { get; set; }

        internal bool Live => core.enabled && !core.destroyed && gameObject.activeInHierarchy;

        // The box in local space that Box and Mesh colliders test (Mesh by its mesh bounds).
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        // Distance along the unit ray to the surface, or null; the origin inside gives null.
        internal virtual float? Cast(Vector3 origin, Vector3 direction, out Vector3 normal)
        {
            normal = Vector3.zero;
            var toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            var box = LocalBox;
            if (box.Contains(o)) return null;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < box.min[i] || o[i] > box.max[i]) return null;
                    continue;
                }
                float t1 = (box.min[i] - o[i]) / d[i], t2 = (box.max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                far = Math.Min(far, t2);
            }
            if (near > far || near < 0f) return null;
            var localNormal = Vector3.zero;
            localNormal[axis] = d[axis] > 0f ? -1f : 1f;
            normal = transform.TransformDirection(localNormal).normalized;
            return (transform.TransformPoint(o + d * near) - origin).magnitude;
        }

        public virtual Vector3 ClosestPoint(Vector3 position) =>
            transform.TransformPoint(LocalBox.ClosestPoint(transform.InverseTransformPoint(position)));
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// A mesh collider is tested as its mesh's bounding box, while Unity tests the mesh's
        /// actual triangles.
        /// </summary>
        internal override Bounds LocalBox => sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);

        private float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override float? Cast(Vector3 origin, Vector3 direction, out Vector3 normal)
        {
            var c = WorldCenter;
            var t = Physics.RaySphere(origin, direction, c, WorldRadius);
            normal = t.HasValue ? (origin + direction * t.Value - c).normalized : Vector3.zero;
            return t;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var offset = position - WorldCenter;
            return offset.magnitude <= WorldRadius ? position : WorldCenter + offset.normalized * WorldRadius;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            var axis = Vector3.zero;
            axis[direction] = 1f;
            float axisScale = Math.Abs(s[direction]);
            r = radius * Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            var c = transform.TransformPoint(center);
            var worldAxis = transform.TransformDirection(axis);
            a = c - worldAxis * half;
            b = c + worldAxis * half;
        }

        internal override float? Cast(Vector3 origin, Vector3 direction, out Vector3 normal)
        {
            Segment(out var a, out var b, out float r);
            normal = Vector3.zero;
            if ((Physics.ClosestOnSegment(origin, a, b) - origin).sqrMagnitude <= r * r) return null;
            float? best = null;
            Vector3 ba = b - a, oa = origin - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, direction), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard, k1 = baba * Vector3.Dot(oa, direction) - baoa * bard;
            float k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
            float h = k1 * k1 - k2 * k0;
            if (k2 > 1e-12f && h >= 0f)
            {
                float t = (-k1 - MathF.Sqrt(h)) / k2, y = baoa + t * bard;
                if (t >= 0f && y > 0f && y < baba) best = t;
            }
            foreach (var cap in new[] { a, b })
            {
                var t = Physics.RaySphere(origin, direction, cap, r);
                if (t.HasValue && (!best.HasValue || t < best)) best = t;
            }
            if (best.HasValue)
            {
                var p = origin + direction * best.Value;
                normal = (p - Physics.ClosestOnSegment(p, a, b)).normalized;
            }
            return best;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out var a, out var b, out float r);
            var onAxis = Physics.ClosestOnSegment(position, a, b);
            var offset = position - onAxis;
            return offset.magnitude <= r ? position : onAxis + offset.normalized * r;
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }

        /// <summary>
        /// This stub sets the rotation at once. Unity applies MoveRotation during the next physics
        /// step.
        /// </summary>
        public void MoveRotation(Quaternion rot) => rotation = rot;
    }

    public static partial class Physics
    {
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal is treated like Collide here, so triggers are always hit. Unity instead
            // follows Physics.queriesHitTriggers.
            bool hitTriggers = triggers != QueryTriggerInteraction.Ignore;
            return Object.live.OfType<Collider>().Where(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && (hitTriggers || !c.isTrigger)).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                var t = collider.Cast(ray.origin, ray.direction, out var normal);
                if (t.HasValue && t.Value <= maxDistance)
                {
                    hits.Add(new RaycastHit { collider = collider, distance = t.Value, point = ray.GetPoint(t.Value), normal = normal });
                }
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        internal static float? RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float radius)
        {
            var oc = origin - center;
            float b = Vector3.Dot(oc, direction), c = Vector3.Dot(oc, oc) - radius * radius;
            if (c <= 0f) return null;
            float h = b * b - c;
            if (h < 0f) return null;
            float t = -b - MathF.Sqrt(h);
            return t >= 0f ? t : null;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float len = Vector3.Dot(ab, ab);
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
    }
}
