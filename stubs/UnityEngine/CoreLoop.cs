// Stand-in for the Unity engine: the frame loop, time, screen, input, cursor, resources and scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Runs one frame, in the engine's order. The start calls Step once per input line.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        public static int Frame { get; private set; }

        internal static void Report(MonoBehaviour b, string message, Exception e) =>
            Console.WriteLine("[Error:Engine] " + b.GetType().Name + "." + message + ": " + e);

        static List<MonoBehaviour> Behaviours() =>
            Object.Live.OfType<MonoBehaviour>().Where(b => !b.destroyed && b.isActiveAndEnabled).ToList();

        public static void Step(IList<Event> events)
        {
            foreach (var b in Behaviours().Where(b => !b.started))
            {
                b.started = true;
                if (b.Message("Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            foreach (var b in Behaviours()) b.Message("Update");
            Resume(atEndOfFrame: false);
            foreach (var b in Behaviours()) b.Message("LateUpdate");

            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            GUIFrame.BeginFrame();
            foreach (var e in new[] { new Event { type = EventType.Layout, mousePosition = mouse } }
                .Concat(events).Append(new Event { type = EventType.Repaint, mousePosition = mouse }))
            {
                GUIFrame.BeginPass(e);
                foreach (var b in Behaviours()) b.Message("OnGUI");
                GUIFrame.EndPass();
            }
            GUIFrame.EndFrame();

            Resume(atEndOfFrame: true);
            while (Object.Doomed.Count > 0)
            {
                var o = Object.Doomed[0];
                Object.Doomed.RemoveAt(0);
                o.OnDestroyed();
                o.destroyed = true;
                Object.Live.Remove(o);
            }
            Time.Advance();
            Frame++;
        }

        static void Resume(bool atEndOfFrame)
        {
            foreach (var c in Coroutines.ToList())
                if (!c.Done && c.AtEndOfFrame == atEndOfFrame && c.YieldedFrame < Frame + (atEndOfFrame ? 1 : 0)
                    && (c.Awaited == null || c.Awaited.Done))
                    Advance(c);
            Coroutines.RemoveAll(c => c.Done);
        }

        /// <summary>Runs a coroutine up to its next yield: a nested IEnumerator runs at once inside it.</summary>
        internal static void Advance(Coroutine c)
        {
            c.Awaited = null;
            while (true)
            {
                // A coroutine ends here as soon as its owner is disabled or inactive; in Unity,
                // disabling only the component leaves its coroutines running, and only
                // deactivating or destroying the object stops them.
                if (c.Owner == null || !c.Owner.isActiveAndEnabled) { c.Done = true; return; }
                var top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(c.Owner, "coroutine", e); c.Done = true; return; }
                if (!more)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0) { c.Done = true; return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: c.Stack.Push(nested); continue;
                    case Coroutine other: c.Awaited = other; break;
                }
                c.AtEndOfFrame = top.Current is WaitForEndOfFrame;
                c.YieldedFrame = Frame;
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        /// <summary>
        /// With captureFramerate at zero, each frame advances exactly 1/60 second, where Unity
        /// measures the real time between frames; no time scale is applied, so the scaled and
        /// unscaled values always match.
        /// </summary>
        public static float deltaTime => captureFramerate > 0 ? 1f / captureFramerate : 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static int captureFramerate { get; set; }
        public static int frameCount => EngineLoop.Frame;
        internal static void Advance() => time += deltaTime;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size, where Unity reports the current window's pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>What the keyboard and mouse do this frame; the start sets it before each Step.</summary>
    public static class Input
    {
        static HashSet<KeyCode> keys = new HashSet<KeyCode>();
        static int button = -1;
        public static Vector3 mousePosition { get; private set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        public static Vector2 mouseScrollDelta { get; private set; }

        /// <summary>The stand-in's own feed: keys pressed this frame, a mouse button pressed (-1 none),
        /// where the mouse is (screen pixels, bottom-left origin; null: where it was), the wheel.</summary>
        public static void SetFrame(IEnumerable<KeyCode> pressed, int mouseButton, Vector2? mouse, float scroll)
        {
            keys = new HashSet<KeyCode>(pressed);
            button = mouseButton;
            if (mouse.HasValue) mousePosition = mouse.Value;
            mouseScrollDelta = new Vector2(0f, scroll);
        }

        public static bool GetKeyDown(KeyCode k) => keys.Contains(k);
        /// <summary>
        /// Same set as GetKeyDown, so a key counts only on the frame it is fed; Unity's GetKey
        /// stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode k) => keys.Contains(k);
        public static bool GetMouseButtonDown(int b) => button == b;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal const string DontDestroyOnLoadName = "DontDestroyOnLoad";
        public string name { get; }
        internal Scene(string name) { this.name = name; }
        public bool IsValid() => !string.IsNullOrEmpty(name);
    }

    public static class SceneManager
    {
        static string active = "";
        public static Scene GetActiveScene() => new Scene(active);

        /// <summary>Destroys every object not kept through loads (at the end of the frame) and makes the scene active.</summary>
        public static void LoadScene(string name)
        {
            foreach (var go in Object.Live.OfType<GameObject>().ToList())
                if (go.transform.parent == null && go.sceneName != Scene.DontDestroyOnLoadName) Object.Destroy(go);
            active = name;
        }
    }
}
