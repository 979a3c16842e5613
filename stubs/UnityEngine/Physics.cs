// Stand-in for the engine's physics: rigid bodies integrating forces, gravity, damping and spin;
// box colliders as world-aligned boxes; ray, sphere, line and overlap queries; contacts that stop
// a body at a surface, slow its sliding by the material's dynamic friction and report
// OnCollisionEnter. Written from how the plugins use them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every collider is treated as the world-aligned box of its bounds, so sweeps and queries
    /// ignore rotation and each contact reports a single point. Rigidbody.Integrate moves bodies
    /// and raises only OnCollisionEnter, unlike Unity, which also sends OnCollisionStay,
    /// OnCollisionExit and trigger messages.
    /// </summary>
    public enum ForceMode { Force }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        // The game's layer names.
        static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_net", "character_noenv", "vehicle", "smoke", null, null
        };
        public static int NameToLayer(string n) => Array.IndexOf(Names, n);
        public static string LayerToName(int l) => l >= 0 && l < 32 ? Names[l] ?? "" : "";
        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; }
        public float staticFriction { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Reading material gives the shared asset itself in this stub, whereas Unity hands back a
        /// copy owned by this collider, so edits here reach every collider that shares it.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                // Only the center and the scale are transformed, so a rotated box keeps its
                // unrotated extents here, unlike Unity, whose bounds enclose the rotated box.
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
        public Collider otherCollider;
    }

    public class Collision
    {
        internal ContactPoint[] Contacts;
        public Vector3 relativeVelocity { get; internal set; }
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider ? collider.gameObject : null;
        public Transform transform => collider ? collider.transform : null;
        public int contactCount => Contacts.Length;
        public ContactPoint GetContact(int i) => Contacts[i];
    }

    public class Rigidbody : Component
    {
        Vector3 _force;
        internal HashSet<Collider> Touching = new HashSet<Collider>();
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        /// <summary>
        /// interpolation and collisionDetectionMode are kept but have no effect on the stepping
        /// below.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// centerOfMass and inertiaTensor are stored but Integrate never reads them, and
        /// inertiaTensor stays at one rather than being computed from the colliders as in Unity.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// The mode is ignored, so every call acts as a force divided by mass over the step;
        /// Unity's ForceMode also has Impulse, VelocityChange and Acceleration, which this enum
        /// lacks.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => _force += f;

        internal void Integrate(float dt)
        {
            Vector3 a = _force / mass + Physics.gravity;
            linearVelocity = (linearVelocity + a * dt) * (1f / (1f + dt * linearDamping));
            Vector3 w = angularVelocity * (1f / (1f + dt * angularDamping));
            angularVelocity = Vector3.ClampMagnitude(w, maxAngularVelocity);
            _force = Vector3.zero;
            float rate = angularVelocity.magnitude;
            if (rate > 1e-6f) transform.rotation = Quaternion.AngleAxis(rate * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
            Move(dt);
        }

        // Sweeps the body's boxes along its velocity; at a surface it stops, loses the speed into it and
        // up to dynamicFriction times that speed along it.
        void Move(float dt)
        {
            var own = GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
            var touched = new Dictionary<Collider, (Vector3 point, Vector3 normal, Vector3 rel)>();
            Vector3 delta = linearVelocity * dt;
            if (own.Length == 0) transform.position += delta;
            for (int pass = 0; pass < 3 && own.Length > 0 && delta.sqrMagnitude > 1e-12f; pass++)
            {
                float best = 1f; Vector3 n = Vector3.zero; Collider hit = null;
                foreach (var oc in own)
                {
                    Bounds b = oc.bounds;
                    foreach (var other in Physics.Solid(-1, QueryTriggerInteraction.Ignore))
                    {
                        if (other.attachedRigidbody == this) continue;
                        if (Physics.Sweep(b, delta, other.bounds, out float t, out Vector3 nn) && t < best) { best = t; n = nn; hit = other; }
                    }
                }
                if (hit == null) { transform.position += delta; break; }
                transform.position += delta * Math.Max(0f, best - 1e-4f);
                Vector3 otherVel = hit.attachedRigidbody ? hit.attachedRigidbody.linearVelocity : Vector3.zero;
                Vector3 rel = linearVelocity - otherVel;
                if (!touched.ContainsKey(hit)) touched[hit] = (hit.bounds.ClosestPoint(transform.position), n, rel);
                float into = Vector3.Dot(rel, n);
                // Bounciness and friction come from this body's first collider alone, and
                // staticFriction is never read; Unity combines both colliders' materials, by
                // default as their average, and also applies static friction.
                var mat = own[0].sharedMaterial;
                float bounce = mat != null ? mat.bounciness : 0f;
                if (into < 0)
                {
                    linearVelocity -= n * (into * (1f + bounce));
                    Vector3 along = rel - n * into;
                    float grip = mat != null ? -into * mat.dynamicFriction : 0f;
                    linearVelocity -= Vector3.ClampMagnitude(along, grip);
                }
                delta = linearVelocity * dt * (1f - best);
                delta -= n * Math.Min(0f, Vector3.Dot(delta, n));
            }
            // Boxes still resting against this body keep their contact without a new enter.
            foreach (var oc in own)
            {
                Bounds b = oc.bounds; b.extents += Vector3.one * 0.01f;
                foreach (var other in Physics.Solid(-1, QueryTriggerInteraction.Ignore))
                    if (other.attachedRigidbody != this && !touched.ContainsKey(other) && Physics.Overlaps(b, other.bounds))
                        touched[other] = (other.bounds.ClosestPoint(transform.position), Vector3.up, Vector3.zero);
            }
            var before = Touching;
            Touching = new HashSet<Collider>(touched.Keys);
            foreach (var kv in touched)
                if (!before.Contains(kv.Key))
                {
                    var contact = new ContactPoint { point = kv.Value.point, normal = kv.Value.normal, otherCollider = kv.Key };
                    Send(gameObject, new Collision { relativeVelocity = kv.Value.rel, collider = kv.Key, Contacts = new[] { contact } });
                    Send(kv.Key.gameObject, new Collision { relativeVelocity = kv.Value.rel, collider = own[0], Contacts = new[] { contact } });
                }
        }

        static void Send(GameObject go, Collision c)
        {
            // Disabled scripts are skipped here, while Unity delivers collision messages to
            // disabled MonoBehaviours as well.
            foreach (var mb in go.GetComponents<MonoBehaviour>())
                if (mb.enabled && mb.Awoken) mb.Call("OnCollisionEnter", c);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static IEnumerable<Collider> Solid(int mask, QueryTriggerInteraction q) =>
            GameObject.All.ToArray().Where(g => g && g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));

        internal static void Step(float dt)
        {
            foreach (var g in GameObject.All.ToArray())
                if (g && g.activeInHierarchy)
                    foreach (var rb in g.GetComponents<Rigidbody>()) if (rb) rb.Integrate(dt);
        }

        internal static bool Overlaps(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;

        // Time of first contact (0..1) of box a moving by d against the still box b, and b's face normal.
        // Boxes already overlapping at the start are passed over, so a body can leave them.
        internal static bool Sweep(Bounds a, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            var grown = new Bounds(b.center, b.size + a.size);
            return RayBox(a.center, d, 1f, grown, out t, out normal, 0.005f);
        }

        static bool RayBox(Vector3 o, Vector3 d, float maxT, Bounds b, out float t, out Vector3 normal, float slop = 0f)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity, depth = 0f;
            normal = Vector3.zero; t = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] <= b.min[i] || o[i] >= b.max[i]) return false;
                    continue;
                }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                float lo = Math.Min(t1, t2), hi = Math.Max(t1, t2);
                if (lo > enter) { enter = lo; normal = Vector3.zero; normal[i] = d[i] > 0 ? -1f : 1f; depth = -lo * Math.Abs(d[i]); }
                exit = Math.Min(exit, hi);
            }
            // A box touched within the slop counts as met now, so a resting body does not sink in.
            if (enter < 0f && depth <= slop && exit > 0f) enter = 0f;
            if (enter > exit || enter < 0f || enter > maxT) return false;
            t = enter;
            return true;
        }

        static bool Cast(Vector3 o, float radius, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q)
        {
            hit = default;
            dir = dir.normalized;
            bool any = false;
            foreach (var c in Solid(mask, q))
            {
                Bounds b = c.bounds;
                b.extents += Vector3.one * radius;
                if (RayBox(o, dir, max, b, out float t, out Vector3 n) && (!any || t < hit.distance))
                {
                    any = true;
                    hit = new RaycastHit { distance = t, normal = n, collider = c, point = o + dir * t - n * radius };
                }
            }
            return any;
        }

        public static bool Raycast(Vector3 o, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(o, 0f, dir, out hit, max, mask, q);
        public static bool Raycast(Vector3 o, Vector3 dir, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(o, 0f, dir, out _, max, mask, q);
        public static bool SphereCast(Vector3 o, float radius, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(o, radius, dir, out hit, max, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(a, 0f, b - a, out _, (b - a).magnitude, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(a, 0f, b - a, out hit, (b - a).magnitude, mask, q);
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Solid(mask, q).Where(c => (c.bounds.ClosestPoint(p) - p).sqrMagnitude <= r * r).ToArray();
    }
}
