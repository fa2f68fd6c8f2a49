/*
 * Drives an Animator with four named states from pointer and selection events. It defers to the
 * Selectable on the same object: while that Selectable is not interactable, every request plays
 * Disabled instead.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Plays the Normal, Highlighted, Pressed and Disabled states of a themed control's visual
    /// Animator in response to pointer and selection events.
    /// </summary>
    public sealed class ShiftControlVisual : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        ISelectHandler, IDeselectHandler
    {
        public Animator Visual;

        Selectable m_Control;
        /// <summary>
        /// Tracks whether the pointer is over the control, so releasing a press returns to
        /// Highlighted rather than Normal.
        /// </summary>
        bool m_Hovered;

        void Awake()
        {
            m_Control = GetComponent<Selectable>();
        }

        void OnEnable()
        {
            Play("Normal");
        }

        void Play(string state)
        {
            // Skipped when no Visual is assigned or it is inactive. With no Selectable on the
            // object, the requested state is played as is.
            if (Visual && Visual.isActiveAndEnabled)
            {
                Visual.Play(m_Control && !m_Control.IsInteractable() ? "Disabled" : state);
            }
        }

        public void OnPointerEnter(PointerEventData e) { m_Hovered = true; Play("Highlighted"); }
        public void OnPointerExit(PointerEventData e) { m_Hovered = false; Play("Normal"); }
        public void OnPointerDown(PointerEventData e) { Play("Pressed"); }
        public void OnPointerUp(PointerEventData e) { Play(m_Hovered ? "Highlighted" : "Normal"); }
        public void OnSelect(BaseEventData e) { Play("Highlighted"); }
        public void OnDeselect(BaseEventData e) { Play("Normal"); }
    }
}
