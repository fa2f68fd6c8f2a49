// Stand-in for FishNet (the network library): NetworkBehaviour, the base of networked game components, with
// FishNet's callbacks (OnStartNetwork, OnStartServer, OnOwnershipServer, OnSpawnServer, OnStartClient,
// OnOwnershipClient and the stop callbacks) and state properties. RPC methods are plain calls in this stand-in.
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        // Runtime state: not copied by Instantiate.
        [System.NonSerialized] NetworkObject m_NetworkObject;
        [System.NonSerialized] bool m_NetworkStarted;
        [System.NonSerialized] bool m_SyncTypesBound;

        public NetworkObject NetworkObject
        {
            get
            {
                if (m_NetworkObject == null && !ReferenceEquals(gameObject, null))
                    m_NetworkObject = GetComponentInParent<NetworkObject>(true);
                return m_NetworkObject;
            }
        }

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : NetworkObject.UnsetObjectId;

        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkConnection.Empty;

        public int OwnerId => Owner.ClientId;

        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;

        public bool HasAuthority => IsOwner;

        public NetworkConnection LocalConnection
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null ? manager.ClientManager.Connection : NetworkConnection.Empty;
            }
        }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null ? networkObject.ResolveManager() : InstanceFinder.NetworkManager;
            }
        }

        public ServerManager ServerManager => NetworkManager?.ServerManager;

        public ClientManager ClientManager => NetworkManager?.ClientManager;

        public TimeManager TimeManager => NetworkManager?.TimeManager;

        public FishNet.Managing.Scened.SceneManager SceneManager => NetworkManager?.SceneManager;

        public bool IsServerStarted => NetworkManager?.IsServerStarted ?? false;

        public bool IsClientStarted => NetworkManager?.IsClientStarted ?? false;

        public bool IsHostStarted => IsServerStarted && IsClientStarted;

        public bool IsServerOnlyStarted => IsServerStarted && !IsClientStarted;

        public bool IsClientOnlyStarted => !IsServerStarted && IsClientStarted;

        public bool IsOffline => !IsServerStarted && !IsClientStarted;

        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;

        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;

        // ---- callbacks ----

        /// <summary>Once per spawn, before OnStartServer / OnStartClient.</summary>
        public virtual void OnStartNetwork() { }

        public virtual void OnStartServer() { }

        /// <summary>On the server after OnStartServer, and when ownership changes.</summary>
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }

        /// <summary>On the server for each connection the object spawns for.</summary>
        public virtual void OnSpawnServer(NetworkConnection connection) { }

        public virtual void OnStartClient() { }

        /// <summary>On the local client after OnStartClient, and when ownership changes.</summary>
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }

        public virtual void OnStopClient() { }

        public virtual void OnStopServer() { }

        /// <summary>Once per despawn, after OnStopClient / OnStopServer.</summary>
        public virtual void OnStopNetwork() { }

        // ---- server helpers ----

        public void GiveOwnership(NetworkConnection newOwner) => NetworkObject?.GiveOwnership(newOwner);

        public void RemoveOwnership() => NetworkObject?.RemoveOwnership();

        /// <summary>Despawns this behaviour's NetworkObject.</summary>
        public void Despawn()
        {
            NetworkObject networkObject = NetworkObject;
            if (networkObject != null)
                networkObject.Despawn();
        }

        public void Despawn(NetworkObject networkObject)
        {
            if (networkObject != null)
                networkObject.Despawn();
        }

        public void Despawn(GameObject target)
        {
            if (target != null)
                ServerManager?.Despawn(target);
        }

        public void Spawn(NetworkObject networkObject, NetworkConnection ownerConnection = null)
        {
            ServerManager?.Spawn(networkObject, ownerConnection);
        }

        public void Spawn(GameObject target, NetworkConnection ownerConnection = null)
        {
            ServerManager?.Spawn(target, ownerConnection);
        }

        // ---- internal ----

        internal void SetNetworkObject(NetworkObject networkObject) => m_NetworkObject = networkObject;

        internal void InvokeStartNetwork()
        {
            if (m_NetworkStarted)
                return;
            m_NetworkStarted = true;
            // An exception from OnStartNetwork is caught and logged in this stub, so the caller
            // goes on to the next behaviour and callback; FishNet does not catch exceptions thrown
            // by its callbacks.
            try
            {
                OnStartNetwork();
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        internal void InvokeStopNetwork()
        {
            if (!m_NetworkStarted)
                return;
            m_NetworkStarted = false;
            try
            {
                OnStopNetwork();
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>Finds the SyncVar/SyncList fields of this behaviour so their change callbacks know the side.</summary>
        internal void BindSyncTypes()
        {
            if (m_SyncTypesBound)
                return;
            m_SyncTypesBound = true;
            // SyncTypes are found here by reflection when the object spawns, whereas FishNet sets
            // them up through generated code. A SyncBase field that is still null when this runs
            // stays unbound. m_SyncTypesBound is never reset, so a behaviour that spawns again is
            // not scanned again.
            for (System.Type type = GetType(); type != null && type != typeof(NetworkBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(SyncBase).IsAssignableFrom(field.FieldType))
                        continue;
                    if (field.GetValue(this) is SyncBase syncType)
                        syncType.Bind(this);
                }
            }
        }
    }
}
