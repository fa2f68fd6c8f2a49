/*
 * Connects sliders, switches and selectors to GameSettingsStore in both directions. User changes
 * call the store's setters, and Refresh copies stored values back into the widgets on enable and
 * whenever the store raises SettingsChanged. Listeners are added once, guarded by a flag, from
 * whichever of Awake or OnEnable runs first.
 */
using Michsky.UI.Shift;
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    // Binds native Shift controls directly to GameSettingsStore.
    [DefaultExecutionOrder(-80)]
    public sealed class NativeShiftSettings : MonoBehaviour
    {
        public Slider Master;
        public Slider Music;
        public Slider Sensitivity;
        public SwitchManager InvertY, Shadows, Fps;
        public HorizontalSelector Quality, WindowMode;
        bool bound;

        void Awake() { Bind(); }

        void OnEnable()
        {
            Bind();
            Refresh();
            GameSettingsStore.SettingsChanged += Refresh;
        }
        void OnDisable() { GameSettingsStore.SettingsChanged -= Refresh; }

        void Bind()
        {
            // Awake and OnEnable both call this; the flag keeps the listeners from being added
            // twice.
            if (bound) return;
            bound = true;
            GameSettingsStore.EnsureLoaded();
            // Sliders run 0 to 100 and the store 0 to 1, so 75 is stored as 0.75; Refresh
            // multiplies back.
            Master.onValueChanged.AddListener(x => GameSettingsStore.SetMasterVolume(x / 100f));
            Music.onValueChanged.AddListener(x => GameSettingsStore.SetMusicVolume(x / 100f));
            Sensitivity.onValueChanged.AddListener(GameSettingsStore.SetLookSensitivity);
            InvertY.OnEvents.AddListener(() => GameSettingsStore.SetInvertY(true));
            InvertY.OffEvents.AddListener(() => GameSettingsStore.SetInvertY(false));
            Shadows.OnEvents.AddListener(() => GameSettingsStore.SetShadowsEnabled(true));
            Shadows.OffEvents.AddListener(() => GameSettingsStore.SetShadowsEnabled(false));
            Fps.OnEvents.AddListener(() => GameSettingsStore.SetShowFps(true));
            Fps.OffEvents.AddListener(() => GameSettingsStore.SetShowFps(false));
            for (int i = 0; i < Quality.itemList.Count; i++)
            {
                // Copied per iteration so each item's handler passes its own quality index.
                int index = i;
                Quality.itemList[i].onValueChanged.AddListener(() => GameSettingsStore.SetQualityLevel(index));
            }
            // Item 0 means fullscreen and item 1 windowed, matching the index chosen in Refresh.
            WindowMode.itemList[0].onValueChanged.AddListener(() => GameSettingsStore.SetFullscreen(true));
            WindowMode.itemList[1].onValueChanged.AddListener(() => GameSettingsStore.SetFullscreen(false));
            Refresh();
        }

        void Refresh()
        {
            PartySettingsMenu.ApplyRuntimeSettings();
            // SetValueWithoutNotify keeps the refresh from firing the listeners and writing the
            // same values back.
            Master.SetValueWithoutNotify(GameSettingsStore.MasterVolume * 100f);
            Music.SetValueWithoutNotify(GameSettingsStore.MusicVolume * 100f);
            Sensitivity.SetValueWithoutNotify(GameSettingsStore.LookSensitivity);
            SetSwitch(InvertY, GameSettingsStore.InvertY);
            SetSwitch(Shadows, GameSettingsStore.ShadowsEnabled);
            SetSwitch(Fps, GameSettingsStore.ShowFps);
            SetSelector(Quality, GameSettingsStore.QualityLevel);
            SetSelector(WindowMode, GameSettingsStore.Fullscreen ? 0 : 1);
        }

        static void SetSwitch(SwitchManager s, bool value)
        {
            s.isOn = value;
            // isOn is always set, but the animation only plays while the switch is active in the
            // hierarchy.
            if (s.gameObject.activeInHierarchy)
                s.GetComponent<Animator>().Play(value ? "Switch On" : "Switch Off");
        }
        static void SetSelector(HorizontalSelector s, int index)
        {
            // Out-of-range values are clamped, so level 7 with four items selects index 3.
            index = Mathf.Clamp(index, 0, s.itemList.Count - 1);
            s.defaultIndex = s.index = index;
            string[] labels = { "Text", "Text Helper" };
            // Both the Text and Text Helper labels receive the chosen item's title.
            for (int i = 0; i < labels.Length; i++) s.transform.Find(labels[i]).GetComponent<TMPro.TMP_Text>().text = s.itemList[index].itemTitle;
        }
    }
}
