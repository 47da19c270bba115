// Stand-in for Unity's OpenVR XR plug-in (Unity.XR.OpenVR): the loader and its settings; it starts when OpenVRStandIn says SteamVR runs (written from the plug-in's calls; not Valve's or Unity's code).
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using Valve.VR;

namespace Unity.XR.OpenVR
{
    public class OpenVRSettings : ScriptableObject
    {
        public enum StereoRenderingModes { MultiPass = 0, SinglePassInstanced = 1 }
        public enum InitializationTypes { Scene = 1 }
        public StereoRenderingModes StereoRenderingMode = StereoRenderingModes.SinglePassInstanced;
        public InitializationTypes InitializationType = InitializationTypes.Scene;
        static OpenVRSettings settings;
        public static OpenVRSettings GetSettings(bool create = true)
        {
            if (settings == null && create) settings = CreateInstance<OpenVRSettings>();
            return settings;
        }
    }

    public class OpenVRLoader : XRLoaderHelper
    {
        public XRDisplaySubsystem displaySubsystem => GetLoadedSubsystem<XRDisplaySubsystem>();

        // Fails as OpenVR's init does when no SteamVR server is running.
        public override bool Initialize()
        {
            if (!OpenVRStandIn.RuntimeUp) return false;
            Valve.VR.OpenVR.initialized = true;
            m_SubsystemInstanceMap[typeof(XRDisplaySubsystem)] = new XRDisplaySubsystem { refreshRate = OpenVRStandIn.RefreshRate };
            XRSettings.deviceEyeTextureWidth = OpenVRStandIn.EyeTextureWidth;
            XRSettings.deviceEyeTextureHeight = OpenVRStandIn.EyeTextureHeight;
            return true;
        }

        public override bool Start()
        {
            if (displaySubsystem == null) return false;
            StartSubsystem<XRDisplaySubsystem>();
            XRSettings.enabled = true;
            XRSettings.loadedDeviceName = "OpenVR Display";
            return true;
        }
    }
}
