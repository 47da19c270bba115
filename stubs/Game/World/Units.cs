// Stand-in for the game (PerfectRandom.Sulfur.Core.Units, .Units.AI): units, the player, enemies and their plain AI (written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CMF;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units.AI;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerfectRandom.Sulfur.Core.Units
{
    public enum UnitState { NULL, Alive, Dead }

    public interface IAttackReceiver { void ReceiveAttack(float damage, Unit from); }

    // What the game knows about a unit kind, and how it spawns one.
    public class UnitSO : ScriptableObject
    {
        public UnitId id;
        public GameObject prefab;
        public float maxHealth = 100f;

        public void SpawnUnitAsync(GameManager gm, Vector3 position, Quaternion rotation)
        {
            var go = Instantiate(prefab, position, rotation);
            go.name = prefab.name;
            go.SetActive(true);
            var unit = go.GetComponent<Unit>();
            unit.unitSO = this;
            unit.Spawn();
        }
    }

    // Anything with health: the player's body, enemies, breakable props.
    public class Unit : MonoBehaviour, IAttackReceiver
    {
        public UnitSO unitSO;
        public Unit owner;
        public Stats.Stats Stats = new Stats.Stats();
        public UnitState UnitState = UnitState.NULL;
        public Player PlayerScript;
        public Collider mainCollider;
        public Rigidbody Rigidbody;
        public bool isInvulnerable;
        public float eyeHeight = 1.6f;
        public Dictionary<EntityAttributes, Unit> statusApplySources = new Dictionary<EntityAttributes, Unit>();

        public bool isPlayer => PlayerScript != null;
        public bool IsAlive => UnitState == UnitState.Alive;
        public float normalizedHealth { get { float max = Stats.GetAttribute(EntityAttributes.Max_Health); return max > 0f ? GetCurrentHealth() / max : 0f; } }
        public Vector3 EyesPosition
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => PlayerScript != null && PlayerScript.cameraRoot != null ? PlayerScript.cameraRoot.position : transform.position + Vector3.up * eyeHeight;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetPositionToAimAt() => mainCollider != null ? mainCollider.bounds.center : transform.position + Vector3.up * eyeHeight * 0.6f;

        public float GetCurrentHealth() => Stats.GetStatus(EntityAttributes.Health);

        // The unit enters play: full health, alive, known to the game.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Spawn()
        {
            float max = unitSO != null ? unitSO.maxHealth : Mathf.Max(1f, Stats.GetAttribute(EntityAttributes.Max_Health));
            Stats.SetAttribute(EntityAttributes.Max_Health, max);
            Stats.SetStatus(EntityAttributes.Health, max, false);
            UnitState = UnitState.Alive;
            if (Rigidbody == null) Rigidbody = GetComponent<Rigidbody>();
            var ps = StaticInstance<ProjectileSystem>.Instance;
            if (ps != null) foreach (var c in GetComponentsInChildren<Collider>(true)) ps.RegisterUnitCollider(c, this);
            if (this is Npc npc)
            {
                var gm = StaticInstance<GameManager>.Instance;
                if (gm != null) { gm.npcs.Add(npc); gm.aliveNpcs.Add(npc); }
            }
        }

        public void TeleportTo(Vector3 position)
        {
            transform.position = position;
            if (Rigidbody != null) { Rigidbody.position = position; Rigidbody.linearVelocity = Vector3.zero; }
        }

        public void SetInvulnerable(bool on) => isInvulnerable = on;

        public void ReceiveAttack(float damage, Unit from) => TakeDamage(damage, from);

        public void TakeDamage(float damage, Unit from)
        {
            if (!IsAlive || isInvulnerable) return;
            float hp = GetCurrentHealth() - damage;
            Stats.SetStatus(EntityAttributes.Health, Mathf.Max(0f, hp));
            if (PlayerScript != null)
            {
                if (PlayerScript.hurtEffect != null) PlayerScript.hurtEffect.weight = 1f;
                if (FullscreenEffects.instance != null) FullscreenEffects.instance.hurtEffect.intensity = 1f;
            }
            if (hp <= 0f) Die();
        }

        public virtual void Die()
        {
            UnitState = UnitState.Dead;
            var gm = StaticInstance<GameManager>.Instance;
            if (this is Npc npc && gm != null) gm.aliveNpcs.Remove(npc);
        }

        public bool TryGetUnitThatAppliedStatus(EntityAttributes status, out Unit unit) =>
            statusApplySources.TryGetValue(status, out unit) && unit != null;

        public void RegisterAppliedStatus(EntityAttributes status, Unit by) => statusApplySources[status] = by;

        // A parry with the held weapon: its window open and the attack inside the cone the player faces.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryParryWithWeapon(Vector3 attackingPosition, MeleeParryTypes parryType, Unit attackingUnit)
        {
            var p = PlayerScript;
            if (p == null || p.equipmentManager == null || !(p.equipmentManager.CurrentHoldable is Weapon weapon) || !weapon.CanParry(parryType)) return false;
            Vector3 to = attackingPosition - transform.position;
            to.y = 0f;
            Vector3 facing = p.cameraControls.forward;
            facing.y = 0f;
            if (Vector3.Angle(facing, to) > weapon.ParryAngle * 0.5f) return false;
            weapon.currentParries--;
            return true;
        }
    }

    // The player: cameras, camera controller, weapons root, walker, equipment and body.
    public class Player : MonoBehaviour
    {
        public struct PickupNote
        {
            public ItemDefinition item;
            public int amount;
            public PickupNote(ItemDefinition item, int amount, bool stashed) { this.item = item; this.amount = amount; }
        }

        public Camera playerCamera, weaponCamera;
        public Transform cameraRoot, cameraControls, weaponsRoot, charmedTransform;
        public CameraController playerCamController;
        public ExtendedAdvancedWalkerController movement;
        public EquipmentManager equipmentManager;
        public Unit playerUnit;
        public CameraRecoil cameraRecoil;
        public GamepadRumble rumble;
        public Collider hitboxCollider;
        public DialogController dialogController;
        public Renderer[] playerVisuals = new Renderer[0];
        public Volume hurtEffect, lowHealthVignetteEffect;
        public Queue<PickupNote> recentlyAddedPickups = new Queue<PickupNote>();
        public bool isUsingLadder;


        // The hurt flash fades; the vignette follows low health.
        void Update()
        {
            if (hurtEffect != null) hurtEffect.weight = Mathf.MoveTowards(hurtEffect.weight, 0f, Time.deltaTime * 2f);
            if (lowHealthVignetteEffect != null && playerUnit != null)
                lowHealthVignetteEffect.weight = playerUnit.IsAlive && playerUnit.normalizedHealth < 0.3f ? 1f - playerUnit.normalizedHealth / 0.3f : 0f;
        }

        // Where the body looks: the camera's forward, flattened onto the ground when asked.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 DirectionLooking(bool flat)
        {
            Vector3 d = cameraControls.forward;
            if (!flat) return d;
            d.y = 0f;
            return d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.forward;
        }
    }

    // An enemy: its agent walks and attacks, its hitmesh takes the hits.
    public class Npc : Unit
    {
        public AiAgent AiAgent;
        public Collider hitmeshCollider;
        public bool IsPlayerFaction, IsProtectedNpc;

        public void ToggleBehaviourTree(bool on)
        {
            if (AiAgent != null) AiAgent.enabled = on;
        }

        public void ActivateBehaviour() => ToggleBehaviourTree(true);

        public override void Die()
        {
            base.Die();
            ToggleBehaviourTree(false);
            Destroy(gameObject, 2f);
        }
    }

    // A collider that passes its hits to the unit that owns it.
    public class Hitmesh : MonoBehaviour, IAttackReceiver
    {
        public Unit owner;
        public Unit GetParentOwner() => owner != null ? owner : GetComponentInParent<Unit>();
        public void ReceiveAttack(float damage, Unit from) { var u = GetParentOwner(); if (u != null) u.TakeDamage(damage, from); }
    }

    // A physics prop with health (a crate, a thrown grenade).
    public class Breakable : Unit
    {
        public bool TakeDamageOnCollision = true, explodes;
        public float fuse = 2.5f, explosionRadius = 4f, explosionDamage = 80f;
        float fuseAt;

        public override void Spawn()
        {
            base.Spawn();
            if (Rigidbody == null) Rigidbody = GetComponent<Rigidbody>();
            fuseAt = Time.time + fuse;
        }

        void Update()
        {
            if (explodes && IsAlive && Time.time >= fuseAt) Die();
        }

        public override void Die()
        {
            base.Die();
            if (explodes)
                foreach (var c in Physics.OverlapSphere(transform.position, explosionRadius, LayerMask.GetMask("Entities", "Player", "Breakable"), QueryTriggerInteraction.Collide))
                {
                    var u = c.GetComponentInParent<Unit>();
                    if (u != null && u != this && u.IsAlive) u.TakeDamage(explosionDamage, this);
                }
            Destroy(gameObject);
        }
    }

    // A car the player can sit in; its walker turns off meanwhile.
    public class DriveableCar : MonoBehaviour { }

    // The spawned units' bookkeeping.
    public class UnitManager : StaticInstance<UnitManager>
    {
        public void KillAllUnits()
        {
            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null) return;
            foreach (var n in gm.aliveNpcs.ToArray()) if (n != null) n.TakeDamage(float.MaxValue, null);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Units.AI
{
    // The agent's walker: its height and its velocity modifier (the dodge).
    public class NavAgent : MonoBehaviour
    {
        public float height = 1.8f, speed = 2.5f;
        public AIVelocityModifier velocityModifier;
        public bool isStopped;
    }

    // An enemy's plain behaviour: walk to the player, attack in reach, dodge a gun pointed at it.
    public class AiAgent : MonoBehaviour
    {
        public Npc Owner;
        public NavAgent navMeshAgent;
        public LayerMask hitboxMask;
        public bool targetIsPlayer, playerLooking;
        public float attackRange = 1.8f, attackDamage = 10f, attackEvery = 1.5f, lookRange = 25f;
        float nextAttack;

        public void TeleportTo(Vector3 position) { transform.position = position; StopOnCurrentPosition(); }

        public void StopOnCurrentPosition()
        {
            if (navMeshAgent == null) return;
            navMeshAgent.isStopped = true;
        }

        // Whether the player looks at this enemy: a ray from the player's eyes along the look hits one of its hitmeshes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPlayerLooking()
        {
            var p = StaticInstance<GameManager>.Instance?.PlayerScript;
            if (p == null || Owner == null) return false;
            Vector3 look = p.DirectionLooking(false);
            float reach = Mathf.Min(Vector3.Distance(p.cameraRoot.position, Owner.transform.position) + 0.5f, lookRange);
            if (Vector3.Angle(look, Owner.GetPositionToAimAt() - p.cameraRoot.position) > 45f) return false;
            foreach (var hit in Physics.RaycastAll(new Ray(p.cameraRoot.position, look), reach, hitboxMask, QueryTriggerInteraction.Collide))
            {
                var mesh = hit.collider != null ? hit.collider.GetComponent<Hitmesh>() : null;
                if (mesh != null && mesh.GetParentOwner() == Owner) return true;
            }
            return false;
        }

        void Update()
        {
            var gm = StaticInstance<GameManager>.Instance;
            var p = gm != null ? gm.PlayerScript : null;
            if (Physics.Raycast(transform.position + Vector3.up, Vector3.down, out RaycastHit ground, 3f, gm != null ? gm.geometryLayer.value : 1, QueryTriggerInteraction.Ignore))
                transform.position = new Vector3(transform.position.x, ground.point.y, transform.position.z);
            if (Owner == null || !Owner.IsAlive || p == null || gm.gameState != GameState.Playing) return;
            Vector3 to = p.transform.position - transform.position;
            to.y = 0f;
            targetIsPlayer = to.magnitude < 30f;
            if (!targetIsPlayer) return;
            playerLooking = IsPlayerLooking();
            if (to.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(to);
            Vector3 step = Vector3.zero;
            var mod = navMeshAgent != null ? navMeshAgent.velocityModifier : null;
            if (mod != null && mod.TryGetDodgeVelocity(this, out Vector3 dodge)) step = dodge;
            else if (to.magnitude > attackRange && navMeshAgent != null && !navMeshAgent.isStopped) step = to.normalized * navMeshAgent.speed;
            transform.position += step * Time.deltaTime;
            if (to.magnitude <= attackRange && Time.time >= nextAttack)
            {
                nextAttack = Time.time + attackEvery;
                if (p.playerUnit != null && !p.playerUnit.TryParryWithWeapon(Owner.GetPositionToAimAt(), MeleeParryTypes.Melee, Owner))
                    p.playerUnit.TakeDamage(attackDamage, Owner);
            }
        }
    }

    // Sidesteps when the player's aim line has stayed on the enemy for a while.
    public class AIVelocityModifier : MonoBehaviour
    {
        public bool canDodge = true, isDodging;
        public float sightTimer, timeUntilAimDodge = 0.6f, distanceToAimDodge = 1f, dodgeTimer, dodgeDuration = 0.4f, dodgeSpeed = 6f;
        Vector3 dodgeVelocity;

        public bool NpcBlockDodgeCriterias(Npc npc) => npc == null || !npc.IsAlive || npc.AiAgent == null || !npc.AiAgent.enabled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetDodgeVelocity(AiAgent agent, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            if (isDodging)
            {
                dodgeTimer -= Time.deltaTime;
                if (dodgeTimer <= 0f) isDodging = false;
                velocity = dodgeVelocity;
                return isDodging;
            }
            var p = StaticInstance<GameManager>.Instance?.PlayerScript;
            if (!canDodge || p == null || agent == null || NpcBlockDodgeCriterias(agent.Owner)) return false;
            Vector3 from = p.cameraControls.position, dir = p.cameraControls.forward;
            Vector3 centre = agent.transform.position + Vector3.up * (agent.navMeshAgent != null ? agent.navMeshAgent.height * 0.5f : 1f);
            float along = Vector3.Dot(centre - from, dir);
            bool inLine = along > 0f && Vector3.Distance(centre, from + dir * along) < distanceToAimDodge;
            sightTimer = inLine ? sightTimer + Time.deltaTime : 0f;
            if (sightTimer < timeUntilAimDodge) return false;
            sightTimer = 0f;
            isDodging = true;
            dodgeTimer = dodgeDuration;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            dodgeVelocity = side * (Random.value < 0.5f ? -dodgeSpeed : dodgeSpeed);
            velocity = dodgeVelocity;
            return true;
        }
    }
}
