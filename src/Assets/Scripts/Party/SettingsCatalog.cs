/*
 * Describes each setting the settings screen shows, and translates between the screen's control
 * values and GameSettingsStore. All lists every entry grouped by section. Choices supplies the
 * labels for a choice row. The Get and Set pairs for choices, toggles and sliders map a control's
 * index, bool or number to the store's calls and back. Plain graphics choices and toggles go
 * through the s_Graphics table to a GraphicsOption, while the other settings have their own cases.
 * Each setter first reads the current value through its getter and returns when nothing would
 * change.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Single source of truth for what the in-game settings screen offers. The settings
    /// themselves live in <see cref="GameSettingsStore"/>.
    /// </summary>
    public static class SettingsCatalog
    {
        /// <summary>
        /// One row of the settings screen: which setting it is, the section it is listed under, the
        /// kind of control it uses (Choice, Toggle or Slider), and the text shown for it.
        /// </summary>
        public readonly struct Entry
        {
            public readonly SettingId Id;
            public readonly SettingSection Section;
            public readonly SettingKind Kind;
            public readonly string Label;
            public readonly string Description;

            public Entry(SettingId id, SettingSection section, SettingKind kind, string label,
                string description)
            {
                Id = id;
                Section = section;
                Kind = kind;
                Label = label;
                Description = description;
            }
        }

        /// <summary>Every setting, in the order the Shift panel shows its sections.</summary>
        public static readonly Entry[] All =
        {
            // Display
            new Entry(SettingId.Resolution, SettingSection.Display, SettingKind.Choice, "Resolution",
                "Screen resolution. Native uses your monitor's resolution."),
            new Entry(SettingId.WindowMode, SettingSection.Display, SettingKind.Choice, "Window mode",
                "Fullscreen (borderless), exclusive fullscreen (lowest latency) or a window."),
            new Entry(SettingId.FrameRate, SettingSection.Display, SettingKind.Choice, "Frame rate limit",
                "Caps the frame rate in matches. Menus are always capped at 60."),
            new Entry(SettingId.VSync, SettingSection.Display, SettingKind.Toggle, "V-Sync",
                "Syncs frames to your monitor. Removes tearing, adds a little input delay."),
            new Entry(SettingId.Quality, SettingSection.Display, SettingKind.Choice, "Quality preset",
                "Overall graphics preset. The options below fine-tune it; Default follows the preset."),

            // Graphics
            new Entry(SettingId.AntiAliasing, SettingSection.Graphics, SettingKind.Choice, "Anti-aliasing",
                "Smooths jagged edges. MSAA is sharpest, FXAA is cheapest."),
            new Entry(SettingId.RenderScale, SettingSection.Graphics, SettingKind.Choice, "Render scale",
                "Renders below screen resolution for more FPS."),
            new Entry(SettingId.Upscaler, SettingSection.Graphics, SettingKind.Choice, "Upscaling",
                "How a reduced render scale is scaled back up. FSR keeps it sharper."),
            new Entry(SettingId.Shadows, SettingSection.Graphics, SettingKind.Choice, "Shadow quality",
                "Shadow detail and distance. Off gives the most FPS."),
            new Entry(SettingId.AmbientOcclusion, SettingSection.Graphics, SettingKind.Choice,
                "Ambient occlusion", "Soft contact shadows in corners and under objects."),
            new Entry(SettingId.Bloom, SettingSection.Graphics, SettingKind.Choice, "Bloom",
                "Glow around bright lights and neon."),
            new Entry(SettingId.MotionBlur, SettingSection.Graphics, SettingKind.Choice, "Motion blur",
                "Blur when turning quickly."),
            new Entry(SettingId.FilmGrain, SettingSection.Graphics, SettingKind.Toggle, "Film grain",
                "Subtle cinematic noise."),
            new Entry(SettingId.Vignette, SettingSection.Graphics, SettingKind.Toggle, "Vignette",
                "Darkens the screen edges slightly."),
            new Entry(SettingId.Textures, SettingSection.Graphics, SettingKind.Choice, "Texture quality",
                "Lower uses less video memory."),
            new Entry(SettingId.Anisotropic, SettingSection.Graphics, SettingKind.Choice,
                "Anisotropic filtering", "Sharper textures at steep angles, like the pitch in the distance."),

            // Gameplay / HUD
            new Entry(SettingId.FieldOfView, SettingSection.Gameplay, SettingKind.Choice, "Field of view",
                "How wide you see. Higher shows more of the pitch."),
            new Entry(SettingId.ShowFps, SettingSection.Gameplay, SettingKind.Toggle, "Show FPS",
                "Frame rate counter in the corner."),

            // Audio
            new Entry(SettingId.MasterVolume, SettingSection.Audio, SettingKind.Slider, "Master volume",
                "Volume of everything."),
            new Entry(SettingId.MusicVolume, SettingSection.Audio, SettingKind.Slider, "Music volume",
                "Menu (and optional match) soundtrack volume."),
            new Entry(SettingId.PauseMusic, SettingSection.Audio, SettingKind.Toggle, "Pause music",
                "Pauses the current song."),

            // Controls
            new Entry(SettingId.LookSensitivity, SettingSection.Controls, SettingKind.Slider, "Look sensitivity",
                "Mouse and stick look speed."),
            new Entry(SettingId.InvertY, SettingSection.Controls, SettingKind.Toggle, "Invert Y",
                "Push forward to look down."),
        };

        /// <summary>
        /// Linear search of All. First throws InvalidOperationException when no entry has this id,
        /// so every SettingId passed here needs a row in All.
        /// </summary>
        public static Entry Get(SettingId id)
        {
            return All.First(e => e.Id == id);
        }

        /// <summary>
        /// Filters All lazily, so entries come back in the order they are declared there, and a
        /// section with no entries yields an empty sequence.
        /// </summary>
        public static IEnumerable<Entry> In(SettingSection section)
        {
            return All.Where(e => e.Section == section);
        }

        /// <summary>Which GraphicsOption a setting writes, for the plain Choice/Toggle ones.</summary>
        private static readonly Dictionary<SettingId, GraphicsOption> s_Graphics = new Dictionary<SettingId, GraphicsOption>
        {
            { SettingId.AntiAliasing, GraphicsOption.AntiAliasing },
            { SettingId.RenderScale, GraphicsOption.RenderScale },
            { SettingId.Upscaler, GraphicsOption.UpscalingFilter },
            { SettingId.Shadows, GraphicsOption.Shadows },
            { SettingId.AmbientOcclusion, GraphicsOption.AmbientOcclusion },
            { SettingId.Bloom, GraphicsOption.Bloom },
            { SettingId.MotionBlur, GraphicsOption.MotionBlur },
            { SettingId.FilmGrain, GraphicsOption.FilmGrain },
            { SettingId.Vignette, GraphicsOption.Vignette },
            { SettingId.Textures, GraphicsOption.TextureQuality },
            { SettingId.Anisotropic, GraphicsOption.Anisotropic },
        };

        /// <summary>Field of view choices, in degrees.</summary>
        public static readonly int[] FieldOfViewSteps = { 60, 65, 70, 75, 80, 85, 90, 95, 100 };

        /// <summary>
        /// Cache behind Resolutions. It is null until the property is first read, then filled once
        /// and never rebuilt afterwards.
        /// </summary>
        private static List<Vector2Int> s_Resolutions;

        /// <summary>
        /// Resolutions the monitor accepts: "Native" first, then the monitor's sizes of at least
        /// 800 x 600, largest first.
        /// </summary>
        public static IReadOnlyList<Vector2Int> Resolutions
        {
            get
            {
                if (s_Resolutions != null)
                {
                    return s_Resolutions;
                }
                // Vector2Int.zero marks Native and always sits at index 0. Choices labels it with
                // NativeLabel, and GetChoice falls back to it.
                List<Vector2Int> list = new List<Vector2Int> { Vector2Int.zero };
                s_Resolutions = list;
                // A set is used because Screen.resolutions can list the same size more than once,
                // for example at several refresh rates, and each size should appear only once.
                HashSet<Vector2Int> all = new HashSet<Vector2Int>();
                // Sizes are then sorted by pixel area, largest first, with width breaking ties, so
                // 1920 x 1080 (2,073,600 pixels) comes before 1680 x 1050 (1,764,000).
                foreach (Resolution r in Screen.resolutions)
                {
                    // Both bounds are inclusive: 800 x 600 is kept, while 1024 x 576 is dropped
                    // for its height.
                    if (r.width >= 800 && r.height >= 600)
                    {
                        all.Add(new Vector2Int(r.width, r.height));
                    }
                }
                // Present the list best first.
                list.AddRange(all.OrderByDescending(s => s.x * s.y).ThenByDescending(s => s.x));
                return list;
            }
        }

        /// <summary>Choice labels, in value order. For Resolution, index 0 is "Native ($w x $h)".</summary>
        public static string[] Choices(SettingId id)
        {
            switch (id)
            {
                case SettingId.Resolution:
                    // Labels match Resolutions index for index, so a selector index can go
                    // straight back to SetChoice and GetChoice.
                    return Resolutions.Select(r => r == Vector2Int.zero
                        ? NativeLabel()
                        : string.Format("{0} x {1}", r.x, r.y)).ToArray();
                case SettingId.WindowMode:
                    return GameSettingsStore.WindowModeLabels;
                case SettingId.FrameRate:
                    // A cap of zero or below is shown as Unlimited; any other cap becomes a label
                    // such as "144 FPS".
                    return GameSettingsStore.FrameRateCapOptions
                        .Select(f => f <= 0 ? "Unlimited" : f + " FPS").ToArray();
                case SettingId.Quality:
                    // These are Unity's quality level names, so a choice index is the quality
                    // level index.
                    return QualitySettings.names;
                case SettingId.FieldOfView:
                    // Labels such as "90°", where index i corresponds to FieldOfViewSteps[i].
                    return FieldOfViewSteps.Select(f => f + "°").ToArray();
            }
            // The remaining ids either have a GraphicsOption and use the store's labels for it, or
            // get an empty array. The empty array makes SetChoice do nothing for ids such as the
            // sliders.
            return s_Graphics.TryGetValue(id, out GraphicsOption option)
                ? GameSettingsStore.OptionLabels(option)
                : new string[0];
        }

        /// <summary>
        /// Builds the Native label from the main display's system size, falling back to
        /// Screen.currentResolution when Display.main is null. If either side is not positive, the
        /// label is just "Native".
        /// </summary>
        static string NativeLabel()
        {
            int w = Display.main != null ? Display.main.systemWidth : Screen.currentResolution.width;
            int h = Display.main != null ? Display.main.systemHeight : Screen.currentResolution.height;
            return w > 0 && h > 0 ? string.Format("Native ({0} x {1})", w, h) : "Native";
        }

        public static int GetChoice(SettingId id)
        {
            // EnsureLoaded runs before any store value is read, as in the toggle and slider
            // getters.
            GameSettingsStore.EnsureLoaded();
            switch (id)
            {
                case SettingId.Resolution:
                    Vector2Int current = new Vector2Int(GameSettingsStore.ResolutionWidth,
                        GameSettingsStore.ResolutionHeight);
                    // A stored size that is not in Resolutions maps to index 0, Native.
                    int i = Resolutions.ToList().IndexOf(current);
                    return i >= 0 ? i : 0;
                case SettingId.WindowMode:
                    return GameSettingsStore.WindowMode;
                case SettingId.FrameRate:
                    int[] caps = GameSettingsStore.FrameRateCapOptions;
                    int b = 0;
                    // Nearest-value search: the stored cap need not be one of the options, so the
                    // closest option's index is returned. Because the comparison is strict, a tie
                    // keeps the earlier index.
                    for (int j = 1; j < caps.Length; j++)
                    {
                        if (Mathf.Abs(caps[j] - GameSettingsStore.FrameRateCap) <
                            Mathf.Abs(caps[b] - GameSettingsStore.FrameRateCap))
                        {
                            b = j;
                        }
                    }
                    return b;
                case SettingId.Quality:
                    return GameSettingsStore.QualityLevel;
                case SettingId.FieldOfView:
                    // Same nearest-step search as the frame rate. A stored 72 degrees is 2 from 70
                    // and 3 from 75, so index 2 (70°) is returned.
                    int k = 0;
                    for (int j = 1; j < FieldOfViewSteps.Length; j++)
                    {
                        if (Mathf.Abs(FieldOfViewSteps[j] - GameSettingsStore.FieldOfView) <
                            Mathf.Abs(FieldOfViewSteps[k] - GameSettingsStore.FieldOfView))
                        {
                            k = j;
                        }
                    }
                    return k;
            }
            // Graphics choices read the store's integer for their option, and ids with no mapping
            // here report 0.
            return s_Graphics.TryGetValue(id, out GraphicsOption option)
                ? GameSettingsStore.GetOption(option)
                : 0;
        }

        /// <summary>
        /// Turns a selector index into a store write. The index is clamped to the label count, so
        /// 12 for the nine field of view steps becomes 8 (100°).
        /// </summary>
        public static void SetChoice(SettingId id, int index)
        {
            string[] choices = Choices(id);
            // Ids without choice labels, such as sliders, are ignored.
            if (choices.Length == 0)
            {
                return;
            }
            index = Mathf.Clamp(index, 0, choices.Length - 1);
            // GetChoice snaps to the nearest step, so choosing the step a stored value already
            // rounds to writes nothing. With 72 stored, picking 70° leaves 72 in place.
            if (index == GetChoice(id))
            {
                return; // also the guard against the re-entrancy a programmatic restore can feed back
            }
            switch (id)
            {
                case SettingId.Resolution:
                    // Index 0 is Vector2Int.zero, so Native is passed to the store as 0 by 0.
                    Vector2Int r = Resolutions[index];
                    GameSettingsStore.SetResolution(r.x, r.y);
                    break;
                case SettingId.WindowMode:
                    GameSettingsStore.SetWindowMode(index);
                    break;
                case SettingId.FrameRate:
                    // Writes the option's cap value, not the index.
                    GameSettingsStore.SetFrameRateCap(GameSettingsStore.FrameRateCapOptions[index]);
                    break;
                case SettingId.Quality:
                    GameSettingsStore.SetQualityLevel(index);
                    break;
                case SettingId.FieldOfView:
                    GameSettingsStore.SetFieldOfView(FieldOfViewSteps[index]);
                    break;
                default:
                    // Graphics options take the index itself as their stored value.
                    if (s_Graphics.TryGetValue(id, out GraphicsOption option))
                    {
                        GameSettingsStore.SetOption(option, index);
                    }
                    break;
            }
        }

        /// <summary>
        /// PauseMusic is read from the live MenuMusicPlayer rather than the store, and reads false
        /// when there is no player instance. Graphics toggles are on only when their stored option
        /// value is exactly 1.
        /// </summary>
        public static bool GetToggle(SettingId id)
        {
            GameSettingsStore.EnsureLoaded();
            switch (id)
            {
                case SettingId.VSync:
                    return GameSettingsStore.VSync;
                case SettingId.ShowFps:
                    return GameSettingsStore.ShowFps;
                case SettingId.InvertY:
                    return GameSettingsStore.InvertY;
                case SettingId.PauseMusic:
                    return MenuMusicPlayer.Instance != null && MenuMusicPlayer.Instance.IsPaused;
            }
            return s_Graphics.TryGetValue(id, out GraphicsOption option) &&
                GameSettingsStore.GetOption(option) == 1;
        }

        public static void SetToggle(SettingId id, bool on)
        {
            // This early return matters most for PauseMusic. TogglePlay flips the player whatever
            // value is requested, so calling it when the state already matches would invert it.
            if (on == GetToggle(id))
            {
                return;
            }
            switch (id)
            {
                case SettingId.VSync:
                    GameSettingsStore.SetVSync(on);
                    break;
                case SettingId.ShowFps:
                    GameSettingsStore.SetShowFps(on);
                    break;
                case SettingId.InvertY:
                    GameSettingsStore.SetInvertY(on);
                    break;
                case SettingId.PauseMusic:
                    MenuMusicPlayer.Instance?.TogglePlay();
                    // TogglePlay has no settings event of its own; nudge screens that mirror
                    // it (the Shift switch) to re-read the real state.
                    GameSettingsStore.NotifyChanged();
                    break;
                default:
                    if (s_Graphics.TryGetValue(id, out GraphicsOption option))
                    {
                        // Graphics toggles store 1 for on and 0 for off, matching what GetToggle
                        // tests for.
                        GameSettingsStore.SetOption(option, on ? 1 : 0);
                    }
                    break;
            }
        }

        /// <summary>Whole percentages or fractions, depending on the setting.</summary>
        public static (float min, float max, bool whole) SliderRange(SettingId id)
        {
            // Look sensitivity is a fraction from 0.1 to 5. Every other id, the volumes included,
            // gets a whole-number range from 0 to 100.
            return id == SettingId.LookSensitivity ? (0.1f, 5f, false) : (0f, 100f, true);
        }

        /// <summary>
        /// Volumes are stored as fractions and shown as percentages, so 0.75 reads as 75. Ids that
        /// are not sliders read 0.
        /// </summary>
        public static float GetSlider(SettingId id)
        {
            GameSettingsStore.EnsureLoaded();
            switch (id)
            {
                case SettingId.MasterVolume:
                    return GameSettingsStore.MasterVolume * 100f;
                case SettingId.MusicVolume:
                    return GameSettingsStore.MusicVolume * 100f;
                case SettingId.LookSensitivity:
                    return GameSettingsStore.LookSensitivity;
                default:
                    return 0f;
            }
        }

        public static void SetSlider(SettingId id, float value)
        {
            (float min, float max, bool whole) = SliderRange(id);
            // Whole-number ranges are rounded before clamping: 74.6 becomes 75 and 130 becomes
            // 100, while a sensitivity of 7 becomes 5.
            value = Mathf.Clamp(whole ? Mathf.Round(value) : value, min, max);
            if (Mathf.Abs(value - GetSlider(id)) < 0.0001f)
            {
                return; // guard against the programmatic restore feedback, as in SetChoice
            }
            switch (id)
            {
                case SettingId.MasterVolume:
                    // Converts the percentage back to a fraction, so 75 is stored as 0.75.
                    GameSettingsStore.SetMasterVolume(value / 100f);
                    break;
                case SettingId.MusicVolume:
                    GameSettingsStore.SetMusicVolume(value / 100f);
                    break;
                case SettingId.LookSensitivity:
                    GameSettingsStore.SetLookSensitivity(value);
                    break;
            }
        }
    }
}
