using System.Collections.Generic;
using PerfectRandom.Sulfur.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using SulfurVR.Dev;
using SulfurVR.VR;
using Object = UnityEngine.Object;

namespace SulfurVR.UI
{
    // Sulfur's pickup notifications ("Item +12"): a per-pickup view over its PickupNotification stack,
    // shown as one block on a world-space canvas. The lines fade on their own near the end of each
    // note's lifetime, scaled by the block's alpha. The block follows the head direction, fifteen
    // degrees right of it and four above, up to eighty degrees of pitch; it is hidden while the HUD
    // gives a reason to hide it. This class reads the laid-out block after one immediate layout
    // rebuild per new block, recentres it, places it every frame with the wall pull's depth, and
    // draws one depth backing per shown line.
    internal sealed class LootFeed
    {
        private const float Dist = 1.1f;       // metres from the eye
        private const float RightDeg = 15f;    // ray rotation about the up axis; positive is right
        private const float UpDeg = 4f;        // ray rotation about the right axis
        private const float CapDeg = 0.8f;     // capital height at Dist, in degrees
        private const float Fade = 0.4f;       // seconds: fade-out before a note's end time
        private const float Follow = 0.25f;    // seconds: time constant on the point's yaw/pitch
        private const float SnapDeg = 15f;     // a heading change at least this wide snaps
        private const float SnapMove = 0.5f;   // metres: a travel this wide snaps
        private const float WallNear = 0.4f;    // metres
        private const float BackUnits = 8f;     // passed to each depth backing

        private readonly GameObject go;
        private readonly RectTransform root;
        private readonly CanvasGroup group;
        private readonly List<PickupNotification> notes = new List<PickupNotification>();
        private readonly List<CanvasGroup> fades = new List<CanvasGroup>();
        private readonly List<Rect> boxes = new List<Rect>();
        private readonly List<DepthBacking> backs = new List<DepthBacking>();
        private readonly WallPull wall = new WallPull();
        private RectTransform lines;
        /// <summary>
        /// Minus one so the first Tick rescans even when the lines group has no children.
        /// </summary>
        private int childCount = -1;
        private float capFont;
        private float unit = 0.0008f;
        private int blockKey;
        private Vector2 blockSize;
        private float yaw, pitch, lastYaw, lastPitch;
        private Vector3 lastEye;
        private bool placed;
        private int shown;
        private int backsOn;
        private readonly Vector3[] wallPts = new Vector3[5];

        public RectTransform Root { get { return root; } }
        public string HiddenWhy { get; private set; } = "not started";
        public float Alpha { get { return group.alpha; } }
        public WallPull Wall { get { return wall; } }
        public int BackingsOn { get { return backsOn; } }

        // World centre of the shown block's quad (block size in layout units). False while nothing
        // is on screen.
        public bool Centre(out Vector3 c)
        {
            // Computed even when it returns false, from the last measured size.
            c = root.TransformPoint(new Vector3(blockSize.x * 0.5f, -blockSize.y * 0.5f, 0f));
            return go.activeSelf && shown > 0;
        }

        public LootFeed(int layer)
        {
            go = new GameObject("SulfurVR Loot Feed", typeof(RectTransform)) { layer = layer };
            Object.DontDestroyOnLoad(go);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.WorldSpace;
            c.sortingOrder = 11;
            group = go.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            root = (RectTransform)go.transform;
            root.sizeDelta = new Vector2(100f, 100f);
            go.SetActive(false);
        }

