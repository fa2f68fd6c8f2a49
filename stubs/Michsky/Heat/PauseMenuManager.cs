// Stand-in for Michsky UI Heat: PauseMenuManager (the in-game pause overlay).
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Michsky.UI.Heat
{
    /// <summary>
    /// Opens and closes the pause overlay: shows or hides the pause canvas (this GameObject when
    /// none is set), optionally freezes time, and raises onOpen/onClose.
    /// </summary>
    public class PauseMenuManager : MonoBehaviour
    {
        [SerializeField] private GameObject pauseMenuCanvas;
        [SerializeField] private bool setTimeScale = true;
        [SerializeField] private InputAction hotkey = new InputAction("Pause");

        public UnityEvent onOpen = new UnityEvent();
        public UnityEvent onClose = new UnityEvent();

        private GameObject Canvas
        {
            get { return pauseMenuCanvas != null ? pauseMenuCanvas : gameObject; }
        }

        public void OpenPauseMenu()
        {
            if (!Canvas.activeSelf)
                Canvas.SetActive(true);
            if (setTimeScale)
                Time.timeScale = 0f;
            onOpen.Invoke();
        }

        public void ClosePauseMenu()
        {
            if (setTimeScale)
                Time.timeScale = 1f;
            if (Canvas.activeSelf)
                Canvas.SetActive(false);
            onClose.Invoke();
        }
    }
}
