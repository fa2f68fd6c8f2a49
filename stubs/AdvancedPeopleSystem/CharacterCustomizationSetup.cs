// Stand-in for AdvancedPeopleSystem: CharacterCustomizationSetup (home of the setup file format).
namespace AdvancedPeopleSystem
{
    /// <summary>A character's saved setup; the game only names its file formats.</summary>
    public class CharacterCustomizationSetup
    {
        public enum CharacterFileSaveFormat
        {
            JSON
        }
    }
}
