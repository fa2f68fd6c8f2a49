// Stand-in for Michsky UI Shift: ModalWindowManager (a modal window that is shown and hidden).
using UnityEngine;

namespace Michsky.UI.Shift
{
    /// <summary>
    /// A modal window. Opening it activates its GameObject, closing it deactivates it again.
    /// </summary>
    public class ModalWindowManager : MonoBehaviour
    {
        public void ModalWindowIn()
        {
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
        }

        public void ModalWindowOut()
        {
            if (gameObject.activeSelf)
                gameObject.SetActive(false);
        }
    }
}
