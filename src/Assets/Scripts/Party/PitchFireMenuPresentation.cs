/*
 * Switches the party front end between two presentation styles at runtime. Apply sets the camera
 * field of view, moves shared widgets to stored layouts, toggles roots, and hides the legacy
 * visuals through CanvasGroups. Update calls Apply again whenever Style differs from the last
 * style applied. When NativeShiftCanvas is set, Q/E and NavigatePage move between home, the
 * character editor and settings. Each LateUpdate decides whether that canvas shows and publishes
 * HidePartyNameplates for other code. The matchmaking search state drives the search button label.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>Bridges the old and Shift front-end without recreating duplicate services.</summary>
    public sealed class PitchFireMenuPresentation : MonoBehaviour
    {
        public enum MenuStyle { Shift, Legacy }
        [Serializable]
        public class Placement
        {
            /// <summary>
            /// Serialized RectTransform layout. Apply sets the parent first (world position not
            /// kept), then the layout values, and sets the sibling index last, within the new
            /// parent.
            /// </summary>
            public Transform Parent;
            public Vector2 AnchorMin, AnchorMax, Pivot, Position, Size;
            public Vector3 Scale;
            public int Sibling;

            public void Apply(RectTransform rect)
            {
                rect.SetParent(Parent, false);
                rect.anchorMin = AnchorMin;
                rect.anchorMax = AnchorMax;
                rect.pivot = Pivot;
                rect.anchoredPosition = Position;
                rect.sizeDelta = Size;
                rect.localScale = Scale;
                rect.SetSiblingIndex(Sibling);
            }
        }

        [Serializable]
        public class RelocatedWidget
        {
            /// <summary>
            /// One widget that is moved between a legacy layout and a Shift layout.
            /// </summary>
            public RectTransform Widget;
            public Placement Legacy, Shift;
        }

        public MenuStyle Style;
        public GameObject ShiftRoot, NativeShiftCanvas, PartyRoot;
        public GameObject[] BlockingPanels;
        public CanvasGroup NativeVisibility;
        public Camera MenuCamera;
        public float LegacyFieldOfView = 60, ShiftFieldOfView = 48;
        public CanvasGroup[] LegacyVisuals;
        public RelocatedWidget[] SharedWidgets;
        public PartyMemberListManager PartyMembers;
        public FriendListManager Friends;
        public GameObject LegacyFriendRow, ShiftFriendRow;
        public PartyMainMenu Menu;
        public TMP_Text SearchLabel;
        public GameObject FriendsContent;
        /// <summary>
        /// Static, so other code can read it without a reference. It is recomputed each LateUpdate
        /// and reset to false on disable.
        /// </summary>
        public static bool HidePartyNameplates { get; private set; }
        /// <summary>
        /// -1 matches no enum member, so the first comparison in Update always sees a change.
        /// </summary>
        private MenuStyle applied = (MenuStyle)(-1);

        /// <summary>
        /// Subscribes to search changes and syncs the label immediately, so it is correct before
        /// the first event.
        /// </summary>
        private void OnEnable() { Apply(); PartyMatchmaking.OnSearchingChanged += RefreshSearch; RefreshSearch(PartyMatchmaking.IsSearching); }
        private void OnDisable() { PartyMatchmaking.OnSearchingChanged -= RefreshSearch; HidePartyNameplates = false; }
        private void Update()
        {
            if (Style != applied) Apply();
            // Page keys work only in Shift style with the native canvas, when nothing blocks, and
            // when no text field has focus.
            if (Style == MenuStyle.Shift && NativeShiftCanvas && !IsBlocked() && !Typing())
            {
                if (Input.GetKeyDown(KeyCode.E)) NavigatePage(1);
                else if (Input.GetKeyDown(KeyCode.Q)) NavigatePage(-1);
            }
        }

        private bool IsBlocked()
        {
            // Blocked by an open popup, or by any active blocking panel. A splash-screen panel
            // does not block while it is fading to the menu.
            if (PopupManager.IsOpen) return true;
            if (BlockingPanels != null)
                foreach (var panel in BlockingPanels)
                    if (panel && panel.activeInHierarchy)
                        if (!panel.GetComponent<PartySplashScreen>()
                            || !PartySplashScreen.IsFadingToMenu)
                            return true;
            return false;
        }

        private static bool Typing()
        {
            var selected = EventSystem.current?.currentSelectedGameObject;
            // Typing counts when the selected object has either a TextMeshPro or a legacy input
            // field.
            return selected && (selected.GetComponent<TMP_InputField>()
                || selected.GetComponent<InputField>());
        }

        /// <summary>Same as Shift's Q/E keys, available to controller input too.</summary>
        public void NavigatePage(int direction)
        {
            // With the editor open, forward closes it into settings and back closes it into Home.
            // Otherwise forward from Home (index 0) or back from settings (index 1) opens the
            // editor. The cycle is therefore Home, editor, settings.
            if (Style != MenuStyle.Shift || !NativeShiftCanvas || IsBlocked() || Typing()) return;
            var menu = NativeShiftCanvas.GetComponent<NativeShiftMenu>();
            if (PartyCharacterEditor.Instance != null && PartyCharacterEditor.Instance.IsOpen)
            {
                PartyCharacterEditor.Instance.Close(true);
                menu.SetCharacterEditorVisible(false);
                NativeShiftCanvas.SetActive(true);
                if (direction > 0) menu.OpenSettings();
                else menu.Panels.OpenPanel("Home");
                return;
            }
            bool backFromSettings = direction < 0 && menu.Panels.currentPanelIndex == 1;
            bool forwardFromHome = direction > 0 && menu.Panels.currentPanelIndex == 0;
            if (backFromSettings || forwardFromHome) menu.EditCharacter();
        }

        private void LateUpdate()
        {
            // Nameplates hide while blocked or editing, and in Shift style whenever the native
            // canvas shows a panel other than index 0.
            HidePartyNameplates = IsBlocked()
                || (PartyCharacterEditor.Instance != null && PartyCharacterEditor.Instance.IsOpen);
            if (Style == MenuStyle.Shift && NativeShiftCanvas && NativeShiftCanvas.activeSelf)
            {
                var panels = NativeShiftCanvas.GetComponent<NativeShiftMenu>().Panels;
                HidePartyNameplates |= panels.currentPanelIndex != 0;
            }
            if (NativeShiftCanvas && PartyRoot)
            {
                bool editing = PartyCharacterEditor.Instance != null && PartyCharacterEditor.Instance.IsOpen;
                // The native menu shows only in Shift style, while the party root is active or the
                // editor is open, and when nothing blocks.
                bool visible = Style == MenuStyle.Shift && (PartyRoot.activeInHierarchy || editing) && !IsBlocked();
                var menu = NativeShiftCanvas.GetComponent<NativeShiftMenu>();
                menu.SetCharacterEditorVisible(editing);
                menu.SetShortcutsEnabled(visible && !editing);
                if (NativeVisibility)
                {
                    // When a CanvasGroup is assigned, visibility is done through alpha and
                    // raycasts, which keeps the canvas active. Otherwise the canvas is activated
                    // or deactivated.
                    NativeVisibility.alpha = visible ? 1 : 0;
                    NativeVisibility.interactable = NativeVisibility.blocksRaycasts = visible;
                }
                else
                {
                    if (NativeShiftCanvas.activeSelf != visible) NativeShiftCanvas.SetActive(visible);
                }
            }
        }

        [ContextMenu("Use Shift menu")]
        public void UseShift() { Style = MenuStyle.Shift; Apply(); }

        [ContextMenu("Use legacy menu")]
        public void UseLegacy() { Style = MenuStyle.Legacy; Apply(); }

        public void Apply()
        {
            bool shift = Style == MenuStyle.Shift;
            // When the native canvas exists, widgets keep their Legacy placement and ShiftRoot
            // stays off, because the native canvas takes their place.
            bool unifiedShift = NativeShiftCanvas != null;
            if (MenuCamera) MenuCamera.fieldOfView = shift ? ShiftFieldOfView : LegacyFieldOfView;
            if (SharedWidgets != null)
                foreach (var item in SharedWidgets)
                    if (item.Widget)
                        (shift && !unifiedShift ? item.Shift : item.Legacy).Apply(item.Widget);
            if (ShiftRoot) ShiftRoot.SetActive(shift && !unifiedShift);
            if (unifiedShift) NativeShiftCanvas.SetActive(shift);
            if (LegacyVisuals != null)
                foreach (var item in LegacyVisuals)
                {
                    if (!item) continue;
                    item.alpha = shift ? 0 : 1;
                    item.interactable = !shift;
                    item.blocksRaycasts = !shift;
                }
            if (PartyMembers) PartyMembers.UseAvatarSlots(shift);
            // The friend row prefab is swapped only in play mode. The context-menu entries can
            // call Apply in the editor.
            if (Application.isPlaying && Friends)
                Friends.SetRowPrefab(shift ? ShiftFriendRow : LegacyFriendRow);
            applied = Style;
        }

        public void LeaveParty() => PartyPartyActions.LeaveParty();
        public void Search()
        {
            // One button both starts and cancels matchmaking, depending on the current search
            // state.
            if (PartyMatchmaking.IsSearching)
                Menu.CancelSearch();
            else
                Menu.SearchForGame();
        }
        public void Home() { if (FriendsContent) FriendsContent.SetActive(true); }
        public void ToggleFriends() { if (FriendsContent) FriendsContent.SetActive(!FriendsContent.activeSelf); }
        private void RefreshSearch(bool searching)
        {
            if (SearchLabel) SearchLabel.text = searching ? "CANCEL SEARCH" : "SEARCH FOR GAME";
        }
    }
}
