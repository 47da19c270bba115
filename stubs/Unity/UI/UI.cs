// Stand-in for Unity's UI package: UnityEngine.UI (graphics, selectables, navigation, raycaster, scaler) (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color col = Color.white;
        bool target = true;
        protected Material m_Material;
        public virtual Color color { get => col; set => col = value; }
        public virtual bool raycastTarget { get => target; set => target = value; }
        static Material ui;
        public static Material defaultGraphicMaterial => ui != null ? ui : ui = new Material(Shader.Find("UI/Default"));
        public virtual Material material { get => m_Material != null ? m_Material : defaultGraphicMaterial; set => m_Material = value; }
        public virtual Material materialForRendering => material;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled }
        float fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f), selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f), fadeDuration = 0.1f
        };
    }

    // Navigation by the explicit links or, in the automatic modes, by geometry: the selectable whose centre lies
    // most squarely and nearest in the direction from this rect's edge.
    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler,
        IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        static readonly List<Selectable> live = new();
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        protected override void OnEnable() { if (!live.Contains(this)) live.Add(this); }
        protected override void OnDisable() => live.Remove(this);

        public virtual bool IsInteractable()
        {
            // Only canvas groups decide here, since this stub has no interactable flag on the
            // Selectable itself, which Unity also checks.
            foreach (var g in CanvasGroup.Chain(transform)) if (!g.interactable) return false;
            return true;
        }

        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            var rt = transform as RectTransform;
            Vector3 local = Quaternion.Inverse(transform.rotation) * dir;
            Vector3 edge = Vector3.zero;
            if (rt != null)
            {
                var r = rt.rect; Vector2 d = local;
                if (d != Vector2.zero) d /= Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.y));
                edge = r.center + Vector2.Scale(r.size, d * 0.5f);
            }
            Vector3 from = transform.TransformPoint(edge);
            float best = float.NegativeInfinity; Selectable pick = null;
            foreach (var s in live)
            {
                if (s == this || s == null || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None) continue;
                var srt = s.transform as RectTransform;
                Vector3 centre = s.transform.TransformPoint(srt != null ? (Vector3)srt.rect.center : Vector3.zero);
                Vector3 v = centre - from;
                float dot = Vector3.Dot(dir, v);
                if (dot <= 0f) continue;
                float score = dot / v.sqrMagnitude;
                if (score > best) { best = score; pick = s; }
            }
            return pick;
        }
        Selectable Find(Selectable link, Navigation.Mode axis, Vector3 dir)
        {
            var n = navigation;
            if (n.mode == Navigation.Mode.Explicit) return link;
            return (n.mode & axis) != 0 ? FindSelectable(transform.rotation * dir) : null;
        }
        public virtual Selectable FindSelectableOnLeft() => Find(navigation.selectOnLeft, Navigation.Mode.Horizontal, Vector3.left);
        public virtual Selectable FindSelectableOnRight() => Find(navigation.selectOnRight, Navigation.Mode.Horizontal, Vector3.right);
        public virtual Selectable FindSelectableOnUp() => Find(navigation.selectOnUp, Navigation.Mode.Vertical, Vector3.up);
        public virtual Selectable FindSelectableOnDown() => Find(navigation.selectOnDown, Navigation.Mode.Vertical, Vector3.down);

        public virtual void OnMove(AxisEventData eventData)
        {
            var to = eventData.moveDir switch
            {
                MoveDirection.Left => FindSelectableOnLeft(), MoveDirection.Right => FindSelectableOnRight(),
                MoveDirection.Up => FindSelectableOnUp(), MoveDirection.Down => FindSelectableOnDown(), _ => null
            };
            if (to != null && to.IsActive()) eventData.selectedObject = to.gameObject;
        }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
        /// <summary>
        /// These handlers do nothing in this stub, whereas Unity's track the pointer and selection
        /// state and apply the colour transition to targetGraphic.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        void Press() { if (IsActive() && IsInteractable()) onClick?.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public static class LayoutRebuilder
    {
        // No layout groups are modelled: rects hold what the code set.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        // Match blends the width and height ratios logarithmically.
        internal float Factor(Vector2 px)
        {
            // Only the match-width-or-height blend is modelled; Unity's Expand and Shrink screen
            // match modes and its ConstantPhysicalSize scale mode do not exist in this stub.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Mathf.Log(px.x / referenceResolution.x, 2f), h = Mathf.Log(px.y / referenceResolution.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(w, h, matchWidthOrHeight));
        }
    }

    // Hits the raycast-target graphics of its canvas (not of nested canvases with their own raycaster) whose rect
    // holds the point as seen by the canvas camera (a rect that can't be inverted holds none); later-drawn (deeper
    // in hierarchy order) first.
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        Canvas Canvas => GetComponent<Canvas>();
        public override Camera eventCamera
        {
            // A world-space canvas without a worldCamera gives null in this stub, whereas Unity
            // falls back to Camera.main; a screen-space camera canvas without one gives null in
            // both.
            get { var c = Canvas; return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; }
        }
        public override int sortOrderPriority { get { var c = Canvas; return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.sortingOrder : int.MinValue; } }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = Canvas;
            if (canvas == null) return;
            var cam = eventCamera;
            var pos = eventData.position;
            var found = new List<RaycastResult>();
            int depth = 0;
            foreach (var g in GetComponentsInChildren<Graphic>())
            {
                depth++;
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.canvasRenderer == null || g.canvasRenderer.cull) continue;
                var gc = g.canvas;
                if (gc != canvas && gc.GetComponent<GraphicRaycaster>() != null) continue;
                bool blocked = false;
                foreach (var grp in CanvasGroup.Chain(g.transform)) if (!grp.blocksRaycasts) { blocked = true; break; }
                if (blocked || !RectTransformUtility.ScreenPointToWorldPointInRectangle(g.rectTransform, pos, cam, out var world)) continue;
                if (g.rectTransform.localToWorldMatrix.determinant == 0f || !g.rectTransform.rect.Contains((Vector2)g.rectTransform.InverseTransformPoint(world))) continue;
                float dist = 0f;
                // With no camera, reversed graphics are never skipped in this stub, whereas Unity
                // by default also drops a graphic that faces away from world forward when no
                // camera is set.
                if (cam != null)
                {
                    var f = cam.transform.forward;
                    if (Vector3.Dot(f, g.transform.rotation * Vector3.forward) <= 0f) continue;
                    dist = Vector3.Dot(f, world - cam.transform.position);
                    if (dist < 0f) continue;
                }
                found.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, distance = dist, depth = depth,
                    sortingOrder = (gc.overrideSorting || gc.isRootCanvas ? gc : canvas.rootCanvas).sortingOrder
                });
            }
            found.Sort((a, b) => b.depth.CompareTo(a.depth));
            resultAppendList.AddRange(found);
        }
    }
}
