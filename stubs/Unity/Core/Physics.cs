// Stand-in for the Unity engine: colliders, rigidbodies and physics queries on their world shapes (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    /// <summary>
    /// Keeps static lists of live colliders and rigidbodies and answers physics queries by turning
    /// each collider into a world Geo.Shape built from its transform. Each shape is a point, a
    /// segment or an oriented box, grown by a radius. Raycasts, sweeps and overlaps take
    /// Physics.Candidates filtered by layer mask and trigger rule, test each shape with Geo.Ray,
    /// Geo.Cast or Geo.Overlap, and sort the hits by distance; the NonAlloc forms copy as many
    /// results as fit. Physics.Simulate steps each active body's velocity from its queued forces,
    /// gravity and damping, and lets the body rest on what lies below it.
    /// </summary>
    public enum SimulationMode { FixedUpdate, Update }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> live = new();
        public Collider() { live.Add(this); }
        bool on = true;
        internal override bool EnabledFlag => on;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? Geo.Of(this).Aabb() : new Bounds(transform.position, Vector3.zero);
        internal virtual Geo.Shape Shape(Vector3 pos, Quaternion rot, Vector3 scale) => Geo.Shape.Sphere(pos, 0);
        public Vector3 ClosestPoint(Vector3 position) => Geo.ClosestPoint(Geo.Of(this), position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy || !Geo.Ray(Geo.Of(this), ray.origin, ray.direction, 0, this is MeshCollider && Physics.queriesHitBackfaces, out float t, out var n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { collider = this, distance = t, point = ray.GetPoint(t), normal = n }; return true;
        }
        internal static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Geo.Shape Shape(Vector3 p, Quaternion r, Vector3 s) => Geo.Shape.Box(p + r * Vector3.Scale(center, s), r, Abs(Vector3.Scale(size, s)) * 0.5f);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Geo.Shape Shape(Vector3 p, Quaternion r, Vector3 s) { s = Abs(s); return Geo.Shape.Sphere(p + r * Vector3.Scale(center, s), radius * MathF.Max(s.x, MathF.Max(s.y, s.z))); }
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Geo.Shape Shape(Vector3 p, Quaternion r, Vector3 s) => Geo.Shape.CapsuleOf(p + r * Vector3.Scale(center, s), r, Abs(s), direction, radius, height);
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : default;
        public bool convex { get; set; }
        /// <summary>
        /// Every mesh collider here, convex or not, is the box of sharedMesh.bounds, which has zero
        /// size when there is no mesh. Rays, sweeps, overlaps and penetration therefore treat it as
        /// a solid box, while Unity tests the mesh's triangles, or its convex hull when convex is
        /// set.
        /// </summary>
        internal override Geo.Shape Shape(Vector3 p, Quaternion r, Vector3 s)
        {
            var b = MeshBounds;
            return Geo.Shape.Box(p + r * Vector3.Scale(b.center, s), r, Abs(Vector3.Scale(b.extents, s)));
        }
    }
    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> bodies = new();
        public Rigidbody() { bodies.Add(this); }
        Vector3 v, w, accel, dv, torque, dw; bool sleeping;
        public Vector3 linearVelocity { get => v; set { v = value; sleeping = false; } }
        public Vector3 angularVelocity { get => w; set { w = value; sleeping = false; } }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// Interpolation is only stored here and Step never reads it, while Unity uses it to smooth
        /// the rendered transform between physics steps.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        // The colliders' volume-weighted centre, as Unity's automatic centre of mass.
        public Vector3 worldCenterOfMass
        {
            get
            {
                Vector3 sum = default; float w = 0;
                foreach (var c in GetComponentsInChildren<Collider>()) if (!c.isTrigger && c.attachedRigidbody == this) { var b = c.bounds; float vol = b.size.x * b.size.y * b.size.z + 1e-6f; sum += b.center * vol; w += vol; }
                return w > 0 ? sum / w : transform.position;
            }
        }
        /// <summary>
        /// Writing position or rotation here moves the transform at once. In Unity the write moves
        /// the body, and the transform follows after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;
        public Vector3 GetPointVelocity(Vector3 worldPoint) => v + Vector3.Cross(w, worldPoint - worldCenterOfMass);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return; sleeping = false;
            switch (mode) { case ForceMode.Force: accel += force / mass; break; case ForceMode.Acceleration: accel += force; break; case ForceMode.Impulse: dv += force / mass; break; default: dv += force; break; }
        }
        public void AddTorque(Vector3 t, ForceMode mode)
        {
            if (isKinematic) return; sleeping = false;
            // Torque here changes angular velocity directly, Force acts like Acceleration and
            // Impulse like VelocityChange, with no division by mass or inertia. Unity scales Force
            // and Impulse torques by the body's inertia tensor.
            switch (mode) { case ForceMode.Force: case ForceMode.Acceleration: torque += t; break; default: dw += t; break; }
        }
        /// <summary>
        /// In this stub a body meets other colliders only by coming to rest on what lies below it,
        /// and no collision or trigger messages are sent. Unity resolves contacts in every
        /// direction and calls the OnCollision and OnTrigger methods.
        /// </summary>
        internal void Step(float dt)
        {
            if (isKinematic || sleeping) { accel = dv = torque = dw = Vector3.zero; return; }
            v += accel * dt + dv; if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + dt * linearDamping);
            w += torque * dt + dw; w *= 1f / (1f + dt * 0.05f); w = Vector3.ClampMagnitude(w, 7f);
            accel = dv = torque = dw = Vector3.zero;
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0; if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0; if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0; if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0; if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
            // A body stops on what is below it; there the ground's friction (Unity's default 0.6) brakes its sliding and turning.
            if (v.y <= 0 && Below(-v.y * dt, out float drop, out float r))
            {
                // The brake here never reads either collider's sharedMaterial or frictionCombine,
                // whereas Unity combines the two materials' friction values.
                float brake = 0.6f * Physics.gravity.magnitude * dt;
                v = Vector3.MoveTowards(new Vector3(v.x, 0, v.z), Vector3.zero, brake);
                w = Vector3.MoveTowards(w, Vector3.zero, brake / r);
                transform.position += Vector3.down * drop;
            }
            transform.position += v * dt;
            if (w.sqrMagnitude > 1e-12f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
            sleeping = 0.5f * (v.sqrMagnitude + w.sqrMagnitude) < 0.005f;
        }
        // Whether one of the body's colliders meets another below it within reach: how far it drops first, and the body's half width.
        bool Below(float reach, out float drop, out float r)
        {
            drop = reach; r = 0.05f; bool found = false;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled || c.attachedRigidbody != this) continue;
                var s = Geo.Of(c); var b = s.Aabb();
                r = MathF.Max(r, MathF.Max(b.extents.x, b.extents.z));
                int mask = 0;
                for (int l = 0; l < 32; l++) if (!Physics.GetIgnoreLayerCollision(c.gameObject.layer, l)) mask |= 1 << l;
                foreach (var o in Physics.Candidates(mask, QueryTriggerInteraction.Ignore))
                {
                    if (o.attachedRigidbody == this || Physics.GetIgnoreCollision(c, o)) continue;
                    var os = Geo.Of(o);
                    if (!Geo.Cast(s, Vector3.down, reach, os, out float t, out _, out _)) continue;
                    // Touching at the start counts only for what lies under the body, not beside it.
                    if (t <= 0 && os.Support(Vector3.up) > b.min.y + 0.02f) continue;
                    found = true; drop = MathF.Min(drop, MathF.Max(0, t));
                }
            }
            return found;
        }
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~4, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
        public static SimulationMode simulationMode { get; set; }
        public static bool queriesHitBackfaces { get; set; }
        static readonly HashSet<(int, int)> ignored = new();
        static readonly bool[,] layerIgnore = new bool[32, 32];
        internal static void Simulate(float step)
        {
            foreach (var rb in Rigidbody.bodies.ToArray())
            {
                if (rb.destroyed) { Rigidbody.bodies.Remove(rb); continue; }
                if (rb.gameObject != null && rb.gameObject.activeInHierarchy) rb.Step(step);
            }
        }
        /// <summary>
        /// This stub has an empty body because every query here reads the transforms afresh. In
        /// Unity the call pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
        static (int, int) Key(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { if (collider1 == null || collider2 == null) return; if (ignore) ignored.Add(Key(collider1, collider2)); else ignored.Remove(Key(collider1, collider2)); }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 != null && collider2 != null && ignored.Contains(Key(collider1, collider2));
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => layerIgnore[layer1 & 31, layer2 & 31];

        internal static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            // UseGlobal always counts triggers here, which matches Unity only while
            // Physics.queriesHitTriggers keeps its default of true; this stub has no such setting.
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal;
            Collider.live.RemoveAll(c => c.destroyed);
            foreach (var c in Collider.live.ToArray())
                if (!c.destroyed && c.enabled && (triggers || !c.isTrigger) && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0) yield return c;
        }
        static RaycastHit[] Sorted(IEnumerable<RaycastHit> h) => h.OrderBy(x => x.distance).ToArray();
        static int Fill<T>(T[] src, T[] results) { int n = Math.Min(src.Length, results.Length); Array.Copy(src, results, n); return n; }
        static bool First(RaycastHit[] all, out RaycastHit hit) { hit = all.Length > 0 ? all[0] : default; return all.Length > 0; }

        // Rays
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (direction.sqrMagnitude < 1e-12f) return Array.Empty<RaycastHit>();
            var d = direction.normalized; var l = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (Geo.Ray(Geo.Of(c), origin, d, 0, c is MeshCollider && queriesHitBackfaces, out float t, out var n) && t <= maxDistance)
                    l.Add(new RaycastHit { collider = c, distance = t, point = origin + d * t, normal = n });
            return Sorted(l);
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Sweeps: a start overlap is a hit at distance 0 with point zero and the normal against the sweep.
        static RaycastHit[] SweepAll(Geo.Shape s, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            if (direction.sqrMagnitude < 1e-12f) return Array.Empty<RaycastHit>();
            var d = direction.normalized; var l = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (Geo.Cast(s, d, maxDistance, Geo.Of(c), out float t, out var p, out var n))
                    l.Add(t <= 0 ? new RaycastHit { collider = c, distance = 0, point = Vector3.zero, normal = -d } : new RaycastHit { collider = c, distance = t, point = p, normal = n });
            return Sorted(l);
        }
        static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => SweepAll(Geo.Shape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(SweepAll(Geo.Shape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction), results);
        static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => SweepAll(Geo.Shape.Box(center, Q(orientation), Collider.Abs(halfExtents)), direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => BoxCastAll(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        static Quaternion Q(Quaternion q) => q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q;

        // Overlaps
        static Collider[] OverlapAll(Geo.Shape s, int layerMask, QueryTriggerInteraction q) => Candidates(layerMask, q).Where(c => Geo.Overlap(s, Geo.Of(c))).ToArray();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapAll(Geo.Shape.Sphere(position, radius), layerMask, queryTriggerInteraction);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapAll(Geo.Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapAll(Geo.Shape.Box(center, Q(orientation), Collider.Abs(halfExtents)), layerMask, queryTriggerInteraction);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
            => Geo.Penetration(Geo.Of(colliderA, positionA, rotationA), Geo.Of(colliderB, positionB, rotationB), out direction, out distance);
    }

    // World shapes: a core (point, segment or box) grown by a radius.
    internal static class Geo
    {
        internal struct Shape
        {
            public bool box; public Vector3 a, b, c, e; public Quaternion q; public float r;
            public static Shape Sphere(Vector3 p, float r) => new() { a = p, b = p, r = r, q = Quaternion.identity };
            public static Shape Capsule(Vector3 p0, Vector3 p1, float r) => new() { a = p0, b = p1, r = r, q = Quaternion.identity };
            public static Shape Box(Vector3 c, Quaternion q, Vector3 e) => new() { box = true, c = c, q = q, e = e };
            public static Shape CapsuleOf(Vector3 center, Quaternion rot, Vector3 s, int dir, float radius, float height)
            {
                dir = Mathf.Clamp(dir, 0, 2);
                float axisS = s[dir], radS = MathF.Max(s[(dir + 1) % 3], s[(dir + 2) % 3]);
                float r = radius * radS, half = MathF.Max(0, height * axisS * 0.5f - r);
                var ax = Vector3.zero; ax[dir] = 1; ax = rot * ax;
                return Capsule(center - ax * half, center + ax * half, r);
            }
            public Vector3 Local(Vector3 p) => Quaternion.Inverse(q) * (p - c);
            public Vector3 ClampBox(Vector3 p) { var l = Local(p); return c + q * new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z)); }
            public Bounds Aabb()
            {
                if (!box) { var bb = new Bounds(a, Vector3.one * 2 * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2 * r)); return bb; }
                Vector3 x = q * Vector3.right, y = q * Vector3.up, z = q * Vector3.forward;
                var ext = Collider.Abs(x) * e.x + Collider.Abs(y) * e.y + Collider.Abs(z) * e.z;
                return new Bounds(c, ext * 2);
            }
            public float Support(Vector3 n)
            {
                if (!box) return MathF.Max(Vector3.Dot(a, n), Vector3.Dot(b, n)) + r;
                return Vector3.Dot(c, n) + e.x * MathF.Abs(Vector3.Dot(q * Vector3.right, n)) + e.y * MathF.Abs(Vector3.Dot(q * Vector3.up, n)) + e.z * MathF.Abs(Vector3.Dot(q * Vector3.forward, n));
            }
            public Shape Moved(Vector3 d) { var s = this; s.a += d; s.b += d; s.c += d; return s; }
        }
        internal static Shape Of(Collider c) => Of(c, c.transform.position, c.transform.rotation);
        internal static Shape Of(Collider c, Vector3 pos, Quaternion rot) => c.Shape(pos, rot, c.transform.lossyScale);

        static Vector3 OnSeg(Vector3 a, Vector3 b, Vector3 p) { var d = b - a; float dd = Vector3.Dot(d, d); return dd < 1e-12f ? a : a + d * Mathf.Clamp01(Vector3.Dot(p - a, d) / dd); }
        static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2; float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a < 1e-12f && e < 1e-12f) { s = t = 0; }
            else if (a < 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); } else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t; return (c1 - c2).magnitude;
        }
        // Distance between cores; pa on x's core, pb on y's core.
        internal static float CoreDist(in Shape x, in Shape y, out Vector3 pa, out Vector3 pb)
        {
            if (!x.box && !y.box) return SegSeg(x.a, x.b, y.a, y.b, out pa, out pb);
            if (x.box && y.box)
            {
                pb = y.c; pa = x.c;
                for (int i = 0; i < 48; i++) { pa = x.ClampBox(pb); pb = y.ClampBox(pa); }
                return (pa - pb).magnitude;
            }
            if (!x.box) { float d = CoreDist(y, x, out pb, out pa); return d; }
            // box x, segment y: the distance to a convex set is convex along the segment.
            float lo = 0, hi = 1; var bx = x; var ya = y.a; var yb = y.b;
            Func<float, float> f = s => { var p = Vector3.LerpUnclamped(ya, yb, s); return (bx.ClampBox(p) - p).sqrMagnitude; };
            if ((y.b - y.a).sqrMagnitude > 1e-12f)
                for (int i = 0; i < 40; i++) { float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3; if (f(m1) < f(m2)) hi = m2; else lo = m1; }
            pb = Vector3.LerpUnclamped(y.a, y.b, (lo + hi) / 2); pa = x.ClampBox(pb);
            return (pa - pb).magnitude;
        }
        internal static bool Overlap(in Shape x, in Shape y) => CoreDist(x, y, out _, out _) <= x.r + y.r + 1e-5f;
        internal static Vector3 ClosestPoint(in Shape s, Vector3 p)
        {
            if (s.box) return s.ClampBox(p);
            var c = OnSeg(s.a, s.b, p); var d = p - c; float m = d.magnitude;
            return m <= s.r ? p : c + d / m * s.r;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r; t = 0;
            if (cc > 0 && b > 0) return false;
            float disc = b * b - cc; if (disc < 0) return false;
            t = -b - MathF.Sqrt(disc); return t >= 0;
        }
        static bool RayCapsule(Vector3 o, Vector3 n, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = Vector3.zero;
            if (RaySphere(o, n, a, r, out float ta) && ta < t) { t = ta; normal = (o + n * ta - a).normalized; }
            if (RaySphere(o, n, b, r, out float tb) && tb < t) { t = tb; normal = (o + n * tb - b).normalized; }
            var d = b - a; float dd = Vector3.Dot(d, d);
            if (dd > 1e-12f)
            {
                var m = o - a; float md = Vector3.Dot(m, d), nd = Vector3.Dot(n, d), mn = Vector3.Dot(m, n);
                float A = dd - nd * nd, C = dd * (Vector3.Dot(m, m) - r * r) - md * md, B = dd * mn - nd * md;
                if (MathF.Abs(A) > 1e-12f)
                {
                    float disc = B * B - A * C;
                    if (disc >= 0)
                    {
                        float tc = (-B - MathF.Sqrt(disc)) / A, s = md + tc * nd;
                        if (tc >= 0 && s >= 0 && s <= dd && tc < t) { t = tc; var p = o + n * tc; normal = (p - (a + d * (s / dd))).normalized; }
                    }
                }
            }
            return !float.IsPositiveInfinity(t);
        }
        // Ray against a box in its frame; exit = leave through the far side when the ray starts inside.
        static bool RayBox(Vector3 o, Vector3 d, Vector3 e, bool exit, out float t, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int ai = 0, ao = 0; float si = 0, so = 0; t = 0; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-12f) { if (o[i] < -e[i] || o[i] > e[i]) return false; continue; }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i], s1 = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s1 = 1; }
                if (t1 > tmin) { tmin = t1; ai = i; si = s1; }
                if (t2 < tmax) { tmax = t2; ao = i; so = -s1; }
            }
            if (tmax < tmin || tmax < 0) return false;
            if (tmin >= 0) { t = tmin; normal[ai] = si; return true; }
            if (!exit) return false;
            t = tmax; normal[ao] = -so; return true;
        }
        // First entry of a ray into shape s grown by R (a sphere of radius R swept along the ray).
        internal static bool Ray(in Shape s, Vector3 o, Vector3 d, float R, bool backfaces, out float t, out Vector3 normal)
        {
            if (!s.box) return RayCapsule(o, d, s.a, s.b, s.r + R, out t, out normal);
            Vector3 lo = s.Local(o), ld = Quaternion.Inverse(s.q) * d; Vector3 e = s.e; bool hit;
            if (R <= 0) hit = RayBox(lo, ld, e, backfaces, out t, out normal);
            else
            {
                t = float.PositiveInfinity; normal = Vector3.zero; hit = false;
                for (int i = 0; i < 3; i++)
                {
                    var ex = e; ex[i] += R;
                    if (RayBox(lo, ld, ex, false, out float ti, out var ni) && ti < t) { t = ti; normal = ni; hit = true; }
                    int j = (i + 1) % 3, k = (i + 2) % 3;
                    for (int sj = -1; sj <= 1; sj += 2) for (int sk = -1; sk <= 1; sk += 2)
                    {
                        Vector3 p0 = Vector3.zero; p0[j] = sj * e[j]; p0[k] = sk * e[k]; var p1 = p0; p0[i] = -e[i]; p1[i] = e[i];
                        if (RayCapsule(lo, ld, p0, p1, R, out float tc, out var nc) && tc < t) { t = tc; normal = nc; hit = true; }
                    }
                }
            }
            normal = s.q * normal; return hit;
        }
        // Sweep shape x along unit dir up to max against y. t <= 0: they overlap at the start.
        internal static bool Cast(in Shape x, Vector3 dir, float max, in Shape y, out float t, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero; t = 0;
            float d0 = CoreDist(x, y, out _, out _) - x.r - y.r;
            if (d0 <= 0) return true;
            if (!x.box && (x.b - x.a).sqrMagnitude < 1e-12f)
            {
                if (!Ray(y, x.a, dir, x.r, false, out t, out normal) || t > max) return false;
                point = x.a + dir * t - normal * x.r; return true;
            }
            for (int i = 0; i < 200; i++)
            {
                var m = x.Moved(dir * t);
                float gap = CoreDist(m, y, out var pa, out var pb) - x.r - y.r;
                if (gap <= 1e-4f)
                {
                    normal = (pa - pb).sqrMagnitude > 1e-12f ? (pa - pb).normalized : -dir;
                    point = pb + normal * y.r; return true;
                }
                t += gap; if (t > max) return false;
            }
            return false;
        }
        // Smallest move of x (direction, length) that ends its overlap with y.
        internal static bool Penetration(in Shape x, in Shape y, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0;
            float core = CoreDist(x, y, out var pa, out var pb), gap = core - x.r - y.r;
            if (gap >= 0) return false;
            if (core > 1e-4f) { direction = (pa - pb) / core; distance = -gap; return true; }
            var dirs = new List<Vector3>();
            foreach (var s in new[] { x, y }) if (s.box) { dirs.Add(s.q * Vector3.right); dirs.Add(s.q * Vector3.up); dirs.Add(s.q * Vector3.forward); }
            var cx = x.box ? x.c : (x.a + x.b) / 2; var cy = y.box ? y.c : (y.a + y.b) / 2;
            if ((cx - cy).sqrMagnitude > 1e-10f) dirs.Add((cx - cy).normalized);
            if (!x.box && !y.box) { var ax = Vector3.Cross(x.b - x.a, y.b - y.a); if (ax.sqrMagnitude > 1e-10f) dirs.Add(ax.normalized); }
            for (int i = 0; i < 64; i++) { float z = 1 - (i + 0.5f) / 32f, rr = MathF.Sqrt(MathF.Max(0, 1 - z * z)), ph = i * 2.39996323f; dirs.Add(new Vector3(rr * MathF.Cos(ph), z, rr * MathF.Sin(ph))); }
            float best = float.PositiveInfinity;
            foreach (var d0 in dirs)
                foreach (var n in new[] { d0, -d0 })
                {
                    float depth = y.Support(n) + x.Support(-n);
                    if (depth < best) { best = depth; direction = n; }
                }
            distance = MathF.Max(0, best); return distance > 0;
        }
    }
}
