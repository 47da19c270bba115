using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SulfurVR.Hands;
using SulfurVR.Input;
using SulfurVR.VR;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI.Inventory;

namespace SulfurVR.UI
{
    // What the laser hands the inventory each frame. Pixel is on the UI panel (origin bottom
    // left), valid with HasPixel; Pressed is the laser button's edge, Held its level.
    internal struct LaserInput
    {
        public bool HasPixel;
        public Vector2 Pixel;
        public bool Left;        // the laser is in the left hand
        public bool OnButton;    // a clickable UI button lies under Pixel
        public bool Pressed;
        public bool Held;
        public bool NoLaser;     // no beam this frame (no menu up, or its hand untracked)
    }

    // What the inventory wants drawn: the beam bends to SnapPixel and rings it; a finger in the
    // panel gets a dot, the other hand a ring of its own.
    internal struct LaserView
    {
        public bool Active, Holding, ConsumedPress, OnTarget, HasSnap;
        public Vector2 SnapPixel;
        public float RingPixels;
        public Color RingColor;
        public bool FingerPoints;
        public Vector2 FingerPixel;
        public bool HideBeam, HandRing;
        public Vector2 HandRingPixel;
        public float HandRingPixels;
        public Color HandRingColor;
    }

    // The menu laser: while a menu or the inventory is up, a beam from one controller (the hand
    // that pulled its trigger last) to the UI panel. The inventory gets it first (and runs its
    // hand grab even without it); a press it leaves goes to the UI under the beam through the
    // EventSystem, as a mouse would: the canvases VRUI draws on its UI camera, whose screen pixels
    // are the panel's pixels.
    [DefaultExecutionOrder(10030)]
    internal sealed class LaserPointer : MonoBehaviour
    {
        private const float Reach = 20f;      // m; the panel farther than this is not hit
        private const float Stub = 0.5f;      // m of beam when it misses the panel
        private const int RingPoints = 32;
        private static readonly Color Faint = new Color(0.98f, 0.76f, 0.36f, 0.35f);

        private bool left;
        private readonly bool[] wasDown = new bool[2];
        private LineRenderer beam, ring, finger, handRing;
        private GameObject hovered, pressed;
        private Vector2 pressAt;
        private float nextErrorLog;

        private static readonly List<RaycastResult> hits = new List<RaycastResult>();
        private static readonly Vector3[] circle = new Vector3[RingPoints];

        private void Awake()
        {
            left = VRConfig.LeftHanded;
            Build();
        }

        private void LateUpdate()
        {
            if (!XRBoot.Active) return;
            try { Tick(); }
            catch (Exception e)
            {
                if (Time.unscaledTime >= nextErrorLog)
                {
                    nextErrorLog = Time.unscaledTime + 5f;
                    Plugin.Log.LogWarning("[laser] " + e);
                }
                pressed = hovered = null;
                Hide();
            }
        }

        private void Tick()
        {
            if (beam == null) Build();
            // The buttons' edges are taken from their levels, once a frame.
            bool downL = SteamVRInput.ClickLeft.Down, downR = SteamVRInput.ClickRight.Down;
            bool pressL = downL && !wasDown[1], pressR = downR && !wasDown[0];
            wasDown[1] = downL; wasDown[0] = downR;

            bool on = Wanted();
            // The hand that clicks takes the laser, and its click counts at once.
            if (on && (left ? pressR && !pressL : pressL && !pressR))
            {
                left = !left;
                Plugin.Log.LogInfo($"[laser] the laser goes to the {(left ? "left" : "right")} hand.");
            }

            var input = new LaserInput { Left = left, NoLaser = true };
            Vector3 from = default, dir = default, hit = default;
            if (on && HandRig.ControllerPose(left, out from, out Quaternion rot))
            {
                dir = rot * Quaternion.Euler(VRConfig.GripPitch.Value, 0f, 0f) * Vector3.forward;
                input.NoLaser = false;
                input.Pressed = left ? pressL : pressR;
                input.Held = left ? downL : downR;
                if (PanelHit(from, dir, out hit) && VRUI.WorldToPixel(hit, out Vector2 px))
                {
                    input.HasPixel = true;
                    input.Pixel = px;
                    input.OnButton = ButtonAt(px);
                }
            }

            // Every frame, laser or not: the hand grab lives in the inventory's tick.
            LaserView view = InventoryPointer.Instance != null ? InventoryPointer.Instance.Tick(input) : default;
            Route(input, view);
            Draw(input, view, from, dir, hit);
        }

