/*
 * Stands in for the Unity engine (which can't be had here): objects and their hierarchy. Object with
 * Unity's null (a destroyed object equals null and is false), Destroy, Instantiate (copies a
 * GameObject's components, their serialized fields and its children, remapping references inside the
 * copy), GameObject, Component, Behaviour, MonoBehaviour, Transform and RectTransform (a real 2D
 * layout from anchors, pivot, anchoredPosition and sizeDelta), Time, Input, and EngineLoop, the host's
 * frame step that calls Start and Update. Awake, Start, Update and OnDestroy are found by name through
 * reflection, public or not, as Unity does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

// [Serializable] and [NonSerialized] are what Unity's serializer reads; the .NET formatter they
// were made for is obsolete, so reading them warns.
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        string _name;
        internal bool _dead;
        public virtual string name { get => _name; set => _name = value; }

        static bool Null(Object o) => o is null || o._dead;
        public static bool operator ==(Object a, Object b) => Null(a) ? Null(b) : !Null(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Null(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o is null && Null(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Unlike Unity, which destroys at the end of the frame, this stub destroys at once: the
        /// object is detached, marked dead and, for behaviours, OnDestroy runs before Destroy
        /// returns. Unity also refuses to destroy a Transform component; this stub has no such
        /// check and just drops it from its object's list.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Null(obj)) return;
            if (obj is GameObject go)
            {
                go.transform.SetParentRaw(null);
                go.Kill();
            }
            else if (obj is Component c)
            {
                c.gameObject._components.Remove(c);
                c.Kill();
            }
            else obj._dead = true;
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate(original, parent, false);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Instantiate(original, null, false);
            copy.transform.position = position;
            copy.transform.localRotation = rotation;
            return copy;
        }
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, object>();
            var pairs = new List<(Component, Component)>();
            var copy = CopyTree(original, map, pairs);
            copy.name = original.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            copy.transform.SetParent(parent, worldPositionStays);
            // Awake runs here on every copied behaviour, even one under an inactive object,
            // whereas Unity calls Awake only once the object is active in the hierarchy.
            foreach (var (_, to) in pairs) if (to is MonoBehaviour m) EngineLoop.Call(m, "Awake");
            return copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, source.transform is RectTransform) { _active = source._active };
            map[source] = go;
            foreach (var c in source._components)
            {
                var to = c is Transform ? go.transform : go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                map[c] = to;
                pairs.Add((c, to));
            }
            foreach (var child in source.transform._children) CopyTree(child.gameObject, map, pairs).transform.SetParentRaw(go.transform);
            return go;
        }

        // Unity's serialization: public or [SerializeField] instance fields, not [NonSerialized] or
        // readonly, are copied; what else the copy holds comes from its own constructor.
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && (f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly
                        && Copy(f.GetValue(from), map, out var v)) f.SetValue(to, v);
        }

        static bool Copy(object v, Dictionary<object, object> map, out object result)
        {
            result = v;
            var t = v?.GetType();
            if (v == null || t.IsValueType || v is string) return true;
            if (v is Object u) { if (map.TryGetValue(u, out var m)) result = m; return true; }
            if (v is Array a)
            {
                var e = t.GetElementType();
                var arr = Array.CreateInstance(e, a.Length);
                for (var i = 0; i < a.Length; i++) { if (!Copy(a.GetValue(i), map, out var x)) return false; arr.SetValue(x, i); }
                result = arr;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v) { if (!Copy(item, map, out var x)) return false; list.Add(x); }
                result = list;
                return true;
            }
            if ((t.Attributes & TypeAttributes.Serializable) == 0 || t.Assembly == typeof(object).Assembly || v is Delegate) return false;
            result = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, result, map);
            return true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject._all.Where(g => g.activeInHierarchy).SelectMany(g => g._components.Cast<Object>().Prepend(g)).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> _all = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components) : this(name, components.Any(t => typeof(RectTransform).IsAssignableFrom(t)))
        {
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = Attach(rect ? new RectTransform() : new Transform());
            _all.Add(this);
        }

        internal T Attach<T>(T c) where T : Component
        {
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour m) EngineLoop._live.Add(m);
            return c;
        }

        internal void Kill()
        {
            _dead = true;
            _all.Remove(this);
            foreach (var child in transform._children.ToArray()) child.gameObject.Kill();
            foreach (var c in _components.ToArray()) c.Kill();
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: unlike Unity, no OnEnable, OnDisable or pending Awake is called.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = Attach((Component)Activator.CreateInstance(componentType, true));
            // Awake runs at once even when the object is inactive; Unity would wait until the
            // object is activated.
            if (c is MonoBehaviour m) EngineLoop.Call(m, "Awake");
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.Where(c => !c._dead).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (var child in transform._children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        internal void Kill()
        {
            _dead = true;
            if (this is MonoBehaviour m)
            {
                EngineLoop._live.Remove(m);
                EngineLoop.Call(m, "OnDestroy");
            }
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        [SerializeField] Vector3 _localPosition;
        [SerializeField] Quaternion _localRotation = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value); }
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            SetParentRaw(parent);
            if (worldPositionStays) position = pos;
        }
        internal void SetParentRaw(Transform parent)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        // Nothing here is rotated or scaled as a parent, so a position is the parent's plus the local one.
        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent is null ? value : value - _parent.position;
        }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 lossyScale => Vector3.one;

        /// <summary>
        /// This matches only a direct child's exact name; Unity's Find also takes slash-separated
        /// paths such as "a/b" that reach deeper children.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);
        [SerializeField] float _z;

        Rect ParentRect => _parent is RectTransform p ? p.rect : default;
        public Rect rect
        {
            get
            {
                var ps = ParentRect.size;
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        // Where anchoredPosition counts from: the pivot's point between the anchors, in the parent's rect.
        Vector2 AnchorPoint
        {
            get
            {
                var p = ParentRect;
                return new Vector2(p.x + (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) * p.width,
                    p.y + (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) * p.height);
            }
        }
        public override Vector3 localPosition
        {
            get { var a = AnchorPoint + anchoredPosition; return new Vector3(a.x, a.y, _z); }
            set { anchoredPosition = (Vector2)value - AnchorPoint; _z = value.z; }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var ps = ParentRect.size;
            if (axis == Axis.Horizontal) sizeDelta.x = size - ps.x * (anchorMax.x - anchorMin.x);
            else sizeDelta.y = size - ps.y * (anchorMax.y - anchorMin.y);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        /// <summary>
        /// This stub has no time scale, so time and unscaledTime always move together.
        /// realtimeSinceStartup sums the stepped deltas, not real elapsed time as in Unity.
        /// </summary>
        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    public static class Input
    {
        // A dedicated server has no mouse.
        public static bool GetMouseButton(int button) => false;
    }

    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> _live = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        // One frame: Start once on behaviours not yet started, then Update, on the live enabled
        // behaviours of active objects; those added meanwhile wait for the next frame.
        public static void Step(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            // Unlike Unity's player loop, this loop never sends FixedUpdate, LateUpdate, OnEnable
            // or OnDisable.
            var frame = _live.ToArray();
            foreach (var m in frame)
                if (Runs(m) && !m._started) { m._started = true; Call(m, "Start"); }
            foreach (var m in frame)
                if (Runs(m) && m._started) Call(m, "Update");
        }
        static bool Runs(MonoBehaviour m) => m && m.enabled && m.gameObject.activeInHierarchy;

        internal static void Call(MonoBehaviour m, string method)
        {
            var type = m.GetType();
            if (!_methods.TryGetValue((type, method), out var mi))
            {
                for (var t = type; mi == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                _methods[(type, method)] = mi;
            }
            // As in Unity, an exception is logged and the frame goes on.
            try { mi?.Invoke(m, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {type.Name}.{method}: {e.InnerException}"); }
        }
    }
}
