using System;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// The weapon skins on sale (Resources "WeaponSkinCatalog"). A skin is unlocked once and can
    /// be equipped on every weapon; a loadout is one skin id per weapon, joined by '|'.
    /// </summary>
    [CreateAssetMenu(menuName = "PitchFire/Weapon Skin Catalog")]
    public class WeaponSkinCatalog : ScriptableObject
    {
        public enum Rarity { Common, Rare, Epic, Legendary }

        [Serializable]
        public class Skin
        {
            [SerializeField] private string _id;
            [SerializeField] private string _name;
            [SerializeField] private string _description;
            [SerializeField] private int _price;
            [SerializeField] private Rarity _rarity;
            [SerializeField] private Sprite[] _previews = new Sprite[3];
            [SerializeField] private Material _material;

            public string Id => _id;
            public string Name => _name;
            public string Description => _description;
            public int Price => _price;
            public Rarity Rarity => _rarity;

            /// <summary>One preview per weapon, in <see cref="WeaponIds"/> order.</summary>
            public Sprite[] Previews => _previews;

            /// <summary>The material put on the weapon; null keeps the factory look.</summary>
            public Material Material => _material;

            /// <summary>The key the player's unlocks keep for this skin.</summary>
            public string OwnershipKey => "weaponskin." + _id;
        }

        /// <summary>The skin every weapon has without buying anything.</summary>
        public const string FactorySkinId = "factory";

        const string ResourcePath = "WeaponSkinCatalog";

        static WeaponSkinCatalog s_Instance;

        /// <summary>The weapons a skin can go on, in loadout order.</summary>
        public static string[] WeaponIds { get; } = { "blaster", "shotgun", "launcher" };

        [SerializeField] private Skin[] _skins = Array.Empty<Skin>();

        /// <summary>The shipped catalogue, or null when the build has none.</summary>
        public static WeaponSkinCatalog Instance
        {
            get
            {
                if (s_Instance == null)
                    s_Instance = Resources.Load<WeaponSkinCatalog>(ResourcePath);
                return s_Instance;
            }
        }

        public Skin[] Skins => _skins ?? Array.Empty<Skin>();

        /// <summary>Index of a weapon in <see cref="WeaponIds"/>, -1 if unknown.</summary>
        public static int WeaponIndex(string weaponId)
        {
            return string.IsNullOrEmpty(weaponId) ? -1 : Array.IndexOf(WeaponIds, weaponId);
        }

        /// <summary>One skin id per weapon; missing or empty entries become the factory skin.</summary>
        public static string NormalizeLoadout(string loadout)
        {
            string[] parts = (loadout ?? "").Split('|');
            string[] result = new string[WeaponIds.Length];
            for (int i = 0; i < result.Length; i++)
            {
                string id = i < parts.Length ? parts[i].Trim() : "";
                result[i] = id.Length > 0 ? id : FactorySkinId;
            }
            return string.Join("|", result);
        }

        public static Color RarityColor(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Rare: return new Color(0.25f, 0.55f, 1f);
                case Rarity.Epic: return new Color(0.7f, 0.35f, 1f);
                case Rarity.Legendary: return new Color(1f, 0.62f, 0.15f);
                default: return new Color(0.7f, 0.74f, 0.8f);
            }
        }

        /// <summary>The skin with this id, or null.</summary>
        public Skin Find(string skinId)
        {
            if (string.IsNullOrEmpty(skinId))
                return null;
            foreach (Skin skin in Skins)
            {
                if (skin != null && skin.Id == skinId)
                    return skin;
            }
            return null;
        }
    }
}
