// Stand-in for FishNet (the network library): the networked SceneManager. A global scene load (server only)
// keeps global spawned objects and MovedNetworkObjects (they go to DontDestroyOnLoad), loads the Unity scene
// through UnityEngine.SceneManagement.SceneManager.LoadScene on the next engine frame (Engine.Post; the
// previous scene is replaced), records it in each authenticated connection's Scenes and raises OnLoadEnd.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace FishNet.Managing.Scened
{
    public enum ReplaceOption : byte
    {
        All = 0,
        OnlineOnly = 1,
        None = 2,
    }

    public class SceneLookupData
    {
        public string Name;
        public int Handle;

        public SceneLookupData()
        {
        }

        public SceneLookupData(string name)
        {
            Name = name;
        }

        public SceneLookupData(int handle, string name)
        {
            Handle = handle;
            Name = name;
        }
    }

    public class PreferredScene
    {
        public SceneLookupData Client;
        public SceneLookupData Server;

        public PreferredScene(SceneLookupData lookupData)
        {
            Client = lookupData;
            Server = lookupData;
        }

        public PreferredScene(SceneLookupData client, SceneLookupData server)
        {
            Client = client;
            Server = server;
        }
    }

    public class SceneLoadData
    {
        public SceneLookupData[] SceneLookupDatas = Array.Empty<SceneLookupData>();
        public NetworkObject[] MovedNetworkObjects = Array.Empty<NetworkObject>();
        public ReplaceOption ReplaceScenes = ReplaceOption.None;
        public PreferredScene PreferredActiveScene;

        public SceneLoadData()
        {
        }

        public SceneLoadData(string sceneName) : this(new[] { sceneName })
        {
        }

        public SceneLoadData(string[] sceneNames)
        {
            SceneLookupDatas = (sceneNames ?? Array.Empty<string>()).Select(n => new SceneLookupData(n)).ToArray();
        }

        public SceneLoadData(SceneLookupData lookupData)
        {
            SceneLookupDatas = lookupData != null ? new[] { lookupData } : Array.Empty<SceneLookupData>();
        }
    }

    public class SceneLoadEndEventArgs
    {
        public Scene[] LoadedScenes = Array.Empty<Scene>();
        public SceneLoadData SceneLoadData;
        public bool AsServer;
    }

    public class SceneManager
    {
        readonly NetworkManager m_NetworkManager;
        readonly HashSet<string> m_GlobalScenes = new HashSet<string>();
        bool m_Initialized;

        internal SceneManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        public NetworkManager NetworkManager => m_NetworkManager;

        public event Action<SceneLoadEndEventArgs> OnLoadEnd;

        /// <summary>Loads the scenes for the server and every client (server only).</summary>
        public void LoadGlobalScenes(SceneLoadData sceneLoadData)
        {
            if (sceneLoadData == null || sceneLoadData.SceneLookupDatas == null || sceneLoadData.SceneLookupDatas.Length == 0)
                return;
            if (!m_NetworkManager.IsServerStarted)
            {
                Debug.LogWarning("[FishNet] Global scenes can only be loaded by the server.");
                return;
            }

            // Only Name is read here, so a lookup that gives just a Handle is dropped; FishNet can
            // also find an already loaded scene by its handle.
            string[] names = sceneLoadData.SceneLookupDatas.Where(d => d != null && !string.IsNullOrEmpty(d.Name))
                .Select(d => d.Name).ToArray();
            if (names.Length == 0)
                return;

            // What survives: moved objects and spawned global objects.
            foreach (NetworkObject moved in sceneLoadData.MovedNetworkObjects ?? Array.Empty<NetworkObject>())
            {
                if (moved != null)
                    UnityEngine.Object.DontDestroyOnLoad(moved.gameObject);
            }
            foreach (NetworkObject spawned in m_NetworkManager.ServerManager.Objects.SpawnedInOrder())
            {
                if (spawned != null && spawned.IsGlobal)
                    UnityEngine.Object.DontDestroyOnLoad(spawned.gameObject);
            }

            // The last named scene is the one the engine ends on (single-scene engine); the preferred active
            // scene, when given, is loaded last.
            string preferred = sceneLoadData.PreferredActiveScene?.Server?.Name ?? sceneLoadData.PreferredActiveScene?.Client?.Name;
            // ReplaceScenes is ignored in this stub: each name goes through a single-mode
            // LoadScene, so earlier scenes are unloaded even with ReplaceOption.None. In FishNet,
            // ReplaceOption.None loads the new scenes additively and keeps the current ones.
            List<string> order = names.Where(n => n != preferred).ToList();
            if (preferred != null && names.Contains(preferred))
                order.Add(preferred);

            // Like FishNet, the load completes on a later frame (the engine's next Tick), not inside this call.
            UnityEngine.Engine.Post(() =>
            {
                if (m_NetworkManager == null || !m_NetworkManager.IsServerStarted)
                    return;
                List<Scene> loaded = new List<Scene>();
                foreach (string name in order)
                {
                    UnitySceneManager.LoadScene(name);
                    Scene scene = UnitySceneManager.GetSceneByName(name);
                    if (scene.IsValid())
                        loaded.Add(scene);
                }
                FinishLoad(sceneLoadData, loaded);
            });
        }

        /// <summary>FishNet adds the owner to the default scene's observers; every client observes everything here.</summary>
        public void AddOwnerToDefaultScene(NetworkObject networkObject)
        {
        }

        void FinishLoad(SceneLoadData sceneLoadData, List<Scene> loaded)
        {
            Scene[] scenes = loaded.Where(s => s.IsValid()).Distinct().ToArray();
            m_GlobalScenes.RemoveWhere(n => !UnitySceneManager.GetSceneByName(n).IsValid());
            foreach (Scene scene in scenes)
                m_GlobalScenes.Add(scene.name);

            foreach (NetworkConnection connection in m_NetworkManager.ServerManager.Clients.Values.ToArray())
            {
                if (connection.IsActive && connection.IsAuthenticated)
                    AddLoadedScenesTo(connection);
            }

            var handler = OnLoadEnd;
            if (handler == null)
                return;
            // This stub raises OnLoadEnd once, on the server, with AsServer set to true; in
            // FishNet each client also raises it for its own load, with AsServer set to false.
            SceneLoadEndEventArgs args = new SceneLoadEndEventArgs { LoadedScenes = scenes, SceneLoadData = sceneLoadData, AsServer = true };
            foreach (Delegate d in handler.GetInvocationList())
            {
                try
                {
                    ((Action<SceneLoadEndEventArgs>)d)(args);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        /// <summary>A connection holds the scenes that are loaded now (unloaded ones are dropped).</summary>
        internal void AddLoadedScenesTo(NetworkConnection connection)
        {
            connection.Scenes.RemoveWhere(s => !s.IsValid());
            Scene active = UnitySceneManager.GetActiveScene();
            if (active.IsValid())
                connection.Scenes.Add(active);
            foreach (string name in m_GlobalScenes)
            {
                Scene scene = UnitySceneManager.GetSceneByName(name);
                if (scene.IsValid())
                    connection.Scenes.Add(scene);
            }
        }

        /// <summary>Follows every Unity scene load (scene NetworkObjects spawn on the running server).</summary>
        internal void Initialize()
        {
            if (m_Initialized)
                return;
            m_Initialized = true;
            UnitySceneManager.sceneLoaded += OnUnitySceneLoaded;
        }

        internal void Shutdown()
        {
            if (!m_Initialized)
                return;
            m_Initialized = false;
            UnitySceneManager.sceneLoaded -= OnUnitySceneLoaded;
        }

        void OnUnitySceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (m_NetworkManager == null || m_NetworkManager.WillBeDestroyed)
                return;
            m_NetworkManager.ServerManager.Objects.SceneLoaded(scene);
        }
    }
}