        // A menu, the VR options or the inventory on the panel; not a loading screen, nor the
        // SteamVR dashboard.
        private static bool Wanted()
        {
            if (VRUI.Panel == null || SteamVRInput.DashboardOpen) return false;
            var gm = StaticInstance<GameManager>.Instance;
            if (gm != null && gm.gameState == GameState.Loading) return false;
            return VRUI.MenuOpen || VRMenu.Open || InventoryPointer.InventoryOpen;
        }

        // Where the ray meets the panel's plane from its front, within Reach.
        private static bool PanelHit(Vector3 from, Vector3 dir, out Vector3 hit)
        {
            hit = default;
            Vector3 n = VRUI.Panel.forward;
            float along = Vector3.Dot(dir, n);
            if (along < 1e-4f) return false;
            float t = Vector3.Dot(VRUI.Panel.position - from, n) / along;
            if (t <= 0f || t > Reach) return false;
            hit = from + dir * t;
            return true;
        }

        // --- the UI under the beam ---------------------------------------------------------

        /// <summary>True when a clickable button (an interactable Selectable, not one of the
        /// inventory's items, grids or slots) is the first thing under the panel pixel.</summary>
        public static bool ButtonAt(Vector2 px) => Clickable(px) != null;

        private static Selectable Clickable(Vector2 px)
        {
            GameObject top = TopAt(px);
            GameObject handler = top != null ? ExecuteEvents.GetEventHandler<IPointerClickHandler>(top) : null;
            Selectable s = handler != null ? handler.GetComponent<Selectable>() : null;
            if (s == null || !s.isActiveAndEnabled || !s.IsInteractable()) return null;
            return InInventory(s) ? null : s;
        }

        // The inventory's own items, grids and slots are InventoryPointer's to handle.
        private static bool InInventory(Component c) =>
            c.GetComponentInParent<InventoryItem>() != null || c.GetComponentInParent<ItemGrid>() != null
            || c.GetComponentInParent<PaperdollSlot>() != null;

        // The first UI hit at the pixel among the canvases drawn by the UI camera.
        private static GameObject TopAt(Vector2 px)
        {
            EventSystem es = EventSystem.current;
            if (es == null || VRUI.UiCamera == null) return null;
            hits.Clear();
            es.RaycastAll(Ped(px), hits);
            foreach (RaycastResult r in hits)
                if (r.gameObject != null && r.module != null && r.module.eventCamera == VRUI.UiCamera)
                    return r.gameObject;
            return null;
        }

        private static PointerEventData Ped(Vector2 px) =>
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = px, pressPosition = px };

        // Hover on the button under the beam; a press the inventory left goes down on what is
        // under it, and its release clicks there if the beam is still on the same thing.
        private void Route(LaserInput input, LaserView view)
        {
            GameObject over = null;
            if (input.HasPixel && !view.Holding)
            {
                Selectable s = Clickable(input.Pixel);
                if (s != null) over = s.gameObject;
            }
            if (over != hovered)
            {
                if (hovered != null) ExecuteEvents.Execute(hovered, Ped(input.Pixel), ExecuteEvents.pointerExitHandler);
                hovered = over;
                if (over != null)
                {
                    ExecuteEvents.Execute(over, Ped(input.Pixel), ExecuteEvents.pointerEnterHandler);
                    if (!view.OnTarget) InventoryFeedback.Cell(input.Left);
                }
            }

            if (input.Pressed && !view.ConsumedPress && input.HasPixel && pressed == null)
            {
                GameObject top = TopAt(input.Pixel);
                if (top != null && !InInventory(top.transform))
                {
                    pressed = ExecuteEvents.ExecuteHierarchy(top, Ped(input.Pixel), ExecuteEvents.pointerDownHandler)
                              ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(top);
                    pressAt = input.Pixel;
                }
            }

            // Released, or the laser gone: up, and a click where it went down.
            if ((object)pressed != null && (!input.Held || input.NoLaser))
            {
                GameObject was = pressed;
                pressed = null;
                if (was == null) return;
                Vector2 at = input.HasPixel ? input.Pixel : pressAt;
                ExecuteEvents.Execute(was, Ped(at), ExecuteEvents.pointerUpHandler);
                GameObject top = input.HasPixel ? TopAt(input.Pixel) : null;
                if (top != null && ExecuteEvents.GetEventHandler<IPointerClickHandler>(top) == was)
                {
                    ExecuteEvents.Execute(was, Ped(at), ExecuteEvents.pointerClickHandler);
                    SteamVRInput.Haptic(input.Left, 0.015f, 0.4f, 160f, true);
                    Plugin.Log.LogInfo($"[laser] click on {was.name} at {at.x:0},{at.y:0} ({(input.Left ? "left" : "right")} hand).");
                }
            }
        }

