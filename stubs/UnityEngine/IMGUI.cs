// Stand-in for the Unity engine: the immediate-mode GUI (GUI, GUIUtility, Event, the frame hooks and the record).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }

        // The mouse in screen GUI coordinates (top-left origin, before GUI.matrix).
        internal Vector2 screenMouse;

        /// <summary>For the current event, in the current GUI coordinates (inverse matrix, less the group offsets).</summary>
        public Vector2 mousePosition
        {
            get => this == current ? GUIState.ToLocal(screenMouse) : screenMouse;
            set => screenMouse = this == current ? GUIState.ToScreen(value) : value;
        }

        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    /// <summary>The controls drawn in the last frame's Repaint pass, for `click TEXT` and `screen`.</summary>
    public static class GUIRecord
    {
        public static IReadOnlyList<Drawn> LastFrame { get; internal set; } = new List<Drawn>();
        public sealed class Drawn { public string Text; public string Kind; public Rect Rect; }
    }

    /// <summary>The frame driver's hooks.</summary>
    internal static class GUIFrame
    {
        static EventType passType;

        internal static void BeginFrame() { GUIState.record = new List<GUIRecord.Drawn>(); }

        internal static void BeginPass(Event e)
        {
            Event.current = e;
            passType = e.type;
            // A new press starts afresh (a `click` line sends no release).
            if (passType == EventType.MouseDown) { GUIState.hot = 0; GUI.dragging = false; }
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            GUIState.Reset();
        }

        internal static void EndPass()
        {
            // A release nobody took still ends slider and window drags.
            if (passType == EventType.MouseUp) { GUIState.hot = 0; GUI.dragging = false; }
            Event.current = null;
            GUI.matrix = Matrix4x4.identity;
            GUIState.Reset();
        }

        internal static void EndFrame() { GUIRecord.LastFrame = GUIState.record; GUIState.record = new List<GUIRecord.Drawn>(); }
    }

    /// <summary>Group offsets, clipping, control ids, hit tests and the record.</summary>
    internal static class GUIState
    {
        internal static Vector2 offset;
        internal static Rect clip;
        internal static int nextId, hot;
        internal static List<GUIRecord.Drawn> record = new List<GUIRecord.Drawn>();
        static readonly Stack<(Vector2, Rect)> saved = new Stack<(Vector2, Rect)>();

        internal static void Reset()
        {
            offset = Vector2.zero;
            clip = new Rect(0f, 0f, Screen.width, Screen.height);
            saved.Clear();
            nextId = 0;
            Flow.Reset(clip);
        }

        internal static int NextId() => ++nextId;

        internal static Vector2 ToScreen(Vector2 p)
        {
            Vector3 q = GUI.matrix.MultiplyPoint3x4(new Vector3(p.x + offset.x, p.y + offset.y, 0f));
            return new Vector2(q.x, q.y);
        }

        internal static Vector2 ToLocal(Vector2 s)
        {
            Vector3 q = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(s.x, s.y, 0f));
            return new Vector2(q.x - offset.x, q.y - offset.y);
        }

        internal static Rect ToScreen(Rect r)
        {
            Vector2 a = ToScreen(r.min), b = ToScreen(r.max);
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin),
            Math.Max(Math.Max(a.xMin, b.xMin), Math.Min(a.xMax, b.xMax)), Math.Max(Math.Max(a.yMin, b.yMin), Math.Min(a.yMax, b.yMax)));

        /// <summary>A rect in current coordinates, on screen and cut to the visible area.</summary>
        internal static Rect Clipped(Rect local) => Intersect(ToScreen(local), clip);

        static bool Visible(Rect s) => s.width > 0f && s.height > 0f;

        /// <summary>The current event is of type t (a left button for MouseDown) and the mouse is over the visible rect.</summary>
        internal static bool MouseIn(Rect screen, EventType t)
        {
            var e = Event.current;
            return e != null && e.type == t && (t != EventType.MouseDown || e.button == 0)
                && Visible(screen) && screen.Contains(e.screenMouse);
        }

        /// <summary>A clickable control: takes an id, is recorded, and is clicked by a left press over it (the press is used).</summary>
        internal static bool Clicked(Rect local, string text, string kind)
        {
            NextId();
            var s = Clipped(local);
            Record(text, kind, s);
            if (!MouseIn(s, EventType.MouseDown)) return false;
            Event.current.Use();
            return true;
        }

        internal static void Record(string text, string kind, Rect screen)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || !Visible(screen)) return;
            text = text?.Trim();
            record.Add(new GUIRecord.Drawn { Text = string.IsNullOrEmpty(text) ? null : text, Kind = kind, Rect = screen });
        }

        /// <summary>Enters a group: clip to localClip, then move the origin by localOrigin. Returns the depth to pop back to.</summary>
        internal static int Push(Vector2 localOrigin, Rect localClip)
        {
            saved.Push((offset, clip));
            clip = Clipped(localClip);
            offset += localOrigin;
            return saved.Count - 1;
        }

        internal static void PopTo(int depth)
        {
            while (saved.Count > depth) (offset, clip) = saved.Pop();
        }

        internal static string Number(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUIState.ToScreen(guiPoint);
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        static GUISkin theSkin;
        public static GUISkin skin { get => theSkin ??= GUISkin.Default(); set => theSkin = value; }

        public static void SetNextControlName(string name) { }
        public static void DrawTexture(Rect position, Texture image) => GUIState.Record(null, "texture", GUIState.Clipped(position));
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static void Label(Rect position, string text, GUIStyle style) => GUIState.Record(text, "label", GUIState.Clipped(position));

        public static void Box(Rect position, GUIContent content, GUIStyle style) => GUIState.Record(content?.text, "box", GUIState.Clipped(position));

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GUIState.Clicked(position, content?.text, "button");

        // The window being drawn (its rect moves with DragWindow), and the window drag in progress.
        static int windowId;
        static Rect windowRect;
        static Vector2 windowOrigin;
        internal static bool dragging;
        static int dragId;
        static Vector2 dragAnchor;

        /// <summary>Draws the window at once: its function lays out inside the rect less the style's padding.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            GUIState.Record(text, "window", GUIState.Clipped(clientRect));
            var outer = (windowId, windowRect, windowOrigin);
            (windowId, windowRect, windowOrigin) = (id, clientRect, clientRect.position);
            var pad = style?.padding ?? new RectOffset(0, 0, 0, 0);
            int depth = GUIState.Push(clientRect.position, clientRect);
            int group = Flow.BeginArea(new Rect(pad.left, pad.top, clientRect.width - pad.horizontal, clientRect.height - pad.vertical));
            try { func(id); }
            finally
            {
                Flow.EndArea(group);
                GUIState.PopTo(depth);
            }
            var moved = windowRect;
            (windowId, windowRect, windowOrigin) = outer;
            return moved;
        }

        /// <summary>A left press in position (window coordinates) then drags move the window.</summary>
        public static void DragWindow(Rect position)
        {
            var e = Event.current;
            if (e == null) return;
            var mouse = e.mousePosition + windowOrigin;
            if (GUIState.MouseIn(GUIState.Clipped(position), EventType.MouseDown))
            {
                (dragging, dragId, dragAnchor) = (true, windowId, mouse);
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && dragging && dragId == windowId)
            {
                windowRect.x += mouse.x - dragAnchor.x;
                windowRect.y += mouse.y - dragAnchor.y;
                dragAnchor = mouse;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && dragging && dragId == windowId)
            {
                dragging = false;
                e.Use();
            }
        }
    }
}
