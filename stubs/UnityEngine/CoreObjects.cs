// Stand-in for the Unity engine: objects, game objects, components, transforms, behaviours and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        // Every live object, in creation order (what Resources.FindObjectsOfTypeAll sees).
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Object> Doomed = new List<Object>();
        internal bool destroyed, doomed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        /// <summary>Takes effect at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.doomed) return;
            obj.doomed = true;
            Doomed.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of the given object's hierarchy is moved, however deep the object sits.
            // Unity applies this only to root objects and warns for a child.
            if (go != null) go.transform.root.gameObject.sceneName = Scene.DontDestroyOnLoadName;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !o.destroyed && Active(o)).ToArray();

        static bool Active(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.gameObject.activeInHierarchy,
            _ => true,
        };

        internal virtual void OnDestroyed() { }

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => ReferenceEquals(this, o) || o is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal string sceneName;
        bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            sceneName = SceneManager.GetActiveScene().name;
            AddComponent<Transform>();
        }
        public GameObject() : this("New Game Object") { }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public Scene scene => new Scene(transform.root.gameObject.sceneName);
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes, and no OnEnable or OnDisable message reaches the behaviours.
        /// Unity sends these when the object's active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake is sent even when the object is inactive, and OnEnable is never sent. Unity
            // delays Awake on an inactive object until it is activated, and follows it with
            // OnEnable.
            c.name = name;
            // Awake runs at once, as in the engine.
            if (c is MonoBehaviour b) b.Message("Awake");
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        internal override void OnDestroyed()
        {
            foreach (var child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (var c in components.ToList())
            {
                // Only OnDestroy is sent here, with no OnDisable before it. Unity sends OnDisable
                // first to an active, enabled behaviour.
                if (c is MonoBehaviour b) b.Message("OnDestroy");
                c.destroyed = true;
                Live.Remove(c);
            }
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT == null ? null : parentT; set => SetParent(value); }
        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => localToWorldMatrix.inverse.MultiplyPoint3x4(p);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable message, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal bool Done, AtEndOfFrame;
        internal Coroutine Awaited;
        internal int YieldedFrame;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), System.Reflection.MethodInfo> methods =
            new Dictionary<(Type, string), System.Reflection.MethodInfo>();
        internal bool started;

        internal static System.Reflection.MethodInfo Method(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(t, name)] = m;
        }

        /// <summary>Calls one of the engine's messages (Awake, Start, Update…) if the behaviour has it.</summary>
        internal object Message(string name)
        {
            var m = Method(GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (System.Reflection.TargetInvocationException e) { EngineLoop.Report(this, name, e.InnerException); return null; }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Owner = this };
            c.Stack.Push(routine);
            EngineLoop.Coroutines.Add(c);
            EngineLoop.Advance(c);
            return c;
        }
    }
}
