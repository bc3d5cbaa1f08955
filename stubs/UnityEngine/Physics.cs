// Stand-in for the Unity engine's physics: rigidbodies moved by their velocity, sphere colliders,
// ignored pairs, OverlapSphere and OnCollisionEnter when two bodies start to overlap.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints { None = 0 }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float drag { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        /// <summary>
        /// Constraints and the collision detection mode are only stored; Simulate never reads them,
        /// while Unity freezes the constrained axes.
        /// </summary>
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The centre of mass is just the transform's position here; Unity computes it from the
        /// attached colliders.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>
        /// MovePosition and MoveRotation set the pose at once, unlike Unity, which applies them
        /// during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 target) => position = target;
        public void MoveRotation(Quaternion target) => rotation = target;
        public void WakeUp() { }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
            }
        }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Transform transform => rigidbody ? rigidbody.transform : collider.transform;
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();
        private static HashSet<(int, int)> _touching = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static (int, int) Key(Collider a, Collider b)
        {
            int first = a.GetInstanceID(), second = b.GetInstanceID();
            return first < second ? (first, second) : (second, first);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) Ignored.Add(Key(collider1, collider2));
            else Ignored.Remove(Key(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => Ignored.Contains(Key(collider1, collider2));

        private static SphereCollider[] ActiveColliders() =>
            Object.FindObjectsOfType<SphereCollider>().Where(c => c.enabled).ToArray();

        /// <summary>
        /// layerMask is ignored and only sphere colliders are found, unlike Unity, which filters by
        /// layer and tests every collider shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            ActiveColliders()
                .Where(c => !c.isTrigger || queryTriggerInteraction != QueryTriggerInteraction.Ignore)
                .Where(c => Vector3.Distance(c.transform.position, position) <= radius + c.WorldRadius)
                .ToArray<Collider>();

        /// <summary>
        /// Moves every body that is not kinematic, then reports the pairs of bodies that began to touch.
        /// </summary>
        public static void Simulate(float step)
        {
            // Overlapping bodies are never pushed apart or bounced; contact only raises
            // OnCollisionEnter, never OnCollisionStay or OnCollisionExit as Unity does.
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body.isKinematic) continue;
                Vector3 velocity = body.velocity;
                if (body.useGravity) velocity += gravity * step;
                body.velocity = velocity * Math.Max(0f, 1f - body.drag * step);
                body.angularVelocity = Vector3.ClampMagnitude(body.angularVelocity, body.maxAngularVelocity);
                body.position += body.velocity * step;
                float turn = body.angularVelocity.magnitude * step * Mathf.Rad2Deg;
                if (turn > 0f) body.rotation = Quaternion.AngleAxis(turn, body.angularVelocity) * body.rotation;
            }
            SphereCollider[] colliders = ActiveColliders().Where(c => !c.isTrigger).ToArray();
            var touching = new HashSet<(int, int)>();
            var began = new List<(SphereCollider, SphereCollider)>();
            for (int i = 0; i < colliders.Length; i++)
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    SphereCollider a = colliders[i], b = colliders[j];
                    Rigidbody bodyA = a.attachedRigidbody, bodyB = b.attachedRigidbody;
                    if (bodyA == bodyB || Ignored.Contains(Key(a, b))) continue;
                    if (Vector3.Distance(a.transform.position, b.transform.position) > a.WorldRadius + b.WorldRadius) continue;
                    touching.Add(Key(a, b));
                    if (!_touching.Contains(Key(a, b))) began.Add((a, b));
                }
            _touching = touching;
            foreach ((SphereCollider a, SphereCollider b) in began)
            {
                Report(a, b);
                Report(b, a);
            }
        }

        private static void Report(Collider self, Collider other)
        {
            Rigidbody body = self.attachedRigidbody;
            GameObject receiver = body ? body.gameObject : self.gameObject;
            var collision = new Collision { collider = other, rigidbody = other.attachedRigidbody };
            foreach (MonoBehaviour behaviour in receiver.GetComponents<MonoBehaviour>())
                if (behaviour && behaviour.enabled) behaviour.SendMessage("OnCollisionEnter", collision);
        }

        internal static void Reset()
        {
            Ignored.Clear();
            _touching.Clear();
        }
    }
}
