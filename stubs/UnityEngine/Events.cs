// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with listeners invoked in add order.
using System;
using System.Collections.Generic;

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

        protected void AddDelegate(Delegate listener)
        {
            if (listener != null) m_Listeners.Add(listener);
        }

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

        // Listener count (runtime listeners; the stand-in has no persistent ones).
        internal int ListenerCount => m_Listeners.Count;

        protected Delegate[] Snapshot() => m_Listeners.ToArray();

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

        public void Invoke()
        {
            foreach (Delegate d in Snapshot())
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
            foreach (Delegate d in Snapshot())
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
            foreach (Delegate d in Snapshot())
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
            foreach (Delegate d in Snapshot())
            {
                try { ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2); }
                catch (Exception e) { Report(e); }
            }
        }
    }
}
