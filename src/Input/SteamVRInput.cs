using System.Runtime.InteropServices;
using UnityEngine;
using SulfurVR.VR;
using Valve.VR;

namespace SulfurVR.Input
{
    // SteamVR Input actions (StreamingAssets/SteamVR/actions.json): the controllers' pose, velocity,
    // trigger/grip/thumbstick/skeletal values and the buttons. Haptics go through the same actions;
    // the haptic outputs carry their hand in the action, so firing either hand pulses its own controller.
    internal static class SteamVRInput
    {
        // A button the game binds: Down holds for as long as it's triggered; Pressed/Released are its
        // edges.
        public struct Button { public bool Down, Pressed, Released; }

        // The controllers' live skeletal curl, 0 to 1 per finger from thumb to pinky.
        public static readonly float[] CurlLeft = new float[5], CurlRight = new float[5];
        /// <summary>
        /// Per-frame summary values written by Summary; CurlLeft and CurlRight move toward them in
        /// Update.
        /// </summary>
        private static readonly float[] rawCurlLeft = new float[5], rawCurlRight = new float[5];

        // The controllers' wrist and knuckle transforms: F is from the wrist through the middle
        // knuckle, N is the hand's side normal, both unit.
        public struct HandFrame
        {
            public bool Valid;
            public Vector3 Wrist;
            public Vector3 F, N;
            public float Length;   // wrist to the middle knuckle, metres
        }
        public static HandFrame SkelFrameLeft, SkelFrameRight;

        /// <summary>
        /// Room for the 31 bones of SteamVR's hand skeleton. The buffer is shared by both hands,
        /// which are read one after the other.
        /// </summary>
        private static readonly VRBoneTransform_t[] boneBuf = new VRBoneTransform_t[31];

        // The hand's frame in the controller's own space, smoothed.
        private struct LocalFrame { public bool Valid; public Vector3 Wrist, F, N; public float Length; }
        private static LocalFrame localLeft, localRight;
        private static bool loggedSkelLeft, loggedSkelRight;

        // Handles, resolved once SteamVR (and its actions manifest) is up.
        private static ulong set;
        private static ulong aMove, aTurn, aFire, aAim, aInteract, aReload, aJump, aCrouch;
        private static ulong aInventory, aDrop, aWheel, aSprint, aMenu, aRecenter, aClickLeft, aClickRight;
        private static ulong aPoseLeft, aPoseRight, aHapticLeft, aHapticRight;
        private static ulong aSqueezeLeft, aSqueezeRight;
        private static ulong aGripLeft, aGripRight;
        public static ulong SkeletonLeft, SkeletonRight;

        public static bool Ready { get; private set; }
        /// <summary>
        /// A single active set, /actions/main; TryInit gives sets[0] its handle.
        /// </summary>
        private static readonly VRActiveActionSet_t[] sets = new VRActiveActionSet_t[1];
        /// <summary>
        /// These struct sizes are passed with each read so the runtime can check them against its
        /// own layout.
        /// </summary>
        private static readonly uint DigitalSize = (uint)Marshal.SizeOf<InputDigitalActionData_t>();
        private static readonly uint AnalogSize = (uint)Marshal.SizeOf<InputAnalogActionData_t>();
        private static readonly uint PoseSize = (uint)Marshal.SizeOf<InputPoseActionData_t>();
        private static readonly uint SetSize = (uint)Marshal.SizeOf<VRActiveActionSet_t>();

        public static Vector2 Move, Turn;
        public static float Fire, Aim;
        public static float SqueezeLeft, SqueezeRight;
        public static Button Interact, Reload, Jump, Crouch, Inventory, Drop, Wheel, Sprint, Menu, Recenter;
        public static Button ClickLeft, ClickRight, GripLeft, GripRight;

        public static HandPose LeftHand, RightHand;
        private static HandPose lastLeft, lastRight;

