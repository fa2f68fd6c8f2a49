using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PitchFire.Tests
{
    // The main menu screens, through the "MainMenu" scene view.
    public class MenuTests : TestGame
    {
        static GameObject Find(string path) => GameObject.Find(path);
        static string Text(string path) => Find(path)?.GetComponent<TMP_Text>()?.text;

        [Fact]
        public void NewsFeedSaysUnavailableWithoutTheSite()
        {
            SceneManager.LoadScene("MainMenu");
            Assert.True(Engine.RunUntil(() => Text("Menu Canvas/NewsFeed/Status") == "News unavailable right now.", 15));
            Transform rows = Find("Menu Canvas/NewsFeed/Rows").transform;
            Assert.Equal(1, rows.childCount);
            Assert.False(rows.GetChild(0).gameObject.activeSelf);
        }
    }
}
