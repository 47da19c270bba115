using PerfectRandom.Sulfur.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SulfurVR.UI;

/// <summary>
/// The kill-rank pop-up as a small world-space canvas that rides with the hand. It shows the
/// rank text in the game's own font and colours, with a copy of the game's own rank-progress
/// bar under it, and can be faded through <see cref="Alpha"/>.
/// </summary>
internal sealed class RankTag
{
    public const float W = 560f;
    public const float H = 250f;

    private const float Font = 110f;
    private const float BarW = 460f;
    private const float BarThick = 1.6f;

    public readonly RectTransform Root;
    private readonly TextMeshProUGUI label;
    private readonly CanvasGroup group;
    private RectTransform bar;
    private Image fill;
    private Image barBack;

    public string Text => label.text;

    /// <summary>The copied rank bar's fill under the label (-1 until one is copied). Test hook.</summary>
    public float Fill => fill != null ? fill.fillAmount : -1f;

    /// <summary>Whether the copied rank bar is actually showing — copied, fill image enabled, and
    /// on a live object. Test hook.</summary>
    public bool BarShown =>
        bar != null && fill != null && fill.enabled && fill.gameObject.activeInHierarchy;

    public float Alpha { get => group.alpha; set => group.alpha = value; }

    public RankTag(Transform parent, int layer, int sortingOrder)
    {
        var go = new GameObject("Rank", typeof(RectTransform)) { layer = layer };
        Root = (RectTransform)go.transform;
        Root.SetParent(parent, false);
        Root.sizeDelta = new Vector2(W, H);

        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = sortingOrder;
        group = go.AddComponent<CanvasGroup>();
        // The tag never takes pointer input or blocks raycasts.
        group.interactable = false;
        group.blocksRaycasts = false;

        Box("Border", new Vector2(W, H), new Color(0.98f, 0.66f, 0.25f, 1f));
        // Inset by 8 on each side, so the border shows as an 8-unit frame.
        Box("Back", new Vector2(W - 16f, H - 16f), new Color(0.07f, 0.17f, 0.18f, 0.96f));

        var labelGo = new GameObject("Label", typeof(RectTransform)) { layer = layer };
        var labelRt = (RectTransform)labelGo.transform;
        labelRt.SetParent(Root, false);
        labelRt.anchoredPosition = new Vector2(0f, 42f);
        labelRt.sizeDelta = new Vector2(W - 40f, H - 118f);
        label = labelGo.AddComponent<TextMeshProUGUI>();
        label.fontSize = Font;
        label.alignment = TextAlignmentOptions.Center;
        // The rank name stays on one line and is never clipped, even when wider than the panel.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        label.raycastTarget = false;

        DepthBacking.Add(Root, Root, sortingOrder, 12f);
        // Hidden until shown by its owner.
        go.SetActive(false);
    }

    private void Box(string name, Vector2 size, Color c)
    {
        var go = new GameObject(name, typeof(RectTransform)) { layer = Root.gameObject.layer };
        var rt = (RectTransform)go.transform;
        rt.SetParent(Root, false);
        rt.sizeDelta = size;
        var img = go.AddComponent<Image>();
        img.color = c;
        img.raycastTarget = false;
    }

    /// <summary>
    /// Shows the game's own rank pop-up (text, colour, and its rank-progress bar), in the game's
    /// font, on this tag's own canvas. False without the pop-up objects wired or a printed rank.
    /// </summary>
    public bool Refresh(WeaponSlot slot)
    {
        if (slot == null || slot.rankText == null || slot.rankProgress == null ||
            string.IsNullOrEmpty(slot.rankText.text)) return false;

        // The bar is copied only once, from the first slot that refreshes; later calls only update
        // its fill and colours.
        if (bar == null) bar = CopyRankBar(slot, Root, BarW, BarThick, out fill, out barBack);
        if (bar != null) bar.anchoredPosition = new Vector2(0f, -62f);

        var font = BodyHud.GameFont;
        if (font != null && label.font != font) label.font = font;
        if (label.text != slot.rankText.text) label.text = slot.rankText.text;
        // The game's own alpha is dropped; visibility is controlled only through Alpha.
        label.color = Opaque(slot.rankText.color, 1f);

        if (fill != null)
        {
            fill.fillAmount = slot.rankProgress.fillAmount;
            fill.color = Opaque(slot.rankProgress.color, 1f);
            var gameBack = slot.rankProgress.transform.parent != null
                ? slot.rankProgress.transform.parent.GetComponent<Image>() : null;
            if (barBack != null && gameBack != null)
                barBack.color = Opaque(gameBack.color, barBack.color.a);
        }

        return true;
    }

