/*
 * Themes a panel's text and labelled buttons once, during play only. On the first enable, a
 * coroutine waits one frame and then calls Apply. Apply sets every TMP_Text under the panel,
 * inactive ones included, to the theme font with bold cleared. For each object carrying a Button,
 * PanelButton or ButtonManager, it adds a stretched copy of ButtonVisual and a ShiftControlVisual
 * that drives the copy's Animator. Apply is public, and its skip checks stop repeat calls from
 * stacking visuals.
 */
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Applies the theme font to every text in a panel and mounts the themed button visual on
    /// its labelled buttons, once, a frame after the panel first opens.
    /// </summary>
    public sealed class ShiftPanelSkin : MonoBehaviour
    {
        public TMP_FontAsset Font;
        public GameObject ButtonVisual;

        /// <summary>
        /// Set only after Apply has run from the coroutine. If the panel is disabled before that
        /// frame passes, Unity stops the coroutine, the flag stays false, and the next enable tries
        /// again.
        /// </summary>
        bool initialized;

        void OnEnable()
        {
            if (Application.isPlaying && !initialized)
            {
                StartCoroutine(Refresh());
            }
        }

        IEnumerator Refresh()
        {
            // Wait a frame so the panel has settled before applying once.
            yield return null;
            if (initialized)
            {
                yield break;
            }
            Apply();
            initialized = true;
        }

        public void Apply()
        {
            foreach (TMP_Text t in GetComponentsInChildren<TMP_Text>(true))
            {
                if (Font)
                {
                    t.font = Font;
                    t.fontStyle &= ~FontStyles.Bold;
                }
            }

            // Labelled buttons get the themed visual behind them; ShiftControlVisual drives
            // its hover/press/disabled states.
            GameObject[] controls = GetComponentsInChildren<MonoBehaviour>(true)
                .Where(x => x is Button || x is Michsky.UI.Heat.PanelButton ||
                    x is Michsky.UI.Heat.ButtonManager)
                .Select(x => x.gameObject)
                .Distinct()
                .ToArray();
            // Distinct means an object with several matching components is handled only once.
            foreach (GameObject button in controls)
            {
                if (button.GetComponent<ShiftControlVisual>() || button.transform.Find("Shift Visual") ||
                    !ButtonVisual)
                {
                    continue;
                }
                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                // Text such as " 3 " trims to "3" and parses as an int, so that button is skipped,
                // while "Play" gets the visual.
                if (!label || string.IsNullOrWhiteSpace(label.text) || int.TryParse(label.text.Trim(), out _))
                {
                    continue; // keep icon-only and number buttons untouched
                }
                GameObject visual = Instantiate(ButtonVisual, button.transform, false);
                visual.name = "Shift Visual";
                RectTransform visualRect = (RectTransform)visual.transform;
                visualRect.anchorMin = Vector2.zero;
                visualRect.anchorMax = Vector2.one;
                visualRect.offsetMin = visualRect.offsetMax = Vector2.zero;
                // As the first child, the visual draws behind the button's own graphics and label.
                visualRect.SetAsFirstSibling();
                foreach (Graphic graphic in visual.GetComponentsInChildren<Graphic>(true))
                {
                    // This lets clicks reach the button beneath rather than stopping on the added
                    // visual.
                    graphic.raycastTarget = false;
                }
                button.AddComponent<ShiftControlVisual>().Visual = visual.GetComponent<Animator>();
                foreach (TMP_Text visualText in visual.GetComponentsInChildren<TMP_Text>(true))
                {
                    visualText.gameObject.SetActive(false);
                }
                if (Font)
                    label.font = Font;
                label.color = Color.white;
            }
        }
    }
}
