// Stand-in for FishNet (the network library): SyncVar<T>, a value a NetworkBehaviour synchronises to its
// observers. One process: setting Value raises OnChange once for the server side (asServer true) when the
// behaviour is server-initialized, and once for the local client (asServer false) when it is
// client-initialized (host mode: both, server first); on an unspawned behaviour once with asServer false.
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Transporting;

namespace FishNet.Object.Synchronizing
{
    public enum WritePermission : byte
    {
        ServerOnly = 0,
        ClientUnsynchronized = 1,
    }

    public enum ReadPermission : byte
    {
        Observers = 0,
        OwnerOnly = 1,
        ExcludeOwner = 2,
    }

    public struct SyncTypeSettings
    {
        public WritePermission WritePermission;
        public ReadPermission ReadPermission;
        public float SendRate;
        public Channel Channel;

        public SyncTypeSettings(float sendRate)
        {
            WritePermission = WritePermission.ServerOnly;
            ReadPermission = ReadPermission.Observers;
            SendRate = sendRate;
            Channel = Channel.Reliable;
        }

        public SyncTypeSettings(WritePermission writePermission, ReadPermission readPermission = ReadPermission.Observers,
            float sendRate = 0.1f, Channel channel = Channel.Reliable)
        {
            WritePermission = writePermission;
            ReadPermission = readPermission;
            SendRate = sendRate;
            Channel = channel;
        }

        public SyncTypeSettings(ReadPermission readPermission)
            : this(WritePermission.ServerOnly, readPermission)
        {
        }
    }

    /// <summary>Common part of the synchronised types: the behaviour they belong to and which sides see changes.</summary>
    public abstract class SyncBase
    {
        public SyncTypeSettings Settings;

        protected SyncBase()
        {
            Settings = new SyncTypeSettings(WritePermission.ServerOnly);
        }

        protected SyncBase(SyncTypeSettings settings)
        {
            Settings = settings;
        }

        public NetworkBehaviour NetworkBehaviour { get; private set; }

        internal void Bind(NetworkBehaviour behaviour) => NetworkBehaviour = behaviour;

        /// <summary>The sides a change is reported to, in order (true = server).</summary>
        protected IEnumerable<bool> ChangeSides()
        {
            NetworkBehaviour behaviour = NetworkBehaviour;
            bool server = behaviour != null && behaviour.IsServerInitialized;
            bool client = behaviour != null && behaviour.IsClientInitialized;
            if (server)
                yield return true;
            if (client || !server)
                yield return false;
        }

        protected static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
            }
        }
    }

    public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);

        T m_Value;

        public event OnChanged OnChange;

        public SyncVar()
        {
        }

        public SyncVar(T initialValue)
        {
            m_Value = initialValue;
        }

        public SyncVar(SyncTypeSettings settings) : base(settings)
        {
        }

        public SyncVar(T initialValue, SyncTypeSettings settings) : base(settings)
        {
            m_Value = initialValue;
        }

        public T Value
        {
            get => m_Value;
            set => SetValue(value);
        }

        public void Dirty()
        {
        }

        void SetValue(T next)
        {
            T previous = m_Value;
            if (EqualityComparer<T>.Default.Equals(previous, next))
                return;
            m_Value = next;
            OnChanged handler = OnChange;
            if (handler == null)
                return;
            foreach (bool asServer in ChangeSides())
            {
                foreach (Delegate d in handler.GetInvocationList())
                    Guard(() => ((OnChanged)d)(previous, next, asServer));
            }
        }

        public override string ToString() => m_Value?.ToString() ?? "null";
    }
}
