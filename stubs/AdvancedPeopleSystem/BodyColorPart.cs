// Stand-in for AdvancedPeopleSystem: BodyColorPart (the body colours a character has).
namespace AdvancedPeopleSystem
{
    /// <summary>
    /// The colourable parts of a character. The game's comments rely on Skin = 0 and Hair = 2.
    /// </summary>
    public enum BodyColorPart
    {
        Skin = 0,
        Hair = 2,
        Palette2 = 3
    }
}
