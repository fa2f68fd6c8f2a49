// Stand-in for AdvancedPeopleSystem: the record of which element a character wears in each slot.
using System;
using System.Collections.Generic;

namespace AdvancedPeopleSystem
{
    /// <summary>The chosen preset index per slot; -1 means the slot is empty.</summary>
    public class CharacterSelectedElements
    {
        private readonly Dictionary<CharacterElementType, int> m_Indices = new Dictionary<CharacterElementType, int>();

        public int GetSelectedIndex(CharacterElementType type)
        {
            int index;
            return m_Indices.TryGetValue(type, out index) ? index : -1;
        }

        internal void SetSelectedIndex(CharacterElementType type, int index)
        {
            m_Indices[type] = index < 0 ? -1 : index;
        }

        internal CharacterSelectedElements Copy()
        {
            CharacterSelectedElements copy = new CharacterSelectedElements();
            foreach (KeyValuePair<CharacterElementType, int> pair in m_Indices)
                copy.m_Indices[pair.Key] = pair.Value;
            return copy;
        }
    }
}
