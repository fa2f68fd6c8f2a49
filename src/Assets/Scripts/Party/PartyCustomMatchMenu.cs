/*
 * Shows the rules screen shown before a custom match, then starts the match. If a PartyMenuTheme
 * is found, EnsureTheme builds the switches and choices there, tied to getters and handlers on
 * CustomMatchSettings. Otherwise BindControls wires the serialized switches and dropdowns once.
 * Open builds or binds, loads the settings, copies them into the controls and shows the root. Each
 * change handler writes to CustomMatchSettings unless m_SuppressEvents is set, which happens while
 * the controls are being refreshed from the store.
 */
using System;
using Unity.FPS.Gameplay;
using Unity.FPS.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Rule check on the ready screen before a custom match — bots, golden goal,
    /// friendly fire, round length, and team size — then kickoff.
    /// </summary>
    public class PartyCustomMatchMenu : MonoBehaviour
    {
        public static PartyCustomMatchMenu Instance { get; private set; }

        [SerializeField] private GameObject _root;
        [SerializeField] private Button _startButton;
        [SerializeField] private Button _cancelButton;
        [SerializeField] private Michsky.UI.Heat.SwitchManager _fillBotsSwitch;
        [SerializeField] private Michsky.UI.Heat.SwitchManager _goldenGoalSwitch;
        [SerializeField] private Michsky.UI.Heat.SwitchManager _friendlyFireSwitch;
        [SerializeField] private Michsky.UI.Heat.Dropdown _matchLengthDropdown;
        [SerializeField] private Michsky.UI.Heat.Dropdown _teamSizeDropdown;

        /// <summary>
        /// True while RefreshFromStore pushes stored values into the controls, so the change events
        /// this fires do not write the same values back.
        /// </summary>
        private bool m_SuppressEvents;
        /// <summary>
        /// Makes BindControls run at most once per component.
        /// </summary>
        private bool m_Bound;
        private PartyMenuTheme m_Theme;

        private void EnsureTheme()
        {
            // The theme pages are built only once; a second Open only refreshes them.
            if (m_Theme != null) return;
            m_Theme = PartyMenuTheme.Find(transform);
            if (m_Theme == null) return;

            Transform rules = m_Theme.Page("MATCH RULES");
            // The getters are lambdas, so each Refresh reads the current settings rather than
            // values captured here.
            m_Theme.Switch(rules, "Fill with bots",
                () => CustomMatchSettings.FillBots, OnFillBotsChanged);
            m_Theme.Switch(rules, "Golden goal on draw",
                () => CustomMatchSettings.GoldenGoalEnabled, OnGoldenGoalChanged);
            m_Theme.Switch(rules, "Friendly fire",
                () => CustomMatchSettings.FriendlyFireEnabled, OnFriendlyFireChanged);

            Transform teams = m_Theme.Page("TEAMS & TIME");
            // The label order must match the indexes used by MatchDurationIndexFromSeconds and
            // MatchDurationSecondsFromIndex, because the handler gets the list position.
            m_Theme.Choice(teams, "Match length",
                new[] { "3 minutes", "5 minutes", "10 minutes", "Unlimited" },
                () => CustomMatchSettings.MatchDurationIndexFromSeconds(
                    CustomMatchSettings.MatchDurationSeconds),
                OnMatchLengthChanged);
            m_Theme.Choice(teams, "Team size",
                new[] { "1v1", "2v2", "3v3" },
                () => CustomMatchSettings.TeamSizeIndexFromSize(CustomMatchSettings.TeamSize),
                OnTeamSizeChanged);

            m_Theme.Action("CANCEL", Close, primary: false);
            m_Theme.Action("START MATCH", OnStartClicked, primary: true);
            m_Theme.Refresh();
        }

        private void Awake()
        {
            Instance = this;
            // With no root assigned, hiding the menu deactivates this component's own GameObject.
            if (_root == null)
                _root = gameObject;

            // Loaded before any control reads CustomMatchSettings.
            CustomMatchSettings.EnsureLoaded();
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        private void BindControls()
        {
            // When a theme exists, the direct controls are left unwired.
            if (m_Theme != null) return;
            ResolveMissingReferences();

            if (_startButton != null)
            {
                _startButton.onClick.RemoveListener(OnStartClicked);
                _startButton.onClick.AddListener(OnStartClicked);
            }

            if (_cancelButton != null)
            {
                _cancelButton.onClick.RemoveListener(Close);
                _cancelButton.onClick.AddListener(Close);
            }

            BindSwitch(_fillBotsSwitch, OnFillBotsChanged);
            BindSwitch(_goldenGoalSwitch, OnGoldenGoalChanged);
            BindSwitch(_friendlyFireSwitch, OnFriendlyFireChanged);

            BindDropdown(_matchLengthDropdown, OnMatchLengthChanged,
                new[] { "3 Minutes", "5 Minutes", "10 Minutes", "Unlimited" });
            BindDropdown(_teamSizeDropdown, OnTeamSizeChanged,
                new[] { "1v1", "2v2", "3v3" });
        }

        private void ResolveMissingReferences()
        {
            Michsky.UI.Heat.Dropdown[] dropdowns = GetComponentsInChildren<Michsky.UI.Heat.Dropdown>(true);
            // Fallback by position: the first dropdown found in the hierarchy becomes match length
            // and the second becomes team size.
            if (_matchLengthDropdown == null && dropdowns.Length > 0)
                _matchLengthDropdown = dropdowns[0];
            if (_teamSizeDropdown == null && dropdowns.Length > 1)
                _teamSizeDropdown = dropdowns[1];

            if (_startButton == null)
            {
                Transform button = transform.Find("Panel/StartMatchButton");
                if (button != null)
                    _startButton = button.GetComponent<Button>();
            }

            if (_cancelButton == null)
            {
                Transform button = transform.Find("Panel/CancelButton");
                if (button != null)
                    _cancelButton = button.GetComponent<Button>();
            }
        }

        private static void BindSwitch(Michsky.UI.Heat.SwitchManager sw, UnityEngine.Events.UnityAction<bool> handler)
        {
            if (sw == null)
                return;

            // Turns off the switch's own value saving and on-enable invoke, so only
            // CustomMatchSettings sets its state.
            sw.saveValue = false;
            sw.invokeOnEnable = false;
            // Removing before adding keeps repeated binds from registering the handler twice.
            sw.onValueChanged.RemoveListener(handler);
            sw.onValueChanged.AddListener(handler);
        }

        private void BindDropdown(Michsky.UI.Heat.Dropdown dropdown, UnityEngine.Events.UnityAction<int> handler, string[] labels)
        {
            if (dropdown == null)
                return;

            dropdown.saveSelected = false;
            dropdown.invokeOnEnable = false;
            dropdown.initOnEnable = false;
            // Replaces any items set in the inspector with the given labels, so indexes match the
            // handler's mapping; Initialize then runs on the new list.
            dropdown.items.Clear();
            for (int i = 0; i < labels.Length; i++)
                dropdown.items.Add(new Michsky.UI.Heat.Dropdown.Item { itemName = labels[i] });

            // The event is created if missing, so AddListener has something to attach to.
            if (dropdown.onValueChanged == null)
                dropdown.onValueChanged = new Michsky.UI.Heat.Dropdown.DropdownEvent();

            dropdown.onValueChanged.RemoveListener(handler);
            dropdown.onValueChanged.AddListener(handler);
            dropdown.Initialize();
        }

        public void Open()
        {
            // EnsureTheme runs first so m_Theme is set before EnsureBound and RefreshFromStore,
            // which both take the theme path when it exists.
            EnsureTheme();
            CustomMatchSettings.EnsureLoaded();
            EnsureBound();
            RefreshFromStore();
            SetVisible(true);
        }

        private void EnsureBound()
        {
            if (m_Bound)
                return;

            BindControls();
            m_Bound = true;
        }

        public void Close()
        {
            SetVisible(false);
        }

        private void SetVisible(bool visible)
        {
            if (_root != null)
                _root.SetActive(visible);
        }

        private void RefreshFromStore()
        {
            if (m_Theme != null)
            {
                m_Theme.Refresh();
                return;
            }

            // Set before the controls change and cleared after, so the handlers do not write back
            // to the store.
            m_SuppressEvents = true;
            CustomMatchSettings.EnsureLoaded();

            SetSwitch(_fillBotsSwitch, CustomMatchSettings.FillBots);
            SetSwitch(_goldenGoalSwitch, CustomMatchSettings.GoldenGoalEnabled);
            SetSwitch(_friendlyFireSwitch, CustomMatchSettings.FriendlyFireEnabled);

            SetDropdown(_matchLengthDropdown, CustomMatchSettings.MatchDurationIndexFromSeconds(CustomMatchSettings.MatchDurationSeconds));
            SetDropdown(_teamSizeDropdown, CustomMatchSettings.TeamSizeIndexFromSize(CustomMatchSettings.TeamSize));

            m_SuppressEvents = false;
            m_Theme?.Refresh();
        }

        private static void SetSwitch(Michsky.UI.Heat.SwitchManager sw, bool on)
        {
            if (sw == null)
                return;

            if (on)
                sw.SetOn();
            else
                sw.SetOff();
        }

        private static void SetDropdown(Michsky.UI.Heat.Dropdown dropdown, int index)
        {
            if (dropdown == null || dropdown.items.Count == 0)
                return;

            // Out-of-range indexes are clamped: with 3 items, 5 becomes 2 and -1 becomes 0.
            index = Mathf.Clamp(index, 0, dropdown.items.Count - 1);
            // Sets the index field and also calls SetDropdownIndex.
            dropdown.selectedItemIndex = index;
            dropdown.SetDropdownIndex(index);
        }

        private void OnFillBotsChanged(bool value)
        {
            if (m_SuppressEvents)
                return;
            CustomMatchSettings.SetFillBots(value);
        }

        private void OnGoldenGoalChanged(bool value)
        {
            if (m_SuppressEvents)
                return;
            CustomMatchSettings.SetGoldenGoal(value);
        }

        private void OnFriendlyFireChanged(bool value)
        {
            if (m_SuppressEvents)
                return;
            CustomMatchSettings.SetFriendlyFire(value);
        }

        private void OnMatchLengthChanged(int index)
        {
            if (m_SuppressEvents)
                return;
            // The list position becomes seconds through CustomMatchSettings before it is stored.
            CustomMatchSettings.SetMatchDurationSeconds(CustomMatchSettings.MatchDurationSecondsFromIndex(index));
        }

        private void OnTeamSizeChanged(int index)
        {
            if (m_SuppressEvents)
                return;
            // The list position becomes a team size before it is stored; for example, position 1
            // is the "2v2" entry.
            CustomMatchSettings.SetTeamSize(CustomMatchSettings.TeamSizeFromIndex(index));
        }

        private void OnStartClicked()
        {
            // The menu is hidden before the loading transition shows and the game starts.
            Close();
            PartySplashScreen.ShowMatchTransition("LOADING");
            PartyGameManager.StartCustomGame();
        }
    }
}
