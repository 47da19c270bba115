using UnityEngine;
using UnityEngine.Rendering;
using SulfurVR.UI;
using SulfurVR.VR;

namespace SulfurVR.Hands
{
    // The two-handed grip's marker: a glint at the gun's front, drawn on top of everything,
    // faded out while the free hand's wrist, palm or fingers lie between it and the eye.
    // One quad of its own on the panel layer, never shadowed.
    internal static class GripGlint
    {
        static Transform glint;
        static Material mat;
        static readonly Color Gold = new Color(0.98f, 0.70f, 0.30f);   // the glint's body
        static readonly Color Hot = new Color(1f, 0.93f, 0.72f);       // its hot core
        static float alpha;            // how present it is (0 unseen .. 1 a good view)
        static float faded;            // what is over it, as a fade (0 clear .. 1 over)
        static float grow = 1f;        // down-sighting swells it
        static int frame = -1;         // the fades advance once per frame
        static bool broken;

        // What each free-hand ball over it means, in the dev panel.
        static readonly string[] BallNames = { "wrist", "palm", "fingers" };
        static int coveredBy = -1;     // which hand ball, or -1
        static bool aimed;
        static float lastDist;

        internal static string Note => !aimed
            ? "not shown"
            : $"{lastDist:0.00} m from the eye, drawn over its gun's front (always on top), alpha {alpha * (1f - faded):0.00}" +
              (grow > 1.01f ? ", ready" : "") +
              "; " + (coveredBy >= 0 ? $"the free hand's {BallNames[coveredBy]} over it" : "no free hand over it") +
              (faded > 0.99f ? ", faded out" : faded > 0.01f ? ", fading" : "");

        /// <summary>
        /// Several calls in one frame are fine: the fades move only on the first, while position,
        /// cover and the quad follow every call.
        /// </summary>
        public static void Place()
        {
            // Hidden while two guns are held, whatever TwoHand reports.
            bool want = TwoHand.GlintTarget(out Vector3 pos, out float a, out bool ready) && !HandRig.IsDual;
            Vector3 toEye = HeadRig.HeadWorldPosition - pos;
            float dist = toEye.magnitude;
            // Within 5 cm of the eye there is no steady direction to face, and the divide below
            // would blow up.
            want = want && dist >= 0.05f;
            if (want) toEye /= dist;
            // The cover test starts at the quad's own spot, 1 cm toward the eye, and runs up to
            // the eye.
            int over = want ? Covering(pos + toEye * 0.01f, toEye, dist - 0.01f) : -1;
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                float dt = Time.unscaledDeltaTime;
                // While the glint is unseen, the cover fade snaps to the cover state, so it never
                // fades in from behind a hand. Otherwise a full fade takes 0.1 s.
                faded = alpha < 0.01f ? (over >= 0 ? 1f : 0f) : Mathf.MoveTowards(faded, over >= 0 ? 1f : 0f, dt / 0.1f);
                // Aims for 0.95 of a when ready, else 0.6, and a full rise takes 0.12 s. Losing
                // the target drops it to 0 at once.
                alpha = want ? Mathf.MoveTowards(alpha, a * (ready ? 0.95f : 0.6f), dt / 0.12f) : 0f;
                // At this rate, going from 1 to 1.35 takes 0.035 s.
                grow = Mathf.MoveTowards(grow, ready ? 1.35f : 1f, dt / 0.1f);
            }

            // A glint under the hand still counts as aimed; the note reports the fade on its own.
            aimed = want && alpha >= 0.01f;
            coveredBy = over;
            lastDist = dist;
            float show = alpha * (1f - faded);
            // Under 1% the quad is hidden rather than drawn nearly clear.
            if (!want || show < 0.01f) { if (glint != null && glint.gameObject.activeSelf) glint.gameObject.SetActive(false); return; }
            // A failed build leaves glint null, so the next call tries again unless the shader was
            // missing.
            if (glint == null && !Build()) return;

