// Stand-in for Michsky UI Heat: ButtonManager (the kit's styled button; the game only tests for the type).
using UnityEngine;

namespace Michsky.UI.Heat
{
    /// <summary>The kit's button. The game only recognises it among a panel's controls.</summary>
    public class ButtonManager : MonoBehaviour
    {
    }
}
