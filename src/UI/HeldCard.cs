/*
 * Shows a card in VR for the inventory item in a hand: a teal backing quad, the item's sprite
 * drawn as a mesh, and a coloured outline, sized from the item's backpack footprint and the
 * configured hand size. Show builds the objects once through Ready, then LateUpdate keeps the card
 * at the grab point each frame, turned toward the head. Hide stops that following; FlyTo or Into
 * must come within 0.1 s of a Hide to animate the card shrinking toward a world point. Into also
 * turns the outline the good colour and leaves a fading gold ring where the card landed.
 */
using PerfectRandom.Sulfur.Core.Items;
using SulfurVR.VR;

using UnityEngine;

namespace SulfurVR.UI
{
    /// <summary>
    /// The high execution order runs this LateUpdate after scripts with lower order values, so the
    /// card is placed after they have run this frame.
    /// </summary>
    [DefaultExecutionOrder(10020)]
    internal sealed class HeldCard : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last instance to wake is the one returned.
        /// </summary>
        public static HeldCard Instance { get; private set; }

        private const float FlySeconds = 0.18f;
        private const float FlashSeconds = 0.45f;

        private static readonly Color Teal = new Color(0.07f, 0.18f, 0.19f, 0.94f);

        private Transform card;
        private MeshRenderer art;
        private MeshRenderer back;
        private Mesh artMesh;
        private Material artMat;
        private LineRenderer frame;
        private LineRenderer flash;

        /// <summary>
        /// held means the card follows the hand; flying means it is animating toward flyTo; with
        /// both false the card is inactive, though a ring may still be fading.
        /// </summary>
        private bool held;
        private bool left;
        private bool flying;
        private bool flyFlash;
        private Vector2 size;
        private float artLong;
        private float shownAt;
        private float flyAt;
        /// <summary>
        /// Stays -1 until a held card is hidden, which keeps Fly from starting before any Hide.
        /// </summary>
        private float hiddenAt = -1f;
        private float flashAt = -1f;
        private Color frameColor;
        private Vector3 handPos;
        private Vector3 flyFrom;
        private Vector3 flyTo;
        private Vector3 flashPos;
        private string itemName;

        private void Awake()
        {
            Instance = this;
        }

        public string State => held
            ? $"card of {itemName} in the {(left ? "left" : "right")} hand, {size.x * 100f:0.0} x {size.y * 100f:0.0} cm"
            : flying ? "card flying back" : "no card";

        public void Show(InventoryItem item, bool inLeft)
        {
            // Ready returns false while VRUI.PanelLayer is negative, so Show does nothing until
            // that layer exists.
            if (item == null || !Ready())
                return;

            var definition = item.itemDefinition;
            // The item's own artwork slot wins over the definition's artwork; with neither, sprite
            // is null and only the backing and outline show.
            var sprite = item.artworkSlot != null && item.artworkSlot.sprite != null
                ? item.artworkSlot.sprite
                : definition != null ? definition.artwork : null;

            // native is the sprite's aspect with its longer side 1, e.g. (1, 0.5) for a sprite
            // twice as wide as tall, or (1, 1) for no sprite.
            var native = SetArt(sprite);
            var cells = item.InventorySize;
            var scale = Mathf.Clamp(VRConfig.HandSize.Value, 50f, 150f) / 100f;

            // The longer side runs the length the item occupies in a backpack, kept
            // within fixed bounds.
            artLong = Mathf.Clamp(0.060f + 0.022f * Mathf.Max(cells.x, cells.y), 0.080f, 0.18f) * scale;
            // The backing is 10% larger than the art plus 8 mm. E.g. 2x3 cells at scale 1 gives
            // artLong 0.06 + 0.022 * 3 = 0.126; with native (1, 0.5) the size is (0.1466, 0.0773)
            // m.
            size = native * artLong * 1.1f + Vector2.one * (0.008f * scale);

            back.transform.localScale = new Vector3(size.x, size.y, 1f);
            // A uniform scale is enough because SetArt has already fitted the mesh's longer side
            // to one unit.
            art.transform.localScale = new Vector3(artLong, artLong, 1f);
            art.enabled = sprite != null;
            frameColor = InventoryFeedback.Gold;
            itemName = definition != null ? definition.name : item.name;

            held = true;
            left = inLeft;
            flying = false;
            shownAt = Time.unscaledTime;
            // If no grab point is available, handPos keeps its last value.
            if (InventoryPointer.GrabPoint(left, out var point))
                handPos = point;
            card.gameObject.SetActive(true);

            Plugin.Log.LogInfo($"[inv] card of {itemName}: artwork {(sprite != null ? sprite.name : "none (the card alone)")}, " +
                               $"{size.x * 100f:0.0} x {size.y * 100f:0.0} cm, in the {(left ? "left" : "right")} hand.");
        }

        public void Mark(Color c)
        {
            frameColor = c;
        }

