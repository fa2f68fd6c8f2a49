/*
 * Connects a Heat pause overlay to the game's own pause flag and settings store. Awake finds the
 * pause canvas, the pause manager and the leave-match modal, using the serialized fields or a
 * search of the hierarchy. Start finds a HeatSettingsBinder, turns off the Heat manager's own
 * hotkey and time-scale pausing, hooks the open, close and confirm events, and wires each settings
 * row by its lowercase title. Opening the menu sets MatchUiState.PauseMenuOpen, lowers master
 * volume, and pushes stored values into the controls while m_SuppressEvents is raised, so the
 * write-back handlers ignore those updates. Any row the binder owns is skipped throughout.
 */
using System.Reflection;
using FishNet.Object;
using Michsky.UI.Heat;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Dropdown = Michsky.UI.Heat.Dropdown;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Esc / controller-start gate + settings bridge for the Heat pause overlay.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class PitchFireHeatPauseMenu : PauseMenuDriverBridge
    {
        /// <summary>
        /// Filled in Awake from children when unassigned; every use checks it for null first.
        /// </summary>
        [SerializeField]
        private PauseMenuManager _pauseMenu;

        /// <summary>
        /// Root that is searched for settings rows and controls. When unassigned it is looked up as
        /// the direct child "PauseMenu", then by a recursive name search.
        /// </summary>
        [SerializeField]
        private GameObject _pauseCanvas;

        /// <summary>
        /// When resolved, its onConfirm event calls LeaveMatch.
        /// </summary>
        [SerializeField]
        private ModalWindowManager _leaveMatchModal;

        /// <summary>
        /// Multiplier on the stored master volume while paused. For example, a stored 0.8 with 0.5
        /// plays at 0.4. The range keeps it above zero.
        /// </summary>
        [SerializeField, Range(0.001f, 1f)]
        private float _volumeWhenOpen = 0.5f;

        /// <summary>
        /// Set only for the duration of RefreshSettingsFromStore, so that control updates made by
        /// code are not written back to the store.
        /// </summary>
        private bool m_SuppressEvents;
        /// <summary>
        /// Set once the open, close and confirm listeners are attached, so BindGameplayHooks runs
        /// its body at most once.
        /// </summary>
        private bool m_Bound;

        /// <summary>
        /// Reads the shared static flag, which OnPauseOpened and OnPauseClosed set, rather than
        /// asking the Heat manager.
        /// </summary>
        public override bool IsPauseOpen => MatchUiState.PauseMenuOpen;

        /// <summary>
        /// Only forwards to the manager. MatchUiState is changed by OnPauseOpened, which is
        /// registered on the manager's onOpen event.
        /// </summary>
        public override void OpenPauseMenu()
        {
            if (_pauseMenu != null)
            {
                _pauseMenu.OpenPauseMenu();
            }
        }

        public override void ClosePauseMenu()
        {
            if (_pauseMenu != null)
            {
                _pauseMenu.ClosePauseMenu();
            }
        }

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Component that handles some settings rows itself. Every loop here skips rows it reports
        /// owning.
        /// </summary>
        private HeatSettingsBinder m_Binder;

        /// <summary>
        /// The binder lookup runs before BindSettings because OwnedByBinder needs it. The lookup
        /// searches the canvas's parents, then its children, then the whole scene, and includes
        /// inactive objects each time.
        /// </summary>
        private void Start()
        {
            GameSettingsStore.EnsureLoaded();
            m_Binder = _pauseCanvas != null
                ? (_pauseCanvas.GetComponentInParent<HeatSettingsBinder>(true)
                    ?? _pauseCanvas.GetComponentInChildren<HeatSettingsBinder>(true))
                : null;

            if (m_Binder == null)
            {
                m_Binder = FindFirstObjectByType<HeatSettingsBinder>(FindObjectsInactive.Include);
            }

            ConfigurePauseManager();
            BindGameplayHooks();
            BindSettings();
            // Removed again in OnDestroy, so a destroyed instance is no longer called by the
            // static event.
            GameSettingsStore.SettingsChanged += OnSettingsChanged;
        }

        /// <summary>
        /// Store changes can come from other sources, such as the binder. While paused, the lowered
        /// volume is recomputed from the new stored value.
        /// </summary>
        private void OnSettingsChanged()
        {
            if (MatchUiState.PauseMenuOpen)
            {
                AudioUtility.SetMasterVolume(GameSettingsStore.MasterVolume * _volumeWhenOpen);
            }

            ApplyUiSoundVolume();
        }

        /// <summary>
        /// A control counts as owned when its nearest SettingsDescription ancestor's GameObject is
        /// reported as owned by the binder. It is never owned when there is no binder, no control
        /// or no such ancestor.
        /// </summary>
        private bool OwnedByBinder(Component control)
        {
            if (m_Binder == null || control == null)
            {
                return false;
            }

            SettingsDescription description = control.GetComponentInParent<SettingsDescription>(true);
            return description != null && m_Binder.Owns(description.gameObject);
        }

        private void OnDestroy()
        {
            GameSettingsStore.SettingsChanged -= OnSettingsChanged;

            if (_pauseMenu != null)
            {
                _pauseMenu.onOpen.RemoveListener(OnPauseOpened);
                _pauseMenu.onClose.RemoveListener(OnPauseClosed);
            }
        }

        private void ResolveReferences()
        {
            if (_pauseCanvas == null)
            {
                // Transform.Find matches only a direct child with that exact name.
                _pauseCanvas = transform.Find("PauseMenu")?.gameObject;
            }

            if (_pauseCanvas == null)
            {
                Transform demo = FindChildByName(transform, "Canvas - Pause Menu");
                if (demo != null)
                {
                    _pauseCanvas = demo.gameObject;
                }
            }

            if (_pauseMenu == null)
            {
                _pauseMenu = GetComponentInChildren<PauseMenuManager>(true);
            }

            // Do not grab Canvas-InGame's exit confirm unless pause is missing it.
            if (_leaveMatchModal == null && _pauseCanvas != null)
            {
                // Prefers the first modal whose title contains "Exit" or "Leave" (case-sensitive).
                // Otherwise it takes the first modal, and with no modals the field stays null.
                var modals = _pauseCanvas.GetComponentsInChildren<ModalWindowManager>(true);
                for (int i = 0; i < modals.Length; i++)
                {
                    if (modals[i].titleText.Contains("Exit") || modals[i].titleText.Contains("Leave"))
                    {
                        _leaveMatchModal = modals[i];
                        break;
                    }
                }

                if (_leaveMatchModal == null && modals.Length > 0)
                {
                    _leaveMatchModal = modals[0];
                }
            }
        }

        /// <summary>
        /// Uses reflection on private Heat fields. If a field is not found, GetField returns null
        /// and the ?. checks make that step do nothing.
        /// </summary>
        private void ConfigurePauseManager()
        {
            if (_pauseMenu == null)
            {
                return;
            }

            // Demo's GameMenuInputRedirector owns unpause. Heat must not toggle on Esc while
            // this overlay is closed or it steals the input and leaves MatchUiState stuck.
            DisableHeatHotkey();

            // MatchUiState handles pause — never freeze the whole scene.
            FieldInfo setTimeScaleField = typeof(PauseMenuManager).GetField(
                "setTimeScale",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Setting the field to false means opening the Heat menu does not change
            // Time.timeScale.
            setTimeScaleField?.SetValue(_pauseMenu, false);
        }

        private void DisableHeatHotkey()
        {
            FieldInfo hotkeyField = typeof(PauseMenuManager).GetField(
                "hotkey",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Disables the action only when the private field exists and holds an InputAction.
            if (hotkeyField?.GetValue(_pauseMenu) is InputAction action)
            {
                action.Disable();
            }
        }

        private void BindGameplayHooks()
        {
            if (_pauseMenu == null || m_Bound)
            {
                return;
            }

            // Removing each listener before adding it keeps a single registration even if a
            // listener was already attached.
            _pauseMenu.onOpen.RemoveListener(OnPauseOpened);
            _pauseMenu.onClose.RemoveListener(OnPauseClosed);
            _pauseMenu.onOpen.AddListener(OnPauseOpened);
            _pauseMenu.onClose.AddListener(OnPauseClosed);

            if (_leaveMatchModal != null)
            {
                _leaveMatchModal.onConfirm.RemoveListener(LeaveMatch);
                _leaveMatchModal.onConfirm.AddListener(LeaveMatch);
            }

            m_Bound = true;
        }

        /// <summary>
        /// The flag is set first, so MatchUiState readers and OnSettingsChanged see the menu as
        /// open. The controls are then refreshed, and the stored look settings are applied to the
        /// player.
        /// </summary>
        private void OnPauseOpened()
        {
            MatchUiState.PauseMenuOpen = true;
            AudioUtility.SetMasterVolume(GameSettingsStore.MasterVolume * _volumeWhenOpen);
            RefreshSettingsFromStore();
            ApplyToLocalPlayer();
        }

        private void OnPauseClosed()
        {
            MatchUiState.PauseMenuOpen = false;

            // Restores normal time only when something has frozen it at zero. Any other scale is
            // left unchanged.
            if (Time.timeScale == 0f)
            {
                Time.timeScale = 1f;
            }

            // Restores the full stored volume, removing the _volumeWhenOpen reduction.
            AudioUtility.SetMasterVolume(GameSettingsStore.MasterVolume);
        }

        /// <summary>
        /// Practice sessions leave through a coroutine run on this component. Otherwise the party
        /// session is asked to return to the menu.
        /// </summary>
        public void LeaveMatch()
        {
            if (PracticeSession.IsActive)
            {
                StartCoroutine(PracticeLauncher.Leave());
                return;
            }

            PartySession.RequestReturnToMenu();
        }

        private void BindSettings()
        {
            if (_pauseCanvas == null)
            {
                return;
            }

            // Includes inactive rows, so settings on hidden tabs are wired as well.
            SettingsDescription[] rows = _pauseCanvas.GetComponentsInChildren<SettingsDescription>(true);
            for (int i = 0; i < rows.Length; i++)
            {
                BindSettingsRow(rows[i]);
            }
        }

        /// <summary>
        /// The first control type found wins: slider, then switch, then dropdown. A row with a
        /// slider never reaches the switch checks. Matching is by substring on the trimmed
        /// lowercase title, and the first keyword that matches wins. For example, "Mouse
        /// Sensitivity" becomes "mouse sensitivity", matches "sensitivity", and gets a 0.1–5 range.
        /// Rows whose title is empty, or matches no keyword, stay unbound.
        /// </summary>
        private void BindSettingsRow(SettingsDescription row)
        {
            if (row == null)
            {
                return;
            }

            if (OwnedByBinder(row))
            {
                return;
            }

            string title = GetSettingsTitle(row);
            if (string.IsNullOrWhiteSpace(title))
            {
                return;
            }

            string key = title.Trim().ToLowerInvariant();

            SliderManager slider = row.GetComponentInChildren<SliderManager>(true);
            if (slider != null)
            {
                // Turns off the widget's own saving and awake callback, so only the store holds
                // and restores the value.
                slider.saveValue = false;
                slider.invokeOnAwake = false;
                if (slider.mainSlider == null)
                {
                    slider.mainSlider = slider.GetComponentInChildren<Slider>(true);
                }

                // "master volume" and "ui volume" share one handler, and "sfx" below uses the same
                // one. Every one of them writes the master volume.
                if (key.Contains("master volume") || key.Contains("ui volume"))
                {
                    BindSlider(slider, 0f, 1f, OnMasterVolumeChanged);

                    return;
                }

                if (key.Contains("camera sensitivity") || key.Contains("sensitivity"))
                {
                    BindSlider(slider, 0.1f, 5f, OnLookSensitivityChanged);

                    return;
                }

                if (key.Contains("sfx"))
                {
                    BindSlider(slider, 0f, 1f, OnMasterVolumeChanged);
                }

                return;
            }

            SwitchManager toggle = row.GetComponentInChildren<SwitchManager>(true);
            if (toggle != null)
            {
                // Same idea as for sliders: the switch's own persistence and enable callback are
                // turned off.
                toggle.saveValue = false;
                toggle.invokeOnEnable = false;

                if (key.Contains("reverse look") || key.Contains("invert"))
                {
                    BindSwitch(toggle, OnInvertYChanged);

                    return;
                }

                if (key.Contains("fullscreen") || key.Contains("window mode"))
                {
                    BindSwitch(toggle, OnFullscreenChanged);

                    return;
                }

                if (key.Contains("shadow"))
                {
                    BindSwitch(toggle, OnShadowsChanged);

                    return;
                }

                if (key.Contains("fps") || key.Contains("frame rate"))
                {
                    BindSwitch(toggle, OnFpsChanged);

                    return;
                }

                if (key.Contains("vsync"))
                {
                    BindSwitch(toggle, OnVsyncChanged);
                }

                return;
            }

            Dropdown dropdown = row.GetComponentInChildren<Dropdown>(true);
            if (dropdown != null)
            {
                // Only quality-like dropdowns are bound. Any other dropdown row is left as Heat
                // configured it.
                if (key.Contains("texture") || key.Contains("quality") || key.Contains("graphics"))
                {
                    BindQualityDropdown(dropdown);
                }
            }
        }

        /// <summary>
        /// Reads Heat's private title field. It returns an empty string when the field is missing
        /// or null, which makes BindSettingsRow skip the row.
        /// </summary>
        private static string GetSettingsTitle(SettingsDescription row)
        {
            FieldInfo titleField = typeof(SettingsDescription).GetField(
                "title",
                BindingFlags.Instance | BindingFlags.NonPublic);
            return titleField?.GetValue(row) as string ?? string.Empty;
        }

        /// <summary>
        /// Does nothing when no inner Slider was found. The range is set before the listener is
        /// attached, and remove-then-add avoids double calls if a row is bound again.
        /// </summary>
        private static void BindSlider(SliderManager slider, float min, float max, UnityAction<float> handler)
        {
            if (slider?.mainSlider == null)
            {
                return;
            }

            slider.mainSlider.minValue = min;
            slider.mainSlider.maxValue = max;
            slider.onValueChanged.RemoveListener(handler);
            slider.onValueChanged.AddListener(handler);
        }

        private static void BindSwitch(SwitchManager toggle, UnityAction<bool> handler)
        {
            toggle.onValueChanged.RemoveListener(handler);
            toggle.onValueChanged.AddListener(handler);
        }

        /// <summary>
        /// Replaces the items with QualitySettings.names, so an item's index equals the quality
        /// level passed to OnQualityChanged. The widget's own save and enable initialisation is
        /// turned off, the event is created if it is null, and Initialize then rebuilds the list.
        /// </summary>
        private void BindQualityDropdown(Dropdown dropdown)
        {
            dropdown.saveSelected = false;
            dropdown.invokeOnEnable = false;
            dropdown.initOnEnable = false;
            dropdown.items.Clear();
            string[] names = QualitySettings.names;
            for (int i = 0; i < names.Length; i++)
            {
                dropdown.items.Add(new Dropdown.Item { itemName = names[i] });
            }

            if (dropdown.onValueChanged == null)
            {
                dropdown.onValueChanged = new Dropdown.DropdownEvent();
            }

            dropdown.onValueChanged.RemoveListener(OnQualityChanged);
            dropdown.onValueChanged.AddListener(OnQualityChanged);
            dropdown.Initialize();
        }

        /// <summary>
        /// Pushes the stored values into every control that is not owned by the binder. The match
        /// keys mirror BindSettingsRow, but the title is not trimmed, which does not affect the
        /// substring checks.
        /// </summary>
        private void RefreshSettingsFromStore()
        {
            if (_pauseCanvas == null)
            {
                return;
            }

            // Any change event raised by the setters below reaches handlers that return early
            // while this is true.
            m_SuppressEvents = true;
            GameSettingsStore.EnsureLoaded();
            ApplyUiSoundVolume();

            SliderManager[] sliders = _pauseCanvas.GetComponentsInChildren<SliderManager>(true);
            for (int i = 0; i < sliders.Length; i++)
            {
                if (OwnedByBinder(sliders[i]))
                {
                    continue;
                }

                SettingsDescription parent = sliders[i].GetComponentInParent<SettingsDescription>(true);
                // A control with no SettingsDescription ancestor gets an empty key and matches
                // nothing.
                string key = parent != null ? GetSettingsTitle(parent).ToLowerInvariant() : string.Empty;
                if (key.Contains("master volume") || key.Contains("ui volume") || key.Contains("sfx"))
                {
                    SetSlider(sliders[i], GameSettingsStore.MasterVolume);
                }
                else if (key.Contains("sensitivity"))
                {
                    SetSlider(sliders[i], GameSettingsStore.LookSensitivity);
                }
            }

            SwitchManager[] switches = _pauseCanvas.GetComponentsInChildren<SwitchManager>(true);
            for (int i = 0; i < switches.Length; i++)
            {
                if (OwnedByBinder(switches[i]))
                {
                    continue;
                }

                SettingsDescription parent = switches[i].GetComponentInParent<SettingsDescription>(true);
                string key = parent != null ? GetSettingsTitle(parent).ToLowerInvariant() : string.Empty;
                if (key.Contains("reverse look") || key.Contains("invert"))
                {
                    SetSwitch(switches[i], GameSettingsStore.InvertY);
                }
                else if (key.Contains("fullscreen") || key.Contains("window mode"))
                {
                    SetSwitch(switches[i], GameSettingsStore.Fullscreen);
                }
                else if (key.Contains("shadow"))
                {
                    SetSwitch(switches[i], GameSettingsStore.ShadowsEnabled);
                }
                else if (key.Contains("fps") || key.Contains("frame rate"))
                {
                    SetSwitch(switches[i], GameSettingsStore.ShowFps);
                }
                else if (key.Contains("vsync"))
                {
                    SetSwitch(switches[i], GameSettingsStore.VSync);
                }
            }

            Dropdown[] dropdowns = _pauseCanvas.GetComponentsInChildren<Dropdown>(true);
            for (int i = 0; i < dropdowns.Length; i++)
            {
                SettingsDescription parent = dropdowns[i].GetComponentInParent<SettingsDescription>(true);
                string key = parent != null ? GetSettingsTitle(parent).ToLowerInvariant() : string.Empty;
                // Dropdowns with no items are skipped. BindQualityDropdown is what fills the
                // quality list.
                if (!OwnedByBinder(dropdowns[i]) && dropdowns[i].items.Count > 0
                    && (key.Contains("texture") || key.Contains("quality") || key.Contains("graphics")))
                {
                    SetDropdown(dropdowns[i], GameSettingsStore.QualityLevel);
                }
            }

            m_SuppressEvents = false;
        }

        private static void SetSlider(SliderManager slider, float value)
        {
            if (slider?.mainSlider == null)
            {
                return;
            }

            // SetValueWithoutNotify keeps Slider.onValueChanged from firing, and UpdateUI
            // refreshes Heat's displayed value.
            slider.mainSlider.SetValueWithoutNotify(value);
            slider.UpdateUI();
        }

        private static void SetSwitch(SwitchManager toggle, bool on)
        {
            if (toggle == null)
            {
                return;
            }

            if (on)
            {
                toggle.SetOn();
            }
            else
            {
                toggle.SetOff();
            }
        }

        private static void SetDropdown(Dropdown dropdown, int index)
        {
            if (dropdown == null || dropdown.items.Count == 0)
            {
                return;
            }

            // Keeps a stored level inside the list. For example, a stored 7 with 6 items selects
            // index 5, and -1 selects 0.
            index = Mathf.Clamp(index, 0, dropdown.items.Count - 1);
            dropdown.selectedItemIndex = index;
            dropdown.SetDropdownIndex(index);
        }

        /// <summary>
        /// Like the other value handlers, it ignores calls made during a refresh.
        /// </summary>
        private void OnMasterVolumeChanged(float value)
        {
            if (m_SuppressEvents)
            {
                return;
            }

            // While paused, the audible level is the new value times _volumeWhenOpen.
            GameSettingsStore.SetMasterVolume(value);
            if (MatchUiState.PauseMenuOpen)
            {
                AudioUtility.SetMasterVolume(GameSettingsStore.MasterVolume * _volumeWhenOpen);
            }

            ApplyUiSoundVolume();
        }

        /// <summary>
        /// UI click sounds follow the stored master volume directly, without the pause reduction.
        /// </summary>
        private static void ApplyUiSoundVolume()
        {
            UIManagerAudio uiAudio = UIManagerAudio.instance;
            if (uiAudio != null && uiAudio.audioSource != null)
            {
                uiAudio.audioSource.volume = GameSettingsStore.MasterVolume;
            }
        }

        private void OnLookSensitivityChanged(float value)
        {
            if (m_SuppressEvents)
            {
                return;
            }

            // Applied at once, so the change is felt when gameplay resumes.
            GameSettingsStore.SetLookSensitivity(value);
            ApplyToLocalPlayer();
        }

        private void OnInvertYChanged(bool value)
        {
            if (m_SuppressEvents)
            {
                return;
            }

            GameSettingsStore.SetInvertY(value);
            ApplyToLocalPlayer();
        }

        private void OnShadowsChanged(bool value)
        {
            if (m_SuppressEvents)
            {
                return;
            }

            // Only stores the value. Applying it is left to GameSettingsStore.
            GameSettingsStore.SetShadowsEnabled(value);
        }

        private void OnFpsChanged(bool value)
        {
            if (m_SuppressEvents)
            {
                return;
            }

            GameSettingsStore.SetShowFps(value);
            // The counter's text is shown or hidden right away, in addition to being stored.
            ApplyFpsCounter();
        }

        private void OnFullscreenChanged(bool value)
        {
            if (m_SuppressEvents)
            {
                return;
            }

            GameSettingsStore.SetFullscreen(value);
        }

        private void OnVsyncChanged(bool value)
        {
            if (m_SuppressEvents)
            {
                return;
            }

            GameSettingsStore.SetVSync(value);
        }

        private void OnQualityChanged(int value)
        {
            if (m_SuppressEvents)
            {
                return;
            }

            GameSettingsStore.SetQualityLevel(value);
        }

        /// <summary>
        /// Copies the stored look sensitivity and Y inversion onto the local human player's input
        /// handler. If there is no such player or handler, it returns without doing anything.
        /// </summary>
        private static void ApplyToLocalPlayer()
        {
            NetworkPlayer player = NetworkPlayer.FindLocalHumanPlayer();
            if (player == null)
            {
                return;
            }

            PlayerInputHandler input = player.GetComponent<PlayerInputHandler>();
            if (input == null)
            {
                return;
            }

            input.LookSensitivity = GameSettingsStore.LookSensitivity;
            input.InvertYAxis = GameSettingsStore.InvertY;
        }

        private static void ApplyFpsCounter()
        {
            // Searches the whole scene, including inactive objects, and toggles only the counter's
            // text object.
            FramerateCounter counter = FindFirstObjectByType<FramerateCounter>(FindObjectsInactive.Include);
            if (counter == null || counter.UIText == null)
            {
                return;
            }

            counter.UIText.gameObject.SetActive(GameSettingsStore.ShowFps);
        }

        /// <summary>
        /// Depth-first search that checks the root itself before any child, and returns the first
        /// match in child order.
        /// </summary>
        private static Transform FindChildByName(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildByName(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
