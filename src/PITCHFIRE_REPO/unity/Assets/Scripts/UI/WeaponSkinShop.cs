/*
 * Weapon skin shop page of the character customization UI. The player picks a weapon tab and a
 * skin card; Refresh redraws cards, details and the equip button from WeaponSkinCatalog and
 * PlayerProgressStore. Selection state is two indices: m_Weapon into WeaponSkinCatalog.WeaponIds
 * and m_Selected into the catalog's skins. Refresh runs after clicks and on every
 * PlayerProgressStore.Changed while enabled, and returns early while the page is hidden.
 */
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Unity.FPS.Party
{
    public class WeaponSkinShop:MonoBehaviour
    {
        [System.Serializable] public class Card { public Button Button;public Image Preview,Background,Accent;public TMP_Text Name,Rarity,Price; }
        public GameObject Page;
        public GameObject WardrobeScroll;
        public Button CategoryButton,EquipButton;public Button[] WeaponButtons;public Card[] Cards;
        public Image LargePreview;
        public TMP_Text SkinName,RarityLabel,Description,Balance,EquipLabel;
        /// <summary>
        /// Taken from the same GameObject in Awake; Show and the purchase confirmation depend on
        /// it.
        /// </summary>
        private PartyCharacterCustomizeUI m_Owner;
        private int m_Weapon,m_Selected;

        private void Awake()
        {
            m_Owner=GetComponent<PartyCharacterCustomizeUI>();
            CategoryButton.onClick.AddListener(Show);EquipButton.onClick.AddListener(Equip);
            // Copying i into index gives each listener its own value; choosing a weapon tab also
            // stores it as the showcase weapon.
            for(int i=0;i<WeaponButtons.Length;i++){int index=i;WeaponButtons[i].onClick.AddListener(()=>{m_Weapon=index;PlayerProgressStore.SetShowcaseWeapon(WeaponSkinCatalog.WeaponIds[index]);Refresh();});}
            for(int i=0;i<Cards.Length;i++){int index=i;Cards[i].Button.onClick.AddListener(()=>{m_Selected=index;Refresh();});}
        }
        /// <summary>
        /// Subscribing only while enabled stops a disabled shop from redrawing on progress changes.
        /// </summary>
        private void OnEnable()=>PlayerProgressStore.Changed+=Refresh;private void OnDisable()=>PlayerProgressStore.Changed-=Refresh;
        public void Show(){m_Owner.ShowWeaponSkins();WardrobeScroll.SetActive(false);Page.SetActive(true);Refresh();}public void Hide(){if(Page!=null)Page.SetActive(false);if(WardrobeScroll!=null)WardrobeScroll.SetActive(true);}
        public void Refresh()
        {
            if(Page == null || !Page.activeSelf)
                return;
            WeaponSkinCatalog c=WeaponSkinCatalog.Instance;if(c==null||c.Skins.Length==0)return;
            // The clamp keeps the selection valid if the catalog has fewer skins than the last
            // chosen card; eqId is the skin equipped on the current weapon.
            m_Selected=Mathf.Clamp(m_Selected,0,c.Skins.Length-1);string eqId=PlayerProgressStore.EquippedWeaponSkin(WeaponSkinCatalog.WeaponIds[m_Weapon]);
            Balance.text=PlayerProgressStore.Coins+" COINS  •  UNLOCK ONCE, USE ON EVERY GUN";
            // Cards past the end of the catalog are hidden rather than filled.
            for(int i=0;i<Cards.Length;i++)
            {Card card=Cards[i];bool ok=i<c.Skins.Length;card.Button.gameObject.SetActive(ok);if(!ok)continue;WeaponSkinCatalog.Skin s=c.Skins[i];bool owned=Owned(s);
             card.Name.text=s.Name.ToUpperInvariant();card.Rarity.text=s.Rarity.ToString().ToUpperInvariant();card.Rarity.color=card.Accent.color=WeaponSkinCatalog.RarityColor(s.Rarity);
             // Price label priority is equipped, then free, then owned, then price, so an equipped
             // free skin reads EQUIPPED.
             card.Price.text=s.Id==eqId?"EQUIPPED":s.Price==0?"DEFAULT / FREE":owned?"OWNED":s.Price+" COINS";card.Preview.sprite=s.Previews[m_Weapon];card.Background.color=i==m_Selected?new Color(.08f,.3f,.4f):new Color(.035f,.055f,.09f);}
            for(int i=0;i<WeaponButtons.Length;i++)WeaponButtons[i].GetComponent<Image>().color=i==m_Weapon?new Color(.07f,.4f,.55f):new Color(.045f,.075f,.12f);
            WeaponSkinCatalog.Skin sel=c.Skins[m_Selected];SkinName.text=sel.Name.ToUpperInvariant();RarityLabel.text=sel.Rarity.ToString().ToUpperInvariant();RarityLabel.color=WeaponSkinCatalog.RarityColor(sel.Rarity);
            Description.text=sel.Description+"\n\nApplies to "+WeaponSkinCatalog.WeaponIds[m_Weapon].ToUpperInvariant()+". Visible to other players.";LargePreview.sprite=sel.Previews[m_Weapon];
            // The equip button is disabled only when the selected skin is already on this weapon.
            GetComponent<CharacterWeaponPreview>()?.Select(m_Weapon,sel.Material);bool equipped=sel.Id==eqId;EquipLabel.text=equipped?"EQUIPPED":Owned(sel)?"EQUIP":"BUY & EQUIP • "+sel.Price;EquipButton.interactable=!equipped;
        }
        /// <summary>
        /// Price 0 counts as owned without any purchase record.
        /// </summary>
        private static bool Owned(WeaponSkinCatalog.Skin skin)=>skin.Price==0||PlayerProgressStore.OwnsCosmetic(skin.OwnershipKey);
        /// <summary>
        /// Owned skins are equipped at once; otherwise a confirmation popup handles the purchase.
        /// </summary>
        private void Equip()
        {
            WeaponSkinCatalog.Skin s=WeaponSkinCatalog.Instance.Skins[m_Selected];string weapon=WeaponSkinCatalog.WeaponIds[m_Weapon];
            if(Owned(s)){PlayerProgressStore.EquipWeaponSkin(weapon,s.Id);Refresh();return;}
            PopupManager.Popup_Show(new PopupContent("UNLOCK "+s.Name.ToUpperInvariant(),s.Rarity+" finish • "+s.Price+" coins.\nPermanent unlock for all weapons. Equip on "+weapon.ToUpperInvariant()+"?",false,()=>
            {
                // The confirmation can outlive the shop; never spend coins or
                // mutate ownership once the popup has escaped the UI.
                if(!m_Owner.IsOpen || !Page.activeInHierarchy) return;
                // On failure the shortfall is shown, for example price 500 with 320 coins gives
                // 180; Max keeps it from going negative. Refresh follows either outcome.
                if(PlayerProgressStore.TryBuyCosmetic(s.OwnershipKey,s.Price)){PlayerProgressStore.EquipWeaponSkin(weapon,s.Id);}
                else PopupManager.Popup_Show(new PopupContent("NOT ENOUGH COINS","Earn coins by playing matches. You need "+Mathf.Max(0,s.Price-PlayerProgressStore.Coins)+" more coins.",true,null,null));Refresh();
            },()=>{}){YesLabel="BUY & EQUIP",NoLabel="CANCEL"});
        }
    }
}
