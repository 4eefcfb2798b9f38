// Stand-in for the Unity engine: automatic GUI layout (GUILayout, GUILayoutOption, GUILayoutUtility), single pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        /// <summary>
        /// This stub offers only these four layout options. Unity also has MinWidth, MaxWidth,
        /// MaxHeight and ExpandHeight options, among others.
        /// </summary>
        internal enum Kind { Width, Height, MinHeight, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    // A group of the flow: a column, or a row. Controls are placed as they are drawn, so what depends on
    // later controls (the width left in a row, the height of a scroll view filling its window) comes
    // from the previous pass's measurements.
    internal sealed class LayoutGroup
    {
        public bool horizontal, bounded;
        public Rect rect;                 // in the coordinates of the group's clip
        public float cursor, prevMargin, cross;
        public bool first = true;
        public int key;
        public float fixedSum, spacing;   // a row: widths of the fixed controls, gaps between all
        public int expandCount;
        public List<(int key, float after)> flex;
        // A scroll view's content.
        public bool scroll;
        public Rect view, viewScreen;
        public Vector2 pos;
        public int depth;
        public float? height;
    }

    internal static class Flow
    {
        struct Row { public float fixedSum, spacing; public int expand; }
        struct Opts { public float? w, h, minH; public bool? expand; }

        static readonly List<LayoutGroup> groups = new List<LayoutGroup>();
        static readonly Dictionary<int, Row> rows = new Dictionary<int, Row>();
        static readonly Dictionary<int, float> trailing = new Dictionary<int, float>();
        static readonly Dictionary<int, Vector2> content = new Dictionary<int, Vector2>();
        static readonly Dictionary<int, Vector2> pendingScroll = new Dictionary<int, Vector2>();
        static readonly RectOffset noMargin = new RectOffset(0, 0, 0, 0);
        internal static Rect last;

        static LayoutGroup Top => groups[groups.Count - 1];

        internal static void Reset(Rect screen)
        {
            groups.Clear();
            groups.Add(new LayoutGroup { rect = screen, bounded = true, flex = new List<(int, float)>() });
            last = Rect.zero;
        }

        static Opts Parse(GUILayoutOption[] options)
        {
            var o = new Opts();
            if (options == null) return o;
            foreach (var op in options)
                switch (op.kind)
                {
                    case GUILayoutOption.Kind.Width: o.w = op.value; break;
                    case GUILayoutOption.Kind.Height: o.h = op.value; break;
                    case GUILayoutOption.Kind.MinHeight: o.minH = op.value; break;
                    case GUILayoutOption.Kind.ExpandWidth: o.expand = op.value != 0f; break;
                }
            return o;
        }

        // Margins of neighbours collapse to the larger one.
        static float Gap(LayoutGroup g, float lead) => g.first ? lead : Math.Max(g.prevMargin, lead);

        /// <summary>The width left in a row for one expanding control, from the row's last measurement.</summary>
        static float Share(LayoutGroup g, RectOffset m)
        {
            if (rows.TryGetValue(g.key, out var r) && r.expand > 0)
                return Math.Max(0f, (g.rect.width - r.fixedSum - r.spacing) / r.expand);
            return Math.Max(0f, g.rect.width - g.cursor - Gap(g, m.left) - m.right);
        }

        static float Width(LayoutGroup g, RectOffset m, float? fixedW, bool expand, float natural)
        {
            if (fixedW != null) return fixedW.Value;
            if (!g.horizontal) return expand ? g.rect.width - m.horizontal : natural;
            return expand ? Share(g, m) : natural;
        }

        static Rect Commit(LayoutGroup g, float width, float height, RectOffset m, bool expand)
        {
            Rect r;
            if (g.horizontal)
            {
                float gap = Gap(g, m.left);
                r = new Rect(g.rect.x + g.cursor + gap, g.rect.y + m.top, width, height);
                g.cursor += gap + width;
                g.prevMargin = m.right;
                g.spacing += gap;
                if (expand) g.expandCount++; else g.fixedSum += width;
                g.cross = Math.Max(g.cross, m.top + height + m.bottom);
            }
            else
            {
                float gap = Gap(g, m.top);
                r = new Rect(g.rect.x + m.left, g.rect.y + g.cursor + gap, width, height);
                g.cursor += gap + height;
                g.prevMargin = m.bottom;
                g.cross = Math.Max(g.cross, m.left + width + m.right);
            }
            g.first = false;
            return last = r;
        }

        // A control's rect: in a column it fills the width unless it has one (fixedSize: w is its width);
        // in a row it takes its natural width unless it expands.
        internal static Rect Place(float w, float h, GUIStyle style, GUILayoutOption[] options, bool stretch, bool fixedSize,
            Func<float, float> heightFor = null)
        {
            var g = Top;
            var m = style?.margin ?? noMargin;
            var o = Parse(options);
            float? fixedW = o.w ?? (style != null && style.fixedWidth > 0f ? style.fixedWidth : fixedSize ? w : (float?)null);
            bool expand = fixedW == null && (g.horizontal ? o.expand ?? stretch : o.expand ?? true);
            float width = Width(g, m, fixedW, expand, w);
            float height = o.h ?? (style != null && style.fixedHeight > 0f ? style.fixedHeight : heightFor != null ? heightFor(width) : h);
            if (o.minH != null) height = Math.Max(height, o.minH.Value);
            return Commit(g, width, height, m, expand);
        }

        internal static void Space(float pixels)
        {
            var g = Top;
            if (g.horizontal) Commit(g, pixels, 0f, noMargin, false); else Commit(g, 0f, pixels, noMargin, false);
        }

        /// <summary>A window's area: a bounded column. Returns its index for EndArea.</summary>
        internal static int BeginArea(Rect area)
        {
            groups.Add(new LayoutGroup { rect = area, bounded = true, flex = new List<(int, float)>() });
            return groups.Count - 1;
        }

        internal static void EndArea(int index)
        {
            if (index >= groups.Count) return;
            var g = groups[index];
            groups.RemoveRange(index, groups.Count - index);
            // What follows each filling scroll view, for its height next pass.
            foreach (var (key, after) in g.flex) trailing[key] = g.cursor + g.prevMargin - after;
        }

        internal static void BeginRow(GUILayoutOption[] options)
        {
            int key = GUIState.NextId();
            var p = Top;
            var o = Parse(options);
            float gap = Gap(p, 0f);
            float width = Width(p, noMargin, o.w, o.expand ?? true, 0f);
            var at = p.horizontal ? new Vector2(p.rect.x + p.cursor + gap, p.rect.y) : new Vector2(p.rect.x, p.rect.y + p.cursor + gap);
            groups.Add(new LayoutGroup { horizontal = true, key = key, rect = new Rect(at.x, at.y, width, 0f), height = o.h });
        }

        internal static void EndRow()
        {
            var g = Top;
            // An EndHorizontal that matches no open row is dropped silently in this stub. Unity
            // reports a mismatched layout group as an error.
            if (!g.horizontal || groups.Count < 2) return;
            groups.RemoveAt(groups.Count - 1);
            rows[g.key] = new Row { fixedSum = g.fixedSum, spacing = g.spacing + g.prevMargin, expand = g.expandCount };
            Commit(Top, g.rect.width, g.height ?? g.cross, noMargin, true);
        }

        internal static Vector2 BeginScroll(Vector2 pos, GUILayoutOption[] options)
        {
            int id = GUIState.NextId();
            var p = Top;
            var o = Parse(options);
            content.TryGetValue(id, out var size);
            bool fills = o.h == null && p.bounded && !p.horizontal;
            float height = o.h ?? (fills
                ? Math.Max(0f, p.rect.height - p.cursor - Gap(p, 0f) - (trailing.TryGetValue(id, out var t) ? t : 0f))
                : size.y > 0f ? size.y : 100f);
            var view = Commit(p, Width(p, noMargin, o.w, o.expand ?? true, 100f), height, noMargin, o.w == null);
            if (fills) p.flex.Add((id, p.cursor));

            if (pendingScroll.Remove(id, out var wheel)) pos = wheel;
            bool bar = size.y > view.height;
            float contentWidth = view.width - (bar ? 16f : 0f);
            pos.x = Math.Clamp(pos.x, 0f, Math.Max(0f, size.x - contentWidth));
            pos.y = size.y > 0f ? Math.Clamp(pos.y, 0f, Math.Max(0f, size.y - view.height)) : Math.Max(0f, pos.y);

            var screen = GUIState.Clipped(view);
            GUIState.Record(null, "scrollview", screen);
            int depth = GUIState.Push(view.position - pos, view);
            groups.Add(new LayoutGroup { scroll = true, key = id, rect = new Rect(0f, 0f, contentWidth, 0f), view = view, viewScreen = screen, pos = pos, depth = depth });
            return pos;
        }

        internal static void EndScroll()
        {
            int i = groups.FindLastIndex(g => g.scroll);
            // An EndScrollView with no open scroll view also does nothing in this stub.
            if (i < 0) return;
            var s = groups[i];
            groups.RemoveRange(i, groups.Count - i);
            GUIState.PopTo(s.depth);
            var size = new Vector2(s.cross, s.cursor + s.prevMargin);
            content[s.key] = size;
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && s.viewScreen.width > 0f && s.viewScreen.Contains(e.screenMouse))
            {
                var to = s.pos;
                to.y = Math.Clamp(to.y + e.delta.y * 20f, 0f, Math.Max(0f, size.y - s.view.height));
                // Only a view that moves takes the wheel, so one at its end leaves it to the view around it.
                if (to.y != s.pos.y) { pendingScroll[s.key] = to; e.Use(); }
            }
            last = s.view;
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>As in the engine, a rect asked for during the Layout event is a placeholder.</summary>
        static Rect Laid(Rect r) => Event.current?.type == EventType.Layout ? new Rect(0f, 0f, 1f, 1f) : r;
        public static Rect GetRect(float width, float height) => Laid(Flow.Place(width, height, null, null, false, true));
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) =>
            Laid(Flow.Place(width, height, style, options, false, true));
        /// <summary>The last control's (or group's) rect, in the coordinates it was placed in.</summary>
        public static Rect GetLastRect() => Laid(Flow.last);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static void BeginHorizontal(params GUILayoutOption[] options) => Flow.BeginRow(options);
        public static void EndHorizontal() => Flow.EndRow();
        /// <summary>
        /// The two always-show flags are ignored in this stub: room for a vertical bar is set aside
        /// only when the content is taller than the view, and no horizontal bar ever takes room. In
        /// Unity these flags force the bars to show.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) =>
            Flow.BeginScroll(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => Flow.BeginScroll(scrollPosition, options);
        public static void EndScrollView() => Flow.EndScroll();
        public static void Space(float pixels) => Flow.Space(pixels);

        static Rect Place(GUIContent c, GUIStyle style, GUILayoutOption[] options, bool stretch)
        {
            var size = style.CalcSize(c);
            return Flow.Place(size.x, size.y, style, options, stretch, false, style.wordWrap ? w => style.CalcHeight(c, w) : null);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var c = new GUIContent(text);
            return GUI.Button(Place(c, style, options, true), c, style);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(Place(new GUIContent(text), style, options, false), text, style);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIState.Clicked(Place(new GUIContent(text), style, options, false), text, "toggle") ? !value : value;

        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options)
        {
            float w = 0f, h = 0f;
            foreach (var t in texts)
            {
                var size = style.CalcSize(new GUIContent(t));
                w += size.x;
                h = Math.Max(h, size.y);
            }
            var r = Flow.Place(w, h, style, options, true, false);
            GUIState.NextId();
            float each = r.width / Math.Max(1, texts.Length);
            for (int i = 0; i < texts.Length; i++)
            {
                var s = GUIState.Clipped(new Rect(r.x + i * each, r.y, each, r.height));
                GUIState.Record(texts[i], "toolbar", s);
                if (GUIState.MouseIn(s, EventType.MouseDown)) { selected = i; Event.current.Use(); }
            }
            return selected;
        }

        /// <summary>Takes focus on a click; while focused, takes typed characters, Backspace and Return.</summary>
        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            // Editing in this stub happens only at the end of the text. There is no caret,
            // selection, arrow-key movement or clipboard. Unity's text area keeps a cursor
            // position and supports these.
            text ??= "";
            var r = Place(new GUIContent(text), style, options, true);
            int id = GUIState.NextId();
            var s = GUIState.Clipped(r);
            var e = Event.current;
            if (GUIState.MouseIn(s, EventType.MouseDown))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            else if (e != null && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                char ch = e.character;
                bool enter = ch == '\n' || ch == '\r' || ch == 0 && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
                if (ch == '\b' || ch == 0 && e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (enter || ch != 0 && !char.IsControl(ch))
                {
                    if (maxLength <= 0 || text.Length < maxLength) text += enter ? '\n' : ch;
                    e.Use();
                }
            }
            GUIState.Record(text, "textarea", s);
            return text;
        }

        /// <summary>A press on the track sets the value under the mouse; drags follow until the release.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            var r = Flow.Place(100f, 12f, slider, options, true, false);
            int id = GUIState.NextId();
            var s = GUIState.Clipped(r);
            // The track is thin: the thumb's height counts for the press.
            float th = thumb != null && thumb.fixedHeight > r.height ? thumb.fixedHeight : r.height;
            var hit = GUIState.Clipped(new Rect(r.x, r.center.y - th / 2f, r.width, th));
            var e = Event.current;
            bool take = false;
            if (GUIState.MouseIn(hit, EventType.MouseDown)) { GUIState.hot = id; take = true; }
            else if (e != null && e.type == EventType.MouseDrag && GUIState.hot == id) take = true;
            else if (e != null && e.type == EventType.MouseUp && GUIState.hot == id) { GUIState.hot = 0; e.Use(); }
            if (take)
            {
                float tw = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 10f;
                float t = Math.Clamp((e.mousePosition.x - r.x - tw / 2f) / Math.Max(1f, r.width - tw), 0f, 1f);
                value = leftValue + (rightValue - leftValue) * t;
                e.Use();
            }
            GUIState.Record(null, "slider " + GUIState.Number(value), s);
            return value;
        }
    }
}
