// Stand-in for Michsky UI Shift: SwitchManager (an on/off switch with on and off events).
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.UI.Shift
{
    /// <summary>
    /// An on/off switch. OnEvents run when it is switched on, OffEvents when switched off.
    /// Its look is an Animator on the same object that the game plays ("Switch On"/"Switch Off");
    /// the scene puts one there.
    /// </summary>
    public class SwitchManager : MonoBehaviour
    {
        public bool isOn = true;
        public bool saveValue;
        public bool invokeAtStart;
        public UnityEvent OnEvents = new UnityEvent();
        public UnityEvent OffEvents = new UnityEvent();

        private void Start()
        {
            if (!invokeAtStart)
                return;
            if (isOn)
                OnEvents.Invoke();
            else
                OffEvents.Invoke();
        }
    }
}
