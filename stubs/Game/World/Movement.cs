// Stand-in for the asset-store character controller the game carries (CMF) and the game's walker and ladders (written from the plug-in's calls; not CMF's or the game's code).
using System.Collections;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CMF
{
    // Casts down from the body to find the ground.
    public class Sensor
    {
        public enum CastType { Raycast, RaycastArray, Spherecast }
        public Transform tr;
        public Vector3 origin;
        public float castLength = 1f, sphereCastRadius = 0.2f;
        public LayerMask layermask = ~0;
        public CastType castType = CastType.Raycast;
        public Vector3[] raycastArrayStartPositions = new Vector3[0];
        public Collider[] ignoreColliders = new Collider[0];
        bool hasHit;
        RaycastHit hit;

        public Sensor(Transform t) { tr = t; }

        public void Cast()
        {
            Vector3 start = tr.TransformPoint(origin), down = -tr.up;
            hasHit = false;
            float best = float.MaxValue;
            // Cast type, sphere radius and start-position array are ignored here: every cast is
            // one straight ray that keeps the nearest hit not on an ignored collider. CMF instead
            // runs a sphere cast or an array of rays for those cast types.
            foreach (var h in Physics.RaycastAll(start, down, castLength, layermask, QueryTriggerInteraction.Ignore))
            {
                if (h.distance >= best || System.Array.IndexOf(ignoreColliders, h.collider) >= 0) continue;
                best = h.distance;
                hit = h;
                hasHit = true;
            }
        }

        public bool HasDetectedHit() => hasHit;
        public Vector3 GetPosition() => hit.point;
        public Vector3 GetNormal() => hasHit ? hit.normal : Vector3.up;
        public Collider GetCollider() => hasHit ? hit.collider : null;
        public float GetDistance() => hasHit ? hit.distance : float.MaxValue;
    }

    // Keeps the body on the ground: the sensor finds it, the velocity is bent to stay at step height above it.
    public class Mover : MonoBehaviour
    {
        public Sensor sensor;
        public Sensor.CastType sensorType = Sensor.CastType.Raycast;
        public float stepHeightRatio = 0.25f, colliderHeight = 1.8f, colliderThickness = 0.7f;
        public Rigidbody rig;
        public CapsuleCollider col;
        bool grounded;
        Vector3 adjust;

        void Awake() => Setup();

        public void Setup()
        {
            rig = GetComponent<Rigidbody>();
            col = GetComponent<CapsuleCollider>();
            if (col != null)
            {
                col.height = colliderHeight * (1f - stepHeightRatio);
                col.radius = colliderThickness * 0.5f;
                col.center = new Vector3(0f, colliderHeight * stepHeightRatio + col.height * 0.5f, 0f);
            }
            sensor ??= new Sensor(transform);
            sensor.castType = sensorType;
            sensor.origin = new Vector3(0f, colliderHeight * 0.5f, 0f);
            sensor.castLength = colliderHeight * 0.5f + colliderHeight * stepHeightRatio * 1.5f;
            sensor.ignoreColliders = GetComponentsInChildren<Collider>(true);
            // Here the sensor skips a fixed list of named layers. CMF's mover builds this mask
            // from the layers that the body's own layer collides with in the physics settings.
            sensor.layermask = ~LayerMask.GetMask("Player", "Weapons", "UI", "Ignore Raycast");
        }

        public void CheckForGround()
        {
            sensor.Cast();
            grounded = sensor.HasDetectedHit() && sensor.GetDistance() <= colliderHeight * 0.5f + colliderHeight * stepHeightRatio * 1.01f;
            adjust = grounded ? Vector3.up * (colliderHeight * 0.5f - sensor.GetDistance()) / Time.fixedDeltaTime : Vector3.zero;
        }

        public void SetVelocity(Vector3 v) => rig.linearVelocity = v + adjust;
        public bool IsGrounded() => grounded;
        public Vector3 GetGroundPoint() => sensor.GetPosition();
        public Vector3 GetGroundNormal() => sensor.GetNormal();
        public Collider GetGroundCollider() => sensor.GetCollider();
    }

    public abstract class Controller : MonoBehaviour
    {
        public abstract Vector3 GetVelocity();
        public abstract bool IsGrounded();
    }

    // Walks with the move input relative to the camera's yaw, jumps, falls with gravity.
    public class AdvancedWalkerController : Controller
    {
        public Transform cameraTransform;
        public float movementSpeed = 5f, jumpSpeed = 5f, gravity = 20f, slopeLimit = 60f;
        protected Mover mover;
        protected Vector3 momentum, savedVelocity;
        protected bool jumpPressed;

        protected virtual void Awake() => mover = GetComponent<Mover>();

        /// <summary>
        /// This stub gives no move or jump input, so the base walker never moves by itself. CMF's
        /// walker reads these from its character input component.
        /// </summary>
        protected virtual Vector2 ReadMove() => Vector2.zero;
        protected virtual bool ReadJump() => false;

        /// <summary>
        /// Here there is no sliding, and slopeLimit is never read. CMF's walker runs a state
        /// machine that, among other things, slides the body down ground steeper than its slope
        /// limit.
        /// </summary>
        protected virtual void FixedUpdate()
        {
            mover.CheckForGround();
            Vector2 input = ReadMove();
            Vector3 fwd = cameraTransform != null ? Vector3.ProjectOnPlane(cameraTransform.forward, Vector3.up).normalized : transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 move = Vector3.ClampMagnitude(fwd * input.y + right * input.x, 1f) * movementSpeed;
            if (mover.IsGrounded())
            {
                momentum = Vector3.zero;
                if (jumpPressed) { momentum = Vector3.up * jumpSpeed; jumpPressed = false; }
            }
            else momentum += Vector3.down * gravity * Time.fixedDeltaTime;
            savedVelocity = move + momentum;
            mover.SetVelocity(mover.IsGrounded() && momentum.y <= 0f ? move : savedVelocity);
        }

        protected virtual void Update() { if (ReadJump()) jumpPressed = true; }

        public override Vector3 GetVelocity() => savedVelocity;
        public override bool IsGrounded() => mover != null && mover.IsGrounded();
    }

    // Turns the camera from the look input, within its vertical limits.
    public class CameraController : MonoBehaviour
    {
        public float upperVerticalLimit = 80f, lowerVerticalLimit = 80f, cameraSpeed = 180f;
        float currentXAngle, currentYAngle;

        public float GetCurrentYAngle() => currentYAngle;

        public void SetRotationAngles(float xAngle, float yAngle)
        {
            currentXAngle = Mathf.Clamp(xAngle, -upperVerticalLimit, lowerVerticalLimit);
            currentYAngle = yAngle;
            transform.localRotation = Quaternion.Euler(currentXAngle, currentYAngle, 0f);
        }

        /// <summary>
        /// Look input is read straight from the game's input actions and turns the camera without
        /// smoothing. CMF's camera controller takes its input from a camera input component and can
        /// smooth the rotation.
        /// </summary>
        void Update()
        {
            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.gameState != GameState.Playing || gm.InputActions == null) return;
            Vector2 look = gm.InputActions.OnFoot.Look.ReadValue<Vector2>();
            if (look.sqrMagnitude > 0f)
                SetRotationAngles(currentXAngle - look.y * cameraSpeed * Time.deltaTime, currentYAngle + look.x * cameraSpeed * Time.deltaTime);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Movement
{
    // The game's walker: the game's move, jump and crouch buttons, the capsule and hitbox heights, ladders.
    public class ExtendedAdvancedWalkerController : CMF.AdvancedWalkerController
    {
        public CapsuleCollider playerCollider, hitboxCollider;
        public bool isCrouching;
        public float heightWhenStanding = 1.8f, heightWhenCrouching = 1.1f, hitboxHeightWhenStanding = 1.8f, hitboxHeightWhenCrouching = 1.1f;
        public Transform crouchRoot;
        public CMF.Mover Mover => mover;

        static GameManager Gm => StaticInstance<GameManager>.Instance;
        bool InPlay => Gm != null && Gm.gameState == GameState.Playing && !Gm.PlayerControllerLocked;

        protected override Vector2 ReadMove() => InPlay && !Gm.HasLock(GameManager.PlayerLocks.Movement) ? Gm.InputActions.OnFoot.Move.ReadValue<Vector2>() : Vector2.zero;
        protected override bool ReadJump() => InPlay && Gm.InputActions.OnFoot.Jump.WasPressedThisFrame();

        protected override void FixedUpdate()
        {
            var p = Gm != null ? Gm.PlayerScript : null;
            if (p != null && p.isUsingLadder) return;
            base.FixedUpdate();
        }

        protected override void Update()
        {
            base.Update();
            if (InPlay && Gm.InputActions.OnFoot.Crouch.WasPressedThisFrame()) SetCrouch(!isCrouching);
        }

        public void SetCrouch(bool on)
        {
            isCrouching = on;
            float h = on ? heightWhenCrouching : heightWhenStanding;
            if (hitboxCollider != null)
            {
                hitboxCollider.height = on ? hitboxHeightWhenCrouching : hitboxHeightWhenStanding;
                hitboxCollider.center = new Vector3(0f, hitboxCollider.height * 0.5f, 0f);
            }
            if (crouchRoot != null) crouchRoot.localScale = new Vector3(1f, h / heightWhenStanding, 1f);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.World
{
    // A ladder: inside its trigger the move stick climbs, read against the way the player looks.
    public class Ladder : MonoBehaviour
    {
        public float climbSpeedUp = 2.5f, climbSpeedDown = 3f;
        public Collider trigger;
        static Ladder ladderInUse;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            var gm = StaticInstance<GameManager>.Instance;
            var p = gm != null ? gm.PlayerScript : null;
            if (trigger == null) trigger = GetComponent<Collider>();
            if (p == null || trigger == null) return;
            bool inside = trigger.bounds.Contains(p.transform.position + Vector3.up * 0.5f) && gm.gameState == GameState.Playing;
            float vertical = 0f;
            if (inside)
            {
                Vector2 v = gm.InputActions.OnFoot.Move.ReadValue<Vector2>();
                Vector3 face = transform.forward;
                face.y = 0f;
                float toTurn = Vector3.Dot(p.DirectionLooking(true), face.normalized);
                float toSide = Vector3.Dot(p.DirectionLooking(true), transform.right);
                if (Mathf.Abs(toTurn) > 0.7f) vertical = v.y > 0f ? v.y * climbSpeedUp * Mathf.Sign(toTurn) : v.y < 0f ? v.y * climbSpeedDown * Mathf.Sign(toTurn) : 0f;
                if (Mathf.Abs(toSide) > 0.7f) vertical = (v.y > 0f ? v.y * climbSpeedUp : v.y * climbSpeedDown) + (toSide > 0f ? -v.x : v.x) * climbSpeedUp;
            }
            bool grounded = p.movement != null && p.movement.IsGrounded();
            bool on = inside && (Mathf.Abs(vertical) > 0.01f || p.isUsingLadder && ladderInUse == this && !grounded) && !(grounded && vertical < 0f);
            if (!on)
            {
                if (ladderInUse == this) { p.isUsingLadder = false; ladderInUse = null; }
                return;
            }
            p.isUsingLadder = true;
            ladderInUse = this;
            var rb = p.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = Vector3.up * vertical;
        }
    }

    // Something the player can use by looking at it and pressing interact.
    public class Interactable : MonoBehaviour
    {
        public virtual void Interact(Player by) { }
    }

    // A car body that hurts what it hits at speed.
    public class PhysicsVelocityCarDamage : MonoBehaviour { }

    // A cutscene: while it plays the game is in its cutscene state.
    public class CinematicHandler : MonoBehaviour
    {
        public bool hasStarted, hasEnded;
        public Camera cinematicCamera;

        public void StartCinematic()
        {
            hasStarted = true;
            var gm = StaticInstance<GameManager>.Instance;
            if (gm != null) { gm.gameState = GameState.Cutscene; gm.currentCamera = cinematicCamera; }
            if (cinematicCamera != null) cinematicCamera.enabled = true;
        }

        public void DeactivateCinematic()
        {
            if (!hasStarted || hasEnded) return;
            hasEnded = true;
            var gm = StaticInstance<GameManager>.Instance;
            if (cinematicCamera != null) cinematicCamera.enabled = false;
            if (gm != null && gm.gameState == GameState.Cutscene)
            {
                gm.gameState = GameState.Playing;
                gm.currentCamera = gm.PlayerScript != null ? gm.PlayerScript.playerCamera : null;
            }
        }
    }

    // A level's opening: its cutscene plays as play starts and ends by itself after its length (or when skipped);
    // then the game brings the amulet out and it speaks.
    public class LevelIntro : MonoBehaviour
    {
        public CinematicHandler cinematic;
        public float length = 8f;

        IEnumerator Start()
        {
            var gm = StaticInstance<GameManager>.Instance;
            while (gm.gameState != GameState.Playing) yield return null;
            cinematic.StartCinematic();
            for (float t = 0f; t < length && !cinematic.hasEnded; t += Time.deltaTime) yield return null;
            cinematic.DeactivateCinematic();
            var em = gm.EquipmentManager;
            em.ChangeWeapon(InventorySlot.Amulet);
            yield return new WaitForSeconds(0.5f);
            if (!em.IsAmuletSelected) yield break;
            var amulet = em.CurrentHoldable.GetComponent<Gameplay.Items.AmuletHelper>();
            amulet.dialog.startNode = GameLevel.AmuletDialogue(amulet);
            amulet.TriggerDialog();
        }
    }
}
