using PerfectRandom.Sulfur.Core;
using SulfurVR.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace SulfurVR.VR
{
    /// <summary>
    /// Cutscenes on a big curved screen (VRConfig.CinemaScreen): while the game plays a cutscene,
    /// its camera draws into a texture instead of the headset, and the headset renders a dark
    /// theater far above the level (<see cref="Theater"/>, posed by HeadRig at the head around
    /// <see cref="Origin"/>) with that texture on a screen in front. The game's UI panel sits low
    /// over the screen's lower edge, so subtitles hang under the picture. When the cutscene ends,
    /// the cutscene camera gets back its own target and eyes.
    /// </summary>
    // Before HeadRig (10000), so its LateUpdate and before-render see this frame's state.
    [DefaultExecutionOrder(9990)]
    internal sealed class Cinema : MonoBehaviour
    {
        private const float Radius = 4.5f;   // metres from the eye to the screen
        private const float Arc = 64f;       // degrees of the view the screen spans
        private const float Drop = 0.15f;    // the screen's middle sits this far below the eye
        private const int TexW = 1920, TexH = 1080;

        public static bool Active { get; private set; }
        public static Camera Theater { get; private set; }
        // Far above any level: nothing of the game is within the theater camera's 50 m.
        public static Vector3 Origin { get; } = new Vector3(0f, 5000f, 0f);
        public static Vector3 PanelPosition { get; private set; }
        public static Quaternion PanelRotation { get; private set; } = Quaternion.identity;
        public static float PanelWidth { get; private set; }

        private GameObject screen;
        private RenderTexture texture;
        // The cutscene camera drawing onto the screen, and what it had before.
        private Camera shown;
        private RenderTexture shownTarget;
        private StereoTargetEyeMask shownEye;

        private void Awake()
        {
            int layer = VRUI.PanelLayer;
            var go = new GameObject("SulfurVR Theater");
            DontDestroyOnLoad(go);
            Theater = go.AddComponent<Camera>();
            Theater.clearFlags = CameraClearFlags.SolidColor;
            Theater.backgroundColor = Color.black;
            Theater.cullingMask = 1 << layer;   // the screen's layer, which is also the UI panel's
            Theater.nearClipPlane = 0.03f;
            Theater.farClipPlane = 50f;
            // Above the game's cameras, so it has the headset's last word if one of them still draws.
            Theater.depth = 100f;
            var data = go.AddComponent<UniversalAdditionalCameraData>();
            data.renderPostProcessing = false;
            data.renderShadows = false;
            Theater.enabled = false;
            Theater.transform.SetPositionAndRotation(Origin, Quaternion.identity);

            texture = new RenderTexture(TexW, TexH, 24, RenderTextureFormat.ARGB32) { name = "SulfurVR Cinema", useMipMap = false };
            texture.Create();

            float half = Arc * 0.5f * Mathf.Deg2Rad;
            float width = Radius * 2f * half, height = width * TexH / TexW;
            screen = new GameObject("SulfurVR Cinema Screen") { layer = layer };
            DontDestroyOnLoad(screen);
            screen.transform.SetPositionAndRotation(Origin + Vector3.down * Drop, Quaternion.identity);
            screen.AddComponent<MeshFilter>().sharedMesh = Curved(half, height);
            var mr = screen.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("UI/Default"))
                { name = "SulfurVR Cinema Screen", mainTexture = texture, color = Color.white, renderQueue = 3000 };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            screen.SetActive(false);

            // The UI panel (16:9) is 80% of the screen's chord wide, just in front of it, with its
            // lowest quarter under the screen's lower edge; it faces the eye.
            PanelWidth = 2f * Radius * Mathf.Sin(half) * 0.8f;
            float panelHeight = PanelWidth * 9f / 16f;
            PanelPosition = Origin + new Vector3(0f, -Drop - height * 0.5f + panelHeight * 0.25f, Radius * Mathf.Cos(half) - 0.1f);
            PanelRotation = Quaternion.LookRotation(PanelPosition - Origin);
        }

        private void OnDestroy()
        {
            Stop("destroyed");
            if (Theater != null) Destroy(Theater.gameObject);
            Theater = null;
            if (screen != null) Destroy(screen);
            if (texture != null) Destroy(texture);
        }

        private void LateUpdate()
        {
            var gm = StaticInstance<GameManager>.Instance;
            bool playing = gm != null && gm.gameState == GameState.Cutscene;
            if (!XRBoot.Active || !VRConfig.CinemaScreen.Value || !playing)
            {
                Stop(playing ? "the cinema screen is off" : "the cutscene is over");
                return;
            }
            // The game can cut to another camera mid-scene: the screen follows it.
            var cam = Pick(gm);
            if (cam != shown)
            {
                GiveBack();
                if (cam != null) Take(cam);
            }
            if (Active) return;
            Active = true;
            Theater.enabled = true;
            screen.SetActive(true);
            Plugin.Log.LogInfo($"[cinema] a cutscene plays on the screen ({(shown != null ? shown.name : "no camera yet")}).");
        }

        private void Stop(string why)
        {
            GiveBack();
            if (!Active) return;
            Active = false;
            if (Theater != null) Theater.enabled = false;
            if (screen != null) screen.SetActive(false);
            Plugin.Log.LogInfo($"[cinema] screen off: {why}.");
        }

        private void Take(Camera cam)
        {
            shown = cam;
            shownTarget = cam.targetTexture;
            shownEye = cam.stereoTargetEye;
            // One plain image into the texture, not a pair of eyes into the headset.
            cam.stereoTargetEye = StereoTargetEyeMask.None;
            cam.targetTexture = texture;
            Plugin.Log.LogInfo($"[cinema] {cam.name} draws onto the screen.");
        }

        private void GiveBack()
        {
            // A camera destroyed with its scene compares equal to null: nothing to give back.
            if (shown != null)
            {
                shown.targetTexture = shownTarget;
                shown.stereoTargetEye = shownEye;
                Plugin.Log.LogInfo($"[cinema] {shown.name} given back its own view.");
            }
            shown = null;
            shownTarget = null;
        }

        // The camera the game shows: its registered current camera, then the main camera, then
        // the deepest enabled one that draws to the screen; never one of the plug-in's own.
        private Camera Pick(GameManager gm)
        {
            var cam = gm.currentCamera;
            if (Usable(cam)) return cam;
            cam = Camera.main;
            if (Usable(cam)) return cam;
            cam = null;
            foreach (var c in Camera.allCameras)
                if (Usable(c) && (cam == null || c.depth > cam.depth)) cam = c;
            return cam;
        }

        private bool Usable(Camera c)
            => c != null && c.isActiveAndEnabled && (c.targetTexture == null || c == shown)
               && c != Theater && c != VRUI.UiCamera && c != SpectatorView.Camera && c != SpectatorView.ClearCamera;

        // A vertical strip of a cylinder around the eye, the texture spread evenly over its angle.
        private static Mesh Curved(float half, float height)
        {
            const int n = 32;
            var v = new Vector3[(n + 1) * 2];
            var uv = new Vector2[v.Length];
            var col = new Color[v.Length];
            var t = new int[n * 6];
            for (int i = 0; i <= n; i++)
            {
                float u = (float)i / n, a = Mathf.Lerp(-half, half, u);
                var p = new Vector3(Mathf.Sin(a) * Radius, 0f, Mathf.Cos(a) * Radius);
                v[2 * i] = p + Vector3.down * (height * 0.5f);
                v[2 * i + 1] = p + Vector3.up * (height * 0.5f);
                uv[2 * i] = new Vector2(u, 0f);
                uv[2 * i + 1] = new Vector2(u, 1f);
                col[2 * i] = col[2 * i + 1] = Color.white;
            }
            // Bottom-left, top-left, top-right, then bottom-right: clockwise seen from the eye.
            for (int i = 0, k = 0; i < n; i++)
            {
                int b = 2 * i;
                t[k++] = b; t[k++] = b + 1; t[k++] = b + 3;
                t[k++] = b; t[k++] = b + 3; t[k++] = b + 2;
            }
            var m = new Mesh { name = "SulfurVR Cinema Screen", vertices = v, uv = uv, colors = col, triangles = t };
            m.RecalculateBounds();
            return m;
        }
    }
}
