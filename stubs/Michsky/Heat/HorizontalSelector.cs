// Stand-in for Michsky UI Heat: HorizontalSelector (a left/right choice among titled items).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.UI.Heat
{
    /// <summary>
    /// A choice among items; index is the chosen one and label shows its title after UpdateUI.
    /// onValueChanged carries the new index when the choice changes.
    /// </summary>
    public class HorizontalSelector : MonoBehaviour
    {
        [Serializable]
        public class Item
        {
            public string itemTitle = "Item Title";
        }

        public List<Item> items = new List<Item>();
        public int index;
        public int defaultIndex;
        public TMP_Text label;
        public bool saveSelected;
        public bool invokeOnAwake;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        private void Awake()
        {
            if (items == null || items.Count == 0)
                return;
            index = Mathf.Clamp(defaultIndex, 0, items.Count - 1);
            UpdateUI();
            if (invokeOnAwake)
                onValueChanged.Invoke(index);
        }

        /// <summary>Writes the chosen item's title into label.</summary>
        public void UpdateUI()
        {
            if (label == null || items == null || index < 0 || index >= items.Count || items[index] == null)
                return;
            label.text = items[index].itemTitle;
        }
    }
}
