// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour): not Unity. A plain model of objects, components, activation and lifecycle
// messages, written from what the plug-in calls, so its code runs in the tests and the example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        /// <summary>False when null or destroyed, as the engine's objects are.</summary>
        public static implicit operator bool(Object value) => value is not null && !value.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool left = a, right = b;
            return left && right ? ReferenceEquals(a, b) : left == right;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// Destruction takes effect at once in this stub, with OnDisable and OnDestroy sent during
        /// the call, unlike Unity, which defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject) gameObject.DestroyTree();
            else if (obj is Component component) component.gameObject.RemoveComponent(component);
            else obj.m_destroyed = true;
        }

        /// <summary>
        /// Copies a GameObject (or the GameObject of a component) with its children and components.
        /// References inside the copy point at the copies; the copy's root name gets "(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent = null, bool worldPositionStays = false) where T : Object
        {
            // worldPositionStays is ignored, so the copy always keeps its local position under the
            // parent, whereas Unity keeps its world position when the argument is true.
            if (original is GameObject gameObject) return (T)(Object)Cloning.Clone(gameObject, parent);
            if (original is Component component)
            {
                GameObject copy = Cloning.Clone(component.gameObject, parent);
                return (T)(Object)copy.m_components[component.gameObject.m_components.IndexOf(component)];
            }
            // Other Object types throw here, unlike Unity, which can also copy other objects such
            // as ScriptableObject assets.
            throw new NotSupportedException("Only GameObjects and components are copied.");
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_roots = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        /// <summary>The last activeInHierarchy state that Awake, OnEnable and OnDisable were sent for.</summary>
        [NonSerialized] internal bool m_activeState;
        internal bool m_activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            m_transform = (Transform)Activator.CreateInstance(transformType, true);
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_roots.Add(this);
            Lifecycle.Refresh(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal GameObject(bool detached) { }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent is null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Lifecycle.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is Behaviour behaviour && m_activeState) Lifecycle.Start(behaviour);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>Depth first, parent before children, in sibling order.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            result.AddRange(gameObject.m_components.OfType<T>());
            foreach (Transform child in gameObject.m_transform.m_children) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform current = m_transform; current is not null; current = current.m_parent)
            {
                if (!includeInactive && !current.gameObject.activeInHierarchy) continue;
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void RemoveComponent(Component component)
        {
            if (component is Behaviour behaviour) Lifecycle.Stop(behaviour);
            m_components.Remove(component);
            component.m_destroyed = true;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyTree();
            foreach (Behaviour behaviour in m_components.OfType<Behaviour>().ToArray()) Lifecycle.Stop(behaviour);
            foreach (Component component in m_components) component.m_destroyed = true;
            m_transform.Detach();
            s_roots.Remove(this);
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        [NonSerialized] internal bool m_awoken;
        /// <summary>The rect size the canvas pass last saw, for OnRectTransformDimensionsChange.</summary>
        [NonSerialized] internal Vector2? m_lastRectSize;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awoken && gameObject.m_activeState) Lifecycle.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_awoken && gameObject.m_activeState;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Awake, OnEnable, OnDisable and OnDestroy, sent as the engine sends them.</summary>
    internal static class Lifecycle
    {
        /// <summary>
        /// Only Awake, OnEnable, OnDisable and OnDestroy are ever sent; Start, Update and other
        /// per-frame messages never run in this stub, unlike Unity.
        /// </summary>
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo method)) return method;
            for (Type current = type; method == null && current != null && current != typeof(Behaviour); current = current.BaseType)
                method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, message)] = method;
        }

        internal static void Send(Behaviour behaviour, string message)
        {
            MethodInfo method = Find(behaviour.GetType(), message);
            if (method == null) return;
            // An exception thrown by a message reaches whichever call triggered it, such as
            // SetActive, AddComponent, enabled, Instantiate or Destroy, unlike Unity, which logs
            // it and carries on.
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); }
        }

        /// <summary>Awake once, then OnEnable when enabled: for a component whose object is active.</summary>
        internal static void Start(Behaviour behaviour)
        {
            if (!behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && behaviour && behaviour.gameObject.m_activeState) Send(behaviour, "OnEnable");
        }

        internal static void Stop(Behaviour behaviour)
        {
            if (!behaviour.m_awoken) return;
            if (behaviour.enabled && behaviour.gameObject.m_activeState) Send(behaviour, "OnDisable");
            Send(behaviour, "OnDestroy");
        }

        /// <summary>Sends the messages for a change of activeInHierarchy, down the hierarchy.</summary>
        internal static void Refresh(GameObject gameObject)
        {
            bool active = gameObject.activeInHierarchy;
            if (active == gameObject.m_activeState) return;
            gameObject.m_activeState = active;
            foreach (Behaviour behaviour in gameObject.m_components.OfType<Behaviour>().ToArray())
            {
                if (!behaviour || gameObject.m_activeState != active) continue;
                if (active) Start(behaviour);
                else if (behaviour.m_awoken && behaviour.enabled) Send(behaviour, "OnDisable");
            }
            foreach (Transform child in gameObject.m_transform.m_children.ToArray()) Refresh(child.gameObject);
        }
    }

    /// <summary>
    /// Copies fields as the engine's serializer does: [NonSerialized], readonly and delegate fields
    /// keep the new object's own value; Object references inside the copied hierarchy point at the
    /// copies; [Serializable] classes, structs, arrays and lists are copied deeply; other classes are
    /// not copied.
    /// </summary>
    internal static class Cloning
    {
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            copy.name = original.name + "(Clone)";
            GameObject.s_roots.Add(copy);
            if (parent is null) Lifecycle.Refresh(copy);
            else copy.transform.SetParent(parent, false);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = original.name, m_activeSelf = original.m_activeSelf };
            map[original] = copy;
            foreach (Component component in original.m_components)
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[component] = clone;
                if (component == original.m_transform) copy.m_transform = (Transform)clone;
            }
            foreach (Transform child in original.m_transform.m_children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.m_transform.m_parent = copy.m_transform;
                copy.m_transform.m_children.Add(childCopy.m_transform);
            }
            return copy;
        }

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            // Private fields are copied here even without SerializeField, unlike Unity, which
            // copies only public fields and fields marked SerializeField and leaves other private
            // fields at the new object's initial values.
            for (Type type = source.GetType(); type != null && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false) && TryCopy(field.GetValue(source), map, out object value))
                        field.SetValue(target, value);
        }

        private static bool TryCopy(object value, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            switch (value)
            {
                case null: case string: return true;
                case Object reference: copy = map.TryGetValue(reference, out Object mapped) ? mapped : reference; return true;
                case Delegate: return false;
                case Array array:
                    var items = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) if (TryCopy(array.GetValue(i), map, out object item)) items.SetValue(item, i);
                    copy = items;
                    return true;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return true;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(TryCopy(item, map, out object element) ? element : null);
                copy = list;
                return true;
            }
            if (!type.IsValueType && !type.IsDefined(typeof(SerializableAttribute), false)) return false;
            copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
            CopyFields(value, copy, map);
            return true;
        }
    }
}
