// Stand-in for the Unity engine: GUI styles and skin (GUIStyle, GUIStyleState, GUISkin, RectOffset and their enums).
using System;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextClipping { Overflow, Clip }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        /// <summary>
        /// Unity's RectOffset also has a parameterless constructor. This stub has only the
        /// four-value one.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        /// <summary>
        /// Unity's parameterless GUIStyle constructor is public. In this stub it is internal, so
        /// only code in this assembly can build a style from scratch.
        /// </summary>
        internal GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        // A plain metric: each character 0.55 of the font size wide, each line 1.3 high.
        float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.55f;
        float LineHeight => (fontSize > 0 ? fontSize : 13) * 1.3f;

        /// <summary>The size of the content on one line per '\n', plus the padding (or the fixed size).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // In this stub the size comes from character counts and fontSize alone, so fontStyle
            // never changes it. Unity measures the actual glyphs of the style's font.
            var lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(fixedWidth > 0f ? fixedWidth : longest * CharWidth + padding.horizontal,
                fixedHeight > 0f ? fixedHeight : lines.Length * LineHeight + padding.vertical);
        }

        /// <summary>The height of the content wrapped at word breaks to the given width.</summary>
        internal float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            int per = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int lines = 0;
            foreach (var para in (content?.text ?? "").Split('\n'))
            {
                lines++;
                int len = 0;
                foreach (var word in para.Split(' '))
                {
                    if (len > 0 && len + 1 + word.Length > per) { lines++; len = 0; }
                    len += (len > 0 ? 1 : 0) + word.Length;
                    while (len > per) { lines++; len -= per; }
                }
            }
            return lines * LineHeight + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle window { get; set; }

        static GUIStyle Style(int l, int r, int t, int b, int ml, int mr, int mt, int mb, TextAnchor a = TextAnchor.UpperLeft) =>
            new GUIStyle { fontSize = 13, padding = new RectOffset(l, r, t, b), margin = new RectOffset(ml, mr, mt, mb), alignment = a };

        internal static GUISkin Default() => new GUISkin
        {
            box = Style(4, 4, 4, 4, 4, 4, 4, 4, TextAnchor.UpperCenter),
            label = Style(3, 3, 2, 2, 4, 4, 2, 2),
            textArea = Style(4, 4, 4, 4, 4, 4, 2, 2),
            button = Style(6, 6, 4, 4, 4, 4, 3, 3, TextAnchor.MiddleCenter),
            toggle = Style(18, 2, 3, 3, 4, 4, 2, 2),
            horizontalSlider = new GUIStyle { fixedHeight = 12f, margin = new RectOffset(4, 4, 4, 4) },
            horizontalSliderThumb = new GUIStyle { fixedWidth = 10f, fixedHeight = 12f },
            window = Style(8, 8, 20, 8, 0, 0, 0, 0, TextAnchor.UpperCenter),
        };
    }
}
