// Stand-in for the TextMesh Pro package: TMPro text components, font, style sheet and settings (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, BottomRight = 1028, MidlineLeft = 4097
    }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    // No glyphs are laid out: a character advances 0.5 em, a line is 1.2 em, rich-text tags take no room.
    public abstract class TMP_Text : MaskableGraphic
    {
        internal const float Advance = 0.5f, Line = 1.2f;
        static readonly Regex Tags = new Regex("<[^<>]*>");
        string txt = "";
        TMP_FontAsset fontAsset;
        public virtual string text { get => txt; set => txt = value ?? ""; }
        public TMP_FontAsset font { get => fontAsset ?? TMP_Settings.defaultFontAsset; set => fontAsset = value; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        bool Wraps => enableWordWrapping;
        static string Visible(string s) => Tags.Replace(s ?? "", "");
        // Width and height of s in lines of at most wrap units (0: no wrapping).
        Vector2 Measure(string s, float wrap)
        {
            float em = fontSize, widest = 0f; int lines = 0;
            foreach (var raw in Visible(s).Split('\n'))
            {
                lines++;
                float w = 0f;
                foreach (var word in raw.Split(' '))
                {
                    float ww = word.Length * Advance * em, gap = w > 0f ? Advance * em : 0f;
                    if (wrap > 0f && w > 0f && w + gap + ww > wrap) { widest = Mathf.Max(widest, w); lines++; w = ww; }
                    else w += gap + ww;
                }
                widest = Mathf.Max(widest, w);
            }
            return new Vector2(widest, string.IsNullOrEmpty(s) ? 0f : lines * Line * em);
        }
        Vector2 Margins => new Vector2(margin.x + margin.z, margin.y + margin.w);
        public Vector2 GetPreferredValues(string text) => Measure(text, 0f) + Margins;
        public Vector2 GetPreferredValues(string text, float width, float height) =>
            Measure(text, Wraps && width > 0f ? width - Margins.x : 0f) + Margins;
        /// <summary>
        /// This does nothing in this stub because no mesh is kept, and textBounds and
        /// GetPreferredValues measure the text afresh on each call, whereas TMP regenerates the
        /// text geometry here.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        // The written block in the text's local space, placed in the rect (less margins) by the alignment.
        public Bounds textBounds
        {
            get
            {
                var r = rectTransform.rect;
                r = Rect.MinMaxRect(r.xMin + margin.x, r.yMin + margin.w, r.xMax - margin.z, r.yMax - margin.y);
                var s = Measure(text, Wraps ? r.width : 0f);
                int a = (int)alignment;
                float x = (a & 1) != 0 ? r.xMin + s.x / 2f : (a & 4) != 0 ? r.xMax - s.x / 2f : r.center.x;
                float y = (a & 256) != 0 ? r.yMax - s.y / 2f : (a & 1024) != 0 ? r.yMin + s.y / 2f : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(s.x, s.y, 0f));
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_SubMeshUI : MaskableGraphic { }

    public class TMP_FontAsset : ScriptableObject
    {
        internal readonly HashSet<uint> chars = new();
        /// <summary>
        /// searchFallbacks and tryAddCharacter are ignored, so only characters already in chars
        /// count, whereas TMP can search fallback fonts and add a missing glyph from the source
        /// font.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => chars.Contains(character);
    }

    [Serializable]
    public class TMP_Style
    {
        /// <summary>
        /// This property has no setter and no initialiser, so name stays null in this stub, unlike
        /// TMP's named styles; GetStyle therefore matches only when asked for null.
        /// </summary>
        public string name { get; }
    }

    public class TMP_StyleSheet : ScriptableObject
    {
        public List<TMP_Style> styles = new List<TMP_Style>();
        public TMP_Style GetStyle(string name) => styles.Find(s => string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase));
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset font;
        public static TMP_FontAsset defaultFontAsset
        {
            get { if (font == null) { font = ScriptableObject.CreateInstance<TMP_FontAsset>(); font.name = "LiberationSans SDF"; } return font; }
            set => font = value;
        }
        public static TMP_StyleSheet defaultStyleSheet { get; set; }
        public static TMP_StyleSheet GetStyleSheet() => defaultStyleSheet;
    }
}
