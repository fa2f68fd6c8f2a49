/*
 * Binds a prebuilt menu hierarchy to settings delegates. Find locates the component and caches its
 * Categories, Content and Actions children. Page then registers each content page with the sidebar
 * tab of the same name. Choice, Switch and Slider wire row controls to getter and setter
 * delegates, and each adds a refresher to one shared list. Every user change calls Refresh, which
 * reruns all refreshers so labels, colors and slider positions match current values.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    public sealed class PartyMenuTheme : MonoBehaviour
    {
        [SerializeField]
        private bool ShowAllPages;

        [SerializeField]
        private Color Background = new Color(0.035f, 0.05f, 0.075f, 0.97f);

        [SerializeField]
        private Color Surface = new Color(0.055f, 0.075f, 0.11f, 1f);

        [SerializeField]
        private Color Selected = new Color(0.08f, 0.4f, 0.52f, 1f);

        private Transform m_Sidebar;
        private Transform m_Body;
        private Transform m_Footer;
        /// <summary>
        /// Each Choice, Switch or Slider call appends here and nothing removes entries, so binding
        /// a row twice leaves two refreshers for it.
        /// </summary>
        private readonly List<System.Action> m_Refresh = new List<System.Action>();
        /// <summary>
        /// m_Pages and m_Tabs grow together in Page, so index i in both lists means the same page,
        /// which SelectPage relies on.
        /// </summary>
        private readonly List<GameObject> m_Pages = new List<GameObject>();
        private readonly List<Image> m_Tabs = new List<Image>();

        private void Resolve()
        {
            m_Sidebar = transform.Find("Categories");
            m_Body = transform.Find("Content");
            m_Footer = transform.Find("Actions");
        }

        public static PartyMenuTheme Find(Transform root)
        {
            var theme = root.GetComponentInChildren<PartyMenuTheme>(true);
            if (theme != null)
                theme.Resolve();
            else
                Debug.LogError("Build the editable menu hierarchy before opening this panel.", root);
            return theme;
        }

        public void Refresh()
        {
            foreach (var item in m_Refresh)
                item();
        }

        /// <summary>
        /// Throws when the page is missing. The tab listener captures this page's index, and
        /// SelectPage(0) runs after every registration, so the first registered page stays shown.
        /// </summary>
        public Transform Page(string name)
        {
            Resolve();
            var page = m_Body.Find(name);
            if (page == null)
                throw new System.InvalidOperationException("Missing menu page: " + name);
            int index = m_Pages.Count;
            m_Pages.Add(page.gameObject);
            var tab = m_Sidebar.Find(name).GetComponent<Button>();
            tab.onClick.RemoveAllListeners();
            tab.onClick.AddListener(() => SelectPage(index));
            m_Tabs.Add(tab.GetComponent<Image>());
            SelectPage(0);
            return page;
        }

        private void SelectPage(int index)
        {
            for (int i = 0; i < m_Pages.Count; i++)
            {
                // With ShowAllPages set, every page stays active and only the tab colors mark the
                // selection.
                m_Pages[i].SetActive(ShowAllPages || i == index);
                m_Tabs[i].color = i == index ? Selected : Surface;
            }
        }

        public void Action(string text, UnityAction action, bool primary = false)
        {
            // The footer button is found by a child name equal to the action text, and its old
            // listeners are replaced.
            var button = m_Footer.Find(text).GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(action);
        }

        public static bool HasRow(Transform page, string label)
        {
            // A row counts only if it has a Control child, and a null page gives false.
            return page != null && page.Find(label + "/Control") != null;
        }

        public void Choice(Transform page, string label, string[] values, System.Func<int> get, UnityAction<int> set)
        {
            var button = page.Find(label + "/Control").GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                set((Mathf.Clamp(get(), 0, values.Length - 1) + 1) % values.Length);
                Refresh();
            });
            var text = button.GetComponentInChildren<TMP_Text>(true);
            // Shows the current value in upper case followed by an arrow, e.g. "EASY   >".
            m_Refresh.Add(() => text.text = values[Mathf.Clamp(get(), 0, values.Length - 1)].ToUpperInvariant() + "   >");
        }

        public void Switch(Transform page, string label, System.Func<bool> get, UnityAction<bool> set)
        {
            var button = page.Find(label + "/Control").GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                set(!get());
                Refresh();
            });
            var text = button.GetComponentInChildren<TMP_Text>(true);
            m_Refresh.Add(() =>
            {
                text.text = get() ? "ON" : "OFF";
                // The button background turns the Selected color when the switch is on and the
                // Surface color when it is off.
                button.GetComponent<Image>().color = get() ? Selected : Surface;
            });
        }

        public void Slider(Transform page, string label, float min, float max, System.Func<float> get, UnityAction<float> set, bool percent = true)
        {
            var row = page.Find(label);
            var slider = row.Find("Slider").GetComponent<Slider>();
            var value = row.Find("Value").GetComponent<TMP_Text>();
            slider.onValueChanged.RemoveAllListeners();
            slider.onValueChanged.AddListener(v =>
            {
                set(v);
                Refresh();
            });
            m_Refresh.Add(() =>
            {
                // The write skips onValueChanged, so a refresh does not call set and Refresh
                // again.
                slider.SetValueWithoutNotify(get());
                // A value of 0.75 shows as "75%", or as "0.75" when percent is false.
                value.text = percent ? $"{get() * 100f:0}%" : $"{get():0.00}";
            });
        }

        public void Mode(Transform page, string title, string description, UnityAction action)
        {
            // Only the text before the first '/' names the button, so "Arcade / Fast" looks up
            // "Arcade".
            var button = page.Find(title.Split('/')[0].Trim()).GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(action);
        }
    }
}
