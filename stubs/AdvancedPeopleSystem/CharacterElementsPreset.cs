// Stand-in for AdvancedPeopleSystem: CharacterElementsPreset (one wearable element of a slot).
using System;

namespace AdvancedPeopleSystem
{
    /// <summary>One element a slot can wear: its name and the body parts it covers up.</summary>
    [Serializable]
    public class CharacterElementsPreset
    {
        public string name;
        public string[] hideParts = new string[0];
    }
}