        // The farthest a controller may be from the head, and the grace period during which a far
        // reading is ignored as a tracking glitch.
        private const float MaxReach = 1.5f;
        private const float ReachHold = 0.3f;
        /// <summary>
        /// -1 means the controller is not currently beyond MaxReach.
        /// </summary>
        private static float farLeftSince = -1f, farRightSince = -1f;
        private static int reachLogs;

        // The SteamVR dashboard is open. None of this is the game's input, so it's kept apart from
        // the action reads.
        public static bool DashboardOpen { get; private set; }

        // Whether this frame's pose was not usable, so the last reported pose is held.
        public static bool LeftHeld, RightHeld;

        public static void TryInit()
        {
            if (Ready) return;
            CVRInput input = OpenVR.Input;
            if (input == null) { Warn("no IVRInput"); return; }
            // The handle is tried first in case a manifest is already loaded. Only if that fails
            // is this manifest set and the handle asked for again. The first failed try is also
            // logged through Warn.
            set = Handle("/actions/main", true);
            if (set == 0)
            {
                string manifest = System.IO.Path.Combine(Application.streamingAssetsPath, "SteamVR", "actions.json");
                EVRInputError setError = input.SetActionManifestPath(manifest);
                if (setError != EVRInputError.None) { Warn("SetActionManifestPath: " + setError); return; }
                set = Handle("/actions/main", true);
            }
            aMove = Act("in/move");             aTurn = Act("in/turn");         aFire = Act("in/fire");
            aAim = Act("in/aim");               aInteract = Act("in/interact"); aReload = Act("in/reload");
            aJump = Act("in/jump");             aCrouch = Act("in/crouch");     aInventory = Act("in/inventory");
            aDrop = Act("in/drop");             aWheel = Act("in/weaponwheel"); aSprint = Act("in/sprint");
            aMenu = Act("in/menu");             aRecenter = Act("in/recenter");
            aClickLeft = Act("in/clickleft");   aClickRight = Act("in/clickright");
            aPoseLeft = Act("in/poseleft");     aPoseRight = Act("in/poseright");
            aSqueezeLeft = Act("in/squeezeleft");   aSqueezeRight = Act("in/squeezeright");
            aGripLeft = Act("in/gripleft");     aGripRight = Act("in/gripright");
            SkeletonLeft = Act("in/skeletonleft");   SkeletonRight = Act("in/skeletonright");
            aHapticLeft = Act("out/hapticleft");    aHapticRight = Act("out/hapticright");
            sets[0].ulActionSet = set;
            // Only the set, move and fire handles gate Ready. Any other action left at 0 reads as
            // idle, since every read treats handle 0 as inactive.
            Ready = set != 0 && aMove != 0 && aFire != 0;
            Plugin.Log.LogInfo(Ready ? "SteamVR Input ready." : "SteamVR Input: action handles missing.");
        }

        // Whether the dashboard is open: asked of the overlay interface directly.
        private static void ReadDashboard()
        {
            // Any exception from the overlay interface reads as a closed dashboard.
            try { DashboardOpen = OpenVR.Overlay != null && OpenVR.Overlay.IsDashboardVisible(); }
            catch { DashboardOpen = false; }
        }

        private static ulong Act(string name) { return Handle("/actions/main/" + name, false); }
        private static ulong Handle(string name, bool isSet)
        {
            ulong h = 0;
            EVRInputError error = isSet ? OpenVR.Input.GetActionSetHandle(name, ref h)
                                        : OpenVR.Input.GetActionHandle(name, ref h);
            // Zero stands for a missing handle everywhere in this class.
            if (error != EVRInputError.None) { Warn($"{name}: {error}"); return 0; }
            return h;
        }

        private static int failures;
        private static void Warn(string msg)
        {
            // One budget of twenty warnings covers all messages; later ones are dropped.
            if (failures++ < 20) Plugin.Log.LogWarning("SteamVR Input: " + msg);
        }

