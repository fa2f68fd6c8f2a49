// Stand-in for Michsky UI Shift: SliderManager (companion of a UnityEngine.UI.Slider that can save its value).
using UnityEngine;

namespace Michsky.UI.Shift
{
    /// <summary>
    /// Sits on a Slider's GameObject. Saving is the only thing the game touches (it turns it off:
    /// the game keeps the one saved copy), so this stand-in only holds the flag.
    /// </summary>
    public class SliderManager : MonoBehaviour
    {
        public bool enableSaving;
    }
}