        public void Hide()
        {
            // hiddenAt is recorded only when a held card is hidden, so a later fly always follows
            // a real hide.
            if (held)
                hiddenAt = Time.unscaledTime;
            held = false;
            // A card in flight stays active so LateUpdate can finish the animation and deactivate
            // it itself.
            if (!flying && card != null && card.gameObject.activeSelf)
                card.gameObject.SetActive(false);
        }

        public void FlyTo(Vector3 world)
        {
            Fly(world, false);
        }

        public void Into(Vector3 world)
        {
            Fly(world, true);
        }

        private void Fly(Vector3 to, bool withFlash)
        {
            // The flight starts from wherever the card was last placed and only if the hide was at
            // most 0.1 s ago.
            if (card == null || hiddenAt < 0f || Time.unscaledTime - hiddenAt > 0.1f)
                return;
            flyFrom = card.position;
            flyTo = to;
            flyAt = Time.unscaledTime;
            flying = true;
            flyFlash = withFlash;
            if (withFlash)
                frameColor = InventoryFeedback.Good;
            card.gameObject.SetActive(true);
        }

        private void LateUpdate()
        {
            if (card == null)
                return;

            var now = Time.unscaledTime;
            var head = HeadRig.HeadWorldPosition;
            if (held)
            {
                if (InventoryPointer.GrabPoint(left, out var point))
                    handPos = point;

                var away = head - handPos;
                // If the hand sits at the head, the card falls back to a fixed offset direction
                // instead of normalizing a near-zero vector.
                away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.back;
                // The card sits 1.5 cm from the hand toward the head and is raised by 30% of its
                // own height.
                var pos = handPos + away * 0.015f + Vector3.up * (0.30f * size.y);
                var appear = now - shownAt;
                // Pops in from 0.6 to full scale over 0.12 s; e.g. 0.06 s after Show the scale is
                // 0.8.
                Place(pos, appear < 0.12f ? Mathf.Lerp(0.6f, 1f, appear / 0.12f) : 1f, head);
            }
            else if (flying)
            {
                var t = Mathf.Clamp01((now - flyAt) / FlySeconds);
                // Smoothstep easing: t = 0.5 gives 0.5, while the ends move slowly, and the card
                // shrinks from 1 to 0.4 along the way.
                var eased = t * t * (3f - 2f * t);
                Place(Vector3.Lerp(flyFrom, flyTo, eased), Mathf.Lerp(1f, 0.4f, eased), head);
                if (t >= 1f)
                {
                    flying = false;
                    card.gameObject.SetActive(false);
                    // Only a flight started by Into leaves the ring at its destination.
                    if (flyFlash)
                    {
                        flashAt = now;
                        flashPos = flyTo;
                    }
                }
            }

            DrawFlash(now, head);
        }

        private void Place(Vector3 pos, float scale, Vector3 head)
        {
            var toHead = pos - head;
            if (toHead.sqrMagnitude < 1e-6f)
                toHead = Vector3.forward;
            card.SetPositionAndRotation(pos, Quaternion.LookRotation(toHead, Vector3.up));
            card.localScale = new Vector3(scale, scale, scale);

            var halfW = card.right * (0.5f * size.x * scale);
            var halfH = card.up * (0.5f * size.y * scale);
            // The outline is drawn 1 mm toward the head so it sits in front of the backing; the
            // four corners run in order and the loop closes the rectangle.
            var lift = pos - card.forward * 0.001f;
            frame.SetPosition(0, lift - halfW - halfH);
            frame.SetPosition(1, lift - halfW + halfH);
            frame.SetPosition(2, lift + halfW + halfH);
            frame.SetPosition(3, lift + halfW - halfH);
            // Line width and the outline's corners scale with the card, so the outline matches
            // during pop-in and flight.
            frame.startWidth = frame.endWidth = 0.0018f * scale;
            frame.startColor = frame.endColor = frameColor;
            frame.enabled = true;
        }

        private void DrawFlash(float now, Vector3 head)
        {
            if (flashAt < 0f)
            {
                if (flash.enabled)
                    flash.enabled = false;
                return;
            }
            // The ring lasts 0.45 s: its radius grows from 1.5 to 8 cm while its alpha and width
            // fade.
            var t = (now - flashAt) / FlashSeconds;
            if (t >= 1f)
            {
                flashAt = -1f;
                flash.enabled = false;
                return;
            }

            var radius = Mathf.Lerp(0.015f, 0.08f, t);
            var c = InventoryFeedback.Gold;
            c.a = 1f - t;
            flash.startColor = flash.endColor = c;
            flash.startWidth = flash.endWidth = Mathf.Lerp(0.004f, 0.001f, t);

            // The ring is built in a plane facing the head, from 32 evenly spaced points on a
            // circle.
            var facing = Quaternion.LookRotation(flashPos - head, Vector3.up);
            var across = facing * Vector3.right;
            var rise = facing * Vector3.up;
            for (var i = 0; i < flash.positionCount; i++)
            {
                var a = i * Mathf.PI * 2f / flash.positionCount;
                flash.SetPosition(i, flashPos + (across * Mathf.Cos(a) + rise * Mathf.Sin(a)) * radius);
            }
            flash.enabled = true;
        }

