/*
 * Loading and reloading both run TryApplyCloud, which reads the cloud file, parses it into a Data
 * snapshot and pushes each field into GameSettingsStore. SaveToCloud does the reverse: it copies
 * the store's current values into a Data object and writes it as JSON under the same file name.
 * The s_Hydrated flag is shared by both load paths, so after any load attempt
 * EnsureLoadedFromCloud does nothing more.
 */
namespace Unity.FPS.Party
{
    using UnityEngine;

    /// <summary>
    /// Keeps the player's settings in a Steam Cloud file. Reading the file applies
    /// its JSON to the local settings store; saving writes the current values back.
    /// </summary>
    public static class GameSettingsCloud
    {
        public const string CloudFileName = "pitchfire_settings.json";

        /// <summary>
        /// JsonUtility starts from these initial values and overwrites only the keys present in the
        /// file, so a file without, say, MusicVolume sets the store to .55 rather than keeping the
        /// local value.
        /// </summary>
        [System.Serializable]
        private class Data
        {
            public float MasterVolume = 1f;
            public float MusicVolume = .55f;
            public float LookSensitivity = 1f;
            public bool InvertY = false;
            public bool ShadowsEnabled = true;
            public bool ShowFps = false;
            public bool Fullscreen = true;
            public int QualityLevel = 0;
        }

        private static bool s_Hydrated;

        /// <summary>
        /// Pull this user's cloud settings once. Harmless offline — file
        /// absent means every local setting stands.
        /// </summary>
        public static void EnsureLoadedFromCloud()
        {
            if (s_Hydrated)
            {
                return;
            }

            TryApplyCloud();
            // The flag is set even when the file is missing or fails to parse, so a failed first
            // read is tried again only through ReloadFromCloud.
            s_Hydrated = true;
        }

        /// <summary>Re-read the cloud file, even if it was already loaded.</summary>
        public static void ReloadFromCloud()
        {
            TryApplyCloud();
            s_Hydrated = true;
        }

        private static void TryApplyCloud()
        {
            // Loads the local store before its setters and its Fullscreen getter on the comparison
            // below are used.
            Unity.FPS.Game.GameSettingsStore.EnsureLoaded();
            if (!SteamCloudStore.TryReadText(CloudFileName, out string json) || string.IsNullOrEmpty(json))
            {
                return;
            }
            try
            {
                Data data = JsonUtility.FromJson<Data>(json);
                if (data == null)
                {
                    return;
                }
                Unity.FPS.Game.GameSettingsStore.SetMasterVolume(data.MasterVolume);
                Unity.FPS.Game.GameSettingsStore.SetMusicVolume(data.MusicVolume);
                Unity.FPS.Game.GameSettingsStore.SetLookSensitivity(data.LookSensitivity);
                Unity.FPS.Game.GameSettingsStore.SetInvertY(data.InvertY);
                Unity.FPS.Game.GameSettingsStore.SetShadowsEnabled(data.ShadowsEnabled);
                Unity.FPS.Game.GameSettingsStore.SetShowFps(data.ShowFps);
                // When the file holds the fullscreen value the store already has, SetFullscreen is
                // not called.
                if (data.Fullscreen != Unity.FPS.Game.GameSettingsStore.Fullscreen)
                {
                    Unity.FPS.Game.GameSettingsStore.SetFullscreen(data.Fullscreen);
                }
                Unity.FPS.Game.GameSettingsStore.SetQualityLevel(data.QualityLevel);
            }
            catch (System.Exception exception)
            {
                // Exceptions from parsing or from any setter end up here; setters that ran before
                // the throw keep their new values.
                Debug.LogWarning("[SteamCloud] Settings parse failed: " + exception.Message);
            }
        }

        public static void SaveToCloud()
        {
            Unity.FPS.Game.GameSettingsStore.EnsureLoaded();
            Data data = new Data
            {
                MasterVolume = Unity.FPS.Game.GameSettingsStore.MasterVolume,
                MusicVolume = Unity.FPS.Game.GameSettingsStore.MusicVolume,
                LookSensitivity = Unity.FPS.Game.GameSettingsStore.LookSensitivity,
                InvertY = Unity.FPS.Game.GameSettingsStore.InvertY,
                ShadowsEnabled = Unity.FPS.Game.GameSettingsStore.ShadowsEnabled,
                ShowFps = Unity.FPS.Game.GameSettingsStore.ShowFps,
                Fullscreen = Unity.FPS.Game.GameSettingsStore.Fullscreen,
                QualityLevel = Unity.FPS.Game.GameSettingsStore.QualityLevel
            };
            // The write result is ignored, and the JSON is pretty-printed.
            SteamCloudStore.TryWriteText(CloudFileName, JsonUtility.ToJson(data, true));
        }
    }
}
