// Stand-in for the SteamVR runtime's C# API (openvr_api): the OpenVR interfaces, structs and enums the plug-in calls, answering from OpenVRStandIn (written from the plug-in's calls; not Valve's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace Valve.VR
{
    public enum EVRInputError { None = 0, NameNotFound = 1, WrongType = 2, InvalidHandle = 3, InvalidParam = 4, NoActiveActionSet = 8, InvalidBoneCount = 11, NoData = 13, MismatchedActionManifest = 15 }
    public enum EVRCompositorError { None = 0 }
    public enum ETrackingUniverseOrigin { TrackingUniverseStanding = 1 }
    public enum ETrackedControllerRole { LeftHand = 1, RightHand = 2 }
    public enum ETrackedDeviceProperty { Prop_ModelNumber_String = 1001, Prop_ManufacturerName_String = 1005 }
    public enum ETrackedPropertyError { TrackedProp_Success = 0, TrackedProp_BufferTooSmall = 3, TrackedProp_UnknownProperty = 4, TrackedProp_InvalidDevice = 5 }
    public enum EVRSkeletalTransformSpace { Model = 0 }
    public enum EVRSkeletalMotionRange { WithController = 0 }
    public enum EVRSummaryType { FromDevice = 1 }

    /// <summary>
    /// Holds only nine of the twelve floats of SteamVR's HmdMatrix34_t: m0, m4 and m8 are absent,
    /// so the layout is not the native one.
    /// </summary>
    public struct HmdMatrix34_t { public float m1, m2, m3, m5, m6, m7, m9, m10, m11; }
    public struct HmdVector3_t { public float v0, v1, v2; }
    /// <summary>
    /// Has no v3, which SteamVR's HmdVector4_t has.
    /// </summary>
    public struct HmdVector4_t { public float v0, v1, v2; }
    public struct TrackedDevicePose_t
    {
        public HmdMatrix34_t mDeviceToAbsoluteTracking;
        public HmdVector3_t vVelocity, vAngularVelocity;
        public bool bPoseIsValid;
    }
    public struct InputDigitalActionData_t { public bool bActive, bState, bChanged; }
    public struct InputAnalogActionData_t { public bool bActive; public float x, y; }
    public struct InputPoseActionData_t { public bool bActive; public TrackedDevicePose_t pose; }
    public struct VRActiveActionSet_t { public ulong ulActionSet; }
    /// <summary>
    /// Carries only a position; SteamVR's bone transform also has an orientation quaternion.
    /// </summary>
    public struct VRBoneTransform_t { public HmdVector4_t position; }
    public struct VRSkeletalSummaryData_t { public float flFingerCurl0, flFingerCurl1, flFingerCurl2, flFingerCurl3, flFingerCurl4; }
    public struct Compositor_FrameTiming { public uint m_nSize, m_nNumMisPresented, m_nNumDroppedFrames; public float m_flTotalRenderGpuMs; }

    public static class OpenVR
    {
        public const uint k_unMaxTrackedDeviceCount = 64, k_unTrackedDeviceIndex_Hmd = 0, k_unTrackedDeviceIndexInvalid = 0xFFFFFFFF;
        // Set by the OpenVR loader (Unity.XR.OpenVR) when it initializes; the interfaces are there only while SteamVR runs.
        internal static bool initialized;
        static bool Up => initialized && OpenVRStandIn.RuntimeUp;
        static readonly CVRInput input = new();
        static readonly CVRCompositor compositor = new();
        static readonly CVRSystem system = new();
        static readonly CVROverlay overlay = new();
        static readonly CVRChaperone chaperone = new();
        public static CVRInput Input => Up ? input : null;
        public static CVRCompositor Compositor => Up ? compositor : null;
        public static CVRSystem System => Up ? system : null;
        public static CVROverlay Overlay => Up ? overlay : null;
        public static CVRChaperone Chaperone => Up ? chaperone : null;
    }

    public class CVRSystem
    {
        /// <summary>
        /// Left is always index 1 and right index 2 here, while SteamVR assigns device indices at
        /// run time, so there they vary.
        /// </summary>
        public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole unDeviceType) => unDeviceType switch
        {
            ETrackedControllerRole.LeftHand when OpenVRStandIn.Left.Connected => 1,
            ETrackedControllerRole.RightHand when OpenVRStandIn.Right.Connected => 2,
            _ => OpenVR.k_unTrackedDeviceIndexInvalid,
        };
        public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue, uint unBufferSize, ref ETrackedPropertyError pError)
        {
            var d = OpenVRStandIn.ByIndex(unDeviceIndex);
            if (d == null || !d.Connected) { pError = ETrackedPropertyError.TrackedProp_InvalidDevice; return 0; }
            if (!d.Strings.TryGetValue(prop, out var s)) { pError = ETrackedPropertyError.TrackedProp_UnknownProperty; return 0; }
            if (s.Length + 1 > unBufferSize) { pError = ETrackedPropertyError.TrackedProp_BufferTooSmall; return (uint)s.Length + 1; }
            pchValue.Clear().Append(s);
            pError = ETrackedPropertyError.TrackedProp_Success;
            return (uint)s.Length + 1;
        }
    }

    public class CVRCompositor
    {
        public ETrackingUniverseOrigin GetTrackingSpace() => OpenVRStandIn.TrackingSpace;
        /// <summary>
        /// Both arrays get identical poses here; in SteamVR the game poses are predicted further
        /// ahead than the render poses.
        /// </summary>
        public EVRCompositorError GetLastPoses(TrackedDevicePose_t[] pRenderPoseArray, TrackedDevicePose_t[] pGamePoseArray)
        {
            foreach (var a in new[] { pRenderPoseArray, pGamePoseArray })
                if (a != null) for (uint i = 0; i < a.Length; i++) a[i] = OpenVRStandIn.Pose(OpenVRStandIn.ByIndex(i));
            return EVRCompositorError.None;
        }
        /// <summary>
        /// unFramesAgo is ignored: the same OpenVRStandIn.FrameTiming comes back for any value,
        /// while SteamVR returns the timing of that earlier frame.
        /// </summary>
        public bool GetFrameTiming(ref Compositor_FrameTiming pTiming, uint unFramesAgo)
        {
            if (pTiming.m_nSize != (uint)Marshal.SizeOf<Compositor_FrameTiming>()) return false;
            pTiming = OpenVRStandIn.FrameTiming;
            pTiming.m_nSize = (uint)Marshal.SizeOf<Compositor_FrameTiming>();
            return true;
        }
    }

    public class CVROverlay { public bool IsDashboardVisible() => OpenVRStandIn.DashboardVisible; }
    public class CVRChaperone { public bool AreBoundsVisible() => OpenVRStandIn.BoundsVisible; }

    // SteamVR Input: the action manifest declares the action sets and actions (only those get handles); values come from
    // OpenVRStandIn, taken at UpdateActionState. The default binding file for OpenVRStandIn.ControllerType says which hand
    // a pose, skeleton or haptic action is bound to.
    public class CVRInput
    {
        sealed class Action { public string Name, Type, Hand; public ulong Set; public bool Now, Before; public Vector2 Axis; }
        readonly Dictionary<string, ulong> handles = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<ulong, Action> actions = new();
        readonly HashSet<ulong> sets = new(), activeSets = new();

        public EVRInputError SetActionManifestPath(string pchActionManifestPath)
        {
            if (!File.Exists(pchActionManifestPath)) return EVRInputError.InvalidParam;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(pchActionManifestPath));
                var root = doc.RootElement;
                var hands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (root.TryGetProperty("default_bindings", out var defaults))
                    foreach (var b in defaults.EnumerateArray())
                        if (b.GetProperty("controller_type").GetString() == OpenVRStandIn.ControllerType)
                        {
                            string file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(pchActionManifestPath)), b.GetProperty("binding_url").GetString());
                            if (File.Exists(file)) { using var bd = JsonDocument.Parse(File.ReadAllText(file)); Outputs(bd.RootElement, null, hands); }
                        }
                handles.Clear(); actions.Clear(); sets.Clear(); activeSets.Clear();
                ulong next = 0x1000;
                foreach (var s in root.GetProperty("action_sets").EnumerateArray())
                {
                    string name = s.GetProperty("name").GetString();
                    handles[name] = ++next; sets.Add(next);
                }
                foreach (var a in root.GetProperty("actions").EnumerateArray())
                {
                    string name = a.GetProperty("name").GetString();
                    string set = name.Substring(0, name.IndexOf('/', "/actions/".Length));
                    if (!handles.TryGetValue(set, out var sh)) return EVRInputError.MismatchedActionManifest;
                    hands.TryGetValue(name, out var hand);
                    handles[name] = ++next;
                    actions[next] = new Action { Name = name, Type = a.GetProperty("type").GetString(), Set = sh, Hand = hand };
                }
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
            { return EVRInputError.MismatchedActionManifest; }
            OpenVRStandIn.ManifestPath = pchActionManifestPath;
            return EVRInputError.None;
        }

        // Every "output" in a binding file, with the hand of the nearest "path" around it ("/user/hand/left/...").
        static void Outputs(JsonElement e, string path, Dictionary<string, string> hands)
        {
            if (e.ValueKind == JsonValueKind.Array) { foreach (var x in e.EnumerateArray()) Outputs(x, path, hands); return; }
            if (e.ValueKind != JsonValueKind.Object) return;
            if (e.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String) path = p.GetString();
            if (e.TryGetProperty("output", out var o) && o.ValueKind == JsonValueKind.String && path != null)
                hands[o.GetString()] = path.StartsWith("/user/hand/left", StringComparison.OrdinalIgnoreCase) ? "left"
                    : path.StartsWith("/user/hand/right", StringComparison.OrdinalIgnoreCase) ? "right" : null;
            foreach (var x in e.EnumerateObject()) Outputs(x.Value, path, hands);
        }

        public EVRInputError GetActionSetHandle(string pchActionSetName, ref ulong pHandle)
        {
            if (!handles.TryGetValue(pchActionSetName, out var h) || !sets.Contains(h)) return EVRInputError.NameNotFound;
            pHandle = h; return EVRInputError.None;
        }
        public EVRInputError GetActionHandle(string pchActionName, ref ulong pHandle)
        {
            if (!handles.TryGetValue(pchActionName, out var h) || !actions.ContainsKey(h)) return EVRInputError.NameNotFound;
            pHandle = h; return EVRInputError.None;
        }

        public EVRInputError UpdateActionState(VRActiveActionSet_t[] pSets, uint unSizeOfVRSelectedActionSet)
        {
            if (unSizeOfVRSelectedActionSet != (uint)Marshal.SizeOf<VRActiveActionSet_t>()) return EVRInputError.InvalidParam;
            if (pSets == null || pSets.Length == 0) return EVRInputError.NoActiveActionSet;
            if (pSets.Any(s => !sets.Contains(s.ulActionSet))) return EVRInputError.InvalidHandle;
            activeSets.Clear();
            foreach (var s in pSets) activeSets.Add(s.ulActionSet);
            foreach (var a in actions.Values)
            {
                a.Before = a.Now;
                a.Now = OpenVRStandIn.Buttons.TryGetValue(a.Name, out var b) && b;
                a.Axis = OpenVRStandIn.Axes.TryGetValue(a.Name, out var v) ? v : Vector2.zero;
            }
            return EVRInputError.None;
        }

        EVRInputError Find(ulong h, uint size, uint expected, out Action a, params string[] types)
        {
            if (!actions.TryGetValue(h, out a)) return EVRInputError.InvalidHandle;
            if (size != expected) return EVRInputError.InvalidParam;
            return types.Contains(a.Type) ? EVRInputError.None : EVRInputError.WrongType;
        }
        OpenVRStandIn.Device HandOf(Action a) => a.Hand == "left" ? OpenVRStandIn.Left : a.Hand == "right" ? OpenVRStandIn.Right : null;

        /// <summary>
        /// ulRestrictToDevice is ignored here, in the other getters and in
        /// TriggerHapticVibrationAction; SteamVR limits the result to that input source when it is
        /// not zero.
        /// </summary>
        public EVRInputError GetDigitalActionData(ulong action, ref InputDigitalActionData_t pActionData, uint unActionDataSize, ulong ulRestrictToDevice)
        {
            var e = Find(action, unActionDataSize, (uint)Marshal.SizeOf<InputDigitalActionData_t>(), out var a, "boolean");
            if (e != EVRInputError.None) return e;
            bool on = activeSets.Contains(a.Set);
            pActionData = new InputDigitalActionData_t { bActive = on, bState = on && a.Now, bChanged = on && a.Now != a.Before };
            return EVRInputError.None;
        }
        public EVRInputError GetAnalogActionData(ulong action, ref InputAnalogActionData_t pActionData, uint unActionDataSize, ulong ulRestrictToDevice)
        {
            var e = Find(action, unActionDataSize, (uint)Marshal.SizeOf<InputAnalogActionData_t>(), out var a, "vector1", "vector2", "vector3");
            if (e != EVRInputError.None) return e;
            bool on = activeSets.Contains(a.Set);
            pActionData = new InputAnalogActionData_t { bActive = on, x = on ? a.Axis.x : 0f, y = on && a.Type != "vector1" ? a.Axis.y : 0f };
            return EVRInputError.None;
        }
        /// <summary>
        /// eOrigin is ignored: poses come from OpenVRStandIn.Pose whatever tracking universe is
        /// asked for.
        /// </summary>
        public EVRInputError GetPoseActionDataForNextFrame(ulong action, ETrackingUniverseOrigin eOrigin, ref InputPoseActionData_t pActionData, uint unActionDataSize, ulong ulRestrictToDevice)
        {
            var e = Find(action, unActionDataSize, (uint)Marshal.SizeOf<InputPoseActionData_t>(), out var a, "pose", "skeleton");
            if (e != EVRInputError.None) return e;
            var d = HandOf(a);
            bool on = activeSets.Contains(a.Set) && d != null && d.Connected;
            pActionData = new InputPoseActionData_t { bActive = on, pose = on ? OpenVRStandIn.Pose(d) : default };
            return EVRInputError.None;
        }
        /// <summary>
        /// eTransformSpace and eMotionRange are ignored; every call gives the same positions, with
        /// z negated from OpenVRStandIn's bones.
        /// </summary>
        public EVRInputError GetSkeletalBoneData(ulong action, EVRSkeletalTransformSpace eTransformSpace, EVRSkeletalMotionRange eMotionRange, VRBoneTransform_t[] pTransformArray)
        {
            var e = Find(action, 0, 0, out var a, "skeleton");
            if (e != EVRInputError.None) return e;
            if (pTransformArray == null || pTransformArray.Length != 31) return EVRInputError.InvalidBoneCount;
            var d = HandOf(a);
            if (!activeSets.Contains(a.Set) || d == null || !d.Connected || d.Bones == null) return EVRInputError.NoData;
            for (int i = 0; i < 31; i++)
                pTransformArray[i] = new VRBoneTransform_t { position = new HmdVector4_t { v0 = d.Bones[i].x, v1 = d.Bones[i].y, v2 = -d.Bones[i].z } };
            return EVRInputError.None;
        }
        /// <summary>
        /// eSummaryType is ignored; the curls come from OpenVRStandIn whatever source is asked for.
        /// </summary>
        public EVRInputError GetSkeletalSummaryData(ulong action, EVRSummaryType eSummaryType, ref VRSkeletalSummaryData_t pSkeletalSummaryData)
        {
            var e = Find(action, 0, 0, out var a, "skeleton");
            if (e != EVRInputError.None) return e;
            var d = HandOf(a);
            if (!activeSets.Contains(a.Set) || d == null || !d.Connected || d.Curls == null) return EVRInputError.NoData;
            var c = d.Curls;
            pSkeletalSummaryData = new VRSkeletalSummaryData_t { flFingerCurl0 = c[0], flFingerCurl1 = c[1], flFingerCurl2 = c[2], flFingerCurl3 = c[3], flFingerCurl4 = c[4] };
            return EVRInputError.None;
        }
        /// <summary>
        /// Records the pulse in OpenVRStandIn.Haptics with the current frame count instead of
        /// vibrating a controller.
        /// </summary>
        public EVRInputError TriggerHapticVibrationAction(ulong action, float fStartSecondsFromNow, float fDurationSeconds, float fFrequency, float fAmplitude, ulong ulRestrictToDevice)
        {
            var e = Find(action, 0, 0, out var a, "vibration");
            if (e != EVRInputError.None) return e;
            OpenVRStandIn.Haptics.Add(new OpenVRStandIn.HapticPulse(a.Name, a.Hand, fStartSecondsFromNow, fDurationSeconds, fFrequency, fAmplitude, Time.frameCount));
            return EVRInputError.None;
        }
    }
}
