// Stand-in for Unity's physics (UnityEngine): plain answers against the enabled box colliders
// (Raycast, RaycastAll, OverlapSphere), and a fixed step that moves non-kinematic rigidbodies by
// their forces, velocity and gravity. Bodies don't collide with each other; a falling body comes
// to rest on the first static collider below it, or back on top of one it has sunk a little into.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public Collider() { All.Add(this); }
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool Solid => this && enabled && gameObject.activeInHierarchy && gameObject.InScene;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public PhysicsMaterial sharedMaterial { get; set; }

        // The ray in the box's own space, cut by its three slabs.
        internal bool Ray(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformVector(direction.normalized);
            Vector3 half = size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -half[i] || o[i] > half[i]) return false;
                    continue;
                }
                float a = (-half[i] - o[i]) / d[i], b = (half[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > enter) { enter = a; axis = i; }
                exit = Mathf.Min(exit, b);
            }
            if (enter > exit || enter < 0f) return false;
            Vector3 point = transform.TransformPoint(o + d * enter + center);
            float distance = Vector3.Distance(origin, point);
            if (distance > maxDistance) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1f : 1f;
            hit = new RaycastHit { point = point, distance = distance, collider = this, normal = transform.TransformDirection(n).normalized };
            return true;
        }

        internal bool Touches(Vector3 position, float radius)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center, half = size * 0.5f;
            var nearest = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return Vector3.Distance(transform.TransformPoint(nearest + center), position) <= radius;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();
        Vector3 push, spin;
        public Rigidbody() { All.Add(this); }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;

        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rot) => rotation = rot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse) linearVelocity += force / mass;
            else if (mode == ForceMode.VelocityChange) linearVelocity += force;
            else push += mode == ForceMode.Force ? force / mass : force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse) angularVelocity += torque / mass;
            else if (mode == ForceMode.VelocityChange) angularVelocity += torque;
            else spin += mode == ForceMode.Force ? torque / mass : torque;
        }

        internal void Step(float dt)
        {
            Vector3 pull = push + (useGravity ? Physics.gravity : Vector3.zero);
            push = Vector3.zero;
            if (isKinematic) { spin = Vector3.zero; return; }
            linearVelocity += pull * dt;
            angularVelocity += spin * dt;
            spin = Vector3.zero;
            Vector3 from = position, move = linearVelocity * dt;
            if (move.y < 0f && Physics.Ground(this, from + Vector3.up * 0.5f, -move.y + 0.5f, out float floor))
            {
                move.y = floor - from.y;
                linearVelocity = Vector3.zero;
            }
            position = from + move;
            if (angularVelocity.sqrMagnitude > 1e-8f)
                rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * rotation;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static IEnumerable<BoxCollider> Boxes(int layerMask)
        {
            Collider.All.RemoveAll(c => !c);
            return Collider.All.OfType<BoxCollider>().Where(c => c.Solid && (layerMask & (1 << c.gameObject.layer)) != 0).ToList();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in Boxes(layerMask))
                if (box.Ray(origin, direction, maxDistance, out RaycastHit hit)) hits.Add(hit);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Boxes(layerMask).Where(b => b.Touches(position, radius)).ToArray<Collider>();

        public static void SyncTransforms() { }

        // Bodies never collide here, so there is nothing to switch off.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore) { }

        // The top of the nearest collider without a rigidbody below a point, within a distance.
        internal static bool Ground(Rigidbody body, Vector3 from, float distance, out float y)
        {
            y = 0f;
            var hits = RaycastAll(from, Vector3.down, distance, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => !h.collider.attachedRigidbody).ToList();
            if (hits.Count == 0) return false;
            y = hits.OrderBy(h => h.distance).First().point.y;
            return true;
        }

        internal static void Step(float dt)
        {
            Rigidbody.All.RemoveAll(b => !b);
            foreach (Rigidbody body in Rigidbody.All.ToList())
                if (body && body.gameObject.activeInHierarchy && body.gameObject.InScene) body.Step(dt);
        }
    }
}
