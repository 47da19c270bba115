using System;
using System.Diagnostics;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using Unity.XR.OpenVR;

namespace SulfurVR.VR
{
	/// <summary>
	/// Active is true only once the OpenVR display subsystem is running.
	/// </summary>
	internal static class XRBoot
	{
		static OpenVRLoader loader;

		public static bool Active { get; private set; }

		/// <summary>
		/// Whether to start in VR: "--novr" and "--vr" on the command line (or SULFURVR_VR=1)
		/// override the setting; the automatic mode starts when SteamVR's server is running.
		/// </summary>
		public static bool ShouldStart()
		{
			var args = Environment.GetCommandLineArgs();
			// "--novr" is checked first, so it wins over "--vr" and the environment variable.
			if (args.Contains("--novr")) return false;
			if (args.Contains("--vr") || Environment.GetEnvironmentVariable("SULFURVR_VR") == "1") return true;
			switch (VRConfig.StartInVR.Value)
			{
				case StartMode.Always: return true;
				case StartMode.Never: return false;
				// Automatic mode starts only when a process named vrserver exists.
				default: return Process.GetProcessesByName("vrserver").Length > 0;
			}
		}

		/// <summary>
		/// Configure OpenVR directly on its settings object, then initialize and start the loader.
		/// </summary>
		public static bool Start()
		{
			try
			{
				var settings = OpenVRSettings.GetSettings(true);
				// The settings are written before the loader is created and initialized.
				settings.StereoRenderingMode = OpenVRSettings.StereoRenderingModes.SinglePassInstanced;
				settings.InitializationType = OpenVRSettings.InitializationTypes.Scene;
				loader = ScriptableObject.CreateInstance<OpenVRLoader>();
				if (!loader.Initialize()) { Plugin.Log.LogError("OpenVR XR loader failed to initialize: staying flat."); return false; }
				if (!loader.Start()) { Plugin.Log.LogError("OpenVR XR loader failed to start: staying flat."); return false; }

				var d = loader.displaySubsystem;
				// A started loader whose display is not running still counts as flat.
				Active = d != null && d.running;
				Plugin.Log.LogInfo($"VR started: display running {d?.running}, eye texture {XRSettings.eyeTextureWidth}x{XRSettings.eyeTextureHeight}, " +
					$"refresh {(d != null && d.TryGetDisplayRefreshRate(out var hz) ? hz : 0f):0} Hz, device {XRSettings.loadedDeviceName}.");

				if (Active)
				{
					QualitySettings.vSyncCount = 0;               // the SteamVR compositor schedules frames
					// -1 removes the frame cap, leaving pacing to the compositor.
					Application.targetFrameRate = -1;
					Application.runInBackground = true;            // the headset keeps rendering while the window is unfocused
					ApplyRenderScale();
					// Raise the LOD bias so distant objects keep more detail in the headset.
					QualitySettings.lodBias = Mathf.Max(QualitySettings.lodBias, 1f) * 2.5f;
					// The Input System drops device input while the window is unfocused by
					// default; the headset's controllers must keep working regardless of focus.
					InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
				}
				return Active;
			}
			catch (Exception e)
			{
				Plugin.Log.LogError("VR start failed: " + e);
				return false;
			}
		}

		/// <summary>
		/// Apply the configured eye-texture render scale and log the resulting eye texture size.
		/// </summary>
		public static void ApplyRenderScale()
		{
			// Example: a configured 1.5 is applied as 1.2, and 0.3 as 0.5.
			float scale = Mathf.Clamp(VRConfig.RenderScale.Value, 0.5f, 1.2f);
			XRSettings.eyeTextureResolutionScale = scale;
			Plugin.Log.LogInfo($"Render scale {scale:0.00}: eye textures {XRSettings.eyeTextureWidth}x{XRSettings.eyeTextureHeight}.");
		}
	}
}
