/*
 * Each setting lives in a static field mirrored by a PlayerPrefs key under one prefix, and the
 * graphics options share an array indexed by GraphicsOption. Every setting getter and setter calls
 * EnsureLoaded first, so whichever access comes first loads, clamps and applies all saved values.
 * Setters clamp numeric input, write the key and end in Changed, which flushes PlayerPrefs to disk
 * before listeners run. ResetStatics at play start makes the next access load again.
 */
using System;
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// The player's settings, kept in PlayerPrefs. They are read once (<see cref="EnsureLoaded"/>);
    /// every Set* stores the value, applies what the engine owns (quality tier, V-Sync, frame cap,
    /// window mode, master volume) and then raises <see cref="SettingsChanged"/>. Graphics options,
    /// FOV and the input values are applied by their own listeners.
    /// </summary>
    public static class GameSettingsStore
    {
        /// <summary>
        /// Each setting has its own key after this prefix. A graphics option's key is KeyOption
        /// followed by its enum name, e.g. KeyOption + "Shadows".
        /// </summary>
        const string Prefix = "PitchFire.Settings.";
        const string KeyMasterVolume = Prefix + "MasterVolume";
        const string KeyMusicVolume = Prefix + "MusicVolume";
        const string KeyLookSensitivity = Prefix + "LookSensitivity";
        const string KeyInvertY = Prefix + "InvertY";
        const string KeyShowFps = Prefix + "ShowFps";
        const string KeyVSync = Prefix + "VSync";
        const string KeyQualityLevel = Prefix + "QualityLevel";
        const string KeyWindowMode = Prefix + "WindowMode";
        const string KeyFrameRateCap = Prefix + "FrameRateCap";
        const string KeyResolutionWidth = Prefix + "ResolutionWidth";
        const string KeyResolutionHeight = Prefix + "ResolutionHeight";
        const string KeyFieldOfView = Prefix + "FieldOfView";
        const string KeyOption = Prefix + "Graphics.";

        /// <summary>
        /// WindowMode value for Windowed; ApplyDisplay maps 0 to a fullscreen window and 1 to
        /// exclusive fullscreen.
        /// </summary>
        const int Windowed = 2;
        const float MinLookSensitivity = 0.1f;
        const float MaxLookSensitivity = 5f;
        const float MinFieldOfView = 60f;
        const float MaxFieldOfView = 100f;

        /// <summary>Raised after every change of a setting.</summary>
        public static event Action SettingsChanged;

        /// <summary>Window modes, in value order.</summary>
        public static string[] WindowModeLabels { get; } = { "Fullscreen", "Exclusive fullscreen", "Windowed" };

        /// <summary>Frame rate caps offered; 0 or less is unlimited.</summary>
        public static int[] FrameRateCapOptions { get; } = { 30, 60, 120, 144, 165, 240, 0 };

        /// <summary>Render scale per RenderScale choice; index 0 (Default) is never applied.</summary>
        public static float[] RenderScaleValues { get; } = { 1f, 0.5f, 0.67f, 0.75f, 0.85f, 1f };

        /// <summary>
        /// One stored choice per GraphicsOption, indexed by the option's int value, so the enum
        /// values must run from 0 without gaps.
        /// </summary>
        static readonly int[] s_Options = new int[Enum.GetValues(typeof(GraphicsOption)).Length];

        /// <summary>
        /// False until EnsureLoaded runs; before that, the fields below hold type defaults, not
        /// saved values.
        /// </summary>
        static bool s_Loaded;
        static float s_MasterVolume;
        static float s_MusicVolume;
        static float s_LookSensitivity;
        static bool s_InvertY;
        static bool s_ShowFps;
        static bool s_VSync;
        static int s_QualityLevel;
        static int s_WindowMode;
        static int s_FrameRateCap;
        static int s_ResolutionWidth;
        static int s_ResolutionHeight;
        static float s_FieldOfView;

        // A new play session starts from the saved values again.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void ResetStatics()
        {
            // Listeners from the last run are dropped too, so they aren't called after a restart.
            s_Loaded = false;
            SettingsChanged = null;
        }

        /// <summary>Reads the saved settings the first time it is called and applies them.</summary>
        public static void EnsureLoaded()
        {
            if (s_Loaded)
                return;
            // Set first, so a getter reached while loading returns the fields read so far instead
            // of loading again.
            s_Loaded = true;

            // Defaults when a key is missing: master 1, music 0.55, sensitivity 1, toggles off,
            // the engine's current quality tier, window mode 0, no frame cap, native resolution
            // and FOV 60.
            s_MasterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyMasterVolume, 1f));
            s_MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyMusicVolume, 0.55f));
            // Saved values outside the range are clamped as in the setters, e.g. a sensitivity of
            // 8 reads as 5.
            s_LookSensitivity = Mathf.Clamp(PlayerPrefs.GetFloat(KeyLookSensitivity, 1f), MinLookSensitivity, MaxLookSensitivity);
            s_InvertY = PlayerPrefs.GetInt(KeyInvertY, 0) != 0;
            s_ShowFps = PlayerPrefs.GetInt(KeyShowFps, 0) != 0;
            s_VSync = PlayerPrefs.GetInt(KeyVSync, 0) != 0;
            s_QualityLevel = ClampQuality(PlayerPrefs.GetInt(KeyQualityLevel, QualitySettings.GetQualityLevel()));
            s_WindowMode = Mathf.Clamp(PlayerPrefs.GetInt(KeyWindowMode, 0), 0, WindowModeLabels.Length - 1);
            // Read as stored; ApplyDisplay turns 0 or less into no cap.
            s_FrameRateCap = PlayerPrefs.GetInt(KeyFrameRateCap, 0);
            s_ResolutionWidth = Mathf.Max(0, PlayerPrefs.GetInt(KeyResolutionWidth, 0));
            s_ResolutionHeight = Mathf.Max(0, PlayerPrefs.GetInt(KeyResolutionHeight, 0));
            s_FieldOfView = Mathf.Clamp(PlayerPrefs.GetFloat(KeyFieldOfView, 60f), MinFieldOfView, MaxFieldOfView);
            // Each option reads its own key and is clamped to its label count, e.g. a saved Bloom
            // of 7 becomes 3.
            foreach (GraphicsOption option in Enum.GetValues(typeof(GraphicsOption)))
                s_Options[(int)option] = ClampOption(option, PlayerPrefs.GetInt(KeyOption + option, 0));

            // Loading applies only the engine-owned values; SettingsChanged is not raised here.
            ApplyQuality();
            ApplyDisplay();
            AudioUtility.SetMasterVolume(s_MasterVolume);
        }

        /// <summary>Tells listeners to re-read the settings (for state that lives elsewhere).</summary>
        public static void NotifyChanged()
        {
            SettingsChanged?.Invoke();
        }

        // ---- audio and controls ----

        public static float MasterVolume { get { EnsureLoaded(); return s_MasterVolume; } }

        public static void SetMasterVolume(float value)
        {
            EnsureLoaded();
            // Clamp01 stores 1.4 as 1 and -0.2 as 0.
            s_MasterVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(KeyMasterVolume, s_MasterVolume);
            // Master volume is applied at once here; music volume has no such call in this class.
            AudioUtility.SetMasterVolume(s_MasterVolume);
            Changed();
        }

        /// <summary>Music volume, 0..1 (multiplied by the master volume).</summary>
        public static float MusicVolume { get { EnsureLoaded(); return s_MusicVolume; } }

        public static void SetMusicVolume(float value)
        {
            EnsureLoaded();
            s_MusicVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(KeyMusicVolume, s_MusicVolume);
            Changed();
        }

        public static float LookSensitivity { get { EnsureLoaded(); return s_LookSensitivity; } }

        public static void SetLookSensitivity(float value)
        {
            EnsureLoaded();
            // E.g. 0.05 is stored as 0.1 and 7 as 5.
            s_LookSensitivity = Mathf.Clamp(value, MinLookSensitivity, MaxLookSensitivity);
            PlayerPrefs.SetFloat(KeyLookSensitivity, s_LookSensitivity);
            Changed();
        }

        public static bool InvertY { get { EnsureLoaded(); return s_InvertY; } }

        public static void SetInvertY(bool value)
        {
            EnsureLoaded();
            s_InvertY = value;
            PlayerPrefs.SetInt(KeyInvertY, value ? 1 : 0);
            Changed();
        }

        public static bool ShowFps { get { EnsureLoaded(); return s_ShowFps; } }

        public static void SetShowFps(bool value)
        {
            EnsureLoaded();
            s_ShowFps = value;
            PlayerPrefs.SetInt(KeyShowFps, value ? 1 : 0);
            Changed();
        }

        // ---- display ----

        public static bool VSync { get { EnsureLoaded(); return s_VSync; } }

        public static void SetVSync(bool value)
        {
            EnsureLoaded();
            s_VSync = value;
            PlayerPrefs.SetInt(KeyVSync, value ? 1 : 0);
            // The display settings are re-applied as a whole, so V-Sync, frame cap, window mode
            // and resolution are all set again.
            ApplyDisplay();
            Changed();
        }

        public static int QualityLevel { get { EnsureLoaded(); return s_QualityLevel; } }

        public static void SetQualityLevel(int value)
        {
            EnsureLoaded();
            // Clamped to the engine's quality tiers, e.g. 9 becomes 5 when there are six tiers.
            s_QualityLevel = ClampQuality(value);
            PlayerPrefs.SetInt(KeyQualityLevel, s_QualityLevel);
            ApplyQuality();
            Changed();
        }

        /// <summary>Index into <see cref="WindowModeLabels"/>.</summary>
        public static int WindowMode { get { EnsureLoaded(); return s_WindowMode; } }

        public static void SetWindowMode(int value)
        {
            EnsureLoaded();
            // Out-of-range modes are clamped, e.g. 5 becomes 2 (Windowed).
            s_WindowMode = Mathf.Clamp(value, 0, WindowModeLabels.Length - 1);
            PlayerPrefs.SetInt(KeyWindowMode, s_WindowMode);
            ApplyDisplay();
            Changed();
        }

        /// <summary>Any window mode but Windowed.</summary>
        public static bool Fullscreen { get { EnsureLoaded(); return s_WindowMode != Windowed; } }

        public static void SetFullscreen(bool value)
        {
            EnsureLoaded();
            // Off always picks Windowed. On from Windowed picks mode 0, while exclusive fullscreen
            // stays as chosen.
            if (!value)
                s_WindowMode = Windowed;
            else if (s_WindowMode == Windowed)
                s_WindowMode = 0;
            PlayerPrefs.SetInt(KeyWindowMode, s_WindowMode);
            ApplyDisplay();
            Changed();
        }

        /// <summary>Frames per second; 0 or less is unlimited.</summary>
        public static int FrameRateCap { get { EnsureLoaded(); return s_FrameRateCap; } }

        public static void SetFrameRateCap(int value)
        {
            EnsureLoaded();
            // A negative cap is stored as 0, which means unlimited.
            s_FrameRateCap = Mathf.Max(0, value);
            PlayerPrefs.SetInt(KeyFrameRateCap, s_FrameRateCap);
            ApplyDisplay();
            Changed();
        }

        /// <summary>0 x 0 is the monitor's native resolution.</summary>
        public static int ResolutionWidth { get { EnsureLoaded(); return s_ResolutionWidth; } }

        public static int ResolutionHeight { get { EnsureLoaded(); return s_ResolutionHeight; } }

        public static void SetResolution(int width, int height)
        {
            EnsureLoaded();
            // Either side at 0 or below stores 0 x 0, e.g. (1920, 0) becomes native; ApplyDisplay
            // then uses the monitor's size.
            bool native = width <= 0 || height <= 0;
            s_ResolutionWidth = native ? 0 : width;
            s_ResolutionHeight = native ? 0 : height;
            PlayerPrefs.SetInt(KeyResolutionWidth, s_ResolutionWidth);
            PlayerPrefs.SetInt(KeyResolutionHeight, s_ResolutionHeight);
            ApplyDisplay();
            Changed();
        }

        // ---- graphics ----

        /// <summary>Field of view in degrees, 60..100.</summary>
        public static float FieldOfView { get { EnsureLoaded(); return s_FieldOfView; } }

        public static void SetFieldOfView(float value)
        {
            EnsureLoaded();
            // E.g. 120 is stored as 100 and 45 as 60.
            s_FieldOfView = Mathf.Clamp(value, MinFieldOfView, MaxFieldOfView);
            PlayerPrefs.SetFloat(KeyFieldOfView, s_FieldOfView);
            Changed();
        }

        /// <summary>The Shadows option seen as a switch: everything but 1 (Off) is on.</summary>
        public static bool ShadowsEnabled => GetOption(GraphicsOption.Shadows) != 1;

        public static void SetShadowsEnabled(bool value)
        {
            EnsureLoaded();
            int current = s_Options[(int)GraphicsOption.Shadows];
            // Off stores 1. On from Off goes back to 0 (Default), while on from Low through Ultra
            // keeps that level.
            if (!value)
                StoreOption(GraphicsOption.Shadows, 1);
            else if (current == 1)
                StoreOption(GraphicsOption.Shadows, 0);
            // Changed runs even when nothing was stored, e.g. when switching on while already on.
            Changed();
        }

        public static int GetOption(GraphicsOption option)
        {
            EnsureLoaded();
            // The returned value is an index into the option's OptionLabels.
            return s_Options[(int)option];
        }

        public static void SetOption(GraphicsOption option, int value)
        {
            EnsureLoaded();
            // StoreOption clamps the value to the option's label range before saving.
            StoreOption(option, value);
            Changed();
        }

        /// <summary>Puts every advanced graphics option back to its default (0).</summary>
        public static void ResetAdvancedGraphics()
        {
            EnsureLoaded();
            // 0 is Default for most options, but it is Off for MotionBlur and the two-choice
            // options, whose labels start with Off.
            foreach (GraphicsOption option in Enum.GetValues(typeof(GraphicsOption)))
                StoreOption(option, 0);
            Changed();
        }

        /// <summary>Choice labels of an option, in value order.</summary>
        public static string[] OptionLabels(GraphicsOption option)
        {
            // The length of each label list sets the option's valid range through ClampOption, so
            // labels and stored indices must stay in the same order.
            switch (option)
            {
                case GraphicsOption.AntiAliasing:
                    return new[] { "Default", "Off", "FXAA", "SMAA", "MSAA 2x", "MSAA 4x", "MSAA 8x" };
                case GraphicsOption.RenderScale:
                    // Built from RenderScaleValues, so 0.67 shows as "67%"; index 0 reads Default
                    // even though its value is 1.
                    string[] scales = new string[RenderScaleValues.Length];
                    scales[0] = "Default";
                    for (int i = 1; i < scales.Length; i++)
                        scales[i] = Mathf.RoundToInt(RenderScaleValues[i] * 100f) + "%";
                    return scales;
                case GraphicsOption.UpscalingFilter:
                    return new[] { "Default", "Bilinear", "FSR" };
                case GraphicsOption.Shadows:
                    return new[] { "Default", "Off", "Low", "Medium", "High", "Ultra" };
                case GraphicsOption.AmbientOcclusion:
                    return new[] { "Default", "Off", "On" };
                case GraphicsOption.Bloom:
                    return new[] { "Default", "Off", "Low", "High" };
                case GraphicsOption.MotionBlur:
                    return new[] { "Off", "Low", "High" };
                case GraphicsOption.TextureQuality:
                    return new[] { "Default", "Full", "Half", "Quarter", "Eighth" };
                case GraphicsOption.Anisotropic:
                    return new[] { "Default", "Off", "On", "Forced" };
                // Any option not listed above has two choices, Off and On.
                default:
                    return new[] { "Off", "On" };
            }
        }

        static void StoreOption(GraphicsOption option, int value)
        {
            s_Options[(int)option] = ClampOption(option, value);
            // The clamped value is what gets saved, so memory and PlayerPrefs hold the same
            // choice.
            PlayerPrefs.SetInt(KeyOption + option, s_Options[(int)option]);
        }

        static int ClampOption(GraphicsOption option, int value)
        {
            // The range runs from 0 to the label count minus 1, e.g. 0..6 for AntiAliasing.
            return Mathf.Clamp(value, 0, OptionLabels(option).Length - 1);
        }

        static int ClampQuality(int level)
        {
            // With no quality tiers the range collapses to 0.
            return Mathf.Clamp(level, 0, Mathf.Max(0, QualitySettings.names.Length - 1));
        }

        static void Changed()
        {
            PlayerPrefs.Save();
            SettingsChanged?.Invoke();
        }

        static void ApplyQuality()
        {
            // Set only when different, so an unchanged tier isn't applied again.
            if (QualitySettings.GetQualityLevel() != s_QualityLevel)
                QualitySettings.SetQualityLevel(s_QualityLevel);
        }

        static void ApplyDisplay()
        {
            // 1 syncs to every vertical blank; 0 turns V-Sync off.
            QualitySettings.vSyncCount = s_VSync ? 1 : 0;
            // -1 asks the engine for its platform default instead of a cap.
            Application.targetFrameRate = s_FrameRateCap > 0 ? s_FrameRateCap : -1;
            FullScreenMode mode = s_WindowMode == 1 ? FullScreenMode.ExclusiveFullScreen
                : s_WindowMode == Windowed ? FullScreenMode.Windowed
                : FullScreenMode.FullScreenWindow;
            // A stored 0 falls back to the main display's native size.
            int width = s_ResolutionWidth > 0 ? s_ResolutionWidth : Display.main.systemWidth;
            int height = s_ResolutionHeight > 0 ? s_ResolutionHeight : Display.main.systemHeight;
            Screen.SetResolution(width, height, mode);
        }
    }
}
