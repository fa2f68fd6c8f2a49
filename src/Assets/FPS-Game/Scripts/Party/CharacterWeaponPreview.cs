/*
 * Select turns a weapon index into an id through the catalogue's WeaponIds, then shows only the
 * guns whose WeaponId equals that id and puts the skin on them, hiding every other gun.
 */
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>Shows the gun models next to the wardrobe preview: the chosen weapon wearing the chosen skin.</summary>
    public class CharacterWeaponPreview : MonoBehaviour
    {
        public WeaponSkinTarget[] Guns;

        public void Select(int weaponIndex, Material skin)
        {
            if (Guns == null)
                return;
            // An index of -1 or 3 (with three ids) gives a null id, so every gun that carries an
            // id is hidden.
            string weaponId = weaponIndex >= 0 && weaponIndex < WeaponSkinCatalog.WeaponIds.Length ? WeaponSkinCatalog.WeaponIds[weaponIndex] : null;
            foreach (WeaponSkinTarget gun in Guns)
            {
                if (gun == null)
                    continue;
                bool shown = gun.WeaponId == weaponId;
                gun.gameObject.SetActive(shown);
                if (shown)
                    gun.Apply(skin);
            }
        }
    }
}
