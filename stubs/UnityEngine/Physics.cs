// Stand-in for the game engine's physics: rays against box and sphere colliders placed by their
// transforms. Bodies and joints hold what they are given; nothing falls or collides.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // The distance along a ray of unit direction to where it enters, or -1.
        internal abstract float Cast(Vector3 origin, Vector3 direction, out Vector3 normal);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The ray in the box's own space; a ray that starts inside the box does not hit it.
        internal override float Cast(Vector3 origin, Vector3 direction, out Vector3 normal)
        {
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformPoint(origin + direction) - transform.InverseTransformPoint(origin);
            float[] from = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z }, half = { size.x / 2f, size.y / 2f, size.z / 2f };
            float near = float.MinValue, far = float.MaxValue;
            int axis = -1;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-9f)
                {
                    if (Math.Abs(from[i]) > half[i]) return -1f;
                    continue;
                }
                float t1 = (-half[i] - from[i]) / dir[i], t2 = (half[i] - from[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
            }
            if (near > far || near < 0f || axis < 0) return -1f;
            float[] n = new float[3];
            n[axis] = -Math.Sign(dir[axis]);
            normal = (transform.rotation * new Vector3(n[0], n[1], n[2])).normalized;
            return near;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override float Cast(Vector3 origin, Vector3 direction, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center), scale = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, direction), q = m.sqrMagnitude - r * r, disc = b * b - q;
            normal = Vector3.zero;
            if (q < 0f || b > 0f || disc < 0f) return -1f;
            float t = -b - (float)Math.Sqrt(disc);
            normal = (origin + direction * t - c).normalized;
            return t;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public static class Physics
    {
        internal static readonly List<Collider> s_colliders = new List<Collider>();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            s_colliders.RemoveAll(c => !c);
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in s_colliders)
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & 1 << c.gameObject.layer) == 0) continue;
                float t = c.Cast(origin, dir, out Vector3 normal);
                if (t >= 0f && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, point = origin + dir * t, normal = normal, distance = t });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask).OrderBy(h => h.distance).ToArray();
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 centerOfMass { get; set; }
        public float angularDamping { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position => transform.position;
        public Quaternion rotation => transform.rotation;

        /// <summary>
        /// Both moves set the transform at once here, unlike Unity, which applies MovePosition and
        /// MoveRotation at the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public class HingeJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; }
    }
}
