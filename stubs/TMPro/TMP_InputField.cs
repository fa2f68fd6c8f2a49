// Stand-in for TextMeshPro's TMP_InputField and TMP_Dropdown: the field's text and focus flag; the dropdown's options
// and value, raising onValueChanged when the value changes (SetValueWithoutNotify does not).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// ActivateInputField focuses at once here, unlike TextMeshPro, which activates the field on
    /// its next update, and dropdown changes refresh no shown caption.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        string m_Text = "";

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = true;

        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        List<OptionData> m_Options = new List<OptionData>();
        int m_Value;

        public List<OptionData> options
        {
            get => m_Options;
            set => m_Options = value ?? new List<OptionData>();
        }

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
        }

        public void AddOptions(List<string> optionList)
        {
            foreach (string option in optionList) m_Options.Add(new OptionData(option));
        }

        void Set(int input, bool sendCallback)
        {
            if (input == m_Value || m_Options.Count == 0) return;
            // The floor is always 0 here, while TextMeshPro allows -1 when the dropdown has a
            // placeholder.
            m_Value = Mathf.Clamp(input, 0, m_Options.Count - 1);
            if (sendCallback) onValueChanged.Invoke(m_Value);
        }
    }
}
