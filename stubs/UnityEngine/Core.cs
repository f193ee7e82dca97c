// Stand-in for UnityEngine's object model (namespace UnityEngine): Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform, SerializeField, RequireComponent.
// Plain working replacement written from the plugin's use; not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type required;
        /// <summary>
        /// This stub has a single-type constructor only, unlike Unity, which also accepts two or
        /// three required types in one attribute.
        /// </summary>
        public RequireComponent(Type requiredComponent) { required = requiredComponent; }
    }

    // Calls the engine's message methods (Awake, Start, Update, ...) by reflection, any visibility,
    // declared anywhere on the type chain.
    internal static class Messages
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (Cache)
            {
                Dictionary<string, MethodInfo> byName;
                if (!Cache.TryGetValue(type, out byName)) Cache[type] = byName = new Dictionary<string, MethodInfo>();
                MethodInfo m;
                if (byName.TryGetValue(name, out m)) return m;
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                byName[name] = m;
                return m;
            }
        }

        internal static void Send(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public class Object
    {
        private static readonly List<Object> s_Live = new List<Object>();
        private static int s_NextId;

        private string m_Name = "";
        private int m_InstanceID;
        internal bool m_Destroyed;

        public Object()
        {
            Register(this);
        }

        private static void Register(Object obj)
        {
            lock (s_Live)
            {
                obj.m_InstanceID = ++s_NextId;
                s_Live.Add(obj);
            }
        }

        internal static List<Object> LiveSnapshot()
        {
            lock (s_Live) { return new List<Object>(s_Live); }
        }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            lock (s_Live) { s_Live.Remove(this); }
        }

        internal Object CloneRaw()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_Destroyed = false;
            Register(copy);
            return copy;
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return m_Name; }
        internal virtual void SetName(string value) { m_Name = value; }

        private static bool IsNull(Object o) { return (object)o == null || o.m_Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if ((object)o == null && other != null) return false;
            return this == o;
        }

        public override int GetHashCode() { return m_InstanceID; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // ---- Instantiate ----

        // Copies a component's whole game object (or a game object) with its children; the copy goes under parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)CloneObject(original, parent); }

        private static Object CloneObject(Object original, Transform parent)
        {
            GameObject go = original as GameObject;
            Component comp = original as Component;
            if (IsNull(original) || (go == null && comp == null)) throw new ArgumentException("Instantiate: not a live game object or component.");

            GameObject source = go ?? comp.gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(new RefEq());
            GameObject clone = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is Component) RemapFields((Component)pair.Value, map);
            }
            if (parent != null) clone.transform.SetParent(parent, false);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                // Awake is sent to every copied MonoBehaviour here, even on inactive objects, and
                // OnEnable is never sent, unlike Unity, which waits for activation before Awake
                // and follows it with OnEnable.
                if (pair.Value is MonoBehaviour) Messages.Send(pair.Value, "Awake");
            }
            return go != null ? (Object)clone : map[comp];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            // Each copied object keeps its source's name in this stub, unlike Unity, which appends
            // "(Clone)" to the name of the instantiated root.
            GameObject copy = new GameObject(source.name, false);
            copy.CopySettingsFrom(source);
            map[source] = copy;
            foreach (Component c in source.ComponentList)
            {
                // The copy is a memberwise clone, so every field is carried over in this stub,
                // including non-serialized ones, unlike Unity, which copies only serialized data
                // into the new instance.
                Component cc = (Component)c.CloneRaw();
                cc.m_GameObject = copy;
                Transform t = cc as Transform;
                if (t != null) t.ResetHierarchy();
                if (cc is MonoBehaviour) ((MonoBehaviour)cc).m_Started = false;
                copy.AttachRaw(cc);
                map[c] = cc;
            }
            Transform src = source.transform;
            for (int i = 0; i < src.childCount; i++)
            {
                GameObject child = CloneTree(src.GetChild(i).gameObject, map);
                child.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        // References into the copied hierarchy are pointed at the copies; events and arrays/lists of objects are copied.
        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(Transform)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v == null) continue;
                    Object o = v as Object;
                    Object mapped;
                    if ((object)o != null)
                    {
                        if (map.TryGetValue(o, out mapped)) f.SetValue(c, mapped);
                    }
                    else if (v is UnityEventBase)
                    {
                        f.SetValue(c, ((UnityEventBase)v).Copy());
                    }
                    else if (v is Array && typeof(Object).IsAssignableFrom(v.GetType().GetElementType()) && ((Array)v).Rank == 1)
                    {
                        Array arr = (Array)((Array)v).Clone();
                        for (int i = 0; i < arr.Length; i++)
                        {
                            Object e = arr.GetValue(i) as Object;
                            if ((object)e != null && map.TryGetValue(e, out mapped)) arr.SetValue(mapped, i);
                        }
                        f.SetValue(c, arr);
                    }
                    else if (v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                        && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        IList list = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object item in (IList)v)
                        {
                            Object e = item as Object;
                            list.Add((object)e != null && map.TryGetValue(e, out mapped) ? mapped : item);
                        }
                        f.SetValue(c, list);
                    }
                }
            }
        }

        private sealed class RefEq : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        // ---- Destroy ----

        public static void Destroy(Object obj) { DestroyInternal(obj); }
        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub, unlike Unity, which keeps the target object
        /// alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction takes effect at once in this stub, with OnDestroy sent and the object
        /// reading as null right away, unlike Unity's Destroy, which waits until the end of the
        /// current frame.
        /// </summary>
        private static void DestroyInternal(Object obj)
        {
            if (IsNull(obj)) return;
            GameObject go = obj as GameObject;
            if (go != null) { go.DestroyTree(true); return; }
            Component c = obj as Component;
            if (c != null)
            {
                if (c is Transform) { Debug.LogError("Destroy: a transform goes only with its game object (" + c.name + ")"); return; }
                if (c.m_GameObject != null) c.m_GameObject.ComponentList.Remove(c);
                if (c is MonoBehaviour) Messages.Send(c, "OnDestroy");
                c.MarkDestroyed();
                return;
            }
            obj.MarkDestroyed();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();
        private Transform m_Transform;
        private bool m_ActiveSelf = true;
        private string m_GoName;

        public GameObject(string name) : this(name, true) { }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            if (components == null) return;
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool withTransform)
        {
            m_GoName = name;
            if (withTransform)
            {
                m_Transform = new Transform();
                m_Transform.m_GameObject = this;
                m_Components.Add(m_Transform);
            }
        }

        internal List<Component> ComponentList { get { return m_Components; } }

        internal override string GetName() { return m_GoName; }
        internal override void SetName(string value) { m_GoName = value; }

        public Transform transform { get { return m_Transform; } }
        public int layer { get; set; }
        /// <summary>
        /// The tag starts out null in this stub, unlike Unity, where every game object's tag
        /// defaults to "Untagged".
        /// </summary>
        public string tag { get; set; }
        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform p = m_Transform != null ? m_Transform.parent : null;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// SetActive only sets the flag in this stub; Unity also sends OnEnable or OnDisable to the
        /// affected behaviours.
        /// </summary>
        public void SetActive(bool value) { m_ActiveSelf = value; }

        public bool CompareTag(string tag) { return this.tag == tag; }

        internal void CopySettingsFrom(GameObject source)
        {
            m_ActiveSelf = source.m_ActiveSelf;
            layer = source.layer;
            tag = source.tag;
        }

        internal void AttachRaw(Component c)
        {
            if (c is Transform)
            {
                m_Transform = (Transform)c;
                m_Components.Insert(0, c);
            }
            else
            {
                m_Components.Add(c);
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // Creates the component (public or non-public parameterless ctor), attaches it and calls its Awake().
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: not a concrete Component type: " + componentType);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) ReplaceTransform(new RectTransform());
                return componentType.IsInstanceOfType(m_Transform) ? m_Transform : null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.required) == null) AddComponent(req.required);
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            // Awake runs here even when the game object is inactive, and OnEnable never follows,
            // unlike Unity, which defers Awake on inactive objects and calls OnEnable after Awake
            // on active ones.
            Messages.Send(c, "Awake");
            return c;
        }

        private void ReplaceTransform(Transform t)
        {
            Transform old = m_Transform;
            t.m_GameObject = this;
            t.TakeOver(old);
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T) return (T)(object)c;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, found);
            T[] result = new T[found.Count];
            for (int i = 0; i < found.Count; i++) result[i] = (T)(object)found[i];
            return result;
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> result)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) result.Add(c);
            for (int i = 0; i < m_Transform.childCount; i++) m_Transform.GetChild(i).gameObject.CollectInChildren(type, includeInactive, result);
        }

        /// <summary>
        /// Only an exact name match is found here, unlike Unity, whose GameObject.Find also treats
        /// a name containing '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (Object o in LiveSnapshot())
            {
                GameObject go = o as GameObject;
                if (go != null && go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        internal void DestroyTree(bool detach)
        {
            if (detach && m_Transform.parent != null) m_Transform.SetParent(null, false);
            for (int i = m_Transform.childCount - 1; i >= 0; i--) m_Transform.GetChild(i).gameObject.DestroyTree(false);
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour) Messages.Send(c, "OnDestroy");
                c.MarkDestroyed();
            }
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject != null ? m_GameObject.transform : null; } }

        internal override string GetName() { return m_GameObject != null ? m_GameObject.name : base.GetName(); }
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

        public bool CompareTag(string tag) { return m_GameObject != null && m_GameObject.CompareTag(tag); }

        public T GetComponent<T>() { return m_GameObject != null ? m_GameObject.GetComponent<T>() : default(T); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject != null ? m_GameObject.GetComponentsInChildren<T>(includeInactive) : new T[0]; }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isActiveAndEnabled { get { return m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
    }

    public class Transform : Component
    {
        private Transform m_Parent;
        private List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        internal void ResetHierarchy()
        {
            m_Parent = null;
            m_Children = new List<Transform>();
        }

        // Takes the place of another transform on the same game object (a RectTransform replacing a Transform).
        internal void TakeOver(Transform old)
        {
            m_LocalPosition = old.m_LocalPosition;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            m_Parent = old.m_Parent;
            m_Children = old.m_Children;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            foreach (Transform c in m_Children) c.m_Parent = this;
            old.ResetHierarchy();
        }

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public int childCount { get { return m_Children.Count; } }

        public Transform GetChild(int index) { return m_Children[index]; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (Transform p = parent; p != null; p = p.m_Parent)
            {
                if (ReferenceEquals(p, this)) return; // would make a cycle
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null) parent.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 lossyScale { get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); } }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LocalRotation * Vector3.Scale(m_LocalScale, position) + m_LocalPosition;
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition);
            return new Vector3(Div(p.x, m_LocalScale.x), Div(p.y, m_LocalScale.y), Div(p.z, m_LocalScale.z));
        }

        private static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);

        internal RectTransform() { }

        public Vector2 anchorMin { get { return m_AnchorMin; } set { m_AnchorMin = value; } }
        public Vector2 anchorMax { get { return m_AnchorMax; } set { m_AnchorMax = value; } }
        public Vector2 pivot { get { return m_Pivot; } set { m_Pivot = value; } }
        public Vector2 anchoredPosition { get { return m_AnchoredPosition; } set { m_AnchoredPosition = value; } }
        public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; } }

        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                m_SizeDelta -= change;
                m_AnchoredPosition += Vector2.Scale(change, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                m_SizeDelta += change;
                m_AnchoredPosition += Vector2.Scale(change, m_Pivot);
            }
        }

        // Local rectangle around the pivot. A root canvas spans the screen; otherwise the size follows
        // the parent's rect through the anchors plus sizeDelta.
        public Rect rect
        {
            get
            {
                Vector2 size;
                RectTransform p = parent as RectTransform;
                if (p == null && gameObject != null && gameObject.GetComponent<Canvas>() != null)
                {
                    size = new Vector2(Screen.width, Screen.height);
                }
                else
                {
                    Vector2 ps = p != null ? p.rect.size : Vector2.zero;
                    size = new Vector2(ps.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, ps.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
