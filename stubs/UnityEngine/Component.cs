// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: the component side of the hierarchy, the
// enabled flag with OnEnable/OnDisable, the lifecycle state used by the player loop, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public Component()
        {
            m_GameObject = Engine.s_ConstructingOwner;
        }

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject != null ? m_GameObject.transform : null;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set
            {
                if (m_GameObject != null) m_GameObject.name = value;
                else base.name = value;
            }
        }

        /// <summary>
        /// Of the public members of Unity's Component, this stub has only gameObject, transform,
        /// name and the component lookups; tag, CompareTag, SendMessage and BroadcastMessage are
        /// absent.
        /// </summary>
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);

        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal bool m_Awoken;
        internal bool m_EnableCalled;
        internal bool m_Started;
        internal int m_RegistrationOrder;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (Engine.s_ActivationSuspended == 0 && !m_Destroyed && m_GameObject != null) RefreshState();
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        // Brings Awake/OnEnable/OnDisable in line with the GameObject's activity and the enabled flag.
        internal void RefreshState()
        {
            if (m_Destroyed || m_GameObject == null || m_GameObject.m_Destroyed) return;
            bool goActive = m_GameObject.activeInHierarchy;
            if (goActive && !m_Awoken)
            {
                m_Awoken = true;
                OnAwakeMessage();
                if (m_Destroyed || m_GameObject.m_Destroyed) return;
                goActive = m_GameObject.activeInHierarchy;
            }
            bool want = goActive && m_Enabled;
            if (want && !m_EnableCalled)
            {
                m_EnableCalled = true;
                if (!m_Started) Engine.QueueStart(this);
                OnEnableMessage();
            }
            else if (!want && m_EnableCalled)
            {
                m_EnableCalled = false;
                OnDisableMessage();
            }
        }

        internal virtual void OnAwakeMessage()
        {
        }

        internal virtual void OnEnableMessage()
        {
        }

        internal virtual void OnDisableMessage()
        {
        }

        internal virtual void OnStartMessage()
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        internal override void OnAwakeMessage() => Engine.Messages.Call(this, "Awake");

        internal override void OnEnableMessage() => Engine.Messages.Call(this, "OnEnable");

        internal override void OnDisableMessage() => Engine.Messages.Call(this, "OnDisable");

        internal override void OnStartMessage()
        {
            object result = Engine.Messages.Call(this, "Start");
            if (result is IEnumerator routine && !m_Destroyed) StartCoroutine(routine);
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed) return null;
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            Engine.s_Coroutines.Add(co);
            co.Advance();
            return co;
        }

        /// <summary>
        /// Unity also has StartCoroutine(string) and StopCoroutine(string), which find a routine by
        /// its method name; this stub has only the IEnumerator and Coroutine forms.
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            foreach (Coroutine co in m_Coroutines.ToArray())
            {
                if (co.m_Root == routine) co.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Stop();
            m_Coroutines.Clear();
        }

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Engine.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
    }
}
