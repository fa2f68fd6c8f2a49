/*
 * One tile in the customize UI grid: Bind records its owner, element type and index, sets the
 * label and selection look, and wires the click. A click either clears the current category, for a
 * "none" tile, or asks the owner to select this element.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using AdvancedPeopleSystem;

namespace Unity.FPS.Party
{
    public class PartyCharacterSlot : MonoBehaviour
    {
        [SerializeField] private Image _icon;
        [SerializeField] private Image _background;
        [SerializeField] private Image _selectionRing;
        [SerializeField] private GameObject _checkmark;
        [SerializeField] private TMP_Text _label;
        [SerializeField] private Button _button;

        [SerializeField] private Color _normalColor = new Color(0.06f, 0.09f, 0.15f, 0.95f);
        [SerializeField] private Color _selectedColor = new Color(0.04f, 0.14f, 0.28f, 0.98f);
        [SerializeField] private Color _selectedRingColor = new Color(0.0f, 0.47f, 1f, 1f);

        private PartyCharacterCustomizeUI m_Owner;
        private CharacterElementType m_Type;
        /// <summary>
        /// Serialized, so an index set in the inspector is what PresetIndex reports until Bind
        /// overwrites it.
        /// </summary>
        [SerializeField] private int m_Index;
        private bool m_IsNone;

        public int PresetIndex => m_Index;

        public void Bind(PartyCharacterCustomizeUI owner, CharacterElementType type, int index, string label, bool selected, bool isNone = false)
        {
            m_Owner = owner;
            m_Type = type;
            m_Index = index;
            m_IsNone = isNone;

            if (_label != null)
                _label.text = label ?? string.Empty;

            if (_icon != null)
                _icon.enabled = _icon.sprite != null;

            // Background color, ring and checkmark all follow the one selected flag.
            SetSelected(selected);

            if (_button != null)
            {
                // Clearing before adding keeps rebinding a pooled tile from stacking click
                // handlers; it also drops any listeners that were added elsewhere.
                _button.onClick.RemoveAllListeners();
                _button.onClick.AddListener(OnClicked);
            }
        }

        public void SetSelected(bool selected)
        {
            if (_background != null)
                _background.color = selected ? _selectedColor : _normalColor;

            if (_selectionRing != null)
                _selectionRing.enabled = selected;

            if (_checkmark != null)
                _checkmark.SetActive(selected);
        }

        private void OnClicked()
        {
            // A tile that was never bound ignores clicks.
            if (m_Owner == null)
                return;

            if (m_IsNone)
            {
                m_Owner.ClearCurrentCategory();
                return;
            }

            m_Owner.SelectElement(m_Type, m_Index);
        }
    }
}
