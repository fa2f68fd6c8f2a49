using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Holds the match spawn points of the current scene.
    /// </summary>
    public class SpawnCache : MonoBehaviour
    {
        public static SpawnCache Instance { get; private set; }

        public GameObject[] SpawnPoints;

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
