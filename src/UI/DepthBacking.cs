using UnityEngine;
using UnityEngine.Rendering;

namespace SulfurVR.UI
{
    /// <summary>
    /// An invisible quad just behind a world-space HUD rect that writes depth: the HUD's canvases
    /// write none, so without it a hand or the gun drawn after them shows through the card, while a
    /// hand nearer than the card must hide it. The quad is a child of the canvas root, <c>units</c>
    /// of the root's own units behind the rect (a few millimetres: the text in front of it still
    /// passes the depth test). With a shape it follows that rect each frame and turns off with it
    /// (inactive, or its canvas faded under half); without one the owner places it.
    /// </summary>
    internal sealed class DepthBacking : MonoBehaviour
    {
        private static Material material;
        private static Mesh quad;
        private static bool warned;

        private RectTransform parent, shape;
        private CanvasGroup group;
        private MeshRenderer mr;
        private float units;
        private bool follows, shown;

        public bool On => shown && gameObject.activeInHierarchy;

        // Null when there is no parent or no shader to write depth with.
        public static DepthBacking Add(RectTransform parent, RectTransform shape, int sortingOrder, float units)
        {
            if (parent == null || !MakeMaterial()) return null;
            var go = new GameObject("SulfurVR Depth Backing") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            var b = go.AddComponent<DepthBacking>();
            b.mr = go.AddComponent<MeshRenderer>();
            b.mr.sharedMaterial = material;
            // The canvas's own order: among transparent things drawn after the world, with it.
            b.mr.sortingOrder = sortingOrder;
            b.mr.shadowCastingMode = ShadowCastingMode.Off;
            b.mr.receiveShadows = false;
            b.parent = parent;
            b.shape = shape;
            b.follows = shape != null;
            b.units = units;
            b.group = parent.GetComponent<CanvasGroup>();
            if (b.follows) b.Follow();
            else b.Place(Vector2.zero, Vector2.zero, false);
            return b;
        }

        // URP's unlit shader drawn after the world with its colour blended away (Zero, One) and
        // its depth written: nothing shows, but whatever lies behind it is hidden.
        private static bool MakeMaterial()
        {
            if (material != null) return true;
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null)
            {
                if (!warned) Plugin.Log.LogWarning("Depth backing: URP's unlit shader not found: world-space HUD text is not hidden by a nearer hand.");
                warned = true;
                return false;
            }
            material = new Material(sh) { name = "SulfurVR Depth Backing", renderQueue = 3000 };
            material.SetInt("_Surface", 1);         // transparent: after the world's opaque pass
            material.SetInt("_SrcBlend", 0);        // BlendMode.Zero
            material.SetInt("_DstBlend", 1);        // BlendMode.One: the colour behind stays
            material.SetInt("_SrcBlendAlpha", 0);
            material.SetInt("_DstBlendAlpha", 1);
            material.SetInt("_ZWrite", 1);
            material.SetInt("_Cull", 0);            // both faces
            material.hideFlags = HideFlags.HideAndDontSave;
            // A unit square from (0,0) to (1,1): Place stretches it over the rect's corners.
            quad = new Mesh
            {
                name = "SulfurVR Depth Backing",
                vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(1f, 0f, 0f) },
                uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
                hideFlags = HideFlags.HideAndDontSave,
            };
            quad.RecalculateBounds();
            return true;
        }

        // Corners in the parent's local units; an empty rect is off.
        public void Place(Vector2 min, Vector2 max, bool on = true)
        {
            shown = on && max.x > min.x && max.y > min.y;
            if (mr.enabled != shown) mr.enabled = shown;
            if (!shown) return;
            transform.localPosition = new Vector3(min.x, min.y, units);
            transform.localScale = new Vector3(max.x - min.x, max.y - min.y, 1f);
        }

        private void LateUpdate()
        {
            if (follows) Follow();
        }

        private void Follow()
        {
            // A shape destroyed with its owner compares equal to null.
            Rect r = shape != null ? shape.rect : default;
            if (shape == null || !shape.gameObject.activeInHierarchy || (group != null && group.alpha <= 0.5f)
                || r.width <= 0f || r.height <= 0f)
            {
                Place(Vector2.zero, Vector2.zero, false);
                return;
            }
            if (shape == parent) { Place(new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMax)); return; }
            // Min and max after the transform: a flipped axis swaps the corners.
            Vector2 a = parent.InverseTransformPoint(shape.TransformPoint(new Vector3(r.xMin, r.yMin, 0f)));
            Vector2 b = parent.InverseTransformPoint(shape.TransformPoint(new Vector3(r.xMax, r.yMax, 0f)));
            Place(Vector2.Min(a, b), Vector2.Max(a, b));
        }
    }
}
