using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>A player's jetpack: whether it is unlocked and how full its tank is (0..1).</summary>
    public class Jetpack : MonoBehaviour
    {
        [Tooltip("Whether the jetpack can be used from the start")]
        [SerializeField] private bool _unlockedAtStart;

        public bool IsJetpackUnlocked { get; private set; }

        public float CurrentFillRatio { get; private set; }

        void Start()
        {
            IsJetpackUnlocked = _unlockedAtStart;
            CurrentFillRatio = 1f;
        }
    }
}