        public static void Update()
        {
            // Read before the Ready check so the dashboard state stays current while the actions
            // are not yet available.
            ReadDashboard();
            // Initialisation is retried every frame until it succeeds.
            if (!Ready) { TryInit(); if (!Ready) return; }
            // When the action state can't be updated, every public value keeps last frame's
            // reading.
            if (OpenVR.Input.UpdateActionState(sets, SetSize) != EVRInputError.None) return;
            Move = Vec2(aMove);                 Turn = Vec2(aTurn);
            Fire = Vec1(aFire);                 Aim = Vec1(aAim);
            SqueezeLeft = Vec1(aSqueezeLeft);   SqueezeRight = Vec1(aSqueezeRight);
            Interact = Digital(aInteract);      Reload = Digital(aReload);      Jump = Digital(aJump);
            Crouch = Digital(aCrouch);          Inventory = Digital(aInventory); Drop = Digital(aDrop);
            Wheel = Digital(aWheel);            Sprint = Digital(aSprint);      Menu = Digital(aMenu);
            Recenter = Digital(aRecenter);
            ClickLeft = Digital(aClickLeft);    ClickRight = Digital(aClickRight);
            GripLeft = Digital(aGripLeft);      GripRight = Digital(aGripRight);
            // Read the poses in the space the headset tracks in, so the grip, the hands and the laser
            // meet the camera wherever the play space keeps it.
            ETrackingUniverseOrigin universe =
                OpenVR.Compositor != null ? OpenVR.Compositor.GetTrackingSpace() : ETrackingUniverseOrigin.TrackingUniverseStanding;
            // Reach runs before Hold, so a far reading it marks invalid is replaced by the last
            // held pose instead of being reported.
            HandPose lp = Reach(Device(ETrackedControllerRole.LeftHand, aPoseLeft, universe), true, ref farLeftSince);
            HandPose rp = Reach(Device(ETrackedControllerRole.RightHand, aPoseRight, universe), false, ref farRightSince);
            // True on frames where Hold returns the last valid pose instead of this frame's.
            LeftHeld = !lp.Valid;
            RightHeld = !rp.Valid;
            LeftHand = Hold(lp, ref lastLeft);
            RightHand = Hold(rp, ref lastRight);
            // The skeletal summary's finger curl, smoothed; a hand without a summary keeps its last values.
            SkeletalLeft = Summary(SkeletonLeft, rawCurlLeft);
            SkeletalRight = Summary(SkeletonRight, rawCurlRight);
            // Frame-rate-independent exponential smoothing with a 50 ms time constant. At 90 Hz,
            // dt is about 0.0111 s, so t = 1 - e^-0.222 ≈ 0.20 per frame. The floor keeps dt
            // positive.
            float t = 1f - Mathf.Exp(-Mathf.Max(Time.unscaledDeltaTime, 0.0001f) / 0.05f);
            for (int f = 0; f < 5; f++)
            {
                // A hand without a summary this frame keeps its smoothed curl unchanged.
                if (SkeletalLeft) CurlLeft[f] += (rawCurlLeft[f] - CurlLeft[f]) * t;
                if (SkeletalRight) CurlRight[f] += (rawCurlRight[f] - CurlRight[f]) * t;
            }
            // The skeleton's local answer moves only while the hand is tracked, with its own, slower,
            // smoothing.
            SkelFrameLeft = Skeleton(SkeletonLeft, true, universe, LeftHand, ref loggedSkelLeft, ref localLeft);
            SkelFrameRight = Skeleton(SkeletonRight, false, universe, RightHand, ref loggedSkelRight, ref localRight);
        }
        // Is either skeleton delivering a summary this frame? Refreshed in Update.
        public static bool SkeletalLeft, SkeletalRight;

