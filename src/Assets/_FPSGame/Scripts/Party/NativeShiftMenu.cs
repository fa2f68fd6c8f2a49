/*
 * Drives a Shift-styled main menu: top navigation, profile labels, the matchmaking search button,
 * and the switch between normal panels and the character editor. LateUpdate polls the editor's
 * open state and the current panel every frame and passes them to SetCharacterEditorVisible and
 * ShowSettingsBackground. Both of those act only on a change and save the prior object states or
 * camera settings so they can be restored. Matchmaking events update the search state and text,
 * and Update refreshes the Steam and progress labels once per second. OnDisable undoes editor
 * hiding and camera changes before unsubscribing.
 */
using System.Collections;
using System.Collections.Generic;
using Michsky.UI.Shift;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Unity.FPS.Party
{
    // Native Shift menu: portrait, identity and all buttons are owned by Unity UI.
    public sealed class NativeShiftMenu : MonoBehaviour
    {
        public PartyMainMenu Menu;
        public MainPanelManager Panels;
        public RectTransform TopNavigation => topNavigation;
        public bool CharacterEditorVisible => characterEditorVisible;
        public TMP_Text SearchTitle;
        public TMP_Text ProfileName;
        public TMP_Text ProfileLevel;
        public TMP_Text WelcomeName;
        public Image ProfileAvatar;
        public Image ExistingAvatar;
        public FriendListManager Friends;
        /// <summary>
        /// UpdateSearchText reads a negative value as still searching and any other value as
        /// players found.
        /// </summary>
        int queueMembers = 1;
        int queueTarget = 6;

        public Camera MenuCamera;
        bool sortingApplied;
        public Button SearchButton;
        public Image[] SearchGlow;
        public GameObject SettingsBackdrop;
        readonly Dictionary<GameObject, bool> editorContentStates = new Dictionary<GameObject, bool>();
        Color[] idleColors;
        bool searching;
        float refreshAt;
        bool steamFriendsLoaded;
        PressKeyEvent[] shortcuts;
        bool characterEditorVisible;
        RectTransform topNavigation;
        Animator editNavigationAnimator;
        bool sceneSuppressed;
        int sceneMask;
        CameraClearFlags sceneClear;
        Color sceneColor;

        void Awake()
        {
            // The hierarchy path is fixed; if the top panel or its Button List is missing, no
            // navigation hooks are installed.
            topNavigation = transform.Find("Main Panels/Top Panel") as RectTransform;
            var buttonList = topNavigation ? topNavigation.Find("Button List") : null;
            if (!buttonList) return;
            var editButton = buttonList.Find("Campaign");
            // This animator serves as the editor's navigation indicator in
            // SetCharacterEditorVisible.
            if (editButton) editNavigationAnimator = editButton.GetComponent<Animator>();
            foreach (string name in new[] { "Home", "Settings", "Exit" })
            {
                var button = buttonList.Find(name)?.GetComponent<Button>();
                // Leaving through Home, Settings or Exit closes an open editor first.
                if (button) button.onClick.AddListener(CloseEditorFromNavigation);
            }
        }

        void CloseEditorFromNavigation()
        {
            if (PartyCharacterEditor.Instance && PartyCharacterEditor.Instance.IsOpen)
                PartyCharacterEditor.Instance.Close(true);
            SetCharacterEditorVisible(false);
        }

        public void SetCharacterEditorVisible(bool editing)
        {
            // LateUpdate calls this every frame, so the early return keeps the saved states from
            // being overwritten by objects that are already hidden.
            if (characterEditorVisible == editing) return;
            characterEditorVisible = editing;
            if (editing)
            {
                foreach (var item in Panels.panels)
                {
                    // Only these named children are hidden; a panel lacking one is passed over by
                    // the null check in HideForCharacterEditor.
                    foreach (string name in new[] { "Content", "Shortcut Keys", "Hotkeys" })
                        HideForCharacterEditor(item.panelObject.transform.Find(name));
                }
                HideForCharacterEditor(transform.Find("Main Panels/Bottom Panel"));
            }
            else
            {
                foreach (var row in editorContentStates)
                    if (row.Key) row.Key.SetActive(row.Value);
                editorContentStates.Clear();
            }
            for (int i = 0; i < Panels.panels.Count; i++)
            {
                var animator = Panels.panels[i].buttonObject.GetComponent<Animator>();
                if (animator && animator.isActiveAndEnabled)
                    animator.Play(i == Panels.currentPanelIndex && !editing ? "Normal to Pressed" : "Pressed to Dissolve", 0, 0);
            }
            if (editNavigationAnimator && editNavigationAnimator.isActiveAndEnabled)
                editNavigationAnimator.Play(editing ? "Normal to Pressed" : "Pressed to Dissolve", 0, 0);
        }

        void HideForCharacterEditor(Transform item)
        {
            if (!item) return;
            editorContentStates[item.gameObject] = item.gameObject.activeSelf;
            item.gameObject.SetActive(false);
        }

        void ShowSettingsBackground(bool show)
        {
            // Acts only on a change, so the camera settings are captured once before being
            // overwritten and restored once.
            if (!MenuCamera || show == sceneSuppressed) return;
            sceneSuppressed = show;
            if (show)
            {
                sceneMask = MenuCamera.cullingMask;
                sceneClear = MenuCamera.clearFlags;
                sceneColor = MenuCamera.backgroundColor;
                // The camera keeps only the layers in mask 32 and clears to a dark solid colour
                // behind the settings page.
                MenuCamera.cullingMask = 32;
                MenuCamera.clearFlags = CameraClearFlags.SolidColor;
                MenuCamera.backgroundColor = new Color(.015f, .03f, .055f);
            }
            else
            {
                MenuCamera.cullingMask = sceneMask;
                MenuCamera.clearFlags = sceneClear;
                MenuCamera.backgroundColor = sceneColor;
            }
        }

        public void SetShortcutsEnabled(bool visible)
        {
            if (shortcuts == null) shortcuts = GetComponentsInChildren<PressKeyEvent>(true);
            // Hotkeys E and Q stay disabled even when visible is true; the components are
            // collected once, inactive ones included.
            foreach (var shortcut in shortcuts) shortcut.enabled = visible && shortcut.hotkey != KeyCode.E && shortcut.hotkey != KeyCode.Q;
        }

        void OnEnable()
        {
            // Zero makes the next Update refresh the profile at once.
            refreshAt = 0;
            PartyMatchmaking.OnSearchingChanged += SearchChanged;
            PartyMatchmaking.OnQueueCountChanged += QueueChanged;
            // Reset so child canvases have override sorting cleared again on the next LateUpdate.
            sortingApplied = false;
        }
        void OnDisable()
        {
            // Restores hidden panels and camera settings before the handlers are removed.
            SetCharacterEditorVisible(false);
            ShowSettingsBackground(false);
            PartyMatchmaking.OnSearchingChanged -= SearchChanged;
            PartyMatchmaking.OnQueueCountChanged -= QueueChanged;
        }

        void LateUpdate()
        {
            var host = GetComponent<CanvasGroup>();
            bool editing = PartyCharacterEditor.Instance && PartyCharacterEditor.Instance.IsOpen;
            SetCharacterEditorVisible(editing);
            // Panel index 1 is treated as the settings page, here and in RestoreSettingsPage.
            bool settings = !editing && Panels.currentPanelIndex == 1;
            // The camera swap is skipped while a CanvasGroup on this object is fully transparent.
            ShowSettingsBackground(settings && (!host || host.alpha > 0));
            if (SettingsBackdrop && SettingsBackdrop.activeSelf != settings) SettingsBackdrop.SetActive(settings);
            if (searching && SearchButton && SearchButton.gameObject.activeInHierarchy)
            {
                var animator = SearchButton.GetComponent<Animator>();
                // Re-applied during a search whenever the animator has left Highlighted.
                if (animator && !animator.GetCurrentAnimatorStateInfo(0).IsName("Highlighted"))
                    animator.Play("Highlighted", 0, 0);
            }
            if (searching && SearchGlow != null)
                foreach (var glow in SearchGlow)
                    if (glow) glow.color = new Color(1, .12f, .16f, glow.color.a);
            if (sortingApplied) return;
            // Runs once per enable; the canvas on this object keeps its own setting.
            foreach (var subCanvas in GetComponentsInChildren<Canvas>(true))
                if (subCanvas.gameObject != gameObject) subCanvas.overrideSorting = false;
            sortingApplied = true;
        }

        void Start()
        {
            if (SearchGlow != null)
            {
                idleColors = new Color[SearchGlow.Length];
                // Captured before any search tint so SearchChanged can restore it; a search event
                // arriving before Start skips the restore.
                for (int i = 0; i < SearchGlow.Length; i++) idleColors[i] = SearchGlow[i].color;
            }
            SearchChanged(PartyMatchmaking.IsSearching);
        }

        void Update()
        {
            if (Time.unscaledTime < refreshAt) return;
            refreshAt = Time.unscaledTime + 1f;
            // The friends list loads once, the first time Steam reports a valid client.
            if (Steamworks.SteamClient.IsValid && !steamFriendsLoaded && Friends)
            {
                steamFriendsLoaded = true;
                Friends.ReloadFriendsListAsync();
            }
            string name = Steamworks.SteamClient.IsValid ? Steamworks.SteamClient.Name : "Player";
            if (ProfileName) ProfileName.text = name;
            if (WelcomeName) WelcomeName.text = name;
            if (ProfileLevel) ProfileLevel.text = $"Level {PlayerProgressStore.Level}  •  {PlayerProgressStore.Coins} coins";
            if (ProfileAvatar && ExistingAvatar)
                ProfileAvatar.sprite = ExistingAvatar.sprite;
        }

        void SearchChanged(bool value)
        {
            searching = value;
            queueTarget = PartyMatchmaking.TargetPlayers;
            if (SearchButton)
            {
                // With the transition off, the Selectable does not drive the animator while the
                // search highlight is held.
                SearchButton.transition = value ? Selectable.Transition.None : Selectable.Transition.Animation;
                var animator = SearchButton.GetComponent<Animator>();
                if (animator && animator.isActiveAndEnabled)
                    animator.Play(value ? "Highlighted" : "Normal", 0, 0);
            }
            if (!value && idleColors != null)
                for (int i = 0; i < idleColors.Length; i++)
                    if (SearchGlow[i]) SearchGlow[i].color = idleColors[i];
            UpdateSearchText();
        }

        void QueueChanged(int members, int target)
        {
            queueMembers = members;
            queueTarget = target;
            UpdateSearchText();
        }

        void UpdateSearchText()
        {
            // With queueTarget 6, a negative member count shows SEARCHING FOR GAME and 3v3, while
            // 4 members shows MATCH FOUND and 4/6 PLAYERS.
            if (SearchTitle)
                SearchTitle.text = !searching ? "SEARCH FOR GAME"
                    : queueMembers < 0 ? $"SEARCHING FOR GAME\n{queueTarget / 2}v{queueTarget / 2}"
                    : $"MATCH FOUND\n{queueMembers}/{queueTarget} PLAYERS";
        }

        public void Search()
        {
            if (PartyMatchmaking.IsSearching) Menu.CancelSearch();
            else Menu.SearchForGame();
        }
        public void EditCharacter()
        {
            if (PartyCharacterEditor.Instance && PartyCharacterEditor.Instance.IsOpen) return;
            Panels.OpenPanel("Home");
            Menu.EditCharacter();
            // Visibility follows the editor's actual state, so nothing is hidden if it did not
            // open.
            SetCharacterEditorVisible(PartyCharacterEditor.Instance && PartyCharacterEditor.Instance.IsOpen);
        }
        public void Profile() { Menu.OpenProfile(); }
        public void OpenSettings()
        {
            CloseEditorFromNavigation();
            Panels.OpenPanel("Settings");
            // After one frame, the first tab of the settings page is force-presented.
            StartCoroutine(RestoreSettingsPage());
        }

        IEnumerator RestoreSettingsPage()
        {
            yield return null;
            // Stops if the editor opened or another panel was chosen during the frame waited.
            if (characterEditorVisible || Panels.currentPanelIndex != 1) yield break;
            foreach (var manager in Panels.panels[1].panelObject.GetComponentsInChildren<MainPanelManager>(true))
            {
                // Each nested manager, inactive ones included, opens its first tab, activates that
                // page and plays Panel In from the start.
                manager.OpenFirstTab();
                var page = manager.panels[manager.currentPanelIndex];
                page.panelObject.SetActive(true);
                var animator = page.panelObject.GetComponent<Animator>();
                if (animator && animator.isActiveAndEnabled)
                    animator.Play("Panel In", 0, 0);
            }
        }
    }
}
