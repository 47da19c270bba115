// Stand-in for the Unity engine: RectTransform, RectTransformUtility, Canvas, CanvasGroup, CanvasRenderer (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    // The rect follows from the parent's rect, the anchors, sizeDelta and pivot; anchoredPosition is the pivot's
    // offset from the anchor point, read from localPosition. Size, anchor and pivot changes keep the anchored
    // positions of this rect and of its children, as Unity does.
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        Vector2 aMin = new(0.5f, 0.5f), aMax = new(0.5f, 0.5f), size = new(100f, 100f), piv = new(0.5f, 0.5f);

        Rect ParentRect => parent is RectTransform p ? p.Raw() : default;
        Vector2 AnchorPoint(Rect pr) => pr.position + Vector2.Scale(pr.size, aMin + Vector2.Scale(aMax - aMin, piv));

        public Rect rect { get { Canvas.Sync(this); return Raw(); } }
        internal Rect Raw()
        {
            var s = Vector2.Scale(ParentRect.size, aMax - aMin) + size;
            return new Rect(-Vector2.Scale(piv, s), s);
        }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint(ParentRect);
            set { var a = AnchorPoint(ParentRect); localPosition = new Vector3(value.x + a.x, value.y + a.y, localPosition.z); }
        }
        public Vector2 anchorMin { get => aMin; set => Edit(() => aMin = value); }
        public Vector2 anchorMax { get => aMax; set => Edit(() => aMax = value); }
        public Vector2 sizeDelta { get => size; set => Edit(() => size = value); }
        public Vector2 pivot { get => piv; set => Edit(() => piv = value); }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(size, piv);
            set { var d = value - offsetMin; var ap = anchoredPosition + Vector2.Scale(d, Vector2.one - piv); sizeDelta = size - d; anchoredPosition = ap; }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(size, Vector2.one - piv);
            set { var d = value - offsetMax; var ap = anchoredPosition + Vector2.Scale(d, piv); sizeDelta = size + d; anchoredPosition = ap; }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var s = this.size; var ps = ParentRect.size;
            if (i == 0) s.x = size - ps.x * (aMax.x - aMin.x); else s.y = size - ps.y * (aMax.y - aMin.y);
            sizeDelta = s;
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin); fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax); fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        void Edit(Action change)
        {
            var ap = anchoredPosition; var kids = Snap();
            change();
            anchoredPosition = ap; Restore(kids);
        }
        // The children's anchored positions, and deeper where a child stretches with this rect.
        List<(RectTransform, Vector2, object)> Snap()
        {
            var l = new List<(RectTransform, Vector2, object)>();
            foreach (Transform c in this)
                if (c is RectTransform r) l.Add((r, r.anchoredPosition, r.aMin != r.aMax ? r.Snap() : null));
            return l;
        }
        static void Restore(List<(RectTransform, Vector2, object)> l)
        {
            foreach (var (r, ap, sub) in l) { r.anchoredPosition = ap; if (sub != null) Restore((List<(RectTransform, Vector2, object)>)sub); }
        }
        internal void Drive(Vector2 s) { if (size != s) sizeDelta = s; }
    }

    public static class RectTransformUtility
    {
        static Ray ScreenRay(Camera cam, Vector2 p) =>
            cam != null ? cam.ScreenPointToRay(p) : new Ray(new Vector3(p.x, p.y, -1000f), Vector3.forward);

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            Canvas.Sync(rect);
            var ray = ScreenRay(cam, screenPoint);
            if (!new Plane(rect.rotation * Vector3.back, rect.position).Raycast(ray, out float e)) return false;
            worldPoint = ray.GetPoint(e);
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var w)) return false;
            localPoint = rect.InverseTransformPoint(w);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // A root screen-space canvas spans its camera's pixels (Screen's for overlay or without a camera) divided by
    // the scale factor; a camera canvas sits planeDistance ahead of its camera, filling its view.
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        static readonly List<Canvas> live = new();
        RenderMode mode; Camera cam; float plane = 100f;
        public RenderMode renderMode { get => mode; set { mode = value; Place(); } }
        public Camera worldCamera { get => cam; set { cam = value; Place(); } }
        public float planeDistance { get => plane; set { plane = value; Place(); } }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas { get { for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c && c.enabled) return false; return true; } }
        public Canvas rootCanvas { get { var r = this; for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c && c.enabled) r = c; return r; } }
        Camera Cam => mode == RenderMode.ScreenSpaceCamera && cam != null ? cam : null;
        public Rect pixelRect
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.pixelRect;
                var c = Cam;
                return c != null ? new Rect(0, 0, c.pixelWidth, c.pixelHeight) : new Rect(0, 0, Screen.width, Screen.height);
            }
        }

        void OnEnable() => live.Add(this);   // placed at the next canvas update, as screen space needs
        void OnDisable() => live.Remove(this);

        internal void Place()
        {
            if (go == null || mode == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            var px = pixelRect.size;
            var scaler = GetComponent<CanvasScaler>();
            if (scaler != null && scaler.enabled) scaleFactor = scaler.Factor(px);
            rt.Drive(px / scaleFactor);
            var c = Cam;
            Vector3 pos; Quaternion rot; float s;
            if (c == null) { pos = new Vector3(px.x / 2f, px.y / 2f, 0f); rot = Quaternion.identity; s = scaleFactor; }
            else
            {
                var ct = c.transform;
                float h = c.orthographic ? 2f * c.orthographicSize : 2f * plane * Mathf.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad);
                pos = ct.position + ct.forward * plane; rot = ct.rotation; s = h / px.y * scaleFactor;
            }
            var ps = rt.parent != null ? rt.parent.lossyScale : Vector3.one;
            var ls = new Vector3(s / ps.x, s / ps.y, s / ps.z);
            if (rt.localScale != ls) rt.localScale = ls;
            if (rt.rotation != rot) rt.rotation = rot;
            if (rt.position != pos) rt.position = pos;
        }
        // Places the root canvas above t (before a query reads its world placement).
        internal static void Sync(Transform t)
        {
            Canvas top = null;
            for (; t != null; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c && c.enabled) top = c;
            if (top != null && !top.placing) { top.placing = true; try { top.Place(); } finally { top.placing = false; } }
        }
        bool placing;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() { Engine.InputUpdate += PlaceAll; Engine.Render += PlaceAll; }
        static void PlaceAll() { foreach (var c in live.ToArray()) if (c != null) Sync(c.transform); }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        // The enabled groups from t up, stopping after one that ignores its parents.
        internal static IEnumerable<CanvasGroup> Chain(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    yield return g;
                    if (g.ignoreParentGroups) yield break;
                }
        }
    }

    public sealed class CanvasRenderer : Component
    {
        float a = 1f;
        public bool cull { get; set; }
        /// <summary>
        /// `a` is never changed and this stub has no SetAlpha, so GetAlpha always gives 1; Unity
        /// returns the alpha last set with SetAlpha.
        /// </summary>
        public float GetAlpha() => a;
        public float GetInheritedAlpha()
        {
            float r = 1f;
            foreach (var g in CanvasGroup.Chain(transform)) r *= g.alpha;
            return r;
        }
    }
}
