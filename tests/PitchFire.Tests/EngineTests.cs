using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PitchFire.Tests
{
    // The engine rules that the game's scripts rest on.
    public class EngineTests : TestGame
    {
        class Probe : MonoBehaviour
        {
            public static readonly List<string> Calls = new List<string>();
            void Awake() => Calls.Add("Awake");
            void OnEnable() => Calls.Add("OnEnable");
            void Start() => Calls.Add("Start");
            void Update() => Calls.Add("Update");
            void OnDisable() => Calls.Add("OnDisable");
            void OnDestroy() => Calls.Add("OnDestroy");

            public IEnumerator Waits()
            {
                Calls.Add("begin");
                yield return new WaitForSeconds(1f);
                Calls.Add("after 1s");
                yield return Nested();
                Calls.Add("end");
            }

            IEnumerator Nested()
            {
                yield return null;
                Calls.Add("nested");
            }
        }

        [System.Serializable]
        public class Saved
        {
            public int Level = 1;
            public List<string> Items = new List<string>();
            [SerializeField] string secret = "s";
            public string Property { get; set; } = "not saved";
            public string Secret => secret;
        }

        [Fact]
        public void LifecycleRunsInUnitysOrderAndDestroyIsDeferred()
        {
            Probe.Calls.Clear();
            var probe = new GameObject("probe").AddComponent<Probe>();
            Assert.Equal(new[] { "Awake", "OnEnable" }, Probe.Calls);
            Engine.Tick();
            Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update" }, Probe.Calls);

            Object.Destroy(probe.gameObject);
            Assert.True(probe != null);
            Engine.Tick();
            Assert.True(probe == null);
            Assert.False(probe);
            Assert.Equal(new[] { "OnDisable", "OnDestroy" }, Probe.Calls.GetRange(Probe.Calls.Count - 2, 2));
        }

        [Fact]
        public void CoroutinesWaitForTimeAndNestedRoutines()
        {
            Probe.Calls.Clear();
            var probe = new GameObject("probe").AddComponent<Probe>();
            Probe.Calls.Clear();
            probe.StartCoroutine(probe.Waits());
            Assert.Equal(new[] { "begin" }, Probe.Calls.FindAll(c => c != "Start" && c != "Update"));
            Engine.RunFor(0.5f);
            Assert.DoesNotContain("after 1s", Probe.Calls);
            Engine.RunFor(0.6f);
            Assert.Contains("after 1s", Probe.Calls);
            Engine.RunFor(0.1f);
            Assert.Equal(new[] { "begin", "after 1s", "nested", "end" }, Probe.Calls.FindAll(c => c != "Start" && c != "Update"));
        }

        [Fact]
        public void PlayerPrefsSurviveARestart()
        {
            PlayerPrefs.SetString("PitchFire.Test", "kept");
            PlayerPrefs.SetInt("PitchFire.Count", 7);
            Engine.Reset(DataPath);
            Assert.Equal("kept", PlayerPrefs.GetString("PitchFire.Test", ""));
            Assert.Equal(7, PlayerPrefs.GetInt("PitchFire.Count", 0));
            Assert.False(PlayerPrefs.HasKey("PitchFire.Missing"));
        }

        [Fact]
        public void JsonUtilityFollowsUnitysRules()
        {
            var saved = new Saved { Level = 4 };
            saved.Items.Add("hat");
            string json = JsonUtility.ToJson(saved);
            Assert.DoesNotContain("Property", json);
            var back = JsonUtility.FromJson<Saved>(json);
            Assert.Equal(4, back.Level);
            Assert.Equal(new[] { "hat" }, back.Items);
            Assert.Equal("s", back.Secret);
            Assert.Equal(1, JsonUtility.FromJson<Saved>("{}").Level);
            Assert.Throws<System.ArgumentException>(() => JsonUtility.FromJson<Saved>("{not json"));
        }

        [Fact]
        public void SceneLoadKeepsOnlyDontDestroyOnLoadObjects()
        {
            string scenes = Path.Combine(DataPath, "Scenes");
            Directory.CreateDirectory(scenes);
            File.WriteAllText(Path.Combine(scenes, "Next.json"),
                "{\"objects\":[{\"name\":\"Root\",\"children\":[{\"name\":\"Child\",\"active\":false}]}]}");
            string shipped = Engine.ScenesFolder;
            Engine.ScenesFolder = scenes;
            SceneManager.LoadScene("Next");
            var kept = new GameObject("kept");
            Object.DontDestroyOnLoad(kept);
            var dropped = new GameObject("dropped");
            var loaded = new List<string>();
            SceneManager.sceneLoaded += (scene, mode) => loaded.Add(scene.name);

            SceneManager.LoadScene("Next");
            Engine.Tick();

            Assert.True(kept != null);
            Assert.True(dropped == null);
            Assert.Equal("Next", SceneManager.GetActiveScene().name);
            Assert.Equal(new[] { "Next" }, loaded);
            Assert.Single(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Root");
            Assert.NotNull(GameObject.Find("Root").transform.Find("Child"));
            Assert.Null(GameObject.Find("Child"));
            Engine.ScenesFolder = shipped;
        }
    }
}