    private static Color Opaque(Color c, float a) { c.a = a; return c; }

    /// <summary>Angular size of the printed rank's glyphs as seen from <paramref name="eye"/>.</summary>
    public float CapDegrees(Vector3 eye) => WeaponCard.DigitDegrees(label, eye);

    /// <summary>
    /// Copies the weapon's own rank-progress bar (the parent of the slot's fill image) onto
    /// <paramref name="parent"/>: the game's rect size, scaled to <paramref name="width"/> with its
    /// height stretched by <paramref name="thick"/>, animators and the game's own scripts removed,
    /// and its texts hidden. Returns null when the fill image has no rect parent.
    /// </summary>
    public static RectTransform CopyRankBar(WeaponSlot slot, RectTransform parent, float width,
        float thick, out Image fill, out Image back)
    {
        fill = back = null;
        var origin = slot.rankProgress.transform.parent;
        if (origin == null || !(origin is RectTransform orect)) return null;
        // Read before copying, because the copy's anchors are reset below and sizeDelta must then
        // carry the game's laid-out size.
        var rect = orect.rect.size;
        var go = Object.Instantiate(origin.gameObject, parent, false);
        go.name = "Bar (the game's rank bar)";
        // animators and the game's own scripts off
        foreach (var b in go.GetComponentsInChildren<Behaviour>(true))
            if (b is Animator || (b is MonoBehaviour mb && mb.GetType().Namespace is { } ns
                && ns.StartsWith("PerfectRandom"))) Object.DestroyImmediate(b);
        go.SetActive(true);
        foreach (var t in go.GetComponentsInChildren<TMP_Text>(true)) t.gameObject.SetActive(false);
        // Faded groups copied from the game would otherwise leave the copy invisible; fading goes
        // through this tag's own group.
        foreach (var g in go.GetComponentsInChildren<CanvasGroup>(true)) g.alpha = 1f;
        // The copy has to share the canvas's layer to render with it.
        SetLayer(go.transform, parent.gameObject.layer);

        var rt = (RectTransform)go.transform;
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = rect;
        rt.localRotation = Quaternion.identity;
        // Guards against a collapsed rect: a bar 230 wide scaled to 460 gives k = 2, so with thick
        // 1.6 the height scales by 3.2.
        float k = width / Mathf.Max(rect.x, 1f);
        rt.localScale = new Vector3(k, k * thick, 1f);
        back = go.GetComponent<Image>();
        // Matches the fill by the game's object name and never takes the backing image; otherwise
        // the first Filled image is used.
        foreach (var i in go.GetComponentsInChildren<Image>(true))
            if (i != back && i.name == slot.rankProgress.name) fill = i;
        if (fill == null)
            foreach (var i in go.GetComponentsInChildren<Image>(true))
                if (i.type == Image.Type.Filled) { fill = i; break; }

        // The copy is shown even when the game had the original bar turned off.
        bool wasOff = !origin.gameObject.activeInHierarchy;
        // A nearly transparent backing is made opaque, so the bar's track still shows.
        if (back != null) { back.enabled = true; if (back.color.a < 0.05f) back.color = Opaque(back.color, 1f); }
        if (fill != null)
        {
            fill.enabled = true;
            // Turns on every object from the fill up to the copy's root, since the game may have
            // had a parent off.
            for (var t = fill.transform; t != null && t != go.transform; t = t.parent) t.gameObject.SetActive(true);
        }
        Plugin.Log.LogInfo($"The game's rank bar copied ({rect.x:0}x{rect.y:0}, fill " +
            $"{(fill != null ? fill.name : "none")}{(wasOff ? ", from a slot the game had it off on" : "")}) onto {parent.name}.");
        return rt;
    }

    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        foreach (Transform c in t) SetLayer(c, layer);
    }
}
