// Stand-in for the Unity engine's Transform and RectTransform: not Unity. A transform tree with
// positions and scale (no rotation); a RectTransform's rect comes from its parent's rect, its
// anchors and sizeDelta, as the stand-in has no layout engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + Vector3.Scale(m_localScale, point);
            return m_parent is null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = (m_parent is null ? point : m_parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(local.x / m_localScale.x, local.y / m_localScale.y, local.z / m_localScale.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            Detach();
            GameObject.s_roots.Remove(gameObject);
            m_parent = parent;
            if (parent is null) GameObject.s_roots.Add(gameObject);
            else parent.m_children.Add(this);
            // Only the position is restored when worldPositionStays is true, unlike Unity, which
            // also adjusts local rotation and scale so the world ones stay.
            if (worldPositionStays) position = world;
            Lifecycle.Refresh(gameObject);
        }

        internal void Detach()
        {
            m_parent?.m_children.Remove(this);
            m_parent = null;
        }

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string name in path.Split('/'))
            {
                current = current.m_children.Find(child => child.name == name);
                if (current is null) return null;
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(.5f, .5f), m_anchorMax = new Vector2(.5f, .5f), m_pivot = new Vector2(.5f, .5f);
        private Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }

        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 change = value - offsetMin;
                m_sizeDelta -= change;
                m_anchoredPosition += Vector2.Scale(change, Vector2.one - m_pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 change = value - offsetMax;
                m_sizeDelta += change;
                m_anchoredPosition += Vector2.Scale(change, m_pivot);
            }
        }

        private Rect ParentRect => m_parent is RectTransform parent ? parent.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>The rect in local space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-Vector2.Scale(m_pivot, size), size);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                Rect parent = ParentRect;
                return parent.min + Vector2.Scale(parent.size, Vector2.Lerp(m_anchorMin, m_anchorMax, m_pivot));
            }
        }

        public override Vector3 localPosition
        {
            get => new Vector3(AnchorReference.x + m_anchoredPosition.x, AnchorReference.y + m_anchoredPosition.y, m_localPosition.z);
            set
            {
                m_anchoredPosition = (Vector2)value - AnchorReference;
                m_localPosition.z = value.z;
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // An array that is null or shorter than four throws here, unlike Unity, which logs an
            // error and returns.
            Rect local = rect;
            corners[0] = TransformPoint(new Vector3(local.xMin, local.yMin));
            corners[1] = TransformPoint(new Vector3(local.xMin, local.yMax));
            corners[2] = TransformPoint(new Vector3(local.xMax, local.yMax));
            corners[3] = TransformPoint(new Vector3(local.xMax, local.yMin));
        }
    }
}
