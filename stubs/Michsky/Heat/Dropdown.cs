// Stand-in for Michsky UI Heat: Dropdown (a list of named items with one selected).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.UI.Heat
{
    /// <summary>
    /// A dropdown: items, the selected index, and onValueChanged raised with the index chosen
    /// through SetDropdownIndex.
    /// </summary>
    public class Dropdown : MonoBehaviour
    {
        [Serializable]
        public class Item
        {
            public string itemName = "Item Name";
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        public List<Item> items = new List<Item>();
        public int selectedItemIndex;
        public bool saveSelected;
        public bool invokeOnEnable;
        public bool initOnEnable = true;
        public bool updateOnEnable = true;
        public DropdownEvent onValueChanged = new DropdownEvent();

        [NonSerialized] private bool m_Initialized;

        private void OnEnable()
        {
            if (initOnEnable || (updateOnEnable && m_Initialized))
                Initialize();
            if (invokeOnEnable && onValueChanged != null && items.Count > 0)
                onValueChanged.Invoke(selectedItemIndex);
        }

        /// <summary>Builds the list from items and keeps the selection inside it.</summary>
        public void Initialize()
        {
            // Only the selection is clamped here. Unlike the kit's Initialize, this stub creates
            // no item objects.
            m_Initialized = true;
            if (items.Count == 0)
                selectedItemIndex = 0;
            else
                selectedItemIndex = Mathf.Clamp(selectedItemIndex, 0, items.Count - 1);
        }

        /// <summary>Selects the item at index and raises onValueChanged with it.</summary>
        public void SetDropdownIndex(int index)
        {
            if (items.Count == 0)
                return;
            selectedItemIndex = Mathf.Clamp(index, 0, items.Count - 1);
            if (onValueChanged != null)
                onValueChanged.Invoke(selectedItemIndex);
        }
    }
}
