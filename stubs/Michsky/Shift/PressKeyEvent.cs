// Stand-in for Michsky UI Shift: PressKeyEvent (a keyboard shortcut component).
using UnityEngine;

namespace Michsky.UI.Shift
{
    /// <summary>
    /// A keyboard shortcut. The game reads its key and switches it on or off (Behaviour.enabled);
    /// the Q/E page keys are handled by the game itself.
    /// </summary>
    public class PressKeyEvent : MonoBehaviour
    {
        public KeyCode hotkey;
    }
}
