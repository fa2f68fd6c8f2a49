// Stand-in for AdvancedPeopleSystem: CharacterSettings (the body a character is built on, e.g. "Male").
using System;

namespace AdvancedPeopleSystem
{
    /// <summary>The base body of a character; the game reads its name ("Male"/"Female").</summary>
    [Serializable]
    public class CharacterSettings
    {
        public string name;
    }
}
