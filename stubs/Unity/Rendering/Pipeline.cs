// Stand-in for the Unity engine and URP: the render pipeline's callbacks, renderers and renderer features, run once a frame with no pixels drawn (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering.Universal;
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { Transparent = 3000 }

    /// <summary>
    /// Carries no state and has no methods here, unlike Unity's context, which records and submits
    /// rendering commands; callbacks only receive an empty value.
    /// </summary>
    public struct ScriptableRenderContext { }

    // A post-processing volume: its blend weight is what is read and set.
    public class Volume : MonoBehaviour { public float weight = 1f; }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        /// <summary>
        /// Always the default asset here; in Unity a render pipeline set for the current quality
        /// level takes its place.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() => Engine.Render += () =>
        {
            Animator.Advance();
            RenderCameras(Camera.allCameras.OrderBy(c => c.depth).ToList());
        };

        // One pipeline pass over the cameras: each camera's begin, its renderer's features adding their passes, its end; then the context's end.
        internal static void RenderCameras(List<Camera> cameras)
        {
            var ctx = new ScriptableRenderContext();
            foreach (var cam in cameras)
            {
                if (cam == null || !cam.isActiveAndEnabled) continue;
                Raise(beginCameraRendering, ctx, cam);
                if (cam.targetTexture != null && cam.clearFlags == CameraClearFlags.SolidColor) cam.targetTexture.Clear(cam.backgroundColor);
                var data = cam.GetComponent<UniversalAdditionalCameraData>();
                try { (data != null ? data.scriptableRenderer : UniversalAdditionalCameraData.RendererAt(-1))?.Setup(cam); }
                catch (Exception e) { Debug.LogException(e); }
                Raise(endCameraRendering, ctx, cam);
            }
            if (endContextRendering != null)
                foreach (Action<ScriptableRenderContext, List<Camera>> d in endContextRendering.GetInvocationList())
                    try { d(ctx, cameras); } catch (Exception e) { Debug.LogException(e); }
        }
        static void Raise(Action<ScriptableRenderContext, Camera> ev, ScriptableRenderContext ctx, Camera cam)
        {
            if (ev == null) return;
            foreach (Action<ScriptableRenderContext, Camera> d in ev.GetInvocationList())
                try { d(ctx, cam); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None }
    public enum AntialiasingQuality { Low, Medium, High }

    public struct CameraData { public Camera camera; }
    public struct RenderingData { public CameraData cameraData; }

    public class ScriptableRenderer
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new();
        internal void Setup(Camera cam)
        {
            var data = new RenderingData { cameraData = new CameraData { camera = cam } };
            foreach (var f in rendererFeatures.ToArray())
                if (f != null && f.isActive) f.AddRenderPasses(this, ref data);
        }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        /// <summary>
        /// Always true, as nothing here sets it; in URP, SetActive can switch a feature off so that
        /// its passes are skipped.
        /// </summary>
        public bool isActive { get; private set; } = true;
        public virtual void Create() { }
        void OnEnable() => Create();
        public virtual void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData) { }
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public List<ScriptableRenderer> renderers = new();
        public ScriptableRenderer GetRenderer(int index)
        {
            // Any negative index picks the first renderer here, whereas URP treats -1 as the
            // asset's default renderer, which can be a different one.
            if (index < 0) index = 0;
            return index < renderers.Count ? renderers[index] : null;
        }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public int m_RendererIndex = -1;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool allowXRRendering { get; set; } = true;
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform volumeTrigger { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        internal static ScriptableRenderer RendererAt(int index) => (GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?.GetRenderer(index);
        public ScriptableRenderer scriptableRenderer => RendererAt(m_RendererIndex);
        public void SetRenderer(int index) => m_RendererIndex = index;
    }
}
