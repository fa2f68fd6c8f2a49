// Stand-in for Michsky UI Heat: SliderManager (a UnityEngine.UI.Slider wrapper with its own value event).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Michsky.UI.Heat
{
    /// <summary>
    /// Wraps a Slider: every change of mainSlider's value (set or dragged; not
    /// SetValueWithoutNotify) is passed on to onValueChanged. mainSlider may be assigned at any
    /// time; the wrapper follows the slider it holds.
    /// </summary>
    public class SliderManager : MonoBehaviour
    {
        [SerializeField] private Slider m_MainSlider;
        public bool saveValue;
        public bool invokeOnAwake;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        [NonSerialized] private Slider m_Listening;

        public Slider mainSlider
        {
            get { return m_MainSlider; }
            set
            {
                m_MainSlider = value;
                Listen();
            }
        }

        private void Awake()
        {
            if (m_MainSlider == null)
                m_MainSlider = GetComponentInChildren<Slider>(true);
            Listen();
            if (invokeOnAwake && m_MainSlider != null)
                onValueChanged.Invoke(m_MainSlider.value);
        }

        private void OnEnable()
        {
            Listen();
        }

        /// <summary>Brings the wrapper level with its slider (its value text, in the kit).</summary>
        public void UpdateUI()
        {
            Listen();
        }

        private void Listen()
        {
            if (m_Listening == m_MainSlider)
                return;
            if (m_Listening != null)
                m_Listening.onValueChanged.RemoveListener(Relay);
            m_Listening = m_MainSlider;
            if (m_Listening != null)
                m_Listening.onValueChanged.AddListener(Relay);
        }

        private void Relay(float value)
        {
            onValueChanged.Invoke(value);
        }
    }
}