        // A controller's own pose, straight from the headset system rather than from the action when
        // the headset reports a device for the role; otherwise the SteamVR pose action.
        private static HandPose Device(ETrackedControllerRole role, ulong action, ETrackingUniverseOrigin universe)
        {
            var system = OpenVR.System;
            if (system != null)
            {
                // If the role has no device, or OpenVRPoses has no pose for it, the pose action is
                // used instead.
                uint device = system.GetTrackedDeviceIndexForControllerRole(role);
                if (device != OpenVR.k_unTrackedDeviceIndexInvalid
                    && OpenVRPoses.Get(device, out Vector3 pos, out Quaternion rot))
                {
                    // Velocity validity is reported separately, so a valid pose may come without
                    // velocity.
                    bool hasVelocity = OpenVRPoses.GetVelocity(device, out Vector3 vel, out Vector3 ang);
                    return new HandPose { Valid = true, Position = pos, Rotation = rot,
                                          HasVelocity = hasVelocity, Velocity = vel, AngularVelocity = ang };
                }
            }
            return Pose(action, universe);
        }

        // A reachable arm is passed through; a controller farther than MaxReach from the head is
        // treated as untracked until it has stayed there for ReachHold.
        private static HandPose Reach(HandPose now, bool left, ref float farSince)
        {
            // Three cases pass through and reset the timer: an invalid pose, an unknown head
            // position, or a distance within 1.5 m (compared squared, 2.25 m²).
            if (!now.Valid
                || !OpenVRPoses.Head(out Vector3 head, out _)
                || (now.Position - head).sqrMagnitude <= MaxReach * MaxReach)
            {
                farSince = -1f;
                return now;
            }
            if (farSince < 0f)
            {
                farSince = Time.unscaledTime;
                // At most twenty such log lines, counted across both hands.
                if (reachLogs++ < 20)
                    Plugin.Log.LogInfo($"[track] {(left ? "left" : "right")} controller {Vector3.Distance(now.Position, head):0.0} m from the head: "
                                     + $"ignored as a tracking glitch for up to {ReachHold:0.0} s.");
            }
            // A reading that stays far for ReachHold (0.3 s) or more is accepted as real.
            if (Time.unscaledTime - farSince >= ReachHold) return now;
            now.Valid = false;
            return now;
        }

        private static HandPose Hold(HandPose now, ref HandPose last)
        {
            // Until a first valid pose arrives, last is default, so the returned pose is invalid
            // too.
            if (now.Valid) { last = now; return now; }
            last.HasVelocity = false;   // the spin of a controller that has just dropped a frame is not there
            return last;
        }

