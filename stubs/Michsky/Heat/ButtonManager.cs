// Stand-in for Michsky UI Heat: ButtonManager (the kit's styled button).
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.UI.Heat
{
    /// <summary>The kit's button; onClick runs when it is clicked.</summary>
    public class ButtonManager : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();
    }
}
