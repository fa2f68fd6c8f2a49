/*
 * Drives the party main menu: it brings up Steam, starts a party automatically, and routes the
 * menu buttons to the matchmaking, custom match, character, settings and stats panels. Awake adds
 * any missing helper components, tries Steam, sets the starting panel visibility and subscribes to
 * static party and matchmaking events. OnDestroy removes those same subscriptions. Start then runs
 * a coroutine that creates either a Steam lobby party or a local one, and falls back to local
 * after a timeout. Update watches lobby data each frame so a member who is not the host shows the
 * match transition when the host flags it.
 */
using System.Collections;
using FishNet;
using Steamworks;
using TMPro;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    public class PartyMainMenu : MonoBehaviour
    {
        /// <summary>
        /// Set by TryInitSteam or NotifySteamAvailable and read by the auto-start routine to choose
        /// between a Steam lobby party and a local party.
        /// </summary>
        public static bool SteamAvailable { get; private set; }

        /// <summary>
        /// Lets other code report the Steam state. Profile data is hydrated only when the value is
        /// true, and a false value just clears the flag.
        /// </summary>
        public static void NotifySteamAvailable(bool available)
        {
            SteamAvailable = available;
            if (available)
                SteamProfilePersistence.HydrateAfterSteamReady();
        }

        /// <summary>
        /// Every serialized reference may be left empty; each use below null-checks it or falls
        /// back to a scene lookup or a singleton instance.
        /// </summary>
        [Header("Menus (scene objects)")]
        [SerializeField] GameObject _partyMenu;
        [SerializeField] GameObject _settingsPanel;
        [SerializeField] GameObject _customMatchPanel;
        [SerializeField] GameObject _statsPanel;
        [SerializeField] PartyPlaylistPicker _playlistPicker;

        [Header("Party buttons (scene objects)")]
        [SerializeField] Button _searchGameButton;
        [SerializeField] Button _cancelSearchButton;
        [SerializeField] Button _createCustomButton;
        [SerializeField] Button _editCharacterButton;
        [SerializeField] Button _settingsButton;
        [SerializeField] Button _profileButton;
        [SerializeField] Button _quitButton;
        [SerializeField] TMP_Text _searchGameLabel;

        [Header("Search status (scene objects)")]
        [SerializeField] GameObject _searchingStatus;
        [SerializeField] TMP_Text _searchingLabel;
        [SerializeField] TMP_Text _searchingCountLabel;
        [SerializeField] RectTransform _searchingSpinner;

        /// <summary>
        /// The helper components are added before the event subscriptions, so the PartyMatchmaking
        /// statics read at the end of Awake exist on this object.
        /// </summary>
        void Awake()
        {
            PartyMainMenuPlayerProfile.RequestRefresh();

            if (GetComponent<PartyUiInputFix>() == null)
                gameObject.AddComponent<PartyUiInputFix>();

            if (GetComponent<PartyMatchmaking>() == null)
                gameObject.AddComponent<PartyMatchmaking>();

            if (GetComponent<PartyCharacterEditor>() == null)
                gameObject.AddComponent<PartyCharacterEditor>();

            // Steam is tried before the auto-start routine in Start reads SteamAvailable.
            TryInitSteam();

            if (_partyMenu != null)
                _partyMenu.SetActive(true);
            if (_settingsPanel != null)
                _settingsPanel.SetActive(false);
            if (_customMatchPanel != null)
                _customMatchPanel.SetActive(false);
            if (_statsPanel != null)
                _statsPanel.SetActive(false);
            if (_searchingStatus != null)
                _searchingStatus.SetActive(false);

            // These events are static, so they outlive this object, which is why OnDestroy must
            // unsubscribe to keep callbacks off a destroyed menu.
            NetworkPlayer.OnLocalPartyClientChanged += UpdateMenu;
            PartyMatchmaking.OnSearchingChanged += OnSearchingChanged;
            PartyMatchmaking.OnQueueCountChanged += OnQueueCountChanged;

            // The current state is pushed once by hand because the events only report changes made
            // after subscription.
            OnSearchingChanged(PartyMatchmaking.IsSearching);
            UpdateMenu(NetworkPlayer.LocalPartyPlayer);
        }

        void OnDestroy()
        {
            NetworkPlayer.OnLocalPartyClientChanged -= UpdateMenu;
            PartyMatchmaking.OnSearchingChanged -= OnSearchingChanged;
            PartyMatchmaking.OnQueueCountChanged -= OnQueueCountChanged;
        }

        /// <summary>
        /// This runs only on a client that is not the server, is in a valid lobby, and is not
        /// already showing the transition. The host writes the lobby keys and the members react
        /// here.
        /// </summary>
        void Update()
        {
            if (InstanceFinder.IsServerStarted)
                return;
            if (PartySplashScreen.IsMatchTransition)
                return;
            if (!SteamLobby.CurrentLobby.Id.IsValid)
                return;
            var gate = SteamLobby.CurrentLobby.GetData("MatchGate");
            var mmMatch = SteamLobby.CurrentLobby.GetData("MmMatch");
            // MmMatch takes precedence for the text: if it is "1" the splash reads MATCH FOUND,
            // and if only MatchGate is "1" it reads LOADING.
            if (gate == "1" || mmMatch == "1")
            {
                PartySplashScreen.ShowMatchTransition(mmMatch == "1" ? "MATCH FOUND" : "LOADING");
            }
        }

        void Start()
        {
            WireProfileButton();
            StartCoroutine(AutoStartPartyRoutine());
        }

        /// <summary>
        /// If no button is assigned, this falls back to a scene object named PlayerProfile.
        /// Removing the listener before adding it keeps OpenProfile registered at most once as a
        /// runtime listener.
        /// </summary>
        void WireProfileButton()
        {
            if (_profileButton == null)
            {
                var profileGo = GameObject.Find("PlayerProfile");
                if (profileGo != null)
                    _profileButton = profileGo.GetComponent<Button>();
            }

            if (_profileButton != null)
            {
                _profileButton.onClick.RemoveListener(OpenProfile);
                _profileButton.onClick.AddListener(OpenProfile);
            }
        }

        /// <summary>
        /// The routine waits while a splash screen exists and cannot yet start the party, then
        /// waits one more frame. It stops without acting if rebuilding is suppressed, a local party
        /// player already exists, FishNet is running, or a lobby is already joined.
        /// </summary>
        IEnumerator AutoStartPartyRoutine()
        {
            while (PartySplashScreen.Instance != null && !PartySplashScreen.CanStartParty)
                yield return null;

            yield return null;

            if (PartySession.SuppressLobbyAutoRebuild)
                yield break;

            if (NetworkPlayer.LocalPartyPlayer != null)
                yield break;

            if (InstanceFinder.IsClientStarted || InstanceFinder.IsServerStarted)
                yield break;

            if (SteamLobby.CurrentLobby.Id.IsValid)
                yield break;

            Debug.Log("[Party] Auto-starting party on main menu.");

            // The Steam path needs the flag, a valid and logged-on client, a SteamLobby singleton
            // and some network reachability. If any is missing, it goes straight to a local party.
            if (SteamAvailable && SteamClient.IsValid && SteamClient.IsLoggedOn && SteamLobby.Singleton != null
                && Application.internetReachability != NetworkReachability.NotReachable)
            {
                SteamRelayBootstrap.KickOff();
                FindFirstObjectByType<PartyNetworkBootstrap>()?.PreferFishy();
                SteamLobby.Singleton.CreateLobbyAsync(createLocalPartyWhenReady: true, showStartupOptions: false);

                // The timeout uses unscaled time so a zero time scale cannot stall it. The loop
                // ends when the party player appears, when 30 seconds pass, or when another path
                // suppresses the rebuild.
                float deadline = Time.unscaledTime + 30f;
                while (NetworkPlayer.LocalPartyPlayer == null && Time.unscaledTime < deadline
                       && !PartySession.SuppressLobbyAutoRebuild)
                {
                    yield return null;
                }

                if (NetworkPlayer.LocalPartyPlayer == null && !PartySession.SuppressLobbyAutoRebuild)
                {
                    // Steam is slow or unreachable — fall back to a local-only party
                    // so the player isn't stuck on "waiting for players".
                    if (FishNet.InstanceFinder.IsClientStarted)
                        FishNet.InstanceFinder.ClientManager.StopConnection();
                    // FishNet connections are stopped and the lobby is left before the local host
                    // starts, and the one-frame yield gives those stops time before
                    // CreatePartyLocal starts new connections.
                    if (FishNet.InstanceFinder.IsServerStarted)
                        FishNet.InstanceFinder.ServerManager.StopConnection(true);
                    SteamLobby.LeaveLobby();
                    yield return null;
                    CreatePartyLocal();
                    PopupManager.Popup_Show(new PopupContent(
                        "OFFLINE MODE",
                        "Online services did not respond. You can still use Practice. Check Steam and your internet connection before joining online matches.",
                        true));
                }
            }
            else
            {
                CreatePartyLocal();
            }
        }

        /// <summary>
        /// If Steam is already valid it is not initialised again. Otherwise Init runs with async
        /// callbacks and SteamAvailable takes its real validity afterwards.
        /// </summary>
        void TryInitSteam()
        {
            if (SteamClient.IsValid)
            {
                SteamAvailable = true;
                SteamRelayBootstrap.KickOff();
                SteamProfilePersistence.HydrateAfterSteamReady();
                return;
            }

            try
            {
                SteamClient.Init(SteamLobby.SteamAppId, asyncCallbacks: true);
                SteamAvailable = SteamClient.IsValid;
                if (SteamAvailable)
                {
                    SteamRelayBootstrap.KickOff();
                    SteamProfilePersistence.HydrateAfterSteamReady();
                }
            }
            catch (System.Exception ex)
            {
                // A failed init is not rethrown. The flag stays false and the auto-start routine
                // takes the local party path.
                SteamAvailable = false;
                Debug.LogWarning($"Steam init failed (local party still works): {ex.Message}");
            }
        }

        /// <summary>
        /// The search button is disabled while searching so a second search cannot start, and the
        /// cancel button and status panel show only during a search.
        /// </summary>
        void OnSearchingChanged(bool searching)
        {
            if (_searchGameLabel != null)
                _searchGameLabel.text = searching ? "SEARCH FOR GAME" : "SEARCH FOR GAME";

            if (_searchGameButton != null)
                _searchGameButton.interactable = !searching;

            if (_cancelSearchButton != null)
                _cancelSearchButton.gameObject.SetActive(searching);

            if (_searchingStatus != null)
                _searchingStatus.SetActive(searching);

            if (searching)
            {
                if (_searchingLabel != null)
                {
                    // The label shows the same size on both sides, so a queued team size of 3
                    // gives "SEARCHING 3V3".
                    int team = PartyMatchmaking.QueuedTeamSize;
                    _searchingLabel.text = $"SEARCHING {team}V{team}";
                }
                // The count is refreshed right away using the lobby member count, or 0 when there
                // is no valid lobby, so the label does not wait for the next queue event.
                OnQueueCountChanged(SteamLobby.CurrentLobby.Id.IsValid ? SteamLobby.CurrentLobby.MemberCount : 0,
                    PartyMatchmaking.TargetPlayers);
            }
        }

        /// <summary>
        /// A negative member count means no count is known, and the mode is shown from half the
        /// target, so a target of 8 gives "Searching 4v4". Otherwise it shows members over target,
        /// such as "3/8".
        /// </summary>
        void OnQueueCountChanged(int members, int target)
        {
            if (_searchingCountLabel != null)
            {
                _searchingCountLabel.text = members < 0
                    ? $"Searching {target / 2}v{target / 2}"
                    : $"{members}/{target}";
            }
        }

        /// <summary>
        /// An open character editor is closed with saving first. A search already in progress makes
        /// this return without doing anything.
        /// </summary>
        public void SearchForGame()
        {
            Debug.Log("[Party] SearchForGame");

            if (PartyCharacterEditor.Instance != null && PartyCharacterEditor.Instance.IsOpen)
                PartyCharacterEditor.Instance.Close(save: true);

            if (PartyMatchmaking.IsSearching)
                return;

            // Open the playlist picker; it starts the search when
            // the player presses play.
            PartyPlaylistPicker picker = _playlistPicker != null
                ? _playlistPicker
                : FindFirstObjectByType<PartyPlaylistPicker>(FindObjectsInactive.Include);
            // The inspector reference is used first, then a scene search that includes inactive
            // objects. A popup is shown only when both are missing.
            if (picker == null)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "PLAYLIST PICKER MISSING",
                    "Run Window → ZaldaVo → Game Tools → Playlist Picker (MainMenu).",
                    dismissPopupButtonEnabled: true));
                return;
            }

            // The search itself starts later in OnPlaylistPicked, once the picker calls back with
            // a team size.
            picker.Open(OnPlaylistPicked);
            PopupManager.Popup_Close();
        }

        /// <summary>
        /// PartyMatchmaking is added again if it is missing, because Awake's copy could have been
        /// removed since.
        /// </summary>
        void OnPlaylistPicked(int teamSize)
        {
            var mm = GetComponent<PartyMatchmaking>();
            if (mm == null)
                mm = gameObject.AddComponent<PartyMatchmaking>();

            mm.StartSearch(teamSize);
        }

        /// <summary>
        /// Both calls are null-conditional, so cancelling works even when the picker or matchmaking
        /// instance is absent.
        /// </summary>
        public void CancelSearch()
        {
            Debug.Log("[Party] CancelSearch");
            PartyPlaylistPicker.Instance?.Close();
            PartyMatchmaking.Instance?.StopSearch();
        }

        /// <summary>
        /// Any running search is stopped first, and the panel opens only for the party host, which
        /// is the process whose server has started.
        /// </summary>
        public void CreateCustomMatch()
        {
            Debug.Log("[Party] CreateCustomMatch");

            if (PartyCharacterEditor.Instance != null && PartyCharacterEditor.Instance.IsOpen)
                PartyCharacterEditor.Instance.Close(save: true);

            if (PartyMatchmaking.IsSearching)
                PartyMatchmaking.Instance?.StopSearch();

            if (!InstanceFinder.IsServerStarted)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "NOT READY",
                    "Wait for your party lobby to finish connecting.",
                    dismissPopupButtonEnabled: true));
                return;
            }

            // The menu is found in this order: the singleton instance, the component on the
            // assigned panel, then a new component added to that panel. The popup appears only
            // when there is no panel at all.
            if (PartyCustomMatchMenu.Instance != null)
            {
                PartyCustomMatchMenu.Instance.Open();
                return;
            }

            if (_customMatchPanel != null)
            {
                var menu = _customMatchPanel.GetComponent<PartyCustomMatchMenu>();
                if (menu == null)
                    menu = _customMatchPanel.AddComponent<PartyCustomMatchMenu>();
                menu.Open();
                return;
            }

            PopupManager.Popup_Show(new PopupContent(
                "CUSTOM MATCH",
                "Custom match panel is missing. Run ZaldaVo → Build Custom Match Options Panel.",
                dismissPopupButtonEnabled: true));
        }

        public void EditCharacter()
        {
            Debug.Log("[Party] EditCharacter");
            if (PartyMatchmaking.IsSearching)
                PartyMatchmaking.Instance?.StopSearch();

            var editor = GetComponent<PartyCharacterEditor>();
            if (editor == null)
                editor = gameObject.AddComponent<PartyCharacterEditor>();
            editor.Open();
        }

        /// <summary>
        /// The stats menu is closed first so the two panels do not both show. Toggle means a second
        /// press closes settings.
        /// </summary>
        public void OpenSettings()
        {
            Debug.Log("[Party] OpenSettings");

            if (PartyPlayerStatsMenu.Instance != null && PartyPlayerStatsMenu.Instance.isActiveAndEnabled)
                PartyPlayerStatsMenu.Instance.Close();

            PartySettingsMenu menu = PartySettingsMenu.Instance;
            if (menu == null && _settingsPanel != null)
                menu = _settingsPanel.GetComponent<PartySettingsMenu>();

            if (menu == null && _settingsPanel != null)
                menu = _settingsPanel.AddComponent<PartySettingsMenu>();

            if (menu != null)
            {
                menu.Toggle();
                return;
            }

            PopupManager.Popup_Show(new PopupContent(
                "SETTINGS",
                "Settings panel is missing from MainMenu scene.",
                dismissPopupButtonEnabled: true));
        }

        /// <summary>
        /// The character editor is closed with saving and settings is closed before the stats panel
        /// opens.
        /// </summary>
        public void OpenProfile()
        {
            Debug.Log("[Party] OpenProfile");

            if (PartyCharacterEditor.Instance != null && PartyCharacterEditor.Instance.IsOpen)
                PartyCharacterEditor.Instance.Close(save: true);
            if (PartySettingsMenu.Instance != null)
                PartySettingsMenu.Instance.Close();

            var menu = ResolveStatsMenu();
            if (menu != null)
            {
                menu.Open();
                return;
            }

            PopupManager.Popup_Show(new PopupContent(
                "PROFILE",
                "Stats panel is missing. Run ZaldaVo → Build Player Stats Panel.",
                dismissPopupButtonEnabled: true));
        }

        /// <summary>
        /// Unlike the settings lookup, this never adds a component, so it returns null when neither
        /// the instance nor the panel's component exists.
        /// </summary>
        PartyPlayerStatsMenu ResolveStatsMenu()
        {
            var menu = PartyPlayerStatsMenu.Instance;
            if (menu == null && _statsPanel != null)
                menu = _statsPanel.GetComponent<PartyPlayerStatsMenu>();
            return menu;
        }

        /// <summary>
        /// The return value tells the caller whether a stats panel was found to show the given
        /// Steam ID and name.
        /// </summary>
        public bool OpenFriendProfile(ulong steamId, string displayName)
        {
            if (PartyCharacterEditor.Instance != null && PartyCharacterEditor.Instance.IsOpen)
                PartyCharacterEditor.Instance.Close(save: true);
            if (PartySettingsMenu.Instance != null)
                PartySettingsMenu.Instance.Close();

            var menu = ResolveStatsMenu();
            if (menu == null)
                return false;

            menu.OpenFor(steamId, displayName);
            return true;
        }

        public void QuitGame()
        {
            Debug.Log("[Party] QuitGame");
            // The lobby is left before the application quits, so it is not left holding this
            // member.
            SteamLobby.LeaveLobby();
            Application.Quit();
        }

        /// <summary>
        /// The session is marked active before hosting. The bootstrap's local host path is
        /// preferred, and without one the FishNet server is started before the client that connects
        /// to it.
        /// </summary>
        public void CreatePartyLocal()
        {
            Debug.Log("[Party] CreatePartyLocal");

            PartySession.MarkActive();

            PartyNetworkBootstrap bootstrap = FindFirstObjectByType<PartyNetworkBootstrap>();
            if (bootstrap != null)
                bootstrap.StartLocalHost();
            else
            {
                InstanceFinder.ServerManager.StartConnection();
                InstanceFinder.ClientManager.StartConnection();
            }
        }

        /// <summary>
        /// A null client only keeps the party menu visible. A non-null client means the local party
        /// player exists, so popups close, the splash is marked ready and the friend and member
        /// lists refresh.
        /// </summary>
        void UpdateMenu(NetworkPlayer client)
        {
            if (_partyMenu != null)
                _partyMenu.SetActive(true);

            if (client == null)
                return;

            PopupManager.Popup_Close();
            PartySplashScreen.Instance?.MarkPartyReady();

            FriendListManager friendManager = FindFirstObjectByType<FriendListManager>(FindObjectsInactive.Include);
            if (friendManager != null)
                friendManager.ReloadFriendsListAsync();

            PartyMemberListManager.RequestRefresh();

            FindFirstObjectByType<PartyFriendsSidebar>(FindObjectsInactive.Include)?.RefreshAll();

            // The appearance component is added only to the player this client owns, and only
            // once, because of the null check.
            if (client.IsOwner && client.GetComponent<PartyCharacterAppearance>() == null)
                client.gameObject.AddComponent<PartyCharacterAppearance>();
        }
    }
}