        // One frame. gameLines carries the notification stack; alpha is the block's blend; hidden is
        // the HUD's reason for hiding (null: shown).
        public void Tick(RectTransform gameLines, float alpha, string hidden)
        {
            // A new lines group forces a rescan.
            if (gameLines != lines) { lines = gameLines; childCount = -1; }
            if (lines == null || hidden != null) { Off(hidden ?? "no HUD"); return; }
            if (lines.childCount != childCount) Rescan();

            shown = 0;
            for (int i = 0; i < notes.Count; i++)
            {
                PickupNotification n = notes[i];
                if (n == null || !n.gameObject.activeSelf) continue;
                shown++;
                // Alpha is the time left over Fade: 0.2 s left gives 0.5, and past endTime it is
                // 0.
                if (fades[i] != null) fades[i].alpha = Mathf.Clamp01((n.endTime - Time.time) / Fade);
            }
            if (shown == 0) { Off("no loot line"); return; }
            if (!go.activeSelf)
            {
                go.SetActive(true);
                blockKey = 0; // the canvas starts unlaid; force the layout pass's rebuild this frame
            }
            group.alpha = alpha;
            HiddenWhy = "";
            Align();
            Place();
            Back();
        }

        private void Off(string why)
        {
            HiddenWhy = why;
            if (go.activeSelf) go.SetActive(false);
            // The next time it is shown, the block snaps instead of easing in from an old heading.
            placed = false;
            wall.Reset();
            backsOn = 0;
        }

        // The view is over the lines group itself: each child with a PickupNotification is a note,
        // and inactive ones are skipped when read.
        private void Rescan()
        {
            childCount = lines.childCount;
            notes.Clear();
            fades.Clear();
            boxes.Clear();
            for (int i = 0; i < childCount; i++)
            {
                Transform t = lines.GetChild(i);
                PickupNotification n = t.GetComponent<PickupNotification>();
                if (n == null) continue;
                CanvasGroup f = t.GetComponent<CanvasGroup>();
                if (f == null)
                {
                    f = t.gameObject.AddComponent<CanvasGroup>();
                    f.interactable = false;
                    f.blocksRaycasts = false;
                }
                notes.Add(n);
                fades.Add(f);
                boxes.Add(Rect.zero);
                // The first note with a usable font size sets the capital size; 24 stands in until
                // one does.
                if (capFont <= 0f && n.name != null && n.name.fontSize > 1f) capFont = n.name.fontSize;
            }
            float font = capFont > 1f ? capFont : 24f;
            // Metres per layout unit, chosen so a capital (taken as 0.72 of the font size) spans
            // CapDeg at Dist; with font 24: 1.1 × tan 0.8° ≈ 0.01536 m over 17.28 units ≈
            // 0.000889.
            unit = Dist * Mathf.Tan(CapDeg * Mathf.Deg2Rad) / (font * 0.72f);
            blockKey = 0; // the laid-out size changes with the line count
        }

