using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>A player's body: its first-person camera, velocity and ground contact.</summary>
    public class PlayerCharacterController : MonoBehaviour
    {
        [Tooltip("The player's first-person camera")]
        public Camera PlayerCamera;

        public Vector3 CharacterVelocity { get; set; }

        public bool IsGrounded { get; private set; }
    }
}
