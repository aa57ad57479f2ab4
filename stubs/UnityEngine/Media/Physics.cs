// Stand-in for the Unity engine: 3D physics in its plainest form. Each fixed step (or Physics.Simulate) moves the
// non-kinematic rigidbodies under their velocity, gravity and damping, then tests the colliders' world bounds (boxes
// along the axes) against each other: an overlap with a trigger is a trigger contact; any other overlap that holds a
// non-kinematic body is a collision, pushed apart along the shallowest axis, with its closing speed taken out (or
// bounced) and friction on the rest; colliders, or layers, set to ignore each other never meet. OnCollisionEnter /
// OnTriggerEnter / OnTriggerExit reach both objects (and their bodies' objects) as contacts begin and end. Rays hit nothing.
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
        private static readonly bool[,] ignoredLayers = new bool[32, 32];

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
            Step(step);
        }

        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        private static Dictionary<(int, int), (Collider a, Collider b, bool trigger)> s_Touching = new Dictionary<(int, int), (Collider, Collider, bool)>();

        /// <summary>One step of the simulation: bodies move, then the contacts are found, resolved and reported.</summary>
        internal static void Step(float dt)
        {
            s_Bodies.RemoveAll(b => b.m_Destroyed);
            s_Colliders.RemoveAll(c => c.m_Destroyed);
            foreach (Rigidbody body in s_Bodies.ToArray())
            {
                // Sleeping bodies are still moved and given gravity here, unlike Unity, which
                // leaves a sleeping body still until it is woken.
                if (body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                Vector3 v = body.linearVelocity, w = body.angularVelocity;
                if (body.useGravity) v += gravity * dt;
                v *= 1f / (1f + body.linearDamping * dt);
                w *= 1f / (1f + body.angularDamping * dt);
                RigidbodyConstraints c = body.constraints;
                if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
                if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
                if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
                w = Vector3.ClampMagnitude(w, body.maxAngularVelocity);
                body.linearVelocity = v;
                body.angularVelocity = w;
                body.transform.position += v * dt;
                if (w.sqrMagnitude > 0f) body.transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * body.transform.rotation;
            }

            var live = s_Colliders.FindAll(c => c.enabled && c.gameObject.activeInHierarchy).ConvertAll(c => (collider: c, body: c.attachedRigidbody));
            var touching = new Dictionary<(int, int), (Collider a, Collider b, bool trigger)>();
            var began = new List<(Collider a, Collider b, bool trigger, Vector3 relative)>();
            for (int i = 0; i < live.Count; i++)
            {
                for (int j = i + 1; j < live.Count; j++)
                {
                    var (a, ra) = live[i];
                    var (b, rb) = live[j];
                    // Two parts of one body (or two without one) never meet.
                    if (ReferenceEquals(ra, rb) || (ra != null && !ra.detectCollisions) || (rb != null && !rb.detectCollisions) || GetIgnoreCollision(a, b)
                        || ignoredLayers[a.gameObject.layer, b.gameObject.layer]) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    bool da = ra != null && !ra.isKinematic, db = rb != null && !rb.isKinematic;
                    if (!trigger && !da && !db) continue;
                    Bounds ba = a.bounds, bb = b.bounds;
                    if (!ba.Intersects(bb)) continue;
                    Vector3 relative = (ra != null ? ra.linearVelocity : Vector3.zero) - (rb != null ? rb.linearVelocity : Vector3.zero);
                    if (!trigger) Resolve(a, b, ra, rb, da, db, ba, bb);
                    var key = Key(a, b);
                    touching[key] = (a, b, trigger);
                    if (!s_Touching.ContainsKey(key)) began.Add((a, b, trigger, relative));
                }
            }
            var ended = new List<(Collider a, Collider b, bool trigger)>();
            foreach (var pair in s_Touching)
                if (!touching.ContainsKey(pair.Key)) ended.Add(pair.Value);
            s_Touching = touching;

            foreach (var (a, b, trigger, relative) in began)
            {
                if (trigger)
                {
                    Tell(a, "OnTriggerEnter", b);
                    Tell(b, "OnTriggerEnter", a);
                }
                else
                {
                    Vector3 point = a.bounds.ClosestPoint(b.bounds.center);
                    // The contact normal is zero and the separation 0 here, and impulse is the
                    // relative velocity times this side's mass (1 without a body), unlike Unity,
                    // which reports the surface normal, distance and the solver's impulse.
                    Tell(a, "OnCollisionEnter", new Collision(b, relative, relative * (a.attachedRigidbody != null ? a.attachedRigidbody.mass : 1f), new[] { new ContactPoint(point, Vector3.zero, a, b, 0f) }));
                    Tell(b, "OnCollisionEnter", new Collision(a, -relative, -relative * (b.attachedRigidbody != null ? b.attachedRigidbody.mass : 1f), new[] { new ContactPoint(point, Vector3.zero, b, a, 0f) }));
                }
            }
            // Only OnTriggerExit is sent on separation; this stub never sends OnCollisionExit or
            // the Stay messages, which Unity sends.
            foreach (var (a, b, trigger) in ended)
            {
                if (!trigger || a == null || b == null) continue;
                Tell(a, "OnTriggerExit", b);
                Tell(b, "OnTriggerExit", a);
            }
        }

        /// <summary>Pushes the overlapping pair apart along the axis of least overlap and takes out the closing speed.</summary>
        private static void Resolve(Collider a, Collider b, Rigidbody ra, Rigidbody rb, bool da, bool db, Bounds ba, Bounds bb)
        {
            Vector3 d = ba.center - bb.center;
            Vector3 overlap = ba.extents + bb.extents - new Vector3(Math.Abs(d.x), Math.Abs(d.y), Math.Abs(d.z));
            Vector3 n;
            float depth;
            if (overlap.x <= overlap.y && overlap.x <= overlap.z) { n = new Vector3(d.x < 0f ? -1f : 1f, 0f, 0f); depth = overlap.x; }
            else if (overlap.y <= overlap.z) { n = new Vector3(0f, d.y < 0f ? -1f : 1f, 0f); depth = overlap.y; }
            else { n = new Vector3(0f, 0f, d.z < 0f ? -1f : 1f); depth = overlap.z; }

            float share = da && db ? 0.5f : 1f;
            if (da) ra.transform.position += n * (depth * share);
            if (db) rb.transform.position -= n * (depth * share);

            Vector3 va = ra != null ? ra.linearVelocity : Vector3.zero, vb = rb != null ? rb.linearVelocity : Vector3.zero;
            float closing = Vector3.Dot(va - vb, n);
            if (closing >= 0f) return;
            float bounce = Math.Max(a.sharedMaterial != null ? a.sharedMaterial.bounciness : 0f, b.sharedMaterial != null ? b.sharedMaterial.bounciness : 0f);
            float friction = ((a.sharedMaterial != null ? a.sharedMaterial.dynamicFriction : 0.6f) + (b.sharedMaterial != null ? b.sharedMaterial.dynamicFriction : 0.6f)) * 0.5f;
            float wa = da ? 1f / Math.Max(ra.mass, 1e-6f) : 0f, wb = db ? 1f / Math.Max(rb.mass, 1e-6f) : 0f;
            float impulse = -(1f + bounce) * closing / (wa + wb);
            if (da) Rub(ra, va + n * (impulse * wa), n, friction);
            if (db) Rub(rb, vb - n * (impulse * wb), n, friction);
        }

        // Friction takes its share off the sliding speed and the spin of a body in contact.
        private static void Rub(Rigidbody body, Vector3 v, Vector3 n, float friction)
        {
            Vector3 along = n * Vector3.Dot(v, n);
            body.linearVelocity = along + (v - along) * (1f - friction);
            body.angularVelocity *= 1f - friction;
        }

        // A contact message goes to the collider's object and to its body's object.
        private static void Tell(Collider self, string message, object other)
        {
            Messages.SendToObject(self.gameObject, message, other);
            Rigidbody body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject) Messages.SendToObject(body.gameObject, message, other);
        }

        /// <summary>
        /// Does nothing here, since bounds are read from the transforms at each step; Unity pushes
        /// pending transform changes into its physics scene.
        /// </summary>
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

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            ignoredLayers[layer1, layer2] = ignoredLayers[layer2, layer1] = ignore;
        }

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

        /// <summary>
        /// Overlap queries find nothing here, unlike Unity, which returns the colliders touching
        /// the shape.
        /// </summary>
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
        public Collider() { Physics.s_Colliders.Add(this); }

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

        /// <summary>
        /// Always misses here, unlike Unity, which tests the ray against this collider.
        /// </summary>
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
        public Rigidbody() { Physics.s_Bodies.Add(this); }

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
                // The velocity changes at once here; Unity gathers forces and applies them in its
                // next simulation step.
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
            // Torque goes straight into angular velocity with no mass or inertia applied, unlike
            // Unity, which scales it by the body's inertia tensor.
            angularVelocity += mode == ForceMode.VelocityChange || mode == ForceMode.Impulse ? torque : torque * Time.fixedDeltaTime;
        }
    }
}