        // --- drawing -----------------------------------------------------------------------

        private void Draw(LaserInput input, LaserView view, Vector3 from, Vector3 dir, Vector3 hit)
        {
            if (beam == null) return;
            bool beamOn = !input.NoLaser && !view.HideBeam;
            if (beamOn)
            {
                // The beam bends to the laser's own snap (a finger's snap is the finger's).
                Vector3 end = view.HasSnap && !view.FingerPoints ? OnPanel(view.SnapPixel)
                            : input.HasPixel ? hit : from + dir * Stub;
                Color c = view.Holding ? view.RingColor : view.OnTarget || hovered != null ? InventoryFeedback.Gold : Faint;
                beam.SetPosition(0, from);
                beam.SetPosition(1, end);
                beam.startColor = new Color(c.r, c.g, c.b, 0.15f);
                beam.endColor = new Color(c.r, c.g, c.b, input.HasPixel ? 0.85f : 0f);
            }
            beam.enabled = beamOn;

            if (view.HasSnap) Circle(ring, view.SnapPixel, view.RingPixels, view.RingColor);
            else if (beamOn && input.HasPixel) Circle(ring, input.Pixel, hovered != null ? 12f : 7f, hovered != null ? InventoryFeedback.Gold : Faint);
            else ring.enabled = false;

            if (view.FingerPoints) Circle(finger, view.FingerPixel, 6f, InventoryFeedback.Gold);
            else finger.enabled = false;

            if (view.HandRing) Circle(handRing, view.HandRingPixel, view.HandRingPixels, view.HandRingColor);
            else handRing.enabled = false;
        }

        // A panel pixel in the world, a little in front of the panel.
        private static Vector3 OnPanel(Vector2 px) => VRUI.PixelToWorld(px) - VRUI.Panel.forward * 0.002f;

        private static void Circle(LineRenderer line, Vector2 px, float radius, Color color)
        {
            // Metres per panel pixel, for the line's width (3 px).
            float mpp = Vector3.Distance(VRUI.PixelToWorld(px), VRUI.PixelToWorld(px + Vector2.right));
            for (int i = 0; i < RingPoints; i++)
            {
                float a = i * Mathf.PI * 2f / RingPoints;
                circle[i] = OnPanel(px + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Mathf.Max(radius, 2f));
            }
            line.positionCount = RingPoints;
            for (int i = 0; i < RingPoints; i++) line.SetPosition(i, circle[i]);
            line.startWidth = line.endWidth = 3f * mpp;
            line.startColor = line.endColor = color;
            line.enabled = true;
        }

        private void Hide()
        {
            if (beam == null) return;
            beam.enabled = ring.enabled = finger.enabled = handRing.enabled = false;
        }

        private void Build()
        {
            if (beam != null || VRUI.PanelLayer < 0) return;
            Shader sh = Shader.Find("UI/Default");
            if (sh == null) return;
            // Over the panel (32000), depth-tested so the world in front still hides it.
            var mat = new Material(sh) { name = "SulfurVR Laser", renderQueue = 3000, hideFlags = HideFlags.DontUnloadUnusedAsset };
            mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            beam = Line("Beam", mat, 32001, false);
            beam.positionCount = 2;
            beam.startWidth = 0.004f;
            beam.endWidth = 0.002f;
            ring = Line("Ring", mat, 32002, true);
            finger = Line("Finger", mat, 32003, true);
            handRing = Line("Hand Ring", mat, 32004, true);
        }

        private static LineRenderer Line(string name, Material mat, int order, bool loop)
        {
            var go = new GameObject("SulfurVR Laser " + name) { layer = VRUI.PanelLayer };
            DontDestroyOnLoad(go);
            var l = go.AddComponent<LineRenderer>();
            l.material = mat;
            l.sortingOrder = order;
            l.useWorldSpace = true;
            l.loop = loop;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.enabled = false;
            return l;
        }
    }
}
