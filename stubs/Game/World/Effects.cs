// Stand-in for the game (PerfectRandom.Sulfur.Core, .Effects, .Gameplay.Items, .DevTools): its render features, screen effects, casings, arms, amulet, pickups and dev tools (written from the plug-in's calls; not the game's code).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Effects;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Core.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PerfectRandom.Sulfur.Core
{
    // The game's own render pass: instanced trees, billboards, grass and sky, and the casings it draws itself.
    public class SulfurCustomRendering : ScriptableRendererFeature
    {
        public class InstancedSet
        {
            public int updates;
            public void Update() => updates++;
        }

        public class SkyboxRendering
        {
            public MeshRenderer[] renderers = new MeshRenderer[0], fadingOutRenderers = new MeshRenderer[0];
        }

        public class InstancingPass
        {
            public InstancedSet treeRendering = new InstancedSet(), billboardRendering = new InstancedSet(), tallGrassRendering = new InstancedSet();
            public SkyboxRendering skyboxRendering = new SkyboxRendering();
        }

        public static SulfurCustomRendering instance;
        public InstancingPass _instancingPass = new InstancingPass();
        public readonly List<BulletShellDrop> casings = new List<BulletShellDrop>();

        public override void Create() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            _instancingPass.treeRendering.Update();
            _instancingPass.billboardRendering.Update();
            _instancingPass.tallGrassRendering.Update();
            casings.RemoveAll(c => c == null);
        }

        // A casing is drawn by the pass from now on, at the weapon camera's scale.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCasingRenderers(BulletShellDrop shell)
        {
            if (shell == null) return;
            shell.transform.position = WeaponRendering.FOVAdjustedMuzzlePosition_DistanceCorrect(shell.transform.position, out float scale);
            shell.transform.localScale = shell.originalScale * scale;
            casings.Add(shell);
        }
    }

    // Blurs the screen around a raised scope.
    public class ScopeBlurringRendererFeature : ScriptableRendererFeature
    {
        public override void Create() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData) { }
    }

    // Full-screen overlays for the player's states; each effect can be muted.
    public class FullscreenEffects : ScriptableRendererFeature
    {
        public class EffectBase
        {
            public bool mute;
            public float intensity;
            public Material spriteMaterial;
        }

        public static FullscreenEffects instance;
        public EffectBase hurtEffect = new EffectBase(), lowHealthEffect = new EffectBase(), deathEffect = new EffectBase(), wetEffect = new EffectBase(),
            oilyEffect = new EffectBase(), frozenEffect = new EffectBase(), burningEffect = new EffectBase(), poisonEffect = new EffectBase(),
            electrocutedEffect = new EffectBase(), charmedEffect = new EffectBase(), soulHurtEffect = new EffectBase(), overlayColorEffect = new EffectBase();
        public EffectBase charmedEffectSettings => charmedEffect;

        public override void Create() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            var unit = StaticInstance<GameManager>.Instance?.PlayerUnit;
            hurtEffect.intensity = Mathf.MoveTowards(hurtEffect.intensity, 0f, Time.deltaTime * 2f);
            if (unit != null)
            {
                lowHealthEffect.intensity = unit.IsAlive && unit.normalizedHealth < 0.3f ? 1f : 0f;
                deathEffect.intensity = unit.UnitState == UnitState.Dead ? 1f : 0f;
                charmedEffect.intensity = unit.Stats.GetStatus(EntityAttributes.statusSlotFriendly) > 0f ? 1f : 0f;
            }
        }
    }

    // A line drawn as a curve through three points (a cable, an arm).
    public class BezierArm : MonoBehaviour
    {
        public LineRenderer lineRenderer;
        public Transform point1, point2, point3;
        public int segments = 12;

        public void UpdateArm()
        {
            if (lineRenderer == null || point1 == null || point2 == null || point3 == null) return;
            lineRenderer.positionCount = segments + 1;
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                Vector3 p = (1 - t) * (1 - t) * point1.position + 2 * (1 - t) * t * point2.position + t * t * point3.position;
                lineRenderer.SetPosition(i, lineRenderer.useWorldSpace ? p : lineRenderer.transform.InverseTransformPoint(p));
            }
        }

        void LateUpdate() => UpdateArm();
    }

    // A pickup lying in the world.
    public class Pickup : Interactable
    {
        public ItemDefinition ItemSO;
        public InventoryData data;
        public float activeFrom;

        public override void Interact(Player by) => StaticInstance<InteractionManager>.Instance?.ExecutePickup(this);
    }

    // The interactables near the player: the one looked at is used with the interact button.
    public class InteractionManager : StaticInstance<InteractionManager>
    {
        public List<Interactable> _activeInteractables = new List<Interactable>(), _allInteractables = new List<Interactable>();
        public List<Pickup> _movingPickups = new List<Pickup>();
        public bool _interactionListDirty;
        public float reach = 2.2f;

        public Pickup SpawnPickup(Vector3 position, bool fromPlayer, ItemDefinition item, InventoryData data, Transform parent, Unit droppedBy, float delay)
        {
            if (item == null || item is WeaponSO w && !w.usableByPlayer) return null;
            var go = GameLevel.Part("Pickup_" + item.name, parent, Vector3.zero, Vector3.one * 0.3f, LayerMask.NameToLayer("Interactable"), true);
            go.transform.position = position;
            go.GetComponent<Collider>().isTrigger = true;
            var p = go.AddComponent<Pickup>();
            p.ItemSO = item;
            p.data = data;
            p.activeFrom = Time.time + delay;
            _allInteractables.Add(p);
            _activeInteractables.Add(p);
            _interactionListDirty = true;
            return p;
        }

        public void RemovePickup(Pickup p)
        {
            _activeInteractables.Remove(p);
            _allInteractables.Remove(p);
            _movingPickups.Remove(p);
            _interactionListDirty = true;
            if (p != null) Destroy(p.gameObject);
        }

        // The pickup goes into the player's backpack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ExecutePickup(Pickup pickup)
        {
            var ui = StaticInstance<UIManager>.Instance;
            if (pickup == null || Time.time < pickup.activeFrom || ui == null || ui.PlayerBackpackGrid == null) return false;
            if (!ui.PlayerBackpackGrid.AddItem(pickup.ItemSO, true, true, pickup.data)) return false;
            RemovePickup(pickup);
            return true;
        }

        void Update()
        {
            var gm = StaticInstance<GameManager>.Instance;
            var p = gm != null ? gm.PlayerScript : null;
            if (p == null || gm.gameState != GameState.Playing || !gm.InputActions.OnFoot.Interact.WasPressedThisFrame()) return;
            _activeInteractables.RemoveAll(i => i == null);
            Interactable best = null;
            float bestAngle = 30f;
            foreach (var i in _activeInteractables)
            {
                Vector3 to = i.transform.position - p.cameraControls.position;
                float angle = Vector3.Angle(p.cameraControls.forward, to);
                if (to.magnitude <= reach && angle < bestAngle) { best = i; bestAngle = angle; }
            }
            if (best != null) best.Interact(p);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Effects
{
    // A spent casing: flies out, falls and fades.
    public class BulletShellDrop : MonoBehaviour
    {
        public Vector3 originalScale = Vector3.one, velocity;

        void Update()
        {
            velocity += Physics.gravity * Time.deltaTime;
            transform.position += velocity * Time.deltaTime;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.DevTools
{
    // The game's developer loadouts: named sets of items put into the paperdoll.
    public class DevToolsManager : StaticInstance<DevToolsManager>
    {
        public void EquipLoadout(string names)
        {
            var ui = StaticInstance<UIManager>.Instance;
            var em = StaticInstance<GameManager>.Instance?.EquipmentManager;
            if (ui == null || ui.InventoryUI == null || em == null) return;
            foreach (var n in names.Split(','))
            {
                var f = typeof(ItemIds).GetField(n.Trim());
                var def = f != null ? AssetAccess.GetAsset((ItemId)f.GetValue(null)) : null;
                if (def == null) continue;
                var slot = em.GetFreeSlotOfType(def.slotType);
                if (slot != InventorySlot.Unassigned) ui.InventoryUI.SpawnItemInSlot(def, slot, null);
                else ui.PlayerBackpackGrid.AddItem(def, true, true, null);
            }
        }
    }
}

namespace PerfectRandom.Sulfur.Gameplay.Items
{
    // The held amulet: raised to channel a return, refilled at shrines, shown in flashbacks.
    public class AmuletHelper : MonoBehaviour
    {
        public Animator animator;
        public NodeCanvas.DialogueTrees.DialogueTreeController dialog;
        public NodeCanvas.DialogueTrees.IDialogueActor dialogSpeaker;
        public bool dialogTriggered, channeling, looping;
        public int Charges;
        public float channelTime = 2f;
        public AudioSource loop;
        float channelAt;

        static EquipmentManager Em => StaticInstance<GameManager>.Instance?.EquipmentManager;
        static Stats Stats => StaticInstance<GameManager>.Instance?.PlayerUnit?.Stats;

        void OnEnable()
        {
            var s = Stats;
            Charges = s != null ? s.GetWorldResourceStash(WorldResources.Amulet) : Charges;
            if (animator != null) animator.SetBool("Raised", true);
        }

        // Held up: the fire button starts channeling a return when charged; once started it runs to the teleport.
        void Update()
        {
            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.gameState != GameState.Playing) return;
            var a = gm.InputActions.OnFoot;
            if (!channeling && a.Fire.WasPressedThisFrame() && Charges > 0) StartChanneling();
            if (channeling && Time.time - channelAt >= channelTime) DoneChanneling();
        }

        // The amulet speaks: its dialogue runs with the player in the dialogue state.
        public void TriggerDialog()
        {
            if (dialog == null) return;
            dialogTriggered = true;
            dialog.actor = dialogSpeaker;
            StaticInstance<GameManager>.Instance?.SetInDialog(true);
            dialog.StartDialogue();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartChanneling()
        {
            channeling = looping = true;
            channelAt = Time.time;
            if (loop != null) loop.Play();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopAmuletLoop()
        {
            channeling = looping = false;
            if (loop != null) loop.Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoneChanneling()
        {
            StopAmuletLoop();
            RemoveAllCharges();
            DoAmuletTeleport();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveAllCharges()
        {
            var s = Stats;
            if (s != null) s.ModifyWorldResource(AssetAccess.GetAsset(WorldResources.Amulet), -s.GetWorldResourceStash(WorldResources.Amulet), null);
            Charges = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoAmuletTeleport() => StaticInstance<GameManager>.Instance?.GoToChurchHub(LoadingMode.Fast);

        // A shrine refills the charges while the amulet is held up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseShrine()
        {
            var s = Stats;
            var res = AssetAccess.GetAsset(WorldResources.Amulet);
            if (s != null && res != null) s.ModifyWorldResource(res, 5 - s.GetWorldResourceStash(WorldResources.Amulet), null);
            Charges = s != null ? s.GetWorldResourceStash(WorldResources.Amulet) : 5;
            PlayRustle();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartFlashback()
        {
            var em = Em;
            if (em != null) { em.weaponSwitchingPrevented = true; em.SetWeaponRenderingDisabled(true); }
            var gm = StaticInstance<GameManager>.Instance;
            if (gm != null) gm.SetInDialog(true);
            RenderSettings.fog = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndFlashback()
        {
            var em = Em;
            if (em != null) { em.weaponSwitchingPrevented = false; em.SetWeaponRenderingDisabled(false); }
            var gm = StaticInstance<GameManager>.Instance;
            if (gm != null) gm.SetInDialog(false);
            RestoreFog();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestoreFog() => RenderSettings.fog = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayRustle() { if (animator != null) animator.SetTrigger("Rustle"); }

        // The amulet goes down: the hands go back to the last weapon.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PutDownAmulet()
        {
            StopAmuletLoop();
            if (animator != null) animator.SetBool("Raised", false);
            Unselect();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unselect()
        {
            var em = Em;
            if (em != null && em.IsAmuletSelected) em.SelectLastUsedWeapon();
        }
    }

    // A shrine: used, the game raises the amulet and refills it, and lowers it when the refill is over.
    public class Shrine : Interactable
    {
        public float refillTime = 3f;

        public override void Interact(Player by) => StartCoroutine(Refill(by.equipmentManager));

        IEnumerator Refill(EquipmentManager em)
        {
            em.ChangeWeapon(InventorySlot.Amulet);
            var helper = em.IsAmuletSelected ? em.CurrentHoldable.GetComponent<AmuletHelper>() : null;
            if (helper == null) yield break;
            helper.UseShrine();
            yield return new WaitForSeconds(refillTime);
            helper.PutDownAmulet();
        }
    }
}
