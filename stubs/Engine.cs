// Stand-in for the Unity engine's core (UnityEngine): objects, components, transforms and the
// message loop that the engine runs. Written from FireKeeper's calls; not the engine itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;
        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => _id;
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => _id;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<T>()).ToArray();

        /// <summary>
        /// Only a GameObject is marked. A component target is ignored, unlike Unity, which keeps
        /// that component's object across scenes.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (target is GameObject go) go.Persistent = true; }

        public static void Destroy(Object target)
        {
            // Destruction happens at once, whereas Unity's Destroy waits until the end of the
            // current frame.
            if (target == null) return;
            if (target is GameObject go) go.DestroyAll();
            else if (target is Component c) c.DestroySelf();
            else target.Destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, null, null, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        private static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Cloner.Clone(go, position, rotation, parent);
            if (original is Component c) return (T)(Object)Cloner.Clone(c.gameObject, position, rotation, parent).GetComponent(c.GetType());
            var copy = (T)Activator.CreateInstance(original.GetType(), true);
            Cloner.CopyFields(original, copy, new Dictionary<object, object>());
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance gets no Awake here, though Unity calls Awake and OnEnable on a created
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        internal bool Persistent;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponent(components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => !Destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Sets the flag without waking anything, as a clone takes its original's state.</summary>
        internal void SetActiveSilently(bool value) => _active = value;

        /// <summary>
        /// Activation changes send no OnEnable or OnDisable, unlike Unity. The only effect is that
        /// a first activation wakes scripts that have not yet had Awake.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) Engine.WakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public Component GetComponent(string type) => Components.FirstOrDefault(c => c.GetType().Name == type && !c.Destroyed);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.FindAllInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.FindInParent<T>();

        internal void DestroyAll()
        {
            if (Destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyAll();
            foreach (var c in Components.ToList()) if (!(c is Transform)) c.DestroySelf();
            transform.SetParent(null);
            transform.Destroyed = Destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public new string name { get => _go.name; set => _go.name = value; }

        internal virtual void Attach(GameObject go) { _go = go; go.Components.Add(this); }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => result.AddRange(GetComponentsInChildren<T>(includeInactive));
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();

        internal void DestroySelf()
        {
            if (Destroyed) return;
            if (this is MonoBehaviour mb && mb.Awoken) Engine.Send(mb, "OnDestroy");
            Destroyed = true;
            _go.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;
        /// <summary>
        /// Changing this flag sends no OnEnable or OnDisable message, which Unity does.
        /// </summary>
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;

        public void StopAllCoroutines()
        {
            // No stand-in starts a coroutine, so there is none to stop.
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Add(this);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set => localPosition = _parent == null ? value : Vector3.Scale(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), _parent.lossyScale.Reciprocal());
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }

        /// <summary>
        /// Only a direct child's name matches, while Unity's Find also follows paths such as "a/b".
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);

        internal T FindInChildren<T>(bool includeInactive) => FindAllInChildren<T>(includeInactive).FirstOrDefault();

        internal T[] FindAllInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.Components) if (c is T found && !c.Destroyed) list.Add(found);
            foreach (var child in t.Children.ToList()) Collect(child, includeInactive, list);
        }

        internal T FindInParent<T>()
        {
            for (var t = this; t != null; t = t._parent)
                foreach (var c in t.gameObject.Components) if (c is T found && !c.Destroyed) return found;
            return default;
        }
    }

    /// <summary>
    /// The engine's loop: Awake, Start and Update the way Unity runs them.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = mb.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            // An exception from a message is rethrown and stops the loop, whereas Unity logs it
            // and goes on with the other scripts.
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour mb || mb.Awoken || mb.Destroyed) return;
            mb.Awoken = true;
            Live.Add(mb);
            Send(mb, "Awake");
        }

        internal static void WakeTree(GameObject go)
        {
            foreach (var c in go.Components.ToList()) Wake(c);
            foreach (var child in go.transform.Children.ToList())
                if (child.gameObject.activeSelf) WakeTree(child.gameObject);
        }


        /// <summary>Advances the clocks by one frame of the given length and runs its messages.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Live.RemoveAll(mb => mb.Destroyed);
            foreach (var mb in Live.ToList())
            {
                if (mb.Destroyed || !mb.isActiveAndEnabled) continue;
                if (!mb.Started) { mb.Started = true; Send(mb, "Start"); }
                if (mb.Destroyed) continue;
                // Only Start and Update run each frame; Unity's loop also sends FixedUpdate,
                // LateUpdate and its other messages.
                Send(mb, "Update");
            }
        }

        /// <summary>Runs frames until the given game seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Frame(deltaTime);
        }

        /// <summary>Destroys every object that was not kept across scenes, as a scene unload does.</summary>
        public static void UnloadScene()
        {
            foreach (var mb in Live.ToList())
            {
                if (mb.Destroyed) continue;
                var root = mb.transform;
                while (root.parent != null) root = root.parent;
                if (!root.gameObject.Persistent) Object.Destroy(root.gameObject);
            }
        }
    }

    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            var map = new Dictionary<object, object>();
            var clone = CloneTree(original, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            if (clone.activeInHierarchy) Engine.WakeTree(clone);
            return clone;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<object, object> map)
        {
            var go = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.SetActiveSilently(original.activeSelf);
            go.layer = original.layer;
            map[original] = go;
            map[original.transform] = go.transform;
            CopyFields(original.transform, go.transform, map);
            foreach (var c in original.Components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                map[c] = copy;
            }
            foreach (var child in original.transform.Children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>Copies the serialized (public or [SerializeField]) fields, deep-copying plain
        /// serializable data and pointing references inside the cloned tree at their clones.</summary>
        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || type.IsValueType) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                if (map.TryGetValue(value, out var done)) return done;
                var copy = Activator.CreateInstance(type, true);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            // A value of any other type, such as a Dictionary, is shared by reference with the
            // clone. Unity does not serialize such a field, so its clone keeps the value its
            // initializer set.
            return value;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            frameCount++;
        }
    }
}
