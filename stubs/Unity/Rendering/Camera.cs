// Stand-in for the Unity engine: Camera with real projection math (written from the plug-in's calls; not Unity's code).
using System.Linq;
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public class Camera : Behaviour
    {
        float? aspectSet;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public bool stereoEnabled => XR.XRSettings.enabled && stereoTargetEye != StereoTargetEyeMask.None && targetTexture == null && (GetComponent<Rendering.Universal.UniversalAdditionalCameraData>()?.allowXRRendering ?? true);

        // The pixel size of what it renders into: its target texture, or the screen, through its viewport rect.
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                var r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        /// <summary>
        /// Once set, an aspect stays for good here, since this stub has no ResetAspect as Unity's
        /// Camera does.
        /// </summary>
        public float aspect { get => aspectSet ?? (pixelHeight > 0 ? pixelRect.width / pixelRect.height : 1f); set => aspectSet = value; }

        Quaternion Rot => transform.rotation;

        // Half the view's height at one metre (perspective) or in metres (orthographic).
        float HalfHeight => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(Rot) * (position - transform.position);
            float s = orthographic ? 1f : l.z;
            float hh = HalfHeight;
            return new Vector3(0.5f + 0.5f * l.x / (hh * aspect * s), 0.5f + 0.5f * l.y / (hh * s), l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float s = orthographic ? 1f : position.z, hh = HalfHeight;
            var l = new Vector3((position.x * 2f - 1f) * hh * aspect * s, (position.y * 2f - 1f) * hh * s, position.z);
            return transform.position + Rot * l;
        }
        public Vector3 ViewportToScreenPoint(Vector3 p) { var r = pixelRect; return new Vector3(r.x + p.x * r.width, r.y + p.y * r.height, p.z); }
        public Vector3 ScreenToViewportPoint(Vector3 p) { var r = pixelRect; return new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z); }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 pos)
        {
            var o = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            return new Ray(o, orthographic ? Rot * Vector3.forward : o - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));

        public static Camera main => GameObject.FindGameObjectsWithTag("MainCamera").Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();
    }
}