            float now = Time.unscaledTime;
            // The alpha pulses between 85% and 100% of show, about once every 1.26 s.
            mat.color = new Color(1f, 1f, 1f, show * (0.85f + 0.15f * Mathf.Sin(now * 5f)));  // the whole quad drawn from the shader's texture, tinted
            // Faces the eye and spins 25 degrees a second about the line of sight.
            glint.SetPositionAndRotation(pos + toEye * 0.01f,
                Quaternion.LookRotation(-toEye, Vector3.up) * Quaternion.Euler(0f, 0f, now * 25f));
            // Unscaled the quad is 1 m across, so this is 3 cm, or 4.05 cm at full grow.
            float s = 0.03f * grow;                                   // small, growing down-sighting
            glint.localScale = new Vector3(s, s, 1f);
            if (!glint.gameObject.activeSelf) glint.gameObject.SetActive(true);
        }

        // Which of the free hand's balls (HandRig.HandFrame: wrist, palm, fingers) lies
        // on the line from the glint to the eye, or -1.
        static int Covering(Vector3 g, Vector3 toEye, float dist)
        {
            if (!HandRig.HandFrame(!VRConfig.LeftHanded, out Vector3 from, out Vector3 depth, out Vector3 across, out float s))
                return -1;
            // The balls sit along the hand frame, scaled by s: the wrist at from, the palm 0.5 s
            // along, the fingers 1.35 s along. With s = 0.1 the palm ball is 5 cm along with a 5.5
            // cm radius.
            Vector3[] c = { from, from + depth * (0.5f * s) - across * (0.1f * s),
                from + depth * (1.35f * s) - across * (0.05f * s) };
            float[] rr = { 0.35f * s, 0.55f * s, 0.45f * s };
            // Checked as wrist, palm, fingers; the first hit wins.
            for (int k = 0; k < 3; k++)
            {
                Vector3 d = c[k] - g;
                float t = Vector3.Dot(d, toEye);
                if (t <= 0f || t >= dist) continue;       // behind the glint, or behind the eye
                // Compares the squared distance from the ball's centre to the sight line.
                if ((d - toEye * t).sqrMagnitude < rr[k] * rr[k]) return k;
            }
            return -1;
        }


        static bool Build()
        {
            // A missing panel layer is retried on the next call; a missing shader is not.
            if (broken || VRUI.PanelLayer < 0) return false;
            Shader sh = Shader.Find("UI/Default");
            if (sh == null) { broken = true; Plugin.Log.LogWarning("[twohand] UI/Default shader not found: no glint on the gun's front."); return false; }
            mat = new Material(sh) { name = "SulfurVR Grip Glint", mainTexture = GlintTexture(),
                renderQueue = (int)RenderQueue.Transparent };
            // Depth test turned off through the UI shader's own property.
            mat.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);  // always on top of the body and the scenery
            // Kept through asset unloads, as the object is kept across scene loads.
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var go = new GameObject("SulfurVR Grip Glint") { layer = VRUI.PanelLayer };
            Object.DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.sortingOrder = 31978;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            glint = go.transform;
            // Starts hidden; Place shows it once it is positioned.
            go.SetActive(false);
            return true;
        }

        static Mesh Quad()
        {
            var m = new Mesh { name = "SulfurVR Grip Glint" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            // UI/Default multiplies by vertex colour, so white leaves the tint to mat.color.
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // Wide bounds keep culling from dropping the quad.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 10f);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        // A point of gold: a soft body, a faint wide halo, and a thin cross, fading to
        // nothing at the edge; the whole quad takes the tint.
        static Texture2D GlintTexture()
        {
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "SulfurVR Grip Glint", wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float core = Mathf.Exp(-r * r / 0.02f);
                    float halo = Mathf.Exp(-r * r / 0.12f) * 0.35f;
                    float rays = (Mathf.Exp(-Mathf.Abs(u) / 0.03f) + Mathf.Exp(-Mathf.Abs(v) / 0.03f))
                        * Mathf.Clamp01(1f - r) * 0.75f;              // a cross: four faint rays, crossed at the centre
                    // Edge fade: full inside r = 0.8 and gone at r = 1, so the corners are clear.
                    float a = Mathf.Clamp01(core + halo + rays) * Mathf.Clamp01((1f - r) * 5f);
                    // Fully the hot colour where core >= 1/1.3, which is within about r = 0.07.
                    Color c = Color.Lerp(Gold, Hot, Mathf.Clamp01(core * 1.3f));
                    px[y * n + x] = new Color(c.r, c.g, c.b, a);
                }
            t.SetPixels(px);
            // The CPU copy is dropped, so any later SetPixels on this texture would fail.
            t.Apply(false, makeNoLongerReadable: true);
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }
    }
}
