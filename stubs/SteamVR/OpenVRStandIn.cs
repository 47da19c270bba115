// Stand-in for the SteamVR runtime: the device state a host or a test sets (headset, controllers, actions, dashboard) and the haptic pulses the plug-in sent (not Valve's code).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Valve.VR
{
    public static class OpenVRStandIn
    {
        // A tracked device, in the tracking space's Unity coordinates (converted to OpenVR's right-handed ones on the way out).
        public sealed class Device
        {
            public bool Connected, Tracked;
            public Vector3 Position, Velocity, AngularVelocity;
            public Quaternion Rotation = Quaternion.identity;
            // Hand skeleton: 31 bone positions in the hand model's space (Unity coordinates) and the five finger curls; null = none.
            public Vector3[] Bones;
            public float[] Curls;
            public readonly Dictionary<ETrackedDeviceProperty, string> Strings = new();
            public void Set(Vector3 position, Quaternion rotation) { Connected = Tracked = true; Position = position; Rotation = rotation; }
        }

        public sealed record HapticPulse(string Action, string Hand, float Delay, float Duration, float Frequency, float Amplitude, int Frame);

        // SteamVR is running: the OpenVR loader initializes only then.
        public static bool RuntimeUp;
        // The headset's refresh rate and recommended eye texture size, reported when the loader starts.
        public static float RefreshRate = 90f;
        public static int EyeTextureWidth = 2016, EyeTextureHeight = 2240;
        // Device indices: 0 the headset, 1 the left controller, 2 the right.
        public static readonly Device Head = new() { Connected = true }, Left = new(), Right = new();
        public static Device ByIndex(uint i) => i switch { 0 => Head, 1 => Left, 2 => Right, _ => null };
        // Action values by action path (e.g. "/actions/main/in/jump"), taken at each UpdateActionState.
        public static readonly Dictionary<string, bool> Buttons = new(System.StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, Vector2> Axes = new(System.StringComparer.OrdinalIgnoreCase);
        // Which of the manifest's default binding files applies; its pose/skeleton/haptic entries say which hand an action is.
        public static string ControllerType = "knuckles";
        public static ETrackingUniverseOrigin TrackingSpace = ETrackingUniverseOrigin.TrackingUniverseStanding;
        public static bool DashboardVisible, BoundsVisible;
        public static Compositor_FrameTiming FrameTiming;
        public static readonly List<HapticPulse> Haptics = new();
        // The path given to SetActionManifestPath, once it was read.
        public static string ManifestPath { get; internal set; }

        internal static HmdMatrix34_t Matrix(Device d)
        {
            // OpenVR's matrix is S*R*S with S = diag(1, 1, -1); the translation has its z negated.
            Vector3 u = d.Rotation * Vector3.up, f = d.Rotation * Vector3.forward;
            return new HmdMatrix34_t
            {
                m1 = u.x, m2 = -f.x, m3 = d.Position.x,
                m5 = u.y, m6 = -f.y, m7 = d.Position.y,
                m9 = -u.z, m10 = f.z, m11 = -d.Position.z,
            };
        }
        internal static TrackedDevicePose_t Pose(Device d) => d == null ? default : new TrackedDevicePose_t
        {
            bPoseIsValid = d.Connected && d.Tracked,
            mDeviceToAbsoluteTracking = Matrix(d),
            vVelocity = new HmdVector3_t { v0 = d.Velocity.x, v1 = d.Velocity.y, v2 = -d.Velocity.z },
            vAngularVelocity = new HmdVector3_t { v0 = -d.AngularVelocity.x, v1 = -d.AngularVelocity.y, v2 = d.AngularVelocity.z },
        };
    }
}
