/*
 * On its first call, Apply caches every child renderer, inactive ones included, together with its
 * original shared materials. Each later call rebuilds each renderer's array from that saved copy,
 * either filled with the skin or left as the originals.
 */
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Marks a weapon model and puts a skin's material on its renderers; Apply(null) = factory skin.</summary>
    public class WeaponSkinTarget : MonoBehaviour
    {
        [SerializeField] private string _weaponId = "blaster";

        private Renderer[] m_Renderers;
        private Material[][] m_Factory;

        public string WeaponId => _weaponId;

        public void Apply(Material skin)
        {
            if (m_Renderers == null)
            {
                m_Renderers = GetComponentsInChildren<Renderer>(true);
                // This snapshot is taken only once, so a later skin always replaces the factory
                // look instead of a previous skin.
                m_Factory = System.Array.ConvertAll(m_Renderers, r => r.sharedMaterials);
            }
            for (int i = 0; i < m_Renderers.Length; i++)
            {
                if (m_Renderers[i] == null)
                    continue;
                // The clone keeps the stored factory arrays unchanged. A renderer with three
                // material slots gets three copies of the skin.
                Material[] materials = (Material[])m_Factory[i].Clone();
                if (skin != null)
                    System.Array.Fill(materials, skin);
                m_Renderers[i].sharedMaterials = materials;
            }
        }
    }
}
