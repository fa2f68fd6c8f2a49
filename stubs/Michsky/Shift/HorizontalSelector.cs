// Stand-in for Michsky UI Shift: HorizontalSelector (a left/right choice among titled items).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Michsky.UI.Shift
{
    /// <summary>
    /// A choice among items. Each item carries its own onValueChanged event, invoked when that
    /// item becomes the chosen one; the chosen title is shown by the child texts "Text" and
    /// "Text Helper".
    /// </summary>
    public class HorizontalSelector : MonoBehaviour
    {
        [Serializable]
        public class Item
        {
            public string itemTitle = "Item Title";
            public UnityEvent onValueChanged = new UnityEvent();
        }

        public List<Item> itemList = new List<Item>();
        public int index;
        public int defaultIndex;
        public bool saveValue;
        public bool invokeAtStart;
        public Transform indicatorParent;

        private void Start()
        {
            if (itemList.Count == 0)
                return;
            index = Mathf.Clamp(index, 0, itemList.Count - 1);
            UpdateUI();
            if (invokeAtStart && itemList[index] != null)
                itemList[index].onValueChanged.Invoke();
        }

        /// <summary>Writes the chosen title into the "Text" and "Text Helper" children.</summary>
        public void UpdateUI()
        {
            if (itemList.Count == 0 || index < 0 || index >= itemList.Count || itemList[index] == null)
                return;
            string title = itemList[index].itemTitle;
            foreach (string child in new[] { "Text", "Text Helper" })
            {
                Transform found = transform.Find(child);
                TMP_Text text = found != null ? found.GetComponent<TMP_Text>() : null;
                if (text != null)
                    text.text = title;
            }
        }
    }
}
