/*
 * Shows the held gun's ammo counter and reserve count on a small world-space VR card beside the
 * hand, and keeps moving it to a spot where the gun, the hands and the bracer don't hide it.
 * Refresh reads the active counter and the reserve text, shows or hides the card, and sizes it
 * through Layout; it has to run first, since Place does nothing while the card is inactive. Place
 * builds a Frame from the head and hand poses. Up to every 0.1 s it runs Solve, which calls Gather
 * to project the item's meshes, the hands and the bracer into outlines on a plane ahead of the
 * eye, and then scores a grid of angle and gap spots by clipped overlap area. Place eases the card
 * toward the chosen spot and lets WallPull draw it in. Report prints the same measurements, and
 * Release undoes the offscreen-update flags Gather switched on.
 */
namespace SulfurVR.UI;
using System.Collections.Generic;
using System.Text;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.VR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal sealed class WeaponCard {
  /// <summary>
  /// Per-mesh boxes in each bone's bind space, one slot per bindpose; Has marks the filled slots
  /// and Count is how many there are.
  /// </summary>
  private sealed class BoneSet {
    public Bounds[] Boxes;
    public bool[] Has;
    public int Count;
  }

  /// <summary>
  /// One renderer of the held item or blade. Gather boxes it one of three ways: by Mesh, by the
  /// bone boxes in Set, or by live renderer bounds cached in Last. Seen and World gather its world
  /// box during each Gather for Report.
  /// </summary>
  private sealed class Part {
    public Renderer R;
    public string Name;
    public Mesh Mesh;
    public SkinnedMeshRenderer S;
    public Transform[] Bones;
    public BoneSet Set;
    public bool HasLast;
    public Bounds Last;
    public bool Seen;
    public Bounds World;
    public bool Blade;
  }

  /// <summary>
  /// View frame for one placement: V is the unit ray from the eye to the hand anchor Mid, Inner and
  /// Up are perpendicular to it, and Dist is the card's distance along its ray.
  /// </summary>
  private struct Frame {
    public Vector3 Eye;
    public Vector3 Mid;
    public Vector3 V;
    public Vector3 Inner;
    public Vector3 Up;
    public Vector3 HeadFwd;
    public Vector3 HeadUp;
    public float Dist;
  }

  /// <summary>
  /// A convex hull in projected plane units, stored in outlinePts from Start for Count points. Near
  /// is its nearest depth along V, Min and Max its bounding box, and Part is a parts index or -1.
  /// </summary>
  private struct Outline {
    public int Start;
    public int Count;
    public int Kind;
    public int Part;
    public float Near;
    public Vector2 Min;
    public Vector2 Max;
    public string Name;
  }

  /// <summary>
  /// Fractions of the card's area over each kind of outline, plus the view penalty and Clear, the
  /// angle in degrees from the card's edge to the aim point.
  /// </summary>
  private struct Tally {
    public float Hidden;
    public float Gun;
    public float Free;
    public float Bracer;
    public float View;
    public float Clear;
  }

  public static readonly Vector2 CounterArea = new (640f, 520f);
  /// <summary>
  /// Each canvas unit spans 0.01 degrees of view, so a 600-unit-wide card is 6 degrees wide at any
  /// distance; Place turns this into metres per unit.
  /// </summary>
  private const float DegPerUnit = 0.01f;
  private const float Pad = 40f;
  private const float Edge = 10f;
  private const float Between = 40f;
  private const float ReserveFont = 150f;
  private const float IconSize = 120f;
  private const float IconGap = 20f;

  /// <summary>
  /// Candidate directions around the hand in degrees, tried in this order. Target maps positive
  /// values below the hand and negative values above it.
  /// </summary>
  private static readonly float[] Phis = { 0f, 20f, -20f, 40f, -40f, 60f, -60f, 75f, -75f, 90f, -90f };

  /// <summary>
  /// Angular clearance in degrees beyond the card's half-extent, kept ascending so Solve can stop a
  /// row at its first clean gap.
  /// </summary>
  private static readonly float[] Gaps =
    { 3f, 5f, 7f, 9f, 11f, 13f, 15f, 17f, 19f, 22f, 25f, 28f };

  private static readonly Color Teal = new (0.07f, 0.17f, 0.18f, 0.92f);
  private static readonly Color Gold = new (0.98f, 0.66f, 0.25f, 1f);

  /// <summary>
  /// Empty while the card is placed and visible; otherwise the reason it isn't, as shown by Report.
  /// </summary>
  public string HiddenWhy { get; private set; } = "not placed yet";

  private readonly GameObject go;
  private readonly RectTransform root;
  private readonly RectTransform border;
  private readonly RectTransform back;
  private readonly RectTransform ammo;
  private readonly RectTransform reserveRow;
  private readonly CanvasGroup group;
  private readonly CanvasGroup ammoGroup;
  private readonly TextMeshProUGUI reserveText;
  private readonly Image reserveIcon;

  private bool hasAmmo;
  private bool hasReserve;
  private bool reloading;
  private bool filled;
  private bool frozen;
  private bool side;
  private RectTransform counter;
  private AmmoCounter counterAc;
  /// <summary>
  /// Inputs of the last Layout pass; Layout skips its work when none of them changed.
  /// </summary>
  private bool laidOut;
  private bool layoutReserve;
  private Vector2 layoutA;
  private string layoutText;
  private TMP_FontAsset layoutFont;

  /// <summary>
  /// Card size in canvas units. Target, CardQuad and Place turn it into degrees and metres.
  /// </summary>
  private Vector2 size = new (600f, 300f);
  /// <summary>
  /// The card's current eased angular offset in degrees: x toward Inner, y along Up.
  /// </summary>
  private Vector2 offset;
  private bool placedOnce;

  /// <summary>
  /// Size in canvas units of each counter rect. Refresh hides the card when the active counter has
  /// no entry, and Layout builds the card around the value.
  /// </summary>
  public readonly Dictionary<RectTransform, Vector2> Fitted = new ();
  public RectTransform Ammo => ammo;
  public bool Shown => go.activeSelf;

  /// <summary>
  /// Both stay -1 until the first Solve. Place always solves before its first placement, so Target
  /// never reads -1 there.
  /// </summary>
  private int phiIndex = -1;
  private int gapIndex = -1;
  private float nextSolve;
  /// <summary>
  /// The frame count of the last easing step, so easing runs once per frame even if Place is called
  /// more than once.
  /// </summary>
  private int smoothedFrame = -1;
  private string lastWhy = "";
  private readonly DepthBacking depth;

  /// <summary>
  /// Passed to wall.Update as a ratio of the card distance; at Dist 0.44 m it becomes 0.5.
  /// </summary>
  private const float WallNear = 0.22f;
  private readonly WallPull wall = new ();
  private readonly Vector3[] wallPts = new Vector3[5];

  internal static bool TestHold;
  internal static bool TestLook;

  /// <summary>
  /// While true, Place keeps the current spot instead of solving again, except on the first
  /// placement.
  /// </summary>
  private bool SpotHeld => frozen || TestHold;

  public RectTransform Root => root;
  public float Alpha => group.alpha;
  public DepthBacking Depth => depth;
  public WallPull Wall => wall;

  /// <summary>
  /// Builds a non-interactive world canvas. The gold border sits under a teal back inset by Edge,
  /// so the gold shows as a frame. The ammo node gets its own CanvasGroup so it can pulse without
  /// dimming the reserve row. The card starts inactive until Refresh finds a gun.
  /// </summary>
  public WeaponCard(int layer) {
    go = new GameObject("SulfurVR Weapon Card", typeof(RectTransform)) { layer = layer };
    Object.DontDestroyOnLoad(go);
    var canvas = go.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.WorldSpace;
    canvas.sortingOrder = 12;
    group = go.AddComponent<CanvasGroup>();
    group.interactable = false;
    group.blocksRaycasts = false;

    root = (RectTransform)go.transform;
    root.sizeDelta = size;
    border = Plaque("Border", root, Gold);
    back = Plaque("Back", root, Teal);
    depth = DepthBacking.Add(root, border, 12, 30f);

    ammo = Child("Ammo", root);
    ammoGroup = ammo.gameObject.AddComponent<CanvasGroup>();
    ammoGroup.interactable = false;
    ammoGroup.blocksRaycasts = false;
    reserveRow = Child("Reserve", root);
    reserveIcon = Child("Icon", reserveRow).gameObject.AddComponent<Image>();
    reserveIcon.raycastTarget = false;
    reserveIcon.preserveAspect = true;
    reserveText = Text("Count", reserveRow, ReserveFont, TextAlignmentOptions.Left);
    go.SetActive(false);
  }

  private static RectTransform Child(string name, RectTransform parent) {
    // The child copies the parent's layer so the camera draws it the same way, and SetParent with
    // false keeps its local values.
    var r = (RectTransform)new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform;
    r.SetParent(parent, false);
    return r;
  }

  private RectTransform Plaque(string name, RectTransform parent, Color c) {
    var r = Child(name, parent);
    var img = r.gameObject.AddComponent<Image>();
    img.color = c;
    img.raycastTarget = false;
    return r;
  }

  /// <summary>
  /// No wrapping, and overflow allowed, so Layout can measure the text's one-line preferred width.
  /// </summary>
  private TextMeshProUGUI Text(string name, RectTransform parent, float fontSize, TextAlignmentOptions align) {
    var t = Child(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
    t.fontSize = fontSize;
    t.alignment = align;
    t.textWrappingMode = TextWrappingModes.NoWrap;
    t.overflowMode = TextOverflowModes.Overflow;
    t.raycastTarget = false;
    t.color = Gold;
    return t;
  }

  /// <summary>
  /// Clearing placedOnce makes the next shown frame snap straight to its target instead of easing
  /// from an old offset.
  /// </summary>
  public void Hide(string why) {
    HiddenWhy = why;
    if (go.activeSelf) go.SetActive(false);
    placedOnce = false;
    wall.Reset();
  }

  /// <summary>
  /// Returns whether the card shows. With freeze on, and the card already filled and visible, only
  /// alpha changes: content stays and SpotHeld stops re-solving. The counter is the first active
  /// child of ammo.
  /// </summary>
  public bool Refresh(PlayerHUD hud, float alpha, bool freeze) {
    var held = HandRig.Held as Weapon;

    frozen = freeze && filled && go.activeSelf;
    if (frozen) {
      group.alpha = alpha;
      return true;
    }

    counter = null;
    for (int i = 0; i < ammo.childCount; i++) {
      var child = (RectTransform)ammo.GetChild(i);
      if (child.gameObject.activeSelf) {
        counter = child;
        break;
      }
    }
    // A counter counts only for a ranged, non-throwable weapon, and only when its size is known in
    // Fitted.
    hasAmmo = counter != null && held != null && !held.IsMelee &&
              held is not ThrowableWeapon && Fitted.ContainsKey(counter);
    if (!hasAmmo) {
      filled = false;
      Hide("no gun in hand");
      return false;
    }
    if (!go.activeSelf) go.SetActive(true);
    group.alpha = alpha;
    filled = true;

    var font = BodyHud.GameFont;
    if (font != null && reserveText.font != font) reserveText.font = font;

    reloading = held.isReloading;
    // Pulses at 1.6 Hz between 0.55 and 1.0 alpha while reloading: cos 1 gives 1.0 and cos -1
    // gives 0.55.
    ammoGroup.alpha = reloading
      ? 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Cos(Time.unscaledTime * Mathf.PI * 2f * 1.6f))
      : 1f;

    // Looks up the AmmoCounter component again only when the active counter rect changes.
    if (counterAc == null || counterAc.transform != counter)
      counterAc = counter.GetComponent<AmmoCounter>();
    var inv = held.inventoryItem;
    // The reserve row shows only when the counter has non-empty storage text and the item uses a
    // resource.
    hasReserve = counterAc != null && counterAc.storageText != null && inv != null &&
      inv.UsesResource != WorldResources.None &&
      !string.IsNullOrEmpty(counterAc.storageText.text);
    if (reserveRow.gameObject.activeSelf != hasReserve)
      reserveRow.gameObject.SetActive(hasReserve);
    if (hasReserve) {
      var str = counterAc.storageText.text;
      if (!string.Equals(reserveText.text, str)) reserveText.text = str;
      reserveText.color = counterAc.storageText.color;
      var src = counterAc.ammoTypeIcon;
      if (src != null) {
        if (reserveIcon.sprite != src.sprite) reserveIcon.sprite = src.sprite;
        reserveIcon.color = src.color;
      }
      reserveIcon.enabled = reserveIcon.sprite != null;
    }

    Layout();
    return true;
  }

  /// <summary>
  /// Sizes the card around the counter and the optional reserve row, centred on the root. When the
  /// counter is more than 1.4 times taller than wide, the reserve goes beside it instead of below.
  /// Example: a 200x400 counter with 300-unit text gives reserveW 440, side layout, inner 680x400,
  /// and 760x480 after padding.
  /// </summary>
  private void Layout() {
    var a = Fitted.TryGetValue(counter, out var s) ? s : Vector2.zero;
    var str = hasReserve ? reserveText.text : null;

    if (laidOut && a == layoutA && hasReserve == layoutReserve &&
        string.Equals(str, layoutText) && reserveText.font == layoutFont) return;
    laidOut = true;
    layoutA = a;
    layoutReserve = hasReserve;
    layoutText = str;
    layoutFont = reserveText.font;

    float textW = 0f;
    if (hasReserve) {
      try {
        textW = reserveText.GetPreferredValues(str).x;
      } catch {
        // Fallback width of 90 units per character when TextMeshPro can't measure the text.
        textW = 90f * str.Length;
      }
    }
    var reserveW = hasReserve ? IconSize + IconGap + textW : 0f;
    var reserveH = hasReserve ? 180f : 0f;

    side = hasReserve && a.y > a.x * 1.4f;
    float innerW, innerH;
    if (side) {
      innerW = reserveW + Between + a.x;
      innerH = Mathf.Max(a.y, reserveH);
    } else {
      innerW = Mathf.Max(a.x, reserveW);
      innerH = a.y + (hasReserve ? Between + reserveH : 0f);
    }
    // The width is at least 260 before padding, so a small counter still gives a readable plaque.
    innerW = Mathf.Max(innerW, 260f) + Pad * 2f;
    innerH += Pad * 2f;

    size = new Vector2(innerW, innerH);
    root.sizeDelta = size;
    border.sizeDelta = size;
    back.sizeDelta = size - new Vector2(Edge * 2f, Edge * 2f);

    ammo.sizeDelta = a;
    // Edges of the padded content box in the root's centre-origin coordinates.
    float left = -innerW * 0.5f + Pad;
    float top = innerH * 0.5f - Pad;
    float bottom = -innerH * 0.5f + Pad;
    if (side) {
      // Side layout: the counter is right-aligned, and the reserve row sits at the bottom-left.
      ammo.anchoredPosition = new Vector2(innerW * 0.5f - Pad - a.x * 0.5f, 0f);
      reserveRow.anchoredPosition = new Vector2(left + reserveW * 0.5f, bottom + reserveH * 0.5f);
    } else {
      ammo.anchoredPosition = new Vector2(0f, top - a.y * 0.5f);
      reserveRow.anchoredPosition = new Vector2(0f, bottom + reserveH * 0.5f);
    }

    reserveRow.sizeDelta = new Vector2(reserveW, reserveH);
    var icon = reserveIcon.rectTransform;
    icon.sizeDelta = new Vector2(IconSize, IconSize);
    // The icon is left-aligned in the row. The text pivots on its left edge and starts after the
    // icon and IconGap.
    icon.anchoredPosition = new Vector2(-reserveW * 0.5f + IconSize * 0.5f, 0f);
    var tr = reserveText.rectTransform;
    tr.pivot = new Vector2(0f, 0.5f);
    tr.sizeDelta = new Vector2(Mathf.Max(textW, 10f), reserveH);
    tr.anchoredPosition = new Vector2(-reserveW * 0.5f + IconSize + IconGap, 0f);
  }
  private readonly List<Part> parts = new ();
  private readonly List<Outline> outlines = new ();
  private readonly List<Vector2> outlinePts = new ();
  /// <summary>
  /// Skinned renderers whose updateWhenOffscreen Gather switched on, so RestoreOffscreen can switch
  /// them back off.
  /// </summary>
  private readonly HashSet<SkinnedMeshRenderer> turnedOn = new ();
  /// <summary>
  /// Extra transforms applied to the gun's parts before projecting them, one for the right or
  /// single gun and one for a left dual gun; Unlift rebuilds them each Gather.
  /// </summary>
  private Matrix4x4 unlift = Matrix4x4.identity;
  private Matrix4x4 unliftLeft = Matrix4x4.identity;

  /// <summary>
  /// The anchor sits 0.45 hand-scale forward and 0.10 down from the palm, the centre of AddHand's
  /// second sphere. This fails without a head pose or a hand frame, or when the anchor is within
  /// NearClip of the eye. Inner is horizontal to the head: cross(headUp, v) points to the head's
  /// right, so a right weapon hand flips it to the left.
  /// </summary>
  private bool MakeFrame(out Frame fr) {
    fr = default;
    bool left = VRConfig.LeftHanded;
    if (!HeadRig.HasPose ||
        !HandRig.HandFrame(left, out var palm, out var fwd, out var upV, out float scale))
      return false;
    var eye = HeadRig.HeadWorldPosition;
    var headRot = HeadRig.HeadWorldRotation;

    var anchor = palm + fwd * (0.45f * scale) - upV * (0.10f * scale);
    var toCard = anchor - eye;
    float depth = toCard.magnitude;
    if (depth < NearClip) return false;
    var v = toCard / depth;
    var headUp = headRot * Vector3.up;
    var inner = Vector3.Cross(headUp, v);
    // Fallback for when the view ray is parallel to head up, where the cross product vanishes.
    if (inner.sqrMagnitude < 1e-6f) inner = headRot * Vector3.right;
    inner.Normalize();

    fr.Eye = eye;
    fr.Mid = anchor;
    fr.V = v;
    fr.Up = Vector3.Cross(v, inner);
    fr.Inner = left ? inner : -inner;
    fr.HeadFwd = headRot * Vector3.forward;
    fr.HeadUp = headUp;

    if (TestLook && placedOnce) {
      var look = root.position - eye;
      if (look.sqrMagnitude > 1e-4f) fr.HeadFwd = look.normalized;
    }
    // The card sits 3 cm nearer than the hand anchor, clamped to 0.28 to 0.70 m.
    fr.Dist = Mathf.Clamp(depth - 0.03f, 0.28f, 0.70f);
    return true;
  }

  /// <summary>
  /// Angular offset for a grid spot: the gap plus the card's half-extent along that direction.
  /// Example: a 600x300 card at phi 0 and gap 3 gives g = 3 + 3 = 6, so (6, 0). At phi 90 it gives
  /// g = 3 + 1.5 = 4.5, about (0, -4.5), below the hand.
  /// </summary>
  private Vector2 Target(int pi, int gi) {
    float p = Phis[pi] * Mathf.Deg2Rad;
    float ep = Mathf.Abs(Mathf.Cos(p));
    float hp = Mathf.Abs(Mathf.Sin(p));
    float g = Gaps[gi] + ep * size.x * DegPerUnit * 0.5f + hp * size.y * DegPerUnit * 0.5f;
    return new Vector2(g * Mathf.Cos(p), -g * Mathf.Sin(p));
  }

  /// <summary>
  /// Tilts V by the tangents of the offsets along Inner and Up, and puts the centre at Dist along
  /// that ray. Up is head up flattened onto the card plane, so the card follows head roll; fr.Up is
  /// the fallback when they are parallel.
  /// </summary>
  private static void Pose(in Frame fr, Vector2 off, out Vector3 centre, out Vector3 fwd, out Vector3 up) {
    var dir = (fr.V
      + fr.Inner * Mathf.Tan(off.x * Mathf.Deg2Rad)
      + fr.Up * Mathf.Tan(off.y * Mathf.Deg2Rad)).normalized;
    centre = fr.Eye + dir * fr.Dist;
    fwd = dir;
    up = Vector3.ProjectOnPlane(fr.HeadUp, fwd);
    if (up.sqrMagnitude < 1e-6f) up = fr.Up;
    up.Normalize();
  }

  public void Place() {
    if (!go.activeSelf) return;
    // A failed frame only zeroes alpha; the card stays active, so the next Refresh restores alpha.
    if (!MakeFrame(out var fr)) {
      HiddenWhy = "no hand or head pose";
      group.alpha = 0f;
      return;
    }

    bool solve = !placedOnce || (!SpotHeld && Time.unscaledTime >= nextSolve);
    if (solve) {
      nextSolve = Time.unscaledTime + 0.100f;
      var f = fr;
      // Solve uses the wall-shortened distance, so its projected card quads match where the card
      // will really sit.
      f.Dist *= wall.Ratio;
      Solve(in f);
    }

    var target = Target(phiIndex, gapIndex);
    if (!placedOnce) {
      offset = target;
      placedOnce = true;
    } else if (smoothedFrame != Time.frameCount) {
      smoothedFrame = Time.frameCount;
      // Exponential easing with a 0.09 s time constant. At 90 fps, dt 0.011 gives a factor of 1 -
      // e^-0.123, about 0.116 of the remaining distance per frame.
      offset = Vector2.Lerp(offset, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.09f));
    }

    Pose(in fr, offset, out var centre, out var dir, out var up);

    // World metres per canvas unit at Dist. At 0.5 m this is about 8.7e-5, so 600 units is about
    // 5.2 cm.
    float unitAngle = DegPerUnit * Mathf.Deg2Rad;
    float scl = fr.Dist * Mathf.Tan(unitAngle);
    var right = Vector3.Cross(up, dir) * (size.x * 0.5f * scl);
    var down = up * (size.y * 0.5f * scl);
    // The centre and four corners go to wall.Update. The scale it returns moves the card along the
    // eye ray and shrinks it by the same factor, so its angular size stays the same.
    wallPts[0] = centre;
    wallPts[1] = centre - right - down;
    wallPts[2] = centre + right - down;
    wallPts[3] = centre - right + down;
    wallPts[4] = centre + right + down;
    float scale = wall.Update(fr.Eye, wallPts, 5, WallNear / fr.Dist);

    root.SetPositionAndRotation(fr.Eye + (centre - fr.Eye) * scale, Quaternion.LookRotation(dir, up));
    root.localScale = Vector3.one * (scl * scale);
    HiddenWhy = "";
  }

  /// <summary>
  /// Projection basis set by Gather and read by Flat, AddPoly and CardQuad.
  /// </summary>
  private Vector3 pEye;
  private Vector3 pV, pX, pY;

  private const float NearClip = 0.05f;

  /// <summary>
  /// The 12 edges of a box as index pairs, with corner i taking x from bit 0, y from bit 1 and z
  /// from bit 2, as AddBox builds it.
  /// </summary>
  private static readonly int[] BoxEdges = {
    0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };
  private static readonly int[] QuadEdges = { 0, 1, 1, 2, 2, 3, 3, 0 };

  /// <summary>
  /// Perspective projection onto a plane one metre ahead, giving tangent offsets along Inner and
  /// Up. Depth is floored at 0.02 so points near the eye plane don't blow up.
  /// </summary>
  private Vector2 Flat(Vector3 p, out float z) {
    var d = p - pEye;
    z = Vector3.Dot(d, pV);
    float den = Mathf.Max(z, 0.02f);
    return new Vector2(Vector3.Dot(d, pX) / den, Vector3.Dot(d, pY) / den);
  }

  /// <summary>
  /// Reused scratch buffers. Pts holds up to 8 corners plus 12 edge crossings, HullBuf holds the
  /// monotone chain's up to 2n entries, and ClipA and ClipB hold polygons that grow as each quad
  /// edge clips them.
  /// </summary>
  private static readonly Vector2[] Pts = new Vector2[24];
  private static readonly Vector2[] HullBuf = new Vector2[50];
  private static readonly Vector2[] ClipA = new Vector2[60];
  private static readonly Vector2[] ClipB = new Vector2[60];
  private static readonly Vector3[] W = new Vector3[8];
  private static readonly float[] Z = new float[8];

  /// <summary>
  /// Positive when o, a, b turn counterclockwise.
  /// </summary>
  private static float Cross(Vector2 o, Vector2 a, Vector2 b)
    => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

  /// <summary>
  /// Turns Pts into a counterclockwise convex hull using an insertion sort by x then y, then
  /// Andrew's monotone chain. It drops collinear points and the repeated closing point, and skips
  /// fewer than three points or anything nearer than NearClip.
  /// </summary>
  private void AddOutline(int n, float near, int kind, int part, string name) {
    if (n < 3 || near < NearClip - 0.0001f) return;
    for (int i = 1; i < n; i++) {
      var key = Pts[i];
      int j = i - 1;
      while (j >= 0 && (Pts[j].x > key.x || (Pts[j].x == key.x && Pts[j].y > key.y))) {
        Pts[j + 1] = Pts[j];
        j--;
      }
      Pts[j + 1] = key;
    }
    int k = 0;
    for (int i = 0; i < n; i++) {
      while (k >= 2 && Cross(HullBuf[k - 2], HullBuf[k - 1], Pts[i]) <= 0f) k--;
      HullBuf[k++] = Pts[i];
    }
    for (int i = n - 2, t = k + 1; i >= 0; i--) {
      while (k >= t && Cross(HullBuf[k - 2], HullBuf[k - 1], Pts[i]) <= 0f) k--;
      HullBuf[k++] = Pts[i];
    }
    k--;
    if (k < 3) return;
    var o = new Outline { Start = outlinePts.Count, Count = k, Kind = kind, Part = part, Near = near, Name = name };
    o.Min = o.Max = HullBuf[0];
    for (int i = 0; i < k; i++) {
      outlinePts.Add(HullBuf[i]);
      o.Min = Vector2.Min(o.Min, HullBuf[i]);
      o.Max = Vector2.Max(o.Max, HullBuf[i]);
    }
    outlines.Add(o);
  }

  /// <summary>
  /// Also grows the part's World box, which Report prints, from the eight transformed corners.
  /// </summary>
  private void AddBox(Matrix4x4 toWorld, Bounds b, int kind, int part, string name) {
    var lo = b.min;
    var hi = b.max;
    for (int i = 0; i < 8; i++) {
      var p = toWorld.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x,
        (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
      W[i] = p;
      if (part >= 0) {
        var pt = parts[part];
        if (pt.Seen) pt.World.Encapsulate(p);
        else {
          pt.World = new Bounds(p, Vector3.zero);
          pt.Seen = true;
        }
      }
    }
    AddPoly(8, BoxEdges, kind, part, name);
  }

  /// <summary>
  /// Corners nearer than NearClip are dropped. Each edge that crosses that plane adds its crossing
  /// point: with z 0.02 and 0.10 the lerp factor is 0.375. Once clipped, Near becomes NearClip
  /// itself.
  /// </summary>
  private void AddPoly(int n, int[] edges, int kind, int part, string name) {
    int count = 0;
    float nearest = float.MaxValue;
    for (int i = 0; i < n; i++) {
      Z[i] = Vector3.Dot(W[i] - pEye, pV);
      if (Z[i] < NearClip) continue;
      Pts[count++] = Flat(W[i], out _);
      if (Z[i] < nearest) nearest = Z[i];
    }
    if (count == 0) return;
    if (count < n) {
      for (int i = 0; i + 1 < edges.Length; i += 2) {
        int a = edges[i];
        int b = edges[i + 1];
        if ((Z[a] >= NearClip) == (Z[b] >= NearClip)) continue;
        Pts[count++] = Flat(Vector3.Lerp(W[a], W[b], (NearClip - Z[a]) / (Z[b] - Z[a])), out _);
      }
      nearest = NearClip;
    }
    AddOutline(count, nearest, kind, part, name);
  }

  /// <summary>
  /// Approximates a sphere by an octagon. The radius in tangent units is r over its nearest depth,
  /// divided by cos 22.5 degrees so the octagon encloses the circle.
  /// </summary>
  private void AddBall(Vector3 c, float r, int kind, string name) {
    var ct = Flat(c, out float z);
    float d = z - r;
    if (d < NearClip) return;
    float rad = (r / d) / Mathf.Cos(22.5f * Mathf.Deg2Rad);
    for (int i = 0; i < 8; i++) {
      float a = i * (Mathf.PI / 4f);
      Pts[i] = ct + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
    }
    AddOutline(8, d, kind, -1, name);
  }

  private const int KindGun = 0;
  private const int KindWeaponHand = 1;
  private const int KindFreeHand = 2;
  private const int KindBracer = 3;

  /// <summary>
  /// Degrees added to each side of the card when scoring spots, so a spot needs some clearance to
  /// count as clean.
  /// </summary>
  private const float MarginDeg = 0.5f;

  private Holdable partsOf;
  private Transform partsBlade;
  private bool partsKnown;
  private int plainParts;
  private int boneParts;
  private int boneBoxes;
  private int liveParts;
  /// <summary>
  /// Shared across cards and keyed by mesh. It also stores null for meshes that yield no boxes, so
  /// each mesh is read back only once.
  /// </summary>
  private static readonly Dictionary<Mesh, BoneSet> BoneSets = new ();

  /// <summary>
  /// Builds a rotation of climb degrees about cross(up, fwd) through the gun's origin or the wrist.
  /// It returns false when climb is 0.05 degrees or less, or when there is no pivot.
  /// </summary>
  private static bool SideUnlift(Holdable held, float climb, bool atOrigin, Transform wrist,
      Vector3 up, Vector3 fwd, out Matrix4x4 mat) {
    mat = Matrix4x4.identity;
    if (climb <= 0.05f || (!atOrigin && wrist == null)) return false;
    var axis = Vector3.Cross(up, fwd);
    if (axis.sqrMagnitude < 1e-6f) return false;
    var pivot = atOrigin ? held.transform.position : wrist.position;
    mat = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.AngleAxis(climb, axis.normalized))
      * Matrix4x4.Translate(-pivot);
    return true;
  }

  private float unliftDeg;
  private bool unliftAtOrigin;
  private bool hasAim;
  private Vector3 aimFar;

  /// <summary>
  /// Dual guns each get their own matrix about their own wrist, and unliftDeg keeps the larger
  /// climb. A single gun pivots on its origin when the grip isn't whole, and on the grip wrist
  /// otherwise.
  /// </summary>
  private void Unlift(Holdable held) {
    unlift = unliftLeft = Matrix4x4.identity;
    unliftDeg = 0f;
    if (held is not Weapon) return;
    if (HandRig.IsDual) {
      unliftAtOrigin = false;
      if (SideUnlift(held, GunRecoil.Climb, false, HandRig.DualWrist(false),
          HandRig.VisibleUpFor((Weapon)held, WeaponSide.Right), HandRig.VisibleForwardFor((Weapon)held, WeaponSide.Right), out unlift)) unliftDeg = GunRecoil.Climb;
      if (SideUnlift(held, GunRecoil.ClimbLeft, false, HandRig.DualWrist(true),
          HandRig.VisibleUpFor((Weapon)held, WeaponSide.Left), HandRig.VisibleForwardFor((Weapon)held, WeaponSide.Left), out unliftLeft)) unliftDeg = Mathf.Max(unliftDeg, GunRecoil.ClimbLeft);
      return;
    }
    unliftAtOrigin = !HandRig.GripWhole;
    var wrist = unliftAtOrigin ? null : HandRig.GripWrist;
    if (SideUnlift(held, GunRecoil.Climb, unliftAtOrigin, wrist,
        HandRig.VisibleUp((Weapon)held), HandRig.VisibleForward((Weapon)held), out unlift)) unliftDeg = GunRecoil.Climb;
  }

  /// <summary>
  /// Rebuilds every outline for this frame's view. It finds the parts again only when the held item
  /// or blade changes, and it sets the aim point 20 m along the gun's visible forward from the
  /// firing barrel or the gun's origin.
  /// </summary>
  private void Gather(in Frame fr) {
    pEye = fr.Eye;
    pV = fr.V;
    pX = fr.Inner;
    pY = fr.Up;
    outlines.Clear();
    outlinePts.Clear();

    var held = HandRig.Held;
    var blade = HandRig.Blade;
    if (!partsKnown || held != partsOf || blade != partsBlade)
      FindParts(held, blade);
    Unlift(held);

    hasAim = held is Weapon aimed &&
      !aimed.IsMelee && aimed is not ThrowableWeapon;
    if (hasAim) {
      var wep = (Weapon)held;
      var muzzle = wep.BarrelTransform != null
        ? HandRig.FiringBarrelPosition(wep) : wep.transform.position;
      aimFar = muzzle + HandRig.VisibleForward(wep) * 20f;
    }

    for (int i = 0; i < parts.Count; i++) {
      var pt = parts[i];
      pt.Seen = false;
      var r = pt.R;
      // Renderers that are disabled, forced off, inactive or in HandRig.Hidden aren't drawn, so
      // they can't hide the card.
      if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy ||
          HandRig.Hidden.Contains(r))
        continue;
      // Blade parts are never unlifted; dual left parts take the left matrix.
      var toWorld = pt.Blade ? Matrix4x4.identity
        : HandRig.IsDualLeftPart(r) ? unliftLeft : unlift;

      if (pt.Mesh != null) {
        AddBox(toWorld * r.localToWorldMatrix, pt.Mesh.bounds, KindGun, i, pt.Name);
        continue;
      }
      if (pt.Set != null) {
        int n = Mathf.Min(pt.Set.Boxes.Length, pt.Bones.Length);
        for (int b = 0; b < n; b++) {
          if (!pt.Set.Has[b] || pt.Bones[b] == null) continue;
          AddBox(toWorld * pt.Bones[b].localToWorldMatrix, pt.Set.Boxes[b], KindGun, i, pt.Name);
        }
        continue;
      }
      // Live path: the first pass only switches on offscreen updating and uses cached bounds if
      // there are any. Later passes take world bounds, which are already world-space so only
      // toWorld applies, and skip any whose size squared is over 2.25, a diagonal over 1.5 m.
      if (!pt.S.updateWhenOffscreen) {
        pt.S.updateWhenOffscreen = true;
        turnedOn.Add(pt.S);
        if (pt.HasLast) AddBox(toWorld, pt.Last, KindGun, i, pt.Name);
        continue;
      }
      var ab = r.bounds;
      if (ab.size.sqrMagnitude > 2.25f) continue;
      pt.Last = ab;
      pt.HasLast = true;
      AddBox(toWorld, ab, KindGun, i, pt.Name);
    }

    AddHand(VRConfig.LeftHanded, KindWeaponHand, "the weapon hand");
    AddHand(!VRConfig.LeftHanded, KindFreeHand, "the free hand");
    // The bracer sits on the free hand's side.
    AddBracer(!VRConfig.LeftHanded);
  }

  /// <summary>
  /// A chain of four spheres, 0.45 hand-scale apart, running forward from the palm.
  /// </summary>
  private void AddHand(bool left, int kind, string name) {
    if (!HandRig.HandFrame(left, out var palm, out var fwd, out var upV, out float scale)) return;
    for (int i = 0; i < 4; i++)
      AddBall(palm + fwd * (i * 0.45f * scale) - upV * (0.10f * scale), 0.42f * scale, kind, name);
  }

  /// <summary>
  /// Two spheres behind the palm for the bracer itself, plus the plate's world rectangle clipped
  /// like a box.
  /// </summary>
  private void AddBracer(bool left) {
    if (!WristGear.Visible) return;
    if (HandRig.HandFrame(left, out var palm, out var fwd, out var upV, out float scale)) {
      AddBall(palm - fwd * (0.24f * scale), 0.3f * scale, KindBracer, "the bracer");
      AddBall(palm - fwd * (0.50f * scale), 0.3f * scale, KindBracer, "the bracer");
    }
    var plate = WristGear.Plate;
    if (plate == null || !plate.gameObject.activeInHierarchy) return;
    plate.GetWorldCorners(Corners);
    for (int i = 0; i < 4; i++) W[i] = Corners[i];
    AddPoly(4, QuadEdges, KindBracer, -1, "the bracer's plate");
  }

  /// <summary>
  /// Restores offscreen flags before the list is replaced, because turnedOn refers to the old
  /// parts. Inactive children are included, since Gather checks visibility every pass.
  /// </summary>
  private void FindParts(Holdable held, Transform blade) {
    RestoreOffscreen();
    partsKnown = true;
    partsOf = held;
    partsBlade = blade;
    parts.Clear();
    plainParts = boneParts = boneBoxes = liveParts = 0;
    if (held != null) AddParts(held.GetComponentsInChildren<Renderer>(true), false);
    if (blade != null) AddParts(blade.GetComponentsInChildren<Renderer>(true), true);
  }

  private void AddParts(Renderer[] found, bool blade) {
    foreach (var r in found) {
      // Only mesh and skinned renderers count, and names starting with Hand, Arm or Capsule are
      // skipped. The duplicate check matters when the blade's renderers are also under the held
      // item.
      if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
      var name = r.name;
      if (name.StartsWith("Hand") || name.StartsWith("Arm") ||
          name.StartsWith("Capsule")) continue;
      bool dup = false;
      foreach (var p in parts)
        if (p.R == r) { dup = true; break; }
      if (dup) continue;
      var pt = new Part { R = r, Name = name, Blade = blade };
      if (r is SkinnedMeshRenderer sk) {
        pt.S = sk;
        pt.Bones = sk.bones;
        pt.Set = BonesOf(sk.sharedMesh);
        if (pt.Set != null) {
          boneParts++;
          boneBoxes += pt.Set.Count;
        } else {
          liveParts++;
        }
      } else {
        var mf = r.GetComponent<MeshFilter>();
        pt.Mesh = mf != null ? mf.sharedMesh : null;
        if (pt.Mesh == null) continue;
        plainParts++;
      }
      parts.Add(pt);
    }
  }

  /// <summary>
  /// Each vertex goes to its first-weight bone and is mapped by that bindpose into bone space, so
  /// Gather only has to multiply by the live bone matrix. Each box grows in size by 5% of its
  /// diagonal. Unreadable meshes, exceptions and meshes with no boxes give null.
  /// </summary>
  private static BoneSet BonesOf(Mesh mesh) {
    if (mesh == null || !mesh.isReadable) return null;
    if (BoneSets.TryGetValue(mesh, out var known)) return known;
    BoneSet set = null;
    try {
      var poses = mesh.bindposes;
      var verts = mesh.vertices;
      var weights = mesh.boneWeights;
      if (poses != null && poses.Length > 0 && weights != null && weights.Length == verts.Length) {
        set = new BoneSet { Boxes = new Bounds[poses.Length], Has = new bool[poses.Length] };
        for (int v = 0; v < verts.Length; v++) {
          int bone = weights[v].boneIndex0;
          if (bone < 0 || bone >= poses.Length) continue;
          var p = poses[bone].MultiplyPoint3x4(verts[v]);
          if (set.Has[bone]) set.Boxes[bone].Encapsulate(p);
          else {
            set.Boxes[bone] = new Bounds(p, Vector3.zero);
            set.Has[bone] = true;
            set.Count++;
          }
        }
        for (int b = 0; b < poses.Length; b++)
          if (set.Has[b]) set.Boxes[b].Expand(set.Boxes[b].size.magnitude * 0.05f);
        if (set.Count == 0) set = null;
      }
    } catch {
      set = null;
    }
    BoneSets[mesh] = set;
    return set;
  }

  private void RestoreOffscreen() {
    foreach (var c in turnedOn)
      if (c != null) c.updateWhenOffscreen = false;
    turnedOn.Clear();
  }

  /// <summary>
  /// CardQuad leaves the candidate quad in Quad, and OverlapArea clips against it, so they must run
  /// in that order for the same spot.
  /// </summary>
  private static readonly Vector2[] Quad = new Vector2[4];
  private static readonly Vector3[] Corners = new Vector3[4];

  /// <summary>
  /// Projects the card rectangle plus the margin, sets Quad counterclockwise by the shoelace sign
  /// so OverlapArea's left-side test holds, and returns its area, floored above zero. cardZ is the
  /// centre's depth along V.
  /// </summary>
  private float CardQuad(in Frame fr, Vector2 off, float margin, out Vector2 qmin, out Vector2 qmax,
      out float cardZ, out Vector3 centre) {
    Pose(in fr, off, out centre, out var dir, out var up);
    var right = Vector3.Cross(up, dir);
    float halfTan = Mathf.Tan((size.x * DegPerUnit * 0.5f + margin) * Mathf.Deg2Rad);
    float heightTan = Mathf.Tan((size.y * DegPerUnit * 0.5f + margin) * Mathf.Deg2Rad);
    Quad[0] = Flat(centre - right * halfTan * fr.Dist - up * heightTan * fr.Dist, out _);
    Quad[1] = Flat(centre + right * halfTan * fr.Dist - up * heightTan * fr.Dist, out _);
    Quad[2] = Flat(centre + right * halfTan * fr.Dist + up * heightTan * fr.Dist, out _);
    Quad[3] = Flat(centre - right * halfTan * fr.Dist + up * heightTan * fr.Dist, out _);
    cardZ = Vector3.Dot(centre - pEye, pV);

    float area = 0f;
    for (int i = 0; i < 4; i++)
      area += Quad[i].x * Quad[(i + 1) & 3].y - Quad[(i + 1) & 3].x * Quad[i].y;
    area *= 0.5f;
    if (area < 0f) {
      var t = Quad[1];
      Quad[1] = Quad[3];
      Quad[3] = t;
      area = -area;
    }
    qmin = Vector2.Min(Vector2.Min(Quad[0], Quad[1]), Vector2.Min(Quad[2], Quad[3]));
    qmax = Vector2.Max(Vector2.Max(Quad[0], Quad[1]), Vector2.Max(Quad[2], Quad[3]));
    return Mathf.Max(area, 1e-9f);
  }

  /// <summary>
  /// Sutherland-Hodgman clip of the hull against the four edges of Quad, keeping the left side of
  /// each, then the shoelace area of what remains.
  /// </summary>
  private float OverlapArea(in Outline o) {
    int n = o.Count;
    for (int i = 0; i < n; i++) ClipA[i] = outlinePts[o.Start + i];
    var cur = ClipA;
    var nxt = ClipB;
    for (int e = 0; e < 4 && n > 0; e++) {
      var a = Quad[e];
      var b = Quad[(e + 1) & 3];
      int m = 0;
      for (int i = 0; i < n; i++) {
        var s = cur[i];
        var t = cur[(i + 1) % n];
        float ds = Cross(a, b, s);
        float dt = Cross(a, b, t);
        if (ds >= 0f) nxt[m++] = s;
        if ((ds >= 0f) != (dt >= 0f)) nxt[m++] = s + (t - s) * (ds / (ds - dt));
      }
      (cur, nxt) = (nxt, cur);
      n = m;
    }
    float sum = 0f;
    for (int i = 0; i < n; i++) {
      var a = cur[i];
      var b = cur[(i + 1) % n];
      sum += a.x * b.y - b.x * a.y;
    }
    return Mathf.Max(0f, sum * 0.5f);
  }

  /// <summary>
  /// An outline whose nearest point is more than 8 mm closer than the card's centre would hide the
  /// card. Other overlaps count by kind, with the weapon hand counted as gun. Example: 30% hidden
  /// at gap 9 and phi 20 costs 190 + 9 + 3 = 202, plus view costs of 4 per degree past 45 from the
  /// gaze and 2 per degree under 10 from the aim point.
  /// </summary>
  private float Cost(in Frame fr, int pi, int gi, out Tally t) {
    t = default;
    float area = CardQuad(in fr, Target(pi, gi), MarginDeg, out var qmin, out var qmax,
      out float cardZ, out var atC);
    for (int i = 0; i < outlines.Count; i++) {
      var o = outlines[i];
      if (o.Max.x < qmin.x || o.Min.x > qmax.x || o.Max.y < qmin.y || o.Min.y > qmax.y) continue;
      float f = OverlapArea(in o) / area;
      if (f <= 0.0001f) continue;
      if (o.Near < cardZ - 0.008f) t.Hidden += f;
      else if (o.Kind == KindFreeHand) t.Free += f;
      else if (o.Kind == KindBracer) t.Bracer += f;
      else t.Gun += f;
    }
    float c = (t.Hidden > 0f ? 100f + 300f * Mathf.Min(t.Hidden, 1f) : 0f)
      + (t.Gun > 0f ? 5f + 60f * Mathf.Min(t.Gun, 1f) : 0f)
      + (t.Bracer > 0f ? 5f + 60f * Mathf.Min(t.Bracer, 1f) : 0f)
      + 20f * Mathf.Min(t.Free, 1f)
      + (Gaps[gi] - Gaps[0]) * 1.5f
      + Mathf.Abs(Phis[pi]) * 0.15f;
    float ang = Vector3.Angle(atC - fr.Eye, fr.HeadFwd);
    if (ang > 45f) t.View += (ang - 45f) * 4f;
    float halfDeg = 0.5f * Mathf.Min(size.x, size.y) * DegPerUnit;
    float from = hasAim ? Vector3.Angle(atC - fr.Eye, aimFar - fr.Eye) - halfDeg : float.PositiveInfinity;
    t.Clear = from;
    if (from < 10f) t.View += (10f - from) * 2f;
    return c + t.View;
  }

  private static bool Clean(in Tally t)
    => t.Hidden == 0f && t.Gun == 0f && t.Free == 0f && t.Bracer == 0f && t.View == 0f;

  /// <summary>
  /// Seconds since the last recorded shot, on the unscaled clock.
  /// </summary>
  private static float SinceShot => Time.unscaledTime - GunRecoil.LastShot;
  private const float KickHold = 0.3f;
  private const float KickClear = 6f;

  /// <summary>
  /// For 0.3 s after a shot, the current spot stays if nothing hides it and its edge is at least 6
  /// degrees from the aim point. Otherwise a grid search runs, giving the current spot a 6-point
  /// bonus against jitter. A row stops at its first clean gap, except in the current row before the
  /// current gap, so that spot still gets compared.
  /// </summary>
  private void Solve(in Frame fr) {
    Gather(in fr);

    if (placedOnce && SinceShot < KickHold) {
      Cost(in fr, phiIndex, gapIndex, out var here);
      if (here.Hidden == 0f && here.Clear >= KickClear) return;
    }
    float best = float.MaxValue;
    int bpi = 0;
    int bgi = Gaps.Length - 1;
    for (int pi = 0; pi < Phis.Length; pi++) {
      for (int gi = 0; gi < Gaps.Length; gi++) {
        float c = Cost(in fr, pi, gi, out var t) - (pi == phiIndex && gi == gapIndex ? 6f : 0f);
        if (c < best) {
          best = c;
          bpi = pi;
          bgi = gi;
        }
        if (Clean(in t) && (pi != phiIndex || gi >= gapIndex)) break;
      }
    }
    if (bpi != phiIndex || bgi != gapIndex) {
      // In test mode, the reason for a move is logged only when the message changes.
      if (TestMode.Active) {
        Cost(in fr, bpi, bgi, out var why);
        string msg = $"{Phis[bpi]:0} deg {(Phis[bpi] > 0f ? "below" : Phis[bpi] < 0f ? "above" : "level")}, gap {Gaps[bgi]:0} deg: "
          + $"{Pct(why.Hidden)} of the card behind something, over {Pct(why.Gun)} gun or weapon hand, {Pct(why.Free)} free hand, {Pct(why.Bracer)} bracer, view cost {why.View:0}";
        if (msg != lastWhy) {
          lastWhy = msg;
          Plugin.Log.LogInfo($"[ammohud] card moves to the inner side {msg}.");
        }
      }
    }
    phiIndex = bpi;
    gapIndex = bgi;
  }

  private static string Pct(float f) => $"{Mathf.Min(f, 1f) * 100f:0}%";

  /// <summary>
  /// Restores the offscreen flags and forgets the parts, so the next Gather finds them again.
  /// </summary>
  public void Release() {
    RestoreOffscreen();
    partsKnown = false;
    partsOf = null;
    partsBlade = null;
    parts.Clear();
  }

  /// <summary>
  /// Builds a one-line diagnostic of the card's state, geometry and coverage. It calls Gather
  /// itself, which refreshes the outlines, parts and aim at the current eased offset and
  /// wall-shortened distance, as Place uses them.
  /// </summary>
  public string Report() {
    string Names(Dictionary<string, float> m) {
      var list = new List<string>();
      foreach (var kv in m) list.Add(kv.Key + " " + Pct(kv.Value));
      return string.Join(", ", list);
    }
    var sb = new StringBuilder();
    var held = HandRig.Held;
    sb.Append($"card {(go.activeSelf && HiddenWhy == "" ? "shown" : "hidden (" + HiddenWhy + ")")}, "
      + $"alpha {group.alpha:0.00}; held {(held != null ? held.name : "nothing")}, {(VRConfig.LeftHanded ? "left" : "right")} weapon hand"
      + (frozen ? ", quick melee: content and spot kept" : ""));

    if (!frozen && SinceShot < KickHold)
      sb.Append($", a shot {SinceShot:0.00} s ago: spot kept unless covered or within {KickClear:0} deg of the aim point");

    if (!go.activeSelf || !MakeFrame(out var fr)) return sb.ToString();
    var toHead = Quaternion.Inverse(HeadRig.HeadWorldRotation);
    var at = root.position;
    float angX = size.x * DegPerUnit;
    float angY = size.y * DegPerUnit;
    // Centimetres per canvas unit at the card's distance: twice Dist times tan of half of 0.01
    // degrees.
    float cmPerUnit = 2f * fr.Dist * Mathf.Tan(DegPerUnit * 0.5f * Mathf.Deg2Rad) * 100f;
    sb.Append($"; hand {toHead * (fr.Mid - fr.Eye):F2}, card centre {toHead * (at - fr.Eye):F2} "
      + $"(head frame: x right, y up, z ahead), {fr.Dist:0.00} m from the eye, "
      + $"{angX:0.0} x {angY:0.0} deg ({size.x * cmPerUnit:0.0} x {size.y * cmPerUnit:0.0} cm), "
      + $"{Vector3.Angle(at - fr.Eye, fr.V):0} deg from the hand's middle "
      + $"({(phiIndex >= 0 ? $"inner side, {Phis[phiIndex]:0} deg {(Phis[phiIndex] > 0f ? "below" : Phis[phiIndex] < 0f ? "above" : "level")}, gap {Gaps[gapIndex]:0} deg" : "?")}), "
      + $"{Vector3.Angle(at - fr.Eye, fr.HeadFwd):0} deg from the gaze{(TestLook ? " (looked at: ammohud look)" : "")}"
      + (hasAim ? $", {Vector3.Angle(at - fr.Eye, aimFar - fr.Eye):0} deg from the aim point" : ""));

    if (hasAmmo && counter != null) {
      var ac = counter.GetComponent<AmmoCounter>();
      int shown = 0;
      int total = 0;
      if (ac != null && ac.bullets != null)
        foreach (var b in ac.bullets) {
          if (b == null) continue;
          total++;
          if (b.enabled) shown++;
        }
      bool reloading = held is Weapon wep && wep.isReloading;
      var a = Fitted.TryGetValue(counter, out var s) ? s : Vector2.zero;
      sb.Append($"; ammo {counter.name}: {shown}/{total} bullets shown, counter {a.x * DegPerUnit:0.0} x {a.y * DegPerUnit:0.0} deg, "
        + (hasReserve ? $"reserve \"{reserveText.text}\" {(side ? "at its foot on the left" : "under it")}, digits {DigitDegrees(reserveText, fr.Eye):0.00} deg tall" : "no reserve")
        + $", {(reloading ? "reloading (pulsing)" : "not reloading")}");
    }
    else
      sb.Append("; no ammo counter (no gun held)");

    // Groups coverage by outline name, adding fractions when several outlines share a name, such
    // as a hand's four spheres.
    Gather(in fr);
    var sm = fr;
    sm.Dist *= wall.Ratio;
    float cardArea = CardQuad(in sm, offset, 0f, out var qmin, out var qmax, out float cardZ, out _);
    var covered = new Dictionary<string, float>();
    var free = new Dictionary<string, float>();
    for (int i = 0; i < outlines.Count; i++) {
      var o = outlines[i];
      if (o.Max.x < qmin.x || o.Min.x > qmax.x || o.Max.y < qmin.y || o.Min.y > qmax.y)
        continue;
      float f = OverlapArea(in o) / cardArea;
      if (f <= 0.0001f) continue;
      var m = o.Near < cardZ - 0.008f ? covered : free;
      m.TryGetValue(o.Name, out float p);
      m[o.Name] = p + f;
    }
    sb.Append(covered.Count == 0
      ? "; from the eye: not covered by the gun or a hand"
      : "; from the eye: COVERED (nearer than the card, it hides it) by " + Names(covered) + " of the card");
    sb.Append(free.Count > 0 ? ", in front of " + Names(free) + " of the card"
      : ", over nothing of the gun, the hands or the bracer");
    sb.Append("; depth-tested (a hand or the gun nearer hides it), depth backing "
      + (depth == null ? "MISSING" : depth.On ? "on" : "off") + "; wall: " + wall.Note
      + (TestHold ? "; spot held (huddepth hold)" : ""));

    sb.Append($"; item meshes: {plainParts} plain, {boneParts} skinned by bone ({boneBoxes} bone boxes), {liveParts} skinned by live bounds"
      + (partsBlade != null ? $", blade {partsBlade.name} in the hand" : ""));
    if (unliftDeg > 0f)
      sb.Append($"; the gun seen without its recoil lift ({unliftDeg:0.0} deg, about {(unliftAtOrigin ? "its origin: the holding glove not whole" : "the holding wrist")}), its parts as unlifted");
    var list = new List<string>();
    foreach (var pt in parts) {
      if (!pt.Seen) continue;
      // Part centres in head-frame centimetres, relative to the hand anchor.
      var rel = toHead * (pt.World.center - fr.Mid) * 100f;
      var sz = pt.World.size * 100f;
      list.Add($"{pt.Name} ({(pt.Mesh != null ? "mesh" : pt.Set != null ? "bones" : "live")}) at {rel.x:0},{rel.y:0},{rel.z:0} cm "
        + $"from the hand, {sz.x:0}x{sz.y:0}x{sz.z:0} cm");
    }
    if (list.Count > 0) sb.Append(": " + string.Join("; ", list));
    sb.Append($"; {outlines.Count} outlines tested");
    return sb.ToString();
  }

  /// <summary>
  /// The angle at the eye between the text's pivot and a point 0.72 of the font size above it in
  /// world units, scaled by the text's lossy y scale.
  /// </summary>
  internal static float DigitDegrees(TMP_Text t, Vector3 eye) {
    if (t == null || !t.isActiveAndEnabled) return 0f;
    var at = t.rectTransform.position;
    var topPoint = at + t.rectTransform.up * (t.fontSize * 0.72f * t.rectTransform.lossyScale.y);
    return Vector3.Angle(at - eye, topPoint - eye);
  }
}