        // Anchored top-left: the laid-out size grows down and right as lines arrive, and an uneven
        // number of letters per line would otherwise make the block land somewhere else each time.
        private void Align()
        {
            int key = 17;
            for (int i = 0; i < notes.Count; i++)
            {
                PickupNotification n = notes[i];
                if (n == null || !n.gameObject.activeSelf) continue;
                // The index, sibling order and text lengths of the visible notes; int overflow
                // wraps, and only equality with the previous key matters.
                key = key * 31 + i + 1;
                key = key * 31 + n.transform.GetSiblingIndex();
                key = key * 31 + (n.name != null && n.name.text != null ? n.name.text.Length : 0);
                key = key * 31 + (n.amount != null && n.amount.text != null ? n.amount.text.Length : 0);
            }
            if (key == blockKey) return; // unchanged block, no rebuild
            blockKey = key;

            // A new block: one immediate rebuild gives the reads below a current layout instead of
            // leaving them a frame behind.
            LayoutRebuilder.ForceRebuildLayoutImmediate(lines);

            var corners = new Vector3[4];
            var any = false;
            var anyLine = false;
            Vector2 min = Vector2.zero, max = Vector2.zero;
            Vector2 lmin = Vector2.zero, lmax = Vector2.zero;
            Transform nt = null;
            for (int i = 0; i < notes.Count; i++)
            {
                PickupNotification n = notes[i];
                if (n == null || !n.gameObject.activeSelf) continue;
                nt = n.transform;
                anyLine = false;
                foreach (Graphic g in n.GetComponentsInChildren<Graphic>(false))
                {
                    // A sub-mesh draws glyphs its parent TMP_Text already holds, and the parent's
                    // textBounds already covers them.
                    if (!g.enabled || g is TMP_SubMeshUI) continue;
                    var tmp = g as TMP_Text;
                    if (tmp != null)
                    {
                        if (string.IsNullOrEmpty(tmp.text)) continue;
                        // Regenerates the mesh so textBounds matches the text after the rebuild
                        // above.
                        tmp.ForceMeshUpdate();
                        Bounds b = tmp.textBounds;       // at rest this is the written glyphs (text-local)
                        if (b.size.x < 0.5f) continue;   // nothing in it: whitespace
                        RectTransform rt = tmp.rectTransform;
                        // All four corners, because the text's transform may be rotated or scaled
                        // relative to the lines group and two corners would not bound it.
                        Grow(rt.TransformPoint(new Vector3(b.min.x, b.min.y, 0f)), ref any);
                        Grow(rt.TransformPoint(new Vector3(b.max.x, b.max.y, 0f)), ref any);
                        Grow(rt.TransformPoint(new Vector3(b.min.x, b.max.y, 0f)), ref any);
                        Grow(rt.TransformPoint(new Vector3(b.max.x, b.min.y, 0f)), ref any);
                        continue;
                    }
                    // Not TMP: a visible sprite or frame, measured by its rect.
                    if (g.color.a < 0.05f) continue;
                    Rect r = g.rectTransform.rect;
                    if (r.width < 1f || r.height < 1f) continue; // nothing to measure
                    g.rectTransform.GetWorldCorners(corners);
                    for (int v = 0; v < 4; v++) Grow(corners[v], ref any);
                }
                // Stored in the note's own space so Back can map it to wherever the root has moved
                // since.
                boxes[i] = anyLine ? Rect.MinMaxRect(lmin.x, lmin.y, lmax.x, lmax.y) : Rect.zero;
            }
            // The key is already stored, so an empty measure keeps the previous position and size
            // until the key changes.
            if (!any) return;
            Vector3 before = lines.localPosition;
            // In the parent's space the content's top-left corner lands on the origin, so the
            // block grows down and right from a fixed point; Centre, the wall points and the
            // backings all rely on that corner.
            lines.localPosition = new Vector3(-min.x, -max.y, 0f);
            blockSize = max - min;
            if (TestMode.Active && (before - lines.localPosition).sqrMagnitude > 1f)
                Plugin.Log.LogInfo($"[ammohud] loot lines: {shown} shown, {blockSize.x * unit * 100f:0.0} x {blockSize.y * unit * 100f:0.0} cm at {Dist:0.0} m.");

            void Grow(Vector3 world, ref bool anyV)
            {
                Vector3 local = lines.InverseTransformPoint(world);
                if (!anyV) { min = max = (Vector2)local; anyV = true; }
                else { min = Vector2.Min(min, (Vector2)local); max = Vector2.Max(max, (Vector2)local); }
                Vector3 inside = nt.InverseTransformPoint(world);
                if (!anyLine) { lmin = lmax = (Vector2)inside; anyLine = true; }
                else { lmin = Vector2.Min(lmin, (Vector2)inside); lmax = Vector2.Max(lmax, (Vector2)inside); }
            }
        }

