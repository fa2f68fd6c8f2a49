// Stand-in for FishNet (the network library): NetworkManager, the component that owns the server, client,
// time, transport and scene managers of this process. The first live NetworkManager persists across scene
// loads; a newer one (e.g. from reloading the menu scene) destroys its own GameObject, as FishNet does.
using System.Collections.Generic;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        static readonly List<NetworkManager> s_Instances = new List<NetworkManager>();

        [SerializeField]
        private PrefabObjects _spawnablePrefabs;

        // Runtime state: not copied by Instantiate.
        [System.NonSerialized] ServerManager m_ServerManager;
        [System.NonSerialized] ClientManager m_ClientManager;
        [System.NonSerialized] TimeManager m_TimeManager;
        [System.NonSerialized] TransportManager m_TransportManager;
        [System.NonSerialized] Scened.SceneManager m_SceneManager;
        [System.NonSerialized] bool m_WillBeDestroyed;

        /// <summary>Live NetworkManagers, oldest first.</summary>
        public static IReadOnlyList<NetworkManager> Instances
        {
            get
            {
                s_Instances.RemoveAll(m => m == null);
                return s_Instances;
            }
        }

        /// <summary>
        /// Each of these managers is a plain object built on first access in this stub; in FishNet
        /// they are components on the NetworkManager's GameObject.
        /// </summary>
        public ServerManager ServerManager => m_ServerManager ??= new ServerManager(this);

        public ClientManager ClientManager => m_ClientManager ??= new ClientManager(this);

        public TimeManager TimeManager => m_TimeManager ??= new TimeManager(this);

        public TransportManager TransportManager => m_TransportManager ??= new TransportManager(this);

        public Scened.SceneManager SceneManager => m_SceneManager ??= new Scened.SceneManager(this);

        public PrefabObjects SpawnablePrefabs
        {
            get
            {
                if (_spawnablePrefabs == null)
                    _spawnablePrefabs = ScriptableObject.CreateInstance<DefaultPrefabObjects>();
                return _spawnablePrefabs;
            }
            set => _spawnablePrefabs = value;
        }

        public bool IsServerStarted => ServerManager.Started;

        public bool IsClientStarted => ClientManager.Started;

        public bool IsHostStarted => IsServerStarted && IsClientStarted;

        public bool IsServerOnlyStarted => IsServerStarted && !IsClientStarted;

        public bool IsClientOnlyStarted => !IsServerStarted && IsClientStarted;

        public bool IsOffline => !IsServerStarted && !IsClientStarted;

        internal bool WillBeDestroyed => m_WillBeDestroyed;

        void Awake()
        {
            foreach (NetworkManager other in Instances)
            {
                // This stub always destroys the newest manager and offers no setting for it;
                // FishNet reads this from a serialized persistence option whose default is to
                // destroy the newest.
                if (other != this && !other.m_WillBeDestroyed)
                {
                    // Persistence "destroy newest": the first manager stays.
                    m_WillBeDestroyed = true;
                    Destroy(gameObject);
                    return;
                }
            }
            if (!s_Instances.Contains(this))
                s_Instances.Add(this);
            DontDestroyOnLoad(gameObject);
            SceneManager.Initialize();
        }

        void Update()
        {
            if (!m_WillBeDestroyed)
                TimeManager.AdvanceFrame();
        }

        void OnDestroy()
        {
            s_Instances.Remove(this);
            if (m_WillBeDestroyed)
                return;
            if (m_ClientManager != null && m_ClientManager.Started)
                m_ClientManager.StopConnection();
            if (m_ServerManager != null && m_ServerManager.Started)
                m_ServerManager.StopConnection(false);
            m_SceneManager?.Shutdown();
        }

        internal static NetworkManager FirstLive()
        {
            foreach (NetworkManager manager in Instances)
            {
                if (!manager.m_WillBeDestroyed)
                    return manager;
            }
            NetworkManager found = FindFirstObjectByType<NetworkManager>();
            return found != null && !found.m_WillBeDestroyed ? found : null;
        }

        /// <summary>Instantiates prefab at the position (FishNet takes it from its object pool when enabled).</summary>
        public NetworkObject GetPooledInstantiated(GameObject prefab, Vector3 position, Quaternion rotation, bool asServer)
        {
            if (prefab == null)
                return null;
            // The asServer argument is ignored here, and each call makes a fresh instance with
            // Instantiate, so no pooled object is ever reused.
            GameObject instance = Instantiate(prefab, position, rotation);
            return instance != null ? instance.GetComponent<NetworkObject>() : null;
        }

        public NetworkObject GetPooledInstantiated(NetworkObject prefab, Vector3 position, Quaternion rotation, bool asServer)
        {
            if (prefab == null)
                return null;
            return GetPooledInstantiated(prefab.gameObject, position, rotation, asServer);
        }

        public NetworkObject GetPooledInstantiated(GameObject prefab, bool asServer)
        {
            if (prefab == null)
                return null;
            return GetPooledInstantiated(prefab, prefab.transform.position, prefab.transform.rotation, asServer);
        }

        /// <summary>Called by the transport in use whenever its server or client state changes.</summary>
        internal void HandleTransportState(bool server, LocalConnectionState state, int transportIndex)
        {
            if (server)
                ServerManager.HandleTransportState(state, transportIndex);
            else
                ClientManager.HandleTransportState(state, transportIndex);
        }
    }
}
