// Stand-in for AdvancedPeopleSystem: CharacterElementType (the kinds of parts a character wears).
namespace AdvancedPeopleSystem
{
    /// <summary>The slots a character fills with one element preset each (or none).</summary>
    public enum CharacterElementType
    {
        Head,
        Hair,
        Beard,
        Shirt,
        Pants,
        Shoes,
        Hat,
        Accessory,
        Backpack,
        Torso,
        Legs,
        Mask,
        Base,
        FullBody,
        Accessories
    }
}
