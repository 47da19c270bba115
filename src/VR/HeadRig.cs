using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Units;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.Input;
using SulfurVR.UI;

namespace SulfurVR.VR
{
    /// <summary>
    /// The high execution order runs LateUpdate after the game's scripts, so the head pose is
    /// applied over whatever the game's camera controller set this frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class HeadRig : MonoBehaviour
    {
        public static HeadRig Instance { get; private set; }
        public static Vector3 HeadOffset { get; private set; }
        public static Quaternion HeadRotation { get; private set; } = Quaternion.identity;
        public static Quaternion AnchorYaw { get; private set; } = Quaternion.identity;
        public static bool HasPose { get; private set; }

        private Vector3 standLocal;
        public static float TestYaw, TestPitch;
        public static Vector3 TestPos;

        private void Awake()
        {
            Instance = this;
            // These are static events that outlive this component, so OnDestroy must unsubscribe
            // each one.
            Application.onBeforeRender += BeforeRender;
            RenderPipelineManager.endContextRendering += RestorePose;
            // Diag: log camera passes with their actual rotation.
            RenderPipelineManager.beginCameraRendering += Probe;

            DevCommands.Register("headinfo", _ =>
            {
                // Logs the next three camera passes through Probe.
                probeLeft = 3;
                return $"target {TargetCamera()?.name}, pose {HasPose}, head {HeadRotation.eulerAngles}";
            });
            DevCommands.Register("recenter", _ => { Recenter(); return "recentered"; });
            DevCommands.Register("turn", a => { Turn(float.Parse(a[0])); return "turned"; });
            DevCommands.Register("heldhide", ComfortPatches.HeldHideCommand);
            DevCommands.Register("headfake", a =>
            {
                TestYaw = a.Length > 0 ? float.Parse(a[0]) : 0f;
                TestPitch = a.Length > 1 ? float.Parse(a[1]) : 0f;
                return $"fake head yaw {TestYaw} pitch {TestPitch}";
            });
        }

        private int probeLeft;

        private void OnDestroy()
        {
            Application.onBeforeRender -= BeforeRender;
            RenderPipelineManager.endContextRendering -= RestorePose;
            RenderPipelineManager.beginCameraRendering -= Probe;
        }

        /// <summary>
        /// Deferred: the next frame with a pose takes that pose as the new centre, then tells
        /// BodyFollow.
        /// </summary>
        public void Recenter() => calibrated = false;

        public static void Turn(float degrees)
        {
            var cam = Instance?.player != null ? Instance.player.playerCamController : null;
            if (cam == null) return;
            // Pitch stays 0 because the head supplies pitch.
            cam.SetRotationAngles(0, cam.GetCurrentYAngle() + degrees);
        }

        private bool calibrated;
        private Vector3 calPos;
        private Quaternion calYawInv = Quaternion.identity;
        private Player player;
        private Transform crouchRoot;      // the game's own rescaling of the eye's height
        private Vector3 restCameraLocal;   // the eye, relative to crouchRoot
        private readonly System.Collections.Generic.List<InputDevice> devices = new();
        private Camera applied;
        private Vector3 savedLocalPos;
        private Quaternion savedLocalRot;
        private InputDevice head;
        private bool loggedHead, loggedWeaponPass;

        private void Update()
        {
            // The player doesn't exist on the title screen, or while a level is still loading.
            var p = StaticInstance<GameManager>.Instance?.PlayerScript;
            // Reattaches only when a different player object appears, such as after a level load.
            if (p != null && p != player) Attach(p);
        }

        private void LateUpdate()
        {
            KeepWeaponPassOff();

            if (!XRBoot.Active) return;
            ReadPose();
            if (PlayerCameraActive() && !Cinema.Active)
            {
                PlacePlayerCamera();
                if (HasPose)
                    BodyFollow.Instance?.AfterPlace();
            }
        }

        private void Attach(Player p)
        {
            player = p;
            var cam = p.playerCamera;
            cam.nearClipPlane = 0.03f;
            var weapons = LayerMask.NameToLayer("Weapons");
            // NameToLayer returns -1 when the layer doesn't exist. Since the weapon camera is
            // switched off, the main camera must draw that layer itself.
            if (weapons >= 0) cam.cullingMask |= 1 << weapons;            // the weapons are drawn by the main camera
            if (p.weaponCamera != null) p.weaponCamera.enabled = false;   // the separate weapons pass
            KeepWeaponPassOff(attaching: true);

            var ctrl = p.playerCamController;
            // The mouse no longer pitches the view: the head does.
            ctrl.upperVerticalLimit = 0f;
            ctrl.lowerVerticalLimit = 0f;
            // With both limits at 0 the mouse can't pitch, and this clears any pitch the
            // controller already had.
            ctrl.SetRotationAngles(0, ctrl.GetCurrentYAngle());

            // The eye sits at cameraRoot + cameraControls.localPosition; offsets are taken relative to
            // cameraRoot's parent (which the game rescales to crouch) and to the player itself.
            crouchRoot = p.cameraRoot != null && p.cameraRoot.parent != null ? p.cameraRoot.parent : p.transform;
            // The eye is stored in two frames. The crouchRoot-local copy follows the game's crouch
            // rescaling; the player-local copy ignores it.
            var eye = p.cameraRoot.position + p.cameraRoot.rotation * p.cameraControls.localPosition;
            restCameraLocal = crouchRoot.InverseTransformPoint(eye);
            standLocal = p.transform.InverseTransformPoint(eye);

            Plugin.Log.LogInfo($"VR rig attached to the player (eye {restCameraLocal.y:0.00} m above the {crouchRoot.name}, mask {cam.cullingMask:X}).");
        }

        // Read the state, and flip it back only if it's on. The flip is logged once.
        private void KeepWeaponPassOff(bool attaching = false)
        {
            var em = player != null ? player.equipmentManager : null;
            if (em == null || em.weaponRenderingDisabled) return;
            ComfortPatches.ForceWeaponPassOff(em);
            // On attach the pass is only forced off, without the held-item call or the log.
            if (attaching) return;
            ComfortPatches.GameShowsHeld(em);
            if (loggedWeaponPass) return;
            loggedWeaponPass = true;
            Plugin.Log.LogInfo("The game turned its weapon pass back on past the setter's patch: kept off in VR. (Logged once.)");
        }

        // For anything that moves the game's own view between camera passes, so the camera is
        // re-seated the instant it has moved rather than a frame later.
        public void RefreshPlayerPose()
        {
            if (!XRBoot.Active || !PlayerCameraActive() || Cinema.Active) return;
            ReadPose();
            if (HasPose) PlacePlayerCamera();
        }

        private bool PlayerCameraActive()
            => player != null && player.playerCamera != null && player.playerCamera.isActiveAndEnabled;

        private void PlacePlayerCamera()
        {
            var cam = player.playerCamera.transform;
            // With physical crouch, eye height comes from the real head alone, so the game's
            // crouch scaling is skipped. A crouch pressed on the button still uses it.
            var off = VRConfig.PhysicalCrouch.Value && !VirtualGamepad.CrouchFromButton
                ? player.transform.TransformPoint(standLocal)
                : crouchRoot.TransformPoint(restCameraLocal);
            if (BodyFollow.Instance != null) off = BodyFollow.Instance.PlayAnchor(off);
            // Only the body's yaw is kept, and the headset supplies pitch and roll.
            SetAnchor(off, Quaternion.Euler(0, player.cameraControls.eulerAngles.y, 0));
            cam.position = HeadWorldPosition;
            cam.rotation = HeadWorldRotation;
        }

        public static Vector3 AnchorPosition { get; private set; }
        public static Vector3 HeadWorldPosition { get; private set; }
        public static Quaternion HeadWorldRotation { get; private set; } = Quaternion.identity;
        public static Camera RenderCamera { get; private set; }

        private void SetAnchor(Vector3 pos, Quaternion yaw)
        {
            AnchorPosition = pos;
            AnchorYaw = yaw;
            // Tracked motion is divided by world scale. For example, with WorldScale 2, a 0.4 m
            // step moves the view 0.2 m.
            HeadWorldPosition = pos + yaw * (HeadOffset / Scale);
            HeadWorldRotation = yaw * HeadRotation;
        }

        /// <summary>
        /// The clamp keeps a zero or negative setting from dividing by zero. Anything below 0.1
        /// behaves as 0.1, so offsets are at most ten times larger.
        /// </summary>
        private static float Scale => Mathf.Max(0.1f, VRConfig.WorldScale.Value);

        // A world-space point read off a tracking device (a controller), composed the way the head's pose
        // is: the space rotates by the body's yaw, scaled, anchored where the body is standing.
        public static void TrackingToWorld(Vector3 p, Quaternion r, out Vector3 wp, out Quaternion wr)
        {
            var rig = Instance;
            // Controllers share the head's calibration so hands and head stay aligned. The test
            // offsets aren't applied here.
            var yaw = AnchorYaw * (rig != null ? rig.calYawInv : Quaternion.identity);
            wp = AnchorPosition + yaw * ((p - (rig != null ? rig.calPos : Vector3.zero)) / Scale);
            wr = yaw * r;
        }

        private Camera TargetCamera()
        {
            if (Cinema.Active) return Cinema.Theater;
            if (PlayerCameraActive()) return player.playerCamera; // the camera the game's own code drives
            // The game's registered "current" camera first, then the main camera, then the deepest
            // enabled camera that renders to the screen and isn't the spectator's.
            var gm = StaticInstance<GameManager>.Instance;
            var cam = gm != null ? gm.currentCamera : null;
            if (cam == null || !cam.isActiveAndEnabled) cam = Camera.main;
            if (cam == null || !cam.isActiveAndEnabled)
            {
                cam = null;
                foreach (var c in Camera.allCameras)
                {
                    if (c == SpectatorView.Camera || c == SpectatorView.ClearCamera) continue;
                    if (c.targetTexture != null) continue;
                    // The strict comparison keeps the first camera found when depths tie.
                    if (cam == null || c.depth > cam.depth) cam = c;
                }
            }
            return cam;
        }

        // A replayed pose wins; then OpenVR; then Unity's XR devices.
        private bool ReadHead(out Vector3 pos, out Quaternion rot)
        {
            if (SessionReplay.Head(out pos, out rot)) return true;
            if (OpenVRPoses.Head(out pos, out rot))
            {
                if (!loggedHead) { loggedHead = true; Plugin.Log.LogInfo("Head pose read from OpenVR."); }
                return true;
            }
            // The device handle can go stale; look it up again when it stops answering.
            if (!head.isValid)
            {
                InputDevices.GetDevicesWithCharacteristics(InputDeviceCharacteristics.HeadMounted, devices);
                // Falls back to the XR head node when no device reports itself as head-mounted.
                head = devices.Count > 0 ? devices[0] : InputDevices.GetDeviceAtXRNode(XRNode.Head);
                if (head.isValid && !loggedHead)
                {
                    loggedHead = true;
                    Plugin.Log.LogInfo($"Headset device: {head.name} ({head.characteristics}).");
                }
            }
            if (!head.isValid) return false;
            bool ok = head.TryGetFeatureValue(CommonUsages.centerEyePosition, out pos)
                      && head.TryGetFeatureValue(CommonUsages.centerEyeRotation, out rot);
            // Not every runtime names an eye: fall back to the device centre before giving up.
            if (!ok && head.TryGetFeatureValue(CommonUsages.devicePosition, out pos)
                    && head.TryGetFeatureValue(CommonUsages.deviceRotation, out rot)) ok = true;
            // Clearing the handle makes the next call look the device up again.
            if (!ok) { pos = Vector3.zero; rot = Quaternion.identity; head = default; }
            return ok;
        }

        private void ReadPose()
        {
            bool reading = ReadHead(out var rawPos, out var rawRot);
            // Nothing to show yet: keep the camera where it last was.
            if (!reading && TestYaw == 0 && TestPitch == 0 && TestPos == Vector3.zero)
            {
                HasPose = false;
                return;
            }
            // The fake yaw and pitch are applied before calibration, so a recenter taken while
            // they are set absorbs them into the centre.
            rawRot = Quaternion.Euler(TestPitch, TestYaw, 0) * rawRot;

            bool justCalibrated = false;
            if (!calibrated)
            {
                calPos = rawPos;
                // Only the heading is zeroed. For example, facing 30° at calibration reads as 0°,
                // while pitch and roll stay absolute.
                calYawInv = Quaternion.Inverse(Quaternion.Euler(0, rawRot.eulerAngles.y, 0));
                calibrated = true;
                justCalibrated = true;
            }

            // The movement is rotated into the calibrated heading, so forward at recenter is
            // forward in play. TestPos is added afterwards, unrotated.
            HeadOffset = calYawInv * (rawPos - calPos) + TestPos;
            HeadRotation = calYawInv * rawRot;
            HasPose = true;
            if (justCalibrated) BodyFollow.Instance?.Recentered();
        }

        private void BeforeRender()
        {
            KeepWeaponPassOff(); // the game can switch its weapon pass back on; stomp it before the first pass

            if (!XRBoot.Active) return;

            ReadPose();
            if (!HasPose) return;

            if (PlayerCameraActive() && !Cinema.Active)
            {
                // The player camera is never saved or restored; it is re-placed in every
                // LateUpdate and before every render.
                RenderCamera = player.playerCamera;
                PlacePlayerCamera();
                BodyFollow.Instance?.AfterPlace();
                HandRig.Instance?.Place();
                BodyHud.Instance?.PlaceCard();
                VRUI.Instance?.Place();
                ViewOverlays.Instance?.Place();
                return;
            }

            // Not the player's camera this frame: put the last camera we moved back first.
            if (applied != null)
            {
                // Restoring first keeps the saved pose from being overwritten by one that was
                // already moved, for example when the previous camera never rendered.
                applied.transform.localPosition = savedLocalPos;
                applied.transform.localRotation = savedLocalRot;
                applied = null;
            }

            if (Cinema.Active)
            {
                RenderCamera = Cinema.Theater;
                // The theater is anchored with no yaw, so turning the body doesn't rotate it.
                SetAnchor(Cinema.Origin, Quaternion.identity);
                Cinema.Theater.transform.SetPositionAndRotation(HeadWorldPosition, HeadWorldRotation);
                VRUI.Instance?.Place();
                ViewOverlays.Instance?.Place();
                return;
            }

            var cam = TargetCamera();
            RenderCamera = cam;
            if (cam == null) return;

            var tr = cam.transform;
            // The game's pose is saved here, before moving the camera, so RestorePose can put it
            // back after the frame renders.
            savedLocalPos = tr.localPosition;
            savedLocalRot = tr.localRotation;
            applied = cam;

            SetAnchor(tr.position, Quaternion.Euler(0, tr.eulerAngles.y, 0));
            tr.position = HeadWorldPosition;
            tr.rotation = HeadWorldRotation;
            VRUI.Instance?.Place();
            ViewOverlays.Instance?.Place();
        }

        // Puts the game's own camera back once the frame it was moved for has rendered.
        private void RestorePose(ScriptableRenderContext ctx, System.Collections.Generic.List<Camera> cameras)
        {
            // Context passes that didn't draw the moved camera leave it in place.
            if (applied == null || !cameras.Contains(applied)) return;
            applied.transform.localPosition = savedLocalPos;
            applied.transform.localRotation = savedLocalRot;
            applied = null;
        }

        private void Probe(ScriptableRenderContext ctx, Camera cam)
        {
            if (probeLeft <= 0) return;
            probeLeft--;
            Plugin.Log.LogInfo($"[head] render {cam.name}: rot {cam.transform.rotation.eulerAngles} pos {cam.transform.position}, stereo {cam.stereoEnabled}");
        }
    }
}