        // One hand's frame: the model's own skeleton, smoothed in the controller's local space and
        // carried out through the controller's pose.
        private static HandFrame Skeleton(ulong action, bool left, ETrackingUniverseOrigin universe,
                                          HandPose controller, ref bool logged, ref LocalFrame local)
        {
            HandFrame skeleton = SkeletonNow(action, left, universe, controller, ref logged);
            // The local frame updates only when both the controller and the skeleton are valid;
            // otherwise it keeps its last value.
            if (controller.Valid && skeleton.Valid)
            {
                Vector3 wrist = skeleton.Wrist, f = skeleton.F, n = skeleton.N;
                if (!local.Valid)
                {
                    // The first valid reading is taken as is, so the frame doesn't grow in from
                    // zero.
                    local = new LocalFrame { Valid = true, Wrist = wrist, F = f, N = n, Length = skeleton.Length };
                }
                else
                {
                    // Same smoothing as the curls, with a 0.6 s time constant: at 90 Hz, t = 1 -
                    // e^-0.0185 ≈ 0.018 per frame.
                    float t = 1f - Mathf.Exp(-Mathf.Max(Time.unscaledDeltaTime, 0.0001f) / 0.6f);
                    local.Wrist += (wrist - local.Wrist) * t;
                    // Slerp between unit vectors, renormalised to keep F and N unit.
                    local.F = Vector3.Slerp(local.F, f, t).normalized;
                    local.N = Vector3.Slerp(local.N, n, t).normalized;
                    local.Length += (skeleton.Length - local.Length) * t;
                }
            }
            // A lost controller gives an invalid frame, while local survives for when tracking
            // returns.
            if (!local.Valid || !controller.Valid) return default;
            // F and N are smoothed separately, so N is projected off F and renormalised to keep
            // the two perpendicular.
            Vector3 ff = local.F, nn = Vector3.ProjectOnPlane(local.N, ff).normalized;
            // From local to world through the controller pose: rotate, then offset by its
            // position.
            return new HandFrame { Valid = true,
                Wrist = controller.Position + controller.Rotation * local.Wrist,
                F = controller.Rotation * ff, N = controller.Rotation * nn, Length = local.Length };
        }
        private static HandFrame SkeletonNow(ulong action, bool left, ETrackingUniverseOrigin universe,
                                             HandPose controller, ref bool logged)
        {
            if (action == 0) return default;
            var data = new InputPoseActionData_t();
            // The bones are only read while the skeleton's pose action is active and its pose
            // valid.
            if (OpenVR.Input.GetPoseActionDataForNextFrame(action, universe, ref data, PoseSize, 0)
                    != EVRInputError.None || !data.bActive || !data.pose.bPoseIsValid) return default;
            // The model's own bone frames, with the z axis flipped into Unity's space.
            if (OpenVR.Input.GetSkeletalBoneData(action, EVRSkeletalTransformSpace.Model,
                    EVRSkeletalMotionRange.WithController, boneBuf) != EVRInputError.None)
                return default;
            // OpenVR is right-handed and Unity left-handed, so each bone position's z is negated.
            Vector3 Bone(int i) => new Vector3(boneBuf[i].position.v0, boneBuf[i].position.v1, -boneBuf[i].position.v2);
            Vector3 wrist = Bone(1), indexKnuckle = Bone(7), middleKnuckle = Bone(12), pinkyKnuckle = Bone(22);
            Vector3 f = middleKnuckle - wrist;
            // The grip locks onto the wrist and the middle knuckle, so the frame's scale is theirs.
            float len = f.magnitude;
            // A span under 2 cm gives an invalid frame, which also keeps the division by len away
            // from zero.
            if (len < 0.02f || len > 0.3f) return default;
            f /= len;
            // The hand's side normal: across the knuckle direction and the line between the two
            // sampled finger bones, mirrored for the left hand.
            Vector3 across = (indexKnuckle - pinkyKnuckle).normalized;
            // The cross product's order swaps with the hand, so both hands' normals point to the
            // same side of the hand.
            Vector3 n = (left ? Vector3.Cross(f, across) : Vector3.Cross(across, f)).normalized;
            var result = new HandFrame { Valid = true, Wrist = wrist, F = f, N = n, Length = len };
            // Logged once per hand, on its first valid frame.
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo($"SteamVR hand skeleton ({(left ? "left" : "right")}), in its model space: wrist {wrist:F3}, "
                                 + $"to knuckles {f:F2}, back of hand {n:F2}, length {len:0.000} m.");
            }
            return result;
        }

        // The five finger curls from the skeletal summary (SteamVR's own estimate from the device),
        // or false when this hand has no skeletal input.
        private static bool Summary(ulong action, float[] curls)
        {
            if (action == 0) return false;
            var data = new VRSkeletalSummaryData_t();
            if (OpenVR.Input.GetSkeletalSummaryData(action, EVRSummaryType.FromDevice, ref data) != EVRInputError.None)
                return false;
            // Written only when the call succeeds, so a failed read leaves the previous values in
            // place.
            curls[0] = data.flFingerCurl0;
            curls[1] = data.flFingerCurl1;
            curls[2] = data.flFingerCurl2;
            curls[3] = data.flFingerCurl3;
            curls[4] = data.flFingerCurl4;
            return true;
        }

