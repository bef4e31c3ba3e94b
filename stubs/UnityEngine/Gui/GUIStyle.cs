// Stand-in for the Unity engine: IMGUI styles, contents and the default skin (sizes measured from the text length).
using System;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        BoldAndItalic = 3,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text) : this(text, null) { }

        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public string text { get; set; }
        public string tooltip { get; set; }
    }

    public class GUIStyle
    {
        /// <summary>The empty style: no background, no padding, no margin.</summary>
        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = other.border.Copy();
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;

        /// <summary>Pixel size of the default font when the style leaves fontSize at 0.</summary>
        internal const int DefaultFontSize = 13;

        /// <summary>
        /// Unity measures text with the font's glyph metrics; this stub gives every character one
        /// width and every line one height, so sizes depend only on character counts and the font
        /// size. With fontSize 0 that is 13 px, 6.76 px per character (7.54 when bold) and lines of
        /// ceil(16.25) = 17 px.
        /// </summary>
        private float FontPixels => fontSize > 0 ? fontSize : DefaultFontSize;
        private float CharWidth => FontPixels * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.52f);
        private float LineHeight => (float)Math.Ceiling(FontPixels * 1.25f);

        /// <summary>Width of the widest line and height of all lines, plus padding (no wrapping).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = GuiState.Shown(content != null ? content.text : "", this);
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            float width = longest * CharWidth + padding.horizontal;
            float height = lines.Length * LineHeight + padding.vertical;
            return new Vector2((float)Math.Ceiling(width), height);
        }

        /// <summary>Height of the text laid into the given width (wrapped when the style wraps).</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string text = GuiState.Shown(content != null ? content.text : "", this);
            float inner = Math.Max(1f, width - padding.horizontal);
            // Unity wraps at word boundaries using the font; here a line is cut every perLine
            // characters regardless of words. With a 100 px width, padding 2+2 and the 13 px font,
            // perLine is (int)(96 / 6.76) = 14, so a 30-character line counts as 3 lines.
            int perLine = Math.Max(1, (int)(inner / CharWidth));
            int count = 0;
            foreach (string line in text.Split('\n'))
                count += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return count * LineHeight + padding.vertical;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalScrollbar { get; set; }

        /// <summary>The built-in look: light text, small paddings and margins.</summary>
        internal static GUISkin CreateDefault()
        {
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            GUIStyle Make(TextAnchor anchor, int pad, int marg, bool wrap)
            {
                var s = new GUIStyle
                {
                    alignment = anchor,
                    wordWrap = wrap,
                    padding = new RectOffset(pad, pad, pad / 2 + 1, pad / 2 + 1),
                    margin = new RectOffset(marg, marg, marg, marg),
                };
                s.normal.textColor = text;
                return s;
            }
            return new GUISkin
            {
                label = Make(TextAnchor.UpperLeft, 2, 4, true),
                toggle = Make(TextAnchor.UpperLeft, 2, 4, false),
                textField = Make(TextAnchor.UpperLeft, 3, 4, false),
                horizontalSlider = new GUIStyle { fixedHeight = 12f, margin = new RectOffset(4, 4, 4, 4) },
                horizontalSliderThumb = new GUIStyle { fixedWidth = 12f, fixedHeight = 12f },
                verticalScrollbar = new GUIStyle { fixedWidth = 15f },
            };
        }
    }
}
