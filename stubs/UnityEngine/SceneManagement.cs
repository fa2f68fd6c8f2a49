// Stand-in for UnityEngine.SceneManagement: Scene (a value with equality), LoadSceneMode and SceneManager, which
// builds a scene from its plain view file src/Assets/Scenes/<name>.json (copied to Engine.ScenesFolder).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) => m_Handle = handle;

        public int handle => m_Handle;

        public string name => SceneRegistry.NameOf(m_Handle);

        public bool IsValid() => SceneRegistry.Exists(m_Handle);

        public GameObject[] GetRootGameObjects() => Engine.RootsOfScene(m_Handle).ToArray();

        public bool Equals(Scene other) => m_Handle == other.m_Handle;

        public override bool Equals(object obj) => obj is Scene s && Equals(s);

        public override int GetHashCode() => m_Handle;

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;

        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;

        public override string ToString() => name;
    }

    // The loaded scenes by handle (0 = no scene; 1 = the DontDestroyOnLoad scene).
    internal static class SceneRegistry
    {
        internal const int DontDestroyOnLoadHandle = 1;
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();
        static int s_NextHandle = 2;
        internal static int ActiveHandle;
        internal static bool s_ActiveIsPlaceholder;

        internal static string NameOf(int handle) => s_Names.TryGetValue(handle, out string n) ? n : null;

        internal static bool Exists(int handle) => s_Names.ContainsKey(handle);

        internal static int Create(string name)
        {
            int h = s_NextHandle++;
            s_Names[h] = name;
            return h;
        }

        internal static void Rename(int handle, string name) => s_Names[handle] = name;

        internal static void Remove(int handle) => s_Names.Remove(handle);

        internal static IEnumerable<int> Handles => new List<int>(s_Names.Keys);

        internal static int FindByName(string name)
        {
            foreach (KeyValuePair<int, string> p in s_Names)
            {
                if (p.Key != DontDestroyOnLoadHandle && p.Value == name) return p.Key;
            }
            return 0;
        }

        internal static void Reset()
        {
            s_Names.Clear();
            s_Names[DontDestroyOnLoadHandle] = "DontDestroyOnLoad";
            ActiveHandle = Create("");
            s_ActiveIsPlaceholder = true;
        }

        static SceneRegistry() => Reset();
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void ResetState()
        {
            sceneLoaded = null;
            SceneRegistry.Reset();
        }

        public static Scene GetActiveScene() => new Scene(SceneRegistry.ActiveHandle);

        public static Scene GetSceneByName(string name) => new Scene(SceneRegistry.FindByName(name));

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        /// <summary>
        /// Loads at once, before returning, so the new objects and sceneLoaded are already there.
        /// Unity completes LoadScene only in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadNow(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        // The load happens at the start of the next frame; isDone turns true then.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation();
            Engine.NextFrame(() =>
            {
                try { LoadNow(sceneName, mode); }
                finally { op.Complete(); }
            });
            return op;
        }

        static void LoadNow(string sceneName, LoadSceneMode mode)
        {
            int handle;
            if (mode == LoadSceneMode.Single)
            {
                if (SceneRegistry.s_ActiveIsPlaceholder)
                {
                    // The first scene: objects made before it (BeforeSceneLoad bootstraps) belong to it.
                    handle = SceneRegistry.ActiveHandle;
                    SceneRegistry.Rename(handle, sceneName);
                }
                else
                {
                    Engine.DestroySceneObjects();
                    foreach (int h in SceneRegistry.Handles)
                    {
                        if (h != SceneRegistry.DontDestroyOnLoadHandle) SceneRegistry.Remove(h);
                    }
                    handle = SceneRegistry.Create(sceneName);
                }
                SceneRegistry.ActiveHandle = handle;
                SceneRegistry.s_ActiveIsPlaceholder = false;
            }
            else
            {
                handle = SceneRegistry.Create(sceneName);
            }

            string path = Path.Combine(Engine.ScenesFolder, sceneName + ".json");
            if (File.Exists(path))
            {
                try
                {
                    JObject root = JObject.Parse(File.ReadAllText(path));
                    ObjectBuilder.BuildScene(root, handle);
                }
                catch (Exception e) when (e is Newtonsoft.Json.JsonException || e is IOException)
                {
                    Debug.LogError("Scene '" + sceneName + "' could not be read: " + e.Message);
                }
            }
            else
            {
                // Unity refuses to load a scene that is not in the build and logs an error. Here
                // the scene is still registered, empty, and sceneLoaded still runs.
                Debug.LogWarning("Scene '" + sceneName + "' has no view file (" + path + "); loaded empty.");
            }

            UnityAction<Scene, LoadSceneMode> handler = sceneLoaded;
            if (handler == null) return;
            Scene scene = new Scene(handle);
            foreach (Delegate d in handler.GetInvocationList())
            {
                Engine.Guard(() => ((UnityAction<Scene, LoadSceneMode>)d)(scene, mode));
            }
        }
    }
}