        // A button's state and whether either edge happened this frame; an inactive set reads as a
        // button that isn't pressed.
        private static Button Digital(ulong action)
        {
            var data = new InputDigitalActionData_t();
            // An unset handle, a failed read or an inactive action gives a Button with every field
            // false. Pressed and Released are true only on the frame where bChanged reports the
            // change.
            return action == 0 || OpenVR.Input.GetDigitalActionData(action, ref data, DigitalSize, 0) != EVRInputError.None || !data.bActive
                ? default
                : new Button { Down = data.bState, Pressed = data.bState && data.bChanged, Released = !data.bState && data.bChanged };
        }

        private static float Vec1(ulong action)
        {
            var data = new InputAnalogActionData_t();
            // Only the x axis is read.
            return action == 0 || OpenVR.Input.GetAnalogActionData(action, ref data, AnalogSize, 0) != EVRInputError.None || !data.bActive
                ? 0f : data.x;
        }

        private static Vector2 Vec2(ulong action)
        {
            var data = new InputAnalogActionData_t();
            return action == 0 || OpenVR.Input.GetAnalogActionData(action, ref data, AnalogSize, 0) != EVRInputError.None || !data.bActive
                ? Vector2.zero : new Vector2(data.x, data.y);
        }

        private static HandPose Pose(ulong action, ETrackingUniverseOrigin universe)
        {
            var data = new InputPoseActionData_t();
            if (action == 0 || OpenVR.Input.GetPoseActionDataForNextFrame(action, universe, ref data, PoseSize, 0) != EVRInputError.None
                || !data.bActive || !data.pose.bPoseIsValid)
                return default;
            OpenVRPoses.ToUnity(data.pose.mDeviceToAbsoluteTracking, out Vector3 pos, out Quaternion rot);
            // Linear velocity converts like a position, with z negated.
            Vector3 vel = new Vector3(data.pose.vVelocity.v0, data.pose.vVelocity.v1, -data.pose.vVelocity.v2);   // m/s
            // Angular velocity is an axial vector, so the same handedness change negates x and y
            // instead of z.
            Vector3 spin = new Vector3(-data.pose.vAngularVelocity.v0, -data.pose.vAngularVelocity.v1, data.pose.vAngularVelocity.v2);   // rad/s
            return new HandPose { Valid = true, Position = pos, Rotation = rot, HasVelocity = true, Velocity = vel, AngularVelocity = spin };
        }

        public struct HandPose
        {
            public bool Valid;
            public Vector3 Position;
            public Quaternion Rotation;
            // The tracking layer's estimate of the controller's velocity and angular velocity.
            public bool HasVelocity;
            public Vector3 Velocity, AngularVelocity;
        }

        // A pulse on one hand's controller; the strength is scaled by the player's haptics setting.
        public static void Haptic(bool left, float seconds, float amplitude, float frequency = 160f, bool log = true)
        {
            // Pulse trace for diagnostics, off unless LogPulses is set.
            if (LogPulses && log)
            {
                // The frame one up is Haptic's caller; it is only looked up when logging.
                var caller = new System.Diagnostics.StackFrame(1).GetMethod();
                Plugin.Log.LogInfo($"[haptic] {(left ? "left" : "right")} hand "
                                   + $"({(left == VRConfig.LeftHanded ? "weapon" : "free")} hand): {seconds * 1000f:0} ms, "
                                   + $"{amplitude:0.00} at {frequency:0} Hz, from {(caller != null ? caller.DeclaringType?.Name + "." + caller.Name : "?")}.");
            }
            // Scaled before the Ready check. A haptics scale of zero or a non-positive amplitude
            // sends nothing, and the result is clamped to 0 to 1.
            amplitude *= VRConfig.HapticsScale;
            if (!Ready || amplitude <= 0f) return;
            ulong action = left ? aHapticLeft : aHapticRight;
            // A start delay of 0 fires the pulse at once.
            OpenVR.Input.TriggerHapticVibrationAction(action, 0f, seconds, frequency, Mathf.Clamp01(amplitude), 0);
        }
        internal static bool LogPulses;
    }
}
