using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>A player's jetpack: whether it is unlocked and how full its tank is (0..1).</summary>
    public class Jetpack : MonoBehaviour
    {
        [Tooltip("Whether the jetpack can be used from the start")]
        [SerializeField] private bool _unlockedAtStart;

        private float m_GrantedUntil = -1f;

        public bool IsJetpackUnlocked { get; private set; }

        public float CurrentFillRatio { get; private set; }

        void Start()
        {
            IsJetpackUnlocked = _unlockedAtStart;
            CurrentFillRatio = 1f;
        }

        /// <summary>A pickup: unlocked with a full tank for the given seconds.</summary>
        public void Grant(float seconds)
        {
            IsJetpackUnlocked = true;
            CurrentFillRatio = 1f;
            m_GrantedUntil = Time.time + seconds;
        }

        void Update()
        {
            if (m_GrantedUntil < 0f || Time.time < m_GrantedUntil)
                return;
            m_GrantedUntil = -1f;
            IsJetpackUnlocked = _unlockedAtStart;
        }
    }
}
