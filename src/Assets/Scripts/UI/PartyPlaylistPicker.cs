/*
 * A Unity menu panel that lets the player choose a competitive team size of one, two or three per
 * side, then passes that size to a callback supplied by the caller. Open stores the callback,
 * builds the themed page on first use through PartyMenuTheme, shows the root and highlights the
 * current selection. Clicking a mode card only changes the selection; Submit sends it on through
 * Pick, which closes the panel before invoking the callback. Rank labels and emblems come from
 * PlayerProgressStore and are refreshed on enable, on each Changed event and on each selection.
 * When no ShiftPanelSkin is present, the static helpers restyle the generated hierarchy by finding
 * children by name and creating any Image children that are missing.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Unity.FPS.Game;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Instance is set by Awake and cleared only by the instance that holds it, so the most
    /// recently awakened picker wins.
    /// </summary>
    public class PartyPlaylistPicker : MonoBehaviour
    {
        [Serializable]
        public class ModeRank
        {
            public Image Emblem;
            public TMP_Text Label;
        }

        [Header("Root")]
        [SerializeField] GameObject _root;
        [Header("Buttons")]
        [SerializeField] Button _oneVOneButton;
        [SerializeField] Button _twoVTwoButton;
        [SerializeField] Button _threeVThreeButton;
        [SerializeField] Button _cancelButton;
        [SerializeField] Button _searchButton;

        /// <summary>
        /// Card index i shows the rank for team size i + 1, and only the first three entries are
        /// read.
        /// </summary>
        public ModeRank[] RankCards = new ModeRank[3];
        public static PartyPlaylistPicker Instance { get; private set; }
        Action<int> m_OnPicked;
        PartyMenuTheme m_Theme;
        /// <summary>
        /// Starts at 3, so Submit without a pick sends 3. Close does not reset it, so the last
        /// choice carries over into the next Open.
        /// </summary>
        int m_SelectedTeamSize = 3;
        static readonly Color Cyan = new Color(0.18f, 0.82f, 1f, 1f);
        static readonly Color Glass = new Color(0.02f, 0.035f, 0.06f, 0.78f);
        static readonly Color SearchFill = new Color(0.05f, 0.46f, 0.86f, 1f);
        /// <summary>
        /// Children with these names are moved under the card's Clip mask by Clip, so their artwork
        /// is cut to the card shape.
        /// </summary>
        static readonly string[] ClippedChildren =
        {
            "Arena artwork", "Tint", "Caption background", "Mode", "Format", "Team count", "Description"
        };
        /// <summary>
        /// Cards that are null or have no Label are skipped. The label is written before the emblem
        /// check, so a card without an Emblem still shows its text. For card 0 the code reads
        /// GetRank(1) and writes the title, a newline, then the rating followed by " MMR". The
        /// emblem is hidden when there is no RankConfiguration or it returns no sprite.
        /// </summary>
        public void RefreshRanks()
        {
            RankConfiguration config = RankConfiguration.Instance;
            for (int i = 0; i < RankCards.Length && i < 3; i++)
            {
                ModeRank card = RankCards[i];
                if (card == null || card.Label == null) continue;
                PlayerProgressStore.RankProgress rank = PlayerProgressStore.GetRank(i + 1);
                card.Label.text = PlayerProgressStore.RankTitle(i + 1) + "\n" + rank.Rating + " MMR";
                if (card.Emblem == null) continue;
                card.Emblem.sprite = config?.GetEmblem(rank.Rating, rank.Games);
                card.Emblem.enabled = card.Emblem.sprite != null;
            }
        }

        /// <summary>
        /// Builds the page only once a theme has been found. If Find returns null, nothing is
        /// cached, and the next Open tries again. The generated mode and action buttons call the
        /// same handlers as the serialized buttons.
        /// </summary>
        void EnsureTheme()
        {
            if (m_Theme != null) return;
            m_Theme = PartyMenuTheme.Find(transform);
            if (m_Theme == null) return;
            Transform page = m_Theme.Page("SELECT MODE");
            m_Theme.Mode(page, "1V1  /  DUEL", "Two players. One opponent. Every touch counts.", OnPickOneVOne);
            m_Theme.Mode(page, "2V2  /  DOUBLES", "Four players. Set up a teammate and finish together.", OnPickTwoVTwo);
            m_Theme.Mode(page, "3V3  /  STANDARD", "Six players. Attack, support and defend as a team.", OnPickThreeVThree);
            m_Theme.Action("BACK", Close, false);
            m_Theme.Action("SEARCH FOR GAME", Submit, false);
            if (!GetComponent<ShiftPanelSkin>()) ApplySoftChrome();
        }

        /// <summary>
        /// _root defaults to this object, so SetVisible hides the whole component when no root is
        /// assigned.
        /// </summary>
        void Awake()
        {
            Instance = this;
            if (_root == null) _root = gameObject;
            BindButtons();
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Binding again here is harmless because Wire removes each listener before adding it, so a
        /// click never fires twice.
        /// </summary>
        void OnEnable() { PlayerProgressStore.Changed += RefreshRanks; RefreshRanks(); BindButtons(); }
        void OnDisable() { PlayerProgressStore.Changed -= RefreshRanks; }

        void BindButtons()
        {
            Wire(_oneVOneButton, OnPickOneVOne);
            Wire(_twoVTwoButton, OnPickTwoVTwo);
            Wire(_threeVThreeButton, OnPickThreeVThree);
            Wire(_cancelButton, Close);
            Wire(_searchButton, Submit);
        }

        public void Submit() { Pick(m_SelectedTeamSize); }
        void OnPickOneVOne() { SelectMode(1); }
        void OnPickTwoVTwo() { SelectMode(2); }
        void OnPickThreeVThree() { SelectMode(3); }

        /// <summary>
        /// Stores the size, refreshes ranks, then updates the theme's subtitle and card visuals.
        /// For teamSize 2, the subtitle reads "COMPETITIVE 2V2 • " plus the rank title and MMR.
        /// Card "2V2" shows its Selected overlay, hides IdleFrame and gets the lighter tint. Tint
        /// is looked up directly first, then under Clip, because ApplySoftChrome moves it there.
        /// </summary>
        void SelectMode(int teamSize)
        {
            m_SelectedTeamSize = teamSize; RefreshRanks();
            if (m_Theme == null) return;
            var subtitle = m_Theme.transform.Find("Subtitle")?.GetComponent<TMP_Text>();
            if (subtitle != null) subtitle.text = "COMPETITIVE " + teamSize + "V" + teamSize + " • " + PlayerProgressStore.RankTitle(teamSize) + " • " + PlayerProgressStore.GetRank(teamSize).Rating + " MMR";
            Transform content = m_Theme.transform.Find("Content/SELECT MODE");
            for (int i = 1; i <= 3; i++)
            {
                Transform mode = content.Find(i + "V" + i);
                bool selected = i == teamSize;
                Transform overlay = mode.Find("Selected");
                if (overlay != null) overlay.gameObject.SetActive(selected);
                Transform idle = mode.Find("IdleFrame");
                if (idle != null) idle.gameObject.SetActive(!selected);
                Image tint = mode.Find("Tint")?.GetComponent<Image>() ?? mode.Find("Clip/Tint")?.GetComponent<Image>();
                if (tint != null) tint.color = selected ? new Color(0.04f, 0.18f, 0.32f, 0.18f) : new Color(0.01f, 0.03f, 0.08f, 0.42f);
            }
        }

        /// <summary>
        /// Gives the root a glass fill that also acts as a visible mask, hides SoftShadow, darkens
        /// the backdrop, adds a rim and restyles both actions and each card. The card's own mask is
        /// turned off and a Clip child masks the artwork instead, so IdleFrame and the Selected
        /// overlay sit outside that mask.
        /// </summary>
        void ApplySoftChrome()
        {
            if (m_Theme == null) return;
            Sprite fill = MenuChrome.Fill(); Sprite outline = MenuChrome.Outline(); Sprite fade = MenuChrome.Fade();
            Paint(m_Theme.GetComponent<Image>(), fill, Glass, 1f);
            Mask rootMask = m_Theme.GetComponent<Mask>();
            if (rootMask == null) rootMask = m_Theme.gameObject.AddComponent<Mask>();
            rootMask.showMaskGraphic = true;
            Transform shadow = m_Theme.transform.Find("SoftShadow");
            if (shadow != null) shadow.gameObject.SetActive(false);
            Transform scrim = m_Theme.transform.Find("Backdrop shade");
            if (scrim != null) { Image image = scrim.GetComponent<Image>(); if (image != null) image.color = new Color(0.01f, 0.02f, 0.045f, 0.62f); }
            Hairline(m_Theme.transform, "WindowRim", outline, new Color(0.55f, 0.82f, 1f, 0.2f), 1f, 7f);
            Transform accent = m_Theme.transform.Find("Header accent");
            if (accent != null) { Image image = accent.GetComponent<Image>(); if (image != null) { image.sprite = null; image.type = Image.Type.Simple; image.color = Cyan; } }
            GhostButton(m_Theme.transform.Find("Actions/BACK"), fill, outline);
            SearchButton(m_Theme.transform.Find("Actions/SEARCH FOR GAME"), fill, outline, MenuChrome.Sheen());
            Transform stage = m_Theme.transform.Find("Content/SELECT MODE"); if (stage == null) return;
            for (int i = 1; i <= 3; i++)
            {
                Transform card = stage.Find(i + "V" + i); if (card == null) continue;
                Mask mask = card.GetComponent<Mask>(); if (mask != null) mask.enabled = false;
                Paint(card.GetComponent<Image>(), fill, new Color(0.03f, 0.05f, 0.08f, 1f), 1f);
                Hover(card.GetComponent<Button>(), new Color(1.08f, 1.08f, 1.08f, 1f));
                Transform clip = Clip(card, fill); Hairline(card, "IdleFrame", outline, new Color(1f, 1f, 1f, 0.16f), 1f, 1.5f);
                // The caption background becomes a fade sprite stretched over the bottom 38% of
                // the clip and no longer catches clicks.
                Transform tag = clip.Find("Caption background"); if (tag != null) { Image image = tag.GetComponent<Image>(); if (image != null) { image.sprite = fade; image.type = Image.Type.Simple; image.color = new Color(0.01f, 0.02f, 0.04f, 0.94f); image.raycastTarget = false; } RectTransform rt = tag.GetComponent<RectTransform>(); rt.anchorMin = new Vector2(0f,0f); rt.anchorMax = new Vector2(1f,0.38f); rt.offsetMin=Vector2.zero; rt.offsetMax=Vector2.zero; }
                // Moving Selected to the last sibling draws it above the clip and the hairline.
                Transform selected = card.Find("Selected"); StyleSelected(selected, fill, outline); if (selected != null) selected.SetAsLastSibling();
            }
        }

        /// <summary>
        /// A faint white fill with a brightening hover; a highlight above 1 multiplies the normal
        /// white tint upward.
        /// </summary>
        static void GhostButton(Transform root, Sprite fill, Sprite outline)
        {
            if (root == null) return;
            Paint(root.GetComponent<Image>(), fill, new Color(1f,1f,1f,0.08f), 1f);
            ClipGraphic(root);
            Hover(root.GetComponent<Button>(), new Color(1.35f,1.40f,1.50f,1f));
            Hairline(root, "SoftOutline", outline, new Color(.78f,.90f,1f,.55f), 1f, 1.5f);
            Label(root, new Color(0.9f,0.94f,1f,0.95f));
        }
        /// <summary>
        /// The sheen covers the top 62% of the button (anchor y from 0.38 to 1). Sibling index 0
        /// keeps it under the label and the outline.
        /// </summary>
        static void SearchButton(Transform root, Sprite fill, Sprite outline, Sprite sheenSprite)
        {
            if (root == null) return;
            Paint(root.GetComponent<Image>(), fill, SearchFill, 1f);
            ClipGraphic(root);
            Hover(root.GetComponent<Button>(), new Color(1.12f,1.16f,1.20f,1f));
            Hairline(root, "SoftOutline", outline, new Color(.55f,.92f,1f,.9f), 1f, 1.5f);
            Image s = Child(root, "Sheen", sheenSprite); s.raycastTarget=false; s.type=Image.Type.Simple; s.color=new Color(1,1,1,.20f);
            RectTransform rt=s.rectTransform; rt.localScale=Vector3.one; rt.anchorMin=new Vector2(0f,.38f); rt.anchorMax=Vector2.one; rt.offsetMin=Vector2.zero; rt.offsetMax=Vector2.zero; s.transform.SetSiblingIndex(0);
            Label(root, Color.white);
        }
        /// <summary>
        /// Hides the four edge children named Top, Bottom, Left and Right. In their place it adds a
        /// glow 7 units outside the rect, a cyan frame on its edge and a 124x30 chip pinned 14
        /// units in from the top-right corner. The label is given the same rect so it sits on the
        /// chip.
        /// </summary>
        static void StyleSelected(Transform selected, Sprite fill, Sprite outline)
        {
            if (selected == null) return;
            for (int i = 0; i < selected.childCount; i++) { Transform c = selected.GetChild(i); string n=c.name; if (n=="Top"||n=="Bottom"||n=="Left"||n=="Right") c.gameObject.SetActive(false); }
            Image glow = Child(selected, "SoftGlow", outline); glow.raycastTarget=false; glow.color=new Color(.15f,.72f,1f,.28f); glow.type=Image.Type.Sliced; glow.fillCenter=false; glow.pixelsPerUnitMultiplier=1f; Inset(glow.rectTransform,-7f); glow.transform.SetAsFirstSibling();
            Image frame = Child(selected, "SoftFrame", outline); frame.raycastTarget=false; frame.color=Cyan; frame.type=Image.Type.Sliced; frame.fillCenter=false; frame.pixelsPerUnitMultiplier=1f; Inset(frame.rectTransform,0f); frame.transform.SetSiblingIndex(1);
            Transform label = selected.Find("Selected label"); if (label == null) return;
            Image chip = Child(selected, "Selected chip", fill); chip.raycastTarget=false; chip.color=new Color(.02f,.12f,.20f,.82f); chip.type=Image.Type.Sliced; chip.fillCenter=true; chip.pixelsPerUnitMultiplier=1.35f;
            RectTransform cp=chip.rectTransform; cp.anchorMax=cp.anchorMin=new Vector2(1f,1f); cp.pivot=new Vector2(1f,1f); cp.sizeDelta=new Vector2(124,30); cp.anchoredPosition=new Vector2(-14,-14); chip.transform.SetSiblingIndex(2);
            var text=label.GetComponent<TMP_Text>(); if (text!=null) { text.fontSize=15; text.fontStyle=FontStyles.Bold; text.alignment=TextAlignmentOptions.Center; text.color=Cyan; }
            RectTransform rt=label.GetComponent<RectTransform>(); rt.anchorMax=rt.anchorMin=new Vector2(1f,1f); rt.pivot=new Vector2(1f,1f); rt.sizeDelta=new Vector2(124,30); rt.anchoredPosition=new Vector2(-14,-14); label.SetAsLastSibling();
        }

        /// <summary>
        /// Does nothing when the image or sprite is missing. Otherwise the image is sliced with its
        /// center filled.
        /// </summary>
        static void Paint(Image image, Sprite sprite, Color color, float ppu)
        { if (image==null || sprite==null) return; image.sprite=sprite; image.type=Image.Type.Sliced; image.fillCenter=true; image.pixelsPerUnitMultiplier=ppu; image.color=color; }
        /// <summary>
        /// The pressed color is the highlight scaled per channel. For highlight (1.12, 1.16, 1.20)
        /// it is about (0.918, 0.974, 1.056).
        /// </summary>
        static void Hover(Button button, Color highlight)
        { if (button==null) return; ColorBlock colors=button.colors; colors.normalColor=Color.white; colors.highlightedColor=highlight; colors.pressedColor=new Color(highlight.r*.82f,highlight.g*.84f,highlight.b*.88f,1f); colors.selectedColor=Color.white; colors.fadeDuration=.12f; button.colors=colors; }
        /// <summary>
        /// Reuses an existing Clip, so repeated styling does not stack masks. The clip's graphic is
        /// hidden and only its shape masks. As the first sibling, Clip and the children moved into
        /// it draw beneath the hairline and the Selected overlay.
        /// </summary>
        static Transform Clip(Transform card, Sprite fill)
        {
            Transform clip=card.Find("Clip");
            if (clip==null)
            {
                var go=new GameObject("Clip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Mask));
                clip=go.transform; clip.SetParent(card,false);
            }
            clip.GetComponent<Mask>().showMaskGraphic=false;
            Paint(clip.GetComponent<Image>(), fill, Color.white,1f); Inset(clip.GetComponent<RectTransform>(),0f); clip.SetAsFirstSibling();
            for (int i=0;i<ClippedChildren.Length;i++) { Transform child=card.Find(ClippedChildren[i]); if (child!=null) child.SetParent(clip,false); }
            return clip;
        }
        /// <summary>
        /// The mask keeps its graphic visible, so the button still shows its fill while clipping
        /// its children to it.
        /// </summary>
        static void ClipGraphic(Transform root) { Mask mask=root.GetComponent<Mask>(); if (mask==null) mask=root.gameObject.AddComponent<Mask>(); mask.showMaskGraphic=true; }
        /// <summary>
        /// A sliced outline with an empty center. A positive inset shrinks it inside the parent,
        /// and the last sibling index draws it on top.
        /// </summary>
        static void Hairline(Transform parent,string name,Sprite sprite,Color color,float ppu,float inset)
        { Image image=Child(parent,name,sprite); image.raycastTarget=false; image.color=color; image.type=Image.Type.Sliced; image.fillCenter=false; image.pixelsPerUnitMultiplier=ppu; Inset(image.rectTransform,inset); image.transform.SetAsLastSibling(); }
        static void Label(Transform root, Color color){ TMP_Text text=root.GetComponentInChildren<TMP_Text>(true); if (text==null)return; text.color=color; text.fontStyle=FontStyles.Bold; }
        /// <summary>
        /// Returns the named child's existing Image with its sprite replaced. Otherwise it creates
        /// a new child with a RectTransform, CanvasRenderer and Image.
        /// </summary>
        static Image Child(Transform parent,string name,Sprite sprite)
        { Transform c=parent.Find(name); if (c!=null){ Image existing=c.GetComponent<Image>(); if(existing!=null){existing.sprite=sprite;return existing;} } var go=new GameObject(name,typeof(RectTransform),typeof(CanvasRenderer),typeof(Image)); go.transform.SetParent(parent,false); Image image=go.GetComponent<Image>(); image.sprite=sprite; return image; }
        /// <summary>
        /// Stretches the rect over its parent. A negative inset extends it past the parent's edges,
        /// as the glow does with -7.
        /// </summary>
        static void Inset(RectTransform rt,float inset){ rt.anchorMin=Vector2.zero;rt.anchorMax=Vector2.one;rt.offsetMin=new Vector2(inset,inset);rt.offsetMax=new Vector2(-inset,-inset); }
        /// <summary>
        /// Removing before adding keeps each action registered at most once.
        /// </summary>
        static void Wire(Button button, UnityAction action) { if (button==null) return; button.onClick.RemoveListener(action); button.onClick.AddListener(action); }

        /// <summary>
        /// EnsureTheme must run before SelectMode so the theme's Subtitle and cards exist.
        /// SelectMode then reapplies the last selection.
        /// </summary>
        public void Open(Action<int> onPicked)
        { EnsureTheme(); m_OnPicked = onPicked; SetVisible(true); SelectMode(m_SelectedTeamSize); }
        /// <summary>
        /// Clearing the callback means a later Submit without a new Open only hides the panel.
        /// </summary>
        public void Close() { SetVisible(false); m_OnPicked = null; }
        void SetVisible(bool visible)
        { if (_root != null) _root.SetActive(visible); else gameObject.SetActive(visible); }
        /// <summary>
        /// The callback is copied before Close clears it. It runs after the panel is hidden, so it
        /// can call Open again without its new callback being wiped.
        /// </summary>
        void Pick(int teamSize) { Action<int> callback=m_OnPicked; Close(); callback?.Invoke(teamSize); }
    }
}
