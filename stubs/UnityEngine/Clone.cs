// Stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Instantiate: new components, then their serialized fields copied, references into the copy mapped.</summary>
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new();
        static readonly Assembly engine = typeof(Object).Assembly;

        internal static GameObject Clone(GameObject original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion rotation)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = Build(original, map);
            foreach (var (from, to) in map) if (from is Component and not Transform) CopyFields(from, to, map, 0);
            copy.name = original.name + "(Clone)";
            Transform source = original.transform, made = copy.transform;
            made.Link(parent);
            if (position.HasValue) { made.position = position.Value; made.rotation = rotation; }
            else if (worldPositionStays)
            {
                made.position = source.position; made.rotation = source.rotation;
                if (parent is not null) made.localScale = Transform.Divide(source.lossyScale, parent.lossyScale);
            }
            copy.Refresh();
            return copy;
        }

        static GameObject Build(GameObject from, Dictionary<Object, Object> map)
        {
            var to = new GameObject(from.name) { layer = from.layer };
            to.m_active = from.m_active;
            Transform ft = from.transform, tt = to.transform;
            tt.localPosition = ft.localPosition; tt.localRotation = ft.localRotation; tt.localScale = ft.localScale;
            map[from] = to; map[ft] = tt;
            foreach (var c in from.components)
                if (c is not Transform && !c.m_destroyed) map[c] = to.Attach(Component.Make(c.GetType(), to));
            foreach (var child in ft.children) Build(child.m_gameObject, map).transform.Link(tt);
            return to;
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
                // A null field stays null in the copy here, even when its type is a serializable
                // class; Unity's serializer gives such a field a new instance with default values.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(Value(a.GetValue(i), map, depth), i);
                    return array;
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
