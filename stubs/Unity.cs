// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): a plain engine with GameObjects,
// a Transform hierarchy, components, MonoBehaviour messages, coroutines and a frame loop that the host
// (the example or a test) drives with Engine.RunFrame(). It draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, no loop runs on its own: the host calls Engine.RunFrame, and each call moves
    /// Time.unscaledTime on by a fixed 0.1 before Start, Update, coroutine steps and due destroys;
    /// OnEnable, OnDisable and OnDestroy are never sent.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;
        internal bool destroyed;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Copies a GameObject with its components and children, as a prefab is copied.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Clone(source, map);
            foreach (var c in map.Values.OfType<Component>())
                foreach (var f in Fields(c.GetType()))
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            copy.transform.SetParent(parent, worldPositionStays);
            // Awake goes to every copied behaviour even on an inactive copy, unlike Unity, which
            // waits until the object becomes active.
            foreach (var c in map.Values.OfType<MonoBehaviour>()) c.Message("Awake");
            return (T)map[original];
        }

        static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name + (map.Count == 0 ? "(Clone)" : "")) { hideFlags = source.hideFlags };
            copy.activeSelf = source.activeSelf;
            map[source] = copy;
            copy.components.Clear();
            foreach (var c in source.components)
            {
                // Every field, private ones too, is copied shallowly, so a list or array field is
                // shared with the original, unlike Unity, which copies serialized fields into new
                // instances.
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour) behaviour.started = false;
                foreach (var f in Fields(clone.GetType()).Where(f => typeof(UnityEventBase).IsAssignableFrom(f.FieldType)))
                    f.SetValue(clone, ((UnityEventBase)f.GetValue(clone))?.CopyPersistent());
                copy.components.Add(clone);
                map[c] = clone;
            }
            copy.transform = (Transform)copy.components[0];
            copy.transform.children = new List<Transform>();
            copy.transform.parent = null;
            foreach (var child in source.transform.children)
                Clone(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.Name != "gameObject" && f.Name != "parent" && f.Name != "children") yield return f;
        }

        public static void Destroy(Object obj, float t = 0f) => Engine.Pending.Add((obj, Time.unscaledTime + t));

        /// <summary>
        /// Does nothing here, and Engine.Reset drops every root, unlike Unity, where the object
        /// survives a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; internal set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            Engine.Roots.Add(this);
            foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        /// <summary>
        /// Only sets the flag, unlike Unity, which also sends OnEnable or OnDisable and stops the
        /// object's coroutines at once.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>An active GameObject by name, anywhere in the scene.</summary>
        public static GameObject Find(string name) =>
            Engine.Roots.ToList().SelectMany(r => r.GetComponentsInChildren<Transform>()).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            // Awake is sent at once even on an inactive object, unlike Unity, which waits until it
            // is active.
            components.Add(c);
            (c as MonoBehaviour)?.Message("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.components.OfType<T>());
                foreach (var child in go.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        /// <summary>
        /// No OnDestroy message reaches the behaviours, unlike Unity.
        /// </summary>
        internal override void DestroyNow()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components) c.destroyed = true;
            transform.SetParent(null);
            Engine.Roots.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            gameObject?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;

        public Transform Parent => parent;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root gives 0, unlike Unity, which gives its place among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            // Reordering roots does nothing here, unlike Unity.
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(Math.Max(0, index), parent.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>A child by name, or by a path of names split by '/'.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return t;
        }

        /// <summary>
        /// worldPositionStays is ignored and localScale is never adjusted, unlike Unity, which
        /// keeps the world position, rotation and scale when asked to.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (p != null) Engine.Roots.Remove(gameObject);
            else if (!Engine.Roots.Contains(gameObject)) Engine.Roots.Add(gameObject);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal object Wait;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Owner = this };
            c.Stack.Push(routine);
            Engine.Coroutines.Add(c);
            // On an inactive object Step drops the coroutine without a word, unlike Unity, which
            // logs an error and does not start it.
            Engine.Step(c);
            return c;
        }

        public void StopAllCoroutines() => Engine.Coroutines.RemoveAll(c => c.Owner == this);

        /// <summary>Calls a message method (Awake, Start, Update) by name, as Unity does.</summary>
        internal void Message(string method)
        {
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogError($"{GetType().Name}.{method}: {e.InnerException}"); }
                return;
            }
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float Until;
        public WaitForSecondsRealtime(float time) { Until = Time.unscaledTime + time; }
    }

    /// <summary>The host's side of the engine: runs frames and holds the scene.</summary>
    public static class Engine
    {
        public const float FrameStep = 0.1f;
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> Pending = new List<(Object, float)>();

        /// <summary>One frame: time moves on, Start then Update on every active behaviour, coroutines step, and due destroys are carried out.</summary>
        public static void RunFrame()
        {
            Time.unscaledTime += FrameStep;
            var live = Roots.ToList().SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>()).ToList();
            // Disabled behaviours get Start here too, unlike Unity, which waits until they are
            // enabled.
            foreach (var b in live.Where(b => !b.started)) { b.started = true; b.Message("Start"); }
            foreach (var b in live.Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy)) b.Message("Update");
            foreach (var c in Coroutines.ToList()) Step(c);
            foreach (var p in Pending.Where(p => p.at <= Time.unscaledTime).ToList())
            {
                Pending.Remove(p);
                if (!p.obj.destroyed) p.obj.DestroyNow();
            }
        }

        public static void RunFrames(int count) { for (var i = 0; i < count; i++) RunFrame(); }

        /// <summary>Drops the whole scene, as a fresh start of the game does; time runs on.</summary>
        public static void Reset()
        {
            foreach (var r in Roots.ToList()) r.DestroyNow();
            Coroutines.Clear();
            Pending.Clear();
        }

        internal static void Step(Coroutine c)
        {
            if (c.Owner == null || !c.Owner.gameObject.activeInHierarchy) { Coroutines.Remove(c); return; }
            if (c.Wait is WaitForSecondsRealtime w && Time.unscaledTime < w.Until) return;
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError("Coroutine: " + e); more = false; c.Stack.Clear(); }
                if (!more) { c.Stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { c.Stack.Push(nested); continue; }
                c.Wait = top.Current;
                return;
            }
            Coroutines.Remove(c);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Moves only between frames here, unlike Unity, where it keeps changing within a frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static class Application
    {
        /// <summary>
        /// Null until the host sets it, unlike Unity, which always gives a path.
        /// </summary>
        public static string persistentDataPath { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Random
    {
        static System.Random _random = new System.Random();
        public static void InitState(int seed) => _random = new System.Random(seed);
        public static float value => (float)_random.NextDouble();
        public static int Range(int min, int max) => min >= max ? min : _random.Next(min, max);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public static class ColorUtility
    {
        static int Byte(float f) => (int)Math.Round(Math.Min(1, Math.Max(0, f)) * 255);
        public static string ToHtmlStringRGBA(Color c) => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}{Byte(c.a):X2}";
    }

    public class Canvas : Behaviour
    {
        public bool overrideSorting;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts = true, interactable = true;
    }

    public class AnimationClip : Object
    {
        public float length;
    }

    public class AnimationState
    {
        public float speed = 1f;
    }

    public class Animation : Behaviour
    {
        public AnimationClip clip;
        readonly Dictionary<string, AnimationState> _states = new Dictionary<string, AnimationState>();
        /// <summary>
        /// An unknown name makes a new state, unlike Unity, which gives null.
        /// </summary>
        public AnimationState this[string clipName] => _states.TryGetValue(clipName, out var s) ? s : _states[clipName] = new AnimationState();
        /// <summary>
        /// Plays nothing: true only for a known state or the clip's name, unlike Unity, which
        /// starts the animation.
        /// </summary>
        public bool Play(string clipName) => _states.ContainsKey(clipName) || clip?.name == clipName;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal readonly List<(Object target, string method)> Persistent = new List<(Object, string)>();
        internal abstract UnityEventBase CopyPersistent();
        public int GetPersistentEventCount() => Persistent.Count;
        public string GetPersistentMethodName(int index) => Persistent[index].method;
        /// <summary>A call set in the scene, as the editor sets it: a method by name on a target.</summary>
        public void AddPersistentListener(Object target, string method) => Persistent.Add((target, method));
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (var (target, method) in Persistent.ToList())
                try { target.GetType().GetMethod(method, Type.EmptyTypes).Invoke(target, null); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            foreach (var l in _listeners.ToList()) l();
        }

        internal override UnityEventBase CopyPersistent()
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            copy.Persistent.AddRange(Persistent);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Text : Graphic
    {
        public string text = "";
        public VerticalWrapMode verticalOverflow;
    }

    public class Shadow : Behaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>A player's click: nothing happens on a locked or hidden button.</summary>
        public void Press() { if (interactable && gameObject.activeInHierarchy) onClick.Invoke(); }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center, Top }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
    }
}
