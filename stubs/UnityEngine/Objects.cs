/*
 * Stand-in for the Unity engine: objects, game objects, components, transforms (position, scale
 * and parent, no rotation), Time, and the frame loop that the example drives. Awake runs when a
 * component is added to an active object, or when its object first becomes active; Start runs
 * before its first Update; each frame runs Update and then one OnGUI pass; Destroy runs OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        // A destroyed object compares equal to null, as the plugin's null checks expect.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object o) { return o is Object other ? this == other : o == null && this == null; }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Destruction happens at once, with OnDestroy run inside this call; Unity defers it to the
        /// end of the frame, so code right after Destroy here already sees the object as null.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else o.destroyed = true;
        }

        /// <summary>The first live component of type T on an active object.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        /// <summary>
        /// A new active object at the scene's root; a Transform subclass among the types (such as
        /// RectTransform) takes the place of the plain Transform.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponent(components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform));
            foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public bool activeSelf { get { return _active; } }

        public bool activeInHierarchy
        {
            get { return !destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            // Only Awake runs here; Unity also calls OnEnable and OnDisable as an object turns on
            // and off, and this stub never calls either.
            if (activeInHierarchy) AwakeTree();
        }

        internal void AwakeTree()
        {
            foreach (var c in Components.ToArray()) c.TryAwake();
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeInHierarchy) child.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // The name is copied once; in Unity a component's name is its game object's name, so
            // renaming either later keeps the two in step there but not here.
            c.name = name;
            Components.Add(c);
            if (!(c is Transform)) Frames.Behaviours.Add(c);
            if (activeInHierarchy) c.TryAwake();
            return c;
        }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.parent?.children.Remove(transform);
            foreach (var c in Components.ToArray()) c.DestroyComponent();
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        /// <summary>This object's component, else the nearest parent's.</summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>This object's components and those of every child, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }

        internal void TryAwake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Frames.Call(this, "Awake");
        }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (awoken) Frames.Call(this, "OnDestroy");
            destroyed = true;
            gameObject.Components.Remove(this);
            Frames.Behaviours.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return _parent; } set { SetParent(value); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int i) { return children[i]; }

        public Vector3 lossyScale
        {
            get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); }
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Vector3 TransformPoint(Vector3 p) { return position + Vector3.Scale(lossyScale, p); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var d = p - position;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        /// <summary>Without rotation a direction reads the same in local and world space.</summary>
        public Vector3 InverseTransformDirection(Vector3 d) { return d; }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            var scale = lossyScale;
            if (_parent != null) _parent.children.Remove(this);
            _parent = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (gameObject.activeInHierarchy) gameObject.AwakeTree();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The stand-in's own frame loop, driven by the example: each call to Step is one frame of
    /// <see cref="StepSeconds"/>.
    /// </summary>
    public static class Frames
    {
        public const float StepSeconds = 1f / 30f;

        internal static readonly List<Component> Behaviours = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :  Unity] " + c.GetType().Name + "." + method + ": " + e.InnerException); }
        }

        private static bool Runs(Component c)
        {
            return !c.destroyed && c.awoken && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
        }

        /// <summary>Runs one frame: Start where due, Update, then one OnGUI pass.</summary>
        public static void Step()
        {
            Time.frameCount++;
            // Every frame lasts exactly StepSeconds, and scaled and unscaled time advance
            // together; Unity measures real elapsed time and scales deltaTime by Time.timeScale,
            // which this stub lacks.
            Time.deltaTime = Time.unscaledDeltaTime = StepSeconds;
            Time.time += StepSeconds;
            Time.unscaledTime += StepSeconds;
            Input.NewFrame();
            foreach (var c in Behaviours.ToArray())
            {
                if (!Runs(c)) continue;
                if (!c.started) { c.started = true; Call(c, "Start"); }
            }
            foreach (var c in Behaviours.ToArray())
                if (Runs(c) && c.started) Call(c, "Update");
            GUI.BeginFrame();
            foreach (var c in Behaviours.ToArray())
                if (Runs(c) && c.started) Call(c, "OnGUI");
            GUI.EndFrame();
        }

        /// <summary>Destroys every object, for a host that starts again in the same process.</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.All.ToArray()) g.DestroyTree();
            Behaviours.Clear();
        }
    }
}
