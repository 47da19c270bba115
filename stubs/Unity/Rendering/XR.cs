// Stand-in for the Unity engine and XR Plug-in Management: XR settings, the display subsystem, loaders and XR input devices (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
namespace UnityEngine.XR
{
    public static class XRSettings
    {
        // Set by a loader when its display starts and stops.
        public static bool enabled { get; set; }
        public static string loadedDeviceName { get; set; } = "";
        public static bool showDeviceView { get; set; } = true;
        public static float eyeTextureResolutionScale { get; set; } = 1f;
        // The headset's recommended eye texture size (set by a loader); the eye textures are that times the resolution scale.
        public static int deviceEyeTextureWidth, deviceEyeTextureHeight;
        public static int eyeTextureWidth => (int)(deviceEyeTextureWidth * eyeTextureResolutionScale);
        public static int eyeTextureHeight => (int)(deviceEyeTextureHeight * eyeTextureResolutionScale);
    }

    public static class XRDevice
    {
        static readonly Dictionary<Camera, bool> untracked = new();
        public static void DisableAutoXRCameraTracking(Camera camera, bool disabled) { if (camera != null) untracked[camera] = disabled; }
    }

    public interface ISubsystem { void Start(); }

    public class XRDisplaySubsystem : ISubsystem
    {
        public bool running { get; private set; }
        // The headset's refresh rate (set by the loader that made it); 0 when unknown.
        public float refreshRate;
        public void Start() => running = true;
        public bool TryGetDisplayRefreshRate(out float refreshRate) { refreshRate = this.refreshRate; return running && refreshRate > 0; }
    }

    [Flags] public enum InputDeviceCharacteristics : uint { None = 0, HeadMounted = 1, Camera = 2, Controller = 64, Left = 256, Right = 512 }
    public enum XRNode { LeftEye, Head }
    public readonly struct InputFeatureUsage<T> { public InputFeatureUsage(string usageName) { } }
    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<Vector3> devicePosition = new("DevicePosition"), centerEyePosition = new("CenterEyePosition");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new("DeviceRotation"), centerEyeRotation = new("CenterEyeRotation");
    }

    // An XR input device. The stand-ins run no XR input subsystem (the headset is read through OpenVR), so no device is ever valid.
    public struct InputDevice
    {
        public bool isValid => false;
        public string name => null;
        public InputDeviceCharacteristics characteristics => InputDeviceCharacteristics.None;
        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value) { value = default; return false; }
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) { value = Quaternion.identity; return false; }
    }
    public static class InputDevices
    {
        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices) => inputDevices.Clear();
        public static InputDevice GetDeviceAtXRNode(XRNode node) => default;
    }
}

namespace UnityEngine.XR.Management
{
    public abstract class XRLoader : ScriptableObject
    {
        public virtual bool Initialize() => true;
        public virtual bool Start() => true;
        public abstract T GetLoadedSubsystem<T>() where T : class, ISubsystem;
    }

    // A loader that keeps the subsystems it made, by type.
    public abstract class XRLoaderHelper : XRLoader
    {
        protected Dictionary<Type, ISubsystem> m_SubsystemInstanceMap = new();
        public override T GetLoadedSubsystem<T>() => m_SubsystemInstanceMap.TryGetValue(typeof(T), out var s) ? s as T : null;
        protected void StartSubsystem<T>() where T : class, ISubsystem => GetLoadedSubsystem<T>()?.Start();
    }
}
