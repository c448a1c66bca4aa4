// Stand-in for UnityEngine.GUIStyle, GUIStyleState, GUISkin, GUIContent and their enums: keep what is set; estimate text heights.
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Styles, skins and content hold only what is set, and no font is loaded, so text sizes come
    /// from a fixed per-character estimate rather than Unity's measurement with the style's font.
    /// </summary>
    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public string text { get; set; }

        public GUIContent()
        {
            text = "";
        }

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public Texture2D background { get; set; }

        public GUIStyleState()
        {
        }

        internal GUIStyleState(GUIStyleState other)
        {
            textColor = other.textColor;
            background = other.background;
        }
    }

    public sealed class GUIStyle
    {
        private static GUIStyle noStyle;
        private static readonly Regex richTags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>");

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState(other.normal);
            hover = new GUIStyleState(other.hover);
            active = new GUIStyleState(other.active);
            onNormal = new GUIStyleState(other.onNormal);
            onHover = new GUIStyleState(other.onHover);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public static GUIStyle none => noStyle ??= new GUIStyle();

        // A rough metric: a character is half the font size wide, a line 1.25 font sizes high.
        private float Size => fontSize > 0 ? fontSize : 12f;
        private float CharWidth => Size * 0.5f;
        private float LineHeight => Size * 1.25f;

        /// <summary>The height the text needs at this width: its lines (wrapped when wordWrap) plus the padding.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string text = Visible(content?.text);
            // Unlike Unity, each character counts as a fixed width: the default label (font 12,
            // padding 2 left and 2 right, 1 top and 2 bottom) at width 100 fits (100 - 4) / 6 = 16
            // characters a line, and each line adds 15 px, plus 3 px of vertical padding.
            int perLine = Mathf.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int lines = 0;
            foreach (string paragraph in text.Split('\n'))
            {
                lines += wordWrap ? WrappedLines(paragraph, perLine) : 1;
            }
            return lines * LineHeight + padding.vertical;
        }

        /// <summary>The width the text needs on one line (its longest line) plus the padding.</summary>
        internal float EstimateWidth(string text)
        {
            int longest = 0;
            foreach (string line in Visible(text).Split('\n'))
            {
                longest = Mathf.Max(longest, line.Length);
            }
            return longest * CharWidth + padding.horizontal;
        }

        internal string Visible(string text)
        {
            text ??= "";
            return richText ? richTags.Replace(text, "") : text;
        }

        private static int WrappedLines(string paragraph, int perLine)
        {
            int lines = 1;
            int used = 0;
            foreach (string word in paragraph.Split(' '))
            {
                int length = word.Length;
                if (used > 0 && used + 1 + length > perLine)
                {
                    lines++;
                    used = 0;
                }
                if (used == 0 && length > perLine)
                {
                    // A word longer than the line breaks across lines.
                    lines += (length - 1) / perLine;
                    // For example, a 35-character word at 16 a line adds (35 - 1) / 16 = 2 lines
                    // and leaves 34 % 16 + 1 = 3 characters used on the last line.
                    used = (length - 1) % perLine + 1;
                }
                else
                {
                    used += (used > 0 ? 1 : 0) + length;
                }
            }
            return lines;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = Default(TextAnchor.UpperLeft, true, new RectOffset(2, 2, 1, 2));
        public GUIStyle box { get; set; } = Default(TextAnchor.UpperCenter, true, new RectOffset(4, 4, 4, 4));
        public GUIStyle button { get; set; } = Default(TextAnchor.MiddleCenter, false, new RectOffset(6, 6, 3, 3));
        public GUIStyle toggle { get; set; } = Default(TextAnchor.UpperLeft, false, new RectOffset(15, 0, 3, 0));
        public GUIStyle textField { get; set; } = Default(TextAnchor.UpperLeft, false, new RectOffset(3, 3, 3, 3));

        private static GUIStyle Default(TextAnchor alignment, bool wordWrap, RectOffset padding)
        {
            GUIStyle style = new GUIStyle
            {
                fontSize = 12,
                alignment = alignment,
                wordWrap = wordWrap,
                richText = true,
                padding = padding
            };
            style.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            style.hover.textColor = new Color(1f, 1f, 1f, 1f);
            style.active.textColor = new Color(1f, 1f, 1f, 1f);
            style.onNormal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            style.onHover.textColor = new Color(1f, 1f, 1f, 1f);
            return style;
        }
    }
}
