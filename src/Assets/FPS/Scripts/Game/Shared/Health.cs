/*
 * Start sets CurrentHealth to MaxHealth, so it reads 0 until Start has run.
 */
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Hit points of a player.</summary>
    public class Health : MonoBehaviour
    {
        [Tooltip("Hit points at full health")]
        public float MaxHealth = 10f;

        public float CurrentHealth { get; set; }

        void Start()
        {
            CurrentHealth = MaxHealth;
        }
    }
}
