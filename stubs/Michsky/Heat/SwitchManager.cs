// Stand-in for Michsky UI Heat: SwitchManager (an on/off switch with a bool value event).
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.UI.Heat
{
    /// <summary>
    /// An on/off switch. SetOn/SetOff change isOn and raise onValueChanged with the new state.
    /// </summary>
    public class SwitchManager : MonoBehaviour
    {
        public bool isOn = true;
        public bool saveValue;
        public bool invokeOnEnable;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        private void OnEnable()
        {
            UpdateUI();
            if (invokeOnEnable)
                onValueChanged.Invoke(isOn);
        }

        public void SetOn()
        {
            isOn = true;
            UpdateUI();
            onValueChanged.Invoke(true);
        }

        public void SetOff()
        {
            isOn = false;
            UpdateUI();
            onValueChanged.Invoke(false);
        }

        /// <summary>Shows isOn (the handle position, in the kit; nothing to draw here).</summary>
        public void UpdateUI()
        {
        }
    }
}