        // Where the head points, smoothed for head motion; wide turns or travel snap. Looking
        // nearly straight up or down, the heading blends toward the head's up vector; pitch is
        // clamped at eighty degrees. The block is then pulled in by the wall check and scaled with it.
        private void Place()
        {
            Vector3 p = HeadRig.HeadWorldPosition;
            Quaternion raw = HeadRig.HeadRotation;
            Vector3 fwd = raw * Vector3.forward;
            Vector3 up = raw * Vector3.up;
            // Zero up to |fwd.y| 0.94 (about 70° of pitch), one from 0.99 (about 82°).
            float overhead = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.94f, 0.99f, Mathf.Abs(fwd.y)));
            // Near vertical the forward vector's horizontal part shrinks toward zero and its
            // heading jitters. Looking down, the head's up vector points the way the face does,
            // and looking up it points behind, hence the sign flip.
            Vector3 horiz = Vector3.ProjectOnPlane(fwd, Vector3.up)
                + Vector3.ProjectOnPlane(up, Vector3.up) * (fwd.y < 0f ? overhead : -overhead);
            // With no usable heading the previous one is kept.
            float tYaw = horiz.sqrMagnitude > 1e-6f ? Mathf.Atan2(horiz.x, horiz.z) * Mathf.Rad2Deg : lastYaw;
            // Negated because a positive Euler x turns forward downward: looking down gives
            // positive pitch.
            float tPitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(-fwd.y, -1f, 1f)) * Mathf.Rad2Deg, -80f, 80f);

            bool snap = !placed
                || Mathf.Abs(Mathf.DeltaAngle(lastYaw, tYaw)) > SnapDeg
                || Mathf.Abs(tPitch - lastPitch) > SnapDeg
                || (p - lastEye).sqrMagnitude > SnapMove * SnapMove;
            // The last values take the raw target every frame, so a snap needs that wide a change
            // within one frame; a slow wide turn is smoothed instead.
            lastYaw = tYaw; lastPitch = tPitch; lastEye = p;
            if (snap) { yaw = tYaw; pitch = tPitch; }
            else
            {
                // Frame-rate independent easing. At 90 Hz k ≈ 0.043; the 0.1 s cap holds a hitch's
                // step to k ≈ 0.33. Unscaled time keeps the block following while the game's time
                // scale is changed.
                float k = 1f - Mathf.Exp(-Mathf.Min(Time.unscaledDeltaTime, 0.1f) / Follow);
                yaw += Mathf.DeltaAngle(yaw, tYaw) * k;
                pitch += (tPitch - pitch) * k;
            }
            placed = true;

            // Yaw and pitch in the anchor's frame, then RightDeg/UpDeg offsets on the ray.
            Quaternion h = HeadRig.AnchorYaw * Quaternion.Euler(pitch, yaw, 0f);
            // The negative x angle raises the ray by UpDeg.
            Vector3 center = p + h * (Quaternion.Euler(-UpDeg, RightDeg, 0f) * Vector3.forward) * Dist;
            Vector3 dir = center - p;
            Vector3 up2 = Vector3.ProjectOnPlane(h * Vector3.up, dir);
            // Falls back to world up when the anchor's up lies along the view ray.
            if (up2.sqrMagnitude < 1e-6f) up2 = Vector3.up;
            Quaternion rot = Quaternion.LookRotation(dir, up2);

            // The block's corners and middle are handed to the wall check, which gives the depth
            // factor along the viewing ray.
            Vector3 tr = rot * Vector3.right * (blockSize.x * unit);
            Vector3 tu = rot * Vector3.up * (blockSize.y * unit);
            wallPts[0] = center;
            wallPts[1] = center + tr;
            wallPts[2] = center - tu;
            wallPts[3] = center + tr - tu;
            wallPts[4] = center + (tr - tu) * 0.5f;
            // 0.36363637 equals WallNear / Dist (0.4 / 1.1); as a factor on the 1.1 m ray it puts
            // the block 0.4 m from the eye.
            float depthM = wall.Update(p, wallPts, 5, 0.36363637f);
            root.SetPositionAndRotation(p + dir * depthM, rot);
            // Scaling by depthM along with the position keeps the angular size fixed: at depthM
            // 0.5 the block sits 0.55 m out at half scale and still spans the same degrees.
            root.localScale = Vector3.one * (unit * depthM);
        }

        // One depth backing per note rectangle, brought into this canvas's own units by an inverse
        // transform; lines that are mostly faded out get none.
        private void Back()
        {
            backsOn = 0;
            for (int i = 0; i < notes.Count; i++)
            {
                if (backs.Count <= i)
                {
                    DepthBacking b = DepthBacking.Add(root, null, 11, BackUnits);
                    // Without a backing this frame, later lines are skipped and backsOn counts
                    // only those placed.
                    if (b == null) return;
                    backs.Add(b);
                }
                PickupNotification n = notes[i];
                Rect box = boxes[i];
                if (n != null && n.gameObject.activeSelf && box.width > 0f && box.height > 0f
                    && (fades[i] != null ? fades[i].alpha : 1f) * group.alpha > 0.5f)
                {
                    // Min and max are taken after the transform because a flipped axis can swap
                    // the corners.
                    Vector2 a = root.InverseTransformPoint(n.transform.TransformPoint(new Vector3(box.xMin, box.yMin, 0f)));
                    Vector2 b = root.InverseTransformPoint(n.transform.TransformPoint(new Vector3(box.xMax, box.yMax, 0f)));
                    backs[i].Place(Vector2.Min(a, b), Vector2.Max(a, b));
                    backsOn++;
                }
                else backs[i].Place(Vector2.zero, Vector2.zero, false);
            }
            // Backings left over from a longer note list are hidden.
            for (int i = notes.Count; i < backs.Count; i++) backs[i].Place(Vector2.zero, Vector2.zero, false);
        }

        public void Release()
        {
            // The game's notes keep the CanvasGroups added here, so their alpha is restored before
            // they are shown elsewhere.
            foreach (CanvasGroup f in fades) if (f != null) f.alpha = 1f;
            foreach (DepthBacking b in backs) b.Place(Vector2.zero, Vector2.zero, false);
            notes.Clear(); fades.Clear(); boxes.Clear(); childCount = -1; lines = null;
            Off("the HUD is on the floating panel");
        }

        public string Report()
        {
            if (!go.activeSelf) return "loot lines: none shown (" + HiddenWhy + ")";
            var sb = new System.Text.StringBuilder();
            sb.Append($"loot lines: {shown} shown");
            for (int i = 0; i < notes.Count; i++)
            {
                PickupNotification n = notes[i];
                if (n == null || !n.gameObject.activeSelf) continue;
                sb.Append($" \"{(n.name != null ? n.name.text : "?")} {(n.amount != null ? n.amount.text : "")}\" (alpha {(fades[i] != null ? fades[i].alpha : 1f):0.00})");
            }
            Vector3 p = HeadRig.HeadWorldPosition;
            Vector3 local = Quaternion.Inverse(HeadRig.HeadWorldRotation) * (root.position - p);
            float dist = local.magnitude;
            float yw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pt = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            float capDeg = Mathf.Atan2((capFont > 1f ? capFont : 24f) * 0.72f * unit, dist) * Mathf.Rad2Deg;
            float blockDegX = Mathf.Atan2(blockSize.x * unit, dist) * Mathf.Rad2Deg;
            float blockDegY = Mathf.Atan2(blockSize.y * unit, dist) * Mathf.Rad2Deg;
            sb.Append($"; top-left {yw:0} deg right, {pt:0} deg up, {dist:0.00} m (heading followed {Mathf.Abs(Mathf.DeltaAngle(yaw, lastYaw)):0} deg behind the head's); "
                + $"block {blockDegX:0.0} x {blockDegY:0.0} deg; capitals {capDeg:0.00} deg; depth-tested (a hand or the gun nearer hides them), "
                + $"{backsOn} line{(backsOn == 1 ? "" : "s")} writing depth behind {(backsOn == 1 ? "itself" : "themselves")}; wall: {wall.Note}");
            return sb.ToString();
        }
    }
}
