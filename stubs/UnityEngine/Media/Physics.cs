// Stand-in for the Unity engine: 3D physics (colliders and rigidbodies keep their settings; no simulation runs and rays hit nothing).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum SimulationMode { FixedUpdate = 0, Update = 1, Script = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static bool autoSyncTransforms { get; set; }
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static int defaultSolverIterations { get; set; } = 6;
        /// <summary>Seconds of simulation asked for through Simulate (nothing moves).</summary>
        public static double SimulatedSeconds { get; private set; }

        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            SimulatedSeconds += step;
        }

        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            var key = Key(collider1, collider2);
            if (ignore) ignoredPairs.Add(key); else ignoredPairs.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && ignoredPairs.Contains(Key(collider1, collider2));

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // No collider takes part in ray queries here: rays hit nothing.
        public static bool Raycast(Ray ray) => false;
        public static bool Raycast(Ray ray, float maxDistance) => false;
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }

        public static RaycastHit[] RaycastAll(Ray ray) => new RaycastHit[0];
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => new RaycastHit[0];
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => new RaycastHit[0];
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => new RaycastHit[0];
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => new RaycastHit[0];
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius) => new Collider[0];
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => new Collider[0];
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => new Collider[0];
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector2 textureCoord { get; set; }
        public int triangleIndex { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public partial struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation)
        {
            this.point = point;
            this.normal = normal;
            this.thisCollider = thisCollider;
            this.otherCollider = otherCollider;
            this.separation = separation;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
        public Collider otherCollider { get; }
        public float separation { get; }
    }

    public partial class Collision
    {
        private readonly ContactPoint[] contacts;

        public Collision() : this(null, Vector3.zero, Vector3.zero, new ContactPoint[0]) { }

        public Collision(Collider collider, Vector3 relativeVelocity, Vector3 impulse, ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            this.impulse = impulse;
            this.contacts = contacts ?? new ContactPoint[0];
        }

        public Collider collider { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public int contactCount => contacts.Length;
        public ContactPoint[] contactPoints => (ContactPoint[])contacts.Clone();

        public ContactPoint GetContact(int index)
        {
            if (index < 0 || index >= contacts.Length) throw new ArgumentOutOfRangeException(nameof(index));
            return contacts[index];
        }

        public int GetContacts(ContactPoint[] result)
        {
            int n = Math.Min(result.Length, contacts.Length);
            Array.Copy(contacts, result, n);
            return n;
        }
    }

    public partial class PhysicsMaterial : Object
    {
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }

        /// <summary>The rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null;

        /// <summary>Shape bounds in local space.</summary>
        internal virtual Bounds LocalShape() => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalShape();
                Transform t = transform;
                if (t == null) return local;
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }

        /// <summary>The point of the collider's bounds nearest to position (the position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalShape() => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalShape() => new Bounds(center, Vector3.one * radius * 2f);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalShape()
        {
            var size = Vector3.one * radius * 2f;
            if (direction == 0) size.x = Math.Max(height, size.x);
            else if (direction == 1) size.y = Math.Max(height, size.y);
            else size.z = Math.Max(height, size.z);
            return new Bounds(center, size);
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalShape() => sharedMesh != null ? sharedMesh.bounds : base.LocalShape();
    }

    public partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float sleepThreshold { get; set; } = 0.005f;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public int solverIterations { get; set; } = 6;
        private bool asleep;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>A body sleeps once put to sleep or when it is not moving (its kinetic energy is under the threshold).</summary>
        public bool IsSleeping()
        {
            if (asleep) return true;
            float energy = 0.5f * (linearVelocity.sqrMagnitude + angularVelocity.sqrMagnitude);
            return energy < sleepThreshold;
        }

        public void Sleep()
        {
            asleep = true;
            linearVelocity = Vector3.zero;
            angularVelocity = Vector3.zero;
        }

        public void WakeUp() => asleep = false;

        public void MovePosition(Vector3 position) { transform.position = position; asleep = false; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; asleep = false; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            asleep = false;
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * dt / Math.Max(mass, 1e-6f); break;
                case ForceMode.Acceleration: linearVelocity += force * dt; break;
                case ForceMode.Impulse: linearVelocity += force / Math.Max(mass, 1e-6f); break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            asleep = false;
            angularVelocity += mode == ForceMode.VelocityChange || mode == ForceMode.Impulse ? torque : torque * Time.fixedDeltaTime;
        }
    }
}
