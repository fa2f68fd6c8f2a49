// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with listeners invoked in add order, after the
// persistent calls a scene view gives it (a method on a component; a dynamic one gets the event's argument).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_Listeners = new List<Delegate>();
        internal readonly List<(Object target, MethodInfo method)> m_PersistentCalls = new List<(Object, MethodInfo)>();

        protected void AddDelegate(Delegate listener)
        {
            if (listener != null) m_Listeners.Add(listener);
        }

        /// <summary>
        /// Only the last added match is removed here; Unity removes every runtime listener with the
        /// same target and method, so a delegate added twice is still registered once in this stub.
        /// </summary>
        protected void RemoveDelegate(Delegate listener)
        {
            if (listener == null) return;
            for (int i = m_Listeners.Count - 1; i >= 0; i--)
            {
                if (m_Listeners[i].Equals(listener))
                {
                    m_Listeners.RemoveAt(i);
                    return;
                }
            }
        }

        public void RemoveAllListeners() => m_Listeners.Clear();

        // Listener count (runtime listeners only).
        internal int ListenerCount => m_Listeners.Count;

        // Runs the persistent calls (first, as Unity does) and gives the runtime listeners to run after them.
        protected Delegate[] RunPersistentCalls(params object[] args)
        {
            foreach ((Object target, MethodInfo method) in m_PersistentCalls.ToArray())
            {
                try { method.Invoke(target, method.GetParameters().Length == 0 ? null : args); }
                catch (TargetInvocationException e) { Report(e.InnerException); }
            }
            return m_Listeners.ToArray();
        }

        protected static void Report(Exception e) => Debug.LogException(e);
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent()
        {
        }

        public void AddListener(UnityAction call) => AddDelegate(call);

        public void RemoveListener(UnityAction call) => RemoveDelegate(call);

        /// <summary>
        /// In this stub each listener's exception is logged and the rest still run; Unity's Invoke
        /// does not catch, so a throwing listener stops the later ones and the exception reaches
        /// the caller.
        /// </summary>
        public void Invoke()
        {
            foreach (Delegate d in RunPersistentCalls())
            {
                try { ((UnityAction)d)(); }
                catch (Exception e) { Report(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent()
        {
        }

        public void AddListener(UnityAction<T0> call) => AddDelegate(call);

        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in RunPersistentCalls(arg0))
            {
                try { ((UnityAction<T0>)d)(arg0); }
                catch (Exception e) { Report(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public UnityEvent()
        {
        }

        public void AddListener(UnityAction<T0, T1> call) => AddDelegate(call);

        public void RemoveListener(UnityAction<T0, T1> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in RunPersistentCalls(arg0, arg1))
            {
                try { ((UnityAction<T0, T1>)d)(arg0, arg1); }
                catch (Exception e) { Report(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public UnityEvent()
        {
        }

        public void AddListener(UnityAction<T0, T1, T2> call) => AddDelegate(call);

        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (Delegate d in RunPersistentCalls(arg0, arg1, arg2))
            {
                try { ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2); }
                catch (Exception e) { Report(e); }
            }
        }
    }
}
