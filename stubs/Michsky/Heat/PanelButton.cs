// Stand-in for Michsky UI Heat: PanelButton (a selectable tab-like button).
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.UI.Heat
{
    /// <summary>A button that can be shown as selected; onClick runs when it is clicked.</summary>
    public class PanelButton : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();
        public bool isSelected;

        /// <summary>Shows isSelected (its highlight, in the kit; nothing to draw here).</summary>
        public void UpdateUI()
        {
        }
    }
}
