/*
 * Holds three serialized first-person offsets, with scale defaulting to one. GetOrNull returns the
 * weapon's pose component, or null for a null weapon or one without the component.
 */
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Per-weapon first-person hold offsets, on the weapon's object.</summary>
    public class WeaponHoldPose : MonoBehaviour
    {
        public Vector3 FpsLocalPosition;
        public Vector3 FpsLocalEuler;
        public Vector3 FpsLocalScale = Vector3.one;

        public static WeaponHoldPose GetOrNull(WeaponController weapon)
        {
            return weapon != null ? weapon.GetComponent<WeaponHoldPose>() : null;
        }
    }
}
