using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>The local player's look settings (pushed from the settings store by the menus).</summary>
    public class PlayerInputHandler : MonoBehaviour
    {
        [Tooltip("Mouse and stick look speed")]
        public float LookSensitivity = 1f;

        [Tooltip("Push forward to look down")]
        public bool InvertYAxis = false;
    }
}
