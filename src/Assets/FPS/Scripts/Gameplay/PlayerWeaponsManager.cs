using System.Collections.Generic;
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// A player's weapon slots: the starting weapons are spawned under the weapon socket, one
    /// is held at a time, and the player camera uses <see cref="DefaultFov"/>.
    /// </summary>
    public class PlayerWeaponsManager : MonoBehaviour
    {
        [Tooltip("Weapons the player spawns with, one per slot")]
        public List<WeaponController> StartingWeapons = new List<WeaponController>();

        [Tooltip("Parent of the held weapons")]
        public Transform WeaponParentSocket;

        [Tooltip("Camera field of view (set from the settings)")]
        public float DefaultFov = 60f;

        /// <summary>Raised when a weapon becomes the held one.</summary>
        public UnityAction<WeaponController> OnSwitchedToWeapon;

        public int ActiveWeaponIndex { get; private set; } = -1;

        WeaponController[] m_WeaponSlots = new WeaponController[0];
        PlayerCharacterController m_Controller;

        /// <summary>The weapons manager of the player this machine controls (its input is live).</summary>
        public static PlayerWeaponsManager FindLocalManager()
        {
            foreach (PlayerWeaponsManager manager in FindObjectsByType<PlayerWeaponsManager>(FindObjectsSortMode.None))
            {
                PlayerInputHandler input = manager.GetComponent<PlayerInputHandler>();
                if (input != null && input.isActiveAndEnabled)
                    return manager;
            }
            return null;
        }

        void Start()
        {
            m_Controller = GetComponent<PlayerCharacterController>();
            m_WeaponSlots = new WeaponController[StartingWeapons.Count];
            Transform socket = WeaponParentSocket != null ? WeaponParentSocket : transform;
            for (int i = 0; i < StartingWeapons.Count; i++)
            {
                if (StartingWeapons[i] == null)
                    continue;
                WeaponController weapon = Instantiate(StartingWeapons[i], socket);
                weapon.Owner = gameObject;
                weapon.gameObject.SetActive(false);
                m_WeaponSlots[i] = weapon;
            }
            if (m_WeaponSlots.Length > 0)
                EquipSlotImmediate(0);
        }

        void LateUpdate()
        {
            if (m_Controller != null && m_Controller.PlayerCamera != null)
                m_Controller.PlayerCamera.fieldOfView = DefaultFov;
        }

        public WeaponController GetWeaponAtSlotIndex(int index)
        {
            return index >= 0 && index < m_WeaponSlots.Length ? m_WeaponSlots[index] : null;
        }

        /// <summary>Holds the weapon of a slot at once, without the switch animation.</summary>
        public void EquipSlotImmediate(int index)
        {
            WeaponController weapon = GetWeaponAtSlotIndex(index);
            if (weapon == null)
                return;
            WeaponController previous = GetWeaponAtSlotIndex(ActiveWeaponIndex);
            if (previous != null && previous != weapon)
                previous.gameObject.SetActive(false);
            ActiveWeaponIndex = index;
            weapon.gameObject.SetActive(true);
            OnSwitchedToWeapon?.Invoke(weapon);
        }
    }
}
