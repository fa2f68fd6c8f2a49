using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>A weapon instance held by a player.</summary>
    public class WeaponController : MonoBehaviour
    {
        [Tooltip("Tip of the weapon, where shots and the muzzle flash come from")]
        public Transform WeaponMuzzle;

        [Tooltip("Muzzle flash spawned at the muzzle on each shot")]
        public GameObject MuzzleFlashPrefab;

        [Tooltip("How far each shot kicks the weapon back")]
        [Range(0f, 2f)]
        public float RecoilForce = 1f;

        /// <summary>The player object holding this weapon.</summary>
        public GameObject Owner { get; set; }
    }
}
