/*
 * Drives a separate monitor camera that follows the tracked head with smoothed yaw, pitch and
 * position, while the headset mirror window is hidden. Switch creates the cameras once, resets the
 * filter state and poses the camera right away. After that, the onBeforeRender hook syncs settings
 * from HeadRig.RenderCamera, advances the filter once per frame and applies the pose. A second
 * camera at lower depth clears the window to black whenever the fitted viewport leaves bars.
 * Render-pipeline begin and end callbacks wrap only this camera's pass so hands and overlays can
 * change for it. Settings come from VRConfig and can be changed at runtime through the "spectator"
 * dev command.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.UI;

namespace SulfurVR.VR
{
    // Spectator camera on the monitor: follows the tracked head with a smoothed
    // orientation and position, in a configurable format. The headset keeps rendering
    // the raw eyes.
    [DefaultExecutionOrder(10050)]
    sealed class SpectatorView : MonoBehaviour
    {
        /// <summary>
        /// Range that the tilt dev command clamps to. Tilt is subtracted from the aimed pitch in
        /// Step, so a positive tilt aims the camera higher.
        /// </summary>
        internal const float TiltMin = -14f;
        internal const float TiltMax = 10f;

        public static SpectatorView Instance { get; private set; }
        public static bool On { get; private set; }
        public static Camera Camera { get; private set; }
        // Clears the framebuffer black first (bars around a viewport that does not fill
        // the window). Sits below the spectator camera.
        internal static Camera ClearCamera { get; private set; }

        /// <summary>
        /// Thrown as the exception message for every malformed or unknown command.
        /// </summary>
        private const string CommandUsage =
            "spectator [on|off|toggle|fov <deg>|smooth <sec>|tilt <deg>|" +
            "format landscape|portrait|portraitturned|vignette hide|show]";
        private GameObject root;
        private UniversalAdditionalCameraData specData;
        // Source camera the settings were last copied from; re-synced whenever it changes.
        private Camera syncedFrom;

        /// <summary>
        /// Smoothed angles in degrees, relative to HeadRig.AnchorYaw. Pitch follows Unity's
        /// convention, where a positive value looks down.
        /// </summary>
        private float yaw, pitch;
        private float yawVel, pitchVel;
        /// <summary>
        /// Previous raw aim, used for rate estimation and as the yaw fallback when looking straight
        /// up or down.
        /// </summary>
        private float lastAimYaw, lastAimPitch;
        /// <summary>
        /// First and second stages of a cascaded low-pass filter on the aim's angular rate, in
        /// degrees per second.
        /// </summary>
        private float rateYaw, ratePitch, rateYaw2, ratePitch2;
        private Vector3 smoothPos;
        /// <summary>
        /// False until the first snap. While false, ApplyPose does nothing and Step snaps.
        /// </summary>
        private bool settled;
        private int steppedFrame = -1;
        private bool wasCinema;
        /// <summary>
        /// Inputs of the last viewport computation. UpdateViewport returns early while all of them
        /// are unchanged.
        /// </summary>
        private int lastWinW, lastWinH;
        private SpectatorFormat lastFormat;
        /// <summary>
        /// A value of -1 never equals a clamped FOV, so it forces a recompute.
        /// </summary>
        private float lastFov = -1f;
        private bool deviceViewWarned;
        /// <summary>
        /// Parsed form of the configured key name, re-parsed only when the string changes.
        /// </summary>
        private Key cachedKey;
        private string cachedKeyName;

        private static readonly BindingFlags Any =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Reads a non-public URP field. If the field is absent this is null, and renderer syncing
        /// is skipped.
        /// </summary>
        private static readonly FieldInfo RendererIndexField =
            typeof(UniversalAdditionalCameraData).GetField("m_RendererIndex", Any);

        private void Awake()
        {
            Instance = this;
            // Every subscription here is removed in OnDestroy.
            Application.onBeforeRender += OnBeforeRender;
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            RenderPipelineManager.endCameraRendering += OnEndCamera;
            DevCommands.Register("spectator", Command);
        }

        private void Start()
        {
            // Auto-enables only when XR is running at startup. Otherwise the hotkey or the dev
            // command turns the view on.
            if (XRBoot.Active && VRConfig.SpectatorEnabled.Value)
                Switch(true, "config");
        }

        private void OnDestroy()
        {
            Application.onBeforeRender -= OnBeforeRender;
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            RenderPipelineManager.endCameraRendering -= OnEndCamera;
            // Switching off before the cameras are cleared restores the headset mirror through
            // SetDeviceView(true).
            if (On) Switch(false, "destroy");
            Camera = null;
            ClearCamera = null;
            if (root != null) Destroy(root);
        }

        private void Update()
        {
            // XR not running: nothing to follow.
            if (!XRBoot.Active) return;
            PollHotkey();
        }

        private void OnBeforeRender()
        {
            if (!XRBoot.Active || !On || Camera == null) return;
            SyncSourceCamera();
            // Once a frame even if onBeforeRender runs more than once.
            if (steppedFrame != Time.frameCount)
            {
                steppedFrame = Time.frameCount;
                // The lower bound keeps the rate divisions in Step finite. The upper bound stops a
                // long hitch from throwing the filters far in one step.
                Step(Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, 0.1f));
            }
            // Runs on every onBeforeRender call, not only on stepped frames, so the camera
            // transform is reasserted before each render.
            ApplyPose();
        }

        private void PollHotkey()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            string name = VRConfig.SpectatorKey.Value;
            if (name != cachedKeyName)
            {
                cachedKeyName = name;
                // Matching is case-insensitive. An empty or unknown name becomes Key.None, which
                // disables the hotkey.
                cachedKey = !string.IsNullOrEmpty(name) && Enum.TryParse(name, true, out Key k) ? k : Key.None;
            }
            if (cachedKey != Key.None && kb[cachedKey].wasPressedThisFrame)
                Switch(!On, "hotkey " + cachedKey);
        }

        public void Switch(bool on, string why)
        {
            // Without XR the only possible outcome is off, so an on request then does nothing or
            // turns the view off.
            if (!XRBoot.Active) on = false;
            if (on == On) return;

            if (on)
            {
                // EnsureCameras must run before Camera is touched below.
                EnsureCameras();
                On = true;
                // These resets make the first Step snap instead of smoothing from stale angles.
                // The zeroed size and the -1 FOV force a viewport recompute, and the null
                // syncedFrom forces a full settings copy.
                settled = false;
                steppedFrame = -1;
                lastWinW = lastWinH = 0;
                lastFov = -1f;
                syncedFrom = null;
                Camera.enabled = true;
                // The headset mirror is hidden while the spectator renders.
                SetDeviceView(false);
                SyncSourceCamera();
                UpdateViewport();
                // A nominal 60 Hz step followed by ApplyPose poses the camera before its first
                // render, so no frame shows the default transform.
                Step(0.016f);
                ApplyPose();
                Plugin.Log.LogInfo($"Spectator view ON ({why}): {VRConfig.SpectatorFormat.Value}, FOV {VRConfig.SpectatorFov.Value:0} deg, smooth {VRConfig.SpectatorSmoothing.Value:0.00} s, tilt {VRConfig.SpectatorTilt.Value:0.#} deg.");
            }
            else
            {
                On = false;
                if (Camera != null) Camera.enabled = false;
                // The bars camera is switched off too, or it would keep painting the window black.
                if (ClearCamera != null) ClearCamera.enabled = false;
                SetDeviceView(true);
                Plugin.Log.LogInfo($"Spectator view OFF ({why}): headset mirror restored.");
            }
        }

        // Companion-window mirror off while the spectator renders, back on when it stops.
        private void SetDeviceView(bool show)
        {
            // A failure is logged once per component lifetime and then ignored. The spectator
            // keeps working with the mirror in whatever state it had.
            try { XRSettings.showDeviceView = show; }
            catch (Exception ex)
            {
                if (!deviceViewWarned)
                {
                    deviceViewWarned = true;
                    Plugin.Log.LogWarning($"Spectator view: could not toggle XRSettings.showDeviceView: {ex.Message}");
                }
            }
        }

        private void EnsureCameras()
        {
            // Cameras are created once and reused across later Switch calls.
            if (root != null) return;
            root = new GameObject("SulfurVR Spectator Root");
            // The root survives scene loads, so the cameras do not have to be rebuilt per level.
            DontDestroyOnLoad(root);

            // Bars camera first (depth 199): full viewport, targetDisplay 0, clears the
            // whole frame black, renders nothing.
            var barsGo = new GameObject("SulfurVR Spectator Bars");
            barsGo.transform.SetParent(root.transform, false);
            ClearCamera = barsGo.AddComponent<Camera>();
            ClearCamera.targetTexture = null;
            ClearCamera.targetDisplay = 0;
            ClearCamera.clearFlags = CameraClearFlags.SolidColor;
            ClearCamera.backgroundColor = Color.black;
            // With an empty culling mask and a 1 m far plane, this camera only clears.
            ClearCamera.cullingMask = 0;
            ClearCamera.depth = 199f;
            ClearCamera.nearClipPlane = 0.1f;
            ClearCamera.farClipPlane = 1f;
            ClearCamera.allowHDR = false;
            ClearCamera.allowMSAA = false;
            ClearCamera.useOcclusionCulling = false;
            var barsData = barsGo.AddComponent<UniversalAdditionalCameraData>();
            // Rendering to the monitor and not into the XR eyes. The same settings are used for
            // the main camera below.
            barsData.allowXRRendering = false;
            barsData.renderPostProcessing = false;
            barsData.renderShadows = false;
            // Stops the XR system from driving this camera's transform from the headset. Step and
            // ApplyPose set it instead.
            XRDevice.DisableAutoXRCameraTracking(ClearCamera, true);
            // Stays disabled until Switch or UpdateViewport enables it.
            ClearCamera.enabled = false;

            var go = new GameObject("SulfurVR Spectator Camera");
            go.transform.SetParent(root.transform, false);
            Camera = go.AddComponent<Camera>();
            Camera.targetTexture = null;
            Camera.targetDisplay = 0; // display 0 = the monitor
            Camera.depth = 200f;      // above the bars camera
            Camera.nearClipPlane = 0.03f;
            Camera.farClipPlane = 1000f;
            Camera.useOcclusionCulling = false;
            specData = go.AddComponent<UniversalAdditionalCameraData>();
            specData.allowXRRendering = false;
            XRDevice.DisableAutoXRCameraTracking(Camera, true);
            Camera.enabled = false;
        }

        private void SyncSourceCamera()
        {
            if (Camera == null) return;
            // Culling and clear settings follow the render camera every frame; the rest
            // is copied only when the source camera changes.
            Camera src = HeadRig.RenderCamera;
            // Skipping its own two cameras avoids copying settings from itself if the render
            // camera reference ever points at them.
            if (src == null || src == Camera || src == ClearCamera) return;

            // The panel layer bit is added so VR UI panels show in the spectator image.
            Camera.cullingMask = src.cullingMask | (1 << VRUI.PanelLayer);
            Camera.clearFlags = src.clearFlags;
            Camera.backgroundColor = src.backgroundColor;
            Camera.nearClipPlane = 0.03f;
            // At least 100 m of far clip, even if the source camera uses less.
            Camera.farClipPlane = Mathf.Max(src.farClipPlane, 100f);

            // The heavier URP settings below are copied only once per distinct source camera.
            if (src == syncedFrom) return;
            syncedFrom = src;
            Camera.allowHDR = src.allowHDR;
            Camera.allowMSAA = src.allowMSAA;
            var srcData = src.GetComponent<UniversalAdditionalCameraData>();
            if (srcData != null && specData != null)
            {
                specData.renderPostProcessing = srcData.renderPostProcessing;
                specData.renderShadows = srcData.renderShadows;
                specData.antialiasing = srcData.antialiasing;
                specData.antialiasingQuality = srcData.antialiasingQuality;
                specData.volumeLayerMask = srcData.volumeLayerMask;
                specData.volumeTrigger = srcData.volumeTrigger;
                if (RendererIndexField != null)
                {
                    // If the renderer index cannot be read or applied, the camera keeps its
                    // current renderer and the error is dropped.
                    try { specData.SetRenderer((int)RendererIndexField.GetValue(srcData)); }
                    catch (Exception) { }
                }
            }
        }

        // Viewport fitted to the configured format inside the window.
        //  landscape       - 16:9 fit: wider window → bars left/right,
        //                    taller window → bars top/bottom.
        //  portrait        - 9:16 strip centered.
        //  portraitturned  - 16:9 render with the vertical FOV narrowed by 9/16,
        //                    rolled 90° in ApplyPose.
        private void UpdateViewport()
        {
            if (Camera == null) return;
            int winW = Screen.width, winH = Screen.height;
            var format = VRConfig.SpectatorFormat.Value;
            // Same 45 to 100 degree range that the fov command enforces.
            float vfov = Mathf.Clamp(VRConfig.SpectatorFov.Value, 45f, 100f);
            if (winW == lastWinW && winH == lastWinH && format == lastFormat
                && Mathf.Approximately(vfov, lastFov)) return;
            lastWinW = winW;
            lastWinH = winH;
            lastFormat = format;
            lastFov = vfov;
            // The cache is already updated here. A restore from a minimized window changes the
            // size again, which triggers a recompute.
            if (winW < 16 || winH < 16) return; // minimized window: keep the last good viewport

            bool turned = format == SpectatorFormat.PortraitTurned;
            float ratio = format == SpectatorFormat.Portrait ? (9f / 16f) : (16f / 9f);
            float windowAspect = (float)winW / winH;
            Rect viewport;
            // Example: a 2560x1080 window (aspect 2.370) with landscape (1.778) gives w = 0.75, so
            // the viewport spans x 0.125 to 0.875. Portrait in 1920x1080 gives w = 0.5625 / 1.778
            // = 0.316.
            if (windowAspect > ratio + 0.001f)
            {
                float w = ratio / windowAspect;
                viewport = new Rect((1f - w) * 0.5f, 0f, w, 1f);
            }
            else if (windowAspect < ratio - 0.001f)
            {
                // Example: a 1080x1920 window with landscape gives h = 0.5625 / 1.778 = 0.316,
                // centered with y = 0.342.
                float h = windowAspect / ratio;
                viewport = new Rect(0f, (1f - h) * 0.5f, 1f, h);
            }
            else
            {
                viewport = new Rect(0f, 0f, 1f, 1f);
            }
            Camera.rect = viewport;

            // The aspect is set explicitly to the format ratio, which matches the fitted
            // viewport's shape.
            Camera.aspect = ratio;
            if (turned)
            {
                // The FOV is narrowed in tangent space, not by a plain multiply. A configured 90
                // degrees gives tan 45 = 1, times 0.5625, so atan gives 29.4 and the FOV becomes
                // 58.7 degrees.
                float t = Mathf.Tan(0.5f * vfov * Mathf.Deg2Rad) * (9f / 16f);
                Camera.fieldOfView = 2f * Mathf.Atan(t) * Mathf.Rad2Deg;
            }
            else
            {
                Camera.fieldOfView = vfov;
            }
            if (ClearCamera != null)
                ClearCamera.enabled = On && (viewport.width < 0.999f || viewport.height < 0.999f);
        }

        private void Step(float dt)
        {
            UpdateViewport();

            // No pose means no state change at all, so the filters resume from where they were.
            if (!HeadRig.HasPose) return; // headset momentarily off: keep the last settled frame
            bool cinema = Cinema.Active;
            Vector3 head = HeadRig.HeadWorldPosition;
            // Yaw/pitch of the real head relative to the rig's yaw anchor.
            Vector3 rel = Quaternion.Inverse(HeadRig.AnchorYaw) * HeadRig.HeadWorldRotation * Vector3.forward;
            Vector3 flat = new Vector3(rel.x, 0f, rel.z);
            // atan2(x, z) gives 0 for straight ahead and +90 for the right. When looking nearly
            // straight up or down the flat vector vanishes, so the previous yaw is kept.
            float aimYaw = flat.sqrMagnitude > 1e-6f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : lastAimYaw;
            // asin(-y) makes looking up negative, which matches Unity pitch. For example, rel.y =
            // 0.5 with tilt 10 gives -30 - 10 = -40 degrees.
            float aimPitch = Mathf.Clamp(
                Mathf.Asin(Mathf.Clamp(-rel.y, -1f, 1f)) * Mathf.Rad2Deg - VRConfig.SpectatorTilt.Value,
                -82f, 82f);

            // Snap instead of smoothing on the first frame, on cinema changes, during a
            // near-full game fade and on large head jumps.
            float fade = ViewOverlays.Instance != null ? ViewOverlays.Instance.GameFade : 0f;
            // Above 98% fade the view is treated as a cut, so a teleport hidden by the fade does
            // not show a camera sweep.
            bool handoff = fade > 0.98f;
            bool snap = !settled || cinema != wasCinema || handoff ||
                        (settled && (head - smoothPos).sqrMagnitude > 0.36f); // 0.6 m jump
            wasCinema = cinema;

            // Values below 0.005 behave exactly like snapping.
            float smooth = Mathf.Clamp(VRConfig.SpectatorSmoothing.Value, 0f, 0.8f);
            if (snap || smooth < 0.005f)
            {
                yaw = aimYaw; pitch = aimPitch;
                yawVel = pitchVel = 0f;
                rateYaw = ratePitch = rateYaw2 = ratePitch2 = 0f;
                smoothPos = head;
                settled = true;
            }
            else
            {
                // Tracker: 2nd-order low-pass of the orientation rate...
                float rateBlend = 1f - Mathf.Exp(-dt * 2f * Mathf.PI);
                // DeltaAngle keeps a crossing of ±180 small. Going from 179 to -179 is +2 degrees,
                // not -358.
                float rYaw = Mathf.DeltaAngle(lastAimYaw, aimYaw) / dt;
                rateYaw += (rYaw - rateYaw) * rateBlend;
                ratePitch += ((aimPitch - lastAimPitch) / dt - ratePitch) * rateBlend;
                rateYaw2 += (rateYaw - rateYaw2) * rateBlend;
                ratePitch2 += (ratePitch - ratePitch2) * rateBlend;
                // lead is both the time the target is projected ahead and the spring's time
                // constant. With smooth = 0.4, the target sits 0.2 s of rate ahead and omega = 10.
                float lead = 0.5f * smooth;
                // ...followed by a 2nd-order spring toward the rate-led target.
                SpringAngle(ref yaw, ref yawVel, aimYaw + rateYaw2 * lead, lead, dt);
                Spring(ref pitch, ref pitchVel,
                    Mathf.Clamp(aimPitch + ratePitch2 * lead, -85f, 85f),
                    lead, dt);
                // Follower velocities are clamped every frame.
                yawVel = Mathf.Clamp(yawVel, -720f, 720f);
                pitchVel = Mathf.Clamp(pitchVel, -720f, 720f);
                // ...and a slower exponential follow on the head position.
                float posTau = Mathf.Max(0.02f, smooth * 0.25f);
                smoothPos = Vector3.Lerp(smoothPos, head, 1f - Mathf.Exp(-dt / posTau));
            }
            // Updated on both paths, so the rate estimate after a snap starts from the snapped
            // aim.
            lastAimYaw = aimYaw;
            lastAimPitch = aimPitch;
        }

        private void ApplyPose()
        {
            if (Camera == null || !HeadRig.HasPose || !settled) return;
            // Pitch and yaw are applied locally inside the anchor's yaw frame, with no roll from
            // the head.
            var rot = HeadRig.AnchorYaw * Quaternion.Euler(pitch, yaw, 0f);
            // For the turned format, a 90 degree roll about the view axis turns the 16:9 image on
            // its side.
            if (VRConfig.SpectatorFormat.Value == SpectatorFormat.PortraitTurned) rot *= Quaternion.Euler(0f, 0f, 90f);
            Camera.transform.SetPositionAndRotation(smoothPos, rot);
        }

        // Critically damped 2nd-order follower (omega = 2/tau): no overshoot at any tau.
        private static void Spring(ref float x, ref float v, float target, float tau, float dt)
        {
            // Critical damping at omega = 2/tau. The 0.001 floor prevents division by zero.
            float omega = 2f / Mathf.Max(tau, 0.001f);
            float e = x - target;
            float decay = Mathf.Exp(-omega * dt);
            float v0 = v + omega * e;
            // This is the exact closed-form step for constant velocity: e(t) = (e0 + (v + ω e0)
            // t)·e^(-ωt). It stays stable at any dt, unlike an explicit Euler step.
            x = target + (e + v0 * dt) * decay;
            v = (v0 - omega * (e + v0 * dt)) * decay;
        }

        // Angle wrapper: the state is re-centered onto the target's near revolution so a
        // pan crossing ±180 springs the short way, then wrapped back to [-180, 180).
        private static void SpringAngle(ref float x, ref float v, float target, float tau, float dt)
        {
            // Example: target 170 and x -170 give near = 190, so the spring moves 20 degrees and
            // not 340. Afterwards, Repeat(370, 360) - 180 returns -170.
            float near = target + Mathf.DeltaAngle(target, x);
            Spring(ref near, ref v, target, tau, dt);
            x = Mathf.Repeat(near + 180f, 360f) - 180f;
        }

        private void OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            // Only the spectator camera's pass is altered. Eye cameras render unchanged.
            if (!On || cam != Camera) return;
            HandRig.SpectatorPass(true);
            // Overlays are adjusted only when the vignette should be hidden or a clean frame is
            // wanted.
            if (VRConfig.SpectatorHideVignette.Value || CleanFrame.On)
                ViewOverlays.Instance?.SetSpectatorPass(true, CleanFrame.On);
        }

        private void OnEndCamera(ScriptableRenderContext ctx, Camera cam)
        {
            // On is not checked here, so a pass started before switching off is still closed.
            if (cam != Camera) return;
            HandRig.SpectatorPass(false);
            ViewOverlays.Instance?.SetSpectatorPass(false, false);
        }

        private string Command(string[] a)
        {
            // With no arguments the command returns a status line instead of changing anything.
            if (a.Length == 0)
                return $"spectator {(On ? "on" : "off")}, format {VRConfig.SpectatorFormat.Value}, fov {VRConfig.SpectatorFov.Value:0.#}, " +
                       $"smooth {VRConfig.SpectatorSmoothing.Value:0.00} s, tilt {VRConfig.SpectatorTilt.Value:0.#}, hideVignette {VRConfig.SpectatorHideVignette.Value}, " +
                       $"deviceView {XRSettings.showDeviceView}, " +
                       $"cam {(Camera != null && Camera.enabled ? $"{Camera.pixelWidth}x{Camera.pixelHeight}" : "off")}";
            switch (a[0].ToLowerInvariant())
            {
                case "on": Switch(true, "devcmd"); return "spectator on";
                case "off": Switch(false, "devcmd"); return "spectator off";
                // Reports the state after the switch, which stays off when XR is inactive.
                case "toggle": Switch(!On, "devcmd"); return "spectator " + (On ? "on" : "off");
                case "fov":
                    // RequireArg and ParseFloat throw with the usage text on a missing or
                    // unparsable value. The viewport is refreshed immediately.
                    VRConfig.SpectatorFov.Value = Mathf.Clamp(ParseFloat(RequireArg(a), "fov"), 45f, 100f);
                    UpdateViewport();
                    return $"spectator fov {VRConfig.SpectatorFov.Value:0.#}";
                case "smooth":
                    VRConfig.SpectatorSmoothing.Value = Mathf.Clamp(ParseFloat(RequireArg(a), "smooth"), 0f, 0.8f);
                    return $"spectator smooth {VRConfig.SpectatorSmoothing.Value:0.00} s";
                case "tilt":
                    VRConfig.SpectatorTilt.Value = Mathf.Clamp(ParseFloat(RequireArg(a), "tilt"), TiltMin, TiltMax);
                    return $"spectator tilt {VRConfig.SpectatorTilt.Value:0.#}";
                case "format":
                    // Enum.TryParse accepts numeric strings, so IsDefined also rejects numbers
                    // with no matching format.
                    if (!Enum.TryParse(RequireArg(a), true, out SpectatorFormat f) || !Enum.IsDefined(typeof(SpectatorFormat), f))
                        throw new Exception(CommandUsage);
                    VRConfig.SpectatorFormat.Value = f;
                    UpdateViewport();
                    return $"spectator format {VRConfig.SpectatorFormat.Value}";
                case "vignette":
                    string v = RequireArg(a).ToLowerInvariant();
                    // "off" and "on" refer to the vignette, so "off" hides it.
                    if (v == "hide" || v == "off") VRConfig.SpectatorHideVignette.Value = true;
                    else if (v == "show" || v == "on") VRConfig.SpectatorHideVignette.Value = false;
                    else throw new Exception(CommandUsage);
                    return $"spectator hideVignette {VRConfig.SpectatorHideVignette.Value}";
            }
            // Reached for any unrecognized subcommand.
            throw new Exception(CommandUsage);
        }

        private static string RequireArg(string[] a)
        {
            // Only the first argument after the subcommand is used. Any extra ones are ignored.
            if (a.Length < 2) throw new Exception(CommandUsage);
            return a[1];
        }

        private static float ParseFloat(string s, string name)
        {
            // Invariant culture makes "0.5" parse the same under any system locale.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                throw new Exception("invalid " + name + " '" + s + "': " + CommandUsage);
            return v;
        }
    }
}
