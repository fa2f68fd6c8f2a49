/*
 * Shows a settings menu whose controls read from and write to GameSettingsStore. It has two
 * binding paths. If PartyMenuTheme.Find locates a theme, EnsureTheme registers getter and setter
 * pairs for each row, and BindControls does nothing. Otherwise BindControls wires Heat UI widgets,
 * which are either assigned in the inspector or picked by their order among the children, and
 * falls back to Unity UI controls found by name under "Panel". Open calls EnsureTheme, EnsureBound
 * and RefreshFromStore before showing the root. While the component is enabled, store changes and
 * local player changes re-sync the widgets and push look settings and the FPS counter's visibility
 * into the running game.
 */
using Michsky.UI.Heat;
using TMPro;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Every handler ends in a GameSettingsStore setter, so the store is the single place settings
    /// live; the widgets only mirror it.
    /// </summary>
    public class PartySettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last menu to wake wins. OnDestroy clears it only if it still points
        /// at this instance.
        /// </summary>
        public static PartySettingsMenu Instance { get; private set; }

        /// <summary>
        /// The object that Open and Close activate and deactivate. Awake falls back to this
        /// component's own GameObject. In that case closing also disables this component, and
        /// OnDisable then unsubscribes it from store and player events until the next Open.
        /// </summary>
        [SerializeField] GameObject _root;
        [SerializeField] Button _closeButton;

        [Header("Heat UI")]
        [SerializeField] SliderManager _masterVolumeSlider;
        /// <summary>
        /// Bound only when assigned in the inspector. It has neither a legacy fallback nor
        /// auto-discovery.
        /// </summary>
        [SerializeField] SliderManager _songVolumeSlider;
        [SerializeField] SliderManager _lookSensitivitySlider;
        [SerializeField] SwitchManager _invertYToggle;
        [SerializeField] SwitchManager _shadowsToggle;
        [SerializeField] SwitchManager _fpsToggle;
        [SerializeField] SwitchManager _fullscreenToggle;
        [SerializeField] Dropdown _qualityDropdown;

        // Legacy fallbacks for any scene not yet migrated.
        Slider m_LegacyMasterVolume;
        Slider m_LegacyLookSensitivity;
        Toggle m_LegacyInvertY;
        Toggle m_LegacyShadows;
        Toggle m_LegacyFps;
        Toggle m_LegacyFullscreen;
        TMP_Dropdown m_LegacyQualityDropdown;

        /// <summary>
        /// Set while code pushes store values into widgets, so the value-changed handlers return
        /// early instead of writing the same values back to the store.
        /// </summary>
        bool m_SuppressEvents;
        /// <summary>
        /// Makes BindControls run at most once per instance, through EnsureBound.
        /// </summary>
        bool m_Bound;
        /// <summary>
        /// Non-null means the theme path is active. RefreshFromStore then delegates to the theme,
        /// and BindControls returns immediately.
        /// </summary>
        PartyMenuTheme m_Theme;

        /// <summary>
        /// Binding happens only once a theme is found. When PartyMenuTheme.Find returns null, the
        /// lookup is repeated on every Open. Each row pairs a getter that reads the store with the
        /// same handler the Heat path uses, so the suppression flag and the immediate runtime
        /// updates behave the same on both paths.
        /// </summary>
        void EnsureTheme()
        {
            if (m_Theme != null)
                return;
            m_Theme = PartyMenuTheme.Find(transform);
            if (m_Theme == null)
                return;

            Transform audio = m_Theme.Page("AUDIO");
            m_Theme.Slider(audio, "Master volume", 0f, 1f,
                () => GameSettingsStore.MasterVolume, OnMasterVolumeChanged);
            // Uses the stricter HasSliderRow check, so the songs row is bound only if it has both
            // a "Slider" and a "Value" child.
            if (HasSliderRow(audio, "Songs volume"))
                m_Theme.Slider(audio, "Songs volume", 0f, 1f,
                    () => GameSettingsStore.MusicVolume, OnMusicVolumeChanged);

            Transform controls = m_Theme.Page("CONTROLS");
            m_Theme.Slider(controls, "Look sensitivity", 0.1f, 5f,
                () => GameSettingsStore.LookSensitivity, OnLookSensitivityChanged, false);
            m_Theme.Switch(controls, "Invert Y axis",
                () => GameSettingsStore.InvertY, OnInvertYChanged);

            Transform graphics = m_Theme.Page("GRAPHICS");
            m_Theme.Choice(graphics, "Quality", QualitySettings.names,
                () => GameSettingsStore.QualityLevel, OnQualityChanged);
            m_Theme.Switch(graphics, "Shadows",
                () => GameSettingsStore.ShadowsEnabled, OnShadowsChanged);
            // Label i is built from FrameRateCapOptions[i], so the setter maps the chosen index
            // back through the same array. This row and VSync call the store directly and bypass
            // m_SuppressEvents.
            if (PartyMenuTheme.HasRow(graphics, "Frame rate limit"))
                m_Theme.Choice(graphics, "Frame rate limit", FrameRateCapLabels(),
                    FrameRateCapIndex,
                    i => GameSettingsStore.SetFrameRateCap(GameSettingsStore.FrameRateCapOptions[i]));
            if (PartyMenuTheme.HasRow(graphics, "VSync"))
                m_Theme.Switch(graphics, "VSync",
                    () => GameSettingsStore.VSync, GameSettingsStore.SetVSync);
            m_Theme.Switch(graphics, "FPS counter",
                () => GameSettingsStore.ShowFps, OnFpsChanged);
            m_Theme.Switch(graphics, "Fullscreen",
                () => GameSettingsStore.Fullscreen, OnFullscreenChanged);

            BindAdvanced();

            // Bound after the graphics and advanced rows. The getter reports false when no
            // MenuMusicPlayer exists. Because TogglePlay flips the current state, the setter calls
            // it only when the state differs from the requested one; otherwise a repeated value
            // would toggle twice.
            if (PartyMenuTheme.HasRow(audio, "Pause music"))
                m_Theme.Switch(audio, "Pause music",
                    () => MenuMusicPlayer.Instance != null && MenuMusicPlayer.Instance.IsPaused,
                    paused =>
                    {
                        MenuMusicPlayer player = MenuMusicPlayer.Instance;
                        if (player != null && player.IsPaused != paused)
                            player.TogglePlay();
                    });

            // The DONE action closes the menu. Refresh then fills every registered row with the
            // current store values.
            m_Theme.Action("DONE", Close, primary: true);
            m_Theme.Refresh();
        }

        /// <summary>
        /// Maps each advanced graphics option to the row label it binds to. A label must match a
        /// row name on the ADVANCED page, or that option is skipped. The array order is the binding
        /// order.
        /// </summary>
        public static readonly (GraphicsOption option, string label)[] AdvancedRows =
        {
            (GraphicsOption.AntiAliasing, "Anti-aliasing"),
            (GraphicsOption.RenderScale, "Render scale"),
            (GraphicsOption.UpscalingFilter, "Upscaling"),
            (GraphicsOption.Shadows, "Shadow quality"),
            (GraphicsOption.AmbientOcclusion, "Ambient occlusion"),
            (GraphicsOption.Bloom, "Bloom"),
            (GraphicsOption.MotionBlur, "Motion blur"),
            (GraphicsOption.FilmGrain, "Film grain"),
            (GraphicsOption.Vignette, "Vignette"),
            (GraphicsOption.TextureQuality, "Texture quality"),
            (GraphicsOption.Anisotropic, "Anisotropic filtering"),
        };

        /// <summary>
        /// Film grain and vignette are shown as on/off switches stored as 1 or 0. Every other
        /// advanced option is a multi-choice row indexed into OptionLabels.
        /// </summary>
        public static bool IsSwitchOption(GraphicsOption option)
        {
            return option == GraphicsOption.FilmGrain || option == GraphicsOption.Vignette;
        }

        /// <summary>
        /// Returns early unless the theme has a "Content/ADVANCED" child. Inside the loop, the
        /// option is copied into a local before the lambdas capture it.
        /// </summary>
        void BindAdvanced()
        {
            if (m_Theme.transform.Find("Content/ADVANCED") == null)
                return;
            Transform page = m_Theme.Page("ADVANCED");
            foreach ((GraphicsOption option, string label) in AdvancedRows)
            {
                if (!PartyMenuTheme.HasRow(page, label))
                    continue;
                GraphicsOption captured = option;
                if (IsSwitchOption(option))
                    m_Theme.Switch(page, label,
                        () => GameSettingsStore.GetOption(captured) == 1,
                        on => GameSettingsStore.SetOption(captured, on ? 1 : 0));
                else
                    m_Theme.Choice(page, label, GameSettingsStore.OptionLabels(option),
                        () => GameSettingsStore.GetOption(captured),
                        i => GameSettingsStore.SetOption(captured, i));
            }
            if (PartyMenuTheme.HasRow(page, "Field of view"))
            {
                // Appends a degree sign to each step, so a step of 90 becomes the label "90°". The
                // getter converts the stored field of view to an index through ClosestFieldOfView.
                // The setter stores the step at the chosen index.
                string[] labels = System.Array.ConvertAll(PauseMenuGraphicsRows.FieldOfViewSteps,
                    s => s + "°");
                m_Theme.Choice(page, "Field of view", labels,
                    () => PauseMenuGraphicsRows.ClosestFieldOfView(GameSettingsStore.FieldOfView),
                    i => GameSettingsStore.SetFieldOfView(PauseMenuGraphicsRows.FieldOfViewSteps[i]));
            }
            // A one-entry choice whose getter always reports 0; selecting it runs
            // ResetAdvancedGraphics.
            if (PartyMenuTheme.HasRow(page, "Reset advanced"))
                m_Theme.Choice(page, "Reset advanced", new[] { "RESET" },
                    () => 0, _ => GameSettingsStore.ResetAdvancedGraphics());
        }

        /// <summary>
        /// Non-positive caps read as "Unlimited". For options {0, 60, 144} the labels are
        /// "Unlimited", "60 FPS" and "144 FPS", in the same order as the array.
        /// </summary>
        static string[] FrameRateCapLabels()
        {
            int[] steps = GameSettingsStore.FrameRateCapOptions;
            string[] labels = new string[steps.Length];
            for (int i = 0; i < steps.Length; i++)
                labels[i] = steps[i] <= 0 ? "Unlimited" : steps[i] + " FPS";
            return labels;
        }

        /// <summary>
        /// If the stored cap is not one of the options, IndexOf returns -1 and the first entry is
        /// reported instead. With options {0, 60, 144} and a stored cap of 75, the row shows index
        /// 0.
        /// </summary>
        static int FrameRateCapIndex()
        {
            int index = System.Array.IndexOf(GameSettingsStore.FrameRateCapOptions,
                GameSettingsStore.FrameRateCap);
            return index >= 0 ? index : 0;
        }

        /// <summary>
        /// A null page or a missing child yields false rather than throwing.
        /// </summary>
        static bool HasSliderRow(Transform page, string label)
        {
            Transform row = page != null ? page.Find(label) : null;
            return row != null && row.Find("Slider") != null && row.Find("Value") != null;
        }

        /// <summary>
        /// Loads the store before any getter or handler can read it.
        /// </summary>
        void Awake()
        {
            Instance = this;
            if (_root == null)
                _root = gameObject;
            GameSettingsStore.EnsureLoaded();
        }

        /// <summary>
        /// Paired with OnDisable, so the menu re-syncs only while it is enabled.
        /// </summary>
        void OnEnable()
        {
            GameSettingsStore.SettingsChanged += RefreshFromStore;
            NetworkPlayer.OnLocalPartyClientChanged += OnLocalPlayerChanged;
        }

        void OnDisable()
        {
            GameSettingsStore.SettingsChanged -= RefreshFromStore;
            NetworkPlayer.OnLocalPartyClientChanged -= OnLocalPlayerChanged;
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// On the Heat/legacy path, each setting binds its Heat widget if present, otherwise its
        /// legacy control. Each binder removes a listener before adding it, so repeated binding
        /// never stacks duplicate handlers.
        /// </summary>
        void BindControls()
        {
            if (m_Theme != null)
                return;
            ResolveMissingReferences();

            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveListener(Close);
                _closeButton.onClick.AddListener(Close);
            }

            if (_masterVolumeSlider != null)
                BindHeatSlider(_masterVolumeSlider, 0f, 1f, OnMasterVolumeChanged);
            else if (m_LegacyMasterVolume != null)
                BindLegacySlider(m_LegacyMasterVolume, 0f, 1f, OnMasterVolumeChanged);

            if (_songVolumeSlider != null)
                BindHeatSlider(_songVolumeSlider, 0f, 1f, OnMusicVolumeChanged);

            if (_lookSensitivitySlider != null)
                BindHeatSlider(_lookSensitivitySlider, 0.1f, 5f, OnLookSensitivityChanged);
            else if (m_LegacyLookSensitivity != null)
                BindLegacySlider(m_LegacyLookSensitivity, 0.1f, 5f, OnLookSensitivityChanged);

            if (_invertYToggle != null)
                BindHeatSwitch(_invertYToggle, OnInvertYChanged);
            else if (m_LegacyInvertY != null)
                BindLegacyToggle(m_LegacyInvertY, OnInvertYChanged);

            if (_shadowsToggle != null)
                BindHeatSwitch(_shadowsToggle, OnShadowsChanged);
            else if (m_LegacyShadows != null)
                BindLegacyToggle(m_LegacyShadows, OnShadowsChanged);

            if (_fpsToggle != null)
                BindHeatSwitch(_fpsToggle, OnFpsChanged);
            else if (m_LegacyFps != null)
                BindLegacyToggle(m_LegacyFps, OnFpsChanged);

            if (_fullscreenToggle != null)
                BindHeatSwitch(_fullscreenToggle, OnFullscreenChanged);
            else if (m_LegacyFullscreen != null)
                BindLegacyToggle(m_LegacyFullscreen, OnFullscreenChanged);

            if (_qualityDropdown != null)
                BindQualityDropdown();
            else if (m_LegacyQualityDropdown != null)
                BindLegacyQualityDropdown();
        }

        /// <summary>
        /// Heat widgets are discovered by index in GetComponentsInChildren order, inactive children
        /// included. The first SliderManager becomes master volume and the second look sensitivity.
        /// The SwitchManagers map in order to invert Y, shadows, FPS counter and fullscreen, and
        /// the first Dropdown becomes quality. Reordering the hierarchy therefore rebinds settings
        /// to different widgets.
        /// </summary>
        void ResolveMissingReferences()
        {
            Transform panel = transform.Find("Panel");

            SliderManager[] sliders = GetComponentsInChildren<SliderManager>(true);
            if (_masterVolumeSlider == null && sliders.Length > 0)
                _masterVolumeSlider = sliders[0];
            if (_lookSensitivitySlider == null && sliders.Length > 1)
                _lookSensitivitySlider = sliders[1];

            SwitchManager[] switches = GetComponentsInChildren<SwitchManager>(true);
            if (_invertYToggle == null && switches.Length > 0)
                _invertYToggle = switches[0];
            if (_shadowsToggle == null && switches.Length > 1)
                _shadowsToggle = switches[1];
            if (_fpsToggle == null && switches.Length > 2)
                _fpsToggle = switches[2];
            if (_fullscreenToggle == null && switches.Length > 3)
                _fullscreenToggle = switches[3];

            if (_qualityDropdown == null)
            {
                Dropdown[] dropdowns = GetComponentsInChildren<Dropdown>(true);
                if (dropdowns.Length > 0)
                    _qualityDropdown = dropdowns[0];
            }

            if (_closeButton == null && panel != null)
            {
                Transform closeTransform = panel.Find("CloseButton");
                if (closeTransform == null)
                    closeTransform = panel.Find("CLOSEButton");
                if (closeTransform != null)
                    _closeButton = closeTransform.GetComponent<Button>();
            }

            // All legacy lookups below are by exact child name under "Panel", so they are skipped
            // entirely when that child is missing.
            if (panel == null)
                return;

            if (_masterVolumeSlider == null && m_LegacyMasterVolume == null)
                m_LegacyMasterVolume = panel.Find("MasterVolumeSlider")?.GetComponent<Slider>();
            if (_lookSensitivitySlider == null && m_LegacyLookSensitivity == null)
                m_LegacyLookSensitivity = panel.Find("LookSensitivitySlider")?.GetComponent<Slider>();
            if (_invertYToggle == null && m_LegacyInvertY == null)
                m_LegacyInvertY = panel.Find("InvertYAxisToggle")?.GetComponent<Toggle>();
            if (_shadowsToggle == null && m_LegacyShadows == null)
                m_LegacyShadows = panel.Find("ShadowsToggle")?.GetComponent<Toggle>();
            if (_fpsToggle == null && m_LegacyFps == null)
                m_LegacyFps = panel.Find("FPSCounterToggle")?.GetComponent<Toggle>();
            if (_fullscreenToggle == null && m_LegacyFullscreen == null)
                m_LegacyFullscreen = panel.Find("FullscreenToggle")?.GetComponent<Toggle>();
            if (_qualityDropdown == null && m_LegacyQualityDropdown == null)
                m_LegacyQualityDropdown = panel.Find("QualityDropdown")?.GetComponent<TMP_Dropdown>();
        }

        /// <summary>
        /// Turning off saveValue and invokeOnAwake leaves GameSettingsStore as the only source of
        /// the value. If no Slider is assigned or found among the children, the range and listener
        /// are not set. Callers pass 0–1 for master volume and 0.1–5 for look sensitivity.
        /// </summary>
        static void BindHeatSlider(SliderManager slider, float min, float max, UnityAction<float> handler)
        {
            if (slider == null)
                return;
            slider.saveValue = false;
            slider.invokeOnAwake = false;
            if (slider.mainSlider == null)
                slider.mainSlider = slider.GetComponentInChildren<Slider>(true);
            if (slider.mainSlider == null)
                return;

            slider.mainSlider.minValue = min;
            slider.mainSlider.maxValue = max;
            slider.onValueChanged.RemoveListener(handler);
            slider.onValueChanged.AddListener(handler);
        }

        /// <summary>
        /// Has no null check; every caller tests the control first.
        /// </summary>
        static void BindLegacySlider(Slider slider, float min, float max, UnityAction<float> handler)
        {
            slider.minValue = min;
            slider.maxValue = max;
            slider.onValueChanged.RemoveListener(handler);
            slider.onValueChanged.AddListener(handler);
        }

        /// <summary>
        /// Disabling saveValue and invokeOnEnable keeps the switch from persisting or re-raising
        /// its own state, so only the store drives it.
        /// </summary>
        static void BindHeatSwitch(SwitchManager sw, UnityAction<bool> handler)
        {
            if (sw == null)
                return;
            sw.saveValue = false;
            sw.invokeOnEnable = false;
            sw.onValueChanged.RemoveListener(handler);
            sw.onValueChanged.AddListener(handler);
        }

        static void BindLegacyToggle(Toggle toggle, UnityAction<bool> handler)
        {
            toggle.onValueChanged.RemoveListener(handler);
            toggle.onValueChanged.AddListener(handler);
        }

        /// <summary>
        /// Rebuilds the items from QualitySettings.names, so item i is quality level i. The stored
        /// level is clamped into range before selection: a level of 7 with six names selects index
        /// 5. The event is created if null before listeners are attached.
        /// </summary>
        void BindQualityDropdown()
        {
            if (_qualityDropdown == null)
                return;
            _qualityDropdown.saveSelected = false;
            _qualityDropdown.invokeOnEnable = false;
            _qualityDropdown.initOnEnable = false;
            _qualityDropdown.updateOnEnable = false;

            _qualityDropdown.items.Clear();
            string[] names = QualitySettings.names;
            for (int i = 0; i < names.Length; i++)
                _qualityDropdown.items.Add(new Dropdown.Item { itemName = names[i] });
            if (_qualityDropdown.onValueChanged == null)
                _qualityDropdown.onValueChanged = new Dropdown.DropdownEvent();

            _qualityDropdown.onValueChanged.RemoveListener(OnQualityChanged);
            _qualityDropdown.onValueChanged.AddListener(OnQualityChanged);
            _qualityDropdown.Initialize();

            if (_qualityDropdown.items.Count > 0)
                _qualityDropdown.SetDropdownIndex(Mathf.Clamp(
                    GameSettingsStore.QualityLevel, 0, _qualityDropdown.items.Count - 1));
        }

        /// <summary>
        /// Suppression covers the option rebuild, so any value change it raises is not written back
        /// as a quality change.
        /// </summary>
        void BindLegacyQualityDropdown()
        {
            m_SuppressEvents = true;
            m_LegacyQualityDropdown.ClearOptions();
            m_LegacyQualityDropdown.AddOptions(new System.Collections.Generic.List<string>(QualitySettings.names));
            m_SuppressEvents = false;

            m_LegacyQualityDropdown.onValueChanged.RemoveListener(OnQualityChanged);
            m_LegacyQualityDropdown.onValueChanged.AddListener(OnQualityChanged);
        }

        /// <summary>
        /// EnsureTheme runs before EnsureBound, so BindControls sees the theme and skips the
        /// Heat/legacy wiring. Values are refreshed before the root becomes visible.
        /// </summary>
        public void Open()
        {
            EnsureTheme();
            GameSettingsStore.EnsureLoaded();
            EnsureBound();
            RefreshFromStore();
            SetVisible(true);
        }

        public void Close()
        {
            SetVisible(false);
        }

        /// <summary>
        /// Decides from the root's own active flag, so a root hidden only by an inactive parent
        /// still counts as open and gets closed.
        /// </summary>
        public void Toggle()
        {
            if (_root != null && _root.activeSelf)
                Close();
            else
                Open();
        }

        void EnsureBound()
        {
            if (m_Bound)
                return;
            BindControls();
            m_Bound = true;
        }

        void SetVisible(bool visible)
        {
            if (_root != null)
                _root.SetActive(visible);
        }

        /// <summary>
        /// Also runs on every SettingsChanged event, including changes the menu's own handlers
        /// make. On the theme path the theme redraws itself and the runtime settings are
        /// re-applied.
        /// </summary>
        void RefreshFromStore()
        {
            if (m_Theme != null)
            {
                m_Theme.Refresh();
                ApplyToLocalPlayer();
                ApplyFpsCounter();
                return;
            }

            // The suppression flag is held while widgets are set below, so whatever value events
            // they raise are ignored.
            m_SuppressEvents = true;
            GameSettingsStore.EnsureLoaded();

            if (_masterVolumeSlider != null)
                SetHeatSlider(_masterVolumeSlider, GameSettingsStore.MasterVolume);
            else if (m_LegacyMasterVolume != null)
                m_LegacyMasterVolume.SetValueWithoutNotify(GameSettingsStore.MasterVolume);

            if (_songVolumeSlider != null)
                SetHeatSlider(_songVolumeSlider, GameSettingsStore.MusicVolume);

            if (_lookSensitivitySlider != null)
                SetHeatSlider(_lookSensitivitySlider, GameSettingsStore.LookSensitivity);
            else if (m_LegacyLookSensitivity != null)
                m_LegacyLookSensitivity.SetValueWithoutNotify(GameSettingsStore.LookSensitivity);

            if (_invertYToggle != null)
                SetHeatSwitch(_invertYToggle, GameSettingsStore.InvertY);
            else if (m_LegacyInvertY != null)
                m_LegacyInvertY.SetIsOnWithoutNotify(GameSettingsStore.InvertY);

            if (_shadowsToggle != null)
                SetHeatSwitch(_shadowsToggle, GameSettingsStore.ShadowsEnabled);
            else if (m_LegacyShadows != null)
                m_LegacyShadows.SetIsOnWithoutNotify(GameSettingsStore.ShadowsEnabled);

            if (_fpsToggle != null)
                SetHeatSwitch(_fpsToggle, GameSettingsStore.ShowFps);
            else if (m_LegacyFps != null)
                m_LegacyFps.SetIsOnWithoutNotify(GameSettingsStore.ShowFps);

            if (_fullscreenToggle != null)
                SetHeatSwitch(_fullscreenToggle, GameSettingsStore.Fullscreen);
            else if (m_LegacyFullscreen != null)
                m_LegacyFullscreen.SetIsOnWithoutNotify(GameSettingsStore.Fullscreen);

            if (_qualityDropdown != null)
                SetHeatDropdown(_qualityDropdown, GameSettingsStore.QualityLevel);
            else if (m_LegacyQualityDropdown != null && m_LegacyQualityDropdown.options.Count > 0)
                m_LegacyQualityDropdown.SetValueWithoutNotify(GameSettingsStore.QualityLevel);

            m_SuppressEvents = false;
            m_Theme?.Refresh();
            ApplyToLocalPlayer();
            ApplyFpsCounter();
        }

        /// <summary>
        /// Sets the inner Slider without notifying, then calls UpdateUI so the SliderManager's own
        /// display matches the new value.
        /// </summary>
        static void SetHeatSlider(SliderManager slider, float value)
        {
            if (slider == null || slider.mainSlider == null)
                return;
            slider.mainSlider.SetValueWithoutNotify(value);
            slider.UpdateUI();
        }

        /// <summary>
        /// SetOn and SetOff can raise the switch's events. RefreshFromStore is the caller, and it
        /// holds m_SuppressEvents while they run.
        /// </summary>
        static void SetHeatSwitch(SwitchManager sw, bool on)
        {
            if (sw == null)
                return;
            if (on)
                sw.SetOn();
            else
                sw.SetOff();
        }

        /// <summary>
        /// Clamps an out-of-range level to the last item and sets both the stored index and the
        /// displayed selection. Does nothing when the dropdown is empty.
        /// </summary>
        static void SetHeatDropdown(Dropdown dropdown, int index)
        {
            if (dropdown == null || dropdown.items.Count == 0)
                return;
            index = Mathf.Clamp(index, 0, dropdown.items.Count - 1);
            dropdown.selectedItemIndex = index;
            dropdown.SetDropdownIndex(index);
        }

        /// <summary>
        /// Each handler below returns early while values are being pushed into widgets, and
        /// otherwise forwards the new value to the store.
        /// </summary>
        void OnMasterVolumeChanged(float value)
        {
            if (m_SuppressEvents)
                return;
            GameSettingsStore.SetMasterVolume(value);
        }

        void OnMusicVolumeChanged(float value)
        {
            if (m_SuppressEvents)
                return;
            GameSettingsStore.SetMusicVolume(value);
        }

        /// <summary>
        /// Also pushes the value into the local player's input handler immediately, without waiting
        /// for a refresh.
        /// </summary>
        void OnLookSensitivityChanged(float value)
        {
            if (m_SuppressEvents)
                return;
            GameSettingsStore.SetLookSensitivity(value);
            ApplyToLocalPlayer();
        }

        void OnInvertYChanged(bool value)
        {
            if (m_SuppressEvents)
                return;
            GameSettingsStore.SetInvertY(value);
            ApplyToLocalPlayer();
        }

        void OnShadowsChanged(bool value)
        {
            if (m_SuppressEvents)
                return;
            GameSettingsStore.SetShadowsEnabled(value);
        }

        /// <summary>
        /// Shows or hides the counter text right away after storing the choice.
        /// </summary>
        void OnFpsChanged(bool value)
        {
            if (m_SuppressEvents)
                return;
            GameSettingsStore.SetShowFps(value);
            ApplyFpsCounter();
        }

        void OnFullscreenChanged(bool value)
        {
            if (m_SuppressEvents)
                return;
            GameSettingsStore.SetFullscreen(value);
        }

        void OnQualityChanged(int value)
        {
            if (m_SuppressEvents)
                return;
            GameSettingsStore.SetQualityLevel(value);
        }

        /// <summary>
        /// Gives a newly assigned local player the stored look sensitivity and invert Y setting.
        /// </summary>
        void OnLocalPlayerChanged(NetworkPlayer player)
        {
            ApplyToLocalPlayer();
        }

        /// <summary>
        /// Static, so other code can re-apply runtime settings without an open menu instance.
        /// </summary>
        public static void ApplyRuntimeSettings()
        {
            ApplyToLocalPlayer();
            ApplyFpsCounter();
        }

        /// <summary>
        /// Does nothing when there is no local human player or it has no PlayerInputHandler, so
        /// calling it before a player spawns is harmless.
        /// </summary>
        static void ApplyToLocalPlayer()
        {
            NetworkPlayer player = NetworkPlayer.FindLocalHumanPlayer();
            if (player == null)
                return;
            PlayerInputHandler input = player.GetComponent<PlayerInputHandler>();
            if (input == null)
                return;
            input.LookSensitivity = GameSettingsStore.LookSensitivity;
            input.InvertYAxis = GameSettingsStore.InvertY;
        }

        /// <summary>
        /// The search includes inactive objects, so a hidden counter can still be shown. Only the
        /// counter's text object is toggled, not the counter component.
        /// </summary>
        static void ApplyFpsCounter()
        {
            FramerateCounter counter = Object.FindFirstObjectByType<FramerateCounter>(FindObjectsInactive.Include);
            if (counter == null || counter.UIText == null)
                return;
            counter.UIText.gameObject.SetActive(GameSettingsStore.ShowFps);
        }
    }
}
