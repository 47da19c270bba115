/*
 * Moves every root ScreenSpaceOverlay canvas onto a private orthographic camera that renders into
 * a RenderTexture, then shows that texture on a world-space canvas that is placed in front of the
 * headset every LateUpdate. Update reconverts canvases every half second and runs a timed scan for
 * world renderers on the UI camera's layers near its view. Render-pipeline callbacks force those
 * renderers off only while the UI camera renders and turn them back on afterwards. Harmony
 * prefixes keep the game's full-screen renderer features out of the UI camera, and out of the
 * headset camera while a loading screen hides the world. Awake must run first, since every other
 * member uses the static camera, texture and panel it creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using SulfurVR.Dev;
using SulfurVR.VR;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SulfurVR.UI
{
    /// <summary>
    /// ScreenSpaceOverlay UI never reaches a headset eye. This component re-routes every root
    /// overlay canvas to ScreenSpaceCamera with a private camera, renders that camera to a
    /// RenderTexture, and shows the image on a world-space panel the XR cameras render normally.
    /// World renderers that fall into the UI camera's view are kept out of it while it renders.
    /// </summary>
    internal sealed class VRUI : MonoBehaviour
    {
        /// <summary>
        /// Pixel size of the texture and of the panel rect. The UI camera is set up so that one
        /// world unit in its view is one texture pixel, and the panel's local units are pixels as
        /// well.
        /// </summary>
        public const int Width = 1920, Height = 1080;
        /// <summary>
        /// Plane distance for converted canvases. With the UI camera at z = -1, they lie at z = 0,
        /// well inside its 0.01..2 clip range.
        /// </summary>
        private const float CanvasDistance = 1f;

        public static VRUI Instance { get; private set; }
        public static RenderTexture Texture { get; private set; }
        public static Camera UiCamera { get; private set; }
        public static RectTransform Panel { get; private set; }
        /// <summary>
        /// Recomputed at each Place from the game state and VRMenu.Open.
        /// </summary>
        public static bool MenuOpen { get; private set; }
        /// <summary>The layer of the world-space panel, picked from the free layers at start.</summary>
        public static int PanelLayer { get; private set; } = -1;
        /// <summary>
        /// Awake replaces this with the index of the layer named "UI" when that layer exists, and
        /// keeps 5 otherwise.
        /// </summary>
        private static int UiLayer = 5;

        /// <summary>
        /// Full type names resolved by Patch. The part after the last dot is used in logs and is
        /// compared with "SulfurCustomRendering" to find the instancing feature.
        /// </summary>
        private static readonly string[] GameFeatures =
        {
            "PerfectRandom.Sulfur.Core.SulfurCustomRendering",
            "PerfectRandom.Sulfur.Core.ScopeBlurringRendererFeature",
            "PerfectRandom.Sulfur.Core.FullscreenEffects",
        };
        /// <summary>
        /// Set by "uicam gamepasses": an argument of "on" sets this to false so the game's passes
        /// draw in the UI camera, and any other argument sets it to true.
        /// </summary>
        public static bool GamePassesOut = true;
        /// <summary>
        /// Set by "uicam loadingpasses" in the same way: "on" lets the passes draw behind loading
        /// screens.
        /// </summary>
        public static bool LoadingPassesOut = true;
        private static readonly List<string> patchedFeatures = new();
        private static readonly HashSet<Type> loggedUiSkips = new();
        private static readonly HashSet<Type> loggedLoadingSkips = new();
        /// <summary>
        /// Scratch array shared by DescribeView and PixelRect for GetWorldCorners, so no array is
        /// allocated per call.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static Type customRendering;
        /// <summary>
        /// Set after the first failed instancing update and never cleared, so UpdateInstancing is
        /// not tried again.
        /// </summary>
        private static bool instancingUpdateFailed;

        /// <summary>
        /// Root canvases already moved to the UI camera. This set stops them being converted twice
        /// and is walked by MatchChildLayers; destroyed ones are pruned after each scan.
        /// </summary>
        private readonly HashSet<Canvas> converted = new();
        private readonly List<Canvas> childCanvases = new();
        private readonly List<Renderer> childRenderers = new();
        private readonly HashSet<int> loggedLayers = new();
        private readonly List<Image> letterbox = new();
        /// <summary>
        /// Renderers found by the last ScanView near the UI camera's view. offNow holds only those
        /// this object actually forced off during the current UI render, so RestoreView turns back
        /// on nothing else.
        /// </summary>
        private readonly List<Renderer> keptOut = new();
        private readonly List<Renderer> offNow = new();

        private float nextScan;
        private bool wasMenu;
        /// <summary>
        /// Yaw the panel faces. It lags the head's yaw and is re-aimed or eased in Place.
        /// </summary>
        private float panelYaw;
        private bool placed;
        /// <summary>
        /// Counts canvas scans. Since the test is ++layerScan % 30 == 1, MatchChildLayers runs on
        /// the 1st, 31st, 61st… scan, which is about every 15 s at one scan per 0.5 s.
        /// </summary>
        private int layerScan;
        private bool wasLoading;
        private InvPanelMode wasInvPanel;
        private Vector3 reachHead;              // head pose the reach panel's position was set for (re-set only on a real move)

        /// <summary>
        /// Which inventory placement Place used, so that a change between frames is logged once.
        /// </summary>
        private enum InvPanelMode
        {
            None,
            Reach,
            Far,
        }

        /// <summary>
        /// Instance and PanelLayer are set before anything else, because the panel objects created
        /// below take PanelLayer.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            PanelLayer = FreeLayer();

            // ARGB32 keeps alpha. Because the camera clears to zero alpha, parts of the texture no
            // UI draws over stay transparent on the panel.
            Texture = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32)
                { name = "SulfurVR UI", useMipMap = false };
            Texture.Create();

            var camObj = new GameObject("SulfurVR UI Camera");
            // The camera and the panel persist across scene loads; only the canvases pointing at
            // the camera are found again each level.
            DontDestroyOnLoad(camObj);
            UiCamera = camObj.AddComponent<Camera>();
            UiCamera.enabled = true;
            UiCamera.targetTexture = Texture;
            // No stereo target eye, so the headset's stereo setup does not render this camera once
            // per eye.
            UiCamera.stereoTargetEye = StereoTargetEyeMask.None;        // no multipass over both eyes
            UiCamera.clearFlags = CameraClearFlags.SolidColor;
            UiCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // Orthographic size is half the height, 540. Centred at (960, 540), the camera sees x
            // 0..1920 and y 0..1080, which matches the texture pixel for pixel.
            UiCamera.orthographic = true;
            UiCamera.orthographicSize = Height / 2f;
            UiCamera.transform.SetPositionAndRotation(new Vector3(Width / 2f, Height / 2f, -1f), Quaternion.identity);
            UiCamera.nearClipPlane = 0.01f;
            // Near 0.01 and far 2 from z = -1 cover z -0.99..1, which brackets the canvas plane at
            // z = 0.
            UiCamera.farClipPlane = 2f;
            UiLayer = LayerMask.NameToLayer("UI") >= 0 ? LayerMask.NameToLayer("UI") : 5;
            // The mask starts with the UI layer only. ConvertCanvases and MatchLayer add the
            // layers of the game's canvases and their children.
            UiCamera.cullingMask = 1 << UiLayer;
            UiCamera.allowHDR = false;
            UiCamera.allowMSAA = false;
            // A low depth orders this camera ahead of cameras with a higher depth.
            UiCamera.depth = -50f;
            // URP per-camera data. Post-processing and shadows are switched off for the UI
            // texture.
            var uiUrp = camObj.AddComponent<UniversalAdditionalCameraData>();
            uiUrp.renderPostProcessing = false;
            uiUrp.renderShadows = false;

            var panelObj = new GameObject("SulfurVR UI Panel");
            DontDestroyOnLoad(panelObj);
            // The panel lives on its own layer. Place adds this layer to the headset camera's
            // mask, and the view scan leaves it out.
            panelObj.layer = PanelLayer;
            var canvas = panelObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // A sorting order near the top of the range, so this world-space canvas draws above
            // other canvases where they sort together.
            canvas.sortingOrder = 32000;
            Panel = (RectTransform)panelObj.transform;
            // The rect is sized in pixels. Place scales it to metres, so a 1.25 m wide panel gets
            // a scale of 1.25 / 1920 ≈ 0.00065 and is 1080 × 0.00065 ≈ 0.70 m tall.
            Panel.sizeDelta = new Vector2(Width, Height);

            // The texture on a child with an identity rect: the script only places the root panel.
            var imageObj = new GameObject("Image") { layer = PanelLayer };
            // With worldPositionStays false, the child keeps a local identity placement under the
            // panel.
            imageObj.transform.SetParent(Panel, false);
            var raw = imageObj.AddComponent<RawImage>();
            raw.texture = Texture;
            raw.raycastTarget = false;
            var rt = (RectTransform)imageObj.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Anchors stretched from 0 to 1 with zero offsets make the image fill the panel rect
            // exactly.
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            // These subscriptions are undone in OnDestroy. BeginCamera and EndCamera bracket the
            // UI camera's render, and EndContext ends every context.
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            RenderPipelineManager.endCameraRendering += EndCamera;
            RenderPipelineManager.endContextRendering += EndContext;
            SceneManager.sceneLoaded += OnSceneLoaded;
            DevCommands.Register("uicam", UiCamCommand);
            Plugin.Log.LogInfo($"VR UI: {Width}x{Height} texture, panel on layer {PanelLayer}, GPU resident drawer {ResidentDrawer()}.");
        }

        /// <summary>
        /// insideUiRender is cleared before RestoreView, so no renderer stays forced off if this
        /// component goes away in the middle of a render.
        /// </summary>
        private void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= BeginCamera;
            RenderPipelineManager.endCameraRendering -= EndCamera;
            RenderPipelineManager.endContextRendering -= EndContext;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            insideUiRender = false;
            RestoreView();
        }

        /// <summary>
        /// Reads gpuResidentDrawerMode through reflection, giving "n/a" when there is no pipeline
        /// asset or no such property, and the exception type name when the read throws. The result
        /// is for logs only.
        /// </summary>
        private static string ResidentDrawer()
        {
            try
            {
                var pipeline = GraphicsSettings.currentRenderPipeline;
                var v = pipeline != null ? pipeline.GetType().GetProperty("gpuResidentDrawerMode")?.GetValue(pipeline) : null;
                return v != null ? v.ToString() : "n/a";
            }
            catch (Exception e) { return $"unknown ({e.GetType().Name})"; }
        }

        // Picks the highest unnamed layer from 31 down to 8, falling back to 30.
        private static int FreeLayer()
        {
            // Layers 0–7 are Unity's built-in layers, so the search starts at 31 and stops at 8.
            // If every layer from 8 to 31 has a name, 30 is returned regardless.
            for (var l = 31; l >= 8; l--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(l))) return l;
            return 30;
        }

        private static bool UiMode()
        {
            // With no game manager or no player yet, the UI counts as a menu, so the panel is
            // placed and aimed as one.
            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.PlayerScript == null) return true;
            return gm.gameState is GameState.MenuInUI or GameState.PauseMenu or GameState.ReadFile or GameState.Loading or GameState.Inventory or GameState.WorkBench;
        }

        private void Update()
        {
            // Unscaled time keeps this 0.5 s scan running while the game is paused with a time
            // scale of zero.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                ConvertCanvases();
                // The headset runs at its own rate: a frame cap or vsync set by the game is lifted.
                if (QualitySettings.vSyncCount != 0 || Application.targetFrameRate != -1)
                {
                    Plugin.Log.LogInfo($"Frame cap {Application.targetFrameRate} / vsync {QualitySettings.vSyncCount} set by the game: lifted for the headset.");
                    // A vSyncCount of 0 and a targetFrameRate of -1 remove the game's frame limit.
                    // The check runs on every scan, so a cap set again by the game is lifted
                    // again.
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = -1;
                }
            }
            // Runs every frame. It has its own timer and change checks, described on
            // MaybeScanView.
            MaybeScanView();
        }

        // --- Canvas -> camera-space ---------------------------------------------------------

        /// <summary>
        /// Only root canvases move to ScreenSpaceCamera: nested canvases follow their root.
        /// Re-scanned because canvases are created and destroyed between levels.
        /// </summary>
        private void ConvertCanvases()
        {
            // Inactive canvases are included, so hidden menus are converted before they are first
            // shown.
            var canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (var i = 0; i < canvases.Length; i++)
            {
                var c = canvases[i];
                // Nested canvases, canvases already in another render mode, and canvases converted
                // before are skipped.
                if (c == null || !c.isRootCanvas || c.renderMode != RenderMode.ScreenSpaceOverlay
                    || converted.Contains(c)) continue;
                c.renderMode = RenderMode.ScreenSpaceCamera;
                c.worldCamera = UiCamera;
                c.planeDistance = CanvasDistance;
                converted.Add(c);
                // A canvas object on layer 0 joins the UI layer.
                if (c.gameObject.layer == 0) c.gameObject.layer = UiLayer;
                UiCamera.cullingMask |= 1 << c.gameObject.layer;
                // Letterbox bars are collected and kept hidden; the game's black fade goes to the overlays.
                var bars = 0;
                // Inactive children are searched too. Images whose names start with "BlackBar" are
                // collected as letterbox bars; the fade image is handed over only when
                // ViewOverlays has an instance.
                foreach (var img in c.GetComponentsInChildren<Image>(true))
                    if (img.name.StartsWith("BlackBar")) { letterbox.Add(img); bars++; }
                    else if (img.name == "TransparentBlackFade")
                        ViewOverlays.Instance?.AddGameFade(img);
                Plugin.Log.LogInfo($"VR UI: canvas {c.name} (layer {c.gameObject.layer}, order {c.sortingOrder}) now drawn into the panel"
                    + (bars > 0 ? $", {bars} letterbox bar(s) hidden." : "."));
            }
            // Destroyed canvases and images compare equal to null in Unity. They are pruned here
            // so the sets do not grow from level to level.
            converted.RemoveWhere(c => c == null);
            letterbox.RemoveAll(i => i == null);
            // Bars are disabled again on every scan, because the game can enable them after they
            // were collected.
            foreach (var img in letterbox)
                if (img.enabled) img.enabled = false;
            // Nested canvases and renderers draw on their own GameObject's layer, so they are
            // matched to the UI camera's layers every 30th scan.
            if (++layerScan % 30 == 1) MatchChildLayers();
        }

        /// <summary>
        /// Walks every converted canvas and fills the two reused lists with its nested canvases and
        /// renderers, inactive ones included. Clearing the lists afterwards drops the references
        /// until the next walk.
        /// </summary>
        private void MatchChildLayers()
        {
            var moved = 0;
            foreach (var c in converted)
            {
                if (c == null) continue;
                c.GetComponentsInChildren<Canvas>(true, childCanvases);
                foreach (var child in childCanvases) moved += MatchLayer(child.gameObject);
                c.GetComponentsInChildren<Renderer>(true, childRenderers);
                foreach (var child in childRenderers) moved += MatchLayer(child.gameObject);
            }
            childCanvases.Clear();
            childRenderers.Clear();
            if (moved > 0) Plugin.Log.LogInfo($"VR UI: {moved} nested canvas(es) or renderer(s) under the game's canvases moved from Default to the UI layer.");
        }

        /// <summary>Default moves to the UI layer; any other layer is logged once and joins the UI camera's mask.</summary>
        private int MatchLayer(GameObject go)
        {
            var layer = go.layer;
            // Objects already on the panel layer or the UI layer are left alone and not counted.
            if (layer == PanelLayer || layer == UiLayer) return 0;
            if (layer == 0) { go.layer = UiLayer; return 1; }
            // loggedLayers.Add is false for a layer seen before, so each layer is logged once. The
            // mask is widened either way.
            if (loggedLayers.Add(layer))
                Plugin.Log.LogInfo($"VR UI: {DevCommands.PathOf(go.transform)} is on layer {layer} ({LayerMask.LayerToName(layer)}): the UI camera sees that layer too.");
            UiCamera.cullingMask |= 1 << layer;
            return 0;
        }

        // --- view scan ----------------------------------------------------------------------

        private bool insideUiRender;
        private float nextViewScan;
        private float lastViewScan;
        private int quickScans;
        /// <summary>
        /// Starts at int.MinValue, below the -1 used when there is no game manager, so the first
        /// MaybeScanView always sees a change.
        /// </summary>
        private int scannedState = int.MinValue;
        private int scannedIndex = int.MinValue;
        private int scannedMask;
        private object scannedEnv;
        private string scanLevel;
        private double lastScanMs;
        private double maxScanMs;
        private int lastScanTotal;
        private bool scanFailed;
        /// <summary>
        /// World units added on every side of the view box when scanning. The box is 1920 × 1080
        /// units, so 100 is about 5 % of its width.
        /// </summary>
        private const float ViewMargin = 100f;
        /// <summary>
        /// A scan over 1 ms marks the level as slow. Slow levels get fewer quick rescans and a
        /// longer standing gap.
        /// </summary>
        private const double SlowScanMs = 1d;
        private const int MaxLoggedLines = 40;
        private string loggedLevel;
        private int loggedLines;
        private readonly HashSet<Renderer> loggedView = new();

        private bool SlowScans => maxScanMs > SlowScanMs;

        /// <summary>Standing rescan gap: 5 s after fast scans, 25 s once a scan was slow.</summary>
        private float RescanGap => SlowScans ? 25f : 5f;

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Resets placement so the first Place in the new scene aims the panel at the current
            // head yaw, then asks for quick rescans.
            placed = false;
            wasMenu = false;
            wasLoading = false;
            ScanSoon();
        }

        private void ScanSoon()
        {
            // Three quick scans follow. MaybeScanView spaces them 1 s apart, or caps them at one 2
            // s gap once scans are slow.
            nextViewScan = 0f;
            quickScans = 3;
        }

        /// <summary>
        /// Rescans when the level, environment or UI camera mask changes, right away when the game
        /// state changes, and otherwise on the rescan timer.
        /// </summary>
        private void MaybeScanView()
        {
            var gm = StaticInstance<GameManager>.Instance;
            var state = gm != null ? (int)gm.gameState : -1;
            // The environment is compared by reference, as an object, so a swap to a different
            // environment instance counts as a change even within the same level index.
            var env = gm != null ? (object)gm.currentEnvironment : null;
            var index = gm != null ? gm.currentLevelIndex : -1;
            if (index != scannedIndex || env != scannedEnv || UiCamera.cullingMask != scannedMask)
            {
                scannedIndex = index; scannedEnv = env; scannedMask = UiCamera.cullingMask;
                ScanSoon();
            }
            if (state != scannedState)
            {
                scannedState = state;
                nextViewScan = 0f;
            }
            if (Time.unscaledTime < nextViewScan) return;
            // A 25 s gap is set before scanning, so a scan that throws keeps that gap. Only the
            // first failure is logged.
            nextViewScan = Time.unscaledTime + 25f;
            try { ScanView(gm); }
            catch (Exception e)
            {
                if (!scanFailed)
                    Plugin.Log.LogWarning("[uicam] scan failed (next ones not logged): " + e);
                scanFailed = true;
                return;
            }
            var slow = SlowScans;
            if (slow && quickScans > 1) quickScans = 1;
            var delay = quickScans > 0 ? (slow ? 2f : 1f)
                      : !slow && Loading() ? 1f
                      : RescanGap;
            if (quickScans > 0) quickScans--;
            nextViewScan = Time.unscaledTime + delay;
        }

        /// <summary>
        /// Every renderer on the UI camera's layers (other than the panel layer) whose bounds come
        /// near the UI camera's view is kept out of it while it renders.
        /// </summary>
        private void ScanView(GameManager gm)
        {
            // The level key uses the environment id and index when present, and the scene name
            // otherwise. A new key resets the highest scan time, so slowness is judged per level.
            var level = gm != null && gm.currentEnvironment != null
                ? $"{gm.currentEnvironment.id} level {gm.currentLevelIndex}"
                : "scene " + SceneManager.GetActiveScene().name;
            if (level != scanLevel)
            {
                scanLevel = level;
                maxScanMs = 0d;
            }
            var sw = Stopwatch.StartNew();
            // The panel layer is taken out of the tested mask, so the panel itself is never kept
            // out.
            var overlays = UiCamera.cullingMask & ~(1 << PanelLayer);
            var box = ViewBox(ViewMargin);
            keptOut.Clear();
            // This overload skips inactive objects. Canvas graphics draw through CanvasRenderer,
            // which is not a Renderer, so UI elements never land in this list.
            var all = FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            foreach (var r in all)
            {
                if (r == null || (overlays & (1 << r.gameObject.layer)) == 0) continue;
                // A renderer counts when its world bounds overlap the view box grown by
                // ViewMargin. The match is by bounds, not by exact visibility.
                if (r.bounds.Intersects(box)) keptOut.Add(r);
            }
            sw.Stop();
            lastViewScan = Time.unscaledTime;
            lastScanMs = sw.Elapsed.TotalMilliseconds;
            lastScanTotal = all.Length;
            // Logs when this scan beats the level's highest time by more than 25 % and takes at
            // least 0.1 ms. Example: highest 0.8 ms, this scan 1.05 ms, which is above 1.0, so the
            // result is logged.
            var maxRose = lastScanMs > maxScanMs * 1.25 && lastScanMs >= 0.1;
            if (lastScanMs > maxScanMs) maxScanMs = lastScanMs;
            LogView(level, maxRose);
        }

        /// <summary>World-space box of the UI camera's view, grown by MARGIN on every side.</summary>
        private static Bounds ViewBox(float margin)
        {
            // The centre z is -1 + (0.01 + 2) / 2 = 0.005 and the depth is 1.99. Bounds.Expand
            // grows the size by its argument, so margin × 2 adds the margin to each side: with 100
            // the box is 2120 × 1280 × 201.99.
            var p = UiCamera.transform.position;
            var box = new Bounds(new Vector3(p.x, p.y, p.z + (UiCamera.nearClipPlane + UiCamera.farClipPlane) / 2f),
                new Vector3(Width, Height, UiCamera.farClipPlane - UiCamera.nearClipPlane));
            box.Expand(margin * 2f);
            return box;
        }

        private void BeginCamera(ScriptableRenderContext context, Camera cam)
        {
            // Any other camera restores the world renderers, unless it renders inside the UI camera's pass.
            if (cam != UiCamera || UiCamera == null) { if (!insideUiRender) RestoreView(); return; }
            // Leftovers from an earlier render are turned back on first. After that, offNow holds
            // only this pass's renderers.
            RestoreView();
            insideUiRender = true;
            foreach (var r in keptOut) Off(r);
        }

        private void Off(Renderer r)
        {
            // Renderers already forced off are skipped and not recorded, so RestoreView never
            // turns on one this object did not turn off.
            if (r == null || r.forceRenderingOff) return;   // never record another's forced-off renderers
            r.forceRenderingOff = true;
            offNow.Add(r);
        }

        private void EndCamera(ScriptableRenderContext context, Camera cam)
        {
            if (cam != UiCamera) return;
            insideUiRender = false;
            RestoreView();
        }

        /// <summary>Safety net: restores the world renderers at the end of every render context.</summary>
        private void EndContext(ScriptableRenderContext context, List<Camera> cams)
        {
            insideUiRender = false;
            RestoreView();
        }

        private void RestoreView()
        {
            // Most frames have nothing to restore, and this return avoids touching the list.
            if (offNow.Count == 0) return;
            foreach (var r in offNow) if (r != null) r.forceRenderingOff = false;
            offNow.Clear();
        }

        private void LogView(string level, bool maxRose)
        {
            // A new level clears the per-level record, so its renderers are listed again and the
            // line cap starts over.
            var write = level != loggedLevel;
            if (write) { loggedLevel = level; loggedView.Clear(); loggedLines = 0; }
            var box = ViewBox(0f);
            var sb = new StringBuilder();
            var seen = 0;
            foreach (var r in keptOut)
            {
                // Only renderers inside the unmargined view are listed. keptOut.Count in the log
                // also includes those that are only within the margin.
                if (r == null || !r.bounds.Intersects(box)) continue;
                seen++;
                Note(sb, r);
            }
            // Logs on a new level, when the scan time rose, or when a renderer not listed before
            // in this level is in view. Otherwise it stays quiet.
            if (write || maxRose || sb.Length > 0)
                Plugin.Log.LogInfo($"[uicam] {level}: {seen} renderer(s) in the UI camera's view kept out of it, {keptOut.Count} on its layers near the view; "
                    + $"scan of {lastScanTotal} renderers {lastScanMs:0.00} ms (highest in this level {maxScanMs:0.00} ms), rescans every {RescanGap:0} s." + sb);
        }

        private void Note(StringBuilder sb, Renderer r)
        {
            // Each renderer is listed at most once per level, and at most MaxLoggedLines new ones
            // are listed.
            if (!loggedView.Add(r)) return;
            if (++loggedLines > MaxLoggedLines)
            {
                // Only the 41st renderer appends the "more" marker. Later ones add nothing.
                if (loggedLines == MaxLoggedLines + 1) sb.Append("\n  (more, not listed for this level)");
                return;
            }
            sb.Append("\n  ").Append(Describe(r)).Append(": ").Append(Origin(r)).Append(", kept out of the UI camera");
        }

        private static string Describe(Renderer r)
        {
            var b = r.bounds;
            return $"{DevCommands.PathOf(r.transform)} [{r.GetType().Name}, layer {r.gameObject.layer}"
                + $"{(r.enabled ? "" : ", disabled")}] bounds {b.min:F1}..{b.max:F1}";
        }

        /// <summary>Where a renderer comes from: the outermost Canvas above it, else a level object.</summary>
        private static string Origin(Renderer r)
        {
            Canvas canvas = null;
            for (var t = r.transform; t != null; t = t.parent)
                if (t.TryGetComponent(out Canvas c)) canvas = c;
            return canvas == null ? "level object"
                : $"under the canvas {canvas.name} ({canvas.renderMode}{(canvas.worldCamera == UiCamera ? ", UI camera" : "")})";
        }

        /// <summary>
        /// Runs a fresh scan for the dev command, without the margin. "drawn" counts renderers that
        /// are in view, not in keptOut, enabled and not forced off. World-space root canvases and
        /// terrains on the camera's layers are listed as drawn, because the scan cannot keep them
        /// out.
        /// </summary>
        private string DescribeView()
        {
            var layers = UiCamera.cullingMask & ~(1 << PanelLayer);
            var box = ViewBox(0f);
            var excluded = new HashSet<Renderer>(keptOut);
            var sb = new StringBuilder();
            var inView = 0;
            var drawn = 0;
            foreach (var r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || (layers & (1 << r.gameObject.layer)) == 0 || !r.bounds.Intersects(box)) continue;
                inView++;
                var isExcluded = excluded.Contains(r);
                if (!isExcluded && r.enabled && !r.forceRenderingOff) drawn++;
                sb.Append("\n  ").Append(Describe(r)).Append(r.forceRenderingOff ? " forced off" : "")
                    .Append(": ").Append(Origin(r)).Append(isExcluded ? ", excluded" : ", DRAWN (not scanned yet)");
            }
            foreach (var c in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!c.isRootCanvas || c.renderMode != RenderMode.WorldSpace || (layers & (1 << c.gameObject.layer)) == 0) continue;
                ((RectTransform)c.transform).GetWorldCorners(corners);
                // The box starts at the first corner with zero size and takes in the other three,
                // which gives the rect's world-space extent even when it is rotated.
                var bounds = new Bounds(corners[0], Vector3.zero);
                for (var i = 1; i < 4; i++) bounds.Encapsulate(corners[i]);
                if (bounds.Intersects(box))
                    sb.Append($"\n  {DevCommands.PathOf(c.transform)} [world-space Canvas, layer {c.gameObject.layer}] bounds {bounds.min:F1}..{bounds.max:F1}: drawn (UI graphics, never excluded)");
            }
            // Looked up by assembly-qualified name, so the code does not need a compile-time
            // reference to the terrain module. When the module is not loaded, the result is null
            // and terrains are skipped.
            var terrainType = Type.GetType("UnityEngine.Terrain, UnityEngine.TerrainModule");
            if (terrainType != null)
            {
                foreach (var obj in FindObjectsByType(terrainType, FindObjectsSortMode.None))
                {
                    if (obj is Component terrain && (layers & (1 << terrain.gameObject.layer)) != 0)
                        sb.Append($"\n  {DevCommands.PathOf(terrain.transform)} [Terrain, layer {terrain.gameObject.layer}] at {terrain.transform.position:F1}: drawn where it crosses the view (never excluded)");
                }
            }
            return $"UI camera mask {UiCamera.cullingMask:X}, view {box.min:F2}..{box.max:F2}: {inView} renderer(s) on its layers in its view, {drawn} drawn; "
                + $"{keptOut.Count} near the view excluded; last scan {Time.unscaledTime - lastViewScan:0.0} s ago, {lastScanMs:0.00} ms over {lastScanTotal} renderers "
                + $"(highest in this level {maxScanMs:0.00} ms), rescans every {RescanGap:0} s; GPU resident drawer {ResidentDrawer()}; {RendererInfo()}"
                + sb;
        }

        /// <summary>
        /// Reads URP's private renderer index and the renderer's feature list through reflection.
        /// Any exception becomes a short "unknown" note instead of breaking the command output.
        /// </summary>
        private static string RendererInfo()
        {
            try
            {
                var data = UiCamera.GetComponent<UniversalAdditionalCameraData>();
                if (data == null) return "no URP camera data";
                var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                var index = typeof(UniversalAdditionalCameraData).GetField("m_RendererIndex", flags)?.GetValue(data);
                var renderer = data.scriptableRenderer;
                var sb = new StringBuilder($"URP renderer index {index ?? "?"} ({(renderer is not null ? renderer.GetType().Name : "none")})");
                if (renderer is not null
                    && typeof(ScriptableRenderer).GetProperty("rendererFeatures", flags)?.GetValue(renderer) is IList features)
                {
                    sb.Append(features.Count == 0 ? ", no features" : ", features:");
                    foreach (var item in features)
                        sb.Append(item is ScriptableRendererFeature f
                            ? " " + f.name + " [" + f.GetType().Name + (f.isActive ? "" : ", inactive") + "]"
                            : " (null)");
                }
                return sb.ToString();
            }
            catch (Exception e) { return "URP renderer unknown (" + e.GetType().Name + ")"; }
        }

        // --- game render passes ---------------------------------------------------------

        /// <summary>
        /// Patches AddRenderPasses of the game's full-screen renderer features so they can be left
        /// out of the UI camera and, behind loading screens, out of the headset camera.
        /// </summary>
        public static void Patch(Harmony h)
        {
            var prefix = new HarmonyMethod(typeof(VRUI), nameof(NoGamePass));
            var parameters = new[] { typeof(ScriptableRenderer), typeof(RenderingData).MakeByRefType() };
            foreach (var name in GameFeatures)
            {
                // The part after the last dot. With no dot, LastIndexOf gives -1 and the whole
                // name is kept.
                var last = name[(name.LastIndexOf('.') + 1)..];
                try
                {
                    var type = AccessTools.TypeByName(name);
                    var m = type != null ? AccessTools.DeclaredMethod(type, "AddRenderPasses", parameters) : null;
                    if (m == null)
                    {
                        Plugin.Log.LogWarning((type == null ? $"{name} not found" : $"{last}.AddRenderPasses not found")
                            + ": the UI camera and the loading screens keep that feature's passes (the sky can show as blocks on the UI panel).");
                        continue;
                    }
                    h.Patch(m, prefix);
                    patchedFeatures.Add(last);
                    // Remembered so that NoGamePass can tell the instancing feature apart from the
                    // other patched features.
                    if (last == "SulfurCustomRendering") customRendering = type;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"{last} not patched ({e.GetType().Name}: {e.Message}): the UI camera and the loading screens keep its passes.");
                }
            }
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips AddRenderPasses, so the feature adds no pass
        /// to that camera. The checks run in order: the spectator clear camera is always skipped;
        /// the UI camera is skipped when GamePassesOut is set; the hidden headset camera and the
        /// spectator camera are skipped while the world is hidden and LoadingPassesOut is set.
        /// </summary>
        private static bool NoGamePass(ScriptableRendererFeature __instance, ref RenderingData renderingData)
        {
            var cam = renderingData.cameraData.camera;
            if (cam == null) return true;
            // A null instance falls back to the base type, so the once-per-type log sets still get
            // a key.
            var type = __instance != null ? __instance.GetType() : typeof(ScriptableRendererFeature);
            if (cam == SpectatorView.ClearCamera) return false;
            if (GamePassesOut && cam == UiCamera)
            {
                if (loggedUiSkips.Add(type))
                    Plugin.Log.LogInfo($"[uicam] the game's {type.Name} adds no pass to the UI camera (it draws the world, never UI).");
                return false;
            }
            if (LoadingPassesOut && WorldHiddenCamera != null && (cam == WorldHiddenCamera || cam == SpectatorView.Camera))
            {
                if (cam == WorldHiddenCamera && loggedLoadingSkips.Add(type))
                    Plugin.Log.LogInfo($"[uicam] the game's {type.Name} adds no pass to the headset camera while a loading screen hides the world.");
                // Only for the headset camera and only for the instancing feature. Its skipped
                // pass would otherwise leave the trees and grass stale.
                if (cam == WorldHiddenCamera && type == customRendering) KeepInstancingFresh(__instance);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the game's instanced trees and grass updated while their pass is held back
        /// during a loading screen; a failure is reported once and not retried.
        /// </summary>
        private static void KeepInstancingFresh(ScriptableRendererFeature feature)
        {
            // After one failure, this returns at once on every later frame.
            if (instancingUpdateFailed) return;
            try { UpdateInstancing(feature); }
            catch (Exception e)
            {
                instancingUpdateFailed = true;
                Plugin.Log.LogWarning($"[uicam] the instanced trees and grass could not be updated during a loading screen ({e.GetType().Name}: {e.Message}); they catch up on the first frame after it.");
            }
        }

        /// <summary>
        /// NoInlining keeps the direct references to the game's rendering types inside this method.
        /// If a type or member is missing, the exception is raised when this method is compiled on
        /// its first call, inside the caller's try, and not when the caller is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void UpdateInstancing(ScriptableRendererFeature feature)
        {
            var pass = (feature as SulfurCustomRendering)?._instancingPass;
            pass?.treeRendering?.Update();
            pass?.billboardRendering?.Update();
            pass?.tallGrassRendering?.Update();
        }

        // --- dev command --------------------------------------------------------------------

        private string UiCamCommand(string[] args)
        {
            // With no arguments the subcommand is "", the full report. Any unknown subcommand
            // throws with the usage text as its message.
            switch (args.Length != 0 ? args[0] : "")
            {
                case "":
                    return DescribeView() + "\n  " + GamePassesInfo();
                case "shot":
                    // The words after "shot" are joined with spaces, so a file path that contains
                    // spaces survives the argument split.
                    return Shot(args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : null);
                case "gamepasses":
                    if (args.Length > 1) GamePassesOut = args[1] != "on";
                    return GamePassesInfo();
                case "loadingpasses":
                    if (args.Length > 1) LoadingPassesOut = args[1] != "on";
                    return GamePassesInfo();
                case "layers":
                    return LayersInfo(args);
                default:
                    throw new Exception("uicam [shot <file.png> | gamepasses on|off | loadingpasses on|off | layers [n ...]]");
            }
        }

        private string LayersInfo(string[] args)
        {
            var headset = HeadRig.RenderCamera;
            var gm = StaticInstance<GameManager>.Instance;
            var player = gm != null ? gm.PlayerScript : null;
            var weapon = player != null ? player.weaponCamera : null;
            var layers = new List<int>();
            // Layer numbers come from the arguments, and a non-numeric argument throws from
            // int.Parse. With no numbers given, every layer in the weapon camera's mask is
            // reported instead.
            for (var i = 1; i < args.Length; i++) layers.Add(int.Parse(args[i]));
            if (layers.Count == 0 && weapon != null)
                for (var l = 0; l < 32; l++)
                    if ((weapon.cullingMask & (1 << l)) != 0) layers.Add(l);
            // The loading mask is shown only when the hidden camera is the current headset camera.
            var hiding = WorldHiddenCamera != null && WorldHiddenCamera == headset;
            var sb = new StringBuilder("headset camera " + (headset != null ? $"{headset.name} mask {headset.cullingMask:X}" : "none")
                + (hiding ? $", world hidden for loading (mask {hiddenMask:X} after it, {maskBeforeLoading:X} before it)" : "")
                + "; weapon camera " + (weapon != null ? $"mask {weapon.cullingMask:X} ({Layers(weapon.cullingMask)}), enabled {weapon.enabled}" : "none"));
            // Inactive objects are included, so renderers on disabled objects are counted and
            // marked "off".
            var all = FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var layer in layers)
            {
                var count = 0;
                var on = 0;
                var seen = 0;
                var list = new StringBuilder();
                foreach (var r in all)
                {
                    if (r == null || r.gameObject.layer != layer) continue;
                    count++;
                    // "On" means enabled, active in the hierarchy and not forced off. isVisible is
                    // Unity's flag for having been seen by any camera last frame.
                    var isOn = r.enabled && r.gameObject.activeInHierarchy && !r.forceRenderingOff;
                    if (isOn) on++;
                    if (r.isVisible) seen++;
                    if (count <= 8)
                        list.Append("\n      " + DevCommands.PathOf(r.transform) + " [" + r.GetType().Name
                            + (isOn ? "" : ", off") + (r.isVisible ? ", seen by a camera" : "") + "]");
                }
                var drawnByHeadset = headset != null && (headset.cullingMask & (1 << layer)) != 0;
                sb.Append($"\n    layer {layer} ({LayerMask.LayerToName(layer)}): drawn by the headset {(drawnByHeadset ? "yes" : "no")}"
                    + (hiding ? ", after the loading screen " + ((hiddenMask & (1 << layer)) != 0 ? "yes" : "no") : "")
                    + $"; {count} renderer(s), {on} on, {seen} seen by a camera last frame{(count > 8 ? " (first 8)" : "")}:{list}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lists each set bit with its layer name. For example, a mask of 0x21 gives "layers 0
        /// Default, 5 UI", and a mask of 0 gives "no layer".
        /// </summary>
        private static string Layers(int mask)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < 32; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                var name = LayerMask.LayerToName(i);
                sb.Append(sb.Length > 0 ? ", " : "").Append(i).Append(' ')
                    .Append(!string.IsNullOrEmpty(name) ? name : "(unnamed)");
            }
            return sb.Length > 0 ? "layers " + sb : "no layer";
        }

        private static string GamePassesInfo()
        {
            var hidden = WorldHiddenCamera;
            var headset = HeadRig.RenderCamera;
            var fade = ViewOverlays.Instance != null ? ViewOverlays.Instance.GameFade : 0f;
            var sb = new StringBuilder("game passes in the UI camera: " + (GamePassesOut ? "left out" : "DRAWN (as before the fix)")
                + "; in the headset camera behind loading screens: " + (LoadingPassesOut ? "left out" : "DRAWN (as before the fix)")
                + "; patched: " + (patchedFeatures.Count > 0 ? string.Join(", ", patchedFeatures) : "none")
                + "; " + (hidden != null
                    ? $"world hidden from {hidden.name} (mask {hidden.cullingMask:X}) for loading"
                    : "world not hidden" + (headset != null ? $" (headset camera mask {headset.cullingMask:X})" : ""))
                + $", game's black fade {fade:0.00}");
            // The sky readout touches the game's rendering types and may throw, so its failure is
            // appended as a note and the rest of the report is kept.
            try { AppendSkies(sb); }
            catch (Exception e) { sb.Append("; sky unknown (" + e.GetType().Name + ")"); }
            return sb.ToString();
        }

        /// <summary>
        /// NoInlining for the same reason as UpdateInstancing: a missing game type surfaces inside
        /// GamePassesInfo's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AppendSkies(StringBuilder sb)
        {
            var sky = SulfurCustomRendering.instance?._instancingPass?.skyboxRendering;
            AppendSky(sb, "sky", sky?.renderers);
            AppendSky(sb, "sky fading out", sky?.fadingOutRenderers);
        }

        private static void AppendSky(StringBuilder sb, string what, MeshRenderer[] renderers)
        {
            // An empty list adds "no sky" only for the main sky list. An empty fading-out list
            // adds nothing.
            if (renderers == null || renderers.Length == 0)
            {
                if (what == "sky") sb.Append("; no sky drawn by the game's pass");
                return;
            }
            sb.Append($"; {what} drawn by the game's own pass in every camera ({renderers.Length} mesh(es)):");
            foreach (var r in renderers)
            {
                if (r == null) continue;
                var mat = r.sharedMaterial;
                sb.Append($"\n    {DevCommands.PathOf(r.transform)} [layer {r.gameObject.layer}{(r.enabled ? "" : ", renderer disabled")}] "
                    + $"bounds {r.bounds.min:F0}..{r.bounds.max:F0}, material {(mat != null ? mat.name : "-")}"
                    + " (" + (mat != null && mat.shader != null ? mat.shader.name : "-") + ")");
            }
        }

        /// <summary>
        /// Copies the UI texture back to the CPU and reports which pixels hold anything: those with
        /// alpha above 8 of 255. It gives their bounding box and, for the lower-left 640 × 600
        /// corner, the pixel count and mean colour. The PNG is written only when a path is given.
        /// </summary>
        private static string Shot(string path)
        {
            if (Texture == null) throw new Exception("no UI texture");
            const int CornerWidth = 640, CornerHeight = 600;
            var previous = RenderTexture.active;
            var tex = new Texture2D(Texture.width, Texture.height, TextureFormat.RGBA32, false);
            try
            {
                RenderTexture.active = Texture;
                // ReadPixels reads from RenderTexture.active, so the UI texture is made active for
                // the copy. The previous target is put back right after, and again in finally.
                tex.ReadPixels(new Rect(0f, 0f, Texture.width, Texture.height), 0, 0);
                tex.Apply(false);
                RenderTexture.active = previous;
                var pixels = tex.GetPixels32();
                var w = tex.width;
                var h = tex.height;
                var drawn = 0;
                var corner = 0;
                // The minimums start past the texture and the maximums at -1, so the first drawn
                // pixel sets all four. When nothing is drawn, the box is reported as "none".
                int minX = w, minY = h, maxX = -1, maxY = -1;
                long red = 0, green = 0, blue = 0;
                for (var y = 0; y < h; y++)
                {
                    for (var x = 0; x < w; x++)
                    {
                        // The pixel array is row-major from the bottom row up, which is why y
                        // counts from the bottom left.
                        var p = pixels[y * w + x];
                        if (p.a <= 8) continue;
                        drawn++;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                        if (x < CornerWidth && y < CornerHeight)
                        {
                            corner++;
                            red += p.r;
                            green += p.g;
                            blue += p.b;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(path)) System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
                var gm = StaticInstance<GameManager>.Instance;
                var where = gm != null && gm.currentEnvironment != null
                    ? $"{gm.currentEnvironment.id} level {gm.currentLevelIndex}, {gm.gameState}"
                    : "scene " + SceneManager.GetActiveScene().name;
                var box = drawn > 0 ? $"x {minX}..{maxX}, y {minY}..{maxY} (from the bottom left)" : "none";
                // The mean is each channel's sum divided by the corner pixel count. For example,
                // 1000 pixels with a red sum of 128000 give a red mean of 128, printed as "80".
                var mean = corner > 0 ? $", mean colour #{red / corner:X2}{green / corner:X2}{blue / corner:X2}" : "";
                var line = $"[uicam] UI texture ({where}, game passes {(GamePassesOut ? "left out" : "drawn")}): {drawn} px drawn "
                    + $"({100d * drawn / (w * h):0.0}%), box {box}; lower-left corner {corner} px ({100d * corner / (CornerWidth * CornerHeight):0.0}%){mean}"
                    + (string.IsNullOrEmpty(path) ? "" : "; saved to " + path);
                Plugin.Log.LogInfo(line);
                return line;
            }
            finally
            {
                RenderTexture.active = previous;
                // The temporary Texture2D is destroyed even when reading or saving throws.
                Destroy(tex);
            }
        }

        // --- placement ----------------------------------------------------------------------

        private void LateUpdate() => Place();

        /// <summary>
        /// Places the panel in front of the head: only yaw is followed, eased once it drifts past a
        /// threshold. Menus, the inventory (reach or laser), loading screens and the HUD each have
        /// their own distance, drop and width; geometry between the head and the panel pulls it closer.
        /// </summary>
        public void Place()
        {
            if (!HeadRig.HasPose) return;

            var view = HeadRig.RenderCamera;
            if (view != null) view.cullingMask |= 1 << PanelLayer;
            HideWorldWhileLoading(view);

            MenuOpen = UiMode() || VRMenu.Open;
            if (Cinema.Active)
            {
                Panel.SetPositionAndRotation(Cinema.PanelPosition, Cinema.PanelRotation);
                // Cinema gives the width in metres, and dividing by the pixel width gives the
                // uniform scale.
                var cs = Cinema.PanelWidth / Width;
                Panel.localScale = new Vector3(cs, cs, cs);
                placed = false; wasInvPanel = InvPanelMode.None; wasLoading = false;
                return;
            }

            var head = HeadRig.HeadWorldPosition;
            var yaw = HeadRig.HeadWorldRotation.eulerAngles.y;
            // The panel is aimed straight at the head's yaw on its first placement and whenever
            // the menu opens or closes. Within a menu it then stays at that yaw.
            if (!placed || MenuOpen != wasMenu) { panelYaw = yaw; placed = true; }
            wasMenu = MenuOpen;

            // Menu defaults: 1 m ahead, 0.12 m below eye height, 1.25 m wide.
            var distance = 1f;
            var dropback = 0.12f;
            var panelWidth = 1.25f;

            var loading = Loading();
            var invMode = InvPanelMode.None;
            if (MenuOpen && !loading)
            {
                if (InventoryPointer.ReachPanel(out var reach))
                {
                    invMode = InvPanelMode.Reach;
                    // The reach panel is held still until the head has actually moved.
                    if (wasInvPanel != InvPanelMode.Reach || (head - reachHead).sqrMagnitude > 0.36f)
                        reachHead = head;
                    head = reachHead;
                    // Everything scales with the reach distance. For example, a reach of 0.5 m
                    // gives a drop of 0.15 m and a width of 0.7 m.
                    distance = reach; dropback = 0.3f * reach; panelWidth = 1.4f * reach;
                }
                else if (InventoryPointer.InventoryOpen)
                {
                    invMode = InvPanelMode.Far;
                    distance = 1.35f; dropback = 0.14f; panelWidth = 1.85f;
                }
            }
            if (invMode != wasInvPanel)
            {
                if (invMode == InvPanelMode.Reach)
                    Plugin.Log.LogInfo($"[inv] inventory panel within reach: {distance:0.00} m away, {panelWidth:0.00} m wide, held still while open.");
                else if (invMode == InvPanelMode.Far)
                    Plugin.Log.LogInfo($"[inv] inventory panel: {distance:0.00} m away, {panelWidth:0.00} m wide (laser).");
                else if (!MenuOpen)
                    Plugin.Log.LogInfo("[inv] panel back to HUD.");
                else if (loading)
                    Plugin.Log.LogInfo("[inv] panel in loading screen.");
                else
                    Plugin.Log.LogInfo("[inv] panel back at its menu place (1 m).");
            }
            wasInvPanel = invMode;

            // Entering a loading screen aims the panel at the current yaw.
            if (loading && !wasLoading) panelYaw = yaw;
            wasLoading = loading;

            if (loading)
            {
                // Loading screens follow the head outside a 12° dead zone, at a rate of 6 per
                // second. For example, with the head 20° off at 90 fps, the panel turns (20 − 12)
                // × 6/90 ≈ 0.53° that frame.
                var dy = Mathf.DeltaAngle(panelYaw, yaw);
                if (Mathf.Abs(dy) > 12f)
                    panelYaw += (dy - Mathf.Sign(dy) * 12f) * Mathf.Min(1f, Time.unscaledDeltaTime * 6f);
            }
            else if (!MenuOpen)
            {
                // HUD placement: 1.4 m ahead, 0.35 m down and 1.9 m wide. It follows the head
                // outside a wider 30° dead zone, at a rate of 4 per second.
                distance = 1.4f; dropback = 0.35f; panelWidth = 1.9f;
                var dy = Mathf.DeltaAngle(panelYaw, yaw);
                if (Mathf.Abs(dy) > 30f)
                    panelYaw += (dy - Mathf.Sign(dy) * 30f) * Mathf.Min(1f, Time.unscaledDeltaTime * 4f);
            }
            var rot = Quaternion.Euler(0f, panelYaw, 0f);
            // The offset is rotated by yaw only, so the head's pitch and roll do not move the
            // panel.
            var pos = head + rot * new Vector3(0f, -dropback, distance);

            // Level geometry between the head and the panel pulls the panel in front of it,
            // scaled down so it keeps the same apparent size.
            var toPanel = pos - head;
            var span = toPanel.magnitude;
            var gm = StaticInstance<GameManager>.Instance;
            // Only the game's geometry layers are hit, and triggers are ignored. The panel is set
            // 6 cm in front of the hit, and never closer than 0.3 m. The width shrinks by the same
            // ratio, which keeps the panel's apparent size. Example: a HUD span of about 1.44 m
            // with a hit at 0.8 m gives 0.74 m, a ratio of 0.51, and a width of 1.9 → 0.98 m.
            if (gm != null && span > 0.01f
                && Physics.Raycast(head, toPanel / span, out var hit, span, gm.geometryLayer, QueryTriggerInteraction.Ignore))
            {
                var pulled = Mathf.Max(0.3f, hit.distance - 0.06f);
                pos = head + toPanel * (pulled / span);
                panelWidth *= pulled / span;
            }
            Panel.position = pos;
            // Forward runs from the head to the panel, the direction a canvas is viewed along, so
            // the face of the panel looks at the head. The drop below eye height also tilts it up
            // toward the viewer.
            Panel.rotation = Quaternion.LookRotation(pos - head, Vector3.up);

            // The scale is metres per pixel, applied on all axes so the panel keeps its 16:9
            // proportions.
            var s = panelWidth / Width;                                  // width in metres
            Panel.localScale = new Vector3(s, s, s);
        }

        private static bool Loading()
        {
            var gm = StaticInstance<GameManager>.Instance;
            return gm != null && gm.gameState == GameState.Loading;
        }

        // --- world hidden while loading -----------------------------------------------------

        /// <summary>
        /// While a loading screen is up, the headset camera draws the panel layer only; layers the
        /// game adds to it meanwhile are remembered and given back when the screen goes down.
        /// </summary>
        public static Camera WorldHiddenCamera { get; private set; }
        /// <summary>
        /// hiddenMask is the mask given back when the loading screen ends, and it grows with any
        /// layers the game adds meanwhile. maskBeforeLoading is kept only for the logs.
        /// </summary>
        private int hiddenMask, maskBeforeLoading;

        /// <summary>
        /// The world is hidden only while loading, with a headset camera present and Cinema
        /// inactive. A hidden camera gets its mask back when loading ends, when Cinema starts, or
        /// when the headset camera changes; a new headset camera is then hidden in turn. Place has
        /// already added the panel layer, so the saved mask includes it.
        /// </summary>
        private void HideWorldWhileLoading(Camera view)
        {
            var hide = Loading() && view != null && !Cinema.Active;
            var hidden = WorldHiddenCamera;
            if (hidden != null && (!hide || view != hidden))
            {
                hidden.cullingMask = hiddenMask;
                Plugin.Log.LogInfo($"[loadmask] world shown again in {hidden.name}: mask {hiddenMask:X}"
                    + (hiddenMask != maskBeforeLoading ? $" ({maskBeforeLoading:X} before the loading screen, plus {Layers(hiddenMask & ~maskBeforeLoading)} put on it meanwhile)." : " (as before the loading screen)."));
                WorldHiddenCamera = null;
            }
            if (!hide) return;
            if (WorldHiddenCamera == null)
            {
                WorldHiddenCamera = view;
                hiddenMask = maskBeforeLoading = view.cullingMask;
                view.cullingMask = 1 << PanelLayer;
                Plugin.Log.LogInfo($"[loadmask] world hidden from {view.name} for the loading screen: mask {maskBeforeLoading:X}, now {view.cullingMask:X} (the UI panel only).");
                return;
            }
            // Any layer besides the panel layer that shows up during loading is moved into
            // hiddenMask and cleared from the camera. For example, if the game puts layer 9 on the
            // camera, layer 9 is drawn again only after the loading screen.
            var stray = view.cullingMask & ~(1 << PanelLayer);
            if (stray != 0)
            {
                var added = stray & ~hiddenMask;
                hiddenMask |= stray;
                view.cullingMask = 1 << PanelLayer;
                Plugin.Log.LogInfo($"[loadmask] {view.name} was given {Layers(stray)} during the loading screen"
                    + $" ({(added != 0 ? $"{Layers(added)} new to its mask" : "all already in its mask")}): not drawn now, kept for after it.");
            }
        }

        // --- coordinate mapping -----------------------------------------------------------

        /// <summary>Maps a world point onto the panel's pixel grid (origin bottom left); false outside it.</summary>
        public static bool WorldToPixel(Vector3 world, out Vector2 pixel)
        {
            // The panel's local units are pixels with the pivot at the centre, so local x
            // -960..960 maps to pixel 0..1920. The edges count as inside, and the point's distance
            // from the panel plane is ignored.
            var local = Panel.InverseTransformPoint(world);
            pixel = new Vector2(local.x + Width / 2f, local.y + Height / 2f);
            return pixel.x >= 0f && pixel.y >= 0f && pixel.x <= Width && pixel.y <= Height;
        }

        /// <summary>
        /// The reverse of WorldToPixel. The result lies on the panel's plane.
        /// </summary>
        public static Vector3 PixelToWorld(Vector2 pixel) =>
            Panel.TransformPoint(new Vector3(pixel.x - Width / 2f, pixel.y - Height / 2f, 0f));

        /// <summary>The screen rect a UI element covers in the UI camera's texture.</summary>
        public static Rect PixelRect(RectTransform rt)
        {
            // Each corner is projected through the UI camera into its target texture's pixels.
            // Taking the min and max over all four gives a bottom-left-origin rect, the same grid
            // WorldToPixel uses, even for rotated elements.
            rt.GetWorldCorners(corners);
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            for (var i = 0; i < 4; i++)
            {
                Vector2 p = UiCamera.WorldToScreenPoint(corners[i]);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}
