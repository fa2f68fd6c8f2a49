// Stand-in for FishNet (the network library): ServerObjects, the server's spawned NetworkObjects (ids from 0
// per NetworkManager, never reused while it lives) and the scene objects it spawns when the server starts or a
// scene loads while it runs.
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Managing.Server
{
    public class ServerObjects
    {
        readonly NetworkManager m_NetworkManager;
        readonly Dictionary<int, NetworkObject> m_Spawned = new Dictionary<int, NetworkObject>();
        int m_NextObjectId;

        internal ServerObjects(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        /// <summary>Spawned objects by ObjectId.</summary>
        public Dictionary<int, NetworkObject> Spawned => m_Spawned;

        /// <summary>Observers are every authenticated client in this stand-in, so there is nothing to rebuild.</summary>
        public void RebuildObservers(NetworkObject networkObject, bool timedOnly = false)
        {
        }

        public void RebuildObservers(bool timedOnly = false)
        {
        }

        internal IEnumerable<NetworkObject> SpawnedInOrder()
            => m_Spawned.OrderBy(pair => pair.Key).Select(pair => pair.Value).Where(n => n != null).ToArray();

        internal void Spawn(NetworkObject networkObject, NetworkConnection owner, IEnumerable<NetworkConnection> observers)
        {
            int objectId = m_NextObjectId++;
            m_Spawned[objectId] = networkObject;
            networkObject.SpawnOnServer(m_NetworkManager, owner, objectId, observers);
            networkObject.SpawnNested(m_NetworkManager);
        }

        internal void Forget(NetworkObject networkObject)
        {
            if (m_Spawned.TryGetValue(networkObject.ObjectId, out var known) && ReferenceEquals(known, networkObject))
                m_Spawned.Remove(networkObject.ObjectId);
        }

        internal void DespawnAll()
        {
            foreach (NetworkObject networkObject in m_Spawned.Values.ToArray())
            {
                if (!ReferenceEquals(networkObject, null) && networkObject.IsSpawned)
                    networkObject.DespawnOnServer(networkObject != null);
            }
            m_Spawned.Clear();
        }

        /// <summary>Marks the NetworkObjects that came with a loaded scene; spawns them when the server runs.</summary>
        internal void SceneLoaded(Scene scene)
        {
            foreach (NetworkObject networkObject in UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (networkObject != null && !networkObject.IsSpawned && networkObject.gameObject.scene == scene)
                    networkObject.IsSceneObject = true;
            }
            if (m_NetworkManager.ServerManager.Started)
                SpawnSceneObjects();
        }

        /// <summary>Spawns the active, unspawned scene NetworkObjects that are not nested in another one.</summary>
        internal void SpawnSceneObjects()
        {
            NetworkObject[] candidates = UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
            foreach (NetworkObject networkObject in candidates)
            {
                if (networkObject == null || networkObject.IsSpawned || !networkObject.IsSceneObject)
                    continue;
                Transform parent = networkObject.transform.parent;
                if (parent != null && parent.GetComponentInParent<NetworkObject>(true) != null)
                    continue;
                if (!m_NetworkManager.ServerManager.Started)
                    return;
                m_NetworkManager.ServerManager.Spawn(networkObject, null);
            }
        }
    }
}
