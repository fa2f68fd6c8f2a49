using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.FPS.Party
{
    /// <summary>Starts and ends practice mode.</summary>
    public static class PracticeLauncher
    {
        const string MenuScene = "MainMenu";

        /// <summary>Ends practice mode and returns to the main menu (run as a coroutine).</summary>
        public static IEnumerator Leave()
        {
            if (!PracticeSession.IsActive)
                yield break;

            Debug.Log("[Party] Leaving practice.");
            PracticeSession.IsActive = false;
            Time.timeScale = 1f;
            AsyncOperation load = SceneManager.LoadSceneAsync(MenuScene);
            while (load != null && !load.isDone)
                yield return null;
        }
    }
}
