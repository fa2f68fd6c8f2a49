/*
 * Keeps each non-bot player's spawned weapons wearing the skins from its networked loadout. Hook
 * subscribes before the first scene load and adds one binder to each non-bot NetworkPlayer that
 * starts. Each binder re-applies skins on its own player's skin-change event, on weapon switch,
 * when PlayerProgressStore changes and every half second of real time. For the owner, Refresh
 * first equips the lobby showcase weapon and sends the local loadout when it differs. Apply then
 * maps the replicated loadout onto every slot for owners and remote players alike.
 */
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Applies the player's weapon skin loadout to their spawned weapon instances and keeps
    /// the owner's loadout synced to the network.
    /// </summary>
    public class PartyWeaponSkinBinder : MonoBehaviour
    {
        /// <summary>
        /// Both come from the same GameObject in Awake; either being null makes Refresh or Apply
        /// return early.
        /// </summary>
        private NetworkPlayer m_Player;
        private PlayerWeaponsManager m_Weapons;
        /// <summary>
        /// Unscaled time of the next periodic Refresh; starting at 0 makes the first Update refresh
        /// at once.
        /// </summary>
        private float m_NextRefresh;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            NetworkPlayer.OnNetworkPlayerStarted -= Attach;
            NetworkPlayer.OnNetworkPlayerStarted += Attach;
        }

        private static void Attach(NetworkPlayer player)
        {
            if (player != null && !player.IsBot && player.GetComponent<PartyWeaponSkinBinder>() == null)
                player.gameObject.AddComponent<PartyWeaponSkinBinder>();
        }

        private void Awake()
        {
            m_Player = GetComponent<NetworkPlayer>();
            m_Weapons = GetComponent<PlayerWeaponsManager>();
        }

        private void OnEnable()
        {
            // These events are static, so the OnDisable unsubscription is what stops a disabled or
            // destroyed binder from being called.
            NetworkPlayer.OnWeaponSkinsChanged += Changed;
            PlayerProgressStore.Changed += Refresh;
            if (m_Weapons != null)
                m_Weapons.OnSwitchedToWeapon += Switched;
        }

        private void OnDisable()
        {
            NetworkPlayer.OnWeaponSkinsChanged -= Changed;
            PlayerProgressStore.Changed -= Refresh;
            if (m_Weapons != null)
                m_Weapons.OnSwitchedToWeapon -= Switched;
        }

        private void Changed(NetworkPlayer player)
        {
            // The event fires for every player, so only this binder's own player triggers Apply.
            if (player == m_Player)
                Apply();
        }

        private void Switched(WeaponController weapon)
        {
            Apply();
        }

        private void Update()
        {
            if (Time.unscaledTime < m_NextRefresh)
                return;
            // Throttles polling: an Update at 10.2 s refreshes and schedules the next refresh for
            // 10.7 s.
            m_NextRefresh = Time.unscaledTime + 0.5f;
            Refresh();
        }

        public void Refresh()
        {
            if (m_Player == null || !m_Player.IsSpawned || m_Player.IsBot)
                return;

            if (m_Player.IsOwner)
            {
                if (m_Player.IsPartyLobbyMode && m_Weapons != null)
                {
                    for (int i = 0; i < m_Weapons.StartingWeapons.Count; i++)
                    {
                        WeaponController weapon = m_Weapons.GetWeaponAtSlotIndex(i);
                        WeaponSkinTarget target = weapon != null ? weapon.GetComponent<WeaponSkinTarget>() : null;
                        // Skips the slot that is already active, so the showcase weapon is
                        // equipped once rather than on every tick; break stops at the first match.
                        if (target != null && target.WeaponId == PlayerProgressStore.ShowcaseWeapon && m_Weapons.ActiveWeaponIndex != i)
                        {
                            m_Weapons.EquipSlotImmediate(i);
                            // After the slot change, the weapon index is reported through the
                            // player and the hand attachment is refreshed.
                            m_Player.NotifyWeaponIndex(i);
                            PlayerHandWeaponAttach attach = GetComponent<PlayerHandWeaponAttach>();
                            attach?.Refresh();
                            break;
                        }
                    }
                }

                string local = PlayerProgressStore.WeaponSkinLoadout;
                // The comparison prevents resending the same loadout every half second once the
                // replicated value matches.
                if (local != m_Player.WeaponSkinLoadout)
                    m_Player.Cmd_SetWeaponSkins(local);
            }

            // Runs for non-owners too, so remote players' weapons follow their replicated loadout.
            Apply();
        }

        private void Apply()
        {
            if (m_Weapons == null || m_Player == null)
                return;

            WeaponSkinCatalog catalog = WeaponSkinCatalog.Instance;
            if (catalog == null)
                return;

            // Entries are indexed by the catalog's weapon index, not by slot: a weapon whose id
            // maps to index 2 reads loadout[2] whatever slot holds it.
            string[] loadout = WeaponSkinCatalog.NormalizeLoadout(m_Player.WeaponSkinLoadout).Split('|');
            for (int i = 0; i < m_Weapons.StartingWeapons.Count; i++)
            {
                WeaponController weapon = m_Weapons.GetWeaponAtSlotIndex(i);
                if (weapon == null)
                    continue;

                WeaponSkinTarget target = weapon.GetComponent<WeaponSkinTarget>();
                if (target == null)
                    continue;

                int weaponIndex = WeaponSkinCatalog.WeaponIndex(target.WeaponId);
                // A negative index means the weapon id is not in the catalog, so that weapon is
                // left untouched.
                if (weaponIndex < 0)
                    continue;

                WeaponSkinCatalog.Skin skin = catalog.Find(loadout[weaponIndex]);
                // When no skin matches, null is passed to the target.
                target.Apply(skin?.Material);
            }
        }
    }
}
