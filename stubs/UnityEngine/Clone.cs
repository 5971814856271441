// Stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Instantiate: new components (constructors run), then the fields Unity serializes copied; the
    /// stand-in's own component fields are all copied unless [NonSerialized]. References into the
    /// copied hierarchy point at the copies.
    /// </summary>
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new();
        static readonly Assembly engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion rotation)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            var root = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (root is null) return CloneAsset(original, map);

            var copy = Build(root, map);
            foreach (var (from, to) in map.ToArray()) if (from is Component and not Transform) CopyFields(from, to, map, 0);
            copy.name = root.name + "(Clone)";
            Transform source = root.transform, made = copy.transform;
            made.Link(parent);
            if (position.HasValue) { made.position = position.Value; made.rotation = rotation; }
            else if (worldPositionStays)
            {
                made.position = source.position; made.rotation = source.rotation;
                if (parent is not null) made.localScale = Vector3.Scale(source.lossyScale, Inverse(parent.lossyScale));
            }
            copy.Refresh();
            return map[original];
        }
        static Vector3 Inverse(Vector3 s) => new(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z);

        static GameObject Build(GameObject from, Dictionary<Object, Object> map)
        {
            var to = new GameObject(from.name) { layer = from.layer, tag = from.tag };
            to.m_active = from.m_active;
            Transform ft = from.transform, tt = to.transform;
            tt.localPosition = ft.localPosition; tt.localRotation = ft.localRotation; tt.localScale = ft.localScale;
            map[from] = to; map[ft] = tt;
            foreach (var c in from.components)
                if (c is not Transform && !c.m_destroyed) map[c] = to.Attach(Component.Make(c.GetType(), to));
            foreach (var child in ft.children) Build(child.m_gameObject, map).transform.Link(tt);
            return to;
        }

        static Object CloneAsset(Object original, Dictionary<Object, Object> map)
        {
            Object copy;
            if (original is Material material) copy = new Material(material);
            else if (original is ScriptableObject)
            {
                copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map, 0);
                Messages.Send(copy, "Awake");
            }
            else { copy = original.Duplicate(); CopyFields(original, copy, map, 0); }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (t.Assembly == engine) { if (!f.IsInitOnly) list.Add(f); }
                    else if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && Serializable(f.FieldType)) list.Add(f);
                }
            return fields[type] = list.ToArray();
        }

        static bool Serializable(Type t) =>
            t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
            (t.IsArray && t.GetArrayRank() == 1 && Serializable(t.GetElementType())) ||
            (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])) ||
            UserClass(t);
        static bool UserClass(Type t) =>
            t.IsClass && !t.IsAbstract && !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false) &&
            !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly;

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Value(f.GetValue(from), map, depth));
        }

        static object Value(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string: return v;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(Value(a.GetValue(i), map, depth), i);
                    return array;
                case IDictionary d: return Activator.CreateInstance(d.GetType(), d);
            }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) list.Add(Value(item, map, depth));
                return list;
            }
            if (type.IsValueType)
            {
                if (type.IsPrimitive || type.IsEnum || type.Assembly == engine || !type.IsDefined(typeof(SerializableAttribute), false)) return v;
                var boxed = RuntimeHelpers.GetObjectValue(v);
                CopyFields(v, boxed, map, depth + 1);
                return boxed;
            }
            if (!UserClass(type)) return v;
            if (depth >= 10) return null;
            object copy;
            try { copy = Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { copy = RuntimeHelpers.GetUninitializedObject(type); }
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
