// Stand-in for Michsky UI Heat: ModalWindowManager (a titled confirm window).
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.UI.Heat
{
    /// <summary>
    /// A modal window with a title; onConfirm runs when the player confirms it.
    /// </summary>
    public class ModalWindowManager : MonoBehaviour
    {
        public string titleText = "Title";
        public UnityEvent onConfirm = new UnityEvent();
    }
}
