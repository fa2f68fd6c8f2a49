using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// The practice scene's controller: it counts the bots the player asks for (the debug
    /// menu's Add/Remove bot). Spawning them is the match code's part, which src does not hold.
    /// </summary>
    public class PracticeArena : MonoBehaviour
    {
        public static PracticeArena Instance { get; private set; }

        [SerializeField] private int _maxBots = 5;

        /// <summary>True once the arena has started.</summary>
        public bool Ready { get; private set; }

        /// <summary>Bots asked for.</summary>
        public int BotCount { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            Ready = true;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        public void AddBot()
        {
            if (BotCount >= _maxBots)
                return;
            BotCount++;
            Debug.Log("[Party] Practice bots: " + BotCount);
        }

        public void RemoveBot()
        {
            if (BotCount <= 0)
                return;
            BotCount--;
            Debug.Log("[Party] Practice bots: " + BotCount);
        }
    }
}
