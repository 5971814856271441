// Stand-in for the Unity engine, written from the mod's calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// lossyScale multiplies the scales axis by axis and ignores the child's rotation. Unity
    /// derives it from the world matrix, so the two differ when a rotated child sits under an
    /// unevenly scaled parent. For example, with a parent scaled (2,1,1) and a child turned 90°
    /// about Y, this stub gives (2,1,1) where Unity gives about (1,1,2).
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        [System.NonSerialized] internal Transform m_parent;
        [System.NonSerialized] internal readonly List<Transform> children = new();
        Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent is null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value.normalized;
        }
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 position)
        {
            position = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent is null ? position : m_parent.TransformPoint(position);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (m_parent is not null) position = m_parent.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(m_localRotation) * (position - m_localPosition), m_localScale);
        }
        internal static Vector3 Divide(Vector3 v, Vector3 s) =>
            new(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.Find(c => !c.m_destroyed && c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (var t = parent; t is not null; t = t.m_parent) if (t == (object)this) return;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            Link(parent);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                m_localScale = parent is null ? s : Divide(s, parent.lossyScale);
            }
            m_gameObject.Refresh();
        }
        internal void Link(Transform parent)
        {
            m_parent?.children.Remove(this);
            m_parent = parent;
            parent?.children.Add(this);
        }
    }
}
