using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.FPS.Party
{
    /// <summary>What the in-match Esc driver opens and closes, whichever pause UI exists.</summary>
    public abstract class PauseMenuDriverBridge : MonoBehaviour
    {
        public abstract bool IsPauseOpen { get; }
        public abstract void OpenPauseMenu();
        public abstract void ClosePauseMenu();
    }

    /// <summary>Esc opens or closes the pause UI through the bridge (an Escape that closed the chat opens nothing).</summary>
    public class GameMenuInputRedirector : MonoBehaviour
    {
        [SerializeField] private PauseMenuDriverBridge _bridge;

        void Update()
        {
            // An Escape that already closed the chat this frame is ignored, so one press never
            // closes the chat and opens the pause menu together.
            if (_bridge == null || Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame || MatchUiState.ChatEscapeFrame == Time.frameCount) return;
            if (_bridge.IsPauseOpen) _bridge.ClosePauseMenu(); else _bridge.OpenPauseMenu();
        }
    }
}
