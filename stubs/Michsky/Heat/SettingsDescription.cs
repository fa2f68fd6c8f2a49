// Stand-in for Michsky UI Heat: SettingsDescription (the title/description of a settings row).
using UnityEngine;

namespace Michsky.UI.Heat
{
    /// <summary>
    /// Marks a settings row and holds its title, which the game reads (by reflection) to know
    /// which setting the row's control drives.
    /// </summary>
    public class SettingsDescription : MonoBehaviour
    {
        [SerializeField] private string title = "Title";
    }
}
