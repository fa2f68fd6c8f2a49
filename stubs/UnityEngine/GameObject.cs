// Stand-in for UnityEngine.GameObject: a node of the hierarchy holding components; SetActive propagation,
// AddComponent with Awake/OnEnable at once, RequireComponent, the RectTransform swap for UI components, GameObject.Find.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Put on a component type (UI: Graphic, Selectable, Canvas, CanvasScaler, LayoutElement...) whose GameObject must
    // carry a RectTransform: AddComponent of such a type (or a subclass) turns the Transform into a RectTransform.
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class RectTransformOwnerAttribute : Attribute
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_IsTemplate;
        internal int m_SceneHandle;
        Transform m_Transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_IsTemplate = Engine.s_CreatingTemplate;
            m_SceneHandle = SceneRegistry.ActiveHandle;
            Engine.RegisterGameObject(this);
            m_Transform = (Transform)CreateComponentInstance(typeof(Transform));
            m_Components.Add(m_Transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null) return;
            foreach (Type t in components)
            {
                if (t == null) continue;
                AddComponent(t);
            }
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        /// <summary>
        /// Any number is kept here; Unity accepts only 0 to 31 and logs an error for other values.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is stored here; Unity throws when the tag is not defined in the project's tag
        /// list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false; Unity also
        /// reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public Scene scene => new Scene(m_SceneHandle);

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || m_IsTemplate) return false;
                if (!m_ActiveSelf) return false;
                Transform p = m_Transform != null ? m_Transform.m_Parent : null;
                return ReferenceEquals(p, null) || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed) return;
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.PropagateActivation(this, now);
        }

        // ---- components ----
        internal Component CreateComponentInstance(Type type)
        {
            GameObject previous = Engine.s_ConstructingOwner;
            Engine.s_ConstructingOwner = this;
            try
            {
                Component c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = this;
                return c;
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            finally
            {
                Engine.s_ConstructingOwner = previous;
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (m_Destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType.FullName);
                return null;
            }
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform))
            {
                EnsureRectTransform();
                return m_Transform;
            }
            if (componentType.IsDefined(typeof(RectTransformOwnerAttribute), true)) EnsureRectTransform();

            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (needed == null || needed == componentType) continue;
                    if (GetComponent(needed) == null && !needed.IsAbstract) AddComponent(needed);
                }
            }

            Component c = CreateComponentInstance(componentType);
            AttachComponent(c);
            return c;
        }

        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is Behaviour b)
            {
                Engine.RegisterBehaviour(b);
                if (Engine.s_ActivationSuspended == 0 && activeInHierarchy) b.RefreshState();
            }
        }

        internal void EnsureRectTransform()
        {
            if (m_Transform is RectTransform) return;
            Transform old = m_Transform;
            RectTransform rt = (RectTransform)CreateComponentInstance(typeof(RectTransform));
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform child in old.m_Children) child.m_Parent = rt;
            if (!ReferenceEquals(old.m_Parent, null))
            {
                int index = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[index] = rt;
            }
            old.m_Children.Clear();
            old.m_Parent = null;
            old.m_Destroyed = true;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
        }

        internal void RemoveComponent(Component c)
        {
            m_Components.Remove(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            CollectOwn(typeof(T), list);
            return list.ToArray();
        }

        internal void CollectOwn<T>(Type type, List<T> list)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add((T)(object)c);
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)FindInChildren(this, typeof(T), includeInactive);

        static Component FindInChildren(GameObject go, Type type, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return null;
            Component own = go.GetComponent(type);
            if (own != null) return own;
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                Component found = FindInChildren(child.gameObject, type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(this, typeof(T), includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(this, typeof(T), includeInactive, results);
        }

        internal static void CollectInChildren<T>(GameObject go, Type type, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            go.CollectOwn(type, list);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) CollectInChildren(child.gameObject, type, includeInactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Transform t = m_Transform;
            while (!ReferenceEquals(t, null))
            {
                GameObject go = t.gameObject;
                if (includeInactive || go.activeInHierarchy)
                {
                    Component c = go.GetComponent(typeof(T));
                    if (c != null) return (T)(object)c;
                }
                t = t.m_Parent;
            }
            return default;
        }

        // ---- scenes ----
        internal void MoveToScene(int handle)
        {
            m_SceneHandle = handle;
            foreach (Transform child in m_Transform.m_Children) child.gameObject.MoveToScene(handle);
        }

        // ---- find ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            string[] parts = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            foreach (GameObject go in Engine.AllGameObjects())
            {
                if (!go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                Transform t = go.m_Transform;
                bool match = true;
                for (int i = parts.Length - 2; i >= 0; i--)
                {
                    t = t.m_Parent;
                    if (ReferenceEquals(t, null) || t.gameObject.name != parts[i]) { match = false; break; }
                }
                if (!match) continue;
                if (rooted && !ReferenceEquals(t.m_Parent, null)) continue;
                return go;
            }
            return null;
        }
    }
}
