/*
 * Refresh makes sure the body exists, finds its right-hand bone and moves the active weapon under
 * that bone. It does nothing unless both the weapons manager and the anim driver are on this
 * object.
 */
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>Re-parents the player's held weapon to the third-person body's right hand.</summary>
    public class PlayerHandWeaponAttach : MonoBehaviour
    {
        public void Refresh()
        {
            PlayerWeaponsManager weapons = GetComponent<PlayerWeaponsManager>();
            PlayerAnimDriver driver = GetComponent<PlayerAnimDriver>();
            if (weapons == null || driver == null)
                return;
            driver.EnsureBody();
            Transform hand = driver.BodyAnimator != null ? driver.BodyAnimator.GetBoneTransform(HumanBodyBones.RightHand) : null;
            WeaponController weapon = weapons.GetWeaponAtSlotIndex(weapons.ActiveWeaponIndex);
            // Passing false keeps the weapon's local position, rotation and scale, which are now
            // relative to the hand.
            if (hand != null && weapon != null)
                weapon.transform.SetParent(hand, false);
        }
    }
}
