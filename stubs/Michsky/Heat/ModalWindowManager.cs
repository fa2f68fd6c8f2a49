// Stand-in for Michsky UI Heat: ModalWindowManager (a titled confirm window).
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.UI.Heat
{
    /// <summary>
    /// A modal window with a title. OpenWindow shows it and CloseWindow hides it again; its confirm button
    /// raises onConfirm, and a confirmed window closes.
    /// </summary>
    public class ModalWindowManager : MonoBehaviour
    {
        public string titleText = "Title";
        public UnityEvent onConfirm = new UnityEvent();
        [SerializeField] private ButtonManager confirmButton;

        void Awake()
        {
            if (confirmButton != null)
                confirmButton.onClick.AddListener(onConfirm.Invoke);
            onConfirm.AddListener(CloseWindow);
        }

        public void OpenWindow()
        {
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
        }

        public void CloseWindow()
        {
            if (gameObject.activeSelf)
                gameObject.SetActive(false);
        }
    }
}
