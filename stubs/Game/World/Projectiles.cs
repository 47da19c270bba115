// Stand-in for the game (PerfectRandom.Sulfur.Core): its projectile and railgun systems and impact effects (written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Units;
using Unity.Mathematics;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    // A fixed-slot store the systems index by a short (their native lists in the game).
    public class SlotList<T> where T : struct
    {
        readonly List<T> items = new List<T>();
        /// <summary>
        /// IsCreated is fixed at true in this stub, whereas a Unity native list reports false until
        /// it has been allocated and again after it is disposed.
        /// </summary>
        public bool IsCreated => true;
        public int Length => items.Count;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public int Add(T v) { items.Add(v); return items.Count - 1; }
    }

    // Instance id -> value, as the systems look colliders up.
    public class IdMap<T>
    {
        readonly Dictionary<int, T> map = new Dictionary<int, T>();
        /// <summary>
        /// IsCreated is always true in this stub, whereas a Unity native hash map reports false
        /// before allocation and after disposal.
        /// </summary>
        public bool IsCreated => true;
        public bool ContainsKey(int id) => map.ContainsKey(id);
        public bool TryGetValue(int id, out T value) => map.TryGetValue(id, out value);
        /// <summary>
        /// Add overwrites the value for an id that is already present in this stub, whereas a Unity
        /// native hash map's Add throws on a duplicate key and leaves the map unchanged.
        /// </summary>
        public void Add(int id, T value) => map[id] = value;
    }

    // One flying shot.
    public struct ProjectileRay
    {
        public static float3 GRAVITY = new float3(0f, -9.81f, 0f);
        public float3 velocity, position, lastPosition, previousLastTrailPosition, barrelPosition, shotOrLastBounceFrom;
        public float3[] positions;
        public float barrelLengthOffset, radius, extraHitRadius, damage, dyingStartTime, startTime;
        public int ownerInstID, pelletCount;
        public bool SphereBullet, useGravity, active;

        public ProjectileRay(Vector3 from, Vector3 velocity, int ownerInstID, int pelletCount, float damage)
        {
            this.velocity = velocity;
            position = lastPosition = previousLastTrailPosition = barrelPosition = shotOrLastBounceFrom = from;
            positions = new float3[] { from, from };
            this.ownerInstID = ownerInstID;
            this.pelletCount = pelletCount;
            this.damage = damage;
            barrelLengthOffset = radius = extraHitRadius = dyingStartTime = startTime = 0f;
            SphereBullet = useGravity = false;
            active = true;
        }
    }

    // Moves the shots each frame, tests them against the world and hurts what they hit.
    public class ProjectileSystem : StaticInstance<ProjectileSystem>
    {
        public struct ID { public short index; }

        public SlotList<ProjectileRay> _projectiles = new SlotList<ProjectileRay>();
        public List<Transform> _customVisuals = new List<Transform>();
        public List<short> _customVisualMappings = new List<short>();
        public IdMap<Unit> instIDToUnitData = new IdMap<Unit>();
        public LayerMask collisionLayers;
        public float lifetime = 5f;

        protected override void Awake()
        {
            base.Awake();
            collisionLayers = LayerMask.GetMask("Default", "Player", "Entities", "StaticDoodad", "Breakable");
        }

        public void RegisterUnitCollider(Collider c, Unit unit) { if (c != null) instIDToUnitData.Add(c.GetInstanceID(), unit); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ID StartProjectile(ref ProjectileRay projState, Transform customVisual)
        {
            projState.startTime = Time.time;
            projState.active = true;
            var id = new ID { index = (short)_projectiles.Add(projState) };
            if (customVisual != null)
            {
                var gm = StaticInstance<GameManager>.Instance;
                var v = Instantiate(customVisual.gameObject, (Vector3)projState.position, Quaternion.LookRotation((Vector3)projState.velocity), gm != null ? gm.effectRoot : null);
                v.SetActive(true);
                _customVisuals.Add(v.transform);
                _customVisualMappings.Add(id.index);
            }
            return id;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeactivateProjectile(ID id)
        {
            var p = _projectiles[id.index];
            if (!p.active) return;
            p.active = false;
            p.dyingStartTime = Time.time;
            p.velocity = float3.zero;
            _projectiles[id.index] = p;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            float dt = Time.deltaTime;
            for (int i = 0; i < _projectiles.Length; i++)
            {
                var p = _projectiles[i];
                if (!p.active) continue;
                var id = new ID { index = (short)i };
                if (Time.time - p.startTime > lifetime) { DeactivateProjectile(id); continue; }
                Vector3 v = p.velocity;
                if (p.useGravity) v += (Vector3)ProjectileRay.GRAVITY * dt;
                Vector3 from = p.position;
                bool first = p.lastPosition.Equals(p.barrelPosition) && p.position.Equals(p.barrelPosition);
                if (first && v.sqrMagnitude > 0f) from -= v.normalized * p.barrelLengthOffset * 0.5f;
                Vector3 to = (Vector3)p.position + v * dt;
                p.previousLastTrailPosition = p.lastPosition;
                p.lastPosition = p.position;
                p.position = to;
                p.velocity = v;
                _projectiles[i] = p;
                if (Hit(from, to, p, out RaycastHit hit))
                {
                    p.position = hit.point;
                    _projectiles[i] = p;
                    Damage(hit.collider, p);
                    ProjectileUtilities.TryPlayProjectileImpactMaterialEffect(hit.point, hit.normal, hit.collider);
                    DeactivateProjectile(id);
                }
            }
            for (int k = 0; k < _customVisuals.Count; k++)
            {
                var t = _customVisuals[k];
                if (t == null) continue;
                var p = _projectiles[_customVisualMappings[k]];
                t.position = p.position;
                if (p.active && ((Vector3)p.velocity).sqrMagnitude > 1e-8f) t.localRotation = Quaternion.LookRotation((Vector3)p.velocity);
            }
        }

        // The nearest hit along the step that is not the shooter's own.
        public bool Hit(Vector3 from, Vector3 to, ProjectileRay p, out RaycastHit best)
        {
            best = default;
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 1e-6f) return false;
            instIDToUnitData.TryGetValue(p.ownerInstID, out Unit owner);
            bool found = false;
            foreach (var h in Physics.RaycastAll(from, d / len, len, collisionLayers, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.GetInstanceID() == p.ownerInstID) continue;
                if (owner != null && h.collider.GetComponentInParent<Unit>() == owner) continue;
                if (!found || h.distance < best.distance) { best = h; found = true; }
            }
            return found;
        }

        public static void Damage(Collider c, ProjectileRay p)
        {
            var r = c.GetComponent<IAttackReceiver>() ?? c.GetComponentInParent<IAttackReceiver>();
            if (r == null) return;
            var ps = Instance;
            Unit owner = null;
            if (ps != null) ps.instIDToUnitData.TryGetValue(p.ownerInstID, out owner);
            r.ReceiveAttack(p.damage, owner);
        }
    }

    // A railgun's shot: one straight ray through the world at once.
    public class RailgunSystem : StaticInstance<RailgunSystem>
    {
        public LayerMask collisionLayers;
        public float range = 200f;

        protected override void Awake()
        {
            base.Awake();
            collisionLayers = LayerMask.GetMask("Default", "Entities", "StaticDoodad", "Breakable");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireRailgun(ref ProjectileRay projState)
        {
            Vector3 from = projState.position, dir = ((Vector3)projState.velocity).normalized;
            var ps = StaticInstance<ProjectileSystem>.Instance;
            if (ps != null && ps.Hit(from, from + dir * range, projState, out RaycastHit hit))
            {
                ProjectileSystem.Damage(hit.collider, projState);
                ProjectileUtilities.TryPlayProjectileImpactMaterialEffect(hit.point, hit.normal, hit.collider);
                projState.position = hit.point;
            }
            else projState.position = from + dir * range;
        }
    }

    public static class ProjectileUtilities
    {
        // A puff at the impact, unless the surface swallows shots (water).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryPlayProjectileImpactMaterialEffect(Vector3 position, Vector3 normal, Collider collider)
        {
            if (collider == null) return false;
            var lods = StaticInstance<DistanceLODManager>.Instance;
            var assets = StaticInstance<AsyncAssetLoading>.Instance;
            if (lods != null && assets != null && lods.collisionLookup.TryGetValue(collider.GetInstanceID(), out int slot) && slot == assets.waterPhysicMaterialIndex) return false;
            var gm = StaticInstance<GameManager>.Instance;
            var fx = new GameObject("ImpactEffect");
            fx.transform.SetParent(gm != null ? gm.effectRoot : null, false);
            fx.transform.SetPositionAndRotation(position, normal.sqrMagnitude > 0f ? Quaternion.LookRotation(normal) : Quaternion.identity);
            Object.Destroy(fx, 1f);
            return true;
        }
    }

    // Which surface each collider is (by physic material slot), for impacts and pass-through.
    public class DistanceLODManager : StaticInstance<DistanceLODManager>
    {
        public IdMap<int> collisionLookup = new IdMap<int>();
        public void Register(Collider c, int materialIndex) { if (c != null) collisionLookup.Add(c.GetInstanceID(), materialIndex); }
    }
}
