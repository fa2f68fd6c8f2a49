// Stand-in for Unity's Object.Instantiate: a deep copy of a GameObject hierarchy with its components' serialized
// fields (references inside the copied hierarchy point at the copy), or a field copy of a ScriptableObject/asset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly HashSet<Type> s_EngineTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject),
            typeof(Transform), typeof(RectTransform), typeof(GameObject),
        };

        static readonly Assembly s_StubAssembly = typeof(Cloner).Assembly;
        static readonly object s_Skip = new object();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneGameObject(go, parent, worldPositionStays, pose);
                case Component c:
                    {
                        GameObject clone = CloneGameObject(c.gameObject, parent, worldPositionStays, pose, out Dictionary<Object, Object> map);
                        return map.TryGetValue(c, out Object mapped) ? mapped : clone.GetComponent(c.GetType());
                    }
                case ScriptableObject so:
                    {
                        ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                        CopyFields(so, copy, new Dictionary<Object, Object>());
                        copy.name = so.name + "(Clone)";
                        copy.RunCreatedMessages();
                        return copy;
                    }
                default:
                    {
                        Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                        CopyFields(original, copy, new Dictionary<Object, Object>());
                        copy.name = original.name + "(Clone)";
                        return copy;
                    }
            }
        }

        static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose)
            => CloneGameObject(original, parent, worldPositionStays, pose, out _);

        static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            List<(Component from, Component to)> pairs = new List<(Component, Component)>();
            GameObject clone;
            bool wasTemplate = Engine.s_CreatingTemplate;
            Engine.s_CreatingTemplate = false;
            Engine.s_ActivationSuspended++;
            try
            {
                clone = CloneTree(original, map, pairs);
                clone.name = original.name + "(Clone)";
                foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);

                Transform t = clone.transform;
                if (pose.HasValue)
                {
                    if (parent != null) t.SetParent(parent, false);
                    t.position = pose.Value.position;
                    t.rotation = pose.Value.rotation;
                }
                else if (parent != null)
                {
                    if (worldPositionStays)
                    {
                        t.m_LocalPosition = original.transform.position;
                        t.m_LocalRotation = original.transform.rotation;
                        t.SetParent(parent, true);
                    }
                    else
                    {
                        t.SetParent(parent, false);
                    }
                }
                if (parent == null) clone.MoveToScene(SceneManagement.SceneRegistry.ActiveHandle);
            }
            finally
            {
                Engine.s_ActivationSuspended--;
                Engine.s_CreatingTemplate = wasTemplate;
            }
            Engine.ActivateBuilt(new[] { clone }, false);
            return clone;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject clone = new GameObject(original.name);
            clone.m_ActiveSelf = original.m_ActiveSelf;
            clone.layer = original.layer;
            clone.tag = original.tag;
            clone.hideFlags = original.hideFlags;
            map[original] = clone;

            Transform ot = original.transform;
            if (ot is RectTransform) clone.EnsureRectTransform();
            Transform ct = clone.transform;
            ct.m_LocalPosition = ot.m_LocalPosition;
            ct.m_LocalRotation = ot.m_LocalRotation;
            ct.m_LocalScale = ot.m_LocalScale;
            map[ot] = ct;
            if (ot is RectTransform) pairs.Add((ot, ct));

            foreach (Component c in original.m_Components.ToArray())
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = clone.CreateComponentInstance(c.GetType());
                if (c is Behaviour ob && copy is Behaviour cb) cb.m_Enabled = ob.m_Enabled;
                clone.AttachComponent(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }

            foreach (Transform child in ot.m_Children.ToArray())
            {
                GameObject childClone = CloneTree(child.gameObject, map, pairs);
                childClone.transform.m_Parent = ct;
                ct.m_Children.Add(childClone.transform);
            }
            return clone;
        }

        // Copies what Unity serializes: public and [SerializeField] fields of game types; all fields of the stand-ins'
        // own types (their state stands for the serialized data). Engine bookkeeping fields are left alone.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (s_EngineTypes.Contains(t)) continue;
                bool stubType = t.Assembly == s_StubAssembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !stubType) continue;
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!stubType && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    object value = CloneValue(f.GetValue(from), f.FieldType, map, stubType, 0);
                    if (ReferenceEquals(value, s_Skip)) continue;
                    f.SetValue(to, value);
                }
            }
        }

        static object CloneValue(object value, Type declared, Dictionary<Object, Object> map, bool stubType, int depth)
        {
            if (depth > 12) return s_Skip;
            if (typeof(Delegate).IsAssignableFrom(declared)) return s_Skip;
            if (value == null) return null;
            Type type = value.GetType();
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal) return value;
            // Gives the copy a new, empty event of the same type, so persistent listeners set on
            // the original are not carried over. Unity instead copies a UnityEvent's serialized
            // persistent calls along with the other fields.
            if (value is UnityEventBase) return Activator.CreateInstance(type, true);
            // Any struct is returned as it stands. Object references inside it still point at the
            // original hierarchy, and its non-serialized fields come along too. Unity instead
            // copies only the serialized fields of a [Serializable] struct and remaps references
            // inside the cloned hierarchy.
            if (type.IsValueType) return value;
            if (value is Array array)
            {
                Type element = type.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object v = CloneValue(array.GetValue(i), element, map, stubType, depth + 1);
                    if (!ReferenceEquals(v, s_Skip)) copy.SetValue(v, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    object v = CloneValue(item, element, map, stubType, depth + 1);
                    copy.Add(ReferenceEquals(v, s_Skip) ? null : v);
                }
                return copy;
            }
            // System types (dictionaries, sets, tasks...) are not serialized: the copy keeps its own initial value.
            if ((type.Namespace ?? "").StartsWith("System", StringComparison.Ordinal)) return s_Skip;
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                // The copy takes the value's runtime type, so a derived instance held in a
                // base-typed field stays derived. Unity, without [SerializeReference], stores it
                // as the declared field type and drops the derived fields.
                object copy = Activator.CreateInstance(type, true);
                CopyPlainFields(value, copy, map, depth + 1);
                return copy;
            }
            // Not serialized by Unity: a stand-in keeps sharing the reference, a game type keeps its own default.
            return stubType ? value : s_Skip;
        }

        static void CopyPlainFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool stubType = t.Assembly == s_StubAssembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!stubType && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    object value = CloneValue(f.GetValue(from), f.FieldType, map, stubType, depth);
                    if (ReferenceEquals(value, s_Skip)) continue;
                    f.SetValue(to, value);
                }
            }
        }
    }
}
