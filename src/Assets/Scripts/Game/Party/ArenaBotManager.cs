using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>Fills empty arena slots with bots; switched off for matchmade and queued matches.</summary>
    public class ArenaBotManager : MonoBehaviour
    {
        public static ArenaBotManager Instance { get; private set; }

        [SerializeField]
        private bool _fillEnabled = true;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        public void SetFillEnabled(bool enabled)
        {
            _fillEnabled = enabled;
            Debug.Log($"[Party] Bot fill {(enabled ? "enabled" : "disabled")}.");
        }
    }
}
