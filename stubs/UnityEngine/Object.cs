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
    public enum FindObjectsSortMode { None }

    public class Object
    {
        [NonSerialized] string m_name = "";
        [NonSerialized] internal bool m_destroyed;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

        static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object x, Object y) => Dead(x) || Dead(y) ? Dead(x) && Dead(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !Dead(o);

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays = false) =>
            Cloner.Clone(original, parent, worldPositionStays, null, default);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null) =>
            Cloner.Clone(original, parent, true, position, rotation);

        /// <summary>
        /// Destruction happens at once in this stub, so the object compares equal to null right
        /// after the call, whereas Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { if (!Dead(obj)) obj.Kill(); }
        internal virtual void Kill() => m_destroyed = true;
        /// <summary>
        /// Does nothing in this stub, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FrameDriver.live.OfType<T>().Where(b => b && (b as Component).gameObject.activeInHierarchy).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only Awake is sent to the new instance here, while Unity also calls OnEnable on a newly
        /// created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var made = (T)Activator.CreateInstance(typeof(T), true);
            Messages.Send(made, "Awake");
            return made;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        internal override string GetName() => m_gameObject?.name;
        internal override void SetName(string value) { if (m_gameObject is not null) m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy)
                    foreach (var c in t.m_gameObject.components) if (c is T found) return found;
            return default;
        }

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
        /// <summary>
        /// MonoBehaviour hooks only Woke and Destroyed, so this stub never sends OnEnable or
        /// OnDisable, unlike Unity, which sends them whenever a behaviour becomes enabled or
        /// disabled.
        /// </summary>
        internal override void Woke() { FrameDriver.live.Add(this); Messages.Send(this, "Awake"); }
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
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool m_active = true, dying;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Component.Make(typeof(Transform), this);
            this.components.Add(transform);
            foreach (var type in components) AddComponent(type);
        }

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

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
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
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Warnings and errors go to standard error here instead of Unity's console and log, and
        /// nothing in the output marks which of the two a line was.
        /// </summary>
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => LogError(exception.GetType().Name + ": " + exception.Message +
            (string.IsNullOrEmpty(exception.StackTrace) ? "" : "\n" + exception.StackTrace));
    }
}
