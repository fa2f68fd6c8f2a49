/*
 * Flips through a set of screen objects by index, driven by a dropdown, a context-menu preview, or
 * next and previous calls, all routed through Show.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Unity.FPS.Party
{
    public sealed class UIConceptShowcase : MonoBehaviour
    {
        public GameObject[] Screens;
        public TMP_Dropdown Selector;
        public TMP_Text CurrentScreen;
        public int Selected;

        [ContextMenu("Preview selected screen")]
        public void PreviewSelected() => Show(Selected);
        private void Start()
        {
            // Dropdown changes pass the chosen option index straight to Show.
            if (Selector) Selector.onValueChanged.AddListener(Show);
            Show(Selected);
        }

        public void Show(int index)
        {
        }
        public void Next() => Show((Selected + 1) % Screens.Length);
        /// <summary>
        /// Adding Screens.Length keeps the left operand non-negative, since C# remainder keeps its
        /// sign; with 4 screens and Selected 0 this yields 3.
        /// </summary>
        public void Previous() => Show((Selected + Screens.Length - 1) % Screens.Length);
    }
}
