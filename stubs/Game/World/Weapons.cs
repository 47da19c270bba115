// Stand-in for the game (PerfectRandom.Sulfur.Core.Weapons): held items, guns, throwables, the equipment manager, recoil and rumble (written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Effects;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Weapons
{
    public enum WeaponSide { Left, Right }
    public enum WeaponState { Idle, Firing, Reloading }
    public enum HoldableWeightClass { Small, Medium, Large }
    public enum WeaponTypes
    {
        None, Melee, Special, Peacemaker1, Peacemaker2, Utility, Throwable, Pistol, Revolver, Smg, Shotgun, SniperRifle,
        LightMachineGun, AssaultRifle, GrenadeLauncher, ConversionKit, Explosive, CloseRange
    }
    [Flags] public enum MeleeParryTypes { None = 0, Melee = 1, Projectile = 2 }

    public struct CaliberKick { public CaliberTypes Caliber; public float KickPower; }

    // A held item: placed under the player's weapons root, offset by its aim pose.
    public class Holdable : MonoBehaviour
    {
        public Unit owner;
        public EquipmentManager equipmentManager;
        public InventoryItem inventoryItem;
        public bool bIsAimingDownSight, IsInspecting;
        public Vector3 weaponOffsetRotation, weaponOffsetADSRotation, overrideWeaponOffsetADSRotation;
        public Vector3 weaponOffsetPosition, weaponOffsetADSPosition = new Vector3(0f, 0.04f, -0.05f);
        public float inspectUntil;
        public Animator animatorRef;
        public Animator Animator => animatorRef;

        protected virtual void Update() => UpdatePose();

        // The aim pose: hip or sights, eased each frame.
        protected void UpdatePose()
        {
            Vector3 rot = bIsAimingDownSight ? (overrideWeaponOffsetADSRotation != Vector3.zero ? overrideWeaponOffsetADSRotation : weaponOffsetADSRotation) : weaponOffsetRotation;
            Vector3 pos = bIsAimingDownSight ? weaponOffsetADSPosition : weaponOffsetPosition;
            float k = Mathf.Clamp01(Time.deltaTime * 12f);
            transform.localPosition = Vector3.Lerp(transform.localPosition, pos, k);
            transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.Euler(rot), k);
            if (IsInspecting && Time.time > inspectUntil) IsInspecting = false;
        }
    }

    // A gun or blade: reads its trigger each frame, fires projectiles from its barrel, kicks the camera and rumbles the pad.
    public class Weapon : Holdable
    {
        public WeaponSO weaponDefinition;
        public Transform barrelTransform, ejectTransform, muzzleFlash;
        public Vector3 ejectDirection = Vector3.right;
        public Vector3 aimPosition, aimRotation, aimAtPosition, AimAtGeometryPosition;
        public float computedSpread, hitStopTimer, cooldownUntil, reloadUntil, recoilAmount = 2f;
        public bool bIsTriggerActive, bWasTriggerActive, isReloading, isBeamgun, firstTimeEquip, InAlternativeState;
        public int iAmmoCurrent, currentParries;
        public MeleeParryTypes activeParryTypes;
        public float ParryAngle = 120f, parryWindow = 0.4f, parryUntil;
        public ItemStats ItemStats = new ItemStats();

        public Transform BarrelTransform => barrelTransform;
        public Vector3 BarrelPosition => barrelTransform != null ? barrelTransform.position : transform.position;
        public int iAmmoMax => weaponDefinition != null ? weaponDefinition.iAmmoMax : 0;
        public bool IsMelee => weaponDefinition != null && weaponDefinition.IsMelee;
        public bool IsThrowable => weaponDefinition != null && weaponDefinition.IsThrowable;
        public bool IsFullAutoEnabled => weaponDefinition != null && weaponDefinition.baseAttributes.Exists(a => a.attribute == ItemAttributes.FULLY_AUTOMATIC && a.value > 0f);
        public bool bIsOnCooldown => Time.time < cooldownUntil;
        public bool AimingPossible => weaponDefinition != null && weaponDefinition.adsEnabled;
        public WorldResources usesResource => weaponDefinition != null ? weaponDefinition.usesResource : WorldResources.None;
        public Player PlayerOwner => owner != null ? owner.PlayerScript : null;

        public bool CanParry(MeleeParryTypes type) => currentParries > 0 && (activeParryTypes & type) != 0;
        public void SetCurrentAnimationType(WeaponState state) { }
        public void UpdateStats() => computedSpread = weaponDefinition != null ? weaponDefinition.spread * (bIsAimingDownSight ? 0.3f : 1f) : 0f;
        public int GetStoredAmmo() => owner != null && owner.Stats != null ? owner.Stats.GetWorldResource(usesResource) : 0;
        public void UpdateAmmo() => iAmmoCurrent = Mathf.Clamp(iAmmoCurrent, 0, Mathf.Max(iAmmoMax, iAmmoCurrent));

        protected override void Update()
        {
            if (owner == null) return;
            if (currentParries > 0 && Time.time >= parryUntil) currentParries = 0;
            UpdatePose();
            UpdateBarrelAndAim();
            if (hitStopTimer > 0f) hitStopTimer -= Time.deltaTime;
            if (isReloading && Time.time >= reloadUntil) FinishReload();
            HandleShootingUpdate();
        }

        // The aim from the player's camera: where it looks and what it looks at.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBarrelAndAim()
        {
            var p = PlayerOwner;
            if (p == null || p.playerCamera == null) return;
            Transform cam = p.playerCamera.transform;
            aimPosition = cam.position;
            aimRotation = cam.forward;
            var gm = StaticInstance<GameManager>.Instance;
            int mask = gm != null ? gm.geometryLayer.value | LayerMask.GetMask("Entities") : ~0;
            aimAtPosition = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 200f, mask, QueryTriggerInteraction.Ignore)
                ? hit.point : cam.position + cam.forward * 200f;
            AimAtGeometryPosition = aimAtPosition;
            UpdateStats();
        }

        // A press fires once; a held trigger keeps firing on a full-auto gun.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void HandleShootingUpdate()
        {
            bool press = bIsTriggerActive && !bWasTriggerActive;
            bool fire = press || bIsTriggerActive && IsFullAutoEnabled;
            if (fire && !bIsOnCooldown && !isReloading && hitStopTimer <= 0f && (IsMelee || iAmmoCurrent > 0))
            {
                SetToFireUpdateStatsAndSetBarrel();
                Shoot();
            }
            bWasTriggerActive = bIsTriggerActive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void SetToFireUpdateStatsAndSetBarrel()
        {
            SetCurrentAnimationType(WeaponState.Firing);
            UpdateStats();
        }

        // One shot: animation, start-of-shot effects, the projectiles, a casing, the kick and the rumble.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shoot()
        {
            PlayWeaponShootAnimation();
            SpawnOnStartShoot(0);
            if (IsMelee) DoDamageAroundYou();
            else
            {
                DispatchProjectile();
                iAmmoCurrent--;
                if (ejectTransform != null) EjectCasingAt(ejectTransform, ejectTransform.TransformDirection(ejectDirection), default, Vector3.zero);
            }
            float rpm = weaponDefinition != null && weaponDefinition.rpm > 0f ? weaponDefinition.rpm : 300f;
            cooldownUntil = Time.time + 60f / rpm;
            var p = PlayerOwner;
            if (p != null && p.cameraRecoil != null)
            {
                if (IsFullAutoEnabled) p.cameraRecoil.RecoilContinuous(recoilAmount);
                else p.cameraRecoil.Recoil(recoilAmount);
            }
            if (p != null && p.rumble != null && weaponDefinition != null) p.rumble.Vibrate(weaponDefinition.rumbleAttack, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayWeaponShootAnimation()
        {
            if (animatorRef != null) animatorRef.SetTrigger("Shoot");
            if (muzzleFlash != null) muzzleFlash.position = WeaponRendering.FOVAdjustedMuzzlePosition_DirectionalCorrect(BarrelPosition, out _);
        }

        // The shot's projectiles (pellets spread around the aim), or a railgun's ray.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DispatchProjectile()
        {
            var def = weaponDefinition;
            int pellets = def != null ? Mathf.Max(1, def.pelletCount) : 1;
            Vector3 from = BarrelPosition;
            // The aim assist pulls each shot's aim point toward an enemy near the aim line.
            var assist = StaticInstance<AimAssist>.Instance;
            Vector3 aimAt = assist != null ? assist.GetMagnetizedAimPoint(aimAtPosition, aimPosition, aimRotation) : aimAtPosition;
            Vector3 dir = (aimAt - from).sqrMagnitude > 1e-6f ? (aimAt - from).normalized : (barrelTransform != null ? barrelTransform.forward : transform.forward);
            var p = PlayerOwner;
            int ownerId = p != null && p.hitboxCollider != null ? p.hitboxCollider.GetInstanceID() : owner != null ? owner.GetInstanceID() : 0;
            float speed = def != null ? def.projectileSpeed : 200f;
            Vector3 inherit = owner != null && owner.Rigidbody != null && equipmentManager != null ? owner.Rigidbody.linearVelocity * equipmentManager.compensationModifier : Vector3.zero;
            for (int i = 0; i < pellets; i++)
            {
                Vector3 d = Quaternion.Euler(UnityEngine.Random.Range(-computedSpread, computedSpread), UnityEngine.Random.Range(-computedSpread, computedSpread), 0f) * dir;
                var ray = new ProjectileRay(from, d * speed + inherit, ownerId, pellets, def != null ? def.damage : 10f);
                ray.barrelLengthOffset = def != null ? def.barrelLength : 0.2f;
                if (def != null && def.isRailgun) StaticInstance<RailgunSystem>.Instance?.FireRailgun(ref ray);
                else StaticInstance<ProjectileSystem>.Instance?.StartProjectile(ref ray, null);
            }
        }

        // A blade's hit: the units in reach in front of the barrel take damage, and its parry window opens for a moment.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoDamageAroundYou()
        {
            currentParries = 1;
            activeParryTypes = MeleeParryTypes.Melee;
            parryUntil = Time.time + parryWindow;
            Vector3 at = BarrelPosition;
            float dmg = weaponDefinition != null ? weaponDefinition.damage : 10f;
            foreach (var c in Physics.OverlapSphere(at, weaponDefinition != null ? weaponDefinition.meleeRange : 1.5f, LayerMask.GetMask("Entities", "Breakable"), QueryTriggerInteraction.Collide))
            {
                var u = c.GetComponentInParent<Unit>();
                if (u != null && u != owner && u.IsAlive) u.TakeDamage(dmg, owner);
            }
        }

        // Effects that leave the barrel as the shot starts (a muzzle puff under the level's effects).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnOnStartShoot(int index)
        {
            var gm = StaticInstance<GameManager>.Instance;
            var fx = weaponDefinition != null && index < weaponDefinition.spawnOnStartShoot.Count ? weaponDefinition.spawnOnStartShoot[index] : null;
            if (fx == null) return;
            var go = Instantiate(fx, BarrelPosition, barrelTransform != null ? barrelTransform.rotation : transform.rotation, gm != null ? gm.effectRoot : null);
            go.SetActive(true);
            Destroy(go, 1f);
        }

        // A spent casing leaves the port; the game draws it through its casing pass.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectCasingAt(Transform ejectTransform, Vector3 ejectDirection, Quaternion ejectRotation, Vector3 positionOffset)
        {
            var gm = StaticInstance<GameManager>.Instance;
            var go = new GameObject("BulletShell");
            go.transform.SetParent(gm != null ? gm.effectRoot : null, false);
            go.transform.position = ejectTransform.position + positionOffset;
            go.transform.rotation = Quaternion.Dot(ejectRotation, ejectRotation) > 0f ? ejectRotation : ejectTransform.rotation;
            var shell = go.AddComponent<BulletShellDrop>();
            shell.originalScale = Vector3.one * 0.02f;
            go.transform.localScale = shell.originalScale;
            shell.velocity = ejectDirection.normalized * 2f;
            if (SulfurCustomRendering.instance != null) SulfurCustomRendering.instance.AddCasingRenderers(shell);
            Destroy(go, 2f);
        }

        public void StartReload()
        {
            if (isReloading || IsMelee || iAmmoCurrent >= iAmmoMax || GetStoredAmmo() <= 0) return;
            isReloading = true;
            reloadUntil = Time.time + (weaponDefinition != null ? weaponDefinition.reloadTime : 1f);
            SetCurrentAnimationType(WeaponState.Reloading);
        }

        protected virtual void FinishReload()
        {
            isReloading = false;
            int take = Mathf.Min(iAmmoMax - iAmmoCurrent, GetStoredAmmo());
            if (take > 0) owner.Stats.ModifyWorldResource(usesResource, -take);
            iAmmoCurrent += Mathf.Max(0, take);
            SetCurrentAnimationType(WeaponState.Idle);
        }
    }

    // Dual pistols: one barrel per side, fired alternately.
    public class StarAndWitness : Weapon
    {
        public Transform barrelLeft, barrelRight;
        public Transform[] barrelTransformOverrides = new Transform[0];
        public WeaponSide currentSide = WeaponSide.Right;

        public void SetBarrel(WeaponSide side)
        {
            currentSide = side;
            barrelTransform = side == WeaponSide.Left ? barrelLeft : barrelRight;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SetToFireUpdateStatsAndSetBarrel()
        {
            SetCurrentAnimationType(WeaponState.Firing);
            UpdateStats();
            SetBarrel(currentSide == WeaponSide.Left ? WeaponSide.Right : WeaponSide.Left);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void HandleShootingUpdate() => base.HandleShootingUpdate();
    }

    // A gun that throws out its spent clip as it reloads.
    public class Termite : Weapon
    {
        public GameObject clipPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TermiteEjectClip()
        {
            if (clipPrefab == null) return;
            var gm = StaticInstance<GameManager>.Instance;
            var clip = Instantiate(clipPrefab, BarrelPosition, transform.rotation, gm != null ? gm.effectRoot : null);
            clip.SetActive(true);
            Destroy(clip, 3f);
        }

        protected override void FinishReload()
        {
            TermiteEjectClip();
            base.FinishReload();
        }
    }

    // A thrown item: hold the trigger to charge, let go to throw; a body (a grenade) or a projectile (a knife).
    public class ThrowableWeapon : Weapon
    {
        public GameObject prefabToThrow;
        public Transform customVisuals;
        public float throwForce = 12f, throwTorque = 2f, throwMass = 0.3f, throwDirectionMod = 0.2f, throwDrag, throwForceAtInitiate;
        public bool throwStickToGeometry, isCharged, ignoreThrowing;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Update()
        {
            if (owner == null) return;
            UpdatePose();
            UpdateBarrelAndAim();
            if (ignoreThrowing) { if (!bIsTriggerActive) ignoreThrowing = false; bWasTriggerActive = bIsTriggerActive; return; }
            if (bIsTriggerActive && !bWasTriggerActive && !bIsOnCooldown && iAmmoCurrent > 0) ChargeThrow();
            else if (!bIsTriggerActive && bWasTriggerActive && isCharged) { InitiateThrow(); Throw(); }
            bWasTriggerActive = bIsTriggerActive;
        }

        public void ChargeThrow()
        {
            isCharged = true;
            if (animatorRef != null) animatorRef.SetBool("Charge", true);
        }

        public void InitiateThrow()
        {
            isCharged = false;
            throwForceAtInitiate = throwForce * (owner != null && owner.PlayerScript != null && owner.PlayerScript.movement != null && !owner.PlayerScript.movement.IsGrounded() ? 1.75f : 1f);
            if (animatorRef != null) animatorRef.SetBool("Charge", false);
        }

        // The throw itself: a body spawned and pushed, or a projectile started, from the barrel along the aim.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Throw()
        {
            Vector3 from = BarrelPosition;
            Vector3 dir = ((aimAtPosition - from).sqrMagnitude > 1e-6f ? (aimAtPosition - from).normalized : transform.forward) + Vector3.up * throwDirectionMod;
            var gm = StaticInstance<GameManager>.Instance;
            if (prefabToThrow != null)
            {
                var go = Instantiate(prefabToThrow, from, Quaternion.LookRotation(dir), gm != null ? gm.effectRoot : null);
                go.SetActive(true);
                var body = go.GetComponent<Breakable>();
                if (body != null) body.Spawn();
                var rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.AddForce(dir * throwForceAtInitiate, ForceMode.Impulse);
                    rb.AddTorque(transform.right * throwTorque, ForceMode.Impulse);
                }
            }
            else
            {
                var p = PlayerOwner;
                int ownerId = p != null && p.hitboxCollider != null ? p.hitboxCollider.GetInstanceID() : 0;
                var ray = new ProjectileRay(from, dir * (throwForceAtInitiate / Mathf.Max(0.0001f, throwMass)), ownerId, 1, weaponDefinition != null ? weaponDefinition.damage : 20f);
                ray.useGravity = true;
                var ps = StaticInstance<ProjectileSystem>.Instance;
                if (ps != null) ps.StartProjectile(ref ray, customVisuals);
            }
            iAmmoCurrent--;
            cooldownUntil = Time.time + 0.6f;
            if (iAmmoCurrent <= 0 && inventoryItem != null) inventoryItem.GetRemovedByExternalFactor("thrown");
        }
    }

    // The player's kick: what a shot lifts the view by, climbing at climbSpeed and settling over fullDecay.
    public class CameraRecoil : MonoBehaviour
    {
        public float climbSpeed = 20f, decaySpeed = 6f, fullDecay = 0.75f;
        public float toApply, applied, decayTimer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Recoil(float recoilAmount)
        {
            toApply += recoilAmount;
            decayTimer = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecoilContinuous(float recoilAmount)
        {
            toApply += recoilAmount * 0.5f;
            decayTimer = 0f;
        }

        void LateUpdate()
        {
            float step = Mathf.Min(toApply, climbSpeed * Time.deltaTime);
            toApply -= step;
            applied += step;
            decayTimer += Time.deltaTime;
            if (decayTimer > fullDecay * 0.25f) applied = Mathf.MoveTowards(applied, 0f, decaySpeed * Time.deltaTime * Mathf.Max(1f, applied));
            transform.localRotation = Quaternion.Euler(-applied, 0f, 0f);
        }
    }

    // The pad's motors: a rumble plays each side for its duration.
    public class GamepadRumble : MonoBehaviour
    {
        [Serializable] public struct RumbleData { public float amplitude, duration; }
        [Serializable] public struct RumbleStereoData { public RumbleData left, right; }

        public float lowUntil, highUntil, low, high;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Vibrate(RumbleStereoData data, float multiplier)
        {
            float now = Time.unscaledTime;
            if (data.left.amplitude > 0f) { low = data.left.amplitude * multiplier; lowUntil = now + data.left.duration; }
            if (data.right.amplitude > 0f) { high = data.right.amplitude * multiplier; highUntil = now + data.right.duration; }
            Apply();
        }

        void Update() => Apply();

        void Apply()
        {
            float now = Time.unscaledTime;
            var pad = UnityEngine.InputSystem.Gamepad.current;
            if (pad != null) pad.SetMotorSpeeds(now < lowUntil ? low : 0f, now < highUntil ? high : 0f);
        }
    }

    // Pulls the aim point toward an enemy near the aim line.
    public class AimAssist : StaticInstance<AimAssist>
    {
        public float coneDegrees = 3f, range = 50f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetMagnetizedAimPoint(Vector3 aimAtPosition, Vector3 from, Vector3 forward)
        {
            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null) return aimAtPosition;
            Vector3 best = aimAtPosition;
            float bestAngle = coneDegrees;
            foreach (var n in gm.aliveNpcs)
            {
                if (n == null) continue;
                Vector3 at = n.GetPositionToAimAt();
                float angle = Vector3.Angle(forward, at - from);
                if (angle < bestAngle && Vector3.Distance(from, at) < range) { bestAngle = angle; best = at; }
            }
            return best;
        }
    }

    // A scope or sight on a gun: its lens state from 0 (off) to 1 (sighted).
    public class WeaponAttachmentVisual : MonoBehaviour
    {
        public GameObject scopeLens;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetScopeState(float value)
        {
            if (scopeLens != null) scopeLens.SetActive(value > 0.5f);
        }
    }

    // The weapon camera draws with its own field of view; these carry a point drawn there to where the main camera sees it.
    public static class WeaponRendering
    {
        public static float WeaponFOV = 55f;

        static float Scale()
        {
            var p = StaticInstance<GameManager>.Instance?.PlayerScript;
            float main = p != null && p.playerCamera != null ? p.playerCamera.fieldOfView : 60f;
            return Mathf.Tan(WeaponFOV * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(main * 0.5f * Mathf.Deg2Rad);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 FOVAdjustedMuzzlePosition_DirectionalCorrect(Vector3 muzzlePos, out float scaleFactor)
        {
            scaleFactor = Scale();
            var p = StaticInstance<GameManager>.Instance?.PlayerScript;
            if (p == null || p.playerCamera == null) return muzzlePos;
            Transform cam = p.playerCamera.transform;
            Vector3 local = cam.InverseTransformPoint(muzzlePos);
            return cam.TransformPoint(new Vector3(local.x * scaleFactor, local.y * scaleFactor, local.z));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 FOVAdjustedMuzzlePosition_DistanceCorrect(Vector3 muzzlePos, out float scaleFactor)
        {
            scaleFactor = Scale();
            var p = StaticInstance<GameManager>.Instance?.PlayerScript;
            if (p == null || p.playerCamera == null) return muzzlePos;
            Vector3 eye = p.playerCamera.transform.position;
            return eye + (muzzlePos - eye) * scaleFactor;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Items
{
    // The game's weapon definition: an item with a held prefab and its firing numbers.
    public class WeaponSO : ItemDefinition
    {
        public WeaponTypes weaponType;
        public HoldableWeightClass weightClass = HoldableWeightClass.Medium;
        public CaliberTypes caliber;
        public WorldResources usesResource;
        public List<CaliberKick> kickPower = new List<CaliberKick>();
        public List<ItemDefinition> compatibleAttachments = new List<ItemDefinition>();
        public List<GameObject> spawnOnStartShoot = new List<GameObject>();
        public GamepadRumble.RumbleStereoData rumbleAttack;
        public GameObject parryEffectPrefab, alternativeParryEffectPrefab;
        public int iAmmoMax, pelletCount = 1;
        public float rpm = 300f, spread = 1f, damage = 10f, projectileSpeed = 120f, barrelLength = 0.2f, reloadTime = 1.2f, meleeRange = 1.6f;
        public List<AttributeValue> baseAttributes = new List<AttributeValue>();
        public bool adsEnabled = true, interuptSprintOnAds, isRailgun, startsEmpty, reloadWithButton = true, keepLoadingIfRoom, firesByTrigger = true, AllowedInGame = true;
        public bool IsMelee => weaponType == WeaponTypes.Melee;
        public bool IsThrowable => weaponType == WeaponTypes.Throwable;
    }
}

namespace PerfectRandom.Sulfur.Core
{
    // The player's equipment: the paperdoll's items, one of them instanced in the hands.
    public class EquipmentManager : MonoBehaviour
    {
        public Player player;
        public Holdable CurrentHoldable;
        public InventorySlot weaponCurrentSlot = InventorySlot.Unassigned, lastUsedSlot = InventorySlot.Unassigned;
        public Dictionary<InventoryItem, GameObject> instancedItems = new Dictionary<InventoryItem, GameObject>();
        public Camera weaponCamera;
        public bool weaponRenderingDisabled, weaponSwitchingPrevented, shootingPrevented, AimingInputHeld, IsAimingDownSight;
        public bool isToggleAimEnabled, isAimingToggled, meleePressed, isInMeleeCharge;
        bool firePressed;
        public float meleeInputCooldown, compensationModifier = 0.05f, targetFOV = 75f, baseFOV = 75f, adsZoom = 1.3f, idleTimer;

        public InventorySlot CurrentInventorySlot => weaponCurrentSlot;
        public bool IsAmuletSelected => weaponCurrentSlot == InventorySlot.Amulet;
        public GameObject AmuletHoldable => GetInstancedInventoryItem(GetItemAtSlot(InventorySlot.Amulet));
        public InventoryItem SelectedConsumable => CurrentHoldable != null && !(CurrentHoldable is Weapon) && !IsAmuletSelected ? GetItemAtSlot(weaponCurrentSlot) : null;

        static UI.Inventory.Paperdoll Paperdoll => StaticInstance<UIManager>.Instance != null ? StaticInstance<UIManager>.Instance.Paperdoll : null;

        public InventoryItem GetItemAtSlot(InventorySlot slot)
        {
            var pd = Paperdoll;
            var s = pd != null && slot != InventorySlot.Unassigned ? pd.GetSlot(slot) : null;
            return s != null ? s.itemInSlot : null;
        }

        public InventorySlot GetFreeSlotOfType(SlotType type)
        {
            var pd = Paperdoll;
            if (pd == null) return InventorySlot.Unassigned;
            foreach (var s in pd.slots)
                if (s != null && s.slotType == type && s.itemInSlot == null && !s.lockedSlot) return s.exactSlot;
            return InventorySlot.Unassigned;
        }

        // The item's held instance, made from its prefab the first time (kept inactive until drawn).
        public GameObject GetInstancedInventoryItem(InventoryItem item)
        {
            if (item == null || item.itemDefinition == null || item.itemDefinition.prefab == null || player == null) return null;
            if (instancedItems.TryGetValue(item, out var go) && go != null) return go;
            go = Instantiate(item.itemDefinition.prefab, player.weaponsRoot, false);
            go.name = item.itemDefinition.prefab.name;
            go.SetActive(false);
            foreach (var h in go.GetComponentsInChildren<Holdable>(true))
            {
                h.owner = player.playerUnit;
                h.equipmentManager = this;
                h.inventoryItem = item;
                if (h is Weapon w && !(w.weaponDefinition != null && w.weaponDefinition.startsEmpty)) w.iAmmoCurrent = w.iAmmoMax;
                if (h is ThrowableWeapon t) t.iAmmoCurrent = Mathf.Max(item.quantity, t.iAmmoMax);
            }
            instancedItems[item] = go;
            return go;
        }

        // Draws the slot's item (Unassigned puts the hands away); refused while switching is prevented or the slot is empty.
        public void ChangeWeapon(InventorySlot slot, bool instant = false, bool force = false)
        {
            if (weaponSwitchingPrevented && !force) return;
            GameObject next = null;
            if (slot != InventorySlot.Unassigned)
            {
                next = GetInstancedInventoryItem(GetItemAtSlot(slot));
                if (next == null) return;
            }
            if (CurrentHoldable != null && CurrentHoldable.gameObject != next)
            {
                if (CurrentHoldable is Weapon w) w.bIsTriggerActive = false;
                CurrentHoldable.bIsAimingDownSight = false;
                CurrentHoldable.gameObject.SetActive(false);
            }
            if (weaponCurrentSlot != slot && weaponCurrentSlot != InventorySlot.Unassigned && weaponCurrentSlot != InventorySlot.Amulet) lastUsedSlot = weaponCurrentSlot;
            weaponCurrentSlot = slot;
            CurrentHoldable = next != null ? next.GetComponent<Holdable>() : null;
            IsAimingDownSight = AimingInputHeld = false;
            targetFOV = baseFOV;
            if (next != null)
            {
                next.transform.SetParent(player.weaponsRoot, false);
                next.transform.localPosition = Vector3.zero;
                next.transform.localRotation = Quaternion.identity;
                next.SetActive(true);
            }
        }

        public void EquipFirst()
        {
            foreach (InventorySlot s in new[] { InventorySlot.Weapon1, InventorySlot.Weapon2, InventorySlot.MeleeWeapon })
                if (GetItemAtSlot(s) != null) { ChangeWeapon(s, true, true); return; }
        }

        public void SelectLastUsedWeapon()
        {
            var to = lastUsedSlot != InventorySlot.Unassigned && GetItemAtSlot(lastUsedSlot) != null ? lastUsedSlot
                : GetItemAtSlot(InventorySlot.Weapon1) != null ? InventorySlot.Weapon1 : InventorySlot.Weapon2;
            ChangeWeapon(to);
        }

        // The item leaves the hands and loses its instance.
        public void RemoveUsableFromHands(InventoryItem item)
        {
            if (item == null || !instancedItems.TryGetValue(item, out var go)) return;
            if (CurrentHoldable != null && CurrentHoldable.gameObject == go) ChangeWeapon(InventorySlot.Unassigned, true, true);
            instancedItems.Remove(item);
            if (go != null) Destroy(go);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetWeaponRenderingDisabled(bool disabled)
        {
            weaponRenderingDisabled = disabled;
            if (weaponCamera != null) weaponCamera.enabled = !disabled;
        }

        public void PullTrigger() { if (CurrentHoldable is Weapon w && !shootingPrevented) w.bIsTriggerActive = true; }
        public void ReleaseTrigger() { if (CurrentHoldable is Weapon w) w.bIsTriggerActive = false; }
        public void Reload() { if (CurrentHoldable is Weapon w) w.StartReload(); }
        public void ResetIdleTimer() => idleTimer = 0f;

        public void InspectWeapon()
        {
            if (CurrentHoldable == null) return;
            CurrentHoldable.IsInspecting = true;
            CurrentHoldable.inspectUntil = Time.time + 2f;
        }

        public void ChargeBasicMelee()
        {
            if (Time.time < meleeInputCooldown) return;
            meleePressed = isInMeleeCharge = true;
        }

        void ReleaseMelee()
        {
            if (!isInMeleeCharge) return;
            meleePressed = isInMeleeCharge = false;
            meleeInputCooldown = Time.time + 0.5f;
            var blade = GetInstancedInventoryItem(GetItemAtSlot(InventorySlot.MeleeWeapon));
            var w = blade != null ? blade.GetComponent<Weapon>() : CurrentHoldable as Weapon;
            if (w != null) w.DoDamageAroundYou();
        }

        public void ActivateADS()
        {
            AimingInputHeld = true;
            SightWeapon();
        }

        public void DeactivateADS()
        {
            AimingInputHeld = false;
            UnsightWeapon(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SightWeapon()
        {
            if (!(CurrentHoldable is Weapon w) || !w.AimingPossible) return;
            IsAimingDownSight = w.bIsAimingDownSight = true;
            targetFOV = baseFOV / adsZoom;
            foreach (var scope in w.GetComponentsInChildren<WeaponAttachmentVisual>()) scope.SetScopeState(1f);
        }

        public void UnsightWeapon(bool instant)
        {
            IsAimingDownSight = false;
            targetFOV = baseFOV;
            if (CurrentHoldable == null) return;
            CurrentHoldable.bIsAimingDownSight = false;
            foreach (var scope in CurrentHoldable.GetComponentsInChildren<WeaponAttachmentVisual>()) scope.SetScopeState(0f);
        }

        // The aim button: held (or toggled) aims down the sights.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleAimInput(bool holdingMeleeAction)
        {
            var a = StaticInstance<GameManager>.Instance?.InputActions;
            if (a == null) return;
            bool down = a.OnFoot.Aim.IsPressed() && !holdingMeleeAction;
            if (isToggleAimEnabled)
            {
                if (a.OnFoot.Aim.WasPressedThisFrame()) isAimingToggled = !isAimingToggled;
                down = isAimingToggled && !holdingMeleeAction;
            }
            if (down && !AimingInputHeld) ActivateADS();
            else if (!down && AimingInputHeld) DeactivateADS();
        }

        // The held item follows the paperdoll; the player's buttons work the hands.
        void Update()
        {
            idleTimer += Time.deltaTime;
            if (weaponCurrentSlot != InventorySlot.Unassigned)
            {
                var item = GetItemAtSlot(weaponCurrentSlot);
                var held = CurrentHoldable != null ? CurrentHoldable.inventoryItem : null;
                if (item == null) ChangeWeapon(InventorySlot.Unassigned, true, true);
                else if (item != held) ChangeWeapon(weaponCurrentSlot, true, true);
            }
            if (player != null && player.playerCamera != null)
                player.playerCamera.fieldOfView = Mathf.MoveTowards(player.playerCamera.fieldOfView, targetFOV, 120f * Time.deltaTime);
            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.gameState != GameState.Playing || gm.InputActions == null) return;
            var a = gm.InputActions.OnFoot;
            if (a.Fire.WasPressedThisFrame()) PullTrigger();
            else if (firePressed && !a.Fire.IsPressed()) ReleaseTrigger();
            firePressed = a.Fire.IsPressed();
            if (a.MeleeFire.WasPressedThisFrame()) ChargeBasicMelee();
            if (meleePressed && !a.MeleeFire.IsPressed()) ReleaseMelee();
            HandleAimInput(meleePressed);
            if (a.Reload.WasPressedThisFrame()) Reload();
            if (a.SelectAmulet.WasPressedThisFrame()) { if (IsAmuletSelected) SelectLastUsedWeapon(); else ChangeWeapon(InventorySlot.Amulet); }
            if (a.LastUsedSlot.WasPressedThisFrame()) SelectLastUsedWeapon();
            if (a.NextSlot.WasPressedThisFrame()) Cycle(1);
            if (a.PreviousSlot.WasPressedThisFrame()) Cycle(-1);
        }

        static readonly InventorySlot[] Cycled = { InventorySlot.Weapon1, InventorySlot.Weapon2, InventorySlot.Gadget1, InventorySlot.Gadget2, InventorySlot.Gadget3 };

        void Cycle(int step)
        {
            int at = Array.IndexOf(Cycled, weaponCurrentSlot);
            for (int i = 1; i <= Cycled.Length; i++)
            {
                var s = Cycled[((at < 0 ? 0 : at) + step * i + Cycled.Length * 2) % Cycled.Length];
                if (GetItemAtSlot(s) != null) { ChangeWeapon(s); return; }
            }
        }
    }
}
