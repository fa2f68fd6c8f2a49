// Stand-in for Michsky UI Shift: MainPanelManager (a set of named pages, one shown at a time).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Michsky.UI.Shift
{
    /// <summary>
    /// Holds a list of pages. Opening a page by name activates its panelObject, deactivates the
    /// others and records its position in currentPanelIndex.
    /// </summary>
    public class MainPanelManager : MonoBehaviour
    {
        [Serializable]
        public class PanelItem
        {
            /// <summary>The name OpenPanel looks for (the panel object's name when empty).</summary>
            public string panelName;
            public GameObject panelObject;
            public GameObject buttonObject;
        }

        public List<PanelItem> panels = new List<PanelItem>();

        [SerializeField] private int m_CurrentPanelIndex;
        [NonSerialized] private bool m_Opened;

        public int currentPanelIndex
        {
            get { return m_CurrentPanelIndex; }
        }

        private void Start()
        {
            // The first page (or the one already chosen) is the one on show.
            if (!m_Opened && panels.Count > 0)
                Show(Mathf.Clamp(m_CurrentPanelIndex, 0, panels.Count - 1));
        }

        public void OpenFirstTab()
        {
            if (panels.Count > 0)
                Show(0);
        }

        public void OpenPanel(string panelName)
        {
            for (int i = 0; i < panels.Count; i++)
            {
                if (string.Equals(NameOf(panels[i]), panelName, StringComparison.Ordinal))
                {
                    Show(i);
                    return;
                }
            }
        }

        private static string NameOf(PanelItem item)
        {
            if (item == null)
                return null;
            if (!string.IsNullOrEmpty(item.panelName))
                return item.panelName;
            return item.panelObject != null ? item.panelObject.name : null;
        }

        private void Show(int index)
        {
            m_Opened = true;
            m_CurrentPanelIndex = index;
            for (int i = 0; i < panels.Count; i++)
            {
                GameObject page = panels[i] != null ? panels[i].panelObject : null;
                if (page != null && i != index && page.activeSelf)
                    page.SetActive(false);
            }
            GameObject shown = panels[index] != null ? panels[index].panelObject : null;
            if (shown != null && !shown.activeSelf)
                shown.SetActive(true);
        }
    }
}
