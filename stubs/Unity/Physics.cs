// Stand-in for Unity's physics (UnityEngine.PhysicsModule): layers, colliders, scene queries and rigidbodies.
// - Queries (Raycast, RaycastAll, RaycastNonAlloc, Linecast, SphereCast, SphereCastNonAlloc, OverlapSphereNonAlloc,
//   OverlapBox) see BoxCollider (an oriented box: the transform's position, rotation and lossyScale with center and
//   size) and SphereCollider (center; radius times the largest lossyScale axis). They honour layer masks (-1 is
//   all), QueryTriggerInteraction (Ignore skips triggers, UseGlobal and Collide include them) and skip disabled
//   colliders and those on inactive objects. A ray or sweep starting inside a collider doesn't hit it, except that
//   SphereCastNonAlloc reports such a collider at distance 0. A sphere sweep meets a box as the box grown by the
//   radius. Multiple hits come nearest first.
// - Rigidbody: each fixed step (Engine.PhysicsStep) every active non-kinematic body takes gravity, its forces and
//   drag, then moves and turns. Its own colliders (as world AABBs) are pushed out of static colliders (non-trigger,
//   enabled, active, with no Rigidbody above them) along the shallowest axis (a push of up to 5 cm upward is
//   preferred, so bodies ride over seams and lips), losing the speed into the surface, with friction on floors.
//   Collided reports each such hit faster than 0.5 m/s along the normal. Free bodies whose colliders overlap are
//   then pushed apart (collider by collider, as world AABBs, the lighter one moving more); kinematic and hinged
//   bodies are no obstacle to them.
// - Hinges: a body with hinged set turns only about the world axis hingeAxis through hingeAnchor, hingeMin to
//   hingeMax degrees (left-hand rule, as Quaternion.AngleAxis) from its rest pose: the pose it has when SetHinge is
//   called or, failing that, when first stepped. Its forces act through their torque about the axis (inertia of a
//   plain door turning about one edge), slowed by hingeDamping; no gravity, no collision. hingeAngle reads it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        // The fixed layer table of the stand-in host.
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PlayerVisuals", "PlayerVisualsLocal", "Enemy", "PhysGrabObject", "PhysGrabObjectHinge",
            "StaticGrabObject", "PhysGrabObjectCart", "TopLayer", "Triggers", "RoomVolume", "PlayerOnlyCollision",
        };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    [Serializable]
    public class PhysicMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
        public float bounciness;
    }

    /// <summary>An oriented box in world space: centre, unit axes and half sizes along them.</summary>
    internal struct Box
    {
        public Vector3 center, half, ax, ay, az;

        public static Box Of(Transform t, Vector3 localCenter, Vector3 size)
        {
            Quaternion r = t.rotation;
            Vector3 s = Vector3.Scale(t.lossyScale, size) * 0.5f;
            return new Box
            {
                center = t.TransformPoint(localCenter), half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)),
                ax = r * Vector3.right, ay = r * Vector3.up, az = r * Vector3.forward,
            };
        }

        public Vector3 Axis(int i) => i == 0 ? ax : i == 1 ? ay : az;
        public Vector3 ToLocal(Vector3 p)
        {
            Vector3 d = p - center;
            return new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
        }
        public Vector3 ToWorld(Vector3 l) => center + ax * l.x + ay * l.y + az * l.z;
        /// <summary>Half the box's length projected on n, times |n|.</summary>
        public float Radius(Vector3 n) =>
            Math.Abs(Vector3.Dot(n, ax)) * half.x + Math.Abs(Vector3.Dot(n, ay)) * half.y + Math.Abs(Vector3.Dot(n, az)) * half.z;
        public Bounds Bounds =>
            new Bounds(center, new Vector3(Radius(Vector3.right), Radius(Vector3.up), Radius(Vector3.forward)) * 2f);
        public bool Contains(Vector3 p)
        {
            Vector3 l = ToLocal(p);
            return Math.Abs(l.x) <= half.x && Math.Abs(l.y) <= half.y && Math.Abs(l.z) <= half.z;
        }
        public Vector3 Closest(Vector3 p)
        {
            if (Contains(p)) return p;
            Vector3 l = ToLocal(p);
            return ToWorld(new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y),
                Mathf.Clamp(l.z, -half.z, half.z)));
        }

        public static bool Overlap(Box a, Box b)
        {
            Vector3 t = b.center - a.center;
            for (int i = 0; i < 3; i++)
            {
                if (Separates(a.Axis(i), t, a, b) || Separates(b.Axis(i), t, a, b)) return false;
                for (int j = 0; j < 3; j++)
                    if (Separates(Vector3.Cross(a.Axis(i), b.Axis(j)), t, a, b)) return false;
            }
            return true;
        }
        private static bool Separates(Vector3 n, Vector3 t, Box a, Box b) =>
            n.sqrMagnitude > 1e-8f && Math.Abs(Vector3.Dot(t, n)) > a.Radius(n) + b.Radius(n);

        /// <summary>
        /// Sweeps a point along the unit direction d against the box grown by r. False with inside set when o
        /// starts in it; otherwise the entry distance and face normal.
        /// </summary>
        public bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal, out bool inside)
        {
            Vector3 lo = ToLocal(o);
            Vector3 ld = new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            normal = Vector3.zero;
            t = 0f;
            inside = true;
            for (int i = 0; i < 3; i++)
            {
                float h = half[i] + r;
                if (Math.Abs(lo[i]) > h) inside = false;
                if (Math.Abs(ld[i]) < 1e-9f)
                {
                    if (Math.Abs(lo[i]) > h) return false;
                    continue;
                }
                float t1 = (-h - lo[i]) / ld[i], t2 = (h - lo[i]) / ld[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    normal = Axis(i) * (ld[i] > 0f ? -1f : 1f);
                }
                exit = Math.Min(exit, far);
            }
            if (inside || enter > exit || enter < 0f) return false;
            t = enter;
            return true;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;
        public PhysicMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        internal override void Attached() => Physics.colliders.Add(this);
        internal override void Detached() => Physics.colliders.Remove(this);

        /// <summary>The world axis-aligned box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>The nearest point of the collider; the point itself when it is inside.</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;

        /// <summary>
        /// Sweeps a sphere of radius r (0 for a ray) from o along the unit direction d. False when it misses within
        /// maxDistance or starts inside (then inside is set).
        /// </summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float maxDistance, float r, out RaycastHit hit, out bool inside)
        {
            hit = default;
            inside = false;
            return false;
        }
        internal virtual bool OverlapsSphere(Vector3 center, float radius) => false;
        internal virtual bool OverlapsBox(Box box) => false;
        /// <summary>Only box and sphere colliders are solid to queries and bodies.</summary>
        internal virtual bool Solid => false;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Box World => Box.Of(transform, center, size);
        internal override bool Solid => true;
        public override Bounds bounds => World.Bounds;
        public override Vector3 ClosestPoint(Vector3 position) => World.Closest(position);

        internal override bool Cast(Vector3 o, Vector3 d, float maxDistance, float r, out RaycastHit hit, out bool inside)
        {
            hit = default;
            if (!World.Cast(o, d, r, out float t, out Vector3 n, out inside) || t > maxDistance) return false;
            hit = new RaycastHit { point = o + d * t - n * r, normal = n, distance = t, collider = this };
            return true;
        }
        internal override bool OverlapsSphere(Vector3 c, float radius) => (World.Closest(c) - c).sqrMagnitude <= radius * radius;
        internal override bool OverlapsBox(Box box) => Box.Overlap(World, box);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
        internal override bool Solid => true;
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float maxDistance, float r, out RaycastHit hit, out bool inside)
        {
            hit = default;
            Vector3 c = WorldCenter, m = o - c;
            float big = WorldRadius + r;
            float b = Vector3.Dot(m, d), k = m.sqrMagnitude - big * big;
            inside = k <= 0f;
            if (inside || b > 0f) return false;
            float disc = b * b - k;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t > maxDistance) return false;
            Vector3 n = (o + d * t - c) / big;
            hit = new RaycastHit { point = o + d * t - n * r, normal = n, distance = t, collider = this };
            return true;
        }
        internal override bool OverlapsSphere(Vector3 c, float r)
        {
            float sum = WorldRadius + r;
            return (WorldCenter - c).sqrMagnitude <= sum * sum;
        }
        internal override bool OverlapsBox(Box box)
        {
            Vector3 c = WorldCenter;
            float r = WorldRadius;
            return (box.Closest(c) - c).sqrMagnitude <= r * r;
        }
    }

    public class Joint : Component { }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        /// <summary>Radians per second about the vector's direction.</summary>
        public Vector3 angularVelocity;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;

        /// <summary>Host entry: the body only turns about hingeAxis (world) through hingeAnchor (world).</summary>
        public bool hinged;
        public Vector3 hingeAxis = Vector3.up;
        public Vector3 hingeAnchor;
        /// <summary>Degrees from the rest pose.</summary>
        public float hingeMin, hingeMax = 90f;
        /// <summary>Fraction of the hinge's spin lost per second, roughly.</summary>
        public float hingeDamping = 2f;

        /// <summary>Raised for each static collider hit at more than 0.5 m/s along its normal, with that speed.</summary>
        [field: NonSerialized] public event Action<Collider, float> Collided;

        [NonSerialized] private Vector3 pendingVelocity, pendingSpin;
        [NonSerialized] private bool hingeReady;
        [NonSerialized] private Vector3 restPosition;
        [NonSerialized] private Quaternion restRotation;
        [NonSerialized] private float angle;

        internal override void Attached() => Physics.bodies.Add(this);
        internal override void Detached() => Physics.bodies.Remove(this);

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>The centre of its solid colliders' bounds; its position when it has none.</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                Collider[] own = OwnColliders();
                if (own.Length == 0) return transform.position;
                Bounds b = own[0].bounds;
                foreach (Collider c in own) b.Encapsulate(c.bounds);
                return b.center;
            }
        }

        /// <summary>Host entry: makes the body a hinge, resting in its present pose (angle 0).</summary>
        public void SetHinge(Vector3 anchor, Vector3 axis, float min, float max)
        {
            hinged = true;
            hingeAnchor = anchor;
            hingeAxis = axis;
            hingeMin = min;
            hingeMax = max;
            CaptureRest();
        }

        /// <summary>The hinge's angle from its rest pose, degrees.</summary>
        public float hingeAngle => angle;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) =>
            AddForceAtPosition(force, worldCenterOfMass, mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 dv = Change(force, mode);
            Vector3 dw = hinged ? HingeSpin(position, dv) : Vector3.Cross(position - worldCenterOfMass, dv) / Inertia();
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration)
            {
                pendingVelocity += dv;
                pendingSpin += dw;
            }
            else
            {
                velocity += dv;
                angularVelocity += dw;
            }
        }

        public void WakeUp() { }

        // The velocity change a force makes: continuous modes over one fixed step, per unit mass unless Acceleration.
        private Vector3 Change(Vector3 f, ForceMode mode)
        {
            float m = Math.Max(mass, 1e-4f);
            switch (mode)
            {
                case ForceMode.Force: return f / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }

        // Moment of inertia per unit mass: about that of a ball as big as its bounds.
        private float Inertia()
        {
            Collider[] own = OwnColliders();
            float r = 0.1f;
            foreach (Collider c in own) r = Math.Max(r, c.bounds.extents.magnitude);
            return 0.4f * r * r;
        }

        // A door turning about one edge: a third of its width squared, the width twice the centre's distance.
        private float HingeInertia()
        {
            Vector3 n = hingeAxis.normalized;
            Vector3 arm = Vector3.ProjectOnPlane(worldCenterOfMass - hingeAnchor, n);
            return 4f / 3f * Math.Max(arm.sqrMagnitude, 0.01f);
        }

        private Vector3 HingeSpin(Vector3 at, Vector3 dv)
        {
            Vector3 n = hingeAxis.normalized;
            return n * (Vector3.Dot(Vector3.Cross(at - hingeAnchor, dv), n) / HingeInertia());
        }

        private void CaptureRest()
        {
            restPosition = transform.position;
            restRotation = transform.rotation;
            angle = 0f;
            hingeReady = true;
        }

        /// <summary>Its own solid colliders: enabled, not triggers, active, on it or children without a body of their own.</summary>
        internal Collider[] OwnColliders()
        {
            var list = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.Solid && c.attachedRigidbody == this) list.Add(c);
            return list.ToArray();
        }

        internal void Step(float dt, List<(Collider collider, Bounds bounds)> statics)
        {
            if (hinged)
            {
                StepHinge(dt);
                return;
            }
            velocity += pendingVelocity;
            angularVelocity += pendingSpin;
            pendingVelocity = pendingSpin = Vector3.zero;
            if (useGravity) velocity += Physics.gravity * dt;
            velocity *= 1f / (1f + drag * dt);
            angularVelocity *= 1f / (1f + angularDrag * dt);

            Collider[] own = OwnColliders();
            if (own.Length > 0)
            {
                // Only the static colliders within this step's reach take part.
                Bounds reach = own[0].bounds;
                foreach (Collider c in own) reach.Encapsulate(c.bounds);
                reach.Expand(2f * (velocity.magnitude * dt + reach.extents.magnitude + 0.1f));
                statics = statics.FindAll(s => reach.Intersects(s.bounds));
            }
            // Sub-steps of at most 5 cm keep fast bodies from passing through thin floors.
            int steps = Math.Min(10, Math.Max(1, (int)Math.Ceiling(velocity.magnitude * dt / 0.05f)));
            float h = dt / steps;
            for (int s = 0; s < steps; s++)
            {
                transform.position += velocity * h;
                float spin = angularVelocity.magnitude;
                if (spin > 1e-6f)
                    transform.rotation = Quaternion.AngleAxis(spin * h * Mathf.Rad2Deg, angularVelocity / spin) * transform.rotation;
                foreach (Collider c in own)
                {
                    Resolve(c, statics, h);
                    if (destroyed) return;
                }
            }
        }

        private void Resolve(Collider own, List<(Collider collider, Bounds bounds)> statics, float h)
        {
            Bounds mine = own.bounds;
            foreach ((Collider other, Bounds ob) in statics)
            {
                if (!mine.Intersects(ob) || !Physics.PushOut(mine, other, out Vector3 n, out float depth)) continue;
                transform.position += n * depth;
                mine.center += n * depth;
                float into = Vector3.Dot(velocity, n);
                if (into < 0f)
                {
                    velocity -= n * into;
                    if (-into > 0.5f)
                    {
                        Collided?.Invoke(other, -into);
                        if (destroyed) return;
                    }
                }
                if (n.y > 0.7f)
                {
                    // Resting on a floor: friction slows the sliding and the spin.
                    float mu = (Friction(own) + Friction(other)) * 0.5f;
                    Vector3 slide = velocity - n * Vector3.Dot(velocity, n);
                    float drop = mu * Physics.gravity.magnitude * h;
                    velocity -= slide.magnitude <= drop ? slide : slide.normalized * drop;
                    angularVelocity *= 1f / (1f + 10f * mu * h);
                }
            }
        }

        private static float Friction(Collider c) => c.sharedMaterial != null ? c.sharedMaterial.dynamicFriction : 0.6f;

        private void StepHinge(float dt)
        {
            if (!hingeReady) CaptureRest();
            Vector3 n = hingeAxis.normalized;
            float w = Vector3.Dot(angularVelocity + pendingSpin, n);
            pendingVelocity = pendingSpin = Vector3.zero;
            w *= 1f / (1f + (hingeDamping + angularDrag) * dt);
            angle += w * dt * Mathf.Rad2Deg;
            if (angle < hingeMin) { angle = hingeMin; w = Math.Max(w, 0f); }
            if (angle > hingeMax) { angle = hingeMax; w = Math.Min(w, 0f); }
            Quaternion turn = Quaternion.AngleAxis(angle, n);
            transform.position = hingeAnchor + turn * (restPosition - hingeAnchor);
            transform.rotation = turn * restRotation;
            angularVelocity = n * w;
            velocity = Vector3.Cross(angularVelocity, worldCenterOfMass - hingeAnchor);
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static Physics() => Engine.PhysicsStep += Step;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, layerMask, query, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, query);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, query, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, query, false), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, query);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, radius, maxDistance, layerMask, query, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>Colliders the sphere starts in come back at distance 0, point zero, normal against the sweep.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, radius, maxDistance, layerMask, query, true), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider c in colliders)
            {
                if (count >= results.Length) break;
                if (Passes(c, layerMask, query) && c.OverlapsSphere(position, radius)) results[count++] = c;
            }
            return count;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var box = new Box
            {
                center = center,
                half = new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z)),
                ax = orientation * Vector3.right, ay = orientation * Vector3.up, az = orientation * Vector3.forward,
            };
            var found = new List<Collider>();
            foreach (Collider c in colliders)
                if (Passes(c, -1, QueryTriggerInteraction.UseGlobal) && c.OverlapsBox(box)) found.Add(c);
            return found.ToArray();
        }

        private static bool Passes(Collider c, int mask, QueryTriggerInteraction query) =>
            c != null && c.enabled && c.Solid && (mask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && query == QueryTriggerInteraction.Ignore) && c.gameObject.activeInHierarchy;

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance,
            int mask, QueryTriggerInteraction query, bool keepStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-6f || maxDistance < 0f) return hits;
            Vector3 d = direction / length;
            foreach (Collider c in colliders)
            {
                if (!Passes(c, mask, query)) continue;
                if (c.Cast(origin, d, maxDistance, radius, out RaycastHit hit, out bool inside)) hits.Add(hit);
                else if (inside && keepStartOverlaps)
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        // --- bodies ---

        private static void Step(float dt)
        {
            if (bodies.Count == 0) return;
            var statics = new List<(Collider, Bounds)>();
            foreach (Collider c in colliders)
                if (c.enabled && !c.isTrigger && c.Solid && c.gameObject.activeInHierarchy && c.attachedRigidbody == null)
                    statics.Add((c, c.bounds));
            var moving = new List<(Rigidbody body, Bounds[] boxes)>();
            foreach (Rigidbody body in bodies.ToArray())
            {
                if (body == null || body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                body.Step(dt, statics);
                if (body == null || body.hinged) continue;
                Collider[] own = body.OwnColliders();
                if (own.Length > 0) moving.Add((body, Array.ConvertAll(own, c => c.bounds)));
            }
            Separate(moving);
        }

        // Free bodies whose colliders overlap are pushed apart along the world axis they overlap least on, the
        // lighter one moving more, and stop closing in on each other along it. Each collider counts on its own, so
        // a body made of a floor and walls (a cart) holds what lies inside it.
        private static void Separate(List<(Rigidbody body, Bounds[] boxes)> moving)
        {
            for (int i = 0; i < moving.Count; i++)
            for (int j = i + 1; j < moving.Count; j++)
            foreach (Bounds ab in moving[i].boxes)
            foreach (Bounds bb in moving[j].boxes)
            {
                if (!ab.Intersects(bb)) continue;
                float best = float.MaxValue;
                Vector3 n = Vector3.zero;
                for (int k = 0; k < 3; k++)
                {
                    float pen = Math.Min(ab.max[k] - bb.min[k], bb.max[k] - ab.min[k]);
                    if (pen >= best) continue;
                    best = pen;
                    n = Vector3.zero;
                    n[k] = ab.center[k] >= bb.center[k] ? 1f : -1f;
                }
                if (best <= 1e-4f) continue;
                Rigidbody a = moving[i].body, b = moving[j].body;
                float ma = Math.Max(a.mass, 1e-4f), mb = Math.Max(b.mass, 1e-4f), share = mb / (ma + mb);
                Move(moving[i], n * (best * share));
                Move(moving[j], -n * (best * (1f - share)));
                float closing = Vector3.Dot(a.velocity - b.velocity, n);
                if (closing >= 0f) continue;
                a.velocity -= n * (closing * share);
                b.velocity += n * (closing * (1f - share));
            }
        }

        private static void Move((Rigidbody body, Bounds[] boxes) entry, Vector3 by)
        {
            entry.body.transform.position += by;
            for (int i = 0; i < entry.boxes.Length; i++) entry.boxes[i].center += by;
        }

        /// <summary>
        /// How to push a box (world AABB) out of a static collider: the unit direction and depth along the
        /// shallowest of the world axes and the collider's own axes, preferring an upward push of up to 5 cm.
        /// </summary>
        internal static bool PushOut(Bounds mine, Collider other, out Vector3 normal, out float depth)
        {
            normal = Vector3.zero;
            depth = 0f;
            Box box;
            if (other is BoxCollider bc) box = bc.World;
            else if (other is SphereCollider sc)
            {
                Vector3 c = sc.WorldCenter;
                float r = sc.WorldRadius;
                Vector3 d = mine.ClosestPoint(c) - c;
                float dist = d.magnitude;
                if (dist >= r) return false;
                if (dist > 1e-4f)
                {
                    normal = d / dist;
                    depth = r - dist;
                    return true;
                }
                box = new Box { center = c, half = Vector3.one * r, ax = Vector3.right, ay = Vector3.up, az = Vector3.forward };
            }
            else return false;

            float best = float.MaxValue, up = float.MaxValue;
            Vector3 upNormal = Vector3.zero;
            for (int i = 0; i < 6; i++)
            {
                Vector3 n = i < 3 ? box.Axis(i) : i == 3 ? Vector3.right : i == 4 ? Vector3.up : Vector3.forward;
                float gap = Vector3.Dot(mine.center - box.center, n);
                float pen = Math.Abs(n.x) * mine.extents.x + Math.Abs(n.y) * mine.extents.y + Math.Abs(n.z) * mine.extents.z
                            + box.Radius(n) - Math.Abs(gap);
                if (pen <= 1e-5f) return false;
                Vector3 dir = gap < 0f ? -n : n;
                if (pen < best) { best = pen; normal = dir; }
                if (dir.y > 0.7f && pen < up) { up = pen; upNormal = dir; }
            }
            if (up <= 0.05f) { best = up; normal = upNormal; }
            depth = best;
            return true;
        }
    }
}