        /// <summary>Fills the face with the Sprite's own triangles, so an oddly shaped
        /// piece is not said to be a rectangle it is not.</summary>
        private Vector2 SetArt(Sprite s)
        {
            // The mesh is cleared first, so a null or degenerate sprite leaves the art mesh empty.
            artMesh.Clear();
            if (s == null)
                return Vector2.one;
            var verts = s.vertices;
            var tris = s.triangles;
            if (verts == null || verts.Length < 3 || tris == null || tris.Length < 3)
                return Vector2.one;

            var lo = verts[0];
            var hi = verts[0];
            foreach (var p in verts)
            {
                lo = Vector2.Min(lo, p);
                hi = Vector2.Max(hi, p);
            }
            var span = hi - lo;
            var centre = (lo + hi) * 0.5f;
            // The 1e-4 floor keeps a zero-size sprite from dividing by zero.
            var longest = Mathf.Max(span.x, span.y, 1e-4f);

            var v = new Vector3[verts.Length];
            var c = new Color[verts.Length];
            for (var i = 0; i < verts.Length; i++)
            {
                // Centring on the bounds and dividing by the longer side fits the art into
                // -0.5..0.5 on that side, matching the backing quad.
                v[i] = (verts[i] - centre) / longest;
                c[i] = Color.white;
            }
            var t = new int[tris.Length];
            // The sprite's triangle indices are copied into an int array for the mesh.
            for (var i = 0; i < tris.Length; i++)
                t[i] = tris[i];

            artMesh.vertices = v;
            artMesh.uv = s.uv;
            artMesh.colors = c;
            artMesh.triangles = t;
            artMesh.RecalculateBounds();
            artMat.mainTexture = s.texture;

            // E.g. a span of (2, 1) returns (1, 0.5).
            return span / longest;
        }

        private bool Ready()
        {
            if (card != null)
                return true;
            var layer = VRUI.PanelLayer;
            if (layer < 0)
                return false;

            // DontDestroyOnLoad keeps the card across scene loads once built.
            var go = new GameObject("SulfurVR Held Card") { layer = layer };
            DontDestroyOnLoad(go);
            card = go.transform;

            // Sorting orders put the backing under the art and both lines above them.
            back = Quad("Backing", 32005, out var backMat, out _);
            backMat.color = Teal;

            art = Quad("Artwork", 32006, out artMat, out artMesh);
            // The art sits 0.5 mm in front of the backing, on the side toward the head.
            art.transform.localPosition = new Vector3(0f, 0f, -0.0005f);

            frame = Line("Frame", 32007, 4);
            // The outline is parented to the card so it is deactivated along with it; it still
            // uses world-space points.
            frame.transform.SetParent(card, false);
            // The ring is not parented, so it can keep drawing after the card is deactivated at
            // the end of a flight.
            flash = Line("Flash", 32007, 32);

            // The card starts inactive until Show or Fly activates it.
            go.SetActive(false);
            return true;
        }

        private MeshRenderer Quad(string name, int order, out Material mat, out Mesh mesh)
        {
            var go = new GameObject(name) { layer = VRUI.PanelLayer };
            go.transform.SetParent(card, false);

            // A unit quad centred on its origin, sized through its transform's localScale.
            mesh = new Mesh { name = "SulfurVR Card " + name };
            mesh.vertices = new[]
            {
                new Vector3(-.5f, -.5f, 0f), new Vector3(-.5f, .5f, 0f),
                new Vector3(.5f, .5f, 0f), new Vector3(.5f, -.5f, 0f),
            };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            mat = Mat(name);
            r.sharedMaterial = mat;
            r.sortingOrder = order;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        private static Material Mat(string name)
        {
            // Queue 3000 draws these as transparent, and the LessEqual depth test lets nearer
            // world geometry hide the card.
            var m = new Material(Shader.Find("UI/Default")) { name = "SulfurVR " + name, renderQueue = 3000 };
            m.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            // Keeps the material from being unloaded as an unused asset.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        private static LineRenderer Line(string name, int order, int points)
        {
            var go = new GameObject("SulfurVR Card " + name) { layer = VRUI.PanelLayer };
            DontDestroyOnLoad(go);
            var l = go.AddComponent<LineRenderer>();
            l.material = Mat(name);
            l.sortingOrder = order;
            l.useWorldSpace = true;
            // Looping joins the last point to the first, closing both the outline and the ring.
            l.loop = true;
            l.positionCount = points;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.enabled = false;
            return l;
        }
    }
}
