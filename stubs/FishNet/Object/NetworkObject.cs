// Stand-in for FishNet (the network library): NetworkObject, the component that makes a GameObject a networked
// object. Spawning (server) sets IsSpawned/ObjectId/Owner and runs its NetworkBehaviours' callbacks for the
// server and, in host mode, for the local client; despawning runs the stop callbacks.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        internal const int UnsetObjectId = -1;

        [SerializeField]
        private bool _isGlobal;

        // Runtime state: not copied by Instantiate (a clone of a spawned object starts unspawned).
        [NonSerialized] NetworkBehaviour[] m_Behaviours;
        [NonSerialized] NetworkConnection m_Owner;
        [NonSerialized] bool m_ServerInitialized;
        [NonSerialized] bool m_ClientInitialized;
        [NonSerialized] bool m_Despawning;
        [NonSerialized] bool m_IsSpawned;
        [NonSerialized] int m_ObjectId = UnsetObjectId;
        [NonSerialized] NetworkManager m_NetworkManager;
        [NonSerialized] bool m_IsSceneObject;

        public bool IsSpawned { get => m_IsSpawned; private set => m_IsSpawned = value; }

        public int ObjectId { get => m_ObjectId; private set => m_ObjectId = value; }

        public NetworkConnection Owner => m_Owner ?? NetworkConnection.Empty;

        public int OwnerId => Owner.ClientId;

        public NetworkManager NetworkManager { get => m_NetworkManager; private set => m_NetworkManager = value; }

        public bool IsGlobal => _isGlobal;

        /// <summary>True when this object came with a scene (spawned by the server when the scene loads).</summary>
        public bool IsSceneObject { get => m_IsSceneObject; internal set => m_IsSceneObject = value; }

        public bool IsServerInitialized => m_ServerInitialized;

        public bool IsClientInitialized => m_ClientInitialized;

        public bool IsServerStarted => ResolveManager()?.IsServerStarted ?? false;

        public bool IsClientStarted => ResolveManager()?.IsClientStarted ?? false;

        public bool IsHostStarted => IsServerStarted && IsClientStarted;

        public bool IsOffline => !IsServerStarted && !IsClientStarted;

        /// <summary>True on the local client when it owns this object (FishNet: only once client-initialized).</summary>
        public bool IsOwner => m_ClientInitialized && Owner.IsLocalClient;

        public bool HasAuthority => IsOwner;

        public NetworkConnection LocalConnection
        {
            get
            {
                NetworkManager manager = ResolveManager();
                return manager != null ? manager.ClientManager.Connection : NetworkConnection.Empty;
            }
        }

        public NetworkBehaviour[] NetworkBehaviours
        {
            get
            {
                if (m_Behaviours == null)
                    CollectBehaviours();
                return m_Behaviours;
            }
        }

        /// <summary>Global objects live in the DontDestroyOnLoad scene once spawned and survive scene loads.</summary>
        public void SetIsGlobal(bool value)
        {
            _isGlobal = value;
            if (value && IsSpawned)
                DontDestroyOnLoad(gameObject);
        }

        public void GiveOwnership(NetworkConnection newOwner)
        {
            if (!IsSpawned || NetworkManager == null || !NetworkManager.IsServerStarted)
            {
                Debug.LogWarning("[FishNet] Ownership can only be given by the server on a spawned object.");
                return;
            }
            ChangeOwner(newOwner);
        }

        public void RemoveOwnership() => GiveOwnership(null);

        public void Despawn()
        {
            NetworkManager manager = ResolveManager();
            if (manager != null)
                manager.ServerManager.Despawn(this);
        }

        internal NetworkManager ResolveManager() => NetworkManager != null ? NetworkManager : InstanceFinder.NetworkManager;

        void CollectBehaviours()
        {
            List<NetworkBehaviour> own = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour == null)
                    continue;
                NetworkObject nearest = behaviour.GetComponentInParent<NetworkObject>(true);
                if (nearest == this)
                {
                    behaviour.SetNetworkObject(this);
                    own.Add(behaviour);
                }
            }
            m_Behaviours = own.ToArray();
        }

        List<NetworkObject> NestedObjects()
        {
            List<NetworkObject> nested = new List<NetworkObject>();
            foreach (NetworkObject child in GetComponentsInChildren<NetworkObject>(true))
            {
                if (child == this || child == null)
                    continue;
                Transform parent = child.transform.parent;
                NetworkObject nearest = parent != null ? parent.GetComponentInParent<NetworkObject>(true) : null;
                if (nearest == this)
                    nested.Add(child);
            }
            return nested;
        }

        // ---- server side ----

        internal void SpawnOnServer(NetworkManager manager, NetworkConnection owner, int objectId, IEnumerable<NetworkConnection> observers)
        {
            NetworkManager = manager;
            ObjectId = objectId;
            m_Owner = owner != null && owner.IsValid ? owner : NetworkConnection.Empty;
            CollectBehaviours();
            foreach (NetworkBehaviour behaviour in m_Behaviours)
                behaviour.BindSyncTypes();

            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
            if (_isGlobal)
                DontDestroyOnLoad(gameObject);

            IsSpawned = true;
            if (m_Owner.IsValid)
                m_Owner.AddObject(this);

            m_ServerInitialized = true;
            foreach (NetworkBehaviour behaviour in m_Behaviours)
                behaviour.InvokeStartNetwork();
            foreach (NetworkBehaviour behaviour in m_Behaviours)
                Guard(behaviour, b => b.OnStartServer());
            foreach (NetworkBehaviour behaviour in m_Behaviours)
                Guard(behaviour, b => b.OnOwnershipServer(NetworkConnection.Empty));
            foreach (NetworkConnection observer in observers)
                ObserverAdded(observer);
        }

        /// <summary>A connection starts observing this object (it spawns for that client).</summary>
        internal void ObserverAdded(NetworkConnection observer)
        {
            if (!IsSpawned || observer == null || !observer.IsActive)
                return;
            foreach (NetworkBehaviour behaviour in m_Behaviours)
                Guard(behaviour, b => b.OnSpawnServer(observer));
            if (observer.IsLocalClient)
                StartOnClient();
        }

        internal void SpawnNested(NetworkManager manager)
        {
            foreach (NetworkObject child in NestedObjects())
            {
                if (!child.IsSpawned)
                    manager.ServerManager.Spawn(child, Owner);
            }
        }

        internal void ChangeOwner(NetworkConnection newOwner)
        {
            NetworkConnection previous = Owner;
            NetworkConnection next = newOwner != null && newOwner.IsValid ? newOwner : NetworkConnection.Empty;
            if (ReferenceEquals(previous, next))
                return;
            if (previous.IsValid)
                previous.RemoveObject(this);
            m_Owner = next;
            if (next.IsValid)
                next.AddObject(this);
            foreach (NetworkBehaviour behaviour in NetworkBehaviours)
                Guard(behaviour, b => b.OnOwnershipServer(previous));
            if (m_ClientInitialized)
            {
                foreach (NetworkBehaviour behaviour in NetworkBehaviours)
                    Guard(behaviour, b => b.OnOwnershipClient(previous));
            }
        }

        /// <summary>Runs the stop callbacks and forgets the spawn; destroy or deactivate the object after.</summary>
        internal void DespawnOnServer(bool destroyOrDisable)
        {
            if (!IsSpawned || m_Despawning)
                return;
            m_Despawning = true;
            try
            {
                NetworkManager manager = NetworkManager;
                foreach (NetworkObject child in NestedObjects())
                {
                    if (child.IsSpawned)
                        child.DespawnOnServer(false);
                }

                StopOnClient();
                if (m_ServerInitialized)
                {
                    m_ServerInitialized = false;
                    foreach (NetworkBehaviour behaviour in m_Behaviours)
                        Guard(behaviour, b => b.OnStopServer());
                }
                foreach (NetworkBehaviour behaviour in m_Behaviours)
                    behaviour.InvokeStopNetwork();

                IsSpawned = false;
                if (m_Owner != null && m_Owner.IsValid)
                    m_Owner.RemoveObject(this);
                m_Owner = NetworkConnection.Empty;
                manager?.ServerManager.Objects.Forget(this);

                if (destroyOrDisable && this != null && gameObject != null)
                {
                    if (IsSceneObject)
                        gameObject.SetActive(false);
                    else
                        Destroy(gameObject);
                }
            }
            finally
            {
                m_Despawning = false;
            }
        }

        // ---- client side (the local client of this process) ----

        internal void StartOnClient()
        {
            if (!IsSpawned || m_ClientInitialized)
                return;
            m_ClientInitialized = true;
            foreach (NetworkBehaviour behaviour in m_Behaviours)
                behaviour.InvokeStartNetwork();
            foreach (NetworkBehaviour behaviour in m_Behaviours)
                Guard(behaviour, b => b.OnStartClient());
            foreach (NetworkBehaviour behaviour in m_Behaviours)
                Guard(behaviour, b => b.OnOwnershipClient(NetworkConnection.Empty));
        }

        internal void StopOnClient()
        {
            if (!m_ClientInitialized)
                return;
            m_ClientInitialized = false;
            foreach (NetworkBehaviour behaviour in m_Behaviours)
                Guard(behaviour, b => b.OnStopClient());
        }

        /// <summary>
        /// Each callback runs inside its own try block in this stub, so an exception is logged and
        /// the remaining behaviours and callbacks still run; in FishNet the exception would leave
        /// the spawn, ownership or despawn call.
        /// </summary>
        static void Guard(NetworkBehaviour behaviour, System.Action<NetworkBehaviour> callback)
        {
            if (ReferenceEquals(behaviour, null))
                return;
            try
            {
                callback(behaviour);
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        void OnDestroy()
        {
            // Destroyed while spawned (scene change, Destroy): the server forgets it after the stop callbacks.
            if (IsSpawned)
                DespawnOnServer(false);
        }
    }
}
