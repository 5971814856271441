// Stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        [NonSerialized] string m_name = "";
        [NonSerialized] internal bool m_destroyed;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value;
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object x, Object y) => Dead(x) || Dead(y) ? Dead(x) && Dead(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !Dead(o);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true, null, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float t)
        {
            if (t > 0f && obj is not null) FrameDriver.doomed.Add((obj, Time.timeAsDouble + t));
            else DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) obj.Kill(); }
        internal virtual void Kill() => m_destroyed = true;
        public static void DontDestroyOnLoad(Object target) { }
        internal Object Duplicate() => (Object)MemberwiseClone();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FrameDriver.live.OfType<T>().Where(b => b && (b as Component).gameObject.activeInHierarchy).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var made = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(made, "Awake");
            return made;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        internal override string GetName() => m_gameObject?.name;
        internal override void SetName(string value) { if (m_gameObject is not null) m_gameObject.name = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        internal static Component Make(Type type, GameObject owner)
        {
            // The owner is set before the constructor runs, so field initialisers and constructors see it.
            var made = (Component)RuntimeHelpers.GetUninitializedObject(type);
            made.m_gameObject = owner;
            try { type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(made, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return made;
        }
        internal virtual void Attached() { }

        internal override void Kill()
        {
            if (this is Transform) { Debug.LogError("Can't destroy Transform component of " + name); return; }
            (this as Behaviour)?.Dying();
            Detach();
        }
        internal void Detach()
        {
            m_gameObject?.components.Remove(this);
            if (this is Collider collider) Physics.colliders.Remove(collider);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        [NonSerialized] internal bool awoken, enabledNow, started;

        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (awoken && m_gameObject is not null) Refresh(m_gameObject.activeInHierarchy); }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject is not null && m_gameObject.activeInHierarchy;

        internal void Refresh(bool active)
        {
            if (m_destroyed) return;
            if (active && !awoken)
            {
                awoken = true;
                Woke();
                if (m_destroyed) return;
                active = m_gameObject.activeInHierarchy;
            }
            if (active && m_enabled && !enabledNow) { enabledNow = true; Enabled(); }
            else if ((!active || !m_enabled) && enabledNow) { enabledNow = false; Disabled(); }
        }
        internal void Dying()
        {
            if (enabledNow) { enabledNow = false; Disabled(); }
            if (awoken) { awoken = false; Destroyed(); }
        }
        internal virtual void Woke() { }
        internal virtual void Enabled() { }
        internal virtual void Disabled() { }
        internal virtual void Destroyed() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal override void Woke() { FrameDriver.live.Add(this); Messages.Send(this, "Awake"); }
        internal override void Enabled() => Messages.Send(this, "OnEnable");
        internal override void Disabled() => Messages.Send(this, "OnDisable");
        internal override void Destroyed() => Messages.Send(this, "OnDestroy");

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (m_gameObject is null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            FrameDriver.routines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var c in FrameDriver.routines) if (c.owner == (object)this) c.done = true; }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool m_active = true, dying;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Component.Make(typeof(Transform), this);
            this.components.Add(transform);
            foreach (var type in components) AddComponent(type);
        }

        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t is not null; t = t.m_parent) if (!t.m_gameObject.m_active) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            Refresh();
        }
        public bool CompareTag(string tag) => this.tag == tag;

        internal void Refresh()
        {
            if (m_destroyed || dying) return;
            foreach (var c in components.ToArray()) if (c is Behaviour b) b.Refresh(activeInHierarchy);
            foreach (var child in transform.children.ToArray()) child.m_gameObject.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            var made = Attach(Component.Make(componentType, this));
            if (activeInHierarchy) (made as Behaviour)?.Refresh(true);
            return made;
        }
        internal Component Attach(Component c)
        {
            components.Add(c);
            if (c is Collider collider) Physics.colliders.Add(collider);
            c.Attached();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children)
                if (includeInactive || child.m_gameObject.m_active) child.m_gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) found.AddRange(t.m_gameObject.components.OfType<T>());
            return found.ToArray();
        }

        internal override void Kill()
        {
            if (dying) return;
            dying = true;
            foreach (var c in components.ToArray()) (c as Behaviour)?.Dying();
            foreach (var child in transform.children.ToArray()) child.m_gameObject.Kill();
            foreach (var c in components.ToArray()) c.Detach();
            transform.m_parent?.children.Remove(transform);
            m_destroyed = true;
        }
    }

    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> found = new();

        internal static void Send(object target, string message)
        {
            var type = target.GetType();
            if (!found.TryGetValue((type, message), out var method))
            {
                for (var t = type; t is not null && method is null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                found[(type, message)] = method;
            }
            if (method is null) return;
            try
            {
                if (method.Invoke(target, null) is IEnumerator routine && target is MonoBehaviour behaviour) behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message?.ToString(), "");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString(), "");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString(), "");
        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        static void Write(LogType type, string text, string trace)
        {
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(trace.Length == 0 ? text : text + "\n" + trace);
            Application.Raise(text, trace, type);
        }
    }
}
